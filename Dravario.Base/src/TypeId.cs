namespace Dravario.Base;

/// <summary>
/// Type identifier.
/// </summary>
public enum TypeId
{
	/// <summary>
	/// 8-bit signed integer.
	/// </summary>
	Int8,

	/// <summary>
	/// 16-bit signed integer.
	/// </summary>
	Int16,

	/// <summary>
	/// 32-bit signed integer.
	/// </summary>
	Int32,

	/// <summary>
	/// 64-bit signed integer.
	/// </summary>
	Int64,

	/// <summary>
	/// 8-bit unsigned integer.
	/// </summary>
	Uint8,

	/// <summary>
	/// 16-bit unsigned integer.
	/// </summary>
	Uint16,

	/// <summary>
	/// 32-bit unsigned integer.
	/// </summary>
	Uint32,

	/// <summary>
	/// 64-bit unsigned integer.
	/// </summary>
	Uint64,

	/// <summary>
	/// 32-bit floating point (single).
	/// </summary>
	Float32,

	/// <summary>
	/// 32-bit floating point.
	/// </summary>
	Single = Float32,

	/// <summary>
	/// 64-bit floating point (double).
	/// </summary>
	Float64,

	/// <summary>
	/// 64-bit floating point.
	/// </summary>
	Double = Float64,

	/// <summary>
	/// String.
	/// </summary>
	String = 11,

	/// <summary>
	/// Undefined.
	/// </summary>
	Undefined = 100
}
