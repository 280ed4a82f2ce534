using System.Linq;

namespace Belnozo.Items;

/// <summary>
/// What the Fishing level does: bait unlocks, catch odds, double catches
/// and the lines that describe them.
/// </summary>
public static class FishingSkill
{
    public const string DoubleLine = "DOUBLE CATCH!";

    private static Core.FishingConfig Tuning => Core.FishingTuning.Current;

    /// <summary>
    /// Share of the way along the skill curve at a Fishing level.
    /// </summary>
    public static float Progress(int fishing) => SkillCurve.Progress(fishing);

    /// <summary>
    /// One of the fishing scales: level 0 is `atZero`, max level is
    /// `atMax`, and `curve` shapes the climb.
    /// </summary>
    public static float Ramp(int fishing, float atZero, float atMax, float curve)
    {
        return SkillCurve.Ramp(fishing, atZero, atMax, curve);
    }

    /// <summary>
    /// The Fishing level a bait demands: Poor at 0, Medium and High from
    /// the tuning, clamped to 0..99.
    /// </summary>
    public static int BaitLevel(BaitQuality bait)
    {
        return bait switch
        {
            BaitQuality.Medium => System.Math.Clamp(Tuning.MediumBaitLevel, 0, 99),
            BaitQuality.High => System.Math.Clamp(Tuning.HighBaitLevel, 0, 99),
            _ => 0,
        };
    }

    /// <summary>Whether a caster at this Fishing level may use the bait.</summary>
    public static bool CanUse(BaitQuality bait, int fishing)
    {
        return fishing >= BaitLevel(bait);
    }

    /// <summary>The rejection for a bait, or null when the bait is
    /// usable. Worded for a chat line.</summary>
    public static string LockedMessage(BaitQuality bait, int fishing)
    {
        // The rejection is built only when the bait is locked. Callers treat null as "allowed", so
        // don't return an empty string instead.
        return CanUse(bait, fishing)
            ? null
            : $"{Tackle.ShortName(bait)} NEEDS FISHING {BaitLevel(bait)}";
    }

    /// <summary>The level requirement line for a bait item's card. Null
    /// for anything but a bait that needs a level.</summary>
    public static string CardLine(ItemDefinition item)
    {
        // This returns null both for non-bait items and for bait with no level requirement, so
        // Poor bait cards get no line.
        if (Tackle.QualityOf(item) is not { } bait || BaitLevel(bait) == 0)
        {
            return null;
        }
        return $"NEEDS FISHING {BaitLevel(bait)} TO USE";
    }

    /// <summary>The multiplier on the legendary tier's weight at a level,
    /// ramping from the tuning's level-0 value up to 1.</summary>
    public static float LegendaryWeight(int fishing)
    {
        // Both floors keep a negative tuning value from turning the legendary weight negative. A
        // negative weight would break the weighted pick.
        return System.MathF.Max(
            0f,
            Ramp(
                fishing,
                System.MathF.Max(0f, Tuning.LegendaryWeightAtLevel0),
                1f,
                Tuning.LegendaryCurve));
    }

    /// <summary>The weights a caster's catches roll with: the bait's own
    /// table, with the legendary tier scaled by the level.</summary>
    public static float[] TierWeights(BaitQuality bait, int fishing)
    {
        float[] weights = FishBook.TierWeights(bait);
        // FishBook.TierWeights gives a fresh array or a shared one, and it isn't shown which; the
        // in-place scale here writes into whatever it returns, so index 2 is the legendary tier.
        // Copy first if the table is shared.
        weights[2] *= LegendaryWeight(fishing);
        return weights;
    }

    /// <summary>A skilled hand reads the water and times the strike: the
    /// windows widen with the level.</summary>
    public static float BiteKeenness(int fishing)
    {
        // A negative tuning value is floored at 0, so the factor never drops below 1. With
        // BiteKeennessAtMax 0.5 and Progress 0.4, the factor is 1.2.
        return 1f + System.MathF.Max(0f, Tuning.BiteKeennessAtMax) * Progress(fishing);
    }

    /// <summary>Chance a catch is a second of the same fish: the ladder
    /// over Fishing level.</summary>
    public static float DoubleChance(int fishing)
    {
        return SkillCurve.Ladder(fishing, Tuning.DoubleCatchLevels, Tuning.DoubleCatchChances);
    }

    /// <summary>Whether a landed fish is a double.</summary>
    public static bool RollDouble(int fishing, System.Random random)
    {
        return SkillCurve.Roll(DoubleChance(fishing), random);
    }

    /// <summary>What a catch is called, with the count past one: the
    /// double lands as two of the same name.</summary>
    public static string CaughtLine(string name, int count)
    {
        return count <= 1 ? name : $"{name} x{count}";
    }

    /// <summary>Chance something scares the fish off, from the tuning's
    /// two ends by the fishing level.</summary>
    public static float ScareChance(int fishing)
    {
        // The ramp starts at 1, so a level-0 caster loses every fish that something scares. The
        // clamp keeps a tuning end outside 0..1 from giving an impossible chance.
        return System.Math.Clamp(
            Ramp(fishing, 1f, Tuning.ScareChanceAtMax, Tuning.ScareCurve),
            0f,
            1f);
    }

    /// <summary>The unlocks reached at a Fishing level, as short names
    /// joined by commas.</summary>
    public static string MilestoneAt(int level)
    {
        System.Collections.Generic.List<string> lines = new();
        // The level > 0 guard matters because Poor bait and any tuning value clamped to 0 sit at
        // level 0. Without it, level 0 would list those baits as unlocks.
        if (level > 0 && level == BaitLevel(BaitQuality.Medium))
        {
            lines.Add("MEDIUM QUALITY BAIT");
        }
        if (level > 0 && level == BaitLevel(BaitQuality.High))
        {
            lines.Add("HIGH QUALITY BAIT");
        }
        // Null tuning arrays count as empty, and a length mismatch stops at the shorter array, so
        // an unpaired level or chance is ignored.
        int[] levels = Tuning.DoubleCatchLevels ?? System.Array.Empty<int>();
        float[] chances = Tuning.DoubleCatchChances ?? System.Array.Empty<float>();
        for (int step = 0; step < System.Math.Min(levels.Length, chances.Length); step++)
        {
            // Ladder steps at level 0 are skipped, so a fresh caster never gets a milestone for a
            // double chance they start with. ExplainAt relies on its own early return to do the
            // same.
            if (levels[step] != level || level == 0)
            {
                continue;
            }
            // Any chance of 1 or more after the clamp reads as "every catch". Otherwise the chance
            // is shown rounded: 0.125 shows as 13%.
            float chance = System.Math.Clamp(chances[step], 0f, 1f);
            lines.Add(
                chance >= 1f
                    ? "EVERY CATCH A DOUBLE"
                    : $"DOUBLE CATCH - {(int)System.MathF.Round(chance * 100f)}%");
        }
        return string.Join(", ", lines);
    }

    /// <summary>A bait's percentage of catches that roll legendary: its
    /// table's legendary weight against the total.</summary>
    private static int LegendaryShare(BaitQuality bait)
    {
        float[] share = FishBook.TierWeights(bait);
        // A table whose weights sum to zero gives NaN here, and casting NaN to int has no reliable
        // result. A table of 80, 15 and 5 gives 5 / 100 * 100 = 5%.
        return (int)System.MathF.Round(share[2] / share.Sum() * 100f);
    }

    /// <summary>What a level change means to the caster, as the
    /// milestone chat line: the unlocks reached and what each buys.
    /// Empty when nothing was reached.</summary>
    public static string ExplainAt(int level)
    {
        if (level <= 0)
        {
            return "";
        }
        System.Collections.Generic.List<string> lines = new();
        if (level == BaitLevel(BaitQuality.Medium))
        {
            lines.Add(
                $"YOU CAN NOW CAST WITH MEDIUM QUALITY BAIT. BETTER BAIT MEANS BETTER ODDS OF A RARE OR LEGENDARY FISH: AT BEST {LegendaryShare(BaitQuality.Medium)}% OF CATCHES ARE LEGENDARY, AGAINST {LegendaryShare(BaitQuality.Poor)}% ON POOR BAIT.");
        }
        if (level == BaitLevel(BaitQuality.High))
        {
            lines.Add(
                $"YOU CAN NOW CAST WITH HIGH QUALITY BAIT, THE BEST THERE IS: AT BEST {LegendaryShare(BaitQuality.High)}% OF CATCHES ARE LEGENDARY, AGAINST {LegendaryShare(BaitQuality.Medium)}% ON MEDIUM BAIT.");
        }
        int[] levels = Tuning.DoubleCatchLevels ?? System.Array.Empty<int>();
        float[] chances = Tuning.DoubleCatchChances ?? System.Array.Empty<float>();
        for (int step = 0; step < System.Math.Min(levels.Length, chances.Length); step++)
        {
            if (levels[step] != level)
            {
                continue;
            }
            float chance = System.Math.Clamp(chances[step], 0f, 1f);
            lines.Add(
                chance >= 1f
                    ? "EVERY FISH YOU LAND IS NOW A DOUBLE CATCH: TWO OF THE SAME FISH FOR ONE CAST, EVERY TIME."
                    : $"EACH FISH YOU LAND HAS A {(int)System.MathF.Round(chance * 100f)}% CHANCE TO BE A DOUBLE CATCH: TWO OF THE SAME FISH FOR ONE CAST.{SkillCurve.NextStep(levels, chances, level)}");
        }
        return string.Join(" ", lines);
    }

    /// <summary>The caster's standing at a level in plain words: the
    /// legendary odds, the scare chance and the double chance.</summary>
    public static string StandingAt(int level)
    {
        // InvariantCulture keeps the number formatting the same on every locale. LegendaryWeight
        // 0.5 shows as 50%.
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"BY THIS LEVEL YOUR LEGENDARY ODDS ARE {LegendaryWeight(level) * 100f:0}% OF THE BAIT'S BEST, A FISH IS SCARED OFF {ScareChance(level) * 100f:0}% OF THE TIME SOMETHING WOULD SCARE IT AND {DoubleChance(level) * 100f:0}% OF YOUR CATCHES ARE DOUBLES.");
    }

    /// <summary>The same figures in short form, one line.</summary>
    public static string RunningAt(int level)
    {
        return string.Create(
            System.Globalization.CultureInfo.InvariantCulture,
            $"x{LegendaryWeight(level):0.00} LEGENDARY, SCARE {ScareChance(level) * 100f:0}%, DOUBLE {DoubleChance(level) * 100f:0}%");
    }
}
