namespace Belnozo.Items;

/// <summary>A lasting condition laid on a fighter by <see cref="ICombatTarget.AddStatus"/>.</summary>
public enum StatusKind
{
    Enraged,
    Slowed,
    Poisoned,
    Burning,
    Digesting,
    Skeletal,
    Bleed,
    Burn,
    Chill,
}
