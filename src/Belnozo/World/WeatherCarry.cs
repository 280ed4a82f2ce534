namespace Belnozo.World;

using Belnozo.Core;

/// <summary>What weather shows at the moment of leaving a world: the blends that build up over
/// time and weather alone and can't be recomputed from a fresh clock. Every other atmosphere
/// value is recomputed on entry. <see cref="ForNewWorld" /> starts a new world the way its own
/// <see cref="Weather" /> instance starts.</summary>
public record struct WeatherCarry(
    double FogDriftCells,
    float FogFloorVoxels,
    bool FogFloorPlaced,
    BiomeAtmosphere ShownAir,
    bool ShownAirPlaced,
    bool FlashShowing,
    float SinceFlashShown,
    float HorizonVoxels,
    float AerialEyeVoxels,
    bool HorizonPlaced)
{
    /// <summary>
    /// The flash timer starts at the safe gap, never below zero, so a new world may flash at once.
    /// For example, a gap of -2 starts at 0.
    /// </summary>
    public static WeatherCarry ForNewWorld(WeatherConfig cfg) =>
        new(0.0, 0, false, BiomeAtmosphere.Keep, false,
            false, MathF.Max(0f, cfg.SafeFlashGapSeconds), 0f, 0f, false);
}
