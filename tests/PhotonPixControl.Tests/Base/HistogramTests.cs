/*
 * Tests histograms over fixed-width bins. They cover filling by coordinate with optional weights,
 * dropping values outside the axis, and cloning into a narrower count type, which saturates and
 * reports how much was cut off.
 */
using Dravario.Base.Histogram;

namespace PhotonPixControl.Tests.Base;

public class HistogramTests
{
    [Fact]
    public void Histogram1DFillsBinsAndDropsOutOfRange()
    {
        // The range 0 to 10 in 5 bins gives a bin width of 2. So 0 and 0.0 fall in bin 0, 3.0
        // falls in bin 1 and 9.99 falls in bin 4, while 10.0 is dropped, which makes the lower
        // edge inclusive and the upper edge exclusive.
        var h = new Histogram1D<uint>(0, 10, 5);
        h.Fill(3.0);
        h.Fill(9.99, 5u);
        h.Fill(10.0);
        h.Fill(-0.1);
        h.Fill(0, 2u);

        Assert.Equal(new uint[] { 2, 1, 0, 0, 5 }, h.Value);
    }

    [Fact]
    public void CloneIntoNarrowerTypeSaturatesAndReportsBounds()
    {
        var h = new Histogram1D<int>(0, 3, 3);
        h[0] = 300;
        h[1] = -200;
        h[2] = 7;

        // bounds equals the amount clipped at each end: -128 - (-200) = 72 below and 300 - 127 =
        // 173 above.
        var narrow = h.Clone<sbyte>(out var bounds);

        Assert.Equal(new sbyte[] { 127, -128, 7 }, narrow.Value);
        Assert.Equal((72, 173), bounds);
        Assert.Same(h.AxisX, narrow.AxisX);
    }

    [Fact]
    public void Histogram2DFillsAndClones()
    {
        // x runs from 0 to 4 in 4 bins and y from 0 to 2 in 2 bins, each one unit wide, so (5,
        // 0.5) and (1, -1) fall outside and are dropped.
        var h = new Histogram2D<uint>(0, 4, 4, 0, 2, 2);
        h.Fill(1.5, 0.5);
        h.Fill(1.5, 0.5, 299u);
        h.Fill(5.0, 0.5);
        h.Fill(1.0, -1.0);
        h.Fill(3, 1, 2u);

        Assert.Equal(300u, h[1, 0]);
        Assert.Equal(2u, h[3, 1]);
        Assert.Equal(302u, h.Value.Cast<uint>().Aggregate(0u, (a, b) => a + b));

        // The byte clone caps bin [1, 0] at 255, which leaves 300 - 255 = 45 clipped above and
        // nothing below.
        var narrow = h.Clone<byte>(out var bounds);
        Assert.Equal((byte)255, narrow[1, 0]);
        Assert.Equal((byte)2, narrow[3, 1]);
        Assert.Equal((0u, 45u), bounds);
    }
}
