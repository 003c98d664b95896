namespace Dravario.Base.Forky;

/// <summary>
/// Version-tracked reference to memory array.
/// </summary>
/// <typeparam name="T">Value type</typeparam>
public class ForkyPtr<T> : ForkyRef<Memory<T>>
{
	/// <summary>
	/// Length and Span read through Value, so the reference must be linked first.
	/// </summary>
	public int Length => Value.Length;
	public Span<T> Span => Value.Span;
}
