/*
 * Drives a serial flash chip over ISpi.TransactSpi. Each command is a byte buffer whose first byte
 * selects the operation; addressed commands follow it with a 32-bit address, most significant byte
 * first. The reply has the same layout, so callers skip the leading bytes to reach data. Write
 * reads status register 2 for block and page sizes, then handles each erase block in turn: write
 * enable, erase and a status poll, followed for each page by write enable, program and poll. The
 * three structs wrap one raw register byte with bit accessors.
 */
using System;
using System.Linq;

namespace Dravario.Base.Hardware
{
    public class SpiFlash : ISpiFlash
    {
        public SpiFlash(ISpi spi)
        {
            Spi = spi;
        }

        public ISpi Spi { get; init; }

        public byte[] ReadJedecId()
        {
            // One command byte plus 81 bytes clocked for the reply, all returned after the echoed
            // command byte.
            var buffer = new byte[82];
            buffer[0] = 0x9F;
            return Spi.TransactSpi(buffer, true)[1..];
        }

        public void ErasePage(int address)
        {
            var buffer = new byte[]{0xDC, (byte)(address >> 24), (byte)(address >> 16), (byte)(address >> 8), (byte)(address >> 0)};
            Spi.TransactSpi(buffer, true);
        }

        public byte[] Read(int address, int size)
        {
            // Each transaction carries 5 header bytes and 8192 data bytes, and the buffer is
            // reused on every pass.
            var buffer = new byte[8 * 1024 + 5];
            var mem = new byte[size];
            var memSpan = mem.AsSpan();
            while (memSpan.Length > 0)
            {
                buffer[0] = 0x13;
                buffer[1] = (byte)(address >> 24);
                buffer[2] = (byte)(address >> 16);
                buffer[3] = (byte)(address >>  8);
                buffer[4] = (byte)(address >>  0);
                var rx = Spi.TransactSpi(buffer, true)[5..];
                // The last pass copies only what is left: size 10000 reads 8192 bytes, then 1808
                // bytes of a second full 8192-byte reply. A size of 0 sends nothing.
                var count = Math.Min(rx.Length, memSpan.Length);
                rx[..count].CopyTo(memSpan[..count]);
                memSpan = memSpan[count..];
                address += count;
            }
            return mem;
        }

        public void Write(int address, ReadOnlySpan<byte> data, System.Threading.CancellationToken cancellationToken = default)
        {
            var status2 = ReadStatus2();
            // Bit 7 of status register 2 picks 64 KiB or 256 KiB erase blocks, and bit 6 picks
            // 256- or 512-byte pages.
            var eraseSize = status2.BlockEraseSize64k ? 64 * 1024 : 256 * 1024;
            var pageSize = status2.PageWrap256b ? 256 : 512;
            var pageData = new byte[pageSize];
            var erasePages = eraseSize / pageSize;
            // Rounds down to the start of the erase block, and data is written from there rather
            // than from the given address: with 64 KiB blocks, 0x12345 becomes 0x10000. Both sizes
            // are powers of two, so the mask works.
            address &= ~(eraseSize - 1);
            while (data.Length > 0)
            {
                WriteEnable();
                ErasePage(address);
                // An erase gets 30 polls, about 2.2 seconds of sleeps in all, against 10 polls,
                // about 0.25 seconds, for a page program.
                CheckStatus1(30, cancellationToken);
                // One erase block holds erasePages pages, for example 64 KiB / 256 = 256; the next
                // erase starts where the pages stopped.
                for (int pi = 0; pi < erasePages && data.Length > 0; pi++)
                {
                    // A short last page is padded with 0xFF so the bytes past the data stay
                    // erased.
                    Array.Fill(pageData, (byte)0xFF);
                    WriteEnable();
                    int dataLen = Math.Min(data.Length, pageSize);
                    data.Slice(0, dataLen).CopyTo(pageData);
                    data = data[dataLen..];
                    ProgramPage(address, pageData);
                    CheckStatus1(10, cancellationToken);
                    address += pageSize;
                }
            }
            // Not reached when a step throws, so the latch can be left set in that case.
            WriteDisable();
        }

        public void ProgramPage(int address, ReadOnlySpan<byte> data)
        {
            var buffer = new byte[data.Length + 5];
            buffer[0] = 0x12;
            buffer[1] = (byte)(address >> 24);
            buffer[2] = (byte)(address >> 16);
            buffer[3] = (byte)(address >>  8);
            buffer[4] = (byte)(address >>  0);
            data.CopyTo(buffer.AsSpan(5));
            Spi.TransactSpi(buffer, true);
        }

        public void WriteEnable()
        {
            var buffer = new byte[]{0x06};
            Spi.TransactSpi(buffer, true);
            var status1 = ReadStatus1();
            // The latch bit must read back set; an all-ones status byte is rejected even though
            // its latch bit is set.
            bool failed = !status1.WriteEnableLatch || status1.Raw == 0xFF;
            if (failed)
            {
                throw new InvalidOperationException("Flash write enable latch not set");
            }
        }

        public void WriteDisable()
        {
            var buffer = new byte[]{0x04};
            Spi.TransactSpi(buffer, true);
        }

        public SpiFlashConfiguration1 ReadConfiguration1()
        {
            var buffer = new byte[]{0x35, 0x00};
            // The register value arrives in the second byte, clocked out during the padding byte;
            // the status reads below work the same way.
            return new (Spi.TransactSpi(buffer, true)[1]);
        }

        public SpiFlashStatus1 ReadStatus1()
        {
            var buffer = new byte[]{0x05, 0x00};
            return new (Spi.TransactSpi(buffer, true)[1]);
        }

        public SpiFlashStatus2 ReadStatus2()
        {
            var buffer = new byte[]{0x07, 0x00};
            return new (Spi.TransactSpi(buffer, true)[1]);
        }

        public void WriteRegister(SpiFlashStatus1 status)
        {
            var buffer = new byte[]{0x01, status.Raw};
            Spi.TransactSpi(buffer, true);
        }

        public void WriteRegister(SpiFlashStatus1 status, SpiFlashConfiguration1 configuration)
        {
            var buffer = new byte[]{0x01, status.Raw, configuration.Raw};
            Spi.TransactSpi(buffer, true);
        }

        public void ClearStatusRegister1()
        {
            Spi.TransactSpi(new byte[]{0x30}, true);
        }

        public void SoftwareReset()
        {
            var buffer = new byte[]{0xF0};
            Spi.TransactSpi(buffer, true);
            buffer[0] = 0xFF;
            Spi.TransactSpi(buffer, true);
        }

        /// <summary>
        /// Polls status register 1 up to waitFor times until write in progress clears, sleeping 2,
        /// 7, 12 ms and so on, 5 ms longer each time. Cancellation or a busy all-ones status throws
        /// OperationCanceledException, and running out of polls throws TimeoutException.
        /// </summary>
        private void CheckStatus1(int waitFor = 10, System.Threading.CancellationToken cancellationToken = default)
        {
            for (int i = 0; i < waitFor; i++)
            {
                var status = ReadStatus1();
                if (status.WriteInProgress == false)
                {
                    return;
                }
                if (cancellationToken.IsCancellationRequested || status.Raw == 0xFF)
                {
                    throw new OperationCanceledException("Flash write operation cancelled", cancellationToken);
                }
                System.Threading.Thread.Sleep(2 + i * 5);
            }
            throw new TimeoutException("Flash write timeout");
        }
    }

    /// <summary>
    /// Configuration register 1 as one byte: flags at bits 0, 1, 2, 3 and 5, and a two-bit latency
    /// code in bits 6 and 7; bit 4 has no accessor. Because this is a mutable struct, setters
    /// change only the copy they are called on, so a changed value must be written back with
    /// WriteRegister.
    /// </summary>
    public struct SpiFlashConfiguration1
    {
        public SpiFlashConfiguration1(byte configuration) => _raw = configuration;

        private readonly bool GetBit(int bit) => ((_raw >> bit) & 1) != 0;

        private void SetBit(int bit, bool value)
        {
            if (value) _raw |= (byte)(1 << bit); else _raw &= (byte)~(1 << bit);
        }
  
        private byte _raw;
        public byte Raw
        {
            readonly get => _raw;
            set => _raw = value;
        }

        public bool Freeze
        {
            readonly get => GetBit(0);
            set => SetBit(0, value);
        }

        public bool Quad
        {
            readonly get => GetBit(1);
            set => SetBit(1, value);
        }

        public bool TopSector4k
        {
            readonly get => GetBit(2);
            set => SetBit(2, value);
        }

        public bool BlockProtectVolatile
        {
            readonly get => GetBit(3);
            set => SetBit(3, value);
        }
        
        public bool BlockProtect
        {
            readonly get => GetBit(5);
            set => SetBit(5, value);
        }
        
        public int LatencyCode
        {
            readonly get => (_raw >> 6) & 3;
            // Masks the value to two bits and keeps the other six: starting from raw 0x01, setting
            // 6 stores 2 and gives 0x81.
            set => _raw = (byte)((_raw & ~(3 << 6)) | ((value & 3) << 6));
        }

        public readonly override string ToString() => $"0x{Raw:X02}:"
            + (Freeze ? " FRZ" : "")
            + (Quad ? " QUAD" : "")
            + (TopSector4k ? " TS4K" : "")
            + (BlockProtectVolatile ? " BPV" : "")
            + (BlockProtect ? " BP" : "")
            + $" LC:{LatencyCode}";
    }

    /// <summary>
    /// Status register 1 with one flag per bit, from write in progress at bit 0 up to status
    /// register write disable at bit 7; ToString lists the set flags from bit 7 down.
    /// </summary>
    public struct SpiFlashStatus1
    {
        public SpiFlashStatus1(byte status) => _status = status;
        private readonly bool GetBit(int bit) => ((_status >> bit) & 1) != 0;

        private void SetBit(int bit, bool value)
        {
            if (value) _status |= (byte)(1 << bit); else _status &= (byte)~(1 << bit);
        }

        private byte _status;
        public byte Raw
        {
            readonly get => _status;
            set => _status = value;
        }

        public bool WriteInProgress // WIP
        {
            readonly get => GetBit(0);
            set => SetBit(0, value);
        }

        public bool WriteEnableLatch // WEL
        {
            readonly get => GetBit(1);
            set => SetBit(1, value);
        }

        public bool BlockProtect0
        {
            readonly get => GetBit(2);
            set => SetBit(2, value);
        }
        
        public bool BlockProtect1
        {
            readonly get => GetBit(3);
            set => SetBit(3, value);
        }
        
        public bool BlockProtect2
        {
            readonly get => GetBit(4);
            set => SetBit(4, value);
        }

        public bool EraseError // EERR
        {
            readonly get => GetBit(5);
            set => SetBit(5, value);
        }

        public bool ProgrammingError // PERR
        {
            readonly get => GetBit(6);
            set => SetBit(6, value);
        }

        public bool StatusRegisterWriteDisable // SRWD
        {
            readonly get => GetBit(7);
            set => SetBit(7, value);
        }

        public override string ToString() => $"0x{Raw:X02}: "
            + (StatusRegisterWriteDisable ? "SRWD" : "")
            + (ProgrammingError ? " PERR" : "")
            + (EraseError ? " EERR" : "")
            + (BlockProtect2 ? " BP2" : "")
            + (BlockProtect1 ? " BP1" : "")
            + (BlockProtect0 ? " BP0" : "")
            + (WriteEnableLatch ? " WEL" : "")
            + (WriteInProgress ? " WIP" : "");
    }

    /// <summary>
    /// Status register 2, read-only apart from Raw. Bits 7 and 6 each back a pair of complementary
    /// properties, so exactly one property of each pair is true; bits 2 to 4 have no accessor.
    /// </summary>
    public struct SpiFlashStatus2
    {
        public SpiFlashStatus2(byte status) => _status = status;

        private readonly bool GetBit(int bit) => ((_status >> bit) & 1) != 0;

        private byte _status;
        public byte Raw
        {
            readonly get => _status;
            set => _status = value;
        }

        public readonly bool BlockEraseSize64k => !GetBit(7);
        public readonly bool BlockEraseSize256k => GetBit(7);

        public readonly bool PageWrap512b => GetBit(6);
        public readonly bool PageWrap256b => !GetBit(6);

        public bool Io3Reset => GetBit(5);

        public bool EraseSuspend => GetBit(1);

        public bool ProgramSuspend => GetBit(0);

        public override string ToString() => $"0x{Raw:X02}:"
            + " BS:" + (BlockEraseSize64k ? "64k" : "256k")
            + " PW:" + (PageWrap512b ? "512b" : "256b")
            + (Io3Reset ? " IO3_RST" : "")
            + (EraseSuspend ? " ES" : "")
            + (ProgramSuspend ? " PS" : "");
    }
}
