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
    Backoff,
    Cooldown,
    Hunt,
    Lunge,
    Patrol,
    Retreating,
    Seeking,
    Strafe,
    Striking,
    // The engaged moment the ranged fights read: the chase under another name.
    Aggro = Chase,
    // The fight's three moments - the chase, the windup, the recovery - under the other names the
    // puppets' music and the checks read them by.
    Chasing = Chase,
    Prepare = Chase,
    Attacking = Windup,
    Channel = Windup,
    Strike = Windup,
    Circle = Recover,
}
