using Belnozo.World.Features;

namespace Belnozo.World.Rivers;

/// <summary>
/// The drawn rivers and lakes of one drainage: the channel segments with their widths, depths and
/// water heights, the falls, the lakes' wet masks and shores, and the raise each breach basin's
/// floor takes. Built once by <see cref="Build"/> and read-only after; every query is a pure
/// function of the column.
/// </summary>
/// <remarks>
/// Segments and lakes are found through a grid of <see cref="GridCell"/>-block cells over the
/// drainage lattice's square: <see cref="CellItems"/> holds, cell after cell, the segments that
/// reach into each (as their index) and the lakes whose window overlaps it (as <c>~lake</c>).
/// </remarks>
public sealed partial class RiverNetwork
{
    /// <summary>The side of one grid cell, in blocks.</summary>
    public const int GridCell = 128;

    /// <summary>How far past a segment's channel edge the grid still lists it: the banks' reach.</summary>
    public const int GridReach = 24;

    private readonly int[] _first;
    private readonly int[] _items;
    private readonly ushort[] _raise;
    private readonly VillageTable? _villages;

    internal RiverNetwork(Drainage drainage, RiverSegment[] segments, RiverFall[] falls, LakeWater[] lakes,
        ulong[] wetBits, ShoreEdge[] shoreEdges, ushort[] raise, int[] first, int[] items, int gridSide,
        NetworkStats stats, Depression[] depressions, VillageTable? villages)
    {
        Drainage = drainage;
        Segments = segments;
        Falls = falls;
        Lakes = lakes;
        WetBits = wetBits;
        ShoreEdges = shoreEdges;
        _raise = raise;
        _first = first;
        _items = items;
        GridSide = gridSide;
        Stats = stats;
        Depressions = depressions;
        _villages = villages;
    }

    public Drainage Drainage { get; }

    public RiverLattice Lattice => Drainage.Lattice;

    public RiverSegment[] Segments { get; }

    public RiverFall[] Falls { get; }

    public LakeWater[] Lakes { get; }

    /// <summary>Every lake's wet mask, lake after lake, a bit for each 4-block lake cell.</summary>
    public ulong[] WetBits { get; }

    public ShoreEdge[] ShoreEdges { get; }

    public NetworkStats Stats { get; }

    /// <summary>The basins as the drawing left them (lakes it could not draw are no longer lakes).</summary>
    public Depression[] Depressions { get; }

    /// <summary>The level each breach basin's floor is raised to, 0 for none, by depression id.</summary>
    public ushort[] BasinRaiseLevel => _raise;

    /// <summary>The grid's cells along one side.</summary>
    public int GridSide { get; }

    /// <summary>The drawing's fingerprint: the drainage's own hash folded with what was drawn.</summary>
    public ulong Hash => RiverNetworkHash.Of(this);

    /// <summary>An estimate of the memory the drawing holds.</summary>
    public long RetainedBytes =>
        Segments.Length * 24L + Falls.Length * 16L + Lakes.Length * 40L + WetBits.Length * 8L
        + ShoreEdges.Length * 4L + _raise.Length * 2L + _first.Length * 4L + _items.Length * 4L
        + Depressions.Length * 52L;

    /// <summary>The grid cell holding a column, or -1 off the grid.</summary>
    private int CellOf(int wx, int wz)
    {
        int half = Lattice.HalfExtent;
        int gx = (wx + half) / GridCell, gz = (wz + half) / GridCell;
        if (wx + half < 0 || wz + half < 0 || gx >= GridSide || gz >= GridSide) return -1;
        return gz * GridSide + gx;
    }

    /// <summary>Every cell's items, cell after cell: segments as their index, lakes as <c>~lake</c>.</summary>
    public int[] CellItems => _items;

    /// <summary>The items the grid lists for a cell.</summary>
    private ReadOnlySpan<int> ItemsOf(int cell) =>
        cell < 0 || cell + 1 >= _first.Length ? ReadOnlySpan<int>.Empty : _items.AsSpan(_first[cell], _first[cell + 1] - _first[cell]);

    /// <summary>The items of the grid cell holding a column.</summary>
    private ReadOnlySpan<int> ItemsAt(int wx, int wz) => ItemsOf(CellOf(wx, wz));

    /// <summary>The world corner of a grid cell.</summary>
    public (int X, int Z) CellCorner(int cell) =>
        ((cell % GridSide) * GridCell - Lattice.HalfExtent, (cell / GridSide) * GridCell - Lattice.HalfExtent);

    /// <summary>Every grid cell that more than one lake's window overlaps, with those lakes.</summary>
    public List<(int Cell, int[] Lakes)> CellsHoldingSeveralLakes()
    {
        var crowded = new List<(int Cell, int[] Lakes)>();
        for (int cell = 0; cell + 1 < _first.Length; cell++)
        {
            var lakes = new List<int>();
            foreach (int item in ItemsOf(cell))
                if (item < 0) lakes.Add(~item);
            if (lakes.Count > 1) crowded.Add((cell, lakes.ToArray()));
        }
        return crowded;
    }

    /// <summary>
    /// The water a column sees: the clearance from the nearest channel's edge (negative inside
    /// the channel), that channel's water surface and depth there, and its segment. Where no
    /// channel is listed near, the clearance is <see cref="float.MaxValue"/> and the surface -1.
    /// </summary>
    public WaterSample Sample(int wx, int wz)
    {
        float best = float.MaxValue;
        int bestSegment = -1;
        float bestT = 0f;
        float px = wx + 0.5f, pz = wz + 0.5f;
        foreach (int item in ItemsAt(wx, wz))
        {
            if (item < 0) continue;
            ref readonly RiverSegment s = ref Segments[item];
            float t = Along(in s, px, pz, out float distance);
            float clearance = distance - s.Width;
            if (clearance < best)
            {
                best = clearance;
                bestSegment = item;
                bestT = t;
            }
        }
        if (bestSegment < 0) return new WaterSample(float.MaxValue, -1, 0, WaterFlags.None, -1) { ReachFirst = -1, ReachLast = -1 };
        ref readonly RiverSegment near = ref Segments[bestSegment];
        short surface = (short)MathF.Round(near.SA + (near.SB - near.SA) * bestT);
        var flags = best < 0f ? WaterFlags.Channel : WaterFlags.None;
        if (FallWithin(wx, wz, 2f)) flags |= WaterFlags.FallNear;
        // Downstream runs from a segment's A end to its B end.
        float fx = near.BX - near.AX, fz = near.BZ - near.AZ;
        int flowX = 0, flowZ = 0;
        if (MathF.Abs(fx) >= MathF.Abs(fz)) flowX = fx > 0f ? 1 : fx < 0f ? -1 : 0;
        else flowZ = fz > 0f ? 1 : -1;
        // Only a column in the water lies in a reach: every channel holding it at its surface.
        int reachFirst = -1, reachLast = -1;
        if (best < 0f)
            foreach (int item in ItemsAt(wx, wz))
            {
                if (item < 0) continue;
                ref readonly RiverSegment s = ref Segments[item];
                float t = Along(in s, px, pz, out float distance);
                if (distance - s.Width >= 0f || (short)MathF.Round(s.SA + (s.SB - s.SA) * t) != surface) continue;
                if (reachFirst < 0 || item < reachFirst) reachFirst = item;
                reachLast = Math.Max(reachLast, item);
            }
        return new WaterSample(best, surface, near.Depth, flags, bestSegment)
        {
            FlowX = flowX, FlowZ = flowZ, ReachFirst = reachFirst, ReachLast = reachLast,
        };
    }

    /// <summary>Where along a segment the nearest point to (px, pz) lies, 0 to 1, and how far it is.</summary>
    private static float Along(in RiverSegment s, float px, float pz, out float distance)
    {
        float dx = s.BX - s.AX, dz = s.BZ - s.AZ;
        float length2 = dx * dx + dz * dz;
        float t = length2 > 1e-6f ? Math.Clamp(((px - s.AX) * dx + (pz - s.AZ) * dz) / length2, 0f, 1f) : 0f;
        float ox = s.AX + dx * t - px, oz = s.AZ + dz * t - pz;
        distance = MathF.Sqrt(ox * ox + oz * oz);
        return t;
    }

    /// <summary>The water level of the lake whose wet mask holds the column, or -1.</summary>
    public int LakeLevel(int wx, int wz)
    {
        int half = Lattice.HalfExtent;
        int cx = (wx + half) >> 2, cz = (wz + half) >> 2;
        if (wx + half < 0 || wz + half < 0) return -1;
        foreach (int item in ItemsAt(wx, wz))
        {
            if (item >= 0) continue;
            ref readonly LakeWater lake = ref Lakes[~item];
            int gx = cx - lake.CellX0, gz = cz - lake.CellZ0;
            if (gx < 0 || gz < 0 || gx >= lake.CellsX || gz >= lake.CellsZ) continue;
            long bit = lake.BitFirst + (long)gz * lake.CellsX + gx;
            if ((WetBits[(int)(bit >> 6)] & (1UL << (int)(bit & 63))) != 0)
                return Math.Max((int)lake.Level, TerrainGenerator.Sea);
        }
        return -1;
    }

    /// <summary>A fall drops within the disc.</summary>
    public bool FallWithin(int wx, int wz, float radius)
    {
        float r2 = radius * radius;
        foreach (var fall in Falls)
        {
            float dx = fall.X - wx, dz = fall.Z - wz;
            if (dx * dx + dz * dz <= r2) return true;
        }
        return false;
    }

    /// <summary>A channel or a lake lies within the disc.</summary>
    public bool RiverWithin(int wx, int wz, float radius)
    {
        if (LakeLevel(wx, wz) >= 0 || Sample(wx, wz).Clearance < radius) return true;
        const int Spokes = 8;
        for (int k = 0; k < Spokes; k++)
        {
            float a = k * (MathF.PI * 2f / Spokes);
            if (LakeLevel(wx + (int)MathF.Round(MathF.Cos(a) * radius), wz + (int)MathF.Round(MathF.Sin(a) * radius)) >= 0)
                return true;
        }
        return false;
    }

    /// <summary>
    /// The level a breach basin's floor is raised to at the column, or -1 where no raised basin
    /// lies under it.
    /// </summary>
    public int BasinRaise(int wx, int wz)
    {
        if (!Lattice.Contains(wx, wz)) return -1;
        short basin = Drainage.DepId[Lattice.Nearest(wx, wz)];
        if (basin < 0 || basin >= _raise.Length || _raise[basin] == 0) return -1;
        return _raise[basin];
    }

    /// <summary>
    /// A worn channel runs through soft lowland and cuts a wide valley; a crisp one (in the
    /// mountains) cuts a steep-walled gorge.
    /// </summary>
    public static bool IsWorn(in RiverSegment segment) => (segment.Flags & SegmentFlags.Mountain) == 0;

    /// <summary>How high a crisp channel's wall stands over its water, <paramref name="e"/> blocks out from its edge.</summary>
    public static float Wall(float e) => MathF.Max(0f, e);

    /// <summary>How high a worn valley's side stands over its water, <paramref name="e"/> blocks out from its edge.</summary>
    public static float WornWall(float e) => e <= 0f ? 0f : 0.35f * e + e * e / 60f;

    /// <summary>The village whose keep-out holds the column, or null.</summary>
    public SettlementSite? KeepOutAt(int wx, int wz) => _villages?.KeepOutAt(wx, wz);
}
