/*
 * Checks that committing homestead changes to a live voxel world rebuilds exactly the ground it
 * should. Each check builds fresh terrain generators and one or more `VoxelWorld`s over them, lays
 * homestead records through `HomesteadWorks`, and compares the result against ground generated
 * from scratch, against per-column digests, or against block overrides and retell timings. The
 * scene classes hold a check's shared locals, so their helper methods can read the spot, span and
 * chosen tree. Those fields must be filled before `MakeRecord` or `FeaturesFor` run. A check
 * returns true on success, or the result of `HomesteadSelfTest.Say` with a message at the first
 * failed step.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Numerics;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    private sealed partial class Checks
    {
        /// <summary>
        /// Claims a homestead with its cottage standing and no trees cleared, then commits a second
        /// version with the cottage down and trees cleared. It checks that the live world now
        /// matches, voxel for voxel, a world generated fresh with the final layer. It also checks
        /// that trunks rooted in the cleared cells of bare ground are gone from the live world.
        /// </summary>
        internal bool ClearedTreesStayCleared()
        {
            // `MakeRecord` and `Prepare` read `fx`, `fz`, `span` and `tree` from the scene, so all
            // four are set before the first record is made.
            var scene = new ClearingScene();
            var spot = HomesteadSelfTest.EngineSpot();
            scene.fx = spot.Item1;
            scene.fz = spot.Item2;
            // There are two separate generators: `atMade` feeds the live world that receives
            // commits, while `atCleared` is handed the final layer directly and so never sees the
            // claim.
            var atMade = HomesteadSelfTest.FreshEngineWorld();
            var atCleared = HomesteadSelfTest.FreshEngineWorld();
            scene.span = HomesteadBook.Current.Span;
            // The box is inclusive: with fx = 100 and span = 256 it runs from 100 to 355.
            var box = new RectI(scene.fx, scene.fz, scene.fx + scene.span - 1, scene.fz + scene.span - 1);
            var around = box.Expanded(40);
            var middle = (X: scene.fx + scene.span / 2, Z: scene.fz + scene.span / 2);
            // The camera point sits over the middle cell's centre, 6 blocks above the ground
            // there.
            var closeUp = new Vector3(middle.X + 0.5f, atMade.GetHeight(middle.X, middle.Z) + 6f, middle.Z + 0.5f);
            int minName = int.MaxValue, maxName = int.MinValue;
            // Heights are sampled on an 8-block grid, so extremes between samples can be missed;
            // the floor and ceiling below add padding for that.
            for (int z = around.MinZ; z <= around.MaxZ; z += 8)
            for (int x = around.MinX; x <= around.MaxX; x += 8)
            {
                int height = atMade.GetHeight(x, z);
                minName = Math.Min(minName, height);
                maxName = Math.Max(maxName, height);
            }
            // The vertical compare range runs 6 below the lowest sample to 50 above the highest,
            // clamped to 0..511; with samples 64..120 it is 58..170.
            int floor = Math.Max(0, minName - 6), ceiling = Math.Min(511, maxName + 50);
            var before = new VoxelWorld(null!, atMade, viewChunks: 6);
            try
            {
                // The four corners of the compare area plus its middle, each at ground height, are
                // handed to `EnginePump`; a false return fails the check.
                var probes = new (int, int, int)[]
                {
                    (around.MinX, atMade.GetHeight(around.MinX, around.MinZ), around.MinZ),
                    (around.MaxX, atMade.GetHeight(around.MaxX, around.MinZ), around.MinZ),
                    (around.MinX, atMade.GetHeight(around.MinX, around.MaxZ), around.MaxZ),
                    (around.MaxX, atMade.GetHeight(around.MaxX, around.MaxZ), around.MaxZ),
                    (middle.X, atMade.GetHeight(middle.X, middle.Z), middle.Z),
                };
                if (!HomesteadSelfTest.EnginePump(before, closeUp, probes))
                    return HomesteadSelfTest.Say("    the live world's bare ground never came in");
                int darkest = 0;
                (int, int)? heart = null;
                // Finds the thickest tree on a 6-block grid kept 12 blocks in from the homestead
                // edge. It counts tree-part voxels from the lowest sampled height to 30 above the
                // highest, and a strict greater-than keeps the first column on ties.
                for (int z = scene.fz + 12; z < scene.fz + scene.span - 12; z += 6)
                for (int x = scene.fx + 12; x < scene.fx + scene.span - 12; x += 6)
                {
                    int parts = 0;
                    for (int y = minName; y <= maxName + 30; y++)
                        if (Blocks.IsTreePart(before.GetBlock(x, y, z))) parts++;
                    if (parts > darkest) { darkest = parts; heart = (x, z); }
                }
                // With no tree voxel found anywhere, `heart` stays null and the clearing is laid
                // 30 blocks east and south of the middle instead.
                scene.tree = heart ?? (middle.X + 30, middle.Z + 30);
                Console.WriteLine($"    (the bare ground: heights {minName}..{maxName}; the thickest tree at {scene.tree}, {darkest} voxels of it in the column)");
                // Both versions must share one Id, or the second commit would be a different
                // homestead rather than a change of the first.
                var made = scene.MakeRecord(false);
                var again = scene.MakeRecord(true);
                if (made.Id != again.Id)
                    return HomesteadSelfTest.Say("    FLOOR: the two versions are two homesteads");
                // The claim keeps the cottage standing and leaves the trees, and it is committed
                // into the live world before the change is prepared against it.
                var claimed = scene.Prepare(atMade, made, true, false);
                HomesteadWorks.Commit(before, claimed);
                if (!HomesteadSelfTest.EnginePump(before, closeUp, probes))
                    return HomesteadSelfTest.Say("    the live world never settled after the claim");
                // Taking the cottage down while clearing must show in the swap as exactly one
                // footprint gone and none come.
                var taken = scene.Prepare(atMade, again, false, true);
                if (taken.Swap.Gone.Count != 1 || taken.Swap.Came.Count != 0)
                    return HomesteadSelfTest.Say($"    FLOOR: taking the building down is {taken.Swap.Gone.Count} footprints gone, {taken.Swap.Came.Count} come");
                var remade = HomesteadWorks.Commit(before, taken);
                if (!HomesteadSelfTest.EnginePump(before, closeUp, probes))
                    return HomesteadSelfTest.Say("    the live world never settled after the change");
                Console.WriteLine($"    (the change remade {remade.Columns} chunk columns)");
                // The fresh generator receives the final layer and its clear squares directly,
                // with no commit, so `engineered` is ground laid first rather than made again.
                var groundNow = scene.GroundFeatures(atCleared, again, false, true);
                atCleared.Features.SetLayer(again.LayerKey, groundNow);
                atCleared.Features.SetClearSquares(again.LayerKey, again.SquareRects(scene.span));
                var engineered = new VoxelWorld(null!, atCleared, viewChunks: 6);
                try
                {
                    if (!HomesteadSelfTest.EnginePump(engineered, closeUp, probes))
                        return HomesteadSelfTest.Say("    the fresh world never came in");
                    // Before comparing, both worlds must be loaded at ground height on the 8-block
                    // grid, so that neither is compared while unloaded.
                    for (int z = around.MinZ; z <= around.MaxZ; z += 8)
                    for (int x = around.MinX; x <= around.MaxX; x += 8)
                    {
                        int y = atCleared.GetHeight(x, z);
                        if (!before.IsLoaded(x, y, z) || !engineered.IsLoaded(x, y, z))
                            return HomesteadSelfTest.Say($"    the ground at ({x}, {y}, {z}) is not loaded in both worlds");
                    }
                    // Every voxel in the compare area between floor and ceiling is compared;
                    // `worst` keeps the first difference found, because `??=` assigns only once.
                    long same = 0, differing = 0;
                    (int X, int Y, int Z, BlockType A, BlockType B)? worst = null;
                    for (int z = around.MinZ; z <= around.MaxZ; z++)
                    for (int x = around.MinX; x <= around.MaxX; x++)
                    for (int y = floor; y <= ceiling; y++)
                    {
                        var made2 = before.GetBlock(x, y, z);
                        var again2 = engineered.GetBlock(x, y, z);
                        if (made2 == again2) { same++; continue; }
                        differing++;
                        worst ??= (x, y, z, made2, again2);
                    }
                    if (differing > 0)
                        return HomesteadSelfTest.Say($"    {differing} voxels of {same + differing} differ between ground made again and ground laid first; the first at {worst}");
                    int planted = 0, survived = 0, torn = 0, freed = 0;
                    // A third world over untouched terrain with no layer shows the trees as the
                    // bare ground grows them.
                    var unmade = new VoxelWorld(null!, HomesteadSelfTest.FreshEngineWorld(), viewChunks: 6);
                    try
                    {
                        if (!HomesteadSelfTest.EnginePump(unmade, closeUp, probes))
                            return HomesteadSelfTest.Say("    the bare world never came in");
                        // The clearing runs are plan-local, so they are shifted by the homestead
                        // corner into world coordinates.
                        var cleared = RunSet.FromRuns(again.Plan.TreeClear, scene.fx, scene.fz);
                        for (int z = box.MinZ; z <= box.MaxZ; z++)
                        for (int x = box.MinX; x <= box.MaxX; x++)
                        {
                            if (!cleared.Contains(x, z)) continue;
                            // A cell counts for trunks only if the four points 2 blocks away
                            // diagonally are also cleared, which keeps cells at the clearing's
                            // edge out.
                            bool standing = cleared.Contains(x - 2, z - 2) && cleared.Contains(x + 2, z - 2) && cleared.Contains(x - 2, z + 2) && cleared.Contains(x + 2, z + 2);
                            int ground = atCleared.GetHeight(x, z);
                            // `planted` and `survived` count cells, not trees: one trunk near
                            // several inner cells is counted once per cell.
                            if (standing && HomesteadSelfTest.TrunkNear(unmade, x, z, ground)) planted++;
                            if (standing && HomesteadSelfTest.TrunkNear(before, x, z, ground)) survived++;
                            // Tree voxels in every cleared cell are tallied in the bare world
                            // (`freed`) and in the live world (`torn`) over the same height range.
                            for (int y = minName; y <= maxName + 30; y++)
                            {
                                if (Blocks.IsTreePart(unmade.GetBlock(x, y, z))) freed++;
                                if (Blocks.IsTreePart(before.GetBlock(x, y, z))) torn++;
                            }
                        }
                        // With fewer than 3 trunk cells in bare ground there is too little to
                        // test, so the check stops here.
                        if (planted < 3)
                            return HomesteadSelfTest.Say($"    FLOOR: only {planted} trees are rooted in the columns that were cleared, in the bare ground - nothing to prove");
                        if (survived != 0)
                            return HomesteadSelfTest.Say($"    {survived} trees are still rooted in the cleared columns ({planted} were, bare)");
                        // The live world must hold fewer tree voxels in the cleared cells than the
                        // bare world does.
                        if (torn >= freed)
                            return HomesteadSelfTest.Say($"    clearing took no tree part out of the cleared columns ({torn} of {freed})");
                        return true;
                    }
                    finally { unmade.Dispose(); }
                }
                finally { engineered.Dispose(); }
            }
            finally { before.Dispose(); }
        }

        /// <summary>
        /// For a claim and then five kinds of change, checks that every chunk column whose freshly
        /// generated ground differs is among the columns the commit rebuilds. Each change is undone
        /// by recommitting the claim, and the undo must cover the same columns.
        /// </summary>
        internal bool ChangesRemakeTheirColumns()
        {
            var scene = new ColumnScene();
            var spot = HomesteadSelfTest.EngineSpot();
            scene.fx = spot.Item1;
            scene.fz = spot.Item2;
            scene.terrain = HomesteadSelfTest.FreshEngineWorld();
            scene.span = HomesteadBook.Current.Span;
            // The live world only receives commits here; the column digests come from
            // `terrain.Generate`, not from the world's loaded chunks.
            scene.world = new VoxelWorld(null!, scene.terrain, viewChunks: 1);
            try
            {
                // The scan area is two spans wide in x, so it takes in the second square and the
                // moved farm plot at fx + span, plus 64 blocks of margin.
                var crops = new RectI(scene.fx - 64, scene.fz - 64, scene.fx + 2 * scene.span - 1 + 64, scene.fz + scene.span - 1 + 64);
                int minName = int.MaxValue, maxName = int.MinValue;
                for (int z = crops.MinZ; z <= crops.MaxZ; z += 8)
                for (int x = crops.MinX; x <= crops.MaxX; x += 8)
                {
                    int height = scene.terrain.GetHeight(x, z);
                    minName = Math.Min(minName, height);
                    maxName = Math.Max(maxName, height);
                }
                // Chunk layers are 32 blocks tall; with heights 70..130 this gives layers
                // FloorDiv(54, 32) = 1 through FloorDiv(178, 32) = 5, clamped to 0..15.
                scene.cy0 = Math.Max(0, VoxelWorld.FloorDiv(minName - 16, 32));
                scene.cy1 = Math.Min(15, VoxelWorld.FloorDiv(maxName + 48, 32));
                scene.keys = new List<(int Cx, int Cz)>();
                // The keys cover every chunk column that overlaps the scan area.
                for (int cz = VoxelWorld.FloorDiv(crops.MinZ, 32); cz <= VoxelWorld.FloorDiv(crops.MaxZ, 32); cz++)
                for (int cx = VoxelWorld.FloorDiv(crops.MinX, 32); cx <= VoxelWorld.FloorDiv(crops.MaxX, 32); cx++) scene.keys.Add((cx, cz));
                scene.trees = new ConcurrentDictionary<(int, int), int>();
                var clock = Stopwatch.StartNew();
                // The bare scan also fills `trees`, so the clearing is laid round the block column
                // with the most tree voxels, or 30 blocks off centre when there are none.
                var bare = scene.ScanColumns(true);
                scene.tree = scene.trees.IsEmpty ? (scene.fx + scene.span / 2 + 30, scene.fz + scene.span / 2 + 30) : scene.trees.MaxBy(t => t.Value).Key;
                scene.cottage = HomesteadSelfTest.Cottage(scene.terrain, scene.fx + 36, scene.fz + 150, scene.terrain.NaturalHeight(scene.fx + 36, scene.fz + 150), 0, "cottage_small");
                // Each plot has 616 cells, 28 to a row in 22 rows.
                scene.plotHere = new FarmPlotFeature([.. Enumerable.Range(0, 616).Select(scene.PlotHereCell)], null);
                scene.plotThere = new FarmPlotFeature([.. Enumerable.Range(0, 616).Select(scene.PlotThereCell)], null);

                // The claim has the lamp, the trees cleared at `tree`, one square and the cottage;
                // its scan `blocks` is the baseline every later change is measured from.
                var merchant = scene.MakeRecord(true, false, false);
                var wentOver = scene.FeaturesFor(merchant, true, false);
                var done = scene.CommitChange(merchant, wentOver);
                var blocks = scene.ScanColumns(false);
                // A column counts as changed when its digest differs from the bare scan, and each
                // must fall within the commit's ground rectangles taken with a margin of 0.
                var touched = HomesteadSelfTest.ColumnsChanged(bare, blocks);
                if (touched.Count == 0) return HomesteadSelfTest.Say("    FLOOR: the homestead claimed changes no chunk column");
                if (!touched.IsSubsetOf(HomesteadSelfTest.ColumnsOf(done.Ground, 0)))
                    return HomesteadSelfTest.Say($"    the claim changes {touched.Except(HomesteadSelfTest.ColumnsOf(done.Ground, 0)).Count()} chunk columns its commit does not make again (of {touched.Count})");

                // `MustChange` is false for the moved plot and the added square, so for those a
                // change in no column is not a failure.
                var onTheRun = new (string Label, HomesteadRecord Current, List<WorldFeature> ToBe, bool MustChange)[]
                {
                    ("a building taken down", merchant, scene.FeaturesFor(merchant, false, false), true),
                    ("a farm plot moved", merchant, scene.FeaturesFor(merchant, true, true), false),
                    ("the cleared trees moved", scene.MakeRecord(true, true, false), scene.FeaturesFor(scene.MakeRecord(true, true, false), true, false), true),
                    ("a lamp lifted", scene.MakeRecord(false, false, false), scene.FeaturesFor(scene.MakeRecord(false, false, false), true, false), true),
                    ("a square added", scene.MakeRecord(true, false, true), scene.FeaturesFor(scene.MakeRecord(true, false, true), true, false), false),
                };
                var sizes = new List<string>();
                // Order matters in each pass: commit the change, scan, then recommit the claim.
                // The scan must come before the restore, and the restore leaves the next case
                // starting from the claimed ground.
                foreach (var (label, current, toBe, mustChange) in onTheRun)
                {
                    var commit = scene.CommitChange(current, toBe);
                    var madeNow = scene.ScanColumns(false);
                    var madeAgain = scene.CommitChange(merchant, wentOver);
                    var anywhere = HomesteadSelfTest.ColumnsChanged(blocks, madeNow);
                    sizes.Add($"{label} {anywhere.Count}/{commit.Columns}");
                    if (mustChange && anywhere.Count == 0) return HomesteadSelfTest.Say($"    FLOOR: {label} changes no chunk column - nothing to prove");
                    var notRedone = anywhere.Except(HomesteadSelfTest.ColumnsOf(commit.Ground, 0)).ToList();
                    // The change's commit must rebuild every column it changed.
                    if (notRedone.Count > 0) return HomesteadSelfTest.Say($"    {label}: {notRedone.Count} of the {anywhere.Count} chunk columns it changes are not made again by its commit (first {notRedone[0]}) - the diff is too tight");
                    // The restoring commit is checked on the same columns, since changing them
                    // back needs them rebuilt as well.
                    notRedone = anywhere.Except(HomesteadSelfTest.ColumnsOf(madeAgain.Ground, 0)).ToList();
                    if (notRedone.Count > 0) return HomesteadSelfTest.Say($"    {label}, undone: {notRedone.Count} of the {anywhere.Count} chunk columns it changes back are not made again (first {notRedone[0]}) - the diff is too tight");
                }
                // After the last restore, every column must again match the claim's scan.
                var again = scene.ScanColumns(false);
                Console.WriteLine($"    (changed / made again, chunk columns: claim {touched.Count}/{done.Columns}, {string.Join(", ", sizes)}; {scene.keys.Count} columns x {scene.cy1 - scene.cy0 + 1} layers a pass, {clock.Elapsed.TotalSeconds:0.0} s)");
                return HomesteadSelfTest.ColumnsChanged(blocks, again).Count == 0 || HomesteadSelfTest.Say("    the homestead laid again does not make the ground it made the first time");
            }
            finally { scene.world.Dispose(); }
        }

        /// <summary>
        /// Checks that removing a building forgets the block edits inside its footprint and nowhere
        /// else, and that putting one up forgets them too. It also checks that `HomesteadRetells`
        /// hands back each ground rectangle once, after its delay.
        /// </summary>
        internal bool RemovalForgetsFootprintEdits()
        {
            var atMade = HomesteadSelfTest.FreshEngineWorld();
            var cottage = HomesteadSelfTest.Cottage(atMade, 7400, 7400, groundY: 100, rotation: 0, name: "cottage_small");
            var belongs = HomesteadSelfTest.EngineRecord(index: 13);
            using var world = new VoxelWorld(null!, atMade, viewChunks: 1);
            var footprint = new List<WorldFeature> { cottage };
            // The cottage is tagged with the record's Id and laid as its layer, so
            // `PrepareRemoval` finds it as that homestead's footprint.
            cottage.Homestead = belongs.Id;
            atMade.Features.SetLayer(belongs.LayerKey, footprint);
            // Two edits sit inside the footprint, at the centre and one cell diagonally off it,
            // and a third sits 40 blocks past its east edge.
            var door = (X: cottage.Footprint.CentreX, Y: 105, Z: cottage.Footprint.CentreZ);
            var beside = (X: cottage.Footprint.MaxX + 40, Y: 105, Z: cottage.Footprint.CentreZ);
            world.Overrides.Set(door.X, door.Y, door.Z, BlockType.Air);
            world.Overrides.Set(door.X + 1, door.Y, door.Z + 1, BlockType.Air);
            world.Overrides.Set(beside.X, beside.Y, beside.Z, BlockType.Air);
            var removal = HomesteadWorks.PrepareRemoval(atMade, belongs.Id, maxRects: int.MaxValue);
            var wasTold = new List<RectI>();
            // The forget callback records each rectangle before passing it to `ForgetOverridesIn`,
            // so the test can see what it was told.
            var done = HomesteadWorks.Commit(world, removal, forget: rect => { wasTold.Add(rect); return world.ForgetOverridesIn(rect); }, doors: null, told: null);
            // The forget callback must be handed exactly the removed footprint, and only once.
            if (wasTold.Count != 1 || wasTold[0] != cottage.Footprint)
                return HomesteadSelfTest.Say("    the door ledger is not told the footprint that went");
            // `Forgotten` must count only the two edits inside the footprint.
            if (done.Forgotten != 2) return HomesteadSelfTest.Say($"    {done.Forgotten} block edits forgotten, want the two in the footprint");
            if (world.Overrides.TryGet(door.X, door.Y, door.Z, out _) || world.Overrides.TryGet(door.X + 1, door.Y, door.Z + 1, out _))
                return HomesteadSelfTest.Say("    an edit inside the removed building survived the commit");
            if (!world.Overrides.TryGet(beside.X, beside.Y, beside.Z, out _)) return HomesteadSelfTest.Say("    an edit well outside the footprint was forgotten with it");
            // A fresh edit at the centre is forgotten when a building goes up there: the prepared
            // change is a diff from nothing to the footprint, with no squares.
            world.Overrides.Set(door.X, door.Y, door.Z, BlockType.Stone);
            var toBe = HomesteadSelfTest.EngineRecord(index: 14);
            var planted = new HomesteadWorks.Prepared(toBe.Id, toBe.LayerKey, footprint, Array.Empty<RectI>(), FeatureSwap.Diff(Array.Empty<WorldFeature>(), footprint));
            var standing = HomesteadWorks.Commit(world, planted,
                forget: rect => { wasTold.Add(rect); return world.ForgetOverridesIn(rect); });
            if (standing.Forgotten != 1 || world.Overrides.TryGet(door.X, door.Y, door.Z, out _))
                return HomesteadSelfTest.Say("    an edit in the footprint of a building put up was kept");
            // Each ground rectangle is queued with a 3-second delay. After 2 seconds nothing may
            // be laid out and all of them are still queued; after 3.5 seconds and then 13.5, each
            // must have come out once.
            var retells = new HomesteadRetells();
            retells.Add(standing.Ground, 3f);
            var laidOut = new List<RectI>();
            retells.Tick(dt: 2, laidOut.Add);
            if (laidOut.Count != 0 || retells.Count != standing.Ground.Count) return HomesteadSelfTest.Say("    the far country was told again before its time");
            retells.Tick(dt: 1.5f, laidOut.Add);
            retells.Tick(dt: 10, laidOut.Add);
            // Both layers are emptied before the final verdict is computed.
            atMade.Features.SetLayer(belongs.LayerKey, Array.Empty<WorldFeature>());
            atMade.Features.SetLayer(toBe.LayerKey, Array.Empty<WorldFeature>());
            // Both lists are sorted by MinX and then MinZ so retell order does not matter, and
            // `&&` binds before `||`, so `Say` runs only when either condition fails.
            return laidOut.OrderBy(r => r.MinX).ThenBy(r => r.MinZ).SequenceEqual(standing.Ground.OrderBy(r => r.MinX).ThenBy(r => r.MinZ))
                && retells.Count == 0 || HomesteadSelfTest.Say("    the far country is not told each rectangle once, after the retell time");
        }
    }

    /// <summary>
    /// The locals of <see cref="Checks.ClearedTreesStayCleared"/>: where the homestead lies, how
    /// wide it is, and the tree its clearing is laid round.
    /// </summary>
    private sealed class ClearingScene
    {
        /// <summary>
        /// `fx` and `fz` are the homestead's corner in world blocks, `span` is its width, and
        /// `tree` holds world x and z.
        /// </summary>
        public int fx, fz, span;
        public (int, int) tree;

        /// <summary>
        /// The homestead at (fx, fz): one square, trees cleared 12 blocks round the thickest tree,
        /// and a small cottage in the middle. Both versions carry one Id; the second has the
        /// cottage taken down.
        /// </summary>
        public HomesteadRecord MakeRecord(bool takenDown)
        {
            // The fourth argument is the square count, one here; any tree clearing the synthetic
            // record carries is dropped before the clearing is laid.
            var record = HomesteadCost.Synthetic(0, fx, fz, 1, 0);
            record.Plan.TreeClear.Clear();
            // The clearing is laid in plan-local coordinates, clamped to the square: a tree at fx
            // + 5 gives x0 = 0 and x1 = 17, so runs 18 cells wide. Rows are skipped when the tree
            // lies too far outside for any cell to remain.
            int x0 = Math.Max(0, tree.Item1 - fx - 12), x1 = Math.Min(span - 1, tree.Item1 - fx + 12);
            for (int z = Math.Max(0, tree.Item2 - fz - 12); z <= Math.Min(span - 1, tree.Item2 - fz + 12); z++)
                if (x1 >= x0) record.Plan.TreeClear.Add(new CellRun(z, x0, x1 - x0 + 1));
            // The cottage stands at the centre of the plan.
            if (!takenDown) record.Plan.Buildings.Add(new PlacedBuilding { Plan = "cottage_small", X = span / 2, Z = span / 2 });
            return record;
        }

        /// <summary>
        /// The record's features: its building only while it is standing, its tree clearing only
        /// once it is cleared.
        /// </summary>
        public List<WorldFeature> GroundFeatures(TerrainGenerator g, HomesteadRecord record, bool standing, bool cleared)
        {
            // The record is copied, so clearing buildings or trees here leaves the caller's record
            // as it was.
            var laid = record.Copy();
            if (!standing) laid.Plan.Buildings.Clear();
            if (!cleared) laid.Plan.TreeClear.Clear();
            return HomesteadPlanner.Plan(laid, g, PlainResolver(null));
        }

        /// <summary>The change to lay, with how it differs from what the terrain holds now.</summary>
        public HomesteadWorks.Prepared Prepare(TerrainGenerator g, HomesteadRecord record, bool standing, bool cleared) =>
            HomesteadWorks.Rebased(g, new HomesteadWorks.Prepared(record.Id, record.LayerKey,
                GroundFeatures(g, record, standing, cleared), record.SquareRects(span)), out _)!;
    }

    /// <summary>
    /// The locals of <see cref="Checks.ChangesRemakeTheirColumns"/>: the homestead's spot, the
    /// terrain and live world, the chunk columns and layers scanned, the tree counts of the bare
    /// scan, and the cottage and two farm plots the changes move about.
    /// </summary>
    private sealed class ColumnScene
    {
        /// <summary>
        /// `cy0` and `cy1` are the inclusive range of chunk layers each scan generates.
        /// </summary>
        public int fx, fz, span, cy0, cy1;
        public TerrainGenerator terrain = null!;
        public VoxelWorld world = null!;
        public List<(int Cx, int Cz)> keys = null!;
        public ConcurrentDictionary<(int, int), int> trees = null!;
        public (int, int) tree;
        public StructureFeature cottage = null!;
        public FarmPlotFeature plotHere = null!, plotThere = null!;

        /// <summary>
        /// One digest per scanned chunk column of freshly generated ground, over layers cy0..cy1;
        /// the bare scan also counts each block column's tree voxels into <see cref="trees"/>.
        /// </summary>
        public Dictionary<(int Cx, int Cz), ulong> ScanColumns(bool bare)
        {
            // Each parallel iteration writes only its own slot, while the shared tree counts use a
            // concurrent dictionary.
            var digests = new ulong[keys.Count];
            Parallel.For(0, keys.Count, k =>
            {
                // Layer digests are folded with FNV-style xor-and-multiply, so the column digest
                // depends on the layer order as well as the content.
                ulong d = 14695981039346656037UL;
                // The tree tally for a column is indexed x + z * Chunk.Size and summed over every
                // layer, so it counts the whole column's tree voxels.
                var parts = bare ? new int[Chunk.Size * Chunk.Size] : null;
                for (int cy = cy0; cy <= cy1; cy++)
                {
                    var made = new Chunk(new ChunkPos(keys[k].Cx, cy, keys[k].Cz));
                    terrain.Generate(made);
                    d = (d ^ ChunkDigest(made)) * 1099511628211UL;
                    if (parts == null) continue;
                    for (int y = 0; y < Chunk.Size; y++)
                    for (int z = 0; z < Chunk.Size; z++)
                    for (int x = 0; x < Chunk.Size; x++)
                        if (Blocks.IsTreePart(made.Get(x, y, z))) parts[x + z * Chunk.Size]++;
                }
                digests[k] = d;
                if (parts == null) return;
                for (int i = 0; i < parts.Length; i++)
                    if (parts[i] > 0) trees[(keys[k].Cx * Chunk.Size + i % Chunk.Size, keys[k].Cz * Chunk.Size + i / Chunk.Size)] = parts[i];
            });
            // Digests are returned keyed by chunk column, in the same shape for every scan, so
            // `ColumnsChanged` can match scans column by column.
            return keys.Select((key, i) => (key, i)).ToDictionary(p => p.key, p => digests[p.i]);
        }

        /// <summary>
        /// The homestead at (fx, fz): a lamp by the desk or none, trees cleared 12 blocks round the
        /// largest tree or 20 blocks east of it, and one square or two.
        /// </summary>
        public HomesteadRecord MakeRecord(bool lamp, bool treesMoved, bool squareAdded)
        {
            var record = HomesteadCost.Synthetic(0, fx, fz, squareAdded ? 2 : 1, 0);
            record.Plan.TreeClear.Clear();
            int shift = treesMoved ? 20 : 0;
            // Unlike in `ClearingScene`, the runs are not clamped: this gives 25 rows of 25 cells
            // centred on the tree, or starting 8 blocks east of it when moved.
            for (int z = tree.Item2 - fz - 12; z <= tree.Item2 - fz + 12; z++)
                record.Plan.TreeClear.Add(new CellRun(z, tree.Item1 - fx - 12 + shift, 25));
            // The lamp stands 6 blocks east of the plan's centre.
            if (lamp) record.Plan.Props.Add(new PlacedProp { Asset = "square_lamp", X = span / 2 + 6, Z = span / 2 });
            return record;
        }

        /// <summary>The record's features, with the cottage while it stands and one of the two plots.</summary>
        public List<WorldFeature> FeaturesFor(HomesteadRecord record, bool standing, bool plotMoved)
        {
            // The same cottage and plot objects are reused on every call, and each call sets their
            // `Homestead` to the given record's Id.
            var features = HomesteadPlanner.Plan(record, terrain, PlainResolver(null));
            var extra = new List<WorldFeature>();
            if (standing) extra.Add(cottage);
            extra.Add(plotMoved ? plotThere : plotHere);
            foreach (var feature in extra) feature.Homestead = record.Id;
            features.AddRange(extra);
            return features;
        }

        /// <summary>Lays the features as the record's layer in the live world.</summary>
        public HomesteadWorks.Done CommitChange(HomesteadRecord record, List<WorldFeature> features) =>
            HomesteadWorks.Commit(world, new HomesteadWorks.Prepared(record.Id, record.LayerKey, features, record.SquareRects(span)));

        /// <summary>Cell i of the plot that stays: 28 cells a row, 22 rows, 20 blocks in from the corner.</summary>
        public (int, int) PlotHereCell(int i) => (fx + 20 + i % 28, fz + 20 + i / 28);

        /// <summary>Cell i of the moved plot: the same shape one homestead span east.</summary>
        public (int, int) PlotThereCell(int i) => (fx + span + 20 + i % 28, fz + 20 + i / 28);
    }
}
