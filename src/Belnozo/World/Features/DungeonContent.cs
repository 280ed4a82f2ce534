/*
 * Builds the built-in dungeon rooms and one dungeon from hard-coded voxel blueprints, then stores
 * them through the room and dungeon databases. SeedRooms reads a ".seeded" ledger in the room
 * folder and passes each built-in room whose id is not yet listed to Seed. It rewrites the ledger
 * only when a new id was added. Seed saves a room only when the database neither holds its id nor
 * has a file for it. Room builders fill cell lists with Box and Lanterns and attach sockets and
 * markers, and SunkenVault refers to those rooms and markers by list position, so the order of
 * both lists is part of the dungeon's wiring.
 */
using Belnozo.Items;

namespace Belnozo.World.Features;

/// <summary>The built-in dungeon collection, assembled from blueprints.</summary>
public static class DungeonContent
{
    /// <summary>Invoked at the start of room seeding, before the core rooms are offered.</summary>
    internal static Action? Seeding;

    /// <summary>
    /// Runs the Seeding hook first, then checks each built-in against the ledger. A room whose id
    /// is new to the ledger is passed to Seed, which may still decline to save it.
    /// </summary>
    public static void SeedRooms(DungeonRoomDatabase rooms)
    {
        // The null-conditional call means having no subscriber is fine.
        Seeding?.Invoke();
        // Offer each built-in exactly once per install. The ledger is the difference between
        // a built-in the player deleted by hand and one that was never offered: remove the file and
        // every built-in is offered again; keep it and removals stick. The first run without a ledger
        // writes it after offering everything, and offering never overwrites what is already on disk.
        HashSet<string> offered = ReadLedger(rooms.Folder);
        // Stays false when every built-in is already in the ledger, so a run that offers nothing
        // leaves the ledger file untouched.
        bool changed = false;
        foreach (DungeonRoomBlueprint room in new[]
        {
            Antechamber(), GuardPost(), GapRun(), LedgeGallery(), TreasureNook(), BossHall()
        })
        {
            // Add returns false for an id already in the ledger, ignoring case, so a deleted
            // built-in is not recreated. The id is recorded before Seed runs, so it counts as
            // offered even when Seed refuses it because a file already exists.
            if (!offered.Add(room.Id)) continue;
            changed = true;
            Seed(rooms, room);
        }
        // The whole set is written back, so ids read from disk are kept alongside the newly added
        // ones.
        if (changed) WriteLedger(rooms.Folder, offered);
    }

    // One id per line, sorted for stable diffs. A blank or missing file is not an error.
    private static HashSet<string> ReadLedger(string folder)
    {
        string path = Path.Combine(folder, ".seeded");
        // With no ledger the set starts empty and every built-in is offered.
        if (!File.Exists(path)) return new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Only zero-length lines are dropped. With OrdinalIgnoreCase, "Room_X" and "room_x" count
        // as one id.
        return new HashSet<string>(File.ReadAllLines(path).Where(l => l.Length > 0), StringComparer.OrdinalIgnoreCase);
    }

    private static void WriteLedger(string folder, HashSet<string> offered)
    {
        // Creates the room folder if it is missing, since the ledger may be written before any
        // room file exists.
        Directory.CreateDirectory(folder);
        // Sorted case-insensitively so the file content does not depend on HashSet order.
        File.WriteAllLines(Path.Combine(folder, ".seeded"), offered.Order(StringComparer.OrdinalIgnoreCase));
    }

    public static void SeedDungeons(DungeonDatabase dungeons, DungeonRoomDatabase rooms)
    {
        // Uses the same rule as Seed: a loaded dungeon or an unloadable file with this id blocks
        // seeding. There is no ledger here, so a deleted dungeon file is saved again on the next
        // call.
        if (dungeons.Find("dungeon_sunken_vault") is not null
            || dungeons.OnDisk("dungeon_sunken_vault")) return;
        dungeons.Save(SunkenVault());
    }

    private static void Seed(DungeonRoomDatabase rooms, DungeonRoomBlueprint room)
    {
        // A file that shares an id but fails to load is refused, NOT treated as absent:
        // overwriting a broken file would erase customised content.
        if (rooms.Find(room.Id) is not null) return;
        // The id is not loaded, but a file with that id exists.
        if (rooms.OnDisk(room.Id))
        {
            Console.WriteLine($"Dungeon room '{room.Id}' is on disk but did not load - it is NOT" +
                " being replaced with the built-in one. Fix or remove the file to reseed it.");
            return;
        }
        rooms.Save(room);
    }

    private static void Box(List<AssetCellData> cells,
        int x0, int y0, int z0, int x1, int y1, int z1, BlockType block)
    {
        // Bounds are inclusive on every axis. For example, Box(12,0,12,23,0,23) adds 12×1×12 = 144
        // cells. If any start exceeds its end, nothing is added. Cells are appended in y, then z,
        // then x order.
        for (int y = y0; y <= y1; y++) for (int z = z0; z <= z1; z++) for (int x = x0; x <= x1; x++)
            cells.Add(new AssetCellData { X = x, Y = y, Z = z, Block = block });
    }

    private static RoomMarker Mark(string kind, int x, int y, int z) =>
        new() { Kind = kind, X = x, Y = y, Z = z };

    /// <summary>
    /// The wall name and offset along that wall identify the socket; dungeons connect rooms by wall
    /// name.
    /// </summary>
    private static RoomSocket Sock(string wall, int offset) => new() { Wall = wall, Offset = offset };

    // Twin rows of lanterns at height y along each wall, spaced `every` apart.
    private static void Lanterns(List<AssetCellData> cells, int ix, int iz, int y, int every)
    {
        // Positions start at every/2 and step by every while staying inside the interior. For
        // example, Antechamber (36, every 12) places lanterns at x = 6, 18 and 30 on rows z = 0
        // and z = 35, and likewise along z. That gives 12 lanterns with no corner doubled.
        for (int x = every / 2; x < ix; x += every)
        {
            cells.Add(new AssetCellData { X = x, Y = y, Z = 0, Block = BlockType.Lantern });
            cells.Add(new AssetCellData { X = x, Y = y, Z = iz - 1, Block = BlockType.Lantern });
        }
        for (int z = every / 2; z < iz; z += every)
        {
            cells.Add(new AssetCellData { X = 0, Y = y, Z = z, Block = BlockType.Lantern });
            cells.Add(new AssetCellData { X = ix - 1, Y = y, Z = z, Block = BlockType.Lantern });
        }
    }

    private static DungeonRoomBlueprint Antechamber()
    {
        var cells = new List<AssetCellData>();
        // A one-voxel sandstone-free timber floor patch of 12×12 centred in the 36×36 interior,
        // because 12 + 23 = 35.
        Box(cells, 12, 0, 12, 23, 0, 23, BlockType.SawnTimber);
        Lanterns(cells, 36, 36, 5, 12);
        return new DungeonRoomBlueprint
        {
            Id = "room_antechamber", Name = "Antechamber", Type = "antechamber", SizeClass = "small",
            InteriorX = 36, InteriorY = 16, InteriorZ = 36, Cells = cells,
            Furniture = [new BuildingFurnitureItem { AssetId = "brazier_indoor", X = 5, Z = 27 }],
            Sockets = [Sock("north", 18)],
            Markers = [Mark("checkpoint", 18, 2, 16), Mark("exitPortal", 6, 1, 28)],
            Notes = "Arrival and respawn. The exit back to daylight lives here.",
        };
    }

    private static DungeonRoomBlueprint GuardPost()
    {
        var cells = new List<AssetCellData>();
        // Four cover pillars.
        Box(cells, 16, 0, 16, 20, 9, 20, BlockType.Cobble);
        // Each pillar is 5×10×5. The x and z ranges mirror about the room centre, since 16 + 55 =
        // 71 in a 72-wide interior.
        Box(cells, 51, 0, 16, 55, 9, 20, BlockType.Cobble);
        Box(cells, 16, 0, 51, 20, 9, 55, BlockType.Cobble);
        Box(cells, 51, 0, 51, 55, 9, 55, BlockType.Cobble);
        Lanterns(cells, 72, 72, 6, 14);
        return new DungeonRoomBlueprint
        {
            Id = "room_guard_post", Name = "Guard Post", Type = "fight", SizeClass = "medium",
            InteriorX = 72, InteriorY = 24, InteriorZ = 72, Cells = cells,
            Sockets = [Sock("south", 36), Sock("north", 36)],
            Markers = [Mark("spawner", 27, 1, 27), Mark("spawner", 27, 1, 45),
                Mark("spawner", 45, 1, 36), Mark("chest", 64, 1, 36)],
            Notes = "Open hall, four cover pillars, the strongbox against the east wall.",
        };
    }

    private static DungeonRoomBlueprint GapRun()
    {
        var cells = new List<AssetCellData>();
        // Four 2-deep steps whose tops rise from y = 0 to y = 3 lead up to the first platform at y
        // = 4.
        Box(cells, 32, 0, 2, 39, 0, 3, BlockType.Plank);
        Box(cells, 32, 0, 4, 39, 1, 5, BlockType.Plank);
        Box(cells, 32, 0, 6, 39, 2, 7, BlockType.Plank);
        Box(cells, 32, 0, 8, 39, 3, 9, BlockType.Plank);
        // Main-line platforms at y = 4. The air gaps along z between them are 5 (z 17–21), 6, 6, 7
        // (z 52–58) and 5, matching the 5–7 in Notes.
        Box(cells, 30, 4, 10, 41, 4, 16, BlockType.Plank);
        Box(cells, 33, 4, 22, 38, 4, 27, BlockType.Plank);
        Box(cells, 33, 4, 34, 38, 4, 39, BlockType.Plank);
        Box(cells, 33, 4, 46, 38, 4, 51, BlockType.Plank);
        Box(cells, 33, 4, 59, 38, 4, 64, BlockType.Plank);
        Box(cells, 30, 4, 70, 41, 4, 79, BlockType.Plank);
        // Two steps descend from the last platform at the north end.
        Box(cells, 32, 0, 80, 39, 3, 80, BlockType.Plank);
        Box(cells, 32, 0, 81, 39, 1, 81, BlockType.Plank);
        // East sprint platforms, with one chest up here.
        Box(cells, 56, 4, 12, 60, 4, 15, BlockType.DarkPlank);
        // Side-line platforms leave 9-voxel gaps: z 16–24, 29–37 and 42–50. The chest marker (58,
        // 5, 54) sits just above the last platform, which spans x 56–60 and z 51–56 at y = 4.
        Box(cells, 56, 4, 25, 60, 4, 28, BlockType.DarkPlank);
        Box(cells, 56, 4, 38, 60, 4, 41, BlockType.DarkPlank);
        Box(cells, 56, 4, 51, 60, 4, 56, BlockType.DarkPlank);
        Lanterns(cells, 72, 84, 7, 14);
        return new DungeonRoomBlueprint
        {
            Id = "room_gap_run", Name = "The Gap Run", Type = "parkour", SizeClass = "large",
            InteriorX = 72, InteriorY = 20, InteriorZ = 84, Cells = cells,
            Sockets = [Sock("south", 36), Sock("north", 36), Sock("east", 53)],
            Markers = [Mark("checkpoint", 35, 5, 12), Mark("checkpoint", 35, 5, 75),
                Mark("resetBasin", 36, 1, 42), Mark("chest", 58, 5, 54)],
            Notes = "Required gaps 5-7 (walk-safe). East sprint line gaps 9 to the treasury.",
        };
    }

    private static DungeonRoomBlueprint LedgeGallery()
    {
        var cells = new List<AssetCellData>();
        // A solid block 4 voxels tall (y 0–3) forms the gallery along the east side. The smaller
        // two-high cobble box beside it serves as a step up to it.
        Box(cells, 42, 0, 0, 65, 3, 65, BlockType.Cobble);
        Box(cells, 36, 0, 6, 41, 1, 11, BlockType.Cobble);
        Box(cells, 10, 0, 20, 16, 2, 26, BlockType.MossStone);
        Box(cells, 10, 0, 44, 16, 2, 50, BlockType.MossStone);
        Lanterns(cells, 66, 66, 6, 14);
        return new DungeonRoomBlueprint
        {
            Id = "room_ledge_gallery", Name = "Ledge Gallery", Type = "hybrid", SizeClass = "large",
            InteriorX = 66, InteriorY = 20, InteriorZ = 66, Cells = cells,
            Sockets = [Sock("south", 18), Sock("north", 18)],
            Markers = [Mark("spawner", 18, 1, 18), Mark("spawner", 18, 1, 48),
                Mark("checkpoint", 18, 1, 4), Mark("chest", 54, 5, 54)],
            Notes = "The 4-voxel gallery is mob-proof; fight below or shoot from above.",
        };
    }

    private static DungeonRoomBlueprint TreasureNook()
    {
        var cells = new List<AssetCellData>();
        // A 44×44 floor patch (x and z 8–51) centred in the 60×60 interior.
        Box(cells, 8, 0, 8, 51, 0, 51, BlockType.Sandstone);
        Lanterns(cells, 60, 60, 6, 12);
        return new DungeonRoomBlueprint
        {
            Id = "room_treasure_nook", Name = "The Vault", Type = "treasure", SizeClass = "large",
            InteriorX = 60, InteriorY = 20, InteriorZ = 60, Cells = cells,
            Sockets = [Sock("west", 30)],
            Markers = [Mark("chest", 20, 2, 20), Mark("chest", 40, 2, 40)],
            Notes = "Dead end by design - the reward justifies the road.",
        };
    }

    private static DungeonRoomBlueprint BossHall()
    {
        var cells = new List<AssetCellData>();
        // These four boxes form an 8-wide, 2-high rim around the 120×120 floor. The x-side boxes
        // span only z 8–111, so corner cells are not added twice.
        Box(cells, 0, 0, 0, 119, 1, 7, BlockType.Cobble);
        Box(cells, 0, 0, 112, 119, 1, 119, BlockType.Cobble);
        Box(cells, 0, 0, 8, 7, 1, 111, BlockType.Cobble);
        Box(cells, 112, 0, 8, 119, 1, 111, BlockType.Cobble);
        // Four 6×15×6 stone columns placed symmetrically, since 30 + 89 = 119.
        Box(cells, 30, 0, 30, 35, 14, 35, BlockType.Stone);
        Box(cells, 84, 0, 30, 89, 14, 35, BlockType.Stone);
        Box(cells, 30, 0, 84, 35, 14, 89, BlockType.Stone);
        Box(cells, 84, 0, 84, 89, 14, 89, BlockType.Stone);
        // Lanterns sit at 10, 30, …, 110, which is 6 per wall row and 24 in total.
        Lanterns(cells, 120, 120, 8, 20);
        return new DungeonRoomBlueprint
        {
            Id = "room_boss_hall", Name = "The Boss Hall", Type = "boss", SizeClass = "boss",
            InteriorX = 120, InteriorY = 40, InteriorZ = 120, Cells = cells,
            Sockets = [Sock("south", 60)],
            Markers = [Mark("bossAnchor", 60, 1, 36), Mark("chest", 60, 1, 90)],
            Notes = "40 headroom holds a boss past 15m with air to spare.",
        };
    }

    private static DungeonBlueprint SunkenVault()
    {
        // Room and Marker values are zero-based positions in Rooms and in that room's Markers
        // list. For example, Room = 1, Marker = 3 is the guard post's chest at (64, 1, 36).
        // Reordering either list silently moves these spawners and chests.
        return new DungeonBlueprint
        {
            Id = "dungeon_sunken_vault", Name = "The Sunken Vault", Tier = 2,
            Repopulate = "onReEntry", BossDoor = "allRoomsCleared",
            // 0 antechamber -(north)-> 1 guard post -(north)-> 2 gap run; east forks to the vault;
            // north of the gap run is the ledge gallery; the boss hall caps the line.
            Rooms =
            [
                new() { Ref = "room_antechamber", Sockets = { ["north"] = 1 } },
                new() { Ref = "room_guard_post", Sockets = { ["north"] = 2 } },
                new() { Ref = "room_gap_run", Sockets = { ["north"] = 3, ["east"] = 4 } },
                new() { Ref = "room_ledge_gallery", Sockets = { ["north"] = 5 } },
                new() { Ref = "room_treasure_nook" },
                new() { Ref = "room_boss_hall" },
            ],
            Spawners =
            [
                new() { Room = 1, Marker = 0, Mob = "wolf", Count = 2 },
                new() { Room = 1, Marker = 1, Mob = "wolf", Count = 2 },
                new() { Room = 1, Marker = 2, Mob = "skeleton", Count = 2 },
                new() { Room = 3, Marker = 0, Mob = "skeleton", Count = 3,
                    Override = new MobStatOverride { HealthPoints = 70f } },
                new() { Room = 3, Marker = 1, Mob = "wolf", Count = 3 },
            ],
            Chests =
            [
                new() { Room = 1, Marker = 3, Asset = "loot_chest_ironbound",
                    Loot = [new() { ItemId = "rolled", Chance = 100f },
                            new() { ItemId = "swift_arrow", Chance = 60f, CountMin = 4, CountMax = 10 }] },
                new() { Room = 2, Marker = 3, Asset = "loot_chest_mossy",
                    Loot = [new() { ItemId = "rolled", Chance = 100f }] },
                new() { Room = 3, Marker = 3, Asset = "loot_chest_common",
                    Loot = [new() { ItemId = "lead_ball", Chance = 100f, CountMin = 6, CountMax = 14 }] },
                new() { Room = 4, Marker = 0, Asset = "loot_chest_gilded",
                    Loot = [new() { ItemId = "rolled", Chance = 100f },
                            new() { ItemId = "rolled", Chance = 100f }] },
                new() { Room = 4, Marker = 1, Asset = "loot_chest_reliquary",
                    Loot = [new() { ItemId = "rolled", Chance = 100f },
                            new() { ItemId = "rolled", Chance = 60f }] },
                new() { Room = 5, Marker = 1, Asset = "loot_chest_grand_hoard",
                    Loot = [new() { ItemId = "rolled", Chance = 100f },
                            new() { ItemId = "rolled", Chance = 100f },
                            new() { ItemId = "rolled", Chance = 100f }] },
            ],
            Bosses =
            [
                new() { Room = 5, Mob = "brute", SizeMultiplier = 3.2f,
                    Override = new MobStatOverride
                        { HealthPoints = 720f, DamagePoints = 36f, ChaseSpeedMetres = 4.8f },
                    Abilities = ["Charge", "GroundSlam", "Enrage"],
                    Loot = [new() { ItemId = "rolled", Chance = 100f },
                            new() { ItemId = "rolled", Chance = 100f },
                            new() { ItemId = "rolled", Chance = 60f }] },
            ],
        };
    }
}
