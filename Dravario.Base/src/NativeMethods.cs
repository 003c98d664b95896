using System.Runtime.InteropServices;

namespace Dravario.Base;

/// <summary>
/// Native methods for d7 functions.
/// </summary>
internal static class NativeMethods
{
	/// <summary>
	/// Name of library, which exports all native methods.
	/// </summary>
	private const string dll_ = "Dravario.Base.Native.dll";

	/// <summary>
	/// Create a dataset.
	/// </summary>
	[DllImport(dll_, EntryPoint = "d7_create_dataset")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern nint D7CreateDataset(HandleRef file, string name, int tid, int width, int height);

	/// <summary>
	/// Append data to a dataset.
	/// </summary>
	[DllImport(dll_, EntryPoint = "d7_append")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern nint D7Append(HandleRef file, string dataset, long items, nint data);

	/// <summary>
	/// Read data from a dataset into a buffer.
	/// </summary>
	[DllImport(dll_, EntryPoint = "d7_read")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern nint D7Read(HandleRef file, string dataset, long offset, long items, nint data);

	/// <summary>
	/// Read data from a dataset into a buffer.
	/// </summary>
	[DllImport(dll_, EntryPoint = "d7_read")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe nint D7Read(HandleRef file, string dataset, long offset, long items, void* data);

	/// <summary>
	/// Set a dataset attribute.
	/// </summary>
	[DllImport(dll_, EntryPoint = "d7_set_attribute")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern nint D7SetAttribute(HandleRef file, string name, string value);

	/// <summary>
	/// Open a d7 file.
	/// </summary>
	[DllImport(dll_, EntryPoint = "d7_open")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern nint D7Open(string filename, bool read_only, string backend, string backend_options, out nint handle);

	/// <summary>
	/// Get information about opened d7 file.
	/// </summary>
	[DllImport(dll_, EntryPoint = "d7_info")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void D7Info(HandleRef file, out nint info);

	/// <summary>
	/// Free a d7_info block.
	/// </summary>
	[DllImport(dll_, EntryPoint = "d7_free_info")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void D7FreeInfo(nint info);

	/// <summary>
	/// Flush contents to the disk.
	/// </summary>
	[DllImport(dll_, EntryPoint = "d7_flush")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern nint D7Flush(HandleRef file);

	/// <summary>
	/// Close a d7 file.
	/// </summary>
	[DllImport(dll_, EntryPoint = "d7_close")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void D7Close(HandleRef file);

	/// <summary>
	/// QR decomposition.
	/// </summary>
	[DllImport(dll_, EntryPoint = "lls_solve_qr")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void LlsSolveQR(int a_rows, int a_cols, double[,] a, int b_rows, int b_cols, double[,] b, double[,] x);

	/// <summary>
	/// Robust least square solver.
	/// </summary>
	[DllImport(dll_, EntryPoint = "lls_solve_robust")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void LlsSolveRobust(int a_rows, int a_cols, double[,] a, int b_rows, int b_cols, double[,] b, int weight_function, double[,] x);

	/// <summary>
	/// Calculate the Vandermonde matrix.
	/// </summary>
	[DllImport(dll_, EntryPoint = "lls_vandermonde")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern void Vandermonde(int n, double[] x, int power, int mode, double[,] y);

	/// <summary>
	/// Matrices multiplication.
	/// </summary>
	[DllImport(dll_, EntryPoint = "dot_mm")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern nint Dot(int a_rows, int a_cols, double[,] a, int b_rows, int b_cols, double[,] b, double[,] c);

	/// <summary>
	/// Get file statistics.
	/// </summary>
	[DllImport(dll_, EntryPoint = "fs_stat")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern nint FsStat(string path, out int is_directory, out int is_symlink,
		out int is_regular_file, out long size, out long created, out long modified, out int mode);

	/// <summary>
	/// Change file mode.
	/// </summary>
	[DllImport(dll_, EntryPoint = "fs_chmod")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern nint FsChmod(string path, int mode);

	/// <summary>
	/// Calculate 2D histogram.
	/// </summary>
	[DllImport(dll_, EntryPoint = "hist_2d_i32")]
	[System.Security.SuppressUnmanagedCodeSecurity]
	internal static extern unsafe void Hist2D_i32(double fromX, double toX, int binsX,
		double fromY, double toY, int binsY, int length, void* hx, void* hy, void* hr);
}
