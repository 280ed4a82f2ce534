using System.Numerics;
using Belnozo.Core;

namespace Belnozo.World;

/// <summary>
/// The void under the far lands, as one rule: who has fallen into it, which ground counts as
/// land a captain can be said to have stood on, and where the grave of a death in it is dug.
/// </summary>
public static class VoidRules
{
    /// <summary>
    /// The line in the far lands' sky: under every plate's underside, and over the bedrock a
    /// swimmer at home can sink to - it is only ever drawn past the far lands' own line.
    /// </summary>
    public const float LineY = 24f;

    /// <summary>How far the ground round a stand may lie above or below it and still be land.</summary>
    const int LandStep = 2;

    /// <summary>
    /// Whether a body has fallen into the void: in a world with the far lands, past their line,
    /// under <see cref="LineY"/>, in a column that is open sky or whose plate hangs over it.
    /// Ground under the body, a world without the belt, or anywhere inside the line is never a fall.
    /// </summary>
    public static bool Fallen(Vector3 feet, TerrainGenerator generator)
    {
        if (!generator.FarlandsOn || feet.Y >= LineY) return false;
        int x = (int)MathF.Floor(feet.X), z = (int)MathF.Floor(feet.Z);
        if (!generator.InTheFarlands(x, z)) return false;
        var column = generator.ShapedColumn(x, z);
        // The column decides, not the height alone: sky has no ground at all, and a plate whose
        // underside is over the body has nothing under it either.
        return column.Height < 0 || column.Floor > (int)MathF.Floor(feet.Y);
    }

    /// <summary>
    /// Whether a stand is land: every column within <paramref name="radius"/> blocks of the feet
    /// has ground at about the feet's height - not a lip over the void, not the foot of a wall.
    /// </summary>
    public static bool IsSafeStand(IVoxelSource world, Vector3 feet, int radius)
    {
        int fx = (int)MathF.Floor(feet.X), fz = (int)MathF.Floor(feet.Z);
        for (int dz = -radius; dz <= radius; dz++)
        {
            for (int dx = -radius; dx <= radius; dx++)
            {
                if (StoryFooting.GroundTop(world, fx + dx, fz + dz, feet.Y) is not int top) return false;
                if (MathF.Abs(top - feet.Y) > LandStep) return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Where a death is buried: a death in the void on the land last stood on, never where the
    /// fall ends; any other death, or one with no land stood on, where the body is.
    /// </summary>
    public static Vector3 DiedAt(Vector3 body, bool inTheVoid, Vector3? lastSafeStand) =>
        inTheVoid && lastSafeStand is { } land ? land : body;
}
