/*
 * Two homestead self-tests for wall editing, each returning true on a pass or the result of Say
 * with a message at the first failure. The first builds edit rooms with WlRoom and checks the
 * order of the tool rail. It then clicks in a ring, or writes cleared trees, set-aside walls and
 * walls straight into the screen's work plan, and frames the room after each change. Each result
 * is measured in facets, queued quads or amber faces, against a bare frame and fixed ceilings. The
 * second splits fixed shapes and seeded random scribbles into wall pieces and checks each piece's
 * footprint, stone, archways and gatehouse sizes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.World.Homesteads;

namespace Belnozo.Core
{
    internal static partial class HomesteadSelfTest
    {
        /// <summary>
        /// The wall tools on the editor's rail, and what a wall costs to draw: a ring clicked
        /// round its corners, the pen as a post, a wide clearing's wash, a set-aside wall in
        /// amber, one long zigzag wall and a hundred and twenty separate ones.
        /// </summary>
        private static bool WallsDrawWithinBudget()
        {
            // Corners below are offsets from the desk origin that WlDesk reads from the room's
            // rig, so the ring lands in the same place relative to the view in every room.
            EditRoom room = WlRoom(EditTool.Wall, 0, 0, null, null);
            HomesteadScreen screen = room.Screen;
            (int dx, int dz) = WlDesk(room.Rig);
            List<EditTool> rail = screen.RailForChecks.ToList();
            // All three wall tools must be present and Prop must sit first; because presence is
            // settled here, the order check below compares real indices and never a -1.
            if (rail.IndexOf(EditTool.Wall) < 0 || rail.IndexOf(EditTool.WallGate) < 0 || rail.IndexOf(EditTool.ClearTrees) < 0 || rail.IndexOf(EditTool.Prop) != 0)
            {
                return Say("    the rail lists " + string.Join(", ", rail));
            }
            if (rail.IndexOf(EditTool.Wall) >= rail.IndexOf(EditTool.WallGate) || rail.IndexOf(EditTool.WallGate) >= rail.IndexOf(EditTool.ClearTrees))
            {
                return Say("    the rail is out of order: " + string.Join(", ", rail));
            }

            (int, int) northWest = (dx - 38, dz - 30);
            (int, int) northEast = (dx - 13, dz - 30);
            (int, int) southEast = (dx - 13, dz - 5);
            (int, int) southWest = (dx - 38, dz - 5);
            // A FLOOR message means the test's own setup failed, not the wall drawing: the ring's
            // corners must be reachable by the pointer before clicks on them mean anything.
            if (!WlReaches(room, new[] { northWest, northEast, southEast, southWest }))
            {
                return Say("    FLOOR: the pointer does not read the ring's corners");
            }
            // A frame before clicking gives the bare facet count that this and the zigzag scene
            // compare against.
            room.Frame(default(Vector2?), 0.016f);
            int bare = screen.EditFacetsForChecks;
            // Clicking northWest again at the end closes the ring; each side spans 25 cells (dx-38
            // to dx-13, dz-30 to dz-5), which is the ring of 100 cells the message counts.
            foreach ((int, int) corner in new[] { northWest, northEast, southEast, southWest, northWest })
            {
                room.ClickRel(corner);
            }
            room.Frame(default(Vector2?), 0.016f);
            int ringed = screen.EditFacetsForChecks;
            // The ring must add more than 100 facets, more than one per cell; 100 or fewer fails.
            if (ringed <= bare + 100)
            {
                return Say($"    a ring of 100 cells added {ringed - bare} facets - it is not drawn stone by stone");
            }
            // Any polygon of the wall outside the edit viewport fails the check.
            if (PolygonsOutside(room.Ui, screen.EditViewForChecks.Viewport, 4f) != 0)
            {
                return Say($"    {PolygonsOutside(room.Ui, screen.EditViewForChecks.Viewport, 4f)} polygons of the wall lie outside the land's canvas");
            }

            room.Frame(default(Vector2?), 0.016f);
            int withPen = screen.EditFacetsForChecks;
            // After the ring the wall pen is still set; switching to Prop and back must clear it,
            // and the facet count must then fall below the count taken with the pen, showing the
            // pen had been drawn as its own post.
            screen.SetToolForChecks(EditTool.Prop);
            room.Frame(default(Vector2?), 0.016f);
            screen.SetToolForChecks(EditTool.Wall);
            room.Frame(default(Vector2?), 0.016f);
            if (screen.WallPenForChecks.HasValue || screen.EditFacetsForChecks >= withPen)
            {
                return Say($"    the pen was not drawn as a post ({withPen} facets with it, {screen.EditFacetsForChecks} without)");
            }

            EditRoom clearing = WlRoom(EditTool.ClearTrees, 0, 0, null, null);
            (int clearX, int clearZ) = WlDesk(clearing.Rig);
            // Two frames run before each baseline here and after each plan change below.
            clearing.Frame(default(Vector2?), 0.016f);
            clearing.Frame(default(Vector2?), 0.016f);
            int bareQuads = clearing.Ui.QuadsQueued;
            // 140 runs of 140 cells, rows clearZ-70 to clearZ+69 starting at clearX-70, make a 140
            // x 140 clearing centred on the desk.
            clearing.Screen.WorkForChecks.TreeClear = Enumerable.Range(0, 140)
                .Select(row => new CellRun(clearZ - 70 + row, clearX - 70, 140))
                .ToList();
            // The plan is replaced directly rather than edited with the tool, so the screen is
            // told it changed before the next frames.
            clearing.Screen.PlanChangedForChecks();
            clearing.Frame(default(Vector2?), 0.016f);
            clearing.Frame(default(Vector2?), 0.016f);
            int washed = clearing.Ui.QuadsQueued;
            // The wash must add at least 200 quads, stay under 131072 queued quads and keep every
            // polygon on the canvas.
            if (washed < bareQuads + 200 || washed >= 131072 || PolygonsOutside(clearing.Ui, clearing.Screen.EditViewForChecks.Viewport, 4f) != 0)
            {
                return Say($"    the wash of a 140 x 140 clearing: {washed} quads (a bare frame {bareQuads}), {PolygonsOutside(clearing.Ui, clearing.Screen.EditViewForChecks.Viewport, 4f)} outside the canvas");
            }

            EditRoom amber = WlRoom(EditTool.Wall, 0, 0, null, null);
            (int amberX, int amberZ) = WlDesk(amber.Rig);
            // WlInk counts faces drawn in this amber colour, so the bare land's own amber faces
            // are measured first.
            Vector3 amberInk = new(0.84f, 0.64f, 0.25f);
            amber.Frame(default(Vector2?), 0.016f);
            amber.Frame(default(Vector2?), 0.016f);
            int bareInk = WlInk(amber, amberInk);
            // One set-aside run of 30 cells on row amberZ+20 from amberX-40; it passes if it adds
            // at least one amber face.
            amber.Screen.WorkForChecks.SuspendedWalls = new List<CellRun> { new CellRun(amberZ + 20, amberX - 40, 30) };
            amber.Screen.PlanChangedForChecks();
            amber.Frame(default(Vector2?), 0.016f);
            amber.Frame(default(Vector2?), 0.016f);
            int setAsideInk = WlInk(amber, amberInk);
            if (setAsideInk < bareInk + 1)
            {
                return Say($"    a set-aside wall is drawn in {setAsideInk} amber faces, a bare land in {bareInk}");
            }

            EditRoom zigzag = WlRoom(EditTool.Wall, 0, 0, null, null);
            (int zigX, int zigZ) = WlDesk(zigzag.Rig);
            List<(int, int)> snake = new();
            // Sixty rows two cells apart each run from zigX-80 to zigX-30, and one cell on the row
            // between joins them, at the east end after even rows and the west end after odd ones.
            // Row 0 at zigZ-120 links through (zigX-30, zigZ-119) to row 1 at zigZ-118, so every
            // row joins into a single snaking wall.
            for (int row = 0; row < 60; row++)
            {
                snake.AddRange(WlLine((zigX - 80, zigZ - 120 + row * 2), (zigX - 30, zigZ - 120 + row * 2)));
                snake.Add((row % 2 == 0 ? zigX - 30 : zigX - 80, zigZ - 120 + row * 2 + 1));
            }
            zigzag.Screen.WorkForChecks.Walls = WlRuns(snake);
            zigzag.Screen.PlanChangedForChecks();
            zigzag.Frame(default(Vector2?), 0.016f);
            zigzag.Frame(default(Vector2?), 0.016f);
            int snakeFacets = zigzag.Screen.EditFacetsForChecks;
            // The snake must stay one piece of at least 3000 cells while adding no more than 200
            // facets to the ring room's bare count and keeping quads under 131072.
            if (zigzag.Screen.WallPiecesForChecks.Count != 1 || zigzag.Screen.WallPiecesForChecks[0].Cells.Count < 3000 || snakeFacets > bare + 200 || zigzag.Ui.QuadsQueued >= 131072)
            {
                return Say($"    a wall of {zigzag.Screen.WallPiecesForChecks.Sum(p => p.Cells.Count)} cells in {zigzag.Screen.WallPiecesForChecks.Count} piece(s) draws {snakeFacets} facets (a bare land {bare}) and {zigzag.Ui.QuadsQueued} quads");
            }

            EditRoom rows = WlRoom(EditTool.Wall, 0, 0, null, null);
            // Rows three apart leave an empty row between neighbours, so the 120 lines stay
            // separate pieces.
            rows.Screen.WorkForChecks.Walls = WlRuns(Enumerable.Range(0, 120)
                .SelectMany(row => WlLine((zigX - 80, zigZ - 190 + row * 3), (zigX - 30, zigZ - 190 + row * 3))));
            rows.Screen.PlanChangedForChecks();
            rows.Frame(default(Vector2?), 0.016f);
            rows.Frame(default(Vector2?), 0.016f);
            // Passes only with exactly 120 pieces, facets strictly between 8000 and 15000, and
            // quads under 131072.
            return rows.Screen.WallPiecesForChecks.Count == 120 && rows.Screen.EditFacetsForChecks < 15000 && rows.Screen.EditFacetsForChecks > 8000 && rows.Ui.QuadsQueued < 131072
                || Say($"    a hundred and twenty walls draw {rows.Screen.EditFacetsForChecks} facets and {rows.Ui.QuadsQueued} quads in {rows.Screen.WallPiecesForChecks.Count} pieces");
        }

        /// <summary>
        /// Every wall of a fixed set and of forty seeded scribbles stands its stone on exactly its
        /// footprint, leaves open only what an archway cuts, and has gatehouses of the right size
        /// centred on their cells.
        /// </summary>
        private static bool WallFootprintsMatchTheirStone()
        {
            // All pieces below are cut and stood against this one homestead record.
            HomesteadRecord home = WlStoneHome();
            (string Name, List<(int, int)> Cells, (int, int)[] Gates)[] fixtures =
            {
                ("a ring with two gates", WlBox(20, 20, 70, 60), new[] { (45, 20), (20, 40) }),
                ("an open wall with a gate near each end", WlLine((10, 100), (100, 100)), new[] { (15, 100), (95, 100) }),
                ("an open wall running north to south with a stair", WlLine((150, 20), (150, 110)), new[] { (150, 60) }),
                ("an L with a gate at the corner and one on each leg", WlLine((20, 120), (80, 120)).Concat(WlLine((80, 120), (80, 170))).ToList(), new[] { (80, 120), (40, 120), (80, 150) }),
                ("a diagonal with a gate", WlLine((20, 20), (80, 80)), new[] { (50, 50) }),
                ("a T with a gate at the junction", WlLine((100, 20), (170, 20)).Concat(WlLine((135, 20), (135, 70))).ToList(), new[] { (135, 22) }),
                ("a wall in the west half", WlLine((10, 150), (70, 150)), new[] { (40, 150) }),
                ("a wall in the east half", WlLine((130, 150), (190, 150)), new[] { (160, 150) }),
                ("a single cell", new List<(int, int)> { (50, 50) }, new[] { (50, 50) }),
                ("two cells", new List<(int, int)> { (50, 50), (51, 50) }, Array.Empty<(int, int)>()),
                ("a ring with no gate", WlBox(100, 100, 140, 140), Array.Empty<(int, int)>()),
            };

            // A fixed seed makes the forty scribbles identical on every run.
            Random random = new(9001);
            List<(string Name, List<(int, int)> Cells, (int, int)[] Gates)> scribbles = new();
            for (int scribble = 0; scribble < 40; scribble++)
            {
                List<(int, int)> cells = new();
                (int, int) from = (random.Next(15, 185), random.Next(15, 185));
                // Legs number 2 + scribble % 5, from two to six, with endpoints drawn from 15 to
                // 184 on each axis; scribble 7, for one, has four legs.
                for (int leg = 0; leg < 2 + scribble % 5; leg++)
                {
                    (int, int) to = (random.Next(15, 185), random.Next(15, 185));
                    cells.AddRange(WlLine(from, to));
                    from = to;
                }
                // Scribbles 0, 4, 8 and so on, ten in all, are closed back to their first cell.
                if (scribble % 4 == 0)
                {
                    cells.AddRange(WlLine(from, cells[0]));
                }
                List<(int, int)> gates = new();
                // Scribble % 4 gives zero to three gates, each offset -3 to 3 on both axes from a
                // random wall cell, so a gate may fall off the wall.
                for (int gate = 0; gate < scribble % 4; gate++)
                {
                    (int X, int Z) near = cells[random.Next(cells.Count)];
                    gates.Add((near.X + random.Next(-3, 4), near.Z + random.Next(-3, 4)));
                }
                scribbles.Add(($"scribble {scribble}", cells, gates.ToArray()));
            }

            int gatehouses = 0;
            int wide = 0;
            foreach ((string name, List<(int, int)> cells, (int, int)[] gates) in fixtures.Concat(scribbles))
            {
                foreach (WallPiece piece in WlPiecesOf(home, cells, gates))
                {
                    WallGround ground = WallLine.GroundOf(piece);
                    // Stone comes from the piece's feature, footprint from its ground; the two
                    // must cover the same columns.
                    RunSet stone = WallLine.Stone(WlFeatureOf(piece, 100, null), piece.Set);
                    List<(int, int)> footprint = WallLine.CellsOf(ground.Footprint);
                    List<(int, int)> stood = WallLine.CellsOf(stone);
                    if (!WlSame(footprint, stood))
                    {
                        return Say($"    {name}: the footprint is {footprint.Count} columns, the feature stands on {stood.Count} ({footprint.Except(stood).Count()} more, {stood.Except(footprint).Count()} fewer)");
                    }
                    List<(int, int)> solid = WallLine.CellsOf(ground.Solid);
                    // Open columns are footprint columns that are not solid.
                    List<(int, int)> open = footprint.Except(solid).ToList();
                    // Each gatehouse's arch rectangle is spread into one run per row from MinZ to
                    // MaxZ inclusive, MaxX-MinX+1 cells wide.
                    List<(int, int)> arches = WallLine.CellsOf(RunSet.FromRuns(ground.Gatehouses.SelectMany(house =>
                        Enumerable.Range(house.Arch.MinZ, house.Arch.MaxZ - house.Arch.MinZ + 1)
                            .Select(z => new CellRun(z, house.Arch.MinX, house.Arch.MaxX - house.Arch.MinX + 1))), 0, 0));
                    // Three rules follow: solid lies within the footprint, every open column is
                    // under an archway, and no archway column is solid.
                    if (!solid.All(c => footprint.Contains(c)))
                    {
                        return Say("    " + name + ": a solid column is not in the footprint");
                    }
                    if (!open.All(c => arches.Contains(c)))
                    {
                        return Say($"    {name}: {open.Count(c => !arches.Contains(c))} columns are open that no archway cuts");
                    }
                    if (arches.Any(c => solid.Contains(c)))
                    {
                        return Say($"    {name}: {arches.Count(c => solid.Contains(c))} columns of an archway are solid");
                    }
                    foreach (WallGatehouse house in ground.Gatehouses)
                    {
                        // Bounds are inclusive, hence the +1 on each extent.
                        int boxX = house.Box.MaxX - house.Box.MinX + 1;
                        int boxZ = house.Box.MaxZ - house.Box.MinZ + 1;
                        int archX = house.Arch.MaxX - house.Arch.MinX + 1;
                        int archZ = house.Arch.MaxZ - house.Arch.MinZ + 1;
                        // The longer side picks the axis: a box long in X must be 15 x 7 with an
                        // arch 5 along X and the full 7 along Z, otherwise the same transposed; a
                        // square box fails because it falls to the second branch.
                        if (!(boxX > boxZ
                            ? boxX == 15 && boxZ == 7 && archX == 5 && archZ == 7
                            : boxZ == 15 && boxX == 7 && archZ == 5 && archX == 7))
                        {
                            return Say($"    {name}: a gatehouse is {boxX} x {boxZ} with an archway {archX} x {archZ} (want 15 x 7 and 5 across its length, 7 across its depth)");
                        }
                        // The gatehouse's centre cell must lie inside both its box and its
                        // archway.
                        if (!house.Box.Contains(house.Centre.Item1, house.Centre.Item2) || !house.Arch.Contains(house.Centre.Item1, house.Centre.Item2))
                        {
                            return Say("    " + name + ": a gatehouse is not centred on its cell");
                        }
                    }
                    gatehouses += ground.Gatehouses.Count;
                    // A piece counts as wide when its footprint has more than three columns per
                    // cell, e.g. a 10-cell piece with 31 or more.
                    if (footprint.Count > 3 * piece.Cells.Count)
                    {
                        wide++;
                    }
                }
            }
            // Across all shapes there must be at least 12 gatehouses and 10 wide walls, or the
            // data has not exercised the geometry.
            if (gatehouses < 12 || wide < 10)
            {
                return Say($"    FLOOR: the fixtures hold {gatehouses} gatehouses and {wide} walls whose stone is wider than their cells - they do not test the geometry");
            }
            return true;
        }
    }
}
