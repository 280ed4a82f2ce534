using Belnozo.Core;

namespace Belnozo.Items;

/// <summary>What a visual effect DOES, in words a player sees in their own
/// inventory, and how it is set on an item's
/// <see cref="ItemDefinition.VisualEffect"/>.</summary>
public static class WeaponEffects
{
    /// <summary>The short word the inventory button wears.</summary>
    public static string Display(WeaponEffect effect) => effect switch
    {
        WeaponEffect.BreakApart => "BREAK APART",
        WeaponEffect.PopBlocks => "POP BLOCKS",
        WeaponEffect.Burst => "BURST",
        _ => "NONE",
    };

    /// <summary>And the meaning, after the effect's name and a colon.</summary>
    public static string Describe(WeaponEffect effect) => effect switch
    {
        WeaponEffect.BreakApart =>
            "BREAK APART: AT REST - 5 S WITHOUT A SWING - TWO DIAGONAL GAPS " +
            "RUN UP AND DOWN THE BLADE, THE WEAPON TWO BLOCKS LONGER. THE HANDLE STAYS WHOLE.",
        WeaponEffect.PopBlocks =>
            "POP BLOCKS: AT REST, BLOCKS ALL OVER THE PIECE WIGGLE LOOSE AT RANDOM, FLY OFF, " +
            "SPIN ABOVE THE HOLE THEY LEFT, AND FLY BACK IN.",
        WeaponEffect.Burst =>
            "BURST: AT REST, EVERY BLOCK SPREADS A LITTLE APART FROM ITS NEIGHBOURS - AN " +
            "EXPLODED VIEW - HOLDS 1.5 S, CLOSES UP, AND AGAIN.",
        _ => "",
    };

    /// <summary>
    /// VisualEffect is a set of flags, so this is true if any bit of the given value is set. A
    /// combined value matches when it shares even one of its effects with the item.
    /// </summary>
    public static bool Has(ItemDefinition item, WeaponEffect effect)
        => (item.VisualEffect & effect) != 0;

    /// <summary>XOR one effect into the set.</summary>
    public static void Toggle(ItemDefinition item, WeaponEffect effect)
        => item.VisualEffect ^= effect;

    /// <summary>Every effect, in a fixed order.</summary>
    public static readonly WeaponEffect[] All =
    {
        WeaponEffect.BreakApart, WeaponEffect.PopBlocks, WeaponEffect.Burst,
    };

    /// <summary>What is offered on THIS item, in a fixed order so a grid of
    /// buttons keeps its pictures: a weapon with forged cells gets every
    /// effect, armour all but Break Apart, anything else none.</summary>
    public static WeaponEffect[] OfferedFor(ItemDefinition item)
        => item.Category switch
        {
            ItemCategory.Weapon when item.Forge?.Cells is { Count: > 0 } => All,
            ItemCategory.Armour => new[] { WeaponEffect.PopBlocks, WeaponEffect.Burst },
            _ => Array.Empty<WeaponEffect>(),
        };

    /// <summary>Whether any effect is offered on the item.</summary>
    public static bool CanWear(ItemDefinition item) => OfferedFor(item).Length > 0;
}
