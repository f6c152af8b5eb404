using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using UsbRfKitLib;

internal partial class FlashProgrammerToolkit
{
	private FlashProgrammerToolkit()
	{
	}

	/// <summary>
	/// Returns false only when the user declines loading; throws if the programmer still does not
	/// respond after loading.
	/// </summary>
	[return: MarshalAs(UnmanagedType.U1)]
	public static bool EnsureProgrammerIsRunning(MasterBoard board, [MarshalAs(UnmanagedType.U1)] bool askUserForUpdate, [MarshalAs(UnmanagedType.U1)] bool verbose)
	{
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

			// Program mode is needed to erase and write; the board goes back to Normal so the new
			// firmware can be checked.
			board.Reset(OperationMode.Program);
			EraseFlash(board, true, true, true, false);
			ProgramFlash(board, new PmaHexFile(MasterBoard.GetDefaultProgrammerHexFile()), false, false, false);

			board.Reset(OperationMode.Normal);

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

	public static int GetTargetRevision(MasterBoard board, [MarshalAs(UnmanagedType.U1)] bool verbose)
	{
		board.Reset(OperationMode.Debug);

		// check ASIC revision
		board.SetSfr(0x81, 0x09);
		board.SetIdataBlock(8, new byte[] { 0x00, 0x40 });
		board.SetSfr(0xe0, 0x0c);
		board.SetPc(0x3b);
		byte[] response = board.ReadIdataBlock(6, 2);
		// The two bytes are combined most significant first.
		int revision = (response[0] << 8) | response[1];

		if (revision == 0xd1)
		{
			revision = 0xa1;
		}

		return revision;
	}

	/// <summary>
	/// CRC-16 with polynomial 0x1021, start value 0xFFFF, most significant bit first.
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
				byte bit = (byte)(b & 0x80);

				if ((CRC & 0x8000) != 0)
				{
					bit ^= 0x80;
				}

				// Bits above 16 are never cleared but never feed back, so the low 16 bits hold the
				// CRC.
				CRC <<= 1;

				if (bit != 0)
				{
					CRC ^= (0x1020) | 0x0001;
				}

				b <<= 1;
			}

			++i;
		}

		return CRC;
	}
}
