/*
 * Checks that a Communicator connects to a DeviceStandIn, over loopback TCP or through socat
 * posing as a serial port, and that it reads the gadget's mode, versions, identity and product
 * info while connecting. Each test builds a GadgetConnectionConfiguration, lets the Communicator
 * constructor do the connecting, and disposes the Communicator so the socket or port is released.
 * The serial tests kill socat in a finally block, because disposing the Process object does not
 * end the process. Further tests cover a gadget refusal with its error code, a truncated reply,
 * the operating mode holding across connections, cloning of the configuration, and the
 * product-info byte record reading back what it wrote.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using com.galnoria.iqFirmwareUpdate.Shared.Communication;
using com.galnoria.iqFirmwareUpdate.Shared.Configuration;
using com.galnoria.iqFirmwareUpdate.Shared.DataTypes;
using com.galnoria.iqFirmwareUpdate.Stubs;
using Xunit;

namespace com.galnoria.iqFirmwareUpdate.Tests
{
    public class ConnectionTests
    {
        [Fact]
        public void ConnectsToAnIqLinkOverEthernetAndAgainAfterDispose()
        {
            // Port 0 is passed here, and TestGadget.Ethernet takes the port actually listened on
            // from standIn.Port.
            using var standIn = new DeviceStandIn(0, iqLink: true);
            var configuration = TestGadget.Ethernet(standIn);

            using (var communicator = new Communicator(configuration))
            {
                Assert.Equal(IQGadgetOperatingMode.IOLMaster, communicator.CurrentMode);
                Assert.Equal("2.1.0.0", communicator.SwVersion.ToString());
                Assert.Equal("3.0.0.0", communicator.BootloaderVersion.ToString());
                Assert.Equal(Iq2GadgetIdentity.iqLinkG05, communicator.DeviceIdentity);
                // ProductInfo gives the serial number as text here and as a number in
                // SerialNumberInt, which the bootloader test compares.
                Assert.Equal(DeviceStandIn.SerialNumber.ToString(), communicator.ProductInfo.SerialNumber);
                Assert.Equal("3.4", communicator.ProductInfo.HardwareVersion.ToString());
            }

            // A second Communicator on the same configuration, opened after the first is disposed,
            // checks that the gadget can still be reached.
            using (var again = new Communicator(configuration))
            {
                Assert.Equal(Iq2GadgetIdentity.iqLinkG05, again.DeviceIdentity);
            }
        }

        [Fact]
        public void ReadsAGadgetInItsBootloader()
        {
            using var standIn = new DeviceStandIn(0, iqLink: true, boot: true);
            using var communicator = new Communicator(TestGadget.Ethernet(standIn));

            // In boot mode no application version is read, so SwVersion stays null, but the
            // identity and the serial number are still read.
            Assert.Equal(IQGadgetOperatingMode.Boot, communicator.CurrentMode);
            Assert.Null(communicator.SwVersion);
            Assert.Equal(Iq2GadgetIdentity.iqLinkG05, communicator.DeviceIdentity);
            Assert.Equal(DeviceStandIn.SerialNumber, communicator.ProductInfo.SerialNumberInt);
        }

        [Fact]
        public void ConnectsToAnIqInterfaceOverTheSerialPortAndReportsARefusal()
        {
            using var standIn = new DeviceStandIn(0, iqLink: false);
            // Fixed port numbers give each serial test its own link name, COM57 here and COM58
            // below, in the working directory.
            const int port = 57;
            // socat joins the pseudo-terminal linked as COM57 to the DeviceStandIn's TCP port, so
            // the serial traffic reaches the same DeviceStandIn.
            using var socat = TestGadget.SerialPort(port, $"TCP:127.0.0.1:{standIn.Port}");
            try
            {
                var configuration = new GadgetConnectionConfiguration { CommunicationType = CommunicationTypes.SerialPort };
                configuration.SerialConfig.SelectedPort = port;

                using var communicator = new Communicator(configuration);
                Assert.Equal(Iq2GadgetIdentity.iqInterfaceR0, communicator.DeviceIdentity);
                Assert.Equal("1.2.0.0", communicator.SwVersion.ToString());
                Assert.Equal("2.0.0.0", communicator.BootloaderVersion.ToString());
                Assert.Equal("3.0", communicator.ProductInfo.HardwareVersion.ToString());

                // A 17-byte WRITE_FLASH_BUFFER payload: bytes 5 and 6 hold 0x12 and 0x34, and ten
                // zero bytes follow.
                var wrongCrc = new List<byte> { 0, 0, 0, 0, 0, 0x12, 0x34 };
                wrongCrc.AddRange(new byte[10]);
                var refusal = Assert.Throws<IQCommException>(() => communicator.ProtocolCommunicator.SendRecvCommand(IQCommChannel.IQInterface, (byte)IQCommandBoot.WRITE_FLASH_BUFFER, wrongCrc));
                // The exception carries the code the gadget returned, and its message includes the
                // text for that code from IQCommErrorCodes.description.
                Assert.Equal(0x1205, refusal.ErrCode);
                Assert.Contains(IQCommErrorCodes.description[0x1205], refusal.Message);

                // A 254-byte payload of zeros must also end in an IQCommException.
                Assert.Throws<IQCommException>(() => communicator.ProtocolCommunicator.SendRecvCommand(IQCommChannel.IQInterface, (byte)IQCommandBoot.WRITE_FLASH_BUFFER, new List<byte>(new byte[254])));

                // Two parallel loops of 200 reads each, run on one Communicator after the refusals
                // above, check that the connection is still usable and that concurrent requests
                // keep returning the bootloader version.
                Parallel.For(0, 2, _ =>
                {
                    for (int i = 0; i < 200; i++)
                        Assert.Equal("2.0.0.0", communicator.ReadBootloaderVersion().ToString());
                });
            }
            finally
            {
                // Killing socat here releases COM57 even when an assertion above has failed.
                socat.Kill();
            }
        }

        [Fact]
        public void APortWhereNoGadgetAnswersIsLeftFree()
        {
            const int port = 58;
            // EXEC:cat sends every byte written to the port straight back, so the Communicator
            // gets its own request back instead of a gadget reply.
            using var socat = TestGadget.SerialPort(port, "EXEC:cat");
            try
            {
                var configuration = new GadgetConnectionConfiguration { CommunicationType = CommunicationTypes.SerialPort };
                configuration.SerialConfig.SelectedPort = port;

                Assert.Throws<IQCommException>(() => new Communicator(configuration));
                // TestGadget.SerialPort notes that socat ends when the port is closed, so an exit
                // within 5 s shows that the failed Communicator released the port.
                Assert.True(socat.WaitForExit(5000));
            }
            finally
            {
                socat.Kill();
            }
        }

        [Fact]
        public void AReplyCutShortByTheGadgetFailsTheConnection()
        {
            // Port 0 makes the operating system pick a free port, which is read back from
            // LocalEndpoint.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Task.Run(() =>
            {
                using var client = listener.AcceptTcpClient();
                // The fake gadget reads the request, answers with only two bytes, and then
                // disposes the client, so the reply ends before it is complete.
                client.GetStream().Read(new byte[64]);
                client.GetStream().Write(new byte[] { 5, 0x40 });
            });
            var configuration = new GadgetConnectionConfiguration { CommunicationType = CommunicationTypes.EthernetPort };
            configuration.EthernetConfig.IpAddress = "127.0.0.1";
            configuration.EthernetConfig.IpPort = ((IPEndPoint)listener.LocalEndpoint).Port;

            // Connecting runs on a task so that a hang cannot block the test. Wait rethrows the
            // constructor's exception wrapped in an AggregateException. If the task were still
            // running after 5 s, Wait would return false and Assert.Throws would fail.
            var connecting = Task.Run(() => new Communicator(configuration));
            Assert.Throws<AggregateException>(() => connecting.Wait(5000));
            listener.Stop();
        }

        [Fact]
        public void WrittenOperatingModeHoldsOnTheNextConnection()
        {
            using var standIn = new DeviceStandIn(0, iqLink: true);
            var configuration = TestGadget.Ethernet(standIn);

            using (var communicator = new Communicator(configuration))
            {
                Assert.Equal(IQGadgetOperatingMode.IOLMaster, communicator.CurrentMode);
                // The operating mode is written as a gadget parameter, and the next Communicator
                // must read IOLMonitor back.
                communicator.ProtocolCommunicator.writeIQCommPar(IQPar.IQParIQIOperMode, new List<byte> { (byte)IQGadgetOperatingMode.IOLMonitor });
            }

            using var again = new Communicator(configuration);
            Assert.Equal(IQGadgetOperatingMode.IOLMonitor, again.CurrentMode);
        }

        [Fact]
        public void SettingsStartOnTheCommandLinePortAndEditACopy()
        {
            // PreferableSelectedPort is static and is read when the configuration is constructed,
            // so it is reset to 0 at once to keep 7 from leaking into other tests.
            SerialConfiguration.PreferableSelectedPort = 7;
            var configuration = new GadgetConnectionConfiguration();
            SerialConfiguration.PreferableSelectedPort = 0;
            Assert.Equal(7, configuration.SerialConfig.SelectedPort);

            // Clone must copy the nested serial, Ethernet and communication settings as well:
            // editing the copy leaves the original at 7, 0 and 0.
            var edited = (GadgetConnectionConfiguration)configuration.Clone();
            edited.SerialConfig.SelectedPort = 3;
            edited.EthernetConfig.IpPort = 5000;
            edited.CommunicationConfig.StatusUpdateMS = 10;

            Assert.Equal((7, 0, 0u), (configuration.SerialConfig.SelectedPort, configuration.EthernetConfig.IpPort, configuration.CommunicationConfig.StatusUpdateMS));
        }

        [Fact]
        public void ProductInfoRecordReadsBackWhatItWrote()
        {
            // The record starts with the ASCII hardware version '3', '4', read back as "3.4".
            // Bytes 7 to 9 hold the serial number high byte first, so 01 02 03 gives 0x010203.
            // Eight zero bytes follow, then the flag bytes 0x51 and 0x02 behind the features
            // asserted below, and the variant "A7".
            var record = new List<byte> { (byte)'3', (byte)'4', 0, 0, 0, 0, 0, 0x01, 0x02, 0x03 };
            record.AddRange(new byte[8]);
            record.AddRange(new byte[] { 0x51, 0x02, (byte)'A', (byte)'7', 0x01, 0x00 });
            var info = new IQProductInfo(record);

            // Parsing the output of ToBytes a second time checks that writing and reading agree
            // field by field.
            var copy = new IQProductInfo(info.ToBytes());

            Assert.Equal(0x010203UL, copy.SerialNumberInt);
            Assert.True(copy.HasRS232 && copy.IsIOLMaster && copy.IsIOLMonitor && copy.IsEMCTester && copy.HasTrigger);
            Assert.False(copy.HasUSB || copy.HasEthernet || copy.IsGenericDevice);
            Assert.Equal("A7", copy.SoftwareVariant);
            Assert.Equal("3.4", copy.HardwareVersion.ToString());
        }
    }
}
