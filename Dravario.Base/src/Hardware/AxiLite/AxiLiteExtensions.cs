/*
 * Helpers over IAxiLite. The single-register read and write wrap one address or pair in a
 * one-element list, call the list-based method, and dispose the list afterward. AxiLiteRange views
 * a block of 32-bit registers from a base address and maps index i to base + 4 * i. It offers
 * single-index access and Range access, and Range access batches a whole slice into one read or
 * write.
 */
using System;
using System.Collections.Generic;

namespace Dravario.Base.Hardware.AxiLite;

public static class AxiLiteExtensions
{
    public static uint Read(this IAxiLite axi, uint address)
    {
        using var addresses = new UIntList(1);
        addresses.Data[0] = address;

        using var read = axi.Read(addresses);

        // The value is copied out before the using scope disposes the read result.
        return read[0];
    }

    public static void Write(this IAxiLite axi, AddressData addressData) => axi.Write(addressData.Address, addressData.Data);

    public static void Write(this IAxiLite axi, uint address, uint data)
    {
        using var write = new AddressDataList(1);

        write.Data[0] = new AddressData(address, data);
        axi.Write(write);
    }
}

public class AxiLiteRange(IAxiLite axiLite, uint baseAddress, int length)
{
    public IAxiLite AxiLite { get; init; } = axiLite;
    public uint BaseAddress { get; init; } = baseAddress;
    public int Length { get; init; } = length;

    public uint this[int index]
    {
        get => Read(index);
        set => Write(index, value);
    }

    /// <summary>
    /// Example: base 0x1000 and index 3 give 0x100C. Only the Range members resolve indexes against
    /// Length.
    /// </summary>
    private uint GetAddress(int index) => BaseAddress + (uint)index * 4;
    private uint Read(int index) => AxiLite.Read(GetAddress(index));
    private void Write(int index, uint value) => AxiLite.Write(GetAddress(index), value);

    public IReadOnlyList<uint> this[Range range]
    {
        get => Read(range);
        set => Write(range, value);
    }

    private IUIntList Read(Range range)
    {
        // GetOffsetAndLength resolves ^ and open ends against Length and throws
        // ArgumentOutOfRangeException past it; with Length 8, the range 6.. gives offset 6 and
        // length 2.
        var (globalOffset, sliceLength) = range.GetOffsetAndLength(Length);
        
        using var addressesList = new UIntList(sliceLength);
        for (int i = 0; i < sliceLength; i++)
        {
            addressesList.Data[i] = GetAddress(globalOffset + i);
        }

        // The returned list comes straight from AxiLite.Read and is not disposed here, so the
        // caller owns it.
        return AxiLite.Read(addressesList);
    }

    public void Write(Range range, IReadOnlyList<uint> values)
    {
        var (globalOffset, sliceLength) = range.GetOffsetAndLength(Length);
        // The message holds as many writes as the longer of the slice and the values. Whichever
        // side is shorter wraps around, so one value written to a slice of 4 fills all 4
        // registers. With 6 values over 2 registers, each register is written three times in
        // order. An empty slice writes nothing.
        var messageLength = sliceLength == 0 ? 0 : Math.Max(sliceLength, values.Count);
        using var list = new AddressDataList(messageLength);

        for (int i = 0, gi = 0, li = 0; i < messageLength; i++)
        {
            if (gi == values.Count)
                gi = 0;
            
            if (li == sliceLength)
                li = 0;

            list.Data[i] = new AddressData(GetAddress(globalOffset + li), values[gi]);

            gi++;
            li++;
        }

        AxiLite.Write(list);
    }
}
