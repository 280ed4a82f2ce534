namespace Belnozo.Core;

/// <summary>
/// The charged move a weapon class makes. Its position is its entry in every per-style array of
/// <see cref="CombatConfig"/> (chargeSeconds and the rest), so new styles go at the end; the heavy
/// styles are Axe and after.
/// </summary>
public enum ChargeStyle
{
    Dagger,
    ShortAxe,
    Sword,
    Spear,
    Axe,
    LongSword,
    Pickaxe,
}
