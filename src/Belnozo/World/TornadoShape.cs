using System;
using System.Collections.Generic;
using Belnozo.Core;

namespace Belnozo.World;

/// <summary>The ring of a funnel at one height above its centre.</summary>
public readonly record struct TornadoRing(float Y, float RadiusVoxels);

/// <summary>
/// Where each ring of a funnel is, for the walls and for the tests.
///
/// The wall is the lateral surface with its taper, not the solid column, and
/// nothing here knows about chunks or blocks.
/// </summary>
public static class TornadoShape
{
    /// <summary>Vertical spacing between rings.</summary>
    public const int RingStepVoxels = 4;

    /// <summary>
    /// Exponent of the taper.
    /// </summary>
    public const float RadiusPower = 1.6f;

    /// <summary>
    /// The funnel stops its rings at a fixed top plus the configured overshoot.
    /// </summary>
    public static float TopY(WeatherConfig cfg)
        => 512 + cfg.TornadoTopExtraVoxels;

    /// <summary>
    /// Every wall height, from touch-down out to the cap.
    ///
    /// The first ring sits at the touch-down height; the last is the first one
    /// at or above the top.
    /// </summary>
    public static IEnumerable<TornadoRing> Rings(float groundY, WeatherConfig cfg = null)
    {
        cfg ??= WeatherTuning.Current;
        float top = TopY(cfg);
        // The loop always yields at least one ring, even when the ground is already at or above
        // the top.
        for (float y = groundY; ; y += RingStepVoxels)
        {
            yield return new TornadoRing(y, RadiusAt(y, groundY, cfg));
            // The check comes after the yield, so the last ring is the first step at or above the
            // top and can overshoot it by up to 3 voxels.
            if (y >= top) break;
        }
    }

    /// <summary>The wall radius at one height.</summary>
    public static float RadiusAt(float y, float groundY, WeatherConfig cfg)
    {
        float top = TopY(cfg);
        // The span is at least 1, so ground at or above the top gives no divide by zero and t
        // clamps to 1.
        float t = Math.Clamp((y - groundY) / MathF.Max(1f, top - groundY), 0f, 1f);
        float baseR = WorldScale.ToVoxels(cfg.TornadoBaseRadiusMetres);
        float topR = WorldScale.ToVoxels(cfg.TornadoTopRadiusMetres);
        // With a power of 1.6 the wall stays narrow low down and widens late: at half height t^1.6
        // ≈ 0.33.
        return baseR + (topR - baseR) * MathF.Pow(t, RadiusPower);
    }
}
