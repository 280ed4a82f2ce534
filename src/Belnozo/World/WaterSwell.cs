namespace Belnozo.World;

/// <summary>
/// The water's swell on the CPU, the mirror of voxel.vert: the three sines every surface rolls
/// with, and the storm's long rollers raised by <see cref="Storm"/>. A boat, the foam and the
/// story's spots on the sea sit on the surface this gives.
/// </summary>
public static class WaterSwell
{
    /// <summary>How far a water surface sits under its block's top, in blocks (voxel.vert's WaterDrop).</summary>
    public const float Drop = 0.2f;

    /// <summary>How high the swell lifts the surface, in blocks (voxel.vert's WaterSwell).</summary>
    public const float Height = 0.2f;

    /// <summary>How high the storm's rollers stand; 0 on a calm sea. Pushed to the shader as uStormSwell.</summary>
    public static float Storm { get; set; }

    /// <summary>The storm's roller trains: direction (x, z), frequency, speed and amplitude.</summary>
    public static readonly IReadOnlyList<(float, float, float, float, float)> StormTrains =
    [
        (0.60f, 0.80f, 0.11f, 0.7f, 0.30f),
        (-0.80f, 0.60f, 0.17f, 0.9f, 0.20f),
        (0.28f, -0.96f, 0.23f, 1.2f, 0.12f),
    ];

    /// <summary>The three sines of the swell at a point and time, before its height.</summary>
    public static float Wave(float x, float z, float time) =>
        MathF.Sin(x * 0.34f + time * 0.90f) * 0.50f
        + MathF.Sin(z * 0.27f - time * 0.70f) * 0.50f
        + MathF.Sin((x + z) * 0.18f + time * 1.30f) * 0.35f;

    /// <summary>What the storm's rollers add at a point and time, in blocks: <see cref="Storm"/> times the trains' sum.</summary>
    public static float StormLift(float x, float z, float time)
    {
        if (Storm == 0f) return 0f;
        float sum = 0f;
        foreach (var (dirX, dirZ, frequency, speed, amplitude) in StormTrains)
            sum += MathF.Sin(frequency * (x * dirX + z * dirZ) - time * speed) * amplitude;
        return sum * Storm;
    }

    /// <summary>
    /// The drawn surface over a water block whose top is <paramref name="brim"/>: one drop under it,
    /// lifted by the swell and the storm times <paramref name="share"/> (0 lies flat, as a river does).
    /// </summary>
    public static float SurfaceY(float brim, float x, float z, float time, float share) =>
        brim - Drop + (Wave(x, z, time) * Height + StormLift(x, z, time)) * share;
}
