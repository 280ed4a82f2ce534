/*
 * Turns drainage courses into a finished river network by running a fixed chain of stages, timing
 * each and folding the times into a shared NetworkStats object. Smoothing copies each working
 * course into parallel arrays and pins the points where a tributary joins. It then runs two
 * Chaikin corner-cutting passes that keep pinned and end points, and meanders and arc-measures the
 * result. Channel bending collects strait and bed channels, finds their banks and indexes all
 * their points in a spatial grid. It bends each channel in parallel, re-bends those that conflict
 * with bent neighbours, and writes redrawn beds and strait ends back. Later stages read fields
 * such as _smooth that earlier stages fill, so Run's order matters.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

namespace Belnozo.World.Rivers;

internal sealed partial class RiverNetworkGeometry
{
    /// <summary>
    /// Static entry point: each instance is built for a single Run, and its fields hold that run's
    /// intermediate state.
    /// </summary>
    public static RiverNetwork Build(Drainage drainage, TerrainGenerator generator, RingsSnapshot rings, int threads,
        SitingContext? siting = null) =>
        new RiverNetworkGeometry(drainage, generator, rings, threads, siting).Run();

    private RiverNetworkGeometry(Drainage drainage, TerrainGenerator generator, RingsSnapshot rings,
        int threads, SitingContext? siting)
    {
        _drainage = drainage;
        _generator = generator;
        _rings = rings;
        _dials = drainage.Dials;
        _lattice = drainage.Lattice;
        // Zero or a negative count falls back to the processor count; the value becomes
        // MaxDegreeOfParallelism in every parallel loop here.
        _threads = threads > 0 ? threads : Environment.ProcessorCount;
        _qmin = _dials.Qmin(_lattice.Spacing);
        // Seeded from the drainage key's seed, so the same key gives the same meander noise on
        // every build.
        _riverMeander = new Noise(drainage.Key.Seed + 24);
        _siting = siting;
    }

    private CoursePoint[][] _working = Array.Empty<CoursePoint[]>();              // refined copy of course points
    private readonly List<PlacedArc> _placed = new();
    private readonly List<float> _bendCuts = new();
    private readonly NetworkStats _stats = new();
    private SmoothCourse[] _smooth = Array.Empty<SmoothCourse>();
    private Profile[] _profile = Array.Empty<Profile>();
    private (float[], float[])[] _straitLines = Array.Empty<(float[], float[])>();
    private (Bed, Bed)[] _straitEnds = Array.Empty<(Bed, Bed)>();
    private (BedRecord, BedRecord)[] _straitRecords = Array.Empty<(BedRecord, BedRecord)>();
    private float[] _arriving = Array.Empty<float>();
    private Depression[] _workingDepressions = Array.Empty<Depression>();
    private Dictionary<int, float> _capBGroundFreeboard = new();
    private int[] _openWater = Array.Empty<int>();
    private bool[] _straitBent = Array.Empty<bool>();
    private Dictionary<int, int> _drawnLakeOf = new();
    private readonly Dictionary<int, LakeBedLine> _lakeBeds = new();
    private int[] _junctionSample = Array.Empty<int>();

    private RiverNetwork Run()
    {
        Stopwatch total = Stopwatch.StartNew();
        // Bypass and LowerLakesForVillages share BendMs, the second adding to it;
        // SinkLakesUnderTheirTread runs untimed.
        Time(Bypass, ms => _stats.BendMs = ms);
        Time(LowerLakesForVillages, ms => _stats.BendMs += ms);
        SinkLakesUnderTheirTread();
        Time(Smooth, ms => _stats.SmoothMs = ms);
        Time(Separate, ms => _stats.SmoothMs += ms);
        Time(Clearance, ms => _stats.SmoothMs += ms);
        // The sea preparation time is held back and added to SegmentMs when segments are built,
        // not to SmoothMs.
        double seaMs = 0d;
        Time(PrepareTheSea, ms => seaMs = ms);
        // Wander time is counted twice: once inside SmoothMs and once on its own as WanderMs.
        Time(Wander, ms =>
        {
            _stats.SmoothMs += ms;
            _stats.WanderMs = ms;
        });
        Time(SampleProfiles, ms => _stats.ProfileMs = ms);
        Time(Envelope, ms => _stats.ProfileMs += ms);
        Time(VillageCaps, ms => _stats.ProfileMs += ms);
        Time(FallsAndRapids, ms => _stats.FallMs = ms);
        Time(Confluences, ms => _stats.FallMs += ms);
        Time(Reimpose, ms => _stats.FallMs += ms);
        Time(MeetParents, ms => _stats.FallMs += ms);
        Time(MeetTheStrait, ms =>
        {
            _stats.FallMs += ms;
            _stats.StraitMs = ms;
        });
        // Time only takes an Action, so stages with results assign them to locals captured by the
        // lambda.
        LakeBuild lakes = default;
        Time(() => lakes = BuildLakes(), ms => _stats.LakeMs = ms);
        // The basin raise map is built untimed, between the lake and segment stages.
        ushort[] raise = BasinRaiseMap();
        SegmentBuild segments = default;
        Time(() => segments = BuildSegments(), ms => _stats.SegmentMs = ms + seaMs);
        GridBuild grid = default;
        Time(() => grid = BuildGrid(segments.Segments, segments.Falls, lakes), ms => _stats.GridMs = ms);
        Measure(segments, lakes, raise);
        _stats.TotalMs = total.Elapsed.TotalMilliseconds;
        return new RiverNetwork(_drainage, segments.Segments, segments.Falls, lakes.Lakes, lakes.Bits, lakes.Edges, raise,
            grid.First, grid.Items, grid.Side, _stats, _workingDepressions, _villages);
    }

    /// <summary>
    /// Records the wall-clock milliseconds of one stage; if the stage throws, record is never
    /// called.
    /// </summary>
    private static void Time(Action stage, Action<double> record)
    {
        Stopwatch watch = Stopwatch.StartNew();
        stage();
        record(watch.Elapsed.TotalMilliseconds);
    }

    /// <summary>
    /// A fresh options object on each call, capped at the thread count chosen in the constructor.
    /// </summary>
    private ParallelOptions Parallel() => new() { MaxDegreeOfParallelism = _threads };

    private void Smooth()
    {
        _smooth = new SmoothCourse[_drainage.Courses.Length];
        // Indexed by parent course; each set holds the nodes where children join that parent, and
        // stays null for courses with no tributaries.
        HashSet<int>[] joins = new HashSet<int>[_drainage.Courses.Length];
        foreach (Course course in _drainage.Courses)
        {
            // Root courses and courses with no junction node add nothing.
            if (course.ParentCourse >= 0 && course.JunctionNode != -1)
                (joins[course.ParentCourse] ??= new HashSet<int>()).Add(course.JunctionNode);
        }

        // Each iteration writes only _smooth[id] and only reads joins, which is complete before
        // the loop starts.
        System.Threading.Tasks.Parallel.For(0, _drainage.Courses.Length, Parallel(), id =>
        {
            CoursePoint[] points = _working[id];
            SmoothCourse line = new();
            int n = points.Length;
            float[] x = new float[n];
            float[] z = new float[n];
            float[] q = new float[n];
            int[] node = new int[n];
            CoursePointFlags[] flags = new CoursePointFlags[n];
            for (int i = 0; i < n; i++)
            {
                x[i] = points[i].X;
                z[i] = points[i].Z;
                q[i] = points[i].Q;
                node[i] = points[i].Node;
                flags[i] = points[i].Flags;
                // Junction nodes are flagged Pin so that Chaikin keeps them exactly, and
                // tributaries still meet their parent at the same point.
                HashSet<int> join = joins[id];
                if (join != null && points[i].Node != -1 && join.Contains(points[i].Node))
                    flags[i] |= CoursePointFlags.Pin | CoursePointFlags.Junction;
            }
            // Each pass roughly doubles the count of unpinned stretches; Meander and Arc then work
            // on the smoothed arrays.
            for (int pass = 0; pass < 2; pass++)
                Chaikin(ref x, ref z, ref q, ref node, ref flags);
            line.X = x;
            line.Z = z;
            line.Q = q;
            line.Node = node;
            line.Flags = flags;
            Meander(line);
            Arc(line);
            _smooth[id] = line;
        });
    }

    /// <summary>
    /// Corner cutting that skips pinned ends. For each segment it adds the quarter point unless the
    /// start is pinned, and the three-quarter point unless the end is pinned, in which case the end
    /// itself is copied. Example: A,B,C with B free gives A, A+0.75(B−A), B+0.25(C−B), C. With B
    /// pinned it gives A,B,C unchanged. Unpinned originals are dropped, and new points carry node
    /// −1 and no flags.
    /// </summary>
    private static void Chaikin(ref float[] x, ref float[] z, ref float[] q, ref int[] node, ref CoursePointFlags[] flags)
    {
        static bool Pinned(CoursePointFlags f) => (f & CoursePointFlags.Pin) != 0;

        int n = x.Length;
        // With fewer than three points the arrays are returned untouched.
        if (n < 3) return;
        List<float> outX = new(n * 2);
        List<float> outZ = new(n * 2);
        List<float> outQ = new(n * 2);
        List<int> outNode = new(n * 2);
        List<CoursePointFlags> outFlags = new(n * 2);

        void Emit(float ex, float ez, float eq, int enode, CoursePointFlags eflags)
        {
            outX.Add(ex);
            outZ.Add(ez);
            outQ.Add(eq);
            outNode.Add(enode);
            outFlags.Add(eflags);
        }

        Emit(x[0], z[0], q[0], node[0], flags[0]);
        for (int i = 0; i < n - 1; i++)
        {
            // The first and last points count as pinned, so a course's ends never move.
            bool fromPinned = Pinned(flags[i]) || i == 0;
            bool toPinned = Pinned(flags[i + 1]) || i + 1 == n - 1;
            if (!fromPinned)
                Emit(x[i] + 0.25f * (x[i + 1] - x[i]), z[i] + 0.25f * (z[i + 1] - z[i]), q[i] + 0.25f * (q[i + 1] - q[i]),
                    -1, CoursePointFlags.None);
            if (!toPinned)
                Emit(x[i] + 0.75f * (x[i + 1] - x[i]), z[i] + 0.75f * (z[i + 1] - z[i]), q[i] + 0.75f * (q[i + 1] - q[i]),
                    -1, CoursePointFlags.None);
            else
                Emit(x[i + 1], z[i + 1], q[i + 1], node[i + 1], flags[i + 1]);
        }
        // The ref arrays are replaced by new ones, so the caller's locals point at the refined
        // line afterwards.
        x = outX.ToArray();
        z = outZ.ToArray();
        q = outQ.ToArray();
        node = outNode.ToArray();
        flags = outFlags.ToArray();
    }

    /// <summary>
    /// Bends one channel in place over up to six passes. Each pass finds straight regions, plans
    /// lobes at a scale growing 1.35× per pass (pass 2 is 1.8225× WanderScale) and applies them. It
    /// stops when no region or no lobe is left. Returns whether any lobe was applied.
    /// </summary>
    private bool BendChannel(Channel ch, int k, WanderNeighbours neighbours)
    {
        SmoothCourse line = ch.Line;
        float lengthBefore = line.Length;
        bool bent = false;
        WanderTally tally = ch.Tally;
        List<(float, float)> regions = new();
        // Diagnostics print only when WanderDiag is on, a diagnostic location is set and Passes
        // accepts this line.
        if (WanderDiag && ChannelDiagAt is { } found && Passes(line, found.Item1, found.Item2))
        {
            Console.Error.WriteLine(
                $"[channels] {ch.Kind} {ch.Owner} found: length {line.Length:0}, half-width {ch.HalfWidth:0.0}, pins {string.Join(" ", PinArcs(line).Select(p => p.ToString("0")))}, " +
                $"banked {string.Join("", ch.Banked.Select(b => b ? '1' : '0'))}" +
                ", windows on the whole line " +
                string.Join(" ", StraightRuns.StraightWindows(line.X, line.Z, line.Arc, 250f, 4.5f, 8f)
                    .Select(w => $"{w.Item1:0}-{w.Item2:0}")));
        }

        for (int pass = 0; pass < 6; pass++)
        {
            regions = ChannelRegions(ch);
            if (regions.Count == 0) break;
            float scale = _dials.WanderScale * MathF.Pow(1.35f, pass);
            // −1 − k gives channel k a negative id (−1 for k = 0, −4 for k = 3), distinct from any
            // non-negative index.
            List<Lobe> lobes = PlanLobes(-1 - k, line, regions, null, scale, tally, WanderRules.River,
                (z0, z1, a, sign, nx, nz, pins) => CheckChannelLobe(ch, k, neighbours, z0, z1, a, sign, nx, nz, pins),
                (s, nx, nz) => BentSide(line, s, nx, nz));
            if (WanderDiag && ChannelDiagAt is { } passAt && Passes(line, passAt.Item1, passAt.Item2))
            {
                Console.Error.WriteLine(
                    $"[channels] {ch.Kind} {ch.Owner} pass {pass}: length {line.Length:0}, pins {string.Join(" ", PinArcs(line).Select(p => p.ToString("0")))}, " +
                    $"banked {string.Join("", ch.Banked.Select(b => b ? '1' : '0'))}, regions {string.Join(" ", regions.Select(r => $"{r.Item1:0}-{r.Item2:0}"))} -> lobes " +
                    string.Join(" ", lobes.Select(l => $"{l.From:0}-{l.To:0}x{l.Sign * l.Amplitude:0.0}")));
            }
            if (lobes.Count == 0) break;
            foreach (Lobe lobe in lobes)
            {
                tally.Lobes++;
                tally.CrestSum += lobe.Amplitude;
                tally.CrestMax = Math.Max(tally.CrestMax, (double)lobe.Amplitude);
            }
            ApplyLobes(line, lobes);
            bent = true;
            // Regions are found again after bending, so the next pass and the final window count
            // both see the bent line.
            regions = ChannelRegions(ch);
        }
        tally.Added = line.Length - lengthBefore;
        // Only straight regions at least 70 long count as windows left, the same length below
        // which channels are not bent at all.
        ch.WindowsLeft = regions.Count(r => r.Item2 - r.Item1 >= 70f);
        return bent;
    }

    /// <summary>
    /// Builds a point grid over the channels' points accepted by take, with owners holding the
    /// index into channels. Between two accepted neighbours it inserts evenly spaced points no more
    /// than 14 apart. For example, a 30-long segment gives ceil(30/14) = 3 steps, so two points are
    /// added at 1/3 and 2/3.
    /// </summary>
    private WanderGrid ChannelGrid(List<Channel> channels, Func<Channel, int, bool> take)
    {
        List<int> owners = new();
        List<float> xs = new();
        List<float> zs = new();
        for (int c = 0; c < channels.Count; c++)
        {
            SmoothCourse line = channels[c].Line;
            for (int i = 0; i < line.X.Length; i++)
            {
                if (!take(channels[c], i)) continue;
                owners.Add(c);
                xs.Add(line.X[i]);
                zs.Add(line.Z[i]);
                // Gaps are filled only when both ends are taken, so a run of rejected points
                // leaves no bridge across it.
                if (i != line.X.Length - 1 && take(channels[c], i + 1))
                {
                    float dx = line.X[i + 1] - line.X[i];
                    float dz = line.Z[i + 1] - line.Z[i];
                    int steps = (int)MathF.Ceiling(MathF.Sqrt(dx * dx + dz * dz) / 14f);
                    for (int j = 1; j < steps; j++)
                    {
                        owners.Add(c);
                        xs.Add(line.X[i] + dx * j / steps);
                        zs.Add(line.Z[i] + dz * j / steps);
                    }
                }
            }
        }
        return new WanderGrid(_lattice.HalfExtent, owners.ToArray(), xs.ToArray(), zs.ToArray(), owners.Count, LakeBedReach);
    }

    private void BendChannels(Bed?[] beds, BedRecord[] records)
    {
        // Reset on every call, before the early return, so straits always read as unbent when no
        // bending happens.
        _straitBent = new bool[_straitLines.Length];
        if (_dials.WanderScale <= 0f || _riverNeighbours == null) return;

        long start = Stopwatch.GetTimestamp();
        List<Channel> channels = new();
        for (int s = 0; s < _straitLines.Length; s++)
        {
            Channel strait = StraitChannel(s);
            if (strait != null) channels.Add(strait);
        }
        for (int b = 0; b < beds.Length; b++)
        {
            if (beds[b] is Bed bed)
            {
                Channel bedChannel = BedChannel(b, in bed);
                if (bedChannel != null) channels.Add(bedChannel);
            }
        }
        int count = channels.Count;

        long built = Stopwatch.GetTimestamp();
        // Banks are found for every channel before any bending, from the unbent lines.
        System.Threading.Tasks.Parallel.For(0, count, Parallel(), k => FindBanks(channels[k]));

        long banked = Stopwatch.GetTimestamp();
        // The grid covers every point of every channel, unbent, and is used as the neighbour set
        // in all later checks.
        WanderNeighbours neighbours = new(ChannelGrid(channels, (_, _) => true));

        long gridded = Stopwatch.GetTimestamp();
        System.Threading.Tasks.Parallel.For(0, count, Parallel(), k =>
        {
            Channel channel = channels[k];
            // Channels shorter than 70 are left as they are.
            if (channel.Line.Length < 70f) return;
            // Taken before bending so that a conflicting channel can be put back and bent again
            // from its first shape.
            SmoothCourse original = channel.Line.Snapshot();
            if (BendChannel(channel, k, neighbours))
            {
                channel.Bent = true;
                channel.Original = original;
            }
        });

        long phaseOne = Stopwatch.GetTimestamp();
        int redone = 0;
        int conflictsLeft = 0;
        // Rounds 0 to 3 can re-bend conflicting channels; round 4 only counts the conflicts still
        // left.
        for (int round = 0; round <= 4; round++)
        {
            // Rebuilt each round from the moved points of bent channels; a Moved array whose
            // length no longer matches the line is ignored.
            neighbours.Bent = ChannelGrid(channels,
                (ch, i) => ch.Bent && ch.Line.Moved.Length == ch.Line.X.Length && ch.Line.Moved[i]);
            bool[] conflicted = new bool[count];
            System.Threading.Tasks.Parallel.For(0, count, Parallel(), k =>
            {
                if (channels[k].Bent)
                    conflicted[k] = Conflicts(k, channels[k].Line, neighbours);
            });
            int conflicts = conflicted.Count(c => c);
            if (conflicts == 0) break;
            if (round == 4)
            {
                conflictsLeft = conflicts;
                break;
            }
            // Re-bending runs one channel at a time in index order, against the Bent grid built at
            // the start of the round.
            for (int k = 0; k < count; k++)
            {
                if (!conflicted[k]) continue;
                Channel channel = channels[k];
                // Restore, a fresh tally and a new bend; a channel that no longer bends loses its
                // snapshot and is not checked in later rounds.
                channel.Line.Restore(channel.Original);
                channel.Tally = new WanderTally();
                channel.Bent = BendChannel(channel, k, neighbours);
                if (!channel.Bent) channel.Original = null;
                redone++;
            }
        }
        // The Bent grid is cleared once the rounds end.
        neighbours.Bent = null;

        _stats.ChannelShiftMax = LargestShift(channels.Select(c => c.Line).ToList(),
            out _stats.ChannelShiftChannel, out _stats.ChannelShiftX, out _stats.ChannelShiftZ);

        if (WanderDiag && ChannelDiagAt is { } diagAt)
        {
            foreach (Channel channel in channels)
            {
                if (Passes(channel.Line, diagAt.Item1, diagAt.Item2))
                    Console.Error.WriteLine(
                        $"[channels] {channel.Kind} {channel.Owner} ends {(channel.Bent ? "BENT" : "as it was")}: {channel.Tally.Lobes} lobes, refused bank {channel.Tally.RefusedBank} " +
                        $"climb {channel.Tally.RefusedClimb} river {channel.Tally.RefusedNeighbour} channel {channel.Tally.RefusedChannel} shift {channel.Tally.RefusedShift} keep-out {channel.Tally.RefusedKeepOut} lake {channel.Tally.RefusedLake}; {redone} redone in all");
            }
        }

        // Redrawn results are built in parallel into per-channel slots and written back only
        // afterwards, in the sequential loop below.
        var drawn = new (Bed First, Bed Second, (float[], float[]) Line, BedRecord FirstRecord, BedRecord SecondRecord)[count];
        System.Threading.Tasks.Parallel.For(0, count, Parallel(), k =>
        {
            Channel channel = channels[k];
            if (!channel.Bent) return;
            SmoothCourse line = channel.Line;
            if (channel.Kind == ChannelKind.Bed)
            {
                // A bent bed keeps its route; only its points change.
                Bed redrawn = new(line.X, line.Z, beds[channel.Owner].Value.Route);
                drawn[k] = (redrawn, Bed.Nothing, (Array.Empty<float>(), Array.Empty<float>()),
                    RecordOf(records[channel.Owner].Kind, in redrawn), default);
                return;
            }
            // A strait is split at its first and last junction points. Example: with 10 points and
            // junctions at 2 and 7, the lagoon end is points 2,1,0 (reversed), the strait is 2..7
            // and the ocean end is 7..9. The junction points are shared by both pieces.
            int first = -1;
            int last = -1;
            for (int i = 0; i < line.X.Length; i++)
            {
                if ((line.Flags[i] & CoursePointFlags.Junction) != 0)
                {
                    if (first < 0) first = i;
                    last = i;
                }
            }
            (Bed lagoonEnd, Bed oceanEnd) = _straitEnds[channel.Owner];
            // When the first junction is the line's first point, the old lagoon end is kept.
            Bed lagoon = first >= 1
                ? new Bed(Enumerable.Reverse(line.X[..(first + 1)]).ToArray(), Enumerable.Reverse(line.Z[..(first + 1)]).ToArray(), lagoonEnd.Route)
                : lagoonEnd;
            Bed ocean = last < line.X.Length - 1
                ? new Bed(line.X[last..], line.Z[last..], oceanEnd.Route)
                : oceanEnd;
            drawn[k] = (lagoon, ocean, (line.X[first..(last + 1)], line.Z[first..(last + 1)]),
                RecordOf(BedKind.StraitLagoonEnd, in lagoon), RecordOf(BedKind.StraitOceanEnd, in ocean));
        });

        // Converts Stopwatch timestamp ticks into milliseconds.
        static double Ms(long from, long to) => (to - from) * 1000d / Stopwatch.Frequency;

        // Tallies add up for every channel; only bent channels add length and write back.
        for (int k = 0; k < count; k++)
        {
            Channel channel = channels[k];
            WanderTally tally = channel.Tally;
            _stats.ChannelsRead++;
            if (tally.Regions > 0) _stats.ChannelsStraight++;
            _stats.ChannelLobes += tally.Lobes;
            _stats.ChannelLobesBlocked += tally.Blocked;
            _stats.ChannelWindowsLeft += channel.WindowsLeft;
            _stats.ChannelRefusedBank += tally.RefusedBank;
            _stats.ChannelRefusedClimb += tally.RefusedClimb;
            _stats.ChannelRefusedRiver += tally.RefusedNeighbour;
            _stats.ChannelRefusedChannel += tally.RefusedChannel;
            // Keep-out and lake refusals are reported together.
            _stats.ChannelRefusedKeepOut += tally.RefusedKeepOut + tally.RefusedLake;
            _stats.ChannelRefusedShift += tally.RefusedShift;
            if (!channel.Bent) continue;
            _stats.ChannelLengthAdded += tally.Added;
            var (firstBed, secondBed, strait, firstRecord, secondRecord) = drawn[k];
            if (channel.Kind == ChannelKind.Bed)
            {
                _stats.BedsBent++;
                // The caller's beds and records arrays are updated in place.
                beds[channel.Owner] = firstBed;
                records[channel.Owner] = firstRecord;
            }
            else
            {
                _stats.StraitsBent++;
                // Each bent strait has its line, both end beds, their records and its bent flag
                // replaced together.
                _straitLines[channel.Owner] = strait;
                _straitEnds[channel.Owner] = (firstBed, secondBed);
                _straitRecords[channel.Owner] = (firstRecord, secondRecord);
                _straitBent[channel.Owner] = true;
            }
        }
        _stats.ChannelRedone = redone;
        _stats.ChannelConflictsLeft = conflictsLeft;
        // Measured from the start of channel building to the end of the write-back, so the
        // diagnostic lines after it are left out.
        _stats.ChannelMs = (Stopwatch.GetTimestamp() - start) * 1000d / Stopwatch.Frequency;

        if (WanderDiag)
            Console.Error.WriteLine(
                $"[channels] {count} channels: built {Ms(start, built):0.0} ms, banks {Ms(built, banked):0.0} ms, grid {Ms(banked, gridded):0.0} ms, " +
                $"phase 1 {Ms(gridded, phaseOne):0.0} ms, phase 2 + write back {Ms(phaseOne, Stopwatch.GetTimestamp()):0.0} ms");

        if (WanderDiag)
        {
            foreach (var (channel, index) in channels.Select((c, i) => (c, i)))
            {
                if (channel.WindowsLeft > 0)
                    Console.Error.WriteLine(
                        $"[channels] LEFT {channel.Kind} {channel.Owner} (channel {index}, {channel.Line.Length:0} long from ({channel.Line.X[0]:0}, {channel.Line.Z[0]:0})): {channel.WindowsLeft} banked straight stretch(es), refused bank {channel.Tally.RefusedBank} climb {channel.Tally.RefusedClimb} river {channel.Tally.RefusedNeighbour} channel {channel.Tally.RefusedChannel}");
            }
        }
    }
}
