/*
 * Group wire codes: roster flags that combine as bits, commands, and note kinds.
 */
namespace Belnozo.Online;

/// <summary>Server-confirmed roster flags. Wire bytes.</summary>
[Flags]
public enum GroupFlags : byte
{
    None = 0,
    Dead = 1,
    OtherPhase = 2,
    Hidden = 4,
}

/// <summary>A group command.</summary>
public enum GroupCommandKind : byte
{
    Invite = 1,
    Accept = 2,
    Decline = 3,
    Leave = 4,
    Kick = 5,
    Promote = 6,
    /// <summary>
    /// Implicit values continue after Promote: FriendAdd is 7, FriendRemove 8, ListPlayers 9.
    /// </summary>
    FriendAdd,
    FriendRemove,
    ListPlayers,
}

public enum GroupNoteKind : byte
{
    Refused = 0,
    Info = 1,
}
