
using System.Numerics;

using Belnozo.Core;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Seed travels with the strike so everyone handling it can work from the same number.
/// </summary>
public readonly record struct WeatherStrike(WeatherCell Cell, System.Numerics.Vector3 Foot, int Seed);

public readonly record struct WeatherEffect(WeatherBody Body, WeatherEffectKind Kind, float Amount);

/// <summary>One slot that was asked for and either took or was refused.</summary>
public readonly record struct WeatherSummonOutcome(
    WeatherCell Cell, WeatherKind Asked, WeatherKind Put, bool Refused, int PlayersThere);

/// <summary>
/// One connected player's weather standing.
/// </summary>
public sealed class WeatherBody
{
    /// <summary>The storm clock.</summary>
    internal StormClock Storm;
    /// <summary>This body's acid standing.</summary>
    internal readonly AcidRain Acid;

    /// <summary>The funnel holding this body; null when free.</summary>
    internal AreaWeather.FunnelHazard HeldBy;

    /// <summary>How long this body has been held.</summary>
    internal float HeldSeconds;

    internal float CarryMetres;

    internal float GrabY;

    /// <summary>A grab just let go sits out before it may take again.</summary>
    internal float GrabCooldown;

    /// <summary>Consecutive held frames.</summary>
    internal int HeldFrames;

    internal int Sinking;
    public WeatherBody(int id, Player player)
    {
        Id = id;
        Player = player;
        // A new body starts as arrived; InWorld and Underground begin false and Cell at its
        // default.
        Arrived = true;
        // Acid is readonly, so every body owns exactly one AcidRain for its whole life.
        Acid = new AcidRain();
    }

    public int Id { get; }
    public Player Player { get; set; }
    public bool InWorld { get; set; }
    public bool Arrived { get; set; }
    public bool Underground { get; set; }
    public WeatherCell Cell { get; internal set; }

    /// <summary>Whether a funnel holds this body.</summary>
    public bool Held => HeldBy != null;

    /// <summary>Let go, optionally starting the grab cooldown.</summary>
    internal void Release(float cooldown = 0f)
    {
        // Clearing HeldBy is what makes Held read false; HeldSeconds, CarryMetres and GrabY are
        // not reset here.
        HeldBy = null;
        HeldFrames = 0;
        Sinking = 0;
        // The cooldown is only ever raised here, never cleared, so a zero or negative argument
        // leaves any running cooldown as it was.
        if (cooldown > 0f) GrabCooldown = cooldown;
    }
}
