/*
 * Sends the single request byte 21 and reads no reply, so there is nothing to decode. In firmware
 * mode the byte goes behind the 215 prefix and is followed by a 400 µs wait inside the same
 * transaction. Direct mode sends the bare byte with no wait.
 */
using UsbRfKitLib.I2C;

namespace UsbRfKitLib.Commands
{
    class RunInterruptibleCommand : Command
    {
        bool useProgrammerFw;

        public RunInterruptibleCommand(bool useProgrammerFw)
        {
            this.useProgrammerFw = useProgrammerFw;
        }

        public override void PrepareCommand(FtdiI2C i2cImpl, FtdiI2C.I2CTransaction transaction)
        {
            if (this.useProgrammerFw)
            {
                i2cImpl.Write(108, new byte[]
                                                       {
                                                           215,
                                                           21
                                                       }, 0, 2, true, transaction);

                // The wait is the only step after the write, and no status is read back.
                i2cImpl.SleepMicroseconds(400, transaction);
            }
            else
            {
                i2cImpl.Write(108, new byte[]
                                                       {
                                                           21
                                                       }, 0, 1, true, transaction);
            }
        }

        public override void HandleResponse()
        {
            //nothing to do
        }
    }
}
