/*
 * Self-checks for homesteads and their tooling, each returning true on a pass or reporting a
 * failure through Say and returning false. One check commits a run of homestead records into a
 * live voxel world and compares the chunk columns whose ground digests change with the columns
 * each commit rebuilds. Another sums the areas of the polygons a terrain cell is queued as. Two
 * more compare HomesteadRules' writable properties with the dial page, its groups, labels and
 * font, and press and reset every dial from the defaults.
 */
using System.Diagnostics;
using System.Numerics;
using System.Reflection;
using System.Text.Json;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Commits five records in order against one world, each diffed against the state the previous
    /// one left. It needs each commit to rebuild every column that actually changed, and exactly
    /// the columns reached by the previous and the new structure Bounds with margin 32.
    /// </summary>
    public static bool HR3_KeepOn_Blocks_ClearsAtSeven()
    {
        var engine = FreshEngineWorld();
        var (cx, cz, ground, _) = SlopeSpot();
        var span = HomesteadBook.Current.Span;
        using var world = new VoxelWorld(null!, engine, 1);
        var plain = PlainResolver(null);
        var blocks = new RectI(cx - 70, cz - 60, cx + 150, cz + 70);
        var (columns, low, high) = GroundRegion(engine, blocks);
        var sw = Stopwatch.StartNew();
        // An empty record is committed first, so the baseline digests are read from ground the
        // commit path has already laid.
        RealizeDeed(LandRecord(cx, cz), world);
        // Digests over every column of the region and layers low through high; each later pass is
        // compared against the pass before it, not against this first reading.
        var floor = GroundDigests(engine, columns, low, high);
        var checks = new[]
        {
            ("put up", LandRecord(cx, cz, House("cottage_small", 0, 0, ground, false))),
            ("moved", LandRecord(cx, cz, House("cottage_small", 80, 6, ground, false))),
            ("turned", LandRecord(cx, cz, House("cottage_small", 80, 6, ground + 1, false))),
            ("swapped for another plan", LandRecord(cx, cz, House("cottage_wide", 80, 6, ground + 1, false))),
            ("taken down", LandRecord(cx, cz)),
        };
        var moved = new List<RectI>();
        var detail = new List<string>();
        foreach (var (name, record) in checks)
        {
            var write = RealizeDeed(record, world);
            var now = GroundDigests(engine, columns, low, high);
            // A column counts as changed if its digest differs from the last reading or is missing
            // from it.
            var changed = ColumnsChanged(floor, now);
            detail.Add($"{name} {changed.Count}/{write.Columns}");
            // A pass that changes nothing proves nothing about the diff's bounds, so it fails
            // rather than passing by default.
            if (changed.Count == 0) return Say($"    FLOOR: a house {name} changes no chunk column - nothing to prove");
            // Margin 0 here: a changed column outside the commit's own ground rectangles means the
            // commit under-reached.
            var past = changed.Except(ColumnsOf(write.Ground, 0)).ToList();
            if (past.Count > 0) return Say($"    a house {name}: {past.Count} of the {changed.Count} chunk columns it changes are not made again by its commit (first {past[0]}) - the diff is too tight");
            // What just went and what is just come: a block set down is in the new pose's bounds, one that came off
            // is in the old pose's.
            var came = HomesteadPlanner.Plan(record, engine, plain, false)
                .OfType<StructureFeature>().Select(f => f.Bounds).ToList();
            // The expected set joins the previous pass's structure Bounds (empty on the first
            // pass) with this pass's, at margin 32. For "taken down", came is empty, so only the
            // moved-away house's Bounds count.
            var earned = ColumnsOf(moved.Concat(came), 32);
            var made = ColumnsOf(write.Ground, 0);
            // Set equality also fails on over-reach, so the commit may not rebuild columns no pose
            // touches.
            if (!made.SetEquals(earned))
                return Say($"    a house {name} makes {made.Count} chunk columns again; the Bounds of what went and of what came, and a chunk's margin, reach {earned.Count}");
            // This pass's Bounds become the next pass's "went" Bounds, and its digests become the
            // next baseline.
            moved = came;
            floor = now;
        }
        var putUp = HomesteadPlanner.Plan(checks[0].Item2, engine, plain, false).OfType<StructureFeature>().Single();
        // Diffing an empty feature list against the "put up" plan makes every feature new, so only
        // the house's body should need laying.
        var bodies = HomesteadWorks.Changing(FeatureSwap.Diff(Array.Empty<WorldFeature>(),
            HomesteadPlanner.Plan(checks[0].Item2, engine, plain, false)));
        // Exactly one body, equal to the footprint expanded by 10; any extra or differently sized
        // rectangle fails.
        if (bodies.Count != 1 || bodies[0] != putUp.Footprint.Expanded(10))
            return Say("    the bodies to set down for a house that comes are not its footprint and the margin");
        Console.WriteLine($"    (changed / made again, chunk columns: {string.Join(", ", detail)}; {columns.Count} columns x {high - low + 1} layers a pass, {sw.Elapsed.TotalSeconds:0.0} s)");
        return true;
    }

    /// <summary>
    /// EmitCell returns the number of polygons it queued for a cell. Queued corners are read back,
    /// and their summed area must match the cell's area to within 0.01.
    /// </summary>
    public static bool HQ8_Concave_Quads_Convex_Cells()
    {
        var hx = new Rendering.UiRenderer();
        hx.Begin(1920, 1080);
        Vector4 wh = new Vector4(1, 1, 1, 1);
        int items = TerrainPatch.EmitCell(hx,
            new Vector2(0, 0), new Vector2(10, 0), new Vector2(10, 10), new Vector2(0, 10), wh);
        // A square cell must stay one polygon.
        if (items != 1 || hx.QuadsQueued != 1) return Say($"    a convex quad was drawn as {items} polygons");
        var a = new Vector2(0, 0);
        var b = new Vector2(10, 0);
        // With d at (2,2), inside the triangle a, b, c, the corner at d is reflex. By the shoelace
        // formula the cell's area is (0 + 20 + 20 + 0) / 2 = 20.
        var d = new Vector2(2, 2);
        var c = new Vector2(0, 10);
        var hk = new Rendering.UiRenderer();
        hk.Begin(1920, 1080);
        int ic = TerrainPatch.EmitCell(hk, a, b, d, c, wh);
        float ha = 0;
        for (int i = 0; i < hk.QuadsQueued; i++)
        {
            var (p, q, r, s) = hk.CornersForChecks(i);
            // A queued item whose last two corners are equal is a triangle, so it is measured with
            // three points to avoid a zero-length edge.
            ha += s == r ? PolygonArea(p, q, r) : PolygonArea(p, q, r, s);
        }
        float hy = PolygonArea(a, b, d, c);
        // Two pieces are required, and their areas must add back to 20. Overlap or a gap would
        // change the sum.
        if (ic != 2 || MathF.Abs(ha - hy) > 0.01f) return Say($"    a concave quad was drawn as {ic} polygons of {ha} against its {hy}");
        // And concave in the one primitive that carries one tile: a corner reaching across the cell's middle.
        var hz = new Rendering.UiRenderer();
        hz.Begin(1920, 1080);
        var c0 = new Vector2(0, 0);
        var c1 = new Vector2(10, 0);
        var c2 = new Vector2(10, 10);
        // The reflex corner here is c3 at (8,2). Its area is (0 + 100 - 60 + 0) / 2 = 20, and only
        // the area is checked, not the piece count.
        var c3 = new Vector2(8, 2);
        TerrainPatch.EmitCell(hz, c0, c1, c2, c3, wh);
        float hp = 0;
        for (int i = 0; i < hz.QuadsQueued; i++)
        {
            var (p, q, r, s) = hz.CornersForChecks(i);
            hp += s == r ? PolygonArea(p, q, r) : PolygonArea(p, q, r, s);
        }
        if (MathF.Abs(hp - PolygonArea(c0, c1, c2, c3)) > 0.01f)
            return Say($"    a quad concave at its fourth corner was drawn as {hp} against {PolygonArea(c0, c1, c2, c3)}");
        return true;
    }

    public static bool Dial_In_Page_And_Book()
    {
        // The printed settings, the book's settings, and what each is exempted for, each compared as a set.
        var written = typeof(HomesteadRules).GetProperties(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance)
            .Where(p => p.CanWrite && p.GetIndexParameters().Length == 0 && p.GetCustomAttribute<System.Text.Json.Serialization.JsonIgnoreAttribute>() is null)
            .Select(p => p.Name).ToList();
        var page = HomesteadDials.All.Select(d => d.Name).ToList();
        // Each such property needs a row on the page or an entry in Exempt.
        var orphaned = written.Except(page).Except(HomesteadDials.Exempt.Keys).ToList();
        if (orphaned.Count > 0) return Say($"    dials of the book with no row on the page: {string.Join(", ", orphaned)} - a dial the Gamemaker cannot reach is a dial he cannot set");
        var strays = page.Except(written).ToList();
        if (strays.Count > 0) return Say($"    rows for dials the book does not have: {string.Join(", ", strays)}");
        var doubled = page.GroupBy(n => n).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (doubled.Count > 0) return Say($"    dials with more than one row: {string.Join(", ", doubled)}");
        foreach (var (name, reason) in HomesteadDials.Exempt)
        {
            if (!written.Contains(name)) return Say($"    {name} is exempt but the book has no such dial");
            if (page.Contains(name)) return Say($"    {name} is exempt and also a row");
            // An exemption needs a reason of at least 20 characters, so it cannot be blank or a
            // token word.
            if (reason.Length < 20) return Say($"    {name} is left off the page without a reason");
        }
        // Each dial is in the group it is printed in.
        foreach (var dial in HomesteadDials.All)
            if (HomesteadDials.Groups[dial.Group].Dials.FirstOrDefault(d => d.Name == dial.Name) is not { } seeded || !ReferenceEquals(seeded, dial))
                return Say($"    {dial.Name} is not in the group it says it is in");
        var groupIds = HomesteadDials.Groups.Select(g => g.Id).ToList();
        if (groupIds.Any(string.IsNullOrEmpty) || groupIds.Distinct().Count() != groupIds.Count)
            return Say("    the groups' ids are not whole and distinct: " + string.Join(", ", groupIds));
        if (HomesteadDials.Groups.Any(g => g.Dials.Count == 0)) return Say("    a group has no dials");
        // Two rows called the same cannot be told apart: a row is found by its name.
        var repeated = HomesteadDials.All.Select(d => d.Label).Concat(HomesteadDials.Groups.Select(g => g.Name))
            .GroupBy(l => l).Where(g => g.Count() > 1).Select(g => g.Key).ToList();
        if (repeated.Count > 0) return Say("    two rows or headings are called the same: " + string.Join(", ", repeated) + " (a check, and a Gamemaker, finds a row by its name)");
        const int width = 24; // the label column
        foreach (var dial in HomesteadDials.All)
            if (dial.Label.Length > width) return Say($"    '{dial.Label}' is {dial.Label.Length} characters; the label column holds {width}");
        // Every word the page says has to be one the font draws.
        foreach (string said in HomesteadDials.All.SelectMany(d => new[] { d.Label, d.Note, d.UnitText })
                                  .Concat(HomesteadDials.Groups.SelectMany(g => new[] { g.Name, g.Blurb })).ToList())
            for (int i = 0; i < said.Length; i++)
            {
                char ch = said[i];
                // A character that differs from its invariant upper case fails, so any lower-case
                // letter fails the page text.
                if (ch != ' ' && Rendering.BitmapFont.IndexOf(ch) == 1 || ch != char.ToUpperInvariant(ch))
                    return Say($"    '{ch}' in \"{(said.Length > 50 ? said[..50] : said)}...\" is not a capital the font draws");
            }
        var prices = written.Where(n => n.Contains("Price", StringComparison.Ordinal)).ToList();
        // The price names must be exactly one name, and the comparison is order-sensitive.
        if (!prices.SequenceEqual(["DeedPriceDefault"])) return Say("    the book's prices are " + string.Join(", ", prices) + " - the lesson and plan prices are the catalogue's, in code (HR2)");
        // A property whose name mentions lessons, learning, or one of these building words fails
        // the check, matched without regard to case.
        var lessons = written.Where(n => n.Contains("Lesson", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Learn", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Cottage", StringComparison.OrdinalIgnoreCase)
            || n.Contains("Mill", StringComparison.OrdinalIgnoreCase)
            || n.Contains("House", StringComparison.OrdinalIgnoreCase)).ToList();
        if (lessons.Count != 0) return Say("    the book holds what the drafter's catalogue should: " + string.Join(", ", lessons));
        return true;
    }

    /// <summary>
    /// Each dial is checked from the defaults on its own, because at is never changed.
    /// </summary>
    public static bool Dials_Lesson_Overhead()
    {
        var at = HomesteadRules.Default;
        // Pressing a dial up moves that dial alone (the snap and the stride drag the square's side along);
        // resetting it moves it back and leaves nothing else moved.
        foreach (var dial in HomesteadDials.All)
        {
            var up = dial.Press(at, +1);
            var moved = DialsMoved(at, up);
            // Snap and SampleStride are the two dials allowed to drag SquareBlocks along when
            // pressed.
            var expected = dial.Name is "Snap" or "SampleStride" ? new[] { dial.Name, "SquareBlocks" } : new[] { dial.Name };
            if (!moved.OrderBy(n => n).SequenceEqual(expected.OrderBy(n => n)))
                return Say($"    pressing {dial.Name} up moved [{string.Join(", ", moved)}], not [{string.Join(", ", expected)}]");
            var back = dial.Reset(up);
            var solos = DialsMoved(at, back);
            // After a reset, SquareBlocks stays moved for those two. For every other dial, nothing
            // may differ from the defaults.
            var after = dial.Name is "Snap" or "SampleStride" ? new[] { "SquareBlocks" } : System.Array.Empty<string>();
            if (!solos.SequenceEqual(after))
                return Say($"    resetting {dial.Name} left [{string.Join(", ", solos)}] moved (it should leave {(after.Length == 0 ? "nothing" : "only the square's side the snap dragged along")})");
            if (!dial.IsDefault(at) || dial.IsDefault(up))
                return Say($"    IsDefault is wrong for {dial.Name}: default says {dial.IsDefault(at)}, pressed says {dial.IsDefault(up)}");
            // The key is the name with its first letter lowered.
            if (HomesteadDials.KeyOf(dial.Name) != char.ToLowerInvariant(dial.Name[0]) + dial.Name[1..])
                return Say($"    {dial.Name}'s key is {HomesteadDials.KeyOf(dial.Name)}");
        }
        return true;
    }

    /// <summary>
    /// The record's ground laid in the running world as the game lays it: planned against the
    /// plain resolver the check reads its poses with, and committed over what the world holds.
    /// </summary>
    private static HomesteadWorks.Done RealizeDeed(HomesteadRecord record, VoxelWorld world) =>
        HomesteadWorks.Commit(world, HomesteadWorks.Prepare(world.Generator, record, PlainResolver(null)));

    /// <summary>The chunk columns whose digest is not the same in both readings of the ground.</summary>
    private static HashSet<(int X, int Z)> ColumnsChanged(Dictionary<(int Cx, int Cz), ulong> before,
        Dictionary<(int Cx, int Cz), ulong> after) =>
        after.Where(p => !before.TryGetValue(p.Key, out ulong was) || was != p.Value)
            .Select(p => (p.Key.Cx, p.Key.Cz)).ToHashSet();
}
