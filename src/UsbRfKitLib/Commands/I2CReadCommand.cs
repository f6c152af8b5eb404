/*
 * Reads count raw bytes into the caller's buffer at offset, either directly or through the
 * programmer firmware. In direct mode PrepareCommand queues one Read straight into the caller's
 * buffer, and HandleResponse does nothing. In firmware mode PrepareCommand queues a two-byte
 * request, a delay and a read of count+1 bytes into tmpBuffer. HandleResponse must run after the
 * transaction has filled tmpBuffer; it checks the leading status byte and copies the rest out.
 */
using System;
using UsbRfKitLib.I2C;

namespace UsbRfKitLib.Commands
{
    class I2CReadCommand : Command
    {
        byte[] buffer;
        int offset;
        int count;
        byte[] tmpBuffer;
        bool useProgrammerFw;

        public I2CReadCommand(byte[] buffer, int offset, int count, bool useProgrammerFw)
        {
            this.buffer = buffer;
            this.offset = offset;
            this.count = count;
            this.useProgrammerFw = useProgrammerFw;
        }

        public override void PrepareCommand(FtdiI2C i2cImpl, FtdiI2C.I2CTransaction transaction)
        {
            if (this.useProgrammerFw)
            {
                // One extra byte holds the firmware's leading status byte, so count 4 gives a
                // 5-byte buffer.
                this.tmpBuffer = new byte[this.count + 1];

                // count is sent as a single byte, so only its low eight bits reach the firmware.
                i2cImpl.Write(108, new byte[]
                                                       {
                                                           216,
                                                           (byte)this.count
                                                       }, 0, 2, true, transaction);

                // The wait grows with the reply length at 100 µs per received byte, so count 4
                // gives 500 µs.
                i2cImpl.SleepMicroseconds((this.count + 1) * 100, transaction);

                i2cImpl.Read(108, tmpBuffer, 0, tmpBuffer.Length, transaction);
            }
            else
            {
                i2cImpl.Read(108, buffer, offset, count, transaction);
            }
        }

        public override void HandleResponse()
        {
            if (this.useProgrammerFw)
            {
                // A nonzero leading byte means the firmware reported failure, and nothing is
                // copied into the caller's buffer.
                if (this.tmpBuffer[0] != 0)
                {
                    throw new Exception("Programmer failed to execute 'I2C Read' Command.");
                }

                Buffer.BlockCopy(this.tmpBuffer, 1, this.buffer, this.offset, this.count);
            }
        }                     
    }
}
