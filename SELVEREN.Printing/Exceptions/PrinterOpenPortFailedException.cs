using System;

namespace SELVEREN.Printing.Exceptions
{
	/// <summary>
	/// Raised when SerialPort.Open fails; the original exception is kept as the inner exception.
	/// </summary>
	public class PrinterOpenPortFailedException : JsPrinterException
	{
		/// <param name="message">Message that describes the error.</param>
		public PrinterOpenPortFailedException(string message) : base(message)
		{
			ExceptionName = nameof(PrinterOpenPortFailedException);
		}

		/// <param name="message">Message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current exception.</param>
		public PrinterOpenPortFailedException(string message, Exception innerException) : base(message, innerException)
		{
			ExceptionName = nameof(PrinterOpenPortFailedException);
		}
	}
}
