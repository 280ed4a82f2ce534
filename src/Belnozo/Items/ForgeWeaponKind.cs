namespace Belnozo.Items;

/// <summary>What the weapon bench is drawing; it fixes the canvas and the core.</summary>
public enum ForgeWeaponKind
{
    Sword,
    Axe,
    Bow,
    Musket,
    Shield,
    Pickaxe,
    Spear,
    Mace,
}
