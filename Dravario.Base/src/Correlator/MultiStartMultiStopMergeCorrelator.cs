/*
 * Builds a histogram of stop-minus-start differences in which each start is paired with every stop
 * near it, not just the next one. CorrelateChunkOffset expects both tag lists in ascending order.
 * It walks the starts in A that fall within [minStartTag, maxStartTag] and scans B for each from a
 * shared position. That position only advances past stops too early for the histogram, and all
 * histogram access holds _lock.
 */
using Dravario.Base.Histogram;

namespace Dravario.Base.Correlator;

public class MultiStartMultiStopMergeCorrelator : IMergeCorrelator
{
    private Histogram1D<uint> _histogram1D;
    private double _histogramMin, _histogramMax;
    private Object _lock;

    public Histogram1D<uint> Histogram
    {
        get
        {
            lock (_lock)
            {
                return _histogram1D;
            }
        }
    }

    public MultiStartMultiStopMergeCorrelator(double min, double max, int bins)
    {
        _histogram1D = new Histogram1D<uint>(min, max, bins);
        _histogramMin = min;
        _histogramMax = max;
        _lock = new Object();
    }

    public void CorrelateChunk(IList<ulong> channelA, IList<ulong> channelB)
    {
        CorrelateChunkOffset(channelA, channelB, 0, ulong.MaxValue);
    }

    public void CorrelateChunkOffset(IList<ulong> channelA, IList<ulong> channelB, ulong minStartTag, ulong maxStartTag)
    {
        if (maxStartTag < minStartTag)
        {
            // A reversed range is only reported; the scan then ends at the first start not below
            // minStartTag, since every such start exceeds maxStartTag.
            Console.WriteLine("Starting Tag should be smaller than stopping Tag!");
        }
        int eventPosition_A = 0;
        int eventPosition_B = 0;

        lock (_lock)
        {
            while (eventPosition_A < channelA.Count)
            {
                if (channelA[eventPosition_A] < minStartTag)
                {
                    eventPosition_A += 1;
                }
                else
                {
                    if (channelA[eventPosition_A] > maxStartTag)
                    {
                        break;
                    }
                    int current_eventPosition_B = eventPosition_B;
                    while (current_eventPosition_B < channelB.Count)
                    {
                        Int64 dt = (long)channelB[current_eventPosition_B] - (long)channelA[eventPosition_A];
                        if (dt < _histogramMin)
                        {
                            // Keeps the last stop seen below the window, not the one after it, so
                            // the next start resumes there. For example, with window -10..10,
                            // start 100 and stops 80, 95, 105, 120, it fills -5, 5 and 20, and the
                            // next start rescans from 80.
                            eventPosition_B = current_eventPosition_B;
                            current_eventPosition_B += 1;
                        }
                        else
                        {
                            _histogram1D.Fill(dt);
                            current_eventPosition_B += 1;
                            if (dt > _histogramMax)
                                break;
                        }
                    }
                    eventPosition_A += 1;
                }
            }
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _histogram1D.Clear();
        }
    }
}
