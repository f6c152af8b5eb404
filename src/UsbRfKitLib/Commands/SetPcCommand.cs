/*
 * Sends request byte 12 followed by pc as two bytes, high byte first, and reads no reply. It has
 * the same shape as the breakpoint run frame. The firmware path adds the 215 prefix and a 600 µs
 * wait, while the direct path sends three bytes.
 */
using UsbRfKitLib.I2C;

namespace UsbRfKitLib.Commands
{
    class SetPcCommand : Command
    {
        readonly int pc;
        readonly bool useProgrammerFw;
        
        public SetPcCommand(int pc, bool useProgrammerFw)
        {
            this.pc = pc;
            this.useProgrammerFw = useProgrammerFw;
        }

        public override void PrepareCommand(FtdiI2C i2cImpl, FtdiI2C.I2CTransaction transaction)
        {
            if (this.useProgrammerFw)
            {
                // For example, pc 0x0A10 goes out as 215, 12, 0x0A, 0x10, and any bits above the
                // low 16 are dropped.
                i2cImpl.Write(108, new byte[]
                                                       {
                                                           215,
                                                           12,
                                                           (byte)((pc >> 8) & 255),
                                                           (byte)(pc & 255)
                                                       }, 0, 4, true, transaction);
                i2cImpl.SleepMicroseconds(600, transaction);
            }
            else
            {
                // The direct frame is the same three-byte body, with no prefix and no wait.
                i2cImpl.Write(108, new byte[]
                                                       {
                                                           12,
                                                           (byte)((pc >> 8) & 255),
                                                           (byte)(pc & 255)
                                                       }, 0, 3, true, transaction);
            }
        }

        public override void HandleResponse()
        {
            //nothing to do
        }
    }
}
