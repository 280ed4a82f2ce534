namespace Belnozo.Entities;

/// <summary>
/// Where a creature stands in its state machine. Idle, Wander, Chase, Windup, Recover, Flee and Dead
/// are the states a creature walks through; the rest are other names the fights and the checks use
/// for the same moments, and <see cref="Mob.Update"/> handles each of them as the state it stands for.
/// </summary>
public enum MobState
{
    Idle,
    Wander,
    Chase,
    Windup,
    Recover,
    Flee,
    Dead,
    Attack,
    Attacking,
    Backoff,
    Channel,
    Chasing,
    Circle,
    Cooldown,
    Hunt,
    Lunge,
    Patrol,
    Prepare,
    Retreating,
    Seeking,
    Strafe,
    Strike,
    Striking,
    // The engaged moment the ranged fights read: the chase under another name.
    Aggro = Chase,
}
