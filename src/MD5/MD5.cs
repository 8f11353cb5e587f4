/*
 * Computes the MD5 digest of a string's UTF-8 bytes in plain managed code. Setting Value runs
 * Digest at once and stores the result as uppercase hex in FingerPrint, so FingerPrint follows
 * each assignment. Digest pads the message, mixes each 64-byte block into a four-word state using
 * the sine table and the shift amounts, and writes the state out little-endian.
 */
using System;
using System.Text;

namespace MD5
{
    /// <summary>
    /// The RFC 1321 message digest of a text's UTF-8 bytes. Setting Value computes it, and
    /// FingerPrint gives it as 32 uppercase hex digits.
    /// </summary>
    public class MD5
    {
        // Left-rotation amounts: four for each of the four rounds.
        private static readonly int[] Shifts = { 7, 12, 17, 22, 5, 9, 14, 20, 4, 11, 16, 23, 6, 10, 15, 21 };
        // T[i] is the integer part of 4294967296 * abs(sin(i + 1)).
        private static readonly uint[] T = BuildSineTable();

        private string value;

        public string Value
        {
            get { return this.value; }
            set
            {
                // The field is set before hashing. A null, which Encoding.GetBytes rejects with
                // ArgumentNullException, therefore leaves Value null while FingerPrint keeps its
                // old digest.
                this.value = value;
                StringBuilder hex = new StringBuilder(32);
                foreach (byte b in Digest(Encoding.UTF8.GetBytes(value)))
                    hex.Append(b.ToString("X2"));
                this.FingerPrint = hex.ToString();
            }
        }

        public string FingerPrint { get; private set; }

        private static uint[] BuildSineTable()
        {
            uint[] table = new uint[64];
            for (int i = 0; i < 64; i++)
                table[i] = (uint)Math.Floor(Math.Abs(Math.Sin(i + 1)) * 4294967296.0);
            return table;
        }

        private static byte[] Digest(byte[] message)
        {
            // The message is followed by a 1 bit, zeros up to 56 bytes modulo 64, then its length
            // in bits as 8 little-endian bytes.
            byte[] padded = new byte[(message.Length + 8) / 64 * 64 + 64];
            // The padded length is the next multiple of 64 with room for the 0x80 byte and the 8
            // length bytes. A 55-byte message gives (55+8)/64*64+64 = 64, while 56 bytes give 128
            // because 56+1+8 exceeds 64.
            Buffer.BlockCopy(message, 0, padded, 0, message.Length);
            padded[message.Length] = 0x80;
            ulong bitLength = (ulong)message.Length * 8;
            for (int i = 0; i < 8; i++)
                padded[padded.Length - 8 + i] = (byte)(bitLength >> (8 * i));

            uint[] state = { (uint)MD5InitializerConstant.A, (uint)MD5InitializerConstant.B, (uint)MD5InitializerConstant.C, (uint)MD5InitializerConstant.D };
            uint[] x = new uint[16];
            for (int block = 0; block < padded.Length; block += 64)
            {
                // Each block is read as sixteen little-endian words, so the bytes 01 02 03 04
                // become 0x04030201.
                for (int i = 0; i < 16; i++)
                    x[i] = (uint)(padded[block + i * 4] | padded[block + i * 4 + 1] << 8 | padded[block + i * 4 + 2] << 16 | padded[block + i * 4 + 3] << 24);

                uint a = state[0], b = state[1], c = state[2], d = state[3];
                for (int i = 0; i < 64; i++)
                {
                    uint f;
                    int k;
                    switch (i / 16)
                    {
                        case 0: f = (b & c) | (~b & d); k = i; break;
                        case 1: f = (b & d) | (c & ~d); k = (5 * i + 1) % 16; break;
                        case 2: f = b ^ c ^ d; k = (3 * i + 5) % 16; break;
                        default: f = c ^ (b | ~d); k = 7 * i % 16; break;
                    }
                    // uint arithmetic wraps modulo 2^32 in the default unchecked context, which
                    // the algorithm relies on.
                    uint sum = a + f + T[i] + x[k];
                    // Row i/16 of Shifts holds the four amounts of the current round, and i%4
                    // cycles through them: step 21 uses Shifts[5], which is 9.
                    int s = Shifts[i / 16 * 4 + i % 4];
                    a = d;
                    d = c;
                    c = b;
                    b += (sum << s) | (sum >> (32 - s));
                }
                state[0] += a;
                state[1] += b;
                state[2] += c;
                state[3] += d;
            }

            byte[] digest = new byte[16];
            for (int i = 0; i < 16; i++)
                digest[i] = (byte)(state[i / 4] >> (8 * (i % 4)));
            return digest;
        }
    }
}
