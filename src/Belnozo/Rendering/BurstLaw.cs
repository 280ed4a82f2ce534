namespace Belnozo.Rendering;

/// <summary>
/// The law of a bursting piece: at rest it opens into an exploded view, holds it, closes and rests
/// closed, over and over. How far apart its blocks stand, 0 closed to 1 open, is the shader's
/// uFxBurst.y.
/// </summary>
public static class BurstLaw
{
    /// <summary>Seconds to open, to hold open, to close, and the whole cycle with its rest closed.</summary>
    public const double Open = 0.5, Hold = 1.5, Close = 0.5, Cycle = 4.0;

    /// <summary>The gap between neighbouring blocks when fully open, in blocks (weaponfx.glsl's FX_BURST_GAP).</summary>
    public const float Gap = 0.3f;

    /// <summary>How far open the piece is <paramref name="at"/> seconds into its rest; closed before the rest.</summary>
    public static float Apart(double at)
    {
        if (at < 0) return 0f;
        double c = at % Cycle;
        if (c < Open) return BlockPopLaw.Ease((float)(c / Open));
        if (c <= Open + Hold) return 1f;
        if (c < Open + Hold + Close) return 1f - BlockPopLaw.Ease((float)((c - Open - Hold) / Close));
        return 0f;
    }
}
