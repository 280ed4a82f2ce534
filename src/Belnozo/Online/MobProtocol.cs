/*
 * Mob message ids and tuning values, plus bit flags describing a mob, a hit and a pose; the ids
 * are casts into the shared Msg byte space.
 */
namespace Belnozo.Online;

public static class MobMsg
{
    public const Msg Appeared = (Msg)90;
    public const Msg Gone = (Msg)91;
    public const Msg Snapshot = (Msg)92;
    public const Msg Cleared = (Msg)93;
    public const Msg DropAppeared = (Msg)94;
    public const Msg DropGone = (Msg)95;

    /// <summary>
    /// The family owns ids 90 to 109 inclusive; only 90 to 95 are named, so 96 to 109 remain free
    /// within it.
    /// </summary>
    public const byte First = 90;
    public const byte Last = 109;

    /// <summary>
    /// LeaveRadius sits about 5 percent beyond InterestRadius, 192 times 1.05 giving roughly 201.6.
    /// </summary>
    public const float InterestRadius = 192f;
    public const float LeaveRadius = 201.59999f;
    public const double RefreshSeconds = 0.5;
}

[Flags]
public enum MobFlags : ushort
{
    None = 0,
    Boss = 1 << 0,
    Ally = 1 << 1,
    Summoned = 1 << 2,
    Settles = 1 << 3,
    Spared = 1 << 4,
    Unseen = 1 << 5,
    Defends = 1 << 6,
    Seated = 1 << 7,
    Folk = 1 << 8,
}

[Flags]
public enum MobHitFlags : byte
{
    None = 0,
    Crit = 1,
    Killed = 2,
    Finisher = 4,
    Shot = 8,
    Other = 16,
}

[Flags]
public enum MobPoseFlags : ushort
{
    None = 0,
    BlowDrawn = 1 << 0,
    Aiming = 1 << 1,
    OffHandFires = 1 << 2,
    Aloft = 1 << 3,
    Clip = 1 << 4,
    Leading = 1 << 5,
    Stunned = 1 << 6,
    Frightened = 1 << 7,
}
