using Dravario.FTDI.Native;

namespace Dravario.FTDI.Devices;

/// <summary>
/// One opened interface of an FT4222 chip, driven through LibFT4222 as SPI master or GPIO.
/// </summary>
public class Ft4222Device : FtDevice
{
    private int uninitialized_;

    private Ft4222Device(nint handle, FtDeviceInfo info) : base(handle, info)
    {
    }

    public static Ft4222Device OpenByLocation(FtDeviceInfo info) =>
        new(Ftd2xxNativeMethods.OpenByLocation(info.LocId), info);

    public static Ft4222Device OpenByIndex(int index)
    {
        var handle = Ftd2xxNativeMethods.Open(index);
        return new(handle, Ftd2xxNativeMethods.GetDeviceInfo(handle));
    }

    /// <summary>
    /// Chip-select level that counts as active.
    /// </summary>
    public int SpiActriveCs
    {
        set => Ft4222NativeMethods.SetMasterActiveCs(Handle, value);
    }

    public void InitSpi(Ft4222SpiMode mode, Ft4222SpiClockRate clkRate, Ft4222SpiClockIdle clkIdle,
        Ft4222SpiClockEdge clkEdge, Ft4222SpiSlaveSelect ssoMap) =>
        Ft4222NativeMethods.InitSpi(Handle, mode, clkRate, clkIdle, clkEdge, ssoMap);

    public byte[] TransactSpi(byte[] dout, bool last) => Ft4222NativeMethods.TransactSpi(Handle, dout, last);

    public bool SuspendOut
    {
        set => Ft4222NativeMethods.SetSuspendOut(Handle, value);
    }

    public bool WakeUpInterrupt
    {
        set => Ft4222NativeMethods.SetWakeUpInterrupt(Handle, value);
    }

    public void InitGpio(int dir) => Ft4222NativeMethods.InitGpio(Handle, dir);

    public bool ReadGpio(int port) => Ft4222NativeMethods.ReadGpio(Handle, port);

    public void WriteGpio(int port, bool value) => Ft4222NativeMethods.WriteGpio(Handle, port, value);

    /// <summary>
    /// Never throws: a board that was unplugged still has its handle released. Only the first call
    /// uninitialises, while the handle is still open.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (Interlocked.Exchange(ref uninitialized_, 1) == 0)
            try { Ft4222NativeMethods.UnInitialize(Handle); } catch { }
        try { base.Dispose(disposing); } catch { }
    }
}
