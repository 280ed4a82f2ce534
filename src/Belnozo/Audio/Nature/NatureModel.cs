namespace Belnozo.Audio.Nature;

/// <summary>The four parts of an in-game day, as weights that sum to 1.</summary>
/// <remarks>
/// A bell around a sun just over the horizon is dawn in the first half of the
/// clock cycle and dusk in the second. Day and night ramp in on either side of it,
/// so neither crossing snaps on or off.
/// </remarks>
public readonly record struct DayParts(float Dawn, float Day, float Dusk, float Night)
{
    /// <summary>Where an in-game time lands among the four parts.</summary>
    public static DayParts From(float timeOfDay, float sunHeight)
    {
        float Bell(float s)
        {
            // The bell peaks at 1 when the sun is 0.06 above the horizon and falls to about 0.37
            // at 0.06 ± 0.17.
            float x = (s - 0.06f) / 0.17f;
            return MathF.Exp(-MathF.Pow(x, 2f));
        }

        // The first half of the clock cycle is morning: the bell there is dawn,
        // after noon it is dusk.
        bool morning = (timeOfDay - MathF.Floor(timeOfDay)) < 0.5f;
        float dawnPart2 = morning ? Bell(sunHeight) : 0f;
        float duskPart2 = morning ? 0f : Bell(sunHeight);

        // Night rises as the sun drops below 0.02 and is full once it is 0.18 below; day starts at
        // 0.05 up and is full at 0.30.
        float nightW = NatureDsp.Smooth((0.02f - sunHeight) / 0.2f);
        float dayW = NatureDsp.Smooth((sunHeight - 0.05f) / 0.25f);

        // Dividing by the total keeps the four weights summing to 1; with all four near zero, day
        // takes the whole weight.
        float total = dawnPart2 + duskPart2 + nightW + dayW;
        if (total < 0.0001f) return new DayParts(0f, 1f, 0f, 0f);
        return new DayParts(dawnPart2 / total, dayW / total, duskPart2 / total, nightW / total);
    }
}

/// <summary>How much a call family is heard across the day, as four unit-gains.</summary>
public readonly record struct Activity(float Dawn, float Day, float Dusk, float Night)
{
    /// <summary>
    /// The dawn gain above 1 lets a chorus at dawn outsing its daytime level.
    /// </summary>
    public static readonly Activity Chorus = new(2.20f, 1.00f, 0.50f, 0.00f);
    public static readonly Activity Daytime = new(1.00f, 1.00f, 0.50f, 0.00f);
    public static readonly Activity Nighttime = new(0.15f, 0.00f, 0.60f, 1.00f);
    public static readonly Activity Evening = new(0.30f, 0.00f, 1.00f, 0.80f);
    public static readonly Activity Always = new(1f, 1f, 1f, 1f);

    /// <summary>Blend of the four gains along the day's own weights.</summary>
    public float At(in DayParts parts) => Dawn * parts.Dawn + Day * parts.Day + Dusk * parts.Dusk + Night * parts.Night;
}

/// <summary>A sound bed, its level and when across the day it is heard.</summary>
public sealed record BedSpec(NatureBedKind Bed, float Level, Activity When, float RainHush = 0f, bool Life = false);
