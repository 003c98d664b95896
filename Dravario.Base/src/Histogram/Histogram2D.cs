/*
 * A two-dimensional table of counts of any numeric type, indexed [x bin, y bin] and sized from two
 * BinAxis values. The single-sample Fill overloads add one through the weighted overloads. Clear
 * swaps in a new default-filled array rather than zeroing the old one, so an array obtained
 * earlier from Value keeps its counts.
 */
using System;
using System.Numerics;

namespace Dravario.Base.Histogram;

public sealed partial class Histogram2D<TCounts> where TCounts : INumber<TCounts>
{
    private static readonly TCounts One = TCounts.One;
    private readonly BinAxis _axisX;
    private readonly BinAxis _axisY;
    private TCounts[,] _value;

    public BinAxis AxisX => _axisX;
    public int BinsX { get => _axisX.Bins; }

    public BinAxis AxisY => _axisY;
    public int BinsY { get => _axisY.Bins; }

    public TCounts[,] Value { get => _value; }

    /// <summary>
    /// Builds two separate axes with the same range and bin count.
    /// </summary>
    public Histogram2D(double minXY, double maxXY, int binsXY)
    {
        _axisX = new BinAxis(minXY, maxXY, binsXY);
        _axisY = new BinAxis(minXY, maxXY, binsXY);
        _value = NewValue();
    }

    public Histogram2D(double minX, double maxX, int binsX, double minY, double maxY, int binsY)
    {
        _axisX = new BinAxis(minX, maxX, binsX);
        _axisY = new BinAxis(minY, maxY, binsY);
        _value = NewValue();
    }

    public Histogram2D(BinAxis axisX, BinAxis axisY)
    {
        _axisX = axisX;
        _axisY = axisY;
        _value = NewValue();
    }

    public void Fill(double x, double y) => Fill(x, y, One);
    public void Fill(int x, int y) => Fill(x, y, One);

    public void Clear() => _value = NewValue();

    private TCounts[,] NewValue() => new TCounts[BinsX, BinsY];

    public TCounts this[int binX, int binY]
    {
        get => _value[binX, binY];
        set => _value[binX, binY] = value;
    }

    public Histogram2D<TCounts> Clone()
    {
        var rv = new Histogram2D<TCounts>(_axisX, _axisY);
        // Array.Copy treats both arrays as flat, so one call copies every cell; the clone gets the
        // same axis values but its own counts.
        Array.Copy(_value, rv._value, _value.Length);
        return rv;
    }

    public Histogram2D<T> Clone<T>() where T : INumber<T> => Clone<T>(out _);
}
