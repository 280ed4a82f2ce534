using System.Globalization;
using System.Runtime.CompilerServices;
using Belnozo.Core;

namespace Belnozo.Items;

// Smithing: the skill behind the furnace. This module holds the recipes and every number the level
// moves - smelt time, how long a log burns, how many batches wait, and the odds of a rich batch.
// The numbers themselves come from the smithing tuning; the limits here hold whatever it says.
public static class SmithingSkill
{
    public const string CopperId = "copper";
    public const string AluminumId = "aluminum";
    public const string BrassId = "brass";
    public const string IronId = "iron";
    public const string SteelId = "steel";

    // the floor the furnace knows. A batch under one second is a batch you never see, so every
    // batch costs at least a second.
    public const float LeastBatchSeconds = 1f;

    // the most a furnace may ever owe on one batch - ten minutes, kept here and not in the tuning
    // file because a tuning number must never be the one that makes a wedged furnace wedge for good
    public const float MostBatchSeconds = 600f;

    // the biggest a batch may make, so one log can never be worth a stack of ingots
    public const int MostYield = 20;

    // the most a furnace can be hurried and the most a queue can ever hold, whatever the file says
    public const float LeastTimeShare = 0.1f;
    public const int MostQueue = 64;

    private static SmithingConfig Tuning => SmithingTuning.Current;

    /// <summary>
    /// Any level is read as 0 through 99, so a negative or oversized tuning level can never put a
    /// recipe out of reach or below the floor.
    /// </summary>
    private static int Level(int level) => Math.Clamp(level, 0, 99);

    // refuses anything less than a second or more than MostBatchSeconds, so the furnace always
    // owes something real on a batch and the most it ever owed is something a player could wait out
    private static float Seconds(float seconds) =>
        !float.IsFinite(seconds) ? LeastBatchSeconds : Math.Clamp(seconds, LeastBatchSeconds, MostBatchSeconds);

    // yield is clamped to MostYield so one log can never be worth a stack of ingots at any level
    private static SmeltRecipe Make(string id, int level, ForgeMaterial output,
        IReadOnlyList<SmeltInput> inputs, int yield, float seconds)
        => new(id, ForgeMaterials.BillName(output), Level(level), inputs, output, Math.Clamp(yield, 1, MostYield), Seconds(seconds));

    // copper ore into copper ingots
    public static SmeltRecipe CopperIngot => Make(CopperId, Tuning.CopperIngotLevel, ForgeMaterial.Copper,
        [new SmeltInput(ForgeMaterial.CopperOre, Math.Clamp(Tuning.CopperIngotOre, 1, 99))],
        Tuning.CopperIngotYield, Tuning.CopperIngotSeconds);

    // same bargain as copper, with aluminum ore
    public static SmeltRecipe AluminumIngot => Make(AluminumId, Tuning.AluminumIngotLevel, ForgeMaterial.Aluminum,
        [new SmeltInput(ForgeMaterial.AluminumOre, Math.Clamp(Tuning.AluminumIngotOre, 1, 99))],
        Tuning.AluminumIngotYield, Tuning.AluminumIngotSeconds);

    // brass is copper ore with aluminum ore in the same batch; the aluminum is left out where the
    // tuning asks for none
    public static SmeltRecipe Brass
    {
        get
        {
            var inputs = new List<SmeltInput> { new(ForgeMaterial.CopperOre, Math.Clamp(Tuning.BrassCopper, 1, 99)) };
            if (Tuning.BrassAluminum > 0) inputs.Add(new SmeltInput(ForgeMaterial.AluminumOre, Math.Clamp(Tuning.BrassAluminum, 1, 99)));
            return Make(BrassId, Tuning.BrassLevel, ForgeMaterial.Brass, inputs, Tuning.BrassYield, Tuning.BrassSeconds);
        }
    }

    // iron ore into iron ingots
    public static SmeltRecipe IronIngot => Make(IronId, Tuning.IronIngotLevel, ForgeMaterial.Iron,
        [new SmeltInput(ForgeMaterial.IronOre, Math.Clamp(Tuning.IronIngotOre, 1, 99))],
        Tuning.IronIngotYield, Tuning.IronIngotSeconds);

    // steel is iron ore hardened with copper ingots in the same heat; the copper is left out where
    // the tuning asks for none
    public static SmeltRecipe Steel
    {
        get
        {
            var inputs = new List<SmeltInput> { new(ForgeMaterial.IronOre, Math.Clamp(Tuning.SteelIron, 1, 99)) };
            if (Tuning.SteelCopper > 0) inputs.Add(new SmeltInput(ForgeMaterial.Copper, Math.Clamp(Tuning.SteelCopper, 1, 99)));
            return Make(SteelId, Tuning.SteelLevel, ForgeMaterial.Steel, inputs, Tuning.SteelYield, Tuning.SteelSeconds);
        }
    }

    /// <summary>
    /// Built fresh on each read from the current tuning and sorted by level, so callers always see
    /// recipes in unlock order; the sort is stable, so recipes sharing a level keep the order
    /// listed here.
    /// </summary>
    public static IReadOnlyList<SmeltRecipe> Recipes => new[] { CopperIngot, AluminumIngot, Brass, IronIngot, Steel }
        .OrderBy(recipe => recipe.Level).ToList();

    /// <summary>
    /// Ids match exactly and case-sensitively, so "Copper" finds nothing; an unknown id gives null.
    /// </summary>
    public static SmeltRecipe? Find(string id) => Recipes.FirstOrDefault(r =>
        string.Equals(r.Id, id, StringComparison.Ordinal));

    // the recipe that makes this material, if the furnace makes it
    public static SmeltRecipe? Making(ForgeMaterial material) =>
        Recipes.FirstOrDefault(r => r.Output == material);

    /// <summary>
    /// A level-0 recipe is open to every smithing level, including a negative one.
    /// </summary>
    public static bool CanSmelt(SmeltRecipe recipe, int smithing) => smithing >= recipe.Level;

    // the fraction of smelt time the level takes off: never below nothing and never more than nine
    // tenths, so a batch always takes some time
    public static float SmeltTimeCut(int smithing) => Math.Clamp(
        SkillCurve.Ramp(smithing, 0f, Tuning.SmeltTimeCutAtMax, Tuning.SmeltTimeCurve), 0f, 0.9f);

    // the share of a recipe's time a batch takes at this level
    public static float SmeltFactor(int smithing) => 1f - SmeltTimeCut(smithing);

    /// <summary>
    /// Clamped again after the level's share, so a heavy cut on a short recipe still costs a
    /// second: a 1.5 s recipe at a 0.9 cut gives 0.15 s, raised to 1 s.
    /// </summary>
    public static float SmeltSeconds(SmeltRecipe recipe, int smithing) =>
        Math.Clamp(recipe.Seconds * SmeltFactor(smithing), LeastBatchSeconds, MostBatchSeconds);

    /// <summary>
    /// A non-finite tuning value falls back to 20 seconds per log rather than to the floor, so a
    /// broken file leaves fuel at a workable burn.
    /// </summary>
    public static float SecondsPerLog => !float.IsFinite(Tuning.SecondsPerLog) ? 20f
        : Math.Clamp(Tuning.SecondsPerLog, LeastBatchSeconds, MostBatchSeconds);

    // one log is the whole fuel bill at every level; the level only makes the log burn longer,
    // up to five times as long
    public static float FuelLife(int smithing) => 1f + Math.Clamp(
        SkillCurve.Ramp(smithing, 0f, Math.Clamp(Tuning.FuelLifeAtMax, 0f, 4f), Tuning.FuelLifeCurve), 0f, 4f);

    /// <summary>
    /// FuelLife is at least 1, so this never divides by zero and sits between 0.2 and 1.
    /// </summary>
    public static float FuelPerSecond(int smithing) => 1f / FuelLife(smithing);

    /// <summary>
    /// The base is clamped first, then each threshold the level has reached adds one step; a null
    /// list adds nothing. With base 2, step 2 and thresholds at 10 and 30, level 35 holds 6, and
    /// the total is held within 1 to MostQueue.
    /// </summary>
    public static int QueueSize(int smithing) => Math.Clamp(
        Math.Clamp(Tuning.QueueBase, 1, MostQueue) + (Tuning.QueueLevels ?? Array.Empty<int>()).Count(at => smithing >= at) * Math.Clamp(Tuning.QueueStep, 0, 16),
        1, MostQueue);

    // the odds one batch comes out rich at this level, and how many times over a rich batch comes out
    public static float RichChance(int smithing) => SkillCurve.Ladder(smithing, Tuning.RichLevels, Tuning.RichChances);
    /// <summary>
    /// Held between 1 and 8, so a rich batch never gives fewer ingots than a plain one.
    /// </summary>
    public static int RichMultiplier => Math.Clamp(Tuning.RichMultiplier, 1, 8);

    // how many times over a rich batch comes out, in words, so no line hard-codes a "3X" to hunt down
    public static string RichWord
    {
        get
        {
            int times = RichMultiplier;
            // Only 2 and 3 have words; any other multiplier prints as a number, e.g. "4 TIMES".
            return times switch { 2 => "TWICE", 3 => "THREE TIMES", _ => times + " TIMES" };
        }
    }

    // a chance shown the way the rest of the skill books show shares: a whole number of percent
    private static int Percent(float share) => (int)MathF.Round(share * 100f);

    // what this level opens, in short: the recipes it smelts, a bigger queue and a rich-smelt rung -
    // empty where it opens nothing
    public static string MilestoneAt(int level)
    {
        // Level 0 and below open nothing, so level-0 recipes never print here.
        if (level <= 0) return "";
        var hit = new List<string>();
        foreach (SmeltRecipe recipe in Recipes.OrderBy(r => r.Level))
            if (recipe.Level == level) hit.Add("SMELT " + recipe.Name);
        // A queue threshold with a zero step adds no slots, so it is not named as a milestone.
        if ((Tuning.QueueLevels ?? Array.Empty<int>()).Contains(level) && Math.Clamp(Tuning.QueueStep, 0, 16) > 0)
            hit.Add($"FURNACE HOLDS {QueueSize(level)} BATCHES");
        foreach ((int at, float chance) in SkillCurve.Rungs(Tuning.RichLevels, Tuning.RichChances))
            if (at == level)
                hit.Add(chance >= 1f
                    ? "MASTER SMELTER - EVERY BATCH " + RichWord + " OVER"
                    : $"RICH SMELT - {Percent(chance)}%");

        // An empty list joins to "", matching the empty result above.
        return string.Join(", ", hit);
    }

    // what this level means to the player, in whole sentences
    public static string ExplainAt(int level)
    {
        // Same filters as MilestoneAt, so the sentences always match the short milestone list.
        if (level <= 0) return "";
        var hit = new List<string>();
        foreach (SmeltRecipe recipe in Recipes.OrderBy(r => r.Level))
            if (recipe.Level == level)
                hit.Add($"THE FURNACE CAN NOW SMELT {FurnaceRules.Cost(recipe)} INTO {ForgeMaterials.BillName(recipe.Output, recipe.Yield)}. BELOW THIS LEVEL IT REFUSES THE BATCH.");
        // The previous level's size is level - 1, so the "up from" figure leaves out only the
        // threshold at this level.
        if ((Tuning.QueueLevels ?? Array.Empty<int>()).Contains(level) && Math.Clamp(Tuning.QueueStep, 0, 16) > 0)
            hit.Add($"THE FURNACE NOW HOLDS {QueueSize(level)} BATCHES WAITING TO SMELT, UP FROM {QueueSize(level - 1)}: PUT MORE IN AND LEAVE IT TO WORK.");
        foreach ((int at, float chance) in SkillCurve.Rungs(Tuning.RichLevels, Tuning.RichChances))
            if (at == level)
                hit.Add(chance >= 1f
                    ? $"EVERY BATCH YOU SMELT NOW COMES OUT {RichWord} OVER: {RichWord} THE INGOTS FROM THE SAME ORE AND WOOD, EVERY TIME."
                    : $"A BATCH YOU PUT IN HAS A {Percent(chance)}% CHANCE TO COME OUT {RichWord} OVER: {RichWord} THE INGOTS FROM THE SAME ORE AND WOOD.{SkillCurve.NextStep(Tuning.RichLevels, Tuning.RichChances, level)}");

        return string.Join(" ", hit);
    }

    // where the level puts the furnace: what smelting costs, what a log burns for, and how many
    // batches the furnace may wait on - as the player feels them. Unlocks belong to the card's own
    // recipe lines, so nothing here names what a level opens - that would print twice.
    public static string StandingAt(int level)
    {
        var bits = new List<string>();
        // Rounded to whole percent, so a cut under half a percent is left unsaid rather than shown
        // as 0%.
        int cut = Percent(SmeltTimeCut(level));
        // Invariant culture keeps the numbers in the same form whatever the player's locale.
        if (cut > 0) bits.Add(string.Create(CultureInfo.InvariantCulture, $"SMELTING TAKES {cut}% LESS TIME"));
        // FuelLife is 1 with no bonus, so the excess is the bonus: 1.35 becomes "35% LONGER".
        int burn = Percent(FuelLife(level) - 1f);
        if (burn > 0) bits.Add(string.Create(CultureInfo.InvariantCulture, $"A LOG BURNS {burn}% LONGER"));
        // The queue line is always added, so the bullet list is never empty.
        bits.Add(string.Create(CultureInfo.InvariantCulture, $"THE FURNACE HOLDS {QueueSize(level)} BATCHES"));
        return "BY THIS LEVEL " + SkillCurve.Say(bits) + ".";
    }

    /// <summary>
    /// The same three figures as StandingAt in short tag form, for a running readout.
    /// </summary>
    public static string RunningAt(int level)
    {
        var bits = new List<string>();
        int cut = Percent(SmeltTimeCut(level));
        if (cut > 0) bits.Add(string.Create(CultureInfo.InvariantCulture, $"-{cut}% SMELT TIME"));
        int burn = Percent(FuelLife(level) - 1f);
        if (burn > 0) bits.Add(string.Create(CultureInfo.InvariantCulture, $"LOGS +{burn}%"));
        bits.Add(string.Create(CultureInfo.InvariantCulture, $"QUEUE {QueueSize(level)}"));
        return string.Join(", ", bits);
    }

    // the one line a material's card adds: which furnace recipe smelts it, or what it smelts into.
    // null where nothing smelts it, so the card's existing lines are untouched everywhere else
    public static string? CardLine(ItemDefinition item)
    {
        // Only materials whose name parses as a ForgeMaterial get a line; everything else returns
        // null.
        if (item.Category != ItemCategory.Material || !Enum.TryParse(item.Material, out ForgeMaterial material)) return null;
        // An ore is checked first for the ingot it smelts into, so ores read "SMELTS INTO" and the
        // ingot itself reads "SMELTED AT".
        if (ForgeMaterials.IngotOf(material) is { } blended && Making(blended) is { } blend)
            return "SMELTS INTO " + ForgeMaterials.BillName(blended) + (blend.Level > 0 ? $" AT SMITHING {blend.Level}" : " AT A FURNACE");
        if (Making(material) is not { } smelted) return null;
        // a recipe at level 0 needs no SMITHING level, so the line never prints a bare
        // "AT SMITHING 0", which is no level at all
        return smelted.Level > 0 ? $"SMELTED AT A FURNACE: SMITHING {smelted.Level}" : "SMELTED AT A FURNACE FROM ORE";
    }
}
