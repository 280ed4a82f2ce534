/*
 * Byte-backed codes for world-edit requests, what comes of them, and what a gather targets, each
 * explicitly numbered.
 */
namespace Belnozo.Online;

public enum EditRequest : byte
{
    Door = 0,
    Gather = 1,
    Unstuck = 2,
}

public enum EditOutcome : byte
{
    Done = 0,
    OutOfReach = 1,
    NotThere = 2,
    Worked = 3,
    BagFull = 4,
    InTheWay = 5,
    Cooldown = 6,
    NowhereClear = 7,
    Dead = 8,
    Blocked = 9,
}

public enum GatherKind : byte
{
    Block = 0,
    Pit = 1,
}
