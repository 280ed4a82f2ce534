/*
 * Writes an RGB pixel buffer to disk as a PNG. Write emits the signature, then an IHDR chunk, then
 * one IDAT chunk holding every zlib-compressed scanline, then IEND, in that order. Chunk frames
 * each payload with its big-endian length, its type and a CRC-32 computed from CrcTable, and
 * BigEndian packs every four-byte integer the format needs.
 */
using System.IO.Compression;
using System.Text;

namespace Belnozo.World;

/// <summary>
/// PNG writer for the probes' debug maps. 8-bit truecolour, no interlace, and
/// all pixel data in a single IDAT chunk.
/// </summary>
public static class PngFile
{
    private static readonly uint[] CrcTable = BuildCrcTable();

    /// <summary>Write an rgb buffer (width * height * 3 bytes, row-major) out as a PNG.</summary>
    public static void Write(string path, int width, int height, byte[] rgb)
    {
        using FileStream png = File.Create(path);
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        // Bytes 10 to 12 stay zero, which selects the default compression, filter and interlace
        // methods.
        byte[] head = new byte[13];
        BigEndian(head, 0, (uint)width);
        BigEndian(head, 4, (uint)height);
        head[8] = 8;
        head[9] = 2;   // truecolour, no alpha, standard filtering, no interlace
        Chunk(png, "IHDR", head);

        using (MemoryStream encoded = new MemoryStream())
        {
            // leaveOpen keeps encoded usable after the zlib stream is disposed. Disposing it at
            // the end of this block flushes the final deflate data, so ToArray sees the complete
            // stream.
            using (ZLibStream deflate = new ZLibStream(encoded, CompressionLevel.Optimal, leaveOpen: true))
            {
                for (int row = 0; row < height; row++)
                {
                    // Every scanline must begin with a filter-type byte, so a 3x2 image compresses
                    // 2 rows of 1+9 bytes each.
                    deflate.WriteByte(0);   // per-row filter: none
                    deflate.Write(rgb, row * width * 3, width * 3);
                }
            }
            Chunk(png, "IDAT", encoded.ToArray());
        }
        Chunk(png, "IEND", Array.Empty<byte>());
    }

    private static void Chunk(Stream to, string type, byte[] data)
    {
        byte[] length = new byte[4];
        BigEndian(length, 0, (uint)data.Length);
        to.Write(length);
        byte[] name = Encoding.ASCII.GetBytes(type);
        to.Write(name);
        to.Write(data);
        uint crc = 0xFFFFFFFFu;
        // The CRC covers the type and data bytes but not the length field.
        foreach (byte b in name) crc = CrcTable[(int)((crc ^ b) & 0xFF)] ^ (crc >> 8);
        foreach (byte b in data) crc = CrcTable[(int)((crc ^ b) & 0xFF)] ^ (crc >> 8);
        byte[] checkSum = new byte[4];
        BigEndian(checkSum, 0, crc ^ 0xFFFFFFFFu);
        to.Write(checkSum);
    }

    private static void BigEndian(byte[] into, int at, uint value)
    {
        into[at] = (byte)(value >> 24);
        into[at + 1] = (byte)(value >> 16);
        into[at + 2] = (byte)(value >> 8);
        into[at + 3] = (byte)value;
    }

    private static uint[] BuildCrcTable()
    {
        uint[] table = new uint[256];
        for (uint n = 0; n < 256; n++)
        {
            uint c = n;
            // This is the reflected CRC-32 polynomial that PNG chunk checksums use.
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            table[n] = c;
        }
        return table;
    }
}
