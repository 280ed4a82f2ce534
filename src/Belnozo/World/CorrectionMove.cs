using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Core;

namespace Belnozo.World;

/// <summary>
/// How a correction is allowed to move its player, and the valid spot it
/// looks for. Pure standpoint arithmetic over the collision test the
/// player already owns (Player.CollidesAt, ShiftBy).
/// </summary>
public static class CorrectionMove
{
    /// <summary>
    /// How far the free-spot search reaches for a correction or a rescue.
    /// </summary>
    public const float FreeSpotRadius = 3f;

    /// <summary>
    /// How far the search reaches looking for a valid spot for a standpoint
    /// the owner knows is real (<see cref="SpotFor"/>).
    /// </summary>
    public const float TeleportSpotRadius = 4f;

    /// <summary>
    /// The search's grain: quarter-metre cells.
    /// </summary>
    public const float SpotGrain = 0.25f;

    /// <summary>
    /// Below this a restored leg is as good as complete, so a good claim is
    /// not retried forever.
    /// </summary>
    public const float LeftUndone = 0.3f;

    /// <summary>
    /// The offsets are built once and sorted by distance, so every search can stop at its radius.
    /// </summary>
    private static readonly Vector3[] Offsets = BuildOffsets();

    /// <summary>Every quarter-metre cell within the widest reach, nearest first.</summary>
    private static Vector3[] BuildOffsets()
    {
        // With a 4 m reach and a 0.25 m grain, this gives 16 cells each way from the centre.
        int reach = (int)MathF.Ceiling(TeleportSpotRadius / SpotGrain);
        List<Vector3> list = new();
        for (int y = -reach; y <= reach; y++)
        for (int x = -reach; x <= reach; x++)
        for (int z = -reach; z <= reach; z++)
        {
            Vector3 off = new(x, y, z);
            off *= SpotGrain;
            // The small epsilon keeps cells lying exactly on the sphere, despite float error.
            if (off.LengthSquared() > TeleportSpotRadius * TeleportSpotRadius + 0.0001f) continue;
            list.Add(off);
        }
        list.Sort((a, b) =>
        {
            int byDist = a.LengthSquared().CompareTo(b.LengthSquared());
            if (byDist != 0) return byDist;
            // At equal distance, higher offsets sort first, so a spot above beats one below.
            int byAlt = b.Y.CompareTo(a.Y);   // prefer standing over sinking
            if (byAlt != 0) return byAlt;
            // Ties are broken on X, then Z, so the order is fully deterministic on every machine.
            int byX = a.X.CompareTo(b.X);
            return byX != 0 ? byX : a.Z.CompareTo(b.Z);
        });
        return list.ToArray();
    }

    /// <summary>
    /// Moves the player by wanted when the destination is clear. Otherwise,
    /// when forced, it looks for a free spot around the owed place and moves
    /// there, falling back to ShiftBy; unforced, a player already inside a
    /// voxel stays put (zero), a clear one shifts as far as it can.
    /// Returns the movement applied.
    /// </summary>
    public static Vector3 Place(Player player, IVoxelSource world, Vector3 wanted, Vector3 owed, bool force)
    {
        // A zero request returns at once and does no collision probes.
        if (wanted == Vector3.Zero) return Vector3.Zero;
        Vector3 from = player.Position;
        Vector3 dest = from + wanted;
        if (!player.CollidesAt(world, dest))
        {
            player.Position = dest;
            return wanted;
        }

        if (force)
        {
            Vector3 away = from + owed;
            // A spot within about a millimetre of the current place counts as no move, and the
            // ShiftBy fallback is used.
            if (FreeSpot(player, world, away, FreeSpotRadius) is { } spot && (spot - from).LengthSquared() > 0.000001f)
            {
                player.Position = spot;
                return spot - from;
            }
            // If no free spot is found, the forced move still falls back to sliding by wanted.
            return player.ShiftBy(world, wanted);
        }

        // A player whose own box is already inside a voxel is left where it is.
        if (player.CollidesAt(world, from)) return Vector3.Zero;

        return player.ShiftBy(world, wanted);
    }

    /// <summary>
    /// The first clear spot within radius of around, nearest first, each
    /// offset probed exactly once; null when every spot is blocked.
    /// </summary>
    public static Vector3? FreeSpot(Player player, IVoxelSource world, Vector3 around, float radius)
    {
        // The same epsilon as BuildOffsets, so the search reaches the same sphere edge.
        float limit = radius * radius + 0.0001f;
        foreach (Vector3 off in Offsets)
        {
            // The offsets are sorted by distance, so the first one past the radius ends the
            // search.
            if (off.LengthSquared() > limit) break;
            Vector3 at = around + off;
            // The first clear spot is the nearest one, with the sort's tie rules applied.
            if (!player.CollidesAt(world, at)) return at;
        }
        return null;
    }

    /// <summary>
    /// Where a standpoint the OWNER knows is real lands: feet itself when
    /// clear, else the nearest clear spot within TeleportSpotRadius, else feet.
    /// </summary>
    public static Vector3 SpotFor(Player player, IVoxelSource world, Vector3 feet)
    {
        if (!player.CollidesAt(world, feet)) return feet;
        // With no clear spot, feet is returned unchanged, even though it is blocked.
        return FreeSpot(player, world, feet, TeleportSpotRadius) ?? feet;
    }

    public enum Rescued
    {
        NotInside,       // a valid place. Have nothing to do
        Moved,
        NoClearGround,   // every spot in reach is blocked too. Have nothing to do
    }

    /// <summary>
    /// Frees a player stuck inside a voxel by moving them to the nearest
    /// clear spot within FreeSpotRadius. A player not inside anything is
    /// never moved.
    /// </summary>
    public static Rescued Rescue(Player player, IVoxelSource world)
    {
        Vector3 feet = player.Position;
        // A player who is not inside anything is never moved and costs no search.
        if (!player.CollidesAt(world, feet)) return Rescued.NotInside;
        Vector3? spot = FreeSpot(player, world, feet, FreeSpotRadius);
        // If no clear spot lies within FreeSpotRadius, the position is left untouched.
        if (spot == null) return Rescued.NoClearGround;
        player.Position = spot.Value;
        return Rescued.Moved;
    }
}
