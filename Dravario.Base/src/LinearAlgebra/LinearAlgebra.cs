/*
 * Wraps native least-squares, Vandermonde and matrix-product routines as extension methods on
 * double[,], and provides a 2x3 affine transform that composes scale, move and rotate steps.
 * Rectangular arrays here keep columns in their first dimension: Matrix.New swaps the sizes and
 * Rows/Cols read the opposite dimensions, so shape checks hold only for arrays built the same way.
 * Each solver checks that the row counts agree, allocates the result, then lets the native call
 * fill it in place.
 */
namespace Dravario.Base.LinearAlgebra
{
    public static class LinearLeastSquares
    {
        /// <summary>
        /// The result has one row per column of A and one column per column of b; e.g. A 10x3 with
        /// b 10x2 gives x 3x2.
        /// </summary>
        public static double[,] SolveQR(this double[,] A, double[,] b)
        {
            var A_rows = A.Rows();
            var A_cols = A.Cols();
            var b_rows = b.Rows();
            var b_cols = b.Cols();

            if (A_rows != b_rows) throw new ArgumentException($"incosistent size A.Rows() != b.Rows() {A_rows} != {b_rows}");

            double[,] x = Matrix.New(A_cols, b_cols);
            NativeMethods.LlsSolveQR(A_rows, A_cols, A, b_rows, b_cols, b, x);
            return x;
        }

        /// <summary>
        /// Shapes are the same as in SolveQR; the weight function travels to the native side as its
        /// integer enum value.
        /// </summary>
        public static double[,] SolveRobust(this double[,] A, double[,] b, WeightFuntion weight_funtion = WeightFuntion.Bisquare)
        {
            var A_rows = A.Rows();
            var A_cols = A.Cols();
            var b_rows = b.Rows();
            var b_cols = b.Cols();

            if (A_rows != b_rows) throw new ArgumentException($"incosistent size A.Rows() != b.Rows() {A_rows} != {b_rows}");

            double[,] x = Matrix.New(A_cols, b_cols);
            NativeMethods.LlsSolveRobust(A_rows, A_cols, A, b_rows, b_cols, b, (int)weight_funtion, x);
            return x;
        }

        // Structured matrix (used to solve polynomial equation)
        public static double[,] Vandermonde(this double[] x, int power, bool non_chebyshev = false)
        {
            // Rows follow the x values and columns run over powers 0..power, so power 2 on five
            // samples gives a 5x3 matrix; the flag crosses as 1 or 0.
            double[,] A = Matrix.New(x.Length, power + 1);
            NativeMethods.Vandermonde(x.Length, x, power, non_chebyshev ? 1 : 0, A);
            return A;
        }
    }

    public static class Matrix
    {
        /// <summary>
        /// Dimension 1 is rows and dimension 0 is columns, matching the swapped allocation in New;
        /// a plain vector counts as one column.
        /// </summary>
        public static int Rows<T>(this T[,] matrix) => matrix.GetLength(1);
        public static int Rows<T>(this T[] vector) => vector.Length;
        public static int Cols<T>(this T[,] matrix) => matrix.GetLength(0);
        public static int Cols<T>(this T[] a) => 1;

        public static double[,] New(int rows, int columns)
        {
            return new double[columns, rows];
        }

        public static double[,] Dot(this double[,] a, double[,] b)
        {
            var A_rows = a.Rows();
            var A_cols = a.Cols();
            var b_rows = b.Rows();
            var b_cols = b.Cols();

            // Inner sizes must agree; a 3x2 times a 2x4 gives 3x4.
            if (A_cols != b_rows) throw new ArgumentException($"incosistent size A.Cols() != b.Rows() {A_cols} != {b_rows}");
            double[,] result = Matrix.New(a.Rows(), b.Cols());
            NativeMethods.Dot(A_rows, A_cols, a, b_rows, b_cols, b, result);
            return result;
        }
    }

    // Generic 2D transformation (SVG like transformation matrix)
    public class Transform2D
    {
        // The transformation is defined with 2x3 matrix stored by columns: [m00, m10, m01, m11, m02, m12]
        public double[] Matrix = new double[6];

        // Read affine transform matrix (item)
        public double this[int row, int col]
        {
            get => Matrix[Ix(row, col)];
            set => Matrix[Ix(row, col)] = value;
        }

        // Compute item index in 1d array
        private static int Ix(int row, int col)
        {
            // Entries are stored column by column, so [1, 2] maps to 2*2+1 = 5, the y translation;
            // anything outside 2x3 throws.
            if (0 <= row && row < 2 && 0 <= col && col < 3)
            {
                return col * 2 + row;
            }
            throw new ArgumentOutOfRangeException($"[{row}, {col}]");
        }

        // Initialize transformation as identity matrix
        public Transform2D()
        {
            this[0, 0] = 1.0;
            this[0, 1] = 0.0;
            this[0, 2] = 0.0;
            this[1, 0] = 0.0;
            this[1, 1] = 1.0;
            this[1, 2] = 0.0;
        }

        // @shortcut Apply affine transform with scale
        public Transform2D Scale(double scale_x, double scale_y)
        {
            return Apply(scale_x, 0.0, 0.0,
                         0.0, scale_y, 0.0);
        }

        // @shortcut Apply affine transform with uniform scale factor
        public Transform2D Scale(double factor) => Scale(factor, factor);

        // @shortcut Apply affine transform with translate (move)
        public Transform2D Move(double dx, double dy)
        {
            return Apply(1.0, 0.0, dx,
                         0.0, 1.0, dy);
        }

        // @shortcut Apply affine transform with rotation
        public Transform2D Rotate(double degree)
        {
            return RotateRadians(degree * Math.PI / 180.0);
        }

        public Transform2D RotateRadians(double alpha)
        {
            // Positive angles turn counterclockwise when y points up: at 90 degrees, (1, 0) maps
            // to about (0, 1).
            var (sin, cos) = Math.SinCos(alpha);
            return Apply(cos, -sin, 0.0,
                         sin, cos, 0.0);
        }


        // Apply transform
        //
        // transform = [ t00, t01, t02]
        //             [ t10, t11, t12]
        //
        public Transform2D Apply(double t00, double t01, double t02,
                                 double t10, double t11, double t12)
        {
            // Composes the current matrix on the left of the given one, treating both as 3x3 with
            // an implicit last row 0 0 1, so a point goes through the new step first and then
            // through the earlier ones. E.g. Move(2, 3) then Scale(2) maps (1, 1) to (2*1+2,
            // 2*1+3) = (4, 5). Each new entry reads several old ones, so all six are computed
            // before any is stored.
            var m00 = Matrix[0 * 2 + 0] * t00 + Matrix[1 * 2 + 0] * t10;
            var m01 = Matrix[0 * 2 + 0] * t01 + Matrix[1 * 2 + 0] * t11;
            var m02 = Matrix[0 * 2 + 0] * t02 + Matrix[1 * 2 + 0] * t12 + Matrix[2 * 2 + 0];
            var m10 = Matrix[0 * 2 + 1] * t00 + Matrix[1 * 2 + 1] * t10;
            var m11 = Matrix[0 * 2 + 1] * t01 + Matrix[1 * 2 + 1] * t11;
            var m12 = Matrix[0 * 2 + 1] * t02 + Matrix[1 * 2 + 1] * t12 + Matrix[2 * 2 + 1];

            Matrix[0 * 2 + 0] = m00;
            Matrix[0 * 2 + 1] = m10;
            Matrix[1 * 2 + 0] = m01;
            Matrix[1 * 2 + 1] = m11;
            Matrix[2 * 2 + 0] = m02;
            Matrix[2 * 2 + 1] = m12;
            return this;
        }

        // @overload
        public Transform2D Apply(Transform2D transform_2d)
        {
            // Arguments are read in row order before Apply writes anything, so passing this same
            // instance squares the transform.
            return Apply(transform_2d.Matrix[0 * 2 + 0], transform_2d.Matrix[1 * 2 + 0], transform_2d.Matrix[2 * 2 + 0],
                         transform_2d.Matrix[0 * 2 + 1], transform_2d.Matrix[1 * 2 + 1], transform_2d.Matrix[2 * 2 + 1]);
        }

        // Apply to a point [x, y]
        public (double x, double y) Map(double x, double y)
        {
            return (
                Matrix[0 * 2 + 0] * x + Matrix[1 * 2 + 0] * y + Matrix[2 * 2 + 0],
                Matrix[0 * 2 + 1] * x + Matrix[1 * 2 + 1] * y + Matrix[2 * 2 + 1]
            );
        }
    }
}
