/*
 * Checks FishingSkill's level rules: which bait a level may use, the legendary tier weight, the
 * double catch, bite keenness and scare chance. Every check body runs through Under, which swaps
 * FishingTuning's dials for a FishingConfig and swaps the earlier dials back in a finally block,
 * so no check's dials leak into another. Each check first measures the shipped dials at level 0,
 * at the unlocking level and at 99. It then nests a second Under with out-of-range dials and
 * expects the results held within their bounds. Run totals the failures through Check and Say.
 */
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The Fishing skill, under the shipped dials (<see cref="FishingConfig"/>'s defaults): which bait
/// a level may use, how the level opens the legendary tier, the double catch, and how it widens the
/// bite and keeps the fish from being scared off. A hostile dial cannot push any of them past its
/// bounds.
/// </summary>
public static class FishingSkillSelfTest
{
    public const string Section = "Fishing skill";

    public static int Run()
    {
        var failures = 0;
        failures += Check("BAIT WAITS FOR ITS LEVEL: poor bait from level 0, medium from 20, high from 50 - a level below is refused in words (MEDIUM QUALITY BAIT NEEDS FISHING 20), the level takes it; a dial past the bounds is held to 0..99", Bait);
        failures += Check("THE LEVEL OPENS THE LEGENDARY TIER: at level 0 a bait's legendary weight is a twentieth of its table's, at 99 the whole of it, and the common and rare weights never move; asking twice never compounds the scale", Legendary);
        failures += Check("THE DOUBLE CATCH: never below level 10, one in ten from 10, every catch at 99 - rolled through the game's own roll - and a double is told as the fish x2", DoubleCatch);
        failures += Check("A SKILLED HAND: the bite's windows are half again as wide at 99, and something scares every fish off at level 0 but six in ten at 99; a dial past the bounds never gives a chance outside 0..1 nor narrows the bite", Hand);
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

    /// <summary>Runs <paramref name="body"/> under <paramref name="config"/> (the shipped dials
    /// when null) and puts the dials back, so no check changes what another reads.</summary>
    private static bool Under(FishingConfig? config, Func<bool> body)
    {
        // Swap returns the dials it replaced, and the finally block puts them back even when body
        // throws.
        var before = FishingTuning.Swap(config ?? new FishingConfig());
        try { return body(); }
        finally { FishingTuning.Swap(before); }
    }

    /// <summary>
    /// Floats are compared within 0.001, because scaled weights and chances need not land exactly.
    /// </summary>
    private static bool Near(float a, float b) => MathF.Abs(a - b) < 0.001f;

    private static bool Bait() => Under(null, () =>
    {
        foreach (var (bait, level) in new[] { (BaitQuality.Poor, 0), (BaitQuality.Medium, 20), (BaitQuality.High, 50) })
        {
            // Each bait must unlock at exactly its listed level.
            if (FishingSkill.BaitLevel(bait) != level) return Say($"    {bait} needs {FishingSkill.BaitLevel(bait)}, not {level}");
            if (FishingSkill.LockedMessage(bait, level) != null) return Say($"    {bait} is refused at {level}");
            // One level below, the refusal must read as the bait's short name, then NEEDS FISHING,
            // then the level. Poor bait unlocks at 0, so it has no level below to test.
            if (level > 0 && FishingSkill.LockedMessage(bait, level - 1) != $"{Tackle.ShortName(bait)} NEEDS FISHING {level}")
                return Say($"    {bait} at {level - 1} reads '{FishingSkill.LockedMessage(bait, level - 1)}'");
        }
        // A Medium dial of -40 must be held to 0 and a High dial of 400 to 99. Level 99 must still
        // be able to use High bait, so a held dial never locks a bait away.
        return Under(new FishingConfig { MediumBaitLevel = -40, HighBaitLevel = 400 }, () =>
            FishingSkill.BaitLevel(BaitQuality.Medium) == 0 && FishingSkill.BaitLevel(BaitQuality.High) == 99
            && FishingSkill.CanUse(BaitQuality.High, 99)
            || Say($"    hostile dials need {FishingSkill.BaitLevel(BaitQuality.Medium)} and {FishingSkill.BaitLevel(BaitQuality.High)}"));
    });

    private static bool Legendary() => Under(null, () =>
    {
        foreach (var bait in new[] { BaitQuality.Poor, BaitQuality.Medium, BaitQuality.High })
        {
            // table holds the unscaled weights: index 2 is the legendary tier, and 0 and 1 are the
            // common and rare tiers.
            var table = FishBook.TierWeights(bait);
            var low = FishingSkill.TierWeights(bait, 0);
            // The repeated call must equal the first, so each call scales from the table's weights
            // afresh instead of compounding.
            var again = FishingSkill.TierWeights(bait, 0);
            var top = FishingSkill.TierWeights(bait, 99);
            // For example, a table legendary weight of 4 must read 0.2 at level 0 and 4 at level
            // 99.
            if (!Near(low[2], table[2] * 0.05f) || !Near(again[2], low[2]) || !Near(top[2], table[2]))
                return Say($"    {bait}'s legendary weight is {low[2]} at 0 ({again[2]} asked again), {top[2]} at 99, its table's {table[2]}");
            if (low[0] != table[0] || low[1] != table[1] || top[0] != table[0] || top[1] != table[1])
                return Say($"    {bait}'s common and rare weights moved");
        }
        // A negative level-0 weight must be held to 0 rather than weighing negatively.
        return Under(new FishingConfig { LegendaryWeightAtLevel0 = -2f }, () =>
            FishingSkill.LegendaryWeight(0) == 0f || Say($"    a negative dial weighs {FishingSkill.LegendaryWeight(0)}"));
    });

    private static bool DoubleCatch() => Under(null, () =>
    {
        // Level 9 is the last with no chance; level 10 gives 0.1 and level 99 gives exactly 1.
        if (FishingSkill.DoubleChance(9) != 0f || !Near(FishingSkill.DoubleChance(10), 0.1f) || FishingSkill.DoubleChance(99) != 1f)
            return Say($"    the chance is {FishingSkill.DoubleChance(9)} at 9, {FishingSkill.DoubleChance(10)} at 10, {FishingSkill.DoubleChance(99)} at 99");
        // A fixed seed makes the 1000 rolls come out the same on every run.
        var random = new Random(20261213);
        int doubles = 0;
        // Each pass rolls level 0, then 99, then 10 from the same Random, so the level-10 rolls
        // interleave with the other draws.
        for (int i = 0; i < 1000; i++)
        {
            if (FishingSkill.RollDouble(0, random)) return Say("    a level-0 catch came double");
            if (!FishingSkill.RollDouble(99, random)) return Say("    a level-99 catch came single");
            if (FishingSkill.RollDouble(10, random)) doubles++;
        }
        // At one in ten the expected count is 100; the 60 to 140 band allows for chance while
        // still catching a wrong rate.
        if (doubles < 60 || doubles > 140) return Say($"    {doubles} doubles in 1000 at level 10");
        // A single catch is told as the name alone; only a count of 2 adds x2.
        if (FishingSkill.CaughtLine("TROUT", 2) != "TROUT x2" || FishingSkill.CaughtLine("TROUT", 1) != "TROUT")
            return Say($"    told as '{FishingSkill.CaughtLine("TROUT", 2)}' and '{FishingSkill.CaughtLine("TROUT", 1)}'");
        return true;
    });

    private static bool Hand() => Under(null, () =>
    {
        // Keenness multiplies the bite's windows: 1 at level 0 and 1.5 at level 99.
        if (FishingSkill.BiteKeenness(0) != 1f || !Near(FishingSkill.BiteKeenness(99), 1.5f))
            return Say($"    the bite is {FishingSkill.BiteKeenness(0)} at 0, {FishingSkill.BiteKeenness(99)} at 99");
        // The scare chance falls from 1 at level 0 to 0.6 at level 99.
        if (FishingSkill.ScareChance(0) != 1f || !Near(FishingSkill.ScareChance(99), 0.6f))
            return Say($"    the scare is {FishingSkill.ScareChance(0)} at 0, {FishingSkill.ScareChance(99)} at 99");
        // Negative dials must be held: the scare chance to 0 and the keenness to 1, so the bite
        // never narrows below its unskilled width.
        return Under(new FishingConfig { ScareChanceAtMax = -3f, BiteKeennessAtMax = -1f }, () =>
            FishingSkill.ScareChance(99) == 0f && FishingSkill.BiteKeenness(99) == 1f
            || Say($"    hostile dials scare {FishingSkill.ScareChance(99)} and bite {FishingSkill.BiteKeenness(99)}"));
    });
}
