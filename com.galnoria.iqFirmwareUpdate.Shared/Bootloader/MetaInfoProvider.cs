/*
 * Builds a 1024-byte meta info block stored as flash block 13. It holds the 256-byte cipher key, X
 * and Y parsed from key text, then the serialized product info, zero padding, and a CRC-16 in the
 * last two bytes. The block reaches the device through IQBoot.UpdateFirmwarePage, which handles
 * bootloader entry, unlock, erase, write and reset.
 */
using com.galnoria.iqFirmwareUpdate.Shared.Communication;
using com.galnoria.iqFirmwareUpdate.Shared.DataTypes;
using com.galnoria.iqFirmwareUpdate.Shared.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace com.galnoria.iqFirmwareUpdate.Shared.Bootloader
{
    public class MetaInfoProvider
    {
        public const int MetaInfoSize = 1024;

        public const byte MetaInfoBlockNum = 13;

        private ProtocolCommunicator _gadgetCommunication;

        public MetaInfoProvider(ProtocolCommunicator gadgetCommunication)
        {
            _gadgetCommunication = gadgetCommunication;
        }


        public void WriteMetaInfo(IQCommChannel ch, IQGadgetID gadgetID, Iq2GadgetIdentity identity, IQProductInfo productInfo, IQVersion bootloaderVersion, IQGadgetOperatingMode currentMode, byte[] keyData)
        {
            // A serial number of 0 is rejected before anything is sent.
            if (productInfo.SerialNumberInt == 0)
            {
                throw new ArgumentOutOfRangeException("Device doesn't have a valid serial number");
            }

            // keyData must be UTF-8 text in the SaveKeyDataToString layout.
            FlashBlock block = PrepareMetaInfoBlock(Encoding.UTF8.GetString(keyData), productInfo);
            IQBoot iqBoot = new IQBoot(_gadgetCommunication, currentMode);
            iqBoot.UpdateFirmwarePage(ch, gadgetID, identity, block, productInfo.HardwareVersion, productInfo.FirmwareVersion, bootloaderVersion);
        }

        private FlashBlock PrepareMetaInfoBlock(string keystring, IQProductInfo info)
        {
            IQRC4Encoder iqEncoder = new IQRC4Encoder(keystring);

            List<byte> productInfoBytes = info.ToBytes();

            List<byte> metaInfoBytes = new List<byte>();

            metaInfoBytes.AddRange(iqEncoder.Key);
            metaInfoBytes.Add(iqEncoder.getX);
            metaInfoBytes.Add(iqEncoder.getY);
            metaInfoBytes.AddRange(productInfoBytes);
            // 256 key bytes + X + Y = 258, and 258 + 766 = 1024. Product info longer than 766
            // bytes makes the array length negative, which throws.
            metaInfoBytes.AddRange(new byte[766 - productInfoBytes.Count]);

            if (metaInfoBytes.Count != MetaInfoSize)
            {
                throw new InvalidProgramException(string.Format("Meta block size is invalid: {0}, expected: {1}", metaInfoBytes.Count, MetaInfoSize));
            }

            FlashBlock block = new FlashBlock(metaInfoBytes, MetaInfoBlockNum);

            // The last buffer is copied aside, then shortened by its final two bytes so that the
            // CRC loop covers every byte except those two.
            var lastBufferBytes = block.Buffers.Last().Data.ToArray();
            block.Buffers.Last().Data = block.Buffers.Last().Data.GetRange(0, block.Buffers.Last().Data.Count() - 2); // metainfo crc bytes are excluded from calculation
            UInt16 realCrc = 0;
            foreach (var buffer in block.Buffers)
            {
                foreach (var data in buffer.Data)
                {
                    realCrc = FlashBlock.calcCRC16(realCrc, data);
                }
            }
            // The CRC is stored low byte first into the saved copy, which then replaces the
            // shortened buffer.
            lastBufferBytes[lastBufferBytes.Count() - 2] = (byte)(realCrc & 0xFF);
            lastBufferBytes[lastBufferBytes.Count() - 1] = (byte)((realCrc >> 8) & 0xFF);
            block.Buffers.Last().Data = lastBufferBytes.ToList();

            // Buffer and block CRCs are recomputed after the meta CRC is in place, so they cover
            // it too.
            block.calcBlockCRC();

            return block;

        }
    }
}
