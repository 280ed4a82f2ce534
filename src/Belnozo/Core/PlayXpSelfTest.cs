/*
 * Runs four self-checks of the play experience rules and returns how many failed, so 0 means every
 * check passed. Each check is a method returning bool, wrapped by Check. Check prints pass or FAIL
 * beside the check's description and turns a thrown exception into a failure. Say prints a reason
 * and returns false, so a check can end with either `return Say(...)` or `condition || Say(...)`.
 * The checks cover PlayXp's rung ladder and earning formulas, and PlayXpBook's load, set and save
 * in a fresh temporary folder that is always deleted afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// Play XP: the resource ladder a craft's worth climbs, what a forged weapon, a piece of furniture,
/// a fish and a home earn under the rules (and what a bought item earns: nothing), and the world's
/// book of rules, which saves only what differs from the shipped defaults and never holds a rule
/// out of range.
/// </summary>
public static class PlayXpSelfTest
{
    public static int Run()
    {
        // Each Check adds 0 or 1, so the result runs from 0 to 4.
        int failures = 0;
        failures += Check("THE LADDER: wood, leather and cloth on rung 0, stone and brass 1, copper 2, iron 3, steel 4, skysteel 5; a craft stands on the highest rung it spent, 0 with nothing; a name for every rung", TheLadder);
        failures += Check("THE CRAFTS: a forged weapon earns its base and a step a rung once its blade has the least blocks, and nothing without; furniture earns nothing under its least blocks (40 blocks of copper 15); a craft bought pays nothing", TheCrafts);
        failures += Check("FISH AND HOMES: a common fish the common row, tier 1 the rare, higher the legendary; a house and a homestead their rows", FishAndHomes);
        failures += Check("THE BOOK: only what differs from the defaults is written, a book read back holds the rules set, a rule out of range is clamped on the way in and on load, and a missing or broken file leaves the defaults", TheBook);
        return failures;
    }

    private static bool Say(string line)
    {
        Console.WriteLine(line);
        // Always false, so `ok || Say(...)` prints only when ok is false and still yields false.
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        // A test that throws counts as one failure instead of stopping the checks after it.
        try { ok = test(); }
        catch (Exception e)
        {
            Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}");
            ok = false;
        }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    private static bool TheLadder()
    {
        var wanted = new Dictionary<ForgeMaterial, int>
        {
            [ForgeMaterial.Wood] = 0, [ForgeMaterial.Leather] = 0, [ForgeMaterial.LinenCream] = 0,
            [ForgeMaterial.Stone] = 1, [ForgeMaterial.Brass] = 1, [ForgeMaterial.Copper] = 2,
            [ForgeMaterial.Iron] = 3, [ForgeMaterial.Steel] = 4, [ForgeMaterial.Skysteel] = 5,
        };
        foreach (var (material, rung) in wanted)
            if (PlayXp.RungOf(material) != rung) return Say($"    {material} stands on rung {PlayXp.RungOf(material)}, not {rung}");
        // A mix stands on its highest rung: wood 0, iron 3 and copper 2 give 3.
        if (PlayXp.Rung([ForgeMaterial.Wood, ForgeMaterial.Iron, ForgeMaterial.Copper]) != 3) return Say("    wood, iron and copper spent do not stand on iron's rung");
        if (PlayXp.Rung([]) != 0) return Say("    nothing spent does not stand on rung 0");
        // The names must cover rungs 0 through TopRung inclusive, hence TopRung + 1.
        return PlayXp.RungNames.Length == PlayXp.TopRung + 1 || Say($"    {PlayXp.RungNames.Length} rung names for {PlayXp.TopRung + 1} rungs");
    }

    private static bool TheCrafts()
    {
        var rules = PlayXpRules.Default;
        var dagger = MicroBladeFixture.Sword(ForgeMaterial.Iron);
        var blade = PlayXp.BladeBlocks(dagger.Forge!);
        // Expected worth under the default rules: the iron blade sits on rung 3, so it earns
        // WeaponBase + 3 × WeaponPerRung if its blade blocks reach WeaponLeastBlade, and otherwise
        // 0.
        var worth = blade >= rules.WeaponLeastBlade ? rules.WeaponBase + rules.WeaponPerRung * 3 : 0;
        // An expected worth of 0 would let the checks below pass without proving anything, so a
        // fixture that earns nothing is rejected first.
        if (worth == 0) return Say($"    the forged dagger has {blade} blade blocks, under the {rules.WeaponLeastBlade} a weapon needs - the fixture earns nothing to check");
        if (PlayXp.ForCraft(rules, dagger, [ForgeMaterial.Iron], brought: false) != worth)
            return Say($"    an iron dagger earns {PlayXp.ForCraft(rules, dagger, [ForgeMaterial.Iron], false)}, not {worth}");
        if (PlayXp.ForCraft(rules, dagger, [ForgeMaterial.Iron], brought: true) != 0) return Say("    a bought dagger earns experience");
        // The threshold is raised to one more than the dagger's own blade count, so the same
        // dagger now falls just under it.
        var stricter = rules with { WeaponLeastBlade = blade + 1 };
        if (PlayXp.ForCraft(stricter, dagger, [ForgeMaterial.Iron], false) != 0) return Say("    a blade under the least blocks earns experience");
        // The message treats this Sword(0, Iron) fixture as a sword with no blade, which must earn
        // nothing.
        var handle = MicroBladeFixture.Sword(0, ForgeMaterial.Iron);
        if (PlayXp.ForCraft(rules, handle, [ForgeMaterial.Iron], false) != 0) return Say("    a sword with no blade earns experience");
        if (PlayXp.ForWeapon(rules, null, [ForgeMaterial.Iron]) != 0) return Say("    a weapon with no drawing earns experience");

        // 40 blocks of copper furniture (rung 2) must earn exactly 15 under the default rules.
        if (PlayXp.ForFurniture(rules, [ForgeMaterial.Copper], 40) != 15) return Say($"    40 blocks of copper furniture earn {PlayXp.ForFurniture(rules, [ForgeMaterial.Copper], 40)}, not 15");
        if (PlayXp.ForFurniture(rules, [ForgeMaterial.Copper], rules.FurnitureLeastBlocks - 1) != 0) return Say("    furniture under its least blocks earns experience");
        if (PlayXp.ForArmour(rules, null, [ForgeMaterial.Iron]) != 0) return Say("    armour with no drawing earns experience");
        // The curve traced: 25 + 5 × 3 = 40.
        return PlayXp.OnRung(25, 5, 3) == 40 || Say("    the curve 25 + 5 a rung is not 40 on iron's rung");
    }

    private static bool FishAndHomes()
    {
        // Each row gets a distinct value, so choosing the wrong row shows up as a wrong number.
        var rules = PlayXpRules.Default with { FishCommon = 11, FishRare = 22, FishLegendary = 33, House = 44, Homestead = 55 };
        var fish = FishBook.All[0];
        // Tiers at or below 0 take the common row, tier 1 the rare, 2 and above the legendary: -1
        // and 0 give 11, 1 gives 22, and 2 and 5 give 33.
        foreach (var (tier, xp) in new[] { (-1, 11), (0, 11), (1, 22), (2, 33), (5, 33) })
            if (PlayXp.ForFish(rules, fish with { Tier = tier }) != xp) return Say($"    a tier {tier} fish earns {PlayXp.ForFish(rules, fish with { Tier = tier })}, not {xp}");
        return PlayXp.ForHouse(rules) == 44 && PlayXp.ForHomestead(rules) == 55 || Say("    a house or a homestead does not earn its row");
    }

    private static bool TheBook()
    {
        // A new GUID per run gives an empty folder that no earlier run's file can affect.
        var folder = Path.Combine(Path.GetTempPath(), "belnozo-playxp-" + Guid.NewGuid().ToString("N"));
        try
        {
            var book = PlayXpBook.In(folder);
            book.Load();
            if (book.IsSet || !book.Rules.SameAs(PlayXpRules.Default)) return Say("    a world with no file does not hold the defaults");
            // One rule is in range, one is 5 over the maximum and one is negative; the next check
            // expects 700, MaxExperience and 0.
            book.Set(PlayXpRules.Default with { House = 700, FishRare = PlayXpRules.MaxExperience + 5, WeaponLeastBlade = -3 });
            if (book.Rules.House != 700 || book.Rules.FishRare != PlayXpRules.MaxExperience || book.Rules.WeaponLeastBlade != 0)
                return Say("    the rules set were not clamped on the way in");
            book.Save();
            var written = File.ReadAllText(Path.Combine(folder, PlayXpBook.FileName));
            var node = System.Text.Json.Nodes.JsonNode.Parse(written)!.AsObject();
            // Keys are lowercased and sorted, so neither the letter case nor the order in which
            // properties are written matters.
            var keys = node.Select(p => p.Key.ToLowerInvariant()).OrderBy(k => k).ToArray();
            if (!keys.SequenceEqual(new[] { "fishrare", "house", "weaponleastblade" })) return Say($"    the file holds [{string.Join(", ", keys)}], not only the three overrides");
            var again = PlayXpBook.In(folder);
            again.Load();
            if (!again.Rules.SameAs(book.Rules) || !again.IsSet) return Say("    the book read back does not hold the rules set");

            // Writing the file directly bypasses Set, so this tests clamping done by Load.
            // FishRare is absent from the file and must come back as its default.
            File.WriteAllText(Path.Combine(folder, PlayXpBook.FileName), "{ \"house\": 999999, \"fishCommon\": -4 }");
            again.Load();
            if (again.Rules.House != PlayXpRules.MaxExperience || again.Rules.FishCommon != 0 || again.Rules.FishRare != PlayXpRules.Default.FishRare)
                return Say("    a file out of range was not clamped on load, or a rule it left out lost its default");
            File.WriteAllText(Path.Combine(folder, PlayXpBook.FileName), "{ this is not json");
            again.Load();
            // A malformed file must leave IsSet false after Load.
            return !again.IsSet || Say("    a broken file did not leave the defaults");
        }
        finally
        {
            // Runs in the finally block, so the folder is removed even when a check returns early
            // or throws.
            if (Directory.Exists(folder)) Directory.Delete(folder, true);
        }
    }
}
