using System.Numerics;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Where a body wedged in the world is lifted to: the nearest spot on the ground round its feet
/// where it stands clear, or failing that the first clear height straight up its own column.
/// </summary>
public static class Unstuck
{
    /// <summary>How far round the feet a clear spot is looked for.</summary>
    public const float ReachMetres = 8f;

    /// <summary>How far straight up the body's own column is climbed when nothing round it is clear.</summary>
    public const float LiftMetres = 24f;

    /// <summary>A clear standing spot for a body of this size at or near <paramref name="feet"/>,
    /// or null when there is none within reach.</summary>
    public static Vector3? SpotFor(IVoxelSource world, Vector3 feet, float width, float height)
    {
        // Ring 0 is the feet themselves, so a body already standing clear stays where it is.
        if (StoryFooting.ClearSpotNear(world, feet, width, height, ReachMetres) is { } near) return near;

        // Wedged deep in the ground or in a shaft: up its own column to the first clear stand.
        int from = (int)MathF.Floor(feet.Y) + 1;
        int to = from + (int)WorldScale.ToVoxels(LiftMetres);
        for (int y = from; y <= to; y++)
        {
            var spot = new Vector3(feet.X, y, feet.Z);
            if (StoryFooting.StandsClear(world, spot, width, height)) return spot;
        }
        return null;
    }
}
