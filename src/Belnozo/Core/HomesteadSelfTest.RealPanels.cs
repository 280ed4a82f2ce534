/*
 * Self-tests that drive the homestead edit screen through real frames and return true, or pass a
 * message to Say when a check fails. Each test runs inside WithParityAssets and builds an EditRig
 * and an EditRoom. It calls Frame to update and draw, then reads counters exposed by the screen,
 * its LandScene and the UiRenderer. The tests cover where the real shell's panels are drawn, scene
 * budgets and frame cost under a crowded plan, an online DONE that waits for a server answer, how
 * laid and changed walls are drawn, and how far wild places shape ground beyond their reach.
 */
using System.Diagnostics;
using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.Input;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// The office against the game's real panels: every large panel drawn must stay
    /// off the canvas, and the patch's pane must still fill the screen.
    /// </summary>
    public static bool RealShellWarier()
    {
        // Every test body runs through WithParityAssets, and its bool becomes the test's result.
        return WithParityAssets(() =>
        {
            EditRig rig = NewEditRig(1, 0, 0);
            EditRoom room = OpenRealRoom(rig);
            // One frame is needed so the UI queues the quads that the loop below inspects.
            room.Frame();
            (float panelX, float panelY, float panelW, float panelH) body = (GmTools.ViewX, GmTools.ViewY,
                GmTools.ViewW, GmTools.ViewH - 40f);
            // Five probe points in the canvas area: the centre, 40 in from the left and right
            // edges, 60 below the top, and the lower-left quarter. The area is the view with its
            // bottom 40 units left out.
            Vector2[] drawn =
            {
                new(body.panelX + body.panelW * 0.5f, body.panelY + body.panelH * 0.5f),
                new(body.panelX + 40f, body.panelY + body.panelH * 0.5f),
                new(body.panelX + body.panelW - 40f, body.panelY + body.panelH * 0.5f),
                new(body.panelX + body.panelW * 0.5f, body.panelY + 60f),
                new(body.panelX + body.panelW * 0.25f, body.panelY + body.panelH * 0.75f),
            };
            // Counts only the large quads, so the floor check below can tell an undrawn shell from
            // a clean one.
            int queued = 0;
            for (int q = 0; q < room.Ui.QuadsQueued; q++)
            {
                // Each queued quad is reduced to its axis-aligned bounding box before it is tested
                // against the probe points.
                var (a, b, c, d) = room.Ui.CornersForChecks(q);
                float minX = MathF.Min(MathF.Min(a.X, b.X), MathF.Min(c.X, d.X));
                float maxX = MathF.Max(MathF.Max(a.X, b.X), MathF.Max(c.X, d.X));
                float minY = MathF.Min(MathF.Min(a.Y, b.Y), MathF.Min(c.Y, d.Y));
                float maxY = MathF.Max(MathF.Max(a.Y, b.Y), MathF.Max(c.Y, d.Y));
                // A box narrower than 200 or shorter than 120 is treated as small and is skipped.
                // Such a box can cover a probe point without failing the test.
                if (maxX - minX < 200f || maxY - minY < 120f) continue;   // a pin, a meter, a miss
                queued++;
                foreach (Vector2 p in drawn)
                    if (p.X >= minX && p.X <= maxX && p.Y >= minY && p.Y <= maxY)
                        return Say($"    something {maxX - minX:F0} x {maxY - minY:F0} is drawn over the point " +
                                   $"({p.X:F0}, {p.Y:F0}) of the canvas");
            }
            // If fewer than three large quads were seen, the probe test above proves nothing, so
            // this case fails on its own.
            if (queued < 3) return Say($"    FLOOR: the real shell queued only {queued} plates - the panels are not drawn");
            // and the pane still FILLS the screen, not the left cell of a tiny one.
            EditRoom wide = OpenEditRoom(1, 0);
            wide.Frame();
            for (int q = 0; q < wide.Ui.QuadsQueued; q++)
            {
                var (a, b, c, d) = wide.Ui.CornersForChecks(q);
                float width = MathF.Max(MathF.Max(a.X, b.X), MathF.Max(c.X, d.X))
                            - MathF.Min(MathF.Min(a.X, b.X), MathF.Min(c.X, d.X));
                // Any one quad at least 1900 wide is enough to count the pane as filling the
                // screen.
                if (width >= 1900f) return true;
            }
            return Say("    the patch's shell no longer fills the screen: something changed the patch's picture");
        });
    }

    /// <summary>
    /// A crowded real view at three zooms: untouched frames make no washes again, the scene
    /// stays inside its budgets, and a frame costs the processor little.
    /// </summary>
    public static bool CrowdedRealViewWarier()
    {
        return WithParityAssets(() =>
        {
            EditRig rig = NewEditRig(0, 0, 0);
            EditRoom room = OpenRealRoom(rig);
            HomesteadScreen screen = room.Screen;
            WorldLandView camera = screen.RealCamera;
            HomesteadRecord record = rig.Record;
            DeskSpot desk = record.Desk;
            // A 30 by 40 grid spaced 3 apart gives 1,200 props. Every third column, 14 of the 40,
            // is a table and the rest are chairs. The grid runs from 60 left to 57 right of the
            // desk, and from 8 to 95 past it on Z.
            for (int row = 0; row < 30; row++)
                for (int col = 0; col < 40; col++)
                    screen.WorkForChecks.Props.Add(Prop(col % 3 == 0 ? "pp_table" : "pp_chair",
                        desk.X - 60 + col * 3, desk.Z + 8 + row * 3, 0, false));
            // 150 plots and 150 single-length walls are added to crowd the plan further.
            // PlanChangedForChecks then makes the screen take in the edits.
            for (int p = 0; p < 150; p++)
                screen.WorkForChecks.Plots.Add(new CellRun(5 + p, 5, 150));
            for (int w = 0; w < 150; w++)
                screen.WorkForChecks.Walls.Add(new CellRun(3, 3 + w, 1));
            screen.PlanChangedForChecks();
            var costs = new List<double>();
            // The same checks run at three zooms, and the 60 frame timings from all of them are
            // pooled.
            foreach (float zoom in new[] { 0.2f, 1.6f, 3.5f })
            {
                camera.Zoomed(zoom);
                camera.CentreOn(record.FounderX + desk.X, record.FounderZ + desk.Z + 40f,
                    RealGround(record.FounderX + desk.X, record.FounderZ + desk.Z + 40));
                // Two frames before WashesMade is read give the scene time to build its washes.
                // The 20 timed frames after them must make no new ones.
                room.Frame();
                room.Frame();
                int washes = screen.RealScene.WashesMade;
                for (int f = 0; f < 20; f++)
                {
                    // Only the Frame call is timed, so the timings leave out the camera moves and
                    // the checks.
                    Stopwatch clock = Stopwatch.StartNew();
                    room.Frame();
                    costs.Add(clock.Elapsed.TotalMilliseconds);
                }
                LandScene scene = screen.RealScene;
                if (scene.WashesMade != washes)
                    return Say($"    at zoom {zoom} twenty frames of a land nobody touched worked out {scene.WashesMade - washes} " +
                               "washes over again: a wash is made once and kept while it is asked for");
                // Only at zoom 0.2 must all 1,200 props be present. At the other zooms the scene
                // may hold fewer, but never more.
                if (zoom == 0.2f && scene.Props.Count != 1200)
                    return Say($"    pulled all the way out the scene holds {scene.Props.Count} props of the 1,200 the plan stands");
                if (scene.Props.Count > 1200)
                    return Say($"    at zoom {zoom} the scene holds {scene.Props.Count} props of 1,200");
                if (scene.Decals.Count > 85333)
                    return Say($"    at zoom {zoom} the washes are {scene.Decals.Count} quads, over the budget 85333");
                if (scene.Quads.Count > 20000)
                    return Say($"    at zoom {zoom} the solid faces are {scene.Quads.Count}");
                // The message compares the count to 131072. The limit 78643 is 60% of that.
                if (room.Ui.QuadsQueued >= 78643)
                    return Say($"    at zoom {zoom} the screen's own frame queued {room.Ui.QuadsQueued} quads of 131072");
            }
            // Sorting puts the median at index Count / 2. With 60 timings that is the 31st
            // smallest, and the last entry is the worst.
            costs.Sort();
            double median = costs[costs.Count / 2];
            Console.WriteLine($"    (a frame of the crowded real view costs the processor {median:F2} ms at the median and " +
                              $"{costs[costs.Count - 1]:F2} ms at worst: the screen's update and draw, the scene made, no GL)");
            // The test passes on a median under 25 ms, whatever the worst frame costs.
            return median < 25d || Say($"    a frame of the crowded real view costs {median:F1} ms of processor at the median");
        });
    }

    /// <summary>
    /// An online edit in the real view: a chair put down shows in the scene, DONE asks the
    /// server once and waits, and the server's answer closes the screen and files the chair.
    /// </summary>
    public static bool OnlineEditWarier()
    {
        return WithParityAssets(() =>
        {
            EditRig rig = NewEditRig(2, 0, 0);
            var ui = new UiRenderer();
            var widgets = new Widgets(ui);
            // The room is built by hand so that a custom EditSession can be passed to OpenEdit.
            // CloseRequested is counted in room.Closes.
            var room = new EditRoom { Screen = new HomesteadScreen(widgets), Ui = ui, Widgets = widgets, Rig = rig };
            room.Screen.CloseRequested += () => room.Closes++;
            // Ask works out the server's result at once, but Answer returns it only after arrived
            // is set. This holds the screen in its waiting state for as long as the test needs.
            HomesteadOffice.ArrangeResult? word = null;
            bool arrived = false;
            int asked = 0;
            room.Screen.OpenEdit(new EditSession
            {
                Host = rig.Host,
                Id = rig.Id,
                Ask = (revision, plan) =>
                {
                    asked++;
                    word = HomesteadOffice.Arrange(rig.Host, rig.Id, revision, plan, null);
                    // Returning null from Ask leaves the result to be collected through Answer.
                    return null;
                },
                Answer = () => arrived ? word : null,
                BuildStrokes = _ => Array.Empty<IWildKeepOut>(),
                Settled = () => true,
                World = new RealView(false, null, null, RealGround),
            }, null);
            room.Screen.EditSurveyAndWaitForChecks(20000);
            room.Frame();
            room.Frame();
            HomesteadScreen screen = room.Screen;
            if (screen.RealCamera == null || screen.RealScene == null)
                return Say("    the online session was not opened in the real view");
            // Placing a chair at the rig's first cell must add exactly one prop to the work plan.
            // It must also add one scene prop that has no tint and is not faint.
            screen.ChooseForChecks("pp_chair");
            room.ClickRel(rig.Cells[0]);
            if (screen.WorkForChecks.Props.Count != 1 ||
                screen.RealScene.Props.Count(p => !p.Tint.HasValue && !p.Faint) != 1)
                return Say("    a chair put down in an online edit is not in the real scene");
            // The number of filed props is recorded before DONE, so the final check can ask for
            // exactly one more.
            int filed = rig.Record.Plan.Props.Count;
            screen.DoneForChecks();
            room.Frame();
            // After DONE and one frame, the screen must be asking and Ask must have run once. No
            // close and no local settlement may have happened yet.
            if (!screen.AskingForChecks || asked != 1 || room.Closes != 0 || room.Arranges != 0)
                return Say($"    DONE online: asking {screen.AskingForChecks}, {asked} asks, {room.Closes} closes, " +
                           $"{room.Arranges} local settlements");
            // A click while the screen is waiting must not place a second prop. The UI must still
            // queue at least 50 quads.
            room.ClickRel(rig.Cells[1]);
            if (screen.WorkForChecks.Props.Count != 1 || room.Ui.QuadsQueued < 50)
                return Say("    while SETTLING a click put something down, or the screen was not drawn");
            // Letting Answer return the result, then running one frame, must close the screen
            // once. The frame must also add the chair to the stored plan and leave one chair in
            // the rig's count.
            arrived = true;
            room.Frame();
            return room.Closes == 1 && rig.Record.Plan.Props.Count == filed + 1 && rig.Count("pp_chair") == 1 ||
                   Say($"    the server's word: {room.Closes} closes, {rig.Record.Plan.Props.Count - filed} chairs filed, " +
                       $"{rig.Count("pp_chair")} left in the bag");
        });
    }

    /// <summary>
    /// A wall already laid is not drawn again; a changed wall is drawn as its own piece,
    /// one put back is dropped from the scene, and one taken up is marked as removed.
    /// </summary>
    public static bool LaidWallWarier()
    {
        return WithParityAssets(() =>
        {
            EditRig rig = NewEditRig(0, 0, 0);
            HomesteadRecord record = rig.Record;
            DeskSpot desk = record.Desk;
            int wallZ = desk.Z + 30;
            int wallX = desk.X - 10;
            // The wall is written into the stored record before the room opens, so the screen
            // treats it as already laid.
            record.Plan.Walls = [new CellRun(wallZ, wallX, 20)];
            rig.Host.Keeper.Upsert(record);
            EditRoom room = OpenRealRoom(rig);
            HomesteadScreen screen = room.Screen;
            LandScene scene = screen.RealScene;
            // Single throws unless the planner holds exactly one wall piece. Its key identifies
            // the laid wall for the comparisons below.
            string laidKey = screen.WallPiecesForChecks.Single().Key;
            // An unchanged laid wall must produce no scene walls and no solid faces.
            if (scene.Walls.Count != 0 || scene.Quads.Count != 0)
                return Say($"    the laid wall is drawn again: {scene.Walls.Count} walls, {scene.Quads.Count} faces");
            // Lengthening the run from 20 to 30 cells must give a piece with a new key. It must
            // show in the scene as one wall of 30 cells.
            screen.WorkForChecks.Walls = [new CellRun(wallZ, wallX, 30)];
            screen.PlanChangedForChecks();
            room.Frame();
            WallPiece longer = screen.WallPiecesForChecks.Single();
            if (longer.Key == laidKey || scene.Walls.Count != 1 || scene.Walls[0].Key != longer.Key ||
                scene.Walls[0].Cells.Count != 30)
                return Say($"    a longer wall: {scene.Walls.Count} walls in the scene, key {scene.Walls.FirstOrDefault()?.Key} " +
                           $"of the planner's {longer.Key} (the laid wall's is {laidKey})");
            SceneWall wall = scene.Walls[0];
            // The changed wall must own every scene quad from index 0 to the end, at least one of
            // them, and must not be marked as standing.
            if (wall.FirstQuad != 0 || wall.EndQuad != scene.Quads.Count || wall.EndQuad <= wall.FirstQuad || wall.Standing)
                return Say($"    the wall's stand-in boxes are the faces {wall.FirstQuad}..{wall.EndQuad} of {scene.Quads.Count}, " +
                           $"standing {wall.Standing}");
            // Going back to the laid length of 20 must take the wall out of the scene entirely.
            screen.WorkForChecks.Walls = [new CellRun(wallZ, wallX, 20)];
            screen.PlanChangedForChecks();
            room.Frame();
            if (scene.Walls.Count != 0 || scene.Quads.Count != 0)
                return Say("    a wall put back as it was is drawn again");
            // With the wall list emptied, the removed-ink decals must cover the wall's 20 cells,
            // within 0.5.
            screen.WorkForChecks.Walls = new List<CellRun>();
            screen.PlanChangedForChecks();
            room.Frame();
            double marked = DecalArea(scene, HomesteadScreen.RemovedInkForChecks);
            return scene.Walls.Count == 0 && Math.Abs(marked - 20d) < 0.5 ||
                   Say($"    a wall taken up: {scene.Walls.Count} walls in the scene, {marked:F1} of its 20 cells marked");
        });
    }

    /// <summary>
    /// Every real wild place: a claim square whose near corner touches the farthest ground the
    /// place shapes withholds it, and one whose corner lies past its reach and the slack does not.
    /// </summary>
    public static bool WildPlacesWarier()
    {
        return WithParityAssets(() =>
        {
            // The slack is used twice: as the margin for the square that must not withhold the
            // place, and as the limit on how far any place may shape past its reach.
            const int slack = 16;
            FeaturePlanner features = BareFeatures();
            TerrainGenerator terrain = EngineWorld();
            int farthest = 0;
            int span = HomesteadBook.Current.Span;
            foreach ((WildPoiSite site, List<WorldFeature> shaping) in WildSites())
            {
                // The scan covers the place's reach plus 80 on every side. It samples every second
                // voxel on each axis, so reached is measured at that resolution.
                var scan = new RectI(site.X - site.Reach - 80, site.Z - site.Reach - 80,
                                     site.X + site.Reach + 80, site.Z + site.Reach + 80);
                double reached = 0d;
                (int X, int Z) edge = (site.X, site.Z);
                for (int x = scan.MinX; x <= scan.MaxX; x += 2)
                {
                    for (int z = scan.MinZ; z <= scan.MaxZ; z += 2)
                    {
                        // Each sampled column starts from the natural height. Only features whose
                        // bounds hold the point may reshape it.
                        int natural = terrain.NaturalHeight(x, z);
                        var column = new ColumnShape { Height = natural };
                        ColumnShape untouched = column;
                        foreach (WorldFeature feature in shaping)
                            if (feature.Bounds.Contains(x, z))
                                feature.ShapeColumn(x, z, ref column);
                        // A column counts as shaped if any field differs from the untouched copy:
                        // height, claim, tree flags, surface or filler.
                        if (column.Height != natural || column.Claimed || column.TreesBanned || column.PlantTree ||
                            column.Surface != untouched.Surface || !(column.Filler == untouched.Filler))
                        {
                            // The squares are taken in double so that large coordinates cannot
                            // overflow int.
                            double distance = Math.Sqrt((double)(x - site.X) * (x - site.X) + (double)(z - site.Z) * (z - site.Z));
                            if (distance > reached)
                            {
                                reached = distance;
                                edge = (x, z);
                            }
                        }
                    }
                }
                // A place whose farthest shaped point is under 20 from its middle fails here,
                // because the scan cannot see it shaping anything.
                if (reached < 20d)
                    return Say($"    FLOOR: the place at ({site.X}, {site.Z}) shapes nothing the scan can see");
                // The overshoot is the rounded-up distance minus the reach. For example, reaching
                // 50.3 with reach 40 gives 11.
                farthest = Math.Max(farthest, (int)Math.Ceiling(reached) - site.Reach);
                // A claim square whose nearest corner sits on the farthest shaped point must
                // withhold the place.
                features.SetClearSquares("claim", [ClaimSquareAt(edge, span, site)]);
                if (!features.Withheld(site))
                    return Say($"    the place at ({site.X}, {site.Z}) (reach {site.Reach}) shapes ground {reached:0.0} from its " +
                               $"middle at {edge}, and a {span} x {span} square whose near corner is there does not withhold it");
                double clear = site.Reach + slack;
                double step = reached;
                (int X, int Z) beyond = edge;
                // Steps outward along the ray from the middle through the edge point, one voxel at
                // a time, until it passes reach plus slack. For example, a middle at (100,100), an
                // edge at (150,100), reach 40 and reached 50 give clear 56. The loop stops at
                // (157,100), since 57² > 56². If the edge already lies past clear, beyond stays at
                // the edge.
                while ((double)(beyond.X - site.X) * (beyond.X - site.X) + (double)(beyond.Z - site.Z) * (beyond.Z - site.Z) <= clear * clear)
                {
                    step++;
                    beyond = ((int)Math.Round(site.X + (edge.X - site.X) * step / reached),
                              (int)Math.Round(site.Z + (edge.Z - site.Z) * step / reached));
                }
                // A square whose nearest corner lies past reach plus slack must not withhold the
                // place.
                features.SetClearSquares("claim", [ClaimSquareAt(beyond, span, site)]);
                if (features.Withheld(site))
                    return Say($"    the place at ({site.X}, {site.Z}) (reach {site.Reach}) is withheld by a square whose nearest " +
                               $"corner {beyond} is past its reach and the slack");
            }
            // The planner is left with no claim squares once all the places are checked.
            features.SetClearSquares("claim", Array.Empty<RectI>());
            Console.WriteLine($"    (the farthest any real place shapes past its own reach: {farthest} voxels; the slack is {slack})");
            // The test fails when any place shapes ground more than 16 voxels past its reach, even
            // if each square check passed.
            if (farthest > slack)
                return Say($"    a real place shapes {farthest} voxels past its reach, more than the slack {slack}");
            return true;
        });
    }

    /// <summary>A claim square <paramref name="span"/> across whose corner nearest the site is
    /// <paramref name="corner"/>: it runs away from the site's middle on both axes.</summary>
    private static RectI ClaimSquareAt((int X, int Z) corner, int span, WildPoiSite site)
    {
        // On each axis, the square starts at the corner when the corner is on or past the site's
        // middle, and otherwise ends at it. For example, with the site at (100,100), the corner at
        // (90,110) and span 32, the result is X 59..90 and Z 110..141.
        int minX = corner.X >= site.X ? corner.X : corner.X - span + 1;
        int minZ = corner.Z >= site.Z ? corner.Z : corner.Z - span + 1;
        return new RectI(minX, minZ, minX + span - 1, minZ + span - 1);
    }
}
