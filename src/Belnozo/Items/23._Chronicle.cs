/*
 * Decides, block by block, whether a roof or wall block of an Abandoned or Destroyed building
 * stays. It uses seeded noise hashes, so the same variant and position always give the same
 * answer. Any other condition keeps every block. Each condition and variant mixes its own seed
 * from a multiplier and offset.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Items;

public static class BuildingRuin
{
    public const int Variants = 3;

    public static bool KeepsRoof(BuildingCondition condition, int variant,
                                 int x, int yRel, int z, bool supported = true)
    {
        switch (condition)
        {
            case BuildingCondition.Abandoned:
                // The seed differs per clamped variant. Hashing 3×3 grid cells makes holes in
                // patches rather than single blocks.
                var artA = 4211 * Clamp(variant) + 17;
                if (Belnozo.World.Noise.Hash2(Grid(x, 3), Grid(z, 3), artA) < 0.24f
                    && Belnozo.World.Noise.Hash3(x, yRel, z, artA + 101) < 0.80f)
                    return false;
                // Apart from the patches, a block whose hash falls under 0.05 is lost alone.
                return Belnozo.World.Noise.Hash3(x, yRel, z, artA + 202) >= 0.05f;

            case BuildingCondition.Destroyed:
                var artD = 6367 * Clamp(variant) + 29;
                // A destroyed roof keeps only supported blocks with yRel of 1 or less.
                if (yRel > 1 || !supported)
                    return false;
                return Belnozo.World.Noise.Hash2(Grid(x, 3), Grid(z, 3), artD) < 0.65f
                    && Belnozo.World.Noise.Hash3(x, yRel, z, artD + 101) < 0.85f;

            default:
                return true;
        }
    }

    public static bool KeepsWall(BuildingCondition condition, int variant,
                                 int x, int y, int z, int bottom, int top)
    {
        switch (condition)
        {
            case BuildingCondition.Abandoned:
                var artA = 9013 * Clamp(variant) + 43;
                // The top course loses more blocks than the course below it.
                if (y == top && Belnozo.World.Noise.Hash2(x, z, artA) < 0.35f)
                    return false;
                if (y == top - 1 && Belnozo.World.Noise.Hash2(x, z, artA + 7) < 0.12f)
                    return false;
                return Belnozo.World.Noise.Hash3(x, y, z, artA + 101) >= 0.05f;

            case BuildingCondition.Destroyed:
                var artD = 12611 * Clamp(variant) + 71;
                float collapse = 0.55f * Belnozo.World.Noise.Hash2(Grid(x, 2), Grid(z, 2), artD)
                               + 0.45f * Belnozo.World.Noise.Hash2(x, z, artD + 7);
                // Worked example: bottom 0, top 10 and collapse 0.5 give 0 + round(10 × 0.5) = 5.
                // A collapse of 0 keeps up to y 1, and a collapse of 1 keeps up to y 9.
                int rageTop = bottom + (int)MathF.Round((top - bottom) * (0.1f + 0.8f * collapse));
                if (y > rageTop)
                    return false;
                return Belnozo.World.Noise.Hash3(x, y, z, artD + 101) >= 0.07f;

            default:
                return true;
        }
    }

    /// <summary>
    /// Variants outside 1..3 act like the nearest end, so 0 and 1 give the same ruin.
    /// </summary>
    private static int Clamp(int variant) => Math.Clamp(variant, 1, Variants);
    /// <summary>
    /// Shifts the coordinate by 96 before dividing. For example, x = 5 with cell 3 gives 101 / 3 =
    /// 33.
    /// </summary>
    private static int Grid(int v, int cell) => (v + 96) / cell;
}
