using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>
/// The pure shape calculus of a homestead wall: the cells of a drawn line, the cells a line
/// adds to or takes from a wall, the pieces a wall falls into, what a wall shuts in, and the
/// footprints of its curtain, towers, gatehouses and stairs.
/// <para>Every method here is a function: the same arguments give the same line and the same
/// pieces.</para>
/// </summary>
public static class WallLine
{
    /// <summary>
    /// The body width in columns, rounded up so a body never spans fewer voxels than 0.6 world
    /// units.
    /// </summary>
    public static readonly int BodyColumns = (int)float.Ceiling(WorldScale.ToVoxels(0.6f));

    /// <summary>Chebyshev reach along the wall run.</summary>
    public const int Curtain = 1;

    /// <summary>How far one drag joins to a tower already placed, in cells.</summary>
    public const int TowerReach = 3;

    /// <summary>How far a wall end joins to a later line's near end.</summary>
    public const int GatehouseReach = 7;

    private static readonly (int W, int D) CurtainSize = (8, 3);
    private static readonly (int W, int D) TowerSize = (7, 7);
    private static readonly (int W, int D) GatehouseSize = (15, 7);
    private static readonly (int W, int D) StairSize = (7, 4);

    /// <summary>How near a gate must lie to a wall to count as attached to it, Chebyshev.</summary>
    public const int GateAttach = 3;

    /// <summary>How far two gates must lie from each other to count as two gates.</summary>
    public const int GateSnap = 9;

    /// <summary>A chain's gate spacing, matching the village wall's.</summary>
    public const int GateSpacing = 10;

    // ------------------------------------------------------------------
    // Lines.
    // ------------------------------------------------------------------

    /// <summary>The cells of the line from <paramref name="from"/> to <paramref name="to"/>, one
    /// per step along the longer axis; only <paramref name="to"/> when there is no start, the
    /// two coincide, or the line runs more than <paramref name="maxSteps"/> steps - by default the POI bench's own
    /// cap, whose raster this copies.</summary>
    public static List<(int X, int Z)> Cells((int X, int Z)? from, (int X, int Z) to,
        int maxSteps = Belnozo.Items.PoiBlueprint.MaxWallSteps)
    {
        // The arithmetic is in long so differences between far-apart int coordinates cannot
        // overflow.
        long n = from == null
            ? 0
            : Math.Max(Math.Abs((long)to.X - from.Value.X), Math.Abs((long)to.Z - from.Value.Z));
        (int X, int Z) a = from ?? to;
        if (n == 0 || n > maxSteps)
            return new List<(int, int)> { to };
        // The capacity cast is safe because n is at most maxSteps here.
        var path = new List<(int X, int Z)>((int)n + 1);
        // Each coordinate is interpolated with truncating integer division. From (0,0) to (3,1)
        // this gives (0,0), (1,0), (2,0), (3,1): both ends are always included, with exactly one
        // cell per step.
        for (long t = 0; t <= n; t++)
            path.Add(((int)(a.X + ((long)to.X - a.X) * t / n),
                      (int)(a.Z + ((long)to.Z - a.Z) * t / n)));
        return path;
    }

    /// <summary>How many steps the line between the two cells runs.</summary>
    public static long StepsBetween((int X, int Z) from, (int X, int Z) to) =>
        Math.Max(Math.Abs((long)to.X - from.X), Math.Abs((long)to.Z - from.Z));

    /// <summary>The runs with the cells added, in canonical runs.</summary>
    public static List<CellRun> Added(IEnumerable<CellRun> runs, IEnumerable<(int X, int Z)> cells)
    {
        var have = RunSet.FromRuns(runs, 0, 0);
        var want = RunSet.FromCells(cells);
        return RunSet.Union(new[] { have, want }).Runs.ToList();
    }

    /// <summary>The runs with the cells taken out, in canonical runs.</summary>
    public static List<CellRun> Removed(IEnumerable<CellRun> runs, IEnumerable<(int X, int Z)> cells)
    {
        var have = RunSet.FromRuns(runs, 0, 0);
        var want = RunSet.FromCells(cells);
        var kept = new List<CellRun>();
        RunSet.Difference(have, want, kept, new List<CellRun>());
        return kept;
    }

    /// <summary>A line's cells in canonical runs.</summary>
    public static List<CellRun> Canonical(IEnumerable<CellRun> runs) =>
        RunSet.FromRuns(runs, 0, 0).Runs.ToList();

    /// <summary>The cells of a line merged with another line: a chain is one wall, and a wall
    /// is rendered and walked once.</summary>
    public static List<CellRun> Painted(IEnumerable<CellRun> runs, IEnumerable<CellRun> more) =>
        RunSet.Union(new[] { RunSet.FromRuns(runs, 0, 0), RunSet.FromRuns(more, 0, 0) }).Runs.ToList();

    /// <summary>The cells of a line with another line's cells taken from it.</summary>
    public static List<CellRun> Erased(IEnumerable<CellRun> runs, IEnumerable<CellRun> less)
    {
        var kept = new List<CellRun>();
        RunSet.Difference(RunSet.FromRuns(runs, 0, 0), RunSet.FromRuns(less, 0, 0), kept, new List<CellRun>());
        return kept;
    }

    /// <summary>The cells of a set in run order, so the same line always walks the same way.</summary>
    public static List<(int X, int Z)> CellsOf(RunSet set)
    {
        // The capacity is capped at 1 << 20 so a huge set cannot force a huge up-front allocation.
        // The list still grows past it.
        var list = new List<(int X, int Z)>((int)Math.Min(set.Cells, 1 << 20));
        foreach (CellRun r in set.Runs)
            for (int i = 0; i < r.Len; i++)
                list.Add((r.X0 + i, r.Z));
        return list;
    }

    // ------------------------------------------------------------------
    // What a line can join back to, what reaches off the page, and what is inside.
    // ------------------------------------------------------------------

    /// <summary>A wall grown by the reach on every side: what a continuing line can attach to.</summary>
    public static RunSet Dilated(RunSet set, int by)
    {
        var runs = new List<CellRun>();
        foreach (CellRun r in set.Runs)
            for (int d = -by; d <= by; d++)
                runs.Add(new CellRun(r.Z + d, r.X0 - by, r.Len + 2 * by));
        return RunSet.FromRuns(runs, 0, 0);
    }

    /// <summary>The cell of the wall a point attaches to: its own cell, where it lies on the
    /// wall, nothing when no wall lies within the reach.</summary>
    public static (int X, int Z)? NearestCell(RunSet set, int x, int z, int reach)
    {
        long best = long.MaxValue;
        (int X, int Z)? found = null;
        // A wall's near edge: the nearest cell of each run, so a point off a long run
        // attaches to its end without the middle concealing it.
        foreach (CellRun r in set.Runs)
        {
            // The early continue and break rely on the runs being ordered by Z. Only rows within
            // the reach are scanned.
            if (r.Z < (long)z - reach)
                continue;
            if (r.Z > (long)z + reach)
                break;
            int last = r.X0 + r.Len - 1;
            int nearest = Math.Clamp(x, r.X0, last);
            if (Math.Abs((long)nearest - x) > reach)
                continue;
            long distance = ((long)nearest - x) * ((long)nearest - x)
                + ((long)r.Z - z) * ((long)r.Z - z);
            // Ranking is by squared Euclidean distance among cells within Chebyshev reach. On a
            // tie the run met first keeps the match.
            if (distance < best)
            {
                best = distance;
                found = (nearest, r.Z);
            }
        }
        return found;
    }

    /// <summary>The gate nearest, within the reach, to a point: the index, or -1.</summary>
    public static int NearestGate(IReadOnlyList<(int X, int Z)> gates, int x, int z, int reach)
    {
        long best = long.MaxValue;
        int index = -1;
        for (int i = 0; i < gates.Count; i++)
        {
            long dx = (long)gates[i].X - x;
            long dz = (long)gates[i].Z - z;
            if (Math.Max(Math.Abs(dx), Math.Abs(dz)) > reach)
                continue;
            long distance = dx * dx + dz * dz;
            // Strict comparison: on equal distance the lower gate index wins.
            if (distance < best)
            {
                best = distance;
                index = i;
            }
        }
        return index;
    }

    /// <summary>Whether any cell of the set lies within the reach of a point, tested exactly
    /// rather than against a dilated set.</summary>
    public static bool Near(RunSet set, int x, int z, int reach)
    {
        // Tests (2·reach+1)² cells, so the cost grows with the square of the reach.
        for (int dz = -reach; dz <= reach; dz++)
            for (int dx = -reach; dx <= reach; dx++)
                if (set.Contains(x + dx, z + dz))
                    return true;
        return false;
    }

    /// <summary>A set's Chebyshev components, in discovery order: for the rare composite case
    /// of a line joined to two chains that do not join each other.</summary>
    public static List<RunSet> Components(RunSet set, int link = Curtain)
    {
        var runs = set.Runs.ToList();
        int n = runs.Count;
        if (n == 0)
            return new List<RunSet>();
        int[] parent = new int[n];
        for (int i = 0; i < n; i++)
            parent[i] = i;
        // Path halving. Join always makes the smaller index the root, so a component's root is its
        // first run and groups come out in run order.
        int Root(int i)
        {
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }
        void Join(int a, int b)
        {
            a = Root(a);
            b = Root(b);
            if (a != b)
                parent[Math.Max(a, b)] = Math.Min(a, b);
        }
        // Runs of one row: each row's runs in sorted order, with its first and past-last index.
        var rows = new List<(int Z, int Start, int End)>();
        for (int start = 0, row = 0; start < n; start = row)
        {
            row = start;
            while (row < n && runs[row].Z == runs[start].Z)
                row++;
            rows.Add((runs[start].Z, start, row));
        }
        foreach (var (_, start, end) in rows)
            for (int i = start; i + 1 < end; i++)
                if (runs[i + 1].X0 - ((long)runs[i].X0 + runs[i].Len - 1L) <= link)
                    Join(i, i + 1);
        // Between rows: a run in one row whose span reaches one in a row within the link,
        // over a sorted-span sweep.
        for (int i = 0; i < rows.Count; i++)
        {
            for (int j = i + 1; j < rows.Count && (long)rows[j].Z - rows[i].Z <= link; j++)
            {
                int a = rows[i].Start, b = rows[j].Start;
                while (a < rows[i].End && b < rows[j].End)
                {
                    long ax0 = runs[a].X0, ax1 = ax0 + runs[a].Len - 1;
                    long bx0 = runs[b].X0, bx1 = bx0 + runs[b].Len - 1;
                    // Spans are widened by the link on both sides, so rows up to the link apart
                    // that touch only diagonally still join.
                    if (bx0 <= ax1 + link && ax0 <= bx1 + link)
                        Join(a, b);
                    // The run that ends first cannot overlap anything further along the other row,
                    // so it is the one advanced.
                    if (ax1 < bx1)
                        a++;
                    else
                        b++;
                }
            }
        }
        var groups = new Dictionary<int, List<CellRun>>();
        var order = new List<int>();
        for (int i = 0; i < n; i++)
        {
            int root = Root(i);
            if (!groups.TryGetValue(root, out var cells))
            { groups[root] = cells = new List<CellRun>(); order.Add(root); }
            cells.Add(runs[i]);
        }
        return order.Select(root => RunSet.FromRuns(groups[root], 0, 0)).ToList();
    }

    /// <summary>The corridors of a level wall shut in by it. A corridor is a lake of air
    /// among the cells, counted per row between each row's runs; two corridors in adjacent
    /// rows whose spans meet are one lake; a lake that reaches a row beyond the wall's own
    /// is the street outside it and is not shut in.</summary>
    internal static List<WallChamber> ShutIn(RunSet mask)
    {
        var rows = new List<(int Z, List<(long X0, long X1)> Runs)>();
        foreach (CellRun r in mask.Runs)
        {
            if (rows.Count == 0 || rows[^1].Z != r.Z)
                rows.Add((r.Z, new List<(long, long)>()));
            rows[^1].Runs.Add((r.X0, (long)r.X0 + r.Len - 1));
        }
        if (rows.Count == 0)
            return new List<WallChamber>();
        var parent = new List<int> { 0 };
        int Root(int i)
        {
            while (parent[i] != i)
            {
                parent[i] = parent[parent[i]];
                i = parent[i];
            }
            return i;
        }
        void Join(int a, int b)
        {
            a = Root(a);
            b = Root(b);
            if (a != b)
                parent[Math.Max(a, b)] = Math.Min(a, b);
        }
        // A pocket's row, its span, and the air runs a pocket consists of.
        var cellRow = new List<int> { -1 };
        var cellSpan = new List<(long X0, long X1)> { (0, 0) };
        // Per row: its air runs, in X, as union-find ids.
        var air = new List<(long X0, long X1, int Id)>[rows.Count];
        for (int r = 0; r < rows.Count; r++)
        {
            var wall = rows[r].Runs;
            var a = new List<(long X0, long X1, int Id)>();
            // Every row is bracketed by two outside air spans with id 0. Their far ends are a
            // quarter of long's range, so later +1 and overlap comparisons cannot overflow.
            a.Add((-(long.MaxValue / 4), wall[0].X0 - 1, 0));
            for (int i = 0; i + 1 < wall.Count; i++)
            {
                int id = parent.Count;
                parent.Add(id);
                cellRow.Add(r);
                cellSpan.Add((wall[i].X1 + 1, wall[i + 1].X0 - 1));
                a.Add((wall[i].X1 + 1, wall[i + 1].X0 - 1, id));
            }
            a.Add((wall[^1].X1 + 1, long.MaxValue / 4, 0));
            air[r] = a;
        }
        for (int r = 0; r < rows.Count; r++)
        {
            // A row opens onto the street when the neighbouring wall row is missing or not exactly
            // one Z away. A gap in Z means open air between the rows, not a shut-in corridor.
            bool topOpen = r == 0 || rows[r - 1].Z != rows[r].Z - 1L;
            bool bottomOpen = r == rows.Count - 1 || rows[r + 1].Z != rows[r].Z + 1L;
            // A row with no wall row directly above or below opens onto the street: all of
            // its air is outside.
            foreach (var (_, _, id) in air[r])
                if (id != 0 && (topOpen || bottomOpen))
                    Join(id, 0);
            // Pockets are only linked downward to row r+1, and only when it is the next Z. Each
            // adjacent pair is visited once, from its upper row.
            if (bottomOpen)
                continue;
            var above = air[r];
            var below = air[r + 1];
            int i = 0, j = 0;
            while (i < above.Count && j < below.Count)
            {
                // Air spans join only when they share an X column, so air is four-connected. Two
                // pockets touching only at a corner stay apart unless another path links them.
                if (above[i].X0 <= below[j].X1 && below[j].X0 <= above[i].X1)
                    Join(above[i].Id, below[j].Id);
                if (above[i].X1 < below[j].X1)
                    i++;
                else
                    j++;
            }
        }
        // Roots are always the smallest id in their set, but the outside set is looked up once
        // here rather than assumed to be 0.
        int outside = Root(0);
        var pockets = new Dictionary<int, (long Cells, long SumX, long SumZ, List<CellRun> Runs)>();
        var order = new List<int>();
        for (int id = 1; id < parent.Count; id++)
        {
            int root = Root(id);
            if (root == outside)
                continue;
            if (!pockets.TryGetValue(root, out var p))
            { pockets[root] = p = (0, 0, 0, new List<CellRun>()); order.Add(root); }
            int z = rows[cellRow[id]].Z;
            var (x0, x1) = cellSpan[id];
            long width = x1 - x0 + 1;
            // checked makes the long-to-int casts throw rather than wrap if a span falls outside
            // int range.
            p.Runs.Add(checked(new CellRun(z, (int)x0, (int)width)));
            // (x0 + x1) * width is twice the sum of x0..x1 and is always even, so halving it is
            // exact. For x0 = 2, x1 = 4: 6 * 3 / 2 = 9 = 2 + 3 + 4.
            pockets[root] = (p.Cells + width, p.SumX + (x0 + x1) * width / 2, p.SumZ + (long)z * width, p.Runs);
        }
        return order.Select(root =>
        {
            var p = pockets[root];
            return new WallChamber(p.Cells, p.SumX, p.SumZ, p.Runs);
        }).ToList();
    }

    /// <summary>The pieces a wall becomes, or nothing where the wall is empty or larger than
    /// the cap: the thing drawn and the thing walked are cut from one set.</summary>
    public static IReadOnlyList<WallPiece> Pieces(HomesteadRecord record, HomesteadPlan plan, HomesteadRules rules)
    {
        // Stored walls and gates are relative to the founder. Everything from here on is in world
        // cells.
        var wall = RunSet.FromRuns(plan.Walls, record.FounderX, record.FounderZ);
        if (wall.IsEmpty)
            return Array.Empty<WallPiece>();
        // The cap a wall cannot pass: the larger of the rules' cap and the default one.
        if (wall.Cells > Math.Max(rules.MaxWallCells, HomesteadRules.Default.MaxWallCells))
            return Array.Empty<WallPiece>();
        var components = Components(wall);
        var gated = plan.WallGates?.Select(g =>
            (record.FounderX + g.X, record.FounderZ + g.Z)).Distinct().ToList()
            ?? new List<(int, int)>();
        // Each gate stands with the piece nearest it.
        var mine = components.Select(_ => new List<(int, int)>()).ToList();
        foreach (var gate in gated)
        {
            bool assigned = false;
            // Gates are matched in rings of growing Chebyshev distance, so a gate goes to the
            // piece nearest it. On equal distance the earlier component wins. A gate farther than
            // GateAttach from every piece is dropped.
            for (int reach = 0; reach <= GateAttach && !assigned; reach++)
                for (int i = 0; i < components.Count && !assigned; i++)
                    for (int dz = -reach; dz <= reach && !assigned; dz++)
                        for (int dx = -reach; dx <= reach && !assigned; dx++)
                            if (Math.Max(Math.Abs(dx), Math.Abs(dz)) == reach
                                && components[i].Contains(gate.Item1 + dx, gate.Item2 + dz))
                            { mine[i].Add(gate); assigned = true; }
        }
        var pieces = new List<WallPiece>();
        for (int p = 0; p < components.Count; p++)
        {
            var set = components[p];
            var cells = CellsOf(set);
            // Gates are sorted by Z then X so the key does not depend on the order they were
            // stored in.
            var gates = mine[p].OrderBy(g => g.Item2).ThenBy(g => g.Item1).ToList();
            var (cx, cz, built) = CentreOf(record, rules, set, cells);
            pieces.Add(new WallPiece(cells, gates, set, cx, cz, built, KeyOf(set, gates, cx, cz)));
        }
        return pieces;
    }

    /// <summary>A wall's centre and whether the wall shuts anything in: where it does, the
    /// wall's centroid if a pocket holds it, else the centroid of all its pockets; otherwise
    /// the centre of the homestead square under the middle cell, of the first square, or the
    /// middle cell itself, in that order.</summary>
    private static (int X, int Z, bool Built) CentreOf(HomesteadRecord record, HomesteadRules rules, RunSet set,
        IReadOnlyList<(int X, int Z)> cells)
    {
        var pockets = ShutIn(set);
        if (pockets.Count > 0)
        {
            // The wall's own centroid, where a pocket holds it.
            long sumX = 0, sumZ = 0;
            foreach (var (x, z) in cells)
            { sumX += x; sumZ += z; }
            // Math.Floor on double rounds negative centroids down rather than toward zero.
            int centroidX = (int)Math.Floor((double)sumX / cells.Count);
            int centroidZ = (int)Math.Floor((double)sumZ / cells.Count);
            if (pockets.Any(p => p.Holds(centroidX, centroidZ)))
                return (centroidX, centroidZ, true);
            // ... else the centroid of the pockets' cells together.
            double totalCells = pockets.Sum(p => p.Cells);
            double totalX = pockets.Sum(p => p.SumX);
            double totalZ = pockets.Sum(p => p.SumZ);
            return ((int)Math.Floor(totalX / totalCells), (int)Math.Floor(totalZ / totalCells), true);
        }
        // Nothing shut in: the square under the middle cell.
        var median = cells[cells.Count / 2];
        int medX = median.Item1, medZ = median.Item2;
        int span = rules.Span;
        // The square index is floored so cells west or north of the founder fall in negative
        // squares.
        double gx = Math.Floor((medX - (double)record.FounderX) / span);
        double gz = Math.Floor((medZ - (double)record.FounderZ) / span);
        // The range check comes first so the short casts cannot wrap onto a wrong square.
        if (gx >= short.MinValue && gx <= short.MaxValue && gz >= short.MinValue && gz <= short.MaxValue
            && record.Squares.Contains(new Lattice((short)gx, (short)gz)))
            return ((int)(record.FounderX + gx * span + span / 2),
                    (int)(record.FounderZ + gz * span + span / 2), false);
        if (record.Squares.Count > 0)
        {
            Lattice s = record.Squares[0];
            return ((int)(record.FounderX + s.I * (long)span + span / 2),
                    (int)(record.FounderZ + s.J * (long)span + span / 2), false);
        }
        return (medX, medZ, false);
    }

    /// <summary>A key a wall's structures rebuild on: a hash of its runs, its gates and its
    /// centre, with its cell count, so changing a wall's shape or gates forgets every
    /// structure made of it.</summary>
    private static string KeyOf(RunSet set, IReadOnlyList<(int X, int Z)> gates, int centreX, int centreZ)
    {
        // This is 64-bit FNV-1a: the offset basis here and the prime below, mixing each value's
        // eight bytes lowest first.
        ulong hash = 0xCBF2_9CE4_8422_2325ul;
        void Mix(long value)
        {
            for (int i = 0; i < 8; i++)
            {
                hash ^= (byte)(value >> (8 * i));
                hash *= 0x100_0000_01B3ul;
            }
        }
        foreach (CellRun r in set.Runs)
        { Mix(r.Z); Mix(r.X0); Mix(r.Len); }
        // -1 and -2 mark where runs end and gates end, so cells cannot shift from one list to
        // another and keep the same hash.
        Mix(-1);
        foreach (var g in gates)
        { Mix(g.X); Mix(g.Z); }
        Mix(-2);
        Mix(centreX);
        Mix(centreZ);
        // The cell count is appended after the hash, so walls of different size never share a key
        // even if their hashes collide.
        return hash.ToString("x16") + "/" + set.Cells;
    }

    /// <summary>The cells within seven of a wall where the village wall feature bans trees,
    /// in runs.</summary>
    internal static RunSet Stone(VillageWallFeature feature, RunSet cells)
    {
        var banned = new List<CellRun>();
        // Only cells within seven of the wall are shaped. Each row is scanned for unbroken
        // stretches where the feature bans trees.
        foreach (CellRun r in Dilated(cells, 7).Runs)
        {
            int start = 0, len = 0;
            for (int i = 0; i < r.Len; i++)
            {
                var column = default(ColumnShape);
                feature.ShapeColumn(r.X0 + i, r.Z, ref column);
                if (column.TreesBanned)
                {
                    if (len == 0)
                        start = r.X0 + i;
                    len++;
                }
                else
                {
                    if (len > 0)
                        banned.Add(new CellRun(r.Z, start, len));
                    len = 0;
                }
            }
            // Closes a banned stretch that runs to the end of the row.
            if (len > 0)
                banned.Add(new CellRun(r.Z, start, len));
        }
        return RunSet.FromRuns(banned, 0, 0);
    }

    /// <summary>A wall's parts: the body cells of its curtain, towers and gatehouses, the
    /// gatehouses' archway cells, its stair cells, and its gatehouses.</summary>
    internal sealed class WallParts
    {
        public readonly List<CellRun> Body = new();
        public readonly List<CellRun> Archways = new();
        public readonly List<CellRun> Stairs = new();
        public readonly List<WallGatehouse> Gatehouses = new();
    }

    internal static WallParts PartsOf(WallPiece piece)
    {
        var parts = new WallParts();
        foreach (var run in VillageWall.Runs(piece.Cells))
        {
            var line = VillageWall.Orient(run, piece.CentreX, piece.CentreZ);
            var along = VillageWall.Segments(line);
            // Each gate goes to its nearest cell on this run; a gatehouse stands at each
            // such cell.
            var ends = new List<int>();
            var nearGates = new Dictionary<int, List<(int, int)>>();
            foreach (var gate in piece.Gates)
            {
                int i = VillageWall.NearestOn(line, gate);
                if (i < 0)
                    continue;
                if (!nearGates.TryGetValue(i, out var near))
                {
                    nearGates[i] = near = new List<(int, int)>();
                    // ends keeps the first-seen order of gate cells, so gatehouses are laid in the
                    // order of the piece's gates.
                    ends.Add(i);
                }
                near.Add(gate);
            }
            foreach (var seg in along)
            {
                // A segment with no direction is a single cell. Its curtain is turned by the
                // wall's bearing at that cell.
                if (seg.DirX == 0 && seg.DirZ == 0)
                {
                    var (ox, oz) = VillageWall.Bearing(line, seg.Start);
                    Lay(parts.Body, Covered(CurtainSize, VillageWall.RotationFor(ox, oz),
                        line[seg.Start], 0, 1, 0, 0));
                    continue;
                }
                int rotation = VillageWall.RotationFor(seg.DirX, seg.DirZ);
                // Curtain pieces are laid eight cells at a time, the curtain's width. The last
                // piece covers only the n cells that remain.
                for (int i = 0; i < seg.Count; i += 8)
                {
                    int n = Math.Min(8, seg.Count - i);
                    Lay(parts.Body, Covered(CurtainSize, rotation, line[seg.Start + i], 0, 1, 0, n - 1));
                }
            }
            // A tower over each point where the village wall stands one.
            foreach (var c in VillageWall.Standing(line, piece.Gates))
            {
                int i = VillageWall.NearestOn(line, c);
                if (i < 0)
                    continue;
                var (inX, inZ) = VillageWall.Bearing(line, i);
                Lay(parts.Body, Covered(TowerSize, VillageWall.RotationFor(inX, inZ),
                    c, TowerSize.W / 2, TowerSize.D / 2, 0, TowerSize.W - 1));
            }
            foreach (int i in ends)
            {
                var (inX, inZ) = VillageWall.Bearing(line, i);
                int rotation = VillageWall.RotationFor(inX, inZ);
                var end = line[i];
                // With a width of 15 the midline is column 7, and the archway is columns 5 to 9.
                int midline = GatehouseSize.W / 2;
                // The archway is the five cells across the gatehouse's middle.
                int seatFrom = midline - 2;
                var body = Covered(GatehouseSize, rotation, end, midline, GatehouseSize.D / 2, 0, GatehouseSize.W - 1);
                var archway = Covered(GatehouseSize, rotation, end, midline, GatehouseSize.D / 2, seatFrom, midline + 2);
                Lay(parts.Body, body);
                Lay(parts.Archways, archway);
                parts.Gatehouses.Add(new WallGatehouse(end, body, archway, nearGates[i]));
                StairBeside(line, along, i, parts.Stairs);
            }
        }
        return parts;
    }

    /// <summary>The stair beside a gatehouse, on the outward side of the segment that carries
    /// the gate: past the gatehouse where the segment is long enough, else before it, and
    /// none where neither fits.</summary>
    private static void StairBeside(IReadOnlyList<(int X, int Z)> walk, List<VillageWall.Segment> along,
        int gate, List<CellRun> into)
    {
        var carried = along.FirstOrDefault(s => gate >= s.Start && gate < s.Start + s.Count);
        if (carried.DirX == 0 && carried.DirZ == 0)
            return;
        // The stair starts eight cells past the gate along the segment and needs seven cells
        // (StairSize.W) to fit; if it overruns the segment it moves fourteen cells before the gate
        // instead. With the gate at offset 3 of a 30-cell segment it starts at 11; with the gate
        // at offset 10 of 20, 18 overruns and -4 is before the segment, so there is no stair.
        int at = gate - carried.Start + 8;
        if (at + 7 > carried.Count)
            at = gate - carried.Start - 14;
        if (at < 0 || at + 7 > carried.Count)
            return;
        // The stair is laid one cell against the Outward direction from this walk cell.
        var cell = walk[carried.Start + at];
        var (outX, outZ) = VillageWall.Outward(carried.DirX, carried.DirZ);
        Lay(into, Covered(StairSize, VillageWall.RotationFor(carried.DirX, carried.DirZ),
            (cell.Item1 - outX, cell.Item2 - outZ), 0, StairSize.D - 1, 0, StairSize.W - 1));
    }

    private static RectI Covered((int W, int D) size, int rotation, (int X, int Z) at, int localX, int localZ, int from, int to)
    {
        // The origin is placed so that local cell (localX, localZ) lands on the given world cell
        // under the rotation.
        var (sy, sx) = PieceOrigin(size.W, size.D, rotation, localX, localZ, at.Item1, at.Item2);
        var a = StructureFeature.Cell(sy, sx, size.W, size.D, rotation, from, 0);
        var b = StructureFeature.Cell(sy, sx, size.W, size.D, rotation, to, size.D - 1);
        // Taking min and max of opposite corners gives the same rectangle whatever the rotation.
        return new RectI(Math.Min(a.Item1, b.Item1), Math.Min(a.Item2, b.Item2),
            Math.Max(a.Item1, b.Item1), Math.Max(a.Item2, b.Item2));
    }

    private static (int Y0, int X0) PieceOrigin(int sizeX, int sizeZ, int rotation, int localX, int localZ, int worldX, int worldZ)
    {
        // Masking with 3 maps any rotation, including negative ones, onto a quarter turn from 0 to
        // 3.
        return ((rotation & 3) switch
        {
            1 => (worldX - (sizeZ - 1 - localZ), worldZ - localX),
            2 => (worldX - (sizeX - 1 - localX), worldZ - (sizeZ - 1 - localZ)),
            3 => (worldX - localZ, worldZ - (sizeX - 1 - localX)),
            _ => (worldX - localX, worldZ - localZ),
        });
    }

    private static void Lay(List<CellRun> into, RectI rect)
    {
        for (int z = rect.MinZ; z <= rect.MaxZ; z++)
            into.Add(new CellRun(z, rect.MinX, rect.MaxX - rect.MinX + 1));
    }

    /// <summary>A wall piece's ground: what it stands on, what makes it an obstacle, and its
    /// gatehouses, each cut from the same parts.</summary>
    internal static WallGround GroundOf(WallPiece piece)
    {
        var parts = PartsOf(piece);
        // The ground is the body and the stairs, archways included; the mass leaves the
        // archways open.
        return new WallGround(
            RunSet.Union(new[] { RunSet.FromRuns(parts.Body, 0, 0), RunSet.FromRuns(parts.Stairs, 0, 0) }),
            RunSet.FromRuns(SolidRuns(parts), 0, 0), parts.Gatehouses);
    }

    /// <summary>The cells a wall's mass stands on: its body less each gatehouse's archway,
    /// and its stairs.</summary>
    private static List<CellRun> SolidRuns(WallParts parts)
    {
        // Without archways the lists are returned unmerged. Callers pass them through FromRuns,
        // which canonicalizes them.
        if (parts.Archways.Count == 0)
            return parts.Body.Concat(parts.Stairs).ToList();
        var body = RunSet.FromRuns(parts.Body, 0, 0);
        var kept = new List<CellRun>();
        RunSet.Difference(body, RunSet.FromRuns(parts.Archways, 0, 0), kept, new List<CellRun>());
        kept.AddRange(parts.Stairs);
        return kept;
    }

    /// <summary>All walls' masses as one set.</summary>
    internal static RunSet SolidOf(IEnumerable<WallParts> walls)
    {
        var runs = new List<CellRun>();
        foreach (var parts in walls)
            runs.AddRange(SolidRuns(parts));
        return RunSet.FromRuns(runs, 0, 0);
    }

    /// <summary>The solid cells grown by one less than the body towards lower X and Z: the
    /// cells from which a body of that many columns would reach the mass.</summary>
    internal static RunSet Blocked(RunSet solid, int body)
    {
        // A body of one column has no skin. With body 3, run Z=10, X0=5, Len=4 becomes rows 8 to
        // 10 at X0=3, Len=6.
        int skin = Math.Max(0, body - 1);
        var runs = new List<CellRun>();
        foreach (CellRun r in solid.Runs)
            for (int d = -skin; d <= 0; d++)
                runs.Add(new CellRun(r.Z + d, r.X0 - skin, r.Len + skin));
        return RunSet.FromRuns(runs, 0, 0);
    }

    internal static WallStone StoneOf(IReadOnlyList<WallPiece> pieces) => new(pieces);
}
