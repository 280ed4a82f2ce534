namespace Belnozo.Core;

/// <summary>
/// What came of a mayor's request at the desk: done, or why not. Carried on the wire as a
/// <see cref="Online.MayorWireOutcome"/> (Short goes as Purse, TooSoon as Cooldown); Waiting,
/// Spoiled and Nothing stay on this side of the wire.
/// </summary>
public enum MayorOutcome
{
    Done,
    Refused,
    Stale,
    NotNow,
    NotMayor,
    StoryTown,
    Short,
    Max,
    Unchanged,
    TooSoon,
    Suspended,
    Waiting,
    Spoiled,
    Nothing,
}
