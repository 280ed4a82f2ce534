using System.Numerics;

namespace Belnozo.Core.Intro;

/// <summary>
/// A road a driven body follows, measured along its length, with the helpers
/// that build and read such roads.
/// </summary>
public sealed class StoryRide
{
    private readonly List<Vector3> _points;
    private readonly List<float> _at;

    /// <summary>How far behind the body the wagon runs, in metres.</summary>
    public const float WagonGap = 7.2f;

    /// <summary>How far ahead and behind the road is read to find its heading.</summary>
    private const float Look = 3f;

    public StoryRide(IReadOnlyList<Vector3> route)
    {
        // An empty road would leave no point to clamp to, so it is refused here.
        if (route.Count == 0) throw new ArgumentException("a ride needs a road", nameof(route));
        _points = route.ToList();
        _at = [0f];
        // Distances are measured flat, so climbs do not lengthen the road: points (0,0,0) and
        // (3,5,4) lie 5 m apart.
        for (int i = 1; i < _points.Count; i++) _at.Add(_at[^1] + Flat(_points[i] - _points[i - 1]).Length());
    }

    public IReadOnlyList<Vector3> Route => _points;
    public float Length => _at[^1];

    /// <summary>How far the body has travelled along the road, end to end.</summary>
    public float Along { get; set; }

    private static Vector3 Flat(Vector3 v) => new(v.X, 0, v.Z);

    /// <summary>The point at a distance along the road; clamped at both ends.</summary>
    public Vector3 PointAt(float along)
    {
        along = Math.Clamp(along, 0f, Length);
        // An exact hit returns the stored point; otherwise the complement gives the index of the
        // first point further along, and the pose is lerped between it and the one before.
        int i = _at.BinarySearch(along);
        if (i >= 0) return _points[i];
        i = ~i;
        if (i <= 0) return _points[0];
        if (i >= _points.Count) return _points[^1];
        float span = _at[i] - _at[i - 1];
        // Repeated points make a zero span; taking the earlier point avoids dividing by zero.
        float f = span > 1e-5f ? (along - _at[i - 1]) / span : 0f;
        return Vector3.Lerp(_points[i - 1], _points[i], f);
    }

    /// <summary>A point on the road and the heading to face there, read from the
    /// road itself. Pitch is the road's own grade between the points read ahead
    /// and behind, clamped to a small angle.</summary>
    public (Vector3 Point, float Yaw, float Pitch) PoseAt(float along)
    {
        Vector3 point = PointAt(along);
        Vector3 ahead = PointAt(along + Look);
        Vector3 behind = PointAt(along - Look);
        Vector3 d = Flat(ahead - behind);
        // Yaw is measured from +X towards +Z; a road too short to read a heading faces 0.
        float yaw = d.LengthSquared() > 1e-6f ? MathF.Atan2(d.Z, d.X) : 0f;
        float pitch = d.Length() > 1e-3f
            ? Math.Clamp(MathF.Atan2(ahead.Y - behind.Y, d.Length()), -0.3f, 0.3f)
            : 0f;
        return (point, yaw, pitch);
    }

    /// <summary>The pose at the body's place along the road.</summary>
    public (Vector3 Feet, float Facing, float Pitch) Car => PoseAt(Along);

    /// <summary>The wagon's pose, a hitch behind.</summary>
    public (Vector3 Feet, float Facing, float Pitch) Wagon => PoseAt(Along - WagonGap);

    /// <summary>A way laid on terrain: the corners rounded by two passes of
    /// Chaikin's rounding, points set <paramref name="step"/> metres apart on the
    /// ground, and each height eased to the mean of its neighbours within
    /// <paramref name="ease"/> points.</summary>
    public static List<Vector3> Smooth(IReadOnlyList<Vector3> line, Func<float, float, float, float> ground,
        float step = 1f, int ease = 5)
    {
        if (line.Count < 2) return line.ToList();
        var pts = new List<Vector3>(line);
        // Each pass keeps both ends and replaces every segment with points a quarter and three
        // quarters along it, so 3 points become 6 and then 12.
        for (int pass = 0; pass < 2; pass++)
        {
            var more = new List<Vector3> { pts[0] };
            for (int i = 0; i + 1 < pts.Count; i++)
            {
                more.Add(Vector3.Lerp(pts[i], pts[i + 1], 0.25f));
                more.Add(Vector3.Lerp(pts[i], pts[i + 1], 0.75f));
            }
            more.Add(pts[^1]);
            pts = more;
        }
        // The ground is asked with the previous height as a hint, so each point settles near the
        // last one.
        var rounded = new List<Vector3> { pts[0] with { Y = ground(pts[0].X, pts[0].Z, pts[0].Y) } };
        float carry = 0f;
        for (int i = 0; i + 1 < pts.Count; i++)
        {
            var a = pts[i]; var b = pts[i + 1];
            float span = Flat(b - a).Length();
            // The carry holds the distance already walked past the last point, so spacing stays at
            // one step across corners: with step 1 and a 2.4 m segment, the next segment starts
            // 0.6 m in.
            for (float d = step - carry; d <= span; d += step)
            {
                var p = Vector3.Lerp(a, b, d / span);
                rounded.Add(p with { Y = ground(p.X, p.Z, rounded[^1].Y) });
            }
            // A zero-length segment leaves the carry untouched instead of taking a modulo of
            // nothing.
            carry = span <= 0 ? carry : (carry + span) % step;
        }
        var levelled = new List<Vector3>(rounded.Count);
        for (int i = 0; i < rounded.Count; i++)
        {
            float sum = 0f;
            int n = 0;
            // The window shrinks at the ends, so the first point averages only itself and the next
            // five.
            for (int j = Math.Max(0, i - ease); j <= Math.Min(rounded.Count - 1, i + ease); j++)
            {
                sum += rounded[j].Y;
                n++;
            }
            levelled.Add(rounded[i] with { Y = sum / n });
        }
        return levelled;
    }

    /// <summary>
    /// A way walked ahead from a point along a heading, a step at a time: each
    /// step tries the current heading, then veers wider to either side, skipping
    /// wet ground and climbs steeper than <paramref name="climb"/>. The way ends
    /// where no step can be taken or the length is walked.
    /// </summary>
    public static List<Vector3> WayOn(Vector3 from, Vector3 heading, float length, Func<float, float, float, float> ground,
        Func<float, float, bool> wet, float step = 2f, float climb = 2.2f)
    {
        var way = new List<Vector3> { from };
        var flat = new Vector3(heading.X, 0, heading.Z);
        if (flat.LengthSquared() < 1e-6f) return way;
        float tried = MathF.Atan2(flat.Z, flat.X), asked = tried;
        var point = from;
        for (float walked = 0f; walked < length; walked += step)
        {
            Vector3? chosen = null;
            foreach (float veer in new[] { 0f, 0.2f, -0.2f, 0.4f, -0.4f, 0.65f, -0.65f, 1.05f, -1.05f })
            {
                // Each veer is laid on the heading last taken, pulled a quarter of the way back
                // toward the original heading, so the way bends but drifts back on course.
                float a = asked + veer + (tried - asked) * 0.25f;
                float x = point.X + MathF.Cos(a) * step, z = point.Z + MathF.Sin(a) * step;
                if (wet(x, z)) continue;
                float y = ground(x, z, point.Y);
                // Height change is measured per step, so with a 2 m step a 2.2 m rise is the
                // steepest allowed.
                if (MathF.Abs(y - point.Y) > climb) continue;
                chosen = new(x, y, z);
                // The heading taken becomes the base for the next step.
                asked = a;
                break;
            }
            if (chosen is null) break;
            way.Add(chosen.Value);
            point = chosen.Value;
        }
        return way;
    }

    /// <summary>Metres along a flat route.</summary>
    public static float LengthOf(IReadOnlyList<Vector2> line)
    {
        float total = 0f;
        for (int i = 0; i + 1 < line.Count; i++) total += Vector2.Distance(line[i], line[i + 1]);
        return total;
    }

    /// <summary>Where a flat route runs nearest a flat place: how far along it,
    /// how far off it, and the ground under that point.</summary>
    public static (float Along, float Off, float Ground) NearestOn(IReadOnlyList<Vector2> line,
        IReadOnlyList<float> heights, Vector2 place)
    {
        float best = float.PositiveInfinity, along = 0f, gy = heights.Count > 0 ? heights[0] : 0f, walked = 0f;
        for (int i = 0; i + 1 < line.Count; i++)
        {
            var seg = line[i + 1] - line[i];
            float len = seg.LengthSquared(), here = MathF.Sqrt(len);
            // Place is projected onto the segment and clamped to it, so the nearest point never
            // lies past either end; a zero-length segment uses its start.
            float t = len < 1e-6f ? 0f : Math.Clamp(Vector2.Dot(place - line[i], seg) / len, 0f, 1f);
            float off = Vector2.Distance(place, line[i] + seg * t);
            // Heights must match the line point for point; only strictly nearer segments win, so a
            // tie keeps the earlier one.
            if (off < best) { best = off; along = walked + here * t; gy = float.Lerp(heights[i], heights[i + 1], t); }
            walked += here;
        }
        return (along, best, gy);
    }

    /// <summary>A stretch of a flat road from a distance along it, in a direction,
    /// for a length, clamped to the road's ends - each point one block above the
    /// road's ground rounded to a whole block.</summary>
    public static List<Vector3> RoadStretch(IReadOnlyList<Vector2> line, IReadOnlyList<float> heights,
        float from, int direction, float length)
    {
        var along = new float[line.Count];
        for (int i = 1; i < line.Count; i++) along[i] = along[i - 1] + Vector2.Distance(line[i - 1], line[i]);
        Vector3 At(float s)
        {
            s = Math.Clamp(s, 0, along[^1]);
            int i = 0;
            while (i + 2 < line.Count && along[i + 1] < s) i++;
            float span = MathF.Max(1e-4f, along[i + 1] - along[i]);
            float f = Math.Clamp((s - along[i]) / span, 0, 1);
            var p = Vector2.Lerp(line[i], line[i + 1], f);
            // The height is rounded to a whole block then raised one, so stops sit on top of the
            // road surface.
            return new(p.X, MathF.Round(float.Lerp(heights[i], heights[i + 1], f)) + 1f, p.Y);
        }
        float end = Math.Clamp(from + direction * length, 0, along[^1]);
        var stops = new List<Vector3> { At(from) };
        if (direction > 0)
        {
            // Only interior corners strictly between the start and end become stops; the ends are
            // added on their own.
            for (int i = 0; i < line.Count; i++) if (along[i] > from && along[i] < end) stops.Add(At(along[i]));
        }
        else
        {
            for (int i = line.Count - 1; i >= 0; i--) if (along[i] < from && along[i] > end) stops.Add(At(along[i]));
        }
        stops.Add(At(end));
        return stops;
    }
}
