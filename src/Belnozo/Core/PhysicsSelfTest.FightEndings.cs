/*
 * Four self-tests of how a boss fight's doorway seal behaves when the fight ends: a lever pulled
 * mid-fight, the player's death, the boss falling just after the player, and a death after a hall
 * has been cleared. Each test builds a rig from a blueprint, a room list and a fixed number passed
 * to FightRigFor. It then drives ticks, walks and kills, reads block overrides and the fight
 * memory, prints one summary line, and returns true only when every expected condition holds. A
 * "FLOOR:" line is printed and false returned when the scenario's setup itself did not happen. The
 * finally blocks close the rig on every exit, including those early returns.
 */
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using System;
using System.Linq;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Passes when a lever on door 2 opens the corridor but leaves the boss-room seal layer
    /// standing while the boss lives, and that layer turns to Air one tick after the boss is
    /// killed.
    /// </summary>
    static bool FightDoorStillShuts()
    {
        FightRig? rig = null;
        try
        {
        var (blueprint, rooms) = FightFixture("open");
        // The lever sits in room 1 at (2, 0, 2), and the walk below uses the same room and
        // coordinates so the player stands on it when the prompt is read.
        blueprint.Levers.Add(new DungeonLever { Room = 1, X = 2, Y = 0, Z = 2, Door = 2 });
        rig = FightRigFor(blueprint, rooms, 13600);
        var feature = rig.Feature;
        // This is an index into Doorways, and it picks the seal slab whose Door field matches it.
        var door = feature.Layout.Doorways.FindIndex(d => d.FromRoom == 1 && d.ToRoom == 2);
        var bore = BoreCells(feature, feature.Layout.Doorways[door]);
        var layer = feature.SealSlabsOf(1).Single(s => s.Door == door).Cells().ToList();
        // The corridor is the bored cells that are not part of the seal layer, so the lever's
        // effect and the seal's can be counted apart.
        var corridor = bore.Except(layer).ToList();
        if (bore.Any(c => StampAt(rig, c) != BlockType.DarkPlank))
        {
            Console.WriteLine("    FLOOR: the levered doorway is not stamped shut");
            return false;
        }
        if (!ShutInBossRoom(rig))
            return false;
        var boss = LiveBosses(rig).Single();
        WalkTo(rig, rig.Player, 1, 2, 0, 2);
        if (rig.Keeper.Prompt(rig.Player) != "PULL THE LEVER  E")
        {
            Console.WriteLine($"    FLOOR: at the lever the prompt was '{rig.Keeper.Prompt(rig.Player)}'");
            return false;
        }
        var pulled = rig.Keeper.Interact(rig.Player);
        FightTicks(rig, 30);
        // A layer cell counts as still shut only if it has no override and its stamped block is
        // still dark plank.
        var stillDark = layer.Count(c => !OverrideOf(rig, c).HasValue && StampAt(rig, c) == BlockType.DarkPlank);
        var corridorAir = CountOverride(rig, corridor, BlockType.Air);
        var remembered = FightMemory(rig).OpenedDoors.Contains(2);
        KillMob(boss);
        FightTicks(rig, 1);
        var layerAir = CountOverride(rig, layer, BlockType.Air);
        Console.WriteLine($"    pulled {pulled}, remembered {remembered}; 30 ticks on: {stillDark} of {layer.Count} layer cells still " +
                          $"the stamp's dark plank, {corridorAir} of {corridor.Count} corridor cells Air; the boss falls: {layerAir} layer cells Air");
        // The corridor.Count > 0 term stops an empty corridor from passing the corridor-Air check
        // with 0 of 0.
        return pulled && remembered && corridor.Count > 0 && stillDark == layer.Count
               && corridorAir == corridor.Count && layerAir == layer.Count;
        }
        finally
        {
            CloseRigs(rig);
        }
    }

    /// <summary>
    /// Passes when the player dies in the boss room beside a living boss and, 0.3 s later, the seal
    /// is open, the boss is gone from the mob list, BossActive is false, and room 1 is not credited
    /// as a kill.
    /// </summary>
    static bool FightDeathEndsFight()
    {
        FightRig? rig = null;
        try
        {
        var (blueprint, rooms) = FightFixture("open");
        rig = FightRigFor(blueprint, rooms, 13800);
        var feature = rig.Feature;
        if (!ShutInBossRoom(rig))
            return false;
        var boss = LiveBosses(rig).Single();
        KillPlayer(rig.Player);
        var body = rig.Player.Position;
        // The body's position must map to room 1 and the boss must still be alive, or the test
        // would not be a death inside a live fight.
        if (rig.Player.IsAlive || feature.RoomAtWorld(body.X, body.Y, body.Z) != 1 || !boss.IsAlive)
        {
            Console.WriteLine("    FLOOR: the player is not lying dead in the boss room beside a living boss");
            return false;
        }
        FightTicks(rig, Ticks(0.3f));
        var layer = FightSlabCells(feature, 1);
        var layerAir = CountOverride(rig, layer, BlockType.Air);
        var removed = !rig.Entities.Mobs.Contains(boss);
        var credited = FightMemory(rig).KilledBosses.Contains(1);
        Console.WriteLine($"    0.3 s after the death: {layerAir} of {layer.Count} layer cells Air, boss removed {removed}, " +
                          $"BossActive {rig.Keeper.BossActive}, credited as a kill {credited}");
        // The !credited term makes a death that ends the fight count as no boss kill.
        return layerAir == layer.Count && removed && !rig.Keeper.BossActive && !credited;
        }
        finally
        {
            CloseRigs(rig);
        }
    }

    /// <summary>
    /// Passes when a boss killed 6 ticks after the player's death still counts: it is credited, a
    /// "BOSS FELLED" card is shown, and the seal layer is Air.
    /// </summary>
    static bool FightBossFallsAfterPlayer()
    {
        FightRig? rig = null;
        try
        {
        var (blueprint, rooms) = FightFixture("open");
        rig = FightRigFor(blueprint, rooms, 13900);
        if (!ShutInBossRoom(rig))
            return false;
        var boss = LiveBosses(rig).Single();
        KillPlayer(rig.Player);
        FightTicks(rig, 6);
        // The boss must still be alive after the 6 ticks, or the later kill would land on a fight
        // that had already ended.
        if (rig.Player.IsAlive || !boss.IsAlive)
        {
            Console.WriteLine("    FLOOR: the player is not dead, or the boss already fell before the blow");
            return false;
        }
        KillMob(boss);
        FightTicks(rig, 1);
        var layer = FightSlabCells(rig.Feature, 1);
        var credited = FightMemory(rig).KilledBosses.Contains(1);
        var layerAir = CountOverride(rig, layer, BlockType.Air);
        Console.WriteLine($"    boss fell 0.1 s after the player: credited {credited}, cards [{string.Join(" / ", rig.Cards)}], {layerAir} of {layer.Count} layer cells Air");
        return credited && rig.Cards.Contains("BOSS FELLED") && layerAir == layer.Count;
        }
        finally
        {
            CloseRigs(rig);
        }
    }

    /// <summary>
    /// Passes when a hall cleared before the player dies stays cleared, even though the blueprint
    /// sets Repopulate to "onReEntry". The boss door must also stay open and be remembered, and
    /// walking back into the boss room must seal it again around exactly one boss.
    /// </summary>
    static bool FightClearedHallStaysCleared()
    {
        FightRig? rig = null;
        try
        {
        var ante = FightRoom("bf14_ante", 10, 6, 10, [("north", 5)]);
        var hall = FightRoom("bf14_hall", 10, 6, 10, [("south", 5), ("north", 5)]);
        hall.Markers.Add(new RoomMarker { Kind = "spawner", X = 5, Y = 1, Z = 5 });
        var bossRoom = FightRoom("bf14_boss", FlaxBlockSize, 16, FlaxBlockSize, [("south", 6)]);
        bossRoom.Markers.Add(new RoomMarker { Kind = "bossAnchor", X = 6, Y = 1, Z = 6 });
        // Room 0 connects to room 1 through its north socket and room 1 to room 2. With BossDoor
        // set to "allRoomsCleared", the wolf from spawner marker 0 in the hall is the only thing
        // that keeps door 2 shut.
        var blueprint = new DungeonBlueprint
        {
            Id = "bf14_probe",
            Name = "Paid Once",
            BossDoor = "allRoomsCleared",
            Repopulate = "onReEntry",
            Rooms =
            [
                new DungeonRoomRef { Ref = ante.Id, Sockets = { ["north"] = 1 } },
                new DungeonRoomRef { Ref = hall.Id, Sockets = { ["north"] = 2 } },
                new DungeonRoomRef { Ref = bossRoom.Id },
            ],
            Spawners = [new DungeonSpawner { Room = 1, Marker = 0, Mob = "wolf", Count = 1 }],
            Bosses = [new DungeonBoss { Room = 2, Mob = "brute", SizeMultiplier = 1f }],
        };
        rig = FightRigFor(blueprint, [ante, hall, bossRoom], 14200);
        var feature = rig.Feature;
        // The boss door's cells are read once, so every later stage counts the same list.
        var bossDoor = FightSlabCells(feature, 2);
        rig.Keeper.Enter(feature, rig.Player);
        FightTicks(rig, 1);
        WalkTo(rig, rig.Player, 1, 5, 0, 5);
        FightTicks(rig, 1);
        // The only non-boss mob the blueprint stages is the hall's wolf.
        var wolf = rig.Entities.Mobs.FirstOrDefault(m => !m.IsBoss && m.IsAlive);
        if (wolf is null)
        {
            Console.WriteLine("    FLOOR: the hall staged no wolf");
            return false;
        }
        KillMob(wolf);
        FightTicks(rig, 1);
        if (!FightMemory(rig).OpenedDoors.Contains(2) || CountOverride(rig, bossDoor, BlockType.Air) != bossDoor.Count)
        {
            Console.WriteLine("    FLOOR: clearing the hall did not open the boss door");
            return false;
        }
        WalkTo(rig, rig.Player, 2, 6, 0, 6);
        if (!TickUntilSealed(rig, 2))
        {
            Console.WriteLine("    FLOOR: the boss room never shut");
            return false;
        }
        DieLikeGame(rig);
        WalkTo(rig, rig.Player, 1, 5, 0, 5);
        FightTicks(rig, 1);
        var memory = FightMemory(rig);
        // Any live non-boss mob here, or room 1 missing from ClearedRooms, means the hall was
        // staged again after the death.
        if (rig.Entities.Mobs.Any(m => !m.IsBoss && m.IsAlive) || !memory.ClearedRooms.Contains(1))
        {
            Console.WriteLine("    FLOOR: the hall that was cleared did not stay cleared after the death");
            return false;
        }
        var doorAir = CountOverride(rig, bossDoor, BlockType.Air);
        var remembered = memory.OpenedDoors.Contains(2);
        WalkTo(rig, rig.Player, 2, 6, 0, 6);
        var sealedAgain = TickUntilSealed(rig, 2);
        // A count of exactly 1 means that re-entry stages the boss again and does not add a second
        // one.
        var bosses = LiveBosses(rig).Count;
        Console.WriteLine($"    after the death, with the hall still cleared: {doorAir} of {bossDoor.Count} boss-door cells Air, opened-door memory {remembered}; " +
                          $"walking back in: {bosses} boss, sealed {sealedAgain}");
        return doorAir == bossDoor.Count && remembered && sealedAgain && bosses == 1;
        }
        finally
        {
            CloseRigs(rig);
        }
    }
}
