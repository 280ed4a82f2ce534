using System.Numerics;

namespace Belnozo.Rendering.Upscale;

/// <summary>
/// The DLSS frame-constant arithmetic, factored out of the native interop so it is testable
/// without a GPU.
/// </summary>
public static class UpscaleMath
{
    /// <summary>
    /// The radical inverse of <paramref name="index"/> in <paramref name="radix"/>, in [0, 1).
    /// DLSS: "sampling offsets calculated using halton(2) and halton(3)". A low-discrepancy
    /// sequence, so successive frames cover different sample positions instead of clustering.
    /// </summary>
    public static float Halton(int index, int radix)
    {
        // The radix must be at least 2: with 1 the index never shrinks and the loop never ends,
        // and 0 divides by zero. Index 0 returns 0.
        float result = 0;
        float fraction = 1f / radix;

        // Mirrors the digits of index about the radix point. In base 2, index 1 gives 0.5, 2 gives
        // 0.25 and 3 gives 0.75.
        while (index > 0)
        {
            result += (index % radix) * fraction;
            index /= radix;
            fraction /= radix;
        }

        return result;
    }

    /// <summary>
    /// The jitter phase count for a given render→output ratio.
    /// DLSS: "jitterPhaseCount = (int)(8.0 * (outputWidth / renderWidth)^2)". A 2x upscale needs
    /// 32 phases, and a sequence shorter than that never resolves the finest detail.
    /// </summary>
    public static int PhaseCount(int renderWidth, int outputWidth)
    {
        // A render width of 0 or less counts as 1, so the ratio never divides by zero.
        double ratio = (double)outputWidth / Math.Max(1, renderWidth);
        // Rendering 960 wide into 1920 gives a ratio of 2, and 8 × 2² = 32 phases. A 3x upscale
        // gives exactly 72, the top of the clamp.
        int count = (int)Math.Round(8.0 * ratio * ratio);
        return Math.Clamp(count, 8, 72);
    }

    /// <summary>
    /// The sub-pixel offset of <paramref name="frame"/> within its phase cycle, in pixels and
    /// centred so the jitter averages out. Halton(2)/Halton(3) form a 2D sequence that covers the
    /// pixel far faster than grid positions.
    /// </summary>
    public static Vector2 JitterPixels(long frame, int phases)
    {
        // Starting at 1 skips Halton(0) = 0, which would put frame 0 on the pixel corner (-0.5,
        // -0.5) in both axes. Each offset lies in [-0.5, 0.5).
        int index = (int)(frame % Math.Max(1, phases)) + 1;
        return new Vector2(Halton(index, 2) - 0.5f, Halton(index, 3) - 0.5f);
    }

    /// <summary>
    /// The jitter in NDC, scaled by the render size.
    /// </summary>
    public static Vector2 JitterNdc(Vector2 pixels, int renderWidth, int renderHeight)
        => new(
            2f * pixels.X / Math.Max(1, renderWidth),
            2f * pixels.Y / Math.Max(1, renderHeight));

    /// <summary>The nominal render scale for a mode, applied per axis.</summary>
    public static float NominalScale(UpscaleMode mode) => mode switch
    {
        UpscaleMode.Dlaa => 1.0f,
        UpscaleMode.Quality => 2f / 3f,
        UpscaleMode.Balanced => 1f / 1.724f,
        UpscaleMode.Performance => 0.5f,
        UpscaleMode.UltraPerformance => 1f / 3f,
        _ => 1.0f,
    };

    /// <summary>The nominal internal render size for a mode at a display size.</summary>
    public static (int Width, int Height) NominalRenderSize(UpscaleMode mode, int outputWidth, int outputHeight)
    {
        // Quality at 1920×1080 gives 1280×720. Balanced gives 1920 / 1.724 ≈ 1113.7, which rounds
        // to 1114. Neither axis drops below 1.
        float scale = NominalScale(mode);
        return (Math.Max(1, (int)MathF.Round(outputWidth * scale)),
                Math.Max(1, (int)MathF.Round(outputHeight * scale)));
    }

    /// <summary>
    /// The stable lowercase key used by Parse. Any unlisted value maps to "off".
    /// </summary>
    public static string Key(UpscaleMode mode) => mode switch
    {
        UpscaleMode.Dlaa => "dlaa",
        UpscaleMode.Quality => "quality",
        UpscaleMode.Balanced => "balanced",
        UpscaleMode.Performance => "performance",
        UpscaleMode.UltraPerformance => "ultraPerformance",
        _ => "off",
    };

    public static string Label(UpscaleMode mode) => mode switch
    {
        UpscaleMode.Dlaa => "DLAA",
        UpscaleMode.Quality => "QUALITY",
        UpscaleMode.Balanced => "BALANCED",
        UpscaleMode.Performance => "PERFORMANCE",
        UpscaleMode.UltraPerformance => "ULTRA PERFORMANCE",
        _ => "OFF",
    };

    /// <summary>
    /// Matching ignores case. A null, empty or unknown key yields Off rather than throwing.
    /// </summary>
    public static UpscaleMode Parse(string key)
    {
        foreach (UpscaleMode mode in Enum.GetValues<UpscaleMode>())
        {
            if (string.Equals(Key(mode), key, StringComparison.OrdinalIgnoreCase))
            {
                return mode;
            }
        }

        return UpscaleMode.Off;
    }

    internal static Streamline.DlssMode ToStreamline(UpscaleMode mode) => mode switch
    {
        UpscaleMode.Dlaa => Streamline.DlssMode.Dlaa,
        UpscaleMode.Quality => Streamline.DlssMode.MaxQuality,
        UpscaleMode.Balanced => Streamline.DlssMode.Balanced,
        UpscaleMode.Performance => Streamline.DlssMode.MaxPerformance,
        UpscaleMode.UltraPerformance => Streamline.DlssMode.UltraPerformance,
        _ => Streamline.DlssMode.Off,
    };

    /// <summary>
    /// Whether the view changed too much for history to be reused — a cut rather than a move.
    /// Passed as <see cref="Streamline.Constants.Reset"/>; without it the next frame ghosts,
    /// because reprojection assumes continuity the cut has broken.
    /// </summary>
    public static bool IsCut(Vector3 eyeBefore, Vector3 eyeNow, Vector3 forwardBefore, Vector3 forwardNow, float jumpVoxels)
    {
        // A move longer than jumpVoxels, or a turn of more than 45° (cos ≈ 0.707), counts as a
        // cut. Comparing squared lengths avoids a square root.
        return Vector3.DistanceSquared(eyeBefore, eyeNow) > jumpVoxels * jumpVoxels
            || Vector3.Dot(Vector3.Normalize(forwardBefore), Vector3.Normalize(forwardNow)) < MathF.Cos(MathF.PI / 4f);
    }
}
