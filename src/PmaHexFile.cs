/*
 * Parses Intel HEX text into a 6272-byte image of the flash range 0x4000-0x587F and a bitmap with
 * one bit per 32-byte word that received data. Both constructors parse at once and throw on any
 * format error, quoting the current line number. Only data and end-of-file records are accepted,
 * and any line after the end-of-file record is an error. Bytes outside the flash range are dropped
 * and flagged.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;

internal class PmaHexFile
{
	/// <summary>
	/// Bytes that the file does not set stay zero.
	/// </summary>
	private byte[] codeBuffer;
	private BitArray validityMap;
	private bool flashLimitsViolation, eofFound;
	private int lineNum;

	public PmaHexFile(byte[] hexFileContent)
	{
		using (StreamReader reader = new StreamReader(new MemoryStream(hexFileContent, false), Encoding.ASCII, true))
		{
			Parse(reader);
		}
	}

	public PmaHexFile(string hexFilePath)
	{
		using (StreamReader reader = new StreamReader(hexFilePath, Encoding.ASCII, true))
		{
			Parse(reader);
		}
	}

	public byte[] GetCodeBuffer()
	{
		return codeBuffer;
	}

	public BitArray ValidityMap
	{
		get { return validityMap; }
	}

	public bool FlashLimitsViolation
	{
		[return: MarshalAs(UnmanagedType.U1)]
		get { return flashLimitsViolation; }
	}

	/// <summary>
	/// Parses the hex file stream, filling the code buffer and validity map so it can be used by the programmer.
	/// </summary>
	private void Parse(StreamReader reader)
	{
		const int FLASH_SIZE = 6272;
		const int FLASH_WORD_SIZE = 32;
		// 6272 / 32 gives 196 words.
		const int VALIDITY_MAP_SIZE = FLASH_SIZE / FLASH_WORD_SIZE;

		codeBuffer = new byte[FLASH_SIZE];
		validityMap = new BitArray(VALIDITY_MAP_SIZE);
		flashLimitsViolation = false;
		eofFound = false;
		lineNum = 1;

		string line = reader.ReadLine();

		while (line != null)
		{
			// Checked before parsing, so even a blank line after the EOF record fails.
			if (eofFound)
			{
				ThrowError("Data after EOF Token found.");
			}

			ParseLine(line);
			++lineNum;
			line = reader.ReadLine();
		}

		if (!eofFound)
		{
			ThrowError("No EOF Token found.");
		}
	}

	/// <summary>
	/// Parses a single line from the hex file, filling the code buffer and validity map.
	/// </summary>
	private void ParseLine(string line)
	{
		const int FLASH_START_ADDRESS = 0x4000;
		const int FLASH_END_ADDRESS = 0x587f;
		const int FLASH_WORD_SIZE = 32;

		line = line.Trim();

		if (!String.IsNullOrEmpty(line))
		{
			// Eleven characters is the shortest record: a colon plus two count, four address, two
			// type and two checksum digits.
			if (line.Length < 11)
			{
				ThrowError("Invalid line length.");
			}

			if (line[0] != ':')
			{
				ThrowError("Invalid line start symbol.");
			}

			CheckChecksum(line);
			int recordLength = HexStringToInt(line, 1, 1);

			// A count of 0x10, for example, needs 16 data bytes and so 43 characters.
			if (line.Length != (recordLength * 2) + 11)
			{
				ThrowError("Invalid line length.");
			}

			int address = HexStringToInt(line, 3, 2);

			switch (HexStringToInt(line, 7, 1))
			{
				case 0:
					break;

				case 1:
					if (recordLength != 0)
					{
						ThrowError("Invalid record length in EOF Token.");
					}

					eofFound = true;
					return;

				default:
					ThrowError("Unsupported record type found.");
					break;
			}

			// Data digits start at index 9 and stop before the checksum. A record at 0x4025 puts
			// its first byte at offset 37 and marks word 1, while one at 0x3FFF lands at -1 and is
			// only flagged.
			for (int i = 9, addr = address - FLASH_START_ADDRESS; i < line.Length - 2; i += 2, ++addr)
			{
				if (addr >= 0 && addr <= (FLASH_END_ADDRESS - FLASH_START_ADDRESS))
				{
					codeBuffer[addr] = (byte)HexStringToInt(line, i, 1);
					validityMap[addr / FLASH_WORD_SIZE] = true;
				}
				else
				{
					flashLimitsViolation = true;
				}
			}
		}
	}

	/// <summary>
	/// Checks the line checksum.
	/// </summary>
	private void CheckChecksum(string line)
	{
		uint sum = 0;

		for (int k = 1; k < line.Length - 2; k += 2)
		{
			sum += (uint)HexStringToInt(line, k, 1);
		}

		// The two's complement of the byte sum must equal the checksum byte: bytes summing to
		// 0x1F0 need 0x10.
		if (((~(sum) + 1) & 0xFF) != HexStringToInt(line, line.Length - 2, 1))
		{
			ThrowError("Invalid line checksum.");
		}
	}

	/// <summary>
	/// Returns the unsigned integer value of a hex string.
	/// </summary>
	private int HexStringToInt(string s, int offset, int count)
	{
		int value = 0;

		while (count > 0)
		{
			--count;
			value = (value * 16) + HexCharToInt(s[offset]);
			++offset;
			value = (value * 16) + HexCharToInt(s[offset]);
			++offset;
		}

		return value;
	}

	/// <summary>
	/// Returns the integer value of an hex char.
	/// </summary>
	private int HexCharToInt([MarshalAs(UnmanagedType.U2)] char c)
	{
		if (c >= '0' && c <= '9')
		{
			return c - '0';
		}

		if (c >= 'A' && c <= 'F')
		{
			return c - 'A' + 10;
		}

		if (c >= 'a' && c <= 'f')
		{
			return c - 'a' + 10;
		}

		// ThrowError always throws, so the return below is never reached.
		ThrowError("Invalid hex digit found.");
		return 0;
	}

	private void ThrowError(string msg)
	{
		throw new Exception(String.Format("Line {0}: {1}", lineNum, msg));
	}
}
