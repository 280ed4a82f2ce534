namespace Belnozo.Core;

using Belnozo.Rendering;
using Belnozo.World.Homesteads;

/// <summary>The walls tool's verdict on the line from the pen to a cell, and its pane.</summary>
internal sealed partial class HomesteadScreen
{
    /// <summary>
    /// Why the wall from the pen to this cell may not be laid, or null when it may. The line's cells
    /// and how many of them are new are kept with the answer, so the ghost, the stone and the laying
    /// all read the one line; it is worked out again only when the cell, the pen or the plan moves.
    /// </summary>
    private string? WallVerdict(int x, int z)
    {
        var pen = _wallFrom;
        var want = (x, z, pen is not null, pen?.X ?? 0, pen?.Z ?? 0, _planVersion, _ctxMade);
        if (_wallGhostFor == want) return _wallGhostReason;
        var rules = _edit.Host.Rules;
        _wallGhostCells = new List<(int, int)>();
        _wallGhostNew = 0;
        string? why;
        if (_strokesFailed)
            why = "THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN";
        else if (pen is { } from && WallLine.StepsBetween(from, (x, z)) > rules.Span)
            why = TooLongWords;
        else
        {
            var cells = WallLine.Cells(pen, (x, z), rules.Span);
            var index = IndexNow();
            _wallGhostCells = cells.Select(c => (c.X, c.Z)).ToList();
            _wallGhostNew = cells.Distinct().Count(c => !index.Walls.Contains(c.X, c.Z));
            why = HomesteadPlacement.CheckWallCells(index, _work, cells);
        }
        _wallGhostReason = why;
        _wallGhostFor = want;
        return why;
    }

    /// <summary>The walls' pane: each wall of the plan, a click to go to it; the stone a cell costs,
    /// what the line in hand would cost and what is to hand; and the words.</summary>
    partial void WallPanel(EditPanel panel)
    {
        var rules = _edit.Host.Rules;
        var walls = WallsNow();
        float x = panel.LibX;
        GmTools.Heading(_w, x, GmTools.HeadY, 420f, "YOUR WALLS", walls.Count == 1 ? "1 WALL" : $"{walls.Count} WALLS");
        GmTools.Search(_w, x, GmTools.SearchY, 420f, "CLICK ONE TO FIND IT", "", null);
        GmTools.ListGround(_w, x, GmTools.ListY, 420f, GmTools.ListH);
        if (walls.Count == 0)
        {
            _w.Label(x + 14, GmTools.ListY + 14, 1, "NO WALL ON YOUR LAND YET", Widgets.Dim);
            _w.Label(x + 14, GmTools.ListY + 32, 1, "CLICK CORNER AFTER CORNER TO DRAW ONE", Widgets.Dim);
        }
        else
        {
            // One row is kept back for the "AND N MORE" line.
            int shown = (int)(GmTools.ListH / 28f) - 1;
            float ly = GmTools.ListY;
            for (int i = 0; i < Math.Min(walls.Count, shown); i++)
            {
                var wall = walls[i];
                // The centre is copied so each row goes to its own wall.
                int cx = wall.CentreX, cz = wall.CentreZ;
                GmTools.ListRow(_w, x, ly, 410f, Icon.Block, $"WALL {i + 1}",
                    wall.Cells.Count == 1 ? "1 CELL" : $"{wall.Cells.Count:N0} CELLS", false, null, true);
                _w.Hot(x, ly, 410f, 28f, () => CentreEditOn(cx, cz));
                ly += 28;
            }
            if (walls.Count > shown)
                _w.Label(x + 14, ly + 8, 1, $"AND {walls.Count - shown} MORE", Widgets.Dim);
        }

        var bill = BillNow();
        float px = panel.FormX, pw = panel.FormW - 10;
        float py = GmTools.Group(_w, px, panel.Row, pw, "THE WALLS");
        py = GmTools.ReadOnly(_w, px, py, pw, "A CELL COSTS", StoneRateWords(rules), "STONE");
        py = GmTools.ReadOnly(_w, px, py, pw, "WALL CELLS", bill.WallCellsAfter.ToString("N0"), $"OF {rules.MaxWallCells:N0}");
        if (WallLineStone() is { } line)
            py = GmTools.ReadOnly(_w, px, py, pw, "THIS LINE", line.ToString("N0"), "STONE");
        py = GmTools.ReadOnly(_w, px, py, pw, "TO HAND", bill.StoneHeld.ToString("N0"), "STONE",
            bill.StoneToPay > bill.StoneHeld ? Widgets.WarnText : Widgets.White);
        if (WallCheckNow() is { } fail)
        {
            py += 6;
            foreach (string words in Wrap(fail.Words, (int)((pw - 24) / 6f)))
            {
                _w.Label(px + 12, py + 4, 1, words, Widgets.DangerText);
                py += 14;
            }
        }
        py += 8;
        foreach (string words in new[] {
            "CLICK A CORNER, THEN THE NEXT: THE WALL",
            "RUNS BETWEEN THEM. RIGHT-CLICK LIFTS THE",
            "WALL FROM THE LAST CORNER TO THE POINTER.",
            "STONE IS TAKEN FROM WHAT YOU PUT BY FIRST,",
            "THEN THE BAG, WHEN YOU PRESS DONE."})
        {
            _w.Label(px + 12, py + 4, 1, words, Widgets.Dim);
            py += 14;
        }
        panel.Row = py + 8;
    }
}
