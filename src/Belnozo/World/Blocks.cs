using System.Numerics;

namespace Belnozo.World;

/// <summary>What one block type is: its colour, how it collides, blocks light, draws and glows.</summary>
public readonly record struct BlockDef(
    Vector3 Colour,
    bool Solid,
    bool Opaque,
    bool Draws,
    bool GroundCover,
    bool TreePart,
    bool Derived,
    int Emission,
    float Emissive,
    float Shine)
{
    /// <summary>The block's own faces glow in the shader.</summary>
    public bool EmitLive => Emissive > 0f;

    /// <summary>It casts light that the light field carries past its own cell.</summary>
    public bool EmitLit => Emission > LightField.Falloff;

    /// <summary>It casts light too faint to reach a neighbour.</summary>
    public bool EmitSoft => Emission > 0 && Emission <= LightField.Falloff;
}

/// <summary>
/// The block tables, one row per <see cref="BlockType"/> value: palette colour, solidity, opacity,
/// whether anything is drawn, ground cover, tree parts, light emission, shader glow and polish. The
/// shader reads the palette as vec3[128], so the tables hold exactly <see cref="Count"/> rows.
/// </summary>
public static class Blocks
{
    /// <summary>Rows in every block table; a block's byte value indexes them.</summary>
    public const int Count = 128;

    private const byte IsSolidFlag = 1, IsOpaqueFlag = 2, DrawsFlag = 4, CoverFlag = 8, TreeFlag = 16, DerivedFlag = 32;

    /// <summary>A plain cube: solid, opaque and drawn.</summary>
    private const byte Cube = IsSolidFlag | IsOpaqueFlag | DrawsFlag;

    /// <summary>A plant card: drawn, but neither solid nor opaque.</summary>
    private const byte Plant = DrawsFlag | CoverFlag;

    private static readonly BlockDef[] Defs = Build();

    /// <summary>Each block's colour, indexed by its byte value.</summary>
    public static readonly Vector3[] Palette = Defs.Select(d => d.Colour).ToArray();

    private static readonly float[] EmissiveTable = Defs.Select(d => d.Emissive).ToArray();

    /// <summary>Each block's shader glow, 0..1, indexed by its byte value (the shader's uEmissive).</summary>
    public static ReadOnlySpan<float> EmissiveSpan => EmissiveTable;

    /// <summary>Each block's polish packed four ids to a slot, as the shader reads uShine[id >> 2][id &amp; 3].</summary>
    public static readonly Vector4[] ShinePacked = Enumerable.Range(0, Count / 4)
        .Select(i => new Vector4(Defs[i * 4].Shine, Defs[(i * 4) + 1].Shine, Defs[(i * 4) + 2].Shine, Defs[(i * 4) + 3].Shine))
        .ToArray();

    public static BlockDef Def(BlockType block) => Defs[(byte)block & (Count - 1)];

    /// <summary>Something stands in the cell that bodies collide with.</summary>
    public static bool IsSolid(this BlockType block) => Def(block).Solid;

    /// <summary>The cell stops light and hides the faces behind it.</summary>
    public static bool IsOpaque(BlockType block) => Def(block).Opaque;

    /// <summary>Anything is drawn for the block: a cube, a plant card, water or glass.</summary>
    public static bool Draws(BlockType block) => Def(block).Draws;

    /// <summary>Small plants drawn as cards that stand on the ground: tufts, ferns, reeds, flowers and the like.</summary>
    public static bool IsGroundCover(BlockType block) => Def(block).GroundCover;

    /// <summary>Part of a standing tree: trunk, bark or leaves.</summary>
    public static bool IsTreePart(BlockType block) => Def(block).TreePart;

    /// <summary>Blocks a building derives itself (collision and lamp glow) rather than ones it is built of.</summary>
    public static bool IsDerived(BlockType block) => Def(block).Derived;

    /// <summary>The block light a block seeds at its own cell, 0..<see cref="LightField.Max"/>.</summary>
    public static int Emission(BlockType block) => Def(block).Emission;

    /// <summary>The shader glow of the block's own faces, 0..1.</summary>
    public static float Emissive(BlockType block) => Def(block).Emissive;

    /// <summary>How much the block's faces mirror: metals only.</summary>
    public static float Shine(BlockType block) => Def(block).Shine;

    private static BlockDef[] Build()
    {
        var defs = new BlockDef[Count];
        void Set(BlockType block, string hex, byte flags, int emission = 0, float emissive = 0f, float shine = 0f)
        {
            var colour = new Vector3(
                Convert.ToInt32(hex.Substring(1, 2), 16) / 255f,
                Convert.ToInt32(hex.Substring(3, 2), 16) / 255f,
                Convert.ToInt32(hex.Substring(5, 2), 16) / 255f);
            defs[(byte)block] = new BlockDef(colour, (flags & IsSolidFlag) != 0, (flags & IsOpaqueFlag) != 0, (flags & DrawsFlag) != 0,
                (flags & CoverFlag) != 0, (flags & TreeFlag) != 0, (flags & DerivedFlag) != 0, emission, emissive, shine);
        }

        Set(BlockType.Air, "#000000", 0);
        Set(BlockType.Stone, "#7D7D82", Cube);
        Set(BlockType.Dirt, "#79553A", Cube);
        Set(BlockType.GrassPlains, "#5E9A3C", Cube);
        Set(BlockType.GrassForest, "#3F7F34", Cube);
        Set(BlockType.GrassSavanna, "#A3A04E", Cube);
        Set(BlockType.GrassTundra, "#7F9673", Cube);
        Set(BlockType.Sand, "#DCCB94", Cube);
        Set(BlockType.RedSand, "#B8683D", Cube);
        Set(BlockType.Snow, "#F2F5FA", Cube);
        Set(BlockType.Ice, "#A9CBE8", Cube);
        Set(BlockType.Water, "#2E6A9E", DrawsFlag);
        Set(BlockType.Wood, "#6E4E2E", Cube | TreeFlag);
        Set(BlockType.PineWood, "#5A3F26", Cube | TreeFlag);
        Set(BlockType.LeavesOak, "#3E7A2C", Cube | TreeFlag);
        Set(BlockType.LeavesPine, "#2C5A34", Cube | TreeFlag);
        Set(BlockType.LeavesJungle, "#2F8A2A", Cube | TreeFlag);
        Set(BlockType.LeavesSavanna, "#7A8A36", Cube | TreeFlag);
        Set(BlockType.Gravel, "#8A8580", Cube);
        Set(BlockType.Granite, "#9A7F76", Cube);
        Set(BlockType.Sandstone, "#D2BC86", Cube);
        Set(BlockType.Clay, "#A7857A", Cube);
        Set(BlockType.Cactus, "#4F8A3A", Cube | TreeFlag);
        Set(BlockType.Basalt, "#3C3C42", Cube);
        Set(BlockType.Skin, "#E0B090", Cube);
        Set(BlockType.Hair, "#5A3A22", Cube);
        Set(BlockType.Tunic, "#4A6A9A", Cube);
        Set(BlockType.Trousers, "#5A4A3A", Cube);
        Set(BlockType.Boots, "#3A2A1E", Cube);
        Set(BlockType.Bone, "#E6DFC8", Cube);
        Set(BlockType.SlimeBody, "#6ACB5A", Cube);
        Set(BlockType.Fur, "#8A6A4A", Cube);
        Set(BlockType.FurDark, "#4A3A2E", Cube);
        Set(BlockType.Eye, "#1E1E22", Cube);
        Set(BlockType.Claw, "#D8D0C0", Cube);
        Set(BlockType.Plank, "#A87E4E", Cube);
        Set(BlockType.DarkPlank, "#6A4A2E", Cube);
        Set(BlockType.Thatch, "#C8AA5E", Cube);
        Set(BlockType.Cobble, "#76767A", Cube);
        Set(BlockType.Plaster, "#E4DCC8", Cube);
        Set(BlockType.RoofTile, "#A04A34", Cube);
        Set(BlockType.Window, "#BFD8E8", IsSolidFlag | DrawsFlag);
        Set(BlockType.Lantern, "#FFD27A", Cube, 230, 1f);
        Set(BlockType.GridPanel, "#14161E", Cube, 0, 0.12f);
        Set(BlockType.GridLine, "#4FE0FF", Cube, 13, 1f);
        Set(BlockType.GridLineHot, "#FF5AD2", Cube, 13, 1f);
        Set(BlockType.GridLineDim, "#2A7A9A", Cube, 8, 0.6f);
        Set(BlockType.OreAluminum, "#A8C2DB", Cube);
        Set(BlockType.MatPrimary, "#C8CCD4", Cube, shine: 0.6f);
        Set(BlockType.MatSecondary, "#6A4A2E", Cube);
        Set(BlockType.MatAccent, "#C49A3D", Cube, shine: 0.5f);
        Set(BlockType.ForgeWood, "#8C5A2B", Cube);
        Set(BlockType.ForgeCopper, "#B87333", Cube, shine: 0.45f);
        Set(BlockType.ForgeIron, "#8C8C93", Cube, shine: 0.5f);
        Set(BlockType.ForgeSteel, "#D6D9E0", Cube, shine: 0.7f);
        Set(BlockType.Leather, "#7A5234", Cube);
        Set(BlockType.Canvas, "#D8CCAA", Cube);
        Set(BlockType.Metal, "#B3BDCA", Cube, shine: 0.55f);
        Set(BlockType.Dark, "#2A2A2E", Cube);
        Set(BlockType.White, "#F0F0F0", Cube);
        Set(BlockType.ForgeLeather, "#6B4529", Cube);
        Set(BlockType.GrassTuft, "#6AA84A", Plant);
        Set(BlockType.Fern, "#3F8A3A", Plant);
        Set(BlockType.Reed, "#8A9A4A", Plant);
        Set(BlockType.FlowerRed, "#B4141E", Plant);
        Set(BlockType.FlowerGold, "#F2C014", Plant);
        Set(BlockType.FlowerWhite, "#FAF8F4", Plant);
        Set(BlockType.FlowerViolet, "#2A30A8", Plant);
        Set(BlockType.BarkOak, "#5A4030", Cube | TreeFlag);
        Set(BlockType.LeavesCanopy, "#356E2A", Cube | TreeFlag);
        Set(BlockType.MossStone, "#6A7A5A", Cube);
        Set(BlockType.GrassPlainsDry, "#8A9A4A", Cube);
        Set(BlockType.GrassForestDeep, "#2F6A2A", Cube);
        Set(BlockType.DryTuft, "#B8A860", Plant);
        Set(BlockType.MushroomCap, "#B8423A", Plant);
        Set(BlockType.MushroomStalk, "#E6DCC8", Plant);
        Set(BlockType.BushLeaves, "#4A8A3A", Plant);
        Set(BlockType.Glass, "#CFE6F2", IsSolidFlag | DrawsFlag);
        Set(BlockType.Door, "#7A5434", Cube);
        Set(BlockType.Flame, "#FF9A2E", 0, 255, 1f);
        Set(BlockType.Ember, "#E8542A", 0, 150, 1f);
        Set(BlockType.ShingleDark, "#4A4448", Cube);
        Set(BlockType.AnvilIron, "#4A4A50", Cube, shine: 0.3f);
        Set(BlockType.CoalPile, "#26241F", Cube);
        Set(BlockType.AwningRed, "#B8342E", Cube);
        Set(BlockType.AwningCream, "#E8DCBE", Cube);
        Set(BlockType.SawnTimber, "#B48A5A", Cube);
        Set(BlockType.ClothBolt, "#7A5AA0", Cube);
        Set(BlockType.WaterBlock, "#3A7AB0", Cube);
        Set(BlockType.Produce, "#C8642E", Cube);
        Set(BlockType.Pottery, "#B0683E", Cube);
        Set(BlockType.SkinLight, "#F0C8A8", Cube);
        Set(BlockType.SkinMid, "#C8946A", Cube);
        Set(BlockType.SkinDeep, "#8A5A3A", Cube);
        Set(BlockType.SkinShade, "#6A4430", Cube);
        Set(BlockType.HairBlack, "#1E1A18", Cube);
        Set(BlockType.HairBrown, "#5A3A22", Cube);
        Set(BlockType.HairGrey, "#A0A0A4", Cube);
        Set(BlockType.HairGinger, "#B8582A", Cube);
        Set(BlockType.EyeDark, "#141418", Cube);
        Set(BlockType.LinenCream, "#E0D6BE", Cube);
        Set(BlockType.WoolRust, "#9E5238", Cube);
        Set(BlockType.WoolBlue, "#4A6B8C", Cube);
        Set(BlockType.WoolGreen, "#5C7040", Cube);
        Set(BlockType.LeatherTan, "#A87F4F", Cube);
        Set(BlockType.LeatherDark, "#5C4030", Cube);
        Set(BlockType.FeltBlack, "#33302E", Cube);
        Set(BlockType.VelvetCrimson, "#8C2F3D", Cube);
        Set(BlockType.Brass, "#C49A3D", Cube, shine: 0.5f);
        Set(BlockType.Soot, "#2B2622", Cube);
        Set(BlockType.Lava, "#E8581E", IsOpaqueFlag | DrawsFlag, 200, 1f);
        Set(BlockType.Spikes, "#9A9AA0", IsSolidFlag | DrawsFlag, shine: 0.35f);
        Set(BlockType.Clip, "#000000", IsSolidFlag | DerivedFlag);
        Set(BlockType.Glow, "#000000", DerivedFlag, 200);
        Set(BlockType.OreCopper, "#B86B33", Cube);
        Set(BlockType.OreIron, "#945445", Cube);
        Set(BlockType.OreSpent, "#6A6664", Cube);
        Set(BlockType.LogFallen, "#6E4E2E", Cube);
        Set(BlockType.LogFallenMossy, "#5A6A3A", Cube);
        Set(BlockType.ForgeStone, "#85858C", Cube);
        Set(BlockType.ForgeSkysteel, "#E8EEF7", Cube, shine: 0.85f);
        Set(BlockType.CrystalBloom, "#9AD8F0", Cube, 120, 0.7f);
        Set(BlockType.FungalCap, "#7A5AB8", Cube);
        Set(BlockType.Mycelium, "#8A7A8A", Cube);
        Set(BlockType.SaltCrust, "#E8E4DA", Cube);
        Set(BlockType.Brick, "#9A4A3A", Cube);
        Set(BlockType.Flax, "#BFB46A", Cube);
        Set(BlockType.FlaxBloom, "#7A8AD8", Cube);
        return defs;
    }
}
