using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnozo.World.Homesteads;

/// <summary>
/// Road painting for a homestead: the cells the player's strokes cover.
/// Pure math, no rendering.
/// </summary>
public static class HomesteadRoads
{
    /// <summary>The default brush width: three cells.</summary>
    public const int DefaultWidth = 3;

    /// <summary>Round brushes: 1, 3, 5 cells.</summary>
    public static readonly IReadOnlyList<int> Widths = [1, 3, 5];

    /// <summary>
    /// A stroke of at most this many steps takes the exact line crossing; a
    /// longer one collapses to a single stamp at its end point.
    /// </summary>
    public const int MaxSteps = 4096;

    /// <summary>True when the width is one of the accepted brush widths.</summary>
    public static bool IsWidth(int width) => width is 1 or 3 or 5;

    /// <summary>The width a request gets once clamped to an accepted value.</summary>
    public static int WidthOf(int width) => IsWidth(width) ? width : DefaultWidth;

    /// <summary>The half-width; a W-wide brush covers center plus/minus half.</summary>
    public static int HalfWidth(int width) => (WidthOf(width) - 1) / 2;

    /// <summary>
    /// Stamps one point's W x W square into <paramref name="into"/>, one run
    /// per row.
    /// </summary>
    public static void Stamp(int x, int z, int width, List<CellRun> into)
    {
        // An unaccepted width such as 4 becomes the default 3.
        int w = WidthOf(width);
        int half = HalfWidth(w);
        // A width of 3 at (10,4) adds rows 3 to 5, each covering x 9 to 11.
        for (int dz = -half; dz <= half; dz++)
            into.Add(new CellRun(z + dz, x - half, w));
    }

    /// <summary>
    /// The cells one stroke covers: a line from <paramref name="from"/> to
    /// <paramref name="to"/> with a square brush at every step. Integer
    /// arithmetic only, all in 64 bits, so the same endpoints build the same
    /// cells on every machine.
    /// </summary>
    public static List<CellRun> Stroke((int X, int Z) from, (int X, int Z) to, int width)
    {
        var into = new List<CellRun>();
        // Differences are taken in 64 bits because int endpoints far apart would overflow 32 bits.
        long dx = (long)to.X - from.X;
        long dz = (long)to.Z - from.Z;
        // Stepping by the larger axis delta moves at most one cell per axis each step, so
        // consecutive stamps never leave a gap.
        long steps = Math.Max(Math.Abs(dx), Math.Abs(dz));

        // A zero-length or overlong stroke stamps only its end point.
        if (steps == 0 || steps > MaxSteps)
        {
            Stamp(to.X, to.Z, width, into);
            return into;
        }
        // Both endpoints are stamped. Overlapping rows from neighbouring steps stay duplicated
        // here until canonicalized.
        for (long i = 0; i <= steps; i++)
        {
            // Rounding is mirrored for negative deltas, so a stroke and its reverse cover the same
            // cells. Example: dx=3, steps=4, i=1 gives (6+4)/8 = 1; dx=-3 gives -1.
            long x = from.X + Round(dx * i, steps);
            long z = from.Z + Round(dz * i, steps);
            // Each interpolated point lies between the two int endpoints, so the casts fit.
            Stamp((int)x, (int)z, width, into);
        }
        return into;
    }

    /// <summary>
    /// Nearest integer of numerator/denominator for a positive denominator and
    /// a numerator of either sign, ties away from zero.
    /// </summary>
    static long Round(long numerator, long denominator) =>
        numerator < 0
            ? -((2 * -numerator + denominator) / (2 * denominator))
            : (2 * numerator + denominator) / (2 * denominator);

    /// <summary>Turns runs into the canonical set every road edit works in.</summary>
    public static RunSet SetOf(IEnumerable<CellRun> runs) => RunSet.FromRuns(runs, 0, 0);

    /// <summary>The canonical runs of the given cells.</summary>
    public static List<CellRun> Canonical(IEnumerable<CellRun> runs) => SetOf(runs).Runs.ToList();

    /// <summary>The same ribbon painted again covers the same cells, no change.</summary>
    public static List<CellRun> Painted(IEnumerable<CellRun>? roads, IEnumerable<CellRun> add) =>
        Canonical((roads ?? Array.Empty<CellRun>()).Concat(add));

    /// <summary>The road cells left once the given cells are taken off.</summary>
    public static List<CellRun> Erased(IEnumerable<CellRun>? roads, IEnumerable<CellRun> take)
    {
        var gone = new List<CellRun>();
        // The kept cells land in gone. The last list is passed in and never read.
        RunSet.Difference(SetOf(roads), SetOf(take), gone, new List<CellRun>());
        return Canonical(gone);
    }

    /// <summary>Cells covered, in 64 bits.</summary>
    public static long CellsOf(IEnumerable<CellRun> runs) => SetOf(runs).Cells;

    /// <summary>True when two run lists have the same runs in the same order.</summary>
    public static bool SameRuns(IReadOnlyList<CellRun> a, IReadOnlyList<CellRun> b) =>
        a.Count == b.Count && a.SequenceEqual(b);

    /// <summary>Floor of value/divisor.</summary>
    internal static long FloorDiv(long value, long divisor)
    {
        var q = value / divisor;
        // Division truncates toward zero, so step down one when there is a remainder and the signs
        // differ: -7/2 gives -3 with remainder, so the result is -4.
        return value % divisor == 0 || (value < 0) == (divisor < 0) ? q : q - 1;
    }
}
