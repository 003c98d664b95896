namespace Dravario.FTDI;

/// <summary>
/// Lists the connected FTDI devices.
/// </summary>
public interface IFtDeviceEnumerator
{
    /// <summary>
    /// Enumerates all connected FTDI devices.
    /// </summary>
    List<IFtDeviceInfo> EnumerateDevices();

    /// <summary>
    /// Gets how often the device list is worth enumerating again.
    /// </summary>
    TimeSpan EnumerationPeriod { get; }
}
