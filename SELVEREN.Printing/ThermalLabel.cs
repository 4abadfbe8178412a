using System;
using System.IO;
using SELVEREN.Printing.Exceptions;

namespace SELVEREN.Printing
{
	public class ThermalLabel
	{
		public ThermalLabel()
		{
		}

		/// <param name="rawZpl">Raw ZPL to be printed.</param>
		public ThermalLabel(string rawZpl)
		{
			LoadZplLabel(rawZpl);
		}

		public string RawZpl
		{
			get;
			private set;
		}

		/// <param name="rawZpl">Raw ZPL to be loaded and printed.</param>
		public void LoadZplLabel(string rawZpl)
		{
			RawZpl = rawZpl;
		}

		/// <param name="fileName">File name to the a file containing a label.</param>
		public void LoadZplLabelFromFile(string fileName)
		{
			string zplData;

			try
			{
				zplData = File.ReadAllText(fileName);
			}
			catch(Exception e)
			{
				throw new JsPrinterException("Unable to read file.", e);
			}

			// An empty file clears any earlier RawZpl, so the check below rejects it.
			if (!string.IsNullOrEmpty(zplData))
			{
				RawZpl = zplData;
			}
			else
			{
				RawZpl = null;
			}

			if (!ValidateIsZplFormatted())
			{
				throw new InvalidLabelFormatException("Label is not a ZPL formatted label.");
			}
		}

		/// <returns>bool</returns>
		public bool ValidateIsZplFormatted()
		{
			if (String.IsNullOrEmpty(RawZpl))
			{
				return false;
			}

			if (RawZpl.Contains("^XA") && RawZpl.Contains("^XZ"))
			{
				return true;
			}

			return false;
		}
	}
}
