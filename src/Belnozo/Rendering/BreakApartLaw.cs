namespace Belnozo.Rendering;

/// <summary>
/// When a breaking blade's gaps stand where: shut at the moment the weapon comes to rest, they
/// open at the hilt over <see cref="Opens"/> seconds, then walk up the blade a slice every
/// <see cref="Step"/> seconds to the last slice that still leaves one beyond it, back down to
/// the hilt, and again, for as long as the weapon rests.
/// </summary>
public static class BreakApartLaw
{
    /// <summary>Seconds the gaps take to open at the hilt.</summary>
    public const float Opens = 0.3f;

    /// <summary>Seconds the walk takes from one slice to the next.</summary>
    public const float Step = 0.08f;

    /// <summary>The last slice the walk reaches: one short of the tip, so a gap always stands beyond it.</summary>
    public static int LastSlice(int slices) => Math.Max(0, slices - 2);

    /// <summary>Seconds of one walk up the blade and back.</summary>
    public static float Period(int slices) => 2f * LastSlice(slices) * Step;

    /// <summary>Where the gaps stand, in slices, and how open they are, <paramref name="seconds"/> into the rest.</summary>
    public static (float Progress, float Level) At(double seconds, int slices)
    {
        if (!(seconds > 0))
        {
            return (0f, 0f);
        }
        if (seconds < Opens)
        {
            return (0f, (float)(seconds / Opens));
        }
        int last = LastSlice(slices);
        double period = 2d * last * Step;
        if (period <= 0)
        {
            return (0f, 1f);
        }
        double into = (seconds - Opens) % period;
        double walked = into / Step;
        float progress = (float)(walked <= last ? walked : 2 * last - walked);
        return (Math.Clamp(progress, 0f, last), 1f);
    }
}
