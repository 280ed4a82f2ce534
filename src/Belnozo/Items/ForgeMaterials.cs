using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Core;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>One material's complete record: what it is WORTH (damage,
/// durability, armour, weight per block of body), how it is drawn
/// (its block and hex swatch), which shelves it serves, and the
/// Forging level it requires — on ONE line.</summary>
public readonly record struct ForgeMaterialInfo(
    ForgeMaterial Material,
    string Display,
    BlockType Block,
    string SwatchHex,
    float DamagePerBlock,
    float DurabilityPerBlock,
    float ArmourPerBlock,
    float WeightPerBlock,
    bool ForWeapons,
    bool ForArmour,
    int RequiredForgingLevel);

/// <summary>The forge's material catalog: ingots, fabrics, ores and
/// the other materials, plus the lookups over them.</summary>
public static class ForgeMaterials
{
    /// <summary>The whole database, in <see cref="ForgeMaterial"/>
    /// declaration order so it is indexable by the enum itself.</summary>
    public static readonly ForgeMaterialInfo[] All =
    {
        new(ForgeMaterial.Wood, "Wood", BlockType.ForgeWood, "#8C5A2B", 1.2f, 3f, 0.03f, 0.008f, true, true, 0),
        new(ForgeMaterial.Copper, "Copper", BlockType.ForgeCopper, "#B87333", 2f, 6f, 0.105f, 0.011f, true, true, 20),
        new(ForgeMaterial.Iron, "Iron", BlockType.ForgeIron, "#8C8C93", 3.2f, 11f, 0.189f, 0.014f, true, true, 40),
        new(ForgeMaterial.Steel, "Steel", BlockType.ForgeSteel, "#D6D9E0", 4.8f, 18f, 0.331f, 0.018f, true, true, 50),
        new(ForgeMaterial.Leather, "Leather", BlockType.ForgeLeather, "#6B4529", 0.6f, 2f, 0.042f, 0.006f, false, true, 0),
        new(ForgeMaterial.LinenCream, "Linen", BlockType.LinenCream, "#E0D6BE", 0.3f, 1f, 0.017f, 0.003f, false, true, 0),
        new(ForgeMaterial.WoolRust, "Rust Wool", BlockType.WoolRust, "#9E5238", 0.3f, 1f, 0.022f, 0.004f, false, true, 0),
        new(ForgeMaterial.WoolBlue, "Blue Wool", BlockType.WoolBlue, "#4A6B8C", 0.3f, 1f, 0.022f, 0.004f, false, true, 0),
        new(ForgeMaterial.WoolGreen, "Green Wool", BlockType.WoolGreen, "#5C7040", 0.3f, 1f, 0.022f, 0.004f, false, true, 0),
        new(ForgeMaterial.LeatherTan, "Tan Leather", BlockType.LeatherTan, "#A87F4F", 0.4f, 2f, 0.034f, 0.005f, false, true, 0),
        new(ForgeMaterial.LeatherDark, "Dark Leather", BlockType.LeatherDark, "#5C4030", 0.4f, 2f, 0.038f, 0.006f, false, true, 0),
        new(ForgeMaterial.FeltBlack, "Felt", BlockType.FeltBlack, "#33302E", 0.3f, 1f, 0.017f, 0.003f, false, true, 0),
        new(ForgeMaterial.VelvetCrimson, "Crimson Velvet", BlockType.VelvetCrimson, "#8C2F3D", 0.3f, 1f, 0.022f, 0.004f, false, true, 0),
        new(ForgeMaterial.Brass, "Brass", BlockType.Brass, "#C49A3D", 1f, 4f, 0.064f, 0.012f, false, true, 10),
        new(ForgeMaterial.Soot, "Soot", BlockType.Soot, "#2B2622", 0.2f, 1f, 0.017f, 0.003f, false, true, 0),
        new(ForgeMaterial.Stone, "Stone", BlockType.ForgeStone, "#85858C", 1.6f, 4f, 0.01f, 0.016f, true, false, 0),
        new(ForgeMaterial.Skysteel, "Skysteel", BlockType.ForgeSkysteel, "#E8EEF7", 6.6f, 26f, 0.54f, 0.022f, true, true, 60),
        new(ForgeMaterial.Flax, "Flax", BlockType.Flax, "#BFB46A", 0.1f, 1f, 0.004f, 0.002f, false, false, 0),
        new(ForgeMaterial.CopperOre, "Copper Ore", BlockType.OreCopper, "#B86B33", 1.4f, 1f, 0.07f, 0.02f, false, false, 0),
        new(ForgeMaterial.IronOre, "Iron Ore", BlockType.OreIron, "#945445", 2.2f, 1f, 0.13f, 0.024f, false, false, 0),
        new(ForgeMaterial.Aluminum, "Aluminum", BlockType.Metal, "#B3BDCA", 2.4f, 5f, 0.12f, 0.008f, false, false, 0),
        new(ForgeMaterial.AluminumOre, "Aluminum Ore", BlockType.OreAluminum, "#A8C2DB", 1.6f, 1f, 0.08f, 0.018f, false, false, 0),
    };

    /// <summary>A material's record, looked up by the enum.</summary>
    public static ForgeMaterialInfo Get(ForgeMaterial material) => All[(int)material];

    /// <summary>True for the ingot grades — copper, iron, steel, brass,
    /// skysteel and aluminum.</summary>
    public static bool IsIngot(ForgeMaterial material) => material is
        ForgeMaterial.Copper or ForgeMaterial.Iron or ForgeMaterial.Steel
        or ForgeMaterial.Brass or ForgeMaterial.Skysteel
        or ForgeMaterial.Aluminum;

    /// <summary>True for the ORE materials: the raw stone a
    /// player mines, which is smelted into an ingot.</summary>
    public static bool IsOre(ForgeMaterial material) => material is
        ForgeMaterial.CopperOre or ForgeMaterial.IronOre or ForgeMaterial.AluminumOre;

    /// <summary>The ingot an ore smelts into. Null
    /// for a material that is not an ore.</summary>
    public static ForgeMaterial? IngotOf(ForgeMaterial ore) => ore switch
    {
        ForgeMaterial.CopperOre => ForgeMaterial.Copper,
        ForgeMaterial.IronOre => ForgeMaterial.Iron,
        ForgeMaterial.AluminumOre => ForgeMaterial.Aluminum,
        _ => null,
    };

    /// <summary>The ORE a metal is mined as — Copper→CopperOre,
    /// Iron→IronOre, Aluminum→AluminumOre. The inverse of
    /// <see cref="IngotOf"/>; null for any other material.</summary>
    public static ForgeMaterial? OreOf(ForgeMaterial ingot) => ingot switch
    {
        ForgeMaterial.Copper => ForgeMaterial.CopperOre,
        ForgeMaterial.Iron => ForgeMaterial.IronOre,
        ForgeMaterial.Aluminum => ForgeMaterial.AluminumOre,
        _ => null,
    };

    /// <summary>A material's item name: the ingot grades
    /// carry "{Display} Ingot" ("Copper Ingot", "Skysteel Ingot");
    /// other materials keep their bare display ("Rust Wool",
    /// "Tan Leather").</summary>
    public static string ItemName(ForgeMaterial material) =>
        IsIngot(material) ? Get(material).Display + " Ingot" : Get(material).Display;

    /// <summary>A material's bill name: its item name in upper case,
    /// "COPPER INGOT", "RUST WOOL".</summary>
    public static string BillName(ForgeMaterial material) =>
        ItemName(material).ToUpperInvariant();

    /// <summary>The count-aware bill name: an ingot pluralises,
    /// "4 COPPER INGOTS"; other materials take the count prefix
    /// alone, "3 RUST WOOL".</summary>
    public static string BillName(ForgeMaterial material, int count) =>
        count == 1 || !IsIngot(material)
            ? $"{count} {BillName(material)}"
            : $"{count} {BillName(material)}S";

    /// <summary>A material's unit value, derived from its combat
    /// numbers: 5·DamagePerBlock + 30·ArmourPerBlock. Pure function of
    /// the material's own numbers, so it follows every change to
    /// them.</summary>
    public static float UnitValue(ForgeMaterialInfo info) =>
        info.DamagePerBlock * 5f + info.ArmourPerBlock * 30f;

    /// <summary>A material's tier gate: "FORGING N" when the bench
    /// player's Forging skill stands below the material's requirement,
    /// or null when it is usable. A missing player, or one with
    /// everything unlocked, gates nothing.</summary>
    public static string? LockedFor(ForgeMaterialInfo info)
    {
        // A zero or negative requirement gates nothing, so the session is never read for base
        // materials such as wood, leather and the fabrics.
        if (info.RequiredForgingLevel <= 0) return null;
        // The gate reads the bench player from static session state, so its answer depends on who
        // is at the bench when the call runs, not on the record passed in.
        var session = BenchSession.Player;
        // With no player at the bench, or an unlock-all session, every tier is treated as open;
        // menus built in that state show no locks.
        if (session == null || session.UnlockedAll) return null;
        // The comparison is strict, so a player exactly at the required level passes; Forging 40
        // opens iron, and only 39 or below shows "FORGING 40".
        return session.Attributes.Forging < info.RequiredForgingLevel
            ? $"FORGING {info.RequiredForgingLevel}" : null;
    }

    /// <summary>The first material in <paramref name="from"/> whose
    /// requirement the player's skill meets; Wood when none
    /// does.</summary>
    public static ForgeMaterial FallbackFor(IEnumerable<ForgeMaterialInfo> from) =>
        from.FirstOrDefault(m => LockedFor(m) == null).Material;

    /// <summary>The weapons-forgeable subset of the database,
    /// ascending by damage per block.</summary>
    public static IEnumerable<ForgeMaterialInfo> ForWeapons =>
        All.Where(m => m.ForWeapons).OrderBy(m => m.DamagePerBlock);

    /// <summary>The PICKAXE tool-head shelf: the Mining pick
    /// materials, in their order.</summary>
    public static IEnumerable<ForgeMaterialInfo> ForPickaxes =>
        Mining.PickMaterials.Select(Get);

    /// <summary>The forgeable shelf for one weapon KIND: the tool-head
    /// shelf for Pickaxe, the weapons shelf for every other kind.</summary>
    public static IEnumerable<ForgeMaterialInfo> ForKind(ForgeWeaponKind kind) =>
        kind == ForgeWeaponKind.Pickaxe ? ForPickaxes : ForWeapons;

    /// <summary>The armour-forgeable subset, ascending by
    /// armour per block.</summary>
    public static IEnumerable<ForgeMaterialInfo> ForArmour =>
        All.Where(m => m.ForArmour).OrderBy(m => m.ArmourPerBlock);

    /// <summary>The material a forging block carries onto a blueprint.
    /// Null for a block the forge does not endorse.</summary>
    public static ForgeMaterial? FromBlock(BlockType block) => block switch
    {
        BlockType.ForgeWood => ForgeMaterial.Wood,
        BlockType.ForgeCopper => ForgeMaterial.Copper,
        BlockType.ForgeIron => ForgeMaterial.Iron,
        BlockType.ForgeSteel => ForgeMaterial.Steel,
        BlockType.ForgeLeather => ForgeMaterial.Leather,
        BlockType.ForgeStone => ForgeMaterial.Stone,
        BlockType.LinenCream => ForgeMaterial.LinenCream,
        BlockType.WoolRust => ForgeMaterial.WoolRust,
        BlockType.WoolBlue => ForgeMaterial.WoolBlue,
        BlockType.WoolGreen => ForgeMaterial.WoolGreen,
        BlockType.LeatherTan => ForgeMaterial.LeatherTan,
        BlockType.LeatherDark => ForgeMaterial.LeatherDark,
        BlockType.FeltBlack => ForgeMaterial.FeltBlack,
        BlockType.VelvetCrimson => ForgeMaterial.VelvetCrimson,
        BlockType.Brass => ForgeMaterial.Brass,
        BlockType.Soot => ForgeMaterial.Soot,
        BlockType.ForgeSkysteel => ForgeMaterial.Skysteel,
        _ => null,
    };
}
