namespace PhotonPixControl.Configuration;

public class PhotonPixDetectorConfig
{
    public bool PhotoCathode;
    public string Description = "PhotonPix B431-A234";
    /// <summary>
    /// These default to 2048, the middle of the 0–4095 code range the rows use.
    /// </summary>
    public ushort HighVoltage = 4096 / 2;
    public ushort ZeroCross = 4096 / 2;
    public ushort Threshold = 4096 / 2;

    /// <summary>
    /// Support for PTH_NM energy levels as label instead of plain energy values.
    /// </summary>
    public string Label = "";
}
