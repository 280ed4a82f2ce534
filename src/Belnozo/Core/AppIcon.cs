using System.Runtime.CompilerServices;

namespace Belnozo.Core;

/// <summary>
/// The game's icon, read from the embedded icon file, split into its tiles
/// and turned into RGBA pixels or PNG bytes for the window system.
/// </summary>
public static class AppIcon
{
    /// The icon file's manifest resource name.
    public const string Resource = "Belnozo.app-icon.ico";

    /// A size of the icon, whether its bytes are PNG, and those bytes.
    public readonly record struct Tile(int Size, bool Png, byte[] Data);

    /// The icon file's bytes, from the build's manifest resource.
    public static byte[] Ico()
    {
        using var stream = typeof(AppIcon).Assembly.GetManifestResourceStream(Resource)
            ?? throw new InvalidOperationException($"the build did not embed {Resource}");
        using var bytes = new System.IO.MemoryStream();
        stream.CopyTo(bytes);
        return bytes.ToArray();
    }

    /// Every tile in the icon file, each as PNG or as raw bitmap bytes.
    ///
    /// Throws InvalidDataException if `ico` is not an icon file at all (a
    /// short buffer or wrong magic) rather than returning an empty list.
    public static System.Collections.Generic.List<Tile> Tiles(byte[] ico)
    {
        // The header is six bytes: a zero reserved word, type 1 for an icon, then the tile count,
        // so anything shorter cannot hold a count.
        if (ico.Length < 2 * 3 || BitConverter.ToUInt16(ico, 0) != 0 || BitConverter.ToUInt16(ico, 2) != 1)
            throw new System.IO.InvalidDataException("not an icon file");
        int count = BitConverter.ToUInt16(ico, 4);
        var tiles = new System.Collections.Generic.List<Tile>(count);
        for (int i = 0; i < count; i++)
        {
            // Directory entries are 16 bytes each and start right after the six-byte header; tile
            // 2's entry sits at 6 + 32 = 38.
            int entry = 6 + 16 * i;
            // A width byte of 0 stands for 256, since one byte cannot hold it.
            int size = ico[entry] == 0 ? 256 : ico[entry];
            int length = BitConverter.ToInt32(ico, entry + 8);
            int at = BitConverter.ToInt32(ico, entry + 12);
            // An entry pointing past the buffer throws ArgumentOutOfRangeException here rather
            // than InvalidDataException.
            byte[] data = ico.AsSpan(at, length).ToArray();
            // PNG tiles are known by the first four bytes of the PNG signature; anything else is
            // treated as a bitmap header.
            bool png = data.Length >= 8 && data[0] == 137 && data[1] == 80 && data[2] == 78 && data[3] == 71;
            tiles.Add(new Tile(size, png, data));
        }
        return tiles;
    }

    /// Every bitmap tile of the icon as its size and RGBA pixel data. PNG
    /// tiles are dropped rather than decoded.
    public static System.Collections.Generic.List<(int Size, byte[] Rgba)> WindowImages()
    {
        var images = new System.Collections.Generic.List<(int, byte[])>();
        foreach (Tile tile in Tiles(Ico()))
            if (!tile.Png)
                images.Add((tile.Size, Rgba(tile)));
        return images;
    }

    /// A 32-bit bitmap tile's bottom-up BGRA pixels as top-down RGBA.
    public static byte[] Rgba(Tile tile)
    {
        byte[] e = tile.Data;
        // A bitmap tile's header height counts the colour rows and the mask together, so it is
        // twice the image's height: 64 for a 32-pixel tile.
        int width = BitConverter.ToInt32(e, 4), height = BitConverter.ToInt32(e, 8) / 2;
        int depth = BitConverter.ToUInt16(e, 14);
        if (tile.Png || height != tile.Size || width != tile.Size || depth != 32)
            throw new System.IO.InvalidDataException(
                $"the {tile.Size} tile is not a 32-bit {tile.Size}-pixel bitmap");
        // The bitmap's rows are bottom-up and its pixels BGRA; both are put
        // right here, with the image's width and height unchanged.
        var rgba = new byte[width * height * 4];
        for (int y = 0; y < height; y++)
        {
            // The pixel rows start right after the header, whose own size is its first field;
            // output row y reads source row height - 1 - y, which turns the image upright.
            int source = BitConverter.ToInt32(e, 0) + (height - 1 - y) * width * 4;
            for (int x = 0; x < width; x++)
            {
                int i = source + x * 4, o = (y * width + x) * 4;
                // BGRA to RGBA swaps the first and third bytes; alpha stays last.
                rgba[o] = e[i + 2];
                rgba[o + 1] = e[i + 1];
                rgba[o + 2] = e[i];
                rgba[o + 3] = e[i + 3];
            }
        }
        return rgba;
    }

    /// RGBA pixels as a PNG, hand-packed with a stored-blocks zlib stream.
    public static byte[] Png(byte[] rgba, int width, int height)
    {
        // Each scanline is filter byte 0 (none) followed by its RGBA.
        var raw = new byte[height * (1 + width * 4)];
        for (int y = 0; y < height; y++)
        {
            raw[y * (1 + width * 4)] = 0;
            Buffer.BlockCopy(rgba, y * width * 4, raw, y * (1 + width * 4) + 1, width * 4);
        }

        using var png = new System.IO.MemoryStream();
        png.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        var header = new byte[13];
        WriteBigEndian(header, 0, width);
        WriteBigEndian(header, 4, height);
        header[8] = 8; // bits per sample
        header[9] = 6; // RGBA
        header[10] = 0; header[11] = 0; header[12] = 0; // deflate, filter 0, no interlace
        PngChunk(png, "IHDR", header);
        PngChunk(png, "IDAT", Zlib(raw));
        PngChunk(png, "IEND", []);
        return png.ToArray();
    }

    private static void PngChunk(System.IO.Stream into, string type, byte[] data)
    {
        var length = new byte[4];
        WriteBigEndian(length, 0, data.Length);
        into.Write(length);
        byte[] tag = System.Text.Encoding.ASCII.GetBytes(type);
        into.Write(tag);
        into.Write(data);
        // The chunk CRC covers the type tag and the data but not the length, and starts from all
        // ones and is inverted at the end.
        uint crc = Crc32(tag, 0xFFFFFFFFu);
        crc = Crc32(data, crc) ^ 0xFFFFFFFFu;
        var check = new byte[4];
        WriteBigEndian(check, 0, (int)crc);
        into.Write(check);
    }

    /// zlib, as stored (uncompressed deflate) blocks - no compressor needed
    /// for an icon's own bytes.
    private static byte[] Zlib(byte[] data)
    {
        using var z = new System.IO.MemoryStream();
        // 0x78 0x01 is a zlib header for a 32K window with no preset dictionary; its check bits
        // make it divisible by 31.
        z.WriteByte(0x78); z.WriteByte(0x01);
        int at = 0;
        // The loop runs at least once, so empty data still gives one final empty stored block.
        do
        {
            // A stored block holds at most 65535 bytes, the most its 16-bit length can say.
            int length = System.Math.Min(65535, data.Length - at);
            bool last = at + length >= data.Length;
            z.WriteByte(last ? (byte)1 : (byte)0);
            z.WriteByte((byte)(length & 0xFF)); z.WriteByte((byte)(length >> 8));
            // The length is followed by its one's complement, both little-endian, as stored blocks
            // require.
            z.WriteByte((byte)(~length & 0xFF)); z.WriteByte((byte)((~length >> 8) & 0xFF));
            z.Write(data, at, length);
            at += length;
        } while (at < data.Length);
        uint a = 1, b = 0;
        // The Adler-32 sum of the uncompressed bytes, taken modulo 65521 at each step so it never
        // overflows.
        foreach (byte byteValue in data) { a = (a + byteValue) % 65521; b = (b + a) % 65521; }
        var tail = new byte[4];
        WriteBigEndian(tail, 0, (int)((b << 16) | a));
        z.Write(tail);
        return z.ToArray();
    }

    private static uint Crc32(byte[] data, uint crc)
    {
        foreach (byte b in data)
        {
            crc ^= b;
            for (int i = 0; i < 8; i++) crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xEDB88320u : crc >> 1;
        }
        return crc;
    }

    private static void WriteBigEndian(byte[] into, int at, int value)
    {
        into[at] = (byte)(value >> 24); into[at + 1] = (byte)(value >> 16);
        into[at + 2] = (byte)(value >> 8); into[at + 3] = (byte)value;
    }
}
