/*
 * Defines the wire forms of two mayor messages: a table giving each village's site, tier and
 * revision, and a book of twenty prices. Each Write puts the message byte and then the payload.
 * ReadExact starts at the payload, so the caller must already have read the message byte. Read
 * runs ReadExact through MayorWireIo.Strictly, and TryRead wraps Read with MayorWireIo.Try. Pages
 * splits a long table so that no page holds more than the 256 entries Write keeps.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using LiteNetLib.Utils;
using Belnozo.Items;

namespace Belnozo.Online;

/// <summary>One village's look in a <see cref="TierBookIs"/> — its place and its rung, nothing of what was built there.</summary>
public struct TierEntry
{
    public int SiteX, SiteZ;
    /// <summary>Which look, as asked.</summary>
    public byte Tier;
    public int Revision;

    public readonly void Write(NetDataWriter w)
    {
        w.Put(SiteX); w.Put(SiteZ);
        w.Put(Tier);
        w.Put(Revision);
    }

    /// <summary>
    /// Only the revision goes through MayorWireIo.NotNegative; the site coordinates and the tier
    /// are taken as read.
    /// </summary>
    public static TierEntry Read(NetDataReader r) => new()
    {
        SiteX = r.GetInt(), SiteZ = r.GetInt(),
        Tier = r.GetByte(),
        Revision = MayorWireIo.NotNegative(r.GetInt(), "a town's revision"),
    };
}

/// <summary>The whole of a country's look for <see cref="Msg.TierBook"/>.</summary>
/// <remarks>Sent in pages of 256 entries (<see cref="Pages"/>).</remarks>
public struct TierBookIs
{
    /// <summary>True on the first page of a count that already wrote, so it drops what it had instead of adding to it.</summary>
    public bool Replace;
    public List<TierEntry> Entries;

    /// <summary>
    /// A struct made with default instead of this constructor has null Entries, which is why Write
    /// falls back to an empty list.
    /// </summary>
    public TierBookIs() { Replace = false; Entries = []; }

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.TierBook);
        w.Put(Replace);
        var list = Entries ?? [];
        // Entries past 256 are not written, and 256 is also the limit ReadExact passes to
        // MayorWireIo.Count. Pages keeps every page within it.
        var count = Math.Min(list.Count, 256);
        w.Put((ushort)count);
        for (var i = 0; i < count; i++) list[i].Write(w);
    }

    public static TierBookIs Read(NetDataReader r) => MayorWireIo.Strictly(r, "tier table", ReadExact);
    private static TierBookIs ReadExact(NetDataReader r)
    {
        var p = new TierBookIs { Replace = r.GetBool() };
        var n = MayorWireIo.Count(r, 256, "tiers");
        for (var i = 0; i < n; i++) p.Entries.Add(TierEntry.Read(r));
        MayorWireIo.End(r, "tier table");
        return p;
    }

    public static bool TryRead(NetDataReader r, out TierBookIs book) => MayorWireIo.Try(r, Read, out book);

    /// <summary>The table cut into pages of 256 entries.</summary>
    public static List<TierBookIs> Pages(IReadOnlyList<TierEntry> entries, bool replace)
    {
        var pages = new List<TierBookIs>();
        // For example, 600 entries give pages starting at 0, 256 and 512, holding 256, 256 and 88
        // entries; only the first page carries Replace.
        for (var i = 0; i < entries.Count; i += 256)
            pages.Add(new TierBookIs { Replace = replace && i == 0, Entries = entries.Skip(i).Take(256).ToList() });
        // With no entries and replace set, one empty Replace page still goes out so the receiver
        // drops its old table. With no entries and no replace, there are no pages at all.
        if (pages.Count == 0 && replace) pages.Add(new TierBookIs { Replace = true });
        return pages;
    }
}

/// <summary>The mayor's prices in a country (<see cref="Msg.MayorRules"/>) — twenty numbers in <see cref="Fields"/> order.</summary>
public struct MayorRulesIs
{
    /// <summary>
    /// The index order here is the one shared by Of, ToBook and Fields; for example, index 3 is
    /// Tier1To2 in all three.
    /// </summary>
    public int[] Values;

    public MayorRulesIs() { Values = new int[20]; }

    public static MayorRulesIs Of(MayorBook book) => new()
    {
        Values =
        [
            book.HomePrice, book.SpecialPrice, book.StallPrice,
            book.Tier1To2, book.Tier2To3, book.Tier3To4, book.Tier4To5,
            book.ChestCap, book.LevyDaySeconds, book.TaxPerTier, book.TaxBonus,
            book.ThresholdBase, book.ThresholdPerTier, book.EditCooldownSeconds,
            book.MaxHoldingsPerAccount, book.RepHome, book.RepSpecial, book.RepStall,
            book.RepTierBase, book.RepTierStep,
        ],
    };

    public readonly MayorBook ToBook()
    {
        var v = Values;
        // A null array or one of the wrong length gives MayorBook.Default rather than a partly
        // filled book. A full array is passed through Clamped.
        if (v == null || v.Length != 20) return MayorBook.Default;
        return new MayorBook
        {
            HomePrice = v[0], SpecialPrice = v[1], StallPrice = v[2],
            Tier1To2 = v[3], Tier2To3 = v[4], Tier3To4 = v[5], Tier4To5 = v[6],
            ChestCap = v[7], LevyDaySeconds = v[8], TaxPerTier = v[9], TaxBonus = v[10],
            ThresholdBase = v[11], ThresholdPerTier = v[12], EditCooldownSeconds = v[13],
            MaxHoldingsPerAccount = v[14], RepHome = v[15], RepSpecial = v[16], RepStall = v[17],
            RepTierBase = v[18], RepTierStep = v[19],
        }.Clamped();
    }

    public readonly void Write(NetDataWriter w)
    {
        w.Put((byte)Msg.MayorRules);
        // A missing or wrong-sized array is written as twenty zeros, so the length byte is always
        // 20, the only count ReadExact accepts.
        var v = Values is { Length: 20 } x ? x : new int[20];
        w.Put((byte)v.Length);
        foreach (var n in v) w.Put(n);
    }

    public static MayorRulesIs Read(NetDataReader r) => MayorWireIo.Strictly(r, "book of prices", ReadExact);
    private static MayorRulesIs ReadExact(NetDataReader r)
    {
        var n = r.GetByte();
        // Any other count throws before a single value is read.
        if (n != 20) throw new System.IO.InvalidDataException($"A book of {n} numbers ({20} are written).");
        var rules = new MayorRulesIs();
        for (var i = 0; i < n; i++) rules.Values[i] = r.GetInt();
        MayorWireIo.End(r, "book of prices");
        return rules;
    }

    public static bool TryRead(NetDataReader r, out MayorRulesIs rules) => MayorWireIo.Try(r, Read, out rules);

    /// <summary>The numbers' names, in order.</summary>
    public static readonly string[] Fields =
    [
        "HomePrice", "SpecialPrice", "StallPrice",
        "Tier1To2", "Tier2To3", "Tier3To4", "Tier4To5",
        "ChestCap", "LevyDaySeconds", "TaxPerTier", "TaxBonus",
        "ThresholdBase", "ThresholdPerTier", "EditCooldownSeconds",
        "MaxHoldingsPerAccount", "RepHome", "RepSpecial", "RepStall",
        "RepTierBase", "RepTierStep",
    ];
}
