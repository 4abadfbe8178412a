// Replacement for the SharpZebra library (Com.SharpZebra.Printing), which is not served here: the
// one constructor and method that UsbLabelPrinter calls, sending raw ZPL through the system
// spooler (CUPS "lp -o raw").
using System.Diagnostics;
using System.IO;
using System.Text;

namespace Com.SharpZebra.Printing
{
	public class ZebraPrinter
	{
		private readonly string _printerName;

		public ZebraPrinter(string printerName)
		{
			_printerName = printerName;
		}

		/// <param name="zpl">Raw ZPL, handed to the printer's queue unchanged.</param>
		public void Print(string zpl)
		{
			var startInfo = new ProcessStartInfo("lp", "-s -o raw -d \"" + _printerName + "\"")
			{
				UseShellExecute = false,
				RedirectStandardInput = true,
			};

			using (var lp = Process.Start(startInfo))
			{
				var data = new UTF8Encoding(false).GetBytes(zpl);
				lp.StandardInput.BaseStream.Write(data, 0, data.Length);
				lp.StandardInput.Close();
				lp.WaitForExit();

				if (lp.ExitCode != 0)
				{
					throw new IOException("lp could not queue the label for printer " + _printerName + ".");
				}
			}
		}
	}
}
