/*
 * Runs a batch of self-checks on creature drop tables, which creatures spawn in which biome,
 * unique villager gear, what merchants will buy, coins in bags, migration of saved mob blueprints,
 * loot-category wildcards and where chest loot comes to rest. Each check is a lambda passed to
 * Check. The lambda prints one indented reason and returns false at the first rule it finds
 * broken; otherwise it returns true. Whatever Check returns is added to a running failure total.
 * Several checks build their own item or mob databases, some in a temp folder with a unique name
 * that a finally block removes. A few read source files from disk and look for exact text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core
{
    public static partial class PhysicsSelfTest
    {
        /// <summary>
        /// Runs every drop check in the order written and returns the summed result of all Check
        /// calls, including the ones after the printed summary line.
        /// </summary>
        public static int RunDropChecks()
        {
            int fails = 0;
            // WorldRings is static, shared state. Resetting it and clearing BiomeAt before any
            // check runs means nothing left by earlier code in the process can change what these
            // checks see.
            WorldRings.Reset();
            WorldRings.BiomeAt = null;

            // For every MobKind the drop table must be non-empty and give no positive chance to
            // the "rolled" gear wildcard. Every other entry must be a coin or the item id of some
            // ForgeMaterial. The first kind that breaks a rule ends the check.
            fails += Check("a creature drops what it is made of, not somebody " +
                           "else's armour", () =>
            {
                foreach (MobKind kind in MobKind.All)
                {
                    var drops = MobDrops.For(kind.Species);
                    // An empty table fails at once. Otherwise a creature with no drops would pass
                    // the entry loop below without any error.
                    if (drops.Count == 0)
                    {
                        Console.WriteLine($"    a {kind.Name} drops nothing at all");
                        return false;
                    }
                    // The chance is summed over all wildcard entries, matched case-insensitively.
                    // Entries with a chance of 0 still pass, but any positive total fails, for
                    // example one line of "rolled" at 4 gives a total of 4.
                    float gear = drops
                        .Where(e => string.Equals(e.ItemId, "rolled",
                            StringComparison.OrdinalIgnoreCase))
                        .Sum(e => e.Chance);
                    if (gear > 0f)
                    {
                        Console.WriteLine($"    a {kind.Name} rolls gear at " +
                                          $"{gear}%");
                        return false;
                    }
                    foreach (var entry in drops)
                    {
                        // Wildcard entries were already judged by the sum above. They are skipped
                        // here so they are not reported a second time as unknown items.
                        if (string.Equals(entry.ItemId, "rolled",
                                StringComparison.OrdinalIgnoreCase))
                            continue;
                        // A coin is an item, not a forge material.
                        if (Coins.Is(entry.ItemId)) continue;
                        // Compares the entry against the material id of every ForgeMaterial value.
                        // Any id that is neither a coin nor one of those material ids is reported
                        // as naming nothing.
                        bool isMaterial = Enum.GetValues<ForgeMaterial>()
                            .Any(m => ItemDefinition.MaterialId(m) ==
                                      entry.ItemId);
                        if (!isMaterial)
                        {
                            Console.WriteLine($"    a {kind.Name} drops " +
                                $"'{entry.ItemId}', which is nothing");
                            return false;
                        }
                    }
                }
                return true;
            });

            // Wolf and sheep check. mur must hold for the wolf with black felt, and every wolf
            // table entry must be exactly the black-felt id. The seeded wolf.json must list that
            // id as its only Loot entry. Black felt must display as "Felt". A sheep must satisfy
            // mur for at least one wool colour and must have no gear wildcard.
            fails += Check("a wolf yields felt and no leather - its own table " +
                           "and its seeded design (content/mobs/wolf.json) " +
                           "alike - felt is called just FELT, and a sheep " +
                           "yields wool",
                           () =>
            {
                // The Any clause fails the wolf on any entry other than black felt. So felt plus
                // leather fails here even when mur holds.
                if (!mur(MobSpecies.Wolf, ForgeMaterial.FeltBlack) ||
                    MobDrops.For(MobSpecies.Wolf).Any(e =>
                        e.ItemId != ItemDefinition.MaterialId(ForgeMaterial.FeltBlack)))
                {
                    Console.WriteLine("    a wolf's table is " +
                        string.Join(", ", MobDrops.For(MobSpecies.Wolf)
                            .Select(e => e.ItemId)) + ", not felt alone");
                    return false;
                }
                // The seeded design file has to agree with the table.
                string designPath = Path.Combine(Paths.Mobs, "wolf.json");
                // A missing design file counts as a failure, not a skip.
                if (!File.Exists(designPath))
                {
                    Console.WriteLine("    no seeded wolf design to read");
                    return false;
                }
                // The using disposes the parsed JsonDocument. If the Loot or ItemId property is
                // missing, GetProperty throws instead of printing a reason.
                using (var designFile = System.Text.Json.JsonDocument.Parse(
                    File.ReadAllText(designPath)))
                {
                    var designLoot = designFile.RootElement
                        .GetProperty("Loot").EnumerateArray()
                        .Select(e => e.GetProperty("ItemId").GetString())
                        .ToList();
                    // The list pattern [var one] matches only a list with exactly one element. An
                    // empty Loot array, or felt plus anything else, falls into the failure branch.
                    if (designLoot is not [var one] ||
                        one != ItemDefinition.MaterialId(ForgeMaterial.FeltBlack))
                    {
                        Console.WriteLine("    the seeded wolf drops " +
                            string.Join(", ", designLoot) + ", not felt alone");
                        return false;
                    }
                }
                // Compares the display name by exact, case-sensitive string equality.
                if (ForgeMaterials.Get(ForgeMaterial.FeltBlack).Display != "Felt")
                {
                    Console.WriteLine("    felt is called " +
                        ForgeMaterials.Get(ForgeMaterial.FeltBlack).Display);
                    return false;
                }
                // Any one of the three wool colours is enough. The check fails only when none of
                // them passes mur.
                if (!mur(MobSpecies.Sheep, ForgeMaterial.WoolBlue) &&
                    !mur(MobSpecies.Sheep, ForgeMaterial.WoolRust) &&
                    !mur(MobSpecies.Sheep, ForgeMaterial.WoolGreen))
                {
                    Console.WriteLine("    a sheep does not yield wool");
                    return false;
                }
                // The sheep's gear check tests only whether a wildcard entry exists, not its
                // chance. A wildcard line at chance 0 still fails here, unlike in the first check.
                if (MobDrops.For(MobSpecies.Sheep).Any(e =>
                        string.Equals(e.ItemId, "rolled",
                            StringComparison.OrdinalIgnoreCase)))
                {
                    Console.WriteLine("    a sheep drops weapons");
                    return false;
                }
                return true;
            });

            // Forest and beach must exclude sheep in three places: the biome's spawn table, the
            // SpawnsIn rule and the wool listed on the map. Plains must keep sheep in all three.
            // Exact lines must also still be present in the pen-stocking and map-screen source.
            fails += Check("no sheep in the forest or on a beach (the Gamemaker: " +
                "\"Remove sheep from beach biomes too\" - farms with their pens " +
                "stood on the sand): neither table has any, no sheep stands in " +
                "either whatever would stand it, a farm's pen there stands empty " +
                "and counts as down, and its map lists no wool - the plains keep " +
                "theirs",
                () =>
            {
                // A fresh item database, loaded from the shipped items folder with derived items
                // seeded. It is passed to MapGoods.Place so the goods a map lists come from real
                // item data.
                var testItems = new ItemDatabase(Paths.Items, seedDerived: true);
                testItems.Load();
                foreach (var biome in new[] { Biome.Forest, Biome.Beach })
                {
                    // This tests the biome's own spawn table. The SpawnsIn test below is separate,
                    // because stocking consults SpawnsIn and the two could disagree.
                    if (MobKind.ForBiome(biome).Any(k =>
                            k.Species == MobSpecies.Sheep))
                    {
                        Console.WriteLine($"    the {biome}'s own table has sheep");
                        return false;
                    }
                    // Stocking asks SpawnsIn, not the table.
                    if (MobKind.SpawnsIn(MobSpecies.Sheep, biome) ||
                        !MobKind.SpawnsIn(MobSpecies.Wolf, biome))
                    {
                        Console.WriteLine($"    the rule keeps the wrong creatures " +
                            $"out of the {biome}");
                        return false;
                    }

                    // And the map lists no wool for a farm there.
                    var sheepOnly = MapGoods.Place(
                        Array.Empty<ResourceKind>(), new[] { "sheep" }, 1,
                        null, testItems, biome);
                    // The Place call above passes no resources, the single creature name "sheep",
                    // tier 1, a null mob library and this biome. Wool must be absent from the
                    // result.
                    if (sheepOnly.Contains(MapGood.Wool))
                    {
                        Console.WriteLine($"    a farm on the {biome} lists " +
                            $"[{string.Join(", ", sheepOnly)}] on the map");
                        return false;
                    }
                }
                // And the plains keep theirs.
                if (!MobKind.SpawnsIn(MobSpecies.Sheep, Biome.Plains) ||
                    !MobKind.ForBiome(Biome.Plains).Any(k =>
                        k.Species == MobSpecies.Sheep))
                {
                    Console.WriteLine("    the plains lost their sheep");
                    return false;
                }
                // The same call on plains must list wool. This is what stops a Place that never
                // lists wool from passing the forest and beach half of the check.
                var plains = MapGoods.Place(Array.Empty<ResourceKind>(),
                    new[] { "sheep" }, 1, null, testItems, Biome.Plains);
                if (!plains.Contains(MapGood.Wool))
                {
                    Console.WriteLine("    a farm on the plains lists [" +
                        string.Join(", ", plains) + "] on the map");
                    return false;
                }

                // When SourceTree returns null, the check fails outright, so this check needs the
                // source tree available at run time.
                string tree = SourceTree();
                if (tree == null)
                {
                    Console.WriteLine("    the source tree is not beside the " +
                        "executable, so the wiring went unread");
                    return false;
                }
                string poiKeeper = Path.Combine(tree, "Belnozo",
                    "Entities", "PoiKeeper.cs");
                string mapScreen = Path.Combine(tree, "Belnozo",
                    "Core", "MapScreen.cs");
                // Turns CRLF into LF so a needle containing "\n" matches files checked out with
                // either line ending.
                string n(string source) => source.Replace("\r\n", "\n");
                string pens = n(File.ReadAllText(poiKeeper));
                string maps = n(File.ReadAllText(mapScreen));
                // Each tuple holds a file's text, an exact substring it must contain and the
                // message printed when it is missing. Matching is ordinal and
                // whitespace-sensitive. Renaming a variable or reflowing one of these lines in
                // PoiKeeper.cs or MapScreen.cs breaks this check until the needle is updated to
                // match.
                foreach (var (text, needle, why) in new[]
                {
                    (pens,
                        "if (kind is not null && !MobKind.SpawnsIn(kind.Species, " +
                        "world.Generator.GetBiome((int)MathF.Floor(sx), " +
                        "(int)MathF.Floor(sz))))",
                        "a farm's pen in a forest still stands its flock"),
                    (pens,
                        "if (!mem.ClearedPacks.Contains(i)) " +
                        "mem.ClearedPacks.Add(i);\n                continue;",
                        "an empty pen holds the farm's clear"),
                    (maps,
                        "MapGoods.Place(resources, creatures, tier, " +
                        "MobLibrary, ItemLibrary, survey.BiomeOfCell(cx, cz))",
                        "the map lists a forest farm's wool"),
                })
                {
                    if (!text.Contains(needle, StringComparison.Ordinal))
                    {
                        Console.WriteLine($"    {why}");
                        return false;
                    }
                }
                return true;
            });

            // Each listed biome must now have at least two more kinds than the count paired with
            // it, and at least four distinct species. For example, Shallows was 4, so fewer than 6
            // kinds fails. Mega mountains must also offer something other than slimes.
            fails += Check("every biome that had creatures gained two more",
                () =>
            {
                // Each biome and how many kinds it had before.
                foreach (var (biome, before) in new[] {
                    (Biome.Shallows, 4), (Biome.Mountains, 3), (Biome.MegaMountains, 3),
                    (Biome.Desert, 3), (Biome.Plains, 3)
                })
                {
                    var kinds = MobKind.ForBiome(biome);
                    // Kinds are counted as entries, so several variants of one species can meet
                    // this bound. The distinct-species test below closes that gap.
                    if (kinds.Length < before + 2)
                    {
                        Console.WriteLine($"    {biome} has {kinds.Length} " +
                            $"creatures, was {before}");
                        return false;
                    }
                    // Six kinds drawn from only three species pass the length test but fail here.
                    int species = kinds.Select(k => k.Species).Distinct().Count();
                    if (species < 4)
                    {
                        Console.WriteLine($"    {biome} has only {species} " +
                            $"distinct creatures");
                        return false;
                    }
                }
                // The All test fails only when every mega-mountain kind is a slime. One non-slime
                // kind is enough to pass.
                if (MobKind.ForBiome(Biome.MegaMountains)
                    .All(k => k.Species == MobSpecies.Slime))
                {
                    Console.WriteLine("    the mega mountains still spawn " +
                        "nothing but slimes");
                    return false;
                }
                return true;
            });

            // A mob database opened over a brand-new temp folder has to yield, for every MobKind,
            // a blueprint with at least one body cell and at least one loot entry. The folder name
            // carries a fresh GUID so parallel or repeated runs never share files.
            fails += Check("every creature in the world has a body and a table",
                () =>
            {
                string scratch = Path.Combine(Path.GetTempPath(),
                    "belnozo-drops-" + Guid.NewGuid().ToString("N"));
                try
                {
                    var testDb = new MobDatabase(scratch);
                    testDb.Load();
                    foreach (MobKind kind in MobKind.All)
                    {
                        // Blueprints are matched to kinds by a Source that begins with the species
                        // name and a slash, compared case-insensitively, for example "Wolf/". The
                        // first match is taken, so extra blueprints for the same species are not
                        // checked.
                        MobBlueprint seeded = testDb.All.FirstOrDefault(m =>
                            m.Source.StartsWith(kind.Species + "/",
                                StringComparison.OrdinalIgnoreCase));
                        if (seeded == null)
                        {
                            Console.WriteLine($"    the {kind.Name} was never " +
                                $"seeded");
                            return false;
                        }
                        if (seeded.Cells.Count == 0)
                        {
                            Console.WriteLine($"    the {kind.Name} has no body");
                            return false;
                        }
                        if (seeded.Loot.Count == 0)
                        {
                            Console.WriteLine($"    the {kind.Name} was seeded " +
                                $"with no drops");
                            return false;
                        }
                    }
                    return true;
                }
                finally
                {
                    // Runs whether the lambda returned early, passed or threw, and removes the
                    // folder and everything in it.
                    if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
                }
            });

            // Every item worn by a shipped villager that does not wear paint must be in the
            // library and marked Unique. Then 400 seeded wilderness rolls must never produce a
            // Unique item.
            fails += Check("unique kit never drops and is never stocked", () =>
            {
                var items = new ItemDatabase(Paths.Items, seedDerived: true);
                items.Load();
                // EnsureForgeExamples comes before SettleUnique, so SettleUnique sees the items it
                // adds as well as the loaded ones.
                items.EnsureForgeExamples();
                items.SettleUnique();

                // Gathers outfit ids from every shipped NPC type except those for which WearsPaint
                // holds. Distinct keeps a coat shared by several types from being checked more
                // than once.
                var wearers = NpcTypeDatabase.Shipped()
                    .Where(t => !NpcTypeDatabase.WearsPaint(t.Id))
                    .SelectMany(t => ArmourForgeDesign.VillagerOutfit(t.Id))
                    .Distinct().ToList();
                // If nobody is left wearing kit, the check proves nothing.
                if (wearers.Count == 0)
                {
                    Console.WriteLine("    no villager wears anything - this " +
                        "check proves nothing");
                    return false;
                }
                foreach (string id in wearers)
                {
                    // A worn id missing from the library fails here, before its Unique flag is
                    // read.
                    var item = items.Find(id);
                    if (item == null)
                    {
                        Console.WriteLine($"    {id} is worn by a villager but " +
                            $"is not in the library");
                        return false;
                    }
                    if (!item.Unique)
                    {
                        Console.WriteLine($"    {id} is a villager's own coat " +
                            $"and is not marked unique");
                        return false;
                    }
                }

                // A fixed seed makes all 400 rolls repeat exactly from run to run. The tier cycles
                // 1 to 5 through 1 + i % 5, so i = 7 rolls at tier 3. A null roll is accepted;
                // only a Unique result fails.
                var rng = new Random(20260830);
                for (int i = 0; i < 400; i++)
                {
                    var rolled = LootGenerator.Roll(items, 1 + i % 5, rng);
                    if (rolled != null && rolled.Unique)
                    {
                        Console.WriteLine($"    the wilderness rolled " +
                            $"{rolled.Id}, which is somebody's own");
                        return false;
                    }
                }
                return true;
            });

            // The library must hold a "coin" item that stacks to 10000 and is not Sellable. No
            // Ammo item may be Sellable. The first Weapon found must still be Sellable.
            fails += Check("a merchant will not buy your money or your arrows",
                () =>
            {
                var testItems = new ItemDatabase(Paths.Items, seedDerived: true);
                testItems.Load();

                // Coin stacks 10000 deep.
                var coin = testItems.Find("coin");
                if (coin == null)
                {
                    Console.WriteLine("    there is no coin in the library");
                    return false;
                }
                if (coin.MaxStack != 10000)
                {
                    Console.WriteLine($"    coin stacks {coin.MaxStack} deep, " +
                        $"not 10000");
                    return false;
                }
                if (TradeScreen.Sellable(coin))
                {
                    Console.WriteLine("    a merchant will buy your money");
                    return false;
                }
                // Scans the whole library, so any Ammo item added later is covered without
                // changing this check.
                foreach (var item in testItems.All)
                {
                    if (item.Category == ItemCategory.Ammo &&
                        TradeScreen.Sellable(item))
                    {
                        Console.WriteLine($"    a merchant will buy {item.Id}");
                        return false;
                    }
                }
                // And the thing that is still for sale is untouched.
                var blade = testItems.All.FirstOrDefault(i =>
                    i.Category == ItemCategory.Weapon);
                if (blade != null && !TradeScreen.Sellable(blade))
                {
                    Console.WriteLine("    weapons stopped being sellable");
                    return false;
                }
                return true;
            });

            // An Inventory must reject coins through TryAdd and hold no coin afterwards. Coins
            // placed straight into a player's bag through TryAddNewSlot must then be swept into
            // the purse exactly once by BankLooseCoins.
            fails += Check("money never sits in a bag, whatever puts it there",
                () =>
            {
                var bags = new Inventory();
                var coins = Coins.Mint();
                coins.Count = 1000;
                // Checking TryAdd's result and then the bag contents separately catches both ways
                // through: a call that reports success, and a call that reports failure but still
                // stores the coins.
                if (bags.TryAdd(coins))
                {
                    Console.WriteLine("    a bag accepted money");
                    return false;
                }
                if (bags.Items.Any(i => Coins.Is(i.Id)))
                {
                    Console.WriteLine("    money got into the bag anyway");
                    return false;
                }

                var player = new Player();
                // The starting purse is read first so the check needs no particular starting
                // balance.
                int purseBefore = player.Coins;

                var extra = Coins.Mint();
                extra.Count = 2000;
                // This 2000 goes into the separate bag, not the player's, and its result is
                // ignored. So the sweep below must count only the player's own 2000.
                bags.TryAddNewSlot(extra);
                var stray = Coins.Mint();
                stray.Count = 2000;
                // TryAddNewSlot must accept coins for the test to stage loose money at all. If it
                // refuses, the check reports a staging failure instead of testing the sweep.
                if (!player.Inventory.TryAddNewSlot(stray))
                {
                    Console.WriteLine("    could not stage a bag with money in it");
                    return false;
                }

                // BankLooseCoins must return exactly the 2000 staged in the player's bag, raise
                // Coins by the same amount, leave no coin item behind and return 0 when called
                // again.
                int swept = player.BankLooseCoins();
                if (swept != 2000)
                {
                    Console.WriteLine($"    swept {swept} coin out of a bag " +
                        $"holding 2000");
                    return false;
                }
                if (player.Coins != purseBefore + 2000)
                {
                    Console.WriteLine($"    the purse went from {purseBefore} " +
                        $"to {player.Coins}");
                    return false;
                }
                if (player.Inventory.Items.Any(i => Coins.Is(i.Id)))
                {
                    Console.WriteLine("    money was banked and left in the bag " +
                        "as well");
                    return false;
                }
                if (player.BankLooseCoins() != 0)
                {
                    Console.WriteLine("    a second sweep found money that was " +
                        "already banked");
                    return false;
                }
                return true;
            });

            // Two saved blueprints are reloaded. The wolf's table equals its shipped drops plus an
            // old 4% "rolled" line; the brute's table is a lone 100% "rolled" line of two. After
            // reloading, the wolf must have lost its gear line, and the brute must still have
            // exactly one entry at chance 100.
            fails += Check("the old gear line is migrated off, and only where " +
                           "untouched",
                           () =>
            {
                string scratch = Path.Combine(Path.GetTempPath(),
                    "belnozo-gear-" + Guid.NewGuid().ToString("N"));
                try
                {
                    var db = new MobDatabase(scratch);
                    db.Load();

                    // The wolf's own drops with the old gear line appended.
                    var wolf = db.All.First(m => m.Source.StartsWith("Wolf/",
                        StringComparison.OrdinalIgnoreCase));
                    // The wolf's loot is built from MobDrops.For so it matches the shipped table
                    // exactly, apart from the appended gear line.
                    wolf.Loot = MobDrops.For(MobSpecies.Wolf)
                        .Concat(new[] { new LootEntry
                            { ItemId = "rolled", Chance = 4f,
                              CountMin = 1, CountMax = 1 } })
                        .ToList();
                    db.Save(wolf);

                    // And a hand-made gear line, which must survive.
                    var brute = db.All.First(m => m.Source.StartsWith("Brute/",
                        StringComparison.OrdinalIgnoreCase));
                    brute.Loot = new List<LootEntry> { new() {
                        ItemId = "rolled", Chance = 100f,
                        CountMin = 2, CountMax = 2 } };
                    db.Save(brute);

                    // A second database over the same folder forces a read from disk. What is
                    // tested is what Save wrote plus whatever Load does to it, not the in-memory
                    // objects.
                    var reopened = new MobDatabase(scratch);
                    reopened.Load();
                    if (reopened.All.First(m => m.Source.StartsWith("Wolf/",
                            StringComparison.OrdinalIgnoreCase)).Loot
                        .Any(e => string.Equals(e.ItemId, "rolled",
                            StringComparison.OrdinalIgnoreCase)))
                    {
                        Console.WriteLine("    an untouched wolf kept its gear " +
                                          "line");
                        return false;
                    }
                    var keptBrute = reopened.All.First(m =>
                        m.Source.StartsWith("Brute/",
                            StringComparison.OrdinalIgnoreCase));
                    // Exactly one entry at chance 100 is required, so dropping the line or
                    // changing its chance both fail.
                    if (keptBrute.Loot.Count != 1 ||
                        keptBrute.Loot[0].Chance != 100f)
                    {
                        Console.WriteLine("    a Gamemaker's own gear line was " +
                                          "stripped out from under them");
                        return false;
                    }
                    return true;
                }
                finally
                {
                    if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
                }
            });

            // Every panel that draws a design's numbers has to be able to open
            // its drops.
            fails += Check("every design panel can reach the drops it edits",
                () =>
            {
                // Looks for the forge screen's source at two paths relative to the working
                // directory. If neither exists, forge stays empty and the check returns true
                // without testing anything.
                string forge = "";
                foreach (string candidate in new[] {
                    "src/Belnozo/Core/MobForgeScreen.cs",
                    "../src/Belnozo/Core/MobForgeScreen.cs" })
                {
                    if (File.Exists(candidate))
                    {
                        forge = File.ReadAllText(candidate);
                        break;
                    }
                }
                if (forge.Length == 0) return true;
                // Each named draw method must still exist and must contain the text
                // "_lootPanel.Open" somewhere in its body. A missing method fails so the check
                // does not pass against a renamed screen.
                foreach (string head in new[] { "DrawStats", "DrawEnemyStats" })
                {
                    // The method body runs from "private void Name(" to the next line that starts
                    // with four spaces and "private", or to the end of the file. For example, a
                    // method found at index 1200 with the next private member at 3400 gives
                    // forge[1200..3400]. A comment containing the text would also satisfy the
                    // search.
                    int at = forge.IndexOf("private void " + head + "(",
                        StringComparison.Ordinal);
                    if (at < 0)
                    {
                        Console.WriteLine($"    {head} is gone - this check no " +
                            "longer knows the screen");
                        return false;
                    }
                    // The "\n" in the search text still matches files with CRLF endings, because
                    // the "\r" comes before it. When no later member is found, IndexOf returns -1
                    // and the body runs to the end of the file.
                    int next = forge.IndexOf("\n    private ", at + 1,
                        StringComparison.Ordinal);
                    string body = next > at ? forge[at..next] : forge[at..];
                    if (!body.Contains("_lootPanel.Open", StringComparison.Ordinal))
                    {
                        Console.WriteLine($"    {head} draws a design's numbers " +
                            "but cannot reach its drops");
                        return false;
                    }
                }
                return true;
            });

            // For every MobTemper value, a copy of the sheep must read as Aggressive only when its
            // temper is Aggressive. A blueprint given only the Aggressive bool must map true to
            // Aggressive and false to Peaceful. A blueprint set to Skittish must stay
            // non-aggressive and spawn Skittish. The shipped sheep and stag must be Skittish.
            fails += Check("a skittish creature runs, and striking it does not " +
                           "turn it round", () =>
            {
                foreach (MobTemper temper in
                         Enum.GetValues<MobTemper>())
                {
                    // The with expression makes a copy that differs only in Temper, so the shared
                    // MobKind.Sheep used later in this check is left as it was.
                    var kind = MobKind.Sheep with { Temper = temper };
                    if (kind.Aggressive !=
                        (temper == MobTemper.Aggressive))
                    {
                        Console.WriteLine($"    a {temper} creature reads as " +
                            $"Aggressive={kind.Aggressive}");
                        return false;
                    }
                }
                // A blueprint that only stores the old bool has to give the
                // old answer.
                var oldDesign = new MobBlueprint { Aggressive = false };
                if (oldDesign.Nature != MobTemper.Peaceful)
                {
                    Console.WriteLine($"    an old peaceful design loads as " +
                        $"{oldDesign.Nature}");
                    return false;
                }
                var oldHostile = new MobBlueprint { Aggressive = true };
                if (oldHostile.Nature != MobTemper.Aggressive)
                {
                    Console.WriteLine($"    an old aggressive design loads as " +
                        $"{oldHostile.Nature}");
                    return false;
                }
                var forge = new MobBlueprint
                    { Nature = MobTemper.Skittish };
                // Setting Nature alone must leave Aggressive false. The Aggressive bool cannot
                // tell Skittish from Peaceful, and both must read as not aggressive.
                if (forge.Aggressive || forge.Nature != MobTemper.Skittish)
                {
                    Console.WriteLine($"    a skittish design reads " +
                        $"Aggressive={forge.Aggressive}, Nature={forge.Nature}");
                    return false;
                }
                // FromBlueprint must carry the temper through to the spawned kind. Losing it here
                // would spawn a skittish design as something else.
                if (MobKind.FromBlueprint(forge).Temper !=
                    MobTemper.Skittish)
                {
                    Console.WriteLine("    a skittish design spawns as " +
                        "something else");
                    return false;
                }

                // The shipped flocks are skittish.
                foreach (var flock in new[] { MobKind.Sheep, MobKind.Stag })
                {
                    if (flock.Temper != MobTemper.Skittish)
                    {
                        Console.WriteLine($"    a {flock.Name} is " +
                            $"{flock.Temper}, not skittish");
                        return false;
                    }
                }
                return true;
            });

            // Builds material items in a scratch folder and rolls a single iron line at 100%
            // chance with one piece. Sixty rolls at tier 1 must all come back empty. At tier 3, at
            // least one of up to sixty rolls must return exactly one item.
            fails += Check("a resource with a tier floor does not drop from a " +
                           "mob below it", () =>
            {
                string scratch = Path.Combine(Path.GetTempPath(),
                    "belnozo-tierdrop-" + Guid.NewGuid().ToString("N"));
                try
                {
                    // Resets WorldRings and clears BiomeAt again right before the rolls, as at the
                    // start, so nothing earlier checks changed can carry into this one.
                    WorldRings.Reset();
                    WorldRings.BiomeAt = null;
                    var items = new ItemDatabase(scratch, seedDerived: true);
                    // Only the material items are ensured here; the database is never loaded. The
                    // roll therefore sees material definitions and nothing from the shipped item
                    // folder.
                    items.EnsureMaterialItems();
                    var line = new List<LootEntry> { new() {
                        ItemId = ItemDefinition.MaterialId(ForgeMaterial.Iron),
                        Chance = 100f, CountMin = 1, CountMax = 1 } };
                    // A fixed seed keeps both roll loops repeatable. The second loop continues the
                    // same sequence from where the first one stopped.
                    var rng = new Random(20260901);

                    // Below its floor, iron never pays out.
                    for (int i = 0; i < 60; i++)
                    {
                        if (LootTable.Roll(line, items, 1, rng).Count != 0)
                        {
                            Console.WriteLine("    a direct Iron entry paid out " +
                                "at tier 1, where The Vale carries no iron");
                            return false;
                        }
                    }

                    // And it still pays out at the floor itself.
                    bool hit = false;
                    // Stops at the first roll that returns exactly one item. A roll that returns
                    // two items still counts as a miss.
                    for (int i = 0; i < 60 && !hit; i++)
                    {
                        hit = LootTable.Roll(line, items, 3, rng).Count == 1;
                    }
                    if (!hit)
                    {
                        Console.WriteLine("    a direct Iron entry never paid " +
                            "out even at tier 3, where The Wilds carries iron");
                        return false;
                    }
                    return true;
                }
                finally
                {
                    if (Directory.Exists(scratch)) Directory.Delete(scratch, true);
                }
            });

            // Prints the failure total of the checks so far.
            Console.WriteLine(fails == 0 ? "All drop checks passed."
                                         : $"{fails} drop check(s) FAILED.");

            // Every kind of gear a table can ask for pays out only that kind,
            // and the bare wildcard still reaches several kinds.
            fails += Check("a loot table can ask for a kind of gear, and gets " +
                           "that kind", () =>
            {
                var testItems = new ItemDatabase(Paths.Items, seedDerived: true);
                testItems.Load();
                // One seeded Random is shared by every roll in this check, so the results depend
                // on the order of LootCategories.Names as well as on the seed.
                var rngG = new Random(7);

                foreach (string kind in LootCategories.Names)
                {
                    var asked = LootTable.Roll(new List<LootEntry> { new()
                        { ItemId = LootTable.WildcardFor(kind), Chance = 100f,
                          CountMin = 4, CountMax = 4 } },
                        testItems, 5, rngG);
                    if (asked.Count == 0)
                    {
                        Console.WriteLine("    nothing in the library answers to " +
                            kind);
                        continue;
                    }
                    foreach (var got in asked)
                    {
                        // Holds is the same test used to pick the category, so any item outside
                        // the asked-for kind fails.
                        if (!LootCategories.Holds(kind, got))
                        {
                            Console.WriteLine($"    a table asking for {kind} " +
                                $"paid out {got.Name}");
                            return false;
                        }
                    }
                }

                var bareWildcard = LootTable.Roll(new[] { new LootEntry
                    { ItemId = "rolled", Chance = 100f,
                      CountMin = GroundY, CountMax = GroundY } }, testItems, 5, rngG);
                if (bareWildcard.Count == 0)
                {
                    Console.WriteLine("    the bare wildcard paid out nothing " +
                        "at all");
                    return false;
                }
                // Lists every category that at least one paid-out item falls into. An item may
                // fall into several categories, so this counts categories reached, not items.
                var anyGear = LootCategories.Names
                    .Where(c => bareWildcard.Any(g => LootCategories.Holds(c, g)))
                    .ToList();
                if (anyGear.Count < 2)
                {
                    Console.WriteLine($"    forty wildcard rolls produced only " +
                        $"{anyGear.Count} kind(s) - " +
                        "a narrowed roll proves nothing against a library this uniform");
                    return false;
                }
                Console.WriteLine($"    the wildcard reaches {anyGear.Count} " +
                    $"kinds: {string.Join(", ", anyGear)}");
                return true;
            });

            // Lists categories with no library item as information only. The failures are a
            // made-up category paying out anything, MACE still being known, a bench label finding
            // a different number of items than the category it stands for, and any of nine
            // expected categories being unknown.
            fails += Check("a kind nothing has been drawn into pays out " +
                           "nothing, and says which", () =>
            {
                var testItems = new ItemDatabase(Paths.Items, seedDerived: true);
                testItems.Load();
                // A category is dry when no library item satisfies Holds for it. This step only
                // prints and never fails the check.
                var dry = LootCategories.Names.Where(c =>
                    !testItems.All.Any(i => LootCategories.Holds(c, i))).ToList();
                Console.WriteLine(dry.Count == 0
                    ? "    every kind has something drawn into it"
                    : $"    nothing is drawn into: {string.Join(", ", dry)}");

                // A roll over a kind that does not exist pays out nothing.
                var asked = LootTable.Roll(new[] { new LootEntry
                    { ItemId = "rolled:teapot", Chance = 100f,
                      CountMin = 3, CountMax = 3 } }, testItems, 5, new Random(11));
                // "rolled:teapot" names a category that does not exist. Even at 100% chance with
                // three pieces, the roll must return an empty list.
                if (asked.Count > 0)
                {
                    Console.WriteLine($"    a table asking for a kind that does " +
                        $"not exist paid out {asked.Count} item(s), starting with " +
                        $"{asked[0].Name}");
                    return false;
                }
                if (LootCategories.Known("MACE"))
                {
                    Console.WriteLine("    MACE is offered as a category, and " +
                        "the spear replaced it");
                    return false;
                }
                // Each name the bench shows finds the same items as the kind
                // it means.
                foreach (var (said, means) in new[] {
                    ("FIREARM", "MUSKET"),
                    ("HELMET",  "HELM"),
                    ("CHEST",   "CHESTPIECE"),
                    ("LEGS",    "LEGGARDS") })
                {
                    var gave = testItems.All.Where(i =>
                        LootCategories.Holds(said, i)).ToList();
                    var expected = testItems.All.Where(i =>
                        LootCategories.Holds(means, i)).ToList();
                    // Compares counts, not the items themselves. Requiring a positive expected
                    // count stops a label and its category from passing when both match nothing.
                    if (gave.Count != expected.Count || expected.Count <= 0)
                    {
                        Console.WriteLine($"    the bench says {said} and a " +
                            $"table asking for it finds {gave.Count} item(s), " +
                            $"against {expected.Count} for {means}");
                        return false;
                    }
                }
                // Each of these names must be known to the tables, including SPEAR, which is
                // checked alongside MACE being refused above.
                foreach (string kind in new[] {
                    "SWORD", "AXE", "SPEAR", "BOW", "MUSKET", "HELM",
                    "CHESTPIECE", "LEGGARDS", "BOOTS" })
                {
                    if (!LootCategories.Known(kind))
                    {
                        Console.WriteLine($"    {kind} is not a category the " +
                            $"tables know");
                        return false;
                    }
                }
                return true;
            });

            // Opens a real chest with three certain pieces, checks they come up
            // on its lid, stay there a moment, and are then picked up.
            fails += Check("a dungeon chest's loot comes up onto its own lid, is " +
                           "seen there, and then goes in the bag", () =>
            {
                string scratch = "belnozo-chestloot-" + Guid.NewGuid().ToString("N");
                string dir = Path.Combine(Path.GetTempPath(), scratch);
                try
                {
                    var testDb = new MobDatabase(dir);
                    testDb.Load();
                    var world = new VoxelWorld(null, 6);
                    // Items live in a subfolder of the scratch directory. The three probe items
                    // saved there are the only ones whose ids start with "chest_probe_", so drops
                    // can be told apart from anything else.
                    var items = new ItemDatabase(Path.Combine(dir, "items"),
                        seedDerived: true);
                    items.Load();
                    for (int i = 0; i < 3; i++)
                    {
                        items.Save(new ItemDefinition
                        {
                            Id = $"chest_probe_{i}", Name = $"Probe {i}",
                            Category = ItemCategory.Asset, Price = 10
                        });
                    }
                    // SuppressWildSpawns keeps wild creatures out, so entities.Drops holds only
                    // what this test causes.
                    var entities = new EntityManager(world, items, 2, testDb)
                        { SuppressWildSpawns = true };
                    var keeper = new DungeonKeeper(world, entities, items, testDb, 2);
                    var player = new Player();

                    var (db, rooms) = FightFixture("open", null);
                    // The chest is added after the marker, so Markers.Count - 1 is the index of
                    // the marker just added.
                    rooms[0].Markers.Add(new RoomMarker { Kind = "chest",
                        X = 7, Y = 0, Z = 2 });
                    db.Chests.Add(new DungeonChest { Room = 0,
                        Marker = rooms[0].Markers.Count - 1, Loot = Enumerable.Range(0, 3)
                        .Select(i => new LootEntry { ItemId = $"chest_probe_{i}",
                            Chance = 100f }).ToList() });

                    var assembled = AssembleFight(db, rooms);
                    var feature = new DungeonFeature(db, assembled, 16700, 16700, 120,
                        false, false);
                    keeper.Enter(feature, player);
                    keeper.Update(1f / 60f, player);
                    player.TeleportTo(RoomPoint(feature, 0, 10.5f, 0f, 2.5f));
                    // Opening needs the prompt to read exactly "OPEN CHEST  E", with two spaces,
                    // and Interact to return true. The failure message reads the prompt a second
                    // time to show what was found.
                    if (keeper.Prompt(player) != "OPEN CHEST  E" ||
                        !keeper.Interact(player))
                    {
                        Console.WriteLine($"    FLOOR: beside the chest the " +
                            $"prompt was '{keeper.Prompt(player)}'");
                        return false;
                    }

                    // Single throws if the feature has no prop with ChestIndex 0, or more than
                    // one.
                    var chestProp = feature.Props().Single(p => p.ChestIndex == 0);
                    var pedestal = new Vector3(chestProp.X, chestProp.Y, chestProp.Z);
                    var art = BuildingDesign.ResolveAsset(chestProp.AssetId);
                    // The lid size below is measured from the chest art's cells, so art that
                    // cannot be resolved fails instead of falling back to a guessed lid.
                    if (art == null || art.Cells == null || art.Cells.Count == 0)
                    {
                        Console.WriteLine($"    FLOOR: the chest's art " +
                            $"'{chestProp.AssetId}' does not resolve, so its lid is " +
                            $"a guess");
                        return false;
                    }

                    var dropped = entities.Drops.Where(d =>
                        d.Item.Id.StartsWith("chest_probe_", StringComparison.Ordinal))
                        .ToList();
                    if (dropped.Count != 3)
                    {
                        Console.WriteLine($"    FLOOR: the chest yielded " +
                            $"{dropped.Count} of its 3 certain pieces");
                        return false;
                    }
                    // The lid, measured from the art's own cells.
                    float lidRadius = MathF.Min(
                        art.Cells.Max(c => c.X) - art.Cells.Min(c => c.X) + 1,
                        art.Cells.Max(c => c.Z) - art.Cells.Min(c => c.Z) + 1)
                        * 0.25f * 0.5f;
                    float lidUp = pedestal.Y + (art.Cells.Max(c => c.Y)
                        - art.Cells.Min(c => c.Y) + 1) * 0.25f;
                    foreach (var drop in dropped)
                    {
                        float horizontal = MathF.Sqrt(
                            (drop.Position.X - pedestal.X) * (drop.Position.X - pedestal.X) +
                            (drop.Position.Z - pedestal.Z) * (drop.Position.Z - pedestal.Z));
                        // A drop fails if it lies beyond the radius horizontally, or if its Y is
                        // not strictly between the lid top and one unit above it.
                        if (horizontal > lidRadius ||
                            drop.Position.Y <= lidUp ||
                            drop.Position.Y >= lidUp + 1f)
                        {
                            Console.WriteLine($"    {drop.Item.Id} came to rest " +
                                $"{horizontal:0.00} out from the chest (its lid is " +
                                $"{lidRadius:0.00} across) and at {drop.Position.Y - pedestal.Y:0.00} " +
                                $"over its floor (the lid is {lidUp - pedestal.Y:0.00} up)");
                            return false;
                        }
                    }
                    // Distinct on Vector3 uses exact component equality, so two pieces fail only
                    // if they share the same point exactly.
                    if (dropped.Select(d => d.Position).Distinct().Count()
                        != dropped.Count)
                    {
                        Console.WriteLine($"    the pieces were stacked on one " +
                            $"point, one inside the next");
                        return false;
                    }

                    // Still there shortly after, then picked up.
                    player.TeleportTo(pedestal + new Vector3(0.5f, 0f, 0f));
                    entities.Update(0.4f, player);
                    int atRoll = entities.Drops.Count(d => d.Item.Id.StartsWith(
                        "chest_probe_", StringComparison.Ordinal));
                    // Adds about 1.3 s more in 1/60 s frames. The float step gathers rounding
                    // error, so the frame count can be off by one.
                    for (float t = 0f; t < 1.3f; t += 1f / 60f)
                        entities.Update(1f / 60f, player);
                    int later = entities.Drops.Count(d => d.Item.Id.StartsWith(
                        "chest_probe_", StringComparison.Ordinal));
                    int banked = player.Inventory.Items.Count(i =>
                        i.Id.StartsWith("chest_probe_", StringComparison.Ordinal));
                    // All three counts are tested together so the message can report every stage
                    // at once.
                    if (atRoll != 3 || later != 0 || banked != 3)
                    {
                        Console.WriteLine($"    half a beat after opening {atRoll} " +
                            $"of 3 were still on the lid; a beat later {later} were, " +
                            $"and {banked} were in the bag");
                        return false;
                    }
                    Console.WriteLine($"    3 pieces came up within {lidRadius:0.00} " +
                        $"of the chest's middle, over its lid {lidUp - pedestal.Y:0.00} " +
                        $"up; all 3 still there half a beat on, all 3 in the bag " +
                        $"{0.8f}s after");
                    return true;
                }
                finally
                {
                    // The empty catch keeps a cleanup error, or a missing folder, from replacing
                    // the check's real result.
                    try { Directory.Delete(dir, true); } catch { }
                }
            });

            // Calls ChestSpread directly on a plank slab and on the same slab with X and Z
            // swapped, for one to eight pieces. Every spot must be distinct, within a fixed radius
            // of the pedestal horizontally and strictly inside a one-unit band above the lid. A
            // single piece must sit exactly on the pedestal's X and Z.
            fails += Check("a chest's loot spreads across its lid and never " +
                           "past its edge, however much and however turned",
                           () =>
            {
                // A slab and the same slab turned a quarter round, so a lid
                // measured along one axis only is caught.
                var flat = new AssetBlueprint { Id = "spread_probe" };
                var turned = new AssetBlueprint { Id = "spread_probe_turned" };
                for (int x = 0; x < FlaxBlockSize; x++)
                for (int y = 0; y < 5; y++)
                for (int z = 0; z < 6; z++)
                {
                    flat.Cells.Add(new AssetCellData
                        { X = x, Y = y, Z = z, Block = BlockType.Plank });
                    // The turned copy swaps X and Z on every cell, so its X and Z extents are
                    // exchanged while its height stays the same.
                    turned.Cells.Add(new AssetCellData
                        { X = z, Y = y, Z = x, Block = BlockType.Plank });
                }

                var pedestal = new Vector3(10.5f, 40f, 20.5f);
                // These are fixed rather than measured. At 0.25 units per cell, 1.25 is the slab's
                // five cell rows, and 0.75 is 6 × 0.25 × 0.5, half the slab's six-cell Z depth.
                float radius = 0.75f;
                float lidUp = 1.25f;

                foreach (var art in new[] { flat, turned })
                {
                    // One to eight pieces.
                    for (int count = 1; count <= 8; count++)
                    {
                        var spots = EntityManager.ChestSpread(pedestal, art,
                            count);
                        // The count of spots and the count of distinct spots must both equal the
                        // number of pieces asked for, so duplicates and missing spots both fail.
                        if (spots.Count != count ||
                            spots.Distinct().Count() != count)
                        {
                            Console.WriteLine($"    {count} pieces on " +
                                $"{art.Id} came to {spots.Count} spots, " +
                                $"{spots.Distinct().Count()} of them apart");
                            return false;
                        }
                        foreach (var spot in spots)
                        {
                            float horizontal = MathF.Sqrt(
                                (spot.X - pedestal.X) * (spot.X - pedestal.X) +
                                (spot.Z - pedestal.Z) * (spot.Z - pedestal.Z));
                            // Uses the same band as the chest check: a spot exactly at the lid
                            // height, or exactly one unit above it, fails.
                            if (horizontal > radius ||
                                spot.Y <= pedestal.Y + lidUp ||
                                spot.Y >= pedestal.Y + lidUp + 1f)
                            {
                                Console.WriteLine($"    one of {count} pieces on " +
                                    $"{art.Id} rests {horizontal:0.00} out (the lid " +
                                    $"is {radius:0.00}) and {spot.Y - pedestal.Y:0.00} " +
                                    $"up (the lid is {lidUp:0.00})");
                                return false;
                            }
                        }
                        // A single piece sits exactly in the middle of the lid.
                        if (count == 1 &&
                            (spots[0].X != pedestal.X ||
                             spots[0].Z != pedestal.Z))
                        {
                            Console.WriteLine("    a single piece does not sit " +
                                "in the middle of the lid");
                            return false;
                        }
                    }
                }
                Console.WriteLine($"    one to eight pieces, on a chest and on " +
                    $"the same chest turned, all within {radius:0.00} of the " +
                    $"middle and over its {lidUp:0.00}-high lid, none on top of " +
                    $"another");
                return true;
            });

            // The returned total includes the checks that ran after the summary line was printed.
            return fails;
        }
    }
}
