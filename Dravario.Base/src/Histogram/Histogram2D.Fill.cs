using System.Numerics;

namespace Dravario.Base.Histogram;

public sealed partial class Histogram2D<TCounts>
{
    /// <summary>
    /// Adds weight to the bin of (x, y); a point outside either axis is dropped.
    /// </summary>
    public void Fill(double x, double y, TCounts weight)
    {
        int binX = _axisX.FindValidBin(x);
        int binY = _axisY.FindValidBin(y);
        if (binX >= 0 && binY >= 0)
            _value[binX, binY] += weight;
    }

    public void Fill(int binX, int binY, TCounts weight)
    {
        _value[binX, binY] += weight;
    }

    /// <summary>
    /// Converts the counts to T, saturating at T's range; bounds sum what was cut off below and
    /// above.
    /// </summary>
    public Histogram2D<T> Clone<T>(out (TCounts underflow, TCounts overflow) bounds) where T : INumber<T>
    {
        var rv = new Histogram2D<T>(_axisX, _axisY);
        bounds = (TCounts.Zero, TCounts.Zero);
        for (int x = 0; x < BinsX; x++)
            for (int y = 0; y < BinsY; y++)
                rv.Value[x, y] = HistogramMath.Saturate<TCounts, T>(_value[x, y], ref bounds);
        return rv;
    }
}
