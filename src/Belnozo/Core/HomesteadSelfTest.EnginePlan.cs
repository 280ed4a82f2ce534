/*
 * Runs seven self-tests of HomesteadPlanner and HomesteadWorks, each handed to EngineCheck as a
 * description and a lambda that returns true on success or the result of Say on the first failed
 * expectation. Most tests build a generator with EngineWorld or FreshEngineWorld and a record with
 * EngineRecord, plan it with HomesteadPlanner.Plan, and compare plans by value with
 * FeatureSwap.Diff. Tests that lay a homestead layer on the EngineWorld generator reset that layer
 * and its clear squares to empty in a finally block, so later checks find the generator as it was.
 * The Cottage helper builds a StructureFeature from a shipped prefab and throws when the prefab is
 * not shipped.
 */
using System.Numerics;
using System.Text.Json;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using LiteNetLib;

namespace Belnozo.Core;

/// <summary>
/// Self-tests of the homestead planner and its install.
/// </summary>
internal static partial class HomesteadSelfTest
{
    // --- The planner and its install ---

    private static int EnginePlan()
    {
        // Each EngineCheck result is added here, and the sum is what EnginePlan returns.
        int failures = 0;
        failures += EngineCheck(
            "a record is planned as ordinary features in claim order (HR28): one square feature per square in the record's order with the square for its Bounds, the Property Desk first among the props at the founder-relative spot, then the owner's props in world cells with their turns, a set-aside prop and a prop with no asset left out, every feature tagged with the homestead's id - and the record is not touched", () =>
        {
            TerrainGenerator gen = EngineWorld();
            // The later checks expect this record to hold three squares and six owner props before
            // the three props added below.
            HomesteadRecord record = EngineRecord(0, 3, 6);
            // Suspended is set, so the planner must leave this chair out; the check at the X = 40
            // spot confirms it is absent.
            record.Plan.Props.Add(new PlacedProp
            {
                Asset = "chair_plain", X = 40, Z = 40, Rotation = 2, Suspended = true,
            });
            // An empty asset name must also be dropped rather than planned.
            record.Plan.Props.Add(new PlacedProp { Asset = "", X = 41, Z = 41 });
            // Rotation 7 is expected to come out as 7 & 3 = 3, and X, Z as FounderX + 250 and
            // FounderZ + 120.
            record.Plan.Props.Add(new PlacedProp { Asset = "crate_stack", X = 250, Z = 120, Rotation = 7 });
            // The JSON taken before planning is compared after it, so any change the planner makes
            // to the record is caught.
            string before = record.ToJson();

            // With this false argument the plan is expected to carry no prop heights, which the
            // PropHeights check below asserts.
            var features = HomesteadPlanner.Plan(record, gen, ShippedPlans.Instance, false);
            if (record.ToJson() != before) return Say("    planning changed the record");

            var squares = features.OfType<HomesteadSquareFeature>().ToList();
            // Exactly three square features are wanted, and they must be the first three entries
            // of the list.
            if (squares.Count != 3 || features.Take(3).Any(f => f is not HomesteadSquareFeature))
                return Say($"    {squares.Count} square features, or they are not first");
            int span = HomesteadBook.Current.Span;
            for (int i = 0; i < 3; i++)
            {
                // Each square feature must match the record's square in the same position: Bounds
                // and Square both equal the rect SquareRect gives at the book's Span, and At
                // equals the record's entry.
                var square = record.SquareRect(record.Squares[i], span);
                if (squares[i].Bounds != square || squares[i].Square != square || squares[i].At != record.Squares[i])
                    return Say($"    square {i} is {squares[i].Bounds}, the record's is {square}");
            }

            // Four features means the three squares plus a single props feature, which must come
            // last.
            if (features.Count != 4 || features[^1] is not VillagePropFeature props)
                return Say($"    {features.Count} features, and the last is not the props (no building, road, plot or wall is planned yet)");
            if (features.Any(f => f.Homestead != record.Id))
                return Say("    a feature is not tagged with the homestead's id");

            var placed = props.Props;
            // The Desk is always placed[0]; its spot is FounderX + Desk.X, FounderZ + Desk.Z, and
            // its turn is masked to 0–3.
            var desk = placed[0];
            if (desk.AssetId != Benches.AssetOf(BenchKind.Office)
                || desk.X != record.FounderX + record.Desk.X || desk.Z != record.FounderZ + record.Desk.Z
                || desk.Rotation != (record.Desk.Rotation & 3))
                return Say($"    the desk is {desk}, not the office bench at the founder-relative spot");
            // Eight props are the desk, the six owner props and the crate; the chair and the
            // empty-asset prop add none.
            if (placed.Count != 8) return Say($"    {placed.Count} props: the desk, six of the owner's and the crate - a set-aside prop and a prop with no asset stay out");
            // The crate was added last, so it is expected as the last planned prop.
            var crate = placed[^1];
            if (crate.AssetId != "crate_stack" || crate.X != record.FounderX + 250
                || crate.Z != record.FounderZ + 120 || crate.Rotation != 3)
                return Say($"    the crate is {crate}: world cells, turn masked to a quarter-turn count");
            if (placed.Any(p => p.AssetId == "chair_plain" && p.X == record.FounderX + 40))
                return Say("    a set-aside prop was planned");
            // A non-null PropHeights here would mean this plan worked out ground it is expected to
            // leave unset.
            if (props.PropHeights != null) return Say("    a plan for a load carries prop heights (it must leave them for the runtime, HR31)");

            // Planning the same record again must give a list FeatureSwap.Diff finds no changes
            // in.
            var again = HomesteadPlanner.Plan(record, gen, ShippedPlans.Instance, false);
            // Say is reached only when Diff reports changes, and its result then becomes the
            // check's result.
            return !FeatureSwap.Diff(features, again).Changes || Say("    the same record planned twice differs by value");
        });
        failures += EngineCheck(
            "a record is a file anyone may have written (HR28): a run a billion voxels away or at the edge of the integers, a run with no length or a negative one, and a prop at the edge of the integers plan, compare and install without throwing - the sane part of the record is laid as ever and the insane part is no ground", () =>
        {
            TerrainGenerator gen = EngineWorld();
            HomesteadRecord record = EngineRecord(41, 1, 3);
            // The comments on these runs name what makes each one insane; only the record's own
            // runs should survive into the square's brush.
            record.Plan.TreeClear.Add(new CellRun(int.MaxValue, 5, 10));   // past the billion
            record.Plan.TreeClear.Add(new CellRun(3, int.MinValue, int.MaxValue));
            record.Plan.TreeClear.Add(new CellRun(4, 0, -5));              // a negative length
            record.Plan.TreeClear.Add(new CellRun(40, 100, 0));            // an empty run
            record.Plan.TreeClear.Add(new CellRun(1_500_000_000, 0, 5));   // its centre past a billion
            // Both props sit at opposite integer extremes, and rotation 9 is outside 0–3.
            record.Plan.Props.Add(new PlacedProp { Asset = "crate_stack", X = int.MaxValue, Z = int.MinValue, Rotation = 9 });
            record.Plan.Props.Add(new PlacedProp { Asset = "crate_stack", X = int.MinValue, Z = int.MaxValue });
            // The Desk offset is pushed to the integer edge, so its founder-relative position is
            // at the edge too.
            record.Desk.X = int.MaxValue;

            // The second Plan and the Diff have their results discarded; planning and comparing
            // without throwing is what is checked here.
            var features = HomesteadPlanner.Plan(record, gen, ShippedPlans.Instance, false);
            FeatureSwap.Diff(features, HomesteadPlanner.Plan(record, gen, ShippedPlans.Instance, false));

            // Runs past a billion voxels, or of no length, are no ground.
            var far = RunSet.FromRuns(new[]
            {
                new CellRun(int.MaxValue, 5, 10), new CellRun(3, int.MinValue, int.MaxValue),
                new CellRun(1_500_000_000, 0, 5), new CellRun(2, 0, -3),
            }, offsetX: 17, offsetZ: 23);
            // All four runs, even shifted by offsets 17 and 23, must yield an empty RunSet.
            if (!far.IsEmpty) return Say("    a run past a billion voxels, or of no length, is ground");

            // Single requires the plan to contain exactly one square feature.
            var square = features.OfType<HomesteadSquareFeature>().Single();
            // A cell from the record's own runs must still be cleared, and the cell count must
            // stay at the sane rows' total.
            if (!square.TreeClear.Contains(record.FounderX + 160, record.FounderZ + 30))
                return Say("    the sane part of the brush was lost with the insane");
            if (square.TreeClear.Cells != 100) return Say($"    the square clears {square.TreeClear.Cells} columns, want the 100 of the two sane rows");

            // Installing it lays the record.
            try
            {
                // Laid must be exactly 1 for the single record given.
                return HomesteadWorks.Install(gen, new[] { record }).Laid == 1
                    || Say("    Install did not lay a record with insane numbers in it");
            }
            finally
            {
                // Resetting both the layer and its clear squares leaves the shared generator as
                // the test found it.
                gen.Features.SetLayer(record.LayerKey, Array.Empty<WorldFeature>());
                gen.Features.SetClearSquares(record.LayerKey, Array.Empty<RectI>());
            }
        });
        failures += EngineCheck(
            "a square shapes nothing but the scatter (HR28): over the owner's cleared trees it bans trees and changes no height, surface, claim or water; elsewhere in the square and outside it it does nothing; the brush is cut into the square each run lies in; and the land is claimed - a point read finds a feature at every corner of a square and none a voxel outside it", () =>
        {
            TerrainGenerator gen = EngineWorld();
            // Two squares are planned, and the checks below treat the second as lying beside the
            // first along X.
            HomesteadRecord record = EngineRecord(0, 2, 12);
            var features = HomesteadPlanner.Plan(record, gen, ShippedPlans.Instance, false);
            var first = features.OfType<HomesteadSquareFeature>().First();
            var second = features.OfType<HomesteadSquareFeature>().Last();
            int x = record.FounderX, z = record.FounderZ;

            // The owner's brush is split between the two squares: 100 cells in the first and 140
            // in the second.
            if (first.TreeClear.Cells != 100 || second.TreeClear.Cells != 140)
                return Say($"    the brush was cut into {first.TreeClear.Cells} and {second.TreeClear.Cells} cells, want 100 and 140");
            // These points place the seam between columns x + 199 and x + 200; the second square's
            // brush must not reach x + 270.
            if (first.TreeClear.Contains(x + 200, z + 30) || !first.TreeClear.Contains(x + 199, z + 30)
                || !second.TreeClear.Contains(x + 200, z + 30) || second.TreeClear.Contains(x + 270, z + 30))
                return Say("    the brush is not cut at the seam, or runs past its own end");

            // The expected height 77, grass surface, dirt filler, water level 3 and river flag are
            // the column's unshaped values, so any difference means the square did more than ban
            // trees.
            var cleared = ShapedColumn(first, x + 180, z + 30, out bool inside);
            if (!inside || !cleared.TreesBanned) return Say("    a cleared column does not ban trees");
            if (cleared.Height != 77 || cleared.Surface != BlockType.GrassPlains || cleared.Filler != BlockType.Dirt
                || cleared.Claimed || cleared.WaterLevel != 3 || !cleared.River || cleared.PlantTree)
                return Say("    a cleared column was shaped past the ban");
            // Here inside is expected to be false even though the column lies within the square:
            // it reports whether the feature shaped the column, not whether the column lies within
            // the square's bounds.
            var clear = ShapedColumn(first, x + 180, z + 90, out bool insideClear);
            if (insideClear || clear.TreesBanned) return Say("    a column the owner did not clear bans trees");
            // x + 250 falls inside the second square but outside the first, so the first must not
            // touch it.
            ShapedColumn(first, x + 250, z + 30, out bool outside);
            if (outside) return Say("    a square shapes a column outside itself");

            // The land is claimed.
            var scratch = BareFeatures();
            scratch.SetLayer(record.LayerKey, features);
            int span = HomesteadBook.Current.Span;
            // The first four points are the first square's corners; (x + 2·span − 1, z + span − 1)
            // is the second square's far corner, and (x + span, z + span / 2) lies inside the
            // second square.
            foreach (var (px, pz) in new[]
            {
                (x, z), (x + span - 1, z), (x, z + span - 1), (x + span - 1, z + span - 1),
                (x + 2 * span - 1, z + span - 1), (x + span, z + span / 2),
            })
                if (!Inside(scratch, px, pz)) return Say($"    ({px}, {pz}) is owned land and no feature is read there");
            // Each point lies one voxel past an edge of the combined land, including just past the
            // first square's bottom edge and before the second square's start.
            foreach (var (px, pz) in new[]
            {
                (x - 1, z), (x, z - 1), (x + 2 * span, z), (x + span - 1, z + span), (x + 2 * span, z + span - 1),
                (x - 1, z + span - 1), (x + span, z - 1),
            })
                if (Inside(scratch, px, pz)) return Say($"    ({px}, {pz}) is a voxel outside the land and a feature is read there");
            return true;
        });
        failures += EngineCheck(
            "Install lays every homestead before any ground, under its own layer and in Id order, and asks the world for nothing (HR27, HR31): the squares kept clear of the wilds' places, the layer holding what the plan makes, no planning cell planned for land far from anyone, the audit asked and not run; laid again it is the same; taken away it is gone", () =>
        {
            TerrainGenerator gen = EngineWorld();
            // The Synthetic records sit half a million to a million voxels out; sorting by ordinal
            // Id gives the order the layers are expected in.
            var records = new[]
            {
                HomesteadCost.Synthetic(1, 500_000, 500_000, 2, 30),
                HomesteadCost.Synthetic(2, -500_008, 504_000, 1, 30),
                HomesteadCost.Synthetic(3, 1_000_000, -1_000_000, 1, 30),
            }.OrderBy(r => r.Id, StringComparer.Ordinal).ToList();
            // ColdPlans must not move, as Install must plan no cells; Version must move, as the
            // layers change.
            int plansBefore = gen.Features.ColdPlans, versionBefore = gen.Features.Version;
            // The records are passed out of Id order so that the layer-order check below can only
            // pass if Install sorts them itself.
            var untidy = new[] { records[2], records[0], records[1] };
            try
            {
                HomesteadWorks.Installed installed = HomesteadWorks.Install(gen, untidy);
                // Four squares come from the first record's two plus one each for the others.
                if (installed.Laid != 3 || installed.Squares != 4 || installed.AuditDue.Count != 0)
                    return Say($"    Install reports {installed.Laid} laid, {installed.Squares} squares, {installed.AuditDue.Count} audits due (want 3, 4, 0: the stub audit is never due)");
                if (gen.Features.ColdPlans != plansBefore)
                    return Say($"    Install planned {gen.Features.ColdPlans - plansBefore} cells of country far from anyone - it asked the world for ground");
                if (gen.Features.Version <= versionBefore) return Say("    Install moved no version");
                foreach (HomesteadRecord record in records)
                {
                    var layer = gen.Features.Layer(record.LayerKey);
                    // Each layer is expected to hold one feature per square plus the single props
                    // feature, all tagged with that record's Id.
                    if (layer.Count != record.Squares.Count + 1 || layer.Any(f => f.Homestead != record.Id))
                        return Say($"    {record.Id}'s layer holds {layer.Count} features, not its squares and its props");
                    // The clear squares kept for a layer must equal the record's square rects, in
                    // the same order.
                    if (!gen.Features.ClearSquaresOf(record.LayerKey).SequenceEqual(record.SquareRects(HomesteadBook.Current.Span)))
                        return Say($"    {record.Id}'s squares are not kept clear of the wilds' places");
                }
                // The Id order, not the order given to Install, decides which layer is first.
                var laidKeys = gen.Features.LayerKeys.Where(k => k.StartsWith("homestead:", StringComparison.Ordinal)).ToList();
                if (!laidKeys.SequenceEqual(records.Select(r => r.LayerKey)))
                    return Say("    the layers are laid in the order [" + string.Join(", ", laidKeys) + "], not in Id order");

                // Laid twice, a homestead is the same.
                var laid = gen.Features.Layer(records[0].LayerKey).ToList();
                // Installing the same records again must leave the first homestead's layer equal
                // by value to what was captured before.
                HomesteadWorks.Install(gen, untidy);
                if (FeatureSwap.Diff(laid, gen.Features.Layer(records[0].LayerKey)).Changes) return Say("    laid again, a homestead differs by value");
            }
            finally
            {
                // Each record's layer and clear squares are emptied, even when a check returned
                // early.
                foreach (HomesteadRecord record in records)
                {
                    gen.Features.SetLayer(record.LayerKey, Array.Empty<WorldFeature>());
                    gen.Features.SetClearSquares(record.LayerKey, Array.Empty<RectI>());
                }
            }
            // Zero clear squares overall is expected after cleanup, so the generator must have
            // held none before the test either.
            if (gen.Features.ClearSquareCount != 0 || records.Any(r => gen.Features.Layer(r.LayerKey).Count != 0))
                return Say("    taken away, a homestead's layer or squares are still there");
            return true;
        });
        failures += EngineCheck(
            "a homestead planned on another generator of the seed, on another thread, is the same homestead (workers plan; the frame lays): by value no feature differs; four threads planning at once with the new layer active on each alone read and write nothing shared", () =>
        {
            // The second generator comes from FreshEngineWorld; the two must plan the record
            // identically.
            TerrainGenerator gen = EngineWorld(), otherGen = FreshEngineWorld();
            HomesteadRecord record = EngineRecord(0, 2, 12);
            var mine = HomesteadPlanner.Plan(record, gen, ShippedPlans.Instance, false);
            var others = HomesteadPlanner.Plan(record, otherGen, ShippedPlans.Instance, false);
            if (FeatureSwap.Diff(mine, others).Changes) return Say("    two generators of one seed plan the same record differently");

            int versionBefore = gen.Features.Version;
            // Each worker writes only its own slot of results, so the array needs no lock.
            var results = new HomesteadWorks.Prepared[4];
            Parallel.For(0, 4, new ParallelOptions { MaxDegreeOfParallelism = 4 },
                i => results[i] = HomesteadWorks.Prepare(gen, record)); // HR31
            // Prepare must leave the shared planner's Version unchanged and lay no layer under the
            // record's key.
            if (gen.Features.Version != versionBefore || gen.Features.Layer(record.LayerKey).Count != 0)
                return Say("    a worker's Prepare changed the planner it only reads");
            for (int i = 1; i < 4; i++)
                if (FeatureSwap.Diff(results[0].Features, results[i].Features).Changes)
                    return Say($"    worker {i} planned a different homestead from worker 0");
            // HR31: a live commit carries its props' ground, worked out with the NEW layer active
            // on the worker's own thread - that is the answer the laid world gives afterwards.
            var liveProps = results[0].Features.OfType<VillagePropFeature>().Single().PropHeights;
            // A Prepare result is expected to carry one height per prop, unlike the load plan in
            // the first test.
            if (liveProps == null || liveProps.Count != results[0].Features.OfType<VillagePropFeature>().Single().Props.Count)
                return Say("    a live commit's props carry no heights (worked out on the worker)");
            // After laying the prepared features, each carried height must equal what GetHeight
            // returns for that prop's cell.
            gen.Features.SetLayer(record.LayerKey, results[0].Features);
            try
            {
                var laid = results[0].Features.OfType<VillagePropFeature>().Single();
                for (int i = 0; i < laid.Props.Count; i++)
                    if (laid.PropHeights![i] != gen.GetHeight(laid.Props[i].X, laid.Props[i].Z))
                        return Say($"    prop {i} was given ground {laid.PropHeights[i]} and the laid world says {gen.GetHeight(laid.Props[i].X, laid.Props[i].Z)}");
            }
            finally { gen.Features.SetLayer(record.LayerKey, Array.Empty<WorldFeature>()); }
            return true;
        });
        failures += EngineCheck(
            "the props' ground is worked out with the NEW layer active on the worker's own thread alone (HR31): a feature that raises the ground under a prop is in the height the worker carries; the shared planner still says the old ground while the worker works and after; another thread never sees the worker's layer", () =>
        {
            TerrainGenerator gen = EngineWorld();
            HomesteadRecord record = EngineRecord(31, 1, 4);
            // The context is kept so the same one can be passed to WithPropHeights below.
            var context = new HomesteadPlanContext(record, gen, ShippedPlans.Instance, HomesteadBook.Current);
            var features = HomesteadPlanner.Plan(context, false);
            // Index 1 is the first owner prop, since index 0 is the Desk.
            var placed = ((VillagePropFeature)features[^1]).Props[1]; // owner prop 1: props[0] is the Desk
            // The rect reaches three cells each side of the prop, and the raise of 9 is what the
            // height checks below add to the old ground.
            var raise = new RaiseFeature(new RectI(placed.X - 3, placed.Z - 3, placed.X + 3, placed.Z + 3), 9)
            { Homestead = record.Id };
            // The raise goes in just before the last feature, so the props stay last.
            features.Insert(features.Count - 1, raise); // before the props
            int before = gen.GetHeight(placed.X, placed.Z);

            int heightInside;
            // Disposing the scope at the end of the using block is what must remove the layer; the
            // checks after it confirm nothing remains.
            using (gen.Features.WithLayerOnThisThread(record.LayerKey, features))
            {
                if (gen.GetHeight(placed.X, placed.Z) != before + 9)
                    return Say("    FLOOR: the raise does not raise the ground under the prop on the thread it is active on");
                // Task.Run reads the height on a pool thread while this thread still has the layer
                // active; that read must see the old ground.
                heightInside = Task.Run(() => gen.GetHeight(placed.X, placed.Z)).GetAwaiter().GetResult();
            }
            if (heightInside != before)
                return Say($"    another thread saw the worker's layer ({heightInside}, the planner's own is {before})");

            // The height carried for prop 1 must include the raise, for example before + 9.
            var props = HomesteadPlanner.WithPropHeights(context, features).OfType<VillagePropFeature>().Single();
            if (props.PropHeights is not { } heights || heights[1] != before + 9)
                return Say($"    the height carried for the prop under the raise is {props.PropHeights?[1]}, the world once the layer is laid says {before + 9}");
            // Once the scope has ended, this thread must again read the old ground and the shared
            // planner must hold no layer for the record.
            if (gen.GetHeight(placed.X, placed.Z) != before || gen.Features.Layer(record.LayerKey).Count != 0)
                return Say("    the worker's layer outlived the work, or reached the planner it only borrows from");
            // The Desk is expected to lie outside the raise, so its carried height must match the
            // shared world's ground.
            return heights[0] == gen.GetHeight(props.Props[0].X, props.Props[0].Z)
                || Say("    a prop nothing raises carries another ground than the world's");
        });
        failures += EngineCheck(
            "a homestead's lamps glow after a load (HR28, the groundAt that is never null): laid before any ground, the first chunk made over a lamp has its fire stamped as light - a lamp whose feature was given no ground to stand on lights nothing", () =>
        {
            // A fresh generator is used, and the test chunk is generated only after Install.
            TerrainGenerator gen = FreshEngineWorld();
            // The test adds a single lamp prop; it supplies the only flame the checks look for.
            HomesteadRecord record = EngineRecord(0, 1, 0);
            // The first asset whose OpenAirGlow at rotation 0 is non-empty is chosen; an empty
            // string means none was found.
            string lantern = HomesteadCost.PropAssets.FirstOrDefault(a => DungeonFeature.OpenAirGlow(a, 0).Count > 0) ?? "";
            if (lantern.Length == 0) return Say("    FLOOR: none of the synthetic homestead's assets burns a flame");
            record.Plan.Props.Add(new PlacedProp { Asset = lantern, X = 60, Z = 60, Rotation = 0 });
            HomesteadWorks.Install(gen, new[] { record });
            // The prop's world cell is the founder position plus its record offset of 60, 60.
            int x = record.FounderX + 60, z = record.FounderZ + 60;
            var (ox, oy, oz) = DungeonFeature.OpenAirGlow(lantern, 0)[0];
            // The flame sits at the glow offset from the prop's cell, vertically one above the
            // ground plus oy.
            var anchor = (x + ox, gen.GetHeight(x, z) + 1 + oy, z + oz);
            var layer = gen.Features.Layer(record.LayerKey).OfType<VillagePropFeature>().Single();
            // Flames must report the anchor, which needs the laid feature to know the ground under
            // the lamp.
            if (!layer.Flames().Contains(anchor))
                return Say($"    the {lantern} burns no flame at {anchor} after Install - the feature has no ground to stand it on");
            // FloorDiv by 32 picks the chunk, and & 31 the cell within it; for x = −5 that is
            // chunk −1 and cell 27, since −32 + 27 = −5.
            var pos = new ChunkPos(VoxelWorld.FloorDiv(anchor.Item1, 32), VoxelWorld.FloorDiv(anchor.Item2, 32), VoxelWorld.FloorDiv(anchor.Item3, 32));
            var chunk = new Chunk(pos);
            // Generating the chunk is what must stamp the flame's cell as Glow.
            gen.Generate(chunk);
            var lit = chunk.Get(anchor.Item1 & 31, anchor.Item2 & 31, anchor.Item3 & 31);
            return lit == BlockType.Glow || Say($"    the flame's cell {anchor} of the {lantern} is {lit}, not light");
        });
        // The sum of all seven EngineCheck results is returned.
        return failures;
    }

    /// <summary>
    /// A cottage from the shipped library in the plains style.
    /// </summary>
    private static StructureFeature Cottage(TerrainGenerator g, int centreX, int centreZ, int groundY = 120, int rotation = 0, string name = "cottage_small")
        => new(StructureLibrary.Prefab(name, BuildStyle.ForBiome(Biome.Plains)) ?? throw new InvalidOperationException(name + " is not shipped"), g, centreX, centreZ, groundY, rotation, (ulong)(centreX * 31 + centreZ) | 1UL);
}
