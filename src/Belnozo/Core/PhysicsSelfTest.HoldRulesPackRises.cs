/*
 * Self-checks in the shared PhysicsSelfTest class, each returning true on a pass and otherwise
 * printing an indented reason to the console and returning false. They cover five areas: inserting
 * and removing a dungeon room while keeping every room-numbered list in step, handing out stock
 * weapons, whether shipped mob designs can still hold the weapons they name, the hold-rule cache's
 * fingerprint, and stepping and saving a building's lift through the POI forge panel. The last two
 * checks cover how a pack's or boss's rise is serialized and placed. Checks that touch disk work
 * in temp folders named with a fresh Guid, so runs never share files.
 */
using System.Numerics;
using System.Text.Json;
using Belnozo.Items;
using Belnozo.World;
using static Belnozo.World.Biomes;
using Belnozo.World.Features;
using Belnozo.World.Rivers;
using Silk.NET.Input;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    // Inserting a room into a five-room walk, three times over: every list
    // that names a room by number has to follow the rooms it named, the
    // doors have to still lead somewhere, and a removal at the same place
    // has to undo the insert exactly.
    internal static bool InsertedRoomKeepsEveryListInStep()
    {
        // The insert point runs over 1, 2 and 3, so it always lands between two existing rooms and
        // never before room 0 or after room 4.
        for (int at = 1; at <= 3; at++)
        {
            var open = new DungeonBlueprint { Id = "probe", Name = "Probe" };
            // An index outside the room list reads as "nothing" instead of throwing, so a bad room
            // number shows up in the failure message.
            string RefOf(int room) => room >= 0 && room < open.Rooms.Count ? open.Rooms[room].Ref : "nothing";

            // Builds a chain where room r-1 has north and east sockets to room r, so room 4 has no
            // sockets at all. Each list gets one entry per room, and the entry's mob name or
            // marker records its home room, so the expected room can be worked out again after
            // renumbering.
            for (int r = 0; r < 5; r++)
            {
                open.Rooms.Add(new DungeonRoomRef { Ref = $"room_{r}" });
                if (r > 0)
                {
                    open.Rooms[r - 1].Sockets["north"] = r;
                    open.Rooms[r - 1].Sockets["east"] = r;
                }
                open.Spawners.Add(new DungeonSpawner { Room = r, Mob = $"mob_{r}" });
                open.Chests.Add(new DungeonChest { Room = r, Marker = r });
                open.Bosses.Add(new DungeonBoss { Room = r, Mob = $"boss_{r}" });
                open.Resources.Add(new DungeonResource { Room = r, Marker = r });
                // Each lever holds the door of the next room, wrapping so room 4's lever holds
                // room 0, a number below every insert point that must not shift.
                open.Levers.Add(new DungeonLever { Room = r, Door = (r + 1) % 5 });
            }

            DungeonForgeScreen.InsertRoom(open, at, "room_new");
            // Six rooms with the new one sitting at index at means everything from at onward moved
            // up by one.
            if (open.Rooms.Count != 6 || open.Rooms[at].Ref != "room_new")
            {
                Console.WriteLine($"    inserting at {at} left {open.Rooms.Count} rooms with {RefOf(at)} at {at}, not 6 with room_new");
                return false;
            }
            // Inserting a room must neither add nor drop entries from the five per-room lists.
            if (open.Spawners.Count != 5 || open.Chests.Count != 5 || open.Bosses.Count != 5
                || open.Resources.Count != 5 || open.Levers.Count != 5)
            {
                Console.WriteLine($"    inserting at {at} lost something: {open.Spawners.Count} spawners, {open.Chests.Count} chests, {open.Bosses.Count} bosses, {open.Resources.Count} pits, {open.Levers.Count} levers of five each");
                return false;
            }

            // Everything placed in a room still sits in the room it was made for.
            var placed = open.Spawners.Select(s => ("spawner", s.Room, s.Mob.Replace("mob_", "room_")))
                .Concat(open.Bosses.Select(b => ("boss", b.Room, b.Mob.Replace("boss_", "room_"))))
                .Concat(open.Chests.Select(c => ("chest", c.Room, $"room_{c.Marker}")))
                .Concat(open.Resources.Select(p => ("pit", p.Room, $"room_{p.Marker}")));
            // The home room is read back from each entry's name, so with an insert at 2 the
            // spawner of mob_3 must now carry Room 4, whose Ref is still room_3.
            foreach (var (what, room, wanted) in placed)
            {
                if (RefOf(room) != wanted)
                {
                    Console.WriteLine($"    inserting at {at} moved a {what} from {wanted} to {RefOf(room)}");
                    return false;
                }
            }

            foreach (var lever in open.Levers)
            {
                // Door indices are turned back into original room numbers through the Refs. With
                // an insert at 2, the lever in room_1 held door 2 and must now hold 3, where
                // room_2 moved to. Room_4's lever still holds 0.
                int from = int.Parse(open.Rooms[lever.Room].Ref.Replace("room_", ""));
                int to = int.Parse(open.Rooms[lever.Door].Ref.Replace("room_", ""));
                if (to != (from + 1) % 5)
                {
                    Console.WriteLine($"    the lever in room_{from} held the door into " + $"room_{(from + 1) % 5} and now holds room_{to}");
                    return false;
                }
            }

            // The north chain must be spliced: the room before the insert now leads to the new
            // room, and the new room leads on to the room that used to sit at that index.
            if (open.Rooms[at - 1].Sockets["north"] != at || open.Rooms[at].Sockets["north"] != at + 1)
            {
                Console.WriteLine($"    room {at - 1} leads to {open.Rooms[at - 1].Sockets["north"]} and the new " + $"room to {open.Rooms[at].Sockets["north"]}, where {at} then {at + 1} was wanted");
                return false;
            }

            // East sockets are not spliced. The new room may carry no east socket, and room_4 must
            // still have none.
            foreach (var room in open.Rooms)
            {
                if (room.Ref == "room_new")
                {
                    if (!room.Sockets.ContainsKey("east")) continue;
                    Console.WriteLine("    the new room arrived with an east door nobody hung");
                    return false;
                }
                int number = int.Parse(room.Ref.Replace("room_", ""));
                if (number == 4)
                {
                    if (!room.Sockets.ContainsKey("east")) continue;
                    Console.WriteLine("    the last room grew an east door");
                    return false;
                }
                // Every other original room's east door must still open on its original successor,
                // whatever index that room now has.
                if (RefOf(room.Sockets["east"]) != $"room_{number + 1}")
                {
                    Console.WriteLine($"    inserting at {at} left room_{number}'s east door opening on {RefOf(room.Sockets["east"])} rather than room_{number + 1}");
                    return false;
                }
            }

            // Every room can still be walked to from the first.
            var reached = new HashSet<int> { 0 };
            var queue = new Queue<int>();
            queue.Enqueue(0);
            while (queue.Count > 0)
            {
                foreach (int next in open.Rooms[queue.Dequeue()].Sockets.Values)
                {
                    if (next < 0 || next >= open.Rooms.Count)
                    {
                        Console.WriteLine($"    a door leads to room {next}, which is not there");
                        return false;
                    }
                    if (reached.Add(next))
                        queue.Enqueue(next);
                }
            }
            // The walk only covers rooms reached through sockets, so any room left unreached means
            // the splice cut the chain.
            if (reached.Count != open.Rooms.Count)
            {
                Console.WriteLine($"    inserting at {at} left {open.Rooms.Count - reached.Count} " + "room(s) with no way in");
                return false;
            }

            // And taken out again.
            DungeonForgeScreen.RemoveRoom(open, at);
            if (open.Rooms.Count != 5)
            {
                Console.WriteLine($"    an insert at {at} undone by a removal left {open.Rooms.Count} rooms");
                return false;
            }
            // Refs must come back in order. Only a north socket that exists is compared, because
            // GetValueOrDefault falls back to i+1; room 4 is skipped since it has no successor.
            for (int i = 0; i < 5; i++)
            {
                if (open.Rooms[i].Ref != $"room_{i}"
                    || i != 4 && open.Rooms[i].Sockets.GetValueOrDefault("north", i + 1) != i + 1)
                {
                    Console.WriteLine($"    room {i} came back as {open.Rooms[i].Ref} leading to {open.Rooms[i].Sockets.GetValueOrDefault("north", -1)}");
                    return false;
                }
            }
            // After the round trip every lever must again hold the door of room (from + 1) % 5. A
            // negative Door counts as a lever that lost its door.
            foreach (var lever in open.Levers)
            {
                int from = int.Parse(open.Rooms[lever.Room].Ref.Replace("room_", ""));
                if (lever.Door < 0 || int.Parse(open.Rooms[lever.Door].Ref.Replace("room_", "")) != (from + 1) % 5)
                {
                    Console.WriteLine($"    after the round trip the lever in room_{from} holds {(lever.Door < 0 ? "nothing" : $"room_{lever.Door}")}");
                    return false;
                }
            }
        }
        Console.WriteLine("    three insertions in a five-room walk, six lists of room numbers, every room past the new one still holding its own boss, chest, spawner, pit and lever - and each insert undone exactly by a removal");
        return true;
    }

    // A creature that shoots a bow is handed a stock bow, a named weapon wins
    // over the stand-in, and one that names nothing or has no hand gets nothing.
    internal static bool StockWeaponGoesOnlyToAHand()
    {
        // The item store lives in a fresh temp folder, so only the musket saved below is on record
        // besides whatever the store provides itself.
        var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_stock_" + Guid.NewGuid()), true);
        // These creatures differ from the handless one further down only in the first argument to
        // HandedCreature.
        var archer = HandedCreature(true, false, false, true, false, 2f, false);
        archer.RangedWeapon = "bow";
        // Naming only a ranged weapon of "bow", with no item id, must still yield an item of the
        // Bow archetype.
        var handed = MobDatabase.WeaponFor(archer, items);
        if (handed == null || handed.Archetype != Archetype.Bow)
        {
            Console.WriteLine("    a creature that shoots a bow was handed nothing");
            return false;
        }

        // A musket saved under its own id, so the next creature names both a bow and a real item,
        // and the item id has to win.
        var gun = ItemDefinition.NewWeapon(Archetype.Musket);
        gun.Id = "named_gun";
        gun.Name = "Named Gun";
        items.Save(gun);
        var gunner = HandedCreature(true, false, false, true, false, 2f, false);
        gunner.RangedWeapon = "bow";
        gunner.WeaponItemId = "named_gun";
        if (MobDatabase.WeaponFor(gunner, items)?.Id != "named_gun")
        {
            Console.WriteLine("    a named weapon lost to the stand-in");
            return false;
        }

        // A creature with nothing in RangedWeapon or WeaponItemId must come back with null.
        if (MobDatabase.WeaponFor(HandedCreature(true, false, false, true, false, 2f, false), items) != null)
        {
            Console.WriteLine("    a creature that named no weapon was armed anyway");
            return false;
        }

        // Same bow as the archer, but built with the first HandedCreature argument false, and it
        // must get nothing.
        var handless = HandedCreature(false, false, false, true, false, 2f, false);
        handless.RangedWeapon = "bow";
        if (MobDatabase.WeaponFor(handless, items) != null)
        {
            Console.WriteLine("    a creature with no hand was handed a stock bow");
            return false;
        }
        return true;
    }

    // Every shipped design that names a weapon can still hold one - read from
    // a copy, so the library itself is never touched.
    internal static bool ShippedArmedDesignsCanHoldTheirWeapons()
    {
        // If the mob library folder is absent there is nothing to check, and this counts as a
        // pass.
        string shipped = Paths.Mobs;
        if (!Directory.Exists(shipped))
        {
            Console.WriteLine("    no shipped mobs to check");
            return true;
        }
        // Only the .json files are copied into a temp folder, and the database is loaded from
        // there, so any write during loading lands on the copy.
        string copy = Path.Combine(Path.GetTempPath(), "belnozo_shipped_" + Guid.NewGuid());
        Directory.CreateDirectory(copy);
        foreach (string file in Directory.GetFiles(shipped, "*.json"))
            File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));

        var mobs = new MobDatabase(copy);
        mobs.Load();
        var unable = new List<string>();
        int armed = 0;
        foreach (var mob in mobs.All)
        {
            // A design counts as armed if it names either a held item or a ranged weapon. Each one
            // that cannot hold a weapon is listed with its hand count and arm-joint count to show
            // why.
            if (mob.WeaponItemId.Length > 0 || mob.RangedWeapon.Length > 0)
            {
                if (MobArms.CanHoldWeapon(mob))
                    armed++;
                else
                    unable.Add($"{mob.Id} ({(mob.IsNpc ? "person" : "creature")}, "
                        + $"holds \"{mob.WeaponItemId}\", shoots \"{mob.RangedWeapon}\", {mob.Hands.Count} hands, {mob.Joints.Count(j => j.Kind == MobJointKind.Arm)} arm joints)");
            }
        }
        if (unable.Count > 0)
        {
            Console.WriteLine($"    {unable.Count} shipped design(s) name a weapon they can no longer hold:");
            foreach (string line in unable)
                Console.WriteLine("      " + line);
            return false;
        }
        // A folder that exists but yields no armed design at all is treated as a failed load
        // rather than a pass.
        if (armed == 0)
        {
            Console.WriteLine("    no armed designs found in " + shipped + " at all - the library did not load");
            return false;
        }
        return true;
    }

    // The hold-rule cache's fingerprint tells apart designs that only differ
    // in shape, in how far their arm joints are dragged, or in material, so
    // the panel asks again whenever the answer could change.
    internal static bool HoldRuleFingerprintTellsDesignsApart()
    {
        // The first four guards prove the fixtures differ only in where their blocks sit. They
        // must have the same block count, the same hands and joints, the same foot count, and
        // different cell positions, so only a fingerprint that reads positions can tell them
        // apart.
        var onArm = TwinDesign(true, true, MobMaterial.Bone);
        var onTrunk = TwinDesign(false, true, MobMaterial.Bone);
        if (onArm.Cells.Count != onTrunk.Cells.Count)
        {
            Console.WriteLine($"    the fixture designs hold {onArm.Cells.Count} and {onTrunk.Cells.Count} blocks - " + "a block count alone would already tell them apart, so this proves nothing");
            return false;
        }
        if (!onArm.Hands.SequenceEqual(onTrunk.Hands) || !onArm.Joints.SequenceEqual(onTrunk.Joints)
            || onArm.Feet.Count != onTrunk.Feet.Count)
        {
            Console.WriteLine("    the fixture designs carry different marks - the count-and-marks fingerprint would already have caught that");
            return false;
        }
        if (onArm.Cells.Keys.OrderBy(c => c).SequenceEqual(onTrunk.Cells.Keys.OrderBy(c => c)))
        {
            Console.WriteLine("    the fixture designs are painted identically - there is nothing to tell apart");
            return false;
        }
        if (HoldRuleCache.Fingerprint(onArm) == HoldRuleCache.Fingerprint(onTrunk))
        {
            Console.WriteLine($"    two designs of {onArm.Cells.Count} blocks with the same marks and different shapes " + "fingerprint the same, so the panel never re-asks when the Gamemaker opens the second");
            return false;
        }

        var cache = default(HoldRuleCache);
        // The cache must accept the first design with an empty reason. A refusal here means the
        // fixture is wrong.
        cache.Refresh(onArm);
        if (!cache.CanHold || cache.Reason.Length != 0)
        {
            Console.WriteLine("    a design whose hand IS on its arm was refused with \"" + cache.Reason + "\" - the fixture is wrong, not the cache");
            return false;
        }
        // Refreshing with a design the cache must refuse has to flip CanHold and leave a non-empty
        // reason.
        cache.Refresh(TwinDesign(true, false, MobMaterial.Bone));
        if (cache.CanHold)
        {
            Console.WriteLine("    switching to a design whose hand is on its trunk still said it could hold a weapon");
            return false;
        }
        if (cache.Reason.Length == 0)
        {
            Console.WriteLine("    the refused design was refused with no reason spoken - the bench teaches nothing");
            return false;
        }
        // Switching back must clear both the refusal and its reason, so nothing from the previous
        // design lingers.
        cache.Refresh(onArm);
        if (!cache.CanHold || cache.Reason.Length != 0)
        {
            Console.WriteLine("    switching back said \"" + cache.Reason + "\" about a design that can carry a weapon");
            return false;
        }

        var dragged = ReachDesign(true);
        var stopped = ReachDesign(false);
        // The joint-run fixtures are first checked directly through MobArms: the dragged one must
        // be able to hold a weapon and the stopped one must not, or the fingerprint comparison
        // proves nothing.
        bool draggedHolds = MobArms.CanHoldWeapon(dragged.ToBlueprint("", new MobBlueprint(), false));
        bool stoppedHolds = MobArms.CanHoldWeapon(stopped.ToBlueprint("", new MobBlueprint(), false));
        if (!draggedHolds || stoppedHolds)
        {
            Console.WriteLine($"    the joint-run fixture says {draggedHolds} for a run dragged the whole way and {stoppedHolds} " + "for one stopped short - it has to say yes then no for this to prove anything");
            return false;
        }
        if (HoldRuleCache.Fingerprint(dragged) == HoldRuleCache.Fingerprint(stopped))
        {
            Console.WriteLine("    two designs whose arm joints are dragged different distances - one whose hand ends up on the arm and one whose hand does not - fingerprint the same, so the panel keeps the first one's answer");
            return false;
        }
        // Two designs built the same way, Bone against Iron, must fingerprint differently.
        if (HoldRuleCache.Fingerprint(TwinDesign(true, true, MobMaterial.Bone))
            == HoldRuleCache.Fingerprint(TwinDesign(true, true, MobMaterial.Iron)))
        {
            Console.WriteLine("    the same creature with one block repainted in another material fingerprints the same, so opening the reskin never re-asks");
            return false;
        }
        return true;
    }

    // Raising a building's lift a step. Pressing up walks it through nothing,
    // then 0, then 1, and stops at the highest one there is. Pressing down
    // walks it back to nothing and stays there.
    internal static bool LiftStaircaseCycleIsBounded()
    {
        // The walk, pressed.
        if (StepLiftForChecks(null, +1) != 0 || StepLiftForChecks(0, +1) != 1
            || StepLiftForChecks(191, +1) != 192 || StepLiftForChecks(192, +1) != 192)
            return LiftSay("    pressing up does not walk none -> 0 -> 1 ... and stop at the most");
        // Up walks null to 0 to 1 and stops at 192 (191 goes to 192, and 192 stays 192). Down
        // walks 1 to 0 to null, and null stays null.
        if (StepLiftForChecks(1, -1) != 0 || StepLiftForChecks(0, -1) != null
            || StepLiftForChecks(null, -1) != null)
            return LiftSay("    pressing down does not walk 1 -> 0 -> none and stay there");

        // Through the panel itself: a row of the Contents column, found
        // wherever the screen has drawn it.
        string home = Path.Combine(Path.GetTempPath(),
            "belnozo_lift_bench_" + Guid.NewGuid());
        // Everything the bench saves goes under home, which the finally block deletes; a failed
        // delete is ignored.
        try
        {
            var ui = new Rendering.UiRenderer();
            var widgets = new Rendering.Widgets(ui);
            var bench = new PoiForgeScreen(widgets,
                new PoiDatabase(Path.Combine(home, "pois")),
                new DungeonDatabase(Path.Combine(home, "dungeons")),
                new MobDatabase(Path.Combine(home, "mobs")),
                new ItemDatabase(Path.Combine(home, "items"), true),
                new AssetDatabase(Path.Combine(home, "assets")));

            // Draws the bench twice with the pointer at (-1, -1), outside the screen, so no hover
            // or click comes from the pointer itself.
            void Settle()
            {
                ui.Begin(TalkWidth, TalkHeight);
                widgets.BeginFrame(new Vector2(-1f, -1f));
                bench.Draw(TalkWidth, TalkHeight);
                ui.Begin(TalkWidth, TalkHeight);
                widgets.BeginFrame(new Vector2(-1f, -1f));
                bench.Draw(TalkWidth, TalkHeight);
            }

            // One full-size place with a single building at the origin gives the Contents column
            // exactly one BUILDING row with a LIFT entry.
            bench.EditForChecks(new PoiBlueprint { Id = "lifted", Name = "Lifted",
                Size = PoiSize.Full });
            bench.OpenForChecks.Buildings.Add(new PoiBuilding
            {
                Structure = ChestTestStructure, X = 0, Z = 0,
            });
            // Layout runs before the first draw, so widget positions exist when rows are read
            // back.
            GmTools.Layout(TalkWidth, TalkHeight);
            Settle();

            // The whole column is read back out of the screen before the
            // row's place is known.
            string rows = string.Join(" | ", ReadBack(ui).Select(w => w.Text));
            // The column starts at AT DOOR, the label for no lift at all.
            if (!rows.Contains("BUILDING 1") || !rows.Contains("LIFT") || !rows.Contains("AT DOOR"))
                return LiftSay("    the contents column has no LIFT row for the building: " + rows);

            // Labels follow the lift value: AT DOOR for null, JOINED for 0, and n UP for n. Four
            // presses walk null, 0, 1, 2, 3, and each press looks for the label the previous step
            // should have left.
            for (int press = 0; press < 4; press++)
            {
                // Found where the screen has the row, the way the Gamemaker does.
                Vector2? at = CentreOf(ui, press switch
                {
                    0 => "AT DOOR",
                    1 => "JOINED",
                    _ => (press - 1) + " UP",
                });
                if (at == null)
                    return LiftSay($"    press {press}: the row does not read what it should: " + string.Join(" | ", ReadBack(ui).Select(w => w.Text)));
                // Clicking at the row's drawn centre, then settling, makes the panel act on the
                // press the way it would for a real click.
                widgets.Click(at.Value, false);
                Settle();
            }
            int? got0 = bench.OpenForChecks.Buildings[0].Lift;
            // After four presses the building's Lift must be 3, and the redrawn row must read 3
            // UP.
            if (got0 != 3 || !string.Join(" | ", ReadBack(ui).Select(w => w.Text)).Contains("3 UP"))
                return LiftSay("    four presses on the row left the lift at " + (got0?.ToString() ?? "none"));

            // And saved: the lift lands in the file on disk.
            Vector2? save = CentreOf(ui, "SAVE");
            if (save == null) return LiftSay("    the bench has no SAVE");
            widgets.Click(save.Value, false);
            Settle();
            // A new database over the same folder shows what reached disk, not what the open bench
            // holds in memory.
            var fresh = new PoiDatabase(Path.Combine(home, "pois"));
            fresh.Load();
            var back = fresh.Find("lifted");
            if (back?.Buildings[0].Lift != 3)
                return LiftSay("    saved, the lift did not come back as 3: "
                    + (fresh.Find("lifted") == null ? "the place was not saved" : "it came back as something else"));
            return true;
        }
        finally
        {
            try { Directory.Delete(home, recursive: true); } catch { }
        }
    }

    // A pack or a boss on the ground writes no rise at all.
    internal static bool PackWritesNoRise()
    {
        // Default spawner and boss are serialized with System.Text.Json. Any occurrence of "Rise"
        // in any casing, as a property name or inside a value, fails the check.
        var pack = JsonSerializer.Serialize(new PoiSpawner());
        var boss = JsonSerializer.Serialize(new PoiBoss());
        if (pack.Contains("Rise", StringComparison.OrdinalIgnoreCase)
            || boss.Contains("Rise", StringComparison.OrdinalIgnoreCase))
        {
            Console.WriteLine($"    a pack on the ground writes a rise: {pack} / {boss.Length} bytes of boss");
            return false;
        }

        // And one that is off the ground writes it and gets it back.
        var risen = JsonSerializer.Serialize(new PoiSpawner { Rise = 9 });
        // A non-zero rise must be written and read back unchanged.
        var back = JsonSerializer.Deserialize<PoiSpawner>(risen);
        if (back?.Rise != 9) return RiseSay($"    a rise of 9 came back as {back?.Rise} from {risen}");
        return true;
    }

    // A pack's or a boss's rise lifts it straight up from its ground, and
    // moves it nowhere else.
    internal static bool RiseLiftsPackAndBossStraightUp()
    {
        var poi = new PoiBlueprint { Name = "Rise Probe" };
        // Each pair is identical except for Rise, so any difference in world position comes from
        // the rise alone.
        poi.Spawners.Add(new PoiSpawner { X = 3, Z = 4, Mob = "wolf" });
        poi.Spawners.Add(new PoiSpawner { X = 3, Z = 4, Mob = "wolf", Rise = OuterHandX });
        poi.Bosses.Add(new PoiBoss { X = -5, Z = 2 });
        poi.Bosses.Add(new PoiBoss { X = -5, Z = 2, Rise = 51 });

        // StepTerrain supplies the ground under the place; both members of each pair stand on the
        // same ground spot.
        var world = new PoiFeature(poi, 1000, 1000, 100, new StepTerrain(1_000_000, 100, 100),
            null, false, null);
        var ground = world.SpawnerWorld(poi.Spawners[0]);
        var raised = world.SpawnerWorld(poi.Spawners[1]);
        // Item2 is the height: the raised pack must stand 37 above its twin within 0.001, with the
        // other two coordinates exactly equal.
        if (MathF.Abs(raised.Item2 - ground.Item2 - 37f) > 0.001f
            || raised.Item1 != ground.Item1 || raised.Item3 != ground.Item3)
            return RiseSay($"    a pack with a rise of 37 stands at {raised} where its ground is {ground}");

        var bossGround = world.BossWorld(poi.Bosses[0]);
        var bossRaised = world.BossWorld(poi.Bosses[1]);
        // The boss passes only if it is 51 higher within 0.001 and its X and Z match exactly;
        // otherwise both positions are reported.
        if (MathF.Abs(bossRaised.Y - bossGround.Y - 51f) < 0.001f
            && bossRaised.X == bossGround.X && bossRaised.Z == bossGround.Z)
            return true;
        return RiseSay($"    a boss with a rise of 51 stands at {bossRaised} where his ground is {bossGround}");
    }
}
