using System;
using System.Collections.Generic;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>
/// Everything a watcher needs to stand in front of the mayor's pedestal: who holds it,
/// who might, and how the last election ended. Built for one asker so that
/// <see cref="YourRank"/> can mean something; the leading names ride along so the plinths
/// can be set under the right faces.
/// </summary>
public struct PodiumIs
{
    public bool Found;

    public int TownX, TownZ;

    public string Town, Mayor;
    /// <summary>When the present mayor took the seat. Zero when there is none.</summary>
    public long MayorSince;

    public long NextElection;
    public long ServerNow;

    /// <summary>Best-first, capped at five on the wire.</summary>
    public List<PodiumRow> Top;

    /// <summary>The asker's own place on the ladder (<c>0</c> when unheard-of).</summary>
    public int YourRank;
    public int YourPoints;
    public int YourOverflow;
    public int YourPercent;
    public bool Reserved;

    // --- the brass plate ---
    public string LastKind, LastWinner, LastTied;
    public long   LastAt;
    public float  LastRoll;

    public PodiumIs()
    {
        Found = false;
        TownX = TownZ = 0;
        Town = Mayor = LastKind = LastWinner = LastTied = "";
        MayorSince = NextElection = ServerNow = 0;
        Top = new List<PodiumRow>();
        YourRank = YourPoints = YourOverflow = YourPercent = 0;
        Reserved = false;
        LastAt = 0;
        LastRoll = 0f;
    }

    /// <summary>
    /// Field order here must match Read exactly; the leading byte is the message id and is not read
    /// back by Read, so the caller consumes it before dispatching.
    /// </summary>
    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)215);
        w.Put(Found);
        w.Put(TownX);
        w.Put(TownZ);
        w.Put(Town ?? "");
        w.Put(Mayor ?? "");
        w.Put(MayorSince);
        w.Put(NextElection);
        w.Put(ServerNow);
        var top = Top ?? new List<PodiumRow>();
        // At most five rows are written, and the count fits a byte; a longer list is cut, not
        // rejected.
        int n = Math.Min(top.Count, 5);
        w.Put((byte)n);
        for (int k = 0; k < n; k++) top[k].Write(w);
        w.Put(YourRank);
        w.Put(YourPoints);
        w.Put(YourOverflow);
        w.Put(YourPercent);
        w.Put(Reserved);
        w.Put(LastKind ?? "");
        w.Put(LastWinner ?? "");
        w.Put(LastTied ?? "");
        w.Put(LastAt);
        w.Put(LastRoll);
    }

    public static PodiumIs Read(NetDataReader r)
    {
        // The parameterless constructor runs here, so Top starts as an empty list before rows are
        // added.
        var v = new PodiumIs
        {
            Found = r.GetBool(),
            TownX = r.GetInt(),
            TownZ = r.GetInt(),
            Town = r.GetString(96),
            Mayor = r.GetString(96),
            MayorSince = r.GetLong(),
            NextElection = r.GetLong(),
            ServerNow = r.GetLong(),
        };
        // The count is clamped again on reading, so a packet claiming more than five rows never
        // reads past them.
        int n = Math.Min((int)r.GetByte(), 5);
        for (int k = 0; k < n; k++) v.Top.Add(PodiumRow.Read(r));
        v.YourRank = r.GetInt();
        v.YourPoints = r.GetInt();
        v.YourOverflow = r.GetInt();
        v.YourPercent = r.GetInt();
        v.Reserved = r.GetBool();
        v.LastKind = r.GetString(96);
        v.LastWinner = r.GetString(96);
        // The tie list gets a larger cap than the other strings, since it can hold several names.
        v.LastTied = r.GetString(512);
        v.LastAt = r.GetLong();
        v.LastRoll = r.GetFloat();
        return v;
    }
}

/// <summary>
/// The outcome of one town request, carrying the sequence number it answers.
/// <see cref="Topic"/> says what <see cref="Kind"/> and <see cref="Outcome"/> mean.
/// </summary>
public struct TownResult
{
    public uint        Seq;
    public TownTopic   Topic;
    public byte        Kind;
    public TownOutcome Outcome;
    public int         X, Z;
    public string      Line;

    public readonly void Write(NetDataWriter w)
    {
        // Like every Write here, the id byte comes first and Read starts after it.
        w.Put((byte)216);
        w.Put(Seq);
        w.Put((byte)Topic);
        w.Put(Kind);
        w.Put((byte)Outcome);
        w.Put(X);
        w.Put(Z);
        w.Put(Line ?? "");
    }

    /// <summary>
    /// Topic and Outcome are cast from raw bytes without checking, so an unknown value arrives as
    /// an undefined enum member.
    /// </summary>
    public static TownResult Read(NetDataReader r) => new()
    {
        Seq = r.GetUInt(),
        Topic = (TownTopic)r.GetByte(),
        Kind = r.GetByte(),
        Outcome = (TownOutcome)r.GetByte(),
        X = r.GetInt(),
        Z = r.GetInt(),
        Line = r.GetString(96),
    };
}
