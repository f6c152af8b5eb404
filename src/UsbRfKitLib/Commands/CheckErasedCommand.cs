using System;

namespace UsbRfKitLib.Commands
{
	using I2C;

	internal class CheckErasedCommand : Command
	{
		private int sectors;

		private byte[] readBuffer;

		private bool useProgrammerFw;

		public CheckErasedCommand(int sectors, bool useProgrammerFw)
		{
			this.sectors = sectors;
			this.useProgrammerFw = useProgrammerFw;
		}

		public override void PrepareCommand(FtdiI2C i2cImpl, FtdiI2C.I2CTransaction transaction)
		{
			byte[] outBuffer;
			uint crc;

			if(useProgrammerFw == true)
			{
				readBuffer = new byte[4];

				outBuffer = new byte[5];
				// The 0xD7 prefix is left out of the CRC, so the CRC covers the same two bytes the
				// direct path sends.
				outBuffer[0] = 0xD7; // command for programmer protocol
				outBuffer[1] = 0xA3; // command to check erased
				// Only the low 8 bits of sectors are sent.
				outBuffer[2] = (byte)sectors;
				
				// calculate CRC excluding programmer command
				crc = UsbRfKitLib.CrcUtil.CalculateCrc(outBuffer, 1, 2);

				// put the CRC into the outbound command buffer
				outBuffer[3] = (byte)((crc >> 8) & 0xff);
				outBuffer[4] = (byte)(crc & 0xff);
				
				i2cImpl.Write(108, outBuffer, 0, outBuffer.Length, true /* start */, transaction);
				i2cImpl.SleepMilliseconds(100, transaction);
				
				// Asks the programmer for 3 bytes from the device. The 4-byte read is one
				// programmer status byte followed by those 3 bytes.
				outBuffer = new byte[2];
				outBuffer[0] = 0xD8; // Device I2C Data Read
				outBuffer[1] = 0x03; // Number of Data Bytes
				
				i2cImpl.Write(108, outBuffer, 0, outBuffer.Length, true /* start */, transaction);
				i2cImpl.SleepMicroseconds(500, transaction);
				i2cImpl.Read(108, readBuffer, 0, readBuffer.Length, transaction);
			}
			else
			{
				// The reply is one result byte followed by two CRC bytes.
				readBuffer = new byte[3];

				outBuffer = new byte[4];
				outBuffer[0] = 0xA3; // command to check erased
				outBuffer[1] = (byte)sectors;
				
				// calculate CRC
				crc = UsbRfKitLib.CrcUtil.CalculateCrc(outBuffer, 2);

				// put the CRC into the outbound command buffer
				outBuffer[2] = (byte)((crc >> 8) & 0xff);
				outBuffer[3] = (byte)(crc & 0xff);
				
				i2cImpl.Write(108, outBuffer, 0, outBuffer.Length, true /* start */, transaction);
				i2cImpl.SleepMilliseconds(100, transaction);
				i2cImpl.Read(108, readBuffer, 0, readBuffer.Length, transaction);
			}
		}

		public override void HandleResponse()
		{
			int offset = 0;
			if(useProgrammerFw == true)
			{
				// first byte of response is programmer status
				if(readBuffer[0] != 0)
				{
					throw new Exception("Programmer failed to execute 'Check Erased' Command.");
				}
				offset = 1;
			}
			
			// The result byte and its two CRC bytes are accepted only when the low 16 bits come
			// out zero.
			uint crc = UsbRfKitLib.CrcUtil.CalculateCrc(readBuffer, offset, 3);
			if((crc & 0xffff) != 0)
			{
				throw new Exception("CRC sent by target in function CheckErased is incorrect.");
			}
			
			// The result is the first byte after any programmer status, widened to int.
			internalReturnValue = (int)readBuffer[offset];
		}
	}
}
