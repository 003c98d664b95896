/*
 * Declares entry points in the ft4222 library and wraps them in small methods. The wrappers
 * convert managed arguments to native form, such as bools to 1 or 0, enums to int and a packed
 * direction mask to an array, then pass the returned status to ThrowIfFail. ThrowIfFail forwards
 * to the ftd2xx check, so a nonzero status from either library throws an exception named after its
 * FtStatus value. Every wrapper takes the raw handle and passes it through unchanged. GetVersion
 * and TransactSpi also turn native results into strings or trimmed arrays.
 */
using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;

namespace Dravario.FTDI.Native
{
	internal static class Ft4222NativeMethods
	{
		const string dll_ = "ft4222.dll";

		/// <summary>
		/// Sequential layout keeps the two fields in declaration order, so the native call can fill
		/// them through the ref parameter.
		/// </summary>
		[StructLayout(LayoutKind.Sequential)]
		internal struct FT4222_Version
		{
			public uint ChipVersion;
			public uint DllVersion;
		}


		#region Base Functions

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT4222_UnInitialize(nint ftHandle);


		#endregion

		#region GPIOs

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT4222_GPIO_Init(nint ftHandle, int[] dir);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT4222_GPIO_Write(nint ftHandle, int port, int value);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT4222_GPIO_Read(nint ftHandle, int port, ref int value);

		#endregion

		#region Chip Configurations

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT4222_SetSuspendOut(nint ftHandle, int value);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT4222_SetWakeUpInterrupt(
			nint ftHandle, int value);
		#endregion

		#region Other Public Functions

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT4222_ChipReset(nint ftHandle);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT4222_GetVersion(
			nint ftHandle, ref FT4222_Version pVersion);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT4222_SetClock(nint ftHandle, int clk);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT4222_GetClock(nint ftHandle, ref int clk);

		#endregion

		#region SPI Master Functions

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT4222_SPIMaster_SetCS(nint ftHandle, int cs);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT4222_SPIMaster_Init(nint ftHandle,
			int ioLine, int clock, int cpol, int cpha, byte ssoMap
		);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT4222_SPIMaster_SingleReadWrite(
			nint ftHandle, byte[] readBuffer, byte[] writeBuffer,
			UInt16 bufferSize, ref UInt16 sizeTransferred, uint isEndTransaction
		);

		#endregion

		/// <summary>
		/// The FT4222 status codes from 1000 upward are members of the shared FtStatus enum, so
		/// they get readable names too.
		/// </summary>
		internal static void ThrowIfFail(uint status)
		{
			Ftd2xxNativeMethods.ThrowIfFail(status);
		}
		internal static void UnInitialize(
			nint handle)
		{
			ThrowIfFail(FT4222_UnInitialize(handle));
		}

		internal static void InitGpio(
			nint handle, int dir)
		{
			// Each 4-bit group of dir becomes one array entry for ports 0 to 3, lowest bits first.
			// For example, 0x0101 gives {1, 0, 1, 0}.
			int[] di = { dir & 0xF, (dir >> 4) & 0xF, (dir >> 8) & 0xF, (dir >> 12) & 0xF };
			ThrowIfFail(FT4222_GPIO_Init(handle, di));
		}

		internal static void WriteGpio(
			nint handle, int port, bool value)
		{
			ThrowIfFail(FT4222_GPIO_Write(handle, port, value ? 1 : 0));
		}

		internal static bool ReadGpio(
			nint handle, int port)
		{
			int value = 0;
			ThrowIfFail(FT4222_GPIO_Read(handle, port, ref value));
			// Any nonzero value read from the port counts as high.
			return value != 0;
		}

		internal static void SetSuspendOut(
			nint handle, bool value)
		{
			ThrowIfFail(FT4222_SetSuspendOut(handle, value ? 1 : 0));
		}

		internal static void SetWakeUpInterrupt(
			nint handle, bool value)
		{
			ThrowIfFail(FT4222_SetWakeUpInterrupt(handle, value ? 1 : 0));
		}

		internal static void ChipReset(
			nint handle)
		{
			FT4222_ChipReset(handle);
		}

		internal static (string, string) GetVersion(
			nint handle)
		{
			FT4222_Version ver = new();
			ThrowIfFail(FT4222_GetVersion(handle, ref ver));

			// The three listed chip version values map to A, B and C, and any other value maps to
			// D.
			var chipRevision = ver.ChipVersion switch
			{
				0x42220100 => "A",
				0x42220200 => "B",
				0x42220300 => "C",
				_ => "D"
			};
			// Only the top two bytes are used, as major.minor. For example, 0x01040000 gives
			// "1.4", and the low 16 bits are ignored.
			var dllVersion = $"{(ver.DllVersion >> 24) & 0xFF}.{(ver.DllVersion >> 16) & 0xFF}";

			return (chipRevision, dllVersion);
		}

		internal static void SetClock(
			nint handle,
			Ft4222MasterClockRate rate)
		{
			ThrowIfFail(FT4222_SetClock(handle, (int)rate));
		}

		internal static Ft4222MasterClockRate GetClock(
			nint handle)
		{
			int rate = 0;

			ThrowIfFail(FT4222_GetClock(handle, ref rate));

			// The cast does not check the value, so a rate with no enum member comes back as an
			// unnamed enum value.
			return (Ft4222MasterClockRate)rate;
		}

		internal static void SetMasterActiveCs(
			nint handle,
			int level)
		{
			ThrowIfFail(FT4222_SPIMaster_SetCS(handle, level));
		}

		internal static void InitSpi(
			nint handle,
			Ft4222SpiMode mode,
			Ft4222SpiClockRate clkRate,
			Ft4222SpiClockIdle clkIdle,
			Ft4222SpiClockEdge clkEdge,
			Ft4222SpiSlaveSelect ssoMap)
		{
			// Each enum is passed as its int value, and the slave-select map is narrowed to a byte
			// to match the native parameter.
			ThrowIfFail(FT4222_SPIMaster_Init(handle, (int)mode, (int)clkRate, (int)clkIdle, (int)clkEdge, (byte)ssoMap));
		}

		internal static byte[] TransactSpi(
			nint handle,
			byte[] dout,
			bool last)
		{
			// An empty write returns an empty array without calling the native library.
			if (dout.Length == 0) return Array.Empty<byte>();

			UInt16 transferred = 0;

			// SPI is full duplex here, so the read buffer is as long as the write buffer and both
			// go in one call. last is passed as isEndTransaction, 1 or 0.
			var din = new byte[dout.Length];
			ThrowIfFail(FT4222_SPIMaster_SingleReadWrite(
				handle, din, dout, (UInt16)din.Length, ref transferred,
				last ? 1u : 0u));

			// The array is returned as is when every byte was transferred. Otherwise the copy is
			// cut to the transferred count, for example 5 of 8 bytes gives a 5-byte array.
			if (din.Length == transferred) return din;

			return din[..transferred];
		}
	}
}
