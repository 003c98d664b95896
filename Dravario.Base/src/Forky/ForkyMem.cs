/*
 * Keeps a buffer rented from the shared ArrayPool and exposes it as Memory sized exactly to the
 * request, since the pool may hand back a larger array. Each Rent or Return that changes the
 * buffer wraps it in a new Var and so a new version; the Move methods hand the array on while
 * keeping the old version.
 */
using System.Buffers;

namespace Dravario.Base.Forky;

/// <summary>
/// Graph node with version-tracked memory array.
/// </summary>
/// <typeparam name="T">Value type</typeparam>
public class ForkyMem<T> : IForkyVar<Memory<T>>
{
	public ForkyMem(int size = 0)
	{
		_array = [];
		_var = new(Empty);
		if (size > 0)
		{
			Rent(size);
		}
	}
	private T[] _array;
	private static readonly Memory<T> Empty = Array.Empty<T>();

	private Var<Memory<T>> _var;
	public ulong Version => _var.Version;
	public Memory<T> Value => _var.Value;
	public int Length => Value.Length;

	public void Rent(int size)
	{
		Return();
		if (size <= 0 || Length == size)
			return;

		_array = ArrayPool<T>.Shared.Rent(size);
		_var = new(_array.AsMemory(0, size));
	}

	public void Return()
	{
		if (_array.Length != 0)
		{
			_var = new(Empty);
			ArrayPool<T>.Shared.Return(_array);
			_array = [];
		}
	}

	public ArraySegment<T> Move()
	{
		var length = Length;
		if (length == 0)
			return new ArraySegment<T>([]);
		// From here the caller holds the array, and this ForkyMem no longer returns it to the
		// pool.
		_var = _var.UnsafeReplace(Empty);
		ArraySegment<T> segment = new(_array, 0, length);
		_array = [];
		return segment;
	}

	public void Move(ForkyMem<T> dst)
	{
		dst.Return();
		dst._array = _array;
		dst._var = _var;
		_array = [];
		_var = _var.UnsafeReplace(Empty);
	}

	public ulong Id { get; init; } = Utils.ULongId.Next();

	public void Touch()
	{
		_var = _var.Touch();
	}

	public Span<T> Span => Value.Span;
}
