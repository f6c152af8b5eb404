/*
 * Writes count bytes from buffer, starting at offset, into consecutive addresses of one DataType,
 * sending one small frame per byte. The firmware path frames each byte as 215, type, address,
 * value and waits 400 µs after each frame. The direct path sends type, address, value. No reply is
 * read, so HandleResponse is empty.
 */
using UsbRfKitLib.I2C;

namespace UsbRfKitLib.Commands
{
    class SetDataBlockCommand : Command
    {
        readonly DataType type;
        readonly int address;
        readonly byte[] buffer;
        readonly int offset;
        readonly int count;
        readonly bool useProgrammerFw;

        public SetDataBlockCommand(DataType type, int address, byte[] buffer, int offset, int count, bool useProgrammerFw)
        {
            this.type = type;
            this.address = address;
            this.buffer = buffer;
            this.offset = offset;
            this.count = count;
            this.useProgrammerFw = useProgrammerFw;
        }

        public override void PrepareCommand(FtdiI2C i2cImpl, FtdiI2C.I2CTransaction transaction)
        {
            if (this.useProgrammerFw)
            {
                // All frames share one array with a slot per frame, 4 bytes each here, so count 3
                // needs 12 bytes.
                byte[] writeBuffer = new byte[4 * this.count];
                
                // These locals shadow the readonly fields so the loop can advance them, leaving
                // the fields unchanged for another PrepareCommand.
                int address = this.address;
                int count = this.count;
                int offset = this.offset;

                // The test count-- > 0 runs the loop exactly count times, and zero times when
                // count is 0 or negative.
                for (int i = 0; count-- > 0; ++i)
                {
                    writeBuffer[i * 4 + 0] = 215;
                    // Unlike the read commands, the type is sent as is without adding 3, and the
                    // address keeps only its low eight bits.
                    writeBuffer[i * 4 + 1] = (byte)this.type;
                    writeBuffer[i * 4 + 2] = (byte)address++;
                    writeBuffer[i * 4 + 3] = this.buffer[offset++];

                    i2cImpl.Write(108, writeBuffer, i * 4, 4, true, transaction);

                    // Send 400us delay before sending the next command
                    i2cImpl.SleepMicroseconds(400, transaction);
                }
            }
            else
            {
                // Direct frames are 3 bytes each, written at offset i*3.
                byte[] writeBuffer = new byte[3 * this.count];
                
                int address = this.address;
                int count = this.count;
                int offset = this.offset;

                for (int i = 0; count-- > 0; ++i)
                {
                    writeBuffer[i * 3 + 0] = (byte)this.type;
                    writeBuffer[i * 3 + 1] = (byte)address++;
                    writeBuffer[i * 3 + 2] = this.buffer[offset++];

                    i2cImpl.Write(108, writeBuffer, i * 3, 3, true, transaction);
                }
            }
        }

        public override void HandleResponse()
        {
        }
    }
}
