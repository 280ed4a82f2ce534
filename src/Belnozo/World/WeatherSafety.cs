namespace Belnozo.World;

using System.Numerics;
using Belnozo.Core;

/// <summary>
/// Who is allowed to move how fast, in one place - capped everywhere, so no value
/// has to be correct for the sky to be safe.
///
/// Fog drift is capped in the frequency the finest noise octave delivers, rendered
/// values ease toward their targets at bounded rates instead of snapping, and
/// flashes keep a minimum gap.
/// </summary>
public static class WeatherSafety
{
    /// The ceiling a storm's flashing is allowed: at most three flashes per second.
    public const float FlashesPerSecondThreshold = 3f;

    /// A cap in cells per second is the fog frequency divided by this constant.
    public const float FinestOctaveMultiplier = 2.7f;

    /// One frame's drift: the wind's wish (half a cell per second per unit of drift
    /// speed), capped in the frequency the finest octave can actually deliver.
    public static double AdvanceFogDrift(double driftCells, float driftSpeed, float dt, WeatherConfig cfg)
    {
        float ceiling = PhaseCapCellsPerSecond(cfg);
        // Clamped both ways so the fog can drift in either direction; e.g. SafeFogCyclesPerSecond
        // 2.7 allows at most 1 cell per second.
        float wish = Math.Clamp(driftSpeed * 0.5f, -ceiling, ceiling);
        return driftCells + wish * MathF.Max(0f, dt);
    }

    /// The drift ceiling itself, in cells per second.
    public static float PhaseCapCellsPerSecond(WeatherConfig cfg)
        => MathF.Max(0f, cfg.SafeFogCyclesPerSecond) / FinestOctaveMultiplier;

    /// The noise frequency a drift rate implies.
    public static float CyclesPerSecond(float cellsPerSecond) => MathF.Abs(cellsPerSecond) * FinestOctaveMultiplier;

    /// The fog floor's own ease: it moves toward its target by a capped rate in
    /// metres per second, never snaps.
    public static float EaseFogFloor(float floorVoxels, float targetVoxels, float dt, WeatherConfig cfg)
    {
        // The step is capped in metres and converted to voxels; a target within one step is
        // reached exactly rather than overshot.
        float step = WorldScale.ToVoxels(MathF.Max(0f, cfg.SafeFogFloorMetresPerSecond)) * MathF.Max(0f, dt);
        float error = targetVoxels - floorVoxels;
        return MathF.Abs(error) <= step ? targetVoxels : floorVoxels + MathF.CopySign(step, error);
    }

    /// The horizon's own ease: each second it may move a capped fraction of the
    /// larger of the current and target distances.
    public static float EaseHorizon(float horizonVoxels, float targetVoxels, float dt, WeatherConfig cfg)
    {
        // Floored at 1 voxel so a horizon near zero can still move; the step scales with the
        // larger distance, so moving out and moving in keep the same pace.
        float reference = MathF.Max(1f, MathF.Max(horizonVoxels, targetVoxels));
        float step = MathF.Max(0f, cfg.SafeLookFractionPerSecond) * MathF.Max(0f, dt) * reference;
        float error = targetVoxels - horizonVoxels;
        return MathF.Abs(error) <= step ? targetVoxels : horizonVoxels + MathF.CopySign(step, error);
    }

    /// Whether enough seconds have passed since the last flash for another one.
    public static bool FlashAllowed(float secondsSinceLastFlash, WeatherConfig cfg)
        => secondsSinceLastFlash >= MathF.Max(0f, cfg.SafeFlashGapSeconds);

    /// The rendered air's ease: the shown atmosphere moves toward the sampled one by
    /// a capped fraction per second, arriving exactly once it is within a step.
    public static BiomeAtmosphere EaseAir(BiomeAtmosphere shown, BiomeAtmosphere sampled, float dt, WeatherConfig cfg, float eyeReachMetres)
    {
        float step = MathF.Max(0f, cfg.SafeLookFractionPerSecond) * MathF.Max(0f, dt);
        float travel = AirDistance(shown, sampled, eyeReachMetres);
        // Lerping by step / travel moves the worst-changing field by exactly one step; the ratio
        // is always below 1 here, since an equal or larger step returns sampled.
        return travel <= step ? sampled : BiomeAtmosphere.Lerp(shown, sampled, step / travel);
    }

    /// The largest difference between two atmospheres: levels and colours as they
    /// are, distances in metres as a fraction of the eye's reach.
    public static float AirDistance(BiomeAtmosphere a, BiomeAtmosphere b, float eyeReachMetres)
    {
        // Distances are divided by the eye's reach, floored at 1 metre, so they compare on the
        // same 0..1 scale as levels and colours.
        float scale = MathF.Max(1f, eyeReachMetres);
        float worst = 0f;
        void Level(float x, float y) => worst = MathF.Max(worst, MathF.Abs(x - y));
        void Reach(float x, float y) => worst = MathF.Max(worst, MathF.Abs(x - y) / scale);
        void Colour(Tone x, Tone y)
        {
            Level(x.Tint.X, y.Tint.X);
            Level(x.Tint.Y, y.Tint.Y);
            Level(x.Tint.Z, y.Tint.Z);
            Level(x.Target.X, y.Target.X);
            Level(x.Target.Y, y.Target.Y);
            Level(x.Target.Z, y.Target.Z);
            Level(x.Blend, y.Blend);
        }
        Colour(a.Sky, b.Sky);
        Colour(a.Light, b.Light);
        Colour(a.Ambient, b.Ambient);
        Colour(a.Haze, b.Haze);
        Colour(a.FogLight, b.FogLight);
        Level(a.DaylightCeiling, b.DaylightCeiling);
        Level(a.InteriorFloor, b.InteriorFloor);
        Level(a.ShadowScale, b.ShadowScale);
        Level(a.SaturationScale, b.SaturationScale);
        Level(a.ExposureScale, b.ExposureScale);
        Level(a.FogDensity, b.FogDensity);
        Level(a.FogCoverage, b.FogCoverage);
        Reach(a.HazeStartMetres, b.HazeStartMetres);
        Reach(a.HazeEndMetres, b.HazeEndMetres);
        Reach(a.FogBaseMetres, b.FogBaseMetres);
        Reach(a.FogFadeMetres, b.FogFadeMetres);
        Reach(a.FogCloudSizeMetres, b.FogCloudSizeMetres);
        Reach(a.FogMaxDistanceMetres, b.FogMaxDistanceMetres);
        return worst;
    }
}
