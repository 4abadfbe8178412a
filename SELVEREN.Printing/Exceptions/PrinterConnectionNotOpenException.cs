using System;

namespace SELVEREN.Printing.Exceptions
{
	/// <summary>
	/// Raised when the serial port throws InvalidOperationException on write, which is how a closed
	/// port reports the error.
	/// </summary>
	public class PrinterConnectionNotOpenException : JsPrinterException
	{
		/// <param name="message">Message that describes the error.</param>
		public PrinterConnectionNotOpenException(string message) : base(message)
		{
			ExceptionName = nameof(PrinterConnectionNotOpenException);
		}

		/// <param name="message">Message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current exception.</param>
		public PrinterConnectionNotOpenException(string message, Exception innerException) : base(message, innerException)
		{
			ExceptionName = nameof(PrinterConnectionNotOpenException);
		}
	}
}
