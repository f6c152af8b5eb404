/*
 * Serializable holder of status flags and counters. The setters accept any value without checks,
 * and ToString renders all four fields in one line.
 */
namespace UsbRfKitLib
{
	using System;

	[Serializable]
	public class Status
	{
		private bool crcFail;
		private bool lengthExecError;
		private int errorCount;
		private int commandCount;

		public bool CrcFail
		{
			get { return crcFail; }
			set { crcFail = value; }
		}
		public bool LengthExecError
		{
			get { return lengthExecError; }
			set { lengthExecError = value; }
		}
		public int ErrorCount
		{
			get { return errorCount; }
			set { errorCount = value; }
		}
		public int CommandCount
		{
			get { return commandCount; }
			set { commandCount = value; }
		}

		public override string ToString()
		{
			// Doubled braces produce literal braces, for example
			// {CrcFail=False;LengthExecError=False;ErrorCount=0;CommandCount=5}.
			return String.Format("{{CrcFail={0};LengthExecError={1};ErrorCount={2};CommandCount={3}}}",
				crcFail, lengthExecError, errorCount, commandCount);
		}
	}
}
