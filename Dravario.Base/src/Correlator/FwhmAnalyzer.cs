/*
 * Finds where a histogram crosses half of its peak count and turns that into a width at half of
 * the peak. Analyze scans the counts once for the maximum, then again for every below-to-above and
 * above-to-below change against the strict test count > max/2. It converts bin indices to times
 * with BinCenterTime, picks the earliest rising and the latest falling edge, and checks validity.
 * Everything goes into an FwhmAnalysis, whose ToString prints a fixed-format report.
 */
using System.Globalization;
using Dravario.Base.Histogram;

namespace Dravario.Base.Correlator;

public sealed class FwhmAnalysis
{
    public Boolean Valid => ValidDetail == FwhmValidityDetail.Valid;

    public FwhmValidityDetail ValidDetail { get; init; }

    public UInt32 MaxValue { get; init; }
    /// <summary>
    /// Recomputed from MaxValue, so it matches the half threshold that Analyze used.
    /// </summary>
    public Double HalfMax => 0.5 * MaxValue;

    /// <summary>
    /// -1 means no edge was kept, which Analyze sets whenever the result is not valid.
    /// </summary>
    public Int32 RisingId { get; init; } = -1;
    public Int32 FallingId { get; init; } = -1;

    public List<Int32> RisingIds { get; init; } = new();
    public List<Int32> FallingIds { get; init; } = new();

    public Double RisingTime { get; init; }
    public Double FallingTime { get; init; }

    public List<Double> RisingTimes { get; init; } = new();
    public List<Double> FallingTimes { get; init; } = new();

    /// <summary>
    /// An invalid result reports 0 here even though its edge time lists may still hold entries.
    /// </summary>
    public Double TotalFwhm =>
        !Valid ? 0.0 : (FallingTime - RisingTime);

    public override String ToString()
    {
        return
            $"FWHM Analysis\n" +
            $"  Valid        : {Valid}\n" +
            $"  Detail       : {ValidDetail}\n" +
            $"  MaxValue     : {MaxValue}\n" +
            $"  HalfMax      : {HalfMax}\n" +
            $"  RisingId     : {RisingId}\n" +
            $"  FallingId    : {FallingId}\n" +
            $"  RisingTime   : {F(RisingTime)} s\n" +
            $"  FallingTime  : {F(FallingTime)} s\n" +
            $"  TotalFwhm    : {F(TotalFwhm)} s\n" +
            $"  RisingIds    : [{J(RisingIds)}]\n" +
            $"  FallingIds   : [{J(FallingIds)}]\n" +
            $"  RisingTimes  : [{JD(RisingTimes)}] s\n" +
            $"  FallingTimes : [{JD(FallingTimes)}] s\n";

        static String F(Double v) =>
            v.ToString("G6", CultureInfo.InvariantCulture);

        // Lists longer than max are cut; for example, 10 ids print the first 8 followed by ", ...
        // (+2)".
        static String J(List<Int32> xs, Int32 max = 8)
        {
            if (xs.Count > max)
                return String.Join(", ", xs.Take(max)) + $", ... (+{xs.Count - max})";
            return String.Join(", ", xs);
        }

        static String JD(List<Double> xs, Int32 max = 8)
        {
            if (xs.Count > max)
                return String.Join(", ", xs.Take(max).Select(F)) + $", ... (+{xs.Count - max})";
            return String.Join(", ", xs.Select(F));
        }
    }
}

public static class FwhmAnalyzer
{
    /// <summary>
    /// Detects multiple rising edges, multiple falling edges,
    /// and computes Total FWHM.
    /// </summary>
    public static FwhmAnalysis Analyze(
        Histogram1D<UInt32> hist,
        Double binSize,
        Double halfWidth)
    {
        if (hist is null) throw new ArgumentNullException(nameof(hist));
        return Analyze(hist.Value.AsSpan(), binSize, halfWidth);
    }

    public static FwhmAnalysis Analyze(
        UInt32[] counts,
        Double binSize,
        Double halfWidth)
    {
        // A null array becomes an empty span here, which the span overload reports as
        // EmptyHistogram.
        return Analyze(counts.AsSpan(), binSize, halfWidth);
    }

    public static FwhmAnalysis Analyze(
        ReadOnlySpan<UInt32> counts,
        Double binSize,
        Double halfWidth)
    {
        if (binSize <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(binSize), "binSize must be > 0.");
        if (halfWidth <= 0.0)
            throw new ArgumentOutOfRangeException(nameof(halfWidth), "halfWidth must be > 0.");

        var n = counts.Length;
        if (n == 0)
            return new FwhmAnalysis { ValidDetail = FwhmValidityDetail.EmptyHistogram };

        // 1) max
        UInt32 maxVal = 0;
        for (int i = 0; i < n; i++)
            if (counts[i] > maxVal) maxVal = counts[i];

        if (maxVal == 0)
            return new FwhmAnalysis { MaxValue = 0, ValidDetail = FwhmValidityDetail.MaxIsZero };

        // Crossings use a strict >, so a bin exactly at half of the peak counts as below; for
        // example, counts 0,2,5,3,0 give max 5, half 2.5 and above flags F,F,T,T,F.
        var half = 0.5 * maxVal;

        // 2) raw boundary checks
        bool startsAbove = counts[0] > half;
        bool endsAbove = counts[n - 1] > half;

        // 3) detect all rising / falling edges
        var risingIds = new List<Int32>();
        var fallingIds = new List<Int32>();
        var risingTimes = new List<Double>();
        var fallingTimes = new List<Double>();

        bool prevAbove = counts[0] > half;

        for (int i = 1; i < n; i++)
        {
            bool curAbove = counts[i] > half;

            // below -> above half-max
            if (!prevAbove && curAbove)
            {
                risingIds.Add(i);
                risingTimes.Add(BinCenterTime(i, binSize, halfWidth));
            }

            // above -> below half-max
            if (prevAbove && !curAbove)
            {
                // A falling edge is recorded at the last bin still above, so in the example above
                // the drop at index 4 records bin 3, while the rise records bin 2.
                int fallIdx = i - 1;
                fallingIds.Add(fallIdx);
                fallingTimes.Add(BinCenterTime(fallIdx, binSize, halfWidth));
            }

            prevAbove = curAbove;
        }

        // 4) validation logic:
        //    - starting above half-max / ending above half-max => invalid
        //    - missing rising or falling edge => invalid
        //    - no overlapped interval => invalid
        FwhmValidityDetail detail = FwhmValidityDetail.Valid;

        // The checks run in this order and only the first failure is kept, so a histogram that
        // both starts and ends above half-max reports StartsAboveHalfMax.
        if (startsAbove) detail = FwhmValidityDetail.StartsAboveHalfMax;
        else if (endsAbove) detail = FwhmValidityDetail.EndsAboveHalfMax;
        else if (risingIds.Count == 0) detail = FwhmValidityDetail.NoRisingEdge;
        else if (fallingIds.Count == 0) detail = FwhmValidityDetail.NoFallingEdge;

        int risingId = risingIds.Count > 0 ? risingIds[0] : -1;               // earliest rising
        int fallingId = fallingIds.Count > 0 ? fallingIds[fallingIds.Count - 1] : -1; // latest falling

        // Edge order is checked only on a result that is still valid, comparing the earliest rise
        // with the latest fall.
        if (detail == FwhmValidityDetail.Valid && fallingId < risingId)
            detail = FwhmValidityDetail.FallingBeforeRising;

        double risingTime = risingId >= 0 ? BinCenterTime(risingId, binSize, halfWidth) : 0.0;
        double fallingTime = fallingId >= 0 ? BinCenterTime(fallingId, binSize, halfWidth) : 0.0;

        // The edge lists are returned in full for any non-empty histogram with a nonzero peak,
        // while the single ids and times are reset unless the result is valid.
        return new FwhmAnalysis
        {
            MaxValue = maxVal,

            ValidDetail = detail,
            RisingId = (detail == FwhmValidityDetail.Valid) ? risingId : -1,
            FallingId = (detail == FwhmValidityDetail.Valid) ? fallingId : -1,
            RisingTime = (detail == FwhmValidityDetail.Valid) ? risingTime : 0.0,
            FallingTime = (detail == FwhmValidityDetail.Valid) ? fallingTime : 0.0,

            RisingIds = risingIds,
            FallingIds = fallingIds,
            RisingTimes = risingTimes,
            FallingTimes = fallingTimes
        };
    }

    private static Double BinCenterTime(Int32 bin, Double binSize, Double halfWidth)
    {
        // Bin 0 starts at -halfWidth; for example, with binSize 1 and halfWidth 2, bins 2 and 3
        // give 0.5 and 1.5, which is a TotalFwhm of 1.0.
        return -halfWidth + (bin + 0.5) * binSize;
    }
}
