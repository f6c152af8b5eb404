/*
 * Builds the driver's device info list and walks it by index. It keeps only entries whose serial
 * ends in A or B and whose description ends in a space plus the same letter. An A entry creates an
 * Ft2232Device, and a B entry adds its location to every earlier device with the same base serial.
 * The result keeps the driver's order of the A entries.
 */
using System;
using System.Collections;
using System.Text;

namespace UsbRfKitLib
{
	/// <summary>
	/// Joins the two D2XX entries of each dual-port chip, "&lt;serial&gt;A"/"&lt;serial&gt;B" described
	/// as "&lt;name&gt; A"/"&lt;name&gt; B", into one Ft2232Device. Other entries are left out.
	/// </summary>
	internal static class Ft2232DeviceEnumerator
	{
		public static Ft2232Device[] GetConnectedDevices()
		{
			uint count;
			// The info list must be built first, since FT_GetDeviceInfoDetail indexes into it; a
			// failure here throws rather than returning an empty array.
			FTD2XXNative.FT_STATUS status = FTD2XXNative.FT_CreateDeviceInfoList(out count);
			if(status != FTD2XXNative.FT_STATUS.FT_OK)
			{
				throw new ApplicationException(string.Format("Unable to list FTDI devices; return code: {0}.", status));
			}

			ArrayList devices = new ArrayList();

			for(uint i = 0; i < count; i++)
			{
				uint flags, type, id, locId;
				IntPtr handle;
				byte[] serial = new byte[16];
				byte[] description = new byte[64];

				if(FTD2XXNative.FT_GetDeviceInfoDetail(i, out flags, out type, out id, out locId, serial, description, out handle) != FTD2XXNative.FT_STATUS.FT_OK)
				{
					// An index whose details cannot be read is skipped, not reported.
					continue;
				}

				string serialNumber = ToString(serial);
				string name = ToString(description);
				// Serial "X1A" with description "Kit A" passes, but "Kit" alone does not; serials
				// shorter than two characters have no base serial and are dropped.
				if(serialNumber.Length < 2 || !name.EndsWith(" " + serialNumber[serialNumber.Length - 1]))
				{
					continue;
				}

				string baseSerial = serialNumber.Substring(0, serialNumber.Length - 1);
				if(serialNumber.EndsWith("A"))
				{
					// A type value outside D2xxType maps to Unknown instead of an undefined enum
					// value.
					D2xxType d2xxType = Enum.IsDefined(typeof(D2xxType), (int)type) ? (D2xxType)type : D2xxType.Unknown;
					// The upper 16 bits of id become the first ID argument and the lower 16 bits
					// the second, so 0x12345678 gives 0x1234 and 0x5678; dropping two characters
					// turns "Kit A" into "Kit".
					devices.Add(new Ft2232Device(flags, d2xxType, (int)(id >> 16), (int)(id & 0xffff), baseSerial, name.Substring(0, name.Length - 2), locId));
				}
				else if(serialNumber.EndsWith("B"))
				{
					foreach(Ft2232Device device in devices)
					{
						if(device.SerialNumber == baseSerial)
						{
							device.LocationIdPortB = locId;
						}
					}
				}
			}

			return (Ft2232Device[])devices.ToArray(typeof(Ft2232Device));
		}

		private static string ToString(byte[] text)
		{
			// Stops at the first NUL; a buffer with no NUL is decoded in full.
			int length = Array.IndexOf(text, (byte)0);
			return Encoding.ASCII.GetString(text, 0, length < 0 ? text.Length : length);
		}
	}
}
