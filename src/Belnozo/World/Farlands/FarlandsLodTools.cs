using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Lod;

namespace Belnozo.World.Farlands;

/// <summary>
/// Checks the low detail tiles that let you see the Farlands before the generator
/// reaches you:
///
///     --lodelevation seed x0 z0 x1 z1 [bottom] [top] [depth] [pixels a voxel] [file]
///                                     [stride=8] [quick=0|1] [trees=1|0] [compare=0|1] [before=0|1]
///
/// drives a transect from (x0, z0) to (x1, z1) and draws the cross section built
/// from <see cref="LodTileBuilder"/> tiles to a PNG.
///
/// Each height row of a column is shaded by the first drawn block found across
/// the line, from depth voxels on one side to depth voxels on the other, darker
/// the further across it lies; where nothing draws, the sky colour is used.
///
/// compare=1 also draws the same transect off the real chunk generator
/// (<see cref="TerrainGenerator.Generate(Chunk)"/>) and a third panel showing how
/// the two disagree: the voxels that are ground in the tiles and air in the world
/// (ghosts) and the other way round (missing), the longest run of ghost voxels
/// down a column and how many columns have one taller than the stride, and where
/// the water differs.
///
/// quick=1 builds the tiles on the quick path and paints no trees or structures
/// over them. compare=0 skips the real world and only times the tiles.
/// </summary>
internal static class FarlandsLodTools
{
    /// <summary>
    /// The stride a column is drawn at, at this distance from the camera.
    /// Chunks inside the detail ring get 0 (full detail; none when detailChunks
    /// is 0), then strides 2, 4, 8, 16 and 32 as the rings widen.
    /// </summary>
    internal static int StrideAt(int x, int z, int cameraChunkX, int cameraChunkZ,
        int detailChunks)
    {
        // The shift by 5 turns a voxel coordinate into a 32 voxel chunk coordinate, and ring is
        // the Chebyshev distance in chunks. For example, with detailChunks 4, a ring of 5 gets
        // stride 2 and a ring of 20 gets stride 16.
        int ring = Math.Max(Math.Abs((x >> 5) - cameraChunkX),
            Math.Abs((z >> 5) - cameraChunkZ));
        // When detailChunks is 0, every comparison fails and every column gets stride 32.
        if (ring < detailChunks) return 0;
        if (ring < 2 * detailChunks) return 2;
        if (ring < 4 * detailChunks) return 4;
        if (ring < 8 * detailChunks) return 8;
        if (ring < 16 * detailChunks) return 16;
        return 32;
    }

    /// <summary>
    /// A block that is ground on its own: solid, not water, and not one of the
    /// pieces that ride on top of ground (grass, flowers) or belong to a tree
    /// (trunk, leaves, dead trunk).
    /// </summary>
    internal static bool IsGround(BlockType b) =>
        Blocks.Draws(b) && b != BlockType.Water && !Blocks.IsGroundCover(b)
        && !Blocks.IsTreePart(b);

    /// <summary>
    /// Runs --lodelevation: builds the tiles the transect reads through, draws the
    /// tile cross section and, with compare=1, the real world and the difference
    /// between the two, then writes the panels stacked into one PNG.
    /// Returns 2 on bad arguments.
    /// </summary>
    public static int Run(string[] args)
    {
        // The invariant culture keeps the number formats in the report the same on every machine.
        Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        var positionals = args.Skip(1).Where(a => !a.Contains('=')).ToList();
        // A repeated key throws here, and the last '=' is part of the value, since only the first
        // '=' splits. Keys are lowercased, but values are left as typed.
        var named = args.Skip(1).Where(a => a.Contains('='))
            .ToDictionary(a => a[..a.IndexOf('=')].ToLowerInvariant(),
                a => a[(a.IndexOf('=') + 1)..]);
        if (positionals.Count < 5
            || !int.TryParse(positionals[0], out int seed)
            || !int.TryParse(positionals[1], out int x0)
            || !int.TryParse(positionals[2], out int z0)
            || !int.TryParse(positionals[3], out int x1)
            || !int.TryParse(positionals[4], out int z1))
        {
            Console.WriteLine(
                "--lodelevation: seed, x0 z0 x1 z1 are needed");
            Console.WriteLine("Usage: Belnozo [--farlands] --lodelevation seed x0 z0 x1 z1 "
                + "[bottom] [top] [depth] [pixels a voxel] [file] [stride=8] [quick=0|1] "
                + "[trees=1|0] [compare=0|1] [before=0|1]");
            return 2;
        }
        // A value that is missing or does not parse falls back to its default quietly; only the
        // first five positionals are required.
        int bottom = positionals.Count > 5 && int.TryParse(positionals[5], out int b5) ? b5 : 0;
        int top = positionals.Count > 6 && int.TryParse(positionals[6], out int t6) ? t6 : 420;
        int depth = positionals.Count > 7 && int.TryParse(positionals[7], out int d7) ? d7 : 2;
        int scale = positionals.Count > 8 && int.TryParse(positionals[8], out int s8)
            ? Math.Clamp(s8, 1, 16) : 1;
        string file = positionals.Count > 9 ? positionals[9] : $"lodelevation_{seed}.png";

        int stride = named.TryGetValue("stride", out string? sv)
            && int.TryParse(sv, out int st) ? st : 8;
        // Any value other than "0" turns on quick, compare and before; trees is on unless trees=0.
        bool quick = named.TryGetValue("quick", out string? qv) && qv != "0";
        bool trees = !named.TryGetValue("trees", out string? tv) || tv != "0";
        bool compare = named.TryGetValue("compare", out string? cv) && cv != "0";
        bool before = named.TryGetValue("before", out string? bv) && bv != "0";

        // The tile grid only has these strides, the same set StrideAt gives.
        if (stride is not (2 or 4 or 8 or 16 or 32))
        {
            Console.WriteLine($"--lodelevation: stride {stride} is not 2, 4, 8, 16 or 32");
            return 2;
        }

        // before=1 builds the tiles from the generator with the LodOld fault.
        var gen = before ? TerrainGenerator.WithFarlandsFault(seed, FarFault.LodOld)
            : new TerrainGenerator(seed);
        // Rivers must be prepared before any tile or chunk asks the generator for terrain.
        gen.PrepareRivers().Wait();

        var sw = Stopwatch.StartNew();
        var lod = new LodScene(gen, quick, trees);
        Func<int, int, int, BlockType> lodAt = (x, y, z) => lod.BlockAt(stride, x, y, z);

        Vector2 from = new(x0 + 0.5f, z0 + 0.5f), to = new(x1 + 0.5f, z1 + 0.5f);
        float span = Vector2.Distance(from, to);
        // If the two ends round to the same spot, the line runs along +X, so the picture is still
        // one column wide and the direction is not NaN.
        var dir = span < 0.5f ? Vector2.UnitX : (to - from) / span;
        var normal = new Vector2(-dir.Y, dir.X);
        // One pixel column per voxel of length, plus one so that both ends are drawn. For example,
        // from (0,0) to (10,0) gives 11 columns.
        int width = (int)MathF.Ceiling(span) + 1;

        // The tiles the cross section reads through, on the line and depth voxels
        // to either side, built in parallel before the picture is drawn.
        int height = top - bottom + 1;
        var tiles = new HashSet<(int, int)>();
        for (int i = 0; i < width; i++)
        {
            // Only the centre line and the two outer offsets are sampled; a tile is 32 cells wide,
            // so the offsets between them fall in the same tiles. If depth is 0, the step of 1
            // still ends the loop.
            for (int n = -depth; n <= depth; n += Math.Max(1, depth))
            {
                var p = from + dir * i + normal * n;
                tiles.Add((LodScene.TileOrigin((int)MathF.Floor(p.X), stride),
                    LodScene.TileOrigin((int)MathF.Floor(p.Y), stride)));
            }
        }
        // Tiles are built before sw is read, so tileMs covers the tile building only and not the
        // drawing.
        Parallel.ForEach(tiles, key => lod.TileHolding(stride, key.Item1, key.Item2));
        double tileMs = sw.Elapsed.TotalMilliseconds;

        var pages = new List<byte[]> { Draw(lodAt, from, dir, normal, width, bottom, top, depth, scale) };
        var report = new System.Text.StringBuilder();
        report.Append($"Seed {seed}, ({x0},{z0}) -> ({x1},{z1}), heights {bottom}..{top}, "
            + $"{depth} deep, LOD stride {stride}{(quick ? " quick" : "")}"
            + $"{(before ? " BEFORE step 5d" : "")}: "
            + $"{lod.TilesBuilt} tiles in {tileMs:0} ms");

        if (compare)
        {
            var real = new RealScene(gen);
            sw.Restart();
            var have = new HashSet<ChunkPos>();
            // Sampling every 8 voxels is enough, because a chunk is 32 voxels wide; any chunk this
            // skips is still made on demand by BlockAt.
            for (int i = 0; i < width; i += 8)
            {
                for (int n = -depth; n <= depth; n += Math.Max(1, depth))
                {
                    var p = from + dir * i + normal * n;
                    // Chunk rows are clamped to the world's 0 to 511 height range; heights outside
                    // it read as Air.
                    for (int cy = Math.Max(0, bottom >> 5); cy <= Math.Min(511, top) >> 5; cy++)
                    {
                        have.Add(new ChunkPos((int)MathF.Floor(p.X) >> 5, cy, (int)MathF.Floor(p.Y) >> 5));
                    }
                }
            }
            real.Warm(have);
            double realMs = sw.Elapsed.TotalMilliseconds;

            pages.Add(Draw(real.BlockAt, from, dir, normal, width, bottom, top, depth,
                scale));
            pages.Add(Diff(lodAt, real.BlockAt, from, dir, width, bottom, top, scale,
                stride, report));
            report.Append($"; {have.Count} chunks of the real world in {realMs:0} ms");
        }

        int cellWidth = width * scale;
        int gap = 6;
        // Every page is cellWidth pixels wide, so a gap of 6 rows takes this many RGB bytes.
        int gapBytes = gap * cellWidth * 3;
        // The pages are packed top to bottom, with the byte count of the white gap rows between
        // them.
        var all = new byte[pages.Sum(p => p.Length) + gapBytes * (pages.Count - 1)];
        Array.Fill(all, (byte)255); // gaps are white
        int o = 0;
        foreach (var p in pages)
        {
            Buffer.BlockCopy(p, 0, all, o, p.Length);
            o += p.Length + gapBytes;
        }

        // The total height is the page rows times the page count, plus the gaps; this must agree
        // with the size of all.
        PngFile.Write(file, cellWidth, height * scale * pages.Count + gap * (pages.Count - 1), all);
        Console.WriteLine($"{report} -> {file}");
        return 0;
    }

    /// <summary>
    /// Runs --farlandssurvey: a top-down map around (x, z) read from
    /// <see cref="MapSurvey"/>, one cell every <c>stride</c> voxels. Each cell is
    /// shaded by its cover block and brightened by its height; sky cells are dark,
    /// woods are tinted green and lens islands washed toward white. Villages are
    /// marked with red squares and places with yellow ones.
    /// </summary>
    public static int Survey(string[] args)
    {
        Thread.CurrentThread.CurrentCulture = System.Globalization.CultureInfo.InvariantCulture;
        var positionals = args.Skip(1).Where(a => !a.Contains('=')).ToList();
        var named = args.Skip(1).Where(a => a.Contains('='))
            .ToDictionary(a => a[..a.IndexOf('=')].ToLowerInvariant(),
                a => a[(a.IndexOf('=') + 1)..]);
        if (positionals.Count < 3
            || !int.TryParse(positionals[0], out int seed)
            || !int.TryParse(positionals[1], out int cx)
            || !int.TryParse(positionals[2], out int cz))
        {
            Console.WriteLine("Usage: Belnozo [--farlands] --farlandssurvey seed x z "
                + "[cells=768] [stride=16] [scale=1] [file=out.png] [before=0|1]");
            return 2;
        }
        int cells = named.TryGetValue("cells", out string? cv) && int.TryParse(cv, out int c)
            ? c : 768;
        int stride = named.TryGetValue("stride", out string? sv) && int.TryParse(sv, out int st)
            ? st : 16;
        int scale = named.TryGetValue("scale", out string? pv) && int.TryParse(pv, out int p1)
            ? Math.Clamp(p1, 1, 8) : 1;
        string file = named.GetValueOrDefault("file", $"survey_{seed}_{cx}_{cz}.png");
        bool before = named.TryGetValue("before", out string? bv) && bv != "0";

        // before=1 surveys the generator with the MapNature fault.
        var gen = before ? TerrainGenerator.WithFarlandsFault(seed, FarFault.MapNature)
            : new TerrainGenerator(seed);
        gen.PrepareRivers().Wait();

        var sw = Stopwatch.StartNew();
        var survey = new MapSurvey(gen, cx, cz, cells, stride);
        double ms = sw.Elapsed.TotalMilliseconds;

        // Uses survey.Cells rather than the cells argument, since the image follows what MapSurvey
        // actually made.
        int side = survey.Cells * scale;
        var pixels = new byte[side * side * 3];
        long ground = 0, sea = 0, air = 0, trees = 0, treesInSky = 0;
        for (int dz = 0; dz < survey.Cells; dz++)
        {
            for (int dx = 0; dx < survey.Cells; dx++)
            {
                var cover = survey.CoverAt(dx, dz);
                int top = survey.TopAt(dx, dz);
                var colour = Blocks.Palette[(byte)cover]
                    * (0.7f + 0.3f * Math.Min(1f, (float)top / Math.Max(1, survey.Layers)));
                if (cover == BlockType.GridPanel)
                {
                    air++;
                    if (survey.TreeAt(dx, dz)) treesInSky++;
                    colour = new Vector3(0.16f, 0.16f, 0.2f);
                }
                else if (cover == BlockType.WoolBlue) sea++;
                else ground++;
                // The green tint is applied after the sky colour, so woods on sky cells still
                // show.
                if (survey.TreeAt(dx, dz))
                {
                    trees++;
                    colour = Vector3.Lerp(colour, new Vector3(0.05f, 0.3f, 0.1f), 0.6f);
                }
                // Lens islands are washed toward white.
                if (survey.IsleAt(dx, dz, out _, out _))
                {
                    colour = Vector3.Lerp(colour, new Vector3(1f), 0.55f);
                }
                Put(pixels, side, dx * scale, dz * scale, scale, colour);
            }
        }
        foreach (var (px, pz, _, _) in survey.Villages)
        {
            // A 5 cell square centred on the village cell; Put clips any part outside the image.
            Put(pixels, side, px * scale - 2 * scale, pz * scale - 2 * scale, 5 * scale,
                new Vector3(0.9f, 0.1f, 0.1f));
        }
        foreach (var (px, pz, _, _, _, _, _) in survey.Pois)
        {
            Put(pixels, side, px * scale - scale, pz * scale - scale, 3 * scale,
                new Vector3(0.95f, 0.85f, 0.1f));
        }

        PngFile.Write(file, side, side, pixels);
        Console.WriteLine($"Survey seed {seed} at ({cx},{cz}), {survey.Cells} cells at stride {stride}"
            + $"{(before ? " BEFORE step 5d (MapNature)" : "")}, built in {ms:0} ms: {ground:N0} ground cells, {sea:N0} sea, "
            + $"{air:N0} sky; woods {trees:N0} ({treesInSky:N0} on sky); "
            + $"{survey.Villages.Count} villages, {survey.Pois.Count} places, "
            + $"{survey.IslandCount} lens islands, {survey.Layers} layers over base "
            + $"{survey.BaseY} -> {file}");
        return 0;

        static void Put(byte[] pixels, int w, int px, int pz, int size, Vector3 colour)
        {
            var b = Vector3.Clamp(colour, Vector3.Zero, Vector3.One) * 255f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    int ix = px + x, iz = pz + y;
                    // Marks near the edge are clipped here instead of failing.
                    if (ix < 0 || iz < 0 || ix >= w || iz >= w) continue;
                    int i = (iz * w + ix) * 3;
                    pixels[i] = (byte)b.X;
                    pixels[i + 1] = (byte)b.Y;
                    pixels[i + 2] = (byte)b.Z;
                }
            }
        }
    }

    /// <summary>
    /// The cross section along the line: one pixel column per voxel along it, one
    /// pixel row per height from <paramref name="top"/> down to
    /// <paramref name="bottom"/>, each shaded by the first drawn block across the
    /// line within <paramref name="depth"/> voxels, darker the further across.
    /// </summary>
    private static byte[] Draw(Func<int, int, int, BlockType> at, Vector2 from, Vector2 along,
        Vector2 toward, int width, int bottom, int top, int depth, int scale)
    {
        int height = top - bottom + 1;
        var pixels = new byte[width * scale * height * scale * 3];
        Parallel.For(0, width, i =>
        {
            for (int y = bottom; y <= top; y++)
            {
                var colour = SkyColour;
                // The scan runs from -depth to +depth, so the near side is found first and hides
                // the blocks behind it.
                for (int n = -depth; n <= depth; n++)
                {
                    var p = from + along * i + toward * n;
                    var block = at((int)MathF.Floor(p.X), y, (int)MathF.Floor(p.Y));
                    if (Blocks.Draws(block))
                    {
                        colour = Blocks.Palette[(byte)block]
                            * (1.15f - 0.4f * (n + depth) / (2f * depth + 1f));
                        break;
                    }
                }
                // The clamp keeps the 1.15 brightening from wrapping past 255 in the byte cast.
                var b = Vector3.Clamp(colour, Vector3.Zero, Vector3.One) * 255f;
                // Row 0 is the top height, so the picture is upright.
                int row = top - y;
                for (int sy = 0; sy < scale; sy++)
                {
                    for (int sx = 0; sx < scale; sx++)
                    {
                        int ix = ((row * scale + sy) * width * scale + i * scale + sx) * 3;
                        pixels[ix] = (byte)b.X;
                        pixels[ix + 1] = (byte)b.Y;
                        pixels[ix + 2] = (byte)b.Z;
                    }
                }
            }
        });
        return pixels;
    }

    /// <summary>
    /// The difference between the tiles and the real world on the line itself:
    /// grey where both are ground, red where only the tile is (ghost), blue where
    /// only the world is (missing), and for water that differs orange (tile only)
    /// or teal (world only). The counts are appended to <paramref name="report"/>.
    /// </summary>
    private static byte[] Diff(Func<int, int, int, BlockType> lod, Func<int, int, int, BlockType> real,
        Vector2 from, Vector2 along, int width, int bottom, int top, int scale, int stride,
        System.Text.StringBuilder report)
    {
        int height = top - bottom + 1;
        var pixels = new byte[width * scale * height * scale * 3];
        // Each column writes only its own slot, so the parallel loop needs no locks; the totals
        // are added up afterwards.
        var perColumn = new (long Ghost, long Missing, long Both, long Buried, long TileWater,
            long WorldWater, int Run)[width];
        Parallel.For(0, width, i =>
        {
            var p = from + along * i;
            int x = (int)MathF.Floor(p.X);
            int z = (int)MathF.Floor(p.Y);
            long ghost = 0, missing = 0, both = 0, buried = 0, tileWater = 0, worldWater = 0;
            int run = 0, longest = 0;
            bool groundAbove = false;
            // The column is walked from the top down, so groundAbove means there is tile ground
            // higher up in the same column.
            for (int y = top; y >= bottom; y--)
            {
                var tileBlock = lod(x, y, z);
                var worldBlock = real(x, y, z);
                // IsGround leaves out water, cover and tree parts, so trees and grass never count
                // as a ghost or a miss.
                bool inTile = IsGround(tileBlock);
                bool inWorld = IsGround(worldBlock);
                var colour = inTile && inWorld ? new Vector3(0.55f)
                    : inTile ? new Vector3(0.9f, 0.15f, 0.12f)
                    : inWorld ? new Vector3(0.12f, 0.25f, 0.9f)
                    : new Vector3(1f);
                if (!inTile && !inWorld
                    && (tileBlock == BlockType.Water || worldBlock == BlockType.Water))
                {
                    colour = tileBlock == worldBlock ? new Vector3(0.75f, 0.88f, 0.95f)
                        : tileBlock == BlockType.Water ? new Vector3(0.95f, 0.65f, 0.15f)
                        : new Vector3(0.2f, 0.65f, 0.6f);
                }
                if (inTile && inWorld) both++;
                else if (inTile) ghost++;
                else if (inWorld) missing++;
                // A ghost run is a stretch of tile ground over world air without a break. Any
                // other voxel ends it.
                if (inTile && !inWorld)
                {
                    run++;
                    longest = Math.Max(longest, run);
                }
                else
                {
                    run = 0;
                }
                if (tileBlock == BlockType.Water && worldBlock != BlockType.Water) tileWater++;
                if (worldBlock == BlockType.Water && tileBlock != BlockType.Water) worldWater++;
                // This counts tile water that lies below tile ground anywhere above it in the
                // column.
                if (tileBlock == BlockType.Water && groundAbove) buried++;
                if (inTile) groundAbove = true;

                // No clamp is needed here, since every diff colour has components between 0 and 1.
                var b = colour * 255f;
                int row = top - y;
                for (int sy = 0; sy < scale; sy++)
                {
                    for (int sx = 0; sx < scale; sx++)
                    {
                        int ix = ((row * scale + sy) * width * scale + i * scale + sx) * 3;
                        pixels[ix] = (byte)b.X;
                        pixels[ix + 1] = (byte)b.Y;
                        pixels[ix + 2] = (byte)b.Z;
                    }
                }
            }
            perColumn[i] = (ghost, missing, both, buried, tileWater, worldWater, longest);
        });

        long totalGhost = 0, totalMissing = 0, totalBoth = 0, totalBuried = 0;
        long totalTileWater = 0, totalWorldWater = 0;
        int tallest = 0, overStride = 0;
        foreach (var column in perColumn)
        {
            totalGhost += column.Ghost;
            totalMissing += column.Missing;
            totalBoth += column.Both;
            totalBuried += column.Buried;
            totalTileWater += column.TileWater;
            totalWorldWater += column.WorldWater;
            tallest = Math.Max(tallest, column.Run);
            // A run taller than one cell means the tile is wrong by more than its own resolution.
            if (column.Run > stride) overStride++;
        }
        report.AppendLine().Append(
            $"  along the line: ground in both {totalBoth:N0} voxels; GHOST (tile solid, world air) "
            + $"{totalGhost:N0}, tallest run {tallest} voxels, {overStride} columns with a run over a cell "
            + $"({stride}); MISSING (world solid, tile air) {totalMissing:N0}; water: tile only "
            + $"{totalTileWater:N0}, world only {totalWorldWater:N0}, tile water UNDER ground {totalBuried:N0}");
        return pixels;
    }

    /// <summary>
    /// The colour drawn where no block is found across the line.
    /// </summary>
    private static readonly Vector3 SkyColour = new(0.62f, 0.78f, 0.93f);

    /// <summary>
    /// A built tile together with the trees and structures painted over it,
    /// keyed by column index and then by cell height.
    /// </summary>
    internal sealed class TileView
    {
        public TileView(LodTile tile, Dictionary<int, Dictionary<int, BlockType>> trees,
            Dictionary<int, Dictionary<int, BlockType>> structures)
        {
            Tile = tile;
            Trees = trees;
            Structures = structures;
        }

        /// <summary>The surfaces the renderer draws, before anything else.</summary>
        public LodTile Tile { get; }

        /// <summary>
        /// The trees painted over the tile (LodTileBuilder.DebugTreeOverlay), or
        /// empty when trees are off, in quick mode, or when the tile has no windows.
        /// </summary>
        public Dictionary<int, Dictionary<int, BlockType>> Trees { get; }

        /// <summary>
        /// The generated structures over the tile (LodTileBuilder.DebugStructureOverlay),
        /// or empty in quick mode or when the tile has no windows.
        /// </summary>
        public Dictionary<int, Dictionary<int, BlockType>> Structures { get; }
    }

    /// <summary>
    /// The generator's LOD tiles, built lazily per stride and tile origin and
    /// shared across threads, read back a voxel at a time through
    /// <see cref="BlockAt"/>.
    /// </summary>
    internal sealed class LodScene
    {
        public LodScene(TerrainGenerator generator, bool quick, bool trees)
        {
            this.generator = generator;
            this.quick = quick;
            this.trees = trees;
            templates = new LodTreeTemplates();
        }

        public TerrainGenerator Generator => generator;

        // The origin of the 32 cell wide tile at this stride that holds a world
        // coordinate.
        public static int TileOrigin(int w, int stride)
        {
            // For example, at stride 8 a tile spans 256 voxels, so w = -1 gives origin -256 and w
            // = 255 gives 0.
            return VoxelWorld.FloorDiv(w, 32 * stride) * (32 * stride);
        }

        /// <summary>
        /// The tile holding a column. The last tile looked up is remembered per
        /// thread, so runs of queries on the same tile skip the dictionary.
        /// </summary>
        public TileView TileHolding(int stride, int wx, int wz)
        {
            int ox = TileOrigin(wx, stride);
            int oz = TileOrigin(wz, stride);
            // Copy the thread static once, so the check and the return read the same tuple.
            var held = last;
            // The scene is part of the key because the cache is static per thread, and another
            // LodScene on the same thread must not get this one's tile.
            if (ReferenceEquals(held.Scene, this) && held.Stride == stride
                && held.Ox == ox && held.Oz == oz)
            {
                return held.View;
            }
            var tile = Hold(stride, ox, oz);
            last = (this, stride, ox, oz, tile);
            return tile;
        }

        private TileView Hold(int stride, int ox, int oz)
        {
            // Lazy makes sure each tile is built once even when two threads race on GetOrAdd; the
            // losing Lazy is thrown away before Value is read.
            return tiles.GetOrAdd((stride, ox, oz), _ => new Lazy<TileView>(() =>
            {
                var tile = quick
                    ? LodTileBuilder.Build(generator, stride, ox, oz, 63, null, null, true)
                    : LodTileBuilder.Build(generator, stride, ox, oz, 63, null,
                        templates, false);
                // Counted inside the factory, so a tile read from the cache does not add to
                // TilesBuilt.
                Interlocked.Increment(ref TilesBuilt);
                // Quick tiles and tiles with no windows get no overlays.
                if (quick || tile.Windows.Count == 0)
                {
                    // Quick tiles and tiles with no windows get new, empty overlays, so BlockAt's
                    // lookups simply miss.
                    return new TileView(tile, new(), new());
                }
                var overlay = trees
                    ? LodTileBuilder.DebugTreeOverlay(generator, stride, ox, oz, templates,
                        null, tile.TopCell)
                    : new Dictionary<int, Dictionary<int, BlockType>>();
                return new TileView(tile, overlay,
                    LodTileBuilder.DebugStructureOverlay(generator, stride, ox, oz).Structures);
            })).Value;
        }

        private TerrainGenerator generator;
        private readonly LodTreeTemplates templates;
        private readonly bool quick;
        private readonly bool trees;
        private readonly ConcurrentDictionary<(int, int, int), Lazy<TileView>> tiles = new();

        /// <summary>Tiles actually built.</summary>
        public int TilesBuilt;

        [ThreadStatic]
        private static (LodScene? Scene, int Stride, int Ox, int Oz, TileView View) last;

        /// <summary>
        /// The block the tiles hold at a voxel: the tile's ground, the deck filled
        /// in where the ground is empty, then the structures painted over it, and
        /// the trees where it is still air.
        /// </summary>
        public BlockType BlockAt(int stride, int x, int y, int z)
        {
            // The unsigned cast sends negative heights to Air too, so only 0 to 511 reach the
            // tiles.
            if ((uint)y >= 512) return BlockType.Air;
            var tile = TileHolding(stride, x, z);
            var t = tile.Tile;
            // FloorDiv rounds toward negative infinity, so a voxel left of the origin lands in
            // cell -1 of the border, not in cell 0.
            int cx = VoxelWorld.FloorDiv(x - t.TileOriginX, stride);
            int cz = VoxelWorld.FloorDiv(z - t.TileOriginZ, stride);
            // y is never negative here, so plain division gives the cell floor. For example, y 100
            // at stride 8 is cell 12.
            int cy = y / stride;
            // Columns are stored with a one cell border on every side, so cell (-1, -1) is index 0
            // and a row is Span wide. For example, with Span 34, cell (0, 0) is column 35.
            int column = cx + 1 + (cz + 1) * t.Span;
            var value = t.GroundBlockAt(cx, cy, cz);
            // Empty cells within a column's deck are filled: grass at the deck's
            // top, dirt for the filler depth below it, stone under that.
            if (value == BlockType.Air && t.DeckTop[column] != int.MinValue
                && cy <= t.DeckTop[column] && cy >= t.DeckBottom[column])
            {
                value = cy == t.DeckTop[column] ? BlockType.GrassPlains
                    : cy > t.DeckTop[column] - LodTileBuilder.FillerDepthCells(stride)
                        ? BlockType.Dirt : BlockType.Stone;
            }
            // Structures overwrite whatever is there; trees only fill air.
            if (tile.Structures.TryGetValue(column, out var structure)
                && structure.TryGetValue(cy, out var s))
            {
                value = s;
            }
            else if (value == BlockType.Air && tile.Trees.TryGetValue(column, out var plant)
                && plant.TryGetValue(cy, out var p))
            {
                value = p;
            }
            return value;
        }
    }

    /// <summary>
    /// The real chunk generator: chunks are generated on demand and kept, and
    /// <see cref="Warm"/> generates a set of them in parallel up front.
    /// </summary>
    private sealed class RealScene
    {
        public RealScene(TerrainGenerator generator)
        {
            this.generator = generator;
            chunks = new ConcurrentDictionary<ChunkPos, Chunk>();
        }

        public void Warm(IEnumerable<ChunkPos> wanted)
        {
            // GetOrAdd may run the factory twice in a race; only one chunk is kept.
            Parallel.ForEach(wanted, pos => chunks.GetOrAdd(pos, p =>
            {
                var chunk = new Chunk(p);
                generator.Generate(chunk);
                return chunk;
            }));
        }

        public BlockType BlockAt(int x, int y, int z)
        {
            if ((uint)y >= 512) return BlockType.Air;
            var pos = new ChunkPos(x >> 5, y >> 5, z >> 5);
            return chunks.GetOrAdd(pos, p =>
            {
                var chunk = new Chunk(p);
                generator.Generate(chunk);
                return chunk;
            }).Get(x & 31, y & 31, z & 31);
        }

        private TerrainGenerator generator;
        private readonly ConcurrentDictionary<ChunkPos, Chunk> chunks;
    }
}
