/*
 * Covers the correlators that turn start and stop time tags into a histogram of differences, the
 * queue correlators that pair photons with laser references, a time-sliced accumulator that keeps
 * a rolling sum of correlator histograms, and FWHM analysis of a peak. Most tests read a histogram
 * back through FilledBins and compare bin indices.
 */
using Dravario.Base.Correlator;
using Dravario.Base.Histogram;

namespace PhotonPixControl.Tests.Base;

public class CorrelatorTests
{
    /// <summary>
    /// Repeats each bin index once per count, so 2 counts in bin 2 and 1 in bin 5 give {2, 2, 5};
    /// the result is in bin order and empty for an empty histogram.
    /// </summary>
    private static int[] FilledBins(Histogram1D<uint> h) =>
        Enumerable.Range(0, h.BinsX).SelectMany(i => Enumerable.Repeat(i, (int)h[i])).ToArray();

    [Fact]
    public void StartStopMergePairsEachStopWithThePrecedingStart()
    {
        // bins of width 1 from -10: a difference d falls into bin d + 10
        var correlator = new StartStopMergeCorrelator(-10, 10, 20);
        // 105 pairs with 100, a difference of 5 in bin 15, and 203 with 200, 3 in bin 13; the
        // start at 300 has no later stop and adds nothing.
        correlator.CorrelateChunk(new ulong[] { 100, 200, 300 }, new ulong[] { 105, 203 });

        Assert.Equal(new[] { 13, 15 }, FilledBins(correlator.Histogram));

        // a stop after the last start
        correlator.Clear();
        // Clear empties the histogram, so only 104 - 100 = 4, bin 14, is left.
        correlator.CorrelateChunk(new ulong[] { 100 }, new ulong[] { 104 });
        Assert.Equal(new[] { 14 }, FilledBins(correlator.Histogram));
    }

    [Fact]
    public void StartStopSortingHistogramsAdjacentPairsOfDifferentChannels()
    {
        var correlator = new StartStopSortingCorrelator(-10, 10, 20);
        correlator.CorrelateChunk(new ulong[] { 100, 200 }, new ulong[] { 105, 197 });

        // 105 - 100 = 5 and the stop 197 before the start 200 gives -3
        Assert.Equal(new[] { 7, 15 }, FilledBins(correlator.Histogram));

        correlator.Clear();
        Assert.Empty(FilledBins(correlator.Histogram));
        // a start and a stop with the same tag, and a tag repeated in one channel
        correlator.CorrelateChunk(new ulong[] { 100, 100 }, new ulong[] { 100 });
        // Only one zero difference, bin 10, is expected: the repeated start tag adds no second
        // pair.
        Assert.Equal(new[] { 10 }, FilledBins(correlator.Histogram));
    }

    [Fact]
    public void MultiStartMultiStopTakesEveryStopInRange()
    {
        // From 0 to 10 in 10 bins, width 1. 102 - 100 = 2, 106 - 100 = 6 and 106 - 104 = 2 fall in
        // range; 102 - 104 is negative and 120 gives 20 and 16, all outside, so the bins are 2, 2,
        // 6.
        var correlator = new MultiStartMultiStopMergeCorrelator(0, 10, 10);
        correlator.CorrelateChunk(new ulong[] { 100, 104 }, new ulong[] { 102, 106, 120 });

        Assert.Equal(new[] { 2, 2, 6 }, FilledBins(correlator.Histogram));
    }

    [Fact]
    public void TacLikePairsPhotonsWithTheLastReference()
    {
        var correlator = new TacLikeCorrelator<ulong>(16);
        foreach (var r in new ulong[] { 10, 20 }) correlator.EnqueueReference(r);
        foreach (var p in new ulong[] { 5, 13, 15, 24 }) correlator.EnqueuePhoton(p);

        // Each pair is (reference, photon).
        var pairs = correlator.Correlate().ToArray();

        // 5 comes before any reference and 24 waits for a later reference
        Assert.Equal(new (ulong, ulong)[] { (10, 13), (10, 15) }, pairs);
    }

    [Fact]
    public void QueueCorrelatorMergesInTimeOrderAndKeepsTheLastOfEach()
    {
        // References are shifted by LaserDelay, 10 to 12 and 20 to 22; true marks a photon. The
        // photons 24 and 30 and the shifted 42 are not in the result.
        var correlator = new QueueCorrelator(16) { LaserDelay = 2 };
        foreach (var p in new ulong[] { 13, 15, 24, 30 }) correlator.EnqueuePhoton(p);
        foreach (var r in new ulong[] { 10, 20, 40 }) correlator.EnqueueReference(r);

        var merged = correlator.Correlate().ToArray();

        Assert.Equal(new (ulong, bool)[] { (12, false), (13, true), (15, true), (22, false) }, merged);
    }

    [Fact]
    public void TacLikeV0GivesPhotonMinusLastReference()
    {
        var correlator = new TacLikeCorrelatorV0(16);
        foreach (var p in new ulong[] { 13, 15, 24, 30 }) correlator.EnqueuePhoton(p);
        foreach (var r in new ulong[] { 10, 20, 40 }) correlator.EnqueueReference(r);

        // 13 - 10 and 15 - 10; by the end the last reference taken is 20, while 24, 30 and 40 give
        // no value.
        Assert.Equal(new[] { 3, 5 }, correlator.Correlate().ToArray());
        Assert.Equal(20ul, correlator.LastLaserTag);
    }

    [Fact]
    public void TimeSlicedAccumulatorKeepsRollingSumAndExpiresItsWindow()
    {
        var rolling = new Histogram1D<uint>(0, 10, 10);
        // Chunks of 100 ms are committed into the rolling histogram, and a committed chunk is
        // dropped once it is older than the 250 ms window.
        var accumulator = new TimeSlicedHistogramAccumulator(rolling, chunkMs: 100, windowMs: 250);
        var correlator = new MultiStartMultiStopMergeCorrelator(0, 10, 10);

        accumulator.PushUnit(0, correlator);
        correlator.CorrelateChunk(new ulong[] { 100 }, new ulong[] { 102 });
        // At 50 less than a 100 ms chunk has passed since 0, so the difference 2 stays in the
        // correlator and the rolling sum is still empty.
        accumulator.PushUnit(50, correlator);
        Assert.Empty(FilledBins(rolling));

        accumulator.PushUnit(100, correlator);
        correlator.CorrelateChunk(new ulong[] { 100 }, new ulong[] { 105 });
        accumulator.PushUnit(200, correlator);
        Assert.Equal(new[] { 2, 5 }, FilledBins(rolling));
        // Each commit moves the correlator's counts into the rolling sum and leaves the correlator
        // empty: 2 from the chunk committed at 100, 5 from the one at 200.
        Assert.Empty(FilledBins(correlator.Histogram));

        // at 400 the chunk committed at 100 is older than the 250 ms window
        accumulator.PushUnit(400, correlator);
        Assert.Equal(new[] { 5 }, FilledBins(rolling));

        var copy = new uint[10];
        accumulator.CopyTo(copy);
        // CopyTo copies the rolling values; a 9-element target is too short for 10 bins and is
        // expected to throw.
        Assert.Equal(rolling.Value, copy);
        Assert.Throws<ArgumentException>(() => accumulator.CopyTo(new uint[9]));

        // a new chunk size drops the window's snapshots from the rolling sum too
        accumulator.SetChunkMs(200);
        Assert.Empty(FilledBins(rolling));
    }

    [Fact]
    public void FwhmOfAKnownPeak()
    {
        // The peak is 10 at index 4, so half the maximum is 5; the expected rising and falling
        // indices 3 and 5 are the outermost bins above that, both at 8, and the expected width is
        // 2.0.
        var analysis = FwhmAnalyzer.Analyze(new uint[] { 0, 1, 2, 8, 10, 8, 2, 1, 0 }, 1.0, 4.5);

        Assert.True(analysis.Valid);
        Assert.Equal(3, analysis.RisingId);
        Assert.Equal(5, analysis.FallingId);
        Assert.Equal(2.0, analysis.TotalFwhm, 9);
    }

    [Fact]
    public void FwhmRejectsPeaksItCannotMeasure()
    {
        // Each case trips one check: all zeros, a maximum in the first or the last bin so the
        // curve never falls below half on that side, and no bins at all; a zero second argument is
        // expected to throw.
        Assert.Equal(FwhmValidityDetail.MaxIsZero, FwhmAnalyzer.Analyze(new uint[3], 1, 1).ValidDetail);
        Assert.Equal(FwhmValidityDetail.StartsAboveHalfMax, FwhmAnalyzer.Analyze(new uint[] { 9, 0, 0 }, 1, 1).ValidDetail);
        Assert.Equal(FwhmValidityDetail.EndsAboveHalfMax, FwhmAnalyzer.Analyze(new uint[] { 0, 0, 9 }, 1, 1).ValidDetail);
        Assert.Equal(FwhmValidityDetail.EmptyHistogram, FwhmAnalyzer.Analyze(Array.Empty<uint>(), 1, 1).ValidDetail);
        Assert.Throws<ArgumentOutOfRangeException>(() => FwhmAnalyzer.Analyze(new uint[3], 0, 1));
    }
}
