using System.Numerics;

namespace Belnozo.World.Features;

/// <summary>
/// The cheapest way between two nodes of a water field, for a road led round water, high
/// country or a deep cutting. Dry ground costs its length; high country costs more the higher
/// it stands, and the ground beside it a little more than open country, so a way round is taken
/// where one exists; standing water is closed, or waded at a heavy price on a charged search.
/// Costs are in blocks, and a search gives up once the cheapest way left costs more than its
/// budget.
/// </summary>
public static class ShoreRoute
{
    /// <summary>How much dearer a block of wading is than a block of dry road.</summary>
    public const int WadeFactor = 8;

    /// <summary>How much dearer a block of high country is, before its height is counted.</summary>
    public const int HighFactor = 10;

    /// <summary>Relief above the high line that doubles a high node's price again.</summary>
    public const int HighStep = 8;

    /// <summary>The extra, in blocks per block, of a node beside high country.</summary>
    public const int BesideFactor = 4;

    /// <summary>The price of a block of climb or fall between two nodes, on a search that minds it.</summary>
    public const int ClimbFactor = 4;

    private static readonly (int DX, int DY)[] Steps =
    [
        (1, 0), (-1, 0), (0, 1), (0, -1), (1, 1), (1, -1), (-1, 1), (-1, -1),
    ];

    /// <summary>The budget for a way of this many blocks.</summary>
    public static long CeilingFor(float blocks) => (long)MathF.Ceiling(blocks);

    /// <summary>
    /// The budget for a dry way round between two points of a line: what a clear road two and a
    /// half times as long may cost, plus whatever the high country the line itself crosses would.
    /// </summary>
    public static long DryCeiling(IWaterField field, IReadOnlyList<Vector2> line, int lo, int hi)
    {
        float length = 0f;
        long extra = 0;
        var seen = new HashSet<(int, int)>();
        for (int i = lo; i < hi && i + 1 < line.Count; i++)
        {
            float segment = Vector2.Distance(line[i], line[i + 1]);
            length += segment;
            int samples = Math.Max(1, (int)MathF.Ceiling(segment / WaterLattice.Spacing));
            for (int s = 0; s <= samples; s++)
            {
                Vector2 at = Vector2.Lerp(line[i], line[i + 1], (float)s / samples);
                var node = (WaterLattice.NearestNode(at.X), WaterLattice.NearestNode(at.Y));
                if (seen.Add(node))
                    extra += (long)MathF.Ceiling(Extra(field, node.Item1, node.Item2, WaterLattice.Spacing, false));
            }
        }
        return CeilingFor(2.5f * length + 256f) + extra;
    }

    /// <summary>
    /// The nodes of the cheapest way from start to goal inside the rectangle (both ends
    /// included), or null where there is none within the budget. An uncharged search never
    /// wades; a blocked node is never entered; with <paramref name="highFree"/> high country
    /// costs no more than open ground, and with <paramref name="climb"/> every block of climb or
    /// fall between nodes is paid for.
    /// </summary>
    public static List<(int X, int Y)>? Find(IWaterField field, (int X, int Y) start, (int X, int Y) goal, RectI rect,
        bool uncharged = true, long budget = 0, Func<int, int, bool>? blocks = null, bool highFree = false, bool climb = false)
    {
        if (!rect.Contains(start.X, start.Y) || !rect.Contains(goal.X, goal.Y)) return null;
        if (budget <= 0)
        {
            float straight = Vector2.Distance(new Vector2(start.X, start.Y), new Vector2(goal.X, goal.Y)) * WaterLattice.Spacing;
            budget = CeilingFor(2.5f * straight + 256f);
        }

        var cost = new Dictionary<(int, int), double> { [start] = 0d };
        var came = new Dictionary<(int, int), (int, int)>();
        var done = new HashSet<(int, int)>();
        var open = new PriorityQueue<(int X, int Y), (double Cost, long Order)>();
        long order = 0;
        open.Enqueue(start, (0d, order++));
        while (open.TryDequeue(out var at, out var key))
        {
            if (key.Cost > budget) return null;
            if (!done.Add(at)) continue;
            if (at == goal) return Walk(came, start, goal);
            foreach (var (dx, dy) in Steps)
            {
                var next = (at.X + dx, at.Y + dy);
                if (!rect.Contains(next.Item1, next.Item2) || done.Contains(next)) continue;
                bool end = next == goal;
                if (!end && blocks?.Invoke(next.Item1, next.Item2) == true) continue;
                bool wet = field.IsWet(next.Item1, next.Item2);
                if (wet && uncharged && !end) continue;
                double length = dx != 0 && dy != 0 ? WaterLattice.Spacing * 1.41421356 : WaterLattice.Spacing;
                double step = length * (wet ? WadeFactor : 1) + Extra(field, next.Item1, next.Item2, (float)length, highFree);
                if (climb)
                    step += Math.Abs(field.Relief(next.Item1, next.Item2) - field.Relief(at.X, at.Y)) * ClimbFactor;
                double total = key.Cost + step;
                if (cost.TryGetValue(next, out double known) && known <= total) continue;
                cost[next] = total;
                came[next] = at;
                open.Enqueue(next, (total, order++));
            }
        }
        return null;
    }

    /// <summary>What entering a node costs over its plain length: the high country on it or beside it.</summary>
    private static float Extra(IWaterField field, int nx, int ny, float length, bool highFree)
    {
        if (highFree) return 0f;
        int relief = field.Relief(nx, ny);
        if (relief > IWaterField.HighRelief)
            return length * HighFactor * (1f + (relief - IWaterField.HighRelief) / (float)HighStep);
        foreach (var (dx, dy) in Steps)
            if (field.IsHigh(nx + dx, ny + dy))
                return length * BesideFactor;
        return 0f;
    }

    private static List<(int X, int Y)> Walk(Dictionary<(int, int), (int, int)> came, (int X, int Y) start, (int X, int Y) goal)
    {
        var path = new List<(int X, int Y)> { goal };
        var at = goal;
        while (at != start)
        {
            at = came[at];
            path.Add(at);
        }
        path.Reverse();
        return path;
    }

    /// <summary>
    /// A route's nodes as a road's waypoints, from the start point to the goal point: straight
    /// runs drawn as one segment wherever the segment keeps to the route's own nodes or to open
    /// dry ground, so no corner of high country or water is cut; at most
    /// <paramref name="most"/> of them.
    /// </summary>
    public static List<Vector2> ToWaypoints(IWaterField field, IReadOnlyList<(int, int)> nodes, Vector2 startPoint,
        Vector2 goalPoint, int most)
    {
        if (nodes.Count == 0) return new List<Vector2> { startPoint, goalPoint };
        var points = nodes.Select(n => new Vector2(WaterLattice.WorldOf(n.Item1), WaterLattice.WorldOf(n.Item2))).ToList();
        points[0] = startPoint;
        points[^1] = goalPoint;
        var own = new HashSet<(int, int)>(nodes);

        bool Clear(Vector2 a, Vector2 b)
        {
            int samples = Math.Max(1, (int)MathF.Ceiling(Vector2.Distance(a, b) / 4f));
            for (int s = 0; s <= samples; s++)
            {
                Vector2 p = Vector2.Lerp(a, b, (float)s / samples);
                var node = (WaterLattice.NearestNode(p.X), WaterLattice.NearestNode(p.Y));
                if (own.Contains(node)) continue;
                if (field.IsWet(node.Item1, node.Item2) || field.IsHigh(node.Item1, node.Item2)) return false;
            }
            return true;
        }

        var waypoints = new List<Vector2> { points[0] };
        int anchor = 0;
        while (anchor < points.Count - 1)
        {
            int reach = anchor + 1;
            for (int j = points.Count - 1; j > anchor + 1; j--)
                if (Clear(points[anchor], points[j])) { reach = j; break; }
            waypoints.Add(points[reach]);
            anchor = reach;
        }
        if (most >= 2 && waypoints.Count > most)
        {
            // Too many: an even pick, the two ends always kept.
            var picked = new List<Vector2>(most);
            for (int k = 0; k < most; k++)
                picked.Add(waypoints[(int)Math.Round(k * (waypoints.Count - 1) / (double)(most - 1))]);
            waypoints = picked;
        }
        return waypoints;
    }
}
