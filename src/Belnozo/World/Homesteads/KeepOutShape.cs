using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>
/// A keep-out footprint and the one question every type of one is asked: how far is this square from it.
/// <para>
/// Every type has a <see cref="Bounds"/> — the box the *layout* check overlaps.
/// </para>
/// </summary>
public sealed class KeepOutShape
{
    private readonly Vector2[] _points;

    private KeepOutShape(KeepOutKind type, SquareBox bounds)
    {
        Type = type;
        Bounds = bounds;
        _points = [];
    }

    private KeepOutShape(KeepOutKind type, Vector2[] points, double halfWidth)
    {
        Type = type;
        _points = points;
        // A negative half-width is treated as zero, so a stroke never shrinks below its
        // centreline.
        HalfWidth = Math.Max(0, halfWidth);
        double a = double.PositiveInfinity, b = double.PositiveInfinity,
            c = double.NegativeInfinity, d = double.NegativeInfinity;
        foreach (Vector2 point in points)
        {
            a = Math.Min(a, point.X); b = Math.Min(b, point.Y);
            c = Math.Max(c, point.X); d = Math.Max(d, point.Y);
        }
        double growth = type == KeepOutKind.Stroke ? HalfWidth : 0;
        // No points gives an inverted box, min above max, so any overlap test against it fails.
        Bounds = points.Length == 0 ? new(0, 0, -1, -1) : new(a - growth, b - growth, c + growth, d + growth);

        // Grouping the vertices of a stroke into runs whose bounding box is kept lets the rest of a run be skipped
        // outright when the box alone is already no better than the best found.
        if (type == KeepOutKind.Stroke && points.Length > RunLength + 1)
        {
            // Runs share their end vertex so every segment lies wholly in one run: 25 points are
            // 24 segments, which make 2 runs of 12.
            int runs = ((points.Length - 1) + RunLength - 1) / RunLength;
            _runMinX = new double[runs]; _runMinZ = new double[runs];
            _runMaxX = new double[runs]; _runMaxZ = new double[runs];
            for (int run = 0; run < runs; run++)
            {
                double minX = double.PositiveInfinity, minZ = double.PositiveInfinity,
                    maxX = double.NegativeInfinity, maxZ = double.NegativeInfinity;
                // The last vertex of a run is also the first of the next, so the box covers the
                // run's final segment.
                int first = run * RunLength, last = Math.Min(points.Length - 1, first + RunLength);
                for (int index = first; index <= last; index++)
                {
                    minX = Math.Min(minX, points[index].X); minZ = Math.Min(minZ, points[index].Y);
                    maxX = Math.Max(maxX, points[index].X); maxZ = Math.Max(maxZ, points[index].Y);
                }
                _runMinX[run] = minX; _runMinZ[run] = minZ; _runMaxX[run] = maxX; _runMaxZ[run] = maxZ;
            }
        }
    }

    /// <summary>Vertices per run of a stroke — see the grouping in <see cref="KeepOutShape(KeepOutKind, Vector2[], double)"/>.</summary>
    private const int RunLength = 12;
    /// <summary>
    /// These stay empty unless the stroke has more than 13 points, which sends GapToStroke down the
    /// plain per-segment path.
    /// </summary>
    private readonly double[] _runMinX = [], _runMinZ = [], _runMaxX = [], _runMaxZ = [];

    public KeepOutKind Type { get; }
    public SquareBox Bounds { get; }
    public double CentreX { get; private init; }
    public double CentreZ { get; private init; }
    public double Radius { get; private init; }
    public double HalfWidth { get; }

    /// <summary>The centreline or outline, where the type has one — empty otherwise.</summary>
    public IReadOnlyList<Vector2> Points => _points;

    /// <summary>
    /// A disc never counts as empty; a zero radius still leaves its centre point.
    /// </summary>
    public bool IsEmpty => Type switch
    {
        KeepOutKind.Stroke or KeepOutKind.Polygon => _points.Length == 0,
        KeepOutKind.Rect => Bounds.MaxX < Bounds.MinX,
        _ => false,
    };

    public static KeepOutShape Rect(SquareBox box) => new(KeepOutKind.Rect, box);
    public static KeepOutShape Rect(RectI rect) => new(KeepOutKind.Rect, SquareBox.OfRect(rect));

    public static KeepOutShape Disc(double centreX, double centreZ, double radius)
    {
        double r = Math.Max(0, radius);
        return new(KeepOutKind.Disc, new(centreX - r, centreZ - r, centreX + r, centreZ + r))
        {
            CentreX = centreX, CentreZ = centreZ, Radius = r,
        };
    }

    /// <summary>
    /// A banded path — the centreline given, and how far each side of every segment the area reaches.
    /// <para>
    /// Its <see cref="Bounds"/> are the centreline's box expanded by the half-width.
    /// </para>
    /// </summary>
    public static KeepOutShape Stroke(IReadOnlyList<Vector2> points, double halfWidth) =>
        new(KeepOutKind.Stroke, [.. points], halfWidth);

    /// <summary>A closed path as the area it bounds, its boundary included.</summary>
    public static KeepOutShape Polygon(IReadOnlyList<Vector2> points) => new(KeepOutKind.Polygon, [.. points], 0);

    /// <summary>
    /// How close <paramref name="square"/> comes to this footprint, as distance between their actual surfaces — zero or
    /// less is touching or overlapping.
    /// </summary>
    public double Gap(SquareBox square) => Type switch
    {
        KeepOutKind.Rect => IsEmpty ? double.PositiveInfinity : SquareGeometry.Gap(square, Bounds),
        KeepOutKind.Disc => SquareGeometry.GapDisc(square, CentreX, CentreZ, Radius),
        KeepOutKind.Polygon => SquareGeometry.GapPolygon(square, _points),
        _ => GapToStroke(square),
    };

    /// <summary>
    /// A rectangle only intrudes by overlapping its interior, so a square sharing just an edge does
    /// not; the other types count touching as intruding.
    /// </summary>
    public bool Intrudes(SquareBox square) => Type == KeepOutKind.Rect
        ? !IsEmpty && SquareGeometry.OverlapsInterior(square, Bounds)
        : Gap(square) <= 0;

    /// <summary>
    /// The gap to the band reaching <see cref="HalfWidth"/> either side of the centreline, skipping every run whose box
    /// is already no closer than the best found.
    /// </summary>
    private double GapToStroke(SquareBox square)
    {
        if (_points.Length == 0) return double.PositiveInfinity;
        // One point is a disc of the half-width, clamped so overlap reads as zero rather than
        // negative.
        if (_points.Length == 1) return Math.Max(0,
            SquareGeometry.GapPoint(square, _points[0].X, _points[0].Y) - HalfWidth);
        if (_runMinX.Length == 0)
            return SquareGeometry.GapStroke(square, _points, HalfWidth);

        double best = double.PositiveInfinity;
        for (int run = 0; run < _runMinX.Length; run++)
        {
            SquareBox box = new(_runMinX[run], _runMinZ[run], _runMaxX[run], _runMaxZ[run]);
            // The run box holds only the centreline, so its gap never exceeds that of any segment
            // in it; a box no nearer than the best cannot hold a better segment.
            if (SquareGeometry.Gap(square, box) >= best) continue;
            int first = run * RunLength, last = Math.Min(_points.Length - 1, first + RunLength);
            // The loop stops before last because each segment runs from index to index + 1.
            for (int index = first; index < last; index++)
            {
                best = Math.Min(best, SquareGeometry.GapSegment(square, _points[index].X, _points[index].Y,
                    _points[index + 1].X, _points[index + 1].Y));
                // Once the centreline touches, the band already overlaps, so no later run can give
                // a smaller answer.
                if (best <= 0) return 0;
            }
        }
        // The half-width is taken off only at the end, because the pruning compares raw centreline
        // gaps.
        return Math.Max(0, best - HalfWidth);
    }

    /// <summary>
    /// The gap and the two points it is measured between — where the shape is nearest the square and where the square
    /// is nearest the shape.
    /// </summary>
    public Contact Nearest(SquareBox square)
    {
        switch (Type)
        {
            case KeepOutKind.Rect:
                return IsEmpty ? new(double.PositiveInfinity, default, default) : BoxToBox(square, Bounds);

            case KeepOutKind.Disc:
                // The nearest point of a box to a point is that point clamped to it; a clamp within the radius means
                // the two touch.
                Vector2 towards = ClampToBox(square, CentreX, CentreZ);
                double dx = towards.X - CentreX, dz = towards.Y - CentreZ, length = Math.Sqrt(dx * dx + dz * dz);
                // Both points are the clamp, because a clamp inside the disc already lies on the
                // square and in the shape.
                if (length <= Radius) return new(0, towards, towards);
                // Scaling the offset to the radius puts the shape's point on the circle, along the
                // line to the square.
                double scale = Radius / length;
                return new(length - Radius, new((float)(CentreX + dx * scale), (float)(CentreZ + dz * scale)), towards);

            case KeepOutKind.Polygon:
                return NearestToPolygon(square);

            default:
                return NearestToStroke(square);
        }
    }

    private Contact NearestToPolygon(SquareBox square)
    {
        if (_points.Length == 0) return new(double.PositiveInfinity, default, default);
        // Fewer than three points bound no area, so they are measured as an open path of zero
        // width.
        if (_points.Length < 3) return NearestAlong(square, false, 0);

        // A square corner inside the outline means the two overlap. An outline lying wholly inside
        // the square has no corner inside it and goes on to the edge check, where its segments
        // meet the box at zero.
        foreach ((double x, double z) in Corners(square))
            if (SquareGeometry.Inside(_points, x, z))
            {
                Vector2 point = new((float)x, (float)z);
                return new(0, point, point);
            }
        return NearestAlong(square, true, 0);
    }

    private Contact NearestToStroke(SquareBox square)
    {
        if (_points.Length == 0) return new(double.PositiveInfinity, default, default);
        return NearestAlong(square, false, HalfWidth);
    }

    /// <summary>
    /// The nearest contact between this square and the shape's point or segments, reduced by
    /// <paramref name="halfWidth"/> to the surface of the band (see <see cref="NearestToStroke"/>).
    /// </summary>
    private Contact NearestAlong(SquareBox square, bool closed, double halfWidth)
    {
        double best = double.PositiveInfinity;
        Vector2 onShape = default, onSquare = default;
        // One point gives no segments, so it is measured alone; for longer paths the segment loop
        // below finds the nearest.
        if (_points.Length == 1)
        {
            Vector2 towards = ClampToBox(square, _points[0].X, _points[0].Y);
            best = Vector2.Distance(_points[0], towards);
            onShape = _points[0];
            onSquare = towards;
        }

        // A closed outline adds the edge back from the last vertex to the first through the modulo
        // below.
        int pieces = closed ? _points.Length : _points.Length - 1;
        for (int piece = 0; piece < pieces; piece++)
        {
            Vector2 a = _points[piece], b = _points[(piece + 1) % _points.Length];
            Contact contact = SegmentToBox(square, a, b);
            if (contact.Gap < best)
            {
                best = contact.Gap; onShape = contact.OnShape; onSquare = contact.OnSquare;
                if (best <= 0) break;
            }
        }

        // Within the half-width the square touches the band, so both points are placed on the
        // square.
        if (best <= halfWidth) return new(0, onSquare, onSquare);
        if (halfWidth <= 0) return new(best, onShape, onSquare);

        // Shortened by the half-width, along the line the two were nearest each other on, so it still points the way
        // the square lies from the keep-out.
        Vector2 toward = Vector2.Normalize(onSquare - onShape);
        return new(best - halfWidth, onShape + toward * (float)halfWidth, onSquare);
    }

    /// <summary>The nearest points of two boxes, measured axis by axis.</summary>
    private static Contact BoxToBox(SquareBox a, SquareBox b)
    {
        (double ax, double bx, double gapX) = Separation(a.MinX, a.MaxX, b.MinX, b.MaxX);
        (double az, double bz, double gapZ) = Separation(a.MinZ, a.MaxZ, b.MinZ, b.MaxZ);
        return new(Math.Sqrt(gapX * gapX + gapZ * gapZ), new((float)bx, (float)bz), new((float)ax, (float)az));
    }

    /// <summary>
    /// The points on segment <c>ab</c> and the box nearest each other — where the segment enters the box if it meets
    /// it, otherwise the closest of its ends and the box's corners.
    /// </summary>
    private static Contact SegmentToBox(SquareBox box, Vector2 a, Vector2 b)
    {
        double t0 = 0, t1 = 1, dx = b.X - a.X, dz = b.Y - a.Y;
        // Clipping the segment to the box on both axes; a range left over means it crosses the
        // box, and t0 is where it enters.
        if (Slab(a.X, dx, box.MinX, box.MaxX, ref t0, ref t1) && Slab(a.Y, dz, box.MinZ, box.MaxZ, ref t0, ref t1))
        {
            Vector2 point = new((float)(a.X + dx * t0), (float)(a.Y + dz * t0));
            return new(0, point, point);
        }

        double best = double.PositiveInfinity;
        Vector2 onShape = default, onSquare = default;
        void Consider(Vector2 shapePoint, Vector2 squarePoint)
        {
            double distance = Vector2.Distance(shapePoint, squarePoint);
            if (distance >= best) return;
            best = distance; onShape = shapePoint; onSquare = squarePoint;
        }

        // Apart, the nearest pair involves an end of the segment or a corner of the box, so these
        // six candidates are enough.
        Consider(a, ClampToBox(box, a.X, a.Y));
        Consider(b, ClampToBox(box, b.X, b.Y));
        foreach ((double x, double z) in Corners(box))
            Consider(NearestOnSegment(new((float)x, (float)z), a, b), new((float)x, (float)z));

        return new(best, onShape, onSquare);
    }

    /// <summary>Whether the parameter range <c>[t0, t1]</c> still meets <c>[min, max]</c> along one axis, narrowing it if so.</summary>
    private static bool Slab(double from, double delta, double min, double max, ref double t0, ref double t1)
    {
        // A segment parallel to this axis meets the slab throughout or nowhere, depending only on
        // where it starts.
        if (delta == 0) return from >= min && from <= max;
        double first = (min - from) / delta, second = (max - from) / delta;
        if (first > second) (first, second) = (second, first);
        t0 = Math.Max(t0, first); t1 = Math.Min(t1, second);
        return t0 <= t1;
    }

    private static IEnumerable<(double X, double Z)> Corners(SquareBox box)
    {
        yield return (box.MinX, box.MinZ); yield return (box.MaxX, box.MinZ);
        yield return (box.MinX, box.MaxZ); yield return (box.MaxX, box.MaxZ);
    }

    private static Vector2 ClampToBox(SquareBox box, double x, double z) =>
        new((float)Math.Clamp(x, box.MinX, box.MaxX), (float)Math.Clamp(z, box.MinZ, box.MaxZ));

    private static Vector2 NearestOnSegment(Vector2 p, Vector2 a, Vector2 b)
    {
        Vector2 direction = b - a;
        float length = direction.LengthSquared();
        float t = length <= 0f ? 0 : Math.Clamp(Vector2.Dot(p - a, direction) / length, 0, 1);
        return a + direction * t;
    }

    /// <summary>
    /// The gap between two intervals and the points it is measured between.
    /// <para>
    /// Overlapping intervals gap by zero, measured at the middle of the span they share.
    /// </para>
    /// </summary>
    internal static (double AMin, double BMin, double Gap) Separation(double aMin, double aMax, double bMin, double bMax)
    {
        // Touching intervals, with aMax equal to bMin, give a gap of zero at the shared end.
        if (aMax <= bMin) return (aMax, bMin, bMin - aMax);
        if (bMax <= aMin) return (aMin, bMax, aMin - bMax);
        // For overlap, 0 to 4 against 2 to 6 shares 2 to 4, so both points fall at 3.
        double centre = (Math.Max(aMin, bMin) + Math.Min(aMax, bMax)) * 0.5;
        return (centre, centre, 0);
    }
}
