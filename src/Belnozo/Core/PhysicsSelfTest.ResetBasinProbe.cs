/*
 * Checks a reset basin marker in the boss room in two separate rigs. With the boss killed,
 * stepping onto the basin must move the player to room 0. During a sealed fight, it must instead
 * leave them in the fight box, with every slab cell DarkPlank and the same boss alive and still
 * listed. Each case gets its own fixture and rig, and the first rig is closed and set to null as
 * soon as its case passes, leaving finally to close whatever is still open.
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
    /// A reset basin in the boss room sends a player back to the antechamber once the boss is beaten;
    /// during the fight it keeps them in the fight box, with the doors dark and the boss alive.
    /// </summary>
    private static bool ResetBasinProbe()
    {
        FightRig? beaten = null;
        FightRig? fighting = null;
        try
        {
            // This one marker object goes into both fixtures through basinScope and is later used
            // with MarkerWorld to find the basin's world cell.
            var basin = new RoomMarker { Kind = "resetBasin", X = 3, Y = 0, Z = 9 };
            var basinScope = new BasinScope { basin = basin };

            // The boss beaten: the basin sends the player to room 0.
            (DungeonBlueprint bp, List<DungeonRoomBlueprint> rooms) = FixtureWithBasin(ref basinScope);
            beaten = FightRigFor(bp, rooms, 14600);
            beaten.Keeper.Enter(beaten.Feature, beaten.Player);
            FightTicks(beaten, 1);
            WalkTo(beaten, beaten.Player, 1, 6, 0, 3);
            FightTicks(beaten, 1);
            // Killing the boss before the player steps onto the basin is what makes this the
            // beaten case.
            KillMob(LiveBosses(beaten).Single());
            FightTicks(beaten, 1);
            Vector3Int at = beaten.Feature.MarkerWorld(1, basin);
            // Adding 0.5 on X and Z centres the player on the marker's voxel; Y stays at the
            // marker's level.
            beaten.Player.TeleportTo(new Vector3(at.X + 0.5f, at.Y, at.Z + 0.5f));
            FightTicks(beaten, 1);
            Vector3 landed = beaten.Player.Position;
            if (beaten.Feature.RoomAtWorld(landed.X, landed.Y, landed.Z) != 0)
            {
                Console.WriteLine($"    FLOOR: with the boss beaten the basin left the player in room {beaten.Feature.RoomAtWorld(landed.X, landed.Y, landed.Z)}");
                return false;
            }
            CloseRigs(beaten);
            beaten = null;

            // In the fight: the basin keeps the player in the fight box.
            (DungeonBlueprint fightBp, List<DungeonRoomBlueprint> fightRooms) = FixtureWithBasin(ref basinScope);
            fighting = FightRigFor(fightBp, fightRooms, 14650);
            DungeonFeature f = fighting.Feature;
            fighting.Keeper.Enter(f, fighting.Player);
            FightTicks(fighting, 1);
            WalkTo(fighting, fighting.Player, 1, 6, 0, 3);
            // Both must hold before the basin is tested: a sealed fight and a recorded entry for
            // this player.
            if (!TickUntilSealed(fighting, 1) || !fighting.Keeper.EntryRecorded(1, fighting.Player))
            {
                Console.WriteLine("    FLOOR: the fight did not shut, or never recorded where the player came in");
                return false;
            }

            Mob boss = LiveBosses(fighting).Single();
            at = f.MarkerWorld(1, basin);
            fighting.Player.TeleportTo(new Vector3(at.X + 0.5f, at.Y, at.Z + 0.5f));
            FightTicks(fighting, 1);
            Vector3 sent = fighting.Player.Position;
            bool inBox = f.InFightBox(1, sent.X, sent.Y, sent.Z);
            List<(int, int, int)> slab = FightSlabCells(f, 1);
            int dark = CountOverride(fighting, slab, BlockType.DarkPlank);
            Console.WriteLine($"    beaten: the basin sent the player to room 0; in the fight it sent them to room {f.RoomAtWorld(sent.X, sent.Y, sent.Z)} (fight box {inBox}), {dark} of {slab.Count} layer cells dark, boss alive {boss.IsAlive}");
            // Mobs.Contains catches a boss object that is still alive but no longer in the entity
            // list.
            return inBox && dark == slab.Count && boss.IsAlive && fighting.Entities.Mobs.Contains(boss);
        }
        finally
        {
            CloseRigs(beaten, fighting);
        }
    }
}
