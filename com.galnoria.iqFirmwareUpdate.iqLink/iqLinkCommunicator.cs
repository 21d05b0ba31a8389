/*
 * Runs an IQ Link firmware update through a wrapped Communicator and disposes of that communicator
 * with this object. ExecuteUpdate sends meta information when the product firmware is 2.1.0 or
 * later. It then flashes the interface image and any monitor image through IQBoot, and reconnects.
 * In boot mode with bootloader 3.0.0 or later, it writes the application CRC, resets and
 * reconnects again. An exception reports failure if the device is still in boot mode at the end.
 */
using System;
using System.Linq;
using System.Reflection;
using com.galnoria.iqFirmwareUpdate.Shared.Bootloader;
using com.galnoria.iqFirmwareUpdate.Shared.Communication;
using com.galnoria.iqFirmwareUpdate.Shared.DataTypes;
using com.galnoria.iqFirmwareUpdate.Shared.Interfaces;
using com.galnoria.iqFirmwareUpdate.Shared.Utils;

namespace com.galnoria.iqFirmwareUpdate.iqLink
{
    public class iqLinkCommunicator : IDeviceCommunicator, IDisposable
    {
        /// <summary>
        /// Owned by this object: Dispose(true) disposes it, so callers should not dispose it
        /// separately.
        /// </summary>
        private Communicator _communicator;

        public IQVersion SwVersion => _communicator.SwVersion;

        public Iq2GadgetIdentity DeviceIdentity => _communicator.DeviceIdentity;

        public IQProductInfo ProductInfo => _communicator.ProductInfo;

        public iqLinkCommunicator(Communicator communicator)
        {
            _communicator = communicator;
        }

        public void ExecuteUpdate(IOperationProgress progress, FirmwareFile firmwareFile)
        {
            // update the monitor
            bool firstInBatch = false;
            // firstInBatch is true only when the device bootloader version differs from the one
            // carried by the firmware file, and only the interface update receives that value.
            if (!_communicator.BootloaderVersion.IsEqual(firmwareFile.BootloaderVersion))
            {
                firstInBatch = true;
            }

            // starting with IQ2-Link_V2.1.0 we send in addition the MetaInformation
            if(_communicator.ProductInfo?.FirmwareVersion.IsEqualOrGreater(2,1,0,0) == true)
            {
                var metaInfoProvider = new MetaInfoProvider(_communicator.ProtocolCommunicator);
                Assembly assembly = Assembly.GetExecutingAssembly();
                // First throws if no embedded resource name contains the key file name, which
                // aborts the update before anything is flashed.
                var keyFileName = assembly.GetManifestResourceNames().First(item => item.Contains("key_iqlink.txt"));
                var key = Utils.LoadBinaryFilesFromResource(assembly, keyFileName);
                metaInfoProvider.WriteMetaInfo(IQCommChannel.IQInterface, IQGadgetID.IQLink, DeviceIdentity, ProductInfo, _communicator.BootloaderVersion, _communicator.CurrentMode, key);
            }
            var iqBoot = new IQBoot(_communicator.ProtocolCommunicator, _communicator.CurrentMode);
            iqBoot.updateFirmware(IQCommChannel.IQInterface, firmwareFile, firstInBatch, progress, _communicator.BootloaderVersion);
            // update the appl
            if (firmwareFile.MonitorFirmwareFile != null)
            {
                firstInBatch = false;   // we keep it false no matte what
                iqBoot.updateFirmware(IQCommChannel.IQMonitor, firmwareFile.MonitorFirmwareFile, firstInBatch, progress, _communicator.BootloaderVersion);
            }

            // IQ2 has to go through a reset to change compatibility mode
            _communicator.Reconnect(4000);
            // Rebuilt after the reconnect so it uses the operating mode reported at that point
            // rather than the one read before flashing.
            iqBoot = new IQBoot(_communicator.ProtocolCommunicator, _communicator.CurrentMode);

            if (_communicator.CurrentMode == IQGadgetOperatingMode.Boot && _communicator.BootloaderVersion.IsEqualOrGreater(3, 0, 0, 0))
            {
                iqBoot.WriteApplCrc(IQCommChannel.IQInterface, firmwareFile);
                iqBoot.resetIQI(IQCommChannel.IQInterface);
                // IQ2 has to go through a reset to change compatibility mode
                _communicator.Reconnect(4000);
            }

            // Still being in boot mode after every reconnect means the application did not start.
            if (_communicator.CurrentMode == IQGadgetOperatingMode.Boot)
            {
                throw new Exception("Firmware update was not successfull. Please repeat.");
            }
        }

        #region IDisposable
        private bool disposed = false;

        public void Dispose()
        {
            Dispose(true);
            // Cleanup is done, so the finalizer is not needed.
            GC.SuppressFinalize(this);           
        }

        protected virtual void Dispose(bool disposing)
        {
            if (!disposed)
            {
                // Only the explicit Dispose path touches the communicator; the finalizer passes
                // false because a managed object may already be finalized.
                if (disposing)
                {
                    _communicator.Dispose();
                }
                disposed = true;
            }
        }

        ~iqLinkCommunicator()
        {
            Dispose(false);
        }
        #endregion
    }
}
