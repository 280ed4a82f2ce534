//  critical · self test · the road brush · HR35, HR37, HR36, HR54

using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest {
    /// <summary>
    /// The road tool's checks, in the order they run; the sum is the number of checks that failed.
    /// </summary>
    private static int RoadsScreen()
        => RoadAvailable()
         + RoadStroke()
         + RoadTooNearToSay()
         + RoadErasesAndRestores()
         + RoadFreeTool()
         + RoadsProperties()
         + RoadsDrawn()
         + RoadBrushAtTheCap()
         + RoadBrushAtTheGroundCap()
         + RoadTakesUpOverTheCap()
         + RoadChoice()
         + RoadsAfresh();

    // ---- the road's five hooks are the tool's, in the file the tool lives in ------------------------------------------------------

    /// <summary>
    /// The rail lists the road tool, the road's file gives each of its five hooks a body, the hub still declares them, and the road's file
    /// fills no other tool's hook.
    /// </summary>
    private static int RoadAvailable()
        => RoadCheck("THE ROAD TOOL IS ON THE RAIL, WITH ITS FIVE HOOKS (HR35, E1 section 8): the rail lists the road tool the day a file of the screen other than the hub gives its Available hook a body - read off the source, never a literal - and the hooks the tool fills are the ones the hub declares: Available, Draw, Panel, Pointer and Ghost",
            new Func<bool>(() =>
            {
                // The rail is read from a live screen, so the check fails on what the tool
                // actually offers rather than on a name in source.
                var screen = OpenEditRoom(4, 0, rig: RoadsRig()).Screen;
                if (!screen.RailForChecks.Contains(EditTool.Road))
                    return Say("    the rail lists " + string.Join(", ", screen.RailForChecks) + ": the road tool is not there");
                // The hooks are matched in source text, so renaming either file or changing a
                // hook's signature fails this check even if the code still builds.
                var tool = Read(["Core", "HomesteadScreen.Tools.Road.cs"]);
                var hub = Read(["Core", "HomesteadScreen.Edit.cs"]);
                foreach (var (pattern, missing) in new[]
                {
                    ("partial void RoadAvailable\\(ref bool available\\)\\s*(=>|\\{)", "the road's Available hook has no body"),
                    ("partial void RoadDraw\\(\\)\\s*\\{", "the road's Draw hook has no body"),
                    ("partial void RoadPanel\\(EditPanel panel\\)\\s*\\{", "the road's Panel hook has no body"),
                    ("partial void RoadPointer\\(in EditPointer pointer, ref bool handled\\)\\s*\\{", "the road's Pointer hook has no body"),
                    ("partial void RoadGhost\\(\\)\\s*\\{", "the road's Ghost hook has no body"),
                })
                {
                    // Each pattern needs a body after the signature, an arrow or a brace, so a
                    // bare declaration in the tool's file does not count as filled.
                    if (!Regex.IsMatch(tool, pattern)) return Say("    " + missing);
                }
                foreach (var hook in new[] { "RoadAvailable(ref bool available)", "RoadDraw()", "RoadPanel(EditPanel panel)", "RoadPointer(in EditPointer pointer, ref bool handled)", "RoadGhost()" })
                {
                    // The hub must keep the declaration ending in a semicolon; the ordinal match
                    // means a change of spacing or parameter name also fails.
                    if (!hub.Contains("partial void " + hook + ";", StringComparison.Ordinal))
                        return Say("    the hub no longer declares " + hook);
                }
                // Any other tool's partial hook found in the road's file fails the check, which
                // keeps each tool's hooks in its own file.
                foreach (var other in new[] { "Building", "Plot", "Wall", "WallGate", "ClearTrees", "Station" })
                {
                    if (tool.Contains("partial void " + other, StringComparison.Ordinal))
                        return Say("    the road's file fills a hook of the " + other + " tool");
                }
                return true;
            }));

    // ---- the brush: a drag is a canonical plan, one undo step, nothing refused ------------------------------------------------------

    /// <summary>
    /// A drag paints the brush's line: the pure brush and the screen agree, the view does not turn, the undo is one press, nothing is spent, no
    /// door ran, and the same stroke again changes nothing.
    /// </summary>
    private static int RoadStroke()
        => RoadCheck("A STROKE PAINTS THE LINE THE BRUSH TRAVELLED, ONE GESTURE, AND THE PRESS IS THE BRUSH'S (HR35, HR54): a drag with the road tool armed lays the cells of the line - the width the brush has, the lane's 3 and then 1 and 5 - exactly as the pure brush works them out; the view does not turn under it; the whole drag is ONE undo step; nothing is spent, filed or settled before DONE; painting the same stroke again changes nothing and takes no undo step; and the stroke is canonical in the plan",
            new ezm().RoadsStroke);

    // ---- the rule: the brush leaves bare what it refuses, and says why ----------------------------------------------------------

    /// <summary>
    /// A drag across a public road leaves bare the cells too near its paved edge, a drag over the land's edge lays only what lies on the land,
    /// and the ghost over a refused cell is red and says why.
    /// </summary>
    private static int RoadTooNearToSay()
        => RoadCheck("THE BRUSH LEAVES BARE WHAT THE RULE REFUSES, AND SAYS WHY (HR37, HR54): a drag across a public road lays the cells the pad takes and not those within eight voxels of its paved edge - exactly the cells whose gap to it is eight or more - and the plan it makes is one the door takes; a drag over the edge of the land lays only what lies on the land; the ghost over a refused cell is red and the hint line says TOO NEAR A ROAD - n BLOCKS, NEEDS 8, or IT MUST STAND ON YOUR LAND",
            new ezm().RoadsReserveAndEdge);

    // ---- erase takes the road up as it goes: one step, held or dragged -------------------------------------------------------

    /// <summary>
    /// Right button under the armed tool lifts road - one undo step of road it puts back in full, the ERASE setting does it by dragging along a
    /// line, and the HOLD setting takes the whole list up - and asking where there is nothing does nothing.
    /// </summary>
    private static int RoadErasesAndRestores()
        => RoadCheck("A BRUSH TAKES UP AS IT PAINTS (HR35, HR54): a right-click takes a brush of road up - one undo step; the ERASE setting does it by dragging along a line; HOLD TO TAKE UP ALL THE ROAD clears the list, one undo step; erasing where there is no road changes nothing and takes no step; and the undo of each puts the road back as it was",
            new ezm().RoadsTakeUp);

    // ---- the field-survey failure reaches the road tool's clicks and its DONE (review E1's MINOR-2) -----------------------------

    /// <summary>
    /// A survey that cannot be made leaves the edit open but paints nothing: a click lays nothing and says why, the ghost is red, and DONE is
    /// refused with nothing changed.
    /// </summary>
    private static int RoadFreeTool()
        => RoadCheck("A LAND WHOSE ROADS COULD NOT BE SURVEYED PAINTS NOTHING (HR37, review E1's MINOR-2): when the survey fails the road tool opens - and a drag lays no cell, says THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED, leaves the press to the view (it still turns), and the ghost is red; DONE on a plan changed behind the screen's back is refused with nothing spent",
            new Func<bool>(() =>
            {
                var rig = RoadsRig();
                // The survey always throws, so the edit opens in its failed-survey state and every
                // later step runs against that state.
                var survey = new Func<HomesteadRecord, IReadOnlyList<IWildKeepOut>>(_ =>
                    throw new InvalidOperationException("the roads could not be read (this check's own)"));
                var room = OpenEditRoom(4, 0, strokes: survey, rig: rig);
                var screen = room.Screen;
                var founder = rig.Record.FounderX;
                var founderZ = rig.Record.FounderZ;
                // Without this floor the rest would be testing an ordinary edit, and a missing
                // banner would be blamed on the brush.
                if (!screen.SurveyFailedForChecks) return Say("    the edit did not open on a failed survey");
                screen.SetToolForChecks(EditTool.Road);
                var (dryMinX, dryMinZ) = RoadsDryRect(rig, 53, 13);
                var minX = dryMinX;
                // The row sits six cells into a dry rectangle 13 deep, so the drag's cells stay
                // clear of the rectangle's edges.
                var minZ = dryMinZ + 6;
                RoadsLook(room, minX + 26, minZ);
                var view = screen.EditViewForChecks;
                // The yaw is taken before the drag, because a brush that paints nothing must leave
                // the press to the view and let it turn.
                var yaw = view.Yaw;
                RoadsDrag(room, (founder + minX + 6, founderZ + minZ), (founder + minX + 46, founderZ + minZ));
                if (screen.WorkForChecks.Roads.Count != 0 || screen.UndoDepthForChecks != 0)
                    return Say($"    a drag with no survey laid {screen.WorkForChecks.Roads.Count} runs");
                if (screen.BannerForChecks != "THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN")
                    return Say($"    the banner says '{screen.BannerForChecks}'");
                // An unchanged yaw means the screen swallowed the press even though nothing was
                // painted.
                if (MathF.Abs(view.Yaw - yaw) < 0.0001f) return Say("    the press was taken from the view though the brush paints nothing");
                screen.OnPointerMove(room.At(founder + minX + 26, founderZ + minZ));
                room.Frame();
                if (screen.HintReasonForChecks != "THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN")
                    return Say($"    the ghost with no survey says '{screen.HintReasonForChecks}'");
                var redCells = room.Ui.QueuedForChecks().Count(q => q.Colour == HomesteadScreen.RoadGhostBadForChecks);
                var greenCells = room.Ui.QueuedForChecks().Count(q => q.Colour == HomesteadScreen.RoadGhostGoodForChecks);
                // A width-3 brush shows a 3 by 3 ghost, so at least nine red cells and no green
                // ones are expected.
                if (redCells < 9 || greenCells != 0)
                    return Say($"    with no survey the ghost washes {redCells} cells red and {greenCells} green, want all nine red");
                // Roads are put into the plan behind the screen's back, so DONE has a changed plan
                // to refuse rather than an empty one.
                screen.WorkForChecks.Roads.AddRange(RoadsOn(rig.Record, (minX + 6, minZ, minX + 46, minZ, 3)));
                screen.DoneForChecks();
                // No close, no settlement and an empty filed plan are all required, so a DONE that
                // was refused after partly settling still fails.
                return room.Closes == 0 && room.Arranges == 0
                    && screen.BannerForChecks == "THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN"
                    && rig.Record.Plan.Roads.Count == 0
                    ? true
                    : Say("    DONE on a changed plan with no survey was not refused");
            }));

    // ---- DONE settles the painted roads, and a bad road is refused and drawn red ---------------------------------------------

    /// <summary>
    /// A road off the land slipped into the plan is refused at DONE, marked and drawn red, with the record untouched; taken out, DONE files the
    /// painted roads, counts the revision, takes nothing from the bag or the purse, and the screen asks the host to close.
    /// </summary>
    private static int RoadsProperties()
        => RoadCheck("DONE SETTLES THE ROADS FOR NOTHING, AND A ROAD THE OFFICE REFUSES IS WASHED RED (HR36, HR54): painted and settled the roads are filed with the revision counted and the bag, the purse and the stone untouched - the screen asks to close; a road over the land's edge put in the plan behind the screen's back is refused at DONE naming it (the screen stays, the banner says why, the run is marked) and the run is drawn red",
            new Func<bool>(() =>
            {
                var rig = RoadsRig();
                var room = OpenEditRoom(4, 0, rig: rig);
                var screen = room.Screen;
                var founder = rig.Record.FounderX;
                var founderZ = rig.Record.FounderZ;
                // The spare rectangle leaves room north of the stroke, so the bad run twelve rows
                // further on cannot touch the painted cells.
                var (_, spareMinZ) = RoadsDryRect(rig, 50, 15, 0, 30, 0);
                var row = spareMinZ + 7;
                RoadsLook(room, 20, row);
                screen.SetToolForChecks(EditTool.Road);
                screen.RoadBrushForChecks = 3;
                RoadsDrag(room, (founder + 6, founderZ + row), (founder + 36, founderZ + row));
                var painted = screen.WorkForChecks.Roads.ToList();
                if (painted.Count == 0) return Say("    FLOOR: the stroke laid nothing");
                var stones = rig.Host.Player.Inventory.Items.Sum(i => Math.Max(0, i.Count));
                var revisionBefore = rig.Record.Revision;
                // The run starts at X -5, so its first cells lie off the land and the office must
                // refuse it.
                var bad = new CellRun(row + 12, -5, 9);
                screen.WorkForChecks.Roads.Add(bad);
                // The list is sorted by Z and then X0 before the index is read, so the refused
                // index matches the canonical order DONE reports.
                screen.WorkForChecks.Roads.Sort((a, b) => a.Z == b.Z ? a.X0.CompareTo(b.X0) : a.Z.CompareTo(b.Z));
                screen.RoadsChangedForChecks();
                // The index is read after sorting and before DONE, so it is the one the marked
                // failure must name.
                var refused = screen.WorkForChecks.Roads.IndexOf(bad);
                screen.DoneForChecks();
                if (room.Closes != 0 || screen.BannerForChecks != "IT MUST STAND ON YOUR LAND"
                    || screen.FailedForChecks != (PieceKind.Road, refused))
                    return Say($"    DONE with a bad road: {room.Closes} closes, banner '{screen.BannerForChecks}', marked " + screen.FailedForChecks);
                if (rig.Record.Revision != revisionBefore || rig.Record.Plan.Roads.Count != 0)
                    return Say("    a refused DONE changed the record");
                // A frame is drawn after the refusal so the refused run's red ink is queued and
                // can be counted.
                room.Frame();
                if (room.Ui.QueuedForChecks().Count(q => q.Colour == HomesteadScreen.RoadRefusedInkForChecks) == 0)
                    return Say("    the refused run was not drawn red");
                screen.WorkForChecks.Roads.Remove(bad);
                screen.RoadsChangedForChecks();
                screen.DoneForChecks();
                // Two settlements are expected: the refused DONE and the accepted one both call
                // Arrange, and only the second closes.
                if (room.Arranges != 2 || room.Closes != 1)
                    return Say($"    DONE with the bad road taken out: {room.Arranges} settlements, {room.Closes} closes, banner '{screen.BannerForChecks}'");
                // The revision rises by exactly one and the filed roads equal the painted ones in
                // order, so a refused DONE that left a trace would show here.
                if (rig.Record.Revision != revisionBefore + 1 || !rig.Record.Plan.Roads.SequenceEqual(painted))
                    return Say("    the roads were not filed as painted");
                // Negative counts are clamped to zero before summing, so only stones actually held
                // count toward the total that must not change.
                return rig.Host.Player.Inventory.Items.Sum(i => Math.Max(0, i.Count)) == stones && rig.Host.Keeper.Owed.IsEmpty
                    ? true
                    : Say("    settling roads took something from the bag or put something in the purse");
            }));

    // ---- the placed roads are drawn on the land, within the budget and the window (HR79) -------------------------------------

    /// <summary>
    /// A placed road is drawn in the road's colour; the ghost shows only while the road tool is armed; a land crowded to the book's runs stays
    /// within the quad budget and draws nothing outside the land's window, pulled out or zoomed in.
    /// </summary>
    private static int RoadsDrawn()
        => RoadCheck("THE PLACED ROADS ARE DRAWN ON THE LAND, WITHIN THE BUDGET AND THE WINDOW (HR15, HR79): a road is a ribbon of polygons on the ground under the pieces, the colour of a road; a land crowded with four thousand separate runs, the view pulled all the way out, queues no more road polygons than the book's runs and nothing slanted lies outside the land's window - up close too; the ghost is drawn only while the road tool is armed",
            new Func<bool>(() =>
            {
                var rig = RoadsRig();
                var room = OpenEditRoom(4, 0, rig: rig);
                var screen = room.Screen;
                var rules = rig.Host.Rules;
                var desk = rig.Record.Desk;
                screen.WorkForChecks.Roads.AddRange(RoadsOn(rig.Record, (desk.X - 30, desk.Z + 20, desk.X + 30, desk.Z + 20, 3)));
                screen.RoadsChangedForChecks();
                room.Frame();
                var farOut = room.Ui.QueuedForChecks().Count(q => q.Colour == HomesteadScreen.RoadInkForChecks);
                // The floor of six polygons guards the later counts; with fewer, a road that drew
                // nothing would pass the budget checks.
                if (farOut < 6) return Say($"    FLOOR: a road across the view drew only {farOut} polygons of the road's colour");
                screen.SetToolForChecks(EditTool.Road);
                room.Screen.OnPointerMove(room.At(rig.Record.FounderX + desk.X, rig.Record.FounderZ + desk.Z + 5));
                room.Frame();
                // The ghost is counted in both its good and bad colours, since either shows the
                // tool is armed.
                var ghostArmed = room.Ui.QueuedForChecks().Count(q =>
                    q.Colour == HomesteadScreen.RoadGhostGoodForChecks || q.Colour == HomesteadScreen.RoadGhostBadForChecks);
                screen.SetToolForChecks(EditTool.Prop);
                room.Frame();
                var ghostUnarmed = room.Ui.QueuedForChecks().Count(q =>
                    q.Colour == HomesteadScreen.RoadGhostGoodForChecks || q.Colour == HomesteadScreen.RoadGhostBadForChecks);
                if (ghostArmed == 0 || ghostUnarmed != 0)
                    return Say($"    the ghost is drawn {ghostArmed} polygons armed and {ghostUnarmed} unarmed");
                var crowded = new List<CellRun>();
                // Runs sit three cells apart in a 64-wide grid, for example i = 65 gives Z 7 and X
                // 7, so none touch and Canonical keeps all MaxRuns of them separate.
                for (var i = 0; i < rules.MaxRuns; i++) crowded.Add(new CellRun(4 + i / 64 * 3, 4 + i % 64 * 3, 1));
                screen.WorkForChecks.Roads = HomesteadRoads.Canonical(crowded);
                screen.RoadsChangedForChecks();
                // Zooming out to 0.45 puts the whole crowded land in view at once, the worst case
                // for the polygon budget.
                screen.EditViewForChecks.Zoomed(0.45f);
                room.Frame();
                var farRuns = room.Ui.QueuedForChecks().Count(q => q.Colour == HomesteadScreen.RoadInkForChecks);
                // The 200 allowed over MaxRuns leave room for other road-coloured polygons in the
                // frame besides one per run.
                if (farRuns == 0 || farRuns > rules.MaxRuns + 200)
                    return Say($"    {rules.MaxRuns} separate runs queued {farRuns} road polygons (the book allows {rules.MaxRuns} runs)");
                // 78643 is sixty percent of the 131072 quads named in the message, so the crowded
                // frame must keep that margin.
                if (room.Ui.QuadsQueued >= 78643)
                    return Say($"    the crowded frame queued {room.Ui.QuadsQueued} quads of 131072");
                var spilled = PolygonsOutside(room.Ui, screen.EditViewForChecks.Viewport);
                if (spilled > 0) return Say($"    pulled all the way out, {spilled} slanted polygons were drawn outside the land's window");
                // At 3.2 the land overflows the window, so any road polygon drawn beside the land
                // shows up as spilled.
                screen.EditViewForChecks.Zoomed(3.2f);
                room.Frame();
                return PolygonsOutside(room.Ui, screen.EditViewForChecks.Viewport) == 0
                    ? true
                    : Say("    zoomed in, road polygons were drawn over the columns beside the land");
            }));

    // ---- at the book's runs cap, painting stops - never trims (HR54) -----------------------------------------------------------

    /// <summary>
    /// With the book turned down to three runs, a fourth separate cell is refused with the banner, and a cell joining a run still goes down.
    /// </summary>
    private static int RoadBrushAtTheCap()
        => RoadCheck("THE BRUSH STOPS AT THE BOOK'S RUNS (HR54, decisions 3.2): when a stroke would make the list longer than the book's MaxRuns the stroke is not laid - never clamped - and the banner says THIS LAND HOLDS AS MUCH ROAD AS IT MAY; what was laid stays; the cap is the book's (turned down to three runs it stops at three)",
            new Func<bool>(() =>
            {
                var rig = RoadsRig();
                // With the book at three runs, a fourth separate cell must hit the cap after only
                // three clicks.
                rig.Host.Rules = ClaimBook with { MaxRuns = 3 };
                var room = OpenEditRoom(4, 0, rig: rig);
                var screen = room.Screen;
                var founder = rig.Record.FounderX;
                var founderZ = rig.Record.FounderZ;
                var (minX, dryMinZ) = RoadsDryRect(rig, 45, 13);
                var row = dryMinZ + 6;
                RoadsLook(room, minX + 22, row);
                screen.SetToolForChecks(EditTool.Road);
                screen.RoadBrushForChecks = 1;
                // Clicks ten cells apart with a width-1 brush make three separate runs, one cell
                // each.
                room.Click(founder + minX + 5, founderZ + row);
                room.Click(founder + minX + 15, founderZ + row);
                room.Click(founder + minX + 25, founderZ + row);
                if (screen.WorkForChecks.Roads.Count != 3)
                    return Say($"    three separate cells made {screen.WorkForChecks.Roads.Count} runs");
                room.Click(founder + minX + 35, founderZ + row);
                if (screen.WorkForChecks.Roads.Count != 3 || screen.BannerForChecks != "THIS LAND HOLDS AS MUCH ROAD AS IT MAY")
                    return Say($"    a fourth separate cell: {screen.WorkForChecks.Roads.Count} runs, banner '{screen.BannerForChecks}'");
                // The cell at minX + 6 touches the run at minX + 5, so it joins that run: still
                // three runs, four cells.
                room.Click(founder + minX + 6, founderZ + row);
                return screen.WorkForChecks.Roads.Count == 3 && HomesteadRoads.CellsOf(screen.WorkForChecks.Roads) == 4
                    ? true
                    : Say($"    a cell beside a run made {screen.WorkForChecks.Roads.Count} runs of {HomesteadRoads.CellsOf(screen.WorkForChecks.Roads)} cells");
            }));

    /// <summary>
    /// The ground a homestead may hold is the book's runs times a square's side: a cell that reaches it goes down, one past it is refused and
    /// takes no undo step, and a book turned up lets it through.
    /// </summary>
    private static int RoadBrushAtTheGroundCap()
        => RoadCheck("THE BRUSH STOPS AT THE BOOK'S GROUND TOO (HR54, the cap the door keeps): the ground a homestead may hold is the book's runs times a square's side, and a stroke that would pass it is not laid - never clamped - with the same banner; the brush counts what is already there, joined cells and all; the ceiling is the book's (turned up it lets the stroke through)",
            new Func<bool>(() =>
            {
                var rig = RoadsRig();
                rig.Host.Rules = ClaimBook with { MaxRuns = 3 };
                var room = OpenEditRoom(4, 0, rig: rig);
                var screen = room.Screen;
                var founder = rig.Record.FounderX;
                var founderZ = rig.Record.FounderZ;
                // With three runs the ceiling is three times the square's side; the next lines
                // build the cells around that number.
                var most = HomesteadPlacement.RoadCellsMost(rig.Host.Rules);
                if (most != 3L * rig.Host.Rules.Span)
                    return Say($"    the most ground a homestead of three runs may hold is {most}, not three squares' sides");
                var (minX, minZ) = RoadsDryRect(rig, 45, 13);
                var row = minZ + 6;
                RoadsLook(room, minX + 22, row);
                screen.SetToolForChecks(EditTool.Road);
                screen.RoadBrushForChecks = 1;
                // One run of most - 2 cells far from the dry row fills the ground, so the two
                // clicks that follow reach the ceiling exactly.
                screen.WorkForChecks.Roads = [new CellRun(minZ - 60, minX - 400, (int)most - 2)];
                screen.RoadsChangedForChecks();
                room.Click(founder + minX + 5, founderZ + row);
                if (HomesteadRoads.CellsOf(screen.WorkForChecks.Roads) != most - 1)
                    return Say($"    one cell under the ceiling: {HomesteadRoads.CellsOf(screen.WorkForChecks.Roads)} cells, want {most - 1}; banner '{screen.BannerForChecks}'");
                room.Click(founder + minX + 15, founderZ + row);
                if (HomesteadRoads.CellsOf(screen.WorkForChecks.Roads) != most)
                    return Say($"    the cell that makes the ceiling exactly: {HomesteadRoads.CellsOf(screen.WorkForChecks.Roads)} cells, want {most}; banner '{screen.BannerForChecks}'");
                // The cell at minX + 16 joins the run at minX + 15, so only the ground cap can
                // refuse it, not the runs cap.
                room.Click(founder + minX + 16, founderZ + row);
                var cells = HomesteadRoads.CellsOf(screen.WorkForChecks.Roads);
                if (cells != most || screen.WorkForChecks.Roads.Count != 3 || screen.BannerForChecks != "THIS LAND HOLDS AS MUCH ROAD AS IT MAY")
                    return Say($"    a cell past the ceiling: {cells} cells in {screen.WorkForChecks.Roads.Count} runs, banner '{screen.BannerForChecks}'");
                // Two undo steps remain, one per laid click, so a refused stroke must leave none
                // of its own.
                if (screen.UndoDepthForChecks != 2)
                    return Say($"    a refused stroke left {screen.UndoDepthForChecks} undo steps, want the two that laid cells");
                screen.UndoForChecks();
                if (HomesteadRoads.CellsOf(screen.WorkForChecks.Roads) != most - 1)
                    return Say($"    undo after a refused stroke left {HomesteadRoads.CellsOf(screen.WorkForChecks.Roads)} cells, want {most - 1}");
                room.Click(founder + minX + 15, founderZ + row);
                // Raising the book to four runs raises the ceiling while the screen stays open, so
                // the same cell is now allowed.
                rig.Host.Rules = ClaimBook with { MaxRuns = 4 };
                room.Click(founder + minX + 16, founderZ + row);
                // After the undo and the repaint the ground is back at most, so one more allowed
                // cell gives most + 1.
                return HomesteadRoads.CellsOf(screen.WorkForChecks.Roads) == most + 1
                    ? true
                    : Say($"    with the book's ceiling raised to {HomesteadPlacement.RoadCellsMost(rig.Host.Rules)} the cell was still refused: {HomesteadRoads.CellsOf(screen.WorkForChecks.Roads)} cells");
            }));

    /// <summary>
    /// A road of five runs under a book of three: painting more is refused, taking the end of a run up goes through, splitting a run is refused,
    /// and whole runs can be taken up until the road fits the book.
    /// </summary>
    private static int RoadTakesUpOverTheCap()
        => RoadCheck("THE BRUSH CAN STILL TAKE UP A ROAD THE BOOK NOW HOLDS TOO MUCH OF (HR54, decisions 3.2): when the book's runs are turned down under a homestead's roads, painting more is refused but taking road up is not - an erase that leaves no more runs than there were goes through, one that would split the road into more runs than it has is refused, and the plan can be trimmed back to what the book allows",
            new Func<bool>(() =>
            {
                var rig = RoadsRig();
                rig.Host.Rules = ClaimBook with { MaxRuns = 3 };
                var room = OpenEditRoom(4, 0, rig: rig);
                var screen = room.Screen;
                var founder = rig.Record.FounderX;
                var founderZ = rig.Record.FounderZ;
                var (minX, minZ) = RoadsDryRect(rig, 45, 13);
                var row = minZ + 6;
                RoadsLook(room, minX + 22, row);
                screen.SetToolForChecks(EditTool.Road);
                screen.RoadBrushForChecks = 1;
                // Five runs of six cells start eight apart, for example X from minX + 2 to minX +
                // 7, so there are gaps of two between them and 30 cells in all.
                screen.WorkForChecks.Roads = Enumerable.Range(0, 5).Select(i => new CellRun(row, minX + 2 + i * 8, 6)).ToList();
                screen.RoadsChangedForChecks();
                // The cell at minX + 43 is alone, past the fifth run, so painting it would add a
                // sixth run and is refused.
                room.Click(founder + minX + 43, founderZ + row);
                if (screen.WorkForChecks.Roads.Count != 5 || screen.BannerForChecks != "THIS LAND HOLDS AS MUCH ROAD AS IT MAY")
                    return Say($"    a cell painted into a road of five runs under a book of three: {screen.WorkForChecks.Roads.Count} runs, banner '{screen.BannerForChecks}'");
                screen.RoadEraseForChecks = true;
                // Taking up the first run's end cell leaves 29 cells and still five runs, so the
                // erase goes through over the cap.
                room.Click(founder + minX + 2, founderZ + row);
                if (HomesteadRoads.CellsOf(screen.WorkForChecks.Roads) != 29 || screen.WorkForChecks.Roads.Count != 5)
                    return Say($"    taking up the end of a run left {HomesteadRoads.CellsOf(screen.WorkForChecks.Roads)} cells in {screen.WorkForChecks.Roads.Count} runs, want 29 in 5");
                // minX + 12 lies inside the second run, so taking it up would split it into a
                // sixth run and is refused.
                room.Click(founder + minX + 12, founderZ + row);
                if (HomesteadRoads.CellsOf(screen.WorkForChecks.Roads) != 29 || screen.WorkForChecks.Roads.Count != 5 || screen.BannerForChecks != "THIS LAND HOLDS AS MUCH ROAD AS IT MAY")
                    return Say($"    taking up the middle of a run: {HomesteadRoads.CellsOf(screen.WorkForChecks.Roads)} cells in {screen.WorkForChecks.Roads.Count} runs, banner '{screen.BannerForChecks}', want it refused");
                // The drag covers the rest of the first run, minX + 3 to minX + 7, so that run is
                // gone and the count drops to four.
                RoadsDrag(room, (founder + minX + 3, founderZ + row), (founder + minX + 7, founderZ + row));
                // This drag takes up the whole second run, minX + 10 to minX + 15, leaving three
                // runs of six cells, 18 in all.
                RoadsDrag(room, (founder + minX + 10, founderZ + row), (founder + minX + 15, founderZ + row));
                if (screen.WorkForChecks.Roads.Count != 3 || HomesteadRoads.CellsOf(screen.WorkForChecks.Roads) != 18)
                    return Say($"    two runs taken up left {screen.WorkForChecks.Roads.Count} runs of {HomesteadRoads.CellsOf(screen.WorkForChecks.Roads)} cells, want 3 of 18");
                screen.RoadEraseForChecks = false;
                // At exactly three runs under a book of three, a new separate cell is still
                // refused.
                room.Click(founder + minX + 43, founderZ + row);
                return screen.WorkForChecks.Roads.Count == 3 && screen.BannerForChecks == "THIS LAND HOLDS AS MUCH ROAD AS IT MAY"
                    ? true
                    : Say($"    a fourth run painted into a book of three: {screen.WorkForChecks.Roads.Count} runs, banner '{screen.BannerForChecks}'");
            }));

    // ---- the road panel: the brush's width and the advice --------------------------------------------------------------------

    /// <summary>
    /// The road tool opens with a brush of three; the WIDTH choice steps round 1, 3 and 5 and a press on a library row picks a brush without
    /// laying road; an L shows a chip and a marker for each dead end and its bend, a dot shows the good chip alone, and putting the tool down
    /// takes the chips and markers away and leaves the road drawn.
    /// </summary>
    private static int RoadChoice()
        => RoadCheck("THE ROAD PANEL CHOOSES THE BRUSH AND THE SCREEN SHOWS THE ADVICE (HR35, HR42): the library lists the three brushes and a press on a row picks it - and lays nothing; with the tool armed a road with two dead ends and a square bend shows a chip for each and a marker on the land at each place, a road with nothing to say shows the good chip and no marker, no road shows no chip; put the tool down and the markers and chips go and the road stays",
            new Func<bool>(() =>
            {
                var rig = RoadsRig();
                var room = OpenEditRoom(4, 0, rig: rig);
                var screen = room.Screen;
                var founder = rig.Record.FounderX;
                var founderZ = rig.Record.FounderZ;
                screen.SetToolForChecks(EditTool.Road);
                room.Frame();
                if (screen.RoadBrushForChecks != 3)
                    return Say($"    the road tool opens with a brush of {screen.RoadBrushForChecks} cells (the default is 3), not the lane's three");
                var forward = new List<int>();
                for (var i = 0; i < 4; i++)
                {
                    // Each step moves one place around the 1, 3, 5 cycle and wraps, so from 3 four
                    // steps forward give 5, 1, 3, 5.
                    screen.RoadStepBrushForChecks(1);
                    forward.Add(screen.RoadBrushForChecks);
                }
                var back = new List<int>();
                for (var i = 0; i < 4; i++)
                {
                    screen.RoadStepBrushForChecks(-1);
                    back.Add(screen.RoadBrushForChecks);
                }
                if (!forward.SequenceEqual([5, 1, 3, 5]) || !back.SequenceEqual([3, 1, 5, 3]))
                    return Say($"    the WIDTH choice steps on through {string.Join(", ", forward)} and back through {string.Join(", ", back)}, want 5, 1, 3, 5 and 3, 1, 5, 3");
                // The rows are pressed out of order, so a press that merely advanced the brush
                // would not give these widths.
                foreach (var (libraryRow, want) in new[] { (0, 1), (2, 5), (1, 3) })
                {
                    PressAt(room, RoadPanelRow(libraryRow));
                    if (screen.RoadBrushForChecks != want)
                        return Say($"    pressing the library's row {libraryRow} picked a brush of {screen.RoadBrushForChecks}, want {want}");
                }
                // A library press must neither lay road nor leave a stroke open; the undo depth
                // catches a stroke that laid nothing.
                if (screen.WorkForChecks.Roads.Count != 0 || screen.UndoDepthForChecks != 0 || screen.RoadOpenForChecks)
                    return Say("    pressing the library laid road or opened a stroke");
                // The chips are found by their faded colours, so a change to the fade or the text
                // colours changes what these counts see.
                var warnChip = Widgets.Fade(Widgets.WarnText, 0.14f);
                var goodChip = Widgets.Fade(Widgets.GoodText, 0.14f);
                if (RoadChips(room, warnChip) != 0 || RoadChips(room, goodChip) != 0 || RoadMarkers(room) != 0)
                    return Say($"    with no road the panel shows {RoadChips(room, warnChip)} warning chips, {RoadChips(room, goodChip)} good chips and {RoadMarkers(room)} markers");
                var (minX, minZ) = RoadsDryRect(rig, 61, 61, clear: true);
                RoadsLook(room, minX + 30, minZ + 30);
                // Three points make an L: two dead ends and a bend, which the advice must report
                // before anything is counted on screen.
                RoadsDrag(room, (founder + minX + 5, founderZ + minZ + 5), (founder + minX + 55, founderZ + minZ + 5), (founder + minX + 55, founderZ + minZ + 55));
                var advice = screen.RoadAdviceAndWaitForChecks();
                if (advice.DeadEnds.Count != 2 || advice.Bends.Count != 1) return Say($"    FLOOR: the L has {advice.DeadEnds.Count} dead ends and {advice.Bends.Count} bends");
                room.Frame();
                var markers = RoadMarkers(room);
                if (RoadChips(room, warnChip) != 2 || RoadChips(room, goodChip) != 0)
                    return Say($"    an L with two dead ends and a bend shows {RoadChips(room, warnChip)} warning chips and {RoadChips(room, goodChip)} good ones, want 2 and none");
                // Each of the three places is marked by a ring of eight lines and a square of
                // four, so at least 12 lines in all are expected.
                if (markers < 12)
                    return Say($"    the L's three places are marked with {markers} lines on the land, want at least 12 (a ring of eight and a square of four to a place)");
                Console.WriteLine($"    (the L's two dead ends and its bend: {RoadChips(room, warnChip)} chips on the form and {markers} marker lines on the land)");
                // Putting the tool down must take away the chips and markers and still draw the
                // road.
                screen.SetToolForChecks(EditTool.Prop);
                room.Frame();
                if (room.Ui.QueuedForChecks().Count(q => q.Colour == HomesteadScreen.RoadInkForChecks) == 0)
                    return Say("    with the tool put down the road is not drawn");
                if (RoadChips(room, warnChip) != 0 || RoadMarkers(room) != 0)
                    return Say($"    with the tool put down {RoadChips(room, warnChip)} chips and {RoadMarkers(room)} markers remain");
                screen.SetToolForChecks(EditTool.Road);
                screen.WorkForChecks.Roads.Clear();
                screen.RoadsChangedForChecks();
                room.Click(founder + minX + 30, founderZ + minZ + 30);
                if (HomesteadRoads.CellsOf(screen.WorkForChecks.Roads) == 0) return Say("    FLOOR: the click laid nothing");
                advice = screen.RoadAdviceAndWaitForChecks();
                room.Frame();
                // A single click is a dot, so the advice must be empty before the good chip alone
                // is expected.
                if (advice.Count != 0) return Say($"    FLOOR: a click is a dot but the advice has {advice.Count} things to say");
                return RoadChips(room, goodChip) == 1 && RoadChips(room, warnChip) == 0 && RoadMarkers(room) == 0
                    ? true
                    : Say($"    a road with nothing to say shows {RoadChips(room, goodChip)} good chips, {RoadChips(room, warnChip)} warning ones and {RoadMarkers(room)} markers, want 1, none and none");
            }));

    // ---- entering the edit abandons the last edit's stroke and advice ----------------------------------------------------------

    /// <summary>
    /// An edit left with a stroke down and advice given is reopened on the same screen: the new edit opens with no stroke, no stroke state,
    /// no advice, no road in its plan and none drawn.
    /// </summary>
    private static int RoadsAfresh()
        => RoadCheck("A NEW EDIT STARTS THE ROAD TOOL AFRESH (HR34, HR54): the tool's own state belongs to one edit - a stroke left open when the screen was closed, and the advice of the edit before, are not carried into the next edit opened on the very same screen: it opens with the brush up, no road and nothing to advise",
            new Func<bool>(() =>
            {
                var rig = RoadsRig();
                var room = OpenEditRoom(4, 0, rig: rig);
                var screen = room.Screen;
                var founder = rig.Record.FounderX;
                var founderZ = rig.Record.FounderZ;
                var (minX, minZ) = RoadsDryRect(rig, 61, 61, clear: true);
                screen.SetToolForChecks(EditTool.Road);
                screen.RoadBrushForChecks = 3;
                RoadsLook(room, minX + 30, minZ + 30);
                RoadsDrag(room, (founder + minX + 5, founderZ + minZ + 5), (founder + minX + 55, founderZ + minZ + 5), (founder + minX + 55, founderZ + minZ + 55));
                var askedFirst = screen.RoadAdviceAndWaitForChecks();
                if (askedFirst.DeadEnds.Count != 2 || askedFirst.Bends.Count != 1) return Say($"    FLOOR: the L has {askedFirst.DeadEnds.Count} dead ends and {askedFirst.Bends.Count} bends");
                screen.OnPointerMove(room.At(founder + minX + 10, founderZ + minZ + 40));
                // The press is left open with no release, so a stroke is still down when the edit
                // is left.
                screen.OnPointerDown(room.At(founder + minX + 10, founderZ + minZ + 40));
                if (!screen.RoadOpenForChecks) return Say("    FLOOR: the press did not open a stroke");
                // The edit is left without DONE, then it is reopened on the same screen.
                screen.DiscardForChecks();
                screen.OpenEdit(new EditSession
                {
                    Host = rig.Host,
                    Id = rig.Id,
                    Arrange = (revision, plan) =>
                    {
                        // Counting here keeps room.Arranges true across both edits opened on this
                        // screen.
                        room.Arranges++;
                        return HomesteadOffice.Arrange(rig.Host, rig.Id, revision, plan);
                    },
                    BuildStrokes = _ => [],
                    Settled = () => true,
                    SamplePatch = (x, z) => TerrainPatch.Sample(Hills, x, z, rig.Host.Rules),
                });
                // The survey is waited for, so the new edit is fully open before its state is
                // read.
                screen.EditSurveyAndWaitForChecks();
                room.Frame();
                screen.SetToolForChecks(EditTool.Road);
                room.Frame();
                // The advice is read before anything asks for it, so any content can only be
                // carried over from the last edit.
                var carried = screen.RoadAdviceForChecks;
                if (screen.RoadOpenForChecks) return Say("    the new edit opened with the last edit's stroke still down");
                var (taken, pending, snap) = screen.RoadStrokeStateForChecks;
                if (taken || pending is not null || snap) return Say($"    the new edit opened with the last edit's stroke in the tool's own state (taken {taken}, last cell {pending}, snapshot taken {snap})");
                if (carried.Count != 0)
                    return Say($"    the new edit opened with the last edit's advice: {carried.DeadEnds.Count} dead ends and {carried.Bends.Count} bends, before it has asked");
                if (screen.WorkForChecks.Roads.Count != 0) return Say("    the new edit opened with roads in its plan");
                screen.SetToolForChecks(EditTool.Prop);
                room.Frame();
                // The road tool is down, so any road-coloured polygon here can only be road
                // carried over from the last edit.
                var queued = room.Ui.QueuedForChecks().Count(q => q.Colour == HomesteadScreen.RoadInkForChecks);
                return queued == 0 ? true : Say($"    the new edit drew {queued} polygons of the last edit's road");
            }));

    // ---- the road panel and the advice, as the frame drew them -------------------------------------------------------------------

    /// <summary>The middle of a row of the road panel's library: the rows sit 28 pixels apart from ListY.</summary>
    private static Vector2 RoadPanelRow(int row) => new(GmTools.LibX + 60f, GmTools.ListY + 14f + 28f * row);

    /// <summary>The chips of the last frame filled with <paramref name="fill"/> (a chip is filled with its ink faded to 0.14).</summary>
    private static int RoadChips(EditRoom room, Vector4 fill) =>
        room.Ui.QueuedForChecks().Count(q => q.Colour == fill);

    /// <summary>The advice's marker lines of the last frame: quads in the warning ink that start inside the land's window.</summary>
    private static int RoadMarkers(EditRoom room)
    {
        var (x, y, w, h) = room.Screen.EditViewForChecks.Viewport;
        return room.Ui.QueuedForChecks().Count(q => q.Colour == Widgets.WarnText
            && q.X >= x && q.X <= x + w && q.Y >= y && q.Y <= y + h);
    }

    // ---- the roads' rig ------------------------------------------------------------------------------------------------------------

    /// <summary>The dry square the roads' rig stands on, found once; -1 until then.</summary>
    private static int _roadsRigSquare = -1;

    /// <summary>
    /// A rig on the first of the fixture world's dry squares whose homestead holds every dry stretch the road checks paint on - a square of 61
    /// clear of the desk and the edges, a street of 73 by 13, a block of 63 by 33, and a strip of 50 by 15 against the west edge from row 30 -
    /// with nothing in the bag; which square it took is told once.
    /// </summary>
    private static EditRig RoadsRig()
    {
        var squares = DrySquares(EngineWorld());
        for (var at = Math.Max(0, _roadsRigSquare); at < squares.Length; at++)
        {
            var rig = NewEditRig(0, 0, at);
            // A square is taken only when every stretch is there, so no check fails later on a
            // fixture that has no room for its stroke.
            try
            {
                RoadsDryRect(rig, 61, 61, clear: true);
                RoadsDryRect(rig, 73, 13);
                RoadsDryRect(rig, 63, 33);
                RoadsDryRect(rig, 50, 15, 0, 30, 0);
            }
            catch (InvalidOperationException)
            {
                continue;
            }
            _roadsRigSquare = at;
            if (!_roadsRigTold)
            {
                _roadsRigTold = true;
                Console.WriteLine($"    (the roads' rig stands on the dry square at ({squares[at].MinX}, {squares[at].MinZ}), number {at} of {squares.Length})");
            }
            return rig;
        }
        throw new InvalidOperationException("FLOOR: none of the fixture world's dry squares holds the dry stretches the road checks paint on");
    }
}
