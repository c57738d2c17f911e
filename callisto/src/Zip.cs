/*
 * Produces and reads zlib framing around .NET's DeflateStream, which handles only the raw deflate
 * body. Compress writes a two-byte header, the deflate data, then the Adler-32 of the input, most
 * significant byte first. Decompress checks only the two header bytes and inflates what follows.
 */
using System;
using System.IO;
using System.IO.Compression;

namespace callisto
{
    /// <summary>
    /// zlib streams (2-byte header, deflate data, Adler-32 of the plain bytes), as compressed
    /// packets carry them.
    /// </summary>
    static class Zip
    {
        public static byte[] Compress(byte[] data)
        {
            using (MemoryStream ms = new MemoryStream())
            {
                // These two bytes pass the header checks in Decompress: the low nibble of 0x78 is
                // 8, and 0x789C = 30876 = 31 × 996.
                ms.WriteByte(0x78);
                ms.WriteByte(0x9C);

                // leaveOpen is true, so disposing the DeflateStream flushes its final block
                // without closing ms, which still has to take the checksum.
                using (DeflateStream ds = new DeflateStream(ms, CompressionMode.Compress, true))
                    ds.Write(data, 0, data.Length);

                uint adler = Adler32(data);
                ms.WriteByte((byte)(adler >> 24));
                ms.WriteByte((byte)(adler >> 16));
                ms.WriteByte((byte)(adler >> 8));
                ms.WriteByte((byte)adler);
                return ms.ToArray();
            }
        }

        public static byte[] Decompress(byte[] data)
        {
            // Fewer than 6 bytes cannot hold the header plus the 4-byte checksum; the two header
            // bytes read as one big-endian number must also be a multiple of 31.
            if (data.Length < 6 || (data[0] & 0x0F) != 8 || ((data[0] << 8) | data[1]) % 31 != 0)
                throw new InvalidDataException("not a zlib stream");

            // Skips the header; the inflater stops at the end of the deflate data, so the trailing
            // checksum bytes do not come out as output.
            using (MemoryStream input = new MemoryStream(data, 2, data.Length - 2))
            using (DeflateStream ds = new DeflateStream(input, CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream())
            {
                ds.CopyTo(output);
                return output.ToArray();
            }
        }

        private static uint Adler32(byte[] data)
        {
            // Both sums are kept modulo 65521. For the single byte 1: a = 2, b = 2, so the result
            // is (2 << 16) | 2 = 131074. Empty input gives 1.
            uint a = 1, b = 0;

            foreach (byte d in data)
            {
                a = (a + d) % 65521;
                b = (b + a) % 65521;
            }

            return (b << 16) | a;
        }
    }
}
