namespace Belnozo.Core;

using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

/// <summary>The roads tool's door to the rail: the painted roads on the land, the brush's ghost under
/// the pointer, the pane, and the press that strokes.</summary>
internal sealed partial class HomesteadScreen
{
    // Past this many tiles the roads draw in coarser tiles.
    private const long RoadTileBudget = 6_000;

    partial void RoadAvailable(ref bool available) => available = true;

    /// <summary>The roads the plan holds, washed on the land in the painted ink; the one the office
    /// refused in red; on the real land what comes down in the removed ink; and, with the tool in
    /// hand, the advice's markers.</summary>
    partial void RoadDraw()
    {
        RoadSessionCheck();
        // A press that outlived its drag is let go here.
        if (_roadOpen && !_toolDragging) { _roadOpen = false; _roadLast = null; _roadSnapped = false; }
        if (_real) WashRemoved(_editRecord.Plan.Roads, _work.Roads);
        var rects = RoadRectangles();
        if (rects.Count > 0)
        {
            // Coarser tiles as the roads grow, until they draw no more than the budget.
            int tile = 4;
            while (tile < 4096 && RoadTiles(rects, tile) > RoadTileBudget) tile *= 2;
            var ink = PaintedRoadInk with { W = _tool == EditTool.Road ? PaintedRoadInk.W : PaintedRoadInk.W * 0.6f };
            foreach (var rect in rects)
                if (RoadOnScreen(rect)) RoadGroundTiles(rect, tile, ink);
        }
        // The run the office refused is washed red where it lies.
        if (_failed is { Kind: PieceKind.Road, Index: >= 0 } f && f.Index < _work.Roads.Count)
        {
            var run = _work.Roads[f.Index];
            RoadGroundRect(FounderX + run.X0, FounderZ + run.Z, FounderX + run.X0 + run.Len, FounderZ + run.Z + 1,
                PaintedRoadRefused, 0.35f);
        }
        if (_tool == EditTool.Road) RoadMarkers();
    }

    /// <summary>The brush's stamp under the pointer, cell by cell: green where a road may go, red
    /// where it may not (with the reason as the hint), amber where the erasing brush takes road up.</summary>
    partial void RoadGhost()
    {
        RoadSessionCheck();
        if (_hover is not { } cell) return;
        string? why = _strokesFailed
            ? "THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN"
            : null;
        var index = _strokesFailed || _roadErase ? null : IndexNow();
        string? first = why;
        foreach (var run in HomesteadRoads.Stroke(cell, cell, _roadBrush))
            for (int n = 0; n < run.Len; n++)
            {
                int x = run.X0 + n, z = run.Z;
                Vector4 ink;
                if (_roadErase) ink = RoadGhostTake;
                else
                {
                    string? words = why ?? HomesteadPlacement.RoadCellWords(index!, x, z);
                    first ??= words;
                    ink = words == null ? RoadGhostGood : RoadGhostBad;
                }
                if (OnScreen(x + 0.5f, z + 0.5f)) RoadGroundRect(x, z, x + 1, z + 1, ink, 0.5f);
            }
        _reason = _roadErase ? null : first;
    }

    /// <summary>The roads' pane: the brush widths to pick from, what the land holds, the brush's
    /// paint or erase, the advice with a way to each place it names, and the words.</summary>
    partial void RoadPanel(EditPanel panel)
    {
        var rules = _edit.Host.Rules;
        float x = panel.LibX;
        var set = RoadWorldSet();
        GmTools.Heading(_w, x, GmTools.HeadY, 420f, "THE BRUSH", RoadWidthName(_roadBrush));
        GmTools.Search(_w, x, GmTools.SearchY, 420f, "PICK A WIDTH", "", null);
        GmTools.ListGround(_w, x, GmTools.ListY, 420f, GmTools.ListH);
        float ly = GmTools.ListY;
        foreach (int width in HomesteadRoads.Widths)
        {
            // The width is copied so each row's click picks its own.
            int picked = width;
            GmTools.ListRow(_w, x, ly, 410f, Icon.Paint, RoadWidthName(width),
                width == 1 ? "1 BLOCK WIDE" : $"{width} BLOCKS WIDE", width == _roadBrush, null, true);
            _w.Hot(x, ly, 410f, 28f, () => { _roadBrush = picked; });
            ly += 28;
        }

        float px = panel.FormX, pw = panel.FormW - 10;
        float py = GmTools.Group(_w, px, panel.Row, pw, "THE ROADS");
        py = GmTools.ReadOnly(_w, px, py, pw, "PAVED", set.Cells.ToString("N0"), "BLOCKS");
        py = GmTools.ReadOnly(_w, px, py, pw, "ROWS", _work.Roads.Count.ToString("N0"), $"OF {rules.MaxRuns:N0}",
            _work.Roads.Count > rules.MaxRuns * 9 / 10 ? Widgets.WarnText : Widgets.White);
        py = GmTools.ReadOnly(_w, px, py, pw, "IT COSTS", "NOTHING", "");
        py = GmTools.Toggle(_w, px, py, pw, "THE BRUSH", !_roadErase,
            () => { _roadErase = !_roadErase; }, "PAINT", "ERASE", "", false, true);
        py = GmTools.Action(_w, px, py, pw, "ALL OF IT", "TAKE THE ROADS UP", RoadTakeAllUp, _work.Roads.Count > 0);

        // The advice: a chip for the dead ends and one for the bends, each a way to the first place it
        // names; a road with nothing to say wears the good chip.
        var advice = RoadAdviceNow();
        if (advice.TooBig)
        {
            _w.Label(px + 12, py + 4, 1, "TOO MUCH ROAD TO ADVISE ON", Widgets.WarnText);
            py += 18;
        }
        else if (advice.Count > 0)
        {
            float cx = px + 12;
            if (advice.DeadEnds.Count > 0)
                cx += RoadChip(cx, py + 2, advice.DeadEnds.Count == 1 ? "1 DEAD END" : $"{advice.DeadEnds.Count} DEAD ENDS",
                    Widgets.WarnText, advice.DeadEnds[0]) + 6f;
            if (advice.Bends.Count > 0)
                cx += RoadChip(cx, py + 2, advice.Bends.Count == 1 ? "1 SHARP BEND" : $"{advice.Bends.Count} SHARP BENDS",
                    Widgets.WarnText, advice.Bends[0]) + 6f;
            py += 26;
        }
        else if (_work.Roads.Count > 0)
        {
            RoadChip(px + 12, py + 2, "EVERY ROAD LEADS ON", Widgets.GoodText, null);
            py += 26;
        }

        py += 8;
        foreach (string line in new[] {
            "PAINT A ROAD OVER YOUR OWN LAND. ERASE,",
            "OR RIGHT-CLICK, TAKES IT UP AGAIN.",
            "ROADS ARE FREE. THE RINGS MARK DEAD ENDS",
            "AND THE SQUARES SHARP BENDS."})
        {
            _w.Label(px + 12, py + 4, 1, line, Widgets.Dim);
            py += 14;
        }
        panel.Row = py + 8;
    }

    /// <summary>A press strokes the brush from cell to cell while it is held; the right button takes
    /// the road under it up. With the roads round the land unsurveyed nothing is painted, and the
    /// press is left to the view.</summary>
    partial void RoadPointer(in EditPointer pointer, ref bool handled)
    {
        RoadSessionCheck();
        switch (pointer.Kind)
        {
            case EditPointerKind.Down when pointer.OnLand && _strokesFailed:
                Banner("THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN", 6d);
                break;
            case EditPointerKind.Down when pointer.OnLand:
                handled = true;
                _roadOpen = true;
                _roadLast = null;
                _roadSnapped = false;
                RoadStroke(pointer.X, pointer.Z, _roadErase);
                break;
            case EditPointerKind.Move when pointer.OnLand && _roadOpen:
                RoadStroke(pointer.X, pointer.Z, _roadErase);
                break;
            case EditPointerKind.Up:
                if (_roadOpen && pointer.OnLand) RoadStroke(pointer.X, pointer.Z, _roadErase);
                _roadOpen = false;
                _roadLast = null;
                _roadSnapped = false;
                break;
            case EditPointerKind.Right when pointer.OnLand && !_strokesFailed:
                // One erasing stamp as a press of its own.
                _roadLast = null;
                _roadSnapped = false;
                RoadStroke(pointer.X, pointer.Z, true);
                _roadLast = null;
                _roadSnapped = false;
                break;
        }
    }
}
