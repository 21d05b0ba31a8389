/*
 * Opens a connection to a gadget over a serial port or Ethernet, as the configuration selects, and
 * wraps the transport in a ProtocolCommunicator. It then caches what the device reports about
 * itself: operating mode, firmware version, identity, product info and bootloader version. The
 * constructor and Reconnect run the same read sequence. The mode is read first because the
 * identity and bootloader reads use bootloader commands when the gadget is in Boot mode. Dispose
 * releases the protocol communicator, and the disposed flag stops it from doing so twice.
 */
using System;
using com.galnoria.iqFirmwareUpdate.Shared.Configuration;
using com.galnoria.iqFirmwareUpdate.Shared.DataTypes;
using System.Collections.Generic;
using System.Linq;

namespace com.galnoria.iqFirmwareUpdate.Shared.Communication
{
    public class Communicator : IDisposable
    {
        /// <summary>
        /// Set by Dispose(bool) so that any later call returns at once.
        /// </summary>
        private bool disposed = false;

        /// <summary>
        /// Kept so Reconnect can open a new connection with the same settings.
        /// </summary>
        protected GadgetConnectionConfiguration _configuration;
        #region Properties
        public ProtocolCommunicator ProtocolCommunicator { get; private set; }
        public IQVersion SwVersion { get; private set; }
        public Iq2GadgetIdentity DeviceIdentity { get; private set; }
        public IQGadgetOperatingMode CurrentMode { get; private set; }
        public IQProductInfo ProductInfo { get; private set; }
        public IQVersion BootloaderVersion { get; private set; }

        #endregion


        public Communicator(GadgetConnectionConfiguration configuration)
        {
            _configuration = configuration;
            // The connection is created before the try block, so a failure to connect throws with
            // nothing yet to dispose.
            ProtocolCommunicator = CreateCommunicator(configuration);
            try
            {
                // CurrentMode must be set before ReadIdentity and ReadBootloaderVersion, because
                // both branch on it.
                CurrentMode = ProtocolCommunicator.CurrentMode;
                // In Boot mode no firmware version is read, and SwVersion stays null.
                if (CurrentMode != IQGadgetOperatingMode.Boot)
                    SwVersion = new IQVersion(ProtocolCommunicator.ReadFirmwareVersion());
                else
                    SwVersion = null;
                DeviceIdentity = ReadIdentity();
                BootloaderVersion = ReadBootloaderVersion();
            }
            catch (Exception)
            {
                // The caller never receives this object when construction fails, so the
                // already-open protocol communicator is disposed here before the exception is
                // rethrown.
                ProtocolCommunicator.Dispose();
                throw;
            }
        }

        private static ProtocolCommunicator CreateCommunicator(GadgetConnectionConfiguration configuration)
        {

            // Only serial and Ethernet are handled; any other type throws NotImplementedException.
            switch (configuration.CommunicationType)
            {
                case CommunicationTypes.SerialPort:
                    var serial = new IQComport(configuration.SerialConfig);
                    return Connect(serial);

                case CommunicationTypes.EthernetPort:
                    var ether = new IQEthernet(configuration.EthernetConfig.IpAddress, configuration.EthernetConfig.IpPort);
                    return Connect(ether);

                default:
                    throw new NotImplementedException($"Unsupported connection type: {configuration.CommunicationType}");
            }
        }

        /// <summary>
        /// Disposes the current connection and waits delayMS milliseconds. It then opens a new
        /// connection from the stored configuration and rereads every cached value in the same
        /// order as the constructor.
        /// </summary>
        public void Reconnect(int delayMS)
        {
            ProtocolCommunicator.Dispose();
            System.Threading.Thread.Sleep(delayMS);
            ProtocolCommunicator = CreateCommunicator(_configuration);
            CurrentMode = ProtocolCommunicator.CurrentMode;
            if (CurrentMode != IQGadgetOperatingMode.Boot)
                SwVersion = new IQVersion(ProtocolCommunicator.ReadFirmwareVersion());
            else
                SwVersion = null;
            DeviceIdentity = ReadIdentity();
            BootloaderVersion = ReadBootloaderVersion();

        }


        /// <summary>
        /// The transport's Connect returns a description of the peer, which is written to the
        /// console before the transport is wrapped.
        /// </summary>
        private static ProtocolCommunicator Connect(ITransmitComm transmitComm)
        {
            string connectedTo = transmitComm.Connect();
            Console.WriteLine("iqInterface/iqLink connected to: " + connectedTo);

            return new ProtocolCommunicator(transmitComm);
        }

        /// <summary>
        /// In Boot mode, sends the bootloader-version command on the IQInterface channel with a
        /// single zero-byte payload and builds the version from the raw reply. Otherwise it
        /// delegates to ProtocolCommunicator.
        /// </summary>
        public IQVersion ReadBootloaderVersion()
        {
            IQVersion result;
            
            if (CurrentMode == IQGadgetOperatingMode.Boot)
                result = new IQVersion(ProtocolCommunicator.SendRecvCommand(
                                        IQCommChannel.IQInterface,
                                        (byte)IQCommandBoot.IQCOMM_BOOTLOADER_VERSION,
                                        new List<byte>(0) { 0x00 }));
            else
                result = ProtocolCommunicator.ReadBootloaderVersion();
            return result;
        }

        public Iq2GadgetIdentity ReadIdentity()
        {
            Iq2GadgetIdentity result;
            if (CurrentMode == IQGadgetOperatingMode.Boot)
            {
                var serialNumbersBytes =   ProtocolCommunicator.SendRecvCommand(
                    IQCommChannel.IQInterface,
                    (byte) IQCommandBoot.IQCOMM_BOOTLOADER_READ_SERIAL_NUMBER,
                    new List<byte> {0x00});

                ProductInfo = new IQProductInfo();
                // The first 8 reply bytes are reversed before conversion, so on a little-endian
                // host they read as big-endian. For example, 00 00 00 00 00 00 01 2C gives "300".
                ProductInfo.SerialNumber = BitConverter.ToUInt64(serialNumbersBytes.GetRange(0, 8).ToArray().Reverse().ToArray(), 0).ToString();

                // Only the first byte of the reply is taken as the gadget ID.
                var id = (IQGadgetID)ProtocolCommunicator.SendRecvCommand(
                            IQCommChannel.IQInterface,
                            (byte)IQCommandBoot.IQCOMM_BOOTLOADER_READ_DEVICE_ID,
                            new List<byte>(0) { 0x00 }).ElementAt(0);
                if (id == IQGadgetID.IQLink)
                    result = Iq2GadgetIdentity.iqLinkG05;
                else
                    throw new Exception($"unsupported gadget: {id}");
            } else
            {
                ProductInfo = readProductInfo();
                var id =  readID();
                switch (id)
                {
                    case IQGadgetID.IQInterface:
                        result = Iq2GadgetIdentity.iqInterfaceR0;
                        break;
                    case IQGadgetID.IQLink:
                        // FirmwareVersion here comes from readProductInfo, which fills it by a
                        // separate firmware-version read.
                        if (ProductInfo.FirmwareVersion.IsEqualOrGreater(2, 0, 0, 0))
                            result = Iq2GadgetIdentity.iqLinkG05;
                        else
                            result = Iq2GadgetIdentity.iqLinkG02;
                        break;
                    default:
                        throw new Exception($"unsupported gadget: {id}");
                }
            }

            return result;
        }

        /// <summary>
        /// Reads the first byte of the gadget-ID parameter. An IQCommException with code 0x1501 is
        /// taken to mean an IQInterface gadget; any other error propagates.
        /// </summary>
        private IQGadgetID readID()
        {
            IQGadgetID result = IQGadgetID.ReservedID;
            try
            {
                result = (IQGadgetID)ProtocolCommunicator.readIQCommPar(IQPar.IQParGadgetID).ElementAt(0);
            } catch (IQCommException e)
            {
                if (e.ErrCode == 0x1501)
                    result = IQGadgetID.IQInterface;
                else
                    throw;
            }

            return result;
        }

        private IQProductInfo readProductInfo()
        {
                // The parsed parameter bytes do not carry the firmware version, so it is filled
                // from a separate read.
                return new IQProductInfo(ProtocolCommunicator.readIQCommPar(IQPar.IQParProductInfo)) { FirmwareVersion = new IQVersion(ProtocolCommunicator.ReadFirmwareVersion()) };
        }


        /// <summary>
        /// IDisposable implementation
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
            // Stops the finalizer from running Dispose(false) after an explicit dispose.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Only an explicit Dispose (disposing true) disposes ProtocolCommunicator. From the
        /// finalizer the object is just marked disposed, leaving other managed objects alone.
        /// </summary>
        protected virtual  void Dispose(bool disposing)
        {
            if (disposed) return;
        
            if (disposing)
                ProtocolCommunicator.Dispose();
            disposed = true;
        }



        /// <summary>
        /// Destructor.
        /// </summary>
        ~Communicator()
        {
            Dispose(false);
        }
    }
}
