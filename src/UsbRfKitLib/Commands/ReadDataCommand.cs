/*
 * Reads a single byte of one DataType at one address and returns it as an int through
 * internalReturnValue. It is the one-byte form of the block read. PrepareCommand queues a request
 * frame and a read into readBuffer, and HandleResponse depends on the executed transaction having
 * filled that buffer. The firmware path adds a 214/1 prefix, a 600 µs wait and a leading status
 * byte that must be zero.
 */
using System;
using UsbRfKitLib.I2C;

namespace UsbRfKitLib.Commands
{
    class ReadDataCommand : Command
    {
        readonly DataType type;
        readonly int address;
        readonly bool useProgrammerFw;
        
        byte[] readBuffer;

        public ReadDataCommand(DataType type, int address, bool useProgrammerFw)
        {
            this.type = type;
            this.address = address;
            this.useProgrammerFw = useProgrammerFw;
        }

        public override void PrepareCommand(FtdiI2C i2cImpl, FtdiI2C.I2CTransaction transaction)
        {
            if (this.useProgrammerFw)
            {
                // The reply has two bytes: the status at index 0 and the data at index 1.
                this.readBuffer = new byte[2];

                byte[] writeBuffer = new byte[4];

                writeBuffer[0] = 214;
                writeBuffer[1] = 1;
                // The encoding matches the direct path: the DataType plus 3, then the low eight
                // bits of address.
                writeBuffer[2] = (byte)((byte)this.type + 3);
                writeBuffer[3] = (byte)this.address;

                i2cImpl.Write(108, writeBuffer, 0, writeBuffer.Length, true, transaction);

                // Send 600us delay after writing an I2C data block
                i2cImpl.SleepMicroseconds(600, transaction);

                //read response
                i2cImpl.Read(108, readBuffer, 0, readBuffer.Length, transaction);
            }
            else
            {
                // The direct reply is only the data byte, with no status in front.
                this.readBuffer = new byte[1];
                          
                byte[] writeBuffer = new byte[2];

                writeBuffer[0] = (byte)((byte)this.type + 3);
                writeBuffer[1] = (byte)this.address;

                i2cImpl.Write(108, writeBuffer, 0, writeBuffer.Length, true, transaction);
                i2cImpl.Read(108, readBuffer, 0, readBuffer.Length, transaction);
            }
        }

        public override void HandleResponse()
        {
            if (this.useProgrammerFw)
            {
                if (this.readBuffer[0] != 0) //test command ret value
                {
                    throw new Exception("Programmer failed to execute 'Read Data' Command.");
                }

                // The byte is widened to int, so the result is always 0 to 255.
                this.internalReturnValue = (int)this.readBuffer[1];
            }
            else
            {
                this.internalReturnValue = (int)this.readBuffer[0];
            }
        }
    }
}
