namespace Belnozo.World.Rivers;

internal static partial class StraightRuns
{
    /// <summary>How far off its chord a straight run's joints may lie, in blocks.</summary>
    private const float Corridor = 2f;

    /// <summary>How far off a multiple of 45 degrees a run's bearing may lie and still follow the lattice.</summary>
    private const float LatticeSlackDegrees = 2f;

    /// <summary>A channel run shorter than this is not kept: no report counts it.</summary>
    private const float ShortestChannelRun = 128f;

    /// <summary>
    /// A straight run of one course's joined segments, <see cref="First"/> up to but not including
    /// <see cref="End"/>, from (AX, AZ) to (BX, BZ); sea runs are of its bed or strait.
    /// </summary>
    public readonly record struct Run(int Course, int First, int End, float AX, float AZ, float BX, float BZ, bool Sea)
    {
        public float Length => MathF.Sqrt((BX - AX) * (BX - AX) + (BZ - AZ) * (BZ - AZ));

        public float BearingDegrees => Bearing(AX, AZ, BX, BZ);
    }

    /// <summary>
    /// A straight run of water through a banked channel: a course and its bed, or a strait, from
    /// segment <see cref="FirstSegment"/> up to <see cref="EndSegment"/>; how many segments (pieces
    /// of up to 16) it takes in and how many of those are river rather than sea.
    /// </summary>
    public readonly record struct ChannelRun(int Course, int FirstSegment, int EndSegment, float AX, float AZ, float BX, float BZ, int Pieces, int RiverPieces)
    {
        public float Length => MathF.Sqrt((BX - AX) * (BX - AX) + (BZ - AZ) * (BZ - AZ));

        public float BearingDegrees => Bearing(AX, AZ, BX, BZ);
    }

    /// <summary>The bearing from one point to another, clockwise from north (-Z), 0 to 360.</summary>
    private static float Bearing(float ax, float az, float bx, float bz)
    {
        float degrees = MathF.Atan2(bx - ax, -(bz - az)) * 180f / MathF.PI;
        return degrees < 0f ? degrees + 360f : degrees;
    }

    /// <summary>The straight runs on one of the lattice's eight bearings, river and sea alike.</summary>
    public static List<Run> Lattice(RiverSegment[] segments) =>
        Runs(segments).Where(r => OnTheLattice(r.BearingDegrees)).ToList();

    /// <summary>The straight river runs at any bearing; sea runs are left out.</summary>
    public static List<Run> AnyBearing(RiverSegment[] segments) =>
        Runs(segments).Where(r => !r.Sea).ToList();

    private static bool OnTheLattice(float bearing)
    {
        float off = bearing % 45f;
        return MathF.Min(off, 45f - off) <= LatticeSlackDegrees;
    }

    /// <summary>Whether the next segment carries on from this one: the same owner, its start on this one's end.</summary>
    private static bool Joined(in RiverSegment a, in RiverSegment b) =>
        a.Course == b.Course && (b.AX - a.BX) * (b.AX - a.BX) + (b.AZ - a.BZ) * (b.AZ - a.BZ) < 0.25f;

    /// <summary>Whether segments <paramref name="from"/> to <paramref name="to"/> (inclusive) keep every joint within the corridor of their chord.</summary>
    private static bool Straight(RiverSegment[] segments, int from, int to)
    {
        float ax = segments[from].AX, az = segments[from].AZ, dx = segments[to].BX - ax, dz = segments[to].BZ - az;
        float chord = MathF.Sqrt(dx * dx + dz * dz);
        if (chord < 1e-3f) return false;
        for (int k = from; k < to; k++)
            if (MathF.Abs((segments[k].BX - ax) * dz - (segments[k].BZ - az) * dx) / chord > Corridor) return false;
        return true;
    }

    /// <summary>
    /// Every chain of joined segments of one owner and one kind (river or sea) cut into straight
    /// runs, each grown as far as it stays straight, the next starting where it ended.
    /// </summary>
    private static List<Run> Runs(RiverSegment[] segments)
    {
        var runs = new List<Run>();
        for (int a = 0; a < segments.Length;)
        {
            bool sea = IsSea(in segments[a]);
            int b = a + 1;
            while (b < segments.Length && Joined(in segments[b - 1], in segments[b]) && IsSea(in segments[b]) == sea) b++;
            for (int i = a; i < b;)
            {
                int j = i;
                while (j + 1 < b && Straight(segments, i, j + 1)) j++;
                runs.Add(new Run(segments[i].Course, i, j + 1, segments[i].AX, segments[i].AZ, segments[j].BX, segments[j].BZ, sea));
                i = j + 1;
            }
            a = b;
        }
        return runs;
    }

    /// <summary>
    /// The straight runs of water through a channel with a bank: every chain of one owner's joined
    /// segments, a course running on into its bed, cut wherever a segment has no ground above the
    /// sea eight blocks past either edge; from every start in what is left, the run grown as far
    /// as it stays straight, kept when longer than <see cref="ShortestChannelRun"/>.
    /// </summary>
    public static List<ChannelRun> ThroughChannels(RiverSegment[] segments, Func<int, int, int> heightAt)
    {
        var banked = new bool[segments.Length];
        System.Threading.Tasks.Parallel.For(0, segments.Length, k =>
        {
            ref readonly RiverSegment s = ref segments[k];
            float dx = s.BX - s.AX, dz = s.BZ - s.AZ, length = MathF.Sqrt(dx * dx + dz * dz);
            if (length < 1e-3f) return;
            float reach = s.Width + 8f, mx = (s.AX + s.BX) * 0.5f, mz = (s.AZ + s.BZ) * 0.5f;
            float nx = -dz / length * reach, nz = dx / length * reach;
            banked[k] = heightAt((int)MathF.Round(mx + nx), (int)MathF.Round(mz + nz)) > TerrainGenerator.Sea
                && heightAt((int)MathF.Round(mx - nx), (int)MathF.Round(mz - nz)) > TerrainGenerator.Sea;
        });

        var runs = new List<ChannelRun>();
        for (int a = 0; a < segments.Length;)
        {
            if (!banked[a])
            {
                a++;
                continue;
            }
            int b = a + 1;
            while (b < segments.Length && banked[b] && Joined(in segments[b - 1], in segments[b])) b++;
            for (int i = a; i < b; i++)
            {
                int j = i;
                while (j + 1 < b && Straight(segments, i, j + 1)) j++;
                var run = new ChannelRun(segments[i].Course, i, j + 1, segments[i].AX, segments[i].AZ, segments[j].BX, segments[j].BZ,
                    j + 1 - i, Enumerable.Range(i, j + 1 - i).Count(k => !IsSea(in segments[k])));
                if (run.Length > ShortestChannelRun) runs.Add(run);
            }
            a = b;
        }
        return runs;
    }

    /// <summary>
    /// The places the runs stand at: runs of one owner whose segment ranges overlap are one
    /// place, and each place is given by its longest run.
    /// </summary>
    public static List<ChannelRun> Places(IEnumerable<ChannelRun> runs)
    {
        var places = new List<ChannelRun>();
        ChannelRun? open = null;
        int reachesTo = 0;
        foreach (ChannelRun run in runs.OrderBy(r => r.Course).ThenBy(r => r.FirstSegment))
        {
            if (open is { } held && held.Course == run.Course && run.FirstSegment < reachesTo)
            {
                reachesTo = Math.Max(reachesTo, run.EndSegment);
                if (run.Length > held.Length) open = run;
                continue;
            }
            if (open is { } done) places.Add(done);
            open = run;
            reachesTo = run.EndSegment;
        }
        if (open is { } last) places.Add(last);
        return places;
    }
}
