/*
 * Offers the machine's installed printer names as pick-list values, queried through
 * PrinterProvider on each read. Names pass through as strings, and an integer selects a name by
 * its position.
 */
using System.Collections.Generic;
using ELBELIA.Devices.DeviceProperties;

namespace SELVEREN.Printing
{
	public class PrinterPickList : PickListValueFormatter
	{
		private readonly PrinterProvider _printerProvider;

		public PrinterPickList()
		{
			_printerProvider = new PrinterProvider();
		}

		public override IList<string> PickListValues => _printerProvider.InstalledPrinters();

		public override int? GetValueAsInt(object value)
		{
			return 0;
		}

		public override string GetValueAsString(object value, Units unit)
		{
			return (string)value;
		}

		public override object GetValueFromInt(int value)
		{
			// Out-of-range indexes, including negative ones, return an empty string instead of
			// throwing.
			if (value >= 0 && PickListValues.Count > value)
			{
				return PickListValues[value];
			}

			return string.Empty;
		}

		public override object GetValueFromString(string value)
		{
			return value;
		}
	}
}
