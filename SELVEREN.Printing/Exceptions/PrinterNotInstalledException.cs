using System;

namespace SELVEREN.Printing.Exceptions
{
	/// <summary>
	/// Raised when a printer name is not among the installed printers or has no matching print
	/// queue.
	/// </summary>
	public class PrinterNotInstalledException : JsPrinterException
	{
		/// <param name="message">Message that describes the error.</param>
		public PrinterNotInstalledException(string message) : base(message)
		{
			ExceptionName = nameof(PrinterNotInstalledException);
		}

		/// <param name="message">Message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current exception.</param>
		public PrinterNotInstalledException(string message, Exception innerException) : base(message, innerException)
		{
			ExceptionName = nameof(PrinterNotInstalledException);
		}
	}
}
