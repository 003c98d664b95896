/*
 * Pairs each photon with the latest reference before it, carrying that reference across calls.
 * Photons go to the sorter's A queue and references to its B queue. Correlate merges them, drains
 * the merged queue, and keeps the last reference in _lastReference for the next call.
 */
using Dravario.Base.Collections;
using Dravario.Base.Algorithm;
using System.Runtime.CompilerServices;

namespace Dravario.Base.Correlator;

public class TacLikeCorrelator<T> where T : struct, IComparable<T>
{
    private readonly FixedSizeMergeSorter<T> _sorter;
    private readonly FixedSizeQueue<(T Start, T Stop)> _correlated;

    private T _lastReference;
    public TacLikeCorrelator(int capacity = 1000000)
    {
        _sorter = new FixedSizeMergeSorter<T>(capacity);
        _correlated = new FixedSizeQueue<(T, T)>(2 * capacity - 1);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void EnqueuePhoton(T tt)
    {
        _sorter.EnqueueA(tt);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public void EnqueueReference(T tt)
    {
        _sorter.EnqueueB(tt);
    }

    public FixedSizeQueue<(T Start, T Stop)> Correlate()
    {
        var correlated = _correlated;
        var sorted = _sorter.Sort();
        T value,
          previous = default,
          lastValue = _lastReference;

        var count = sorted.Count;
            
        for (int i = 0; i < count; ++i)
        {
            var elem = sorted.Dequeue();
            value = elem.Item1;

            // previous stays default, so photons are dropped while the last reference equals
            // default(T). For example, from a fresh start, photon 5, reference 8, photon 12,
            // reference 20, photon 22 give the pairs (8,12) and (20,22).
            if (lastValue.CompareTo(previous) == 0)
            {
                if (!elem.Item2)
                    lastValue = value;
            }
            else if (elem.Item2)
            {
                correlated.Enqueue((lastValue, value));
            }
            else
            {
                lastValue = value;
            }
        }
        _lastReference = lastValue;
        return correlated;
    }

    public void Clear()
    {
        _lastReference = default(T);
        _sorter.Clear();
    }
}
