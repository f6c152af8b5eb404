/*
 * Replays the host's side of a debug session against the driver in a fixed order. It loads the
 * saved options and hex path into Globals and hands Module1 a native PC cell. It then configures
 * the memory map, optionally shows the setup dialog, and initializes the target. Next it exercises
 * register access, stepping, running and memory access, then flash download, saving the options
 * and uninitializing. All state passes through the static Globals and Module1 members.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;

// Does the IDE's part, and no more: sets what the host sets, then calls the driver's entry points
// in the host's order and prints what comes back.
// Usage: HostExample.exe [saved options string] [project hex file] [--no-dialogs]
internal static unsafe class HostExample
{
    private static int Main(string[] args)
    {
        List<string> arguments = new List<string>(args);
        // Remove returns true when the flag was present, so dialogs stay on unless it is given,
        // and removing it first keeps the positional arguments at indices 0 and 1 wherever the
        // flag appeared.
        bool dialogs = !arguments.Remove("--no-dialogs");
        Globals.ProjectOptions = Options.FromString(arguments.Count > 0 ? arguments[0] : null);
        Globals.ProjectHexFile = arguments.Count > 1 ? arguments[1] : "";

        // The cell lives in unmanaged memory, so its address stays fixed for Module1 to write
        // through; AllocHGlobal does not clear memory, hence the explicit zero.
        int* pcCell = (int*)Marshal.AllocHGlobal(sizeof(int));
        *pcCell = 0;
        Module1.uVisionPc = pcCell;

        // ConfigureMemoryMap fills Module1.MemoryMap, which the loop below only prints.
        Module1.ConfigureMemoryMap();
        foreach (MemoryRange range in Module1.MemoryMap)
            Console.WriteLine("Memory range: space 0x{0:X8} start 0x{1:X} length 0x{2:X} attributes {3}", range.Space, range.Start, range.Length, range.Attributes);

        // The full setup dialog belongs to the project's options, before a session: its board
        // choice opens and closes every board's port.
        if (dialogs)
            Module1.ShowSetupDialog(false);

        // On failure the process exits with 1 before any register or debugger call.
        if (!Module1.InitializeTarget())
        {
            Console.WriteLine("InitializeTarget failed.");
            return 1;
        }
        Console.WriteLine("Target board: {0}", Globals.TargetBoard.SerialNumber);
        // The host resets the target into Debug mode when the session starts.
        Console.WriteLine("ResetTarget: PC 0x{0:X4}", Globals.Debugger.ResetTarget());

        PrintRegisters();
        REGISTERITEM item = new REGISTERITEM();
        TYPEUNION value = new TYPEUNION();
        // Per the printed label this writes the PC; the host cell is read back afterwards to show
        // whether UpdateRegister wrote through it.
        item.Id = 20;
        value.Int = 0x4010;
        Console.WriteLine("UpdateRegister(PC = 0x4010) = {0}; host PC cell 0x{1:X8}", Module1.UpdateRegister(&item, &value), *pcCell);
        value.Int = 0x5A;
        // AG_RegAcc is called with 2 for this write, while PrintRegisters calls it with 1 to read.
        Console.WriteLine("AG_RegAcc(write R3 = 0x5A) = {0}", Module1.AG_RegAcc(2, 3, &value));
        PrintRegisters();

        try
        {
            PmaDebugger debugger = Globals.Debugger;
            Console.WriteLine("SingleStep: PC 0x{0:X4}", debugger.SingleStep(1));
            Console.WriteLine("RunUntil 0x4020: PC 0x{0:X4}", debugger.RunUntil(new List<int> { 0x4020 }));
            // The stopper calls StopRunning from another thread after 300 ms, which is what makes
            // RunInterruptible on this thread return.
            Thread stopper = new Thread(delegate() { Thread.Sleep(300); debugger.StopRunning(); });
            stopper.Start();
            Console.WriteLine("RunInterruptible, stopped after 300 ms: PC 0x{0:X4}", debugger.RunInterruptible());
            Console.WriteLine("ResetTarget: PC 0x{0:X4}", debugger.ResetTarget());

            byte[] bytes = { 0x12, 0x34 };
            byte[] back = new byte[2];
            // Pinning keeps both pointers valid during the calls: bytes is always the source and
            // back the destination, and the SFR read reuses back[0].
            fixed (byte* p = bytes)
            fixed (byte* q = back)
            {
                debugger.WriteIdataMemory(0x30, p, 2);
                debugger.ReadIdataMemory(0x30, q, 2, true);
                Console.WriteLine("IDATA 0x30: {0:X2} {1:X2}", back[0], back[1]);
                debugger.WriteSfrMemory(0xA0, p, 1);
                debugger.ReadSfrMemory(0xA0, q, 1, true);
                Console.WriteLine("SFR 0xA0: {0:X2}", back[0]);
                debugger.WriteXdataMemory(0x04, p, 2);
                // XDATA is read back through the board directly, not through the debugger.
                Console.WriteLine("XDATA 0x04: {0:X2} {1:X2}", Globals.TargetBoard.ReadXData(0x04), Globals.TargetBoard.ReadXData(0x05));
            }
        }
        catch (Exception exception)
        {
            // Any exception from the debugger block goes to OnTargetLost, and the run still
            // continues to the flash download.
            Module1.OnTargetLost(exception);
        }

        if (dialogs)
        {
            Module1.OnSetupMenu(null);
            Module1.ShowFlashDownloadDialog();
        }
        Console.WriteLine("DownloadToFlash = {0}", Module1.DownloadToFlash());

        // new string(sbyte*) reads up to the first zero byte, so WriteToBuffer must terminate the
        // text within these 512 bytes.
        sbyte* saved = stackalloc sbyte[512];
        Globals.ProjectOptions.WriteToBuffer(saved, 512);
        Console.WriteLine("Saved options: {0}", new string(saved));
        Console.WriteLine("UninitializeTarget = {0}", Module1.UninitializeTarget());
        return 0;
    }

    /// <summary>
    /// Reads R0 to R7 by ids 0 to 7, then ids 20, 24 and 0x500 as A, DPTR and PC per the labels,
    /// through one reused union, printing the field whose width matches each register.
    /// </summary>
    private static void PrintRegisters()
    {
        TYPEUNION value = new TYPEUNION();
        for (uint r = 0; r <= 7; r++)
        {
            Module1.AG_RegAcc(1, r, &value);
            Console.Write("R{0}={1:X2} ", r, value.Byte);
        }
        Module1.AG_RegAcc(1, 20, &value);
        Console.Write("A={0:X2} ", value.Byte);
        Module1.AG_RegAcc(1, 24, &value);
        Console.Write("DPTR={0:X4} ", value.UShort);
        Module1.AG_RegAcc(1, 0x500, &value);
        Console.WriteLine("PC={0:X8}", value.Int);
    }
}
