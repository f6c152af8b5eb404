using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.IO;

using UsbRfKitLib.I2C;
using UsbRfKitLib.Commands;

namespace UsbRfKitLib
{
    /// <summary>
    /// Provides debug and programming capabilities for the MCU of the PMA5110 demonstration board, 
    /// as well as access to the I2C interface of the device.
    /// <remarks>
    /// <para>
    /// This class allows debugging and development of firmware on a Winbond W79E845 8 bit 
    /// microcontroller, as well as resetting the chip, obtaining information about registers, and single-stepping. 
    /// It is also possible to program the flash of the device, and to control various pins of a secondary and tertiary FTDI chip. 
    /// The latter functionality can be seen as a FTDI breakout board and exposes this functionality mostly for educational purposes.
    /// There is also a virtual PMA programmer firmware available for the device. This allows the use of programming interface 
    /// while running, without resetting the device. By default, the class does not use this firmware, because it causes 
    /// the device to not be accessible when the device is not responsive. 
    /// </para>
    /// <para>Hardware-coupling is done using the FTDI FT2232 chip on the device (400 kHz I2C). </para>
    /// </remarks>
    /// <remarks>
    /// This class controls a number of special pins of the FT2232 chip on the demonstration board. 
    /// These control debug and reset operations for the W79E845 microcontroller, as well as giving 
    /// some functionality for controlling additional pins. These signals need to be routed to 
    /// the appropriate test pads on the PCB. The following table describes the functionality and context of each signal:
    /// <table border="1" cellpadding="5">
    /// <tr><th>Name</th><th>Group</th><th>Description of Context</th><th>Information about pins and pads</th></tr>
    /// <tr>
    ///   <td>DEBUG_ONLY</td><td>MCU I/O</td>
    ///   <td>Microcontroller is reset into a state which allows the microcontroller to be debugged over I2C. 
    ///       The FT2232 chip remains in normal I2C master mode.</td>
    ///   <td>Connect with XRESET pin of MCU.<br/>Tie together with PROG_XRESET_DEBUG pin of test-pad CN006.</td>
    /// </tr>
    /// <tr>
    ///   <td>PROGRAM_ONLY</td><td>MCU I/O</td>
    ///   <td>Microcontroller is reset into a state which allows the FT2232 chip to enter an I2C slave mode "programmer 
    ///       device." This mode is like normal I2C, except the address is overridden (an address byte is not sent over I2C 
    ///       from master to slave). It is an open-ended transaction with regard to number of bytes to be read/written; 
    ///       the FT2232 chip will not drive the I2C clock line. FTDI software will drive the I2C clock line "as if" the 
    ///       FT2232 chip was driving the line. In addition, a single bit of control is given which is used to make the 
    ///       state machine "rewind," or return to an initial state, in preparation for the next transaction. This bit 
    ///       also serves to provide a known starting point if the sequence gets out of sync.</td>
    ///   <td>Connect with XRESET pin of MCU.<br/>Tie together with PROG_XRESET_PROG pin of test-pad CN016.</td>
    /// </tr>
    /// <tr>
    ///   <td>RESETN</td><td>MCU I/O</td>
    ///   <td>Forces a hardware reset of the MCU. This essentially clears its internal register state, just like power 
    ///       up, while the I2C state machine of the MCU remains the same. This pin, combined with the DEBUG_ONLY and 
    ///       PROGRAM_ONLY pins described above, provides all of the control necessary to put the MCU into a debug, normal, or 
    ///       programming mode. </td>
    ///   <td>Connect with XRESET pin of MCU.<br/>Tie together with pad pin 4 of test-pad CN004.</td>
    /// </tr>
    /// <tr>
    ///   <td>SCL, SDA</td><td>I2C</td>
    ///   <td>Used to communicate with slaves on the I2C bus, as a master. This is standard I2C implementation, while the 
    ///       FTDI software is able to "emulate" clock-stretching, since it is not able to stretch the clock line automatically. </td>
    ///   <td>FT2232 I2C is connected to the PMA5110 I2C by several http://beanbags and optional 2.7 kohm pull-ups.<br/>
    ///       The SCL and SDA are connected also to the board connector (X504) so it can be connected to a		
    ///       Debug Board.</td>
    /// </tr>
    /// <tr>
    ///   <td>POWER_ON</td><td>Port B</td>
    ///   <td>A software-controlled power switch. This switch is under the control of the programmer, the 
    ///       microcontroller cannot change the state of this pin. When driven LOW, there is power sent to the 
    ///       microcontroller, when driven HIGH, there is power sent to the microcontroller, AVDD, and other 
    ///       peripherals. </td>
    ///   <td>This power switch is connected to the VBAT and AVBAT supply of the board, which are fed to the following 
    ///       modules: MCU, PMA, LED_DRIVER, EEPROM, VCORE regulator, VDD&amp;VMID regulator.</td>
    /// </tr>
    /// <tr>
    ///   <td>LED_GREEN</td><td>Port B</td>
    ///   <td>Connected to an LED with a series resistor to control the anode voltage. It is not tied to the microcontroller. </td>
    ///   <td>This LED is called D501 and is a tri-color package, of which the green part is open with pin 3 to 
    ///       enable monitoring of the presence of the circuit when testing on pads.<br/>The LED is connected to 
    ///       the driving circuit of pin1 (red LED) and pin2 (blue LED), which should be closed with a 0R resistor.</td>
    /// </tr>
    /// <tr>
    ///   <td>LIPO</td><td>Port B</td>
    ///   <td>Controls a signal path, mapped to a MOSFET for power. When HIGH, use USB power, when LOW, use ACCU power. </td>
    ///   <td>VBAT and USB power from USB can be switched on or off by connecting pins 1-2 of jumper X301, connecting 
    ///       the TCR2EF33 regulator (U311) input voltage.</td>
    /// </tr>
    /// <tr>
    ///   <td>RESERVED</td><td>Port B</td>
    ///   <td>Unused pin. </td>
    ///   <td> Unused pin, not connected</td>
    /// </tr>
    /// </table>
    /// </remarks>
    public class MasterBoard : IDisposable
    {
        // Pin definition of FTDI chip

        private const int SCL = 0;

        private const int SDA = 1;

        private const int XRESET = 4;

        private const int POWER_ON = 6;

        private const int LED = 7;

        private const int LIPO = 8;

        private Ft2232Device ft2232Device;

        private bool isPortAOpen;

        private bool isPortBOpen;

        private bool disposed;

        private FtdiI2C i2cImpl;

        private OperationMode operationMode;

        private bool useProgrammerFw;

        /// <summary>
        /// The mode starts as Normal without touching the device, and from then on it mirrors only
        /// the last Reset made through this instance.
        /// </summary>
        internal MasterBoard(Ft2232Device ft2232Device)
        {
            this.ft2232Device = ft2232Device;
            this.operationMode = OperationMode.Normal;
            useProgrammerFw = false;
        }

        #region Device information

        public long Flags
        {
            get { return ft2232Device.Flags; }
        }

        public D2xxType BoardType
        {
            get { return ft2232Device.Type; }
        }

        public int VendorId
        {
            get { return ft2232Device.VendorId; }
        }

        public int ProductId
        {
            get { return ft2232Device.ProductId; }
        }

        public string SerialNumber
        {
            get { return ft2232Device.SerialNumber; }
        }

        public string Description
        {
            get { return ft2232Device.Description; }
        }

        public long LocationIdPortA
        {
            get { return ft2232Device.LocationIdPortA; }
        }

        public long LocationIdPortB
        {
            get { return ft2232Device.LocationIdPortB; }
        }

        public IntPtr HandlePortA
        {
            get
            {
                // IntPtr.Zero when port A is closed. A handle taken earlier is no longer valid
                // after ClosePortA.
                if (isPortAOpen)
                {
                    return i2cImpl.Handle;
                }
                return IntPtr.Zero;
            }
        }

        public IntPtr HandlePortB
        {
            get
            {
                if (isPortBOpen)
                {
                    return IntPtr.Zero;
                }
                return IntPtr.Zero;
            }
        }

        public UsbRfKitExtendedInfo GetExtendedInfo()
        {
            if (!isPortAOpen)
            {
                throw new InvalidOperationException("Port is not open.");
            }

            // The user EEPROM record is exactly 24 bytes, and a short read is treated as a failure
            // rather than parsed.
            byte[] buffer = new byte[24];
            int bytesRead;
            FTD2XXNative.FT_STATUS status = FTD2XXNative.FT_EE_UARead(this.HandlePortA, buffer, buffer.Length, out bytesRead);
            if (status != FTD2XXNative.FT_STATUS.FT_OK)
            {
                throw new Exception("Failed to read User EEPROM.");
            }
            if(bytesRead != buffer.Length)
            {
                throw new Exception("Failed to read User EEPROM.");
            }

            // First 32 bits of the tag must be CafeBabe
            if(BitConverter.ToUInt32(buffer, 0) != 0xCAFEBABE)
            {
                // A missing tag means the EEPROM holds no extended info, so callers get null
                // instead of an exception.
                return null;
            }

            // Layout, in host byte order as BitConverter reads it (low byte first on x86): bytes
            // 0-3 tag, 4-11 DateTime ticks, 12 and 13 major and minor revision, 14-15 manufacturer
            // revision, 16-17 ASIC revision, 18-23 UID.
            UsbRfKitExtendedInfo info = new UsbRfKitExtendedInfo();
            // new DateTime throws ArgumentOutOfRangeException if the stored ticks are negative or
            // beyond DateTime.MaxValue.
            info.ProductionDate = new DateTime(BitConverter.ToInt64(buffer, 4));
            info.BoardRevision = new Version(buffer[12], buffer[13]);
            info.ManufacturerRevisionNumber = BitConverter.ToUInt16(buffer, 14);
            info.AsicRevisionNumber = BitConverter.ToUInt16(buffer, 16);
            // Six bytes are assembled low byte first into a 48-bit value. Bytes 01 02 00 00 00 00
            // give 0x0201 = 513. The top two bytes of the long stay zero, so the result is never
            // negative.
            info.PmaUid = (long)buffer[18] + ((long)buffer[19] << 8) + ((long)buffer[20] << 16) + ((long)buffer[21] << 24) + ((long)buffer[22] << 32) + ((long)buffer[23] << 40);
            return info;
        }

        public void OpenPortA()
        {
            // Does nothing when already open, so the handle is never opened twice.
            if (!isPortAOpen)
            {
                IntPtr ftHandle;
                // Channel A of the dual-port chip is opened by the board serial number with "A"
                // appended.
                FTD2XXNative.FT_STATUS status = FTD2XXNative.FT_OpenEx(this.SerialNumber + "A", FTD2XXNative.FT_OpenExFlags.FT_OPEN_BY_SERIAL_NUMBER, out ftHandle);
                if(status != FTD2XXNative.FT_STATUS.FT_OK)
                {
                    string message = string.Format("Unable to open port A; return code: {0}.", status);
                    throw new ApplicationException(message);
                }

                i2cImpl = new FtdiI2C(ftHandle);

                try
                {
                    // Bits set in PortDirection are outputs, so 0x1D0 makes bits 4, 6, 7 and 8
                    // outputs. This is the direction Reset restores, and 0x1D3 is the value Reset
                    // leaves, so keep these in step with Reset.
                    i2cImpl.PortDirection = 0x1d0;
                    i2cImpl.PortValue = 0x1d3;
                    i2cImpl.TransmitValue = 0x153;
                }
                catch
                {
                    // The handle is closed again, so a retry does not open a second one.
                    ((IDisposable)i2cImpl).Dispose();
                    i2cImpl = null;
                    throw;
                }
                
                // Set only after the open and the pin setup succeed, so a failed FT_OpenEx leaves
                // the port marked closed.
                isPortAOpen = true;
            }
        }

        public void ClosePortA()
        {
            // Disposes the I2C wrapper and clears it. This also makes HandlePortA return
            // IntPtr.Zero and I2cClockFrequency return -1.
            if (isPortAOpen)
            {
                ((IDisposable)i2cImpl).Dispose();
                i2cImpl = null;
                isPortAOpen = false;
            }
        }

        public bool IsPortAOpen
        {
            get { return isPortAOpen; }
        }

        public void OpenPortB()
        {
            if (!isPortBOpen)
            {
                isPortBOpen = true;
            }
        }

        public void ClosePortB()
        {
            if (isPortBOpen)
            {
                isPortBOpen = false;
            }
        }

        public bool IsPortBOpen
        {
            get { return isPortBOpen; }
        }

        #endregion

        #region IDisposable Members

        /// <summary>
        /// Explicit implementation, so callers dispose through IDisposable or a using block.
        /// </summary>
        void IDisposable.Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Both closes do nothing when the port is already closed, so repeated calls are harmless.
        /// After this, every call that checks the port throws ObjectDisposedException.
        /// </summary>
        private void Dispose(bool disposing)
        {
            ClosePortA();
            ClosePortB();
            this.disposed = true;
        }

        ~MasterBoard()
        {
            Dispose(false); // destructor call = nondeterministic finalization, “may fail” to close the handles
        }

        /// <summary>
        /// Disposal is checked first, so a disposed instance always reports ObjectDisposedException
        /// rather than a closed port.
        /// </summary>
        private void CheckPortAOpen()
        {
            if(disposed) { throw new ObjectDisposedException(GetType().Name); }
            
            if(!isPortAOpen) { throw new InvalidOperationException("Open port A first."); }
        }

        private void CheckPortBOpen()
        {
            if (disposed) { throw new ObjectDisposedException(GetType().Name); }

            if (!isPortBOpen) { throw new InvalidOperationException("Open port B first."); }
        }

        #endregion

        #region Operation mode related members

        /// <summary>
        /// Cached value set by Reset, not queried from the MCU.
        /// </summary>
        public OperationMode OperationMode
        {
            get { return operationMode; }
        }

        /// <summary>
        /// Reset the device in the specified operation mode.
        /// <para>If <see cref="MasterBoard.UseProgrammerFw"/> is set to true, the reset is requested from the programmer firmware.</para>
        /// <para>Automatically checks if port A was opened and throws if not.</para>
        /// </summary>
        /// <param name="mode"></param>
        public void Reset(OperationMode mode)
        {
            // Rejects undefined values before the port is touched, because the bit arithmetic
            // below would accept any integer.
            if(!Enum.IsDefined(typeof(OperationMode), mode))
            {
                throw new InvalidEnumArgumentException("mode", (int)mode, typeof(OperationMode));
            }

            CheckPortAOpen();

            if(useProgrammerFw)
            {
                // Sends command 0xD5 followed by the mode as one byte, then waits 50 ms. The write
                // is built with the programmer flag false even though this branch runs only when
                // UseProgrammerFw is set.
                Execute(new I2CWriteCommand(new byte[]{0xD5, (byte)mode}, 0, 2, false), null);
                System.Threading.Thread.Sleep(50);
            }
            else
            {
                // The two low bits of the mode set the levels written to port bits 0x01 and 0x02:
                // bit 0 goes to 0x01 and bit 1 goes to 0x02. Higher bits are ignored on this path,
                // while the firmware path above sends the whole value as a byte. For a mode whose
                // value is 1, the first write is 0x141 and the second is 0x151.
                int statusDebug = ((int)mode) & 0x1;
                int statusProg = (((int)mode) >> 1) & 0x1;

                // Direction OUT for debug_only, prog_only and RESETN
                i2cImpl.PortDirection = 0x01 | 0x02 | 0x10 | 0x40 | 0x80 | 0x100;

                // Send reset value
                i2cImpl.PortValue = statusDebug | (statusProg << 1) | 0x40 | 0x100;

                // Bit 0x10 stays low for 40 ms while the mode lines already hold their levels, so
                // they are settled before it rises. Merging the two writes or dropping this wait
                // loses that ordering.
                System.Threading.Thread.Sleep(40);

                // Send reset value + RESETN
                i2cImpl.PortValue = statusDebug | (statusProg << 1) | (1 << XRESET) | 0x40 | 0x100;

                // Gives the MCU 10 ms after bit 0x10 rises before the mode lines are released.
                System.Threading.Thread.Sleep(10);

                // Set port configuration to normal mode
                i2cImpl.PortValue = 0x01 | 0x02 | 0x10 | 0x40 | 0x80 | 0x100;
                // This value and direction are the same pair OpenPortA sets (0x1D3 and 0x1D0).
                // After every Reset the port is back in its opened state, with bits 0x01 and 0x02
                // no longer outputs. Change these together with OpenPortA.
                i2cImpl.PortDirection = 0x100 | 0x80 | 0x40 | 0x10; 
            }
            
            // Recorded only after every step above completes, so a throw leaves the previous mode
            // in place. The value is never read back from the chip, so a reset made by other means
            // is not reflected here.
            operationMode = mode;
        }

        public int I2cClockFrequency
        {
            get
            {
                // -1 signals that port A is not open; the setter throws in that case instead.
                if (i2cImpl != null)
                {
                    return i2cImpl.ClockFrequency;
                }
                return -1;
            }
            set
            {
                CheckPortAOpen();
                i2cImpl.ClockFrequency = value;
            }
        }

        /// <summary>
        /// The transaction is bound to the current I2C wrapper, and its queued commands run only
        /// when its Execute is called.
        /// </summary>
        public Transaction CreateTransaction()
        {
            CheckPortAOpen();
            return new Transaction(i2cImpl);
        }

        /// <summary>
        /// Without a transaction, the command runs at once in its own I2C transaction and its
        /// ReturnValue is returned. With a transaction, it is only queued and null comes back, so
        /// every caller that casts the result passes null. PrepareCommand, Execute and
        /// HandleResponse must run in this order, because the response can be handled only after
        /// the bus traffic completes.
        /// </summary>
        internal object Execute(Command cmd, Transaction transaction)
        {
            if(transaction == null)
            {
                FtdiI2C.I2CTransaction t = new FtdiI2C.I2CTransaction(i2cImpl);
                cmd.PrepareCommand(i2cImpl, t);
                t.Execute();
                cmd.HandleResponse();
                return cmd.ReturnValue;
            }
            else
            {
                transaction.Enqueue(cmd);
                return null;
            }
        }

        /// <summary>
        /// Sets the specified registers at debug time.
        /// </summary>
        /// <param name="regs"></param>
        public void WriteRegisters(Registers8051 regs)
        {
            // The bank for R0-R7 comes from the PSW being written, not from the chip's current
            // PSW. For example, PSW 0x18 gives bank 3, so the eight bytes go to IDATA 24-31.
            int psw4and3 = (regs.programStatusWord >> 3) & 0x3; // Extract PSW bit 4 and 3
            
            CheckOperationMode(OperationMode.Debug, "WriteRegisters");
            CheckPortAOpen();

            Transaction t = CreateTransaction();

            SetPc(regs.programCounter, t);
            SetSfr(0xD0, regs.programStatusWord, t);
            SetSfr(0xE0, regs.accumulator, t);
            SetSfr(0xF0, regs.registerB, t);
            SetSfr(0x81, regs.stackPointer, t);
            // DPTR is split into two bytes: 0x1234 writes 0x34 to 0x82 and 0x12 to 0x83.
            SetSfr(0x82, regs.dataPointer & 0xff, t);
            SetSfr(0x83, (regs.dataPointer >> 8) & 0xff, t);
            // regs.registers must hold at least 8 bytes. Every write above is only queued, and all
            // of them run together at Execute.
            SetIdataBlock(psw4and3 * 8, regs.registers, 0, 8, t);

            t.Execute();
        }

        /// <summary>
        /// Read out the program counter, registers R0 to R7, the data pointer, stack pointer, accumulator, all flags,
        /// and most of the MCU. <b>Is only available while debugging the microcontroller.</b>
        /// </summary>
        /// <returns>An instance of the <see cref="Registers8051"/> struct, containing the Register values.</returns>
        public Registers8051 ReadRegisters()
        {
            CheckOperationMode(OperationMode.Debug, "ReadRegisters");
            CheckPortAOpen();

            Transaction t = CreateTransaction();

            ReadPc(t);              // ReadRegisters[0]
            ReadSfr(0xD0, t);       // ReadRegisters[1]
            ReadSfr(0xE0, t);       // ReadRegisters[2]
            ReadSfr(0xF0, t);       // ReadRegisters[3]
            ReadSfr(0x81, t);       // ReadRegisters[4]
            ReadSfr(0x82, t);       // ReadRegisters[5]
            ReadSfr(0x83, t);       // ReadRegisters[6]

            // Results arrive in enqueue order, which the index comments track. Reordering the
            // reads above means renumbering the indexes below.
            IList retvals = t.Execute();

            Registers8051 regs = new Registers8051();

            // Each read command must return a boxed int for these casts to succeed.
            regs.programCounter = (int)retvals[0];
            regs.programStatusWord = (int)retvals[1];
            regs.accumulator = (int)retvals[2];
            regs.registerB = (int)retvals[3];
            regs.stackPointer = (int)retvals[4];
            // Index 6 is the high byte: values 0x12 and 0x34 give 0x1234.
            regs.dataPointer = ((int)retvals[6] << 8) + (int)retvals[5];

            int psw4and3 = (regs.programStatusWord >> 3) & 0x3; // Extract PSW bit 4 and 3
            // R0-R7 are read in a second, separate transaction because their IDATA address depends
            // on the PSW returned by the first. The two bits give 0 to 3, so exactly one case
            // matches, reading IDATA bank*8 to bank*8+7.
            switch (psw4and3)
            {
                case 0:
                    regs.registers = ReadIdataBlock(0 * 8, 8);
                    break;
                case 1:
                    regs.registers = ReadIdataBlock(1 * 8, 8);
                    break;
                case 2:
                    regs.registers = ReadIdataBlock(2 * 8, 8);
                    break;
                case 3:
                    regs.registers = ReadIdataBlock(3 * 8, 8);
                    break;
            }

            return regs;
        }

        /// <summary>
        /// Programs the PMA flash. Ensure the file contains PMA code intended to be run starting at 0x4000 and it does not contain data above 0x7fff.
        /// </summary>
        /// <param name="hexFilePath">The path to the intel hex file.</param>
        public void ProgramPma(string hexFilePath)
        {
            // The argument, port and mode checks sit outside the try, so their exceptions reach
            // the caller unwrapped. Hex parsing and programming errors come back as
            // ApplicationException, with the cause as InnerException.
            if (hexFilePath == null) { throw new ArgumentNullException("hexFilePath"); }
            CheckPortAOpen();
            CheckOperationMode(OperationMode.Program, "ProgramPma");

            try
            {
                ProgramPmaCore(new IntelHexFile(hexFilePath));
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed to program PMA5110.", ex);
            }
        }

        /// <summary>
        /// Programs the PMA flash. Ensure the file contains PMA code intended to be run starting at 0x4000 and it does not contain data above 0x7fff.
        /// </summary>
        /// <param name="hexFileContent">The array containing the hex file contents.</param>
        public void ProgramPma(byte[] hexFileContent)
        {
            // Same checks and the same wrapping as the path overload.
            if (hexFileContent == null) { throw new ArgumentNullException("hexFileContent"); }
            CheckPortAOpen();
            CheckOperationMode(OperationMode.Program, "ProgramPma");

            try
            {
                ProgramPmaCore(new IntelHexFile(hexFileContent));
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed to program PMA5110.", ex);
            }
        }

        /// <summary>
        /// Programs the PMA flash. Ensure the file contains PMA code intended to be run starting at 0x4000 and it does not contain data above 0x7fff.
        /// </summary>
        /// <param name="hexFileStream">A stream on top of the hex file.</param>
        public void ProgramPma(Stream hexFileStream)
        {
            // Same checks and the same wrapping as the path overload.
            if (hexFileStream == null) { throw new ArgumentNullException("hexFileStream"); }
            CheckPortAOpen();
            CheckOperationMode(OperationMode.Program, "ProgramPma");

            try
            {
                ProgramPmaCore(new IntelHexFile(hexFileStream));
            }
            catch (Exception ex)
            {
                throw new ApplicationException("Failed to program PMA5110.", ex);
            }
        }

        /// <summary>
        /// Erase, status check, erase check, write and read-back each must pass before the next
        /// runs. The first failure throws, leaving the flash erased or only partly written.
        /// </summary>
        private void ProgramPmaCore(IntelHexFile hexFile)
        {
            byte[] buffer = hexFile.GetProgramData();

            // Only the part of the image from 0x4000 upward is programmed, and data below 0x4000
            // is ignored. An image of 0x5000 bytes writes 0x1000 bytes to 0x4000-0x4FFF. An image
            // shorter than 0x4000 gives length 0, so both halves are still erased but nothing is
            // written or verified.
            int programLength = buffer.Length >= 0x4000 ? buffer.Length - 0x4000 : 0;

            EraseSectors(0x3);  // Erase both sectors, for extra flash life.
            // A nonzero error count right after the erase aborts before any byte is written.
            Status status = ReadStatus();
            if (status.ErrorCount > 0)
            {
                throw new ApplicationException("ReadStatus failed.");
            }

            // 0 means every byte in both halves reads as erased; any other value is the count of
            // bytes that do not.
            if (CheckErased(0x3) != 0)
            {
                throw new ApplicationException("CheckErased failed.");
            }

            FlashBlockWrite(0x4000, buffer, 0x4000, programLength); // Program upper sectors only. Lower sectors can be used for scratchpad in the future.
            // Reads back exactly the written range, and only that range is compared.
            byte[] checkBuffer = FlashBlockRead(0x4000, programLength);

            for(int i = 0; i < programLength; i++)
            {
                if(buffer[0x4000 + i] != checkBuffer[i])
                {
                    throw new ApplicationException("Verify flash failed.");
                }
            }
        }

        /// <summary>
        /// Performs a single instruction.
        /// Single-step cycles the MCU through exactly one full CPU clock cycle. This can be used to step through code one instruction at a time.
        /// Note that if the instruction is a LCALL or ACALL, this executes one CPU clock cycle only, and does not return until the function is entered.
        /// </summary>
        public void SingleStep()
        {
            CheckOperationMode(OperationMode.Debug, "SingleStep");
            CheckPortAOpen();
            Execute(new SingleStepCommand(useProgrammerFw), null);
        }

        /// <summary>
        /// Performs a single instruction.
        /// Single-step cycles the MCU through exactly one full CPU clock cycle. This can be used to step through code one instruction at a time.
        /// Note that if the instruction is a LCALL or ACALL, this executes one CPU clock cycle only, and does not return until the function is entered.
        /// </summary>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void SingleStep(Transaction transaction)
        {
            CheckOperationMode(OperationMode.Debug, "SingleStep");
            CheckPortAOpen();
            Execute(new SingleStepCommand(useProgrammerFw), transaction);
        }

        /// <summary>
        /// Returns the Program Counter of the MCU.
        /// 
        /// <para>Throws an <see cref="System.InvalidOperationException"/> if called while operation mode is not set to 'Debug'.</para>
        /// <para>Automatically checks if port A is opened if not an <see cref="System.InvalidOperationException"/> is thrown.</para>
        /// </summary>
        /// <returns>The program counter.</returns>
        public int ReadPc()
        {
            CheckOperationMode(OperationMode.Debug, "ReadPc");
            CheckPortAOpen();
            // The cast relies on the no-transaction path of Execute, which returns the command's
            // boxed int.
            return (int)Execute(new ReadPcCommand(useProgrammerFw), null);
        }

        /// <summary>
        /// Returns the Program Counter of the MCU.
        /// 
        /// <para>Throws an <see cref="System.InvalidOperationException"/> if called while operation mode is not set to 'Debug'.</para>
        /// <para>Automatically checks if port A is opened if not an <see cref="System.InvalidOperationException"/> is thrown.</para>
        /// </summary>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void ReadPc(Transaction transaction)
        {
            CheckOperationMode(OperationMode.Debug, "ReadPc");
            CheckPortAOpen();
            Execute(new ReadPcCommand(useProgrammerFw), transaction);
        }

        /// <summary>
        /// Sets the Program Counter of the MCU.
        /// </summary>
        /// <param name="pc">The two byte PC address.</param>
        public void SetPc(int pc)
        {
            CheckOperationMode(OperationMode.Debug, "SetPc");
            CheckPortAOpen();
            Execute(new SetPcCommand(pc, useProgrammerFw), null);
        }

        /// <summary>
        /// Sets the Program Counter of the MCU.
        /// </summary>
        /// <param name="pc">The two byte PC address.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void SetPc(int pc, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Debug, "SetPc");
            CheckPortAOpen();
            Execute(new SetPcCommand(pc, useProgrammerFw), transaction);
        }

        /// <summary>
        /// Runs the MCU from the current PC.
        /// Once some breakpoints are set, run will start the MCU and also stop the MCU when it reaches one of the breakpoints.
        /// </summary>
        public void RunInterruptible()
        {
            CheckOperationMode(OperationMode.Debug, "RunInterruptible");
            CheckPortAOpen();
            Execute(new RunInterruptibleCommand(useProgrammerFw), null);
        }

        /// <summary>
        /// Runs the MCU from the current PC.
        /// Once some breakpoints are set, run will start the MCU and also stop the MCU when it reaches one of the breakpoints.
        /// </summary>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void RunInterruptible(Transaction transaction)
        {
            CheckOperationMode(OperationMode.Debug, "RunInterruptible");
            CheckPortAOpen();
            Execute(new RunInterruptibleCommand(useProgrammerFw), transaction);
        }

        /// <summary>
        /// Executes instructions on the MCU until the breakpoint is reached.
        /// If the breakpoint is not reachable, used RunInterruptible and the executaion can be stopped,
        /// using this function the execution is stopped only by the breakpoint.
        /// </summary>
        /// <param name="address">The two byte address at which a break should be triggered.</param>
        public void RunUntilBreakpoint(int address)
        {
            CheckOperationMode(OperationMode.Debug, "RunUntilBreakpoint");
            CheckPortAOpen();
            Execute(new RunUntilBreakpointCommand(address, useProgrammerFw), null);
        }

        /// <summary>
        /// Executes instructions on the MCU until the breakpoint is reached.
        /// If the breakpoint is not reachable, used RunInterruptible and the executaion can be stopped,
        /// using this function the execution is stopped only by the breakpoint.
        /// </summary>
        /// <param name="address">The two byte address at which a break should be triggered.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void RunUntilBreakpoint(int address, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Debug, "RunUntilBreakpoint");
            CheckPortAOpen();
            Execute(new RunUntilBreakpointCommand(address, useProgrammerFw), transaction);
        }

        /// <summary>
        /// Read a byte from an address in the MCU special function register area (SFR).
        /// </summary>
        /// <param name="address">The 8 bit SFR address to read.</param>
        /// <returns>The contents of the SFR</returns>
        public int ReadSfr(int address)
        {
            CheckOperationMode(OperationMode.Debug, "ReadSfr");
            CheckPortAOpen();
            return (int)Execute(new ReadDataCommand(DataType.Sfr, address, useProgrammerFw), null);
        }

        /// <summary>
        /// Read a byte from an address in the MCU special function register area (SFR).
        /// </summary>
        /// <param name="address">The 8 bit SFR address to read.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void ReadSfr(int address, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Debug, "ReadSfr");
            CheckPortAOpen();
            Execute(new ReadDataCommand(DataType.Sfr, address, useProgrammerFw), transaction);
        }

        /// <summary>
        /// Reads a byte array from an address in the MCU special function register area.
        /// </summary>
        /// <param name="address">The SFR address to start reading at.</param>
        /// <param name="count">The number of bytes to read.</param>
        /// <returns>The read bytes.</returns>
        public byte[] ReadSfrBlock(int address, int count)
        {
            CheckOperationMode(OperationMode.Debug, "ReadSfrBlock");
            CheckPortAOpen();
            return (byte[])Execute(new ReadDataBlockCommand(DataType.Sfr, address, count, useProgrammerFw), null);
        }

        /// <summary>
        /// Reads a byte array from an address in the MCU special function register area.
        /// </summary>
        /// <param name="address">The SFR address to start reading at.</param>
        /// <param name="count">The number of bytes to read.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void ReadSfrBlock(int address, int count, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Debug, "ReadSfrBlock");
            CheckPortAOpen();
            Execute(new ReadDataBlockCommand(DataType.Sfr, address, count, useProgrammerFw), transaction);
        }

        /// <summary>
        /// Write a byte to the MCU special function register area (SFR).
        /// </summary>
        /// <param name="address">The 8 bit SFR address.</param>
        /// <param name="data">The 8 bit data to write to the SFR.</param>
        public void SetSfr(int address, int data)
        {
            CheckOperationMode(OperationMode.Debug, "SetSfr");
            CheckPortAOpen();
            Execute(new SetDataCommand(DataType.Sfr, address, data, useProgrammerFw), null);
        }

        /// <summary>
        /// Write a byte to the MCU special function register area (SFR).
        /// </summary>
        /// <param name="address">The 8 bit SFR address.</param>
        /// <param name="data">The 8 bit data to write to the SFR.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void SetSfr(int address, int data, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Debug, "SetSfr");
            CheckPortAOpen();
            Execute(new SetDataCommand(DataType.Sfr, address, data, useProgrammerFw), transaction);
        }

        /// <summary>
        /// Writes a byte array to the MCU special function register area.
        /// </summary>
        /// <param name="address">The SFR address to start writing at.</param>
        /// <param name="buffer">The buffer to be written.</param>
        public void SetSfrBlock(int address, byte[] buffer)
        {
            SetSfrBlock(address, buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Writes a byte array to the MCU special function register area.
        /// </summary>
        /// <param name="address">The SFR address to start writing at.</param>
        /// <param name="buffer">The buffer containing data to be written.</param>
        /// <param name="offset">The zero based index in buffer at which to start writing to the SFR.</param>
        /// <param name="count">The number of bytes to write. Number of bytes should not exceed the maximum I2C write command length.</param>
        public void SetSfrBlock(int address, byte[] buffer, int offset, int count)
        {
            CheckOperationMode(OperationMode.Debug, "SetSfrBlock");
            CheckPortAOpen();
            Execute(new SetDataBlockCommand(DataType.Sfr, address, buffer, offset, count, useProgrammerFw), null);
        }

        /// <summary>
        /// Writes a byte array to the MCU special function register area.
        /// </summary>
        /// <param name="address">The SFR address to start writing at.</param>
        /// <param name="buffer">The buffer to be written.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void SetSfrBlock(int address, byte[] buffer, Transaction transaction)
        {
            SetSfrBlock(address, buffer, 0, buffer.Length, transaction);
        }

        /// <summary>
        /// Writes a byte array to the MCU special function register area.
        /// </summary>
        /// <param name="address">The SFR address to start writing at.</param>
        /// <param name="buffer">The buffer containing data to be written.</param>
        /// <param name="offset">The zero based index in buffer at which to start writing to the SFR.</param>
        /// <param name="count">The number of bytes to write. Number of bytes should not exceed the maximum I2C write command length.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void SetSfrBlock(int address, byte[] buffer, int offset, int count, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Debug, "SetSfrBlock");
            CheckPortAOpen();
            Execute(new SetDataBlockCommand(DataType.Sfr, address, buffer, offset, count, useProgrammerFw), transaction);
        }

        /// <summary>
        /// Read a byte from RAM data area (IDATA).
        /// </summary>
        /// <param name="address">The 8 bit IDATA address.</param>
        /// <returns>The contents of the IDATA.</returns>
        public int ReadIdata(int address)
        {
            CheckOperationMode(OperationMode.Debug, "ReadIdata");
            CheckPortAOpen();
            return (int)Execute(new ReadDataCommand(DataType.Idata, address, useProgrammerFw), null);
        }

        /// <summary>
        /// Read a byte from RAM data area (IDATA).
        /// </summary>
        /// <param name="address">The 8 bit IDATA address.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void ReadIdata(int address, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Debug, "ReadIdata");
            CheckPortAOpen();
            Execute(new ReadDataCommand(DataType.Idata, address, useProgrammerFw), transaction);
        }

        /// <summary>
        /// Read a byte array from RAM data area (IDATA).
        /// </summary>
        /// <param name="address">The 8 bit IDATA address.</param>
        /// <param name="count">The number of bytes to be read. Must be smaller than maximum I2C read command length.</param>
        /// <returns>The contents of the IDATA.</returns>
        public byte[] ReadIdataBlock(int address, int count)
        {
            CheckOperationMode(OperationMode.Debug, "ReadIdataBlock");
            CheckPortAOpen();
            return (byte[])Execute(new ReadDataBlockCommand(DataType.Idata, address, count, useProgrammerFw), null);
        }

        /// <summary>
        /// Read a byte array from RAM data area (IDATA).
        /// </summary>
        /// <param name="address">The 8 bit IDATA address.</param>
        /// <param name="count">The number of bytes to be read. Must be smaller than maximum I2C read command length.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void ReadIdataBlock(int address, int count, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Debug, "ReadIdataBlock");
            CheckPortAOpen();
            Execute(new ReadDataBlockCommand(DataType.Idata, address, count, useProgrammerFw), transaction);
        }

        /// <summary>
        /// Write a byte to RAM data area (IDATA).
        /// </summary>
        /// <param name="address">The 8 bit IDATA address.</param>
        /// <param name="data">The 8 bit data to write to the IDATA.</param>
        public void SetIdata(int address, int data)
        {
            CheckOperationMode(OperationMode.Debug, "SetIdata");
            CheckPortAOpen();
            Execute(new SetDataCommand(DataType.Idata, address, data, useProgrammerFw), null);
        }

        /// <summary>
        /// Write a byte to RAM data area (IDATA).
        /// </summary>
        /// <param name="address">The 8 bit IDATA address.</param>
        /// <param name="data">The 8 bit data to write to the IDATA.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void SetIdata(int address, int data, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Debug, "SetIdata");
            CheckPortAOpen();
            Execute(new SetDataCommand(DataType.Idata, address, data, useProgrammerFw), transaction);
        }

        /// <summary>
        /// Writes a byte array to the MCU RAM data area.
        /// </summary>
        /// <param name="address">The IDATA address to start writing at.</param>
        /// <param name="buffer">The buffer containing data to be written.</param>
        public void SetIdataBlock(int address, byte[] buffer)
        {
            SetIdataBlock(address, buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Writes a byte array to the MCU RAM data area.
        /// </summary>
        /// <param name="address">The IDATA address to start writing at.</param>
        /// <param name="buffer">The buffer containing data to be written.</param>
        public void SetIdataBlock(int address, byte[] buffer, int offset, int count)
        {
            CheckOperationMode(OperationMode.Debug, "SetIdataBlock");
            CheckPortAOpen();
            Execute(new SetDataBlockCommand(DataType.Idata, address, buffer, offset, count, useProgrammerFw), null);
        }

        /// <summary>
        /// Writes a byte array to the MCU RAM data area.
        /// </summary>
        /// <param name="address">The IDATA address to start writing at.</param>
        /// <param name="buffer">The buffer containing data to be written.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void SetIdataBlock(int address, byte[] buffer, Transaction transaction)
        {
            SetIdataBlock(address, buffer, 0, buffer.Length, transaction);
        }

        /// <summary>
        /// Writes a byte array to the MCU RAM data area.
        /// </summary>
        /// <param name="address">The IDATA address to start writing at.</param>
        /// <param name="buffer">The buffer containing data to be written.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void SetIdataBlock(int address, byte[] buffer, int offset, int count, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Debug, "SetIdataBlock");
            CheckPortAOpen();
            Execute(new SetDataBlockCommand(DataType.Idata, address, buffer, offset, count, useProgrammerFw), transaction);
        }

        /// <summary>
        /// Read a byte from data area (XDATA).
        /// </summary>
        /// <param name="address">The 8 bit XDATA address.</param>
        /// <returns>The contents of the XDATA address.</returns>
        public int ReadXData(int address)
        {
            CheckOperationMode(OperationMode.Debug, "ReadXData");
            CheckPortAOpen();
            return (int)Execute(new ReadDataCommand(DataType.Xdata, address, useProgrammerFw), null);
        }

        /// <summary>
        /// Read a byte from data area (XDATA).
        /// </summary>
        /// <param name="address">The 8 bit XDATA address.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void ReadXData(int address, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Debug, "ReadXData");
            CheckPortAOpen();
            Execute(new ReadDataCommand(DataType.Xdata, address, useProgrammerFw), transaction);
        }

        /// <summary>
        /// Reads a byte array from the MCU external data area.
        /// </summary>
        /// <param name="address">The XDATA address to start reading at.</param>
        /// <param name="count">The number of bytes to read.</param>
        /// <returns></returns>
        public byte[] ReadXDataBlock(int address, int count)
        {
            CheckOperationMode(OperationMode.Debug, "ReadXDataBlock");
            CheckPortAOpen();
            return (byte[])Execute(new ReadDataBlockCommand(DataType.Xdata, address, count, useProgrammerFw), null);
        }

        /// <summary>
        /// Reads a byte array from the MCU external data area.
        /// </summary>
        /// <param name="address">The XDATA address to start reading at.</param>
        /// <param name="count">The number of bytes to read.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void ReadXDataBlock(int address, int count, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Debug, "ReadXDataBlock");
            CheckPortAOpen();
            Execute(new ReadDataBlockCommand(DataType.Xdata, address, count, useProgrammerFw), transaction);
        }

        /// <summary>
        /// Write a byte of data to the data area of the microcontroller (XDATA).
        /// </summary>
        /// <param name="address">The 8 bit address in the XDATA area.</param>
        /// <param name="data">The 8 bit data to write.</param>
        public void SetXData(int address, int data)
        {
            CheckOperationMode(OperationMode.Debug, "SetXData");
            CheckPortAOpen();
            Execute(new SetDataCommand(DataType.Xdata, address, data, useProgrammerFw), null);
        }

        /// <summary>
        /// Write a byte of data to the data area of the microcontroller (XDATA).
        /// </summary>
        /// <param name="address">The 8 bit address in the XDATA area.</param>
        /// <param name="data">The 8 bit data to write.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void SetXData(int address, int data, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Debug, "SetXData");
            CheckPortAOpen();
            Execute(new SetDataCommand(DataType.Xdata, address, data, useProgrammerFw), transaction);
        }

        /// <summary>
        /// Writes a byte array to the MCU external data area.
        /// </summary>
        /// <param name="address">The XDATA address to start writing at.</param>
        /// <param name="buffer">The buffer containing data to be written.</param>
        public void SetXDataBlock(int address, byte[] buffer)
        {
            SetXDataBlock(address, buffer, 0, buffer.Length);
        }

        /// <summary>
        /// Writes a byte array to the MCU external data area.
        /// </summary>
        /// <param name="address">The XDATA address to start writing at.</param>
        /// <param name="buffer">The buffer containing data to be written.</param>
        public void SetXDataBlock(int address, byte[] buffer, int offset, int count)
        {
            CheckOperationMode(OperationMode.Debug, "SetXDataBlock");
            CheckPortAOpen();
            Execute(new SetDataBlockCommand(DataType.Xdata, address, buffer, offset, count, useProgrammerFw), null);
        }

        /// <summary>
        /// Writes a byte array to the MCU external data area.
        /// </summary>
        /// <param name="address">The XDATA address to start writing at.</param>
        /// <param name="buffer">The buffer containing data to be written.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void SetXDataBlock(int address, byte[] buffer, Transaction transaction)
        {
            SetXDataBlock(address, buffer, 0, buffer.Length, transaction);
        }

        /// <summary>
        /// Writes a byte array to the MCU external data area.
        /// </summary>
        /// <param name="address">The XDATA address to start writing at.</param>
        /// <param name="buffer">The buffer containing data to be written.</param>
        public void SetXDataBlock(int address, byte[] buffer, int offset, int count, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Debug, "SetXDataBlock");
            CheckPortAOpen();
            Execute(new SetDataBlockCommand(DataType.Xdata, address, buffer, offset, count, useProgrammerFw), transaction);
        }

        /// <summary>
        /// Retrieves the status of erased flash, PMA program flash and the error count.
        /// <para>During programming the error count register is incremented by each flash write error detected.</para>
        /// </summary>
        /// <returns></returns>
        public Status ReadStatus()
        {
            CheckOperationMode(OperationMode.Program, "ReadStatus");
            CheckPortAOpen();
            return (Status)Execute(new ReadStatusCommand(useProgrammerFw), null);
        }

        /// <summary>
        /// Retrieves the status of erased flash, PMA program flash and the error count.
        /// <para>During programming the error count register is incremented by each flash write error detected.</para>
        /// </summary>
        public void ReadStatus(Transaction transaction)
        {
            CheckOperationMode(OperationMode.Program, "ReadStatus");
            CheckPortAOpen();
            Execute(new ReadStatusCommand(useProgrammerFw), transaction);
        }

        /// <summary>
        /// Erases HALF or THE entire MCU flash, which is partitioned into four parts:
        /// - ldrom (256 bytes from 0f00-0fff)
        /// - aprom (15.75 kB from 0000 to 0eff)
        /// - ldrom (8k+256 bytes from 4000-5fff)
        /// - aprom (24k - 256 bytes from 6000-7fff).
        /// The eight bit value 0x01 erases the upper-half of the flash, and 0x02 erases the lower-half. The 
        /// values of 0x01|0x02 will result in an up-to 50ms wait while the erase takes place.
        /// </summary>
        /// <param name="sectors">0x01 to erase the upper half, 0x02 to erase the lower half and 0x03 to erase the whole flash.</param>
        public void EraseSectors(int sectors)
        {
            // Runs only in Program mode; the message matches the one CheckOperationMode produces.
            if (operationMode != OperationMode.Program)
            {
                throw new InvalidOperationException(string.Format("Operation mode '{0}' is not supported by method EraseSectors.", operationMode));
            }
            CheckPortAOpen();
            Execute(new EraseSectorsCommand(sectors, useProgrammerFw), null);
        }
        
        /// <summary>
        /// Erases HALF or THE entire MCU flash, which is partitioned into four parts:
        /// - ldrom (256 bytes from 0f00-0fff)
        /// - aprom (15.75 kB from 0000 to 0eff)
        /// - ldrom (8k+256 bytes from 4000-5fff)
        /// - aprom (24k - 256 bytes from 6000-7fff).
        /// The eight bit value 0x01 erases the upper-half of the flash, and 0x02 erases the lower-half. The 
        /// values of 0x01|0x02 will result in an up-to 50ms wait while the erase takes place.
        /// </summary>
        /// <param name="sectors">0x01 to erase the upper half, 0x02 to erase the lower half and 0x03 to erase the whole flash.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void EraseSectors(int sectors, Transaction transaction)
        {
            if (operationMode != OperationMode.Program)
            {
                throw new InvalidOperationException(string.Format("Operation mode '{0}' is not supported by method EraseSectors.", operationMode));
            }
            CheckPortAOpen();
            Execute(new EraseSectorsCommand(sectors, useProgrammerFw), transaction);
        }

        /// <summary>
        /// This command checks if the flash (at 0000-7fff) has been erased.
        /// <para>If it has, 0 is returned, otherwise the number of non-erased bytes is returned.</para>
        /// </summary>
        /// <param name="sectors">0x01 to check the upper half, 0x02 to check the lower half and 0x03 to check the whole flash.</param>
        /// <returns>0 if the sector has successfully been erased, the amount of non-erased bytes if not.</returns>
        public int CheckErased(int sectors)
        {
            CheckOperationMode(OperationMode.Program, "CheckErased");
            CheckPortAOpen();
            return (int)Execute(new CheckErasedCommand(sectors, useProgrammerFw), null);
        }

        /// <summary>
        /// This command checks if the flash (at 0000-7fff) has been erased. 
        /// <para>If it has, 0 is returned, otherwise the number of non-erased bytes is returned.</para>
        /// </summary>
        /// <param name="sectors">0x01 to check the upper half, 0x02 to check the lower half and 0x03 to check the whole flash.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void CheckErased(int sectors, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Program, "CheckErased");
            CheckPortAOpen();
            Execute(new CheckErasedCommand(sectors, useProgrammerFw), transaction);
        }

        /// <summary>
        /// This command writes up to 128 bytes into the flash sequentially, one byte at a time.
        /// It must be preceded by an erase cycle.
        /// It will block if the current pending transaction is too long for internal buffers.
        /// If there are no pending commands, it will trigger an automatic execute.
        /// <para>Since this command overflows a buffer if more than 128 bytes are passed, an exception is thrown when this happens.</para>
        /// </summary>
        /// <param name="address">The address from which data should be read.</param>
        /// <param name="dataArray">The array from which the bytes to be written should be read.</param>
        public void FlashLineWrite(int address, byte[] dataArray)
        {
            FlashLineWrite(address, dataArray, 0, dataArray.Length);
        }

        /// <summary>
        /// This command writes up to 128 bytes into the flash sequentially, one byte at a time.
        /// It must be preceded by an erase cycle.
        /// It will block if the current pending transaction is too long for internal buffers.
        /// If there are no pending commands, it will trigger an automatic execute.
        /// <para>Since this command overflows a buffer if more than 128 bytes are passed, an exception is thrown when this happens.</para>
        /// </summary>
        /// <param name="address">The address from which data should be read.</param>
        /// <param name="dataArray">The array from which the bytes to be written should be read.</param>
        /// <param name="offset">The zero based offset at which to start reading from dataArray.</param>
        /// <param name="count">The number of bytes to read from dataArray.</param>
        /// <returns></returns>
        public void FlashLineWrite(int address, byte[] dataArray, int offset, int count)
        {
            CheckOperationMode(OperationMode.Program, "FlashLineWrite");
            CheckPortAOpen();
            Execute(new FlashLineWriteCommand(address, dataArray, offset, count, useProgrammerFw), null);
        }

        /// <summary>
        /// This command writes up to 128 bytes into the flash sequentially, one byte at a time.
        /// It must be preceded by an erase cycle.
        /// It will block if the current pending transaction is too long for internal buffers.
        /// If there are no pending commands, it will trigger an automatic execute.
        /// <para>Since this command overflows a buffer if more than 128 bytes are passed, an exception is thrown when this happens.</para>
        /// </summary>
        /// <param name="address">The address from which data should be read.</param>
        /// <param name="dataArray">The array from which the bytes to be written should be read.</param>
        /// <returns>
        /// An array containing the data that has been read.
        /// It is the responsibility of the caller to split the array if necessary.
        /// </returns>
        public void FlashLineWrite(int address, byte[] dataArray, Transaction transaction)
        {
            FlashLineWrite(address, dataArray, 0, dataArray.Length, transaction);
        }

        /// <summary>
        /// This command writes up to 128 bytes into the flash sequentially, one byte at a time.
        /// It must be preceded by an erase cycle.
        /// It will block if the current pending transaction is too long for internal buffers.
        /// If there are no pending commands, it will trigger an automatic execute.
        /// <para>Since this command overflows a buffer if more than 128 bytes are passed, an exception is thrown when this happens.</para>
        /// </summary>
        /// <param name="address">The address from which data should be read.</param>
        /// <param name="dataArray">The array from which the bytes to be written should be read.</param>
        /// <param name="offset">The zero based offset at which to start reading from dataArray.</param>
        /// <param name="count">The number of bytes to read from dataArray.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        /// <returns>
        /// An array containing the data that has been read.
        /// It is the responsibility of the caller to split the array if necessary.
        /// </returns>
        public void FlashLineWrite(int address, byte[] dataArray, int offset, int count, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Program, "FlashLineWrite");
            CheckPortAOpen();
            Execute(new FlashLineWriteCommand(address, dataArray, offset, count, useProgrammerFw), transaction);
        }

        /// <summary>
        /// This command writes up to 65536 bytes into the flash, one byte at a time.
        /// It must be preceded by an erase cycle.
        /// It will block if the current pending transaction is too long for internal buffers.
        /// Can only be added to an empty <see cref="Transaction"/> object, because the size of the command is not known 
        /// at the time of addition.
        /// </summary>
        /// <param name="address">The address to write to.</param>
        /// <param name="dataArray">The array containing the data to write.</param>
        public void FlashBlockWrite(int address, byte[] dataArray)
        {
            FlashBlockWrite(address, dataArray, 0, dataArray.Length);
        }

        /// <summary>
        /// This command writes up to 65536 bytes into the flash, one byte at a time.
        /// It must be preceded by an erase cycle.
        /// It will block if the current pending transaction is too long for internal buffers.
        /// Can only be added to an empty <see cref="Transaction"/> object, because the size of the command is not known 
        /// at the time of addition.
        /// </summary>
        /// <param name="address">The address to write to.</param>
        /// <param name="dataArray">The array containing the data to write.</param>
        /// <param name="offset">The zero based offset at which to start reading from dataArray.</param>
        /// <param name="count">The number of bytes to read from dataArray.</param>
        public void FlashBlockWrite(int address, byte[] dataArray, int offset, int count)
        {
            CheckOperationMode(OperationMode.Program, "FlashBlockWrite");
            CheckPortAOpen();
            // Built without the programmer-firmware flag, so UseProgrammerFw does not change how
            // this command is sent.
            Execute(new FlashBlockWriteCommand(address, dataArray, offset, count), null);
        }

        /// <summary>
        /// This command writes up to 65536 bytes into the flash, one byte at a time.
        /// It must be preceded by an erase cycle.
        /// It will block if the current pending transaction is too long for internal buffers.
        /// Can only be added to an empty <see cref="Transaction"/> object, because the size of the command is not known 
        /// at the time of addition.
        /// </summary>
        /// <param name="address">The address to write to.</param>
        /// <param name="dataArray">The array containing the data to write.</param>
        public void FlashBlockWrite(int address, byte[] dataArray, Transaction transaction)
        {
            FlashBlockWrite(address, dataArray, 0, dataArray.Length, transaction);
        }

        /// <summary>
        /// This command writes up to 65536 bytes into the flash, one byte at a time.
        /// It must be preceded by an erase cycle.
        /// It will block if the current pending transaction is too long for internal buffers.
        /// Can only be added to an empty <see cref="Transaction"/> object, because the size of the command is not known 
        /// at the time of addition.
        /// </summary>
        /// <param name="address">The address to write to.</param>
        /// <param name="dataArray">The array containing the data to write.</param>
        /// <param name="offset">The zero based offset at which to start reading from dataArray.</param>
        /// <param name="count">The number of bytes to read from dataArray.</param>
        public void FlashBlockWrite(int address, byte[] dataArray, int offset, int count, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Program, "FlashBlockWrite");
            CheckPortAOpen();
            Execute(new FlashBlockWriteCommand(address, dataArray, offset, count), transaction);
        }

        /// <summary>
        /// This command reads up to 128 bytes out of the flash sequentially, one byte at a time.
        /// It will block if the current pending transaction is too long for internal buffers.
        /// If there are no pending commands, it will trigger an automatic execute.
        /// <para>Since the the amount of data to be read is always 128 bytes, no size specification is needed.
        /// Since this command overflows a buffer if more than 128 bytes are passed, an exception is thrown when this happens.</para>
        /// This function is slow (I2C in terms of FTDI chip).
        /// </summary>
        /// <param name="address">The address to read from.</param>
        /// <returns>
        /// An array containing the data that has been read.
        /// It is the responsibility of the caller to split the array if necessary.
        /// </returns>
        public byte[] FlashLineRead(int address)
        {
            CheckOperationMode(OperationMode.Program, "FlashLineRead");
            CheckPortAOpen();
            return (byte[])Execute(new FlashLineReadCommand(address, useProgrammerFw), null);
        }

        /// <summary>
        /// This command reads up to 128 bytes out of the flash sequentially, one byte at a time.
        /// It will block if the current pending transaction is too long for internal buffers.
        /// If there are no pending commands, it will trigger an automatic execute.
        /// <para>Since the the amount of data to be read is always 128 bytes, no size specification is needed.
        /// Since this command overflows a buffer if more than 128 bytes are passed, an exception is thrown when this happens.</para>
        /// This function is slow (I2C in terms of FTDI chip).
        /// </summary>
        /// <param name="address">The address to read from.</param>
        /// <returns>
        /// An array containing the data that has been read.
        /// It is the responsibility of the caller to split the array if necessary.
        /// </returns>
        public void FlashLineRead(int address, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Program, "FlashLineRead");
            CheckPortAOpen();
            Execute(new FlashLineReadCommand(address, useProgrammerFw), transaction);
        }

        /// <summary>
        /// This command reads up to 65536 bytes out of the flash, one byte at a time.
        /// Can only be added to an empty <see cref="Transaction"/> object, because the size of the command is not known 
        /// at the time of addition.
        /// This function is fast (USB in terms of FTDI chip).
        /// </summary>
        /// <param name="address">The address to read from.</param>
        /// <param name="count">The number of bytes to read.</param>
        /// <returns>
        /// An array containing the data that has been read.
        /// It is the responsibility of the caller to split the array if necessary.
        /// </returns>
        public byte[] FlashBlockRead(int address, int count)
        {
            CheckOperationMode(OperationMode.Program, "FlashRead");
            CheckPortAOpen();
            // Built without the programmer-firmware flag, so UseProgrammerFw does not change how
            // this command is sent.
            return (byte[])Execute(new FlashBlockReadCommand(address, count), null);
        }

        /// <summary>
        /// This command reads up to 65536 bytes out of the flash, one byte at a time.
        /// Can only be added to an empty <see cref="Transaction"/> object, because the size of the command is not known 
        /// at the time of addition.
        /// This function is fast (USB in terms of FTDI chip).
        /// </summary>
        /// <param name="address">The address to read from.</param>
        /// <param name="count">The number of bytes to read.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void FlashBlockRead(int address, int count, Transaction transaction)
        {
            CheckOperationMode(OperationMode.Program, "FlashRead");
            CheckPortAOpen();
            Execute(new FlashBlockReadCommand(address, count), transaction);
        }

        /// <summary>
        /// Every debug and programming call runs this before the port check, so a closed port in
        /// the wrong mode reports the mode error. The mode is the one cached by Reset, not read
        /// from the chip.
        /// </summary>
        private void CheckOperationMode(OperationMode allowed, string method)
        {
            if (operationMode != allowed)
            {
                throw new InvalidOperationException(
                    string.Format("Operation mode '{0}' is not supported by method {1}.", operationMode, method));
            }
        }

        #endregion
        
        #region Virtual Programmer Interface

        /// <summary>
        /// Retrieve the assembly's internal default programmer firmware.
        /// </summary>
        /// <returns>The firmware contained in an array of bytes.</returns>
        public static byte[] GetDefaultProgrammerHexFile()
        {
            return Resources.ProgrammerFirmware;
        }

        /// <summary>
        /// Retrieve the version identifier for assembly's internal default programmer firmware.
        /// </summary>
        /// <returns>The integer version of the firmware.</returns>
        public static int GetDefaultProgrammerVersion()
        {
            // The resource string is parsed as hex, so "0123" gives 291.
            return Convert.ToInt32(Resources.ProgrammerVersion, 16);
        }

        public bool UseProgrammerFw
        {
            get { return useProgrammerFw; }
            // Read when each command is built, so commands already queued in a transaction keep
            // the setting they were created with.
            set { useProgrammerFw = value; }
        }

        /// <summary>
        /// Enable the virtual programmer communication interface.
        /// It is useful to disable it to ensure secure communication,
        /// or if the firmware uses the I2C interface.
        /// </summary>
        public void EnableProgrammerInterface()
        {
            CheckPortAOpen();
            // Sent immediately with the programmer flag false, whatever UseProgrammerFw holds.
            Execute(new I2CWriteCommand(new byte[] { 0xD3 }, 0, 1, false), null);
        }

        /// <summary>
        /// Disable the virtual programmer communication interface.
        /// It is useful to disable it to ensure secure communication,
        /// or if the firmware uses the I2C interface.
        /// </summary>
        public void DisableProgrammerInterface()
        {
            CheckPortAOpen();
            // Sent immediately with the programmer flag false, whatever UseProgrammerFw holds.
            Execute(new I2CWriteCommand(new byte[] { 0xD4 }, 0, 1, false), null);
        }

        /// <summary>
        /// Checks if the virtual programmer is up and running.
        /// </summary>
        /// <returns>True if the programmer responds, false otherwise.</returns>
        public bool IsProgrammerResponding()
        {
            CheckPortAOpen();

            // Any failure, including no reply on the bus, counts as not responding. The port check
            // above stays outside the try, so a closed port still throws.
            try
            {
                byte[] response = new byte[14];
                Transaction t = CreateTransaction();
                t.Enqueue(new I2CWriteCommand(new byte[] { 0xD1 }, 0, 1, false));
                t.Enqueue(new I2CReadCommand(response, 0, 14, false));
                t.Execute();
                // The reply must be exactly the expected 14 ASCII bytes, with matching case.
                return string.Equals("PMA Programmer", Encoding.ASCII.GetString(response), StringComparison.InvariantCulture);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Return the programmer version (4 hex digits).
        /// </summary>
        /// <returns>The version of the programmer firmware.</returns>
        public int GetProgrammerVersion()
        {
            CheckPortAOpen();

            byte[] version = new byte[2];
            Transaction t = CreateTransaction();
            t.Enqueue(new I2CWriteCommand(new byte[] { 0xD2 }, 0, 1, false));
            t.Enqueue(new I2CReadCommand(version, 0, 2, false));
            t.Execute();

            // Two bytes, high byte first: 0x01 and 0x23 give 0x0123 = 291. This is the same number
            // GetDefaultProgrammerVersion yields for the string "0123", so the two can be compared
            // directly.
            return (version[0] << 8) + version[1];
        }

        /// <summary>
        /// A wrapper around the command to write bytes to the slave I2C mode programmer.<br/>
        /// Please note that the programmer needs to be in slave mode in order not to write bytes in the PMA.<br/>
        /// The amount of bytes to be written <i>without issuing a stop by the master device is NOT restricted</i> (NOTE THAT THIS IS NOT
        /// VALID IF OTHER PERTIPHERALS ARE CONNECTED TO THE BUS).<br/>
        /// After this method call the master I2C peripheral triggers a stop when the command is executed.<br/>
        /// The maximum command length is 65536 bytes.
        /// After calling the command you need to manually execute the Transaction object.<br/>
        /// To programmatically call the programmer via USB you will not need this function. Use
        /// the generic I2CRead/I2CWrite commands instead.
        /// </summary>
        /// <param name="buffer">The buffer with bytes to be written.</param>
        /// <param name="offset">The zero based index in buffer at which to start writing to the slave.</param>
        /// <param name="count">The number of bytes to be written to the slave device.</param>
        public void I2CWrite(byte[] buffer, int offset, int count)
        {
            CheckPortAOpen();
            Execute(new I2CWriteCommand(buffer, offset, count, useProgrammerFw), null);
        }

        /// <summary>
        /// A wrapper around the command to write bytes to the slave I2C mode programmer.
        /// Please note that the programmer needs to be in slave mode in order not to write bytes in the PMA.
        /// The amount of bytes to be written <i>without issuing a stop by the master device is NOT restricted</i>.
        /// After this method call the master I2C peripheral triggers a stop when the command is executed.
        /// The maximum command length is 65536 bytes.
        /// To programmatically call the programmer via USB you will not need this function. Use
        /// the generic I2CRead/I2CWrite commands instead.
        /// </summary>
        /// <param name="buffer">The buffer with bytes to be written.</param>
        /// <param name="offset">The zero based index in buffer at which to start writing to the slave.</param>
        /// <param name="count">The number of bytes to be written to the slave device.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void I2CWrite(byte[] buffer, int offset, int count, Transaction transaction)
        {
            CheckPortAOpen();
            Execute(new I2CWriteCommand(buffer, offset, count, useProgrammerFw), transaction);
        }

        /// <summary>
        /// A wrapper around the command to read bytes from the slave I2C mode programmer.
        /// Please note that the programmer needs to be in slave mode in order not to read bytes from the PMA.
        /// The amount of bytes to be read <i>without issuing a stop by the master device is NOT restricted</i>.
        /// After this method call the master I2C peripheral triggers a stop when the command is executed.
        /// The maximum command length is 65536 bytes.
        /// To programmatically call the programmer via USB you will not need this function. Use
        /// the generic I2CRead/I2CWrite commands instead.
        /// </summary>
        /// <param name="buffer">The buffer in which the received bytes are to be stored.</param>
        /// <param name="offset">The zero based index in buffer at which to start storing the received data.</param>
        /// <param name="count">The number of bytes to be read from the slave device.</param>
        public void I2CRead(byte[] buffer, int offset, int count)
        {
            CheckPortAOpen();
            // Always built with the programmer flag false, unlike I2CWrite, which passes
            // UseProgrammerFw.
            Execute(new I2CReadCommand(buffer, offset, count, false), null);
        }

        /// <summary>
        /// A wrapper around the command to read bytes from the slave I2C mode programmer.
        /// Please note that the programmer needs to be in slave mode in order not to read bytes from the PMA.
        /// The amount of bytes to be read <i>without issuing a stop by the master device is NOT restricted</i>.
        /// After this method call the master I2C peripheral triggers a stop when the command is executed.
        /// The maximum command length is 65536 bytes.
        /// To programmatically call the programmer via USB you will not need this function. Use
        /// the generic I2CRead/I2CWrite commands instead.
        /// </summary>
        /// <param name="buffer">The buffer in which the received bytes are to be stored.</param>
        /// <param name="offset">The zero based index in buffer at which to start storing the received data.</param>
        /// <param name="count">The number of bytes to be read from the slave device.</param>
        /// <param name="transaction">The transaction to which the command should be added.</param>
        public void I2CRead(byte[] buffer, int offset, int count, Transaction transaction)
        {
            CheckPortAOpen();
            Execute(new I2CReadCommand(buffer, offset, count, false), transaction);
        }
        #endregion
    }
}
