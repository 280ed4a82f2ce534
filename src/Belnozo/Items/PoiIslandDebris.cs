namespace Belnozo.Items;

/// <summary>How much loose debris lies on an island's surface. Some is the zero value, the
/// amount every island had before the choice existed.</summary>
public enum PoiIslandDebris
{
    Some,
    None,
    Many,
}
