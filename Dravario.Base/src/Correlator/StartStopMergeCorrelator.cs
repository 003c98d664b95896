/*
 * Builds a start-stop histogram in which each start is paired only with its neighbouring stop in
 * time. CorrelateChunkOffset walks both ascending tag lists together and fills one difference each
 * time the channel changes between consecutive events. A local flag records whether the last event
 * taken was a start.
 */
using Dravario.Base.Histogram;

namespace Dravario.Base.Correlator;

/// <summary>
/// Aggregates all queues to a single histogram
/// </summary>
public class StartStopMergeCorrelator : IMergeCorrelator
{
    private Histogram1D<uint> _histogram1D;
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

    public StartStopMergeCorrelator(double min, double max, int bins)
    {
        _histogram1D = new Histogram1D<uint>(min, max, bins);
        _lock = new Object();
    }

    public void CorrelateChunk(IList<ulong> channelA, IList<ulong> channelB)
    {
        CorrelateChunkOffset(channelA, channelB, 0, ulong.MaxValue);
    }

    public void CorrelateChunkOffset(IList<ulong> channelA, IList<ulong> channelB, ulong minStartTag, ulong maxStartTag)
    {
        int size_A = channelA.Count;
        int size_B = channelB.Count;

        int eventPosition_A = 0;
        int eventPosition_B = 0;

        // True while the last event taken was a start from A.
        bool lastReference = true;

        lock (_lock)
        {
            // Stops after the last start are still read, so the first of them pairs with it.
            while (eventPosition_B < size_B)
            {
                if (eventPosition_A < size_A && channelA[eventPosition_A] < minStartTag)
                {
                    eventPosition_A += 1;
                }
                else
                {
                    if (eventPosition_A < size_A && channelA[eventPosition_A] > maxStartTag)
                        break;

                    // The chunk also ends at the first stop beyond maxStartTag, and the loop ends
                    // when the stops run out, leaving any later starts unpaired.
                    if (channelB[eventPosition_B] > maxStartTag)
                        break;

                    // Ties go to the start, so a start and a stop with the same tag give a
                    // difference of 0.
                    if (eventPosition_A < size_A && channelA[eventPosition_A] <= channelB[eventPosition_B])
                    {
                        if ((lastReference == false) &&
                            (eventPosition_B != 0))
                        {
                            // A start that follows a stop gives a negative difference: with starts
                            // 10, 30 and stops 15, 40 the fills are 5, then 15 - 30, whose
                            // unsigned result cast to long reads -15, then 10.
                            var dt = (long)(channelB[eventPosition_B - 1] -
                                channelA[eventPosition_A]);
                            _histogram1D.Fill(dt);
                        }
                        lastReference = true;
                        eventPosition_A += 1;
                    }
                    else
                    {
                        if (lastReference == true &&
                            eventPosition_A != 0)
                        {
                            var dt = (long)(channelB[eventPosition_B] -
                                channelA[eventPosition_A - 1]);
                            _histogram1D.Fill(dt);
                        }
                        lastReference = false;
                        eventPosition_B += 1;
                    }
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
