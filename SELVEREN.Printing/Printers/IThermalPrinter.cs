/*
 * Common contract for label printers: settings, plus printing one label or several copies.
 */
namespace SELVEREN.Printing.Printers
{
	public interface IThermalPrinter
	{
		PrinterSettings PrinterSettings { get; set; }

		void Print(ThermalLabel label);
		void Print(ThermalLabel label, int copies);
	}
}
