namespace Belnozo.World.Features;

/// <summary>
/// A set of columns kept as runs along x, row by row in z: the ground a line of cells encloses
/// (<see cref="PoiGround.Enclosed"/>). Distances are measured to the nearest column of the set.
/// </summary>
public sealed class RunRegion
{
    /// <summary>Each row's runs, inclusive, ordered along x.</summary>
    private readonly SortedDictionary<int, List<(int X0, int X1)>> _rows;

    private RunRegion(SortedDictionary<int, List<(int X0, int X1)>> rows, RectI box)
    {
        _rows = rows;
        Box = box;
    }

    /// <summary>The box around every column of the set.</summary>
    public RectI Box { get; }

    /// <summary>The set of the mask's true cells; the mask is <paramref name="w"/> wide and
    /// <paramref name="h"/> deep, row by row, with its first cell at (<paramref name="x0"/>,
    /// <paramref name="z0"/>). Null where the mask holds nothing.</summary>
    public static RunRegion? FromMask(bool[] mask, int x0, int z0, int w, int h)
    {
        var rows = new SortedDictionary<int, List<(int X0, int X1)>>();
        int minX = int.MaxValue, maxX = int.MinValue;
        for (int r = 0; r < h; r++)
        {
            List<(int X0, int X1)>? runs = null;
            for (int c = 0; c < w; c++)
            {
                if (!mask[r * w + c]) continue;
                int start = c;
                while (c + 1 < w && mask[r * w + c + 1]) c++;
                (runs ??= []).Add((x0 + start, x0 + c));
                minX = Math.Min(minX, x0 + start);
                maxX = Math.Max(maxX, x0 + c);
            }
            if (runs != null) rows[z0 + r] = runs;
        }
        if (rows.Count == 0) return null;
        return new RunRegion(rows, new RectI(minX, rows.Keys.First(), maxX, rows.Keys.Last()));
    }

    public bool Contains(int x, int z)
    {
        if (!_rows.TryGetValue(z, out var runs)) return false;
        foreach (var (a, b) in runs)
            if (x >= a && x <= b) return true;
        return false;
    }

    /// <summary>The straight distance from the column to the set, rounded up to a whole column:
    /// zero inside, and never more than <paramref name="cap"/>.</summary>
    public int Distance(int x, int z, int cap)
    {
        if (cap <= 0) return Math.Max(cap, 0);
        long best = (long)cap * cap;
        foreach (var (rz, runs) in _rows)
        {
            long dz = rz - z;
            if (dz * dz >= best) continue;
            foreach (var (a, b) in runs)
            {
                long dx = x < a ? a - x : x > b ? x - b : 0;
                best = Math.Min(best, dx * dx + dz * dz);
            }
        }
        int root = (int)Math.Sqrt(best);
        while ((long)root * root < best) root++;
        while (root > 0 && (long)(root - 1) * (root - 1) >= best) root--;
        return Math.Min(root, cap);
    }

    /// <summary>The square (Chebyshev) gap from the set to the rectangle: zero where they meet.</summary>
    public int Gap(RectI other)
    {
        int best = int.MaxValue;
        foreach (var (rz, runs) in _rows)
        {
            int gz = Math.Max(rz - other.MaxZ, other.MinZ - rz);
            foreach (var (a, b) in runs)
            {
                int gx = Math.Max(a - other.MaxX, other.MinX - b);
                best = Math.Min(best, Math.Max(Math.Max(gx, gz), 0));
            }
        }
        return best;
    }

    /// <summary>The column of the set nearest the rectangle.</summary>
    public (int, int) NearestTo(RectI other)
    {
        long best = long.MaxValue;
        (int, int) at = (Box.MinX, Box.MinZ);
        foreach (var (rz, runs) in _rows)
        {
            long dz = Math.Max(Math.Max(rz - other.MaxZ, other.MinZ - rz), 0);
            foreach (var (a, b) in runs)
            {
                // The run's column nearest the rectangle's x range.
                int x = other.MaxX < a ? a : other.MinX > b ? b : Math.Clamp((Math.Max(a, other.MinX) + Math.Min(b, other.MaxX)) / 2, a, b);
                long dx = Math.Max(Math.Max(x - other.MaxX, other.MinX - x), 0);
                long d = dx * dx + dz * dz;
                if (d < best)
                {
                    best = d;
                    at = (x, rz);
                }
            }
        }
        return at;
    }
}
