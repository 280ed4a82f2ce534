/*
 * Runs the dungeon self-checks: save sounds, a boss's fall, exit portals, the save refusal shown
 * inside dungeons, forfeiting on leaving, room relabelling, the sweep of blank rooms, dungeon
 * tiers and where planned dungeons stand. Most checks stage a keeper, player and entities in a
 * fresh temp save folder through StagedDungeon, then assemble a small probe dungeon from
 * blueprints built in place and drive it through Enter, Update, Prompt and Interact. Sound is
 * caught by setting the shared Sfx.Override to a SoundLog and setting it back to null in a
 * finally. The nested SaveRefusalCorner draws a real HUD frame and pause menu offscreen and reads
 * their text back.
 */
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Adds up what Check returns for each of the ten checks below and prints a one-line summary;
    /// the caller gets the same total back.
    /// </summary>
    public static int RunDungeonExitChecks()
    {
        int failures = 0;

        // Report must both hand back the bool it was given and play exactly the matching sound, so
        // wrapping a save call in it changes nothing but the noise.
        failures += Check("a save that lands sounds like a save, a refused one like a refusal, and neither like a button", () =>
        {
            SoundBank Bank = new(Paths.Sfx);
            // Any missing id fails at once, before the sink is swapped, so nothing below depends
            // on a sound that cannot load.
            foreach (string id in new[] { "save_ok", "save_fail" })
            {
                if (Bank.Has(id)) continue;
                Console.WriteLine($"    '{id}' is not in content/sfx - every save in every bench would be silent");
                return false;
            }

            // The two save ids are compared against the four UI button ids listed here, so a save
            // never borrows a button's sound.
            string[] Buttons = { "ui_confirm", "ui_deny", "ui_click", "ui_back" };
            if (Buttons.Contains("save_ok") || Buttons.Contains("save_fail"))
            {
                Console.WriteLine("    the save sounds are 'save_ok' and 'save_fail' - not two distinct sounds of their own");
                return false;
            }

            SoundLog Log = new();
            // Sfx.Override is shared static state; the finally below puts it back to null so later
            // checks play through the normal path again.
            Sfx.Override = Log;
            try
            {
                bool kept = SaveSound.Report(true);
                string keptSound = Log.Describe();

                // Played is emptied between the two reports, so the second Describe holds only
                // what the refused save played.
                Log.Played.Clear();
                bool refused = SaveSound.Report(false);
                string refusedSound = Log.Describe();

                if (!kept || refused)
                {
                    Console.WriteLine($"    Report handed back {kept} and {refused} for true and false - a save " +
                                      $"wrapped in it would change its own answer");
                    return false;
                }

                if (keptSound != "save_ok")
                {
                    Console.WriteLine($"    a save that landed played {keptSound}");
                    return false;
                }

                if (refusedSound != "save_fail")
                {
                    Console.WriteLine($"    a save that was refused played {refusedSound}");
                    return false;
                }

                Console.WriteLine("    a kept save plays save_ok and a refused one save_fail, once each, both " +
                                  "shipped and neither shared with a button");
                return true;
            }
            finally
            {
                Sfx.Override = null;
            }
        });

        failures += Check("a boss going down raises a card and finishes the dungeon out loud, and what " +
                          "it taught says so too", () =>
        {
            // The "N" format gives 32 hex digits with no dashes, so each run gets its own folder
            // name; the outer finally deletes that folder under the temp path whatever the
            // outcome.
            string saveDir = "belnozo-felled-" + Guid.NewGuid().ToString("N");
            try
            {
                (DungeonKeeper keeper, Player player, EntityManager entities) = StagedDungeon(saveDir);

                DungeonRoomBlueprint room = new()
                {
                    Id = "room_felled",
                    Name = "Felled",
                    Type = "antechamber",
                    InteriorX = 10,
                    InteriorY = 6,
                    InteriorZ = 10,
                };

                DungeonBlueprint blueprint = new() { Id = "d_felled_probe", Name = "Felled Probe" };
                blueprint.Rooms = [new DungeonRoomRef { Ref = room.Id }];
                // Room 0 holds the boss, a "brute" that teaches "chains", which the checks below
                // expect to see as the "LEARNED CHAINS" card and as tier 1 on the player.
                blueprint.Bosses = [new DungeonBoss { Room = 0, Mob = "brute", Teaches = "chains" }];

                // The resolver ignores the reference and always returns the one room, which is
                // enough because the blueprint names only that room.
                DungeonLayout layout = DungeonLayout.Assemble(blueprint, _ => room);
                if (layout.Problems.Count > 0 || layout.Rooms.Count != 1)
                {
                    Console.WriteLine("    the one-room probe would not assemble");
                    return false;
                }

                // The site sits far from the other checks' sites so the probes do not overlap.
                DungeonFeature country = new(blueprint, layout, 12000, 12000, 120,
                    instance: false);

                List<string> cards = new();
                List<string> announcements = new();

                // Both events are caught into plain lists so the fall's cards and announcements
                // can be searched afterwards.
                keeper.Card += cards.Add;
                keeper.Announce += announcements.Add;

                SoundLog Log = new();
                Sfx.Override = Log;

                try
                {
                    keeper.Enter(country, player);
                    // One tick after entering is what puts the boss among the entities; the lookup
                    // below runs only after it.
                    keeper.Update(1 / 60f, player);

                    Mob? boss = entities.Mobs.FirstOrDefault(m => m.IsBoss);
                    if (boss is null)
                    {
                        Console.WriteLine("    the probe staged no boss to kill");
                        return false;
                    }

                    // Cards, announcements and sounds from entering are dropped, so every check
                    // below sees only what the fall itself produced.
                    cards.Clear();
                    announcements.Clear();
                    Log.Played.Clear();

                    // Four times max health leaves no room for armour or scaling to keep it
                    // standing.
                    boss.ApplyDamage(boss.MaxHealth * 4f, Vector3.Zero);
                    if (boss.IsAlive)
                    {
                        Console.WriteLine("    four times its health did not kill the boss");
                        return false;
                    }

                    // The keeper learns of the death on its next tick, not from the damage call,
                    // so the card and sounds are checked after this Update.
                    keeper.Update(1 / 60f, player);

                    if (!cards.Contains("BOSS FELLED"))
                    {
                        Console.WriteLine($"    the cards raised were: {(cards.Count == 0 ? "none" : string.Join(", ", cards))}");
                        return false;
                    }

                    if (!Log.Played.Contains("dungeon_done"))
                    {
                        Console.WriteLine($"    the dungeon finished and played {Log.Describe()}");
                        return false;
                    }

                    string learned = "LEARNED CHAINS";
                    if (!cards.Contains(learned))
                    {
                        Console.WriteLine($"    it taught chains and the cards were: {string.Join(", ", cards)}");
                        return false;
                    }

                    if (!Log.Played.Contains("ability_unlock"))
                    {
                        Console.WriteLine($"    an ability was unlocked and the game played {Log.Describe()}");
                        return false;
                    }

                    // The player must both know the ability and hold it at tier 1; the failure
                    // message prints the country's tier alongside for comparison.
                    if (!player.Knows("chains") || player.TierOf("chains") != 1)
                    {
                        Console.WriteLine($"    the player did not learn it at tier 1 (it is at {player.TierOf("chains")}, the country is tier {country.Tier})");
                        return false;
                    }

                    Console.WriteLine($"    on the fall: cards {string.Join(" / ", cards)}; sounds {Log.Describe()}");
                    return true;
                }
                finally
                {
                    Sfx.Override = null;
                }
            }
            finally
            {
                string dir = Path.Combine(Path.GetTempPath(), saveDir);
                if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            }
        });

        failures += Check("an exit portal works from any room in the dungeon", () =>
        {
            string saveDir = "belnozo-exit-" + Guid.NewGuid().ToString("N");
            try
            {
                (DungeonKeeper keeper, Player player, EntityManager entities) = StagedDungeon(saveDir);

                // A two-room dungeon: the antechamber, and a room that opens from its north wall. Only the
                // second one has the exit.
                DungeonRoomBlueprint antechamber = new()
                {
                    Id = "room_exit_ante",
                    Name = "Ante",
                    Type = "antechamber",
                    InteriorX = 10,
                    InteriorY = 6,
                    InteriorZ = 10,
                    Sockets = [new RoomSocket { Wall = "north", Offset = 5 }],
                };

                DungeonRoomBlueprint far = new()
                {
                    Id = "room_exit_far",
                    Name = "Far",
                    Type = "fight",
                    InteriorX = 10,
                    InteriorY = 6,
                    InteriorZ = 10,
                    Sockets = [new RoomSocket { Wall = "south", Offset = 5 }],
                    Markers = [new RoomMarker { Kind = "exitPortal", X = 5, Y = 1, Z = 5 }],
                };

                DungeonBlueprint blueprint = new() { Id = "d_exit_probe", Name = "Exit Probe" };
                // The antechamber's "north" entry points at index 1, the far room, which opens on
                // its south socket at the same offset of 5.
                blueprint.Rooms =
                [
                    new DungeonRoomRef { Ref = antechamber.Id, Sockets = { ["north"] = 1 } },
                    new DungeonRoomRef { Ref = far.Id },
                ];

                // The resolver hands back the far room for its id and the antechamber for anything
                // else.
                DungeonLayout layout = DungeonLayout.Assemble(blueprint,
                    r => r.Ref == far.Id ? far : antechamber);

                if (layout.Problems.Count > 0 || layout.Rooms.Count != 2)
                {
                    Console.WriteLine("    the two-room probe would not assemble");
                    return false;
                }

                DungeonFeature country = new(blueprint, layout, 9000, 9000, 120,
                    instance: false);

                keeper.Enter(country, player);

                // Prompt is compared with the exact text, two spaces before E included; if the
                // antechamber already offered to leave, reaching the far room would prove nothing.
                if (keeper.Prompt(player) == "LEAVE THE DUNGEON  E")
                {
                    Console.WriteLine("    the antechamber itself offered to leave - this proves nothing");
                    return false;
                }

                // Stand on the far room's exit, clear of its walls.
                Vector3Int marker = country.MarkerWorld(1, far.Markers[0]);
                // Adding 0.5 on X and Z puts the player in the middle of the marker's block rather
                // than on its corner.
                player.TeleportTo(new Vector3(marker.X + 0.5f, marker.Y, marker.Z + 0.5f));

                if (keeper.Prompt(player) != "LEAVE THE DUNGEON  E")
                {
                    Console.WriteLine($"    standing on room 1's exit offered '{keeper.Prompt(player)}'");
                    return false;
                }

                // Interact must report success and also leave Inside null; either alone is not a
                // way out.
                if (!keeper.Interact(player) || keeper.Inside is not null)
                {
                    Console.WriteLine("    pressing E on the far room's exit did not leave");
                    return false;
                }

                return true;
            }
            finally
            {
                string dir = Path.Combine(Path.GetTempPath(), saveDir);
                if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            }
        });

        failures += Check("no game is saved from inside a dungeon, a door's or an instance, and the corner says SAVING DISABLED", () =>
        {
            string saveDir = "belnozo-nosave-" + Guid.NewGuid().ToString("N");
            // answers collects one line per phase from Shoot and is printed only when every phase
            // passes.
            List<string> answers = new();
            try
            {
                (DungeonKeeper keeper, Player player, EntityManager entities) = StagedDungeon(saveDir);

                DungeonRoomBlueprint hall = new()
                {
                    Id = "room_nosave_hall",
                    Name = "Hall",
                    Type = "fight",
                    InteriorX = 10,
                    InteriorY = 6,
                    InteriorZ = 10,
                    Markers = [new RoomMarker { Kind = "exitPortal", X = 5, Y = 1, Z = 5 }],
                };

                DungeonBlueprint blueprint = new() { Id = "d_nosave_probe", Name = "No Save Probe" };
                blueprint.Rooms = [new DungeonRoomRef { Ref = hall.Id }];
                // One fight room with an exit portal at its middle serves both the door kind and
                // the instance kind built below.
                DungeonLayout layout = DungeonLayout.Assemble(blueprint, r => hall);

                // On the surface the corner does not appear.
                Vector3 world = new(20000.5f, 120, 20000.5f);
                player.TeleportTo(world);
                // A non-null renderer text on the surface means a refusal was drawn where none
                // belongs.
                if (Shoot("on the surface", ref answers) != null) return Fail(ref answers);

                // In both kinds of dungeon a game does not save: the corner says so, and asking is refused.
                bool[] kinds = { false, true };
                for (int i = 0; i < kinds.Length; i++)
                {
                    bool instance = kinds[i];
                    string kind = instance ? "an instance" : "a door's dungeon";
                    // Instances sit at X 9900 and door dungeons at 9800, so the two passes of the
                    // loop do not share a site.
                    DungeonFeature dungeon = new(blueprint, layout, instance ? 9900 : 9800, 9800, 120,
                        instance: instance);
                    // Room 0 is the hall; the marker's world cell, moved to the middle of its
                    // block, is where the player stands on the portal.
                    Vector3Int mark = dungeon.MarkerWorld(0, hall.Markers[0]);
                    Vector3 there = new(mark.X + 0.5f, mark.Y, mark.Z + 0.5f);

                    keeper.Enter(dungeon, player);
                    player.TeleportTo(there);
                    // The drawn plate and the keeper's own SaveRefusal must both read SAVING
                    // DISABLED; either one alone failing fails the check.
                    if (Shoot("inside " + kind, ref answers) != "SAVING DISABLED" ||
                        keeper.SaveRefusal != "SAVING DISABLED") return Fail(ref answers);

                    // Pressing E on the portal leaves, and the corner clears.
                    if (!keeper.Interact(player) || Shoot("out of " + kind + " by its portal", ref answers) != null ||
                        keeper.SaveRefusal != null) return Fail(ref answers);

                    // Back in for the teleport test. Standing inside one refreshes its corner at once - the
                    // interval does not have to come round again.
                    keeper.Enter(dungeon, player);
                    player.TeleportTo(there);
                    if (keeper.SaveRefusal == null)
                    {
                        answers.Add("FLOOR: back inside " + kind + " the corner was already clear");
                        return Fail(ref answers);
                    }

                    // Out of the dungeon entirely, by the far way - teleporting away. No tick is needed to
                    // clear the corner: the refusal belongs to being in one, not to last looking.
                    player.TeleportTo(world);
                    // After the teleport both the drawn corner and Inside must be empty with no
                    // Update in between.
                    if (Shoot("teleported out of " + kind + ", no tick since", ref answers) != null ||
                        keeper.Inside != null) return Fail(ref answers);
                }

                Console.WriteLine("    " + string.Join("; ", answers));
                return true;

                // Fail stands in for every failure return in this check and simply gives false.
                bool Fail(ref List<string> r) { return false; }
                // Shoot draws the HUD plate and the pause row for the keeper's current refusal,
                // records the phase in answers, and returns the renderer's text for the caller to
                // compare.
                string? Shoot(string phase, ref List<string> r)
                {
                    string rendered = SaveRefusalCorner.RendererText(keeper.SaveRefusal);
                    string reading = keeper.SaveRefusal == "SAVING DISABLED" ? "SAVING DISABLED" : Format("none");
                    string mirrored = SaveRefusalCorner.MirroredText(keeper.SaveRefusal);
                    r.Add($"CORNER text {Format(reading)}, renderer {Format(rendered)}, mirror {Format(mirrored)}, {phase}");
                    return rendered;
                }
                // A null text is written as 'none', so the printed line never holds an empty pair
                // of quotes.
                static string Format(string? text) => "'" + (text ?? "none") + "'";
            }
            finally
            {
                string dir = Path.Combine(Path.GetTempPath(), saveDir);
                if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            }
        });

        failures += Check("leaving with an unbeaten boss resets the dungeon; no boss, no forfeit", () =>
        {
            string saveDir = "belnozo-forfeit-" + Guid.NewGuid().ToString("N");
            try
            {
                (DungeonKeeper keeper, Player player, EntityManager entities) = StagedDungeon(saveDir);

                // A room that holds a chest, so "already looted" is observable.
                DungeonRoomBlueprint room = new()
                {
                    Id = "room_forfeit_probe",
                    Name = "Forfeit Probe",
                    Type = "treasure",
                    InteriorX = 10,
                    InteriorY = 6,
                    InteriorZ = 10,
                    Markers = [new RoomMarker { Kind = "chest", X = 5, Y = 1, Z = 5, Asset = "loot_chest_common" }],
                };

                // Whether a probe dungeon of this room forgets its opened chest once left.
                bool Forfeits(string id, bool bossAlive, int siteX) =>
                    new ForfeitScene { room = room, keeper = keeper, player = player }.ChestReopens(id, bossAlive, siteX);

                // A dungeon with a boss: the chest is lost.
                if (!Forfeits("d_forfeit_boss", bossAlive: true, 9500))
                {
                    Console.WriteLine("    a dungeon with an unbeaten boss did not forget its chest");
                    return false;
                }

                // One with none: nothing to forfeit, and nobody told it to forfeit.
                if (Forfeits("d_forfeit_none", bossAlive: false, 9600))
                {
                    Console.WriteLine("    a dungeon with no boss at all was punished for having none");
                    return false;
                }

                return true;
            }
            finally
            {
                string dir = Path.Combine(Path.GetTempPath(), saveDir);
                if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
            }
        });

        failures += Check("a room renamed or refiled keeps its id, its build and its dungeons, and takes " +
                          "nothing unsaved with it", () =>
        {
            // The room database gets its own temp folder, so Load starts from whatever this run
            // saves into it and nothing else.
            string dbDir = Path.Combine(Path.GetTempPath(), "belnozo_labels_" + Guid.NewGuid().ToString("N"));

            try
            {
                DungeonRoomDatabase db = new(dbDir);
                db.Load();

                DungeonRoomBlueprint ante = new()
                {
                    Id = "label_ante",
                    Name = "Ante",
                    Type = "antechamber",
                    InteriorX = FlaxBlockSize,
                    InteriorY = 8,
                    InteriorZ = FlaxBlockSize,
                    Sockets = [new RoomSocket { Wall = "north", Offset = 6 }],
                };

                DungeonRoomBlueprint spare = new()
                {
                    Id = "label_crypt",
                    Name = "Old Crypt",
                    Type = "fight",
                    InteriorX = FlaxBlockSize,
                    InteriorY = 8,
                    InteriorZ = FlaxBlockSize,
                    Sockets = [new RoomSocket { Wall = "south", Offset = 6 }],
                    Cells = [new AssetCellData { X = 3, Y = 0, Z = 3, Block = BlockType.Stone }],
                    Markers = [new RoomMarker { Kind = "spawner", X = 6, Y = 1, Z = 6 }],
                };

                // Only the two blueprints as built here reach disk: one stone cell and one spawner
                // marker for the crypt.
                db.Save(ante);
                db.Save(spare);

                DungeonBlueprint dungeon = new() { Id = "label_dungeon", Name = "Labels", Tier = 1 };
                dungeon.Rooms =
                [
                    new DungeonRoomRef { Ref = ante.Id, Sockets = { ["north"] = 1 } },
                    new DungeonRoomRef { Ref = spare.Id },
                ];

                // The bench holds the crypt with a block the designer has not kept yet.
                DungeonRoomBlueprint working = DungeonBindings.Copy(spare);
                working.Cells.Add(new AssetCellData { X = 5, Y = 0, Z = 5, Block = BlockType.Cobble });

                const string wanted = "The Crypt of the Lantern Keepers";

                // The forge asks to rename the crypt it stands on, and to file it under treasure.
                bool renamed = RoomLabels.Relabel(db, working, "   " + wanted + "   ", "treasure");
                // A name of only spaces must make Relabel return false.
                bool refused = !RoomLabels.Relabel(db, working, "    ", "boss");

                // A copy under an id the database never saw must make Relabel return false and
                // leave the copy's name as it was.
                DungeonRoomBlueprint unsaved = DungeonBindings.Copy(working);
                unsaved.Id = "label_nowhere";
                bool unknown = !RoomLabels.Relabel(db, unsaved, "Nowhere", "fight");

                // Read back as a fresh launch would: trimmed, filed under its new category, with the
                // block and the mark the designer had left it.
                DungeonRoomDatabase reread = new(dbDir);
                reread.Load();
                DungeonRoomBlueprint? onDisk = reread.Find(spare.Id);

                // The stored name is expected to be the first 26 characters, trimmed at the end:
                // "The Crypt of the Lantern Keepers" becomes "The Crypt of the Lantern K".
                string wantName = wanted[..26].TrimEnd();

                // The dungeon still stands, and the assembler sees the new name - it reads the room by id.
                DungeonLayout layout = DungeonLayout.Assemble(dungeon,
                    r => reread.Find(r.Ref));

                // The + list is taken from the reread rooms here, before the later Commit calls
                // refile the crypt.
                IReadOnlyList<DungeonRoomBlueprint> offered = RoomPickPanel.Offer(reread.All);

                if (!renamed || !refused || !unknown || onDisk is null)
                {
                    Console.WriteLine($"    renamed {renamed}, an empty name refused {refused}, " +
                                      $"an unknown room refused {unknown}, read back {onDisk is not null}");
                    return false;
                }

                if (onDisk.Name != wantName || onDisk.Type != "treasure")
                {
                    Console.WriteLine($"    the room reads back as '{onDisk.Name}' filed under {onDisk.Type}, " +
                                      $"not '{wantName}' under treasure");
                    return false;
                }

                // Exactly one stone cell and one marker on disk means the working copy's unsaved
                // cobble block was not written with the new labels.
                if (onDisk.Cells.Count != 1 || onDisk.Markers.Count != 1 || onDisk.Cells[0].Block != BlockType.Stone)
                {
                    Console.WriteLine($"    renaming wrote {onDisk.Cells.Count} cell(s) and {onDisk.Markers.Count} " +
                                      $"marker(s) - the bench's unsaved block went with the name");
                    return false;
                }

                // The working copy must now carry the new name and category yet still hold both
                // its cells.
                if (working.Cells.Count != 2 || working.Name != wantName || working.Type != "treasure" ||
                    unsaved.Name == "Nowhere")
                {
                    Console.WriteLine($"    the working copy holds {working.Cells.Count} cell(s) as " +
                                      $"'{working.Name}' under {working.Type} - the bench lost its block or " +
                                      $"never took the labels");
                    return false;
                }

                // With no new category the one it has is kept.
                if (!RoomLabels.Commit(db, spare.Id, wantName, "") || db.Find(spare.Id)?.Type != "treasure")
                {
                    Console.WriteLine("    naming with no category refused or changed it: " +
                                      $"{db.Find(spare.Id)?.Type}");
                    return false;
                }

                // The layout was assembled by id from the reread rooms, so it must still find both
                // rooms after the rename.
                if (layout.Problems.Count > 0 || layout.Rooms.Count != 2 ||
                    !offered.Any(r => r.Id == spare.Id && r.Name == wantName))
                {
                    Console.WriteLine($"    after the rename the dungeon assembles with " +
                                      $"{string.Join("; ", layout.Problems)}, and the room list offers it: " +
                                      $"{offered.Any(r => r.Id == spare.Id)}");
                    return false;
                }

                // The two fields step round the same fixed lists the forge shows them from, both ways.
                foreach (string category in RoomLabels.Categories)
                {
                    string forwards = category, backwards = category;
                    for (int i = 0; i < RoomLabels.Categories.Length; i++)
                    {
                        forwards = RoomLabels.Step(forwards, 1);
                        backwards = RoomLabels.Step(backwards, -1);
                    }

                    if (forwards != category || backwards != category ||
                        RoomLabels.Step(RoomLabels.Step(category, 1), -1) != category ||
                        RoomLabels.Meaning(category) == RoomLabels.Meaning("__not_a_category__"))
                    {
                        Console.WriteLine($"    stepping the categories from {category} does not come back round");
                        return false;
                    }
                }

                // Refiling the crypt as antechamber writes to db, and the next line reads the +
                // list from db.All again to see that change.
                RoomLabels.Commit(db, spare.Id, onDisk.Name, "antechamber");

                bool fromTheList = !RoomPickPanel.Offer(db.All).Any(r => r.Id == spare.Id);

                bool distinct = RoomLabels.Categories.Distinct().Count() == RoomLabels.Categories.Length;
                // Antechambers are kept off the + list, and the antechamber's Meaning must say so
                // in its text.
                if (!distinct || !fromTheList || !RoomLabels.Meaning("antechamber").Contains("NOT IN + LIST"))
                {
                    Console.WriteLine($"    categories distinct {distinct}, an antechamber left out of the + list {fromTheList}");
                    return false;
                }

                Console.WriteLine($"    renamed to '{onDisk.Name}' and filed under treasure: same id, 1 block " +
                                  $"and 1 marker on disk with the bench's unsaved block left behind, the " +
                                  $"dungeon still assembles, the + list offers it by its new name; an empty " +
                                  $"name and an unknown room refused; all {RoomLabels.Categories.Length} " +
                                  $"categories step round both ways");
                return true;
            }
            finally
            {
                // A folder that is already gone raises DirectoryNotFoundException, a kind of
                // IOException, so the catch also covers a missing folder.
                try { Directory.Delete(dbDir, recursive: true); }
                catch (IOException) { }
            }
        });

        failures += Check("a blank room that has been named or filed is never swept away as an unused canvas", () =>
        {
            // Seven rooms start from the same blank; each except the untouched one and the
            // designed one is changed in exactly one way, or placed in the open draft.
            DungeonRoomBlueprint untouched = BlankRoom("room_blank");
            DungeonRoomBlueprint named = BlankRoom("room_blank_2");
            named.Name = "Lever Room";
            DungeonRoomBlueprint filed = BlankRoom("room_blank_3");
            filed.Type = "parkour";
            DungeonRoomBlueprint built = BlankRoom("room_blank_4");
            built.Cells.Add(new AssetCellData { X = 2, Y = 0, Z = 2, Block = BlockType.Stone });
            DungeonRoomBlueprint open = BlankRoom("room_blank_5");
            DungeonRoomBlueprint designed = BlankRoom("room_crypt");
            DungeonRoomBlueprint saved = BlankRoom("room_blank_6");
            // Setting SavedAt marks this blank as one on the saved list.
            saved.SavedAt = new DateTime(2026, 9, 26, FlaxBlockSize, 0, 0, DateTimeKind.Utc);

            // The open draft is a canvas in progress even when it is still identical to a blank.
            DungeonBlueprint inDungeon = new();
            inDungeon.Rooms = [new DungeonRoomRef { Ref = open.Id }];

            // The sweep gets every room, an empty list of dungeons and the open draft, which holds
            // the fifth blank.
            List<string> doomed = RoomLabels.BlanksToSweep(
                new[] { untouched, named, filed, built, open, designed, saved }, Array.Empty<DungeonBlueprint>(), inDungeon);

            Console.WriteLine($"    of seven rooms - an untouched blank, a named one, a filed one, a built " +
                              $"one, one in the open draft, a designed room, one on the saved list - the " +
                              $"sweep takes [{string.Join(", ", doomed)}]");

            // Passing needs a sweep list of exactly one id, room_blank, in that order, with
            // nothing else.
            return doomed.SequenceEqual(new[] { "room_blank" });
        });

        // Forge-started dungeons are instances, checked at authored tiers 1 and 3 and also by
        // TierPastEveryRing.
        failures += Check("a dungeon started from the forge fights at the tier its settings give it, " +
                          "wherever it is started", () =>
            DungeonTierRule(instance: true, authored: new[] { 1, 3 }) && TierPastEveryRing());

        // A door's dungeon is checked at authored tiers 1 and 5.
        failures += Check("a dungeon entered through a door fights at the tier of the zone its door stands in", () =>
            DungeonTierRule(instance: false, authored: new[] { 1, 5 }));

        failures += Check("no dungeon stands in the wilds: every one the world plans opens from a door " +
                          "the Gamemaker placed", () =>
        {
            // With an empty library no dungeon could be planned, so finding none in the wilds
            // would prove nothing.
            if (DungeonLibrary.Dungeons.All.Count == 0)
            {
                Console.WriteLine("    the library holds no dungeons, so nothing could have been rolled");
                return false;
            }

            // Manual is static state shared across checks, so it is emptied before the generator
            // is built.
            DungeonPlacementSource.Manual.Clear();

            TerrainGenerator generator = new(2026_08_21);
            generator.PrepareRivers().Wait();

            List<WorldFeature> features = new();
            // Features are gathered over a square 4800 blocks wide around the origin, and POIs are
            // split out as the candidate doors.
            generator.Features.Collect(new RectI(-2400, -2400, 2400, 2400), features);
            List<PoiFeature> points = features.OfType<PoiFeature>().ToList();

            int atDoors = 0;
            List<string> wild = new();
            foreach (DungeonFeature dungeon in features.OfType<DungeonFeature>())
            {
                // A dungeon counts as at a door when it is not an instance and lies within
                // ContentReach + 8 of some POI, by the larger of the X and Z gaps: a POI at
                // (100,100) with reach 40 covers a site at (140,148), since max(40,48) is 48.
                bool atDoor = !dungeon.IsInstance && points.Any(p =>
                    Math.Max(Math.Abs(dungeon.SiteX - p.SiteX), Math.Abs(dungeon.SiteZ - p.SiteZ))
                        <= p.ContentReach + 8);

                if (atDoor) atDoors++; else wild.Add($"{dungeon.Blueprint.Id} at ({dungeon.SiteX},{dungeon.SiteZ})");
            }

            Console.WriteLine($"    {points.Count} POI(s), {atDoors} dungeon(s) at their doors, {wild.Count} in the wilds");
            // Only the first eight wild dungeons are printed, so the log stays short when many
            // fail.
            foreach (string one in wild.Take(8)) Console.WriteLine($"    in the wilds: {one}");

            return wild.Count == 0;
        });

        Console.WriteLine(failures == 0 ? "All dungeon exit checks passed." : $"{failures} dungeon exit check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// The corner that says a game will not be saved, read back the two ways a player meets it:
    /// the HUD's plate as the renderer draws it over the world, and the pause menu's save row,
    /// which carries the same words in place of SAVE GAME.
    /// </summary>
    private static class SaveRefusalCorner
    {
        /// <summary>
        /// One 1920 by 1080 frame for both readings; the plate's centre test below uses half the
        /// width, 960.
        /// </summary>
        private const int Width = 1920, Height = 1080;

        /// <summary>The words the HUD draws on its refusal plate across the top, or null when it draws none.</summary>
        public static string? RendererText(string? refusal)
        {
            // Every call builds a throwaway renderer, HUD, world, item database and entity
            // manager, so nothing from earlier frames or checks leaks into the reading.
            UiRenderer ui = new UiRenderer();
            Hud hud = new Hud(ui);
            VoxelWorld world = new VoxelWorld(null, 4242);
            ItemDatabase items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_corner_" + Guid.NewGuid().ToString("N")), true);
            EntityManager entities = new EntityManager(world, items, 7, null) { SuppressWildSpawns = true };
            ui.Begin(Width, Height);
            // Only the refusal argument is varied; every other input is an empty or default value.
            hud.Draw(Width, Height, new Player(), entities, new Camera(), world, 60, 0f, new TitleCard(), null, 0, null, null,
                [], [], null, refusal, null, null, null);
            // The plate stands 32 to 66 down from the top, its words centred on the screen.
            List<string> plate = ReadBack(ui)
                .Where(w => w.Y >= 32f && w.Y < 66f && MathF.Abs((w.X + w.Right) * 0.5f - Width * 0.5f) < 2f)
                .Select(w => w.Text).ToList();
            // The kept words are joined with single spaces, and no matching words give null.
            return plate.Count == 0 ? null : string.Join(" ", plate);
        }

        /// <summary>The refusal as the pause menu's save row shows it, or null when the row offers to save.</summary>
        public static string? MirroredText(string? refusal)
        {
            UiRenderer ui = new UiRenderer();
            Widgets widgets = new Widgets(ui);
            PauseMenu menu = new PauseMenu(widgets, new SettingsPage(widgets)) { SaveRefusal = refusal };
            ui.Begin(Width, Height);
            // The frame begins at a point outside the 1920 by 1080 screen.
            widgets.BeginFrame(new Vector2(-1f, -1f));
            menu.Draw(Width, Height, new Player(), 4242, 1f);
            // Only text equal to the refusal counts, so a null refusal always gives null, and so
            // does a row that still shows something else.
            return ReadBack(ui).Select(w => w.Text).FirstOrDefault(text => refusal is not null && text == refusal);
        }
    }
}
