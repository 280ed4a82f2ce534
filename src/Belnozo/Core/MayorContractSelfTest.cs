/*
 * Checks the mayor's price book in three named steps and returns how many failed. Prices reads the
 * shipped book's building costs, its tier ladder and the standing each earns. BookFile saves,
 * reads and loads the book in a fresh temporary folder, then overwrites the file with hostile and
 * unreadable text. Held adopts a book as the game's current one and checks that it was clamped and
 * copied. Held puts back whatever book was current before it ran, so later checks see the game's
 * book unchanged.
 */
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The mayor's contract - the book every seat is priced from (<see cref="MayorBook"/>): what each
/// kind of building costs and earns in standing, what each rung of the ladder costs, the book's file
/// read back as written and a hostile one held to its bounds, and the book the game holds taken as
/// a copy of its own.
/// </summary>
public static class MayorContractSelfTest
{
    public const string Section = "Mayor contract";

    public static int Run()
    {
        var failures = 0;
        failures += Check("THE PRICES AND THE STANDING: a home 2,000 for 10, a special building 5,000 for 15, a stall 7,500 for 20; the ladder 10,000, 12,500, 15,000 and 17,500 from tiers 1 to 4 and nothing past them; a rung's standing 20 and 5 a tier, none below tier 1, never past the largest rate however big the step", Prices);
        failures += Check("THE BOOK'S FILE: written and read back it is the same book; a missing file, one that does not read and a bare null each give the shipped book; a hostile file is held to its bounds (no price below nothing or past a million, a levy day of at least a second, at least one holding)", BookFile);
        failures += Check("THE BOOK THE GAME HOLDS IS ITS OWN: adopting a book holds a bounded copy, so a later change to the book handed in never reaches it, and a reset puts back the shipped book", Held);
        return failures;
    }

    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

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

    private static bool Prices()
    {
        var book = MayorBook.Default;
        // Each tuple pairs a kind of building with its expected price and standing in the shipped
        // book.
        foreach (var (kind, cost, standing) in new[] { (MayorKind.Home, 2000, 10), (MayorKind.Special, 5000, 15), (MayorKind.Stall, 7500, 20) })
            if (book.CostFor(kind) != cost || book.RepFor(kind) != standing)
                return Say($"    a {kind} costs {book.CostFor(kind)} for {book.RepFor(kind)}, not {cost} for {standing}");
        // The index is the tier a rung starts from. Tier 0 and tiers 5 and 6 have no rung and cost
        // 0, while the climb from tier 1 to 2 costs 10,000 and each rung after it costs 2,500
        // more.
        int[] ladder = [0, 10000, 12500, 15000, 17500, 0, 0];
        for (int from = 0; from < ladder.Length; from++)
            if (book.TierCost(from) != ladder[from]) return Say($"    the rung from tier {from} costs {book.TierCost(from)}, not {ladder[from]}");
        // A rung's standing is 20 plus 5 a tier, so tier 1 gives 25 and tier 3 gives 20 + 15 = 35.
        // Tier 0 and negative tiers give nothing.
        if (book.RepForTier(3) != 35 || book.RepForTier(1) != 25 || book.RepForTier(0) != 0 || book.RepForTier(-2) != 0)
            return Say($"    a rung's standing from tier 3 is {book.RepForTier(3)}, from 1 {book.RepForTier(1)}, from 0 {book.RepForTier(0)}");
        // With int.MaxValue as the step, tier 4 must still come back as exactly MaxRate, so the
        // result is capped at the top rather than wrapping round.
        var steep = book with { RepTierStep = int.MaxValue };
        if (steep.RepForTier(4) != MayorBook.MaxRate) return Say($"    a huge step gives {steep.RepForTier(4)}");
        return true;
    }

    private static bool BookFile()
    {
        // A folder named by a new GUID, so no file from an earlier run can leak in; the finally
        // block deletes it.
        var folder = Path.Combine(Path.GetTempPath(), "belnozo_mayor_book_" + Guid.NewGuid().ToString("N"));
        try
        {
            // Nothing has been written yet, so Load meets a missing file and must give the shipped
            // book.
            if (!MayorBook.Load(folder).SameAs(MayorBook.Default)) return Say("    a missing file did not give the shipped book");
            // Four fields are changed, so a save and read that dropped any one of them would fail
            // SameAs.
            var edited = MayorBook.Default with { HomePrice = 2500, Tier2To3 = 9000, ChestCap = 3000, RepTierStep = 7 };
            edited.Save(folder);
            // Read may give null; the pattern fails on a null as well as on a book that differs.
            if (MayorBook.Read(folder) is not { } back || !back.SameAs(edited)) return Say("    the book read back is not the book written");
            var path = Path.Combine(folder, MayorBook.FileName);
            // Every value is out of range. The expected clamps are home 0, stall MaxCoin, a levy
            // day of 1 second, 1 holding and a bonus of 0.
            System.IO.File.WriteAllText(path, "{ \"homePrice\": -40, \"stallPrice\": 99999999, \"levyDaySeconds\": 0, \"maxHoldingsPerAccount\": -3, \"taxBonus\": -1 }");
            var held = MayorBook.Load(folder);
            if (held.HomePrice != 0 || held.StallPrice != MayorBook.MaxCoin || held.LevyDaySeconds != 1 || held.MaxHoldingsPerAccount != 1 || held.TaxBonus != 0)
                return Say($"    a hostile file read as home {held.HomePrice}, stall {held.StallPrice}, levy day {held.LevyDaySeconds}, holdings {held.MaxHoldingsPerAccount}, bonus {held.TaxBonus}");
            // A truncated JSON object and the bare JSON literal null must each fall back to the
            // shipped book.
            foreach (var text in new[] { "{ homePrice", "null" })
            {
                System.IO.File.WriteAllText(path, text);
                if (!MayorBook.Load(folder).SameAs(MayorBook.Default)) return Say($"    a file reading '{text}' did not give the shipped book");
            }
            return true;
        }
        finally
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }

    private static bool Held()
    {
        // Adopt replaces a book the whole process shares, so the current one is kept here and put
        // back in finally, whatever the check does.
        var before = MayorBook.Current;
        try
        {
            // The -5 special price checks that adopting clamps a price below nothing to 0.
            var handed = MayorBook.Default with { HomePrice = 3100, SpecialPrice = -5 };
            MayorBook.Adopt(handed);
            if (MayorBook.Current.HomePrice != 3100 || MayorBook.Current.SpecialPrice != 0) return Say($"    adopted as home {MayorBook.Current.HomePrice}, special {MayorBook.Current.SpecialPrice}");
            // A later change to the book handed in must not show in the held one, which proves
            // Adopt stored a copy and not the reference.
            handed.HomePrice = 1;
            if (MayorBook.Current.HomePrice != 3100) return Say("    a change to the book handed in reached the held one");
            MayorBook.Reset();
            if (!MayorBook.Current.SameAs(MayorBook.Default)) return Say("    a reset did not put back the shipped book");
            return true;
        }
        finally
        {
            MayorBook.Adopt(before);
        }
    }
}
