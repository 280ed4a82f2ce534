/*
 * Maps each building material to the block it is placed as; any value without its own arm, even an
 * undefined one, becomes a plank.
 */
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>The block each building material is laid as.</summary>
public static class BuildingMaterials
{
    public static BlockType Block(BuildingMaterial material) => material switch
    {
        BuildingMaterial.Plaster => BlockType.Plaster,
        BuildingMaterial.Cobble => BlockType.Cobble,
        BuildingMaterial.Window => BlockType.Glass,
        BuildingMaterial.DarkPlank => BlockType.DarkPlank,
        _ => BlockType.Plank,
    };
}
