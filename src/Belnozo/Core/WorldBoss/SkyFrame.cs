/*
 * Holds plane state, firing and muzzle points; None sits still at the origin, faces and aims +X,
 * and is not alive.
 */
using System.Numerics;

namespace Belnozo.Core.WorldBoss;

public readonly record struct SkyFrame(
    Vector3 Plane, Vector3 Velocity, Vector3 Forward,
    bool Firing, Vector3 Aim, Vector3 MuzzleLeft, Vector3 MuzzleRight,
    bool Alive)
{
    public static SkyFrame None => new(
        Vector3.Zero, Vector3.Zero, Vector3.UnitX, false, Vector3.UnitX, Vector3.Zero, Vector3.Zero, false);
}
