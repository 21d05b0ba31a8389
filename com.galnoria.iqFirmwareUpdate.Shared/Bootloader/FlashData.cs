/*
 * Holds a flash image both as one byte list and as 96 FlashBlock objects of 1024 bytes each. The
 * sizes nest as 16-byte pages, 256-byte buffers of 16 pages, and 4 buffers per block. After
 * buffers are edited, UpdateBytes rebuilds the list and each block's CRC.
 */
using System;
using System.Collections.Generic;

namespace com.galnoria.iqFirmwareUpdate.Shared.Bootloader
{
    /// <summary>
    /// Acces data flash data block hex file
    /// </summary>
    public class FlashData
    {
        public static readonly int FLASH_DATA_PAGE_SIZE_AS_BYTES = 16;
        public static readonly int FLASH_DATA_BUFFER_SIZE_AS_PAGES = 16;
        public static readonly int FLASH_DATA_BUFFER_SIZE_AS_BYTES = 256;
        public static readonly int FLASH_BLOCK_SIZE_AS_BUFFERS = 4;

        public static readonly int FLASH_MEMORY_MAX_SIZE_AS_BLOCKS = 96;

        /// <summary>
        /// 96 × 4 × 256 = 98304 bytes, the image length FirmwareFile requires.
        /// </summary>
        public static readonly int MaxHexByteSize = FLASH_MEMORY_MAX_SIZE_AS_BLOCKS * FLASH_BLOCK_SIZE_AS_BUFFERS * FLASH_DATA_BUFFER_SIZE_AS_BYTES;

        public List<byte> Bytes;

        public FlashBlock[] Blocks = new FlashBlock[FLASH_MEMORY_MAX_SIZE_AS_BLOCKS];

        public FlashAddress LastByteAddr = new FlashAddress();

        /// <summary>
        /// Input shorter than 98304 bytes makes List.GetRange throw; maxAddr only sets
        /// LastByteAddr.
        /// </summary>
        public FlashData(byte[] bytes, uint maxAddr)
        {
            Bytes = new List<byte>(bytes);
            LastByteAddr.FullAddr = maxAddr;

            for (byte blockIdx = 0; blockIdx < FLASH_MEMORY_MAX_SIZE_AS_BLOCKS; blockIdx++)
            {
                var blockBytes = Bytes.GetRange(blockIdx * (FLASH_BLOCK_SIZE_AS_BUFFERS * FLASH_DATA_BUFFER_SIZE_AS_BYTES), FLASH_BLOCK_SIZE_AS_BUFFERS * FLASH_DATA_BUFFER_SIZE_AS_BYTES);
                Blocks[blockIdx] = new FlashBlock(blockBytes, blockIdx);
            }
        }

        public void UpdateBytes()
        {
            Bytes = new List<byte>();
            foreach (FlashBlock block in Blocks)
            {
                foreach (FlashBuffer buffer in block.Buffers)
                {
                    Bytes.AddRange(buffer.Data);                    
                }
                block.calcBlockCRC();
            }
        }

        /// <summary>
        /// Runs CRC-16 from 0 over 65535 (0xffff) bytes starting at index 16384 (0x4000), so Bytes
        /// must reach index 81918.
        /// </summary>
        public UInt16 GetApplCRC()
        {
            UInt16 crcValue = 0;
            foreach(byte value in Bytes.GetRange(0x4000, 0xffff))
            {
                crcValue = FlashBlock.calcCRC16(crcValue, value);
            }

            return crcValue;
        }

    }
}
