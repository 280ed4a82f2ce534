/*
 * Checks that a hole carved in the boss room's floor still counts as part of the fight: standing
 * in it for 60 ticks after the doors seal must neither open any slab cell to Air nor drop the boss
 * from the mob list. The fixture is edited before the rig is built, the pit's position is
 * confirmed to be outside the room's interior yet inside its fight box and the dungeon, and
 * ShutInBossRoom must succeed before the player is moved.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// A pit in the boss room's floor is outside the room's interior but inside its fight box:
    /// standing in it neither opens the sealed doors nor removes the boss.
    /// </summary>
    private static bool FloorPitProbe()
    {
        FightRig? rig = null;
        try
        {
            (DungeonBlueprint bp, List<DungeonRoomBlueprint> rooms) = FightFixture("open", null);
            // Sets four cells, x and z from 2 to 3 at Y -1, to Air in room 1's blueprint.
            for (int z = 2; z <= 3; z++)
            {
                for (int x = 2; x <= 3; x++)
                {
                    rooms[1].Cells.Add(new AssetCellData { X = x, Y = -1, Z = z, Block = BlockType.Air });
                }
            }

            rig = FightRigFor(bp, rooms, 14400);
            DungeonFeature f = rig.Feature;
            // A y of -0.5 lands in that carved layer, and 2.5 centres the point in the 2×2 hole.
            Vector3 pit = RoomPoint(f, 1, 2.5f, -0.5f, 2.5f);
            if (f.RoomAtWorld(pit.X, pit.Y, pit.Z) != -1 || !f.InFightBox(1, pit.X, pit.Y, pit.Z) || !f.Holds(pit.X, pit.Y, pit.Z, 0))
            {
                Console.WriteLine("    FLOOR: the pit is not outside the room's interior yet inside its fight box and the dungeon");
                return false;
            }

            if (!ShutInBossRoom(rig)) return false;

            Mob boss = LiveBosses(rig).Single();
            List<(int, int, int)> slab = FightSlabCells(f, 1);
            rig.Player.TeleportTo(pit);
            int openTicks = 0;
            int goneTicks = 0;
            FightTicks(rig, 60, () =>
            {
                if (CountOverride(rig, slab, BlockType.Air) > 0) openTicks++;
                if (!rig.Entities.Mobs.Contains(boss)) goneTicks++;
            });
            Console.WriteLine($"    60 ticks standing in the floor pit: a layer open on {openTicks}, the boss gone on {goneTicks}");
            return openTicks == 0 && goneTicks == 0;
        }
        finally
        {
            CloseRigs(rig);
        }
    }
}
