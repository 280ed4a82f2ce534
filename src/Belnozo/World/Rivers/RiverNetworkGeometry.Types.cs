using System;
using System.Collections.Generic;

namespace Belnozo.World.Rivers;

internal sealed partial class RiverNetworkGeometry
{
    private readonly Drainage _drainage;
    private readonly TerrainGenerator _generator;
    private readonly RingsSnapshot _rings;
    private readonly RiverDials _dials;
    private readonly RiverLattice _lattice;
    private readonly int _threads;
    private readonly float _qmin;
    private readonly Noise _riverMeander;
    private readonly SitingContext? _siting;

    /// <summary>The villages of the siting set, whose keep-outs the rivers bend round; null when none were sited.</summary>
    private VillageTable? _villages;

    /// <summary>Every trunk's visible bed past its handover into the sea, by course; null where it has none.</summary>
    private (float[] X, float[] Z)?[] _visibleBeds = Array.Empty<(float[] X, float[] Z)?>();

    /// <summary>The drawn lakes, once <see cref="BuildLakes"/> has drawn them.</summary>
    private LakeBuild _drawnLakes;

    /// <summary>Where each sea-bound trunk hands over to its bed, by course: the end it was read from, and the bed.</summary>
    private (float X, float Z, float DirX, float DirZ, Bed Bed)?[] _handOvers = Array.Empty<(float, float, float, float, Bed)?>();

    /// <summary>The lookup of every river's points, against which channels keep their distance; null before wandering.</summary>
    private WanderNeighbours? _riverNeighbours;

    /// <summary>The straits' drawn lines, worked out once.</summary>
    private (float[] X, float[] Z)[]? _straitDrawn;

    /// <summary>Set by the environment, the wander passes print what they do.</summary>
    private static readonly bool WanderDiag = Environment.GetEnvironmentVariable("BW_WANDER_DIAG") == "1";

    /// <summary>With <see cref="WanderDiag"/>, the point whose channels the passes report on, as "x,z".</summary>
    private static readonly (float, float)? ChannelDiagAt = ParseAt(Environment.GetEnvironmentVariable("BW_WANDER_AT"));

    /// <summary>How far apart, at least, a lake bed's and a channel's points stay, and the cell of their lookup.</summary>
    private const float LakeBedReach = 48f;

    private static (float, float)? ParseAt(string? text)
    {
        if (text is null) return null;
        string[] parts = text.Split(',');
        if (parts.Length != 2
            || !float.TryParse(parts[0], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float x)
            || !float.TryParse(parts[1], System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out float z))
            return null;
        return (x, z);
    }

    /// <summary>Whether a line passes within 64 blocks of a point, for the diagnostics.</summary>
    private static bool Passes(SmoothCourse line, float x, float z)
    {
        for (int i = 0; i < line.X.Length; i++)
            if (Distance(line.X[i], line.Z[i], x, z) < 64f) return true;
        return false;
    }

    private static float Distance(float ax, float az, float bx, float bz)
    {
        float dx = bx - ax, dz = bz - az;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>An array with one value put in at an index, the rest moved up.</summary>
    private static T[] Insert<T>(T[] array, int at, T value)
    {
        var grown = new T[array.Length + 1];
        Array.Copy(array, 0, grown, 0, at);
        grown[at] = value;
        Array.Copy(array, at, grown, at + 1, array.Length - at);
        return grown;
    }

    /// <summary>A river bed polyline laid from a course's end into open water, and how it gets there.</summary>
    private readonly struct Bed
    {
        public Bed(float[] x, float[] z, BedRoute route)
        {
            X = x;
            Z = z;
            Route = route;
            float length = 0f;
            for (int i = 1; i < x.Length; i++) length += Distance(x[i - 1], z[i - 1], x[i], z[i]);
            Length = length;
        }

        /// <summary>No bed at all.</summary>
        public static readonly Bed Nothing = new(Array.Empty<float>(), Array.Empty<float>(), BedRoute.None);

        public float[] X { get; }

        public float[] Z { get; }

        public BedRoute Route { get; }

        /// <summary>The polyline's length.</summary>
        public float Length { get; }
    }

    /// <summary>
    /// One course's smoothed line: its points with flow, node and flags, the arc length at each,
    /// and once wandering has bent it, which points moved and where each stood before.
    /// </summary>
    private sealed class SmoothCourse
    {
        public float[] X = Array.Empty<float>();
        public float[] Z = Array.Empty<float>();
        public float[] Q = Array.Empty<float>();
        public int[] Node = Array.Empty<int>();
        public CoursePointFlags[] Flags = Array.Empty<CoursePointFlags>();
        public float[] Offset = Array.Empty<float>();
        public float[] NormalX = Array.Empty<float>();
        public float[] NormalZ = Array.Empty<float>();
        public float[] Arc = Array.Empty<float>();

        /// <summary>One flag a point once bent; any other length means nothing has moved.</summary>
        public bool[] Moved = Array.Empty<bool>();
        public float[] BaseX = Array.Empty<float>();
        public float[] BaseZ = Array.Empty<float>();

        /// <summary>The line's length: the arc at its last point.</summary>
        public float Length => Arc.Length > 0 ? Arc[^1] : 0f;

        /// <summary>A copy of the line that later bending of this one does not touch.</summary>
        public SmoothCourse Snapshot() => new()
        {
            X = (float[])X.Clone(), Z = (float[])Z.Clone(), Q = (float[])Q.Clone(), Node = (int[])Node.Clone(),
            Flags = (CoursePointFlags[])Flags.Clone(), Offset = (float[])Offset.Clone(),
            NormalX = (float[])NormalX.Clone(), NormalZ = (float[])NormalZ.Clone(), Arc = (float[])Arc.Clone(),
            Moved = (bool[])Moved.Clone(), BaseX = (float[])BaseX.Clone(), BaseZ = (float[])BaseZ.Clone(),
        };

        /// <summary>Puts the line back as a snapshot held it.</summary>
        public void Restore(SmoothCourse other)
        {
            var copy = other.Snapshot();
            X = copy.X; Z = copy.Z; Q = copy.Q; Node = copy.Node; Flags = copy.Flags; Offset = copy.Offset;
            NormalX = copy.NormalX; NormalZ = copy.NormalZ; Arc = copy.Arc; Moved = copy.Moved;
            BaseX = copy.BaseX; BaseZ = copy.BaseZ;
        }
    }

    /// <summary>
    /// A channel drawn through open water: a strait between two sea bodies, or the last piece of a
    /// trunk's bed. It wanders like a river where its banks hold it.
    /// </summary>
    private sealed class Channel
    {
        public ChannelKind Kind;

        /// <summary>The strait's inlet, or the bed's course.</summary>
        public int Owner;

        public float HalfWidth;

        public SmoothCourse Line = new();

        /// <summary>The bed's profile past the channel, which stays as it was.</summary>
        public float[] TailX = Array.Empty<float>();
        public float[] TailZ = Array.Empty<float>();

        /// <summary>Whether each piece between two pins has banks on both sides.</summary>
        public bool[] Banked = Array.Empty<bool>();

        public WanderTally Tally = new();

        public bool Bent;

        /// <summary>The line before it was bent, while the bend may still be undone.</summary>
        public SmoothCourse? Original;

        /// <summary>Straight windows left after bending.</summary>
        public int WindowsLeft;
    }

    /// <summary>One sideways bulge laid on a line between two arcs, a signed amplitude along a normal.</summary>
    private readonly partial record struct Lobe(float From, float To, float Amplitude, int Sign, float NormalX, float NormalZ);

    /// <summary>An arc placed on a course by the bend pass.</summary>
    private readonly record struct PlacedArc(int Course, float From, float To);
}
