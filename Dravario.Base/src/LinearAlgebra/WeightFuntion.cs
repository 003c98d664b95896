namespace Dravario.Base.LinearAlgebra;

/// <summary>
/// Type of weight function for robust estimation problem.
/// </summary>
public enum WeightFuntion
{
	/// <summary>
	/// Values follow declaration order, so reordering changes each member's integer.
	/// </summary>
	Bisquare,

	Andrews,

	Cauchy,

	Fair,

	Huber,

	Logistic,

	Talwar,

	Welsch
}
