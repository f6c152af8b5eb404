/*
 * Reads count consecutive bytes of one DataType starting at address, issuing one small request per
 * byte, and returns them as a byte array through internalReturnValue. PrepareCommand queues every
 * request/reply pair into the same transaction. HandleResponse runs after the replies have landed
 * in readBuffer. In firmware mode each reply is a status byte plus a data byte, so HandleResponse
 * checks each status and strips it; in direct mode readBuffer is returned as is.
 */
using System;
using UsbRfKitLib.I2C;

namespace UsbRfKitLib.Commands
{
    class ReadDataBlockCommand : Command
    {
        readonly DataType type;
        readonly int address;
        readonly int count;
        readonly bool useProgrammerFw;

        byte[] readBuffer;

        public ReadDataBlockCommand(DataType type, int address, int count, bool useProgrammerFw)
        {
            this.type = type;
            this.address = address;
            this.count = count;
            this.useProgrammerFw = useProgrammerFw;
        }

        public override void PrepareCommand(FtdiI2C i2cImpl, FtdiI2C.I2CTransaction transaction)
        {
            // This local copy lets address++ walk through the block without touching the readonly
            // field, so a second PrepareCommand starts from the same address.
            int address = this.address;

            if (useProgrammerFw)
            {
                //allocate buffers
                readBuffer = new byte[count * 2];
                // Each request occupies its own four-byte slot at offset j, so count 3 needs 12
                // bytes.
                var writeBuffer = new byte[count * 4];

                //submit write packets
                for (int i = 0, j = 0; i < count; ++i, j += 4)
                {
                    writeBuffer[j] = 214;
                    writeBuffer[j + 1] = 1; // Length
                    // The register byte is the DataType value plus 3. The address keeps only its
                    // low eight bits, so a block that passes 255 wraps to 0.
                    writeBuffer[j + 2] = (byte)((byte)this.type + 3);
                    writeBuffer[j + 3] = (byte)(address++);

                    i2cImpl.Write(108, writeBuffer, j, 4, true, transaction);

                    // Send 600us delay after writing an I2C data block
                    i2cImpl.SleepMicroseconds(600, transaction);

                    //receive two bytes per iteration (status, data)
                    i2cImpl.Read(108, readBuffer, i * 2, 2, transaction);
                }
            }
            else
            {
                //allocate buffers
                readBuffer = new byte[count];
                // Direct-mode frames are two bytes each: the type plus 3, then the address.
                var writeBuffer = new byte[count * 2];

                //submit write packets
                for (int i = 0, j = 0; i < count; ++i, j += 2)
                {
                    writeBuffer[j] = (byte)((byte)this.type + 3);
                    writeBuffer[j + 1] = (byte)(address++);

                    i2cImpl.Write(108, writeBuffer, j, 2, true, transaction);

                    //receive byte per iteration
                    i2cImpl.Read(108, readBuffer, i, 1, transaction);
                }
            }
        }

        public override void HandleResponse()
        {
            if (this.useProgrammerFw)
            {
                // For example, count 2 reads {0, a, 0, b} and yields {a, b}. Any nonzero status
                // byte aborts the whole block.
                byte[] data = new byte[count];

                for (int i = 0, j = 0; i < count; ++i, j += 2)
                {
                    if (this.readBuffer[j] != 0)
                    {
                        throw new Exception("Programmer failed to execute 'Read Block Data' Command.");
                    }

                    data[i] = this.readBuffer[j + 1];
                }

                this.internalReturnValue = data;
            }
            else
            {
                // In direct mode readBuffer itself becomes the result, holding one data byte per
                // address.
                this.internalReturnValue = this.readBuffer;
            }
        }
    }
}
