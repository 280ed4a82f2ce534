using System.Diagnostics;
using System.Numerics;
using System.Text.Json;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// The value diff and <see cref="FeatureSwap"/> (plan HR30). A change to a built homestead is
/// found by planning the record again and comparing the new features with the old ones. These
/// checks cover props, quarter-turns, buildings, painted cleared trees, farm plots, squares,
/// keyed and unidentified features, and the chunk columns of ground that must be made again.
/// </summary>
internal static partial class HomesteadSelfTest
{
    private static int EngineSwap()
    {
        // The value diff over whole planned records: the same record is no change, and a prop
        // lifted, set down or moved changes exactly its own reach.
        int fails = EngineCheck("the value diff sees what really changes (HR30): the same things are no change; a prop lifted, set down or moved changes only the ground its own fire and tree ban reach; a square that comes or goes shapes nothing; cleared trees differ by their columns (+2) only, one rectangle for a painted rectangle; nothing solid comes or goes with a prop", () =>
        {
            TerrainGenerator g = EngineWorld();
            HomesteadRecord record = EngineRecord(0, 2, 10);
            // The record again with one edit made, and a prop's own reach on the record's land.
            HomesteadRecord Dragged(Action<HomesteadRecord> edit) { HomesteadRecord copy = record.Copy(); edit(copy); return copy; }
            RectI Reach(PlacedProp prop) => VillagePropFeature.ReachOf(
                new VillagePropFeature.Placed(prop.Asset, record.FounderX + prop.X, record.FounderZ + prop.Z, prop.Rotation & 3));

            List<WorldFeature> shown = HomesteadPlanner.Plan(record, g, ShippedPlans.Instance);
            // Planning the same record twice must give equal features. Otherwise every commit
            // would report a change.
            if (FeatureSwap.Diff(shown, HomesteadPlanner.Plan(record, g, ShippedPlans.Instance)) is { Changes: true })
                return Say("    the same record is a change");
            // Two empty lists are the base case and must be no change.
            if (FeatureSwap.Diff([], []) is { Changes: true })
                return Say("    nothing against nothing is a change");

            PlacedProp bench = record.Plan.Props[3];
            FeatureSwap moved = FeatureSwap.Diff(shown,
                HomesteadPlanner.Plan(Dragged(r => r.Plan.Props.RemoveAt(3)),
                    g, ShippedPlans.Instance));
            // Lifting a prop must change only the prop's own reach. Props add no solid footprint,
            // so Gone and Came stay empty.
            if (!moved.Changes || moved.Areas.Count != 1 || moved.Areas[0] != Reach(bench)
                || moved.Gone.Count + moved.Came.Count != 0)
                return Say($"    a prop lifted changes {moved.Areas.Count} areas "
                    + $"(want its own reach {Reach(bench)}), {moved.Gone.Count + moved.Came.Count} solid footprints (want 0)");

            PlacedProp added = new() { Asset = "crate_stack", X = 120, Z = 150, Rotation = 1 };
            moved = FeatureSwap.Diff(shown, HomesteadPlanner.Plan(
                Dragged(r => r.Plan.Props.Add(added)), g, ShippedPlans.Instance));
            if (moved.Areas.Count != 1 || moved.Areas[0] != Reach(added))
                return Say("    a prop set down does not change exactly its own reach");

            HomesteadRecord nudged = Dragged(r => r.Plan.Props[2].X += 9);
            moved = FeatureSwap.Diff(shown,
                HomesteadPlanner.Plan(nudged, g, ShippedPlans.Instance));
            // Moving a prop changes the ground it left and the ground it came to. The lists are
            // sorted by MinX because the order of Areas is not fixed.
            RectI[] spanned = [Reach(record.Plan.Props[2]), Reach(nudged.Plan.Props[2])];
            if (moved.Areas.Count != 2
                || !moved.Areas.OrderBy(r => r.MinX).SequenceEqual(spanned.OrderBy(r => r.MinX)))
                return Say("    a prop moved does not change the place it left and the place it came to");

            // A prop's turn is compared as a quarter-turn count: one quarter more is a change,
            // a full turn of four quarters is the same value.
            FeatureSwap turned = FeatureSwap.Diff(shown, HomesteadPlanner.Plan(
                Dragged(r => r.Plan.Props[4].Rotation = (byte)((r.Plan.Props[4].Rotation + 1) & 3)),
                g, ShippedPlans.Instance));
            FeatureSwap againNorth = FeatureSwap.Diff(shown, HomesteadPlanner.Plan(
                Dragged(r => r.Plan.Props[4].Rotation = (byte)(r.Plan.Props[4].Rotation + 4)),
                g, ShippedPlans.Instance));
            if (!turned.Changes || againNorth.Changes)
                return Say("    a prop's turn is not compared as a quarter-turn count");

            HomesteadRecord squared = Dragged(r => r.Squares.Add(new Lattice(2, 0)));
            moved = FeatureSwap.Diff(shown,
                HomesteadPlanner.Plan(squared, g, ShippedPlans.Instance));
            // A square changes the plan but shapes no ground, so there is no area and no
            // footprint.
            if (!moved.Changes || moved.Areas.Count != 0 || moved.Gone.Count + moved.Came.Count != 0)
                return Say($"    an added square is {moved.Areas.Count} areas of ground, want a change and no ground");

            // Five neighbouring runs of cleared trees are one painted rectangle: one area,
            // widened by a reach of two, not five.
            HomesteadRecord cleared = Dragged(r =>
            {
                for (int x = 100; x < 105; x++) r.Plan.TreeClear.Add(new CellRun(x, 40, 20));
            });
            moved = FeatureSwap.Diff(shown, HomesteadPlanner.Plan(cleared, g, ShippedPlans.Instance));
            int cx = record.FounderX + 40, cz = record.FounderZ + 100;
            // The runs are rows 100..104 from the founder, each starting at 40 and 20 long, so
            // they span x 40..59 and z 100..104. Widened by 2 on every side, they make one
            // rectangle.
            RectI band = new(cx - 2, cz - 2,
                cx + 4 + 15 + 2, cz + 4 + 2);
            if (moved.Areas.Count != 1 || moved.Areas[0] != band)
                return Say($"    a painted rectangle of cleared trees is {moved.Areas.Count} areas {(moved.Areas.Count > 0 ? moved.Areas[0].ToString() : "")}, want one {band}");

            // Lifting one row of the record's own cleared trees changes that row's columns and
            // the reach past them.
            HomesteadRecord narrower = Dragged(r => r.Plan.TreeClear.RemoveAt(1));
            moved = FeatureSwap.Diff(shown, HomesteadPlanner.Plan(narrower, g, ShippedPlans.Instance));
            int cx2 = record.FounderX + 150, cz2 = record.FounderZ + 31;
            // The expected band is a single row 31 from x 150 across 120 columns, widened by 2.
            // Only the lifted row's columns may change.
            RectI band2 = new(cx2 - 2, cz2 - 2,
                cx2 + 119 + 2, cz2 + 2);
            return moved.Areas.Count == 1 && moved.Areas[0] == band2
                || Say("    lifting one row of cleared trees does not change that row's columns and the reach past them");
        });

        // HR30 for buildings: the same building planned again is the same feature; moved a
        // voxel, turned, on other ground, another structure or another shape each change it.
        // A definition read back from its own JSON is the same building.
        fails += EngineCheck("the value diff keys a building by what stands (HR30): the same building at the same place on the same ground is no change; moved a voxel, turned, on other ground, another structure, or the same structure re-saved with another shape is a change that sends the old footprint away and the new one in, and changes the whole bounds - never a cottage the same", () =>
        {
            TerrainGenerator g = EngineWorld();
            StructureFeature first = Cottage(g, 5000, 5000, 120, 0, "cottage_small");
            // A cottage changed in one way is a change that sends the first's footprint away and
            // its own in, and changes both whole bounds; a throw says which way failed.
            void Moved(string what, StructureFeature other)
            {
                FeatureSwap swap = FeatureSwap.Diff([first], [other]);
                bool Covered(RectI b) => swap.Areas.Any(a => a.MinX <= b.MinX && a.MaxX >= b.MaxX && a.MinZ <= b.MinZ && a.MaxZ >= b.MaxZ);
                if (!swap.Changes || swap.Gone.Count != 1 || swap.Came.Count != 1 || !Covered(first.Bounds) || !Covered(other.Bounds))
                    throw new InvalidOperationException($"a cottage {what}: change {swap.Changes}, {swap.Gone.Count} gone, {swap.Came.Count} came, {swap.Areas.Count} areas");
            }
            FeatureSwap same = FeatureSwap.Diff(
                [first],
                [Cottage(g, 5000, 5000, 120, 0, "cottage_small")]);
            if (same.Changes || same.Same != 1)
                return Say("    the same cottage planned again is a change");
            Moved("moved a voxel", Cottage(g, 5001, 5000, 120, 0, "cottage_small"));
            Moved("turned", Cottage(g, 5000, 5000, 120, 1, "cottage_small"));
            Moved("on other ground", Cottage(g, 5000, 5000, 121, 0, "cottage_small"));
            Moved("another structure", Cottage(g, 5000, 5000, 120, 0, "cottage_wide"));
            // The same structure re-saved with one more box is another shape, so another building.
            string saved = JsonSerializer.Serialize(StructureLibrary.Find("cottage_small"));
            StructureDefinition resaved = JsonSerializer.Deserialize<StructureDefinition>(saved)!;
            // A definition read back from its own JSON must key the same as the library copy. A
            // round trip alone must never look like a new building.
            if (FeatureSwap.StructureKey(Cottage(g, 5000, 5000, 120, 0, "cottage_small"))
                != FeatureSwap.StructureKey(new StructureFeature(new AuthoredPrefab(resaved,
                        BuildStyle.ForBiome(Biome.Plains)), g, 5000, 5000, 120, 0, 160001)))
                return Say("    a definition read back from its own JSON is a different building");
            StructureDefinition altered = JsonSerializer.Deserialize<StructureDefinition>(saved)!;
            // One extra box makes a different shape, so the key must differ even though the name
            // is unchanged.
            altered.Ops.Add(new StructureOp
            {
                Op = "box", Material = "STONE", X0 = 0, X1 = 0, Y0 = 0, Y1 = 0, Z0 = 0, Z1 = 0,
            });
            Moved("re-saved with another shape", new StructureFeature(new AuthoredPrefab(altered,
                    BuildStyle.ForBiome(Biome.Plains)), g, 5000, 5000, 120, 0, 160001));

            // The lists are compared as counts, not as sets. Two identical buildings against one
            // is a change.
            return FeatureSwap.Diff([first, Cottage(g, 5000, 5000, 120, 0, "cottage_small")],
                [Cottage(g, 5000, 5000, 120, 0, "cottage_small")]).Changes
                || Say("    two identical buildings and one are the same");
        });

        // The painted farm plot (HR30): painted ground is compared column against column, so a
        // plot grown or cut changes only the columns that differ and a voxel round them.
        fails += EngineCheck("the value diff compares painted ground column against column (HR30): a farm plot grown by a rectangle changes that rectangle and a voxel round it, no more, without listing a cell; the same plot is no change; a plot cut in two features is the plot in one; a feature nobody identified is new every time and changes its whole bounds, but sends no body away and forgets no edit; one identified is compared by its key; painted ground declared solid sends its changed columns away and in", () =>
        {
            FarmPlotFeature original = Painted(Block(100, 100, 30, 20));
            if (FeatureSwap.Diff([original], [Painted(Block(100, 100, 30, 20))]).Changes)
                return Say("    the same plot is a change");
            // A plot cut into two features covering the same columns is the same ground.
            if (FeatureSwap.Diff([original],
                [Painted(Block(100, 100, 30, 10)), Painted(Block(100, 110, 30, 10))]).Changes)
                return Say("    a plot cut in two features is not the same plot");

            FarmPlotFeature grown = Painted(Block(100, 100, 30, 20)
                .Concat(Block(130, 100, 10, 20)));
            FeatureSwap moved = FeatureSwap.Diff([original], [grown]);
            // The added columns are x 130..139 and z 100..119. Widened by one voxel, that gives
            // 129..140 by 99..120 as inclusive bounds.
            RectI added = new(129, 99, 140, 120);
            if (moved.Areas.Count != 1 || moved.Areas[0] != added
                || moved.Gone.Count + moved.Came.Count != 0)
                return Say($"    a plot grown by a rectangle is {moved.Areas.Count} areas {(moved.Areas.Count > 0 ? moved.Areas[0].ToString() : "")}, want {added}");

            FarmPlotFeature lost = Painted(Block(100, 100, 30, 20).Where(c => c.X >= 105));
            moved = FeatureSwap.Diff([original], [lost]);
            // The cut removes columns x 100..104. Widened by one, that gives 99..105 by 99..120.
            if (moved.Areas.Count != 1 || moved.Areas[0] != new RectI(99, 99, 105, 120))
                return Say("    a plot cut by five columns is " + (moved.Areas.Count > 0 ? moved.Areas[0].ToString() : "nothing"));

            // A feature nobody identified is new every time and changes its whole bounds, but
            // sends no footprint away and none in.
            BoxFeature bare = new(new RectI(0, 0, 40, 40), "anon");
            // Two unidentified features never match, even when equal. The whole bounds change, yet
            // no footprint moves, so block edits are kept.
            FeatureSwap placeholder = FeatureSwap.Diff([bare], [new BoxFeature(new RectI(0, 0, 40, 40), "anon")]);
            if (!placeholder.Changes || placeholder.Areas.Count != 1
                || placeholder.Areas[0] != bare.Bounds)
                return Say("    an unidentified feature is not new every time, with its whole bounds");
            if (placeholder.Gone.Count != 0 || placeholder.Came.Count != 0)
                return Say($"    an unidentified feature sends {placeholder.Gone.Count} footprints away and {placeholder.Came.Count} in on every commit - its bodies moved and its block edits forgotten each time anything changes");
            if (FeatureSwap.Knows(bare))
                return Say("    the diff says it knows a feature nobody identified");
            // The very same instance on both sides is no change, even without an identity.
            if (FeatureSwap.Diff([bare], [bare]).Changes)
                return Say("    the very same unidentified feature is a change");

            // A feature identified by a key is compared by that key: the same key is the same
            // feature, another key is another one, sent away and in.
            BoxFeature raisedOld = new(new RectI(0, 0, 40, 40), "keyed");
            BoxFeature raisedNew = new(new RectI(0, 0, 40, 40), "keyed");
            BoxFeature replaced = new(new RectI(0, 0, 40, 40), "keyed");
            FeatureSwap.Identify(raisedOld, SwapIdentity.Keyed("wall", "abc", true));
            FeatureSwap.Identify(raisedNew, SwapIdentity.Keyed("wall", "abc", true));
            FeatureSwap.Identify(replaced, SwapIdentity.Keyed("wall", "abd", true));
            // Features identified by one key are equal whatever the instance. A different key
            // sends the old one away and the new one in.
            if (FeatureSwap.Diff([raisedOld], [raisedNew]).Changes)
                return Say("    two features with one key are different things");
            moved = FeatureSwap.Diff([raisedOld], [replaced]);
            if (!moved.Changes || moved.Gone.Count != 1 || moved.Came.Count != 1)
                return Say("    two features with two keys are the same thing");

            // Painted ground declared solid: a wall lengthened changes its new columns and the
            // reach past them, sent in as a solid footprint, with nothing sent away.
            BoxFeature wall = new(new RectI(0, 0, 100, 3), "wall a");
            BoxFeature lengthened = new(new RectI(0, 0, 100, 3), "wall b");
            FeatureSwap.Identify(wall, SwapIdentity.Painted("wall", RunSet.FromCells(Block(10, 10, 20, 1)), 3, true));
            FeatureSwap.Identify(lengthened, SwapIdentity.Painted("wall", RunSet.FromCells(Block(10, 10, 30, 1)), 3, true));
            moved = FeatureSwap.Diff([wall], [lengthened]);
            // The new wall cells are x 30..39 on row 10. Widened by the reach of 3, that gives
            // 27..42 by 7..13, and this alone is sent in.
            RectI stretch = new(27, 7, 42, 13);
            return moved.Areas.SequenceEqual([stretch]) && moved.Came.SequenceEqual([stretch])
                && moved.Gone.Count == 0
                || Say("    a wall lengthened is not the new columns plus the reach, sent in as a solid footprint");
        });

        // Every kind the planner lays on the shipped plans, in one record: each feature must be
        // one the value diff can read, or every commit would make its whole bounds again.
        fails += EngineCheck("every feature the planner lays is one the value diff can read (HR30; the K1 review's anonymous trap): a record holding a piece of every kind - buildings, roads, plots, walls and a gate, a balloon station, props, cleared trees, two squares - is planned into features the diff knows for itself or a planner hook identified (FeatureSwap.Identify); an unidentified one would be made again whole on every commit, however small", () =>
        {
            TerrainGenerator g = EngineWorld();
            HomesteadRecord record = EngineRecord(43, 2, 6);
            record.Plan.Buildings.Add(new PlacedBuilding { Plan = "cottage_small", X = 60, Z = 150, Rotation = 1 });
            record.Plan.Roads.Add(new CellRun(120, 20, 60));
            record.Plan.Roads.Add(new CellRun(121, 20, 60));
            record.Plan.Plots.Add(new CellRun(60, 120, 30));
            record.Plan.Plots.Add(new CellRun(61, 120, 30));
            record.Plan.Walls.Add(new CellRun(190, 10, 120));
            record.Plan.WallGates.Add(new Cell(70, 190));
            record.Station = new BalloonStation { X = 140, Z = 160, Rotation = 0 };

            List<WorldFeature> plan = HomesteadPlanner.Plan(record, g, ShippedPlans.Instance);
            // This check is a floor, so the loop below cannot pass on a plan that lacks these
            // kinds.
            if (!plan.Any(f => f is HomesteadSquareFeature) || !plan.Any(f => f is VillagePropFeature))
                return Say("    FLOOR: the plan holds no square or no props");
            foreach (WorldFeature f in plan)
            {
                // Any feature kind the diff cannot read fails the check. Such a kind would make
                // its whole bounds again on every commit.
                if (!FeatureSwap.Knows(f))
                    return Say($"    the planner lays a {f.GetType().Name} the value diff cannot read: its hook must call FeatureSwap.Identify on it, or every commit makes its whole bounds again");
            }

            Console.WriteLine("    (the plan's kinds: " + string.Join(", ",
                plan.Select(f => f.GetType().Name).Distinct()) + " - every package that fills a planner hook is held to this here)");
            return true;
        });

        // The ground to make again (HR30): each changed area widened by the margin, as whole
        // chunk columns. A voxel mid-chunk, on a corner, at negative coordinates, far-apart
        // areas, areas sharing a row of columns, overlapping areas and a long diagonal are each
        // checked against columns counted independently: each column once, nothing beyond.
        fails += EngineCheck("the ground to make again is exactly the chunk columns the changed ground reaches once widened by a chunk (HR30): counted from the areas independently, each column once, as one rectangle of whole chunk columns per run in a row; one prop is nine columns or fewer - never the whole homestead; nothing changed is nothing", () =>
        {
            int margin = 32;
            int count;

            FeatureSwap.Diff([], [new BoxFeature(new RectI(100, 100, 100, 100), "Box")])
                .GroundRects(margin, out count);
            // Margin 32 widens the voxel at 100 to 68..132 on each axis. Floor division by 32
            // gives chunks 2..4, which is three per axis and nine columns in all.
            if (count != 9)
                return Say($"    a voxel mid-chunk is {count} columns, want 9 (its own and the ring)");
            if (!OneBand("a voxel on a corner", [new RectI(96, 96, 96, 96)]))
                return false;
            if (!OneBand("a voxel at a negative corner", [new RectI(-1, -1, -1, -1)]))
                return false;
            if (!OneBand("two far areas", [new RectI(0, 0, 40, 40), new RectI(900, 900, 910, 905)]))
                return false;
            if (!OneBand("two areas sharing a row of columns", [new RectI(0, 0, 10, 10), new RectI(300, 0, 310, 10)]))
                return false;
            if (!OneBand("overlapping areas", [new RectI(0, 0, 200, 30), new RectI(100, 10, 400, 40), new RectI(380, 35, 390, 300)]))
                return false;
            // A long diagonal of single voxels: many small areas at once.
            if (!OneBand("a long thin diagonal of voxels", Enumerable.Range(0, 60).Select(i => new RectI(i * 9, i * 9, i * 9, i * 9)).ToList()))
                return false;

            // An empty diff must give no rectangles and a count of zero.
            return FeatureSwap.None.GroundRects(margin, out count).Count == 0 && count == 0
                || Say("    nothing changed makes ground again");

            // Checks the mapping against the columns counted independently by ColumnsOf: every
            // reach is whole chunk columns, each column is sent once, and the count and the
            // columns agree.
            bool OneBand(string what, IReadOnlyList<RectI> areas)
            {
                // The expected set comes from ColumnsOf, a separate floor-division walk, so the
                // mapping under test is not checked against itself.
                HashSet<(int X, int Z)> expected = ColumnsOf(areas, margin);

                HashSet<(int X, int Z)> made = new();
                int dirty = 0;
                int count;
                foreach (RectI r in FeatureSwap.From(areas).GroundRects(margin, out count))
                {
                    // Whole chunk columns, sized to cell space.
                    if (r.MinX % 32 != 0 || r.MinZ % 32 != 0
                        || (r.MaxX + 1) % 32 != 0 || (r.MaxZ + 1) % 32 != 0)
                        return Say($"    {what}: a reach is not whole chunk columns: {r}");
                    // Width * Depth over 32 * 32 is the column count of one whole-chunk rectangle.
                    // This total must equal both the reported count and the columns walked, so
                    // overlapping rectangles show up as a mismatch.
                    dirty += r.Width * r.Depth / (32 * 32);
                    // FloorDiv rather than integer division, so that -1 lands in chunk -1.
                    // Truncation would put it in chunk 0 and merge it with the positive side.
                    for (int z = VoxelWorld.FloorDiv(r.MinZ, 32); z <= VoxelWorld.FloorDiv(r.MaxZ, 32); z++)
                        for (int x = VoxelWorld.FloorDiv(r.MinX, 32); x <= VoxelWorld.FloorDiv(r.MaxX, 32); x++)
                            if (!made.Add((x, z)))
                                return Say($"    {what}: a column was sent again: ({x},{z})");
                }
                if (made.Count != count || dirty != count)
                    return Say($"    {what}: {count} columns counted, {made.Count} walked, rectangles cover {dirty}");
                if (!made.SetEquals(expected))
                    return Say($"    {what}: the wrong ground is sent again");
                return true;
            }
        });

        return fails;
    }

    /// <summary>
    /// Updates the world until nothing is left to regenerate, no job is pending and every given
    /// chunk is loaded; gives up after two minutes.
    /// </summary>
    private static bool EnginePump(VoxelWorld world, Vector3 eye, params (int X, int Y, int Z)[] cells)
    {
        Stopwatch clock = Stopwatch.StartNew();
        // This is a two-minute cap, so a world that never settles fails the check instead of
        // hanging.
        while (clock.Elapsed.TotalSeconds < 120)
        {
            world.Update(eye);
            // The world is settled only when no regeneration is pending, no job is pending and
            // every requested chunk is loaded.
            if (world.RegeneratePending == 0 && world.PendingJobs == 0
                && cells.All(c => world.IsLoaded(c.X, c.Y, c.Z)))
                return true;
            // A short sleep lets background jobs progress between updates.
            Thread.Sleep(5);
        }
        return false;
    }

    /// <summary>
    /// Every chunk column each area covers once widened by the margin, by floor division of the
    /// widened rectangle.
    /// </summary>
    private static HashSet<(int X, int Z)> ColumnsOf(IEnumerable<RectI> areas, int margin)
    {
        HashSet<(int X, int Z)> made = new();
        // Each area is widened before floor division, so the margin can reach into neighbouring
        // chunks, including negative ones.
        foreach (RectI area in areas.Select(a => a.Expanded(margin)))
        {
            for (int z = VoxelWorld.FloorDiv(area.MinZ, 32); z <= VoxelWorld.FloorDiv(area.MaxZ, 32); z++)
                for (int x = VoxelWorld.FloorDiv(area.MinX, 32); x <= VoxelWorld.FloorDiv(area.MaxX, 32); x++)
                    made.Add((x, z));
        }
        return made;
    }

    /// <summary>The cells of a rectangle <paramref name="width"/> by <paramref name="depth"/> from (x, z), row by row.</summary>
    private static IEnumerable<(int X, int Z)> Block(int x, int z, int width, int depth) =>
        from dz in Enumerable.Range(0, depth) from dx in Enumerable.Range(0, width) select (x + dx, z + dz);

    /// <summary>A farm plot painted over exactly these cells.</summary>
    private static FarmPlotFeature Painted(IEnumerable<(int X, int Z)> cells) =>
        new(cells.Select(c => (c.X, c.Z)).ToList());
}
