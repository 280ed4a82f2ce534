/*
 * Runs four checks of the mayor's tax settlement and daily rate against MayorBook.Default, and Run
 * returns how many failed. Run puts the shipped book into MayorBook.Current before any check runs,
 * because the lazy clock reads that global. Each check calls MayorTaxes.Settle with a chest, a
 * last-levy time, now, a rate and the book. It then compares Banked, Levies and LastLevy with
 * hand-worked numbers. Rate probes MayorBook.RateFor and MayorTaxes.RateAt directly.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The mayor's taxes, settled lazily from the clock under the shipped book: only whole levy days
/// are banked and the part day stays owed, the chest never holds past its cap, a village first seen
/// or a clock set back is never billed, and what a village levies a day by its tier and buildings.
/// </summary>
public static class MayorTaxesSelfTest
{
    public const string Section = "Mayor taxes";

    /// <summary>
    /// Seconds in a day, so every clock value below is in seconds; two and a half days is 172,800 +
    /// 43,200 = 216,000.
    /// </summary>
    private const int Day = 86400;

    public static int Run()
    {
        // The lazy clock reads the book the game holds, so the shipped one is held for the run and
        // the game's put back after it.
        var held = MayorBook.Current;
        MayorBook.Adopt(Book);
        try
        {
            return Checks();
        }
        finally
        {
            // Because this runs in finally, a check that throws still leaves the game's own book
            // in place.
            MayorBook.Adopt(held);
        }
    }

    private static int Checks()
    {
        var failures = 0;
        // Failures are added rather than short-circuited, so every check runs and prints even
        // after an earlier one fails.
        failures += Check("ONLY WHOLE DAYS ARE BANKED: two days and a half at 100 a day bank 200, the last levy moves on by two whole days so the half stays owed, and the next levy is half a day off", WholeDays);
        failures += Check("THE CHEST NEVER HOLDS PAST ITS CAP: a long gap fills it to 2,000 and no further (a year away banks the cap and counts the days), a chest carried in over the cap is cut to it, and a rate of nothing banks nothing", Cap);
        failures += Check("NOTHING IS BILLED FOR TIME NOT WATCHED: a village seen for the first time starts its clock now, no clock levies nothing, a clock set back a little keeps the last levy, and one set far back starts afresh", Unwatched);
        failures += Check("WHAT A VILLAGE LEVIES A DAY: 100 a tier, with 50 more only past the tier's building count (5 and 5 a tier); tier 2 with 15 buildings levies 200, with 16 levies 250; below tier 1 counts as tier 1", Rate);
        return failures;
    }

    private static bool Say(string line)
    {
        Console.WriteLine(line);
        // Prints a detail line and returns false, so a check can report and fail in a single
        // return statement.
        return false;
    }

    /// <summary>
    /// Turns an exception into a failure after printing its type and message, prints pass or FAIL
    /// with the description, and returns 1 on failure so Checks can sum the results.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception e)
        {
            Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}");
            ok = false;
        }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Held once, so Run adopts the same instance that every check compares against through
    /// ChestCap and RateFor.
    /// </summary>
    private static readonly MayorBook Book = MayorBook.Default;

    private static bool WholeDays()
    {
        const long last = 1_000_000L;
        // now is 1,000,000 + 216,000 = 1,216,000, two and a half days after the last levy.
        long now = last + 2 * Day + Day / 2;
        var settled = MayorTaxes.Settle(0, last, now, 100, Book);
        // Two whole days at 100 bank 200. LastLevy advances by exactly 172,800 rather than jumping
        // to now, so the 43,200-second remainder stays owed.
        if (settled.Banked != 200 || settled.Levies != 2 || settled.LastLevy != last + 2L * Day)
            return Say($"    banked {settled.Banked} in {settled.Levies} levies, last levy {settled.LastLevy - last} s on");
        // Settling again from the returned LastLevy at the same now must find no whole day, so the
        // remainder is neither levied twice nor lost.
        var again = MayorTaxes.Settle(settled.Banked, settled.LastLevy, now, 100, Book);
        if (again.Banked != 200 || again.Levies != 0) return Say($"    settling again the same moment banked {again.Banked - 200} more");
        var holding = new MayorHolding { Chest = 0, LastLevy = last };
        // Measured from the original last: 216,000 seconds have passed, leaving 43,200 until the
        // next whole day.
        if (MayorTaxes.NextLevyIn(holding, now) != Day / 2) return Say($"    the next levy is {MayorTaxes.NextLevyIn(holding, now)} s off");
        return true;
    }

    private static bool Cap()
    {
        const long last = 1_000_000L;
        // 1,900 plus five days at 100 would be 2,400, so this expects exactly ChestCap.
        var filled = MayorTaxes.Settle(1900, last, last + 5L * Day, 100, Book);
        if (filled.Banked != Book.ChestCap) return Say($"    five days onto 1,900 banked {filled.Banked}");
        // 365 times int.MaxValue is far outside int range. Banked must still come out at the cap,
        // and Levies must still count all 365 days.
        var year = MayorTaxes.Settle(0, last, last + 365L * Day, int.MaxValue, Book);
        if (year.Banked != Book.ChestCap || year.Levies != 365) return Say($"    a year at the largest rate banked {year.Banked} in {year.Levies} levies");
        // Only 10 seconds pass, with no levy due, yet a chest carried in over the cap must still
        // be cut to it.
        var over = MayorTaxes.Settle(9999, last, last + 10, 100, Book);
        if (over.Banked != Book.ChestCap) return Say($"    a chest carried in at 9,999 holds {over.Banked}");
        // A zero rate counts three levies and leaves the 40 already banked unchanged.
        var idle = MayorTaxes.Settle(40, last, last + 3L * Day, 0, Book);
        if (idle.Banked != 40 || idle.Levies != 3) return Say($"    a rate of nothing banked {idle.Banked - 40} in {idle.Levies} levies");
        return true;
    }

    private static bool Unwatched()
    {
        const long now = 5_000_000L;
        // A LastLevy of 0 means the village has never been seen: its clock starts at now, and
        // nothing is banked or counted.
        var first = MayorTaxes.Settle(30, 0, now, 100, Book);
        if (first.Banked != 30 || first.LastLevy != now || first.Levies != 0) return Say($"    a first sight banked {first.Banked} and starts at {first.LastLevy}");
        // A now of 0 means there is no clock, so the chest and LastLevy come back untouched.
        var noClock = MayorTaxes.Settle(30, now, 0, 100, Book);
        if (noClock.Banked != 30 || noClock.LastLevy != now) return Say("    no clock levied or moved the last levy");
        var little = MayorTaxes.Settle(30, now, now - Day, 100, Book);
        if (little.Banked != 30 || little.LastLevy != now) return Say($"    a clock set back a day moved the last levy to {little.LastLevy}");
        // A one-day setback keeps the later LastLevy, while a ten-day setback restarts it at the
        // new now. The limit lies somewhere between the two and is not pinned down here.
        var far = MayorTaxes.Settle(30, now, now - 10L * Day, 100, Book);
        if (far.Banked != 30 || far.LastLevy != now - 10L * Day) return Say($"    a clock set back ten days keeps the last levy at {far.LastLevy}");
        return true;
    }

    private static bool Rate()
    {
        // Worked from the description: tier 2 levies 2 × 100 = 200, and its building count is 5 +
        // 5 × 2 = 15. So 15 buildings stay at 200 and 16 add 50. Tier 5 counts 30, giving 500, or
        // 550 with 31 buildings.
        if (Book.RateFor(2, 15) != 200 || Book.RateFor(2, 16) != 250) return Say($"    tier 2 levies {Book.RateFor(2, 15)} with 15 buildings, {Book.RateFor(2, 16)} with 16");
        if (Book.RateFor(5, 31) != 550 || Book.RateFor(5, 30) != 500) return Say($"    tier 5 levies {Book.RateFor(5, 30)} and {Book.RateFor(5, 31)}");
        // Tier -3 is read as tier 1, whose count is 10, so 11 buildings levy 100 + 50 = 150.
        if (Book.RateFor(0, 0) != Book.RateFor(1, 0) || Book.RateFor(-3, 11) != 150) return Say("    a tier below 1 is not read as tier 1");
        // RateAt takes a position and a building counter. A counter returning -5 must rate as zero
        // buildings at whatever tier VillageTiers.Of gives for that position.
        int rated = MayorTaxes.RateAt(1200, -800, (_, _) => -5, Book);
        if (rated != Book.RateFor(VillageTiers.Of(1200, -800), 0)) return Say($"    a village counting -5 buildings levies {rated}");
        return true;
    }
}
