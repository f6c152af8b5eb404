/*
 * Tests UsbRfKitLib through its public calls, using the kits listed in FTD2XX_STUB_DEVICES and the
 * bus lines traced to FTD2XX_STUB_TRACE. Each test opens a Session, which sets both variables,
 * records the manager's connect and disconnect events and re-enables the MasterBoardManager
 * singleton. Disposing the Session disables the manager and restores the variables. Tests then
 * open port A of a board and drive reset modes, debug access, flash commands, the programmer
 * firmware relay or raw FtdiI2C transfers, checking the board's answers and the traced lines. The
 * later tests cover the failures those calls produce: NAKs, bad CRCs, wrong modes, a disabled
 * relay and a kit that goes away.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using UsbRfKitLib;
using UsbRfKitLib.I2C;
using Xunit;

// UsbRfKitLib through its public calls against the stand-in kit: one test per library job
// (L1-L10 in JOBS.md), then the error paths those jobs rest on.
public class LibraryTests
{
    private static MasterBoardManager Manager => MasterBoardManager.Instance;

    // Sets the stand-in's device list and trace file, records the manager's events and enables
    // it afresh; Dispose disables it (closing every port) and restores both settings.
    private sealed class Session : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor body, so these capture the settings in
        /// force before the Session changes them.
        /// </summary>
        private readonly string oldDevices = Environment.GetEnvironmentVariable("FTD2XX_STUB_DEVICES");
        private readonly string oldTrace = Environment.GetEnvironmentVariable("FTD2XX_STUB_TRACE");
        private readonly string tracePath = Path.GetTempFileName();
        public readonly List<MasterBoard> Connected = new List<MasterBoard>(), Disconnected = new List<MasterBoard>();

        public Session(string devices)
        {
            Devices = devices;
            Environment.SetEnvironmentVariable("FTD2XX_STUB_TRACE", tracePath);
            // Disabling first and subscribing before enabling means the Connected list sees every
            // kit the enable finds.
            Manager.Enabled = false;
            Manager.MasterBoardConnected += OnConnected;
            Manager.MasterBoardDisconnected += OnDisconnected;
            Manager.Enabled = true;
        }

        private void OnConnected(object sender, MasterBoardChangedEventArgs e) => Connected.Add(e.MasterBoard);

        private void OnDisconnected(object sender, MasterBoardChangedEventArgs e) => Disconnected.Add(e.MasterBoard);

        public string Devices { set => Environment.SetEnvironmentVariable("FTD2XX_STUB_DEVICES", value); }

        /// <summary>
        /// Rereads the whole file on each access, so it always includes the lines written up to
        /// that moment.
        /// </summary>
        public string[] Trace => File.ReadAllLines(tracePath);

        public MasterBoard Open(int index = 0)
        {
            MasterBoard board = Manager.GetConnectedMasterBoards()[index];
            board.OpenPortA();
            return board;
        }

        public void Dispose()
        {
            Manager.MasterBoardConnected -= OnConnected;
            Manager.MasterBoardDisconnected -= OnDisconnected;
            Manager.Enabled = false;
            Environment.SetEnvironmentVariable("FTD2XX_STUB_DEVICES", oldDevices);
            Environment.SetEnvironmentVariable("FTD2XX_STUB_TRACE", oldTrace);
            File.Delete(tracePath);
        }
    }

    /// <summary>
    /// Bytes(3, 1) gives {1, 2, 3}. Each value is cut to a byte, so counts running past 255 wrap
    /// around to 0.
    /// </summary>
    private static byte[] Bytes(int count, int first) => Enumerable.Range(first, count).Select(i => (byte)i).ToArray();

    // Programs the default programmer firmware into the kit's flash and starts it.
    private static void InstallProgrammer(MasterBoard board)
    {
        // With the relay off, the programming goes straight to the kit. The reset into Normal mode
        // then starts the new firmware.
        board.UseProgrammerFw = false;
        board.Reset(OperationMode.Program);
        board.ProgramPma(MasterBoard.GetDefaultProgrammerHexFile());
        board.Reset(OperationMode.Normal);
    }

    // A second FtdiI2C on the board's port A handle, set up as OpenPortA sets its own (RESETN
    // driven high). The board keeps owning the handle, so this one must not close it.
    private static FtdiI2C OpenI2C(MasterBoard board)
    {
        FtdiI2C i2c = new FtdiI2C(board.HandlePortA, 400000);
        // Without this, the second object's finalizer could close the handle that the board still
        // owns.
        GC.SuppressFinalize(i2c);
        i2c.PortValue = 0x1D3;
        i2c.PortDirection = 0x1D0;
        i2c.TransmitValue = 0x153;
        return i2c;
    }

    [Fact]
    public void L1_ManagerListsOnlyKitsAndRunsItsMessageLoop()
    {
        try
        {
            using (Session session = new Session("LIB00001,LIB00002:foreign,LIB00003"))
            {
                // The kit tagged ":foreign" is not reported, so only kits of the expected kind are
                // listed.
                Assert.Equal(new[] { "LIB00001", "LIB00003" }, session.Connected.Select(b => b.SerialNumber));
                session.Devices = "LIB00001,LIB00002:foreign,LIB00003,LIB00004";
                Manager.RefreshDeviceList();
                // The refresh raises Connected only for the kit that was added.
                Assert.Equal("LIB00004", session.Connected.Last().SerialNumber);
                Manager.RecreateDeviceList();
                // Recreating drops all three boards and raises Connected for new objects, which
                // are the ones now listed.
                Assert.Equal(session.Connected.Take(3), session.Disconnected);
                Assert.Equal(session.Connected.Skip(3), Manager.GetConnectedMasterBoards());

                Manager.IsMessageFilteringEnabled = true;
                Manager.CreateMessageLoop();
                // The loop starts on its own thread. The test polls for the window handle for up
                // to 100 × 50 ms = 5 s.
                for (int i = 0; i < 100 && Manager.WindowHandle == IntPtr.Zero; i++)
                    Thread.Sleep(50);
                Assert.True(Manager.IsMessageLoopRunning);
                Assert.NotEqual(IntPtr.Zero, Manager.WindowHandle);
                Manager.CloseMessageLoop();
                Assert.False(Manager.IsMessageLoopRunning);
                // Closing the loop also turns message filtering off.
                Assert.False(Manager.IsMessageFilteringEnabled);
            }
        }
        finally
        {
            // Cleans up the loop and filtering even if an assertion failed partway through.
            if (Manager.IsMessageLoopRunning)
                Manager.CloseMessageLoop();
            Manager.IsMessageFilteringEnabled = false;
        }
    }

    [Fact]
    public void L2_VersionsOfServerLibraryAndDriver()
    {
        using (Session session = new Session("LIB00010"))
        {
            // The server version is the library assembly's own version.
            Assert.Equal(typeof(MasterBoardManager).Assembly.GetName().Version, Manager.ServerVersion);
            Assert.Equal(new Version(3, 2, 21), Manager.FtdiLibraryVersion);
            // The driver version needs an open port.
            Assert.Equal(new Version(), Manager.FtdiDriverVersion);
            session.Open();
            // Once port A is open, the driver version can be read.
            Assert.Equal(new Version(2, 12, 24), Manager.FtdiDriverVersion);
        }
    }

    [Fact]
    public void L3_BoardIdentityPortsAndExtendedInfo()
    {
        using (Session session = new Session("LIB00030"))
        {
            MasterBoard board = Manager.GetConnectedMasterBoards()[0];
            Assert.Equal("LIB00030", board.SerialNumber);
            Assert.Equal("PMA5110 USB RF KIT", board.Description);
            Assert.Equal(D2xxType.Device_2232C, board.BoardType);
            Assert.Equal(new[] { 1419, 45 }, new[] { board.VendorId, board.ProductId });
            Assert.NotEqual(board.LocationIdPortA, board.LocationIdPortB);
            // Identity fields are available from the device list, but extended info needs an open
            // port and throws until then.
            Assert.Throws<InvalidOperationException>(() => board.GetExtendedInfo());

            board.OpenPortA();
            board.OpenPortB();
            Assert.True(board.IsPortAOpen && board.IsPortBOpen);
            Assert.NotEqual(IntPtr.Zero, board.HandlePortA);
            UsbRfKitExtendedInfo info = board.GetExtendedInfo();
            Assert.Equal(new DateTime(2009, 3, 16), info.ProductionDate);
            Assert.Equal(new Version(1, 2), info.BoardRevision);
            Assert.Equal(3, info.ManufacturerRevisionNumber);
            Assert.Equal(0xA2, info.AsicRevisionNumber);
            Assert.Equal(0x2F6EA1BBFD6FL, info.PmaUid);   // the stand-in's UID for this serial
            board.ClosePortA();
            board.ClosePortB();
            // Closing the port sets its handle back to zero.
            Assert.Equal(IntPtr.Zero, board.HandlePortA);
        }
    }

    [Fact]
    public void L4_ResetDrivesTheModeLinesAndClockIsSet()
    {
        using (Session session = new Session("LIB00040"))
        {
            MasterBoard board = session.Open();
            // A freshly opened port runs the I2C clock at 100 kHz.
            Assert.Equal(100000, board.I2cClockFrequency);
            board.I2cClockFrequency = 400000;
            Assert.Equal(400000, board.I2cClockFrequency);

            board.Reset(OperationMode.Program);
            Assert.Equal(OperationMode.Program, board.OperationMode);
            board.Reset(OperationMode.Debug);
            Assert.Equal(OperationMode.Debug, board.OperationMode);
            Assert.Equal(0, board.ReadPc());
            // An undefined mode throws before any bus traffic and leaves the mode unchanged.
            Assert.Throws<InvalidEnumArgumentException>(() => board.Reset((OperationMode)0));
            Assert.Equal(OperationMode.Debug, board.OperationMode);
            // Opening the port raised RESETN once.
            Assert.Equal(new[] { "RESET Normal", "RESET Program", "RESET Debug", "W 6C 0F", "R 6D 00 00" }, session.Trace);
        }
    }

    [Fact]
    public void L5_DebugAccessAloneInTransactionsAndRegisters()
    {
        using (Session session = new Session("LIB00050"))
        {
            MasterBoard board = session.Open();
            board.Reset(OperationMode.Debug);
            board.SetPc(0x4123);
            Assert.Equal(0x4123, board.ReadPc());
            board.SetSfr(0xF0, 0x5A);
            Assert.Equal(0x5A, board.ReadSfr(0xF0));
            board.SetIdata(0x30, 0x11);
            Assert.Equal(0x11, board.ReadIdata(0x30));
            board.SetXData(0x40, 0x22);
            Assert.Equal(0x22, board.ReadXData(0x40));
            board.SetSfrBlock(0xC0, Bytes(3, 1));
            Assert.Equal(Bytes(3, 1), board.ReadSfrBlock(0xC0, 3));
            board.SetIdataBlock(0x50, Bytes(4, 5));
            Assert.Equal(Bytes(4, 5), board.ReadIdataBlock(0x50, 4));
            board.SetXDataBlock(0x60, Bytes(5, 9));
            Assert.Equal(Bytes(5, 9), board.ReadXDataBlock(0x60, 5));

            Transaction t = board.CreateTransaction();
            board.SetXData(0x70, 0x33, t);
            board.ReadXData(0x70, t);
            board.ReadIdataBlock(0x50, 2, t);
            board.ReadPc(t);
            IList values = t.Execute();
            // Execute returns one entry per queued operation, in order: null for the write, then
            // the XDATA byte, the IDATA block and the PC.
            Assert.Equal(new object[] { null, 0x33, Bytes(2, 5), 0x4123 }, values.Cast<object>());

            Registers8051 regs = new Registers8051
            {
                programCounter = 0x4200, programStatusWord = 0x08, accumulator = 0x12,
                registerB = 0x34, stackPointer = 0x40, dataPointer = 0x5678, registers = Bytes(8, 0xA0),
            };
            board.WriteRegisters(regs);
            Registers8051 back = board.ReadRegisters();
            Assert.Equal(new[] { 0x4200, 0x08, 0x12, 0x34, 0x40, 0x5678 }, new[] { back.programCounter,
                back.programStatusWord, back.accumulator, back.registerB, back.stackPointer, back.dataPointer });
            Assert.Equal(regs.registers, back.registers);
            // PSW 0x08 selects register bank 1, so R0 to R7 are stored at IDATA 8 to 15.
            Assert.Equal(regs.registers, board.ReadIdataBlock(8, 8));   // bank 1, from the PSW
        }
    }

    [Fact]
    public void L6_StepRunToBreakpointAndInterruptibleRun()
    {
        using (Session session = new Session("LIB00060"))
        {
            MasterBoard board = session.Open();
            board.Reset(OperationMode.Debug);
            board.SetPc(0x100);
            board.SingleStep();
            // One step moves the PC from 0x100 to 0x101.
            Assert.Equal(0x101, board.ReadPc());
            board.RunUntilBreakpoint(0x0234);
            Assert.Equal(0x0234, board.ReadPc());

            // A running target NAKs the halt poll once, as it stops; then it answers again.
            byte[] haltPoll = { 0xFF, 0xFF, 0xFF };
            board.RunInterruptible();
            Assert.Throws<FtdiI2CNakReceivedException>(() => board.I2CWrite(haltPoll, 0, 3));
            board.I2CWrite(haltPoll, 0, 3);
            // After the single NAK, the target answers normally and the PC stays at the
            // breakpoint.
            Assert.Equal(0x0234, board.ReadPc());
        }
    }

    [Fact]
    public void L7_FlashEraseCheckLineAndBlockCommands()
    {
        using (Session session = new Session("LIB00070"))
        {
            MasterBoard board = session.Open();
            board.Reset(OperationMode.Program);
            board.EraseSectors(0x6);
            // With mask 0x6, CheckErased returns 0 right after the erase. After lines in sector
            // bit 0x2 are written, it returns 32 for that bit.
            Assert.Equal(0, board.CheckErased(0x6));
            board.FlashLineWrite(0x5800, Bytes(32, 0));
            Assert.Equal(Bytes(32, 0), board.FlashLineRead(0x5800));
            board.FlashBlockWrite(0x5840, Bytes(64, 0x40));
            Assert.Equal(Bytes(64, 0x40), board.FlashBlockRead(0x5840, 64));
            Assert.Equal(32, board.CheckErased(0x2));
            Status status = board.ReadStatus();
            // Correctly framed commands leave no CRC or length errors and a zero error count.
            Assert.False(status.CrcFail || status.LengthExecError);
            Assert.Equal(0, status.ErrorCount);
        }
    }

    [Fact]
    public void L8_ProgramPmaFromPathBytesAndStream()
    {
        using (Session session = new Session("LIB00080"))
        {
            MasterBoard board = session.Open();
            board.Reset(OperationMode.Program);
            // A file path, a byte array and an open stream are each accepted. Each load replaces
            // the line at 0x4000 with its own bytes.
            board.ProgramPma(DriverTests.HexFile(0x4000, Bytes(32, 0x10)));
            Assert.Equal(Bytes(32, 0x10), board.FlashLineRead(0x4000));
            board.ProgramPma(File.ReadAllBytes(DriverTests.HexFile(0x4000, Bytes(32, 0x20))));
            Assert.Equal(Bytes(32, 0x20), board.FlashLineRead(0x4000));
            using (Stream stream = File.OpenRead(DriverTests.HexFile(0x4000, Bytes(32, 0x30))))
                board.ProgramPma(stream);
            Assert.Equal(Bytes(32, 0x30), board.FlashLineRead(0x4000));
        }
    }

    [Fact]
    public void L9_ProgrammerFirmwareRelaysCommandsToTheTarget()
    {
        using (Session session = new Session("LIB00090"))
        {
            MasterBoard board = session.Open();
            Assert.Equal(0x0100, MasterBoard.GetDefaultProgrammerVersion());
            InstallProgrammer(board);
            Assert.True(board.IsProgrammerResponding());
            // The running firmware reports the same version as the built-in default file, 0x0100.
            Assert.Equal(MasterBoard.GetDefaultProgrammerVersion(), board.GetProgrammerVersion());

            board.EnableProgrammerInterface();
            // The interface is enabled and UseProgrammerFw is set, so the debug calls that follow
            // are relayed to the target by the programmer.
            board.UseProgrammerFw = true;
            board.Reset(OperationMode.Debug);
            board.SetPc(0x4321);
            Assert.Equal(0x4321, board.ReadPc());
            board.SetXData(0x20, 0x77);
            board.SetXDataBlock(0x21, Bytes(2, 0x78));
            Assert.Equal(Bytes(2, 0x78), board.ReadXDataBlock(0x21, 2));
            // A relayed raw write (an XDATA read on the target), then its answer fetched directly.
            board.I2CWrite(new byte[] { 0x1E, 0x20 }, 0, 2);
            board.UseProgrammerFw = false;
            board.I2CWrite(new byte[] { 0xD8, 1 }, 0, 2);
            byte[] reply = new byte[2];
            board.I2CRead(reply, 0, 2);
            // The second reply byte is the 0x77 written to XDATA 0x20 through the relay.
            Assert.Equal(new byte[] { 0, 0x77 }, reply);
            // The Debug reset went through the relay, as the target-side trace line shows.
            Assert.Contains("TARGET RESET Debug", session.Trace);
        }
    }

    [Fact]
    public void L10_FtdiI2CPinsClockWritesReadsAndBatches()
    {
        using (Session session = new Session("LIB00100"))
        {
            MasterBoard board = session.Open();
            board.Reset(OperationMode.Debug);
            FtdiI2C i2c = OpenI2C(board);
            Assert.Equal(0x1D3, i2c.PortValue);
            Assert.Equal(0x1D0, i2c.PortDirection);
            Assert.Equal(400000, i2c.ClockFrequency);
            i2c.ClockFrequency = 70000;
            // A 70000 Hz request reads back as 70588: the getter reports the rate actually set,
            // not the one asked for.
            Assert.Equal(70588, i2c.ClockFrequency);
            i2c.IsLoopbackEnabled = true;
            i2c.IsLoopbackEnabled = false;

            i2c.Write(108, new byte[] { 12, 0x12, 0x34 });
            i2c.SleepMilliseconds(2);
            i2c.Write(108, new byte[] { 15 });
            byte[] pc = new byte[2];
            i2c.Read(108, pc);
            // The bytes written after command 12 come back when reading after command 15.
            Assert.Equal(new byte[] { 0x12, 0x34 }, pc);

            FtdiI2C.I2CTransaction t = new FtdiI2C.I2CTransaction(i2c);
            byte[] data = new byte[1];
            i2c.Write(108, new byte[] { 6, 0x30, 0x42 }, 0, 3, true, t);
            i2c.SleepMicroseconds(500, t);
            i2c.Write(108, new byte[] { 9, 0x30 }, 0, 2, true, t);
            i2c.Read(108, data, 0, 1, t);
            // The queued writes, sleep and read run only on Execute, and data is filled only then.
            t.Execute();
            Assert.Equal(0x42, data[0]);
            string[] trace = session.Trace;
            // Address 108 is 0x6C. Writes are traced at 6C and reads at 6D, one higher.
            Assert.Equal(new[] { "W 6C 06 30 42", "W 6C 09 30", "R 6D 42" }, trace.Skip(trace.Length - 3));
        }
    }

    [Fact]
    public void NakFromAnotherAddressOrASilentKit()
    {
        using (Session session = new Session("LIB00110"))
        {
            MasterBoard board = session.Open();
            board.Reset(OperationMode.Program);
            board.EraseSectors(0x1);
            // Sector bit 0x1 is erased and then the target runs in Normal mode.
            board.Reset(OperationMode.Normal);
            // Normal mode without the programmer firmware: the MCU does not answer.
            Assert.False(board.IsProgrammerResponding());
            Assert.Throws<FtdiI2CNakReceivedException>(() => board.I2CWrite(new byte[] { 0xD3 }, 0, 1));

            board.Reset(OperationMode.Debug);
            FtdiI2C i2c = OpenI2C(board);
            Assert.Throws<FtdiI2CNakReceivedException>(() => i2c.Write(0x50, new byte[] { 0 }));
            Assert.Throws<FtdiI2CNakReceivedException>(() => i2c.Read(0x50, new byte[1]));
            // Nothing answers at 0x50: the write is NAKed at 50 and the read at 51.
            Assert.Equal(new[] { "NAK 50", "NAK 51" }, session.Trace.Where(l => l.StartsWith("NAK 5")));
        }
    }

    [Fact]
    public void FrameWithBadCrcShowsInReadStatus()
    {
        using (Session session = new Session("LIB00120"))
        {
            MasterBoard board = session.Open();
            board.Reset(OperationMode.Program);
            // Erase of sector bit 2 whose CRC should be 26 97.
            board.I2CWrite(new byte[] { 0xA2, 0x04, 0x00, 0x00 }, 0, 4);
            Status status = board.ReadStatus();
            // The kit counts the bad frame, sets CrcFail and raises ErrorCount to 1.
            Assert.True(status.CrcFail);
            Assert.Equal(1, status.ErrorCount);
        }
    }

    [Fact]
    public void DebugCallInProgramModeThrowsWithoutBusTraffic()
    {
        using (Session session = new Session("LIB00130"))
        {
            MasterBoard board = session.Open();
            board.Reset(OperationMode.Program);
            Assert.Throws<InvalidOperationException>(() => board.ReadPc());
            // The debug call is refused in Program mode before anything reaches the bus, so the
            // reset remains the last traced line.
            Assert.Equal("RESET Program", session.Trace.Last());
        }
    }

    [Fact]
    public void RelayedCommandFailsWhileProgrammerInterfaceIsDisabled()
    {
        using (Session session = new Session("LIB00140"))
        {
            MasterBoard board = session.Open();
            InstallProgrammer(board);
            board.EnableProgrammerInterface();
            board.UseProgrammerFw = true;
            board.Reset(OperationMode.Debug);
            // With the relay enabled, the PC read right after reset returns 0.
            Assert.Equal(0, board.ReadPc());
            board.DisableProgrammerInterface();
            Exception e = Assert.Throws<Exception>(() => board.ReadPc());
            // With the interface disabled, the relayed read fails with a message containing
            // "Programmer failed".
            Assert.Contains("Programmer failed", e.Message);
        }
    }

    [Fact]
    public void KitThatLeavesFailsItsIoAndRaisesDisconnected()
    {
        using (Session session = new Session("LIB00150,LIB00151"))
        {
            MasterBoard board = session.Open(1);
            board.Reset(OperationMode.Debug);
            session.Devices = "LIB00150";
            // Once the kit is gone from the list, its I/O already fails, before any refresh.
            Assert.Throws<FtdiI2CException>(() => board.ReadPc());
            Manager.RefreshDeviceList();
            // The refresh reports the same board object as disconnected, closes its port and keeps
            // only the first kit listed.
            Assert.Same(board, session.Disconnected.Single());
            Assert.False(board.IsPortAOpen);
            Assert.Equal(session.Connected.Take(1), Manager.GetConnectedMasterBoards());
        }
    }

    [Fact]
    public void BlankEepromGivesNoExtendedInfo()
    {
        using (Session session = new Session("LIB00160:blank"))
        {
            // A kit with a blank EEPROM returns null extended info instead of throwing.
            Assert.Null(session.Open().GetExtendedInfo());
        }
    }
}
