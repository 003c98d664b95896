using System.Numerics;
using System.Runtime.CompilerServices;

namespace Dravario.Base.Histogram
{
    // Represents binning on a single axis (the X or Y or Z).
    // The bin axis is defined as contiguous [A, B) interval on the number axis (limits are inclusive on the low end and exclusive on the high end),
    // divided into Bins equilength intervals representing the bins. The bin addressing starts with 0 at the interval A and ends with the Bins - 1 at the end of interval B.
    //
    public sealed class BinAxis
    {
        private readonly int _bins;
        private readonly double _from;
        private readonly double _to;
        private readonly double _invBinWidth;
        private readonly double _binWidth;
        private readonly double _distance;

        public int    Bins       { get => _bins; }
        public double From       { get => _from; }
        public double To         { get => _to; }
        public double Distance   { get => _distance; }
        public double BinWidth   { get => _binWidth; }
        public double InvBinWidth{ get => _invBinWidth; }

        public BinAxis(double from, double to, int bins) 
        {
            _from       = from;
            _to         = to;
            _distance   = _to - _from;
            _bins       = bins;
            // Requires to > from and bins > 0. The reciprocal is stored so FindBin multiplies
            // instead of dividing. Example: 0..10 with 5 bins gives width 2 and inverse 0.5.
            _invBinWidth = _bins / (_to - _from);
            _binWidth   = _distance / _bins;
        }

        /// <summary>
        /// Returns the lower edge of the bin, so GetValue(Bins) equals To.
        /// </summary>
        public double GetValue(int bin) => (bin * _binWidth) + _from;

        public int FindValidBin(double x)
        {
            int bin = FindBin(x);
            return IsValidBin(bin) ? bin : -1;
        }

        /// <summary>
        /// With 0..10 and 5 bins: 3 gives bin 1, 10 gives 5 (invalid) and -0.1 gives -1. Floor,
        /// unlike truncation, keeps values just below From out of bin 0.
        /// </summary>
        public int FindBin(double value) => (int)Math.Floor((value - _from) * _invBinWidth); // could return negative index for outside of the range

        public bool IsValidBin(int bin) => 0 <= bin && bin < _bins;
        public bool IsInside(double value) => _from <= value && value < _to;
    }


    // Represents a rectangular binning of two BinAxis
    // To save RAM (memory) the XY axis may be the very same instance
    //
    public sealed class BinAxis2D
    {
        private readonly BinAxis _x;
        private readonly BinAxis _y;
        private readonly int _bins;

        public BinAxis X { get => _x; }
        public BinAxis Y { get => _y; }

        public int TotalBins { get => _bins; }


        public BinAxis2D(double xFrom, double xyTo, int xyBins)
        {
            _x = new BinAxis(xFrom, xyTo, xyBins);
            // Both axes are the same instance, so the 3D-free square grid stores one axis.
            _y = _x;
            _bins = _x.Bins * _y.Bins;
        }

        public BinAxis2D(double xFrom, double xTo, int xBins,
                         double yFrom, double yTo, int yBins)
        {
            _x = new BinAxis(xFrom, xTo, xBins);
            _y = new BinAxis(yFrom, yTo, yBins);
            _bins = _x.Bins * _y.Bins;
        }

        public BinAxis2D(BinAxis xy)
        {
            // Copies the given axis, so the result never shares the caller's instance. X and Y
            // share the copy.
            _x = new BinAxis(xy.From, xy.To, xy.Bins);
            _y = _x;
            _bins = _x.Bins * _y.Bins;
        }

        public BinAxis2D(BinAxis x, BinAxis y)
        {
            _x = new BinAxis(x.From, x.To, x.Bins);
            _y = new BinAxis(y.From, y.To, y.Bins);
            _bins = _x.Bins * _y.Bins;
        }

        public (int X, int Y) FindBin(double x, double y)
        {
            return (X: _x.FindBin(x),
                    Y: _y.FindBin(y));
        }

        public int FindValidBin(double x, double y)
        {
            var x_bin = _x.FindBin(x);
            var y_bin = _y.FindBin(y);
            return LinearBin(x_bin, y_bin);
        }

        public int LinearBin((int X, int Y) bin) => LinearBin(bin.X, bin.Y);
        public int LinearBin(int binX, int binY)
        {
            if (!_x.IsValidBin(binX)) // or invalid x bin
                return -1; // -> return invalid xy bin
            if (!_y.IsValidBin(binY)) // or invalid y bin
                return -1; // -> return invalid xy bin

            // y varies fastest. With 4 y bins, (2,1) gives 9. Any out-of-range component gives -1.
            return binX * _y.Bins + binY;
        }

        /// <summary>
        /// Determine if the bin (linear) is valid
        /// </summary>
        /// <param name="linearBin">the flattened bin</param>
        public bool IsValidBin(int linearBin) => (0 <= linearBin) && (linearBin < _bins);

        /// <summary>
        /// Determine if the combined X-Y bin is valid
        /// </summary>
        /// <param name="x">bin on the x-axis</param>
        /// <param name="y">bin on the y-axis</param>
        public bool IsValidBin(int x, int y) => _x.IsValidBin(x) && _y.IsValidBin(y);

        /// <summary>
        /// Determine if the combined X-Y bin is valid
        /// </summary>
        /// <param name="bin">X and Y bins</param>
        public bool IsValidBin((int X, int Y) bin) => _x.IsValidBin(bin.X) && _y.IsValidBin(bin.Y);
    }

    [Serializable]
    public partial class Histogram1D<TCounts>
        where TCounts : INumber<TCounts>
    {
        private static readonly TCounts One = TCounts.One;

        private readonly BinAxis _axisX;
        private TCounts[] _value;

        public BinAxis AxisX { get => _axisX; }
        public int BinsX { get => _axisX.Bins; }
        public TCounts[] Value { get => _value; }

        public TCounts this[int bin]
        {
            get => _value[bin];
            set => _value[bin] = value;
        }

        public Histogram1D(double minX, double maxX, int binsX) 
        {
            _axisX = new BinAxis(minX, maxX, binsX);
            _value = NewValue();
        }

        public Histogram1D(BinAxis axisX)
        {
            _axisX = axisX;
            _value = NewValue();
        }

        public void Fill(double x)
        {
            Fill(x, One);
        }

        public void Fill(int x)
        {
            Fill(x, One);
        }

        public void Clear()
        {
            // Allocates a new array, so arrays obtained earlier from Value keep their old counts.
            _value = NewValue();
        }

        private TCounts[] NewValue()
        {
            return new TCounts[BinsX];
        }

        // Clone - same type
        public Histogram1D<TCounts> Clone() 
        { 
            // The clone shares the axis object, whose fields are all readonly. Only the counts are
            // copied.
            var other = new Histogram1D<TCounts>(AxisX); 
            _value.CopyTo(other._value, 0); 
            return other; 
        }

        // Clone into different type
        public Histogram1D<T> Clone<T>()
            where T : INumber<T>
            => Clone<T>(out _);
    }
}
