using System.Numerics;

namespace Belnozo.Core;

/// <summary>
/// The day's turning, and everything read from it: where the light comes from, how it is coloured, what the sky is
/// painted and what ambient light fills the shadows. One place owns all of it, so the sun in the sky, the shadows on
/// the ground and the glow off walls can never disagree; each asks this for the time of day it needs rather than
/// keeping its own notion.
/// </summary>
public sealed class DayCycle
{
    public float TimeOfDay { get; private set; }

    /// <param name="startTimeOfDay">0 = midnight, 0.25 = dawn, 0.5 = noon, 0.75 = dusk.</param>
    public DayCycle(float startTimeOfDay = 0.35f) => TimeOfDay = Wrap(startTimeOfDay);

    public void Advance(float deltaSeconds, float dayLengthSeconds)
    {
        // A zero or negative day length would divide by zero or run the clock backwards, so time
        // simply holds still.
        if (dayLengthSeconds <= 0f) return;
        TimeOfDay = Wrap(TimeOfDay + deltaSeconds / dayLengthSeconds);
    }

    public void SetTime(float timeOfDay) => TimeOfDay = Wrap(timeOfDay);

    /// <summary>
    /// Keeps time in [0, 1) for negatives too: -0.1 wraps to 0.9, and 2.3 to 0.3.
    /// </summary>
    private static float Wrap(float t) => t - MathF.Floor(t);

    /// <summary>
    /// Sun elevation, -1 (dead night) .. 1 (noon). The same number drives the sky, the light and the shadows: one
    /// clock, so they can't disagree.
    /// </summary>
    public float SunHeight => MathF.Sin((TimeOfDay - 0.25f) * MathF.Tau);

    /// <summary>
    /// Whether there is a sun rather than a moon. The moon is the light itself pointed the other way, at the colour of
    /// a bright night: one lamp, two ends.
    /// </summary>
    public bool IsDay => SunHeight > 0f;

    /// <summary>Mirrors <see cref="IsDay"/>: how far the light is from the horizon.</summary>
    public float LightHeight => MathF.Abs(SunHeight);

    /// <summary>Angled a little off north-south so faces don't line up with the axes.</summary>
    public Vector3 SunDirection
    {
        get
        {
            // Shifting by a quarter day puts the sun on the horizon at 0.25 and 0.75 and at its
            // peak at 0.5, the same phase as SunHeight.
            float a = (TimeOfDay - 0.25f) * MathF.Tau;
            // The fixed 0.35 on Z tilts the arc; normalising makes Y a little less than SunHeight,
            // so the two are not interchangeable.
            return Vector3.Normalize(new Vector3(MathF.Cos(a), MathF.Sin(a), 0.35f));
        }
    }

    /// <summary>
    /// At night the sun sits below the ground, so flipping it puts the moon overhead and keeps the
    /// light falling downward.
    /// </summary>
    public Vector3 LightDirection => IsDay ? SunDirection : -SunDirection;

    /// <summary>How near the sun is to the horizon: 1 on it, 0 once it is past the horizon band either way.</summary>
    public float HorizonBlend => Math.Clamp(1f - MathF.Abs(SunHeight) / HorizonBand, 0f, 1f);

    /// <summary>The band of sun heights either side of the horizon over which dawn and dusk blend.</summary>
    private const float HorizonBand = 0.32f;

    public Vector3 LightColour => LightColourAt(SunHeight);

    /// <summary>
    /// The colour of a sun at this height, and swung around for the moon, which is the same light with the warmth drained
    /// out of it: a bright night, warmer toward the horizon, never quite so strong as a noon.
    /// </summary>
    public static Vector3 LightColourAt(float sun)
    {
        Vector3 span = HorizonLight * HorizonGlow;
        if (sun <= 0f)
        {
            // Night deepens over the same band below the horizon: at sun -0.16 it sits halfway
            // between the dimmed horizon colour and full moonlight.
            float night = Math.Clamp(-sun / HorizonBand, 0f, 1f);
            return Vector3.Lerp(span, MoonLight, night);
        }

        float day = Math.Clamp(sun / HorizonBand, 0f, 1f);
        // Colour and strength both ramp up: at sun 0.16 the blend is half toward noon, and the
        // brightness is 0.64 of full.
        return Vector3.Lerp(HorizonLight, NoonLight, day) * float.Lerp(HorizonGlow, 1f, day);
    }

    public Vector3 SkyColour => SkyColourAt(SunHeight);

    /// <summary>
    /// The sky at this sun height: from the horizon colour to noon blue by day, and from the horizon colour down to the
    /// night sky once the sun has set.
    /// </summary>
    public static Vector3 SkyColourAt(float sun)
    {
        float day = Math.Clamp(sun / HorizonBand, 0f, 1f);
        Vector3 sky = Vector3.Lerp(HorizonSky, NoonSky, day);
        // Past -HorizonBand the sky is fully night; at the horizon itself it matches the horizon
        // colour, so it meets the daytime branch with no jump.
        float night = Math.Clamp((sun + HorizonBand) / HorizonBand, 0f, 1f);
        return sun > 0f ? sky : Vector3.Lerp(NightSky, HorizonSky, night);
    }

    public Vector3 AmbientColour => AmbientColourAt(SunHeight);

    /// <summary>
    /// How much ambient light there is at this sun height, in the same graded terms as <see cref="LightColourAt"/> so
    /// the light, the shadows and the sky all fade together rather than cutting off at the horizon.
    /// </summary>
    public static Vector3 AmbientColourAt(float sun)
    {
        var tuning = GraphicsTuning.Current;
        // The ambient level reaches full day at sun 0.25 and bottoms out at -0.25, a wider fade
        // than the sky's own band.
        float day = float.Lerp(tuning.AmbientNight, tuning.AmbientDay, Math.Clamp(sun * 2f + 0.5f, 0f, 1f));
        Vector3 flat = new(day);
        Vector3 tinted = SkyColourAt(sun) * day * SkyBounceGain;
        return Vector3.Lerp(flat, tinted, Math.Clamp(tuning.SkyBounce, 0f, 1f));
    }

    /// <summary>The gain on the sky's colour before it is read as light, so it reaches into the shadow rather than just tinting it.</summary>
    private const float SkyBounceGain = 1.6f;

    /// <summary>
    /// Everything the renderers need in one struct, built from a single sun height capped at the given ceiling.
    /// Cheaper than sampling each colour separately.
    /// </summary>
    public Colours Sample(float ceiling)
    {
        // Capping only limits how high the sun can read; a night value stays below the ceiling and
        // passes through as it is.
        float sun = MathF.Min(SunHeight, ceiling);
        Vector3 ambient = AmbientColourAt(sun);
        // Ground ambient comes from the same capped ambient, so the light from above and below
        // stay in step.
        return new Colours(LightColourAt(sun), SkyColourAt(sun), ambient, GroundFrom(ambient));
    }

    public readonly record struct Colours(Vector3 Light, Vector3 Sky, Vector3 AmbientSky, Vector3 AmbientGround);

    public Vector3 AmbientGround => GroundFrom(AmbientColour);

    /// <summary>
    /// The ambient light from below: the sky's ambient warmed a little and scaled by the ground bounce.
    /// </summary>
    private static Vector3 GroundFrom(Vector3 sky) =>
        new Vector3(sky.X * 1.15f, sky.Y * 1f, sky.Z * 0.72f) * GraphicsTuning.Current.GroundBounce;

    public Vector3 AmbientSky => AmbientColour;

    /// <summary>"06:30"-style readout for the HUD.</summary>
    public (int Hours, int Minutes) ClockTime
    {
        get
        {
            float hours = TimeOfDay * 24f;
            int whole = (int)hours;
            // Truncation, not rounding: 0.999 of a day gives 23.976 hours, so 23:58. The % 24
            // guards hours reaching 24 should TimeOfDay ever hold exactly 1.
            return (whole % 24, (int)((hours - whole) * 60f));
        }
    }

    private static readonly Vector3 NoonLight = new(0.84f, 0.82f, 0.78f);      // near-neutral under the zenith
    private static readonly Vector3 HorizonLight = new(0.92f, 0.55f, 0.34f);    // warm at sunrise/sunset, not sodium-orange
    private static readonly Vector3 MoonLight = new(0.30f, 0.37f, 0.55f);       // a cool, bright night
    private static readonly Vector3 NoonSky = new(0.45f, 0.68f, 0.98f);
    private static readonly Vector3 HorizonSky = new(0.92f, 0.52f, 0.34f);
    private static readonly Vector3 NightSky = new(0.045f, 0.055f, 0.11f);     // deep, not black

    /// <summary>How strong the light is at the horizon, as a fraction of its noon strength.</summary>
    private const float HorizonGlow = 0.28f;
}
