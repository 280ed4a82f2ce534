using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnozo.Items;

/// <summary>
/// An alternative search criterion for a lootbox: a weapon or armour class, not a name.
///
/// Aliases map the words players type onto a class, so MUSKET, FIREARM and GUN
/// all mean a musket. Used in <see cref="LootGenerator.Roll"/>.
/// </summary>
public static class LootCategories
{
    /// <summary>One per weapon or armour class.</summary>
    private static readonly (string name, ForgeWeaponKind? kind, ArmourPieceKind? piece)[] Table =
    [
        ("SWORD", ForgeWeaponKind.Sword, null), ("AXE", ForgeWeaponKind.Axe, null),
        ("SPEAR", ForgeWeaponKind.Spear, null), ("BOW", ForgeWeaponKind.Bow, null),
        ("MUSKET", ForgeWeaponKind.Musket, null), ("HELM", null, ArmourPieceKind.Helmet),
        ("CHESTPIECE", null, ArmourPieceKind.Chest), ("LEGGARDS", null, ArmourPieceKind.Legs),
        ("BOOTS", null, ArmourPieceKind.Boots),
    ];

    /// <summary>The words a lad actually types, mapped onto what is forgeable.</summary>
    private static readonly (string alias, string name)[] Aliases =
    [
        ("FIREARM", "MUSKET"), ("GUN", "MUSKET"), ("HELMET", "HELM"), ("CHEST", "CHESTPIECE"),
        ("LEGS", "LEGGARDS"), ("LEGGINGS", "LEGGARDS"), ("BOOT", "BOOTS"),
    ];

    /// <summary>
    /// Only canonical class names; aliases are accepted by Known but not listed.
    /// </summary>
    public static IReadOnlyList<string> Names { get; } = [.. Table.Select(e => e.name)];

    public static bool Known(string name) => IndexOf(name) >= 0;

    /// <summary>Whether an item is that criterion at all.</summary>
    public static bool Holds(string name, ItemDefinition item)
    {
        // Unknown words, aliases included after resolution fail, match no item.
        int index = IndexOf(name);
        if (index < 0)
        {
            return false;
        }

        // Each row sets exactly one of kind and piece; the weapon check runs first.
        var (_, kind, piece) = Table[index];
        // Both maces and spears satisfy SPEAR; there is no way to ask for maces alone.
        if (kind is { } weapon)
        {
            // a mace counts as a spear
            var headed = item.Forge is { } forge && Normalise(forge.Kind) == weapon;
            return headed;
        }
        // Armour compares the piece directly, with no normalising.
        if (piece is { } part)
        {
            return item.ArmourForge is { } wearing && wearing.Kind == part;
        }

        return false;
    }

    private static ForgeWeaponKind Normalise(ForgeWeaponKind kind)
    {
        if (kind == ForgeWeaponKind.Mace)
        {
            return ForgeWeaponKind.Spear;
        }

        return kind;
    }

    /// <summary>
    /// Canonical names are checked before aliases, so an alias equal to a name would never be
    /// reached. Returns the Table index or -1.
    /// </summary>
    private static int IndexOf(string name)
    {
        for (var i = 0; i < Table.Length; i++)
        {
            if (string.Equals(Table[i].name, name, StringComparison.OrdinalIgnoreCase))
            {
                return i;
            }
        }

        // An alias whose target is missing from Table falls through to the remaining aliases and
        // then to -1.
        foreach (var (alias, target) in Aliases)
        {
            if (string.Equals(alias, name, StringComparison.OrdinalIgnoreCase))
            {
                for (var i = 0; i < Table.Length; i++)
                {
                    if (string.Equals(Table[i].name, target, StringComparison.OrdinalIgnoreCase))
                    {
                        return i;
                    }
                }
            }
        }

        return -1;
    }
}
