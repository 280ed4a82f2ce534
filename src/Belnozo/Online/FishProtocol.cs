/*
 * Byte-backed fishing codes: the host's answer kinds, a request's outcome from Done at zero, and
 * report kinds, each explicitly numbered.
 */
namespace Belnozo.Online;

public enum FishAnswerKind : byte
{
    Cast = 1,
    Strike = 2,
    Landed = 3,
    Ended = 4,
}

public enum FishOutcome : byte
{
    Done = 0,
    Refused = 1,
    TooSoon = 2,
    NoPole = 3,
    NoBait = 4,
    BagFull = 5,
    NotWater = 6,
    TooFast = 7,
    NotNow = 8,
}

public enum FishReportKind : byte
{
    Appeared = 1,
    Strike = 2,
    Landed = 3,
    Over = 4,
    Lure = 5,
}
