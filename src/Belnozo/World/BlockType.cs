namespace Belnozo.World;

/// <summary>Block types stored in the voxel grid. Byte-backed.</summary>
public enum BlockType : byte
{
    /// <summary>
    /// BlockType is stored as a byte in the voxel grid, so at most 256 types fit. Only Air is
    /// numbered explicitly. Every other value comes from its position, so inserting or reordering
    /// changes what saved and sent blocks mean. New types must be added at the end.
    /// </summary>
    Air = 0,
    Stone, Dirt, GrassPlains, GrassForest, GrassSavanna, GrassTundra,
    Sand, RedSand, Snow, Ice, Water, Wood, PineWood,
    LeavesOak, LeavesPine, LeavesJungle, LeavesSavanna, Gravel, Granite,
    Sandstone, Clay, Cactus, Basalt,
    Skin, Hair, Tunic, Trousers, Boots, Bone, SlimeBody, Fur, FurDark, Eye, Claw,
    Plank, DarkPlank, Thatch, Cobble, Plaster, RoofTile, Window, Lantern,
    GridPanel, GridLine, GridLineHot, GridLineDim, OreAluminum, MatPrimary,
    MatSecondary, MatAccent, ForgeWood, ForgeCopper, ForgeIron, ForgeSteel,
    Leather, Canvas, Metal, Dark, White, ForgeLeather,
    GrassTuft, Fern, Reed,
    FlowerRed, FlowerGold, FlowerWhite, FlowerViolet,
    BarkOak, LeavesCanopy,
    MossStone,
    GrassPlainsDry, GrassForestDeep, DryTuft,
    MushroomCap, MushroomStalk, BushLeaves,
    Glass, Door, Flame, Ember, ShingleDark, AnvilIron, CoalPile,
    AwningRed, AwningCream, SawnTimber, ClothBolt, WaterBlock, Produce, Pottery,
    SkinLight, SkinMid, SkinDeep, SkinShade,
    HairBlack, HairBrown, HairGrey, HairGinger, EyeDark,
    LinenCream, WoolRust, WoolBlue, WoolGreen, LeatherTan, LeatherDark,
    FeltBlack, VelvetCrimson, Brass, Soot,
    Lava, Spikes, Clip, Glow,
    OreCopper, OreIron, OreSpent, LogFallen, LogFallenMossy,
    ForgeStone, ForgeSkysteel, CrystalBloom, FungalCap, Mycelium, SaltCrust,
    /// <summary>
    /// Brick, Flax and FlaxBloom are the most recent additions at the end. Add any new types after
    /// them.
    /// </summary>
    Brick, Flax, FlaxBloom,
    /// <summary>The cells of a machine that moves in the world, its body to its legs; kept
    /// together, since a tear checks them as one range.</summary>
    MovingCell, MovingCellLeg,
}
