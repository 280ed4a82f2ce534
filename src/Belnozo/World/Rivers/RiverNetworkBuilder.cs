/*
 * Builds a drainage network on a square lattice through a fixed chain of stages. It samples
 * heights and climate from the generator's landform, marks sea bodies, floods the surface inward
 * from the ocean, picks a downhill receiver for every node, routes flats, and records where each
 * receiver chain leaves its basin. Flow is then summed in topological order, short stubs and
 * chains fed only by standing water are hidden, and depressions become lakes, breaches or
 * sea-linked basins. Visible nodes are traced into courses whose mouths are aimed and merged. The
 * per-node arrays are shared state written stage by stage, so each stage reads what earlier ones
 * left; Run and RunM1Sea fix that order.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Belnozo.World.Rivers;

/// <summary>
/// Turns the terrain's landform into a drainage network: sea bodies, basins, lakes, lagoon inlets and
/// river courses. It samples the terrain through the generator's landform on its own lattice, so it
/// can run before the shared world is built.
/// </summary>
public sealed partial class RiverNetworkBuilder
{
    /// <summary>How many points a merging mouth may be cut back while it looks for a low enough junction.</summary>
    private const int MergeCutBackPoints = 4;

    /// <summary>Flood buckets: 0..512 plus headroom.</summary>
    private const int Buckets = 513;

    /// <summary>
    /// Per-node bits kept in _flag; each flag has its own bit so a node can carry several. Sea
    /// marks heights of 92 or less that still belong to a sea body, Ocean the sea bodies counted as
    /// open sea, Wall the land nodes on the lattice border that the flood may not enter, and
    /// Flooded the nodes the flood reached.
    /// </summary>
    private const byte FlagSea = 1;
    private const byte FlagOcean = 2;
    private const byte FlagWall = 4;
    private const byte FlagFlooded = 8;
    /// <summary>
    /// Set by ResolveFlats on flooded land nodes that found no strictly lower neighbour, and read
    /// back by its labelling and routing.
    /// </summary>
    private const byte FlagFlat = 16;
    /// <summary>
    /// Marks nodes that carry a drawn river; it is set by Accumulate and ForceLakeOutletsVisible
    /// and cleared by the prune passes.
    /// </summary>
    private const byte FlagVisible = 32;
    /// <summary>
    /// Set when at least half of a node's accumulated flow came from nodes whose mountain mask
    /// reaches MountainFedMaskCut.
    /// </summary>
    private const byte FlagMountainFed = 64;
    /// <summary>
    /// Set on a receiver when a visible land node drains into it, so a desert node below a visible
    /// river can stay visible.
    /// </summary>
    private const byte FlagVisibleDonor = 128;

    private readonly TerrainGenerator _generator;
    private readonly RingsSnapshot _rings;
    private readonly DrainageBuildOptions _options;
    private readonly DrainageKey _key;
    private readonly RiverLattice _lattice;

    /// <summary>The landform's dials, swept by <see cref="DrainageBuildOptions.Dials"/>.</summary>
    private readonly RiverDials _dials;

    /// <summary>
    /// Node count of the square lattice; node indices run from zero to this count minus one, laid
    /// out row by row as iz * Side + ix.
    /// </summary>
    private readonly int _nodes;
    /// <summary>
    /// Smallest accumulated flow a node needs to become visible; the dials derive it from the
    /// lattice spacing, so it changes with spacing.
    /// </summary>
    private readonly float _qmin;

    /// <summary>Mountain feed is counted where the mountain mask reaches this value.</summary>
    private const float MountainFedMaskCut = 0.2f;

    /// <summary>The bound on the prune passes.</summary>
    private const int MaxPasses = 256;

    /// <summary>The share of an M1 lake's nodes that must be kept for the lake to be remembered.</summary>
    private const double KeptM1LakeShare = 0.5;

    /// <summary>
    /// Course points live in one flat list and each course names its slice by First and Count;
    /// Restitch rebuilds this list after the mouths change.
    /// </summary>
    private readonly List<Course> _courses = [];
    private readonly List<CoursePoint> _points = [];
    private readonly List<Depression> _depressions = [];
    private readonly List<LagoonInlet> _inlets = [];
    /// <summary>
    /// Strait nodes of every inlet, stored back to back; each LagoonInlet records where its slice
    /// starts and how many nodes it holds.
    /// </summary>
    private readonly List<int> _inletNodes = [];
    private readonly List<Sill> _sills = [];

    /// <summary>
    /// Per course: whether its chain of trunks and lake outlets ends in an ocean or in a lagoon that
    /// has an inlet.
    /// </summary>
    private bool[] _saltWaterReach = [];

    private readonly DrainageStats _stats = new();
    /// <summary>
    /// Sampled heights clamped to 0..512, which keeps every height a valid index into the Buckets
    /// flood queue.
    /// </summary>
    private short[] _h = [];
    private byte[] _mask = [];
    /// <summary>
    /// Depression index of each node, or -1; short limits the count of crossed depressions, which
    /// FindDepressions checks.
    /// </summary>
    private short[] _depId = [];
    /// <summary>
    /// Chamfer distance in voxels from each node to the nearest ocean node, zero on ocean and 65535
    /// where none is reachable.
    /// </summary>
    private ushort[] _coastDist = [];
    private float[] _maskF = [];
    private float[] _desert = [];
    /// <summary>
    /// Flooded surface: the lowest level at which water from the ocean reaches each node, never
    /// below the node's own height.
    /// </summary>
    private short[] _filled = [];
    /// <summary>
    /// Downhill receiver of each node, or -1 on ocean, walls, unflooded nodes and sinks; receivers
    /// form a forest rooted in those nodes.
    /// </summary>
    private int[] _recv = [];
    private int[] _order = [];
    /// <summary>
    /// Accumulated flow; _qMountain holds the part of it rained onto nodes whose mask reaches
    /// MountainFedMaskCut.
    /// </summary>
    private float[] _q = [];
    private float[] _qMountain = [];
    private byte[] _flag = [];
    /// <summary>
    /// Index into _seaBodies for each node, or -1; after NameSeaBodies a node has the Sea flag
    /// exactly when this is set.
    /// </summary>
    private int[] _seaBodyOf = [];
    /// <summary>
    /// For each node, the crossing where its receiver chain first drops below its filled level, or
    /// -1 when the chain ends first.
    /// </summary>
    private int[] _spillOf = [];
    /// <summary>
    /// Coast-keep value of each node scaled to 0..255; only 255 counts as fully kept.
    /// </summary>
    private byte[] _keep = [];
    private readonly List<SeaBody> _seaBodies = [];
    /// <summary>
    /// Legacy-map lakes judged mostly kept, keyed by their pour node on this lattice; filled by
    /// FindKeptM1Lakes and cleared when FindDepressions ends.
    /// </summary>
    private Dictionary<int, M1Lake> _keptM1Lakes = new();

    /// <summary>
    /// Fixes the lattice, dials, key and flow threshold; all arrays are filled later by the stages,
    /// so a builder serves a single run.
    /// </summary>
    private RiverNetworkBuilder(TerrainGenerator generator, RingsSnapshot rings, RiverLandform landform, DrainageBuildOptions options)
    {
        _generator = generator;
        _rings = rings;
        _options = options;
        _key = DrainageKey.For(generator.Seed, rings, landform);
        // A positive HalfExtent option sets the lattice size directly; otherwise the lattice is
        // sized from the rings.
        _lattice = options.HalfExtent > 0 ? RiverLattice.OfHalfExtent(options.HalfExtent) : RiverLattice.For(rings);
        _dials = RiverDials.For(landform).Sweep(options.Dials);
        _nodes = _lattice.NodeCount;
        _qmin = _dials.Qmin(_lattice.Spacing);
    }

    /// <summary>
    /// Each call builds a fresh instance, runs every stage once and returns the published drainage.
    /// </summary>
    public static Drainage Build(TerrainGenerator generator, RingsSnapshot rings, RiverLandform landform, DrainageBuildOptions options)
        => new RiverNetworkBuilder(generator, rings, landform, options).Run();

    private Drainage Run()
    {
        var watch = Stopwatch.StartNew();
        var stats = _stats;
        stats.Nodes = _nodes;

        // The stages depend on each other's arrays: the flood seeds from ocean flags, receivers
        // need the filled surface, spill crossings need final receivers, and naming sea bodies
        // needs spills, receivers and coast distance, so this order must be kept.
        Time(Sample, ms => stats.SampleMs = ms);
        Time(ClassifySea, ms => stats.SeaMs = ms);
        Time(Flood, ms => stats.FloodMs = ms);
        Time(Receivers, ms => stats.ReceiverMs = ms);
        Time(ResolveFlats, ms => stats.FlatMs = ms);
        Time(SpillCrossings, ms => stats.SpillMs = ms);
        Time(CoastDistance, ms => stats.CoastMs = ms);
        // Its time is added to the sea timing because naming continues the sea classification that
        // ClassifySea began.
        Time(NameSeaBodies, ms => stats.SeaMs += ms);
        Time(TopologicalOrder, ms => stats.OrderMs = ms);
        Time(Accumulate, ms => stats.AccumulateMs = ms);
        // Prune time is added to accumulation time rather than kept as a separate figure.
        Time(PruneStubsAndSeaFedChains, ms => stats.AccumulateMs += ms);
        Time(FindDepressions, ms => stats.DepressionMs = ms);
        Time(BuildCourses, ms => stats.CourseMs = ms);

        // The total includes publishing, since the watch is read after Publish returns.
        var drainage = Publish();
        stats.TotalMs = watch.Elapsed.TotalMilliseconds;
        return drainage;
    }

    private static void Time(Action stage, Action<double> record)
    {
        var watch = Stopwatch.StartNew();
        stage();
        record(watch.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// A Threads option of zero or less falls back to one worker per processor.
    /// </summary>
    private ParallelOptions Parallel() => new()
    {
        MaxDegreeOfParallelism = _options.Threads > 0 ? _options.Threads : Environment.ProcessorCount,
    };

    // -------------------------------------------------------------------
    // Sample
    // -------------------------------------------------------------------

    private void Sample()
    {
        _h = new short[_nodes];
        _mask = new byte[_nodes];
        _maskF = new float[_nodes];
        _desert = new float[_nodes];
        _keep = new byte[_nodes];
        var side = _lattice.Side;
        // One landform call at the first node is made on this thread before the parallel rows
        // begin; its result is not kept.
        _generator.LandformForRivers(_lattice.WorldXAt(0), _lattice.WorldZAt(0), _rings);
        System.Threading.Tasks.Parallel.For(0, side, Parallel(), row =>
        {
            // ReverseRows only changes the order rows are handed out; each row writes only the
            // slots iz * side to iz * side + side - 1, so rows never share a slot.
            var iz = _options.ReverseRows ? side - 1 - row : row;
            var z = _lattice.WorldZAt(iz);
            var rowStart = iz * side;
            for (var ix = 0; ix < side; ix++)
            {
                var x = _lattice.WorldXAt(ix);
                var column = _generator.LandformForRivers(x, z, _rings);
                var height = Math.Clamp(column.Height, 0, 512);
                // The preview lifts land toward height 98 by the raise fraction: with a full
                // raise, height 80 becomes 98, and with raise 0.5 height 90 gains round(0.5 * 8) =
                // 4; heights of 98 or more are unchanged.
                if (_options.PreviewInlandFloor)
                {
                    // The same drown test as DrownWeight, made inline; a drowned column gets no
                    // raise.
                    var drown = _generator.Corruption.Beyond(x, z, 3, _rings) && _generator.Corruption.Sump(x, z) > 0.42f ? 1f : 0f;
                    var raise = RiverConstants.Smoothstep(-0.02f, 0.06f, column.Continent) * (1f - drown);
                    height += (int)MathF.Round(raise * Math.Max(0, 98 - height));
                }

                _h[rowStart + ix] = (short)height;
                var mountain = Math.Clamp(column.MountainMask, 0f, 1f);
                _maskF[rowStart + ix] = mountain;
                // The byte mask is the clamped mountain mask rounded to 0..255, so a full mask
                // stores 255.
                _mask[rowStart + ix] = (byte)MathF.Round(mountain * 255f);
                _keep[rowStart + ix] = (byte)MathF.Round(Math.Clamp(column.CoastKeep, 0f, 1f) * 255f);
                // Desert weight is the product of a temperature smoothstep and a humidity
                // smoothstep; later stages treat 0.5 or more as desert.
                _desert[rowStart + ix] = RiverConstants.Smoothstep(0.2f, 0.3f, column.Temperature) * RiverConstants.Smoothstep(-0.02f, -0.12f, column.Humidity);
            }
        });
    }

    /// <summary>
    /// Heights only, from the legacy landform; used by RunM1Sea, which needs no mask, keep or
    /// desert arrays.
    /// </summary>
    private void SampleLegacyHeights()
    {
        _h = new short[_nodes];
        var side = _lattice.Side;
        OwnThreads.For(side, iz =>
        {
            var z = _lattice.WorldZAt(iz);
            var rowStart = iz * side;
            for (var ix = 0; ix < side; ix++)
            {
                _h[rowStart + ix] = (short)Math.Clamp(_generator.LegacyLandformHeight(_lattice.WorldXAt(ix), z, _rings), 0, 512);
            }
        });
    }

    // -------------------------------------------------------------------
    // Sea bodies
    // -------------------------------------------------------------------

    private void ClassifySea()
    {
        // First pass: heights of 92 or less are sea; other nodes on the lattice border become
        // walls, so border sea nodes are never walls.
        _flag = new byte[_nodes];
        _seaBodyOf = new int[_nodes];
        Array.Fill(_seaBodyOf, -1);
        for (var node = 0; node < _nodes; node++)
        {
            if (_h[node] <= 92)
            {
                _flag[node] |= FlagSea;
            }
            else if (_lattice.OnBorder(node))
            {
                _flag[node] |= FlagWall;
            }
        }

        // Each unlabelled sea node starts a depth-first fill over eight neighbours; a node takes
        // its body id when pushed, so it is never pushed twice.
        var stack = new List<int>();
        var members = new List<int>();
        for (var start = 0; start < _nodes; start++)
        {
            if ((_flag[start] & FlagSea) == 0 || _seaBodyOf[start] >= 0) continue;

            var id = _seaBodies.Count;
            members.Clear();
            stack.Clear();
            stack.Add(start);
            _seaBodyOf[start] = id;
            var touchesBorder = false;
            var lowest = start;
            while (stack.Count > 0)
            {
                var node = stack[^1];
                stack.RemoveAt(stack.Count - 1);
                members.Add(node);
                if (_lattice.OnBorder(node))
                {
                    touchesBorder = true;
                }
                // Ties in height go to the smaller node index, so the lowest node does not depend
                // on the order of the fill.
                if (_h[node] < _h[lowest] || (_h[node] == _h[lowest] && node < lowest))
                {
                    lowest = node;
                }
                foreach (var neighbour in EightNeighbours(node))
                {
                    if ((_flag[neighbour] & FlagSea) != 0 && _seaBodyOf[neighbour] < 0)
                    {
                        _seaBodyOf[neighbour] = id;
                        stack.Add(neighbour);
                    }
                }
            }

            // Area is node count times spacing squared; with spacing 16 each node covers 256
            // voxels, so 15,625 nodes reach the 4,000,000 that makes an ocean.
            var area = (long)members.Count * (long)_lattice.Spacing * _lattice.Spacing;
            var ocean = touchesBorder || area >= 4_000_000L;
            if (ocean)
            {
                foreach (var node in members)
                {
                    _flag[node] |= FlagOcean;
                }
            }
            // Kind is provisional here: non-ocean bodies start as Lagoon and NameSeaBodies later
            // sorts them into Lagoon, Pond or Inland; pour node and inlet start at -1.
            _seaBodies.Add(new SeaBody(id, ocean ? SeaKind.Ocean : SeaKind.Lagoon, members.Count, lowest, -1, touchesBorder, -1, false));
            _stats.SeaNodes += members.Count;
            if (ocean)
            {
                _stats.OceanNodes += members.Count;
            }
        }

        _stats.SeaBodies = _seaBodies.Count;
        _stats.Oceans = _seaBodies.Count(b => b.Kind == SeaKind.Ocean);
        // Walls and sea nodes are left out of the land count.
        for (var node = 0; node < _nodes; node++)
        {
            if ((_flag[node] & FlagWall) != 0)
            {
                _stats.WallNodes++;
            }
            else if ((_flag[node] & FlagSea) == 0)
            {
                _stats.LandNodes++;
            }
        }
        _stats.LandAreaVoxels = (long)_stats.LandNodes * (long)_lattice.Spacing * _lattice.Spacing;
    }

    /// <summary>
    /// Returns 1 where the corruption test drowns the column and 0 elsewhere; there are no weights
    /// in between.
    /// </summary>
    private float DrownWeight(int node)
    {
        var x = _lattice.WorldX(node);
        var z = _lattice.WorldZ(node);
        var corruption = _generator.Corruption;
        return corruption.Beyond(x, z, 3, _rings) && corruption.Sump(x, z) > 0.42f ? 1f : 0f;
    }

    /// <summary>
    /// Each non-ocean body's way out is the lowest of the crossings its nodes spill to, ranked by
    /// Lower; meeting a second distinct crossing marks several ways out.
    /// </summary>
    private void NameSeaBodies()
    {
        var count = _seaBodies.Count;
        var spill = new int[count];
        var entry = new int[count];
        var severalWaysOut = new bool[count];
        Array.Fill(spill, -1);
        Array.Fill(entry, -1);

        for (var node = 0; node < _nodes; node++)
        {
            var body = _seaBodyOf[node];
            if (body < 0 || _seaBodies[body].Kind == SeaKind.Ocean) continue;
            var crossing = _spillOf[node];
            if (crossing < 0) continue;
            if (spill[body] < 0)
            {
                spill[body] = crossing;
            }
            else if (crossing != spill[body])
            {
                severalWaysOut[body] = true;
                if (Lower(crossing, spill[body]))
                {
                    spill[body] = crossing;
                }
            }
        }

        // The entry is the smallest-index node of the body that spills over the chosen crossing;
        // the receiver walk starts from it.
        for (var node = 0; node < _nodes; node++)
        {
            var body = _seaBodyOf[node];
            if (body >= 0 && _seaBodies[body].Kind != SeaKind.Ocean && entry[body] < 0 && _spillOf[node] == spill[body])
            {
                entry[body] = node;
            }
        }

        for (var body = 0; body < count; body++)
        {
            var sea = _seaBodies[body];
            if (sea.Kind == SeaKind.Ocean) continue;

            // The walk follows receivers from the entry toward the crossing and keeps the last
            // node still inside the body as its pour node; the step bound stops it on any chain
            // longer than the lattice.
            var pour = -1;
            if (entry[body] >= 0)
            {
                var at = entry[body];
                for (var step = 0; step <= _nodes; step++)
                {
                    if (_seaBodyOf[at] == body)
                    {
                        pour = at;
                    }
                    if (at == spill[body]) break;
                    var next = _recv[at];
                    if (next < 0) break;
                    at = next;
                }
            }

            if (severalWaysOut[body])
            {
                _stats.SeaBodiesWithSeveralWaysOut++;
            }
            if (pour >= 0)
            {
                _stats.BasinsWithAPourNode++;
                if (_spillOf[pour] == spill[body])
                {
                    _stats.BasinsPouringOverTheirSpillway++;
                }
            }

            // A drowned pour node, or the lowest node when there is no pour, makes a pond; a
            // lagoon must have a pour node whose strait reaches ocean within 1024 voxels both
            // along the strait and in straight coast distance, or it becomes Inland.
            var probe = pour >= 0 ? pour : sea.LowestNode;
            var kind = DrownWeight(probe) > 0.5f ? SeaKind.Pond : SeaKind.Lagoon;
            if (kind == SeaKind.Lagoon)
            {
                if (pour < 0)
                {
                    kind = SeaKind.Inland;
                    _stats.InlandBodiesWithNoSpillway++;
                }
                else
                {
                    float straight = _coastDist[pour];
                    var (length, reaches) = StraitToOcean(pour, null);
                    if (reaches)
                    {
                        _stats.StraitAttempts.Add(length);
                        _stats.StraitStraightLine.Add(straight);
                    }
                    if (!reaches || straight > 1024f || length > 1024f)
                    {
                        kind = SeaKind.Inland;
                    }
                }
            }

            // The updated body is written back into the list so the new kind and pour node are
            // kept.
            sea.Kind = kind;
            sea.PourNode = pour;
            _seaBodies[body] = sea;
        }

        // Inland bodies stop being sea: both the Sea flag and the body link are cleared, so later
        // stages treat those nodes as land and lakes may form there.
        for (var node = 0; node < _nodes; node++)
        {
            var body = _seaBodyOf[node];
            if (body >= 0 && _seaBodies[body].Kind == SeaKind.Inland)
            {
                _flag[node] &= unchecked((byte)~FlagSea);
                _seaBodyOf[node] = -1;
                _stats.InlandNodes++;
            }
        }

        _stats.Lagoons = _seaBodies.Count(b => b.Kind == SeaKind.Lagoon);
        _stats.Ponds = _seaBodies.Count(b => b.Kind == SeaKind.Pond);
        _stats.InlandBodies = _seaBodies.Count(b => b.Kind == SeaKind.Inland);
        // Sea and land counts are taken again because inland nodes moved from sea to land.
        _stats.SeaNodes = 0;
        _stats.LandNodes = 0;
        for (var node = 0; node < _nodes; node++)
        {
            if ((_flag[node] & FlagWall) != 0) continue;
            if ((_flag[node] & FlagSea) != 0)
            {
                _stats.SeaNodes++;
            }
            else
            {
                _stats.LandNodes++;
                if (_h[node] < 96)
                {
                    _stats.LandNodesBelowSeaPlusFour++;
                }
            }
        }
        _stats.LandAreaVoxels = (long)_stats.LandNodes * (long)_lattice.Spacing * _lattice.Spacing;
    }

    /// <summary>Follows the receivers from a node to the ocean; the length walked and whether it got there.</summary>
    private (float Length, bool Reaches) StraitToOcean(int from, List<int>? path)
    {
        // The path, when given, receives every node walked, starting node included; a start
        // already on ocean returns length 0 and reaches true.
        path?.Clear();
        path?.Add(from);
        var length = 0f;
        var at = from;
        var steps = 0;
        while ((_flag[at] & FlagOcean) == 0)
        {
            var next = _recv[at];
            if (next < 0) break;
            length += Distance(at, next);
            path?.Add(next);
            at = next;
            // The step count caps the walk at the node count, so a looping chain cannot run
            // forever.
            if (++steps > _nodes) break;
        }
        return (length, (_flag[at] & FlagOcean) != 0);
    }

    // -------------------------------------------------------------------
    // Flood, receivers and flats
    // -------------------------------------------------------------------

    private void Flood()
    {
        // Bucket priority flood: each bucket is a linked list of nodes at one level, chained
        // through next[], with head and tail per level.
        _filled = new short[_nodes];
        var head = new int[Buckets];
        var tail = new int[Buckets];
        Array.Fill(head, -1);
        Array.Fill(tail, -1);
        var next = new int[_nodes];

        // Appending at the tail keeps nodes in each level in the order they were pushed.
        void Push(int node, int level)
        {
            next[node] = -1;
            if (head[level] < 0)
            {
                head[level] = tail[level] = node;
                return;
            }
            next[tail[level]] = node;
            tail[level] = node;
        }

        for (var i = 0; i < _nodes; i++)
        {
            // ReverseSeeds only changes the order ocean nodes enter their buckets.
            var node = _options.ReverseSeeds ? _nodes - 1 - i : i;
            if ((_flag[node] & FlagOcean) == 0) continue;
            _flag[node] |= FlagFlooded;
            _filled[node] = _h[node];
            Push(node, _h[node]);
        }

        // Levels are taken lowest first; a raised level is never below the current one, so a node
        // pushed into the current bucket joins its tail and is still reached by the same inner
        // loop.
        for (var level = 0; level < Buckets; level++)
        {
            var node = head[level];
            while (node >= 0)
            {
                foreach (var neighbour in EightNeighbours(node))
                {
                    if ((_flag[neighbour] & (FlagWall | FlagFlooded)) != 0) continue;
                    // A neighbour lower than the node it is reached from is raised to that node's
                    // level: a node at 100 reached from a node filled to 105 is filled to 105.
                    int raised = Math.Max(_h[neighbour], _filled[node]);
                    _flag[neighbour] |= FlagFlooded;
                    _filled[neighbour] = (short)raised;
                    Push(neighbour, raised);
                }
                node = next[node];
            }
        }

        // Nodes the flood never reached, such as land shut in by walls, keep their own height and
        // are counted as unreachable.
        for (var node = 0; node < _nodes; node++)
        {
            if ((_flag[node] & (FlagWall | FlagFlooded)) == 0)
            {
                _filled[node] = _h[node];
                _stats.UnreachableNodes++;
            }
        }
    }

    /// <summary>
    /// Steepest-descent receivers on the filled surface, one row per parallel task; each task
    /// writes only its own row's slots.
    /// </summary>
    private void Receivers()
    {
        _recv = new int[_nodes];
        System.Threading.Tasks.Parallel.For(0, _lattice.Side, Parallel(), iz =>
        {
            for (var ix = 0; ix < _lattice.Side; ix++)
            {
                var node = _lattice.NodeAt(ix, iz);
                _recv[node] = -1;
                if ((_flag[node] & (FlagOcean | FlagWall)) != 0 || (_flag[node] & FlagFlooded) == 0) continue;

                var best = -1;
                var steepest = 0f;
                foreach (var (dx, dz) in RiverLattice.Neighbours)
                {
                    var nx = ix + dx;
                    var nz = iz + dz;
                    if (nx < 0 || nz < 0 || nx >= _lattice.Side || nz >= _lattice.Side) continue;
                    var neighbour = _lattice.NodeAt(nx, nz);
                    if ((_flag[neighbour] & FlagWall) != 0 || (_flag[neighbour] & FlagFlooded) == 0 || _filled[neighbour] >= _filled[node]) continue;
                    // Slope is the drop divided by step length, so a diagonal needs a larger drop
                    // than a straight step to win; ties go to the lower node index.
                    var slope = (_filled[node] - _filled[neighbour]) / _lattice.StepLength(dx, dz);
                    if (slope > steepest || (slope == steepest && best >= 0 && neighbour < best))
                    {
                        steepest = slope;
                        best = neighbour;
                    }
                }
                // Only strictly lower neighbours qualify, so a node on a level stretch is left at
                // -1 for ResolveFlats.
                _recv[node] = best;
            }
        });
    }

    /// <summary>
    /// Flats are flooded land nodes with no receiver; they are routed by a cost that falls toward
    /// draining edges and away from higher ground.
    /// </summary>
    private void ResolveFlats()
    {
        int[] away;
        int[] maxAway;
        int[] toward;
        var flats = new List<int>();
        for (var node = 0; node < _nodes; node++)
        {
            if ((_flag[node] & (FlagOcean | FlagWall)) == 0 && (_flag[node] & FlagFlooded) != 0 && _recv[node] < 0)
            {
                _flag[node] |= FlagFlat;
                flats.Add(node);
            }
        }
        _stats.FlatNodes = flats.Count;
        if (flats.Count == 0) return;

        // Flat nodes beside a same-height node that drains, and flat nodes beside higher ground.
        var drains = new bool[_nodes];
        var belowHigher = new bool[_nodes];
        foreach (var flat in flats)
        {
            foreach (var neighbour in EightNeighbours(flat))
            {
                // A flat drains when a same-level neighbour that is not flat already has a
                // receiver or is ocean.
                if (_filled[neighbour] == _filled[flat] && (_flag[neighbour] & FlagFlat) == 0
                    && (_recv[neighbour] >= 0 || (_flag[neighbour] & FlagOcean) != 0))
                {
                    drains[flat] = true;
                }
                if (_filled[neighbour] > _filled[flat])
                {
                    belowHigher[flat] = true;
                }
            }
        }

        // Labels group same-level flats reachable from draining flats; flats that no draining flat
        // reaches stay unlabelled and become sinks.
        var label = new int[_nodes];
        Array.Fill(label, -1);
        var labels = 0;
        var queue = new Queue<int>();

        bool Flat(int node) => (_flag[node] & FlagFlat) != 0;

        // Breadth-first spread within one label from the labelled source flats, storing step
        // counts in distance; flats not reached keep -1.
        void Spread(bool[] sources, int[] distance)
        {
            foreach (var flat in flats)
            {
                if (sources[flat] && label[flat] >= 0)
                {
                    distance[flat] = 0;
                    queue.Enqueue(flat);
                }
            }
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                foreach (var neighbour in EightNeighbours(node))
                {
                    if (Flat(neighbour) && label[neighbour] == label[node] && distance[neighbour] < 0)
                    {
                        distance[neighbour] = distance[node] + 1;
                        queue.Enqueue(neighbour);
                    }
                }
            }
        }

        // Steps toward the outlet count double and distance from higher ground is counted back
        // from the label's maximum: toward 3 and away 1 with maximum 4 cost 6 + 3 = 9, a neighbour
        // with toward 2 and away 2 costs 4 + 2 = 6.
        int Cost(int node)
        {
            var fromHigh = away[node] < 0 ? 0 : maxAway[label[node]] - away[node];
            return 2 * (toward[node] < 0 ? 0 : toward[node]) + fromHigh;
        }

        foreach (var flat in flats)
        {
            if (!drains[flat] || label[flat] >= 0) continue;
            var id = labels++;
            label[flat] = id;
            queue.Enqueue(flat);
            while (queue.Count > 0)
            {
                var node = queue.Dequeue();
                foreach (var neighbour in EightNeighbours(node))
                {
                    if (Flat(neighbour) && label[neighbour] < 0 && _filled[neighbour] == _filled[node])
                    {
                        label[neighbour] = id;
                        queue.Enqueue(neighbour);
                    }
                }
            }
        }
        _stats.FlatLabels = labels;

        away = new int[_nodes];
        toward = new int[_nodes];
        Array.Fill(away, -1);
        Array.Fill(toward, -1);
        // Both spreads need the labels, since Spread follows only flats that share a label.
        Spread(belowHigher, away);
        Spread(drains, toward);
        // At least one slot is allocated so the array exists even when no label was made.
        maxAway = new int[Math.Max(labels, 1)];
        foreach (var flat in flats)
        {
            if (label[flat] >= 0 && away[flat] > maxAway[label[flat]])
            {
                maxAway[label[flat]] = away[flat];
            }
        }

        foreach (var flat in flats)
        {
            if (label[flat] < 0)
            {
                _stats.SinkNodes++;
                continue;
            }

            // A draining flat points at the lowest-index qualifying outlet neighbour.
            if (drains[flat])
            {
                var outlet = -1;
                foreach (var neighbour in EightNeighbours(flat))
                {
                    if (_filled[neighbour] == _filled[flat] && (_flag[neighbour] & FlagFlat) == 0
                        && (_recv[neighbour] >= 0 || (_flag[neighbour] & FlagOcean) != 0)
                        && (outlet < 0 || neighbour < outlet))
                    {
                        outlet = neighbour;
                    }
                }
                _recv[flat] = outlet;
                if (outlet < 0)
                {
                    _stats.SinkNodes++;
                }
                continue;
            }

            // Other flats step to a same-label neighbour of strictly lower cost, choosing the
            // largest cost drop per step length; since cost strictly falls along each chain, it
            // must end at a draining flat and cannot loop.
            var best = -1;
            var steepest = 0f;
            var cost = Cost(flat);
            foreach (var (dx, dz) in RiverLattice.Neighbours)
            {
                var nx = _lattice.Column(flat) + dx;
                var nz = _lattice.Row(flat) + dz;
                if (nx < 0 || nz < 0 || nx >= _lattice.Side || nz >= _lattice.Side) continue;
                var neighbour = _lattice.NodeAt(nx, nz);
                if (!Flat(neighbour) || label[neighbour] != label[flat] || _filled[neighbour] != _filled[flat]) continue;
                var neighbourCost = Cost(neighbour);
                if (neighbourCost >= cost) continue;
                var slope = (cost - neighbourCost) / _lattice.StepLength(dx, dz);
                if (slope > steepest || (slope == steepest && best >= 0 && neighbour < best))
                {
                    steepest = slope;
                    best = neighbour;
                }
            }
            _recv[flat] = best;
            if (best < 0)
            {
                _stats.SinkNodes++;
            }
        }
    }

    // -------------------------------------------------------------------
    // Spill crossings
    // -------------------------------------------------------------------

    private void SpillCrossings()
    {
        // Receiver chains are walked from every unvisited node and the answer is memoised, so each
        // node is resolved once; OnPath marks the walk in progress and meeting it again means a
        // loop.
        const int Unvisited = -2;
        const int OnPath = -3;
        _spillOf = new int[_nodes];
        Array.Fill(_spillOf, Unvisited);
        var path = new List<int>();
        for (var start = 0; start < _nodes; start++)
        {
            if (_spillOf[start] != Unvisited) continue;

            path.Clear();
            var at = start;
            int crossing;
            while (true)
            {
                if (_spillOf[at] == OnPath)
                {
                    throw new InvalidOperationException("river network: the receiver chain looped while the spill crossings were being found. Receivers descend on the filled surface by construction (§3.4), so this means D8 or the flat resolution stopped descending.");
                }
                if (_spillOf[at] != Unvisited)
                {
                    crossing = _spillOf[at];
                    break;
                }
                var receiver = _recv[at];
                if (receiver < 0)
                {
                    crossing = -1;
                    break;
                }
                // The crossing is the last node before the chain drops below its filled level; a
                // node on a slope is its own crossing, while a node in a filled basin follows the
                // level surface to the rim node that drops out.
                if (_filled[receiver] < _filled[at])
                {
                    crossing = at;
                    break;
                }
                _spillOf[at] = OnPath;
                path.Add(at);
                at = receiver;
            }

            // Every node on the walked path shares the crossing found at its end.
            _spillOf[at] = crossing;
            foreach (var node in path)
            {
                _spillOf[node] = crossing;
            }
        }
    }

    /// <summary>
    /// Sills are ordered lowest first by Lower, so the first sill belongs to the lowest crossing;
    /// the pour node is that crossing's rim, and OverSpillway tells whether the pour node spills
    /// over it too.
    /// </summary>
    private (int Pour, int Receiver, List<Sill> Sills, bool OverSpillway) PourOf(List<int> members, Func<int, bool> inside)
    {
        var lowest = -1;
        var crossings = new List<int>();
        foreach (var node in members)
        {
            var crossing = _spillOf[node];
            if (crossing < 0 || crossings.Contains(crossing)) continue;
            crossings.Add(crossing);
            if (lowest < 0 || Lower(crossing, lowest))
            {
                lowest = crossing;
            }
        }

        crossings.Sort((a, b) => a == b ? 0 : Lower(a, b) ? -1 : 1);
        var sills = new List<Sill>(crossings.Count);
        foreach (var crossing in crossings)
        {
            var (rim, receiver) = RimInto(members, crossing, inside);
            if (rim >= 0)
            {
                sills.Add(new Sill(rim, receiver, crossing, false));
            }
        }

        if (lowest < 0)
        {
            return (-1, -1, sills, false);
        }

        var (pour, pourReceiver) = RimInto(members, lowest, inside);
        return (pour, pourReceiver, sills, pour >= 0 && _spillOf[pour] == lowest);
    }

    /// <summary>
    /// Starts from the first member in list order that spills over the crossing and follows
    /// receivers toward it, keeping the last node still inside and that node's receiver.
    /// </summary>
    private (int Rim, int Receiver) RimInto(List<int> members, int crossing, Func<int, bool> inside)
    {
        var start = -1;
        foreach (var node in members)
        {
            if (_spillOf[node] == crossing)
            {
                start = node;
                break;
            }
        }
        if (start < 0)
        {
            return (-1, -1);
        }

        var rim = -1;
        var receiver = -1;
        var at = start;
        for (var step = 0; step <= _nodes; step++)
        {
            if (inside(at))
            {
                rim = at;
                receiver = _recv[at];
            }
            if (at == crossing) break;
            var next = _recv[at];
            if (next < 0) break;
            at = next;
        }
        return (rim, receiver);
    }

    /// <summary>
    /// Ranks crossings by the filled level they drop into, then by their own height, then by node
    /// index; a crossing always has a receiver, which the lookups rely on.
    /// </summary>
    private bool Lower(int crossing, int than)
    {
        int level = _filled[_recv[crossing]];
        int otherLevel = _filled[_recv[than]];
        if (level != otherLevel)
        {
            return level < otherLevel;
        }
        if (_h[crossing] != _h[than])
        {
            return _h[crossing] < _h[than];
        }
        return crossing < than;
    }

    // -------------------------------------------------------------------
    // Coast distance
    // -------------------------------------------------------------------

    private void CoastDistance()
    {
        // Lowers a node's distance when the route through a visited neighbour is shorter, clamping
        // to what a ushort holds.
        void Relax(int node, int from, int weight)
        {
            var distance = _coastDist[from] + weight;
            if (distance < _coastDist[node])
            {
                _coastDist[node] = (ushort)Math.Min(distance, 65535);
            }
        }

        _coastDist = new ushort[_nodes];
        // Chamfer weights: straight steps cost the spacing and diagonals the spacing times the
        // square root of two, rounded, so spacing 16 gives 23.
        var straight = _lattice.Spacing;
        var diagonal = (int)Math.Round(_lattice.Spacing * Math.Sqrt(2d));
        var side = _lattice.Side;
        for (var node = 0; node < _nodes; node++)
        {
            _coastDist[node] = (_flag[node] & FlagOcean) != 0 ? (ushort)0 : (ushort)65535;
        }

        // The forward pass takes neighbours above and to the left, which are final for this pass;
        // the backward pass then takes those below and to the right.
        for (var iz = 0; iz < side; iz++)
        {
            for (var ix = 0; ix < side; ix++)
            {
                var node = iz * side + ix;
                if (_coastDist[node] == 0) continue;
                if (iz > 0)
                {
                    if (ix > 0) Relax(node, node - side - 1, diagonal);
                    Relax(node, node - side, straight);
                    if (ix < side - 1) Relax(node, node - side + 1, diagonal);
                }
                if (ix > 0) Relax(node, node - 1, straight);
            }
        }

        for (var iz = side - 1; iz >= 0; iz--)
        {
            for (var ix = side - 1; ix >= 0; ix--)
            {
                var node = iz * side + ix;
                if (_coastDist[node] == 0) continue;
                if (iz < side - 1)
                {
                    if (ix < side - 1) Relax(node, node + side + 1, diagonal);
                    Relax(node, node + side, straight);
                    if (ix > 0) Relax(node, node + side - 1, diagonal);
                }
                if (ix < side - 1) Relax(node, node + 1, straight);
            }
        }
    }

    /// <summary>The coast distance at a world position, interpolated between lattice nodes.</summary>
    private float CoastAt(float x, float z)
    {
        // Bilinear blend of the four surrounding nodes; the cell is clamped to the last full cell,
        // so positions past the edge take edge values. For fx = 3.25 the cell is 3 with weight
        // 0.25 on the next column.
        var fx = (x + _lattice.HalfExtent) / _lattice.Spacing;
        var fz = (z + _lattice.HalfExtent) / _lattice.Spacing;
        var ix = Math.Clamp((int)MathF.Floor(fx), 0, _lattice.Side - 2);
        var iz = Math.Clamp((int)MathF.Floor(fz), 0, _lattice.Side - 2);
        var tx = Math.Clamp(fx - ix, 0f, 1f);
        var tz = Math.Clamp(fz - iz, 0f, 1f);
        float d00 = _coastDist[iz * _lattice.Side + ix];
        float d10 = _coastDist[iz * _lattice.Side + ix + 1];
        float d01 = _coastDist[(iz + 1) * _lattice.Side + ix];
        float d11 = _coastDist[(iz + 1) * _lattice.Side + ix + 1];
        return (d00 * (1f - tx) + d10 * tx) * (1f - tz) + (d01 * (1f - tx) + d11 * tx) * tz;
    }

    /// <summary>The unit direction in which the coast distance falls, or zero where it is flat.</summary>
    private (float X, float Z) Seaward(float x, float z)
    {
        // Central differences one spacing apart give the gradient; distance grows inland, so its
        // negation points seaward.
        float step = _lattice.Spacing;
        var gx = CoastAt(x + step, z) - CoastAt(x - step, z);
        var gz = CoastAt(x, z + step) - CoastAt(x, z - step);
        var length = MathF.Sqrt(gx * gx + gz * gz);
        if (length < 1e-06f)
        {
            return (0f, 0f);
        }
        return (-gx / length, -gz / length);
    }

    // -------------------------------------------------------------------
    // Topological order
    // -------------------------------------------------------------------

    private void TopologicalOrder()
    {
        // Kahn's method over the receiver forest: donor counts start each flooded non-wall node,
        // nodes with no donors go first, and a receiver is queued once its last donor is placed.
        var donors = new int[_nodes];
        var total = 0;
        for (var node = 0; node < _nodes; node++)
        {
            if ((_flag[node] & FlagWall) != 0 || (_flag[node] & FlagFlooded) == 0) continue;
            total++;
            if (_recv[node] >= 0)
            {
                donors[_recv[node]]++;
            }
        }

        _order = new int[total];
        var placed = 0;
        var queue = new Queue<int>();
        for (var node = 0; node < _nodes; node++)
        {
            if ((_flag[node] & FlagWall) == 0 && (_flag[node] & FlagFlooded) != 0 && donors[node] == 0)
            {
                queue.Enqueue(node);
            }
        }

        while (queue.Count > 0)
        {
            var node = queue.Dequeue();
            _order[placed++] = node;
            var receiver = _recv[node];
            if (receiver >= 0 && --donors[receiver] == 0)
            {
                queue.Enqueue(receiver);
            }
        }

        // Every included node should be placed; any left over sit on a receiver cycle and the
        // build stops.
        if (placed != total)
        {
            throw new InvalidOperationException($"river network: the receiver forest has a cycle - {total - placed} of {total} nodes never reached "
                + "zero donors. Receivers come from D8 and Barnes on the filled surface, both strictly descending, so a cycle means one of them stopped descending.");
        }
    }

    // -------------------------------------------------------------------
    // Accumulate
    // -------------------------------------------------------------------

    private void Accumulate()
    {
        // Visits nodes in topological order, so every donor adds its flow before its receiver is
        // read.
        _q = new float[_nodes];
        _qMountain = new float[_nodes];
        foreach (var node in _order)
        {
            var desert = _desert[node];
            var rain = 0f;
            // Desert nodes of 0.5 or more get no rain; below that, rain is scaled by one minus the
            // desert weight.
            if (desert < 0.5f)
            {
                rain = (_dials.RainBase
                        + _dials.RainMountain * RiverConstants.Smoothstep(_dials.RainMaskLo, _dials.RainMaskHi, _maskF[node])
                        + _dials.RainHigh * RiverConstants.Smoothstep(126f, 156f, _filled[node]))
                    * (1f - desert);
            }
            _q[node] += rain;
            if (_maskF[node] >= MountainFedMaskCut)
            {
                _qMountain[node] += rain;
            }

            // Visibility needs enough flow, a filled level at or under the spring ceiling and a
            // non-ocean node; desert nodes also need a visible land donor, which topological order
            // has already flagged.
            var visible = (_flag[node] & FlagOcean) == 0
                && _q[node] >= _qmin
                && _filled[node] <= _dials.SpringCeiling
                && (desert < 0.5f || (_flag[node] & FlagVisibleDonor) != 0);
            if (visible)
            {
                _flag[node] |= FlagVisible;
                _stats.VisibleNodes++;
            }
            // The mountain flag needs at least half the flow from mountain rain; a node with no
            // flow stays unflagged.
            if (_q[node] > 0f && _qMountain[node] >= 0.5f * _q[node])
            {
                _flag[node] |= FlagMountainFed;
            }

            var receiver = _recv[node];
            if (receiver >= 0)
            {
                _q[receiver] += _q[node];
                _qMountain[receiver] += _qMountain[node];
                if (visible && (_flag[node] & FlagSea) == 0)
                {
                    _flag[receiver] |= FlagVisibleDonor;
                }
            }
        }
    }

    // -------------------------------------------------------------------
    // Prune stubs and sea-fed chains
    // -------------------------------------------------------------------

    private bool PruneStubs(List<int>? heads, List<int> newHeads)
    {
        // A stub starts at a visible head with no visible donors and runs down visible nodes; it
        // stops before the sea, an invisible node or a junction, which is a node with more than
        // one visible donor.
        var doomed = new List<int>();
        var chain = new List<int>();

        int VisibleDonors(int node)
        {
            var count = 0;
            foreach (var neighbour in EightNeighbours(node))
            {
                if (_recv[neighbour] == node && (_flag[neighbour] & FlagVisible) != 0)
                {
                    count++;
                }
            }
            return count;
        }

        void Consider(int head)
        {
            if ((_flag[head] & FlagVisible) == 0 || VisibleDonors(head) != 0) return;

            chain.Clear();
            chain.Add(head);
            var length = 0f;
            var at = head;
            var reachesSea = false;
            var reachesJunction = false;
            while (true)
            {
                var next = _recv[at];
                if (next < 0) break;
                length += Distance(at, next);
                if ((_flag[next] & FlagSea) != 0)
                {
                    reachesSea = true;
                    break;
                }
                if ((_flag[next] & FlagVisible) == 0) break;
                if (VisibleDonors(next) > 1)
                {
                    reachesJunction = true;
                    break;
                }
                chain.Add(next);
                at = next;
            }

            // Only short chains are hidden: those meeting a junction under StubVoxels or the sea
            // under CoastalStubVoxels; chains ending at an invisible node or without a receiver
            // stay.
            if ((reachesJunction && length < _dials.StubVoxels) || (reachesSea && length < _dials.CoastalStubVoxels))
            {
                doomed.AddRange(chain);
                _stats.PrunedStubs++;
            }
        }

        // A null head list scans every node; otherwise only the heads left behind by the last pass
        // are checked.
        if (heads == null)
        {
            for (var node = 0; node < _nodes; node++)
            {
                Consider(node);
            }
        }
        else
        {
            foreach (var head in heads)
            {
                Consider(head);
            }
        }

        var pruned = 0;
        foreach (var node in doomed)
        {
            if ((_flag[node] & FlagVisible) != 0)
            {
                _flag[node] &= unchecked((byte)~FlagVisible);
                _stats.PrunedStubNodes++;
                pruned++;
            }
        }

        // Receivers of hidden nodes that are still visible but now lack visible donors become
        // heads for the next pass; sorting and dropping repeats leaves each once.
        newHeads.Clear();
        foreach (var node in doomed)
        {
            var receiver = _recv[node];
            if (receiver >= 0 && (_flag[receiver] & FlagVisible) != 0 && VisibleDonors(receiver) == 0)
            {
                newHeads.Add(receiver);
            }
        }
        newHeads.Sort();
        for (var i = newHeads.Count - 1; i > 0; i--)
        {
            if (newHeads[i] == newHeads[i - 1])
            {
                newHeads.RemoveAt(i);
            }
        }
        return pruned > 0;
    }

    /// <summary>
    /// Each pass prunes stubs first and tries sea-fed chains only when no stub was hidden; hiding
    /// sea-fed chains sends the next pass back to a full scan.
    /// </summary>
    private void PruneStubsAndSeaFedChains()
    {
        List<int>? heads = null;
        var newHeads = new List<int>();
        for (var pass = 1; pass <= MaxPasses; pass++)
        {
            var stubNodesBefore = _stats.PrunedStubNodes;
            var seaFedBefore = _stats.SeaFedNodes;
            var prunedStubs = PruneStubs(heads, newHeads);
            var prunedSeaFed = false;
            if (!prunedStubs)
            {
                prunedSeaFed = PruneSeaFedChains();
                if (prunedSeaFed)
                {
                    newHeads.Clear();
                }
            }
            // Targeted heads are used only after a stub pass that left new heads; otherwise the
            // next pass scans every node.
            heads = prunedStubs && newHeads.Count > 0 ? newHeads.ToList() : null;
            _stats.PrunePasses = pass;
            _stats.PrunePassTook.Add((_stats.PrunedStubNodes - stubNodesBefore, _stats.SeaFedNodes - seaFedBefore));
            // The loop ends when a pass hides nothing; if MaxPasses runs out first,
            // PrunesConverged stays false.
            if (!prunedStubs && !prunedSeaFed)
            {
                _stats.PrunesConverged = true;
                return;
            }
        }
    }

    /// <summary>
    /// Callers pass a node and its receiver, which are lattice neighbours, so the offsets are at
    /// most one step.
    /// </summary>
    private float Distance(int a, int b)
    {
        var dx = _lattice.Column(b) - _lattice.Column(a);
        var dz = _lattice.Row(b) - _lattice.Row(a);
        return _lattice.StepLength(dx, dz);
    }

    /// <summary>
    /// Hides visible chains whose only visible donors are standing water. Returns how many of the
    /// hidden nodes had a standing-water donor.
    /// </summary>
    private int PruneChainsFedOnlyByStandingWater(Func<int, bool> standing, Func<int, bool> outlet, out int nodesTaken)
    {
        var fedByStanding = new bool[_nodes];
        var taken = new List<int>();
        // In topological order a node's donors are settled before it; a standing node is marked
        // fed, and a visible node becomes fed and taken only when all its visible donors are fed.
        foreach (var node in _order)
        {
            // Outlet nodes are skipped entirely: they are neither fed nor taken, so a chain
            // through an outlet stops being counted as standing-fed there.
            if ((_flag[node] & FlagVisible) == 0 || outlet(node)) continue;
            if (standing(node))
            {
                fedByStanding[node] = true;
                continue;
            }

            var standingDonor = false;
            var otherDonor = false;
            foreach (var donor in EightNeighbours(node))
            {
                if (_recv[donor] != node || (_flag[donor] & FlagVisible) == 0) continue;
                if (fedByStanding[donor])
                {
                    standingDonor = true;
                }
                else
                {
                    otherDonor = true;
                }
            }
            if (standingDonor && !otherDonor)
            {
                fedByStanding[node] = true;
                taken.Add(node);
            }
        }

        nodesTaken = 0;
        var chains = 0;
        // A chain is counted at each taken node that still has a visible standing donor, which
        // marks where the chain leaves the water.
        foreach (var node in taken)
        {
            if ((_flag[node] & FlagVisible) == 0) continue;
            _flag[node] &= unchecked((byte)~FlagVisible);
            nodesTaken++;
            var head = false;
            foreach (var donor in EightNeighbours(node))
            {
                if (_recv[donor] == node && (_flag[donor] & FlagVisible) != 0 && standing(donor))
                {
                    head = true;
                }
            }
            if (head)
            {
                chains++;
            }
        }
        return chains;
    }

    private bool PruneSeaFedChains()
    {
        // Any sea node counts as standing water here and no node is an outlet.
        _stats.SeaFedChains += PruneChainsFedOnlyByStandingWater(n => (_flag[n] & FlagSea) != 0, _ => false, out var taken);
        _stats.SeaFedNodes += taken;
        return taken > 0;
    }

    // -------------------------------------------------------------------
    // Depressions
    // -------------------------------------------------------------------

    private void FindDepressions()
    {
        // Kept legacy lakes must be found before classification, which asks about them, and before
        // _keep is dropped at the end.
        FindKeptM1Lakes();
        var component = new int[_nodes];
        Array.Fill(component, -1);
        _depId = new short[_nodes];
        Array.Fill(_depId, (short)-1);
        var members = new List<int>();
        var components = new List<(int First, int Count)>();
        var stack = new List<int>();

        for (var start = 0; start < _nodes; start++)
        {
            // Components are flooded non-wall nodes filled at least 2 above their height, joined
            // over eight neighbours at the same filled level; members sit back to back in one list
            // and each component keeps its start and count.
            if (component[start] >= 0 || (_flag[start] & (FlagWall | FlagFlooded)) != FlagFlooded || _filled[start] - _h[start] < 2) continue;

            var id = components.Count;
            var first = members.Count;
            stack.Clear();
            stack.Add(start);
            component[start] = id;
            while (stack.Count > 0)
            {
                var node = stack[^1];
                stack.RemoveAt(stack.Count - 1);
                members.Add(node);
                foreach (var neighbour in EightNeighbours(node))
                {
                    if (component[neighbour] < 0
                        && (_flag[neighbour] & (FlagWall | FlagFlooded)) == FlagFlooded
                        && _filled[neighbour] == _filled[start]
                        && _filled[neighbour] - _h[neighbour] >= 2)
                    {
                        component[neighbour] = id;
                        stack.Add(neighbour);
                    }
                }
            }
            components.Add((first, members.Count - first));
        }

        var crossed = new bool[components.Count];
        var inflow = new float[components.Count];
        // A component is crossed when any of its nodes is visible; its inflow is the largest flow
        // from a single outside node that drains into it.
        for (var node = 0; node < _nodes; node++)
        {
            var own = component[node];
            if (own >= 0 && (_flag[node] & FlagVisible) != 0)
            {
                crossed[own] = true;
            }
            var receiver = _recv[node];
            if (receiver < 0) continue;
            var into = component[receiver];
            if (into >= 0 && into != own && _q[node] > inflow[into])
            {
                inflow[into] = _q[node];
            }
        }

        var uncrossed = 0;
        // Only crossed components become depressions; the rest are counted and left without a
        // depression index.
        for (var c = 0; c < components.Count; c++)
        {
            if (!crossed[c])
            {
                uncrossed++;
                continue;
            }

            var id = _depressions.Count;
            // Ids must fit the short map, so a count past short.MaxValue stops the build.
            if (id > short.MaxValue)
            {
                throw new InvalidOperationException("river network: more course-crossed depressions than the short node map can hold (amendment §8.1 sizes DepId at 2 bytes a node). The measured worlds hold hundreds.");
            }

            var (first, count) = components[c];
            var basinMembers = members.GetRange(first, count);
            var basin = Classify(id, basinMembers, component, c, inflow[c]);
            _depressions.Add(basin);
            foreach (var node in basinMembers)
            {
                _depId[node] = (short)id;
            }

            if (basin.SillCount > 1)
            {
                _stats.BasinsWithSeveralWaysOut++;
                if (basin.Kind == DepressionKind.Lake)
                {
                    _stats.LakesWithSeveralWaysOut++;
                }
            }

            if (basin.Floor <= 92 && basin.SeaBody < 0)
            {
                _stats.CrossedBasinsBelowSeaLevel++;
                if (basin.Kind == DepressionKind.Lake)
                {
                    _stats.LakesBelowSeaLevel++;
                }
                var belowRock = basin.Floor < 86;
                if (basin.Kind == DepressionKind.Lake)
                {
                    if (belowRock)
                    {
                        _stats.LakesBelowTheRockCeiling++;
                    }
                    _stats.LowestLakeFloor = Math.Min(_stats.LowestLakeFloor, basin.Floor);
                }
                else if (basin.Kind == DepressionKind.Breach)
                {
                    _stats.BreachesBelowSeaLevel++;
                    if (belowRock)
                    {
                        _stats.BreachesBelowTheRockCeiling++;
                    }
                    _stats.LowestBreachFloor = Math.Min(_stats.LowestBreachFloor, basin.Floor);
                }
            }

            if (basin.Kind == DepressionKind.Lake)
            {
                foreach (var node in basinMembers)
                {
                    // Counts land nodes above the sea threshold that sit under the lake's water.
                    if (_h[node] <= basin.Level - 1 && _h[node] > 92)
                    {
                        _stats.DrownedDryNodes++;
                    }
                }
            }
        }

        _stats.DepressionsCrossed = _depressions.Count;
        _stats.Lakes = _depressions.Count(d => d.Kind == DepressionKind.Lake);
        _stats.Breaches = _depressions.Count(d => d.Kind == DepressionKind.Breach);
        foreach (var lake in _depressions.Where(d => d.Kind == DepressionKind.Lake))
        {
            _stats.LakeAreaVoxels += lake.WetAreaVoxels(_lattice.Spacing);
        }

        // Lake outlets are made visible before pruning, and the outlet test keeps their chains
        // from being hidden as lake-fed.
        ForceLakeOutletsVisible();
        // Standing water here is any terminal node other than a lake outlet, which covers sea
        // nodes and nodes under lake water.
        _stats.LakeFedChains = PruneChainsFedOnlyByStandingWater(n => Terminal(n) && !IsLakeOutlet(n), IsLakeOutlet, out var lakeFedNodes);
        _stats.LakeFedNodes = lakeFedNodes;
        BuildInlets();
        _stats.VisibleAfterPrune = 0;
        for (var node = 0; node < _nodes; node++)
        {
            if ((_flag[node] & FlagVisible) != 0)
            {
                _stats.VisibleAfterPrune++;
            }
        }
        // Sills are settled after every prune, since whether a sill carries a river depends on the
        // final visible flags.
        SettleSillRivers();
        _stats.Depressions = _stats.DepressionsCrossed + uncrossed;
        // Spill crossings, keep values and kept legacy lakes are released here, so no later stage
        // may read them.
        _spillOf = [];
        _keep = [];
        _keptM1Lakes = new();
    }

    private Depression Classify(int id, List<int> members, int[] component, int mark, float inflow)
    {
        // All members share one filled level, so the first member's level is the basin's spill;
        // the floor is the lowest height, ties to the lower index.
        int spill = _filled[members[0]];
        var floor = int.MaxValue;
        var lowest = members[0];
        var seaBody = -1;
        foreach (var node in members)
        {
            if (_h[node] < floor || (_h[node] == floor && node < lowest))
            {
                floor = _h[node];
                lowest = node;
            }
        }

        // A basin belongs to the sea body of its lowest node, or else to the lowest-numbered body
        // among its members.
        if (_seaBodyOf[lowest] >= 0)
        {
            seaBody = _seaBodyOf[lowest];
        }
        else
        {
            foreach (var node in members)
            {
                if (_seaBodyOf[node] >= 0 && (seaBody < 0 || _seaBodyOf[node] < seaBody))
                {
                    seaBody = _seaBodyOf[node];
                }
            }
        }

        var (pour, pourReceiver, sills, overSpillway) = PourOf(members, n => component[n] == mark);
        if (pour >= 0)
        {
            _stats.BasinsWithAPourNode++;
            if (overSpillway)
            {
                _stats.BasinsPouringOverTheirSpillway++;
            }
        }

        var sillFirst = _sills.Count;
        _sills.AddRange(sills);
        if (sills.Count > 0)
        {
            _stats.BasinsWithSills++;
            if (pour >= 0 && _spillOf[pour] == sills[0].Crossing)
            {
                _stats.BasinsWhoseFirstSillIsTheirSpillway++;
            }
        }

        // Every basin starts as a breach carrying its pour, sills, floor and spill; the branches
        // below may turn it into a sea-linked basin or a lake.
        var basin = new Depression(id, DepressionKind.Breach, pour, pourReceiver, floor, spill, -1, sillFirst, sills.Count, members.Count, 0, true, seaBody, -1);
        if (seaBody >= 0)
        {
            // Lagoon and pond bodies stand at level 92 with their wet nodes at or below it; any
            // other body kind leaves a breach with level -1.
            var kind = _seaBodies[seaBody].Kind switch
            {
                SeaKind.Lagoon => DepressionKind.Lagoon,
                SeaKind.Pond => DepressionKind.Pond,
                _ => DepressionKind.Breach,
            };
            var wet = 0;
            foreach (var node in members)
            {
                if (_h[node] <= 92)
                {
                    wet++;
                }
            }
            var sea = basin;
            sea.Kind = kind;
            sea.Level = kind == DepressionKind.Breach ? -1 : 92;
            sea.WetNodes = wet;
            return sea;
        }

        // Kept is the mean keep value as a share of 255: half the members at 255 and the rest at 0
        // give 0.5.
        long keepSum = 0;
        foreach (var node in members)
        {
            keepSum += _keep[node];
        }
        var kept = keepSum / (255f * members.Count);
        if (kept > 0f)
        {
            // The keep share is dropped when the basin has no pour crossing, or when that crossing
            // is not fully kept and stands above the legacy landform height there.
            var crossing = pour >= 0 ? _spillOf[pour] : -1;
            if (crossing < 0)
            {
                kept = 0f;
            }
            else if (_keep[crossing] != 255 && _h[crossing] > _generator.LegacyLandformHeight(_lattice.WorldX(crossing), _lattice.WorldZ(crossing), _rings))
            {
                kept = 0f;
            }
        }

        var remembered = RemembersAnM1Lake(members, spill);
        if (!LakeRule(in basin, pour, inflow, kept, remembered))
        {
            return basin;
        }

        // Water stands one below the spill. Over 32,000,000 wet voxels the level drops by 6 while
        // it stays more than 6 above the floor; with spacing 16 that is 125,000 wet nodes.
        var level = spill - 1;
        var wetNodes = WetCount(members, level);
        var capped = 0;
        while ((long)wetNodes * (long)_lattice.Spacing * _lattice.Spacing > 32_000_000L && level - 6 > floor)
        {
            level -= 6;
            wetNodes = WetCount(members, level);
            capped = 1;
        }
        _stats.LakesCapped += capped;
        // A level that leaves no node underwater keeps the basin a breach.
        if (wetNodes == 0)
        {
            return basin;
        }

        var lake = basin;
        lake.Kind = DepressionKind.Lake;
        lake.Level = level;
        lake.WetNodes = wetNodes;
        return lake;
    }

    /// <summary>
    /// Counts members strictly below the water level; with level 119, nodes up to height 118 are
    /// wet.
    /// </summary>
    private int WetCount(List<int> members, int level)
    {
        var count = 0;
        foreach (var node in members)
        {
            if (_h[node] <= level - 1)
            {
                count++;
            }
        }
        return count;
    }

    private bool LakeRule(in Depression basin, int pour, float inflow, float kept, bool remembered = false)
    {
        // Pour, desert, rimefall and drowned tests apply to every lake, remembered ones included;
        // the size tests below do not apply to remembered ones.
        if (pour < 0) return false;
        if (_desert[pour] >= 0.5f) return false;

        var x = _lattice.WorldX(pour);
        var z = _lattice.WorldZ(pour);
        if (_generator.RimefallColumn(_h[pour], x, z, _rings)) return false;
        if (_generator.Corruption.Drowned(_h[pour], x, z, _rings)) return false;
        if (remembered) return true;

        // Size thresholds move from this landform's dials toward the legacy dials by the keep
        // share: at 0.5 each lies halfway between.
        var legacy = RiverDials.For(RiverLandform.Legacy);
        var depth = float.Lerp((float)_dials.LakeDepth, (float)legacy.LakeDepth, kept);
        var deepAlways = float.Lerp((float)_dials.LakeDeepAlways, (float)legacy.LakeDeepAlways, kept);
        var area = _dials.LakeAreaVoxels + (double)(legacy.LakeAreaVoxels - _dials.LakeAreaVoxels) * kept;
        // A basin passes if it is both deep and wide enough, or deeper than the always-deep
        // threshold; it must then receive at least the lake feed flow.
        if (!(basin.Depth >= depth && basin.AreaVoxels(_lattice.Spacing) >= area) && basin.Depth <= deepAlways)
        {
            return false;
        }
        return inflow >= _dials.LakeFeedQ(_lattice.Spacing);
    }

    private void BuildInlets()
    {
        // A body is fed when a visible land node drains straight into one of its nodes; ocean
        // bodies are left out.
        var fed = new bool[_seaBodies.Count];
        for (var node = 0; node < _nodes; node++)
        {
            if ((_flag[node] & FlagVisible) == 0 || (_flag[node] & FlagSea) != 0) continue;
            var receiver = _recv[node];
            if (receiver < 0) continue;
            var body = _seaBodyOf[receiver];
            if (body >= 0 && _seaBodies[body].Kind != SeaKind.Ocean)
            {
                fed[body] = true;
            }
        }

        var depressionOf = new int[_seaBodies.Count];
        Array.Fill(depressionOf, -1);
        // Maps each sea body to its depression; when several depressions share a body, the highest
        // index wins.
        for (var d = 0; d < _depressions.Count; d++)
        {
            if (_depressions[d].SeaBody >= 0)
            {
                depressionOf[_depressions[d].SeaBody] = d;
            }
        }

        for (var body = 0; body < _seaBodies.Count; body++)
        {
            var sea = _seaBodies[body];
            if (sea.Kind != SeaKind.Lagoon || !fed[body]) continue;

            _stats.LagoonsFed++;
            sea.Fed = true;
            _seaBodies[body] = sea;
            var pour = sea.PourNode;
            if (pour < 0)
            {
                _stats.InletsNoOceanFound++;
                continue;
            }

            var path = new List<int>();
            // The strait follows receivers from the pour node to the ocean; one that never reaches
            // ocean, or runs longer than 1024 voxels, yields no inlet.
            var (length, reaches) = StraitToOcean(pour, path);
            if (!reaches)
            {
                _stats.InletsNoOceanFound++;
                continue;
            }
            if (length > 1024f)
            {
                _stats.InletsTooLong++;
                continue;
            }

            var inlet = _inlets.Count;
            // The inlet stores the strait's slice of _inletNodes, its walked length and the
            // straight coast distance at the pour node.
            _inlets.Add(new LagoonInlet(inlet, body, _inletNodes.Count, path.Count, length, _coastDist[pour]));
            _inletNodes.AddRange(path);
            foreach (var node in path)
            {
                if (_h[node] > 92)
                {
                    _stats.StraitNodesAboveSeaPlane++;
                    _stats.DeepestStraitCutVoxels = Math.Max(_stats.DeepestStraitCutVoxels, _h[node] - 92);
                }
            }

            sea.Inlet = inlet;
            sea.Fed = true;
            _seaBodies[body] = sea;
            if (depressionOf[body] >= 0)
            {
                var basin = _depressions[depressionOf[body]];
                basin.Inlet = inlet;
                _depressions[depressionOf[body]] = basin;
            }
            _stats.InletsBuilt++;
        }

        _stats.StraitVoxels = _inlets.Sum(i => (double)i.LengthVoxels);
        if (_inlets.Count > 0)
        {
            var lengths = _inlets.Select(i => i.LengthVoxels).OrderBy(v => v).ToArray();
            // Median and 90th percentile are read from sorted copies at n / 2 and n * 9 / 10.
            _stats.InletMedianVoxels = lengths[lengths.Length / 2];
            _stats.InletLongestVoxels = lengths[^1];
            var wander = _inlets.Select(i => i.Wander).OrderBy(v => v).ToArray();
            _stats.InletWanderMedian = wander[wander.Length / 2];
            _stats.InletWanderP90 = wander[wander.Length * 9 / 10];
        }
    }

    private void SettleSillRivers()
    {
        for (var i = 0; i < _sills.Count; i++)
        {
            var sill = _sills[i];
            // A sill carries a river when its rim node and the rim's receiver are both visible.
            sill.CarriesRiver = (_flag[sill.RimNode] & FlagVisible) != 0 && sill.RimReceiver >= 0 && (_flag[sill.RimReceiver] & FlagVisible) != 0;
            _sills[i] = sill;
        }

        foreach (var basin in _depressions)
        {
            if (basin.SillCount <= 1) continue;
            var rivers = 0;
            var unchosen = 0;
            for (var i = 0; i < basin.SillCount; i++)
            {
                if (!_sills[basin.SillFirst + i].CarriesRiver) continue;
                rivers++;
                // Sills past the first are not the chosen way out, since PourOf sorted the lowest
                // crossing first.
                if (i > 0)
                {
                    unchosen++;
                }
            }
            if (rivers > 1)
            {
                _stats.BasinsWithSeveralRiversOut++;
                _stats.UnchosenSillsCarryingARiver += unchosen;
                if (basin.Kind == DepressionKind.Lake)
                {
                    _stats.LakesWithSeveralRiversOut++;
                }
            }
        }

        foreach (var basin in _depressions)
        {
            if (basin.Kind != DepressionKind.Lake || basin.SillCount == 0) continue;
            _stats.LakesWithAChosenWayOut++;
            if (_sills[basin.SillFirst].CarriesRiver)
            {
                _stats.LakesWhoseChosenWayOutCarriesARiver++;
            }
        }
    }

    /// <summary>Makes every lake's outlet chain visible down to the sea or the next lake.</summary>
    private void ForceLakeOutletsVisible()
    {
        foreach (var lake in _depressions)
        {
            if (lake.Kind != DepressionKind.Lake || lake.PourNode < 0) continue;
            // The walk marks each node visible and stops on a sea node, on the first node of
            // another lake's depression, which is marked too, at a chain end, or at the step
            // bound.
            var at = lake.PourNode;
            for (var step = 0; step <= _nodes; step++)
            {
                _flag[at] |= FlagVisible;
                if ((_flag[at] & FlagSea) != 0) break;
                var next = _recv[at];
                if (next < 0) break;
                if (_depId[next] >= 0 && _depressions[_depId[next]].Kind == DepressionKind.Lake && _depId[next] != lake.Id)
                {
                    _flag[next] |= FlagVisible;
                    break;
                }
                at = next;
            }
        }
    }

    // -------------------------------------------------------------------
    // Courses
    // -------------------------------------------------------------------

    /// <summary>Where a course ends: a sea node, or a node under a lake's water.</summary>
    private bool Terminal(int node)
    {
        // A sea node ends a course, and so does a node under a lake's water, meaning strictly
        // below its level.
        if ((_flag[node] & FlagSea) != 0)
        {
            return true;
        }
        var depression = _depId[node];
        if (depression < 0)
        {
            return false;
        }
        var basin = _depressions[depression];
        return basin.Kind == DepressionKind.Lake && _h[node] <= basin.Level - 1;
    }

    /// <summary>
    /// The pour node of a lake depression, unless it is a sea node.
    /// </summary>
    private bool IsLakeOutlet(int node)
    {
        if ((_flag[node] & FlagSea) != 0)
        {
            return false;
        }
        var depression = _depId[node];
        if (depression < 0)
        {
            return false;
        }
        var basin = _depressions[depression];
        return basin.Kind == DepressionKind.Lake && basin.PourNode == node;
    }

    /// <summary>
    /// Expects a terminal node: a sea node yields its body's root at level 92, any lagoon giving a
    /// lagoon-inlet root even without an inlet; otherwise the node's lake yields a lake root at the
    /// lake level.
    /// </summary>
    private (CourseRoot Root, int Body, int Level) RootOf(int terminal)
    {
        var body = _seaBodyOf[terminal];
        if (body >= 0)
        {
            var root = _seaBodies[body].Kind switch
            {
                SeaKind.Ocean => CourseRoot.Ocean,
                SeaKind.Pond => CourseRoot.Pond,
                _ => CourseRoot.LagoonInlet,
            };
            return (root, body, 92);
        }
        var lake = _depressions[_depId[terminal]];
        return (CourseRoot.Lake, lake.Id, lake.Level);
    }

    private void BuildCourses()
    {
        // Trunks start at visible non-terminal nodes that drain straight into a terminal node,
        // queued in node order; tributaries are queued behind them.
        var claimed = new bool[_nodes];
        var queue = new Queue<(int Node, int Parent, int Junction)>();
        for (var node = 0; node < _nodes; node++)
        {
            if ((_flag[node] & FlagVisible) == 0 || Terminal(node)) continue;
            var receiver = _recv[node];
            if (receiver >= 0 && Terminal(receiver))
            {
                queue.Enqueue((node, -1, -1));
            }
        }

        while (queue.Count > 0)
        {
            var (start, parent, junction) = queue.Dequeue();
            var id = _courses.Count;
            var first = _points.Count;
            var points = new List<CoursePoint>();
            CourseRoot root;
            int rootBody;
            int rootLevel;
            var upstreamLake = -1;

            // A trunk's first point is pinned with its root's inflow flag; a tributary's first
            // point is its junction on the parent.
            if (parent < 0)
            {
                (root, rootBody, rootLevel) = RootOf(_recv[start]);
                var rootFlag = root switch
                {
                    CourseRoot.Lake => CoursePointFlags.LakeInflow,
                    CourseRoot.LagoonInlet => CoursePointFlags.LagoonInflow,
                    CourseRoot.Pond => CoursePointFlags.PondEnd,
                    _ => CoursePointFlags.None,
                };
                points.Add(PointAt(start, CoursePointFlags.Pin | rootFlag));
            }
            else
            {
                var parentCourse = _courses[parent];
                root = parentCourse.Root;
                rootBody = parentCourse.RootBody;
                rootLevel = -1;
                points.Add(PointAt(junction, CoursePointFlags.Pin | CoursePointFlags.Junction));
                // A tributary that starts at a lake outlet is only the junction and the outlet,
                // reversed so the outlet comes first; it is stored at once and not walked.
                if (IsLakeOutlet(start))
                {
                    upstreamLake = _depId[start];
                    points.Add(PointAt(start, CoursePointFlags.Pin | CoursePointFlags.LakeOutlet));
                    points.Reverse();
                    var stubLength = MathF.Sqrt(Sq(points[1].X - points[0].X) + Sq(points[1].Z - points[0].Z));
                    _points.AddRange(points);
                    _courses.Add(new Course(id, root, rootLevel, rootBody, parent, junction, first, points.Count, upstreamLake, stubLength));
                    continue;
                }
                points.Add(PointAt(start, CoursePointFlags.None));
            }

            var at = start;
            claimed[at] = true;
            while (true)
            {
                // The main stem goes up the donor with the most flow; ties take the lower node.
                var next = -1;
                var most = float.NegativeInfinity;
                foreach (var donor in EightNeighbours(at))
                {
                    if (_recv[donor] != at || (_flag[donor] & FlagVisible) == 0) continue;
                    // Terminal donors are skipped unless they are lake outlets, so a course never
                    // climbs into standing water.
                    if (Terminal(donor) && !IsLakeOutlet(donor)) continue;
                    if (_q[donor] > most || (_q[donor] == most && next >= 0 && donor < next))
                    {
                        most = _q[donor];
                        next = donor;
                    }
                }

                // With no donor left, the last point is pinned as the source.
                if (next < 0)
                {
                    var source = points[^1];
                    source.Flags = source.Flags | CoursePointFlags.Pin | CoursePointFlags.Source;
                    points[^1] = source;
                    break;
                }

                // Every other qualifying donor starts a tributary whose junction is the current
                // node.
                foreach (var donor in EightNeighbours(at))
                {
                    if (_recv[donor] == at && (_flag[donor] & FlagVisible) != 0 && donor != next
                        && (!Terminal(donor) || IsLakeOutlet(donor)))
                    {
                        queue.Enqueue((donor, id, at));
                    }
                }

                // Reaching a lake outlet ends the stem, records the lake upstream and pins the
                // outlet.
                if (IsLakeOutlet(next))
                {
                    upstreamLake = _depId[next];
                    points.Add(PointAt(next, CoursePointFlags.Pin | CoursePointFlags.LakeOutlet));
                    break;
                }

                // Each node may join only one course; a second claim stops the build.
                if (claimed[next])
                {
                    throw new InvalidOperationException("river network: two courses claimed the same node. The receiver graph is a forest, so this means a node has two receivers or a walk revisited one.");
                }
                claimed[next] = true;
                points.Add(PointAt(next, CoursePointFlags.None));
                at = next;
            }

            // Points were gathered walking upstream, so reversing makes each course run from
            // source to its mouth or junction.
            points.Reverse();
            var length = 0f;
            for (var i = 1; i < points.Count; i++)
            {
                length += MathF.Sqrt(Sq(points[i].X - points[i - 1].X) + Sq(points[i].Z - points[i - 1].Z));
            }
            _points.AddRange(points);
            _courses.Add(new Course(id, root, rootLevel, rootBody, parent, parent < 0 ? -1 : junction, first, points.Count, upstreamLake, length));
        }

        // Mouths are settled before the salt-water walk, so merged courses are already tributaries
        // and take their host's trunk.
        MouthRule();
        FollowToSaltWater();
        MeasureCourses();
    }

    private static float Sq(float v) => v * v;

    private void FollowToSaltWater()
    {
        // Each lake's outlet course is the lowest-id course that lists the lake upstream.
        var outletOf = new int[_depressions.Count];
        Array.Fill(outletOf, -1);
        foreach (var course in _courses)
        {
            if (course.UpstreamLake >= 0 && outletOf[course.UpstreamLake] < 0)
            {
                outletOf[course.UpstreamLake] = course.Id;
            }
        }

        // A course's trunk is found by climbing parents, with hops capped at the course count.
        var trunkOf = new int[_courses.Count];
        for (var id = 0; id < _courses.Count; id++)
        {
            var at = id;
            var hops = 0;
            while (hops <= _courses.Count && _courses[at].ParentCourse >= 0)
            {
                at = _courses[at].ParentCourse;
                hops++;
            }
            trunkOf[id] = at;
        }

        var reach = new bool[_courses.Count];
        var seen = new List<int>();
        foreach (var trunk in _courses)
        {
            if (!trunk.IsTrunk) continue;

            var walk = trunk;
            var lakes = 0;
            var reaches = false;
            seen.Clear();
            // The walk jumps from a lake-rooted trunk to the trunk of that lake's outlet course;
            // the ocean, or a lagoon with an inlet, counts as reached, while a pond, a lake
            // without an outlet, or a repeat stops it.
            while (true)
            {
                if (seen.Contains(walk.Id))
                {
                    _stats.TrunksInALakeCycle++;
                    break;
                }
                seen.Add(walk.Id);
                if (walk.Root == CourseRoot.Ocean)
                {
                    reaches = true;
                    break;
                }
                if (walk.Root == CourseRoot.LagoonInlet)
                {
                    reaches = walk.RootBody >= 0 && _seaBodies[walk.RootBody].Inlet >= 0;
                    break;
                }
                if (walk.Root == CourseRoot.Pond)
                {
                    if (lakes > 0)
                    {
                        _stats.TrunksEndingAtAPondDownTheLakeChain++;
                    }
                    break;
                }
                var outlet = walk.RootBody >= 0 ? outletOf[walk.RootBody] : -1;
                if (outlet < 0)
                {
                    _stats.TrunksAtALakeWithNoOutlet++;
                    break;
                }
                walk = _courses[trunkOf[outlet]];
                lakes++;
            }

            if (reaches)
            {
                reach[trunk.Id] = true;
                _stats.TrunksReachingSaltWater++;
                if (lakes > _stats.DeepestLakeChain)
                {
                    _stats.DeepestLakeChain = lakes;
                }
            }
        }

        // Every course takes the result of its own trunk.
        for (var id = 0; id < _courses.Count; id++)
        {
            reach[id] = reach[trunkOf[id]];
        }
        _saltWaterReach = reach;
        FollowToSaltWaterAsTheWorldStands(outletOf, trunkOf);
    }

    /// <summary>
    /// The same walk, but a lake whose floor lies at or below sea level and that is not a sea body
    /// ends it.
    /// </summary>
    private void FollowToSaltWaterAsTheWorldStands(int[] outletOf, int[] trunkOf)
    {
        var seen = new List<int>();
        foreach (var trunk in _courses)
        {
            if (!trunk.IsTrunk) continue;

            var walk = trunk;
            var reaches = false;
            seen.Clear();
            while (true)
            {
                if (seen.Contains(walk.Id)) break;
                seen.Add(walk.Id);
                if (walk.Root == CourseRoot.Ocean)
                {
                    reaches = true;
                    break;
                }
                if (walk.Root == CourseRoot.LagoonInlet)
                {
                    reaches = walk.RootBody >= 0 && _seaBodies[walk.RootBody].Inlet >= 0;
                    break;
                }
                if (walk.Root == CourseRoot.Pond) break;
                var lake = walk.RootBody;
                if (lake < 0) break;
                // A lake whose floor is at or under 92 and that is not a sea body stops this walk.
                if (_depressions[lake].Floor <= 92 && _depressions[lake].SeaBody < 0) break;
                var outlet = outletOf[lake];
                if (outlet < 0) break;
                walk = _courses[trunkOf[outlet]];
            }

            if (reaches)
            {
                _stats.TrunksReachingSaltWaterAsTheWorldStands++;
            }
        }
    }

    private CoursePoint PointAt(int node, CoursePointFlags flags)
    {
        if ((_flag[node] & FlagMountainFed) != 0)
        {
            flags |= CoursePointFlags.MountainFed;
        }
        return new CoursePoint(_lattice.WorldX(node), _lattice.WorldZ(node), node, _q[node], flags);
    }

    /// <summary>
    /// A mouth point lies on the ocean node, keeps the arriving flow and mountain flag, and is
    /// pinned.
    /// </summary>
    private CoursePoint MouthAt(int oceanNode, in CoursePoint arriving)
        => new(_lattice.WorldX(oceanNode), _lattice.WorldZ(oceanNode), oceanNode, arriving.Q,
            CoursePointFlags.Pin | CoursePointFlags.Mouth | (arriving.Flags & CoursePointFlags.MountainFed));

    // -------------------------------------------------------------------
    // Mouths
    //
    // An ocean trunk ends on the ocean node its last point drains into. A trunk that wanders along
    // the coast for more than 1.25 times its distance from it is cut short to the nearest ocean node,
    // and a mouth more than 35 degrees off the seaward direction is re-aimed. Mouths within 48 voxels
    // of a bigger one are then merged into it.
    // -------------------------------------------------------------------

    private void MouthRule()
    {
        var rebuilt = new List<CoursePoint>[_courses.Count];
        for (var id = 0; id < _courses.Count; id++)
        {
            var course = _courses[id];
            if (!course.IsTrunk || course.Root != CourseRoot.Ocean) continue;

            // Points are copied out of _points, since the span stays valid only while the list is
            // unchanged.
            List<CoursePoint> points = [.. PointsOfBuilt(in course)];
            var mouthNode = points[^1].Node;
            // A trunk whose last point does not drain into ocean keeps its points as built.
            var oceanNode = mouthNode >= 0 ? _recv[mouthNode] : -1;
            if (oceanNode < 0 || (_flag[oceanNode] & FlagOcean) == 0) continue;

            points.Add(MouthAt(oceanNode, points[^1]));

            var nearCoast = -1;
            for (var i = 0; i < points.Count; i++)
            {
                if (CoastAt(points[i].X, points[i].Z) <= 96f)
                {
                    nearCoast = i;
                    break;
                }
            }

            // From the first point within 96 of the coast, a run longer than 1.25 times that
            // point's coast distance is cut to its nearest ocean node: at coast distance 80, a run
            // of 150 exceeds 100 and is cut.
            if (nearCoast >= 0 && nearCoast < points.Count - 1)
            {
                var run = 0f;
                for (var i = nearCoast + 1; i < points.Count; i++)
                {
                    run += MathF.Sqrt(Sq(points[i].X - points[i - 1].X) + Sq(points[i].Z - points[i - 1].Z));
                }
                var straight = CoastAt(points[nearCoast].X, points[nearCoast].Z);
                if (run > 1.25f * straight)
                {
                    var shortcut = NearestOcean(points[nearCoast].X, points[nearCoast].Z, 1)[0];
                    points.RemoveRange(nearCoast + 1, points.Count - nearCoast - 1);
                    points.Add(MouthAt(shortcut, points[nearCoast]));
                    oceanNode = shortcut;
                }
            }

            if (points.Count >= 2)
            {
                var mouth = points[^1];
                var before = points[^2];
                // A mouth more than 35 degrees off seaward is re-aimed at one of three nearest
                // ocean nodes, scored by angle in radians plus distance divided by 256, ties to
                // the lower node.
                if (AngleFromSeaward(in before, in mouth) > 0.6108653f)
                {
                    var best = oceanNode;
                    var bestScore = float.MaxValue;
                    foreach (var candidate in NearestOcean(before.X, before.Z, 3))
                    {
                        var aimed = MouthAt(candidate, in before);
                        var score = AngleFromSeaward(in before, in aimed)
                            + MathF.Sqrt(Sq(aimed.X - before.X) + Sq(aimed.Z - before.Z)) / 256f;
                        if (score < bestScore || (score == bestScore && candidate < best))
                        {
                            bestScore = score;
                            best = candidate;
                        }
                    }
                    points[^1] = MouthAt(best, in before);
                }
            }

            rebuilt[id] = points;
        }

        MergeMouths(rebuilt);
        Restitch(rebuilt);
    }

    /// <summary>
    /// Returns the angle in radians between the step and the seaward direction at its start, or 0
    /// when the step has no length or no seaward direction exists.
    /// </summary>
    private float AngleFromSeaward(in CoursePoint from, in CoursePoint to)
    {
        var dx = to.X - from.X;
        var dz = to.Z - from.Z;
        var length = MathF.Sqrt(dx * dx + dz * dz);
        if (length < 1e-06f)
        {
            return 0f;
        }
        var (sx, sz) = Seaward(from.X, from.Z);
        if (sx == 0f && sz == 0f)
        {
            return 0f;
        }
        return MathF.Acos(Math.Clamp(dx / length * sx + dz / length * sz, -1f, 1f));
    }

    /// <summary>The nearest ocean nodes to a point, found by walking outward in square rings.</summary>
    private int[] NearestOcean(float x, float z, int wanted)
    {
        var centre = _lattice.Nearest(x, z);
        // The ring count covers the coast distance plus two spacings, clamped to 2..Side: coast 40
        // at spacing 16 gives ceil(72 / 16) = 5 rings.
        var rings = (int)MathF.Ceiling((CoastAt(x, z) + 2 * _lattice.Spacing) / _lattice.Spacing);
        rings = Math.Clamp(rings, 2, _lattice.Side);
        var cx = _lattice.Column(centre);
        var cz = _lattice.Row(centre);
        var found = new List<(float Distance, int Node)>();
        // The search stops early once it holds eight times the wanted count, then keeps the
        // closest by squared distance, ties to the lower node.
        for (var ring = 1; ring <= rings && found.Count < wanted * 8; ring++)
        {
            for (var iz = cz - ring; iz <= cz + ring; iz++)
            {
                if (iz < 0 || iz >= _lattice.Side) continue;
                var edgeRow = iz == cz - ring || iz == cz + ring;
                for (var ix = cx - ring; ix <= cx + ring; ix++)
                {
                    if (ix < 0 || ix >= _lattice.Side) continue;
                    if (!edgeRow && ix != cx - ring && ix != cx + ring) continue;
                    var node = _lattice.NodeAt(ix, iz);
                    if ((_flag[node] & FlagOcean) != 0)
                    {
                        found.Add((Sq(_lattice.WorldX(node) - x) + Sq(_lattice.WorldZ(node) - z), node));
                    }
                }
            }
        }

        if (found.Count == 0)
        {
            // With no ocean in range the nearest lattice node is returned, whatever it is.
            return [_lattice.Nearest(x, z)];
        }
        return found.OrderBy(f => f.Distance).ThenBy(f => f.Node).Take(wanted).Select(f => f.Node).ToArray();
    }

    /// <summary>
    /// Hosts are taken by descending mouth flow, ties to the lower id; guests within 48 voxels are
    /// taken in id order, and a merged guest can no longer host.
    /// </summary>
    private void MergeMouths(List<CoursePoint>[] rebuilt)
    {
        var mouths = new List<(int Course, float X, float Z, float Q)>();
        for (var id = 0; id < rebuilt.Length; id++)
        {
            var points = rebuilt[id];
            if (points != null && points.Count > 0)
            {
                mouths.Add((id, points[^1].X, points[^1].Z, points[^1].Q));
            }
        }

        var merged = new bool[rebuilt.Length];
        foreach (var host in mouths.OrderByDescending(m => m.Q).ThenBy(m => m.Course))
        {
            if (merged[host.Course]) continue;
            foreach (var guest in mouths.OrderBy(m => m.Course))
            {
                if (guest.Course == host.Course || merged[guest.Course]) continue;
                if (MathF.Sqrt(Sq(guest.X - host.X) + Sq(guest.Z - host.Z)) > 48f) continue;

                var hostPoints = rebuilt[host.Course];
                var guestPoints = rebuilt[guest.Course];
                var cutAt = -1;
                // The guest is cut back to its last point more than 96 from the coast; a guest
                // with no such point stays as it was.
                for (var i = guestPoints.Count - 1; i >= 0; i--)
                {
                    if (CoastAt(guestPoints[i].X, guestPoints[i].Z) > 96f)
                    {
                        cutAt = i;
                        break;
                    }
                }
                if (cutAt < 0) continue;

                // Cut back up to MergeCutBackPoints points, looking for a host point no higher than the guest's water.
                var target = -1;
                var nearest = -1;
                var nearestDistance = float.MaxValue;
                // From that cut, up to MergeCutBackPoints more upstream points are tried, stopping
                // at one inside the coast band; a host point qualifies when it lies outside the
                // band and no higher than the guest's ceiling.
                for (var cut = cutAt; cut >= Math.Max(0, cutAt - MergeCutBackPoints) && target < 0; cut--)
                {
                    if (cut < cutAt && CoastAt(guestPoints[cut].X, guestPoints[cut].Z) <= 96f) break;

                    var node = guestPoints[cut].Node;
                    // The ceiling is the spill of the guest point's depression, or one above its
                    // height outside depressions; a point without a node has no ceiling.
                    var ceiling = node < 0 ? int.MaxValue : _depId[node] >= 0 ? _depressions[_depId[node]].Spill : _h[node] + 1;
                    var best = float.MaxValue;
                    for (var i = 0; i < hostPoints.Count; i++)
                    {
                        if (CoastAt(hostPoints[i].X, hostPoints[i].Z) <= 96f) continue;
                        var distance = Sq(hostPoints[i].X - guestPoints[cut].X) + Sq(hostPoints[i].Z - guestPoints[cut].Z);
                        if (cut == cutAt && distance < nearestDistance)
                        {
                            nearestDistance = distance;
                            nearest = i;
                        }
                        var low = hostPoints[i].Node < 0 || _h[hostPoints[i].Node] <= ceiling;
                        if (low && distance < best)
                        {
                            best = distance;
                            target = i;
                        }
                    }
                    if (target >= 0)
                    {
                        cutAt = cut;
                    }
                }

                // Failing any low enough point, the guest joins the host point nearest its first
                // cut.
                if (target < 0)
                {
                    target = nearest;
                }
                if (target < 0) continue;

                // The guest ends on a pinned junction copy of the host point and becomes a
                // tributary of the host with no root level.
                guestPoints.RemoveRange(cutAt + 1, guestPoints.Count - cutAt - 1);
                var join = hostPoints[target];
                join.Flags = join.Flags | CoursePointFlags.Pin | CoursePointFlags.Junction;
                guestPoints.Add(join);
                var course = _courses[guest.Course];
                course.ParentCourse = host.Course;
                course.JunctionNode = hostPoints[target].Node;
                course.RootLevel = -1;
                _courses[guest.Course] = course;
                merged[guest.Course] = true;
                _stats.MouthsMerged++;
            }
        }
    }

    /// <summary>Rebuilds the point list from the rebuilt courses and re-measures every course.</summary>
    private void Restitch(List<CoursePoint>[] rebuilt)
    {
        // The new list is built before _points is cleared, because courses without a rebuilt list
        // copy their old slice from it.
        var points = new List<CoursePoint>(_points.Count + rebuilt.Length * 2);
        for (var id = 0; id < _courses.Count; id++)
        {
            var course = _courses[id];
            var first = points.Count;
            var own = rebuilt[id];
            if (own != null)
            {
                points.AddRange(own);
            }
            else
            {
                points.AddRange(PointsOfBuilt(in course));
            }

            var length = 0f;
            for (var i = first + 1; i < points.Count; i++)
            {
                length += MathF.Sqrt(Sq(points[i].X - points[i - 1].X) + Sq(points[i].Z - points[i - 1].Z));
            }
            course.First = first;
            course.Count = points.Count - first;
            course.LengthVoxels = length;
            _courses[id] = course;
        }
        _points.Clear();
        _points.AddRange(points);
    }

    /// <summary>
    /// The span views the list's backing array, so it is only good until _points is added to or
    /// cleared.
    /// </summary>
    private ReadOnlySpan<CoursePoint> PointsOfBuilt(in Course course)
        => CollectionsMarshal.AsSpan(_points).Slice(course.First, course.Count);

    /// <summary>
    /// Reads the salt-water reach set by FollowToSaltWater, so it is only meaningful after that
    /// stage.
    /// </summary>
    private bool ReachesTheSeaOrALake(in Course course) => _saltWaterReach[course.Id];

    /// <summary>
    /// Counts a body whose lowest node the inland floor raise would lift above 92; -1 is ignored.
    /// </summary>
    private void CountInlandPond(int seaBody)
    {
        if (seaBody < 0) return;
        if (FloorWillRaise(_seaBodies[seaBody].LowestNode) > 92)
        {
            _stats.SpareRootsTheInlandFloorWillFill++;
        }
    }

    /// <summary>The height a node will have once the inland floor is raised.</summary>
    private int FloorWillRaise(int node)
    {
        // Same raise as the preview in Sample: a full raise takes height 80 to 98, and heights of
        // 98 or more stay put.
        var x = _lattice.WorldX(node);
        var z = _lattice.WorldZ(node);
        var continent = _generator.LandformForRivers(x, z, _rings).Continent;
        var raise = RiverConstants.Smoothstep(-0.02f, 0.06f, continent) * (1f - DrownWeight(node));
        int height = _h[node];
        return height + (int)MathF.Round(raise * Math.Max(0, 98 - height));
    }

    /// <summary>Whether a step runs within 600 voxels of a ring border and within 30 degrees of along it.</summary>
    private bool RunsWithARingBorder(in CoursePoint from, in CoursePoint to)
    {
        // Distance from the world origin is taken at the step's midpoint; a midpoint within one
        // voxel of the origin gives false.
        var mx = (from.X + to.X) * 0.5f;
        var mz = (from.Z + to.Z) * 0.5f;
        var radius = MathF.Sqrt(mx * mx + mz * mz);
        if (radius < 1f)
        {
            return false;
        }

        var nearBorder = false;
        for (var ring = 1; ring <= _rings.Count; ring++)
        {
            if (MathF.Abs(radius - _rings.OuterRadiusVoxels(ring)) <= 600f)
            {
                nearBorder = true;
                break;
            }
        }
        if (!nearBorder)
        {
            return false;
        }

        var dx = to.X - from.X;
        var dz = to.Z - from.Z;
        var length = MathF.Sqrt(dx * dx + dz * dz);
        if (length < 1e-06f)
        {
            return false;
        }
        // The tangent is perpendicular to the radius, so the step runs along a border when its
        // direction's dot with it is at least the cosine of 30 degrees, either way.
        var tx = -mz / radius;
        var tz = mx / radius;
        return MathF.Abs(dx / length * tx + dz / length * tz) >= MathF.Cos(0.5235988f);
    }

    // -------------------------------------------------------------------
    // Publish
    // -------------------------------------------------------------------

    private Drainage Publish()
    {
        // Lists are copied to arrays, while height, mask, depression and coast arrays are handed
        // over as they are; the hash covers exactly what is published.
        var points = _points.ToArray();
        var courses = _courses.ToArray();
        var depressions = _depressions.ToArray();
        var seaBodies = _seaBodies.ToArray();
        var inlets = _inlets.ToArray();
        var inletNodes = _inletNodes.ToArray();
        var sills = _sills.ToArray();
        var reach = _saltWaterReach;
        var drainage = new Drainage
        {
            Key = _key,
            Lattice = _lattice,
            Dials = _dials,
            H = _h,
            Mask = _mask,
            DepId = _depId,
            CoastDist = _coastDist,
            Points = points,
            Courses = courses,
            Depressions = depressions,
            SeaBodies = seaBodies,
            Inlets = inlets,
            InletNodes = inletNodes,
            Sills = sills,
            SaltWaterReach = reach,
            Stats = _stats,
            Hash = DrainageHash.Of(_key, _lattice, _h, _mask, _depId, _coastDist, points, courses, depressions, seaBodies, inlets, inletNodes, sills, reach),
        };

        // Working arrays are released after publishing, so the builder holds no per-node state
        // afterward.
        _maskF = [];
        _desert = [];
        _filled = [];
        _spillOf = [];
        _recv = [];
        _order = [];
        _q = [];
        _qMountain = [];
        _flag = [];
        _seaBodyOf = [];
        return drainage;
    }

    // -------------------------------------------------------------------
    // M1 sea classification
    // -------------------------------------------------------------------

    internal static M1SeaMap ClassifyM1Sea(TerrainGenerator generator, RingsSnapshot rings)
        => new RiverNetworkBuilder(generator, rings, RiverLandform.Legacy, DrainageBuildOptions.Default).RunM1Sea();

    /// <summary>
    /// Runs the stages up to sea naming on legacy heights, then writes a byte per node: 1 ocean, 2
    /// lagoon, 3 pond, 0 for land and inland bodies.
    /// </summary>
    private M1SeaMap RunM1Sea()
    {
        var watch = Stopwatch.StartNew();
        var stats = _stats;
        stats.Nodes = _nodes;

        Time(SampleLegacyHeights, ms => stats.SampleMs = ms);
        Time(ClassifySea, ms => stats.SeaMs = ms);
        Time(Flood, ms => stats.FloodMs = ms);
        Time(Receivers, ms => stats.ReceiverMs = ms);
        Time(ResolveFlats, ms => stats.FlatMs = ms);
        Time(SpillCrossings, ms => stats.SpillMs = ms);
        Time(CoastDistance, ms => stats.CoastMs = ms);
        Time(NameSeaBodies, ms => stats.SeaMs += ms);

        var kinds = new byte[_nodes];
        var oceanNodes = 0;
        var lagoonNodes = 0;
        var pondNodes = 0;
        for (var node = 0; node < _nodes; node++)
        {
            var body = _seaBodyOf[node];
            if (body < 0) continue;
            switch (_seaBodies[body].Kind)
            {
                case SeaKind.Ocean:
                    kinds[node] = 1;
                    oceanNodes++;
                    break;
                case SeaKind.Lagoon:
                    kinds[node] = 2;
                    lagoonNodes++;
                    break;
                case SeaKind.Pond:
                    kinds[node] = 3;
                    pondNodes++;
                    break;
            }
        }

        var lakeWatch = Stopwatch.StartNew();
        // Lakes are searched while spill crossings still exist, which PourOf needs.
        var lakes = FindM1Lakes();
        var lakeMs = lakeWatch.Elapsed.TotalMilliseconds;
        stats.TotalMs = watch.Elapsed.TotalMilliseconds;
        return new M1SeaMap(_lattice, kinds, _h, oceanNodes, lagoonNodes, pondNodes, stats.InlandNodes, stats.Oceans, stats.Lagoons, stats.Ponds, stats.InlandBodies, stats, lakes, lakeMs);
    }

    /// <summary>Remembers the M1 lakes whose pour node and most of whose nodes lie on kept coast.</summary>
    private void FindKeptM1Lakes()
    {
        // Only the terraced landform remembers legacy lakes; any other landform leaves the map
        // empty.
        _keptM1Lakes = new Dictionary<int, M1Lake>();
        if (_key.Landform != RiverLandform.Terraced) return;

        var sea = CoastDistanceCache.Get(_generator, _rings).Sea;
        foreach (var lake in sea.Lakes)
        {
            // A lake is kept when its pour maps onto this lattice at a fully kept node and at
            // least half of its mappable members are fully kept: 5 of 10 qualifies.
            if (!ToThisLattice(sea.Lattice, lake.Pour, out var pour) || _keep[pour] != 255) continue;

            var mapped = 0;
            var kept = 0;
            foreach (var member in lake.Members)
            {
                if (!ToThisLattice(sea.Lattice, member, out var local)) continue;
                mapped++;
                if (_keep[local] == 255)
                {
                    kept++;
                }
            }
            if (mapped != 0 && kept >= KeptM1LakeShare * mapped)
            {
                _keptM1Lakes[pour] = lake;
            }
        }
    }

    /// <summary>
    /// A member that is a remembered pour counts only when this basin spills no higher than the
    /// remembered lake.
    /// </summary>
    private bool RemembersAnM1Lake(List<int> members, int spill)
    {
        if (_keptM1Lakes.Count == 0)
        {
            return false;
        }
        foreach (var node in members)
        {
            if (_keptM1Lakes.TryGetValue(node, out var lake) && spill <= lake.Spill)
            {
                return true;
            }
        }
        return false;
    }

    private bool ToThisLattice(RiverLattice from, int node, out int local)
    {
        // Matching geometry maps indices one to one; otherwise spacing must match and the point
        // must fall on a node inside this lattice: from half extent 1024 to 512 at spacing 16,
        // world x 0 gives offset 512 and column 32.
        if (from.HalfExtent == _lattice.HalfExtent && from.Spacing == _lattice.Spacing)
        {
            local = node;
            return true;
        }

        local = -1;
        var x = from.WorldX(node);
        var z = from.WorldZ(node);
        if (from.Spacing != _lattice.Spacing || !_lattice.Contains(x, z))
        {
            return false;
        }
        var ox = x + _lattice.HalfExtent;
        var oz = z + _lattice.HalfExtent;
        if (ox % _lattice.Spacing != 0 || oz % _lattice.Spacing != 0)
        {
            return false;
        }
        local = _lattice.NodeAt(ox / _lattice.Spacing, oz / _lattice.Spacing);
        return true;
    }

    private M1Lake[] FindM1Lakes()
    {
        // Basins here are flooded non-wall nodes outside any sea body and filled at least 2 above
        // their height.
        bool IsBasin(int node) => (_flag[node] & (FlagWall | FlagFlooded)) == FlagFlooded && _seaBodyOf[node] < 0 && _filled[node] - _h[node] >= 2;

        var lakes = new List<M1Lake>();
        var seen = new bool[_nodes];
        var stack = new List<int>();
        var members = new List<int>();
        for (var start = 0; start < _nodes; start++)
        {
            if (seen[start] || !IsBasin(start)) continue;

            int spill = _filled[start];
            var floor = int.MaxValue;
            members.Clear();
            stack.Clear();
            stack.Add(start);
            seen[start] = true;
            while (stack.Count > 0)
            {
                var node = stack[^1];
                stack.RemoveAt(stack.Count - 1);
                members.Add(node);
                if (_h[node] < floor)
                {
                    floor = _h[node];
                }
                foreach (var neighbour in EightNeighbours(node))
                {
                    if (!seen[neighbour] && _filled[neighbour] == spill && IsBasin(neighbour))
                    {
                        seen[neighbour] = true;
                        stack.Add(neighbour);
                    }
                }
            }

            var depth = spill - floor;
            var area = (long)members.Count * (long)_lattice.Spacing * _lattice.Spacing;
            // Lakes pass the same depth and area rule as LakeRule's size test using this run's
            // dials, and must have a pour node.
            if ((depth >= _dials.LakeDepth && area >= _dials.LakeAreaVoxels) || depth > _dials.LakeDeepAlways)
            {
                // A hash set gives PourOf a fast membership test for the fill's members.
                var inside = new HashSet<int>(members);
                var pour = PourOf(members, inside.Contains).Pour;
                if (pour >= 0)
                {
                    lakes.Add(new M1Lake(pour, spill, floor, members.ToArray()));
                }
            }
        }
        return lakes.ToArray();
    }

    // -------------------------------------------------------------------
    // Neighbours
    // -------------------------------------------------------------------

    private NeighbourWalk EightNeighbours(int node) => new(_lattice, node);

    /// <summary>Enumerates the in-lattice neighbours of a node without allocating.</summary>
    private struct NeighbourWalk
    {
        /// <summary>
        /// Column and row come from the node index, since nodes are laid out as iz * side + ix.
        /// </summary>
        private readonly int _ix;
        private readonly int _iz;
        private readonly int _side;
        private int _at;

        public NeighbourWalk(RiverLattice lattice, int node)
        {
            _side = lattice.Side;
            _ix = node % _side;
            _iz = node / _side;
            _at = -1;
            Current = -1;
        }

        public int Current { get; private set; }

        /// <summary>
        /// Returning the struct itself lets foreach walk the neighbours without a heap allocation;
        /// the loop works on its own copy.
        /// </summary>
        public NeighbourWalk GetEnumerator() => this;

        public bool MoveNext()
        {
            // Offsets that fall outside the lattice are skipped, so edge nodes yield fewer than
            // eight neighbours.
            while (++_at < RiverLattice.Neighbours.Length)
            {
                var (dx, dz) = RiverLattice.Neighbours[_at];
                var ix = _ix + dx;
                var iz = _iz + dz;
                if (ix >= 0 && iz >= 0 && ix < _side && iz < _side)
                {
                    Current = iz * _side + ix;
                    return true;
                }
            }
            return false;
        }
    }
}
