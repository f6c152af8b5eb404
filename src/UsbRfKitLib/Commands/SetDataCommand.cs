/*
 * Writes one byte of one DataType at one address; it is the single-byte form of the block write.
 * It sends the type, the low byte of address and the low byte of data. The firmware path prefixes
 * 215 and waits 600 µs afterwards. No reply is read.
 */
using UsbRfKitLib.I2C;

namespace UsbRfKitLib.Commands
{
    class SetDataCommand : Command
    {
        readonly DataType type;
        readonly int address;
        readonly int data;
        readonly bool useProgrammerFw;

        public SetDataCommand(DataType type, int address, int data, bool useProgrammerFw)
        {
            this.type = type;
            this.address = address;
            this.data = data;
            this.useProgrammerFw = useProgrammerFw;
        }

        public override void PrepareCommand(FtdiI2C i2cImpl, FtdiI2C.I2CTransaction transaction)
        {
            byte[] buffer;

            if (this.useProgrammerFw)
            {
                buffer = new byte[4];
                buffer[0] = 215;
                buffer[1] = (byte)this.type;
                buffer[2] = (byte)this.address;
                // Only the low eight bits of data are kept, so 0x1FF is written as 0xFF.
                buffer[3] = (byte)this.data;

                i2cImpl.Write(108, buffer, 0, buffer.Length, true, transaction);

                // Send 600us delay after writing an I2C data block
                i2cImpl.SleepMicroseconds(600, transaction);
            }
            else
            {
                // The direct frame is type, address, data, with no prefix or delay.
                buffer = new byte[3];
                buffer[0] = (byte)this.type;
                buffer[1] = (byte)this.address;
                buffer[2] = (byte)this.data;

                i2cImpl.Write(108, buffer, 0, buffer.Length, true, transaction);
            }
        }

        public override void HandleResponse()
        {
        }
    }
}
