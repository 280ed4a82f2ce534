using System.Numerics;

namespace Belnozo.World;

/// <summary>
/// What one weather looks and sounds like at full strength: the air it lays over the biome's, the
/// cloud cover and tint, the wind, the ground haze, the precipitation and the two weather beds.
/// The keeper blends two looks while the weather changes, and the strength carries a look in over
/// the biome's own air.
/// </summary>
public readonly record struct WeatherLook(
    BiomeAtmosphere Air,
    float CloudCover,
    Tone CloudTint,
    Vector2 WindMetresPerSecond,
    Vector3 GroundHaze,
    float GroundHazeAlpha,
    Precip Precip,
    float PrecipDensity,
    string? Bed,
    float BedVolume,
    string? SecondBed,
    float SecondBedVolume)
{
    /// <summary>
    /// The look of a weather at an intensity, 0..1. Intensity deepens what a weather already has -
    /// its cover, wind, ground haze, drops and beds - and never gives a weather what it lacks.
    /// </summary>
    public static WeatherLook Of(WeatherKind kind, float intensity)
    {
        float i = Math.Clamp(intensity, 0f, 1f);
        WeatherLook full = Full(kind);
        // A clear sky is the same at any intensity.
        if (kind == WeatherKind.Clear) return full;
        // At no intensity a weather still shows three quarters of itself; full intensity all of it.
        float scale = float.Lerp(0.75f, 1f, i);
        return full with
        {
            CloudCover = MathF.Min(full.CloudCover, float.Lerp(Clear.CloudCover, full.CloudCover, scale)),
            WindMetresPerSecond = full.WindMetresPerSecond * scale,
            GroundHazeAlpha = full.GroundHazeAlpha * scale,
            PrecipDensity = full.PrecipDensity * scale,
            BedVolume = full.BedVolume * scale,
            SecondBedVolume = full.SecondBedVolume * scale,
        };
    }

    /// <summary>
    /// A step between two looks: numbers and tones are lerped, the air through its own blend; the
    /// precipitation and the beds switch half way.
    /// </summary>
    public static WeatherLook Lerp(WeatherLook a, WeatherLook b, float t)
    {
        t = Math.Clamp(t, 0f, 1f);
        bool far = t >= 0.5f;
        return new WeatherLook(
            BiomeAtmosphere.Lerp(a.Air, b.Air, t),
            float.Lerp(a.CloudCover, b.CloudCover, t),
            Tone.Lerp(a.CloudTint, b.CloudTint, t),
            Vector2.Lerp(a.WindMetresPerSecond, b.WindMetresPerSecond, t),
            Vector3.Lerp(a.GroundHaze, b.GroundHaze, t),
            float.Lerp(a.GroundHazeAlpha, b.GroundHazeAlpha, t),
            far ? b.Precip : a.Precip,
            // The drops thin out of the old weather and into the new one, so the switch of kind
            // at the half way mark falls where there are the fewest.
            far ? b.PrecipDensity * (2f * t - 1f) : a.PrecipDensity * (1f - 2f * t),
            far ? b.Bed : a.Bed,
            float.Lerp(a.BedVolume, b.BedVolume, t),
            far ? b.SecondBed : a.SecondBed,
            float.Lerp(a.SecondBedVolume, b.SecondBedVolume, t));
    }

    /// <summary>The clear sky: a few fair clouds, a breath of wind, nothing falling, nothing heard.</summary>
    private static readonly WeatherLook Clear = new(
        BiomeAtmosphere.Keep, 0.22f, Tone.Keep, new Vector2(1.5f, 0.4f),
        Vector3.One, 0f, Precip.None, 0f, null, 0f, null, 0f);

    private static WeatherLook Full(WeatherKind kind) => kind switch
    {
        // Light rain greys the light a little and leaves the fog to the setting.
        WeatherKind.LightRain => new(
            BiomeAtmosphere.Keep with
            {
                DaylightCeiling = 0.85f,
                Light = Tone.Tinted(0.88f, 0.90f, 0.94f),
                SaturationScale = 0.9f,
            },
            0.55f, Tone.Tinted(0.85f, 0.87f, 0.9f), new Vector2(3f, 1f),
            new Vector3(0.72f, 0.75f, 0.80f), 0.15f, Precip.Rain, 0.45f, "rain_loop", 0.6f, null, 0f),

        // The storm: a low dark deck, a grey haze pulled in, fog banks and a strong wind.
        WeatherKind.Storm => new(
            BiomeAtmosphere.Keep with
            {
                DaylightCeiling = 0.55f,
                Sky = Tone.Toward(0.42f, 0.45f, 0.50f, 0.6f),
                Light = Tone.Tinted(0.70f, 0.72f, 0.78f),
                Ambient = Tone.Tinted(0.80f, 0.82f, 0.88f),
                ShadowScale = 0.5f,
                SaturationScale = 0.75f,
                ExposureScale = 0.9f,
                Haze = Tone.Toward(0.46f, 0.48f, 0.52f, 0.7f),
                HazeStartMetres = 60f,
                HazeEndMetres = 260f,
                FogDensity = 0.7f,
                FogCoverage = 0.6f,
                FogBaseMetres = 30f,
            },
            0.78f, Tone.Tinted(0.55f, 0.57f, 0.62f), new Vector2(9f, 3f),
            new Vector3(0.50f, 0.52f, 0.56f), 0.35f, Precip.Rain, 1f, "rain_loop", 1f, "wind_loop", 0.6f),

        // The blizzard: a white-out, the haze drawn close and the snow thick.
        WeatherKind.Blizzard => new(
            BiomeAtmosphere.Keep with
            {
                DaylightCeiling = 0.7f,
                Sky = Tone.Toward(0.86f, 0.88f, 0.92f, 0.8f),
                Light = Tone.Toward(0.86f, 0.88f, 0.93f, 0.4f),
                ShadowScale = 0.3f,
                SaturationScale = 0.6f,
                Haze = Tone.Toward(0.88f, 0.90f, 0.94f, 1f),
                HazeStartMetres = 12f,
                HazeEndMetres = 45f,
                FogDensity = 0.9f,
                FogCoverage = 0.7f,
            },
            0.8f, Tone.Tinted(0.92f, 0.93f, 0.96f), new Vector2(11f, -4f),
            new Vector3(0.90f, 0.92f, 0.96f), 0.45f, Precip.Snow, 1f, "wind_loop", 1f, null, 0f),

        // The tornado: the storm's sky, a green-grey cast, and the strongest wind of all.
        WeatherKind.Tornado => new(
            BiomeAtmosphere.Keep with
            {
                DaylightCeiling = 0.5f,
                Sky = Tone.Toward(0.40f, 0.46f, 0.42f, 0.6f),
                Light = Tone.Tinted(0.72f, 0.78f, 0.70f),
                Ambient = Tone.Tinted(0.80f, 0.85f, 0.80f),
                ShadowScale = 0.5f,
                SaturationScale = 0.7f,
                Haze = Tone.Toward(0.45f, 0.50f, 0.46f, 0.7f),
                HazeStartMetres = 80f,
                HazeEndMetres = 320f,
            },
            0.82f, Tone.Tinted(0.52f, 0.58f, 0.54f), new Vector2(14f, 5f),
            new Vector3(0.48f, 0.53f, 0.49f), 0.3f, Precip.Rain, 0.7f, "wind_loop", 1f, "rain_loop", 0.7f),

        // The lightning storm: a bruised blue dark whose fog follows the ground.
        WeatherKind.LightningStorm => new(
            BiomeAtmosphere.Keep with
            {
                DaylightCeiling = 0.4f,
                Sky = Tone.Toward(0.22f, 0.26f, 0.42f, 0.7f),
                Light = Tone.Tinted(0.62f, 0.66f, 0.85f),
                Ambient = Tone.Tinted(0.70f, 0.74f, 0.95f),
                ShadowScale = 0.45f,
                SaturationScale = 0.7f,
                ExposureScale = 0.85f,
                Haze = Tone.Toward(0.24f, 0.30f, 0.55f, 0.8f),
                HazeStartMetres = 50f,
                HazeEndMetres = 240f,
                FogFollowsGround = true,
                FogLight = Tone.Tinted(0.7f, 0.75f, 1f),
            },
            0.85f, Tone.Tinted(0.40f, 0.44f, 0.62f), new Vector2(8f, 4f),
            new Vector3(0.30f, 0.38f, 0.70f), 0.4f, Precip.Rain, 0.9f, "rain_loop", 0.9f, "wind_loop", 0.4f),

        // Acid rain: a rust-red haze and a sickly floor.
        WeatherKind.AcidRain => new(
            BiomeAtmosphere.Keep with
            {
                DaylightCeiling = 0.65f,
                Sky = Tone.Toward(0.55f, 0.38f, 0.30f, 0.5f),
                Light = Tone.Tinted(0.95f, 0.82f, 0.70f),
                SaturationScale = 0.85f,
                Haze = Tone.Toward(0.70f, 0.30f, 0.22f, 0.8f),
                HazeStartMetres = 70f,
                HazeEndMetres = 300f,
            },
            0.7f, Tone.Tinted(0.75f, 0.58f, 0.50f), new Vector2(5f, 2f),
            new Vector3(0.72f, 0.30f, 0.24f), 0.3f, Precip.Acid, 0.8f, "rain_loop", 0.8f, null, 0f),

        _ => Clear,
    };
}
