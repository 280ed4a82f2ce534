using Belnozo.Items;

namespace Belnozo.Core.WorldBoss;

/// <summary>
/// The kit a world boss's fight lends the captain: a skysteel piece for every armour slot, the
/// musket with the heaviest shot that is not a pistol, the sword called god skimmy and a stack of
/// lead balls. The captain's own kit is pictured before it is put on (<see cref="Take"/>) and
/// handed back after (<see cref="PutBack"/>).
/// </summary>
public sealed class WorldBossKit
{
    /// <summary>The sword the kit lends, found by its name.</summary>
    public const string SwordName = "god skimmy";

    /// <summary>The metal every lent armour piece is made of, found in its name.</summary>
    public const string ArmourMetal = "Skysteel";

    static readonly EquipSlot[] ArmourSlots = { EquipSlot.Head, EquipSlot.Chest, EquipSlot.Legs, EquipSlot.Feet };

    public WorldBossKit(IReadOnlyList<ItemDefinition> armour, ItemDefinition? musket, ItemDefinition? sword, ItemDefinition? shot)
    {
        Armour = armour;
        Musket = musket;
        Sword = sword;
        Shot = shot;
    }

    /// <summary>One armour piece for each slot the kit fills.</summary>
    public IReadOnlyList<ItemDefinition> Armour { get; }

    public ItemDefinition? Musket { get; }
    public ItemDefinition? Sword { get; }

    /// <summary>The balls the musket fires.</summary>
    public ItemDefinition? Shot { get; }

    /// <summary>The kit as the item library holds it: the strongest skysteel piece for each slot,
    /// the heaviest-shooting long gun, the named sword and the lead balls.</summary>
    public static WorldBossKit From(ItemDatabase items)
    {
        var armour = new List<ItemDefinition>();
        foreach (var slot in ArmourSlots)
        {
            // Ties on armour go to the lowest id, so the same library always lends the same piece.
            var piece = items.Armour
                .Where(i => i.Slot == slot && i.Name.Contains(ArmourMetal, StringComparison.OrdinalIgnoreCase))
                .OrderByDescending(i => i.Stat(StatKind.Armour))
                .ThenBy(i => i.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            if (piece != null) armour.Add(piece);
        }
        var musket = items.Weapons
            .Where(i => i.Archetype == Archetype.Musket
                && !Guns.IsPistol(i)
                && !i.Name.Contains("pistol", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(i => i.Stat(StatKind.Damage))
            .ThenBy(i => i.Id, StringComparer.Ordinal)
            .FirstOrDefault();
        var sword = items.Weapons
            .Where(i => string.Equals(i.Name, SwordName, StringComparison.OrdinalIgnoreCase))
            .OrderBy(i => i.Id, StringComparer.Ordinal)
            .FirstOrDefault();
        var shot = items.Find("lead_ball") is { Ammo: AmmoKind.Bullet } ball
            ? ball
            : items.All.Where(i => i.Ammo == AmmoKind.Bullet).OrderBy(i => i.Id, StringComparer.Ordinal).FirstOrDefault();
        return new WorldBossKit(armour, musket, sword, shot);
    }

    /// <summary>
    /// Puts the kit on in place of whatever the captain carries: the armour worn, the sword, the
    /// musket and the balls on the first three bar cells, and the sword in the hand. Every piece
    /// is a copy, so the kit can be lent again.
    /// </summary>
    public void PutOn(Player player)
    {
        foreach (var (_, worn) in player.Equipment.Worn.ToList()) player.RelinquishItem(worn);
        for (int i = 0; i < Inventory.AddressableSlots; i++)
        {
            if (player.Inventory.At(i) is { } held) player.RelinquishItem(held);
        }
        foreach (var piece in Armour) player.Equipment.Equip(piece.Clone());
        int cell = 0;
        foreach (var thing in new[] { Sword, Musket, Shot })
        {
            if (thing is null) continue;
            var lent = thing.Clone();
            // The balls are lent as a full stack.
            if (lent.Ammo != AmmoKind.None) lent.Count = Math.Max(lent.MaxStack, 1);
            player.Inventory.Place(Inventory.ReserveIndex(cell++), lent);
        }
        player.UseHotbarSlot(0);
    }

    /// <summary>A picture of the captain's own kit: every bag square and bar cell, what is worn,
    /// the cell the hand holds from and the selected cell.</summary>
    public static KitSnapshot Take(Player player)
    {
        var bag = new ItemDefinition?[Inventory.AddressableSlots];
        for (int i = 0; i < bag.Length; i++) bag[i] = player.Inventory.At(i)?.Clone();
        // The hand is kept as the cell it holds from, not as a worn piece of its own.
        var worn = player.Equipment.Worn
            .Where(w => w.Slot is not (EquipSlot.None or EquipSlot.MainHand))
            .ToDictionary(w => w.Slot, w => w.Item.Clone());
        int hand = player.Wielded is { } wielded ? player.Inventory.IndexOf(wielded) : -1;
        return new KitSnapshot(bag, worn, hand, player.Hotbar.SelectedIndex);
    }

    /// <summary>
    /// Hands the captain's own kit back in place of the lent one. What was put down since the
    /// picture was taken is recalled first - the lent things thrown down in the fight leave the
    /// world - but never coin: the purse was never pictured, so a pile poured out of it is the
    /// only place those coins are.
    /// </summary>
    public static void PutBack(Player player, KitSnapshot kit)
    {
        player.RecallPutDown(kit.Mark, withCoin: false);
        foreach (var (_, worn) in player.Equipment.Worn.ToList()) player.RelinquishItem(worn);
        for (int i = 0; i < Inventory.AddressableSlots; i++)
        {
            if (player.Inventory.At(i) is { } held) player.RelinquishItem(held);
        }
        // Fresh copies are placed, so the picture's own items never end up in play.
        for (int i = 0; i < kit.Bag.Length; i++)
        {
            if (kit.Bag[i] is { } then) player.Inventory.Place(i, then.Clone());
        }
        foreach (var piece in kit.Worn.Values) player.Equipment.Equip(piece.Clone());
        player.Hotbar.Select(kit.Selected);
        if (player.Inventory.At(kit.HandCell) is { } hand) player.Equipment.Equip(hand);
    }
}
