using System.Globalization;

namespace Belnozo.World.Rivers;

/// <summary>
/// The numbers that decide what the drainage network draws on one landform: how much rain falls,
/// how much flow shows as a river, which basins hold lakes, which short rivers are pruned, and how
/// the drawn channels wander. <see cref="For"/> gives the shipped dials; <see cref="Sweep"/> a
/// probe's variation on them.
/// </summary>
/// <remarks>
/// Rain is counted in lattice nodes: a node's rain is its share of one node's worth of catchment.
/// Thresholds on flow are set as catchment areas in blocks², so <see cref="Qmin"/> and
/// <see cref="LakeFeedQ"/> come out the same on either lattice spacing.
/// </remarks>
public sealed record RiverDials
{
    public RiverLandform Landform { get; init; }

    /// <summary>True for the shipped dials; false once a sweep has changed any.</summary>
    public bool AreShipped { get; init; } = true;

    /// <summary>The catchment, in blocks², that shows as a river.</summary>
    public double QminArea { get; init; }

    /// <summary>Rain on every land node.</summary>
    public float RainBase { get; init; }

    /// <summary>Rain added where the mountain mask runs from <see cref="RainMaskLo"/> to <see cref="RainMaskHi"/>.</summary>
    public float RainMountain { get; init; }

    public float RainMaskLo { get; init; }

    public float RainMaskHi { get; init; }

    /// <summary>Rain added on high ground.</summary>
    public float RainHigh { get; init; }

    /// <summary>No river rises on ground higher than this.</summary>
    public int SpringCeiling { get; init; }

    /// <summary>A basin this deep, and <see cref="LakeAreaVoxels"/> wide, holds a lake.</summary>
    public int LakeDepth { get; init; }

    /// <summary>A basin this wide, in blocks², and <see cref="LakeDepth"/> deep, holds a lake.</summary>
    public long LakeAreaVoxels { get; init; }

    /// <summary>A basin deeper than this holds a lake whatever its size.</summary>
    public int LakeDeepAlways { get; init; }

    /// <summary>The share of <see cref="Qmin"/> a lake's inflow must reach.</summary>
    public float LakeFeed { get; init; }

    /// <summary>A trunk shorter than this that ends at a junction is pruned.</summary>
    public int StubVoxels { get; init; }

    /// <summary>A trunk shorter than this that ends at the sea is pruned.</summary>
    public int CoastalStubVoxels { get; init; }

    /// <summary>A channel's depth cap in the mountains and in the lowlands.</summary>
    public float DcapMountain { get; init; }

    public float DcapLowland { get; init; }

    /// <summary>The mountain mask from which the mountain cap holds.</summary>
    public float DcapMaskCut { get; init; }

    /// <summary>How far the drawn channels wander off their lattice lines; 0 draws them straight.</summary>
    public float WanderScale { get; init; }

    /// <summary>The meander's sideways swing, in blocks.</summary>
    public float MeanderAmplitude { get; init; }

    /// <summary>The lake area in square kilometres (a block is half a metre).</summary>
    public double LakeAreaKm2 => LakeAreaVoxels * 0.25 / 1_000_000.0;

    /// <summary>The flow, in nodes of rain, that shows as a river on a lattice of this spacing.</summary>
    public float Qmin(int spacing) => (float)(QminArea / ((double)spacing * spacing));

    /// <summary>The inflow a lake needs on a lattice of this spacing.</summary>
    public float LakeFeedQ(int spacing) => LakeFeed * Qmin(spacing);

    /// <summary>The shipped dials of a landform.</summary>
    public static RiverDials For(RiverLandform landform) => landform == RiverLandform.Legacy
        ? new RiverDials
        {
            Landform = landform,
            QminArea = 6_000_000,
            RainBase = 1f,
            RainMountain = 1.5f,
            RainMaskLo = 0.15f,
            RainMaskHi = 0.6f,
            RainHigh = 0.5f,
            SpringCeiling = 260,
            LakeDepth = 6,
            LakeAreaVoxels = 60_000,
            LakeDeepAlways = 18,
            LakeFeed = 0.5f,
            StubVoxels = 384,
            CoastalStubVoxels = 640,
            DcapMountain = 6f,
            DcapLowland = 3f,
            DcapMaskCut = 0.5f,
            WanderScale = 1f,
            MeanderAmplitude = 6f,
        }
        : new RiverDials
        {
            Landform = landform,
            QminArea = 4_000_000,
            RainBase = 1f,
            RainMountain = 1.5f,
            RainMaskLo = 0.15f,
            RainMaskHi = 0.6f,
            RainHigh = 0.5f,
            SpringCeiling = 280,
            LakeDepth = 4,
            LakeAreaVoxels = 40_000,
            LakeDeepAlways = 14,
            LakeFeed = 0.5f,
            StubVoxels = 256,
            CoastalStubVoxels = 512,
            DcapMountain = 8f,
            DcapLowland = 4f,
            DcapMaskCut = 0.5f,
            WanderScale = 1f,
            MeanderAmplitude = 8f,
        };

    /// <summary>
    /// These dials with a probe's "name=value,name=value" laid over them (qmin, spring, rainbase,
    /// rainmountain, rainhigh, lakedepth, lakearea in km², lakedeep, lakefeed, stub, coastalstub).
    /// Null or empty leaves them as they are. An unknown name or a bad number throws.
    /// </summary>
    public RiverDials Sweep(string? dials)
    {
        if (string.IsNullOrWhiteSpace(dials)) return this;
        var swept = this with { AreShipped = false };
        foreach (string pair in dials.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int at = pair.IndexOf('=');
            if (at <= 0) throw new ArgumentException($"--dials: '{pair}' is not name=value");
            string name = pair[..at].Trim().ToLowerInvariant();
            double value = double.Parse(pair[(at + 1)..].Trim(), CultureInfo.InvariantCulture);
            swept = name switch
            {
                "qmin" => swept with { QminArea = value },
                "spring" => swept with { SpringCeiling = (int)value },
                "rainbase" => swept with { RainBase = (float)value },
                "rainmountain" => swept with { RainMountain = (float)value },
                "rainhigh" => swept with { RainHigh = (float)value },
                "lakedepth" => swept with { LakeDepth = (int)value },
                "lakearea" => swept with { LakeAreaVoxels = (long)(value * 1_000_000.0 / 0.25) },
                "lakedeep" => swept with { LakeDeepAlways = (int)value },
                "lakefeed" => swept with { LakeFeed = (float)value },
                "stub" => swept with { StubVoxels = (int)value },
                "coastalstub" => swept with { CoastalStubVoxels = (int)value },
                _ => throw new ArgumentException($"--dials: no dial named '{name}'"),
            };
        }
        return swept;
    }
}
