/*
 * Converts between bytes and RFC 4648 Base32 text by streaming bits through an int buffer.
 * Encoding shifts in 8 bits per byte and writes 5-bit groups; decoding shifts in 5 bits per
 * character and writes whole bytes.
 */
using System.Collections.Generic;
using System.Text;

namespace Intelledox.Common
{
    /// <summary>
    /// Base32 of RFC 4648, the form of the secrets that authenticator apps read.
    /// </summary>
    public static class Base32Encoding
    {
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ234567";

        public static string ToString(byte[] input)
        {
            var text = new StringBuilder();
            int buffer = 0, bits = 0;
            foreach (byte b in input)
            {
                buffer = (buffer << 8) | b;
                // While five or more unread bits remain, their top five index the alphabet; later
                // shifts may push high bits out of the int, but only the low unread bits are ever
                // read.
                for (bits += 8; bits >= 5; bits -= 5)
                {
                    text.Append(Alphabet[(buffer >> (bits - 5)) & 31]);
                }
            }
            if (bits > 0)
            {
                // The last 1 to 4 bits are left-aligned with zero fill. For one byte 0x66, the top
                // five bits 01100 give 'M', the last three bits 110 become 11000 and give 'Y', and
                // padding makes "MY======".
                text.Append(Alphabet[(buffer << (5 - bits)) & 31]);
            }
            return text.Append('=', (8 - text.Length % 8) % 8).ToString();
        }

        /// <summary>
        /// Reads Base32 in either case, with or without padding.
        /// </summary>
        public static byte[] ToBytes(string input)
        {
            var bytes = new List<byte>();
            int buffer = 0, bits = 0;
            foreach (char c in input.TrimEnd('=').ToUpperInvariant())
            {
                buffer = (buffer << 5) | Alphabet.IndexOf(c);
                bits += 5;
                // Leftover bits that never fill a byte are dropped, so the zero fill that ToString
                // adds yields no extra byte.
                if (bits >= 8)
                {
                    bits -= 8;
                    bytes.Add((byte)(buffer >> bits));
                }
            }
            return bytes.ToArray();
        }
    }
}
