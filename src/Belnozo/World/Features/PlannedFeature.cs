using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.World.Farlands;

namespace Belnozo.World.Features;

/// <summary>
/// The biome sampler as a feature sees it: just enough of WorldGenerator to ask what ground a
/// column has. Kept narrow so plans can be tested without a thousand-voxel-tall world.
/// </summary>
public interface ITerrainSampler
{
    /// <summary>
    /// Ground height of the bare landform. By default this is the same as
    /// <see cref="NaturalHeight"/>.
    /// </summary>
    int LandformHeight(int wx, int wz) => NaturalHeight(wx, wz);
    int NaturalHeight(int wx, int wz);
    Biome NaturalBiome(int wx, int wz);
    bool IsRiver(int wx, int wz);
    /// <summary>
    /// A lake's own basin, as distinct from a river.
    /// </summary>
    bool IsLake(int wx, int wz) => false;
    int SeaLevel { get; }

    /// <summary>The farland site at a column, if any.</summary>
    FarSite FarlandsAt(int wx, int wz) => FarSite.None;

    /// <summary>What the sky layer says about a rectangle of columns.</summary>
    SkyVerdict FarlandsSkySite(int minX, int minZ, int maxX, int maxZ) => SkyVerdict.NoLayer;

    /// <summary>The farland island recorded for a cell, or null.</summary>
    IslandRecord FarlandsIslandAt(int cellX, int cellZ) => null;

    int WaterSurface(int wx, int wz) => -1;

    bool RiverWithin(int wx, int wz, float radius)
    {
        // The centre counts first, so a zero or negative radius still catches a river under the
        // point itself.
        if (IsRiver(wx, wz)) return true;
        if (radius <= 0f) return false;
        const int Spokes = 8;
        // Only the centre and eight points on the rim are tested. A river narrow enough to pass
        // between two spokes, or to lie between the centre and the rim, goes unseen.
        for (var k = 0; k < Spokes; k++)
        {
            var a = k * (MathF.PI * 2f / Spokes);
            var x = wx + (int)MathF.Round(MathF.Cos(a) * radius);
            var z = wz + (int)MathF.Round(MathF.Sin(a) * radius);
            if (IsRiver(x, z)) return true;
        }
        return false;
    }

    /// <summary>
    /// The highest water surface crossed by a straight span, sampled the way the blocks are:
    /// a ravine crossing it is measured at its river height rather than at the rim either bank
    /// stands on, so the deck builder lands its deck on one clear of both.
    /// </summary>
    int MaxWaterSurfaceAlong(Vector2 a, Vector2 b, float halfWidth)
    {
        // Starts at -1, the same value WaterSurface gives where it has no water, so a span that
        // crosses no water returns -1.
        var highest = -1;
        foreach (var (x, z) in new WaterChord(a, b, halfWidth))
            highest = Math.Max(highest, WaterSurface(x, z));
        return highest;
    }

    /// <summary>
    /// A vertical drop inside the disc.
    /// </summary>
    bool FallWithin(int wx, int wz, float radius) => false;
}

/// <summary>
/// Every point a structure floor covers: the two ends plus one sample every <see cref="Step"/>
/// across the width, so a corner or a landing anywhere on the floor lands on a stamped column.
/// </summary>
/// <remarks>
/// A struct rather than an iterator method because these walks run per candidate cell, and an
/// iterator method allocates its state machine on every call.
/// </remarks>
public readonly struct WaterChord
{
    /// <summary>Blocks between samples along and across.</summary>
    public const int Step = 2;

    readonly Vector2 _a;
    readonly Vector2 _b;
    readonly float _halfWidth;

    /// <param name="halfWidth">Furthest reach either side of the centre line, in blocks.</param>
    public WaterChord(Vector2 a, Vector2 b, float halfWidth)
    {
        _a = a;
        _b = b;
        // A negative half width is clamped to 0, which gives _rows = 0 and a single sample on the
        // centre line.
        _halfWidth = Math.Max(0f, halfWidth);
    }

    public Enumerator GetEnumerator() => new(_a, _b, _halfWidth);

    public struct Enumerator
    {
        readonly Vector2 _a;
        readonly Vector2 _axis;
        readonly Vector2 _across;
        readonly float _length;
        readonly float _halfWidth;
        readonly int _steps;
        readonly int _rows;

        // _j starts one short so MoveNext's own stepping lands on the first sample.
        int _i;
        int _j;

        internal Enumerator(Vector2 a, Vector2 b, float halfWidth)
        {
            _a = a;
            _halfWidth = halfWidth;
            var span = Vector2.Distance(a, b);
            // A near-zero span counts as a point. Then _steps is 0, every sample sits at a, and
            // the fallback axis only sets which way the width is laid.
            _length = span < 0.0001f ? 0f : span;
            _axis = _length > 0f ? (b - a) / _length : Vector2.UnitX;
            _across = new Vector2(-_axis.Y, _axis.X);
            // Example: a span of 5 blocks gives _steps = 3, so samples fall along the line at 0,
            // 5/3, 10/3 and 5.
            _steps = (int)MathF.Ceiling(_length / Step);
            // The row count is always even, so the centre line is one of the samples. Example: a
            // half width of 3 gives _rows = 4, so samples fall across at -3, -1.5, 0, 1.5 and 3.
            _rows = 2 * (int)MathF.Ceiling(_halfWidth / Step);
            _i = 0;
            _j = -1;
        }

        // Readonly getter: a foreach over this copies the struct on every step unless the
        // compiler can see it isn't written.
        public (int x, int z) Current
        {
            readonly get;
            private set;
        }

        public bool MoveNext()
        {
            // Column index _j runs from 0 to _rows inclusive, and only when it wraps does the row
            // index _i advance. Both bounds are inclusive, so the two ends and both outer edges
            // are always sampled.
            if (++_j > _rows)
            {
                _j = 0;
                if (++_i > _steps) return false;
            }

            var along = _steps == 0 ? 0f : _length * _i / _steps;
            var across = _rows == 0 ? 0f : -_halfWidth + _halfWidth * 2f * _j / _rows;
            var p = _a + _axis * along + _across * across;
            Current = ((int)MathF.Round(p.X), (int)MathF.Round(p.Y));
            return true;
        }
    }
}

/// <summary>Shared inputs for one feature's plan for one cell.</summary>
public readonly record struct PlanContext(int CellX, int CellZ, int CellSize, ITerrainSampler Terrain, StructureRandom Random)
{
    /// <summary>
    /// Largest tile, in blocks, that <see cref="WaterNear"/> splits an area into.
    /// </summary>
    public const int WaterTile = 16;

    public int MinX => CellX * CellSize;
    public int MinZ => CellZ * CellSize;
    public int CentreX => MinX + CellSize / 2;
    public int CentreZ => MinZ + CellSize / 2;

    public (int x, int z) PointInCell(int inset)
    {
        // The span is kept at least 1 when the inset eats the whole cell, so the point then lands
        // at MinX + inset.
        var span = Math.Max(1, CellSize - inset * 2);
        return (MinX + inset + Random.Next(span), MinZ + inset + Random.Next(span));
    }

    /// <summary>
    /// A structure may stand here: it stands on level ground, off the water, and its disc of
    /// ground doesn't drop away a long way within it.
    /// </summary>
    public bool IsBuildable(int x, int z, int radius, int maxRelief)
    {
        // A river within a radius of the edge doesn't fit the volume at this level even
        // where every corner happens to read above it.
        if (Terrain.RiverWithin(x, z, radius + 8)) return false;
        var level = Terrain.NaturalHeight(x, z);
        // The centre must stand at least three blocks above sea level, while each rim probe only
        // has to be above it.
        if (level <= Terrain.SeaLevel + 2) return false;

        // Extremes, not ranks. A corner that rolls off into the ocean has nowhere to
        // land and nothing to hold it up: the worst case is what the disc costs, so it
        // is what is compared against what the volume can stand to lose to its edge.
        const int Probes = 8;
        var lowest = level;
        var highest = level;
        for (var k = 0; k < Probes; k++)
        {
            var a = k * (MathF.PI * 2f / Probes);
            // Probes truncate toward zero where RiverWithin rounds, so these points can fall a
            // block inside the radius.
            var rx = x + (int)(MathF.Cos(a) * radius);
            var rz = z + (int)(MathF.Sin(a) * radius);
            var sample = Terrain.NaturalHeight(rx, rz);
            if (sample <= Terrain.SeaLevel) return false;
            lowest = Math.Min(lowest, sample);
            highest = Math.Max(highest, sample);
        }
        return highest - lowest <= maxRelief;
    }

    /// <summary>
    /// Does a river run within <paramref name="margin"/> blocks of any tile of an area?
    /// </summary>
    public bool WaterNear(RectI area, int margin)
    {
        int W = area.MaxX - area.MinX + 1, D = area.MaxZ - area.MinZ + 1;
        // Tiles are square, with a side no longer than the area's shorter side and no longer than
        // WaterTile. Example: a 40 by 10 area gives 10-block tiles; the last column of tiles is
        // clipped to MaxX.
        int t = Math.Clamp(Math.Min(W, D), 1, WaterTile);
        for (int z0 = area.MinZ; z0 <= area.MaxZ; z0 += t)
        for (int x0 = area.MinX; x0 <= area.MaxX; x0 += t)
        {
            int x1 = Math.Min(x0 + t - 1, area.MaxX), z1 = Math.Min(z0 + t - 1, area.MaxZ);
            // Half the diagonal, not the side: a river may cross the tile at any angle.
            float r = MathF.Sqrt((x1 - x0) * (x1 - x0) + (z1 - z0) * (z1 - z0)) / 2f;
            int cx = (int)MathF.Round((x0 + x1) / 2f), cz = (int)MathF.Round((z0 + z1) / 2f);
            // Example: a full 10-block tile spans 9 steps, so r = sqrt(81 + 81) / 2, about 6.4.
            // The extra 1 covers rounding the centre to a whole column.
            if (Terrain.RiverWithin(cx, cz, r + margin + 1)) return true;
        }
        return false;
    }
}

/// <summary>
/// The block courses of a gable roof: each course rises one block and steps in one block
/// from both eaves, until the two sides meet at the ridge or the maximum rise is reached.
/// </summary>
public static class GableRoof
{
    /// <summary>
    /// Which way the ridge runs: along the structure's <c>z</c> axis or along its <c>x</c> axis.
    /// </summary>
    public enum Ridge { AlongZ, AlongX }

    /// <summary>
    /// One block of roof, in the structure's own coordinates. <paramref name="IsInfill"/> marks
    /// a block laid inside a gable end rather than on the slope.
    /// </summary>
    public readonly record struct Course(int X, int Y, int Z, bool IsInfill);

    /// <summary>
    /// The ridge runs along the longer side: <see cref="Ridge.AlongZ"/> unless the building is
    /// wider than it is deep, then <see cref="Ridge.AlongX"/>.
    /// </summary>
    public static Ridge RidgeFor(int width, int depth) =>
        width <= depth ? Ridge.AlongZ : Ridge.AlongX;

    /// <summary>
    /// Lay the courses of roof from the eave up to the ridge over the structure's own
    /// coordinates, for a building <paramref name="width"/> wide and <paramref name="depth"/>
    /// deep, with the ridge lying as <paramref name="ridge"/> says.
    /// </summary>
    public static IEnumerable<Course> Build(
        int width, int depth, int maxRise, Ridge ridge, bool overhang = true)
    {
        var spine = ridge == Ridge.AlongZ ? width : depth;
        var across = ridge == Ridge.AlongZ ? depth : width;
        if (spine <= 0 || across <= 0) yield break;

        // Each row steps in from both sides, so (spine + 1) / 2 rows bring the two sides together.
        // Example: spine 7 and maxRise 5 give min(4, 6) = 4 rows, with lo running 0 to 3 and hi
        // running 6 to 3.
        var height = Math.Min((spine + 1) / 2, maxRise + 1);
        for (var r = 0; r < height; r++)
        {
            var lo = r;
            var hi = spine - 1 - r;

            // The first coordinate runs across the slope, the last along the ridge.
            Course at(int acrossPos, int y, int alongPos, bool infill) =>
                ridge == Ridge.AlongZ
                    ? new Course(acrossPos, y, alongPos, infill)
                    : new Course(alongPos, y, acrossPos, infill);

            // The two eaves of this course go first, along the whole ridge.
            for (var j = 0; j < across; j++)
            {
                yield return at(lo, r, j, false);
                // On the last row of an odd spine, lo equals hi, and this check stops that column
                // being laid twice.
                if (hi != lo) yield return at(hi, r, j, false);
            }

            foreach (var j in GableEnds(across, overhang))
                for (var x = lo + 1; x < hi; x++)
                    yield return at(x, r, j, true);

            // The top course is filled across its whole width between the eaves.
            if (r == height - 1 && hi - lo > 1)
                for (var j = 0; j < across; j++)
                    for (var x = lo + 1; x < hi; x++)
                        yield return at(x, r, j, false);
        }
    }

    /// <summary>
    /// The positions along the ridge where a gable end is filled in.
    /// </summary>
    static IEnumerable<int> GableEnds(int along, bool overhang)
    {
        if (along <= 0) yield break;
        if (along == 1) { yield return 0; yield break; }
        // Short runs, or runs without an overhang, close the two outermost positions;
        // longer ones step in by one so the roof overhangs the gable.
        if (!overhang || along <= 4) { yield return 0; yield return along - 1; yield break; }
        yield return 1;
        yield return along - 2;
    }

    /// <summary>The rows <see cref="Build"/> will produce, so a caller can ask for the height first.</summary>
    public static int Height(int width, int depth, int maxRise, Ridge ridge)
    {
        var spine = ridge == Ridge.AlongZ ? width : depth;
        return Math.Min((spine + 1) / 2, maxRise + 1);
    }
}

/// <summary>
/// Height of a hip roof over an enclosed footprint.
/// </summary>
public static class HipRoof
{
    /// <summary>
    /// Height of a hip roof over an enclosed footprint: the distance transform of
    /// the footprint, grown one block past every edge.
    /// </summary>
    public static int[,] Rises(bool[,] footprint, int maxRise)
    {
        int w = footprint.GetLength(0), d = footprint.GetLength(1);
        const int G = 1;
        // The grid is one block larger on every side than the footprint, and the result is indexed
        // in this grown space, offset by G from the footprint's coordinates.
        int gw = w + 2 * G, gd = d + 2 * G;
        var dist = new int[gw, gd];
        var queue = new Queue<(int, int)>();

        for (var x = 0; x < gw; x++)
            for (var z = 0; z < gd; z++)
                dist[x, z] = Covered(footprint, w, d, x - G, z - G) ? int.MaxValue : -1;

        for (var x = 0; x < gw; x++)
            for (var z = 0; z < gd; z++)
            {
                // Covered columns next to open ground, or at the grid border, seed the search at
                // rise 0.
                if (dist[x, z] == int.MaxValue && Edge(dist, gw, gd, x, z))
                {
                    dist[x, z] = 0;
                    queue.Enqueue((x, z));
                }
            }

        // Breadth-first from the edge: each orthogonal step inward rises one block, capped
        // at maxRise.
        while (queue.Count > 0)
        {
            var (x, z) = queue.Dequeue();
            var d0 = dist[x, z] + 1;
            // Once the rise reaches maxRise it stays there, and the search keeps spreading that
            // value inward. Every covered region touches an edge, so no covered column keeps
            // int.MaxValue.
            if (d0 >= maxRise) d0 = maxRise;
            foreach (var (nx, nz) in Neighbours(x, z))
            {
                if (nx < 0 || nz < 0 || nx >= gw || nz >= gd) continue;
                // Breadth-first order means the first value written to a column is its shortest
                // orthogonal distance from an edge, so a column is never written twice.
                if (dist[nx, nz] != int.MaxValue) continue;
                dist[nx, nz] = d0;
                queue.Enqueue((nx, nz));
            }
        }
        return dist;
    }

    // A column is under the roof if the footprint touches its 3x3, so the roof reaches one
    // block past every edge of the footprint.
    static bool Covered(bool[,] footprint, int w, int d, int x, int z)
    {
        for (var dz = -1; dz <= 1; dz++)
            for (var dx = -1; dx <= 1; dx++)
            {
                int a = x + dx, b = z + dz;
                if (a >= 0 && b >= 0 && a < w && b < d && footprint[a, b]) return true;
            }
        return false;
    }

    static bool Edge(int[,] rise, int rw, int rd, int x, int z)
    {
        foreach (var (nx, nz) in Neighbours(x, z))
            if (nx < 0 || nz < 0 || nx >= rw || nz >= rd) return true;
            else if (rise[nx, nz] == -1) return true;
        return false;
    }

    /// <summary>
    /// Builds a new array on every call, once for each queued column.
    /// </summary>
    static (int x, int z)[] Neighbours(int x, int z) =>
        [(x + 1, z), (x - 1, z), (x, z + 1), (x, z - 1)];
}
