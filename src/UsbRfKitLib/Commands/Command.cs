/*
 * Base for I2C commands: PrepareCommand queues I/O on a shared transaction, then HandleResponse
 * checks the replies and sets ReturnValue.
 */
namespace UsbRfKitLib.Commands
{
	using I2C;

	internal abstract class Command
	{
		protected object internalReturnValue;

		abstract public void PrepareCommand(FtdiI2C i2cImpl, FtdiI2C.I2CTransaction transaction);

		abstract public void HandleResponse();

		public object ReturnValue { get { return internalReturnValue; } }
	}
}
