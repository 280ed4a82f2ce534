/*
 * Boss-fight self-tests check how a boss room's seal slabs behave when their cells are torn,
 * spiked, stood on or saved while held shut. Each test builds a fight rig from a small dungeon
 * blueprint, drives it with teleports, mob kills and timed ticks, then reads block overrides and
 * the keeper's held cells. Each test returns true only when every observed count matches its
 * expectation, and it prints one summary line. A `finally` block always closes the rigs, and the
 * save test also closes its temporary planner library.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private sealed partial class ckf
    {

     /// <summary>
     /// Passes when a scar tears the room floor but records no override on the corridor cell, when
     /// a stone spike on a shut slab cell reads DarkPlank both before and after its scar time ends,
     /// and when that cell reads Air after the boss dies and further scar time passes.
     /// </summary>
     internal bool angd()
    {
        FightRig? rig = null;
        try
        {
            var (blueprint, rooms) = FightFixture("open", null);
            rig = FightRigFor(blueprint, rooms, 15300);
            DungeonFeature feature = rig.Feature;
            rig.Keeper.Enter(feature, rig.Player);
            FightTicks(rig, 1, null, null);

            // Local y of -1 selects the block under room 1's interior at (3, 3), which is the
            // room's own floor.
            Vector3 below = RoomPoint(feature, 1, 3f, -1f, 3f);
            var floor = ((int)below.X, (int)below.Y, (int)below.Z);
            PlacedDoorway door = feature.Layout.Doorways.First(x => x.FromRoom == 0 && x.ToRoom == 1);
            // This is the world cell one above the doorway's bottom row, at the integer midpoint
            // of its span. For example, X0=4 and X1=6 give feature.WorldX + 5.
            var corridor = (feature.WorldX + (door.X0 + door.X1) / 2, feature.FloorY + door.Y0 + 1, feature.WorldZ + (door.Z0 + door.Z1) / 2);
            rig.Entities.Scar([(floor.Item1, floor.Item2, floor.Item3, BlockType.Air), (corridor.Item1, corridor.Item2, corridor.Item3, BlockType.Air)], 6f);
            if (OverrideOf(rig, floor) != BlockType.Air)
            { Console.WriteLine("    FLOOR: the scar did not tear the room's own floor"); return false; }
            // A null result here means the scar left no override on the corridor cell, and the
            // final check requires exactly that.
            BlockType? corridorAfter = OverrideOf(rig, corridor);

            WalkToBossCentre(rig, rig.Player);
            if (!TickUntilSealed(rig, 1, null)) return false;
            DungeonFeature.SealSlab slab = SlabTowards(feature, 1, 0);
            // The spike lands on the first cell of the slab between the boss room and room 0, and
            // the seal must already be shut before this step.
            var spike = slab.Cells().First();
            rig.Entities.Scar([(spike.Item1, spike.Item2, spike.Item3, BlockType.Stone)], 1.6f);
            BlockType? spiked = OverrideOf(rig, spike);
            rig.Entities.TickScars(2f);
            BlockType? healed = OverrideOf(rig, spike);
            KillMob(LiveBosses(rig).Single());
            FightTicks(rig, 1, null, null);
            // Seven more units of scar time come on top of the earlier two, which passes both
            // scars' durations.
            rig.Entities.TickScars(7f);
            BlockType? won = OverrideOf(rig, spike);

            Console.WriteLine($"    a crater over the floor and the corridor: floor {OverrideOf(rig, floor)?.ToString() ?? "none"} then healed, " +
                $"corridor {corridorAfter?.ToString() ?? "none"}; a spike in a shut layer: {spiked}, after its heal {healed}; after the win {won}");
            return corridorAfter == null && spiked == BlockType.DarkPlank && healed == BlockType.DarkPlank && won == BlockType.Air;
        }
        finally
        {
            CloseRigs([rig]);
        }
    }

     /// <summary>
     /// Passes when a boss killed while the winner hangs in the air over a floor hatch leaves every
     /// hatch cell dark on every tick and all of them held. Crossing the hatch and hopping over it
     /// must never open a cell, and stepping off onto the floor must turn every cell to Air with
     /// nothing held.
     /// </summary>
     internal bool angf()
    {
        FightRig? rig = null;
        try
        {
            DungeonRoomBlueprint ante = FightRoom("bf28_ante", 10, 6, 10, []);
            DungeonRoomBlueprint boss = FightRoom("bf28_boss", FlaxBlockSize, 16, FlaxBlockSize, []);
            boss.Markers.Add(new RoomMarker { Kind = "bossAnchor", X = 6, Y = 1, Z = 6 });
            DungeonBlueprint blueprint = new()
            {
                Id = "bf28_probe",
                Name = "Hatch Probe",
                BossDoor = "open",
                Rooms = [new DungeonRoomRef { Ref = ante.Id, Sockets = { ["up"] = 1 } }, new DungeonRoomRef { Ref = boss.Id }],
                Bosses = [new DungeonBoss { Room = 1, Mob = "brute", SizeMultiplier = 1f }],
            };
            rig = FightRigFor(blueprint, [ante, boss], 15400);
            DungeonFeature feature = rig.Feature;
            List<DungeonFeature.SealSlab> slabs = feature.SealSlabsOf(1);
            // The probe needs one vertical doorway (Axis 1) and one slab in room 1 whose bottom
            // sits at the doorway's top, sealing inward (Inward 1). Otherwise the remaining steps
            // would not test a floor hatch.
            if (feature.Layout.Doorways is not [{ Axis: 1 } door] || slabs is not [var hatch] || hatch.Y0 != feature.FloorY + door.Y1 || hatch.Inward != 1)
            { Console.WriteLine("    FLOOR: the probe is not one floor hatch shut from above"); return false; }

            rig.Keeper.Enter(feature, rig.Player);
            FightTicks(rig, 1, null, null);
            // Adding 1 to X1 and Z1 centres the player over the inclusive cell range, so X0=4 and
            // X1=7 give 6.0, the middle of 4..8. A y of Y0 + 1.001 stands just above the hatch's
            // top face.
            Vector3 standing = new((hatch.X0 + hatch.X1 + 1) * 0.5f, hatch.Y0 + 1.001f, (hatch.Z0 + hatch.Z1 + 1) * 0.5f);
            rig.Player.TeleportTo(standing);
            if (feature.RoomAtWorld(standing.X, standing.Y, standing.Z) != 1 || !TickUntilSealed(rig, 1, null))
            { Console.WriteLine("    FLOOR: standing on the hatch is not standing in the boss room, or the hatch never shut"); return false; }

            // This is half the player's width plus a 0.1 margin, used as the footprint radius when
            // checking whether a spot overlaps the hatch.
            float reach = Player.Width * 0.5f + 0.1f;
            var cells = hatch.Cells().ToList();
            var cellSet = cells.ToHashSet();
            Vector3 above = standing with { Y = standing.Y + 2.5f };
            rig.Player.TeleportTo(above);
            KillMob(LiveBosses(rig).Single());
            int leastDark = cells.Count;
            // leastDark starts at the full cell count and is lowered to the number of non-Air
            // hatch cells whenever a tick shows fewer, so it ends as the minimum seen.
            FightTicks(rig, Ticks(0.5f), () => { if (cells.Count(c => rig.Feature!.At(c.X, c.Y, c.Z) != BlockType.Air) < leastDark) (leastDark, _) = (cells.Count(c => rig.Feature!.At(c.X, c.Y, c.Z) != BlockType.Air), 0); }, null);

            bool onHatchHeld = rig.Keeper.HeldCells.ToHashSet().SetEquals(cellSet);
            Vector3 offX = new(hatch.X1 + 0.5f, hatch.Y0 + 1.001f, hatch.Z1 + 0.5f);
            rig.Player.TeleportTo(offX);
            FightTicks(rig, 10, () => leastDark = Math.Min(leastDark, cells.Count(c => rig.Feature!.At(c.X, c.Y, c.Z) != BlockType.Air)), null);
            rig.Player.TeleportTo(new Vector3(hatch.X0 + 0.5f, hatch.Y0 + 1.001f, hatch.Z0 + 0.5f));
            FightTicks(rig, 10, () => leastDark = Math.Min(leastDark, cells.Count(c => rig.Feature!.At(c.X, c.Y, c.Z) != BlockType.Air)), null);
            rig.Player.TeleportTo(offX with { Y = offX.Y + 2 });
            FightTicks(rig, 30, () => leastDark = Math.Min(leastDark, cells.Count(c => rig.Feature!.At(c.X, c.Y, c.Z) != BlockType.Air)), null);
            PlacedRoom living = feature.Layout.Rooms[1];
            (int, int)[] sides = [(0, 0), (living.Room.InteriorX - 1, 0), (0, living.Room.InteriorZ - 1), (living.Room.InteriorX - 1, living.Room.InteriorZ - 1)];
            Vector3? free = null;
            foreach (var (lx, lz) in sides)
            {
                Vector3 cornerWorld = RoomPoint(feature, 1, lx + 0.5f, 0f, lz + 0.5f);
                // A corner counts as free when the player's footprint box around it (±reach) does
                // not overlap the hatch's bounding box on X or on Z. For example, with hatch X
                // from 4 to 8 and a corner at 0.5, the check 0.5 + reach > 4 fails for any reach
                // below 3.5.
                if (!(cornerWorld.X + reach > cells.Min(c => c.X) && cornerWorld.X - reach < cells.Max(c => c.X) + 1 && cornerWorld.Z + reach > cells.Min(c => c.Z) && cornerWorld.Z - reach < cells.Max(c => c.Z) + 1)) { free = cornerWorld; break; }
            }
            if (free is not { } ground)
            { Console.WriteLine("    FLOOR: every corner of the boss room is over the hatch"); return false; }
            rig.Player.TeleportTo(ground);
            FightTicks(rig, 1, null, null);
            // One tick after landing off the hatch, every cell should carry an Air override and
            // the keeper should hold none.
            int darkAtRest = CountOverride(rig, cells, BlockType.Air); int keptBefore = rig.Keeper.HeldCells.Count;
            Console.WriteLine($"    boss killed with the winner in the air over the {cells.Count}-cell hatch, then landing on a corner, crossing it " +
                $"and hopping: at least {leastDark} of {cells.Count} cells dark on every tick, held all of them {onHatchHeld}; " +
                $"stepped off onto the floor: {darkAtRest} of {cells.Count} Air, {keptBefore} held");
            return cells.Count > 4 && leastDark == cells.Count && darkAtRest == cells.Count && keptBefore == 0 && onHatchHeld;
        }
        finally
        {
            CloseRigs([rig]);
        }
    }

     /// <summary>
     /// For both the "open" and the "allRoomsCleared" boss-door modes, this test saves and reloads
     /// around a floor hatch held shut under a winner standing on it. A reload must bring back the
     /// hurt winner at the saved spot with the hatch dark, and a save taken after stepping off but
     /// before any tick must reload with the hatch open. No save may store a DarkPlank block on a
     /// hatch cell.
     /// </summary>
     internal bool angg()
    {
        // The unique temporary directory serves as the planner library and holds every save file,
        // and it is closed in the `finally` block.
        string library = Path.Combine(Path.GetTempPath(), "belnozo-bossfight-lib-" + Guid.NewGuid().ToString("N"));
        FightRig? rig = null, after = null, again = null, stale = null;
        try
        {
            DungeonRoomBlueprint ante = FightRoom("bf33_ante", 10, 6, 10, []);
            DungeonRoomBlueprint boss = FightRoom("bf33_boss", FlaxBlockSize, 16, FlaxBlockSize, []);
            boss.Markers.Add(new RoomMarker { Kind = "bossAnchor", X = 6, Y = 1, Z = 6 });
            bool ok = true;
            List<string> lines = [];
            foreach (var (mode, seed) in new (string, int)[] { ("open", 18400), ("allRoomsCleared", 18600) })
            {
                DungeonBlueprint blueprint = new()
                {
                    Id = "bf33_" + mode.ToLowerInvariant(),
                    Name = "Held Hatch Probe",
                    BossDoor = mode,
                    Rooms = [new DungeonRoomRef { Ref = ante.Id, Sockets = { ["up"] = 1 } }, new DungeonRoomRef { Ref = boss.Id }],
                    Bosses = [new DungeonBoss { Room = 1, Mob = "brute", SizeMultiplier = 1f }],
                };
                DungeonFeature? feature = PlannedFeature(blueprint, [ante, boss], seed, library);
                if (feature == null) return false;
                if (feature.Layout.Doorways is not [{ Axis: 1 }] || feature.SealSlabsOf(1) is not [{ Inward: 1 } hatch])
                { Console.WriteLine($"    FLOOR: the {mode} probe is not one floor hatch shut from above"); return false; }

                var cells = hatch.Cells().ToList();
                var cellSet = cells.ToHashSet();
                // OpenCells counts hatch cells whose override is Air, while DarkCells reads the
                // live block at each cell and counts the ones that are not Air.
                int OpenCells(FightRig on) => CountOverride(on, cells, BlockType.Air);
                int DarkCells(FightRig on) => cells.Count(c => on.Feature.At(c.Item1, c.Item2, c.Item3) != BlockType.Air);
                // Any DarkPlank block saved on a hatch cell means a sealing plank was written to disk.
                int PlankOnDisk(SaveData save) => save.Blocks.Count(o => o.Block == BlockType.DarkPlank && cellSet.Contains((o.X, o.Y, o.Z)));
                SaveData? SaveAndRead(FightRig from, string tag) => SaveLikeGame(from, Path.Combine(library, $"{mode}-{tag}"));

                Vector3 standing = new((hatch.X0 + hatch.X1 + 1) * 0.5f, hatch.Y0 + 1.001f, (hatch.Z0 + hatch.Z1 + 1) * 0.5f);
                float reach = Player.Width * 0.5f + 0.1f;
                Vector3? free = null;
                DungeonRoomBlueprint living = feature.Layout.Rooms[1].Room;
                (int, int)[] sides = [(0, 0), (living.InteriorX - 1, 0), (0, living.InteriorZ - 1), (living.InteriorX - 1, living.InteriorZ - 1)];
                foreach (var (lx, lz) in sides)
                {
                    Vector3 cornerWorld = RoomPoint(feature, 1, lx + 0.5f, 0f, lz + 0.5f);
                    // This test uses the same footprint test as angf, but it reads the hatch's own
                    // bounds instead of taking minima and maxima over its cells.
                    if (!(cornerWorld.X + reach > hatch.X0) || !(cornerWorld.X - reach < hatch.X1 + 1) || !(cornerWorld.Z + reach > hatch.Z0) || !(cornerWorld.Z - reach < hatch.Z1 + 1)) { free = cornerWorld; break; }
                }

                rig = FightRigOver(feature);
                rig.Keeper.Enter(feature, rig.Player);
                FightTicks(rig, 1, null, null);
                int openBefore = OpenCells(rig);
                rig.Player.TeleportTo(standing);
                // The hatch must start with every cell overridden to Air, so that a dark cell seen
                // later can only come from the seal.
                if (free is not { } ground || openBefore != cells.Count || feature.RoomAtWorld(standing.X, standing.Y, standing.Z) != 1 || !TickUntilSealed(rig, 1, null))
                {
                    Console.WriteLine($"    FLOOR ({mode}): a spot off the hatch {free.HasValue}, {openBefore} of {cells.Count} cells open before the fight, " + "or standing on the hatch never shut it");
                    return false;
                }

                KillMob(LiveBosses(rig).Single());
                FightTicks(rig, 1, null, null);
                if (!FightMemory(rig).KilledBosses.Contains(1) || DarkCells(rig) != cells.Count || !rig.Keeper.HeldCells.ToHashSet().SetEquals(cellSet))
                { Console.WriteLine($"    FLOOR ({mode}): the win over the hatch did not leave all of it held shut under the winner"); return false; }

                // Taking a quarter of the player's health makes the health check after reload
                // meaningful, since a full-health reload would pass by default.
                rig.Player.ApplyDamage(rig.Player.MaxHealth * 0.25f, Vector3.Zero, null);
                float hurt = rig.Player.Health;
                SaveData? held = SaveAndRead(rig, "held");
                if (held == null)
                { Console.WriteLine($"    FLOOR ({mode}): the save on the hatch did not read back"); return false; }
                rig.Player.TeleportTo(ground);
                SaveData? staleSave = SaveAndRead(rig, "stale");
                if (staleSave == null || rig.Keeper.HeldCells.Count != cells.Count)
                { Console.WriteLine($"    FLOOR ({mode}): the save beside the still-held hatch did not read back"); return false; }

                after = RestoreLikeGame(held, feature);
                if (after.Keeper.Inside == null || Vector3.Distance(after.Player.Position, standing) > 0.01f || MathF.Abs(after.Player.Health - hurt) > 0.5f)
                { Console.WriteLine($"    FLOOR ({mode}): the reload is not the winner, hurt, standing where the save was taken"); return false; }

                int leastDark = cells.Count;
                // The reloaded winner stands, is lifted 2 blocks and then returns, and leastDark
                // records the fewest dark cells seen on any tick.
                FightTicks(after, 10, () => leastDark = Math.Min(leastDark, DarkCells(after!)), null);
                after.Player.TeleportTo(standing with { Y = standing.Y + 2f });
                FightTicks(after, 10, () => leastDark = Math.Min(leastDark, DarkCells(after!)), null);
                after.Player.TeleportTo(standing);
                FightTicks(after, 1, () => leastDark = Math.Min(leastDark, DarkCells(after!)), null);
                SaveData? second = SaveAndRead(after, "again");
                if (second == null)
                { Console.WriteLine($"    FLOOR ({mode}): the second save did not read back"); return false; }

                after.Player.TeleportTo(ground);
                FightTicks(after, 1, null, null);
                int steppedAir = OpenCells(after);
                int steppedHeld = after.Keeper.HeldCells.Count;
                again = RestoreLikeGame(second, feature);
                FightTicks(again, 1, null, null);
                int againDark = DarkCells(again);
                stale = RestoreLikeGame(staleSave, feature);
                // The held and dark counts are read before any tick, so they show the restored
                // state itself. The test expects zero for both, followed by all Air one tick
                // later.
                int staleHeld = stale.Keeper.HeldCells.Count;
                int staleDark = DarkCells(stale);
                FightTicks(stale, 1, null, null);
                int staleAir = OpenCells(stale);
                // The planks counted here come from all three saves taken in this mode, and the
                // final check requires their sum to be zero.
                int plank = PlankOnDisk(held) + PlankOnDisk(second) + PlankOnDisk(staleSave);

                lines.Add($"{mode}: reloaded on the {cells.Count}-cell hatch, at least {leastDark} dark on every tick standing and hopping; " +
                    $"stepped off {steppedAir} Air, {steppedHeld} held; saved again and reloaded {againDark} dark; " +
                    $"saved as they stepped off and reloaded {staleHeld} held, {staleDark} dark, {staleAir} Air a tick later; {plank} plank on disk");
                ok &= cells.Count > 4 && leastDark == cells.Count && steppedAir == cells.Count && steppedHeld == 0 && againDark == cells.Count
                    && staleHeld == 0 && staleDark == 0 && staleAir == cells.Count && plank == 0;
                // Each rig is closed and set to null inside the loop, so the next mode starts
                // fresh and the `finally` block does not close these rigs a second time.
                CloseRigs([rig, after, again, stale]);
                stale = null;
                again = null;
                after = null;
                rig = null;
            }
            Console.WriteLine("    " + string.Join("; ", lines));
            return ok;
        }
        finally
        {
            CloseRigs([rig, after, again, stale]);
            ClosePlanner(library);
        }
    }
    }
}
