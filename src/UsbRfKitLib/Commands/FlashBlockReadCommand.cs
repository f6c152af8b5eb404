/*
 * Reads a flash range over I2C as 32-byte lines, each followed by two CRC bytes. PrepareCommand
 * queues one address write and one 34-byte read per line into readBuffer. HandleResponse runs
 * later, checks the CRC of each line and packs the data bytes into the return value.
 */
using System;

namespace UsbRfKitLib.Commands
{
	using I2C;

	internal class FlashBlockReadCommand : Command
	{
		private int address;
		private int count;

		private byte[] readBuffer;

		public FlashBlockReadCommand(int address, int count)
		{
			this.address = address;
			this.count = count;
		}

		public override void PrepareCommand(FtdiI2C i2cImpl, FtdiI2C.I2CTransaction transaction)
		{
			byte[] commandBuffer;

			int localCount = count;
			int localAddress = address;
			int offset = 0;
			
			// Rounds up to whole lines. Count 40 gives blockCount 2 and a 68-byte buffer, and
			// count 0 queues nothing and yields an empty array.
			int blockCount = count / 32;
			if(count % 32 != 0)
			{
				blockCount += 1;
			}

			readBuffer = new byte[blockCount * 34];

			while(localCount >= 32)
			{
				commandBuffer = new byte[2];
				commandBuffer[0] = (byte)((localAddress >> 8) & 0xff);
				commandBuffer[1] = (byte)(localAddress & 0xff);

				// two byte address
				i2cImpl.Write(108, commandBuffer, 0, commandBuffer.Length, true /* start */, transaction);
			
				// Line Size Data + 2 CRC bytes
				i2cImpl.Read(108, readBuffer, offset, 34, transaction);

				localCount -= 32;
				localAddress += 32;
				offset += 34;
			}

			// A partial tail still reads a full 34-byte line, so the result is a multiple of 32
			// bytes, for example 64 bytes for count 40.
			if(localCount > 0)
			{
				commandBuffer = new byte[2];
				commandBuffer[0] = (byte)((localAddress >> 8) & 0xff);
				commandBuffer[1] = (byte)(localAddress & 0xff);

				// two byte address
				i2cImpl.Write(108, commandBuffer, 0, commandBuffer.Length, true /* start */, transaction);
			
				// Line Size Data + 2 CRC bytes
				i2cImpl.Read(108, readBuffer, offset, 34, transaction);
			}
		}

		public override void HandleResponse()
		{
			int blockCount = readBuffer.Length / 34;
			byte[] data = new byte[blockCount * 32];

			for(int i = 0; i < blockCount; ++i)
			{
				// The CRC runs over the data and its own two CRC bytes, and any nonzero low 16
				// bits rejects the whole read.
				uint crc = UsbRfKitLib.CrcUtil.CalculateCrc(readBuffer, 34 * i, 34);
				if((crc & 0xffff) != 0)
				{
					throw new ApplicationException("CRC sent by target in function is FlashRead is wrong.");
				}

				Buffer.BlockCopy(readBuffer, 34 * i, data, 32 * i, 32);
			}

			internalReturnValue = data;
		}
	}
}
