/*
 * Maps block types to the forge material each one bills on a bench grid, so a grid's blocks can be
 * counted per material; any block not listed maps to null and costs nothing.
 */
using Belnozo.Core;
using Belnozo.World;

namespace Belnozo.Items;

public static class BenchCosts
{
    /// <summary>
    /// Several blocks share one material: Lantern, ForgeIron and AnvilIron all count as Iron. A
    /// null result is tallied as taking no material.
    /// </summary>
    public static ForgeMaterial? For(BlockType block) => block switch
    {
        BlockType.Plank or BlockType.DarkPlank or BlockType.Thatch or BlockType.ForgeWood or BlockType.ShingleDark or
            BlockType.SawnTimber => ForgeMaterial.Wood,
        BlockType.Stone or BlockType.Gravel or BlockType.Sandstone or BlockType.Clay or BlockType.Cobble or
            BlockType.Plaster or BlockType.RoofTile or BlockType.MossStone or BlockType.Glass or BlockType.Pottery => ForgeMaterial.Stone,
        BlockType.ForgeCopper => ForgeMaterial.Copper,
        BlockType.Lantern or BlockType.ForgeIron or BlockType.AnvilIron => ForgeMaterial.Iron,
        BlockType.Metal => ForgeMaterial.Aluminum,
        BlockType.ForgeSteel => ForgeMaterial.Steel,
        BlockType.Leather or BlockType.ForgeLeather => ForgeMaterial.Leather,
        BlockType.Canvas or BlockType.White or BlockType.AwningCream or BlockType.ClothBolt or
            BlockType.LinenCream => ForgeMaterial.LinenCream,
        BlockType.AwningRed => ForgeMaterial.WoolRust,
        BlockType.Dark or BlockType.CoalPile => ForgeMaterial.Soot,
        _ => null,
    };

    /// <summary>
    /// Returns the material unchanged, as a nullable value.
    /// </summary>
    public static ForgeMaterial? For(ForgeMaterial material) => material;
}
