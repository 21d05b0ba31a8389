/*
 * Reads a firmware image and works out which gadget it is for. It does this by finding where the
 * fixed magic byte sequence sits within the first 64 bytes and by checking the total length. It
 * then pulls version, hardware revision and CRC fields from the header offsets of the matching
 * layout. Those offsets come from the three nested enums: each member's value is a byte offset,
 * and its ParameterSize attribute gives the byte count that the generic ReadData copies. The first
 * 98304 bytes become FirmwareDataArray and are split into flash blocks through FlashData. For a
 * double-length iqInterfaceR0 image, the second half is parsed again as MonitorFirmwareFile, with
 * the identity forced so that the recursion stops after one level.
 */
using com.galnoria.iqFirmwareUpdate.Shared.DataTypes;
using com.galnoria.iqFirmwareUpdate.Shared.Utils;
using System;
using System.Collections.Generic;
using System.Linq;

namespace com.galnoria.iqFirmwareUpdate.Shared.Bootloader
{
    /// <summary>
    /// Parses firmware binary files
    /// </summary>
    public class FirmwareFile
    {
        /// <summary>
        /// Equals FlashData.MaxHexByteSize: 96 blocks × 4 buffers × 256 bytes = 98304 bytes copied
        /// from each image.
        /// </summary>
        private const uint IQLINK_FLASH_DATA_SIZE = 98304;

        /// <summary>
        /// Each member's value is the previous offset plus the previous field's width, so
        /// BinMagicNumbers lands at 4 + 4 + 2 = 10.
        /// </summary>
        private enum iqInterfaceFirmwareAddressStructur
        {
            [ParameterSize(4)]
            BootloaderVersion = 0,

            [ParameterSize(4)]
            ApplicationVersion = BootloaderVersion + 4,

            [ParameterSize(2)]
            CustomerNumber = ApplicationVersion + 4,    // 2 byte

            [ParameterSize(16)]
            BinMagicNumbers = CustomerNumber + 2,  // 16 byte
        }

        /// <summary>
        /// Addreses of bootloader and application version number in the firmware binary
        /// </summary>
        private enum iqLinkG04FirmwareAddressStructur
        {
            /// <summary>
            /// Adds a 2-byte hardware revision and a 1-byte gadget id, which pushes the magic bytes
            /// to offset 10 + 2 + 1 = 13. The constructor also reads the iqLinkG05 hardware
            /// revision through this layout at offset 10.
            /// </summary>
            [ParameterSize(4)]
            BootloaderVersion = 0,

            [ParameterSize(4)]
            ApplicationVersion = BootloaderVersion + 4,

            [ParameterSize(2)]
            CustomerNumber = ApplicationVersion + 4,    // 2 byte

            [ParameterSize(2)]
            HardwareRevition = CustomerNumber + 2,    // 2 byte

            [ParameterSize(1)]
            GadgetId = HardwareRevition + 2,  // 1 byte

            [ParameterSize(16)]
            BinMagicNumbers = GadgetId + 1,  // 16 byte
        }

        /// <summary>
        /// Extends the previous layout with bootloader and application CRCs at offsets 13 and 15,
        /// which moves the magic bytes to 17.
        /// </summary>
        private enum iqLinkG05FirmwareAddressStructur
        {
            [ParameterSize(4)]
            BootloaderVersion = 0,

            [ParameterSize(4)]
            ApplicationVersion = BootloaderVersion + 4,

            [ParameterSize(2)]
            CustomerNumber = ApplicationVersion + 4,    // 2 byte

            [ParameterSize(2)]
            HardwareRevition = CustomerNumber + 2,    // 2 byte

            [ParameterSize(1)]
            GadgetId = HardwareRevition + 2,  // 1 byte

            [ParameterSize(2)]
            BootloaderCrc = GadgetId + 1,  // 2 byte

            [ParameterSize(2)]
            ApplicationCrc = BootloaderCrc + 2,  // 2 byte

            [ParameterSize(16)]
            BinMagicNumbers = ApplicationCrc + 2,  // 16 byte
        }

        /// <summary>
        /// Byte array with magic value to identify binary as device firmware
        /// </summary>
        public static readonly byte[] BinMagicNumbers = {   0xFA, 0x77, 0x5B, 0x91,
                                                            0xCB, 0xAA, 0x82, 0x71,
                                                            0xD1, 0xAB, 0x0A, 0x5A,
                                                            0x6B, 0xD2, 0xFE, 0x10};

        public IQVersion BootloaderVersion { get; private set; }

        public IQVersion ApplicationVersion { get; private set; }

        /// <summary>
        /// These defaults stay in place whenever the identity or bootloader version leaves the
        /// field unread. For the CRCs, 0xFFFF is then what IQBoot.WriteApplCrc sends.
        /// </summary>
        public UInt16 HardwareRevision { get; private set; } = 0xFF; // not available for all versions

        public UInt16 BootloaderCRC { get; private set; } = 0xFFFF; // not available for all versions

        public UInt16 ApplicationCRC { get; private set; } = 0xFFFF; // not available for all versions

        public Iq2GadgetIdentity Identity { get; private set; }

        public byte[] FirmwareDataArray { get; private set; }

        public FlashData FirmwareData { get; private set; }

        /// <summary>
        /// Set only for a top-level iqInterfaceR0 image; null for every other identity.
        /// </summary>
        public FirmwareFile MonitorFirmwareFile { get; private set; }

        /// <summary>
        /// Parse firmware file to extract the firmware version information.
        /// </summary>
        /// <param name="data">Binary content of the whole firmware file</param>
        public FirmwareFile(byte[] data, bool parsingMonitorFirmware = false)
        {
            // A monitor image skips magic detection and is treated as iqInterfaceR0, which also
            // stops it from creating its own MonitorFirmwareFile.
            if (!parsingMonitorFirmware)
            {
                Identity = ParseIqGadgetIdentity(data);
            }
            else
            {
                Identity = Iq2GadgetIdentity.iqInterfaceR0;
            }


            // Both versions sit at offsets 0 and 4 with 4 bytes each in every layout, so they are
            // read before the identity is examined.
            BootloaderVersion = new IQVersion(ReadData(iqInterfaceFirmwareAddressStructur.BootloaderVersion, data));
            ApplicationVersion = new IQVersion(ReadData(iqInterfaceFirmwareAddressStructur.ApplicationVersion, data));

            switch (Identity)
            {
                case Iq2GadgetIdentity.iqLinkG02:
                case Iq2GadgetIdentity.iqInterfaceR0:
                    {
                        // Copies bytes 0 through 98303; for a 196608-byte iqInterfaceR0 image this
                        // is the first half only.
                        FirmwareDataArray = ReadData(0, data, IQLINK_FLASH_DATA_SIZE).ToArray();
                        if (Identity == Iq2GadgetIdentity.iqInterfaceR0 && !parsingMonitorFirmware)
                        {
                            // The second 98304 bytes are parsed as a separate image with
                            // parsingMonitorFirmware set.
                            MonitorFirmwareFile = new FirmwareFile(data.GetRange(IQLINK_FLASH_DATA_SIZE, IQLINK_FLASH_DATA_SIZE), true);
                        }
                    }
                    break;
                case Iq2GadgetIdentity.iqLinkG05:
                    {
                        // Reads the 2 bytes at offset 10 as a UInt16.
                        HardwareRevision = BitConverter.ToUInt16(ReadData(iqLinkG04FirmwareAddressStructur.HardwareRevition, data).ToArray(), 0);
                        if (ApplicationVersion.IsLessOrEqual(2, 0, 3, 4))
                        {
                            HardwareRevision = 0x344;
                        }
                        if (BootloaderVersion.IsEqualOrGreater(2, 0, 0, 0))
                        {
                            BootloaderCRC = BitConverter.ToUInt16(ReadData(iqLinkG05FirmwareAddressStructur.BootloaderCrc, data).ToArray(), 0);
                            ApplicationCRC = BitConverter.ToUInt16(ReadData(iqLinkG05FirmwareAddressStructur.ApplicationCrc, data).ToArray(), 0);
                        }
                        FirmwareDataArray = ReadData(0, data, IQLINK_FLASH_DATA_SIZE).ToArray();
                    }
                    break;
                default:
                    throw new NotSupportedException(string.Format("Device {0} has not supported ", Identity));
            }

            switch (Identity)
            {
                case Iq2GadgetIdentity.iqLinkG02:
                case Iq2GadgetIdentity.iqInterfaceR0:
                case Iq2GadgetIdentity.iqLinkG05:
                    // Splits the copied bytes into 96 flash blocks, with MaxHexByteSize as the
                    // last address.
                    FirmwareData = new FlashData(FirmwareDataArray, (uint)FlashData.MaxHexByteSize);
                    break;
                default:
                    throw new NotSupportedException(string.Format("Device {0} has not supported ", Identity));
            }
        }

        /// <summary>
        /// Scans start offsets 0 to 63 for the 16 magic bytes and stops at the first match. It then
        /// maps offset and file length to an identity: offset 10 with 98304 bytes gives iqLinkG02,
        /// offset 10 with 196608 bytes gives iqInterfaceR0, and offset 13 or 17 with 98304 bytes
        /// gives iqLinkG05. Any other combination throws, including no match at all (index -1).
        /// </summary>
        private Iq2GadgetIdentity ParseIqGadgetIdentity(byte[] data)
        {
            Iq2GadgetIdentity identity = Iq2GadgetIdentity.NotIdentified;
            int magicIndex = -1;

            for (var i = 0; i < 64; i++)
            {
                // A fresh 16-byte slice is copied at each offset; Array.Copy throws if fewer than
                // 16 bytes remain from i onward.
                var slice = new byte[BinMagicNumbers.Length];
                Array.Copy(data, i, slice, 0, BinMagicNumbers.Length);

                if (slice.SequenceEqual(BinMagicNumbers))
                {
                    magicIndex = i;
                    break;
                }
            }

            if (magicIndex == (int)iqInterfaceFirmwareAddressStructur.BinMagicNumbers)
            {
                if (data.Length == FlashData.MaxHexByteSize)
                {
                    identity = Iq2GadgetIdentity.iqLinkG02;
                }
                else if (data.Length == FlashData.MaxHexByteSize * 2)
                {
                    identity = Iq2GadgetIdentity.iqInterfaceR0;
                }
            }
            else if (magicIndex == (int)iqLinkG04FirmwareAddressStructur.BinMagicNumbers)
            {
                if (data.Length == FlashData.MaxHexByteSize)
                {
                    identity = Iq2GadgetIdentity.iqLinkG05;
                }
            }
            else if (magicIndex == (int)iqLinkG05FirmwareAddressStructur.BinMagicNumbers)
            {
                if (data.Length == FlashData.MaxHexByteSize)
                {
                    identity = Iq2GadgetIdentity.iqLinkG05;
                }
            }

            if (identity == Iq2GadgetIdentity.NotIdentified)
            {
                throw new Exception("Invalid or unsipported file: " + data.ToString());
            }

            return identity;
        }


        /// <summary>
        /// Copies bytes starting at the enum value used as an offset, for the width returned by
        /// ParameterAttributeHelper.GetSize. For example,
        /// iqInterfaceFirmwareAddressStructur.CustomerNumber (value 8, size 2) yields data[8] and
        /// data[9]. A non-enum T throws ArgumentException, and an offset past the end of data
        /// throws from the array index.
        /// </summary>
        private static List<byte> ReadData<T>(T address, byte[] data) where T : struct, IConvertible
        {
            if (!typeof(T).IsEnum)
            {
                throw new ArgumentException("T must be an enumerated type");
            }

            List<byte> readedData = new List<byte>();

            for (int i = Convert.ToInt32(address); i < Convert.ToInt32(address) + ParameterAttributeHelper.GetSize(address); i++)
            {
                readedData.Add(data[i]);
            }

            return readedData;
        }

        /// <summary>
        /// Copies dataSize bytes from startAddress; called with 0 and 98304, so the input must hold
        /// at least 98304 bytes.
        /// </summary>
        private static List<byte> ReadData(uint startAddress, byte[] data, uint dataSize)
        {
            List<byte> readedData = new List<byte>();

            for (uint i = startAddress; i < startAddress + dataSize; i++)
            {
                readedData.Add(data[i]);
            }

            return readedData;
        }

    }


}
