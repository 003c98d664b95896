using System;

namespace Dravario.DAQ.PhotonPix.Hardware
{
    // Models the pre-amp high-voltage ramp as seen by the host.
    //
    // Host semantics:
    //   Limit    — caller's cap on the reachable code (e.g. a laser-interlock level).
    //              null = uncapped.
    //   SetTarget — requests a code. It is clamped to [0, Limit ?? FullScale], so the
    //              setter never fails for being out of range.
    //   Target   — the effective, clamped target. A getter of the last request would be
    //              misleading: setting 4095 under 4000 reads back 4000, so reporting the
    //              requested 4095 would claim an edge that is unreachable.
    //   Current  — the host's estimate of the code the DAC has actually reached, linear
    //              between retargets. Every code written to hardware is the current Current.
    //
    // No clock is consulted here: every call takes `now` as a parameter so the ramp is
    // deterministic and unit-testable without a stopwatch.
    public sealed class HighVoltageRamp
    {
        public const int FullScale = 4095;

        // Duration of a full 0..FullScale sweep.
        public const double FullScaleSeconds = 5.0;
        private const double CodesPerSecond = FullScale / FullScaleSeconds; // = 819 codes/s

        private int? _limit;
        private int _from; // Current at the moment of the last retarget
        private TimeSpan _setAt;

        public int Current { get; private set; }
        public int Target { get; private set; }
        public bool IsRamping => Current != Target;

        public int? Limit { get => _limit; set => _limit = value is null ? null : Math.Clamp(value.Value, 0, FullScale); }

        // Returns the code to write to hardware — the new Current if it changed, else null.
        public int? SetTarget(int code, TimeSpan now)
        {
            // Clamping to Limit here means lowering Limit later does not pull down a target that
            // is already set.
            code = Math.Clamp(code, 0, Limit ?? FullScale);
            // Retargeting to the same code keeps _from and _setAt, so a ramp in progress is not
            // restarted.
            if (code == Target) return null;
            _from = Current;
            _setAt = now;
            Target = code;
            return Advance(now);
        }

        // Recomputes Current from elapsed time since the last retarget. Returns the code
        // to write to hardware — the new Current if it changed, else null.
        public int? Advance(TimeSpan now)
        {
            if (!IsRamping) return null;
            // Example: 2 s after retargeting from 0 to 4095, codes = 1638 and Current = 1638; the
            // full sweep takes 5 s.
            var codes = ((now - _setAt).TotalSeconds) * CodesPerSecond;
            // The ramp moves linearly from _from and never overshoots Target in either direction.
            var next = Target > _from
                ? Math.Min(Target, _from + (int)codes)
                : Math.Max(Target, _from - (int)codes);
            // Returning null when nothing moved avoids repeating the same SPI write on every poll.
            if (next == Current) return null;
            Current = next;
            return Current;
        }
    }
}
