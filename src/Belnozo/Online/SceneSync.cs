using System.Numerics;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// The server decides what is near; the joiner simulates from that onward.
public struct SceneLeave
{
    /// Who walked.
    public ushort Seq;
    public Vector3 Feet;
    public float Facing;
    public uint FrameSeq;

    /// <summary>
    /// The field order here is the wire order, and Read takes them back in the same sequence after
    /// the message byte has been consumed by the caller.
    /// </summary>
    public readonly void Write(NetDataWriter w)
    { w.Put((byte)Msg.SceneLeave); w.Put(Seq); NetVectors.PutVector(w, Feet); w.Put(Facing); w.Put(FrameSeq); }

    /// <summary>
    /// Expects the type byte already read; reading it again here would shift every field by one
    /// byte.
    /// </summary>
    public static SceneLeave Read(NetDataReader r)
        => new() { Seq = r.GetUShort(), Feet = NetVectors.GetVector(r), Facing = r.GetFloat(), FrameSeq = r.GetUInt() };
}

/// Where a sim sheep is, five times a second: who, and where the flock says it is.
public struct ScenePos
{
    public ushort Seq;
    public Vector3 Feet;

    /// <summary>
    /// Only the sequence and feet go out, so a position update costs a type byte, a ushort and one
    /// vector.
    /// </summary>
    public readonly void Write(NetDataWriter w)
    { w.Put((byte)Msg.ScenePos); w.Put(Seq); NetVectors.PutVector(w, Feet); }

    public static ScenePos Read(NetDataReader r)
        => new() { Seq = r.GetUShort(), Feet = NetVectors.GetVector(r) };
}

/// A quest beat earned on the host's clock, reported up so the story is server truth.
public struct QuestReport
{
    public StoryKind Kind;
    public string Quest;
    public string Objective;
    public byte Index;
    public bool Held;
    public Vector3 Feet;

    public readonly void Write(NetDataWriter w)
    {
        // Kind travels as a single byte, so StoryKind values must stay within 0 to 255 or they
        // wrap on the wire.
        w.Put((byte)Msg.QuestReport);
        w.Put((byte)Kind);
        // Null text is sent as an empty string, so a reader never sees null and cannot tell the
        // two apart.
        w.Put(Quest ?? ""); w.Put(Objective ?? "");
        w.Put(Index); w.Put(Held);
        NetVectors.PutVector(w, Feet);
    }

    /// <summary>
    /// Both strings are capped at 48 characters on read; longer text written by Write is cut to
    /// that limit by the reader.
    /// </summary>
    public static QuestReport Read(NetDataReader r) => new()
    {
        Kind = (StoryKind)r.GetByte(), Quest = r.GetString(48), Objective = r.GetString(48),
        Index = r.GetByte(), Held = r.GetBool(), Feet = NetVectors.GetVector(r),
    };
}

/// A caller suspended on the story, answered.
public struct StoryAnswer
{
    public StoryAnswers About;
    public StoryVerdict Verdict;
    public ushort Seq;
    public string Name;
    public string Objective;
    public Vector3 Feet;

    public readonly void Write(NetDataWriter w)
    {
        // About and Verdict are each narrowed to one byte, so both enums must fit in 0 to 255.
        w.Put((byte)Msg.StoryAnswer);
        w.Put((byte)About); w.Put((byte)Verdict);
        w.Put(Seq);
        w.Put(Name ?? ""); w.Put(Objective ?? "");
        NetVectors.PutVector(w, Feet);
    }

    public static StoryAnswer Read(NetDataReader r) => new()
    {
        About = (StoryAnswers)r.GetByte(), Verdict = (StoryVerdict)r.GetByte(), Seq = r.GetUShort(),
        Name = r.GetString(48), Objective = r.GetString(48),
        Feet = NetVectors.GetVector(r),
    };
}
