using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// A hall's wolf hunts only while the player is in its room.
    ///
    ///   in the hall             -> the wolf hunts
    ///   back in the antechamber -> the wolf stops
    ///   in the boss room        -> the boss hunts and the wolf still does not
    /// </summary>
    private static bool CloserFightProbe()
    {
        // Kept outside the try so the finally can close the rig even after an early return.
        FightRig? rig = null;
        try
        {
            Belnozo.Items.DungeonRoomBlueprint ante = FightRoom("bfh_ante", 10, 6, 10,
                ("north", 5));
            Belnozo.Items.DungeonRoomBlueprint hall = FightRoom("bfh_hall", 30, 6, 10,
                ("south", 5), ("north", 5));
            hall.Markers.Add(new RoomMarker { Kind = "spawner", X = 27, Y = 1, Z = 8 });
            Belnozo.Items.DungeonRoomBlueprint boss = FightRoom("bfh_boss", FlaxBlockSize, 16, FlaxBlockSize,
                ("south", 6));
            boss.Markers.Add(new RoomMarker { Kind = "bossAnchor", X = 6, Y = 1, Z = 6 });

            Belnozo.Items.DungeonBlueprint bp = new DungeonBlueprint
            {
                Id = "bfh_probe",
                Name = "Hunting Probe",
                BossDoor = "open",
                Rooms =
                [
                    new DungeonRoomRef { Ref = ante.Id, Sockets = { ["north"] = 1 } },
                    new DungeonRoomRef { Ref = hall.Id, Sockets = { ["north"] = 2 } },
                    new DungeonRoomRef { Ref = boss.Id },
                ],
                Spawners = [new DungeonSpawner { Room = 1, Marker = 0, Mob = "wolf", Count = 1 }],
                Bosses = [new DungeonBoss { Room = 2, Mob = "brute", SizeMultiplier = 1f }],
            };

            rig = FightRigFor(bp, [ante, hall, boss], 14800);
            DungeonFeature f = rig.Feature;
            rig.Keeper.Enter(f, rig.Player);
            FightTicks(rig, 1);

            // In the hall: the wolf hunts.
            WalkTo(rig, rig.Player, 1, 2, 0, 2);
            FightTicks(rig, 1);
            // Taken as the first live non-boss mob, since the hall's single spawner stages exactly
            // one wolf.
            Mob? wolf = rig.Entities.Mobs.FirstOrDefault(m => !m.IsBoss && m.IsAlive);
            if (wolf is null)
            {
                Console.WriteLine("    FLOOR: the hall staged no wolf");
                return false;
            }
            // Flags are sampled after each tick, because Hunts may only be updated during a tick.
            bool huntsInHall = wolf.Hunts;
            float dist = Vector3.Distance(wolf.Position, rig.Player.Position);

            // Back in the antechamber: the wolf stops.
            WalkTo(rig, rig.Player, 0, 5, 0, 5);
            FightTicks(rig, 1);
            bool stopped = !wolf.Hunts;

            // The boss room: the boss hunts, and the wolf still does not.
            WalkToBossCentre2(rig);
            // Two ticks are given so the boss has been staged and had a tick to react before Hunts
            // is read.
            FightTicks(rig, 2);
            // If no boss was staged, this counts as not hunting instead of throwing.
            bool bossHunts = LiveBosses(rig).FirstOrDefault()?.Hunts ?? false;
            bool wolfStill = !wolf.Hunts;

            Console.WriteLine($"    in the hall {dist:0.#} voxels from the wolf: it hunts {huntsInHall}; back in the antechamber: it stopped {stopped}; " +
                $"in the boss room: the boss hunts {bossHunts}, the wolf (another room) does not {wolfStill}");
            return huntsInHall && stopped && bossHunts && wolfStill;
        }
        finally
        {
            CloseRigs(rig);
        }
    }
}
