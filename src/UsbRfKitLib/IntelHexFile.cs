/*
 * Parses Intel HEX text into a MemoryStream image as soon as an instance is built. Each data
 * record writes at base plus offset, padding any gap with 0xFF. Parsing stops at the end-of-file
 * record. Any malformed line, or a missing end-of-file record, throws a FormatException that names
 * the line number.
 */
using System;
using System.IO;
using System.Text;

namespace UsbRfKitLib
{
	/// <summary>
	/// Intel HEX reader for ProgramPma: data (00), end of file (01), extended segment (02) and
	/// extended linear (04) address records; start address records (03, 05) are skipped.
	/// </summary>
	internal class IntelHexFile
	{
		private MemoryStream image = new MemoryStream();
		private int lineNumber;

		public IntelHexFile(string path)
		{
			using(StreamReader reader = new StreamReader(path, Encoding.ASCII))
			{
				Parse(reader);
			}
		}

		/// <summary>
		/// The bytes are wrapped in a read-only MemoryStream and parsed as ASCII text.
		/// </summary>
		public IntelHexFile(byte[] content) : this(new MemoryStream(content, false))
		{
		}

		public IntelHexFile(Stream stream)
		{
			Parse(new StreamReader(stream, Encoding.ASCII));
		}

		/// <summary>
		/// The image from address 0 up to the highest address written. Gaps read 0xFF, as erased
		/// flash does.
		/// </summary>
		public byte[] GetProgramData()
		{
			return image.ToArray();
		}

		private void Parse(TextReader reader)
		{
			int baseAddress = 0;
			string line;

			while((line = reader.ReadLine()) != null)
			{
				lineNumber++;
				line = line.Trim();
				if(line.Length == 0)
				{
					continue;
				}

				// A record needs a colon and an even number of hex digits, so its length is odd;
				// 11 characters is the minimum, giving count, two address bytes, type and
				// checksum.
				if(line[0] != ':' || line.Length < 11 || line.Length % 2 == 0)
				{
					Fail("Invalid record.");
				}

				byte[] record = new byte[(line.Length - 1) / 2];
				byte sum = 0;
				for(int i = 0; i < record.Length; i++)
				{
					try
					{
						record[i] = Convert.ToByte(line.Substring(1 + 2 * i, 2), 16);
					}
					catch(FormatException)
					{
						Fail("Invalid hex digit.");
					}
					// The byte sum wraps modulo 256, and a valid record including its checksum
					// sums to zero.
					sum += record[i];
				}

				// Three data bytes give a count of 3 and 8 record bytes in all, which is 17
				// characters with the colon.
				if(record[0] + 5 != record.Length)
				{
					Fail("Invalid record length.");
				}
				if(sum != 0)
				{
					Fail("Invalid checksum.");
				}

				// The 16-bit offset is big-endian, and data starts at record[4].
				int address = (record[1] << 8) | record[2];
				switch(record[3])
				{
					case 0:
						Write(baseAddress + address, record, 4, record[0]);
						break;
					case 1:
						return;
					case 2:
						// A segment base is shifted by 4, so 0x1000 gives 0x10000.
						baseAddress = ((record[4] << 8) | record[5]) << 4;
						break;
					case 4:
						// A linear base forms the upper 16 bits, so 0x0001 gives 0x10000.
						baseAddress = ((record[4] << 8) | record[5]) << 16;
						break;
					case 3:
					case 5:
						break;
					default:
						Fail("Unsupported record type.");
						break;
				}
			}

			Fail("No end of file record.");
		}

		private void Write(int address, byte[] data, int offset, int count)
		{
			// Pads with 0xFF up to the record's end, so unwritten gaps read as erased flash;
			// overlapping records overwrite earlier bytes.
			while(image.Length < address + count)
			{
				image.WriteByte(0xff);
			}
			image.Position = address;
			image.Write(data, offset, count);
		}

		private void Fail(string message)
		{
			throw new FormatException(string.Format("Line {0}: {1}", lineNumber, message));
		}
	}
}
