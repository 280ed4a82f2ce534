using System.Numerics;

namespace Belnozo.World.Features;

public sealed partial class RoadSource : IFeatureSource
{
    /// <summary>A tunnel on a road: the stretch it bores through, and the bore.</summary>
    private sealed partial record Bored(TunnelSpan Span, TunnelBore Bore);

    /// <summary>Blocks between the wander points of a trunk line.</summary>
    private const float SegmentLength = 20f;

    /// <summary>The height a road bores through a mountain at, inside the mountain's own span.</summary>
    private const float TunnelLevel = 140f;

    /// <summary>How far, in blocks, a sea detour's search may reach past its two ends, round by round.</summary>
    private static readonly int[] DetourBudgets = [128, 384, 1024];

    /// <summary>The bearings across which a stretch of sea is measured for a bridge.</summary>
    private static readonly Vector2[] SpanAxes =
    [
        Vector2.UnitX,
        Vector2.UnitY,
        Vector2.Normalize(new Vector2(1f, 1f)),
        Vector2.Normalize(new Vector2(1f, -1f)),
    ];

    /// <summary>
    /// A seed for a pair of villages that does not depend on which of the two is named first, so
    /// a road's wander is the same whichever village plans it.
    /// </summary>
    private static ulong PairHash(SettlementSite from, SettlementSite to, int seed)
    {
        (int ax, int az, int bx, int bz) = from.X < to.X || (from.X == to.X && from.Z <= to.Z)
            ? (from.X, from.Z, to.X, to.Z)
            : (to.X, to.Z, from.X, from.Z);
        ulong h = 0x9E3779B97F4A7C15UL ^ (ulong)(uint)seed;
        foreach (int v in new[] { ax, az, bx, bz })
        {
            h ^= (ulong)(uint)v;
            h *= 0xBF58476D1CE4E5B9UL;
            h ^= h >> 31;
        }
        return h | 1UL;
    }

    /// <summary>The distance along a line at each of its points, from 0 at the first.</summary>
    internal static float[] AlongOf(IReadOnlyList<Vector2> points)
    {
        var along = new float[points.Count];
        for (int i = 1; i < points.Count; i++) along[i] = along[i - 1] + Vector2.Distance(points[i - 1], points[i]);
        return along;
    }

    /// <summary>
    /// The point and height a given distance along a line, and the segment it falls in; a
    /// distance off either end is held to that end.
    /// </summary>
    internal static (Vector2 Point, float Height, int Segment) At(Vector2[] points, float[] heights, float[] along, float s)
    {
        if (points.Length == 1 || s <= 0f) return (points[0], heights[0], 0);
        if (s >= along[^1]) return (points[^1], heights[^1], points.Length - 2);
        int i = Array.BinarySearch(along, s);
        if (i < 0) i = ~i - 1;
        i = Math.Clamp(i, 0, points.Length - 2);
        float span = along[i + 1] - along[i];
        float t = span <= 1e-6f ? 0f : (s - along[i]) / span;
        return (Vector2.Lerp(points[i], points[i + 1], t), heights[i] + (heights[i + 1] - heights[i]) * t, i);
    }

    /// <summary>The stretch of a line between two distances along it, ends included, with its heights.</summary>
    internal static (Vector2[] Path, float[] Levels) Slice(Vector2[] points, float[] heights, float[] along, float from, float to)
    {
        var path = new List<Vector2>();
        var levels = new List<float>();
        var (start, startHeight, _) = At(points, heights, along, from);
        path.Add(start);
        levels.Add(startHeight);
        for (int i = 0; i < points.Length; i++)
        {
            if (along[i] <= from || along[i] >= to) continue;
            path.Add(points[i]);
            levels.Add(heights[i]);
        }
        var (end, endHeight, _) = At(points, heights, along, to);
        path.Add(end);
        levels.Add(endHeight);
        return (path.ToArray(), levels.ToArray());
    }

    /// <summary>How far a point stands from the nearest piece of a polyline.</summary>
    internal static float DistanceToLine(Vector2 point, IReadOnlyList<Vector2> line)
    {
        if (line.Count == 0) return float.MaxValue;
        if (line.Count == 1) return Vector2.Distance(point, line[0]);
        float best = float.MaxValue;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            Vector2 a = line[i], b = line[i + 1], ab = b - a;
            float length2 = ab.LengthSquared();
            float t = length2 <= 1e-9f ? 0f : Math.Clamp(Vector2.Dot(point - a, ab) / length2, 0f, 1f);
            best = MathF.Min(best, Vector2.Distance(point, a + ab * t));
        }
        return best;
    }
}
