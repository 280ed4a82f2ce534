namespace Belnozo.Entities;

/// <summary>
/// The serpent's pose values: head rise, pitch, lunge, side and yaw, the spine swipe, the tail sweep, whack and whack lift,
/// and the body coil.
/// </summary>
public readonly record struct SerpentPose
{
    /// <summary>A pose at each value, the trailing ones defaulting to 0.</summary>
    public SerpentPose(float Rise, float Pitch, float Lunge, float Side, float Yaw, float Swipe,
                       float Sweep = 0, float Whack = 0, float WhackLift = 0, float Coil = 0)
    {
        // The parameters share the property names, so each assignment needs "this." to reach the
        // property rather than the parameter.
        this.Rise = Rise;
        this.Pitch = Pitch;
        this.Lunge = Lunge;
        this.Side = Side;
        this.Yaw = Yaw;
        this.Swipe = Swipe;
        this.Sweep = Sweep;
        this.Whack = Whack;
        this.WhackLift = WhackLift;
        this.Coil = Coil;
    }

    /// <summary>
    /// Init-only setters let a "with" expression change single values of a preset, such as Reared
    /// with a Lunge, without restating all ten.
    /// </summary>
    public float Rise { get; init; }

    public float Pitch { get; init; }

    public float Lunge { get; init; }

    public float Side { get; init; }

    public float Yaw { get; init; }

    public float Swipe { get; init; }

    public float Sweep { get; init; }

    public float Whack { get; init; }

    public float WhackLift { get; init; }

    public float Coil { get; init; }

    /// <summary>The pose at rest, every value 0.</summary>
    public static SerpentPose Flat { get; } = new(0, 0, 0, 0, 0, 0);

    /// <summary>The reared pose: Rise 1, Pitch -0.3.</summary>
    public static SerpentPose Reared { get; } = new(1f, -0.3f, 0, 0, 0, 0);

    /// <summary>The raised pose: Rise 1.4, Pitch -0.3.</summary>
    public static SerpentPose Raised { get; } = new(1.4f, -0.3f, 0, 0, 0, 0);

    /// <summary>
    /// A record struct declared with a body and its own constructor gets no generated Deconstruct,
    /// so this one allows positional deconstruction. It keeps the constructor's parameter order,
    /// and must change with it, or deconstructed values land in the wrong names.
    /// </summary>
    public void Deconstruct(out float Rise, out float Pitch, out float Lunge, out float Side, out float Yaw, out float Swipe,
                            out float Sweep, out float Whack, out float WhackLift, out float Coil)
    {
        Rise = this.Rise;
        Pitch = this.Pitch;
        Lunge = this.Lunge;
        Side = this.Side;
        Yaw = this.Yaw;
        Swipe = this.Swipe;
        Sweep = this.Sweep;
        Whack = this.Whack;
        WhackLift = this.WhackLift;
        Coil = this.Coil;
    }
}
