/*
 * Audits far level-of-detail tiles of a world with the far-lands layer against the terrain model,
 * and sums in Run what seven named checks return through FarlandsSelfTest.Check. Make builds each
 * world once per fault and flag pair and caches it. Sites scans the belt once for four kinds of
 * tile and caches the result, so every later check reuses the same coordinates. AuditTile
 * recomputes each column's shape from the generator and compares the tile's top, floor, water and
 * window cells against it, tallying each kind of break. All checks but one also build a world with
 * a FarFault value and fail unless their audit reports something there, so a check that cannot see
 * the case it guards fails too.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Core.WorldBoss;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Farlands;
using Belnozo.World.Lod;

namespace Belnozo.World.Farlands;

/// <summary>
/// Step 5c's honesty audit: the far tiles must be the far world - sky where the ground falls away, plates and islands where
/// they hang, a floor under none of them and water over none of them - and the answer must be the model, not an old habit.
/// Each fault rule broken on the live path is shown as a consequence (red first).
/// </summary>
internal static class FarlandsLodChecks
{
    /// <summary>
    /// Every world built here shares this seed, so a site found on the default world can be
    /// revisited at the same coordinates on the fault worlds.
    /// </summary>
    private const int Seed = 20261025;

    /// <summary>
    /// Cache of built generators keyed by the fault and flag text that Make forms, so each world is
    /// built and its rivers prepared only once per run.
    /// </summary>
    private static readonly Dictionary<string, TerrainGenerator> Worlds = new Dictionary<string, TerrainGenerator>();

    /// <summary>
    /// Returns the cached generator for a fault and flag pair, building it on first use:
    /// FarFault.None picks WithFarlands with the flag, and any other fault uses WithFarlandsFault,
    /// which takes no flag. The flag still goes into the key, so Make(fault) and Make(fault, false)
    /// are cached apart.
    /// </summary>
    private static TerrainGenerator Make(FarFault fault = FarFault.None, bool farlands = true)
    {
        // The key joins the enum and bool text, for example "None/True" for the default world and
        // "None/False" for the world with the layer off.
        var key = fault + "/" + farlands;
        if (Worlds.TryGetValue(key, out var w)) return w;
        var m = fault == FarFault.None ? TerrainGenerator.WithFarlands(Seed, farlands) : TerrainGenerator.WithFarlandsFault(Seed, fault);
        // Blocks until river preparation finishes, so no tile or column query below runs on a
        // half-prepared world.
        m.PrepareRivers().Wait();
        return Worlds[key] = m;
    }

    /// <summary>
    /// Tally of one tile's 32 by 32 columns by kind; the three counts always add to 1024, and Empty
    /// means the tile has no windows at all.
    /// </summary>
    private sealed class Census
    {
        public int Voids, Plates, Attached;
        public bool Empty;
    }

    /// <summary>
    /// Sorts each inner column of a tile: a negative top cell is sky, a positive floor cell is a
    /// plate or island hanging over sky, anything else stands on bedrock.
    /// </summary>
    private static Census CensusOf(LodTile tile)
    {
        var c = new Census { Empty = tile.Windows.Count == 0 };
        // Only the inner 32 by 32 columns are counted here; the one-column border that AuditTile
        // also checks is left out.
        for (int tz = 0; tz < 32; tz++)
            for (int tx = 0; tx < 32; tx++)
            {
                int top = tile.TopCellAt(tx, tz);
                if (top < 0) c.Voids++;
                else if (tile.BottomCellAt(tx, tz) > 0) c.Plates++;
                else c.Attached++;
            }
        return c;
    }

    /// <summary>
    /// A named world position used as a probe; X and Z are voxel coordinates that callers snap to
    /// each stride's tile grid.
    /// </summary>
    private readonly record struct Site(string Name, int X, int Z);

    /// <summary>
    /// One site for each of the four cases the audit owes, found by scanning rather than assumed - a constant can go stale as
    /// the levels and the freeboard change: sky alone, a plate alone, an island alone, and the belt's edge holding both ground
    /// and sky.
    /// </summary>
    private static Site[] Sites(TerrainGenerator g)
    {
        // The result is cached under one key on the first call and returned for every later call.
        if (SiteCache.TryGetValue("sites", out var cached)) return cached;
        Site? sky = null, plate = null, island = null, edge = null;
        // Steps one stride-8 tile (256 voxels) at a time over 17 rows and the belt's x range,
        // stopping once sky, plate and edge are all found; the island is searched for separately
        // below.
        for (int z = -2048; z <= 2048 && (sky == null || plate == null || edge == null); z += 256)
            for (int x = 32256; x <= 39000 && (sky == null || plate == null || edge == null); x += 256)
            {
                // The quick build serves only as a cheap census filter; the sky case is confirmed
                // with full builds just after.
                var tile = LodTileBuilder.Build(g, 8, x, z, 63, null, null, quick: true);
                var c = CensusOf(tile);
                // A sky site must be empty in the quick build and in the full builds at strides 8,
                // 4 and 2, so the empty-tile checks in Run hold at each stride they use.
                if (sky == null && c.Empty
                    && LodTileBuilder.Build(g, 8, x, z, 63).Windows.Count == 0
                    && LodTileBuilder.Build(g, 4, x, z, 63).Windows.Count == 0
                    && LodTileBuilder.Build(g, 2, x, z, 63).Windows.Count == 0)
                    sky = new Site("a tile of nothing but sky", x, z);
                // A plate site needs at least 250 hanging columns and 250 sky columns with none on
                // bedrock, and lies at x 34500 or further.
                if (plate == null && c.Plates >= 250 && c.Voids >= 250 && c.Attached == 0 && x >= 34500)
                    plate = new Site("a tile of plates over sky", x, z);
                // The edge site mixes at least 60 bedrock columns with at least 60 sky columns in
                // one tile.
                if (edge == null && c.Attached >= 60 && c.Voids >= 60)
                    edge = new Site("the belt's edge: ground on bedrock beside sky", x, z);
            }
        // Scans FarlandsIslandAt over a small block of cell coordinates and keeps the first island
        // whose occupant is Wild.
        for (int cz = -3; cz <= 3 && island == null; cz++)
            for (int cx = 31; cx <= 38 && island == null; cx++)
            {
                var isle = g.FarlandsIslandAt(cx, cz);
                if (isle != null && isle.Occupant == IslandOccupant.Wild)
                    island = new Site($"a tile holding a generated island (pad {isle.PadY})",
                        Math.Min(Math.Max(VoxelWorld.FloorDiv(isle.CentreX, 256) * 256, 0), 39000),
                        VoxelWorld.FloorDiv(isle.CentreZ, 256) * 256);
            }
        // Sites not found are dropped, so the array keeps the order sky, plate, island, edge only
        // when all four exist; Run checks the count before indexing it.
        var all = new[] { sky, plate, island, edge }.Where(s => s.HasValue).Select(s => s!.Value).ToArray();
        Console.WriteLine("    sites: " + string.Join("; ", all.Select(s => $"{s.Name} at ({s.X},{s.Z})")));
        return SiteCache["sites"] = all;
    }

    private static readonly Dictionary<string, Site[]> SiteCache = new Dictionary<string, Site[]>();

    /// <summary>The definition, column by column over the whole tile window: each column's ground recomputed from the feature
    /// list and the world's columns at the stride centre, and its cells compared against the tile.</summary>
    private sealed class Audit
    {
        /// <summary>
        /// Counts of columns seen, split by kind; the next line counts each broken rule separately.
        /// </summary>
        public int Columns, VoidColumns, PlateColumns, AttachedColumns;
        public int VoidNotEmpty, TopAbove, FloorAbove, FloorWrong, WaterUnderFloor, WaterOverVoid, WaterAboveLevel, OutsideWindows, MinTopWrong;
        /// <summary>
        /// Total of all broken rules; a tile passes the audit only when this is zero.
        /// </summary>
        public int Wrong => VoidNotEmpty + TopAbove + FloorAbove + FloorWrong + WaterUnderFloor + WaterOverVoid + WaterAboveLevel + OutsideWindows + MinTopWrong;
        public readonly List<string> Examples = new List<string>();
        /// <summary>
        /// Keeps only the first four messages, so a badly broken tile prints a short sample rather
        /// than every column.
        /// </summary>
        public void Note(string s)
        {
            if (Examples.Count < 4) Examples.Add(s);
        }
    }

    /// <summary>
    /// Every column of a tile against the shape of its stride's centre column: sky holds nothing, the top never rises a cell
    /// over the true top, the floor is the floored floor with nothing under it, no water stands over the level or over a dry
    /// column, and every cell lies inside the windows; the tile's min and max top are the columns' own.
    /// </summary>
    private static Audit AuditTile(TerrainGenerator g, LodTile tile, int stride)
    {
        // Builds the expected shape of every column independently of the tile and compares it with
        // the tile's arrays and cells.
        var a = new Audit();
        // The tile's column arrays carry a one-column border round the 32 by 32 tile, indexed (col
        // + 1) + (row + 1) * span, which the loop below walks from -1 to 32.
        int span = tile.Span;
        var region = RectI.FromSize(tile.TileOriginX, tile.TileOriginZ, 32 * stride, 32 * stride);
        // Widened by one stride to cover the border columns plus a 24-voxel margin, so features
        // and isles reaching in from outside still shape the columns.
        var window = region.Expanded(stride + 24);
        var features = new List<WorldFeature>();
        g.Features.Collect(window, features);
        var isles = new List<SkyIsle>();
        g.Isles.Near(window, isles);
        // The isle context only says whether any isle lies near; ShapeColumn receives it with the
        // collected features and a ring snapshot.
        var context = new IsleContext(isles.Count > 0, Biomes.Get(Biome.FloatingIslands));
        var rings = WorldRings.Snapshot;
        int baseCell = tile.BaseCellY;
        // Highest cell of the windows' union, or -1 with no windows; for example base 10 with 6
        // window cells gives 15.
        int topCell = tile.Windows.Count == 0 ? -1 : baseCell + tile.TotalWindowCells - 1;
        // Number of cells a column can hold at this stride, for example 64 at stride 8; the scan
        // below runs 0..cells inclusive.
        int cells = 512 / stride;
        int minTop = int.MaxValue, maxTop = int.MinValue;
        for (int row = -1; row <= 32; row++)
            for (int col = -1; col <= 32; col++)
            {
                // Each column is judged at the centre of its stride, for example origin + 3 * 8 +
                // 4 for column 3 at stride 8.
                int cx = tile.TileOriginX + col * stride + stride / 2;
                int cz = tile.TileOriginZ + row * stride + stride / 2;
                g.ShapeColumn(cx, cz, features, rings, in context, out var shape, out _, out _);
                int tileColumn = (col + 1) + (row + 1) * span;
                int top = tile.TopCell[tileColumn];
                int bottom = tile.BottomCell[tileColumn];
                a.Columns++;

                int groundCells = 0, waterCells = 0;
                int lowestGround = int.MaxValue, highestGround = -1, lowestWater = int.MaxValue, highestWater = -1;
                // Gathers the lowest and highest ground and water cells of the column from the
                // tile's own blocks, for the floor and water rules below.
                for (int cell = 0; cell <= cells; cell++)
                {
                    var block = tile.GroundBlockAt(col, cell, row);
                    if (block == BlockType.Water)
                    {
                        waterCells++;
                        lowestWater = Math.Min(lowestWater, cell);
                        highestWater = Math.Max(highestWater, cell);
                    }
                    else if (block != BlockType.Air)
                    {
                        groundCells++;
                        lowestGround = Math.Min(lowestGround, cell);
                        highestGround = Math.Max(highestGround, cell);
                    }
                }

                // A negative height means the column is sky: it must hold no cells, a top of -1
                // and a floor of 0, and no other rule applies.
                if (shape.Height < 0)
                {
                    a.VoidColumns++;
                    if (groundCells + waterCells > 0 || top != -1 || bottom != 0)
                    {
                        a.VoidNotEmpty++;
                        a.Note($"void column ({cx},{cz}): {groundCells} ground cells, {waterCells} water cells, top {top}, bottom {bottom}");
                    }
                    continue;
                }

                // Only non-sky columns feed the min and max top compared with the tile at the end.
                if (shape.Floor > 0) a.PlateColumns++; else a.AttachedColumns++;
                if (top < minTop) minTop = top;
                if (top > maxTop) maxTop = top;

                // The condition reduces to top * stride > Height, so the top cell may hold at most
                // one partial cell over the truth; at stride 4 with Height 41, top 10 passes and
                // top 11 is flagged.
                if ((top + 1) * stride - 1 > shape.Height + stride - 1)
                {
                    a.TopAbove++;
                    a.Note($"({cx},{cz}): the top cell {top} reaches voxel {(top + 1) * stride - 1} over a true top of {shape.Height} at stride {stride}");
                }
                // A floor of 0 means the column stands on bedrock, so its floor cell must be 0
                // too.
                if (shape.Floor == 0)
                {
                    if (bottom != 0)
                    {
                        a.FloorWrong++;
                        a.Note($"({cx},{cz}): ground on bedrock with a floor cell {bottom}");
                    }
                }
                else
                {
                    // A floor cell must start at or below the true floor voxel, so the tile never
                    // lifts a plate's underside.
                    if (bottom * stride > shape.Floor)
                    {
                        a.FloorAbove++;
                        a.Note($"({cx},{cz}): the floor cell {bottom} starts at voxel {bottom * stride}, over a true floor of {shape.Floor} at stride {stride}");
                    }
                    // The expected floor cell is the true floor divided down by the stride, never
                    // above the top and never negative; a floor of 37 at stride 8 gives 4, or 3
                    // when the top cell is 3.
                    int floored = Math.Min(shape.Floor / stride, Math.Max(top, 0));
                    if (bottom != floored)
                    {
                        a.FloorWrong++;
                        a.Note($"({cx},{cz}): the floor cell is {bottom}, the floored floor {shape.Floor} at stride {stride} is {floored}");
                    }
                    // Under a hanging column every cell below the floor cell must be air, with no
                    // ground and, next, no water.
                    if (bottom > 0 && lowestGround < bottom)
                    {
                        a.FloorWrong++;
                        a.Note($"({cx},{cz}): solid at cell {lowestGround} under the floor cell {bottom}");
                    }
                    if (bottom > 0 && lowestWater < bottom)
                    {
                        a.WaterUnderFloor++;
                        a.Note($"({cx},{cz}): water at cell {lowestWater} under the floor cell {bottom}");
                    }
                }
                // Compares the highest water cell's lowest voxel with the true water level, so
                // water may end at most one cell over it.
                if (waterCells > 0 && highestWater * stride > shape.WaterLevel)
                {
                    a.WaterAboveLevel++;
                    a.Note($"({cx},{cz}): water at cell {highestWater} over a true level of {shape.WaterLevel}");
                }
                // Free water with a negative level means the column has no water of its own, so
                // any water cells there count as water over a dry column.
                if (shape.FreeWater && shape.WaterLevel < 0 && waterCells > 0)
                {
                    a.WaterOverVoid++;
                    a.Note($"({cx},{cz}): {waterCells} water cells over a dry column");
                }

                // ---- The windows' union: every cell of the column lies inside it ----
                if (tile.Windows.Count > 0)
                {
                    // A column lies inside when its top is at or under the union's highest cell,
                    // its lowest occupied cell (the floor for a plate, else the top) is at or over
                    // the base, and a plate's highest ground is within the top.
                    bool inside = top <= topCell
                        && (bottom > 0 ? bottom : top) >= baseCell
                        && (bottom <= 0 || highestGround <= topCell);
                    if (!inside)
                    {
                        a.OutsideWindows++;
                        a.Note($"({cx},{cz}): cells {(bottom > 0 ? bottom : 0)}..{top} outside the windows {baseCell}..{topCell}");
                    }
                }
            }
        // A tile whose every column is sky and has no deck anywhere must have no windows either.
        if (a.VoidColumns == a.Columns && tile.Windows.Count > 0 && tile.DeckTop.All(d => d == int.MinValue))
        {
            a.VoidNotEmpty++;
            a.Note($"a tile of nothing but sky meshes {tile.Windows.Count} window(s)");
        }
        // Checked only when some column is not sky; the tile's stored min and max top must equal
        // those of its non-sky columns, border included.
        if (minTop != int.MaxValue && (tile.MinTopCell != minTop || tile.MaxTopCell != maxTop))
        {
            a.MinTopWrong++;
            a.Note($"min/max top {tile.MinTopCell}/{tile.MaxTopCell}, the columns' {minTop}/{maxTop}");
        }
        return a;
    }

    /// <summary>
    /// One line summing the column kinds and every rule counter, printed only when an audit finds
    /// something.
    /// </summary>
    private static string Describe(Audit a)
    {
        return $"{a.Columns} columns: {a.VoidColumns} sky, {a.PlateColumns} plate or island, {a.AttachedColumns} on bedrock; wrong: void-not-empty {a.VoidNotEmpty}, top above {a.TopAbove}, floor above {a.FloorAbove}, floor wrong {a.FloorWrong}, water under floor {a.WaterUnderFloor}, " +
               $"water over a dry column {a.WaterOverVoid}, water above level {a.WaterAboveLevel}, outside windows {a.OutsideWindows}, min/max {a.MinTopWrong}";
    }

    /// <summary>
    /// Runs each check in turn and adds what FarlandsSelfTest.Check returns for it; the total is
    /// the method's result.
    /// </summary>
    public static int Run()
    {
        // Running total of what the checks return.
        int fails = 0;

        fails += FarlandsSelfTest.Check("FC13 the far tiles at a tile of sky, a plate tile, an island tile and the belt's edge, strides 2, 4 and 8: sky is nothing, ground never rises a cell over its true top, hangs from a floor the stride never lifts, holds no water under it or over sky, stands in its windows; the empty tile reads", () =>
        {
            // The default world with the layer on; every check in this method but the old-country
            // comparison builds from it.
            var m = Make();
            var sites = Sites(m);
            // All four site kinds are required, because the fault loop below indexes the array by
            // position.
            if (sites.Length != 4) { Console.WriteLine($"    only {sites.Length} of the 4 sites were found"); return false; }
            bool ok = true;
            int sky = 0, plate = 0, attached = 0, empties = 0;
            foreach (var site in sites)
            {
                foreach (int stride in new[] { 2, 4, 8 })
                {
                    int span = 32 * stride;
                    // Snaps the site to this stride's tile grid; at stride 2 the span is 64, so a
                    // site at x 33024 stays at 33024.
                    int x = VoxelWorld.FloorDiv(site.X, span) * span, z = VoxelWorld.FloorDiv(site.Z, span) * span;
                    var tile = LodTileBuilder.Build(m, stride, x, z, 63);
                    var a = AuditTile(m, tile, stride);
                    sky += a.VoidColumns; plate += a.PlateColumns; attached += a.AttachedColumns;
                    // Counts empty tiles; the sky site alone gives three, one per stride.
                    if (tile.Windows.Count == 0) empties++;
                    if (a.Wrong > 0)
                    {
                        Console.WriteLine($"    {site.Name} at stride {stride}: {Describe(a)}");
                        foreach (var e in a.Examples) Console.WriteLine("      " + e);
                        ok = false;
                    }
                    // By the same token as every other tile's answer: zero, and never -1, must be safe to ask.
                    if (site.Name.StartsWith("a tile of nothing"))
                    {
                        int atZeroBase;
                        // BaseCellY is read inside a try, so an empty tile that throws fails the
                        // check with the exception's name rather than aborting the run.
                        try { atZeroBase = tile.BaseCellY; } catch (Exception e) { Console.WriteLine($"    BaseCellY of the empty tile threw {e.GetType().Name}"); return false; }
                        // An empty tile must report no windows, no window cells, a base of 0 and a
                        // min top of -1.
                        if (tile.Windows.Count != 0 || tile.TotalWindowCells != 0 || atZeroBase != 0 || tile.MinTopCell != -1)
                        { Console.WriteLine($"    the tile of sky at stride {stride} has {tile.Windows.Count} windows, base {atZeroBase}, min top {tile.MinTopCell}"); ok = false; }
                        // The render mesh built from an empty tile must itself be empty.
                        if (!LodSource.ToRenderMesh(tile).IsEmpty) { Console.WriteLine("    the render mesh of the tile of sky is not empty"); ok = false; }
                    }
                }
            }
            Console.WriteLine($"    over {sites.Length} sites at 3 strides: {sky:N0} sky columns, {plate:N0} plate or island columns, {attached:N0} columns on bedrock, {empties} empty tiles");
            // Coverage floor: each site at three strides audits 34 by 34 columns, and the totals
            // must show enough of each kind to mean the audit saw all four cases.
            if (sky < 1000 || plate < 1000 || attached < 100 || empties < 3)
            { Console.WriteLine("    the sites did not cover sky, plates, bedrock and the empty tile"); return false; }

            // The floor rule itself: for every floor 1..12 and water up to 20, the cells under the floor are air whether water
            // covers them or not.
            for (int floor = 1; floor <= 12; floor++)
            for (int water = 0; water <= 20; water++)
            for (int cell = 0; cell < floor; cell++)
            {
                // Only cell, water and floor vary here; the other arguments stay fixed across all
                // 1638 calls, and each call below the floor must return air.
                var got = LodTileBuilder.GroundCell(cell, 30, water, floor, false, BlockType.GrassPlains, BlockType.Dirt, 2);
                if (got != BlockType.Air)
                { Console.WriteLine($"    cell {cell} under floor {floor} with water to {water} is not air"); return false; }
            }

            // The reds: each fault's own observable consequence on the same tiles.
            foreach (var (fault, label, worst, atSite) in new[]
            {
                (FarFault.LodOldSea, "the old sea (water over sky)", (Func<Audit, int>)(a => a.WaterOverVoid + a.VoidNotEmpty), 0),
                (FarFault.LodNoBottom, "no floors (ground under a plate)", (Func<Audit, int>)(a => a.FloorWrong + a.FloorAbove + a.OutsideWindows), 1),
                (FarFault.LodFloorUp, "floors rounded up", (Func<Audit, int>)(a => a.FloorAbove), 1),
                (FarFault.LodVoidAsGround, "the void counted as ground (a top of -1 in the tile's own range)", (Func<Audit, int>)(a => a.VoidNotEmpty + a.MinTopWrong), 1),
            })
            {
                // Each entry pairs a FarFault world with the counters its fault should raise and
                // the site index to audit it at, 0 for sky and 1 for plate.
                var worldF = Make(fault);
                var site = sites[atSite];
                int wrong = 0;
                foreach (int s in new[] { 2, 4, 8 })
                {
                    int span = 32 * s;
                    var t = LodTileBuilder.Build(worldF, s, VoxelWorld.FloorDiv(site.X, span) * span, VoxelWorld.FloorDiv(site.Z, span) * span, 63);
                    // Keeps the worst count over strides 2, 4 and 8, so the fault needs to show at
                    // one stride only.
                    wrong = Math.Max(wrong, worst(AuditTile(worldF, t, s)));
                }
                // An audit that counts nothing on a world built with the fault fails the whole
                // check.
                if (wrong == 0) { Console.WriteLine($"    the audit did not see the fault \"{label}\" at {site.Name}"); return false; }
                Console.WriteLine($"    red proof: {label} -> {wrong} wrong columns at {site.Name}");
            }
            // With waterFirst set, cell 2 under a floor of 8 with water to 10 must come back as
            // water, showing the arm-order test can tell the two orders apart.
            if (LodTileBuilder.GroundCell(2, 30, 10, 8, false, BlockType.GrassPlains, BlockType.Dirt, 2, waterFirst: true) != BlockType.Water)
            { Console.WriteLine("    the water-first fault was not seen by the arm-order audit"); return false; }
            Console.WriteLine("    red proof: the water arm first -> water under a floor (R1-4)");
            return ok;
        });

        fails += FarlandsSelfTest.Check("FC13 a tile of the old country, flag on, is the legacy tile byte for byte (the arrays, every window's cells and mesh) - and a world far from plates, islands and sky is not cut any other way; the cost of a belt tile is printed", () =>
        {
            // Two worlds from the same seed, layer on and layer off, whose tiles away from the
            // belt must match.
            var a = Make();
            var b = Make(farlands: false);
            bool ok = true;
            // Five points away from the belt, each tried at five strides and with both the full
            // and the quick build.
            foreach (var (x, z) in new[] { (5000, 5000), (-9000, 12000), (20480, 0), (0, -30720), (30000, 3000) })
                foreach (int stride in new[] { 2, 4, 8, 16, 32 })
                {
                    int span = 32 * stride;
                    int tx = VoxelWorld.FloorDiv(x, span) * span, tz = VoxelWorld.FloorDiv(z, span) * span;
                    // Skips a tile whose far corner has a squared distance from the origin of
                    // 1.024e9 or more; at stride 32 the point (30000, 3000) snaps to (29696,
                    // 2048), giving 30720² + 3072² = 953,155,584, so it is kept.
                    if ((Math.Abs(tx) + span) * (double)(Math.Abs(tx) + span) + (double)(Math.Abs(tz) + span) * (Math.Abs(tz) + span) >= 1.024e9) continue;
                    var ta = LodTileBuilder.Build(a, stride, tx, tz, 63);
                    var tb = LodTileBuilder.Build(b, stride, tx, tz, 63);
                    // Same compares every array, the window list and each window's mesh, so any
                    // difference at all fails the tile.
                    if (!Same(ta, tb)) { Console.WriteLine($"    the tile at ({tx},{tz}) stride {stride} differs between flag on and off"); ok = false; }
                    // A tile away from the belt must have no floor cell anywhere.
                    if (ta.BottomCell.Any(v => v != 0)) { Console.WriteLine($"    the tile at ({tx},{tz}) stride {stride} has a floor"); ok = false; }
                    // The QUICK build's tile too, flag on against flag off.
                    var qa = LodTileBuilder.Build(a, stride, tx, tz, 63, null, null, quick: true);
                    var qb = LodTileBuilder.Build(b, stride, tx, tz, 63, null, null, quick: true);
                    if (!Same(qa, qb)) { Console.WriteLine($"    the QUICK tile at ({tx},{tz}) stride {stride} differs between flag on and off"); ok = false; }
                }

            // A world built with LodAllBottoms must cut at least one of three stride-8 tiles
            // differently from the layer-off world, or the identity audit is blind.
            var minBottom = Make(FarFault.LodAllBottoms);
            int reddened = 0;
            foreach (var (x, z) in new[] { (5000, 5000), (-9000, 12000), (20480, 0) })
            {
                int span = 256;
                int tx = VoxelWorld.FloorDiv(x, span) * span, tz = VoxelWorld.FloorDiv(z, span) * span;
                if (!Same(LodTileBuilder.Build(minBottom, 8, tx, tz, 63), LodTileBuilder.Build(b, 8, tx, tz, 63))) reddened++;
            }
            if (reddened == 0) { Console.WriteLine("    the identity audit did not see minBottom counting every column"); return false; }
            Console.WriteLine($"    red proof: minBottom counting attached columns -> {reddened} of 3 tiles of the old country cut differently");

            // One comparison with the build the step replaced, so the cost is printed, not asserted.
            var old = Make(FarFault.LodOld);
            // Times three belt tiles on the current world and on the LodOld world; the figures are
            // printed only.
            foreach (var (x2, z2, stride) in new[] { (33024, 0, 8), (33536, 0, 4), (36096, 256, 8) })
            {
                double intent = MedianMs(a, stride, x2, z2);
                double full = MedianMs(old, stride, x2, z2);
                Console.WriteLine($"    cost, stride {stride} tile at ({x2},{z2}): {intent:0.0} ms now, {full:0.0} ms as the builder was before step 5d (the old sea and the old windows)");
            }
            return ok;
        });

        // Compares the quick build with the full build off features and decks, and checks where
        // the far trees root.
        fails += FarlandsSelfTest.Check("FC13 a quick tile equals the full tile column for column where no feature stands and no lens island hangs (strides 2, 4, 8, at sky, plate, island and edge tiles); and the far trees root on the plate's or the island's top, none over sky", () =>
        {
            var g = Make();
            var sites = Sites(g);
            bool ok = true;
            long columns = 0, rooted = 0, topped = 0;
            foreach (var site in sites)
                foreach (int stride in new[] { 2, 4, 8 })
                {
                    int span = 32 * stride;
                    int x = VoxelWorld.FloorDiv(site.X, span) * span, z = VoxelWorld.FloorDiv(site.Z, span) * span;
                    var full = LodTileBuilder.Build(g, stride, x, z, 63);
                    var quick = LodTileBuilder.Build(g, stride, x, z, 63, quick: true);
                    // Features are collected over the tile plus a one-stride border plus 24
                    // voxels, matching the widened region AuditTile uses.
                    var region = RectI.FromSize(x, z, span, span).Expanded(stride);
                    var features = new List<WorldFeature>();
                    g.Features.Collect(region.Expanded(24), features);
                    // columns where a feature stands or a deck hangs may differ; everywhere else the quick build's columns are
                    // the full build's
                    int differ = CompareQuickFull(full, quick, stride, features, ref columns);
                    if (differ > 0) { Console.WriteLine($"    {site.Name} stride {stride}: {differ} columns differ between the quick and the full tile off every feature"); ok = false; }
                    // the trees the far world grows root on the ground the tile stamps
                    if (full.Windows.Count > 0)
                    {
                        // DebugTreeOverlay yields a column index and a trunk map from cell to
                        // block, read against the full tile's top cells.
                        foreach (var (column, trunk) in LodTileBuilder.DebugTreeOverlay(g, stride, x, z, new LodTreeTemplates(), null, full.TopCell))
                        {
                            int top = full.TopCell[column];
                            // Only columns whose overlay holds a wood block count as rooted
                            // trunks; other entries in the map are ignored.
                            if (trunk.Values.Any(t => t is BlockType.BarkOak or BlockType.Wood or BlockType.PineWood))
                            {
                                rooted++;
                                if (top < 0)
                                { Console.WriteLine($"    {site.Name} stride {stride}: a trunk rooted over a column of sky (top {top})"); ok = false; }
                                // and exactly on the column's top cell
                                else if (trunk.Keys.Min() == top + 1)
                                    topped++;
                            }
                        }
                    }
                }
            Console.WriteLine($"    {columns:N0} columns compared quick against full; {rooted:N0} trunks stamped, {topped:N0} on the top cell of their column");
            // Needs at least 8000 columns compared, 20 trunks, and nine in ten of them on their
            // column's top.
            if (columns < 8000 || rooted < 20 || topped < rooted * 0.9) { Console.WriteLine("    too few columns or trees, or trunks off the top cell"); return false; }

            // The audit's own red: it must see a quick tile that differs by something real.
            var redworld = Make(FarFault.LodOldSea);
            int seen = 0;
            foreach (var site in sites)
            {
                int span = 256;
                int x = VoxelWorld.FloorDiv(site.X, span) * span, z = VoxelWorld.FloorDiv(site.Z, span) * span;
                long dummy = 0;
                // An empty feature list keeps every non-deck column in play, and the count of
                // compared columns goes into a throwaway counter.
                seen += CompareQuickFull(LodTileBuilder.Build(g, 8, x, z, 63), LodTileBuilder.Build(redworld, 8, x, z, 63, quick: true), 8, new List<WorldFeature>(), ref dummy);
            }
            if (seen == 0) { Console.WriteLine("    the quick-against-full audit did not see the old sea"); return false; }
            Console.WriteLine($"    red proof: a quick tile of the old sea against the full tile -> {seen} columns differ");
            return ok;
        });

        fails += FarlandsSelfTest.Check("FC13 the tile against the real chunks (stride 8, along a cut over each site): no tile water over sky or under ground, the sky is the same sky, the plate the same plate - the numbers the picture prints", () =>
        {
            var g = Make();
            var sites = Sites(g);
            // Chunk-level ground truth, generated lazily as cells are asked for.
            var real = new Real(g);
            bool ok = true;
            long compared = 0, skyAgrees = 0, skyDisagrees = 0, waterOnGround = 0, heightClose = 0, heightFar = 0;
            foreach (var site in sites)
            {
                int x = VoxelWorld.FloorDiv(site.X, 256) * 256, z = VoxelWorld.FloorDiv(site.Z, 256) * 256;
                var tile = LodTileBuilder.Build(g, 8, x, z, 63);
                // Samples along row 16 and column 16 every third cell, 0 through 30, giving 22
                // columns per site at stride 8.
                for (int i = 0; i < 32; i += 3)
                    foreach (var (tz, tx) in new[] { (i, 16), (16, i) })
                    {
                        // The voxel at the centre of the tile's stride-8 cell, the same point
                        // AuditTile shapes.
                        int wx = x + tx * 8 + 4, wz = z + tz * 8 + 4;
                        int ground = real.TopGround(wx, wz);
                        int tvTop = tile.TopCellAt(tx, tz);
                        compared++;
                        // A column where one side is sky and the other ground counts as a
                        // disagreement and is not compared further.
                        if ((ground < 0) != (tvTop < 0)) { skyDisagrees++; continue; }
                        skyAgrees++;
                        if (ground < 0) continue;
                        // The highest voxel the tile's top cell covers at stride 8, for example
                        // top cell 12 gives 103.
                        int tvTopV = (tvTop + 1) * 8 - 1;
                        // A stride-8 tile's top cell is the truth to within one cell of the highest voxel under it
                        if (tvTopV <= ground + 8 && tvTopV >= ground - 8) heightClose++; else heightFar++;
                        int w = tile.WaterCellAt(tx, tz);
                        // Tile water standing over the top cell counts as water on ground when the
                        // chunk block just over the real ground is not water.
                        if (w != int.MinValue && w > tvTop && real.At(wx, ground + 1, wz) != BlockType.Water) waterOnGround++;
                    }
            }
            Console.WriteLine($"    {compared} columns: sky agrees on {skyAgrees}, disagrees on {skyDisagrees}; the top within a cell on {heightClose}, further on {heightFar}; tile water over dry ground on {waterOnGround}");
            // Allows at most the larger of 2 and 2% of the agreeing columns to show tile water
            // over dry chunk ground.
            if (waterOnGround > Math.Max(2, skyAgrees * 0.02)) { Console.WriteLine("    the tile has water over ground the chunks hold dry"); ok = false; }
            // The bar: at most 3% of the columns disagree about the sky, and at most one in ten lies further than a cell from
            // the ground's height.
            if (skyDisagrees > compared * 0.03 || heightFar > Math.Max(2, (skyAgrees - 1) * 0.1)) { Console.WriteLine("    the tile and the world disagree about the sky or the ground's height"); return false; }
            return ok;
        });

        fails += FarlandsSelfTest.Check("FP8 the world boss's arena: 200 finds from points all over the world touch no ground, stand under none and cut none in the boss's corridor; flag off equals the old search", () =>
        {
            var g = Make();
            var sw = System.Diagnostics.Stopwatch.StartNew();
            // Probes 200 arena finds on the default world and times them; the figures after the
            // first argument are passed as they stand.
            var result = FarlandsArenaProbe.Probe(g, 200, 667210, 4);
            Console.WriteLine($"    {result.Finds} arenas from 200 points in {sw.Elapsed.TotalSeconds:0} s: {result.Beside} beside an island, {result.OverGround} over the ground, decks {result.DeckLow}..{result.DeckHigh}; touching ground {result.Touching}, ground over {result.Under}, ground in the corridor {result.InCorridor}");
            foreach (var e in result.Examples) Console.WriteLine("      " + e);
            // Every find must succeed, and no arena may touch ground, stand under it or have
            // ground in its corridor.
            bool ok = result.Finds == 200 && result.Touching == 0 && result.Under == 0 && result.InCorridor == 0;

            // Red: the old search, without its ground probe - an arena must then be found touching the ground.
            var redworld = Make(FarFault.BossNoProbe);
            // On the BossNoProbe world, 80 finds must yield at least one arena that touches,
            // stands under or has ground in its corridor.
            var red = FarlandsArenaProbe.Probe(redworld, 80, 667210, 4);
            if (red.Touching + red.Under + red.InCorridor == 0)
            { Console.WriteLine("    the arena audit did not see the finder without its ground probe in 80 finds"); return false; }
            Console.WriteLine($"    red proof: the old search -> {red.Touching} arenas touching ground, {red.Under} under ground, {red.InCorridor} with ground in the corridor, of 80");

            // Flag off: the same Find as the old country - the class must forbid none of its points.
            var oldworld = Make(FarFault.None, farlands: false);
            var rng = new FarlandsSelfTest.SplitMix(61862UL);
            int same = 0, checkedPoints = 0;
            for (int i = 0; i < 24; i++)
            {
                // Taking the square root of a uniform fraction spreads the points evenly over the
                // disc's area rather than bunching them at the centre.
                double r = Math.Sqrt(rng.Next() % 1_000_000UL / 1e6) * (WorldRings.EdgeRadiusVoxels - 500);
                // An angle in radians from 0 up to just under 2π.
                double a = rng.Next() % 6_283_185UL / 1e6;
                var (x, z) = FarlandsSelfTest.OnCircle(r, a);
                var near = new Vector3(x, 0, z);
                var flag = Belnozo.Core.WorldBoss.WorldBossArena.Find(oldworld, near, 76f, 0f);
                var old = Belnozo.Core.WorldBoss.WorldBossArena.Find(redworld, near, 76f, 0f);
                // Points where either search finds no island are skipped and not counted.
                if (flag.Isle == null || old.Isle == null) continue;
                checkedPoints++;
                if (flag == old) same++;
            }
            Console.WriteLine($"    flag off against the layer's world with no probe: {same} of {checkedPoints} arenas beside an island are the same arena");
            // At least ten points must be compared and every one of them must give the same arena.
            if (checkedPoints < 10 || same != checkedPoints) return false;
            return ok;
        });

        fails += FarlandsSelfTest.Check("FM1 the map's survey draws what the chunks build: sky where nothing stands, ground where something does, an island at its deck, a village at its island's pad, woods only where a root can stand", () =>
        {
            var g = Make();
            // One survey of the belt near x 36000, compared cell by cell with the generator's own
            // heights.
            var survey = new MapSurvey(g, 36000, 0, 192, 16);
            int sky = 0, ground = 0, wrongSky = 0, wrongGround = 0, offByLayer = 0, treesOnSky = 0, treesOverNothing = 0;
            for (int cz = 0; cz < survey.Cells; cz++)
                for (int cx = 0; cx < survey.Cells; cx++)
                {
                    var (wx, wz) = survey.WorldOf(cx, cz);
                    // The truth for sky is a negative height at the cell's world position; the map
                    // draws sky as GridPanel cover.
                    bool skyReal = g.GetHeight(wx, wz) < 0;
                    bool drawn = survey.CoverAt(cx, cz) == BlockType.GridPanel;
                    if (drawn) sky++; else ground++;
                    if (skyReal && !drawn) wrongSky++;
                    if (!skyReal && drawn) wrongGround++;
                    // A cell with ground over a true biome sits within a layer of the real column's top
                    if (!skyReal && !drawn && survey.BiomeOfCell(cx, cz) != null)
                    {
                        // For ground cells with a biome, an island or dry non-nature ground must
                        // sit within one vertical stride of the true top.
                        var truth = g.FarlandsGroundAt(wx, wz, WorldRings.Snapshot, true);
                        if (truth.Kind != FarMapKind.Nature && (truth.Kind == FarMapKind.Island || truth.Dry)
                            && Math.Abs(survey.TopAt(cx, cz) * survey.VerticalStride + survey.BaseY - truth.Top) > survey.VerticalStride)
                            offByLayer++;
                    }
                    if (drawn && survey.TreeAt(cx, cz))
                    {
                        treesOnSky++;
                        // A tree drawn on a sky cell must have ground somewhere in its 16 by 16 columns.
                        bool woods = false;
                        // Scans the 16 by 16 columns behind the cell for any ground, counting this
                        // survey's cells as 16 columns wide.
                        for (int j = 0; j < 16 && !woods; j++)
                        for (int i = 0; i < 16 && !woods; i++)
                            woods = g.GetHeight(survey.OriginX + cx * 16 + i, survey.OriginZ + cz * 16 + j) >= 0;
                        if (!woods) treesOverNothing++;
                    }
                }
            Console.WriteLine($"    {survey.Cells * survey.Cells:N0} cells: {sky:N0} drawn sky, {ground:N0} ground; sky wrong {wrongSky}, ground drawn over nothing {wrongGround}, heights off by a layer {offByLayer}, woods on sky cells {treesOnSky} ({treesOverNothing} over a cell with no ground at all)");
            // Both sky and ground must be drawn more than 1000 times, and each counted mismatch
            // must be zero.
            bool ok = sky > 1000 && ground > 1000 && wrongSky == 0 && wrongGround == 0 && offByLayer == 0 && treesOverNothing == 0;

            // The village: the map's ground under it is its island's pad.
            var village = default(SettlementSite);
            bool found = false;
            // Takes the first sky settlement found in the belt cells asked; none found fails the
            // check.
            for (int z = -41; z <= 40 && !found; z++)
                for (int x = 30; x <= 40 && !found; x++)
                {
                    var c = g.Settlements.In(x, z);
                    if (c != null && c.Value.IsSky) { village = c.Value; found = true; break; }
                }
            if (!found) { Console.WriteLine("    no village stands in the belt cells asked"); return false; }
            var at = new MapSurvey(g, village.X, village.Z, 64, 8);
            int mid = at.Cells / 2;
            // The survey's middle cell is taken as the village's ground, converted from a layer
            // index to a voxel height by stride and base.
            var cell16 = at.TopAt(mid, mid) * at.VerticalStride + at.BaseY;
            // The marker is looked up by name; its top is printed only and not asserted.
            var marker = at.Villages.FirstOrDefault(v => v.Name == village.Name);
            Console.WriteLine($"    the village {village.Name} on its island, pad {village.GroundY}: the map's ground under it {cell16}, its marker's top {at.TopAt(marker.X, marker.Z) * at.VerticalStride + at.BaseY} (layer {at.VerticalStride})");
            if (Math.Abs(cell16 - village.GroundY) > at.VerticalStride) { Console.WriteLine("    the ground the map draws under the village is not its island's pad"); ok = false; }

            // And the red: with the nature field on, the tops read the ground, the sky cells vanish - the audit sees it.
            var nw = Make(FarFault.MapNature);
            var ns = new MapSurvey(nw, 36000, 0, 192, 16);
            int natureCells = 0;
            for (int cz = 0; cz < ns.Cells; cz++)
                for (int cx = 0; cx < ns.Cells; cx++)
                {
                    var (wx, wz) = ns.WorldOf(cx, cz);
                    if (g.GetHeight(wx, wz) < 0 && ns.CoverAt(cx, cz) != BlockType.GridPanel) natureCells++;
                }
            var nat = new MapSurvey(nw, village.X, village.Z, 64, 8);
            // Reuses the middle cell of the first village survey, which matches because the same
            // size and layer were asked for.
            var natTop = nat.TopAt(mid, mid) * nat.VerticalStride + nat.BaseY;
            if (natureCells == 0 || Math.Abs(natTop - village.GroundY) <= nat.VerticalStride)
            { Console.WriteLine($"    the survey audit did not see nature ({natureCells} cells of ground over sky, the village's ground {natTop} against its pad {village.GroundY})"); return false; }
            Console.WriteLine($"    red proof: the survey reading nature -> {natureCells:N0} cells of ground over sky, and {natTop} under the village whose pad is {village.GroundY}");
            return ok;
        });

        fails += FarlandsSelfTest.Check("FT1 the tree questions grow their roots on the layer's ground: GrownTrees stands none over sky, each on the top of the column it stands on, and the chunk grows a trunk there; HasTrees says yes only where a root can stand", () =>
        {
            var g = Make();
            var real = new Real(g);
            bool ok = true;
            var sites = Sites(g);
            var site = sites.First(s => s.Name.StartsWith("a tile holding"));
            // A square from 300 voxels before to 556 past the island tile's origin, 857 columns
            // wide on each side counting both ends.
            var region = new RectI(site.X - 300, site.Z - 300, site.X + 556, site.Z + 556);
            var trees = new List<TerrainGenerator.GrownTree>();
            g.GrownTrees(region, trees, true);
            int over = 0, misplaced = 0, grown = 0, groundCounted = 0;
            foreach (var tree in trees)
            {
                // A tree over a negative height is counted over sky and not checked further;
                // otherwise its recorded ground must equal the column height.
                int ground = g.GetHeight(tree.X, tree.Z);
                if (ground < 0) { over++; continue; }
                if (tree.Ground != ground) misplaced++;
            }
            // Every third tree is checked in the real chunks: the block just over its ground must
            // be a tree part.
            for (int i = 0; i < trees.Count; i += 3)
            {
                var tree = trees[i];
                if (tree.Ground < 0) continue;
                groundCounted++;
                if (!Blocks.IsTreePart(real.At(tree.X, tree.Ground + 1, tree.Z))) grown++;
            }
            Console.WriteLine($"    {trees.Count} roots in the {region.MaxX - region.MinX + 1} square round the island: {over} over sky, {misplaced} not on their column's top, {grown} of {groundCounted} sampled without a trunk in the chunks");

            // HasTrees: any cell with a root says yes (the mark pass's cut), a sky-only cell says no
            int saysNo = 0, saysYes = 0;
            // Walks the region in 16 by 16 cells; each cell HasTrees says yes to must hold ground
            // in at least one column.
            for (int z = region.MinZ; z < region.MaxZ; z += 16)
                for (int x = region.MinX; x < region.MaxX; x += 16)
                {
                    var cell = new RectI(x, z, x + 15, z + 15);
                    if (!g.HasTrees(cell)) continue;
                    saysYes++;
                    bool anyGround = false;
                    for (int j = 0; j < 16 && !anyGround; j++)
                        for (int i = 0; i < 16 && !anyGround; i++)
                            anyGround = g.GetHeight(x + i, z + j) >= 0;
                    if (!anyGround) saysNo++;
                }
            Console.WriteLine($"    HasTrees: {saysYes} cells say yes, {saysNo} of them over sky");
            // Replaces the earlier result with every condition at once: enough trees and yes
            // cells, none over sky or off their top, and at most a tenth without a trunk.
            ok = trees.Count >= 20 && over == 0 && misplaced == 0 && grown <= groundCounted * 0.1 && saysNo == 0 && saysYes >= 5;

            // Red: the nature field must let a root stand over a column nobody quarried - the old country's answer.
            var natured = Make(FarFault.MapNature);
            var wild = new List<TerrainGenerator.GrownTree>();
            natured.GrownTrees(region, wild, true);
            // Roots from the MapNature world are judged against the default world's heights, so a
            // root over default sky is counted.
            int rootsOverSky = wild.Count(t => g.GetHeight(t.X, t.Z) < 0);
            int woodsOverSky = 0;
            for (int z = region.MinZ; z < region.MaxZ; z += 16)
                for (int x = region.MinX; x < region.MaxX; x += 16)
                {
                    if (!natured.HasTrees(new RectI(x, z, x + 15, z + 15))) continue;
                    bool groundIsh = false;
                    for (int j = 0; j < 16 && !groundIsh; j++)
                        for (int i = 0; i < 16 && !groundIsh; i++)
                            groundIsh = g.GetHeight(x + i, z + j) >= 0;
                    if (!groundIsh) woodsOverSky++;
                }
            if (rootsOverSky == 0 || woodsOverSky == 0)
            { Console.WriteLine($"    the tree audit did not see nature ({rootsOverSky} roots over sky, {woodsOverSky} cells of woods over nothing)"); return false; }
            Console.WriteLine($"    red proof: the tree questions reading nature -> {rootsOverSky} roots over sky and {woodsOverSky} cells of woods over nothing");
            return ok;
        });

        return fails;
    }

    /// <summary>How many columns of the two tiles, where no deck hangs and no feature stands, differ in the top, the floor,
    /// the water, the surface or the filler - the quick build against the full one.</summary>
    private static int CompareQuickFull(LodTile full, LodTile quick, int stride, List<WorldFeature> features, ref long compared)
    {
        // The column arrays include the one-column border, walked from -1 to 32 as in AuditTile.
        int differ = 0, span = full.Span;
        for (int tz = -1; tz <= 32; tz++)
            for (int tx = -1; tx <= 32; tx++)
            {
                int wx = full.TileOriginX + tx * stride + stride / 2, wz = full.TileOriginZ + tz * stride + stride / 2;
                int column = (tx + 1) + (tz + 1) * span;
                // Columns where the full tile has a deck are skipped, since a deck may change what
                // either build writes there.
                if (full.DeckTop[column] != int.MinValue) continue;
                // a column a feature stands on may carry whatever the feature carries
                if (features.Any(f => f.Bounds.Contains(wx, wz))) continue;
                compared++;
                // A column differs if any of the six per-column arrays differ between the two
                // builds.
                if (full.TopCell[column] != quick.TopCell[column] || full.BottomCell[column] != quick.BottomCell[column]
                    || full.WaterCell[column] != quick.WaterCell[column] || full.WaterTop[column] != quick.WaterTop[column]
                    || full.Surface[column] != quick.Surface[column] || full.Filler[column] != quick.Filler[column])
                    differ++;
            }
        return differ;
    }

    private static bool Same(LodTile a, LodTile b)
    {
        // Compares all eight per-column arrays element by element.
        if (!a.TopCell.AsSpan().SequenceEqual(b.TopCell) || !a.WaterCell.AsSpan().SequenceEqual(b.WaterCell)
            || !a.WaterTop.AsSpan().SequenceEqual(b.WaterTop) || !a.BottomCell.AsSpan().SequenceEqual(b.BottomCell)
            || !a.Surface.AsSpan().SequenceEqual(b.Surface) || !a.Filler.AsSpan().SequenceEqual(b.Filler)
            || !a.DeckTop.AsSpan().SequenceEqual(b.DeckTop) || !a.DeckBottom.AsSpan().SequenceEqual(b.DeckBottom)) return false;
        if (a.Windows.Count != b.Windows.Count || a.MinTopCell != b.MinTopCell || a.MaxTopCell != b.MaxTopCell) return false;
        // Windows are compared pairwise in order, by base, size and every mesh buffer, so any
        // reordering counts as a difference.
        for (int i = 0; i < a.Windows.Count; i++)
        {
            var wa = a.Windows[i];
            var wb = b.Windows[i];
            if (wa.BaseCellY != wb.BaseCellY || wa.SizeY != wb.SizeY) return false;
            if (!wa.Mesh.OpaqueVertices.AsSpan().SequenceEqual(wb.Mesh.OpaqueVertices)
                || !wa.Mesh.OpaqueIndices.AsSpan().SequenceEqual(wb.Mesh.OpaqueIndices)
                || !wa.Mesh.OpaqueLight.AsSpan().SequenceEqual(wb.Mesh.OpaqueLight)) return false;
            if (!wa.Mesh.WaterVertices.AsSpan().SequenceEqual(wb.Mesh.WaterVertices)
                || !wa.Mesh.WaterIndices.AsSpan().SequenceEqual(wb.Mesh.WaterIndices)) return false;
        }
        return true;
    }

    private static double MedianMs(TerrainGenerator g, int stride, int x, int z)
    {
        int span = 32 * stride;
        int tx = VoxelWorld.FloorDiv(x, span) * span, tz = VoxelWorld.FloorDiv(z, span) * span;
        // A first untimed build warms the generator's caches before timing.
        var tile = LodTileBuilder.Build(g, stride, tx, tz, 63);
        var samples = new double[9];
        for (int i = 0; i < samples.Length; i++)
        {
            var sw = System.Diagnostics.Stopwatch.StartNew();
            LodTileBuilder.Build(g, stride, tx, tz, 63);
            samples[i] = sw.Elapsed.TotalMilliseconds;
        }
        Array.Sort(samples);
        // Sorts nine timings and returns the fifth, the median.
        return samples[samples.Length / 2];
    }

    /// <summary>The real chunks: exactly what the play would meet.</summary>
    private sealed class Real
    {
        /// <summary>
        /// The generator that fills every chunk this view creates.
        /// </summary>
        private TerrainGenerator _g;

        /// <summary>
        /// Generated chunks keyed by chunk coordinates, kept for the view's lifetime so repeated
        /// reads never regenerate.
        /// </summary>
        private readonly Dictionary<(int, int, int), Chunk> _chunks;

        public Real(TerrainGenerator g)
        {
            _g = g;
            _chunks = new Dictionary<(int, int, int), Chunk>();
        }

        public BlockType At(int x, int y, int z)
        {
            // Chunks are 32 voxels on a side; shifting by 5 gives the chunk index, floored for
            // negatives, and masking with 31 gives the offset inside.
            var key = (x >> 5, y >> 5, z >> 5);
            if (!_chunks.TryGetValue(key, out var c))
            {
                c = new Chunk(new ChunkPos(key.Item1, key.Item2, key.Item3));
                _g.Generate(c);
                _chunks[key] = c;
            }
            return c.Get(x & 31, y & 31, z & 31);
        }

        /// <summary>The ground at a column: the topmost cell the LOD itself calls ground.</summary>
        public int TopGround(int x, int z)
        {
            // Scans down from cell 511 and returns the first cell IsGround accepts, or -1 when the
            // whole column is sky.
            for (int cell = 511; cell >= 0; cell--)
                if (FarlandsLodTools.IsGround(At(x, cell, z))) return cell;
            return -1;
        }
    }
}
