/*
 * Links to one IForkyVar and forwards Id, Version and Value to it; these throw while unlinked.
 */
namespace Dravario.Base.Forky;

/// <summary>
/// Version-tracked reference.
/// </summary>
/// <typeparam name="T">Value type</typeparam>
public class ForkyRef<T> : IForkyRef<T>, IForkyRef
{
	private IForkyVar<T>? _target;
	IForkyNode? IForkyRef.Target => _target;
	public IForkyVar<T>? Target => _target;

	public ulong Id => _target!.Id;
	public ulong Version => _target!.Version;
	public T? Value => _target!.Value;

	public void Unlink()
	{
		Link(null);
	}

	public void Link(IForkyVar<T>? from)
	{
		// Switching targets needs an Unlink first; linking null always succeeds.
		if (_target != null && from != null)
			throw new InvalidOperationException("already linked");

		_target = from;
	}

}
