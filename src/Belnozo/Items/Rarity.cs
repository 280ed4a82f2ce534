namespace Belnozo.Items;

/// <summary>An item's rarity, from the commonest up; loot rolls walk it by number.</summary>
public enum Rarity
{
    Common,
    Uncommon,
    Rare,
    Epic,
    Legendary,
}
