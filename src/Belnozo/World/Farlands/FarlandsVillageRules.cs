/*
 * Compile-time constants for Farlands villages; it holds no behaviour.
 */
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.World.Farlands;

public static class FarlandsVillageRules
{
    public const float TFrom = 1800f;
    /// <summary>
    /// Evaluates to 56 at compile time.
    /// </summary>
    public const int PadMargin = 8 * 7;
    public const float HullHair = 0.01f;
    public const int HullSamples = 24;
}
