namespace Dravario.Base.Forky;

/// <summary>
/// Represents Forky tree node.
/// </summary>
public interface IForkyNode
{
	/// <summary>
	/// Node identifier.
	/// </summary>
	ulong Id { get; }

	/// <summary>
	/// Node version.
	/// </summary>
	ulong Version { get; }
}

/// <summary>
/// Represents Forky node referencing another node.
/// </summary>
public interface IForkyRef : IForkyNode
{
	/// <summary>
	/// Referenced node.
	/// </summary>
	IForkyNode Target { get; }
}

/// <summary>
/// Represents Forky node referencing a typed variable node.
/// </summary>
public interface IForkyRef<T> : IForkyNode
{
	/// <summary>
	/// Referenced variable node.
	/// </summary>
	IForkyVar<T> Target { get; }
}

/// <summary>
/// Represents Forky node holding a value.
/// </summary>
public interface IForkyVar<T> : IForkyNode
{
	/// <summary>
	/// Node value.
	/// </summary>
	T Value { get; }
}
