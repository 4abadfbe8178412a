using System;

namespace SELVEREN.Printing.Exceptions
{
	/// <summary>
	/// Raised when the print job did not start within PrintStartedTime; the job is cancelled before
	/// it is thrown.
	/// </summary>
	public class PrinterFailedToRetrieveJobException : JsPrinterException
	{
		/// <param name="message">Message that describes the error.</param>
		public PrinterFailedToRetrieveJobException(string message) : base(message)
		{
			ExceptionName = nameof(PrinterFailedToRetrieveJobException);
		}

		/// <param name="message">Message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current exception.</param>
		public PrinterFailedToRetrieveJobException(string message, Exception innerException) : base(message, innerException)
		{
			ExceptionName = nameof(PrinterFailedToRetrieveJobException);
		}
	}
}
