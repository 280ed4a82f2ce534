using System.Numerics;

namespace Belnozo.Core.StoryBot;

// A route that leaves the patch. BotCourse draws its corridor around the walker, which is what a lesson
// that wants us to walk from one place to another cannot use. This one searches the whole budget instead.
//
// The search runs on a lattice at one stride, anchored at the start, over a box that spans both ends with
// a margin. A failed attempt returns the route to the cell that came closest to the goal.
internal static class BotFarWalk
{
    /// <summary>
    /// Points run from the start to the best cell reached, in lattice-cell centres. A completed
    /// route also ends with the exact goal. Opened counts cells taken off the queue, HeightReads
    /// counts calls to the height function.
    /// </summary>
    public sealed record Route(List<Vector2> Points, bool Complete, int Opened, int HeightReads);

    public const int Stride = 4;
    public const int Climb = 2;
    public const int Drop = 4;
    public const int Budget = 400_000;
    public const int Margin = 600;

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Auto)]
    private struct Field
    {
        public int minZ;
        public int boxW;
        public int minX;
        public short[] heights;
        public int reads;
        public Func<int, int, int> height;
        public int sea;
        public int climb;
        public int drop;
        public int j0;
        public int w;
        public int i0;
        public int i1;
        public int j1;
        public int gi;
        public int gj;
    }

    // Reads one column into the bounding box's table, once.
    private static int ReadColumn(int x, int z, ref Field f)
    {
        int at = (z - f.minZ) * f.boxW + (x - f.minX);
        // short.MinValue marks an unread column, so real heights are clamped to one above it and
        // can never be mistaken for the marker.
        if (f.heights[at] != short.MinValue) return f.heights[at];
        f.reads++;
        return f.heights[at] = (short)Math.Clamp(f.height(x, z), short.MinValue + 1, short.MaxValue);
    }

    /// <summary>A* across the surface. <paramref name="height"/> reads the ground; <paramref name="wet"/> marks the water.</summary>
    public static Route? Plan(Func<int, int, int> height, Func<int, int, bool> wet, int sea,
        Vector2 from, Vector2 to, int climb = Climb, int drop = Drop, int budget = Budget, Func<int, int, float>? avoid = null)
    {
        // The box spans both ends, with a margin around them.
        int minX = (int)Math.Min(from.X, to.X) - Margin, maxX = (int)Math.Max(from.X, to.X) + Margin;
        int minZ = (int)Math.Min(from.Y, to.Y) - Margin, maxZ = (int)Math.Max(from.Y, to.Y) + Margin;
        const int s = Stride;
        // The lattice is anchored at the start column, one stride apart.
        int x0 = (int)MathF.Floor(from.X), z0 = (int)MathF.Floor(from.Y);
        // i0 and j0 are negative counts of whole strides from the start back to the box edge.
        // Integer division drops any partial stride. For example, x0 = 100 and minX = -500 give i0
        // = -(600 / 4) = -150.
        int i0 = -((x0 - minX) / s), i1 = (maxX - x0) / s, j0 = -((z0 - minZ) / s), j1 = (maxZ - z0) / s;
        int w = i1 - i0 + 1, h = j1 - j0 + 1;
        // A goal that falls outside the lattice is pulled onto its nearest edge cell, so goalI and
        // goalJ are always Inside.
        int goalI = Math.Clamp((int)MathF.Round((to.X - x0) / s), i0, i1), goalJ = Math.Clamp((int)MathF.Round((to.Y - z0) / s), j0, j1);

        // The ground, read once per column and kept in a flat table over the box. The cost figure counts
        // the reads.
        int boxW = maxX - minX + 1;
        var heights = new short[boxW * (maxZ - minZ + 1)];
        // short.MinValue is the "not yet read" marker that At checks.
        Array.Fill(heights, short.MinValue);
        int reads = 0;

        short At(int bw, int bx)
        {
            int i = (bx - minZ) * boxW + (bw - minX);
            if (heights[i] != short.MinValue) return heights[i];
            reads++;
            return heights[i] = (short)Math.Clamp(height(bw, bx), short.MinValue + 1, short.MaxValue);
        }

        bool Steps(int x1, int z1, int x2, int z2)
        {
            int here = At(x1, z1), there = At(x2, z2);
            // A block is enterable only above sea level, no more than climb higher and no more
            // than drop lower than the one left.
            return there > sea && there - here <= climb && here - there <= drop;
        }

        bool Walkable(int x1, int z1, int dx, int dz)
        {
            // The whole stride, one block at a time.
            int sx = Math.Sign(dx), sz = Math.Sign(dz);
            int x = x1, z = z1;
            for (int k = 0; k < Stride; k++)
            {
                // Every block inside the stride is checked, so a single wall or hole between two
                // lattice points blocks the move. Diagonals step both axes at once.
                if (!Steps(x, z, x + sx, z + sz)) return false;
                x += sx; z += sz;
            }
            return true;
        }

        bool Inside(int i, int j) => i >= i0 && i <= i1 && j >= j0 && j <= j1;
        int Index(int i, int j) => (j - j0) * w + (i - i0);

        // --- search -------------------------------------------------------------------------------

        if (At(x0, z0) <= sea) return null;

        // Straight line in blocks.
        float Heuristic(int I, int J)
        {
            float dx = (I - goalI) * s, dz = (J - goalJ) * s;
            return MathF.Sqrt(dx * dx + dz * dz);
        }

        var g = new float[w * h];
        var came = new int[w * h];
        var closed = new bool[w * h];
        Array.Fill(g, float.MaxValue);
        Array.Fill(came, -1);
        var open = new PriorityQueue<(int I, int J), float>();
        int start = Index(0, 0);
        g[start] = 0;
        open.Enqueue((0, 0), Heuristic(0, 0));

        (int I, int J) best = (0, 0);
        float bestH = Heuristic(0, 0);
        int opened = 0;
        bool reached = false;
        while (open.TryDequeue(out var cell, out _))
        {
            int at = Index(cell.I, cell.J);
            // The queue can hold a cell more than once, because a cheaper path re-enqueues it.
            // Older copies are skipped here.
            if (closed[at]) continue;
            closed[at] = true;
            opened++;

            float hr = Heuristic(cell.I, cell.J);
            if (hr < bestH) { bestH = hr; best = cell; }
            // On reaching the goal, best becomes the goal, so the traced route ends there and not
            // at some other cell that tied on distance.
            if (cell.I == goalI && cell.J == goalJ) { reached = true; best = cell; break; }
            // The budget counts closed cells, not enqueues. When it runs out, the route is traced
            // to the cell closest to the goal.
            if (opened >= budget) break;

            // Eight moves, each a whole stride.
            int cx = x0 + cell.I * s, cz = z0 + cell.J * s;
            for (int oz = -1; oz <= 1; oz++)
            for (int ox = -1; ox <= 1; ox++)
            {
                if (ox == 0 && oz == 0) continue;
                int ni = cell.I + ox, nj = cell.J + oz;
                if (!Inside(ni, nj) || closed[Index(ni, nj)]) continue;
                if (!Walkable(cx, cz, ox * s, oz * s)) continue;
                int nx = x0 + ni * s, nz = z0 + nj * s;
                float diag = ox != 0 && oz != 0 ? 1.4142f : 1f;
                // Height change costs half a block per block, up or down.
                float climbing = MathF.Abs(At(nx, nz) - At(cx, cz));
                // Base cost is the stride in blocks: 4 straight, 5.66 diagonal. Water multiplies
                // it by 5, and avoid adds a factor on top. For example, a dry diagonal step with
                // harm 0.5 and a 2-block rise costs 5.66 * 1.5 + 1 = 9.49.
                float cost = g[at] + diag * s * (wet(nx, nz) ? 5 : 1) * (1 + (avoid is { } harm ? harm(nx, nz) : 0)) + climbing * 0.5f;
                int to2 = Index(ni, nj);
                // Only a strictly cheaper path replaces a cell's parent, so ties keep the first
                // path found.
                if (cost >= g[to2]) continue;
                g[to2] = cost;
                came[to2] = at;
                open.Enqueue((ni, nj), cost + Heuristic(ni, nj));
            }
        }

        var points = new List<Vector2>();
        int c = Index(best.I, best.J);
        while (c >= 0)
        {
            // This inverts Index: the column is c mod w, the row is c / w, both shifted back by i0
            // and j0.
            int i = c % w + i0, j = c / w + j0;
            // The middle of the column the search stood in, not its corner.
            points.Add(new Vector2(x0 + i * s + 0.5f, z0 + j * s + 0.5f));
            c = came[c];
        }
        points.Reverse();
        if (reached) points.Add(to);               // the goal itself, which may lie off the lattice
        return new Route(points, reached, opened, reads);
    }

    /// <summary>
    /// A walking cost for places near blocks somebody else is building, for a sketch that should not stand
    /// between them and what they are making. The cost is <paramref name="weight"/> at a centre and falls
    /// linearly to nothing at <paramref name="radius"/>.
    /// </summary>
    public static Func<int, int, float> Berth(IReadOnlyList<(int X, int Z)> centres, float radius, float weight)
    {
        // Buckets are one radius wide, so the 3x3 buckets around a point cover every centre within
        // radius of it.
        int bucket = Math.Max(1, (int)radius);
        var near = new Dictionary<(int, int), List<(int, int)>>();
        foreach (var c in centres)
        {
            var k = ((int)MathF.Floor(c.X / (float)bucket), (int)MathF.Floor(c.Z / (float)bucket));
            if (!near.TryGetValue(k, out var list)) near[k] = list = [];
            list.Add(c);
        }
        return (x, z) =>
        {
            int bx = (int)MathF.Floor(x / (float)bucket), by = (int)MathF.Floor(z / (float)bucket);
            float closest = radius;
            for (int gx = bx - 1; gx <= bx + 1; gx++)
            for (int gz = by - 1; gz <= by + 1; gz++)
            if (near.TryGetValue((gx, gz), out var ring))
                foreach (var c in ring)
                {
                    float dx = c.Item1 - x, dz = c.Item2 - z;
                    closest = MathF.Min(closest, MathF.Sqrt(dx * dx + dz * dz));
                }
            // The cost falls linearly. For example, weight 10, radius 8 and a nearest centre 2
            // away give 10 * (1 - 2/8) = 7.5. An empty list always gives 0.
            return closest >= radius ? 0 : weight * (1 - closest / radius);
        };
    }

    // The next point a looking bot aims at along the walked route: the nearest one around the progress so
    // far, else the nearest from anywhere when the bot has come off it.
    public static Vector2 Aim(IReadOnlyList<Vector2> route, ref int progress, Vector2 feet, float ahead)
    {
        if (route.Count == 0) return feet;
        // Nearest within a window around the progress, and failing that nearest at all.
        int from = Math.Max(0, progress - 3), to = Math.Min(route.Count - 1, progress + 30);
        int near = progress;
        float nd = float.MaxValue;
        for (int i = from; i <= to; i++)
        {
            float d = Vector2.DistanceSquared(route[i], feet);
            if (d < nd) { nd = d; near = i; }
        }
        // 60 * 60 is the squared distance: more than 60 blocks from every point in the window
        // counts as off the route.
        if (nd > 60 * 60)                               // off the route: take any nearer point
            for (int i = 0; i < route.Count; i++)
            {
                float d = Vector2.DistanceSquared(route[i], feet);
                if (d < nd) { nd = d; near = i; }
            }
        progress = near;
        // Aim a little down the route.
        float left = 0;
        int at = near;
        // The walk adds up segment lengths until ahead is covered, and stops at the last point on
        // a short route.
        while (at + 1 < route.Count && left < ahead)
        {
            left += Vector2.Distance(route[at], route[at + 1]);
            at++;
        }
        return route[at];
    }

    public static float OffRoute(IReadOnlyList<Vector2> route, Vector2 feet)
    {
        float best = float.MaxValue;
        foreach (var p in route) best = MathF.Min(best, Vector2.DistanceSquared(p, feet));
        // An empty route gives the square root of float.MaxValue, which is far larger than any
        // real distance.
        return MathF.Sqrt(best);
    }
}
