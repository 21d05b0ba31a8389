using com.galnoria.iqFirmwareUpdate.Shared.Configuration;
using com.galnoria.iqFirmwareUpdate.Shared.Interfaces;
using com.galnoria.iqFirmwareUpdate.Stubs;

namespace com.galnoria.iqFirmwareUpdate.Tests
{
    internal static class TestGadget
    {
        /// <summary>
        /// The program's configuration pointed at the stand-in over Ethernet.
        /// </summary>
        public static GadgetConnectionConfiguration Ethernet(DeviceStandIn standIn)
        {
            var configuration = new GadgetConnectionConfiguration { CommunicationType = CommunicationTypes.EthernetPort };
            configuration.EthernetConfig.IpAddress = "127.0.0.1";
            configuration.EthernetConfig.IpPort = standIn.Port;
            return configuration;
        }
    }

    /// <summary>
    /// Records what an update reports, in place of the progress window.
    /// </summary>
    internal class RecordingProgress : IOperationProgress
    {
        public string TaskName;
        public ulong Actions;
        public int InitCalls;
        public int NextCalls;

        public bool IsCanceled { get; set; }

        public void Init(string taskName) => Init(taskName, 0);

        public void Init(string taskName, ulong actionsQuantity)
        {
            TaskName = taskName;
            Actions = actionsQuantity;
            InitCalls++;
        }

        public void Report(int percentProcessed, string message = "")
        {
        }

        public void Next(string message = "") => NextCalls++;
    }
}
