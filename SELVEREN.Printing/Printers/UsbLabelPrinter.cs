using System;
using System.Linq;
using System.Printing;
using System.Threading;
using SELVEREN.Printing.Exceptions;
using Com.SharpZebra.Printing;

namespace SELVEREN.Printing.Printers
{
	/// Requirements:
    /// Zebra printer driver is installed for the printer.  (i.e. Printer name = "ZDesigner LP 2844-Z")
    /// Printer mode is set to "RP" or "ZPL".  Sometimes a printer can connect in this mode called AGD (Advanced Graphics Driver or 'AGD')
    /// and will not recognize the ZPL commands.
    public class UsbLabelPrinter : IThermalPrinter
	{
		/// <summary>
		/// Sends ZPL through the SharpZebra printer, then checks the Windows job queue to detect a
		/// printer that is offline.
		/// </summary>
		private readonly ZebraPrinter _zebraPrinter = null;

		public UsbLabelPrinter(PrinterSettings settings)
		{
			PrinterSettings = settings ?? throw new ArgumentNullException(nameof(settings));

			_zebraPrinter = new ZebraPrinter(settings.PrinterName);
		}

		public PrinterSettings PrinterSettings
		{
			get;
			set;
		}

		public void Print(ThermalLabel label)
		{
			if (_zebraPrinter == null)
			{
				return;
			}

			// If printer queue is null, that means it could not find the device so skip the print
			var printQueue = GetLocalPrintQueue(PrinterSettings.PrinterName);

			if (printQueue == null)
			{
				throw new PrinterNotInstalledException("Unable to find printer queue for printer: " + PrinterSettings.PrinterName);
			}

			// Sending happens before the status check, so a failed job has already been queued
			// when the exception is thrown.
			_zebraPrinter.Print(label.RawZpl);

			if (PrinterSettings.ErrorOnPrinterOffline)
			{
				printQueue.Refresh();

				// Only the first job in the queue is checked, which can belong to another label or
				// another process.
				if (printQueue.NumberOfJobs >= 1)
				{
					var jobs = printQueue.GetPrintJobInfoCollection();

					var job = jobs.FirstOrDefault();

					if (job != null)
					{
						//wait for the printer to pick up print job
						Thread.Sleep(PrinterSettings.PrintStartedTime);

						job.Refresh();

						// Look for common failures.
						if ((job.JobStatus & PrintJobStatus.Error) == PrintJobStatus.Error ||
							((job.JobStatus & PrintJobStatus.Deleted) != PrintJobStatus.Deleted && (job.JobStatus & PrintJobStatus.Deleting) != PrintJobStatus.Deleting &&
							 (job.JobStatus & PrintJobStatus.Printing) != PrintJobStatus.Printing &&
							 (job.JobStatus & PrintJobStatus.Spooling) != PrintJobStatus.Spooling))
						{
							//Stop and clear print job
							job.Cancel();

							throw new PrinterFailedToRetrieveJobException("Printer failed to print. Check printer connection, Power and Fuse.");
						}
					}
				}
			}
		}

		/// <param name="label">The ZPL formatted label to print.</param>
		/// <param name="copies">The number of copies of the label you would like to print.</param>
		public void Print(ThermalLabel label, int copies)
		{
			for (var i = 0; i < copies; i++)
			{
				Print(label);
			}
		}

		private PrintQueue GetLocalPrintQueue(string printerName)
		{
			// LocalPrintServer and the queues it returns are disposable, and they are not disposed
			// here.
			var server = new LocalPrintServer();

			var queues = server.GetPrintQueues(new[] {EnumeratedPrintQueueTypes.Local, EnumeratedPrintQueueTypes.Connections});

			return queues.FirstOrDefault(printQueue => printQueue.Name.Contains(printerName));
		}
	}
}
