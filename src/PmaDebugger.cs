/*
 * Drives a MasterBoard as an 8051 debugger that steps, runs and resets the target while keeping
 * local copies of its memory. Code, idata, SFR and the first 16 xdata bytes each have a MemSlot
 * array whose Attributes bit 0x8000 marks a byte as current. Reads fetch from the board only bytes
 * without that bit; idata, SFR and xdata writes go to the board and set it. Steps, runs and resets
 * end by calling InvalidateCache, which clears the bit outside code. StopRunning, called from
 * another thread, ends loops through the stop flag and wakes RunInterruptible through the wait
 * handle.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using UsbRfKitLib;

internal class PmaDebugger : System.IDisposable {
    private MemSlot[]           codeCache;
    private MemSlot[]           dataCache;
    private MemSlot[]           sfrCache;
    private MemSlot[]           xdataCache;
    private Registers8051       registers;
    private MasterBoard         targetBoard;
    /// <summary>
    /// Written by StopRunning while another thread polls it in the step and run loops, which is why
    /// it is volatile.
    /// </summary>
    private volatile bool       stop;
    /// <summary>
    /// True while a step or run method is working; other threads can see it through
    /// IsTargetRunning.
    /// </summary>
    private volatile bool       targetIsRunning;
    /// <summary>
    /// Signaled by StopRunning to release the WaitOne in RunInterruptible; being auto-reset, one
    /// signal releases one wait.
    /// </summary>
    private AutoResetEvent      waitHandle;
    private int                 currentPc;
    /// <summary>
    /// Set by ResetTarget and cleared by Step and RunInterruptible; lets RapidSingleStepping return
    /// at once when the reset PC is already a breakpoint.
    /// </summary>
    private bool                isReset;
    /// <summary>
    /// Three bytes written over I2C after a step or run; the loops repeat the write until two calls
    /// in a row succeed.
    /// </summary>
    private static byte[]       targetAckBuffer;

    protected virtual void Dispose([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool disposing) {
        if (disposing) {
            this.waitHandle.Close();
        }
    }

    public void Dispose() {
        this.Dispose(true);
        System.GC.SuppressFinalize(this);
    }

    static PmaDebugger() {
        PmaDebugger.targetAckBuffer = new byte[] { 0xff, 0xff, 0xff };
    }

    public PmaDebugger(MasterBoard targetBoard) {
        this.targetBoard = targetBoard;
        this.waitHandle = new System.Threading.AutoResetEvent(false);
        // Covers code addresses 0x4000 to 0x587F, which is 0x1880 bytes. Slots start with
        // attributes 3 here and 6 in the other caches, none with the 0x8000 current bit.
        this.codeCache = new MemSlot[0x1880];
        int index = 0;
        if (0 < this.codeCache.Length) {
            do {
                this.codeCache[index].Memory = 0;
                this.codeCache[index].Attributes = 3;
                index += 1;
            }
            while (index < this.codeCache.Length);
        }
        this.dataCache = new MemSlot[0x100];
        int dataIndex = 0;
        if (0 < this.dataCache.Length) {
            do {
                this.dataCache[dataIndex].Memory = 0;
                this.dataCache[dataIndex].Attributes = 6;
                dataIndex += 1;
            }
            while (dataIndex < this.dataCache.Length);
        }
        // SFR addresses 0x80 to 0xFF are held at index address minus 0x80.
        this.sfrCache = new MemSlot[0x80];
        int sfrIndex = 0;
        if (0 < this.sfrCache.Length) {
            do {
                this.sfrCache[sfrIndex].Memory = 0;
                this.sfrCache[sfrIndex].Attributes = 6;
                sfrIndex += 1;
            }
            while (sfrIndex < this.sfrCache.Length);
        }
        // Only xdata addresses 0 to 15 are held.
        this.xdataCache = new MemSlot[0x10];
        int xdataIndex = 0;
        if (0 < this.xdataCache.Length) {
            do {
                this.xdataCache[xdataIndex].Memory = 0;
                this.xdataCache[xdataIndex].Attributes = 6;
                xdataIndex += 1;
            }
            while (xdataIndex < this.xdataCache.Length);
        }
    }

    private void Destroy() {
        this.waitHandle.Close();
    }

    public bool IsTargetRunning {
        [
            return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)
        ]
        get {
            return this.targetIsRunning;
        }
    }

    /// <summary>
    /// Stepping loops check stop between steps and RunUntil checks it between waits, while
    /// RunInterruptible returns once the handle is signaled.
    /// </summary>
    public void StopRunning() {
        this.stop = true;
        this.waitHandle.Set();
    }

    public int SingleStep(int count) {
        this.targetIsRunning = true;
        // Clearing stop drops any StopRunning made before this call; a count of 0 takes no step
        // but still reads the PC.
        this.stop = false;
        while (count != 0) {
            count -= 1;
            if (this.stop) {
                break;
            }
            this.Step(false);
        }
        this.currentPc = this.targetBoard.ReadPc();
        this.InvalidateCache();
        this.targetIsRunning = false;
        return this.currentPc;
    }

    public int RapidSingleStepping(List<int> breakpoints) {
        this.targetIsRunning = true;
        // Right after ResetTarget, a PC already on a breakpoint is reported without stepping, and
        // isReset is cleared so that the next call steps. For example, with breakpoints {0x4010}
        // and a reset PC of 0x4010, the call returns 0x4010.
        if (this.isReset && breakpoints.Contains(this.currentPc)) {
            this.isReset = false;
        } else {
            this.stop = false;
            // This is a do-while, so at least one step is taken even when the PC starts on a
            // breakpoint; an empty list keeps stepping until StopRunning.
            do {
                this.Step(true);
            }
            while (!breakpoints.Contains(this.currentPc) && !this.stop);
            this.InvalidateCache();
        }
        this.targetIsRunning = false;
        return this.currentPc;
    }

    /// <summary>
    /// Needs at least one breakpoint, since breakpoints[0] is read. Only the first two entries are
    /// armed on the board, but the loop ends when the PC matches any entry, or on StopRunning.
    /// </summary>
    public int RunUntil(List<int> breakpoints) {
        this.targetIsRunning = true;
        this.stop = false;
        // This first step moves off any breakpoint the PC sits on, so the loop test does not end
        // the run at once.
        this.Step(true);
        while (!breakpoints.Contains(this.currentPc) && !this.stop) {
            if (breakpoints.Count == 2) {
                // With exactly two breakpoints, the second is split into bytes for SFRs 0x9D and
                // 0x9C; for example, 0x4A3C writes 0x4A and 0x3C. The first breakpoint goes to
                // RunUntilBreakpoint.
                this.targetBoard.SetSfr(0x9d, ((breakpoints[1] >> 8) & 0xff));
                this.targetBoard.SetSfr(0x9c, (breakpoints[1] & 0xff));
            }
            this.targetBoard.RunUntilBreakpoint(breakpoints[0]);
            int acknowledgements = 0;
            // Unlike Step, there is no deadline here: a failure resets the count to 0, so only
            // StopRunning ends a wait that never gets two successes in a row.
            while ((acknowledgements < 2) && !this.stop) {
                try {
                    this.targetBoard.I2CWrite(PmaDebugger.targetAckBuffer, 0, PmaDebugger.targetAckBuffer.Length);
                    acknowledgements += 1;
                    continue;
                } catch (System.Exception) {}
                acknowledgements = 0;
            }
            // If the board halts where no listed breakpoint matches, the loop arms the breakpoints
            // and runs again.
            this.currentPc = this.targetBoard.ReadPc();
        }
        this.InvalidateCache();
        this.targetIsRunning = false;
        return this.currentPc;
    }

    public int RunInterruptible() {
        this.targetIsRunning = true;
        this.isReset = false;
        // Discards a signal left by an earlier StopRunning, so the wait is for a new one. This
        // comes before the run starts, so a StopRunning right after the start is kept.
        this.waitHandle.Reset();
        this.targetBoard.RunInterruptible();
        // Blocks the calling thread until the handle is signaled, so StopRunning has to come from
        // another thread.
        this.waitHandle.WaitOne();
        try {
            // The first read's result and any exception it throws are discarded; only the second
            // read sets currentPc, and an exception from it reaches the caller.
            this.targetBoard.ReadPc();
        } catch (System.Exception) {}
        this.currentPc = this.targetBoard.ReadPc();
        this.InvalidateCache();
        this.targetIsRunning = false;
        return this.currentPc;
    }

    public int ResetTarget() {
        this.isReset = true;
        this.targetBoard.Reset(OperationMode.Debug);
        this.currentPc = this.targetBoard.ReadPc();
        this.InvalidateCache();
        this.targetIsRunning = false;
        return this.currentPc;
    }

    public MemSlot[] CodeCache {
        get {
            return this.codeCache;
        }
    }

    public MemSlot[] DataCache {
        get {
            return this.dataCache;
        }
    }

    public MemSlot[] SfrCache {
        get {
            return this.sfrCache;
        }
    }

    public MemSlot[] XdataCache {
        get {
            return this.xdataCache;
        }
    }

    /// <summary>
    /// Returns 0 outside 0x4000 to 0x587F; for example, 0x4005 reads codeCache[5] and 0x5880 gives
    /// 0.
    /// </summary>
    public ushort GetCodeAttribute(int address) {
        if (!((address >= 0x4000) && (address <= 0x587f))) {
            return 0;
        }
        return codeCache[address - 0x4000].Attributes;
    }

    public ushort GetSfrAttribute(int address) {
        if (!((address >= 0x80) && (address <= 0xff))) {
            return 0;
        }
        return sfrCache[address - 0x80].Attributes;
    }

    public ushort GetDataAttribute(int address) {
        if (!((address >= 0) && (address <= 0xff))) {
            return 0;
        }
        return DataCache[address].Attributes;
    }

    public ushort GetXdataAttribute(int address) {
        if (!((address >= 0) && (address <= 15))) {
            return 0;
        }
        return XdataCache[address].Attributes;
    }

    public Registers8051 Registers {
        get {
            // The board is read only when no copy is held; InvalidateCache nulls the copy so that
            // the first read after a step or run fetches fresh values.
            if (this.registers == null) {
                this.registers = this.targetBoard.ReadRegisters();
                this.currentPc = this.registers.programCounter;
                // Index 80 is decimal, so this slot is SFR 0x80 + 0x50 = 0xD0. The other slots
                // used are 0x60 (0xE0), 0x70 (0xF0) and 1 to 3 (0x81 to 0x83), each marked
                // current.
                this.sfrCache[80].Memory = (byte) this.registers.programStatusWord;
                this.sfrCache[80].Attributes = (ushort) (this.sfrCache[80].Attributes | 0x8000);
                this.sfrCache[0x60].Memory = (byte) this.registers.accumulator;
                this.sfrCache[0x60].Attributes = (ushort) (this.sfrCache[0x60].Attributes | 0x8000);
                this.sfrCache[0x70].Memory = (byte) this.registers.registerB;
                this.sfrCache[0x70].Attributes = (ushort) (this.sfrCache[0x70].Attributes | 0x8000);
                this.sfrCache[1].Memory = (byte) this.registers.stackPointer;
                this.sfrCache[1].Attributes = (ushort) (this.sfrCache[1].Attributes | 0x8000);
                this.sfrCache[2].Memory = (byte) this.registers.dataPointer;
                this.sfrCache[2].Attributes = (ushort) (this.sfrCache[2].Attributes | 0x8000);
                this.sfrCache[3].Memory = (byte) (this.registers.dataPointer >> 8);
                this.sfrCache[3].Attributes = (ushort) (this.sfrCache[3].Attributes | 0x8000);
                int index = 0;
                do {
                    // PSW bits 3 and 4 pick the register bank, so R0 to R7 go to idata bank*8
                    // onward; PSW 0x18 gives bank 3 and slots 24 to 31.
                    this.dataCache[(((this.registers.programStatusWord >> 3) & 3) * 8) + index].Memory = this.registers.registers[index];
                    int slot = (((this.registers.programStatusWord >> 3) & 3) * 8) + index;
                    this.dataCache[slot].Attributes = (ushort) (this.dataCache[slot].Attributes | 0x8000);
                    index += 1;
                }
                while (index < 8);
            }
            return this.registers;
        }
        set {
            int slot;
            // The board is written first, so if that write throws, the held registers and the SFR
            // and idata copies stay as they were.
            this.targetBoard.WriteRegisters(value);
            this.registers = value;
            this.currentPc = value.programCounter;
            this.sfrCache[80].Memory = (byte) value.programStatusWord;
            this.sfrCache[80].Attributes = (ushort) (this.sfrCache[80].Attributes | 0x8000);
            this.sfrCache[0x60].Memory = (byte) this.registers.accumulator;
            this.sfrCache[0x60].Attributes = (ushort) (this.sfrCache[0x60].Attributes | 0x8000);
            this.sfrCache[0x70].Memory = (byte) this.registers.registerB;
            this.sfrCache[0x70].Attributes = (ushort) (this.sfrCache[0x70].Attributes | 0x8000);
            this.sfrCache[1].Memory = (byte) this.registers.stackPointer;
            this.sfrCache[1].Attributes = (ushort) (this.sfrCache[1].Attributes | 0x8000);
            this.sfrCache[2].Memory = (byte) this.registers.dataPointer;
            this.sfrCache[2].Attributes = (ushort) (this.sfrCache[2].Attributes | 0x8000);
            this.sfrCache[3].Memory = (byte) (this.registers.dataPointer >> 8);
            this.sfrCache[3].Attributes = (ushort) (this.sfrCache[3].Attributes | 0x8000);
            int index = 0;
            do {
                this.dataCache[(((this.registers.programStatusWord >> 3) & 3) * 8) + index].Memory = this.registers.registers[index];
                slot = (((this.registers.programStatusWord >> 3) & 3) * 8) + index;
                this.dataCache[slot].Attributes = (ushort) (this.dataCache[slot].Attributes | 0x8000);
                index += 1;
            }
            while (index < 8);
        }
    }

    /// <summary>
    /// Stores bytes only in the local copy and never calls the board. Bytes outside 0x4000 to
    /// 0x587F are skipped while the buffer still advances, so address 0x3FFE with count 4 stores
    /// only the last two bytes, at 0x4000 and 0x4001.
    /// </summary>
    public unsafe void WriteCodeMemory(int address, byte* buffer, int count) {
        if (count > 0) {
            do {
                if ((address >= 0x4000) && (address <= 0x587f)) {
                    this.codeCache[address - 0x4000].Memory = *buffer;
                    this.codeCache[address - 0x4000].Attributes = (ushort) (this.codeCache[address - 0x4000].Attributes | 0x8000);
                }
                address += 1;
                buffer += 1;
                count -= 1;
            }
            while (count > 0);
        }
    }

    public unsafe void ReadCodeMemory(int address, byte* buffer, int count) {
        if (count > 0) {
            do {
                // Bytes never written, or outside the held range, read as 0; nothing here fills
                // the code copy from the board, and InvalidateCache leaves it alone.
                if (((address >= 0x4000) && (address <= 0x587f)) && ((this.codeCache[address - 0x4000].Attributes & 0x8000) != 0)) {
                    *buffer = this.codeCache[address - 0x4000].Memory;
                } else {
                    *buffer = 0;
                }
                address += 1;
                count -= 1;
                buffer += 1;
            }
            while (count > 0);
        }
    }

    public unsafe void WriteXdataMemory(int address, byte* buffer, int count) {
        // A start address of 0x10 or above writes nothing; otherwise count is clamped to the 16
        // held bytes, so address 12 with count 8 writes 4 bytes.
        if (address < 0x10) {
            if ((address + count) > 0x10) {
                count = 0x10 - address;
            }
            byte[] dest = new byte[count];
            Marshal.Copy((IntPtr) buffer, dest, 0, count);
            this.targetBoard.SetXDataBlock(address, dest, 0, count);
            if (count != 0) {
                do {
                    count -= 1;
                    this.xdataCache[address].Memory = *buffer;
                    buffer += 1;
                    this.xdataCache[address].Attributes = (ushort) (this.xdataCache[address].Attributes | 0x8000);
                    address += 1;
                }
                while (count != 0);
            }
        }
    }

    public unsafe void ReadIdataMemory(int address, byte* buffer, int count, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool forceUpdate) {
        int readAddress;
        Transaction transaction = null;
        int resultIndex = 0;
        if (address < 0x100) {
            readAddress = address;
            // The first pass queues one ReadIdata on a shared transaction for each byte that is
            // not current, or for every byte when forceUpdate is set, stopping at 0x100.
            for (int remaining = count; remaining != 0; remaining -= 1) {
                if (forceUpdate || ((this.dataCache[readAddress].Attributes & 0x8000) == 0)) {
                    if (transaction == null) {
                        transaction = this.targetBoard.CreateTransaction();
                    }
                    this.targetBoard.ReadIdata(readAddress, transaction);
                }
                readAddress += 1;
                if (readAddress >= 0x100) {
                    break;
                }
            }
            System.Collections.IList list = null;
            if (transaction != null) {
                // Execute returns results in queue order; with nothing queued the list stays null,
                // and the second pass never reads it because it uses the same test.
                list = transaction.Execute();
            }
            while (count > 0) {
                // This repeats the first pass's test on an unchanged cache, so results line up in
                // order. For example, address 0x30 with count 3 and only 0x31 current queues 0x30
                // and 0x32, which take list[0] and list[1].
                if (forceUpdate || ((this.dataCache[address].Attributes & 0x8000) == 0)) {
                    this.dataCache[address].Memory = (byte) (int) list[resultIndex++];
                    this.dataCache[address].Attributes = (ushort) (this.dataCache[address].Attributes | 0x8000);
                }
                *buffer = this.dataCache[address].Memory;
                address += 1;
                count -= 1;
                buffer += 1;
                if (address >= 0x100) {
                    break;
                }
            }
        }
    }

    public unsafe void WriteIdataMemory(int address, byte* buffer, int count) {
        if (address < 0x100) {
            // Count is clamped at 0x100, so address 0xFC with count 8 writes 4 bytes; a start at
            // 0x100 or above writes nothing.
            if ((address + count) > 0x100) {
                count = 0x100 - address;
            }
            byte[] dest = new byte[count];
            Marshal.Copy((IntPtr) buffer, dest, 0, count);
            this.targetBoard.SetIdataBlock(address, dest, 0, count);
            if (count != 0) {
                do {
                    count -= 1;
                    this.dataCache[address].Memory = *buffer;
                    buffer += 1;
                    this.dataCache[address].Attributes = (ushort) (this.dataCache[address].Attributes | 0x8000);
                    address += 1;
                }
                while (count != 0);
            }
        }
    }

    public unsafe void ReadSfrMemory(int address, byte* buffer, int count, [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool forceUpdate) {
        int readAddress;
        Transaction transaction = null;
        int resultIndex = 0;
        if (address < 0x80) {
            // A start below 0x80 moves to 0x80 and count shrinks by the gap, but the buffer is not
            // advanced. So address 0x7E with count 4 puts SFRs 0x80 and 0x81 into buffer[0] and
            // buffer[1], and a count that falls to 0 or below reads nothing.
            count = (address + count) - 0x80;
            address = 0x80;
        } else if (address >= 0x100) {
            return;
        }
        if (count > 0) {
            readAddress = address;
            for (int remaining = count; remaining != 0; remaining -= 1) {
                // Uses the same two-pass scheme as ReadIdataMemory: queue reads for bytes that are
                // not current, execute once, then fill from the results in the same order.
                if (forceUpdate || ((this.sfrCache[readAddress - 0x80].Attributes & 0x8000) == 0)) {
                    if (transaction == null) {
                        transaction = this.targetBoard.CreateTransaction();
                    }
                    this.targetBoard.ReadSfr(readAddress, transaction);
                }
                readAddress += 1;
                if (readAddress >= 0x100) {
                    break;
                }
            }
            System.Collections.IList list = null;
            if (transaction != null) {
                list = transaction.Execute();
            }
            int index = address - 0x80;
            while (count > 0) {
                if (forceUpdate || ((this.sfrCache[index].Attributes & 0x8000) == 0)) {
                    this.sfrCache[index].Memory = (byte) (int) list[resultIndex++];
                    this.sfrCache[index].Attributes = (ushort) (this.sfrCache[index].Attributes | 0x8000);
                }
                *buffer = this.sfrCache[index].Memory;
                index += 1;
                count -= 1;
                buffer += 1;
                if (index >= 0x80) {
                    break;
                }
            }
        }
    }

    public unsafe void WriteSfrMemory(int address, byte* buffer, int count) {
        if (address < 0x80) {
            // The start is adjusted as in ReadSfrMemory, with the buffer's first byte going to
            // 0x80; the end is then clamped, so address 0xFE with count 4 writes 2 bytes.
            count = (address + count) - 0x80;
            address = 0x80;
        } else if (address >= 0x100) {
            return;
        }
        if (count > 0) {
            if ((address + count) > 0x100) {
                count = 0x100 - address;
            }
            byte[] dest = new byte[count];
            Marshal.Copy((IntPtr) buffer, dest, 0, count);
            this.targetBoard.SetSfrBlock(address, dest, 0, count);
            if (count != 0) {
                int index = address - 0x80;
                do {
                    count -= 1;
                    this.sfrCache[index].Memory = *buffer;
                    buffer += 1;
                    this.sfrCache[index].Attributes = (ushort) (this.sfrCache[index].Attributes | 0x8000);
                    index += 1;
                }
                while (count != 0);
            }
        }
    }

    private void Step([System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.U1)] bool updatePc) {
        int acknowledgements = 0;
        // The acknowledgement wait lasts at most 2 seconds; if two writes in a row have not
        // succeeded by then, Step returns anyway with no error.
        DateTime deadline = DateTime.Now.AddMilliseconds(2000.0);
        // The target leaves the reset address, so RapidSingleStepping steps again.
        this.isReset = false;
        this.targetBoard.SingleStep();
        while ((System.DateTime.Now < deadline) && (acknowledgements < 2)) {
            try {
                this.targetBoard.I2CWrite(PmaDebugger.targetAckBuffer, 0, PmaDebugger.targetAckBuffer.Length);
                acknowledgements += 1;
            } catch (System.Exception) {
                // A failed write resets the count, so the two successes must come back to back.
                acknowledgements = 0;
            }
        }
        if (updatePc) {
            this.currentPc = this.targetBoard.ReadPc();
        }
    }

    private void InvalidateCache() {
        // Dropping the register copy makes the Registers getter read the board again.
        this.registers = null;
        for (int i = 0; i < this.dataCache.Length; i++) {
            // Masking with 0x7FFF clears only the current bit and keeps the other attribute bits,
            // such as the initial 6; the code copy is left as it is.
            dataCache[i].Attributes = (ushort) (dataCache[i].Attributes & 0x7fff);
        }
        for (int j = 0; j < this.sfrCache.Length; j++) {
            sfrCache[j].Attributes = (ushort) (sfrCache[j].Attributes & 0x7fff);
        }
        for (int k = 0; k < this.xdataCache.Length; k++) {
            xdataCache[k].Attributes = (ushort) (xdataCache[k].Attributes & 0x7fff);
        }
    }
}
