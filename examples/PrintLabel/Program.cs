using System;
using SELVEREN.Printing.Exceptions;
using SELVEREN.Printing.Printers;

namespace SELVEREN.Printing.Example
{
	/// <summary>
	/// Example: lists the installed printers, then prints a ZPL label file on a Zebra printer on a
	/// serial line after checking that the printer answers.
	/// </summary>
	public static class Program
	{
		public static int Main(string[] args)
		{
			if (args.Length < 3)
			{
				Console.Error.WriteLine("Usage: PrintLabel.exe LABEL_FILE SERIAL_PORT BAUD [COPIES]");
				return 2;
			}

			Console.WriteLine("Installed printers:");
			foreach (var name in new PrinterProvider().InstalledPrinters())
			{
				Console.WriteLine("  " + name);
			}

			var settings = new PrinterSettings { PrinterName = args[1] };
			settings.Communication.CommunicationType = CommunicationType.Serial;
			settings.Communication.SerialPortName = args[1];
			settings.Communication.SerialPortBaudRate = int.Parse(args[2]);
			var copies = args.Length > 3 ? int.Parse(args[3]) : 1;
			var printer = new SerialLabelPrinter(settings);

			try
			{
				var label = new ThermalLabel();
				label.LoadZplLabelFromFile(args[0]);

				printer.Open();
				// The host status request; any answer shows that the printer is there.
				Console.WriteLine(printer.ValidatePrinterConnection("~HS", string.Empty, out var response)
					? "Printer answered: " + response
					: "Printer did not answer.");

				printer.Print(label, copies);
				Console.WriteLine("Printed " + copies + " cop" + (copies == 1 ? "y" : "ies") + " on " + args[1] + ".");
				return 0;
			}
			catch (JsPrinterException e)
			{
				Console.WriteLine(e.ExceptionName + ": " + e.Message + (e.InnerException != null ? " (" + e.InnerException.Message + ")" : string.Empty));
				return 1;
			}
			finally
			{
				printer.Close();
			}
		}
	}
}
