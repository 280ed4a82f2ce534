using System;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>Taking the taxes out of the chest, and what it says.</summary>
public static class MayorCollect
{
    public const string NotNow = "NOT NOW";

    public const string NotTheMayor = "ONLY THE MAYOR HOLDS THE KEY";

    public const string Empty = "THE COFFER IS EMPTY";

    /// <summary>What the purse got, singular for a single coin.</summary>
    public static string Paid(int coin) => coin == 1
        ? "+1 COIN"
        : "+" + MayorTaxes.Money(coin) + " COINS";

    public readonly record struct Verdict(bool Done, int Paid, string Line);

    /// <param name="atThePurse">Called with the amount just before the coins are given. Absent,
    /// there is simply nothing to call, and that is not an error.</param>
    public static Verdict Collect(
        Player player, MayorKeeper keeper, int siteX, int siteZ,
        bool isMayor, bool storyTown, long now, int rate,
        Action<int>? atThePurse = null)
    {
        if (player.FightHolds) return new Verdict(false, 0, "NOT NOW - THE FIGHT IS ON");
        if (!player.IsAlive) return new Verdict(false, 0, NotNow);
        if (storyTown) return new Verdict(false, 0, "THIS TOWN KEEPS ITS OWN MAYOR");
        if (!isMayor) return new Verdict(false, 0, NotTheMayor);
        // Without authority over the holdings, nothing is read or written here.
        if (!keeper.Authoritative) return new Verdict(false, 0, NotNow);

        // A site with no holding yet is seated on the spot, so a first collection still settles
        // its taxes.
        var holding = keeper.Holding(siteX, siteZ)
            ?? MayorSeats.Seat(keeper, siteX, siteZ, "this town", now, false);
        if (holding is null) return new Verdict(false, 0, NotNow);

        // Settling banks every levy due up to now, so the payout can exceed the chest read before
        // it.
        var settled = MayorTaxes.Settle(holding.Chest, holding.LastLevy, now, rate);

        // Empty it, keeping the settled levy time; the seat's own time is not moved by a
        // collection.
        var emptied = new MayorHolding
        {
            X = siteX,
            Z = siteZ,
            Chest = 0,
            LastLevy = settled.LastLevy,
            SeatedAt = holding.SeatedAt
        };
        var paid = settled.Banked;

        // The state moved between the read and this: refuse rather than hand over more than
        // the read showed.
        var current = keeper.Holding(siteX, siteZ);
        // Comparing against the first read keeps two collections racing on the same chest from
        // both paying out.
        if (current is null || current.Chest != holding.Chest || current.LastLevy != holding.LastLevy)
            return new Verdict(false, 0, NotNow);

        // Nothing banked and no levy step: nothing to write.
        if (paid <= 0 && settled.LastLevy == holding.LastLevy && holding.Chest == 0)
            return new Verdict(false, 0, Empty);

        // A write that fails pays nothing, and the chest stays as it was.
        if (!keeper.SetHolding(emptied)) return new Verdict(false, 0, NotNow);
        // A levy step with nothing banked is still written, but it reports the chest as empty.
        if (paid <= 0) return new Verdict(false, 0, Empty);

        // The callback sees the amount before the coins land, and is skipped when absent.
        atThePurse?.Invoke(paid);
        player.GiveCoins(paid);
        return new Verdict(true, paid, Paid(paid));
    }
}
