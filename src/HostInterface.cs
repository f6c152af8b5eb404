using System.Collections.Generic;
using System.Runtime.InteropServices;

/// <summary>
/// The part of Module1 that the host joins to: the state it hands over and the memory map it
/// reads.
/// </summary>
internal partial class Module1
{
    /// <summary>
    /// The host's current-PC cell, handed over by the host.
    /// </summary>
    internal static unsafe void* uVisionPc;

    /// <summary>
    /// True while a debug session holds a board and a debugger.
    /// </summary>
    private static bool isTargetConnected;

    /// <summary>
    /// The ranges of the target's memory map, in the order dv received them.
    /// </summary>
    internal static readonly List<MemoryRange> MemoryMap = new List<MemoryRange>();

    internal static void dv(uint space, uint start, uint length, int attributes)
    {
        MemoryMap.Add(new MemoryRange(space, start, length, attributes));
    }
}

internal struct MemoryRange
{
    public readonly uint Space;
    public readonly uint Start;
    public readonly uint Length;
    public readonly int Attributes;

    public MemoryRange(uint space, uint start, uint length, int attributes)
    {
        Space = space;
        Start = start;
        Length = length;
        Attributes = attributes;
    }
}

/// <summary>
/// A register value as the host passes it: a byte, short, ushort or int at its start.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct TYPEUNION
{
    [FieldOffset(0)] public byte Byte;
    [FieldOffset(0)] public ushort UShort;
    [FieldOffset(0)] public int Int;
}

/// <summary>
/// A register window item; the driver reads only its 16-bit register id at byte offset 3.
/// </summary>
[StructLayout(LayoutKind.Explicit, Size = 8)]
internal struct REGISTERITEM
{
    [FieldOffset(3)] public ushort Id;
}

/// <summary>
/// The host's dynamic menu entry, opaque to the driver.
/// </summary>
internal struct DyMenu
{
}
