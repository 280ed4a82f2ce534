/*
 * Four more checks of PhysicsSelfTest, plus ReadJournal. Each check builds its own fixture, runs
 * it through the game's classes, prints the reason for a failure and returns false. The journal
 * check fills an AchievementKeeper and an item shelf, then reads back what JournalScreen drew
 * through ReadJournal, which draws one frame with the mouse off screen. The seal check works out
 * from the doorway and room geometry where each room's seal layer must lie, and compares that
 * against what DungeonFeature reports. The boss check steps a fight rig from entry to the boss
 * room's middle. WallHeights collects the lines that CheckRoomJoint writes into a shared scope.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// The journal reads back earned and open achievements top to foot, the
    /// card on every boss, the sword shelf of the collection page (without
    /// the player's own blade), and the tab bar has a JOURNAL tab.
    /// </summary>
    private static bool JournalReadsBack()
    {
        // A dungeon with only one boss, so the boss card must read "0 OF 1".
        var vault = OneBossDungeon("d_journal_vault", "Journal Vault", "glare_skeleton", "");
        var keeper = new AchievementKeeper(ScratchBook(null)) { Dungeons = () => new[] { vault } };
        var player = new Player();
        // Restores a kill count of 212, so one achievement must show "212 OF 500". The two Earn
        // calls below make the header read "2 / " followed by the total.
        keeper.RestoreFrom(Array.Empty<string>(), new Dictionary<string, int> { ["kills"] = 212 }, null);
        keeper.Earn(Achievements.KillWith(Archetype.Sword), player);
        keeper.Earn(Achievements.Learn(GearUse.Wear, 1), player);
        var items = new ItemDatabase(Paths.Items, true);
        items.Load();
        // The shelf lives in its own new temporary folder, so runs never share one. The finally
        // block deletes that folder.
        var shelf = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo-journal-" + Guid.NewGuid().ToString("N")), false);
        try
        {
            // The designs offered on the first ring and on the last ring. The shelf's total must
            // be at least the larger of the two, so it counts designs across all rings.
            var firstRing = Blueprints.Eligible(items.All, BlueprintKind.Sword, 1);
            var lastRing = Blueprints.Eligible(items.All, BlueprintKind.Sword, WorldRings.Count);
            if (firstRing.Count == 0)
            {
                Console.WriteLine("    FLOOR: no sword design to collect");
                return false;
            }
            // One design is granted, and the player's own blade is saved alongside it. Collected
            // must still be 1, which shows the own blade is not counted on the sword shelf.
            Blueprints.Grant(shelf, firstRing[0]);
            var ownBlade = ItemDefinition.NewWeapon(Archetype.Sword);
            ownBlade.Id = "my_own_journal_blade";
            ownBlade.Name = "My Own Journal Blade";
            ownBlade.Forge = new ForgeBlueprint { Kind = ForgeWeaponKind.Sword };
            ownBlade.Forge.Cells.Add(new ForgeCellData { Material = ForgeMaterial.Wood });
            shelf.Save(ownBlade);
            var swords = Blueprints.Collection(items.All, shelf).First(s => s.Kind == BlueprintKind.Sword);
            if (swords.Collected.Count != 1 || swords.Total < Math.Max(firstRing.Count, lastRing.Count))
            {
                Console.WriteLine($"    the sword shelf reads {swords.Collected.Count} of {swords.Total} " +
                    $"(ring 1 offers {firstRing.Count}, the last ring {lastRing.Count})");
                return false;
            }

            var ui = new UiRenderer();
            var widgets = new Widgets(ui);
            var journal = new JournalScreen(widgets);
            // Redraws on every call, so each reading reflects the current page, scroll position
            // and chosen card.
            string Aloud() => ReadJournal(ui, widgets, journal, keeper, items, shelf);

            journal.Show(JournalScreen.Page.Achievements);
            if (!Aloud().Contains("HOW TO EARN"))
            {
                Console.WriteLine("    FLOOR: the journal did not read back at all: " + Aloud());
                return false;
            }

            var pages = new List<string>();
            // Takes one scroll step for each achievement and each group, plus one more, scrolling
            // down one notch each time. Every page drawn along the way is kept, so a text shown
            // anywhere between the top and the foot counts.
            for (int step = 0; step <= Achievements.All.Count + Enum.GetValues<AchievementGroup>().Length; step++)
            {
                pages.Add(Aloud());
                journal.OnScroll(-1f);
            }
            string scrolled = string.Join(" | ", pages);
            var expected = new List<string>
            {
                $"2 / {Achievements.All.Count}", "EARNED", "+900 XP", "+2500 XP", $"212 OF {500}", $"0 OF {50}",
            };
            expected.AddRange(Achievements.All.Select(a => a.Name.ToUpperInvariant()));
            expected.AddRange(Enum.GetValues<AchievementGroup>().Select(Achievements.GroupName));
            foreach (string text in expected)
            {
                if (!scrolled.Contains(text))
                {
                    Console.WriteLine("    scrolled top to foot, the achievements page never says \"" + text + "\": " + pages[pages.Count - 1]);
                    return false;
                }
            }

            // Choosing the boss milestone opens its card, which lists the vault's boss and dungeon
            // names in upper case and its progress.
            journal.ChooseForChecks("milestone.bosses");
            string bossCard = Aloud();
            if (!bossCard.Contains("STILL STANDING") || !bossCard.Contains("GLARE SKELETON - JOURNAL VAULT") || !bossCard.Contains("0 OF 1"))
            {
                Console.WriteLine("    the card on every boss reads: " + bossCard);
                return false;
            }

            journal.Show(JournalScreen.Page.Collections);
            string collections = Aloud();
            // The collection page must show the shelf as 1 of its total and the granted design's
            // name, and must never show the player's own blade.
            if (!collections.Contains("SWORDS")
                || !collections.Contains($"1 / {swords.Total}")
                || !collections.Contains(firstRing[0].Name.ToUpperInvariant())
                || collections.Contains("MY OWN JOURNAL BLADE"))
            {
                Console.WriteLine("    the collection page reads: " + collections);
                return false;
            }

            // Draws only the tab bar, with the mouse off screen and callbacks that do nothing, so
            // it can be read back without any effect.
            ui.Begin(TalkWidth, TalkHeight);
            widgets.BeginFrame(new Vector2(-1f, -1f));
            PlayerChrome.DrawTabs(widgets, TalkWidth, PlayerTab.Journal, "", _ => { }, () => { });
            if (!ReadBack(ui).Any(w => w.Text == "JOURNAL"))
            {
                Console.WriteLine("    the tab bar has no JOURNAL tab");
                return false;
            }
            return true;
        }
        finally
        {
            // Cleanup errors are swallowed, so a folder that cannot be deleted never replaces the
            // check's own result.
            try
            {
                Directory.Delete(shelf.Directory, true);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Two overloads return the material, the fourth element, from either shape of cell tuple: one
    /// whose third element is a ForgeLayer, one whose third element is an int.
    /// </summary>
    private static ForgeMaterial MaterialOf((int, int, ForgeLayer, ForgeMaterial) cell) => cell.Item4;

    private static ForgeMaterial MaterialOf((int, int, int, ForgeMaterial) cell) => cell.Item4;

    /// <summary>
    /// Every doorway of two probes and of every shipped dungeon is shut, on
    /// each side, by one layer one voxel thick that covers the doorway's own
    /// window, lies outside every room but a flush door's own, and sits one
    /// step from the room it shuts.
    /// </summary>
    private static bool DoorwaySealsAreOneLayer()
    {
        // The hub has six sockets: the four walls plus up and down. Rooms 5 and 6 are shifted by 2
        // and -2 in Y, so the up and down doorways are expected to be 3-voxel shafts.
        var hub = FightRoom("bf_hub", FlaxBlockSize, 8, FlaxBlockSize, Array.Empty<(string, int)>());
        var cell = FightRoom("bf_cell", 10, 6, 10, Array.Empty<(string, int)>());
        var pieces = new List<DungeonRoomBlueprint> { hub, cell };
        var hubProbe = new DungeonBlueprint
        {
            Id = "bf_hub_probe",
            Rooms =
            [
                new DungeonRoomRef { Ref = hub.Id, Sockets = { ["north"] = 1, ["south"] = 2, ["east"] = 3, ["west"] = 4, ["up"] = 5, ["down"] = 6 } },
                new DungeonRoomRef { Ref = cell.Id },
                new DungeonRoomRef { Ref = cell.Id },
                new DungeonRoomRef { Ref = cell.Id },
                new DungeonRoomRef { Ref = cell.Id },
                new DungeonRoomRef { Ref = cell.Id, ShiftY = 2 },
                new DungeonRoomRef { Ref = cell.Id, ShiftY = -2 },
            ],
        };
        // Two cells joined by an up socket with no shift; the doorway between them must be a hatch
        // one voxel tall.
        var hatchProbe = new DungeonBlueprint
        {
            Id = "bf_hatch_probe",
            Rooms =
            [
                new DungeonRoomRef { Ref = cell.Id, Sockets = { ["up"] = 1 } },
                new DungeonRoomRef { Ref = cell.Id },
            ],
        };
        var hubLayout = DungeonLayout.Assemble(hubProbe, r => pieces.FirstOrDefault(p => p.Id == r.Ref));
        var hatchLayout = DungeonLayout.Assemble(hatchProbe, r => pieces.FirstOrDefault(p => p.Id == r.Ref));
        if (hubLayout.Problems.Count > 0 || hatchLayout.Problems.Count > 0)
        {
            Console.WriteLine("    FLOOR: a probe would not assemble: " + string.Join("; ", hubLayout.Problems.Concat(hatchLayout.Problems)));
            return false;
        }

        // Index 1 of lo and hi is Y, so the doorways with Axis 1 are the vertical ones.
        var shafts = hubLayout.Doorways.Where(d => d.Axis == 1).ToList();
        if (hubLayout.Doorways.Count != 6 || shafts.Count != 2 || shafts.Any(d => d.Y1 - d.Y0 != 2))
        {
            Console.WriteLine($"    FLOOR: the hub has {hubLayout.Doorways.Count} doorways and shafts "
                + string.Join(", ", shafts.Select(d => d.Y1 - d.Y0 + 1))
                + " long, not 6 doorways and two 3-long shafts");
            return false;
        }
        if (hatchLayout.Doorways.Count != 1 || hatchLayout.Doorways[0].Axis != 1 || hatchLayout.Doorways[0].Y0 != hatchLayout.Doorways[0].Y1)
        {
            Console.WriteLine("    FLOOR: the shift-0 hang did not make a one-voxel hatch");
            return false;
        }

        var layouts = new List<(string Name, DungeonBlueprint Blueprint, DungeonLayout Layout)>
        {
            ("hub", hubProbe, hubLayout),
            ("hatch", hatchProbe, hatchLayout),
        };
        var passedOver = new List<string>();
        foreach (var shipped in DungeonLibrary.Dungeons.All)
        {
            // Shipped dungeons are assembled with a fixed StructureRandom, so each run checks the
            // same rooms. A dungeon that reports problems is listed and skipped, not failed.
            var layout = DungeonLayout.Assemble(shipped, r => DungeonPlacementSource.Resolve(r, new StructureRandom(7ul)));
            if (layout.Problems.Count > 0)
                passedOver.Add(shipped.Id);
            else
                layouts.Add((shipped.Id, shipped, layout));
        }
        // Skips the two probes at the head of the list, so only shipped doorways are counted.
        int shippedDoorways = layouts.Skip(2).Sum(l => l.Layout.Doorways.Count);
        if (layouts.Count < 3 || shippedDoorways == 0)
        {
            Console.WriteLine($"    FLOOR: no shipped dungeon with a doorway assembled ({DungeonLibrary.Dungeons.All.Count} in the library, " +
                $"passed over [{string.Join(", ", passedOver)}])");
            return false;
        }

        int slabs = 0;
        int cells = 0;
        var perLayout = new List<string>();
        foreach (var (name, blueprint, layout) in layouts)
        {
            var feature = new DungeonFeature(blueprint, layout, 11000, 11000, 120, false, false, null, null);
            int before = slabs;
            for (int i = 0; i < layout.Doorways.Count; i++)
            {
                var door = layout.Doorways[i];
                // Each doorway is checked from both of its rooms, and each room must have exactly
                // one seal layer tagged with this doorway's index.
                foreach (int room in new[] { door.FromRoom, door.ToRoom })
                {
                    var layers = feature.SealSlabsOf(room).Where(s => s.Door == i).ToList();
                    if (layers.Count != 1)
                    {
                        Console.WriteLine($"    {name}: room {room} has {layers.Count} layers for doorway {i}, not one");
                        return false;
                    }
                    var slab = layers[0];
                    var placed = layout.Rooms[room];
                    int[] lo = { door.X0, door.Y0, door.Z0 };
                    int[] hi = { door.X1, door.Y1, door.Z1 };
                    int[] origin = { placed.X, placed.Y, placed.Z };
                    int[] size = { placed.Room.InteriorX, placed.Room.InteriorY, placed.Room.InteriorZ };
                    int axis = door.Axis;
                    int inward;
                    int lower = Math.Min(door.FromRoom, door.ToRoom);
                    // A doorway is flush when it is one voxel thick along its axis and that voxel
                    // lies inside the lower-numbered of its two rooms.
                    bool flush = lo[axis] == hi[axis] && layout.RoomAt(lo[0], lo[1], lo[2]) == lower;
                    // A doorway ending just below the room's low wall is sealed on its last layer,
                    // facing +1. For example, with the room starting at X 10 and the doorway
                    // spanning X 5..9, the layer is at X 9. A doorway starting just past the high
                    // wall is sealed on its first layer, facing -1. A flush doorway lies inside
                    // the lower room, on its first or its last interior layer.
                    if (hi[axis] == origin[axis] - 1)
                    {
                        lo[axis] = hi[axis];
                        inward = 1;
                    }
                    else if (lo[axis] == origin[axis] + size[axis])
                    {
                        hi[axis] = lo[axis];
                        inward = -1;
                    }
                    else if (flush && room == lower && lo[axis] == origin[axis])
                    {
                        inward = 1;
                    }
                    else if (flush && room == lower && lo[axis] == origin[axis] + size[axis] - 1)
                    {
                        inward = -1;
                    }
                    else
                    {
                        Console.WriteLine($"    {name}: doorway {i} does not end in room {room}'s wall");
                        return false;
                    }

                    // The expected layer is in world coordinates, so the layout coordinates are
                    // offset by WorldX, FloorY and WorldZ.
                    var rule = new DungeonFeature.SealSlab(i, axis, inward,
                        feature.WorldX + lo[0], feature.FloorY + lo[1], feature.WorldZ + lo[2],
                        feature.WorldX + hi[0], feature.FloorY + hi[1], feature.WorldZ + hi[2]);
                    if (slab != rule)
                    {
                        Console.WriteLine($"    {name}: room {room}, doorway {i}: the layer is {slab}, the rule says {rule}");
                        return false;
                    }

                    int[] slabLo = { slab.X0, slab.Y0, slab.Z0 };
                    int[] slabHi = { slab.X1, slab.Y1, slab.Z1 };
                    // The window is the product of the doorway's extents on the two other axes.
                    // For example, a doorway along X that is 3 wide in Z and 4 high has 12 cells.
                    int window = 1;
                    for (int a = 0; a < 3; a++)
                    {
                        if (a != axis)
                            window *= hi[a] - lo[a] + 1;
                    }
                    var slabCells = slab.Cells().ToList();
                    if (slabHi[axis] != slabLo[axis] || slabCells.Count != window)
                    {
                        Console.WriteLine($"    {name}: room {room}, doorway {i}: {slabHi[axis] - slabLo[axis] + 1} thick, {slabCells.Count} cells for a {window}-cell window");
                        return false;
                    }
                    foreach (var (wx, wy, wz) in slabCells)
                    {
                        int x = wx - feature.WorldX;
                        int y = wy - feature.FloorY;
                        int z = wz - feature.WorldZ;
                        // No cell of a layer may lie inside a room, except for a flush doorway's
                        // cells inside the lower room.
                        int inside = layout.RoomAt(x, y, z);
                        if (inside != -1 && (!flush || inside != lower))
                        {
                            Console.WriteLine($"    {name}: a layer cell of doorway {i} lies inside room {layout.RoomAt(x, y, z)}");
                            return false;
                        }
                        // One step inward along the axis from every layer cell must land in the
                        // room the layer shuts.
                        int stepX = x + (axis == 0 ? inward : 0);
                        int stepY = y + (axis == 1 ? inward : 0);
                        int stepZ = z + (axis == 2 ? inward : 0);
                        if (layout.RoomAt(stepX, stepY, stepZ) != room)
                        {
                            Console.WriteLine($"    {name}: one step inward of doorway {i}'s layer is room {layout.RoomAt(stepX, stepY, stepZ)}, not room {room}");
                            return false;
                        }
                    }
                    slabs++;
                    cells += slabCells.Count;
                }
            }
            perLayout.Add($"{name} {slabs - before}");
        }

        // In the hatch, both rooms must report the same cells. The room below faces -1 and the
        // room above faces +1, so a single layer serves both rooms.
        var hatch = new DungeonFeature(hatchProbe, hatchLayout, 11000, 11000, 120, false, false, null, null);
        var below = hatch.SealSlabsOf(0).Single();
        var above = hatch.SealSlabsOf(1).Single();
        if (!below.Cells().SequenceEqual(above.Cells()) || below.Inward != -1 || above.Inward != 1)
        {
            Console.WriteLine($"    the shift-0 hatch: the room below shuts {below}, the room above {above} - not one shared layer");
            return false;
        }
        // Every doorway is counted once for each of its rooms: the hub's 6 and the hatch's 1 make
        // 14, plus two for each shipped doorway.
        if (slabs < 14 + 2 * shippedDoorways)
        {
            Console.WriteLine($"    only {slabs} layers were measured");
            return false;
        }
        Console.WriteLine($"    {slabs} layers ({string.Join(", ", perLayout)}), {cells} cells: each one voxel thick, the " +
            $"doorway's own window, outside every room but a flush door's own column, one step from its own; the shift-0 hatch is one {below.Cells().Count()}-cell layer for both rooms; {layouts.Count - 2} shipped dungeons measured, {passedOver.Count} that would not assemble passed over"
            + (passedOver.Count > 0 ? " [" + string.Join(", ", passedOver) + "]" : ""));
        return true;
    }

    /// <summary>
    /// A boss room with a side room: nothing is stamped or overridden until
    /// the player walks in, then the boss room's doors shut with dark planks,
    /// a message and the slam sounds.
    /// </summary>
    private static bool BossRoomSealsBehindThePlayer()
    {
        FightRig rig = null;
        try
        {
            // Adds a side room joined to room 0's east wall, so the fixture should have three
            // doorways, two of them touching the boss room, room 1.
            var (dungeon, rooms) = FightFixture("open", null);
            var side = FightRoom("bf_side", 10, 6, 10, new[] { ("west", 5) });
            rooms[0].Sockets.Add(new RoomSocket { Wall = "east", Offset = 5 });
            dungeon.Rooms[0].Sockets["east"] = 3;
            dungeon.Rooms.Add(new DungeonRoomRef { Ref = side.Id });
            rooms.Add(side);
            rig = FightRigFor(dungeon, rooms, 13000);
            var feature = rig.Feature;
            int bossDoors = feature.Layout.Doorways.Count(d => d.FromRoom == 1 || d.ToRoom == 1);
            var bores = feature.Layout.Doorways.SelectMany(d => BoreCells(feature, d)).ToList();
            // Before anybody enters, no bore cell may be stamped shut.
            if (feature.Layout.Doorways.Count != 3 || bossDoors != 2 || bores.Any(c => StampAt(rig, c) != 0))
            {
                Console.WriteLine($"    FLOOR: {feature.Layout.Doorways.Count} doorways, {bossDoors} touching the boss room, {bores.Count(c => StampAt(rig, c) != 0)} bore cells stamped shut");
                return false;
            }

            // Entering and ticking once outside the boss room must leave the world with no
            // overrides.
            rig.Keeper.Enter(feature, rig.Player);
            FightTicks(rig, 1, null, null);
            if (rig.World.Overrides.Count != 0)
            {
                Console.WriteLine($"    FLOOR: {rig.World.Overrides.Count} overrides before anybody walked in");
                return false;
            }

            // After walking to the boss room's middle and two ticks, every seal cell of room 1
            // must be a DarkPlank override, and those 108 cells must be the only overrides in the
            // world.
            WalkToBossCentre(rig, rig.Player);
            FightTicks(rig, 2, null, null);
            var sealCells = FightSlabCells(feature, 1);
            int darkPlanks = CountOverride(rig, sealCells, BlockType.DarkPlank);
            int bosses = LiveBosses(rig).Count;
            Console.WriteLine($"    {bosses} boss; {darkPlanks} of {sealCells.Count} layer cells DarkPlank; {rig.World.Overrides.Count} overrides " +
                $"in the world; sealed {rig.Keeper.IsSealed(1)}; said [{string.Join(" / ", rig.Said)}]; played {rig.Sounds.Describe()}");
            return bosses == 1
                && sealCells.Count == 108
                && darkPlanks == sealCells.Count
                && rig.World.Overrides.Count == sealCells.Count
                && rig.Keeper.IsSealed(1)
                && rig.Said.Contains("THE DOORS SLAM SHUT")
                && rig.Sounds.Played.Contains("slam_boom")
                && rig.Sounds.Played.Contains("door_close");
        }
        finally
        {
            CloseRigs(new[] { rig });
        }
    }

    private static bool WallHeights()
    {
        var lines = new List<string>();
        var joint = new JointScope { lines = lines };
        // Uses & rather than &&, so every joint is checked and its lines printed even after one of
        // them fails.
        bool ok = CheckRoomJoint(17, 0, ref joint) & CheckRoomJoint(16, 1, ref joint) & CheckRoomJoint(WallRise, 2, ref joint) & CheckRoomJoint(14, 3, ref joint);
        foreach (string line in lines)
        {
            Console.WriteLine("    " + line);
        }
        return ok;
    }

    /// <summary>Draws the journal once, off the mouse, and reads back what it wrote, runs joined by " | ".</summary>
    private static string ReadJournal(UiRenderer ui, Widgets widgets, JournalScreen journal,
        AchievementKeeper keeper, ItemDatabase items, ItemDatabase shelf)
    {
        ui.Begin(TalkWidth, TalkHeight);
        // The mouse is placed at (-1, -1), off the screen, so no widget is hovered while the frame
        // is read.
        widgets.BeginFrame(new Vector2(-1f, -1f));
        journal.Draw(TalkWidth, TalkHeight, keeper, items.All, shelf);
        return string.Join(" | ", ReadBack(ui).Select(w => w.Text));
    }
}
