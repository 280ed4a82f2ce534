namespace Belnozo.World.Features;

/// <summary>
/// A wild place: the site a point of interest was planned at and how far its footprint reaches.
/// Every feature planned for the place carries the same value, so two sites with the same numbers
/// are one place.
/// </summary>
public sealed record WildPoiSite(int X, int Z, int Reach)
{
    /// <summary>The wild place a feature belongs to, or null for one of no wild place.</summary>
    public static WildPoiSite? For(WorldFeature feature) => feature.WildPoi;
}
