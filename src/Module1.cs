/*
 * Connects the debugger to a PMA starter-kit board, serves register reads and writes for the
 * host's callbacks, runs flash downloads and shows the setup, board-choice and flash dialogs.
 * InitializeTarget stores the board in Globals.TargetBoard and a PmaDebugger in Globals.Debugger,
 * and sets isTargetConnected. The register callbacks use that state and return -1 until it is set.
 * UninitializeTarget clears all three. A caught exception in a register callback clears
 * isTargetConnected, and so does OnTargetLost. The dialogs copy Globals.ProjectOptions into a form
 * and write the form's values back only when it closes with OK.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;
using MonPma;
using UsbRfKitLib;

internal partial class Module1
{
    internal static void ConfigureMemoryMap()
    {
        dv(0xF0000000u, 128u, 128u, 6);
        dv(0xF3000000u, 0u, 256u, 6);
        dv(0xFF000000u, 0u, 65536u, 3);
        dv(0u, 0u, 65536u, 7);
    }

    /// <summary>
    /// Returns -1 when isTargetConnected is false or on failure, 1 while the target runs, 3 for an
    /// unknown calling code or register code, and 0 on success. Any exception clears
    /// isTargetConnected, so later calls return -1.
    /// </summary>
    internal static unsafe int AG_RegAcc(ushort uV3CallingCode, uint registerCode, TYPEUNION* item)
    {
        try
        {
            if (!isTargetConnected)
                return -1;

            if (Globals.Debugger.IsTargetRunning)
                return 1;

            int result = 0;
            // Writes below read the whole register set, change one field and assign the set back
            // through the Registers property, so the debugger gets the change only through that
            // assignment.
            Registers8051 registers;

            switch (uV3CallingCode)
            {
                // Reads store a width that depends on the register. Codes 0..7 and 20 store one
                // byte, 24 stores 16 bits and 0x500 stores 32 bits. For 0x500 the top byte is set
                // to 0xFF, so a program counter of 0x1234 comes out as 0xFF001234. The & 7 keeps
                // the array index in 0..7.
                case 1:
                    if (registerCode <= 7)
                        *(byte*)item = Globals.Debugger.Registers.registers[registerCode & 7];
                    else if (registerCode == 20)
                        *(byte*)item = (byte)Globals.Debugger.Registers.accumulator;
                    else if (registerCode == 24)
                        *(short*)item = (short)Globals.Debugger.Registers.dataPointer;
                    else if (registerCode == 0x500)
                        *(int*)item = Globals.Debugger.Registers.programCounter | unchecked((int)0xFF000000);
                    else
                        result = 3;
                    break;

                // Writes mirror the read codes. For 0x500 the & 0xFFFF drops the 0xFF top byte
                // added on read, so 0xFF001234 stores 0x1234.
                case 2:
                    if (registerCode <= 7)
                    {
                        registers = Globals.Debugger.Registers;
                        registers.registers[registerCode & 7] = *(byte*)item;
                        Globals.Debugger.Registers = registers;
                    }
                    else if (registerCode == 20)
                    {
                        registers = Globals.Debugger.Registers;
                        registers.accumulator = *(byte*)item;
                        Globals.Debugger.Registers = registers;
                    }
                    else if (registerCode == 24)
                    {
                        registers = Globals.Debugger.Registers;
                        registers.dataPointer = *(ushort*)item;
                        Globals.Debugger.Registers = registers;
                    }
                    else if (registerCode == 0x500)
                    {
                        registers = Globals.Debugger.Registers;
                        registers.programCounter = *(int*)item & 0xFFFF;
                        Globals.Debugger.Registers = registers;
                    }
                    else
                    {
                        result = 3;
                    }
                    break;

                // Any calling code other than 1 (read) or 2 (write) returns 3 and touches no
                // register.
                default:
                    result = 3;
                    break;
            }

            return result;
        }
        catch (Exception exception)
        {
            Messages.Error("Target lost!", exception);
            isTargetConnected = false;
            return -1;
        }
    }

    /// <summary>
    /// Only writes the calling code as four hex digits to the debug output and returns -1. The
    /// other arguments are not read.
    /// </summary>
    internal static unsafe int AG_Serial(ushort uV3CallingCode, uint serialNumber, uint numOfChars, void* uV3VoidPointer)
    {
        Debug.WriteLine(string.Format("AG_Serial: uV3CallingCode=0x{0:X4};...", uV3CallingCode));
        return -1;
    }

    /// <summary>
    /// Like AG_Serial, this logs the calling code, ignores the other arguments and returns -1.
    /// </summary>
    internal static unsafe int AG_HistFunc(uint uV3CallingCode, int index, int direction, void* uV3VoidPointer)
    {
        Debug.WriteLine(string.Format("AG_HistFunc: uV3CallingCode=0x{0:X4};...", uV3CallingCode));
        return -1;
    }

    /// <summary>
    /// Writes one register from TypeUnion, using the same -1 and 1 returns as AG_RegAcc. The ids
    /// here differ from AG_RegAcc's codes: here 16 is the accumulator and 20 the program counter,
    /// while AG_RegAcc uses 20 for the accumulator. Id 24 is not accepted here.
    /// </summary>
    internal static unsafe int UpdateRegister(REGISTERITEM* item, TYPEUNION* TypeUnion)
    {
        try
        {
            if (!isTargetConnected)
                return -1;

            if (Globals.Debugger.IsTargetRunning)
                return 1;

            Registers8051 registers = Globals.Debugger.Registers;
            // The register id is a 16-bit value read from byte offset 3 of the item, not from its
            // start.
            ushort registerId = *(ushort*)((byte*)item + 3);

            if (registerId <= 7)
            {
                registers.registers[registerId & 7] = *(byte*)TypeUnion;
            }
            else if (registerId == 16)
            {
                registers.accumulator = *(byte*)TypeUnion;
            }
            else if (registerId == 17)
            {
                registers.registerB = *(byte*)TypeUnion;
            }
            else if (registerId == 18)
            {
                registers.stackPointer = *(byte*)TypeUnion;
            }
            else if (registerId == 19)
            {
                registers.dataPointer = *(ushort*)TypeUnion;
            }
            else if (registerId == 20)
            {
                registers.programCounter = *(int*)TypeUnion & 0xFFFF;
            }
            else if (registerId == 256)
            {
                registers.programStatusWord = *(byte*)TypeUnion;
            }
            else if (registerId >= 257 && registerId <= 264)
            {
                int bit = registerId - 257;
                int cleared = registers.programStatusWord & ~(1 << bit);
                registers.programStatusWord = (byte)(((*(byte*)TypeUnion & 1) << bit) | cleared);
            }
            else
            {
                // An unknown id returns before the assignment below, so neither the debugger nor
                // uVisionPc changes.
                return -1;
            }

            // The changed set is stored once, after the id is matched. Then the program counter is
            // written through uVisionPc with the 0xFF top byte, in the same form AG_RegAcc returns
            // for code 0x500.
            Globals.Debugger.Registers = registers;
            *(int*)uVisionPc = registers.programCounter | unchecked((int)0xFF000000);
            return 0;
        }
        catch (Exception exception)
        {
            Messages.Error("Target lost!", exception);
            isTargetConnected = false;
            return -1;
        }
    }

    /// <summary>
    /// Does what the register callbacks' catch blocks do, for callers that catch the exception
    /// themselves.
    /// </summary>
    internal static void OnTargetLost(Exception exception)
    {
        Messages.Error("Target lost!", exception);
        isTargetConnected = false;
    }

    internal static bool InitializeTarget()
    {
        MasterBoardManager manager = null;
        MasterBoard board = null;

        try
        {
            manager = MasterBoardManager.Instance;
            // The filtering and window handle are set while the manager is off, then it is
            // switched on before boards are listed.
            manager.Enabled = false;
            manager.IsMessageFilteringEnabled = false;
            manager.WindowHandle = IntPtr.Zero;
            manager.Enabled = true;

            // A board whose serial number matches DefaultBoardID, ignoring case, is taken first.
            MasterBoard[] boards = manager.GetConnectedMasterBoards();
            for (int i = 0; i < boards.Length; i++)
            {
                if (string.Equals(boards[i].SerialNumber, Globals.DefaultBoardID, StringComparison.InvariantCultureIgnoreCase))
                {
                    board = boards[i];
                    break;
                }
            }

            // With no match, a single connected board is taken and several open the selection
            // dialog. If the dialog is cancelled, board stays null and the method returns false
            // without an exception. With no boards at all, an error is shown and false is
            // returned.
            if (board == null)
            {
                if (boards.Length == 1)
                    board = boards[0];
                else if (boards.Length > 1)
                    board = SelectBoard();
                else
                    Messages.Error("No PMA Starter Kits found.");
            }

            if (board != null)
            {
                board.OpenPortA();

                if (Globals.ProjectOptions.UseProgrammingConnector)
                {
                    // If the programmer firmware cannot be brought up, this returns false before
                    // the board or debugger is stored. Switching the manager off closes the port.
                    if (!FlashProgrammerToolkit.EnsureProgrammerIsRunning(board, true, true))
                    {
                        manager.Enabled = false;
                        return false;
                    }

                    board.UseProgrammerFw = true;
                    board.EnableProgrammerInterface();
                }
                else
                {
                    board.UseProgrammerFw = false;
                }

                // Board, debugger and flag are stored only after the port and any programmer setup
                // have succeeded.
                Globals.TargetBoard = board;
                Globals.Debugger = new PmaDebugger(board);
                isTargetConnected = true;
            }
        }
        catch (Exception exception)
        {
            // On failure the manager is switched off and any stored board and debugger are
            // cleared, so the return below is false.
            Messages.Error("Could not access target board.", exception);
            manager.Enabled = false;
            Globals.TargetBoard = null;
            if (Globals.Debugger != null)
            {
                Globals.Debugger.Dispose();
                Globals.Debugger = null;
            }
        }

        return Globals.TargetBoard != null;
    }

    /// <summary>
    /// The finally block clears the flag, the board and the debugger and switches the manager off
    /// whether or not closing succeeded. False means only that disabling or closing threw.
    /// </summary>
    internal static bool UninitializeTarget()
    {
        MasterBoard board = Globals.TargetBoard;

        try
        {
            if (board != null)
            {
                // The programmer interface is disabled only when the current options ask for the
                // programming connector.
                if (Globals.ProjectOptions.UseProgrammingConnector)
                {
                    board.DisableProgrammerInterface();
                    board.UseProgrammerFw = false;
                }

                board.ClosePortA();
            }

            return true;
        }
        catch (Exception exception)
        {
            Messages.Debug("Failed to uninitialize target.", exception);
            return false;
        }
        finally
        {
            isTargetConnected = false;
            MasterBoardManager.Instance.Enabled = false;
            Globals.TargetBoard = null;
            if (Globals.Debugger != null)
            {
                Globals.Debugger.Dispose();
                Globals.Debugger = null;
            }
        }
    }

    /// <summary>
    /// Uses the board stored by InitializeTarget. The hex path comes from the project or from the
    /// custom path, depending on the option.
    /// </summary>
    internal static bool DownloadToFlash()
    {
        try
        {
            Options options = Globals.ProjectOptions;
            MasterBoard board = Globals.TargetBoard;
            string hexFilePath = options.UseProjectHexFile ? Globals.ProjectHexFile : options.CustomHexFilePath;

            int targetRevision = FlashProgrammerToolkit.GetTargetRevision(board, true);
            Messages.DisplayMessage("Target revision: 0x{0:X4}", new object[] { targetRevision });
            Messages.DisplayMessage("Loading hex file \"{0}\"", new object[] { hexFilePath });

            // The hex file object is built before the board is reset into program mode.
            PmaHexFile hexFile = new PmaHexFile(hexFilePath);
            board.Reset(OperationMode.Program);

            // Erase, program and verify each run only when enabled, in that order. An exception in
            // any of them skips the later steps and returns false.
            if (options.EraseFlash)
                FlashProgrammerToolkit.EraseFlash(board, options.EraseCodeSector, options.EraseUserDataSector1, options.EraseUserDataSector2, true);

            if (options.ProgramFlash)
                FlashProgrammerToolkit.ProgramFlash(board, hexFile, options.LockSector0, options.LockSector1, true);

            if (options.VerifyFlash)
                FlashProgrammerToolkit.VerifyFlash(board, hexFile, true);

            // Without RunAfterDownload, no reset to normal mode is done here.
            if (options.RunAfterDownload)
                board.Reset(OperationMode.Normal);

            return true;
        }
        catch (Exception exception)
        {
            Messages.Error("Download failed", exception);
            return false;
        }
    }

    /// <summary>
    /// Opens the limited setup dialog; the menu argument is not read.
    /// </summary>
    internal static unsafe void OnSetupMenu(DyMenu* DynamicMenu)
    {
        ShowSetupDialog(true);
    }

    internal static MasterBoard SelectBoard()
    {
        using (DeviceSelectionForm form = new DeviceSelectionForm())
        {
            // Cancelling returns null. The choice becomes the default only when the form's
            // use-as-default box is set.
            if (form.ShowDialog() != DialogResult.OK)
                return null;

            MasterBoard board = form.SelectedBoard;
            if (board != null && form.UseAsDefault)
                Globals.DefaultBoardID = board.SerialNumber;

            return board;
        }
    }

    internal static bool ShowSetupDialog(bool isLimitedDialog)
    {
        using (SetupForm form = new SetupForm())
        {
            Options options = Globals.ProjectOptions;

            form.CacheData = options.CacheData;
            form.CacheIdata = options.CacheIdata;
            form.CacheXdata = options.CacheXdata;
            form.UseRealtimeDebugging = options.UseRealtimeDebugging;
            form.DisableWarning = options.DisableWarning;
            form.UseProgrammingConnector = options.UseProgrammingConnector;

            // A default board id already in Globals takes precedence over the serial number saved
            // in the options.
            if (string.IsNullOrEmpty(Globals.DefaultBoardID))
                form.CurrentSerialNumber = options.BoardSerialNumber;
            else
                form.CurrentSerialNumber = Globals.DefaultBoardID;

            // The limited dialog disables device and connector selection. Only the full dialog
            // writes those choices back below.
            form.EnableDeviceSelection = !isLimitedDialog;
            form.EnableConnectorSelection = !isLimitedDialog;

            // Cancelling leaves the options unchanged.
            if (form.ShowDialog() != DialogResult.OK)
                return false;

            options.CacheData = form.CacheData;
            options.CacheIdata = form.CacheIdata;
            options.CacheXdata = form.CacheXdata;
            options.UseRealtimeDebugging = form.UseRealtimeDebugging;
            options.DisableWarning = form.DisableWarning;

            if (!isLimitedDialog)
            {
                options.UseProgrammingConnector = form.UseProgrammingConnector;
                options.BoardSerialNumber = form.CurrentSerialNumber;
                Globals.DefaultBoardID = form.CurrentSerialNumber;
            }

            return true;
        }
    }

    internal static bool ShowFlashDownloadDialog()
    {
        using (FlashDownloadForm form = new FlashDownloadForm())
        {
            Options options = Globals.ProjectOptions;

            form.UseProjectHexFile = options.UseProjectHexFile;
            form.CustomHexFilePath = options.CustomHexFilePath;
            form.UseProgrammingConnector = options.UseProgrammingConnector;
            form.EraseFlash = options.EraseFlash;
            form.EraseCodeSector = options.EraseCodeSector;
            form.EraseUserDataSector1 = options.EraseUserDataSector1;
            form.EraseUserDataSector2 = options.EraseUserDataSector2;
            form.LockSector0 = options.LockSector0;
            form.LockSector1 = options.LockSector1;
            form.ProgramFlash = options.ProgramFlash;
            form.VerifyFlash = options.VerifyFlash;
            form.RunAfterDownload = options.RunAfterDownload;

            // Cancelling leaves every option unchanged; on OK all twelve values are written back.
            if (form.ShowDialog() != DialogResult.OK)
                return false;

            options.UseProjectHexFile = form.UseProjectHexFile;
            options.CustomHexFilePath = form.CustomHexFilePath;
            // This also overwrites UseProgrammingConnector, which InitializeTarget and
            // UninitializeTarget read.
            options.UseProgrammingConnector = form.UseProgrammingConnector;
            options.EraseFlash = form.EraseFlash;
            options.EraseCodeSector = form.EraseCodeSector;
            options.EraseUserDataSector1 = form.EraseUserDataSector1;
            options.EraseUserDataSector2 = form.EraseUserDataSector2;
            options.LockSector0 = form.LockSector0;
            options.LockSector1 = form.LockSector1;
            options.ProgramFlash = form.ProgramFlash;
            options.VerifyFlash = form.VerifyFlash;
            options.RunAfterDownload = form.RunAfterDownload;

            return true;
        }
    }
}
