namespace Belnozo.Items;

/// <summary>The blueprints a kill can drop: the weapons first (up to the musket), then armour.</summary>
public enum BlueprintKind
{
    Sword,
    Axe,
    Spear,
    Bow,
    Musket,
    Helmet,
    Chest,
    Legs,
    Boots,
}
