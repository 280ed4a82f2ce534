/*
 * Runs the save-system self-checks and returns how many failed. Run hands each scenario to Check,
 * which prints pass or FAIL with the scenario's text and counts a false result or a thrown
 * exception as one failure. Say prints a reason and returns false, so a check can end with
 * `condition || Say(...)`. Some checks drive a QuestKeeper through the whole story and compare the
 * checkpoints StoryCheckpoints reports. Others run GameSlot and SaveSystem in a throwaway folder
 * made by InASavesFolder, and the rest read the game's own source text found through SourceRoot
 * and look for exact lines or method bodies cut out by Body. Each check builds its own keeper or
 * folder, so their order does not matter.
 */
using Belnozo.Core.Intro;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The self-tests behind BW_SAVETEST - the slots a saved game is kept in, and the autosave
/// that writes into them <b>without pruning anything</b>.
/// </summary>
public static class AutosaveSelfTest
{
    /// <summary>
    /// Returns the number of failed checks, so zero means every one passed. A failure does not stop
    /// the run: every Check call still runs and adds its 0 or 1.
    /// </summary>
    public static int Run()
    {
        int failures = 0;

        // The places in the story a save can come back at, in the order the quests reach them.
        failures += Check("the story's checkpoints come in the story's order, read off the quests - the beach, the pack, the skeleton, the meal, the shield lesson (numbered last, reached before Wren), Wren, the farm door, the oven, her question mark, the bed, the wagon, the road, the ambush, the wreck, the report, the armorer, the cloth, the mayor, the raid - then LEATHER AND STONE's leather, weaponsmith, balloon and mayor (numbered last, reached before the guards) - then PAYBACK's guards, its camp and its gunslinger - and none before the story or after it", () =>
        {
            // A fresh keeper has no quest running, which is what the first "no checkpoint before
            // the story" test relies on.
            var keeper = new QuestKeeper();
            // The distinct checkpoints reached, in order, compared at the end against the expected
            // story order.
            var seen = new List<StoryPoint>();
            // Records the current checkpoint only when there is one and it differs from the last
            // one recorded, so calling it twice at the same place adds one entry. For example,
            // calls that see Beach, Beach, Pack leave seen as Beach, Pack. A point seen again
            // after a different one would be recorded twice and fail the final comparison. The
            // placed flag is passed straight through as ambushPlaced.
            void sawHere(bool placed = false)
            {
                if (StoryCheckpoints.At(keeper, placed) is { } point && (seen.Count == 0 || seen[^1] != point))
                    seen.Add(point);
            }
            // Before any quest has started, StoryCheckpoints.At must report nothing.
            if (StoryCheckpoints.At(keeper, ambushPlaced: false) is not null) return Say("    a checkpoint before any story");
            keeper.Start(Quests.Shipwrecked);
            sawHere();
            // The inner loop keeps advancing while the keeper still sits on this objective, so an
            // objective that needs several advances is carried all the way off. Give then takes
            // the next report, and the checkpoint is sampled at both moments.
            foreach (var o in Quests.Shipwrecked.Objectives)
            {
                while (keeper.Objective?.Id == o.Id) keeper.Advance(o.Id, true);
                sawHere();                                  // the objective's own step, before the report is taken
                keeper.Give();
                sawHere();
            }
            keeper.Finish();
            sawHere();
            keeper.Start(Quests.BackOnYourFeet, holdFirst: true);
            sawHere();                                       // the errand's first step, before the seeds are taken
            keeper.Give();
            sawHere();
            while (keeper.Objective?.Id == "harvest_flax") keeper.Advance("harvest_flax", false);
            sawHere();                                       // the seeds in hand, before the flax is milled
            while (keeper.Objective?.Id == "mill_the_flax") keeper.Advance("mill_the_flax", false);
            sawHere();                                       // the linen, to bring to Wren
            keeper.Complete("bring_wren_the_linen", holdNext: true);
            sawHere();
            keeper.Give();
            sawHere();
            keeper.Complete("sleep_in_the_big_bed", holdNext: true);
            sawHere();
            keeper.Give();
            sawHere();
            keeper.Complete("board_the_wagon", holdNext: true);
            sawHere();                                       // the wagon, with the road still to come
            // With the wagon boarded but the fight not yet given, the checkpoint must stay Road
            // even when the ambush has a place.
            if (StoryCheckpoints.At(keeper, ambushPlaced: true) != StoryPoint.Road) return Say("    the car stopped before the fight is given was not still the road");
            keeper.Give();
            // Once the fight is given, a game with no place to stand it must still report Road.
            // The following sawHere then samples with placed set, so the fight's own checkpoint is
            // what gets recorded.
            if (StoryCheckpoints.At(keeper, ambushPlaced: false) != StoryPoint.Road) return Say("    the fight with no place to stand it was not the road");
            sawHere(placed: true);
            keeper.Complete("survive_the_ambush");
            keeper.Finish();
            sawHere(placed: true);
            keeper.Start(Quests.ItWasAnAmbush, holdFirst: true);
            sawHere(placed: true);
            keeper.Give();
            sawHere(placed: true);
            keeper.Complete("report_the_incident");
            keeper.Finish();
            // Between finishing IT WAS AN AMBUSH! and starting the gear quest there must be no
            // checkpoint.
            if (StoryCheckpoints.At(keeper, ambushPlaced: true) is not null) return Say("    IT WAS AN AMBUSH! over is a checkpoint before the gear is begun");
            keeper.Start(Quests.AFullSetOfGear);
            sawHere(placed: true);
            keeper.Complete("see_the_armorer");
            sawHere(placed: true);
            keeper.Complete("visit_the_old_mill");
            sawHere(placed: true);
            while (keeper.Objective?.Id == "harvest_the_old_mills_flax") keeper.Advance("harvest_the_old_mills_flax", false);
            sawHere(placed: true);                           // the mill's flax in hand, before the cloth is gathered
            keeper.Complete("gather_linen_and_wool");
            // After the cloth is gathered but before it is brought, the checkpoint must be
            // NewMill.
            if (StoryCheckpoints.At(keeper, ambushPlaced: true) != StoryPoint.NewMill) return Say("    the cloth gathered and still to bring is not THE STRETCHER");
            keeper.Complete("bring_the_armorer_the_cloth");
            keeper.Finish();
            sawHere(placed: true);
            keeper.Start(Quests.BanditRaid, holdFirst: true);
            // The raid is started held, and until Give hands it over there must be no checkpoint.
            if (StoryCheckpoints.At(keeper, ambushPlaced: true) is not null) return Say("    the raid's cutscene is a checkpoint");
            keeper.Give();
            sawHere(placed: true);
            keeper.Complete("survive_the_raid");
            keeper.Finish();
            // LEATHER AND STONE, each step seen before it is completed.
            keeper.Start(Quests.LeatherAndStone);
            // Five steps are sampled, but the leatherAndStone array below holds only four points.
            // The sequence therefore matches only if one step reports the same point as its
            // neighbour, which sawHere collapses, or reports none.
            foreach (var id in new[] { "learn_to_wear_leather", "find_a_weaponsmith", "learn_to_wield_stone",
                                       "fly_back_to_the_mayor", "tell_the_mayor" })
            {
                sawHere(placed: true);
                keeper.Complete(id);
            }
            keeper.Finish();
            sawHere(placed: true);
            keeper.Start(Quests.Payback, holdFirst: true);
            // PAYBACK starts held, and while it is held no checkpoint may exist. The guards'
            // checkpoint is recorded only after Give.
            if (StoryCheckpoints.At(keeper, ambushPlaced: true) is not null) return Say("    PAYBACK's talk or briefing is a checkpoint");
            keeper.Give();
            sawHere(placed: true);
            keeper.Complete("clear_the_bandit_camp", holdNext: true);
            // After the camp is cleared with the next step held, the gunslinger's entrance must
            // not be a checkpoint until Give.
            if (StoryCheckpoints.At(keeper, ambushPlaced: true) is not null) return Say("    the gunslinger's entrance is a checkpoint");
            keeper.Give();
            sawHere(placed: true);
            var leatherAndStone = new[] { StoryPoint.Leather, StoryPoint.Weaponsmith, StoryPoint.Balloon, StoryPoint.Home };
            var mills = new[] { StoryPoint.OldMill, StoryPoint.NewMill };
            // The checkpoints in their numbered order, with the ones numbered last moved to
            // where the story reaches them.
            var order = Enum.GetValues<StoryPoint>().Where(p => !leatherAndStone.Contains(p) && !mills.Contains(p) && p != StoryPoint.Shield).ToList();
            order.InsertRange(order.IndexOf(StoryPoint.Raid) + 1, leatherAndStone);
            order.InsertRange(order.IndexOf(StoryPoint.Cloth) + 1, mills);
            order.Insert(order.IndexOf(StoryPoint.Meal) + 1, StoryPoint.Shield);
            // The comparison is exact, so a missing, extra or reordered checkpoint fails, and the
            // printed list shows what was actually reached.
            if (!seen.SequenceEqual(order)) return Say("    the story reached " + string.Join(", ", seen));
            keeper.Complete("defeat_the_gunslinger", holdNext: false);
            keeper.Finish();
            // After the gunslinger is defeated and PAYBACK is finished, the story is over and no
            // checkpoint may remain.
            return StoryCheckpoints.At(keeper, ambushPlaced: true) is null || Say("    a checkpoint after the story");
        });

        // A new game belongs to no save: it saves into no file at all until its own first
        // autosave claims one, and a loaded game saves into the slot it was loaded from.
        failures += Check("A NEW GAME NEVER TOUCHES A GAME THAT IS SAVED: with one already in its slot, the new game owns no file, its first autosave claims the next free numbered slot - and the first game's file is byte for byte as it was, through every later autosave of either; every later autosave of a game goes into the same file, never a new one; LOAD GAME lists both, and CONTINUE takes the newest", () =>
            InASavesFolder(dir =>
            {
                // A GameSlot is tied to one saves folder. Begin marks a new game that owns no
                // file, and the first Write claims a numbered slot.
                var first = new GameSlot(dir);
                first.Begin();
                first.Write(SavedGame(1, Hour(1), 10));             // game 1's autosave - it has no slot ...
                string slot1 = Path.Combine(dir, "save_1.json");
                string slot2 = Path.Combine(dir, "save_2.json");
                if (first.SlotPath != slot1 || first.SlotName != "Save 1") return Say("    the first game's slot is " + first.SlotPath + " / " + first.SlotName);
                // These bytes are the baseline that every later write of either game must leave
                // untouched.
                byte[] before = File.ReadAllBytes(slot1);

                // Calling Begin again on the same GameSlot must drop its claim on save_1, and
                // SlotPath returns to null until the next Write.
                first.Begin();                                      // a new game
                if (first.SlotPath is not null) return Say("    a new game owns a file before it has saved");
                first.Write(SavedGame(2, Hour(2), 20));             // its first autosave
                if (first.SlotPath != slot2 || first.SlotName != "Save 2") return Say("    the second game's slot is " + first.SlotPath + " / " + first.SlotName);
                if (!File.ReadAllBytes(slot1).SequenceEqual(before)) return Say("    a new game's first autosave changed the first game's save");

                // A later autosave of game 2 must reuse save_2. The byte check shows save_1 is
                // still untouched.
                first.Write(SavedGame(2, Hour(3), 21));             // every later autosave of it
                if (!File.ReadAllBytes(slot1).SequenceEqual(before)) return Say("    the second game's later autosave changed the first game's save");

                // LOADED FROM a save and played on: the game goes back to that save's own file.
                var loaded = new GameSlot(dir);
                // The save was just written, so Read is expected to return it, and the
                // null-forgiving operator relies on that. Loaded with a numbered path makes that
                // file the game's slot.
                loaded.Loaded(SaveSystem.Read(slot1)!, slot1);      // LOAD GAME / CONTINUE
                loaded.Write(SavedGame(1, Hour(4), 11));
                first.Write(SavedGame(2, Hour(5), 22));

                // The names are sorted so the comparison does not depend on the order the file
                // system lists them in.
                var saved = Directory.GetFiles(dir, "save_*.json").Select(Path.GetFileName).Order().ToList();
                if (!saved.SequenceEqual(["save_1.json", "save_2.json"])) return Say("    the saves folder holds " + string.Join(", ", saved));
                // Coins 11 and 22 come from the last write of each game, so each file must hold
                // its own game's latest state.
                if (SaveSystem.Read(slot1)?.Player.Coins != 11 || SaveSystem.Read(slot2)?.Player.Coins != 22)
                    return Say("    an autosave did not go into its own game's slot");

                // LOAD GAME lists every save, the game played last first …
                var listed = SaveSystem.ListAll(dir);
                // save_2 was written last and with the later SavedAt (Hour(5) against Hour(4)), so
                // LOAD GAME must list it first.
                if (listed.Count != 2 || Path.GetFileName(listed[0].Item1) != "save_2.json" || Path.GetFileName(listed[1].Item1) != "save_1.json")
                    return Say("    LOAD GAME lists " + string.Join(", ", listed.Select(l => Path.GetFileName(l.Item1)!)));
                // … and CONTINUE takes the newest:
                loaded.Write(SavedGame(1, Hour(6), 12));
                return Path.GetFileName(SaveSystem.ListAll(dir)[0].Item1) == "save_1.json"
                    || Say("    CONTINUE does not take the game played last");
            }));

        // The slot's name is whatever its file is called: "save_12.json" is Save 12.
        failures += Check("A LOADED GAME KEEPS WRITING TO THE SLOT IT WAS LOADED FROM, not to a new one: a numbered save is its game's slot (named for its file), an online character's game owns none, and the save says which slot it is", () =>
            InASavesFolder(dir =>
            {
                // This save has no coins set and a different seed from save_2, so the two files
                // can be told apart.
                SaveSystem.Write(new SaveData { Name = "Save 1", Seed = 7, SavedAt = Hour(1) },
                                 Path.Combine(dir, "save_1.json"));
                SaveSystem.Write(SavedGame(2, Hour(2), 5), Path.Combine(dir, "save_2.json"));
                // The untouched save_2 must stay byte for byte the same through loading and
                // writing save_1.
                byte[] untouched = File.ReadAllBytes(Path.Combine(dir, "save_2.json"));

                var game = new GameSlot(dir);
                // Loading from a numbered file makes that file the slot, and its name comes from
                // the file: save_1.json gives "Save 1".
                game.Loaded(SaveSystem.Read(Path.Combine(dir, "save_1.json"))!, Path.Combine(dir, "save_1.json"));
                if (game.SlotPath != Path.Combine(dir, "save_1.json") || game.SlotName != "Save 1")
                    return Say("    loaded from save_1, the game saves to " + (game.SlotPath ?? "no file") + " / " + game.SlotName);

                // Writing must reuse save_1, so the folder still holds exactly two numbered files.
                game.Write(SavedGame(1, Hour(3), 33));
                if (Directory.GetFiles(dir, "save_*.json").Length != 2)
                    return Say("    a loaded game wrote a new slot instead of its own");
                var written = SaveSystem.Read(Path.Combine(dir, "save_1.json"));
                // The written data carries its slot's file name and display name as well as the
                // new coins.
                if (written is null || written.Slot != "save_1.json" || written.SlotName != "Save 1" || written.Player.Coins != 33)
                    return Say("    the loaded game's autosave is not in the slot it came from");
                if (!File.ReadAllBytes(Path.Combine(dir, "save_2.json")).SequenceEqual(untouched))
                    return Say("    loading and saving one game changed another");

                // The number and the name are the file's own, whatever they are:
                if (SaveSystem.SlotNameOf(Path.Combine(dir, "save_12.json"), "x") != "Save 12"
                    || SaveSystem.SlotNameOf(Path.Combine(dir, "elsewhere.json"), "Elsewhere") != "Elsewhere")
                    return Say("    a slot is not named for its file");

                // Loading with no path means the game owns no file, so SlotPath must stay null.
                var online = new GameSlot(dir);              // an online character
                online.Loaded(new SaveData { Name = "SomeAccount" }, null);
                return online.SlotPath is null || Say("    an online character's game owns a file");
            }));

        // The old autosave file and the testing snapshot are not slots: nothing is ever
        // written over either, and a game loaded from one claims a slot of its own.
        failures += Check("THE OLD AUTOSAVE FILE AND THE TESTING SNAPSHOT still load and are never written over: LOAD GAME lists the old autosave (CONTINUE takes it while it is the newest), the testing slot is not listed - and the game from either claims a slot of its own, even when the old autosave remembers another slot that is still there", () =>
            InASavesFolder(dir =>
            {
                SaveSystem.Write(new SaveData { Name = "Save 1", Seed = 7, SavedAt = Hour(1) },
                                 Path.Combine(dir, "save_1.json"));
                // The old autosave file remembers save_1 as its slot. The checks below prove that
                // remembered slot is ignored.
                SaveSystem.Write(new SaveData { Name = "AUTOSAVE - THE OVEN", Seed = 7, SavedAt = Hour(2),
                                                Slot = "save_1.json", SlotName = "Save 1" },
                                 SaveSystem.AutosavePath(dir));
                // The testing folder is created before the snapshot is written into it.
                Directory.CreateDirectory(SaveSystem.TestingDirectory(dir));
                string tested = StoryCheckpoints.FileOf(StoryPoint.Oven, dir);
                SaveSystem.Write(new SaveData { Name = "TESTING - THE OVEN", Seed = 7, SavedAt = Hour(3) }, tested);
                byte[] save1 = File.ReadAllBytes(Path.Combine(dir, "save_1.json"));
                byte[] autosave = File.ReadAllBytes(SaveSystem.AutosavePath(dir));
                // The baselines for all three files, none of which may change.
                byte[] tested06 = File.ReadAllBytes(tested);

                // The testing snapshot has the newest time (Hour(3)) but must not be listed at
                // all. The old autosave at Hour(2) comes before save_1 at Hour(1).
                var listed = SaveSystem.ListAll(dir).Select(s => Path.GetFileName(s.Item1)).ToList();
                if (!listed.SequenceEqual(["autosave.json", "save_1.json"]))
                    return Say("    listed " + string.Join(", ", listed) + " (the old autosave first, no testing snapshot)");
                if (!SaveSystem.AnyGame(dir)) return Say("    the old autosave is not a save game");

                var old = SaveSystem.Read(SaveSystem.AutosavePath(dir));
                if (old is null || old.Name != "AUTOSAVE - THE OVEN") return Say("    the old autosave no longer reads");
                var game = new GameSlot(dir);
                // Loading from the old autosave's path must not make it the slot, even though its
                // data names save_1.
                game.Loaded(old, SaveSystem.AutosavePath(dir));
                if (game.SlotPath is not null) return Say("    loaded from the old autosave, the game saves to " + game.SlotPath);
                game.Write(SavedGame(7, Hour(4), 1));
                // save_1 still exists, so the first free number is 2.
                if (Path.GetFileName(game.SlotPath) != "save_2.json") return Say("    the old autosave's game claimed " + game.SlotPath + ", not the next free slot");
                if (!File.ReadAllBytes(Path.Combine(dir, "save_1.json")).SequenceEqual(save1)) return Say("    the slot the old autosave remembered was written over");
                if (!File.ReadAllBytes(SaveSystem.AutosavePath(dir)).SequenceEqual(autosave)) return Say("    the old autosave was written");
                // The new save_2 at Hour(4) is now the newest, so it heads the list.
                if (Path.GetFileName(SaveSystem.ListAll(dir)[0].Item1) != "save_2.json") return Say("    CONTINUE does not take the game the old autosave became");

                var testing = new GameSlot(dir);
                // A testing snapshot loaded this way also owns no file. Its first write takes the
                // next free number, save_3.
                testing.Loaded(SaveSystem.Read(tested)!, tested);
                if (testing.SlotPath is not null) return Say("    a testing snapshot loaded saves over itself");
                testing.Write(SavedGame(8, Hour(5), 2));
                // && binds tighter than ||, so both the new slot and the unchanged snapshot must
                // hold, or Say runs.
                return Path.GetFileName(testing.SlotPath) == "save_3.json"
                       && File.ReadAllBytes(tested).SequenceEqual(tested06)   // the snapshot is never written to
                    || Say("    a game from a testing snapshot did not claim a slot of its own");
            }));

        // Nothing is pruned, replaced or half-written.
        failures += Check("NOTHING IS PRUNED, REPLACED OR HALF-WRITTEN: thirty games keep thirty slots (no cap), a claim takes the first FREE number and never replaces a file, a torn file left beside a save is neither listed nor in the way, a write that fails leaves the save that was there whole with no beside-file left, and two games claiming at once get two slots", () =>
            InASavesFolder(dir =>
            {
                // Each game begins and writes once, claiming save_1 through save_30 in turn.
                // Thirty distinct SlotPath values show no two games share a file.
                var games = new List<GameSlot>();
                for (int i = 1; i <= 30; i++)
                {
                    var g = new GameSlot(dir);
                    g.Begin();
                    g.Write(SavedGame(i, Hour(i), i));
                    games.Add(g);
                }
                var files = Directory.GetFiles(dir, "save_*.json");
                if (files.Length != 30 || games.Select(g => g.SlotPath).Distinct().Count() != 30)
                    return Say($"    thirty games left {files.Length} slots");
                if (SaveSystem.ListAll(dir).Count != 30) return Say("    LOAD GAME does not list all thirty");

                // A NEW GAME TAKES A FREE NUMBER OF ITS OWN, never a save's:
                string free = Path.Combine(dir, "save_5.json");
                // Deleting save_5 leaves a gap. The next claim must fill the gap rather than take
                // 31, and the list stays at thirty (30 − 1 + 1).
                File.Delete(free);
                var fresh = new GameSlot(dir);
                fresh.Begin();
                fresh.Write(SavedGame(99, Hour(40), 99));
                if (fresh.SlotPath != free || SaveSystem.Read(free)?.Player.Coins != 99)
                    return Say("    a new game claimed " + fresh.SlotPath + ", not the free save_5");

                // A torn file left beside a save is not a save, and the claim does not trip over it.
                File.WriteAllText(Path.Combine(dir, "save_31.json.tmp"), "{ torn");
                File.WriteAllText(Path.Combine(dir, "save_31.json.0123abcd.tmp"), "{ torn");
                if (SaveSystem.ListAll(dir).Count != 30)
                    return Say("    a beside-file is listed as a save");
                var after = new GameSlot(dir);
                after.Begin();
                after.Write(SavedGame(100, Hour(41), 100));
                if (Path.GetFileName(after.SlotPath) != "save_31.json")
                    return Say("    a torn file got in the way of claiming save_31 (" + after.SlotPath + ")");

                // THE CLAIM WRITES NEXT TO A SLOT AND TAKES IT WITH A MOVE THAT REFUSES TO
                // REPLACE - NOT by checking that the file is missing and then writing it,
                // which is not a claim: two games looking at the same slot between the check
                // and the write both believe it is free.
                string claim = Body(Source("Core", "SaveGame.cs"), "public static (string Path, string Name) ClaimSlot(");
                // Both lines are looked for verbatim: a move that refuses to overwrite, and an
                // IOException caught only when the target now exists.
                if (!claim.Contains("File.Move(beside, path, overwrite: false);", StringComparison.Ordinal)
                    || !claim.Contains("catch (IOException) when (File.Exists(path))", StringComparison.Ordinal))
                    return Say("    a slot claim can replace a file another game claimed a moment before");

                // AND A WRITE THAT FAILS LEAVES THE SAVE THAT WAS THERE, whole. On Windows a
                // write over a read-only file fails.
                string keep = Path.Combine(dir, "save_2.json");
                // Loading save_2 makes it this game's slot, so the write below targets the
                // read-only file.
                byte[] before = File.ReadAllBytes(keep);
                var adult = new GameSlot(dir);
                adult.Loaded(SaveSystem.Read(keep)!, keep);
                // The read-only attribute is cleared in finally whatever happens, so the file can
                // be read below and the folder can be deleted afterwards.
                File.SetAttributes(keep, FileAttributes.ReadOnly);
                bool failed = false;
                try { adult.Write(SavedGame(2, Hour(50), 500)); }
                catch (Exception) { failed = true; }
                finally { File.SetAttributes(keep, FileAttributes.Normal); }
                // The write is expected to throw. If it does not, the later checks would prove
                // nothing, so the check fails here.
                if (!failed) return Say("    a write over a read-only save did not fail");
                if (!File.ReadAllBytes(keep).SequenceEqual(before))
                    return Say("    a failed write left the save changed");
                // Any file starting with save_2.json and ending in .tmp counts as a leftover
                // beside-file.
                return !Directory.GetFiles(dir, "save_2.json*").Any(f => f.EndsWith(".tmp", StringComparison.Ordinal))
                    || Say("    a failed write left its beside-file");
            }));

        // Every way a game is saved goes through the one Autosave, and nothing but the
        // slot code names the old autosave file.
        failures += Check("EVERY WAY A GAME IS SAVED GOES INTO ITS OWN SLOT, and nothing writes the old autosave file: the ten minutes, a story checkpoint, a dungeon's door in and out, and QUIT TO DESKTOP / the close box / Alt+F4 all end in the one Autosave, which writes through the game's GameSlot; a loaded game is told its slot and a NEW GAME that it has none", () =>
        {
            // Line endings are made "\n" so the multi-line method text cut out below matches on
            // any checkout.
            string root = SourceRoot();
            string game = File.ReadAllText(Path.Combine(root, "Core", "Game.cs")).Replace("\r\n", "\n");
            string autosave = File.ReadAllText(Path.Combine(root, "Core", "GameAutosave.cs")).Replace("\r\n", "\n");

            // Each line must appear verbatim in GameAutosave.cs. Renaming or reshaping any of them
            // fails this check even if the behaviour is kept.
            foreach (var way in new[]
            {
                "if (point is { } reached && Autosave(StoryCheckpoints.Title(reached), reached)) { }",
                "Autosave($\"LEFT {way.ToUpperInvariant()}\")",
                "if (_autosaveIn <= 0f) Autosave(null);",
                "=> Autosave($\"ENTERING {feature.Blueprint.Name.ToUpperInvariant()}\");",
                "if (Autosave(\"QUIT\", quitting: true))",
            })
            {
                if (!autosave.Contains(way, StringComparison.Ordinal))
                    return Say("    a way of saving no longer goes through Autosave: " + way);
            }

            // Body cuts out the Autosave method from its signature to its closing brace, so the
            // two lines are looked for only inside it.
            string write = Body(autosave, "private bool Autosave(string? why, StoryPoint? checkpoint = null, bool quitting = false, bool manual = false)");
            if (!write.Contains("string where = _slot.Write(data);", StringComparison.Ordinal)
                || !write.Contains("CaptureCurrentGame(_slot.SlotName ?? \"Save\")", StringComparison.Ordinal))
                return Say("    the autosave does not write through the game's own slot");

            // Every source file is scanned except SaveGame.cs and any whose path contains
            // SelfTest. That exclusion also covers this file, which itself contains
            // "AutosavePath(".
            foreach (var file in Directory.EnumerateFiles(root, "*.cs", SearchOption.AllDirectories)
                         .Where(f => !f.Contains("SelfTest", StringComparison.Ordinal) && !f.EndsWith("SaveGame.cs", StringComparison.Ordinal)))
            {
                if (File.ReadAllText(file).Contains("AutosavePath(", StringComparison.Ordinal))
                    return Say("    " + Path.GetFileName(file) + " names the old autosave file");
            }

            // Neither field name may appear anywhere in Game.cs.
            if (game.Contains("_activeSavePath", StringComparison.Ordinal) || game.Contains("_activeSaveName", StringComparison.Ordinal))
                return Say("    the game still has a shared save path");

            // Begin and the spawn position are searched for only after the Loaded call. Begin must
            // fall between them, and a missing spawn line gives −1, which fails begun > spawned.
            // Searching from 0 when Loaded is absent avoids a negative start index, and loaded < 0
            // fails the check anyway.
            int loaded = game.IndexOf("_slot.Loaded(save, savePath);", StringComparison.Ordinal);
            int begun = game.IndexOf("_slot.Begin();", loaded < 0 ? 0 : loaded, StringComparison.Ordinal);
            int spawned = game.IndexOf("_player.Position = spawnAt;", loaded < 0 ? 0 : loaded, StringComparison.Ordinal);
            if (loaded < 0 || begun < loaded || begun > spawned)
                return Say("    a loaded game is not told its slot, or a NEW GAME is not told it owns none");

            // Both lines must be in GameAutosave.cs. The slot write is already checked inside
            // Autosave above, and here it is only checked to exist.
            return Has(autosave, "private void SaveOnQuit()") && Has(autosave, "string where = _slot.Write(data);")
                || Say("    the way out of the game does not save through the slot");
        });

        failures += Check("the testing slot keeps one snapshot a part, in story order, under saves/testing - found by its name, its number or its file (BW_TESTSAVE)", () =>
        {
            // With "x" as the saves folder, FileOf builds the snapshot path under that folder's
            // testing directory, and IsTesting must recognise it.
            string oven = StoryCheckpoints.FileOf(StoryPoint.Oven, "x");
            if (Path.GetFileName(oven) != "07_oven.json" || !SaveSystem.IsTesting(oven, "x"))
                return Say("    the oven's snapshot is " + oven);
            if (Path.GetFileName(StoryCheckpoints.FileOf(StoryPoint.Beach, "x")) != "01_beach.json"
                || Path.GetFileName(StoryCheckpoints.FileOf(StoryPoint.Flax, "x")) != "09_flax.json"
                || Path.GetFileName(StoryCheckpoints.FileOf(StoryPoint.Ambush, "x")) != "15_ambush.json")
                return Say("    the snapshots are not numbered in story order");

            // The oven must be found by its name in any case, by its number with or without the
            // leading zero, by its file's stem, and with surrounding spaces.
            ReadOnlySpan<string> names = ["oven", "OVEN", "07", "7", "07_oven", " oven "];
            foreach (var name in names)
            {
                if (StoryCheckpoints.Find(name) != StoryPoint.Oven)
                    return Say("    '" + name + "' did not find the oven");
            }
            // An unknown name and an empty string must both find nothing.
            return StoryCheckpoints.Find("the moon") is null && StoryCheckpoints.Find("") is null
                || Say("    a part was found for nothing");
        });

        failures += Check("a save taken on the road before the car stopped comes back as the road again from the yard; after it stopped, as the fight at its place", () =>
        {
            var keeper = new QuestKeeper();
            keeper.Start(Quests.BackOnYourFeet, holdFirst: true);
            keeper.Give();
            while (keeper.Objective?.Id == "harvest_flax") keeper.Advance("harvest_flax", false);
            while (keeper.Objective?.Id == "mill_the_flax") keeper.Advance("mill_the_flax", false);
            keeper.Complete("bring_wren_the_linen", holdNext: true);
            keeper.Give();
            // RestoredOnTheRoad's second argument is whether the car has stopped. Here, at the
            // errand's end with the car not stopped, the answer must be false.
            if (Journey.RestoredOnTheRoad(keeper, false)) return Say("    the errand's end was the road");
            keeper.Complete("sleep_in_the_big_bed", holdNext: true);
            keeper.Give();
            if (Journey.RestoredOnTheRoad(keeper, false)) return Say("    the wagon still to board was the road");
            keeper.Complete("board_the_wagon", holdNext: true);
            // Once the wagon is boarded, the save comes back as the road only while the car has
            // not stopped. With true passed for a stopped car, the answer must flip to false.
            if (!Journey.RestoredOnTheRoad(keeper, false)) return Say("    on the road, the save does not come back as the road");
            if (Journey.RestoredOnTheRoad(keeper, true)) return Say("    the car stopped, the save still comes back as the road");
            keeper.Give();
            // After Give hands over the fight, a stopped car must not come back as the road.
            return !Journey.RestoredOnTheRoad(keeper, true) || Say("    the fight at its place comes back as the road");
        });

        failures += Check("the game writes it: every ten minutes of play, a beat after each checkpoint (and its testing snapshot), at a dungeon's door before a step inside, once out of one - never inside one, dead or in the intro; and a game loaded keeps to its own slot", () =>
        {
            string root = SourceRoot();
            // These files are not newline-normalised, which works because every fact below is a
            // single line.
            string game = File.ReadAllText(Path.Combine(root, "Core", "Game.cs"));
            string autosave = File.ReadAllText(Path.Combine(root, "Core", "GameAutosave.cs"));
            string dungeon = File.ReadAllText(Path.Combine(root, "Entities", "DungeonKeeper.cs"));

            foreach (var fact in new[]
            {
                (game, "TickAutosave(dt);", "the autosave is not ticked"),
                (game, "_dungeons.Entering += AutosaveEnteringDungeon;", "a dungeon's door does not autosave"),
                (game, "_slot.Loaded(save, savePath);", "a loaded game does not keep to its own slot"),
                (game, "_slot.Begin();", "a new game is not told it owns no slot"),
                (game, "TryLoadTestSave();", "BW_TESTSAVE is not looked for at the title"),
                (autosave, "AutosaveRules.Refuses(_worldStarted, _intro is not null, _player.IsAlive, () => _dungeons.RefuseSave(_player) is not null, InWorldBossFight, _screen != Screen.None, quitting || manual)", "the autosave is taken where no save may be"),
                (autosave, "SaveSystem.Write(data, StoryCheckpoints.FileOf(part));", "the checkpoints are not kept for testing"),
                (autosave, "if (inside is null && _insideLastTick is { } left) _leftDungeon = left;", "leaving a dungeon does not autosave"),
            })
            {
                // Each fact is a file's text, the exact line it must contain, and the message
                // printed if it does not.
                if (!fact.Item1.Contains(fact.Item2, StringComparison.Ordinal))
                    return Say($"    {fact.Item3}: '{fact.Item2}' is gone");
            }

            // The door's autosave is asked for before the player is inside.
            int enter = dungeon.IndexOf("public void Enter(DungeonFeature feature, Player player)", StringComparison.Ordinal);
            // Math.Max keeps the start index from being −1 when Enter is not found, since a
            // negative start index throws. The enter >= 0 test then fails the check.
            int entering = dungeon.IndexOf("if (Inside is null) Entering?.Invoke(feature);", Math.Max(enter, 0), StringComparison.Ordinal);
            int inside = dungeon.IndexOf("Inside = feature;", Math.Max(enter, 0), StringComparison.Ordinal);
            // Inside a single Enter, the Entering event must be raised before Inside is set, so
            // the door autosave happens before the player counts as inside.
            return enter >= 0 && entering > enter && entering < inside
                || Say("    the door's autosave comes after the player is inside");
        });

        return failures;
    }

    /// <summary>
    /// The folder name carries the process id and eight hex digits of a new GUID, so runs and
    /// checks do not share a folder. The finally block deletes it whether the body returns true,
    /// returns false or throws.
    /// </summary>
    private static bool InASavesFolder(Func<string, bool> body)
    {
        string root = Path.Combine(Path.GetTempPath(), $"bw_slots_{Environment.ProcessId}_{Guid.NewGuid().ToString("N")[..8]}");
        Directory.CreateDirectory(root);
        try { return body(root); }
        finally
        {
            // Clearing attributes first lets a file left read-only by a check be deleted.
            foreach (var f in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories))
                File.SetAttributes(f, FileAttributes.Normal);           // read-only files cannot be deleted
            Directory.Delete(root, recursive: true);
        }
    }

    /// <summary>
    /// n counts minutes after a fixed base time, so a larger n always gives a later SavedAt. That
    /// is all the ordering checks need.
    /// </summary>
    private static DateTime Hour(int n) => new DateTime(2026, 10, 10, 8, 0, 0).AddMinutes(n);

    /// <summary>
    /// The nested initializer sets Coins on the Player that SaveData already holds rather than
    /// making a new one. Coins serves as a marker for which write landed in which file.
    /// </summary>
    private static SaveData SavedGame(int seed, DateTime savedAt, int coins) =>
        new SaveData { Name = "x", Seed = seed, SavedAt = savedAt, Player = { Coins = coins } };

    /// <summary>
    /// A source file of the game, read as text with its line endings made "\n" - empty if it
    /// is not there.
    /// </summary>
    private static string Source(params string[] path)
    {
        // If the source tree is not found, the empty string makes any check that looks for text in
        // it fail.
        string file = Path.Combine([SourceRoot(), .. path]);
        return File.Exists(file) ? File.ReadAllText(file).Replace("\r\n", "\n") : "";
    }
    private static bool Has(string text, String what) => text.Contains(what, StringComparison.Ordinal);

    /// <summary>The text of one method, from its signature to its closing brace.</summary>
    private static string Body(string text, string header)
    {
        // Counting starts at the first '{' after the header. For text "void F() { if (a) { b(); }
        // }", depth goes 1, 2, 1, 0, and the slice ends at the last brace. With no header, or no
        // brace after it, the result is an empty string.
        int at = text.IndexOf(header, StringComparison.Ordinal);
        if (at < 0)
            return "";
        int open = text.IndexOf('{', at);
        int depth = 0;
        for (int i = open; open >= 0 && i < text.Length; i++)
        {
            if (text[i] == '{') depth++;
            else if (text[i] == '}') { if (--depth == 0) { return text[at..(i + 1)]; } }
        }

        return "";
    }

    /// <summary>The game's own source folder.</summary>
    private static string SourceRoot()
    {
        // Walks up from the build output folder until one holds the solution file, then points
        // into the source folder below it. If none is found, the path is relative to the current
        // folder.
        var folder = new DirectoryInfo(AppContext.BaseDirectory);
        while (folder is not null && !File.Exists(Path.Combine(folder.FullName, "Belnozo.slnx")))
            folder = folder.Parent;

        return Path.Combine(folder?.FullName ?? ".", "src", "Belnozo");
    }

    private static bool Say(string why)
    {
        // Prints the reason under the check's line and returns false, so `ok || Say(...)` yields
        // false exactly when ok is false.
        Console.WriteLine(why);
        return false;
    }

    /// <summary>
    /// A check that throws counts as a failure. The first stack frame inside Belnozo is printed
    /// so the failing call can be found.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try
        {
            ok = test();
        }
        catch (Exception ex)
        {
            ok = false;
            Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message);
            // Only the first stack line that mentions the game's namespace is printed, which
            // points at the game's own failing call rather than a library frame.
            var frame = (ex.StackTrace ?? "").Split(Environment.NewLine)
                                             .FirstOrDefault(f => f.Contains("Belnozo"))?.Trim();
            if (frame is not null) { Console.WriteLine("    " + frame); }
        }
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        // Returns 1 for a failure and 0 for a pass, which Run adds into its total.
        return ok ? 0 : 1;
    }
}
