/*
 * Wraps a value with a UInt64 time tag and orders instances by the tag alone, ignoring Value.
 */
namespace Dravario.Base.Correlator;

public readonly struct TimeTagged<T>: IComparable<TimeTagged<T>> where T : struct
{
    public TimeTagged(UInt64 timeTag, T value)
    {
        TimeTag = timeTag;
        Value = value;
    }

    public UInt64 TimeTag { get; init; }
    public T Value { get; init; }

    public Int32 CompareTo(TimeTagged<T> other)
    {
        return TimeTag.CompareTo(other.TimeTag);
    }
}
