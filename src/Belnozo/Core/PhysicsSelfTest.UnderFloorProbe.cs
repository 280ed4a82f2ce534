/*
 * Checks that a player teleported five voxels below the sealed boss room's floor, yet still within
 * the dungeon, counts as having left the fight. After 0.3 s the boss must be gone from the mob
 * list, every slab cell must be Air, and the keeper must still report this dungeon as the one the
 * player is inside.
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
    /// Five voxels under the boss room's floor counts as having left the fight: the boss is removed
    /// and the door's layer opens, while the player is still inside the dungeon.
    /// </summary>
    private static bool UnderFloorProbe()
    {
        FightRig? rig = null;
        try
        {
            (DungeonBlueprint bp, List<DungeonRoomBlueprint> rooms) = FightFixture("open", null);
            rig = FightRigFor(bp, rooms, 14500);
            DungeonFeature f = rig.Feature;
            if (!ShutInBossRoom(rig)) return false;

            Mob boss = LiveBosses(rig).Single();
            Vector3 under = RoomPoint(f, 1, 6.5f, -5f, 6.5f);
            // The point's height over the dungeon's FloorY must be less than the room's Y minus
            // one, putting it under the room's floor course; Holds must also accept it, and
            // RoomAtWorld must place it in no room.
            int above = (int)MathF.Floor(under.Y) - f.FloorY;
            if (!f.Holds(under.X, under.Y, under.Z, 6) || above >= f.Layout.Rooms[1].Y - 1 || f.RoomAtWorld(under.X, under.Y, under.Z) != -1)
            {
                Console.WriteLine("    FLOOR: five under the floor is outside the dungeon's bounds, or not under the room's floor course");
                return false;
            }

            rig.Player.TeleportTo(under);
            FightTicks(rig, Ticks(0.3f));
            List<(int, int, int)> slab = FightSlabCells(f, 1);
            int air = CountOverride(rig, slab, BlockType.Air);
            bool removed = !rig.Entities.Mobs.Contains(boss);
            Console.WriteLine($"    0.3 s five voxels under the floor (in the fight box {f.InFightBox(1, under.X, under.Y, under.Z)}): " +
                $"boss removed {removed}, {air} of {slab.Count} layer cells Air, still inside the dungeon {ReferenceEquals(rig.Keeper.Inside, f)}");
            // ReferenceEquals confirms the keeper still holds this same feature instance.
            return removed && air == slab.Count && ReferenceEquals(rig.Keeper.Inside, f);
        }
        finally
        {
            CloseRigs(rig);
        }
    }
}
