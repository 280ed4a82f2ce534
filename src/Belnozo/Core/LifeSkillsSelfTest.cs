using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.Core.Intro;

namespace Belnozo.Core;

/// <summary>
/// Six of the nine attributes build by doing: Forging, Harvesting, Cooking, Fishing, Farming and
/// Smithing, each levelling by what has <i>happened</i> - a piece fired, a rock got into the pouch,
/// a catch, a loaf off the oven, an ingot tipped, a harvest out of the ground. Here is the rule, the
/// curve, the gamemaker's dials, the levelling-up notice and the save.
/// </summary>
public static class LifeSkillsSelfTest
{
    private const int NodeX = 5120, NodeZ = 6400;

    /// <summary>Runs every check, says so in the log, and returns how many failed.</summary>
    public static int Run()
    {
        int failures = 0;
        failures += Check("K1 THE SIX AND THE THREE: Forging, Harvesting, Cooking, Fishing, Farming and Smithing are the life skills, in the Character tab's order; Health, Stamina and Damage are the ones a point is spent on; the nine attributes keep the numbers the wire names them by (0 to 8)", K1TheSix);
        failures += Check("K2 THE CURVE: the experience that reaches a level is the dials' round(base x level ^ exponent), strictly rising from level 1 to 99, its own inverse (the highest level an amount reaches), capped at the top's, and a damaged dial file (nought, negative, huge, not a number, infinite) cannot break it", K2TheCurve);
        failures += Check("K3 THE ONE DOOR: experience raises the level along the curve and says so exactly when it rose; nought, less, or a point-spent attribute earns nothing; a level is never lost, never past 99, and a level set by hand has its experience under it; a Player tells the game of a level it rose to", K3TheDoor);
        failures += Check("K4 SAVED AND LOADED: each of the six keeps its level AND its experience in the save, the JSON and the captain's kit; a save from before keeps the points it put into a skill as that level - nothing refunded, nothing reset, nothing handed out twice - and a curve that is easier or harder than the one a save was made under never takes a level away", K4SavedAndLoaded);
        failures += Check("K5 THE DIALS ARE THE GAMEMAKER'S TO TURN: every dial of the code is in the shipped content/life-skills.json at the same value (and the file has no other), a dial a file lacks reads as its default and is written back, a damaged file falls back to the defaults", K5TheDialFile);
        failures += Check("K6 WHAT AN ACTIVITY PAYS: a craft and a catch pay what they paid the character times the dial (nothing where it paid none), a meal by its meat's place on the ladder, a bar by the level its recipe asks, a crop by its table time (at least the least), a node by what it gives - and a hostile dial cannot make any of them negative, nought or past a hundred thousand", K6WhatItPays);
        failures += Check("K7 COOKING LEVELS BY DOING: a cooked piece taken off the oven's tray pays the cook by its meat's own level, once each (one at a time or all at once) - nothing for putting raw meat on the fire, for cooking it, or for a tray that is empty or a bag that is full", K7aCooking);
        failures += Check("K7 SMITHING LEVELS BY DOING: each bar taken off the furnace's tray pays the smith by the level its recipe asks - nothing for putting ore in, smelting it, taking a batch back, or a bag too full to take the bars - and a smith of nothing reaches level 2 on ten aluminum", K7bSmithing);
        failures += Check("K7 FARMING LEVELS BY DOING: a ripe plant harvested through the real keeper pays the crop's own table time's worth (not the sower's faster time), once - nothing for sowing, for a plant not yet ripe or for the same plant again - and the level follows with its notice", K7cFarming);
        failures += Check("K7 HARVESTING LEVELS BY DOING: a fallen log, an ore block and a placed pit worked through the real keeper each pay ONE grant by what they give (a four-block log is not four), and a node already worked pays nothing again", K7dHarvesting);
        failures += Check("K7 FISHING LEVELS BY DOING: a catch pays the skill what it paid the character (25, 50 or 75 by the fish's tier) times the dial, the same moment, at home and on the server - and a double catch is one catch", K7eFishing);
        failures += Check("K8 NOTHING ELSE PAYS A SKILL, AND EVERYTHING READS THE DIALS: experience is paid at exactly the places K7 names (a scan of every source file), the Character screen only reads, the save writes and reads each skill's experience, and the game, the suite and the server load content/life-skills.json", K8Wired);
        failures += Check("K9 THE PNG READER reads every kind of PNG the art could be saved as (grey, grey and alpha, RGB, palette with transparency, RGBA; every filter), refuses in words what it does not read (not a PNG, 16 bits, interlaced, a pixel stream that ends early, a chunk past the end, a size past 8192), and the cut-down and shrunk picture keeps its colour at its edge", K9ThePngReader);
        failures += Check("K9 THE SKILL PICTURES: the nine icons are in Assets/ui/skills, each reads, is cut to its art and shrunk to 128 pixels square with a transparent border and an opaque middle; a folder with none, or a file that is not a PNG, gives no picture (the vector icon is drawn) and never an exception", K9TheSkillPictures);
        Console.WriteLine(failures == 0 ? "All life skill checks passed." : $"{failures} life skill check(s) FAILED.");
        return failures;
    }

    private static int Check(string what, Func<bool> check)
    {
        bool ok;
        // An exception counts as one failure and prints its stack, so the remaining checks still
        // run.
        try { ok = check(); }
        catch (Exception ex) { Console.WriteLine($"  FAIL  {what} - threw {ex.GetType().Name}: {ex.Message}\n{ex.StackTrace}"); return 1; }
        Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Returns false so a failing check can report and return in a single statement.
    /// </summary>
    private static bool Say(string why) { Console.WriteLine("    " + why); return false; }

    /// <summary>Runs <paramref name="body"/> with the dials swapped to <paramref name="config"/> (or
    /// the defaults), and puts them back - so one check cannot change the number another one
    /// reads.</summary>
    private static T Under<T>(LifeSkillConfig? config, Func<T> body)
    {
        // Swap returns the configuration it replaced, and the finally block puts that back even if
        // the body throws.
        var before = LifeSkillTuning.Swap(config ?? new LifeSkillConfig());
        try { return body(); }
        finally { LifeSkillTuning.Swap(before); }
    }

    // ------------------------------------------------------------------ reading the source

    /// <summary>
    /// The game project's folder under <c>src/</c>, found by walking up from where the program
    /// lives until a folder holds the solution file.
    /// </summary>
    private static string SourceRoot()
    {
        DirectoryInfo? here = new(AppContext.BaseDirectory);
        // The search walks up toward the root. If the solution file is never found it falls back
        // to the working folder, and reading source will then fail with a missing file.
        while (here is not null && !File.Exists(Path.Combine(here.FullName, "Belnozo.slnx")))
            here = here.Parent;
        return Path.Combine(here?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>A source file from this program's own folder, with its lines straight.</summary>
    private static string Source(params string[] path)
        => File.ReadAllText(Path.Combine([SourceRoot(), .. path])).Replace("\r\n", "\n");

    /// <summary>How many times <paramref name="needle"/> appears in <paramref name="text"/>.</summary>
    private static int Count(string text, string needle)
    {
        int n = 0;
        // The search resumes after each match, so overlapping occurrences are not counted. For
        // example, "aa" occurs once in "aaa".
        for (int at = text.IndexOf(needle, StringComparison.Ordinal);
             at >= 0;
             at = text.IndexOf(needle, at + needle.Length, StringComparison.Ordinal)) n++;
        return n;
    }

    // ================================================================== K1

    /// <summary>The six and the three, in the Character tab's order, and the numbers the rules read.</summary>
    private static bool K1TheSix()
    {
        string[] wireOrder =
        ["Health", "Stamina", "Damage", "Forging", "Harvesting", "Cooking", "Fishing", "Farming", "Smithing"];
        Attribute[] all = Enum.GetValues<Attribute>();
        // Each value must sit at its position, 0 to 8, because the wire carries an attribute as
        // its number.
        if (!all.Select(a => a.ToString()).SequenceEqual(wireOrder) || all.Where((a, i) => (int)a != i).Any())
            return Say($"the attributes are {string.Join(", ", all.Select(a => $"{a}={(int)a}"))}: the wire names one by its number, so none may move");
        Attribute[] six = [Attribute.Forging, Attribute.Harvesting, Attribute.Cooking, Attribute.Fishing,
                           Attribute.Farming, Attribute.Smithing];
        if (!LifeSkills.All.SequenceEqual(six))
            return Say($"the life skills are {string.Join(", ", LifeSkills.All)}, not the tab's order");
        foreach (Attribute a in all)
        {
            bool life = Array.IndexOf(six, a) >= 0;
            if (LifeSkills.Is(a) != life || LifeSkills.IsSpendable(a) == life)
                return Say($"{a}: life skill {LifeSkills.Is(a)}, spendable {LifeSkills.IsSpendable(a)}");
            if (LifeSkills.IndexOf(a) != (life ? Array.IndexOf(six, a) : -1))
                return Say($"{a} is the {LifeSkills.IndexOf(a)}th of the six");
            // A life skill must have a hint and a point attribute must have none. Hints contain no
            // lower-case letters because the font draws capitals.
            if (life == (LifeSkills.Hint(a).Length == 0)) return Say($"{a}'s hint is '{LifeSkills.Hint(a)}'");
            if (LifeSkills.Hint(a).Any(char.IsLower)) return Say($"{a}'s hint is not in the font's capitals");
        }
        // A value outside the nine must be neither a life skill nor spendable, and must have no
        // index.
        const Attribute beyond = (Attribute)77;
        return (!LifeSkills.Is(beyond) && !LifeSkills.IsSpendable(beyond) && LifeSkills.IndexOf(beyond) == -1)
            ? true : Say("attribute 77 is one of the nine");
    }

    // ================================================================== K2

    /// <summary>The curve is the dials', it rises cut for cut, its own inverse, and cannot be broken.</summary>
    private static bool K2TheCurve()
    {
        // Under the default dials, whatever a file turned before this run: the numbers pinned
        // below are theirs.
        return Under(null, () =>
        {
            // Level zero and any negative level cost nothing, and no experience or negative
            // experience reads as level 0.
            if (LifeSkills.XpForLevel(0) != 0 || LifeSkills.XpForLevel(-5) != 0 ||
                LifeSkills.LevelAt(0) != 0 || LifeSkills.LevelAt(-7) != 0)
                return Say("level 0 is not nothing");
            if (LifeSkills.XpForLevel(1) != 40) return Say($"level 1 takes {LifeSkills.XpForLevel(1)}, not the dials' 40");
            for (int level = 1; level <= Top; level++)
            {
                // The expected threshold is round(40 x level ^ 1.8), raised to one more than the
                // level below if rounding ever ties it. Level 2 is round(40 x 3.482) = 139, level
                // 5 is round(40 x 18.12) = 725, and level 10 is round(40 x 63.1) = 2524.
                long expected = Math.Max(LifeSkills.XpForLevel(level - 1) + 1,
                                         (long)Math.Round(40 * Math.Pow(level, 1.8)));
                long took = LifeSkills.XpForLevel(level);
                if (took != expected) return Say($"level {level} takes {took}, round(40 x {level} ^ 1.8) is {expected}");
                if (took <= LifeSkills.XpForLevel(level - 1)) return Say($"level {level} does not take more than level {level - 1}");
                if (LifeSkills.LevelAt(took) != level || LifeSkills.LevelAt(took - 1) != level - 1)
                    return Say($"level {level}'s threshold {took} reads as level {LifeSkills.LevelAt(took)}, and one less as {LifeSkills.LevelAt(took - 1)}");
            }
            // Past level 99 the threshold stays at the top's, and any amount beyond it, up to
            // long.MaxValue, reads as 99.
            if (LifeSkills.MaxXp != LifeSkills.XpForLevel(Top) || LifeSkills.XpForLevel(Top + 40) != LifeSkills.MaxXp)
                return Say("the top level's experience is not the most there is");
            if (LifeSkills.LevelAt(LifeSkills.MaxXp * 3) != Top || LifeSkills.LevelAt(long.MaxValue) != Top)
                return Say("more experience than the top's is not level 99");
            // These are wide bands around the default curve (725, 2524 and about 156,000). They
            // catch the curve being moved without pinning its exact shape.
            if (LifeSkills.XpForLevel(5) is < 600 or > 900 || LifeSkills.XpForLevel(10) is < 2000 or > 3000 ||
                LifeSkills.MaxXp is < 100_000 or > 250_000)
                return Say($"the curve moved: 5 -> {LifeSkills.XpForLevel(5)}, 10 -> {LifeSkills.XpForLevel(10)}, 99 -> {LifeSkills.MaxXp}");

            // A damaged file: the thresholds still rise, are still capped, and still convert back.
            double[] bases = [0, -3, 1e12, double.NaN, double.PositiveInfinity];
            double[] exponents = [0, -2, 1, 9, double.NaN, double.NegativeInfinity];
            foreach (double b in bases)
                foreach (double e in exponents)
                {
                    // The swap is direct, inside Under, so the defaults come back even when a pair
                    // fails part way.
                    LifeSkillTuning.Swap(new LifeSkillConfig { CurveBase = b, CurveExponent = e });
                    long last = 0;
                    for (int level = 1; level <= Top; level++)
                    {
                        long took = LifeSkills.XpForLevel(level);
                        if (took <= last) return Say($"base {b}, exponent {e}: level {level} takes {took}, no more than level {level - 1}'s {last}");
                        last = took;
                    }
                    // Even under a broken dial the top threshold must stay below int.MaxValue,
                    // because the save keeps experience as an int.
                    if (last >= int.MaxValue || LifeSkills.LevelAt(LifeSkills.MaxXp) != Top
                        || LifeSkills.LevelAt(LifeSkills.XpForLevel(40)) != 40)
                        return Say($"base {b}, exponent {e}: the top is {last} ({LifeSkills.LevelAt(LifeSkills.MaxXp)})");
                }
            return true;
        });
    }

    // ================================================================== K3

    /// <summary>The one door: the level follows the experience, and says so exactly when it rose.</summary>
    private static bool K3TheDoor()
    {
        return Under<bool>(null, () =>
        {
            foreach (Attribute skill in LifeSkills.All)
            {
                // Nought and less earn nothing.
                var here = new PlayerAttributes();
                // A gain of zero or a negative gain must report no rise and change nothing.
                if (here.AddXp(skill, 0) || here.AddXp(skill, -50) || here.XpOf(skill) != 0 || here.Get(skill) != 0)
                    return Say($"{skill}: nought or less earned something");

                // One short of level 1, then the required 1: the level is the curve's.
                if (here.AddXp(skill, LifeSkills.XpForLevel(1) - 1) || here.Get(skill) != 0 || here.XpOf(skill) != 39)
                    return Say($"{skill}: one short of level 1 read level {here.Get(skill)} with {here.XpOf(skill)}");
                if (!here.AddXp(skill, 1) || here.Get(skill) != 1)
                    return Say($"{skill}: the experience that reaches level 1 did not say the level rose");
                if (here.AddXp(skill, 1) || here.Get(skill) != 1 || here.XpOf(skill) != 41)
                    return Say($"{skill}: a gain inside a level said it rose");

                // A gain that crosses several in one go says it rose.
                if (!here.AddXp(skill, LifeSkills.XpForLevel(20) - here.XpOf(skill)) || here.Get(skill) != 20)
                    return Say($"{skill}: a gain to level 20 reads level {here.Get(skill)}");

                // Set by hand (a veteran's save, the gamemaker's console), up or down, the experience follows.
                here.SetSkillLevel(skill, 5);
                // Setting a level by hand puts the experience exactly at that level's threshold,
                // whether the level went up or down.
                if (here.Get(skill) != 5 || here.XpOf(skill) != LifeSkills.XpForLevel(5))
                    return Say($"{skill}: SetSkillLevel(5) left level {here.Get(skill)} and {here.XpOf(skill)} experience");
                here.AddXp(skill, 3);
                if (here.Get(skill) != 5 || here.XpOf(skill) != LifeSkills.XpForLevel(5) + 3)
                    return Say($"{skill}: three experience at level 5 read level {here.Get(skill)} with {here.XpOf(skill)}");
                // Levels above the top clamp to 99, and negative levels clamp to 0 with no
                // experience.
                here.SetSkillLevel(skill, 500);
                if (here.Get(skill) != Top) return Say($"{skill}: SetSkillLevel(500) read {here.Get(skill)}");
                here.SetSkillLevel(skill, -4);
                if (here.Get(skill) != 0 || here.XpOf(skill) != 0)
                    return Say($"{skill}: SetSkillLevel(-4) read {here.Get(skill)}");

                // The top is the roof.
                here.AddXp(skill, (1L << 61) - 1);
                if (here.Get(skill) != Top || here.XpOf(skill) != LifeSkills.MaxXp || here.AddXp(skill, 9))
                    return Say($"{skill}: past the top: level {here.Get(skill)}, {here.XpOf(skill)} experience");

                // A level set in the save with the experience left behind - the older shape of the
                // save, or a level handed out by the game - has its experience put under it when the
                // file reads, so it cannot fall the first time it earns a thing.
                var lagging = new PlayerAttributes();
                switch (skill)
                {
                    // The stored experience is set directly to level 45's threshold while the
                    // level is left at 30. The cast to int matches the field's type.
                    case Attribute.Forging: lagging.Forging = 30; lagging.ForgingXp = (int)LifeSkills.XpForLevel(45); break;
                    case Attribute.Harvesting: lagging.Harvesting = 30; lagging.HarvestingXp = (int)LifeSkills.XpForLevel(45); break;
                    case Attribute.Cooking: lagging.Cooking = 30; lagging.CookingXp = (int)LifeSkills.XpForLevel(45); break;
                    case Attribute.Fishing: lagging.Fishing = 30; lagging.FishingXp = (int)LifeSkills.XpForLevel(45); break;
                    case Attribute.Farming: lagging.Farming = 30; lagging.FarmingXp = (int)LifeSkills.XpForLevel(45); break;
                    default: lagging.Smithing = 30; lagging.SmithingXp = (int)LifeSkills.XpForLevel(45); break;
                }
                if (lagging.XpOf(skill) != LifeSkills.XpForLevel(45)) return Say($"{skill}: the stored experience is not read");
                // Settling must raise the level to where the experience reaches. A level that lags
                // its experience does not stay behind.
                lagging.SettleSkills();
                if (lagging.Get(skill) != 45)
                    return Say($"{skill}: settling a level that lagged its experience left level {lagging.Get(skill)}");

                // The gamemaker's dials are read live, so a save written under another curve never
                // takes a level away: a level whose experience is behind is kept whole, with its
                // experience raised to the level's threshold.
                var eased = new PlayerAttributes();
                eased.SetSkillLevel(skill, 60);
                switch (skill)
                {
                    case Attribute.Forging: eased.ForgingXp = 10; break;
                    case Attribute.Harvesting: eased.HarvestingXp = 10; break;
                    case Attribute.Cooking: eased.CookingXp = 10; break;
                    case Attribute.Fishing: eased.FishingXp = 10; break;
                    case Attribute.Farming: eased.FarmingXp = 10; break;
                    default: eased.SmithingXp = 10; break;
                }
                // With experience of 10 under a level of 60, settling keeps level 60 and lifts the
                // experience to level 60's threshold.
                eased.SettleSkills();
                if (eased.Get(skill) != 60 || eased.XpOf(skill) != LifeSkills.XpForLevel(60))
                    return Say($"{skill}: settling took a level away or read below its threshold ({eased.Get(skill)}, {eased.XpOf(skill)})");

                // None of it moves another attribute.
                var pointsOnly = new PlayerAttributes();
                pointsOnly.AddXp(skill, 5000);
                foreach (Attribute a in Enum.GetValues<Attribute>().Where(o => o != skill))
                    if (pointsOnly.Get(a) != 0 || pointsOnly.XpOf(a) != 0) return Say($"{skill}'s experience moved {a}");
            }
            // Nothing but a life skill earns a life skill's experience.
            foreach (Attribute points in new[] { Attribute.Health, Attribute.Stamina, Attribute.Damage })
            {
                var said = new PlayerAttributes();
                // SetSkillLevel on a point-spent attribute must leave its level at 0.
                said.SetSkillLevel(points, 9);
                if (said.AddXp(points, 100_000) || said.Get(points) != 0 || said.XpOf(points) != 0)
                    return Say($"{points} took experience or a level it was not given");
            }
            var player = new Player();
            var told = new List<(Attribute skill, int level)>();
            player.SkillLevelled += (a, level) => told.Add((a, level));
            bool rose = player.GainSkillXp(Attribute.Fishing, 100);
            bool second = player.GainSkillXp(Attribute.Fishing, 10);
            bool health = player.GainSkillXp(Attribute.Health, 9999);
            bool none = player.GainSkillXp(Attribute.Fishing, 0);
            // 100 reaches level 1 (40). Adding 10 more gives 110, which is still under 139, so it
            // does not rise. Health takes no experience at all, and a gain of zero reports no
            // rise.
            if (!rose || second || health || none || told.Count != 1 || told[0] != (Attribute.Fishing, 1))
                return Say($"the player told {told.Count} levels ({string.Join(", ", told)}), results {rose}/{second}/{health}/{none}");
            // The running total is 110 plus the threshold of level 9 (2088), which is 2198. That
            // is below level 10's 2524, so this one gain lands on level 9 with one notice.
            player.GainSkillXp(Attribute.Fishing, LifeSkills.XpForLevel(9));
            if (told.Count != 2 || told[1] != (Attribute.Fishing, 9) || player.Attributes.Fishing != 9)
                return Say($"a gain across eight levels told {string.Join(", ", told)}");
            return true;
        });
    }

    // ================================================================== K4

    /// <summary>The JSON name of a skill's experience, exactly as the save keeps it.</summary>
    private static string KeyOf(Attribute skill) => $"attr{skill}Xp";

    /// <summary>One of each skill's levels and experience, put in, kept by the save, the JSON and
    /// the kit, and read back as they were; and the points a save once put into a skill, kept as
    /// that level and nothing else.</summary>
    private static bool K4SavedAndLoaded()
    {
        return Under<bool>(null, () =>
        {
            var player = new Player { Position = Vector3.Zero };
            player.Attributes.Unspent = 3;
            int which = 0;
            foreach (Attribute skill in LifeSkills.All)
            {
                // Each skill gets a different level and experience, 8 + 11i and 5 + 3i, so a value
                // read back into the wrong skill is caught.
                player.Attributes.SetSkillLevel(skill, 8 + which * 11);
                player.Attributes.AddXp(skill, 5 + 3 * which);
                which++;
            }
            string json = SaveSystem.ToJson(SaveSystem.Capture(player, 0, 0, 1, 1, "life", [], null));
            foreach (Attribute skill in LifeSkills.All)
            {
                long xp = player.Attributes.XpOf(skill);
                // The \b after the number stops a value of 70 from matching a stored 705. Case is
                // ignored, so the check holds whichever casing the serializer writes.
                if (!Regex.IsMatch(json, $@"""{KeyOf(skill)}""\s*:\s*{xp}\b", RegexOptions.IgnoreCase) ||
                    !Regex.IsMatch(json, $@"""attr{skill}""\s*:\s*{player.Attributes.Get(skill)}\b", RegexOptions.IgnoreCase))
                    return Say($"the JSON does not carry {skill} {player.Attributes.Get(skill)} with {xp} experience under {KeyOf(skill)}");
            }
            // A new character must write a legacy skill-point count of zero, so an older save can
            // be told apart by the field being absent.
            if (!Regex.IsMatch(json, @"""attrLegacySkillPoints""\s*:\s*0\b", RegexOptions.IgnoreCase))
                return Say("a new character's save does not say it put no points into a skill");

            SaveData? data = SaveSystem.FromJson(json);
            if (data is null) throw new InvalidOperationException("the save did not read back");
            var restored = new Player { Position = Vector3.Zero };
            SaveSystem.Restore(data, restored);
            foreach (Attribute skill in LifeSkills.All)
                if (restored.Attributes.Get(skill) != player.Attributes.Get(skill) ||
                    restored.Attributes.XpOf(skill) != player.Attributes.XpOf(skill))
                    return Say($"{skill} came back as {restored.Attributes.Get(skill)} with {restored.Attributes.XpOf(skill)}");
            if (restored.Attributes.LegacySkillPoints != 0 || restored.Attributes.Unspent != 3)
                return Say($"restored legacy {restored.Attributes.LegacySkillPoints}, unspent {restored.Attributes.Unspent}");

            // The kit is passed through its saved form before it is restored, so it is the
            // serialised copy that gets compared.
            var kit = CaptainsKit.FromSaved(CaptainsKit.Take(player).ToSaved("the fight"));
            var loaned = new Player { Position = Vector3.Zero };
            kit.PutBack(loaned, false);
            foreach (Attribute skill in LifeSkills.All)
                if (loaned.Attributes.Get(skill) != player.Attributes.Get(skill) ||
                    loaned.Attributes.XpOf(skill) != player.Attributes.XpOf(skill))
                    return Say($"the kit put {skill} back as {loaned.Attributes.Get(skill)} with {loaned.Attributes.XpOf(skill)}");

            // A file from before the skills' experience was saved: a full set of levels with
            // nothing under them, and the points they may have been raised with. Experience is the
            // level's (the lowest that has it), the points are kept as those levels, and nothing of
            // either is lost or handed out again.
            JsonObject world = JsonNode.Parse(json)!.AsObject();
            // The player object is found without regard to case, so the check does not depend on
            // the serializer's naming policy.
            JsonObject saved = world.First(kv => string.Equals(kv.Key, "player", StringComparison.OrdinalIgnoreCase)).Value!.AsObject();
            // Every experience field and the legacy count are removed, which gives the save the
            // shape it had before skill experience was stored.
            foreach (string key in saved.Select(kv => kv.Key).Where(k => k.EndsWith("Xp", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(k, "attrLegacySkillPoints", StringComparison.OrdinalIgnoreCase)).ToList())
                saved.Remove(key);
            saved["attrHealth"] = 6;
            saved["level"] = 20;
            saved["unspentPoints"] = 4;
            SaveData? legacy = SaveSystem.FromJson(world.ToJsonString())
                ?? throw new InvalidOperationException("the points-era save did not read");
            // The point of the legacy check is that a missing count reads as null, not zero, and
            // that missing experience reads as zero.
            if (legacy.Player.AttrLegacySkillPoints is not null ||
                LifeSkills.All.Any(s => (int)typeof(SavedPlayer).GetProperty($"Attr{s}Xp")!.GetValue(legacy.Player)! != 0))
                return Say("the points-era save was not made one");
            var veteran = new Player { Position = Vector3.Zero };
            SaveSystem.Restore(legacy, veteran);
            foreach (Attribute skill in LifeSkills.All)
                if (veteran.Attributes.Get(skill) != player.Attributes.Get(skill) ||
                    veteran.Attributes.XpOf(skill) != LifeSkills.XpForLevel(player.Attributes.Get(skill)))
                    return Say($"{skill} of a points-era save came back as {veteran.Attributes.Get(skill)} with {veteran.Attributes.XpOf(skill)}");
            // Skills were set to 8, 19, 30, 41, 52 and 63, so they were paid with 213 points in
            // total.
            int paid = LifeSkills.All.Sum(s => player.Attributes.Get(s));
            if (veteran.Attributes.LegacySkillPoints != paid)
                return Say($"the points the old save put into its skills are {veteran.Attributes.LegacySkillPoints}, the levels add to {paid}");
            int owed = PlayerAttributes.TotalPointsBy(veteran.Level);
            int count = veteran.Attributes.Spent + veteran.Attributes.Unspent;
            // The four the old game handed over, the six it owed at 20, and the six unspent - not
            // one of them dropped, none of them given again by a later settle or a respec.
            if (veteran.Level != 20 || veteran.Attributes.Unspent < 4 ||
                veteran.Attributes.Spent != 6 + paid || count < Math.Min(owed, count) ||
                count != Math.Max(owed, 6 + paid + 4))
                return Say($"a points-era level-20 save: unspent {veteran.Attributes.Unspent}, spent {veteran.Attributes.Spent} (health 6 and {paid} in the skills), owed {owed}");
            int unspent = veteran.Attributes.Unspent;
            // Settling and keeping the legacy points a second time must not grant the points
            // again.
            veteran.Attributes.SettleFor(veteran.Level);
            veteran.Attributes.KeepLegacySkillPoints();
            if (veteran.Attributes.Unspent != unspent || veteran.Attributes.LegacySkillPoints != paid)
                return Say("settling again paid the points a second time, or the legacy points moved");
            // A respec returns only spent points, health's 6 here, and leaves the life skills
            // where they were.
            veteran.Attributes.Refund();
            if (LifeSkills.All.Any(s => veteran.Attributes.Get(s) != player.Attributes.Get(s)) ||
                veteran.Attributes.Health != 0 || veteran.Attributes.Unspent != unspent + 6)
                return Say("a respec touched a life skill or lost a point");

            // A save under another curve: a level behind or ahead of its experience, a skill level
            // above the cap, experience past the top, a level that went negative in a hand-edited
            // save - all read as the curve allows.
            JsonObject mixed = JsonNode.Parse(json)!.AsObject();
            JsonObject character = mixed.First(kv => string.Equals(kv.Key, "player", StringComparison.OrdinalIgnoreCase)).Value!.AsObject();
            // Fishing's level is behind its experience and must rise to 30. Farming's experience
            // is behind its level, so the level stays at 50 and the experience is raised to that
            // level's threshold.
            character["attrFishing"] = 5; character["attrFishingXp"] = (int)LifeSkills.XpForLevel(30);
            character["attrFarming"] = 50; character["attrFarmingXp"] = 10;
            var easier = new Player { Position = Vector3.Zero };
            SaveSystem.Restore(SaveSystem.FromJson(mixed.ToJsonString())!, easier);
            if (easier.Attributes.Fishing != 30 || easier.Attributes.Farming != 50 ||
                easier.Attributes.XpOf(Attribute.Farming) != LifeSkills.XpForLevel(50))
                return Say($"a save under another curve: Fishing {easier.Attributes.Fishing} (wanted 30), Farming {easier.Attributes.Farming} (wanted 50, with {easier.Attributes.XpOf(Attribute.Farming)})");
            // Cooking is given a level above the cap and negative experience, and Forging a
            // negative level with int.MaxValue experience. Both must read as level 99, and
            // Cooking's experience must be clamped to MaxXp.
            character["attrCooking"] = 5000; character["attrCookingXp"] = -90;
            character["attrForging"] = -3; character["attrForgingXp"] = int.MaxValue;
            var edited = new Player { Position = Vector3.Zero };
            SaveSystem.Restore(SaveSystem.FromJson(mixed.ToJsonString())!, edited);
            return (edited.Attributes.Cooking == Top && edited.Attributes.Forging == Top &&
                    edited.Attributes.XpOf(Attribute.Cooking) == LifeSkills.MaxXp) ? true
                : Say($"a hand-edited save: Cooking {edited.Attributes.Cooking}, Forging {edited.Attributes.Forging} with {edited.Attributes.XpOf(Attribute.Forging)}");
        });
    }

    // ================================================================== K5

    /// <summary>The gamemaker's key for a dial: the property's name, camelCased.</summary>
    private static string DialKey(PropertyInfo dial)
        => char.ToLowerInvariant(dial.Name[0]) + dial.Name[1..];

    /// <summary>What is wrong with one dial as a file holds it, null when it is right.</summary>
    private static string? SameDial(PropertyInfo dial, object mine, JsonElement got) => mine switch
    {
        int whole => got.ValueKind == JsonValueKind.Number && got.GetInt32() == whole
            ? null : $"is {got.GetRawText()}, the code's default is {whole}",
        double fraction => got.ValueKind == JsonValueKind.Number && Math.Abs(got.GetDouble() - fraction) < 1e-9
            ? null : $"is {got.GetRawText()}, the code's default is {fraction}",
        _ => $"is of a type ({dial.PropertyType.Name}) this check does not know - teach it, or the new dial goes unpinned",
    };

    /// <summary>The gamemaker's dials: the shipped file holds every one at the code's own value, a
    /// dial it lacks reads as its default and is written back, a damaged file falls back.</summary>
    private static bool K5TheDialFile()
    {
        PropertyInfo[] dials = typeof(LifeSkillConfig).GetProperties(BindingFlags.Public | BindingFlags.Instance);
        var defaults = new LifeSkillConfig();

        // -- the file the game reads, beside the image: the same number as the code, for every dial.
        string? shipped = LifeSkillTuning.FirstLoadText(Paths.ContentRoot);
        if (shipped is null) return Say("content/life-skills.json did not exist when this process first loaded it - it is part of the release");
        // The shipped file may carry comments and trailing commas, so the parse options allow
        // both.
        using (JsonDocument picture = JsonDocument.Parse(shipped, new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true }))
        {
            foreach (PropertyInfo dial in dials)
            {
                if (!picture.RootElement.TryGetProperty(DialKey(dial), out JsonElement got))
                    return Say($"content/life-skills.json has no \"{DialKey(dial)}\"");
                if (SameDial(dial, dial.GetValue(defaults)!, got) is { } pick)
                    return Say($"content/life-skills.json's \"{DialKey(dial)}\" {pick}");
            }
            // A key in the file that no dial has must fail, so the file and the code move
            // together.
            List<string> extra = picture.RootElement.EnumerateObject().Select(p => p.Name)
                .Except(dials.Select(DialKey)).ToList();
            if (extra.Count > 0) return Say("content/life-skills.json has keys the code does not know: " + string.Join(", ", extra));
        }

        // ... and the dials in force are the code's defaults.
        using (JsonDocument inForce = JsonDocument.Parse(JsonSerializer.Serialize(LifeSkillTuning.Current), new JsonDocumentOptions()))
            foreach (PropertyInfo dial in dials)
                if (SameDial(dial, dial.GetValue(defaults)!, inForce.RootElement.GetProperty(dial.Name)) is { } pick)
                    return Say($"the dial in force, {dial.Name}, {pick}");

        // -- a file holding only some dials, with a comment and a trailing comma: those two read,
        // the rest read as the defaults, and the file is topped up to all of the code's.
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_lifedials_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        string path = Path.Combine(folder, "life-skills.json");
        // Load replaces the dials in force, so the finally block swaps back what was current
        // before this part ran.
        LifeSkillConfig before = LifeSkillTuning.Current;
        try
        {
            // This file sets two dials, uses a comment and a trailing comma, and names a dial the
            // code lacks. The write-back must keep the two and drop the unknown one.
            File.WriteAllText(path, """
                { "curveBase": 25, // a comment
                 "harvestWood": 9, "somethingRetired": 3, }
                """);
            LifeSkillTuning.Load(folder);
            LifeSkillConfig mixed = LifeSkillTuning.Current;
            if (mixed.CurveBase != 25 || mixed.HarvestWood != 9)
                return Say($"the file's own dials were not read: {mixed.CurveBase}, {mixed.HarvestWood}");
            if (mixed.CurveExponent != defaults.CurveExponent || mixed.SmithingBase != defaults.SmithingBase ||
                mixed.FarmingPerGrowMinute != defaults.FarmingPerGrowMinute)
                return Say("a dial the file lacks did not read as its default");

            string topped = File.ReadAllText(path);
            using (JsonDocument reread = JsonDocument.Parse(topped, new JsonDocumentOptions()))
            {
                foreach (PropertyInfo dial in dials)
                    if (!reread.RootElement.TryGetProperty(DialKey(dial), out _))
                        return Say($"the write-back left \"{DialKey(dial)}\" out of the file");
                if (reread.RootElement.GetProperty("harvestWood").GetInt32() != 9
                    || reread.RootElement.GetProperty("curveBase").GetDouble() != 25)
                    return Say("the write-back changed a dial the Gamemaker had set");
                // A key still present after the write-back that no dial has would mean retired
                // keys pile up in the file.
                List<string> missing = reread.RootElement.EnumerateObject().Select(p => p.Name)
                    .Except(dials.Select(DialKey)).ToList();
                if (missing.Count > 0) return Say("the write-back kept keys the code no longer has: " + string.Join(", ", missing));
            }

            // A file that is not a document falls back to the defaults.
            File.WriteAllText(path, "{ this is not json");
            LifeSkillTuning.Load(folder);
            if (LifeSkillTuning.Current.CurveBase != defaults.CurveBase)
                return Say("a damaged file did not fall back to the defaults");

            // No file at all: the defaults are written back.
            File.Delete(path);
            LifeSkillTuning.Load(folder);
            if (!File.Exists(path) || LifeSkillTuning.Current.HarvestIron != defaults.HarvestIron)
                return Say("with no file, the defaults were not written");
        }
        finally
        {
            LifeSkillTuning.Swap(before);
            // Deleting the folder is best effort. The folder's name holds a new GUID, so a
            // leftover one cannot clash with a later run.
            try { Directory.Delete(folder, recursive: true); }
            catch (IOException) { /* the next run's folder is new */ }
        }
        return true;
    }

    // ================================================================== K6

    /// <summary>Every activity pays what it paid the character, times the dial, and a hostile or
    /// damaged dial cannot make what it pays negative, nought or out of bounds.</summary>
    private static bool K6WhatItPays()
    {
        // The rule under the default dials.
        if (!Under(null, () =>
        {
            if (LifeSkillXp.ForCraft(0) != 0 || LifeSkillXp.ForCraft(-9) != 0 || LifeSkillXp.ForCraft(40) != 40)
                return Say($"a craft that paid the character 0 pays {LifeSkillXp.ForCraft(0)}, one that paid 40 pays {LifeSkillXp.ForCraft(40)}");
            if (LifeSkillXp.ForCatch(0) != 0 || LifeSkillXp.ForCatch(75) != 75)
                return Say("a catch does not pay what it paid the character");
            // A meal by its meat's place on the ladder: the default 12 -> 72 ramp, rare above cheap.
            if (LifeSkillXp.ForCooked(0) != 12 || LifeSkillXp.ForCooked(-3) != 12 || LifeSkillXp.ForCooked(50) != 72
                || LifeSkillXp.ForCooked(20) <= LifeSkillXp.ForCooked(10))
                return Say($"a meal pays {LifeSkillXp.ForCooked(0)} at 0 and {LifeSkillXp.ForCooked(50)} at 50");
            // A bar by its recipe's level (the default 20 + 2/lv ramp), and a metal none asks pays the base.
            int copper = LifeSkillXp.ForBars(ForgeMaterial.Copper, 1), brass = LifeSkillXp.ForBars(ForgeMaterial.Brass, 1),
                steel = LifeSkillXp.ForBars(ForgeMaterial.Steel, 1);
            // The default smithing ramp is 20 + 2 x recipe level. Copper pays 20, brass 30 (level
            // 5) and steel 70 (level 25), and the pay scales with the number of bars. A count of
            // zero or less pays nothing.
            if (copper != 20 || brass != 30 || steel != 70
                || LifeSkillXp.ForBars(ForgeMaterial.Steel, 4) != 4 * steel
                || LifeSkillXp.ForBars(ForgeMaterial.Steel, 0) != 0 || LifeSkillXp.ForBars(ForgeMaterial.Steel, -2) != 0)
                return Say($"a bar of copper pays {copper}, brass {brass}, steel {steel}");
            if (LifeSkillXp.ForBars(ForgeMaterial.Wood, 1) != 20)
                return Say("a bar of a metal no recipe makes does not pay the base");
            // A crop by how long it takes, with its least.
            if (LifeSkillXp.ForCrop(600) != 20 || LifeSkillXp.ForCrop(1800) != 60 ||
                LifeSkillXp.ForCrop(0) != 10 || LifeSkillXp.ForCrop(120) != 10 || LifeSkillXp.ForCrop(-5) != 10)
                return Say($"a crop of ten minutes pays {LifeSkillXp.ForCrop(600)}, of thirty {LifeSkillXp.ForCrop(1800)}");
            // A node by what it gives.
            if (LifeSkillXp.ForNode(ForgeMaterial.Wood) != 8 || LifeSkillXp.ForNode(ForgeMaterial.Flax) != 6 ||
                LifeSkillXp.ForNode(ForgeMaterial.Stone) != 12 || LifeSkillXp.ForNode(ForgeMaterial.CopperOre) != 18 ||
                LifeSkillXp.ForNode(ForgeMaterial.AluminumOre) != 18 || LifeSkillXp.ForNode(ForgeMaterial.IronOre) != 24 ||
                LifeSkillXp.ForNode(ForgeMaterial.Leather) != 12)
                return Say("a node does not pay by what it gives");
            // A pit by the material it holds - the same number as a node of that material.
            return LifeSkillXp.ForPit(ResourceKind.Copper) == LifeSkillXp.ForNode(ResourceSpots.Material(ResourceKind.Copper))
                   && LifeSkillXp.ForPit(ResourceKind.Flax) == 6
                ? true : Say("a pit does not pay what its material does");
        })) return false;
        // ... and a retuned rule pays what the dial says.
        if (!Under(new LifeSkillConfig { ForgingScale = 2.5, FishingScale = 0.5,
                CookingBase = 30, CookingPerMeatLevel = 0, SmithingBase = 5, SmithingPerRecipeLevel = 0,
                FarmingPerGrowMinute = 5, FarmingLeast = 3, HarvestWood = 31 },
            () => LifeSkillXp.ForCraft(40) == 100 && LifeSkillXp.ForCatch(50) == 25
               && LifeSkillXp.ForCooked(40) == 30 && LifeSkillXp.ForBars(ForgeMaterial.Steel, 3) == 15
               && LifeSkillXp.ForCrop(30 * 60f) == 150 && LifeSkillXp.ForCrop(10) == 3
               && LifeSkillXp.ForNode(ForgeMaterial.Wood) == 31)) return Say("retuned dials did not move what an activity pays");

        // Whatever the file holds, every amount stays between nought and two hundred thousand, so
        // an experience sum cannot be wrecked.
        foreach (double perGrow in new[] { -5, 0, 0.0001, 1e9, double.NaN, double.PositiveInfinity, double.NegativeInfinity })
            foreach (int whole in new[] { -5, 0, int.MaxValue, int.MinValue })
            {
                // ForCraft and ForCatch stay inside the bound even with a NaN or infinite scale,
                // because the result is checked, not just asserted finite.
                if (!Under(new LifeSkillConfig { ForgingScale = perGrow, FishingScale = perGrow,
                        CookingBase = whole, CookingPerMeatLevel = perGrow,
                        SmithingBase = whole, SmithingPerRecipeLevel = perGrow,
                        FarmingPerGrowMinute = perGrow, FarmingLeast = whole,
                        HarvestWood = whole, HarvestFlax = whole, HarvestStone = whole,
                        HarvestCopper = whole, HarvestAluminum = whole, HarvestIron = whole },
                    () => new[] { LifeSkillXp.ForCraft(50), LifeSkillXp.ForCatch(50), LifeSkillXp.ForCooked(30),
                                  LifeSkillXp.ForBars(ForgeMaterial.Steel, 2), LifeSkillXp.ForCrop(30 * 60f),
                                  LifeSkillXp.ForNode(ForgeMaterial.Wood), LifeSkillXp.ForNode(ForgeMaterial.IronOre),
                                  LifeSkillXp.ForPit(ResourceKind.Copper) }.All(p => p >= 0 && p <= 200_000)))
                    return Say($"a hostile dial ({perGrow}, {whole}) made an activity pay outside nought to a hundred thousand");
            }
        // A dial of nought still pays the floor, never nothing.
        return Under(new LifeSkillConfig { CookingBase = 0, CookingPerMeatLevel = 0, SmithingBase = 0, SmithingPerRecipeLevel = 0,
                FarmingPerGrowMinute = 0, FarmingLeast = 0, HarvestWood = 0 },
            () => LifeSkillXp.ForCooked(0) >= 1 && LifeSkillXp.ForBars(ForgeMaterial.Copper, 1) >= 1
               && LifeSkillXp.ForCrop(600) >= 1 && LifeSkillXp.ForNode(ForgeMaterial.Wood) >= 1)
            ? true : Say("a dial of nought made an activity pay nothing");
    }

    // ================================================================== K7

    /// <summary>A fresh item library in a folder of its own under the temporary folder.</summary>
    private static ItemDatabase Library(out string folder)
    {
        folder = Path.Combine(Path.GetTempPath(), "belnozo_lifelib_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        // Every library gets its own GUID-named folder, so item files saved by one check are never
        // seen by another.
        var items = new ItemDatabase(folder, true);
        items.Load();
        return items;
    }

    /// <summary>Removes a scratch folder, if it is still there.</summary>
    private static void Wipe(string folder)
    {
        try
        {
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
        }
        catch (IOException) { /* the next run's folder is new */ }
    }

    /// <summary>A meal put down, cooked and taken off the oven's tray pays the cook once for that
    /// meat, whichever way the tray is emptied - and for nothing else on the way.</summary>
    private static bool K7aCooking()
    {
        ItemDatabase items = Library(out string folder);
        try
        {
            return Under(null, () =>
            {
                items.Save(Cook("life_raw_cheap", "life_cooked_cheap", true, 0));
                items.Save(Cook("life_cooked_cheap", "", false, 0));
                items.Save(Cook("life_raw_dear", "life_cooked_dear", true, 30));
                items.Save(Cook("life_cooked_dear", "", false, 30));
                items.Save(Cook("life_cooked_other", "", false, 5));
                items.Save(Cook("life_raw_third", "life_cooked_third", true, 0));
                items.Save(Cook("life_cooked_third", "", false, 0));
                ItemDefinition cheap = items.Find("life_raw_cheap")!, dear = items.Find("life_raw_dear")!;

                // Putting raw meat down pays nothing; cooking it to done pays nothing.
                Player doctor = new();
                // The cook is set to the richer meat's level so that every piece put down is one
                // the cook may cook.
                doctor.Attributes.Cooking = dear.Food!.CookLevel;
                long began = doctor.Attributes.XpOf(Attribute.Cooking);
                var oven = new Oven();
                oven.AddFuel(20);
                oven.Put(cheap, doctor.Attributes.Cooking);
                oven.Put(cheap, doctor.Attributes.Cooking);
                oven.Put(dear, doctor.Attributes.Cooking);
                // At most 60 ticks of 30 seconds, which is 1800 seconds, stopping as soon as all
                // three pieces are on the tray.
                for (int tick = 0; tick < 60 && oven.Tray.Count < 3; tick++) oven.Tick(30f);
                if (oven.Tray.Count != 3 || doctor.Attributes.XpOf(Attribute.Cooking) != began)
                    return Say($"the oven holds {oven.Tray.Count} cooked pieces and the cook's experience moved by {doctor.Attributes.XpOf(Attribute.Cooking) - began} before one was taken");

                // A tray that is empty, or a meat it does not hold, pays nothing.
                string nothing = KitchenRules.OvenTakeOne(doctor, oven, items, "no_such_meal", out bool tookNothing);
                // The cooked item exists in the library but is not on the tray, so the take must
                // fail and pay nothing.
                string wrong = KitchenRules.OvenTakeOne(doctor, oven, items, "life_cooked_other", out bool tookWrong);
                if (tookNothing || tookWrong || doctor.Attributes.XpOf(Attribute.Cooking) != began)
                    return Say($"'{nothing}' / '{wrong}' paid {doctor.Attributes.XpOf(Attribute.Cooking) - began}");

                // One piece: by its meat's place on the ladder, once.
                ItemDefinition held = items.Find(oven.Tray[0])!;
                var told = new List<(Attribute skill, int level)>();
                doctor.SkillLevelled += (skill, level) => told.Add((skill, level));
                KitchenRules.OvenTakeOne(doctor, oven, items, held.Id, out bool took);
                long afterOne = doctor.Attributes.XpOf(Attribute.Cooking);
                long paid = afterOne - began;
                if (!took || paid != LifeSkillXp.ForCooked(held.Food!.CookLevel))
                    return Say($"one {held.Name} paid {paid}, a meal of level {held.Food!.CookLevel} pays {LifeSkillXp.ForCooked(held.Food!.CookLevel)}");

                // Take all pays for the two that were left, by what each asked.
                int owed = oven.Tray.Sum(id => LifeSkillXp.ForCooked(items.Find(id)!.Food!.CookLevel));
                string banked = KitchenRules.OvenTakeAll(doctor, oven, items);
                long after = doctor.Attributes.XpOf(Attribute.Cooking);
                // The message must begin with the count taken, two here, because one piece was
                // already taken.
                if (oven.Tray.Count != 0 || after - afterOne != owed || !banked.StartsWith("TOOK 2", StringComparison.Ordinal))
                    return Say($"'{banked}' paid {after - afterOne}, the two pieces pay {owed}");

                // A richer meat pays more.
                int deep = LifeSkillXp.ForCooked(dear.Food.CookLevel);
                if (deep <= LifeSkillXp.ForCooked(cheap.Food!.CookLevel))
                    return Say($"a meal of level {dear.Food.CookLevel} pays {deep}, no more than one of level {cheap.Food.CookLevel}");

                // One more piece on the tray, for the full bag below.
                oven.AddFuel(5);
                oven.Put(items.Find("life_raw_third")!, doctor.Attributes.Cooking);
                for (int tick = 0; tick < 20 && oven.Tray.Count < 1; tick++) oven.Tick(30f);

                // A full bag keeps its piece: nothing is taken, nothing paid, the tray left whole.
                for (int pad = 0; !doctor.Inventory.IsFull; pad++)
                    if (!doctor.Inventory.TryAdd(new() { Id = $"life_junk_{pad}", Name = $"Junk {pad}", Category = ItemCategory.Material, MaxStack = 1 }) || pad > 700)
                        return Say("the bag never fills");
                long heavy = doctor.Attributes.XpOf(Attribute.Cooking);
                string full = KitchenRules.OvenTakeOne(doctor, oven, items, oven.Tray[0], out bool kept);
                string fullAll = KitchenRules.OvenTakeAll(doctor, oven, items);
                // Neither a single take nor a take-all may remove a piece or pay once the bag is
                // full.
                if (kept || oven.Tray.Count != 1 || doctor.Attributes.XpOf(Attribute.Cooking) != heavy)
                    return Say($"'{full}' / '{fullAll}' with a full bag paid {doctor.Attributes.XpOf(Attribute.Cooking) - heavy} and left {oven.Tray.Count} on the tray");
                return true;
            });
        }
        finally { Wipe(folder); }
    }

    /// <summary>A smith of a given level, with ore in the pouch and wood for the fire.</summary>
    private static Player Smith(int smithing, int copperOre = 0, int aluminumOre = 0, int wood = 0)
    {
        var player = new Player();
        player.Attributes.Smithing = smithing;
        if (copperOre > 0) player.GiveMaterial(ForgeMaterial.CopperOre, copperOre);
        if (aluminumOre > 0) player.GiveMaterial(ForgeMaterial.AluminumOre, aluminumOre);
        if (wood > 0) player.GiveMaterial(ForgeMaterial.Wood, wood);
        return player;
    }

    /// <summary>A smith's tray is emptied bar by bar, and each bar pays what its recipe asks;
    /// putting in a batch and taking a batch back pay nothing.</summary>
    private static bool K7bSmithing()
    {
        return Under(null, () =>
        {
            Player doctor = Smith(0, aluminumOre: 10, wood: 10);
            var told = new List<(Attribute skill, int level)>();
            doctor.SkillLevelled += (skill, level) => told.Add((skill, level));
            var furnace = new Furnace();
            FurnaceRules.AddWood(doctor, furnace, 5);

            // Putting the batch in, and taking it straight back: no experience either way.
            string put = FurnaceRules.Put(doctor, furnace, SmithingSkill.AluminumIngot, 9);
            if (doctor.Attributes.XpOf(Attribute.Smithing) != 0) return Say($"'{put}' paid {doctor.Attributes.XpOf(Attribute.Smithing)} for putting ore in");
            string back = FurnaceRules.TakeBack(doctor, furnace) ?? "";
            if (!back.StartsWith("TOOK BACK", StringComparison.Ordinal) || doctor.Attributes.XpOf(Attribute.Smithing) != 0) return Say($"'{back}' paid {doctor.Attributes.XpOf(Attribute.Smithing)}");

            // Smelted, the bars go to the tray, and the level is paid on the way out.
            FurnaceRules.Put(doctor, furnace, SmithingSkill.AluminumIngot, 9);
            // Two ticks, each a little past the recipe's time, let the batch finish smelting.
            furnace.Tick(SmithingSkill.AluminumIngot.Seconds + 0.1f);
            furnace.Tick(SmithingSkill.AluminumIngot.Seconds + 0.1f);
            if (furnace.TrayOf(ForgeMaterial.Aluminum) != 10 || doctor.Attributes.XpOf(Attribute.Smithing) != 0)
                return Say($"smelting paid {doctor.Attributes.XpOf(Attribute.Smithing)} before the bars were taken (the tray holds {furnace.TrayOf(ForgeMaterial.Aluminum)})");

            // A bag with no room keeps its bars: nothing taken, nothing paid, the tray left whole.
            Player heavy = Smith(0);
            for (int pad = 0; !heavy.Inventory.IsFull; pad++)
                if (!heavy.Inventory.TryAdd(new() { Id = $"life_junk_{pad}", Name = $"Junk {pad}", Category = ItemCategory.Material, MaxStack = 1 }) || pad > 700)
                    return Say("the bag never fills");
            // The tray must still hold all ten bars for the owner to take after this.
            string kept = FurnaceRules.TakeBars(heavy, furnace, null);
            if (furnace.TrayOf(ForgeMaterial.Aluminum) != 10 || heavy.Attributes.XpOf(Attribute.Smithing) != 0)
                return Say($"'{kept}' with a full bag left {furnace.TrayOf(ForgeMaterial.Aluminum)} bars and paid {heavy.Attributes.XpOf(Attribute.Smithing)}");

            // Emptied bar by bar, the experience is the bars, and a rook reaches level 2 (on the
            // default ramp) in ten - each as it is taken off the tray, one notice per level.
            string taken = FurnaceRules.TakeBars(doctor, furnace, null);
            long paid = doctor.Attributes.XpOf(Attribute.Smithing);
            // Ten aluminum bars at 20 each pay 200. Level 2 starts at 139 and level 3 at 289, so
            // 200 is level 2.
            if (taken != "TOOK 10 INGOTS" || paid != LifeSkillXp.ForBars(ForgeMaterial.Aluminum, 10)
                || paid != 200 || doctor.Attributes.Smithing != LifeSkills.LevelAt(200) || doctor.Attributes.Smithing != 2)
                return Say($"'{taken}' paid {paid} and the smith is level {doctor.Attributes.Smithing}");
            // A single grant crosses levels 1 and 2 together and raises exactly one notice, naming
            // the level reached.
            if (told.Count != 1 || told[0] != (Attribute.Smithing, 2)) return Say($"the notices were {string.Join(", ", told)}");
            // A second take from the emptied tray must neither report ten bars nor pay anything.
            if (FurnaceRules.TakeBars(doctor, furnace, null) == "TOOK 10 INGOTS" || doctor.Attributes.XpOf(Attribute.Smithing) != paid)
                return Say("an empty tray paid");

            // A metal whose recipe asks more pays more: brass's 30 each against aluminum's 20.
            Player brassman = Smith(5, copperOre: 5, aluminumOre: 5, wood: 5);
            long showed = brassman.Attributes.XpOf(Attribute.Smithing);
            var brass = new Furnace();
            FurnaceRules.AddWood(brassman, brass, 3);
            FurnaceRules.Put(brassman, brass, SmithingSkill.Brass, 9);
            brass.Tick(SmithingSkill.Brass.Seconds + 0.1f);
            string poured = FurnaceRules.TakeBars(brassman, brass, ForgeMaterial.Brass);
            long porSmith = brassman.Attributes.XpOf(Attribute.Smithing) - showed;
            return (poured == "TOOK 5 BRASS INGOTS" && porSmith == LifeSkillXp.ForBars(ForgeMaterial.Brass, 5)
                    && porSmith == 5 * (20 + 2 * SmithingSkill.Brass.Level)) ? true
                : Say($"'{poured}' paid {porSmith}, five brass bars of level {SmithingSkill.Brass.Level} pay {LifeSkillXp.ForBars(ForgeMaterial.Brass, 5)}");
        });
    }

    // ------------------------------------------------------------------ K7c: farming

    /// <summary>A ripe plant harvested through the real keeper pays the crop's own table time's
    /// worth - not the sower's faster time - and only once; an unripe and a repeated harvest pay
    /// nothing. Three harvests are two levels for a rookie, with their notices.</summary>
    private static bool K7cFarming()
    {
        ItemDatabase items = Library(out string folder);
        try
        {
            return Under(null, () =>
            {
                var floor = new DirtFloor();
                // A fixed seed keeps any chance the keeper rolls the same on every run.
                var keeper = new FarmKeeper(floor, null, items) { Dice = new Random(5) };
                var pegs = new List<(int, int)>();
                for (int x = 0; x < 4; x++)
                    for (int y = 0; y < 4; y++) pegs.Add((x, y));
                // A four-by-four plot at the origin, which covers the cells planted at x and z
                // from 0 to 3.
                keeper.UsePlots([new FarmPlotFeature(pegs, null)], Vector3.Zero);

                // A seasoned farmer; the keeper alone pays the experience.
                var player = new Player { Position = new Vector3(1.5f, 11f, 1.5f) };
                player.Attributes.Farming = 50;
                long sowed = player.Attributes.XpOf(Attribute.Farming);
                var spinach = Farm.Spec(CropKind.Spinach);
                var flax = Farm.Spec(CropKind.Flax);
                var path = new Vector3(1.5f, 13.5f, 1.5f);   // above the bed, looking down

                // Sowing pays nothing where a harvest will.
                keeper.Plant(player, CropKind.Spinach, 1, 10, 1);
                // Not yet ripe: a harvest of an unripe plant pays nothing.
                keeper.Update(spinach.GrowSeconds * 0.5f, player.Position);
                if (keeper.Harvest(player, 1, 10, 1) || player.Attributes.XpOf(Attribute.Farming) != sowed)
                    return Say($"an unripe plant paid {player.Attributes.XpOf(Attribute.Farming) - sowed}");
                // A full grow time on top of the half already spent leaves the plant ripe whatever
                // the keeper's rounding.
                keeper.Update(spinach.GrowSeconds, player.Position);
                // This harvest goes through Interact, from above the bed looking straight down, so
                // the ray path that finds a plant is exercised as well as the direct Harvest call.
                if (!keeper.Interact(player, path, -Vector3.UnitY))
                    return Say("the ripe plant would not harvest");
                long paid = player.Attributes.XpOf(Attribute.Farming) - sowed;
                // Spinach pays by the table's own time, 1800 seconds, which comes to 60. Any
                // faster time the keeper may apply to growth does not change the pay.
                if (paid != LifeSkillXp.ForCrop(spinach.GrowSeconds) || paid != 60)
                    return Say($"a ripe spinach paid {paid}, the table's thirty minutes are {LifeSkillXp.ForCrop(spinach.GrowSeconds)}");
                if (keeper.Harvest(player, 1, 10, 1) || player.Attributes.XpOf(Attribute.Farming) != sowed + 60)
                    return Say("the same plant paid twice");

                // The table's time per crop: a flax pays its own table time's worth.
                keeper.Plant(player, CropKind.Flax, 2, 10, 2);
                keeper.Update(flax.GrowSeconds, player.Position);
                // Flax pays 20 under the defaults, which means its table time is 10 minutes at 2
                // per minute.
                if (!keeper.Harvest(player, 2, 10, 2) || player.Attributes.XpOf(Attribute.Farming) != sowed + 60 + LifeSkillXp.ForCrop(flax.GrowSeconds) || LifeSkillXp.ForCrop(flax.GrowSeconds) != 20)
                    return Say($"a flax paid {player.Attributes.XpOf(Attribute.Farming) - sowed - 60}");

                // A rookie's three harvests are levels 1 and 2, with their notices.
                var rookie = new Player { Position = player.Position };
                var told = new List<(Attribute skill, int level)>();
                rookie.SkillLevelled += (skill, level) => told.Add((skill, level));
                for (int round = 0; round < 3; round++)
                {
                    keeper.Plant(rookie, CropKind.Spinach, 3, 10, 3);
                    keeper.Update(spinach.GrowSeconds, rookie.Position);
                    if (!keeper.Harvest(rookie, 3, 10, 3)) return Say($"round {round}: the rookie's plant would not harvest");
                }
                // The harvests pay 60, 120 and 180 in turn. 60 reaches level 1 (40); 120 is still
                // level 1 because level 2 needs 139; 180 reaches level 2. That makes exactly two
                // notices.
                if (rookie.Attributes.Farming != 2 || rookie.Attributes.XpOf(Attribute.Farming) != 180 || told.Count != 2 || told[0] != (Attribute.Farming, 1) || told[1] != (Attribute.Farming, 2))
                    return Say($"three harvests: level {rookie.Attributes.Farming}, {rookie.Attributes.XpOf(Attribute.Farming)} experience, notices {string.Join(", ", told)}");

                // The gamemaker's rate turns the crop's own time: a minute is five experience.
                long fast = Under(new LifeSkillConfig { FarmingPerGrowMinute = 5 }, () =>
                {
                    var eager = new Player { Position = player.Position };
                    keeper.Plant(eager, CropKind.Spinach, 0, 10, 0);
                    keeper.Update(spinach.GrowSeconds, eager.Position);
                    keeper.Harvest(eager, 0, 10, 0);
                    return eager.Attributes.XpOf(Attribute.Farming);
                });
                // 1800 seconds is 30 minutes, and 30 x 5 = 150.
                return fast == 150 ? true : Say($"five a minute paid {fast}");
            });
        }
        finally { Wipe(folder); }
    }

    // ------------------------------------------------------------------ K7d: harvesting

    /// <summary>A fallen log, an ore block and a placed pit each pay one grant by what they give: a
    /// four-block log is four blocks but one log of wood, and a node already worked pays nothing.</summary>
    private static bool K7dHarvesting()
    {
        return Under(null, () =>
        {
            // The run is a struct passed by ref, so DeltaOf always measures from the starting
            // experience.
            HarvestRun run = default;
            var ground = new Ground();
            const int x = NodeX, z = NodeZ;
            // The log alternates between the plain and mossy fallen blocks, so both count as one
            // log.
            for (int i = 0; i < 4; i++)
                ground.SetBlock(x + i, 64, z, i % 2 == 0 ? BlockType.LogFallen : BlockType.LogFallenMossy);
            ground.SetBlock(x, 64, z + 6, BlockType.OreCopper);
            ground.SetBlock(x + 3, 64, z + 6, BlockType.OreIron);
            var keeper = new ResourceKeeper(ground);
            run.player = new Player { Position = new Vector3(x - 2, 64f, z) };
            run.start = run.player.Attributes.XpOf(Attribute.Harvesting);

            // The log: one grant, whichever of its blocks is struck, and none for the blocks it leaves.
            if (keeper.GatherAt(run.player, (x + 1, 64, z)) is null || DeltaOf(ref run) != LifeSkillXp.ForNode(ForgeMaterial.Wood) || DeltaOf(ref run) != 8)
                return Say($"a four-block log paid {DeltaOf(ref run)}");
            if (keeper.GatherAt(run.player, (x + 1, 64, z)) is not null || DeltaOf(ref run) != 8)
                return Say("the log paid again where it lay");

            // The ores, by the difference their tables make.
            keeper.GatherAt(run.player, (x, 64, z + 6));
            if (DeltaOf(ref run) != 8 + 18) return Say($"a copper ore block paid {DeltaOf(ref run) - 8}");
            keeper.GatherAt(run.player, (x + 3, 64, z + 6));
            if (DeltaOf(ref run) != 8 + 18 + 24) return Say($"an iron ore block paid {DeltaOf(ref run) - 26}");
            // A spot with no block set reads as the dictionary default in Ground, so nothing is
            // gathered there.
            if (keeper.GatherAt(run.player, (x + 40, 64, z + 40)) is not null || DeltaOf(ref run) != 50)
                return Say("empty air paid");

            // A pit is one node, worked to the plot and banked to the bag.
            const ResourceKind kind = ResourceKind.Copper;
            Vector3 foot = new(x + 10.5f, 64f, z + 10.5f);
            // The copper pit pays the same as a copper node, 18, bringing the running total from
            // 50 to 68.
            if (!keeper.WorkPit(run.player, kind, foot, 30f, 3) || DeltaOf(ref run) != 68)
                return Say($"a copper pit paid {DeltaOf(ref run) - 50}");
            // Working the same pit a second time is refused and the total stays at 68.
            if (keeper.WorkPit(run.player, kind, foot, 30f, 3) || DeltaOf(ref run) != 68)
                return Say("a pit worked out paid again");
            if (!keeper.WorkPit(run.player, ResourceKind.Flax, foot + new Vector3(4, 0, 0), 30f, 3)
                || DeltaOf(ref run) != 74)
                return Say($"a flax pit paid {DeltaOf(ref run) - 68}");
            // The ledger here is log 8 + copper 18 + iron 24 + copper pit 18 + flax pit 6 = 74.
            // That sits between 40 and 139, so the level is 1.
            return run.player.Attributes.Harvesting == LifeSkills.LevelAt(74) && run.player.Attributes.Harvesting == 1
                ? true : Say($"74 experience is level {run.player.Attributes.Harvesting}");
        });
    }

    // ------------------------------------------------------------------ K7e: fishing

    /// <summary>Every fish pays the skill what it paid the character - 25, 50 or 75 by tier, times the
    /// dial.</summary>
    private static bool K7eFishing()
    {
        return Under(null, () =>
        {
            PlayXpRules rules = PlayXpRules.Default;
            if (FishBook.All.Count == 0)
                return Say("the fish book is empty");
            // Every fish pays its tier's amount, whatever fish the book holds.
            var forTheCharacter = FishBook.All.Select(fish => PlayXp.ForFish(rules, fish)).Distinct().OrderBy(p => p).ToList();
            if (forTheCharacter.Count is not 3 || forTheCharacter[0] is not 25 || forTheCharacter[1] is not 50 || forTheCharacter[2] is not 75)
                return Say("the fish pay the character " + string.Join(", ", forTheCharacter) + ", not 25, 50 and 75 by tier");
            // Under the default dials the skill is paid what the character was.
            foreach (FishSpecies fish in FishBook.All)
            {
                int character = PlayXp.ForFish(rules, fish);
                if (LifeSkillXp.ForCatch(character) != character)
                    return Say($"{fish.Name}: the character is paid {character} and the skill {LifeSkillXp.ForCatch(character)}");
            }
            var angler = new Player();
            int catchXp = LifeSkillXp.ForCatch(forTheCharacter[1]);
            angler.GainSkillXp(Attribute.Fishing, catchXp);
            if (angler.Attributes.XpOf(Attribute.Fishing) != 50 || angler.Attributes.Fishing != 1)
                return Say($"a catch of 50 left {angler.Attributes.XpOf(Attribute.Fishing)} experience at level {angler.Attributes.Fishing}");
            return true;
        });
    }

    // ================================================================== K8

    /// <summary>Experience is paid only where the six skills are earned; the Character screen only
    /// reads; the save keeps it; and the game, the suite and the server all load the dials.</summary>
    private static bool K8Wired()
    {
        // Experience is paid only in the files pinned here, so a caller that finds another way to
        // be paid cannot arrive quietly. Player and Attributes declare the door itself.
        string[] pinned =
        [
            "Core/Player.cs", "Core/Attributes.cs",
            "Entities/FarmKeeper.cs", "Entities/ResourceKeeper.cs",
            "Core/KitchenRules.cs", "Core/FurnaceRules.cs",
            "Core/BenchRequests.cs", "Core/Game.cs", "Core/GameFishing.cs", "../Belnozo.Server/ServerFishing.cs",
        ];
        var found = new List<string>();
        string root = SourceRoot();
        string[] forest = [root, Path.GetFullPath(Path.Combine(root, "..", "Belnozo.Server"))];
        foreach (string tree in forest)
            foreach (string path in Directory.EnumerateFiles(tree, "*.cs", SearchOption.AllDirectories))
            {
                // Build output, the self-tests themselves, and a screenshot file are skipped.
                // Everything else that calls GainSkillXp or AddXp must be in the pinned list.
                if (path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}") ||
                    path.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}") ||
                    Path.GetFileName(path).Contains("SelfTest", StringComparison.Ordinal) ||
                    Path.GetFileName(path) == "LevelsShot.cs") continue;   // these prove the pin, and a shot times nothing
                string text = File.ReadAllText(path);
                if (!(text.Contains(".GainSkillXp(", StringComparison.Ordinal) ||
                      text.Contains(".AddXp(", StringComparison.Ordinal))) continue;
                // Paths are compared with forward slashes on every system, matching the pinned
                // list's form.
                string relative = Path.GetRelativePath(root, path).Replace('\\', '/');
                if (!pinned.Contains(relative)) found.Add(relative);
            }
        if (found.Count > 0)
            return Say("experience is earned in files this check does not know: " + string.Join(", ", found) + " - an activity that pays a skill must be pinned here");

        // The screen reads the six and never changes them, so a later change cannot quietly hand
        // out experience from the Character screen.
        string screen = Source("Core", "LevelsScreen.cs");
        // None of these calls may appear in the Character screen's source, so the screen stays
        // read-only over the skills.
        foreach (string call in new[] { "GainSkillXp(", ".AddXp(", "SetSkillLevel(", ".Attributes.Spend(", ".Refund(", "SettleSkills(" })
            if (screen.Contains(call, StringComparison.Ordinal))
                return Say($"the Character screen calls {call} - it only reads");

        // Where each pay is still wired, the needle and how many times it must appear there.
        (string path, string needle, int at, string why)[] wiring =
        [
            ("Entities/FarmKeeper.cs", "player.GainSkillXp(Core.Attribute.Farming, Core.LifeSkillXp.ForCrop(spec.GrowSeconds));", 1,
                "a ripe plant harvested does not pay Farming by its table time"),
            ("Entities/ResourceKeeper.cs", "player.GainSkillXp(Core.Attribute.Harvesting, Core.LifeSkillXp.ForNode(material));", 1,
                "a node worked does not pay Harvesting"),
            ("Entities/ResourceKeeper.cs", "player.GainSkillXp(Core.Attribute.Harvesting, Core.LifeSkillXp.ForPit(kind));", 1,
                "a pit worked does not pay Harvesting"),
            ("Core/KitchenRules.cs", "player.GainSkillXp(Attribute.Cooking, LifeSkillXp.ForCooked(made.Food?.CookLevel ?? 0));", 2,
                "a meal taken off the tray (one, or all of them) does not pay Cooking"),
            ("Core/FurnaceRules.cs", "player.GainSkillXp(Attribute.Smithing, LifeSkillXp.ForBars(material, landed));", 1,
                "a bar taken off the furnace does not pay Smithing"),
            ("Core/BenchRequests.cs", "player.GainSkillXp(Attribute.Forging, LifeSkillXp.ForCraft(handed.Xp));", 2,
                "a piece made at the bench (the server's rule) does not pay Forging what it paid the character"),
            ("Core/Game.cs", "_player.GainSkillXp(Attribute.Forging, LifeSkillXp.ForCraft(xp));", 2,
                "a piece made in the single-player game does not pay Forging what it paid the character"),
            ("Core/GameFishing.cs", "_player.GainSkillXp(Attribute.Fishing, LifeSkillXp.ForCatch(PlayXp.ForFish(_playXp.Rules, scene.Fish)));", 1,
                "a catch at home does not pay Fishing"),
            ("../Belnozo.Server/ServerFishing.cs", "p.GainSkillXp(Core.Attribute.Fishing, LifeSkillXp.ForCatch(xp));", 1,
                "a catch on the server does not pay Fishing"),
            ("Core/Game.cs", "_player.SkillLevelled += OnSkillLevelled;", 1,
                "the game never says a skill levelled up"),
            ("Core/Player.cs", "public bool GainSkillXp(Attribute skill, long xp)", 1,
                "the player's door for experience is gone"),
        ];
        foreach ((string path, string needle, int at, string why) in wiring)
        {
            string text = Source(path.Split('/'));
            // Each needle must appear exactly the stated number of times. One more call site pays
            // twice, one fewer pays nothing.
            if (Count(text, needle) != at) return Say($"{why} ({path}: '{needle}' x{Count(text, needle)}, wanted {at})");
        }

        // The dials are read when a session begins, by the game, the suite and the server.
        if (!Source("Core", "Game.cs").Contains("LifeSkillTuning.Load(Paths.ContentRoot);", StringComparison.Ordinal))
            return Say("the game does not read content/life-skills.json");
        if (!Source("Program.cs").Contains("LifeSkillTuning.Load(Paths.ContentRoot);", StringComparison.Ordinal))
            return Say("the suite does not read content/life-skills.json");
        if (!Source("..", "Belnozo.Server", "ServerWorld.cs").Contains("LifeSkillTuning.Load(root);", StringComparison.Ordinal))
            return Say("the server does not read content/life-skills.json");

        // And the save: it keeps every skill's experience, and a point a skill once held is kept
        // as its level.
        string save = Source("Core", "SaveGame.cs");
        foreach (Attribute skill in LifeSkills.All)
        {
            if (!save.Contains($"Attr{skill}Xp = (int)player.Attributes.XpOf(Attribute.{skill}),", StringComparison.Ordinal))
                return Say($"the save does not write {skill}'s experience");
            if (!save.Contains($"{skill}Xp = data.Player.Attr{skill}Xp,", StringComparison.Ordinal))
                return Say($"the save does not read {skill}'s experience");
        }
        if (!save.Contains("AttrLegacySkillPoints = player.Attributes.LegacySkillPoints ?? 0,", StringComparison.Ordinal)
            || !save.Contains("LegacySkillPoints = data.Player.AttrLegacySkillPoints,", StringComparison.Ordinal))
            return Say("the save does not keep the points once put into the skills");
        // The life-skill refusal must sit in the shared spend rule, and the server must route
        // through that rule.
        return Source("Core", "AttributeRequests.cs").Contains("if (LifeSkills.Is(which)) return new(false, LevelByDoing);", StringComparison.Ordinal)
            && Source("..", "Belnozo.Server", "ServerAttributes.cs").Contains("AttributeRequests.Spend(s.Player, (Core.Attribute)attribute)", StringComparison.Ordinal)
            ? true : Say("a point asked for in a life skill is not refused by the one spend rule");
    }

    // ------------------------------------------------------------------ K9a: the PNG reader

    /// <summary>A PNG of the given kind, each row filtered in turn by one of the five filters; it
    /// can be sixteen bits, interlaced or cut short, for the reader to refuse.</summary>
    private static byte[] Png(int width, int height, int colourType, byte[] pixels, byte[]? palette = null,
                              byte[]? transparency = null, int depth = 8, int interlace = 0, int cutBytes = 0)
    {
        // PNG colour types map to channels: 0 is grey (1), 2 is RGB (3), 3 is palette index (1), 4
        // is grey and alpha (2), and anything else, 6 here, is RGBA (4).
        int channels = colourType switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, _ => 4 };
        int row = width * channels;
        var raw = new List<byte>();
        for (int y = 0; y < height; y++)
        {
            // Filters cycle 0 to 4 over the rows. Nine or seven rows means every filter, including
            // Paeth, meets both a first row and later rows.
            int filter = y % 5;   // every filter gets exercised, including the one that peeks left
            raw.Add((byte)filter);
            for (int i = 0; i < row; i++)
            {
                byte x = pixels[y * row + i];
                byte left = i >= channels ? pixels[y * row + i - channels] : (byte)0;
                byte up = y > 0 ? pixels[(y - 1) * row + i] : (byte)0;
                byte upLeft = y > 0 && i >= channels ? pixels[(y - 1) * row + i - channels] : (byte)0;
                // The filters of the PNG specification, written independently of the reader's.
                int p = left + up - upLeft;
                int pa = Math.Abs(p - left), pb = Math.Abs(p - up), pc = Math.Abs(p - upLeft);
                int predicted = filter switch { 0 => 0, 1 => left, 2 => up, 3 => (left + up) / 2, _ => pa <= pb && pa <= pc ? left : pb <= pc ? up : upLeft };
                // The filtered byte wraps modulo 256 in the cast, which is how PNG stores
                // differences.
                raw.Add((byte)(x - predicted));
            }
        }
        using var squeezed = new MemoryStream();
        using (var zlib = new ZLibStream(squeezed, CompressionLevel.Optimal, leaveOpen: true)) zlib.Write(raw.ToArray());
        using var output = new MemoryStream();
        void Chunk(string type, byte[] body)
        {
            // Chunk lengths are big-endian 32-bit values.
            output.Write([(byte)(body.Length >> 24), (byte)(body.Length >> 16), (byte)(body.Length >> 8), (byte)body.Length]);
            output.Write(System.Text.Encoding.ASCII.GetBytes(type));
            output.Write(body);
            output.Write([0, 0, 0, 0]);   // the reader never reads the checksum
        }
        // This is the eight-byte PNG signature.
        output.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        Chunk("IHDR", [(byte)(width >> 24), (byte)(width >> 16), (byte)(width >> 8), (byte)width,
                       (byte)(height >> 24), (byte)(height >> 16), (byte)(height >> 8), (byte)height,
                       (byte)depth, (byte)colourType, 0, 0, (byte)interlace]);
        if (palette is not null) Chunk("PLTE", palette);
        if (transparency is not null) Chunk("tRNS", transparency);
        byte[] data = squeezed.ToArray();
        // A truncated stream keeps at least one byte, so the chunk is never empty and the failure
        // is in decompression.
        Chunk("IDAT", cutBytes > 0 ? data[..Math.Max(1, data.Length - cutBytes)] : data);
        Chunk("IEND", []);
        return output.ToArray();
    }

    /// <summary>Seeded bytes of noise, the same each run.</summary>
    private static byte[] Noise(int count, int seed)
    {
        var random = new Random(seed);
        var bytes = new byte[count];
        random.NextBytes(bytes);
        return bytes;
    }

    /// <summary>The reader takes the picture as the art is saved, of every kind and in every
    /// filter, refuses what it does not read, and the cut and the shrink behind it keep the art.</summary>
    private static bool K9ThePngReader()
    {
        int w = 9, h = 7;   // odd sizes

        // RGBA, filtered every way the writer may choose: the pixels come back as they went in.
        byte[] rgba = Noise(w * h * 4, 1);
        var colour = PngReader.Read(Png(w, h, 6, rgba));
        if (colour.Width != w || colour.Height != h || !colour.Rgba.SequenceEqual(rgba))
            return Say("an RGBA picture did not read back as it was written");

        // Truecolour, grey, and grey with alpha.
        byte[] rgb = Noise(w * h * 3, 2);
        colour = PngReader.Read(Png(w, h, 2, rgb));
        for (int pixel = 0; pixel < w * h; pixel++)
            if (colour.Rgba[pixel * 4] != rgb[pixel * 3] || colour.Rgba[pixel * 4 + 1] != rgb[pixel * 3 + 1] ||
                colour.Rgba[pixel * 4 + 2] != rgb[pixel * 3 + 2] || colour.Rgba[pixel * 4 + 3] != 255)
                return Say($"an RGB picture's pixel {pixel} read back wrong");
        byte[] grey = Noise(w * h, 3);
        colour = PngReader.Read(Png(w, h, 0, grey));
        for (int pixel = 0; pixel < w * h; pixel++)
            if (colour.Rgba[pixel * 4] != grey[pixel] || colour.Rgba[pixel * 4 + 1] != grey[pixel] ||
                colour.Rgba[pixel * 4 + 2] != grey[pixel] || colour.Rgba[pixel * 4 + 3] != 255)
                return Say($"a grey picture's pixel {pixel} read back wrong");
        byte[] greyAlpha = Noise(w * h * 2, 4);
        colour = PngReader.Read(Png(w, h, 4, greyAlpha));
        for (int pixel = 0; pixel < w * h; pixel++)
            if (colour.Rgba[pixel * 4] != greyAlpha[pixel * 2] || colour.Rgba[pixel * 4 + 2] != greyAlpha[pixel * 2]
                || colour.Rgba[pixel * 4 + 3] != greyAlpha[pixel * 2 + 1])
                return Say($"a grey-and-alpha picture's pixel {pixel} read back wrong");

        // Palette with transparency: the index's colour, with the alpha the table gives it.
        byte[] palette = [255, 0, 0, 0, 255, 0, 0, 0, 255, 10, 20, 30];
        // Only two alpha entries are given, so indexes 0 and 1 get alpha 255 and 128, and indexes
        // 2 and 3 are opaque.
        byte[] transparency = [255, 128];   // index 2 and up are opaque
        var indexes = new byte[w * h];
        // The indexes cycle 0 to 3, using every palette entry including the last colour, which has
        // no alpha entry.
        for (int i = 0; i < indexes.Length; i++) indexes[i] = (byte)(i % 4);
        colour = PngReader.Read(Png(w, h, 3, indexes, palette, transparency));
        for (int pixel = 0; pixel < w * h; pixel++)
        {
            int index = indexes[pixel];
            byte alpha = index < transparency.Length ? transparency[index] : (byte)255;
            if (colour.Rgba[pixel * 4] != palette[index * 3] || colour.Rgba[pixel * 4 + 1] != palette[index * 3 + 1] ||
                colour.Rgba[pixel * 4 + 2] != palette[index * 3 + 2] || colour.Rgba[pixel * 4 + 3] != alpha)
                return Say($"a palette picture's pixel {pixel} read back wrong");
        }

        // What it does not read is refused in words, and never by throwing anything else.
        static void Refused<T>(string what, Func<byte[]> make) where T : Exception
        {
            try { PngReader.Read(make()); }
            catch (T) { return; }
            catch (Exception problem)
            {
                throw new InvalidOperationException($"{what}: the {problem.GetType().Name} escaped the reader");
            }
            throw new InvalidOperationException($"{what}: the reader read it");
        }
        try
        {
            Refused<InvalidDataException>("a text file", () => System.Text.Encoding.ASCII.GetBytes("this is not a picture at all, not even close"));
            Refused<InvalidDataException>("an empty file", () => []);
            // The pixel bytes are laid out for 8 bits. Only the header's depth of 16 must cause
            // the refusal.
            Refused<NotSupportedException>("sixteen bits a channel", () => Png(3, 3, 6, Noise(36, 5), depth: 16));
            Refused<NotSupportedException>("an interlaced picture", () => Png(3, 3, 6, Noise(36, 6), interlace: 1));
            Refused<InvalidDataException>("pixels that end early", () => Png(40, 40, 6, Noise(40 * 40 * 4, 7), cutBytes: 40));
            // 8193 is one pixel past the 8192 limit, in a single row.
            Refused<InvalidDataException>("a picture past the size limit", () => Png(8193, 1, 0, new byte[8193]));
            Refused<InvalidDataException>("a palette picture with no palette", () => Png(2, 2, 3, [0, 1, 0, 1]));
            byte[] chopped = Png(5, 5, 6, Noise(100, 8));
            // Cutting 30 bytes off the end drops the tail of IDAT and all of IEND, so a chunk's
            // stated length runs past the data.
            Refused<InvalidDataException>("a file cut in the middle of a chunk", () => chopped[..(chopped.Length - 30)]);
        }
        catch (InvalidOperationException problem) { return Say(problem.Message); }

        // The cut: a 10 x 6 block of art in a 40 x 40 picture, with one nearly clear pixel far
        // off, is cut to a square around the art, the art centred in it.
        byte[] big = new byte[40 * 40 * 4];
        void Dot(int x, int y, byte alpha, byte shade) { int p = (y * 40 + x) * 4; big[p] = shade; big[p + 1] = shade; big[p + 2] = shade; big[p + 3] = alpha; }
        for (int y = 20; y < 26; y++) for (int x = 3; x < 13; x++) Dot(x, y, 255, 200);
        // A single pixel with alpha 1, far from the art, must not pull the crop out to it.
        Dot(38, 1, 1, 255);
        var cut = PngReader.CropToContent(new PngReader.Image(40, 40, big), 12);
        // The 10 x 6 block is cut to a square whose side is between 10 and 14.
        if (cut.Width != cut.Height || cut.Width is < 10 or > 14)
            return Say($"the art's box of 10 x 6 was cut to a {cut.Width} x {cut.Height} square");
        int visible = 0, leftOf = cut.Width, rightOf = -1;
        for (int y = 0; y < cut.Height; y++)
            for (int x = 0; x < cut.Width; x++)
                if (cut.Rgba[(y * cut.Width + x) * 4 + 3] == 255) { visible++; leftOf = Math.Min(leftOf, x); rightOf = Math.Max(rightOf, x); }
        // All 60 opaque pixels must survive the cut, with the left and right margins within one
        // pixel of each other.
        if (visible != 60 || Math.Abs(leftOf - (cut.Width - 1 - rightOf)) > 1)
            return Say($"the cut kept {visible} of 60 opaque pixels, left margin {leftOf}, right {cut.Width - 1 - rightOf}");
        var blank = new PngReader.Image(8, 8, new byte[256]);
        // A picture with nothing in it comes back as the same pixel array, uncut.
        if (PngReader.CropToContent(blank, 12).Rgba != blank.Rgba) return Say("a picture with nothing in it was cut");

        // Shrunk: an area is its average against its clearness, and a transparent cut never bleeds.
        byte[] red = new byte[32 * 32 * 4];
        for (int y = 8; y < 24; y++)
            for (int x = 8; x < 24; x++) { int p = (y * 32 + x) * 4; red[p] = 255; red[p + 3] = 255; }
        var small = PngReader.Shrink(new PngReader.Image(32, 32, red), 16);
        if (small.Width != 16 || small.Height != 16) return Say($"a 32 picture shrunk to {small.Width} x {small.Height}, not 16");
        // The middle pixel maps to source pixels 16 and 17, inside the red square. Row 3 of the
        // small image maps to source rows 6 and 7, above the square, so it is clear.
        int middle = (8 * 16 + 8) * 4, corner = (3 * 16 + 8) * 4;
        if (small.Rgba[middle] != 255 || small.Rgba[middle + 3] != 255) return Say("the middle of a red square is not opaque red");
        if (small.Rgba[corner + 3] != 0) return Say("a pixel far from the art is not clear");
        // Shrinking 4 x 1 to 2 x 1: the first output averages two red pixels and is opaque red,
        // and the second averages two clear ones and is clear.
        var twoWays = PngReader.Shrink(new PngReader.Image(4, 1, [255, 0, 0, 255, 255, 0, 0, 255, 0, 0, 0, 0, 0, 0, 0, 0]), 2);
        if (twoWays.Rgba[0] != 255 || twoWays.Rgba[3] != 255 || twoWays.Rgba[4 + 3] != 0)
            return Say("two pixels of red and two of nothing shrunk to " + string.Join(",", twoWays.Rgba));
        var reddish = PngReader.Shrink(new PngReader.Image(32, 32, red), 8);
        // At 8 pixels, pixel (4, 1) covers source rows 4 to 7, which are clear. It must still
        // carry red, so drawing it later does not darken the art's edge.
        int beside = (1 * 8 + 4) * 4;
        if (reddish.Rgba[beside + 3] != 0 || reddish.Rgba[beside] < 200)
            return Say($"a clear pixel beside the art has colour {reddish.Rgba[beside]},{reddish.Rgba[beside + 1]},{reddish.Rgba[beside + 2]} at alpha {reddish.Rgba[beside + 3]} - it should carry the art's red");
        // Shrinking to the same size gives back the same size, and a target of zero must throw
        // ArgumentOutOfRangeException.
        if (PngReader.Shrink(new PngReader.Image(8, 8, new byte[256]), 8).Width != 8
            || !ThrowsFor(() => PngReader.Shrink(new PngReader.Image(8, 8, new byte[256]), 0)))
            return Say("a shrink to nothing did not refuse");
        return true;

        static bool ThrowsFor(Action action)
        {
            try { action(); return false; }
            catch (ArgumentOutOfRangeException) { return true; }
        }
    }

    // ------------------------------------------------------------------ K9b: the skills' pictures

    /// <summary>The skills' pictures are in the art folder, are drawn at 128 pixels square, have a
    /// clear border and an opaque middle; and a folder with none - or a file that is not a PNG -
    /// is no picture, and never an exception.</summary>
    private static bool K9TheSkillPictures()
    {
        // The art folder override and the picture cache are process-wide, so both are restored on
        // every way out.
        string stowed = Paths.UiArtOverride;
        AttributeArt.Forget();
        try
        {
            // The nine are shipped, each the art its own attribute is shown as.
            foreach (Attribute attribute in Enum.GetValues<Attribute>())
            {
                string path = AttributeArt.FileOf(attribute);
                if (!File.Exists(path)) return Say($"{attribute}'s icon is not at {path}");
                UiPicture? icon = AttributeArt.Of(attribute);
                if (icon is null) return Say($"{attribute}'s icon did not read");
                if (icon.Width != 128 || icon.Height != 128 || !icon.Transparent)
                    return Say($"{attribute}'s picture is {icon.Width} x {icon.Height}, transparent {icon.Transparent}");
                // Cut to the art and shrunk from it: the corners are clear and the middle is filled.
                int corners = 0, middle = 0;
                // These are the four corner pixels of the 128-pixel icon, checked for alpha of
                // zero.
                foreach ((int x, int y) in new[] { (0, 0), (127, 0), (0, 127), (127, 127) })
                    if (icon.Rgba[(y * 128 + x) * 4 + 3] == 0) corners++;
                // The middle 32 x 32 region holds 1024 pixels, and at least 400 of them must be
                // nearly opaque.
                for (int y = 48; y < 80; y++)
                    for (int x = 48; x < 80; x++)
                        if (icon.Rgba[(y * 128 + x) * 4 + 3] > 200) middle++;
                if (corners != 4) return Say($"{attribute}'s picture has {corners} clear corners of four: its art is not cut to a clear border");
                if (middle < 400) return Say($"{attribute}'s picture is {middle} opaque pixels in its middle of 1024: the art is not filling it");
                // A second lookup must return the same object, because pictures are cached after
                // their first read.
                if (!ReferenceEquals(icon, AttributeArt.Of(attribute))) return Say($"{attribute}'s picture was read twice");
            }
            // Nine distinct pictures: nothing was repeated from another attribute's file.
            if (Enum.GetValues<Attribute>().Select(a => AttributeArt.Of(a)).Distinct().Count() != 9) return Say("two attributes share a picture");

            // An empty art folder: no picture, and no exception.
            string folder = Path.Combine(Path.GetTempPath(), "belnozo_noart_" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "skills"));
            try
            {
                Paths.UiArtOverride = folder;
                AttributeArt.Forget();
                if (Enum.GetValues<Attribute>().Any(a => AttributeArt.Of(a) is not null)) return Say("a folder with no art gave a picture");

                // A file there, but not a PNG: still no picture, still no exception.
                File.WriteAllText(AttributeArt.FileOf(Attribute.Forging), "this is not a PNG");
                // The 300-pixel noise file is cut short by 2000 bytes, so its pixel stream ends
                // early.
                File.WriteAllBytes(AttributeArt.FileOf(Attribute.Cooking),
                                   Png(300, 300, 6, Noise(300 * 300 * 4, 9), cutBytes: 2000));   // a truncated file
                AttributeArt.Forget();
                if (AttributeArt.Of(Attribute.Forging) is not null || AttributeArt.Of(Attribute.Cooking) is not null)
                    return Say("a damaged file gave a picture");
                // A good one among the damaged is drawn, from the folder this time.
                File.WriteAllBytes(AttributeArt.FileOf(Attribute.Fishing),
                                   Png(64, 64, 6, Enumerable.Range(0, 64 * 64 * 4).Select(i => i % 4 == 3 ? (byte)255 : (byte)(i % 251)).ToArray()));
                AttributeArt.Forget();
                UiPicture? fromTheFolder = AttributeArt.Of(Attribute.Fishing);
                if (fromTheFolder is null || fromTheFolder.Width != 128) return Say("a good file in the art folder was not read");
            }
            finally
            {
                Paths.UiArtOverride = stowed;
                AttributeArt.Forget();
                Wipe(folder);
            }
            // Once the override is restored and the cache cleared, the shipped art must read
            // again.
            return AttributeArt.Of(Attribute.Forging) is not null || Say("the shipped art was lost after the folder was put back");
        }
        finally { Paths.UiArtOverride = stowed; AttributeArt.Forget(); }
    }

    // ------------------------------------------------------------------ helpers

    /// <summary>The top level of the curve.</summary>
    private static readonly int Top = 99;

    /// <summary>A food item for the kitchen checks: raw meat that becomes another, or a cooked piece.</summary>
    internal static ItemDefinition Cook(string id, string becomes, bool raw, int level) => new()
    {
        Id = id, Name = "Probe " + id, Category = ItemCategory.Food, MaxStack = 20,
        Food = new FoodBlueprint
        {
            Raw = raw, Heals = raw ? 0 : 10, EatSeconds = 2, CookSeconds = raw ? 20f : 0,
            CookLevel = level, Becomes = raw ? becomes : ""
        }
    };

    /// <summary>The harvesting experience earned since the run began.</summary>
    private static long DeltaOf(ref HarvestRun set) => set.player.Attributes.XpOf(Attribute.Harvesting) - set.start;

    /// <summary>Dirt up to height ten and air above it, loaded everywhere.</summary>
    private sealed class DirtFloor : IVoxelSource
    {
        public const int Top = 10;
        /// <summary>
        /// Everything above height 10 is air and everything else is dirt, and every position counts
        /// as loaded.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => wy > Top ? BlockType.Air : BlockType.Dirt;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>Scratch ground the edits land in - logs and ore for the keeper to work.</summary>
    private sealed class Ground : IVoxelEditor
    {
        public readonly Dictionary<(int, int, int), BlockType> Blocks = new();
        /// <summary>
        /// A position never set reads as the enum's default value.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => Blocks.GetValueOrDefault((wx, wy, wz));
        public void SetBlock(int wx, int wy, int wz, BlockType block) => Blocks[(wx, wy, wz)] = block;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>A harvesting run: the harvester and the experience they started with.</summary>
    private struct HarvestRun { public Player player; public long start; }
}
