using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    static int RunSettlementEditorChecks()
    {
        int failed = 0;

        // --- CLONE LAYOUT gives the copy no spawn share, like a new layout ---
        failed += Check("CLONE LAYOUT starts the copy at no spawn share, like a new layout", () =>
        {
            var source = new SettlementLayout
            {
                Id = "selftest-clone-source", Name = "Clone Source", Chance = 85,
                Gates = { new SettlementLayoutCell { X = 0, Z = 120 } },
            };
            using var bench = new EditorBench(source);
            bench.Frame();

            // `default` means the screen never recorded where the button was drawn, so one `Frame`
            // has to run before the press.
            if (bench.Forge.CloneAtForChecks == default)
            {
                Console.WriteLine("    the CLONE LAYOUT button was never drawn");
                return false;
            }
            string cloned = bench.Forge.LayoutForChecks.Name;
            bench.Press(bench.Forge.CloneAtForChecks);

            var now = bench.Forge.LayoutForChecks;
            if (now == null || now.Name == cloned)
            {
                Console.WriteLine($"    pressing CLONE LAYOUT at {bench.Forge.CloneAtForChecks} made no clone");
                return false;
            }
            Console.WriteLine($"    cloned \"{cloned}\" (85%) as \"{now.Name}\" at {now.Chance}%");
            // The source layout sits at 85 percent; the copy must come back at 0 percent, as a new
            // layout does, and under a different name.
            return now.Chance == 0;
        });

        // --- THE WALL TOOL joins the place it is clicked to the place just drawn and fills the
        // line between ---
        failed += Check("the wall tool joins the points it is clicked on, and a gateway goes on the wall", () =>
        {
            using var bench = new EditorBench(new SettlementLayout { Name = "Walled" });
            bench.Forge.ModeForChecks("walls");

            bench.Click(-40, -40);
            bench.Click(GroundY, -40);
            var layout = bench.Forge.LayoutForChecks;
            var walls = layout.Walls;

            // Two clicks forty apart either side of the origin should fill every x from -40 to 40
            // inclusive, which is 81 cells. This and the `Count != 81` test below assume the
            // second click lands at x = 40.
            bool line = Enumerable.Range(-40, 81).All(x => walls.Any(c => c.X == x && c.Z == -40));
            if (!line || walls.Count != 81)
            {
                Console.WriteLine($"    two clicks forty apart drew {walls.Count} cells, {(line ? "joined" : "with gaps in the line")}");
                return false;
            }

            // The third click must start from the second click's point, not the first, so the new
            // column runs at the second click's x over z from -40 to 40.
            bench.Click(GroundY, GroundY);
            if (!Enumerable.Range(-40, 81).All(z => walls.Any(c => c.X == GroundY && c.Z == z)))
            {
                Console.WriteLine("    the third click did not join to the second");
                return false;
            }
            int beforeErase = walls.Count;

            bench.RightClick(0, -40);
            if (walls.Count >= beforeErase || walls.Any(c => c.X == 0 && c.Z == -40))
            {
                Console.WriteLine($"    a right-click on the wall left {walls.Count} of {beforeErase} cells standing");
                return false;
            }

            bench.Forge.ModeForChecks("wallgates");
            // The click is two cells inside the line, so the gate has to snap onto the wall, at z
            // = -40 and within three cells of x = 20. A gate that lands off a standing wall cell
            // fails even if it is near.
            bench.Click(20, -38);
            var gate = layout.WallGates.FirstOrDefault();
            if (layout.WallGates.Count != 1 || gate == null || gate.Z != -40
                || Math.Abs(gate.X - 20) > 3 || !walls.Any(c => c.X == gate.X && c.Z == gate.Z))
            {
                Console.WriteLine($"    a gate clicked two off the wall at (20,-38) landed at " +
                    $"({gate?.X},{gate?.Z}), which is not on the line near where it was asked for");
                return false;
            }

            // Twenty cells from the wall is too far to snap, so the gate count must stay at one.
            bench.Click(-10, 60);
            if (layout.WallGates.Count != 1)
            {
                Console.WriteLine($"    a gate clicked twenty voxels off the wall was taken anyway ({layout.WallGates.Count} gates)");
                return false;
            }

            // Undo must take back only the gateway. The wall count taken here includes the earlier
            // right-click erase, so the wall has to come back at exactly this size.
            int beforeUndo = walls.Count;
            bench.Undo();
            if (bench.Forge.LayoutForChecks.WallGates.Count != 0)
            {
                Console.WriteLine("    the gateway could not be undone");
                return false;
            }
            if (bench.Forge.LayoutForChecks.Walls.Count != beforeUndo)
            {
                Console.WriteLine($"    undoing the gateway took the wall with it ({bench.Forge.LayoutForChecks.Walls.Count} of {beforeUndo} cells)");
                return false;
            }
            Console.WriteLine($"    {beforeUndo} wall cells drawn by four clicks, a gateway snapped onto the line");
            return true;
        });

        // --- A WALL's towers stand at its corners and every so often along it, and stand either
        // side of every gateway and never in one ---
        failed += Check("a wall's towers stand at its corners, either side of every gateway, and every so often along it", () =>
        {
            var cells = new List<(int X, int Z)>();
            DrawLine(cells, -60, -60, 60, -60);
            DrawLine(cells, 60, -60, 60, 60);
            DrawLine(cells, 60, 60, -60, 60);
            DrawLine(cells, -60, 60, -60, -60);

            var gates = new List<(int X, int Z)> { (0, -60), (60, 0) };
            // Four sides of 121 cells share their corner cells, so `Distinct` is needed before
            // `Runs`. The ring then comes back as one run of 480 cells, and the bound of 470
            // leaves a little slack.
            var ringRuns = VillageWall.Runs(cells.Distinct());
            if (ringRuns.Count != 1 || ringRuns[0].Count < 470)
            {
                Console.WriteLine($"    a drawn ring came back as {ringRuns.Count} run(s) of " +
                    $"[{string.Join(", ", ringRuns.Select(r => r.Count))}] cells");
                return false;
            }

            // An untidy line still comes back in order, from one end to the other.
            var scrambled = VillageWall.Runs(Enumerable.Range(0, 60)
                .Select(i => (X: i, Z: 0)).ToList().OrderBy(c => Math.Abs(c.X - 30)).ToList());
            if (scrambled.Count != 1 || scrambled[0].Count != 60
                || Math.Abs(scrambled[0][0].X - scrambled[0][^1].X) != 59)
            {
                Console.WriteLine($"    a straight line drawn out of order came back as {scrambled.Count} run(s), " +
                    $"the first {scrambled[0].Count} long from {scrambled[0][0].X} to {scrambled[0][^1].X}");
                return false;
            }

            // Every gateway has a tower on each side of it, and none standing in it.
            var run = ringRuns[0];
            var towers = VillageWall.Towers(run, gates);
            foreach (var gate in gates)
            {
                int near = VillageWall.NearestOn(run, gate);
                var either = towers.Where(t => BesideGate(run, t, near)).ToList();
                bool before = either.Any(t => StandsBefore(run, t, near));
                bool after = either.Any(t => StandsAfter(run, t, near));
                if (!before || !after || towers.Contains(gate))
                {
                    Console.WriteLine($"    the gateway at ({gate.X},{gate.Z}) has {either.Count} tower(s) beside it" +
                        (towers.Contains(gate) ? " and one standing in the way through" : ""));
                    return false;
                }
            }

            var corners = new[] { (X: -60, Z: -60), (X: 60, Z: -60), (X: 60, Z: 60), (X: -60, Z: 60) };
            foreach (var corner in corners)
            {
                if (!towers.Any(t => Math.Max(Math.Abs(t.X - corner.X), Math.Abs(t.Z - corner.Z)) <= 3))
                {
                    Console.WriteLine($"    the corner at ({corner.X},{corner.Z}) has no tower");
                    return false;
                }
            }

            // No stretch of bare wall too long, and no two towers crowded together, judged along the run.
            var sorted = towers.Select(t => RunIndex(run, t)).OrderBy(i => i).ToList();
            // The ring closes on itself, so the first gap runs from the last tower back round
            // through index 0 to the first tower. For a 480-cell run with towers at 5 and 470 that
            // gap is 5 + (480 - 470) = 15.
            int widest = sorted[0] + (run.Count - sorted[^1]);
            for (int i = 1; i < sorted.Count; i++) widest = Math.Max(widest, sorted[i] - sorted[i - 1]);
            int closest = int.MaxValue;
            for (int i = 1; i < sorted.Count; i++) closest = Math.Min(closest, sorted[i] - sorted[i - 1]);
            // The 34 and 10 limits are judged in run indices, not straight-line distance, so a
            // corner counts as cells walked round it.
            if (widest > 34 || closest < 10)
            {
                Console.WriteLine($"    {towers.Count} towers: the widest stretch of bare wall is {widest} and the closest two are {closest} apart");
                return false;
            }

            // No tower stands inside a gatehouse's own cells.
            foreach (var gate in gates)
            {
                int near = VillageWall.NearestOn(run, gate);
                // Fifteen cells means the gate's nearest run index plus or minus 7. Cells that
                // `RunIndex` cannot place come back negative and are dropped rather than counted
                // as inside.
                var inGate = VillageWall.Standing(run, gates).Select(c => RunIndex(run, c))
                    .Where(i => i >= 0 && Math.Abs(i - near) <= 7)
                    .ToList();
                if (inGate.Count != 0)
                {
                    Console.WriteLine($"    the gateway at ({gate.X},{gate.Z}) has {inGate.Count} tower(s) standing " +
                        $"inside the gatehouse's own fifteen cells");
                    return false;
                }
            }

            Console.WriteLine($"    a {run.Count}-cell ring carries {towers.Count} towers: " +
                $"no bare stretch over {widest}, none closer than {closest}");
            return true;
        });

        // --- A VILLAGE DRAWN WITH A WALL IS PLANTED WITH ONE ---
        failed += Check("a village drawn with a wall is planted with one", () =>
        {
            string dir = Path.Combine(Path.GetTempPath(), "belnozo_walled_" + Guid.NewGuid());
            Directory.CreateDirectory(dir);
            // The override is global state. It is put back, and the layout cache reset, in
            // `finally`, so that a failure here cannot leave later checks reading this temp
            // folder.
            string before = Paths.SettlementsOverride;
            try
            {
                Paths.SettlementsOverride = dir;
                // The cache is reset both before loading and after saving, so that the generator
                // below reads the layout just saved and not one cached from the real folder.
                SettlementLayouts.Reset();
                var database = new SettlementLayoutDatabase(dir);
                database.Load();

                var layout = new SettlementLayout { Id = "walled", Name = "Walled", Chance = 100, WallsRuined = true };
                for (int x = -50; x <= 50; x++) layout.Walls.Add(new SettlementLayoutCell { X = x, Z = -50 });
                layout.WallGates.Add(new SettlementLayoutCell { X = 0, Z = -50 });
                // A road gate is placed at the same cell as the wall gate.
                layout.Gates.Add(new SettlementLayoutCell { X = 0, Z = -50 });
                database.Save(layout);
                SettlementLayouts.Reset();

                var gen = new TerrainGenerator(4242);
                var nearest = gen.Settlements.Nearest(0, 0, 6);
                if (nearest == null) { Console.WriteLine("    the world planted no village to wall"); return false; }
                var site = nearest.Value;

                var found = new List<WorldFeature>();
                gen.Features.Collect(new RectI(site.X - 160, site.Z - 160, site.X + 160, site.Z + 160), found);
                // The wall is found by its bounds covering the drawn line 50 cells north of the
                // site; a village could carry other features inside the same 320-cell square.
                var wall = found.OfType<VillageWallFeature>().FirstOrDefault(w => w.Bounds.Contains(site.X, site.Z - 50));
                if (wall == null)
                {
                    Console.WriteLine($"    {site.Name} was drawn with 101 wall cells and stands none");
                    return false;
                }
                // A wall that follows the ground can stand on more columns than there are drawn
                // cells, so only fewer columns counts as a failure.
                if (wall.ColumnCount < layout.Walls.Count)
                {
                    Console.WriteLine($"    the wall stands on {wall.ColumnCount} columns for {layout.Walls.Count} drawn cells");
                    return false;
                }
                if (!wall.Ruined)
                {
                    Console.WriteLine($"    {site.Name} was drawn with a RUINED wall and stands a kept one");
                    return false;
                }
                Console.WriteLine($"    {site.Name} stands a ruined wall of {wall.ColumnCount} columns from {layout.Walls.Count} drawn cells");
                return true;
            }
            finally
            {
                Paths.SettlementsOverride = before;
                SettlementLayouts.Reset();
                // Cleanup failure is swallowed so that a locked file cannot turn a passing check
                // into a crash.
                try { Directory.Delete(dir, true); } catch { /* best effort */ }
            }
        });

        // --- THE WALL a village is enclosed with is BUILT FROM THE KIT: plinth, body, string
        // course, and a walk behind the parapet ---
        failed += Check("a drawn wall is built out of the delivered kit: plinth, body, string course, and a walk behind the parapet", () =>
        {
            var (wall, at, ground) = StraightWall(false, null);
            if (wall.ColumnCount < 81)
            {
                Console.WriteLine($"    an 81-cell wall stands on {wall.ColumnCount} columns");
                return false;
            }

            // The wall's base at (-20, -31) is the reference height for every course below, so
            // each `rel` counts courses above the footing.
            int surface = WallBase(at, ground, -20, -31);
            if (surface == int.MinValue) { Console.WriteLine($"    no piece of wall stands at ({-20},{-31}) at all"); return false; }

            // The plinth at the base, the body above it, then the string course.
            foreach (var piece in new[] { (Low: 0, High: 1, Type: BlockType.Cobble, Name: "plinth"),
                                          (Low: 2, High: 5, Type: BlockType.Stone, Name: "body"),
                                          (Low: 6, High: 6, Type: BlockType.Cobble, Name: "string course") })
            {
                for (int rel = piece.Low; rel <= piece.High; rel++)
                    foreach (int z in new[] { -31, -30, -29 })
                        if (at(-20, surface + rel, z) != piece.Type)
                        { Console.WriteLine($"    the {piece.Name} at ({-20},{surface + rel},{z}) is {at(-20, surface + rel, z)}, not {piece.Type}"); return false; }
            }

            // The wall-walk behind the parapet: open above the deck, with a deck under it.
            int cells = 0;
            for (int x = -27; x <= -9; x++)
            {
                int s = WallBase(at, ground, x, -31);
                // The deck is course 6 in the middle row, and courses 7 to 10 above it must be air
                // for the walk to be usable. The 19 cells from -27 to -9 are all required.
                for (int rel = 7; rel < 11; rel++)
                    if (at(x, s + rel, -30) != BlockType.Air)
                    { Console.WriteLine($"    the wall-walk is blocked at ({x},{s + rel},{-30})"); return false; }
                if (at(x, s + 6, -30) == BlockType.Air)
                { Console.WriteLine($"    the wall-walk has no deck under it at ({x},{-30})"); return false; }
                cells++;
            }
            if (cells < 19)
            { Console.WriteLine($"    only {cells} cells of walk were read"); return false; }

            // The parapet and the kerb are solid either side of the walk.
            foreach (int rel in new[] { 7, 8 })
            {
                if (at(-20, surface + rel, -31) == BlockType.Air || at(-20, surface + rel, -29) == BlockType.Air)
                { Console.WriteLine($"    the parapet or the kerb has air in it {rel} courses up at {-20}"); return false; }
            }
            // Course 11 over the outer row must be air, so the kit's piece sets the curtain height
            // at ten courses above the base.
            if (at(-20, surface + 11, -31) != BlockType.Air)
            { Console.WriteLine($"    the curtain stands taller than the piece it is built from"); return false; }

            // And the footing taken off the ground.
            if (at(-20, surface - 1, -31) == BlockType.Air)
            { Console.WriteLine($"    the wall's footing leaves daylight under it"); return false; }

            // A control cell far past the drawn line must hold no stone at the wall's height.
            if (at(-80, surface, -30) != BlockType.Air)
            { Console.WriteLine($"    stone stands where no wall was drawn"); return false; }

            Console.WriteLine($"    {wall.PieceCount} pieces on {wall.ColumnCount} columns: plinth, body and " +
                $"string course from {surface}, {cells} cells of walk open behind the parapet");
            return true;
        });

        // --- THE CURTAIN'S MERLONS: a CRENELLATED PARAPET, one period across every seam ---
        failed += Check("the curtain's merlons keep one period across every seam, and they face out of the village", () =>
        {
            var (_, at, ground) = StraightWall(false, null);
            var rows = new cvq { Ground = ground, At = at };

            // How high the parapet tops out at each cell, above the curtain's base.
            var top = new Dictionary<int, int>();
            for (int x = -27; x <= -9; x++)
            {
                int surface = CurtainBase(at, ground, x);
                int parapetTop = HighestSolid(x, -31, ref rows);
                if (surface == int.MinValue || parapetTop == int.MinValue)
                { Console.WriteLine($"    no curtain at all at ({x},{-31})"); return false; }

                top[x] = parapetTop - surface;
            }

            // Every cell is either a merlon or a crenel.
            foreach (var (x, height) in top)
                if (height != 10 && height != 8)
                { Console.WriteLine($"    the parapet at ({x},{-31}) tops out {height} courses up, " +
                    $"which is neither a merlon ({10}) nor a crenel ({8})"); return false; }

            if (top.Values.Distinct().Count() != 2)
            { Console.WriteLine($"    the parapet is all one height - there are no crenels in it"); return false; }

            // One period end to end: every cell matches the cell four along.
            int compared = 0;
            foreach (var (x, height) in top)
            {
                if (!top.TryGetValue(x + 4, out int across)) continue;
                if (height != across)
                {
                    Console.WriteLine($"    the parapet at {x} tops out {height} courses up and at " +
                        $"{x + 4} it is {across}: the merlons have lost their period across a seam");
                    return false;
                }
                compared++;
            }
            if (compared < WallRise)
            { Console.WriteLine($"    only {compared} cells were compared against the cell four along"); return false; }

            // And they face OUT of the village: merlons stand over the field, never on the village side.
            int merlons = 0;
            foreach (int x in top.Keys)
            {
                int surface = CurtainBase(at, ground, x);
                // The village-side row, z = -29, must never rise past the deck plus two (8 above
                // the base), so the merlons can only be on the field side at z = -31.
                if (HighestSolid(x, -29, ref rows) > surface + 6 + 2)
                { Console.WriteLine($"    the village side at {x} tops out {HighestSolid(x, -29, ref rows) - surface} courses up: " +
                    $"this wall is crenellated on the wrong side"); return false; }

                if (HighestSolid(x, -31, ref rows) > surface + 6 + 2) merlons++;
            }
            if (merlons < 8)
            { Console.WriteLine($"    only {merlons} of {top.Count} cells stand a merlon over the field"); return false; }

            Console.WriteLine($"    {top.Count} cells of parapet, {compared} of them matched to the cell four along, " +
                $"{merlons} merlons {10} up over the field and a kerb {8} up over the village, the lane at {-30} open between them");
            return true;
        });

        // --- A GATEWAY IS A WHOLE GATEHOUSE: an open arch you ride through, lit at night, with
        // the walk carried over it and its own towers above ---
        failed += Check("a gateway is a whole gatehouse: an arch to ride through, standing open in a town (\"if the town is a walled town the gates need to be open\"), and the walk carried over", () =>
        {
            var (_, at, ground) = StraightWall(false, null);
            var kit = BuildStyle.ForBiome(Biome.Plains);

            // The gatehouse's foundation: the first course of stone at the marked gate.
            int foundation = int.MinValue;
            // The search window runs from 6 below to 11 above the ground at the gate tower, so
            // that a gatehouse sunk into or lifted over the terrain is still found by its first
            // stone course.
            for (int g = ground(7, -33) - 6; g <= ground(7, -33) + 11; g++)
                if (at(7, g, -33) == BlockType.Stone) { foundation = g; break; }
            if (foundation == int.MinValue)
            {
                Console.WriteLine($"    no gatehouse stands at the marked gate");
                return false;
            }

            // The arch is open all the way through.
            for (int x = -2; x <= 2; x++)
            {
                for (int z = -33; z <= -27; z++)
                {
                    for (int rel = 0; rel < 5; rel++)
                        if (at(x, foundation + rel, z) != BlockType.Air)
                        { Console.WriteLine($"    the archway at ({x},{foundation + rel},{z}) is {at(x, foundation + rel, z)}, not {BlockType.Air}"); return false; }
                }
            }

            // Lanterns either side of the arch.
            if (at(3, foundation + 3, -33) != BlockType.Lantern
                || at(-3, foundation + 3, -33) != BlockType.Lantern)
            {
                Console.WriteLine($"    the arch has no lamp beside it");
                return false;
            }

            // A gatehouse built outside a town hangs a gate in its arch.
            var line = new List<(int X, int Z)>();
            // A line drawn outside a village is built with the last flag false. There the
            // gatehouse hangs a door one course up in its arch, unlike the open village gate
            // checked above.
            for (int x = -40; x <= GroundY; x++) line.Add((x, -30));
            var (_, gateAt, _) = WallProbe(line, [(0, -30)], false, null, false);
            if (gateAt(0, foundation + 1, -30) != BlockType.Door)
            {
                Console.WriteLine($"    a point of interest's gatehouse hangs no gate: {gateAt(0, foundation + 1, -30)} in its arch");
                return false;
            }

            // The ring over the arch, the portcullis in its groove, and the walk carried over.
            if (at(0, foundation + 5, -33) != BlockType.Stone)
            { Console.WriteLine($"    the arch has no ring over its head"); return false; }
            if (at(0, foundation + 5, -32) != kit.Frame)
            { Console.WriteLine($"    the portcullis is not in its groove over the arch"); return false; }
            // The deck crosses the gate at course 6, with air above it, which keeps the walk
            // continuous over the arch.
            if (at(0, foundation + 6, -30) == BlockType.Air || at(0, foundation + 6 + 1, -30) != BlockType.Air)
            { Console.WriteLine($"    the wall-walk does not cross over the gate"); return false; }

            // Twin towers either side of the gate.
            foreach (int side in new[] { 7, -7 })
            {
                int tower = int.MinValue;
                // Gate towers are 11 curtain courses plus 4 more. The top solid block must be
                // exactly 14 courses up, one below the scan's start.
                for (int y = foundation + 11 + 4; y >= foundation; y--)
                    if (at(side, y, -30) != BlockType.Air) { tower = y; break; }
                if (tower != foundation + 11 + 4 - 1)
                {
                    Console.WriteLine($"    the gate tower at {side} tops out {tower - foundation} courses up, " +
                        $"not {14}");
                    return false;
                }
            }

            // And no third tower growing out of the flank of the gate.
            foreach (int side in new[] { 8, -8 })
            {
                int tower = int.MinValue;
                for (int y = foundation + 11 + 4; y >= foundation; y--)
                    if (at(side, y, -31) != BlockType.Air) { tower = y; break; }
                // Cells at x = ±8 lie just outside the gatehouse and may rise no higher than the
                // curtain's ten courses.
                if (tower > foundation + 11 - 1)
                {
                    Console.WriteLine($"    the cell at {side}, just clear of the gatehouse, tops out {tower - foundation} " +
                        $"courses up: a third tower is growing out of the flank of the gate");
                    return false;
                }
            }

            Console.WriteLine($"    a {WallRise}-cell gatehouse from {foundation}: a {5} by {5} arch standing open, lit both sides, " +
                $"the walk over it and twin towers {4} courses over the curtain");
            return true;
        });

        // --- A TOWER STANDS OVER THE CURTAIN, and the curtain butts it with no daylight between them ---
        failed += Check("a tower stands over the curtain, and the curtain butts it with no daylight between them", () =>
        {
            if (!TowerMeetsCurtain("flat ground", null))
                return false;

            // The second run raises the ground one voxel under x 13 to 19, so the tower and the
            // curtain butt at different base heights.
            return TowerMeetsCurtain("a one-voxel step under the tower",
                (x, _) => x >= 13 && x <= 19 ? 65 : 64);
        });

        // --- THE WALL-WALK can be CLIMBED: a stair beside the gate, a course a step, and the kerb
        // opened at its head ---
        failed += Check("the wall-walk can be climbed: a stair beside the gate, a course a step, and the kerb opened at its head", () =>
        {
            var (_, at, ground) = StraightWall(false, null);
            var heads = new cvs { Ground = ground, At = at };

            int x0 = -8;
            // The stair head is the flight's first cell, x0 - 6, on the village side at z = -27.
            // Each of the seven cells after it must top out exactly one course lower than the one
            // before.
            int tread = WallHead(x0 - 7 + 1, -27, ref heads);

            // The stair goes down a course a step from its head.
            int steps = 0;
            for (int i = 0; i < 7; i++)
            {
                int expect = tread - i;
                int rises = WallHead(x0 - 7 + 1 + i, -27, ref heads);
                if (rises != expect)
                {
                    Console.WriteLine($"    the step at {x0 - 7 + 1 + i} tops out at {rises}, " +
                        $"not {expect}: the flight does not climb a course a step");
                    return false;
                }
                steps++;
            }
            if (steps != 7)
            {
                Console.WriteLine($"    the flight is {steps} steps, not {7}");
                return false;
            }

            // The kerb is opened two cells wide at the head of the stair.
            int topX = x0 - 7 + 1;
            // The kerb must be open for courses 1 and 2 above the tread, over two cells, or the
            // stair would end against the kerb.
            foreach (int stairX in new[] { topX, topX + 1 })
                foreach (int rel in new[] { 1, 2 })
                    if (at(stairX, tread + rel, -29) != BlockType.Air)
                    {
                        Console.WriteLine($"    the kerb still stands at ({stairX},{tread + rel},{-29}): the stair arrives at a wall");
                        return false;
                    }

            // And the walk itself is there, not just the opening:
            if (at(topX, tread, -30) == BlockType.Air || at(topX, tread + 1, -30) != BlockType.Air)
            { Console.WriteLine($"    the walk beside the head of the stair is not a walk"); return false; }

            Console.WriteLine($"    a {steps}-step flight arriving on the deck at {tread}, " +
                $"the kerb opened two cells wide at its head and the walk open beyond it");
            return true;
        });

        // --- A WALL DRAWN ON THE DIAGONAL has no hairline through it ---
        failed += Check("a wall drawn on the diagonal is stone the whole way along, with no hairline through it", () =>
        {
            var cells = new List<(int X, int Z)>();
            for (int i = 0; i < GroundY; i++) cells.Add((-20 + i, -44 + i));
            var (wall, at, ground) = WallProbe(cells, [], false, null, true);

            // Flood four ways from the first cell over the wall's walkable cells.
            var reached = new HashSet<(int X, int Z)> { cells[0] };
            var frontier = new Queue<(int X, int Z)>([cells[0]]);
            while (frontier.Count > 0)
            {
                var (cx, cz) = frontier.Dequeue();
                foreach (var (dx, dz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
                {
                    var n = (X: cx + dx, Z: cz + dz);
                    if (wall.Bounds.Contains(n.X, n.Z) && !reached.Contains(n) && Open(at, ground, n.X, n.Z))
                    {
                        reached.Add(n);
                        frontier.Enqueue(n);
                    }
                }
            }
            var lost = cells.Where(c => !reached.Contains(c)).ToList();
            if (lost.Count > 0)
            {
                Console.WriteLine($"    {lost.Count} of {cells.Count} cells of a diagonal wall are cut off from " +
                    $"its start - the first at ({lost[0].X},{lost[0].Z})");
                return false;
            }
            Console.WriteLine($"    a {cells.Count}-cell diagonal stands on {wall.ColumnCount} columns, " +
                $"{reached.Count} of them joined four ways into one run of stone");
            return true;
        });

        // --- A RUINED WALL: broken, mossed over, its towers snapped and its gate standing open ---
        failed += Check("a wall can be a RUIN: breached, mossed over, its towers snapped and its gate standing open", () =>
        {
            var (kept, keptAt, ground) = StraightWall(false, null);
            var (ruined, ruinAt, _) = StraightWall(true, null);

            // The ruin is breached in places; the kept wall nowhere.
            int breached = 0, keptBreached = 0;
            // A crown of `int.MinValue` means nothing stands at that cell. The ruin needs at least
            // five such breaches over the 81 cells and the kept wall none.
            for (int x = -40; x <= GroundY; x++)
            {
                if (CrownOf(ruinAt, ground, x, -31) == int.MinValue) breached++;
                if (CrownOf(keptAt, ground, x, -31) == int.MinValue) keptBreached++;
            }
            if (breached < 5 || keptBreached != 0)
            {
                Console.WriteLine($"    the ruin is breached at {breached} of 81 cells and the standing wall at {keptBreached}");
                return false;
            }

            // The ruin's parapet stands at more heights than the kept wall's: broken, not just shorter.
            var ruinHeights = new HashSet<int>();
            var keptHeights = new HashSet<int>();
            for (int x = -27; x <= -9; x++)
            {
                int ruinTop = CrownOf(ruinAt, ground, x, -31);
                if (ruinTop > int.MinValue) ruinHeights.Add(ruinTop);
                int keptTop = CrownOf(keptAt, ground, x, -31);
                if (keptTop > int.MinValue) keptHeights.Add(keptTop);
            }
            // More distinct crown heights than the kept wall shows that the ruin is uneven; a
            // uniformly lowered parapet would have as few heights as the kept wall.
            if (ruinHeights.Count <= keptHeights.Count)
            {
                Console.WriteLine($"    the ruin's parapet stands at {ruinHeights.Count} heights and the kept wall's " +
                    $"at {keptHeights.Count}: this is a shorter wall, not a broken one");
                return false;
            }

            // Moss grows over the ruin's stone, and none over the kept wall's.
            int moss = 0, keptMoss = 0;
            var mossCourses = new HashSet<int>();
            for (int x = -40; x <= GroundY; x++)
            {
                for (int cy = ground(x, -30); cy < ground(x, -30) + 11; cy++)
                    foreach (int z in new[] { -31, -30, -29 })
                    {
                        if (ruinAt(x, cy, z) == BlockType.MossStone) { moss++; mossCourses.Add(cy); }
                        if (keptAt(x, cy, z) == BlockType.MossStone) keptMoss++;
                    }
            }
            // At least 150 moss voxels spread over 8 or more courses, and none on the kept wall.
            if (moss < 150 || mossCourses.Count < 8 || keptMoss != 0)
            {
                Console.WriteLine($"    the ruin has {moss} voxels of moss over {mossCourses.Count} courses " +
                    $"and the kept wall has {keptMoss}");
                return false;
            }

            // And the gate is OPEN: a ruin hangs no door.
            int lintel = int.MinValue;
            // A ruined wall may have mossed the first course, so either stone kind marks the
            // gatehouse base here.
            for (int y = ground(7, -33) - 6; y <= ground(7, -33) + 11; y++)
            {
                if (ruinAt(7, y, -33) == BlockType.Stone || ruinAt(7, y, -33) == BlockType.MossStone) { lintel = y; break; }
            }
            for (int rel = 0; rel < 5; rel++)
                if (ruinAt(0, lintel + rel, -30) != BlockType.Air)
                { Console.WriteLine($"    the ruined gate is blocked at ({0},{lintel + rel},{-30}) by " +
                    $"{ruinAt(0, lintel + rel, -30)} - a ruin hangs no door"); return false; }

            // And both gate towers are snapped.
            foreach (int side in new[] { 7, -7 })
            {
                // 11 + 4 - 1 is the kept tower's top. Any crown at that height or lower counts as
                // snapped.
                if (CrownOf(ruinAt, ground, side, -30) > lintel + 11 - 1)
                { Console.WriteLine($"    the ruined gatehouse's tower at {side} still stands {CrownOf(ruinAt, ground, side, -30) - lintel} courses up"); return false; }
            }

            Console.WriteLine($"    a ruin of {ruined.PieceCount} pieces against {kept.PieceCount} kept: " +
                $"breached at {breached} of 81 cells, {moss} voxels of moss over {mossCourses.Count} courses, " +
                $"its parapet at {ruinHeights.Count} heights where the kept wall stands at {keptHeights.Count}, " +
                $"its gate open and its crowns down");
            return true;
        });

        // --- A RUIN IS THE SAME RUIN every time it is built ---
        failed += Check("a ruin is the same ruin every time it is built", () =>
        {
            // Two builds with the same inputs must match voxel for voxel, so the ruin's breaks and
            // moss must come only from those inputs.
            var (wallA, atA, groundA) = StraightWall(true, null);
            var (wallB, atB, _) = StraightWall(true, null);
            if (wallA.PieceCount != wallB.PieceCount || wallA.ColumnCount != wallB.ColumnCount)
            {
                Console.WriteLine($"    one build laid {wallA.PieceCount} pieces on {wallA.ColumnCount} columns " +
                    $"and the next {wallB.PieceCount} on {wallB.ColumnCount}");
                return false;
            }

            int compared = 0;
            for (int x = -40; x <= GroundY; x++)
                for (int z = -33; z <= -27; z++)
                {
                    // Each column is read from one below the ground to the top of a full tower,
                    // over the wall's whole width. Fewer than 9000 equal voxels means the scan
                    // missed the wall.
                    for (int cy = groundA(x, z) - 1; cy < groundA(x, z) + 11 + 4; cy++)
                    {
                        if (atA(x, cy, z) == atB(x, cy, z)) compared++;
                        else { Console.WriteLine($"    ({x},{cy},{z}) came out {atA(x, cy, z)} once and {atB(x, cy, z)} the next time"); return false; }
                    }
                }
            if (compared < 9000)
            { Console.WriteLine($"    only {compared} voxels were compared"); return false; }

            Console.WriteLine($"    {compared} voxels of a {wallA.PieceCount}-piece ruin read the same twice over");
            return true;
        });

        // --- THE EDITOR DRAWS TWICE THE OLD BUILDING BUDGET IN FULL beside a big village's roads,
        // and never past the renderer's cap ---
        failed += Check("the settlement editor draws twice the old building budget in full beside a big village's roads, and never past the renderer's cap", () =>
        {
            // The bench is disposed by hand rather than by `using`, because it is released before
            // the two larger benches are built.
            var measure = new EditorBench(new SettlementLayout { Name = "The Well" });
            var outer = new cvv { measure = measure };
            int bare = PlaneQuads(new SettlementLayout { Name = "The Well" }, ref outer);

            // What one building of each kind in the library costs on its own.
            var costs = outer.costs = new List<(string Structure, int Quads)>();
            // Each structure's cost is its frame minus an empty layout's, taken in ordinal order
            // so that ties between equal costs come out the same on every run.
            foreach (var structure in StructureLibrary.All.Keys.Where(n => n != "well")
                .OrderBy(n => n, StringComparer.Ordinal))
            {
                int cost = PlaneQuads(new SettlementLayout
                {
                    Name = "One",
                    Buildings = { new SettlementLayoutBuilding { Structure = structure, X = 0, Z = 60 } },
                }, ref outer) - bare;
                if (cost > 0) costs.Add((structure, cost));
            }
            if (costs.Count == 0)
            {
                Console.WriteLine("    FLOOR: the structure library drew nothing at all");
                return false;
            }

            int cover = PlaneQuads(GroundCoverLikeTheirs(), ref outer) - bare;

            // What the plane leaves for buildings once their ground cover is drawn.
            int headroom = SettlementForgeScreen.PlaneBudget - cover - bare;
            measure.Dispose();
            if (headroom < 88000)
            {
                Console.WriteLine($"    beside {cover} quads of their ground cover the plane leaves buildings {headroom} " +
                    $"quads - not twice the old 44000");
                return false;
            }

            var full = new EditorBench(WorstLayout(88000, ref outer));
            int frame = full.Frame();
            int quads = full.Forge.PlaneQuadsLastFrame;
            int boxed = full.Forge.MassedLastFrame;
            int buildingQuads = quads - cover - bare;
            int count = full.Forge.LayoutForChecks.Buildings.Count;
            full.Dispose();
            // Even at 88000 or more building quads, nothing may be drawn as a box. The plane stays
            // under its budget, and the frame stays under 131072 with at most 8000 quads outside
            // the plane.
            if (boxed > 0 || buildingQuads < 88000 || quads > SettlementForgeScreen.PlaneBudget
                || frame >= 131072 || frame - quads > 8000)
            {
                Console.WriteLine($"    {count} buildings wanting 88000+ quads beside their ground cover: {boxed} drawn as " +
                    $"boxes, {buildingQuads} quads of building drawn, the plane {quads} of its {SettlementForgeScreen.PlaneBudget}, " +
                    $"the frame {frame} of the renderer's 131072 ({frame - quads} beside the plane, 8000 kept for it)");
                return false;
            }

            // Pack the plane up to the headroom, the biggest kind first, leaving room for the
            // largest kind, then put more of the largest past it.
            var byCost = costs.OrderByDescending(c => c.Quads).ToList();
            var largest = byCost[0];
            // Room for one of the largest kind is held back, so that the packing stops one largest
            // building short of the headroom.
            int budget = headroom - largest.Quads;
            var packed = outer.packed = GroundCoverLikeTheirs();
            int spent = 0;
            foreach (var (structure, cost) in byCost)
                for (; spent + cost <= budget && packed.Buildings.Count < 200; spent += cost)
                    Pack(structure, ref outer);
            int gap = budget - spent;
            for (int i = 0; i < GroundY; i++)
                Pack(largest.Structure, ref outer);
            // A gap of 600 or more would mean the extra largest buildings could still fit in full,
            // so the overflow would not force any boxes.
            if (gap >= 600)
            {
                Console.WriteLine($"    FLOOR: packing left a gap of {gap} quads, room for {GroundY} boxes without keeping any");
                return false;
            }

            // Over the budget, with one more carried on the cursor: the overflow is drawn as boxes,
            // and the plane and the frame stay under their caps.
            var over = new EditorBench(packed);
            // The carried building is drawn at the cursor too, so it adds to the plane after the
            // pointer moves. The second frame is the one measured.
            over.Forge.CarryForChecks(largest.Structure);
            over.Frame();
            over.Forge.OnPointerMove(over.Forge.ScreenOfForChecks(0, GroundY));
            int overFrame = over.Frame();
            int overQuads = over.Forge.PlaneQuadsLastFrame;
            int overBoxed = over.Forge.MassedLastFrame;
            int overCount = over.Forge.LayoutForChecks.Buildings.Count;
            over.Dispose();
            if (overBoxed == 0 || overQuads > SettlementForgeScreen.PlaneBudget
                || overFrame >= 131072 || overFrame - overQuads > 8000)
            {
                Console.WriteLine($"    {overCount} buildings packed to {gap} quads short and {GroundY} past it, one carried: " +
                    $"{overBoxed} drawn as boxes, the plane {overQuads} of its {SettlementForgeScreen.PlaneBudget}, the frame {overFrame} of 131072 " +
                    $"({overFrame - overQuads} beside the plane, 8000 kept for it)");
                return false;
            }

            Console.WriteLine($"    their ground cover {cover} quads; {count} buildings in full at {buildingQuads} quads " +
                $"(the old cap 44000), frame {frame}; {overCount} buildings and one carried: {overBoxed} boxes, " +
                $"frame {overFrame} of 131072");
            return true;
        });

        // --- UNDO IN THE SETTLEMENT EDITOR TAKES BACK THE LAST EDIT OF ANY KIND, a move whole,
        // and never a click that changed nothing ---
        failed += Check("undo in the settlement editor takes back the last edit of any kind, a move whole, and never a click that changed nothing", () =>
        {
            using var bench = new EditorBench(new SettlementLayout { Name = "Undo", Gates = { new SettlementLayoutCell { X = 0, Z = 120 } } });
            // Each print is the layout plane after one edit, so undoing step i must give back
            // print i - 1 exactly.
            var prints = new List<(string Label, string Plane)> { ("nothing", bench.Print) };

            // A house, placed and then moved.
            bench.Forge.CarryForChecks(ChestTestStructure);
            bench.Click(30, 0);
            if (!Placed(bench, prints, "placing a cottage")) return false;
            // Escape drops the carried cottage, so the right-click picks the placed one up and the
            // next click sets it down. The whole move must be one undo step.
            bench.Key(Silk.NET.Input.Key.Escape);
            bench.RightClick(30, 0);
            bench.Click(60, 20);
            if (!Placed(bench, prints, "moving it")) return false;

            // One of every other kind: a tree, the balloon station, a cliff click, a second
            // cliff click joined to the first, a road gate, and a stroke of the road tool.
            bench.Forge.ModeForChecks("trees");
            bench.Click(-20, 10);
            if (!Placed(bench, prints, "planting a tree")) return false;
            bench.Forge.ModeForChecks("balloon");
            bench.Click(-40, -30);
            if (!Placed(bench, prints, "placing the balloon station")) return false;
            bench.Forge.ModeForChecks("cliffs");
            bench.Click(10, -40);
            if (!Placed(bench, prints, "a cliff click")) return false;
            bench.Click(20, -40);
            if (!Placed(bench, prints, "a second cliff click, joined to the first")) return false;
            bench.Forge.ModeForChecks("gates");
            bench.Click(-30, 60);
            if (!Placed(bench, prints, "a road gate")) return false;
            bench.Forge.ModeForChecks("roads");
            bench.Drag((-10, -10), (-10, 0), (-10, 10), (-10, 20));
            if (!Placed(bench, prints, "a road stroke")) return false;

            // A right click on nothing changes nothing.
            bench.Forge.ModeForChecks("trees");
            // A right-click with no tree at that spot must add no step; otherwise the undo chain
            // below would land one step off.
            bench.RightClick(50, -50);
            if (bench.Print != prints[^1].Plane) { Console.WriteLine("    FLOOR: removing a tree where there is none changed the plane"); return false; }

            // Undone back, one press per edit, to the very first plane there was.
            for (int i = prints.Count - 1; i > 0; --i)
            {
                bench.Undo();
                if (bench.Print != prints[i - 1].Plane)
                {
                    var reached = prints.FirstOrDefault(p => p.Plane == bench.Print).Label ?? "a plane never seen";
                    Console.WriteLine($"    undoing {prints[i].Label} landed after {reached}, not after {prints[i - 1].Label}");
                    return false;
                }
            }
            // One undo past the first plane must change nothing.
            bench.Undo();
            if (bench.Print != prints[0].Plane) { Console.WriteLine("    an undo with nothing left to take back changed the plane"); return false; }

            // A third cliff click undone leaves the first two, and the next click joins to them.
            bench.Forge.ModeForChecks("cliffs");
            bench.Click(-30, 20);
            bench.Click(-30, 30);
            string beforeThird = bench.Print;
            bench.Click(-30, 45);
            if (bench.Print == beforeThird) { Console.WriteLine("    FLOOR: the third cliff click drew nothing"); return false; }
            bench.Undo();
            if (bench.Print != beforeThird) { Console.WriteLine("    undoing the third cliff click did not leave the first two"); return false; }
            bench.Click(-20, 30);
            var cliffs = bench.Forge.LayoutForChecks.Cliffs;
            // After the third point is undone, the next click must join the second point at (-30,
            // 30) across x -30 to -20. Nothing may sit beyond z = 30, where the undone third point
            // was.
            bool joined = Enumerable.Range(-30, 11).All(x => cliffs.Any(c => c.X == x && c.Z is >= 30 and <= 40));
            bool grewOn = cliffs.Any(c => c.Z > 30);
            if (!joined || grewOn)
            {
                Console.WriteLine($"    after the undo the next cliff click {(joined ? "" : "did not join to the second click")}{(grewOn ? " ran on from the click that was undone" : "")}");
                return false;
            }

            // A move: both of its halves at once, whole.
            bench.Forge.CarryForChecks(ChestTestStructure);
            bench.Click(-40, -40);
            bench.Key(Silk.NET.Input.Key.Escape);
            string beforeMove = bench.Print;
            bench.RightClick(-40, -40);
            bench.Click(-10, -45);
            bool carrying = bench.Forge.CarryingForChecks;
            if (bench.Print == beforeMove || !carrying) { Console.WriteLine($"    FLOOR: the second move {(bench.Print == beforeMove ? "changed nothing" : "left nothing carried")}"); return false; }
            bench.Undo();
            // Undoing a move restores the cottage at its old spot and leaves nothing on the
            // cursor.
            if (bench.Print != beforeMove || bench.Forge.CarryingForChecks)
            {
                Console.WriteLine($"    undoing a move just made {(bench.Print == beforeMove ? "put the cottage home" : "did not put the cottage home")}{(bench.Forge.CarryingForChecks ? " and left one on the cursor as well" : "")}");
                return false;
            }

            Console.WriteLine($"    {prints.Count - 1} edits - {string.Join(", ", prints.Skip(1).Select(p => p.Label))} - each undone " +
                $"by one press, the move whole and nothing left carried, the empty click never a step");
            return true;
        });

        return failed;
    }

    /// <summary>Adds every cell of a straight line from one point to another, both ends included.</summary>
    private static void DrawLine(List<(int X, int Z)> cells, int x0, int z0, int x1, int z1)
    {
        int dx = Math.Abs(x1 - x0), dz = -Math.Abs(z1 - z0);
        int sx = x0 < x1 ? 1 : -1, sz = z0 < z1 ? 1 : -1;
        int err = dx + dz;
        while (true)
        {
            cells.Add((x0, z0));
            if (x0 == x1 && z0 == z1) return;
            int e2 = 2 * err;
            if (e2 >= dz) { err += dz; x0 += sx; }
            if (e2 <= dx) { err += dx; z0 += sz; }
        }
    }

    /// <summary>Where a cell stands along a run, or -1 when the run does not hold it.</summary>
    private static int RunIndex(IReadOnlyList<(int X, int Z)> run, (int X, int Z) cell)
    {
        for (int i = 0; i < run.Count; i++)
            if (run[i] == cell) return i;
        return -1;
    }

    /// <summary>
    /// How many cells along the run a cell stands from a run index, negative before it. A run
    /// whose ends touch is a ring, and is walked round whichever way is shorter.
    /// </summary>
    private static int StepsFrom(IReadOnlyList<(int X, int Z)> run, (int X, int Z) cell, int from)
    {
        int at = RunIndex(run, cell);
        if (at < 0 || from < 0) return int.MinValue;
        int steps = at - from;
        bool ring = run.Count > 2 && Math.Max(Math.Abs(run[0].X - run[^1].X), Math.Abs(run[0].Z - run[^1].Z)) <= 1;
        if (ring && Math.Abs(steps) > run.Count / 2) steps -= Math.Sign(steps) * run.Count;
        return steps;
    }

    /// <summary>Whether a tower stands within the gatehouse's reach of the gate at run index gate.</summary>
    private static bool BesideGate(IReadOnlyList<(int X, int Z)> run, (int X, int Z) tower, int gate) =>
        StepsFrom(run, tower, gate) is int steps && steps != int.MinValue && Math.Abs(steps) <= VillageWall.GatehouseReach;

    /// <summary>Whether a tower stands before the gate at run index gate, walking the run.</summary>
    private static bool StandsBefore(IReadOnlyList<(int X, int Z)> run, (int X, int Z) tower, int gate) =>
        StepsFrom(run, tower, gate) is int steps && steps != int.MinValue && steps < 0;

    /// <summary>Whether a tower stands after the gate at run index gate, walking the run.</summary>
    private static bool StandsAfter(IReadOnlyList<(int X, int Z)> run, (int X, int Z) tower, int gate) =>
        StepsFrom(run, tower, gate) > 0;

    /// <summary>
    /// The course a wall column stands from: the first over its footing, found by climbing from
    /// below the footing to the column's lowest block. int.MinValue when nothing stands there.
    /// </summary>
    private static int WallBase(Func<int, int, int, BlockType> at, Func<int, int, int> ground, int x, int z)
    {
        for (int y = ground(x, z) - 2 * VillageWall.Footing; y <= ground(x, z) + VillageWall.Height; y++)
            if (at(x, y, z) != BlockType.Air) return y + VillageWall.Footing;
        return int.MinValue;
    }

    /// <summary>The course the curtain stands from at a cell of its field-side row.</summary>
    private static int CurtainBase(Func<int, int, int, BlockType> at, Func<int, int, int> ground, int x) =>
        WallBase(at, ground, x, -31);

    /// <summary>
    /// The highest block a column stands to, up to a tower's top, or int.MinValue when nothing
    /// stands over the plinth and the one course a breach leaves on it.
    /// </summary>
    private static int CrownOf(Func<int, int, int, BlockType> at, Func<int, int, int> ground, int x, int z)
    {
        for (int y = ground(x, z) + VillageWall.Height + VillageWall.TowerRise; y > ground(x, z) + 2; y--)
            if (at(x, y, z) != BlockType.Air) return y;
        return int.MinValue;
    }

    /// <summary>Whether the wall's walk runs over a column: its deck course stands solid.</summary>
    private static bool Open(Func<int, int, int, BlockType> at, Func<int, int, int> ground, int x, int z) =>
        at(x, ground(x, z) + VillageWall.Deck, z) != BlockType.Air;

    /// <summary>Takes the plane an edit left as the next step to undo, or fails when it changed nothing.</summary>
    private static bool Placed(EditorBench bench, List<(string Label, string Plane)> prints, string label)
    {
        string plane = bench.Print;
        if (plane == prints[^1].Plane)
        {
            Console.WriteLine($"    FLOOR: {label} changed nothing on the plane");
            return false;
        }
        prints.Add((label, plane));
        return true;
    }
}
