using Belnozo.World;

namespace Belnozo.Items;

/// <summary>One painted block of a building design, outside its walls or inside them.</summary>
public sealed class BuildingExtraCell
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    public BlockType Block { get; set; }
}
