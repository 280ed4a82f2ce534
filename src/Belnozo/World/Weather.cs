namespace Belnozo.World;

/// <summary>
/// A biome's lightning. <see cref="None"/> means no lightning at all.
/// </summary>
public readonly record struct StormFlash(
    float MeanIntervalSeconds,
    float DurationSeconds,
    float LightGain,
    float FogGain)
{
    /// <summary>No lightning.</summary>
    public static readonly StormFlash None = new(0f, 0f, 1f, 1f);

    /// <summary>False for <see cref="None"/> and for any flash without a positive interval.</summary>
    public bool Any => MeanIntervalSeconds > 0f;

    /// <summary>
    /// All four fields are lerped, so blending toward None pulls the interval toward zero and the
    /// gains toward 1.
    /// </summary>
    public static StormFlash Lerp(StormFlash a, StormFlash b, float t) => new(
        float.Lerp(a.MeanIntervalSeconds, b.MeanIntervalSeconds, t),
        float.Lerp(a.DurationSeconds, b.DurationSeconds, t),
        float.Lerp(a.LightGain, b.LightGain, t),
        float.Lerp(a.FogGain, b.FogGain, t));
}

/// <summary>
/// What one biome's weather looks like: tints, scales, haze, fog and lightning.
/// A dial below zero means "no contribution" and gives way to the other side
/// when two atmospheres are blended.
/// </summary>
public readonly record struct BiomeAtmosphere(
    float DaylightCeiling,
    Tone Sky,
    Tone Light,
    Tone Ambient,
    float InteriorFloor,
    float ShadowScale,
    float SaturationScale,
    float ExposureScale,
    Tone Haze,
    float HazeStartMetres,
    float HazeEndMetres,
    float FogDensity,
    float FogCoverage,
    float FogBaseMetres,
    float FogFadeMetres,
    float FogCloudSizeMetres,
    float FogDriftSpeed,
    float FogMaxDistanceMetres,
    bool FogFollowsGround,
    Tone FogLight,
    StormFlash Flash,
    float BlendMetres)
{
    /// <summary>No opinion anywhere.</summary>
    public static readonly BiomeAtmosphere Keep = new(
        DaylightCeiling: 1f, Sky: Tone.Keep, Light: Tone.Keep, Ambient: Tone.Keep,
        InteriorFloor: -1f, ShadowScale: 1f, SaturationScale: 1f, ExposureScale: 1f,
        Haze: Tone.Keep, HazeStartMetres: -1f, HazeEndMetres: -1f,
        FogDensity: -1f, FogCoverage: -1f, FogBaseMetres: -1f,
        FogFadeMetres: -1f, FogCloudSizeMetres: -1f, FogDriftSpeed: -1f, FogMaxDistanceMetres: -1f,
        FogFollowsGround: false, FogLight: Tone.Keep,
        Flash: StormFlash.None, BlendMetres: 64f);

    /// <summary>True when this atmosphere equals <see cref="Keep"/>.</summary>
    public bool IsKeep => Equals(Keep);

    /// <summary>
    /// Scales, tints and lightning are lerped plainly, so they have no opt-out sentinel; only the
    /// negative-default dials give way to the other side.
    /// </summary>
    public static BiomeAtmosphere Lerp(BiomeAtmosphere a, BiomeAtmosphere b, float t)
    {
        // A negative dial on one side yields the other side's value unchanged, so an opted-out
        // dial never drags the blend toward its sentinel; only when both are negative does the
        // result stay negative. Example: x = -1, y = 40 gives 40 at any t.
        float Dial(float x, float y, float amount) => x < 0f ? y : y < 0f ? x : float.Lerp(x, y, amount);
        return new(
            float.Lerp(a.DaylightCeiling, b.DaylightCeiling, t),
            Tone.Lerp(a.Sky, b.Sky, t),
            Tone.Lerp(a.Light, b.Light, t),
            Tone.Lerp(a.Ambient, b.Ambient, t),
            Dial(a.InteriorFloor, b.InteriorFloor, t),
            float.Lerp(a.ShadowScale, b.ShadowScale, t),
            float.Lerp(a.SaturationScale, b.SaturationScale, t),
            float.Lerp(a.ExposureScale, b.ExposureScale, t),
            Tone.Lerp(a.Haze, b.Haze, t),
            Dial(a.HazeStartMetres, b.HazeStartMetres, t),
            Dial(a.HazeEndMetres, b.HazeEndMetres, t),
            Dial(a.FogDensity, b.FogDensity, t),
            Dial(a.FogCoverage, b.FogCoverage, t),
            Dial(a.FogBaseMetres, b.FogBaseMetres, t),
            Dial(a.FogFadeMetres, b.FogFadeMetres, t),
            Dial(a.FogCloudSizeMetres, b.FogCloudSizeMetres, t),
            Dial(a.FogDriftSpeed, b.FogDriftSpeed, t),
            Dial(a.FogMaxDistanceMetres, b.FogMaxDistanceMetres, t),
            t < 0.5f ? a.FogFollowsGround : b.FogFollowsGround,
            Tone.Lerp(a.FogLight, b.FogLight, t),
            StormFlash.Lerp(a.Flash, b.Flash, t),
            float.Lerp(a.BlendMetres, b.BlendMetres, t));
    }
}

/// <summary>
/// A biome's air: its surface weather, blended toward its deep weather
/// between <see cref="DepthOnsetMetres"/> and <see cref="DepthFullMetres"/>.
/// Without a valid depth range the surface weather holds everywhere.
/// </summary>
public readonly record struct BiomeAir(BiomeAtmosphere Surface, BiomeAtmosphere Deep,
    float DepthOnsetMetres, float DepthFullMetres)
{
    /// <summary>
    /// Zero depths make At always return the surface weather.
    /// </summary>
    public static readonly BiomeAir Keep = new(BiomeAtmosphere.Keep, BiomeAtmosphere.Keep, 0f, 0f);

    /// <summary>The weather at a given depth.</summary>
    public BiomeAtmosphere At(float depthMetres)
    {
        // A zero or negative onset, or a full depth not beyond the onset, disables the deep blend,
        // which also keeps the division below from dividing by zero or a negative span.
        if (DepthOnsetMetres <= 0f || DepthFullMetres <= DepthOnsetMetres)
        {
            return Surface;
        }
        // Example: onset 20, full 60, depth 50 gives t = 30 / 40 = 0.75; depths above the onset
        // clamp to 0 and depths past full clamp to 1.
        float t = System.Math.Clamp(
            (depthMetres - DepthOnsetMetres) / (DepthFullMetres - DepthOnsetMetres), 0f, 1f);
        // At or above the onset the surface weather is returned as is, skipping the blend.
        return t <= 0f ? Surface : BiomeAtmosphere.Lerp(Surface, Deep, t);
    }
}
