using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>
/// One line a player typed, asking to be delivered on a channel.
///
/// <b>C→S</b>, code 120. The sender is named by the host from the
/// connection, never by the client.
/// </summary>
public struct ChatSend
{
    public ChatChannel Channel;

    /// <summary>
    /// The whisper target's account key (ChatChannel.Whisper). Every other channel leaves it empty.
    /// </summary>
    public string Target;

    public string Text;

    public readonly void Write(NetDataWriter w)
    {
        // Code 120 leads the message, so the host can dispatch on it.
        w.Put((byte)120);
        w.Put((byte)Channel);
        w.Put(Target ?? "");
        // Null strings are written as "", so the reader always finds a string field.
        w.Put(Text ?? "");
    }

    /// <summary>
    /// The target is read at up to 64 characters and the text at MaxRead characters, so an
    /// oversized field is cut.
    /// </summary>
    public static ChatSend Read(NetDataReader r) => new()
    {
        Channel = (ChatChannel)r.GetByte(),
        Target = r.GetString(64),
        // Wide enough that a kept line, whose text the MaxRead clamp keeps
        // wider than the say bound, re-presents unclipped to the host.
        Text = r.GetString(ChatRules.MaxRead),
    };
}

/// <summary>
/// A kept line, or a flagged one, delivered.
///
/// <b>S→C</b>, code 121. From names the sender; receivers stamp the time
/// they have.
/// </summary>
public struct ChatLine
{
    public ChatChannel Channel;

    /// <summary>
    /// The sender's avatar NetId: how a receiver finds whom the line rides
    /// over; never shown. 0 when the sender is not resident on this client.
    /// </summary>
    public int FromNetId;

    public string From;

    /// <summary>Whisper only: the conversation partner's name, for the remote client's own thread. Empty otherwise.</summary>
    public string To;

    public string Text;

    public readonly void Write(NetDataWriter w)
    {
        // Code 121 leads the message; the field order that follows must match Read.
        w.Put((byte)121);
        w.Put((byte)Channel);
        // The NetId travels as a full int; 0 means the sender is not resident on this client.
        w.Put(FromNetId);
        w.Put(From ?? "");
        w.Put(To ?? "");
        w.Put(Text ?? "");
    }

    /// <summary>
    /// The text is read at up to 512 characters, wider than MaxRead.
    /// </summary>
    public static ChatLine Read(NetDataReader r) => new()
    {
        Channel = (ChatChannel)r.GetByte(),
        FromNetId = r.GetInt(),
        From = r.GetString(64),
        To = r.GetString(64),
        Text = r.GetString(512),
    };
}

/// <summary>
/// The quiet note that keeps nothing: rate-limited, an unknown face.
///
/// <b>S→C</b>, code 122.
/// </summary>
public struct ChatNote
{
    public ChatNoteKind Kind;

    public string Text;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)122);
        w.Put((byte)Kind);
        w.Put(Text ?? "");
    }

    /// <summary>
    /// The note text is read at up to 256 characters.
    /// </summary>
    public static ChatNote Read(NetDataReader r) => new() { Kind = (ChatNoteKind)r.GetByte(), Text = r.GetString(256) };
}
