namespace Dravario.FTDI;

/// <summary>
/// Device flags reported by the D2XX device list (FT_FLAGS_*).
/// </summary>
[Flags]
public enum FtDeviceInfoFlags : uint
{
    None = 0,
    Open = 1,
    HighSpeed = 2,
}

/// <summary>
/// Device types as numbered by the D2XX driver (FT_DEVICE_*).
/// </summary>
public enum FtDeviceType : uint
{
    FtBM = 0,
    FtAM = 1,
    Ft100AX = 2,
    Unknown = 3,
    Ft2232C = 4,
    Ft232R = 5,
    Ft2232H = 6,
    Ft4232H = 7,
    Ft232H = 8,
    FtXSeries = 9,
    Ft4222H_0 = 10,
    Ft4222H_1_2 = 11,
    Ft4222H_3 = 12,
    Ft4222Prog = 13,
}

/// <summary>
/// Word length for FT_SetDataCharacteristics (FT_BITS_*).
/// </summary>
public enum FtDataBits : byte
{
    Bits7 = 7,
    Bits8 = 8,
}

/// <summary>
/// Stop bits for FT_SetDataCharacteristics (FT_STOP_BITS_*).
/// </summary>
public enum FtStopBits : byte
{
    Bits1 = 0,
    Bits2 = 2,
}

/// <summary>
/// Parity for FT_SetDataCharacteristics (FT_PARITY_*).
/// </summary>
public enum FtParity : byte
{
    None = 0,
    Odd = 1,
    Even = 2,
    Mark = 3,
    Space = 4,
}

/// <summary>
/// FT4222 system clock (FT4222_ClockRate).
/// </summary>
public enum Ft4222MasterClockRate
{
    SysClk60 = 0,
    SysClk24 = 1,
    SysClk48 = 2,
    SysClk80 = 3,
}

/// <summary>
/// SPI I/O lines (FT4222_SPIMode).
/// </summary>
public enum Ft4222SpiMode
{
    None = 0,
    Single = 1,
    Dual = 2,
    Quad = 4,
}

/// <summary>
/// SPI clock divider (FT4222_SPIClock); the names give the rate at the 48 MHz system clock.
/// </summary>
public enum Ft4222SpiClockRate
{
    Hz24000000 = 1,
    Hz12000000 = 2,
    Hz6000000 = 3,
    Hz3000000 = 4,
}

/// <summary>
/// SPI clock polarity (FT4222_SPICPOL).
/// </summary>
public enum Ft4222SpiClockIdle
{
    Low = 0,
    High = 1,
}

/// <summary>
/// SPI clock phase (FT4222_SPICPHA).
/// </summary>
public enum Ft4222SpiClockEdge
{
    Leading = 0,
    Trailing = 1,
}

/// <summary>
/// Slave-select map of the SPI master, one bit per SS line.
/// </summary>
[Flags]
public enum Ft4222SpiSlaveSelect : byte
{
    Ss0 = 1,
    Ss1 = 2,
    Ss2 = 4,
    Ss3 = 8,
}
