/*
 * Reads a 16-bit value using request byte 15 and returns it as an int via internalReturnValue.
 * PrepareCommand queues the request and the read. HandleResponse combines two reply bytes, high
 * byte first. In firmware mode it first checks and skips the status byte that the firmware puts in
 * front.
 */
using System;
using UsbRfKitLib.I2C;

namespace UsbRfKitLib.Commands
{
    class ReadPcCommand : Command
    {

        byte[] readBuffer;
        bool useProgrammerFw;

        public ReadPcCommand(bool useProgrammerFw)
        {
            this.useProgrammerFw = useProgrammerFw;
        }

        public override void PrepareCommand(FtdiI2C i2cImpl, FtdiI2C.I2CTransaction transaction)
        {
            if (useProgrammerFw)
            {
                readBuffer = new byte[3];

                byte[] writeBuffer = new byte[3];
                writeBuffer[0] = 214;
                // The firmware frame is 214, then 2, then request byte 15, and its reply is three
                // bytes long.
                writeBuffer[1] = 2;
                writeBuffer[2] = 15;

                i2cImpl.Write(108, writeBuffer, 0, writeBuffer.Length, true, transaction);
                // This path waits 800 µs before reading, longer than the 600 µs the single data
                // read uses.
                i2cImpl.SleepMicroseconds(800, transaction);
                i2cImpl.Read(108, readBuffer, 0, readBuffer.Length, transaction);
            }
            else
            {
                readBuffer = new byte[2];

                byte[] writeBuffer = new byte[1];
                writeBuffer[0] = 15;

                i2cImpl.Write(108, writeBuffer, 0, writeBuffer.Length, true, transaction);
                i2cImpl.Read(108, readBuffer, 0, readBuffer.Length, transaction);
            }
        }

        public override void HandleResponse()
        {
            if (this.useProgrammerFw)
            {
                if (this.readBuffer[0] != 0)
                {
                    throw new Exception("Programmer failed to execute 'Read PC' Command.");
                }

                // The value is big-endian: reply {0, 0x12, 0x34} yields 0x1234, so the result
                // ranges from 0 to 65535.
                this.internalReturnValue = ((readBuffer[1] << 8) | readBuffer[2]);
            }
            else
            {
                this.internalReturnValue = ((readBuffer[0] << 8) | readBuffer[1]);
            }
        }
    }
}
