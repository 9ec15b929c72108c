/*
 * Builds an all-white 24-bit RGB PNG of the requested size in memory. Png builds one raw row and
 * writes it height times into a raw deflate stream, while it keeps the two Adler-32 sums over the
 * same bytes. It then wraps the deflate data in a zlib stream: a two-byte header, the data, then
 * the checksum. Finally it assembles the file from a fixed signature and the IHDR, IDAT and IEND
 * chunks. Each chunk goes through WriteChunk, which adds the length and a CRC-32 over the type and
 * data. All numbers are written big-endian by WriteUInt.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace Common.Controls
{
    /// <summary>A blank (white) PNG of a given size, the photo a camera without a device takes.</summary>
    public static class PlaceholderImage
    {
        public static byte[] Png(int width, int height)
        {
            // Each row is a filter byte (0) and white RGB pixels.
            var row = new byte[1 + width * 3];
            for (var i = 1; i < row.Length; i++)
                row[i] = 0xFF;
            var deflated = new MemoryStream();
            // The two running sums of Adler-32, which starts at a = 1 and b = 0.
            uint a = 1, b = 0;
            // The stream is left open so its compressed bytes can still be copied after disposing
            // flushes the last block. That copy must come after this block ends.
            using (var deflate = new DeflateStream(deflated, CompressionLevel.Optimal, true))
            {
                for (var y = 0; y < height; y++)
                {
                    deflate.Write(row, 0, row.Length);
                    foreach (var value in row)
                    {
                        // The sums cover every uncompressed byte, filter bytes included, exactly
                        // as they were fed to the deflate stream.
                        a = (a + value) % 65521;
                        b = (b + a) % 65521;
                    }
                }
            }
            var zlib = new MemoryStream();
            zlib.WriteByte(0x78);
            zlib.WriteByte(0x9C);
            deflated.WriteTo(zlib);
            // Packs b into the high 16 bits and a into the low 16 bits, as Adler-32 requires.
            WriteUInt(zlib, (b << 16) | a);

            var header = new MemoryStream();
            WriteUInt(header, (uint)width);
            WriteUInt(header, (uint)height);
            header.Write(new byte[] { 8, 2, 0, 0, 0 }, 0, 5); // 8 bits, RGB, deflate, no filter, no interlace

            var png = new MemoryStream();
            // The fixed eight-byte file signature comes before all chunks.
            png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
            WriteChunk(png, "IHDR", header.ToArray());
            WriteChunk(png, "IDAT", zlib.ToArray());
            WriteChunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        static void WriteChunk(Stream stream, string type, byte[] data)
        {
            // The length counts only the data, not the type or the CRC.
            WriteUInt(stream, (uint)data.Length);
            var typeAndData = new byte[4 + data.Length];
            Encoding.ASCII.GetBytes(type).CopyTo(typeAndData, 0);
            data.CopyTo(typeAndData, 4);
            stream.Write(typeAndData, 0, typeAndData.Length);
            // The CRC covers the four type bytes and the data, which is why both are copied into
            // one buffer.
            WriteUInt(stream, Crc32(typeAndData));
        }

        static void WriteUInt(Stream stream, uint value)
        {
            // Writes the most significant byte first.
            stream.Write(new[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value }, 0, 4);
        }

        static uint Crc32(byte[] data)
        {
            // The standard reflected CRC-32: the register starts all ones, each byte is shifted
            // through bit by bit, and the result is inverted at the end.
            var crc = 0xFFFFFFFFu;
            foreach (var value in data)
            {
                crc ^= value;
                for (var k = 0; k < 8; k++)
                    crc = (crc & 1) != 0 ? 0xEDB88320u ^ (crc >> 1) : crc >> 1;
            }
            return ~crc;
        }
    }
}
