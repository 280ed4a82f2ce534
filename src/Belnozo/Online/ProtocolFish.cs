using System;
using System.Numerics;
using LiteNetLib.Utils;
using Belnozo.World;

namespace Belnozo.Online;

/// <summary>Fishing. A catch is worked out where the water is, so it goes up and comes back; the
/// pond of a server is wherever the player cast, which is where fish are put.</summary>
public static class FishMsg
{
    public const Msg Cast = (Msg)220;
    public const Msg Report = (Msg)221;
    public const Msg Kitchen = (Msg)222;
    public const Msg Answer = (Msg)223;
    public const Msg Angler = (Msg)224;
    public const Msg KitchenResult = (Msg)225;
    public const Msg Next = (Msg)226;

    public const byte First = (byte)Cast;
    /// <summary>
    /// FishMsg.Handles covers every id from Cast through 229, including any unnamed ids in that
    /// range.
    /// </summary>
    public const byte Last = 229;
    public const int MaxText = 96;

    /// <summary>
    /// Range test on the raw id byte, so routing depends on the fish ids staying inside
    /// First..Last.
    /// </summary>
    public static bool Handles(Msg msg) => (byte)msg is >= First and <= Last;
}

/// <summary>A line on the water. Bait is a kind of fish there, checked against what can be eaten
/// there and held in the player's own store.</summary>
public struct FishCast
{
    public uint Seq;
    public byte Bait;
    public Vector3 Target;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)FishMsg.Cast);
        w.Put(Seq);
        w.Put(Bait);
        NetVectors.PutVector(w, Target);
    }

    public static FishCast Read(NetDataReader r) => new() { Seq = r.GetUInt(), Bait = r.GetByte(), Target = NetVectors.GetVector(r) };
}

/// <summary>The line, or the next of them.</summary>
public struct FishReport
{
    public uint Cast;
    public FishReportKind Kind;
    public Vector3 Lure;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)FishMsg.Report);
        w.Put(Cast);
        w.Put((byte)Kind);
        NetVectors.PutVector(w, Lure);
    }

    public static FishReport Read(NetDataReader r) =>
        new() { Cast = r.GetUInt(), Kind = (FishReportKind)r.GetByte(), Lure = NetVectors.GetVector(r) };
}

/// <summary>A fish asked for: nothing, a catch, a show, an escape, bait too small, or a kitchen's
/// gone. Everything the client can draw the catch from goes with it — the line may already be gone
/// by the time the answer comes.</summary>
public struct FishAnswer
{
    public uint Cast;
    public FishAnswerKind Kind;
    public FishOutcome Outcome;
    public byte Bait;
    public uint Seed;
    /// <summary>The server's portion of the catch: its id, xp and line. The client works what it can
    /// eat.</summary>
    public string Species;
    public int Xp;
    public string Line;
    /// <summary>Times in the picture.</summary>
    public float Wait;
    public float Approach;
    public byte Count;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)FishMsg.Answer);
        w.Put(Cast);
        w.Put((byte)Kind);
        w.Put((byte)Outcome);
        w.Put(Bait);
        w.Put(Seed);
        w.Put(Species ?? "");
        w.Put(Xp);
        w.Put(Line ?? "");
        w.Put(Wait);
        w.Put(Approach);
        w.Put(Count);
    }

    public static FishAnswer Read(NetDataReader r) => new()
    {
        Cast = r.GetUInt(), Kind = (FishAnswerKind)r.GetByte(), Outcome = (FishOutcome)r.GetByte(),
        Bait = r.GetByte(), Seed = r.GetUInt(),
        Species = r.GetString(FishMsg.MaxText), Xp = r.GetInt(), Line = r.GetString(FishMsg.MaxText),
        Wait = Timing(r.GetFloat()), Approach = Timing(r.GetFloat()), Count = Math.Min(r.GetByte(), (byte)2)
    };

    /// <summary>A client may time it the fish's way, or its own; a non-finite or negative time never
    /// reaches a timer.</summary>
    internal static float Timing(float seconds) =>
        !float.IsFinite(seconds) ? 0f : Math.Clamp(seconds, 0f, 30f);
}

/// <summary>The next fish: which, and the star — one message for every fish after the first.</summary>
public struct FishNext
{
    public uint Cast;
    public int Index;
    public string Species;
    public float Wait;
    public float Approach;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)FishMsg.Next);
        w.Put(Cast);
        w.Put(Index);
        w.Put(Species ?? "");
        w.Put(Wait);
        w.Put(Approach);
    }

    public static FishNext Read(NetDataReader r) => new()
    {
        Cast = r.GetUInt(), Index = r.GetInt(), Species = r.GetString(FishMsg.MaxText),
        Wait = FishAnswer.Timing(r.GetFloat()), Approach = FishAnswer.Timing(r.GetFloat())
    };
}

/// <summary>Who is on the water, where, and whether there is anything on the line.</summary>
public struct AnglerLine
{
    public int NetId;
    public AnglerState State;
    public Vector3 Lure;
    public byte Bait;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)FishMsg.Angler);
        w.Put(NetId);
        w.Put((byte)State);
        NetVectors.PutVector(w, Lure);
        w.Put(Bait);
    }

    public static AnglerLine Read(NetDataReader r) => new()
    {
        NetId = r.GetInt(), State = (AnglerState)r.GetByte(), Lure = NetVectors.GetVector(r), Bait = r.GetByte()
    };
}

/// <summary>Cooking, and putting a fish back in the sea.</summary>
public struct KitchenRequest
{
    public uint Seq;
    public KitchenKind Kind;
    public string Place;
    public string Id;
    public int Amount;

    /// <summary>
    /// An explicit constructor so that new() yields empty strings rather than null Place and Id.
    /// </summary>
    public KitchenRequest()
    {
        Place = "";
        Id = "";
    }

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)FishMsg.Kitchen);
        w.Put(Seq);
        w.Put((byte)Kind);
        w.Put(Place ?? "");
        w.Put(Id ?? "");
        w.Put(Amount);
    }

    public static KitchenRequest Read(NetDataReader r) => new()
    {
        Seq = r.GetUInt(), Kind = (KitchenKind)r.GetByte(),
        Place = r.GetString(FishMsg.MaxText), Id = r.GetString(FishMsg.MaxText), Amount = r.GetInt()
    };
}

/// <summary>A kitchen's answer.</summary>
public struct KitchenResult
{
    public uint Seq;
    public KitchenOutcome Outcome;
    public string Line;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)FishMsg.KitchenResult);
        w.Put(Seq);
        w.Put((byte)Outcome);
        w.Put(Line ?? "");
    }

    public static KitchenResult Read(NetDataReader r) => new()
    {
        Seq = r.GetUInt(), Outcome = (KitchenOutcome)r.GetByte(), Line = r.GetString(FishMsg.MaxText)
    };
}
