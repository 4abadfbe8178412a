using System;

namespace SELVEREN.Printing.Exceptions
{
	/// <summary>
	/// Raised when writing a null label to the serial port; the port's ArgumentNullException is
	/// kept as the inner exception.
	/// </summary>
	public class PrinterCommunicationMessageNullException : JsPrinterException
	{
		/// <param name="message">Message that describes the error.</param>
		public PrinterCommunicationMessageNullException(string message) : base(message)
		{
			ExceptionName = nameof(PrinterCommunicationMessageNullException);
		}

		/// <param name="message">Message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current exception.</param>
		public PrinterCommunicationMessageNullException(string message, Exception innerException) : base(message, innerException)
		{
			ExceptionName = nameof(PrinterCommunicationMessageNullException);
		}
	}
}
