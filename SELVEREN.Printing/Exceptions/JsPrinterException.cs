using System;

namespace SELVEREN.Printing.Exceptions
{
	/// <summary>
	/// Base exception for this library; catching this type catches every printer error here.
	/// </summary>
	public class JsPrinterException : Exception
	{
		/// <param name="message">Message that describes the error.</param>
		public JsPrinterException(string message) : base(message)
		{
			ExceptionName = "JSPrinterException";
		}

		/// <param name="message">
		///         Message that describes the error.
		///       </param>
		/// <param name="innerException">
		///         The exception that is the cause of the current exception.
		/// </param>
		public JsPrinterException(string message, Exception innerException) : base(message, innerException)
		{
			ExceptionName = "JSPrinterException";
		}

		/// <summary>
		/// Carries a type label that callers can read; the base sets "JSPrinterException", and each
		/// subclass replaces it with its own name.
		/// </summary>
		public string ExceptionName { get; set; }
	}
}
