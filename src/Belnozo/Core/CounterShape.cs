using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// How big a thing stands on a merchant's counter, in world voxels: the radius it sweeps as it
/// turns, its own height, and the height it shows as it is laid or stood there.
/// </summary>
public readonly record struct CounterShape(float Radius, float Height, float Seen)
{
    /// <summary>The size taken for a thing that could not be measured.</summary>
    public static readonly CounterShape Fallback =
        new(WorldScale.ToVoxels(0.3f), WorldScale.ToVoxels(0.6f), WorldScale.ToVoxels(0.6f));
}
