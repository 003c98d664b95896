/*
 * Simulates a hub without hardware: six fixed entries, then one random change on each poll made at
 * least a second after the last. It draws a serial from Cr31-Fu10 to Cr31-Fu29. Half the time that
 * unit is removed if present or appended if absent; otherwise an existing unit's AlarmOff is
 * flipped. The simulated units keep setpoints in plain properties and run the same HighVoltageRamp
 * as the hardware class, writing nothing anywhere.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using Dravario.DAQ.PhotonPix.Hardware;

namespace Dravario.DAQ.PhotonPix.Testing
{
    public class CrazyFuckerHub : IPhotonPixHub
    {
        private readonly List<Pix> _pixes;
        private readonly Stopwatch _stopwatch;

        public IReadOnlyList<IPhotonPix> PhotonPixList => _pixes;
        public CrazyFuckerHub()
        {
            _pixes =
            [
                new() { SerialNumber = "Run-Sim" },
                new() { SerialNumber = "Cr23-Fu46" },
                new() { SerialNumber = "Cr23-Fu47" },
                new() { SerialNumber = "Cr23-Fu48" },
                new() { SerialNumber = "Cr23-Fu49" },
                new() { SerialNumber = "Cr31-Fu10" },
            ];
            _stopwatch = Stopwatch.StartNew();
        }
        public void UpdatePhotonPixList()
        {
            if (_stopwatch.ElapsedMilliseconds < 1000) return;
            _stopwatch.Restart();

            // The upper bound is exclusive, so n runs from 10 to 29.
            var n = Random.Shared.Next(10, 30);
            var serial = $"Cr31-Fu{n:D02}";

            // -1 if doesn't exist
            var ind = -1;
            for (var i = 0; i < _pixes.Count; i++)
            {
                if (_pixes[i].SerialNumber == serial)
                {
                    ind = i;
                    break;
                }
            }

            var action = Random.Shared.Next(0, 2);

            if (action is 0)
            {
                // Appended entries go at the end and are not re-sorted by serial.
                if (ind != -1) _pixes.RemoveAt(ind);
                else _pixes.Add(new() { SerialNumber = serial });
            }
            // If the drawn serial is absent, this branch changes nothing for this poll.
            if (action is 1 && ind != -1) _pixes[ind].AlarmOff = !_pixes[ind].AlarmOff;

        }

        private class Pix : IPhotonPix
        {
            public bool? PhotocathodeOn { get; set; }
            public int? Threshold { get; set; }
            public int? ZeroCross { get; set; }

            private readonly HighVoltageRamp _hvRamp = new();
            private readonly Stopwatch _clock = Stopwatch.StartNew();

            private int? _hv;

            public int? HighVoltage
            {
                get => _hv;
                set
                {
                    if (value is null) _hv = null;
                    else
                    {
                        _hvRamp.SetTarget(value.Value, _clock.Elapsed);
                        _hv = _hvRamp.Target;
                    }
                }
            }
            public int? HighVoltageLimit { get => _hvRamp.Limit; set => _hvRamp.Limit = value; }
            public int? HighVoltageNow => _hv is { } ? _hvRamp.Current : null;

            /// <summary>
            /// Must still be polled for HighVoltageNow to move toward the target.
            /// </summary>
            public void AdvanceHighVoltage() => _hvRamp.Advance(_clock.Elapsed);

            public bool AlarmOff { get; set; } = true;

            public string SerialNumber { get; set; } = string.Empty;
        }
    }
}
