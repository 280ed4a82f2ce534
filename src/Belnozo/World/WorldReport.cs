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
    /// A shaded relief of the natural ground (rivers and lakes cut in, no features) in the square of
    /// <paramref name="half"/> blocks round (<paramref name="x"/>, <paramref name="z"/>), one pixel
    /// every <paramref name="scale"/> blocks, sea in blue, lit from the north-west.
    /// </summary>
    public static void Relief(int seed, int x, int z, int half, int scale, string file, LandformKind landform)
    {
        scale = Math.Max(1, scale);
        var generator = new TerrainGenerator(seed, landform);
        generator.PrepareRivers().Wait();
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
    /// A character plot round (<paramref name="x"/>, <paramref name="z"/>), north at the top, one
    /// character for every <paramref name="scale"/> columns and <see cref="PlotCells"/> characters
    /// each side of the centre: '@' the centre, '~' river, 'o' lake, '=' other water, '#' a planned
    /// feature, '.' dry ground.
    /// </summary>
    public static void Plot(int seed, int x, int z, int scale)
    {
        scale = Math.Max(1, scale);
        int radius = PlotCells * scale;
        var generator = new TerrainGenerator(seed);
        generator.PrepareRivers().Wait();
        int rivers = 0, lakes = 0, water = 0, built = 0;
        Console.WriteLine($"plot: seed {seed}, centre ({x},{z}), one character every {scale} block(s); west ({x - radius}) to east ({x + radius})," +
            $" north ({z - radius}) at the top");
        var line = new System.Text.StringBuilder();
        for (int wz = z - radius; wz <= z + radius; wz += scale)
        {
            line.Clear();
            for (int wx = x - radius; wx <= x + radius; wx += scale)
            {
                char c;
                if (generator.IsLake(wx, wz)) { c = 'o'; lakes++; }
                else if (generator.IsRiver(wx, wz)) { c = '~'; rivers++; }
                else if (generator.WaterSurface(wx, wz) > generator.GetHeight(wx, wz)) { c = '='; water++; }
                else if (generator.Features.At(wx, wz).Count > 0) { c = '#'; built++; }
                else c = '.';
                line.Append(wx == x && wz == z ? '@' : c);
            }
            Console.WriteLine($"{wz,7} {line}");
        }
        var here = generator.Features.At(x, z);
        Console.WriteLine($"  river {rivers}, lake {lakes}, other water {water}, features {built} of {((2 * PlotCells) + 1) * ((2 * PlotCells) + 1)} characters;" +
            $" at the centre: ground {generator.GetHeight(x, z)}, {generator.GetBiome(x, z)}" +
            (here.Count > 0 ? $", {string.Join(", ", here.Select(f => f.Name))}" : ", no feature"));
    }

    /// <summary>How many characters <see cref="Plot"/> draws each side of its centre.</summary>
    private const int PlotCells = 20;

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
            string wet = generator.IsLake(wx, z) ? "lake" : generator.IsRiver(wx, z) ? "river" : "-";
            Console.WriteLine($"  {wx,7} {z,7} {generator.GetHeight(wx, z),6} {generator.NaturalHeight(wx, z),7}" +
                $" {generator.WaterSurface(wx, z),5}  {generator.GetBiome(wx, z)} / {wet} / " +
                (features.Count > 0 ? string.Join(", ", features.Select(f => f.Name)) : "-"));
        }
    }

    /// <summary>
    /// Every bridge the generator plans in the square of <paramref name="radius"/> blocks round
    /// (<paramref name="x"/>, <paramref name="z"/>): its two ends, length, deck, width and kind.
    /// </summary>
    public static void Bridges(int seed, int x, int z, int radius)
    {
        radius = Math.Max(0, radius);
        var bridges = BridgesIn(new TerrainGenerator(seed), new RectI(x - radius, z - radius, x + radius, z + radius));
        Console.WriteLine($"bridges: seed {seed}, ({x - radius},{z - radius})..({x + radius},{z + radius}): {bridges.Count} bridge(s)");
        foreach (var bridge in bridges)
        {
            var (a, b) = bridge.Span;
            Console.WriteLine($"  ({a.X,7:F0},{a.Y,7:F0}) -> ({b.X,7:F0},{b.Y,7:F0})  length {bridge.Length,6:F1}  deck y {bridge.DeckY,3}" +
                $"  half width {bridge.HalfWidth}  {(bridge.IsCable ? $"cable, {bridge.Towers.Count} tower(s)" : "plain")}" +
                $"{(bridge.OverSea ? ", over the sea" : "")}  {bridge.Path.Count} path points");
        }
        if (bridges.Count > 0)
            Console.WriteLine($"  longest {bridges.Max(b => b.Length):F1}, cable {bridges.Count(b => b.IsCable)}, over the sea {bridges.Count(b => b.OverSea)}");
    }

    /// <summary>
    /// A census of the square of <paramref name="range"/> blocks round the origin, one sample every
    /// <paramref name="step"/> blocks: the share of each biome, the ground's spread, the river and
    /// lake columns, and the features planned in it by kind.
    /// </summary>
    public static void Survey(int seed, int range, int step)
    {
        range = Math.Max(0, range);
        step = Math.Max(1, step);
        var generator = new TerrainGenerator(seed);
        generator.PrepareRivers().Wait();
        var biomes = new Dictionary<string, int>();
        int samples = 0, rivers = 0, lakes = 0, sea = 0;
        long sum = 0;
        int lowest = int.MaxValue, highest = int.MinValue;
        for (int z = -range; z <= range; z += step)
            for (int x = -range; x <= range; x += step)
            {
                samples++;
                int y = generator.GetHeight(x, z);
                sum += y;
                lowest = Math.Min(lowest, y);
                highest = Math.Max(highest, y);
                string biome = generator.GetBiome(x, z).ToString();
                biomes[biome] = biomes.GetValueOrDefault(biome) + 1;
                if (generator.IsLake(x, z)) lakes++;
                else if (generator.IsRiver(x, z)) rivers++;
                else if (generator.NaturalHeight(x, z) < generator.SeaLevel) sea++;
            }

        Console.WriteLine($"survey: seed {seed}, ({-range},{-range})..({range},{range}), every {step} blocks: {samples} samples");
        Console.WriteLine($"  ground {lowest}..{highest}, mean {(double)sum / Math.Max(1, samples):F1}, sea level {generator.SeaLevel}");
        Console.WriteLine($"  river {rivers * 100.0 / samples:F2}%, lake {lakes * 100.0 / samples:F2}%, sea {sea * 100.0 / samples:F2}%");
        foreach (var (biome, count) in biomes.OrderByDescending(b => b.Value).ThenBy(b => b.Key, StringComparer.Ordinal))
            Console.WriteLine($"  {biome,-16} {count * 100.0 / samples,5:F1}%");

        var features = new List<WorldFeature>();
        generator.Features.Collect(new RectI(-range, -range, range, range), features);
        Console.WriteLine($"  {features.Distinct().Count()} feature(s):");
        foreach (var kind in features.Distinct().GroupBy(f => f.Name).OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal))
            Console.WriteLine($"    {kind.Key,-24} {kind.Count(),5}");
    }

    /// <summary>
    /// For each seed, the bridges planned within <paramref name="cells"/> planner cells of the
    /// origin: how many, how many cross the sea, how many hang on cables, and the longest sea crossing.
    /// </summary>
    public static void SeaBridgeCensus(IReadOnlyList<int> seeds, int cells)
    {
        cells = Math.Max(0, cells);
        int reach = (cells * FeaturePlanner.CellSize) + (FeaturePlanner.CellSize / 2);
        Console.WriteLine($"sea bridge census: {seeds.Count} seed(s), {cells} cell(s) of {FeaturePlanner.CellSize} round the origin");
        int all = 0, overSea = 0;
        foreach (int seed in seeds)
        {
            var bridges = BridgesIn(new TerrainGenerator(seed), new RectI(-reach, -reach, reach, reach));
            var sea = bridges.Where(b => b.OverSea).ToList();
            all += bridges.Count;
            overSea += sea.Count;
            Console.WriteLine($"  seed {seed,11}: {bridges.Count,4} bridge(s), {sea.Count,3} over the sea ({sea.Count(b => b.IsCable)} on cables)" +
                (sea.Count > 0 ? $", longest sea crossing {sea.Max(b => b.Length):F1} at ({sea.MaxBy(b => b.Length)!.Span.A.X:F0},{sea.MaxBy(b => b.Length)!.Span.A.Y:F0})" : ""));
        }
        Console.WriteLine($"  total {all} bridge(s), {overSea} over the sea");
    }

    /// <summary>
    /// For each seed, the bridges within <paramref name="radius"/> planner cells of the origin
    /// whose deck path turns: the sharpest turn between two legs of each, sharpest first.
    /// </summary>
    public static void BridgeBends(int radius, IReadOnlyList<int> seeds)
    {
        int reach = (radius * FeaturePlanner.CellSize) + (FeaturePlanner.CellSize / 2);
        Console.WriteLine($"bridge bends: {seeds.Count} seed(s), {radius} cell(s) of {FeaturePlanner.CellSize} round the origin");
        int all = 0, bent = 0;
        foreach (int seed in seeds)
        {
            var bridges = BridgesIn(new TerrainGenerator(seed), new RectI(-reach, -reach, reach, reach));
            var turns = bridges.Select(b => (Bridge: b, Turn: SharpestTurn(b.Path))).Where(t => t.Turn > 0.5f)
                .OrderByDescending(t => t.Turn).ToList();
            all += bridges.Count;
            bent += turns.Count;
            Console.WriteLine($"  seed {seed}: {bridges.Count} bridge(s), {turns.Count} with a bend");
            foreach (var (bridge, turn) in turns)
                Console.WriteLine($"    ({bridge.Span.A.X,7:F0},{bridge.Span.A.Y,7:F0}) -> ({bridge.Span.B.X,7:F0},{bridge.Span.B.Y,7:F0})" +
                    $" length {bridge.Length,6:F1}, sharpest turn {turn,5:F1} degrees over {bridge.Path.Count} points");
        }
        Console.WriteLine($"  total {bent} of {all} bridge(s) bend");
    }

    private static List<BridgeFeature> BridgesIn(TerrainGenerator generator, RectI area)
    {
        generator.PrepareRivers().Wait();
        var found = new List<WorldFeature>();
        generator.Features.Collect(area, found);
        return found.OfType<BridgeFeature>().Distinct()
            .OrderBy(b => b.Span.A.X).ThenBy(b => b.Span.A.Y).ToList();
    }

    // The largest change of heading between two legs of the path, in degrees.
    private static float SharpestTurn(IReadOnlyList<Vector2> path)
    {
        float sharpest = 0f;
        for (int i = 2; i < path.Count; i++)
        {
            var a = path[i - 1] - path[i - 2];
            var b = path[i] - path[i - 1];
            if (a.LengthSquared() < 1e-6f || b.LengthSquared() < 1e-6f)
                continue;
            float cos = Math.Clamp(Vector2.Dot(Vector2.Normalize(a), Vector2.Normalize(b)), -1f, 1f);
            sharpest = Math.Max(sharpest, MathF.Acos(cos) * 180f / MathF.PI);
        }
        return sharpest;
    }

    /// <summary>
    /// One ring of the world as this seed lays it: its name, its radii and tier levels, its ores,
    /// the biomes found over it, and how much of its band the biome snap hands to an inner ring.
    /// </summary>
    public static void Rings(int seed, int ring)
    {
        var generator = new TerrainGenerator(seed);
        generator.PrepareRivers().Wait();
        // The snap walks the biomes of the world measured, as the game has it walk its own.
        WorldRings.BiomeAt = generator.NaturalBiome;
        var rings = WorldRings.Snapshot;
        ring = Math.Clamp(ring, 0, Math.Max(0, rings.Count - 1));
        int inner = ring == 0 ? 0 : rings.OuterRadiusVoxels(ring - 1);
        int outer = rings.OuterRadiusVoxels(ring);
        int tier = rings.Bands[ring].Tier;
        var (minLevel, maxLevel) = WorldRings.LevelsForTier(tier);
        Console.WriteLine($"ring {ring} of {rings.Count} (seed {seed}): {WorldRings.NameOf(ring)}, radius {inner}..{outer}," +
            $" tier {tier}, levels {minLevel}..{maxLevel}, ores {string.Join(", ", WorldRings.OresOf(ring))}");

        // Samples every 64 blocks out from the inner radius and every degree round: the ring each
        // point falls in by radius alone against the ring it gets once biomes snap inward.
        var biomes = new Dictionary<string, int>();
        int samples = 0, snapped = 0;
        for (int r = inner + 32; r < outer; r += 64)
            for (int degree = 0; degree < 360; degree++)
            {
                double angle = degree * Math.PI / 180.0;
                int x = (int)Math.Round(r * Math.Cos(angle)), z = (int)Math.Round(r * Math.Sin(angle));
                samples++;
                if (WorldRings.RingAt(x, z) != ring) snapped++;
                string biome = generator.GetBiome(x, z).ToString();
                biomes[biome] = biomes.GetValueOrDefault(biome) + 1;
            }
        if (samples == 0)
        {
            Console.WriteLine("  the band is too narrow to sample");
            return;
        }
        Console.WriteLine($"  {samples} samples; {snapped * 100.0 / samples:F1}% are handed to another ring by the biome snap");
        foreach (var (biome, count) in biomes.OrderByDescending(b => b.Value).ThenBy(b => b.Key, StringComparer.Ordinal))
            Console.WriteLine($"  {biome,-16} {count * 100.0 / samples,5:F1}%");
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
