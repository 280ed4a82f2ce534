/*
 * Clear-trees tool: it keeps the draft's TreeClear runs, draws them, shows the brush under the
 * pointer, and paints or erases with the pointer. A press opens a stroke and each move paints the
 * straight cell line from the last pointer cell, so fast drags leave no gaps. PaintTrees stamps
 * the brush square, clipped to owned land, along that path and merges it into TreeClear. It takes
 * one Snapshot per stroke. TreesNow caches the world-frame cells per _planVersion for the draw
 * pass, the pane and the cell count. The draw pass also ends a stroke whose drag has stopped.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal sealed partial class HomesteadScreen
{
    // ------------------------------------------------------------------
    // Clear trees - paint over wild growth to keep it off that ground,
    // drag to clear a strip, right-click to let one cell grow back.
    // ------------------------------------------------------------------
    partial void ClearTreesAvailable(ref bool available) => available = true;

    partial void ClearTreesDraw()
    {
        // A stroke that outlived its drag is ended here.
        if (_treeStroke && !_toolDragging) EndTreeStroke();
        // On real land the ground this edit would give back is washed first; it still shows when
        // nothing stays cleared.
        if (_real) WashRemoved(_editRecord.Plan.TreeClear, _work.TreeClear);

        // The cleared ground, live as the pointer moves.
        var cleared = TreesNow();

        // How many slabs the strip draws at a given slab length.
        long StripsAt(int by) { long s = 0; foreach (var r in cleared.Runs) s += (r.Len + by - 1) / by; return s; }
        if (cleared.IsEmpty) return;

        // Real land gets one terrain-following wash per run, so the slab cutting below is skipped.
        if (_real)
        {
            // One wash per run, tied to the terrain.
            var ink = TreeClearInk with { W = _tool == EditTool.ClearTrees ? 0.40f : 0.20f };
            foreach (var r in cleared.Runs) WashLandReal(r.X0, r.Z, r.X0 + r.Len, r.Z + 1, ink);
            return;
        }
        // Coarser slabs as the strip grows, until it draws no more than 6,000.
        int by2 = 16;
        while (by2 < 4096 && StripsAt(by2) > 6_000) by2 *= 2;
        // Slab length example: one run of 200,000 cells makes 12,500 slabs at 16 and 6,250 at 32,
        // so by2 doubles to 64 (3,125 slabs).
        var inkC = TreeClearInk with { W = _tool == EditTool.ClearTrees ? 0.40f : 0.18f };
        var vp = View.Viewport;
        // One buffer for every slab.
        var qq = new Vector2[4];
        foreach (var run in cleared.Runs)
        {
            // Each run is cut into slabs of by2 cells along X.
            for (int ox = 0; ox < run.Len; ox += by2)
            {
                // The last slab stops at the run's end: with Len 40 and by2 16, the slabs cover
                // 0-16, 16-32 and 32-40.
                int x0 = run.X0 + ox, x1 = run.X0 + Math.Min(run.Len, ox + by2);
                // Corners go round the slab in order, lifted 0.30 above the ground, so they form a
                // simple quad for clipping.
                qq[0] = OnLandE(x0, run.Z, 0.30f); qq[1] = OnLandE(x1, run.Z, 0.30f);
                qq[2] = OnLandE(x1, run.Z + 1, 0.30f); qq[3] = OnLandE(x0, run.Z + 1, 0.30f);
                // Off-screen slabs are skipped whole.
                float bx0 = MathF.Min(MathF.Min(qq[0].X, qq[1].X), MathF.Min(qq[2].X, qq[3].X));
                float bx1 = MathF.Max(MathF.Max(qq[0].X, qq[1].X), MathF.Max(qq[2].X, qq[3].X));
                float by0 = MathF.Min(MathF.Min(qq[0].Y, qq[1].Y), MathF.Min(qq[2].Y, qq[3].Y));
                float by1 = MathF.Max(MathF.Max(qq[0].Y, qq[1].Y), MathF.Max(qq[2].Y, qq[3].Y));
                // A slab whose screen bounding box misses the viewport cannot show.
                if (bx1 < vp.X || bx0 > vp.X + vp.W || by1 < vp.Y || by0 > vp.Y + vp.H) continue;
                // When all four corners are in view the quad is drawn as it is, with no clipping
                // cost.
                if (View.Holds(qq[0]) && View.Holds(qq[1]) && View.Holds(qq[2]) && View.Holds(qq[3]))
                    _w.Ui.Polygon(qq[0], qq[1], qq[2], qq[3], inkC);
                else
                {
                    // A slab partly outside the view: only its clipped part is drawn.
                    var held = View.ClipPolygon(qq);
                    // The clipped polygon is drawn as a fan from its first vertex; each triangle
                    // goes as a quad whose last corner repeats.
                    for (int i = 1; i + 1 < held.Count; i++) _w.Ui.Polygon(held[0], held[i], held[i + 1], held[i + 1], inkC);
                }
            }
        }
    }

    partial void ClearTreesPanel(EditPanel panel)
    {
        float x = panel.LibX;
        GmTools.Heading(_w, x, GmTools.HeadY, 420f, "THE BRUSH", $"{TreeSide} X {TreeSide}");

        // A click picks the brush size.
        GmTools.Search(_w, x, GmTools.SearchY, 420f, "PICK A SIZE", "", null);
        GmTools.ListGround(_w, x, GmTools.ListY, 420f, GmTools.ListH);
        float ly = GmTools.ListY;
        // Rows list TreeBrushes by index; _treeBrush stores the index, and TreeSide clamps it
        // before use.
        for (int i = 0; i < TreeBrushes.Length; i++)
        {
            int index = i;
            GmTools.ListRow(_w, x, ly, 410f, Icon.Carve,
                $"{TreeBrushes[i]} X {TreeBrushes[i]}",
                TreeBrushes[i] == 1 ? "1 CELL" : $"{TreeBrushes[i] * TreeBrushes[i]} CELLS",
                i == _treeBrush, null, true);
            _w.Hot(x, ly, 410f, 28f, () => { _treeBrush = index; });
            ly += 28;
        }

        float px = panel.FormX, pw = panel.FormW - 10;
        float py = GmTools.Group(_w, px, panel.Row, pw, "CLEAR TREES");
        // The count comes from the cached draft cells, so it moves with unsaved painting.
        py = GmTools.ReadOnly(_w, px, py, pw, "CLEARED", $"{TreesNow().Cells}", "CELLS");
        py = GmTools.ReadOnly(_w, px, py, pw, "IT COSTS", "NOTHING", "");
        py = GmTools.Toggle(_w, px, py, pw, "THE BRUSH", !_treeErase,
            () => { _treeErase = !_treeErase; }, "PAINT", "ERASE", "", false, true);

        py += 8;
        foreach (string line in new[] {
            "PAINT OVER THE TREES YOU DO NOT WANT: THE",
            "WILD GROWTH IS KEPT OFF THAT GROUND. ERASE",
            "OR RIGHT-CLICK LETS IT GROW BACK.",
            "TREES ELSEWHERE STAY WHERE NATURE PUT",
            "THEM. EVERY PIECE YOU PLACE CLEARS ITS OWN",
            "GROUND. NOTHING CAN BE PLANTED HERE."})
        {
            _w.Label(px + 12, py + 4, 1, line, Widgets.Dim);
            py += 14;
        }
        panel.Row = py + 8;
    }

    partial void ClearTreesPointer(in EditPointer pointer, ref bool handled)
    {
        switch (pointer.Kind)
        {
            // A press starts a stroke: clearing the snapshot flag lets the stroke's first real
            // change take one undo snapshot. _treeLast anchors the next move's line.
            case EditPointerKind.Down when pointer.OnLand:
                handled = true;
                _treeStroke = true;
                _treeSnapshotted = false;
                _treeLast = (pointer.X, pointer.Z);
                PaintTrees(new[] { (pointer.X, pointer.Z) }, _treeErase);
                break;
            case EditPointerKind.Move when pointer.OnLand && _treeStroke:
                // With no anchor the move paints nothing.
                if (_treeLast is { } from)
                {
                    PaintTrees(WallLine.Cells(from, (pointer.X, pointer.Z), int.MaxValue), _treeErase);
                    _treeLast = (pointer.X, pointer.Z);
                }
                break;
            case EditPointerKind.Up:
                EndTreeStroke();
                break;
            // A right-click is one erasing stamp with its own undo step. The flag is cleared
            // before it so it snapshots, and after it so the next stroke snapshots too.
            case EditPointerKind.Right when pointer.OnLand:
                _treeSnapshotted = false;
                PaintTrees(new[] { (pointer.X, pointer.Z) }, true);
                _treeSnapshotted = false;
                break;
        }
    }

    /// <summary>The brush where a click would clear: its edge, and the parts of it that lie on owned land.</summary>
    partial void ClearTreesGhost()
    {
        if (_hover is not (int bx, int bz))
            return;
        // Example: side 3 gives half 1, covering bx-1 to bx+1; side 4 gives half 2, covering bx-2
        // to bx+1.
        int side = TreeSide, half = side / 2;
        RectI brush = new RectI(bx - half, bz - half, bx - half + side - 1, bz - half + side - 1);
        List<RectI> own = OnOwnedLand(brush);
        // The owned area is summed in long, then compared with side squared: the edge is green
        // only when the whole brush lies on owned land.
        long onLand = own.Sum(p => (long)(p.MaxX - p.MinX + 1) * (p.MaxZ - p.MinZ + 1));
        if (onLand == 0)
            _reason = "THE BRUSH IS OFF YOUR LAND";
        EditEdge(brush.MinX, brush.MinZ, brush.MaxX + 1, brush.MaxZ + 1, 1.5f, onLand == (long)side * side ? GhostGreen : Rendering.Widgets.DangerText);
        foreach (RectI p in own)
            EditEdge(p.MinX, p.MinZ, p.MaxX + 1, p.MaxZ + 1, 2.5f, _treeErase ? Rendering.Widgets.WarnText : GhostGreen);
    }

    // ═════════════════════════════ TREES ════════════════════════════════════

    private int TreeSide => TreeBrushes[Math.Clamp(_treeBrush, 0, TreeBrushes.Length - 1)];

    /// <summary>The cleared cells in world coordinates, rebuilt once per plan.</summary>
    private RunSet TreesNow()
    {
        // The world-frame set is rebuilt only when _planVersion differs from the version it was
        // built for.
        if (_treeWorldFor != _planVersion)
        {
            _treeWorld = RunSet.FromRuns(_work.TreeClear, FounderX, FounderZ);
            _treeWorldFor = _planVersion;
        }
        return _treeWorld;
    }

    /// <summary>
    /// The parts of <paramref name="rect"/> that lie on squares the homestead
    /// owns, one rectangle per owned square it touches.
    /// </summary>
    private List<RectI> OnOwnedLand(RectI rect)
    {
        var index = IndexNow();
        long span = index.Span;
        var parts = new List<RectI>();
        // Square indices run relative to the founder with floor division, so cells just west or
        // north of the founder land in square -1.
        long fromX = FloorDivide((long)rect.MinX - index.FounderX, span);
        long toX = FloorDivide((long)rect.MaxX - index.FounderX, span);
        long fromZ = FloorDivide((long)rect.MinZ - index.FounderZ, span);
        long toZ = FloorDivide((long)rect.MaxZ - index.FounderZ, span);
        for (long lz = fromZ; lz <= toZ; lz++)
        {
            for (long lx = fromX; lx <= toX; lx++)
            {
                // Indices that cannot fit a short Lattice key are skipped.
                if (lx < short.MinValue || lx > short.MaxValue || lz < short.MinValue || lz > short.MaxValue) continue;
                if (!index.Owned.Contains(new Lattice((short)lx, (short)lz))) continue;
                long x0 = index.FounderX + lx * span;
                long z0 = index.FounderZ + lz * span;
                // Each owned square is intersected with the rectangle. The bounds come from the
                // rectangle or the square, so the casts back to int stay in range.
                int minX = (int)Math.Max(rect.MinX, x0);
                int maxX = (int)Math.Min(rect.MaxX, x0 + span - 1);
                int minZ = (int)Math.Max(rect.MinZ, z0);
                int maxZ = (int)Math.Min(rect.MaxZ, z0 + span - 1);
                if (minX <= maxX && minZ <= maxZ)
                    parts.Add(new RectI(minX, minZ, maxX, maxZ));
            }
        }
        return parts;
    }

    /// <summary>
    /// Rounds toward negative infinity for a positive divisor: -1/16 gives -1, -16/16 gives -1,
    /// -17/16 gives -2.
    /// </summary>
    private static long FloorDivide(long value, long by) =>
        value < 0 ? -((-value + by - 1) / by) : value / by;

    /// <summary>The brush's square at a cell, clipped to owned land, as runs in the plan's frame.</summary>
    private List<CellRun> StampAt(int x, int z)
    {
        int side = TreeSide;
        int half = side / 2;
        var runs = new List<CellRun>();
        foreach (var rect in OnOwnedLand(new RectI(x - half, z - half, x - half + side - 1, z - half + side - 1)))
        {
            // Each row of a clipped rectangle becomes one run, shifted into the plan's
            // founder-relative frame.
            for (int rz = rect.MinZ; rz <= rect.MaxZ; rz++)
                runs.Add(new CellRun(rz - FounderZ, rect.MinX - FounderX, rect.MaxX - rect.MinX + 1));
        }
        return runs;
    }

    private void PaintTrees(IReadOnlyList<(int X, int Z)> path, bool erase)
    {
        var rules = _edit.Host.Rules;
        // Stamps fall every half side along the path, plus the last cell. Example: side 5 stamps
        // at path indices 0, 2, 4 and the end; side 1 stamps every cell.
        int every = Math.Max(1, TreeSide / 2);
        var stamps = new List<CellRun>();
        for (int i = 0; i < path.Count; i++)
        {
            if (i % every == 0 || i == path.Count - 1)
                stamps.AddRange(StampAt(path[i].X, path[i].Z));
        }
        // A path wholly off owned land changes nothing and takes no snapshot.
        if (stamps.Count == 0) return;

        var next = erase ? WallLine.Erased(_work.TreeClear, stamps) : WallLine.Painted(_work.TreeClear, stamps);
        // A result over the rules' run limit is refused whole, and the draft stays as it was.
        if (next.Count > rules.MaxRuns)
        {
            Banner("THIS LAND HOLDS AS MUCH AS IT MAY", 6d);
            return;
        }
        // An unchanged result returns before Snapshot, so repainting cleared ground adds no undo
        // step.
        if (next.SequenceEqual(_work.TreeClear)) return;

        if (!_treeSnapshotted)
        {
            Snapshot();
            _treeSnapshotted = true;
        }
        // The draft is replaced only after the snapshot, so undo restores the runs as they were
        // before this stroke.
        _work.TreeClear = next;
        Changed();
    }

    private void EndTreeStroke()
    {
        // Clearing _treeLast stops later moves from painting until a new press.
        _treeStroke = false;
        _treeSnapshotted = false;
        _treeLast = null;
    }
}
