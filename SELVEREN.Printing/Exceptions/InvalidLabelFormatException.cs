using System;

namespace SELVEREN.Printing.Exceptions
{
	/// <summary>
	/// Thrown when a loaded label lacks the ^XA and ^XZ markers.
	/// </summary>
	public class InvalidLabelFormatException : JsPrinterException
	{
		/// <param name="message">Message that describes the error.</param>
		public InvalidLabelFormatException(string message) : base(message)
		{
			// ExceptionName is set after the base constructor, replacing the base value with this
			// type's name.
			ExceptionName = nameof(InvalidLabelFormatException);
		}

		/// <param name="message">Message that describes the error.</param>
		/// <param name="innerException">The exception that is the cause of the current exception.</param>
		public InvalidLabelFormatException(string message, Exception innerException) : base(message, innerException)
		{
			ExceptionName = nameof(InvalidLabelFormatException);
		}
	}
}
