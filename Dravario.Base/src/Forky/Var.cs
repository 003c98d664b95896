/*
 * Immutable pair of a value and a version: each constructor call takes a fresh version, while
 * UnsafeReplace swaps the value under the old version so version comparisons miss the change.
 */
namespace Dravario.Base.Forky;

internal sealed class Var<T> : IEquatable<Var<T>>
{
	public ulong Version { get; init; }
	public T? Value { get; init; }

	public Var(T? value = default)
	{
		Version = Utils.ULongId.Next();
		Value = value;
	}

	internal Var(T? value, ulong version)
	{
		Version = version;
		Value = value;
	}

	public Var<T> Touch()
	{
		return new(Value);
	}

	public Var<T> UnsafeReplace(T? value = default)
	{
		return new(value, Version);
	}

	/// <summary>
	/// Equality ignores the value.
	/// </summary>
	public bool Equals(Var<T>? other)
	{
		return other != null && other.Version == Version;
	}

	public override bool Equals(object? obj)
	{
		return obj != null && Equals(obj as Var<T>);
	}

	public override int GetHashCode()
	{
		return Version.GetHashCode();
	}
}
