using System;
using System.Runtime.Serialization;

namespace UsbRfKitLib.I2C
{
	/// <summary>
	///   The exception that is thrown when an error occurs while accessing an I<sup>2</sup>C device via FTD2XXNative.
	/// </summary>
	public class FtdiI2CException : System.ApplicationException
	{
		/// <summary>
		///   Initializes a new instance of the <see cref="FtdiI2CException"/> class.
		/// </summary>
		public FtdiI2CException()
		{
		}
		/// <summary>
		///   Initializes a new instance of the <see cref="FtdiI2CException"/> class with a specified error message.
		/// </summary>
		/// <param name="message">
		///   The message that describes the error.
		/// </param>
		public FtdiI2CException(string message)
			: base(message)
		{
		}
		/// <summary>
		///   Initializes a new instance of the <see cref="FtdiI2CException"/> class with serialized data.
		/// </summary>
		/// <param name="info">
		///   The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.
		/// </param>
		/// <param name="context">
		///   The <see cref="StreamingContext"/> that contains contextual information about the source or destination.
		/// </param>
		public FtdiI2CException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
		/// <summary>
		///   Initializes a new instance of the <see cref="FtdiI2CException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
		/// </summary>
		/// <param name="message">
		///   The error message that explains the reason for the exception.
		/// </param>
		/// <param name="innerException">
		///   The exception that is the cause of the current exception. If the <paramref name="innerException"/> parameter is not a null reference, the current exception is raised in a <see langword="catch" /> block that handles the inner exception.
		/// </param>
		public FtdiI2CException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}

	/// <summary>
	///   The exception that is thrown when an I<sup>2</sup>C slave device transmits a not-acknowledge signal during a transaction.
	/// </summary>
	public class FtdiI2CNakReceivedException : FtdiI2CException
	{
		/// <summary>
		///   Initializes a new instance of the <see cref="FtdiI2CNakReceivedException"/> class.
		/// </summary>
		public FtdiI2CNakReceivedException()
		{
		}

		/// <summary>
		///   Initializes a new instance of the <see cref="FtdiI2CNakReceivedException"/> class with a specified error message.
		/// </summary>
		/// <param name="message">
		///   The message that describes the error.
		/// </param>
		public FtdiI2CNakReceivedException(string message)
			: base(message)
		{
		}

		/// <summary>
		///   Initializes a new instance of the <see cref="FtdiI2CNakReceivedException"/> class with serialized data.
		/// </summary>
		/// <param name="info">
		///   The <see cref="SerializationInfo"/> that holds the serialized object data about the exception being thrown.
		/// </param>
		/// <param name="context">
		///   The <see cref="StreamingContext"/> that contains contextual information about the source or destination.
		/// </param>
		public FtdiI2CNakReceivedException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}

		/// <summary>
		///   Initializes a new instance of the <see cref="FtdiI2CNakReceivedException"/> class with a specified error message and a reference to the inner exception that is the cause of this exception.
		/// </summary>
		/// <param name="message">
		///   The error message that explains the reason for the exception.
		/// </param>
		/// <param name="innerException">
		///   The exception that is the cause of the current exception. If the <paramref name="innerException"/> parameter is not a null reference, the current exception is raised in a <see langword="catch" /> block that handles the inner exception.
		/// </param>
		public FtdiI2CNakReceivedException(string message, Exception innerException)
			: base(message, innerException)
		{
		}
	}
}
