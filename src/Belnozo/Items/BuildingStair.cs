namespace Belnozo.Items;

/// <summary>The staircase up to a building design's upper floor: its foot cell and the way it
/// climbs.</summary>
public sealed class BuildingStair
{
    public int X { get; set; }
    public int Z { get; set; }

    /// <summary>Quarter turns, 0-3.</summary>
    public int Rotation { get; set; }
}
