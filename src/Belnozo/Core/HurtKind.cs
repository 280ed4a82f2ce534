namespace Belnozo.Core;

/// <summary>How a blow on a player was taken. Sent in the low seven bits of a cue's flags, so new
/// kinds go at the end.</summary>
public enum HurtKind : byte
{
    /// <summary>A wound.</summary>
    Hurt,
    /// <summary>A held block turned it.</summary>
    Blocked,
    /// <summary>A block on an empty bar: it let the blow through.</summary>
    BlockedDrained,
    /// <summary>A perfect block.</summary>
    Perfect,
    /// <summary>A perfect block that stunned the attacker.</summary>
    PerfectStunned,
    /// <summary>A shock from the sky.</summary>
    Shock,
    /// <summary>A hit with no weapon behind it.</summary>
    Plain,
}
