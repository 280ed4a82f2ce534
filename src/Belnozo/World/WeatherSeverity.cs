using Belnozo.Core;

namespace Belnozo.World;

/// <summary>How hard the weather hits on a ring: the tuning's ladder read by ring, held to its
/// first entry at home and below, and to its last entry from the last ring outward.</summary>
public static class WeatherSeverity
{
    public static float At(int ring)
    {
        float[] ladder = WeatherTuning.Current.SeverityByRing;
        if (ladder is not { Length: > 0 }) return 0f;
        return ladder[Math.Clamp(ring, 0, ladder.Length - 1)];
    }
}
