using System.Collections.Generic;
using System.Linq;
using LiteNetLib.Utils;
using Belnozo.Items;
using Belnozo.Entities;

namespace Belnozo.Online;

/// <summary>The town's holdings flowing to the desk (<see cref="Msg.TownBook"/>).</summary>
public struct TownBookIs
{
    /// <summary>True on the first page of a count that already wrote, so it drops what it had instead of adding to it.</summary>
    public bool Replace;
    public List<TownBookEntry> Entries;

    public TownBookIs() { Replace = false; Entries = []; }

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.TownBook);
        w.Put(Replace);
        var list = Entries ?? [];
        // Write sends at most 128 entries and silently drops the rest; use Pages to send a longer
        // list.
        var count = System.Math.Min(list.Count, 128);
        w.Put((ushort)count);
        for (var i = 0; i < count; i++) list[i].Write(w);
    }

    public static TownBookIs Read(NetDataReader r) => MayorWireIo.Strictly(r, "town book", ReadExact);
    private static TownBookIs ReadExact(NetDataReader r)
    {
        var p = new TownBookIs { Replace = r.GetBool() };
        // A count above 128 is refused, matching the cap Write keeps.
        var n = MayorWireIo.Count(r, 128, "towns in the book");
        for (var i = 0; i < n; i++) p.Entries.Add(TownBookEntry.Read(r));
        MayorWireIo.End(r, "town book");
        return p;
    }
    public static bool TryRead(NetDataReader r, out TownBookIs book) => MayorWireIo.Try(r, Read, out book);

    /// <summary>One publication cut into pages of 128 towns.</summary>
    public static List<TownBookIs> Pages(IReadOnlyList<TownBookEntry> entries, bool replace)
    {
        var pages = new List<TownBookIs>();
        for (var i = 0; i < entries.Count; i += 128)
            pages.Add(new TownBookIs { Replace = replace && i == 0, Entries = entries.Skip(i).Take(128).ToList() });
        // An empty list with replace still sends one empty Replace page, so the other side can
        // drop its old book; without replace nothing is sent.
        if (pages.Count == 0 && replace) pages.Add(new TownBookIs { Replace = true });
        return pages;
    }
}

/// <summary>One seat of the mayor's desk, in wire form (<see cref="MayorDeskIs"/>).</summary>
public struct DeskSeat
{
    public int SiteX, SiteZ;
    /// <summary>The tax the village has set aside for this desk.</summary>
    public int Chest;
    /// <summary>When the levy was last taken.</summary>
    public long LastLevy;
    /// <summary>When the seat was taken.</summary>
    public long SeatedAt;
    /// <summary>The tax this desk takes each day.</summary>
    public int Rate;

    public readonly void Write(NetDataWriter w)
    {
        w.Put(SiteX); w.Put(SiteZ);
        w.Put(Chest);
        w.Put(LastLevy);
        w.Put(SeatedAt);
        w.Put(Rate);
    }

    public static DeskSeat Read(NetDataReader r) => new()
    {
        SiteX = r.GetInt(), SiteZ = r.GetInt(),
        Chest = MayorWireIo.NotNegative(r.GetInt(), "a chest"),
        LastLevy = MayorWireIo.NotNegative(r.GetLong(), "a levy time"),
        SeatedAt = MayorWireIo.NotNegative(r.GetLong(), "a seating time"),
        Rate = MayorWireIo.NotNegative(r.GetInt(), "a tax rate"),
    };

    /// <summary>
    /// The rate is not carried into the holding.
    /// </summary>
    public readonly MayorHolding ToHolding() => new() { X = SiteX, Z = SiteZ, Chest = Chest, LastLevy = LastLevy, SeatedAt = SeatedAt };
}

/// <summary>The town's desk for the mayor's tablet (<see cref="Msg.MayorDesk"/>).</summary>
/// <remarks>The server's clock rides with the page, so every seat's age is taken from it
/// and not from the tablet's own clock.</remarks>
public struct MayorDeskIs
{
    public long ServerNow;
    public int Cap;
    /// <summary>The server's taxing day, in seconds.</summary>
    public int DayLength;
    public List<DeskSeat> Seats;

    public MayorDeskIs() { ServerNow = 0; Cap = 0; Seats = []; DayLength = 86400; }

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.MayorDesk);
        w.Put(ServerNow);
        w.Put(Cap);
        w.Put(DayLength);
        var list = Seats ?? [];
        // Seats past 256 are not written.
        var count = System.Math.Min(list.Count, 256);
        w.Put((ushort)count);
        for (var i = 0; i < count; i++) list[i].Write(w);
    }

    public static MayorDeskIs Read(NetDataReader r) => MayorWireIo.Strictly(r, "desk", ReadExact);
    private static MayorDeskIs ReadExact(NetDataReader r)
    {
        var d = new MayorDeskIs
        {
            ServerNow = MayorWireIo.NotNegative(r.GetLong(), "the server's clock"),
            Cap = MayorWireIo.NotNegative(r.GetInt(), "the cap"),
            DayLength = r.GetInt(),
        };
        // The day length is divided or compared against by its readers, so zero or a negative
        // value is refused here.
        if (d.DayLength < 1) throw new System.IO.InvalidDataException("A taxing day under a second.");
        var n = MayorWireIo.Count(r, 256, "seats");
        for (var i = 0; i < n; i++) d.Seats.Add(DeskSeat.Read(r));
        MayorWireIo.End(r, "desk");
        return d;
    }
    public static bool TryRead(NetDataReader r, out MayorDeskIs desk) => MayorWireIo.Try(r, Read, out desk);
}
