using System.Numerics;
using Belnozo.Items;

namespace Belnozo.Entities;

/// <summary>
/// A fish under the water's surface: where it is in this stretch,
/// which way it is facing, how far along its glide it is, and whether it
/// is leaving.
/// </summary>
public sealed class FishShadow
{
    /// <summary>On the surface, in pond-local coordinates.</summary>
    public Vector2 Position;
    /// <summary>
    /// Which way the fish faces.
    /// </summary>
    public float Heading;
    /// <summary>
    /// How strongly the shadow shows.
    /// </summary>
    public float Alpha;
    public float Age;
    /// <summary>
    /// Set once the fish is on its way out of the stretch.
    /// </summary>
    public bool Leaving;
    public required FishSpecies Species { get; init; }
}
