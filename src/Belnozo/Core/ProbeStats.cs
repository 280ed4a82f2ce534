using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnozo.Core;

public static class ProbeStats
{
    /// <summary>
    /// Nearest-rank percentile; NaN values are ignored, and NaN is returned when nothing is left.
    /// </summary>
    public static double Percentile(IEnumerable<double> values, double percent)
    {
        double[] sorted = values.Where(v => !double.IsNaN(v)).OrderBy(v => v).ToArray();
        if (sorted.Length == 0)
            return double.NaN;

        // This is the nearest rank, 1-based. For example, the 95th percentile of 10 values gives
        // ceil(9.5) = 10, so the 10th value. The clamp makes percent 0 give the smallest value and
        // anything over 100 give the largest.
        int rank = (int)Math.Ceiling(percent / 100d * sorted.Length);
        return sorted[Math.Clamp(rank, 1, sorted.Length) - 1];
    }

    /// <summary>
    /// The value below which the given percentage of the total time is spent; NaN and negative
    /// values are ignored.
    /// </summary>
    public static double TimeWeightedPercentile(IEnumerable<double> values, double percent)
    {
        double[] sorted = values.Where(v => !double.IsNaN(v) && v >= 0d).OrderBy(v => v).ToArray();
        if (sorted.Length == 0)
            return double.NaN;

        double total = sorted.Sum();
        // All values are zero, so no value carries weight and the largest is returned.
        if (total <= 0d)
            return sorted[sorted.Length - 1];

        // This returns the first value at which the running sum reaches the target. For example,
        // with [1, 1, 8] at 50%, the target is 5 and the answer is 8.
        double target = percent / 100d * total;
        double running = 0d;
        foreach (double value in sorted)
        {
            running += value;
            if (running >= target)
                return value;
        }
        // This is reached only when rounding leaves the running sum just below a target near 100%.
        return sorted[sorted.Length - 1];
    }
}
