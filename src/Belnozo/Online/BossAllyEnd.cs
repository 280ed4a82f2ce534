using System;
using System.Collections.Generic;
using LiteNetLib.Utils;

namespace Belnozo.Online;

/// <summary>
/// <b>S→C</b>, reliable, meant for ONE client: the host tells this player
/// that their persuaded ally has left the fight, and why. The ticket names
/// the run the message belongs to.
/// </summary>
public struct BossAllyEnd
{
    public uint Ticket;
    public BossAllyEnding Reason;

    /// <summary>
    /// The ally's leaving lines, in order -- at most 8 on the wire, each read
    /// back at up to 120 characters.
    /// </summary>
    public List<string> Lines;

    public readonly void Write(NetDataWriter w)
    {
        // Code 136 goes first, so a receiver can route the message before it reads the body.
        w.Put((byte)136);
        w.Put(Ticket);
        w.Put((byte)Reason);
        // A null list writes as zero lines rather than failing.
        List<string> lines = Lines ?? new List<string>();
        // The count byte and the loop share the cap of 8, so the count written always matches the
        // strings that follow it.
        w.Put((byte)Math.Min(lines.Count, 8));
        for (int i = 0; i < Math.Min(lines.Count, 8); i++)
            w.Put(lines[i] ?? "");
    }

    public static BossAllyEnd Read(NetDataReader r)
    {
        BossAllyEnd m = new()
        {
            Ticket = r.GetUInt(),
            Reason = (BossAllyEnding)r.GetByte(),
            Lines = new List<string>()
        };
        // The line count is clamped: one crafted message cannot ask for more.
        int n = Math.Min((int)r.GetByte(), 8);
        // Each line is read at up to 120 characters, so a longer line sent is cut on arrival.
        for (int i = 0; i < n; i++)
            m.Lines.Add(r.GetString(120));
        return m;
    }
}
