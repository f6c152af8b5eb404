/*
 * Tests the debugger driver end to end through Module1 and the Globals it shares with the host,
 * using the kits listed in the FTD2XX_STUB_DEVICES environment variable. Most tests open a
 * Session, which sets the options, starts the target through InitializeTarget and resets it into
 * Debug mode. They then drive AG_RegAcc, UpdateRegister, the PmaDebugger run and memory calls or
 * DownloadToFlash, and check the results directly on Globals.TargetBoard. Traffic checks point
 * FTD2XX_STUB_TRACE at a fresh temporary file and search the lines written to it. The device list,
 * trace path, options, board and debugger are all process-wide, so these tests rely on running one
 * at a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using MonPma;
using UsbRfKitLib;
using Xunit;

// The driver's jobs through Module1, as the host joins them, against the stand-in kit.
public unsafe class DriverTests
{
    /// <summary>
    /// Takes a comma-separated list of kit serials, each optionally followed by a tag such as
    /// ":blank". The list is process-wide, so it stays in force for later tests until it is set
    /// again. A change reaches an already enabled manager only on its next device refresh.
    /// </summary>
    private static void Devices(string list)
    {
        Environment.SetEnvironmentVariable("FTD2XX_STUB_DEVICES", list);
    }

    /// <summary>
    /// Each call points the trace at a new empty temporary file, so a test that reads it back sees
    /// only the bus traffic that came after the call.
    /// </summary>
    private static string Trace()
    {
        string path = Path.GetTempFileName();
        Environment.SetEnvironmentVariable("FTD2XX_STUB_TRACE", path);
        return path;
    }

    /// <summary>
    /// An Intel HEX file holding each (address, bytes) pair as one data record.
    /// </summary>
    internal static string HexFile(params object[] records)
    {
        // Expects (int address, byte[] data) pairs. Each pair becomes one type-00 record with a
        // 16-bit address and no extended-address record, so addresses above 0xFFFF and more than
        // 255 bytes per record cannot be expressed.
        StringBuilder text = new StringBuilder();
        for (int r = 0; r < records.Length; r += 2)
        {
            int address = (int)records[r];
            byte[] data = (byte[])records[r + 1];
            // The record bytes are: length, address high, address low, record type 0, then the
            // data.
            List<byte> record = new List<byte> { (byte)data.Length, (byte)(address >> 8), (byte)address, 0 };
            record.AddRange(data);
            // The checksum is the two's complement of the byte sum. For example, HexFile(0x4000,
            // {0x11, 0x22}) sums 0x02+0x40+0x00+0x00+0x11+0x22 = 0x75, giving 0x8B and the line
            // ":0240000011228B".
            record.Add((byte)-record.Sum(b => b));
            text.Append(':').Append(BitConverter.ToString(record.ToArray()).Replace("-", "")).Append('\n');
        }
        string path = Path.GetTempFileName();
        // Both HEX readers reject a file without the end-of-file record, so it is always appended.
        File.WriteAllText(path, text.Append(":00000001FF\n").ToString());
        return path;
    }

    /// <summary>
    /// A session on the given kits, started as the host does, with the target reset into Debug
    /// mode; disposing it ends the session.
    /// </summary>
    private sealed class Session : IDisposable
    {
        /// <summary>
        /// If InitializeTarget fails, the Assert throws inside the constructor, so the using block
        /// never receives an object and Dispose is not called.
        /// </summary>
        public Session(string devices, Options options)
        {
            Devices(devices);
            Globals.ProjectOptions = options;
            // Clears a board ID left by an earlier test, so InitializeTarget's choice of kit is
            // not steered by it.
            Globals.DefaultBoardID = null;
            Assert.True(Module1.InitializeTarget());
            Globals.Debugger.ResetTarget();
        }

        public void Dispose()
        {
            // UninitializeTarget clears TargetBoard and Debugger and disables the manager, as
            // SessionTakesTheDefaultBoardAndEndsCleanly checks, so the next test starts from
            // nothing.
            Module1.UninitializeTarget();
        }
    }

    /// <summary>
    /// Flash lines are read in Program mode. The helper leaves the target in that mode, and debug
    /// calls made there throw until the target is reset again.
    /// </summary>
    private static byte[] FlashLine(int address)
    {
        Globals.TargetBoard.Reset(OperationMode.Program);
        return Globals.TargetBoard.FlashLineRead(address);
    }

    [Fact]
    public void MemoryMapHandsTheHostFourRanges()
    {
        // Cleared first so the count reflects only this call and not ranges added by an earlier
        // one.
        Module1.MemoryMap.Clear();
        Module1.ConfigureMemoryMap();
        Assert.Equal(4, Module1.MemoryMap.Count);
        MemoryRange code = Module1.MemoryMap[2];
        // The third range is the code space: tag 0xFF000000, start 0, length 64 KiB.
        Assert.Equal(new uint[] { 0xFF000000u, 0u, 65536u }, new[] { code.Space, code.Start, code.Length });
        Assert.Equal(3, code.Attributes);
    }

    [Fact]
    public void SessionTakesTheDefaultBoardAndEndsCleanly()
    {
        TYPEUNION value = new TYPEUNION();
        // With no session running, register access answers -1.
        Assert.Equal(-1, Module1.AG_RegAcc(1, 0, &value));

        Devices("KIT00001,KIT00002");
        Globals.ProjectOptions = Options.Default;
        // The lowercase ID still selects KIT00002, so the board ID is matched without regard to
        // case.
        Globals.DefaultBoardID = "kit00002";
        Assert.True(Module1.InitializeTarget());
        Assert.Equal("KIT00002", Globals.TargetBoard.SerialNumber);
        Globals.Debugger.ResetTarget();
        Assert.Equal(0, Module1.AG_RegAcc(1, 0, &value));

        Assert.True(Module1.UninitializeTarget());
        Assert.Null(Globals.TargetBoard);
        Assert.Null(Globals.Debugger);
        Assert.False(MasterBoardManager.Instance.Enabled);
        // After the session ends, the same call is refused again with -1.
        Assert.Equal(-1, Module1.AG_RegAcc(1, 0, &value));
    }

    [Fact]
    public void SessionThroughTheGpioConnectorUsesTheProgrammer()
    {
        // Before the session, the programmer firmware is started on KIT00003 through a bare
        // manager. Disabling the manager afterwards closes the port, so the session can open it
        // again.
        Devices("KIT00003");
        MasterBoardManager.Instance.Enabled = true;
        MasterBoard board = MasterBoardManager.Instance.GetConnectedMasterBoards()[0];
        board.OpenPortA();
        FlashProgrammerToolkit.EnsureProgrammerIsRunning(board, false, false);
        MasterBoardManager.Instance.Enabled = false;

        Options options = Options.Default;
        options.UseProgrammingConnector = true;
        // The trace starts after the firmware check, so only traffic from session start, the
        // register write and session end is searched.
        string trace = Trace();
        using (new Session("KIT00003", options))
        {
            Assert.True(Globals.TargetBoard.UseProgrammerFw);
            TYPEUNION value = new TYPEUNION();
            value.Byte = 0x42;
            // Access code 20 is the accumulator, which on this core is SFR 0xE0, so the write
            // shows up there.
            Assert.Equal(0, Module1.AG_RegAcc(2, 20, &value));
            Assert.Equal(0x42, Globals.TargetBoard.ReadSfr(0xE0));
        }
        string[] lines = File.ReadAllLines(trace);
        Assert.Contains("W 6C D3", lines);
        Assert.Contains("TARGET RESET Debug", lines);
        Assert.Contains("W 6C D4", lines);
    }

    [Fact]
    public void AG_RegAccReadsAndWritesRegisters()
    {
        using (new Session("KIT00001", Options.Default))
        {
            TYPEUNION value = new TYPEUNION();
            value.Byte = 0x5A;
            // Access type 2 writes and 1 reads. Code 3 is R3, 20 the accumulator, 24 the 16-bit
            // DPTR (through UShort) and 0x500 the PC (through Int).
            Assert.Equal(0, Module1.AG_RegAcc(2, 3, &value));
            value.Byte = 0x77;
            Assert.Equal(0, Module1.AG_RegAcc(2, 20, &value));
            value.UShort = 0x1234;
            Assert.Equal(0, Module1.AG_RegAcc(2, 24, &value));
            // The PC value carries the code-space tag 0xFF000000 from the memory map in its top
            // byte. Only the low 16 bits, 0x4321, reach the target's program counter.
            value.Int = unchecked((int)0xFF004321);
            Assert.Equal(0, Module1.AG_RegAcc(2, 0x500, &value));

            Registers8051 registers = Globals.TargetBoard.ReadRegisters();
            Assert.Equal(new[] { 0x5A, 0x77, 0x1234, 0x4321 }, new[] { (int)registers.registers[3], registers.accumulator, registers.dataPointer, registers.programCounter });

            // The written values must still read back after the target has been stepped once.
            Globals.Debugger.SingleStep(0);
            Assert.Equal(0, Module1.AG_RegAcc(1, 3, &value));
            Assert.Equal(0x5A, value.Byte);
            Assert.Equal(0, Module1.AG_RegAcc(1, 24, &value));
            Assert.Equal(0x1234, value.UShort);
            Assert.Equal(0, Module1.AG_RegAcc(1, 0x500, &value));
            // The PC read returns the tagged value, 0xFF004321, not the bare 0x4321.
            Assert.Equal(unchecked((int)0xFF004321), value.Int);
        }
    }

    [Fact]
    public void AG_RegAccAnswers3ForUnknownCodesAnd1WhileRunning()
    {
        using (new Session("KIT00001", Options.Default))
        {
            TYPEUNION value = new TYPEUNION();
            // Unknown register codes 99 for read or write, and the unknown access type 7, all
            // answer 3.
            Assert.Equal(3, Module1.AG_RegAcc(1, 99, &value));
            Assert.Equal(3, Module1.AG_RegAcc(2, 99, &value));
            Assert.Equal(3, Module1.AG_RegAcc(7, 0, &value));

            PmaDebugger debugger = Globals.Debugger;
            Thread run = new Thread(delegate() { debugger.RunInterruptible(); });
            run.Start();
            // Waits until the run has actually started. A query made before that would find a
            // halted target and answer 0 rather than 1.
            while (!debugger.IsTargetRunning)
                Thread.Sleep(1);
            Assert.Equal(1, Module1.AG_RegAcc(1, 0, &value));
            debugger.StopRunning();
            // StopRunning makes RunInterruptible return, and Join keeps the session from ending
            // while the run thread still uses the debugger.
            run.Join();
        }
    }

    [Fact]
    public void UpdateRegisterSetsPswBitsAndTheHostPcCell()
    {
        int pcCell = 0;
        // The driver writes the host's PC cell through this pointer, so it is set before the
        // session starts.
        Module1.uVisionPc = &pcCell;
        using (new Session("KIT00001", Options.Default))
        {
            REGISTERITEM item = new REGISTERITEM();
            TYPEUNION value = new TYPEUNION();
            item.Id = 256;
            Assert.Equal(0, Module1.UpdateRegister(&item, &value));
            item.Id = 259;
            value.Byte = 0xFF;
            // Only the value's low bit counts here: 0xFF sets PSW (SFR 0xD0) to 0x04, and 0xFE
            // clears it back to 0x00.
            Assert.Equal(0, Module1.UpdateRegister(&item, &value));
            Assert.Equal(0x04, Globals.TargetBoard.ReadSfr(0xD0));
            value.Byte = 0xFE;
            Assert.Equal(0, Module1.UpdateRegister(&item, &value));
            Assert.Equal(0x00, Globals.TargetBoard.ReadSfr(0xD0));

            item.Id = 17;
            value.Byte = 0x99;
            // Item 17 writes SFR 0xF0, the B register.
            Assert.Equal(0, Module1.UpdateRegister(&item, &value));
            Assert.Equal(0x99, Globals.TargetBoard.ReadSfr(0xF0));

            item.Id = 20;
            value.Int = 0x4444;
            // Item 20 sets the PC in two places. The host cell gets the tagged 0xFF004444, and the
            // target's PC gets 0x4444.
            Assert.Equal(0, Module1.UpdateRegister(&item, &value));
            Assert.Equal(unchecked((int)0xFF004444), pcCell);
            Assert.Equal(0x4444, Globals.TargetBoard.ReadPc());

            item.Id = 300;
            // An item ID outside the handled ones returns -1.
            Assert.Equal(-1, Module1.UpdateRegister(&item, &value));
        }
    }

    [Fact]
    public void RunControlStepsRunsAndResets()
    {
        using (new Session("KIT00001", Options.Default))
        {
            PmaDebugger debugger = Globals.Debugger;
            Globals.TargetBoard.SetPc(0x4000);
            Assert.Equal(0x4003, debugger.SingleStep(3));
            // Both step-wise and full runs stop at the first listed address they reach and return
            // that PC.
            Assert.Equal(0x4005, debugger.RapidSingleStepping(new List<int> { 0x4005 }));
            Assert.Equal(0x4020, debugger.RunUntil(new List<int> { 0x4020 }));
            Assert.Equal(0x4030, debugger.RunUntil(new List<int> { 0x4030, 0x4A12 }));
            // With two breakpoints, the second one, 0x4A12, is placed in SFRs 0x9D (high byte
            // 0x4A) and 0x9C (low byte 0x12) while the run stops at the first, 0x4030.
            Assert.Equal(new[] { 0x4A, 0x12 }, new[] { Globals.TargetBoard.ReadSfr(0x9D), Globals.TargetBoard.ReadSfr(0x9C) });

            Thread stopper = new Thread(delegate() { Thread.Sleep(100); debugger.StopRunning(); });
            stopper.Start();
            // The run ends through StopRunning from another thread after 100 ms, and returns the
            // unchanged PC 0x4030.
            Assert.Equal(0x4030, debugger.RunInterruptible());
            stopper.Join();
            Assert.False(debugger.IsTargetRunning);

            // ResetTarget returns the PC after reset, which is 0.
            Assert.Equal(0, debugger.ResetTarget());
            // Right after a reset, a breakpoint at the reset address is reported without a step.
            Assert.Equal(0, debugger.RapidSingleStepping(new List<int> { 0 }));
            // Once the target has run since the reset, a breakpoint at the PC is stepped off.
            debugger.ResetTarget();
            Assert.Equal(0x4020, debugger.RunUntil(new List<int> { 0x4020 }));
            // Starting at 0x4020 with breakpoints at 0x4020 and 0x4021, the breakpoint under the
            // PC is stepped off, so the call stops at 0x4021.
            Assert.Equal(0x4021, debugger.RapidSingleStepping(new List<int> { 0x4020, 0x4021 }));
        }
    }

    [Fact]
    public void MemoryWindowsKeepTheirCachesUntilTheTargetRuns()
    {
        using (new Session("KIT00001", Options.Default))
        {
            PmaDebugger debugger = Globals.Debugger;
            MasterBoard board = Globals.TargetBoard;
            byte[] bytes = { 1, 2, 3, 4, 5, 6, 7, 8 };
            byte[] back = new byte[0x20];
            fixed (byte* p = bytes)
            fixed (byte* q = back)
            {
                // The write goes straight through to the target, as the block read below shows.
                debugger.WriteIdataMemory(0x30, p, 2);
                Assert.Equal(new byte[] { 1, 2 }, board.ReadIdataBlock(0x30, 2));
                board.SetIdata(0x30, 9);
                debugger.ReadIdataMemory(0x30, q, 1, false);
                // The target now holds 9, but the debugger still returns its cached 1. Bit 0x8000
                // of the data attribute marks the address as cached.
                Assert.Equal(1, back[0]);
                Assert.NotEqual(0, debugger.GetDataAttribute(0x30) & 0x8000);
                debugger.SingleStep(1);
                // Stepping the target drops the cache, so the next read fetches 9 from the target.
                Assert.Equal(0, debugger.GetDataAttribute(0x30) & 0x8000);
                debugger.ReadIdataMemory(0x30, q, 1, false);
                Assert.Equal(9, back[0]);

                // An SFR window starting below 0x80 starts at 0x80.
                debugger.WriteSfrMemory(0x7F, p, 2);
                // The two bytes meant for 0x7F and 0x80 put the first byte, 1, at 0x80.
                Assert.Equal(1, board.ReadSfr(0x80));
                board.SetSfr(0x80, 0x33);
                debugger.ReadSfrMemory(0x70, q, 0x20, true);
                // A read from 0x70 likewise begins at SFR 0x80, so back[0] holds that SFR's
                // current 0x33.
                Assert.Equal(0x33, back[0]);

                // The XDATA window ends at 0x10.
                board.SetXData(0x10, 0xEE);
                debugger.WriteXdataMemory(12, p, 8);
                // Of the 8 bytes at 12, only 1 to 4 land at 12 to 15. Address 0x10 keeps the 0xEE
                // set above.
                Assert.Equal(4, board.ReadXData(15));
                Assert.Equal(0xEE, board.ReadXData(0x10));

                debugger.WriteCodeMemory(0x3FFF, p, 3);
                debugger.ReadCodeMemory(0x3FFF, q, 3);
                // 0x3FFF lies below the flash at 0x4000. Its byte is neither written nor read and
                // shows as 0, while 2 and 3 land at 0x4000 and 0x4001.
                Assert.Equal(new byte[] { 0, 2, 3 }, back.Take(3).ToArray());
            }
        }
    }

    [Fact]
    public void DownloadToFlashProgramsAndVerifiesTheHexFile()
    {
        using (new Session("KIT00001", Options.Default))
        {
            byte[] data = { 0x02, 0x40, 0x40, 0xE4, 0xF5, 0xA0 };
            Globals.ProjectHexFile = HexFile(0x4000, data);
            // With the default options, the download erases, programs, verifies and runs, so the
            // target ends in Normal mode.
            Assert.True(Module1.DownloadToFlash());
            Assert.Equal(OperationMode.Normal, Globals.TargetBoard.OperationMode);
            Assert.Equal(data, FlashLine(0x4000).Take(data.Length).ToArray());

            // A custom hex file instead of the project's.
            Globals.ProjectOptions.UseProjectHexFile = false;
            Globals.ProjectOptions.CustomHexFilePath = HexFile(0x4020, data);
            Assert.True(Module1.DownloadToFlash());
            Assert.Equal(data, FlashLine(0x4020).Take(data.Length).ToArray());
            // The second download's erase wiped the first program, so 0x4000 now reads as erased
            // 0xFF.
            Assert.Equal(0xFF, FlashLine(0x4000)[0]);
        }
    }

    [Fact]
    public void DownloadToFlashSkipsEachStepThatIsOff()
    {
        using (new Session("KIT00001", Options.Default))
        {
            Globals.ProjectHexFile = HexFile(0x4000, new byte[] { 0x11, 0x22 });
            // The first download puts 0x11 0x22 at 0x4000 as the baseline.
            Assert.True(Module1.DownloadToFlash());

            // Erasing or programming would change the flash, and a verify would fail on it.
            Options options = Globals.ProjectOptions;
            options.EraseFlash = false;
            options.ProgramFlash = false;
            options.VerifyFlash = false;
            options.RunAfterDownload = false;
            Globals.ProjectHexFile = HexFile(0x4000, new byte[] { 0x33, 0x44 });
            Assert.True(Module1.DownloadToFlash());
            // The call still succeeds with every step off. Because run-after-download is off, the
            // target stays in Program mode.
            Assert.Equal(OperationMode.Program, Globals.TargetBoard.OperationMode);
            Assert.Equal(new byte[] { 0x11, 0x22 }, FlashLine(0x4000).Take(2).ToArray());
        }
    }

    [Fact]
    public void SectorLeftOutOfTheEraseKeepsItsBytes()
    {
        using (new Session("KIT00001", Options.Default))
        {
            // Fills lines in three places: 0x4000, 0x5800 and 0x5840.
            Globals.ProjectHexFile = HexFile(0x4000, new byte[] { 0x11 }, 0x5800, new byte[] { 0x55 }, 0x5840, new byte[] { 0x66 });
            Assert.True(Module1.DownloadToFlash());

            Globals.ProjectOptions.EraseUserDataSector1 = false;
            Globals.ProjectHexFile = HexFile(0x4000, new byte[] { 0x22 });
            Assert.True(Module1.DownloadToFlash());
            Assert.Equal(0x22, FlashLine(0x4000)[0]);
            Assert.Equal(0x55, FlashLine(0x5800)[0]);
            // With user data sector 1 left out of the erase, 0x5800 keeps 0x55, while 0x5840 is
            // erased like the program at 0x4000. The two addresses therefore lie in different
            // erase sectors.
            Assert.Equal(0xFF, FlashLine(0x5840)[0]);
        }
    }

    [Fact]
    public void VerifyFlashNamesTheFirstAddressThatDiffers()
    {
        using (new Session("KIT00001", Options.Default))
        {
            Globals.ProjectHexFile = HexFile(0x4040, new byte[] { 0x11, 0x22, 0x33 });
            Assert.True(Module1.DownloadToFlash());
            // VerifyFlash reads flash, so the target goes into Program mode first.
            Globals.TargetBoard.Reset(OperationMode.Program);
            PmaHexFile other = new PmaHexFile(HexFile(0x4040, new byte[] { 0x11, 0x23, 0x34 }));
            Exception e = Assert.Throws<Exception>(() => FlashProgrammerToolkit.VerifyFlash(Globals.TargetBoard, other, false));
            // The files differ at 0x4041 (0x22 against 0x23) and 0x4042. Only the first difference
            // is named.
            Assert.Contains("0x4041", e.Message);
        }
    }

    [Fact]
    public void ProgramFlashLocksTheChosenSectors()
    {
        using (new Session("KIT00001", Options.Default))
        {
            MasterBoard board = Globals.TargetBoard;
            board.Reset(OperationMode.Program);
            FlashProgrammerToolkit.EraseFlash(board, true, true, true, false);
            // The trace starts after the erase, so only the programming traffic is searched.
            string trace = Trace();
            FlashProgrammerToolkit.ProgramFlash(board, new PmaHexFile(HexFile(0x4000, new byte[] { 1 })), true, true, false);
            // The frame's CRC is good: ProgramFlash's closing status check would throw otherwise.
            Assert.Contains(File.ReadAllLines(trace), line => line.StartsWith("W 6C A5 03 "));
        }
    }

    [Fact]
    public void ProgrammerFirmwareIsLoadedWhenMissingAndLeftWhenCurrent()
    {
        Devices("KIT00004");
        MasterBoardManager.Instance.Enabled = true;
        try
        {
            MasterBoard board = MasterBoardManager.Instance.GetConnectedMasterBoards()[0];
            board.OpenPortA();
            board.Reset(OperationMode.Program);
            // Erasing these sectors removes the programmer firmware, so the first ensure call
            // below must load it.
            board.EraseSectors(7);

            Assert.True(FlashProgrammerToolkit.EnsureProgrammerIsRunning(board, false, false));
            Assert.True(board.IsProgrammerResponding());
            Assert.Equal(0x0100, board.GetProgrammerVersion());

            string trace = Trace();
            Assert.True(FlashProgrammerToolkit.EnsureProgrammerIsRunning(board, false, false));
            // A second ensure call finds the current version running and leaves it, so the target
            // is never reset into Program mode.
            Assert.DoesNotContain("RESET Program", File.ReadAllLines(trace));
        }
        finally
        {
            // No Session exists here to disable the manager, so the test does it itself.
            MasterBoardManager.Instance.Enabled = false;
        }
    }

    [Fact]
    public void GetTargetRevisionReadsTheRomAnswer()
    {
        using (new Session("KIT00001", Options.Default))
        {
            // Reads the target's revision, 0x00A2, from its ROM.
            Assert.Equal(0x00A2, FlashProgrammerToolkit.GetTargetRevision(Globals.TargetBoard, false));
        }
    }

    [Fact]
    public void SetupFormLimitsBoardAndConnectorChoice()
    {
        using (SetupForm form = new SetupForm())
        {
            form.UseProgrammingConnector = true;
            form.EnableDeviceSelection = false;
            form.EnableConnectorSelection = false;
            // Switching selection off greys out both controls but keeps the connector choice
            // already made.
            Assert.False(form.Controls.Find("selectDevice", true)[0].Enabled);
            Assert.False(form.Controls.Find("useProgrammingConnector", true)[0].Enabled);
            Assert.True(form.UseProgrammingConnector);
            form.EnableDeviceSelection = true;
            Assert.True(form.Controls.Find("selectDevice", true)[0].Enabled);
        }
    }

    [Fact]
    public void DeviceSelectionFormFollowsBoardsThatComeAndGo()
    {
        Devices("KIT00001,KIT00005:blank");
        try
        {
            using (DeviceSelectionForm form = new DeviceSelectionForm())
            {
                ComboBox list = (ComboBox)form.Controls.Find("pmaUsbRfKitList", true)[0];
                // Both kits are listed, and the first one is selected.
                Assert.Equal(2, list.Items.Count);
                Assert.Equal("KIT00001", form.SelectedBoard.SerialNumber);

                Devices("KIT00005:blank");
                // After the refresh, the removed kit leaves the list and the selection moves to
                // the one that is left.
                MasterBoardManager.Instance.RefreshDeviceList();
                Assert.Equal(1, list.Items.Count);
                Assert.Equal("KIT00005", form.SelectedBoard.SerialNumber);
                // The blank kit has no readable target UID, so "-" is shown in its place.
                Assert.Equal("-", form.Controls.Find("currentBoardTargetUid", true)[0].Text);
            }
        }
        finally
        {
            // Turns the manager off whatever state the form left it in, so the next test starts
            // from a disabled manager.
            MasterBoardManager.Instance.Enabled = false;
        }
    }

    [Fact]
    public void ProgressLinesGoToStandardOutputAndSerialCallsAreRefused()
    {
        TextWriter console = Console.Out;
        StringWriter output = new StringWriter();
        // Console output is redirected only around the call, and the finally block restores it
        // even if the call throws.
        Console.SetOut(output);
        try
        {
            Messages.DisplayMessage("Target revision: 0x{0:X4}", new object[] { 0xA2 });
        }
        finally
        {
            Console.SetOut(console);
        }
        // The message is formatted with its arguments and written as one line.
        Assert.Equal("Target revision: 0x00A2" + Environment.NewLine, output.ToString());
        // Serial and history calls are not served: both answer -1.
        Assert.Equal(-1, Module1.AG_Serial(1, 0, 0, null));
        Assert.Equal(-1, Module1.AG_HistFunc(1, 0, 0, null));
    }
}
