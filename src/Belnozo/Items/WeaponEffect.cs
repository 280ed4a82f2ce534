namespace Belnozo.Items;

/// <summary>What a weapon does to the blocks it strikes; the effects combine.</summary>
[Flags]
public enum WeaponEffect
{
    None = 0,
    BreakApart = 1,
    PopBlocks = 2,
    Burst = 4,
}
