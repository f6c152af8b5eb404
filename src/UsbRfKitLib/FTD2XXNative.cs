/*
 * Declares the D2XX calls the library uses; every call returns an FT_STATUS, and callers compare
 * it with FT_OK. Handles come from FT_OpenEx as IntPtr and are released with FT_Close. Byte arrays
 * are passed as caller-sized buffers that the driver reads or fills.
 */
using System;
using System.Runtime.InteropServices;

namespace UsbRfKitLib
{
	/// <summary>
	/// P/Invoke declarations of the FTDI D2XX driver (ftd2xx.dll on Windows, libftd2xx.so
	/// elsewhere). DWORD and ULONG arguments are 32 bits wide.
	/// </summary>
	internal static class FTD2XXNative
	{
		private const string Library = "ftd2xx";

		/// <summary>
		/// Anything but FT_OK is a failure; callers format the status with {0}, which prints the
		/// member name in messages.
		/// </summary>
		internal enum FT_STATUS : uint
		{
			FT_OK = 0,
			FT_INVALID_HANDLE = 1,
			FT_DEVICE_NOT_FOUND = 2,
			FT_DEVICE_NOT_OPENED = 3,
			FT_IO_ERROR = 4,
			FT_INSUFFICIENT_RESOURCES = 5,
			FT_INVALID_PARAMETER = 6,
			FT_INVALID_BAUD_RATE = 7,
			FT_DEVICE_NOT_OPENED_FOR_ERASE = 8,
			FT_DEVICE_NOT_OPENED_FOR_WRITE = 9,
			FT_FAILED_TO_WRITE_DEVICE = 10,
			FT_EEPROM_READ_FAILED = 11,
			FT_EEPROM_WRITE_FAILED = 12,
			FT_EEPROM_ERASE_FAILED = 13,
			FT_EEPROM_NOT_PRESENT = 14,
			FT_EEPROM_NOT_PROGRAMMED = 15,
			FT_INVALID_ARGS = 16,
			FT_NOT_SUPPORTED = 17,
			FT_OTHER_ERROR = 18
		}

		/// <summary>
		/// FT_OpenEx interprets its string argument as a serial number, description or location,
		/// according to this flag.
		/// </summary>
		[Flags]
		internal enum FT_OpenExFlags : uint
		{
			FT_OPEN_BY_SERIAL_NUMBER = 1,
			FT_OPEN_BY_DESCRIPTION = 2,
			FT_OPEN_BY_LOCATION = 4
		}

		[Flags]
		internal enum FT_PurgeFlags : uint
		{
			Rx = 1,
			Tx = 2,
			/// <summary>
			/// All sets both bits, giving 3, to purge the receive and transmit buffers together.
			/// </summary>
			All = Rx | Tx
		}

		/// <summary>
		/// Passed as the enable argument of FT_SetBitMode; ResetBitMode returns the chip to its
		/// default mode.
		/// </summary>
		internal enum BitModes : byte
		{
			ResetBitMode = 0x00,
			AsynchronousBitBang = 0x01,
			MPSSE = 0x02,
			SynchronousBitBang = 0x04,
			McuHostBusEmulation = 0x08,
			FastSerial = 0x10
		}

		[DllImport(Library)]
		internal static extern FT_STATUS FT_CreateDeviceInfoList(out uint numDevs);

		[DllImport(Library)]
		internal static extern FT_STATUS FT_GetDeviceInfoDetail(uint index, out uint flags, out uint type, out uint id, out uint locId, byte[] serialNumber, byte[] description, out IntPtr ftHandle);

		[DllImport(Library)]
		internal static extern FT_STATUS FT_OpenEx(string arg1, FT_OpenExFlags flags, out IntPtr ftHandle);

		[DllImport(Library)]
		internal static extern FT_STATUS FT_Close(IntPtr ftHandle);

		/// <summary>
		/// bytesToRead and bytesToWrite must not exceed the array length, since the driver accesses
		/// the array's data directly.
		/// </summary>
		[DllImport(Library)]
		internal static extern FT_STATUS FT_Read(IntPtr ftHandle, byte[] buffer, int bytesToRead, out int bytesReturned);

		[DllImport(Library)]
		internal static extern FT_STATUS FT_Write(IntPtr ftHandle, byte[] buffer, int bytesToWrite, out int bytesWritten);

		[DllImport(Library)]
		internal static extern FT_STATUS FT_ResetDevice(IntPtr ftHandle);

		[DllImport(Library)]
		internal static extern FT_STATUS FT_Purge(IntPtr ftHandle, FT_PurgeFlags mask);

		[DllImport(Library)]
		internal static extern FT_STATUS FT_SetBitMode(IntPtr ftHandle, byte mask, BitModes enable);

		[DllImport(Library)]
		internal static extern FT_STATUS FT_SetLatencyTimer(IntPtr ftHandle, byte timer);

		[DllImport(Library)]
		internal static extern FT_STATUS FT_EE_UARead(IntPtr ftHandle, byte[] data, int dataLength, out int bytesRead);

		[DllImport(Library)]
		internal static extern FT_STATUS FT_GetLibraryVersion(out uint version);

		/// <summary>
		/// Unlike FT_GetLibraryVersion, this one needs an open device handle.
		/// </summary>
		[DllImport(Library)]
		internal static extern FT_STATUS FT_GetDriverVersion(IntPtr ftHandle, out uint version);
	}
}
