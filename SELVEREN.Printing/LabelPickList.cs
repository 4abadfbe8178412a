/*
 * Offers the label names found by a LabelFileProvider as pick-list values. Names pass through
 * unchanged as strings, and an integer selects a name by its position in the current list. The
 * parameterless constructor creates no provider, so PickListValues is null until
 * UpdateLabelFolderPath supplies a folder.
 */
using System.Collections.Generic;
using ELBELIA.Devices.DeviceProperties;

namespace SELVEREN.Printing
{
	public class LabelPickList : PickListValueFormatter
	{
		private LabelFileProvider _labelFileProvider;

		public LabelPickList()
		{
			_labelFileProvider = null;
		}

		/// <param name="labelFolderPath">The folder where the provider enumerates for labels.</param>
		public LabelPickList(string labelFolderPath)
		{
			_labelFileProvider = new LabelFileProvider(labelFolderPath);
		}

		public override IList<string> PickListValues => _labelFileProvider?.ExistingLabels;

		public string GetLabelPath(string name)
		{
			if(_labelFileProvider != null) {
				return _labelFileProvider.GetLabelFilePath(name);
			}
			// Without a provider, the lookup gives an empty string rather than null.
			return string.Empty;
		}

		public override int? GetValueAsInt(object value)
		{
			// No index is computed for a name; every value reports 0.
			return 0;
		}

		public override string GetValueAsString(object value, Units unit)
		{
			return (string)value;
		}

		public override object GetValueFromInt(int value)
		{
			// With three labels, index 2 returns the third. Negative or too-large indexes give an
			// empty string.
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

		/// <param name="labelFolderPath">The folder where the provider enumerates for labels.</param>
		public void UpdateLabelFolderPath(string labelFolderPath)
		{
			// The old provider is disposed before being replaced, so its folder watcher stops
			// raising events.
			_labelFileProvider?.Dispose();
			_labelFileProvider = new LabelFileProvider(labelFolderPath);
		}
	}
}
