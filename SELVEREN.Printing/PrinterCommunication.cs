/*
 * Holds a printer's connection choice, either USB or serial, along with the serial port settings.
 */
using System.IO.Ports;

namespace SELVEREN.Printing
{
	public enum CommunicationType
	{
		/// <summary>
		/// These numeric values are the integer codes that CommunicationTypeList reads and writes.
		/// </summary>
		USB = 0,
		Serial = 1,
	}

	public class PrinterCommunication
	{
		public CommunicationType CommunicationType
		{
			get;
			set;
		}

		public int SerialPortBaudRate
		{
			get;
			set;
		}

		public int SerialPortDataBits
		{
			get;
			set;
		}

		public int SerialPortFlowControl
		{
			get;
			set;
		}

		public string SerialPortName
		{
			get;
			set;
		}

		public Parity SerialPortPartiy
		{
			get;
			set;
		}

		public StopBits SerialPortStopBits
		{
			get;
			set;
		}
	}
}
