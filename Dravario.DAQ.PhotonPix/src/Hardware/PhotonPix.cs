/*
 * Drives one PhotonPix unit over an FT4222 bridge: three SPI channels each carry a 12-bit DAC word
 * for high voltage, zero-cross and threshold, and two GPIO lines read the alarm and switch the
 * photocathode. Setpoints are cached in nullable fields, where null means unset and writes
 * nothing. High voltage goes through a HighVoltageRamp paced by a private stopwatch, and only
 * AdvanceHighVoltage calls send it to hardware. Every hardware access runs through Commit, which
 * reports any exception to the owning PhotonPixHub so the next enumeration replaces the unit.
 */
using System;
using System.Diagnostics;
using System.Threading;

using Dravario.FTDI;
using Dravario.FTDI.Devices;

using static Dravario.FTDI.Ft4222SpiClockEdge;
using static Dravario.FTDI.Ft4222SpiClockIdle;
using static Dravario.FTDI.Ft4222SpiClockRate;
using static Dravario.FTDI.Ft4222SpiMode;
using static Dravario.FTDI.Ft4222SpiSlaveSelect;

namespace Dravario.DAQ.PhotonPix.Hardware
{
    internal class PhotonPix : IDisposable, IPhotonPix
    {
        /// <summary>
        /// SPI indices into _device.Spi and GPIO pin numbers; the constructor gives SPI index n the
        /// slave-select value 1 + n.
        /// </summary>
        static readonly int SpiHv = 0;
        static readonly int SpiZ0 = 1;
        static readonly int SpiThreshold = 2;
        static readonly int GpioAlarm = 3;
        static readonly int GpioPhotocathode = 2;

        private readonly long _id;
        private readonly PhotonPixHub _hub;
        private readonly Ft4222CnfMode1 _device;
        private string? _serialNumber;

        public Ft4222CnfMode1 Device => _device;
        public string SerialNumber
        {
            get
            {
                // Parsed once from channel A's description; an empty result becomes "XX-" plus the
                // six-digit id, so id 42 gives "XX-000042".
                if (_serialNumber is null)
                {
                    _serialNumber = Utils.ParseSerialNumber(_device.DeviceA.Info.Description);
                }
                if (_serialNumber.Length == 0)
                {
                    _serialNumber = $"XX-{_id:D6}";
                }
                else
                {
                    // F004-P333 is a typo in the device description
                    _serialNumber = _serialNumber is "F004-P333" ? "F024-P333" : _serialNumber;
                }
                return _serialNumber;
            }
        }

        public PhotonPix(Ft4222CnfMode1 device, PhotonPixHub hub, long id)
        {
            _device = device;

            uint cs = 0;
            foreach (var spi in _device.Spi)
            {
                spi.SpiActriveCs = 0;
                spi.InitSpi(Ft4222SpiMode.Single, Hz12000000, Low, Leading, (Ft4222SpiSlaveSelect)(1 + cs));
                cs++;
            }

            _device.Gpio.SuspendOut = false;
            _device.Gpio.WakeUpInterrupt = false;
            // Multiplication binds tighter than the shift, so 4 * GpioAlarm = 12 and the mask is 1
            // << 12.
            _device.Gpio.InitGpio(1 << 4 * GpioAlarm);

            _hub = hub;
            _id = id;
        }

        // Builds the 3-byte SPI word for an LTC2640-12 DAC: command byte 0x30 followed by
        // the 12-bit code, left-aligned in the remaining 16 bits.
        static byte[] Ltc2640Value(int value)
        {
            // Codes above 12 bits wrap instead of clamping: 5000 & 0x0FFF = 904, so 5000 sends
            // bytes 0x30, 0x38, 0x80.
            value &= 0x0FFF;
            return new byte[] { 0x30, (byte)(value >> 4), (byte)((value & 0xF) << 4) };
        }

        /// <summary>
        /// One ramp per unit; its time base is this stopwatch, which starts when the unit is
        /// constructed.
        /// </summary>
        private readonly HighVoltageRamp _hvRamp = new();
        private readonly Stopwatch _clock = Stopwatch.StartNew();

        public int? HighVoltage
        {
            get => _hv;
            set
            {
                // Null only forgets the target: the ramp and the DAC keep their state, so
                // HighVoltageNow reads null while the hardware still holds its last code.
                if (value is null) _hv = null;
                else
                {
                    // SetTarget advances with zero elapsed time and returns null, so nothing is
                    // written here; the first write comes from a later AdvanceHighVoltage.
                    WriteHv(_hvRamp.SetTarget(value.Value, _clock.Elapsed));
                    _hv = _hvRamp.Target;
                }
            }
        }
        /// <summary>
        /// Changing the limit does not retarget; an existing Target above a new lower limit stays
        /// until HighVoltage is set again.
        /// </summary>
        public int? HighVoltageLimit { get => _hvRamp.Limit; set => _hvRamp.Limit = value; }
        public int? HighVoltageNow => _hv is { } ? _hvRamp.Current : null;
        /// <summary>
        /// Must be polled for the ramp to move: from 0 toward 2000 at 819 codes/s, the target is
        /// reached after about 2.44 s, and each call writes only the ramp's present code, skipping
        /// codes in between.
        /// </summary>
        public void AdvanceHighVoltage() => WriteHv(_hvRamp.Advance(_clock.Elapsed));
        private void WriteHv(int? code)
        {
            if (code is null) return;
            Commit(() => _device.Spi[SpiHv].TransactSpi(Ltc2640Value(code.Value), true));
        }
        private int? _hv;

        public int? Threshold
        {
            get => _threshold;
            set
            {
                // The cache is updated inside Commit after the SPI transaction, so a throwing
                // transaction leaves the old value; it stores the masked code, e.g. 904 for 5000.
                if (value is { } v)
                {
                    Commit(() =>
                    {
                        _device.Spi[SpiThreshold].TransactSpi(Ltc2640Value(v), true);
                        _threshold = v & 0x0FFF;
                    });
                }
                else _threshold = null;
            }
        }
        private int? _threshold;

        public int? ZeroCross
        {
            get => _z0;
            set
            {
                if (value is { } v)
                {
                    Commit(() =>
                    {
                        _device.Spi[SpiZ0].TransactSpi(Ltc2640Value(v), true);
                        _z0 = v & 0x0FFF;
                    });
                }
                else _z0 = null;
            }
        }
        private int? _z0;

        /// <summary>
        /// True while the alarm pin reads false.
        /// </summary>
        public bool AlarmOff => !_device.Gpio.ReadGpio(GpioAlarm);

        public bool? PhotocathodeOn
        {
            get => _photocathodeOn;
            set
            {
                if (value is { } v)
                {
                    // As with the DAC setters, the cached state changes only if the GPIO write
                    // does not throw.
                    Commit(() =>
                    {
                        _device.Gpio.WriteGpio(GpioPhotocathode, v);
                        _photocathodeOn = v;
                    });
                }
                else _photocathodeOn = null;
            }
        }
        private bool? _photocathodeOn;

        // Routes every per-pixel operation through a single catch point, so a Pix whose
        // device has failed can be shut down and re-acquired without the caller having to
        // spot the failure — a failed SPI transaction is how an unplugged device surfaces.
        private void Commit(Action action)
        {
            // Every exception is swallowed, so callers see no error, only an unchanged cached
            // value.
            try { action(); }
            catch { _hub.MarkFailure(_id); }
        }

        #region IDisposable

        private int disposed_ = 0;
        protected virtual void Dispose(bool disposing)
        {
            if (!disposing) return;
            // The interlocked counter lets only the first Dispose call, including concurrent ones,
            // dispose the device.
            if (Interlocked.Increment(ref disposed_) != 1) return;

            _device.Dispose();
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion // IDisposable
    }
}
