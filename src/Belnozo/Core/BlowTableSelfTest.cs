/*
 * Runs four self-checks over the swing sets' blow tables, prints a pass or FAIL line for each, and
 * returns how many failed. Each check collects every problem it finds as a line of text and hands
 * the list to Report, which prints the problems and passes only when the list is empty. Check
 * wraps each one, so a check that throws counts as a single failure and the rest still run. The
 * tables and blow names come from SwingContact and the chain walk from SwingSets, and the spread
 * check builds its tuning through ChainOf.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Entities;

namespace Belnozo.Core;

/// <summary>
/// The blow table: every swing set's blows in chain order, each blow's wind before its impact, the
/// chain that walks the table (opener first, finisher last, the middle dropped or repeated), the
/// spread that keeps a chain's mean tempo and damage at 1 whatever its length, and the charged
/// moves carried past the tables.
/// </summary>
public static class BlowTableSelfTest
{
    /// <summary>
    /// Returns the failure count, zero when all four pass, so a caller can treat any nonzero result
    /// as a failed run.
    /// </summary>
    public static int Run()
    {
        var failed = 0;
        failed += Check("T1 every set has a table of 2 or more named blows, each winding up before it lands (0 < wind < impact < 1), names unique within the set; an unknown set throws", Tables);
        failed += Check("T2 the chain walks the table: the opener at position 0 and the finisher last at every length, a short chain drops the middle (the dagger at 3: 0, 1, 3), a long one repeats before the finisher (the sword at 5: 0, 1, 2, 0, 3), and PositionOf finds each blow the chain swings", Chains);
        failed += Check("T3 the spread: the opener's tempo, damage and knock are 1, and the chain's mean tempo and damage are 1 at every length the dial allows", Spread);
        failed += Check("T4 a blow index wraps onto its table (-1 is the finisher, the count the opener), and a charged move's index (ChargeBlowOf) names its own move in any set and reads back as its style", Wrapping);
        Console.WriteLine(failed == 0 ? "All blow table checks passed." : $"{failed} blow table check(s) FAILED.");
        return failed;
    }

    private static int Check(string what, Func<bool> check)
    {
        bool passed;
        // A check that throws counts as one failure and the run goes on to the next.
        try { passed = check(); }
        catch (Exception exception)
        {
            Console.WriteLine($"  FAIL  {what} - threw {exception.GetType().Name}: {exception.Message}");
            return 1;
        }
        // Prints the description after a pass or FAIL mark, and turns the result into 0 or 1 for
        // Run to add up.
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    private static bool Report(List<string> bad)
    {
        // Caps the printed detail at 24 lines: with 30 problems it prints 24 and then "... and 6
        // more".
        foreach (var line in bad.Take(24)) Console.WriteLine("    " + line);
        if (bad.Count > 24) Console.WriteLine($"    ... and {bad.Count - 24} more");
        // Passes only when nothing was added, however much was printed.
        return bad.Count == 0;
    }

    /// <summary>
    /// Every enum value, so a new swing set is checked by every loop without being listed here.
    /// </summary>
    private static SwingSet[] Sets => Enum.GetValues<SwingSet>();

    /// <summary>The shipped tuning with every combo dial at <paramref name="blows"/>.</summary>
    private static CombatConfig ChainOf(int blows) => DaggerSetSelfTest.With(c =>
    {
        // All four dials take the same value, so whichever dial a set reads, its chain length
        // should be blows; Spread then checks that ChainLength gives that number back.
        c.ComboBlowsOneHand = blows;
        c.ComboBlowsTwoHand = blows;
        c.ComboBlowsDagger = blows;
        c.ComboBlowsPickaxe = blows;
    });

    private static bool Tables()
    {
        var bad = new List<string>();
        foreach (var set in Sets)
        {
            var table = SwingContact.Table(set);
            // BlowCount must agree with the table's length, because Chains and Spread take their
            // bounds from BlowCount.
            if (table.Length < 2 || SwingContact.BlowCount(set) != table.Length) bad.Add($"{set} has {table.Length} blows (BlowCount {SwingContact.BlowCount(set)})");
            if (table.Select(b => b.Name).Distinct().Count() != table.Length) bad.Add($"{set} names a blow twice");
            for (var blow = 0; blow < table.Length; blow++)
            {
                float wind = SwingContact.WindFraction(set, blow), impact = SwingContact.ImpactFraction(set, blow);
                if (string.IsNullOrWhiteSpace(table[blow].Name)) bad.Add($"{set}.{blow + 1} has no name");
                // The test is written as a negated conjunction so that a NaN wind or impact also
                // fails, since every comparison with NaN is false.
                if (!(wind > 0f && wind < impact && impact < 1f)) bad.Add($"{set}.{blow + 1} {table[blow].Name}: wind {wind} and impact {impact} are not 0 < wind < impact < 1");
                if (table[blow].Tempo <= 0f || table[blow].Damage <= 0f || table[blow].Knock <= 0f) bad.Add($"{set}.{blow + 1} {table[blow].Name} has a tempo, damage or knock of nothing");
            }
        }
        // 250 is cast onto the enum as an out-of-range value, and the check fails if Table returns
        // normally. Only ArgumentOutOfRangeException is caught, so any other exception reaches
        // Check and counts as a failure.
        try { SwingContact.Table((SwingSet)250); bad.Add("an unknown set handed back a table"); }
        catch (ArgumentOutOfRangeException) { }
        return Report(bad);
    }

    private static bool Chains()
    {
        var bad = new List<string>();
        foreach (var set in Sets)
        {
            var count = SwingContact.BlowCount(set);
            // Lengths 2 to 6 are walked for every set whatever its BlowCount, so chains both
            // shorter and longer than a table are covered.
            for (var length = 2; length <= 6; length++)
            {
                // chain[p] is the table index BlowAt gives for position p in a chain of this
                // length.
                var chain = Enumerable.Range(0, length).Select(p => SwingSets.BlowAt(set, p, length)).ToArray();
                if (chain[0] != 0) bad.Add($"{set} at {length}: the chain opens on blow {chain[0]}");
                if (chain[^1] != count - 1) bad.Add($"{set} at {length}: the chain ends on blow {chain[^1]}, not the finisher {count - 1}");
                // The rule is only enforced for tables of more than two blows; a two-blow set may
                // show its finisher mid-chain without failing.
                if (chain.Take(length - 1).Contains(count - 1) && count > 2) bad.Add($"{set} at {length}: the finisher comes before the end ({string.Join(", ", chain)})");
                // Position length lies one past the finisher, and BlowAt must wrap it back to the
                // opener so that the chain starts over.
                if (SwingSets.BlowAt(set, length, length) != chain[0]) bad.Add($"{set} at {length}: the chain does not start over after its finisher");
                // PositionOf may return any position that holds the blow, but it must be
                // non-negative and name a slot that really swings that blow. For the sword at 5,
                // blow 0 may be found at 0 or at 3.
                foreach (var blow in chain.Distinct())
                    if (SwingSets.PositionOf(set, blow, length) is var at && (at < 0 || chain[at] != blow)) bad.Add($"{set} at {length}: PositionOf({blow}) is {at}");
            }
        }
        // The exact walks pin the pattern: the dagger at 3 skips index 2 and goes straight from 1
        // to its finisher at 3.
        var dagger = string.Join(", ", Enumerable.Range(0, 3).Select(p => SwingSets.BlowAt(SwingSet.Dagger, p, 3)));
        if (dagger != "0, 1, 3") bad.Add($"the dagger at 3 walks {dagger}, not 0, 1, 3");
        // The sword at 5 swings its first three blows, repeats the opener at position 3, then ends
        // on the finisher.
        var sword = string.Join(", ", Enumerable.Range(0, 5).Select(p => SwingSets.BlowAt(SwingSet.Sword1H, p, 5)));
        if (sword != "0, 1, 2, 0, 3") bad.Add($"the sword at 5 walks {sword}, not 0, 1, 2, 0, 3");
        // -1 is PositionOf's answer for a blow the chain never swings, and index 2, skipped at
        // length 3, must give it.
        if (SwingSets.PositionOf(SwingSet.Dagger, 2, 3) != -1) bad.Add("the dagger at 3 claims to swing its Gut Stab");
        return Report(bad);
    }

    private static bool Spread()
    {
        var bad = new List<string>();
        foreach (var set in Sets)
        for (var blows = 2; blows <= SwingContact.BlowCount(set); blows++)
        {
            // Dials run from 2 up to the set's own BlowCount, so a set of four blows is tried at
            // 2, 3 and 4.
            var tuning = ChainOf(blows);
            var length = SwingSets.ChainLength(set, tuning);
            // A mismatched length skips the remaining checks for this dial, since the averages
            // would be taken over the wrong chain.
            if (length != blows) { bad.Add($"{set}: the dial at {blows} gives a chain of {length}"); continue; }
            // Tempo and damage must be exactly 1 at the opener, while knock is allowed 1e-6 of
            // float drift.
            if (SwingSets.Tempo(set, 0, tuning) != 1f || SwingSets.Damage(set, 0, tuning) != 1f || MathF.Abs(SwingSets.Knock(set, 0, tuning) - 1f) > 1e-6f)
                bad.Add($"{set} at {blows}: the opener's tempo, damage or knock is not 1");
            // The mean is taken over positions 0 to length - 1, so for a chain of 3 the three
            // tempos must sum to 3 within 3e-4.
            var tempo = Enumerable.Range(0, length).Average(p => SwingSets.Tempo(set, p, tuning));
            var damage = Enumerable.Range(0, length).Average(p => SwingSets.Damage(set, p, tuning));
            if (MathF.Abs(tempo - 1f) > 1e-4f) bad.Add($"{set} at {blows}: the mean tempo is {tempo:0.0000}");
            if (MathF.Abs(damage - 1f) > 1e-4f) bad.Add($"{set} at {blows}: the mean damage is {damage:0.0000}");
        }
        return Report(bad);
    }

    private static bool Wrapping()
    {
        var bad = new List<string>();
        foreach (var set in Sets)
        {
            var table = SwingContact.Table(set);
            // BlowName must wrap both ways: -1 names the table's last entry and table.Length its
            // first.
            if (SwingContact.BlowName(set, -1) != table[^1].Name) bad.Add($"{set}: blow -1 is {SwingContact.BlowName(set, -1)}, not the finisher {table[^1].Name}");
            if (SwingContact.BlowName(set, table.Length) != table[0].Name) bad.Add($"{set}: blow {table.Length} is {SwingContact.BlowName(set, table.Length)}, not the opener {table[0].Name}");
            foreach (var style in Enum.GetValues<ChargeStyle>())
            {
                // ChargeBlowOf takes no set, so the same index must name the style's move in every
                // set when read through BlowName.
                var blow = SwingContact.ChargeBlowOf(style);
                if (!SwingContact.IsChargeBlow(blow) || SwingContact.ChargeStyleOf(blow) != style) bad.Add($"the {style} charge's index {blow} does not read back as {style}");
                if (SwingContact.BlowName(set, blow) != SwingContact.ChargeName(style)) bad.Add($"{set}: the {style} charge's index names {SwingContact.BlowName(set, blow)}, not {SwingContact.ChargeName(style)}");
                // The index must fit the byte range 0 to 255.
                if (blow > byte.MaxValue) bad.Add($"the {style} charge's index {blow} does not fit a byte");
            }
        }
        // Index 0 and the sword's finisher are table blows, so IsChargeBlow must reject both.
        if (SwingContact.IsChargeBlow(0) || SwingContact.IsChargeBlow(SwingContact.BlowCount(SwingSet.Sword1H) - 1)) bad.Add("a table's blow reads as a charged move");
        return Report(bad);
    }
}
