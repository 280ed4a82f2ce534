using System.Numerics;

namespace Belnozo.Rendering;

/// <summary>
/// One place that owns every fog uniform push.
///
/// <para>Every uniform is pushed on every call, whether or not the receiving shader declares
/// it, so all this struct has to decide is which frame it carries.</para>
/// </summary>
public readonly record struct FogFrame(
    float PlaceStart, float PlaceEnd,
    float AerialStart, float AerialEnd, float AerialTau, float AerialCurve,
    float HeightScale, float HeightBase,
    float Eye,
    float Horizon,
    float EmissivePierce,
    float BlurStart, float BlurEnd, float FarPixels)
{
    /// <summary>
    /// A distance beyond anything a frame holds: the resting frame places its fog starts here
    /// and its ends at twice this, so that it means <i>no fog</i>.
    /// </summary>
    public const float Unreachable = 1.0e9f;

    /// <summary>Default-initialised to <c>0</c>.</summary>
    public float GlowReach { get; init; } = 0f;

    /// <summary>
    /// Zero by default, so a frame that never sets the ground haze values pushes zeros for all six,
    /// including the resting frame None.
    /// </summary>
    public float GroundHaze { get; init; } = 0f;

    public float GroundHazeDepth { get; init; } = 0f;

    public float GroundHazeReach { get; init; } = 0f;

    public float GroundHazeSpan { get; init; } = 0f;

    public float GroundHazeRadius { get; init; } = 0f;

    public float GroundHazeEye { get; init; } = 0f;

    /// <summary>
    /// Process-wide and separate from Current; nothing in Apply reads it, so the colour must be
    /// pushed elsewhere.
    /// </summary>
    public static Vector3 CurrentColour { get; set; }

    /// <summary>The resting frame: every start and end sits at or beyond <see cref="Unreachable"/>.</summary>
    public static readonly FogFrame None =
        new(Unreachable, Unreachable * 2f,
            Unreachable, Unreachable * 2f, 0f, 1f, 0f, 0f,
            0f, Unreachable, 0f, Unreachable, Unreachable * 2f, 0f);

    /// <summary>
    /// Starts at None, so any shader drawn before a frame is set receives the no-fog distances
    /// rather than zeros.
    /// </summary>
    public static FogFrame Current { get; set; } = None;

    /// <summary>
    /// Pushes all twenty-one uniforms unconditionally, in a fixed order; a test can check the full
    /// set of names through RecordingUniformSink.
    /// </summary>
    public void Apply(IUniformSink sink)
    {
        sink.SetFloat("uFogStart",               PlaceStart);
        sink.SetFloat("uFogEnd",                 PlaceEnd);
        sink.SetFloat("uAerialStart",            AerialStart);
        sink.SetFloat("uAerialEnd",              AerialEnd);
        sink.SetFloat("uAerialTau",              AerialTau);
        sink.SetFloat("uAerialCurve",            AerialCurve);
        sink.SetFloat("uFogHeightScale",         HeightScale);
        sink.SetFloat("uFogHeightBase",          HeightBase);
        sink.SetFloat("uFogEye",                 Eye);
        sink.SetFloat("uFogHorizon",             Horizon);
        sink.SetFloat("uFogPierce",              EmissivePierce);
        sink.SetFloat("uFogGlowReach",           GlowReach);
        sink.SetFloat("uFogBlurStart",           BlurStart);
        sink.SetFloat("uFogBlurEnd",             BlurEnd);
        sink.SetFloat("uFogBlurPixels",          FarPixels);
        sink.SetFloat("uGroundHaze",             GroundHaze);
        sink.SetFloat("uGroundHazeDepth",        GroundHazeDepth);
        sink.SetFloat("uGroundHazeReach",        GroundHazeReach);
        sink.SetFloat("uGroundHazeSpan",         GroundHazeSpan);
        sink.SetFloat("uGroundHazeRadius",       GroundHazeRadius);
        sink.SetFloat("uGroundHazeEye",          GroundHazeEye);
    }
}

/// <summary>
/// Test double: records every name a uniform push would have been made under, without
/// needing a GL context to receive it.
/// </summary>
public sealed class RecordingUniformSink : IUniformSink
{
    /// <summary>
    /// Ordinal keys, and a repeated name overwrites, so each name appears once and holds its last
    /// value.
    /// </summary>
    private readonly Dictionary<string, float> _pushed = new(StringComparer.Ordinal);

    public void SetFloat(string name, float value) => _pushed[name] = value;

    /// <summary>Every name pushed, in no particular order.</summary>
    public IReadOnlyCollection<string> Names => _pushed.Keys;

    /// <summary>The last value pushed under <paramref name="name"/>; throws if it was never pushed.</summary>
    public float this[string name] => _pushed[name];
}
