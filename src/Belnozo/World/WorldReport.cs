using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// World-generation reports run from the command line: what the generator lays round a spot,
/// printed to the console or drawn to a PNG with no window.
/// </summary>
public static partial class WorldReport
{
    /// <summary>
    /// A top-down picture of the square of <paramref name="radius"/> columns round
    /// (<paramref name="x"/>, <paramref name="z"/>) as the generator lays it, blocks and features
    /// included, <paramref name="scale"/> pixels a column, written to <paramref name="file"/>.
    /// <paramref name="extra"/> is handed the generator before anything is laid and gives the
    /// features to stamp over the ground as well (none when null).
    /// </summary>
    public static void Shot(int seed, int x, int z, int radius, int scale, string file, LandformKind landform,
        Func<TerrainGenerator, IEnumerable<WorldFeature>>? extra)
    {
        radius = Math.Max(0, radius);
        scale = Math.Max(1, scale);
        var generator = new TerrainGenerator(seed, landform);
        generator.PrepareRivers().Wait();
        var extras = extra is null ? new List<WorldFeature>() : extra(generator).ToList();

        int side = (2 * radius) + 1;
        int x0 = x - radius, z0 = z - radius;
        var top = new BlockType[side * side];
        var height = new int[side * side];
        var depth = new int[side * side];
        Array.Fill(height, -1);

        // One chunk column at a time: its sixteen chunks laid, the extras stamped over them, and
        // the highest block of each of its columns read off before the next is laid.
        int cx0 = VoxelWorld.FloorDiv(x0, Chunk.Size), cx1 = VoxelWorld.FloorDiv(x0 + side - 1, Chunk.Size);
        int cz0 = VoxelWorld.FloorDiv(z0, Chunk.Size), cz1 = VoxelWorld.FloorDiv(z0 + side - 1, Chunk.Size);
        var layers = new Chunk[VoxelWorld.Layers];
        for (int cz = cz0; cz <= cz1; cz++)
            for (int cx = cx0; cx <= cx1; cx++)
            {
                var area = new RectI(cx * Chunk.Size, cz * Chunk.Size, (cx * Chunk.Size) + Chunk.Size - 1, (cz * Chunk.Size) + Chunk.Size - 1);
                for (int cy = 0; cy < VoxelWorld.Layers; cy++)
                {
                    var chunk = new Chunk(new ChunkPos(cx, cy, cz));
                    generator.Generate(chunk);
                    foreach (var feature in extras)
                        if (feature.Touches(area))
                            feature.Stamp(chunk);
                    layers[cy] = chunk;
                }
                for (int lz = 0; lz < Chunk.Size; lz++)
                    for (int lx = 0; lx < Chunk.Size; lx++)
                    {
                        int px = (cx * Chunk.Size) + lx - x0, pz = (cz * Chunk.Size) + lz - z0;
                        if (px < 0 || pz < 0 || px >= side || pz >= side)
                            continue;
                        int i = (pz * side) + px;
                        for (int y = VoxelWorld.Height - 1; y >= 0; y--)
                        {
                            var block = layers[y / Chunk.Size].Get(lx, y % Chunk.Size, lz);
                            if (block == BlockType.Air)
                                continue;
                            if (height[i] < 0)
                            {
                                top[i] = block;
                                height[i] = y;
                            }
                            // Water is seen through to its floor, so its depth tints the picture.
                            if (block == BlockType.Water)
                                continue;
                            depth[i] = height[i] - y;
                            break;
                        }
                    }
            }

        int width = side * scale;
        var rgb = new byte[width * width * 3];
        for (int pz = 0; pz < side; pz++)
            for (int px = 0; px < side; px++)
            {
                int i = (pz * side) + px;
                Vector3 colour = Vector3.Zero;
                if (height[i] >= 0)
                {
                    colour = Blocks.Palette[(byte)top[i]];
                    if (top[i] == BlockType.Water)
                    {
                        // Deeper water is darker: a metre shallow is nearly its own colour, sixteen
                        // deep is at its darkest.
                        colour *= 1f - (0.5f * Math.Clamp(depth[i] / 16f, 0f, 1f));
                    }
                    else if (px > 0 && pz > 0 && height[i - side - 1] >= 0)
                    {
                        // Light from the north-west: a column above that neighbour is lit, one below it
                        // is in shade.
                        colour *= Math.Clamp(1f + (0.08f * (height[i] - height[i - side - 1])), 0.6f, 1.3f);
                    }
                }
                Fill(rgb, width, px * scale, pz * scale, scale, colour);
            }

        Write(file, width, width, rgb);
        Console.WriteLine($"shot: seed {seed}, {landform}, centre ({x},{z}), radius {radius}, {scale} px a column," +
            $" {extras.Count} extra feature(s) -> {Path.GetFullPath(file)} ({width}x{width})");
    }

    /// <summary>
    /// An elevation map of the rectangle (<paramref name="x0"/>, <paramref name="z0"/>) ..
    /// (<paramref name="x1"/>, <paramref name="z1"/>): each column's ground coloured from low
    /// (<paramref name="bottom"/>, green) to high (<paramref name="top"/>, white), a dark contour
    /// every <paramref name="step"/> blocks, water in blue, <paramref name="scale"/> pixels a column.
    /// </summary>
    public static void Elevation(int seed, int x0, int z0, int x1, int z1, int bottom, int top, int step, int scale,
        string file, LandformKind landform)
    {
        if (x1 < x0) (x0, x1) = (x1, x0);
        if (z1 < z0) (z0, z1) = (z1, z0);
        if (top <= bottom) top = bottom + 1;
        step = Math.Max(1, step);
        scale = Math.Max(1, scale);
        var generator = new TerrainGenerator(seed, landform);
        generator.PrepareRivers().Wait();

        int w = x1 - x0 + 1, h = z1 - z0 + 1;
        var ground = new int[w * h];
        var water = new int[w * h];
        for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
            {
                ground[(j * w) + i] = generator.GetHeight(x0 + i, z0 + j);
                water[(j * w) + i] = generator.WaterSurface(x0 + i, z0 + j);
            }

        var low = new Vector3(0.20f, 0.45f, 0.18f);
        var mid = new Vector3(0.62f, 0.52f, 0.34f);
        var high = new Vector3(0.96f, 0.96f, 0.96f);
        var sea = new Vector3(0.16f, 0.34f, 0.62f);
        int lowest = int.MaxValue, highest = int.MinValue, wet = 0;
        var rgb = new byte[w * scale * h * scale * 3];
        for (int j = 0; j < h; j++)
            for (int i = 0; i < w; i++)
            {
                int k = (j * w) + i;
                int y = ground[k];
                lowest = Math.Min(lowest, y);
                highest = Math.Max(highest, y);
                Vector3 colour;
                if (water[k] > y)
                {
                    wet++;
                    colour = sea * (1f - (0.5f * Math.Clamp((water[k] - y) / 16f, 0f, 1f)));
                }
                else
                {
                    float t = Math.Clamp((y - bottom) / (float)(top - bottom), 0f, 1f);
                    colour = t < 0.5f ? Vector3.Lerp(low, mid, t * 2f) : Vector3.Lerp(mid, high, (t - 0.5f) * 2f);
                    // A contour where the ground crosses a multiple of the step between this
                    // column and the one east or south of it.
                    bool contour = (i + 1 < w && Band(y, bottom, step) != Band(ground[k + 1], bottom, step))
                        || (j + 1 < h && Band(y, bottom, step) != Band(ground[k + w], bottom, step));
                    if (contour) colour *= 0.45f;
                }
                Fill(rgb, w * scale, i * scale, j * scale, scale, colour);
            }

        Write(file, w * scale, h * scale, rgb);
        Console.WriteLine($"elevation: seed {seed}, {landform}, ({x0},{z0})..({x1},{z1}), ground {lowest}..{highest}," +
            $" {wet} of {w * h} columns under water; colours {bottom}..{top}, contour every {step}" +
            $" -> {Path.GetFullPath(file)} ({w * scale}x{h * scale})");
    }

    /// <summary>
    /// A shaded relief of the natural ground (before features) in the square of
    /// <paramref name="half"/> blocks round (<paramref name="x"/>, <paramref name="z"/>), one pixel
    /// every <paramref name="scale"/> blocks, sea in blue, lit from the north-west.
    /// </summary>
    public static void Relief(int seed, int x, int z, int half, int scale, string file, LandformKind landform)
    {
        scale = Math.Max(1, scale);
        var generator = new TerrainGenerator(seed, landform);
        int side = ((2 * half) / scale) + 1;
        int x0 = x - half, z0 = z - half;
        var heights = new int[side * side];
        for (int j = 0; j < side; j++)
            for (int i = 0; i < side; i++)
                heights[(j * side) + i] = generator.NaturalHeight(x0 + (i * scale), z0 + (j * scale));

        int seaLevel = generator.SeaLevel;
        int lowest = heights.Min(), highest = heights.Max();
        var rgb = new byte[side * side * 3];
        int wet = 0;
        for (int j = 0; j < side; j++)
            for (int i = 0; i < side; i++)
            {
                int k = (j * side) + i;
                int y = heights[k];
                Vector3 colour;
                if (y < seaLevel)
                {
                    wet++;
                    colour = new Vector3(0.16f, 0.34f, 0.62f) * (1f - (0.5f * Math.Clamp((seaLevel - y) / 32f, 0f, 1f)));
                }
                else
                {
                    float t = highest > seaLevel ? Math.Clamp((y - seaLevel) / (float)(highest - seaLevel), 0f, 1f) : 0f;
                    colour = Vector3.Lerp(new Vector3(0.30f, 0.52f, 0.24f), new Vector3(0.92f, 0.90f, 0.86f), t);
                    // The slope towards the north-west neighbour, per block, lights or shades it.
                    if (i > 0 && j > 0)
                    {
                        float slope = (y - heights[k - side - 1]) / (float)scale;
                        colour *= Math.Clamp(1f + (0.6f * slope), 0.5f, 1.4f);
                    }
                }
                Fill(rgb, side, i, j, 1, colour);
            }

        Write(file, side, side, rgb);
        Console.WriteLine($"relief: seed {seed}, {landform}, centre ({x},{z}), half {half}, one pixel every {scale} blocks;" +
            $" natural ground {lowest}..{highest}, sea level {seaLevel}, {wet * 100.0 / heights.Length:F1}% under the sea" +
            $" -> {Path.GetFullPath(file)} ({side}x{side})");
    }

    /// <summary>
    /// A character plot of the square of <paramref name="radius"/> columns round
    /// (<paramref name="x"/>, <paramref name="z"/>), north at the top: '@' the centre, '~' river,
    /// 'o' lake, '=' other water, '#' a planned feature, '.' dry ground.
    /// </summary>
    public static void Plot(int seed, int x, int z, int radius)
    {
        radius = Math.Max(0, radius);
        var generator = new TerrainGenerator(seed);
        generator.PrepareRivers().Wait();
        int rivers = 0, lakes = 0, water = 0, built = 0;
        Console.WriteLine($"plot: seed {seed}, centre ({x},{z}), radius {radius}; west ({x - radius}) to east ({x + radius})," +
            $" north ({z - radius}) at the top");
        var line = new System.Text.StringBuilder();
        for (int wz = z - radius; wz <= z + radius; wz++)
        {
            line.Clear();
            for (int wx = x - radius; wx <= x + radius; wx++)
            {
                char c;
                if (generator.IsRiver(wx, wz)) { c = '~'; rivers++; }
                else if (generator.IsLake(wx, wz)) { c = 'o'; lakes++; }
                else if (generator.WaterSurface(wx, wz) > generator.GetHeight(wx, wz)) { c = '='; water++; }
                else if (generator.Features.At(wx, wz).Count > 0) { c = '#'; built++; }
                else c = '.';
                line.Append(wx == x && wz == z ? '@' : c);
            }
            Console.WriteLine($"{wz,7} {line}");
        }
        var here = generator.Features.At(x, z);
        Console.WriteLine($"  river {rivers}, lake {lakes}, other water {water}, features {built} columns;" +
            $" at the centre: ground {generator.GetHeight(x, z)}, {generator.GetBiome(x, z)}" +
            (here.Count > 0 ? $", {string.Join(", ", here.Select(f => f.Name))}" : ", no feature"));
    }

    /// <summary>
    /// <paramref name="count"/> columns eastward from (<paramref name="x"/>, <paramref name="z"/>),
    /// one line each: the ground as laid and as nature left it, the water, the biome, river or lake,
    /// and the features over it.
    /// </summary>
    public static void Columns(int seed, int x, int z, int count)
    {
        var generator = new TerrainGenerator(seed);
        generator.PrepareRivers().Wait();
        Console.WriteLine($"columns: seed {seed}, {count} east from ({x},{z})");
        Console.WriteLine($"  {"x",7} {"z",7} {"ground",6} {"natural",7} {"water",5}  biome / wet / features");
        for (int i = 0; i < Math.Max(0, count); i++)
        {
            int wx = x + i;
            var features = generator.Features.At(wx, z);
            string wet = generator.IsRiver(wx, z) ? "river" : generator.IsLake(wx, z) ? "lake" : "-";
            Console.WriteLine($"  {wx,7} {z,7} {generator.GetHeight(wx, z),6} {generator.NaturalHeight(wx, z),7}" +
                $" {generator.WaterSurface(wx, z),5}  {generator.GetBiome(wx, z)} / {wet} / " +
                (features.Count > 0 ? string.Join(", ", features.Select(f => f.Name)) : "-"));
        }
    }

    private static int Band(int y, int bottom, int step) => (int)Math.Floor((y - bottom) / (double)step);

    private static void Fill(byte[] rgb, int width, int px, int py, int size, Vector3 colour)
    {
        byte r = (byte)Math.Clamp(colour.X * 255f, 0f, 255f);
        byte g = (byte)Math.Clamp(colour.Y * 255f, 0f, 255f);
        byte b = (byte)Math.Clamp(colour.Z * 255f, 0f, 255f);
        for (int sy = 0; sy < size; sy++)
            for (int sx = 0; sx < size; sx++)
            {
                int o = ((((py + sy) * width) + px + sx) * 3);
                rgb[o] = r;
                rgb[o + 1] = g;
                rgb[o + 2] = b;
            }
    }

    private static void Write(string file, int width, int height, byte[] rgb)
    {
        string? folder = Path.GetDirectoryName(Path.GetFullPath(file));
        if (!string.IsNullOrEmpty(folder))
            Directory.CreateDirectory(folder);
        PngFile.Write(file, width, height, rgb);
    }
}
