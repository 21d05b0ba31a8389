/*
 * Builds synthetic firmware images and checks what FirmwareFile reads from them: the gadget type
 * from the image length and the magic offset, the versions, the hardware revision, the CRCs, and
 * the split into addressed flash buffers. It also checks how IQVersion compares versions.
 * UpdateTests reuses Image to build the files it flashes.
 */
using System;
using System.Linq;
using System.Text;
using com.galnoria.iqFirmwareUpdate.Shared.Bootloader;
using com.galnoria.iqFirmwareUpdate.Shared.DataTypes;
using Xunit;

namespace com.galnoria.iqFirmwareUpdate.Tests
{
    public class FirmwareFileTests
    {
        /// <summary>
        /// An image of the given length: versions at 0 and 4, the magic at magicAt, the rest a pattern.
        /// </summary>
        internal static byte[] Image(int length, int magicAt, byte[] bootloader, byte[] application)
        {
            // The fill i*7 + i/256 changes from byte to byte and from one 256-byte page to the
            // next, so a buffer that is misplaced or reordered changes the data. For example, i =
            // 300 gives (2100 + 1) mod 256 = 53.
            var data = Enumerable.Range(0, length).Select(i => (byte)(i * 7 + i / 256)).ToArray();
            // The versions take bytes 0 to 3 and 4 to 7, and the magic is written last, over
            // whatever lies at magicAt.
            bootloader.CopyTo(data, 0);
            application.CopyTo(data, 4);
            FirmwareFile.BinMagicNumbers.CopyTo(data, magicAt);
            return data;
        }

        [Fact]
        public void RecognisesTheGadgetFromMagicOffsetAndLength()
        {
            byte[] v2 = { 2, 0, 0, 0 }, v1 = { 1, 2, 0, 0 };
            // At 98304 bytes, magic at offset 10 is read as iqLinkG02 and magic at offset 13 as
            // iqLinkG05.
            Assert.Equal(Iq2GadgetIdentity.iqLinkG02, new FirmwareFile(Image(98304, 10, v2, v1)).Identity);
            Assert.Equal(Iq2GadgetIdentity.iqLinkG05, new FirmwareFile(Image(98304, 13, v2, v1)).Identity);

            // At 196608 bytes with magic at 10 the image is an iqInterface. It is split at 98304
            // into a main image and a monitor image, whose application version is read from its
            // own bytes 4 to 7, here 9.8.7.6.
            var iqInterface = Image(196608, 10, v2, new byte[] { 1, 3, 0, 0 });
            new byte[] { 9, 8, 7, 6 }.CopyTo(iqInterface, 98304 + 4);
            var file = new FirmwareFile(iqInterface);
            Assert.Equal(Iq2GadgetIdentity.iqInterfaceR0, file.Identity);
            Assert.Equal(iqInterface.Take(98304), file.FirmwareDataArray);
            Assert.Equal(iqInterface.Skip(98304), file.MonitorFirmwareFile.FirmwareDataArray);
            Assert.Equal("9.8.7.6", file.MonitorFirmwareFile.ApplicationVersion.ToString());

            var g05 = Image(98304, 17, new byte[] { 3, 0, 0, 0 }, new byte[] { 2, 2, 0, 0 });
            // With magic at 17, the header fields are little-endian: bytes 10 and 11 (0x33, 0x34)
            // give revision 0x3433, bytes 13 and 14 give bootloader CRC 0x4321, and bytes 15 and
            // 16 give application CRC 0x8765.
            g05[10] = 0x33; g05[11] = 0x34; g05[13] = 0x21; g05[14] = 0x43; g05[15] = 0x65; g05[16] = 0x87;
            file = new FirmwareFile(g05);
            Assert.Equal(Iq2GadgetIdentity.iqLinkG05, file.Identity);
            Assert.Equal("3.0.0.0", file.BootloaderVersion.ToString());
            Assert.Equal("2.2.0.0", file.ApplicationVersion.ToString());
            Assert.Equal(0x3433, file.HardwareRevision);
            Assert.Equal(0x4321, file.BootloaderCRC);
            Assert.Equal(0x8765, file.ApplicationCRC);

            file = new FirmwareFile(Image(98304, 17, new byte[] { 1, 9, 0, 0 }, new byte[] { 2, 0, 3, 4 }));
            Assert.Equal(0x344, file.HardwareRevision);
            Assert.Equal(0xFFFF, file.ApplicationCRC);

            // Rejected images: all 0xFF with no magic, a length 1024 bytes past 98304, and an
            // iqInterface-sized image with the magic at 17 instead of 10.
            Assert.ThrowsAny<Exception>(() => new FirmwareFile(Enumerable.Repeat((byte)0xFF, 98304).ToArray()));
            Assert.ThrowsAny<Exception>(() => new FirmwareFile(Image(98304 + 1024, 10, v2, v1)));
            Assert.ThrowsAny<Exception>(() => new FirmwareFile(Image(196608, 17, v2, v1)));
        }

        [Fact]
        public void FlashDataSplitsTheImageIntoAddressedBuffersWithTheirCrc()
        {
            var image = Image(98304, 17, new byte[] { 3, 0, 0, 0 }, new byte[] { 2, 2, 0, 0 });
            var flash = new FirmwareFile(image).FirmwareData;

            // 98304 bytes make 96 blocks of 4 buffers each, 384 buffers of 256 bytes at addresses
            // 0, 256, 512 and so on. Their data joined in order is the image, and each buffer's
            // CRC is calcCRC16 folded over its bytes starting from 0.
            Assert.Equal(96, flash.Blocks.Length);
            var buffers = flash.Blocks.SelectMany(block => block.Buffers).ToList();
            Assert.Equal(image, buffers.SelectMany(buffer => buffer.Data));
            Assert.Equal(Enumerable.Range(0, 384).Select(i => (uint)i * 256), buffers.Select(buffer => buffer.Addr.FullAddr));
            Assert.All(buffers, buffer => Assert.Equal(buffer.Data.Aggregate((ushort)0, FlashBlock.calcCRC16), buffer.CRC));
            // The check string "123456789" ties calcCRC16 to one CRC-16 variant, so a change of
            // polynomial, bit order or seed fails here.
            Assert.Equal(0x31C3, Encoding.ASCII.GetBytes("123456789").Aggregate((ushort)0, FlashBlock.calcCRC16));
        }

        [Fact]
        public void VersionsCompareByPartWithMissingPartsAsZero()
        {
            var version = new IQVersion(new byte[] { 2, 1 });
            Assert.Equal("2.1", version.ToString());
            Assert.True(version.IsEqual(new IQVersion(new byte[] { 2, 1, 0, 0 })));
            Assert.True(version.IsEqualOrGreater(2, 0, 9, 9));
            Assert.False(version.IsEqualOrGreater(2, 1, 0, 1));
            Assert.True(version.IsLessOrEqual(2, 1, 0, 0));
            Assert.False(new IQVersion(new byte[] { 10, 0 }).IsLessOrEqual(9, 255, 255, 255));
        }
    }
}
