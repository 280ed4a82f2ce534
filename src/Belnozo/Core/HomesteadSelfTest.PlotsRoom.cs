using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

/// <summary>THE CLAIM DRAGGED ON THE LAND IN THE ROOMS THEMSELVES (HR35): the plot tool's checks - scripted presses and moves into HomesteadScreen, the way a player moves the mouse, and drawn into UiShot.</summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>One room of the plot checks, run with the parity assets in place.</summary>
    private static int PlotsRoomCheck(string name, Func<bool> test) =>
        PlotsCheck(name, () => WithParityAssets(test));

    /// <summary>A rig on one of the fixture world's dry squares that lies off both axes.</summary>
    /// <returns>rig on a cell one step off a founder on each axis - the plot's founder arithmetic is the only arithmetic on it that is true at origin zero.</returns>
    private static EditRig PlotsRig(int chairs = 0)
    {
        // Only a square with neither corner coordinate at zero is taken; a rig at origin zero
        // would let founder-relative and world columns agree by chance.
        int at = Array.FindIndex(DrySquares(EngineWorld()),
            s => s is { MinX: not 0, MinZ: not 0 });
        if (at < 0)
            throw new InvalidOperationException("FLOOR: none of the fixture world's dry squares is off both axes");
        var built = NewEditRig(chairs, 0, at);
        // The founder is checked as well as the square, since a founder on an axis would hide the
        // same arithmetic the square check guards.
        if (built.Record.FounderX == 0 || built.Record.FounderZ == 0)
            throw new InvalidOperationException("FLOOR: the plots' rig stands on a founder on an axis - the founder's arithmetic would go unseen");
        return built;
    }

    /// <summary>A drag from one world column to another through the screen's own entry points - the press, a frame, the move, a frame, the release, a frame.</summary>
    private static void PlotsDrag(EditRoom room, (int x, int z) from, (int x, int z) to)
    {
        var at = room.At(from.x, from.z, 0f);
        var high = room.At(to.x, to.z, 0f);
        // The pointer is moved onto the start column before the press so the press lands on a
        // hovered cell, as a player's mouse would arrive there first.
        room.Screen.OnPointerMove(at);
        room.Screen.OnPointerDown(at);
        // A frame between each step lets the screen act on the press and the move before the next
        // event, so the box is laid the way a real gesture lays it.
        room.Frame();
        room.Screen.OnPointerMove(high);
        room.Frame();
        room.Screen.OnPointerUp(high);
        room.Frame();
    }

    /// <summary>The columns a plan claims - every column a run names, once.</summary>
    private static System.Collections.Generic.HashSet<(int x, int z)> PlotsColumns(HomesteadRecord record, HomesteadPlan plan)
    {
        var columns = new System.Collections.Generic.HashSet<(int, int)>();
        foreach (var run in plan.Plots)
            for (int d = 0; d < run.Len; d++)
                columns.Add((record.FounderX + run.X0 + d, record.FounderZ + run.Z));
        return columns;
    }

    /// <summary>Two places on the rig's cells: the first cell, and the cell farthest from it.</summary>
    private static ((int x, int z) first, (int x, int z) far) PlotsTwoPlaces(EditRoom room, EditRig rig)
    {
        var first = room.World(rig.Cells[0]);
        // The far cell is the one with the largest Manhattan distance from the first, so a drag
        // between the two spans as much of the rig as one box can.
        var far = rig.Cells.Select(room.World).OrderByDescending(c =>
            Math.Abs(c.x - first.x) + Math.Abs(c.z - first.z)).First();
        return (first, far);
    }

    /// <summary>HR35's rooms: every plot-tool check, each run as a room.</summary>
    private static int PlotsScreen() =>
        PlotsRoomCheck(
                "A BOX DRAGGED ON THE LAND TILLS IT, FREE, IN ONE GESTURE (HR35, HR53): the pointer pressed on one " +
                "cell and let go on another tills the box - five rows of five from a drag over a five by five of " +
                "standable ground, the runs in their one form - spends and files nothing until DONE, is one step of " +
                "the undo, and a second box over the first adds only what is new (the runs merge: the plan holds " +
                "exactly the columns the one-column rule lets, whatever order the boxes came in); Ctrl-Z takes " +
                "them back",
                PlotsDragging)
            + PlotsRoomCheck(
                "A WHOLE SQUARE IS TILLED BY ONE DRAG (the row's gate, HR53): on a square of the fixture world " +
                "whose every column is standable, a drag from its north-west corner to its south-east tills 39,951 " +
                "columns as 200 rows - the Property Desk's seven by seven reserve is left bare and the seven rows " +
                "across it are two runs each, 207 in all - one step of the undo, nothing spent - DONE files them, " +
                "the planner lays them as one field and a right-click lifts them whole",
                PlotsSquare)
            + PlotsRoomCheck(
                "A BOX LEAVES WHAT CANNOT BE TILLED BARE AND SAYS WHAT STOPPED IT (HR37, HR53): a box dragged " +
                "across a road leaves the strip within eight blocks of the paved edge bare (and says BY A ROAD), " +
                "tills the ground either side of it, and the field it makes is a field the office accepts - DONE " +
                "files it with the revision counted and spends nothing; a box that has nothing tillable in it " +
                "changes nothing and puts the reason on the banner",
                PlotsRoads)
            + PlotsRoomCheck(
                "A RIGHT-CLICK LIFTS THE WHOLE FIELD, THE LIFT BRUSH A BOX OF IT (HR35, HR53): of two fields apart, " +
                "a right-click on one lifts that one whole and leaves the other, each a step of the undo; with the " +
                "LIFT brush a box dragged over part of a field takes just those columns off; a box with no field in " +
                "it changes nothing; Ctrl-Z puts each back",
                PlotsLifting)
            + PlotsRoomCheck(
                "THE BOOK'S ROW CAP STOPS A FIELD THE OFFICE WOULD REFUSE (HR37, HR53): with a cap of six runs a " +
                "five by five tills (five rows) and a second box far off would make ten - refused THIS LAND HOLDS " +
                "AS MUCH AS IT MAY with the plan as it was; and a box of more columns than the line allows is " +
                "refused as too big to drag at once",
                PlotsCaps)
            + PlotsRoomCheck(
                "A LAND NOT YET SURVEYED TILLS NOTHING, AND THE PRESS IS THE VIEW'S (HR37 fails closed): while the " +
                "roads near the land are still being measured a drag over the land tills nothing and turns the " +
                "view instead of laying a box; the moment the survey is in, the same drag tills",
                PlotsTiming)
            + PlotsRoomCheck(
                "A LAND WHOSE ROADS COULD NOT BE SURVEYED TILLS NOTHING NEW (HR37 fails closed, E1's MINOR-2): a " +
                "drag tills nothing and puts THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED on the banner, the " +
                "hint line says it over any cell, lifting a field still works (it places nothing), and DONE on the " +
                "changed plan is refused",
                PlotsLostSurvey)
            + PlotsRoomCheck(
                "THE FARM PLOT TOOL IS ON THE RAIL (HR35): the rail of the edit lists PIECES first and FARM PLOTS " +
                "after them in the order of the tools - with the tools of the packages that have landed - and the " +
                "tool is the one the rail arms",
                PlotToolSitsOnRail)
            + PlotsRoomCheck(
                "THE HINT SAYS WHY A CELL CANNOT BE TILLED, THE LIBRARY LISTS THE FIELDS, THE BRUSH IS ON THE STRIP " +
                "(HR35): over a cell off the owner's land the hint line is red with IT MUST STAND ON YOUR LAND, " +
                "over the Property Desk's cell with THE PROPERTY DESK STANDS THERE and four cells off it, beyond " +
                "the reserve, it is clear; fields apart are listed, a press on a row puts the view on that field " +
                "(the founder is not the origin: the view goes where the field IS), and a press on the strip over " +
                "the list switches TILL and LIFT",
                PlotHintsAndFieldList)
            + PlotsRoomCheck(
                "THE FIELDS ARE DRAWN WITHIN THE BUDGET AND THE CANVAS (HR15, HR79): a field the size of a square " +
                "is one rectangle of about six hundred quads at the finest cell, a comb of four thousand separate " +
                "runs stays well under the renderer's cap with the land's patch still under its quarter, and no " +
                "slanted face or line lies outside the land's window pulled all the way out or zoomed all the way " +
                "in; a box in hand is in hand until it is let go",
                PlotDrawingStaysInBudget)
            + PlotsRoomCheck(
                "A FIELD IS WHAT IS JOINED EDGE TO EDGE (HR35): of the runs in the plan, a block, an L, a ring " +
                "round a hole, a stair of two-wide steps and two rows that overlap at one column are one field " +
                "each; two runs that only meet at a corner, or lie a row apart, are two; and the sweep of one row " +
                "against the row above it joins every run it overlaps and none it misses",
                PlotFieldsCountedAsShapes);

    /// <summary>A picture of the plot tool: a rigged land's page is opened, fields are dragged and part of one lifted, a box is held under the cursor, and UiShot draws it to path.</summary>
    private static void PlotsShot(string path)
    {
        var database = new AssetDatabase(Paths.AssetDesigns);
        database.Load();
        var previous = BuildingDesign.ResolveAsset;
        BuildingDesign.ResolveAsset = database.Find;
        try
        {
            // The asset resolver is swapped in before the rig is built so designs the rig needs
            // resolve from this database.
            var rig = NewEditRig();
            var owner = new UiRenderer();
            var ownerWidgets = new Widgets(owner);
            var editRoom = new EditRoom { Screen = new HomesteadScreen(ownerWidgets), Ui = owner, Widgets = ownerWidgets, Rig = rig };

            var screen = editRoom.Screen;
            screen.OpenEdit(new EditSession { Host = rig.Host, Id = rig.Id,
                                              Arrange = (revision, picture) =>
                                                  HomesteadOffice.Arrange(rig.Host, rig.Id, revision, picture) },
                            null);
            // The survey must finish before any drag, since a land not yet surveyed tills nothing;
            // the wait is given in milliseconds, up to two minutes.
            screen.EditSurveyAndWaitForChecks(120000);
            // Without the survey no picture is written and the method returns, rather than drawing
            // a page whose drags did nothing.
            if (!screen.EditSurveyedForChecks)
            {
                Console.WriteLine("    (BW_PLOTS_SHOT: the land was not surveyed in time - no picture)");
                return;
            }

            screen.SetToolForChecks(EditTool.Plot);
            editRoom.Frame();
            var record = rig.Record;
            // Every drag below is placed relative to the Property Desk's world column, the founder
            // plus the desk's offset, so the fields land around the desk wherever the rig stands.
            int cxw = record.FounderX + record.Desk.X;
            int czw = record.FounderZ + record.Desk.Z;
            // The three boxes lie north-west, north-east and south-west of the desk and start at
            // least four cells off it, clear of the desk's reserve, so three separate fields are
            // drawn.
            PlotsDrag(editRoom, (cxw - 34, czw - 24), (cxw - 8, czw - 8));
            PlotsDrag(editRoom, (cxw + 8, czw - 30), (cxw + 38, czw - 10));
            PlotsDrag(editRoom, (cxw - 30, czw + 8), (cxw - 4, czw + 30));
            screen.PlotLiftingForChecks = true;
            // With the lift brush armed, this box repeats the first field's corner, six by six
            // columns from it, and takes just that corner off, leaving a notched field.
            PlotsDrag(editRoom, (cxw - 34, czw - 24), (cxw - 28, czw - 18));
            // The brush is set back to till so the held box below shows as a till box.
            screen.PlotLiftingForChecks = false;
            // THE BOX: pressed and moved but not yet let go, so the picture shows it in hand.
            var boxFrom = editRoom.At(cxw + 10, czw + 8, 0f);
            var boxTo = editRoom.At(cxw + 34, czw + 26, 0f);
            screen.OnPointerMove(boxFrom);
            screen.OnPointerDown(boxFrom);
            editRoom.Frame(boxFrom);
            screen.OnPointerMove(boxTo);
            editRoom.Frame(boxTo);
            editRoom.Ui.Begin(1920, 1080);
            editRoom.Widgets.BeginFrame(boxTo);
            screen.Update(0.016f);
            screen.Draw(1920, 1080);
            UiShot.Write(editRoom.Ui, 1920, 1080, path);
            Console.WriteLine($"    (BW_PLOTS_SHOT: wrote {path}: {screen.PlotFieldCountForChecks} fields, {screen.WorkForChecks.Plots.Count} runs, said '{screen.PlotLastForChecks}'; {editRoom.Ui.QuadsQueued} quads queued)");
            // The release and a last frame come after the write so the box stays in hand for the
            // picture and the screen is not left mid-gesture.
            screen.OnPointerUp(boxTo);
            editRoom.Frame();
        }
        finally
        {
            // The resolver is put back even if the picture fails, so later checks never run
            // against this shot's asset database.
            BuildingDesign.ResolveAsset = previous;
        }
    }

    /// <summary>A whole all-standable square tilled by one drag, corner to corner: every column but the
    /// desk's seven by seven reserve, one step of the undo, nothing spent; DONE files it; a right-click lifts it whole.</summary>
    private static bool PlotsSquare()
    {
        int at = PlotsAllDrySquare(EngineWorld());
        if (at < 0) return Say("    FLOOR: none of the fixture world's dry squares is standable throughout - this check proves nothing");
        var rig = NewEditRig(0, 0, at);
        var room = OpenEditRoom(4, 0, null, rig);
        var screen = room.Screen;
        screen.SetToolForChecks(EditTool.Plot);
        var square = DrySquares(EngineWorld())[at];
        int span = ClaimBook.Span;
        string before = rig.Record.ToJson();
        PlotsDrag(room, (square.MinX, square.MinZ), (square.MinX + span - 1, square.MinZ + span - 1));
        var work = screen.WorkForChecks;
        long tilled = PlotsColumns(rig.Record, work).Count;
        // The desk's reserve is seven by seven, left bare, and the seven rows across it are split in two.
        if (tilled != (long)span * span - 49 || work.Plots.Count != span + 7 || work.Plots.Select(r => r.Z).Distinct().Count() != span)
            return Say($"    a drag over the whole square tilled {tilled:N0} columns in {work.Plots.Count} runs");
        if (screen.UndoDepthForChecks != 1 || rig.Record.ToJson() != before || room.Arranges != 0)
            return Say($"    the square's drag was {screen.UndoDepthForChecks} steps of the undo, or changed the land before DONE");
        if (screen.PlotFieldCountForChecks != 1) return Say($"    the square's ground is {screen.PlotFieldCountForChecks} fields, not one");
        var runs = work.Plots.ToList();
        screen.DoneForChecks();
        room.Frame();
        if (!rig.Record.Plan.Plots.SequenceEqual(runs)) return Say($"    DONE filed {rig.Record.Plan.Plots.Count} runs of the {runs.Count} tilled");
        var lifting = OpenEditRoom(4, 0, null, rig);
        lifting.Screen.SetToolForChecks(EditTool.Plot);
        var (fx, fz) = lifting.World((runs[0].X0, runs[0].Z));
        lifting.Screen.OnPointerRightDown(lifting.At(fx, fz));
        lifting.Frame();
        return lifting.Screen.WorkForChecks.Plots.Count == 0 && lifting.Screen.UndoDepthForChecks == 1
            || Say($"    a right-click on the square's field left {lifting.Screen.WorkForChecks.Plots.Count} runs");
    }

    /// <summary>A box across a road leaves the band by the road bare and says so, tills either side, and
    /// DONE files what it tilled; a box of nothing tillable changes nothing and says why.</summary>
    private static bool PlotsRoads()
    {
        var rig = PlotsRig(3);
        var (cx, cz) = (rig.Record.FounderX + rig.Cells[0].X, rig.Record.FounderZ + rig.Cells[0].Z);
        // A road of one row, forty long, across the middle of the box.
        IReadOnlyList<IWildKeepOut> Road(HomesteadRecord _) => [new WildKeepOut(KeepOutShape.Rect(new RectI(cx - 20, cz, cx + 19, cz)), IWildKeepOut.UseBook, OffenderKind.Road, "A ROAD")];
        var room = OpenEditRoom(4, 0, Road, rig);
        var screen = room.Screen;
        screen.SetToolForChecks(EditTool.Plot);
        PlotsDrag(room, (cx - 3, cz - 12), (cx + 3, cz + 12));
        var columns = PlotsColumns(rig.Record, screen.WorkForChecks);
        if (columns.Count == 0 || columns.Any(c => Math.Abs(c.z - cz) <= 8))
            return Say($"    a box across a road tilled {columns.Count} columns, some within eight of the road");
        if (!columns.Any(c => c.z < cz) || !columns.Any(c => c.z > cz))
            return Say("    a box across a road did not till the ground on both sides of it");
        if (!screen.PlotLastForChecks.Contains("BY A ROAD", StringComparison.Ordinal))
            return Say($"    the box across the road said '{screen.PlotLastForChecks}', not BY A ROAD");
        int revision = rig.Record.Revision;
        var runs = screen.WorkForChecks.Plots.ToList();
        // A box on the road's band alone has nothing to till.
        PlotsDrag(room, (cx - 2, cz - 1), (cx + 2, cz + 1));
        if (!screen.WorkForChecks.Plots.SequenceEqual(runs) || !screen.BannerForChecks.Contains("BY A ROAD", StringComparison.Ordinal))
            return Say($"    a box on the road changed the field or said '{screen.BannerForChecks}'");
        screen.DoneForChecks();
        room.Frame();
        return rig.Record.Plan.Plots.SequenceEqual(runs) && rig.Record.Revision == revision + 1 && rig.Count("pp_chair") == 3
            || Say($"    DONE filed {rig.Record.Plan.Plots.Count} runs at revision {rig.Record.Revision} (was {revision}), or spent a piece");
    }

    /// <summary>A right-click lifts one field whole, the LIFT brush a box of one, a box of no field changes nothing; Ctrl-Z puts each back.</summary>
    private static bool PlotsLifting()
    {
        var rig = PlotsRig();
        var room = OpenEditRoom(4, 0, null, rig);
        var screen = room.Screen;
        screen.SetToolForChecks(EditTool.Plot);
        var (cx, cz) = room.World(rig.Cells[0]);
        PlotsDrag(room, (cx - 2, cz - 2), (cx + 2, cz + 2));
        PlotsDrag(room, (cx + 8, cz - 2), (cx + 12, cz + 2));
        var work = screen.WorkForChecks;
        var both = PlotsColumns(rig.Record, work);
        if (screen.PlotFieldCountForChecks != 2) return Say($"    two boxes apart are {screen.PlotFieldCountForChecks} fields");
        int depth = screen.UndoDepthForChecks;
        screen.OnPointerRightDown(room.At(cx, cz));
        room.Frame();
        var left = PlotsColumns(rig.Record, work);
        if (left.Any(c => c.x <= cx + 2) || left.Count != both.Count(c => c.x >= cx + 8) || screen.UndoDepthForChecks != depth + 1)
            return Say($"    a right-click on one field left {left.Count} columns, {screen.UndoDepthForChecks - depth} steps of the undo");
        screen.PlotLiftingForChecks = true;
        PlotsDrag(room, (cx + 8, cz - 2), (cx + 9, cz + 2));
        var cut = PlotsColumns(rig.Record, work);
        if (cut.Any(c => c.x <= cx + 9) || cut.Count != left.Count(c => c.x >= cx + 10))
            return Say($"    the LIFT brush's box left {cut.Count} columns");
        int steps = screen.UndoDepthForChecks;
        PlotsDrag(room, (cx - 30, cz - 30), (cx - 25, cz - 25));
        if (PlotsColumns(rig.Record, work).Count != cut.Count || screen.UndoDepthForChecks != steps)
            return Say("    a LIFT box over no field changed the plan");
        screen.KeyForChecksEdit(Silk.NET.Input.Key.Z, true, false);
        if (!PlotsColumns(rig.Record, work).SetEquals(left)) return Say("    Ctrl-Z did not put back the columns the LIFT box took");
        screen.KeyForChecksEdit(Silk.NET.Input.Key.Z, true, false);
        return PlotsColumns(rig.Record, work).SetEquals(both) || Say("    Ctrl-Z did not put back the field the right-click lifted");
    }

    /// <summary>The book's row cap refuses a box that would take the plan past it, and a box larger than
    /// the line allows is refused as too big.</summary>
    private static bool PlotsCaps()
    {
        var rig = PlotsRig();
        rig.Host.Rules = ClaimBook with { MaxRuns = 6 };
        var room = OpenEditRoom(4, 0, null, rig);
        var screen = room.Screen;
        screen.SetToolForChecks(EditTool.Plot);
        var (cx, cz) = room.World(rig.Cells[0]);
        PlotsDrag(room, (cx - 2, cz - 2), (cx + 2, cz + 2));
        var work = screen.WorkForChecks;
        if (work.Plots.Count != 5) return Say($"    under a cap of six runs a five by five tilled {work.Plots.Count} runs");
        var runs = work.Plots.ToList();
        PlotsDrag(room, (cx + 8, cz - 2), (cx + 12, cz + 2));
        if (!work.Plots.SequenceEqual(runs) || screen.BannerForChecks != "THIS LAND HOLDS AS MUCH AS IT MAY")
            return Say($"    a box past the cap left {work.Plots.Count} runs and said '{screen.BannerForChecks}'");
        long line = HomesteadPlacement.PlotCellLimit(rig.Host.Rules);
        int side = (int)Math.Ceiling(Math.Sqrt(line)) + 1;
        PlotsDrag(room, (cx - side / 2, cz - side / 2), (cx + side / 2, cz + side / 2));
        return work.Plots.SequenceEqual(runs) && screen.BannerForChecks == HomesteadScreen.PlotTooBigWords
            || Say($"    a box of more than {line:N0} columns said '{screen.BannerForChecks}'");
    }

    /// <summary>An edit screen over the rig whose road survey waits on a gate, opened without waiting for it.</summary>
    private static EditRoom PlotsRoomUnsurveyed(EditRig rig, Func<HomesteadRecord, IReadOnlyList<IWildKeepOut>> strokes)
    {
        var ui = new UiRenderer();
        var widgets = new Widgets(ui);
        var room = new EditRoom { Screen = new HomesteadScreen(widgets), Ui = ui, Widgets = widgets, Rig = rig };
        room.Screen.OpenEdit(new EditSession
        {
            Host = rig.Host, Id = rig.Id,
            Arrange = (revision, plan) => { room.Arranges++; return HomesteadOffice.Arrange(rig.Host, rig.Id, revision, plan); },
            BuildStrokes = strokes,
            Settled = () => true,
            SamplePatch = (tx, tz) => TerrainPatch.Sample(rig.World, tx, tz, rig.Host.Rules),
        }, null);
        room.Frame();
        return room;
    }

    /// <summary>While the roads are being measured a drag tills nothing; once the survey is in, the same drag tills.</summary>
    private static bool PlotsTiming()
    {
        var rig = PlotsRig();
        using var gate = new System.Threading.ManualResetEventSlim(false);
        var room = PlotsRoomUnsurveyed(rig, _ => { gate.Wait(20000); return []; });
        var screen = room.Screen;
        try
        {
            screen.SetToolForChecks(EditTool.Plot);
            var (cx, cz) = room.World(rig.Cells[0]);
            if (screen.EditSurveyedForChecks) return Say("    FLOOR: the survey was in before the gate opened - this check proves nothing");
            PlotsDrag(room, (cx - 2, cz - 2), (cx + 2, cz + 2));
            if (screen.WorkForChecks.Plots.Count != 0 || screen.PlotDraggingForChecks)
                return Say($"    before the survey a drag tilled {screen.WorkForChecks.Plots.Count} runs");
            gate.Set();
            screen.EditSurveyAndWaitForChecks(20000);
            room.Frame();
            PlotsDrag(room, (cx - 2, cz - 2), (cx + 2, cz + 2));
            return screen.WorkForChecks.Plots.Count == 5 || Say($"    once surveyed the same drag tilled {screen.WorkForChecks.Plots.Count} runs");
        }
        finally { gate.Set(); }
    }

    /// <summary>A land whose roads could not be surveyed tills nothing new and says so, lifting still works, and DONE is refused.</summary>
    private static bool PlotsLostSurvey()
    {
        var rig = PlotsRig();
        // The field is tilled and filed first, through a room whose survey is in.
        var tilling = OpenEditRoom(4, 0, null, rig);
        tilling.Screen.SetToolForChecks(EditTool.Plot);
        var (tx, tz) = tilling.World(rig.Cells[0]);
        PlotsDrag(tilling, (tx - 2, tz - 2), (tx + 2, tz + 2));
        tilling.Screen.DoneForChecks();
        tilling.Frame();
        var room = PlotsRoomUnsurveyed(rig, _ => throw new InvalidOperationException("the survey is lost"));
        var screen = room.Screen;
        screen.EditSurveyAndWaitForChecks(20000);
        room.Frame();
        if (!screen.SurveyFailedForChecks) return Say("    FLOOR: the survey did not fail - this check proves nothing");
        screen.SetToolForChecks(EditTool.Plot);
        var (cx, cz) = room.World(rig.Cells[0]);
        int had = screen.WorkForChecks.Plots.Count;
        PlotsDrag(room, (cx + 10, cz + 10), (cx + 14, cz + 14));
        const string lost = "THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED";
        if (screen.WorkForChecks.Plots.Count != had || !screen.BannerForChecks.StartsWith(lost, StringComparison.Ordinal))
            return Say($"    with the survey lost a drag left {screen.WorkForChecks.Plots.Count} runs (had {had}) and said '{screen.BannerForChecks}'");
        room.Hover(rig.Cells[0]);
        if (!screen.HintForChecks.StartsWith(lost, StringComparison.Ordinal)) return Say($"    with the survey lost the hint says '{screen.HintForChecks}'");
        screen.OnPointerRightDown(room.At(cx, cz));
        room.Frame();
        if (had == 0 || screen.WorkForChecks.Plots.Count != 0) return Say($"    with the survey lost a right-click left {screen.WorkForChecks.Plots.Count} of the field's runs");
        int revision = rig.Record.Revision;
        screen.DoneForChecks();
        room.Frame();
        return rig.Record.Revision == revision && rig.Record.Plan.Plots.Count == had
            || Say("    with the survey lost DONE filed the changed plan");
    }

    // ------------------------------------------- FIXTURE PLUMBING --------------------------------------------

    /// <summary>A record at the given founder corner whose plan holds the given plot runs.</summary>
    private static HomesteadRecord PlotsRecAt(int founderX, int founderZ, IEnumerable<CellRun> runs,
        params Lattice[] squares)
    {
        var record = PlotsRec(squares);
        record.FounderX = founderX;
        record.FounderZ = founderZ;
        // The runs are copied into a new list so the plan does not read from a lazy sequence such
        // as PlotsBox each time it is walked.
        record.Plan.Plots = runs.ToList();
        return record;
    }

    /// <summary>A width-column by depth-row box at a cell corner - the keystone of the plot tests, cheap to assert runs against.</summary>
    private static IEnumerable<CellRun> PlotsBox(int x0, int z0, int width, int depth)
    {
        // One run per row, each starting at x0 and width long, so a 5 by 5 box at (2, 3) yields
        // rows 3 to 7, each run from x 2 to 6.
        for (int z = z0; z < z0 + depth; z++)
            yield return new CellRun(z, x0, width);
    }

    /// <summary>One column's shape, as the terrain generator shapes it from the features over that column.</summary>
    private static ColumnShape PlotsShape(TerrainGenerator g, int x, int z)
    {
        var buffer = new List<WorldFeature>();
        // The rectangle covers the single column, so only features over that column shape it.
        g.Features.Collect(new RectI(x, z, x, z), buffer);
        g.ShapeColumn(x, z, buffer, WorldRings.Snapshot, new IsleContext(false, Biomes.Get(Biome.FloatingIslands)), out var shape, out _, out _);
        return shape;
    }
}
