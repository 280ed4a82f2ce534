/*
 * Lists every material name a builder can paint with, on four shelves. There are role names whose
 * notes give the material they become in each biome, then fixed materials, special blocks, and
 * detail-only materials. Each entry carries a name, display text, a shelf and a note. Lookups go
 * through a dictionary keyed by name. Preview block, colour and solidity come from resolving the
 * name against the Plains build style through AuthoredPrefab.ResolveMaterial.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Items;

public static class BuildingPalette
{
    /// <summary>
    /// Names must be unique, because ByName's ToDictionary throws on a duplicate and that would
    /// fail the type's initialisation.
    /// </summary>
    public static readonly PaletteEntry[] All = new[]
    {
        new PaletteEntry("WALL", "WALL", PaletteShelf.Role,
            "PLASTER HERE - DARK PLANK IN FOREST, COBBLE IN THE HILLS"),
        new PaletteEntry("FRAME", "FRAME", PaletteShelf.Role,
            "DARK PLANK HERE - PLANK IN FOREST, SANDSTONE IN DESERT"),
        new PaletteEntry("ROOF", "ROOF", PaletteShelf.Role,
            "THATCH HERE - DARK PLANK IN FOREST, TILE IN DESERT"),
        new PaletteEntry("FLOOR", "FLOOR", PaletteShelf.Role,
            "PLANK HERE - SANDSTONE IN DESERT, COBBLE IN THE HILLS"),
        new PaletteEntry("PATH", "PATH", PaletteShelf.Role,
            "GRAVEL HERE - SANDSTONE IN DESERT, COBBLE IN THE HILLS"),
        new PaletteEntry("DETAIL", "DETAIL", PaletteShelf.Role,
            "COBBLE HERE - CLAY IN DESERT, STONE IN THE HILLS"),

        new PaletteEntry("PLASTER", "PLASTER", PaletteShelf.Fixed, ""),
        new PaletteEntry("PLANK", "PLANK", PaletteShelf.Fixed, ""),
        new PaletteEntry("DARK_PLANK", "DARK PLANK", PaletteShelf.Fixed, ""),
        new PaletteEntry("SAWN_TIMBER", "SAWN TIMBER", PaletteShelf.Fixed, ""),
        new PaletteEntry("THATCH", "THATCH", PaletteShelf.Fixed, ""),
        new PaletteEntry("ROOF_TILE", "ROOF TILE", PaletteShelf.Fixed, ""),
        new PaletteEntry("SHINGLE_DARK", "DARK SHINGLE", PaletteShelf.Fixed, ""),
        new PaletteEntry("COBBLE", "COBBLE", PaletteShelf.Fixed, ""),
        new PaletteEntry("STONE", "STONE", PaletteShelf.Fixed, ""),
        new PaletteEntry("MOSS_STONE", "MOSS STONE", PaletteShelf.Fixed, ""),
        new PaletteEntry("SANDSTONE", "SANDSTONE", PaletteShelf.Fixed, ""),
        new PaletteEntry("CLAY", "CLAY", PaletteShelf.Fixed, ""),
        new PaletteEntry("GRAVEL", "GRAVEL", PaletteShelf.Fixed, ""),
        new PaletteEntry("AWNING_RED", "RED CLOTH", PaletteShelf.Fixed, ""),
        new PaletteEntry("AWNING_CREAM", "CREAM CLOTH", PaletteShelf.Fixed, ""),
        new PaletteEntry("CLOTH_BOLT", "BLUE CLOTH", PaletteShelf.Fixed, ""),
        new PaletteEntry("CANVAS", "CANVAS", PaletteShelf.Fixed, ""),
        new PaletteEntry("LINEN_CREAM", "LINEN", PaletteShelf.Fixed, ""),
        new PaletteEntry("LEATHER_TAN", "TAN LEATHER", PaletteShelf.Fixed, ""),
        new PaletteEntry("LEATHER_DARK", "DARK LEATHER", PaletteShelf.Fixed, ""),
        new PaletteEntry("WOOL_RUST", "RUST WOOL", PaletteShelf.Fixed, ""),
        new PaletteEntry("SOOT", "SOOT", PaletteShelf.Fixed, ""),
        new PaletteEntry("ANVIL_IRON", "IRON", PaletteShelf.Fixed, ""),
        new PaletteEntry("COAL_PILE", "COAL", PaletteShelf.Fixed, ""),
        new PaletteEntry("PRODUCE", "PRODUCE", PaletteShelf.Fixed, ""),
        new PaletteEntry("POTTERY", "POTTERY", PaletteShelf.Fixed, ""),
        new PaletteEntry("LANTERN", "LANTERN", PaletteShelf.Fixed, "GIVES LIGHT"),
        new PaletteEntry("DOOR", "DOOR WOOD", PaletteShelf.Special,
            "DOOR PLANK - UNMARKED IT OPENS ALONE; MARK THE DOOR TO OPEN IT WHOLE"),
        new PaletteEntry("GLASS", "GLASS", PaletteShelf.Special, "REAL GLASS"),
        new PaletteEntry("FLAME", "FLAME", PaletteShelf.Special,
            "A REAL FIRE - GIVES LIGHT"),
        new PaletteEntry("EMBER", "EMBERS", PaletteShelf.Special,
            "GLOWING COALS - GIVES LIGHT"),
        new PaletteEntry("WATER_BLOCK", "WATER", PaletteShelf.Special,
            "A TROUGH'S OR A WELL'S WATER"),
        new PaletteEntry("GLOW", "HIDDEN LIGHT", PaletteShelf.Special,
            "INVISIBLE - LIGHTS THE ROOM"),
        new PaletteEntry("CLIP", "HIDDEN WALL", PaletteShelf.Special,
            "INVISIBLE - STOPS A PLAYER, BEHIND DETAIL"),

        new PaletteEntry("BARK", "BARK", PaletteShelf.DetailOnly, ""),
        new PaletteEntry("LEAVES", "LEAVES", PaletteShelf.DetailOnly, ""),
        new PaletteEntry("DIRT", "SOIL", PaletteShelf.DetailOnly, ""),
        new PaletteEntry("BRASS", "BRASS", PaletteShelf.DetailOnly, ""),
        new PaletteEntry("WOOL_BLUE", "BLUE WOOL", PaletteShelf.DetailOnly, ""),
        new PaletteEntry("WOOL_GREEN", "GREEN WOOL", PaletteShelf.DetailOnly, ""),
        new PaletteEntry("FELT_BLACK", "FELT", PaletteShelf.DetailOnly, ""),
        new PaletteEntry("GRASS_TUFT", "GRASS", PaletteShelf.DetailOnly, "A PLANT - DRAWN AS A SPRITE"),
        new PaletteEntry("DRY_TUFT", "STRAW", PaletteShelf.DetailOnly, "A PLANT - DRAWN AS A SPRITE"),
        new PaletteEntry("FERN", "FERN", PaletteShelf.DetailOnly, "A PLANT - DRAWN AS A SPRITE"),
        new PaletteEntry("REED", "REED", PaletteShelf.DetailOnly, "A PLANT - DRAWN AS A SPRITE"),
        new PaletteEntry("FLOWER_RED", "RED FLOWER", PaletteShelf.DetailOnly, "A PLANT - DRAWN AS A SPRITE"),
        new PaletteEntry("FLOWER_GOLD", "GOLD FLOWER", PaletteShelf.DetailOnly, "A PLANT - DRAWN AS A SPRITE"),
        new PaletteEntry("FLOWER_WHITE", "WHITE FLOWER", PaletteShelf.DetailOnly, "A PLANT - DRAWN AS A SPRITE"),
        new PaletteEntry("FLOWER_VIOLET", "VIOLET FLOWER", PaletteShelf.DetailOnly, "A PLANT - DRAWN AS A SPRITE"),
    };

    /// <summary>
    /// Static fields initialise in text order, so this has to stay below All or it would read a
    /// null array. Lookups are case-sensitive, so "wall" isn't found.
    /// </summary>
    private static readonly Dictionary<string, PaletteEntry> ByName =
        All.ToDictionary(e => e.Name, e => e, StringComparer.Ordinal);

    /// <summary>
    /// Null for any unknown name.
    /// </summary>
    public static PaletteEntry? Find(string name) => ByName.GetValueOrDefault(name);

    /// <summary>
    /// True for known names on every shelf except DetailOnly. Unknown names give false.
    /// </summary>
    public static bool IsBlock(string name) => Find(name) is { } e
        && e.Shelf != PaletteShelf.DetailOnly;

    /// <summary>
    /// Every known name except these seven specials. LANTERN and the role names pass, while DOOR
    /// and GLASS don't.
    /// </summary>
    public static bool IsQuarter(string name) => Find(name) is { } e
        && e.Name is not ("DOOR" or "CLIP" or "GLOW" or "GLASS" or "FLAME" or "EMBER" or "WATER_BLOCK");

    /// <summary>
    /// Role names preview as the material they take in the Plains style.
    /// </summary>
    public static readonly BuildStyle PreviewStyle = BuildStyle.ForBiome(Biome.Plains);

    public static BlockType Preview(string name)
        => AuthoredPrefab.ResolveMaterial(name, PreviewStyle);

    /// <summary>
    /// The three see-through markers get fixed translucent colours. Every other name takes its
    /// previewed block's palette colour at full alpha.
    /// </summary>
    public static System.Numerics.Vector4 Colour(string name) => name switch
    {
        "CLIP" => new(0.95f, 0.30f, 0.95f, 0.35f),
        "GLOW" => new(1f, 0.92f, 0.55f, 0.35f),
        "GLASS" => new(0.78f, 0.88f, 0.94f, 0.55f),
        _ => Blocks.Palette[(byte)Preview(name)] is var c
            ? new System.Numerics.Vector4(c.X, c.Y, c.Z, 1f)
            : System.Numerics.Vector4.One,
    };

    /// <summary>
    /// Decided by the block the name previews as.
    /// </summary>
    public static bool IsSolid(string name) => Blocks.IsSolid(Preview(name));

    /// <summary>
    /// Only three names are excluded. Unknown names and GLASS both count as drawn.
    /// </summary>
    public static bool IsDrawnSurface(string name)
        => name != "CLIP" && name != "GLOW" && name != "FLAME";
}
