namespace Belnozo.Rendering;

/// <summary>
/// A PNG read into rows of red-green-blue-alpha bytes. The game's GL calls
/// take raw bytes and a size, so this is the reader.
///
/// Only these layouts are read: eight bits a channel, non-interlaced,
/// greyscale or colour with or without alpha, with a palette. Other layouts
/// get a plain exception saying so rather than a crash.
/// </summary>
public static class PngReader
{
    /// <param name="Rgba">Row by row, left to right, top to bottom - red, green,
    /// blue and alpha for every pixel, in that order.</param>
    public readonly record struct Image(int Width, int Height, byte[] Rgba);

    /// <summary>The largest width or height that is read.</summary>
    public const int MaxSide = 8192;

    /// <summary>Read the PNG in a file.</summary>
    public static Image Load(string path) =>
        Read(File.ReadAllBytes(path));

    /// <summary>Read a PNG's chunks and put its pixels in rows of red, green,
    /// blue and alpha. A palette's alphas come from its tRNS chunk.</summary>
    public static Image Read(ReadOnlySpan<byte> file)
    {
        if (file.Length < Signature.Length + 12 ||
            !file[..Signature.Length].SequenceEqual(Signature))
            throw new InvalidDataException("not a PNG file");

        int width = 0, height = 0, bitsPerChannel = 0, colourType = -1;
        byte[]? palette = null, paletteAlpha = null;
        var pixels = new MemoryStream();

        int i = Signature.Length;
        while (i + 12 <= file.Length)
        {
            // The checked cast throws OverflowException on a length above int.MaxValue, so no
            // negative size goes on to the slice.
            int size = checked((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(file[i..]));
            string type = System.Text.Encoding.ASCII.GetString(file.Slice(i + 4, 4));
            // Twelve bytes frame each chunk: the length, the type, and four trailing bytes after
            // the data.
            if (size < 0 || i + 12 + size > file.Length)
                throw new InvalidDataException("a PNG chunk runs past the end of the file");
            var data = file.Slice(i + 8, size);

            switch (type)
            {
                case "IHDR":
                    if (size < 13) throw new InvalidDataException("a PNG header is too short");
                    width = checked((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data));
                    height = checked((int)System.Buffers.Binary.BinaryPrimitives.ReadUInt32BigEndian(data[4..]));
                    bitsPerChannel = data[8];
                    colourType = data[9];
                    if (width <= 0 || height <= 0 || width > MaxSide || height > MaxSide)
                        throw new InvalidDataException($"a PNG of {width} x {height} is not one this reads");
                    if (bitsPerChannel != 8)
                        throw new NotSupportedException($"a PNG of {bitsPerChannel} bits a channel is not one this reads (8 only)");
                    if (data[10] != 0 || data[11] != 0)
                        throw new NotSupportedException("a PNG with an unknown compression or filter method");
                    if (data[12] != 0)
                        throw new NotSupportedException("an interlaced PNG is not one this reads");
                    break;
                case "PLTE":
                    palette = data.ToArray();
                    break;
                case "tRNS":
                    // Only the palette layout uses these alphas. A later PLTE or tRNS replaces an
                    // earlier one.
                    paletteAlpha = data.ToArray();
                    break;
                case "IDAT":
                    // The zlib stream can run across several IDAT chunks, so they are joined in
                    // file order.
                    pixels.Write(data);
                    break;
            }
            // Nothing after IEND is read. Chunk types with no case are stepped over.
            if (type == "IEND") break;
            i += 12 + size;
        }

        if (colourType < 0)
            throw new InvalidDataException("a PNG with no header");
        int channels = colourType switch
        {
            0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4,
            _ => throw new NotSupportedException($"a PNG of colour type {colourType} is not one this reads"),
        };
        // This check waits until after the loop because PLTE may come before or after IHDR.
        if (colourType == 3 && palette == null)
            throw new InvalidDataException("a palette PNG with no palette");

        // The pixels arrive deflated and filtered - each row's first byte names
        // the filter this applies to undo it with. They are held whole rather
        // than row by row: the filter reaches the row above as well as the
        // pixels beside.
        int rowBytes = checked(width * channels);
        // Each row gains one leading filter byte. A 16 by 16 image of type 6 has 64 bytes a row,
        // 65 with the filter byte, 1040 in all.
        var data_ = new byte[checked((rowBytes + 1) * height)];
        // Writing left the stream at its end, so it is rewound before inflating.
        pixels.Position = 0;
        using (var inflate = new System.IO.Compression.ZLibStream(pixels, System.IO.Compression.CompressionMode.Decompress))
        {
            int got = 0;
            // Read may return fewer bytes than asked for, so this loops until every row is filled.
            // Anything inflated past that is not read.
            while (got < data_.Length)
            {
                int n = inflate.Read(data_, got, data_.Length - got);
                if (n <= 0) throw new InvalidDataException("a PNG whose pixels end early");
                got += n;
            }
        }
        var raw = new byte[rowBytes * height];
        for (int row = 0; row < height; row++)
        {
            int filter = data_[row * (rowBytes + 1)];
            int source = row * (rowBytes + 1) + 1, dest = row * rowBytes;
            // This is negative on row 0, but it is only used when row > 0.
            int above = dest - rowBytes;
            for (int n = 0; n < rowBytes; n++)
            {
                // the byte to its left was unfiltered already, so the pixel
                // beside this one is read from the row as it stands
                int a = n >= channels ? raw[dest + n - channels] : 0;
                int b = row > 0 ? raw[above + n] : 0;
                int c = row > 0 && n >= channels ? raw[above + n - channels] : 0;
                int value = data_[source + n];
                // The cast to byte wraps modulo 256, which the filter sums rely on: a stored 250
                // with 10 to its left gives 260, kept as 4.
                raw[dest + n] = (byte)(filter switch
                {
                    0 => value,
                    1 => value + a,
                    2 => value + b,
                    3 => value + (a + b) / 2,
                    4 => value + Paeth(a, b, c),
                    _ => throw new InvalidDataException($"a PNG row with filter {filter}"),
                });
            }
        }

        // Every layout is turned into red, green, blue and alpha.
        var rgba = new byte[checked(width * height * 4)];
        for (int n = 0; n < width * height; n++)
        {
            int s = n * channels, d = n * 4;
            switch (colourType)
            {
                case 0: rgba[d] = rgba[d + 1] = rgba[d + 2] = raw[s]; rgba[d + 3] = 255; break;
                case 2: rgba[d] = raw[s]; rgba[d + 1] = raw[s + 1]; rgba[d + 2] = raw[s + 2]; rgba[d + 3] = 255; break;
                case 3:
                {
                    int index = raw[s];
                    // A palette may hold fewer than 256 entries, so the index is checked against
                    // its length.
                    if (index * 3 + 2 >= palette!.Length) throw new InvalidDataException("a palette PNG pixel past its palette");
                    rgba[d] = palette[index * 3]; rgba[d + 1] = palette[index * 3 + 1]; rgba[d + 2] = palette[index * 3 + 2];
                    // Palette entries with no tRNS alpha are opaque.
                    rgba[d + 3] = paletteAlpha != null && index < paletteAlpha.Length ? paletteAlpha[index] : (byte)255;
                    break;
                }
                case 4: rgba[d] = rgba[d + 1] = rgba[d + 2] = raw[s]; rgba[d + 3] = raw[s + 1]; break;
                // Only colour type 6 reaches here, since the channel switch rejects every other
                // type.
                default: rgba[d] = raw[s]; rgba[d + 1] = raw[s + 1]; rgba[d + 2] = raw[s + 2]; rgba[d + 3] = raw[s + 3]; break;
            }
        }

        return new Image(width, height, rgba);
    }

    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    private static int Paeth(int a, int b, int c)
    {
        int p = a + b - c;
        int da = Math.Abs(p - a), db = Math.Abs(p - b), dc = Math.Abs(p - c);
        // Ties go to a, then b, then c. For a=10, b=20, c=15: p is 15, da and db are 5, dc is 0,
        // so c wins.
        return da <= db && da <= dc ? a : db <= dc ? b : c;
    }

    /// <summary>Trim an image down to the pixels whose alpha is above
    /// <paramref name="alphaAbove"/> and return what is left, centred in a
    /// square with a small margin. An image with no such pixels comes back
    /// as it was.</summary>
    public static Image CropToContent(Image source, int alphaAbove = 12)
    {
        // The bounds start past either end so the first visible pixel sets all four. A right still
        // below 0 means nothing was visible.
        int left = source.Width, top = source.Height;
        int right = -1, bottom = -1;
        for (int y = 0; y < source.Height; y++)
        for (int x = 0; x < source.Width; x++)
            if (source.Rgba[(y * source.Width + x) * 4 + 3] > alphaAbove)
            {
                if (x < left) left = x;
                if (x > right) right = x;
                if (y < top) top = y;
                if (y > bottom) bottom = y;
            }
        if (right < 0) return source;
        int w = right - left + 1, h = bottom - top + 1;

        // a little breathing room either side, in a square, with the content
        // in the middle of it
        int side = Math.Max(w, h); side += Math.Max(2, side / 25);
        // A new array is all zero, so the margin is transparent black.
        var rgba = new byte[side * side * 4];
        int ox = (side - w) / 2, oy = (side - h) / 2;
        for (int y = 0; y < h; y++)
            Buffer.BlockCopy(source.Rgba, ((top + y) * source.Width + left) * 4,
                             rgba, ((oy + y) * side + ox) * 4, w * 4);
        return new Image(side, side, rgba);
    }

    /// <summary>
    /// A square at the side it is asked for, area-resampled; an image already
    /// that size comes back as it was.
    ///
    /// Colour is averaged weighted by coverage, and coverage is averaged on its
    /// own, so transparent pixels do not darken the colour of the ones beside
    /// them.
    /// </summary>
    public static Image Shrink(Image source, int side)
    {
        if (side <= 0) throw new ArgumentOutOfRangeException(nameof(side));
        if (source.Width == side && source.Height == side) return source;

        var rgba = new byte[side * side * 4];
        double sw = (double)source.Width / side, sh = (double)source.Height / side;
        for (int y = 0; y < side; y++)
        for (int x = 0; x < side; x++)
        {
            double left = x * sw, right = (x + 1) * sw;
            double top = y * sh, bottom = (y + 1) * sh;
            double red = 0, green = 0, blue = 0;
            double coverage = 0, area = 0;
            // The bound on source.Height keeps floating-point rounding at the far edge inside the
            // image.
            for (int sy = (int)top; sy < Math.Ceiling(bottom) && sy < source.Height; sy++)
            {
                double rows = Math.Min(sy + 1, bottom) - Math.Max(sy, top);
                for (int sx = (int)left; sx < Math.Ceiling(right) && sx < source.Width; sx++)
                {
                    // Fraction of this source pixel inside the target pixel. With sw of 2.5,
                    // target column 1 spans 2.5 to 5: source column 2 adds 0.5, and columns 3 and
                    // 4 add 1 each.
                    double part = rows * (Math.Min(sx + 1, right) - Math.Max(sx, left));
                    int at = (sy * source.Width + sx) * 4;
                    double alpha = source.Rgba[at + 3] / 255.0;
                    red += source.Rgba[at] * alpha * part;
                    green += source.Rgba[at + 1] * alpha * part;
                    blue += source.Rgba[at + 2] * alpha * part;
                    coverage += alpha * part;
                    area += part;
                }
            }
            int o = (y * side + x) * 4;
            // A fully transparent area stays all zero here, and Bleed gives it colour afterwards.
            if (area <= 0 || coverage <= 0) continue;
            // Dividing by coverage undoes the alpha weighting. A red 200 at full alpha beside a
            // clear pixel gives red 200 and alpha 127.5, which rounds to even as 128.
            rgba[o] = (byte)Math.Clamp(Math.Round(red / coverage), 0, 255);
            rgba[o + 1] = (byte)Math.Clamp(Math.Round(green / coverage), 0, 255);
            rgba[o + 2] = (byte)Math.Clamp(Math.Round(blue / coverage), 0, 255);
            rgba[o + 3] = (byte)Math.Clamp(Math.Round(coverage / area * 255), 0, 255);
        }
        Bleed(rgba, side, reach: 3);
        return new Image(side, side, rgba);
    }

    /// <summary>Give invisible pixels the average colour of the visible pixels
    /// around them, growing outward one pixel a pass for
    /// <paramref name="reach"/> passes. Alpha is left as it was.</summary>
    internal static void Bleed(byte[] rgba, int side, int reach = 3)
    {
        var filled = new bool[side * side];
        // Any alpha above 0 counts as visible.
        for (int i = 0; i < filled.Length; i++) filled[i] = rgba[i * 4 + 3] > 0;
        for (int pass = 0; pass < reach; pass++)
        {
            // Each pass reads from copies taken before it starts. Without them, a pixel filled
            // earlier in the same pass would feed the ones after it in scan order, and colour
            // would run more than one pixel a pass.
            var read = (byte[])rgba.Clone();
            var wasFilled = (bool[])filled.Clone();
            for (int y = 0; y < side; y++)
            for (int x = 0; x < side; x++)
            {
                int i = y * side + x;
                if (wasFilled[i]) continue;
                int red = 0, green = 0, blue = 0, found = 0;
                for (int dy = -1; dy <= 1; dy++)
                for (int dx = -1; dx <= 1; dx++)
                {
                    // All eight neighbours count, diagonals included.
                    if (dx == 0 && dy == 0) continue;
                    int px = x + dx, py = y + dy;
                    if (px < 0 || py < 0 || px >= side || py >= side) continue;
                    if (!wasFilled[py * side + px]) continue;
                    int o = (py * side + px) * 4;
                    red += read[o]; green += read[o + 1]; blue += read[o + 2];
                    found++;
                }
                if (found == 0) continue;
                // Integer division truncates. Pixels further than reach from any visible one keep
                // colour 0, 0, 0.
                rgba[i * 4] = (byte)(red / found);
                rgba[i * 4 + 1] = (byte)(green / found);
                rgba[i * 4 + 2] = (byte)(blue / found);
                filled[i] = true;
            }
        }
    }
}
