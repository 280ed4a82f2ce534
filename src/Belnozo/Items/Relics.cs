using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Items;

/// <summary>
/// The Relic: a collectible that is offered at an altar to raise an ability one tier. Holds its asset id, its
/// item definition, its generated block model and the helpers for picking one up.
/// </summary>
public static class Relics
{
    /// <summary>The asset id.</summary>
    public const string AssetId = "relic";
    /// <summary>The display name shown next to the pickup.</summary>
    public const string DisplayName = "Relic";
    /// <summary>The item id a Relic counts as once picked up.</summary>
    public const string ItemId = "asset_relic";
    /// <summary>How many stack in one bag space.</summary>
    public const int Stack = 99;
    /// <summary>How many ranks one Relic offered at an altar buys.</summary>
    public const int PerTier = 1;
    /// <summary>The rules card line describing what a Relic is for.</summary>
    public const string CardLine = "OFFER IT AT AN ALTAR: ONE ABILITY UP ONE TIER";

    /// <summary>True for the Relic's asset id.</summary>
    public static bool Is(string assetId) =>
        string.Equals(assetId, AssetId, StringComparison.OrdinalIgnoreCase);

    /// <summary>True for the item <see cref="Item"/> builds, matched by its id.</summary>
    public static bool IsItem(ItemDefinition? item) =>
        item != null && string.Equals(item.Id, ItemId, StringComparison.OrdinalIgnoreCase);

    /// <summary>The Relic's block model: brass wire around a crystal shard on a stone base.</summary>
    /// <remarks>Generated rather than stored.</remarks>
    public static AssetBlueprint Build()
    {
        var cells = new Dictionary<(int X, int Y, int Z), BlockType>();
        // Later writes overwrite earlier ones at the same cell, so the order of the steps below
        // decides which block shows.
        void Put(int x, int y, int z, BlockType block) { cells[(x, y, z)] = block; }
        // A box of one material.
        void Box(int x, int y, int z, int w, int l, int h, BlockType block)
        {
            for (int dy = 0; dy < h; dy++)
            {
                for (int dz = 0; dz < l; dz++)
                {
                    for (int dx = 0; dx < w; dx++)
                    {
                        Put(x + dx, y + dy, z + dz, block);
                    }
                }
            }
        }
        // The stone base, wider than the column above it.
        Box(13, 0, 13, 6, 6, 1, BlockType.ForgeStone);
        // The brass column, four blocks tall.
        Box(14, 1, 14, 4, 4, 1, BlockType.Brass);
        // This fills the column solid; the crimson written next replaces the two middle cells of
        // each side at heights 2 and 3.
        Box(14, 2, 14, 4, 4, 3, BlockType.Brass);
        for (int dy = 2; dy <= 3; dy++)
        {
            for (int i = 1; i <= 2; i++)
            {
                // With i at 1 and 2 this covers x 15 and 16 on the z 14 and z 17 faces, leaving
                // the corners brass.
                Put(14 + i, dy, 14, BlockType.VelvetCrimson);
                Put(14 + i, dy, 17, BlockType.VelvetCrimson);
                Put(14, dy, 14 + i, BlockType.VelvetCrimson);
                Put(17, dy, 14 + i, BlockType.VelvetCrimson);
            }
        }
        // A soot band, the brass knot with its four corner posts, and the crystal shard on top.
        Box(14, 5, 14, 4, 4, 1, BlockType.Soot);
        // The brass knot sits at 15 to 16 on each axis, inside the 14 to 17 column, and the shard
        // stacks three blocks on it from height 7 to 9.
        Box(15, 6, 15, 2, 2, 1, BlockType.Brass);
        Box(15, 7, 15, 2, 2, 3, BlockType.Ice);
        foreach (int x in new[] { 14, 17 })
        {
            foreach (int z in new[] { 14, 17 })
            {
                // The four corner posts sit at height 6 beside the knot, level with it.
                Put(x, 6, z, BlockType.Brass);
            }
        }
        // Cells are sorted by height, then Z, then X, so the same model always lists its cells in
        // the same order whatever the dictionary holds.
        return new AssetBlueprint
        {
            Id = AssetId,
            Name = DisplayName,
            Cells = cells.OrderBy(c => c.Key.Y).ThenBy(c => c.Key.Z).ThenBy(c => c.Key.X)
                              .Select(c => new AssetCellData { X = c.Key.X, Y = c.Key.Y, Z = c.Key.Z, Block = c.Value })
                              .ToList(),
        };
    }

    /// <summary>Writes the model if the asset database does not already have one; returns 1 when it was written,
    /// 0 otherwise.</summary>
    public static int Ensure(AssetDatabase assets)
    {
        // Only presence is checked, so an existing model, even one that differs, is kept and not
        // rewritten.
        if (assets.Find(AssetId) != null)
        {
            return 0;
        }

        assets.Save(Build());
        return 1;
    }

    /// <summary>The Relic item: stackable to <see cref="Stack"/>, of epic rarity.</summary>
    public static ItemDefinition Item()
    {
        ItemDefinition item = ItemDefinition.NewAsset(AssetId, DisplayName, 0);
        item.MaxStack = Stack;
        item.Rarity = Rarity.Epic;
        // Resolve runs after the stack size and rarity are set, so it sees the final values.
        item.Resolve();
        return item;
    }

    /// <summary>Gives the player one Relic if their bag can take it, and says whether it did.</summary>
    /// <remarks>Works on a clone so the item handed in is left unchanged.</remarks>
    public static bool GiveOne(Player player, ItemDefinition relicItem)
    {
        // A null item hands back false without touching the bag; the clone keeps the caller's
        // count untouched when it is set to one below.
        ItemDefinition? taken = relicItem?.Clone();
        if (taken == null)
        {
            return false;
        }
        taken.Count = 1;
        // The room check runs first so a full bag is never asked to take the Relic; both must hold
        // for the give to count.
        return BagTakesOne(player.Inventory, taken) && player.Inventory.TryAdd(taken);
    }

    /// <summary>True when the bag can have one more Relic put into it: a free space, or a matching stack that is
    /// not full.</summary>
    public static bool BagTakesOne(Inventory bag, ItemDefinition relic) =>
        !bag.IsFull
        || bag.Items.Any(i => i.Stackable && relic.Stackable && i.Id == relic.Id && i.Count < i.MaxStack);

    /// <summary>The pickup message: the first Relic explains the altar, later ones say how many are carried.</summary>
    public static string TakenLine(int carried) => carried <= 1
        ? "A RELIC - OFFER IT AT AN ALTAR TO RAISE AN ABILITY ONE TIER"
        : $"A RELIC - YOU CARRY {carried}. OFFER THEM AT AN ALTAR TO RAISE YOUR ABILITIES";

    /// <summary>The key a Relic's place in the world is stored under: the whole block it is in, or, inside a
    /// dungeon, the blueprint and the offset from its site, so a copy keys the same as the site it clones.</summary>
    public static string KeyOf(Vector3 at, DungeonFeature? inside = null)
    {
        // Flooring, not truncating, keeps negative positions in the right block: -0.5 lands in
        // block -1, not 0.
        int x = (int)MathF.Floor(at.X);
        int z = (int)MathF.Floor(at.Z);
        if (inside == null)
        {
            return $"w:{x},{z}";
        }
        // Offsets are relative to the site, so a Relic two blocks east of any site gives dx 2
        // wherever that site stands.
        int dx = x - inside.SiteX;
        int dz = z - inside.SiteZ;
        // A copy leaves its own site out of the key, so every copy of one blueprint shares keys
        // with the others; an original site includes its coordinates, so two originals never
        // collide.
        return inside.IsCopy
            ? $"d:{inside.Blueprint.Id}:{dx},{dz}"
            : $"d:{inside.Blueprint.Id}@{inside.SiteX},{inside.SiteZ}:{dx},{dz}";
    }
}

/// <summary>What one pass of tidying the lighting did.</summary>
public sealed class RelightReport
{
    /// <summary>Light blocks removed.</summary>
    public int Removed { get; set; }
    /// <summary>Lamps set down in their place.</summary>
    public int Replaced { get; set; }
    /// <summary>Light blocks hung round the walls.</summary>
    public int Hung { get; set; }
    /// <summary>Light blocks taken back down.</summary>
    public int Trimmed { get; set; }
    /// <summary>Lamps re-hung.</summary>
    public int Moved { get; set; }
    /// <summary>Hearths built.</summary>
    public int Hearths { get; set; }

    /// <summary>True when the pass changed anything.</summary>
    public bool Changed => Removed > 0 || Replaced > 0 || Hung > 0 || Trimmed > 0 || Hearths > 0 || Moved > 0;

    /// <summary>Names for anything left alone, listed in the report line.</summary>
    public List<string> Refused { get; } = new();

    public override string ToString()
    {
        // Every count is written even when zero, so the line always has the same shape; refused
        // names are only added when there are any.
        string line = $"{Removed} light block(s) removed, {Replaced} lamp(s) in their place, {Hung} hung round the walls, {Trimmed} taken back down, {Moved} re-hung, {Hearths} hearth(s) built";
        return Refused.Count == 0 ? line : line + "; refused: " + string.Join("; ", Refused);
    }
}
