/*
 * Computes byte-array checksums: a table-driven CRC-8 and the standard reflected CRC-32
 * (polynomial 0xEDB88320, initial value all ones, final inversion), plus a HashAlgorithm wrapper
 * around that CRC-32. Crc8 and Crc32Original build their 256-entry tables once in static
 * constructors. Crc32 buffers every byte it is given and checksums the whole buffer when the hash
 * is finished.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace TuyaSmart.Util
{
    public static class Crc8
    {
        /// <summary>
        /// Table for the default polynomial, built once; any other polynomial gets a fresh table on
        /// every call.
        /// </summary>
        private static byte[] defaultPolyTable;
        const byte defaultPoly = 0xD5;

        static Crc8()
        {
            defaultPolyTable = BuildTable(defaultPoly, new byte[256]);
        }

        /// <summary>
        ///     Computes the CRC checksum of the given buffer.
        /// </summary>
        public static byte ComputeChecksum(byte[] buffer, int length, byte poly = defaultPoly)
        {
            byte[] table = (poly == defaultPoly) ? defaultPolyTable : BuildTable(poly, new byte[256]);
            byte crc = 0;
            // A null buffer, or one shorter than length, yields 0 instead of an error, as does a
            // length of zero or less.
            if (buffer != null && buffer.Length >= length)
            {
                for (int i = 0; i < length; i++)
                {
                    // MSB-first with initial value 0 and no final XOR; the table lookup stands in
                    // for eight bitwise shift steps per byte.
                    crc = table[crc ^ buffer[i]];
                }
            }
            return crc;
        }

        private static byte[] BuildTable(byte poly, byte[] table)
        {
            for (int i = 0; i < 256; i++)
            {
                var temp = (byte)i;
                for (int j = 0; j < 8; j++)
                {
                    // Example: for i = 1 the bit reaches 0x80 after seven shifts, and the eighth
                    // shift pushes it out of the byte, leaving 0x00 ^ 0xD5, so table[1] is 0xD5.
                    if ((temp & (1 << 7)) != 0)
                    {
                        temp = (byte)((temp << 1) ^ poly);
                    }
                    else
                    {
                        temp <<= 1;
                    }
                }
                table[i] = temp;
            }
            return table;
        }
    }

    public static class Crc32Original
    {
        static uint[] table;

        static Crc32Original()
        {
            uint poly = 0xEDB88320;
            table = new uint[256];
            uint temp = 0;
            for (uint i = 0; i < table.Length; ++i)
            {
                temp = i;
                for (int j = 8; j > 0; --j)
                {
                    if ((temp & 1) == 1)
                    {
                        temp = (temp >> 1) ^ poly;
                    }
                    else
                    {
                        temp >>= 1;
                    }
                }
                table[i] = temp;
            }
        }


        public static uint ComputeChecksum(byte[] bytes)
        {
            uint crc = 0xffffffff;
            for (int i = 0; i < bytes.Length; ++i)
            {
                byte index = (byte)(((crc) & 0xff) ^ bytes[i]);
                crc = (crc >> 8) ^ table[index];
            }
            return ~crc;
        }

        public static byte[] ComputeChecksumBytes(byte[] bytes)
        {
            // BitConverter uses the machine's byte order, so on little-endian hosts these bytes
            // are the reverse of Crc32's big-endian hash.
            return BitConverter.GetBytes(ComputeChecksum(bytes));
        }
    }

    /// <summary>
    /// Crc32Original's CRC-32 as a HashAlgorithm, whose hash is the checksum's four bytes in
    /// big-endian order, as device frames carry it.
    /// </summary>
    public class Crc32 : HashAlgorithm
    {
        private MemoryStream data = new MemoryStream();

        public Crc32()
        {
            HashSizeValue = 32;
        }

        public override void Initialize()
        {
            // Replaces the buffer so that bytes from an earlier hash are not mixed into the next
            // one.
            data = new MemoryStream();
        }

        protected override void HashCore(byte[] array, int ibStart, int cbSize)
        {
            data.Write(array, ibStart, cbSize);
        }

        protected override byte[] HashFinal()
        {
            return UInt32ToBigEndianBytes(Crc32Original.ComputeChecksum(data.ToArray()));
        }

        /// <summary>
        /// The checksum of the first length bytes of data.
        /// </summary>
        public static uint Compute(byte[] data, int length)
        {
            var bytes = new byte[length];
            // Throws if length exceeds the length of data.
            Array.Copy(data, bytes, length);
            return Crc32Original.ComputeChecksum(bytes);
        }

        public static byte[] UInt32ToBigEndianBytes(uint value)
        {
            // Most significant byte first: 0x12345678 becomes 12 34 56 78.
            return new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value };
        }
    }
}
