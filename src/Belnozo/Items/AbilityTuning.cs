namespace Belnozo.Items;

/// <summary>
/// One boss's dials on one special attack, kept by the attack's name. Damage is a multiplier;
/// a cooldown, duration, slow or radius of 0 means the move's own value.
/// </summary>
public sealed class AbilityTuning
{
    /// <summary>The move's level; only moves with more than one level read it.</summary>
    public int Level { get; set; } = 1;
    public float Damage { get; set; } = 1f;
    /// <summary>Seconds between casts.</summary>
    public float Cooldown { get; set; }
    /// <summary>Seconds the move's effect lasts.</summary>
    public float Duration { get; set; }
    /// <summary>The share of their pace a slowed target loses.</summary>
    public float Speed { get; set; }
    /// <summary>Metres the move reaches.</summary>
    public float Radius { get; set; }
}
