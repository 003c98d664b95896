namespace Dravario.Base.Correlator;

/// <summary>
/// Detail reason for FWHM validity result.
/// </summary>
public enum FwhmValidityDetail
{
	/// <summary>
	/// Histogram is valid for FWHM calculation.
	/// </summary>
	Valid = 0,

	/// <summary>
	/// Histogram has no bins.
	/// </summary>
	EmptyHistogram = 1,

	/// <summary>
	/// Central amplitude is zero or negative.
	/// </summary>
	MaxIsZero = 2,

	/// <summary>
	/// No rising edge crossing half-maximum.
	/// </summary>
	NoRisingEdge = 10,

	/// <summary>
	/// No falling edge crossing half-maximum.
	/// </summary>
	NoFallingEdge = 11,

	/// <summary>
	/// First bin is already above half-maximum.
	/// </summary>
	StartsAboveHalfMax = 20,

	/// <summary>
	/// Last bin is still above half-maximum.
	/// </summary>
	EndsAboveHalfMax = 21,

	/// <summary>
	/// Falling crossing happens before rising crossing.
	/// </summary>
	FallingBeforeRising = 30,
}
