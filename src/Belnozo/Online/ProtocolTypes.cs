namespace Belnozo.Online;

/// <summary>Message ids on the wire.</summary>
public enum Msg : byte
{
    /// <summary>
    /// These ids share one byte space with the ranges in MobMsg (90–109), PoiMsg (160–169) and
    /// RelicMsg (60–63). A new id must stay outside those ranges.
    /// </summary>
    Welcome = 1,
    Character = 2,
    PlayerAppeared = 3,
    PlayerGone = 4,
    PlayerInfo = 5,
    Snapshot = 6,
    Clock = 7,
    Notice = 8,
    Teleported = 9,
    /// <summary>
    /// Ids from 64 upward start just past the relic range, which ends at 63.
    /// </summary>
    Inputs = 64,
    Look = 65,
    Phase = 66,
    Personal = 67,
    /// <summary>
    /// 110 is the first id past the mob range, which ends at 109.
    /// </summary>
    VoiceFrame = 110,
    VoiceFrom = 111,
    ChatSend = 120,
    ChatLine = 121,
    ChatNote = 122,
}

/// <summary>Why the host turned a connection away.</summary>
public enum RefuseReason : byte
{
    /// <summary>
    /// Zero is not a reason, so a zeroed byte never reads as a real refusal.
    /// </summary>
    BadRequest = 1,
    WrongVersion = 2,
    WrongRelease = 3,
    BadToken = 4,
    Banned = 5,
    Full = 6,
    Kicked = 7,
    SignedInElsewhere = 8,
    Restarting = 9,
}

public enum NoticeKind : byte
{
    Info = 0,
    Warning = 1,
    Gamemaker = 2,
    Restarting = 3,
}

/// <summary>
/// Bit flags: one player can be Friend, Grouped and YourGroup at once (value 7).
/// </summary>
[Flags]
public enum PlayerFlags : byte
{
    None = 0,
    Friend = 1,
    Grouped = 2,
    YourGroup = 4,
    Self = 8,
}

/// <summary>
/// Bit flags. All seven bits in use add up to 127, which leaves only the top bit of the byte free.
/// </summary>
[Flags]
public enum PoseFlags : byte
{
    None = 0,
    Dead = 1,
    Stowed = 2,
    Phased = 4,
    Fighting = 8,
    Riding = 16,
    Underground = 32,
    Spinning = 64,
}

/// <summary>
/// This enum is int-backed, unlike the wire enums around it.
/// </summary>
public enum IdentityState
{
    Missing = 0,
    Ready = 1,
    Unreadable = 2,
}

public enum SpawnKind : byte
{
    Bed = 0,
    Wren = 1,
    Wagon = 2,
}
