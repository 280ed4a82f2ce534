/*
 * Self-tests for homestead walls, the wall tools and wild keep-outs, written as one part of a
 * partial static class. A voxel flood decides whether a body of a given width is shut in by the
 * walls that the wall pieces stamp. The wiring checks read source files and empty their string
 * literals and strip their comments. They then pin required fragments, forbidden calls, hook
 * declaration counts and bare numbers in the code that remains. RunWild resets WorldRings around
 * six groups of wild checks and adds up their counts, and small helpers build scenes, point lines,
 * road keep-outs and verdict summaries for those checks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// The walls of a homestead: the planner's own walls and gates are a complete ring the
/// body cannot walk round, the one validator is asked about everything the walls add to
/// the ground, the tools are complete and never touch the world, and every dial of the
/// screen is read from its book and its kit (HR37, HR38).
internal static partial class HomesteadSelfTest
{
    /// Whether a body of the given width is shut in by the walls the pieces build, judged
    /// on the stamped voxels: a column is in the way when anything but air or a door
    /// stands in the ground's band, and a free cell the flood from the border never
    /// reaches means the ring holds.
    private static bool WlBodyShutInByVoxels(IReadOnlyList<WallPiece> pieces, int body)
    {
        // Each piece becomes one feature, and with no pieces nothing can be shut in, so the answer
        // is false.
        var features = pieces.Select(p => WlFeatureOf(p, 60, null)).ToList();
        if (features.Count == 0) return false;
        // The window reaches four columns past the outermost feature bounds, which leaves the
        // flood room to run round the outside of the ring.
        var window = new RectI(features.Min(f => f.Bounds.MinX) - 4, features.Min(f => f.Bounds.MinZ) - 4,
            features.Max(f => f.Bounds.MaxX) + 4, features.Max(f => f.Bounds.MaxZ) + 4);
        // The pieces are stamped together so that the columns where walls and gates meet are
        // judged as one piece of ground.
        var stamped = WlStampAll(features, window, 52, 84);
        int width = window.MaxX - window.MinX + 1, depth = window.MaxZ - window.MinZ + 1;
        // Indexes are window-relative: solid[0, 0] is the column at (window.MinX, window.MinZ).
        var solid = new bool[width, depth];                                                   // over the ground's own band only
        for (int z = 0; z < depth; z++)
        for (int x = 0; x < width; x++)
            for (int y = 61; y <= 64; y++)
            {
                var block = WlAt(stamped, window.MinX + x, y, window.MinZ + z);
                // A door voxel counts as passable, so a hung gate leaf leaves its column open to
                // the body.
                if (block is BlockType.Air or BlockType.Door) continue;                       // a gap and the leaf are not in the way
                solid[x, z] = true;
                // One blocking voxel anywhere in the band is enough, so the scan of that column
                // stops there.
                break;
            }
        bool Free(int px, int pz)
        {
            // The body's footprint is body by body columns, with (px, pz) as its low corner; body
            // 2 at (3, 5) tests (3, 5), (4, 5), (3, 6) and (4, 6). Columns off the window count as
            // free.
            for (int ay = 0; ay < body; ay++) for (int az = 0; az < body; az++)
            {
                int cx = px + az, cz = pz + ay;
                if (cx >= 0 && cz >= 0 && cx < width && cz < depth && solid[cx, cz]) return false;
            }
            return true;
        }
        // The grid starts body cells before the window, so a footprint with its corner at -body
        // lies wholly outside it. The grid ends at width - 1 and depth - 1 because a footprint
        // there already reaches past the window's far edge.
        int minX = -body, minZ = -body, maxX = width - 1, maxZ = depth - 1;
        var seen = new bool[maxX - minX + 1, maxZ - minZ + 1];
        var queue = new Queue<(int X, int Z)>();
        // Every border cell seeds the flood without a Free test: the outer edge is taken as
        // outside the walls.
        for (int z = minZ; z <= maxZ; z++) for (int x = minX; x <= maxX; x++)
            if (x == minX || x == maxX || z == minZ || z == maxZ) { seen[x - minX, z - minZ] = true; queue.Enqueue((x, z)); }
        while (queue.Count > 0)
        {
            var cell = queue.Dequeue();
            // Steps are four-way only, so a body cannot slip diagonally between two wall columns
            // that touch at a corner.
            foreach (var dir in new[] { (X: 1, Z: 0), (X: -1, Z: 0), (X: 0, Z: 1), (X: 0, Z: -1) })
            {
                int nx = cell.X + dir.X, nz = cell.Z + dir.Z;
                // A cell is marked seen when it is queued, so no cell is queued twice and the
                // flood ends.
                if (nx < minX || nz < minZ || nx > maxX || nz > maxZ || seen[nx - minX, nz - minZ]) continue;  // the closed flood never crosses a seen cell
                // A footprint that overlaps any solid column is never entered, and the flood never
                // leaves through it.
                if (!Free(nx, nz)) continue;
                seen[nx - minX, nz - minZ] = true; queue.Enqueue((nx, nz));
            }
        }
        // Any free footprint the flood missed lies in a closed pocket. For body 1 inside a solid 3
        // by 3 ring, the middle cell is free and unreached, so the answer is true. A one-column
        // gap lets body 1 out but can still hold body 2.
        for (int z = minZ; z <= maxZ; z++) for (int x = minX; x <= maxX; x++)
            if (!seen[x - minX, z - minZ] && Free(x, z)) return true;                         // a free cell the flood never reached
        return false;
    }


    // ---------- the source, read by itself - the contract's strings, not the build's work (HR37) ----------

    private static string WlCode(string source) =>
        Regex.Replace(Regex.Replace(Regex.Replace(source,
            @"@?""(?:[^""\\\r\n]|\\.)*""", "\"\""),                                            // every string is an empty string: a self-test's wording is not a build's
            @"/\*.*?\*/", "", RegexOptions.Singleline),                                        // blocks, then lines
            @"//[^\n]*", "");

    /// <summary>
    /// Three wiring checks are added together, each one named by its title text and judged by its
    /// delegate.
    /// </summary>
    private static int WallsWiring() => 0 +
    WallsCheck("THE PLANNER'S AND THE VALIDATOR'S HOOKS ARE FILLED THE WAY HR28 AND HR37 SAY (section 4): " +
        "PlanWalls has a body of its own in HomesteadPlanner.Walls.cs - one feature to each wall from WallLine.Pieces " +
        "(the middle each has), on NATURAL ground (the generator's NaturalHeight), with the generator as the water " +
        "sampler (a river is skipped), the gate leaf hung (gatesOpen false), the masonry of the biome, and EVERY " +
        "feature said to the value diff (FeatureSwap.Identify) as painted solid ground of its own kind; ValidateWalls " +
        "has a body in HomesteadPlacement.Walls.cs that asks CheckWalls and then CheckTrees (the cleared ground); the " +
        "tools ask the one validator at the click and at the ghost", () =>
    {
        // WlCode empties string literals before it strips block and line comments, so a "//"
        // inside a string cannot cut off real code. Pins therefore match code only, never a
        // message's wording or a comment.
        string planner = WlCode(Read("World", "Homesteads", "HomesteadPlanner.Walls.cs"));
        string server = WlCode(Read("World", "Homesteads", "HomesteadPlacement.Walls.cs"));
        string tools = WlCode(Read("Core", "HomesteadScreen.Tools.Wall.cs"));
        // The hook must have a brace body with this exact parameter list inside the planner's own
        // walls file.
        if (!Regex.IsMatch(planner, @"static\s+partial\s+void\s+PlanWalls\s*\(HomesteadPlanContext context, List<WorldFeature> into\)\s*\{"))
            return Say("    PlanWalls has no body in its own file");
        // A missing fragment ends the check with false, and each fragment is paired with the
        // message that explains its absence.
        if (!Pins(planner,
                ("WallLine.Pieces(", "the planner does not take its walls from WallLine.Pieces (a middle of its own to each)"),
                ("new VillageWallFeature(piece.CentreX, piece.CentreZ, context.Generator.NaturalHeight,", "a wall is not built from its own middle on natural ground"),
                ("water: context.Generator", "the generator is not the wall's water sampler - a river would not be skipped"),
                ("gatesOpen: false", "a gate's leaf is not hung"),
                ("ruined: false", "a homestead's wall is a ruin"),
                ("BuildStyle.ForBiome(context.Generator.NaturalBiome(", "the masonry does not follow the biome"),
                ("FeatureSwap.Identify(feature, SwapIdentity.Painted(", "a wall is not said to the value diff as painted ground"),
                ("solid: true", "a wall is not solid for the diff"),
                ("WallLine.Stone(feature,", "the stone's columns are not the feature's own"))) return false;
        // These are plain substring tests, so a longer name that contains one of them fails the
        // check as well.
        if (planner.Contains("GetHeight", StringComparison.Ordinal) || planner.Contains("Collect(", StringComparison.Ordinal)
            || planner.Contains("Warm(", StringComparison.Ordinal))
            return Say("    the wall's hook asks the world for ground (GetHeight, Collect or Warm): a load plans cold country");

        // The ?? in the required body means CheckTrees is asked only when CheckWalls returns no
        // failure.
        if (!Regex.IsMatch(server, @"static\s+partial\s+void\s+ValidateWalls\s*\(PlacementIndex index, HomesteadPlan plan, ref PlacementFailure\? failure\)" +
                @"\s*=>\s*failure = CheckWalls\(index, plan\)\s*\?\?\s*CheckTrees\(index, plan\);"))
            return Say("    ValidateWalls does not ask CheckWalls and then CheckTrees (the server's door counts cleared trees as judged because this hook has a body)");

        // Pins on the tool file decide the result of this check.
        return Pins(tools,
            ("HomesteadPlacement.CheckWallCells(", "the wall's ghost and click do not ask the one validator"),
            ("HomesteadPlacement.CheckGate(", "the gate's ghost and click do not ask the one validator"),
            ("WallLine.Pieces(_editRecord, _work,", "the picture of the wall is not drawn from the walls the planner builds"),
            ("PoiPieces.AddCastleWall(Pieces, piece.Cells, piece.Gates, false, piece.CentreX, piece.CentreZ,", "the wall is not drawn with the POI bench's own castle wall, from each wall's own middle"),
            ("WallLine.Cells(", "the line between clicks is not the copied raster"));
    }) +
    WallsCheck("THE TOOLS NEVER REACH THE WORLD AND NEVER SPEND (HR36, HR38): the wall, gate and clear-trees tools " +
        "edit the working copy through Snapshot and Changed and nothing else - no SetLayer, no Regenerate, no " +
        "Arrange, no stone taken (the office settles once, on DONE); the three tools say they are available; each " +
        "of the fifteen hooks has exactly one body in the whole tree; the raster is a copy and the POI bench's " +
        "DrawWall is not called", () =>
    {
        string wallTool = WlCode(Read("Core", "HomesteadScreen.Tools.Wall.cs"));
        string trees = WlCode(Read("Core", "HomesteadScreen.Tools.Trees.cs"));
        // The wall tool and the clear-trees tool go through the same forbidden-call scan.
        foreach (var (label, source) in new[] { ("the wall tool", wallTool), ("the clear-trees tool", trees) })
        {
            // The first forbidden call found ends the check, and the message names it.
            foreach (string call in new[] { "SetLayer(", "Regenerate(", ".Arrange(", "TrySpendMaterial(",
                "GiveMaterial(", "ConsumeOne(", "HomesteadWorks.", "SetClearSquares(" }) // the plan's yields and the town's books (HR29), the one validator (HR37)
                if (source.Contains(call, StringComparison.Ordinal))
                    return Say($"    {label} calls {call}: only DONE settles, through the office");
            if (source.Contains("DrawWall(", StringComparison.Ordinal) || source.Contains("MarkWallGate(", StringComparison.Ordinal))
                return Say($"    {label} calls the POI bench's wall methods - the raster is copied into WallLine, PoiBlueprints.cs untouched");
        }
        // Both tools must contain Snapshot(); and Changed();. The brush is pinned only once the
        // wall tool passes.
        if (!Pins(wallTool, ("Snapshot();", "the wall tool takes no snapshot before it changes the plan"),
                ("Changed();", "the wall tool does not count the plan as changed")) ||
            !Pins(trees, ("Snapshot();", "the brush takes no snapshot"), ("Changed();", "the brush does not count the plan as changed"))) return false;

        // Every HomesteadScreen*.cs file in Core is read, with line endings normalised and strings
        // and comments stripped, so a hook can be counted wherever it sits.
        var text = Directory.EnumerateFiles(Path.Combine(SourceRoot(), "Core"), "HomesteadScreen*.cs")
            .Select(f => WlCode(File.ReadAllText(f).Replace("\r\n", "\n"))).ToList();
        // Three stems times five tails gives the fifteen hook signatures.
        foreach (string stem in new[] { "Wall", "WallGate", "ClearTrees" })
        foreach (string tail in new[] { "Available(ref bool available)", "Draw()", "Panel(EditPanel panel)",
            "Pointer(in EditPointer pointer, ref bool handled)", "Ghost()" })
        {
            // Escaping is needed because the tails hold parentheses and other regex
            // metacharacters.
            string signature = Regex.Escape("partial void " + stem + tail);
            int decls = text.Sum(t => Regex.Matches(t, signature + @"\s*;").Count);
            // A declaration is the signature followed by ';', and a body is the signature followed
            // by '{' or '=>'. Each must appear exactly once across the files.
            int bodies = text.Sum(t => Regex.Matches(t, signature + @"\s*(\{|=>)").Count);
            // The message names the hook by its text before '(', for example WallGatePointer.
            if (decls != 1 || bodies != 1) return Say($"    {stem}{tail.Split('(')[0]} is declared {decls} times and has {bodies} bodies (want 1 and 1)");
        }
        var all = string.Join('\n', text);
        // && binds tighter than ||, so Say runs only when one of the three available = true bodies
        // is missing.
        return Regex.IsMatch(all, @"partial void WallAvailable\(ref bool available\)\s*=>\s*available = true;")
            && Regex.IsMatch(all, @"partial void WallGateAvailable\(ref bool available\)\s*=>\s*available = true;")
            && Regex.IsMatch(all, @"partial void ClearTreesAvailable\(ref bool available\)\s*=>\s*available = true;")
            || Say("    a tool does not say it is available");
    }) +
    WallsCheck("THE DIALS THIS PACKAGE OWNS ARE READ FROM THE BOOK, AND NO LENGTH IS A LITERAL (section 3.2, HR13): " +
        "MaxWallCells, MaxWallGates, ObstructPad, ObstacleClear and the stone rate (WallStonePerCell) each have a " +
        "reader in non-test code beside the book and its dials page; the wall's files hold no bare 100, 75, 400, " +
        "1000 or 2000, no square's side and no road's margin - every distance is the kit's own number or the book's", () =>
    {
        // Files under obj and any path containing SelfTest are left out, so the tests' own text
        // never satisfies or fails these checks. Keys are root-relative with '/' separators so
        // that the fixed paths below match on any platform.
        var files = Directory.EnumerateFiles(SourceRoot(), "*.cs", SearchOption.AllDirectories)
            .Where(f => !f.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}", StringComparison.Ordinal)
                && !f.Contains("SelfTest", StringComparison.Ordinal))
            .ToDictionary(f => Path.GetRelativePath(SourceRoot(), f).Replace('\\', '/'), f => WlCode(File.ReadAllText(f).Replace("\r\n", "\n")));
        // A dial counts as read only when it appears as a whole word, after stripping, in a file
        // whose path ends with the named reader.
        foreach (var (dial, readerIn) in new[] { ("MaxWallCells", "HomesteadPlacement.Walls.cs"), ("MaxWallGates", "HomesteadPlacement.Walls.cs"),
            ("ObstructPad", "HomesteadPlacement.Walls.cs"), ("ObstacleClear", "HomesteadPlacement.Walls.cs"), ("WallStonePerCell", "HomesteadScreen.Tools.Wall.cs") })
            if (files.Where(f => f.Key.EndsWith(readerIn, StringComparison.Ordinal) && Regex.IsMatch(f.Value, $@"\b{dial}\b")).ToList().Count == 0)
                return Say($"    the dial {dial} has no reader in {readerIn}: a dial on the Gamemaker's page that does nothing is a lie");

        // The files are looked up by exact relative key in the dictionary built above.
        foreach (string file in new[] { "World/Homesteads/WallLine.cs", "World/Homesteads/HomesteadPlacement.Walls.cs",
            "World/Homesteads/HomesteadPlanner.Walls.cs", "Core/HomesteadScreen.Tools.Wall.cs", "Core/HomesteadScreen.Tools.Trees.cs" })
        {
            // The lookarounds reject a digit, letter, underscore or dot on either side, so 10000,
            // 1.00 and x100 do not match, while a lone 1000 does.
            var bare = Regex.Matches(files[file], @"(?<![\w.])(100|75|400|1000|2000)(?![\w.])");
            // Only the first bare number found is reported.
            if (bare.Count > 0) return Say($"    {file} holds a bare {bare[0].Value} - every distance goes through the book or is the kit's own");
        }
        return true;
    });

    /// <summary>
    /// The world check is a single entry whose work is done by CheckRemadeGround.
    /// </summary>
    private static int WallsWorld() => 0 +
    WallsCheck("A WALL AND A BRUSH OF CLEARED TREES ARE LAID ON THE REAL GROUND AND CHANGE NOTHING ELSE (HR28, HR30, " +
        "HR55, HR56): on the fixture world's forest a ring of castle wall with a gate and a brush of cleared trees " +
        "are made, then changed (the ring grows a tail and a second gate, the brush moves) - the ground made again " +
        "is block for block the ground of a world laid the finished homestead before a chunk of it; against a world " +
        "with no homestead at all the stone stands on the wall's columns and the trees are gone from the brush and " +
        "only from it - trunks rooted outside the brush and the stone stand as they did, and no voxel past ten " +
        "columns of either is different (the wall levels no land); the change remakes exactly the chunk columns its diff names",
        CheckRemadeGround);

    internal static int RunWild()
    {
        // Resetting WorldRings before and after keeps ring state from leaking into these checks or
        // out of them into later suites.
        WorldRings.Reset();
        // The passed counts of the six groups are added together.
        int passed = 0 + WildShapes() + WildMetric() + WildLand() + WildLedger() + WildInstance() + WildWorld();
        WorldRings.Reset();
        return passed;
    }

    /// <summary>The keep-out shapes themselves: each shape's gap and nearest contact against the
    /// brute-force metric, and the degenerate shapes.</summary>
    private static int WildShapes() => 0
        + Check("EACH KEEP-OUT SHAPE MEASURES AS THE BRUTE FORCE DOES: a disc, a stroke, a polygon and a rectangle, " +
                "against random squares, give the gap and the nearest contact the brute-force metric gives", CheckKeepOuts)
        + Check("THE DEGENERATE SHAPES ARE WHAT THEY SAY: an empty stroke or polygon is infinitely far, a one-point " +
                "stroke is a disc round that point, a two-point polygon is the segment, and a rectangle flush against " +
                "the square touches it without intruding while one a voxel nearer intrudes", CheckKeepOutDegenerates);

    /// <summary>The real wild places on the land: how far each shapes the ground, and the claim
    /// squares that keep off it.</summary>
    private static int WildLand() =>
        Check("EVERY REAL WILD PLACE IS KEPT OFF AS FAR AS IT SHAPES THE GROUND: a claim square whose near corner " +
              "touches the farthest ground the place shapes withholds it, one whose corner lies past its reach and " +
              "the slack does not", WildPlacesWarier);

    /// <summary>
    /// A scene is built from keep-out shapes alone, over a default window of -8000 to 8000 on both
    /// axes and with WildBook rules unless other rules are given.
    /// </summary>
    private static WildScene Pure(IEnumerable<IWildKeepOut> shapes, HomesteadRules? rules = null, RectI? window = null,
        Func<int, int, WildScene.LandSample>? land = null, RingsSnapshot? rings = null) =>
        WildScene.FromShapes(window ?? new RectI(-8000, -8000, 8000, 8000), [.. shapes], rules ?? WildBook, land, null, null, rings);

    /// <summary>
    /// A line of points at fixed x, one every step; the defaults give (7000 + 7000) / 40 + 1 = 351
    /// points, and from above to gives none.
    /// </summary>
    private static Vector2[] Vertical(double x, int from = -7000, int to = 7000, int step = 40)
    {
        var points = new List<Vector2>();
        for (int z = from; z <= to; z += step) points.Add(new Vector2((float)x, z));
        return points.ToArray();
    }

    /// <summary>
    /// Points on the line x = z; the defaults give (6000 + 6000) / 40 + 1 = 301 points.
    /// </summary>
    private static Vector2[] Diagonal(int from = -6000, int to = 6000, int step = 40)
    {
        var points = new List<Vector2>();
        for (int d = from; d <= to; d += step) points.Add(new Vector2(d, d));
        return points.ToArray();
    }

    /// <summary>
    /// A road is modelled as a stroke of the rules' half width, kept off by the rules' road margin,
    /// with the label "A ROAD".
    /// </summary>
    private static WildKeepOut RoadOf(IReadOnlyList<Vector2> points, HomesteadRules? rules = null)
    {
        rules ??= WildBook;
        return new WildKeepOut(KeepOutShape.Stroke(points, rules.RoadHalfWidth), rules.RoadMarginVoxels, OffenderKind.Road, "A ROAD");
    }

    /// <summary>
    /// Returns the first offender of the given kind, or default when the verdict has none of that
    /// kind.
    /// </summary>
    private static Offender OffenderOf(WildVerdict verdict, OffenderKind kind) =>
        verdict.Offenders.FirstOrDefault(o => o.Kind == kind);

    /// <summary>
    /// The summary names at most four offenders, joined by " | ", so that a failure message stays
    /// short.
    /// </summary>
    private static string Describe(WildVerdict verdict) =>
        verdict.Ok ? "OK" : string.Join(" | ", verdict.Offenders.Take(4).Select(o => o.Words));
}
