/*
 * Measures how the Farlands layer behaves as columns lie farther past the ragged border, and
 * reports the results as text and as a PNG. Measure runs two CensusPass grids for each bearing: a
 * fine one out to where t reaches 2,800 and a coarse one out to the outer disc. Each band's
 * statistics come from whichever pass covers it, and plate widths come from the coarse pass's
 * whole plates. A pass classifies every cell, buckets non-natural columns into BandStats through
 * FarBands, floods walker reach from the mainland twice, and gathers the plates that no edge cuts.
 * Ring samples the whole belt through hashed columns instead, and Format, FormatRing and Summary
 * turn BandStats into tables that Draw renders onto a FarlandsCanvas written with PngFile.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.World.Farlands;

/// <summary>An RGB buffer the census report is drawn into; the caller writes it out as a PNG.</summary>
internal sealed class FarlandsCanvas
{
    public readonly int Width, Height;
    /// <summary>
    /// Row-major, three bytes per pixel, so pixel (x, y) starts at (y * Width + x) * 3.
    /// </summary>
    public readonly byte[] Rgb;

    public FarlandsCanvas(int width, int height)
    {
        Width = width;
        Height = height;
        Rgb = new byte[width * height * 3];
    }

    /// <summary>
    /// Maps a 0..1 channel to a byte, rounding and clamping, so an out-of-range value such as 1.2
    /// (306) becomes 255 instead of wrapping.
    /// </summary>
    private static byte ToByte(float v) => (byte)Math.Clamp((int)MathF.Round(v * 255f), 0, 255);

    public void Fill(System.Numerics.Vector3 colour) => Rect(0, 0, Width, Height, colour);

    /// <summary>
    /// Fills the half-open box [x0, x1) by [y0, y1), clipped to the canvas, so callers may pass
    /// coordinates that run off any side.
    /// </summary>
    public void Rect(int x0, int y0, int x1, int y1, System.Numerics.Vector3 colour)
    {
        byte r = ToByte(colour.X), g = ToByte(colour.Y), b = ToByte(colour.Z);
        for (int y = Math.Max(y0, 0); y < Math.Min(y1, Height); y++)
        {
            for (int x = Math.Max(x0, 0); x < Math.Min(x1, Width); x++)
            {
                int o = (y * Width + x) * 3;
                Rgb[o] = r;
                Rgb[o + 1] = g;
                Rgb[o + 2] = b;
            }
        }
    }

    /// <summary>A hairline rectangle: top, bottom, left, right, each a pixel.</summary>
    public void Outline(int x0, int y0, int x1, int y1, System.Numerics.Vector3 colour)
    {
        // Each edge is a one-pixel Rect; the right and bottom edges sit just inside x1 and y1
        // because Rect excludes them.
        Rect(x0, y0, x1, y0 + 1, colour);
        Rect(x0, y1 - 1, x1, y1, colour);
        Rect(x0, y0, x0 + 1, y1, colour);
        Rect(x1 - 1, y0, x1, y1, colour);
    }

    /// <summary>One pixel blended over whatever is there.</summary>
    public void Blend(int x, int y, System.Numerics.Vector3 colour, float alpha)
    {
        // The unsigned casts turn negative coordinates into huge values, so a single comparison
        // rejects both sides of the canvas.
        if ((uint)x >= Width || (uint)y >= Height) return;
        int o = (y * Width + x) * 3;
        // Linear mix of the stored byte and the new colour: with alpha 0.25, a white pixel under
        // black becomes 0.75, which is 191.
        Rgb[o] = ToByte(Rgb[o] / 255f * (1f - alpha) + colour.X * alpha);
        Rgb[o + 1] = ToByte(Rgb[o + 1] / 255f * (1f - alpha) + colour.Y * alpha);
        Rgb[o + 2] = ToByte(Rgb[o + 2] / 255f * (1f - alpha) + colour.Z * alpha);
    }

    /// <summary>The size of a run of the 5x7 bitmap font at an integer scale, 6 columns a character.</summary>
    public static int TextWidth(string text, int scale) => text.Length * 6 * scale - scale;
    public static int TextHeight(int scale) => 7 * scale;

    public void Text(int x, int y, string text, int scale, System.Numerics.Vector3 colour)
    {
        byte r = ToByte(colour.X), g = ToByte(colour.Y), b = ToByte(colour.Z);
        foreach (char c in text)
        {
            // Each lit cell of the 5x7 glyph is drawn as a scale-by-scale block, clipped pixel by
            // pixel to the canvas.
            for (int row = 0; row < 7; row++)
                for (int col = 0; col < 5; col++)
                    if (BitmapFont.Lit(c, col, row))
                        for (int py = 0; py < scale; py++)
                            for (int px = 0; px < scale; px++)
                            {
                                int xx = x + col * scale + px, yy = y + row * scale + py;
                                if ((uint)xx >= Width || (uint)yy >= Height) continue;
                                int o = (yy * Width + xx) * 3;
                                Rgb[o] = r;
                                Rgb[o + 1] = g;
                                Rgb[o + 2] = b;
                            }
            // Advances by the same 6-column cell that TextWidth assumes, so Label's box matches
            // the drawn text.
            x += 6 * scale;
        }
    }

    /// <summary>A caption on a filled box, so it reads against whatever lies behind it.
    /// <paramref name="box"/> is the colour of that box.</summary>
    public void Label(int x, int y, string text, int scale, System.Numerics.Vector3 colour, System.Numerics.Vector3 box)
    {
        // The box runs from 2 pixels before the text to just past 2 pixels after it in each
        // direction, because Rect excludes its far edges; it is drawn before the text so the text
        // lands on top.
        Rect(x - 2, y - 2, x + TextWidth(text, scale) + 3, y + TextHeight(scale) + 3, box);
        Text(x, y, text, scale, colour);
    }
}

/// <summary>The census's bands: 14 bands of 200 from t 0 to t 2,800, then 2,800..3,600,
/// 3,600..4,800, 4,800..6,000, 6,000..7,000, and a last band from 7,000 that is unbounded.
/// ONE definition, shared by the measurement and the report.</summary>
internal static class FarBands
{
    /// <summary>
    /// Ascending lower edges: band b covers [Edges[b], Edges[b + 1]), and the last band has no
    /// upper edge. That makes 19 bands, with the first 14 at 200 wide.
    /// </summary>
    public static readonly int[] Edges =
    [
        0, 200, 400, 600, 800, 1000, 1200, 1400, 1600, 1800, 2000, 2200, 2400, 2600,
        2800, 3600, 4800, 6000, 7000,
    ];

    /// <summary>Bands below this index (t under 2,800) are read from the fine pass, the rest from
    /// the coarse one.</summary>
    public const int FineBands = 14;
    public static int Count => Edges.Length;

    public static int Of(float t)
    {
        // Negative t, a column still inside the border, belongs to no band.
        if (t < 0f) return -1;
        // Linear scan up the edges: t = 2,950 passes edge 2,800 (index 14) but not 3,600, so it
        // falls in band 14.
        int b = 0;
        while (b + 1 < Edges.Length && t >= Edges[b + 1]) b++;
        return b;
    }

    public static int Lo(int b) => Edges[b];
    /// <summary>
    /// The last band reports int.MaxValue as its upper edge, which is what makes it unbounded.
    /// </summary>
    public static int Hi(int b) => b + 1 < Edges.Length ? Edges[b + 1] : int.MaxValue;
    /// <summary>
    /// Fixed-width text so the band column lines up in every table, for example "  200..400  ", or
    /// "7000+" padded for the last band.
    /// </summary>
    public static string Label(int b) => b + 1 < Edges.Length ? $"{Edges[b],5}..{Edges[b + 1],-5}" : $"{Edges[b],5}+     ";
}

/// <summary>Column counts for one band: what the layer made there, the natural ground under it,
/// and how much of its plate area a walker reaches.</summary>
internal sealed class BandStats
{
    /// <summary>
    /// Each column counts once in Cols and in exactly one of the Kind tallies (Seam, Sky, Cut,
    /// Thin, or Plate); Attached and Hanging split Plate.
    /// </summary>
    public long Cols, Plate, Seam, Sky, Cut, Thin, Attached, Hanging;
    public long Sea, Stream, Pond, Mountain;
    public long Reach, BaseReach;
    public double LiftSum, ThickSum, TopSum;
    /// <summary>
    /// Start at the opposite extremes so that the first plate column sets both; a band with no
    /// plates keeps them, and the reports print them only when Plate is above zero.
    /// </summary>
    public int LiftMax = int.MinValue;
    public int LiftMin = int.MaxValue;

    /// <summary>
    /// Everything the layer left empty in the band: seams, dead sky plates, and columns that were
    /// cut or too thin.
    /// </summary>
    public long Void => Seam + Sky + Cut + Thin;
    /// <summary>
    /// Shares are of all columns in the band, and 0 for an empty band instead of dividing by zero.
    /// </summary>
    public double Share(long n) => Cols > 0 ? (double)n / Cols : 0.0;
    public double MeanLift => Plate > 0 ? LiftSum / Plate : 0.0;
    /// <summary>
    /// Thickness is averaged over hanging plates only, since attached plates (Floor 0) reach down
    /// to the ground.
    /// </summary>
    public double MeanThickness => Hanging > 0 ? ThickSum / Hanging : 0.0;

    public void Add(in FarColumn c, in FarNature n)
    {
        Cols++;
        // Sea, stream and pond are exclusive, in that priority, so a column flagged as both sea
        // and stream counts as sea only; Mountain is counted independently.
        if (n.Sea) Sea++;
        else if (n.Stream) Stream++;
        else if (n.Pond) Pond++;
        if (n.Mountain) Mountain++;
        switch (c.Kind)
        {
            case FarKind.Seam: Seam++; break;
            case FarKind.Sky: Sky++; break;
            case FarKind.Cut: Cut++; break;
            case FarKind.Thin: Thin++; break;
            // Every kind other than the four void kinds counts as plate; the callers shown filter
            // out Natural columns before calling Add.
            default:
                Plate++;
                if (c.Floor == 0) Attached++;
                else
                {
                    Hanging++;
                    // Thickness is top minus floor of a plate that hangs, for example Top 120 and
                    // Floor 90 gives 30.
                    ThickSum += c.Top - c.Floor;
                }
                LiftSum += c.Lift;
                TopSum += c.Top;
                if (c.Lift > LiftMax) LiftMax = c.Lift;
                if (c.Lift < LiftMin) LiftMin = c.Lift;
                break;
        }
    }

    /// <summary>
    /// Merges another band's counts into this one; the sums add and the extremes combine, so the
    /// merge order does not matter.
    /// </summary>
    public void Add(BandStats o)
    {
        Cols += o.Cols;
        Plate += o.Plate;
        Seam += o.Seam;
        Sky += o.Sky;
        Cut += o.Cut;
        Thin += o.Thin;
        Attached += o.Attached;
        Hanging += o.Hanging;
        Sea += o.Sea;
        Stream += o.Stream;
        Pond += o.Pond;
        Mountain += o.Mountain;
        Reach += o.Reach;
        BaseReach += o.BaseReach;
        LiftSum += o.LiftSum;
        ThickSum += o.ThickSum;
        TopSum += o.TopSum;
        LiftMax = Math.Max(LiftMax, o.LiftMax);
        LiftMin = Math.Min(LiftMin, o.LiftMin);
    }
}

/// <summary>One grid of columns along a bearing, from A0 out to A1 and Lateral to either side, at
/// Stride: band statistics, the walker's reach from the mainland, and the plates found whole.</summary>
internal sealed class CensusPass
{
    /// <summary>The largest height change a walker step may make, in voxels.</summary>
    public const int WalkStep = 3;

    /// <summary>
    /// Na and Nl are the grid's cell counts along the radius and across it; the cell index is i *
    /// Nl + j.
    /// </summary>
    public int Bearing, A0, A1, Lateral, Stride, Na, Nl;
    public long Sampled;
    public readonly BandStats[] Bands = new BandStats[FarBands.Count];
    /// <summary>
    /// Stays negative infinity when no plate cell is reachable in the pass.
    /// </summary>
    public float MaxReachT = float.NegativeInfinity;
    public float MaxBaseReachT = float.NegativeInfinity;
    /// <summary>(plate id, column count, mean t) of every plate found whole in this pass: no cell of
    /// it on the grid's edge or beside a mainland or out-of-disc cell.</summary>
    public readonly List<(int Plate, int N, float T)> Whole = [];

    // A bearing runs as (radius a = A0 + i*Stride, lateral l = -Lateral + j*Stride).
    private (int X, int Z) At(int i, int j)
    {
        // Radial distance and lateral offset are rotated onto world axes. For bearing 90, (a, l) =
        // (1000, 8) maps to (-8, 1000), so the grid runs up +z; any bearing other than 0, 90 or
        // 180 is treated as 270.
        int a = A0 + i * Stride, l = -Lateral + j * Stride;
        return Bearing switch
        {
            0 => (a, l),
            90 => (-l, a),
            180 => (-a, -l),
            _ => (l, -a),
        };
    }

    public static CensusPass Run(FarlandsHeight height, Func<int, int, FarNature> nature,
        int bearing, int a0, int a1, int lateral, int stride, int outer)
    {
        var p = new CensusPass { Bearing = bearing, A0 = a0, A1 = a1, Lateral = lateral, Stride = stride };
        // Integer division drops a partial last step: a0 1,000, a1 5,000 and stride 3 gives 1,333
        // rows.
        p.Na = (a1 - a0) / stride;
        p.Nl = (2 * lateral) / stride;
        for (int i = 0; i < FarBands.Count; i++) p.Bands[i] = new BandStats();
        int na = p.Na, nl = p.Nl;
        int cells = na * nl;
        // 0 outside the outer disc, 1 mainland, 2 plate, 3 void.
        var kind = new byte[cells];
        // Heights are stored as short to keep the per-cell arrays small. top is the walkable
        // surface: the natural height on mainland, the plate top on plates, and -1 on void.
        var top = new short[cells];
        var nat = new short[cells];   // the natural ground under each column
        var band = new sbyte[cells];
        var plate = new int[cells];
        // Squared radii are compared in double because an outer radius past about 46,000 would
        // overflow int when squared.
        double outer2 = (double)outer * outer;
        // Each worker keeps its own band statistics, folded in once the loop is done.
        var locals = new System.Collections.Concurrent.ConcurrentBag<BandStats[]>();
        // Rows run in parallel, and each worker fills its own BandStats array from the init
        // delegate, so no locking is needed inside the loop body.
        System.Threading.Tasks.Parallel.For(0, na,
            () =>
            {
                var l = new BandStats[FarBands.Count];
                for (int k = 0; k < l.Length; k++) l[k] = new BandStats();
                return l;
            },
            (i, _, local) =>
            {
                for (int j = 0; j < nl; j++)
                {
                    var (x, z) = p.At(i, j);
                    int c = i * nl + j;
                    // Cells outside the outer disc get kind 0, which the floods never enter and
                    // which marks a plate as cut by the edge.
                    if ((double)x * x + (double)z * z > outer2) { kind[c] = 0; band[c] = -1; plate[c] = -1; continue; }
                    var nt = nature(x, z);
                    var col = height.At(x, z, nt);
                    nat[c] = (short)nt.Height;
                    // A Natural column is mainland, the flood's source; it gets no band or plate.
                    if (col.Kind == FarKind.Natural) { kind[c] = 1; top[c] = (short)nt.Height; band[c] = -1; plate[c] = -1; continue; }
                    int b = FarBands.Of(col.T);
                    band[c] = (sbyte)b;
                    plate[c] = col.PlateId;
                    // Only non-natural columns inside the disc are counted into the band for their
                    // t.
                    local[b].Add(col, nt);
                    if (col.Kind == FarKind.Plate) { kind[c] = 2; top[c] = (short)col.Top; }
                    else { kind[c] = 3; top[c] = -1; }
                }
                return local;
            },
            local => { locals.Add(local); });
        // Runs after Parallel.For returns, so every worker's array is in the bag before it is
        // folded into the pass's Bands.
        foreach (var local in locals)
            for (int b = 0; b < FarBands.Count; b++) p.Bands[b].Add(local[b]);
        p.Sampled = (long)na * nl;

        // The reach floods from the mainland: on the layered ground void blocks the walk, on the
        // natural ground nothing does; either way a step changes height by at most WalkStep.
        var reached = new bool[cells];
        var baseReached = new bool[cells];
        // Two floods over the same kinds: the first walks the layered tops with void impassable,
        // and the second walks the natural ground, so the pair contrasts reach with and without
        // the layer.
        Flood(kind, top, na, nl, reached, voidsBlock: true);
        Flood(kind, nat, na, nl, baseReached, voidsBlock: false);
        for (int c = 0; c < cells; c++)
        {
            // Reach is tallied over plate cells only, so Reach / Plate is the share of a band's
            // plate area a walker reaches.
            if (kind[c] != 2) continue;
            var bs = p.Bands[band[c]];
            if (reached[c]) bs.Reach++;
            if (baseReached[c]) bs.BaseReach++;
        }
        // The farthest t of a reachable plate cell, on each ground.
        System.Threading.Tasks.Parallel.For(0, na, i =>
        {
            float bestPlate = float.NegativeInfinity, bestGap = float.NegativeInfinity;
            for (int j = 0; j < nl; j++)
            {
                int c = i * nl + j;
                if (kind[c] != 2 || !reached[c] && !baseReached[c]) continue;
                var (x, z) = p.At(i, j);
                // The cell's t is recomputed from the border at its exact radius, since the pass
                // keeps only band indexes.
                float plateT = height.Field.Border.TAt(x, z, MathF.Sqrt((float)((double)x * x + (double)z * z)));
                if (reached[c]) bestPlate = MathF.Max(bestPlate, plateT);
                if (baseReached[c]) bestGap = MathF.Max(bestGap, plateT);
            }
            // Each row settles its best locally and takes the lock once, so contention is one lock
            // per row rather than one per cell.
            lock (p)
            {
                p.MaxReachT = MathF.Max(p.MaxReachT, bestPlate);
                p.MaxBaseReachT = MathF.Max(p.MaxBaseReachT, bestGap);
            }
        });

        // Plates found whole: a plate id none of whose cells lies on the grid's edge or beside a
        // mainland or out-of-disc cell.
        var sums = new Dictionary<int, (int N, double THe, bool OnBoundary)>();
        for (int i = 0; i < na; i++)
            for (int j = 0; j < nl; j++)
            {
                int c = i * nl + j;
                // Plate and void cells both carry a plate id, so void cells of a plate also count
                // toward its area and its boundary test.
                if (kind[c] < 2) continue;
                if (plate[c] < 0) continue;
                // The grid-edge tests come first, and the || short-circuits, so the neighbour
                // indexes c ± nl and c ± 1 are only read for interior cells, where they stay in
                // range.
                bool boundary = i == 0 || j == 0 || i == na - 1 || j == nl - 1
                    || kind[c - nl] == 1 || kind[c + nl] == 1 || kind[c - 1] == 1 || kind[c + 1] == 1
                    || kind[c - nl] == 0 || kind[c + nl] == 0 || kind[c - 1] == 0 || kind[c + 1] == 0;
                // On a missing id, s is the default (0, 0, false), which starts the plate's
                // running count, t sum and boundary flag.
                sums.TryGetValue(plate[c], out var s);
                var (x, z) = p.At(i, j);
                float ct = height.Field.Border.TAt(x, z, MathF.Sqrt((float)((double)x * x + (double)z * z)));
                sums[plate[c]] = (s.N + 1, s.THe + ct, s.OnBoundary || boundary);
            }
        foreach (var (id, (n, th, boundary)) in sums)
            if (!boundary) p.Whole.Add((id, n, (float)(th / n)));
        return p;
    }

    // A breadth-first flood over the grid from every mainland cell: a neighbour one cell away is
    // entered when it lies inside the disc, is not void (when voidsBlock), and is within WalkStep
    // of this cell's height.
    private static void Flood(byte[] kind, short[] height, int na, int nl, bool[] reached, bool voidsBlock)
    {
        int cells = na * nl;
        // A cell is marked reached before it is queued and is never queued twice, so a queue of
        // one slot per cell cannot overflow.
        var queue = new int[cells];
        int head = 0, tail = 0;
        for (int c = 0; c < cells; c++)
            if (kind[c] == 1) { reached[c] = true; queue[tail++] = c; }
        while (head < tail)
        {
            int c = queue[head++];
            // Recovers row and column from the flat index, for example c = 2,503 with nl 500 gives
            // i 5 and j 3.
            int i = c / nl, j = c - i * nl;
            for (int k = 0; k < 4; k++)
            {
                int di = i + (k == 0 ? -1 : k == 1 ? 1 : 0);
                int dj = j + (k == 2 ? -1 : k == 3 ? 1 : 0);
                // Unsigned comparison rejects both -1 and the far bound in one test.
                if ((uint)di >= (uint)na || (uint)dj >= (uint)nl) continue;
                int n = di * nl + dj;
                if (reached[n] || kind[n] == 0) continue;
                if (voidsBlock && kind[n] == 3) continue;
                // The height step is judged on the array passed in, so the same walk uses plate
                // tops in one flood and natural heights in the other. For example, 64 to 67 is
                // allowed, and 64 to 68 is not.
                if (Math.Abs(height[n] - height[c]) > CensusPass.WalkStep) continue;
                reached[n] = true;
                queue[tail++] = n;
            }
        }
    }
}

/// <summary>The stage table by bearing: the height model sampled along four bearings (east, north,
/// west and south), in a fine pass for the near bands and a coarse pass for the far ones, with band
/// statistics, the widths of plates found whole and the walker's reach, written as text and drawn
/// as a PNG.</summary>
internal static class FarlandsCensus
{
    internal sealed class Result
    {
        public int Bearing;
        public readonly BandStats[] Bands = new BandStats[FarBands.Count];
        /// <summary>
        /// Span is the median of sqrt(area) times stride over whole plates whose mean t falls in
        /// the band, or NaN when fewer than three plates are found.
        /// </summary>
        public readonly float[] Span = new float[FarBands.Count];                  // median width of the plates found whole
        public readonly int[] SpanN = new int[FarBands.Count];
        /// <summary>
        /// Records, per band, whether its statistics came from the fine pass.
        /// </summary>
        public readonly bool[] FineBand = new bool[FarBands.Count];
        public float MaxReachT, MaxBaseReachT;                                     // the farthest reachable plate of both passes
        public CensusPass Fine, Coarse;
    }

    public static Result Measure(FarlandsHeight height, Func<int, int, FarNature> nature,
        int bearing, int outer, int fineStride, int fineLateral, int coarseStride, int coarseLateral)
    {
        // The pass starts 200 voxels inside this radius, so the grid begins on mainland and the
        // floods have sources.
        int r5 = height.Field.View.R3;
        // Since the border stands at most 800 past R3, a column reaches t 2,800 no farther out
        // than R3 + 800 + 2,800, so the fine pass covers every column of the 14 fine bands.
        int joinR = r5 + 800 + FarBands.Hi(FarBands.FineBands - 1);
        var fine = CensusPass.Run(height, nature, bearing, r5 - 200, joinR,
            fineLateral, fineStride, outer);
        var coarse = CensusPass.Run(height, nature, bearing, r5 - 200, outer,
            coarseLateral, coarseStride, outer);
        var res = new Result { Bearing = bearing, Fine = fine, Coarse = coarse };
        for (int b = 0; b < FarBands.Count; b++)
        {
            bool isFine = b < FarBands.FineBands;
            var pass = isFine ? fine : coarse;
            res.FineBand[b] = isFine;
            res.Bands[b] = pass.Bands[b];
            var areas = new List<float>();
            // Spans are read from the coarse pass for every band, fine ones included; sqrt(n)
            // cells times the stride is the side in voxels, so 400 cells at stride 8 gives 160.
            foreach (var (_, n, t) in coarse.Whole)
                if (FarBands.Of(t) == b) areas.Add(MathF.Sqrt(n) * coarse.Stride);
            areas.Sort();
            res.SpanN[b] = areas.Count;
            // At least three plates are needed for a median; the upper middle element is taken, so
            // four sorted spans give the third.
            res.Span[b] = areas.Count >= 3 ? areas[areas.Count / 2] : float.NaN;
        }
        // The farthest reach is the larger of the two passes, since each covers different radii at
        // a different resolution.
        res.MaxReachT = MathF.Max(fine.MaxReachT, coarse.MaxReachT);
        res.MaxBaseReachT = MathF.Max(fine.MaxBaseReachT, coarse.MaxBaseReachT);
        return res;
    }

    // Band statistics over hashed random columns on the whole belt between r3 and outer, so a
    // claim about the whole ring is not read off a few strips.
    public static BandStats[] Ring(FarlandsHeight h, Func<int, int, FarNature> nature,
        int r3, int outer, int samples)
    {
        // Squared bounds in double, so the sampled belt is r3 < r <= outer with no int overflow.
        double lo2 = (double)r3 * r3, hi2 = (double)outer * outer;
        var all = new BandStats[FarBands.Count];
        for (int b = 0; b < all.Length; b++) all[b] = new BandStats();
        // 24 fixed partitions, each taking every 24th sample index, so the work split does not
        // depend on the worker count.
        System.Threading.Tasks.Parallel.For(0, 24, () =>
        {
            var l = new BandStats[FarBands.Count];
            for (int k = 0; k < l.Length; k++) l[k] = new BandStats();
            return l;
        }, (part, _, local) =>
        {
            for (int i = part; i < samples; i += 24)
            {
                // The coordinates come from hashing the sample index, so the same samples and
                // outer radius give the same columns on every run. Columns outside the belt or
                // Natural are skipped, so fewer than samples columns are counted.
                int x = (int)(Noise.Hash2(i, 0, 23063) * (2 * outer + 1)) - outer;
                int z = (int)(Noise.Hash2(i, 1, 23063) * (2 * outer + 1)) - outer;
                double r2 = (double)x * x + (double)z * z;
                if (r2 <= lo2 || r2 > hi2) continue;
                var nt = nature(x, z);
                var col = h.At(x, z, nt);
                if (col.Kind == FarKind.Natural) continue;
                local[FarBands.Of(col.T)].Add(col, nt);
            }
            return local;
        }, local =>
        {
            // localFinally can run on several workers at once, so the merge into the shared array
            // is locked.
            lock (all)
                for (int b = 0; b < all.Length; b++) all[b].Add(local[b]);
        });
        return all;
    }

    public static string FormatRing(BandStats[] bands, int samples)
    {
        var w = new System.Text.StringBuilder();
        w.AppendLine($"  THE WHOLE RING, {samples:N0} random columns over ring 5 (what a share of the belt means; the swaths above are strips of a few dozen plates)");
        w.AppendLine("    t band        columns  void%  sky% seam%  cut%  attach%  lift mean/max  thick   sea% river% lake%  mtn%");
        for (int b = 0; b < bands.Length; b++)
        {
            var s = bands[b];
            // Bands with fewer than 200 sampled columns are left out, as too thin to read.
            if (s.Cols < 200) continue;
            string lift = s.Plate > 0 ? $"{s.MeanLift,5:0.0}/{s.LiftMax,4}" : "      -     ";
            string thick = s.Hanging > 0 ? $"{s.MeanThickness,5:0}" : "    -";
            w.AppendLine($"    {FarBands.Label(b)} {s.Cols,8} {100.0 * s.Share(s.Void),6:0} {100.0 * s.Share(s.Sky),5:0} {100.0 * s.Share(s.Seam),5:0} {100.0 * s.Share(s.Cut + s.Thin),5:0} {(s.Plate > 0 ? 100.0 * s.Attached / s.Plate : 0),7:0}  {lift}  {thick}  {100.0 * s.Share(s.Sea),5:0} {100.0 * s.Share(s.Stream),5:0} {100.0 * s.Share(s.Pond),5:0} {100.0 * s.Share(s.Mountain),5:0}");
        }
        // Totals over the bands from t 2,800 out.
        long cols = 0, vd = 0, sky = 0, seam = 0, cut = 0;
        // Sums bands 14 and up, whose lower edge is 2,800 or more; Math.Max(1, cols) below keeps
        // an empty total from dividing by zero.
        for (int b = 0; b < bands.Length; b++)
            if (FarBands.Lo(b) >= 2800)
            {
                cols += bands[b].Cols; vd += bands[b].Void;
                sky += bands[b].Sky; seam += bands[b].Seam; cut += bands[b].Cut + bands[b].Thin;
            }
        w.AppendLine($"  past the scatter (t >= 2,800): void {100.0 * vd / Math.Max(1, cols):0.0} % = sky {100.0 * sky / Math.Max(1, cols):0.0} % + seam {100.0 * seam / Math.Max(1, cols):0.0} % + cut {100.0 * cut / Math.Max(1, cols):0.0} % of {cols:N0} columns (the design's target for void is 35 to 65 %)");
        return w.ToString();
    }

    public static string Format(IReadOnlyList<Result> results, int seed, int r3, string how)
    {

        var w = new System.Text.StringBuilder();
        w.AppendLine($"THE STAGE TABLE BY BEARING AND DISTANCE, measured from the height model on the real generator's ground, seed {seed}  ({how})");
        w.AppendLine($"  t = voxels past the ragged border, which stands 0 to 800 past the ring 4/5 line r={r3}; bands of 200 to t 2,800, then wider.");
        w.AppendLine("  VOID = seam + sky (dead plate) + cut (low cut / too thin); LIFT = a plate's top against its natural ground (the Lean, its lift and tilt, the cap); THICK = floor to top of the plates that hang;");
        w.AppendLine("  SEA/RIVER/LAKE/MTN = the natural ground the band is on (what the layer took); SPAN = the median width of plates found whole (sqrt of area); REACH = plate area a walker can reach from the mainland");
        w.AppendLine($"  over steps of at most {CensusPass.WalkStep} voxels (base = the same with no layer at all); a dash is a band with too few columns to say.");
        foreach (var res in results)
        {
            w.AppendLine();
            w.AppendLine($"  BEARING {res.Bearing} degrees ({Name(res.Bearing)})");
            w.AppendLine("    t band        columns  void%  sky% seam%  cut%  attach%  lift mean/max  thick   sea% river% lake%  mtn%   span  plates   reach% (base%)");
            for (int b = 0; b < FarBands.Count; b++)
            {
                var s = res.Bands[b];
                // Bands under 400 columns print their count and dashes, keeping the row aligned
                // with the header.
                if (s.Cols < 400) { w.AppendLine($"    {FarBands.Label(b)} {s.Cols,8}      -     -     -     -        -               -      -      -      -     -     -      -       -        -"); continue; }
                string spanText = float.IsNaN(res.Span[b]) ? "     -" : $"{res.Span[b],6:0}";
                // Reach and base reach are shares of the band's plate columns, with the no-layer
                // figure in parentheses.
                string reach = s.Plate > 0 ? $"{100.0 * s.Reach / s.Plate,6:0} ({100.0 * s.BaseReach / s.Plate,3:0})" : "     -      ";
                string thick = s.Hanging > 0 ? $"{s.MeanThickness,5:0}" : "    -";
                string lift = s.Plate > 0 ? $"{s.MeanLift,5:0.0}/{s.LiftMax,4}" : "      -     ";
                w.AppendLine($"    {FarBands.Label(b)} {s.Cols,8} {100.0 * s.Share(s.Void),6:0} {100.0 * s.Share(s.Sky),5:0} {100.0 * s.Share(s.Seam),5:0} {100.0 * s.Share(s.Cut + s.Thin),5:0} {(s.Plate > 0 ? 100.0 * s.Attached / s.Plate : 0),7:0}  {lift}  {thick}  {100.0 * s.Share(s.Sea),5:0} {100.0 * s.Share(s.Stream),5:0} {100.0 * s.Share(s.Pond),5:0} {100.0 * s.Share(s.Mountain),5:0} {spanText} {res.SpanN[b],6}   {reach}");
            }
            // Each bearing's table ends with its landing line.
            w.AppendLine(Landing(res));
        }
        w.AppendLine();
        w.Append(Summary(results));
        return w.ToString();
    }

    private static string Name(int bearing) => bearing switch
    {
        0 => "east, +x", 90 => "north, +z", 180 => "west, -x", _ => "south, -z",
    };

    private static string Landing(Result r)
    {
        // The first band with more than 200 plate columns where a walker reaches fewer than half of them.
        int thinning = -1;
        // Finds the first band with more than 200 plate columns where Reach * 2 < Plate: 1,000
        // plate columns with 450 reached gives 900 < 1,000, so that band is named.
        for (int b = 0; b < FarBands.Count; b++)
            if (r.Bands[b].Plate > 200 && r.Bands[b].Reach * 2 < r.Bands[b].Plate)
            {
                thinning = b;
                break;
            }
        string verdict = thinning >= 0
            ? $"fewer than half the plate area is reachable from t = {FarBands.Lo(thinning)}." : "at least half the plate area is reachable in every band.";
        return $"    FIRST LANDING: a walker gets as far as t = {r.MaxReachT:0} on foot (with no layer: {r.MaxBaseReachT:0}); " + verdict;
    }

    private static string Summary(IReadOnlyList<Result> results)
    {
        var w = new System.Text.StringBuilder();
        var all = new BandStats[FarBands.Count];
        for (int b = 0; b < all.Length; b++)
        {
            all[b] = new BandStats();
            // Adds every bearing's band together, so the combined table weighs bearings by their
            // column counts.
            foreach (var r in results) all[b].Add(r.Bands[b]);
        }
        w.AppendLine("  ALL BEARINGS TOGETHER");
        w.AppendLine("    t band        columns  void%  sky% seam%  cut%  attach%  lift mean/max  thick   sea% river% lake%  mtn%  reach% (base%)");
        for (int b = 0; b < all.Length; b++)
        {
            var s = all[b];
            if (s.Cols < 400) continue;
            string lift = s.Plate > 0 ? $"{s.MeanLift,5:0.0}/{s.LiftMax,4}" : "      -     ";
            string thick = s.Hanging > 0 ? $"{s.MeanThickness,5:0}" : "    -";
            string reach = s.Plate > 0 ? $"{100.0 * s.Reach / s.Plate,6:0} ({100.0 * s.BaseReach / s.Plate,3:0})" : "";
            w.AppendLine($"    {FarBands.Label(b)} {s.Cols,8} {100.0 * s.Share(s.Void),6:0} {100.0 * s.Share(s.Sky),5:0} {100.0 * s.Share(s.Seam),5:0} {100.0 * s.Share(s.Cut + s.Thin),5:0} {(s.Plate > 0 ? 100.0 * s.Attached / s.Plate : 0),7:0}  {lift}  {thick}  {100.0 * s.Share(s.Sea),5:0} {100.0 * s.Share(s.Stream),5:0} {100.0 * s.Share(s.Pond),5:0} {100.0 * s.Share(s.Mountain),5:0}   {reach}");
        }
        // Per bearing, the totals from t 2,800 out.
        w.AppendLine();
        foreach (var r in results)
        {
            // Totals per bearing over the bands from t 2,800 out; hang is the share of plate
            // columns that hang rather than attach.
            long cols = 0, vd = 0, sky = 0, plates = 0, hang = 0;
            for (int b = 0; b < FarBands.Count; b++)
                if (FarBands.Lo(b) >= 2800)
                {
                    cols += r.Bands[b].Cols; vd += r.Bands[b].Void; sky += r.Bands[b].Sky;
                    plates += r.Bands[b].Plate; hang += r.Bands[b].Hanging;
                }
            w.AppendLine($"  bearing {r.Bearing,3}: t >= 2,800 void {100.0 * vd / Math.Max(1, cols):0.0} %, sky {100.0 * sky / Math.Max(1, cols):0.0} %, of the plates left {100.0 * hang / Math.Max(1, plates):0} % hang.");
        }
        return w.ToString();
    }

    /// <summary>
    /// Matches the six columns per character that FarlandsCanvas.Text advances, so the image width
    /// fits the longest line.
    /// </summary>
    private const int BitmapFontCell = 6;
    public static void Draw(string path, string text)
    {
        // The report as a PNG: the bitmap font on the report's panel colour, headings in gold.
        const int scale = 2, margin = 24, row = 18;
        var lines = text.Replace("\r", "").Split('\n');
        // For example, a 150-character line at scale 2 gives 48 + 150 * 12 = 1,848 pixels; the
        // width is capped at 4,096 below, and Text clips anything beyond it.
        int width = margin * 2 + lines.Max(l => l.Length) * BitmapFontCell * scale;
        // Rows of 18 pixels leave a 4-pixel gap under the 14-pixel glyphs at scale 2.
        int height = margin * 2 + lines.Length * row;
        var canvas = new FarlandsCanvas(Math.Min(width, 4096), height);
        canvas.Fill(FarlandsReport.Panel);
        for (int i = 0; i < lines.Length; i++)
        {
            // The line is uppercased before drawing, so the heading and row tests below compare
            // against uppercase prefixes.
            string l = lines[i].ToUpperInvariant();
            // Only lines starting with "THE " at column 0 count here, so the indented ring heading
            // is not gold.
            bool head = l.StartsWith("THE ", StringComparison.Ordinal) || l.StartsWith("  BEARING", StringComparison.Ordinal) || l.StartsWith("  ALL BEARINGS", StringComparison.Ordinal);
            bool landing = l.TrimStart().StartsWith("FIRST LANDING", StringComparison.Ordinal);
            bool bandRow = l.TrimStart().StartsWith("T BAND", StringComparison.Ordinal);
            var ink = head ? FarlandsReport.Gold
                : landing ? new System.Numerics.Vector3(0.45f, 0.78f, 1f)
                : bandRow ? new System.Numerics.Vector3(0.75f, 0.85f, 0.75f) : FarlandsReport.Ink;
            canvas.Text(margin, margin + i * row, l, scale, ink);
        }
        string dir = Path.GetDirectoryName(path);
        // A bare file name has no directory to create, so creation is skipped.
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        PngFile.Write(path, canvas.Width, canvas.Height, canvas.Rgb);
    }
}
