using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>
/// A set of cells stored as the maximal horizontal runs that cover it, one sorted list of
/// non-adjacent <c>[x0,x1]</c> pairs per row. The cell counts that matter for overlap and for
/// the drawn drape are thousands of times larger than the run counts, so nothing downstream
/// of this is expanded back into a cell dictionary; the lazy diff and the gesture walk ask
/// only per run.
/// </summary>
public sealed class RunSet
{
    /// <summary>A coordinate no plot placement approaches, so an offset sum cannot wrap.</summary>
    public const int Limit = 1_000_000_000;

    /// <summary>The empty set.</summary>
    public static readonly RunSet Empty = new(new Dictionary<int, (int X0, int X1)[]>());

    private readonly Dictionary<int, (int X0, int X1)[]> _rows;
    private readonly int[] _rowKeys;

    private RunSet(Dictionary<int, (int X0, int X1)[]> rows)
    {
        _rows = rows;
        // Row keys are sorted once here so that Runs, Print, SameAs and ClippedTo all read rows in
        // ascending order without sorting again.
        _rowKeys = rows.Keys.OrderBy(z => z).ToArray();
        long cells = 0;
        int minX = int.MaxValue,
            maxX = int.MinValue;
        foreach (var runs in rows.Values)
        foreach (var (x0, x1) in runs)
        {
            // The count is taken in long, so a run spanning the whole limit range, about two
            // billion cells, cannot overflow the sum.
            cells += (long)x1 - x0 + 1L;
            minX = Math.Min(minX, x0);
            maxX = Math.Max(maxX, x1);
        }
        Cells = cells;
        // An empty set has no bounds rather than an inverted rect built from the MaxValue and
        // MinValue seeds.
        Bounds =
            rows.Count == 0
                ? null
                : new RectI(minX, _rowKeys[0], maxX, _rowKeys[^1]);
    }

    public long Cells { get; }
    public RectI? Bounds { get; }

    /// <summary>No cell.</summary>
    public bool IsEmpty => _rows.Count == 0;

    /// <summary>Adopts runs relative to an origin, sorted and merged into maximal runs. An
    /// empty run, or one whose start lies past the limit, is skipped; a run that pokes past
    /// the limit is cut off rather than wrapped into a different place.</summary>
    public static RunSet FromRuns(IEnumerable<CellRun> runs, int offsetX, int offsetZ)
    {
        var raw = new Dictionary<int, List<(int X0, int X1)>>();
        // A null sequence reads as no runs and yields the empty set.
        foreach (var run in runs ?? [])
        {
            if (run.Len <= 0)
                continue;
            // The sums are taken in long so an offset near the int range cannot wrap before the
            // limit check. For example, offset 2,000,000,000 plus 500,000,000 stays positive and
            // is then rejected.
            long z = (long)offsetZ + run.Z,
                x0 = (long)offsetX + run.X0;
            if (Math.Abs(z) > Limit || Math.Abs(x0) > Limit)
                continue;
            // The end is clamped to the limit, so a run starting at 999,999,990 with length 20
            // keeps only the cells up to 1,000,000,000.
            long x1 = Math.Min(x0 + run.Len - 1, Limit);
            if (!raw.TryGetValue((int)z, out var row))
                raw[(int)z] = row = [];
            row.Add(((int)x0, (int)x1));
        }
        return Made(raw);
    }

    /// <summary>A set out of single cells, merged into maximal runs.</summary>
    public static RunSet FromCells(IEnumerable<(int X, int Z)> cells)
    {
        var raw = new Dictionary<int, List<(int X0, int X1)>>();
        foreach (var (x, z) in cells ?? [])
        {
            if (!raw.TryGetValue(z, out var row))
                raw[z] = row = [];
            row.Add((x, x));
        }
        return Made(raw);
    }

    /// <summary>The union of runs already in memory, re-merged.</summary>
    public static RunSet Union(IEnumerable<RunSet> sets)
    {
        var raw = new Dictionary<int, List<(int X0, int X1)>>();
        foreach (var set in sets)
            foreach (var (z, row) in set._rows)
            {
                if (!raw.TryGetValue(z, out var mut))
                    raw[z] = mut = [];
                mut.AddRange(row);
            }
        return Made(raw);
    }

    private static RunSet Made(Dictionary<int, List<(int X0, int X1)>> raw)
    {
        var rows = new Dictionary<int, (int X0, int X1)[]>(raw.Count);
        foreach (var (z, runs) in raw)
        {
            // Runs are sorted by start, then by end, so the merge below only ever has to look at
            // the last merged run.
            runs.Sort(
                (a, b) => a.X0 != b.X0 ? a.X0.CompareTo(b.X0) : a.X1.CompareTo(b.X1)
            );
            var merged = new List<(int X0, int X1)>(runs.Count);
            foreach (var (x0, x1) in runs)
                if (merged.Count > 0 && x0 <= merged[^1].X1 + 1L)
                    merged[^1] = (merged[^1].X0, Math.Max(merged[^1].X1, x1));
                else
                    merged.Add((x0, x1));
            rows[z] = [.. merged];
        }
        return new(rows);
    }

    /// <summary>Whether the cell at this absolute position is in the set, by a binary search
    /// over the row's sorted runs.</summary>
    public bool Contains(int x, int z)
    {
        if (!_rows.TryGetValue(z, out var row))
            return false;
        int lo = 0,
            hi = row.Length - 1;
        while (lo <= hi)
        {
            // Both indices are non-negative and less than the row length, so this sum cannot
            // overflow.
            var mid = (lo + hi) >> 1;
            if (x < row[mid].X0)
                hi = mid - 1;
            else if (x > row[mid].X1)
                lo = mid + 1;
            else
                return true;
        }
        return false;
    }

    /// <summary>The runs in a deterministic order: ascending row, then ascending column. Every
    /// sweep over a set reads it this way, so a digest of one is reproducible run to run.</summary>
    public IEnumerable<CellRun> Runs
    {
        get
        {
            foreach (var z in _rowKeys)
                foreach (var (x0, x1) in _rows[z])
                    yield return new(z, x0, checked(x1 - x0 + 1));
        }
    }

    /// <summary>The runs, clipped to a window, the clipping done in run space: only the run's
    /// two ends are compared with the window, never each cell of it, so this is as costly as
    /// the runs rather than as the cells.</summary>
    public RunSet ClippedTo(RectI rect)
    {
        var raw = new Dictionary<int, List<(int X0, int X1)>>();
        foreach (var z in _rowKeys)
        {
            if (z < rect.MinZ || z > rect.MaxZ)
                continue;
            foreach (var (a0, a1) in _rows[z])
            {
                var x0 = Math.Max(a0, rect.MinX);
                var x1 = Math.Min(a1, rect.MaxX);
                // A run lying wholly outside the window in X ends up with its start past its end,
                // and is dropped.
                if (x0 <= x1)
                {
                    if (!raw.TryGetValue(z, out var row))
                        raw[z] = row = [];
                    row.Add((x0, x1));
                }
            }
        }
        return Made(raw);
    }

    /// <summary>The set difference both ways, structurally: every row of one minus the run on
    /// that row of the other. Neither set's cells are expanded, so this is as costly as the two
    /// drapes are in runs rather than in the cells under them.</summary>
    public static void Difference(
        RunSet a,
        RunSet b,
        List<CellRun> onlyInA,
        List<CellRun> onlyInB
    )
    {
        // Rows present in either set are visited in ascending order, so both output lists come out
        // ordered by row.
        foreach (var z in a._rowKeys.Union(b._rowKeys).OrderBy(z => z))
        {
            var ra = a._rows.TryGetValue(z, out var mine) ? mine : [];
            var rb = b._rows.TryGetValue(z, out var theirs) ? theirs : [];
            // Each direction is worked out from the same pair of rows, and a row missing from one
            // side is subtracted as empty.
            Subtract(z, ra, rb, onlyInA);
            Subtract(z, rb, ra, onlyInB);
        }
    }

    /// <summary>The part of one sorted run list not in another, as runs, gaps found by moving
    /// along both lists in step.</summary>
    private static void Subtract(
        int z,
        (int X0, int X1)[] from,
        (int X0, int X1)[] take,
        List<CellRun> into
    )
    {
        var skip = 0;
        foreach (var (x0, x1) in from)
        {
            // Runs of the taken list that end before this run are skipped for good; since both
            // lists are sorted, no later run can reach them.
            while (skip < take.Length && take[skip].X1 < x0)
                skip++;
            // The cursor is a long because stepping past a taken run that ends at int.MaxValue
            // gives int.MaxValue + 1.
            var x = (long)x0;
            // The scan starts at skip rather than skip+1 because one taken run can straddle
            // several runs of the first list.
            for (var k = skip; x <= x1; k++)
                if (k >= take.Length || take[k].X0 > x1)
                {
                    // Everything from the cursor to the end of the run is left over. For example,
                    // with the run [0,9] and the taken run [2,4], this adds the cells 5 to 9.
                    into.Add(new(z, (int)x, (int)(x1 - x + 1)));
                    break;
                }
                else
                {
                    // The gap before this taken run is emitted only when there is one; a taken run
                    // that starts at or before the cursor cuts off the front.
                    if (take[k].X0 > x)
                        into.Add(new(z, (int)x, take[k].X0 - (int)x));
                    x = take[k].X1 + 1L;
                }
        }
    }

    /// <summary>Whether two sets hold exactly the same cells.</summary>
    public bool SameAs(RunSet other)
    {
        // Cell count and row count are cheap checks that settle most mismatches before any runs
        // are compared.
        if (Cells != other.Cells || _rowKeys.Length != other._rowKeys.Length)
            return false;
        for (var i = 0; i < _rowKeys.Length; i++)
        {
            if (_rowKeys[i] != other._rowKeys[i])
                return false;
            // Runs are maximal and sorted, so equal cell sets always have identical run arrays.
            // That makes an element-wise comparison exact.
            if (
                !_rows[_rowKeys[i]]
                    .AsSpan()
                    .SequenceEqual(other._rows[_rowKeys[i]])
            )
                return false;
        }
        return true;
    }

    /// <summary>A digest of every cell, one line a row, the column ranges of that row joined
    /// ascending, followed by the cell count.</summary>
    public string Print()
    {
        var sb = new System.Text.StringBuilder();
        foreach (var z in _rowKeys)
        {
            sb.Append(z).Append(':');
            foreach (var (x0, x1) in _rows[z])
                sb.Append(x0).Append('-').Append(x1).Append(',');
            sb.Append(';');
        }
        // The cell count is appended next to the hash so two digests with different sizes can be
        // told apart at a glance.
        return Items.StableHash.Of(sb.ToString()).ToString("x8") + "/" + Cells;
    }
}
