/*
 * Runs a firmware update on a device reached through a shared Communicator and passes through its
 * version, identity and product info. ExecuteUpdate decides whether to force a bootloader update
 * and rejects devices below minimum versions. It then writes the main image over IQInterface with
 * one IQBoot instance, writes any monitor image through the same instance, and finally calls
 * Reconnect with 4000. Disposing this object also disposes the wrapped communicator.
 */
using System;
using com.galnoria.iqFirmwareUpdate.Shared.Bootloader;
using com.galnoria.iqFirmwareUpdate.Shared.Communication;
using com.galnoria.iqFirmwareUpdate.Shared.DataTypes;
using com.galnoria.iqFirmwareUpdate.Shared.Interfaces;

namespace com.galnoria.iqFirmwareUpdate.iqInterface
{
    public class iqInterfaceCommunicator : IDeviceCommunicator, IDisposable
    {

        private Communicator _communicator;

        public iqInterfaceCommunicator(Communicator communicator)
        {
            _communicator = communicator; 
        }

        public IQVersion SwVersion => _communicator.SwVersion;

        public Iq2GadgetIdentity DeviceIdentity => _communicator.DeviceIdentity;

        public IQProductInfo ProductInfo => _communicator.ProductInfo;


        public void ExecuteUpdate(IOperationProgress progress, FirmwareFile firmwareFile)
        {
            var forceBLUpdate = false;
            // Any bootloader version mismatch forces the update, whichever side is newer.
            if (!_communicator.BootloaderVersion.IsEqual(firmwareFile.BootloaderVersion))
            {
                forceBLUpdate = true;
            }

            // A null ProductInfo makes both comparisons null rather than false, so the update
            // proceeds unchecked.
            if ((_communicator.ProductInfo?.FirmwareVersion.IsEqualOrGreater(1, 1, 3, 1) == false) || (_communicator.ProductInfo?.HardwareVersion.IsEqualOrGreater(3, 0, 0, 0) == false))
            {
                throw new Exception("Firmware update is not supported for current HW: " + $"{_communicator.ProductInfo?.HardwareVersion}, FW: {_communicator.ProductInfo?.FirmwareVersion}" + "Minimum required versions HW: 30, FW 1.1.3.1");
            }

            // One IQBoot instance serves both images.
            IQBoot bootLoader = new IQBoot(_communicator.ProtocolCommunicator, _communicator.CurrentMode);
            bootLoader.updateFirmware(IQCommChannel.IQInterface, firmwareFile, forceBLUpdate, progress, _communicator.BootloaderVersion);

            if (firmwareFile.MonitorFirmwareFile != null)
            {
                // The monitor image goes over IQMonitor and never forces a bootloader update, even
                // when the main image did.
                forceBLUpdate = false;
                bootLoader.updateFirmware(IQCommChannel.IQMonitor, firmwareFile.MonitorFirmwareFile, forceBLUpdate, progress, _communicator.BootloaderVersion);
            }

            _communicator.Reconnect(4000);
        }

        #region IDispose

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Guards against disposing the communicator twice on repeated Dispose calls.
        /// </summary>
        bool disposed = false;

        protected virtual void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                // The finalizer passes false, so the communicator is disposed only on an explicit
                // Dispose.
                if (disposing)
                {
                    _communicator.Dispose();
                }
                disposed = true;
            }
        }

        ~iqInterfaceCommunicator()
        {
            Dispose(false);
        }

        #endregion
    }

}
