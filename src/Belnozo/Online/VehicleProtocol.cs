namespace Belnozo.Online;

/// <summary>The host's answers to vehicle requests.</summary>
public enum VehicleAnswerKind : byte
{
    /// <summary>
    /// Refused is one of the answer kinds, not a separate message.
    /// </summary>
    Mounted = 1,
    Dismounted = 2,
    Summoned = 3,
    PutAway = 4,
    Ejected = 5,
    Refused = 6,
}

/// <summary>What a player asked a vehicle to do (<see cref="VehicleAnswerKind"/> is the reply's shape).</summary>
public enum VehicleAsk : byte
{
    /// <summary>
    /// A request can use only these three values. Answers such as PutAway or Ejected come from the
    /// host alone.
    /// </summary>
    Mount = 1,
    Dismount = 2,
    Summon = 3,
}

/// <summary>
/// All eight bits are used, so a new flag needs a wider type.
/// </summary>
[Flags]
public enum VehicleFlags : byte
{
    None = 0,
    Ridden = 1 << 0,
    Afloat = 1 << 1,
    Aground = 1 << 2,
    Airborne = 1 << 3,
    Stalled = 1 << 4,
    Mine = 1 << 5,
    Fresh = 1 << 6,
    Burning = 1 << 7,
}

/// <summary>
/// Zero is OutOfReach, so a default value reads as out of reach.
/// </summary>
public enum VehicleGoneReason : byte
{
    OutOfReach = 0,
    PutAway = 1,
    Removed = 2,
}
