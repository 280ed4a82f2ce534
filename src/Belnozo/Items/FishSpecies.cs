using Belnozo.World;

namespace Belnozo.Items;

/// <summary>
/// A fish species in the catalog - its id and name, tier, trophy length, the block plan that
/// builds it, its back, belly and fin colors, the biome it swims in, how often a cast lands it,
/// and whether it is a skeleton fish.
/// </summary>
public sealed record FishSpecies(string Id, string Name, int Tier, float Length,
    FishPlan Plan, string Back, string Belly, string Fin,
    World.Biome? Home = null, float Weight = 1f, bool Skeleton = false)
{
    /// <summary>True for a species at least 3 long.</summary>
    public bool Giant => Length >= 3f;
}
