using System.Collections.Concurrent;

namespace Belnozo.World.Rivers;

/// <summary>
/// Walks from a drawn river's lower end down the water the generated chunks hold, column by
/// column, to the open ocean, and names every column on the way that holds no water the walk can
/// go on in: a dry column, or water standing above the level the walk came down at (a lip). The
/// three shapes a river meets the sea in are walked: an ocean mouth, a lagoon's strait, and a river
/// into a lagoon walked on through its strait.
/// </summary>
public static class MouthWalk
{
    /// <summary>The lowest and highest heights a column is read between.</summary>
    private const int Low = 64, High = 127;

    /// <summary>How far down its drawn channel a walk may slide to find water to start from.</summary>
    private const float MostSlide = 48f;

    /// <summary>How far round the straight box from start to ocean a walk may stray.</summary>
    private const int Margin = 24;

    public enum MouthKind
    {
        OceanMouth,
        Inlet,
        LagoonArrival,
    }

    /// <summary>A sea-bound end: its kind, its course or inlet, the drawn channel's end, and what is drawn past it towards the sea.</summary>
    public sealed record MouthCase(MouthKind Kind, int Id, float EndX, float EndZ, float[] PastX, float[] PastZ);

    /// <summary>A column a walk could not go on through: its top solid block, its top water block (-1 for none), and whether it is a lip.</summary>
    public readonly record struct GapColumn(int X, int Z, int SolidTop, int WaterTop, bool Lip);

    /// <summary>How a walk ended.</summary>
    public sealed class Outcome
    {
        public required MouthCase Mouth { get; init; }

        /// <summary>The walk reached the open ocean over water alone.</summary>
        public bool Opens { get; init; }

        /// <summary>How many columns on the cheapest way to the ocean hold no water to go on in.</summary>
        public int Gap { get; init; }

        public List<GapColumn> GapColumns { get; init; } = new();

        /// <summary>No open ocean lies within the walk's reach.</summary>
        public bool NoOcean { get; init; }

        /// <summary>No water stands on the channel's last run to start from.</summary>
        public bool NoChannelWater { get; init; }

        public int StartX { get; init; }
        public int StartZ { get; init; }
        public int OceanX { get; init; }
        public int OceanZ { get; init; }

        /// <summary>How many of the gap's columns are lips.</summary>
        public int LipSteps { get; init; }

        /// <summary>How far the start slid down the drawn channel from its end to reach water.</summary>
        public float StartSlide { get; init; }

        public int ChunksRead { get; init; }
        public int ColumnsVisited { get; init; }
    }

    /// <summary>
    /// The chunks the walks read, generated once each and shared between walks that run side by
    /// side.
    /// </summary>
    public sealed class ColumnSet
    {
        private readonly ConcurrentDictionary<ChunkPos, Lazy<Chunk>> _chunks = new();
        private int _generated;

        public ColumnSet(TerrainGenerator generator) => Generator = generator;

        public TerrainGenerator Generator { get; }

        public int ChunksGenerated => Volatile.Read(ref _generated);

        private BlockType Block(int x, int y, int z, HashSet<ChunkPos>? read)
        {
            var pos = new ChunkPos(x >> 5, y >> 5, z >> 5);
            read?.Add(pos);
            // Lazy keeps a chunk wanted by two walks at once from being generated twice.
            Chunk chunk = _chunks.GetOrAdd(pos, p => new Lazy<Chunk>(() =>
            {
                var made = new Chunk(p);
                Generator.Generate(made);
                Interlocked.Increment(ref _generated);
                return made;
            })).Value;
            return chunk.Get(x & Chunk.SizeMask, y & Chunk.SizeMask, z & Chunk.SizeMask);
        }

        /// <summary>A column's top water block (-1 for none) and top solid block below it (-1 for none), read from <see cref="High"/> down.</summary>
        public (int WaterTop, int SolidTop) Read(int x, int z, HashSet<ChunkPos>? read = null)
        {
            int water = -1;
            for (int y = High; y >= Low; y--)
            {
                BlockType block = Block(x, y, z, read);
                if (block == BlockType.Water)
                {
                    if (water < 0) water = y;
                    continue;
                }
                // Air, trees and ground cover neither hold water nor stop it.
                if (block == BlockType.Air || !Blocks.Draws(block) || Blocks.IsTreePart(block) || Blocks.IsGroundCover(block)) continue;
                return (water, y);
            }
            return (water, -1);
        }
    }

    /// <summary>
    /// Every sea-bound end whose drawn channel ends inside |x|, |z| &lt;= <paramref name="extent"/>:
    /// the trunks into the ocean, the straits, and the trunks into a lagoon with a strait, in that
    /// order and by course or inlet.
    /// </summary>
    public static List<MouthCase> SeaBoundMouths(RiverNetwork network, int extent)
    {
        Drainage drainage = network.Drainage;
        var river = new Dictionary<int, (float X, float Z)>();
        var past = new Dictionary<int, List<(float X, float Z)>>();
        foreach (RiverSegment s in network.Segments)
        {
            if (!StraightRuns.IsSea(in s))
            {
                if (s.Course >= 0) river[s.Course] = (s.BX, s.BZ);
                continue;
            }
            if (!past.TryGetValue(s.Course, out var points)) past[s.Course] = points = new List<(float X, float Z)> { (s.AX, s.AZ) };
            points.Add((s.BX, s.BZ));
        }

        var mouths = new List<MouthCase>();
        void Add(MouthKind kind, int id, (float X, float Z) end, IEnumerable<(float X, float Z)> beyond)
        {
            if (MathF.Abs(end.X) > extent || MathF.Abs(end.Z) > extent) return;
            var list = beyond.ToList();
            mouths.Add(new MouthCase(kind, id, end.X, end.Z, list.Select(p => p.X).ToArray(), list.Select(p => p.Z).ToArray()));
        }
        IEnumerable<(float X, float Z)> Past(int owner) => past.TryGetValue(owner, out var points) ? points : [];

        for (int c = 0; c < drainage.Courses.Length; c++)
        {
            Course course = drainage.Courses[c];
            if (!course.IsTrunk || course.Root != CourseRoot.Ocean || !river.TryGetValue(c, out var end)) continue;
            Add(MouthKind.OceanMouth, c, end, Past(c));
        }
        for (int i = 0; i < drainage.Inlets.Length; i++)
        {
            // A strait's own channel is its line, flagged as an inlet; its drawn end is where the
            // line leaves its lagoon.
            (float X, float Z)? start = null;
            var beyond = new List<(float X, float Z)>();
            foreach (RiverSegment s in network.Segments)
            {
                if (s.Course != ~i) continue;
                if (start is null && (s.Flags & SegmentFlags.Inlet) != 0) start = (s.AX, s.AZ);
                if (start is not null) beyond.Add((s.BX, s.BZ));
            }
            if (start is { } lineStart) Add(MouthKind.Inlet, i, lineStart, beyond);
        }
        for (int c = 0; c < drainage.Courses.Length; c++)
        {
            Course course = drainage.Courses[c];
            if (!course.IsTrunk || course.Root != CourseRoot.LagoonInlet || course.RootBody < 0 || !river.TryGetValue(c, out var end)) continue;
            int inlet = drainage.SeaBodies[course.RootBody].Inlet;
            if (inlet < 0) continue;
            // Walked on through the lagoon's strait: its bed, then the strait's own points.
            Add(MouthKind.LagoonArrival, c, end, Past(c).Concat(Past(~inlet)));
        }
        return mouths;
    }

    /// <summary>Walks one mouth, reading its columns through the shared set (a set of its own when none is given).</summary>
    public static Outcome Walk(TerrainGenerator generator, RiverNetwork network, MouthCase mouth, int reach, ColumnSet? shared = null) =>
        Study(network, mouth, out _, shared ?? new ColumnSet(generator), reach);

    /// <summary>
    /// Walks one mouth: slides down its drawn channel to the first water, finds the open ocean
    /// nearest what is drawn past its end, then takes the way there over the fewest columns that
    /// hold no water to go on in. <paramref name="path"/> is that way, start to ocean.
    /// </summary>
    public static Outcome Study(RiverNetwork network, MouthCase mouth, out List<(int X, int Z)> path, ColumnSet columns, int reach = 320)
    {
        path = new List<(int X, int Z)>();
        var read = new HashSet<ChunkPos>();

        // The drawn line from the channel's end on through what is drawn past it.
        var lineX = new List<float> { mouth.EndX };
        var lineZ = new List<float> { mouth.EndZ };
        lineX.AddRange(mouth.PastX);
        lineZ.AddRange(mouth.PastZ);
        int startX = 0, startZ = 0;
        float slide = -1f, along = 0f;
        for (int k = 0; k < lineX.Count && slide < 0f && along <= MostSlide; k++)
        {
            float fromX = k == 0 ? lineX[0] : lineX[k - 1], fromZ = k == 0 ? lineZ[0] : lineZ[k - 1];
            float span = MathF.Sqrt((lineX[k] - fromX) * (lineX[k] - fromX) + (lineZ[k] - fromZ) * (lineZ[k] - fromZ));
            int steps = Math.Max(1, (int)MathF.Ceiling(span));
            for (int t = k == 0 ? 0 : 1; t <= steps && along + span * t / steps <= MostSlide; t++)
            {
                int x = (int)MathF.Floor(fromX + (lineX[k] - fromX) * t / steps);
                int z = (int)MathF.Floor(fromZ + (lineZ[k] - fromZ) * t / steps);
                if (columns.Read(x, z, read).WaterTop < 0) continue;
                (startX, startZ, slide) = (x, z, along + span * t / steps);
                break;
            }
            along += span;
        }
        if (slide < 0f)
            return new Outcome { Mouth = mouth, NoChannelWater = true, ChunksRead = read.Count };

        // The open ocean: the ocean node, with ocean on all four sides, nearest the drawn line's end.
        RiverLattice lattice = network.Lattice;
        Drainage drainage = network.Drainage;
        float aimX = lineX[^1], aimZ = lineZ[^1];
        int ocean = -1;
        float nearest = float.MaxValue;
        int around = reach / lattice.Spacing + 1, centre = lattice.Nearest(startX, startZ);
        for (int dj = -around; dj <= around; dj++)
            for (int di = -around; di <= around; di++)
            {
                int ci = lattice.Column(centre) + di, cj = lattice.Row(centre) + dj;
                if (ci < 1 || cj < 1 || ci >= lattice.Side - 1 || cj >= lattice.Side - 1) continue;
                int node = lattice.NodeAt(ci, cj);
                if (drainage.CoastDist[node] != 0 || drainage.CoastDist[node - 1] != 0 || drainage.CoastDist[node + 1] != 0
                    || drainage.CoastDist[node - lattice.Side] != 0 || drainage.CoastDist[node + lattice.Side] != 0)
                    continue;
                int nx = lattice.WorldX(node), nz = lattice.WorldZ(node);
                if (Math.Abs(nx - startX) > reach || Math.Abs(nz - startZ) > reach) continue;
                float d = (nx - aimX) * (nx - aimX) + (nz - aimZ) * (nz - aimZ);
                if (d < nearest || d == nearest && node < ocean) (nearest, ocean) = (d, node);
            }
        if (ocean < 0)
            return new Outcome { Mouth = mouth, NoOcean = true, StartX = startX, StartZ = startZ, StartSlide = slide, ChunksRead = read.Count };
        int oceanX = lattice.WorldX(ocean), oceanZ = lattice.WorldZ(ocean);

        // A 0-1 search over the box round start and ocean: a step into water no higher than the
        // water it leaves costs nothing, a step into a dry column or up onto higher water costs one.
        int x0 = Math.Min(startX, oceanX) - Margin, z0 = Math.Min(startZ, oceanZ) - Margin;
        int w = Math.Abs(oceanX - startX) + 2 * Margin + 1, h = Math.Abs(oceanZ - startZ) + 2 * Margin + 1;
        var cost = new int[w * h];
        Array.Fill(cost, int.MaxValue);
        var from = new int[w * h];
        var water = new int[w * h];
        var solid = new int[w * h];
        var known = new bool[w * h];
        (int, int) At(int cell)
        {
            if (!known[cell])
            {
                (water[cell], solid[cell]) = columns.Read(x0 + cell % w, z0 + cell / w, read);
                known[cell] = true;
            }
            return (water[cell], solid[cell]);
        }
        int first = (startZ - z0) * w + (startX - x0), goal = (oceanZ - z0) * w + (oceanX - x0);
        var queue = new LinkedList<int>();
        cost[first] = 0;
        from[first] = -1;
        At(first);
        queue.AddFirst(first);
        int visited = 0;
        while (queue.Count > 0)
        {
            int cell = queue.First!.Value;
            queue.RemoveFirst();
            visited++;
            if (cell == goal) break;
            int cx = cell % w, cz = cell / w;
            foreach (var (dx, dz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
            {
                int nx = cx + dx, nz = cz + dz;
                if (nx < 0 || nz < 0 || nx >= w || nz >= h) continue;
                int next = nz * w + nx;
                var (wet, _) = At(next);
                int step = wet < 0 || water[cell] >= 0 && wet > water[cell] ? 1 : 0;
                if (cost[cell] + step >= cost[next]) continue;
                cost[next] = cost[cell] + step;
                from[next] = cell;
                if (step == 0) queue.AddFirst(next); else queue.AddLast(next);
            }
        }

        var gaps = new List<GapColumn>();
        for (int cell = goal; cell >= 0; cell = from[cell])
        {
            path.Add((x0 + cell % w, z0 + cell / w));
            int before = from[cell];
            if (before < 0) break;
            bool dry = water[cell] < 0;
            if (dry || water[before] >= 0 && water[cell] > water[before])
                gaps.Add(new GapColumn(x0 + cell % w, z0 + cell / w, solid[cell], water[cell], !dry));
        }
        path.Reverse();
        gaps.Reverse();
        return new Outcome
        {
            Mouth = mouth,
            Opens = gaps.Count == 0,
            Gap = gaps.Count,
            GapColumns = gaps,
            StartX = startX,
            StartZ = startZ,
            OceanX = oceanX,
            OceanZ = oceanZ,
            LipSteps = gaps.Count(g => g.Lip),
            StartSlide = slide,
            ChunksRead = read.Count,
            ColumnsVisited = visited,
        };
    }

    /// <summary>
    /// A block of columns from (<paramref name="x0"/>, <paramref name="z0"/>): each column's top
    /// water block (-1 for none), how deep the water stands over the ground, and its top solid
    /// block.
    /// </summary>
    public static (int WaterTop, int Depth, int SolidTop)[,] Survey(TerrainGenerator generator, int x0, int z0, int width, int height)
    {
        var columns = new ColumnSet(generator);
        var survey = new (int, int, int)[width, height];
        System.Threading.Tasks.Parallel.For(0, height, j =>
        {
            for (int i = 0; i < width; i++)
            {
                var (water, solid) = columns.Read(x0 + i, z0 + j);
                survey[i, j] = (water, water >= 0 ? water - solid : 0, solid);
            }
        });
        return survey;
    }
}
