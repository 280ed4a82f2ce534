namespace Belnozo.Items;

/// <summary>Where a point of interest stands: on the land, on a farlands island, or up on the sky
/// layer.</summary>
public enum PoiHabitat
{
    Land,
    Island,
    Sky,
}
