using System.Numerics;

namespace Belnozo.Entities;

/// <summary>
/// A line of text that floats up from a point in the world - a hit's damage, a notice over the
/// player - and fades out once its time is up.
/// </summary>
public sealed class FloatingText
{
    public Vector3 Position { get; set; }
    public string Text { get; init; } = "";
    public Vector4 Colour { get; init; } = Vector4.One;

    /// <summary>Seconds it shows.</summary>
    public float Seconds { get; init; } = 1.5f;

    /// <summary>Seconds it has shown.</summary>
    public float Age { get; set; }
}
