/*
 * Carries framed commands to the gadget over TCP, as the serial transport does, through the shared
 * ITransmitComm interface. Connect opens the socket and probes the operating mode by calling back
 * into SendRecv through ProtocolCommunicator, so SendRecv must work before Connect returns. The
 * single TcpClient is created in the constructor and shared by every call until Dispose closes it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace com.galnoria.iqFirmwareUpdate.Shared.Communication
{
	public class IQEthernet : ITransmitComm, IDisposable
	{
		#region Constructors
		public IQEthernet(string ipAddress, int ipPort)
		{
			_ipAddress = ipAddress;
			_ipPort = ipPort;
			_tcpClient = new TcpClient();
			_tcpClient.ReceiveTimeout = 1000; // msec
			_tcpClient.SendTimeout = 1000; // msec

		}
		#endregion

		#region Private Variables
		private TcpClient _tcpClient;
		private string _ipAddress;
		private int _ipPort;
		private bool disposed = false;
		#endregion

		#region Public Variables
		public string ConnectionString => $"{_ipAddress}:{_ipPort}";

		public DataTypes.IQGadgetOperatingMode CurrentMode { get; private set; }
		#endregion

		#region Public Func

		/// <summary>
		/// Drains pending socket bytes until Available reports zero, so a later response is not
		/// mixed with leftovers.
		/// </summary>
		public void ClearBuffer()
		{
			while (_tcpClient != null && _tcpClient.Available > 0)
			{
				var staleData = new byte[_tcpClient.Available + 1];
				_tcpClient.GetStream().Read(staleData, 0, _tcpClient.Available);
			}
		}

		/// <summary>
		/// Builds the frame [length, channel|checksum, command, data...], where length counts the
		/// bytes after itself; e.g. command plus one data byte gives 3 and a 4-byte frame, matching
		/// get6bitChecksum's length check. The checksum is ORed into the low six bits of the
		/// channel byte.
		/// </summary>
		public List<byte> SendRecv(IQCommChannel channel, List<byte> transmitData)
		{
			transmitData.Insert(0, (byte)channel);
			transmitData.Insert(0, Convert.ToByte(transmitData.Count));
			transmitData[1] = Convert.ToByte(transmitData[1] | IQComport.get6bitChecksum(transmitData.ToArray()));
			byte ICO = transmitData[2];
			_tcpClient.GetStream().Write(transmitData.ToArray(), 0, transmitData.Count);

			var packetSize = _tcpClient.GetStream().ReadByte();
			if (packetSize < 0)
				throw new Exception("the end of the stream has been read");

			// A reply shorter than two bytes is treated as a lost packet: input is flushed for 5
			// ms, then TimeoutException tells the caller to move on.
			if (packetSize < 2)
			{
				var startTime = DateTime.Now;
				while ((DateTime.Now - startTime).TotalMilliseconds < 5)
				{
					ClearBuffer();
				}
				throw new TimeoutException("Continue with next packet");
			}
			var pIn = new byte[1 + packetSize];
			pIn[0] = Convert.ToByte(packetSize);

			var readCount = _tcpClient.GetStream().Read(pIn, 1, packetSize);
			while (readCount < packetSize)
			{
				// A zero-byte read means the peer closed the stream; without this check the loop
				// would never end.
				var read = _tcpClient.GetStream().Read(pIn, readCount + 1, packetSize - readCount);
				if (read == 0)
					throw new Exception("the end of the stream has been read");
				readCount += read;
			}

			// Drops the length, channel/checksum and command echo bytes, returning only the
			// payload.
			return pIn.ToList().GetRange(3, pIn.Length - 3);
		}

		public string Connect()
		{
			_tcpClient.Connect(new IPEndPoint(IPAddress.Parse(_ipAddress), _ipPort));
			try
			{
				CurrentMode = ProtocolCommunicator.ReadOperatingMode(this);
			}
			catch (Exception)
			{
				_tcpClient.Close();
				throw;
			}
			return ConnectionString;
		}

		/// <summary>
		/// Disconnect from IQ gadget.
		/// </summary>
		private void Disconnect()
		{
			if (_tcpClient.Connected)
				_tcpClient.Client.Shutdown(SocketShutdown.Both);
			_tcpClient.Close();
		}

		/// <summary>
		/// Returns the previous timeout so the caller can restore it afterwards.
		/// </summary>
		public int ChangeReceiveTimeout(int newTimeout)
		{
			var oldTimeout = _tcpClient.ReceiveTimeout;
			_tcpClient.ReceiveTimeout = newTimeout;
			return oldTimeout;
		}
		#endregion

		#region Implementation of IDisposable

		~IQEthernet()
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

		/// <summary>
		/// Only an explicit Dispose closes the socket; the finalizer path just sets the flag.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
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
