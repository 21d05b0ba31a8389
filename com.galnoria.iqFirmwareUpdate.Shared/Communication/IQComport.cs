using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using com.galnoria.iqFirmwareUpdate.Shared.Configuration;

namespace com.galnoria.iqFirmwareUpdate.Shared.Communication
{
	/// <summary>
	/// Serial transport for the framed protocol. A request goes out as [length][channel | 6-bit
	/// checksum][command][data...], and the reply uses the same layout.
	/// </summary>
	public class IQComport : ITransmitComm, IDisposable
	{
		#region Constructors
		public IQComport(SerialConfiguration serialConfig)
		{
			_serialConfig = serialConfig;
		}
		#endregion

		#region Private Variables
		private SerialPort _serialPort = null;
		private SerialConfiguration _serialConfig;
		private object SyncObj = new object();
		private bool disposed = false;
		#endregion

		#region Public Variables

		public const string AutoPort = "auto";
		public static readonly int[] ComBaudrates = { 115200 };

		public DataTypes.IQGadgetOperatingMode CurrentMode { get; private set; }

		#endregion

		#region Public Func
		/// <summary>
		/// "auto" is added before sorting, so its place in the list follows the sort order rather
		/// than staying first.
		/// </summary>
		public List<string> getComports()
		{
			List<String> portList = new List<String>(SerialPort.GetPortNames());
			portList.Insert(0, AutoPort);
			portList.Sort();
			return portList;
		}

		public bool openComport(string port)
		{
			lock (SyncObj)
			{
				_serialPort = new SerialPort(port, 115200, Parity.None, 8, StopBits.One);
				_serialPort.ReadTimeout = 1000; // msec
				_serialPort.WriteTimeout = 1000; // msec
				_serialPort.Open();
				_serialPort.DiscardInBuffer();
				_serialPort.DiscardOutBuffer();
				return true;
			}
		}

		public void closeComport()
		{
			lock (SyncObj)
			{
				if (_serialPort != null)
				{
					_serialPort.DiscardInBuffer();
					_serialPort.DiscardOutBuffer();
					_serialPort.Close();
					_serialPort = null;
				}
			}
		}

		/// <summary>
		/// SelectedPort 0 scans every port. Names are parsed from the fourth character, so each
		/// must look like "COM&lt;n&gt;". A port counts as found once the operating-mode read
		/// succeeds, and failures on each port are swallowed.
		/// </summary>
		public string Connect()
		{
			List<uint> ComportsToSearch;
			if (_serialConfig.SelectedPort == 0)
			{
				// Pick the available COM ports to connect
				ComportsToSearch = SerialPort.GetPortNames()
								.ToList().ConvertAll(delegate (String item)
								{ return uint.Parse(item.Substring(3)); });
			}
			else
			{
				// Pick the selected one
				ComportsToSearch = new List<uint>() { (uint)_serialConfig.SelectedPort };
			}

			foreach (var port in ComportsToSearch)
			{
				try
				{
					Connect(port);
					return $"COM{port}";
				}
				catch (Exception)
				{
				}
			}

			// Also reached when the system reports no ports at all.
			throw new IQCommException("Device has not been found");
		}

		/// <summary>
		/// Connect to IQ gadget via COM port.
		/// </summary>
		private void Connect(uint serialPort)
		{
			openComport($"COM{serialPort}");
			try
			{
				CurrentMode = ProtocolCommunicator.ReadOperatingMode(this);
			}
			catch (Exception)
			{
				closeComport();
				throw;
			}
		}

		/// <summary>
		/// Disconnect from IQ gadget.
		/// </summary>
		private void Disconnect()
		{
			// Monitor locks are reentrant, so closeComport taking SyncObj again does not deadlock.
			lock (SyncObj)
			{
				closeComport();
			}
		}

		/// <summary>
		/// Send command and receive the response.
		/// </summary>
		/// <param name="transmitData">Data to send</param>
		/// <returns>Received data</returns>
		public List<byte> SendRecv(IQCommChannel channel, List<byte> transmitData)
		{
			List<byte> returnData = new List<byte>();

			if (_serialPort == null)
				throw new NullReferenceException("Serial port is not initialized");

			lock (SyncObj)
			{
				// Drop stale bytes left in the input buffer
				if (_serialPort.BytesToRead != 0)
				{
					// Otherwise leftover bytes would be read as this reply's length byte.
					var staleData = new byte[_serialPort.BytesToRead];
					_serialPort.Read(staleData, 0, staleData.Length);
				}

				// Order matters: the channel goes in first, so the length byte counts channel,
				// command and data but not itself. A command with 2 data bytes gives
				// [4][ch][cmd][d0][d1], 5 bytes, which is what get6bitChecksum requires. Channel
				// values must stay in bits 6–7, because the checksum fills bits 0–5 and the reply
				// check compares bits 6–7 with the channel. The caller's list is changed in place.
				transmitData.Insert(0, (byte)channel);
				transmitData.Insert(0, Convert.ToByte(transmitData.Count));

				// Calculate packet checksum
				transmitData[1] = Convert.ToByte(transmitData[1] | get6bitChecksum(transmitData.ToArray()));

				// The reply must echo this command octet with bit 7 set.
				byte ICO = transmitData[2]; // IQI command octet
				_serialPort.Write(transmitData.ToArray(), 0, transmitData.Count);

				// ReadByte and Read throw TimeoutException once ReadTimeout passes (1000 ms unless
				// changed).
				var packetSize = _serialPort.ReadByte();
				if (packetSize < 0)
					throw new IQCommException("The end of the stream has been read");

				// Byte 0 holds the length, so the buffer has the frame layout that get6bitChecksum
				// checks.
				var pIn = new byte[1 + packetSize];
				pIn[0] = Convert.ToByte(packetSize);

				// Read can return fewer bytes than asked for. The +1 offset skips the length byte.
				var readCount = _serialPort.Read(pIn, 1, packetSize);
				while (readCount < packetSize)
				{
					readCount += _serialPort.Read(pIn, readCount + 1, packetSize - readCount);
				}

				// check checksum error
				if ((byte)(pIn[1] & 0x3F) != get6bitChecksum(pIn))
				{
					throw new IQCommException("response checksum error");
				}
				// Let's check for the negative reply
				if ((pIn[1] & 0xC0) == 0x00)
				{
					// Top bits 00 mark a negative reply. Its error code is bytes 3–4, high byte
					// first, so 0x12 0x34 gives 0x1234. This needs a reply length of at least 4.
					string description = string.Empty;
					var error = (UInt16)(((pIn[3] << 8) & 0xFF00) + pIn[4]);
					if (IQCommErrorCodes.description.ContainsKey(error))
						description += IQCommErrorCodes.description[error];
					throw new IQCommException(error, "IQ comm error 0x" + string.Format("{0:X04}", error) + " (" + description + ")");
				}
				// check the channel
				if ((pIn[1] & 0xC0) != (byte)channel)
				{
					throw new IQCommException("iq comm channel is not confirmed within response");
				}

				if (pIn[2] != (0x80 | ICO))
				{
					throw new IQCommException("IQI command confirmation is absent");
				}

				// filter useful data
				for (var i = 3; i <= pIn[0]; i++)
				{
					// The payload runs from index 3 to pIn[0] inclusive, so packetSize 5 yields 3
					// bytes.
					returnData.Add(pIn[i]);
				}
			}

			return returnData;
		}


		/// <summary>
		/// Change timeout for receiving answer for command IQComm.SendRecv
		/// </summary>
		/// <param name="NewTimeout">New timeout for receiving</param>
		public int ChangeReceiveTimeout(int newTimeout)
		{
			if (_serialPort == null)
			{
				throw new InvalidProgramException();
			}

			// Returns the previous value so the caller can restore it.
			var oldTimeout = _serialPort.ReadTimeout;
			_serialPort.ReadTimeout = newTimeout;
			return oldTimeout;
		}

		/// <summary>
		/// data must be a whole frame with data[0] == data.Length - 1. The start value, the channel
		/// bits of byte 1 and bytes 2 onward are XORed together, then folded into 6 bits.
		/// </summary>
		public static byte get6bitChecksum(byte[] data)
		{
			Byte b0, b1, c;
			Byte checksum = 0x52; // start value

			if (data.Length != (data[0] + 1))
				throw new ArgumentException("Wrong input data length");

			byte length = (byte)(data[0] - 1);
			// The low 6 bits are ignored, so the same call checks a reply that already carries its
			// checksum.
			checksum ^= (byte)(data[1] & 0xC0); // ignore length and preset send descriptor bits
			int i = 2;
			while (length > 0)
			{
				checksum ^= data[i];
				i++;
				length--;
			}

			b0 = (byte)(checksum ^ (checksum << 4));
			b0 = (byte)(b0 ^ (b0 >> 2));
			b1 = (byte)(checksum ^ (checksum >> 1));

			// Only bits 0–5 can be set (0x30|0x08|0x04|0x02|0x01 = 0x3F), so OR-ing the result
			// into byte 1 leaves the channel bits intact.
			c = (byte)((b0 & 0x30) |
					  ((b1 & 0x40) >> 3) |
					  ((b1 & 0x10) >> 2) |
					  ((b1 & 0x04) >> 1) |
					  ((b1 & 0x01)));

			return c;
		}
		#endregion

		#region Implementation of IDisposable

		~IQComport()
		{
			Dispose(false);
		}

		public void Dispose()
		{
			Dispose(true);
			// This object will be cleaned up by the Dispose method.
			// Therefore, you should call GC.SupressFinalize to
			// take this object off the finalization queue 
			// and prevent finalization code for this object
			// from executing a second time.
			GC.SuppressFinalize(this);
		}

		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				// Only an explicit Dispose closes the port. The finalizer path leaves it open.
				if (disposing)
				{
					// Dispose managed resources.
					Disconnect();
				}

				// Note disposing has been done.
				disposed = true;

			}
		}
		#endregion
	}
}
