namespace Belnozo.Core;

using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

/// <summary>The roads tool: a brush over your own ground. The press lays or erases the road under the
/// cursor, and dragging keeps stroking while the hand moves.</summary>
internal sealed partial class HomesteadScreen
{
    /// <summary>True while the road hand is actually being worked: open, and the press still down.</summary>
    private bool RoadBrushDown => _roadOpen && _toolDragging;

    /// <summary>The road state is only good for the edit it was read from: when another edit is opened,
    /// the brush, the cached sets and the advice start over.</summary>
    private void RoadSessionCheck()
    {
        // The same edit keeps its state; only opening a different edit starts it over.
        if (ReferenceEquals(_roadSession, _edit)) return;
        _roadSession = _edit;
        _roadOpen = false;
        _roadLast = null;
        _roadSnapped = false;
        // -1 matches no plan version, so each cache is rebuilt on its next read.
        _roadSetFor = _roadRectsFor = _roadAdviceFor = _roadAdviceAsked = -1;
        _roadAdvice = RoadAdvice.None;
        _roadAdviceTask = null;
    }

    /// <summary>The drawn roads as a working set, kept until the plan changes.</summary>
    private RunSet RoadWorldSet()
    {
        if (_roadSet == null || _roadSetFor != _planVersion)
        {
            _roadSet = RunSet.FromRuns(_work.Roads, FounderX, FounderZ);
            _roadSetFor = _planVersion;
        }
        return _roadSet;
    }

    /// <summary>The drawn roads as few rectangles as the runs allow: a run with the same start and
    /// length as the one on the row before extends that rectangle, so a long road costs a handful of
    /// rectangles, not one per row. Kept until the plan changes.</summary>
    private List<RectI> RoadRectangles()
    {
        if (_roadRectsFor == _planVersion) return _roadRects;
        var rects = new List<RectI>();
        var open = new Dictionary<(int X, int Len), int>();
        foreach (var run in RoadWorldSet().Runs)
        {
            var key = (run.X0, run.Len);
            // A run joins a rectangle only when that rectangle ended on the row just before; a gap
            // of one row starts a new one.
            if (open.TryGetValue(key, out var at) && rects[at].MaxZ == run.Z - 1)
            {
                var rect = rects[at];
                rects[at] = rect with { MaxZ = run.Z };
            }
            else
            {
                // The key now points at the newest rectangle for this start and length, so a later
                // matching run extends that one.
                open[key] = rects.Count;
                rects.Add(new RectI(run.X0, run.Z, run.X0 + run.Len - 1, run.Z));
            }
        }
        _roadRects = rects;
        _roadRectsFor = _planVersion;
        return rects;
    }

    /// <summary>One stroke of the brush from the last cell to the one under the pointer. Erasing takes
    /// the stroke's cells out of the roads; laying adds only the cells the rules allow, and the first
    /// refusal is shown as a banner. A result past the land's road limits is refused whole. The first
    /// stroke of a press snapshots, so the one press is one undo.</summary>
    private void RoadStroke(int x, int z, bool erase)
    {
        // The first stroke of a press starts and ends on the same cell, so it paints just the
        // brush there.
        var from = _roadLast ?? (x, z);
        _roadLast = (x, z);
        var stroke = HomesteadRoads.SetOf(HomesteadRoads.Stroke(from, (x, z), _roadBrush));
        var before = RoadWorldSet();
        var runs = new List<CellRun>();
        string? refusal = null;
        if (erase)
        {
            RunSet.Difference(before, stroke, runs, new List<CellRun>());
        }
        else
        {
            runs.AddRange(before.Runs);
            var added = new List<CellRun>();
            // Only cells not already road are checked, so old road is never refused again.
            RunSet.Difference(stroke, before, added, new List<CellRun>());
            var index = IndexNow();
            foreach (var run in added)
            {
                var start = -1;
                for (int n = 0; n < run.Len; n++)
                {
                    var words = HomesteadPlacement.RoadCellWords(index, run.X0 + n, run.Z);
                    if (words == null)
                    {
                        if (start < 0) start = n;
                    }
                    else
                    {
                        // Only the first refusal is kept for the banner; the cells around it are
                        // still laid.
                        refusal ??= words;
                        if (start >= 0)
                        {
                            // The allowed cells before a refused one are closed off as their own
                            // run, so one refused cell splits a run in two.
                            runs.Add(new CellRun(run.Z, run.X0 + start, n - start));
                            start = -1;
                        }
                    }
                }
                if (start >= 0) runs.Add(new CellRun(run.Z, run.X0 + start, run.Len - start));
            }
        }
        // The runs are already in world cells, so no offset is needed here.
        var set = RunSet.FromRuns(runs, 0, 0);
        // A stroke that changes nothing takes no undo step and marks no change.
        if (set.SameAs(before))
        {
            if (refusal != null) Banner(refusal);
            return;
        }
        var shifted = new List<CellRun>();
        foreach (var run in set.Runs)
            shifted.Add(new CellRun(run.Z - FounderZ, run.X0 - FounderX, run.Len));
        var rules = _edit!.Host.Rules;
        // Erasing may split runs, so it is refused only when it ends with more runs than both the
        // limit and the runs there were already.
        if (erase ? shifted.Count > Math.Max(rules.MaxRuns, _work.Roads.Count)
                  : RoadOverTheBook(shifted.Count, set.Cells, rules))
        {
            Banner("THIS LAND HOLDS AS MUCH ROAD AS IT MAY");
            return;
        }
        // Only the first stroke that changes anything in a press takes a snapshot, so the whole
        // press is one undo.
        if (!_roadSnapped)
        {
            Snapshot();
            _roadSnapped = true;
        }
        _work.Roads = shifted;
        Changed();
        if (refusal != null) Banner(refusal);
    }

    /// <summary>Whether this much road is more than the rules allow: more runs than
    /// <see cref="HomesteadRules.MaxRuns"/>, or more cells than <see cref="HomesteadPlacement.RoadCellsMost"/>.</summary>
    internal static bool RoadOverTheBook(int runs, long cells, HomesteadRules rules)
        => runs > rules.MaxRuns || cells > HomesteadPlacement.RoadCellsMost(rules);

    /// <summary>Takes all the road up as one undoable step.</summary>
    private void RoadTakeAllUp()
    {
        if (!EditLive || _work.Roads.Count == 0) return;
        Snapshot();
        _work.Roads = new List<CellRun>();
        Changed();
    }

    /// <summary>The tiles a rectangle set needs at one tile size.</summary>
    private static long RoadTiles(List<RectI> rects, int tile)
    {
        long tiles = 0;
        foreach (var r in rects)
            tiles += (long)((r.MaxX - r.MinX) / tile + 1) * (long)((r.MaxZ - r.MinZ) / tile + 1);
        return tiles;
    }

    /// <summary>Whether a region's corners and middle, projected onto the screen, reach into the frame
    /// with a small margin.</summary>
    private bool RoadOnScreen(RectI rect)
    {
        var (itx, ity, itw, ith) = View.Viewport;
        var points = new Vector2[]
        {
            OnLandE(rect.MinX, rect.MinZ), OnLandE(rect.MaxX + 1, rect.MinZ),
            OnLandE(rect.MinX, rect.MaxZ + 1), OnLandE(rect.MaxX + 1, rect.MaxZ + 1),
            OnLandE((rect.MinX + rect.MaxX + 1) * 0.5f, (rect.MinZ + rect.MaxZ + 1) * 0.5f)
        };
        float minX = points.Min(p => p.X), maxX = points.Max(p => p.X);
        float minY = points.Min(p => p.Y), maxY = points.Max(p => p.Y);
        // The 40-unit margin keeps a region whose edge only just reaches the frame from being
        // dropped.
        return maxX >= itx - 40f && minX <= itx + itw + 40f && maxY >= ity - 40f && minY <= ity + ith + 40f;
    }

    /// <summary>One ink washed over a region, cut into <paramref name="tile"/> squares each drawn as one
    /// piece of ground, stopping when the quad budget runs low. In the real view the land is washed
    /// directly.</summary>
    private void RoadGroundTiles(RectI rect, int tile, Vector4 ink)
    {
        if (_real)
        {
            WashLandReal(rect.MinX, rect.MinZ, rect.MaxX + 1, rect.MaxZ + 1, ink);
            return;
        }
        for (int z = rect.MinZ; z <= rect.MaxZ; z += tile)
        for (int x = rect.MinX; x <= rect.MaxX; x += tile)
        {
            // Washing stops with 2000 quads still left, so the rest of the frame can still be
            // drawn.
            if (_w.Ui.QuadsLeft < 2000) return;
            RoadGroundRect(x, z, Math.Min(x + tile, rect.MaxX + 1), Math.Min(z + tile, rect.MaxZ + 1), ink, 0.25f);
        }
    }

    /// <summary>One ink over a ground rectangle: skipped when it is off the frame, drawn as one cell when
    /// it is wholly inside, and clipped to the frame otherwise.</summary>
    private void RoadGroundRect(float x0, float z0, float x1, float z1, Vector4 ink, float lift)
    {
        if (_real)
        {
            WashLandReal(x0, z0, x1, z1, ink);
            return;
        }
        var a = OnLandE(x0, z0, lift);
        var b = OnLandE(x1, z0, lift);
        var c = OnLandE(x0, z1, lift);
        var d = OnLandE(x1, z1, lift);
        var (itx, ity, itw, ith) = View.Viewport;
        var minX = MathF.Min(MathF.Min(a.X, b.X), MathF.Min(c.X, d.X));
        var maxX = MathF.Max(MathF.Max(a.X, b.X), MathF.Max(c.X, d.X));
        var minY = MathF.Min(MathF.Min(a.Y, b.Y), MathF.Min(c.Y, d.Y));
        var maxY = MathF.Max(MathF.Max(a.Y, b.Y), MathF.Max(c.Y, d.Y));
        // Every corner past one side of the frame means nothing of the rectangle shows.
        if (maxX < itx || minX > itx + itw || maxY < ity || minY > ity + ith) return;
        if (minX >= itx && maxX <= itx + itw && minY >= ity && maxY <= ity + ith)
        {
            TerrainPatch.EmitCell(_w.Ui, a, b, d, c, ink);
            return;
        }
        var clipped = View.ClipPolygon([a, b, d, c]);
        // The clipped outline is drawn as a fan from its first point, with each triangle passed
        // with its last point twice.
        for (int i = 1; i + 1 < clipped.Count; i++) _w.Ui.Polygon(clipped[0], clipped[i], clipped[i + 1], clipped[i + 1], ink);
    }

    /// <summary>The road advice over the land: a ring on each dead end and a square on each bend,
    /// drawn only where the frame shows them.</summary>
    private void RoadMarkers()
    {
        var advice = RoadAdviceNow();
        foreach (var (cx, cz) in advice.DeadEnds)
            if (OnScreen(cx + 0.5f, cz + 0.5f)) RoadMark(cx + 0.5f, cz + 0.5f, 3.5f, true);
        foreach (var (cx, cz) in advice.Bends)
            if (OnScreen(cx + 0.5f, cz + 0.5f)) RoadMark(cx + 0.5f, cz + 0.5f, 3.5f, false);
    }

    /// <summary>One marker traced as thin warning lines a small lift above the land: an octagon ring or
    /// a square around the point.</summary>
    private void RoadMark(float x, float z, float radius, bool ring)
    {
        var ink = Widgets.WarnText;
        var corners = ring
            ? new[] { (-1f, -0.4f), (-0.4f, -1f), (0.4f, -1f), (1f, -0.4f), (1f, 0.4f), (0.4f, 1f), (-0.4f, 1f), (-1f, 0.4f) }
            : new[] { (-1f, -1f), (1f, -1f), (1f, 1f), (-1f, 1f) };
        for (int i = 0; i < corners.Length; i++)
        {
            var (ax, az) = corners[i];
            var (bx, bz) = corners[(i + 1) % corners.Length];
            // The 1.2 lift keeps the lines above the washed ground, which sits at 0.25.
            var p = OnLandE(x + ax * radius, z + az * radius, 1.2f);
            var q = OnLandE(x + bx * radius, z + bz * radius, 1.2f);
            if (View.Clip(ref p, ref q)) _w.Ui.Line(p, q, 2f, ink);
        }
    }
}
