/*
 * Wraps a native D7 file handle for reading. The constructor opens the file, retrying with the
 * "seven" backend and "recover full" options when the first status is not OK, then copies the
 * attribute and dataset tables out of the native info block into dictionaries that stay fixed
 * afterwards. The Read methods look up a dataset's shape in that table, pin a managed buffer, let
 * the native side fill it and hand the returned status to Status.Throw. Dispose closes the handle
 * once.
 */
using System.Runtime.InteropServices;

namespace Dravario.Base.D7;

public class D7FileReader : IDisposable
{
	private HandleRef _handle;
	private readonly string _filename;
	public string Filename => _filename;

	private Dictionary<string, string> _attributes = [];
	public IReadOnlyDictionary<string, string> Attributes => _attributes;

	private Dictionary<string, DatasetInfo> _datasets = [];
	public IReadOnlyDictionary<string, DatasetInfo> Datasets => _datasets;

	public D7FileReader(string filename, string backend = "", string backendOptions = "")
	{
		var status = NativeMethods.D7Open(filename, true, backend, backendOptions, out nint handle);
		var e = Status.FromNative(status);
		if (!e.IsOK)
			status = NativeMethods.D7Open(filename, true, "seven", "recover full", out handle);
		Status.Throw(status);
		_handle = new HandleRef(this, handle);
		_filename = filename;

		NativeMethods.D7Info(_handle, out nint info_p);

		// A parse failure frees the info block and closes the file before it is passed on.
		try
		{
			Utils.ParseInfoAttributes(info_p, ref _attributes);
			Utils.ParseInfoDatasets(info_p, ref _datasets);
		}
		catch
		{
			NativeMethods.D7FreeInfo(info_p);
			Dispose();
			throw;
		}

		NativeMethods.D7FreeInfo(info_p);
	}

	public Array Read(string dataset, long offset, int count)
	{
		var info = _datasets[dataset];
		// The array holds count items times ItemSize elements; dims [N, 4, 3] and count 10 give
		// 120 elements.
		var array = info.Type.ToTypeId().CreateArray((int)(count * info.ItemSize));

		var gch = GCHandle.Alloc(array, GCHandleType.Pinned);
		var st = NativeMethods.D7Read(_handle, dataset, offset, count, gch.AddrOfPinnedObject());
		// The array is unpinned before the status check, so a failed read leaves nothing pinned.
		gch.Free();

		Status.Throw(st);
		return array;
	}

	public T[] ReadT<T>(string dataset, long offset, int count) where T: struct
	{
		var info = _datasets[dataset];
		var type_size = Marshal.SizeOf<T>();
		// Sizes are compared in bytes, so T may differ from the stored type: 5 items of 8 bytes
		// give 40 bytes, which is five doubles, but a 12-byte T is rejected.
		var bytes = info.ItemBytes * count;
		if (bytes % type_size != 0)
			throw new ArgumentException();
		var array = new T[bytes / type_size];

		var gch = GCHandle.Alloc(array, GCHandleType.Pinned);
		var st = NativeMethods.D7Read(_handle, dataset, offset, count, gch.AddrOfPinnedObject());
		gch.Free();

		Status.Throw(st);
		return array;
	}

	public unsafe void Read<T>(string dataset, long offset, Memory<T> dst) where T : struct
	{
		var info = _datasets[dataset];
		// Only the element count is checked; the size of T is not compared with the dataset type.
		long items = dst.Length / info.ItemSize;
		if (items * info.ItemSize != dst.Length)
			throw new ArgumentException();
		using var h = dst.Pin();
		Status.Throw(NativeMethods.D7Read(_handle, dataset, offset, items, h.Pointer));
	}

	public void Close() => Dispose();

	/// <summary>
	/// Disposable implementation.
	/// Closes the file.
	/// </summary>
	private int disposed_;
	protected virtual void Dispose(bool disposing)
	{
		if (!disposing) return;
		if (Interlocked.Increment(ref disposed_) != 1) return;
		if (_handle.Handle != nint.Zero)
		{
			NativeMethods.D7Close(_handle);
			_handle = default;
		}
	}
	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}
}
