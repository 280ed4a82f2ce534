using System.Numerics;

namespace Belnozo.Entities;

/// <summary>
/// One cube of dust, spark or smoke. A value type kept in a list: ticking copies it out,
/// moves it and writes it back. It fades out over its <see cref="Lifetime"/>; a particle with
/// <see cref="Grow"/> swells as it ages instead of burning down.
/// </summary>
public struct FxParticle
{
    public Vector3 Position;
    public Vector3 Velocity;
    public Vector3 Colour;

    /// <summary>Edge of the cube, in voxels.</summary>
    public float Size;

    /// <summary>Seconds it lasts.</summary>
    public float Lifetime;

    /// <summary>Seconds it has lasted.</summary>
    public float Age;

    /// <summary>How much of the world's gravity pulls on it: 0 floats, 1 falls.</summary>
    public float GravityScale;

    /// <summary>How much bigger it gets a second, as a share of its size.</summary>
    public float Grow;
}
