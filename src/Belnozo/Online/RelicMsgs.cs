/*
 * Defines the relic quest's wire structs: taking a relic at a position, the server's list of taken
 * keys, offering an ability at the altar, and the altar's answer. Each Write puts its RelicMsg id
 * byte first. Each Read starts after that byte, so the caller has to consume it. Every string is
 * read back with a fixed limit of 160.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>The relic-quest payloads: C->S, take the relic under this key at this spot.</summary>
public struct TakeRelic
{
    public string Key;
    public float X, Y, Z;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)RelicMsg.TakeRelic);
        w.Put(Key ?? "");
        // The position goes out as three floats after the key, and Read takes them back in X, Y, Z
        // order.
        w.Put(X); w.Put(Y); w.Put(Z);
    }

    public static TakeRelic Read(NetDataReader r) => new()
    {
        Key = r.GetString(160), X = r.GetFloat(), Y = r.GetFloat(), Z = r.GetFloat(),
    };
}

/// <summary>S->C: the answer to a take, with the keys taken (at most MaxKeys).</summary>
public struct RelicsTaken
{
    public bool Replace;
    public RelicOutcome Outcome;
    public string Line;
    public string[] Keys;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)RelicMsg.RelicsTaken);
        w.Put(Replace);
        w.Put((byte)Outcome);
        w.Put(Line ?? "");
        var keys = Keys ?? [];
        int n = Math.Min(keys.Length, MaxKeys);
        // The key count is a ushort rather than a byte because MaxKeys, 8192, is above 255. A
        // longer array is cut to its first 8192 keys.
        w.Put((ushort)n);
        for (int i = 0; i < n; i++) w.Put(keys[i] ?? "");
    }

    public static RelicsTaken Read(NetDataReader r)
    {
        // Read mirrors Write's order: the replace flag, the outcome byte, the line, then the count
        // and the keys.
        var msg = new RelicsTaken { Replace = r.GetBool(), Outcome = (RelicOutcome)r.GetByte(), Line = r.GetString(160) };
        int n = Math.Min((int)r.GetUShort(), MaxKeys);
        msg.Keys = new string[n];
        for (int i = 0; i < n; i++) msg.Keys[i] = r.GetString(160);
        return msg;
    }

    public const int MaxKeys = 8192;
}

/// <summary>C->S: offer an ability at the altar.</summary>
public struct OfferRelic
{
    public string Ability;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)RelicMsg.OfferRelic);
        w.Put(Ability ?? "");
    }

    public static OfferRelic Read(NetDataReader r) => new() { Ability = r.GetString(160) };
}

/// <summary>S->C: the altar's answer to an offer. Tier is sent as a byte.</summary>
public struct AltarAnswer
{
    public AltarOutcome Outcome;
    public string Ability;
    public int Tier;
    public string Line;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)RelicMsg.AltarAnswer);
        w.Put((byte)Outcome);
        w.Put(Ability ?? "");
        // Tier travels as one byte, so it is clamped first: 300 is sent as 255 and -1 as 0. Read
        // returns that byte as an int.
        w.Put((byte)Math.Clamp(Tier, 0, 255));
        w.Put(Line ?? "");
    }

    public static AltarAnswer Read(NetDataReader r) => new()
    {
        Outcome = (AltarOutcome)r.GetByte(), Ability = r.GetString(160), Tier = r.GetByte(),
        Line = r.GetString(160),
    };
}
