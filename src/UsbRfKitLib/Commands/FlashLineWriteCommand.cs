/*
 * Writes data into one 32-byte flash line slot, either directly or wrapped for programmer
 * firmware. Both paths send the address, the data and a CRC. Only the programmer path reads back a
 * status byte, which HandleResponse checks, and ReturnValue is never set.
 */
using System;

namespace UsbRfKitLib.Commands
{
	using I2C;

	internal class FlashLineWriteCommand : Command
	{
		private int address;
		private byte[] buffer;
		private int offset;
		private int count;
		private bool useProgrammerFw;

		private byte[] programmerStatus;

		public FlashLineWriteCommand(int address, byte[] buffer, int offset, int count, bool useProgrammerFw)
		{
			this.address = address;
			this.buffer = buffer;
			this.offset = offset;
			this.count = count;
			this.useProgrammerFw = useProgrammerFw;
		}

		public override void PrepareCommand(FtdiI2C i2cImpl, FtdiI2C.I2CTransaction transaction)
		{
			byte[] commandBuffer;
			uint crc;

			if(useProgrammerFw == true)
			{
				programmerStatus = new byte[1];

				// The layout is prefix 0xD7, address high and low, 32 data bytes, then CRC high
				// and low. Bytes not copied from the buffer stay zero.
				commandBuffer = new byte[37];
				commandBuffer[0] = 0xD7;
				commandBuffer[1] = (byte)((address >> 8) & 0xff);
				commandBuffer[2] = (byte)(address & 0xff);
				Buffer.BlockCopy(buffer, offset, commandBuffer, 3, count);

				// The CRC covers bytes 1 to 34 and leaves out the prefix, so it is taken over the
				// same 34 bytes as on the direct path.
				crc = UsbRfKitLib.CrcUtil.CalculateCrc(commandBuffer, 1, 34);
				commandBuffer[35] = (byte)((crc >> 8) & 0xff);
				commandBuffer[36] = (byte)(crc & 0xff);

				i2cImpl.Write(108, commandBuffer, 0, commandBuffer.Length, true /* start */, transaction);
				i2cImpl.SleepMilliseconds(5, transaction);
				i2cImpl.Read(108, programmerStatus, 0, 1, transaction);
			}
			else
			{
				commandBuffer = new byte[36];
				commandBuffer[0] = (byte)((address >> 8) & 0xff);
				commandBuffer[1] = (byte)(address & 0xff);
				Buffer.BlockCopy(buffer, offset, commandBuffer, 2, count);
			
				crc = UsbRfKitLib.CrcUtil.CalculateCrc(commandBuffer, 34);
				commandBuffer[34] = (byte)((crc >> 8) & 0xff);
				commandBuffer[35] = (byte)(crc & 0xff);

				i2cImpl.Write(108, commandBuffer, 0, commandBuffer.Length, true /* start */, transaction);
				// The direct path waits 3 ms instead of 5 and reads nothing back.
				i2cImpl.SleepMilliseconds(3, transaction);
			}
		}

		public override void HandleResponse()
		{
			if(useProgrammerFw == true)
			{
				if(programmerStatus[0] != 0)
				{
					throw new Exception("Programmer failed to Write Flash Line.");
				}
			}
		}
	}
}
