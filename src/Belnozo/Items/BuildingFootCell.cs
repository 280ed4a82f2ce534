namespace Belnozo.Items;

/// <summary>One cell of a building design's plan: a foundation, upper floor or slab-hole
/// column.</summary>
public sealed class BuildingFootCell
{
    public int X { get; set; }
    public int Z { get; set; }
}
