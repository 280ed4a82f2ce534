namespace Belnozo.Online;

/// <summary>Which lane a chat line travels in. Bytes on the wire.</summary>
public enum ChatChannel : byte
{
    /// <summary>
    /// These values are sent as bytes. Renumbering breaks peers that still use the old numbers.
    /// </summary>
    World = 0,
    Say = 1,
    Group = 2,
    Whisper = 3,
}

public enum ChatNoteKind : byte
{
    /// <summary>
    /// Zero is a refusal, so a default-initialised note reads as refused, not as info.
    /// </summary>
    Refused = 0,
    Info = 1,
    /// <summary>A question put to the player, shown in the chat's question tone.</summary>
    Question = 2,
}
