/*
 * Sends request byte 24 followed by a 16-bit address, high byte first, and reads no reply. Only
 * the low 16 bits of address are sent. The firmware path prefixes 215 and adds a 600 µs wait,
 * while the direct path writes the three bytes alone. HandleResponse has nothing to do.
 */
using UsbRfKitLib.I2C;

namespace UsbRfKitLib.Commands
{
    class RunUntilBreakpointCommand : Command
    {
        readonly int address;
        readonly bool useProgrammerFw;

        public RunUntilBreakpointCommand(int address, bool useProgrammerFw)
        {
            this.address = address;
            this.useProgrammerFw = useProgrammerFw;
        }

        public override void PrepareCommand(FtdiI2C i2cImpl, FtdiI2C.I2CTransaction transaction)
        {
            if (this.useProgrammerFw)
            {
                // For example, address 0x1234 is sent as 215, 24, 0x12, 0x34, while 0x12345 loses
                // its top bits and is sent as 0x23, 0x45.
                i2cImpl.Write(108, new byte[]
                                                       {
                                                           215,
                                                           24,
                                                           (byte)((address >> 8) & 255),
                                                           (byte)(address & 255)
                                                       }, 0, 4, true, transaction);

                // Send 600us delay after writing an I2C data block
                i2cImpl.SleepMicroseconds(600, transaction);
            }
            else
            {
                // This is the same three-byte body as the firmware frame, without the 215 prefix
                // or the wait.
                i2cImpl.Write(108, new byte[]
                                                       {
                                                           24,
                                                           (byte)((address >> 8) & 255),
                                                           (byte)(address & 255)
                                                       }, 0, 3, true, transaction);
            }
        }

        public override void HandleResponse()
        {
        }
    }
}
