/*
 * Stands in for a real device in the firmware update flow, with no hardware involved. The
 * constructor reports the first supplied firmware's version as installed, and ExecuteUpdate only
 * steps a progress reporter.
 */
using System.Collections.Generic;
using com.galnoria.iqFirmwareUpdate.Shared.Bootloader;
using com.galnoria.iqFirmwareUpdate.Shared.Communication;
using com.galnoria.iqFirmwareUpdate.Shared.DataTypes;
using com.galnoria.iqFirmwareUpdate.Shared.Interfaces;
using System.Threading;

namespace com.galnoria.iqFirmwareUpdate.MasterEmulator
{

    public class EmulatorCommunicator : IDeviceCommunicator
    {
        public Iq2GadgetIdentity DeviceIdentity => Iq2GadgetIdentity.Emulator;
        
        public IQVersion SwVersion => new IQVersion(1, 0);

        public IQProductInfo ProductInfo { get; init; }

        public EmulatorCommunicator(List<FirmwareFile> firmwares)
        {
            ProductInfo = new IQProductInfo();
            ProductInfo.SerialNumber = "12345";
            // Indexing the first entry means an empty list throws here.
            ProductInfo.FirmwareVersion = firmwares[0].ApplicationVersion;
        }

        public void Dispose()
        {
           
        }

        public void ExecuteUpdate(IOperationProgress progress, FirmwareFile firmwareFile)
        {
            uint updProgMax = 20;
            // The total of 20 matches the 20 Next calls in the loop below.
            progress.Init("Update", updProgMax);

            // Twenty steps of 250 ms take about five seconds. The firmwareFile argument is not
            // read.
            for (uint i = 0; i < updProgMax; i++)
            {
                Thread.Sleep(250);
                progress.Next("");
            }
        }
    }
}
