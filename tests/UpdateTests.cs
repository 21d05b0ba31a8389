/*
 * Runs complete firmware updates through iqLinkCommunicator and iqInterfaceCommunicator against a
 * DeviceStandIn. Afterwards it compares the images the DeviceStandIn holds with the file, the
 * calls that RecordingProgress recorded, and the versions read back. It also covers the meta-info
 * block that MetaInfoProvider writes, the refusal to update an iqInterface below the minimum
 * firmware, an update started from the bootloader, and EmulatorCommunicator, which needs no
 * gadget.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using com.galnoria.iqFirmwareUpdate.iqInterface;
using com.galnoria.iqFirmwareUpdate.iqLink;
using com.galnoria.iqFirmwareUpdate.MasterEmulator;
using com.galnoria.iqFirmwareUpdate.Shared.Bootloader;
using com.galnoria.iqFirmwareUpdate.Shared.Communication;
using com.galnoria.iqFirmwareUpdate.Shared.DataTypes;
using com.galnoria.iqFirmwareUpdate.Shared.Utils;
using com.galnoria.iqFirmwareUpdate.Stubs;
using Xunit;

namespace com.galnoria.iqFirmwareUpdate.Tests
{
    public class UpdateTests
    {
        /// <summary>
        /// Builds a 98304-byte image with magic at 17 and bootloader 3.0.0.0. FirmwareFileTests
        /// shows such an image is read as iqLinkG05, the identity the iqLink DeviceStandIn reports.
        /// </summary>
        private static FirmwareFile IqLinkFile(byte[] application) =>
            new FirmwareFile(FirmwareFileTests.Image(98304, 17, new byte[] { 3, 0, 0, 0 }, application));

        [Fact]
        public void UpdatesAnIqLinkAndItRunsTheNewApplication()
        {
            using var standIn = new DeviceStandIn(0, iqLink: true);
            var file = IqLinkFile(new byte[] { 2, 2, 0, 0 });
            var progress = new RecordingProgress();

            using var updater = new iqLinkCommunicator(new Communicator(TestGadget.Ethernet(standIn)));
            updater.ExecuteUpdate(progress, file);

            Assert.Equal(file.FirmwareDataArray, standIn.InterfaceImage);
            // Init is called once with 96 actions, followed by 96 Next calls: one for each of the
            // 96 flash blocks in a 98304-byte image.
            Assert.Equal((1, 96UL, 96), (progress.InitCalls, progress.Actions, progress.NextCalls));
            // After the update the communicator reads the new application version back from the
            // gadget.
            Assert.Equal("2.2.0.0", updater.SwVersion.ToString());
            Assert.Equal(Iq2GadgetIdentity.iqLinkG05, updater.DeviceIdentity);
        }

        [Fact]
        public void WritesTheMetaInfoBlockWithItsCrc()
        {
            using var standIn = new DeviceStandIn(0, iqLink: true);
            using var communicator = new Communicator(TestGadget.Ethernet(standIn));
            var assembly = typeof(iqLinkCommunicator).Assembly;
            // Loads the iqLink key text embedded as a resource in the iqLink assembly, found by
            // its name.
            var keyData = Utils.LoadBinaryFilesFromResource(assembly, assembly.GetManifestResourceNames().First(name => name.Contains("key_iqlink.txt")));
            var provider = new MetaInfoProvider(communicator.ProtocolCommunicator);
            // block13 is a view into InterfaceImage covering bytes 13312 to 14335, so it shows
            // what later writes put there.
            var block13 = new ArraySegment<byte>(standIn.InterfaceImage, 13 * 1024, 1024);

            // With an empty IQProductInfo, WriteMetaInfo throws; the block staying all 0xFF shows
            // that nothing was written before the throw.
            Assert.Throws<ArgumentOutOfRangeException>(() => provider.WriteMetaInfo(IQCommChannel.IQInterface, IQGadgetID.IQLink, Iq2GadgetIdentity.iqLinkG05,
                new IQProductInfo(), communicator.BootloaderVersion, communicator.CurrentMode, keyData));
            Assert.All(block13, value => Assert.Equal(0xFF, value));

            provider.WriteMetaInfo(IQCommChannel.IQInterface, IQGadgetID.IQLink, communicator.DeviceIdentity, communicator.ProductInfo,
                communicator.BootloaderVersion, communicator.CurrentMode, keyData);

            // The expected block is the RC4 key bytes, then x and y, then the product-info bytes,
            // padded with zeros to 1022 bytes. Their CRC16 follows, low byte first, for 1024 bytes
            // in all; a CRC of 0x1234, for example, would end the block with 0x34, 0x12.
            var key = new IQRC4Encoder(Encoding.UTF8.GetString(keyData));
            var expected = key.Key.Concat(new[] { key.getX, key.getY }).Concat(communicator.ProductInfo.ToBytes()).ToList();
            expected.AddRange(new byte[1022 - expected.Count]);
            ushort crc = expected.Aggregate((ushort)0, FlashBlock.calcCRC16);
            expected.AddRange(new[] { (byte)(crc & 0xFF), (byte)(crc >> 8) });
            Assert.Equal(expected, block13);
        }

        [Fact]
        public void UpdatesAnIqInterfaceMainAndMonitorImage()
        {
            using var standIn = new DeviceStandIn(0, iqLink: false);
            // The 196608-byte image is split between InterfaceImage (its first 98304 bytes) and
            // MonitorImage (the rest), with 192 progress steps, 96 for each half.
            var image = FirmwareFileTests.Image(196608, 10, new byte[] { 2, 0, 0, 0 }, new byte[] { 1, 3, 0, 0 });
            var file = new FirmwareFile(image);
            var progress = new RecordingProgress();

            using var updater = new iqInterfaceCommunicator(new Communicator(TestGadget.Ethernet(standIn)));
            updater.ExecuteUpdate(progress, file);

            Assert.Equal(image.Take(98304), standIn.InterfaceImage);
            Assert.Equal(image.Skip(98304), standIn.MonitorImage);
            Assert.Equal((1, 192UL, 192), (progress.InitCalls, progress.Actions, progress.NextCalls));
            Assert.Equal("1.3.0.0", updater.SwVersion.ToString());
        }

        [Fact]
        public void RefusesToUpdateAnIqInterfaceBelowTheMinimumFirmware()
        {
            using var standIn = new DeviceStandIn(0, iqLink: false, applicationVersion: new byte[] { 1, 1, 0, 0 });
            var before = standIn.InterfaceImage.ToArray();
            var file = new FirmwareFile(FirmwareFileTests.Image(196608, 10, new byte[] { 2, 0, 0, 0 }, new byte[] { 1, 3, 0, 0 }));

            using var updater = new iqInterfaceCommunicator(new Communicator(TestGadget.Ethernet(standIn)));
            var refusal = Assert.ThrowsAny<Exception>(() => updater.ExecuteUpdate(new RecordingProgress(), file));

            Assert.Contains("not supported for current HW", refusal.Message);
            // The unchanged image shows that the refusal comes before any flash write.
            Assert.Equal(before, standIn.InterfaceImage);
        }

        [Fact]
        public void RecoversAnIqLinkLeftInItsBootloader()
        {
            // Even when started in boot mode, the updater reads the identity but no SwVersion, and
            // the update leaves the gadget running the file's 2.1.1.0.
            using var standIn = new DeviceStandIn(0, iqLink: true, boot: true);
            var file = IqLinkFile(new byte[] { 2, 1, 1, 0 });

            using var updater = new iqLinkCommunicator(new Communicator(TestGadget.Ethernet(standIn)));
            Assert.Equal(Iq2GadgetIdentity.iqLinkG05, updater.DeviceIdentity);
            Assert.Null(updater.SwVersion);
            updater.ExecuteUpdate(new RecordingProgress(), file);

            Assert.Equal("2.1.1.0", updater.SwVersion.ToString());
            Assert.Equal(file.FirmwareDataArray, standIn.InterfaceImage);
        }

        [Fact]
        public void EmulatorRunsAnUpdateWithNoGadget()
        {
            var files = new List<FirmwareFile> { IqLinkFile(new byte[] { 2, 2, 0, 0 }), IqLinkFile(new byte[] { 2, 1, 1, 0 }) };
            // EmulatorCommunicator is given the files it offers. Its update reports the task
            // "Update" with 20 steps and then shows the chosen file's version as the firmware
            // version.
            var emulator = new EmulatorCommunicator(files);
            var progress = new RecordingProgress();

            emulator.ExecuteUpdate(progress, files[0]);

            Assert.Equal(("Update", 20UL, 20), (progress.TaskName, progress.Actions, progress.NextCalls));
            Assert.Equal("2.2.0.0", emulator.ProductInfo.FirmwareVersion.ToString());
        }
    }
}
