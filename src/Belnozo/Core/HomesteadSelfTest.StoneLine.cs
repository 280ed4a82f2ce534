using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>The whole of the walling, proved against the bill it rides on, against the law
    /// the ghost and the arranging both ask, and against the door that opens it.</summary>
    private sealed partial class WallChecks
    {
        /// <summary>A standing wall is what it stamps: the stone of a ring and of open lines is
        /// exactly the columns the stamp lays, wider than the line drawn, and the river takes its
        /// columns; the middle of a ring stays open.</summary>
        internal bool StoneIsTheLine()
        {
            // The last two arguments set the river's columns, X 1062 to 1065, which the floor
            // check further down requires to be wet and free of stone.
            WlSampler wm = new WlSampler(100, 1062, 1065);
            BuildStyle fg = BuildStyle.ForBiome(Biome.Plains);
            /* a ring with a gate in one side */
            List<(int X, int Z)> ringCells = WlBox(10, 10, 90, 60).Select(c => (c.x + 1000, c.z + 1000)).ToList();
            (int, int)[][] ringGates = { new[] { (1050, 1010) } };
            foreach ((string Name, List<(int X, int Z)> Cells, (int X, int Z)[] Gates) in new[]
            {
                ("a ring with a gate", ringCells, ringGates[0]),
                /* an open line, its gate near its start */
                ("an open wall with a gate near its end",
                    WlLine((1000, 1200), (1090, 1200)).Concat(WlLine((1090, 1200), (1090, 1230))).ToList(),
                    new[] { (1005, 1200) }),
                ("an open wall with a stair", WlLine((1000, 1300), (1070, 1300)), new[] { (1035, 1300) }),
            })
            {
                // The feature's origin sits 50 cells off the first drawn cell in Z; the height
                // callback is a flat 100 everywhere, so terrain plays no part in which columns get
                // stone.
                VillageWallFeature wall = new VillageWallFeature(Cells[0].X, Cells[0].Z - 50, (_, _) => 100,
                    fg, Cells, Gates, false, wm, false);
                RunSet line = WlSet(Cells);
                // This stone set is what gets compared with the stamped columns, so the computed
                // footprint and the real stamp cannot drift apart unnoticed.
                RunSet stone = WallLine.Stone(wall, line);
                RectI area = wall.Bounds.Expanded(6);
                // The stamp and the stone scan both cover heights 90 to 125 and the bounds grown
                // by 6, so that wall columns wider than the drawn line still land inside the
                // scanned area.
                var stamp = WlStamp(wall, area, 90, 125);
                HashSet<(int, int)> stamped = WlStoneColumns(stamp, area, 90, 125);
                List<(int X, int Z)> stoneCells = WallLine.CellsOf(stone);
                if (!WlSame(stamped, stoneCells))
                    return Say(
                        $"    {Name}: the stone is {stoneCells.Count} columns, the stamp lays on {stamped.Count} " +
                        $"({stamped.Except(stoneCells).Count()} more, {stoneCells.Except(stamped).Count()} fewer)");
                // The stamp is meant to be wider than the drawn line, so a stone count no greater
                // than the cell count means the widening was lost.
                if (stoneCells.Count <= Cells.Count) return Say($"    FLOOR {Name}: the stone ({stoneCells.Count} columns) is no wider than the line ({Cells.Count} cells)");
                // This fails if no column was marked wet or if stone stands inside the river band
                // X 1062 to 1065.
                if (wall.WetColumnCount == 0 || stoneCells.Any(c => c.X >= 1062 && c.X <= 1065))
                    return Say($"    FLOOR {Name}: the river took no column ({wall.WetColumnCount}), or stone stands in it");
            }

            /* The standing verdict holds on a ring too, gate and all. */
            List<(int X, int Z)> memberCells = WlBox(10, 10, 90, 60).Select(c => (c.x + 1000, c.z + 1000)).ToList();
            // Passing int.MaxValue then int.MinValue gives an empty river range, so no column of
            // this ring is wet and only the ring's shape decides its stone.
            VillageWallFeature ring = new VillageWallFeature(1050, 1035, (_, _) => 100,
                fg, memberCells, new[] { (1050, 1010) }, false, new WlSampler(100, int.MaxValue, int.MinValue), false);
            RunSet wallRuns = WlSet(memberCells);
            RunSet ringStone = WallLine.Stone(ring, wallRuns);
            // && binds tighter than ||, so Say runs only when the centre (1050, 1035) is stone or
            // the west side (1010, 1035) is not.
            return !ringStone.Contains(1050, 1035) && ringStone.Contains(1010, 1035) ||
                Say("    the middle of a ring is stone, or its wall is not");
        }

        /// <summary>The door refuses a line exactly as the ghost said: a piece under its feet,
        /// a grave, a road kept out of, a runs cap or a cells cap filled. A line the ghost
        /// would refuse, it refuses; one it would stand, it stands.</summary>
        internal bool DoorRefusesAsTheGhost()
        {
            StructureDefinition hut = new StructureDefinition { Name = "wl_hut", SizeX = 10, SizeY = 6, SizeZ = 8 };
            HomesteadRecord record = EditRec();

            /* A grave, and a road to keep out of. */
            Obstacle[] graves = { new Obstacle(4150, -1910, ObstacleKind.Grave) };
            // One grave and one road sit inside the area the random lines are drawn in, so some
            // lines are refused for each reason.
            PlacementContext context = WlCtx(record, graves, [RoadAt(4185d, -3000d, 0d, 75)], null,
                new FixedPlans(hut));
            HomesteadPlan full = new HomesteadPlan { Buildings = [new PlacedBuilding { Plan = "wl_hut", X = 50, Z = 150, Rotation = 0 }] };
            PlacementIndex index = HomesteadPlacement.IndexOf(context, full);
            Random rng = new Random(77);
            int standing = 0, refused = 0;
            // A fixed seed of 77 makes the same 100 lines come up on every run.
            for (int bitten = 0; bitten < 100; bitten++)
            {
                (int X, int Z) a = (4000 + rng.Next(-10, 215), -2000 + rng.Next(-10, 215));
                (int X, int Z) b = (a.X + rng.Next(-40, 41), a.Z + rng.Next(-40, 41));
                // Cells is called with 400, the same step limit the pen refuses past.
                List<(int X, int Z)> drawn = WallLine.Cells(a, b, 400);
                string ghost = HomesteadPlacement.CheckWallCells(index, full, drawn);
                // The ghost works in world cells, while plan walls are relative, so X is shifted
                // by -4000 and Z by +2000 before the drawn cells are merged into the runs.
                List<CellRun> runs = WallLine.Added(full.Walls, drawn.Select(c => (c.X - 4000, c.Z + 2000)));
                PlacementFailure door = WlValidate(context, new HomesteadPlan { Buildings = full.Buildings, Walls = runs });
                // Because == and != share precedence and read left to right, this tests (ghost ==
                // null) != (door == null): the line fails when one side stands the line and the
                // other refuses it.
                if (ghost == null != (door == null)) return Say($"    line {a} -> {b}: the ghost says '{ghost}', the door says '{door?.Words}'");
                // Wording is compared only when the door blames a wall, since a refusal aimed at
                // another piece carries that piece's words.
                if (ghost != null && door != null && door.Kind == PieceKind.Wall && ghost != door.Words)
                    return Say($"    line {a} -> {b}: the ghost says '{ghost}', the door '{door.Words}'");
                if (ghost == null) standing++; else refused++;
            }
            // With fewer than 8 of either outcome the fixture would prove agreement on one verdict
            // only.
            if (refused < 8 || standing < 8)
                return Say($"    FLOOR: {standing} lines stood and {refused} were refused - the fixture does not test both");

            /* A chair refuses a line through it, and not one beside it. */
            PlacedProp chair = new PlacedProp { Asset = "pp_chair", X = 60, Z = 60 };
            HomesteadPlan plan = new HomesteadPlan { Props = [chair] };
            PlacementIndex chairIndex = HomesteadPlacement.IndexOf(context, plan);
            // Cells X 4040 to 4080 at Z -1940 become plan X 40 to 80 at Z 60, which passes
            // straight through the chair at (60, 60).
            List<(int, int)> horizontal = Enumerable.Range(4040, 41).Select(x => (x, -1940)).ToList();
            if (HomesteadPlacement.CheckWallCells(chairIndex, plan, horizontal) != "A PIECE OF YOURS STANDS THERE")
                return Say("    a wall through a chair was not refused A PIECE OF YOURS STANDS THERE");
            // Z -1937 becomes plan Z 63, so this line runs beside the chair without touching it.
            List<(int, int)> offByTwo = Enumerable.Range(4040, 41).Select(x => (x, -1937)).ToList();
            if (HomesteadPlacement.CheckWallCells(chairIndex, plan, offByTwo) != null)
                return Say("    a wall two cells from a chair was refused");

            /* The runs cap counts runs: a diagonal of twenty runs is refused by a cap of ten,
             * one of nine or of ten is not. */
            PlacementIndex capped = HomesteadPlacement.IndexOf(WlCtx(
                record, null, null, ClaimBook with { MaxRuns = 10 }, null), new HomesteadPlan());
            // A diagonal from (4030, -1970) to (4049, -1951) spans twenty cells, and each step
            // changes both axes, so every cell forms a run of its own.
            if (HomesteadPlacement.CheckWallCells(capped, new HomesteadPlan(),
                    WallLine.Cells((4030, -1970), (4049, -1951), 400)) != "THIS LAND HOLDS AS MUCH WALL AS IT MAY")
                return Say("    a diagonal of twenty runs with a cap of ten was not refused");
            if (HomesteadPlacement.CheckWallCells(capped, new HomesteadPlan(),
                    WallLine.Cells((4030, -1970), (4038, -1962), 400)) != null)
                return Say("    a diagonal of nine runs with a cap of ten was refused");
            // Ten single-cell runs under a cap of ten must stand, which shows the cap allows
            // exactly its value and not one less.
            if (HomesteadPlacement.CheckWallCells(capped, new HomesteadPlan(),
                    WallLine.Cells((4030, -1970), (4039, -1961), 400)) != null)
                return Say("    a diagonal of ten runs with a cap of ten was refused (the cap is a number of runs to the run)");

            /* A set-aside chair stops nothing. */
            HomesteadPlan someplace = new HomesteadPlan { Props = [new PlacedProp { Asset = "pp_chair", X = 60, Z = 60, Suspended = true }] };
            PlacementIndex setAside = HomesteadPlacement.IndexOf(context, someplace);
            if (HomesteadPlacement.CheckWallCells(setAside, someplace, horizontal) != null)
                return Say("    a set-aside chair stopped a wall");

            /* Cells already wall do not count against the cap. */
            HomesteadPlan laid = new HomesteadPlan { Walls = [new CellRun(60, 30, 20)] };
            PlacementIndex ceiling = HomesteadPlacement.IndexOf(WlCtx(
                record, null, null, ClaimBook with { MaxWallCells = 20 }, null), laid);
            // X 4030 to 4049 at Z -1940 are the same twenty cells the laid run already covers, so
            // none of them is new.
            List<(int, int)> sameCells = Enumerable.Range(4030, 20).Select(x => (x, -1940)).ToList();
            if (HomesteadPlacement.CheckWallCells(ceiling, laid, sameCells) != null)
                return Say("    cells already wall counted against the cap");

            /* Set-aside cells count: ten standing and ten set aside, a cap of 21. */
            HomesteadPlan standingPlanned = new HomesteadPlan
            {
                Walls = [new CellRun(60, 30, 10)],
                SuspendedWalls = [new CellRun(80, 30, 10)],
            };
            PlacementIndex withPlanned = HomesteadPlacement.IndexOf(WlCtx(
                record, null, null, ClaimBook with { MaxWallCells = 21 }, null), standingPlanned);
            // (4060, -1900) becomes plan (60, 100), a cell not covered by either run, so it is a
            // real addition.
            var oneMore = new[] { (4060, -1900) };
            if (HomesteadPlacement.CheckWallCells(withPlanned, standingPlanned, oneMore) != null)
                return Say("    one more cell with ten standing and ten set aside, a cap of 21, was refused");
            var twoMore = new[] { (4060, -1900), (4061, -1900) };
            if (HomesteadPlacement.CheckWallCells(withPlanned, standingPlanned, twoMore) !=
                    "THIS LAND HOLDS AS MUCH WALL AS IT MAY")
                return Say("    two more cells with ten standing and ten set aside, a cap of 21, were not refused");

            /* Twenty standing: one more cell stands under a cap of twenty-one, not under a cap of twenty. */
            if (HomesteadPlacement.CheckWallCells(
                    HomesteadPlacement.IndexOf(WlCtx(record, null, null, ClaimBook with { MaxWallCells = 21 }, null), laid),
                    laid, new[] { (4080, -1920) }) != null)
                return Say("    the twenty-first cell with a cap of twenty-one was refused");
            // Twenty cells are laid and the cap is 20, so any new cell must be refused.
            return HomesteadPlacement.CheckWallCells(ceiling, laid, new[] { (4080, -1920) }) ==
                "THIS LAND HOLDS AS MUCH WALL AS IT MAY" ||
                Say("    a cell past the cap was not refused");
        }

        /// <summary>The laid line is still the one drawn - one click makes a corner, each next
        /// click lays the line to it, a right-click lifts a stretch - and a line too long is
        /// refused and leaves the pen down.</summary>
        internal bool PenLaysTheLine()
        {
            EditRoom room = WlRoom(EditTool.Wall);

            /* Four anchors around the desk. */
            HomesteadScreen screen = room.Screen;
            HomesteadPlan work = screen.WorkForChecks;
            (int deskX, int deskZ) = WlDesk(room.Rig);
            (int X, int Z) first = (deskX - 40, deskZ - 35), second = (deskX - 40, deskZ + 35), third = (deskX + 10, deskZ + 35),
                stretch = (deskX - 15, deskZ + 35);
            if (!WlReaches(room, first, second, third, stretch))
                return Say("    FLOOR: the pointer does not read the anchors' cells");

            /* The first corner is one click: a pen, not a wall. */
            room.ClickRel(first);
            // The first click lays one cell and counts as one undo gesture.
            if (WlWorkCells(room).Count != 1 || screen.WallPenForChecks != room.World(first) || screen.UndoDepthForChecks != 1)
                return Say($"    the first corner: {WlWorkCells(room).Count} cells, pen {screen.WallPenForChecks}, {screen.UndoDepthForChecks} gestures");

            /* The second lays the line between them. */
            room.ClickRel(second);
            List<(int X, int Z)> side = WlLine(first, second);
            if (!WlSame(WlWorkCells(room), side) || screen.WallPenForChecks != room.World(second) || screen.UndoDepthForChecks != 2)
                return Say($"    the second corner lays {WlWorkCells(room).Count} cells, the line is {side.Count}");

            /* The third: two sides, their corner once. */
            room.ClickRel(third);
            // The shared corner cell appears in both line segments, so comparisons go through
            // sets, which count it once.
            List<(int X, int Z)> rim = side.Concat(WlLine(second, third)).ToList();
            if (!WlSame(WlWorkCells(room), rim) || screen.UndoDepthForChecks != 3)
                return Say(
                    $"    the third corner lays the wall to {WlWorkCells(room).Count} cells, want {new HashSet<(int, int)>(rim).Count}");
            /* it is the plan's runs too */
            if (!work.Walls.SequenceEqual(WlRuns(rim)))
                return Say("    the plan's runs are not the canonical runs of the cells drawn");

            /* five stone a cell */
            HomesteadOffice.ArrangeBill bill = HomesteadOffice.BillFor(room.Rig.Host, room.Rig.Record.Plan, work);
            int distinct = new HashSet<(int, int)>(rim).Count;
            // The bill charges five stone for each distinct cell, so the shared corner is paid for
            // once.
            if (bill.StoneToPay != 5 * distinct || bill.WallCellsAfter != distinct)
                return Say($"    the bill is {bill.StoneToPay} stone for {bill.WallCellsAfter} cells, want {5 * distinct}");

            /* A right-click lifts the stretch from the pen to there. */
            WlRight(room, stretch);
            // The right-click lifts the cells on row deskZ + 35 from the pen at deskX + 10 back to
            // deskX - 15, endpoints included.
            List<(int X, int Z)> left = rim.Where(cell => cell.Z != deskZ + 35 || cell.X < deskX - 15 || cell.X > deskX + 10).ToList();
            if (!WlSame(WlWorkCells(room), left) || screen.WallPenForChecks != room.World(stretch) || screen.UndoDepthForChecks != 4)
                return Say($"    the stretch lifted leaves {WlWorkCells(room).Count} cells, want {new HashSet<(int, int)>(left).Count}");

            /* Clicking the anchors laid one gesture over the top. */
            room.ClickRel(first);
            room.ClickRel(second);
            int over = screen.UndoDepthForChecks;
            // Clicking over cells that are already wall still adds exactly one gesture for the two
            // clicks, taking the depth from 4 to 5.
            if (over != 5) return Say($"    corner a laid over wall that was there was not one gesture or none ({over})");

            /* Ctrl-Z puts the plan back into the live object and lifts the pen */
            screen.KeyForChecksEdit(Key.Z, true, false);
            room.Frame();
            // Undo must restore into the same plan object the screen holds, not swap in a copy,
            // and it must also lift the pen.
            if (!ReferenceEquals(work, screen.WorkForChecks) || screen.WallPenForChecks.HasValue)
                return Say($"    Ctrl-Z did not put the plan back into the live object, or left the pen down");

            /* a click puts the pen down */
            room.ClickRel((deskX + 30, deskZ - 20));
            if (screen.WallPenForChecks == null) return Say("    a click did not put the pen down");
            /* after the tool is put down and taken up again, a click is a first corner */
            screen.SetToolForChecks(EditTool.Prop);
            room.Frame();
            screen.SetToolForChecks(EditTool.Wall);
            room.Frame();
            int before = WlWorkCells(room).Count;
            room.ClickRel((deskX + 30, deskZ - 40));
            if (screen.WallPenForChecks == null || WlWorkCells(room).Count != before + 1)
                return Say(
                    $"    after putting the tool down, a click laid {WlWorkCells(room).Count - before} cells (a first corner is one)");
            /* a line of 400 steps is refused and lays nothing */
            string runs = screen.WorkForChecks.Walls.Count.ToString();
            // The run count is captured beforehand so a refused line can be shown to have laid
            // nothing at all.
            if (screen.LayWallForChecks(room.World((deskX + 30, deskZ - 40)).x + 400, room.World((deskX + 30, deskZ - 40)).z) ||
                screen.WorkForChecks.Walls.Count.ToString() != runs)
                return Say("    a line of 400 steps was laid");
            if (screen.BannerForChecks != "THAT LINE IS TOO LONG - CLICK A CORNER NEARER")
                return Say($"    a line of 400 steps: banner '{screen.BannerForChecks}'");

            /* A line of exactly a square's side is not too long (it is refused for leaving the
               land); one step more is. */
            (int X, int Z) pen = screen.WallPenForChecks.Value;
            // A line exactly Span steps long passes the length limit and is then refused only for
            // leaving the land; Span + 1 steps hits the length limit first.
            int side2 = HomesteadBook.Current.Span;
            if (screen.WallVerdictForChecks(pen.X + side2, pen.Z) != "IT MUST STAND ON YOUR LAND")
                return Say($"    a line of exactly a square's side in steps: '{screen.WallVerdictForChecks(pen.X + side2, pen.Z)}'");
            if (screen.WallVerdictForChecks(pen.X + side2 + 1, pen.Z) != "THAT LINE IS TOO LONG - CLICK A CORNER NEARER")
                return Say("    a line of a square's side and one step was not too long");
            /* A stretch of 400 steps is not lifted either. */
            return !screen.LiftWallForChecks(room.World((deskX + 30, deskZ - 40)).x + 400, room.World((deskX + 30, deskZ - 40)).z) ||
                Say("    a stretch of 400 steps was lifted");
        }
    }
}
