/*
 * Builds the text that says what a skill level brings. For dispatches by skill to a line builder,
 * local for forging, harvesting and cooking and the skill's own ExplainAt for the others, then
 * adds a second standing line for skills that have one. Forging reads the live CombatTuning and
 * the forge materials table, so its text follows the tuning in force. Harvesting lines are fixed
 * and always carry NotBuilt. Cooking takes its meats, heal bonus and yield from Larder.
 */
using System.Globalization;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The words that describe what a skill level brings.
/// </summary>
public static class RungWords
{
    /// <summary>Added to the end of any line that describes something that is not built yet.</summary>
    public const string NotBuilt = " NOT BUILT YET: HARVESTING DOES NOT CHANGE WHAT YOU GATHER, SO THE YIELD LINE UNDER THE NAME IS A PLAN TOO.";

    public static string For(Attribute skill, int level)
    {
        string line = skill switch { Attribute.Forging => Forging(level), Attribute.Harvesting => Harvesting(level), Attribute.Cooking => Cooking(level), Attribute.Fishing => FishingSkill.ExplainAt(level), Attribute.Farming => FarmingSkill.ExplainAt(level), Attribute.Smithing => SmithingSkill.ExplainAt(level), _ => "" };
        // An empty first line returns empty even when a standing line exists. For example, cooking
        // at a level with no bonus and no new meat gives no text at all.
        if (line.Length == 0)
            return "";
        // Some skills also state where they stand at this level, on a second line.
        string standing = skill switch { Attribute.Cooking => CookingStanding(level), Attribute.Fishing => FishingSkill.StandingAt(level), Attribute.Farming => FarmingSkill.StandingAt(level), Attribute.Smithing => SmithingSkill.StandingAt(level), _ => "" };
        return standing.Length > 0 ? line + "\n" + standing : line;
    }

    /// <summary>A share given as a whole percent.</summary>
    private static int Percent(float share) => (int)MathF.Round(share * 100f);

    private static string Forging(int level)
    {
        if (level <= 0)
            return "";
        var tuning = CombatTuning.Current;
        foreach (var line in ForgeMaterials.All)
        {
            // Materials are checked first, so a material level wins over the salvage and discount
            // lines, and the first matching material wins. The level > 1 test keeps a material at
            // level 1 from ever producing a line.
            if (line.RequiredForgingLevel == level && level > 1) // The first level unlocks nothing
            {
                string who = line.ForWeapons && line.ForArmour ? "WEAPONS AND ARMOUR" : line.ForWeapons ? "WEAPONS" : "ARMOUR";
                return line.Display.ToUpperInvariant() + " OPENS AT THE FORGE BENCH: YOU CAN NOW BUILD " + who + " OUT OF IT. BELOW THIS LEVEL THE BENCH REFUSES IT.";
            }
        }
        if (level == tuning.SalvageForgingLevel)
            return "AT A FORGE BENCH YOU CAN NOW BREAK A PIECE OF GEAR BACK DOWN FOR BLOCKS: " + SalvageScreen.RateHeadline(tuning.SalvageBlocksPerBlock) + ".";
        // A null discount list counts as empty, so only the material and salvage lines can appear.
        var discount = tuning.ForgingDiscountLevels ?? Array.Empty<int>();
        for (int i = 0; i < discount.Length; i++)
            if (discount[i] == level)
            {
                // The position in the list sets the step, so the level listed second reads as 2
                // blocks less.
                int step = i + 1;
                return $"EVERY PIECE YOU BUILD AT A BENCH NOW COSTS {step} BLOCK{(step == 1 ? "" : "S")} LESS IN ALL - UP TO {3} OFF EACH MATERIAL, THE DEAREST FIRST. THE LAST BLOCK OF A MATERIAL IS ALWAYS PAID.";
            }
        return "";
    }

    private static string Harvesting(int level)
    {
        string line = level switch
        {
            10 => "FALLEN LOGS WOULD PAY WOOD BY THEIR SIZE.",
            20 => "ORE BLOCKS YOU MINE WOULD HAVE A 15% CHANCE TO GIVE DOUBLE.",
            30 => "ROCK SEAMS WOULD COME IN BIGGER CLUSTERS.",
            45 => "ORE HIDDEN IN STONE WOULD GLOW THROUGH IT, SO YOU CAN SEE WHERE TO DIG.",
            60 => "ORE BLOCKS WOULD HAVE A 30% CHANCE TO GIVE DOUBLE, AND DEEP VEINS WOULD OPEN UP.",
            75 => "WHAT YOU TAKE FROM A CREATURE WOULD COME ONE GRADE BETTER.",
            98 => "ORE BLOCKS WOULD HAVE A 50% CHANCE TO GIVE DOUBLE, AND EVERY LOG WOULD GIVE TWICE THE WOOD.",
            _ => "",
        };
        // NotBuilt is added only to levels that have a line, so every other level stays empty.
        return line.Length == 0 ? "" : line + NotBuilt;
    }

    private static string Cooking(int level)
    {
        if (level <= 0)
            return "";
        var words = new List<string>();
        // At most one of the 99, 60 and 50 lines is picked, and the meat line can follow it.
        if (level == 99)
            words.Add($"EVERY MEAL YOU COOK NOW HEALS {Percent(0.5f)}% MORE WHEN IT IS EATEN, UP FROM {Percent(0.25f)}%.");
        else if (level == 60)
            words.Add("EVERY RAW PIECE YOU PUT ON THE FIRE NOW COMES OFF THE TRAY AS TWO COOKED PIECES.");
        else if (level == 50)
            words.Add($"EVERY MEAL YOU COOK NOW HEALS {Percent(0.25f)}% MORE WHEN IT IS EATEN.");
        // The meats that open at this level, taken from the same table the oven uses.
        var newMeats = Larder.MeatsAt(level);
        if (newMeats.Count > 0)
            words.Add("THE OVEN WILL NOW TAKE " + string.Join(", ", newMeats.Select(m => m.ToUpperInvariant())) + ". A MEAT THAT ASKS FOR MORE COOKING THAN YOU HAVE STAYS IN THE BAG.");
        // The parts are joined with spaces, and an empty list gives an empty string, which For
        // then treats as no line.
        return string.Join(" ", words);
    }

    /// <summary>The standing at a level, read off the same curves the cook reads. Numbers are
    /// formatted with the invariant culture.</summary>
    private static string CookingStanding(int level)
    {
        // The cook-time part is always present, so the standing is never empty. For example, level
        // 10 at 0.15 seconds per point reads 1.5, because the 0.## format drops trailing zeros.
        var parts = new List<string> { string.Create(CultureInfo.InvariantCulture, $"EVERY PIECE COOKS {level * CombatTuning.Current.CookSecondsPerCookingPoint:0.##} SECONDS FASTER (NEVER UNDER {1f:0.##} SECOND)") };
        // Percent rounds to a whole number, so a bonus of 0.25 reads as 25%.
        if (Larder.HealBonusAt(level) > 0f) parts.Add($"EVERY MEAL HEALS {Percent(Larder.HealBonusAt(level))}% MORE");
        if (Larder.YieldAt(level) > 1) parts.Add("EVERY RAW PIECE COMES OFF THE TRAY AS TWO COOKED");
        return "BY THIS LEVEL " + SkillCurve.Say(parts) + ".";
    }
}
