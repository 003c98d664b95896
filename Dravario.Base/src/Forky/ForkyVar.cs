/*
 * Holds a value with a version that moves only when the setter sees a real change, and disposes a
 * replaced value that is IDisposable, so it owns what it holds.
 */
namespace Dravario.Base.Forky;

/// <summary>
/// Graph node with version-tracked value.
/// </summary>
/// <typeparam name="T">Value type</typeparam>
public class ForkyVar<T> : IForkyVar<T>
{
	private readonly ulong _id = Utils.ULongId.Next();

	public ForkyVar()
	{
		_var = new(default);
	}
	public ForkyVar(T value)
	{
		_var = new(value);
	}

	public ulong Id => _id;

	private Var<T> _var = new(default);
	public ulong Version => _var.Version;

	public T? Value
	{
		get => _var.Value;
		set
		{
			var oldValue = _var.Value;
			// Two non-null values are compared with IEquatable when available and otherwise by
			// reference; a null on only one side always counts as a change.
			switch (oldValue == null, value == null)
			{
				case (true, true):
					break;
				case (false, false):
					if (value is IEquatable<T> equatable)
					{
						if (!equatable.Equals(_var.Value))
						{
							SetVar(oldValue, value);
						}
					}
					else if (value != null)
					{
						if (oldValue != null && !ReferenceEquals(oldValue, value))
						{
							SetVar(oldValue, value);
						}
					}
					break;
				default:
					SetVar(oldValue, value);
					break;
			}
		}
	}

	private void SetVar(T? oldValue, T? newValue)
	{
		_var = new(newValue);
		if (oldValue is IDisposable disposable)
			disposable.Dispose();
	}

	public void Touch()
	{
		_var = _var.Touch();
	}

	public static implicit operator T?(ForkyVar<T> forkyVar)
	{
		return forkyVar.Value;
	}

	/// <summary>
	/// Resets to default without disposing, handing ownership of the value to the caller.
	/// </summary>
	public T? Move()
	{
		var ret = _var.Value;
		_var = new(default);
		return ret;
	}
}
