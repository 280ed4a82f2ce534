namespace Belnozo.Core;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

/// <summary>The walls and gates tools: their hooks, the verdict on the line from the pen to a cell, the laying and lifting, and the pane.</summary>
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

    // ==================================================================
    // WALLS
    // ==================================================================
    partial void WallAvailable(ref bool available) => available = true;

    partial void WallDraw()
    {
        // The pen is dropped when another tool is live or the plan changed under it.
        if (_tool != EditTool.Wall || _wallPenVersion != _planVersion) _wallFrom = null;
        foreach (var wall in WallsNow())
        {
            // In the real scene a wall already laid is not built again.
            if (_real && _landScene.WallIsLaid(wall.Key)) continue;   // the scene holds it already
            // A wall too long, or past the detail budget, draws as a ribbon.
            if (wall.Cells.Count > WallDrawCeiling
                || _facets.Count + 3 * wall.Cells.Count + 96 > PieceDetailBudget)
                DrawWallRibbon(wall.Set, WallRibbonInk, 3f, 1f);
            else
            {
                // The quad count before and after the wall is handed to the scene, so the scene
                // knows which quads belong to that wall.
                int q0 = _landScene.Quads.Count;
                PoiPieces.AddCastleWall(Pieces, wall.Cells, wall.Gates, false, wall.CentreX, wall.CentreZ,
                    (x, z) => GroundE(x + 0.5f, z + 0.5f));
                if (_real) _landScene.AddWall(wall.Key, wall.Cells, wall.Gates, wall.CentreX, wall.CentreZ,
                    q0, _landScene.Quads.Count);
            }
        }
        if (_real) WashRemoved(_editRecord.Plan.Walls, _work.Walls);
        // The suspended walls draw in their own ink.
        if (_work.SuspendedWalls.Count > 0)
            DrawWallRibbon(RunSet.FromRuns(_work.SuspendedWalls, FounderX, FounderZ), WallAsideInk, 3f, 1f);

        // A refused wall takes priority over the live check. The index is bounds-checked because
        // the work list may have shrunk.
        if (_failed is { Kind: PieceKind.Wall, Index: >= 0 } f && f.Index < _work.Walls.Count)
            DrawWallRibbon(RunSet.FromRuns([_work.Walls[f.Index]], FounderX, FounderZ), Widgets.DangerText, 6f,
                WashLift);
        // The wall the check names is washed red where it stands.
        else if (WallCheckNow() is { Kind: PieceKind.Wall, Index: >= 0 } hit
            && hit.Index < _work.Walls.Count)
            DrawWallRibbon(RunSet.FromRuns([_work.Walls[hit.Index]], FounderX, FounderZ), Widgets.DangerText, 6f,
                WashLift);

        if (_wallFrom is { } start && OnScreen(start.X + 0.5f, start.Z + 0.5f))
            PoiPieces.AddBox(Pieces, start.X + 0.3f, GroundE(start.X + 0.5f, start.Z + 0.5f), start.Z + 0.3f,
                0.4f, 8f, 0.4f, WallPenFill);
    }

    partial void WallPointer(in EditPointer pointer, ref bool handled)
    {
        if (!pointer.OnLand) return;
        switch (pointer.Kind)
        {
            case EditPointerKind.Up when !pointer.Dragged:
                LayWall(pointer.X, pointer.Z);
                break;
            case EditPointerKind.Right:
                LiftWall(pointer.X, pointer.Z);
                break;
        }
    }

    partial void WallGhost()
    {
        if (_hover is not { } cell) return;
        _reason = WallVerdict(cell.X, cell.Z);
        bool ok = _reason == null;
        var ink = ok ? WallGhostFill
            : GhostRed with { W = 0.55f };
        const float thick = 3f;
        // Only every other ghost cell draws a post, which halves the pieces while still showing
        // the line.
        for (int i = 0; i < _wallGhostCells.Count; i += 2)   // every other cell
        {
            var (gx, gz) = _wallGhostCells[i];
            if (OnScreen(gx + 0.5f, gz + 0.5f))
                PoiPieces.AddBox(Pieces, gx - 1, GroundE(gx + 0.5f, gz + 0.5f), gz - 1, thick, 2f, thick,
                    ink);
        }
        // The corner under the pointer.
        PoiPieces.AddBox(Pieces, cell.X - 1, GroundE(cell.X + 0.5f, cell.Z + 0.5f),
            cell.Z - 1, thick, 11f, thick, ink);
    }

    // ==================================================================
    // GATES
    // ==================================================================
    partial void WallGateAvailable(ref bool available) => available = true;

    partial void WallGateDraw()
    {
        // Only a refused gate is drawn here.
        if (_failed is not {Kind: PieceKind.WallGate } f || f.Index < 0 || f.Index >= _work.WallGates.Count) return;
        var g = _work.WallGates[f.Index];
        // Gate positions are stored relative to the founder point and are shifted into world cells
        // here.
        float x = FounderX + g.X + 0.5f, z = FounderZ + g.Z + 0.5f;
        PoiPieces.AddBox(Pieces, x - 1.5f, GroundE(x, z), z - 1.5f, 3f, 19f, 3f,
            GhostRed with { W = 0.7f });
    }

    partial void WallGatePanel(EditPanel panel)
    {
        var rules = _edit.Host.Rules;
        float x = panel.LibX;
        var list = _work.WallGates;
        GmTools.Heading(_w, x, GmTools.HeadY, 420f, "YOUR GATES", list.Count == 1 ? "1 GATE" : $"{list.Count} GATES");
        GmTools.Search(_w, x, GmTools.SearchY, 420f, "CLICK ONE TO FIND IT", "", null);

        GmTools.ListGround(_w, x, GmTools.ListY, 420f, GmTools.ListH);
        if (list.Count == 0)
        {
            _w.Label(x + 14, GmTools.ListY + 14, 1, "NO GATE IN ANY WALL", Widgets.Dim);
            _w.Label(x + 14, GmTools.ListY + 32, 1, "CLICK THE WALL WHERE THE WAY THROUGH GOES", Widgets.Dim);
        }
        else
        {
            // One row is always kept back for the "AND N MORE" line, even when every gate fits.
            // With a list 280 high, at most 9 gates are listed.
            int shown = (int)(GmTools.ListH / 28f) - 1;
            float ly = GmTools.ListY;
            for (int i = 0; i < Math.Min(list.Count, shown); i++)
            {
                var c = list[i];
                // The world cell is worked out before the closure is made, so each row centres on
                // its own gate.
                int gx = FounderX + c.X, gz = FounderZ + c.Z;
                GmTools.ListRow(_w, x, ly, 410f, Icon.Door, $"GATE {i + 1}", $"{c.X}, {c.Z}",
                    false, null, true);
                _w.Hot(x, ly, 410f, 28f, () => CentreEditOn(gx, gz));
                ly += 28;
            }
            if (list.Count > shown)
                _w.Label(x + 14, ly + 8, 1, $"AND {list.Count - shown} MORE", Widgets.Dim);
        }

        float px = panel.FormX, pw = panel.FormW - 10;
        float py = GmTools.Group(_w, px, panel.Row, pw, "THE GATES");
        py = GmTools.ReadOnly(_w, px, py, pw, "GATES", list.Count.ToString(), $"OF {rules.MaxWallGates}");
        py = GmTools.ReadOnly(_w, px, py, pw, "THEY COST", "NOTHING", "");
        py = GmTools.ReadOnly(_w, px, py, pw, "LEAVES ARE", "OPEN TO ALL", "");

        if (WallCheckNow() is { } gfail)
        {
            py += 6;
            foreach (string line in Wrap(gfail.Words, (int)((pw - 24) / 6f)))
            {
                _w.Label(px + 12, py + 4, 1, line, Widgets.DangerText);
                py += 14;
            }
        }
        py += 8;
        foreach (string line in new[] {
            "CLICK THE WALL: THE GATE SNAPS TO THE",
            "LINE WITHIN NINE CELLS. RIGHT-CLICK LIFTS",
            "THE GATE NEAREST THE POINTER.",
            "A GATEHOUSE IS FIFTEEN CELLS LONG; TWO",
            "GATES STAND TEN CELLS APART AT THE LEAST.",
            "A WALL THAT SHUTS GROUND IN NEEDS A GATE."})
        {
            _w.Label(px + 12, py + 4, 1, line, Widgets.Dim);
            py += 14;
        }
        panel.Row = py + 8;
    }

    partial void WallGatePointer(in EditPointer pointer, ref bool handled)
    {
        if (!pointer.OnLand) return;
        switch (pointer.Kind)
        {
            case EditPointerKind.Up when !pointer.Dragged:
                MarkGate(pointer.X, pointer.Z);
                break;
            case EditPointerKind.Right:
                LiftGate(pointer.X, pointer.Z);
                break;
        }
    }

    partial void WallGateGhost()
    {
        if (_hover is not { } cell) return;
        _reason = GateVerdict(cell.X, cell.Z);
        // Where a gate would stand if the pointer were clicked now.
        var gate = _gateGhostCell;
        // Red when the verdict refuses it.
        var gateInk = _reason == null ? GateGhostFill : GhostRed with { W = 0.55f };
        if (gate is { } g)
        {
            PoiPieces.AddBox(Pieces, g.X - 1, GroundE(g.X + 0.5f, g.Z + 0.5f), g.Z - 1, 3f, 15f, 3f,
                gateInk);
            return;
        }
        // No gate spot in reach: a thin red marker at the pointer.
        PoiPieces.AddBox(Pieces, cell.X + 0.3f, GroundE(cell.X + 0.5f, cell.Z + 0.5f), cell.Z + 0.3f, 0.4f, 3f, 0.4f,
            GhostRed with { W = 0.6f });
    }

    // ═════════════════════════════ WALLS ════════════════════════════════════

    /// <summary>
    /// The walls to draw, converted once per plan instead of once per frame.
    /// </summary>
    private IReadOnlyList<WallPiece> WallsNow()
    {
        if (_wallPiecesFor != _planVersion)
        {
            _wallPieces = WallLine.Pieces(_editRecord, _work, _edit.Host.Rules);
            _wallPiecesFor = _planVersion;
        }
        return _wallPieces;
    }

    /// <summary>
    /// The plan's own verdict (<see cref="HomesteadPlacement.CheckWalls"/>),
    /// settled once per plan. Null while the roads could not be surveyed.
    /// </summary>
    private PlacementFailure? WallCheckNow()
    {
        // Keyed on the context as well as the plan version, so a rebuilt index re-runs the check
        // even when the plan did not move.
        if (_wallCheckFor == (_planVersion, _ctxMade) ) return _wallCheck;
        _wallCheck = _strokesFailed ? null : HomesteadPlacement.CheckWalls(IndexNow(), _work);
        _wallCheckFor = (_planVersion, _ctxMade);
        return _wallCheck;
    }

    /// <summary>
    /// Editor cell to the plan's own frame (the footprint, the gates and every
    /// saved stroke are relative to the founding corner).
    /// </summary>
    private (int X, int Z) Relative(int x, int z) => (x - FounderX, z - FounderZ);

    /// <summary>Centres the office's view on a cell.</summary>
    private void CentreEditOn(int x, int z) => View.CentreOn(x, z, GroundE(x, z));

    private static string StoneRateWords(HomesteadRules rules) =>
        rules.WallStonePerCell.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);

    private int? WallLineStone()
    {
        if (_wallFrom is null || _hover is not { } to || WallVerdict(to.X, to.Z) is not null) return null;
        // The small epsilon keeps a float product such as 12.0000000001 from rounding up to 13;
        // the Min keeps a huge line from overflowing int.
        return (int)Math.Min(int.MaxValue, Math.Ceiling(_wallGhostNew * _edit.Host.Rules.WallStonePerCell - 1e-9));
    }

    /// <summary>
    /// Draws a set of wall cells as a ribbon, one line per run, skipping short
    /// runs that are off screen.
    /// </summary>
    private void DrawWallRibbon(RunSet cells, Vector4 ink, float thickness = 3f, float lift = 1f)
    {
        foreach (var run in cells.Runs)
        {
            // Long runs are always drawn, since their midpoint may be off screen while part of
            // them shows.
            if (!OnScreen(run.X0 + run.Len * 0.5f, run.Z + 0.5f) && run.Len < 600) continue;
            EditLine(run.X0, run.Z + 0.5f, run.X0 + run.Len, run.Z + 0.5f, thickness, ink, lift);
        }
    }

    /// <summary>
    /// Lays the wall shown by the ghost up to this cell and moves the pen there.
    /// </summary>
    private bool LayWall(int x, int z)
    {
        if (!EditLive) return false;
        if (_strokesFailed)
        {
            Banner("THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN", 6d);
            return false;
        }
        if (WallVerdict(x, z) is { } why)
        {
            Banner(why, 6d);
            return false;
        }

        // The ghost cells are taken as they stand, so the laid wall is exactly what the ghost
        // showed.
        var cells = _wallGhostCells.Select(c => Relative(c.Item1, c.Item2)).ToList();
        var walls = WallLine.Added(_work.Walls, cells);
        // Laying a wall over suspended cells takes them out of the suspended list, so a cell is
        // not held in both lists.
        var suspended = WallLine.Removed(_work.SuspendedWalls, cells);
        // Without a change no snapshot is taken, but the pen still moves.
        if (!walls.SequenceEqual(_work.Walls) || !suspended.SequenceEqual(_work.SuspendedWalls))
        {
            Snapshot();
            _work.Walls = walls;
            _work.SuspendedWalls = suspended;
            Changed();
        }
        _wallFrom = (x, z);
        // The pen remembers the plan version it was set at, alongside its cell.
        _wallPenVersion = _planVersion;
        return true;
    }

    /// <summary>
    /// Lifts the wall between the pen and this cell, drops the gates no longer
    /// on a standing wall, and moves the pen there.
    /// </summary>
    private bool LiftWall(int x, int z)
    {
        if (!EditLive) return false;
        var rules = _edit.Host.Rules;
        // With no pen set the span check is skipped and Cells is handed a null start.
        if (_wallFrom is { } pen && WallLine.StepsBetween(pen, (x, z)) > rules.Span)
        {
            Banner(TooLongWords, 6d);
            return false;
        }

        var cells = WallLine.Cells(_wallFrom, (x, z), rules.Span)
            .Select(c => Relative(c.Item1, c.Item2))
            .ToList();
        var walls = WallLine.Removed(_work.Walls, cells);
        var suspended = WallLine.Removed(_work.SuspendedWalls, cells);
        if (!walls.SequenceEqual(_work.Walls) || !suspended.SequenceEqual(_work.SuspendedWalls))
        {
            Snapshot();
            _work.Walls = walls;
            _work.SuspendedWalls = suspended;
            // Gates survive only within three cells of a wall that still stands, whether laid or
            // suspended; the runs are in the plan's frame, which is why the offsets are zero.
            var standing = RunSet.Union(new[] { RunSet.FromRuns(walls, 0, 0), RunSet.FromRuns(suspended, 0, 0) });
            _work.WallGates = _work.WallGates.Where(g => WallLine.Near(standing, g.X, g.Z, 3)).ToList();
            Changed();
        }
        _wallFrom = (x, z);
        _wallPenVersion = _planVersion;
        return true;
    }

    // ═══════════════════════════════ GATES ══════════════════════════════════

    /// <summary>
    /// The verdict on a gate at this point, kept per (cell, plan) so it is
    /// worked out once when the point changes, not every frame. Also keeps the
    /// wall cell the gate would stand on.
    /// </summary>
    private string? GateVerdict(int x, int z)
    {
        // The context stamp is in the key so a rebuilt index gives a fresh verdict for the same
        // cell and plan.
        var want = (x, z, _planVersion, _ctxMade);
        if (_gateGhostFor == want) return _gateGhostReason;
        // Cleared first so that any refusal leaves no cell behind for MarkGate to use.
        _gateGhostCell = null;
        var index = IndexNow();
        if (_strokesFailed)
        {
            // With the roads unsurveyed the index's walls cannot be trusted,
            // so say why instead.
            _gateGhostReason = "THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN";
        }
        else if (index.Walls.IsEmpty)
        {
            _gateGhostReason = "DRAW THE WALL FIRST - A GATE NEEDS A WALL TO GO THROUGH";
        }
        else if (WallLine.NearestCell(index.Walls, x, z, 9) is not { } cell)
        {
            _gateGhostReason = "A GATE GOES ON THE WALL - CLICK THE LINE";
        }
        else
        {
            _gateGhostCell = cell;
            var relative = new Cell(cell.X - FounderX, cell.Z - FounderZ);
            // A duplicate gate is refused here before the placement check is asked.
            _gateGhostReason = _work.WallGates.Contains(relative)
                ? "THERE IS A GATE THERE ALREADY"
                : HomesteadPlacement.CheckGate(index, _work, relative);
        }
        _gateGhostFor = want;
        return _gateGhostReason;
    }

    private bool MarkGate(int x, int z)
    {
        if (!EditLive) return false;
        // The verdict and the cell come from one cached answer.
        var verdict = GateVerdict(x, z);
        // A null verdict without a cell is still refused, so a gate is never marked with no wall
        // cell under it.
        if (verdict is not null || _gateGhostCell is not { } cell)
        {
            Banner(verdict ?? "A GATE GOES ON THE WALL - CLICK THE LINE", 6d);
            return false;
        }

        Snapshot();
        // A NEW list, never an edit of the old one.
        var relative = new Cell(cell.X - FounderX, cell.Z - FounderZ);
        // Sized for one more, as the old gates plus the new one.
        var gates = new List<Cell>(_work.WallGates.Count + 1);
        gates.AddRange(_work.WallGates);
        gates.Add(relative);
        _work.WallGates = gates;
        Changed();
        // Dropped so the next hover re-judges the cell, which now holds a gate.
        _gateGhostFor = null;
        return true;
    }

    private bool LiftGate(int x, int z)
    {
        if (!EditLive) return false;
        var cells = _work.WallGates
            .Select(g => (X: FounderX + g.X, Z: FounderZ + g.Z))
            .ToList();
        // A negative hit means no gate lies within nine cells of the point.
        var hit = WallLine.NearestGate(cells, x, z, 9);
        if (hit < 0) return false;

        Snapshot();
        // Filtered by index, so only the one gate found is lifted even when two share a cell.
        _work.WallGates = _work.WallGates.Where((_, i) => i != hit).ToList();
        Changed();
        _gateGhostFor = null;
        return true;
    }
}
