/*
 * Turns a merged photon and reference stream into photon delays relative to the latest reference.
 * QueueCorrelator does the merging and the delay shift. Correlate drains its output, updating
 * LastLaserTag on each reference and enqueuing photon minus LastLaserTag as Int32 for each photon.
 */
using Dravario.Base.Collections;

namespace Dravario.Base.Correlator;

public class TacLikeCorrelatorV0
{
    private readonly QueueCorrelator _queueCorrelator;
    private readonly FixedSizeQueue<int> _correlations;
    public TacLikeCorrelatorV0(int capacity = 1000000)
    {
        _queueCorrelator = new QueueCorrelator(capacity);
        _correlations = new FixedSizeQueue<int>(capacity);
    }

    public Int64 LaserDelay
    {
        get => _queueCorrelator.LaserDelay;
        set => _queueCorrelator.LaserDelay = value;
    }

    public ulong LastLaserTag
    {
        get;
        private set;
    }

    public void EnqueuePhoton(ulong tag)
    {
        _queueCorrelator.EnqueuePhoton(tag);
    }

    public void EnqueueReference(ulong tag)
    {
        _queueCorrelator.EnqueueReference(tag);
    }

    public FixedSizeQueue<Int32> Correlate()
    {
        var correlated = _queueCorrelator.Correlate();
        var count = correlated.Count;
        for (int i = 0; i < count; ++i)
        {
            var (timetag, isPhoton) = correlated.Dequeue();
            if (isPhoton)
            {
                // LastLaserTag starts at 0, so a photon before any reference yields its own tag
                // truncated to Int32; after reference 100, photon 130 yields 30.
                var dt = (Int32)(timetag - LastLaserTag);
                _correlations.Enqueue(dt);
            }
            else
            {
                LastLaserTag = timetag;
            }
        }
        return _correlations;
    }
    public void Clear()
    {
        LastLaserTag = 0;
        _queueCorrelator.Clear();
        _correlations.Clear();
    }
}
