namespace Dravario.FTDI;

/// <summary>
/// An enumerated FTDI device.
/// </summary>
public interface IFtDeviceInfo
{
    /// <summary>
    /// Gets the index of the device in the enumeration.
    /// </summary>
    int Index { get; }

    /// <summary>
    /// Gets the serial number of the device.
    /// </summary>
    string SerialNumber { get; }

    /// <summary>
    /// Gets the description of the device.
    /// </summary>
    string Description { get; }
}
