using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The pure rules of what a settler wears and wields, and what that makes of them in a fight.
/// </summary>
public static class SettlerGear
{
    public static readonly EquipSlot[] Slots =
    {
        EquipSlot.Head, EquipSlot.Chest, EquipSlot.Legs, EquipSlot.Feet, EquipSlot.MainHand,
    };

    /// <summary>
    /// Armour fits only slots one to four. Weapons with archetype three or lower, or greatswords,
    /// take the main hand, and anything else fits nowhere.
    /// </summary>
    public static EquipSlot? SlotFor(ItemDefinition item) =>
        item.Category == ItemCategory.Armour && (int)item.Slot is >= 1 and <= 4 ? item.Slot
        : item.Category == ItemCategory.Weapon && ((int)item.Archetype <= 3 || item.Archetype == Archetype.Greatsword)
            ? EquipSlot.MainHand
            : null;

    public static float Worth(ItemDefinition item) => item.Category == ItemCategory.Armour
        ? item.Stat(StatKind.Armour) : item.Stat(StatKind.Damage);

    /// <summary>The armour total that doubles a settler's health.</summary>
    public const float ArmourToDouble = 40;

    /// <summary>The weapon damage that doubles the force of a settler's blow.</summary>
    public const float DamageToDouble = 15;

    /// <summary>
    /// Armour from every worn slot except the main hand is summed, and a negative total counts as
    /// zero, so health never drops below its base. For example, 20 armour gives 1 + 20 / 40 = 1.5.
    /// </summary>
    public static float HealthFactor(Equipment worn) => 1
        + MathF.Max(0, SlotsWorn(worn).Where(i => i.Item1 != EquipSlot.MainHand).Sum(i => i.Item2.Stat(StatKind.Armour))) / ArmourToDouble;

    public static float BlowFactor(Equipment worn)
    {
        var weapon = worn.MainHand;
        // A main-hand item that SlotFor would not place there leaves the blow unchanged. Otherwise
        // 30 damage gives 1 + 30 / 15 = 3.
        return weapon is null || SlotFor(weapon) != EquipSlot.MainHand ? 1
            : 1 + MathF.Max(0, weapon.Stat(StatKind.Damage)) / DamageToDouble;
    }

    /// <summary>What a settler is carrying, head first.</summary>
    public static List<string> IdsOf(Equipment worn) => SlotsWorn(worn)
        .OrderBy(i => Array.IndexOf(Slots, i.Item1)).Select(i => i.Item2.Id).ToList();

    /// <summary>
    /// Entries whose slot is not listed in Slots are dropped.
    /// </summary>
    private static IEnumerable<(EquipSlot, ItemDefinition)> SlotsWorn(Equipment worn) =>
        worn.Worn.Where(w => Array.IndexOf(Slots, w.Item1) >= 0);
}
