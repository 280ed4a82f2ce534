using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Each BalloonCheck returns an int and the checks are summed, so the method's result is the
    /// combined count from all six groups of station rules.
    /// </summary>
    private static int BalloonRules() =>
        BalloonCheck("THE STATION STANDS WHOLLY ON THE LAND AND AWAY FROM THE DESK (HR57, the book's StationFromDesk): its whole pad - three round the basket and on east to the balloonist and a column past him - must be inside the owned squares (one column over any edge is refused IT MUST STAND ON YOUR LAND); it stands at least StationFromDesk (24) from the desk by the straight line, not by squares (24.04 along a diagonal stands, 23 is refused with its distance), and off the desk's reserve",
            static () =>
            {
                // An owner's record with no squares named; the edge cases below show it owning one
                // square whose columns run from 0 to 199 on both axes.
                var lone = EditCtx(EditRec());
                var plan = new HomesteadPlan();
                // Guard case: if a station in the middle of open land fails, every later result
                // would mean nothing, so this one is reported as the floor.
                string? openWords = StationWords(lone, plan, 60, 60);
                if (openWords != null) return Say($"    FLOOR: a station in the open was refused: {openWords}");

                // Each pair puts the centre on the last column that keeps the whole pad on the
                // land, then one column past it. West and north allow 3 and south allows 196, but
                // east allows 195, because the pad runs one column farther east for the
                // balloonist.
                foreach (var (what, x, z, stands) in new[]
                {
                    ("west", 3, 60, true), ("west, a column over", 2, 60, false),
                    ("east", 195, 60, true), ("east, a column over", 196, 60, false),
                    ("north", 60, 3, true), ("north, a column over", 60, 2, false),
                    ("south", 60, 196, true), ("south, a column over", 60, 197, false),
                })
                {
                    // A spot that should stand must give null. A spot that should be refused must
                    // give exactly the land wording, so a refusal for some other reason still
                    // fails the check.
                    string? words = StationWords(lone, plan, x, z);
                    if (stands && words != null)
                        return Say($"    the station {what} ({x}, {z}) was refused: {words}");
                    // This also fails when words is null, so an edge spot that is wrongly accepted
                    // is caught here too.
                    if (!stands && words != "IT MUST STAND ON YOUR LAND")
                        return Say($"    the station {what} ({x}, {z}): '{words}'");
                }

                // A seam between two owned squares is fine; a gap between two is not.
                var lattice = EditCtx(EditRec(new Lattice(0, 0), new Lattice(1, 0)));
                // The gap skips square 1, so columns 200 to 399 are not owned, and a pad centred
                // at 197 runs into them.
                var gap = EditCtx(EditRec(new Lattice(0, 0), new Lattice(2, 0)));
                // Centred at 197, the pad's east columns cross into the next square at 200; on
                // adjoining squares that is still owned land.
                if (StationWords(lattice, plan, 197, 60) != null)
                    return Say("    a station across the seam of two squares of one homestead was refused");
                if (StationWords(gap, plan, 197, 60) != "IT MUST STAND ON YOUR LAND")
                    return Say("    a station across the gap between two squares was not refused");

                // The reserve is measured by the straight line to the desk, not by the squares a diagonal crosses.
                int station = ClaimBook.StationFromDesk;
                // This is the smallest whole step along each axis whose diagonal reaches the
                // reserve: with 24, ceil(24 / 1.414) = 17, and 17 * 1.414 is about 24.04.
                int along = (int)Math.Ceiling(station / Math.Sqrt(2.0));
                // The centre at (100, 100 - station) stands the station from the desk north of it.
                string? beyond = StationWords(lone, plan, 100, 100 - station);
                // The desk sits at (100, 100), so a centre at z 76 is exactly 24 off; the bound is
                // inclusive.
                if (beyond != null) return Say($"    a station exactly {station} from the desk was refused: {beyond}");
                // The refusal words carry the measured distance and the required one, so an exact
                // string match also checks the distance reported.
                string justWithin = StationDistanceWords(station - 1, station);
                if (StationWords(lone, plan, 100, 100 - (station - 1)) != justWithin)
                    return Say($"    a station {station - 1} from the desk: '{StationWords(lone, plan, 100, 100 - (station - 1))}'");
                // At (117, 117) the straight-line distance is about 24.04, which must stand even
                // though each axis is only 17 off.
                if (StationWords(lone, plan, 100 + along, 100 + along) != null)
                    return Say($"    a station {along * Math.Sqrt(2.0):0.00} from the desk along a diagonal ({along} squares each way) was refused - the distance is the straight line");
                // One step closer, at 16 each way, is about 22.63; it must be refused with that
                // value passed through unrounded.
                string justWithin45 = StationDistanceWords((along - 1) * Math.Sqrt(2.0), station);
                if (StationWords(lone, plan, 100 + along - 1, 100 + along - 1) != justWithin45)
                    return Say($"    a station {(along - 1) * Math.Sqrt(2.0):0.00} from the desk along a diagonal: '{StationWords(lone, plan, 100 + along - 1, 100 + along - 1)}'");
                // A copy of the book with a larger reserve, to show the 24 is read from the book
                // and not fixed into the rule.
                var shortDistance = EditCtx(EditRec(), rules: ClaimBook with { StationFromDesk = 40 });
                if (StationWords(shortDistance, plan, 100, 100 - station) != StationDistanceWords(station, 40))
                    return Say($"    with StationFromDesk 40 a station {station} away: '{StationWords(shortDistance, plan, 100, 100 - station)}'");
                // A centre at z 60 is exactly 40 north of the desk, the new inclusive bound.
                if (StationWords(shortDistance, plan, 100, 60) != null)
                    return Say("    with StationFromDesk 40 a station 40 away was refused");
                // Setting the distance rule to 0 leaves only the desk's own reserve, so the pad's
                // north-south reach can be measured against it.
                var noReserve = EditCtx(EditRec(), rules: ClaimBook with { StationFromDesk = 0 });
                // The pad runs 3 south of the centre, so this puts its southern row one column
                // north of the reserve's edge. For example, with a reserve R, the centre is 100 -
                // R - 4 and the pad's south row is 100 - R - 1.
                int levelPad = 100 - ClaimBook.DeskReserve - 1 - 3;
                if (StationWords(noReserve, plan, 100, levelPad) != null)
                    return Say("    with StationFromDesk 0 a pad a column clear of the desk's reserve was refused");
                // One step south makes the pad touch the reserve, which must give the desk
                // wording, not a distance.
                return StationWords(noReserve, plan, 100, levelPad + 1) == "THE PROPERTY DESK STANDS THERE" ||
                       Say($"    with StationFromDesk 0 a pad touching the desk's reserve: '{StationWords(noReserve, plan, 100, levelPad + 1)}'");
            }) +
        BalloonCheck("THE STATION KEEPS THE BOOK'S CLEARANCES FROM WHAT THE PLAN HAS (HR57, the mayor's R9 constants): a building's footprint, a wall cell and a wall gate must be StationBuildingClear (8) off, a road never on the pad and StationRoadClear (2) columns of ground beyond it on every side (the dial binds at every value), a field and a piece never on the pad - 7 refused, 8 stands - a set-aside building blocks nothing, and every number is the book's",
            static () =>
            {
                // The probe holds the context and builds a plan for each case, so every case
                // starts from an empty plan plus the one piece added.
                var probe = new RulesProbe();
                // FixedPlans makes every building use the BalloonHall shape, so the footprint
                // offsets behind the 7 and 8 figures stay stable.
                var fixedPlans = new FixedPlans(BalloonHall);
                probe.ctx = EditCtx(EditRec(), plans: fixedPlans);

                // A hall centred at x 72 leaves a 7-block gap to the pad; from the numbers, its
                // footprint begins 4 west of its centre and the pad ends at x 61.
                string? near = probe.BalloonWords(p => p.Buildings.Add(HallAt(72, 60)));
                if (near != "A BUILDING STANDS 7 BLOCKS FROM THE BALLOON STATION, NEEDS 8")
                    return Say($"    a building 7 off: '{near}'");
                string? clear = probe.BalloonWords(p => p.Buildings.Add(HallAt(73, 60)));
                if (clear != null) return Say($"    a building 8 off was refused: {clear}");
                if (probe.BalloonWords(p => p.Buildings.Add(HallAt(48, 60))) == null ||
                    probe.BalloonWords(p => p.Buildings.Add(HallAt(60, 71))) == null ||
                    probe.BalloonWords(p => p.Buildings.Add(HallAt(60, 49))) == null)
                    return Say("    a building 7 off to the west, north or south was not refused");
                // The gap on a diagonal is the larger of the x gap and the z gap, so 7 on both
                // axes is still 7 and must be refused.
                if (probe.BalloonWords(p => p.Buildings.Add(HallAt(72, 71))) == null)
                    return Say("    a building 7 off diagonally was not refused (the gap is the larger of the two)");

                // A set-aside building blocks nothing.
                probe.aside = HallAt(72, 60); probe.aside.Suspended = true;
                // AddAside puts into the plan the suspended hall that was set up just above.
                string? asideWords = probe.BalloonWords(probe.AddAside);
                if (asideWords != null) return Say($"    a set-aside building blocked the station: {asideWords}");

                // The book's clearance is StationBuildingClear: a stricter one moves the line.
                var wider = EditCtx(EditRec(), rules: ClaimBook with { StationBuildingClear = 12 }, plans: fixedPlans);
                // With the clearance at 12, the gap is 10 at x 75 and 12 at x 77; the second must
                // stand, so the bound is inclusive.
                string? tooNear = probe.BalloonWords(p => p.Buildings.Add(HallAt(75, 60)), wider);
                string? enough = probe.BalloonWords(p => p.Buildings.Add(HallAt(77, 60)), wider);
                if (tooNear == null || enough != null) return Say($"    with StationBuildingClear 12 a building 10 off: '{tooNear}', one 12 off: '{enough}'");

                // A wall cell and a wall gate the same distance, and a road never in the basket at all.
                if (probe.BalloonWords(p => p.Walls.Add(new CellRun(67, 50, 21))) == null ||
                    probe.BalloonWords(p => p.Walls.Add(new CellRun(68, 50, 21))) != null)
                    return Say($"    a wall 7 off along z: '{probe.BalloonWords(p => p.Walls.Add(new CellRun(67, 50, 21)))}', one 8 off: '{probe.BalloonWords(p => p.Walls.Add(new CellRun(68, 50, 21)))}'");
                // A single wall cell at z 67 is 7 off the pad's south edge at z 63 if measured as
                // a gap; it is checked along the other axis from the run above.
                if (probe.BalloonWords(p => p.Walls.Add(new CellRun(60, 67, 1))) == null ||
                    probe.BalloonWords(p => p.Walls.Add(new CellRun(60, 68, 1))) != null)
                    return Say($"    a wall cell 7 off along x: '{probe.BalloonWords(p => p.Walls.Add(new CellRun(60, 67, 1)))}', one 8 off: '{probe.BalloonWords(p => p.Walls.Add(new CellRun(60, 68, 1)))}'");
                if (probe.BalloonWords(p => p.WallGates.Add(new Cell(67, 60))) == null ||
                    probe.BalloonWords(p => p.WallGates.Add(new Cell(68, 60))) != null)
                    return Say($"    a wall gate 7 off: '{probe.BalloonWords(p => p.WallGates.Add(new Cell(67, 60)))}', one 8 off: '{probe.BalloonWords(p => p.WallGates.Add(new Cell(68, 60)))}'");
                // A road whose cells run straight through the basket's column.
                if (probe.BalloonWords(p => p.Roads.Add(new CellRun(60, 50, 21))) != "A ROAD RUNS TOO NEAR THE BALLOON STATION")
                    return Say("    a road through the basket was not refused");

                // The road clearance is StationRoadClear columns of ground beyond the pad on every side, at every
                // value of the dial: up to it a road is refused, one column past it is accepted.
                probe.pad = HomesteadPlacement.StationPad(60, 60);
                // The dial is checked at several values, 0 and the book's own value included, so
                // an off-by-one shows at any value and not only at the default.
                foreach (int road in new[] { 0, 1, ClaimBook.StationRoadClear, 3, 6 })
                {
                    // Each value gets its own context with a copy of the book, so no dial setting
                    // carries over to the next.
                    var dial = EditCtx(EditRec(), rules: ClaimBook with { StationRoadClear = road }, plans: fixedPlans);
                    foreach (string side in new[] { "north", "south", "west", "east" })
                    {
                        // The range is inclusive: a road 0 columns beyond is on the edge of the
                        // pad, and one at the dial's value is still inside the margin.
                        for (int n = 0; n <= road; n++)
                        {
                            if (probe.BalloonRoadWords(dial, side, n) != "A ROAD RUNS TOO NEAR THE BALLOON STATION")
                                return Say($"    with StationRoadClear {road} a road {side} of the pad, {n} columns beyond its edge, was not refused");
                        }
                        // One column past the margin must be accepted, which fixes the bound
                        // exactly at the dial's value.
                        string? past = probe.BalloonRoadWords(dial, side, road + 1);
                        if (past != null)
                            return Say($"    with StationRoadClear {road} a road {side} of the pad, {road + 1} columns beyond its edge (past the margin), was refused: {past}");
                    }
                }

                // A field on the pad, and anything on it at all.
                string? field = probe.BalloonWords(p => p.Plots.Add(new CellRun(57, 60, 2)));
                // The pad's north row is z 57, so a field starting at 56 with length 2 would reach
                // 57 if it ran along z; since it is accepted, the run goes along x.
                string? offField = probe.BalloonWords(p => p.Plots.Add(new CellRun(56, 60, 2)));
                if (field != "A FIELD LIES ON THE BALLOON STATION" || offField != null)
                    return Say($"    a field on the pad's north row: '{field}', one a row off: '{offField}'");
                // x 64 is the column past the balloonist, the pad's easternmost column.
                if (probe.BalloonWords(p => p.Props.Add(Prop("pp_chair", 64, 60, 0, false))) != "A PIECE STANDS ON THE BALLOON STATION")
                    return Say("    a chair on the pad's east column was not refused");
                // x 65 lies outside the pad, and pieces need no clearance beyond it.
                string? propOff = probe.BalloonWords(p => p.Props.Add(Prop("pp_chair", 65, 60, 0, false)));
                if (propOff != null) return Say($"    a chair a column off the pad was refused: {propOff}");
                // A set-aside piece does not block the station.
                return probe.BalloonWords(p => p.Props.Add(Prop("pp_chair", 60, 60, 0, true))) == null ||
                       Say("    a set-aside piece on the pad blocked the station");
            }) +
        BalloonCheck("THE STATION STANDS ON DRY, LEVEL GROUND WITH NOTHING LYING NEAR (HR57, HR37): any ONE wet column of the pad - its far corner too - refuses it THERE IS NO DRY GROUND FOR IT THERE; the basket's 3 x 3 and the balloonist's column must rise no more than two voxels (3 is refused THE GROUND THERE IS TOO STEEP FOR A BALLOON; a hill in the rest of the pad does not matter); a grave or a parked machine within three of the pad, anybody's, refuses it; a host with no ground to ask judges no slope",
            static () =>
            {
                // The probe answers ground and obstacle queries in world coordinates, so it must
                // know where the land's origin sits.
                var probe = new GroundProbe();
                var plan = new HomesteadPlan();
                // From the lamp check, local (60, 60) maps to world (4060, -1940), so the origin
                // is at (4000, -2000).
                probe.worldX = 4060;
                probe.worldZ = -1940;

                // Wet: one wet column of the pad refuses it, its far corner included; one just off the pad does not.
                if (StationWords(EditCtx(EditRec(), standable: probe.FarCornerWet), plan, 60, 60) != "THERE IS NO DRY GROUND FOR IT THERE")
                    return Say("    a wet column at the pad's far corner did not refuse the station");
                // A wet column just beyond the pad's edge must not count, which fixes the exact
                // area being checked.
                string? edge = StationWords(EditCtx(EditRec(), standable: probe.JustOffPadWet), plan, 60, 60);
                if (edge != null)
                    return Say($"    a wet column just off the pad refused the station: {edge}");
                if (StationWords(EditCtx(EditRec(), standable: probe.BasketWet), plan, 60, 60) != "THERE IS NO DRY GROUND FOR IT THERE")
                    return Say("    a wet basket did not refuse the station");

                // Steepness: the basket's 3 x 3 and the balloonist's column must rise no more than two voxels; a hill
                // elsewhere on the pad does not matter. Foreign: a grave or a machine within three of the pad refuses it.
                if (StationWords(SlopedCtx(probe.EastThreeUp), plan, 60, 60) != "THE GROUND THERE IS TOO STEEP FOR A BALLOON")
                    return Say("    a balloonist's column three voxels up did not refuse the station");
                // A rise of two is the most allowed, so two must stand and three must be refused.
                string? gentle = StationWords(SlopedCtx(probe.EastTwoUp), plan, 60, 60);
                if (gentle != null) return Say($"    a balloonist's column two voxels up refused the station: {gentle}");
                if (StationWords(SlopedCtx(probe.BasketHigh), plan, 60, 60) != "THE GROUND THERE IS TOO STEEP FOR A BALLOON")
                    return Say("    a corner of the basket's 3 x 3 three voxels up did not refuse the station");
                // The west edge is outside the basket's 3 x 3 and the balloonist's column, so
                // steepness is never checked there.
                string? down = StationWords(SlopedCtx(probe.WestHill), plan, 60, 60);
                if (down != null) return Say($"    a hill at the pad's west edge (outside the level ground) refused the station: {down}");
                // With no ground source the slope and wet checks are skipped rather than failing,
                // so hosts without terrain can still place a station.
                string? noGround = StationWords(EditCtx(EditRec()), plan, 60, 60);
                if (noGround != null)
                    return Say($"    a host with no ground to ask refused the station: {noGround}");
                // A distance of three is inclusive and four stands, which fixes the obstacle
                // radius at three.
                if (StationWords(EditCtx(EditRec(), obstacles: probe.Lying(3, ObstacleKind.Grave)), plan, 60, 60) != "SOMETHING LIES HERE - A GRAVE")
                    return Say("    a grave three off the pad did not refuse the station");
                if (StationWords(EditCtx(EditRec(), obstacles: probe.Lying(3, ObstacleKind.Machine)), plan, 60, 60) != "SOMETHING LIES HERE - A MACHINE")
                    return Say("    a machine three off the pad did not refuse the station");
                return StationWords(EditCtx(EditRec(), obstacles: probe.Lying(4, ObstacleKind.Grave)), plan, 60, 60) == null ||
                       Say("    a grave four off the pad refused the station");
            }) +
        BalloonCheck("THE FIRST SPOT IS THE NEAREST CLEAR ONE (HR57): on an open land the station is put 24 from the desk (north of it: nearest first, ties by z then x, so two machines choose the same); a building, a wall or a road in the way moves it to the nearest spot that stands - and EVERY lattice spot nearer than the one chosen is refused (counted independently); the book's StationFromDesk moves the whole search; a land with nowhere dry has none",
            static () =>
            {
                // FixedPlans is needed because the search judges buildings against their
                // footprints.
                var fixedPlans = new FixedPlans(BalloonHall);
                var lone = EditCtx(EditRec(), plans: fixedPlans);
                int station = ClaimBook.StationFromDesk;

                // The search goes nearest first, with ties broken by z then x, so the northern
                // spot at exactly the reserve distance wins on open land and every machine gets
                // the same answer.
                var open = FirstStation(lone, new HomesteadPlan());
                if (open is null || open.Rotation != 0 || open.X != 100 || open.Z != 100 - station)
                    return Say($"    on open land the first spot is {FirstStation(lone, new HomesteadPlan())?.X}, {FirstStation(lone, new HomesteadPlan())?.Z}, want {100}, {100 - station}");
                // OnClearSpot checks that the spot stands and that every nearer lattice spot is
                // refused, so the search cannot skip a valid nearer one.
                if (!OnClearSpot(lone, new HomesteadPlan(), open, out string bad)) return Say($"    {bad}");

                // A house beside the nearest spot moves the station past it.
                var beside = new HomesteadPlan { Buildings = [HallAt(100, 100 - station + 7 + 4)] };
                // The hall's centre is 7 + 4 south of the nearest spot, which with the footprint
                // gives the 7-block gap that fails the clearance.
                var past = FirstStation(lone, beside);
                if (past is null || past.X == 100 && past.Z == 100 - station)
                    return Say("    a house 7 off the nearest spot did not move the station");
                if (!OnClearSpot(lone, beside, past, out bad)) return Say($"    {bad}");

                // A plan with a road and a wall in the way: the station is judged against what the plan has.
                var busy = new HomesteadPlan
                {
                    Roads = [new CellRun(100 - station, 40, 120)],
                    Walls = [new CellRun(60, 60, 80)],
                };
                // The road runs across the desk's north at the reserve distance, and the wall
                // crosses the middle of the land.
                var moved = FirstStation(lone, busy);
                if (moved is null) return Say("    with a road and a wall in the way there is no spot");
                if (!OnClearSpot(lone, busy, moved, out bad))
                    return Say($"    with a road and a wall in the way: {bad}");

                // The book's StationFromDesk moves the whole search.
                var shorter = EditCtx(EditRec(), rules: ClaimBook with { StationFromDesk = 40 }, plans: fixedPlans);
                // A longer reserve moves the first spot to exactly 40 north, so the search starts
                // from the book's value.
                var nearer = FirstStation(shorter, new HomesteadPlan());
                if (nearer is null || nearer.X != 100 || nearer.Z != 100 - 40)
                    return Say($"    with StationFromDesk 40 the first spot is {FirstStation(shorter, new HomesteadPlan())?.X}, {FirstStation(shorter, new HomesteadPlan())?.Z}, want {100}, {100 - 40}");
                if (!OnClearSpot(shorter, new HomesteadPlan(), nearer, out bad)) return Say($"    {bad}");

                // A land with no dry ground has no station.
                return FirstStation(EditCtx(EditRec(), standable: (_, _) => false, plans: fixedPlans), new HomesteadPlan()) == null ||
                       Say("    a land with no dry ground was given a station");
            }) +
        BalloonCheck("A PLAN IS JUDGED AGAINST THE STATION THAT STANDS (HR57, the placement's last hook): with a balloonist hired, a plan that brings a building, a wall, a wall gate, a road, a field or a piece within what the station needs is refused naming THAT piece (its kind and its index in its own list, so the screen washes it red); the same pieces a column farther are accepted; a land with no balloonist judges nothing; a set-aside piece is not judged",
            static () =>
            {
                var fixedPlans = new FixedPlans(BalloonHall);
                // StationRec gives a land whose balloonist already has a station at (60, 60);
                // judging works against that stored station.
                var standing = EditCtx(StationRec(60, 60), plans: fixedPlans);
                var unstationed = EditCtx(EditRec(), plans: fixedPlans);

                // An empty plan is accepted.
                if (Judge(standing, _ => { }) is { } nothing)
                    return Say($"    an empty plan was refused: {nothing.Words}");

                // A building at 7: named with the index of the list it came from.
                var second = Judge(standing, p => { p.Buildings.Add(HallAt(150, 150)); p.Buildings.Add(HallAt(72, 60)); });
                // The index counts within the piece's own list, so the screen can mark exactly
                // that entry; a harmless piece comes first to make the index 1.
                if (second is null || second.Kind != PieceKind.Building || second.Index != 1)
                    return Say("    a building 7 off, second in the list, is not named as building 1");
                if (Judge(standing, p => p.Buildings.Add(HallAt(73, 60))) is { } farther)
                    return Say($"    a building 8 off was refused: {farther.Words}");

                // A wall and a wall cell the same distance, and a wall gate; a road that runs through the basket.
                var wall = Judge(standing, p => { p.Walls.Add(new CellRun(10, 10, 5)); p.Walls.Add(new CellRun(67, 50, 21)); });
                if (wall is null || wall.Kind != PieceKind.Wall || wall.Index != 1) return Say("    a wall 7 off, second in the list, is not named as wall 1");
                var gate = Judge(standing, p => p.WallGates.Add(new Cell(67, 60)));
                if (gate is null || gate.Kind != PieceKind.WallGate || gate.Index != 0) return Say("    a wall gate 7 off is not named");
                var road = Judge(standing, p => p.Roads.Add(new CellRun(60, 50, 21)));
                if (road is null || road.Kind != PieceKind.Road || road.Index != 0) return Say("    a road through the basket is not named as road 0");
                if (road.Words != "A ROAD RUNS TOO NEAR THE BALLOON STATION") return Say($"    the road's words: '{road.Words}'");

                // A field on the pad and a piece on the pad.
                var field = Judge(standing, p => p.Plots.Add(new CellRun(60, 60, 2)));
                if (field is null || field.Kind != PieceKind.Plot || field.Index != 0) return Say("    a field on the pad is not named as plot 0");
                // The first chair is far from the pad, so only the second is named.
                var piece = Judge(standing, p => { p.Props.Add(Prop("pp_chair", 20, 20, 0, false)); p.Props.Add(Prop("pp_chair", 61, 60, 0, false)); });
                if (piece is null || piece.Kind != PieceKind.Prop || piece.Index != 1) return Say("    a piece on the pad, second in the list, is not named as piece 1");
                if (piece.Words != "A PIECE STANDS ON THE BALLOON STATION") return Say($"    the piece's words: '{piece.Words}'");

                // Pieces a column off the pad, and a road past the margin, are accepted; a set-aside piece is not judged.
                var pastTheMargin = 63 + ClaimBook.StationRoadClear + 1;
                if (Judge(standing, p =>
                {
                    p.Roads.Add(new CellRun(pastTheMargin, 50, 21));
                    p.Plots.Add(new CellRun(56, 60, 2));
                    p.Props.Add(Prop("pp_chair", 65, 60, 0, false));
                }) is { } farAway)
                    return Say($"    pieces a column off the pad (a road, past the margin) were refused: {farAway.Words}");
                // The true flag marks a set-aside piece, which is left out of judging even on the
                // centre of the pad.
                if (Judge(standing, p => p.Props.Add(Prop("pp_chair", 60, 60, 0, true))) is { } asleep)
                    return Say($"    a set-aside piece on the pad was refused: {asleep.Words}");

                // A land with no balloonist judges nothing, whatever its plan puts beside one that is not there.
                return Judge(unstationed, p =>
                {
                    p.Roads.Add(new CellRun(60, 50, 21));
                    p.Buildings.Add(HallAt(60, 71));
                }) == null || Say("    a plan was judged against a station the land does not have");
            }) +
        BalloonCheck("THE PAD IS MARKED BY TWO LAMPS AND CLEARS ITS OWN GROUND (HR28, HR57, the planner's hook): a homestead that has hired a balloonist plans, in the ONE prop feature after the desk, a village's street lamp north and south of the basket - three off it - and the scatter's trees are banned two cells round them; one with no balloonist plans none; the plan asks the world for nothing",
            static () =>
            {
                // A land with no balloonist plans the desk and the pieces its own plan carries.
                var world = EngineWorld();
                var plan = EditRec();
                plan.Plan.Props.Add(Prop("pp_chair", 30, 30, 0, false));
                // Passing false along with the shipped plans; the test only needs the single prop
                // feature, whose first prop must be the office desk.
                var feature = HomesteadPlanner.Plan(plan, world, ShippedPlans.Instance, false).OfType<VillagePropFeature>().Single();
                if (feature.Props.Count != 2 || feature.Props[0].AssetId != Benches.AssetOf(BenchKind.Office))
                    return Say($"    FLOOR: a land with no balloonist plans {feature.Props.Count} props (want the desk and the chair)");

                // A balloonist chose a station: in the same feature, after the desk, the pad's two lamps north and south of
                // the basket, and only then the owner's own pieces.
                plan.Station = new BalloonStation { X = 60, Z = 60, Rotation = 0 };
                var stationed = HomesteadPlanner.Plan(plan, world, ShippedPlans.Instance, false).OfType<VillagePropFeature>().Single();
                // The world coordinates of the station centre at local (60, 60), matching the
                // probe's origin above.
                int centreX = 4060, centreZ = -1940;
                if (stationed.Props.Count != 4) return Say($"    a land with a balloonist plans {stationed.Props.Count} props, want 4 (the desk, two lamps, the chair)");
                if (stationed.Props[0].AssetId != Benches.AssetOf(BenchKind.Office)) return Say("    the desk is not the first prop");
                // The order in the feature matters: the desk first, then the two lamps, then the
                // owner's pieces.
                var lamps = stationed.Props.Skip(1).Take(2).ToList();
                if (lamps.Any(l => l.AssetId != "stall_lamp_post")) return Say($"    the pad's props are {string.Join(", ", lamps.Select(l => l.AssetId))}, want stall_lamp_post");
                // Three off the basket, north and south of it.
                if (!lamps.Select(l => (l.X, l.Z)).OrderBy(c => c.Z).SequenceEqual([(centreX, centreZ - 3), (centreX, centreZ + 3)]))
                    return Say($"    the lamps stand at {string.Join(" ", lamps.Select(l => $"({l.X},{l.Z})"))}, want ({centreX},{centreZ - 3}) and ({centreX},{centreZ + 3})");
                if (stationed.Props[3].AssetId != "pp_chair") return Say("    the owner's own pieces do not come after the pad's");

                // The lamp's clearance: two cells off are banned, three are not.
                var shape = new ColumnShape { Height = 70 };
                // The ban is measured from the lamp along x: two cells off is inside it and three
                // is outside.
                bool two = stationed.ShapeColumn(centreX + 2, centreZ - 3, ref shape) && shape.TreesBanned;
                var farther = new ColumnShape { Height = 70 };
                bool three = stationed.ShapeColumn(centreX + 3, centreZ - 3, ref farther) && farther.TreesBanned;
                if (!two || three) return Say($"    the lamp's tree ban: two cells off {two}, three cells off {three}");

                // The rule reads the plan, not the world: the same station on a generator that has planned nothing.
                return HomesteadPlanner.Plan(plan, BalloonWorld(), ShippedPlans.Instance, false).OfType<VillagePropFeature>().Single().Props
                    .Select(p => (p.AssetId, p.X, p.Z, p.Rotation)).SequenceEqual(stationed.Props.Select(p => (p.AssetId, p.X, p.Z, p.Rotation))) ||
                       Say("    the plan is not the same on a generator that has planned nothing");
            });

    /// <summary>The words of the station's refusal for standing <paramref name="fromDesk"/> from the desk where the
    /// book needs <paramref name="needs"/>: the distance reported rounded down, as the office reports a gap.</summary>
    private static string StationDistanceWords(double fromDesk, int needs) =>
        $"TOO NEAR THE PROPERTY DESK - {SquareGeometry.Reported(fromDesk)} BLOCKS, NEEDS {needs}";

    /// <summary>The whole door's verdict on a plan built by <paramref name="build"/> - the station that stands is
    /// its last hook.</summary>
    private static PlacementFailure? Judge(PlacementContext context, Action<HomesteadPlan> build)
    {
        var plan = new HomesteadPlan();
        build(plan);
        return HomesteadPlacement.Validate(context, plan);
    }

    /// <summary>The context of the fixture land whose ground is everywhere dry, with its heights read from
    /// <paramref name="natural"/>.</summary>
    private static PlacementContext SlopedCtx(Func<int, int, int> natural)
    {
        var dry = EditCtx(EditRec(), standable: (_, _) => true);
        return new PlacementContext
        {
            Record = dry.Record, Rules = dry.Rules, Standable = dry.Standable, NaturalHeight = natural,
            Obstacles = dry.Obstacles, Strokes = dry.Strokes, AssetOf = dry.AssetOf, Placeable = dry.Placeable,
            Plans = dry.Plans,
        };
    }

    /// <summary>Whether <paramref name="spot"/> is the search's rightful answer, counted independently of it: on the
    /// snap grid round the desk, standing, and with every grid spot nearer the desk (ties by z then x) refused.</summary>
    private static bool OnClearSpot(PlacementContext context, HomesteadPlan plan, BalloonStation spot, out string bad)
    {
        var index = HomesteadPlacement.IndexOf(context, plan);
        var desk = context.Record.Desk;
        int snap = Math.Max(1, context.Rules.Snap);
        int dx = spot.X - desk.X, dz = spot.Z - desk.Z;
        if (dx % snap != 0 || dz % snap != 0)
        {
            bad = $"the spot {spot.X}, {spot.Z} is off the {snap}-grid round the desk";
            return false;
        }
        if (HomesteadPlacement.CheckStation(index, plan, spot.X, spot.Z) is { } why)
        {
            bad = $"the spot chosen, {spot.X}, {spot.Z}, is refused: {why}";
            return false;
        }
        long chosen = (long)dx * dx + (long)dz * dz;
        int reach = (int)Math.Ceiling(Math.Sqrt(chosen)) / snap + 1;
        int nearer = 0;
        for (int sz = -reach; sz <= reach; sz++)
            for (int sx = -reach; sx <= reach; sx++)
            {
                int ox = sx * snap, oz = sz * snap;
                long d = (long)ox * ox + (long)oz * oz;
                if (d > chosen || d == chosen && (oz > dz || oz == dz && ox >= dx))
                    continue;
                nearer++;
                if (HomesteadPlacement.CheckStation(index, plan, desk.X + ox, desk.Z + oz) is null)
                {
                    bad = $"the spot {desk.X + ox}, {desk.Z + oz} is nearer the desk than {spot.X}, {spot.Z} and stands (of {nearer} nearer)";
                    return false;
                }
            }
        bad = "";
        return true;
    }

    /// <summary>The station's plan-rule probe: a plan of one part judged against a station at the yard's cell.</summary>
    private sealed class RulesProbe
    {
        public PlacementContext ctx = null!;
        public PlacedBuilding aside = null!;
        public RectI pad;

        /// <summary>The station's words on a plan holding what <paramref name="build"/> puts in it.</summary>
        public string? BalloonWords(Action<HomesteadPlan> build, PlacementContext? context = null)
        {
            var plan = new HomesteadPlan();
            build(plan);
            return StationWords(context ?? ctx, plan, StationAtX, StationAtZ);
        }

        /// <summary>Puts the set-aside building in the plan.</summary>
        public void AddAside(HomesteadPlan plan) => plan.Buildings.Add(aside);

        /// <summary>The station's words on a road across the whole side of the pad, <paramref name="beyond"/> columns
        /// past its <paramref name="side"/> edge (0 is the edge row itself).</summary>
        public string? BalloonRoadWords(PlacementContext context, string side, int beyond)
        {
            int across = pad.MaxX - pad.MinX + 21;
            return BalloonWords(p =>
            {
                switch (side)
                {
                    case "north": p.Roads.Add(new CellRun(pad.MinZ - beyond, pad.MinX - 10, across)); break;
                    case "south": p.Roads.Add(new CellRun(pad.MaxZ + beyond, pad.MinX - 10, across)); break;
                    default:
                        int x = side == "west" ? pad.MinX - beyond : pad.MaxX + beyond;
                        for (int z = pad.MinZ - 10; z <= pad.MaxZ + 10; z++) p.Roads.Add(new CellRun(z, x, 1));
                        break;
                }
            }, context);
        }
    }

    /// <summary>The station's ground probe: wet columns, heights and things lying round a station whose centre is at
    /// the world cell (<see cref="worldX"/>, <see cref="worldZ"/>).</summary>
    private sealed class GroundProbe
    {
        public int worldX, worldZ;

        private RectI Pad => HomesteadPlacement.StationPad(worldX, worldZ);

        /// <summary>Dry but for the pad's far corner.</summary>
        public bool FarCornerWet(int x, int z) => !(x == Pad.MaxX && z == Pad.MaxZ);

        /// <summary>Dry but for the column just east of the pad's far corner.</summary>
        public bool JustOffPadWet(int x, int z) => !(x == Pad.MaxX + 1 && z == Pad.MaxZ);

        /// <summary>Dry but for the basket's own column.</summary>
        public bool BasketWet(int x, int z) => !(x == worldX && z == worldZ);

        /// <summary>Level at 100 but for the balloonist's column, three up.</summary>
        public int EastThreeUp(int x, int z) => x == worldX + HomesteadPlacement.StationPadRadius && z == worldZ ? 103 : 100;

        /// <summary>Level at 100 but for the balloonist's column, two up.</summary>
        public int EastTwoUp(int x, int z) => x == worldX + HomesteadPlacement.StationPadRadius && z == worldZ ? 102 : 100;

        /// <summary>Level at 100 but for a corner of the basket's 3 x 3, three up.</summary>
        public int BasketHigh(int x, int z) => x == worldX + 1 && z == worldZ + 1 ? 103 : 100;

        /// <summary>Level at 100 but for a hill along the pad's west edge.</summary>
        public int WestHill(int x, int z) => x == Pad.MinX ? 110 : 100;

        /// <summary>One thing of <paramref name="kind"/> lying <paramref name="gap"/> east of the pad.</summary>
        public IReadOnlyList<Obstacle> Lying(int gap, ObstacleKind kind) => [new Obstacle(Pad.MaxX + gap, worldZ, kind)];
    }
}
