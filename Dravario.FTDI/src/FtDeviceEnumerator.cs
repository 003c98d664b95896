using System;
using System.Collections.Generic;
using Dravario.FTDI.Native;

namespace Dravario.FTDI;

/// <summary>
/// Enumerates connected FTDI devices.
/// </summary>
public static class FtDeviceEnumerator
{
    /// <summary>
    /// Provides access to the <see cref="FtDeviceEnumerator"/> implementation.
    /// </summary>
    public static IFtDeviceEnumerator Instance => _enumerator;

    // A static readonly instance member prevents initialization of the
    // Implementation class unless it is used for the first time.
    private static readonly Implementation _enumerator = new();

    /// <summary>
    /// Represents an instance of a <see cref="FtDeviceEnumerator"/>.
    /// </summary>
    private class Implementation : IFtDeviceEnumerator
    {
        /// <inheritdoc/>
        public List<IFtDeviceInfo> EnumerateDevices()
        {
            // The concrete device infos are copied, in the native enumeration order, into a list of
            // the interface type, because List of a class is not assignable to List of an interface.
            return [.. Ftd2xxNativeMethods.EnumerateDevices()];
        }

        /// <inheritdoc/>
        public TimeSpan EnumerationPeriod => TimeSpan.FromSeconds(1);
    }
}
