using System;

namespace SELVEREN.Printing.Exceptions
{
	/// <summary>
	/// Raised when a serial write times out after the port's 500 ms write limit; the
	/// TimeoutException is kept as the inner exception.
	/// </summary>
	public class PrinterCommunicationTimeoutException : JsPrinterException
	{
		/// <param name="message">Message that describes the error.</param>
		public PrinterCommunicationTimeoutException(string message) : base(message)
		{
			ExceptionName = nameof(PrinterCommunicationTimeoutException);
		}

		/// <param name="message">Message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current exception.</param>
		public PrinterCommunicationTimeoutException(string message, Exception innerException) : base(message, innerException)
		{
			ExceptionName = nameof(PrinterCommunicationTimeoutException);
		}
	}
}
