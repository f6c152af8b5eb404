/*
 * Collects commands and runs them as one I2C transaction. Every command queues its I/O first, the
 * transaction then executes once, and the responses are handled in enqueue order.
 */
using System.Collections;

namespace UsbRfKitLib
{
	using I2C;
	using Commands;

	using I2CTransaction = I2C.FtdiI2C.I2CTransaction;

	public class Transaction
	{
		private IList items;

		private FtdiI2C i2cImpl;

		internal Transaction(FtdiI2C i2cImpl)
		{
			this.items = new ArrayList();
			this.i2cImpl = i2cImpl;
		}

		internal void Enqueue(Command cmd)
		{
			items.Add(cmd);
		}

		public IList Execute()
		{
			I2CTransaction transaction = new I2CTransaction(i2cImpl);
			IList returnValues = new object[items.Count];

			for(int i = 0; i < items.Count; ++i)
			{
				Command cmd = (Command)items[i];
				cmd.PrepareCommand(i2cImpl, transaction);
			}

			transaction.Execute();

			// Return values keep their enqueue positions, and an exception from one HandleResponse
			// leaves the later commands unhandled.
			for(int i = 0; i < items.Count; ++i)
			{
				Command cmd = (Command)items[i];
				cmd.HandleResponse();
				returnValues[i] = cmd.ReturnValue;
			}

			return returnValues;
		}
	}
}
