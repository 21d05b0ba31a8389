using System;
using System.Collections.Generic;

namespace com.galnoria.iqFirmwareUpdate.Shared.Bootloader
{
    /// <summary>
    /// Byte address in the flash image.
    /// </summary>
    public class FlashAddress
    {
        public UInt32 FullAddr { get; set; }
    }

    /// <summary>
    /// One buffer of a flash block, written to the gadget in a single WRITE_FLASH_BUFFER.
    /// </summary>
    public class FlashBuffer
    {
        public List<byte> Data { get; set; }

        public FlashAddress Addr { get; } = new FlashAddress();

        public UInt16 CRC { get; set; }
    }

    /// <summary>
    /// A 1024-byte flash block, erased as one and written as four buffers of 256 bytes.
    /// </summary>
    public class FlashBlock
    {
        public byte Number { get; private set; }

        public List<FlashBuffer> Buffers { get; } = new List<FlashBuffer>();

        public UInt16 CRC { get; private set; }

        public FlashBlock(List<byte> bytes, byte number)
        {
            Number = number;
            int blockSize = FlashData.FLASH_BLOCK_SIZE_AS_BUFFERS * FlashData.FLASH_DATA_BUFFER_SIZE_AS_BYTES;
            for (int index = 0; index < FlashData.FLASH_BLOCK_SIZE_AS_BUFFERS; index++)
            {
                var buffer = new FlashBuffer { Data = bytes.GetRange(index * FlashData.FLASH_DATA_BUFFER_SIZE_AS_BYTES, FlashData.FLASH_DATA_BUFFER_SIZE_AS_BYTES) };
                buffer.Addr.FullAddr = (UInt32)(number * blockSize + index * FlashData.FLASH_DATA_BUFFER_SIZE_AS_BYTES);
                Buffers.Add(buffer);
            }
            calcBlockCRC();
        }

        /// <summary>
        /// Recomputes the CRC of each buffer and of the whole block from their data.
        /// </summary>
        public void calcBlockCRC()
        {
            UInt16 blockCrc = 0;
            foreach (var buffer in Buffers)
            {
                UInt16 bufferCrc = 0;
                foreach (var value in buffer.Data)
                {
                    bufferCrc = calcCRC16(bufferCrc, value);
                    blockCrc = calcCRC16(blockCrc, value);
                }
                buffer.CRC = bufferCrc;
            }
            CRC = blockCrc;
        }

        /// <summary>
        /// One byte of CRC-16 with polynomial 0x1021, most significant bit first (CRC-16/XMODEM
        /// when started from 0).
        /// </summary>
        public static UInt16 calcCRC16(UInt16 crc, byte value)
        {
            crc ^= (UInt16)(value << 8);
            for (int bit = 0; bit < 8; bit++)
            {
                crc = (crc & 0x8000) != 0 ? (UInt16)((crc << 1) ^ 0x1021) : (UInt16)(crc << 1);
            }
            return crc;
        }
    }
}
