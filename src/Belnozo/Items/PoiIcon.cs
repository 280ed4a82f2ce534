namespace Belnozo.Items;

/// <summary>The glyph a point of interest shows on the map.</summary>
public enum PoiIcon
{
    Ruin,
    Tower,
    Mine,
    Shrine,
}
