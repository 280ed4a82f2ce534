/*
 * Mayor request kinds, combinable edit flags and the outcome codes the host sends back.
 */
namespace Belnozo.Online;

public enum MayorAskKind : byte
{
    View = 1,
    Judge = 2,
    Commit = 3,
    BuyTier = 4,
    Collect = 5,
}

/// <summary>
/// Bits, so Replace and Remove can be set together, giving 3.
/// </summary>
[Flags]
public enum MayorEditFlags : byte
{
    None = 0,
    Replace = 1,
    Remove = 2,
}

public enum MayorWireOutcome : byte
{
    Done = 0,
    Refused = 1,
    Stale = 2,
    NotNow = 3,
    NotMayor = 4,
    StoryTown = 5,
    Purse = 6,
    Max = 7,
    Unchanged = 8,
    Cooldown = 9,
    Suspended = 10,
    NotThere = 11,
    TooFast = 12,
    Unreadable = 13,
}
