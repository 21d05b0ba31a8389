// Stand-in for the gadget (an iq-link or an iq-interface), which is a device and is not rebuilt
// here. It answers the framed protocol on 127.0.0.1 as plainly as the program's code needs: its
// parameters, its bootloader with two flash images, and an IO-Link master port wired back to its
// own device side.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using com.galnoria.iqFirmwareUpdate.Shared.Bootloader;
using com.galnoria.iqFirmwareUpdate.Shared.Communication;

namespace com.galnoria.iqFirmwareUpdate.Stubs
{
    public class DeviceStandIn : IDisposable
    {
        public const int ImageSize = 98304;
        public const ulong SerialNumber = 20261213;
        private const ushort RefusedErrCode = 0x1205;

        private readonly TcpListener _listener;
        private readonly object _sync = new object();
        private readonly byte[] _bootloaderVersion;
        private readonly Dictionary<IQCommChannel, byte[]> _pageBuffers = new Dictionary<IQCommChannel, byte[]>
        {
            { IQCommChannel.IQInterface, new byte[256] },
            { IQCommChannel.IQMonitor, new byte[256] },
        };
        private readonly Dictionary<IQPar, List<byte>> _parameters = new Dictionary<IQPar, List<byte>>();
        private readonly Dictionary<(ushort, byte), List<byte>> _values = new Dictionary<(ushort, byte), List<byte>>();
        private readonly Dictionary<ushort, List<byte>> _addedIsdus = new Dictionary<ushort, List<byte>>();
        private readonly Queue<List<byte>> _events = new Queue<List<byte>>();
        private volatile bool _stopped;
        private bool _applicationRuns;
        private byte _masterState;
        private List<byte> _pdIn = new List<byte>();
        private List<byte> _pdOut = new List<byte>();
        private List<byte> _directMode = new List<byte>();
        private List<byte> _odRequest = new List<byte>();
        private bool _odRequestWaits;
        private (ushort, byte) _odReadKey;

        /// <summary>
        /// Flash image behind the IQInterface channel; its application version is at offset 4.
        /// </summary>
        public byte[] InterfaceImage { get; } = Enumerable.Repeat((byte)0xFF, ImageSize).ToArray();

        /// <summary>
        /// Flash image behind the IQMonitor channel.
        /// </summary>
        public byte[] MonitorImage { get; } = Enumerable.Repeat((byte)0xFF, ImageSize).ToArray();

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Listens on 127.0.0.1:port (0 takes a free one) and serves one connection at a time.
        /// </summary>
        public DeviceStandIn(int port, bool iqLink, bool boot = false, byte[] applicationVersion = null)
        {
            _bootloaderVersion = iqLink ? new byte[] { 3, 0, 0, 0 } : new byte[] { 2, 0, 0, 0 };
            byte gadgetId = (byte)(iqLink ? 2 : 1);
            if (!boot)
            {
                Array.Copy(_bootloaderVersion, InterfaceImage, 4);
                Array.Copy(applicationVersion ?? (iqLink ? new byte[] { 2, 1, 0, 0 } : new byte[] { 1, 2, 0, 0 }), 0, InterfaceImage, 4, 4);
                FirmwareFile.BinMagicNumbers.CopyTo(InterfaceImage, iqLink ? 17 : 10);
            }
            _applicationRuns = HasApplication();

            var productInfo = new List<byte> { (byte)'3', (byte)(iqLink ? '4' : '0') };
            productInfo.AddRange(BitConverter.GetBytes(SerialNumber).Reverse());
            productInfo.AddRange(new byte[8]);
            productInfo.AddRange(new byte[] { 0x55, 0x00, (byte)'0', (byte)'0', 0x01, 0x00 });
            _parameters[IQPar.IQParIQIOperMode] = new List<byte> { 1 };
            _parameters[IQPar.IQParBootVersion] = _bootloaderVersion.ToList();
            _parameters[IQPar.IQParGadgetID] = new List<byte> { gadgetId };
            _parameters[IQPar.IQParProductInfo] = productInfo;

            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _stopped = true;
            _listener.Stop();
        }

        private bool HasApplication()
        {
            for (int i = 0; i < 64; i++)
            {
                if (InterfaceImage.Skip(i).Take(16).SequenceEqual(FirmwareFile.BinMagicNumbers))
                    return true;
            }
            return false;
        }

        private void Serve()
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = _listener.AcceptTcpClient();
                }
                catch (Exception) when (_stopped)
                {
                    return;
                }
                using (client)
                {
                    var stream = client.GetStream();
                    try
                    {
                        int length;
                        while ((length = stream.ReadByte()) > 0)
                        {
                            var frame = new byte[length + 1];
                            frame[0] = (byte)length;
                            stream.ReadExactly(frame, 1, length);
                            byte[] reply;
                            lock (_sync)
                            {
                                reply = Answer(frame);
                            }
                            stream.Write(reply, 0, reply.Length);
                        }
                    }
                    catch (IOException)
                    {
                    }
                }
            }
        }

        private byte[] Answer(byte[] frame)
        {
            var channel = (IQCommChannel)(frame[1] & 0xC0);
            byte command = frame[2];
            var data = frame.Skip(3).ToList();
            if ((frame[1] & 0x3F) != IQComport.get6bitChecksum(frame))
                return Refuse(command);
            try
            {
                List<byte> result = channel == IQCommChannel.IOLink ? IOLinkCommand((IQCommand)command, data) : BootCommand(channel, command, data);
                return result == null ? Refuse(command) : Frame((byte)channel, (byte)(command | 0x80), result);
            }
            catch (ArgumentException)
            {
                return Refuse(command);
            }
        }

        private static byte[] Refuse(byte command)
        {
            return Frame(0x00, command, new List<byte> { RefusedErrCode >> 8, RefusedErrCode & 0xFF });
        }

        private static byte[] Frame(byte channel, byte command, List<byte> data)
        {
            var frame = new List<byte> { (byte)(data.Count + 2), channel, command };
            frame.AddRange(data);
            var bytes = frame.ToArray();
            bytes[1] |= IQComport.get6bitChecksum(bytes);
            return bytes;
        }

        /// <summary>
        /// Requests on IQInterface and IQMonitor; null refuses.
        /// </summary>
        private List<byte> BootCommand(IQCommChannel channel, byte command, List<byte> data)
        {
            var none = new List<byte>();
            if (channel == IQCommChannel.IQInterface)
            {
                switch ((IQCommandBoot)command)
                {
                    case IQCommandBoot.IQCOMM_BOOTLOADER_VERSION:
                        return _bootloaderVersion.ToList();
                    case IQCommandBoot.IQCOMM_BOOTLOADER_READ_SERIAL_NUMBER:
                        return BitConverter.GetBytes(SerialNumber).Reverse().ToList();
                    case IQCommandBoot.IQCOMM_BOOTLOADER_READ_DEVICE_ID:
                        return _parameters[IQPar.IQParGadgetID];
                }
                if (command == (byte)IQCommand.WriteIQPar)
                    return none;
            }
            if (channel != IQCommChannel.IQInterface && channel != IQCommChannel.IQMonitor)
                return null;

            byte[] image = channel == IQCommChannel.IQInterface ? InterfaceImage : MonitorImage;
            byte[] buffer = _pageBuffers[channel];
            switch ((IQCommandBoot)command)
            {
                case IQCommandBoot.ENTER_BOOT:
                    _applicationRuns = false;
                    return none;
                case IQCommandBoot.INIT_SF_MODE:
                case IQCommandBoot.UNLOCK:
                case IQCommandBoot.VERIFY_FLASH:
                case IQCommandBoot.INVERT_BOOTFLAG:
                case IQCommandBoot.IQCOMM_WRITE_APPL_CRC:
                    return none;
                case IQCommandBoot.ERASE_FLASH:
                    Array.Fill(image, (byte)0xFF, data[0] * 1024, 1024);
                    return none;
                case IQCommandBoot.SEND_FLASH_BUFFER:
                    data.CopyTo(1, buffer, data[0] * 16, 16);
                    return none;
                case IQCommandBoot.WRITE_FLASH_BUFFER:
                    int address = BitConverter.ToInt32(data.ToArray(), 1);
                    ushort crc = 0;
                    foreach (byte value in buffer)
                        crc = FlashBlock.calcCRC16(crc, value);
                    if (crc != BitConverter.ToUInt16(data.ToArray(), 5))
                        return null;
                    buffer.CopyTo(image, address);
                    return none;
                case IQCommandBoot.RESET:
                    _applicationRuns = HasApplication();
                    return none;
            }
            return null;
        }

        /// <summary>
        /// Requests on the IOLink channel; null refuses. In the bootloader every one gets an
        /// empty reply.
        /// </summary>
        private List<byte> IOLinkCommand(IQCommand command, List<byte> data)
        {
            var none = new List<byte>();
            if (!_applicationRuns)
                return none;

            switch (command)
            {
                case IQCommand.ReadIQPar:
                    if ((IQPar)data[0] == IQPar.IQParApplVersion)
                        return InterfaceImage.Skip(4).Take(4).ToList();
                    return _parameters.TryGetValue((IQPar)data[0], out var parameter) ? parameter : null;
                case IQCommand.WriteIQPar:
                    _parameters[(IQPar)data[0]] = data.Skip(1).ToList();
                    return none;
                case IQCommand.SetOperMode:
                    _masterState = (byte)(data[0] == (byte)IQMstMode.Auto || data[0] == (byte)IQMstMode.Operate ? IQMstState.Operate : (IQMstState)data[0]);
                    return none;
                case IQCommand.GetMstStatus:
                    return new[] { (byte)(_masterState | (_events.Count > 0 ? 0x20 : 0)) }.Concat(_pdIn).ToList();
                case IQCommand.SetPDOut:
                    _pdOut = data;
                    return none;
                case IQCommand.GetDevStatus:
                    return new[] { (byte)((byte)IQDevState.Operate | (_odRequestWaits ? 0x40 : 0)) }.Concat(_pdOut).ToList();
                case IQCommand.SetPDIn:
                    _pdIn = data.Skip(1).ToList();
                    return none;
                case IQCommand.SetISDUVal:
                case IQCommand.AddISDU:
                    _values[Key(data)] = data.Skip(3).ToList();
                    if (command == IQCommand.AddISDU)
                        _addedIsdus[Key(data).Item1] = data;
                    return none;
                case IQCommand.GetISDUVal:
                    return _values.TryGetValue(Key(data), out var value) ? value : null;
                case IQCommand.GetISDU:
                    return _addedIsdus.TryGetValue(Key(data).Item1, out var isdu) ? new[] { (byte)isdu.Count }.Concat(isdu).ToList() : null;
                case IQCommand.RemoveAllISDU:
                    _values.Clear();
                    _addedIsdus.Clear();
                    return none;
                case IQCommand.ODWriteReq:
                    _values[Key(data)] = data.Skip(3).ToList();
                    RecordODRequest(IQODReqType.Write, data);
                    return none;
                case IQCommand.ODWriteRsp:
                    return new List<byte> { 0 };
                case IQCommand.ODReadReq:
                    _odReadKey = Key(data);
                    RecordODRequest(IQODReqType.Read, data);
                    return none;
                case IQCommand.ODReadRsp:
                    return _values.TryGetValue(_odReadKey, out var read) ? new[] { (byte)0 }.Concat(read).ToList() : new List<byte> { 0x80, 0x11 };
                case IQCommand.GetODReq:
                    _odRequestWaits = false;
                    return _odRequest;
                case IQCommand.SendEvent:
                    _events.Enqueue(data);
                    return none;
                case IQCommand.GetEvent:
                    return _events.Count > 0 ? _events.Dequeue() : new List<byte> { 0, 0, 0 };
                case IQCommand.WriteDM:
                    _directMode = data;
                    return none;
                case IQCommand.ReadDM:
                    return _directMode;
            }
            return null;
        }

        private static (ushort, byte) Key(List<byte> data)
        {
            return ((ushort)(data[0] | data[1] << 8), data.Count > 2 ? data[2] : (byte)0);
        }

        private void RecordODRequest(IQODReqType type, List<byte> data)
        {
            _odRequest = new[] { (byte)type }.Concat(data).ToList();
            _odRequestWaits = true;
        }
    }
}
