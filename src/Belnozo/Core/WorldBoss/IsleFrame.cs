/*
 * Holds feet position, grounding, life and HoundsUp; None is at the origin, grounded and not
 * alive.
 */
using System.Numerics;

namespace Belnozo.Core.WorldBoss;

public readonly record struct IsleFrame(Vector3 Feet, bool OnGround, bool Alive, int HoundsUp = 0)
{
    public static IsleFrame None => new(Vector3.Zero, true, false);
}
