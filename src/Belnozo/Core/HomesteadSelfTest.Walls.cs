/*
 * Self-tests for how homestead walls and wall gates are placed. WallsPlace runs seven named checks
 * through WallsCheck. Each check builds placement contexts and plans with small helpers, then
 * compares the PlacementFailure it gets back (its Kind, Index and Words) with the refusal it
 * expects. A check returns true when every assertion holds. Otherwise it returns what Say gives
 * for the first assertion that fails, and the rest of that check does not run. The helpers at the
 * end wrap a single run, a wall beside the hut, or a set of gates into a plan, or into the flo,
 * flp and flq states that the judging methods take by reference.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

// The wall checks: the land a wall stands on, what keeps it off, the caps, the gates, the closed ring,
// hostile plans, and the whole validator asking the walls.
internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Adds up, starting from zero, the integers that WallsCheck returns for each named check, in
    /// this order: land, obstacles, caps, gates, closed rings, hostile plans, candidate-cell parity
    /// and the whole validator. Every check runs, whatever an earlier one returned.
    /// </summary>
    static int WallsPlace()
    {
        return 0
            + WallsCheck("THE STONE STANDS WHOLLY ON THE LAND (HR37): a wall's cell and the three round it (a tower) must lie in the owner's squares - a run three in from the west, east, north or south edge stands, one cell nearer is refused IT MUST STAND ON YOUR LAND; across the seam of two squares of one homestead it stands, across the gap between two squares and over a corner where only the diagonal squares are owned it is refused; the run named is the one that fails", () =>
            {
                // A record with no extra lattice squares, so only the home square is owned. The
                // assertions put that square's cells at 0 to 199 on each axis.
                PlacementContext c3 = WlCtx(EditRec(Array.Empty<Lattice>()), null, null, null, null);
                // A wall cell keeps a tower of three cells round it on the owner's land. A run
                // starting at x 3 reaches 3 - 3 = 0. A run of twenty from 177 ends at 196, and 196
                // + 3 = 199. Both of these must stand.
                if (WlJudge(c3, 3, 50, 20) is not null || WlJudge(c3, 177, 50, 20) is not null || WlJudge(c3, 50, 3, 1) is not null || WlJudge(c3, 50, 196, 1) is not null)
                    return Say("    a wall three in from an edge was refused");

                // Starting at x 2, the tower reaches -1, one cell off the land, so the run is
                // refused with these exact words.
                if (WlJudge(c3, 2, 50, 20)?.Words != "IT MUST STAND ON YOUR LAND")
                    return Say($"    a wall two from the west edge: '{WlJudge(c3, 2, 50, 20)?.Words}'");

                // From 178, twenty cells end at 197, and the tower reaches 200, past the east
                // edge.
                if (WlJudge(c3, 178, 50, 20)?.Words != "IT MUST STAND ON YOUR LAND")
                    return Say($"    a wall whose last cell is 197 (a tower over the east edge): '{WlJudge(c3, 178, 50, 20)?.Words}'");

                // The same margin holds along z: a one-cell wall at row 2, or at row 197, is
                // refused.
                if (WlJudge(c3, 50, 2, 1)?.Words != "IT MUST STAND ON YOUR LAND" || WlJudge(c3, 50, 197, 1)?.Words != "IT MUST STAND ON YOUR LAND")
                    return Say("    a wall two from the north edge or 197 from the north edge stood");

                // Squares (0, 0) and (1, 0) together own x 0 to 399, so a hundred cells from 150
                // to 249 lie on owned land on both sides of x 200.
                PlacementContext seam = WlCtx(EditRec(new[] { new Lattice(0, 0), new Lattice(1, 0) }), null, null, null, null);
                if (WlJudge(seam, 150, 50, 100) is not null) // across the seam
                    return Say($"    a wall across the seam of two squares: '{WlJudge(seam, 150, 50, 100)?.Words}'");

                // With (0, 0) and (2, 0) owned, x 200 to 399 is not owned, so the same run from
                // 150 to 249 crosses the gap and is refused.
                if (WlJudge(WlCtx(EditRec(new[] { new Lattice(0, 0), new Lattice(2, 0) }), null, null, null, null), 150, 50, 100)?.Words != "IT MUST STAND ON YOUR LAND")
                    return Say("    a wall across the gap between two squares stood");

                // The same seam rule along z: squares (0, 0) and (0, 1) are stacked north to
                // south, and the line at x 50 from row 150 to 250 crosses their shared edge.
                if (WlJudge(WlCtx(EditRec(new[] { new Lattice(0, 0), new Lattice(0, 1) }), null, null, null, null), new HomesteadPlan { Walls = WlRuns(WlLine((50, 150), (50, 250))) }) is not null) // down the seam
                    return Say("    a wall running south across the seam of two squares was refused");

                // the corner: only the diagonal squares owned - refused
                PlacementContext diagonal = WlCtx(EditRec(new[] { new Lattice(0, 0), new Lattice(1, 1) }), null, null, null, null);
                // Row 199, x 195 to 204. The cells at x 195 to 199 have towers reaching row 202,
                // which is in square (0, 1). The cells at x 200 to 204 lie in square (1, 0). Only
                // (0, 0) and (1, 1) are owned, so the corner is refused.
                if (WlJudge(diagonal, new HomesteadPlan { Walls = [new CellRun(199, 195, 10)] })?.Words != "IT MUST STAND ON YOUR LAND")
                    return Say("    a wall over a corner where only the diagonal squares are owned stood");

                // the failing run is named
                PlacementFailure failing = WlJudge(c3, new HomesteadPlan { Walls = [new CellRun(50, 20, 20), new CellRun(60, 0, 20)] });
                // Run 0 (row 50, x 20 to 39) stands. Run 1 starts at x 0, inside the three-cell
                // margin, so the failure must carry Kind Wall and Index 1, not just any refusal.
                if (failing is not { Kind: PieceKind.Wall, Index: 1 })
                    return Say($"    the failing run is named {failing?.Kind} {failing?.Index}");

                return true;
            })
            + WallsCheck("THE DESK, A BUILDING, A ROAD AND A GRAVE KEEP THE WALL OFF (HR37, HR55): the stone's box clears the Property Desk's reserve (a cell seven from the desk stands, six is refused THE PROPERTY DESK STANDS THERE); a house's reserved - its footprint and the two columns of elbow room the world keeps round it, StructureFeature.Reserved - (six cells clear of the footprint stands, five is refused A BUILDING STANDS THERE, a set-aside house blocks nothing); a road eight off the stone's edge stands and seven is refused TOO NEAR A ROAD - 7 BLOCKS, NEEDS 8; and the CELLS - not the stone - keep three off a grave or a machine, anybody's", () =>
        {
            // the desk: a cell seven from it stands, six is refused
            PlacementContext room = WlCtx(EditRec(Array.Empty<Lattice>()), null, null, null, null);
            // The checks put the desk at (100, 100). A single cell seven off on either axis must
            // stand.
            if (WlJudge(room, 107, 100) is not null || WlJudge(room, 93, 100) is not null || WlJudge(room, 100, 93) is not null || WlJudge(room, 100, 107) is not null)
                return Say("    a wall seven from the desk was refused");

            // Six off on each side, the desk's own cell, and the diagonal (103, 97) must all be
            // refused with the desk's words.
            foreach ((int x, int z) in new[] { (106, 100), (94, 100), (100, 106), (100, 94), (100, 100), (103, 97) })
                if (WlJudge(room, x, z)?.Words != "THE PROPERTY DESK STANDS THERE")
                    return Say($"    a wall cell at ({x}, {z}) near the desk: '{WlJudge(room, x, z)?.Words}'");

            // a house: its reserve, not its footprint - six cells clear of the footprint stands, five is refused
            StructureDefinition hut = new StructureDefinition { Name = "wl_hut", SizeX = 10, SizeY = 6, SizeZ = 8 };
            // FixedPlans supplies the hut's definition, so that placement can work out the
            // footprint of a building whose Plan is "wl_hut".
            var withHut = WlCtx(EditRec(Array.Empty<Lattice>()), null, null, null, new FixedPlans(new[] { hut }));
            var placed = new PlacedBuilding { Plan = "wl_hut", X = 50, Z = 150, Rotation = 0 };
            // FootprintOf returns a nullable rectangle. The ! and .Value assume the hut's plan was
            // found in the context.
            RectI foot = HomesteadPlacement.FootprintOf(withHut, placed)!.Value;
            // The footprint comes back in world coordinates. The grave and machine further down
            // show the plan's cell (0, 0) lying at world (4000, -2000), so subtracting 4000 from x
            // and adding 2000 to z gives the plan's own columns and last row.
            int fx0 = foot.MinX - 4000, fx1 = foot.MaxX - 4000, fz1 = foot.MaxZ + 2000;

            // A wall spanning the hut's columns, six rows south of its last row, must stand. At
            // five, four and three rows it must be refused, because the stone's box round each
            // wall cell meets the reserve grown from the footprint.
            if (WlNearHouse(withHut, fx0, fx1, fz1, 6, false) is not null)
                return Say($"    a wall six cells from the house: '{WlNearHouse(withHut, fx0, fx1, fz1, 6, false)?.Words}'");

            if (WlNearHouse(withHut, fx0, fx1, fz1, 5, false)?.Words != "A BUILDING STANDS THERE" || WlNearHouse(withHut, fx0, fx1, fz1, 4, false)?.Words != "A BUILDING STANDS THERE")
                return Say($"    a wall five cells from the house: '{WlNearHouse(withHut, fx0, fx1, fz1, 5, false)?.Words}', four: '{WlNearHouse(withHut, fx0, fx1, fz1, 4, false)?.Words}'");

            if (WlNearHouse(withHut, fx0, fx1, fz1, 3, false)?.Words != "A BUILDING STANDS THERE")
                return Say($"    a wall three cells from the house: '{WlNearHouse(withHut, fx0, fx1, fz1, 3, false)?.Words}'");

            // a set-aside house blocks nothing
            if (WlNearHouse(withHut, fx0, fx1, fz1, 1, true) is not null)
                return Say("    a house that is set aside blocked a wall");

            // WallBuildingReserve is pinned to what StructureFeature.Reserved grows a footprint by
            StructureFeature building = new StructureFeature(new AuthoredPrefab(hut, BuildStyle.ForBiome(Biome.Plains)), EngineWorld(), 0, 0, 100, 0, 1UL);
            // Ties the constant used by these checks to what the world grows a building's
            // footprint by. If the two differ, the house distances above stop meaning what the
            // title says.
            if (!building.Reserved.Equals(building.Footprint.Expanded(WallBuildingReserve)))
                return Say($"    WallBuildingReserve ({WallBuildingReserve}) is not what StructureFeature.Reserved grows a footprint by");

            // a road: eight off the stone's edge stands, seven is refused
            var onRoad = new flo { roads = WlCtx(EditRec(Array.Empty<Lattice>()), null, [RoadAt(4120, -3000, 0, 75)], null, null) };
            // WallWords reads the road context from onRoad, passed by reference. Raising the
            // argument from 105 to 106 brings the stone's edge one block nearer the road: eight
            // blocks stands, seven is refused.
            if (WallWords(105, ref onRoad) is not null)
                return Say($"    a wall whose stone ends eight from the road: '{WallWords(105, ref onRoad)}'");

            // The refusal names both the distance found and the distance needed, so the whole
            // string is compared.
            if (WallWords(106, ref onRoad) != "TOO NEAR A ROAD - 7 BLOCKS, NEEDS 8")
                return Say($"    a wall whose stone ends seven from the road: '{WallWords(106, ref onRoad)}'");

            // the cells keep three off a grave and a machine
            Obstacle[] graveNear = new[] { new Obstacle(4073, -1950, ObstacleKind.Grave) };    // three cells past the wall's last cell
            // In plan cells, graveNear is at (73, 50) and graveFar at (74, 50). The machines are
            // at (50, 53) and (50, 54), three and four rows off the wall's line.
            Obstacle[] graveFar = new[] { new Obstacle(4074, -1950, ObstacleKind.Grave) };     // four cells past
            Obstacle[] machineNear = new[] { new Obstacle(4050, -1947, ObstacleKind.Machine) }; // three cells beside the wall's line
            Obstacle[] machineFar = new[] { new Obstacle(4050, -1946, ObstacleKind.Machine) };  // four cells beside

            // Row 50, x 50 to 70. The last cell is 70, so the grave at 73 is three past it and the
            // one at 74 is four past. The distance is measured from the cells themselves, not from
            // the stone's box.
            var past = new HomesteadPlan { Walls = [new CellRun(50, 50, 21)] };

            if (WlJudge(WlCtx(EditRec(Array.Empty<Lattice>()), graveNear, null, null, null), past)?.Words != "SOMETHING LIES HERE - A GRAVE")
                return Say("    a grave three past the end of the wall stood");

            if (WlJudge(WlCtx(EditRec(Array.Empty<Lattice>()), graveFar, null, null, null), past) is not null)
                return Say("    a grave four past the end of the wall refused it");

            if (WlJudge(WlCtx(EditRec(Array.Empty<Lattice>()), machineNear, null, null, null), past)?.Words != "SOMETHING LIES HERE - A MACHINE")
                return Say("    a machine three beside the wall stood");

            if (WlJudge(WlCtx(EditRec(Array.Empty<Lattice>()), machineFar, null, null, null), past) is not null)
                return Say("    a machine four beside the wall refused it");

            return true;
        })
            + WallsCheck("HOW MUCH WALL, HOW MANY GATES (HR37, section 3.2): with the book's cap at twenty cells, twenty stand and twenty-one are refused THIS LAND HOLDS AS MUCH WALL AS IT MAY naming the run that goes over; each column counts once however many runs lay it; a set-aside wall counts (it is still the owner's); a third gate with the book's cap at two is refused naming the gate; a larger book allows more - the caps are the book's", () =>
            {
                HomesteadRecord rec = EditRec(Array.Empty<Lattice>());
                // A with-expression copies ClaimBook and changes only the two caps, leaving
                // ClaimBook itself as the book for the other checks.
                HomesteadRules capped = ClaimBook with { MaxWallCells = 20, MaxWallGates = 2 };
                PlacementContext c3 = WlCtx(rec, null, null, capped, null);

                if (WlJudge(c3, new HomesteadPlan { Walls = [new CellRun(50, 30, 20)] }) is not null)
                    return Say("    twenty cells with a cap of twenty were refused");

                // Twenty-one cells against a cap of twenty: the refusal must name run 0, since
                // that is the run that goes over.
                if (WlJudge(c3, new HomesteadPlan { Walls = [new CellRun(50, 30, 21)] }) is not { Kind: PieceKind.Wall, Index: 0, Words: "THIS LAND HOLDS AS MUCH WALL AS IT MAY" })
                    return Say("    twenty-one cells with a cap of twenty were not refused by name");

                // Twelve plus twelve is twenty-four. The first run fits, so the second run, Index
                // 1, is the one named.
                PlacementFailure two = WlJudge(c3, new HomesteadPlan { Walls = [new CellRun(50, 30, 12), new CellRun(70, 30, 12)] });
                if (two is not { Kind: PieceKind.Wall, Index: 1, Words: "THIS LAND HOLDS AS MUCH WALL AS IT MAY" })
                    return Say($"    two runs of twelve: {two?.Kind} {two?.Index} '{two?.Words}'");

                // x 30 to 44 and x 35 to 49 on row 50 overlap in five columns. Their union is x 30
                // to 49, twenty columns, which exactly meets the cap.
                if (WlJudge(c3, new HomesteadPlan { Walls = [new CellRun(50, 30, 15), new CellRun(50, 35, 15)] }) is not null)
                    return Say("    two overlapping runs of 15 (20 cells between them) were counted twice");

                // Fifteen standing cells on row 50 plus ten set-aside cells on row 80 make
                // twenty-five distinct cells, over the cap of twenty.
                if (WlJudge(c3, new HomesteadPlan { Walls = [new CellRun(50, 30, 15)], SuspendedWalls = [new CellRun(80, 30, 10)] }) is not { Words: "THIS LAND HOLDS AS MUCH WALL AS IT MAY" })
                    return Say("    a set-aside wall of ten beside 15 standing cells (25) stood");

                // a set-aside wall shares the columns of the standing one: laid on it, it is not counted twice
                if (WlJudge(c3, new HomesteadPlan { Walls = [new CellRun(50, 30, 15)], SuspendedWalls = [new CellRun(50, 32, 10)] }) is not null)
                    return Say("    a set-aside wall laid over the standing one was counted twice");

                // Cell is (x, z) here. Both gates are on row 50 inside the wall's x 30 to 49,
                // sixteen columns apart, so only the gate cap of two is being tested.
                HomesteadPlan twoGates = new HomesteadPlan { Walls = [new CellRun(50, 30, 20)], WallGates = [new Cell(32, 50), new Cell(48, 50)] };
                if (WlJudge(c3, twoGates) is not null)
                    return Say($"    two gates with a cap of two: '{WlJudge(c3, twoGates)?.Words}'");

                PlacementContext roomier = WlCtx(rec, null, null, capped with { MaxWallGates = 2, MaxWallCells = 100 }, null);
                // A longer wall (x 30 to 79) with gates thirteen apart, so spacing never refuses.
                // The third gate, Index 2, exceeds the cap and gets the gate-count words.
                if (WlJudge(roomier, new HomesteadPlan { Walls = [new CellRun(50, 30, 50)], WallGates = [new Cell(32, 50), new Cell(45, 50), new Cell(58, 50)] }) is not { Kind: PieceKind.WallGate, Index: 2, Words: "THIS LAND HOLDS AS MANY GATES AS IT MAY" })
                    return Say("    the third gate with a cap of two was not named");

                // a book allowing more allows more
                if (WlJudge(WlCtx(rec, null, null, ClaimBook with { MaxWallCells = 100 }, null), new HomesteadPlan { Walls = [new CellRun(50, 30, 100)] }) is not null)
                    return Say("    a book allowing a hundred cells refused a hundred");

                return true;
            })
            + WallsCheck("A GATE STANDS IN THE WALL, ON THE LAND, TEN CELLS FROM ANOTHER (HR37, HR55): a gate on the wall or three off it attaches, four off is refused A GATE MUST STAND IN THE WALL (so is a gate with no wall at all); its gatehouse is fifteen long and must be on the land (seven in from the edge stands, six is refused); nine cells from another gate is refused TWO GATES CANNOT STAND SO CLOSE (naming the later one), ten stands, and the same cell twice is refused; a gate of a set-aside wall attaches", () =>
            {
                var on = WlCtx(EditRec(Array.Empty<Lattice>()), null, null, null, null);
                // Row 50, x 30 to 160. The gate tuples below are (x, z).
                var wall = new CellRun(50, 30, 131);      // the wall runs west to east

                // the wall's own cell, and three off it (inside and out), stand
                if (WlGates(on, wall, new[] { (60, 50) }) is not null || WlGates(on, wall, new[] { (60, 53) }) is not null || WlGates(on, wall, new[] { (60, 47) }) is not null)
                    return Say("    a gate on the wall, or three off it, was refused");

                // Rows 54 and 46 are four off the wall's row 50, one more than the three that
                // attach. Only the first verdict is reported.
                if (WlGates(on, wall, new[] { (60, 54) })?.Words != "A GATE MUST STAND IN THE WALL" || WlGates(on, wall, new[] { (60, 46) })?.Words != "A GATE MUST STAND IN THE WALL")
                {
                    return Say($"    a gate four off the wall: '{WlGates(on, wall, new[] { (60, 54) })?.Words}'");
                }

                // x 25 is five columns west of the wall's first cell at 30, beyond the three that
                // attach.
                if (WlGates(on, wall, new[] { (25, 50) })?.Words != "A GATE MUST STAND IN THE WALL")
                    return Say("    a gate past the end of the wall stood");

                // a gate with no wall at all is refused
                if (WlJudge(on, new HomesteadPlan { WallGates = [new Cell(60, 50)] }) is not { Kind: PieceKind.WallGate, Words: "A GATE MUST STAND IN THE WALL" })
                    return Say("    a gate with no wall at all stood");

                // the gatehouse is fifteen long from the gate and must be on the land: seven cells in stands, six is refused
                HomesteadPlan sevenIn = new HomesteadPlan { Walls = [new CellRun(50, 7, 60)], WallGates = [new Cell(7, 50)] };
                // The gatehouse runs fifteen cells along the wall, seven on each side of the gate.
                // At x 7 it reaches x 0, the first column of the land.
                if (WlJudge(on, sevenIn) is not null)
                    return Say($"    a gate seven in from the edge: '{WlJudge(on, sevenIn)?.Words}'");

                // At x 6 the gatehouse would reach -1, so the gate is refused with the land's
                // words rather than a gate rule.
                if (WlJudge(on, new HomesteadPlan { Walls = [new CellRun(50, 7, 60)], WallGates = [new Cell(6, 50)] })?.Words != "IT MUST STAND ON YOUR LAND")
                    return Say("    a gate whose gatehouse hangs over the edge stood");

                // nine cells from another: the later one is named
                PlacementFailure nine = WlGates(on, wall, new[] { (60, 50), (69, 50) });
                // Gates at x 60 and 69 are nine apart. Gates are judged in order, so the second,
                // Index 1, is the one refused.
                if (nine is not { Kind: PieceKind.WallGate, Index: 1, Words: "TWO GATES CANNOT STAND SO CLOSE" })
                    return Say($"    a gate nine from another: {nine?.Kind} {nine?.Index} '{nine?.Words}'");

                // Ten apart stands in either order: the later gate may lie east or west of the
                // earlier one.
                if (WlGates(on, wall, new[] { (60, 50), (70, 50) }) is not null || WlGates(on, wall, new[] { (60, 50), (50, 50) }) is not null)
                    return Say("    a gate ten from another was refused");

                // Two gates on the same cell are zero apart and fall under the same spacing rule.
                if (WlGates(on, wall, new[] { (60, 50), (60, 50) })?.Words != "TWO GATES CANNOT STAND SO CLOSE")
                    return Say("    the same gate twice stood");

                // on a wall that runs north to south the same test holds along z
                if (WlGatesNorthSouth(on, wall, new[] { (60, 50), (60, 60) }) is not null)
                    return Say($"    two gates ten rows apart on a wall that runs north to south: '{WlGatesNorthSouth(on, wall, new[] { (60, 50), (60, 60) })?.Words}'");

                // Nine rows apart along z is refused just as nine columns apart is along x.
                if (WlGatesNorthSouth(on, wall, new[] { (60, 50), (60, 59) })?.Words != "TWO GATES CANNOT STAND SO CLOSE")
                    return Say("    two gates nine rows apart on a wall that runs north to south stood");

                // a gate on a set-aside wall attaches
                if (WlJudge(on, new HomesteadPlan { SuspendedWalls = [wall], WallGates = [new Cell(60, 50)] }) is not null)
                    return Say("    a gate on a set-aside wall was refused");

                return true;
            })
            + WallsCheck("A WALL THAT SHUTS GROUND IN NEEDS A GATE (HR37): a ring with no gate is refused A CLOSED WALL NEEDS A GATE, naming a run of it; the same ring with a gate in it stands - and a gate on some other wall does not do; a gap of five leaves it open (two columns, a body's width), a gap of two is sealed by the stone, so is a gap of three (the end tower, seven across, reaches three into it) and so is a gap of four (a way one column wide); a ring with no room inside for a body needs none, one of eight cells to a side does; a diamond of diagonal cells is a ring; each pocket of a figure of eight wants a gate of its own, and a gate on the wall they share opens neither; in a box in a box each wall wants a gate of its own - the inner wall's gate does not open the outer; a ring of set-aside wall is not in the world and needs none; a river across it makes no gate (the same rule is held to the voxels of a stamp by the voxel check in the stone file)", () =>
            {
                var c3 = WlCtx(EditRec(Array.Empty<Lattice>()), null, null, null, null);
                // a ring forty cells to a side
                var ring = WlBox(20, 20, 60, 60);

                // WlBox gives the cells of a square outline from (20, 20) to (60, 60). With no
                // gate, the whole shut ring is refused as a wall.
                PlacementFailure closed = WlRingJudge(ring, Array.Empty<(int, int)>(), c3);
                if (closed is null || closed.Kind != PieceKind.Wall || closed.Words != "A CLOSED WALL NEEDS A GATE")
                    return Say($"    a ring with no gate: {closed?.Kind} '{closed?.Words}'");

                // the run is one of the ring's own
                if (closed.Index < 0 || closed.Index >= WlRuns(ring).Count)
                    return Say($"    the run named ({closed.Index}) is not one of the ring's");

                // (40, 20) is on the ring's north side, so one gate opens the whole ring.
                if (WlRingJudge(ring, new[] { (40, 20) }, c3) is not null)
                    return Say($"    a ring with a gate on it: '{WlRingJudge(ring, new[] { (40, 20) }, c3)?.Words}'");

                // with another wall laid before it, the run named is still the ring's
                var withLine = ring.Concat(WlLine((100, 5), (150, 5))).ToList();
                PlacementFailure named = WlRingJudge(withLine, Array.Empty<(int, int)>(), c3);
                List<CellRun> lineRuns = WlRuns(withLine);
                // The straight line is laid after the ring, and a run of the line would have a Z
                // of 5. Checking that the named run's Z lies within 20 to 60 confirms that the
                // refusal points at a run of the ring.
                if (named is null || named.Words != "A CLOSED WALL NEEDS A GATE" || lineRuns[named.Index].Z < 20 || lineRuns[named.Index].Z > 60)
                    return Say("    the run named for a ring with another wall before it is " + (named is null ? "none" : lineRuns[named.Index].ToString()));

                // a gate on some other wall does not open the ring
                if (WlRingJudge(ring.Concat(WlLine((100, 150), (150, 150))), new[] { (120, 150) }, c3)?.Words != "A CLOSED WALL NEEDS A GATE")
                    return Say("    a gate on some other wall made the ring open");

                // five is the least gap a body passes; two, three and four are sealed
                if (WlRingJudge(ring.Where(c => c.Item2 != 20 || c.Item1 < 38 || c.Item1 > 42), Array.Empty<(int, int)>(), c3) is not null)
                    return Say("    a ring with a gap of five was called closed");

                // Removing x 39 and 40 from row 20 leaves a two-column gap, which the stone
                // closes. The ring is still refused.
                if (WlRingJudge(ring.Where(c => c.Item2 != 20 || c.Item1 < 39 || c.Item1 > 40), Array.Empty<(int, int)>(), c3)?.Words != "A CLOSED WALL NEEDS A GATE")
                    return Say("    a ring with a gap of two (sealed by the stone) was called open");

                // A three-column gap (39 to 41) is reached by the end towers and stays shut.
                if (WlRingJudge(ring.Where(c => c.Item2 != 20 || c.Item1 < 39 || c.Item1 > 41), Array.Empty<(int, int)>(), c3)?.Words != "A CLOSED WALL NEEDS A GATE")
                    return Say("    a ring with a gap of three (sealed by the end tower) was called open");

                // A four-column gap (38 to 41) leaves only a one-column way, which is not enough
                // for a body. The five-column gap above, 38 to 42, is the least that opens the
                // ring.
                if (WlRingJudge(ring.Where(c => c.Item2 != 20 || c.Item1 < 38 || c.Item1 > 41), Array.Empty<(int, int)>(), c3)?.Words != "A CLOSED WALL NEEDS A GATE")
                    return Say("    a ring with a gap of four (a way one column wide) was called open");

                // a gate three cells off the wall, outside or in, opens it
                if (WlRingJudge(ring, new[] { (40, 17) }, c3) is not null || WlRingJudge(ring, new[] { (40, 23) }, c3) is not null)
                    return Say("    a gate three cells off the wall, outside or in, did not open the ring");

                // a ring in two halves is two walls
                var halved = ring.Where(c => (c.Item2 != 20 && c.Item2 != 60) || c.Item1 < 39 || c.Item1 > 40).ToList();
                // With gaps of two on rows 20 and 60, the cells form two separate pieces when only
                // edge or corner contact joins them.
                if (WallLine.Components(WlSet(halved), 1).Count != 2)
                    return Say("    FLOOR: the ring with two gaps is not two walls by the cell");

                if (WlRingJudge(halved, Array.Empty<(int, int)>(), c3)?.Words != "A CLOSED WALL NEEDS A GATE")
                    return Say("    a ring in two halves with gaps of two (sealed by the stone) was called open");

                // Although the cells form two pieces, the sealed gaps make one enclosure, so a
                // single gate on the west side (20, 40) opens it.
                if (WlRingJudge(halved, new[] { (20, 40) }, c3) is not null)
                    return Say($"    a ring in two halves with a gate on one was refused: '{WlRingJudge(halved, new[] { (20, 40) }, c3)?.Words}'");

                // a ring with no room inside for a body needs none
                if (WlRingJudge(WlBox(20, 20, 24, 24), Array.Empty<(int, int)>(), c3) is not null || WlRingJudge(WlBox(20, 20, 24, 25), Array.Empty<(int, int)>(), c3) is not null || WlRingJudge(WlBox(20, 20, 26, 26), Array.Empty<(int, int)>(), c3) is not null)
                    return Say("    a ring with no room inside for a body needed a gate");

                // A box from 20 to 27 is eight cells to a side with an interior six wide, which is
                // enough room to need a gate. Boxes up to 20 to 26 are not.
                if (WlRingJudge(WlBox(20, 20, 27, 27), Array.Empty<(int, int)>(), c3)?.Words != "A CLOSED WALL NEEDS A GATE")
                    return Say("    a ring that leaves room for a body inside (eight cells to a side) needed no gate");

                // a diamond of diagonal cells is a ring too, and one gate answers for the whole of it
                var diamond = WlLine((40, 20), (60, 40)).Concat(WlLine((60, 40), (40, 60))).Concat(WlLine((40, 60), (20, 40))).Concat(WlLine((20, 40), (40, 20))).ToList();
                // The four diagonal lines meet at their corner cells, so they close a diamond. One
                // gate at its north tip answers for all of it.
                if (WlRingJudge(diamond, Array.Empty<(int, int)>(), c3)?.Words != "A CLOSED WALL NEEDS A GATE" || WlRingJudge(diamond, new[] { (40, 20) }, c3) is not null)
                    return Say("    a diamond of diagonal cells is not a ring that needs a gate");

                // a figure of eight wants a gate for each pocket, and a gate on the wall the two boxes share opens neither
                var eight = WlBox(10, 20, 50, 60).Concat(WlBox(50, 20, 90, 60)).ToList();
                if (WlRingJudge(eight, new[] { (30, 20) }, c3)?.Words != "A CLOSED WALL NEEDS A GATE")
                    return Say("    a figure of eight with a gate on its left box only stood");

                // (50, 40) is on the shared side x = 50. Opening it only joins the two pockets,
                // which stay shut off from the outside, so the plan is still refused.
                if (WlRingJudge(eight, new[] { (50, 40) }, c3)?.Words != "A CLOSED WALL NEEDS A GATE")
                    return Say("    a figure of eight with a gate on the wall they share only stood: it joins the two boxes and leaves both shut in");

                if (WlRingJudge(eight, new[] { (30, 20), (70, 20) }, c3) is not null)
                    return Say("    a figure of eight with a gate for each pocket was refused");

                // a box in a box: each wall wants a gate of its own
                var nested = WlBox(10, 10, 90, 90).Concat(WlBox(30, 30, 70, 70)).ToList();
                // The outer box spans 10 to 90 and the inner 30 to 70. (10, 50) is on the outer
                // wall and (30, 50) on the inner, and each alone leaves the other pocket shut.
                if (WlRingJudge(nested, new[] { (10, 50) }, c3)?.Words != "A CLOSED WALL NEEDS A GATE")
                    return Say("    a box in a box: a gate on the outer wall alone opened the inner pocket");

                if (WlRingJudge(nested, new[] { (30, 50) }, c3)?.Words != "A CLOSED WALL NEEDS A GATE")
                    return Say("    a box in a box: a gate on the inner wall alone opened the outer one");

                if (WlRingJudge(nested, new[] { (10, 50), (30, 50) }, c3) is not null)
                    return Say("    a box in a box with a gate in each wall was refused");

                // a ring of set-aside wall is not in the world and needs none, also beside a standing wall
                if (WlJudge(c3, new HomesteadPlan { SuspendedWalls = WlRuns(ring) }) is not null)
                    return Say("    a ring of set-aside wall needed a gate");

                if (WlJudge(c3, new HomesteadPlan { Walls = WlRuns(WlLine((100, 150), (150, 150))), SuspendedWalls = WlRuns(ring) }) is not null)
                    return Say("    a ring of set-aside wall beside a standing wall needed a gate");

                // a river across the ring makes no gate
                bool rivered(int x, int _) => x < 4035 || x > 4045;
                // A copy of c3 with only Standable replaced. The ground at world x 4035 to 4045
                // (plan x 35 to 45) cannot be stood on, which cuts a band across the ring's north
                // and south sides.
                PlacementContext river = new()
                {
                    Record = c3.Record, Rules = c3.Rules, Standable = rivered, AssetOf = c3.AssetOf, Placeable = c3.Placeable, Plans = c3.Plans,
                };
                // A gate at (40, 20) inside the river band still opens the ring. Without a gate
                // the river's gap does not count as a way out.
                if (WlJudge(river, WlPlan(ring, new[] { (40, 20) })) is not null || WlJudge(river, WlPlan(ring, Array.Empty<(int, int)>()))?.Words != "A CLOSED WALL NEEDS A GATE")
                    return Say("    a river across a ring changed what it needs");

                return true;
            })
            + WallsCheck("A HOSTILE PLAN IS REFUSED, NEVER THROWN ON (HR61): a run of no length or a negative one, a run a billion cells out, a run of two billion cells, a gate at the edge of the integers, and four thousand scattered runs and sixteen gates are judged without a throw and in well under two seconds, each with its words", () =>
            {
                PlacementContext c3 = WlCtx(EditRec(Array.Empty<Lattice>()), null, null, null, null);
                Stopwatch clock = Stopwatch.StartNew();

                // Each hostile run must come back as a refusal of run 0 with non-empty words, not
                // an exception. This covers zero and negative lengths, a start far outside any
                // square, a length of int.MaxValue, and starts at both ends of the int range,
                // where adding the length or a three-cell margin leaves the range.
                foreach ((string what, CellRun run) in new[]
                {
                    ("no length", new CellRun(50, 30, 0)),
                    ("negative", new CellRun(50, 30, -4)),
                    ("a billion out", new CellRun(1900000000, 30, 5)),
                    ("two billion cells", new CellRun(50, 0, int.MaxValue)),
                    ("at the edge", new CellRun(int.MaxValue, int.MaxValue, 1)),
                    ("the other edge", new CellRun(int.MinValue, int.MinValue, 5)),
                })
                {
                    PlacementFailure refused = WlJudge(c3, new HomesteadPlan { Walls = [run] });
                    if (refused is null || refused.Kind != PieceKind.Wall || refused.Index != 0 || string.IsNullOrEmpty(refused.Words))
                        return Say($"    a run {what} was not refused by name: {refused?.Kind} {refused?.Index}");
                }

                // Set-aside runs are judged for size and length too, even though a set-aside ring
                // is not judged for a gate.
                PlacementFailure setAside = WlJudge(c3, new HomesteadPlan { SuspendedWalls = [new CellRun(5, 0, int.MaxValue)] });
                if (setAside is null || setAside.Kind != PieceKind.Wall)
                    return Say("    a set-aside run of two billion cells was not refused");

                setAside = WlJudge(c3, new HomesteadPlan { SuspendedWalls = [new CellRun(5, 30, 0)] });
                if (setAside is null || setAside.Kind != PieceKind.Wall)
                    return Say("    a set-aside run of no length was not refused");

                foreach (Cell gate in new[] { new Cell(int.MaxValue, int.MaxValue), new Cell(int.MinValue, 5), new Cell(1900000000, 0) })
                {
                    // The wall itself (row 30, x 50 to 149) is valid, so a gate at the edges of
                    // the int range, or a billion columns out, is refused as the gate.
                    PlacementFailure refused = WlJudge(c3, new HomesteadPlan { Walls = [new CellRun(50, 30, 100)], WallGates = [gate] });
                    if (refused is null || refused.Kind != PieceKind.WallGate)
                        return Say($"    a gate at {gate} was not refused");
                }

                // four thousand scattered one-cell runs and sixteen gates
                List<(int, int)> scattered = Enumerable.Range(0, 1900).Select(i => (10 + i % 54 * 3, 10 + i / 54 * 2))
                    .Concat(Enumerable.Range(0, 1900).Select(i => (10 + i % 54 * 3, 112 + i / 54 * 2)))
                    .ToList();
                // Two blocks of 1,900 one-cell runs each. x steps by three from 10 to 169, 54 to a
                // row. The rows step by two from 10 to 80 and from 112 to 182. There are sixteen
                // gates on row 10 at x 10 to 160, ten apart, the least spacing that stands.
                HomesteadPlan many = new HomesteadPlan
                {
                    Walls = scattered.Select(c => new CellRun(c.Item2, c.Item1, 1)).ToList(),
                    WallGates = Enumerable.Range(0, 16).Select(i => new Cell(10 + i * 10, 10)).ToList(),
                };
                PlacementFailure judged = WlJudge(c3, many);

                // The clock started before the first hostile run, so these two seconds cover every
                // verdict in this check, not only the scattered plan.
                if (clock.ElapsedMilliseconds > 2000)
                    return Say($"    the hostile plans took {clock.ElapsedMilliseconds} ms");

                // The scattered plan must pass as well as finish quickly. The count confirms it
                // really held 3,800 cells.
                if (judged is not null || scattered.Count != 3800)
                    return Say($"    the scattered plan: '{judged?.Words}', {scattered.Count} cells");

                return true;
            })
            + WallsCheck("THE GHOST AND THE DOOR AGREE (HR37): over a hundred seeded lines on a land with a desk, a house, a road and a grave, a line is refused as candidate cells by CheckWallCells exactly when the plan with the line added is refused by the whole validator (Validate: props first, then the hook of every package - a closed ring, which is judged on DONE, aside); a prop beside a line is the line's refusal A PIECE OF YOURS STANDS THERE; cells already wall, and cells in the book's cap, are no new cells", new WallChecks().DoorRefusesAsTheGhost)
            + WallsCheck("THE WHOLE VALIDATOR ASKS THE WALLS (HR37, section 4): a plan with a ring and no gate is refused by Validate as the wall - the first piece that fails, props first; the door of the land office refuses it with the same words and spends and files nothing; with a gate in it the same plan is settled and the stone is paid", () => WithParityAssets(() =>
            {
                PlacementContext c3 = WlCtx(EditRec(Array.Empty<Lattice>()), null, null, null, null);
                // WlValidate runs the whole validator rather than only the wall judgement. A
                // gateless ring must come back as the wall's failure.
                PlacementFailure failure = WlValidate(c3, WlPlan(WlBox(20, 20, 60, 60), Array.Empty<(int, int)>()));
                if (failure is null || failure.Kind != PieceKind.Wall || failure.Words != "A CLOSED WALL NEEDS A GATE")
                    return Say("    Validate does not refuse a ring with no gate");

                // props come first
                HomesteadPlan withProp = WlPlan(WlBox(20, 20, 60, 60), Array.Empty<(int, int)>());
                withProp.Props = [Prop("pp_chair", 100, 100, 0, false)];
                // The chair at (100, 100) sits on the desk. Because props are judged first, its
                // failure is returned before the ring is looked at.
                failure = WlValidate(c3, withProp);
                if (failure is null || failure.Kind != PieceKind.Prop)
                    return Say("    a prop on the desk was not named before the ring");

                // the door: refused with the same words, nothing spent or filed
                EditRig rig = NewEditRig(0, 0, 0, null, 0);
                ClaimHost host = rig.Host;
                host.Player.GiveMaterial(ForgeMaterial.Stone, 2000);
                // The ring is placed clear of the rig's desk. If the desk's x is below 100 the
                // ring starts 25 east of it; otherwise it starts 65 west, so that the 40-wide ring
                // ends 25 short of the desk. For example, a desk at x 100 gives x0 = 35 and a ring
                // from x 35 to 75.
                int x0 = rig.Record.Desk.X < 100 ? rig.Record.Desk.X + 25 : rig.Record.Desk.X - 65;
                int z0 = rig.Record.Desk.Z < 100 ? rig.Record.Desk.Z + 25 : rig.Record.Desk.Z - 65;
                List<(int, int)> ring = WlBox(x0, z0, x0 + 40, z0 + 40);
                // Starts from the rig's plan and replaces only its walls, so any other pieces stay
                // as the rig has them.
                HomesteadPlan plan = rig.Plan();
                plan.Walls = WlRuns(ring);
                // A JSON snapshot of the record and the stone count taken before arranging. The
                // refusal must leave both exactly as they are.
                string before = rig.Record.ToJson();
                int stone = host.Player.MaterialCount(ForgeMaterial.Stone);

                HomesteadOffice.ArrangeResult refused = rig.Arrange(plan, null, null);
                // The office's refusal must repeat the validator's words, carry a Wall failure,
                // and leave the record and the player's stone untouched.
                if (refused.Ok || refused.Line != "A CLOSED WALL NEEDS A GATE" || refused.Failure is not { Kind: PieceKind.Wall } || rig.Record.ToJson() != before || host.Player.MaterialCount(ForgeMaterial.Stone) != stone)
                    return Say($"    the door: ok {refused.Ok}, '{refused.Line}', the land or the stone moved");

                // with a gate the plan is settled and the stone is paid
                plan.WallGates = [new Cell(x0 + 20, z0)];
                HomesteadOffice.ArrangeResult settled = rig.Arrange(plan, null, null);
                // Once a gate is added on the ring's north side, the arrangement must succeed,
                // report a change, and bill some stone. The player's stone must then drop by
                // exactly the billed amount.
                if (!settled.Ok || !settled.Changed || settled.Bill is not { StoneToPay: > 0 } || host.Player.MaterialCount(ForgeMaterial.Stone) != stone - settled.Bill.StoneToPay)
                    return Say($"    the door with a gate: ok {settled.Ok} '{settled.Line}', {stone - host.Player.MaterialCount(ForgeMaterial.Stone)} stone paid");

                return true;
            }));
    }

    /// <summary>The margin the walls keep round a building's footprint: the placement's own.</summary>
    private const int WallBuildingReserve = HomesteadPlacement.WallBuildingReserve;

    /// <summary>The verdict on one run of walls alone, <paramref name="length"/> cells along row
    /// <paramref name="z"/> from <paramref name="x"/> (one cell when no length is given).</summary>
    private static PlacementFailure WlJudge(PlacementContext context, int x, int z, int length = 1)
        => WlJudge(context, new HomesteadPlan { Walls = [new CellRun(z, x, length)] });

    /// <summary>The verdict on a wall along the south side of the check's hut (wl_hut at 50, 150), from
    /// footprint column <paramref name="x0"/> to <paramref name="x1"/>, <paramref name="clear"/> rows past its
    /// last row <paramref name="z1"/>; the hut is set aside when <paramref name="setAside"/>.</summary>
    private static PlacementFailure WlNearHouse(PlacementContext context, int x0, int x1, int z1, int clear, bool setAside)
        => WlJudge(context, new HomesteadPlan
        {
            Buildings = [new PlacedBuilding { Plan = "wl_hut", X = 50, Z = 150, Rotation = 0, Suspended = setAside }],
            Walls = [new CellRun(z1 + clear, x0, x1 - x0 + 1)],
        });

    /// <summary>The verdict on these gates in the one wall <paramref name="wall"/>.</summary>
    private static PlacementFailure WlGates(PlacementContext context, CellRun wall, (int, int)[] gates)
    {
        // The context and wall are packed into the flp state and passed by reference, which is the
        // only way JudgeGatesOnWall receives them.
        var state = new flp { ctx = context, wall = wall };
        return JudgeGatesOnWall(gates, ref state);
    }

    /// <summary>The verdict on these gates in a wall that runs north to south.</summary>
    private static PlacementFailure WlGatesNorthSouth(PlacementContext context, CellRun wall, (int, int)[] gates)
    {
        // Takes the same state as WlGates but goes through JudgeGatesOnLongWall, which is what the
        // north-to-south spacing checks use.
        var state = new flp { ctx = context, wall = wall };
        return JudgeGatesOnLongWall(gates, ref state);
    }

    /// <summary>The verdict on the walls these cells make, with these gates.</summary>
    private static PlacementFailure WlRingJudge(IEnumerable<(int, int)> cells, (int, int)[] gates, PlacementContext context)
    {
        // Only the context goes into flq. The cells and gates go to JudgeCells as arguments, so
        // that the ring checks can pass raw cell sets and tuples without building a plan.
        var state = new flq { ctx = context };
        return JudgeCells(cells, gates, ref state);
    }

    /// <summary>How many walls these cells make, joining only cells that touch by an edge or a corner.</summary>
    private static int WlComponentCount(IEnumerable<(int, int)> cells) => WallLine.Components(WlSet(cells), 1).Count;

    /// <summary>How many walls these cells make with a link of three: what lies up to three apart is one wall.</summary>
    private static int WlLinkedComponentCount(IEnumerable<(int, int)> cells) => WallLine.Components(WlSet(cells), 3).Count;
}
