using System.Globalization;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Items;

/// <summary>
/// Levies are settled lazily from timestamps: each call works out how many whole levy days have
/// passed since the last levy and banks them, capped at the chest.
/// </summary>
public static class MayorTaxes
{
    public const int FutureDays = 2;

    public readonly record struct Settled(int Banked, long LastLevy, int Levies);

    public static Settled Settle(int banked, long lastLevy, long now, int rate) =>
        Settle(banked, lastLevy, now, rate, MayorBook.Current);

    public static Settled Settle(int banked, long lastLevy, long now, int rate, MayorBook book)
    {
        var cap = Math.Max(0, book.ChestCap);
        var day = Math.Max(1, book.LevyDaySeconds);
        // A chest carried in above the cap is cut down to it, so Banked never exceeds ChestCap.
        var bank = Math.Clamp(banked, 0, cap);

        // A zero or negative clock counts as no clock at all, so nothing is levied and the last
        // levy is left as it was.
        if (now <= 0) return new Settled(bank, lastLevy, 0);

        // A village seen for the first time is not billed for time before it was watched, and
        // keeps the chest state it carries in.
        if (lastLevy <= 0) return new Settled(bank, now, 0);

        if (now < lastLevy)
        {
            // The clock was set back a little: keep the last levy and raise nothing.
            if (lastLevy - now <= 2L * day) return new Settled(bank, lastLevy, 0);
            // The clock was set far back: start watching afresh from now.
            return new Settled(bank, now, 0);
        }

        // Only whole days count. The remainder stays owed because LastLevy moves on by days * day,
        // not to now. With day = 100, last = 1000 and now = 1250, days is 2 and LastLevy becomes
        // 1200.
        var days = (now - lastLevy) / day;
        if (days == 0) return new Settled(bank, lastLevy, 0);

        long raised = 0;
        if (rate > 0)
        {
            long room = cap - bank;
            // The ceiling division gives the number of days needed to fill the chest. Once that
            // many days have passed, the room is banked in full, and days * rate is never worked
            // out for long gaps where it could overflow. With room 10 and rate 3, four or more
            // days bank 10.
            raised = days >= (room + rate - 1) / rate
                ? room
                : days * rate;
        }

        // The Levies count is clamped so that a very long gap cannot overflow the int.
        return new Settled(
            bank + (int)raised,
            lastLevy + days * day,
            (int)Math.Min(days, int.MaxValue));
    }

    /// <summary>The coin banked so far, as of now, without changing anything.</summary>
    public static int Accrued(MayorHolding holding, int rate, long now) =>
        Settle(holding.Chest, holding.LastLevy, now, rate).Banked;

    /// <summary>Seconds until the next levy.</summary>
    public static long NextLevyIn(MayorHolding holding, long now)
    {
        var day = Math.Max(1, MayorBook.Current.LevyDaySeconds);
        if (now <= 0) return day;
        // A rate of 0 is passed so that only the levy clock is worked out, without raising any
        // coin.
        var next = Settle(holding.Chest, holding.LastLevy, now, 0).LastLevy + day;
        return Math.Max(0, next - now);
    }

    /// <summary>Coin a village levies each day, for a village at this tile.</summary>
    public static int RateAt(int siteX, int siteZ, Func<int, int, int> buildingsOf, MayorBook? book = null) =>
        (book ?? MayorBook.Current).RateFor(VillageTiers.Of(siteX, siteZ), Math.Max(0, buildingsOf(siteX, siteZ)));

    public static int RateAt(SettlementSite site, MayorBook? book = null)
    {
        var tier = VillageTiers.Of(site.X, site.Z);
        var layout = SettlementLayouts.LayoutOf(site);
        return (book ?? MayorBook.Current).RateFor(tier, VillageBuildings.Count(layout, tier));
    }

    /// <summary>Whole coin, grouped.</summary>
    public static string Money(int coin) => coin.ToString("N0", CultureInfo.InvariantCulture);
}
