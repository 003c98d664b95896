/*
 * Dravario.Base.Native: linear algebra for Dravario.Base.LinearAlgebra. Matrices are column-major
 * with the row count as leading dimension (C# double[cols, rows]). Least squares goes to LAPACK's
 * dgels (QR).
 */
#include "status.h"

#include <math.h>
#include <stdlib.h>
#include <string.h>

extern void dgels_(const char *trans, const int *m, const int *n, const int *nrhs, double *a, const int *lda,
	double *b, const int *ldb, double *work, const int *lwork, int *info);

/* min |A x - b| for each of the b_cols columns of b; x is a_cols x b_cols. Rows are scaled by
 * weights when given. Returns LAPACK's info. */
static int solve_qr(int rows, int cols, const double *a, int b_cols, const double *b, const double *weights, double *x)
{
	int ldb = rows > cols ? rows : cols;
	double *a_copy = malloc(sizeof(double) * (size_t)rows * cols);
	double *b_copy = calloc((size_t)ldb * b_cols, sizeof(double));
	for (int c = 0; c < cols; c++)
		for (int r = 0; r < rows; r++)
			a_copy[c * rows + r] = a[c * rows + r] * (weights ? weights[r] : 1.0);
	for (int c = 0; c < b_cols; c++)
		for (int r = 0; r < rows; r++)
			b_copy[c * ldb + r] = b[c * rows + r] * (weights ? weights[r] : 1.0);

	int info = 0, lwork = -1;
	double size;
	dgels_("N", &rows, &cols, &b_cols, a_copy, &rows, b_copy, &ldb, &size, &lwork, &info);
	lwork = (int)size;
	double *work = malloc(sizeof(double) * (size_t)lwork);
	dgels_("N", &rows, &cols, &b_cols, a_copy, &rows, b_copy, &ldb, work, &lwork, &info);

	for (int c = 0; c < b_cols; c++)
		for (int r = 0; r < cols; r++)
			x[c * cols + r] = b_copy[c * ldb + r];
	free(work);
	free(a_copy);
	free(b_copy);
	return info;
}

EXPORT void lls_solve_qr(int a_rows, int a_cols, const double *a, int b_rows, int b_cols, const double *b, double *x)
{
	(void)b_rows;
	solve_qr(a_rows, a_cols, a, b_cols, b, NULL, x);
}

static int compare_doubles(const void *l, const void *r)
{
	double a = *(const double *)l, b = *(const double *)r;
	return (a > b) - (a < b);
}

static double median(double *values, int n)
{
	qsort(values, (size_t)n, sizeof(double), compare_doubles);
	return n % 2 ? values[n / 2] : 0.5 * (values[n / 2 - 1] + values[n / 2]);
}

/* Weight of a scaled residual, in WeightFuntion order, and each function's tuning constant. */
static const double tuning[] = {4.685, 1.339, 2.385, 1.400, 1.345, 1.205, 2.795, 2.985};

static double weight(int function, double u)
{
	double au = fabs(u);
	switch (function) {
	case 0: return au < 1 ? (1 - u * u) * (1 - u * u) : 0;       /* Bisquare */
	case 1: return au < M_PI ? (au < 1e-12 ? 1 : sin(u) / u) : 0; /* Andrews */
	case 2: return 1 / (1 + u * u);                              /* Cauchy */
	case 3: return 1 / (1 + au);                                 /* Fair */
	case 4: return 1 / (au > 1 ? au : 1);                        /* Huber */
	case 5: return au < 1e-12 ? 1 : tanh(u) / u;                 /* Logistic */
	case 6: return au < 1 ? 1 : 0;                               /* Talwar */
	default: return exp(-u * u);                                 /* Welsch */
	}
}

/* Iteratively reweighted least squares, column by column of b. Residuals are scaled by the median
 * absolute deviation / 0.6745 and the function's tuning constant. */
EXPORT void lls_solve_robust(int a_rows, int a_cols, const double *a, int b_rows, int b_cols, const double *b,
	int weight_function, double *x)
{
	(void)b_rows;
	if (weight_function < 0 || weight_function > 7)
		weight_function = 0;
	double *r = malloc(sizeof(double) * a_rows), *sorted = malloc(sizeof(double) * a_rows);
	double *w = malloc(sizeof(double) * a_rows), *next = malloc(sizeof(double) * a_cols);

	for (int k = 0; k < b_cols; k++) {
		const double *bk = b + (size_t)k * a_rows;
		double *xk = x + (size_t)k * a_cols;
		solve_qr(a_rows, a_cols, a, 1, bk, NULL, xk);

		for (int iteration = 0; iteration < 100; iteration++) {
			for (int i = 0; i < a_rows; i++) {
				double fit = 0;
				for (int j = 0; j < a_cols; j++)
					fit += a[(size_t)j * a_rows + i] * xk[j];
				r[i] = bk[i] - fit;
				sorted[i] = r[i];
			}
			double center = median(sorted, a_rows);
			for (int i = 0; i < a_rows; i++)
				sorted[i] = fabs(r[i] - center);
			double spread = median(sorted, a_rows) / 0.6745;
			if (spread <= 1e-300)
				break;
			for (int i = 0; i < a_rows; i++)
				w[i] = sqrt(weight(weight_function, r[i] / (tuning[weight_function] * spread)));

			solve_qr(a_rows, a_cols, a, 1, bk, w, next);
			double change = 0, scale = 0;
			for (int j = 0; j < a_cols; j++) {
				change = fmax(change, fabs(next[j] - xk[j]));
				scale = fmax(scale, fabs(next[j]));
				xk[j] = next[j];
			}
			if (change <= 1e-12 * (scale > 1 ? scale : 1))
				break;
		}
	}
	free(r);
	free(sorted);
	free(w);
	free(next);
}

/* mode 1: powers x^0..x^power; mode 0: Chebyshev polynomials T0..T_power. y is n x (power + 1). */
EXPORT void lls_vandermonde(int n, const double *x, int power, int mode, double *y)
{
	for (int i = 0; i < n; i++) {
		double previous = 1, current = x[i];
		for (int k = 0; k <= power; k++) {
			double value;
			if (mode == 1)
				value = k == 0 ? 1 : y[(size_t)(k - 1) * n + i] * x[i];
			else if (k == 0)
				value = 1;
			else if (k == 1)
				value = x[i];
			else {
				value = 2 * x[i] * current - previous;
				previous = current;
				current = value;
			}
			y[(size_t)k * n + i] = value;
		}
	}
}

EXPORT status_t dot_mm(int a_rows, int a_cols, const double *a, int b_rows, int b_cols, const double *b, double *c)
{
	if (a_cols != b_rows)
		return status_new(ST_INVALID_ARGUMENT, "inconsistent sizes %d != %d", a_cols, b_rows);
	for (int j = 0; j < b_cols; j++)
		for (int i = 0; i < a_rows; i++) {
			double sum = 0;
			for (int k = 0; k < a_cols; k++)
				sum += a[(size_t)k * a_rows + i] * b[(size_t)j * b_rows + k];
			c[(size_t)j * a_rows + i] = sum;
		}
	return NULL;
}
