/*
 * Self-checks for the homestead editor's field tool. Most checks open an edit room on a rig from
 * PlotsRig, arm EditTool.Plot, then drive pointer events and Frame calls before reading the
 * screen's ForChecks accessors, because those readings are taken only after a frame has run. A
 * failed condition reports a message through Say and returns its result. PlotFieldTillsGround
 * instead builds a real voxel world, commits homestead works twice (laying a field, then lifting
 * it) and pumps the engine each time before it compares surface blocks cell by cell.
 */
#pragma warning disable CA1416

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Checks that the Plot tool is on the rail but not first, that the rail keeps the enum order
    /// of the tools, and that the tool can be armed.
    /// </summary>
    private static bool PlotToolSitsOnRail()
    {
        EditRoom room = OpenEditRoom(4, 0, null, PlotsRig(0), 0, null);
        List<EditTool> rail = room.Screen.RailForChecks.ToList();
        // The first entry must be default(EditTool), the tool whose value is zero, so Plot can
        // only sit at index 1 or later.
        if (!rail.Contains(EditTool.Plot) || rail[0] != default(EditTool) || rail.IndexOf(EditTool.Plot) < 1)
            return Say("    the rail lists " + string.Join(", ", rail));
        // A stable OrderBy on the enum's integer value leaves a correctly ordered rail unchanged,
        // so any difference means the rail is out of order.
        if (!rail.SequenceEqual(rail.OrderBy(t => (int)t)))
            return Say("    the rail is out of the order of the tools: " + string.Join(", ", rail));
        room.Screen.SetToolForChecks(EditTool.Plot);
        return room.Screen.ToolForChecks == EditTool.Plot || Say("    the field tool cannot be armed");
    }

    /// <summary>
    /// Covers the placement hints under the pointer, the field list's rows that recentre the view,
    /// and the strip that toggles the brush between TILL and LIFT.
    /// </summary>
    private static bool PlotHintsAndFieldList()
    {
        EditRig rig = PlotsRig(0);
        EditRoom room = OpenEditRoom(4, 0, null, rig, 0, null);
        HomesteadScreen screen = room.Screen;
        screen.SetToolForChecks(EditTool.Plot);
        // The view is zoomed out and framed once, so the hovers below land on laid-out cells.
        screen.EditViewForChecks.Zoomed(0.45f);
        room.Frame(null, 0.016f);
        HomesteadRecord record = rig.Record;

        // Hover takes cells relative to the founder, and x = -3 lies off the land. With the
        // founder at (100, 50) and the desk at Z 4, the world cell read back must be (97, 54).
        room.Hover((-3, record.Desk.Z));
        if (screen.HoverForChecks != (record.FounderX - 3, record.FounderZ + record.Desk.Z))
            return Say($"    FLOOR: the pointer over a cell off the land reads {screen.HoverForChecks}");
        if (screen.HintForChecks != "IT MUST STAND ON YOUR LAND")
            return Say("    the hint over a cell off the land reads '" + screen.HintForChecks + "'");

        room.Hover((record.Desk.X, record.Desk.Z));
        // The raw reason and the shown hint must both name the desk.
        if (screen.HintReasonForChecks != "THE PROPERTY DESK STANDS THERE" || screen.HintForChecks != "THE PROPERTY DESK STANDS THERE")
            return Say("    the hint over the Property Desk's cell reads '" + screen.HintForChecks + "' - the desk's reserve stops a field");

        // Scans up to twelve cells east of the desk for the first one PlotCellWhy allows; First
        // throws if none is clear. With a reserve of 3 the first clear offset must be exactly 4,
        // so the reserve neither stops short nor reaches further.
        int clear = Enumerable.Range(ClaimBook.DeskReserve + 1, 12).First(dx =>
            HomesteadPlacement.PlotCellWhy(screen.IndexForChecks, record.FounderX + record.Desk.X + dx, record.FounderZ + record.Desk.Z) == null);
        room.Hover((record.Desk.X + clear, record.Desk.Z));
        if (clear != ClaimBook.DeskReserve + 1 || screen.HintReasonForChecks != null)
            return Say($"    the hint beyond the desk's reserve reads '{screen.HintReasonForChecks}' (the first clear cell is {clear} off the desk, {ClaimBook.DeskReserve + 1} wanted)");

        // The first box spans five by five cells and the second five by four, so the first is the
        // larger field and should head the list.
        var (first, second) = PlotsTwoPlaces(room, rig);
        PlotsDrag(room, (first.Item1 - 2, first.Item2 - 2), (first.Item1 + 2, first.Item2 + 2));
        PlotsDrag(room, (second.Item1 - 2, second.Item2 - 2), (second.Item1 + 2, second.Item2 + 1));
        room.Frame(null, 0.016f);
        if (screen.PlotFieldCountForChecks != 2)
            return Say($"    FLOOR: {screen.PlotFieldCountForChecks} fields");

        // Centring on the second field first means the press on the first row has to move the view
        // to pass.
        screen.EditViewForChecks.SetCentre(new Vector3(second.Item1, 0f, second.Item2));
        room.Frame(null, 0.016f);
        // Rows sit 28 pixels apart, starting 14 below ListY. A row press must centre the view
        // within about a cell of its field.
        Vector2 firstRow = new Vector2(GmTools.LibX + 60f, GmTools.ListY + 14f);
        screen.OnPointerDown(firstRow);
        screen.OnPointerUp(firstRow);
        room.Frame(null, 0.016f);
        Vector3 centre = screen.EditViewForChecks.Centre;
        if (Math.Abs(centre.X - (first.Item1 + 0.5f)) > 1.01f || Math.Abs(centre.Z - (first.Item2 + 0.5f)) > 1.01f)
            return Say($"    a press on the first row (the larger field) put the view at ({centre.X}, {centre.Z}), not on the field at ({first.Item1}, {first.Item2})");

        Vector2 secondRow = new Vector2(GmTools.LibX + 60f, GmTools.ListY + 42f);
        screen.OnPointerDown(secondRow);
        screen.OnPointerUp(secondRow);
        room.Frame(null, 0.016f);
        centre = screen.EditViewForChecks.Centre;
        // The second box runs from Item2 - 2 to Item2 + 1, so its midpoint is Item2 - 0.5. Adding
        // the half-cell gives Item2 exactly, which is why no 0.5 is added on Z here.
        if (Math.Abs(centre.X - (second.Item1 + 0.5f)) > 1.01f || Math.Abs(centre.Z - second.Item2) > 1.01f)
            return Say($"    a press on the second row (the smaller field) put the view at ({centre.X}, {centre.Z}), not on the field at ({second.Item1}, {second.Item2})");

        // The brush must start on TILL, and each press on the strip at SearchY + 12 flips it.
        if (screen.PlotLiftingForChecks)
            return Say("    FLOOR: the brush starts on LIFT");
        Vector2 strip = new Vector2(GmTools.LibX + 60f, GmTools.SearchY + 12f);
        screen.OnPointerDown(strip);
        screen.OnPointerUp(strip);
        room.Frame(null, 0.016f);
        if (!screen.PlotLiftingForChecks)
            return Say("    a press on the strip did not switch the brush to LIFT");
        screen.OnPointerDown(strip);
        screen.OnPointerUp(strip);
        room.Frame(null, 0.016f);
        return !screen.PlotLiftingForChecks || Say("    a second press on the strip did not switch the brush back to TILL");
    }

    /// <summary>
    /// Keeps the fields' drawing within the quad budget and inside the land's window at both zoom
    /// extremes. It then checks that a drag leaves a box in hand only until release, and that a
    /// release off the land changes nothing.
    /// </summary>
    private static bool PlotDrawingStaysInBudget()
    {
        EditRig rig = PlotsRig(0);
        EditRoom room = OpenEditRoom(4, 0, null, rig, 0, null);
        HomesteadScreen screen = room.Screen;
        screen.SetToolForChecks(EditTool.Plot);
        screen.EditViewForChecks.Zoomed(0.45f);
        room.Frame(null, 0.016f);
        // The baseline is taken so that later counts measure only the fields' quads.
        int before = room.Ui.QuadsQueued;

        // A 200-cell square should be one rectangle drawn in 8-cell tiles: 200 / 8 = 25 a side, 25
        // × 25 = 625 quads, hence the 300 to 1,200 window.
        screen.WorkForChecks.Plots = PlotsBox(0, 0, 200, 200).ToList();
        screen.PlotChangedForChecks();
        room.Frame(null, 0.016f);
        int squareQuads = room.Ui.QuadsQueued - before;
        if (screen.PlotCellSizeForChecks != 8 || screen.PlotRectsForChecks.Count != 1 || squareQuads < 300 || squareQuads > 1200)
            return Say($"    a field of a square is {screen.PlotRectsForChecks.Count} rectangles drawn in cells of {screen.PlotCellSizeForChecks} and {squareQuads} quads (about 625 wanted)");

        var comb = new List<CellRun>();
        // Each of the 4,000 runs is 24 cells long. Row q % 200 × 2 fills every other row from 0 to
        // 398, and starts q / 200 × 26 leave a 2-cell gap between the 20 runs of a row. No two
        // runs touch, so every run is its own rectangle, and the tile size must grow to 32.
        for (int q = 0; q < 4000; q++)
            comb.Add(new CellRun(q % 200 * 2, q / 200 * 26, 24));
        screen.WorkForChecks.Plots = comb;
        screen.PlotChangedForChecks();
        room.Frame(null, 0.016f);
        int quads = room.Ui.QuadsQueued;
        if (screen.PlotRectsForChecks.Count != 4000 || screen.PlotCellSizeForChecks != 32)
            return Say($"    a comb of 4,000 runs is {screen.PlotRectsForChecks.Count} rectangles drawn in cells of {screen.PlotCellSizeForChecks}, not 32 (the budget is 6,000 quads)");
        // Checks the whole queue against the 131,072 quads named in the message, the edit patch
        // against its own cap, and the comb's share against 1,000 to 6,500.
        if (quads >= 78643 || screen.EditQuadsForChecks >= 32768 || quads - before < 1000 || quads - before > 6500)
            return Say($"    a comb of 4,000 runs: {quads} quads of 131072 ({quads - before} of them the comb's, 1,000 to 6,500 wanted; the patch {screen.EditQuadsForChecks})");

        // Counts slanted faces or lines that stray more than 4 pixels outside the viewport. This
        // is done once zoomed out and again zoomed in to 3.2.
        int outside = PolygonsOutside(room.Ui, screen.EditViewForChecks.Viewport, 4f);
        if (outside > 0)
            return Say($"    pulled all the way out, {outside} slanted faces or lines of the fields were drawn outside the land's window");
        screen.EditViewForChecks.Zoomed(3.2f);
        room.Frame(null, 0.016f);
        outside = PolygonsOutside(room.Ui, screen.EditViewForChecks.Viewport, 4f);
        if (outside > 0)
            return Say($"    zoomed in, {outside} slanted faces or lines of the fields were drawn over the columns beside the land");

        // One run starts at -1,000,000,000 and is int.MaxValue long, reaching 1,147,483,647. It
        // must still give two rectangles, and the frame may lay grid corners only around the
        // visible land.
        screen.WorkForChecks.Plots = [new CellRun(5, -1000000000, int.MaxValue), new CellRun(9, 3, 4)];
        screen.PlotChangedForChecks();
        // The corner counter is cumulative, so its value is read before the frame and subtracted
        // after it.
        long corners = screen.PlotCornersForChecks;
        room.Frame(null, 0.016f);
        corners = screen.PlotCornersForChecks - corners;
        if (screen.PlotRectsForChecks.Count != 2 || corners < 1 || corners > 2000)
            return Say($"    a run across all the numbers: {screen.PlotRectsForChecks.Count} rectangles, {corners} corners of the land laid a grid on (a few dozen wanted)");

        screen.EditViewForChecks.Zoomed(0.45f);
        screen.WorkForChecks.Plots = [new CellRun(5, 5, 5), new CellRun(6, 5, 5)];
        screen.PlotChangedForChecks();
        room.Frame(null, 0.016f);
        int fx = rig.Record.FounderX;
        int fz = rig.Record.FounderZ;
        // Move, press, then move again starts a drag from (40, 40) to (44, 43) off the founder.
        // The box is read as in hand after a frame and must be dropped once the pointer is
        // released.
        screen.OnPointerMove(room.At(fx + 40, fz + 40, 0f));
        screen.OnPointerDown(room.At(fx + 40, fz + 40, 0f));
        screen.OnPointerMove(room.At(fx + 44, fz + 43, 0f));
        room.Frame(null, 0.016f);
        bool wasDragging = screen.PlotDraggingForChecks;
        screen.OnPointerUp(room.At(fx + 44, fz + 43, 0f));
        room.Frame(null, 0.016f);
        if (!wasDragging || screen.PlotDraggingForChecks)
            return Say("    a box being dragged was not in hand, or stayed in hand after the release");

        // The plot count and undo depth are recorded so that a release at screen pixel (3, 3), off
        // the land, can be shown to till nothing and push no undo step.
        int plots = screen.WorkForChecks.Plots.Count;
        int undo = screen.UndoDepthForChecks;
        screen.OnPointerMove(room.At(fx + 40, fz + 40, 0f));
        screen.OnPointerDown(room.At(fx + 40, fz + 40, 0f));
        screen.OnPointerMove(room.At(fx + 44, fz + 43, 0f));
        room.Frame(null, 0.016f);
        if (!screen.PlotDraggingForChecks)
            return Say("    FLOOR: the second box was not in hand");
        screen.OnPointerUp(new Vector2(3f, 3f));
        room.Frame(null, 0.016f);
        return (!screen.PlotDraggingForChecks && screen.WorkForChecks.Plots.Count == plots && screen.UndoDepthForChecks == undo)
            || Say("    a box let go off the land stayed in hand, or tilled something");
    }

    /// <summary>
    /// Checks that fields are counted as shapes joined along shared edges. A run is a row, a start
    /// column and a length, with the end exclusive: (0,0,3) covers columns 0 to 2, so (1,2,3)
    /// shares column 2 and joins it, while (1,2,2) under (0,0,2) touches only at a corner.
    /// </summary>
    private static bool PlotFieldsCountedAsShapes()
    {
        EditRoom room = OpenEditRoom(4, 0, null, PlotsRig(0), 0, null);
        HomesteadScreen screen = room.Screen;
        screen.SetToolForChecks(EditTool.Plot);

        var cases = new (string Name, CellRun[] Runs, int Want)[]
        {
            ("one run", new CellRun[] { new(0, 0, 5) }, 1),
            ("a block of three rows", new CellRun[] { new(0, 0, 4), new(1, 0, 4), new(2, 0, 4) }, 1),
            ("two blocks that share an edge", new CellRun[] { new(0, 0, 2), new(1, 0, 2), new(2, 0, 2), new(3, 0, 2) }, 1),
            ("an L", new CellRun[] { new(0, 0, 2), new(1, 0, 2), new(2, 0, 5), new(3, 0, 5) }, 1),
            ("a ring round a hole", new CellRun[] { new(0, 0, 5), new(1, 0, 2), new(1, 3, 2), new(2, 0, 2), new(2, 3, 2), new(3, 0, 5) }, 1),
            ("a stair of two-wide steps", new CellRun[] { new(0, 0, 2), new(1, 1, 2), new(2, 2, 2), new(3, 3, 2) }, 1),
            ("two runs that meet at a corner only", new CellRun[] { new(0, 0, 2), new(1, 2, 2) }, 2),
            ("two runs a row apart", new CellRun[] { new(0, 0, 3), new(2, 0, 3) }, 2),
            ("two runs far apart in one row", new CellRun[] { new(0, 0, 3), new(0, 10, 3) }, 2),
            ("one row below two runs, overlapping both", new CellRun[] { new(0, 0, 4), new(0, 6, 4), new(1, 2, 6) }, 1),
            ("one row below two runs, between them", new CellRun[] { new(0, 0, 4), new(0, 6, 4), new(1, 4, 2) }, 3),
            ("one row below two runs, overlapping each by one column", new CellRun[] { new(0, 0, 4), new(0, 6, 4), new(1, 3, 4) }, 1),
            ("rows overlapping in a single column", new CellRun[] { new(0, 0, 3), new(1, 2, 3) }, 1),
        };
        foreach (var (name, runs, want) in cases)
        {
            int got = PlotFieldsOf(runs, screen);
            if (got != want)
                return Say($"    {name}: {got} fields, want {want}");
        }

        // A 3-cell row and a 2-by-5 block give two fields. Rows 10 and 11 have the same span, so
        // they form one rectangle, making two rectangles in all.
        PlotFieldsOf(new CellRun[] { new(0, 0, 3), new(10, 0, 5), new(11, 0, 5) }, screen);
        IReadOnlyList<RectI> rects = screen.PlotRectsForChecks;
        return (screen.PlotFieldCountForChecks == 2 && rects.Count == 2)
            || Say($"    two fields of different sizes: {screen.PlotFieldCountForChecks} fields, {rects.Count} rectangles");
    }

    /// <summary>Puts the runs in the screen's plan as its fields, as an edit behind its back would,
    /// and counts the fields the screen makes of them.</summary>
    private static int PlotFieldsOf(CellRun[] runs, HomesteadScreen screen)
    {
        screen.WorkForChecks.Plots = runs.ToList();
        // Plots is replaced directly, so the count is read only after PlotChangedForChecks, the
        // same step every check here takes after replacing the plan.
        screen.PlotChangedForChecks();
        return screen.PlotFieldCountForChecks;
    }

    /// <summary>
    /// Lays a 12-by-9 field in a live world and checks that only its cells turn to dirt, with
    /// heights unchanged. Lifting the field must restore every surface block, and each commit must
    /// remake a bounded number of chunk columns.
    /// </summary>
    private static bool PlotFieldTillsGround()
    {
        var (ox, oz) = EngineSpot();
        TerrainGenerator terrain = FreshEngineWorld();
        using (VoxelWorld world = new VoxelWorld(null, terrain, 2))
        {
            // The inclusive bounds 60–71 and 70–78 give 12 by 9 cells, matching PlotsBox(60, 70,
            // 12, 9) below. The expanded ring covers cells beside the field, which must stay as
            // they were.
            RectI box = new RectI(ox + 60, oz + 70, ox + 71, oz + 78);
            RectI around = box.Expanded(3);
            // The eye is placed six blocks above the field's centre, and the ring's four corners
            // are pumped until loaded, so the blocks read next exist.
            Vector3 eye = new Vector3(box.CentreX + 0.5f, terrain.GetHeight(box.CentreX, box.CentreZ) + 6f, box.CentreZ + 0.5f);
            (int, int, int)[] corners =
            {
                (around.MinX, terrain.GetHeight(around.MinX, around.MinZ), around.MinZ),
                (around.MaxX, terrain.GetHeight(around.MaxX, around.MinZ), around.MinZ),
                (around.MinX, terrain.GetHeight(around.MinX, around.MaxZ), around.MaxZ),
                (around.MaxX, terrain.GetHeight(around.MaxX, around.MaxZ), around.MaxZ),
            };
            if (!EnginePump(world, eye, corners))
                return Say("    the world's bare ground never came in");

            // Records each cell's height and surface block before anything is laid, for both
            // comparisons that follow.
            var ground = new Dictionary<(int, int), (int Height, BlockType Block)>();
            for (int z = around.MinZ; z <= around.MaxZ; z++)
            {
                for (int x = around.MinX; x <= around.MaxX; x++)
                {
                    int height = terrain.GetHeight(x, z);
                    ground[(x, z)] = (height, world.GetBlock(x, height, z));
                }
            }
            // At least 100 of the field's 108 cells must not already be dirt, or turning them to
            // dirt would prove nothing.
            if (box.MinX > box.MaxX || ground.Where(p => box.Contains(p.Key.Item1, p.Key.Item2)).Count(p => p.Value.Block != BlockType.Dirt) < 100)
                return Say("    FLOOR: the bare ground of the field's place is already dirt - nothing to prove");

            HomesteadRecord record = PlotsRecAt(ox, oz, PlotsBox(60, 70, 12, 9), new[] { new Lattice(0, 0) });
            record.Id = "hs_testplots003";
            HomesteadWorks.Done laid = HomesteadWorks.Commit(world, HomesteadWorks.Prepare(terrain, record, null), null, null, null);
            if (!EnginePump(world, eye, corners))
                return Say("    the world never settled after the field was laid");

            // Heights must not move. Cells in the box must be dirt, and cells beside it must keep
            // their recorded block.
            foreach (var ((x, z), was) in ground)
            {
                int height = terrain.GetHeight(x, z);
                BlockType block = world.GetBlock(x, height, z);
                if (height != was.Height)
                    return Say($"    the ground at ({x}, {z}) moved from {was.Height} to {height}");
                if (box.Contains(x, z) ? block != BlockType.Dirt : block != was.Block)
                    return Say($"    the surface at ({x}, {z}), {(box.Contains(x, z) ? "in the field" : "beside it")}, is {block} (was {was.Block})");
            }

            if (laid.Columns < 1 || laid.Columns > 45)
                return Say($"    laying a twelve by nine field and the desk remade {laid.Columns} chunk columns (one to forty-five wanted: each is widened by thirty-two voxels)");

            // Emptying the plots and bumping Revision makes the next Prepare and Commit lift the
            // field.
            record.Plan.Plots = new List<CellRun>();
            record.Revision++;
            HomesteadWorks.Done lifted = HomesteadWorks.Commit(world, HomesteadWorks.Prepare(terrain, record, null), null, null, null);
            if (!EnginePump(world, eye, corners))
                return Say("    the world never settled after the field was lifted");

            // After the lift, every cell in the ring must be back to its original block.
            foreach (var ((x, z), was) in ground)
            {
                if (world.GetBlock(x, terrain.GetHeight(x, z), z) != was.Block)
                    return Say($"    the surface at ({x}, {z}) is {world.GetBlock(x, terrain.GetHeight(x, z), z)} after the field was lifted (was {was.Block})");
            }

            Console.WriteLine($"    (laying the field and the desk remade {laid.Columns} chunk columns, lifting the field {lifted.Columns}; the square is 169)");
            return (lifted.Columns >= 1 && lifted.Columns <= 25)
                || Say($"    lifting the field remade {lifted.Columns} chunk columns (one to twenty-five wanted)");
        }
    }
}
