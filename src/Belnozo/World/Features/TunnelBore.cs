using System;
using System.Collections.Generic;
using System.Numerics;

namespace Belnozo.World.Features;

/// <summary>
/// A tunnel's centreline: its points and the floor height at each one, with the bore's bounds and
/// the torches along its walls.
/// </summary>
public sealed class TunnelBore
{
    private readonly Vector2[] _points;
    private readonly float[] _floors;
    /// <summary>
    /// This array is never decreasing. Length is its last entry.
    /// </summary>
    private readonly float[] _along; // along[i] = distance from points[0] to points[i]

    public IReadOnlyList<Vector2> Points => _points;
    public IReadOnlyList<float> Floors => _floors;
    public float Length => _along[^1];

    /// <summary>The first point of the centreline and its floor.</summary>
    public (Vector2 Point, float Floor) EntryPortal => (_points[0], _floors[0]);

    /// <summary>The last point of the centreline and its floor.</summary>
    public (Vector2 Point, float Floor) ExitPortal => (_points[^1], _floors[^1]);

    /// <summary>The direction of the first segment, from <see cref="EntryPortal"/> into the bore.</summary>
    public Vector2 EntryDirection => Vector2.Normalize(_points[1] - _points[0]);

    /// <summary>The direction of the last segment, out through <see cref="ExitPortal"/>.</summary>
    public Vector2 ExitDirection
    {
        get
        {
            // Taken from the last two points. If they coincide, Normalize yields NaN.
            var q = _points[^1] - _points[^2];
            return Vector2.Normalize(q);
        }
    }

    public RectI Bounds { get; }
    public IReadOnlyList<(int X, int Y, int Z, int Sign)> Torches { get; }

    /// <summary>Identifies this bore by its two end points.</summary>
    public string Key { get; }

    public TunnelBore(Vector2[] points, float[] floors)
    {
        // Two points are required so that EntryDirection and ExitDirection have a segment to use.
        if (points.Length < 2 || floors.Length != points.Length)
            throw new ArgumentException("a bore needs two or more points, each with a floor");
        _points = points;
        _floors = floors;
        _along = new float[points.Length];
        for (var i = 1; i < points.Length; i++)
            _along[i] = _along[i - 1] + Vector2.Distance(points[i - 1], points[i]);

        float lx = float.MaxValue, hx = float.MinValue, lz = float.MaxValue, hz = float.MinValue;
        foreach (var p in points) { lx = MathF.Min(lx, p.X); hx = MathF.Max(hx, p.X); lz = MathF.Min(lz, p.Y); hz = MathF.Max(hz, p.Y); }
        // The pad must cover both the wall reach (6 + 2 = 8) and the facade plus its tree band:
        // Radius(2) = sqrt(5² + 8.5²) ≈ 9.86, which gives 11. That makes the pad 11.
        var pad = Math.Max((int)MathF.Ceiling(TunnelFeature.WallClear) + 2, (int)MathF.Ceiling(TunnelFeature.PortalFrame.Radius(2)) + 1);
        Bounds = new RectI((int)MathF.Floor(lx) - pad, (int)MathF.Floor(lz) - pad, (int)MathF.Ceiling(hx) + pad, (int)MathF.Ceiling(hz) + pad);

        // Two bores with the same end points, to two decimals, share a key.
        Key = $"{points[0].X:0.##},{points[0].Y:0.##}>{points[^1].X:0.##},{points[^1].Y:0.##}";
        Torches = PlaceTorches();
    }

    /// <summary>Whether <paramref name="point"/> falls inside the bore — within the lining across, and
    /// past neither end.</summary>
    public bool Contains(Vector2 point) =>
        Nearest((int)MathF.Floor(point.X), (int)MathF.Floor(point.Y), out var across, out _, out _, out var beyond)
        && !beyond && MathF.Abs(across) <= TunnelFeature.WallClear - TunnelFeature.Lining;

    /// <summary>
    /// Whether a point is inside the bore: within the lining across, past neither end, and between the
    /// floor and one block over the arch's crown.
    /// </summary>
    public bool Holds(Vector3 point)
    {
        var wx = (int)MathF.Floor(point.X);
        var wz = (int)MathF.Floor(point.Z);
        if (!Bounds.Contains(wx, wz)) return false;
        if (!Nearest(wx, wz, out var across, out _, out var floorY, out var beyond) || beyond) return false;
        if (MathF.Abs(across) > TunnelFeature.WallClear - TunnelFeature.Lining) return false;
        var floor = (int)MathF.Round(floorY);
        // The top is inclusive at floor + ClearHeight + 1, which is the lining's first block above
        // the crown.
        return point.Y >= floor && point.Y <= floor + TunnelFeature.ClearHeight + 1;
    }

    /// <summary>The floor at arc length <paramref name="along"/>. Clamped to the ends' floors past
    /// either one.</summary>
    public float FloorAlong(float along)
    {
        for (var i = 0; i + 1 < _points.Length; i++)
            if (along <= _along[i + 1] || i + 2 >= _points.Length)
            {
                var span = _along[i + 1] - _along[i];
                // Coincident points give a zero span. t = 0 avoids dividing by it.
                var t = span < 1e-3f ? 0f : Math.Clamp((along - _along[i]) / span, 0f, 1f);
                return float.Lerp(_floors[i], _floors[i + 1], t);
            }
        return _floors[^1];
    }

    /// <summary>The centreline position at arc length <paramref name="along"/>. Clamped to the ends
    /// past either one.</summary>
    public Vector2 PointAlong(float along)
    {
        for (var i = 0; i + 1 < _points.Length; i++)
            if (along <= _along[i + 1] || i + 2 >= _points.Length)
            {
                var span = _along[i + 1] - _along[i];
                var t = span < 1e-3f ? 0f : Math.Clamp((along - _along[i]) / span, 0f, 1f);
                return Vector2.Lerp(_points[i], _points[i + 1], t);
            }
        return _points[^1];
    }

    /// <summary>
    /// The nearest centreline position to a world column's centre: the signed distance
    /// <paramref name="across"/>, the arc length <paramref name="along"/> and the floor there.
    /// <paramref name="beyond"/> is set when that position lies past either end of the centreline.
    /// False when no segment is near enough to the column.
    /// </summary>
    public bool Nearest(int wx, int wz, out float across, out float along, out float floorY, out bool beyond)
    {
        var c = new Vector2(wx + 0.5f, wz + 0.5f);
        across = float.MaxValue;
        along = 0f;
        floorY = 0f;
        beyond = false;

        // How far past a segment's box a column is still looked at.
        const float Slack = 7f;
        var found = false;
        var last = _points.Length - 2;
        for (var i = 0; i < _points.Length - 1; i++)
        {
            var a = _points[i];
            var b = _points[i + 1];
            if (
                c.X < MathF.Min(a.X, b.X) - Slack || c.X > MathF.Max(a.X, b.X) + Slack ||
                c.Y < MathF.Min(a.Y, b.Y) - Slack || c.Y > MathF.Max(a.Y, b.Y) + Slack) continue;
            var axis = b - a;
            var chord = axis.Length();
            // Zero-length segments are skipped. A bore made only of them is never found.
            if (chord < 1e-3f) continue;
            axis /= chord;
            var rel = c - a;
            var param = Vector2.Dot(rel, axis);
            var t = Math.Clamp(param, 0f, chord);
            var closest = a + axis * t;
            var d = Vector2.Distance(c, closest);
            // The strict comparison means that on ties the earlier segment wins.
            if (d >= MathF.Abs(across)) continue;
            // A positive value is to the right of the heading, matching perp in PlaceTorches. For
            // example, rel = (ahead.Y, -ahead.X) gives cross = 1.
            var cross = rel.X * axis.Y - rel.Y * axis.X;
            across = d * (cross < 0 ? -1f : 1f);
            along = _along[i] + t;
            floorY = float.Lerp(_floors[i], _floors[i + 1], t / chord);
            // Only the first and last segments can report beyond. Interior overshoot falls to a
            // neighbouring segment.
            beyond = (i == 0 && param < 0f) || (i == last && param > chord);
            found = true;
        }
        // When nothing is found, across reads 0, so callers must check the return value first.
        if (across == float.MaxValue) across = 0f;
        return found;
    }

    /// <summary>
    /// One torch on each wall about every <see cref="TunnelFeature.TorchSpacing"/> metres of centreline:
    /// in the column between the carriageway and the lining that sits beside the wall, as near along
    /// the bore to its point as can be found, <see cref="TunnelFeature.TorchHeight"/> blocks over that
    /// column's floor.
    /// </summary>
    private List<(int X, int Y, int Z, int Sign)> PlaceTorches()
    {
        var torches = new List<(int X, int Y, int Z, int Sign)>();
        var taken = new HashSet<(int, int)>();
        // At least one torch per side. For example, Length 45 gives count 5, step 9, and origins
        // at 4.5, 13.5 and so on.
        var count = Math.Max(1, (int)MathF.Ceiling(Length / TunnelFeature.TorchSpacing));
        var step = Length / count;

        for (var i = 0; i < count; i++)
        {
            var origin = step * (i + 0.5f);
            var p = PointAlong(origin);
            // The heading is taken over two metres around the origin, clamped at the ends, which
            // smooths the direction at bends.
            var ahead = PointAlong(MathF.Min(Length, origin + 1f)) - PointAlong(MathF.Max(0f, origin - 1f));
            if (ahead.LengthSquared() < 1e-6f) continue; // a degenerate bore segment has no heading
            ahead = Vector2.Normalize(ahead);

            for (var sign = -1; sign <= 1; sign += 2)
            {
                // signed perpendicular = 90° clockwise of the heading
                var perp = new Vector2(ahead.Y, -ahead.X) * sign;
                var guess = p + perp * TunnelFeature.HalfWidth;
                (int X, int Z)? pick = null;
                var bestAcross = float.MinValue;
                var bestAlong = float.MaxValue;
                // A 7×7 search around the guess. It keeps columns within 3 of the origin along the
                // bore.
                for (var dz = -3; dz <= 3; dz++)
                for (var dx = -3; dx <= 3; dx++)
                {
                    var sx = (int)MathF.Floor(guess.X) + dx;
                    var sz = (int)MathF.Floor(guess.Y) + dz;
                    if (!Nearest(sx, sz, out var beside, out var along, out _, out var past) || past) continue;
                    var ab = MathF.Abs(beside);
                    if (MathF.Sign(beside) != sign || ab > TunnelFeature.WallClear - TunnelFeature.Lining ||
                        ab <= TunnelFeature.CarriagewayHalfWidth || !BesideWall(sx, sz, sign)) continue;
                    var off = MathF.Abs(along - origin);
                    if (off > 3f) continue;
                    // The closest column along wins. Near-ties (0.01) go to the one farther
                    // across, which is nearer the wall.
                    if (off < bestAlong - 0.01f || (MathF.Abs(off - bestAlong) <= 0.01f && ab > bestAcross))
                    {
                        pick = (sx, sz);
                        bestAcross = ab;
                        bestAlong = off;
                    }
                }
                if (!pick.HasValue) continue;
                var (lx, lz) = pick.Value;
                // The taken set prevents two torches from occupying one column.
                if (!taken.Add((lx, lz))) continue; // two sides can land in one column
                Nearest(lx, lz, out _, out _, out var floor, out _);
                torches.Add((lx, (int)MathF.Round(floor) + TunnelFeature.TorchHeight, lz, sign));
            }
        }
        return torches;
    }

    /// <summary>Whether a neighbour of this column on the same side of the centreline is the lining.</summary>
    private bool BesideWall(int x, int z, int side)
    {
        ReadOnlySpan<(int X, int Z)> offsets = [(1, 0), (-1, 0), (0, 1), (0, -1)];
        foreach (var (dx, dz) in offsets)
        {
            if (!Nearest(x + dx, z + dz, out var across, out _, out _, out var beyond) || beyond) continue;
            if (MathF.Sign(across) != side) continue;
            var a = MathF.Abs(across);
            // The band from 4.5 to 6 is exactly the lining's columns.
            if (a > TunnelFeature.WallClear - TunnelFeature.Lining && a <= TunnelFeature.WallClear) return true;
        }
        return false;
    }
}
