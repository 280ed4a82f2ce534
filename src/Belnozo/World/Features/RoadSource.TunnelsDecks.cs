using System.Collections.Concurrent;
using System.Numerics;

namespace Belnozo.World.Features;

/// <summary>
/// The road network: tunnels under high ground, detours round water and the bridges a route
/// still has to cross.
/// </summary>
public sealed partial class RoadSource : IFeatureSource
{
    /// <summary>
    /// How many columns along the graded line sit more than eight blocks under natural ground,
    /// and how deep the deepest cut is.
    /// </summary>
    (int count, int deepest) GradedCutting(List<Vector2> line, IReadOnlyList<SettlementSite> near)
    {
        if (line.Count < 2)
        {
            return (0, 0);
        }

        Vector2[] points = [.. line];
        float[] heights = new float[points.Length];
        for (int i = 0; i < points.Length; i++)
        {
            heights[i] = VillageHeight(points[i], near);
        }

        // Grading once before densifying keeps the interpolated points between grades that already
        // fit the limit. The second pass then holds them to it.
        LimitGrade(points, heights, _terrain.SeaLevel);

        (points, heights) = Densify(points, heights);
        LimitGrade(points, heights, _terrain.SeaLevel);
        Smooth(heights);
        // Smoothing moves the ends too, so they are pinned back to the settlement height. Without
        // this the graded road would not meet the villages it joins.
        heights[0] = VillageHeight(points[0], near);
        heights[^1] = VillageHeight(points[^1], near);

        int count = 0;
        int deepest = 0;
        for (int i = 0; i + 1 < points.Length; i++)
        {
            // At least one sample per segment, so segments shorter than a block are still checked.
            var wholeBlocks = Math.Max(1, (int)Vector2.Distance(points[i], points[i + 1]));
            for (var k = 0; k < wholeBlocks; k++)
            {
                var t = k / (float)wholeBlocks;
                var step = Vector2.Lerp(points[i], points[i + 1], t);
                // A positive value means natural ground stands above the road, which is a cut.
                // Fills count as negative and never raise the deepest value.
                int cut = _terrain.NaturalHeight((int)step.X, (int)step.Y)
                    - (int)MathF.Round(float.Lerp(heights[i], heights[i + 1], t));
                deepest = Math.Max(deepest, cut);
                if (cut > 8)
                {
                    count++;
                }
            }
        }

        return (count, deepest);
    }

    bool IsWater(int x, int z) => _terrain.NaturalHeight(x, z) <= _terrain.SeaLevel || _terrain.IsRiver(x, z);

    /// <summary>
    /// The longest stretch of water along the line between <paramref name="lo"/> and
    /// <paramref name="hi"/>, and how long the whole of the water is, sampled every 16 blocks.
    /// </summary>
    (int stretch, int total) MeasureWater(List<Vector2> line, int lo, int hi)
    {
        int stretch = 0;
        int run = 0;
        int wetTotal = 0;
        for (int i = lo; i < hi; i++)
        {
            float metres = Vector2.Distance(line[i], line[i + 1]);
            // Each sample stands for BoreReach blocks of water, so the totals are multiples of it
            // and only approximate the true length.
            var steps = Math.Max(1, (int)(metres / BoreReach));
            for (var k = 0; k < steps; k++)
            {
                var step = Vector2.Lerp(line[i], line[i + 1], k / (float)steps);
                int x = (int)step.X, z = (int)step.Y;
                if (IsWater(x, z))
                {
                    run += BoreReach;
                    wetTotal += BoreReach;
                    stretch = Math.Max(stretch, run);
                }
                else
                {
                    // Any dry sample ends the current stretch. The stretch reported is the longest
                    // unbroken wet run, not the sum of all of them.
                    run = 0;
                }
            }
        }
        return (stretch, wetTotal);
    }

    /// <summary>
    /// Whether the line crosses neither a long stretch of water nor a long run of high ground.
    /// </summary>
    bool ClearWrap(List<Vector2> line)
    {
        return MeasureWater(line, 0, line.Count - 1).stretch < MinWetRun
               && LongestHigh(line, 0, line.Count - 1) < 32;
    }

    /// <summary>
    /// The longest run along the line whose natural ground is above 160, sampled every 16 blocks.
    /// </summary>
    int LongestHigh(List<Vector2> line, int lo, int hi)
    {
        var widest = 0;
        var run = 0;
        for (var i = lo; i < hi; i++)
        {
            float metres = Vector2.Distance(line[i], line[i + 1]);
            var steps = Math.Max(1, (int)(metres / 16f));
            for (var k = 0; k < steps; k++)
            {
                var step = Vector2.Lerp(line[i], line[i + 1], k / (float)steps);
                if (_terrain.NaturalHeight((int)step.X, (int)step.Y) > 160)
                {
                    run += 16;
                    widest = Math.Max(widest, run);
                }
                else
                {
                    run = 0;
                }
            }
        }

        return widest;
    }

    /// <summary>
    /// The longest run along the line where the grade-limited surface lies more than eight blocks
    /// below natural ground.
    /// </summary>
    int DeepestCutting(List<Vector2> line, int lo, int hi)
    {
        if (hi <= lo)
        {
            return 0;
        }

        var steps = new List<Vector2>();
        for (var i = lo; i < hi; i++)
        {
            float metres = Vector2.Distance(line[i], line[i + 1]);
            var steps_ = Math.Max(1, (int)(metres / 16f));
            for (var k = 0; k < steps_; k++)
            {
                steps.Add(Vector2.Lerp(line[i], line[i + 1], k / (float)steps_));
            }
        }
        // The sampling loop stops short of each segment end, so the last point is added here to
        // close the line.
        steps.Add(line[hi]);
        if (steps.Count < 2)
        {
            return 0;
        }

        var points = steps.ToArray();
        var lift = new float[points.Length];
        for (var i = 0; i < points.Length; i++)
        {
            lift[i] = _terrain.NaturalHeight((int)points[i].X, (int)points[i].Y);
        }

        var smooth = (float[])lift.Clone();
        LimitGrade(points, smooth, _terrain.SeaLevel);

        var deepest = 0;
        var run = 0;
        for (var i = 0; i < points.Length; i++)
        {
            // The first point adds no length. Every later one counts at least one block, so a run
            // of cut samples always grows.
            int step = i == 0 ? 0 : Math.Max(1, (int)MathF.Round(Vector2.Distance(points[i], points[i - 1])));
            if (lift[i] - smooth[i] > 8f)
            {
                run += step;
                deepest = Math.Max(deepest, run);
            }
            else
            {
                run = 0;
            }
        }

        return deepest;
    }

    /// <summary>
    /// Plans the carved line through each run of mountain along a road's preview.
    /// </summary>
    List<Bored> Tunnels(Vector2[] points, float[] heights, bool[] fixedAt)
    {
        List<TunnelSpan> spans = PlanTunnels(_terrain, points, heights, fixedAt);
        if (spans.Count == 0)
        {
            return [];
        }

        var along = AlongOf(points);
        var bored = new List<Bored>(spans.Count);
        foreach (TunnelSpan span in spans)
        {
            (Vector2[] path, float[] levels) = Slice(points, heights, along, span.From, span.To);
            bored.Add(new Bored(span, new TunnelBore(path, levels)));
        }

        return bored;
    }

    /// <summary>
    /// The preview's pinned points, with both ends and everything within 48 blocks of a crossing
    /// pinned as well.
    /// </summary>
    static bool[] TunnelFixed(Vector2[] points, bool[] locked, List<Crossing> crossings)
    {
        var anchored = (bool[])locked.Clone();
        anchored[0] = true;
        anchored[^1] = true;
        if (crossings.Count == 0)
        {
            return anchored;
        }

        var along = AlongOf(points);
        foreach (Crossing crossing in crossings)
        {
            for (int i = crossing.FirstPinned; i <= crossing.LastPinned && i < points.Length; i++)
            {
                anchored[i] = true;
            }

            for (var i = 0; i < points.Length; i++)
            {
                if (along[i] >= crossing.From - 48f && along[i] <= crossing.To + 48f)
                {
                    anchored[i] = true;
                }
            }
        }

        return anchored;
    }

    /// <summary>
    /// The spans a road runs through rock, with the road lowered to the tunnel level inside each.
    /// </summary>
    internal static List<TunnelSpan> PlanTunnels(ITerrainSampler terrain, Vector2[] points, float[] heights, bool[] fixedAt)
    {
        var spans = new List<TunnelSpan>();
        if (points.Length < 2)
        {
            return spans;
        }

        float[] along = AlongOf(points);
        float total = along[^1];
        if (total < 32f)
        {
            return spans;
        }

        // No mountain at all means no tunnel - no time walking the line.
        var any = false;
        for (float s = 0; s <= total && !any; s += 8f)
        {
            Vector2 p = At(points, heights, along, s).Item1;
            // Probes every eight blocks stop at the first high sample. High ground narrower than
            // eight blocks can be missed here and skip the column scan.
            any = terrain.NaturalHeight((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y)) > 160;
        }

        if (!any)
        {
            return spans;
        }

        // Whether the ground is high, one reading per column along the line.
        var spine = (float[])heights.Clone();
        // One reading per whole block of length, including both ends of the line.
        int columns = (int)MathF.Floor(total) + 1;
        var high = new bool[columns];
        for (var w = 0; w < columns; w++)
        {
            Vector2 p = At(points, spine, along, w).Item1;
            high[w] = terrain.NaturalHeight((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y)) > 160;
        }

        var mountains = new List<(int from, int to)>();
        var from = -1;
        for (var w = 0; w <= columns; w++)
        {
            bool one = w < columns && high[w];
            if (one && from < 0)
            {
                from = w;
            }
            else if (!one && from >= 0)
            {
                // Two high runs fewer than 24 columns apart are merged into one mountain, so a
                // short dip between peaks does not split the tunnel planning. With 24 the gap must
                // be 23 columns or less.
                if (mountains.Count > 0 && from - mountains[^1].to - 1 < 24)
                {
                    mountains[^1] = (mountains[^1].from, w - 1);
                }
                else
                {
                    mountains.Add((from, w - 1));
                }

                from = -1;
            }
        }

        // A run of high ground too short to bore is left as ordinary ground.
        mountains.RemoveAll(m => m.to - m.from + 1 < BoreReach * 2);

        // Each pass drops at least one mountain or returns, so the loop ends. When every mountain
        // is vetoed it returns the empty list.
        while (mountains.Count > 0)
        {
            Lower(points, heights, spine, along, fixedAt, mountains);

            List<TunnelSpan> bores = BoresUnder(terrain, points, heights, along, columns, mountains);

            // A mountain no bore reaches is left for the open cutting.
            List<(int from, int to)> vetoed = [.. mountains.Where(m => !bores.Any(b => b.To >= m.from - BoreReach && b.From <= m.to + BoreReach))];
            if (vetoed.Count == 0)
            {
                return bores;
            }

            mountains.RemoveAll(vetoed.Contains);
            // Heights are restored from the untouched copy before the next pass, so a lowering
            // aimed at a vetoed mountain does not carry into the retry with fewer mountains.
            Array.Copy(spine, heights, heights.Length);
        }

        return spans;
    }

    static void Lower(Vector2[] points, float[] heights, float[] original, float[] along, bool[] fixedAt, List<(int from, int to)> mountains)
    {
        for (var i = 0; i < points.Length; i++)
        {
            if (fixedAt[i])
            {
                // Pinned points keep their original height exactly. Any lowering there would move
                // a crossing or an end the rest of the road depends on.
                heights[i] = original[i];
                continue;
            }

            var s = along[i];
            var outward = float.MaxValue;
            foreach ((int from, int to) in mountains)
            {
                // Distance from this point to the nearest mountain, measured along the line. It is
                // zero inside a mountain, so the floor there is exactly the tunnel level.
                outward = MathF.Min(outward, s < from ? from - s : s > to ? s - to : 0f);
            }

            float floor = TunnelLevel + MaxRoadGrade * outward;

            // Descend from each pinned height at MaxRoadGrade per metre, so the road never
            // needs a riser next to pinned ground.
            var fixedAbove = float.MinValue;
            for (var j = 0; j < points.Length; j++)
            {
                if (fixedAt[j])
                {
                    // The highest height this point can take and still reach every pinned point at
                    // no more than the maximum grade. This wins over the tunnel floor wherever
                    // pinned ground is close.
                    fixedAbove = MathF.Max(fixedAbove, original[j] - MaxRoadGrade * MathF.Abs(s - along[j]));
                }
            }

            // Also at or below the original height, so it can only make the road lower.
            heights[i] = MathF.Min(original[i], MathF.Max(floor, fixedAbove));
        }
    }

    /// <summary>
    /// The spans under <paramref name="mountains"/> with enough roof to bore, short gaps between
    /// them joined or trimmed, and each end pulled in while the line bends at it.
    /// </summary>
    static List<TunnelSpan> BoresUnder(
        ITerrainSampler terrain,
        Vector2[] points,
        float[] heights,
        float[] along,
        int columns,
        List<(int from, int to)> mountains)
    {
        var entry = new int[columns];
        Array.Fill(entry, int.MinValue);
        foreach ((int from, int to) in mountains)
        {
            // Roofs are taken up to BoreReach columns beyond each mountain, so a bore can start on
            // the slope before the high ground. Each column is measured only once, even where
            // mountains overlap.
            for (var w = Math.Max(0, from - BoreReach); w <= Math.Min(columns - 1, to + BoreReach); w++)
            {
                if (entry[w] == int.MinValue)
                {
                    entry[w] = Roof(terrain, points, heights, along, w);
                }
            }
        }

        // Runs of columns holding a roof of at least two blocks.
        var open = new List<(int, int)>();
        var run = -1;
        for (var w = 0; w <= columns; w++)
        {
            // Columns that were never measured stay at int.MinValue and count as having no roof.
            bool high = w < columns && entry[w] >= 2;
            if (high && run < 0)
            {
                run = w;
            }
            else if (!high && run >= 0)
            {
                open.Add((run, w - 1));
                run = -1;
            }
        }

        // A short gap between two runs is joined where it still has a roof, and trimmed back
        // from both sides where it does not.
        var i = 0;
        while (i + 1 < open.Count)
        {
            var first = open[i].Item2 + 1;
            var last = open[i + 1].Item1 - 1;
            var voidRun = last - first + 1;
            if (voidRun >= 12)
            {
                i++;
                continue;
            }

            var natural = true;
            for (int w = first; w <= last && natural; w++)
            {
                // A gap can be joined only if every column in it has at least one block of
                // clearance. A single column that does not breaks the join.
                natural = entry[w] >= 1;
            }

            if (natural)
            {
                open[i] = (open[i].Item1, open[i + 1].Item2);
                open.RemoveAt(i + 1);
            }
            else
            {
                // The gap is pulled back from both runs by half of what it lacks of twelve,
                // rounded up. A gap of five trims four columns from each side, so the portals end
                // up at least twelve apart.
                var keep = (int)MathF.Ceiling((12f - voidRun) * 0.5f);
                open[i] = (open[i].Item1, open[i].Item2 - keep);
                open[i + 1] = (open[i + 1].Item1 + keep, open[i + 1].Item2);
                i++;
            }
        }

        var bores = new List<TunnelSpan>();
        foreach ((int start, int end) in open)
        {
            var a = start;
            var b = end;

            // Keep the portals off a bend in the line.
            while (b - a >= 16 && Bends(points, heights, along, a, -1))
            {
                a += 2;
            }

            while (b - a >= 16 && Bends(points, heights, along, b, 1))
            {
                b -= 2;
            }

            if (b - a < 16)
            {
                continue;
            }

            bores.Add(new TunnelSpan(a, b));
        }

        return bores;
    }

    /// <summary>
    /// Whether the centreline turns more than thirty degrees between the four blocks before the
    /// portal and the twelve blocks past it.
    /// </summary>
    static bool Bends(Vector2[] points, float[] heights, float[] along, int portal, int outward)
    {
        var total = along[^1];
        Vector2 At_(float s) => At(points, heights, along, Math.Clamp(s, 0f, total)).Item1;

        var inbound = At_(portal) - At_(portal - outward * 4f);
        var outbound = At_(portal + outward * 12f) - At_(portal);
        // If the line is too short to give a direction on either side, it is treated as straight.
        if (inbound.LengthSquared() < 1e-4f || outbound.LengthSquared() < 1e-4f)
        {
            return false;
        }

        // 0.5235988 radians is thirty degrees. A dot product below its cosine means the turn is
        // sharper than that.
        return Vector2.Dot(Vector2.Normalize(inbound), Vector2.Normalize(outbound)) < MathF.Cos(0.5235988f);
    }

    /// <summary>
    /// How much clearance there is over the column, or -1 where there is none - over water, or
    /// with less than the tunnel's clear height.
    /// </summary>
    static int Roof(ITerrainSampler terrain, Vector2[] points, float[] heights, float[] along, int s)
    {
        (Vector2 point, float grade, _) = At(points, heights, along, s);

        var tangent = At(points, heights, along, Math.Min(along[^1], s + 1)).Item1
                      - At(points, heights, along, Math.Max(0f, s - 1)).Item1;
        // With no usable tangent the cross direction cannot be formed, so the column is treated as
        // having no roof.
        if (tangent.LengthSquared() < 1e-6f)
        {
            return -1;
        }

        tangent = Vector2.Normalize(tangent);
        var across = new Vector2(tangent.Y, -tangent.X);
        // The height a column must clear is the road level at that point plus the tunnel's clear
        // height. Any ground below it makes the clearance negative.
        var floor = (int)MathF.Round(grade) + TunnelFeature.ClearHeight;

        var reach = 6;
        var lowest = int.MaxValue;
        // Samples six blocks to each side of the centreline, thirteen in all. The roof is the
        // lowest clearance over that width.
        for (var k = -reach; k <= reach; k++)
        {
            Vector2 sample = point + across * k;
            var x = (int)MathF.Floor(sample.X);
            var z = (int)MathF.Floor(sample.Y);
            if (terrain.IsRiver(x, z) || terrain.IsLake(x, z))
            {
                return -1;
            }

            int ground = terrain.NaturalHeight(x, z);
            if (ground <= terrain.SeaLevel)
            {
                return -1;
            }

            lowest = Math.Min(lowest, ground - floor);
        }

        return lowest >= 0 ? lowest : -1;
    }

    /// <summary>The sea crossings that were routed round.</summary>
    internal IReadOnlyCollection<(Vector2 Start, Vector2 End, float From, float To)> WrappedSeaCrossings => _wrappedSeaCrossings;

    /// <summary>
    /// The crossings of the straightened line, measured on a flat datum eight blocks above the sea.
    /// </summary>
    List<Crossing> DeckGeometry(List<Vector2> line, List<SettlementSite> villages, IReadOnlyList<Berth> berth)
    {
        List<Vector2> part = StraightenCrossings(line, villages, berth);
        if (part.Count < 2)
        {
            return [];
        }

        var (line_, _) = Densify([.. part], new float[part.Count]);
        var datum = new float[line_.Length];
        Array.Fill(datum, _terrain.SeaLevel + 8f);

        return FindCrossings(line_, datum, VillageGround(line_, villages));
    }

    /// <summary>
    /// The longest run of contiguous crossings that touches the sea, and the two landings it is
    /// crossed between.
    /// </summary>
    (float span, Vector2 from, Vector2 to) LongestSeaBridge(List<Crossing> crossings)
    {
        (float span, Vector2 from, Vector2 to) best = (0, default, default);

        var wet = 0f;
        float end = float.NegativeInfinity;
        var open = false;
        Vector2 openAt = default;

        foreach (Crossing crossing in crossings)
        {
            var path = new List<Vector2>(crossing.Path);
            var wholeBlocks = Length(path);

            // Whether this crossing reaches sea rather than river, one reading every 4 blocks.
            var touches = false;
            for (float d = 0; d <= wholeBlocks && !touches; d += 4)
            {
                Vector2 at = PointAlong(path, d);
                var x = (int)at.X;
                var z = (int)at.Y;
                touches = !_terrain.IsRiver(x, z) && _terrain.NaturalHeight(x, z) < _terrain.SeaLevel;
            }

            // A crossing that starts where the last one ended continues its run.
            var contiguous = crossing.From - end < 0.5f;
            wet = contiguous ? wet + wholeBlocks : wholeBlocks;
            // Once a run touches sea it stays marked for the rest of that run. A new run starts
            // marked only if it touches sea itself.
            open = contiguous && open || touches;
            if (!contiguous)
            {
                openAt = path[0];
            }

            end = crossing.To;

            if (open && wet > best.span)
            {
                best = (wet, openAt, path[^1]);
            }
        }

        return best;
    }

    /// <summary>
    /// How far from a landing the line is held on dry ground before the search takes over: up to
    /// 96 blocks or 40% of the span, stopping short of sea or high ground.
    /// </summary>
    float HoldLength(Vector2 point, Vector2 outward, float span)
    {
        var reach = Math.Min(96f, span * 0.4f);
        for (float d = 0; d <= reach + 16f; d += 4)
        {
            Vector2 sample = point + outward * d;
            var x = (int)sample.X;
            var z = (int)sample.Y;
            int surface = _terrain.NaturalHeight(x, z);
            if ((surface <= _terrain.SeaLevel && !_terrain.IsRiver(x, z)) || surface > 160)
            {
                // The hold stops 16 blocks before the first sea or high sample, so the line does
                // not run right up to it. It is never negative and never longer than the reach.
                return Math.Clamp(d - 16f, 0f, reach);
            }
        }

        return reach;
    }

    /// <summary>
    /// The window one search runs in: the cells of both ends, grown by one cell on every side.
    /// </summary>
    static RectI PlanningWindow(Vector2 a, Vector2 b)
    {
        var ax = FeaturePlanner.CellOf((int)a.X);
        var az = FeaturePlanner.CellOf((int)a.Y);
        var bx = FeaturePlanner.CellOf((int)b.X);
        var bz = FeaturePlanner.CellOf((int)b.Y);
        var minCx = Math.Min(ax, bx) - 1;
        var maxCx = Math.Max(ax, bx) + 1;
        var minCz = Math.Min(az, bz) - 1;
        var maxCz = Math.Max(az, bz) + 1;
        // Cells are 1024 blocks wide. The maximum corner is the last block of the last cell, so
        // the window is inclusive.
        return new RectI(minCx * 1024, minCz * 1024,
                         (maxCx + 1) * 1024 - 1, (maxCz + 1) * 1024 - 1);
    }

    /// <summary>
    /// The window a detour round high ground is searched in: the cells of both ends, grown on
    /// every side by more cells the closer the two ends lie on their nearer axis.
    /// </summary>
    internal static RectI GoAroundWindow(Vector2 a, Vector2 b)
    {
        var ax = FeaturePlanner.CellOf((int)a.X);
        var az = FeaturePlanner.CellOf((int)a.Y);
        var bx = FeaturePlanner.CellOf((int)b.X);
        var bz = FeaturePlanner.CellOf((int)b.Y);

        // Ends that lie close on their nearer axis get a wider margin, up to six extra cells. Ends
        // six or more cells apart on both axes get only one.
        var lead = Math.Max(1, 7 - Math.Min(Math.Abs(ax - bx), Math.Abs(az - bz)));
        var minCx = Math.Min(ax, bx) - lead;
        var maxCx = Math.Max(ax, bx) + lead;
        var minCz = Math.Min(az, bz) - lead;
        var maxCz = Math.Max(az, bz) + lead;

        return new RectI(minCx * 1024, minCz * 1024,
                         (maxCx + 1) * 1024 - 1, (maxCz + 1) * 1024 - 1);
    }

    /// <summary>Whether a cell lies within eight cells of either end of a pair.</summary>
    internal static bool PlansPair(int cellX, int cellZ, (int, int) cellA, (int, int) cellB)
    {
        return Math.Max(Math.Abs(cellX - cellA.Item1), Math.Abs(cellZ - cellA.Item2)) <= 8
               || Math.Max(Math.Abs(cellX - cellB.Item1), Math.Abs(cellZ - cellB.Item2)) <= 8;
    }

    /// <summary>
    /// The lattice cells a search runs in: the two ends grown by the budget, clipped to the
    /// window, and no smaller than the start and goal nodes.
    /// </summary>
    static RectI SearchRect(RectI window, Vector2 a, Vector2 b, int budget, (int i, int j) start, (int i, int j) goal)
    {
        var x = Math.Max(window.MinX, (int)MathF.Min(a.X, b.X) - budget);
        var maxX = Math.Min(window.MaxX, (int)MathF.Max(a.X, b.X) + budget);
        var z = Math.Max(window.MinZ, (int)MathF.Min(a.Y, b.Y) - budget);
        var maxZ = Math.Min(window.MaxZ, (int)MathF.Max(a.Y, b.Y) + budget);

        // And rounded out to the lattice cells it is tested on.
        var minI = Math.Min(VoxelWorld.FloorDiv(x, BoreReach), Math.Min(start.i, goal.i));
        var minJ = Math.Min(VoxelWorld.FloorDiv(z, BoreReach), Math.Min(start.j, goal.j));
        var maxI = Math.Max(VoxelWorld.FloorDiv(maxX, BoreReach), Math.Max(start.i, goal.i));
        var maxJ = Math.Max(VoxelWorld.FloorDiv(maxZ, BoreReach), Math.Max(start.j, goal.j));
        return new RectI(minI, minJ, maxI, maxJ);
    }

    List<Vector2> Stitch(Vector2 a, Vector2 b, Vector2 startPoint, Vector2 goalPoint, List<(int, int)> nodes)
    {
        var line = ShoreRoute.ToWaypoints(_water, nodes, startPoint, goalPoint, MaxShoreWaypoints);
        var waypoints = new List<Vector2> { a };
        foreach (Vector2 p in line)
        {
            // A waypoint within one block of the previous one is skipped, so no segment has zero
            // length.
            if (Vector2.DistanceSquared(p, waypoints[^1]) > 1)
            {
                waypoints.Add(p);
            }
        }

        // A last waypoint on top of the landing is replaced by the landing itself.
        if (Vector2.DistanceSquared(waypoints[^1], b) <= 1)
        {
            waypoints[^1] = b;
            return waypoints;
        }

        waypoints.Add(b);
        return waypoints;
    }

    /// <summary>
    /// The line a deck follows across the road: the straight chord where the road hardly bows or
    /// mostly crosses water, and the road itself otherwise.
    /// </summary>
    internal static Vector2[] DeckLine(IReadOnlyList<Vector2> road, Func<Vector2, bool> wet)
    {
        Vector2 from = road[0];
        Vector2 to = road[^1];
        Vector2[] chord = [from, to];

        // A road with nothing on it has nothing of its own.
        if (road.Count <= 2)
        {
            return chord;
        }

        var length = Vector2.Distance(from, to);
        var bow = 0f;
        foreach (Vector2 point in road)
        {
            bow = MathF.Max(bow, DistanceToLine(point, chord));
        }

        // A road that strays from its chord by no more than the deck's half width plus the curve
        // allowance, capped at 16, is taken as straight.
        if (bow <= MathF.Min(16f, BridgeFeature.HalfWidthFor(length) + BridgeFeature.CurveAllowance(length)))
        {
            return chord;
        }

        if (BridgeFeature.WithinCurve(road))
        {
            return [.. road];
        }

        var samples = Math.Max(1, (int)MathF.Ceiling(length));
        var wetSamples = 0;
        for (var k = 0; k <= samples; k++)
        {
            if (wet(Vector2.Lerp(from, to, k / (float)samples)))
            {
                wetSamples++;
            }
        }

        // The chord is used when at least half of its samples are wet. Otherwise the deck follows
        // the road.
        return wetSamples * 2 < samples + 1 ? [.. road] : chord;
    }

    /// <summary>How many direct shorelines were rejected by the wrapped pathfinder.</summary>
    internal int StretchesStraightened => _straightened;

    /// <summary>How many direct shorelines the search left with a sweep round one wing.</summary>
    internal int StretchesLeftBent => _leftBent;
}
