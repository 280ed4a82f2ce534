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
    int Segment)
{
    /// <summary>
    /// The one-block step downstream from the column along its segment, on the axis the segment
    /// runs most along: one of the four unit steps, or (0, 0) where no segment is near.
    /// </summary>
    public int FlowX { get; init; }

    /// <inheritdoc cref="FlowX"/>
    public int FlowZ { get; init; }

    /// <summary>
    /// The lowest and highest index of the segments whose channel holds the column at its surface:
    /// the reaches it lies in, -1 where no channel holds it.
    /// </summary>
    public int ReachFirst { get; init; }

    /// <inheritdoc cref="ReachFirst"/>
    public int ReachLast { get; init; }
}
