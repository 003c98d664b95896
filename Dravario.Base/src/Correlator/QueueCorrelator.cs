/*
 * Merges photon and reference time tags into one queue in time order, flagging each entry as
 * photon or reference. References are shifted by LaserDelay when enqueued. Correlate moves items
 * only while each input holds more than one, then returns the output queue for the caller to
 * drain.
 */
using Dravario.Base.Collections;

namespace Dravario.Base.Correlator;

public class QueueCorrelator
{
    private Int32 capacity;

    private readonly FixedSizeQueue<ulong> _photon;
    private readonly FixedSizeQueue<ulong> _reference;
    private readonly FixedSizeQueue<(ulong Timetag, bool IsPhoton)> _correlated;

    public QueueCorrelator(int capacity = 1000000)
    {
        this.capacity = capacity;
        _photon = new FixedSizeQueue<ulong>(this.capacity);
        _reference = new FixedSizeQueue<ulong>(this.capacity);
        _correlated = new FixedSizeQueue<(ulong, bool)>(this.capacity);
    }

    public Int32 Capacity => capacity;

    public Int64 LaserDelay { get; set; }
            
    public void EnqueuePhoton(ulong tag)
    {
        _photon.Enqueue(tag);
    }

    public void EnqueueReference(ulong tag)
    {
        _reference.Enqueue(tag + (ulong)LaserDelay);
    }

    public FixedSizeQueue<(ulong Timetag, Boolean IsPhoton)> Correlate()
    {
        var photon = _photon;
        var reference = _reference;
        var correlated = _correlated;

        Int32 p_count = photon.Count;
        Int32 r_count = reference.Count;

        // Stopping with one item left keeps the newest tag of each input for the next call; on
        // equal heads the reference goes first.
        while (p_count > 1 && r_count > 1)
        {
            if (photon.Head < reference.Head)
            {
                correlated.Enqueue((photon.Dequeue(), true));
                p_count -= 1;
            }
            else
            {
                correlated.Enqueue((reference.Dequeue(), false));
                r_count -= 1;
            }
        }

        return correlated;
    }
    public void Clear()
    {
        _photon.Clear();
        _reference.Clear();
        _correlated.Clear();
    }
}
