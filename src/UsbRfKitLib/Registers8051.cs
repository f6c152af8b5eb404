/*
 * Serializable holder of 8051 register values as public fields, and registers stays null unless it
 * is assigned.
 */
using System;

namespace UsbRfKitLib
{
	[Serializable]
	public class Registers8051
	{
		public int programCounter;
		public int programStatusWord;
		public int accumulator;
		public int registerB;
		public int stackPointer;
		public int dataPointer;
		public byte[] registers;
	}
}
