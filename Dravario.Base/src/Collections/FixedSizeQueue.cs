/*
 * Ring buffer of fixed size that overwrites its oldest item when full instead of growing. Enqueue
 * writes at _tail and advances _head only when the buffer is full. Dequeue reads at _head, both
 * indices wrap to 0 at the end of the array, and _count holds the size. The enumerator walks
 * _count items from _head without removing them.
 */
namespace Dravario.Base.Collections;

public class FixedSizeQueue<T> : IEnumerable<T> where T : struct
{
    private readonly T[] _values;
    private Int32 _count;
    private Int32 _head;
    private Int32 _tail;
    /// <summary>
    /// Index of the most recent write, kept so Tail can still read the last value after _tail has
    /// moved past it.
    /// </summary>
    private Int32 _tail_value_index;

    public Int32 Capacity => _values.Length;

    public Int32 Count => _count;

    public T Head => _values[_head];

    public T Tail => _values[_tail_value_index];

    public Boolean IsFull => _count == Capacity;

    public Boolean IsEmpty => _count == 0;

    public FixedSizeQueue(T[] values)
    {
        _values = values;
    }
    public FixedSizeQueue(Int32 size)
    {
        _values = new T[size];
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public void Enqueue(T value)
    {
        // When full, the new value lands on the oldest slot, so _head moves one step and _count
        // stays at Capacity; for example, capacity 3 holding 1,2,3 holds 2,3,4 after enqueueing 4.
        if (IsFull)
        {
            ++_head;
            if (_head == _values.Length)
            {
                _head = 0;
            }
        }
        else
        {
            ++_count;
        }
        _tail_value_index = _tail;
        _values[_tail++] = value;
        if (_tail == _values.Length)
        {
            _tail = 0;
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public T Dequeue()
    {
        // An empty queue yields default(T) rather than throwing.
        if (IsEmpty)
        {
            return default!;
        }
        var head = _values[_head++];
        if (_head == _values.Length)
        {
            _head = 0;
        }
        --_count;
        return head;
    }

    public void Clear()
    {
        // Old values stay in the array; resetting the indices and the count is enough for Dequeue
        // and enumeration, which read only _count slots from _head.
        _head = 0;
        _tail = 0;
        _count = 0;
    }

    public IEnumerator<T> GetEnumerator()
    {
        return new EnumeratorImpl(this);
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
        return new EnumeratorImpl(this);
    }

    private class EnumeratorImpl : IEnumerator<T>
    {
        private readonly FixedSizeQueue<T> _queue;

        private Int32 _index;
        private Int32 _count;
        public EnumeratorImpl(FixedSizeQueue<T> queue)
        {
            _queue = queue;
            // Starts one before _head so the first MoveNext lands on _head; for _head 0 this is
            // -1, which wraps up to 0.
            _index = queue._head - 1;
        }

        public T Current => _queue._values[_index];

        Object System.Collections.IEnumerator.Current => Current!;

        public Boolean MoveNext()
        {
            if (_count >= _queue._count)
                return false;
            ++_index;
            if (_index == _queue._values.Length)
            {
                _index = 0;
            }
            ++_count;
            return true;
        }

        public void Reset()
        {
            _index = _queue._head - 1;
            _count = 0;
        }

        public void Dispose()
        {
        }
    }
}
