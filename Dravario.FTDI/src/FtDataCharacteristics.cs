namespace Dravario.FTDI;

/// <summary>
/// Data characteristics of a serial connection.
/// </summary>
public struct FtDataCharacteristics
{
    /// <summary>
    /// Initializes a new instance of <see cref="FtDataCharacteristics"/>.
    /// </summary>
    public FtDataCharacteristics()
    {
        // The parameterless constructor sets 8 data bits, 1 stop bit and no parity; a struct
        // created with default instead gets the zero value of each enum, which need not match
        // these.
        _dataBits = FtDataBits.Bits8;
        _stopBits = FtStopBits.Bits1;
        _parity = FtParity.None;
    }

    /// <summary>
    /// Gets or sets the number of data bits in one serial transfer.
    /// </summary>
    public FtDataBits DataBits
    {
        // Readonly getters let the properties be read on a readonly or in-parameter copy without
        // the compiler making a defensive copy.
        readonly get => _dataBits;
        set => _dataBits = value;
    }
    private FtDataBits _dataBits;

    /// <summary>
    /// Gets or sets the number of stop bits in one serial transfer.
    /// </summary>
    public FtStopBits StopBits
    {
        readonly get => _stopBits;
        set => _stopBits = value;
    }
    private FtStopBits _stopBits;

    /// <summary>
    /// Gets or sets the parity bit type.
    /// </summary>
    public FtParity Parity
    {
        readonly get => _parity;
        set => _parity = value;
    }
    private FtParity _parity;
}
