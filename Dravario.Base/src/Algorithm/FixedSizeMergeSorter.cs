/*
 * Merges two bounded input queues into one output queue, tagging each item true if it came from A
 * and false if it came from B. Callers fill the inputs with EnqueueA and EnqueueB and then call
 * Sort. When one input empties, the items left in the other stay queued for the next call. The
 * output queue is returned without being drained, so the caller dequeues from it.
 */
using Dravario.Base.Collections;
using System.Runtime.CompilerServices;

namespace Dravario.Base.Algorithm;

public class FixedSizeMergeSorter<T> where T : struct, IComparable<T>
{
    private readonly FixedSizeQueue<T> _queueA;
    private readonly FixedSizeQueue<T> _queueB;
    private readonly FixedSizeQueue<(T, Boolean)> _sorted;

    public FixedSizeMergeSorter(int capacity)
    {
        _queueA = new FixedSizeQueue<T>(capacity);
        _queueB = new FixedSizeQueue<T>(capacity);
        // At most capacity + (capacity - 1) items can be merged per Sort, since it stops as soon
        // as either input empties; for example, a capacity of 4 allows 7.
        _sorted = new FixedSizeQueue<(T, Boolean)>(2 * capacity - 1);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void EnqueueA(T item)
    {
        _queueA.Enqueue(item);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void EnqueueB(T item)
    {
        _queueB.Enqueue(item);
    }

    public FixedSizeQueue<(T, Boolean)> Sort()
    {
        var queueA = _queueA;
        var queueB = _queueB;
        var sorted = _sorted;
        Int32 count_a = queueA.Count,
              count_b = queueB.Count;

        while (count_a > 0 && count_b > 0)
        {
            // Equal heads fail the < 0 test, so on a tie the B item is taken first.
            if (queueA.Head.CompareTo(queueB.Head) < 0)
            {
                sorted.Enqueue((queueA.Dequeue(), true));
                --count_a;
            }
            else
            {
                sorted.Enqueue((queueB.Dequeue(), false));
                --count_b;
            }
        }
        return sorted;
    }

    public void Clear()
    {
        _queueA.Clear();
        _queueB.Clear();
        _sorted.Clear();
    }
}
