using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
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
            // The native call returns a fresh list of concrete device infos, which is copied into
            // a list of the interface type because List of a class is not assignable to List of an
            // interface.
            List<FtDeviceInfo> list = Ftd2xxNativeMethods.EnumerateDevices();

            int count = list.Count;
            var result = new List<IFtDeviceInfo>(count);
            // SetCount sizes the backing array to count without adding items, so the span below
            // can be filled by index; every slot must be written before the list is returned.
            CollectionsMarshal.SetCount(result, count);
            Span<IFtDeviceInfo> span = CollectionsMarshal.AsSpan(result);

            int i = 0;
            // The list is walked in order, so result keeps the native enumeration order and
            // indexes.
            foreach (var info in list)
            {
                span[i] = info;
                i++;
            }

            return result;
        }

        /// <inheritdoc/>
        public TimeSpan EnumerationPeriod => TimeSpan.FromSeconds(1);
    }
}
