namespace Belnozo.Entities;

/// <summary>The way a creature shoots, where it has one.</summary>
public enum RangedStyle
{
    None,
    Bow,
    Musket,
    Spear,
}
