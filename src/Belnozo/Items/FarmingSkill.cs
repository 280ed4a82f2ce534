using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Belnozo.Core;
using Belnozo.World;

namespace Belnozo.Items;

/// <summary>
/// The Farming skill: how the level shortens crop growth, lengthens crop buffs, and adds bumper
/// harvests and extra seeds. The values come from <see cref="FarmingTuning"/>.
/// </summary>
public static class FarmingSkill
{
    /// <summary>
    /// Read on every access, so a change to the current tuning shows up at once in every value and
    /// text below.
    /// </summary>
    private static FarmingConfig Tuning => FarmingTuning.Current;

    /// <summary>Even the very first harvest hands back this many seeds, clamped to 1..<see cref="MostSeeds"/>.</summary>
    public static int SeedsAlways => Math.Clamp(Tuning.SeedsAlways, 1, MostSeeds);

    // The least share of the grow time a crop keeps.
    public const float LeastGrowShare = 0.1f;

    /// <summary>The grow-time shave at <paramref name="farming"/>, clamped into [0, 0.9].</summary>
    public static float GrowTimeCut(int farming)
    {
        double share = SkillCurve.Ramp(farming, 0f, Tuning.GrowTimeCutAtMax, Tuning.GrowTimeCurve);
        // The upper bound 0.9 matches LeastGrowShare, so a crop always keeps at least a tenth of
        // its grow time; a curve running negative is held at 0 so growth is never slowed.
        return (float)Math.Clamp(share, 0f, 0.9f);
    }

    public static float GrowFactor(int farming) => 1f - GrowTimeCut(farming);

    /// <summary>The grow time for <paramref name="spec"/> at <paramref name="farming"/>.</summary>
    public static float GrowSeconds(CropSpec spec, int farming) => spec.GrowSeconds * GrowFactor(farming);

    /// <summary>The chance at <paramref name="farming"/> that a plant gives a bumper crop.</summary>
    public static float BumperChance(int farming) => SkillCurve.Ladder(farming, Tuning.BumperLevels, Tuning.BumperChances);

    /// <summary>How many times the crop's yield a bumper crop gives, clamped to 1..8. Seeds are never multiplied.</summary>
    public static int BumperMultiplier => Math.Clamp(Tuning.BumperMultiplier, 1, 8);

    /// <summary>The chance at <paramref name="farming"/> a plant hands back a second seed.</summary>
    public static float SecondSeedChance(int farming) => SkillCurve.Ladder(farming, Tuning.SecondSeedLevels, Tuning.SecondSeedChances);

    /// <summary>If that second seed came, the chance of a third after it.</summary>
    public static float ThirdSeedChance(int farming) => SkillCurve.Ladder(farming, Tuning.ThirdSeedLevels, Tuning.ThirdSeedChances);

    /// <summary>The most seeds one harvest hands back - THREE.</summary>
    public const int MostSeeds = 3;

    /// <summary>What this harvest pays, decided once: <c>Crops</c> is <c>spec.Yield</c> times the bumper
    /// multiplier when it comes; seeds are <see cref="SeedsAlways"/> plus at most one more (<c>Second</c>)
    /// and, only if that one also came, at most one more after it (<c>Third</c>) - never past <see cref="MostSeeds"/>.
    /// Extra seeds are never multiplied.</summary>
    public static Gathering Gather(CropSpec spec, int farming, Random random)
    {
        // The roll is drawn even when the multiplier is 1, so the random sequence for the seed
        // rolls stays the same whatever the multiplier.
        bool bumper = SkillCurve.Roll(BumperChance(farming), random) && BumperMultiplier > 1;
        // Only the crop count is multiplied: a yield of 2 with a TRIPLE bumper gives 6 crops,
        // while seeds stay as rolled.
        int Crops = spec.Yield * (bumper ? BumperMultiplier : 1);
        int seeds = SeedsAlways;
        bool second = seeds < MostSeeds && SkillCurve.Roll(SecondSeedChance(farming), random);
        // The third seed is only rolled after a second came and only while one more still fits
        // under MostSeeds; with SeedsAlways at 2 the third roll never happens, and at 3 neither
        // extra roll is drawn.
        bool third = second && seeds + 1 < MostSeeds && SkillCurve.Roll(ThirdSeedChance(farming), random);
        // With SeedsAlways 1 and both rolls won, seeds becomes 1 + 1 + 1 = 3, exactly MostSeeds.
        seeds += (second ? 1 : 0) + (third ? 1 : 0);
        return new Gathering(Crops, seeds, bumper, second, third);
    }

    /// <summary>What one harvest pays.</summary>
    public readonly record struct Gathering(int Crops, int Seeds, bool Bumper, bool Second, bool Third);

    /// <summary>The multiplier a crop's buff runs under at <paramref name="farming"/> - never below 1.</summary>
    public static float BuffLength(int farming) => 1f + MathF.Max(0f, (float)SkillCurve.Ramp(farming, 0f, Tuning.BuffLengthAtMax, Tuning.BuffLengthCurve));

    /// <summary>A ripe crop's buff at <paramref name="farming"/>: 300 seconds under the level's multiplier.</summary>
    public static float BuffSeconds(int farming) => 300f * BuffLength(farming);

    /// <summary>A share as a whole percent, rounded.</summary>
    private static int Percent(float share) => (int)MathF.Round(share * 100f);

    public static string BumperWord
    {
        get
        {
            int multi = BumperMultiplier;
            // Multipliers without a word, including 1 and 5 to 8, read as a number followed by X,
            // e.g. "5X".
            return multi switch { 2 => "DOUBLE", 3 => "TRIPLE", 4 => "QUADRUPLE", _ => $"{multi}X" };
        }
    }

    // Every rung that sits at a level, as (level, share); non-finite values are skipped, shares clamped into [0, 1].
    private static IEnumerable<(int level, float share)> Rungs(int[] levels, float[] values)
    {
        // Missing tuning arrays yield no rungs, so the texts simply leave those lines out.
        if (levels is null || values is null) yield break;
        // Levels and values pair by index; extra entries in the longer array are ignored.
        for (int rung = 0; rung < Math.Min(levels.Length, values.Length); rung++)
            if (float.IsFinite(values[rung]))
                yield return (levels[rung], Math.Clamp(values[rung], 0f, 1f));
    }

    /// <summary>The rungs that land exactly at <paramref name="level"/>, in short milestone wording, joined by ", ".
    /// "" for a level of 0 or below.</summary>
    public static string MilestoneAt(int level)
    {
        // Rungs are matched by exact level, so a level of 0 or below returns "" before any list is
        // built.
        if (level <= 0) return "";
        var bits = new List<string>();
        foreach (var (frm, knew) in Rungs(Tuning.BumperLevels, Tuning.BumperChances))
            if (frm == level)
                bits.Add(knew >= 1f ? $"HARVEST HOME - EVERY PLANT GIVES {BumperWord}" : $"BUMPER CROP - {Percent(knew)}%");
        foreach (var (frm, knew) in Rungs(Tuning.SecondSeedLevels, Tuning.SecondSeedChances))
            if (frm == level)
                bits.Add($"SECOND SEED - {Percent(knew)}%");
        foreach (var (frm, knew) in Rungs(Tuning.ThirdSeedLevels, Tuning.ThirdSeedChances))
            if (frm == level)
                bits.Add($"THIRD SEED - {Percent(knew)}%");
        return string.Join(", ", bits);
    }

    /// <summary>The rungs that land exactly at <paramref name="level"/>, explained in full sentences with the next step
    /// of each curve. "" for a level of 0 or below.</summary>
    public static string ExplainAt(int level)
    {
        if (level <= 0) return "";
        var bits = new List<string>();
        foreach (var (frm, knew) in Rungs(Tuning.BumperLevels, Tuning.BumperChances))
            if (frm == level)
                bits.Add(knew >= 1f
                    ? $"EVERY RIPE PLANT YOU HARVEST NOW GIVES {BumperWord} THE CROP (THE SEEDS THAT COME BACK ARE NOT MULTIPLIED)."
                    : $"A RIPE PLANT YOU HARVEST HAS A {Percent(knew)}% CHANCE TO GIVE {BumperWord} THE CROP: A BUMPER CROP (THE SEEDS THAT COME BACK ARE NOT MULTIPLIED)." +
                      SkillCurve.NextStep(Tuning.BumperLevels, Tuning.BumperChances, level));
        // Not SeedsWord - that is a range; this names only the seeds every harvest gives.
        string seeds = SeedsAlways == 1 ? "ONE SEED" : $"{SeedsAlways} SEEDS";
        foreach (var (frm, knew) in Rungs(Tuning.SecondSeedLevels, Tuning.SecondSeedChances))
            if (frm == level)
                bits.Add($"EVERY PLANT YOU HARVEST ALWAYS HANDS BACK {seeds}. NOW THERE IS ALSO A {Percent(knew)}% CHANCE OF A SECOND SEED." +
                         SkillCurve.NextStep(Tuning.SecondSeedLevels, Tuning.SecondSeedChances, level));
        foreach (var (frm, knew) in Rungs(Tuning.ThirdSeedLevels, Tuning.ThirdSeedChances))
            if (frm == level)
                bits.Add($"WHEN A SECOND SEED COMES THERE IS A {Percent(knew)}% CHANCE OF A THIRD - THE MOST A PLANT HANDS BACK." +
                         SkillCurve.NextStep(Tuning.ThirdSeedLevels, Tuning.ThirdSeedChances, level));
        // Full sentences are joined by a space, unlike the milestone texts joined by ", ".
        return string.Join(" ", bits);
    }

    /// <summary>A level's standing line: the seed range, the grow-time cut and the buff length, as one sentence.</summary>
    public static string StandingAt(int level)
    {
        // SeedsWord ends in " BACK"; it is dropped so the sentence reads "A PLANT HANDS BACK 1-3
        // SEEDS".
        var bits = new List<string> { "A PLANT HANDS BACK " + SeedsWord(level).Replace(" BACK", "") };
        int cut = Percent(GrowTimeCut(level));
        if (cut > 0) bits.Add(string.Create(CultureInfo.InvariantCulture, $"CROPS YOU SOW RIPEN {cut}% FASTER"));
        // BuffLength is 1 plus the lengthening, so subtracting 1 leaves only the extra share: a
        // multiplier of 1.25 reads as 25% longer.
        int lasts = Percent(BuffLength(level) - 1f);
        if (lasts > 0) bits.Add(string.Create(CultureInfo.InvariantCulture, $"THE BUFF OF A CROP LASTS {lasts}% LONGER"));
        return $"BY THIS LEVEL {SkillCurve.Say(bits)}.";
    }

    /// <summary>How many seeds a farmer at <paramref name="farming"/> walks away with - the sure count through the cap.</summary>
    public static string SeedsWord(int farming)
    {
        int already = SeedsAlways;
        // The reachable range, not a rolled harvest.
        bool twins = SecondSeedChance(farming) > 0f;
        // The third seed can only add to the range when the second is possible, so a zero
        // second-seed chance caps the range at the sure count even if the third chance is above 0.
        int cap = twins && ThirdSeedChance(farming) > 0f ? MostSeeds : already + (twins ? 1 : 0);
        // The cap can exceed MostSeeds when SeedsAlways is already 3 and a chance is set; the Min
        // keeps the range within 1..3.
        int most = Math.Min(MostSeeds, cap);
        return most == already
            ? $"{already} SEED{(already == 1 ? "" : "S")} BACK"
            : $"{already.ToString(CultureInfo.InvariantCulture)}-{most.ToString(CultureInfo.InvariantCulture)} SEEDS BACK";
    }

    /// <summary>A level's running line: the seed range, then the grow-time cut and the buff length when they are above 0.</summary>
    public static string RunningAt(int level)
    {
        var bits = new List<string>
        {
            SeedsWord(level),
        };
        int cut = Percent(GrowTimeCut(level));
        if (cut > 0) bits.Add(string.Create(CultureInfo.InvariantCulture, $"-{cut}% GROW TIME"));
        int lasts = Percent(BuffLength(level) - 1f);
        if (lasts > 0) bits.Add(string.Create(CultureInfo.InvariantCulture, $"BUFFS +{lasts}%"));
        return string.Join(", ", bits);
    }

    /// <summary>What a seed or a crop reads on its item card, null otherwise.</summary>
    public static string CardLine(ItemDefinition item)
    {
        // Level 99 is taken as the top level for the "up to" figures on item cards; a seed is
        // checked before a crop, so an item that is both shows the seed line.
        if (Farm.OfSeed(item) is not null) return $"FARMING CUTS THE GROWTH BY UP TO {Percent(GrowTimeCut(99))}%";
        if (Farm.OfCrop(item) is not null) return $"FARMING: BUFF UP TO {Percent(BuffLength(99) - 1f)}% LONGER";
        return null;
    }
}
