using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace com.galnoria.iqFirmwareUpdate.Shared.IoLink
{
    public static class IOLDataTypeExtensions
    {
        /// <summary>
        /// The inverse of new BitArray(byte[]): bit i lands in byte i / 8 at bit i % 8.
        /// </summary>
        public static List<byte> ToByteArray(BitArray bits)
        {
            var bytes = new byte[(bits.Length + 7) / 8];
            bits.CopyTo(bytes, 0);
            return bytes.ToList();
        }

        public static List<byte> CreateEmptyByteArray(int count, byte value)
        {
            return Enumerable.Repeat(value, count).ToList();
        }

        /// <summary>
        /// Low byte first.
        /// </summary>
        public static List<byte> AsByteList(this ushort value)
        {
            return new List<byte> { (byte)(value & 0xFF), (byte)(value >> 8) };
        }

        /// <summary>
        /// "0x1A2B" split by 2 gives "0x", "1A" and "2B"; a shorter last chunk is kept.
        /// </summary>
        public static IEnumerable<string> SplitToChunks(this string text, int chunkSize)
        {
            for (int i = 0; i < text.Length; i += chunkSize)
            {
                yield return text.Substring(i, System.Math.Min(chunkSize, text.Length - i));
            }
        }
    }
}
