using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>What a player's edit to a dungeon room does. A room saved in the builder
    /// becomes the dungeon's own copy, so two dungeons that name the same room can still both
    /// keep theirs. And a room placed twice in one dungeon is one copy: where it was edited is
    /// where it will be standing.</summary>
    /// <remarks>These name a room builder class that stands nowhere; the same checks run on the
    /// dungeon bench itself under <see cref="RunRoomCopyChecks"/>.</remarks>
    public static int RunRoomCopyBuilderChecks()
    {
        var failures = 0;
        failures += Check("a room saved in one dungeon becomes that dungeon's own, and the other dungeon and the saved list keep theirs",
            static () =>
            {
                var saved = new[] { CopyProbeRoom("room_shared", "Saved", "antechamber") };
                var blueprint = CopyProbeDungeon("dungeon_alpha", "room_shared", "room_shared");
                var other = CopyProbeDungeon("dungeon_beta", "room_shared");
                var edited = CopyProbeRoom("room_shared", "Edited", "hall");

                // Room 0 is edited, and the dungeon also places room_shared again at index 1.
                DungeonBuilder.AdoptPickedCopy(blueprint, 0, edited, saved);

                return // The dungeon reads its own room, the one it stands in.
                    blueprint.Rooms[0].Ref == "room_alpha"
                    // Placed twice in the same dungeon SHARES the one copy: two saves are one
                    // creation, and the living one is the later entry of clicks.
                    && blueprint.Rooms[1].Ref == "room_alpha"
                    && DungeonBuilder.RoomRefSharedWithin(blueprint, 0)
                    && blueprint.Rooms[0].Sockets["north"] == 1
                    && DungeonBuilder.CopyFileName(saved[0].Id) == DungeonBuilder.CopyFileName(blueprint.Rooms[0].Ref)
                    && HasBlock(saved[0], 2, 2)
                    // The other dungeon still stands on the room as it was.
                    && other.Rooms[0].Ref == "room_shared"
                    && HasBlock(DungeonBuilder.AuthoredRoom("room_shared", saved), 2, 2)
                    // The connections of the room that use it are offered again.
                    && DungeonBuilder.DungeonsUsing(blueprint, "room_alpha") == 1;
            });
        failures += Check("a room standing twice in one dungeon changes only where it was edited",
            static () =>
            {
                var saved = new[] { CopyProbeRoom("room_shared", "Saved", "antechamber") };
                var blueprint = CopyProbeDungeon("dungeon_alpha", "room_shared", "room_shared");

                // The saved copy leaves nothing behind for the hole the new room fits in.
                var bareFloor = CopyProbeRoom("room_shared", "Edited", "hall");
                // After the edit, the room's only block sits at (5, 5), where the saved room has
                // none. That way the two copies can be told apart.
                bareFloor.Cells.Clear();
                bareFloor.Cells.Add(new AssetCellData { X = 5, Y = 0, Z = 5, Block = BlockType.Stone });

                DungeonBuilder.AdoptPickedCopy(blueprint, 0, bareFloor, saved);

                return blueprint.Rooms[0].Ref == "room_alpha"
                    // They stopped agreeing: the saved copy keeps its holes...
                    && !HasBlock(DungeonBuilder.AuthoredRoom("room_shared", saved), 5, 5)
                    // ...and the one the builder shows and the layout judges is the new one.
                    && HasBlock(DungeonBuilder.AuthoredRoom(blueprint.Rooms[0].Ref, saved), 5, 5);
            });
        failures += Check("ADD TO SAVED ROOMS puts the room on the bench on the list as a new room, once, and saves nothing else",
            static () =>
            {
                var saved = new List<DungeonRoomBlueprint>();
                var blueprint = CopyProbeDungeon("dungeon_alpha");
                var added = new DungeonRoomBlueprint { Id = DungeonBuilder.RoomIdOf("room_two"), Name = "Room two", Type = "hall" };
                var callsWriteFirst = 0;
                var callsAfterwards = 0;

                // Each call gets its own counter, so the write callback of the first add and that
                // of the second are counted apart.
                var first = DungeonBuilder.AddCopyAsNew(added, saved, _ => callsWriteFirst++);
                var second = DungeonBuilder.AddCopyAsNew(added, saved, _ => callsAfterwards++);

                return first > 0 && saved.Count == 1
                       && saved[0].Id == added.Id
                       // Writing the file is the caller's step, and gets the room exactly once.
                       && callsWriteFirst == 1
                       // A second press keeps the one already there; the room named after the
                       // other's file is not a way in.
                       && second < 0 && saved.Count == 1
                       && DungeonBuilder.AddCopyAsNew(null, saved, null) == 0
                       // The dungeon it is built in still stands on its own copy of it.
                       && blueprint.Rooms[0].Ref == "room_alpha";
            });
        failures += Check("a new dungeon starts in the newest saved entrance, and its first save makes the entrance its own",
            static () =>
            {
                var oldEntrance = CopyProbeRoom("antechamber_old", "Old entrance", "antechamber");
                var newEntrance = CopyProbeRoom("antechamber_new", "New entrance", "antechamber");
                var saved = new List<DungeonRoomBlueprint> { oldEntrance, newEntrance };
                var blueprint = CopyProbeDungeon("dungeon_new", "a_branch");

                // Two entrances are saved, and the later one in the list must be the one
                // installed.
                if (!DungeonBuilder.InstallSavedEntrance(blueprint, 0, saved)
                    || blueprint.Rooms[0].Ref != newEntrance.Id)
                {
                    return false;
                }

                // The first save names the room after the dungeon, not the shared entrance.
                DungeonBuilder.AdoptPickedCopy(blueprint, 0, newEntrance, saved);

                return blueprint.Rooms[0].Ref == DungeonBuilder.RoomIdOf("dungeon_new")
                    // The other rooms around it still read the saved entrance itself.
                    && saved[1].Id == "antechamber_new" && saved[1].Name == "New entrance";
            });
        failures += Check("SWAP ROOM walks the saved rooms and comes back round to the dungeon's own room",
            static () =>
            {
                var saved = new List<DungeonRoomBlueprint>
                {
                    CopyProbeRoom("room_one", "One", "hall"),
                    CopyProbeRoom("room_two", "Two", "hall"),
                };
                var blueprint = CopyProbeDungeon("dungeon_alpha", "room_one");
                DungeonBuilder.AdoptPickedCopy(blueprint, 0, CopyProbeRoom("room_one", "Edited", "hall"), saved);
                var own = blueprint.Rooms[0].Ref;
                var readings = 0;
                // Read counts how many rooms SwapToNextRoom loads. One swap forward should load
                // only one saved room.
                string Read(string id) { readings++; return id; }

                var firstSwap = DungeonBuilder.SwapToNextRoom(blueprint, 0, saved, Read);
                var secondSwap = DungeonBuilder.SwapToNextRoom(blueprint, 0, saved, Read);

                return firstSwap == 1
                    && blueprint.Rooms[0].Ref == "room_two"
                    && readings == 1
                    // One stop forward and one stop back round to the start.
                    && secondSwap > 0
                    && blueprint.Rooms[0].Ref == own;
            });
        failures += Check("a room rolled at random comes off the saved list, never out of another dungeon",
            static () =>
            {
                var library = new DungeonRoomLibrary();
                var blueprint = CopyProbeDungeon("dungeon_alpha", "room_shared", "room_shared");
                var saved = new List<DungeonRoomBlueprint>
                {
                    CopyProbeRoom("room_shared", "Saved", "antechamber"),
                    CopyProbeRoom("room_saved", "Also saved", "hall"),
                };

                // The dungeon carries its own room 0 and two copies of a saved room 1. The
                // picks are 0 (taken, the base count starts at the length), 3 (out of range),
                // then 1: the first saved room that is not in use.
                return DungeonBuilder.NextRandomRoom(library, blueprint, new FixedRandom(0, 3, 1), saved) == 1;
            });
        failures += Check("a room grown on the bench is judged where it stands, not everywhere the same room stands",
            static () =>
            {
                var saved = new[] { CopyProbeRoom("room_shared", "Saved", "antechamber") };
                var blueprint = CopyProbeDungeon("dungeon_alpha", "room_shared", "room_shared");
                var grownShut = CopyProbeRoom("room_shared", "Edited", "hall");
                // The gate at x = 1 facing -x sits on the west wall. The socket count is expected
                // to change only for the edited copy.
                grownShut.Markers.Add(new RoomMarker { Kind = "gate", X = 1, Y = 1, Z = 8, Direction = "-x" });

                DungeonBuilder.AdoptPickedCopy(blueprint, 0, grownShut, saved);

                // Only the one the gate edit changed is shut...
                return DungeonBuilder.SocketKeys(
                           DungeonBuilder.AuthoredRoom(blueprint.Rooms[0].Ref, saved),
                           DungeonBuilder.RoomRefSharedWithin(blueprint, 0)).Count == 0
                       && DungeonBuilder.SocketKeys(
                           DungeonBuilder.AuthoredRoom(blueprint.Rooms[1].Ref, saved),
                           DungeonBuilder.RoomRefSharedWithin(blueprint, 1)).Count == 2;
            });
        // The return value is the failure count, so 0 means every check passed.
        Console.WriteLine(failures != 0 ? $"{failures} dungeon room check(s) FAILED." : "All dungeon room checks passed.");
        return failures;
    }

}
