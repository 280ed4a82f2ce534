using System.Numerics;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>
/// Review E1's lesson for a third time (HR13, HR29, HR37, HR54, HR61): the
/// drawing brush and the door judge a road's cells by one code and one
/// arithmetic (<see cref="HomesteadPlacement.RoadRunWords"/>). The lines are
/// the brush's plane arithmetic - every width one, three or five is its square,
/// a stroke between two cells is a run per step with nothing missed - and a
/// stroke and its reverse are one set: the same line. The arithmetic is set
/// against plain reads: painting a run that is already painted is the same run,
/// erasing what was painted gives back the list it was, erasing what is not
/// there changes nothing, a hole in a run is two runs, and the record keeps its
/// roads the way <see cref="HomesteadRoads.Canonical"/> keeps them, so the
/// redraw test and the door look at one list.
///
/// <para>The rule is the door's over real ground (HR37): every cell of a run
/// stands on the owner's own dry land, off her houses and clear of the public
/// strokes, and the strokes' own pad holds too - a road is a public stroke's,
/// 8 blocks of clear dry land around it and its bridges and tunnels. One cell
/// over an edge, one column that is under water, one corner of her own house:
/// the run is refused whole naming what stands in the way, with the record, the
/// bag and the revision as they were.</para>
///
/// <para>And the door takes a road for nothing (HR38, HR54): roads are free, so
/// a changed road is filed with the revision counted and the bag, the purse and
/// the stone untouched, the same road again is Ok and unchanged, and a road the
/// land will not take is refused whole naming the run with nothing moved. The
/// pass criteria are HOUSEHOLD.md §15's HR37 / HR54 lines.</para>
/// </summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Every road question (HR37, HR54): the brush's squares and the stroke's
    /// line, and that the runs of a stroke and its reverse are one set; the set
    /// arithmetic against the plain reads and the record keeping its roads
    /// canonical; the rule; the brush and the door in one judgment over three
    /// thousand runs, a plan that breaks a run and hostile runs; what the rule
    /// costs; and the door taking a road for nothing.
    /// </summary>
    /// <returns>0, or how many of those READS broke (HOW TO TEST.md's single count).</returns>
    private static int RoadsBrush() => 0
        + RoadCheck("THE BRUSH IS ONE, THREE OR FIVE CELLS SQUARE AND A STROKE IS THE LINE IT TRAVELLED (HR54): a stamp is as many rows of as many cells, centred on the cell it is set on; a width the brush has not is the lane's; a stroke between two cells lays a stamp at every step (fifty steps make fifty-one stamps laid end to end) - no gap, both ends stamped, one piece whatever the direction, the same line drawn backwards; and a jump past 4,096 steps is a jump, one stamp at its end", () =>
        {
            foreach (int width in new[] { 1, 3, 5 })
            {
                List<CellRun> stamp = [];
                HomesteadRoads.Stamp(100, 200, width, stamp);
                var s = HomesteadRoads.SetOf(stamp);
                int half = width / 2;
                if (stamp.Count != width || s.Cells != width * width
                    || s.Bounds != new RectI(100 - half, 200 - half, 100 + half, 200 + half))
                { return Say($"    a stamp of {width} is {stamp.Count} runs, {s.Cells} cells, {s.Bounds}"); }
            }
            // A width the brush has not is the lane's three.
            foreach (int width in new[] { 0, 2, 4, 6, -3, 99 })
            {
                List<CellRun> stamp = [];
                HomesteadRoads.Stamp(0, 0, width, stamp);
                if (HomesteadRoads.SetOf(stamp).Cells != 9) { return Say($"    a brush of width {width} is not the lane's three"); }
            }
            if (!HomesteadRoads.IsWidth(1) || !HomesteadRoads.IsWidth(3) || !HomesteadRoads.IsWidth(5)
                || HomesteadRoads.IsWidth(2) || !HomesteadRoads.Widths.SequenceEqual([1, 3, 5]))
            { return Say("    the brush's widths are not 1, 3 and 5"); }

            // A straight stroke is fifty-one stamps of three: no gap and both
            // ends stamped.
            var horizontal = HomesteadRoads.SetOf(HomesteadRoads.Stroke((10, 10), (60, 10), 3));
            // The stamps of width three overlap along the line. Columns 9 to 61 are 53 cells,
            // times 3 rows, which gives 159.
            if (horizontal.Cells != 159 || horizontal.Bounds != new RectI(9, 9, 61, 11))
            { return Say($"    a horizontal stroke of 50 is {horizontal.Cells} cells {horizontal.Bounds}, not 3 x 53 from 9 to 61"); }
            var vertical = HomesteadRoads.SetOf(HomesteadRoads.Stroke((10, 10), (10, 70), 5));
            // Width five from z 10 to 70 covers rows 8 to 72. That is 65 rows times 5 cells, which
            // gives 325.
            if (vertical.Cells != 325 || vertical.Bounds != new RectI(8, 8, 12, 72))
            { return Say($"    a vertical stroke of 60 with the road brush is {vertical.Cells} cells {vertical.Bounds}"); }
            // A width-one diagonal of 40 steps lays one cell per step plus the start, so 41 cells.
            // RoadsOnePiece asks that the cells join with no gap.
            var diagonal = HomesteadRoads.SetOf(HomesteadRoads.Stroke((0, 0), (40, 40), 1));
            if (diagonal.Cells != 41 || !diagonal.Contains(0, 0) || !diagonal.Contains(40, 40) || !diagonal.Contains(20, 20) || !RoadsOnePiece(diagonal))
            { return Say($"    a diagonal of 40 with the path brush is {diagonal.Cells} cells, whole: {RoadsOnePiece(diagonal)}"); }

            // The stroke is the line it travelled: no gap anywhere, both ends
            // stamped, one piece, and the same line drawn backwards stamps the
            // same cells.
            var random = new Random(5404);
            // The seed is fixed, so the 400 strokes are the same every run and any failure
            // repeats.
            for (int i = 0; i < 400; i++)
            {
                int width = new[] { 1, 3, 5 }[random.Next(3)];
                (int, int) from = (random.Next(-300, 300), random.Next(-300, 300));
                (int, int) to = (from.Item1 + random.Next(-250, 250), from.Item2 + random.Next(-250, 250));
                var line = HomesteadRoads.SetOf(HomesteadRoads.Stroke(from, to, width));
                var backwards = HomesteadRoads.SetOf(HomesteadRoads.Stroke(to, from, width));
                int half = width / 2;
                if (!RoadsOnePiece(line) || !RoadsOnePiece(backwards)) { return Say($"    a stroke of {width} from {from} to {to} has a gap"); }
                foreach (var end in new[] { from, to })
                {
                    // Both ends must carry the whole stamp, down to its opposite corners, and not
                    // just the centre cell.
                    if (!line.Contains(end.Item1, end.Item2) || !line.Contains(end.Item1 - half, end.Item2 - half) || !line.Contains(end.Item1 + half, end.Item2 + half)
                        || !backwards.Contains(end.Item1, end.Item2))
                    { return Say($"    a stroke of {width} from {from} to {to} does not stamp its end {end}"); }
                }
                // The length is floored at 1 so that a stroke whose ends coincide does not divide
                // by zero below.
                double length = Math.Max(1, Math.Sqrt((to.Item1 - from.Item1) * (double)(to.Item1 - from.Item1) + (to.Item2 - from.Item2) * (double)(to.Item2 - from.Item2)));
                foreach (var run in line.Runs.Take(40))
                {
                    // The cross product over the length is the perpendicular distance of the run's
                    // first cell from the ideal line. The products are taken in double.
                    double strays = Math.Abs((to.Item1 - from.Item1) * (double)(run.Z - from.Item2) - (to.Item2 - from.Item2) * (double)(run.X0 - from.Item1)) / length;
                    // The tolerance widens with the brush's half-width. This allows for the
                    // stamp's corners and the rounding of the stepped line.
                    if (strays > half * 1.5 + 2 + half)
                    { return Say($"    a stroke of {width} from {from} to {to} strays {strays:0.0} cells from its line"); }
                }
            }

            // More steps than the drag lays are a jump, one stamp at its end,
            // and 4,096 steps are the lot.
            var long1 = HomesteadRoads.SetOf(HomesteadRoads.Stroke((0, 0), (4097, 0), 3));
            // At 4,097 steps the stroke is taken as a jump. Only the end stamp is laid: 3 x 3 = 9
            // cells around (4097, 0), and the start cell is absent.
            if (long1.Cells != 9 || !long1.Contains(4097, 0) || long1.Contains(0, 0))
            { return Say($"    a jump of 4097 is {long1.Cells} cells"); }
            var along = HomesteadRoads.SetOf(HomesteadRoads.Stroke((0, 0), (4096, 0), 3));
            // Width three from 0 to 4096 spans columns -1 to 4097. That is 4,099 columns times 3
            // rows = 12,297 cells, so 4,096 steps is still a drag.
            if (along.Cells != 12297 || !along.Contains(0, 0) || !along.Contains(2048, 1) || !along.Contains(4096, -1))
            { return Say($"    a line of 4096 steps is {along.Cells} cells, not 3 x 4099"); }
            // A stroke that never moves still lays one stamp. At width five that is 5 x 5 = 25
            // cells.
            return HomesteadRoads.SetOf(HomesteadRoads.Stroke((7, 7), (7, 7), 5)).Cells == 25 || Say("    a stroke that did not move is not one stamp");
        })
        + RoadCheck("PAINTING AND ERASING ARE SET ARITHMETIC, AND THE RECORD KEEPS ITS ROADS CANONICAL (HR54, HR61): runs that touch or overlap are one run, listed by row then column; painting what is painted is the same list; erasing what was painted gives the list it was; erasing what is not there changes nothing; a stamp taken from the middle of a run leaves two; a run of no length is nothing; and the cells are counted once each", () =>
        {
            var road = HomesteadRoads.Canonical(HomesteadRoads.Stroke((0, 0), (40, 0), 3));
            // A width-three stroke from 0 to 40 is three rows, z -1, 0 and 1. Each row is one run
            // from x -1, 43 long, because the overlapping stamps merge.
            if (road.Count != 3 || road.Any(r => r.X0 != -1 || r.Len != 43))
            { return Say($"    a stroke of 40 is {road.Count} runs, {string.Join(" ", road)}"); }

            var loose = HomesteadRoads.Canonical([
                new CellRun(5, 10, 5), new CellRun(5, 15, 5), new CellRun(5, 12, 20),
                new CellRun(4, 30, 3), new CellRun(5, 100, 0), new CellRun(3, 0, 1)]);
            // In row 5 the runs 10-14 and 15-19 touch, and 12-31 overlaps them, so they merge into
            // 10-31, a length of 22. The zero-length run at 100 is dropped. Rows come out in order
            // 3, 4, 5.
            if (!loose.SequenceEqual([new CellRun(3, 0, 1), new CellRun(4, 30, 3), new CellRun(5, 10, 22)]))
            { return Say("    loose runs are " + string.Join(" ", loose)); }

            // Painting across what is painted is the same list.
            if (!HomesteadRoads.SameRuns(HomesteadRoads.Painted(road, HomesteadRoads.Stroke((10, 0), (20, 0), 3)), road))
            { return Say("    painting what was already painted changed the list"); }

            // A second road beside the first: the cells are counted once each.
            var crossed = HomesteadRoads.Painted(road, HomesteadRoads.Stroke((0, 10), (40, 10), 3));
            // The second road sits on rows 9 to 11, which neither touch nor overlap rows -1 to 1.
            // So it adds 3 x 43 = 129 cells and three runs, six runs in all.
            if (HomesteadRoads.CellsOf(crossed) != HomesteadRoads.CellsOf(road) + 129 || crossed.Count != 6)
            { return Say($"    a second road makes {HomesteadRoads.CellsOf(crossed)} cells in {crossed.Count} runs"); }

            // Erasing it is the list it was, and erasing where there is nothing
            // is nothing at all.
            var erased = HomesteadRoads.Erased(crossed, HomesteadRoads.Stroke((0, 10), (40, 10), 3));
            if (!HomesteadRoads.SameRuns(erased, road))
            { return Say("    painted then erased is " + string.Join(" ", erased) + ", not " + string.Join(" ", road)); }
            if (!HomesteadRoads.SameRuns(HomesteadRoads.Erased(road, HomesteadRoads.Stroke((200, 200), (210, 200), 3)), road))
            { return Say("    erasing where there is nothing changed the list"); }

            // A stamp taken from the middle of a road is a gap: two runs that
            // neither touch nor overlap.
            var gap = HomesteadRoads.Erased(road, [new CellRun(0, 20, 3)]);
            // Erasing cells 20 to 22 from -1..41 in row 0 leaves -1..19 (21 long) and 23..41 (19
            // long). The two untouched rows make the count four.
            if (gap.Count != 4 || HomesteadRoads.CellsOf(gap) != HomesteadRoads.CellsOf(road) - 3
                || !gap.Contains(new CellRun(0, -1, 21)) || !gap.Contains(new CellRun(0, 23, 19)))
            { return Say("    a hole in a run: " + string.Join(" ", gap)); }
            if (HomesteadRoads.Erased(road, road).Count != 0) { return Say("    erasing everything left something"); }

            // Two overlapping runs in row 0 are fifteen cells, and the three of
            // row 1 make eighteen.
            return HomesteadRoads.CellsOf([new CellRun(0, 0, 10), new CellRun(0, 5, 10), new CellRun(1, 0, 3)]) == 18 || Say("    overlapping runs were counted twice");
        })
        + RoadCheck("A ROAD STANDS ON THE OWNER'S OWN DRY LAND, OFF HER HOUSES AND CLEAR OF THE PUBLIC STROKES (HR37, HR54): every cell inside the squares - one column over an edge is refused IT MUST STAND ON YOUR LAND, across the seam of two squares of one homestead it stands, across the gap between two it is refused; every column standable - one wet column anywhere in a run refuses it; no cell inside a house's footprint (its yard is the house's own, left bare, not refused); and no nearer a road, bridge or tunnel than the book's pad - 8 away stands, 7 is refused TOO NEAR A ROAD - 7 BLOCKS, NEEDS 8, and the pad is the book's", () =>
        {
            // Inside the land, away from a wall, wet under nothing, no strokes.
            var inside = EditCtx(EditRec(), null, null, null, null, null, null);
            // The land here is one square, 200 x 200 cells, with rows and columns 0 to 199. These
            // runs touch each edge from inside.
            if (Rule(inside, 50, 10, 30, null) != null || Rule(inside, 0, 0, 200, null) != null
                || Rule(inside, 199, 0, 200, null) != null || Rule(inside, 50, 199, 1, null) != null || Rule(inside, 50, 0, 1, null) != null)
            { return Say("    a road inside the edges was refused"); }

            // One cell over an edge refuses the whole run, naming it.
            if (Rule(inside, 50, -1, 5, null) != "IT MUST STAND ON YOUR LAND" || Rule(inside, 50, 196, 5, null) != "IT MUST STAND ON YOUR LAND")
            { return Say("    a road over the west or east edge was not refused"); }
            // Rows -1 and 200 lie just outside the square.
            if (Rule(inside, -1, 20, 5, null) != "IT MUST STAND ON YOUR LAND" || Rule(inside, 200, 20, 5, null) != "IT MUST STAND ON YOUR LAND")
            { return Say("    a road over the north or south edge was not refused"); }

            // Two squares of one homestead side by side (HR8): the seam between
            // them is the owner's own ground.
            var two = EditCtx(EditRec(new Lattice(0, 0), new Lattice(1, 0)), null, null, null, null, null, null);
            // Two adjacent squares make columns 0 to 399 one holding, so runs across column
            // 199/200 stand.
            if (Rule(two, 50, 190, 20, null) != null || Rule(two, 50, 0, 400, null) != null)
            { return Say("    a road across the seam of two squares of one homestead was refused"); }
            if (Rule(two, 200, 190, 20, null) != "IT MUST STAND ON YOUR LAND")
            { return Say("    a road under the seam's south edge was not refused"); }

            var apart = EditCtx(EditRec(new Lattice(0, 0), new Lattice(2, 0)), null, null, null, null, null, null);
            // With a square between them left out, columns 200 to 399 are not hers. Column 400
            // starts the second square.
            if (Rule(apart, 50, 190, 20, null) != "IT MUST STAND ON YOUR LAND" || Rule(apart, 50, 400, 20, null) != null)
            { return Say("    a road across the gap between two squares was not refused, or one on the second square was"); }

            // Wet under a cell of the run: a column under open water is refused,
            // a run beside it is not.
            foreach (int wet in new[] { 10, 25, 39 })
            {
                // Only one column is dry-false. World z -1950 is row 50, because rows map to world
                // z by -2000 and columns to world x by 4000.
                var soak = EditCtx(EditRec(), (x, z) => x != ColumnX(wet) || z != -1950, null, null, null, null, null);
                if (Rule(soak, 50, 10, 30, null) != "THERE IS NO DRY GROUND FOR IT THERE") { return Say($"    a wet column at {wet} of a run did not refuse it"); }
                // Row 51 shares the wet column's x but not its z, so it must pass.
                if (Rule(soak, 51, 10, 30, null) != null) { return Say("    a wet column in another row refused a run"); }
                // These two runs stop just short of column 25 and start just after it.
                if (wet == 25 && (Rule(soak, 50, 10, 15, null) != null || Rule(soak, 50, 26, 14, null) != null))
                { return Say("    a run to either side of a wet column was refused"); }
            }

            // A house's footprint is refused A BUILDING STANDS THERE; the yard
            // beside it is not, and a house set aside blocks nothing.
            var hall = new StructureDefinition { Name = "pp_hall", SizeX = 11, SizeY = 8, SizeZ = 9 };
            var stead = new HomesteadPlan { Buildings = [new PlacedBuilding { Plan = "pp_hall", X = 100, Z = 100 }] };
            var standing = EditCtx(EditRec(), null, null, null, null, null, new FixedPlans([hall]));
            // The footprint is in world coordinates. The offsets below turn it back into the cells
            // that Rule takes.
            var footprint = HomesteadPlacement.FootprintOf(standing, stead.Buildings[0])!.Value;
            int northWallZ = footprint.MinZ + 2000;
            int westColumn = footprint.MinX - 4000, eastColumn = footprint.MaxX - 4000;
            if (Rule(standing, northWallZ, westColumn - 10, 8, stead) != null
                || Rule(standing, northWallZ, eastColumn + 2, 8, stead) != null)
            { return Say("    a road beside a house, in its yard, was refused"); }
            if (Rule(standing, northWallZ, westColumn - 5, 10, stead) != "A BUILDING STANDS THERE"
                || Rule(standing, northWallZ + 3, westColumn, 1, stead) != "A BUILDING STANDS THERE"
                || Rule(standing, northWallZ, eastColumn, 5, stead) != "A BUILDING STANDS THERE")
            { return Say("    a road over a house's footprint was not refused A BUILDING STANDS THERE"); }
            // The row just north of the footprint is outside the house and must stand.
            if (Rule(standing, northWallZ - 1, westColumn - 5, 30, stead) != null)
            { return Say("    a road along the house's north wall, outside it, was refused"); }
            // A suspended building is left out of the judgment.
            var asideStead = new HomesteadPlan { Buildings = [new PlacedBuilding { Plan = "pp_hall", X = 100, Z = 100, Suspended = true }] };
            if (Rule(standing, northWallZ, westColumn - 5, 10, asideStead) != null)
            { return Say("    a house set aside still blocks a road"); }

            // The public strokes and their pad (HR8, HR37, HR54): 8 blocks of
            // clear dry land around a road, a bridge or a tunnel; 8 away stands,
            // 7 is refused.
            var on100 = EditCtx(EditRec(), null, null, [RoadKeepOut()], null, null, null);
            // A run of nine from column 100 ends at 108, 8 clear of the road's edge. One more
            // cell, ending at 109, is 7 away and is refused.
            if (Rule(on100, 50, 100, 9, null) != null)
            { return Say("    a run ending 8 off a road was refused: '" + Rule(on100, 50, 100, 9, null) + "'"); }
            if (Rule(on100, 50, 100, 10, null) != "TOO NEAR A ROAD - 7 BLOCKS, NEEDS 8")
            { return Say("    a run reaching 7 off a road: '" + Rule(on100, 50, 100, 10, null) + "'"); }
            // Thirty cells reach onto the road itself, so the distance is 0.
            if (Rule(on100, 50, 100, 30, null) != "TOO NEAR A ROAD - 0 BLOCKS, NEEDS 8")
            { return Say("    a run across a road: '" + Rule(on100, 50, 100, 30, null) + "'"); }
            if (Rule(EditCtx(EditRec(), null, null, null, null, null, null), 50, 100, 80, null) != null)
            { return Say("    with no stroke a long run was refused"); }

            // The bridge's stroke and width put its edge one cell nearer than the road's. Here 7
            // cells stand and 8 are refused at 7 blocks.
            var bridge = new WildKeepOut(KeepOutShape.Stroke([new Vector2(4120f, -2500f), new Vector2(4120f, -1500f)], 5), 75, OffenderKind.Bridge, "A BRIDGE");
            if (Rule(EditCtx(EditRec(), null, null, [bridge], null, null, null), 50, 100, 7, null) != null
                || Rule(EditCtx(EditRec(), null, null, [bridge], null, null, null), 50, 100, 8, null) != "TOO NEAR A BRIDGE - 7 BLOCKS, NEEDS 8")
            { return Say("    a bridge's paved edge is not the road's"); }

            // The pad is the book's: at a pad of 12, a run 11 off the road is refused.
            var strict = EditCtx(EditRec(), null, null, [RoadKeepOut()], null, ClaimBook with { ObstructPad = 12 }, null);
            // With a pad of 12 the limits shift by four. Ending at 104 is 12 clear, and ending at
            // 105 is 11 and refused.
            return Rule(strict, 50, 100, 5, null) == null && Rule(strict, 50, 100, 6, null) == "TOO NEAR A ROAD - 11 BLOCKS, NEEDS 12"
                || Say($"    the pad is not the book's: '{Rule(strict, 50, 100, 5, null)}' / '{Rule(strict, 50, 100, 6, null)}'");
        })
        + RoadCheck("THE BRUSH AND THE DOOR ARE ONE JUDGEMENT (HR37, review E1's lesson): a cell the brush may paint is a cell the door takes - a run is refused if and only if one of its cells is, over three thousand runs on a land with wet columns, a house and a road beside it; a plan is refused at the FIRST run that breaks a rule, named by its index in the plan's list; and a hostile run (no length, a negative one, past the integers, a billion cells long, off the world) is refused at once and never throws or hangs", () =>
        {
            // Two squares with wet columns, a house and a road beside them.
            var hall = new StructureDefinition { Name = "pp_hall", SizeX = 11, SizeY = 8, SizeZ = 9 };
            var stead = new HomesteadPlan { Buildings = [new PlacedBuilding { Plan = "pp_hall", X = 60, Z = 150 }] };
            // The modulus marks about one column in 53 as wet. That scatters refusals through both
            // squares.
            var context = EditCtx(EditRec(new Lattice(0, 0), new Lattice(1, 0)), (x, z) => (x * 31 + z * 17) % 53 != 0, null, [FuzzKeepOut()], null, null, new FixedPlans([hall]));
            // The index is built once and every run below is judged against it, the same way the
            // door judges.
            var index = HomesteadPlacement.IndexOf(context, stead);
            var walk = new Random(37);
            int taken = 0, refused = 0;
            for (int i = 0; i < 3000; i++)
            {
                var run = new CellRun(walk.Next(-4, 206), walk.Next(-12, 420), walk.Next(1, 14));
                string? words = HomesteadPlacement.RoadRunWords(index, run);
                // Each cell is asked alone in world coordinates. The run's verdict must agree with
                // the cells': it is taken exactly when every cell would be.
                bool painted = Enumerable.Range(0, run.Len).All(k => HomesteadPlacement.RoadCellWords(index, 4000 + run.X0 + k, -2000 + run.Z) == null);
                if ((words == null) != painted) { return Say($"    run {run}: the run says '{words ?? "fine"}', its cells say {(painted ? "fine" : "refused")}"); }
                if (words == null) { taken++; } else { refused++; }
            }
            // Without both sides well filled, the agreement above would prove little.
            if (taken < 300 || refused < 300) { return Say($"    FLOOR: the fuzz made {taken} runs the rule takes and {refused} it refuses - it does not exercise both sides"); }

            // A plan is judged run by run in order and the index is into the
            // plan's list (HR37, HR54), and the two good runs alone pass.
            var plan = new HomesteadPlan
            {
                Roads =
                [
                    new CellRun(20, 20, 10),   // fine
                    new CellRun(21, 20, 10),   // fine
                    new CellRun(22, 195, 10),  // first breach: off the east edge
                    new CellRun(23, -5, 3),    // off the west edge, never reached
                ],
            };
            var typed = HomesteadPlacement.Validate(
                EditCtx(EditRec(), null, null, null, null, null, null), plan);
            // Index 2 is the first breach. The west-edge run at index 3 must not be the one named.
            if (typed is not { Kind: PieceKind.Road, Index: 2, Words: "IT MUST STAND ON YOUR LAND" })
            { return Say($"    the first road to break a rule: {typed}"); }
            // Removing index 2 twice drops both breaking runs and leaves the two good ones.
            plan.Roads.RemoveAt(2);
            plan.Roads.RemoveAt(2);
            if (HomesteadPlacement.Validate(EditCtx(EditRec(), null, null, null, null, null, null), plan) is not null)
            { return Say("    two good roads were refused"); }

            // The hostile shapes one at a time, timed (HR37): a run of no
            // length, a negative one, past the integers, a billion cells long,
            // and off the world.
            var timer = System.Diagnostics.Stopwatch.StartNew();
            // The land is empty of houses and strokes, so only the run's own shape can refuse it.
            var hostileIndex = HomesteadPlacement.IndexOf(EditCtx(EditRec(), null, null, null, null, null, null), new HomesteadPlan());
            foreach (var run in new[]
            {
                new CellRun(10, 10, 0), new CellRun(10, 10, -5), new CellRun(10, 10, int.MinValue),
                new CellRun(10, 10, int.MaxValue), new CellRun(10, int.MinValue, int.MaxValue),
                new CellRun(10, int.MaxValue, 5), new CellRun(int.MaxValue, 0, 5),
                new CellRun(int.MinValue, 0, 1), new CellRun(1_500_000_000, 10, 5),
                new CellRun(10, -1_500_000_000, 1000), new CellRun(10, 0, 1_000_000_000),
                new CellRun(5, 10, 400_000),
            })
            {
                // Every hostile run must be refused. Taking one, throwing or hanging all fail the
                // check.
                if (HomesteadPlacement.RoadRunWords(hostileIndex, run) is null) { return Say($"    the hostile run {run} was taken"); }
            }
            // Two seconds for twelve runs shows that none is walked cell by cell.
            if (timer.Elapsed.TotalSeconds >= 2.0) { return Say($"    twelve hostile runs took {timer.Elapsed.TotalSeconds:0.0} s"); }
            return true;
        })
        + RoadCheck("THE ROAD RULE COSTS WHAT THE DOOR CAN PAY (HR79's spirit): a road over a whole square - forty thousand cells in two hundred runs - is judged by the door in well under a second on the arithmetic alone, and forty thousand columns of the real ground, every one asked whether it is standable, in a few seconds at the worst; the most ground a homestead may hold is the book's runs times a square's side, a plan of that much passes and one cell over is refused at the run that passes it; a hostile plan of the most runs the book allows, each longer than any land, is refused at once", () =>
        {
            var timer = System.Diagnostics.Stopwatch.StartNew();
            var context = EditCtx(EditRec(), null, null, null, null, null, null);

            // A road over a whole square - two hundred runs of two hundred - is
            // judged on the runs' numbers alone.
            var square = new HomesteadPlan
            {
                Roads = Enumerable.Range(0, 200)
                    .Select(z => new CellRun(z, 0, 200)).ToList(),
            };
            // Two hundred runs of 200 fill the square exactly, 40,000 cells, and must pass on
            // bounds arithmetic alone.
            if (HomesteadPlacement.Validate(context, square) is { } judged)
            { return Say($"    a road over a whole square was refused: {judged.Words}"); }
            double arithmetic = timer.Elapsed.TotalSeconds;
            if (arithmetic > 1.0) { return Say($"    a whole square of road took {arithmetic:0.00} s to judge on arithmetic"); }

            // Every one of a square's forty thousand columns asked of the real
            // ground takes a few seconds at the worst.
            var standable = HomesteadPlacement.StandableOn(EngineWorld());
            timer.Restart();
            int found = 0;
            for (int z = 0; z < 200; z++)
            {
                for (int x = 0; x < 200; x++)
                {
                    // These are the world coordinates of the square's cells, in the same mapping
                    // as above.
                    if (standable(4000 + x, -2000 + z)) { found++; }
                }
            }
            double ground = timer.Elapsed.TotalSeconds;
            if (ground > 5.0) { return Say($"    40,000 columns of the real ground took {ground:0.0} s to ask"); }

            // A hostile plan of the most runs the book allows is refused at its
            // first run, at once; the most road a homestead may hold is the
            // book's, and a plan one run over it is refused at that run.
            var book = ClaimBook;
            var ceiling = new HomesteadPlan
            {
                Roads = Enumerable.Range(0, book.MaxRuns).Select(i => new CellRun(i, 0, 1_000_000_000)).ToList(),
            };
            timer.Restart();
            var capped = HomesteadPlacement.Validate(context, ceiling);
            double runCap = timer.Elapsed.TotalSeconds;
            // Every run is a billion cells long, longer than any land, so the very first is
            // refused. The half-second bound shows the rest are never walked.
            if (capped is not { Kind: PieceKind.Road, Index: 0 } || runCap >= 0.5)
            { return Say($"    a hostile plan: {capped}, {runCap:0.00} s"); }

            // Twenty-five squares, 5 x 5, make a holding 1,000 cells on a side. Runs of 1,000
            // therefore fit and only the road ceiling can refuse them.
            var smallHolding = EditCtx(EditRec(Enumerable.Range(0, 25).Select(n => new Lattice((short)(n % 5), (short)(n / 5))).ToArray()), null, null, null, null, null, null);
            var most = HomesteadPlacement.RoadCellsMost(ClaimBook);
            // The book's 4,096 runs times a square's side of 200 gives 819,200 cells.
            if (most != 819_200) { return Say($"    the most road a homestead may hold is {most}, not the 4,096 runs of a square's side that the book gives"); }
            // 819 runs of 1,000 are 819,000 cells, under the ceiling.
            if (HomesteadPlacement.Validate(smallHolding, Square(819, 1000)) is { } okAt)
            { return Say($"    a road of {819 * 1000} cells was refused: {okAt.Words}"); }
            // The 820th run brings the total to 820,000, past 819,200. So the refusal names index
            // 819.
            var overAt = HomesteadPlacement.Validate(smallHolding, Square(820, 1000));
            if (overAt is not { Kind: PieceKind.Road, Index: 819, Words: "THIS LAND HOLDS AS MUCH ROAD AS IT MAY" })
            { return Say($"    a road of {820 * 1000} cells: {overAt}"); }
            // The brush must refuse on the same run limit and cell limit as the door. Exactly at
            // both is allowed, and one over either is refused.
            if (HomesteadScreen.RoadOverTheBook(ClaimBook.MaxRuns, most, ClaimBook) || !HomesteadScreen.RoadOverTheBook(ClaimBook.MaxRuns + 1, 0, ClaimBook)
                || !HomesteadScreen.RoadOverTheBook(1, most + 1, ClaimBook))
            { return Say("    the brush's ceiling is not the runs and the cells the door's is"); }
            System.Console.WriteLine($"    (a whole square of roads judged in {arithmetic * 1000:0} ms on arithmetic; 40,000 columns asked of the real ground in {ground * 1000:0} ms; the book's most hostile runs refused in {runCap * 1000:0} ms)");
            return true;
        })
        + RoadCheck("THE DOOR TAKES A ROAD FOR NOTHING (HR54, HR38): roads are free - painted on a homestead's own ground a road is filed with the revision counted, and the bill, the bag, the purse and the stone are exactly as they were; the same road again is Ok and unchanged; a road over the edge of the land is refused whole naming the run, with the record, the bag and the revision as they were", () =>
        {
            var b = RoadsRig();
            var (cellX, cellZ) = b.Cells[0];
            var drawn = b.Plan();
            drawn.Roads = HomesteadRoads.Canonical(RoadsSquare(cellX, cellZ, 2));
            // Negative counts are clamped to zero, so the before-and-after sums compare only what
            // the bag holds.
            int taken = b.Host.Player.Inventory.Items.Sum(i => Math.Max(0, i.Count));
            int revisionBefore = b.Record.Revision;

            var filed = b.Arrange(drawn);
            if (!filed.Ok || !filed.Changed || filed.Bill is not { IsFree: true })
            { return Say($"    a road: ok {filed.Ok}, changed {filed.Changed}, free {filed.Bill?.IsFree}, '{filed.Line}'"); }
            if (b.Record.Revision != revisionBefore + 1 || !HomesteadRoads.SameRuns(b.Record.Plan.Roads, drawn.Roads))
            { return Say($"    the record was not filed with the road (revision {b.Record.Revision}, {b.Record.Plan.Roads.Count} runs)"); }
            // The bag, the keeper's owed amounts and the returned owed must all be empty or
            // unchanged.
            if (b.Host.Player.Inventory.Items.Sum(i => Math.Max(0, i.Count)) != taken || !b.Host.Keeper.Owed.IsEmpty || filed.Back is { Owed.IsNone: false })
            { return Say("    a road took something from the bag or put something in the purse"); }
            if (filed.Line.Contains("STONE", StringComparison.Ordinal) || filed.Line.Contains("PIECE", StringComparison.Ordinal))
            { return Say($"    the road's settlement speaks of a price: '{filed.Line}'"); }

            var again = b.Arrange(b.Plan());
            if (!again.Ok || again.Changed || again.Line != "NOTHING CHANGED")
            { return Say($"    the same road again: ok {again.Ok}, changed {again.Changed}, '{again.Line}'"); }

            // A run over the west edge is refused whole, naming it.
            string filedJson = b.Record.ToJson();
            var plan = b.Plan();
            plan.Roads = HomesteadRoads.Canonical([.. plan.Roads, new CellRun(-3, 20, 8)]);
            var refused = b.Arrange(plan);
            // Canonical reorders the runs, so the expected index is looked up after
            // canonicalising.
            int broken = plan.Roads.IndexOf(new CellRun(-3, 20, 8));
            if (refused.Ok || refused.Failure is not { Kind: PieceKind.Road } failure || failure.Index != broken || failure.Words != "IT MUST STAND ON YOUR LAND")
            { return Say($"    a road over the edge: ok {refused.Ok}, {refused.Failure}"); }
            // The record is compared as JSON, so any change to it, the revision included, shows
            // up.
            if (b.Record.ToJson() != filedJson || b.Host.Player.Inventory.Items.Sum(i => Math.Max(0, i.Count)) != taken)
            { return Say("    a refused road changed the record or the bag"); }

            // One revision behind the record is stale and must be turned away.
            var stale = b.Arrange(drawn, b.Record.Revision - 1);
            return !stale.Ok && stale.Line == "YOUR LAND CHANGED - OPEN IT AGAIN" || Say($"    a stale road: '{stale.Line}'");
        });

    /// <summary>The door's words for one road run - row <paramref name="z"/>,
    /// <paramref name="len"/> cells from column <paramref name="x0"/>, founder-relative -
    /// over <paramref name="plan"/>'s houses (none when it is null), or null when it stands.</summary>
    private static string? Rule(PlacementContext context, int z, int x0, int len, HomesteadPlan? plan) =>
        HomesteadPlacement.RoadRunWords(HomesteadPlacement.IndexOf(context, plan ?? new HomesteadPlan()), new CellRun(z, x0, len));

    /// <summary>The world x of a founder-relative column of the test holm (<see cref="EditRec"/>'s founder is 4000).</summary>
    private static int ColumnX(int column) => 4000 + column;

    /// <summary>Whether a set's cells are one piece: a cell joins the eight
    /// around it, so a diagonal that touches only at corners is whole.</summary>
    private static bool RoadsOnePiece(RunSet set)
    {
        var runs = set.Runs.ToList();
        var byRow = new Dictionary<int, List<int>>();
        for (int i = 0; i < runs.Count; i++)
        {
            if (!byRow.TryGetValue(runs[i].Z, out var row)) { byRow[runs[i].Z] = row = []; }
            row.Add(i);
        }
        // Flood from the first run through the rows above and below; a run reaches
        // another when their columns overlap or meet at a corner.
        var reached = new bool[runs.Count];
        var open = new Stack<int>();
        if (runs.Count > 0) { reached[0] = true; open.Push(0); }
        int count = open.Count;
        while (open.Count > 0)
        {
            var run = runs[open.Pop()];
            foreach (int dz in new[] { -1, 1 })
            {
                if (!byRow.TryGetValue(run.Z + dz, out var row)) { continue; }
                foreach (int j in row)
                {
                    var next = runs[j];
                    if (reached[j] || (long)next.X0 > (long)run.X0 + run.Len || (long)run.X0 > (long)next.X0 + next.Len) { continue; }
                    reached[j] = true;
                    count++;
                    open.Push(j);
                }
            }
        }
        return count == runs.Count;
    }

    /// <summary>The road of the fuzz: a public road bent across the second square, east of
    /// the house, so its pad refuses a band of both rows and columns.</summary>
    private static IWildKeepOut FuzzKeepOut() =>
        new WildKeepOut(KeepOutShape.Stroke([new Vector2(4180f, -2050f), new Vector2(4220f, -1900f), new Vector2(4300f, -1750f)], RoadFeature.HalfWidth), 75, OffenderKind.Road, "A ROAD");

    /// <summary>A plan whose roads are <paramref name="runs"/> rows of <paramref name="length"/>
    /// cells, from the founder's corner down.</summary>
    private static HomesteadPlan Square(int runs, int length) =>
        new() { Roads = Enumerable.Range(0, runs).Select(z => new CellRun(z, 0, length)).ToList() };

    /// <summary>The runs of a square of road <paramref name="half"/> cells to every side of a
    /// founder-relative cell.</summary>
    private static List<CellRun> RoadsSquare(int x, int z, int half) =>
        Enumerable.Range(z - half, 2 * half + 1).Select(row => new CellRun(row, x - half, 2 * half + 1)).ToList();
}
