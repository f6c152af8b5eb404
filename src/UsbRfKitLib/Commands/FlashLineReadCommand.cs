/*
 * Reads one 32-byte flash line, either directly or through programmer firmware. PrepareCommand
 * queues the request and a read sized for the chosen path. HandleResponse checks the programmer
 * status if there is one, checks the CRC and returns a copy of the 32 data bytes.
 */
using System;

namespace UsbRfKitLib.Commands
{
	using I2C;

	internal class FlashLineReadCommand : Command
	{
		private int address;

		private byte[] readBuffer;

		private bool useProgrammerFw;

		public FlashLineReadCommand(int address, bool useProgrammerFw)
		{
			this.address = address;
			this.useProgrammerFw = useProgrammerFw;
		}

		public override void PrepareCommand(FtdiI2C i2cImpl, FtdiI2C.I2CTransaction transaction)
		{
			byte[] commandBuffer;

			if(useProgrammerFw == true)
			{
				// A programmer reply has a leading status byte before the 32 data and 2 CRC bytes,
				// which makes 35 bytes, and the 5 ms pause sits between the request and the read.
				readBuffer = new byte[35];

				commandBuffer = new byte[4];
				commandBuffer[0] = 0xD6;
				commandBuffer[1] = 0x22;
				commandBuffer[2] = (byte)((address >> 8) & 0xff);
				commandBuffer[3] = (byte)(address & 0xff);

				i2cImpl.Write(108, commandBuffer, 0, commandBuffer.Length, true /* start */, transaction);
				i2cImpl.SleepMilliseconds(5, transaction);
				i2cImpl.Read(108, readBuffer, 0, readBuffer.Length, transaction);
			}
			else
			{
				readBuffer = new byte[34];

				commandBuffer = new byte[2];
				commandBuffer[0] = (byte)((address >> 8) & 0xff);
				commandBuffer[1] = (byte)(address & 0xff);

				i2cImpl.Write(108, commandBuffer, 0, commandBuffer.Length, true /* start */, transaction);
				i2cImpl.Read(108, readBuffer, 0, readBuffer.Length, transaction);
			}
		}

		public override void HandleResponse()
		{
			byte[] data;

			// Offset 1 skips the status byte, so the CRC check and the copy see the same 34-byte
			// layout as the direct path.
			int offset = 0;
			if(useProgrammerFw == true)
			{
				if(readBuffer[0] != 0)
				{
					throw new Exception("Programmer failed to read Flash Line.");
				}

				offset = 1;
			}

			uint crc = UsbRfKitLib.CrcUtil.CalculateCrc(readBuffer, offset, 34);
			if((crc & 0xffff) != 0)
			{
				throw new Exception("CRC sent by target in function is FlashRead is wrong.");
			}

			data = new byte[32];
			Buffer.BlockCopy(readBuffer, offset, data, 0, data.Length);

			internalReturnValue = data;
		}
	}
}
