/*
 * Checks that a player who enters the boss room and steps back into the corridor before the doors
 * shut gets the staged boss removed, with the door's layer never turning DarkPlank, and that
 * re-entering stages a fresh boss. It builds an open-door fixture, moves the player across the
 * door slab with teleports, and samples keeper and slab state on every tick through FightTicks'
 * callback. Each stage returns false early with a FLOOR line if its precondition fails, and the
 * rig is closed in finally on every path.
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
    /// Stepping back into the corridor before the doors shut removes the staged boss and never
    /// darkens the door's layer; walking back in stages a new boss.
    /// </summary>
    private static bool CorridorStepOutProbe()
    {
        FightRig? rig = null;
        try
        {
            (DungeonBlueprint bp, List<DungeonRoomBlueprint> rooms) = FightFixture("open", null);
            rig = FightRigFor(bp, rooms, 14300);
            DungeonFeature f = rig.Feature;
            // The slab on room 1's side facing room 0; its cells are gathered once so every tick
            // can count overrides on them.
            DungeonFeature.SealSlab door = SlabTowards(f, 1, 0);
            List<(int, int, int)> slab = FightSlabCells(f, 1);

            rig.Keeper.Enter(f, rig.Player);
            FightTicks(rig, 1);
            rig.Player.TeleportTo(AcrossSlab(door, 0.3f));
            FightTicks(rig, 1);
            List<Mob>? staged = LiveBosses(rig);
            // Needs exactly one live boss while the doors are still unsealed; a null list also
            // fails this pattern.
            if (staged is not { Count: 1 } || rig.Keeper.IsSealed(1))
            {
                Console.WriteLine("    FLOOR: walking in did not stage one boss with the doors still arming");
                return false;
            }
            Mob boss = staged[0];

            // Out again, three voxels down the corridor.
            rig.Player.TeleportTo(AcrossSlab(door, -4f));
            // Both are updated inside the per-tick callback, so they cover every tick of the 0.3 s
            // and not only the end state.
            bool everSealed = false;
            int darkTicks = 0;
            FightTicks(rig, Ticks(0.3f), () =>
            {
                if (rig.Keeper.IsSealed(1)) everSealed = true;
                if (CountOverride(rig, slab, BlockType.DarkPlank) > 0) darkTicks++;
            });
            if (everSealed)
            {
                Console.WriteLine("    FLOOR: the doors shut after the player stepped out");
                return false;
            }
            bool removed = !rig.Entities.Mobs.Contains(boss);

            // And back in: a new boss.
            rig.Player.TeleportTo(AcrossSlab(door, 2.3f));
            FightTicks(rig, 1);
            List<Mob> again = LiveBosses(rig);
            Console.WriteLine($"    0.3 s three voxels down the corridor: boss removed {removed}, a layer dark on {darkTicks} ticks; " +
                $"back in: {again.Count} boss, a new one {again.Count == 1 && !ReferenceEquals(again[0], boss)}");
            // ReferenceEquals rules out the old boss object standing again.
            return removed && darkTicks == 0 && again.Count == 1 && !ReferenceEquals(again[0], boss);
        }
        finally
        {
            CloseRigs(rig);
        }
    }
}
