/*
 * Declares the chip types, the board operating modes passed to reset, the memory-space selectors
 * for commands, and the delegate for board connect and disconnect events.
 */
namespace UsbRfKitLib
{
	using System;

	[Serializable]
	public enum D2xxType
	{
		Device_232BM = 0,
		Device_232AM = 1,
		Device_100AX = 2,
		Device_2232C = 4,
		Unknown = byte.MaxValue
	}

	[Serializable]
	public enum OperationMode
	{
		Debug = 1,
		Program = 2,
		Normal = 3
	}

	namespace Commands
	{
		internal enum DataType : byte
		{
			Sfr = 0,
			Idata = 6,
			Xdata = 0x1b
		}
	}

	public delegate void MasterBoardChangedHandler(object sender, MasterBoardChangedEventArgs args);
}
