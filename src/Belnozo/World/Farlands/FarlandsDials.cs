using System;

namespace Belnozo.World.Farlands;

/// <summary>
/// Named dials for the island field. The default is the shipped look.
/// </summary>
public sealed record FarlandsDials(float SeamScale = 1f, float DeadScale = 1f)
{
    /// <summary>
    /// Matches the constructor defaults, so a default-constructed record equals Shipped.
    /// </summary>
    public static readonly FarlandsDials Shipped = new(1f, 1f);

    /// <summary>Keep the dials in the range the field code knows.</summary>
    public FarlandsDials Clamped() => new(
        Math.Clamp(SeamScale, 0.5f, 2f),
        Math.Clamp(DeadScale, 0.5f, 2f));
}
