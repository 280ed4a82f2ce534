namespace Belnozo.Core.Trailer;

/// <summary>
/// Where a take is set: over the abyss, at a spot, by the drafters, at a village, in a biome, at
/// the homestead or in the farlands, near X, Z; the captain lifted by Rise metres, turned by Yaw
/// and Pitch or to Face something.
/// </summary>
public sealed class TrailerPlace
{
    public string Kind { get; set; } = "at";

    public float X { get; set; }

    public float Z { get; set; }

    /// <summary>The feet's height for a spot; null stands on the ground.</summary>
    public float? Y { get; set; }

    /// <summary>How far off an island's edge, in metres.</summary>
    public float Off { get; set; }

    public string? Biome { get; set; }

    public string? Face { get; set; }

    public float Rise { get; set; }

    public float? Yaw { get; set; }

    public float? Pitch { get; set; }
}
