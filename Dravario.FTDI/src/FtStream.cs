using System;
using System.IO;
using Dravario.FTDI.Devices;

namespace Dravario.FTDI;

/// <summary>
/// Provides a generic view of a sequence of bytes to/from an FTDI device.
/// </summary>
public class FtStream : Stream
{
    /// <summary>
    /// Gets the FTDI device associated with the stream.
    /// </summary>
    public FtDevice Device { get; init; }

    /// <summary>
    /// Initializes a new instance for the <paramref name="device"/>.
    /// </summary>
    /// <param name="device">The device to create the stream for.</param>
    public FtStream(FtDevice device)
    {
        Device = device;
    }

    /// <summary>
    /// When overridden in a derived class, gets a value that determines
    /// whether the current stream can time out.
    /// </summary>
    /// <returns>A value that determines whether the current stream can time
    /// out.</returns>
    public override bool CanTimeout => true;

    /// <summary>
    /// When overridden in a derived class, gets or sets a value, in
    /// milliseconds, that determines how long the stream will attempt to read
    /// before timing out.
    /// </summary>
    /// <returns>A value, in milliseconds, that determines how long the stream
    /// will attempt to read before timing out.</returns>
    public override int ReadTimeout
    {
        // The stream keeps its own copy of the timeouts, starting at zero, and does not read them
        // back from the device.
        get => (int)_timeouts.ReadTimeoutMs;
        set
        {
            // Values are cast to uint, so a negative timeout such as Timeout.Infinite becomes
            // 0xFFFFFFFF; the pair is pushed to the device on every change.
            _timeouts = new FtTimeouts((uint)value, _timeouts.WriteTimeoutMs);
            Device.Timeouts = _timeouts;
        }
    }

    /// <summary>
    /// When overridden in a derived class, gets or sets a value, in
    /// milliseconds, that determines how long the stream will attempt to
    /// write before timing out.
    /// </summary>
    /// <returns>A value, in milliseconds, that determines how long the stream
    /// will attempt to write before timing out.</returns>
    public override int WriteTimeout
    {
        get => (int)_timeouts.WriteTimeoutMs;
        set
        {
            // Each setter keeps the other timeout from the local copy, so a timeout set on the
            // device by other code is overwritten here.
            _timeouts = new FtTimeouts(_timeouts.ReadTimeoutMs, (uint)value);
            Device.Timeouts = _timeouts;
        }
    }

    private FtTimeouts _timeouts;

    /// <summary>
    /// When overridden in a derived class, gets a value indicating whether the
    /// current stream supports reading.
    /// </summary>
    /// <returns><c>true</c> if the stream is open and supports reading;
    /// otherwise, <c>false</c>.</returns>
    public override bool CanRead => true;

    /// <summary>
    /// When overridden in a derived class, gets a value indicating whether the
    /// current stream supports seeking.
    /// </summary>
    /// <returns>Always returns false.</returns>
    public override bool CanSeek => false;

    /// <summary>
    /// When overridden in a derived class, gets a value indicating whether the
    /// current stream supports writing.
    /// </summary>
    /// <returns>Always returns true.</returns>
    public override bool CanWrite => true;

    /// <summary>
    /// When overridden in a derived class, clears all buffers for this stream
    /// and causes any buffered data to be written to the underlying device.
    /// </summary>
    /// <remarks>This method does not do anything in this stream.</remarks>
    public override void Flush() { }

    /// <summary>
    /// When overridden in a derived class, gets the length in bytes of the
    /// stream.
    /// </summary>
    /// <returns>Not supported.</returns>
    /// <exception cref="NotSupportedException">Always.</exception>
    public override long Length => throw new NotSupportedException();

    /// <summary>
    /// When overridden in a derived class, gets or sets the position within
    /// the current stream.
    /// </summary>
    /// <returns>Not supported.</returns>
    /// <exception cref="NotSupportedException">Always.</exception>
    public override long Position
    {
        get => throw new NotSupportedException();
        set => throw new NotSupportedException();
    }

    /// <summary>
    /// When overridden in a derived class, reads a sequence of bytes from the
    /// current stream and advances the position within the stream by the
    /// number of bytes read.
    /// </summary>
    /// <param name="buffer">A byte array. When this method returns, the buffer
    /// contains the specified byte array with the values between
    /// <paramref name="offset"/> and (offset + count - 1) replaced by the
    /// bytes read from the current source.</param>
    /// <param name="offset">The zero-based byte offset in buffer at which to
    /// begin storing the data read from the current stream.</param>
    /// <param name="count">The maximum number of bytes to be read from the
    /// current stream.</param>
    /// <returns>The total number of bytes read into the buffer. This can be
    /// less than the number of bytes requested if that many bytes are not
    /// currently available, or zero (0) if the end of the stream has been
    /// reached.</returns>
    public override int Read(byte[] buffer, int offset, int count)
    {
        // Returns whatever count the device reports, which may be less than requested when a read
        // timeout elapses.
        return Device.Read(buffer, offset, count);
    }

    /// <summary>
    /// When overridden in a derived class, sets the position within the
    /// current stream.
    /// </summary>
    /// <param name="offset">A byte offset relative to the
    /// <paramref name="origin"/> parameter.</param>
    /// <param name="origin">A value of type <see cref="SeekOrigin"/> indicating
    /// the reference point used to obtain the new position.</param>
    /// <returns>The new position within the current stream.</returns>
    /// <exception cref="NotSupportedException">Always.</exception>
    public override long Seek(long offset, SeekOrigin origin)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// When overridden in a derived class, sets the length of the current
    /// stream.
    /// </summary>
    /// <param name="value">The desired length of the current stream in bytes.
    /// </param>
    /// <exception cref="NotSupportedException">Always.</exception>
    public override void SetLength(long value)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// When overridden in a derived class, writes a sequence of bytes to the
    /// current stream and advances the current position within this stream by
    /// the number of bytes written.
    /// </summary>
    /// <param name="buffer">An array of bytes. This method copies count bytes
    /// from buffer to the current stream.</param>
    /// <param name="offset">The zero-based byte offset in buffer at which to
    /// begin copying bytes to the current stream.</param>
    /// <param name="count">The number of bytes to be written to the current
    /// stream.</param>
    public override void Write(byte[] buffer, int offset, int count)
    {
        // A device that takes fewer bytes before its write timeout fails the write.
        if (Device.Write(buffer, offset, count) < count)
            throw new TimeoutException("The device did not take all bytes before the write timeout.");
    }
}
