/*
 * Measures how long it takes to build the distance-based detail tiles of one horizon from scratch,
 * and how large their meshes are. Run lists candidate tiles for each band by how far each tile is
 * from the camera chunk. It builds them on LodWorkers in two batches, and each worker writes into
 * arrays indexed by the tile's position in the candidate list. Afterwards it adds up per-level
 * timings and mesh sizes. PrintPicture reads the same candidate list and canopy flags in that same
 * order to draw the map.
 */
using System.Diagnostics;
using Belnozo.World.Lod;

namespace Belnozo.World.Lod;

/// <summary>
/// The <c>--lodcost</c> probe: no window, no GL, run against a bare
/// <see cref="TerrainGenerator"/>. It measures milliseconds per tile per LOD level and the total
/// of building a whole ring cold and, on request, prints where the three horizon bands landed as
/// a top-down character picture, each character naming the level that covers it.
///
/// The probe is fixed to the pre-far-lands design (L1-L3, 96-chunk horizon), so it refuses any
/// larger ring up front and points at the commands that measure that instead.
/// </summary>
public static class LodProbe
{
    /// <summary>One horizon band: level, sample stride, tile size and chunk ring bounds.</summary>
    private readonly record struct Band(int Level, int Stride, int TileChunks, int Inner, int Outer);

    /// <param name="mode">
    /// Every mode builds all candidate tiles cold and prints timings; "picture" and "tiles" also
    /// print the top-down picture.
    /// </param>
    public static void Run(string mode, int seed, int x, int z, int horizonChunks, int threads)
    {
        // Larger rings are refused here, before any clamping, so the 96 upper bound of the clamp
        // below never changes a value.
        if (horizonChunks > 96)
        {
            Console.WriteLine($"Belnozo --lodcost: {horizonChunks} chunks asked for, but this probe is frozen "
                + "at the pre-far-lands L1-L3/96-chunk model "
                + "(see LodProbe's own doc) and would silently mismeasure anything past it.");
            Console.WriteLine("Use --vdcoverage for real selection coverage or --renderprobe for real "
                + "draw cost at the far-lands ladder's own stops (up to 384 chunks) instead.");
            return;
        }
        // Only the lower bound has an effect after the guard above: a request of 8 becomes 16.
        horizonChunks = Math.Clamp(horizonChunks, 16, 96);
        threads = Math.Clamp(threads, 1, 64);

        // The pre-far-lands bands, in chunks.
        Band[] bands =
        [
            new Band(1, 2, 2, 16, 32),
            new Band(2, 4, 4, 32, 64),
            new Band(3, 8, 8, 64, 96),
        ];

        var generator = new TerrainGenerator(seed);
        var source = new LodSource(generator, 4096);

        // FloorDiv rounds toward negative infinity, so block -1 maps to chunk -1 rather than chunk
        // 0.
        var cameraChunkX = VoxelWorld.FloorDiv(x, 32);
        var cameraChunkZ = VoxelWorld.FloorDiv(z, 32);

        var candidates = new List<(Band Band, int OriginX, int OriginZ, double RingDistance)>();
        foreach (var band in bands)
        {
            // The horizon can cut a band short or remove it. At 48 chunks, L2 runs from 32 to 48
            // and L3, whose inner edge is 64, is skipped.
            var outer = Math.Min(band.Outer, horizonChunks);
            if (band.Inner >= outer)
            {
                continue;
            }
            // The scan box is padded by one tile on each side. The distance test below then
            // decides which tiles are actually kept.
            var minTileX = (cameraChunkX - outer) / band.TileChunks - 1;
            var maxTileX = (cameraChunkX + outer) / band.TileChunks + 1;
            var minTileZ = (cameraChunkZ - outer) / band.TileChunks - 1;
            var maxTileZ = (cameraChunkZ + outer) / band.TileChunks + 1;
            for (var tileZ = minTileZ; tileZ <= maxTileZ; tileZ++)
            {
                for (var tileX = minTileX; tileX <= maxTileX; tileX++)
                {
                    var chunkMinX = tileX * band.TileChunks;
                    var chunkMaxX = chunkMinX + band.TileChunks - 1;
                    var chunkMinZ = tileZ * band.TileChunks;
                    var chunkMaxZ = chunkMinZ + band.TileChunks - 1;
                    var gapX = Math.Max(0, Math.Max(chunkMinX - cameraChunkX, cameraChunkX - chunkMaxX));
                    var gapZ = Math.Max(0, Math.Max(chunkMinZ - cameraChunkZ, cameraChunkZ - chunkMaxZ));
                    // This is the Euclidean gap in chunks from the camera chunk to the nearest
                    // chunk of the tile. For camera chunk (0,0) and an L2 tile spanning x 40..43
                    // and z 0..3, the gap is 40, which lies inside [32,64), so the tile is kept.
                    var distance = Math.Sqrt((double)gapX * gapX + gapZ * gapZ);
                    if (distance < band.Inner || distance >= outer)
                    {
                        continue;
                    }
                    candidates.Add((band, chunkMinX, chunkMinZ, distance));
                }
            }
        }
        Console.WriteLine($"Belnozo --lodcost {mode}: seed {seed}, camera ({x}, {z}) = chunk "
            + $"({cameraChunkX}, {cameraChunkZ}), horizon {horizonChunks} chunks, {threads} thread(s)");
        Console.WriteLine($"{candidates.Count} candidate tiles selected (L1 {candidates.Count(c => c.Band.Level == 1)}, "
            + $"L2 {candidates.Count(c => c.Band.Level == 2)}, L3 {candidates.Count(c => c.Band.Level == 3)})");

        // Built through LodWorkers rather than Parallel.For: the first quarter (at least one tile)
        // under the near-ring cap, then the rest with the cap lifted.
        var built = new LodTile?[candidates.Count];
        var hasCanopy = new bool[candidates.Count];
        var perLevelCount = new int[4];
        var perLevelMs = new double[4];
        using var pool = new LodWorkers(threads);
        Console.WriteLine($"built through LodWorkers: {pool.ThreadCount} worker thread(s) at BelowNormal priority, "
            + $"active cap {pool.ActiveCap} until the near ring is full, then {pool.ThreadCount}");
        var overall = Stopwatch.StartNew();
        // This is a quarter of the candidates, but at least one and never more than the total. Ten
        // candidates give 2, three give 1, and zero gives 0, in which case the first BuildRange
        // returns at once.
        var activeCount = Math.Min(candidates.Count, Math.Max(1, candidates.Count / 4));
        void Build(int index)
        {
            var (band, originX, originZ, _) = candidates[index];
            var timer = Stopwatch.StartNew();
            // Tile origins are stored in chunks and converted to block coordinates by multiplying
            // by 32. The timer covers only GetOrBuild, not the tree overlay that follows.
            built[index] = source.GetOrBuild(band.Stride, originX * 32, originZ * 32);
            timer.Stop();
            // Whether any tree stamp reaches into the tile's own 32x32 interior.
            var overlay = LodTileBuilder.DebugTreeOverlay(generator, band.Stride, originX * 32, originZ * 32,
                null, null, null);
            // Overlay keys index a 34-wide grid with a one-cell border. Key 35 is cell (0,0),
            // inside the tile. Key 0 is cell (-1,-1), on the border, so it does not count.
            hasCanopy[index] = overlay.Keys.Any(idx =>
            {
                var side = 34;
                var cellX = (idx % side) - 1;
                var cellZ = (idx / side) - 1;
                return cellX >= 0 && cellX < 32 && cellZ >= 0 && cellZ < 32;
            });
            // Build runs on worker threads, so both per-level arrays are updated under one lock.
            // The arrays are indexed by level 1..3, and slot 0 stays unused.
            lock (perLevelCount)
            {
                perLevelCount[band.Level]++;
                perLevelMs[band.Level] += timer.Elapsed.TotalMilliseconds;
            }
        }
        void BuildRange(int from, int to)
        {
            if (to <= from)
            {
                return;
            }
            // One count per queued tile. The finally block below signals even when Build throws,
            // so Wait cannot block forever.
            using var done = new CountdownEvent(to - from);
            for (var i = from; i < to; i++)
            {
                var index = i;
                // index is copied per iteration so that each queued closure builds its own tile.
                pool.Enqueue(() =>
                {
                    try
                    {
                        Build(index);
                    }
                    finally
                    {
                        done.Signal();
                    }
                });
            }
            done.Wait();
        }
        // The order matters here. The first batch finishes under the cap, its time is recorded,
        // and only then is the cap lifted for the rest.
        BuildRange(0, activeCount);
        var nearRingBuilt = overall.Elapsed;
        pool.SetNearRingFull(true);
        BuildRange(activeCount, candidates.Count);
        overall.Stop();

        long quadCount = 0;
        long meshBytes = 0;
        long windowCount = 0;
        foreach (var tile in built)
        {
            // Null entries are skipped and add nothing to the totals.
            if (tile == null)
            {
                continue;
            }
            windowCount += tile.Windows.Count;
            foreach (var window in tile.Windows)
            {
                var mesh = window.Mesh;
                // Each quad is counted as six indices, so 600 opaque indices count as 100 quads.
                quadCount += mesh.OpaqueIndices.Length / 6 + mesh.WaterIndices.Length / 6 + mesh.GlassIndices.Length / 6;
                // Each vertex element is counted as 8 bytes and each index as 4 bytes.
                meshBytes += (long)(mesh.OpaqueVertices.Length + mesh.WaterVertices.Length + mesh.GlassVertices.Length) * 8;
                meshBytes += (long)(mesh.OpaqueIndices.Length + mesh.WaterIndices.Length + mesh.GlassIndices.Length) * 4;
            }
        }

        Console.WriteLine();
        Console.WriteLine($"{"level",-6} {"tiles",6} {"avg ms/tile",12} {"total ms",10}");
        for (var level = 1; level <= 3; level++)
        {
            var count = perLevelCount[level];
            // Levels with no tiles report 0 instead of dividing by zero.
            var avgMs = count == 0 ? 0 : perLevelMs[level] / count;
            Console.WriteLine($"L{level,-5} {count,6} {avgMs,12:F2} {perLevelMs[level],10:F0}");
        }
        Console.WriteLine();
        Console.WriteLine(
            $"{candidates.Count} tiles built in {overall.Elapsed.TotalSeconds:F2} s wall "
            + $"({pool.ThreadCount} worker thread(s); first {activeCount} under the near-ring cap "
            + $"in {nearRingBuilt.TotalMilliseconds / 1000d:F2} s), "
            + $"{(long)windowCount:N0} windows, {quadCount:N0} quads, {meshBytes / (1024.0 * 1024.0):F1} MiB of mesh data.");
        Console.WriteLine($"(the plan's own prototype figures, 96-chunk ring: about 1,660 tiles, 225-276 MiB, 6 s cold on 4 threads)");

        // Any other mode stops after the timing table.
        if (mode is "picture" or "tiles")
        {
            Console.WriteLine();
            Console.WriteLine("Top-down picture (each character is one grid step; 1/2/3 = LOD level with no trees, A/B/C = LOD level WITH trees reaching it, . = uncovered, @ = camera):");
            PrintPicture(candidates, hasCanopy, cameraChunkX, cameraChunkZ, horizonChunks);
            var treeTiles = 0;
            for (var i = 0; i < candidates.Count; i++)
            {
                if (hasCanopy[i])
                {
                    treeTiles++;
                }
            }
            Console.WriteLine($"{treeTiles} of {candidates.Count} tiles carry at least one tree stamp.");
        }
    }

    /// <summary>
    /// 61x61 characters spanning the horizon's diameter; where tiles of several levels land on one
    /// character the finest level wins. Tiles a tree stamp reaches into print as A/B/C instead of
    /// 1/2/3.
    /// </summary>
    private static void PrintPicture(List<(Band Band, int OriginX, int OriginZ, double RingDistance)> candidates,
        bool[] hasCanopy, int cameraChunkX, int cameraChunkZ, int horizonChunks)
    {
        const int half = 30;
        const int cells = half * 2 + 1;
        // The horizon diameter is spread over 61 characters. At 96 chunks each character covers
        // about 3.15 chunks.
        var stepChunks = horizonChunks * 2.0 / cells;
        var grid = new char[cells, cells];
        var owner = new int[cells, cells];
        for (var rz = 0; rz < cells; rz++)
        {
            for (var rx = 0; rx < cells; rx++)
            {
                grid[rz, rx] = '.';
                // 99 is larger than any level, so the first tile that lands on a character claims
                // it.
                owner[rz, rx] = 99;
            }
        }
        for (var i = 0; i < candidates.Count; i++)
        {
            var (band, originX, originZ, _) = candidates[i];
            var tileCenterX = originX + band.TileChunks / 2;
            var tileCenterZ = originZ + band.TileChunks / 2;
            // The tile centre is placed relative to the camera and rounded to the nearest
            // character. An L3 tile at origin 64 has its centre at 68; with the camera at 0 and 96
            // chunks, 68 / 3.15 rounds to 22, giving column 52.
            var gridX = half + (int)Math.Round((tileCenterX - cameraChunkX) / stepChunks);
            var gridZ = half + (int)Math.Round((tileCenterZ - cameraChunkZ) / stepChunks);
            // Tiles whose centre falls outside the picture are dropped.
            if (gridX < 0 || gridX >= cells || gridZ < 0 || gridZ >= cells)
            {
                continue;
            }
            // A finer, lower-numbered level replaces a coarser one on the same character.
            if (band.Level < owner[gridZ, gridX])
            {
                owner[gridZ, gridX] = band.Level;
                // Level 2 prints as 'B' if trees reach the tile and as '2' otherwise.
                grid[gridZ, gridX] = hasCanopy[i] ? (char)('A' + band.Level - 1) : (char)('0' + band.Level);
            }
        }
        // The camera mark is written last, so it overwrites whatever tile landed at the centre.
        grid[half, half] = '@';
        for (var rz = 0; rz < cells; rz++)
        {
            var row = new char[cells];
            for (var rx = 0; rx < cells; rx++)
            {
                row[rx] = grid[rz, rx];
            }
            Console.WriteLine(new string(row));
        }
    }
}
