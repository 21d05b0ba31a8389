using com.galnoria.iqFirmwareUpdate.Shared.Bootloader;
using com.galnoria.iqFirmwareUpdate.Shared.DataTypes;
using com.galnoria.iqFirmwareUpdate.Shared.Interfaces;
using System;

namespace com.galnoria.iqFirmwareUpdate.Shared.Communication
{
    /// <summary>
    /// Interface to access device via some communication media
    /// </summary>
    public interface IDeviceCommunicator : IDisposable
    {
        /// <summary>
        /// Software version of the device
        /// </summary>
        IQVersion SwVersion
        {
            get;
        }

        /// <summary>
        /// Hardware device identity
        /// </summary>
        Iq2GadgetIdentity DeviceIdentity
        {
            // Iq2GadgetIdentity.NotIdentified (0) is the value documented for a device that could
            // not be identified, so callers should expect it before acting on a specific model.
            get;
        }

        /// <summary>
        /// Product info for this device
        /// </summary>
        IQProductInfo ProductInfo
        {
            get;
        }

        /// <summary>
        /// Executes firmware/software update (calls installation), can run several times if required
        /// </summary>
        /// <param name="progress">Operation progress monitor</param>
        /// <param name="firmwareFile">Firmware file to load</param>
        void ExecuteUpdate(IOperationProgress progress, FirmwareFile firmwareFile);
    }
}
