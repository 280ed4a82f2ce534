using Belnozo.Items;

namespace Belnozo.Core.Intro;

/// <summary>
/// What a beaten fight gives you — the ammo, and only the ammo.
/// </summary>
public static class FightLoot
{
    /// <summary>An item is ammunition, and nothing else.</summary>
    public static bool IsAmmo(string itemId, ItemDatabase items) => items.Find(itemId) is { Category: ItemCategory.Ammo };

    /// <summary>A loot table, cut to the ammunition in it (a loot id that names none drops nothing).</summary>
    public static List<LootEntry> AmmoOnly(IEnumerable<LootEntry> table, ItemDatabase items) =>
        (table ?? []).Where(entry => IsAmmo(entry.ItemId, items)).ToList();

    /// <summary>The enemy's drops, cut to the ammunition in them.</summary>
    public static List<ItemDefinition> Controlled(IEnumerable<ItemDefinition> drops) =>
        drops.Where(d => d.Category == ItemCategory.Ammo).ToList();
}
