namespace Belnozo.World.Rivers;

/// <summary>
/// The WATER IN GENERATION probe (design R14): the reaches a straight run of water could stand
/// on, the longest collinear lattice chains of the courses and the published table's straightest
/// runs, and each reach walked through generated chunks and measured.
/// </summary>
internal static class RiverRunProbe
{
    /// <summary>How far past a lattice chain's ends its reach is walked.</summary>
    private const float ChainMargin = 300f;

    /// <summary>How far past a table run's ends its reach is walked.</summary>
    private const float TableMargin = 200f;

    /// <summary>The window a straight run of water must not fill (RN20b).</summary>
    private const float Window = 256f;

    /// <summary>How far either side of the line the two rulers stand.</summary>
    private const float RulerOffset = 2f;

    /// <summary>How far a lattice run's bearing may lie off a multiple of 45 degrees.</summary>
    private const float LatticeSlackDegrees = 2f;

    /// <summary>
    /// One reach to walk: why it was chosen, its course (a strait as a negative number), the chain
    /// or run it was chosen for (edges or segments, length, start) and the arc range of its line
    /// that is walked.
    /// </summary>
    internal sealed record Reach(string Why, int Course, int ChainEdges, float ChainLength, float ChainX, float ChainZ,
        float FromArc, float ToArc, float[] X, float[] Z, float[] Arc);

    /// <summary>What a reach's walk found.</summary>
    internal readonly record struct Measured(Reach Reach, int Samples, int Gaps, int Open, float LongestLattice,
        float LongestAnyBearing, float LongestBand, int Windows, int Hanging, int ChunksGenerated);

    /// <summary>
    /// The <paramref name="count"/> longest chains of at least <paramref name="minEdges"/> lattice
    /// edges that keep one step direction along a course, longest first, each reach reaching
    /// <see cref="ChainMargin"/> past both ends.
    /// </summary>
    internal static List<Reach> LongestChains(Drainage d, RiverNetwork network, int count, int minEdges)
    {
        var chains = new List<Reach>();
        var l = d.Lattice;
        for (int id = 0; id < d.Courses.Length; id++)
        {
            CoursePoint[] points = d.CopyCourse(id);
            if (points.Length < 2) continue;
            float[] x = points.Select(p => p.X).ToArray(), z = points.Select(p => p.Z).ToArray();
            float[] arc = ArcOf(x, z);
            int start = 0;
            (int, int)? heading = null;
            void Close(int end)
            {
                if (heading != null && end - start >= minEdges)
                    chains.Add(new Reach("lattice", id, end - start, arc[end] - arc[start], x[start], z[start],
                        MathF.Max(0f, arc[start] - ChainMargin), MathF.Min(arc[^1], arc[end] + ChainMargin), x, z, arc));
            }
            for (int k = 1; k < points.Length; k++)
            {
                var step = Step(l, points, k);
                if (step != null && step == heading) continue;
                Close(k - 1);
                // A step off the lattice starts the next chain at its far point.
                start = step == null ? k : k - 1;
                heading = step;
            }
            Close(points.Length - 1);
        }
        return chains.OrderByDescending(c => c.ChainLength).ThenBy(c => c.Course).Take(count).ToList();
    }

    /// <summary>The lattice step from point k - 1 to point k, or null where either lies off the lattice.</summary>
    private static (int, int)? Step(RiverLattice l, CoursePoint[] points, int k)
    {
        int a = points[k - 1].Node, b = points[k].Node;
        if (a == CoursePoint.OffLattice || b == CoursePoint.OffLattice) return null;
        return (Math.Sign(l.Column(b) - l.Column(a)), Math.Sign(l.Row(b) - l.Row(a)));
    }

    /// <summary>
    /// The published table's <paramref name="rivers"/> straightest river runs and
    /// <paramref name="channels"/> straightest runs through a banked channel, each reach the run's
    /// chord carried on <see cref="TableMargin"/> past both ends.
    /// </summary>
    internal static List<Reach> TableRuns(RiverNetwork network, Func<int, int, int> landAt, int rivers, int channels)
    {
        var reaches = new List<Reach>();
        foreach (var run in StraightRuns.AnyBearing(network.Segments).OrderByDescending(r => r.Length).Take(rivers))
            reaches.Add(Chord("table river", run.Course, run.End - run.First, run.AX, run.AZ, run.BX, run.BZ));
        foreach (var run in StraightRuns.Places(StraightRuns.ThroughChannels(network.Segments, landAt))
                     .OrderByDescending(r => r.Length).Take(channels))
            reaches.Add(Chord("table chan", run.Course, run.Pieces, run.AX, run.AZ, run.BX, run.BZ));
        return reaches;
    }

    private static Reach Chord(string why, int course, int pieces, float ax, float az, float bx, float bz)
    {
        float dx = bx - ax, dz = bz - az, length = MathF.Sqrt(dx * dx + dz * dz);
        float ux = length > 1e-3f ? dx / length : 1f, uz = length > 1e-3f ? dz / length : 0f;
        float[] x = { ax - ux * TableMargin, bx + ux * TableMargin };
        float[] z = { az - uz * TableMargin, bz + uz * TableMargin };
        return new Reach(why, course, pieces, length, ax, az, 0f, length + 2f * TableMargin, x, z, ArcOf(x, z));
    }

    private static float[] ArcOf(float[] x, float[] z)
    {
        var arc = new float[x.Length];
        for (int k = 1; k < x.Length; k++)
            arc[k] = arc[k - 1] + MathF.Sqrt((x[k] - x[k - 1]) * (x[k] - x[k - 1]) + (z[k] - z[k - 1]) * (z[k] - z[k - 1]));
        return arc;
    }

    /// <summary>
    /// Walks a reach every <paramref name="spacing"/> voxels through chunks the generator makes,
    /// reading each column's top block: a sample with no water on it nor on either ruler is a gap,
    /// one over a lake or below sea level stands in open water. The runs of water are measured
    /// as the longest straight stretch on a lattice bearing and at any bearing, the longest both
    /// rulers hold, and the windows of <see cref="Window"/> voxels that stay within
    /// <paramref name="corridor"/> of their chord; a bank beside the water more than two under
    /// its surface, and not water, hangs.
    /// </summary>
    internal static Measured MeasureReach(TerrainGenerator generator, RiverNetwork network, Reach reach, double corridor)
    {
        const float Spacing = 2f;
        var chunks = new Dictionary<ChunkPos, Chunk>();
        (int Top, bool Water) Column(int x, int z)
        {
            for (int y = VoxelWorld.Height - 1; y >= 0; y--)
            {
                var cp = new ChunkPos(VoxelWorld.FloorDiv(x, 32), VoxelWorld.FloorDiv(y, 32), VoxelWorld.FloorDiv(z, 32));
                if (!chunks.TryGetValue(cp, out var chunk))
                {
                    chunk = new Chunk(cp);
                    generator.Generate(chunk);
                    chunks[cp] = chunk;
                }
                var block = chunk.Get(x - cp.X * 32, y - cp.Y * 32, z - cp.Z * 32);
                if (block != BlockType.Air) return (y, block == BlockType.Water);
            }
            return (-1, false);
        }

        int n = Math.Max(1, (int)MathF.Floor((reach.ToArc - reach.FromArc) / Spacing) + 1);
        var sx = new float[n]; var sz = new float[n]; var sa = new float[n];
        var wet = new bool[n]; var band = new bool[n];
        int gaps = 0, open = 0, hanging = 0;
        for (int k = 0; k < n; k++)
        {
            sa[k] = reach.FromArc + k * Spacing;
            (sx[k], sz[k]) = StraightRuns.PointAt(reach.X, reach.Z, reach.Arc, reach.X.Length, sa[k]);
            // The rulers stand square to the line's local heading.
            var (ax, az) = StraightRuns.PointAt(reach.X, reach.Z, reach.Arc, reach.X.Length, sa[k] + 1f);
            var (bx, bz) = StraightRuns.PointAt(reach.X, reach.Z, reach.Arc, reach.X.Length, sa[k] - 1f);
            float hx = ax - bx, hz = az - bz, hl = MathF.Max(1e-3f, MathF.Sqrt(hx * hx + hz * hz));
            float nx = -hz / hl, nz = hx / hl;
            int cx = (int)MathF.Floor(sx[k]), cz = (int)MathF.Floor(sz[k]);
            var centre = Column(cx, cz);
            var left = Column((int)MathF.Floor(sx[k] + nx * RulerOffset), (int)MathF.Floor(sz[k] + nz * RulerOffset));
            var right = Column((int)MathF.Floor(sx[k] - nx * RulerOffset), (int)MathF.Floor(sz[k] - nz * RulerOffset));
            wet[k] = centre.Water;
            band[k] = left.Water && right.Water;
            if (!centre.Water && !left.Water && !right.Water) gaps++;
            if (centre.Water && (network.LakeLevel(cx, cz) >= 0 || centre.Top < TerrainGenerator.Sea)) open++;
            if (centre.Water)
            {
                foreach (var side in new[] { left, right })
                    if (!side.Water && side.Top < centre.Top - 2) hanging++;
            }
        }

        float longestLattice = 0f, longestAny = 0f, longestBand = 0f;
        int windows = 0;
        foreach (var (from, to) in Runs(wet))
        {
            float[] x = sx[from..(to + 1)], z = sz[from..(to + 1)], arc = sa[from..(to + 1)].Select(a => a - sa[from]).ToArray();
            foreach (var (a, b) in StraightRuns.StraightWindows(x, z, arc, Spacing, (float)corridor, Spacing))
            {
                longestAny = MathF.Max(longestAny, b - a);
                var (x0, z0) = StraightRuns.PointAt(x, z, arc, x.Length, a);
                var (x1, z1) = StraightRuns.PointAt(x, z, arc, x.Length, b);
                float bearing = MathF.Atan2(x1 - x0, -(z1 - z0)) * 180f / MathF.PI;
                float off = ((bearing % 45f) + 45f) % 45f;
                if (MathF.Min(off, 45f - off) <= LatticeSlackDegrees) longestLattice = MathF.Max(longestLattice, b - a);
            }
            windows += StraightRuns.StraightWindows(x, z, arc, Window, (float)corridor, Spacing).Count;
        }
        foreach (var (from, to) in Runs(band))
            longestBand = MathF.Max(longestBand, sa[to] - sa[from]);
        return new Measured(reach, n, gaps, open, longestLattice, longestAny, longestBand, windows, hanging, chunks.Count);
    }

    /// <summary>The index ranges, first to last inclusive, of the unbroken runs of true.</summary>
    private static IEnumerable<(int, int)> Runs(bool[] on)
    {
        for (int k = 0; k < on.Length; k++)
        {
            if (!on[k]) continue;
            int end = k;
            while (end + 1 < on.Length && on[end + 1]) end++;
            yield return (k, end);
            k = end;
        }
    }
}
