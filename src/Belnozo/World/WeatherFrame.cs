using System.Numerics;

namespace Belnozo.World;

/// <summary>
/// The whole frame's sky, as the keeper hands it to the renderers: the look and its strength, the
/// ground haze (colour and amount), the wind, the funnel and its debris, the bolts, the time, and
/// whether the eye is indoors.
/// </summary>
public readonly record struct WeatherFrame(
    WeatherLook Look,
    float Strength,
    Vector4 GroundHaze,
    Vector2 WindMetresPerSecond,
    TornadoState? Funnel,
    Vector3 DebrisFoot,
    IReadOnlyList<DebrisCube> Debris,
    IReadOnlyList<WeatherBolt> Bolts,
    float Time,
    bool Indoors)
{
    /// <summary>How much thicker the funnel is drawn than the weather makes it; 1 as it stands.</summary>
    public float FunnelBoost { get; init; } = 1f;
}
