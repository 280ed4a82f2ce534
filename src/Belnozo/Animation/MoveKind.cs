namespace Belnozo.Animation;

/// <summary>
/// The special move a clip plays, or None for an ordinary clip. Each name matches its
/// MobSpecialAttack (SpecialMoves.AttackFor turns one into the other).
/// </summary>
public enum MoveKind
{
    None,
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
}
