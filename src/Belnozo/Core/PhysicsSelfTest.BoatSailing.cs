/*
 * Provides self-test helpers for boat physics. Captain builds a player who is already riding and
 * floating just above a harbour's surface, and Run steps a player at 60 frames per second with no
 * input. SailAcross places a real boat through a temporary vehicle database, boards it, and sails
 * it under the helm, counting events and frames. Slab builds a flat one-layer boat blueprint of a
 * given size.
 */
using System;
using System.IO;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private static Player Captain(Harbour water, float x = 5.5f) => new()
    {
        Position = new Vector3(x, water.Surface + 0.001f, 0.5f),
        Riding = true,
        RideFloats = true,
        RideCourse = 0f,
        FacingFollow = 0f,
        Facing = 0f
    };

    private static void Run(Player player, IVoxelSource world, float seconds)
    {
        // The frame count truncates: 0.5 seconds gives 30 frames of 1/60 s each.
        for (int frame = 0; frame < (int)(seconds * 60f); frame++)
        {
            player.Update(world, 1f / 60f, Vector3.Zero, false, false, false, null);
        }
    }

    /// <summary>
    ///   Sails a free boat across still water with the helm held and reports what
    ///   reached the announcement channel and how the boat moved.
    /// </summary>
    private static Passage SailAcross(Harbour water, float fromX, float speed, bool ahead, float seconds)
    {
        // A fresh GUID folder keeps each run's database separate from any other run; the finally
        // block removes it.
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_boatpass_" + Guid.NewGuid());
        try
        {
            VehicleDatabase database = new(folder);
            database.Load();
            VehicleKeeper keeper = new(database);
            Vector3 start = new(fromX, water.Surface + 0.001f, 0.5f);
            Vehicle vehicle = keeper.Place(VehicleKind.Boat, start, 0f, false);
            Player player = new() { Position = start };
            keeper.Interact(player, true, water);

            int aground = 0;
            int announced = 0;
            int coasting = 0;
            int splashes = 0;
            float forced = 0f;
            // The handlers are attached after boarding, so only events raised while sailing are
            // counted.
            keeper.Announce += text => { if (text.StartsWith("AGROUND")) { announced++; } };
            keeper.Splashed += (_, _) => { splashes++; };

            vehicle.Headway = speed;
            for (int frame = 0; frame < (int)(seconds * 60f); frame++)
            {
                float before = vehicle.Headway;
                keeper.SteerBoat(1f / 60f, player, water, ahead, false, false);
                // The expected helm gain this frame: with before = 5, gain is (0.8 + 0.4) / 60 =
                // 0.02, so a drop to 4.9 makes forced 0.08.
                float gain = (0.8f + 0.08f * before) * (1f / 60f);
                if (before > 0f)
                {
                    forced = MathF.Max(forced, before - vehicle.Headway - gain);
                }

                // Each frame runs in order: steer, then move the player, then update the keeper.
                player.Update(water, 1f / 60f, Vector3.Zero, false, false, false, null);
                keeper.Update(1f / 60f, player, 1f);
                if (vehicle.Aground)
                {
                    aground++;
                }

                if (!player.OnGround)
                {
                    coasting++;
                }
            }

            return new Passage(
                aground, announced, forced, coasting, splashes, player.Position.X, player.Position.Y, vehicle.Headway);
        }
        finally
        {
            // Failures while deleting are ignored so cleanup never hides the result.
            try { Directory.Delete(folder, recursive: true); } catch { }
        }
    }

    private static VehicleBlueprint Slab(int longX, int acrossZ, bool seatAboard = true)
    {
        VehicleBlueprint blueprint = new() { Id = "probe", Name = "Probe", Kind = VehicleKind.Boat };
        for (int x = 0; x < longX; x++)
        {
            for (int z = 0; z < acrossZ; z++)
            {
                blueprint.Cells.Add(new VehicleCellData
                {
                    X = x, Y = 0, Z = z, Block = BlockType.ForgeWood
                });
            }
        }

        // Integer division centres the seat, so a slab 5 long puts it at X 2. Without seatAboard
        // it sits at Y 9, above SpanY 4.
        blueprint.SeatX = longX / 2;
        blueprint.SeatY = seatAboard ? 1 : 9;
        blueprint.SeatZ = acrossZ / 2;
        blueprint.SpanX = longX;
        blueprint.SpanY = 4;
        blueprint.SpanZ = acrossZ;
        return blueprint;
    }
}
