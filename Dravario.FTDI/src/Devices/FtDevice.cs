using Dravario.FTDI.Native;

namespace Dravario.FTDI.Devices;

/// <summary>
/// An opened FTDI D2XX device. Disposing closes the handle.
/// </summary>
public class FtDevice : IDisposable
{
    private int disposed_;

    public nint Handle { get; }

    public FtDeviceInfo Info { get; }

    protected FtDevice(nint handle, FtDeviceInfo info)
    {
        Handle = handle;
        Info = info;
    }

    public FtTimeouts Timeouts
    {
        set => Ftd2xxNativeMethods.SetTimeouts(Handle, value);
    }

    public int Read(byte[] buffer, int offset, int count) =>
        Ftd2xxNativeMethods.Read(Handle, buffer, offset, count);

    /// <summary>
    /// One driver write: returns the count it took, fewer (0 included) when the write timeout passes.
    /// </summary>
    public int Write(byte[] buffer, int offset, int count) =>
        Ftd2xxNativeMethods.WriteSome(Handle, buffer, offset, count);

    protected virtual void Dispose(bool disposing)
    {
        if (!disposing) return;
        if (Interlocked.Increment(ref disposed_) != 1) return;
        Ftd2xxNativeMethods.Close(Handle);
    }

    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }
}
