using System.Numerics;

namespace Belnozo.Items;

/// <summary>
/// One blow on its way to a target, handed to the weapon's effects before and after the damage
/// is dealt: the effects read it and may raise the multiplier.
/// </summary>
public sealed class HitContext
{
    public ICombatTarget? Attacker { get; set; }
    public ICombatTarget? Target { get; set; }
    /// <summary>From the attacker to the target, normalised.</summary>
    public Vector3 Direction { get; set; }
    /// <summary>The other targets an effect may spread to.</summary>
    public List<ICombatTarget> NearbyTargets { get; set; } = new();
    public float BaseDamage { get; set; }
    public bool IsCritical { get; set; }
    public float DamageMultiplier { get; set; } = 1f;

    /// <summary>What lands: the base damage times every multiplier laid on so far.</summary>
    public float FinalDamage => BaseDamage * DamageMultiplier;
}
