/*
 * The Plot page of the homestead editor, where fields are tilled and lifted. PlotPanel draws the
 * field list and a side form with the brush, tilled blocks, field and row counts against the rule
 * limit, the size of any box being dragged, and the last result. PlotPointer turns a left drag
 * into a box passed to PlotFinish, and a right click into PlotLiftField. PlotGhost draws that box
 * and washes the owned squares it overlaps, or outlines the hovered cell when nothing is dragged.
 * All three share the drag in _plotFrom and _plotTo: a press sets both, moves update _plotTo, and
 * a release clears _plotFrom before finishing.
 */
using System;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Rendering;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal sealed partial class HomesteadScreen
{
    // ------------------------------------------------------------------
    // The Plot page - the FIELDS: drag a box of your own ground to plough
    // it, right-click a field to lift it all.
    // ------------------------------------------------------------------
    partial void PlotPanel(EditPanel panel)
    {
        var view = PlotNow();
        var edit = _edit;
        var rules = edit.Host.Rules;
        float x = panel.LibX;
        GmTools.Heading(_w, x, GmTools.HeadY, 420f, "YOUR FIELDS",
            view.Fields.Count == 1 ? "1 FIELD" : $"{view.Fields.Count} FIELDS");

        GmTools.Search(_w, x, GmTools.SearchY, 420f,
            _plotBrush == PlotBrush.Till ? "BRUSH - TILL" : "BRUSH - LIFT", view.Cells.ToString("N0"),
            PlotSwitchBrush);
        GmTools.ListGround(_w, x, GmTools.ListY, 420f, GmTools.ListH);

        if (view.Fields.Count == 0)
        {
            _w.Label(x + 14, GmTools.ListY + 14, 1, "NO FIELD ON YOUR LAND YET", Widgets.Dim);
            _w.Label(x + 14, GmTools.ListY + 32, 1, "DRAG A BOX OVER THE LAND TO TILL IT", Widgets.Dim);
        }
        else
        {
            // Rows are 28 units tall, so this is how many whole rows fit in the list.
            int per = (int)(GmTools.ListH / 28f);
            // With more fields than rows, the last row is given up to the overflow line: with 10
            // rows and 14 fields, 9 are listed and the line below counts the other 5.
            int shown = view.Fields.Count > per ? per - 1 : view.Fields.Count;
            float ry = GmTools.ListY;
            for (int i = 0; i < shown; i++)
            {
                var f = view.Fields[i];
                // Each row's click handler closes over its own field.
                var captured = f;
                // Bounds are inclusive at both ends, hence the +1: MinX 3 and MaxX 7 make a field
                // 5 wide.
                int w = f.Bounds.MaxX - f.Bounds.MinX + 1, d = f.Bounds.MaxZ - f.Bounds.MinZ + 1;
                // A row you can read - the size and the blocks - and clicking
                // one takes you TO the field.
                GmTools.ListRow(_w, x, ry, 410f, Icon.Harvesting,
                    $"{w} X {d}", $"{f.Cells:N0} BLOCKS", false, null, true);
                _w.Hot(x, ry, 410f, 28f, () => PlotCentreOn(captured));
                ry += 28;
            }
            if (shown < view.Fields.Count)
                _w.Label(x + 14, ry + 9, 1, $"AND {view.Fields.Count - shown:N0} SMALLER FIELDS", Widgets.Dim);
        }

        float px = panel.FormX, pw = panel.FormW - 10;
        float py = GmTools.Group(_w, px, panel.Row, pw, "THE FIELDS");
        py = GmTools.Choice(_w, px, py, pw, "BRUSH",
            _plotBrush == PlotBrush.Till ? "TILL" : "LIFT", PlotSwitchBrush, PlotSwitchBrush, "", false, false, true);
        py = GmTools.ReadOnly(_w, px, py, pw, "TILLED", view.Cells.ToString("N0"), "BLOCKS");
        py = GmTools.ReadOnly(_w, px, py, pw, "FIELDS", view.Fields.Count.ToString("N0"), "");
        // The row count turns to warning colour past nine tenths of the limit, in integer maths:
        // with MaxRuns 50 the threshold is 45, so 46 rows warns.
        py = GmTools.ReadOnly(_w, px, py, pw, "ROWS",
            view.Runs.Count.ToString("N0"),
            $"OF {rules.MaxRuns:N0}",
            view.Runs.Count > rules.MaxRuns * 9 / 10 ? Widgets.WarnText : Widgets.White);
        if (_plotFrom is { } drag)
        {
            // The size of the box being dragged, in cells.
            var live = PlotBoxOf(drag, _plotTo);
            int bw = live.MaxX - live.MinX + 1, bd = live.MaxZ - live.MinZ + 1;
            py = GmTools.ReadOnly(_w, px, py, pw, "BOX", $"{bw} X {bd}", "BLOCKS");
        }
        if (_plotLast.Length > 0 && _plotLastFor == _planVersion)
        {
            // The last result, wrapped rather than cut off at the edge; one from
            // an older plan is not shown.
            foreach (string line in Wrap(_plotLast, (int)((pw - 24) / 6f)))
            {
                _w.Label(px + 12, py + 4, 1, line, Widgets.White);
                py += 14;
            }
            py += 4;
        }
        py += 6;
        foreach (string note in new[] {
            _plotBrush == PlotBrush.Till
                ? "DRAG A BOX ON YOUR LAND TO TILL IT."
                : "DRAG A BOX OVER A FIELD TO LIFT THAT PART OF IT.",
            "WATER, BUILDINGS, ROADS AND THE DESK ARE LEFT BARE.",
            "RIGHT-CLICK A FIELD TO LIFT IT WHOLE.",
            "FIELDS ARE FREE. SEEDS COME FROM A COOK.",
            $"YOU MAY HAVE {FarmKeeper.MaxSown:N0} CROPS GROWING AT ONCE."})
        {
            _w.Label(px + 12, py, 1, note, Widgets.Dim);
            py += 14;
        }
        // Only shown when the host is online.
        if (edit.Host.Online)
        {
            py += 6;
            foreach (string line in Wrap(PlotOnlineWords, (int)((pw - 24) / 6f)))
            {
                _w.Label(px + 12, py, 1, line, Widgets.WarnText);
                py += 14;
            }
        }
        // Moves the panel's cursor below everything drawn here, so later content stacks after it.
        panel.Row = py + 8;
    }

    partial void PlotPointer(in EditPointer pointer, ref bool handled)
    {
        switch (pointer.Kind)
        {
            // A press starts a drag only when the editor is Ready, and not when the road survey
            // failed while the brush is Till; lifting still works after a failed survey.
            case EditPointerKind.Down
                when _ephase == EditPhase.Ready && !(_strokesFailed && _plotBrush == PlotBrush.Till):
                _plotFrom = (pointer.X, pointer.Z);
                _plotTo = (pointer.X, pointer.Z);
                handled = true;
                break;
            // Says why tilling is blocked, but leaves handled false and starts no drag.
            case EditPointerKind.Down when _strokesFailed && _plotBrush == PlotBrush.Till:
                Banner("THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN", 6);
                break;
            case EditPointerKind.Move when _plotFrom != null:
                _plotTo = (pointer.X, pointer.Z);
                break;
            // A release only counts if a drag began; _plotFrom is cleared first so the ghost and
            // the BOX readout stop showing the box.
            case EditPointerKind.Up when _plotFrom is { } from:
                _plotTo = (pointer.X, pointer.Z);
                _plotFrom = null;
                PlotFinish(from, _plotTo);
                break;
            // A right click lifts whatever field is under it, whatever the phase or brush.
            case EditPointerKind.Right:
                PlotLiftField(pointer.X, pointer.Z);
                break;
        }
    }

    partial void PlotGhost()
    {
        // A drag the tool no longer reports as dragging is dropped, so no stale box lingers.
        if (_plotFrom != null && !_toolDragging) _plotFrom = null;
        bool lift = _plotBrush == PlotBrush.Lift;
        if (_plotFrom is { } from)
        {
            var b = PlotBoxOf(from, _plotTo);
            // Green to till, red to lift.
            EditEdge(b.MinX, b.MinZ, b.MaxX + 1, b.MaxZ + 1, 2f,
                lift ? Widgets.DangerText : GhostGreen);

            // Each of your squares the box covers is washed olive to till or
            // red to lift.
            int size = PlotCellSize([b]);
            int span = _edit.Host.Rules.Span;
            foreach (var square in _editRecord.Squares)
            {
                var bound = _editRecord.SquareRect(square, span);
                // Clips the box to each owned square; squares it does not overlap are skipped, so
                // only your own ground is washed.
                int x0 = Math.Max(b.MinX, bound.MinX), z0 = Math.Max(b.MinZ, bound.MinZ);
                int x1 = Math.Min(b.MaxX, bound.MaxX), z1 = Math.Min(b.MaxZ, bound.MaxZ);
                if (x0 > x1 || z0 > z1) continue;
                PlotWash(new RectI(x0, z0, x1, z1), lift ? PlotLiftWash : PlotTillWash, size, 0f);
            }
            return;
        }
        // With no drag, only the hovered cell is marked, and nothing at all if no cell is hovered.
        if (_hover is not { } cell) return;
        // Lifting outlines the cell in red without checking it.
        if (lift)
        {
            EditEdge(cell.X, cell.Z, cell.X + 1, cell.Z + 1, 2f, Widgets.DangerText);
            return;
        }
        // A failed survey says so rather than checking the cell.
        string why = _strokesFailed
            ? "THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN"
            : HomesteadPlacement.PlotCellWhy(IndexNow(), cell.X, cell.Z);
        // A null reason means the cell can be tilled, which draws it green; any reason draws it
        // red.
        _reason = why;
        EditEdge(cell.X, cell.Z, cell.X + 1, cell.Z + 1, 2f, why == null ? GhostGreen : Widgets.DangerText);
    }
}
