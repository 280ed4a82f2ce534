namespace Belnozo.Items;

/// <summary>
/// A creature's or boss's special move. Stored by name (Mob.Abilities, the blueprints), so the
/// order here is only the order lists show them in.
/// </summary>
public enum MobSpecialAttack
{
    Charge,
    Leap,
    Whirlwind,
    Chains,
    BoulderHeave,
    GroundSlam,
    Fissure,
    Shackle,
    SummonKin,
    VenomSpit,
    Enrage,
    Regenerate,
    Burrow,
    Shriek,
    TailSwipe,
    VenomFall,
    TailWhack,
    Mend,
}
