using System.Numerics;
using Belnozo.World.Features;
using Belnozo.World.Rivers;

namespace Belnozo.World;

public sealed partial class TerrainGenerator
{
    /// <summary>How far under a lake's surface its basin lies at the shore.</summary>
    private const int LakeShoreDepth = 2;

    private readonly object _riversGate = new();
    private volatile RiverNetwork? _network;
    private Task? _preparing;

    /// <summary>Set for the work a river build runs, and all it hands on: its asks read the bare ground.</summary>
    private static readonly AsyncLocal<bool> Building = new();

    /// <summary>
    /// The drawn network. The first ask builds it (<see cref="PrepareRivers"/>) and waits for it to
    /// be drawn; an ask the build makes itself, or one over an open sea, reads the bare ground.
    /// </summary>
    private RiverNetwork? Network
    {
        get
        {
            var network = _network;
            if (network != null || _seaFloor >= 0 || Building.Value) return network;
            PrepareRivers().Wait();
            return _network;
        }
    }

    /// <summary>The rivers are drawn into the ground.</summary>
    public bool RiversReady => _network != null;

    /// <summary>The drawn network, or null while it is still being built.</summary>
    public RiverNetwork? RiversIfReady() => _network;

    /// <summary>
    /// Draws a network into the ground in place of whatever was drawn: every answer after this
    /// reads its rivers and lakes. The rings only say which rings it was built for.
    /// </summary>
    public void DrawFrom(RiverNetwork network, RingsSnapshot? rings = null)
    {
        lock (_riversGate)
        {
            Draw(network);
            _preparing ??= Task.CompletedTask;
        }
    }

    private void Draw(RiverNetwork network, bool forgetPlans = true)
    {
        _network = network;
        // Anything planned or shaped against the old ground is stale.
        if (forgetPlans) Features.Forget();
        ForgetShapes();
    }

    /// <summary>A river or a lake holds the column.</summary>
    public bool IsRiver(int wx, int wz) => IsRiver(Network, wx, wz);

    private static bool IsRiver(RiverNetwork? network, int wx, int wz)
    {
        if (network == null) return false;
        return network.LakeLevel(wx, wz) >= 0 || network.Sample(wx, wz).Clearance < 0f;
    }

    /// <summary>A lake's basin holds the column.</summary>
    public bool IsLake(int wx, int wz) => Network is { } network && network.LakeLevel(wx, wz) >= 0;

    /// <summary>The ground under the water of a river or lake column: its bed.</summary>
    public int BedHeight(int wx, int wz) => NaturalHeightNoChasm(wx, wz);

    /// <summary>The surface of the lake holding the column, or -1.</summary>
    public int LakeLevel(int wx, int wz) => Network?.LakeLevel(wx, wz) ?? -1;

    /// <summary>How far the ground round a basin is raised to hold its lake in, 0 elsewhere.</summary>
    public int BasinRaise(int wx, int wz) => Network?.BasinRaise(wx, wz) ?? 0;

    /// <summary>
    /// The surface of the river or lake water over the column, or -1 where none stands. The sea is
    /// not counted: it stands at <see cref="SeaLevel"/> wherever the ground is under it.
    /// </summary>
    public int WaterSurface(int wx, int wz) => WaterSurface(Network, wx, wz);

    private static int WaterSurface(RiverNetwork? network, int wx, int wz)
    {
        if (network == null) return -1;
        int lake = network.LakeLevel(wx, wz);
        if (lake >= 0) return lake;
        var sample = network.Sample(wx, wz);
        return sample.Clearance < 0f && sample.Surface >= 0 ? sample.Surface : -1;
    }

    /// <summary>
    /// How far the column stands from the nearest river's edge, 0 in the water; far columns read
    /// <see cref="float.PositiveInfinity"/>.
    /// </summary>
    public float RiverDistance(int wx, int wz)
    {
        if (Network is not { } network) return float.PositiveInfinity;
        if (network.LakeLevel(wx, wz) >= 0) return 0f;
        float clearance = network.Sample(wx, wz).Clearance;
        return clearance < 0f ? 0f : clearance;
    }

    /// <summary>A river or lake lies within the disc.</summary>
    public bool RiverWithin(int wx, int wz, float radius)
    {
        if (Network is not { } network) return false;
        if (IsRiver(network, wx, wz)) return true;
        if (radius <= 0f) return false;
        if (network.Sample(wx, wz).Clearance < radius) return true;
        // Lakes are not segments, so their rim is walked.
        const int Spokes = 16;
        for (int k = 0; k < Spokes; k++)
        {
            float a = k * (MathF.PI * 2f / Spokes);
            for (float r = MathF.Min(4f, radius); r <= radius; r += 4f)
            {
                int x = wx + (int)MathF.Round(MathF.Cos(a) * r);
                int z = wz + (int)MathF.Round(MathF.Sin(a) * r);
                if (network.LakeLevel(x, z) >= 0) return true;
            }
        }
        return false;
    }

    /// <summary>A waterfall drops within the disc.</summary>
    public bool FallWithin(int wx, int wz, float radius) => Network?.FallWithin(wx, wz, radius) ?? false;

    /// <summary>The highest water surface a straight span crosses, or -1 where it crosses none.</summary>
    public int MaxWaterSurfaceAlong(Vector2 a, Vector2 b, float halfWidth)
    {
        int highest = -1;
        foreach (var (x, z) in new WaterChord(a, b, halfWidth))
            highest = Math.Max(highest, WaterSurface(x, z));
        return highest;
    }

    /// <summary>
    /// The ground under the rings with the drawn rivers and lakes cut into it: a lake's basin
    /// under its surface, a channel's bed under its water, and banks sloping back up to the land.
    /// </summary>
    private int CutHeight(int wx, int wz, RingsSnapshot rings) => CutHeight(Network, wx, wz, rings);

    private int CutHeight(RiverNetwork? network, int wx, int wz, RingsSnapshot rings)
    {
        int land = LandformAt(wx, wz, rings).Height;
        if (network == null) return land;
        land = Math.Max(land, network.BasinRaise(wx, wz));
        int lake = network.LakeLevel(wx, wz);
        if (lake >= 0) return Math.Min(land, lake - LakeShoreDepth - LakeDeepening(network, wx, wz, lake));
        var sample = network.Sample(wx, wz);
        if (sample.Surface < 0) return land;
        if (sample.Clearance < 0f)
            return Math.Min(land, sample.Surface - Math.Max(1, (int)sample.Depth));
        // Out of the water the banks climb: a gorge's walls steeply, a worn valley's sides gently.
        bool worn = RiverNetwork.IsWorn(in network.Segments[sample.Segment]);
        float wall = worn ? RiverNetwork.WornWall(sample.Clearance) : RiverNetwork.Wall(sample.Clearance);
        int cone = sample.Surface + 1 + (int)wall;
        return Math.Min(land, cone);
    }

    /// <summary>A lake deepens away from its shore, a block for every four inward, to eight at most.</summary>
    private static int LakeDeepening(RiverNetwork network, int wx, int wz, int level)
    {
        for (int step = 1; step <= 8; step++)
        {
            int r = step * 4;
            if (network.LakeLevel(wx + r, wz) != level || network.LakeLevel(wx - r, wz) != level
                || network.LakeLevel(wx, wz + r) != level || network.LakeLevel(wx, wz - r) != level)
                return step - 1;
        }
        return 8;
    }

    /// <summary>
    /// The natural column as a network would carve it, whether or not that network is the drawn
    /// one: height, water, and whether a river or lake holds it.
    /// </summary>
    public ColumnShape CarveOn(RiverNetwork network, int wx, int wz)
    {
        RingsSnapshot rings = WorldRings.Snapshot;
        int height = CutHeight(network, wx, wz, rings);
        int water = WaterSurface(network, wx, wz);
        var biome = ClassifyBiome(height, GetTemperature(wx, wz), GetHumidity(wx, wz), wx, wz);
        var info = Biomes.Get(biome);
        return new ColumnShape
        {
            Height = height,
            Surface = info.Surface,
            Filler = info.Filler,
            WaterLevel = water >= 0 ? water : height < Sea ? Sea : height,
            River = IsRiver(network, wx, wz),
            Lake = network.LakeLevel(wx, wz) >= 0,
        };
    }
}
