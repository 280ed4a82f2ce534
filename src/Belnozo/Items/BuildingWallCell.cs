namespace Belnozo.Items;

/// <summary>One wall block of a building design and what it is made of.</summary>
public sealed class BuildingWallCell
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    public BuildingMaterial Material { get; set; }
}
