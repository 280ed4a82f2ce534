using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// Second set of view-distance checks. It covers four things:
/// - Column generation must produce the same blocks as generating chunk by chunk.
/// - Every tree root in two separate areas must have its trunk.
/// - A column job must allocate far less than generating layer by layer.
/// - An empty sky chunk must allocate next to nothing.
/// </summary>
public static class ViewDistanceWp2SelfTest
{
    // Fewest non-empty chunks a site's grid must hold, so the identity check compares real terrain.
    private const int MinNonEmpty = 18;

    // Below this there are too few trees to prove anything, and the check says so rather than
    // vacuously passing.
    private const int MinRoots = 20;

    // Most an empty sky chunk may allocate; a block array alone is well over this.
    private const int SkyChunkFloorBytes = 4 * 1024;

    private const int MinEmptySkySites = 6;

    // A trunk with no root is a failure only when it is further than this from every root;
    // nearer ones are only reported.
    private const int CanopySpill = 20;

    // How many of each kind of mismatch are printed.
    private const int NamedAtMost = 8;

    public static int Run()
    {
        // The returned count is the number of failed checks; zero means every check passed.
        return Check("column identity", CheckColumnIdentity)
             + Check("tree roots", CheckTreeRoots)
             + Check("column allocation", CheckAllocation)
             + Check("a generated sky chunk takes no block array", CheckSkyChunkAllocation);
    }

    private static bool CheckColumnIdentity()
    {
        const int layers = WorldConstants.ColumnLayers;
        const int radius = 1;
        const int grid = 2 * radius + 1;
        bool ok = true;
        int lowest = int.MaxValue;
        string lowestSite = "";

        foreach (var site in WorldPrint.Sites)
        {
            // Each site gets a fresh generator on the same seed, so the two paths start from the
            // same state.
            var generator = new TerrainGenerator(4242);
            int first = VoxelWorld.FloorDiv(site.X, WorldConstants.ChunkSize);
            int first2 = VoxelWorld.FloorDiv(site.Z, WorldConstants.ChunkSize);
            int differing = 0;
            int nonEmpty = 0;
            for (int dz = 0; dz < grid; dz++)
            {
                for (int dx = 0; dx < grid; dx++)
                {
                    int cx = first + dx - radius;
                    int cz = first2 + dz - radius;
                    var viaChunks = new Chunk[layers];
                    for (int cy = 0; cy < layers; cy++)
                    {
                        viaChunks[cy] = new Chunk(new ChunkPos(cx, cy, cz));
                        generator.Generate(viaChunks[cy]);
                    }
                    var viaColumn = new Chunk[layers];
                    // The pad is shaped once for the whole column and must be returned even when
                    // generation throws.
                    var pad = generator.ShapePad(cx * WorldConstants.ChunkSize, cz * WorldConstants.ChunkSize);
                    try
                    {
                        for (int cy = 0; cy < layers; cy++)
                        {
                            viaColumn[cy] = new Chunk(new ChunkPos(cx, cy, cz));
                            generator.GenerateFromPad(viaColumn[cy], pad);
                        }
                    }
                    finally { pad.Return(); }

                    for (int cy = 0; cy < layers; cy++)
                    {
                        if (!viaChunks[cy].IsEmpty) nonEmpty++;
                        bool differs = false;
                        // Each layer stops comparing at its first differing voxel; the check
                        // counts differing chunks, not voxels.
                        for (int i = 0; i < WorldConstants.ChunkVoxelCount && !differs; i++)
                            differs = viaChunks[cy].Raw[i] != viaColumn[cy].Raw[i];
                        if (differs) differing++;
                    }
                }
            }

            // The leanest site is tracked across all sites and printed even when every site
            // passes, to show the margin over the floor.
            if (nonEmpty < lowest) { lowest = nonEmpty; lowestSite = site.Name; }

            // A site with too little terrain fails even when nothing differs, since matching empty
            // chunks proves nothing.
            if (differing != 0 || nonEmpty < MinNonEmpty)
            {
                System.Console.WriteLine($"    {site.Name}: {differing} differing chunks of {grid * grid * layers}, {nonEmpty} non-empty (floor {MinNonEmpty})");
                ok = false;
            }
        }

        System.Console.WriteLine($"    leanest site {lowestSite}: {lowest} non-empty chunks of {grid * grid * layers} (floor {MinNonEmpty})");
        return ok;
    }

    private static bool CheckTreeRoots()
    {
        // The village square, and a second area of a different tree biome clear of it.
        var generator = new TerrainGenerator(4242);
        var village = WorldPrint.Sites.First(s => s.Name == "village");
        RectI squareArea = RectI.FromSize(village.X - 128, village.Z - 128, 256, 256);
        Biome squareBiome = generator.NaturalBiome(village.X, village.Z);

        var second = FindTreeSiteClearOf(generator, squareArea, squareBiome, village.X, village.Z, 12000);
        if (second is not { } secondSite)
        {
            System.Console.WriteLine($"    no second tree biome (not {squareBiome}) found clear of the village square");
            return false;
        }
        RectI secondArea = RectI.FromSize(secondSite.X - 128, secondSite.Z - 128, 256, 256);
        // The search already skips overlapping squares; this check catches a mismatch between the
        // two square sizes.
        if (secondArea.Overlaps(squareArea))
        {
            System.Console.WriteLine($"    the second area at ({secondSite.X}, {secondSite.Z}) overlaps the village square");
            return false;
        }

        System.Console.WriteLine($"    village square is {squareBiome}, second square at ({secondSite.X}, {secondSite.Z}) is {secondSite.Biome}");
        return CheckTreeRootsOver(generator, $"village ({squareBiome})", squareArea)
             & CheckTreeRootsOver(generator, $"second ({secondSite.Biome})", secondArea);
    }

    /// <summary>Roots against trunks over one area. Trunks come only from candidates inside the area,
    /// so the check cannot pass by counting a neighbour's tree.</summary>
    private static bool CheckTreeRootsOver(TerrainGenerator generator, string label, RectI area)
    {
        var shaped = generator.DebugShapeArea(area);
        var roots = new HashSet<(int X, int Z)>(generator.DebugTreeRoots(area, shaped, false));
        var trunks = TrunksAtCandidates(generator, area, shaped);

        var uncovered = roots.Where(r => !trunks.Contains(r)).ToList();
        var unoffered = trunks.Where(t => !roots.Contains(t)).ToList();
        // Only trunks beyond canopy reach of every root fail the check; a nearer one is reported
        // but is likely a neighbouring tree's spill.
        var vismatch = unoffered.Where(t => NearestRoot(roots, t) > CanopySpill).ToList();
        System.Console.WriteLine($"    {label}: {roots.Count} roots, {trunks.Count} candidates with a trunk; {uncovered.Count} roots with no trunk, {unoffered.Count} trunks with no root ({vismatch.Count} of them clear of every root)");
        foreach (var t in unoffered.Take(NamedAtMost))
        {
            var col = shaped.ColumnAt(t.X, t.Z);
            string biome = shaped.BiomeAt(t.X, t.Z).ToString();
            System.Console.WriteLine($"      extra trunk at {t}, ground {col.Height}, biome {biome}, nearest root {NearestRoot(roots, t)} voxels (spill reach {CanopySpill})");
        }
        foreach (var r in uncovered.Take(NamedAtMost))
        {
            var col = shaped.ColumnAt(r.X, r.Z);
            System.Console.WriteLine($"      missing root at {r}, ground {col.Height}, biome {shaped.BiomeAt(r.X, r.Z)}");
        }
        if (unoffered.Count > NamedAtMost || uncovered.Count > NamedAtMost)
            System.Console.WriteLine($"      ... and the rest: at most {NamedAtMost} of each are named");

        // The root floor is checked after printing, so a sparse area still shows its counts before
        // failing.
        if (roots.Count < MinRoots)
        {
            System.Console.WriteLine($"    {label}: only {roots.Count} roots, too few to prove anything (floor {MinRoots})");
            return false;
        }
        // Trunks with no root near them fail alongside roots with no trunk; nearby extra trunks
        // are tolerated.
        return uncovered.Count == 0 && vismatch.Count == 0;
    }

    private static int NearestRoot(HashSet<(int X, int Z)> roots, (int X, int Z) at)
    {
        // With no roots at all every trunk measures int.MaxValue and counts as clear of every
        // root.
        int nearest = int.MaxValue;
        foreach (var (rx, rz) in roots)
            nearest = Math.Min(nearest, Math.Max(Math.Abs(rx - at.X), Math.Abs(rz - at.Z)));
        return nearest;
    }

    /// <summary>Every candidate column in the area whose surface carries its biome's trunk block, read
    /// back from what was generated rather than from the area's own roots, so the test catches a
    /// trunk that no root answers for.</summary>
    private static HashSet<(int X, int Z)> TrunksAtCandidates(TerrainGenerator generator, RectI area, TerrainGenerator.ShapedArea shaped)
    {
        const int layers = WorldConstants.ColumnLayers;
        int chunkFirstX = VoxelWorld.FloorDiv(area.MinX, WorldConstants.ChunkSize);
        int chunkLastX = VoxelWorld.FloorDiv(area.MaxX, WorldConstants.ChunkSize);
        int chunkFirstZ = VoxelWorld.FloorDiv(area.MinZ, WorldConstants.ChunkSize);
        int chunkLastZ = VoxelWorld.FloorDiv(area.MaxZ, WorldConstants.ChunkSize);

        var chunksByColumn = new Dictionary<(int, int), Chunk[]>();
        for (int cz = chunkFirstZ; cz <= chunkLastZ; cz++)
            for (int cx = chunkFirstX; cx <= chunkLastX; cx++)
            {
                var column = new Chunk[layers];
                for (int cy = 0; cy < column.Length; cy++)
                {
                    column[cy] = new Chunk(new ChunkPos(cx, cy, cz));
                    generator.Generate(column[cy]);
                }
                chunksByColumn[(cx, cz)] = column;
            }

        BlockType BlockAt(int wx, int wy, int wz)
        {
            int cx = VoxelWorld.FloorDiv(wx, WorldConstants.ChunkSize);
            int cz = VoxelWorld.FloorDiv(wz, WorldConstants.ChunkSize);
            int cy = VoxelWorld.FloorDiv(wy, WorldConstants.ChunkSize);
            // Heights above or below the column's layers read as air, so a candidate at the
            // column's edge adds no trunk instead of throwing.
            if (cy < 0 || cy >= layers) return BlockType.Air;
            // Chunks are 32 voxels on a side here, so the low five bits of a world coordinate give
            // its place inside the chunk; FloorDiv keeps negative coordinates in the right chunk,
            // where plain division would round toward zero.
            return chunksByColumn[(cx, cz)][cy].Get(wx & 31, wy & 31, wz & 31);
        }

        // Floor rather than a cast keeps negative coordinates in the right cell: -5 / 12 floors to
        // cell -1, where a cast would give 0.
        int firstCell = (int)MathF.Floor(area.MinX / 12f);
        int lastCell = (int)MathF.Floor(area.MaxX / 12f);
        int firstCellZ = (int)MathF.Floor(area.MinZ / 12f);
        int lastCellZ = (int)MathF.Floor(area.MaxZ / 12f);
        var trunks = new HashSet<(int X, int Z)>();
        for (int cz = firstCellZ; cz <= lastCellZ; cz++)
            for (int cx = firstCell; cx <= lastCell; cx++)
            {
                // Tree candidates sit one per 12-by-12 cell, offset by seeded hashes; a hash of
                // 0.5 in cell 3 puts the candidate at 36 + 6 = 42.
                int tx = cx * 12 + (int)(Noise.Hash2(cx, cz, generator.Seed + 1013) * 12f);
                int tz = cz * 12 + (int)(Noise.Hash2(cx, cz, generator.Seed + 2027) * 12f);
                if (!area.Contains(tx, tz)) continue;
                // The trunk's first block is looked for one voxel above the shaped ground height.
                int farmlandY = shaped.ColumnAt(tx, tz).Height + 1;
                if (farmlandY < 0 || farmlandY >= WorldConstants.MaxHeight) continue;
                // Only a candidate in a biome that grows trees can carry a trunk.
                var info = Biomes.Get(shaped.BiomeAt(tx, tz));
                if (info.Shape == TreeShape.None) continue;
                BlockType trunk = info.Trunk;
                if (BlockAt(tx, farmlandY, tz) == trunk)
                    trunks.Add((tx, tz));
            }
        return trunks;
    }

    /// <summary>First tree biome other than the given one, going out from the site in rings, whose
    /// square sits clear of the area to avoid.</summary>
    private static (int X, int Z, Biome Biome)? FindTreeSiteClearOf(TerrainGenerator generator, RectI avoid, Biome notThis, int startX, int startZ, int maxRadius)
    {
        // Rings start at 256 voxels and grow by 96, sampling 16 points each, 22.5 degrees apart.
        for (int r = 256; r <= maxRadius; r += 96)
            for (int i = 0; i < 16; i++)
            {
                double a = i * Math.PI / 8.0;
                int cx = startX + (int)(r * Math.Cos(a));
                int cz = startZ + (int)(r * Math.Sin(a));
                var biome = generator.NaturalBiome(cx, cz);
                if (biome == notThis) continue;
                if (Biomes.Get(biome).Shape == TreeShape.None) continue;
                var area = RectI.FromSize(cx - 128, cz - 128, 256, 256);
                // A candidate square overlapping the avoided area is passed over, so the two tree
                // areas never share trees.
                if (area.Overlaps(avoid)) continue;
                return (cx, cz, biome);
            }
        return null;
    }

    private static bool CheckAllocation()
    {
        var village = WorldPrint.Sites.First(s => s.Name == "village");
        int cx = VoxelWorld.FloorDiv(village.X, WorldConstants.ChunkSize);
        int cz = VoxelWorld.FloorDiv(village.Z, WorldConstants.ChunkSize);
        const int layers = WorldConstants.ColumnLayers;

        // Warm up first so pools are sized and the JIT has run before anything is measured.
        var generator = new TerrainGenerator(4242);
        // Warming runs both paths once, so pool growth and JIT work are not counted against either
        // measurement.
        Warm(generator, cx, cz, layers);

        long perLayer = Measure(() =>
        {
            for (int cy = 0; cy < layers; cy++)
                generator.Generate(new Chunk(new ChunkPos(cx, cy, cz)));
        });
        long column = Measure(() =>
        {
            var pad = generator.ShapePad(cx * WorldConstants.ChunkSize, cz * WorldConstants.ChunkSize);
            try
            {
                for (int cy = 0; cy < layers; cy++)
                    generator.GenerateFromPad(new Chunk(new ChunkPos(cx, cy, cz)), pad);
            }
            finally { pad.Return(); }
        });

        double ratio = (double)column / perLayer;
        System.Console.WriteLine($"    per-layer {perLayer / 1024.0:F0} KB, column job {column / 1024.0:F0} KB ({ratio * 100:F0}%)");
        // The column job passes only when it allocates at most a quarter of what generating layer
        // by layer does.
        return ratio <= 0.25;
    }

    private static bool CheckSkyChunkAllocation()
    {
        // The top column layer, which is sky at most sites.
        const int skyLayer = WorldConstants.ColumnLayers - 1;

        int empty = 0;
        long worst = 0;
        string worstSite = "none";
        foreach (var site in WorldPrint.Sites)
        {
            var generator = new TerrainGenerator(4242);
            int cx = VoxelWorld.FloorDiv(site.X, WorldConstants.ChunkSize);
            int cz = VoxelWorld.FloorDiv(site.Z, WorldConstants.ChunkSize);
            var pad = generator.ShapePad(cx * WorldConstants.ChunkSize, cz * WorldConstants.ChunkSize);
            try
            {
                var chunk = new Chunk(new ChunkPos(cx, skyLayer, cz));
                generator.GenerateFromPad(chunk, pad);
                // Sites whose top layer holds blocks are skipped, and they do not count toward the
                // empty-site floor.
                if (!chunk.IsEmpty) continue;
                empty++;

                // A new chunk is measured so the earlier run's state does not hide an allocation.
                var fresh = new Chunk(new ChunkPos(cx, skyLayer, cz));
                long a = Measure(() => generator.GenerateFromPad(fresh, pad));
                if (a > worst)
                {
                    worst = a;
                    worstSite = site.Name;
                }
            }
            finally
            {
                pad.Return();
            }
        }

        System.Console.WriteLine($"    top layer is empty at {empty} of {WorldPrint.Sites.Length} sites; worst ({worstSite}) allocates {worst} bytes (floor {SkyChunkFloorBytes}, the array alone is {WorldConstants.ChunkVoxelCount})");
        // Fewer than the floor of empty sites means too few sky chunks were measured to prove
        // anything.
        return empty >= MinEmptySkySites && worst <= SkyChunkFloorBytes;
    }

    /// <summary>Runs both the per-layer and the column path once, so pools and the JIT are warm
    /// before anything is measured.</summary>
    private static void Warm(TerrainGenerator generator, int cx, int cz, int layers)
    {
        for (int cy = 0; cy < layers; cy++)
            generator.Generate(new Chunk(new ChunkPos(cx, cy, cz)));
        var pad = generator.ShapePad(cx * WorldConstants.ChunkSize, cz * WorldConstants.ChunkSize);
        try
        {
            for (int cy = 0; cy < layers; cy++)
                generator.GenerateFromPad(new Chunk(new ChunkPos(cx, cy, cz)), pad);
        }
        finally { pad.Return(); }
    }

    private static long Measure(Action action)
    {
        // Settle the heap before counting what the action allocates on this thread.
        System.GC.Collect();
        System.GC.WaitForPendingFinalizers();
        System.GC.Collect();
        // Counting bytes on the current thread ignores allocations by other threads during the
        // action.
        long before = GC.GetAllocatedBytesForCurrentThread();
        action();
        return GC.GetAllocatedBytesForCurrentThread() - before;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool pass;
        // An exception counts as one failure, so a throwing check does not stop the checks after
        // it.
        try { pass = test(); }
        catch (Exception e) { System.Console.WriteLine($"  ERROR  {name}: {e}"); return 1; }
        System.Console.WriteLine("  " + (pass ? "pass" : "FAIL") + "  " + name);
        return pass ? 0 : 1;
    }
}
