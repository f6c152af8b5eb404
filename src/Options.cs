/*
 * Holds download and debug settings as seventeen one-bit flags plus a board serial number and a
 * custom hex file path, and converts them to and from pipe-separated text. ToString writes eight
 * hex digits of flags, then the serial, then the path, ending in a zero character. FromString
 * reads that text back and falls back to Default on any exception. WriteToBuffer copies the same
 * text into a native buffer.
 */
using System;
using System.Runtime.InteropServices;

internal class Options
{
    /// <summary>
    /// Bit 0 backs RunAfterDownload and bit 16 backs CacheXdata, with one bit per bool property in
    /// between; setters leave all other bits unchanged.
    /// </summary>
    private uint    flags;
    private string  boardSerialNumber;
    private string  customHexFilePath;

    /// <summary>
    /// Private, so instances come only from Default or FromString.
    /// </summary>
    private Options() { }

    public static Options Default
    {
        get {
            Options options = new Options();

            options.BoardSerialNumber = "";
            options.CustomHexFilePath = "";
            // flags is zero on a new instance, so the mask keeps nothing and flags becomes
            // 0x1F5E7; by the property bit positions, that turns on every option except
            // DisableWarning, UseProgrammingConnector, LockSector0 and LockSector1.
            options.flags = (options.flags & 0xfffff5e7) | 0x1f5e7;

            return options;
        }
    }

    public static Options FromString(string s)
    {
        Options options = null;

        try {
            options = new Options();

            // The fields are hex flags, serial number and hex file path, in the order ToString
            // writes them. Fields after the third are ignored, and so is ToString's closing zero.
            string [] fields = s.Split(new char [] { '|' });
            // Parsed as hex, so "0001F5E7" gives 0x1F5E7; text that is not hex or overflows a uint
            // throws and leads to Default.
            options.flags = Convert.ToUInt32(fields[0], 16);
            options.boardSerialNumber = fields[1];
            // Text round-trips only when neither the serial nor the path contains '|', since
            // ToString writes them unescaped.
            options.customHexFilePath = fields[2].TrimEnd('\0');
        }
        catch (Exception) {
            // Any failure, including fewer than three fields or a null string, returns a fresh
            // Default rather than partly filled options.
            options = Default;
        }

        return options;
    }

    public unsafe void WriteToBuffer(sbyte *buffer, int bufferSize)
    {
        // The bytes include ToString's trailing zero, so a full copy leaves a terminated string in
        // the buffer.
        byte [] bytes = System.Text.Encoding.Default.GetBytes(ToString());
        int length = bytes.Length;

        // Longer text is cut to bufferSize bytes, and the trailing zero is then among the bytes
        // dropped.
        if (length > bufferSize) {
            length = bufferSize;
        }

        Marshal.Copy(bytes, 0, new IntPtr(buffer), length);
    }

    public override string ToString()
    {
        // For default options the result is "0001F5E7||" plus a zero character; X8 keeps the flags
        // field eight digits wide.
        return string.Format("{0:X8}|{1}|{2}\0", flags, boardSerialNumber, customHexFilePath);
    }

    public string BoardSerialNumber
    {
        get {
            return boardSerialNumber;
        }

        set {
            // Null is refused here, and FromString fills the field from Split, which yields no
            // nulls, so the field is non-null on every instance handed out.
            if (value == null) {
                throw new System.ArgumentNullException("value");
            }

            boardSerialNumber = value;
        }
    }

    public string CustomHexFilePath
    {
        get {
            return customHexFilePath;
        }

        set {
            if (value == null) {
                throw new System.ArgumentNullException("value");
            }

            customHexFilePath = value;
        }
    }

    public bool CacheXdata
    {
        // MarshalAs U1 passes the bool to native code as one byte; every flag property carries the
        // same attributes.
        [ return: MarshalAs(UnmanagedType.U1) ]
        get {
            // Comparing the masked bit with the mask, 0x10000 here, gives the same answer as the
            // shift-and-compare-with-1 test used by the later properties.
            return (flags & (1 << 16)) == (1 << 16);
        }

        [ param: MarshalAs(UnmanagedType.U1) ]
        set {
            // Clears the bit and ORs in 1 or 0 at that position; for example, setting true on
            // 0x0F5E7 gives 0x1F5E7.
            flags = (flags & ~(1u << 16)) | ((value ? 1u : 0u) << 16);
        }
    }

    public bool CacheData
    {
        [ return: MarshalAs(UnmanagedType.U1) ]
        get {
            return (flags & (1 << 15)) == (1 << 15);
        }

        [ param: MarshalAs(UnmanagedType.U1) ]
        set {
            flags = (flags & ~(1u << 15)) | ((value ? 1u : 0u) << 15);
        }
    }

    public bool CacheIdata
    {
        [ return: MarshalAs(UnmanagedType.U1) ]
        get {
            return ((flags >> 14) & 1) == 1;
        }

        [ param: MarshalAs(UnmanagedType.U1) ]
        set {
            flags = (flags & ~(1u << 14)) | ((value ? 1u : 0u) << 14);
        }
    }

    public bool CacheCode
    {
        [ return: MarshalAs(UnmanagedType.U1) ]
        get {
            return ((flags >> 13) & 1) == 1;
        }

        [ param: MarshalAs(UnmanagedType.U1) ]
        set {
            flags = (flags & ~(1u << 13)) | ((value ? 1u : 0u) << 13);
        }
    }

    public bool UseRealtimeDebugging
    {
        [ return: MarshalAs(UnmanagedType.U1) ]
        get {
            return ((flags >> 12) & 1) == 1;
        }

        [ param: MarshalAs(UnmanagedType.U1) ]
        set {
            flags = (flags & ~(1u << 12)) | ((value ? 1u : 0u) << 12);
        }
    }

    public bool DisableWarning
    {
        [ return: MarshalAs(UnmanagedType.U1) ]
        get {
            return ((flags >> 11) & 1) == 1;
        }

        [ param: MarshalAs(UnmanagedType.U1) ]
        set {
            flags = (flags & ~(1u << 11)) | ((value ? 1u : 0u) << 11);
        }
    }

    public bool UseProjectHexFile
    {
        [ return: MarshalAs(UnmanagedType.U1) ]
        get {
            return ((flags >> 10) & 1) == 1;
        }

        [ param: MarshalAs(UnmanagedType.U1) ]
        set {
            flags = (flags & ~(1u << 10)) | ((value ? 1u : 0u) << 10);
        }
    }

    public bool UseProgrammingConnector
    {
        [ return: MarshalAs(UnmanagedType.U1) ]
        get {
            return ((flags >> 9) & 1) == 1;
        }

        [ param: MarshalAs(UnmanagedType.U1) ]
        set {
            flags = (flags & ~(1u << 9)) | ((value ? 1u : 0u) << 9);
        }
    }

    public bool EraseFlash
    {
        [ return: MarshalAs(UnmanagedType.U1) ]
        get {
            return ((flags >> 8) & 1) == 1;
        }

        [ param: MarshalAs(UnmanagedType.U1) ]
        set {
            flags = (flags & ~(1u << 8)) | ((value ? 1u : 0u) << 8);
        }
    }

    public bool EraseCodeSector
    {
        [ return: MarshalAs(UnmanagedType.U1) ]
        get {
            return ((flags >> 7) & 1) == 1;
        }

        [ param: MarshalAs(UnmanagedType.U1) ]
        set {
            flags = (flags & ~(1u << 7)) | ((value ? 1u : 0u) << 7);
        }
    }

    public bool EraseUserDataSector1
    {
        [ return: MarshalAs(UnmanagedType.U1) ]
        get {
            return ((flags >> 6) & 1) == 1;
        }

        [ param: MarshalAs(UnmanagedType.U1) ]
        set {
            flags = (flags & ~(1u << 6)) | ((value ? 1u : 0u) << 6);
        }
    }

    public bool EraseUserDataSector2
    {
        [ return: MarshalAs(UnmanagedType.U1) ]
        get {
            return ((flags >> 5) & 1) == 1;
        }

        [ param: MarshalAs(UnmanagedType.U1) ]
        set {
            flags = (flags & ~(1u << 5)) | ((value ? 1u : 0u) << 5);
        }
    }

    public bool LockSector0
    {
        [ return: MarshalAs(UnmanagedType.U1) ]
        get {
            return ((flags >> 4) & 1) == 1;
        }

        [ param: MarshalAs(UnmanagedType.U1) ]
        set {
            flags = (flags & ~(1u << 4)) | ((value ? 1u : 0u) << 4);
        }
    }

    public bool LockSector1
    {
        [ return: MarshalAs(UnmanagedType.U1) ]
        get {
            return ((flags >> 3) & 1) == 1;
        }

        [ param: MarshalAs(UnmanagedType.U1) ]
        set {
            flags = (flags & ~(1u << 3)) | ((value ? 1u : 0u) << 3);
        }
    }

    public bool ProgramFlash
    {
        [ return: MarshalAs(UnmanagedType.U1) ]
        get {
            return ((flags >> 2) & 1) == 1;
        }

        [ param: MarshalAs(UnmanagedType.U1) ]
        set {
            flags = (flags & ~(1u << 2)) | ((value ? 1u : 0u) << 2);
        }
    }

    public bool VerifyFlash
    {
        [ return: MarshalAs(UnmanagedType.U1) ]
        get {
            return ((flags >> 1) & 1) == 1;
        }

        [ param: MarshalAs(UnmanagedType.U1) ]
        set {
            flags = (flags & ~(1u << 1)) | ((value ? 1u : 0u) << 1);
        }
    }

    public bool RunAfterDownload
    {
        [ return: MarshalAs(UnmanagedType.U1) ]
        get {
            return (flags & 1) == 1;
        }

        [ param: MarshalAs(UnmanagedType.U1) ]
        set {
            // Shifting by 0 keeps the pattern of the other setters.
            flags = (flags & ~(1u << 0)) | ((value ? 1u : 0u) << 0);
        }
    }
}
