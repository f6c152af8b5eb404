/*
 * Writes count bytes from the caller's buffer, either as one direct Write or wrapped for the
 * programmer firmware. The firmware path prefixes byte 215, waits, then reads back one status byte
 * that HandleResponse checks. The direct path has no reply, so HandleResponse has nothing to
 * check.
 */
using System;
using UsbRfKitLib.I2C;

namespace UsbRfKitLib.Commands
{
    class I2CWriteCommand : Command
    {
        byte[] buffer;
        int offset;
        int count;
        byte[] readBuffer;
        bool useProgrammerFw;

        public I2CWriteCommand(byte[] buffer, int offset, int count, bool useProgrammerFw)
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
                this.readBuffer = new byte[1];

                // Byte 0 is the 215 prefix and the payload follows it, so count 3 yields a 4-byte
                // frame.
                byte[] txBuffer = new byte[this.count + 1];
                txBuffer[0] = 215;
                Buffer.BlockCopy(this.buffer, this.offset, txBuffer, 1, this.count);

                i2cImpl.Write(108, txBuffer, 0, txBuffer.Length, true, transaction);

                // The wait is 200 µs per frame byte, so count 3 gives 800 µs before the status
                // read.
                i2cImpl.SleepMicroseconds((this.count + 1) * 200, transaction);

                i2cImpl.Read(108, this.readBuffer, 0, 1, transaction);
            }
            else
            {
                i2cImpl.Write(108, this.buffer, this.offset, this.count, true, transaction);
            }
        }

        public override void HandleResponse()
        {
            // readBuffer is only allocated by a firmware-mode PrepareCommand, so the
            // useProgrammerFw test must short-circuit first.
            if (this.useProgrammerFw && this.readBuffer[0] != 0)
            {
                throw new Exception("Programmer failed to execute 'I2C Write' Command.");
            }
        }  
    }
}
