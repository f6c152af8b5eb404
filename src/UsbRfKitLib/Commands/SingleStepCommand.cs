/*
 * Sends the single request byte 18 and reads nothing back. The firmware path places it behind 215
 * and waits 200 µs in the same transaction, while the direct path sends the lone byte.
 * HandleResponse is empty.
 */
using UsbRfKitLib.I2C;

namespace UsbRfKitLib.Commands
{
    class SingleStepCommand : Command
    {
        bool useProgrammerFw;

        public SingleStepCommand(bool useProgrammerFw)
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
                                                           18
                                                       }, 0, 2, true, transaction);

                // The 200 µs wait runs inside the transaction before whatever it executes next.
                i2cImpl.SleepMicroseconds(200, transaction);
            }
            else
            {
                i2cImpl.Write(108, new byte[]
                                                       {
                                                           18
                                                       }, 0, 1, true, transaction);
            }
        }

        public override void HandleResponse()
        {
        }
    }
}
