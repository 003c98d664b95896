using Dravario.Base.Histogram;

namespace Dravario.Base.Correlator;

/// <summary>
/// Represents ABC correlator that supports chunk merging.
/// </summary>
public interface IMergeCorrelator
{
	/// <summary>
	/// Shared histogram.
	/// </summary>
	Histogram1D<uint> Histogram { get; }

	/// <summary>
	/// Correlates provided channels with each other using shared configuration.
	/// </summary>
	/// <param name="channelA">Channel A.</param>
	/// <param name="channelB">Channel B.</param>
	void CorrelateChunk(IList<ulong> channelA, IList<ulong> channelB);

	/// <summary>
	/// Clears previous correlation results and correlates the provided chunks with histogram offset.
	/// </summary>
	/// <param name="channelA">Channel A.</param>
	/// <param name="channelB">Channel B.</param>
	/// <param name="minStartTag">Minimal start tag.</param>
	/// <param name="maxStartTag">Maximal start tag.</param>
	void CorrelateChunkOffset(IList<ulong> channelA, IList<ulong> channelB, ulong minStartTag, ulong maxStartTag);

	/// <summary>
	/// Resets the correlator and clears all the records without shared histogram.
	/// </summary>
	void Clear();
}
