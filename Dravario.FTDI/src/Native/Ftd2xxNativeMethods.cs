/*
 * Declares the ftd2xx driver entry points and wraps each in a method that checks its status.
 * ThrowIfFail turns any nonzero status into an Exception whose message is the FtStatus name.
 * EnumerateDevices calls FT_CreateDeviceInfoList to get a count, then FT_GetDeviceInfoList to fill
 * a pinned array of fixed-layout nodes, and copies those nodes into FtDeviceInfo objects. The
 * EEPROM read and program wrappers convert the string offsets in a raw buffer into absolute
 * pointers around the native call. Read and WriteSome pin the managed buffer at the given offset
 * and return how many bytes the driver actually moved.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security;
using System.Text;

namespace Dravario.FTDI.Native
{
	internal static class Ftd2xxNativeMethods
	{
		const string dll_ = "ftd2xx.dll";

		/// <summary>
		/// FT_OK is 0 and the following members count up by one, so each member's value equals the
		/// native status code. The FT4222 codes start again at 1000.
		/// </summary>
		internal enum FtStatus : int
		{
			FT_OK,
			FT_INVALID_HANDLE,
			FT_DEVICE_NOT_FOUND,
			FT_DEVICE_NOT_OPENED,
			FT_IO_ERROR,
			FT_INSUFFICIENT_RESOURCES,
			FT_INVALID_PARAMETER,
			FT_INVALID_BAUD_RATE,
			FT_DEVICE_NOT_OPENED_FOR_ERASE,
			FT_DEVICE_NOT_OPENED_FOR_WRITE,
			FT_FAILED_TO_WRITE_DEVICE,
			FT_EEPROM_READ_FAILED,
			FT_EEPROM_WRITE_FAILED,
			FT_EEPROM_ERASE_FAILED,
			FT_EEPROM_NOT_PRESENT,
			FT_EEPROM_NOT_PROGRAMMED,
			FT_INVALID_ARGS,
			FT_NOT_SUPPORTED,
			FT_OTHER_ERROR,
			FT_DEVICE_LIST_NOT_READY,
			FT4222_DEVICE_NOT_SUPPORTED = 1000,
			FT4222_CLK_NOT_SUPPORTED = 1001,
			FT4222_VENDER_CMD_NOT_SUPPORTED = 1002,
			FT4222_IS_NOT_SPI_MODE = 1003,
			FT4222_IS_NOT_I2C_MODE = 1004,
			FT4222_IS_NOT_SPI_SINGLE_MODE = 1005,
			FT4222_IS_NOT_SPI_MULTI_MODE = 1006,
			FT4222_WRONG_I2C_ADDR = 1007,
			FT4222_INVAILD_FUNCTION = 1008,
			FT4222_INVALID_POINTER = 1009,
			FT4222_EXCEEDED_MAX_TRANSFER_SIZE = 1010,
			FT4222_FAILED_TO_READ_DEVICE = 1011,
			FT4222_I2C_NOT_SUPPORTED_IN_THIS_MODE = 1012,
			FT4222_GPIO_NOT_SUPPORTED_IN_THIS_MODE = 1013,
			FT4222_GPIO_EXCEEDED_MAX_PORTNUM = 1014,
			FT4222_GPIO_WRITE_NOT_SUPPORTED = 1015,
			FT4222_GPIO_PULLUP_INVALID_IN_INPUTMODE = 1016,
			FT4222_GPIO_PULLDOWN_INVALID_IN_INPUTMODE = 1017,
			FT4222_GPIO_OPENDRAIN_INVALID_IN_OUTPUTMODE = 1018,
			FT4222_INTERRUPT_NOT_SUPPORTED = 1019,
			FT4222_GPIO_INPUT_NOT_SUPPORTED = 1020,
			FT4222_EVENT_NOT_SUPPORTED = 1021,
			FT4222_FUN_NOT_SUPPORT = 1022
		}

		/// <summary>
		/// Pack = 1 removes padding so the layout matches the native node. The serial number takes
		/// 2 UInt64 (16 bytes) and the description takes 8 UInt64 (64 bytes), which are the lengths
		/// EnumerateDevices reads.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct FtDeviceListInfoNode
		{
			public uint Flags;
			public uint Type;
			public uint ID;
			public uint LocId;
			public UInt64 SerialNumber;
			public UInt64 SerialNumber1;
			public UInt64 Description;
			public UInt64 Description1;
			public UInt64 Description2;
			public UInt64 Description3;
			public UInt64 Description4;
			public UInt64 Description5;
			public UInt64 Description6;
			public UInt64 Description7;
			public nint FtHandle;
		};


		#region Device Discovery and Open/Close operation

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT_CreateDeviceInfoList(out UInt32 lpdwNumDevs);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static unsafe extern uint FT_GetDeviceInfoList(
			FtDeviceListInfoNode* pDest, ref uint lpdwNumDevs);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT_Open(int deviceNumber, out nint handle);

		/// <summary>
		/// FT_OpenEx is bound twice. This form passes a string, and the form below passes a
		/// pointer-sized value. The how argument tells the driver which kind it received.
		/// </summary>
		[DllImport(dll_, EntryPoint = "FT_OpenEx")]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT_OpenByString(
			[MarshalAs(UnmanagedType.LPStr)] string serialOrDescr,
			int how, out nint handle);

		[DllImport(dll_, EntryPoint = "FT_OpenEx")]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT_OpenByLocation(
			nint location, int how, out nint handle);

		/// <summary>
		/// The caller supplies the serial number and description buffers, sized 16 and 64 bytes by
		/// GetDeviceInfo.
		/// </summary>
		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT_GetDeviceInfo(
			nint ftHandle, out UInt32 lpftDevice,
			out UInt32 lpdwID,
			[MarshalAs(UnmanagedType.LPArray)] sbyte[] pcSerialNumber,
			[MarshalAs(UnmanagedType.LPArray)] sbyte[] pcDescription,
			nint pvDummy);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT_Close(nint handle);

		#endregion

		#region Information functions

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT_GetDriverVersion(nint ftHandle, out uint lpdwDriverVersion);

		#endregion

		#region Reset functions

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT_ResetDevice(nint handle);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT_ResetPort(nint handle);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT_CyclePort(nint handle);

		#endregion

		#region EEPROM programming functions

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT_EE_UASize(nint ftHandle,
			out UInt32 lpdwSize);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT_EE_UARead(nint ftHandle,
			[In, Out] byte[] pucData, UInt32 dwDataLen,
			out UInt32 lpdwBytesRead);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT_EE_UAWrite(nint ftHandle,
			byte[] pucData, UInt32 dwDataLen);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal unsafe static extern uint FT_EE_Read(
			nint ftHandle, byte* pData);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal unsafe static extern uint FT_EE_Program(nint ftHandle, byte* pData);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT_EraseEE(nint ftHandle);

		#endregion

		#region Configuration Functions

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT_SetDataCharacteristics(
			nint ftHandle,
			byte uWordLength, byte uStopBits, byte uParity);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT_SetBaudRate(
			nint ftHandle, uint dwBaudRate);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT_SetTimeouts(
			nint ftHandle,
			UInt32 dwReadTimeout, UInt32 dwWriteTimeout);

		#endregion

		#region Read/Write Functions

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal static extern uint FT_GetQueueStatus(
			nint ftHandle, ref UInt32 lpdwAmountInRxQueue);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal unsafe static extern uint FT_Read(
			nint ftHandle,
			byte* lpBuffer, uint dwBytesToRead, ref uint lpdwBytesReturned);

		[DllImport(dll_)]
		[SuppressUnmanagedCodeSecurity]
		internal unsafe static extern uint FT_Write(
			nint ftHandle,
			byte* lpBuffer, uint dwBytesToWrite, ref uint lpdwBytesWritten);

		#endregion

		internal static void ThrowIfFail(uint status)
		{
			if (status == (uint)FtStatus.FT_OK) return;

			var stat = (FtStatus)status;

			// A status with no enum member produces its number as the message, since Enum.ToString
			// falls back to the numeric value.
			throw new Exception(stat.ToString());
		}

		/// <summary>
		/// Builds the driver's device list and reads it, one entry per interface, in driver order.
		/// </summary>
		internal static unsafe List<FtDeviceInfo> EnumerateDevices()
		{
			// The first call builds the driver's list and returns its size, which sizes both the
			// node array and the result list.
			ThrowIfFail(FT_CreateDeviceInfoList(out var count));
			var nodes = new FtDeviceListInfoNode[count];
			var result = new List<FtDeviceInfo>((int)count);
			// Returning early also skips the fixed statement, which would yield a null pointer for
			// an empty array.
			if (count == 0) return result;

			fixed (FtDeviceListInfoNode* pNodes = nodes)
			{
				// count is passed by ref, so the driver may update it, and the loop uses the
				// updated value.
				ThrowIfFail(FT_GetDeviceInfoList(pNodes, ref count));
				for (int i = 0; i < count; i++)
				{
					FtDeviceListInfoNode* node = &pNodes[i];
					// Index records the position in this list. Each string is read as a
					// fixed-length ANSI run and cut at its first NUL, so a 16-byte serial of "AB"
					// followed by zeros becomes "AB".
					result.Add(new FtDeviceInfo()
					{
						Index = i,
						Flags = (FtDeviceInfoFlags)node->Flags,
						DeviceType = (FtDeviceType)node->Type,
						ID = node->ID,
						LocId = node->LocId,
						SerialNumber = Marshal.PtrToStringAnsi((nint)(&node->SerialNumber), 16).Split('\0')[0],
						Description = Marshal.PtrToStringAnsi((nint)(&node->Description), 64).Split('\0')[0],
						FtHandle = node->FtHandle,
					});
				}
			}
			return result;
		}

		internal static nint Open(int number)
		{
			ThrowIfFail(FT_Open(number, out var h));
			return h;
		}

		internal static nint OpenBySerial(string serial)
		{
			ThrowIfFail(FT_OpenByString(serial, /*FT_OPEN_BY_SERIAL_NUMBER*/1, out var h));
			return h;
		}

		internal static nint OpenByDescription(string description)
		{
			ThrowIfFail(FT_OpenByString(description, /*FT_OPEN_BY_DESCRIPTION*/2, out var h));
			return h;
		}

		internal static nint OpenByLocation(uint location)
		{
			// The location number is passed directly in the pointer-sized argument rather than as
			// a pointer to it.
			ThrowIfFail(FT_OpenByLocation(
				(nint)location, /*FT_OPEN_BY_LOCATION*/4, out var h));
			return h;
		}

		internal static FtDeviceInfo GetDeviceInfo(nint handle)
		{
			var sn = new sbyte[16]; var d = new sbyte[64];
			ThrowIfFail(FT_GetDeviceInfo(handle, out var t, out var id, sn, d, IntPtr.Zero));

			// Stops at the first zero byte and turns each byte directly into a char, with no text
			// encoding.
			string toString(sbyte[] bytes)
			{
				var b = new StringBuilder(bytes.Length);
				foreach (var x in bytes)
				{
					if (x == 0) break;
					b.Append((char)x);
				}
				return b.ToString();
			}

			// Only ID, type, serial number and description are filled in, and the other
			// FtDeviceInfo members keep their default values.
			return new FtDeviceInfo()
			{
				ID = id,
				DeviceType = (FtDeviceType)t,
				SerialNumber = toString(sn),
				Description = toString(d),
			};
		}

		internal static void Close(nint handle)
		{
			ThrowIfFail(FT_Close(handle));
		}

		internal static string GetDriverVersion(nint handle)
		{
			ThrowIfFail(FT_GetDriverVersion(handle, out var v));
			// Only the low three bytes are used. For example, 0x00020C05 gives "2.12.5".
			return $"{(v >> 16) & 0xFF}.{(v >> 8) & 0xFF}.{v & 0xFF}";
		}

		internal static void ResetDevice(
			nint handle)
		{
			ThrowIfFail(FT_ResetDevice(handle));
		}

		internal static void ResetPort(
			nint handle)
		{
			ThrowIfFail(FT_ResetPort(handle));
		}

		internal static void CyclePort(
			nint handle)
		{
			ThrowIfFail(FT_CyclePort(handle));
		}

		internal static int GetUserEESize(
			nint handle)
		{
			ThrowIfFail(FT_EE_UASize(handle, out var size));
			return (int)size;
		}

		internal static byte[] ReadUserEE(
			nint handle)
		{
			// The buffer is sized to the user area reported by the driver. The result is then cut
			// to the byte count the read actually returned.
			var data = new byte[GetUserEESize(handle)];
			ThrowIfFail(FT_EE_UARead(handle, data, (uint)data.Length, out var size));
			return new ArraySegment<byte>(data, 0, (int)size).ToArray();
		}

		internal static void WriteUserEE(
			nint handle, byte[] data)
		{
			ThrowIfFail(FT_EE_UAWrite(handle, data, (uint)data.Length));
		}

		internal unsafe static FtProgramData ReadEE(
			nint handle)
		{
			// The 100-character NUL strings reserve space in the raw buffer that the native read
			// fills in.
			FtProgramData programData = new()
			{
				Manufacturer = new string('\0', 100),
				ManufacturerId = new string('\0', 100),
				Description = new string('\0', 100),
				SerialNumber = new string('\0', 100)
			};

			var rawBytes = programData.ToRaw(false);
			// In the raw buffer the four string fields hold offsets from the buffer start. Adding
			// pRaw turns them into absolute pointers, which stay valid only while the array is
			// pinned inside this block.
			fixed (byte* pRaw = rawBytes)
			{
				FtProgramDataRaw* raw = (FtProgramDataRaw*)pRaw;
				raw->Manufacturer += (nint)pRaw;
				raw->ManufacturerId += (nint)pRaw;
				raw->Description += (nint)pRaw;
				raw->SerialNumber += (nint)pRaw;

				ThrowIfFail(FT_EE_Read(handle, pRaw));

				// Turning the pointers back into offsets before the block ends lets FromRaw read
				// the strings once the buffer is no longer pinned.
				raw->Manufacturer -= (nint)pRaw;
				raw->ManufacturerId -= (nint)pRaw;
				raw->Description -= (nint)pRaw;
				raw->SerialNumber -= (nint)pRaw;
			}
			programData.FromRaw(rawBytes);

			return programData;
		}

		internal unsafe static void ProgramEE(
			nint handle, FtProgramData data)
		{
			// The converted buffer is not kept after the call, so its pointers are not turned back
			// into offsets.
			fixed (byte* pRaw = data.ToRaw(true))
			{
				FtProgramDataRaw* raw = (FtProgramDataRaw*)pRaw;
				raw->Manufacturer += (nint)pRaw;
				raw->ManufacturerId += (nint)pRaw;
				raw->Description += (nint)pRaw;
				raw->SerialNumber += (nint)pRaw;

				ThrowIfFail(FT_EE_Program(handle, pRaw));
			}
		}

		internal unsafe static void ProgramEEDefault(
			nint handle)
		{
			// A null data pointer is passed in place of a program data buffer.
			ThrowIfFail(FT_EE_Program(handle, (byte*)0));
		}

		internal static void EraseEE(
			nint handle)
		{
			ThrowIfFail(FT_EraseEE(handle));
		}

		internal static void SetDataCharacteristics(
			nint handle, FtDataCharacteristics dc)
		{
			// Each characteristic is passed as a single byte, matching the native signature.
			ThrowIfFail(FT_SetDataCharacteristics(handle,
				(byte)dc.DataBits, (byte)dc.StopBits, (byte)dc.Parity));
		}

		internal static void SetBaudRate(
			nint handle, uint rate)
		{
			ThrowIfFail(FT_SetBaudRate(handle, rate));
		}

		internal static void SetTimeouts(
			nint handle, FtTimeouts timeouts)
		{
			ThrowIfFail(FT_SetTimeouts(handle, timeouts.ReadTimeoutMs, timeouts.WriteTimeoutMs));
		}

		internal static int GetQueueStatus(
			nint handle)
		{
			uint amountInRxQueue = 0;
			ThrowIfFail(FT_GetQueueStatus(handle, ref amountInRxQueue));
			// The byte count of the receive queue is returned as an int.
			return (int)amountInRxQueue;
		}

		internal static unsafe int Read(
			nint handle, byte[] buffer, int offset, int count)
		{
			uint rd = 0;
			// Pinning &buffer[offset] needs offset to be a valid index, so an empty buffer or an
			// out-of-range offset throws before the native call.
			fixed (byte* pBuf = &buffer[offset])
			{
				ThrowIfFail(FT_Read(handle, pBuf, (uint)count, ref rd));
			}
			// This is the byte count the driver returned, which can be smaller than count.
			return (int)rd;
		}

		internal static unsafe int WriteSome(
			nint handle, byte[] buffer, int offset, int count)
		{
			uint wr = 0;
			fixed (byte* pBuf = &buffer[offset])
			{
				ThrowIfFail(FT_Write(handle, pBuf, (uint)count, ref wr));
			}
			// This is how many bytes the driver accepted, which can be smaller than count.
			return (int)wr;
		}
	}
}
