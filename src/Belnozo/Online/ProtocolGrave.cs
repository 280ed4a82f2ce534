using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>Graves on the wire: a player is told who died and roughly where, may ask for a grave
/// nearby, and is answered with how it went.</summary>
public static class GraveMsg
{
    public const Msg Loot = Msg.GraveLoot;
    public const Msg Result = Msg.GraveResult;
    public const Msg News = Msg.GraveNews;

    public const byte First = (byte)Msg.GraveLoot;
    /// <summary>
    /// Every id from GraveLoot through 19 is routed to the grave handlers.
    /// </summary>
    public const byte Last = 19;
    public const int MaxText = 120;
    public const int MaxNews = 64;

    /// <summary>
    /// KeepRadius sits 15 units beyond ShowRadius.
    /// </summary>
    public const float ShowRadius = 300f;
    public const float KeepRadius = 315f;

    /// <summary>The most of a player's graves the server will hold.</summary>
    public const int MaxGravesPerPlayer = 20;

    /// <summary>The most things one grave will hold.</summary>
    public const int MaxThingsInAGrave = 400;

    public static bool Handles(Msg msg) => (byte)msg is >= First and <= Last;
    /// <summary>
    /// Only the result and the news go to clients; GraveLoot is the sole message a player sends.
    /// </summary>
    public static bool ForClient(Msg msg) => msg == Msg.GraveResult || msg == Msg.GraveNews;
}

/// <summary>Ask for the things in one of a player's own graves. Whose it is comes from the
/// connection, so nothing in the message is a name or coordinates to be believed.</summary>
public struct GraveLoot
{
    public uint Seq;
    /// <summary>
    /// Id names a grave only. Ownership is checked against the connection, not taken from the
    /// message.
    /// </summary>
    public uint Id;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.GraveLoot);
        w.Put(Seq);
        w.Put(Id);
    }

    public static GraveLoot Read(NetDataReader r) => new() { Seq = r.GetUInt(), Id = r.GetUInt() };
}

/// <summary>How a request went, told to the one who asked.</summary>
public struct GraveResult
{
    public uint Seq;
    public uint Id;
    public GraveOutcome Outcome;
    public string Line;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.GraveResult);
        w.Put(Seq);
        w.Put(Id);
        w.Put((byte)Outcome);
        w.Put(Line ?? "");
    }

    public static GraveResult Read(NetDataReader r) => new()
    {
        Seq = r.GetUInt(), Id = r.GetUInt(), Outcome = (GraveOutcome)r.GetByte(), Line = r.GetString(GraveMsg.MaxText)
    };
}
