/*
 * Reads a window of items from one dataset of a linked D7FileReader into a pooled buffer of T. The
 * inputs are the reader, the start offset, the item count and the dataset name, and the outputs
 * are the filled Data buffer and the DatasetInfo that describes it. Missing inputs release the
 * buffer, and a failed read releases it before the exception propagates.
 */
using Dravario.Base.Forky;
using System.Runtime.InteropServices;

namespace Dravario.Base.D7.Bots;

public class D7ReadBot<T> : ForkyBot where T : struct
{
	public ForkyRef<D7FileReader> FileReader { get; init; } = new();

	/// <summary>
	/// Items start offset to be read.
	/// </summary>
	public ForkyRef<long> Offset { get; init; } = new();

	/// <summary>
	/// Max items to be read.
	/// </summary>
	public ForkyRef<int> Items { get; init; } = new();

	/// <summary>
	/// Dataset name.
	/// </summary>
	public ForkyRef<string> DatasetName { get; init; } = new();

	/// <summary>
	/// Actual dataset info.
	/// </summary>
	public ForkyVar<DatasetInfo> DatasetInfo { get; init; } = new();

	/// <summary>
	/// Data buffer.
	/// </summary>
	public ForkyMem<T> Data { get; init; } = new();

	protected override Task RunIfNeeded(CancellationToken cancellationToken = default)
	{
		Task clear()
		{
			if (Data.Value.Length > 0)
				Data.Return();
			return Task.CompletedTask;
		}

		if (FileReader.Value == null)
			return clear();
		if (Items.Value == 0)
			return clear();
		if (DatasetName.IsEmpty())
			return clear();

		var reader = FileReader.Value;
		var info = reader.Datasets[DatasetName.Value!];
		// Only sizes are compared, so T may be any struct whose size matches the dataset element
		// type.
		if (Marshal.SizeOf<T>() != Marshal.SizeOf(info.Type))
		{
			clear();
			throw new Exception("Type size mismatch");
		}

		// Available data dims
		var offset = Offset.Value;
		offset = Math.Max(0, offset);
		offset = Math.Min(offset, info.Items);

		// A negative count means everything from offset on; with 100 items, offset 90 and count -1
		// this gives 100, trimmed below to 10.
		long items = Items.Value;
		if (items < 0)
			items = info.Items;

		if (offset + items > info.Items)
		{
			items = info.Items - offset;
			items = Math.Max(0, items);
		}

		// Check overflow
		long maxlen = Array.MaxLength;
		// ItemSize counts elements per item, so this is the buffer length in T elements.
		var itemsSize = info.ItemSize * items;
		if (itemsSize > maxlen)
			throw new OutOfMemoryException($"Requested {info.ItemSize}*{items} == {itemsSize} > {maxlen}");

		// Resetting the info first means a cancelled or failed read never leaves the previous
		// dataset's info next to cleared data.
		DatasetInfo.Value = new();

		if (cancellationToken.IsCancellationRequested)
			return clear();

		try
		{
			Data.Rent((int)itemsSize);
			reader.Read(DatasetName.Value!, offset, Data.Value);
		}
		catch
		{
			clear();
			throw;
		}

		DatasetInfo.Value = info;
		return Task.CompletedTask;
	}
}
