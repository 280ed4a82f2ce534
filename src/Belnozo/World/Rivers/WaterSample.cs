namespace Belnozo.World.Rivers;

/// <summary>
/// What a sample of the water at one point reports: the clearance, the surface height, how deep the
/// water is there, its flags and the segment it came from.
/// </summary>
public readonly record struct WaterSample(
    float Clearance,
    short Surface,
    byte Depth,
    WaterFlags Flags,
    int Segment);
