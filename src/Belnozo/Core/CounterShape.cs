using System.Numerics;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// How big a thing stands on a merchant's counter, in world voxels: the radius it sweeps as it
/// turns, its own height, the height it shows as it is laid or stood there, how far its middle
/// must be lifted to sit centred, and the outline it makes held still at its still turn
/// (across and up), whose middle the still is drawn about.
/// </summary>
public readonly record struct CounterShape(float Radius, float Height, float Seen, float Lift, Vector2 StillLow, Vector2 StillHigh)
{
    /// <summary>The size taken for a thing that could not be measured.</summary>
    public static readonly CounterShape Fallback = new(
        WorldScale.ToVoxels(0.3f), WorldScale.ToVoxels(0.6f), WorldScale.ToVoxels(0.6f), 0f,
        new Vector2(-WorldScale.ToVoxels(0.3f)), new Vector2(WorldScale.ToVoxels(0.3f)));

    /// <summary>The middle of the still outline.</summary>
    public Vector2 StillMiddle => (StillLow + StillHigh) * 0.5f;
}
