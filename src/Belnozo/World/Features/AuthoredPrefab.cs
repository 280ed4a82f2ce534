/*
 * Turns a stored structure definition and a build style into a buildable prefab. Build replays the
 * definition's ops in list order onto a StructureWriter, so a later op overwrites cells an earlier
 * one set. Each op's material resolves either to a slot of the style or to a fixed block. A
 * rotor's box, when present, is set as the writer's skip test before any op runs. Definitions with
 * quarter-block ops also get glow blocks at their lantern host cells once all ops are written.
 */
using System.Text.Json.Serialization;
using Belnozo.Core;

namespace Belnozo.World.Features;

public sealed class AuthoredPrefab : IPrefab
{
    private readonly StructureDefinition _definition;
    private readonly BuildStyle _style;

    public AuthoredPrefab(StructureDefinition definition, BuildStyle style)
    {
        _definition = definition;
        _style = style;
    }

    /// <summary>
    /// Sizes come straight from the definition, so the prefab and its stored definition always
    /// report the same footprint.
    /// </summary>
    public string Name => _definition.Name;
    public int SizeX => _definition.SizeX;
    public int SizeY => _definition.SizeY;
    public int SizeZ => _definition.SizeZ;

    // The full definition behind this prefab.
    public StructureDefinition Definition => _definition;

    // The palette the style slots of the ops resolve against.
    public BuildStyle Style => _style;

    public void Build(StructureWriter w)
    {
        // Cells inside a rotor's box are skipped by the writer.
        var rotor = _definition.Rotor;
        // This is set before the op loop so that every op is filtered by the rotor box. With no
        // rotor, Skip keeps whatever value the writer already had.
        if (rotor != null) w.Skip = rotor.Contains;
        foreach (var op in _definition.Ops)
            switch (op.Op)
            {
                // Clear and glaze take no material, so op.Material is ignored for them.
                case "clear": w.ClearBox(op.X0, op.X1, op.Y0, op.Y1, op.Z0, op.Z1); break;
                case "glaze": w.Glaze(op.X0, op.X1, op.Y0, op.Y1, op.Z0, op.Z1); break;
                case "ring":  w.WallRing(op.X0, op.X1, op.Y0, op.Y1, op.Z0, op.Z1, Resolve(op.Material)); break;
                // Any op name other than clear, glaze or ring, including "box" and unknown names,
                // fills the whole box.
                default:      w.Box(op.X0, op.X1, op.Y0, op.Y1, op.Z0, op.Z1, Resolve(op.Material)); break;
            }
        // Structures with quarter-block work get a glow block at each
        // lantern host cell.
        if (_definition.QuarterOps.Count == 0) return;
        // These glow blocks are written after every op, so they replace whatever the ops left at
        // those cells.
        foreach (var anchor in StructureCells.Of(_definition).LanternHosts)
            w.Set(anchor.X, anchor.Y, anchor.Z, BlockType.Glow);
    }

    /// <summary>
    /// Binds ResolveMaterial to this prefab's style, so each op resolves against the same palette.
    /// </summary>
    private BlockType Resolve(string material) => ResolveMaterial(material, _style);

    // A structure's op material — a style slot or one of the fixed block
    // names — resolved against one palette.
    public static BlockType ResolveMaterial(string material, BuildStyle style)
    {
        // Slot names are checked first and matched case-sensitively. "WALL" gives style.Wall, but
        // "wall" falls through to Fixed, which returns Stone for any name it does not list.
        BlockType chosen = material switch
        {
            "WALL" => style.Wall,
            "FRAME" => style.Frame,
            "ROOF" => style.Roof,
            "FLOOR" => style.Floor,
            "PATH" => style.Path,
            "DETAIL" => style.Detail,
            _ => Fixed(material),
        };
        return chosen;
    }

    // Fixed names to palette blocks; any other name resolves to stone.
    internal static BlockType Fixed(string name) => name switch
    {
        "GLASS" => BlockType.Glass,
        "DOOR" => BlockType.Door,
        "LANTERN" => BlockType.Lantern,
        "FLAME" => BlockType.Flame,
        "CLIP" => BlockType.Clip,
        "GLOW" => BlockType.Glow,
        "EMBER" => BlockType.Ember,
        "STONE" => BlockType.Stone,
        "COBBLE" => BlockType.Cobble,
        "GRAVEL" => BlockType.Gravel,
        "MOSS_STONE" => BlockType.MossStone,
        "SANDSTONE" => BlockType.Sandstone,
        "CLAY" => BlockType.Clay,
        "PLANK" => BlockType.Plank,
        "DARK_PLANK" => BlockType.DarkPlank,
        "THATCH" => BlockType.Thatch,
        "ROOF_TILE" => BlockType.RoofTile,
        "PLASTER" => BlockType.Plaster,
        "SHINGLE_DARK" => BlockType.ShingleDark,
        "ANVIL_IRON" => BlockType.AnvilIron,
        "COAL_PILE" => BlockType.CoalPile,
        "AWNING_RED" => BlockType.AwningRed,
        "AWNING_CREAM" => BlockType.AwningCream,
        "SAWN_TIMBER" => BlockType.SawnTimber,
        "CLOTH_BOLT" => BlockType.ClothBolt,
        "WATER_BLOCK" => BlockType.WaterBlock,
        "PRODUCE" => BlockType.Produce,
        "POTTERY" => BlockType.Pottery,
        "CANVAS" => BlockType.Canvas,
        "LINEN_CREAM" => BlockType.LinenCream,
        "LEATHER_TAN" => BlockType.LeatherTan,
        "LEATHER_DARK" => BlockType.LeatherDark,
        "WOOL_RUST" => BlockType.WoolRust,
        "SOOT" => BlockType.Soot,
        "BARK" => BlockType.BarkOak,
        "LEAVES" => BlockType.LeavesOak,
        "DIRT" => BlockType.Dirt,
        "BRASS" => BlockType.Brass,
        "WOOL_BLUE" => BlockType.WoolBlue,
        "WOOL_GREEN" => BlockType.WoolGreen,
        "FELT_BLACK" => BlockType.FeltBlack,
        "GRASS_TUFT" => BlockType.GrassTuft,
        "DRY_TUFT" => BlockType.DryTuft,
        "FERN" => BlockType.Fern,
        "REED" => BlockType.Reed,
        "FLOWER_RED" => BlockType.FlowerRed,
        "FLOWER_GOLD" => BlockType.FlowerGold,
        "FLOWER_WHITE" => BlockType.FlowerWhite,
        "FLOWER_VIOLET" => BlockType.FlowerViolet,
        _ => BlockType.Stone,
    };
}
