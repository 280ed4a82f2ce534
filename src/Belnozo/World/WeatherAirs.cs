using System.Numerics;
using Belnozo.Core;

namespace Belnozo.World;

/// <summary>
/// How the weather lays its look over a biome's air. The biome's air is first resolved - every
/// dial it leaves to the setting takes the setting's number - and the look's own dials are then
/// carried in by the strength. A dial the look leaves alone stays the biome's; the lightning is
/// always the biome's, since the weather's bolts are the keeper's clock.
/// </summary>
public static class WeatherAirs
{
    /// <summary>The air with every sentinel dial filled from the graphics setting; the haze window
    /// is the setting's for a view of <paramref name="farMetres"/>.</summary>
    public static BiomeAtmosphere Resolve(BiomeAtmosphere air, GraphicsConfig graphics, float farMetres)
    {
        var (hazeStart, hazeEnd) = FogLaw.PlaceWindowForKeep(farMetres, graphics);
        static float Or(float dial, float setting) => dial >= 0f ? dial : setting;
        return air with
        {
            InteriorFloor = Or(air.InteriorFloor, graphics.InteriorFloor),
            HazeStartMetres = Or(air.HazeStartMetres, hazeStart),
            HazeEndMetres = Or(air.HazeEndMetres, hazeEnd),
            FogDensity = Or(air.FogDensity, graphics.FogDensity),
            FogCoverage = Or(air.FogCoverage, graphics.FogCoverage),
            FogBaseMetres = Or(air.FogBaseMetres, graphics.FogBaseMetres),
            FogFadeMetres = Or(air.FogFadeMetres, graphics.FogFadeMetres),
            FogCloudSizeMetres = Or(air.FogCloudSizeMetres, graphics.FogCloudSizeMetres),
            FogDriftSpeed = Or(air.FogDriftSpeed, graphics.FogDriftSpeed),
            FogMaxDistanceMetres = Or(air.FogMaxDistanceMetres, graphics.FogMaxDistanceMetres),
        };
    }

    /// <summary>
    /// The biome's air under a weather at a strength. At no strength the air comes back as it was;
    /// otherwise the resolved air travels toward the look's dials by the strength.
    /// </summary>
    public static BiomeAtmosphere Compose(BiomeAtmosphere air, WeatherLook look, float strength,
        GraphicsConfig graphics, float farMetres)
    {
        if (!(strength > 0f)) return air;
        float s = Math.Clamp(strength, 0f, 1f);
        BiomeAtmosphere under = Resolve(air, graphics, farMetres);
        BiomeAtmosphere to = look.Air;

        // A dial the look leaves negative is left to the biome.
        float Dial(float biome, float weather) => weather < 0f ? biome : float.Lerp(biome, weather, s);
        // A tone the look keeps is left to the biome.
        Tone Shade(Tone biome, Tone weather) => weather == Tone.Keep ? biome : Tone.Lerp(biome, weather, s);
        // The look's scales are relative: 1 changes nothing.
        float Scale(float biome, float weather) => biome * float.Lerp(1f, weather, s);

        return under with
        {
            // The daylight ceiling only ever comes down.
            DaylightCeiling = MathF.Min(under.DaylightCeiling, float.Lerp(under.DaylightCeiling, to.DaylightCeiling, s)),
            Sky = Shade(under.Sky, to.Sky),
            Light = Shade(under.Light, to.Light),
            Ambient = Shade(under.Ambient, to.Ambient),
            InteriorFloor = Dial(under.InteriorFloor, to.InteriorFloor),
            ShadowScale = Scale(under.ShadowScale, to.ShadowScale),
            SaturationScale = Scale(under.SaturationScale, to.SaturationScale),
            ExposureScale = Scale(under.ExposureScale, to.ExposureScale),
            Haze = Shade(under.Haze, to.Haze),
            HazeStartMetres = Dial(under.HazeStartMetres, to.HazeStartMetres),
            HazeEndMetres = Dial(under.HazeEndMetres, to.HazeEndMetres),
            FogDensity = Dial(under.FogDensity, to.FogDensity),
            FogCoverage = Dial(under.FogCoverage, to.FogCoverage),
            FogBaseMetres = Dial(under.FogBaseMetres, to.FogBaseMetres),
            FogFadeMetres = Dial(under.FogFadeMetres, to.FogFadeMetres),
            FogCloudSizeMetres = Dial(under.FogCloudSizeMetres, to.FogCloudSizeMetres),
            FogDriftSpeed = Dial(under.FogDriftSpeed, to.FogDriftSpeed),
            FogMaxDistanceMetres = Dial(under.FogMaxDistanceMetres, to.FogMaxDistanceMetres),
            // A look whose fog follows the ground switches the floor over at once.
            FogFollowsGround = under.FogFollowsGround || to.FogFollowsGround,
            FogLight = Shade(under.FogLight, to.FogLight),
        };
    }

    /// <summary>
    /// The cloud deck's height: the fair deck, lowered toward the storm deck by the strength times
    /// how overcast the look is beyond a clear sky.
    /// </summary>
    public static float DeckMetres(WeatherLook look, float strength, WeatherConfig cfg)
    {
        float clear = WeatherLook.Of(WeatherKind.Clear, 0f).CloudCover;
        float storm = WeatherLook.Of(WeatherKind.Storm, 1f).CloudCover;
        float heavy = Math.Clamp((look.CloudCover - clear) / MathF.Max(1e-3f, storm - clear), 0f, 1f);
        return float.Lerp(cfg.CloudDeckMetres, cfg.StormDeckMetres, heavy * Math.Clamp(strength, 0f, 1f));
    }

    /// <summary>The ground haze: the look's colour, and its alpha times the strength.</summary>
    public static Vector4 GroundHaze(WeatherLook look, float strength) =>
        new(look.GroundHaze, look.GroundHazeAlpha * Math.Clamp(strength, 0f, 1f));

    /// <summary>How much ground haze the fog law is handed: all of it outdoors, none indoors.</summary>
    public static float GroundHazeAmount(Vector4 haze, bool indoors) => indoors ? 0f : MathF.Max(0f, haze.W);
}
