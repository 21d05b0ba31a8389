using System;
using System.Collections.Generic;
using com.galnoria.iqFirmwareUpdate.Shared.Helpers;
using System.Linq;
using com.galnoria.iqFirmwareUpdate.Shared.DataTypes;
using System.Diagnostics;

namespace com.galnoria.iqFirmwareUpdate.Shared.Communication
{
	/// <summary>
	/// Builds [command][data] bodies and hands them to a transport, which adds length, channel and
	/// checksum.
	/// </summary>
	public class ProtocolCommunicator : IDisposable
	{
		#region Constructors
		public ProtocolCommunicator(ITransmitComm transmitComm)
		{
			_transmitComm = transmitComm;
		}
		#endregion

		#region Private Variables
		private ITransmitComm _transmitComm;
		private bool disposed = false;
		#endregion

		#region Public Variables

		public IQGadgetOperatingMode CurrentMode => _transmitComm.CurrentMode;

		#endregion

		#region Public Func
		public List<byte> SendRecvCommand(IQCommChannel channel, IQCommand command, List<byte> transmitData)
		{
			return SendRecvCommand(channel, (byte)command, transmitData);
		}

		public List<byte> SendRecvCommand(IQCommChannel channel, byte command, List<byte> transmitData)
		{
			var transmitBytes = new List<byte>();

			// The transport adds the command and channel bytes, and the frame's one-byte length
			// counts the data plus those two.
			if (transmitData.Count > 253)
			{
				throw new IQCommException("send bytes number is too large");
			}

			transmitBytes.Add(command);
			transmitBytes.AddRange(transmitData);

			return _transmitComm.SendRecv(channel, transmitBytes);
		}

		/// <summary>
		/// Any failure of the IO-Link mode read, an empty reply included, falls back to the
		/// bootloader version query on the IQInterface channel. If that fails too, its exception
		/// propagates, and the serial Connect then skips the port.
		/// </summary>
		public static IQGadgetOperatingMode ReadOperatingMode(ITransmitComm transmitCom)
		{
			try
			{
				// Try to read iolink operation mode
				var txBytes = new List<byte>();
				txBytes.Add((byte)IQCommand.ReadIQPar);
				txBytes.Add((byte)IQPar.IQParIQIOperMode);
				var iolinkMode = transmitCom.SendRecv(IQCommChannel.IOLink, txBytes).ElementAt(0);
				// The first reply byte is cast straight to the mode enum.
				return (IQGadgetOperatingMode)iolinkMode;

			}
			catch (Exception)
			{
				// Otherwise read bootloader version and assume that we're in bootloader
				var bootBytes = new List<byte>();
				bootBytes.Add((byte)IQCommandBoot.IQCOMM_BOOTLOADER_VERSION);
				bootBytes.Add((byte)IQPar.IQParBootVersion);
				// The version object is discarded; only the completed exchange matters here.
				new IQVersion(transmitCom.SendRecv(IQCommChannel.IQInterface, bootBytes), 4);
				return IQGadgetOperatingMode.Boot;
			}
		}

		public static List<byte> ReadFirmwareVersion(ITransmitComm transmitCom)
		{
			var txBytes = new List<byte>();
			if (transmitCom.CurrentMode == IQGadgetOperatingMode.Boot)
			{
				throw new InvalidProgramException("Reading firmware version in bootloader mode unsupported");
			}
			txBytes.Add((byte)IQCommand.ReadIQPar);
			txBytes.Add((byte)IQPar.IQParApplVersion);
			var swVersion = transmitCom.SendRecv(IQCommChannel.IOLink, txBytes);
			return swVersion;
		}

		public List<byte> ReadFirmwareVersion()
		{
			return ProtocolCommunicator.ReadFirmwareVersion(_transmitComm);
		}


		/// <summary>
		/// Any failure is rethrown as IQCommException with code 0 and the parameter name. The
		/// original exception type is lost, but its message is kept.
		/// </summary>
		public void writeIQCommPar(IQPar number, List<byte> data)
		{
			var writeIQParData = new List<byte>();
			writeIQParData.Add((byte)number);
			writeIQParData.AddRange(data);

			try
			{
				SendRecvCommand(IQCommChannel.IOLink, IQCommand.WriteIQPar, writeIQParData);
			}
			catch (Exception err)
			{
				throw new IQCommException(0, number.ToString() + " can not be written, " + err.Message);
			}
		}

		public List<byte> readIQCommPar(IQPar number)
		{
			var readIQParData = new List<byte>();
			readIQParData.Add((byte)number);
			return SendRecvCommand(IQCommChannel.IOLink, IQCommand.ReadIQPar, readIQParData);
		}

		public void writeDirectMode(List<byte> data)
		{
			SendRecvCommand(IQCommChannel.IOLink, IQCommand.WriteDM, data);
		}

		public List<byte> readDirectMode()
		{
			return SendRecvCommand(IQCommChannel.IOLink, IQCommand.ReadDM, new List<byte>());
		}

		/// <summary>
		/// Goes out on the IQInterface channel, not the IO-Link channel that writeIQCommPar uses.
		/// </summary>
		public void WriteToolId(byte toolID)
		{
			var data = new List<byte> { (byte)IQPar.IQParSWToolID, toolID };
			SendRecvCommand(IQCommChannel.IQInterface, IQCommand.WriteIQPar, data);
		}

		// After leaving firmware this function returns version of the bootloader
		public IQVersion ReadBootloaderVersion()
		{
			// Reads over the IO-Link channel, whereas ReadOperatingMode queries the bootloader
			// version on IQInterface.
			var receivedBytes = readIQCommPar(IQPar.IQParBootVersion);
			IQVersion ver = new IQVersion(receivedBytes, 4);
			return ver;
		}

		/// <summary>
		/// Change timeout for receiving answer for command IQComm.SendRecv
		/// </summary>
		/// <param name="NewTimeout">New timeout for receiving</param>
		public int ChangeReceiveTimeout(int newTimeout)
		{
			return _transmitComm.ChangeReceiveTimeout(newTimeout);
		}



		#region IOLink part
		/// <summary>
		/// Get information about the state of IOLINK master
		/// </summary>
		/// <param name="PDIn">List, which contains process data input from connected
		///  device (received over IOLINK connection)</param>
		/// <remarks>IQTool expects that IOLINK master is connected to one device which is iqComDev</remarks>
		/// <returns>IO-Link master status</returns>
		public IQMstStatus getMstStatus(List<byte> pdIn)
		{
			// The first reply byte is the status, and the remaining bytes replace pdIn's contents.
			// Bits 0–2 are the state, 3 PDOut invalid, 4 PDIn invalid, 5 event, 6 object data
			// active, 7 new PDOut set. For example, 0x43 is state 3 with object data active. An
			// empty reply throws.
			IQMstStatus retval = new IQMstStatus();

			if (pdIn == null) { throw new IQCommException("process data input list is null"); }

			//send get status command
			byte status;

			var ioCommand = IQCommand.GetMstStatus;
			var transmitData = new List<byte>();

			var recvData = SendRecvCommand(IQCommChannel.IOLink, ioCommand, transmitData);

			status = recvData[0];
			recvData.RemoveAt(0);
			pdIn.Clear();
			pdIn.AddRange(recvData);
			//parse and return results
			retval.state = (IQMstState)(status & 0x7);
			retval.isPDOutInvalid = ((status & 0x8) == 0x8);
			retval.isPDInInvalid = ((status & 0x10) == 0x10);
			retval.isEvent = ((status & 0x20) == 0x20);
			retval.isODActive = ((status & 0x40) == 0x40);
			retval.isNewPDOutSet = ((status & 0x80) == 0x80);

			return retval;
		}

		/// <summary>
		/// Set process data to be sent to the connected device (PDOut)
		/// </summary>
		/// <param name="PDOut">List, which contains process data output for connected
		/// device (to be sent over IOLINK connection)</param>
		/// <remarks>IQTool expects that IOLINK master is connected to one device which is iqComDev</remarks>
		public void setPDOut(List<byte> pdOut)
		{
			//send command
			SendRecvCommand(IQCommChannel.IOLink, IQCommand.SetPDOut, pdOut);
		}

		/// <summary>
		/// Polls status with no pause until the requested state appears; Auto counts as reached at
		/// Operate. The time limit is checked only between polls, and each poll can itself wait out
		/// the receive timeout.
		/// </summary>
		public void setOperMode(IQMstMode mode, int timeoutSeconds)
		{
			var transmitBytes = new List<byte>();
			transmitBytes.Insert(0, (byte)mode);

			//send command
			SendRecvCommand(IQCommChannel.IOLink, IQCommand.SetOperMode, transmitBytes);

			var sw = new Stopwatch();
			sw.Start();
			while (sw.Elapsed.TotalSeconds < timeoutSeconds)
			{
				// read status
				var status = this.getMstStatus(new List<byte>());

				if (status.state == IQMstState.DI && mode == IQMstMode.DI) return;
				else if (status.state == IQMstState.DO && mode == IQMstMode.DO) return;
				else if (status.state == IQMstState.Inactive && mode == IQMstMode.Inactive) return;
				else if (status.state == IQMstState.Operate && (mode == IQMstMode.Operate || mode == IQMstMode.Auto)) return;
				else if (status.state == IQMstState.Preoperate && mode == IQMstMode.Preoperate) return;
			}

			sw.Stop();
			throw new Exception("Timeout. Cannot change mode");

		}

		public void setOperMode(IQMstMode mode)
		{
			setOperMode(mode, 5);
		}



		public void startODWrite(UInt16 index, byte subIndex, List<byte> data)
		{
			List<byte> transmitBytes = new List<byte>();
			// The index goes low byte first, so 0x1234 is sent as 0x34 0x12, followed by the
			// subindex.
			transmitBytes.Add((byte)(index & 0xFF));
			transmitBytes.Add((byte)(index >> 8 & 0xFF));
			transmitBytes.Add(subIndex);
			transmitBytes.AddRange(data);

			//send command
			SendRecvCommand(IQCommChannel.IOLink, IQCommand.ODWriteReq, transmitBytes);
		}

		public void getODWriteResponse()
		{
			var dataToTransmit = new List<byte>();

			List<byte> recvData = SendRecvCommand(IQCommChannel.IOLink, IQCommand.ODWriteRsp, dataToTransmit);

			ValidateIfErrRsp(recvData);
		}

		public void startODRead(UInt16 index, byte subIndex)
		{
			var transmitBytes = new List<byte>();
			transmitBytes.Insert(0, (byte)(index & 0xFF)); //L (first) octet of index to be requested
			transmitBytes.Insert(1, (byte)(index >> 8 & 0xFF)); //H octet (second) of index to be requested
			transmitBytes.Insert(2, subIndex); //subindex to be requested

			//send command
			SendRecvCommand(IQCommChannel.IOLink, IQCommand.ODReadReq, transmitBytes);
		}

		public List<byte> getODReadResponse()
		{
			//send command
			var dataToTransmit = new List<byte>();
			List<byte> recvData = SendRecvCommand(IQCommChannel.IOLink, IQCommand.ODReadRsp, dataToTransmit);
			// The first byte is a status. On success it is 0 and is removed, and the rest is
			// returned as data.
			ValidateIfErrRsp(recvData);
			recvData.RemoveAt(0);

			return recvData;
		}

		public IOLEvent readEvent()
		{
			var dataToTransmit = new List<byte>();
			var recvData = SendRecvCommand(IQCommChannel.IOLink, IQCommand.GetEvent, dataToTransmit);

			var Event = new IOLEvent();
			Event.parse(recvData);
			return Event;

		}

		/// <summary>
		/// A non-zero first byte starts a two-byte error code, high byte first, so an error reply
		/// needs at least 2 bytes. An empty list passes as success.
		/// </summary>
		void ValidateIfErrRsp(List<byte> recvData)
		{
			var description = String.Empty;
			if ((recvData.Count > 0) && (recvData[0] != 0))
			{
				var error = (UInt16)((recvData[0] << 8 & 0xFF00) + recvData[1]);
				if (IOLinkErrorCodes.description.ContainsKey(error))
					description += IOLinkErrorCodes.description[error];
				description = "IO-Link ISDU error 0x" + string.Format("{0:X04}", error) + " (" + description + ")";

				throw new Exception(description);
			}

		}

		/// <summary>
		/// Request, wait until the master stops reporting object data as active, then fetch the
		/// result.
		/// </summary>
		public List<byte> ReadOD(UInt16 index, byte subIndex)
		{
			startODRead(index, subIndex);

			WaitODRsp();

			return getODReadResponse();
		}

		public void WriteOD(UInt16 index, byte subIndex, List<byte> data)
		{
			startODWrite(index, subIndex, data);

			WaitODRsp();

			getODWriteResponse();
		}

		/// <summary>
		/// Polls for up to 5 s with no pause. The process data read along the way is dropped.
		/// </summary>
		void WaitODRsp()
		{
			var stateRes = new List<byte>();

			var sw = new Stopwatch();
			sw.Start();
			while (sw.Elapsed.TotalSeconds < 5)
			{
				var state = this.getMstStatus(stateRes);

				if (state.isODActive == false)
				{
					return;
				}
			}
			sw.Stop();
			throw new Exception("ISDU timeout");
		}





		#region IO-Link Device side (communication emulation)

		/// <summary>
		/// Get status information and PDOut of device
		/// </summary>
		/// <param name="PDOut">List, which contains process data output data of device</param>
		/// <exception><see cref="IQCommException"/></exception>
		/// <returns>Information about device status</returns>
		public IQDevStatus getDevStatus(List<byte> pdOut)
		{
			// Same status layout as the master side, except bit 6 marks a pending object data
			// request and bit 7 a new PDIn set.
			IQDevStatus retval = new IQDevStatus();

			if (pdOut == null) { throw new IQCommException("process data input list is null"); }

			//send get status command
			byte status;

			var transmitBytes = new List<byte>();

			var recvData = SendRecvCommand(IQCommChannel.IOLink, IQCommand.GetDevStatus, transmitBytes);
			status = recvData[0];
			recvData.RemoveAt(0);
			pdOut.Clear();
			pdOut.AddRange(recvData);
			//parse and return results
			retval.state = (IQDevState)(status & 0x7);
			retval.isPDOutInvalid = ((status & 0x8) == 0x8);
			retval.isPDInInvalid = ((status & 0x10) == 0x10);
			retval.isEvent = ((status & 0x20) == 0x20);
			retval.isODReq = ((status & 0x40) == 0x40);
			retval.isNewPDInSet = ((status & 0x80) == 0x80);

			return retval;
		}

		public void setPDIn(Boolean IsInvalid, List<byte> pdIn)
		{
			// pIn is copied, so the caller's list is unchanged. The first byte sent is the invalid
			// flag, 1 or 0.
			var transmitBytes = new List<byte>(pdIn);
			transmitBytes.Insert(0, IsInvalid ? (byte)0x1 : (byte)0x0);

			//send command
			SendRecvCommand(IQCommChannel.IOLink, IQCommand.SetPDIn, transmitBytes);
		}

		public IQODRequest getODRequest()
		{
			var transmitBytes = new List<byte>();

			var recvData = SendRecvCommand(IQCommChannel.IOLink, IQCommand.GetODReq, transmitBytes);

			// Layout is [type][index low][index high][subindex], then a two-byte error code for
			// WriteErr and ReadErr, then data. The index is low byte first, while the error code
			// is high byte first.
			var req = new IQODRequest();
			req.Type = (IQODReqType)recvData[0];
			req.Index = (UInt16)(recvData[2] * 0x100 + recvData[1]);
			req.SubIndex = recvData[3];
			recvData.RemoveRange(0, 4);
			if ((req.Type == IQODReqType.WriteErr) || (req.Type == IQODReqType.ReadErr))
			{
				req.Error = (UInt16)(recvData[0] * 0x100 + recvData[1]);
				recvData.RemoveRange(0, 2);
			}
			req.Data = recvData;

			return req;
		}

		public void sendEvent(IOLEvent Event)
		{
			var transmitBytes = Event.pack();
			SendRecvCommand(IQCommChannel.IOLink, IQCommand.SendEvent, transmitBytes);
		}

		/// <summary>
		/// Add ISDU to ISDU list
		/// </summary>
		/// <param name="isdu">List of bytes that contain ISDU</param>
		/// <example>isdu.Add(0x0C, 0x01, 0x55)</example>
		public void addISDU(List<byte> isdu)
		{
			// The ISDU bytes go out unchanged. Failures are rethrown with code 0 and the original
			// message.
			try
			{
				SendRecvCommand(IQCommChannel.IOLink, IQCommand.AddISDU, isdu);
			}
			catch (Exception err)
			{
				throw new IQCommException(0, "Can not add ISDU, " + err.Message);
			}
		}

		/// <summary>
		/// Get ISDU from specific address
		/// </summary>
		/// <param name="address">ISDU to be read</param> 
		/// <returns>
		/// List bytes that contains ISDU
		/// </returns>
		/// <example>result[0] - length << result[0] - (from len) is an ISDU</example>
		public List<byte> GetISDU(UInt16 address)
		{
			// The address goes low byte first.
			var input = new List<byte>();
			input.Add((byte)((address) & 0xFF));
			input.Add((byte)((address >> 8) & 0xFF));
			try
			{
				return SendRecvCommand(IQCommChannel.IOLink, IQCommand.GetISDU, input);
			}
			catch (Exception err)
			{
				throw new IQCommException(0, "Can not add ISDU, " + err.Message);
			}

		}

		public void SetISDUValue(UInt16 index, byte subindex, List<byte> value)
		{
			var cmd = new List<byte>();
			cmd.Add((byte)((index) & 0xFF));
			cmd.Add((byte)((index >> 8) & 0xFF));
			cmd.Add(subindex);
			cmd.AddRange(value);

			SendRecvCommand(IQCommChannel.IOLink, IQCommand.SetISDUVal, cmd);
		}
		public List<byte> GetISDUValue(UInt16 index, byte subindex)
		{
			var cmd = new List<byte>();
			cmd.Add((byte)((index) & 0xFF));
			cmd.Add((byte)((index >> 8) & 0xFF));
			cmd.Add(subindex);

			return SendRecvCommand(IQCommChannel.IOLink, IQCommand.GetISDUVal, cmd);
		}




		/// <summary>
		/// Remove all ISDUs from ISDU list
		/// </summary>
		public void removeAllISDU()
		{
			SendRecvCommand(IQCommChannel.IOLink, IQCommand.RemoveAllISDU, new List<byte>());
		}

		#endregion

		#endregion

		#endregion

		#region Implementation of IDisposable

		~ProtocolCommunicator()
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
		/// The transport is owned here and disposed with this object, so a transport shared with
		/// another owner is closed for both.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposed)
			{
				if (disposing)
				{
					// Dispose managed resources.
					_transmitComm.Dispose();
				}

				// Note disposing has been done.
				disposed = true;

			}
		}
		#endregion
	}
}
