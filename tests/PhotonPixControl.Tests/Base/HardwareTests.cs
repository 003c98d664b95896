/*
 * Checks SpiFlash and AxiLiteRange against in-memory fakes of their buses. FakeFlash answers SPI
 * commands from a byte array and records the address of each page program, so a test can check
 * both the bytes that landed and which pages were written. FakeAxiLite keeps registers in a
 * dictionary and logs every written address in order. Each test builds fresh fakes, so no state
 * passes between tests.
 */
using Dravario.Base.Hardware;
using Dravario.Base.Hardware.AxiLite;

namespace PhotonPixControl.Tests.Base;

public class HardwareTests
{
    /// <summary>
    /// A small SPI flash: 64 KiB erase blocks, 256-byte pages, program ANDs into erased memory.
    /// </summary>
    private class FakeFlash : ISpi
    {
        /// <summary>
        /// The array is filled with 0x5A rather than 0xFF, so bytes that were never erased stay
        /// distinguishable from erased ones; 0x30000 bytes hold three 64 KiB blocks.
        /// </summary>
        public readonly byte[] Memory = Enumerable.Repeat((byte)0x5A, 0x30000).ToArray();
        public bool WriteEnableWorks = true;
        public readonly List<int> Programmed = [];
        private bool _latch;

        public byte[] TransactSpi(byte[] dout, bool last = true)
        {
            var rx = new byte[dout.Length];
            // Bytes 1 to 4 form a big-endian address, so 0x00 0x01 0x00 0x10 gives 0x10010;
            // commands shorter than five bytes get address 0.
            int address = dout.Length >= 5 ? (dout[1] << 24) | (dout[2] << 16) | (dout[3] << 8) | dout[4] : 0;
            switch (dout[0])
            {
                // 0x06 sets the latch only while WriteEnableWorks is true, and 0x04 clears it.
                case 0x06: _latch = WriteEnableWorks; break;
                case 0x04: _latch = false; break;
                // The second reply byte carries the latch as bit 0x02, which is the only way the
                // latch shows to the caller.
                case 0x05: rx[1] = (byte)(_latch ? 0x02 : 0x00); break;
                case 0x07: rx[1] = 0x00; break;
                case 0x9F: rx[1] = 0x01; rx[2] = 0x02; rx[3] = 0x19; break;
                // Erase sets one 64 KiB span from the address to 0xFF and clears the latch, so
                // every erase needs a fresh enable.
                case 0xDC: Array.Fill(Memory, (byte)0xFF, address, 0x10000); _latch = false; break;
                case 0x12:
                    // Because programming ANDs into the memory, programming over unerased 0x5A
                    // bytes would not give back the data, so the read-back check also proves that
                    // the erase took place.
                    for (int i = 5; i < dout.Length; i++) Memory[address + i - 5] &= dout[i];
                    Programmed.Add(address);
                    _latch = false;
                    break;
                case 0x13:
                    // Math.Min stops a read near the end of Memory from running past the array.
                    Array.Copy(Memory, address, rx, 5, Math.Min(dout.Length - 5, Memory.Length - address));
                    break;
            }
            return rx;
        }
    }

    [Fact]
    public void SpiFlashWritesFromTheBlockStartAndReadsBack()
    {
        var fake = new FakeFlash();
        var flash = new SpiFlash(fake);
        var data = Enumerable.Range(0, 300).Select(i => (byte)i).ToArray();

        // The 300 bytes written at 0x10010 land from the block start, 0x10000, as two page
        // programs: 256 bytes at 0x10000 and 44 bytes at 0x10100.
        flash.Write(0x10010, data);

        Assert.Equal(new[] { 0x10000, 0x10100 }, fake.Programmed);
        Assert.Equal(data, flash.Read(0x10000, 300));
        // The bytes past the 300 written ones read 0xFF, which shows the block was erased before
        // it was programmed.
        Assert.Equal(new byte[] { 0xFF, 0xFF }, flash.Read(0x10000 + 300, 2));
        // The next block keeps its 0x5A fill, so only one block was erased.
        Assert.Equal(0x5A, fake.Memory[0x20000]);
        // The fake fills only three ID bytes, so the fourth is zero; the 81-byte length comes from
        // SpiFlash.
        Assert.Equal(new byte[] { 0x01, 0x02, 0x19, 0x00 }, flash.ReadJedecId()[..4]);
        Assert.Equal(81, flash.ReadJedecId().Length);
    }

    [Fact]
    public void SpiFlashRefusesToWriteWithoutTheWriteEnableLatch()
    {
        var fake = new FakeFlash { WriteEnableWorks = false };

        // Write must stop before any page program when the latch does not set.
        Assert.Throws<InvalidOperationException>(() => new SpiFlash(fake).Write(0, new byte[] { 1 }));
        Assert.Empty(fake.Programmed);
    }

    private class FakeAxiLite : IAxiLite
    {
        /// <summary>
        /// GetValueOrDefault makes addresses that were never written read as 0.
        /// </summary>
        public readonly Dictionary<uint, uint> Registers = [];
        public readonly List<uint> Writes = [];

        public IUIntList Read(IReadOnlyList<uint> addresses)
        {
            var list = new UIntList(addresses.Count);
            for (int i = 0; i < addresses.Count; i++)
                list.Data[i] = Registers.GetValueOrDefault(addresses[i]);
            return list;
        }

        public void Write(IReadOnlyList<AddressData> addressData)
        {
            foreach (var ad in addressData)
            {
                Registers[ad.Address] = ad.Data;
                Writes.Add(ad.Address);
            }
        }
    }

    [Fact]
    public void AxiLiteRangeMapsIndexesToRegisters()
    {
        var axi = new FakeAxiLite();
        // The range covers four registers from 0x100, with index i at 0x100 + 4 × i, so range[1]
        // is 0x104.
        var range = new AxiLiteRange(axi, 0x100, 4);

        range[1] = 7;
        Assert.Equal(7u, axi.Registers[0x104]);
        Assert.Equal(7u, axi.Read(0x104));

        // A one-element array written to the whole range is repeated into all four registers;
        // Skip(1) leaves out the earlier write to 0x104.
        range[..] = new uint[] { 9 };
        Assert.Equal(new uint[] { 0x100, 0x104, 0x108, 0x10C }, axi.Writes.Skip(1));
        Assert.Equal(new uint[] { 9, 9 }, range[2..]);

        axi.Write(new AddressData(0x10C, 3));
        Assert.Equal(3u, range[^1]);
        // The slice 2..6 reaches past the four registers, so it throws instead of clamping.
        Assert.Throws<ArgumentOutOfRangeException>(() => range[2..6]);

        axi.Writes.Clear();
        // An empty slice writes nothing, even when a value is supplied.
        range[2..2] = new uint[] { 5 };
        Assert.Empty(axi.Writes);
    }
}
