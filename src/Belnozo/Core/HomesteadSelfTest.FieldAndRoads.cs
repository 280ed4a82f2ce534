using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core
{
    internal static partial class HomesteadSelfTest
    {
        // HR53: the checks of a homestead's field - the planner lays it as runs, the value diff reads it, and the generator tills it.
        private static int PlotsWorld()
        {
            int failures = 0;
            failures += PlotsCheck("THE PLANNER LAYS ONE FIELD OF RUNS (HR28, HR53): a record's fields come out of the planner as ONE FarmPlotFeature made of runs, after its squares and before its props, carrying the homestead's id and a kind the value diff can read; it holds exactly the tilled columns - a hundred and sixty random probes agree with the runs - and only those on the owner's squares (a run that leaves the land is cut at its edge); a record with no field plans none, and the same record planned twice is no change", delegate
            {
                TerrainGenerator world = EngineWorld();
                int ox = 4000, oz = -2000;
                var runs = new List<CellRun>();
                runs.AddRange(PlotsBox(10, 20, 40, 30));       // a box of forty by thirty
                runs.Add(new CellRun(100, 190, 30));           // a run that leaves the land: cut at its edge
                runs.Add(new CellRun(300, 5, 10));             // a run off the land: dropped
                var record = PlotsRecAt(ox, oz, [.. runs], new[] { new Lattice(0, 0) });
                List<WorldFeature> laid = HomesteadPlanner.Plan(record, world, ShippedPlans.Instance);
                List<FarmPlotFeature> fields = laid.OfType<FarmPlotFeature>().ToList();
                if (fields.Count != 1) return Say($"    {fields.Count} farm plot features were laid, one wanted");
                FarmPlotFeature field = fields[0];
                // The field comes after the squares and before the props.
                int index = laid.IndexOf(field);
                // With no building, road or wall on the record the planner lays only squares, then the field, then props,
                // so the field's index must equal the square count and the last feature must be a
                // prop.
                if (!laid.Take(index).All(f => f is HomesteadSquareFeature) || index != record.Squares.Count
                    || !((object)laid[laid.Count - 1] is VillagePropFeature))
                    return Say($"    the field stands at {index} among {laid.Count} features, after the squares and before the props");
                if (field.Homestead != record.Id || !FeatureSwap.Knows(field))
                    return Say("    the field does not carry the homestead's id, or the value diff cannot read it");
                // CellsListedForChecks must stay false here: a field built from runs has not
                // listed its cells, and reading Cells would flip the flag.
                if (field.Runs == null || field.CellsListedForChecks)
                    return Say("    the field was not made of runs, or its cells were listed to make it");
                var want = new HashSet<(int X, int Z)>();          // the expected cells, from the runs, cut to the square
                foreach (CellRun r in record.Plan.Plots)
                    for (int i = 0; i < r.Len; i++)
                    {
                        int column = r.X0 + i;
                        // The expected set applies the same cut the planner must: a column counts
                        // only when both its x and its row fall inside the square of
                        // WildBook.Span, so the run at column 300 adds nothing and the run
                        // at column 190 keeps only the columns below the size.
                        if (column >= 0 && column < WildBook.Span && r.Z >= 0 && r.Z < WildBook.Span) { want.Add((ox + r.X0 + i, oz + r.Z)); }
                    }
                var random = new Random(53);
                for (int i = 0; i < 160; i++)                      // the footprint and its surroundings, with hits more likely
                {
                    int x = ox + random.Next(-10, 230), z = oz + random.Next(-10, 320);
                    // One probe in three lands in the box's window (x 8..51, z 18..51) so hits are
                    // common; the rest spread over the footprint and a ten-column margin round it,
                    // which covers the cut run and the dropped one.
                    if (random.Next(3) == 0) { x = ox + 8 + random.Next(44); z = oz + 18 + random.Next(34); }
                    if (field.Contains(x, z) != want.Contains((x, z)))
                        return Say($"    the field says ({x}, {z}) is {(field.Contains(x, z) ? "tilled" : "bare")}; the runs say the opposite");
                }
                // Runs cut to the square: the box spans x 10..49 and z 20..49, and the run at z
                // 100 starting at column 190 is cut to columns 190..199, so the bounds reach x 199
                // and z 100; column 200 on that row lies past the edge and must read bare.
                if (field.Bounds != new RectI(ox + 10, oz + 20, ox + 199, oz + 100) || field.Contains(ox + 200, oz + 100) || !field.Contains(ox + 199, oz + 100))
                    return Say($"    the field's bounds are {field.Bounds}, not the runs' cut to the square");
                // A record whose footprint has no field plans none, and the plan is value-equal, so the diff is no change.
                IReadOnlyList<WorldFeature> bare = HomesteadPlanner.Plan(PlotsRecAt(ox, oz, Array.Empty<CellRun>(), new[] { new Lattice(0, 0) }), world, ShippedPlans.Instance);
                if (bare.OfType<FarmPlotFeature>().Any()) return Say("    a record with no field laid one");
                FeatureSwap? same = FeatureSwap.Diff(laid, HomesteadPlanner.Plan(record, world, ShippedPlans.Instance));
                // Diff may return null for equal plans; either null or a swap without changes
                // passes.
                if (same != null && same.Changes) return Say("    the same record planned twice is a change");
                // Runs wholly off the land are dropped, so the record plans no field.
                return !HomesteadPlanner.Plan(PlotsRecAt(ox, oz,
                    [new CellRun(250, 0, 20), new CellRun(10, 300, 20)], new[] { new Lattice(0, 0) }), world, ShippedPlans.Instance)
                    .OfType<FarmPlotFeature>().Any() || Say("    a field wholly off the land was laid");
            });
            failures += PlotsCheck("THE VALUE DIFF IS TOLD WHAT A FIELD IS (HR30): a field moved sideways remakes the two strips that came and went and one column round each (plot reach 1) - two rectangles, nothing solid goes or comes - a field taken away remakes its own rectangle and a column round it, the same field again is no change, and the diff never LISTS a field's columns to compare it (the planner said what it is)", delegate
            {
                TerrainGenerator world = EngineWorld();
                List<WorldFeature> Laid(CellRun[] runs) =>
                    HomesteadPlanner.Plan(PlotsRecAt(4000, -2000, runs, new[] { new Lattice(0, 0) }), world, ShippedPlans.Instance);
                static RectI Strip(int fromX, int toX) =>
                    new RectI(4000 + fromX - 1, -1981, 4000 + toX + 1, -1950);
                List<WorldFeature> atOrigin = Laid(PlotsBox(20, 20, 40, 30).ToArray());          // x 20..59
                List<WorldFeature> sideways = Laid(PlotsBox(35, 20, 40, 30).ToArray());           // x 35..74, same rows, 15 columns east
                FarmPlotFeature oldField = atOrigin.OfType<FarmPlotFeature>().Single();
                // MOVED: the two strips the field left and came to, one column round each - rectangles, nothing solid goes or comes.
                FeatureSwap moved = FeatureSwap.Diff(atOrigin, sideways);
                // The field moves from x 20..59 to x 35..74, so columns 20..34 are left and 60..74
                // are newly covered; each strip gets one column of reach on both sides.
                RectI[] expectedStrips = { Strip(20, 34), Strip(60, 74) };
                if (!moved.Changes || moved.Gone.Count != 0 || moved.Came.Count != 0)
                    return Say($"    a moved field: changes {moved.Changes}, {moved.Gone.Count} footprints gone, {moved.Came.Count} come (a field is flat ground: nothing solid)");
                if (!moved.Areas.OrderBy(r => r.MinX).SequenceEqual(expectedStrips))
                    return Say("    a moved field remakes " + string.Join(" ", moved.Areas) + ", want " + string.Join(" ", expectedStrips));
                // TAKEN AWAY: its own rectangle and a column round it - the same field twice is no change.
                FeatureSwap taken = FeatureSwap.Diff(atOrigin, Laid(Array.Empty<CellRun>()));
                // Removing the whole field remakes x 20..59 widened by one: 4019..4060 in world
                // columns.
                if (!taken.Areas.SequenceEqual(new[] { new RectI(4019, -1981, 4060, -1950) }))
                    return Say("    a field taken away remakes " + string.Join(" ", taken.Areas) + ", want its rectangle and a column round it");
                // Laying and lifting must be symmetric, so the reverse diff must remake the same
                // areas.
                if (!FeatureSwap.Diff(Laid(Array.Empty<CellRun>()), atOrigin).Areas.SequenceEqual(taken.Areas))
                    return Say("    a field laid and a field taken away do not remake the same ground");
                FeatureSwap? same = FeatureSwap.Diff(atOrigin, Laid(PlotsBox(20, 20, 40, 30).ToArray()));
                if (same != null && same.Changes) return Say("    the same field laid again is a change");
                // The diff has no list of a field's cells to compare: what the planner said the field is (HR30).
                return !oldField.CellsListedForChecks && !sideways.OfType<FarmPlotFeature>().Single().CellsListedForChecks
                    || Say("    the diff listed a field's columns to compare it - the planner did not say what the field is");
            });
            failures += PlotsCheck("A FIELD OF RUNS IS THE FIELD OF A LIST OF CELLS (the old constructor stays as it was): for the same columns - rectangles, single cells, a row gap, a ragged edge - the two constructors answer Contains alike for every column of a window round them, have the same bounds and the same cells (a field of runs lists its cells only when asked), and shape a column alike; the old one still stands on its own set", delegate
            {
                var cells = new List<(int X, int Z)>();
                for (int i = 0; i < 7; i++) for (int j = 0; j < 11; j++) cells.Add((-40 + j, 30 + i));   // a rectangle
                for (int i = 0; i < 5; i++) for (int j = 0; j < 4 + i; j++) cells.Add((300 + j, -9 + i));   // a ragged edge to the east
                cells.Add((2, 2)); cells.Add((2, 4)); cells.Add((-7, 61));    // single cells
                var asCells = new FarmPlotFeature(cells, null);
                var asRuns = new FarmPlotFeature(RunSet.FromCells(cells));
                if (asCells.Bounds != asRuns.Bounds) return Say($"    the bounds differ: {asCells.Bounds} and {asRuns.Bounds}");
                if (asRuns.Runs == null || asCells.Runs != null) return Say("    a field made of runs forgot it, or a list of cells claims runs");
                if (asRuns.CellsListedForChecks) return Say("    a field of runs listed its cells to be made");
                for (int z = -20; z < 80; z++) for (int x = -60; x < 320; x++)
                    if (asCells.Contains(x, z) != asRuns.Contains(x, z)) return Say($"    the constructors disagree at ({x}, {z})");
                // The cells, when asked, are the ones the list named.
                if (!asCells.Cells.ToHashSet().SetEquals(asRuns.Cells) || !asRuns.CellsListedForChecks)
                    return Say("    the cells of a field of runs, when asked, are not the cells it was made of");
                // The OLD constructor stands on its own: a hand-made field tills what it is asked.
                var oldKind = new FarmPlotFeature(new[] { (5, 5), (6, 5) }, null);
                var probe = new ColumnShape { Height = 12, Surface = BlockType.GrassPlains, Filler = BlockType.Stone };
                oldKind.ShapeColumn(5, 5, ref probe);
                // Tilling leaves the height alone; only the surface, filler, claim and tree ban
                // change.
                if (probe.Surface != BlockType.Dirt || probe.Filler != BlockType.Dirt || !probe.Claimed || !probe.TreesBanned || probe.Height != 12)
                    return Say("    the old constructor's field no longer tills a column as it did");
                var empty = new FarmPlotFeature((IReadOnlyList<(int X, int Z)>)Array.Empty<(int, int)>(), null);
                var emptyRuns = new FarmPlotFeature(RunSet.Empty);
                // An empty field has the inverted bounds (0, 0, -1, -1), so it holds no column,
                // not even the origin.
                return empty.Bounds == new RectI(0, 0, -1, -1) && emptyRuns.Bounds == empty.Bounds && !empty.Contains(0, 0) && !emptyRuns.Contains(0, 0)
                    || Say("    an empty field has bounds or a column");
            });
            failures += PlotsCheck("WATER STAYS WATER, ON THE GROUND THE GENERATOR MAKES (K1 deviation 20): the generator starts every column's water at the sea's level, so a field tills a column that is dry however high that level reads (the ground above it) and leaves a column the water covers, a river, a lake, a chasm or one another feature claimed; a column at the water's very line is dry", delegate
            {
                int sea = 92;
                var field = new FarmPlotFeature(RunSet.FromCells(new[] { (0, 0) }));
                foreach ((string what, ColumnShape shape, bool tilled) in new[]
                {
                    ("dry land with the sea's level to start with (the real generator's column)", new ColumnShape
                        { Height = sea + 30, WaterLevel = sea, Surface = BlockType.GrassPlains, Filler = BlockType.Dirt }, true),
                    ("a hand-made column whose level is nought (the Farming section's)", new ColumnShape
                        { Height = 12, WaterLevel = 0, Surface = BlockType.GrassPlains, Filler = BlockType.Stone }, true),
                    ("ground at the water's very line", new ColumnShape        // dry enough to stand on at the water's line
                        { Height = sea, WaterLevel = sea, Surface = BlockType.Sand, Filler = BlockType.Sand }, true),
                    ("the sea's floor", new ColumnShape
                        { Height = sea - 9, WaterLevel = sea, Surface = BlockType.Sand, Filler = BlockType.Sand }, false),
                    ("ground a flood stands over", new ColumnShape
                        { Height = sea + 2, WaterLevel = sea + 6, Surface = BlockType.GrassPlains, Filler = BlockType.Dirt }, false),
                    ("a river", new ColumnShape
                        { Height = sea + 30, WaterLevel = sea, River = true, Surface = BlockType.Gravel, Filler = BlockType.Gravel }, false),
                    ("a lake (the field asks the flag itself, though a real lake column carries the river's too)", new ColumnShape
                        { Height = sea + 30, WaterLevel = sea, Lake = true, Surface = BlockType.Sand, Filler = BlockType.Sand }, false),
                    ("a chasm", new ColumnShape
                        { Height = sea + 30, WaterLevel = sea, Chasm = true, Surface = BlockType.Snow, Filler = BlockType.Stone }, false),
                    ("ground another feature claimed", new ColumnShape
                        { Height = sea + 30, WaterLevel = sea, Claimed = true, Surface = BlockType.Cobble, Filler = BlockType.Stone }, false)
                })
                {
                    // A copy is shaped so the original stays available to compare height and
                    // surface against.
                    ColumnShape asked = shape;
                    bool laid = field.ShapeColumn(0, 0, ref asked);
                    if (laid != tilled) return Say($"    {what}: the field {(laid ? "tilled" : "left")} it, want {(tilled ? "tilled" : "left")} (surface {asked.Surface})");
                    if (tilled && (asked.Surface != BlockType.Dirt || asked.Filler != BlockType.Dirt || !asked.Claimed || !asked.TreesBanned || asked.Height != shape.Height))
                        return Say($"    {what}: tilled, but not to claimed dirt that bans trees at the same height");
                    // A column the field leaves must come back with its surface and height
                    // unchanged.
                    if (!tilled && (asked.Surface != shape.Surface || asked.Height != shape.Height)) return Say($"    {what}: left, but changed");
                }
                return true;
            });
            failures += PlotsCheck("A FIELD TILLS THE WILD'S OWN GROUND (HR53, K1 deviation 20): laid in a world of the fixture seed, a field's columns come out of the generator as dirt - claimed, trees banned, the ground not moved - and the columns just outside it are exactly what they were; and the farm keeper beside that planner finds the field and takes a seed in it, and not one beside it", delegate
            {
                // A fresh world is used because SetLayer below changes its feature list; the
                // squares are found in a separate EngineWorld so this check does not disturb it.
                TerrainGenerator baked = FreshEngineWorld();
                Func<int, int, bool> standable = HomesteadPlacement.StandableOn(baked);
                SquareKey square = DrySquares(EngineWorld())[0];
                // A six-by-six block of ground it can stand on, with a ring round it, its surface not already dirt.
                (int X, int Z)? spot = null;
                const int Side = 6;
                // The search keeps 24 columns from every edge of the square and steps by 6, so the
                // six-by-six block and its one-column ring stay inside the square.
                for (int offZ = 24; offZ < WildBook.Span - 24 && spot == null; offZ += 6)
                    for (int offX = 24; offX < WildBook.Span - 24 && spot == null; offX += 6)
                    {
                        bool all = true;
                        // The loops run from -1 to Side so the ring round the block must be
                        // standable too; that ring is then compared before and after.
                        for (int dz = -1; dz <= Side && all; dz++)
                            for (int dx = -1; dx <= Side && all; dx++)
                                all = standable(square.MinX + offX + dx, square.MinZ + offZ + dz);
                        // A block already dirt is skipped, since tilling it could not be told from
                        // leaving it.
                        if (all && PlotsShape(baked, square.MinX + offX, square.MinZ + offZ).Surface != BlockType.Dirt)
                            spot = (square.MinX + offX, square.MinZ + offZ);
                    }
                if (spot is not { } at) return Say("    FLOOR: no six by six block of standable ground in the fixture square");
                var before = new Dictionary<(int X, int Z), ColumnShape>();
                for (int dz = -1; dz <= Side; dz++) for (int dx = -1; dx <= Side; dx++)
                    before[(at.X + dx, at.Z + dz)] = PlotsShape(baked, at.X + dx, at.Z + dz);
                var home = PlotsRecAt(square.MinX, square.MinZ, PlotsBox(at.X - square.MinX, at.Z - square.MinZ, Side, Side), new[] { new Lattice(0, 0) });
                baked.Features.SetLayer(home.LayerKey, HomesteadPlanner.Plan(home, baked, ShippedPlans.Instance));
                for (int dz = -1; dz <= Side; dz++) for (int dx = -1; dx <= Side; dx++)
                {
                    ColumnShape now = PlotsShape(baked, at.X + dx, at.Z + dz), was = before[(at.X + dx, at.Z + dz)];
                    if (dx >= 0 && dx < Side && dz >= 0 && dz < Side)
                    {
                        if (now.Surface != BlockType.Dirt || now.Filler != BlockType.Dirt || !now.Claimed || !now.TreesBanned || now.Height != was.Height)
                            return Say($"    the field's column ({at.X + dx}, {at.Z + dz}) came out {now.Surface}/{now.Filler}, claimed {now.Claimed}, trees banned {now.TreesBanned}, height {now.Height} (was {was.Height}) - not tilled dirt on the same ground");
                    }
                    else if (now.Surface != was.Surface || now.Filler != was.Filler || now.Claimed != was.Claimed || now.Height != was.Height || now.TreesBanned != was.TreesBanned)
                        return Say($"    the column ({at.X + dx}, {at.Z + dz}) beside the field changed");
                }
                // The farm keeper beside the planner (HR53): handed the world's feature list, it finds the field the planner laid
                // and takes a seed from a hand standing in it - and not from one just outside it.
                var items = new ItemDatabase(Paths.Items);
                items.Load();
                ItemDefinition pack = items.Find("seed_corn").Clone(); pack.Count = 3;
                var keeper = new FarmKeeper(new PlotsDirtFloor(90), baked.Features, items);
                // The hand is put one block above the planter surface, which the floor given to
                // the keeper sets at 90, and two and a half columns into the field.
                var hand = new Player { Position = new Vector3(at.X + 2.5f, 91, at.Z + 2.5f) };     // one block above the planter's surface
                hand.Inventory.TryAdd(pack);
                keeper.Update(0.01f, hand.Position);
                // A six-wide block covers offsets 0..5, so offset 6 and offset -1 fall just
                // outside it.
                if (!keeper.IsPlot(at.X, at.Z) || !keeper.IsPlot(at.X + 5, at.Z + 5) || keeper.IsPlot(at.X + 6, at.Z + 5) || keeper.IsPlot(at.X - 1, at.Z))
                    return Say("    the farm keeper does not find the field the planner laid, or finds more");
                // A seed that is sown takes one from the pack of three, leaving two.
                if (!keeper.Plant(hand, CropKind.Corn, at.X + 2, 90, at.Z + 2, pack) || pack.Count != 2) return Say("    a seed would not go into the homestead's field");
                // Planting outside the field must fail and leave the pack at two.
                return !keeper.Plant(hand, CropKind.Corn, at.X + 7, 90, at.Z + 2, pack) && pack.Count == 2 || Say("    a seed went into the ground beside the field");
            });
            failures += PlotsCheck("A FIELD IS DIRT IN THE VOXELS WHEN IT IS LAID, AND THE LAND AGAIN WHEN IT IS LIFTED (HR30, HR53, K1 deviation 20): in a world streamed from the fixture seed, committing a homestead with a field of twelve by nine makes the surface of exactly those columns dirt - the columns round them keep the surface they had - remaking only a few chunk columns; lifting the field through the same door puts back the surface each column had", PlotFieldTillsGround);
            failures += PlotsCheck("THE RULE READS THE REAL GROUND, A WHOLE SQUARE AT A TIME (HR7, HR53): a box dragged over a whole square of the fixture world - the one of its dry squares with the most water in it - tills exactly the columns the generator calls standable, leaves the water and the unstandable bare and counted, in runs the office accepts; what it costs to read forty thousand columns is told", TestTillableSquare);
            return failures;
        }

        /// <summary>
        /// HR65: runs the roads' sections and sums their failures; a run that `BW_HS_ONLY` or `BW_ROADS_RECORD=1` narrowed
        /// says how many checks it skipped.
        /// </summary>
        internal static int RunRoads()
        {
            int failures = 0 + RoadsPoi() + RoadsBrush() + RoadsPlan() + RoadsScreen() + RoadsAdvice() + RoadsWiring() + RoadsReview();

            // A run that skipped checks says so here, after the total, whether or not it failed - a narrowed run cannot read as a clean one.
            if (_roadsSkipped > 0)
            {
                // The notice is printed after the total so a narrowed run cannot pass as a full
                // one.
                Console.WriteLine(RoadsSkippedNotice(_roadsSkipped,
                    Environment.GetEnvironmentVariable("BW_HS_ONLY"),
                    Environment.GetEnvironmentVariable("BW_ROADS_RECORD") == "1"));
            }
            // The counter is reset so a later call in the same process does not count the same
            // skips again.
            _roadsSkipped = 0;
            return failures;
        }

        /// <summary>The line telling which settings narrowed the run and how many checks it skipped.</summary>
        private static string RoadsSkippedNotice(int skipped, string? only, bool recording)
        {
            var set = new List<string>();
            if (!string.IsNullOrEmpty(only)) set.Add("BW_HS_ONLY");
            if (recording) set.Add("BW_ROADS_RECORD");
            // Something was skipped, yet no setting reads as set; the notice then still names
            // BW_HS_ONLY so it never prints an empty list.
            if (set.Count == 0) set.Add("BW_HS_ONLY");
            return $"  ({string.Join(" and ", set)} {(set.Count > 1 ? "are" : "is")} set: {skipped} checks of this section were SKIPPED - a red-proof run, not a clean one)";
        }

        /// <summary>
        /// HR65: the `BW_HS_ONLY` filter the roads' module runs under, wrapping `Check` so a check whose name matches none of the
        /// filter's parts is skipped and counted.
        /// </summary>
        private static int RoadCheck(string name, Func<bool> test)
        {
            string? only = Environment.GetEnvironmentVariable("BW_HS_ONLY");
            // BW_HS_ONLY holds parts split by '|'; a check runs when its name contains any one of
            // them, ignoring case, and an empty or unset value runs every check.
            if (!string.IsNullOrEmpty(only) && !only.Split('|').Any(part => name.Contains(part, StringComparison.OrdinalIgnoreCase)))
            {
                // A skipped check counts no failure but is tallied for the notice.
                _roadsSkipped++;
                return 0;
            }

            return Check(name, test);
        }

        /// <summary>A road stroked through the points, each shifted by 500 on both axes, at the given width.</summary>
        private static RunSet AdviceRoad(int width, params (int X, int Z)[] points)
        {
            var runs = new List<CellRun>();
            for (int i = 1; i < points.Length; i++)
                runs.AddRange(HomesteadRoads.Stroke((500 + points[i - 1].X, 500 + points[i - 1].Z), (500 + points[i].X, 500 + points[i].Z), width));
            return HomesteadRoads.SetOf(runs);
        }

        /// <summary>The columns of an arc round a centre, from one angle to another in degrees.</summary>
        private static IEnumerable<(int X, int Z)> AdviceArc(double cx, double cz, double radius, double from, double to)
        {
            // Steps are set by the angle alone, about two degrees each, so a large radius can
            // leave gaps between columns; from equal to to gives zero steps and divides by zero.
            int steps = (int)Math.Ceiling(Math.Abs(to - from) / 2);                    // ~2° a step, whatever the radius
            for (int i = 0; i <= steps; i++)
            {
                double angle = (from + (to - from) * i / steps) * Math.PI / 180;
                // Rounding to the nearest column means neighbouring steps can repeat a column.
                yield return ((int)Math.Round(cx + radius * Math.Cos(angle)), (int)Math.Round(cz + radius * Math.Sin(angle)));
            }
        }

        private static bool AdviceNear(IReadOnlyList<(int X, int Z)> found, (int X, int Z) at, int within) =>
            found.Any(f => Math.Max(Math.Abs(f.X - 500 - at.X), Math.Abs(f.Z - 500 - at.Z)) <= within);

        /// <summary>The road a homestead paints is a path of the world's own kind: the planner lays one over the painted columns, and none where nothing is painted.</summary>
        private static int RoadsPoi() =>
            RoadCheck("THE PAINTED ROAD IS A PATH OF THE WORLD (HR54): a homestead with a road painted on it is planned with one path whose bounds hold every painted column and its shoulders; one with no road painted is planned with none", () =>
            {
                var rig = NewEditRig();
                var record = rig.Record.Copy();
                record.Plan.Roads = [];
                if (RoadOf(record, rig.World) != null) return Say("    a homestead with no road painted is planned with a path");
                var cell = rig.Cells[0];
                record.Plan.Roads = [new CellRun(cell.Z, cell.X, 20)];
                var road = RoadOf(record, rig.World);
                if (road == null) return Say("    a painted road is planned with no path");
                // Every painted column lies inside the path's bounds, the two-block shoulder included.
                for (int d = 0; d < 20; d++)
                {
                    int x = record.FounderX + cell.X + d, z = record.FounderZ + cell.Z;
                    if (x - 2 < road.Bounds.MinX || x + 2 > road.Bounds.MaxX || z - 2 < road.Bounds.MinZ || z + 2 > road.Bounds.MaxZ)
                        return Say($"    the painted column ({x}, {z}) lies outside the path's bounds {road.Bounds}");
                }
                return true;
            });

        /// <summary>The roads are the plan's: a copy of the plan keeps them as they were, and the planner reads the same path from the same plan.</summary>
        private static int RoadsPlan() =>
            RoadCheck("THE ROADS ARE THE PLAN'S (HR54): a copy of the plan holds the same road runs and is its own list - a run added to the copy is not in the record - and the same plan planned twice lays the same path", () =>
            {
                var rig = NewEditRig();
                var record = rig.Record.Copy();
                var cell = rig.Cells[0];
                record.Plan.Roads = [new CellRun(cell.Z, cell.X, 12), new CellRun(cell.Z + 1, cell.X, 12)];
                var copy = record.Plan.Copy();
                if (!copy.Roads.SequenceEqual(record.Plan.Roads)) return Say("    the plan's copy does not hold its road runs");
                copy.Roads.Add(new CellRun(cell.Z + 2, cell.X, 12));
                if (record.Plan.Roads.Count != 2) return Say("    a run added to the copy went into the record's roads");
                var first = RoadOf(record, rig.World);
                var again = RoadOf(record, rig.World);
                return first != null && again != null && first.Bounds == again.Bounds
                    || Say("    the same plan planned twice does not lay the same path");
            });

        /// <summary>The review's road checks, through HomesteadScreen's own surface (the land's roads).</summary>
        private static int RoadsReview()
        {
            var land = new ezm();
            return RoadCheck("A STROKE IS THE BRUSH'S OWN LINE (review): a drag lays the brush's cells along the line it travelled as one undo step, and the same drag again is the same stamp", land.RoadsStroke)
                + RoadCheck("THE BAND AND THE LAND'S EDGE HOLD (review): a stroke within the obstruct pad of a road is refused and said, and the brush never lays a cell beyond the land", land.RoadsReserveAndEdge)
                + RoadCheck("A ROAD IS TAKEN UP AS ONE STEP (review): a right-button press takes up what it lies on, an erasing drag is one step, and one undo puts each back", land.RoadsTakeUp);
        }
    }
}
