/*
 * Drives the homestead editor's tools through the same pointer and key entry points the screen
 * uses, and after each step checks the working plan and the undo depth, returning through Say with
 * a message on the first mismatch. RunRealGround places a chair, a cottage, a road, a field, walls
 * and a tree clearing on real ground under the real camera. It then removes some of them with
 * right-clicks and undoes until the stack is empty. PlotsDragging drags two overlapping field
 * boxes and compares the tilled columns with the cells the placement rule allows. Each check reads
 * the undo depth before a step and compares it after, so each action must add a set number of undo
 * steps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.World.Homesteads;
using Belnozo.World;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// The homestead editor's tools end to end on one rig, driven through the same pointer methods and the
/// same real camera the game uses.
/// </summary>
internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Ignores the record and always returns an empty list.
    /// </summary>
    private static IReadOnlyList<IWildKeepOut> WildKeepOuts(HomesteadRecord record) => Array.Empty<IWildKeepOut>();

    /// <summary>
    /// The chair, the cottage, a road drag, a field drag, two wall clicks and a tree-clearing drag on the
    /// real ground, then right-clicks over the chair, the cottage and the road, and finally Ctrl-Z until
    /// the undo is empty, which must leave the land with nothing on it.
    /// </summary>
    public static bool RunRealGround()
    {
        var rig = NewEditRig(chairs: 3);
        // The plan is learned here because the building step below chooses "cottage_small".
        rig.Host.Player.Learn("plan_cottage_small");
        var record = rig.Record;
        var room = OpenRealRoom(rig);
        var screen = room.Screen;
        var cam = screen.RealCamera;
        // Every probe, stroke and right-click below is an offset from these founder coordinates.
        int fx = record.FounderX, fz = record.FounderZ;
        // The cells below are the founder's own, so each is moved onto the world before it is
        // aimed at: a stroke is pressed, dragged and released through the screen's entry points.
        Vector2 Fld(int x, int z) => room.At(fx + x, fz + z);
        // Stroke serves every tool, not only roads: a one-cell array is a click, and a longer one
        // is a press, drag and release along its cells.
        void Stroke((int X, int Z)[] cells) => RoadsDrag(room, cells.Select(c => (fx + c.X, fz + c.Z)).ToArray());
        // The camera is set to a top view, centred on the middle of the work area at its real
        // ground height and zoomed in. A few frames then run before any cell is projected to the
        // screen.
        cam.TopView();
        cam.CentreOn(fx + 168, fz + 100, RealGround(fx + 168, fz + 100));
        cam.Zoomed(0.9f);
        for (int i = 0; i < 4; i++) room.Frame();

        // The picture under the cursor must be the tile the cursor puts down.
        (int X, int Z)[] probes =
        {
            (150, 60), (172, 60), (150, 76), (158, 76), (150, 90),
            (168, 90), (150, 110), (162, 110), (180, 100), (170, 150),
        };
        // Each probe must fall inside the canvas; otherwise a later failed stroke would come from
        // the framing rather than from the tool.
        foreach (var (tx, tz) in probes)
            if (!cam.Holds(Fld(tx, tz)))
                return Say($"    FLOOR: the cell ({tx}, {tz}) is out of the real view's canvas");

        // work is read again after every step, and depth is reset before each tool as the baseline
        // for the next comparison.
        var work = screen.WorkForChecks;
        int depth = screen.UndoDepthForChecks;
        screen.ChooseForChecks("pp_chair");
        // A one-cell stroke is a click, so exactly one chair must sit at (180, 100), and the undo
        // depth must have grown by one.
        Stroke(new[] { (180, 100) });
        if (work.Props.Count != 1 || work.Props[0].X != 180 || work.Props[0].Z != 100
            || screen.UndoDepthForChecks != depth + 1)
            return Say($"    a click with the chair in hand left {work.Props.Count} chairs at "
                + string.Join(", ", work.Props.Select(p => $"({p.X}, {p.Z})")) + ", " + HintForChecks(screen));
        depth = screen.UndoDepthForChecks;
        screen.SetToolForChecks(EditTool.Building);
        screen.ChoosePlanForChecks("cottage_small");
        Stroke(new[] { (170, 150) });
        if (work.Buildings.Count != 1 || work.Buildings[0].X != 170 || work.Buildings[0].Z != 150
            || screen.UndoDepthForChecks != depth + 1)
            return Say($"    a click with the cottage in hand left {work.Buildings.Count} houses at "
                + string.Join(", ", work.Buildings.Select(b => $"({b.X}, {b.Z})"))
                + $", {HintForChecks(screen)}"
                + (screen.HouseGhostReasonForChecks is { } why ? $" - the ghost says '{why}'" : ""));
        depth = screen.UndoDepthForChecks;
        screen.SetToolForChecks(EditTool.Road);
        Stroke(new[] { (150, 60), (162, 60), (172, 60) });
        // The drag runs from x 150 to x 172 on row 60, which is 172 - 150 + 1 = 23 cells, hence
        // the lower bound of 23. The x and z limits leave room for the brush's width.
        long laid = work.Roads.Sum(r => r.Len);
        if (laid < 23 || work.Roads.Any(r => r.Z < 55 || r.Z > 65 || r.X0 < 145 || r.X0 + r.Len > 178)
            || screen.UndoDepthForChecks != depth + 1)
            return Say($"    a drag with the road brush laid {laid} cells in {work.Roads.Count} runs ("
                + string.Join(" ", work.Roads.Take(4).Select(r => $"[z{r.Z} x{r.X0}+{r.Len}]")) + $"), {HintForChecks(screen)}");
        depth = screen.UndoDepthForChecks;
        screen.SetToolForChecks(EditTool.Plot);
        Stroke(new[] { (150, 70), (154, 73), (158, 76) });
        // The field stroke spans x 150 to 158 and z 70 to 76. At least 40 cells must be tilled,
        // all inside x 148 to 161 and z 68 to 78.
        long tilled = work.Plots.Sum(r => r.Len);
        if (tilled < 40 || work.Plots.Any(r => r.Z < 68 || r.Z > 78 || r.X0 < 148 || r.X0 + r.Len > 161)
            || screen.UndoDepthForChecks != depth + 1)
            return Say($"    a drag with the field tool laid {tilled} cells in {work.Plots.Count} runs ("
                + string.Join(" ", work.Plots.Take(4).Select(r => $"[z{r.Z} x{r.X0}+{r.Len}]")) + $"), {HintForChecks(screen)}");
        depth = screen.UndoDepthForChecks;
        screen.SetToolForChecks(EditTool.Wall);
        Stroke(new[] { (150, 90) });
        Stroke(new[] { (168, 90) });
        long fenced = work.Walls.Sum(r => r.Len);
        // Two separate clicks may count as one or two undo steps. The lower z bound is
        // SurfaceFloor rather than a fixed row.
        if (fenced < 15 || work.Walls.Any(r => r.Z < SurfaceFloor || r.Z > 92 || r.X0 < 148 || r.X0 + r.Len > 171)
            || (screen.UndoDepthForChecks - depth) is < 1 or > 2)
            return Say($"    two clicks with the wall tool laid {fenced} cells in {work.Walls.Count} runs ("
                + string.Join(" ", work.Walls.Take(4).Select(r => $"[z{r.Z} x{r.X0}+{r.Len}]")) + $"), {HintForChecks(screen)}");
        depth = screen.UndoDepthForChecks;
        screen.SetToolForChecks(EditTool.ClearTrees);
        Stroke(new[] { (150, 110), (156, 110), (162, 110) });
        // The brush crosses x 150 to 162 on row 110, which is 162 - 150 + 1 = 13 cells, the
        // required minimum.
        long swept = work.TreeClear.Sum(r => r.Len);
        if (swept < 13 || work.TreeClear.Any(r => r.Z < 106 || r.Z > 114 || r.X0 < 146 || r.X0 + r.Len > 167)
            || screen.UndoDepthForChecks != depth + 1)
            return Say($"    a drag with the tree brush cleared {swept} cells in {work.TreeClear.Count} runs ("
                + string.Join(" ", work.TreeClear.Take(4).Select(r => $"[z{r.Z} x{r.X0}+{r.Len}]")) + $"), {HintForChecks(screen)}");
        depth = screen.UndoDepthForChecks;
        // Item2 of the chair's extent is taken as its height. The right-click below aims at half
        // that height, so the ray meets the chair rather than the ground beside it.
        float chairH = LandScene.PropExtent("pp_chair", 0).Item2;
        screen.SetToolForChecks(EditTool.Prop);
        screen.OnPointerRightDown(room.At(fx + 180, fz + 100, chairH * 0.5f));
        room.Frame();
        if (work.Props.Count != 0 || screen.UndoDepthForChecks != depth + 1)
            return Say($"    a right-click over the chair left {work.Props.Count} chairs, {HintForChecks(screen)}");
        depth = screen.UndoDepthForChecks;
        // The cottage is aimed 3 units above its cell.
        screen.OnPointerRightDown(room.At(fx + 170, fz + 150, 3f));
        room.Frame();
        if (work.Buildings.Count != 0 || screen.UndoDepthForChecks != depth + 1)
            return Say($"    a right-click over the cottage left {work.Buildings.Count} houses, {HintForChecks(screen)}");
        depth = screen.UndoDepthForChecks;
        screen.SetToolForChecks(EditTool.Road);
        // The click lands inside the road run, and the check below only asks that at least one
        // cell be taken up.
        screen.OnPointerRightDown(Fld(160, 60));
        room.Frame();
        long afterRight = laid - work.Roads.Sum(r => r.Len);
        if (afterRight < 1 || screen.UndoDepthForChecks != depth + 1)
            return Say($"    a right-click with the road tool took {afterRight} cells of road up, {HintForChecks(screen)}");
        int guard = 0;
        while (screen.UndoDepthForChecks > 0 && guard++ < 40) screen.OnKeyDown(Key.Z, true, false);
        if (screen.UndoDepthForChecks != 0
            || work.Props.Count != 0 || work.Buildings.Count != 0 || work.Roads.Count != 0
            || work.Plots.Count != 0 || work.Walls.Count != 0 || work.TreeClear.Count != 0)
            return Say($"    Ctrl-Z left {screen.UndoDepthForChecks} steps and {work.Props.Count} chairs, "
                + $"{work.Buildings.Count} houses, {work.Roads.Count} road runs, {work.Plots.Count} field runs, "
                + $"{work.Walls.Count} wall runs, {work.TreeClear.Count} cleared runs on the land");
        return true;
    }

    /// <summary>
    /// Two overlapping boxes dragged with the field tool: the first must till a five by five without
    /// touching the record, the bag or the purse, the two together must hold exactly the cells the rule
    /// allows, the plan's runs must stay in their one form, and each undo must take one box back.
    /// </summary>
    public static bool PlotsDragging()
    {
        var rig = PlotsRig(3);
        var small = OpenEditRoom(4, 0, null, rig);
        var screen = small.Screen;
        screen.SetToolForChecks(EditTool.Plot);
        // This JSON snapshot proves that tilling changes only the working plan and leaves the
        // record as it was before DONE.
        string recordBefore = rig.Record.ToJson();
        var (cx, cy) = small.World(rig.Cells[0]);
        // The box spans cx-2 to cx+2 on both axes. That gives five rows of five, each run starting
        // at cx - 2 - FounderX in founder-relative x.
        PlotsDrag(small, (cx - 2, cy - 2), (cx + 2, cy + 2));
        var work = screen.WorkForChecks;
        if (work.Plots.Count != 5 || work.Plots.Any(r => r.Len != 5 || r.X0 != cx - 2 - rig.Record.FounderX)
            || work.Plots.Select(r => r.Z).Distinct().Count() != 5)
            return Say($"    a drag over a five by five tilled {work.Plots.Count} runs: {string.Join(" ", work.Plots)}");
        // One drag is one undo step, and 5 × 5 gives the 25 in the message.
        if (screen.UndoDepthForChecks != 1 || screen.PlotLastForChecks != "25 BLOCKS TILLED")
            return Say($"    the drag was {screen.UndoDepthForChecks} steps of the undo and said '{screen.PlotLastForChecks}'");
        if (rig.Record.ToJson() != recordBefore || rig.Count("pp_chair") != 3 || !rig.Host.Keeper.Owed.IsEmpty
            || small.Arranges != 0)
            return Say("    tilling a box changed the land, the bag or the purse before DONE");
        // The second box, cx+1 to cx+4, overlaps the first in a 2 × 2 corner. So 25 + 16 - 4 = 37
        // cells when the rule allows all of them.
        PlotsDrag(small, (cx + 1, cy + 1), (cx + 4, cy + 4));
        var once = PlotsColumns(rig.Record, work);
        var union = new HashSet<(int, int)>();
        // A cell joins the union only when PlotCellWhy returns null for it. This rebuilds the
        // expected set from the placement rule itself.
        foreach (var (p, q) in new[] { ((cx - 2, cy - 2), (cx + 2, cy + 2)), ((cx + 1, cy + 1), (cx + 4, cy + 4)) })
            for (int z = p.Item2; z <= q.Item2; z++)
                for (int x = p.Item1; x <= q.Item1; x++)
                    if (HomesteadPlacement.PlotCellWhy(screen.IndexForChecks, x, z) == null) union.Add((x, z));
        if (!once.SetEquals(union) || union.Count < 37)
            return Say($"    two overlapping boxes hold {once.Count} columns, the rule lets {union.Count} (37 at the least on this ground)");
        if (screen.UndoDepthForChecks != 2)
            return Say($"    two drags are {screen.UndoDepthForChecks} steps of the undo");
        // Rebuilding a RunSet from the plan's runs must give back the same sequence, so the stored
        // runs must already be sorted, merged and disjoint.
        if (!RunSet.FromRuns(work.Plots, 0, 0).Runs.ToList().SequenceEqual(work.Plots))
            return Say("    the plan's runs are not in the one form (sorted, merged, disjoint)");
        screen.KeyForChecksEdit(Key.Z, true, false);
        // After one undo, only the first box's 25 columns may remain.
        if (PlotsColumns(rig.Record, work).Count != 25)
            return Say("    the undo did not take the second box back to the first");
        screen.KeyForChecksEdit(Key.Z, true, false);
        // && binds tighter than ||, so the result is true only when the plan is empty and the undo
        // stack is at zero. Otherwise Say reports the failure.
        return work.Plots.Count == 0 && screen.UndoDepthForChecks == 0 || Say("    the undo did not take the first box back");
    }

    /// <summary>The screen's hint line, for a failed check's message.</summary>
    private static string HintForChecks(HomesteadScreen screen) => $"the hint says '{screen.HintForChecks}'";
}
