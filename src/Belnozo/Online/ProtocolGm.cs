using System;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>The game master's messages: who may be one, who is playing, what a kind of thing is
/// called and where to get one, and doing it.</summary>
public static class GmMsg
{
    public const Msg Grant = Msg.GmGrant;
    public const Msg Ask = Msg.GmAsk;
    public const Msg Players = Msg.GmPlayers;
    public const Msg Options = Msg.GmOptions;
    public const Msg Send = Msg.GmSend;
    public const Msg Start = Msg.GmStart;
    public const Msg Mute = Msg.GmMute;
    public const Msg Result = Msg.GmResult;

    public const byte First = (byte)Msg.GmGrant;
    /// <summary>
    /// Every id from GmGrant through 149 is routed as a game-master message.
    /// </summary>
    public const byte Last = 149;
    public const int MaxName = 32;
    public const int MaxId = 96;
    public const int MaxText = 200;
    public const int MaxPlayers = 512;
    public const int MaxKinds = 16;
    public const int MaxEntries = 2048;

    public static bool Handles(Msg msg) => (byte)msg is >= First and <= Last;

    /// <summary>Grant, player list, options and results go from the server; the rest come from the
    /// players.</summary>
    public static bool ForClient(Msg msg) =>
        msg == Msg.GmGrant || msg == Msg.GmPlayers || msg == Msg.GmOptions || msg == Msg.GmResult;
}

/// <summary>Whether the one who asked may be one.</summary>
public struct GmGrant
{
    public bool Gamemaker;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.GmGrant);
        w.Put(Gamemaker);
    }

    public static GmGrant Read(NetDataReader r) => new() { Gamemaker = r.GetBool() };
}

/// <summary>Show the list, say what happened to a player already off it, or show the menus.</summary>
public struct GmAsk
{
    public GmAskKind Kind;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.GmAsk);
        w.Put((byte)Kind);
    }

    public static GmAsk Read(NetDataReader r) => new() { Kind = (GmAskKind)r.GetByte() };
}

/// <summary>One of the currently online players; <see cref="You"/> and <see cref="Playing"/> mark
/// the asker when you ask.</summary>
public struct GmPlayer
{
    public string Name;
    public int Level, X, Y, Z;
    public string Phase;
    public short PingMs;
    public bool Alive, VoiceMuted, You, Playing;

    public readonly void Write(NetDataWriter w)
    {
        w.Put(Name ?? "");
        w.Put(Level);
        w.Put(X);
        w.Put(Y);
        w.Put(Z);
        w.Put(Phase ?? "");
        w.Put(PingMs);
        w.Put(Alive);
        w.Put(VoiceMuted);
        w.Put(You);
        w.Put(Playing);
    }

    public static GmPlayer Read(NetDataReader r) => new()
    {
        Name = r.GetString(GmMsg.MaxName), Level = r.GetInt(), X = r.GetInt(), Y = r.GetInt(), Z = r.GetInt(),
        Phase = r.GetString(GmMsg.MaxName), PingMs = r.GetShort(), Alive = r.GetBool(), VoiceMuted = r.GetBool(),
        You = r.GetBool(), Playing = r.GetBool()
    };
}

public struct GmPlayerList
{
    public List<GmPlayer> Players;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.GmPlayers);
        // At most 512 players are written, the same limit Read rejects above.
        var count = System.Math.Min(Players.Count, GmMsg.MaxPlayers);
        w.Put((ushort)count);
        for (var i = 0; i < count; i++) Players[i].Write(w);
    }

    public static GmPlayerList Read(NetDataReader r)
    {
        var count = r.GetUShort();
        if (count > GmMsg.MaxPlayers)
            throw new System.IO.InvalidDataException($"{count} players in a list (at most {GmMsg.MaxPlayers}).");
        var players = new List<GmPlayer>(count);
        for (var i = 0; i < count; i++) players.Add(GmPlayer.Read(r));
        return new GmPlayerList { Players = players };
    }
}

/// <summary>One thing in the kind it belongs to. Items say what to give them out with, recipes how
/// to cook them.</summary>
public readonly record struct GmEntry(string Id, string Name, string Detail);

/// <summary>One kind of thing, as the game holds it: where it lives, what its buttons are called,
/// what it has.</summary>
public sealed class GmKind
{
    public bool Online;
    public string Kind = "", Label = "", Button = "", Note = "";
    public List<GmEntry> Entries = new();
}

public struct GmOptions
{
    public List<GmKind> Kinds;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.GmOptions);
        // The total is kept whole: kinds go from the front, and the entries with them, until it is
        // full. An overflow would send the catalogue badly wrong — the second kind's entries land on
        // the third count.
        w.Put((byte)System.Math.Min(Kinds.Count, GmMsg.MaxKinds));
        // A single budget of 2048 entries is shared by all kinds. For example, with kinds holding
        // 2000 and 100 entries, the second sends only 48, and any later kind sends 0.
        var rest = GmMsg.MaxEntries;
        foreach (var kind in Kinds.Take(GmMsg.MaxKinds))
        {
            // Kind strings are written without null checks, so every string must be non-null;
            // GmKind's initialisers cover this unless they are overwritten.
            w.Put(kind.Kind);
            w.Put(kind.Label);
            w.Put(kind.Button);
            w.Put(kind.Online);
            w.Put(kind.Note);
            var count = System.Math.Min(kind.Entries.Count, rest);
            rest -= count;
            w.Put((ushort)count);
            for (var i = 0; i < count; i++)
            {
                var entry = kind.Entries[i];
                w.Put(entry.Id);
                w.Put(entry.Name);
                w.Put(entry.Detail);
            }
        }
    }

    public static GmOptions Read(NetDataReader r)
    {
        var count = r.GetByte();
        if (count > GmMsg.MaxKinds) throw new System.IO.InvalidDataException($"{count} kinds in the options.");
        var kinds = new List<GmKind>(count);
        var entries = 0;
        for (var i = 0; i < count; i++)
        {
            var kind = new GmKind
            {
                Kind = r.GetString(GmMsg.MaxName), Label = r.GetString(GmMsg.MaxName),
                Button = r.GetString(GmMsg.MaxName), Online = r.GetBool(), Note = r.GetString(GmMsg.MaxText)
            };
            var count2 = r.GetUShort();
            // Entries are counted cumulatively across kinds, so the check stops a message whose
            // running total passes 2048, even mid-list.
            entries += count2;
            if (entries > GmMsg.MaxEntries) throw new System.IO.InvalidDataException($"{entries} entries in the options.");
            for (var j = 0; j < count2; j++)
                kind.Entries.Add(new GmEntry(r.GetString(GmMsg.MaxId), r.GetString(GmMsg.MaxId), r.GetString(GmMsg.MaxName)));
            kinds.Add(kind);
        }

        return new GmOptions { Kinds = kinds };
    }
}

/// <summary>For a player to spend on their own avatar if they are online, else bank on their
/// account.</summary>
public struct GmSend
{
    /// <summary>Matches the result back to the button pressed, since a target "save" and a direct
    /// give can both be waiting at once.</summary>
    public ushort Seq;
    public GmSendKind What;
    public string Player;
    public string ItemId;
    public int Amount;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.GmSend);
        w.Put(Seq);
        w.Put((byte)What);
        w.Put(Player ?? "");
        w.Put(ItemId ?? "");
        w.Put(Amount);
    }

    public static GmSend Read(NetDataReader r) => new()
    {
        Seq = r.GetUShort(), What = (GmSendKind)r.GetByte(),
        Player = r.GetString(GmMsg.MaxName), ItemId = r.GetString(GmMsg.MaxId), Amount = r.GetInt()
    };
}

/// <summary>Kind of thing, what it is called, who for — a player by name, or no one at all for a
/// decoration.</summary>
public struct GmStart
{
    public ushort Seq;
    public string Kind, Id, Player;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.GmStart);
        w.Put(Seq);
        w.Put(Kind ?? "");
        w.Put(Id ?? "");
        w.Put(Player ?? "");
    }

    public static GmStart Read(NetDataReader r) => new()
    {
        Seq = r.GetUShort(), Kind = r.GetString(GmMsg.MaxName),
        Id = r.GetString(GmMsg.MaxId), Player = r.GetString(GmMsg.MaxName)
    };
}

/// <summary>Stop or allow hearing, stored against the player's account.</summary>
public struct GmMute
{
    public ushort Seq;
    public string Player;
    public bool Mute;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.GmMute);
        w.Put(Seq);
        w.Put(Player ?? "");
        w.Put(Mute);
    }

    public static GmMute Read(NetDataReader r) => new()
        { Seq = r.GetUShort(), Player = r.GetString(GmMsg.MaxName), Mute = r.GetBool() };
}

/// <summary>How a request went: <see cref="Status"/> in the 200s when it was done, otherwise what
/// went wrong in <see cref="Text"/>.</summary>
public struct GmResult
{
    public ushort Seq;
    public GmWhat What;
    public ushort Status;
    public string Text;

    /// <summary>
    /// Any status from 200 to 299 counts as done; 501 is singled out as its own case.
    /// </summary>
    public readonly bool Ok => Status is >= 200 and <= 299;
    public readonly bool NotYetOnline => Status == 501;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.GmResult);
        w.Put(Seq);
        w.Put((byte)What);
        w.Put(Status);
        w.Put(Text ?? "");
    }

    public static GmResult Read(NetDataReader r) => new()
    {
        Seq = r.GetUShort(), What = (GmWhat)r.GetByte(), Status = r.GetUShort(), Text = r.GetString(GmMsg.MaxText)
    };
}
