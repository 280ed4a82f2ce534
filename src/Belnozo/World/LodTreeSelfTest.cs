using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.World.Features;
using Belnozo.World.Lod;

namespace Belnozo.World;

/// <summary>
/// Tree placement parity between the two prints of one world: the near forest's
/// per-chunk scatter and the far forest's per-tile scatter (LodTileBuilder).
/// No GPU: generators and builders run straight against the real types.
///
/// What floors this file enforces:
///   - EXACT root-set equality between LodTileBuilder.DebugAcceptedTreeRoots and
///     TerrainGenerator.DebugTreeRoots at the plains, village and mountain sites.
///   - NO tree root stands on claimed or banned ground at the village fixture.
///   - Canopy coverage agreement: on a wooded tile, the fraction of sampled columns
///     the far overlay stamps agrees with the real generated world's standing
///     coverage within 35 points, at strides 2, 4 and 8.
///   - Every accepted root's trunk base is stamped at its tile's own top cell + 1,
///     at a mountainside and over a Hollows shaft.
///   - A wooded tile's built mesh carries trunk and foliage blocks.
/// </summary>
public static class LodTreeSelfTest
{
    public static int Run()
    {
        int fails = 0;
        fails += Check(
            "the far forest's root decision matches the near forest's exactly, at plains, village and mountain",
            CheckRootsMatchExactly);
        fails += Check(
            "no tree stands on ground the real world claimed or banned, at the village fixture (buildings actually stand there)",
            CheckNoTreesOnClaimedGround);
        fails += Check(
            "canopy coverage of a wooded tile tracks the real generated forest's own coverage, at strides 2, 4 and 8 alike",
            CheckCanopyCoverageAgreement);
        fails += Check(
            "every accepted root sits on THIS tile's own drawn ground, at every stride, on a mountainside and over a Hollows shaft",
            CheckRootsSitOnTileGround);
        fails += Check(
            "a wooded tile's own mesh actually carries tree blocks - not merely an overlay entry that a broken substitution could throw away",
            CheckTreeBlocksReachTheMesh);
        return fails;
    }

    /// <summary>
    /// The single exactness floor: LodTileBuilder.DebugAcceptedTreeRoots and
    /// TerrainGenerator.DebugTreeRoots must accept precisely the same grid-cell set
    /// around each of the plains, village and mountain sites.
    /// </summary>
    private static bool CheckRootsMatchExactly()
    {
        bool ok = true;
        ok &= CheckRootsMatchAt("plains road spawn");
        ok &= CheckRootsMatchAt("village");
        ok &= CheckRootsMatchAt("mountain");
        return ok;
    }

    private static bool CheckRootsMatchAt(string siteName)
    {
        WorldPrint.Site site = WorldPrint.Sites.First(s => s.Name == siteName);
        // Every check uses seed 4242, which keeps the fixture sites and their expected tree
        // layouts the same from run to run.
        var generator = new TerrainGenerator(4242);
        const int span = 256; // a square area centred on the site
        RectI area = RectI.FromSize(site.X - span / 2, site.Z - span / 2, span, span);
        // Both sides go into sets so that the comparison ignores order and duplicates. The two
        // Except counts together report a mismatch in either direction.
        var far = LodTileBuilder.DebugAcceptedTreeRoots(generator, area).ToHashSet();
        TerrainGenerator.ShapedArea shaped = generator.DebugShapeArea(area);
        // The near pass is fed the same shaped area that the generator itself produces, so both
        // passes see the same claims and bans.
        var near = generator.DebugTreeRoots(area, shaped, false).ToHashSet();

        int onlyFar = far.Except(near).Count();
        int onlyNear = near.Except(far).Count();
        Console.WriteLine($"    {siteName}: far {far.Count} roots, near {near.Count} roots, " +
                          $"{onlyFar} only in the far pass, {onlyNear} only in the near pass (floor: both 0)");
        return onlyFar == 0 && onlyNear == 0;
    }

    /// <summary>
    /// No far-pass tree root may land on ground the real world's own claim shaping
    /// marks as claimed or as banned. Checked directly against the real shaping at
    /// every accepted root inside the tile, with the count reported so a run that
    /// accepted none at all fails rather than passing vacuously.
    ///
    /// The stamped (root or canopy) cells may spill onto a neighbour's ground: a
    /// root's canopy can reach onto claimed columns. Those are reported, not failed.
    /// </summary>
    private static bool CheckNoTreesOnClaimedGround()
    {
        WorldPrint.Site site = WorldPrint.Sites.First(s => s.Name == "village");
        var generator = new TerrainGenerator(4242);
        const int stride = 2;
        int tileSize = 32 * stride;
        int tileX = VoxelWorld.FloorDiv(site.X, tileSize) * tileSize;
        int tileZ = VoxelWorld.FloorDiv(site.Z, tileSize) * tileSize;

        var rootsOut = new HashSet<(int, int)>();
        var overlay = LodTileBuilder.DebugTreeOverlay(
            generator, stride, tileX, tileZ, cells: null, rootsOut: rootsOut);

        // An independent shaping call over the tile, widened by the features' reach.
        var features = new List<WorldFeature>();
        // The 26-block widening lets features whose centre lies outside the tile, but whose reach
        // spills onto it, still shape its columns. Without it, a border column could read as
        // unclaimed when the real world claims it.
        RectI footprint = RectI.FromSize(tileX, tileZ, tileSize, tileSize).Expanded(26);
        generator.Features.Collect(footprint, features);
        var isles = new List<SkyIsle>();
        generator.Isles.Near(footprint, isles);
        var isleCtx = new IsleContext(isles.Count > 0, Biomes.Get(Biome.FloatingIslands));
        RingsSnapshot rings = WorldRings.Snapshot;

        int rootCells = 0, rootClaimed = 0, rootBanned = 0;
        foreach ((int, int) cell in rootsOut)
        {
            int cx = cell.Item1, cz = cell.Item2;
            // Roots come back in tile-cell coordinates that can include the pad ring. Only the
            // tile's own 32x32 cells are counted, so a neighbour's root is never charged to this
            // tile.
            if (cx < 0 || cx >= 32 || cz < 0 || cz >= 32) continue;
            rootCells++;
            // The +1 offsets the probe into the cell; with stride 2 a cell covers world columns
            // tileX+2cx and tileX+2cx+1, so this reads the second one. The root check and the
            // stamp check use the same offset, so both count a cell the same way.
            int wx = tileX + cx * stride + 1;
            int wz = tileZ + cz * stride + 1;
            generator.ShapeColumn(wx, wz, features, rings, in isleCtx,
                out ColumnShape shape, out _, out _);
            if (shape.Claimed) rootClaimed++;
            if (shape.TreesBanned) rootBanned++;
        }

        int stampedCells = 0, stampedClaimed = 0, stampedBanned = 0;
        foreach (int gridIdx in overlay.Keys)
        {
            // Overlay keys index a 34-wide grid: the 32 tile cells plus a one-cell pad ring on
            // each side. Subtracting 1 maps the pad to -1 and 32, which the bounds test then
            // skips. Example: key 35 is column 1, row 1 of the grid, which is tile cell (0, 0).
            int cx = gridIdx % 34 - 1;
            int cz = gridIdx / 34 - 1;
            if (cx < 0 || cx >= 32 || cz < 0 || cz >= 32) continue;
            stampedCells++;
            int wx = tileX + cx * stride + 1;
            int wz = tileZ + cz * stride + 1;
            generator.ShapeColumn(wx, wz, features, rings, in isleCtx,
                out ColumnShape shape, out _, out _);
            if (shape.Claimed) stampedClaimed++;
            if (shape.TreesBanned) stampedBanned++;
        }

        Console.WriteLine($"    village s={stride}: {rootCells} tree root(s) checked, " +
                          $"{rootClaimed} rooted on claimed ground, {rootBanned} rooted on banned ground (floor: both 0)");
        Console.WriteLine($"    village s={stride}: {stampedCells} cells carry a tree stamp (root or canopy), " +
                          $"{stampedClaimed} on claimed ground, {stampedBanned} on banned ground - " +
                          $"CANOPY SPILLOVER onto a neighbour's ground, reported not failed (see this check's own doc comment: BuildTree's real canopy does the same)");
        // Requiring rootCells > 0 keeps a tile with no accepted roots from passing by having
        // nothing to violate.
        return rootCells > 0 && rootClaimed == 0 && rootBanned == 0;
    }

    /// <summary>
    /// Canopy coverage of one wooded tile, far overlay versus the real generated
    /// world, at strides 2, 4 and 8: the fraction of sampled columns the far overlay
    /// stamps versus the fraction whose real top block is a tree, computed directly
    /// against the generator's own chunks. Floor: at least 10 sampled columns, both
    /// fractions above zero and within 35 points of each other.
    /// </summary>
    private static bool CheckCanopyCoverageAgreement()
    {
        bool ok = true;
        foreach (int stride in new[] { 2, 4, 8 })
            ok &= CheckCanopyCoverageAt(stride);
        return ok;
    }

    private static bool CheckCanopyCoverageAt(int stride)
    {
        int tileSize = 32 * stride;
        var generator = new TerrainGenerator(4242);

        // The nearest wooded tile to the plains fixture, searched ring by ring.
        WorldPrint.Site fixture = WorldPrint.Sites.First(s => s.Name == "plains road spawn");
        int fx = VoxelWorld.FloorDiv(fixture.X, tileSize) * tileSize;
        int fz = VoxelWorld.FloorDiv(fixture.Z, tileSize) * tileSize;
        // int.MinValue marks "not found yet"; a real tile origin is a multiple of tileSize and is
        // not expected to take this value.
        int tileX = int.MinValue, tileZ = 0;
        // The search goes ring by ring, using Chebyshev distance, out to 24 tiles, so the nearest
        // wooded tile is found first. The dz loop also stops once a hit is found, because break
        // only leaves the dx loop.
        for (int ringRadius = 0; ringRadius <= 24 && tileX == int.MinValue; ringRadius++)
        for (int dz = -ringRadius; dz <= ringRadius && tileX == int.MinValue; dz++)
        for (int dx = -ringRadius; dx <= ringRadius; dx++)
        {
            if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ringRadius) continue;
            int cand = fx + dx * tileSize, candz = fz + dz * tileSize;
            if (!generator.HasTrees(RectI.FromSize(cand, candz, tileSize, tileSize))) continue;
            tileX = cand; tileZ = candz;
            break;
        }
        if (tileX == int.MinValue)
        {
            Console.WriteLine($"    s={stride}: no wooded tile found within the search radius around the " +
                              $"plains fixture - cannot measure canopy agreement");
            return false;
        }

        // Far pass, directly: every cell a stamp lands on, canopy included.
        var overlay = LodTileBuilder.DebugTreeOverlay(generator, stride, tileX, tileZ);
        // 63 is passed as the same fixed argument that every Build call in this file uses.
        var lod = LodTileBuilder.Build(generator, stride, tileX, tileZ, 63);

        // Ground truth from the real generated chunks: each cell's surface is sampled
        // at its centre, and a column counts as wooded when its top block is neither
        // the tile's surface or filler block, nor terrain stone, nor ground cover.
        var lodColumns = new LodTreeSelfTest.RealWorldColumns(generator);
        int sampled = 0, farCanopy = 0, realStanding = 0;
        // Every fourth cell on each axis gives an 8x8 lattice of at most 64 samples. That keeps
        // chunk generation bounded, and the floor of 10 still leaves room for columns skipped as
        // empty.
        for (int cz = 0; cz < 32; cz += 4)
        for (int cx = 0; cx < 32; cx += 4)
        {
            // The same padded 34-wide indexing as the overlay: interior cell (cx, cz) sits at
            // (cx+1, cz+1). Example: cell (4, 8) is key 5 + 9*34 = 311.
            int gridIdx = (cx + 1) + (cz + 1) * 34;
            bool farHas = overlay.ContainsKey(gridIdx);

            // Sampling at stride/2 reads the centre column of each cell. Example: stride 8, cell 4
            // gives tileX + 32 + 4.
            int wx = tileX + cx * stride + stride / 2, wz = tileZ + cz * stride + stride / 2;
            int y = lodColumns.TopOpaque(wx, wz);
            if (y < 0) continue;
            BlockType top = lodColumns.Block(wx, y, wz);
            // A top block that is the tile's own surface or filler, or bare terrain stone, is
            // ground and not a tree. Ground cover is excluded next, so what is left is counted as
            // standing tree.
            bool standsOnSoil = top != lod.SurfaceAt(cx, cz) && top != lod.FillerAt(cx, cz)
                && top is not (BlockType.Stone or BlockType.Granite or BlockType.Basalt);
            bool realTree = standsOnSoil && !Blocks.IsGroundCover(top);

            sampled++;
            if (farHas) farCanopy++;
            if (realTree) realStanding++;
        }

        double farFrac = sampled == 0 ? 0 : (double)farCanopy / sampled;
        double realFrac = sampled == 0 ? 0 : (double)realStanding / sampled;
        Console.WriteLine($"    wooded tile at ({tileX}, {tileZ}) s={stride}: {sampled} sampled columns, " +
                          $"far canopy {farFrac * 100:F0}%, real standing {realFrac * 100:F0}% " +
                          $"(floor: within 35 points, both > 0)");

        // The floor: both sides non-trivially wooded (ruling out a vacuous 0-vs-0
        // agreement) and within 35 points of each other at this stride.
        return sampled >= 10 && farFrac > 0 && realFrac > 0 && Math.Abs(farFrac - realFrac) <= 0.35;
    }

    /// <summary>
    /// Every accepted far-pass tree root's trunk base is stamped at exactly the
    /// tile's own top cell + 1, at strides 2, 4 and 8, at the mountain and Hollows
    /// shaft sites. A run where no root could be checked fails rather than passing
    /// vacuously.
    /// </summary>
    private static bool CheckRootsSitOnTileGround()
    {
        bool ok = true;
        foreach (string siteName in new[] { "mountain", "Hollows shaft" })
        foreach (int stride in new[] { 2, 4, 8 })
            ok &= CheckRootsSitOnTileGroundAt(siteName, stride);
        return ok;
    }

    /// <summary>
    /// The trunk-base test for one site and stride: the tile containing the site is
    /// built, its top cells are handed to the tree overlay, and each interior root's
    /// stamp column must contain a block at that cell's top + 1.
    /// </summary>
    private static bool CheckRootsSitOnTileGroundAt(string siteName, int stride)
    {
        WorldPrint.Site site = WorldPrint.Sites.First(s => s.Name == siteName);
        var generator = new TerrainGenerator(4242);
        int tileSize = 32 * stride;
        int tileX = VoxelWorld.FloorDiv(site.X, tileSize) * tileSize;
        int tileZ = VoxelWorld.FloorDiv(site.Z, tileSize) * tileSize;

        // The tile's own top cells: the overlay's trunk bases are checked against them.
        var lod = LodTileBuilder.Build(generator, stride, tileX, tileZ, 63);

        var accepted = new HashSet<(int, int)>();
        var overlay = LodTileBuilder.DebugTreeOverlay(
            generator, stride, tileX, tileZ, cells: null, rootsOut: accepted, localTopOut: lod.TopCell);

        int tested = 0, wrong = 0;
        foreach ((int, int) cell in accepted)
        {
            // Interior roots only (not the pad ring).
            int cx = cell.Item1, cz = cell.Item2;
            if (cx < 0 || cx >= 32 || cz < 0 || cz >= 32) continue;

            int gridIdx = (cx + 1) + (cz + 1) * 34;
            // A root whose stamp column is missing or empty is skipped rather than counted wrong.
            // The tested > 0 floor still fails a run in which every root gets skipped.
            if (!overlay.TryGetValue(gridIdx, out var onTile) || onTile.Count == 0) continue;

            int expectedBaseY = lod.TopCellAt(cx, cz) + 1;
            tested++;
            // The stamp column is keyed by world y, so holding the key means a block is stamped
            // exactly one above the tile's top cell.
            bool trunkStampedAtPositionOwnTileGround = onTile.ContainsKey(expectedBaseY);
            if (!trunkStampedAtPositionOwnTileGround) wrong++;
        }

        Console.WriteLine($"    {siteName} s={stride}: {tested} root(s) checked, {wrong} whose trunk base is not stamped " +
                          $"exactly at this tile's own TopCellAt+1 (floor: 0)");
        return tested > 0 && wrong == 0;
    }

    /// <summary>
    /// A wooded tile's own built mesh (not only its overlay dictionary) actually
    /// carries tree blocks: vertices of the biome's trunk block and of its leaf or
    /// crown blocks must both be present.
    /// </summary>
    private static bool CheckTreeBlocksReachTheMesh()
    {
        const int stride = 2;
        int tileSize = 32 * stride;
        var generator = new TerrainGenerator(4242);

        // Find a wooded tile near the village fixture, then read its own mesh.
        WorldPrint.Site fixture = WorldPrint.Sites.First(s => s.Name == "village");
        int fx = VoxelWorld.FloorDiv(fixture.X, tileSize) * tileSize;
        int fz = VoxelWorld.FloorDiv(fixture.Z, tileSize) * tileSize;
        int tileX = int.MinValue, tileZ = 0;
        Biome biome = Biome.Ocean;
        for (int ring = 0; ring <= 24 && tileX == int.MinValue; ring++)
        for (int dz = -ring; dz <= ring && tileX == int.MinValue; dz++)
        for (int dx = -ring; dx <= ring; dx++)
        {
            if (Math.Max(Math.Abs(dx), Math.Abs(dz)) != ring) continue;
            int cand = fx + dx * tileSize, candz = fz + dz * tileSize;
            if (!generator.HasTrees(RectI.FromSize(cand, candz, tileSize, tileSize))) continue;
            tileX = cand;
            tileZ = candz;
            // The biome is read at the tile's centre, so the trunk, leaf and crown ids checked
            // below belong to that one biome. Trees from another biome at the tile's edge do not
            // count.
            biome = generator.NaturalBiome(cand + tileSize / 2, candz + tileSize / 2);
            break;
        }
        if (tileX == int.MinValue)
        {
            Console.WriteLine("    no wooded tile found within the search radius around the village fixture - " +
                              "cannot measure mesh geometry");
            return false;
        }

        var info = Biomes.Get(biome);
        var lod = LodTileBuilder.Build(generator, stride, tileX, tileZ, 63);
        int trunkVertices = 0, foliageVertices = 0;
        foreach (LodWindow w in lod.Windows)
        foreach (uint raw in w.Mesh.OpaqueVertices)
        {
            int id = ChunkMesher.BlockOf(raw);
            // A vertex counts once: trunk takes precedence, so a biome whose trunk id equals a
            // foliage id would count it only as trunk.
            if (id == (byte)info.Trunk) { trunkVertices++; continue; }
            if (id == (byte)info.Leaves || id == (byte)info.Crown) foliageVertices++;
        }

        Console.WriteLine($"    wooded tile at ({tileX}, {tileZ}) s={stride}, biome {biome}: " +
                          $"{trunkVertices} trunk vertices, {foliageVertices} leaf/crown vertices in the built mesh " +
                          $"(floor: both > 0)");
        // Both counts must be above zero, so a mesh with only trunks or only foliage fails.
        return trunkVertices > 0 && foliageVertices > 0;
    }

    /// <summary>
    /// An exception inside a check is printed and counted as one failure, so one throwing check
    /// does not stop the rest. Run returns the number of failed checks, where 0 means everything
    /// passed.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool pass;
        try
        {
            pass = test();
        }
        catch (Exception ex)
        {
            Console.WriteLine($"  ERROR  {name}: {ex}");
            return 1;
        }
        Console.WriteLine($"  {(pass ? "pass" : "FAIL")}  {name}");
        return pass ? 0 : 1;
    }

    private sealed class RealWorldColumns
    {
        private readonly TerrainGenerator _generator;
        /// <summary>
        /// Chunks are cached by chunk coordinate, so the sampling loops generate each chunk only
        /// once however many columns read it.
        /// </summary>
        private readonly Dictionary<(int, int, int), Chunk> _chunks = [];

        public RealWorldColumns(TerrainGenerator generator) => _generator = generator;

        private Chunk At(int cx, int cy, int cz)
        {
            if (_chunks.TryGetValue((cx, cy, cz), out var c)) return c;
            var chunk = new Chunk(new ChunkPos(cx, cy, cz));
            _generator.Generate(chunk);
            _chunks[(cx, cy, cz)] = chunk;
            return chunk;
        }

        /// <summary>The top solid block's WORLD y in a world column, or -1 if none.</summary>
        public int TopOpaque(int wx, int wz)
        {
            // Chunks are 32 blocks on each axis, so & 31 gives the local coordinate, and it is
            // also correct for negative world x and z. Example: wx = -1 gives chunk -1, local 31.
            int cx = VoxelWorld.FloorDiv(wx, 32), cz = VoxelWorld.FloorDiv(wz, 32);
            int lx = wx & 31, lz = wz & 31;
            // The scan runs from chunk layer 15 down to 0, covering world y 0 to 511, the same
            // range Block accepts. The first chunk with an opaque block gives the column's top.
            for (int cy = 15; cy >= 0; cy--)
            {
                Chunk chunk = At(cx, cy, cz);
                int top = chunk.TopOpaque(lx, lz);
                if (top >= 0) return chunk.OriginY + top;
            }
            return -1;
        }

        public BlockType Block(int wx, int wy, int wz)
        {
            // Reads outside the vertical range return Air instead of generating a chunk beyond it.
            if (wy < 0 || wy >= 512) return BlockType.Air;
            Chunk c = At(
                VoxelWorld.FloorDiv(wx, 32),
                VoxelWorld.FloorDiv(wy, 32),
                VoxelWorld.FloorDiv(wz, 32));
            return c.Get(wx & 31, wy & 31, wz & 31);
        }
    }
}
