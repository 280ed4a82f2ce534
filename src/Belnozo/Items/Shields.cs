using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Core;

namespace Belnozo.Items;

/// <summary>Shield rules: recognising a shield, pairing it with a one-handed weapon, and the
/// share of a hit it blocks. A shield's block measure is its <c>Block</c> stat (the share of a
/// hit it negates).</summary>
public static class Shields
{
    /// <summary>The card's action line: the hold-to-block hint followed by the pairing hint.</summary>
    public const string CardHint = "HOLD TO BLOCK - OR DRAG ONTO A ONE-HANDED SWORD OR AXE";

    /// <summary>The stat lines a forged shield carries, in order: Block, wear readiness and Weight.</summary>
    public static readonly StatKind[] OwnStats = [StatKind.Block, StatKind.Durability, StatKind.Weight];

    /// <summary>
    /// A bare shield has no pair of its own; once it rides in a weapon's pair, the weapon is what
    /// the hand holds and this returns false for it.
    /// </summary>
    public static bool IsShield(ItemDefinition item)
        => item is { Category: ItemCategory.Weapon, Archetype: Archetype.Shield, Pair: null };

    /// <summary>The shield riding in a weapon's pair, or null for anything else (including a
    /// weapon paired with a second weapon).</summary>
    public static ItemDefinition? ShieldOf(ItemDefinition? item)
        => item?.Pair?.Left is { Archetype: Archetype.Shield } shield ? shield : null;

    /// <summary>
    /// True only for a weapon whose pair's left half is a shield, so a weapon paired with a second
    /// weapon does not count.
    /// </summary>
    public static bool Carries(ItemDefinition? item) => ShieldOf(item) is not null;

    /// <summary>The shield a held item brings: itself for a bare shield, its pair's for a
    /// weapon that carries one, else null.</summary>
    public static ItemDefinition? CarriedBy(ItemDefinition? held)
        => IsShield(held) ? held : ShieldOf(held);

    /// <summary>The half of a held item that strikes: a weapon, the weapon of a weapon+shield
    /// pair, or null when the hand holds only a shield.</summary>
    public static ItemDefinition? Striking(ItemDefinition? held)
        => held is { Category: ItemCategory.Weapon } && !IsShield(held) ? held : null;

    /// <summary>Whether a shield may be dragged onto <paramref name="weapon"/>: an unpaired,
    /// non-quest, non-stackable sword or axe that is not carried on the back and is not a
    /// micro-blade.</summary>
    public static bool Takes(ItemDefinition? weapon)
        => weapon is { Category: ItemCategory.Weapon, Pair: null, Quest: false, Stackable: false }
            /// <summary>
            /// Only swords and axes take a shield; back-carried weapons and micro-blades are
            /// refused even when otherwise eligible.
            /// </summary>
            and ({ Archetype: Archetype.Sword } or { Archetype: Archetype.Axe })
            && Sheaths.SlotFor(weapon) != SheathSlot.Back
            && DualPairs.MicroFamily(weapon) == BladeFamily.None;

    /// <summary>May shield <paramref name="shield"/> be paired? Quest items and stackables may not.</summary>
    public static bool Joinable(ItemDefinition? shield)
        => IsShield(shield) && shield is { Quest: false, Stackable: false };

    /// <summary>Whether <paramref name="target"/> (the card the drag started on) and the
    /// dragged card pair: shield onto weapon or weapon onto shield.</summary>
    public static bool CanJoin(ItemDefinition? target, ItemDefinition? dragged)
        => target is not null && dragged is not null && !ReferenceEquals(target, dragged)
        && (Joinable(dragged) && Takes(target) || Joinable(target) && Takes(dragged));

    /// <summary>The pair as weapon and shield, whichever card was dragged over the other.</summary>
    public static (ItemDefinition Weapon, ItemDefinition Shield) Ordered(
        ItemDefinition target, ItemDefinition dragged)
        => IsShield(dragged) ? (target, dragged) : (dragged, target);

    /// <summary>The tuning's shield block share, clamped to the Block stat's range.</summary>
    public static float BlockOf(CombatConfig tuning)
        => Math.Clamp(tuning.ShieldBlock, 0f, StatCatalog.MetaFor(StatKind.Block).Max);

    /// <summary>The share of a hit the guard mitigates while holding <paramref name="held"/>:
    /// the Block of the shield it brings, or the shared constant when it brings none.</summary>
    public static float GuardShare(ItemDefinition held, CombatConfig tuning)
        => CarriedBy(held) is { } shield ? Math.Clamp(shield.Stat(StatKind.Block), 0f, 1f) : tuning.BlockMitigation;

    /// <summary>Whether a shield shows this stat line.</summary>
    public static bool ShowsStat(StatKind kind) => OwnStats.Contains(kind)
        || kind is StatKind.Block or StatKind.Durability or StatKind.Weight;

    /// <summary>A new forged shield with a placeholder name and each of its own stats set to zero.</summary>
    public static ItemDefinition NewShield()
    {
        // The empty Id and the placeholder name are set here; nothing in this method assigns
        // another.
        var shield = new ItemDefinition
        {
            Id = "", Name = "Forged Shield",
            Category = ItemCategory.Weapon, Archetype = Archetype.Shield, Slot = EquipSlot.MainHand,
        };
        // Every own stat starts at zero so the card shows all three lines from the start, in the
        // order of OwnStats.
        foreach (var kind in OwnStats) shield.Stats[kind.ToString()] = 0;
        // Resolve runs after the stats are filled so that it sees the zeroed lines.
        shield.Resolve();
        return shield;
    }

    /// <summary>Removes every stat line a shield does not show and that is not pinned, then
    /// re-resolves the shield.</summary>
    public static void Settle(ItemDefinition shield)
    {
        // The keys are copied first because entries are removed while looping; removing from the
        // dictionary while enumerating it directly would throw.
        foreach (var name in shield.Stats.Keys.ToList())
            if (Enum.TryParse<StatKind>(name, out var kind) && !ShowsStat(kind) && !shield.IsPinned(kind)) shield.Stats.Remove(name);
        shield.Resolve();
    }

    /// <summary>The weapon's archetype word beside the shield's, for the card's context line
    /// ("SWORD AND SHIELD").</summary>
    public static string KindOfPair(ItemDefinition weapon)
        => Archetypes.DisplayName(weapon.Archetype).ToUpperInvariant() + " AND SHIELD";
}
