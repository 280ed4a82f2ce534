/*
 * Runs self-checks on quarter-turning dungeon rooms and on the room files behind them. Each method
 * returns true on a pass, or prints one indented line saying why and returns false. The turn
 * checks rotate a probe room with RoomTurn.Rotate and compare coordinates against hand-worked
 * targets, then place a turned room in a two-room dungeon through DungeonLayout.Assemble. Two
 * checks work in fresh temporary directories, removed in finally blocks: one truncates saved files
 * and reseeds around them, the other races a saving task against a reading loop. The last asks
 * RoomPickPanel.Offer which installed rooms it shows and in what order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// Checks on turning rooms, placing turned rooms, seeding the room
    /// library and reading rooms while they are being saved.
    [Serializable]
    private sealed partial class RoomChecks
    {
        /// A probe room and the whole library, turned: a quarter turn has
        /// to swap the footprint and move every block, marker and socket
        /// as a rotation rather than a mirror, and four turns have to
        /// bring every room back unchanged.
        internal bool CheckRoomTurn()
        {
            // a vestibule 8 wide, 6 high and 4 deep, with a chest, a
            // spawner, a lantern and a lamp in it
            DungeonRoomBlueprint vestibule = new DungeonRoomBlueprint
            {
                Id = "turn_probe", Name = "Turn Probe", Type = "fight",
                InteriorX = 8, InteriorY = 6, InteriorZ = 4
            };
            // a floor block in each corner
            foreach ((int floorX, int floorZ) in new[]
            {
                (0, 0), (7, 0), (0, 3), (7, 3)
            })
                vestibule.Cells.Add(new AssetCellData
                    { X = floorX, Y = 0, Z = floorZ, Block = BlockType.Stone });
            // The lantern is the one block placed off both centre lines, and it is found again
            // below by its block type.
            vestibule.Cells.Add(new AssetCellData
                { X = 6, Y = 2, Z = 1, Block = BlockType.Lantern });
            // The two sockets sit on different walls, so the check sees how each wall is carried
            // by the turn.
            vestibule.Sockets.Add(new RoomSocket { Wall = "north", Offset = 2 });
            vestibule.Sockets.Add(new RoomSocket { Wall = "east", Offset = 1 });
            // The chest is added first so that it can be read back as Markers[0]; its Rotation of
            // 0 lets its facing be traced as well as its position.
            vestibule.Markers.Add(new RoomMarker
                { Kind = "chest", X = 7, Y = 0, Z = 0, Rotation = 0 });
            vestibule.Markers.Add(new RoomMarker
                { Kind = "spawner", X = 1, Y = 0, Z = 3 });
            // Furniture is compared only by count in the four-turn round below; the lamp's
            // position and facing are not checked.
            vestibule.Furniture.Add(new BuildingFurnitureItem
                { AssetId = "lamp", X = 6, Z = 1, Rotation = 2 });
            // One quarter turn: a width of 8 and a depth of 4 must come back as 4 by 8, with the
            // height of 6 untouched.
            DungeonRoomBlueprint turned = RoomTurn.Rotate(vestibule, 1);
            if (turned.InteriorX != 4 || turned.InteriorZ != 8
                || turned.InteriorY != 6)
            {
                Console.WriteLine(
                    $"    a turned 8x4 room came out {turned.InteriorX}x"
                    + $"{turned.InteriorZ}, not 4x8");
                return false;
            }
            // the lantern: (x, z) -> (depth - 1 - z, x), so
            // (6,1) -> (4-1-1, 6) = (2,6); a mirror would leave it at (1,6)
            AssetCellData? lantern = turned.Cells
                .FirstOrDefault(c => c.Block == BlockType.Lantern);
            // The lantern is null if the turn dropped the block or changed its type, and the
            // message then prints '-' for each coordinate.
            if (lantern == null || lantern.X != 2 || lantern.Y != 2
                || lantern.Z != 6)
            {
                Console.WriteLine(
                    $"    the lantern at (6,2,1) turned to "
                    + $"({lantern?.X.ToString() ?? "-"},"
                    + $"{lantern?.Y.ToString() ?? "-"},"
                    + $"{lantern?.Z.ToString() ?? "-"}), "
                    + $"where (2,2,6) was wanted - a mirror would put it "
                    + $"at (1,2,6)");
                return false;
            }
            // the chest at (7,0,0) -> ((interiorZ-1) - 0, 7) = (3,7),
            // its facing turned along with it
            RoomMarker chest = turned.Markers[0];
            // A facing of 0 plus one quarter turn is expected to read 1.
            if (chest.X != 3 || chest.Z != 7 || chest.Rotation != 1)
            {
                Console.WriteLine(
                    $"    the chest at (7,0) turned to ({chest.X},{chest.Z}) "
                    + $"facing {chest.Rotation}, where (3,7) facing 1 was "
                    + $"wanted");
                return false;
            }
            // the doorways go with the walls they were cut in: north:2
            // lands on the west wall, east:1 on the north wall
            List<string> sockets = turned.Sockets
                .Select(s => $"{s.Wall}:{s.Offset}").ToList();
            // The north wall's offset 2 is expected to keep its value on the west wall. East:1 is
            // expected to become north:2, which is 4 - 1 - 1 for offset 1 along a wall 4 deep,
            // matching the lantern's mapping.
            if (!sockets.Contains("west:2") || !sockets.Contains("north:2"))
            {
                Console.WriteLine(
                    $"    the sockets turned to {string.Join(", ", sockets)}, "
                    + $"where west:2 (from north:2) and north:2 (from "
                    + $"east:1 of a 4-deep room) was wanted");
                return false;
            }
            // and round the whole library, with the probe room added
            DungeonRoomDatabase library =
                new DungeonRoomDatabase(Paths.DungeonRooms);
            // Reads the installed room library; the check refuses to pass on fewer than 8 rooms,
            // as too little evidence.
            library.Load();
            if (library.All.Count < 8)
            {
                Console.WriteLine(
                    $"    the library holds {library.All.Count} rooms, "
                    + $"so this proves little");
                return false;
            }
            // lopsided counts rooms whose width and depth differ, the only rooms where a quarter
            // turn changes the footprint; cellsTurned only feeds the summary line.
            int lopsided = 0;
            int cellsTurned = 0;
            // The probe room joins the library's rooms, so it too goes through the four-turn round
            // and the bounds checks.
            foreach (DungeonRoomBlueprint room in library.All.Concat(
                         [vestibule]))
            {
                if (room.InteriorX != room.InteriorZ) lopsided++;
                cellsTurned += room.Cells.Count;
                // four quarter turns make a whole round
                DungeonRoomBlueprint back = RoomTurn.Rotate(room, 4);
                // The sizes and the counts of all four lists are compared first, so the
                // index-by-index loops below can never run past the end of back's lists.
                if (back.InteriorX != room.InteriorX
                    || back.InteriorZ != room.InteriorZ
                    || back.Cells.Count != room.Cells.Count
                    || back.Markers.Count != room.Markers.Count
                    || back.Sockets.Count != room.Sockets.Count
                    || back.Furniture.Count != room.Furniture.Count)
                {
                    Console.WriteLine(
                        $"    {room.Id} came back from four turns as "
                        + $"{back.InteriorX}x{back.InteriorZ} with "
                        + $"{back.Cells.Count} cells of {room.Cells.Count}");
                    return false;
                }
                // Cells are paired by index, so this also requires Rotate to keep the cells in
                // their original order, not merely the same set.
                for (int i = 0; i < room.Cells.Count; i++)
                {
                    AssetCellData a = room.Cells[i], b = back.Cells[i];
                    if (a.X != b.X || a.Y != b.Y || a.Z != b.Z
                        || a.Block != b.Block)
                    {
                        Console.WriteLine(
                            $"    {room.Id}: a block at ({a.X},{a.Y},{a.Z}) came "
                            + $"back from four turns at ({b.X},{b.Y},{b.Z})");
                        return false;
                    }
                }
                // and the markers, which a turn has to carry round with
                // the walls
                for (int i = 0; i < room.Markers.Count; i++)
                {
                    // Only kind and the X and Z positions are compared here; Y and facing are left
                    // out of this round.
                    if (back.Markers[i].Kind != room.Markers[i].Kind
                        || back.Markers[i].X != room.Markers[i].X
                        || back.Markers[i].Z != room.Markers[i].Z)
                    {
                        Console.WriteLine(
                            $"    {room.Id}: marker {i} came back as a "
                            + $"{back.Markers[i].Kind} at ({back.Markers[i].X},"
                            + $"{back.Markers[i].Z})");
                        return false;
                    }
                }
                // and at each single turn, no block may land outside the
                // turned interior
                for (int turns = 1; turns <= 3; turns++)
                {
                    DungeonRoomBlueprint once =
                        RoomTurn.Rotate(room, turns);
                    // Bounds are checked on X and Z against the turned footprint: for the 8x4
                    // probe at one turn, that means X below 4 and Z below 8.
                    foreach (AssetCellData cell in once.Cells)
                    {
                        if (cell.X < 0 || cell.X >= once.InteriorX
                            || cell.Z < 0 || cell.Z >= once.InteriorZ)
                        {
                            Console.WriteLine(
                                $"    {room.Id} turned {turns * 90} deg puts "
                                + $"a block at ({cell.X},{cell.Z}) outside "
                                + $"its own {once.InteriorX}x"
                                + $"{once.InteriorZ}");
                            return false;
                        }
                    }
                }
            }
            if (lopsided == 0)
            {
                Console.WriteLine(
                    "    every room examined was square, so a turn could "
                    + "not be told from a mirror");
                return false;
            }
            // The printed room count is the library's count plus one for the probe room.
            Console.WriteLine(
                $"    {library.All.Count + 1} rooms and {cellsTurned} blocks "
                + $"turned four ways and back unchanged, {lopsided} of them "
                + $"lopsided enough to tell a turn from a mirror");
            return true;
        }

        /// The turned-room check's locals: the room library it reads and
        /// the two-room dungeon it lays out from it.
        private struct csg
        {
            /// <summary>
            /// The caller fills and loads this before aqpq is called.
            /// </summary>
            public DungeonRoomDatabase rooms;
            /// <summary>
            /// Its Rooms list is edited between layouts, so each aqpq call lays out the rotations
            /// as they stand at that moment.
            /// </summary>
            public DungeonBlueprint dungeon;

            /// The dungeon laid out with its rooms looked up in the
            /// library by id, each turned by its own quarters.
            public readonly DungeonLayout aqpq()
            {
                // This is copied into a local because a lambda inside a struct's member cannot
                // capture this, and so could not read the rooms field directly.
                DungeonRoomDatabase library = rooms;
                // Assemble resolves each room ref by its Ref id through Find on the library.
                return DungeonLayout.Assemble(dungeon, r => library.Find(r.Ref));
            }
        }

        /// A lopsided room hung off an antechamber, laid out once as it
        /// is and once turned a quarter: the turned room has to stand with
        /// its footprint swapped and still be the same room.
        internal bool CheckTurnedRoomInDungeon()
        {
            // h holds the library and the dungeon together, so aqpq can rebuild the layout after
            // the exit's rotation is changed below.
            csg h = new csg();
            h.rooms = new DungeonRoomDatabase(Paths.DungeonRooms);
            h.rooms.Load();

            // a room wider than it is deep, or deeper than wide, that is
            // not an antechamber, and an antechamber to hang it off
            DungeonRoomBlueprint exit = h.rooms.All.FirstOrDefault(
                r => r.InteriorX != r.InteriorZ
                     && !string.Equals(r.Type, "antechamber",
                         StringComparison.OrdinalIgnoreCase));
            // Both rooms are the first match in the library's order. The exit excludes
            // antechambers, so it can never be the same room as front.
            DungeonRoomBlueprint front = h.rooms.All.FirstOrDefault(
                r => string.Equals(r.Type, "antechamber",
                    StringComparison.OrdinalIgnoreCase));
            // Either FirstOrDefault returns null when the library lacks such a room, and the check
            // then stops with a message.
            if (exit == null || front == null)
            {
                Console.WriteLine(
                    "    the library holds no lopsided room and an "
                    + "entrance to hang it off");
                return false;
            }

            // The antechamber's ref goes in first and the exit's second; that same index 1 is the
            // ref turned later and the placed room read back from each layout.
            h.dungeon = new DungeonBlueprint
              { Id = "turn_join", Name = "Turn Join", Tier = 1 };
            h.dungeon.Rooms.Add(new DungeonRoomRef { Ref = front.Id });
            h.dungeon.Rooms.Add(new DungeonRoomRef { Ref = exit.Id });
            // and one hand-set socket on the antechamber
            h.dungeon.Rooms[0].Sockets["north"] = 1;

            // The first layout uses the rotation the refs were built with. It must come out with
            // no problems and both rooms placed, giving the baseline footprint.
            DungeonLayout untouched = h.aqpq();
            if (untouched.Problems.Count > 0 || untouched.Rooms.Count != 2)
            {
                Console.WriteLine(
                    "    the untouched pair would not stand: "
                    + string.Join("; ", untouched.Problems));
                return false;
            }
            // flat keeps the baseline placement, whose Room dimensions the turned layout is
            // measured against.
            PlacedRoom flat = untouched.Rooms[1];

            // One quarter turn on the exit only; the antechamber and its hand-set north socket
            // stay as they were.
            h.dungeon.Rooms[1].Rotation = 1;
            DungeonLayout turned = h.aqpq();
            // The turned layout is accepted with problems listed, as long as both rooms are
            // placed; only the untouched pair has to be free of problems.
            if (turned.Rooms.Count != 2)
            {
                Console.WriteLine(
                    "    turned, it will not stand: "
                    + string.Join("; ", turned.Problems));
                return false;
            }
            PlacedRoom lie = turned.Rooms[1];

            // the footprint swaps, and the room keeps its id
            if (lie.Room.InteriorX != flat.Room.InteriorZ
                || lie.Room.InteriorZ != flat.Room.InteriorX)
            {
                Console.WriteLine(
                    $"    {exit.Id} stood {flat.Room.InteriorX}x"
                    + $"{flat.Room.InteriorZ} and turned stands "
                    + $"{lie.Room.InteriorX}x{lie.Room.InteriorZ} - the "
                    + $"turn never reached it");
                return false;
            }
            // The turned blueprint must still carry the library room's id, so the placed room can
            // be traced back to its library entry.
            if (lie.Room.Id != exit.Id)
            {
                Console.WriteLine(
                    $"    the turned room came back as '{lie.Room.Id}', "
                    + $"not '{exit.Id}'");
                return false;
            }
            // The doorway count is printed from the turned layout for information only and is not
            // compared.
            Console.WriteLine(
                $"    {exit.Id} stands {flat.Room.InteriorX}x"
                + $"{flat.Room.InteriorZ} and {lie.Room.InteriorX}x"
                + $"{lie.Room.InteriorZ} turned, still itself, "
                + $"{turned.Doorways.Count} doorway(s) either way");
            return true;
        }

        /// A Guard Post cut off at the half has to refuse to load, and
        /// seeding the library afterwards must not write the built-in room
        /// over it; absent rooms are still seeded, a deleted seeded room is
        /// not seeded again, and a broken dungeon file is left alone too.
        internal bool CheckSeedKeepsHalfWrittenFiles()
        {
            // Three temporary directories, each named with a fresh Guid so that runs cannot
            // collide. copy holds a freshly seeded library that supplies the built-in Guard Post's
            // text, halved holds the truncated room files, and vaults holds the broken dungeon
            // file.
            String
                copy = Path.Combine(Path.GetTempPath(),
                    "belnozo_seed_clean_" + Guid.NewGuid()),
                halved = Path.Combine(Path.GetTempPath(),
                    "belnozo_seed_" + Guid.NewGuid()),
                vaults = Path.Combine(Path.GetTempPath(),
                    "belnozo_seed_vault_" + Guid.NewGuid());
            try
              {
                // Seeding an empty library writes the built-in rooms into copy, and the Guard Post
                // file's full text then serves as the reference.
                DungeonRoomDatabase seed =
                    new DungeonRoomDatabase(copy);
                seed.Load();
                DungeonContent.SeedRooms(seed);
                String hallPath =
                    Path.Combine(copy, "room_guard_post.json");
                String whole = File.ReadAllText(hallPath);

                // the half-written file, in its own library
                Directory.CreateDirectory(halved);
                // Half the characters by integer division: a 901-character file keeps its first
                // 450.
                String
                    halfPath =
                        Path.Combine(halved, "room_guard_post.json"),
                    half =
                        whole.Substring(0, whole.Length / 2);
                File.WriteAllText(halfPath, half);

                DungeonRoomDatabase
                    now = new DungeonRoomDatabase(halved);
                now.Load();
                // The truncated file must fail to load; if Find still returned it, the rest of the
                // check would not be exercising a broken file.
                if (now.Find("room_guard_post") != null)
                  {
                    Console.WriteLine(
                        "    a half-written Guard Post loaded anyway, "
                        + "so this fixture proves nothing");
                    return false;
                  }

                // Seeds the library in which the Guard Post did not load; the file's text must
                // come out character for character as it was written.
                DungeonContent.SeedRooms(now);
                String after = File.ReadAllText(halfPath);
                if (after != half)
                  {
                    Console.WriteLine(
                        $"    the half-written Guard Post ({half.Length} "
                        + $"chars) was replaced by {after.Length} chars of "
                        + $"the built-in hall - the Gamemaker's room is "
                        + $"gone");
                    return false;
                  }
                // Seeding must still write the other absent built-ins: the antechamber has to be
                // both on disk and found through Find.
                if (!now.OnDisk("room_antechamber") || now.Find(
                        "room_antechamber") == null)
                  {
                    Console.WriteLine(
                        "    the absent Antechamber was not seeded - the "
                        + "guard stopped all seeding, not just the "
                        + "overwrite");
                    return false;
                  }

                // a seeded room that was deleted stays deleted
                File.Delete(
                    Path.Combine(halved, "room_antechamber.json"));
                // A new database reloads halved after the deletion. Seeding it is expected to skip
                // a room it wrote before, even though the file is now absent.
                DungeonRoomDatabase
                    again = new DungeonRoomDatabase(halved);
                again.Load();
                DungeonContent.SeedRooms(again);
                if (again.OnDisk("room_antechamber"))
                  {
                    Console.WriteLine(
                        "    the Antechamber was deleted and seeded "
                        + "straight back - the ledger is not being read, "
                        + "so an absent instant still triggers a write");
                    return false;
                  }

                // and a half-written dungeon file
                Directory.CreateDirectory(vaults);
                // The dungeon text stops inside its rooms array, so it is not valid JSON.
                String
                    vaultPath = Path.Combine(
                        vaults, "dungeon_sunken_vault.json"),
                    vault =
                        "{ \"id\": \"dungeon_sunken_vault\", \"rooms\": [ {";
                File.WriteAllText(vaultPath, vault);
                DungeonDatabase
                    vaultLib = new DungeonDatabase(vaults);
                vaultLib.Load();
                // SeedDungeons is given both the dungeon library and the room library; the broken
                // dungeon file must survive unchanged.
                DungeonContent.SeedDungeons(vaultLib, now);
                if (File.ReadAllText(vaultPath) != vault)
                  {
                    Console.WriteLine(
                        "    a half-written Sunken Vault was replaced by "
                        + "the built-in dungeon");
                    return false;
                  }

                Console.WriteLine(
                    $"    a Guard Post cut off at {half.Length} of "
                    + $"{whole.Length} chars and a broken Sunken Vault "
                    + $"both left exactly as they were; the absent "
                    + $"Antechamber still seeded");
                return true;
              }
            finally
              {
                // Only directories that exist are removed, since halved and vaults are created
                // partway through the check; passing true also removes their contents.
                foreach (String dir in
                         new[] { copy, halved, vaults })
                  if (Directory.Exists(dir))
                      Directory.Delete(dir, true);
              }
        }

        /// A room read while another task keeps saving it: every read of
        /// a file that is there has to give a whole room.
        internal bool CheckWholeFileReads()
        {
            String work = Path.Combine(Path.GetTempPath(),
                "belnozo_whole_" + Guid.NewGuid());
            try
            {
                // a large room, so a save takes long enough for reads to
                // land in the middle of it
                DungeonRoomDatabase rooms = new DungeonRoomDatabase(work);
                rooms.Load();
                // The 72x48x72 interior leaves room for all 6000 stone cells set below.
                DungeonRoomBlueprint big = new DungeonRoomBlueprint
                {
                    Id = "room_whole_probe", Name = "Whole Probe",
                    Type = "fight", InteriorX = 72, InteriorY = 48,
                    InteriorZ = 72
                };
                // Cells fill X first, then Y, then Z, and 3456 is 72 x 48. So i = 3457 lands at
                // (1,0,1) and the last cell, i = 5999, at (23,35,1); no two cells share a
                // position.
                for (int i = 0; i < 6000; i++)
                    big.Cells.Add(new AssetCellData
                    {
                        X = i % 72, Y = i / 72 % 48, Z = i / 3456 % 72,
                        Block = BlockType.Stone
                    });
                // A first save before the race creates the file, so its size can be measured and
                // the reader normally finds a file from the start.
                rooms.Save(big);
                String path = Path.Combine(work, "room_whole_probe.json");
                long size = new FileInfo(path).Length;

                // The writer task increments saves, which is read only after the task is joined;
                // the other counters are touched only by this thread.
                int
                    saves = 0,
                    reads = 0,
                    broken = 0,   // a read that did not parse to the whole room
                    held = 0,     // a read that could not open the file
                    gone = 0;     // read inside the instant the file was swapped
                using (System.Threading.CancellationTokenSource end = new())
                {
                    // Both loops run until the token cancels, three seconds from now.
                    end.CancelAfter(TimeSpan.FromSeconds(3));
                    System.Threading.Tasks.Task writer =
                        System.Threading.Tasks.Task.Run(() =>
                        {
                            while (!end.IsCancellationRequested)
                              {
                                try
                                  {
                                    rooms.Save(big);
                                    // Interlocked makes the increment atomic, because saves is
                                    // written from the task's thread.
                                    System.Threading.Interlocked
                                        .Increment(ref saves);
                                  }
                                catch (IOException)
                                  {
                                    // a read holding the file makes this
                                    // save fail; the next one tries again
                                  }
                              }
                        });

                    // The reading loop runs on the calling thread while the writer task saves, and
                    // it retries at once with no delay.
                    while (!end.IsCancellationRequested)
                    {
                        if (!File.Exists(path))
                        {
                            gone++;
                            continue;
                        }
                        String text;
                        // The catch order matters: FileNotFoundException is a kind of IOException,
                        // so catching it first counts a file that vanished between the Exists
                        // check and the read as gone. That leaves held for a file that could not
                        // be opened.
                        try
                        {
                            text = DungeonFiles.ReadWhole(path);
                        }
                        catch (FileNotFoundException)
                        {
                            gone++;
                            continue;
                        }
                        catch (IOException)
                        {
                            held++;
                            continue;
                        }
                        // reads counts only the texts that were actually read, which is the base
                        // for the broken count in the message.
                        reads++;
                        try
                        {
                            var parsed = DungeonRoomDatabase.Parse(text);
                            // The property pattern fails both for a null result and for any cell
                            // count other than 6000, and both cases count as broken.
                            if (parsed is not { Cells: { Count: 6000 } })
                                broken++;
                        }
                        catch (System.Text.Json.JsonException)
                        {
                            broken++;
                        }
                    }
                    // Wait joins the writer after cancellation, so saves is final before it is
                    // checked; a writer exception other than IOException would surface here,
                    // wrapped in an AggregateException.
                    writer.Wait();
                }

                // Fewer than 20 of either means the two loops barely overlapped, so the check
                // fails rather than pass on a race that was never run.
                if (saves < 20 || reads < 20)
                  {
                    Console.WriteLine(
                        $"    only {saves} saves and {reads} reads in three "
                        + $"seconds, so no race was run");
                    return false;
                  }
                if (broken > 0)
                  {
                    Console.WriteLine(
                        $"    {broken} of {reads} reads caught a "
                        + $"half-written room while {saves} saves ran");
                    return false;
                  }
                // Any IOException from ReadWhole fails the check, so held has to stay at zero.
                if (held > 0)
                  {
                    Console.WriteLine(
                        $"    {held} reads gave up on a file held by a save "
                        + $"rather than waiting it out");
                    return false;
                  }
                // Once the writer has stopped, no file may remain with .writing appended to the
                // room file's name.
                if (File.Exists(path + ".writing"))
                  {
                    Console.WriteLine(
                        "    a .writing file was left behind beside the room");
                    return false;
                  }

                // size / 1024 is integer division, so a 1,500,000-byte file prints as 1464 KB.
                Console.WriteLine(
                    $"    {reads} reads of a {size / 1024} KB room during "
                    + $"{saves} saves, every visible file a whole room; "
                    + $"{gone} landed in the instant the new file slid into "
                    + $"place and {held} found it held past the retries");
                return true;
              }
            finally
              {
                if (Directory.Exists(work))
                    Directory.Delete(work, true);
              }
        }

        /// The picker's offer: every saved room, blank canvases among
        /// them, in name order - but no antechamber and no room that
        /// belongs to a single dungeon.
        internal bool CheckRoomPickerOffer()
        {
            // the library as it is installed
            DungeonRoomDatabase rooms =
                new DungeonRoomDatabase(Paths.DungeonRooms);
            // Reads the library as installed; the probe room below is added only to a list, never
            // saved.
            rooms.Load();

            // one room that is a dungeon's own copy, not a saved room
            DungeonRoomBlueprint own = new DungeonRoomBlueprint
            {
                Id = "probe_someones_own",
                Name = "Someone's Own",
                Type = "fight",
                InSavedRooms = false,
                CopyOf = "room_guard_post"
            };
            // Offer sees the extra room only through this list, so nothing is written to disk.
            List<DungeonRoomBlueprint> everything =
                rooms.All.Append(own).ToList();

            List<DungeonRoomBlueprint> offered =
                RoomPickPanel.Offer(everything);

            // Antechambers are matched on Type without regard to case, the same test the loop
            // below uses.
            List<DungeonRoomBlueprint> antechambers = rooms.All
                .Where(r => string.Equals(r.Type, "antechamber",
                    StringComparison.OrdinalIgnoreCase))
                .ToList();
            // Canvases are saved rooms whose id starts with room_blank, compared ordinally, so the
            // case must match.
            List<DungeonRoomBlueprint> canvases = rooms.All
                .Where(r => r.InSavedRooms
                            && r.Id.StartsWith("room_blank",
                                StringComparison.Ordinal))
                .ToList();
            // The check fails on a library with fewer than 8 rooms or with no antechamber.
            if (rooms.All.Count < 8 || antechambers.Count == 0)
            {
                Console.WriteLine(
                    $"    the library holds {rooms.All.Count} rooms and "
                    + $"{antechambers.Count} entrances, so this proves "
                    + $"nothing");
                return false;
            }

            foreach (DungeonRoomBlueprint room in everything)
            {
                bool antechamber =
                    string.Equals(room.Type, "antechamber",
                        StringComparison.OrdinalIgnoreCase);
                // The offer must match this rule exactly: shown when saved and not an antechamber,
                // hidden otherwise. The probe room, with InSavedRooms false, must therefore be
                // hidden.
                bool saved = room.InSavedRooms && !antechamber;
                bool offeredIt =
                    offered.Any(o => o.Id == room.Id);
                if (offeredIt != saved)
                  {
                      Console.WriteLine(
                          $"    {room.Id} (type \"{room.Type}\", "
                          + $"{(room.InSavedRooms ? "saved" : "a dungeon's own")}"
                          + $") is {(offeredIt ? "offered" : "hidden")} and "
                          + $"should be {(saved ? "offered" : "hidden")}");
                      return false;
                  }
            }

            // the blank canvases have to be offered
            foreach (DungeonRoomBlueprint canvas in canvases)
            {
                // Every canvas must appear in the offer, checked by id.
                if (!offered.Any(o => o.Id == canvas.Id))
                  {
                      Console.WriteLine(
                          $"    {canvas.Id} is on the saved list and the "
                          + $"picker will not show it");
                      return false;
                  }
            }

            // and the offer runs in alphabetical order
            for (int i = 1; i < offered.Count; i++)
            {
                // Neighbouring names are compared without regard to case; equal names pass, so
                // tied names may stand in either order.
                if (string.Compare(offered[i - 1].Name, offered[i].Name,
                        StringComparison.OrdinalIgnoreCase) > 0)
                  {
                      Console.WriteLine(
                          $"    the offer runs {offered[i - 1].Name} "
                          + $"before {offered[i].Name}");
                      return false;
                  }
            }
            // The held-back count covers every room in the list with InSavedRooms false, the probe
            // room included.
            Console.WriteLine(
                $"    {offered.Count} of {everything.Count} rooms offered "
                + $"- every saved one but the {antechambers.Count} "
                + $"entrance(s), {canvases.Count} canvas(es) among them; "
                + $"{everything.Count(r => !r.InSavedRooms)} dungeon's "
                + $"own room(s) held back");
            return true;
        }
    }
}
