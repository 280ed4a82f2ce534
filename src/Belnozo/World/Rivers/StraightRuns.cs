namespace Belnozo.World.Rivers;

/// <summary>
/// The shared primitives for finding where a drawn line runs straight: a point at an arc along a
/// polyline, the straight windows of a line, and which segments belong to the sea and so to no
/// river line.
/// </summary>
internal static partial class StraightRuns
{
    /// <summary>
    /// The point at arc <paramref name="s"/> along the first <paramref name="count"/> points of a
    /// polyline whose arc lengths are given; arcs before the start or past the end land on the end
    /// points.
    /// </summary>
    public static (float X, float Z) PointAt(float[] x, float[] z, float[] arc, int count, float s)
    {
        if (count <= 0) return (0f, 0f);
        if (count == 1 || s <= arc[0]) return (x[0], z[0]);
        if (s >= arc[count - 1]) return (x[count - 1], z[count - 1]);
        // Binary search for the segment holding s: arc[lo] <= s < arc[hi].
        int lo = 0, hi = count - 1;
        while (hi - lo > 1)
        {
            int mid = (lo + hi) >> 1;
            if (arc[mid] <= s) lo = mid; else hi = mid;
        }
        float span = arc[hi] - arc[lo];
        float t = span <= 1e-6f ? 0f : (s - arc[lo]) / span;
        return (x[lo] + (x[hi] - x[lo]) * t, z[lo] + (z[hi] - z[lo]) * t);
    }

    /// <summary>
    /// The stretches of a line, as arc ranges, at least <paramref name="window"/> long along which
    /// every point, sampled every <paramref name="step"/> blocks, stays within
    /// <paramref name="corridor"/> blocks of the straight chord between the stretch's ends. Each
    /// stretch is grown as far as it stays straight, and the next search starts where it ended, so
    /// the windows do not overlap.
    /// </summary>
    public static List<(float, float)> StraightWindows(float[] x, float[] z, float[] arc, float window, float corridor, float step)
    {
        var found = new List<(float, float)>();
        int count = x.Length;
        if (count < 2 || arc[count - 1] < window || step <= 0f) return found;
        float length = arc[count - 1];
        int samples = (int)MathF.Floor(length / step) + 1;
        var sx = new float[samples + 1];
        var sz = new float[samples + 1];
        var sa = new float[samples + 1];
        int m = 0;
        for (int k = 0; k < samples; k++, m++)
        {
            sa[m] = k * step;
            (sx[m], sz[m]) = PointAt(x, z, arc, count, sa[m]);
        }
        // The line's true end is sampled too when the step does not land on it.
        if (length - sa[m - 1] > 1e-3f)
        {
            sa[m] = length;
            (sx[m], sz[m]) = (x[count - 1], z[count - 1]);
            m++;
        }

        bool Straight(int from, int to)
        {
            float dx = sx[to] - sx[from], dz = sz[to] - sz[from];
            float chord = MathF.Sqrt(dx * dx + dz * dz);
            if (chord < 1e-3f) return false;
            for (int k = from + 1; k < to; k++)
            {
                // The cross product over the chord's length is the point's distance off the chord.
                float off = MathF.Abs((sx[k] - sx[from]) * dz - (sz[k] - sz[from]) * dx) / chord;
                if (off > corridor) return false;
            }
            return true;
        }

        int start = 0;
        while (start < m - 1)
        {
            int end = start + 1;
            while (end + 1 < m && Straight(start, end + 1)) end++;
            if (sa[end] - sa[start] >= window)
            {
                found.Add((sa[start], sa[end]));
                start = end;
            }
            else
            {
                start++;
            }
        }
        return found;
    }

    /// <summary>A segment laid in the sea: a bed into open water or a strait, part of no river line.</summary>
    public static bool IsSea(in RiverSegment segment) => (segment.Flags & (SegmentFlags.Inlet | SegmentFlags.SeaReach)) != 0;
}
