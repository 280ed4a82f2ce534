/*
 * Checks two things with headless engine worlds: that a homestead changed in a live world leaves
 * the same ground as one installed before loading, and that keep-out geometry matches brute-force
 * metrics. CheckRemadeGround builds three worlds from separate generators (bare, live and fresh),
 * pumps each until it settles and compares them voxel by voxel. It then measures the fresh ground
 * against the bare ground in bands around the wall and the cleared brush. CheckKeepOuts and
 * CheckKeepOutDegenerates test each KeepOutShape's Gap, Nearest and Intrudes against
 * SquareGeometry on random and hand-built squares. Each failure returns the result of Say with a
 * message.
 */
using System.Numerics;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Belnozo.Items;
namespace Belnozo.Core;
/// <summary>
/// Homestead self-tests that run through the engine's own worlds. A known
/// homestead is laid and changed in a live world and pumped to settling, then
/// compared with the same homestead installed in a fresh world and with the
/// bare ground. The keep-out shapes are also measured against a brute-force
/// metric. Every VoxelWorld here is built without a GL, so nothing here draws
/// anything.
/// </summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// A homestead laid and then changed in a live world leaves the same ground
    /// as the changed homestead installed in a fresh world. That ground differs
    /// from the bare ground only near the wall and the cleared brush.
    /// </summary>
    static bool CheckRemadeGround()
    {
        var (fx, fz) = EngineSpot();
        // Each world gets its own generator, so installing the homestead into freshGround further
        // down is meant to leave the bare and live ground as generated.
        TerrainGenerator liveGround = FreshEngineWorld(), freshGround = FreshEngineWorld(), bareGround = FreshEngineWorld();
        int span = HomesteadBook.Current.Span;
        // The site is 150 by 130 columns from the engine spot, and the area compared is the site
        // widened by 28.
        var site = new RectI(fx + 20, fz + 20, fx + 170, fz + 150);
        var area = site.Expanded(28);
        (int X, int Z) centre = (fx + span / 2, fz + span / 2);
        // The eye stands six voxels above the ground at the span's centre, and EnginePump receives
        // it with the same probes for every world.
        var eye = new Vector3(centre.X + 0.5f, liveGround.GetHeight(centre.X, centre.Z) + 6f, centre.Z + 0.5f);
        int low = int.MaxValue, high = int.MinValue;
        // The heights are sampled only every 8 columns, so low and high can miss peaks between
        // samples. That is why bottom and top add margins of 8 below and 50 above, clamped to
        // 0..511.
        for (int z = area.MinZ; z <= area.MaxZ; z += 8)
            for (int x = area.MinX; x <= area.MaxX; x += 8)
            {
                int h = liveGround.GetHeight(x, z);
                low = Math.Min(low, h);
                high = Math.Max(high, h);
            }
        int bottom = Math.Max(0, low - 8), top = Math.Min(511, high + 50);
        (int, int, int)[] probes =
        {
            (area.MinX, liveGround.GetHeight(area.MinX, area.MinZ), area.MinZ),
            (area.MaxX, liveGround.GetHeight(area.MaxX, area.MinZ), area.MinZ),
            (area.MinX, liveGround.GetHeight(area.MinX, area.MaxZ), area.MaxZ),
            (area.MaxX, liveGround.GetHeight(area.MaxX, area.MaxZ), area.MaxZ),
            (centre.X, liveGround.GetHeight(centre.X, centre.Z), centre.Z),
        };

        using var bare = new VoxelWorld(null, bareGround, 6);
        if (!EnginePump(bare, eye, probes)) return Say("    the bare world never came in");
        (int, int)? thickest = null;
        int thickness = 0;
        // The search stays 22 columns inside the site on a 5-column grid and counts tree voxels
        // from low to high+30. If no column holds any, thickest stays null and the tree falls back
        // to the centre.
        for (int z = site.MinZ + 22; z < site.MaxZ - 22; z += 5)
            for (int x = site.MinX + 22; x < site.MaxX - 22; x += 5)
            {
                int count = 0;
                for (int y = low; y <= high + 30; y++)
                    if (Blocks.IsTreePart(bare.GetBlock(x, y, z))) count++;
                if (count > thickness) { thickness = count; thickest = (x, z); }
            }
        (int, int) tree = thickest ?? (centre.X, centre.Z);
        Console.WriteLine($"    (the bare ground: heights {low}..{high}; the thickest tree at {tree}, {thickness} voxels of it in the column)");
        // Both records are built from the same place, passed by ref, so the first and the changed
        // homestead share the origin and the chosen tree.
        var place = new fms { fx = fx, fz = fz, tree = tree };
        HomesteadRecord first = TreeRecord(false, ref place), changed = TreeRecord(true, ref place);

        using var live = new VoxelWorld(null, liveGround, 6);
        if (!EnginePump(live, eye, probes)) return Say("    the live world's bare ground never came in");
        // The first homestead is committed and pumped to settling before the change is prepared,
        // so the change is remade over settled ground rather than half-loaded chunks.
        HomesteadWorks.Commit(live, HomesteadWorks.Prepare(liveGround, first, null), null, null, null);
        if (!EnginePump(live, eye, probes)) return Say("    the live world never settled after the first homestead");
        var prepared = HomesteadWorks.Prepare(liveGround, changed, null);
        var done = HomesteadWorks.Commit(live, prepared, null, null, null);
        if (!EnginePump(live, eye, probes)) return Say("    the live world never settled after the change");
        // The commit must report a change and remake exactly as many chunk columns as its diff's
        // areas cover (ColumnsOf is given 32), and at least one.
        var diffColumns = ColumnsOf(prepared.Swap.Areas, 32);
        if (!done.Changed || done.Columns != diffColumns.Count || done.Columns == 0)
            return Say($"    the change remade {done.Columns} chunk columns, its diff names {diffColumns.Count}");
        Console.WriteLine($"    (the change remade {done.Columns} chunk columns)");

        // The install happens before the VoxelWorld is built, so the fresh world loads the changed
        // homestead from the start instead of remaking it.
        HomesteadWorks.Install(freshGround, [changed], null);
        using var fresh = new VoxelWorld(null, freshGround, 6);
        if (!EnginePump(fresh, eye, probes)) return Say("    the fresh world never came in");
        // Surface voxels on an 8-column grid must be loaded in all three worlds before any
        // comparison, or unloaded reads could make the worlds look alike or different.
        for (int z = area.MinZ; z <= area.MaxZ; z += 8)
            for (int x = area.MinX; x <= area.MaxX; x += 8)
            {
                int y = freshGround.GetHeight(x, z);
                if (!live.IsLoaded(x, y, z) || !fresh.IsLoaded(x, y, z) || !bare.IsLoaded(x, y, z))
                    return Say($"    the ground at ({x}, {y}, {z}) is not loaded in all three worlds");
            }

        // Every column of the area is compared from bottom to top; only the first differing voxel
        // is kept for the message.
        long same = 0, differ = 0;
        (int, int, int, BlockType, BlockType)? firstDiffer = null;
        for (int z = area.MinZ; z <= area.MaxZ; z++)
            for (int x = area.MinX; x <= area.MaxX; x++)
                for (int y = bottom; y <= top; y++)
                {
                    BlockType remade = live.GetBlock(x, y, z), laid = fresh.GetBlock(x, y, z);
                    if (remade == laid) same++;
                    else { differ++; firstDiffer ??= (x, y, z, remade, laid); }
                }
        if (differ > 0)
            return Say($"    {differ} voxels of {same + differ} differ between ground made again and ground laid first; the first at {firstDiffer}");

        var walls = WlWalls(HomesteadPlanner.Plan(changed, freshGround, ShippedPlans.Instance, false));
        // A HashSet holds the columns so that columns stamped by more than one wall are counted
        // once.
        var wallColumns = new HashSet<(int, int)>();
        foreach (var wall in walls)
            wallColumns.UnionWith(WlStampedColumns(freshGround, wall));
        // The cleared brush runs are placed at the origin, and kept joins them with the wall
        // columns. Dilating kept by 3, 10 and 26 gives the bands tested below.
        var cleared = RunSet.FromRuns(changed.Plan.TreeClear, fx, fz);
        var kept = RunSet.Union([cleared, RunSet.FromCells(wallColumns.Select(c => (c.Item1, c.Item2)))]);
        RunSet near = WallLine.Dilated(kept, 3), skirt = WallLine.Dilated(kept, 10), reach = WallLine.Dilated(kept, 26);
        int stoned = 0, bareTrunks = 0, laidTrunks = 0, nearDiffer = 0, farDiffer = 0, edgeTrunks = 0, edgeChanged = 0;
        (int, int, int, BlockType, BlockType)? firstOut = null;
        for (int z = area.MinZ; z <= area.MaxZ; z++)
            for (int x = area.MinX; x <= area.MaxX; x++)
            {
                int ground = freshGround.GetHeight(x, z);
                // Columns more than 10 from kept are compared with the bare ground. Within 26 only
                // voxels up to two above the surface count, because the break stops the column
                // there. Beyond 26 the whole column from bottom to top must match.
                if (!skirt.Contains(x, z))
                {
                    bool far = !reach.Contains(x, z);
                    for (int y = bottom; y <= top; y++)
                    {
                        if (!far && y > ground + 2) break;
                        BlockType was = bare.GetBlock(x, y, z), now = fresh.GetBlock(x, y, z);
                        if (was != now)
                        {
                            if (far) farDiffer++; else nearDiffer++;
                            firstOut ??= (x, y, z, was, now);
                        }
                    }
                    continue;
                }
                // A column counts as well inside the brush only when it and the four diagonal
                // points two columns away are all cleared and it is not a wall column. The fresh
                // ground must have no trunk there.
                if (cleared.Contains(x, z) && cleared.Contains(x - 2, z - 2) && cleared.Contains(x + 2, z - 2) &&
                    cleared.Contains(x - 2, z + 2) && cleared.Contains(x + 2, z + 2) && !wallColumns.Contains((x, z)))
                {
                    if (TreeNear(bare, x, z, ground)) bareTrunks++;
                    if (TreeNear(fresh, x, z, ground)) laidTrunks++;
                }
                // Between 3 and 10 columns from kept, a trunk's presence must be the same in the
                // bare and fresh worlds.
                if (!near.Contains(x, z))
                {
                    bool rooted = TreeNear(bare, x, z, ground);
                    if (rooted) edgeTrunks++;
                    if (rooted != TreeNear(fresh, x, z, ground)) edgeChanged++;
                }
                // A wall column counts as stoned at its first stone or cobble voxel from the
                // surface to twelve above it.
                if (wallColumns.Contains((x, z)))
                    for (int y = ground; y <= ground + 12; y++)
                    {
                        BlockType block = fresh.GetBlock(x, y, z);
                        if (block == BlockType.Stone || block == BlockType.Cobble) { stoned++; break; }
                    }
            }
        Console.WriteLine($"    (the wall stands on {wallColumns.Count} columns, stone found in {stoned} of them; trunks rooted well inside the brush: {bareTrunks} in the bare ground, {laidTrunks} laid; {edgeTrunks} trunks rooted just outside both, {edgeChanged} of those changed)");
        // These floors make sure the check tested something real. A wall of 300 columns, for
        // example, needs stone in at least 150 of them.
        if (wallColumns.Count < 150 || stoned < wallColumns.Count / 2)
            return Say($"    FLOOR: the wall's {wallColumns.Count} columns hold stone in only {stoned}");
        if (bareTrunks < 3)
            return Say($"    FLOOR: only {bareTrunks} trunks stood well inside the brush in the bare ground - the check does not test the brush");
        if (laidTrunks != 0)
            return Say($"    {laidTrunks} trunks are still rooted well inside the brush");
        if (edgeTrunks < 3)
            return Say($"    FLOOR: only {edgeTrunks} trunks stand just outside the brush and the stone in the bare ground");
        if (edgeChanged != 0)
            return Say($"    {edgeChanged} trunks rooted outside the brush and the stone were taken away or put up");
        if (nearDiffer > 0 || farDiffer > 0)
            return Say($"    the ground differs from the bare ground's in {nearDiffer} voxels more than ten columns from the wall and the brush, and {farDiffer} voxels of any height more than twenty-six; the first at {firstOut}");
        return true;
    }

    /// <summary>Each keep-out shape's gap and nearest contact against random squares agree with the brute-force metric.</summary>
    static bool CheckKeepOuts()
    {
        // The fixed seed gives the same walk and the same squares on every run.
        var rng = new Random(8123);
        // The walk has 301 points, each step 30 long in a random direction, starting at (-1500,
        // -1500).
        var walk = new List<Vector2> { new(-1500, -1500) };
        for (int i = 0; i < 300; i++)
        {
            double a = rng.NextDouble() * Math.PI * 2;
            walk.Add(walk[^1] + new Vector2((float)(Math.Cos(a) * 30), (float)(Math.Sin(a) * 30)));
        }
        var ring = new List<Vector2>();
        // The ring has 64 points around (200, -300), with a radius of 150 ± 40 that wobbles with
        // sin(i * 0.9), so the polygon is not convex.
        for (int i = 0; i < 64; i++)
        {
            double a = i * Math.PI * 2 / 64, r = 150 + 40 * Math.Sin(i * 0.9);
            ring.Add(new Vector2((float)(200 + Math.Cos(a) * r), (float)(-300 + Math.Sin(a) * r)));
        }
        var rectBox = new SquareBox(-300, 100, 250, 420);
        (string name, KeepOutShape shape, Func<SquareBox, double> truth)[] all =
        {
            ("rect", KeepOutShape.Rect(rectBox), b => SquareGeometry.Gap(b, rectBox)),
            ("disc", KeepOutShape.Disc(-100, 200, 140), DiscBrute),
            ("stroke", KeepOutShape.Stroke(walk, 3), b => SquareGeometry.GapStroke(b, walk, 3)),
            ("polygon", KeepOutShape.Polygon(ring), b => SquareGeometry.GapPolygon(b, ring)),
        };
        foreach (var (name, shape, truth) in all)
        {
            int apart = 0, touching = 0;
            for (int i = 0; i < 900; i++)
            {
                // Sides run from 40 to 239 and corners from -1700 to 1499. Every third square (i %
                // 3 == 2) is centred near a walk point with jitter of up to 60, so the stroke gets
                // touching cases.
                double x = rng.Next(-1700, 1500), z = rng.Next(-1700, 1500), s = 40 + rng.Next(0, 200);
                if (i % 3 == 2) { var p = walk[rng.Next(walk.Count)]; x = p.X - s / 2 + rng.Next(-60, 60); z = p.Y - s / 2 + rng.Next(-60, 60); }
                var b = new SquareBox(x, z, x + s, z + s);
                double gap = shape.Gap(b), truth0 = truth(b);
                // Gap must match the metric to within 1e-9. The contact's gap and its point
                // distance are allowed 0.05, since the points are floats.
                if (Math.Abs(gap - truth0) > 1e-9)
                    return Say($"    {name}: gap {gap} is not the metric's {truth0} for {b}");
                Contact c = shape.Nearest(b);
                if (Math.Abs(c.Gap - gap) > 0.05) return Say($"    {name}: the contact's gap {c.Gap} is not {gap} for {b}");
                float d = Vector2.Distance(c.OnShape, c.OnSquare);
                if (gap > 0 && Math.Abs(d - gap) > 0.05) return Say($"    {name}: the points are {d} apart, the gap is {gap}");
                // A gap of zero or less counts as touching, and then the contact's two points must
                // coincide within 0.05.
                if (gap <= 0 && d > 0.05) return Say($"    {name}: a touch should be one point, the two are {d} apart");
                // The point on the square is on the square.
                Vector2 o = c.OnSquare;
                if (o.X < b.MinX - 0.01 || o.X > b.MaxX + 0.01 || o.Y < b.MinZ - 0.01 || o.Y > b.MaxZ + 0.01)
                    return Say($"    {name}: the point on the square ({o}) is not on {b}");
                if (gap <= 0) touching++; else apart++;
            }
            // Both sides are exercised.
            if (touching < 10 || apart < 100)
                return Say($"    FLOOR: {name} - {touching} touching, {apart} apart (wanted at least 10 and 100)");
        }
        return true;
    }

    /// <summary>FLOOR: an empty stroke or polygon is infinitely far, a
    /// one-point stroke is a disc around that point, a two-point polygon is the
    /// segment, and a rectangle pushed flush up against the square touches it
    /// without intruding while one a voxel nearer intrudes.</summary>
    static bool CheckKeepOutDegenerates()
    {
        var square = new SquareBox(0, 0, 200, 200);
        // Both empty shapes must report positive infinity rather than any finite distance.
        if (!double.IsPositiveInfinity(KeepOutShape.Stroke(Array.Empty<Vector2>(), 3).Gap(square)) ||
            !double.IsPositiveInfinity(KeepOutShape.Polygon(Array.Empty<Vector2>()).Gap(square)))
            return Say("    an empty stroke or polygon should be infinitely far");
        var one = KeepOutShape.Stroke(new List<Vector2> { new(300, 100) }, 20);
        // The point (300, 100) is 100 from the square's edge at x = 200, and subtracting the
        // half-width of 20 gives 80.
        if (Math.Abs(one.Gap(square) - 80) > 1e-9) return Say($"    a one-point stroke of half-width 20, 100 away, should be 80 (got {one.Gap(square)})");
        var two = KeepOutShape.Polygon(new[] { new Vector2(300, 0), new Vector2(300, 200) });
        // The segment at x = 300 runs along z from 0 to 200, level with the square, so its gap is
        // 100 from the edge at x = 200.
        if (Math.Abs(two.Gap(square) - 100) > 1e-9) return Say($"    a two-point polygon should be read as the segment it is (got {two.Gap(square)})");
        var flush = KeepOutShape.Rect(new SquareBox(200, 0, 400, 200));
        // The flush rectangle shares only the edge x = 200, so its gap is 0 and it must not
        // intrude. Moving its edge to 199 overlaps by one voxel and must intrude.
        if (flush.Gap(square) != 0 || flush.Intrudes(square) ||
            !KeepOutShape.Rect(new SquareBox(199, 0, 400, 200)).Intrudes(square))
            return Say("    a rectangle that only touches should be 0 away and not intrude; one that overlaps by a voxel intrudes");
        return true;
    }

    /// <summary>
    /// The brute-force truth for the disc in CheckKeepOuts, with the same centre (-100, 200) and
    /// radius 140.
    /// </summary>
    static double DiscBrute(SquareBox b) => SquareGeometry.GapDisc(b, -100, 200, 140);

    /// <summary>A bare land sample for the wild scene.</summary>
    static WildScene.LandSample Sample(int wx, int wz) => new(false, false);

    static OffenderKind KindOf(Offender o) => o.Kind;

    static string WordsOf(Offender o) => o.Words;

    /// <summary>
    /// The match is on the exact label string.
    /// </summary>
    static bool IsBlackstake(Offender o) => o.Label == "BLACKSTAKE HOLD";

    static bool NoVillage() => Say("    FLOOR: no village");

    /// <summary>
    /// The kind must equal its enum's default value, and the shape must be a polygon.
    /// </summary>
    static bool IsWildPolygon(IWildKeepOut k) => k.Kind == default && k.Shape.Type == KeepOutKind.Polygon;

    static KeepOutShape ShapeOf(IWildKeepOut k) => k.Shape;

    static string Describe(IWildKeepOut k) => $"{k.Kind}/{k.Label}/{k.Margin}";

    static bool IsPolygon(IWildKeepOut k) => k.Shape.Type == KeepOutKind.Polygon;

    /// <summary>
    /// Only an exact match passes: the story kind and label, gap 99, needed 100, and a shape with
    /// half-width 50.
    /// </summary>
    static bool IsStoryOffender(Offender o) =>
        o.Kind == OffenderKind.Story && o.Gap == 99 && o.Needed == 100 && o.Label == "THE STORY'S COUNTRY" &&
        o.Shape is { } shape && shape.HalfWidth == 50;

    static (int, int) SiteOf(PoiFeature p) => (p.SiteX, p.SiteZ);

    /// <summary>
    /// Groups made by GroupBy always hold at least one element, so First does not throw here.
    /// </summary>
    static PoiFeature FirstOf(IGrouping<(int, int), PoiFeature> g) => g.First();
}
