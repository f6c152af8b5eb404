/*
 * Reads the target's status byte, protected by a CRC in both directions, and returns it decoded as
 * a Status object. PrepareCommand builds request byte 164 followed by its CRC, then queues the
 * write and the read. HandleResponse runs the CRC over the status byte and the two received CRC
 * bytes and requires a zero result before unpacking the bit fields. In firmware mode the request
 * is prefixed with 214, 3, and the reply begins with an extra status byte that is checked and
 * skipped.
 */
using System;
using UsbRfKitLib.I2C;

namespace UsbRfKitLib.Commands
{
    class ReadStatusCommand : Command
    {
        byte[] readBuffer;
        readonly bool useProgrammerFw;

        public ReadStatusCommand(bool useProgrammerFw)
        {
            this.useProgrammerFw = useProgrammerFw;
        }

        public override void PrepareCommand(FtdiI2C i2cImpl, FtdiI2C.I2CTransaction transaction)
        {
            byte[] writeBuffer;
            uint crc;

            if (this.useProgrammerFw)
            {
                this.readBuffer = new byte[4];

                writeBuffer = new byte[5];

                writeBuffer[0] = 214;
                writeBuffer[1] = 3;
                writeBuffer[2] = 164;

                // The CRC covers only the 164 byte at index 2, not the 214/3 prefix. It is
                // appended high byte first.
                crc = CrcUtil.CalculateCrc(writeBuffer, 2, 1);

                writeBuffer[3] = (byte)((crc >> 8) & 0xFF);
                writeBuffer[4] = (byte)(crc & 0xFF);

                i2cImpl.Write(108, writeBuffer, 0, writeBuffer.Length, true, transaction);
                // The code waits 1 ms before reading the four-byte reply.
                i2cImpl.SleepMilliseconds(1, transaction);
                i2cImpl.Read(108, readBuffer, 0, readBuffer.Length, transaction);
            }
            else
            {
                this.readBuffer = new byte[3];
                
                writeBuffer = new byte[3];

                writeBuffer[0] = 164;

                // In direct mode the CRC is computed over the single byte at index 0.
                crc = CrcUtil.CalculateCrc(writeBuffer, 0, 1);

                writeBuffer[1] = (byte)((crc >> 8) & 0xFF);
                writeBuffer[2] = (byte)(crc & 0xFF);

                i2cImpl.Write(108, writeBuffer, 0, writeBuffer.Length, true, transaction);
                i2cImpl.Read(108, readBuffer, 0, readBuffer.Length, transaction);
            }
        }

        public override void HandleResponse()
        {
            int index = 0;
            Status stat = new Status();

            if (this.useProgrammerFw)
            {
                if (this.readBuffer[0] != 0)
                {
                    throw new Exception("Programmer failed to read Status.");
                }

                index++; // First byte contains return of command
            }
            
            // The CRC runs over the status byte and the two CRC bytes after it. The check below
            // accepts the reply only when the low 16 bits come out zero.
            uint crc = CrcUtil.CalculateCrc(this.readBuffer, index, 3);

            if ((crc & 0xFFFF) != 0)
            {
                throw new Exception("CRC sent by target in function ReadStatus is incorrect!");
            }

            // The status byte is laid out as follows: bit 0 is CrcFail, bit 1 is LengthExecError,
            // bits 2-3 are ErrorCount (0-3) and bits 4-7 are CommandCount (0-15). For example,
            // 0x25 gives CrcFail true, LengthExecError false, ErrorCount 1 and CommandCount 2.
            stat.CrcFail = (readBuffer[index] & 0x01) == 0x01;
            stat.LengthExecError = (readBuffer[index] & 0x02) == 0x02;
            stat.ErrorCount = (readBuffer[index] >> 2) & 0x03;
            stat.CommandCount = (readBuffer[index] >> 4) & 0x0F;

            this.internalReturnValue = stat;
        }
    }
}
