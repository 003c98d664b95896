/*
 * Checks three queue types: a bounded queue that drops its oldest item on overflow, a sorter that
 * merges two queues, and a time-keyed queue that notes whether keys arrive in order. Each test
 * builds a fresh instance and asserts on what it yields.
 */
using Dravario.Base.Algorithm;
using Dravario.Base.Collections;
using Dravario.Base.DAQ;

namespace PhotonPixControl.Tests.Base;

public class CollectionTests
{
    [Fact]
    public void FixedSizeQueueDropsTheOldestWhenFull()
    {
        var queue = new FixedSizeQueue<int>(3);
        // Four enqueues into a capacity of 3: the 1 is dropped, leaving 2, 3, 4.
        for (int i = 1; i <= 4; i++) queue.Enqueue(i);

        Assert.Equal(3, queue.Count);
        Assert.Equal(new[] { 2, 3, 4 }, queue.ToArray());
        Assert.Equal(2, queue.Dequeue());
        Assert.Equal(4, queue.Tail);
        queue.Dequeue();
        queue.Dequeue();
        Assert.True(queue.IsEmpty);
        // Dequeue on an empty queue is expected to return default(int), 0, not throw.
        Assert.Equal(0, queue.Dequeue());
    }

    [Fact]
    public void MergeSorterMergesWhileBothQueuesHoldItems()
    {
        // In each result pair the bool is true for an item from A and false for one from B.
        var sorter = new FixedSizeMergeSorter<int>(8);
        sorter.EnqueueA(1);
        sorter.EnqueueA(5);
        sorter.EnqueueB(2);
        sorter.EnqueueB(5);
        sorter.EnqueueB(7);

        // a tie goes to B, and 7 waits for more of A
        Assert.Equal(new[] { (1, true), (2, false), (5, false), (5, true) }, sorter.Sort().ToArray());
    }

    [Fact]
    public void TimeSeriesQueueTracksOrder()
    {
        var queue = new TimeSeriesQueue<ulong, string>();
        Assert.True(queue.Push(1, "a"));
        Assert.True(queue.Push(3, "b"));
        // 2 after 3 is out of order, so Push returns false; Stop is expected to be 2, the last key
        // pushed, not the largest.
        Assert.False(queue.Push(2, "c"));
        Assert.Equal((1ul, 2ul), (queue.Start, queue.Stop));

        Assert.Equal((1ul, "a"), queue.Pop());
        // After popping 1, the rest (3, 2) is out of order; after popping 3, the lone 2 is valid
        // again.
        Assert.False(queue.IsValid);
        queue.Pop();
        Assert.True(queue.IsValid);
        queue.Pop();
        Assert.Throws<InvalidOperationException>(() => queue.Tail);
    }
}
