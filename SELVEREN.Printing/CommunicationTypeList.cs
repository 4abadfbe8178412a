/*
 * Adapts the CommunicationType enum to the pick-list formatter. It lists the enum's member names
 * and converts between enum values, their integer codes and their names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using ELBELIA.Devices.DeviceProperties;

namespace SELVEREN.Printing
{
	public class CommunicationTypeList : PickListValueFormatter
	{
		public override IList<string> PickListValues => Enum.GetNames(typeof(CommunicationType)).ToList();

		public override int? GetValueAsInt(object value)
		{
			if (value is CommunicationType commType)
			{
				return (int)commType;
			}
			// Any value that is not a CommunicationType maps to 0, which is the same code as USB.
			return 0;
		}

		public override string GetValueAsString(object value, Units unit)
		{
			return value.ToString();
		}

		public override object GetValueFromInt(int value)
		{
			return (CommunicationType)Enum.ToObject(typeof(CommunicationType), value);
		}

		public override object GetValueFromString(string value)
		{
			var result = Enum.TryParse(value, out CommunicationType type);

			// An unknown name gives null. Enum.TryParse also accepts numeric text, so "1" parses
			// to Serial.
			return result ? type : null;
		}
	}
}
