using System;
using System.IO;
using System.Text;

namespace UsbRfKitLib.I2C
{
	/// <summary>
	///   Allows transactions with I<sup>2</sup>C slave devices by means of an FTDI I/O device.
	/// </summary>
	public class FtdiI2C : IDisposable
	{
		#region [ MPSSE Commands ]

		/// <summary>
		/// Each MPSSE opcode below is one byte queued into commandBuffer; nothing reaches the
		/// device until Flush writes the whole buffer in a single FT_Write.
		/// </summary>
		private const byte MPSSE_WRITE_NEG = 0x01;
		private const byte MPSSE_BITMODE = 0x02;
		private const byte MPSSE_READ_NEG = 0x04;
		private const byte MPSSE_LSB = 0x08;
		private const byte MPSSE_DO_WRITE = 0x10;
		private const byte MPSSE_DO_READ = 0x20;
		private const byte MPSSE_WRITE_TMS = 0x40;
		private const byte SET_BITS_LOW = 0x80;
		private const byte SET_BITS_HIGH = 0x82;
		private const byte GET_BITS_LOW = 0x81;
		private const byte GET_BITS_HIGH = 0x83;
		private const byte LOOPBACK_START = 0x84;
		private const byte LOOPBACK_END = 0x85;
		private const byte TCK_DIVISOR = 0x86;
		private const byte SEND_IMMEDIATE = 0x87;

		#endregion

		/// <summary>
		/// Twelve pins: the low eight go out through MpsseSetAdBusLowBits and bits 8-11 through
		/// MpsseSetAdBusHighBits after a right shift by eight.
		/// </summary>
		private const int MaxPortValue = 0x0FFF;
		/// <summary>
		/// Both limits are checked in CalculateClockDivisor. At 6 MHz the divisor is 12000000 / (2
		/// * 6000000) - 1 = 0.
		/// </summary>
		private const int MinimumClockFrequency = 91;
		private const int MaximumClockFrequency = 6000000;
		private const int MasterClock = 12000000;

		private int portValue;
		private int transmitValue;
		private int portDirection;
		private int clockDivisor;
		private bool disposed;
		private bool isLoopbackEnabled;
		private IntPtr handle;
		/// <summary>
		/// Shared queue of pending MPSSE bytes. Callers append to it and flush it only while
		/// holding lockObj.
		/// </summary>
		private System.IO.MemoryStream commandBuffer;
		private object lockObj;

		/// <summary>
		///   Initializes a new instance of the <see cref="FtdiI2C"/> class.
		/// </summary>
		/// <param name="handle">
		///   The file handle (cf. <see cref="Handle"/>) obtained from the native library function <see cref="FTD2XXNative.FT_Open"/>.
		/// </param>
		public FtdiI2C(IntPtr handle)
			: this(handle, 100000, 128000)
		{
		}
		/// <summary>
		///   Initializes a new instance of the <see cref="FtdiI2C"/> class.
		/// </summary>
		/// <param name="handle">
		///   The file handle (cf. <see cref="Handle"/>) obtained from the native library function <see cref="FTD2XXNative.FT_Open"/>.
		/// </param>
		/// <param name="clockFrequency">
		///   The I<sup>2</sup>C clock frequency (cf. <see cref="ClockFrequency"/>).
		/// </param>
		public FtdiI2C(IntPtr handle, int clockFrequency)
			: this(handle, clockFrequency, 32000)
		{
		}
		/// <summary>
		///   Initializes a new instance of the <see cref="FtdiI2C"/> class.
		/// </summary>
		/// <param name="handle">
		///   The file handle (cf. <see cref="Handle"/>) obtained from the native library function <see cref="FTD2XXNative.FT_Open"/>.
		/// </param>
		/// <param name="clockFrequency">
		///   The I<sup>2</sup>C clock frequency (cf. <see cref="ClockFrequency"/>).
		/// </param>
		/// <param name="bufferSize">
		///   The initial size of the buffer used to send commands.
		/// </param>
		public FtdiI2C(IntPtr handle, int clockFrequency, int bufferSize)
		{
			this.handle = handle;
			// The divisor is computed before anything is opened or sent, so an out-of-range
			// frequency throws without touching the device. Reset below needs clockDivisor already
			// set.
			this.clockDivisor = CalculateClockDivisor(clockFrequency);
			this.commandBuffer = new System.IO.MemoryStream(bufferSize);
			this.lockObj = new object();

			Reset();
		}

		/// <summary>
		///   Gets or sets the direction of the pins of the I/O device, where a set bit indicates
		///   that the corresponding pin is configured as an output.
		/// </summary>
		/// <value>
		///   The direction of the pins of the I/O device, where a set bit indicates
		///   that the corresponding pin is configured as an output.
		/// </value>
		/// <exception cref="ArgumentOutOfRangeException">
		///   <para>
		///     <paramref name="Value"/> is less than zero.
		///   </para>
		///   <para>
		///     -or-
		///   </para>
		///   <para>
		///     <paramref name="Value"/> is more than 0x0FFF.
		///   </para>
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		///   The instance has been disposed of.
		/// </exception>
		/// <exception cref="FtdiI2CException">
		///   Some other error occurred.
		/// </exception>
		public int PortDirection
		{
			get { return portDirection; }
			set
			{
				if (value < 0 || value > MaxPortValue)
				{
					throw new ArgumentOutOfRangeException("Value cannot be less than zero or more than 0x0FFF.");
				}

				CheckDisposed();

				lock (lockObj)
				{
					// The value and direction are sent for both halves and flushed together. The
					// cached direction changes only after Flush returns, so a failed write leaves
					// it unchanged.
					MpsseSetAdBusHighBits((portValue >> 8), (value >> 8));
					MpsseSetAdBusLowBits(portValue, value);
					Flush();
					portDirection = value;
				}
			}
		}
		/// <summary>
		///   Gets or sets the value of the pins.
		/// </summary>
		/// <value>
		///   The value of the pins.
		/// </value>
		/// <exception cref="ArgumentOutOfRangeException">
		///   <para>
		///     <paramref name="Value"/> is less than zero.
		///   </para>
		///   <para>
		///     -or-
		///   </para>
		///   <para>
		///     <paramref name="Value"/> is more than 0x0FFF.
		///   </para>
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		///   The instance has been disposed of.
		/// </exception>
		/// <exception cref="FtdiI2CException">
		///   Some other error occurred.
		/// </exception>
		public int PortValue
		{
			get
			{
				CheckDisposed();

				lock (lockObj)
				{
					MpsseGetAdBusHighBits();
					MpsseGetAdBusLowBits();
					// SEND_IMMEDIATE makes the device return the two pin bytes at once instead of
					// holding them until the latency timer expires.
					MpsseSendImmediate();
					Flush();
					byte[] buffer = ReadBytes(2);

					// The high-bits request was queued first, so its reply comes first. For
					// example, 0x0A and 0x53 give 0x0A53.
					return (buffer[0] << 8) | buffer[1];
				}
			}
			set
			{
				if (value < 0 || value > MaxPortValue)
				{
					throw new ArgumentOutOfRangeException("Value cannot be less than zero or more than 0x0FFF.");
				}

				CheckDisposed();

				lock (lockObj)
				{
					// The new value goes out with the cached direction. portValue is updated only
					// after the write succeeds.
					MpsseSetAdBusHighBits((value >> 8), (portDirection >> 8));
					MpsseSetAdBusLowBits(value, portDirection);
					Flush();
					portValue = value;
				}
			}
		}
		/// <summary>
		///   Gets or sets the transmit value to use in subsequent transactions.
		/// </summary>
		/// <value>
		///   The transmit value to use in subsequent transactions.
		/// </value>
		/// <exception cref="ArgumentOutOfRangeException">
		///   <para>
		///     <paramref name="Value"/> is less than zero.
		///   </para>
		///   <para>
		///     -or-
		///   </para>
		///   <para>
		///     <paramref name="Value"/> is more than 0x0FFF.
		///   </para>
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		///   The instance has been disposed of.
		/// </exception>
		public int TransmitValue
		{
			get { return transmitValue; }
			set
			{
				if (value < 0 || value > MaxPortValue)
				{
					throw new ArgumentOutOfRangeException("Value cannot be less than zero or more than 0x0FFF.");
				}

				CheckDisposed();

				// Only cached here. Bits 3-7 are merged into the low-bus bytes of later start,
				// read and acknowledge sequences, so nothing reaches the pins until the next
				// transaction.
				transmitValue = value;
			}
		}
		/// <summary>
		///   Gets the file handle.
		/// </summary>
		/// <value>
		///   The file handle obtained from the native library function FTD2XXNative.FT_Open.
		/// </value>
		public IntPtr Handle
		{
			get { return handle; }
		}
		/// <summary>
		///   Gets the object used internally to obtain exclusive access.
		/// </summary>
		/// <value>
		///   The <see cref="object"/> used internally to obtain exclusive access.
		/// </value>
		public object LockObj
		{
			get { return lockObj; }
		}
		/// <summary>
		///   Gets or sets a value indicating whether I<sup>2</sup>C loopback communication is enabled.
		/// </summary>
		/// <value>
		///   <see langword="true"/> if I<sup>2</sup>C loopback communication is enabled; otherwise, <see langword="false"/>.
		/// </value>
		/// <exception cref="ObjectDisposedException">
		///   The instance has been disposed of.
		/// </exception>
		/// <exception cref="FtdiI2CException">
		///   Some other error occurred.
		/// </exception>
		public bool IsLoopbackEnabled
		{
			get { return isLoopbackEnabled; }
			set
			{
				CheckDisposed();

				// Setting the current value again sends nothing to the device.
				if (isLoopbackEnabled != value)
				{
					lock (lockObj)
					{
						MpsseSetLoopbackMode(value);
						Flush();
						isLoopbackEnabled = value;
					}
				}
			}
		}
		/// <summary>
		///   Gets or sets the I<sup>2</sup>C clock frequency.
		/// </summary>
		/// <value>
		///   The I<sup>2</sup>C clock frequency.
		/// </value>
		/// <exception cref="ArgumentOutOfRangeException">
		///   <para>
		///     <paramref name="Value"/> is less than 91Hz.
		///   </para>
		///   <para>
		///     -or-
		///   </para>
		///   <para>
		///     <paramref name="Value"/> is more than 6MHz.
		///   </para>
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		///   The instance has been disposed of.
		/// </exception>
		/// <exception cref="FtdiI2CException">
		///   Some other error occurred.
		/// </exception>
		public int ClockFrequency
		{
			// The value is recomputed from the integer divisor, so it can differ from what was
			// set. Setting 70000 gives divisor 84, which reads back as 12000000 / 170 = 70588.
			get { return CalculateClockFrequency(clockDivisor); }
			set
			{
				CheckDisposed();

				lock (lockObj)
				{
					// A rejected frequency throws here, before anything is queued, leaving the
					// device and clockDivisor unchanged.
					int divisor = CalculateClockDivisor(value);
					MpsseSetClockDivisor(divisor);
					Flush();
					clockDivisor = divisor;
				}
			}
		}
		/// <summary>
		///   Resets the I/O device and reinitializes the I<sup>2</sup>C communication link.
		/// </summary>
		/// <exception cref="ObjectDisposedException">
		///   The instance has been disposed of.
		/// </exception>
		/// <exception cref="FtdiI2CException">
		///   Some other error occurred.
		/// </exception>
		public void Reset()
		{
			lock (lockObj)
			{
				// Reset, purge, bit-mode reset and MPSSE enable run in this order, and each
				// failing status throws FtdiI2CException at once.
				FTD2XXNative.FT_STATUS status = FTD2XXNative.FT_ResetDevice(handle);
				CheckStatus(status, "FT_ResetDevice");
				status = FTD2XXNative.FT_Purge(handle, FTD2XXNative.FT_PurgeFlags.All);
				CheckStatus(status, "FT_Purge");
				status = FTD2XXNative.FT_SetBitMode(handle, 0x03, FTD2XXNative.BitModes.ResetBitMode);
				CheckStatus(status, "FT_SetBitMode");
				status = FTD2XXNative.FT_SetBitMode(handle, 0x03, FTD2XXNative.BitModes.MPSSE);
				CheckStatus(status, "FT_SetBitMode");
				status = FTD2XXNative.FT_ResetDevice(handle);
				CheckStatus(status, "FT_ResetDevice");
				status = FTD2XXNative.FT_Purge(handle, FTD2XXNative.FT_PurgeFlags.All);
				CheckStatus(status, "FT_Purge");
				// Queues 0x10001 SEND_IMMEDIATE bytes. They go out in the same write as the pin,
				// clock and loopback setup at Flush below.
				for (int i = 0; i <= 0x10000; i++)
				{
					MpsseSendImmediate();
				}
				// All twelve pins become inputs, with low bits 0 and 1 set to 1. The cached fields
				// set at the end of Reset must match these values.
				MpsseSetAdBusHighBits(0x00, 0x00);
				MpsseSetAdBusLowBits(0x03, 0x00);
				MpsseSetClockDivisor(clockDivisor);
				MpsseSetLoopbackMode(isLoopbackEnabled);
				Flush();
				// A second reset and purge after the setup write, followed by a 2 ms latency
				// timer.
				status = FTD2XXNative.FT_ResetDevice(handle);
				CheckStatus(status, "FT_ResetDevice");
				status = FTD2XXNative.FT_Purge(handle, FTD2XXNative.FT_PurgeFlags.All);
				CheckStatus(status, "FT_Purge");
				status = FTD2XXNative.FT_SetLatencyTimer(handle, 2);
				CheckStatus(status, "FT_SetLatencyTimer");
				// Later set commands send whole bytes built from these cached fields, so they must
				// describe what was just written.
				portDirection = 0x00;
				portValue = 0x03;
			}
		}
		/// <summary>
		///   Performs a write transaction with an I<sup>2</sup>C slave device, using the default settings.
		/// </summary>
		/// <param name="address">
		///   The 8-bit I<sup>2</sup>C slave device address.
		/// </param>
		/// <param name="buffer">
		///   The data transmitted to the device.
		/// </param>
		/// <exception cref="ArgumentOutOfRangeException">
		///   <paramref name="address"/> is less than zero.
		///   <para>
		///     -or-
		///   </para>
		///   <para>
		///     <paramref name="address"/> is more than 255.
		///   </para>
		/// </exception>
		/// <exception cref="FtdiI2CNakReceivedException">
		///   The slave device sent a not-acknowledge signal during the transaction.
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		///   The instance has been disposed of.
		/// </exception>
		/// <exception cref="FtdiI2CException">
		///   Some other error occurred.
		/// </exception>
		public void Write(int address, byte[] buffer)
		{
			// Uses the whole buffer and ends with a stop condition.
			Write(address, buffer, 0, buffer.Length, true);
		}
		/// <summary>
		///   Performs a write transaction with an I<sup>2</sup>C slave device, using the default settings.
		/// </summary>
		/// <param name="address">
		///   The 8-bit I<sup>2</sup>C slave device address.
		/// </param>
		/// <param name="buffer">
		///   The data transmitted to the device.
		/// </param>
		/// <param name="offset">
		///   The offset to use when writing <paramref name="buffer"/>.
		/// </param>
		/// <param name="count">
		///   The number of bytes to write.
		/// </param>
		/// <exception cref="ArgumentOutOfRangeException">
		///   <paramref name="address"/> is less than zero.
		///   <para>
		///     -or-
		///   </para>
		///   <para>
		///     <paramref name="address"/> is more than 255.
		///   </para>
		/// </exception>
		/// <exception cref="FtdiI2CNakReceivedException">
		///   The slave device sent a not-acknowledge signal during the transaction.
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		///   The instance has been disposed of.
		/// </exception>
		/// <exception cref="FtdiI2CException">
		///   Some other error occurred.
		/// </exception>
		public void Write(int address, byte[] buffer, int offset, int count)
		{
			Write(address, buffer, offset, count, true, null);
		}
		/// <summary>
		///   Performs a write transaction with an I<sup>2</sup>C slave device, using the default settings.
		/// </summary>
		/// <param name="address">
		///   The 8-bit I<sup>2</sup>C slave device address.
		/// </param>
		/// <param name="buffer">
		///   The data transmitted to the device.
		/// </param>
		/// <param name="offset">
		///   The offset to use when writing <paramref name="buffer"/>.
		/// </param>
		/// <param name="count">
		///   The number of bytes to write.
		/// </param>
		/// <param name="sendStop">
		///   <see langword="true"/> if a stop condition is to be transmitted at the end of the transaction; otherwise, <see langword="false"/>.
		/// </param>
		/// <exception cref="ArgumentOutOfRangeException">
		///   <paramref name="address"/> is less than zero.
		///   <para>
		///     -or-
		///   </para>
		///   <para>
		///     <paramref name="address"/> is more than 255.
		///   </para>
		/// </exception>
		/// <exception cref="FtdiI2CNakReceivedException">
		///   The slave device sent a not-acknowledge signal during the transaction.
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		///   The instance has been disposed of.
		/// </exception>
		/// <exception cref="FtdiI2CException">
		///   Some other error occurred.
		/// </exception>
		public void Write(int address, byte[] buffer, int offset, int count, bool sendStop)
		{
			Write(address, buffer, offset, count, sendStop, null);
		}
		/// <summary>
		///   Performs a write transaction with an I<sup>2</sup>C slave device.
		/// </summary>
		/// <param name="address">
		///   The 8-bit I<sup>2</sup>C slave device address.
		/// </param>
		/// <param name="buffer">
		///   The data transmitted to the device.
		/// </param>
		/// <param name="offset">
		///   The offset to use when writing <paramref name="buffer"/>.
		/// </param>
		/// <param name="count">
		///   The number of bytes to write.
		/// </param>
		/// <param name="sendStop">
		///   <see langword="true"/> if a stop condition is to be transmitted at the end of the transaction; otherwise, <see langword="false"/>.
		/// </param>
		/// <param name="transaction">
		///   The transaction to which to add this command, or <see langword="null"/> if the command is not to be part of an explicit transaction.
		/// </param>
		/// <exception cref="ArgumentOutOfRangeException">
		///   <paramref name="address"/> is less than zero.
		///   <para>
		///     -or-
		///   </para>
		///   <para>
		///     <paramref name="address"/> is more than 255.
		///   </para>
		/// </exception>
		/// <exception cref="FtdiI2CNakReceivedException">
		///   The slave device sent a not-acknowledge signal during the transaction.
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		///   The instance has been disposed of.
		/// </exception>
		/// <exception cref="FtdiI2CException">
		///   Some other error occurred.
		/// </exception>
		public void Write(int address, byte[] buffer, int offset, int count, bool sendStop, I2CTransaction transaction)
		{
			if (address < 0 || address > 0xff)
			{
				throw new ArgumentOutOfRangeException("address", address, "The address must not be less than zero or more than 255.");
			}
			if (buffer == null)
			{
				throw new ArgumentNullException("buffer");
			}
			if (offset < 0)
			{
				throw new ArgumentException("offset is negative.", "offset");
			}
			if (count < 0)
			{
				throw new ArgumentException("Count is negative.", "count");
			}
			if (buffer.Length < (offset + count))
			{
				throw new ArgumentException("The sum of offset and count is larger than the buffer length.");
			}

			CheckDisposed();

			// Runs at once under lockObj when transaction is null, otherwise it is only queued
			// until I2CTransaction.Execute.
			ExecuteCommand(new I2CWriteCommand(this, address, buffer, offset, count, sendStop), transaction);
		}
		/// <summary>
		///   Performs a read transaction with an I<sup>2</sup>C slave device, using the default settings.
		/// </summary>
		/// <param name="address">
		///   The 8-bit I<sup>2</sup>C slave device address.
		/// </param>
		/// <param name="buffer">
		///   The data received from the device.
		/// </param>
		/// <exception cref="ArgumentOutOfRangeException">
		///   <paramref name="address"/> is less than zero.
		///   <para>
		///     -or-
		///   </para>
		///   <para>
		///     <paramref name="address"/> is more than 255.
		///   </para>
		/// </exception>
		/// <exception cref="FtdiI2CNakReceivedException">
		///   The slave device sent a not-acknowledge signal during the transaction.
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		///   The instance has been disposed of.
		/// </exception>
		/// <exception cref="FtdiI2CException">
		///   Some other error occurred.
		/// </exception>
		public void Read(int address, byte[] buffer)
		{
			Read(address, buffer, 0, buffer.Length, null);
		}
		/// <summary>
		///   Performs a read transaction with an I<sup>2</sup>C slave device, using the default settings.
		/// </summary>
		/// <param name="address">
		///   The 8-bit I<sup>2</sup>C slave device address.
		/// </param>
		/// <param name="buffer">
		///   The data received from the device.
		/// </param>
		/// <param name="offset">
		///   The offset to use when reading data into <paramref name="buffer"/>.
		/// </param>
		/// <param name="count">
		///   The number of bytes to read.
		/// </param>
		/// <exception cref="ArgumentOutOfRangeException">
		///   <paramref name="address"/> is less than zero.
		///   <para>
		///     -or-
		///   </para>
		///   <para>
		///     <paramref name="address"/> is more than 255.
		///   </para>
		/// </exception>
		/// <exception cref="FtdiI2CNakReceivedException">
		///   The slave device sent a not-acknowledge signal during the transaction.
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		///   The instance has been disposed of.
		/// </exception>
		/// <exception cref="FtdiI2CException">
		///   Some other error occurred.
		/// </exception>
		public void Read(int address, byte[] buffer, int offset, int count)
		{
			Read(address, buffer, offset, count, null);
		}
		/// <summary>
		///   Performs a read transaction with an I<sup>2</sup>C slave device.
		/// </summary>
		/// <param name="address">
		///   The 8-bit I<sup>2</sup>C slave device address.
		/// </param>
		/// <param name="buffer">
		///   The data received from the device.
		/// </param>
		/// <param name="offset">
		///   The offset to use when reading data into <paramref name="buffer"/>.
		/// </param>
		/// <param name="count">
		///   The number of bytes to read.
		/// </param>
		/// <param name="transaction">
		///   The transaction to which to add this command, or <see langword="null"/> if the command is not to be part of an explicit transaction.
		/// </param>
		/// <exception cref="ArgumentOutOfRangeException">
		///   <paramref name="address"/> is less than zero.
		///   <para>
		///     -or-
		///   </para>
		///   <para>
		///     <paramref name="address"/> is more than 255.
		///   </para>
		/// </exception>
		/// <exception cref="FtdiI2CNakReceivedException">
		///   The slave device sent a not-acknowledge signal during the transaction.
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		///   The instance has been disposed of.
		/// </exception>
		/// <exception cref="FtdiI2CException">
		///   Some other error occurred.
		/// </exception>
		public void Read(int address, byte[] buffer, int offset, int count, I2CTransaction transaction)
		{
			if (address < 0 || address > 0xff)
			{
				throw new ArgumentOutOfRangeException("address", address, "The address must not be less than zero or more than 255.");
			}
			if (buffer == null)
			{
				throw new ArgumentNullException("buffer");
			}
			if (offset < 0)
			{
				throw new ArgumentException("offset is negative.", "offset");
			}
			if (count < 0)
			{
				throw new ArgumentException("Count is negative.", "count");
			}
			if (buffer.Length < (offset + count))
			{
				throw new ArgumentException("The sum of offset and count is larger than the buffer length.");
			}

			CheckDisposed();

			ExecuteCommand(new I2CReadCommand(this, address, buffer, offset, count), transaction);
		}
		/// <summary>
		///   Calculates the number of bytes transmitted over the I<sup>2</sup>C bus 
		///   at the current clock rate during the specified timespan, and transmits 
		///   an equivalent number of dummy bytes over the bus.
		/// </summary>
		/// <param name="millisecondsTimeout">
		///   The number of milliseconds for which to sleep.
		/// </param>
		/// <exception cref="ArgumentOutOfRangeException">
		///   <paramref name="millisecondsTimeout"/> is less than zero.
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		///   The instance has been disposed of.
		/// </exception>
		/// <exception cref="FtdiI2CException">
		///   Some other error occurred.
		/// </exception>
		public void SleepMilliseconds(int millisecondsTimeout)
		{
			SleepMilliseconds(millisecondsTimeout, null);
		}
		/// <summary>
		///   Calculates the number of bytes transmitted over the I<sup>2</sup>C bus 
		///   at the current clock rate during the specified timespan, and transmits 
		///   an equivalent number of dummy bytes over the bus.
		/// </summary>
		/// <param name="millisecondsTimeout">
		///   The number of milliseconds for which to sleep.
		/// </param>
		/// <param name="transaction">
		///   The transaction to which to add this command, or <see langword="null"/> if the command is not to be part of an explicit transaction.
		/// </param>
		/// <exception cref="ArgumentOutOfRangeException">
		///   <paramref name="millisecondsTimeout"/> is less than zero.
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		///   The instance has been disposed of.
		/// </exception>
		/// <exception cref="FtdiI2CException">
		///   Some other error occurred.
		/// </exception>
		public void SleepMilliseconds(int millisecondsTimeout, I2CTransaction transaction)
		{
			if (millisecondsTimeout < 0)
			{
				throw new ArgumentOutOfRangeException("millisecondsTimeout", millisecondsTimeout, "Timeout cannot be less than zero.");
			}

			CheckDisposed();

			// Result is bytes = frequency * ms / 8000, rounded up. At 100 kHz, 10 ms gives 100000
			// * 10 / 8000 = 125 dummy bytes. A zero timeout gives 0 bytes, and then nothing is
			// queued.
			int byteCount = (int)Math.Ceiling((double)CalculateClockFrequency(clockDivisor) * millisecondsTimeout / (1000.0 * 2.0 * 4.0));
			ExecuteCommand(new SleepCommand(this, byteCount), transaction);
		}
		/// <summary>
		///   Calculates the number of bytes transmitted over the I<sup>2</sup>C bus 
		///   at the current clock rate during the specified timespan, and transmits 
		///   an equivalent number of dummy bytes over the bus.
		/// </summary>
		/// <param name="microsecondsTimeout">
		///   The number of microseconds for which to sleep.
		/// </param>
		/// <exception cref="ArgumentOutOfRangeException">
		///   <paramref name="microsecondsTimeout"/> is less than zero.
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		///   The instance has been disposed of.
		/// </exception>
		/// <exception cref="FtdiI2CException">
		///   Some other error occurred.
		/// </exception>
		public void SleepMicroseconds(int microsecondsTimeout)
		{
			SleepMicroseconds(microsecondsTimeout, null);
		}
		/// <summary>
		///   Calculates the number of bytes transmitted over the I<sup>2</sup>C bus 
		///   at the current clock rate during the specified timespan, and transmits 
		///   an equivalent number of dummy bytes over the bus.
		/// </summary>
		/// <param name="microsecondsTimeout">
		///   The number of microseconds for which to sleep.
		/// </param>
		/// <param name="transaction">
		///   The transaction to which to add this command, or <see langword="null"/> if the command is not to be part of an explicit transaction.
		/// </param>
		/// <exception cref="ArgumentOutOfRangeException">
		///   <paramref name="microsecondsTimeout"/> is less than zero.
		/// </exception>
		/// <exception cref="ObjectDisposedException">
		///   The instance has been disposed of.
		/// </exception>
		/// <exception cref="FtdiI2CException">
		///   Some other error occurred.
		/// </exception>
		public void SleepMicroseconds(int microsecondsTimeout, I2CTransaction transaction)
		{
			if (microsecondsTimeout < 0)
			{
				throw new ArgumentOutOfRangeException("microsecondsTimeout", microsecondsTimeout, "Timeout cannot be less than zero.");
			}

			CheckDisposed();

			// Result is bytes = frequency * us / 8000000, rounded up. At 100 kHz, 500 us gives
			// 6.25, which rounds up to 7 bytes.
			int byteCount = (int)Math.Ceiling((double)CalculateClockFrequency(clockDivisor) * microsecondsTimeout / (1000.0 * 1000.0 * 2 * 4));
			ExecuteCommand(new SleepCommand(this, byteCount), transaction);
		}

		/// <summary>
		/// The address is taken as an 8-bit form whose bit 0 is replaced by the read/write flag.
		/// For 0xA1, a write sends 0xA0 and a read sends 0xA1.
		/// </summary>
		private void I2CSendAddress(int address, bool isRead)
		{
			int rw = isRead ? 0x01 : 0x00;
			I2CSendByte((address & 0xfe) | rw);
		}
		private void I2CSendStartCondition()
		{
			// Masking with 0xf8 keeps bits 3-7 from the caller's settings. Bits 0-2 belong to the
			// bus sequence: bits 0 and 1 are driven, and bit 2 is forced to input.
			int idleValue = transmitValue & 0xf8;
			int idleDirection = portDirection & 0xf8;

			// Both lines go high, then bit 1 drops while bit 0 stays high, then both go low. Each
			// level is repeated so that it lasts several command times on the bus.
			MpsseSetAdBusLowBits(idleValue | 0x03, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x03, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x01, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x01, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x01, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x01, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x01, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x00, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x00, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x00, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x00, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x00, idleDirection | 0x03);
		}
		private void I2CSendStopCondition()
		{
			// The reverse of the start sequence: bit 1 rises while bit 0 is already high.
			int idleValue = portValue & 0xf8;
			int idleDirection = portDirection & 0xf8;

			MpsseSetAdBusLowBits(idleValue | 0x00, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x00, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x00, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x00, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x00, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x01, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x01, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x01, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x01, idleDirection | 0x03);
			MpsseSetAdBusLowBits(idleValue | 0x01, idleDirection | 0x03);
			// The last steps clear the direction of bits 0 and 1, so both lines are released as
			// inputs with their value bits set.
			MpsseSetAdBusLowBits(idleValue | 0x03, idleDirection | 0x00);
			MpsseSetAdBusLowBits(idleValue | 0x03, idleDirection | 0x00);
		}
		/// <summary>
		/// Every byte sent is followed by one acknowledge read, which returns exactly one byte to
		/// the host. The commands' ReadByteCount relies on this.
		/// </summary>
		private void I2CSendByte(int value)
		{
			MpsseWriteByteNeg(value);
			I2CReadAck();
		}
		private void I2CReadByte(bool sendAck)
		{
			int idleValue = transmitValue & 0xf8;
			int idleDirection = portDirection & 0xf8;

			// Clearing direction bit 1 hands the data line to the slave for the eight data bits.
			MpsseSetAdBusLowBits(idleValue | 0x00, idleDirection | 0x01);
			MpsseReadByte();
			I2CSendAck(sendAck);
		}
		private void I2CReadAck()
		{
			int idleValue = transmitValue & 0xf8;
			int idleDirection = portDirection & 0xf8;

			MpsseSetAdBusLowBits(idleValue | 0x00, idleDirection | 0x01);
			// A single-bit read whose reply byte carries the slave's acknowledge in bit 0.
			// Afterwards bit 1 is driven low again as an output.
			MpsseReadBitNeg();
			MpsseSetAdBusLowBits(idleValue | 0x00, idleDirection | 0x03);
		}
		private void I2CSendAck(bool sendAck)
		{
			int idleValue = transmitValue & 0xf8;
			int idleDirection = portDirection & 0xf8;

			MpsseSetAdBusLowBits(idleValue | 0x00, idleDirection | 0x03);
			// Writes 0 to acknowledge and ask for more data, or 1 (not-acknowledge) after the last
			// byte of a read.
			MpsseWriteBit(sendAck ? 0x00 : 0x01); // do write
			MpsseSetAdBusLowBits(idleValue | (sendAck ? 0x02 : 0x00), idleDirection | 0x03);
		}
		#region [ Command Preperation ]

		private void Flush()
		{
			// The whole queue is sent in one FT_Write, so commands queued by different helpers
			// reach the device together. It is emptied first, so a failed write leaves no stale
			// commands behind.
			byte[] cmd = commandBuffer.ToArray();
			commandBuffer.SetLength(0);
			WriteBytes(cmd);
		}
		private void WriteBytes(byte[] buffer)
		{
			FTD2XXNative.FT_STATUS ftStatus;
			int bytesWritten;

			ftStatus = FTD2XXNative.FT_Write(handle, buffer, buffer.Length, out bytesWritten);
			CheckStatus(ftStatus, "FT_Write");

			// A partial write counts as failure, just like a bad status.
			if (bytesWritten != buffer.Length)
			{
				throw new FtdiI2CException("Failed to write bytes.");
			}
		}
		private byte[] ReadBytes(int count)
		{
			byte[] buffer = new byte[count];

			FTD2XXNative.FT_STATUS ftStatus;
			int bytesRead;
			ftStatus = FTD2XXNative.FT_Read(handle, buffer, count, out bytesRead);
			CheckStatus(ftStatus, "FT_Read");

			// Fewer bytes than requested, for example when the read returns early, is an error.
			// Callers therefore must request exactly the number of bytes their commands produce.
			if (bytesRead != count)
			{
				throw new FtdiI2CException("Failed to read bytes.");
			}

			return buffer;
		}
		private void MpsseSetClockDivisor(int value)
		{
			commandBuffer.WriteByte(TCK_DIVISOR);
			// The divisor is sent low byte first. For example, 59 (100 kHz) is sent as 0x3B, 0x00.
			commandBuffer.WriteByte((byte)(value & 0xff));
			commandBuffer.WriteByte((byte)((value >> 8) & 0xff));
		}
		private void MpsseSetLoopbackMode(bool enable)
		{
			if (enable)
			{
				commandBuffer.WriteByte(LOOPBACK_START);
			}
			else
			{
				commandBuffer.WriteByte(LOOPBACK_END);
			}
		}
		private void MpsseSetAdBusLowBits(int value, int direction)
		{
			commandBuffer.WriteByte(SET_BITS_LOW);
			commandBuffer.WriteByte((byte)(value & 0xff));
			commandBuffer.WriteByte((byte)(direction & 0xff));
		}
		private void MpsseSetAdBusHighBits(int value, int direction)
		{
			commandBuffer.WriteByte(SET_BITS_HIGH);
			commandBuffer.WriteByte((byte)(value & 0xff));
			commandBuffer.WriteByte((byte)(direction & 0xff));
		}
		private void MpsseGetAdBusHighBits()
		{
			commandBuffer.WriteByte(GET_BITS_HIGH);
		}
		private void MpsseGetAdBusLowBits()
		{
			commandBuffer.WriteByte(GET_BITS_LOW);
		}
		private void MpsseSendImmediate()
		{
			commandBuffer.WriteByte(SEND_IMMEDIATE);
		}
		private void MpsseReadByte()
		{
			commandBuffer.WriteByte(MPSSE_DO_READ);
			// The length field holds the count minus one, so 0x0000 means one byte.
			commandBuffer.WriteByte(0x00);
			commandBuffer.WriteByte(0x00);
		}
		private void MpsseReadBitNeg()
		{
			commandBuffer.WriteByte(MPSSE_DO_READ | MPSSE_READ_NEG | MPSSE_BITMODE);
			// In bit mode a length of 0 means one bit.
			commandBuffer.WriteByte(0x00);
		}
		private void MpsseWriteByteNeg(int value)
		{
			commandBuffer.WriteByte(MPSSE_DO_WRITE | MPSSE_WRITE_NEG);
			commandBuffer.WriteByte(0x00);
			commandBuffer.WriteByte(0x00);
			commandBuffer.WriteByte((byte)value);
		}
		private void MpsseWriteBit(int value)
		{
			commandBuffer.WriteByte(MPSSE_DO_WRITE | MPSSE_LSB | MPSSE_BITMODE);
			commandBuffer.WriteByte(0x00);
			commandBuffer.WriteByte((byte)value);
		}
		/// <summary>
		/// Without a transaction, prepare, send, read and check all happen under one lock hold. A
		/// NAK is detected only after the whole sequence, including any stop condition, has gone
		/// out.
		/// </summary>
		private void ExecuteCommand(I2CCommand cmd, I2CTransaction transaction)
		{
			if (transaction == null)
			{
				lock (lockObj)
				{
					cmd.PrepareCommand();
					MpsseSendImmediate();
					Flush();
					byte[] buffer = ReadBytes(cmd.ReadByteCount);
					cmd.HandleCommand(buffer, 0);
				}
			}
			else
			{
				transaction.Enqueue(cmd);
			}
		}
		#endregion

		private static void CheckAddressAck(int address, byte[] buffer, int offset)
		{
			// Bit 0 of the first reply byte of a command is the address acknowledge. A set bit
			// means the slave did not acknowledge.
			if ((buffer[offset] & 0x01) != 0)
			{
				throw new FtdiI2CNakReceivedException("NAK received while transmitting slave address.");
			}
		}
		private static int CalculateClockDivisor(int clockFrequency)
		{
			if (clockFrequency < MinimumClockFrequency || clockFrequency > MaximumClockFrequency)
			{
				throw new ArgumentOutOfRangeException("clockFrequency", clockFrequency, "The clock frequency cannot be less than 91Hz or more than 6MHz.");
			}

			// Integer division. At 100 kHz this gives 12000000 / 200000 - 1 = 59. The divisor is
			// sent as 16 bits, so at 91 Hz 65933 is held to 0xffff, which reads back as 91 Hz.
			return Math.Min((MasterClock / (2 * clockFrequency)) - 1, 0xffff);
		}
		private static int CalculateClockFrequency(int clockDivisor)
		{
			// At divisor 59 this gives 12000000 / 120 = 100000.
			return MasterClock / ((1 + clockDivisor) * 2);
		}
		private static void CheckStatus(FTD2XXNative.FT_STATUS status, string method)
		{
			if (status != FTD2XXNative.FT_STATUS.FT_OK)
			{
				string message = string.Format("{0} returned {1}.", method, status);
				throw new FtdiI2CException(message);
			}
		}
		private static string GetStringRepresentation(byte[] buffer, int offset, int count)
		{
			StringBuilder sb = new StringBuilder();
			int i;
			for (i = offset; i < count - 1; i++)
			{
				sb.AppendFormat("{0:X2} ", buffer[i]);
			}
			sb.AppendFormat("{0:X2}", buffer[i]);

			return sb.ToString();
		}

		/// <summary>
		///   Gets a value indicating whether the instance has been disposed of.
		/// </summary>
		/// <value>
		///   <see langword="true"/> if the instance has been disposed of; otherwise, <see langword="false"/>.
		/// </value>
		public bool Disposed
		{
			get { return disposed; }
		}
		/// <summary>
		/// An explicit interface implementation, so callers must go through IDisposable, for
		/// example with a using block.
		/// </summary>
		void IDisposable.Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		private void Dispose(bool disposing)
		{ // Call native method to close file handle.
			// Runs only once. Both the Dispose call and the finalizer close the native handle.
			if (!disposed)
			{
				FTD2XXNative.FT_Close(handle);
				handle = IntPtr.Zero;
				// After this point, members that call CheckDisposed throw ObjectDisposedException
				// instead of using the released handle or buffer.
				commandBuffer = null;
				disposed = true;
			}
		}
		/// <summary>
		///   Releases all resources used by this <see cref="FtdiI2C"/>.
		/// </summary>
		~FtdiI2C()
		{
			Dispose(false);
		}

		private void CheckDisposed()
		{
			if (disposed)
			{
				throw new ObjectDisposedException(GetType().Name);
			}
		}
		#region [ I2CCommand Subclasses ]

		/// <summary>
		///   Builds and handles the Command Processor commands needed to 
		///   transmit a number of bytes on the I<sup>2</sup>C bus.
		/// </summary>
		private class I2CWriteCommand : I2CCommand
		{
			private int address;
			private byte[] buffer;
			private int offset;
			private int count;
			private bool sendStop;
			public I2CWriteCommand(FtdiI2C owner, int address, byte[] buffer, int offset, int count, bool sendStop)
				: base(owner)
			{
				this.address = address;
				this.buffer = buffer;
				this.offset = offset;
				this.count = count;
				this.sendStop = sendStop;
			}
			public override int ReadByteCount
			{
				// One acknowledge byte for the address plus one for each data byte.
				get { return count + 1; }
			}
			public override void PrepareCommand()
			{
				int j = count;
				int i = offset;
				Owner.I2CSendStartCondition();
				Owner.I2CSendAddress(address, false);
				// Sends count bytes starting at offset. With count 0 only the address is sent.
				while (j-- > 0)
				{
					Owner.I2CSendByte(buffer[i++]);
				}
				if (sendStop)
				{
					Owner.I2CSendStopCondition();
				}
			}
			public override void HandleCommand(byte[] mpsseReadBuffer, int mpsseReadBufferOffset)
			{
				CheckAddressAck(address, mpsseReadBuffer, mpsseReadBufferOffset);
				// The first data byte's acknowledge follows the address acknowledge. Messages
				// number data bytes from 1.
				for (int i = mpsseReadBufferOffset + 1; i <= mpsseReadBufferOffset + count; i++)
				{
					if ((mpsseReadBuffer[i] & 0x01) != 0)
					{
						string message = string.Format("NAK received while transmitting byte {0}.", i - mpsseReadBufferOffset);
						throw new FtdiI2CNakReceivedException(message);
					}
				}
			}
		}

		/// <summary>
		///   Builds and handles the Command Processor commands needed to 
		///   receive a number of bytes from the I<sup>2</sup>C bus.
		/// </summary>
		private class I2CReadCommand : I2CCommand
		{
			private int address;
			private byte[] buffer;
			private int offset;
			private int count;
			public I2CReadCommand(FtdiI2C owner, int address, byte[] buffer, int offset, int count)
				: base(owner)
			{
				this.address = address;
				this.buffer = buffer;
				this.offset = offset;
				this.count = count;
			}
			public override int ReadByteCount
			{
				// One address acknowledge byte plus count data bytes. Acknowledges sent by the
				// master return nothing.
				get { return count + 1; }
			}
			public override void PrepareCommand()
			{
				int i = count;
				Owner.I2CSendStartCondition();
				Owner.I2CSendAddress(address, true);
				// The first count - 1 bytes are acknowledged. The last one gets a not-acknowledge
				// so the slave releases the bus before the stop condition.
				while (i-- > 1)
				{
					Owner.I2CReadByte(true);
				}
				Owner.I2CReadByte(false);
				Owner.I2CSendStopCondition();
			}
			public override void HandleCommand(byte[] mpsseReadBuffer, int mpsseReadBufferOffset)
			{
				CheckAddressAck(address, mpsseReadBuffer, mpsseReadBufferOffset);
				// Data starts one byte past the address acknowledge inside this command's slice of
				// the reply.
				Buffer.BlockCopy(mpsseReadBuffer, mpsseReadBufferOffset + 1, buffer, offset, count);
			}
		}

		/// <summary>
		///   Builds the command needed to sleep for the specified number of bytes.
		/// </summary>
		private class SleepCommand : I2CCommand
		{
			private int byteCount;
			public SleepCommand(FtdiI2C owner, int byteCount)
				: base(owner)
			{
				this.byteCount = byteCount;
			}
			public override int ReadByteCount
			{
				// Dummy writes return nothing, so they add no bytes to the shared read.
				get { return 0; }
			}
			public override void PrepareCommand()
			{
				int remainingBytes = byteCount;

				// One MPSSE write can carry at most 0x10000 bytes, since length 0xFFFF means
				// 0x10000. Larger waits are split; for example, 0x12345 is one full chunk plus
				// 0x2345.
				while (remainingBytes >= 0x10000)
				{
					Owner.commandBuffer.WriteByte(MPSSE_DO_WRITE | MPSSE_WRITE_NEG);
					Owner.commandBuffer.WriteByte(0xff);
					Owner.commandBuffer.WriteByte(0xff);
					// SetLength pads the stream with zero bytes as the dummy payload. The Seek
					// moves past them so the next command is appended after the padding.
					Owner.commandBuffer.SetLength(Owner.commandBuffer.Length + 0x10000);
					Owner.commandBuffer.Seek(0x10000, SeekOrigin.Current);
					remainingBytes -= 0x10000;
				}

				if (remainingBytes > 0)
				{
					Owner.commandBuffer.WriteByte(MPSSE_DO_WRITE | MPSSE_WRITE_NEG);
					// The length field holds the count minus one, low byte first. A remainder of
					// 0x2345 is sent as 0x44, 0x23.
					Owner.commandBuffer.WriteByte((byte)((remainingBytes - 1) & 0xff));
					Owner.commandBuffer.WriteByte((byte)(((remainingBytes - 1) >> 8) & 0xff));
					Owner.commandBuffer.SetLength(Owner.commandBuffer.Length + remainingBytes);
					Owner.commandBuffer.Seek(remainingBytes, SeekOrigin.Current);
				}
			}
			public override void HandleCommand(byte[] mpsseReadBuffer, int mpsseReadBufferOffset)
			{
			}
		}

		#endregion

		/// <summary>
		///   Represents a set of commands to execute as a unit.
		/// </summary>
		public class I2CTransaction
		{
			private System.Collections.IList items;
			private FtdiI2C owner;

			/// <summary>
			///   Initializes a new instance of the <see cref="I2CTransaction"/> class.
			/// </summary>
			/// <param name="owner">
			///   The <see cref="FtdiI2C"/> that is to own the transaction.
			/// </param>
			public I2CTransaction(FtdiI2C owner)
			{
				this.items = new System.Collections.ArrayList();
				this.owner = owner;
			}
			internal void Enqueue(I2CCommand cmd)
			{
				// Commands can be added from several threads. Nothing is sent until Execute.
				lock (items.SyncRoot)
				{
					items.Add(cmd);
				}
			}

			/// <summary>
			///   Commits the transaction.
			/// </summary>
			public void Execute()
			{
				owner.CheckDisposed();
				// All queued commands are prepared and sent in one write, then answered by one
				// read of the summed byte counts.
				lock (owner.lockObj)
				lock (items.SyncRoot)
				{
					int mpsseReadBytes = 0;
					int mpsseReadOffset = 0;
					foreach (I2CCommand cmd in items)
					{
						cmd.PrepareCommand();
						mpsseReadBytes += cmd.ReadByteCount;
					}
					owner.MpsseSendImmediate();
					owner.Flush();
					byte[] buffer = owner.ReadBytes(mpsseReadBytes);
					// Replies are split in queue order using each command's ReadByteCount. The
					// first NAK throws, and later commands are not checked. The list is not
					// cleared here, so a second Execute sends every command again.
					foreach (I2CCommand cmd in items)
					{
						cmd.HandleCommand(buffer, mpsseReadOffset);
						mpsseReadOffset += cmd.ReadByteCount;
					}
				}
			}
		}
	}
	/// <summary>
	/// ReadByteCount must equal the number of bytes the device returns for what PrepareCommand
	/// queued, because replies are located by summing these counts.
	/// </summary>
	internal abstract class I2CCommand
	{
		private FtdiI2C owner;
		public abstract int ReadByteCount { get; }
		public abstract void PrepareCommand();
		public abstract void HandleCommand(byte[] mpsseReadBuffer, int mpsseReadBufferOffset);
		protected I2CCommand(FtdiI2C owner)
		{
			this.owner = owner;
		}
		protected FtdiI2C Owner
		{
			get { return owner; }
		}
	}
}
