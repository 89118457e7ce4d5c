/*
 * Builds a 256-entry lookup table once, on first use of the class, then folds each file byte into
 * a running register through it; Compare checks a file against stored text.
 */
using System.IO;

namespace DarkPatcher
{
    /// <summary>
    /// CRC-32 (the IEEE polynomial of zip and PNG) of a file's bytes, as eight hex digits.
    /// </summary>
    public static class Crc32
    {
        private static readonly uint[] table = MakeTable();

        /// <summary>
        /// Entry i is i shifted right eight times, with the reflected polynomial xored in whenever
        /// a 1 bit falls out.
        /// </summary>
        private static uint[] MakeTable()
        {
            uint[] result = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint value = i;
                for (int bit = 0; bit < 8; bit++)
                {
                    value = (value & 1) != 0 ? 0xEDB88320 ^ (value >> 1) : value >> 1;
                }
                result[i] = value;
            }
            return result;
        }

        public static string Calculate(string file)
        {
            // The register starts as all ones and is inverted at the end; X8 gives eight uppercase
            // hex digits with leading zeros, so Compare matches only uppercase text.
            uint crc = 0xFFFFFFFF;
            byte[] buffer = new byte[65536];
            int read;

            using (FileStream stream = File.OpenRead(file))
            {
                while ((read = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    for (int i = 0; i < read; i++)
                    {
                        crc = table[(crc ^ buffer[i]) & 0xFF] ^ (crc >> 8);
                    }
                }
            }

            return (~crc).ToString("X8");
        }

        public static bool Compare(string text, string file)
        {
            return Calculate(file) == text;
        }
    }
}
