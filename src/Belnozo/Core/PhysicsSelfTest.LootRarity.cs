/*
 * Runs a series of loot-rarity checks against scratch item libraries and prints each outcome. Each
 * check builds a small library of forged items in its own scratch folder. It then rolls loot
 * lines, or drives the loot panel and the POI bench, and compares what comes out with what a held
 * rarity should give. Shared ring state is reset once before the first check. Every scratch folder
 * is handed back in a finally block, so a failing or throwing check still cleans up. The value
 * returned by each Check call is summed into a failure count, which the method prints and returns.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Returns the summed result of every Check below, which is zero when all pass, after printing
    /// a one-line summary.
    /// </summary>
    public static int RunLootRarityChecks()
    {
        int failures = 0;
        // The ring state is static and shared by every check. It is reset, and its BiomeAt hook
        // cleared, before any roll, so the tier numbers passed explicitly to LootTable.Roll are
        // the only ring input.
        WorldRings.Reset();
        WorldRings.BiomeAt = null;
        // Rolled lines held to a rarity must pay exactly that rarity when the tier allows an item
        // at it. Otherwise they fall to the nearest lower rarity that can pay, and never go above
        // the rarity asked for.
        failures += Check("a rolled line held to a rarity pays that rarity, else the next one down its tier allows, and never one above", () =>
        {
            // Each check gets its own scratch root, so libraries written by one check cannot leak
            // into another.
            string root = RarityScratch("held");
            try
            {
                // Five items: wooden axes at common, rare and legendary, an iron axe at epic, and
                // one uncommon sword. There is deliberately no uncommon axe and no epic wooden
                // axe, so the fall-back cases have a gap to fall through.
                var items = RarityLibrary(Path.Combine(root, "all"),
                    ("axe_common", ForgeWeaponKind.Axe, Rarity.Common, "Wood"),
                    ("axe_rare", ForgeWeaponKind.Axe, Rarity.Rare, "Wood"),
                    ("axe_epic_iron", ForgeWeaponKind.Axe, Rarity.Epic, "Iron"),
                    ("axe_legend", ForgeWeaponKind.Axe, Rarity.Legendary, "Wood"),
                    ("sword_uncommon", ForgeWeaponKind.Sword, Rarity.Uncommon, "Wood"));

                // The first ring must refuse the iron axe and the third allow it, or the cases below
                // prove nothing about the tier.
                if (RingGear.Allowed(items.Find("axe_epic_iron"), 1) || !RingGear.Allowed(items.Find("axe_epic_iron"), 3)
                    || !RingGear.Allowed(items.Find("axe_common"), 1))
                {
                    // Prefixed FLOOR because this reports a broken precondition, not a wrong roll.
                    Console.WriteLine("    FLOOR: the first ring no longer refuses iron, or the third no longer allows it");
                    return false;
                }

                // A library whose lowest axe is rare: a line held below that has nothing to fall back on.
                var library = RarityLibrary(Path.Combine(root, "high"),
                    ("axe_rare", ForgeWeaponKind.Axe, Rarity.Rare, "Wood"),
                    ("axe_legend", ForgeWeaponKind.Axe, Rarity.Legendary, "Wood"));

                // Each case names the library, the line id, the held rarity, the tier and the
                // expected ids. For example, the uncommon axe in tier 1 finds no uncommon axe,
                // steps down one rarity, and expects axe_common. An empty expectation means
                // nothing may be paid.
                var cases = new[]
                {
                    (name: "an axe held to common", items: items, id: "rolled:axe", rarity: Rarity.Common, biome: 1, got: new[] { "axe_common" }),
                    (name: "an axe held to uncommon, where no uncommon axe was made", items: items, id: "rolled:axe", rarity: Rarity.Uncommon, biome: 1, got: new[] { "axe_common" }),
                    (name: "an axe held to rare", items: items, id: "rolled:axe", rarity: Rarity.Rare, biome: 1, got: new[] { "axe_rare" }),
                    // The first ring refuses the only epic axe, so the line drops to the highest rarity
                    // below the one asked for; in the third ring the iron axe pays.
                    (name: "an axe held to epic where the tier refuses the only epic axe", items: items, id: "rolled:axe", rarity: Rarity.Epic, biome: 1, got: new[] { "axe_rare" }),
                    (name: "an axe held to epic where the tier allows it", items: items, id: "rolled:axe", rarity: Rarity.Epic, biome: 3, got: new[] { "axe_epic_iron" }),
                    (name: "an axe held to legendary", items: items, id: "rolled:axe", rarity: Rarity.Legendary, biome: 1, got: new[] { "axe_legend" }),
                    (name: "anything held to uncommon", items: items, id: "rolled", rarity: Rarity.Uncommon, biome: 1, got: new[] { "sword_uncommon" }),
                    // Held below the lowest rarity made, there is nothing to drop to and the line pays nothing.
                    (name: "an axe held to uncommon, nothing made below rare", items: library, id: "rolled:axe", rarity: Rarity.Uncommon, biome: 1, got: System.Array.Empty<string>()),
                    (name: "an axe held to common, nothing made below rare", items: library, id: "rolled:axe", rarity: Rarity.Common, biome: 1, got: System.Array.Empty<string>()),
                };

                // Stays true only if every case matches; all cases still run so each one prints.
                bool ok = true;
                // A fixed seed keeps the rolls reproducible from run to run.
                var rng = new Random(20260926);
                foreach (var (name, table, id, rarity, biome, got) in cases)
                {
                    // Chance 100 and a count of exactly 1 remove randomness from whether and how
                    // many items pay. Only the choice among items at the resolved rarity is left
                    // to the roll.
                    var loot = LootTable.Roll(new List<LootEntry>
                    {
                        new LootEntry { ItemId = id, Chance = 100f, CountMin = 1, CountMax = 1, Rarity = rarity }
                    }, table, biome, rng);
                    // Ids are de-duplicated and sorted ordinally, so the comparison ignores order
                    // and repeats.
                    var made = loot.Select(i => i.Id).Distinct(StringComparer.Ordinal).OrderBy(id => id, StringComparer.Ordinal).ToList();
                    // With no expected ids, success is an empty roll. Otherwise exactly one item
                    // must be paid, and its id must be the one listed.
                    bool match = got.Length == 0
                        ? loot.Count == 0
                        : loot.Count == 1 && made.SequenceEqual(got, StringComparer.Ordinal);
                    ok &= match;
                    // Prints every case, marking only mismatches, so one run shows the whole
                    // table.
                    Console.WriteLine($"    {name}, tier {biome}: "
                        + (loot.Count == 0 ? "nothing" : $"{loot.Count} x [{string.Join(", ", made)}]")
                        + (match ? "" : " - WRONG"));
                }

                // The benches ask the same question the drop does before they show a rarity to choose.
                bool canPay = !LootGenerator.CanPay(library, "axe", Rarity.Uncommon)
                    && LootGenerator.CanPay(library, "axe", Rarity.Rare)
                    && LootGenerator.CanPay(items, "axe", Rarity.Uncommon)
                    && LootGenerator.CanPay(items, null, Rarity.Common);
                if (!canPay)
                {
                    Console.WriteLine("    whether a held line can pay, as the benches ask it, disagrees with the roll");
                }

                // Fails if either the roll table or the CanPay answers disagree.
                return ok && canPay;
            }
            finally
            {
                // Runs on success, failure or exception alike.
                RarityForget(root);
            }
        });

        // A 10% wildcard axe line held to uncommon must pay only the uncommon axe, at a rate near
        // one in ten.
        failures += Check("the Gamemaker's example: ROLL AXE held to UNCOMMON at 10% is an uncommon axe one chest in ten, and nothing else", () =>
        {
            string root = RarityScratch("example");
            try
            {
                // The library holds an axe at common, uncommon and rare plus an uncommon sword, so
                // a wrong rarity or wrong category would both be visible.
                var library = RarityLibrary(root,
                    ("axe_common", ForgeWeaponKind.Axe, Rarity.Common, "Wood"),
                    ("axe_uncommon", ForgeWeaponKind.Axe, Rarity.Uncommon, "Wood"),
                    ("axe_rare", ForgeWeaponKind.Axe, Rarity.Rare, "Wood"),
                    ("sword_uncommon", ForgeWeaponKind.Sword, Rarity.Uncommon, "Wood"));

                // The wildcard for the AXE category, 10%, held to UNCOMMON.
                var loot = new List<LootEntry>
                {
                    new LootEntry
                    {
                        // The wildcard id comes from WildcardFor rather than a literal, so this
                        // check follows whatever form LootTable gives the AXE category.
                        ItemId = LootTable.WildcardFor("AXE"),
                        Chance = 10f,
                        Rarity = Rarity.Uncommon,
                    },
                };

                // Fixed seed, so the observed rate is the same every run.
                var rng = new Random(10);
                int paid = 0;
                var made = new List<string>();
                const int chests = 4000;
                for (int i = 0; i < chests; i++)
                {
                    // Each chest is one independent roll of the single line in tier 2; every item
                    // returned counts as a payout.
                    foreach (var item in LootTable.Roll(loot, library, 2, rng))
                    {
                        paid++;
                        // Only the first three stray items are kept, for the printout. Any stray
                        // at all leaves made non-empty, and that alone fails the check.
                        if (item.Id != "axe_uncommon" && made.Count < 3)
                        {
                            made.Add($"{item.Name} ({item.Rarity})");
                        }
                    }
                }

                // Payouts per chest. At 10% over 4000 chests about 400 are expected, and the
                // bounds below accept 321 to 479.
                double rate = paid / (double)chests;
                Console.WriteLine($"    {chests} chests opened: {paid} paid ({rate:P1}), "
                    + (made.Count == 0 ? "every one the uncommon axe" : "including " + string.Join(", ", made)));

                // Every payout is the uncommon axe, at close to one chest in ten.
                return made.Count == 0 && rate > 0.08 && rate < 0.12;
            }
            finally
            {
                RarityForget(root);
            }
        });

        // A named line is paid at the item's own rarity regardless of the held value. A rolled
        // line with no held rarity picks its rarity from the tier.
        failures += Check("a line naming its item pays it as made whatever rarity it carries, and a line held to nothing still rolls by tier", () =>
        {
            string root = RarityScratch("named");
            try
            {
                var library = RarityLibrary(root,
                    ("axe_common", ForgeWeaponKind.Axe, Rarity.Common, "Wood"),
                    ("axe_rare", ForgeWeaponKind.Axe, Rarity.Rare, "Wood"),
                    ("axe_epic_iron", ForgeWeaponKind.Axe, Rarity.Epic, "Iron"),
                    ("axe_legend", ForgeWeaponKind.Axe, Rarity.Legendary, "Wood"));
                // Fixed seed for a repeatable spread of rarities in the unheld draw.
                var rng = new Random(3);

                // A line naming its item pays exactly that item at its own rarity, whatever rarity the
                // line is held to.
                var named = LootTable.Roll(new List<LootEntry>
                {
                    new LootEntry { ItemId = "axe_common", Chance = 100f, Rarity = Rarity.Legendary }
                }, library, 5, rng);
                // The common axe, held to legendary, must still come back as one item at Common.
                bool namedCommon = named.Count == 1 && named[0].Id == "axe_common" && named[0].Rarity == Rarity.Common;
                Console.WriteLine("    a line naming the common axe, held to legendary, pays: "
                    + string.Join(", ", named.Select(i => $"{i.Id} ({i.Rarity})")));

                // Held to nothing, a rolled axe in the fifth ring rolls its rarity by tier, so many draws
                // show at least three rarities.
                var unheld = LootTable.Roll(new List<LootEntry>
                {
                    new LootEntry { ItemId = "rolled:axe", Chance = 100f, CountMin = 400, CountMax = 400 }
                }, library, 5, rng);
                // Distinct rarities among the 400 unheld draws; with four rarities made, a
                // tier-driven roll should show at least three.
                var colours = unheld.Select(i => i.Rarity).Distinct().OrderBy(r => r).ToList();
                Console.WriteLine($"    a rolled axe held to nothing, {unheld.Count} times in the fifth ring: {string.Join(", ", colours)}");

                // All 400 items must be paid, since the chance is 100 and the count is fixed at
                // 400.
                return namedCommon && unheld.Count == 400 && colours.Count >= 3;
            }
            finally
            {
                RarityForget(root);
            }
        });

        // The round trip through the dungeon and POI libraries lives in HeldRarityRoundTrips,
        // passed here as the check body.
        failures += Check("a line's rarity is written only when it is held, and reads back through the dungeon and POI libraries", HeldRarityRoundTrips);

        // Drives LootPanel through real clicks on drawn text, then reads the loot list back to see
        // what each click changed.
        failures += Check("the loot list offers a rarity on rolled lines only, steps it both ways, and says when nothing can pay", () =>
        {
            string root = RarityScratch("panel");
            try
            {
                var library = RarityLibrary(root,
                    ("axe_common", ForgeWeaponKind.Axe, Rarity.Common, "Wood"),
                    ("axe_rare", ForgeWeaponKind.Axe, Rarity.Rare, "Wood"),
                    ("sword_uncommon", ForgeWeaponKind.Sword, Rarity.Uncommon, "Wood"));
                // A fresh renderer and widget set, so only this panel's text is read back.
                var ui = new UiRenderer();
                var w = new Widgets(ui);
                var panel = new LootPanel(w, library);

                // Two rolled lines, one of them held, and a named line carrying a rarity of its own.
                var loot = new List<LootEntry>
                {
                    new LootEntry { ItemId = "rolled:AXE", Chance = 50f },
                    new LootEntry { ItemId = "rolled", Chance = 50f, Rarity = Rarity.Legendary },
                    new LootEntry { ItemId = "axe_common", Chance = 50f, Rarity = Rarity.Epic },
                };

                // The panel edits the loot list in place; the checks below read loot[0], loot[1]
                // and loot[2] after each click.
                panel.Open(loot, "CHEST HOLDS");
                var lines = new List<string>();
                bool ok = true;

                // Draws one full frame at the fixed test size and returns every piece of text
                // written, with its position and colour.
                List<Written> Frame()
                {
                    ui.Begin(TalkWidth, TalkHeight);
                    panel.Draw(TalkWidth, TalkHeight);
                    return ReadBack(ui);
                }

                // Records a pass or FAIL line and folds it into ok; the lines are printed together
                // at the end.
                void Check2(string what, bool want)
                {
                    lines.Add($"{ (want ? "ok  " : "FAIL") }: {what}");
                    ok &= want;
                }

                var drawn = Frame();
                // Only rolled lines get a pair of chevrons, so two rolled lines and one named line
                // must give exactly two of each.
                Check2($"three lines, {drawn.Count(x => x.Text == "<")} back and {drawn.Count(x => x.Text == ">")} forward chevrons - one pair per rolled line",
                    drawn.Count(x => x.Text == "<") == 2 && drawn.Count(x => x.Text == ">") == 2);
                Check2("the rolled axe reads ANY RARITY, dim",
                    drawn.Any(x => x.Text == "ANY RARITY" && x.Colour == Widgets.Dim));
                Check2("the held roll reads LEGENDARY, in legendary's colour",
                    drawn.Any(x => x.Text == "LEGENDARY" && x.Colour == Rarities.Colour(Rarity.Legendary)));
                Check2("the named line offers none", !drawn.Any(x => x.Text == "EPIC"));

                // Step the rolled axe down and up and back again, through the chevrons themselves.
                var anyRarity = drawn.FirstOrDefault(x => x.Text == "ANY RARITY");
                // When no label matched, the click is skipped and the following Check2 reports the
                // failure instead of the test throwing.
                if (!string.IsNullOrEmpty(anyRarity.Text))
                {
                    // Clicking the rarity label itself steps it forward, from no rarity to Common.
                    w.Click(ClickSpot(anyRarity), false);
                }

                drawn = Frame();
                Check2("a press on ANY RARITY holds the axe to " + LootTable.RarityName(loot[0].Rarity),
                    loot[0].Rarity == Rarity.Common && drawn.Any(x => x.Text == "COMMON"));

                var common = drawn.FirstOrDefault(x => x.Text == "COMMON");
                if (!string.IsNullOrEmpty(common.Text))
                {
                    // Pair finds the chevron belonging to this label, so the click steps this line
                    // and not another.
                    var back = Pair(drawn, common, "<");
                    if (back != null)
                    {
                        w.Click(ClickSpot(back.Value), false);
                    }
                }

                drawn = Frame();
                // Stepping back from Common returns to no rarity, not to Legendary.
                Check2("back from COMMON is " + LootTable.RarityName(loot[0].Rarity), loot[0].Rarity == null);

                var anyAgain = drawn.FirstOrDefault(x => x.Text == "ANY RARITY");
                if (!string.IsNullOrEmpty(anyAgain.Text))
                {
                    // Stepping back again from ANY must wrap around to the top end.
                    var back = Pair(drawn, anyAgain, "<");
                    if (back != null)
                    {
                        w.Click(ClickSpot(back.Value), false);
                    }
                }

                drawn = Frame();
                // Back from no rarity wraps to Legendary. Together with the step from Common, this
                // shows the cycle runs: none, Common … Legendary, none.
                Check2("back from ANY is " + LootTable.RarityName(loot[0].Rarity), loot[0].Rarity == Rarity.Legendary);

                // The loop's other end: forward past LEGENDARY lands back on ANY.
                var legendary = drawn.Where(x => x.Text == "LEGENDARY").OrderBy(x => x.Y).FirstOrDefault();
                if (!string.IsNullOrEmpty(legendary.Text))
                {
                    var forward = Pair(drawn, legendary, ">");
                    if (forward != null)
                    {
                        w.Click(ClickSpot(forward.Value), false);
                    }
                }

                drawn = Frame();
                // Forward from Legendary closes the loop at no rarity.
                Check2("forward from LEGENDARY is " + LootTable.RarityName(loot[0].Rarity), loot[0].Rarity == null);

                // The named line keeps the rarity written on it, never offered for change.
                Check2($"the named line still carries its hand-typed {loot[2].Rarity}", loot[2].Rarity == Rarity.Epic);

                // A line held to a rarity no item is made at says plainly, in red, that it pays nothing.
                loot[1] = new LootEntry { ItemId = "rolled:SWORD", Chance = 50f, Rarity = Rarity.Common };
                // The second line is now a rolled sword held to Common, and only an uncommon sword
                // is made.
                drawn = Frame();
                // The warning and the rarity label must both be drawn in the danger colour.
                Check2("a sword held to common, with only an uncommon sword made, reads NONE MADE, in red",
                    drawn.Any(x => x.Text == "NONE MADE: A ROLLED SWORD" && x.Colour == Widgets.DangerText)
                    && drawn.Any(x => x.Text == "COMMON" && x.Colour == Widgets.DangerText));
                // Twenty fixed draws at chance 100 in tier 1 still pay nothing. The panel's
                // warning matches what a roll would do, because nothing exists at or below Common
                // for swords.
                Check2("and truly pays nothing",
                    LootTable.Roll(new List<LootEntry>
                    {
                        new LootEntry { ItemId = "rolled:SWORD", Chance = 100f, CountMin = 20, CountMax = 20, Rarity = Rarity.Common }
                    }, library, 1, new Random(5)).Count == 0);

                // The first line is back at ANY RARITY by now, so the only COMMON label is the
                // sword's.
                var commonAgain = drawn.FirstOrDefault(x => x.Text == "COMMON");
                if (!string.IsNullOrEmpty(commonAgain.Text))
                {
                    // One step forward holds the sword to Uncommon, where the sword exists.
                    w.Click(ClickSpot(commonAgain), false);
                }

                drawn = Frame();
                // Once held to Uncommon, the line reads as a plain rolled sword and no NONE MADE
                // warning remains.
                Check2("held to " + LootTable.RarityName(loot[1].Rarity) + " instead, it reads as a line that works",
                    loot[1].Rarity == Rarity.Uncommon
                    && drawn.Any(x => x.Text == "A ROLLED SWORD")
                    && !drawn.Any(x => x.Text.StartsWith("NONE MADE", StringComparison.Ordinal)));

                // The panel results print after all steps, so one run shows every step's outcome.
                foreach (var l in lines)
                {
                    Console.WriteLine("    " + l);
                }

                return ok;
            }
            finally
            {
                RarityForget(root);
            }
        });

        // The bench behaviour is tested in RarityRowOnBench, passed as the check body.
        failures += Check("the POI bench gives a rolled line a RARITY row of its own, undoable, and a named item drops it", RarityRowOnBench);

        failures += Check("a POI's contents scroll all the way down to the last rolled line's RARITY row", () =>
        {
            // GM-POI-014: a last chest holding a rolled line draws a RARITY row after it, and the list must
            // scroll that far down, or the row at the end sits out of reach altogether.
            string root = RarityScratch("poiscroll");
            try
            {
                // One axe is enough; the check is about scroll reach, not what pays.
                var library = RarityLibrary(Path.Combine(root, "items"), ("axe_common", ForgeWeaponKind.Axe, Rarity.Common, "Wood"));
                var ui = new UiRenderer();
                var widgets = new Widgets(ui);
                // Every database gets its own folder under the scratch root, so the bench reads
                // nothing outside it.
                var bench = new PoiForgeScreen(widgets, new PoiDatabase(Path.Combine(root, "pois")),
                    new DungeonDatabase(Path.Combine(root, "dungeons")), new MobDatabase(Path.Combine(root, "mobs")),
                    library, new AssetDatabase(Path.Combine(root, "assets")));

                // Four chests of five 50% ROLL AXE lines each, the last chest's fifth line a ROLL BOOTS
                // held to epic.
                var blueprint = new PoiBlueprint { Id = "hoard", Name = "Hoard", Size = PoiSize.Full };
                // Chests are spaced four apart on X. Twenty lines plus the final RARITY row are
                // meant to outgrow one column of the form.
                for (int chest = 0; chest < 4; chest++)
                {
                    var poi = new PoiChest { X = chest * 4 };
                    for (int i = 0; i < 5; i++)
                    {
                        bool last = chest == 3 && i == 4;
                        poi.Loot.Add(new LootEntry { ItemId = last ? "rolled:BOOTS" : "rolled:AXE", Chance = 50f, Rarity = last ? Rarity.Epic : null });
                    }
                    blueprint.Chests.Add(poi);
                }
                // Loads the built blueprint straight into the bench for editing.
                bench.EditForChecks(blueprint);

                GmTools.Layout(TalkWidth, TalkHeight);
                // A fixed point inside the form, set as the mouse on every frame, so the scroll
                // steps are applied while the pointer is over the list.
                var over = new Vector2(GmTools.FormX + GmTools.Origin(1920f) + 100f, GmTools.FormY + 100f);

                // Rows fit a column of FormH/28; the contents here must outrun it.
                const int rows = 48;
                // Rows are 28 units tall. For example, a form 700 high fits 25 rows, so 48 rows
                // would overflow and scrolling is required.
                int fits = (int)(GmTools.FormH / 28f);
                // If everything fits, there is nothing to scroll, and a pass would prove nothing.
                if (rows <= fits)
                {
                    Console.WriteLine($"    FLOOR: {rows} rows fit a column of {fits} - nothing here needs scrolling");
                    return false;
                }

                List<Written> Layout()
                {
                    ui.Begin(TalkWidth, TalkHeight);
                    widgets.SetMouse(over);
                    bench.Draw(TalkWidth, TalkHeight);
                    return ReadBack(ui);
                }

                // A first frame lays the list out before any scrolling is applied.
                Layout();
                // One scroll step per row, downward, which is meant to reach the end of the list.
                for (int step = 0; step < rows; step++)
                {
                    bench.OnScroll(-1f);
                }

                var lines = Layout();
                var boots = lines.FirstOrDefault(w => w.Text == "A ROLLED BOOTS");
                // The RARITY row must sit below the last line's label. Comparing Y stops an
                // earlier chest's row from being taken for it.
                var under = lines.FirstOrDefault(w => w.Text == "RARITY" && w.Y > boots.Y);
                // EPIC drawn on the same Y as that RARITY row shows the row holds the boots' held
                // rarity and is on screen.
                bool epic = under.Text != null && lines.Any(w => w.Text == "EPIC" && w.Y == under.Y);
                Console.WriteLine($"    {rows} rows in a column of {fits}, scrolled to the end: the last line "
                    + $"{(boots.Text == null ? "NOT DRAWN" : "drawn")}, its RARITY row {(under.Text == null ? "NOT DRAWN" : epic ? "drawn, reading EPIC" : "drawn, NOT READING EPIC")}");
                // Passes only if both the last line and its EPIC rarity row are drawn after
                // scrolling to the end.
                return boots.Text != null && epic;
            }
            finally
            {
                RarityForget(root);
            }
        });

        // The creature gear case is in CreatureHeldRarity, passed as the check body.
        failures += Check("a creature's old gear line is still taken off, but never one the Gamemaker held to a rarity", CreatureHeldRarity);

        // A single summary line, then the count is returned for the caller to act on.
        Console.WriteLine(failures == 0 ? "All loot rarity checks passed." : $"{failures} loot rarity check(s) FAILED.");
        return failures;
    }
}
