using System;

namespace UsbRfKitLib.Commands
{
	using I2C;

	internal class EraseSectorsCommand : Command
	{
		private int sectors;
		
		private byte[] programmerStatus;

		private bool useProgrammerFw;
		
		public EraseSectorsCommand(int sectors, bool useProgrammerFw)
		{
			this.sectors = sectors;
			this.useProgrammerFw = useProgrammerFw;
		}

		public override void PrepareCommand(FtdiI2C i2cImpl, FtdiI2C.I2CTransaction transaction)
		{
			byte[] commandBuffer;
			uint crc;

			if(useProgrammerFw == true)
			{
				// This single status byte is the only reply. Zero means success.
				programmerStatus = new byte[1];
				
				commandBuffer = new byte[5];
				commandBuffer[0] = 0xD7; // programmer command
				commandBuffer[1] = 0xA2; // Erase command
				// Only the low 8 bits of sectors are sent.
				commandBuffer[2] = (byte)(sectors);
				
				// calculate CRC excluding programmer command
				crc = UsbRfKitLib.CrcUtil.CalculateCrc(commandBuffer, 1, 2);
				
				// put the CRC into the outbound command buffer
				commandBuffer[3] = (byte)((crc >> 8) & 0xff);
				commandBuffer[4] = (byte)(crc & 0xff);
				
				i2cImpl.Write(108, commandBuffer, 0, commandBuffer.Length, true /* start */, transaction);
				i2cImpl.SleepMilliseconds(120, transaction); // no erase command is takes more than 110ms
				i2cImpl.Read(108, programmerStatus, 0, 1, transaction);
			}
			else
			{
				// Nothing is read back on the direct path, so HandleResponse has nothing to check
				// and erase errors go unreported here.
				commandBuffer = new byte[4];
				commandBuffer[0] = 0xA2; // Erase command
				commandBuffer[1] = (byte)(sectors);
				
				// calculate CRC
				crc = UsbRfKitLib.CrcUtil.CalculateCrc(commandBuffer, 2);
				
				// put the CRC into the outbound command buffer
				commandBuffer[2] = (byte)((crc >> 8) & 0xff);
				commandBuffer[3] = (byte)(crc & 0xff);
				
				i2cImpl.Write(108, commandBuffer, 0, commandBuffer.Length, true /* start */, transaction);
				i2cImpl.SleepMilliseconds(120, transaction); // no erase command is takes more than 110ms
			}
		}

		public override void HandleResponse()
		{
			if(useProgrammerFw == true)
			{
				if(programmerStatus[0] != 0)
				{
					throw new Exception("Programmer could not execute Erase command.");
				}
			}
		}
	}
}
