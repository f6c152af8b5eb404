/*
 * Writes a byte range to flash over I2C in 32-byte lines. Each line is sent as a big-endian
 * two-byte address, 32 data bytes and a two-byte CRC over those 34 bytes, followed by a 3 ms
 * pause. No reply is read, so HandleResponse does nothing and ReturnValue stays null.
 */
using System;

namespace UsbRfKitLib.Commands
{
	using I2C;

	internal class FlashBlockWriteCommand : Command
	{
		private int address;
		private byte[] buffer;
		private int offset;
		private int count;

		public FlashBlockWriteCommand(int address, byte[] buffer, int offset, int count)
		{
			this.address = address;
			this.buffer = buffer;
			this.offset = offset;
			this.count = count;
		}

		public override void PrepareCommand(FtdiI2C i2cImpl, FtdiI2C.I2CTransaction transaction)
		{
			byte[] commandBuffer;
			int localCount = count;
			int localAddress = address;
			int localOffset = offset;

			// For example, count 70 sends lines at address and address+32, then the last 6 bytes
			// at address+64.
			while(localCount >= 32)
			{
				commandBuffer = new byte[36];
				commandBuffer[0] = (byte)((localAddress >> 8) & 0xff);
				commandBuffer[1] = (byte)(localAddress & 0xff);

				Buffer.BlockCopy(buffer, localOffset, commandBuffer, 2, 32);

				uint crc = UsbRfKitLib.CrcUtil.CalculateCrc(commandBuffer, 34);
				commandBuffer[34] = (byte)((crc >> 8) & 0xff);
				commandBuffer[35] = (byte)(crc & 0xff);

				i2cImpl.Write(108, commandBuffer, 0, commandBuffer.Length, true /* start */, transaction);
				i2cImpl.SleepMilliseconds(3, transaction);

				localAddress += 32;
				localOffset += 32;
				localCount -= 32;
			}

			if(localCount > 0)
			{
				// The new array starts zero-filled, so a short tail is padded with zeros up to 32
				// data bytes before the CRC is taken.
				commandBuffer = new byte[36];
				commandBuffer[0] = (byte)((localAddress >> 8) & 0xff);
				commandBuffer[1] = (byte)(localAddress & 0xff);

				Buffer.BlockCopy(buffer, localOffset, commandBuffer, 2, localCount);

				uint crc = UsbRfKitLib.CrcUtil.CalculateCrc(commandBuffer, 34);
				commandBuffer[34] = (byte)((crc >> 8) & 0xff);
				commandBuffer[35] = (byte)(crc & 0xff);

				i2cImpl.Write(108, commandBuffer, 0, commandBuffer.Length, true /* start */, transaction);
				i2cImpl.SleepMilliseconds(3, transaction);
			}
		}

		public override void HandleResponse()
		{
		}
	}
}
