using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>
/// An axis-aligned spatial footprint in metres, half-open: the right and bottom edges belong
/// to the next square, so squares tiling a grid touch without double-counting their shared
/// boundary.
/// </summary>
/// <param name="MinX">The left edge.</param>
/// <param name="MinZ">The top edge.</param>
/// <param name="MaxX">The left edge of whatever lies beyond the right edge.</param>
/// <param name="MaxZ">The top edge of whatever lies beyond the bottom edge.</param>
public readonly record struct SquareBox(double MinX, double MinZ, double MaxX, double MaxZ)
{
    public double Width => MaxX - MinX;
    public double Depth => MaxZ - MinZ;
    /// <summary>
    /// Because the box is half-open, a square at 0 with span 5 has its centre at 2.5, while Centre
    /// on the key gives cell 2.
    /// </summary>
    public double CentreX => (MinX + MaxX) * 0.5;
    public double CentreZ => (MinZ + MaxZ) * 0.5;

    /// <summary>A square of <paramref name="span"/> metres whose left and top edges are at the
    /// given cell coordinates, edges on the grid's own lines.</summary>
    /// <param name="minX">The left edge's X, as a cell coordinate, in cells.</param>
    /// <param name="minZ">The top edge's Z, as a cell coordinate, in cells.</param>
    /// <param name="span">The square's side, in cells.</param>
    public static SquareBox OfSquare(int minX, int minZ, int span) =>
        new(minX, minZ, minX + (double)span, minZ + (double)span);

    /// <summary>A footprint covering exactly the cells of <paramref name="rect"/>.</summary>
    /// <param name="rect">The rect, in cells.</param>
    public static SquareBox OfRect(RectI rect) =>
        new(rect.MinX, rect.MinZ, rect.MaxX + 1d, rect.MaxZ + 1d);

    /// <summary><paramref name="by"/> metres further out on every side. Gaps are measured
    /// between footprints, so grow one of them by the margin rather than working out, at each
    /// offer, what two squares either side of a rule are.</summary>
    /// <param name="by">The width of the band added to every side, in metres.</param>
    public SquareBox Grown(double by) => new(MinX - by, MinZ - by, MaxX + by, MaxZ + by);
}

/// <summary>
/// A square, keyed by its left and top edges in whole cells.
/// </summary>
/// <param name="MinX">The left edge, in cells.</param>
/// <param name="MinZ">The top edge, in cells.</param>
public readonly record struct SquareKey(int MinX, int MinZ)
{
    /// <summary>The square as a <see cref="SquareBox"/>, <paramref name="span"/> metres a
    /// side.</summary>
    /// <param name="span">The square's side, in cells.</param>
    public SquareBox Box(int span) => SquareBox.OfSquare(MinX, MinZ, span);

    /// <summary>The square as a <see cref="RectI"/> of absolute cells.</summary>
    /// <param name="span">The square's side, in cells.</param>
    public RectI Rect(int span) =>
        new(MinX, MinZ, MinX + span - 1, MinZ + span - 1);

    /// <summary>The square's centre cell.</summary>
    /// <param name="span">The square's side, in cells.</param>
    public (int X, int Z) Centre(int span) => (MinX + span / 2, MinZ + span / 2);

    /// <summary>Whether both edges are on the snap grid, so a square rests on a picked or
    /// spilling site rather than straddling it.</summary>
    /// <param name="snap">The alignment in cells.</param>
    public bool OnGrid(int snap) =>
        SquareGeometry.OnGrid(MinX, snap) && SquareGeometry.OnGrid(MinZ, snap);
}

/// <summary>
/// The geometry of square placement, on the integer grid that everything else shares. Gaps are
/// exact: a square offers potential at whole cells only if its gap, the Euclidean distance
/// between its footprint and every neighbour's, is at least the gap rule, and the gap is
/// compared as real metres. <c>Floor(gap)</c> is the cell distance the browser reports and the
/// rule-violating fraction is what bronzes, but both are derived for display, after the
/// decision.
/// </summary>
public static class SquareGeometry
{
    /// <summary>The rule itself: whether a gap is wide enough. The floored cell distance is
    /// derived for the browser and the bronze, after the decision.</summary>
    /// <param name="gap">The gap, in metres.</param>
    /// <param name="margin">The margin, in metres.</param>
    public static bool Passes(double gap, double margin) => gap >= margin;

    /// <summary>The reported gap: <c>Floor</c> of it above zero, and <c>0</c> for squares that
    /// touch or overlap. Derived for display, after the rule.</summary>
    /// <param name="gap">The gap, in metres.</param>
    public static int Reported(double gap) => gap <= 0 ? 0 : (int)Math.Floor(gap);

    /// <summary>The Euclidean distance between two footprints: zero when they touch or
    /// overlap, the metres separating them otherwise.</summary>
    /// <param name="a">The first box.</param>
    /// <param name="b">The second box.</param>
    public static double Gap(SquareBox a, SquareBox b)
    {
        // Only one of the two differences can be positive; when the boxes overlap on this axis
        // both are at most zero, and the clamp gives 0.
        var dx = Math.Max(0, Math.Max(a.MinX - b.MaxX, b.MinX - a.MaxX));
        // Boxes that are only diagonally apart get a Euclidean gap. For example, dx 3 and dz 4
        // give 5.
        var dz = Math.Max(0, Math.Max(a.MinZ - b.MaxZ, b.MinZ - a.MaxZ));
        return Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>Whether two footprints share area. They may still be tangent, which the host's
    /// overlap invariant allows; this asks about real overlap only.</summary>
    /// <param name="a">The first box.</param>
    /// <param name="b">The second box.</param>
    public static bool OverlapsInterior(SquareBox a, SquareBox b) =>
        a.MinX < b.MaxX && a.MaxX > b.MinX && a.MinZ < b.MaxZ && a.MaxZ > b.MinZ;

    /// <summary>The distance from a point to a box: zero inside it.</summary>
    /// <param name="box">The box.</param>
    /// <param name="x">The point's X.</param>
    /// <param name="z">The point's Z.</param>
    public static double GapPoint(SquareBox box, double x, double z)
    {
        var dx = Math.Max(0, Math.Max(box.MinX - x, x - box.MaxX));
        var dz = Math.Max(0, Math.Max(box.MinZ - z, z - box.MaxZ));
        return Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>The distance from a rune's footprint, a disc of <paramref name="radius"/>
    /// metres, to the square, so a rune laid against a building is not a rune inside it.</summary>
    /// <param name="box">The box.</param>
    /// <param name="centreX">The disc's centre X.</param>
    /// <param name="centreZ">The disc's centre Z.</param>
    /// <param name="radius">The disc's radius, in metres.</param>
    public static double GapDisc(SquareBox box, double centreX, double centreZ, double radius) =>
        Math.Max(0d, GapPoint(box, centreX, centreZ) - Math.Max(0, radius));

    /// <summary>The distance from a segment to a box, the shortest over the end points and the
    /// four corners. A segment crossing the box is zero.</summary>
    /// <param name="box">The box.</param>
    /// <param name="ax">The segment's start X.</param>
    /// <param name="az">The segment's start Z.</param>
    /// <param name="bx">The segment's end X.</param>
    /// <param name="bz">The segment's end Z.</param>
    public static double GapSegment(SquareBox box, double ax, double az, double bx, double bz)
    {
        // The corner and end-point minimum below misses segments that cross the box, so a crossing
        // has to be caught first.
        if (SegmentTouchesBox(box, ax, az, bx, bz))
            return 0;
        return Math.Min(
            Math.Min(
                Math.Min(Math.Min(GapPoint(box, ax, az), GapPoint(box, bx, bz)),
                    PointToSegment(box.MinX, box.MinZ, ax, az, bx, bz)),
                PointToSegment(box.MaxX, box.MinZ, ax, az, bx, bz)),
            Math.Min(
                PointToSegment(box.MinX, box.MaxZ, ax, az, bx, bz),
                PointToSegment(box.MaxX, box.MaxZ, ax, az, bx, bz)));
    }

    /// <summary>The distance from a stroke's footprint to the square: the distance to the
    /// stroke's centre line, less the half trace width.</summary>
    /// <param name="box">The box.</param>
    /// <param name="points">The points, in world space.</param>
    /// <param name="halfWidth">The stroke's half width, in metres.</param>
    public static double GapStroke(SquareBox box, IReadOnlyList<Vector2> points, double halfWidth)
    {
        if (points.Count == 0)
            return double.PositiveInfinity;
        var best = double.PositiveInfinity;
        // A single point has no segment, so it is measured as a point; the loop below does not run
        // for it.
        if (points.Count == 1)
            best = GapPoint(box, points[0].X, points[0].Y);
        for (var i = 0; i + 1 < points.Count; i++)
        {
            best = Math.Min(
                best,
                GapSegment(box, points[i].X, points[i].Y, points[i + 1].X, points[i + 1].Y)
            );
            // A stroke that touches the box can get no closer, so the scan stops early.
            if (best <= 0)
                return 0;
        }
        // The half width is taken off only after the minimum over the whole centre line. A centre
        // line 3 metres away with half width 1 gives 2.
        return Math.Max(0, best - Math.Max(0, halfWidth));
    }

    /// <summary>The distance from a polygon to the square: zero when they overlap. The
    /// overlap case is the floor's — a square over a floored part of the ground — and the edge
    /// case is the distance between the two boundaries, the four corners included.</summary>
    /// <param name="box">The box.</param>
    /// <param name="polygon">The polygon's footprint, the points in world space.</param>
    public static double GapPolygon(SquareBox box, IReadOnlyList<Vector2> polygon)
    {
        if (polygon.Count == 0)
            return double.PositiveInfinity;
        // One or two points form no area, so they are measured as a line of zero width.
        if (polygon.Count < 3)
            return GapStroke(box, polygon, 0);
        // A box with a corner inside the polygon overlaps it. A box that holds the whole polygon
        // has no corner inside, and is caught instead because its edges reach the box with zero
        // gap.
        if (
            Inside(polygon, box.MinX, box.MinZ)
            || Inside(polygon, box.MaxX, box.MinZ)
            || Inside(polygon, box.MinX, box.MaxZ)
            || Inside(polygon, box.MaxX, box.MaxZ)
        )
            return 0;
        var best = double.PositiveInfinity;
        for (var i = 0; i < polygon.Count; i++)
        {
            var a = polygon[i];
            // The modulo closes the ring, pairing the last point with the first.
            var b = polygon[(i + 1) % polygon.Count];
            best = Math.Min(best, GapSegment(box, a.X, a.Y, b.X, b.Y));
            if (best <= 0)
                return 0;
        }
        return best;
    }

    /// <summary>Whether a point is inside a polygon, the even-odd rule, reading the polygon's
    /// footprint in the plane.</summary>
    /// <param name="polygon">The polygon's footprint, the points in world space.</param>
    /// <param name="x">The point's X.</param>
    /// <param name="z">The point's Z.</param>
    public static bool Inside(IReadOnlyList<Vector2> polygon, double x, double z)
    {
        var inside = false;
        for (var a = 0; a < polygon.Count; a++)
        {
            var b = (a + polygon.Count - 1) % polygon.Count;
            var ax = polygon[a].X;
            var az = polygon[a].Y;
            var bx = polygon[b].X;
            var bz = polygon[b].Y;
            // The strict comparisons on z mean an edge counts only when it straddles the point's
            // line. A horizontal edge never counts, so bz - az is never zero at the division.
            if ((az > z) != (bz > z) && x < (bx - ax) * (z - az) / (bz - az) + ax)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>The distance from a point to a segment, the foot clamped onto the
    /// segment.</summary>
    /// <param name="px">The point's X.</param>
    /// <param name="pz">The point's Z.</param>
    /// <param name="ax">The segment's start X.</param>
    /// <param name="az">The segment's start Z.</param>
    /// <param name="bx">The segment's end X.</param>
    /// <param name="bz">The segment's end Z.</param>
    public static double PointToSegment(
        double px,
        double pz,
        double ax,
        double az,
        double bx,
        double bz
    )
    {
        var dx = bx - ax;
        var dz = bz - az;
        var lengthSq = dx * dx + dz * dz;
        var t =
            lengthSq <= 0 ? 0 : Math.Clamp(((px - ax) * dx + (pz - az) * dz) / lengthSq, 0, 1);
        var ex = ax + t * dx - px;
        var ez = az + t * dz - pz;
        return Math.Sqrt(ex * ex + ez * ez);
    }

    /// <summary>Whether a segment reaches a box, by the slab test on both axes.</summary>
    /// <param name="box">The box.</param>
    /// <param name="ax">The segment's start X.</param>
    /// <param name="az">The segment's start Z.</param>
    /// <param name="bx">The segment's end X.</param>
    /// <param name="bz">The segment's end Z.</param>
    public static bool SegmentTouchesBox(
        SquareBox box,
        double ax,
        double az,
        double bx,
        double bz
    )
    {
        double t0 = 0,
            t1 = 1;
        var dx = bx - ax;
        var dz = bz - az;
        return Slab(ax, dx, box.MinX, box.MaxX, ref t0, ref t1)
            && Slab(az, dz, box.MinZ, box.MaxZ, ref t0, ref t1);
    }

    /// <summary>One axis of the slab test: the parameters at which a segment lies between one
    /// pair of planes, narrowed into the interval already found.</summary>
    /// <param name="from">The segment's start, on this axis.</param>
    /// <param name="delta">The segment's extent, on this axis.</param>
    /// <param name="min">The slab's lower plane.</param>
    /// <param name="max">The slab's upper plane.</param>
    /// <param name="t0">The interval's start, shared with the other axis.</param>
    /// <param name="t1">The interval's end, shared with the other axis.</param>
    private static bool Slab(double from, double delta, double min, double max, ref double t0, ref double t1)
    {
        if (delta == 0)
            return from >= min && from <= max;
        var a = (min - from) / delta;
        var b = (max - from) / delta;
        // A negative delta gives the entering plane the larger parameter, so the two are swapped.
        if (a > b)
            (a, b) = (b, a);
        t0 = Math.Max(t0, a);
        t1 = Math.Min(t1, b);
        return t0 <= t1;
    }

    /// <summary>The cell rect of a square on the lattice: <paramref name="span"/> cells a side,
    /// its left edge <paramref name="at"/>'s column east of the founder's.</summary>
    /// <param name="founderX">The founder's left edge, as a cell coordinate, in cells.</param>
    /// <param name="founderZ">The founder's top edge, as a cell coordinate, in cells.</param>
    /// <param name="at">The square's position on the lattice.</param>
    /// <param name="span">The square's side, in cells.</param>
    public static RectI LatticeRect(int founderX, int founderZ, Lattice at, int span)
    {
        // The offset is taken in long, so span times a short index cannot overflow before the
        // checked narrowing below.
        long x = founderX + (long)span * at.I,
            z = founderZ + (long)span * at.J;
        return new(
            checked((int)x),
            checked((int)z),
            checked((int)(x + span - 1)),
            checked((int)(z + span - 1))
        );
    }

    /// <summary>The spatial footprint of a square on the lattice, for the gap rule.</summary>
    /// <param name="founderX">The founder's left edge, as a cell coordinate, in cells.</param>
    /// <param name="founderZ">The founder's top edge, as a cell coordinate, in cells.</param>
    /// <param name="at">The square's position on the lattice.</param>
    /// <param name="span">The square's side, in cells.</param>
    public static SquareBox LatticeBox(int founderX, int founderZ, Lattice at, int span) =>
        SquareBox.OfRect(LatticeRect(founderX, founderZ, at, span));

    /// <summary>Whether two squares are side by side on the lattice.</summary>
    /// <param name="a">The first position.</param>
    /// <param name="b">The second position.</param>
    public static bool Adjacent(Lattice a, Lattice b) =>
        Math.Abs(a.I - b.I) + Math.Abs(a.J - b.J) == 1;

    /// <summary>Whether a set of squares is one edge-connected piece on the lattice.</summary>
    /// <param name="squares">The squares' positions.</param>
    public static bool Connected(IReadOnlyList<Lattice> squares)
    {
        if (squares.Count == 0)
            return false;
        var set = new HashSet<Lattice>(squares);
        var reached = new HashSet<Lattice> { squares[0] };
        var queue = new Queue<Lattice>();
        queue.Enqueue(squares[0]);
        while (queue.Count > 0)
        {
            foreach (var a in Neighbours(queue.Dequeue()))
                if (set.Contains(a) && reached.Add(a))
                    queue.Enqueue(a);
        }
        return reached.Count == set.Count;
    }

    /// <summary>The four lattice squares alongside one, north, south, east, west.</summary>
    /// <param name="at">The square.</param>
    public static IEnumerable<Lattice> Neighbours(Lattice at)
    {
        // The short casts wrap at the edges of the short range, so a square at short.MinValue has
        // a west neighbour at short.MaxValue.
        yield return new((short)(at.I - 1), at.J);
        yield return new((short)(at.I + 1), at.J);
        yield return new(at.I, (short)(at.J - 1));
        yield return new(at.I, (short)(at.J + 1));
    }

    /// <summary>Every empty lattice square alongside a set, deduplicated, in an order
    /// independent of how the set was built: the carets and their runes read this, and an
    /// order that changed with the road's history would move them as the road was drawn.</summary>
    /// <param name="squares">The set's squares' positions.</param>
    public static List<Lattice> FreeNeighbours(IReadOnlyList<Lattice> squares)
    {
        var set = new HashSet<Lattice>(squares);
        var found = new HashSet<Lattice>();
        foreach (var s in squares)
            foreach (var n in Neighbours(s))
                if (!set.Contains(n))
                    found.Add(n);
        // The result is ordered by row and then by column; sorting by J first matches the
        // row-major order of RunSet.Runs.
        return [.. found.OrderBy(l => l.J).ThenBy(l => l.I)];
    }

    /// <summary>The bounding extent of a set of squares, in squares, the founder at the
    /// origin. Zero for an empty set. The patch's long edge is what the width rule measures,
    /// and the longer of the two is the one that binds.</summary>
    /// <param name="squares">The set's squares' positions.</param>
    public static (int Width, int Depth) Extent(IEnumerable<Lattice> squares)
    {
        int minI = int.MaxValue,
            maxI = int.MinValue,
            minJ = int.MaxValue,
            maxJ = int.MinValue;
        foreach (var l in squares)
        {
            minI = Math.Min(minI, l.I);
            maxI = Math.Max(maxI, l.I);
            minJ = Math.Min(minJ, l.J);
            maxJ = Math.Max(maxJ, l.J);
        }
        // maxI is below minI only when nothing was seen, which is the empty set. Otherwise a
        // single square gives (1, 1).
        return maxI < minI ? (0, 0) : (maxI - minI + 1, maxJ - minJ + 1);
    }

    /// <summary>Whether a coordinate lies on the snap grid.</summary>
    /// <param name="value">The X or the Z, in cells.</param>
    /// <param name="snap">The alignment in cells.</param>
    public static bool OnGrid(int value, int snap) =>
        snap <= 1 || ((value % snap) + snap) % snap == 0;

    /// <summary>The coordinate snapped down to the grid.</summary>
    /// <param name="value">The X or the Z, in cells.</param>
    /// <param name="snap">The alignment in cells.</param>
    public static int SnapDown(int value, int snap)
    {
        if (snap <= 1)
            return value;
        // A negative value snaps toward minus infinity. For example, -3 with snap 4 gives -4, not
        // 0.
        var r = ((value % snap) + snap) % snap;
        return value - r;
    }

    /// <summary>The coordinate snapped to the nearest grid line.</summary>
    /// <param name="value">The X or the Z, in cells.</param>
    /// <param name="snap">The alignment in cells.</param>
    public static int SnapNearest(int value, int snap) =>
        snap <= 1 ? value : SnapDown(value + snap / 2, snap);
}
