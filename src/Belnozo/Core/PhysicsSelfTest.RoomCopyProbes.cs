/*
 * Probes that check how the room bench copies rooms, plus probes for dungeon room growth and for
 * the ability tier tables. Each room probe builds a disposable RoomCopyRig and seeds its room and
 * dungeon stores. It then drives the bench through its ForChecks calls in a set order: open a
 * dungeon, open one of its rooms, place blocks, then save, rename, add or swap. It reads the
 * stores back from disk and compares what was written. Every probe prints one diagnostic line and
 * returns true only if all of its conditions hold, returning false at the first one that fails.
 */
using System.Collections;
using System.Reflection;
using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private sealed partial class ckf
    {
        /// <summary>
        /// Two dungeons share the saved entrance and hall. Saving the hall twice from the first
        /// dungeon must write exactly one private copy with CopyOf "probe_hall" that is off the
        /// saved list and holds both blocks, and must leave the saved hall untouched. Renaming the
        /// second dungeon's entrance must fork only that room. The chest bound to the first dungeon
        /// must survive the fork.
        /// </summary>
        internal bool apps()
        {
            // The using declaration disposes the rig on every return path, the early false returns
            // included.
            using var rig = new RoomCopyRig();

            // A room already on disk, and a dungeon that wears it.
            rig.Rooms.Save(CopyProbeRoom("probe_ante", "Probe Ante", "antechamber"));
            rig.Rooms.Save(CopyProbeRoom("probe_hall", "Probe Hall", "fight"));
            var first = CopyProbeDungeon("dungeon_probe_first", "probe_ante", "probe_hall");
            // The chest is bound to room index 1, the hall, at marker 0, so the check further down
            // shows a binding keeps its index after that room is replaced by a copy.
            first.Chests.Add(new DungeonChest
                { Room = 1, Marker = 0, Loot = [ new LootEntry { ItemId = "probe_gold" } ] });
            rig.Dungeons.Save(first);
            rig.Dungeons.Save(CopyProbeDungeon("dungeon_probe_second", "probe_ante", "probe_hall"));

            // Open it, open the hall, put a block in it, save twice.
            rig.Bench.EditDungeonForChecks(rig.Dungeons.Find("dungeon_probe_first")!);
            // The checks below expect index 1 of each probe dungeon to name probe_hall and index 0
            // to name probe_ante.
            if (!rig.Bench.EditRoomForChecks(1))
            {
                Console.WriteLine("    the hall would not open on the bench");
                return false;
            }
            rig.Bench.PlaceForChecks("Build", "", 5, 0, 5);
            rig.Bench.SaveRoomForChecks();
            // The notice is taken after the first save, the one that forks the hall. The second
            // save must write into that same copy, which the ownedCopies == 1 check later
            // enforces.
            var second = rig.Bench.NoticeForChecks;
            rig.Bench.PlaceForChecks("Build", "", 6, 0, 5);
            rig.Bench.SaveRoomForChecks();

            // Open the second dungeon and rename its entrance - that room alone must become its own copy.
            rig.Bench.EditDungeonForChecks(rig.Dungeons.Find("dungeon_probe_second")!);
            // The && means the rename runs only if the entrance opened; either failure leaves
            // secondOpened false and fails the check below.
            var secondOpened = rig.Bench.EditRoomForChecks(0) && rig.Bench.RenameRoomForChecks("Second Door");

            // What the next world would load, read cold.
            var rooms = rig.RoomsOnDisk();
            var dungeons = rig.DungeonsOnDisk();
            var savedHall = rooms.Find("probe_hall");
            var savedEntrance = rooms.Find("probe_ante");
            var loadedFirst = dungeons.Find("dungeon_probe_first");
            var loadedSecond = dungeons.Find("dungeon_probe_second");
            if (savedHall == null || savedEntrance == null || loadedFirst == null || loadedSecond == null || !secondOpened)
            {
                Console.WriteLine($"    read back: hall {savedHall != null}, entrance {savedEntrance != null}, " +
                                  $"first {loadedFirst != null}, second {loadedSecond != null}; renamed {secondOpened}");
                return false;
            }

            // The first dungeon's save must not have reached the saved hall, or the saved entrance.
            if (HasBlock(savedHall, 5, 5) || HasBlock(savedHall, 6, 5) || !savedHall.InSavedRooms
                || savedEntrance.Name != "Probe Ante" || !savedEntrance.InSavedRooms)
            {
                Console.WriteLine($"    the saved hall holds the first dungeon's blocks: {HasBlock(savedHall, 5, 5)}; " +
                                  $"the saved entrance is called '{savedEntrance.Name}'");
                return false;
            }

            // The first dungeon's hall must be that copy, carrying the blocks it saved.
            var firstRoomRef = loadedFirst.Rooms[1].Ref;
            var firstHall = rooms.Find(firstRoomRef);
            var ownedCopies = rooms.All.Count(r => r.CopyOf == "probe_hall");
            if (firstHall == null || firstRoomRef == "probe_hall" || firstHall.InSavedRooms || firstHall.CopyOf != "probe_hall"
                || !HasBlock(firstHall, 5, 5) || !HasBlock(firstHall, 6, 5) || ownedCopies != 1)
            {
                Console.WriteLine($"    the first dungeon's hall is {firstRoomRef}: on the list {firstHall?.InSavedRooms}, " +
                                  $"copied from '{firstHall?.CopyOf}', both blocks {HasBlock(firstHall!, 5, 5) && HasBlock(firstHall!, 6, 5)}, " +
                                  $"{ownedCopies} copies of the hall on disk");
                return false;
            }

            // And the chest it was given.
            if (loadedFirst.Chests.Count != 1 || loadedFirst.Chests[0].Room != 1 || loadedFirst.Chests[0].Marker != 0
                || loadedFirst.Chests[0].Loot.FirstOrDefault()?.ItemId != "probe_gold")
            {
                Console.WriteLine($"    the first dungeon's chest came back as {loadedFirst.Chests.Count} binding(s)");
                return false;
            }

            // The second dungeon keeps the saved hall; its renamed entrance is a room of its own.
            var secondFirstRoom = rooms.Find(loadedSecond.Rooms[0].Ref);
            if (loadedSecond.Rooms[1].Ref != "probe_hall" || loadedFirst.Rooms[0].Ref != "probe_ante" || secondFirstRoom == null
                || secondFirstRoom.Id == "probe_ante" || secondFirstRoom.Name != "Second Door" || secondFirstRoom.InSavedRooms)
            {
                Console.WriteLine($"    the second dungeon names [{string.Join(", ", loadedSecond.Rooms.Select(r => r.Ref))}] " +
                                  $"with its entrance called '{secondFirstRoom?.Name}'; " +
                                  $"the first names [{string.Join(", ", loadedFirst.Rooms.Select(r => r.Ref))}]");
                return false;
            }

            // The + must still offer the saved hall, and nothing that is off the list.
            var offered  = RoomPickPanel.Offer(rooms.All);
            if (!offered.Any(r => r.Id == "probe_hall") || offered.Any(r => !r.InSavedRooms))
            {
                Console.WriteLine("    the + offers [" + string.Join(", ", offered.Select(r => r.Id)) + "]");
                return false;
            }

            Console.WriteLine($"    two saves in the first dungeon wrote one copy, {firstRoomRef}, and said \"{second}\"; " +
                              $"the rename gave the second dungeon {secondFirstRoom?.Id}; " +
                              $"the saved hall, the saved entrance and the other dungeon read back unchanged");

            // Even with every read-back check passing, the probe fails unless the notice from the
            // forking save contains "OWN".
            return second.Contains("OWN");
        }

        /// <summary>
        /// One off-list room is placed twice in one dungeon, at indices 1 and 2, and only index 2
        /// is edited. The edit must fork that placement alone. Being the dungeon's own room does
        /// not stop the fork when two placements share it.
        /// </summary>
        internal bool appz()
        {
            using var rig = new RoomCopyRig();
            rig.Rooms.Save(CopyProbeRoom("probe_ante", "Probe Ante", "antechamber"));
            var twin = CopyProbeRoom("probe_twin", "Twin", "fight");
            twin.InSavedRooms = false;
            rig.Rooms.Save(twin);
            rig.Dungeons.Save(CopyProbeDungeon("dungeon_probe_twins", "probe_ante", "probe_twin", "probe_twin"));

            rig.Bench.EditDungeonForChecks(rig.Dungeons.Find("dungeon_probe_twins")!);
            rig.Bench.EditRoomForChecks(2);
            rig.Bench.PlaceForChecks("Build", "", 5, 0, 5);
            rig.Bench.SaveRoomForChecks();

            var rooms = rig.RoomsOnDisk();
            var loaded = rig.DungeonsOnDisk().Find("dungeon_probe_twins");
            var edited = rooms.Find(loaded?.Rooms[1].Ref ?? "");
            var other = rooms.Find(loaded?.Rooms[2].Ref ?? "");

            Console.WriteLine($"    the twins stand as [{string.Join(", ", loaded?.Rooms.Select(r => r.Ref) ?? Array.Empty<string>())}]: " +
                              $"the edited one holds the block {HasBlock(other!, 5, 5)}, the other {HasBlock(edited!, 5, 5)}");

            // The check is positional: index 1 must still name probe_twin without the block at
            // (5,5), and index 2 must name a different room carrying it, with CopyOf "probe_twin".
            return edited?.Id == "probe_twin" && !HasBlock(edited, 5, 5)
                   && other != null && other.Id != "probe_twin" && HasBlock(other, 5, 5)
                   && other.CopyOf == "probe_twin";
        }

        /// <summary>
        /// Adding an edited hall to the saved rooms must create one new saved room that is not a
        /// copy, named "Probe Hall 2" and holding the block. The dungeon must keep pointing at the
        /// unchanged probe_hall. A second press must add nothing and report "ALREADY".
        /// </summary>
        internal bool apqb()
        {
            var match = new cvh();
            using var rig = new RoomCopyRig();
            rig.Rooms.Save(CopyProbeRoom("probe_ante", "Probe Ante", "antechamber"));
            rig.Rooms.Save(CopyProbeRoom("probe_hall", "Probe Hall", "fight"));
            rig.Dungeons.Save(CopyProbeDungeon("dungeon_probe_add", "probe_ante", "probe_hall"));

            rig.Bench.EditDungeonForChecks(rig.Dungeons.Find("dungeon_probe_add")!);
            rig.Bench.EditRoomForChecks(1);
            // No save comes before the add, so the block exists only on the bench; finding it in
            // the added room shows the add writes the bench's current state.
            rig.Bench.PlaceForChecks("Build", "", 7, 0, 7);

            // Added once, said twice, back on the loaded list: nothing else changed.
            rig.Bench.AddToSavedRoomsForChecks();
            var second = rig.Bench.NoticeForChecks;
            rig.Bench.AddToSavedRoomsForChecks();
            var third = rig.Bench.NoticeForChecks;

            var rooms = rig.RoomsOnDisk();
            var added = rooms.All.Where(amje ??= ajpo.apqc).ToList();
            var loaded = rig.DungeonsOnDisk().Find("dungeon_probe_add");

            Console.WriteLine($"    {added.Count} room(s) added - [{string.Join(", ", added.Select(amjf ??= ajpo.apqd))}]; " +
                              $"first press \"{second}\", second \"{third}\"");
            // A count of two would mean the second press wrote a duplicate instead of only
            // reporting it.
            if (added.Count != 1) return false;

            var room = added[0];
            // match.room is set before match's predicates are handed to Any below.
            match.room = room;
            var offered = RoomPickPanel.Offer(rooms.All);
            // An empty CopyOf marks the added room as standalone; its name is the hall's name with
            // " 2" appended.
            if (!room.InSavedRooms || room.CopyOf.Length > 0 || room.Name != "Probe Hall 2"
                || !HasBlock(room, 7, 7) || !offered.Any(match.aqvg))
            {
                Console.WriteLine($"    the added room: on the list {room.InSavedRooms}, holds the block {HasBlock(room, 7, 7)}, " +
                                  $"offered by the + {offered.Any(match.aqvh)}");
                return false;
            }

            // The hall the dungeon uses is the same hall it always used: no copy of it was made.
            var hall = rooms.Find("probe_hall");
            var dungeonsRoom = loaded?.Rooms[1].Ref;
            if (HasBlock(hall!, 7, 7) || dungeonsRoom != "probe_hall")
            {
                Console.WriteLine($"    the saved hall took the block {HasBlock(hall!, 7, 7)}; the dungeon's hall is {dungeonsRoom}");
                return false;
            }

            // Besides the disk checks, the first notice must contain "ADDED" and the second
            // "ALREADY".
            return second.Contains("ADDED") && third.Contains("ALREADY");
        }

        internal string apqa(DungeonRoomRef r) => r.Ref;

        internal string apqd(DungeonRoomBlueprint r) => r.Id + " '" + r.Name + "'";

        /// <summary>
        /// A new dungeon must start in the newest saved entrance. With only probe_ante saved, the
        /// first starts there. After an edited entrance is added to the saved rooms, the next new
        /// dungeon starts on that room. Saving an edit there must fork it again rather than change
        /// it.
        /// </summary>
        internal bool apqe()
        {
            using var rig = new RoomCopyRig();
            rig.Rooms.Save(CopyProbeRoom("probe_ante", "Probe Ante", "antechamber"));
            rig.Rooms.Save(CopyProbeRoom("room_guard_post", "Guard Post", "fight"));

            // The first new dungeon starts in the only entrance there is.
            var firstBuilt = rig.Bench.NewDungeonForChecks();
            var startedFrom = firstBuilt.Rooms[0].Ref;

            // Open it, change it and add it to the saved rooms.
            rig.Bench.EditRoomForChecks(0);
            rig.Bench.PlaceForChecks("Build", "", 3, 0, 3);
            rig.Bench.AddToSavedRoomsForChecks();
            // The added room is taken from rig.Rooms right after the add, before the second
            // dungeon's save can touch anything.
            var saved = rig.Rooms.All.FirstOrDefault(amjh ??= ajpo.apqf);

            // Start another dungeon. It must open on that newest saved entrance.
            var secondBuilt = rig.Bench.NewDungeonForChecks();
            var startedOnCopy = secondBuilt.Rooms[0].Ref;

            // Change it and save it back: it gets its own copy, and the entrances on disk stay as left.
            rig.Bench.EditRoomForChecks(0);
            rig.Bench.PlaceForChecks("Build", "", 4, 0, 4);
            rig.Bench.SaveRoomForChecks();

            var rooms = rig.RoomsOnDisk();
            var firstRoom = rooms.Find(saved?.Id ?? "");
            var secondRoom = rooms.Find(secondBuilt.Rooms[0].Ref);
            var entrance = rooms.Find("probe_ante");

            Console.WriteLine($"    the first new dungeon started in {startedFrom}, the next in {startedOnCopy} " +
                              $"(the newest saved entrance is {saved?.Id}); " +
                              $"after its first save it stands in {secondBuilt.Rooms[0].Ref}");

            // Traced: probe_ante keeps only its block at (2,2); the saved entrance holds (3,3) but
            // not (4,4); the second dungeon's room is a new off-list copy of it with CopyOf equal
            // to its id, holding both (3,3) and (4,4).
            return startedFrom == "probe_ante" && saved != null && startedOnCopy == saved.Id
                   && firstRoom != null && HasBlock(firstRoom, 3, 3) && !HasBlock(firstRoom, 4, 4)
                   && secondRoom != null && secondRoom.Id != saved.Id && !secondRoom.InSavedRooms
                   && secondRoom.CopyOf == saved.Id && HasBlock(secondRoom, 3, 3) && HasBlock(secondRoom, 4, 4)
                   && HasBlock(entrance!, 2, 2) && !HasBlock(entrance!, 3, 3);
        }

        /// <summary>
        /// Placement 1 starts on the dungeon's own room probe_mine, and each SwapRoomForChecks(1)
        /// moves it to the next candidate. The expected cycle leaves out the saved entrance and
        /// probe_theirs, an off-list room of no dungeon, but takes in the treasure-type vault.
        /// </summary>
        internal bool apqg()
        {
            using var rig = new RoomCopyRig();
            rig.Rooms.Save(CopyProbeRoom("probe_ante", "Probe Ante", "antechamber"));
            rig.Rooms.Save(CopyProbeRoom("probe_hall", "Probe Hall", "fight"));
            rig.Rooms.Save(CopyProbeRoom("probe_vault", "Probe Vault", "treasure"));

            // The dungeon's own room, off the saved list.
            var mine = CopyProbeRoom("probe_mine", "Mine", "fight");
            mine.InSavedRooms = false;
            rig.Rooms.Save(mine);

            // Off the list and not this dungeon's: it must never be offered on the open dungeon's list.
            var theirs = CopyProbeRoom("probe_theirs", "Theirs", "fight");
            theirs.InSavedRooms = false;
            rig.Rooms.Save(theirs);

            rig.Dungeons.Save(CopyProbeDungeon("dungeon_probe_swap", "probe_ante", "probe_mine"));
            rig.Bench.EditDungeonForChecks(rig.Dungeons.Find("dungeon_probe_swap")!);

            var visited = new List<string>();
            // Six presses make two full laps of the three candidates, so the sequence shows both
            // the order and the wrap back to probe_hall.
            for (var i = 0; i < 6; i++)
            {
                rig.Bench.SwapRoomForChecks(1);
                visited.Add(rig.Bench.OpenForChecks!.Rooms[1].Ref);
            }

            Console.WriteLine($"    six presses: {string.Join(" -> ", visited)}");

            // Three rooms may stand here: the hall, the vault and the dungeon's own room. Presses cycle and wrap round.
            return visited.SequenceEqual(new[] { "probe_hall", "probe_vault", "probe_mine", "probe_hall", "probe_vault", "probe_mine" });
        }

        /// <summary>
        /// Resolving an "any" fight room over 200 seeds must only ever pick probe_hall, never the
        /// off-list copy of it.
        /// </summary>
        internal bool apqh()
        {
            using var rig = new RoomCopyRig();
            rig.Rooms.Save(CopyProbeRoom("probe_hall", "Probe Hall", "fight"));

            // A copy of the hall, off the saved list: it must never be rolled.
            var copy = CopyProbeRoom("probe_hall_copy", "Probe Hall", "fight");
            copy.InSavedRooms = false;
            copy.CopyOf = "probe_hall";
            rig.Rooms.Save(copy);

            var counts = new Dictionary<string, int>();
            for (ulong run = 0; run < 200; run++)
            {
                var pick = DungeonPlacementSource.Resolve(new DungeonRoomRef { Ref = "any", Type = "fight" }, new StructureRandom(run));
                var id = pick?.Id ?? "(nothing)";
                counts[id] = counts.GetValueOrDefault(id) + 1;
            }

            Console.WriteLine($"    200 rolls for any fight room: {string.Join(", ", counts.Select(p => $"{p.Key} x{p.Value}"))}");

            // A single key also rules out "(nothing)", so no seed may come back with null.
            return counts.Count == 1 && counts.ContainsKey("probe_hall");
        }

        /// <summary>
        /// By the socket maps, placement 1 stands on the antechamber's north socket, placement 2 on
        /// the north of placement 1, and the side room on the antechamber's east socket.
        /// probe.wider is the twin after RoomGrowth.Next with (6, 0, 0).
        /// </summary>
        internal bool apqj()
        {
            var probe = new cvi();
            probe.ante = new DungeonRoomBlueprint
            {
                Id = "grow_ante", Name = "Ante", Type = "antechamber",
                InteriorX = 16, InteriorY = 8, InteriorZ = 16,
                Sockets = [
                    new RoomSocket { Wall = "north", Offset = 10 },
                    new RoomSocket { Wall = "east", Offset = 8 },
                ],
            };
            probe.twin = new DungeonRoomBlueprint { Id = "grow_twin", Name = "Twin", Type = "fight", InteriorX = 20, InteriorY = 8, InteriorZ = FlaxBlockSize };
            probe.side = new DungeonRoomBlueprint { Id = "grow_side", Name = "Side", Type = "fight", InteriorX = 10, InteriorY = 8, InteriorZ = 60 };

            probe.dungeon = new DungeonBlueprint
            {
                Id = "grow_probe",
                Rooms =
                [
                    new DungeonRoomRef { Ref = probe.ante.Id, Sockets = { ["north"] = 1, ["east"] = 3 } },
                    new DungeonRoomRef { Ref = probe.twin.Id, Sockets = { ["north"] = 2 } },
                    new DungeonRoomRef { Ref = probe.twin.Id },
                    new DungeonRoomRef { Ref = probe.side.Id },
                ],
            };

            probe.wider = RoomGrowth.Next(probe.twin, 6, 0, 0);

            // floors is true only when the layout assembles with no problems and probe.aqvj
            // answers true for placement 1 and false for placement 2.
            var floors = DungeonLayout.Assemble(probe.dungeon, probe.aqvi).Problems.Count == 0
                         && probe.aqvj(probe.dungeon.Rooms[1]) && !probe.aqvj(probe.dungeon.Rooms[2]);

            // Growing the twin beside the side room is refused by name; the far twin grows; growing every placement is refused.
            var grownNear = DungeonLayout.GrowthRefusal(probe.dungeon, probe.wider, probe.aqvi, probe.dungeon.Rooms[1]);
            var grownFar = DungeonLayout.GrowthRefusal(probe.dungeon, probe.wider, probe.aqvi, probe.dungeon.Rooms[2]);
            var grownAlone = DungeonLayout.GrowthRefusal(probe.dungeon, probe.wider, probe.aqvi, null);

            Console.WriteLine($"    FLOOR {floors}; grown near: {grownNear ?? "grown"}; far: {grownFar ?? "grown"}; every placement: {grownAlone ?? "grown"}");

            return floors && grownNear == "IT WOULD RUN INTO SIDE" && grownFar == null && grownAlone != null;
        }

        internal bool apqk(string p) => p.Contains("overlap");

        internal int aprb(int a, int b) => 64;

        /// <summary>
        /// Reflection collects the public static fields of AbilityTiers typed
        /// IReadOnlyList&lt;T&gt;, where T is a value type whose name ends in "Tier". There must be
        /// at least fourteen such fields, each with five rows. Abilities and preview scenes are
        /// then matched both ways, ignoring case, so neither side may hold an entry the other
        /// lacks.
        /// </summary>
        internal bool apsg()
        {
            // Every table in AbilityTiers: a read-only list of a tier struct.
            var tables = typeof(AbilityTiers).GetFields(BindingFlags.Public | BindingFlags.Static)
                .Where(f => f.FieldType.IsGenericType && f.FieldType.GetGenericTypeDefinition() == typeof(IReadOnlyList<>))
                .Where(f => f.FieldType.GetGenericArguments()[0].IsValueType && f.FieldType.GetGenericArguments()[0].Name.EndsWith("Tier"))
                .ToList();

            // Fourteen is a floor; more tables than that still pass.
            if (tables.Count < 14)
            {
                Console.WriteLine($"    only {tables.Count} tables found for fourteen abilities");
                return false;
            }

            foreach (var table in tables)
            {
                // The non-generic ICollection cast lets Count be read without naming T; it throws
                // if the value's runtime type does not implement ICollection.
                var rows = (ICollection)table.GetValue(null)!;
                if (rows.Count != 5)
                {
                    Console.WriteLine($"    {table.Name} has {rows.Count} rows, not {5}");
                    return false;
                }
            }

            // Every ability the skills screen lists has its five lines and its scene.
            foreach (var ability in SkillsScreen.Abilities())
            {
                var lines = AbilityTiers.Lines(ability);
                // Each ability needs exactly five lines, and an empty line fails the probe just as
                // a missing one does.
                if (lines.Count != 5 || lines.Any(l => l.Length == 0))
                {
                    Console.WriteLine($"    '{ability}' has {lines.Count} lines of words");
                    return false;
                }

                if (!SkillPreview.Staged.Contains(ability, StringComparer.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"    '{ability}' has no scene in the preview");
                    return false;
                }
            }

            foreach (var scene in SkillPreview.Staged)
            {
                if (!SkillsScreen.Abilities().Contains(scene, StringComparer.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"    the preview stages '{scene}', which is no ability");
                    return false;
                }
            }

            Console.WriteLine($"    {tables.Count} tables of five rows; {SkillsScreen.Abilities().Count} abilities with " +
                              $"five lines and a scene each");
            return true;
        }
    }
}
