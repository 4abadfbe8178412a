/*
 * Runs the printing library against devices and temporary folders: it checks printer discovery and
 * choice by name, serial output and open failure, connection checks, label loading and validation,
 * label pick lists that follow their folder, and pick-list conversions. Device paths come from
 * environment variables read through Device, which stops a test with a message naming the missing
 * variable. TempFolder gives each test a fresh directory and is also imported by the plug-in
 * tests. WaitFor polls for effects that arrive later, such as serial bytes landing in a record
 * file or a folder watcher updating a list. Parallel runs are switched off for the whole assembly,
 * because several tests open the same serial ports.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using SELVEREN.Printing;
using SELVEREN.Printing.Exceptions;
using SELVEREN.Printing.Printers;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SELVEREN.Printing.Tests
{
	/// <summary>
	/// The printing library's jobs. The printers are the device stand-ins the README's test command
	/// starts: CUPS queues and serial printers whose ports are named by the ZEBRA_* variables.
	/// </summary>
	public class LibraryTests
	{
		/// <summary>
		/// A minimal well-formed label of 25 characters, starting with ^XA and ending with ^XZ; its
		/// length also sizes the expected serial record.
		/// </summary>
		private const string Zpl = "^XA^FO20,20^FDHello^FS^XZ";

		private static string Device(string name)
		{
			// The null-coalescing throw turns an unset variable into a clear failure, so a null
			// path never reaches the printer code.
			return Environment.GetEnvironmentVariable(name) ?? throw new InvalidOperationException(name + " is not set: run the README's test command.");
		}

		internal static string TempFolder()
		{
			// The GUID in "N" form is 32 hex digits with no dashes, so each call gets a distinct
			// folder name.
			var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(folder);
			return folder;
		}

		private static void WaitFor(Func<bool> condition)
		{
			// At most 50 polls of 100 ms, about five seconds; on timeout it returns quietly and
			// the caller's next assertion reports the failure.
			for (var i = 0; i < 50 && !condition(); i++)
			{
				Thread.Sleep(100);
			}
		}

		private static SerialLabelPrinter OpenSerial(string port)
		{
			// Only the port and a 9600 baud rate are set; Open is called here, so a port that
			// cannot open throws from this helper.
			var settings = new PrinterSettings();
			settings.Communication.SerialPortName = port;
			settings.Communication.SerialPortBaudRate = 9600;
			var printer = new SerialLabelPrinter(settings);
			printer.Open();
			return printer;
		}

		[Fact]
		public void InstalledPrintersAreListedInOrdinalOrder()
		{
			var printers = new PrinterProvider().InstalledPrinters();

			// The three names must be among the installed printers, while the system may list
			// more.
			Assert.Subset(printers.ToHashSet(), new[] { "Office_Laser", "ZDesigner_LP_2844-Z", "Zebra_ZD420" }.ToHashSet());
			// The list must already be in ordinal order: "ZDesigner_LP_2844-Z" sorts before
			// "Zebra_ZD420" because 'D' (0x44) is below 'e' (0x65).
			Assert.Equal(printers.OrderBy(p => p, StringComparer.Ordinal), printers);
			Assert.Equal(printers, new PrinterPickList().PickListValues);
		}

		[Fact]
		public void GetPrinterChoosesByName()
		{
			var provider = new PrinterProvider();

			// A name can give a USB label printer, an exception when it is not installed, a serial
			// printer carrying a port name such as "COM7", or null, as for the installed
			// "Office_Laser" queue.
			Assert.IsType<UsbLabelPrinter>(provider.GetPrinter("Zebra_ZD420"));
			Assert.Equal(CommunicationType.USB, provider.GetPrinter("ZDesigner_LP_2844-Z").PrinterSettings.Communication.CommunicationType);
			Assert.Throws<PrinterNotInstalledException>(() => provider.GetPrinter("Zebra_Missing"));
			var serial = Assert.IsType<SerialLabelPrinter>(provider.GetPrinter("COM7"));
			Assert.Equal("COM7", serial.PrinterSettings.Communication.SerialPortName);
			Assert.Equal(CommunicationType.Serial, serial.PrinterSettings.Communication.CommunicationType);
			Assert.Null(provider.GetPrinter("Office_Laser"));
		}

		[Fact]
		public void SerialPrinterReceivesEachCopy()
		{
			var record = Device("ZEBRA_SILENT_RECORD");
			// The record file may already hold earlier output, so only text past its starting
			// length counts; a missing file counts as zero.
			var before = File.Exists(record) ? File.ReadAllText(record).Length : 0;
			var printer = OpenSerial(Device("ZEBRA_SILENT_PORT"));

			printer.Print(new ThermalLabel(Zpl), 3);
			printer.Close();

			// Three copies of 25 characters mean waiting for 75 new characters, then the tail must
			// equal the label repeated three times with nothing between.
			WaitFor(() => File.ReadAllText(record).Length >= before + 3 * Zpl.Length);
			Assert.Equal(string.Concat(Enumerable.Repeat(Zpl, 3)), File.ReadAllText(record).Substring(before));
		}

		[Fact]
		public void SerialPortThatCannotOpenFails()
		{
			// A path that is not a device makes Open throw the open-port exception, whose
			// ExceptionName is its type name.
			var exception = Assert.Throws<PrinterOpenPortFailedException>(() => OpenSerial("/tmp/no-such-serial-port"));

			Assert.Equal(nameof(PrinterOpenPortFailedException), exception.ExceptionName);
		}

		[Fact]
		public void ConnectionCheckIsTrueOnlyWhenThePrinterAnswers()
		{
			var answering = OpenSerial(Device("ZEBRA_SERIAL_PORT"));
			var silent = OpenSerial(Device("ZEBRA_SILENT_PORT"));
			try
			{
				// The answering port echoes the query, so the reply is "~HS"; the silent port
				// gives false and an empty reply, and a printer that was never opened gives false
				// instead of throwing.
				Assert.True(answering.ValidatePrinterConnection("~HS", "~HS", out var answer));
				Assert.Equal("~HS", answer);
				Assert.False(silent.ValidatePrinterConnection("~HS", "~HS", out var none));
				Assert.Equal(string.Empty, none);
				Assert.False(new SerialLabelPrinter(new PrinterSettings()).ValidatePrinterConnection("~HS", "~HS", out _));
			}
			finally
			{
				// Closing in finally frees both ports even when an assertion fails, since another
				// test opens the silent port too.
				answering.Close();
				silent.Close();
			}
		}

		[Fact]
		public void LabelLoadsFromTextAndFileAndIsValidated()
		{
			// Validation needs both the ^XA start and the ^XZ end; a label with no text fails as
			// well.
			Assert.True(new ThermalLabel(Zpl).ValidateIsZplFormatted());
			Assert.False(new ThermalLabel("^XA only").ValidateIsZplFormatted());
			Assert.False(new ThermalLabel().ValidateIsZplFormatted());

			var folder = TempFolder();
			var file = Path.Combine(folder, "label.prn");
			File.WriteAllText(file, Zpl);
			var label = new ThermalLabel();
			label.LoadZplLabelFromFile(file);
			Assert.Equal(Zpl, label.RawZpl);

			File.WriteAllText(file, "plain text");
			// Non-ZPL file text is refused with the format exception; a missing file is wrapped in
			// the general exception, which keeps the IO error as InnerException and reports
			// "JSPrinterException".
			Assert.Throws<InvalidLabelFormatException>(() => label.LoadZplLabelFromFile(file));
			var missing = Assert.Throws<JsPrinterException>(() => label.LoadZplLabelFromFile(Path.Combine(folder, "missing.prn")));
			Assert.Equal("JSPrinterException", missing.ExceptionName);
			Assert.NotNull(missing.InnerException);
		}

		[Fact]
		public void LabelPickListFollowsItsFolder()
		{
			// Values are file names without extension; the list follows files added or deleted in
			// its folder after a short wait, and a .txt file is not listed.
			var folder = TempFolder();
			File.WriteAllText(Path.Combine(folder, "Plot.prn"), Zpl);
			var pickList = new LabelPickList(folder);

			Assert.Equal(new[] { "Plot" }, pickList.PickListValues);
			Assert.Equal(Path.Combine(folder, "Plot.prn"), pickList.GetLabelPath("Plot"));
			Assert.Null(pickList.GetLabelPath("Other"));

			File.WriteAllText(Path.Combine(folder, "Bag.zpl"), Zpl);
			WaitFor(() => pickList.PickListValues.Count == 2);
			// Sorted before comparing so the check does not depend on the order after the watcher
			// update.
			Assert.Equal(new[] { "Bag", "Plot" }, pickList.PickListValues.OrderBy(n => n));

			File.Delete(Path.Combine(folder, "Plot.prn"));
			WaitFor(() => pickList.PickListValues.Count == 1);
			Assert.Equal(new[] { "Bag" }, pickList.PickListValues);

			File.WriteAllText(Path.Combine(folder, "Bag.txt"), Zpl);
			Assert.Equal(new[] { "Bag" }, new LabelPickList(folder).PickListValues);

			// Without a folder the list is null and lookups give an empty string, whereas an
			// unknown name in a folder-backed list gives null.
			var noFolder = new LabelPickList();
			Assert.Null(noFolder.PickListValues);
			Assert.Equal(string.Empty, noFolder.GetLabelPath("Bag"));
		}

		[Fact]
		public void PickListValuesConvert()
		{
			var types = new CommunicationTypeList();
			Assert.Equal(new[] { "USB", "Serial" }, types.PickListValues);
			// GetValueAsInt gives an enum member's position (Serial is 1) but 0 for the string
			// "Serial"; name lookup is case-sensitive, so "usb" gives null.
			Assert.Equal(1, types.GetValueAsInt(CommunicationType.Serial));
			Assert.Equal(0, types.GetValueAsInt("Serial"));
			Assert.Equal(CommunicationType.Serial, types.GetValueFromInt(1));
			Assert.Equal(CommunicationType.Serial, types.GetValueFromString("Serial"));
			Assert.Null(types.GetValueFromString("usb"));

			var folder = TempFolder();
			File.WriteAllText(Path.Combine(folder, "A.prn"), Zpl);
			File.WriteAllText(Path.Combine(folder, "B.prn"), Zpl);
			var labels = new LabelPickList(folder);
			Assert.Equal(labels.PickListValues[0], labels.GetValueFromInt(0));
			// An index past the end gives an empty string instead of throwing: with two labels,
			// index 2 is the first missing one, and for printers it is the count.
			Assert.Equal(string.Empty, labels.GetValueFromInt(2));
			Assert.Equal("B", labels.GetValueFromString("B"));

			var printers = new PrinterPickList();
			Assert.Equal(printers.PickListValues[0], printers.GetValueFromInt(0));
			Assert.Equal(string.Empty, printers.GetValueFromInt(printers.PickListValues.Count));
		}
	}
}
