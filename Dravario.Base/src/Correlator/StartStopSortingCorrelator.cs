using Dravario.Base.Histogram;

namespace Dravario.Base.Correlator;

/// <summary>
/// Merges both channels into one list sorted by time tag, then histograms each adjacent pair of
/// events that comes from different channels.
/// </summary>
public class StartStopSortingCorrelator : IMergeCorrelator
{
    private Object _lock;
    private Histogram1D<uint> _histogram1D;
    public Histogram1D<uint> Histogram
    {
        get
        {
            lock(_lock)
            {
                return _histogram1D;
            }            
        }
    }

    public StartStopSortingCorrelator(double min, double max, int bins)
    {
        _histogram1D = new Histogram1D<uint>(min, max, bins);
        _lock = new Object();
    }

    public void CorrelateChunk(IList<ulong> channelA, IList<ulong> channelB)
    {
        CorrelateChunkOffset(channelA, channelB, 0, ulong.MaxValue);
    }

    /// <summary>
    /// Filtering is applied to both channels with the start-tag window, so stops outside it are
    /// dropped too.
    /// </summary>
    public void CorrelateChunkOffset(IList<ulong> channelA, IList<ulong> channelB, ulong minStartTag, ulong maxStartTag)
    {
        // even four events in each chunk (two starts, two stops) results in a different histogram behavior
        // it is better to first assemble a timestamp-sorted list, and then histogram its differences

        // The comparer never reports two tags equal, so events with the same tag, in either
        // channel, are all kept side by side.
        var sum = new SortedList<ulong, int>(channelA.Count + channelB.Count,
            Comparer<ulong>.Create((x, y) => x < y ? -1 : 1));

        // channel_A=1
        for (int i = 0; i < channelA.Count; ++i)
        {
            if (channelA[i] < minStartTag)
                continue;
            if (channelA[i] > maxStartTag)
                break;
            sum.Add(channelA[i], 1);
        }

        // channel_B=2
        for (int i = 0; i < channelB.Count; ++i)
        {
            if (channelB[i] < minStartTag)
                continue;
            if (channelB[i] > maxStartTag)
                break;
            sum.Add(channelB[i], 2);
        }
        lock(_lock)
        {
            for (int i = 0; i < sum.Count - 1; ++i)
            {
                // Values are 1 for A and 2 for B. A d2 of 1 means B is followed by A, and -1 means
                // A is followed by B; equal channels give 0 and are not histogrammed.
                var d2 = sum.Values[i] - sum.Values[i + 1];
                if (d2 == 1)
                {
                    // For a B-then-A pair the earlier key minus the later key is a negative
                    // difference. For example, B at 10 and A at 13 gives -3.
                    var sub = (long)(sum.Keys[i] - sum.Keys[i + 1]);
                    _histogram1D.Fill(sub);
                }
                if (d2 == -1)
                {
                    var sub = (long)(sum.Keys[i + 1] - sum.Keys[i]);
                    _histogram1D.Fill(sub);
                }
            }
        }
    }

    public void Clear()
    {
        lock(_lock)
        {
            _histogram1D.Clear();
        }
    }
}
