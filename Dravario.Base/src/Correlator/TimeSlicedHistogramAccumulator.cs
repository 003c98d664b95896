using System;
using System.Collections.Generic;
using Dravario.Base.DAQ;
using Dravario.Base.Histogram;

namespace Dravario.Base.Correlator;

/// <summary>
/// Continuous-time slicing:
/// - Rolling histogram: sum over all elapsed chunks.
/// - Optional watermark: sum over most recent elapsed chunks within WindowMs.
///
/// IMPORTANT:
/// - At any time, the in-progress chunk is represented by `correlator.Histogram` (the correlator’s current histogram),
///   so <see cref="PushUnit"/> does not maintain a separate `_partial` accumulator.
/// - When the chunk boundary is crossed, `correlator.Histogram` is cloned into a snapshot,
///   then `correlator.Clear()` resets the histogram for the next chunk.
/// - Snapshots are kept ONLY for watermark scenarios (WindowMs>0), to allow subtraction on expiry.
///
/// Thread-safety:
/// - You may call <see cref="PushUnit"/> from a single worker thread.
/// - You may call <see cref="CopyTo"/> / property reads (<see cref="Histogram"/>) from another thread.
/// - <see cref="SetChunkMs"/>, <see cref="SetWindowMs"/>, <see cref="Clear"/>, <see cref="Flush"/> are serialized by the same lock,
///   but callers must still ensure they do not concurrently mutate the correlator while <see cref="PushUnit"/> is in progress.
/// </summary>
public sealed class TimeSlicedHistogramAccumulator
{
    // ---------------- constructor ----------------

    public TimeSlicedHistogramAccumulator(
        Histogram1D<uint> rollingHistogram,
        UInt32 chunkMs = 50,
        UInt32 windowMs = 0)
    {
        _rolling = rollingHistogram ?? throw new ArgumentNullException(nameof(rollingHistogram));

        ChunkMs = Math.Max(1u, chunkMs);
        WindowMs = windowMs; // 0 => no watermark
    }

    // ---------------- properties ----------------

    public UInt32 ChunkMs { get; private set; }

    /// <summary>
    /// 0 => disable watermark: only keep the rolling histogram from start.
    /// </summary>
    public UInt32 WindowMs { get; private set; }

    /// <summary>
    /// Rolling histogram (all chunks since Clear()).
    /// </summary>
    public Histogram1D<uint> Histogram => _rolling;

    // ---------------- public api ----------------

    public void SetChunkMs(UInt32 chunkMs)
    {
        lock (_lock)
        {
            ChunkMs = Math.Max(1u, chunkMs);
            // Resetting to MaxValue makes the next PushUnit re-establish the boundary instead of
            // committing.
            _currentChunkStartMs = UInt64.MaxValue;
            // Stored snapshots are dropped and subtracted from _rolling, so the watermark sum starts
            // again from the new chunk size.
            while (_chunks.Count > 0)
                _rolling.Subtract(_chunks.Pop().Item2);
        }
    }

    public void SetWindowMs(UInt32 windowMs)
    {
        lock (_lock)
        {
            WindowMs = windowMs;

            // If disabling watermark, drop the stored chunks immediately.
            if (WindowMs == 0)
            {
                // The dropped snapshots stay counted in _rolling, which from now on sums all
                // chunks.
                _chunks.Clear();
                return;
            }

            // If current time is unknown (no PushUnit yet), just keep chunks.
            // They will be filtered on next PushUnit/Flush using the provided nowMs.
            if (_chunks.Count == 0 && _currentChunkStartMs == UInt64.MaxValue)
                return;

            // Best effort: no current time is tracked here, so expiry is applied precisely on the next PushUnit/Flush.
            ExpireOldChunks_NoLock(GetNowMs_NoLock());
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _rolling.Clear();
            _chunks.Clear();
            _currentChunkStartMs = UInt64.MaxValue; // lazily initialized on first PushUnit
        }
    }

    /// <summary>
    /// Call this once per second (or once per "unit") with the latest time and the most recently CorrelateChunk() input.
    /// </summary>
    public void PushUnit(UInt64 nowMs, IMergeCorrelator correlator)
    {
        if (correlator == null) throw new ArgumentNullException(nameof(correlator));

        // For example, nowMs 1234 with ChunkMs 50 aligns down to 1200.
        var aligned = AlignDown(nowMs, ChunkMs);

        lock (_lock)
        {
            // First call: initialize current chunk start so we don't no-op forever due to UInt64.MaxValue.
            if (_currentChunkStartMs == UInt64.MaxValue)
            {
                _currentChunkStartMs = aligned;
                return;
            }

            // Only commit when crossing a boundary (first input defines boundary).
            if (aligned == _currentChunkStartMs)
                return;

            // correlator currently holds inputs for the current chunk
            CommitChunk_NoLock(nowMs, correlator);

            // roll boundary
            _currentChunkStartMs = aligned;
        }
    }

    /// <summary>
    /// Optional: call when stopping / exp finalize, to commit the remaining chunk.
    /// </summary>
    public void Flush(UInt64 nowMs, IMergeCorrelator correlator)
    {
        if (correlator == null) throw new ArgumentNullException(nameof(correlator));

        lock (_lock)
        {
            // Flush commits even when no boundary was crossed, so it should be called once at the
            // end. A second call commits the already-cleared, empty correlator histogram.
            CommitChunk_NoLock(nowMs, correlator);

            // also expire per watermark
            ExpireOldChunks_NoLock(nowMs);
        }
    }

    /// <summary>
    /// Copy rolling histogram counts into a user-provided span (length must be >= Histogram.Value.Length).
    /// Caller owns the destination buffer.
    /// </summary>
    public void CopyTo(Span<uint> destination)
    {
        lock (_lock)
        {
            // The check runs inside the lock so the length and the copy see the same histogram
            // state.
            if (destination.Length < _rolling.Value.Length)
                throw new ArgumentException("Destination span too small.", nameof(destination));
            _rolling.Value.AsSpan().CopyTo(destination);
        }
    }

    // ---------------- helpers ----------------

    /// <summary>
    /// Precondition: lock is held.
    ///
    /// Steps:
    /// 1) clone the committed interval: correlator.Histogram (NOT an accumulator)
    /// 2) add cloned into rolling
    /// 3) clear correlator so the next interval starts from an empty histogram
    /// 4) if watermark enabled, store cloned into queue for future expiry
    /// </summary>
    private void CommitChunk_NoLock(UInt64 nowMs, IMergeCorrelator correlator)
    {
        // Cloned before Clear so the snapshot stored for expiry is not emptied with the
        // correlator's histogram.
        var committed = correlator.Histogram.Clone();

        // rolling add
        _rolling.Add(committed);

        // New interval begins now: reset the correlator's histogram
        correlator.Clear();

        // no watermark -> nothing to queue
        if (WindowMs == 0)
            return;

        // store snapshot for window expiration
        _chunks.Push(nowMs, committed);

        // remove expired snapshots + subtract them from rolling
        ExpireOldChunks_NoLock(nowMs);
    }

    /// <summary>
    /// Precondition: lock is held.
    /// </summary>
    private void ExpireOldChunks_NoLock(UInt64 nowMs)
    {
        if (WindowMs == 0) return;
        if (_chunks.Count == 0) return;

        // Clamped to 0 when nowMs is smaller than the window, avoiding unsigned wraparound. For
        // example, nowMs 1000 with WindowMs 3000 gives a cutoff of 0.
        UInt64 cutoff = nowMs > WindowMs ? nowMs - WindowMs : 0;

        // Snapshots are pushed in nowMs order, so expiry can stop at the first one that is recent
        // enough.
        while (_chunks.Count > 0 && _chunks.Head.Item1 < cutoff)
        {
            var old = _chunks.Pop().Item2;
            // Subtracting the same snapshot that was added keeps _rolling equal to the sum of the
            // live window.
            _rolling.Subtract(old);
        }
    }

    private UInt64 GetNowMs_NoLock()
    {
        // PushUnit(nowMs) provides the true "now"; this is a conservative fallback for SetWindowMs.
        return 0;
    }

    private static UInt64 AlignDown(UInt64 ms, UInt32 stepMs)
    {
        UInt64 step = stepMs;
        // stepMs is never 0 here because ChunkMs is clamped to at least 1 on every assignment.
        return ms / step * step;
    }

    // ---------------- state ----------------

    private readonly object _lock = new();
    private readonly Histogram1D<uint> _rolling;

    // Window snapshots (TimeTag + committed histogram snapshot). Queue semantics match other usages.
    private readonly TimeSeriesQueue<UInt64, Histogram1D<UInt32>> _chunks = new();

    // boundary tracking
    private UInt64 _currentChunkStartMs = UInt64.MaxValue;
}
