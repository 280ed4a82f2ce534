namespace Belnozo.World.Features;

/// <summary>
/// One settlement as sited: its centre, the ground it is anchored at, its radius and name, the
/// biome it is labelled with, how far other terrain keeps off it, and what decides its plan: a
/// pinned layout, the layout its draw rolled, and a player's edit. A sky settlement stands on a
/// far-lands pad at <see cref="SkyPad"/>; a ground settlement has 0 there.
/// </summary>
/// <remarks>
/// A value: two sites are the same when every field is, so a site handed round the planners keys
/// their caches. <see cref="KeepOut"/> is set once, after the site is made, from the layouts the
/// siting knows.
/// </remarks>
public record struct SettlementSite(
    int X,
    int Z,
    int GroundY,
    int Radius,
    string Name,
    Biome Biome,
    float KeepOut,
    string? Layout = null,
    string? Drawn = null,
    VillageEdit? Edit = null,
    int SkyPad = 0)
{
    /// <summary>The settlement stands on a sky pad, not on the ground.</summary>
    public readonly bool IsSky => SkyPad != 0;
}
