/*
 * Immutable pair of a channel number and a UInt64 value, both set only by the constructor.
 */
namespace Dravario.Base.Correlator;

public class TimeIncrementTagPackage
{
    private readonly UInt32 _channel;
    private readonly UInt64 _iatSecond;

    public UInt32 Channel => _channel;

    public TimeIncrementTagPackage(UInt32 channel, UInt64 iatSecond)
    {
        _channel = channel;
        _iatSecond = iatSecond;
    }

    public UInt64 IatSecond => _iatSecond;
}
