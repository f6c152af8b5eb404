/*
 * Enables the library's singleton manager and lists the kits, opening port A of each to print its
 * extended info. On the first kit it optionally programs a hex file in Program mode and dumps 16
 * flash bytes at 0x4000. It then resets into Debug mode, prints the registers and disables the
 * manager. It exits with 1 when no kit is connected.
 */
using System;
using UsbRfKitLib;

// Lists the kits with the library and driver versions and each kit's extended info, programs a
// hex file with ProgramPma, reads it back, then resets into Debug mode and prints the registers.
// Usage: KitExample.exe [hex file]
internal static class KitExample
{
    private static int Main(string[] args)
    {
        MasterBoardManager manager = MasterBoardManager.Instance;
        // The manager is enabled before enumeration and disabled again just before a successful
        // exit.
        manager.Enabled = true;
        MasterBoard[] boards = manager.GetConnectedMasterBoards();
        Console.WriteLine("Library {0}, FTDI library {1}, {2} kit(s)", manager.ServerVersion, manager.FtdiLibraryVersion, boards.Length);
        if (boards.Length == 0)
            return 1;

        foreach (MasterBoard kit in boards)
        {
            kit.OpenPortA();
            UsbRfKitExtendedInfo info = kit.GetExtendedInfo();
            // A null extended info prints as a fixed text, and the UID is printed as 12 hex
            // digits.
            Console.WriteLine("{0} \"{1}\" VID {2:X4} PID {3:X4}: {4}", kit.SerialNumber, kit.Description, kit.VendorId, kit.ProductId,
                info == null ? "no extended info" : string.Format("made {0:d}, board {1}, manufacturer rev {2}, ASIC rev {3}, UID {4:X12}",
                    info.ProductionDate, info.BoardRevision, info.ManufacturerRevisionNumber, info.AsicRevisionNumber, info.PmaUid));
        }
        Console.WriteLine("FTDI driver {0}", manager.FtdiDriverVersion);

        MasterBoard board = boards[0];
        if (args.Length > 0)
        {
            // The Program-mode reset comes before ProgramPma; the Debug-mode reset below runs
            // whether or not a file was given.
            board.Reset(OperationMode.Program);
            board.ProgramPma(args[0]);
            Console.WriteLine("Programmed {0}; flash at 0x4000: {1}", args[0], BitConverter.ToString(board.FlashBlockRead(0x4000, 16)));
        }

        board.Reset(OperationMode.Debug);
        Registers8051 regs = board.ReadRegisters();
        // BitConverter.ToString prints the register bytes as dash-separated hex pairs.
        Console.WriteLine("PC={0:X4} PSW={1:X2} A={2:X2} B={3:X2} SP={4:X2} DPTR={5:X4} R0-R7={6}", regs.programCounter, regs.programStatusWord,
            regs.accumulator, regs.registerB, regs.stackPointer, regs.dataPointer, BitConverter.ToString(regs.registers));

        manager.Enabled = false;
        return 0;
    }
}
