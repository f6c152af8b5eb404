/*
 * Checks the pieces that run without a kit: the 16-bit CRC used on frames, the two Intel HEX
 * readers and the text form of the project options. IntelHexFile builds a flat image starting at
 * address zero and throws FormatException on a bad line. PmaHexFile maps records into a code
 * buffer based at 0x4000 and reports errors as plain Exceptions that name the line. The assembly
 * attribute below turns off xUnit's parallel runs for every test here, because the driver and
 * library tests share environment variables, Globals and the manager singleton.
 */
using System;
using System.IO;
using System.Text;
using UsbRfKitLib;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// CRC, Intel HEX readers and the project options: the parts that need no kit.
public class FileFormatTests
{
    [Fact]
    public void CrcOfFrameFollowedByItsCrcIsZero()
    {
        // CRC-16/CCITT-FALSE check value of "123456789" is 0x29B1.
        byte[] frame = Encoding.ASCII.GetBytes("123456789\0\0");
        // The two-argument form covers the first 9 bytes. Only the low 16 bits of the result are
        // compared.
        uint crc = CrcUtil.CalculateCrc(frame, 9);
        Assert.Equal(0x29B1u, crc & 0xffff);
        frame[9] = (byte)(crc >> 8);
        frame[10] = (byte)crc;
        // Appending the CRC high byte first brings the CRC over all 11 bytes to zero.
        Assert.Equal(0u, CrcUtil.CalculateCrc(frame, 0, 11) & 0xffff);
        // With an offset the bytes before it are left out.
        Assert.Equal(0x29B1u, CrcUtil.CalculateCrc(Encoding.ASCII.GetBytes("xx123456789"), 2, 9) & 0xffff);
    }

    [Fact]
    public void IntelHexFileFillsGapsWithErasedBytes()
    {
        string hex = ":020000040000FA\n:02400200112289\n:020000020800F4\n:02400000334447\n:00000001FF\n";
        // The first record sets the linear base to 0. The segment record 0x0800 then sets a base
        // of 0x0800 × 16 = 0x8000.
        byte[] data = new IntelHexFile(Encoding.ASCII.GetBytes(hex)).GetProgramData();
        // The segment record moves the last data record to 0x8000 + 0x4000.
        Assert.Equal(0xC002, data.Length);
        Assert.Equal(new byte[] { 0x11, 0x22 }, new[] { data[0x4002], data[0x4003] });
        Assert.Equal(new byte[] { 0x33, 0x44 }, new[] { data[0xC000], data[0xC001] });
        // Bytes that no record covers, including 0x4000 whose record moved to 0xC000, read as
        // erased 0xFF.
        Assert.Equal(0xFF, data[0]);
        Assert.Equal(0xFF, data[0x4000]);
    }

    [Theory]
    [InlineData(":0240020011228A\n:00000001FF\n")]   // checksum
    [InlineData("02400200112289\n:00000001FF\n")]    // start symbol
    [InlineData(":03400200112289\n:00000001FF\n")]   // length
    [InlineData(":02400200112G89\n:00000001FF\n")]   // hex digit
    [InlineData(":02400206112283\n:00000001FF\n")]   // record type
    [InlineData(":02400200112289\n")]                // no end of file
    public void IntelHexFileRejectsMalformedInput(string hex)
    {
        // Each line spoils one field of a valid file. Record type 06 is outside the defined types,
        // and a length of 03 does not match the two data bytes present.
        Assert.Throws<FormatException>(() => new IntelHexFile(new MemoryStream(Encoding.ASCII.GetBytes(hex))));
    }

    [Fact]
    public void PmaHexFileMapsFlashWordsAndFlagsBytesOutsideFlash()
    {
        PmaHexFile file = new PmaHexFile(Encoding.ASCII.GetBytes(":02402500112266\n:023FFE00AABB5C\n:00000001FF\n"));
        // Address 0x4025 lands at buffer offset 0x25, so the code buffer starts at 0x4000.
        Assert.Equal(0x11, file.GetCodeBuffer()[0x25]);
        Assert.True(file.ValidityMap[1]);
        Assert.False(file.ValidityMap[0]);
        // 0x3FFE and 0x3FFF lie below the flash: skipped and flagged.
        Assert.True(file.FlashLimitsViolation);
    }

    [Theory]
    [InlineData(":02402500112267\n:00000001FF\n", "Line 1: Invalid line checksum.")]
    [InlineData(":024025\n:00000001FF\n", "Line 1: Invalid line length.")]
    [InlineData("x02402500112266\n:00000001FF\n", "Line 1: Invalid line start symbol.")]
    [InlineData(":02402502112264\n:00000001FF\n", "Line 1: Unsupported record type found.")]
    [InlineData(":01402500112267\n:00000001FF\n", "Line 1: Invalid line length.")]
    [InlineData(":01000001FFFF\n", "Line 1: Invalid record length in EOF Token.")]
    [InlineData(":00000001FF\n:00000001FF\n", "Line 2: Data after EOF Token found.")]
    [InlineData(":02402500112266\n", "Line 2: No EOF Token found.")]
    [InlineData(":0240250011226Z\n:00000001FF\n", "Line 1: Invalid hex digit found.")]
    public void PmaHexFileReportsLineErrors(string hex, string message)
    {
        // Unlike IntelHexFile, this reader throws a plain Exception whose message starts with the
        // line number. It also refuses record type 02, which IntelHexFile accepts.
        Exception e = Assert.Throws<Exception>(() => new PmaHexFile(Encoding.ASCII.GetBytes(hex)));
        Assert.Equal(message, e.Message);
    }

    [Fact]
    public void OptionsRoundTripThroughText()
    {
        Options options = Options.Default;
        // The text has three fields separated by '|': a hex flag word, the board serial and the
        // custom hex path, followed by a closing NUL.
        Assert.Equal("0001F5E7||\0", options.ToString());
        options.LockSector0 = true;
        options.CacheXdata = false;
        options.BoardSerialNumber = "KIT00002";
        options.CustomHexFilePath = "/tmp/a.hex";
        // ToString's text, its closing zero included, reads back as it was.
        Options back = Options.FromString(options.ToString());
        Assert.Equal("0000F5F7|KIT00002|/tmp/a.hex\0", back.ToString());
        Assert.True(back.LockSector0);
        Assert.False(back.CacheXdata);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("0001F5E7|KIT")]
    [InlineData("XYZ|a|b")]
    [InlineData("100000000|a|b")]
    public void OptionsFallBackToDefault(string text)
    {
        // Each of these falls back to the defaults: null, a missing third field, a non-hex flag
        // word, and a nine-digit flag word too large for 32 bits.
        Assert.Equal(Options.Default.ToString(), Options.FromString(text).ToString());
    }

    [Fact]
    public unsafe void WriteToBufferCutsAtBufferSize()
    {
        sbyte[] buffer = new sbyte[16];
        for (int i = 0; i < buffer.Length; i++)
            buffer[i] = 0x55;
        fixed (sbyte* p = buffer)
        {
            // With room for only 4 characters, exactly 4 are written, with no terminator, and
            // buffer[4] keeps its 0x55.
            Options.Default.WriteToBuffer(p, 4);
            Assert.Equal("0001", new string(p, 0, 4));
            Assert.Equal(0x55, buffer[4]);
            Options.Default.WriteToBuffer(p, buffer.Length);
            // With enough room, the full text and its NUL are written, and the string read back
            // stops at that NUL.
            Assert.Equal("0001F5E7||", new string(p));
        }
    }
}
