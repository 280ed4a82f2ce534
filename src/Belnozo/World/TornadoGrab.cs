using System;
using Belnozo.Core;

namespace Belnozo.World;

/// <summary>Everything the grab decision needs to know about the player and the funnel.</summary>
public readonly record struct GrabSite(bool Alive, bool FlyMode, bool Riding, bool Flies,
                                       float CeilingMetres, float DistanceToAxisMetres, bool AlreadyHeld,
                                       float Cooldown, float Intensity, float FeetYVoxels);

/// <summary>What the funnel does, and how high it carries the player if it grabs.</summary>
public readonly record struct GrabDecision(GrabVerdict Verdict, float CarryMetres);

/// <summary>
/// What the funnel does about the player, as a decision rather than a handler.
///
/// Pure on purpose: a policy you can read and run with a few inputs is one you
/// can prove instead of sample.
/// </summary>
public static class TornadoGrab
{
    public const float RoofMarginMetres = 2f;
    public const int LidMarginVoxels = 4;

    static readonly GrabDecision Skip = new(GrabVerdict.Skip, 0f);

    public static GrabDecision Decide(GrabSite site, WeatherConfig cfg)
    {
        // Any one of these rules the grab out before distance or ceiling are looked at.
        if (!site.Alive || site.FlyMode || site.AlreadyHeld || site.Cooldown > 0f) return Skip;
        // A rider on something that flies is never grabbed, because the mount would not let go.
        if (site.Riding && site.Flies) return Skip;   // it would not let go

        // Both limits are inclusive: exactly at the grab radius, or exactly at the minimum
        // ceiling, still grabs.
        if (site.DistanceToAxisMetres > cfg.TornadoGrabRadiusMetres) return Skip;
        if (site.CeilingMetres < cfg.TornadoMinCeilingMetres) return Skip;

        // A funnel at full strength still cannot put its catch above a ceiling
        // that is right over it.
        float carry = TornadoLaunch.CarryFor(site.Intensity, cfg);
        // The carry stays 2 metres under the ceiling: with a 10 m ceiling it is at most 8 m,
        // whatever the intensity.
        carry = MathF.Min(carry, site.CeilingMetres - RoofMarginMetres);
        carry = TornadoLaunch.ClampToWorld(site.FeetYVoxels, carry);
        // If the ceiling margin or the world cap leaves no room, the player is skipped rather than
        // given a zero lift.
        if (carry <= 0f) return Skip;

        // A rider not on a flier is thrown off the mount first, then grabbed.
        return new GrabDecision(site.Riding ? GrabVerdict.EjectThenGrab : GrabVerdict.Grab, carry);
    }
}

/// <summary>How far the funnel throws a player, and what that does to them afterwards.</summary>
public static class TornadoLaunch
{
    /// <summary>
    /// How high the funnel throws a player at a given intensity.
    /// </summary>
    public static float CarryFor(float intensity, WeatherConfig cfg)
    {
        // Intensity 0.2 or below gives the minimum carry and 1.0 or above gives the maximum; 0.6
        // lands halfway, k = 0.5.
        float k = Math.Clamp((intensity - 0.2f) / 0.8f, 0f, 1f);
        return cfg.TornadoCarryMinMetres + (cfg.TornadoCarryMaxMetres - cfg.TornadoCarryMinMetres) * k;
    }

    /// <summary>
    /// Never carry a player out of the world. Cap what is applied to what is left.
    /// </summary>
    public static float ClampToWorld(float feetYVoxels, float carryMetres)
    {
        // Feet at 300 leave 208 to the fixed top; half of that, 104, caps the carry. Feet at 508
        // or above give a cap of zero or less, which Decide treats as no grab.
        float topY = 508f - feetYVoxels;
        return MathF.Min(carryMetres, topY * 0.5f);
    }

    /// <summary>
    /// What carrying the player up to `carryMetres` adds to their fall when they let go,
    /// with the height the launch speed reaches on its own added on top.
    /// </summary>
    public static float FallCostOf(float carryMetres, float throwUpMetresPerSecond)
    {
        // Adds v² / 60 to the carry: a throw of 6 m/s adds 0.6 m.
        float fromLaunch = throwUpMetresPerSecond * throwUpMetresPerSecond / 60f;
        return Player.FallCost(carryMetres + fromLaunch);
    }
}
