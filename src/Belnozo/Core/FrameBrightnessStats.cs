/*
 * Computes per-frame brightness and colour statistics over horizontal bands of a packed RGBA byte
 * buffer, laid out as four bytes per pixel in row-major order. Each band method turns height
 * fractions into a clamped row range, scans every pixel of those rows and ignores the alpha byte.
 * The single-frame statistics feed IsWhiteFlash, while the count methods compare two equally sized
 * frames pixel by pixel.
 */
namespace Belnozo.Core;

/// Brightness statistics over horizontal bands of an RGBA frame. The horizon band covers the
/// middle fifth of the frame's height.
public static class FrameBrightnessStats
{
    public const double HorizonBandStartFraction = 0.4;
    public const double HorizonBandEndFraction = 0.6;

    public static double MeanBrightnessBand(byte[] rgba, int width, int height, double startFraction, double endFraction)
    {
        // The casts truncate and end is clamped so it never precedes start. With height 100 and
        // fractions 0.4 to 0.6 the rows are 40 to 59, and an empty range returns 0 instead of
        // dividing by zero.
        int start = Math.Clamp((int)(height * startFraction), 0, height);
        int end = Math.Clamp((int)(height * endFraction), start, height);

        long sum = 0;
        int count = 0;

        for (int y = start; y < end; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4;
                // Alpha at i + 3 is skipped and count grows by three per pixel, so the result is
                // the mean channel value on the 0 to 255 scale.
                sum += rgba[i] + rgba[i + 1] + rgba[i + 2];
                count += 3;
            }
        }

        return count == 0 ? 0 : (double)sum / count;
    }

    public static double NearWhiteFractionBand(byte[] rgba, int width, int height, double startFraction, double endFraction, byte threshold = 235)
    {
        int start = Math.Clamp((int)(height * startFraction), 0, height);
        int end = Math.Clamp((int)(height * endFraction), start, height);

        int total = 0;
        int nearWhite = 0;

        for (int y = start; y < end; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4;
                total++;
                // A pixel counts only when all three channels reach the threshold, so the result
                // is a share of pixels from 0 to 1.
                if (rgba[i] >= threshold && rgba[i + 1] >= threshold && rgba[i + 2] >= threshold)
                    nearWhite++;
            }
        }

        return total == 0 ? 0 : (double)nearWhite / total;
    }

    /// Kept for old comparisons. NOT a flash detector on its own: the lower half is never
    /// uniformly bright, and a frame's noise drift alone can read as a "white flash" here.
    public static double MeanBrightnessLowerHalf(byte[] rgba, int width, int height)
        => MeanBrightnessBand(rgba, width, height, 0.5, 1.0);

    public static double NearWhiteFractionLowerHalf(byte[] rgba, int width, int height, byte threshold = 235)
        => NearWhiteFractionBand(rgba, width, height, 0.5, 1.0, threshold);

    public static double MeanBrightnessHorizonBand(byte[] rgba, int width, int height)
        => MeanBrightnessBand(rgba, width, height, HorizonBandStartFraction, HorizonBandEndFraction);

    public static double NearWhiteFractionHorizonBand(byte[] rgba, int width, int height, byte threshold = 235)
        => NearWhiteFractionBand(rgba, width, height, HorizonBandStartFraction, HorizonBandEndFraction, threshold);

    /// <summary>
    /// All three conditions must hold, so a NaN previous mean, such as an unset ProbeFrame field,
    /// never flags. With the defaults, a rise from 100 to 150 with a 0.2 near-white share flags,
    /// but the same rise with a 0.1 share does not.
    /// </summary>
    public static bool IsWhiteFlash(double previousMean, double currentMean, double currentNearWhiteFraction, double jumpThreshold = 40, double whiteShareThreshold = 0.15)
        => !double.IsNaN(previousMean)
            && currentMean - previousMean >= jumpThreshold
            && currentNearWhiteFraction >= whiteShareThreshold;

    /// Counts pixels in the horizon band that were not near-white before and are near-white now.
    public static int CountSkyAppearedInBand(byte[] previous, byte[] current, int width, int height, double startFraction, double endFraction, byte threshold = 235)
    {
        // A missing or differently sized previous frame gives 0 rather than comparing mismatched
        // layouts.
        if (previous is null || previous.Length != current.Length)
            return 0;

        int start = Math.Clamp((int)(height * startFraction), 0, height);
        int end = Math.Clamp((int)(height * endFraction), start, height);

        int newlyBright = 0;

        for (int y = start; y < end; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4;

                bool nowBright = current[i] >= threshold && current[i + 1] >= threshold && current[i + 2] >= threshold;
                if (!nowBright)
                    continue;

                bool wasBright = previous[i] >= threshold && previous[i + 1] >= threshold && previous[i + 2] >= threshold;
                if (!wasBright)
                    newlyBright++;
            }
        }

        return newlyBright;
    }

    public static (byte R, byte G, byte B) SkyReferenceColor(byte[] rgba, int width, int height)
    {
        // Averages the top 5% of rows and at least one row, so a 720-row frame uses rows 0 to 35.
        // Integer division truncates each channel mean.
        int rows = Math.Clamp((int)(height * 0.05), 1, height);

        long r = 0;
        long g = 0;
        long b = 0;
        int samples = 0;

        for (int y = 0; y < rows; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4;
                r += rgba[i];
                g += rgba[i + 1];
                b += rgba[i + 2];
                samples++;
            }
        }

        if (samples == 0)
            return (0, 0, 0);

        return ((byte)(r / samples), (byte)(g / samples), (byte)(b / samples));
    }

    public static int CountSkyColorAppearedInBand(
        byte[] previous,
        byte[] current,
        int width,
        int height,
        double startFraction,
        double endFraction,
        (byte R, byte G, byte B) skyColor,
        int nearTolerance = 24,
        int farTolerance = 70)
    {
        if (previous is null || previous.Length != current.Length)
            return 0;

        int start = Math.Clamp((int)(height * startFraction), 0, height);
        int end = Math.Clamp((int)(height * endFraction), start, height);

        int newlyMatching = 0;

        for (int y = start; y < end; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int i = (y * width + x) * 4;

                // A pixel counts only if it is now within nearTolerance of the sky colour on every
                // channel and was before outside the wider farTolerance on some channel. With sky
                // (120,170,230), a current (130,175,225) is near, but a previous (60,160,230) is
                // within 70 on every channel, so it does not count.
                if (!IsNearColor(current, i, skyColor, nearTolerance))
                    continue;

                if (IsNearColor(previous, i, skyColor, farTolerance))
                    continue;

                newlyMatching++;
            }
        }

        return newlyMatching;
    }

    /// <summary>
    /// Each channel difference must stay within tolerance on its own, which makes this a box test
    /// rather than a colour distance.
    /// </summary>
    private static bool IsNearColor(byte[] rgba, int i, (byte R, byte G, byte B) c, int tolerance)
        => Math.Abs(rgba[i] - c.R) <= tolerance
            && Math.Abs(rgba[i + 1] - c.G) <= tolerance
            && Math.Abs(rgba[i + 2] - c.B) <= tolerance;
}
