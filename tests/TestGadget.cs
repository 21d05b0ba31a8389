using System.Diagnostics;
using System.IO;
using System.Threading;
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

        /// <summary>
        /// Starts socat with the serial port COM&lt;port&gt; as a link in the working directory,
        /// joined to the other address once the port is opened, and waits for the link. socat
        /// ends when the port is closed.
        /// </summary>
        public static Process SerialPort(int port, string otherAddress)
        {
            File.Delete("COM" + port);
            var socat = Process.Start(new ProcessStartInfo("socat", $"PTY,link=COM{port},raw,echo=0,wait-slave {otherAddress}"));
            for (int i = 0; i < 100 && !File.Exists("COM" + port); i++)
                Thread.Sleep(50);
            return socat;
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
