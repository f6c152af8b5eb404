/*
 * Drives a master board to erase, program and verify the target's flash, which starts at 0x4000
 * and is written in 32-byte words. EnsureProgrammerIsRunning resets the board in normal mode and
 * checks that the programmer firmware answers and is current. If not, it reflashes the firmware in
 * program mode with EraseFlash and ProgramFlash. ProgramFlash and VerifyFlash walk the validity
 * map of a parsed PmaHexFile, so they touch only the words the file filled. Each erase and program
 * step ends with a status read that turns device errors into exceptions naming the step.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using UsbRfKitLib;

internal partial class FlashProgrammerToolkit
{
	private const int FLASH_START_ADDRESS = 0x4000;
	private const int FLASH_WORD_SIZE = 32;

	private FlashProgrammerToolkit()
	{
	}

	[return: MarshalAs(UnmanagedType.U1)]
	public static bool EnsureProgrammerIsRunning(MasterBoard board, [MarshalAs(UnmanagedType.U1)] bool askUserForUpdate, [MarshalAs(UnmanagedType.U1)] bool verbose)
	{
		// Stays true for a missing or outdated programmer; only a responding, current one clears
		// it.
		bool loadFirmware = true;

		if (verbose)
		{
			Messages.DisplayMessage("Checking programmer firmware...");
		}

		board.Reset(OperationMode.Normal);

		if (!board.IsProgrammerResponding())
		{
			if (verbose)
			{
				Messages.DisplayMessage("Programmer firmware not loaded.");
			}

			// Without askUserForUpdate, a missing programmer is loaded with no prompt; answering
			// No returns false without touching the flash.
			if (askUserForUpdate && MessageBox.Show("Programmer firmware not loaded. Do you want to program?", "Programmer Firmware not loaded", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
			{
				return false;
			}
		}
		else if (board.GetProgrammerVersion() < MasterBoard.GetDefaultProgrammerVersion())
		{
			if (verbose)
			{
				Messages.DisplayMessage("Updating programmer version...");
			}
		}
		else
		{
			loadFirmware = false;
		}

		if (loadFirmware)
		{
			if (verbose)
			{
				Messages.DisplayMessage("Loading programmer firmware...");
			}

			// Loading needs program mode: all three sectors are wiped and the image is written
			// with no sector locks, then the board is reset to normal mode to run it.
			board.Reset(OperationMode.Program);
			EraseFlash(board, true, true, true, false);
			ProgramFlash(board, new PmaHexFile(MasterBoard.GetDefaultProgrammerHexFile()), false, false, false);

			board.Reset(OperationMode.Normal);

			// A programmer that still does not answer after loading is an exception, not a false
			// return.
			if (!board.IsProgrammerResponding())
			{
				throw new Exception("Programmer not responding.");
			}
		}

		if (verbose)
		{
			Messages.DisplayMessage("Done checking programmer firmware.");
		}

		return true;
	}

	/// <summary>
	/// Works in debug mode: it writes preset register and idata values, sets the program counter,
	/// and reads two idata bytes back as a big-endian value, so the bytes 0x00, 0xA1 give 0xA1.
	/// </summary>
	public static int GetTargetRevision(MasterBoard board, [MarshalAs(UnmanagedType.U1)] bool verbose)
	{
		board.Reset(OperationMode.Debug);

		// check ASIC revision
		board.SetSfr(0x81, 0x09);
		board.SetIdataBlock(8, new byte[] { 0x00, 0x40 });
		board.SetSfr(0xe0, 0x0c);
		board.SetPc(0x3b);
		byte[] response = board.ReadIdataBlock(6, 2);
		int revision = (response[0] << 8) | response[1];

		// A read of 0xD1 is reported as 0xA1.
		if (revision == 0xd1)
		{
			revision = 0xa1;
		}

		return revision;
	}

	/// <summary>
	/// Erases the chosen sectors (mask bit 0 code, bit 1 user data I, bit 2 user data II) and
	/// throws unless the status and the erase check both pass.
	/// </summary>
	public static void EraseFlash(MasterBoard board, [MarshalAs(UnmanagedType.U1)] bool eraseCodeSector, [MarshalAs(UnmanagedType.U1)] bool eraseUserDataSector1, [MarshalAs(UnmanagedType.U1)] bool eraseUserDataSector2, [MarshalAs(UnmanagedType.U1)] bool verbose)
	{
		int sectors = (eraseCodeSector ? 0x01 : 0) | (eraseUserDataSector1 ? 0x02 : 0) | (eraseUserDataSector2 ? 0x04 : 0);

		if (verbose)
		{
			Messages.DisplayMessage("Erasing flash (sectors 0x{0:X2})...", new object[] { sectors });
		}

		board.EraseSectors(sectors);
		CheckStatus(board, "Erase");

		// CheckErased returns a count; anything but zero is reported as that many bytes not
		// erased.
		int remaining = board.CheckErased(sectors);
		if (remaining != 0)
		{
			throw new Exception(String.Format("Erase failed: {0} bytes not erased.", remaining));
		}
	}

	/// <summary>
	/// Writes each 32-byte flash word the hex file marks, then locks the chosen sectors.
	/// </summary>
	public static void ProgramFlash(MasterBoard board, PmaHexFile hexFile, [MarshalAs(UnmanagedType.U1)] bool lockSector0, [MarshalAs(UnmanagedType.U1)] bool lockSector1, [MarshalAs(UnmanagedType.U1)] bool verbose)
	{
		byte[] code = hexFile.GetCodeBuffer();

		if (verbose)
		{
			Messages.DisplayMessage("Programming flash...");
		}

		// Word n covers buffer bytes n*32 to n*32+31 and flash from 0x4000+n*32, so word 2 writes
		// 0x4040-0x405F from buffer offset 64.
		for (int word = 0; word < hexFile.ValidityMap.Length; ++word)
		{
			if (hexFile.ValidityMap[word])
			{
				// FlashLineWrite, unlike FlashBlockWrite, goes through the programmer firmware
				// when the GPIO connector is used.
				board.FlashLineWrite(FLASH_START_ADDRESS + (word * FLASH_WORD_SIZE), code, word * FLASH_WORD_SIZE, FLASH_WORD_SIZE);
			}
		}

		// The parser has already dropped the out-of-range bytes; this only warns.
		if (hexFile.FlashLimitsViolation)
		{
			Messages.DisplayWarning("The hex file holds bytes outside the flash (0x4000-0x587F); they were left out.");
		}

		int lockMask = (lockSector0 ? 0x01 : 0) | (lockSector1 ? 0x02 : 0);
		if (lockMask != 0)
		{
			if (verbose)
			{
				Messages.DisplayMessage("Locking sectors (0x{0:X2})...", new object[] { lockMask });
			}

			// The lock frame is a command byte, the lock mask, then the CRC of those two bytes,
			// high byte first.
			byte[] frame = new byte[] { 0xA5, (byte)lockMask, 0, 0 };
			uint crc = CalculateCrc(frame, 2);
			frame[2] = (byte)((crc >> 8) & 0xff);
			frame[3] = (byte)(crc & 0xff);
			board.I2CWrite(frame, 0, frame.Length);
		}

		// Runs after the writes and any lock, so a failure in either shows up here.
		CheckStatus(board, "Program");
	}

	/// <summary>
	/// Reads back each flash word the hex file marks and throws at the first byte that differs.
	/// </summary>
	public static void VerifyFlash(MasterBoard board, PmaHexFile hexFile, [MarshalAs(UnmanagedType.U1)] bool verbose)
	{
		byte[] code = hexFile.GetCodeBuffer();

		if (verbose)
		{
			Messages.DisplayMessage("Verifying flash...");
		}

		for (int word = 0; word < hexFile.ValidityMap.Length; ++word)
		{
			if (hexFile.ValidityMap[word])
			{
				int address = FLASH_START_ADDRESS + (word * FLASH_WORD_SIZE);
				// Each read returns the whole 32-byte word, which is compared byte by byte with
				// the same slice of the code buffer.
				byte[] data = board.FlashLineRead(address);

				for (int i = 0; i < FLASH_WORD_SIZE; ++i)
				{
					if (data[i] != code[(word * FLASH_WORD_SIZE) + i])
					{
						// The reported address is absolute: a mismatch at byte 5 of word 2 gives
						// 0x4045.
						throw new Exception(String.Format("Verify failed at address 0x{0:X4}.", address + i));
					}
				}
			}
		}

		if (verbose)
		{
			Messages.DisplayMessage("Flash verified.");
		}
	}

	/// <summary>
	/// Throws if the board reports a CRC failure, a length or execution error, or an error count
	/// above zero.
	/// </summary>
	private static void CheckStatus(MasterBoard board, string step)
	{
		Status status = board.ReadStatus();

		if (status.CrcFail || status.LengthExecError || status.ErrorCount > 0)
		{
			throw new Exception(String.Format("{0} failed: status {1}.", step, status));
		}
	}

	/// <summary>
	/// Computes a bitwise, most-significant-bit-first CRC-16 with polynomial 0x1021 and start value
	/// 0xFFFF over the first count bytes. The uint keeps the bits shifted out above bit 15, so
	/// callers use only the low 16 bits.
	/// </summary>
	private static uint CalculateCrc(byte[] buffer, int count)
	{
		uint CRC = 0xffff;
		int i = 0;

		while (i < count)
		{
			byte b = buffer[i];

			for (uint bitCount = 8; bitCount > 0; --bitCount)
			{
				// The feedback bit is the next data bit XORed with CRC bit 15; when it is set, the
				// shifted CRC is XORed with the polynomial.
				byte bit = (byte)(b & 0x80);

				if ((CRC & 0x8000) != 0)
				{
					bit ^= 0x80;
				}

				CRC <<= 1;

				if (bit != 0)
				{
					CRC ^= 0x1021;
				}

				b <<= 1;
			}

			++i;
		}

		return CRC;
	}
}
