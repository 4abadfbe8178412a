/*
 * Sends a label's raw ZPL over a serial port built from the settings' port name and baud rate,
 * wrapping port errors in the printer exception types. Open must run first: Print does nothing
 * while no port exists, and it opens an existing port only if that port is closed. A pin-change
 * handler closes the port and raises UnexpectedDisconnect when every monitored signal drops. Close
 * disposes an open port and clears it, so the next Open builds a new one.
 */
using System;
using System.IO.Ports;
using SELVEREN.Printing.Exceptions;

namespace SELVEREN.Printing.Printers
{
	public class SerialLabelPrinter : IThermalPrinter
	{
		private SerialPort _serialPort;

		public SerialLabelPrinter(PrinterSettings settings)
		{
			PrinterSettings = settings ?? throw new ArgumentNullException(nameof(settings));
		}

		public PrinterSettings PrinterSettings
		{
			get;
			set;
		}

		public event EventHandler UnexpectedDisconnect;

		public void Print(ThermalLabel label)
		{
			if (_serialPort == null)
			{
				return;
			}

			if (!_serialPort.IsOpen)
			{
				Open();
			}

			try
			{
				// The catches translate SerialPort errors: a port that is not open, a write that
				// exceeds the 500 ms timeout, and a null RawZpl.
				_serialPort.Write(label.RawZpl);
			}
			catch (InvalidOperationException e)
			{
				throw new PrinterConnectionNotOpenException("Printer is not open to print.", e);
			}
			catch (TimeoutException e)
			{
				throw new PrinterCommunicationTimeoutException("Connection to printer timed out while trying to communicate.", e);
			}
			catch (ArgumentNullException e)
			{
				throw new PrinterCommunicationMessageNullException("Can not write null label to printer.", e);
			}
		}

		/// <param name="label">The ZPL formatted label to print.</param>
		/// <param name="copies">The number of copies of the label you would like to print.</param>
		public void Print(ThermalLabel label, int copies)
		{
			// Zero or negative copies print nothing. Each copy is a separate write.
			for (var i = 0; i < copies; i++)
			{
				Print(label);
			}
		}

		public void Close()
		{
			if (_serialPort != null && _serialPort.IsOpen)
			{
				// The handler is detached before disposal so the released port raises no further
				// pin events here.
				_serialPort.PinChanged -= _serialPort_PinChanged;
				_serialPort.Close();
				_serialPort.Dispose();

				_serialPort = null;
			}
		}

		public void Open()
		{
			// A port is created only when none exists and both a nonzero baud rate and a port name
			// are set. Otherwise no port is created, and Print keeps returning early.
			if (_serialPort == null && PrinterSettings.Communication.SerialPortBaudRate != 0 &&
			    !string.IsNullOrEmpty(PrinterSettings.Communication.SerialPortName))
			{
				_serialPort = new SerialPort(PrinterSettings.Communication.SerialPortName,
					   PrinterSettings.Communication.SerialPortBaudRate)
				{
					DtrEnable = true,
					ReadTimeout = 500,
					WriteTimeout = 500,
				};

				_serialPort.PinChanged += _serialPort_PinChanged;
			}

			// True only for an existing but closed port. This also reopens a port that the
			// disconnect handler closed.
			if (_serialPort is { IsOpen: false })
			{
				try
				{
					_serialPort.Open();
				}
				catch (Exception e)
				{
					throw new PrinterOpenPortFailedException("Unable to open serial port.", e);
				}
			}
		}

		/// <summary> Checks our printers status.  </summary>
		/// <param name="message ">-THe message to be sent to our printer.</param>
		/// <param name="expectedResponse ">-THe expected response from printer.</param>
		/// <param name="actualResponse ">-Out sting from printer's response.</param>
		public bool ValidatePrinterConnection(string message, string expectedResponse, out string actualResponse)
		{
			if (message == null)
			{
				throw new ArgumentNullException(nameof(message));
			}

			actualResponse = string.Empty;

			// Without an open port, the method returns false and leaves actualResponse empty.
			// WriteLine sits outside the try, so a write timeout propagates to the caller.
			if (_serialPort != null && _serialPort.IsOpen)
			{
				_serialPort.WriteLine(message);

				try
				{
					actualResponse = _serialPort.ReadLine();

					// This is a substring match: expecting "OK" accepts a reply such as "STATUS
					// OK".
					if (actualResponse.Contains(expectedResponse))
					{
						return true;
					}
				}
				catch (TimeoutException)
				{
					return false;
				}
			}

			return false;
		}

		protected virtual void OnUnexpectedDisconnect()
		{
			UnexpectedDisconnect?.Invoke(this, EventArgs.Empty);
		}

		private void _serialPort_PinChanged(object sender, SerialPinChangedEventArgs e)
		{
			switch (e.EventType)
			{
				case SerialPinChange.CtsChanged:
				case SerialPinChange.DsrChanged:
				case SerialPinChange.CDChanged:
                case SerialPinChange.Break:
				case SerialPinChange.Ring:
					ValidatePinStatus();
					break;
			}
		}

		private void ValidatePinStatus()
		{
			// The port is treated as disconnected only when break, carrier detect, CTS and DSR are
			// all inactive. Any single active signal keeps the port open.
			if (_serialPort.IsOpen && !_serialPort.BreakState &&
			    !_serialPort.CDHolding && !_serialPort.CtsHolding && !_serialPort.DsrHolding)
			{
				_serialPort.Close();
				OnUnexpectedDisconnect();
			}
		}
	}
}
