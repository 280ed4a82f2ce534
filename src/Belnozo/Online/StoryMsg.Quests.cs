/*
 * Serializes the mirrored story state, one quest's dialogue lines and a JSON story blob with
 * LiteNetLib. Each Write puts its message code byte first, but each Read begins after it. The
 * receiver must therefore consume the code and dispatch before calling Read. The fields that
 * follow must keep the same order on both sides.
 */
using System;
using System.Collections.Generic;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// One quest's mirrored state.
public readonly record struct QuestStateEntry(string Id, int Step, bool Paid, bool Waiting = false);

/// The whole story state: every quest's progress, so a quest is read, not decided.
public struct QuestState
{
    public List<QuestStateEntry> Quests;
    public ushort Judged;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.QuestState);
        w.Put(Judged);
        // At most 32 entries go out, since the count is a single byte, and Read applies the same
        // cap so both ends agree on how many entries follow.
        int count = Math.Min(Quests.Count, 32);
        w.Put((byte)count);
        // Step is narrowed to a 16-bit short on the wire, and Read widens it back to int.
        for (int i = 0; i < count; i++)
        { w.Put(Quests[i].Id ?? ""); w.Put((short)Quests[i].Step); w.Put(Quests[i].Paid); w.Put(Quests[i].Waiting); }
    }

    public static QuestState Read(NetDataReader r)
    {
        var s = new QuestState
        {
            Judged = r.GetUShort(),
            Quests = new List<QuestStateEntry>(),
        };
        int count = Math.Min((int)r.GetByte(), 32);
        for (int i = 0; i < count; i++)
            s.Quests.Add(new QuestStateEntry(r.GetString(48), r.GetShort(), r.GetBool(), r.GetBool()));
        return s;
    }
}

/// One quest's dialogue for the world to tell.
public struct QuestPaid
{
    public string Quest;
    public List<string> Lines;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.QuestPaid);
        w.Put(Quest ?? "");
        // Lines are capped at 12 behind a one-byte count, and Read accepts each line up to 120
        // characters.
        int count = Math.Min(Lines.Count, 12);
        w.Put((byte)count);
        for (int i = 0; i < count; i++) w.Put(Lines[i] ?? "");
    }

    public static QuestPaid Read(NetDataReader r)
    {
        var p = new QuestPaid { Quest = r.GetString(48), Lines = new List<string>() };
        int count = Math.Min((int)r.GetByte(), 12);
        for (int i = 0; i < count; i++) p.Lines.Add(r.GetString(120));
        return p;
    }
}

/// What the teller said, as names the listener tells.
public struct StoryWorldTold
{
    public string Json;

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.StoryWorld);
        w.Put(Json ?? "");
    }

    public static StoryWorldTold Read(NetDataReader r)
        => new() { Json = r.GetString(8192) };
}
