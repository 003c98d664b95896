using System;
using System.Collections.Generic;
using Dravario.FTDI.Native;

namespace Dravario.FTDI;

/// <summary>
/// A class providing information on an enumerated FTDI device.
/// </summary>
public class FtDeviceInfo : IEquatable<FtDeviceInfo>, IFtDeviceInfo
{
    /// <summary>
    /// Gets the device flags.
    /// </summary>
    public FtDeviceInfoFlags Flags { get; init; }

    /// <summary>
    /// Gets the <see cref="FtDeviceType"/> value of the device.
    /// </summary>
    public FtDeviceType DeviceType { get; init; }

    /// <summary>
    /// Gets the Vendor ID (upper 16 bits) and the Product ID (lower 16)
    /// combined in a 32-bit number.
    /// </summary>
    public uint ID { get; init; }

    /// <summary>
    /// Gets the physical location identifier of the device.
    /// </summary>
    public uint LocId { get; init; }

    /// <inheritdoc/>
    public int Index { get; init; } = -1;

    /// <inheritdoc/>
    public string SerialNumber { get; init; } = "";

    /// <inheritdoc/>
    public string Description { get; init; } = "";

    /// <summary>
    /// Returns as <see langword="true"/> if the device is currently open.
    /// </summary>
    public bool IsOpen => (Flags & FtDeviceInfoFlags.Open) != 0;

    /// <summary>
    /// Returns as <see langword="true"/> if the device is currently closed.
    /// </summary>
    public bool IsClosed => !IsOpen;

    /// <summary>
    /// Returns as <see langword="true"/> if the device is high-speed device.
    /// </summary>
    public bool IsHighSpeed => (Flags & FtDeviceInfoFlags.HighSpeed) != 0;

    /// <summary>
    /// Returns as <see langword="true"/> if the device is low-speed device.
    /// </summary>
    public bool IsLowSpeed => !IsHighSpeed;

    /// <summary>
    /// Gets the device handle.
    /// </summary>
    public nint FtHandle { get; init; }

    /// <summary>
    /// Returns the string with summary data of the device.
    /// </summary>
    public override string ToString()
    {
        // LocId and ID are shown with at least four hex digits; wider values print in full, so a
        // combined vendor and product ID shows all eight.
        return $"{Index}: [{DeviceType}] SN: '{SerialNumber}' " +
            $"Description: '{Description}' " +
            $"Location: 0x{LocId:X04} " +
            $"ID: 0x{ID:X04} " +
            (IsOpen ? "IsOpen  " : "IsClosed") +
            " " +
            (IsLowSpeed ? "Low-Speed" : "High-Speed");
    }

    /// <inheritdoc/>
    public override bool Equals(object obj)
    {
        if (obj == null)
        {
            return false;
        }

        // A non-null object of another type becomes null through the as cast and so compares
        // unequal.
        return Equals(obj as FtDeviceInfo);
    }

    /// <inheritdoc/>
    public bool Equals(FtDeviceInfo other)
    {
        if (other is null)
        {
            return false;
        }

        if (ReferenceEquals(this, other))
        {
            return true;
        }

        // LocId and FtHandle take no part in equality, so the same device at a new location still
        // compares equal while the other fields match.
        if (Index != other.Index)
        {
            return false;
        }

        if (Flags != other.Flags)
        {
            return false;
        }

        if (DeviceType != other.DeviceType)
        {
            return false;
        }

        if (ID != other.ID)
        {
            return false;
        }

        if (SerialNumber != other.SerialNumber)
        {
            return false;
        }

        if (Description != other.Description)
        {
            return false;
        }

        return true;
    }

    /// <summary>
    /// Checks whether two <see cref="FtDeviceInfo"/> instances are equal.
    /// </summary>
    public static bool operator ==(FtDeviceInfo left, FtDeviceInfo right)
    {
        // Handles null on either side without calling Equals on a null reference; two nulls are
        // equal.
        if (left is null)
        {
            return right is null;
        }

        return left.Equals(right);
    }

    /// <summary>
    /// Checks whether two <see cref="FtDeviceInfo"/> instances are NOT equal.
    /// </summary>
    public static bool operator !=(FtDeviceInfo left, FtDeviceInfo right)
    {
        if (left is null)
        {
            return right is not null;
        }

        return !left.Equals(right);
    }

    /// <summary>
    /// Enumerates all connected FTDI devices.
    /// </summary>
    /// <returns>A list containing all connected FTDI devices.</returns>
    public static List<FtDeviceInfo> EnumerateDevices()
    {
        return Ftd2xxNativeMethods.EnumerateDevices();
    }

    /// <summary>
    /// Serves as the default hash function.
    /// </summary>
    /// <returns>A hash code for the current object.</returns>
    public override int GetHashCode()
    {
        // LocId is left out as in Equals, so equal instances at different locations hash alike.
        return Description.GetHashCode() +
            SerialNumber.GetHashCode();
    }
}
