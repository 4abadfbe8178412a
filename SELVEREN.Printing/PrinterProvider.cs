/*
 * Lists the installed printers in ordinal order and builds a printer object from a name, choosing
 * USB or serial by substrings in that name. Names containing ZDesigner or Zebra must be installed
 * and get a UsbLabelPrinter. Names containing COM or Serial get a SerialLabelPrinter whose port
 * name is the printer name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Printing;
using SELVEREN.Printing.Exceptions;
using SELVEREN.Printing.Printers;

namespace SELVEREN.Printing
{
	public interface IPrinterProvider
	{
		IThermalPrinter GetPrinter(string printerName);
		IList<string> InstalledPrinters();
	}

	public class PrinterProvider : IPrinterProvider
	{
		public IList<string> InstalledPrinters()
		{
			return ToSortedStringList(System.Drawing.Printing.PrinterSettings.InstalledPrinters);
		}

		public IThermalPrinter GetPrinter(string printerName)
		{
			var settings = new PrinterSettings
			{
				PrinterName = printerName,
			};

			return GetPrinter(settings);
		}

		public IThermalPrinter GetPrinter(SELVEREN.Printing.PrinterSettings settings)
		{
			IThermalPrinter returnPrinter = null;

			if (settings.PrinterName.Contains("ZDesigner") ||
				settings.PrinterName.Contains("Zebra"))
			{
				if (!IsInstalled(settings.PrinterName))
				{
					throw new PrinterNotInstalledException("Printer " + settings.PrinterName + " not found.");
				}

				// The detected type is written into the caller's settings object, which the
				// returned printer also keeps.
				settings.Communication.CommunicationType = CommunicationType.USB;

				returnPrinter = new UsbLabelPrinter(settings);
			}

			// This check runs after the USB one, so a name matching both, such as "Zebra COM3",
			// ends up as a serial printer. A name matching neither returns null.
			if (settings.PrinterName.Contains("COM") ||
				settings.PrinterName.Contains("Serial"))
			{
				settings.Communication.CommunicationType = CommunicationType.Serial;
				settings.Communication.SerialPortName = settings.PrinterName;

				returnPrinter = new SerialLabelPrinter(settings);
			}

			return returnPrinter;
		}

		private bool IsInstalled(string printerName)
		{
			return InstalledPrinters().Contains(printerName);
		}

		private IList<string> ToSortedStringList(IEnumerable printers)
		{
			var result = printers.Cast<string>().ToList();

			// Ordinal sorting is case-sensitive, so "Zebra" sorts before "printer".
			result.Sort(StringComparer.Ordinal);

			return result;
		}
	}
}
