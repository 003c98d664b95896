namespace Dravario.Base.Utils;

/// <summary>
/// Provides a mechamism for releasing foundation resources, which supports reference counting.
/// </summary>
public interface IRefCountedDisposable : IDisposable
{
	/// <summary>
	/// Increments ref count and returns an object, which should be disposed again
	/// exactly in the same way as base object.
	/// </summary>
	IRefCountedDisposable AddRef();
}

/// <summary>
/// Provides a mechanism for releasing foundational resources, which supports reference counting
/// and exposes strictly type-bound disposables.
/// </summary>
public interface IRefCountedDisposable<out T> : IRefCountedDisposable
{
	/// <summary>
	/// Increments ref count and returns an object, which should be disposed again
	/// exactly in the same way as base object.
	/// </summary>
	new T AddRef();
}
