/*
 * Checks the Farming skill's numbers under set dials. Each test runs inside Under, which swaps a
 * FarmingConfig into FarmingTuning and swaps the old one back in a finally, so nested Under calls
 * restore in turn and a throw never leaves a test's dials behind. The tests read the growth cuts,
 * payouts, buff lengths and milestone words at fixed levels, then push a dial out of bounds to
 * show that the bounds hold. A failure prints a line through Say, and Check turns each result into
 * 0 or 1 for Run to sum.
 */
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The Farming skill, under the shipped dials (<see cref="FarmingConfig"/>'s defaults): how the
/// level shortens a crop's growth, what a harvest pays at a level (the bumper crop and the seeds),
/// how long a crop's buff lasts, and the words a level is told in. A hostile dial cannot push any
/// of them past its bounds.
/// </summary>
public static class FarmingSkillSelfTest
{
    public const string Section = "Farming skill";

    public static int Run()
    {
        var failures = 0;
        failures += Check("THE LEVEL SHORTENS GROWTH: nothing at level 0, 40% at 99 (a crop's table time times 0.6), rising in between; a dial past the bounds never takes a crop under a tenth of its time, nor slows it", Growth);
        failures += Check("WHAT A HARVEST PAYS: at level 0 the crop's yield and exactly one seed; at 99 every plant gives DOUBLE the crop and seeds are never multiplied; a harvest never hands back more than three seeds, and a third never without a second", Harvest);
        failures += Check("THE BUFF LASTS LONGER WITH THE LEVEL: 300 s at level 0, 450 s at 99, and never less than 300 s whatever the dial", Buff);
        failures += Check("A LEVEL IS TOLD IN ITS WORDS: level 15 is a 10% bumper crop with the next step at 30; 99 is HARVEST HOME; the seeds read 1 at level 0 and 1-3 from 80; a level with no rung says nothing", Words);
        return failures;
    }

    /// <summary>
    /// Prints and returns false, so both "return Say(...)" and "condition || Say(...)" fail the
    /// test with a message, and in the second form the message prints only when the condition is
    /// false.
    /// </summary>
    private static bool Say(string line)
    {
        Console.WriteLine(line);
        return false;
    }

    /// <summary>
    /// A throw prints its message first, then the FAIL line, and counts as one failure.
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

    /// <summary>Runs <paramref name="body"/> under <paramref name="config"/> (the shipped dials
    /// when null) and puts the dials back, so no check changes what another reads.</summary>
    private static bool Under(FarmingConfig? config, Func<bool> body)
    {
        var before = FarmingTuning.Swap(config ?? new FarmingConfig());
        try { return body(); }
        finally { FarmingTuning.Swap(before); }
    }

    /// <summary>
    /// A tolerance of 0.001 for values worked in floats, such as 0.4 and 450.
    /// </summary>
    private static bool Near(float a, float b) => MathF.Abs(a - b) < 0.001f;

    private static bool Growth() => Under(null, () =>
    {
        var spec = Farm.All[0];
        if (FarmingSkill.GrowTimeCut(0) != 0f) return Say($"    level 0 cuts {FarmingSkill.GrowTimeCut(0)}");
        if (!Near(FarmingSkill.GrowTimeCut(99), 0.4f)) return Say($"    level 99 cuts {FarmingSkill.GrowTimeCut(99)}");
        // At 99 the time is the table time times 0.6, so a 100 s crop would grow in 60 s.
        if (!Near(FarmingSkill.GrowSeconds(spec, 99), spec.GrowSeconds * 0.6f))
            return Say($"    {spec.Name} grows in {FarmingSkill.GrowSeconds(spec, 99)} s at 99, its table time is {spec.GrowSeconds} s");
        // Every level must cut strictly more than the one before, from 1 through 99.
        for (int level = 1; level <= 99; level++)
            if (FarmingSkill.GrowTimeCut(level) <= FarmingSkill.GrowTimeCut(level - 1))
                return Say($"    the cut does not rise from level {level - 1} to {level}");
        // The out-of-bounds dials: a dial of 5 must stop at LeastGrowShare of the time, and a dial
        // of -2 must leave the full time; the && runs the second only if the first passed.
        return Under(new FarmingConfig { GrowTimeCutAtMax = 5f }, () =>
            Near(FarmingSkill.GrowFactor(99), FarmingSkill.LeastGrowShare) || Say($"    a dial of 5 leaves {FarmingSkill.GrowFactor(99)} of the time"))
            && Under(new FarmingConfig { GrowTimeCutAtMax = -2f }, () =>
            FarmingSkill.GrowFactor(99) == 1f || Say($"    a negative dial leaves {FarmingSkill.GrowFactor(99)} of the time"));
    });

    private static bool Harvest() => Under(null, () =>
    {
        var spec = Farm.All[0];
        // A fixed seed makes the 200 rounds draw the same numbers on every run, so a failure
        // repeats.
        var random = new Random(20261213);
        for (int i = 0; i < 200; i++)
        {
            var first = FarmingSkill.Gather(spec, 0, random);
            if (first.Crops != spec.Yield || first.Seeds != 1 || first.Bumper)
                return Say($"    level 0 gathered {first}");
            var top = FarmingSkill.Gather(spec, 99, random);
            if (!top.Bumper || top.Crops != spec.Yield * 2) return Say($"    level 99 gathered {top}");
            // The seeds must add up to 1 plus one for each of Second and Third, never go past
            // MostSeeds, and never show Third without Second.
            if (top.Seeds < 1 || top.Seeds > FarmingSkill.MostSeeds || (top.Third && !top.Second)
                || top.Seeds != 1 + (top.Second ? 1 : 0) + (top.Third ? 1 : 0))
                return Say($"    level 99 gathered {top}");
        }
        return Under(new FarmingConfig { SeedsAlways = 9 }, () =>
        {
            var most = FarmingSkill.Gather(spec, 99, new Random(1));
            // && binds tighter than ||, so this passes when the seeds sit at MostSeeds with no
            // Second, and otherwise prints.
            return most.Seeds == FarmingSkill.MostSeeds && !most.Second || Say($"    a dial of nine sure seeds gathered {most}");
        });
    });

    private static bool Buff() => Under(null, () =>
    {
        if (FarmingSkill.BuffSeconds(0) != 300f) return Say($"    level 0 lasts {FarmingSkill.BuffSeconds(0)} s");
        if (!Near(FarmingSkill.BuffSeconds(99), 450f)) return Say($"    level 99 lasts {FarmingSkill.BuffSeconds(99)} s");
        return Under(new FarmingConfig { BuffLengthAtMax = -3f }, () =>
            FarmingSkill.BuffSeconds(99) == 300f || Say($"    a negative dial lasts {FarmingSkill.BuffSeconds(99)} s"));
    });

    private static bool Words() => Under(null, () =>
    {
        if (FarmingSkill.MilestoneAt(15) != "BUMPER CROP - 10%") return Say($"    level 15 reads '{FarmingSkill.MilestoneAt(15)}'");
        // An ordinal comparison, so the end of the sentence must match character for character.
        if (!FarmingSkill.ExplainAt(15).EndsWith(" THE NEXT STEP IS 20% AT LEVEL 30.", StringComparison.Ordinal))
            return Say($"    level 15 explains '{FarmingSkill.ExplainAt(15)}'");
        if (FarmingSkill.MilestoneAt(99) != "HARVEST HOME - EVERY PLANT GIVES DOUBLE") return Say($"    level 99 reads '{FarmingSkill.MilestoneAt(99)}'");
        if (FarmingSkill.SeedsWord(0) != "1 SEED BACK" || FarmingSkill.SeedsWord(80) != "1-3 SEEDS BACK")
            return Say($"    the seeds read '{FarmingSkill.SeedsWord(0)}' at 0 and '{FarmingSkill.SeedsWord(80)}' at 80");
        // Levels 16 and 0 carry no milestone and must read the empty string; the message quotes
        // only level 16.
        if (FarmingSkill.MilestoneAt(16) != "" || FarmingSkill.MilestoneAt(0) != "") return Say($"    level 16 reads '{FarmingSkill.MilestoneAt(16)}'");
        return true;
    });
}
