/*
 * Writes D7 files through a native handle: datasets are created with a type and an optional width
 * and height, then grown by appending whole items, and attributes are set by name. Dataset
 * metadata lives in a local table that Create and the Attributes and Datasets getters refresh from
 * the native info block, and every Append overload checks its input against that table. The typed
 * overloads pin their span and pass into the pointer-based Append, which checks the element type;
 * AppendT checks only the byte size. Dispose closes the handle once.
 */
using System.Runtime.InteropServices;

namespace Dravario.Base.D7;

public class D7FileWriter : IDisposable
{
	private readonly HandleRef _handle;
	private readonly string _filename;

	public string Filename => _filename;


	private Dictionary<string, string> _attributes = [];
	public IReadOnlyDictionary<string, string> Attributes
	{
		get
		{
			UpdateInfo();
			return _attributes;
		}
	}

	private Dictionary<string, DatasetInfo> _datasets = [];
	public IReadOnlyDictionary<string, DatasetInfo> Datasets
	{
		get
		{
			UpdateInfo();
			return _datasets;
		}
	}

	/// <summary>
	/// Parsing merges into the existing dictionaries, so entries are added or overwritten but never
	/// removed.
	/// </summary>
	private void UpdateInfo()
	{
		NativeMethods.D7Info(_handle, out nint info_p);

		Utils.ParseInfoAttributes(info_p, ref _attributes);
		Utils.ParseInfoDatasets(info_p, ref _datasets);

		NativeMethods.D7FreeInfo(info_p);
	}


	public D7FileWriter(string filename)
	{
		// The constructor does not load the dataset table, so datasets already in the file are
		// unknown to Append until Create or one of the metadata getters runs UpdateInfo.
		Status.Throw(NativeMethods.D7Open(filename, false, "seven", "", out var handle));
		_handle = new(this, handle);
		_filename = filename;
	}

	public void Create<T>(string dataset, int width = 0, int height = 0) where T : struct
	{
		Create(dataset, typeof(T), width, height);
	}
	public void Create(string dataset, Type type, int width = 0, int height = 0)
	{
		var typeId = type.ToTypeId();
		Status.Throw(NativeMethods.D7CreateDataset(_handle, dataset, (int)typeId, width, height));
		// Refreshing here puts the new dataset into _datasets, which the Append overloads read
		// without refreshing.
		UpdateInfo();
	}

	public void Append(string dataset, byte[] data) => Append(dataset, new ReadOnlySpan<byte>(data));
	public unsafe void Append(string dataset, ReadOnlySpan<byte> data)
	{
		fixed (byte* ptr = &data.GetPinnableReference())
		{
			// The count passed on is in elements, not bytes.
			Append(dataset, typeof(byte), (nint)ptr, data.Length);
		}
	}

	public void Append(string dataset, sbyte[] data) => Append(dataset, new ReadOnlySpan<sbyte>(data));
	public unsafe void Append(string dataset, ReadOnlySpan<sbyte> data)
	{
		fixed (sbyte* ptr = &data.GetPinnableReference())
		{
			Append(dataset, typeof(sbyte), (nint)ptr, data.Length);
		}
	}

	public void Append(string dataset, ushort[] data) => Append(dataset, new ReadOnlySpan<ushort>(data));
	public unsafe void Append(string dataset, ReadOnlySpan<ushort> data)
	{
		fixed (ushort* ptr = &data.GetPinnableReference())
		{
			Append(dataset, typeof(ushort), (nint)ptr, data.Length);
		}
	}

	public void Append(string dataset, short[] data) => Append(dataset, new ReadOnlySpan<short>(data));
	public unsafe void Append(string dataset, ReadOnlySpan<short> data)
	{
		fixed (short* ptr = &data.GetPinnableReference())
		{
			Append(dataset, typeof(short), (nint)ptr, data.Length);
		}
	}

	public void Append(string dataset, int[] data) => Append(dataset, new ReadOnlySpan<int>(data));
	public unsafe void Append(string dataset, ReadOnlySpan<int> data)
	{
		fixed (int* ptr = &data.GetPinnableReference())
		{
			Append(dataset, typeof(int), (nint)ptr, data.Length);
		}
	}

	public void Append(string dataset, uint[] data) => Append(dataset, new ReadOnlySpan<uint>(data));
	public unsafe void Append(string dataset, ReadOnlySpan<uint> data)
	{
		fixed (uint* ptr = &data.GetPinnableReference())
		{
			Append(dataset, typeof(uint), (nint)ptr, data.Length);
		}
	}

	public void Append(string dataset, long[] data) => Append(dataset, new ReadOnlySpan<long>(data));
	public unsafe void Append(string dataset, ReadOnlySpan<long> data)
	{
		fixed (long* ptr = &data.GetPinnableReference())
		{
			Append(dataset, typeof(long), (nint)ptr, data.Length);
		}
	}

	public void Append(string dataset, ulong[] data) => Append(dataset, new ReadOnlySpan<ulong>(data));
	public unsafe void Append(string dataset, ReadOnlySpan<ulong> data)
	{
		fixed (ulong* ptr = &data.GetPinnableReference())
		{
			Append(dataset, typeof(ulong), (nint)ptr, data.Length);
		}
	}

	public void Append(string dataset, float[] data) => Append(dataset, new ReadOnlySpan<float>(data));
	public unsafe void Append(string dataset, ReadOnlySpan<float> data)
	{
		fixed (float* ptr = &data.GetPinnableReference())
		{
			Append(dataset, typeof(float), (nint)ptr, data.Length);
		}
	}

	public void Append(string dataset, double[] data) => Append(dataset, new ReadOnlySpan<double>(data));
	public unsafe void Append(string dataset, ReadOnlySpan<double> data)
	{
		fixed (double* ptr = &data.GetPinnableReference())
		{
			Append(dataset, typeof(double), (nint)ptr, data.Length);
		}
	}

	public void AppendT<T>(string dataset, T[] data) where T : struct
	{
		var item_size = _datasets[dataset].ItemBytes;
		var type_size = Marshal.SizeOf<T>();
		// The check is in bytes and ignores the dataset type, so a struct can stand for a whole
		// item: with 12-byte items, four 12-byte structs give 48 bytes and 4 items, while ten
		// floats give 40 bytes and throw.
		var bytes = type_size * data.Length;
		if (bytes % item_size != 0)
			throw new ArgumentException();

		var gch = GCHandle.Alloc(data, GCHandleType.Pinned);
		var items = bytes / item_size;
		var st = NativeMethods.D7Append(_handle, dataset, items, gch.AddrOfPinnedObject());
		// The array is unpinned before the status check, so a failed append leaves nothing pinned.
		gch.Free();

		Status.Throw(st);
	}

	public void Append(string dataset, Type type, nint data, int elements)
	{
		var info = _datasets[dataset];
		// The type must match exactly, so appending ints to a uint dataset fails even though the
		// sizes agree.
		if (info.Type != type)
			throw new ArgumentException($"{dataset} has type {info.Type}, got {type}");
		if (elements % info.ItemSize != 0)
			throw new ArgumentException(dataset + " inconsistent data size");
		// A dataset with dims [N, 640, 480] has an ItemSize of 307200, so 614400 elements append 2
		// items.
		var items = elements / info.ItemSize;

		Status.Throw(NativeMethods.D7Append(_handle, dataset, items, data));
	}

	public void SetAttribute(string name, string value)
	{
		Status.Throw(NativeMethods.D7SetAttribute(_handle, name, value));
	}

	public void Flush()
	{
		Status.Throw(NativeMethods.D7Flush(_handle));
	}


	/// <summary>
	/// Disposable implementation.
	/// Closes the file.
	/// </summary>
	private int disposed_;
	protected virtual void Dispose(bool disposing)
	{
		if (!disposing) return;
		// Only the first call gets past the counter and closes the handle.
		if (Interlocked.Increment(ref disposed_) != 1) return;
		if (_handle.Handle != nint.Zero)
			NativeMethods.D7Close(_handle);
	}
	public void Dispose()
	{
		Dispose(disposing: true);
		GC.SuppressFinalize(this);
	}

}
