/*
 * FIFO of time-stamped values that reports whether the queued times are in non-decreasing order.
 * Push compares each new time with the last pushed one and clears the flag on the first step
 * backwards; the flag comes back only when the queue is cleared, refilled from empty, or popped
 * down to at most one item.
 */
using System.Collections;
using System.Numerics;

namespace Dravario.Base.DAQ;

public class TimeSeriesQueue<TTime, TValue> : IEnumerable<ValueTuple<TTime, TValue>>
	where TTime : INumber<TTime>
{
	private readonly Queue<ValueTuple<TTime, TValue>> _buffer;
	private static readonly string _tailOfEmptyQueue = "Tail of empty queue";
	/// <summary>
	/// Queue cannot peek its last element, so the last pushed item is kept here; it goes stale once
	/// Pop or Clear empties the queue, which Tail guards against.
	/// </summary>
	private ValueTuple<TTime, TValue> _tail;
	private bool _valid = true;

	public TimeSeriesQueue()
	{
		_buffer = new Queue<ValueTuple<TTime, TValue>>();
	}
	public TimeSeriesQueue(int capacity)
	{
		_buffer = new Queue<ValueTuple<TTime, TValue>>(capacity);
	}

	public int Count => _buffer.Count;
	public bool IsEmpty => Count == 0;
	public bool IsValid => _valid;

	public (TTime time, TValue value) Head => _buffer.Peek();
	public TTime Start => Head.time;

	public (TTime time, TValue value) Tail => IsEmpty ? throw new InvalidOperationException(_tailOfEmptyQueue) : _tail;
	public TTime Stop => Tail.time;

	IEnumerator IEnumerable.GetEnumerator() => _buffer.GetEnumerator();
	public IEnumerator<ValueTuple<TTime, TValue>> GetEnumerator() => _buffer.GetEnumerator();

	public bool Push(TTime time, TValue value) => Push((time, value));
	public bool Push(ValueTuple<TTime, TValue> item)
	{
		if (Count == 0)
			_valid = true;
		else
			_valid &= _tail.Item1.CompareTo(item.Item1) <= 0;

		_tail = item;
		_buffer.Enqueue(item);

		return _valid;
	}

	public ValueTuple<TTime, TValue> Pop()
	{
		_valid |= Count == 1 || Count == 2;
		return _buffer.Dequeue();
	}

	public void Clear()
	{
		_valid = true;
		_buffer.Clear();
	}

	public int EnsureCapacity(int capacity) => _buffer.EnsureCapacity(capacity);
}
