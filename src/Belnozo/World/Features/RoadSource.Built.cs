using System.Numerics;

namespace Belnozo.World.Features;

public sealed partial class RoadSource
{
    /// <summary>
    /// A pair's road as built, before it is put into the world: the trunk's centreline and deck
    /// heights, its crossings and bores, the ramp down into each village (none where the trunk
    /// joins another road at that end, or the villages touch), and whether each end was joined
    /// onto another trunk.
    /// </summary>
    private sealed record BuiltRoad(Vector2[] Points, float[] Heights, List<Crossing> Crossings,
                                    BuiltRamp? FromRamp, BuiltRamp? ToRamp, List<Bored> Tunnels,
                                    bool JoinedA, bool JoinedB);

    /// <summary>A ramp as built: its centreline from the trunk's end to the gate, deck heights, crossings and bores.</summary>
    private sealed record BuiltRamp(Vector2[] Points, float[] Heights, List<Crossing> Crossings, List<Bored> Tunnels);
}
