/*
 * Fills, combines and converts the bin counts of a one-dimensional histogram. Fill finds a bin
 * through the X axis or takes a bin index directly. Add and Subtract work bin by bin. Clone builds
 * a histogram of another count type, passing one running clip tuple through Saturate for every
 * bin.
 */
using System.Numerics;

namespace Dravario.Base.Histogram
{
    public partial class Histogram1D<TCounts>
    {
        /// <summary>
        /// Adds weight to the bin of x; a value outside [From, To) is dropped.
        /// </summary>
        public void Fill(double x, TCounts weight)
        {
            int bin = _axisX.FindValidBin(x);
            if (bin >= 0)
                _value[bin] += weight;
        }

        /// <summary>
        /// The bin index is used as given, with no range check of its own.
        /// </summary>
        public void Fill(int bin, TCounts weight)
        {
            _value[bin] += weight;
        }

        /// <summary>
        /// Converts the counts to T, saturating at T's range; bounds sum what was cut off below and
        /// above.
        /// </summary>
        public Histogram1D<T> Clone<T>(out (TCounts underflow, TCounts overflow) bounds)
            where T : INumber<T>
        {
            var other = new Histogram1D<T>(AxisX);
            bounds = (TCounts.Zero, TCounts.Zero);
            for (int i = 0; i < _value.Length; i++)
                other.Value[i] = HistogramMath.Saturate<TCounts, T>(_value[i], ref bounds);
            return other;
        }

        public void Add(Histogram1D<TCounts> other)
        {
            // Loops over this histogram's bins, so other needs at least as many.
            for (int i = 0; i < _value.Length; i++)
                _value[i] += other._value[i];
        }

        public void Subtract(Histogram1D<TCounts> other)
        {
            for (int i = 0; i < _value.Length; i++)
                _value[i] -= other._value[i];
        }
    }

    internal static class HistogramMath
    {
        public static T Saturate<TCounts, T>(TCounts count, ref (TCounts underflow, TCounts overflow) bounds)
            where TCounts : INumber<TCounts>
            where T : INumber<T>
        {
            // The converted value is turned back into TCounts to measure what was clipped. For
            // example, an int count of 300 as byte gives 255, so overflow grows by 45; a count of
            // -5 gives 0, so underflow grows by 5.
            var converted = T.CreateSaturating(count);
            var back = TCounts.CreateSaturating(converted);
            if (back < count)
                bounds.overflow += count - back;
            else if (back > count)
                bounds.underflow += back - count;
            return converted;
        }
    }
}
