/*
 * Carries a printer's name, its connection settings and the USB print-check options. By default,
 * offline errors are enabled and the wait is 1000 ms.
 */
namespace SELVEREN.Printing
{
	public class PrinterSettings
	{
		private PrinterCommunication _printerCommunication;

		public PrinterSettings()
		{
			_printerCommunication = null;
			ErrorOnPrinterOffline = true;
			PrintStartedTime = 1000;
		}

		/// <summary>
		/// Created on first access, so Communication never returns null.
		/// </summary>
		public PrinterCommunication Communication => _printerCommunication ?? (_printerCommunication = new PrinterCommunication());

		public bool ErrorOnPrinterOffline
		{
			get;
			set;
		}

		public string PrinterName
		{
			get;
			set;
		}

		public int PrintStartedTime
		{
			get;
			set;
		}
	}
}
