/*
 * Implements the RC4 stream cipher. A 256-byte key is run through the RC4 key schedule into a
 * 256-byte permutation, and rc4 XORs data in place with the resulting keystream, so the same call
 * both encrypts and decrypts. Unlike textbook RC4, the two keystream indices X and Y start from
 * stored values rather than zero, so key, X and Y together define the stream. SaveKeyDataToString
 * writes key, X, Y and the current state as hex text. The string constructor reads key, X and Y
 * back from that text and rebuilds the state with Init.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;

namespace com.galnoria.iqFirmwareUpdate.Shared.Bootloader
{
    /// <summary>
    /// Simple and effective stream cypher.
    /// </summary>
    public class IQRC4Encoder
    {
        /// <summary>
        /// Length of key byte field.
        /// </summary>
        public const int KeyBitLength = 8;

        public const int KeyLength = 256;

        private byte X;
        private byte Y;
        /// <summary>
        /// Both arrays hold 256 bytes; state is meaningful only after Init.
        /// </summary>
        private byte[] key = new byte[KeyLength];
        private byte[] state = new byte[KeyLength];

        public static readonly Random RandomKeyGenerator = new Random();


        /// <summary>
        /// Initialize encoder by fulfilling random key
        /// </summary>
        public IQRC4Encoder()
        {
            // The key bytes, X and Y are all drawn from the cryptographic random generator.
            RandomNumberGenerator.Fill(key);
            X = (byte)RandomNumberGenerator.GetInt32(0, 255);
            Y = (byte)RandomNumberGenerator.GetInt32(0, 255);
            Init(X, Y);
        }

        /// <summary>
        /// Initialize encoder by specified key and initial state 
        /// </summary>
        /// <param name="_Key"></param>
        /// <param name="_X"></param>
        /// <param name="_Y"></param>
        public IQRC4Encoder(byte[] _Key, byte _X, byte _Y)
        {
            // The caller's array is kept by reference, not copied, and its length is not checked
            // here; Init reads 256 entries, so a shorter key throws.
            key = _Key;
            Init(_X, _Y);
        }

        /// <summary>
        /// Initialize encoder by C String array in hexadecimal format
        /// </summary>
        /// <param name="fromString">C string array (created by SaveKeyDataToString)</param>
        public IQRC4Encoder(string fromString)
        {
            //Parse for key string
            string[] split_newline;
            int k = 0;

            split_newline = fromString.Split('\n');
            int index = 1;
            while (index < split_newline.Length && split_newline[index].StartsWith("0x") && k < KeyLength)
            {
                string[] splited_hex = split_newline[index].Split(", ".ToCharArray());
                foreach (string hexByte in splited_hex)
                {
                    if (hexByte.StartsWith("0x"))
                    {
                        key[k] = byte.Parse(hexByte.Replace("0x", ""), System.Globalization.NumberStyles.HexNumber);
                        k++;
                    }
                }
                index++;
            }
            // The loop stops on the "X, Y" header line, so one more step lands on the line holding
            // the values.
            index++;

            // Splitting on both ',' and ' ' turns "0x1f, 0x2a" into "0x1f", "", "0x2a", which is
            // why Y is element 2.
            string[] splited_x_y = split_newline[index].Split(", ".ToCharArray());
            X = byte.Parse(splited_x_y[0].Replace("0x", ""), System.Globalization.NumberStyles.HexNumber);
            Y = byte.Parse(splited_x_y[2].Replace("0x", ""), System.Globalization.NumberStyles.HexNumber);
            // The saved state section is ignored; Init rebuilds state from the key.
            Init(X, Y);
        }

        public string SaveKeyDataToString()
        {
            string output = "";
            output += "key\n";
            output += writeArrayToString(key);
            output += "X, Y\n";
            output += String.Format("0x{0:x2}, 0x{1:x2}\n", X, Y);
            output += "state\n";
            output += writeArrayToString(state);
            return output;
        }

        /// <summary>
        /// Writes 16 comma-separated hex values per line, with no comma after the array's last
        /// value. A 256-byte array gives 16 lines, and a shorter trailing group is flushed as its
        /// own line.
        /// </summary>
        private string writeArrayToString(byte[] array)
        {
            string output = "";
            byte n = 0;
            string buffer = "";
            for (int i = 0; i < array.Length; i++)
            {
                byte akey = array[i];
                buffer += (i != array.Length - 1) ? String.Format("0x{0:x2}, ", akey) : String.Format("0x{0:x2}", akey);
                n += 1;
                if (n == 16)
                {
                    n = 0;
                    output += buffer + "\n";
                    buffer = "";
                }
            }

            if (n != 0)
            {
                n = 0;
                output += buffer + "\n";
                buffer = "";
            }

            return output;
        }

        public byte[] Key
        {
            get { return key; }
            set
            {
                // Only this setter enforces the 256-byte length.
                if (value.Length != KeyLength)
                {
                    throw new ArgumentOutOfRangeException("Key length should be " + KeyLength);
                }
                key = value;
            }
        }

        public byte getX
        {
            get { return X; }
        }
        public byte getY
        {
            get { return Y; }
        }


        static void SwapBytes(byte[] array, int position1, int position2)
        {
            var tmpValue = array[position1];
            array[position1] = array[position2];
            array[position2] = tmpValue;
        }

        /// <summary>
        /// Initialize rc4-encoder state by specified x and y indices
        /// </summary>
        /// <param name="_X">x index</param>
        /// <param name="_Y">y index</param>
        public void Init(byte _X, byte _Y)
        {
            // Runs the key schedule: identity permutation, then for each i, k = (k + key[j] +
            // state[i]) mod 256 followed by a swap. Since both i and j run from 0 to 255, j always
            // equals i. X and Y are also reset to the given values.
            int j, k;
            for (int i = 0; i < KeyLength; i++)
            {
                state[i] = (byte)(i & 0xff);
            }

            X = _X;
            Y = _Y;
            j = 0;
            k = 0;

            for (int i = 0; i < KeyLength; i++)
            {
                k = (key[j] + state[i] + k) & 0xff;
                SwapBytes(state, i, k);
                j = (j + 1) & 0xff;
            }
        }

        /// <summary>
        /// For each byte, x advances by 1, y moves by state[x], the two entries swap, and the byte
        /// is XORed with state[(state[x] + state[y]) mod 256]. X, Y and state persist, so
        /// successive calls continue one stream; decrypting needs a fresh Init with the same key, X
        /// and Y.
        /// </summary>
        public void rc4(List<byte> buffer)
        {
            int j;
            int x, y;

            x = X;
            y = Y;

            for (int n = 0; n < buffer.Count; ++n)
            {
                x = (x + 1) & 0xff;
                y = (state[x] + y) & 0xff;

                SwapBytes(state, x, y);

                j = (state[x] + state[y]) & 0xff;
                buffer[n] ^= state[j];
            }
            X = (byte)x;
            Y = (byte)y;
        }
    }
}
