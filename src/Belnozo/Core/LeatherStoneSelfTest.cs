/*
 * Runs a fixed series of named checks on the sixth quest and prints pass or FAIL for each,
 * returning how many failed. Some checks drive real game objects: the quest keeper, the story's
 * lines, the gear rungs, the quest cards and a terrain generator built on seed 4242. Others read
 * game source files from disk and look for exact snippets. Every check goes through Check, which
 * turns a thrown exception into a failure. Inside a check, Say prints the reason and returns
 * false, so a check can end on "condition || Say(...)". Pins does the snippet matching against the
 * text Read returns.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Threading;
using Belnozo.Core.Intro;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Self-test for LEATHER AND STONE, the sixth quest and the demo's last, after RELENTLESS: wear leather
/// from the armorer, find a weaponsmith in another town, wield stone, fly back and tell the mayor;
/// GAME DEMO COMPLETE once it is over. The story's town is planned without a weaponsmith, its
/// blacksmith's building withheld from every read once it is kept, while the nearest town keeps its own.
/// </summary>
public static class LeatherStoneSelfTest
{
    /// <summary>
    /// Runs every check in order and returns the number that failed, from 0 up to the number of
    /// Check calls. Each Check adds 0 or 1, so one failing check never stops the ones after it.
    /// </summary>
    public static int Run()
    {
        string root = SourceRoot();
        // Turns CRLF into LF so that pins holding "\n" match whichever line endings the file was
        // saved with. Without this, every multi-line pin would fail on a CRLF checkout.
        string Read(params string[] parts) => File.ReadAllText(Path.Combine([root, .. parts])).Replace("\r\n", "\n");

        int failures = 0;

        // Checks the quest's shape, its place in the story, and the checkpoint shown while each
        // objective is current.
        failures += Check("LEATHER AND STONE is the sixth quest and the demo's last, after RELENTLESS: LEARN TO WEAR LEATHER FROM THE ARMORER, FIND A WEAPONSMITH IN ANOTHER TOWN, LEARN TO WIELD STONE FROM THE WEAPONSMITH, TAKE A BALLOON BACK TO THE MAYOR'S TOWN, TELL THE MAYOR WHAT YOU'VE LEARNT - checkpoints THE LEATHER, THE WEAPONSMITH, THE BALLOON, BACK TO THE MAYOR, and THE GUARDS once it is over", () =>
        {
            Quest quest = Quests.Find("leather_and_stone");
            if (quest is null || quest.Title != "LEATHER AND STONE") return Say("    no LEATHER AND STONE");

            // Matches an objective on both its id and its exact upper-case text. A null objective
            // counts as a mismatch rather than throwing.
            static bool Is(QuestObjective o, string id, string text) => o is not null && o.Id == id && o.Text == text;

            IReadOnlyList<QuestObjective> objectives = quest.Objectives;
            // The property pattern also rejects a null list, so the indexing below only runs on
            // exactly five objectives.
            if (objectives is not { Count: 5 }
                || !Is(objectives[0], "learn_to_wear_leather", "LEARN TO WEAR LEATHER FROM THE ARMORER")
                || !Is(objectives[1], "find_a_weaponsmith", "FIND A WEAPONSMITH IN ANOTHER TOWN")
                || !Is(objectives[2], "learn_to_wield_stone", "LEARN TO WIELD STONE FROM THE WEAPONSMITH")
                || !Is(objectives[3], "fly_back_to_the_mayor", "TAKE A BALLOON BACK TO THE MAYOR'S TOWN")
                || !Is(objectives[4], "tell_the_mayor", "TELL THE MAYOR WHAT YOU'VE LEARNT"))
                return Say("    its objectives are " + string.Join(" / ", quest.Objectives.Select(o => o.Text)));

            // Both the last and the next-to-last entries are compared by reference. The Count
            // guard keeps the index from end ^2 in range.
            if (Quests.All.Count < 2 || Quests.All[^1] != quest || Quests.All[^2] != Quests.BanditRaid)
                return Say("    it is not the last of the story, after RELENTLESS");
            if (quest.Side) return Say("    it is a side quest");

            var keeper = new QuestKeeper();
            // Restores the five earlier quests at step -1, which this check treats as over.
            // NextInTheStory must then name this quest as the one to come.
            keeper.RestoreFrom([
                new SavedQuest { Id = "shipwrecked", Step = -1 },
                new SavedQuest { Id = "back_on_your_feet", Step = -1 },
                new SavedQuest { Id = "it_was_an_ambush", Step = -1 },
                new SavedQuest { Id = "a_full_set_of_gear", Step = -1 },
                new SavedQuest { Id = "bandit_raid", Step = -1 },
            ]);
            if (Quests.NextInTheStory(keeper) != quest) return Say("    it is not the story's next once RELENTLESS is over");

            // The quest is started without holding on its first objective, so At can be asked
            // about the first objective at once.
            keeper.Start(quest, false);
            // Pairs each objective with the checkpoint expected while it is current. Both
            // weaponsmith objectives map to the same checkpoint.
            foreach (var (id, point) in new (string, StoryPoint)[]
            {
                ("learn_to_wear_leather", StoryPoint.Leather),
                ("find_a_weaponsmith", StoryPoint.Weaponsmith),
                ("learn_to_wield_stone", StoryPoint.Weaponsmith),
                ("fly_back_to_the_mayor", StoryPoint.Balloon),
                ("tell_the_mayor", StoryPoint.Home),
            })
            {
                // The checkpoint is read before the objective is completed, so each pair tests the
                // state while that objective is the one being worked on.
                if (StoryCheckpoints.At(keeper, true) != point)
                    return Say($"    {id} is not {StoryCheckpoints.Title(point)}'s checkpoint");
                keeper.Complete(id, false);
            }
            // Once every objective is complete, Finish ends the quest, and the next checkpoint
            // must move on past this quest.
            keeper.Finish();
            if (StoryCheckpoints.At(keeper, true) != StoryPoint.Guards)
                return Say("    over, the guards outside the hall are not the next checkpoint");

            // The && terms bind tighter than ||, so Say runs and the check fails only when one of
            // the four titles differs.
            return StoryCheckpoints.Title(StoryPoint.Leather) == "THE LEATHER"
                && StoryCheckpoints.Title(StoryPoint.Weaponsmith) == "THE WEAPONSMITH"
                && StoryCheckpoints.Title(StoryPoint.Balloon) == "THE BALLOON"
                && StoryCheckpoints.Title(StoryPoint.Home) == "BACK TO THE MAYOR"
                || Say("    the checkpoints are not titled, or not added after the last (their snapshots' numbers would shift)");
        });

        // Checks the mayor's words: the key phrases, no gendered pronoun, and a last line that
        // asks the captain for a reply.
        failures += Check("the mayor goes on after the map's lesson in the Gamemaker's words (\"he also says you need to learn how to hold a heavier sword and wear heaver gear\"): the armorer to show leather put on and tied up, no weaponsmith in this town, stone to learn, the other towns and their own folk - never a he or a she for the mayor; and at the end, the name to build and the reputation to make", () =>
        {
            // Joins all line texts with spaces, so a phrase split across two lines can still match
            // with one space between its parts.
            string asking = string.Join(" ", LeatherStone.AfterTheMapLines("MAYOR HOLT").Select(l => l.Text));
            foreach (string word in new[] { "HEAVIER SWORD", "HEAVIER GEAR", "ARMORER", "LEATHER", "PUT IT ON AND TIE IT UP", "THIS TOWN DOESN'T HAVE A WEAPONSMITH, UNFORTUNATELY", "STONE", "SEEK OUT THE OTHER TOWNS", "WEAPONSMITH WHO CAN TEACH YOU" })
            {
                if (!asking.Contains(word, StringComparison.Ordinal)) return Say("    the mayor never says '" + word + "'");
            }

            string last = string.Join(" ", LeatherStone.ReturnLines("MAYOR HOLT").Select(l => l.Text));
            foreach (string word in new[] { "BUILD YOUR NAME", "GO FORTH", "BUILD YOUR REPUTATION IN THE AREA" })
            {
                if (!last.Contains(word, StringComparison.Ordinal)) return Say("    the mayor's last words never say '" + word + "'");
            }

            // Two fixed captain lines are checked along with the mayor's joined words.
            foreach (string said in new[] { asking, last, "IS THERE ANYTHING ELSE I SHOULD KNOW?", "I'VE LEARNT TO WEAR LEATHER AND WIELD STONE." })
            {
                foreach (string pronoun in new[] { " HE ", " SHE ", " HIM ", " HER ", " HIS " })
                {
                    // Pads both the text and each pronoun with spaces so only whole words match. "
                    // HER " does not match inside "THERE", and a pronoun at the very start or end
                    // is still caught.
                    if ((" " + said + " ").Contains(pronoun, StringComparison.Ordinal))
                        return Say($"    '{pronoun.Trim()}' in \"{said}\"");
                }
            }

            // An empty array would make lines[^1] throw, and Check would count that as a failure
            // with the exception's message.
            StoryLine[] lines = LeatherStone.AfterTheMapLines("MAYOR");
            // An empty Reply on the last line fails this check.
            return lines[^1].Reply.Length > 0
                || Say("    the mayor's last line asks nothing of the captain - the talk would not end on them");
        });

        // Checks the armorer's and the weaponsmith's lines, the first gear rungs, and the split of
        // the weaponsmith's talk at the balloon.
        failures += Check("the armorer shows the captain leather (\"have him show you have toi put it on and tie it up\") and WEAR LEATHER AND WOOL is learnt; the weaponsmith - a town's blacksmith, the one who teaches stone - teaches WIELD STONE on its line, then the camera turns to the balloon; and the balloon's lines stand alone for stone learnt from his own lessons", () =>
        {
            string armorer = string.Join(" ", LeatherStone.ArmorerLines("BRAM, ARMORER").Select(l => l.Text));
            foreach (string word in new[] { "LEATHER", "LIKE A COAT", "LACES", "TIE IT OFF", "WEAR LEATHER AND WOOL" })
            {
                if (!armorer.Contains(word, StringComparison.Ordinal)) return Say("    the armorer never says '" + word + "'");
            }

            // Rung 1 of each gear use must display as these exact labels, which the quest's lines
            // teach.
            if (GearTier.Display(GearUse.Wear, 1) != "WEAR LEATHER AND WOOL" || GearTier.Display(GearUse.Wield, 1) != "WIELD STONE")
                return Say("    the first rungs are " + GearTier.Display(GearUse.Wear, 1) + " and " + GearTier.Display(GearUse.Wield, 1));
            if (Trainings.TeacherOf("blacksmith") != Teacher.Blacksmith)
                return Say("    the weaponsmith is not the blacksmith who teaches stone - or not the one the story's town is without");

            StoryLine[] smith = LeatherStone.SmithLines("ODA, WEAPONSMITH", "Rivermoor");
            // At least five lines are needed so that index 3, the teaching line, and index 4, the
            // balloon line, both exist.
            if (smith.Length <= 4) return Say("    stone is not taught before the balloon, or the balloon's line is past the talk");
            if (!smith[3].Text.Contains("WIELD STONE", StringComparison.Ordinal)) return Say("    stone is not learnt on the line that says so");
            if (!smith[4].Text.Contains("BALLOON", StringComparison.Ordinal)) return Say("    the camera turns on a line that is not the balloon's");
            if (!smith[^1].Text.Contains("RIVERMOOR", StringComparison.Ordinal) || !smith[0].Text.Contains("RIVERMOOR", StringComparison.Ordinal))
                return Say("    the weaponsmith does not name the story's town");
            if (!LeatherStone.BalloonLines("ODA, WEAPONSMITH", "Rivermoor").Select(l => l.Text).SequenceEqual(smith[4..].Select(l => l.Text)))
                return Say("    the balloon's lines alone are not the talk's own");

            // SmithLine must put the town's name in upper case inside this exact sentence.
            return "THE MAYOR SAYS YOU CAN SHOW ME HOW TO WEAR LEATHER.".Contains("LEATHER", StringComparison.Ordinal)
                && LeatherStone.SmithLine("Rivermoor") == "THE MAYOR OF RIVERMOOR SENT ME TO LEARN TO WIELD STONE."
                || Say("    the captain's gold lines do not ask for what they are for");
        });

        // Builds a world on seed 4242, chooses the story's town, and checks that keeping it hides
        // that town's blacksmith while a nearby town keeps its own.
        bool SmithyWithheld()
        {
            // The biome and ring tables are loaded from disk and adopted before any generator is
            // made. LayoutsPinned repeats the same steps for its own world on the same seed.
            var biomes = new BiomeDatabase(Paths.Biomes);
            biomes.Load();
            BiomeRules.Adopt(biomes);
            var rings = new RingDatabase(Paths.Rings);
            rings.Load();
            WorldRings.Adopt(rings);

            var generator = new TerrainGenerator(4242);
            generator.PrepareRivers();
            while (!generator.RiversReady) Thread.Sleep(20);

            // The same seed and direction appear in LayoutsPinned, so both checks start from the
            // same landing inputs.
            LandfallSite beach = Landfall.Find(generator, new Vector2(-0.936f, -0.352f), null);
            if (beach is null) return Say("    seed 4242 has no beach");
            StoryFarm farm = StoryFarmstead.Lay(generator, beach, null);
            if (farm == null) return Say("    no farm was laid");

            var clock = Stopwatch.StartNew();
            SavedStoryTown town = StoryTown.Choose(generator, farm);
            if (town == null) return Say("    no town was chosen");
            // The printed time is for information only. No limit is checked on it.
            Console.WriteLine($"    {town.Name} chosen in {clock.ElapsedMilliseconds} ms after the farm was laid (the landing's thread pays it).");

            // The second item of the road is the name of the village the drive goes into. It must
            // be the town just chosen.
            if (Game.VillageRoad(generator, farm) is not { } road) return Say("    seed 4242 has no road for the drive");
            if (road.Item2 != town.Name) return Say("    the story's town is " + town.Name + ", the drive goes to " + road.Item2);

            // Counts buildings named "blacksmith" near a point. Standing lower-cases names, so a
            // differently cased name still counts.
            int Smithies(int x, int z) => Standing(generator, x, z).Count(n => n == "blacksmith");

            var near = new List<SettlementSite>();
            // Gathers the settlement sites around the town's cell, with 6 passed as the reach.
            generator.Settlements.Collect(FeaturePlanner.CellOf(town.X), FeaturePlanner.CellOf(town.Z), 6, near);
            // Skips the story's town by its coordinates, orders the rest by squared distance, and
            // keeps the first of the four nearest that has a smithy. The order is the same as by
            // plain distance.
            var other = near
                .Where(t => t.X != town.X || t.Z != town.Z)
                .OrderBy(t => Vector2.DistanceSquared(new Vector2(t.X, t.Z), new Vector2(town.X, town.Z)))
                .Select(t => (t.X, t.Z, t.Name))
                .Take(4)
                .FirstOrDefault(t => Smithies(t.X, t.Z) > 0);
            // FirstOrDefault on a value tuple gives a default tuple whose Name is null, which is
            // how "none found" shows here.
            if (other.Name == null) return Say($"    no other town near with a smithy to keep ({near.Count} towns in reach)");

            // The town must have a smithy before Keep runs. Otherwise the "no smithy after" test
            // below would pass without proving anything.
            if (Smithies(town.X, town.Z) == 0) return Say("    " + town.Name + " had no smithy to withhold - the check proves nothing");
            StoryTown.Keep(generator, town);
            if (Smithies(town.X, town.Z) != 0) return Say("    " + town.Name + "'s smithy stands after it was kept");
            if (Smithies(other.X, other.Z) == 0) return Say("    " + other.Name + "'s smithy went with it");
            // Exactly one building is withheld: the smithy, and nothing from the other town.
            if (generator.Features.WithheldBuildings != 1) return Say($"    {generator.Features.WithheldBuildings} buildings withheld, not one");
            // Keeping the town a second time must leave the count at one, so repeated Keep calls
            // do not withhold the building again.
            StoryTown.Keep(generator, town);
            if (generator.Features.WithheldBuildings != 1) return Say("    kept twice, withheld twice");
            Console.WriteLine($"    {town.Name} has no smithy; {other.Name} keeps its own.");

            // Pins the three source reads that must go through the same feature collection, so the
            // withheld building is missing from each of them.
            return Pins(Read("Entities", "VillagerSpawner.cs"),
                    ("generator.Features.Collect(", "a town's people are not stood from the buildings the world reads"))
                && Pins(Read("Entities", "VillageReport.cs"),
                    ("generator.Features.Collect(", "a town's card does not read the buildings the world reads"))
                && Pins(Read("World", "Features", "FeaturePlanner.cs"),
                    ("if (feature is StructureFeature building && Withheld(building)) continue;", "a withheld building is still read"));
        }

        // Checks that layouts are picked by the buildings in them, that each town is pinned to its
        // own layout, and that laying a second time plans nothing new.
        bool LayoutsPinned()
        {
            // Four hand-made layouts. "medium" has an armorer and the fewest buildings, yet
            // "small-a" must win, so size ranks ahead of building count. Two of the layouts hold a
            // blacksmith.
            SettlementLayout[] made =
            [
                Layout("large", "LARGE: All Buildings", "town_hall", "armorer", "blacksmith", "church"),
                Layout("medium", "medium: arm", "armorer"),
                Layout("small-b", "small: blacksmith, weap", "town_hall", "blacksmith"),
                Layout("small-a", "small: armorer, weap, arm", "town_hall", "armorer"),
            ];
            if (StoryTown.StoryLayout(made)?.Id != "small-a")
                return Say("    the story's layout is " + (StoryTown.StoryLayout(made)?.Id ?? "none") + ", not the small armorer's");
            if (StoryTown.SmithLayout(made)?.Id != "small-b")
                return Say("    the weaponsmith's layout is " + (StoryTown.SmithLayout(made)?.Id ?? "none") + ", not the small blacksmith's");
            // With only the large layout and "small-b", every candidate has a blacksmith, so no
            // story layout must be found.
            if (StoryTown.StoryLayout([made[0], made[2]]) != null)
                return Say("    a layout with a blacksmith is taken for the story's town");

            var biomes = new BiomeDatabase(Paths.Biomes);
            biomes.Load();
            BiomeRules.Adopt(biomes);
            var rings = new RingDatabase(Paths.Rings);
            rings.Load();
            WorldRings.Adopt(rings);
            var library = new SettlementLayoutDatabase(Paths.Settlements);
            library.Load();

            // Starts from the library's own weaponsmith layout. Its copy has each blacksmith
            // turned into an armorer, so the two pinned layouts differ only in that building.
            SettlementLayout smith = StoryTown.SmithLayout(library.All);
            if (smith == null) return Say("    the library has no layout with a blacksmith");
            SettlementLayout armorer = smith.Copy();
            armorer.Id = "check-small-armorer";
            armorer.Name = "small: armorer (check)";
            // The structure name is matched ignoring case, so "Blacksmith" is swapped as well.
            foreach (var building in armorer.Buildings.Where(b => b.Structure.Equals("blacksmith", StringComparison.OrdinalIgnoreCase)))
                building.Structure = "armorer";
            SettlementLayout[] layouts = [armorer, smith];

            var generator = new TerrainGenerator(4242);
            generator.PrepareRivers();
            while (!generator.RiversReady) Thread.Sleep(20);

            LandfallSite beach = Landfall.Find(generator, new Vector2(-0.936f, -0.352f), null);
            if (beach is null) return Say("    seed 4242 has no beach");
            StoryFarm farm = StoryFarmstead.Lay(generator, beach, null);
            if (farm == null) return Say("    no farm was laid");
            SavedStoryTown town = StoryTown.Choose(generator, farm);
            if (town == null) return Say("    no town was chosen");

            // Records what stood before the pin. It is used only in the failure message about
            // stray buildings.
            List<string> before = Standing(generator, town.X, town.Z);
            // Laying the town with the two layouts must also choose the weaponsmith's town and
            // fill in SmithName, SmithX and SmithZ.
            StoryTown.Lay(generator, town, layouts);
            if (town.SmithName.Length == 0) return Say("    no weaponsmith's town was chosen");

            // The weaponsmith's town stored on the save must be the same site SmithTownNear finds
            // now.
            if (StoryTown.SmithTownNear(generator, town) is not { } smithTown || smithTown.X != town.SmithX || smithTown.Z != town.SmithZ)
                return Say("    " + town.SmithName + " is not the town nearest " + town.Name);
            // Each town's nearest site, within reach 6, must carry the layout key of the layout
            // meant for it.
            if (generator.Settlements.Nearest(town.X, town.Z, 6)?.Layout != StoryTown.Key(armorer))
                return Say("    " + town.Name + " is not pinned to the armorer's layout");
            if (generator.Settlements.Nearest(town.SmithX, town.SmithZ, 6)?.Layout != StoryTown.Key(smith))
                return Say("    " + town.SmithName + " is not pinned to the weaponsmith's layout");

            List<string> standing = Standing(generator, town.X, town.Z);
            List<string> smithStanding = Standing(generator, town.SmithX, town.SmithZ);
            if (!standing.Contains("armorer"))
                return Say($"    {town.Name} has no armorer ({string.Join(", ", standing.Distinct())})");
            if (standing.Contains("blacksmith"))
                return Say("    " + town.Name + " has a blacksmith");
            // Any building present that the layout lacks, other than wells, counts as a stray and
            // fails the check.
            List<string> strays = Strays(standing, armorer);
            if (strays is { Count: > 0 })
                return Say($"    {town.Name} stands buildings its layout does not have: {string.Join(", ", strays)} (before the pin: {string.Join(", ", before.Distinct())})");
            if (!smithStanding.Contains("blacksmith"))
                return Say($"    {town.SmithName} has no blacksmith ({string.Join(", ", smithStanding.Distinct())})");
            strays = Strays(smithStanding, smith);
            if (strays is { Count: > 0 })
                return Say("    " + town.SmithName + " stands buildings its layout does not have: " + string.Join(", ", strays));

            // After pinning, the road from the farm must still lead to the story's town. The
            // failure message asks for the road again only to name where it goes.
            if (Game.VillageRoad(generator, farm) is not { } road || road.Item2 != town.Name)
                return Say("    planned again with the pins, the drive goes to "
                    + (Game.VillageRoad(generator, farm) is { } again ? again.Item2 : "no town") + ", not " + town.Name);

            // ColdPlans is read before laying again. The Standing calls below read both towns, so
            // any cell planned afresh would raise the counter.
            int cold = generator.Features.ColdPlans;
            StoryTown.Lay(generator, town, layouts);
            Standing(generator, town.X, town.Z);
            Standing(generator, town.SmithX, town.SmithZ);
            if (generator.Features.ColdPlans != cold)
                return Say($"    laid again, {generator.Features.ColdPlans - cold} cells were planned again");
            Console.WriteLine($"    {town.Name}: {standing.Count} buildings from '{armorer.Name}' (before: {before.Count}); {town.SmithName}: {smithStanding.Count} from '{smith.Name}'.");

            // Pins the call that lays the story's towns when the intro sets up the world.
            return Pins(Read("Core", "Intro", "GameIntro.cs"),
                ("if (town is not null) StoryTown.Lay(world.Generator, town);", "the story's towns are not laid with the farm, or as a save is loaded"));
        }

        // Checks how the story's town is told apart by coordinates, and pins the code that
        // chooses, keeps and saves it.
        bool ReportMadeThere()
        {
            var town = new SavedStoryTown { X = 120, Z = -40, Name = "Rivermoor" };
            // Is must match only the exact X and Z, with the sign of Z counting, and must give
            // false for a null town.
            if (!StoryTown.Is(town, 120, -40) || StoryTown.Is(town, 120, 40) || StoryTown.Is(null, 120, -40))
                return Say("    the story's town is not told apart");

            string incident = Read("Core", "Intro", "GameIncident.cs");
            string intro = Read("Core", "Intro", "GameIntro.cs");
            string game = Read("Core", "Game.cs");
            string shore = Read("Core", "Intro", "GameShore.cs");
            string save = Read("Core", "SaveGame.cs");
            string ambush = Read("Core", "Intro", "GameAmbush.cs");

            // Pins, in order: the report narrowed to the story's town, a report made elsewhere
            // keeping that town, and the smoke placed over the first town reported.
            return Pins(incident,
                    ("if (_storyTown is { } home && run.Towns.Any(t => StoryTown.Is(home, t.X, t.Z)))\n            run.Towns.RemoveAll(t => !StoryTown.Is(home, t.X, t.Z));", "the report can be made in a town with a weaponsmith"),
                    ("KeepTheStoryTownAt(run.Town);", "a report made elsewhere leaves that town its weaponsmith"),
                    ("int first = run.Towns.Count > 0 ? near.FindIndex(t => t.X == run.Towns[0].X && t.Z == run.Towns[0].Z) : -1;", "the smoke is not over the town the report is made in"))
                && Pins(intro,
                    ("s.Town = KeepTheStoryTown(world, farm, known: null);", "the story's town is not chosen with the farm and its beach"),
                    ("s.Town = KeepTheStoryTown(world, s.Farm, known: null);", "the story's town is not chosen round a landing on the road"),
                    ("_storyTown = s.Town;", "the town chosen at the landing is not the game's"))
                && Pins(game,
                    ("_arrivalTown = KeepTheStoryTown(world, _arrivalFarm, town);", "a save's town is not kept before its country is planned"),
                    ("var town = saved.StoryTown ?? (saved.Ambush is { ReportedName.Length: > 0 } reported", "a save from before the town was kept does not find it from the report"))
                && Pins(shore,
                    ("data.StoryTown = _storyTown;", "the story's town is not saved"),
                    ("_storyTown = null;", "a new world keeps the last one's town"))
                && Pins(save,
                    ("public Intro.SavedStoryTown? StoryTown { get; set; }", "the save has no story's town"))
                && Pins(ambush,
                    ("private (StoryRide Ride, string Village)? VillageRoad(StoryFarm farm) => VillageRoad(_world.Generator, farm);", "the drive does not take the road the town was chosen on"));
        }

        // Pins the code that carries RELENTLESS into this quest: the story table, the gold-line
        // handlers, the tick, reset and restore calls, and the quest's own steps.
        bool FollowsRelentless()
        {
            string story = Read("Core", "Intro", "GameStory.cs");
            string game = Read("Core", "Game.cs");
            string shore = Read("Core", "Intro", "GameShore.cs");
            string leather = Read("Core", "Intro", "GameLeatherStone.cs");

            // The shore pins include a comment line together with the code around it, so that
            // comment's wording has to match exactly as well.
            return Pins(story,
                    (": LeatherOffer(person) is { } leather ? (leather, leather == LeatherStone.AskLine, null)", "the quest's lines are not the story's table's, or the asking does not begin it"))
                && Pins(game,
                    ("RaidChosen(person);\n            LeatherChosen(person);", "a gold line of the quest's chosen does nothing"))
                && Pins(shore,
                    ("TickPayback(dt);\n\n        // LEATHER AND STONE, the demo's last - begun as RELENTLESS ends, or offered by the mayor (GameLeatherStone).\n        TickLeatherStone(dt);", "the quest is not ticked"),
                    ("ResetPayback();\n        ResetLeatherStone();", "a new world keeps the last one's quest"),
                    ("RestorePayback();\n        RestoreLeatherStone();", "a save's quest is not brought back"))
                && Pins(leather,
                    ("if (!_quests.Start(Quests.LeatherAndStone, holdFirst: true)) return;", "the mayor's asking does not begin the quest"),
                    ("SayTheLeatherLines(run, LeatherTalk.Asking, person, LeatherStone.AfterTheMapLines(MayorName(person)), RaidTalkShot(person));", "the asking is not the mayor's own words after the map"),
                    ("if (GearTier.Knows(_player, GearUse.Wear, 1))\n        {\n            _quests.Complete(Quests.WearLeatherId);", "leather known already is asked for again"),
                    ("private void TickTheSearch(LeatherStoneRun run)\n    {\n        _quests.Target = null;", "the search has a path (\"seek out other towns\")"),
                    ("if (run.Town is { } home && home.X == site.X && home.Z == site.Z) return null;", "a weaponsmith is found in the story's own town"),
                    ("if (run.Teaches && talk.At >= LeatherStone.SmithTaughtLine && !GearTier.Knows(_player, GearUse.Wield, 1)) Teach(GearUse.Wield);", "stone is not learnt on its line"),
                    ("if (run.Smith is { } smith && !StoryScenePlaying) _hud.QuestGiver ??= smith;", "the weaponsmith wears no question mark (his label says Blacksmith)"),
                    ("if (TownMiddle(run.Town) is { } home && WolfPack.FlatMetres(home, _player.Position) <= LeatherStone.HomeArrivalMetres)", "the way home is not done on arriving"),
                    ("Incident.MoveOnUnanswered(ref unanswered, talk, dt);", "a line with no answer never moves on"));
        }

        // Checks the balloon shot's field of view and the flying lesson's words, then pins the
        // free flight home and the handling of the map.
        bool BalloonAndFlight()
        {
            // Fields of view are taken for 80 m and 20 m away. Both must lie within 18 to 50
            // degrees, and the far one must be smaller than the close one.
            float far = LeatherStone.BalloonFov(80f);
            float close = LeatherStone.BalloonFov(20f);
            bool outOfRange = far < 18f || far > 50f || close < 18f || close > 50f;
            if (outOfRange || far >= close)
                return Say($"    the balloon's shot is {far:F0} degrees from 80 m and {close:F0} from 20 m");

            // TravelLines gives plain strings, not StoryLine values, so they are joined directly.
            string lesson = string.Join(" ", LeatherStone.TravelLines("Rivermoor"));
            foreach (string line in new[] { "EVERY TOWN HAS A BALLOON", "ANY TOWN YOU HAVE BEEN TO", "RIVERMOOR", "THIS FLIGHT IS ON THE MAYOR." })
            {
                if (!lesson.Contains(line, StringComparison.Ordinal)) return Say("    the lesson on flying never says '" + line + "'");
            }

            string game = Read("Core", "Game.cs");
            string leather = Read("Core", "Intro", "GameLeatherStone.cs");
            return Pins(game,
                    ("bool free = LeatherFlightFree(x, z);\n            if (!free && !_travel.Pay(_player)) return;", "the flight home is not the mayor's"),
                    ("TeachTheFlight();", "the map opened for passage carries no lesson"),
                    ("if (_screen == Screen.Map && !_map.Picking) CloseScreen();", "GOT IT on the lesson over the passage map shuts it"),
                    ("if (_screen == Screen.Map) _map.StopPicking();", "a map shut without a pick is left a map to fly from"))
                && Pins(leather,
                    ("=> _quests.Objective?.Id == Quests.FlyHomeId && _leather?.Town is { } t && t.X == x && t.Z == z;", "any flight is free, or none"),
                    ("if (vehicle.Kind != VehicleKind.Balloon || !vehicle.Scenery) continue;", "the balloon looked at is not a town's"),
                    ("cut.Pose = BalloonShot(balloon);", "the camera never turns to the balloon"),
                    ("SayTheSmithsLines(run, near, LeatherStone.BalloonLines(SmithName(near), run.Town?.Name ?? \"TOWN\"), teaches: false);", "stone learnt from his own lessons skips the balloon"));
        }

        // Drives a QuestCards instance through the quest-complete card and the demo announcement,
        // then checks that RELENTLESS no longer stamps it.
        bool DemoComplete()
        {
            var cards = new QuestCards();
            cards.QuestEnded(Quests.LeatherAndStone);
            // The announcement is queued straight after the quest ends, with a hold of 7 seconds.
            cards.Announce("GAME DEMO COMPLETE", LeatherStone.DemoLines, 7f);
            // At 1.6 seconds the quest card must still be up and the announcement held back behind
            // it.
            cards.Update(1.6f);
            if (cards.AnnounceShowing || cards.Card == null) return Say("    GAME DEMO COMPLETE came up over QUEST COMPLETE");
            // Ticks in 0.1 second steps until the card is gone, stopping after 200 steps, which is
            // 20 seconds of updates.
            for (int i = 0; i < 200 && cards.Card != null; i++) cards.Update(0.1f);
            cards.Update(0.65000004f);
            if (!cards.AnnounceShowing || cards.Announced != "GAME DEMO COMPLETE") return Say("    GAME DEMO COMPLETE did not follow QUEST COMPLETE");
            // Six seconds into its 7 second hold, the announcement must still show.
            cards.Update(6f);
            if (!cards.AnnounceShowing) return Say("    GAME DEMO COMPLETE did not stay up its time");
            // Three more seconds take it past its hold, so Announced must be null by then.
            cards.Update(3f);
            if (cards.Announced != null) return Say("    GAME DEMO COMPLETE never went");

            // Matches the plain word "DemoWord" anywhere in the raid's source, comments included.
            if (Read("Core", "Intro", "GameRaid.cs").Contains("DemoWord", StringComparison.Ordinal))
                return Say("    RELENTLESS still stamps GAME DEMO COMPLETE");

            return Pins(Read("Core", "Intro", "GameLeatherStone.cs"),
                ("_quests.Finish();\n                run.DemoDue = true;", "the demo's end does not come with the quest's"),
                ("if (_questCards.Card is not null || _cutscene is not null) return;", "GAME DEMO COMPLETE comes over QUEST COMPLETE"),
                ("_questCards.Announce(LeatherStone.DemoWord, LeatherStone.DemoLines, LeatherStone.DemoHoldSeconds);", "GAME DEMO COMPLETE is never stamped"));
        }

        // The five local functions above run here in order, each as its own named check.
        failures += Check("THE STORY'S TOWN IS PLANNED WITHOUT A WEAPONSMITH (the Gamemaker: \"The starting town must just not spawn with the weaponsmith and weaponsmith building then\"): chosen on the road the drive will take (seed 4242: the town the drive goes into), its blacksmith's building withheld from every read once it is kept - the ground, the person who would live there, the town's card - and every other town's left standing", SmithyWithheld);

        failures += Check("THE STORY'S TOWN IS THE SMALL VILLAGE WITH THE ARMORER, AND THE TOWN NEAREST IT THE SMALL VILLAGE WITH THE WEAPONSMITH (the Gamemaker, 2026-10-04): the layouts read off the library by what stands in them - small first, then fewest buildings - each town pinned to its own on seed 4242 and built from it once the plan the landing's road made is forgotten; laid again, nothing is planned again", LayoutsPinned);

        failures += Check("the story's town is the one the report is made in - the only one of the three when it is among them - and a report made elsewhere makes that town the story's; chosen with the farm at the landing, before its country is generated, and kept in the save (or found again from the ambush reported, or the farm)", ReportMadeThere);

        failures += Check("RELENTLESS goes on into it (\"After the mayor tells you to get your repuation up, he also says ...\"): begun as RELENTLESS ends, behind its QUEST COMPLETE; a save from before it has the mayor offer it - [STARTS QUEST] - with the same words; every step its own: leather known already is done at once, a weaponsmith found by standing in another town that has one - no path - stone learnt on its line, the way home done on arriving, flown or walked", FollowsRelentless);

        failures += Check("THE BALLOON POINTED OUT AND THE FIRST FLIGHT (\"Point out the balloon and instruct the player to use it to get back to the first town\"): the camera on a town's moored balloon from the balloon's line, drawn in on it; the map opened for passage carries the lesson on flying and GOT IT leaves it to be picked from; the flight home is the mayor's - any other the balloonist's fare; and a map shut without a pick is no longer left a map to fly from", BalloonAndFlight);

        failures += Check("GAME DEMO COMPLETE ends it - moved on from RELENTLESS (the Gamemaker: \"Now demo is completed\"): stamped once the quest's QUEST COMPLETE has gone, held its time, then gone; RELENTLESS stamps it no more", DemoComplete);

        // Gathers every title, line, speaker and reply of the quest and checks that each character
        // has a glyph in the bitmap font.
        failures += Check("every word of it is one the font can draw", () =>
        {
            var words = new List<string>
            {
                Quests.LeatherAndStone.Title,
                Quests.LeatherAndStone.StartsAt,
                "IS THERE ANYTHING ELSE I SHOULD KNOW?",
                "THE MAYOR SAYS YOU CAN SHOW ME HOW TO WEAR LEATHER.",
                LeatherStone.SmithLine("Rivermoor"),
                "I'VE LEARNT TO WEAR LEATHER AND WIELD STONE.",
                "FAST TRAVEL",
                "SEE THE ARMORER",
                "SEE THE WEAPONSMITH",
                "FLY BACK TO THE MAYOR",
                "TELL THE MAYOR",
                "GAME DEMO COMPLETE",
                StoryCheckpoints.Title(StoryPoint.Home),
            };
            words.AddRange(Quests.LeatherAndStone.Objectives.Select(o => o.Text));
            words.AddRange(LeatherStone.TravelLines("Rivermoor"));
            words.AddRange(LeatherStone.DemoLines);
            foreach (StoryLine line in LeatherStone.AfterTheMapLines("MAYOR HOLT")
                .Concat(LeatherStone.ArmorerLines("BRAM, ARMORER"))
                .Concat(LeatherStone.SmithLines("ODA, WEAPONSMITH", "Rivermoor"))
                .Concat(LeatherStone.ReturnLines("MAYOR HOLT")))
            {
                // Speaker, text and reply are all added. An empty reply adds nothing to check, and
                // a null one would throw on ToUpperInvariant, which Check reports as a failure.
                words.AddRange([line.Speaker, line.Text, line.Reply]);
            }

            // The index the font gives a space is taken as its blank glyph.
            int blank = BitmapFont.IndexOf(' ');
            foreach (string text in words)
            {
                // Text is upper-cased before lookup, so only upper-case glyphs need to exist.
                string upper = text.ToUpperInvariant();
                foreach (char c in upper)
                {
                    // Any character other than a space that maps to the blank glyph would draw as
                    // nothing, so it fails the check.
                    if (c != ' ' && BitmapFont.IndexOf(c) == blank)
                        return Say($"    '{c}' in \"{text}\" draws as a blank");
                }
            }
            return true;
        });

        return failures;
    }

    /// <summary>
    /// Checks that each snippet appears in the source, comparing ordinally and so with case and
    /// whitespace exact. It stops at the first missing one and prints its reason together with the
    /// snippet itself.
    /// </summary>
    private static bool Pins(string source, params (string Pin, string Why)[] pins)
    {
        foreach (var (pin, why) in pins)
        {
            if (!source.Contains(pin, StringComparison.Ordinal)) return Say($"    {why} ({pin})");
        }
        return true;
    }

    /// <summary>
    /// Walks up from the running binary's folder to the first folder holding Belnozo.slnx, then
    /// points at src/Belnozo under it.
    /// </summary>
    private static string SourceRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        // If no folder up the tree holds the solution file, the path falls back to src/Belnozo
        // relative to the working directory, and any Read then fails by throwing inside Check.
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Always returns false, so any failing branch can end with "return Say(...)" or "|| Say(...)".
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>
    /// Runs one test, prints pass or FAIL with its name, and returns 1 on failure so Run can add up
    /// the failures.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            passed = test();
        }
        catch (Exception e)
        {
            // An exception is printed with its type and message and then counted as a plain
            // failure, so the remaining checks still run.
            Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message);
            passed = false;
        }
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Builds a test layout with one building per structure name, set 20 apart along X in the order
    /// given, with Z left at its default.
    /// </summary>
    internal static SettlementLayout Layout(string id, string name, params string[] structures) => new()
    {
        Id = id,
        Name = name,
        Buildings = structures.Select((s, i) => new SettlementLayoutBuilding { Structure = s, X = i * 20 }).ToList(),
    };

    // The buildings standing within a town's reach, by lower-case name.
    private static List<string> Standing(TerrainGenerator generator, int x, int z)
    {
        // The reach is the site's radius, but never under 160. A point with no site uses 160.
        int reach = Math.Max(generator.Settlements.SiteAt(x, z)?.Radius ?? 0, 160);
        var found = new List<WorldFeature>();
        // Features are first gathered from the square around the point. The circle test below then
        // drops the square's corners.
        generator.Features.Collect(new RectI(x - reach, z - reach, x + reach, z + reach), found);
        var centre = new Vector2(x, z);
        // Each building is placed by the centre of its footprint, not its origin, so a large
        // building whose origin lies outside the reach still counts if its centre lies inside.
        return found.OfType<StructureFeature>()
            .Where(f => Vector2.Distance(new Vector2(f.OriginX + f.WorldSizeX * 0.5f, f.OriginZ + f.WorldSizeZ * 0.5f), centre) <= reach)
            .Select(f => f.Name.ToLowerInvariant())
            .ToList();
    }

    // What stands that the layout does not have, wells aside.
    internal static List<string> Strays(List<string> standing, SettlementLayout layout) =>
        standing
            .Where(n => n != "well" && !layout.Buildings.Any(b => b.Structure.Equals(n, StringComparison.OrdinalIgnoreCase)))
            .Distinct()
            .ToList();
}
