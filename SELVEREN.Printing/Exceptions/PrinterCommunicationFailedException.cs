using System;

namespace SELVEREN.Printing.Exceptions
{
	/// <summary>
	/// Base for communication faults; both constructors set ExceptionName to this type's name.
	/// </summary>
	public class PrinterCommunicationFailedException : JsPrinterException
	{
		/// <param name="message">Message that describes the error.</param>
		public PrinterCommunicationFailedException(string message) : base(message)
		{
			ExceptionName = nameof(PrinterCommunicationFailedException);
		}

		/// <param name="message">Message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current exception.</param>
		public PrinterCommunicationFailedException(string message, Exception innerException) : base(message, innerException)
		{
			ExceptionName = nameof(PrinterCommunicationFailedException);
		}
	}
}
