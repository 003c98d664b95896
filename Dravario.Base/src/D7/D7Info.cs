/*
 * Describes datasets and decodes the native info block that the reader and writer receive.
 * DatasetInfo holds a dataset's name, element type and dimensions: the first dimension counts
 * items and the rest form one item. Utils walks the block's packed string lists and per-dataset
 * arrays and merges the result into caller-owned dictionaries, overwriting entries of the same
 * name and keeping the others.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Dravario.Base.D7;

[DebuggerDisplay("{DebuggerDisplay,nq}")]
public class DatasetInfo : IEquatable<DatasetInfo>
{
	public string Name = "";
	public Type Type = typeof(void);
	public long[] Dims = [];

	/// <summary>
	/// A default instance has no dims, so Items and ItemSize throw on it.
	/// </summary>
	public long Items => Dims[0];
	public int Rank => Dims.Length;

	/// <summary>
	/// Only the first three dimensions count: dims [100, 640, 480] give 100 items of 307200
	/// elements each.
	/// </summary>
	public long ItemSize => Rank switch
	{
		1 => 1,
		2 => Dims[1],
		_ => Dims[1] * Dims[2],
	};

	public int ItemBytes => (int)(ItemSize * Marshal.SizeOf(Type));

	/// <summary>
	/// ForkyVar uses this comparison to skip a version bump when an equal shape is assigned again.
	/// </summary>
	public bool Equals(DatasetInfo? other)
	{
		if (other == null)
			return false;
		if (Name != other.Name)
			return false;
		if (Type != other.Type)
			return false;
		if (Rank != other.Rank)
			return false;
		for (int i = 0; i < Rank; ++i)
			if (Dims[i] != other.Dims[i])
				return false;
		return true;
	}

	private string DebuggerDisplay => Rank switch
	{
		1 => $"{Name}: {Type.Name}[{Dims[0]}]",
		2 => $"{Name}: {Type.Name}[{Dims[0]}, {Dims[1]}]",
		_ => $"{Name}: {Type.Name}[{Dims[0]}, {Dims[1]}, {Dims[2]}]",
	};
}

internal static class Utils
{
	[StructLayout(LayoutKind.Sequential)]
	internal struct D7Info
	{
		public int attr_count;
		public unsafe sbyte* attr_names;
		public unsafe sbyte* attr_values;

		public int ds_count;
		public unsafe sbyte* ds_names;
		public unsafe int* ds_types;
		/// <summary>
		/// Three sizes are stored per dataset whatever its rank, so dataset i starts at index i *
		/// 3.
		/// </summary>
		public unsafe long* ds_sizes;
		public unsafe int* ranks;
	}

	internal static unsafe void ParseInfoAttributes(nint info_p, ref Dictionary<string, string> attrs)
	{
		var info = (D7Info*)info_p;
		int count = info->attr_count;
		sbyte* attrName = info->attr_names;
		sbyte* attrValue = info->attr_values;
		for (int i = 0; i < count; ++i)
		{
			var name = new string(attrName);
			var value = new string(attrValue);
			attrs[name] = value;
			// The native text is UTF-8, so the pointers advance by its byte length, not by characters.
			attrName = attrName + MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)attrName).Length + 1;
			attrValue = attrValue + MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)attrValue).Length + 1;
		}
	}

	internal static unsafe void ParseInfoDatasets(nint info_p, ref Dictionary<string, DatasetInfo> datasets)
	{
		var info = (D7Info*)info_p;
		int count = info->ds_count;
		sbyte* dsName = info->ds_names;
		for (int i = 0; i < count; ++i)
		{
			var name = new string(dsName);
			dsName = dsName + MemoryMarshal.CreateReadOnlySpanFromNullTerminated((byte*)dsName).Length + 1;

			DatasetInfo dataset = new()
			{
				Name = name,
				Dims = info->ranks[i] switch
				{
					1 => [info->ds_sizes[i * 3]],
					2 => [info->ds_sizes[i * 3], info->ds_sizes[i * 3 + 1]],
					_ => [info->ds_sizes[i * 3], info->ds_sizes[i * 3 + 1], info->ds_sizes[i * 3 + 2]]
				},
				Type = ((TypeId)info->ds_types[i]).ToType()
			};
			datasets[name] = dataset;
		}
	}
}
