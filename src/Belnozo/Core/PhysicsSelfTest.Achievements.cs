/*
 * Runs the achievement self-checks and returns their combined result. Each check builds its own
 * small rig from scratch helpers: entity rigs, scratch books, a scratch needs catalogue, temporary
 * folders and a quest-bench fixture. It then asserts one rule: how a kill is attributed, that a
 * reward pays once, the reward caps, the rewards override file, earning by Watch, the save
 * round-trip, the quest bench, or the toast queue. A failing lambda prints why and returns false.
 * Messages marked FLOOR mean the rig never set up the situation under test, as opposed to the rule
 * itself failing.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Sums what Check returns for each named check, adds RunAchievementCountChecks, and hands the
    /// total back.
    /// </summary>
    public static int RunAchievementChecks()
    {
        // Accumulates Check's return value across every check below; the total is the method's
        // result.
        int f = 0;
        // For every weapon in Achievements.Weapons, a kill must earn exactly one achievement, and
        // it must be that weapon's KillWith id. For example, a Sword kill that earned both
        // KillWith(Sword) and any other id fails on the count, and one that earned nothing fails
        // too.
        f += Check("a kill earns the achievement of the weapon that made it - swung, shot, fired or thrown", () =>
        {
            foreach (Archetype weapon in Achievements.Weapons)
            {
                IReadOnlyList<string>? earned = AchievementsAfterKill(weapon);
                // A null list means the rig's creature never died, so the failure is reported as
                // FLOOR rather than as wrong attribution.
                if (earned == null)
                { System.Console.WriteLine($"    FLOOR: the {weapon} never killed its creature in the rig"); return false; }
                string expected = Achievements.KillWith(weapon);
                if (earned.Count != 1 || earned[0] != expected)
                { System.Console.WriteLine($"    a {weapon} kill earned [{string.Join(", ", earned)}], not {expected}"); return false; }
            }
            return true;
        });
        // Uses four separate rigs, each with its own keeper, so an achievement from one scenario
        // cannot show up in another's count: sword bleed-out, a rival's kill after a sword wound,
        // a weaponless player kill after an axe swing, and a death with no source.
        f += Check("only the player's weapon earns a kill: not lava, not a bare blow, not another creature's, and not a swing that has ended", () =>
        {
            // A unit step along X; each victim is placed 1.5 world units along it, converted to
            // voxels, so it stands where the swing passes.
            Vector3 stand = new(1, 0, 0);
            // A weapon walks in through the player's swing; the attribution reads that swing.
            var (keeper, entities, _) = AchievementRig();
            var wielder = new Player { Position = new Vector3(200, 64, 200) };
            wielder.Equipment.Equip(ItemDefinition.NewWeapon(Archetype.Sword));
            // Seed 7 keeps the brute's random rolls the same on every run.
            var victim = new Mob(MobKind.Brute, wielder.Position + stand * WorldScale.ToVoxels(1.5f), 1, new System.Random(7));
            entities.AddMobForChecks(victim);
            float beforeSwing = victim.Health;
            // The swing must wound without killing, so that the later sourceless blow is what
            // finishes the brute.
            SwingThrough(entities, wielder, stand);
            if (!victim.IsAlive || !(victim.Health < beforeSwing))
            { System.Console.WriteLine($"    FLOOR: the wounding swing left the brute at {victim.Health:0.#} of {beforeSwing:0.#}"); return false; }
            // What the swing began finished it: lying bleeding and dying on a tick is the player's kill still.
            victim.ApplyDamage(victim.Health + 1f, Vector3.Zero, null);
            // One tick at 1/60 s. The keeper is only checked after Update, so the death is judged
            // during the entity update, not at ApplyDamage.
            entities.Update(1f / 60f, wielder);
            if (victim.IsAlive || !keeper.Has(Achievements.KillWith(Archetype.Sword)))
            { System.Console.WriteLine("    a creature the sword set bleeding and a tick finished did not count as the sword's"); return false; }
            // A second rig: wounded by the sword, then killed by another creature's blow.
            var (keeper2, entities2, _) = AchievementRig();
            var wielder2 = new Player { Position = new Vector3(200, 64, 200) };
            wielder2.Equipment.Equip(ItemDefinition.NewWeapon(Archetype.Sword));
            var victim2 = new Mob(MobKind.Brute, wielder2.Position + stand * WorldScale.ToVoxels(1.5f), 1, new System.Random(7));
            entities2.AddMobForChecks(victim2);
            float beforeSwing2 = victim2.Health;
            SwingThrough(entities2, wielder2, stand);
            if (!victim2.IsAlive || !(victim2.Health < beforeSwing2))
            { System.Console.WriteLine("    FLOOR: the second rig's swing did not wound"); return false; }
            // A kill another creature made is not the sword's.
            var beyond = new Mob(MobKind.Wolf, new Vector3(0, 120, 900), 1, new System.Random(3))
            { Settles = true };
            // The sword wounded this brute earlier, but the last blow names the rival, and the
            // keeper must then record nothing.
            victim2.ApplyDamage(victim2.Health + 1f, Vector3.Zero, beyond);
            entities2.Update(1f / 60f, wielder2);
            if (victim2.IsAlive) { System.Console.WriteLine("    FLOOR: the rival's blow did not kill"); return false; }
            // Requires a zero count rather than only the missing sword id, so no achievement of
            // any kind may come from a rival's kill.
            if (keeper2.Count != 0) { System.Console.WriteLine("    a kill another creature made was written in the player's journal"); return false; }
            // A blow of the player's that no weapon made, after an axe swing, is not the axe's kill.
            var (keeper3, entities3, _) = AchievementRig();
            var wielder3 = new Player { Position = new Vector3(200, 64, 200) };
            wielder3.Equipment.Equip(ItemDefinition.NewWeapon(Archetype.Axe));
            var victim3 = new Mob(MobKind.Brute, wielder3.Position + stand * WorldScale.ToVoxels(1.5f), 1, new System.Random(7));
            entities3.AddMobForChecks(victim3);
            float beforeSwing3 = victim3.Health;
            SwingThrough(entities3, wielder3, stand);
            if (!victim3.IsAlive || !(victim3.Health < beforeSwing3))
            { System.Console.WriteLine("    FLOOR: the axe did not wound"); return false; }
            // This wolf is added to the rig and killed by the player as source. No weapon swing
            // ever touched it; the axe only hit victim3.
            var beyond3 = new Mob(MobKind.Wolf, new Vector3(0, 120, 900), 1, new System.Random(3));
            entities3.AddMobForChecks(beyond3);
            // Level and experience are captured so the next test can show the kill was credited to
            // the player. The keeper must then refuse only the weapon attribution.
            int levelAtKill = wielder3.Level;
            int experienceAtKill = wielder3.Experience;
            beyond3.ApplyDamage(beyond3.Health + 1f, Vector3.Zero, wielder3);
            entities3.Update(1f / 60f, wielder3);
            // FLOOR unless the wolf died and at least one of level or experience moved.
            if (beyond3.IsAlive || (wielder3.Level == levelAtKill && wielder3.Experience == experienceAtKill))
            { System.Console.WriteLine("    FLOOR: the weaponless blow did not make a kill the player was paid for"); return false; }
            if (keeper3.Count != 0) { System.Console.WriteLine("    a weaponless kill after an axe swing counted as the axe's"); return false; }
            // And lava is nobody's blow.
            var (keeper4, entities4, _) = AchievementRig();
            // This player has no weapon equipped, and the wolf's death comes from a blow with no
            // source.
            var wielder4 = new Player { Position = new Vector3(0, 120, 0) };
            var pit = new Mob(MobKind.Wolf, new Vector3(60, 119, 0), 1, new System.Random(3));
            entities4.AddMobForChecks(pit);
            pit.ApplyDamage(pit.Health + 1f, Vector3.Zero, null);
            entities4.Update(1f / 60f, wielder4);
            if (pit.IsAlive) { System.Console.WriteLine("    FLOOR: lava did not kill"); return false; }
            // A death nobody caused must leave the journal empty.
            if (keeper4.Count != 0) { System.Console.WriteLine("    a creature nobody killed earned an achievement"); return false; }
            return true;
        });
        // Compares every payout against the figures from RewardFor, so the check follows whatever
        // the book currently pays.
        f += Check("an achievement pays once - its experience, its points to spend and its coins - and never again", () =>
        {
            var keeper = new AchievementKeeper(ScratchBook());
            var character = new Player();
            // the fourth rung of wielding - what it pays is measured, not assumed
            Belnozo.Items.Achievement first = Achievements.Find(Achievements.Learn(GearUse.Wield, 4));
            AchievementReward reward = keeper.RewardFor(first);
            // A zero in any of the three figures would make a double payment invisible in that
            // figure, so this is a FLOOR failure.
            if (reward.Experience <= 0 || reward.Points <= 0 || reward.Coins <= 0)
            { System.Console.WriteLine($"    FLOOR: the fourth rung pays {reward.Line()} - nothing to measure"); return false; }
            int coinsBefore = character.Coins;
            int experienceBefore = TotalExperience(character);
            // The baseline and each later reading both subtract PointsEarned(character). Only the
            // change in that difference is compared with reward.Points, which nets out whatever
            // PointsEarned counts.
            int pointsBefore = character.Attributes.Unspent - PointsEarned(character);
            int raised = 0;
            // Counts Unlocked events; by the end it must be exactly 1 across the first Earn, the
            // second Earn and the Watch.
            keeper.Unlocked += (_, _) => raised++;
            if (!keeper.Earn(first.Id, character)) { System.Console.WriteLine("    the first earning was refused"); return false; }
            // Each of the three gains must equal the reward exactly: not more, not less.
            if (character.Coins - coinsBefore != reward.Coins || TotalExperience(character) - experienceBefore != reward.Experience
                || character.Attributes.Unspent - PointsEarned(character) - pointsBefore != reward.Points)
            { System.Console.WriteLine($"    paid {character.Coins - coinsBefore} coins, {TotalExperience(character) - experienceBefore} XP and "
                + $"{character.Attributes.Unspent - PointsEarned(character) - pointsBefore} points for {reward.Line()}"); return false; }
            // earning it again - by hand, or by learning the rung and being watched - pays nothing
            int coinsAfter = character.Coins;
            int experienceAfter = TotalExperience(character);
            // Unspent is read raw here and compared raw later, so any point change at all after
            // the first payment fails.
            int pointsAfter = character.Attributes.Unspent;
            // A second Earn of the same id must return false.
            if (keeper.Earn(first.Id, character)) { System.Console.WriteLine("    the same achievement was earned twice"); return false; }
            // Learning the rung for real and then calling Watch is the other way to earn it. It
            // must not pay or raise the event a second time.
            character.Learn(GearTier.LearnId(GearUse.Wield, 4));
            keeper.Watch(character, null, false, false);
            if (character.Coins != coinsAfter || TotalExperience(character) != experienceAfter
                || character.Attributes.Unspent != pointsAfter || raised != 1)
            { System.Console.WriteLine($"    earned again: {character.Coins - coinsAfter} more coins, raised {raised} times"); return false; }
            return true;
        });
        // Every default reward must lie within 0 to 2 points and 0 to 100 coins.
        f += Check("no achievement pays more than two points or a hundred coins, whatever the file says - and becoming mayor pays the most", () =>
        {
            foreach (Belnozo.Items.Achievement achievement in Achievements.All)
            {
                AchievementReward reward = Achievements.DefaultReward(achievement);
                if (reward.Points < 0 || reward.Points > 2 || reward.Coins < 0 || reward.Coins > 100)
                { System.Console.WriteLine($"    {achievement.Id} pays {reward.Line()} by default"); return false; }
            }
            // a harder thing pays at least as much as an easier one, and the chain the mayor wears pays the most
            List<int> ladder = Achievements.All.Where(a => a.Id != "town.mayor").OrderBy(a => a.Difficulty)
                .Select(a => Achievements.DefaultReward(a).Experience).ToList();
            for (int i = 1; i < ladder.Count; i++)
            if (ladder[i] < ladder[i - 1])
            { System.Console.WriteLine("    a harder achievement pays less experience"); return false; }
            // The mayor must pay exactly 2 points and 100 coins, and at least twice the experience
            // of the best other achievement. If the best other pays 1500, the mayor needs at least
            // 3000.
            var mayor = Achievements.DefaultReward(Achievements.Find("town.mayor"));
            int aYear = Achievements.All.Where(a => a.Id != "town.mayor").Max(a => Achievements.DefaultReward(a).Experience);
            if (mayor.Points != 2 || mayor.Coins != 100 || mayor.Experience < aYear * 2)
            { System.Console.WriteLine($"    becoming mayor pays {mayor.Line()} against {aYear} XP for the next best"); return false; }
            // what the file asks is held to the same ceiling
            string path = Path.Combine(Path.GetTempPath(), "belnozo_achcaps_" + Guid.NewGuid().ToString()); Directory.CreateDirectory(path);
            // The file asks for more than the caps for kill.sword and for negative points and
            // coins for town.mayor. The following checks expect these clamped to 2 and 100, and to
            // 0.
            File.WriteAllText(Path.Combine(path, "achievements.json"), "{\r\n  \"rewards\": {\r\n    \"kill.sword\": { \"experience\": 999999, \"points\": 5, \"coins\": 500 },\r\n    \"town.mayor\": { \"experience\": 3000, \"points\": -3, \"coins\": -1 }\r\n  }\r\n}");
            AchievementBook book = ScratchBook(path);
            AchievementReward tooMuch = book.RewardFor(Achievements.Find(Achievements.KillWith(Archetype.Sword)));
            AchievementReward nothing = book.RewardFor(Achievements.Find("town.mayor"));
            // If the sword still pays its default experience, the override was never applied, so
            // the cap results below would prove nothing.
            if (tooMuch.Experience == Achievements.DefaultReward(Achievements.Find(Achievements.KillWith(Archetype.Sword))).Experience)
            { System.Console.WriteLine("    FLOOR: the file was not read at all"); return false; }
            // Sword experience may move off the default but must stay at or below 20000. The
            // mayor's negative points and coins must come through as 0.
            if (tooMuch.Points != 2 || tooMuch.Coins != 100 || tooMuch.Experience > 20000 || nothing.Points != 0 || nothing.Coins != 0)
            { System.Console.WriteLine($"    the file's rewards came through as {tooMuch.Line()} and {nothing.Line()}"); return false; }
            // and the Gamemaker's figures too - a reward is written at most the cap
            Belnozo.Items.Achievement firstAxe = Achievements.Find(Achievements.KillWith(Archetype.Axe));
            // Set with 9 points and 400 coins must read back as 2 and 100, so the cap also holds
            // on this path, not only when loading.
            book.Set(firstAxe, new AchievementReward { Experience = 10, Points = 9, Coins = 400 });
            AchievementReward froMe = book.RewardFor(firstAxe);
            return froMe.Points == 2 && froMe.Coins == 100;
        });
        f += Check("the Gamemaker's rewards survive a file beside the town needs, which still read as needs", () =>
        {
            // The folder is taken from Paths.TownNeedsOverride only after ScratchNeeds has run,
            // and all files in this check are read and written there.
            Belnozo.Items.TownNeedDatabase catalogue = ScratchNeeds();
            string folder = Paths.TownNeedsOverride;
            // The number of needs is taken before any rewards file exists, then compared after one
            // is written beside them.
            int needs = catalogue.All.Count;
            if (needs == 0) { System.Console.WriteLine("    FLOOR: the scratch catalogue is empty"); return false; }
            // the bow moved off the default, the axe set back to it
            Belnozo.Items.Achievement bow = Achievements.Find(Achievements.KillWith(Archetype.Bow));
            Belnozo.Items.Achievement axe = Achievements.Find(Achievements.KillWith(Archetype.Axe));
            // Each book is made with In(folder) and then Load before use; Save writes
            // achievements.json in that folder.
            AchievementBook left = AchievementBook.In(folder); left.Load();
            left.Set(bow, new AchievementReward { Experience = 777, Points = 1, Coins = 42 });
            // The axe is set to exactly its own default, to test that such a setting is not
            // stored.
            left.Set(axe, Achievements.DefaultReward(axe));
            left.Save();
            // A second book loaded from disk proves the bow's figures went through Save, not just
            // through memory.
            AchievementBook lookedAgain = AchievementBook.In(folder); lookedAgain.Load();
            AchievementReward kept = lookedAgain.RewardFor(bow);
            if (kept.Experience != 777 || kept.Points != 1 || kept.Coins != 42)
            { System.Console.WriteLine($"    the bow came back paying {kept.Line()}"); return false; }
            string onDisk = File.ReadAllText(Path.Combine(folder, "achievements.json"));
            // and one set back to its own default is not written down
            if (lookedAgain.IsSet(axe) || onDisk.Contains(axe.Id, StringComparison.Ordinal))
            { System.Console.WriteLine("    a reward set to its own default was written down, and would freeze it"); return false; }
            // A needs database loaded from the same folder must see the same count and no needs
            // whose id mentions achievement.
            var town = new Belnozo.Items.TownNeedDatabase(folder); town.Load();
            if (town.All.Count != needs || town.All.Any(n => n.Id.Contains("achievement", StringComparison.OrdinalIgnoreCase)))
            { System.Console.WriteLine($"    the catalogue read {town.All.Count} needs over the rewards file, not {needs}"); return false; }
            return true;
        });
        f += Check("what is plainly true is earned by looking: rungs learnt, a machine ridden, a deed, a mayor's chain", () =>
        {
            // As used here, Watch takes the character, the vehicle ridden or null, a flag that
            // earns town.house, and a flag that together with it earns town.mayor.
            var keeper = new AchievementKeeper(ScratchBook());
            var character = new Player();
            // Watching a brand-new character must earn nothing.
            keeper.Watch(character, null, false, false);
            if (keeper.Count != 0) { System.Console.WriteLine("    a new character earned something for nothing"); return false; }
            character.Learn(GearTier.LearnId(GearUse.Wield, 1));
            character.Learn(GearTier.LearnId(GearUse.Wield, 2));
            character.Learn(GearTier.LearnId(GearUse.Wear, 1));
            // Three learnt rungs must earn exactly their three Learn achievements and nothing
            // else.
            keeper.Watch(character, null, false, false);
            if (!keeper.Has(Achievements.Learn(GearUse.Wield, 1)) || !keeper.Has(Achievements.Learn(GearUse.Wield, 2))
                || !keeper.Has(Achievements.Learn(GearUse.Wear, 1)) || keeper.Count != 3)
            { System.Console.WriteLine($"    three rungs learnt earned {keeper.Count}"); return false; }
            // Only the balloon's Ride achievement may appear; plane, car and boat must stay
            // unearned.
            keeper.Watch(character, VehicleKind.Balloon, false, false);
            if (!keeper.Has(Achievements.Ride(VehicleKind.Balloon)) || keeper.Has(Achievements.Ride(VehicleKind.Plane))
                || keeper.Has(Achievements.Ride(VehicleKind.Car)) || keeper.Has(Achievements.Ride(VehicleKind.Boat)))
            { System.Console.WriteLine("    riding a balloon earned the wrong machines"); return false; }
            keeper.Watch(character, null, true, false);
            if (!keeper.Has("town.house") || keeper.Has("town.mayor"))
            { System.Console.WriteLine("    a deed did not earn the house, or earned the chain besides"); return false; }
            int coinsBefore = character.Coins;
            // Becoming mayor must pay exactly 100 coins, the cap the previous check requires.
            keeper.Watch(character, null, true, true);
            if (!keeper.Has("town.mayor") || character.Coins - coinsBefore != 100)
            { System.Console.WriteLine($"    being mayor earned {character.Coins - coinsBefore} coins"); return false; }
            // Six in total: three rungs, the balloon, the house and the mayor's chain.
            return keeper.Count == 6;
        });
        f += Check("what a character earned and counted saves with the world and comes back paying nothing", () =>
        {
            string path = Path.Combine(Path.GetTempPath(), "belnozo_achsave_" + Guid.NewGuid().ToString()); Directory.CreateDirectory(path);
            // the earned ids, the counts and the bosses felled are captured whole and put back whole
            DungeonBlueprint vault = OneBossDungeon("d_saved_vault", "Saved Vault", "brute");
            var book = ScratchBook();
            // Dungeons supplies the one-boss vault, so Bosses() has a blueprint to count against.
            var keeper = new AchievementKeeper(book) { Dungeons = () => [vault] };
            var character = new Player();
            // Restores no earned ids, two tallies and the brute boss key for the vault, before
            // anything is earned.
            keeper.RestoreFrom([], new Dictionary<string, int> { ["kills"] = 37, ["furniture"] = 4 }, [Achievements.BossKey(vault.Id, "brute")]);
            keeper.Earn(Achievements.KillWith(Archetype.Bow), character);
            keeper.Watch(character, null, true, false);
            // Capture builds the save data and CaptureTo fills its earned list, counts and bosses
            // from the keeper.
            var data = SaveSystem.Capture(character, 0, 0, 1, 1f, "T", [], null, 16);
            keeper.CaptureTo(data.Achievements, data.AchievementCounts, data.BossesFelled);
            string save = Path.Combine(path, "save_1.json");
            SaveSystem.Write(data, save);
            var reopened = SaveSystem.Read(save);
            if (reopened == null) { System.Console.WriteLine("    FLOOR: the save did not read back"); return false; }
            // A new keeper over the same book, restored only from what the file read back.
            var kept = new AchievementKeeper(book) { Dungeons = () => [vault] };
            kept.RestoreFrom(reopened.Achievements, reopened.AchievementCounts, reopened.BossesFelled);
            if (!kept.Has(Achievements.KillWith(Archetype.Bow)) || !kept.Has("town.house") || kept.Count != 2)
            { System.Console.WriteLine($"    {kept.Count} achievements came back out of the save"); return false; }
            // Both tallies must survive, and Bosses() must equal (1, 1) with the one vault and its
            // one restored boss key.
            if (kept.Tally("kills") != 37 || kept.Tally("furniture") != 4 || kept.Bosses() != ((1, 1)))
            { System.Console.WriteLine($"    the counts came back {kept.Tally("kills")} kills, {kept.Tally("furniture")} furniture, bosses {kept.Bosses()}"); return false; }
            // back in: looking again raises nothing and pays nothing - a paid house is not paid twice after a load
            int raised = 0;
            kept.Unlocked += (_, _) => raised++;
            int coinsBefore = character.Coins;
            // After the load, the house is already marked earned, so watching again must raise no
            // event and pay no coins.
            kept.Watch(character, null, true, false);
            if (raised != 0 || character.Coins != coinsBefore) { System.Console.WriteLine("    a house already paid for paid again after the load"); return false; }
            // an older save, which never recorded this, opens with empty lists
            string older = Path.Combine(path, "save_old.json");
            // Renaming the three JSON keys gives a file without those lists. Read must then give
            // empty lists, never null ones.
            File.WriteAllText(older, File.ReadAllText(save)
                .Replace("\"achievements\"", "\"notAchievements\"")
                .Replace("\"achievementCounts\"", "\"notAchievementCounts\"")
                .Replace("\"bossesFelled\"", "\"notBossesFelled\""));
            SaveData? opened = SaveSystem.Read(older);
            if (opened == null || opened.Achievements == null || opened.Achievements.Count != 0
                || opened.AchievementCounts == null || opened.AchievementCounts.Count != 0
                || opened.BossesFelled == null || opened.BossesFelled.Count != 0)
            { System.Console.WriteLine("    a save without the lists did not open with empty ones"); return false; }
            return true;
        });
        f += Check("the journal reads back: every achievement named, earned ones marked, blueprints counted off the shelf", JournalReadsBack);
        f += Check("the quest bench pays achievements: a held draft, capped at the stepper, written only by SAVE", () =>
        {
            // The fixture holds the renderer, widgets, bench and the set of tabled texts used
            // below.
            var fixture = new QuestBenchFixture();
            Belnozo.Items.TownNeedDatabase catalogue = ScratchNeeds();
            string folder = Paths.TownNeedsOverride;
            AchievementBook seen = AchievementBook.In(folder); seen.Load();
            fixture.ui = new UiRenderer();
            fixture.widgets = new Widgets(fixture.ui);
            fixture.bench = new QuestForgeScreen(fixture.widgets, catalogue, seen);
            fixture.bench.Open();
            if (!fixture.writtenNow().Any(w => w.Text.Contains("ACHIEVEMENTS")))
            { System.Console.WriteLine("    FLOOR: the bench has no achievements switch"); return false; }
            // snapshot the files, then switch the list
            var before = Directory.EnumerateFiles(folder, "*.json").ToDictionary(f => f, File.GetLastWriteTimeUtc);
            // Clicks a fixed offset from the library's search row; afterwards the written text
            // must include the WHAT THE JOURNAL PAYS header.
            fixture.widgets.Click(new Vector2(GmTools.LibX + 315, GmTools.SearchY + 12), false);
            var now = fixture.writtenNow();
            if (!now.Any(w => w.Text.Contains("WHAT THE JOURNAL PAYS")))
            { System.Console.WriteLine("    the switch did not turn the bench to the achievements"); return false; }
            // Keeps the texts whose X is at or right of ViewX and whose Y plus 8 is no lower than
            // the bottom of the rail.
            fixture.tabled = now.Where(w => w.X >= GmTools.ViewX && w.Y + 8 <= GmTools.RailY + GmTools.RailH)
                .Select(w => w.Text).ToHashSet();
            // every achievement stands in the pay table
            var lacks = Achievements.All.Select(a => a.Name).Where(n => !fixture.tabled.Contains(n)).ToList();
            if (lacks.Count > 0)
            { System.Console.WriteLine($"    the pay table leaves out {lacks.Count}: {string.Join(", ", lacks)}"); return false; }
            // raise a sword's kill - held only, until SAVE
            Belnozo.Items.Achievement sword = Achievements.Find(Achievements.KillWith(Archetype.Sword));
            // The coins the book pays the sword before any press, used to prove the edits stay in
            // a draft.
            int written = seen.RewardFor(sword).Coins;
            Written? coinsRow = CoinsLine(now);
            if (coinsRow == null) { System.Console.WriteLine("    the form has no COINS row"); return false; }
            // The stepper sits 252 right of the COINS row and 4 below it (−10 + 4 + 10). A row at
            // (200, 300) puts it at (452, 304).
            var step = new Vector2(coinsRow.Value.X + 150 + 102, coinsRow.Value.Y - 10 + 4 + 10);
            for (int i = 0; i < 3; i++) { fixture.widgets.Click(step, false); fixture.writtenNow(); }
            // held, not written
            if (seen.RewardFor(sword).Coins != written)
            { System.Console.WriteLine("    the reward changed before SAVE - the bench wrote through"); return false; }
            if (!fixture.writtenNow().Any(w => w.Text == "UNSAVED"))
            { System.Console.WriteLine($"    three presses from {written} coins left nothing unsaved"); return false; }
            // pressed past the cap it stops at 100
            for (int i = 0; i < 40; i++) { fixture.widgets.Click(step, false); fixture.writtenNow(); }
            fixture.bench.TrySaveWork();
            AchievementBook after = AchievementBook.In(folder); after.Load();
            if (after.RewardFor(sword).Coins != 100)
            { System.Console.WriteLine($"    after SAVE the sword pays {after.RewardFor(sword).Coins} coins, not the cap"); return false; }
            // Every JSON file snapshotted earlier must keep its write time, so saving a reward
            // touches no other file.
            foreach ((string file, DateTime earlier) in before)
            if (File.GetLastWriteTimeUtc(file) != earlier)
            { System.Console.WriteLine($"    saving a reward rewrote {Path.GetFileName(file)}, which nobody touched"); return false; }
            return true;
        });
        f += Check("achievements earned together stand in the corner one after another, not on top of each other", () =>
        {
            // Three cards shown at once must queue: the first shows and two wait.
            var toasts = new AchievementToasts();
            // three earned at once - each is its own card, and each its catalogued figures
            Belnozo.Items.Achievement a = Achievements.All[0], b = Achievements.All[1], c = Achievements.All[2];
            toasts.Show(a, Achievements.DefaultReward(a)); toasts.Show(b, Achievements.DefaultReward(b)); toasts.Show(c, Achievements.DefaultReward(c));
            if (toasts.Showing != a.Name || toasts.Waiting != 2) { System.Console.WriteLine($"    showing {toasts.Showing} with {toasts.Waiting} waiting"); return false; }
            // a card goes in a while later, not a second later
            toasts.Update(1f);
            if (toasts.Showing != a.Name) { System.Console.WriteLine($"    the first card went in a second"); return false; }
            // the second stands in its own time, not on top of the first card's six seconds
            for (int i = 0; i < 360; i++) toasts.Update(1f / 60f);
            if (toasts.Showing != b.Name) { System.Console.WriteLine($"    six seconds on, the corner shows {toasts.Showing ?? "nothing"}"); return false; }
            // 720 more ticks make twelve seconds; by then nothing may be showing and nothing
            // waiting.
            for (int i = 0; i < 720; i++) toasts.Update(1f / 60f);
            return toasts.Showing == null && toasts.Waiting == 0;
        });
        f += RunAchievementCountChecks();
        return f;
    }
}
