using Belnozo.World.Farlands;

namespace Belnozo.World.Features;

/// <summary>
/// What may stand on a Farlands plate's barrier and leave it intact: nothing at all, or what the
/// far lands lay there themselves (the debris an island carries away). Anything else planned
/// there - a road, a building, a wall - breaks it.
/// </summary>
public static class FarlandBarrierDatabase
{
    /// <summary>Whether the feature standing on a barrier column is one the barrier holds.</summary>
    public static bool ContainsEffect(WorldFeature? feature) => feature is null or IslandDebrisFeature;
}
