using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The weapon a spawner's or a boss's card puts in the creature's hand: the roster it is chosen
/// from, the step through it, and how the choice reads on the card.
/// </summary>
public static class CardWeapons
{
    /// <summary>Every weapon in the catalogue, by name.</summary>
    public static List<ItemDefinition> Roster(ItemDatabase items) =>
        items.Weapons.OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase).ThenBy(i => i.Id, StringComparer.Ordinal).ToList();

    /// <summary>The creature's own design, where the mob library holds one.</summary>
    public static MobBlueprint? Design(MobDatabase mobs, string mob) => mobs.Find(mob);

    /// <summary>Whether the creature has a hand to hold a weapon in.</summary>
    public static bool CanHold(MobBlueprint? design) => design is { Hands.Count: > 0 };

    /// <summary>Steps the card's weapon through the roster and round to none, which leaves the
    /// creature as designed.</summary>
    public static void Walk(ItemDatabase items, MobStatOverride card, int step)
    {
        var weapons = Roster(items);
        if (weapons.Count == 0) return;
        string? id = card.WeaponItemId;
        // Slot 0 is the design's own weapon and the roster follows from slot 1; an id not on the
        // roster reads as slot 0.
        int at = string.IsNullOrEmpty(id) ? 0 : weapons.FindIndex(i => string.Equals(i.Id, id, StringComparison.OrdinalIgnoreCase)) + 1;
        int slots = weapons.Count + 1;
        at = ((at + step) % slots + slots) % slots;
        card.WeaponItemId = at == 0 ? null : weapons[at - 1].Id;
    }

    /// <summary>What the card says the creature holds: the card's own weapon, or the design's.</summary>
    public static string Label(ItemDatabase items, MobStatOverride card, MobBlueprint? design)
    {
        string? carried = card.WeaponItemId;
        if (!string.IsNullOrEmpty(carried)) return Cut(items.Find(carried)?.Name ?? carried);
        string? own = design?.WeaponItemId;
        if (string.IsNullOrEmpty(own)) return "NOTHING";
        return items.Find(own) is { } item ? "AS DESIGNED - " + Cut(item.Name) : "AS DESIGNED";
    }

    private static string Cut(string name) => (name.Length <= 16 ? name : name[..16]).ToUpperInvariant();
}
