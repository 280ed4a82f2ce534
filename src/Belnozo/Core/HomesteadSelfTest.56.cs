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
