/*
 * Builds a two-resolution terrain heightfield around a centre and draws it as depth-sorted screen
 * polygons. Sample chooses strides through Strides, reads a height and cover per vertex with Fill,
 * marks coarse cells under the fine tile as skipped, stitches the fine tile's edge heights to the
 * coarse ones, then lights both tiles. The coarse tile is stored first and the fine tile last, and
 * HeightAt and TryCornerHeight depend on that order. Draw works from projected corners and a
 * sorted cell order that Rebuild recomputes only when the view version changes, then fades, tints,
 * culls and clips each cell.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;
using NumericsMath = System.Math;

namespace Belnozo.Core;

/// <summary>
/// The terrain as a heightfield of quads around a centre: a fine tile in the middle and a coarse
/// tile over the whole extent. Coarse cells under the fine tile are skipped, and every fine edge
/// corner that lies between two coarse corners takes the height interpolated between them, so the
/// patch is one continuous surface and not a checkerboard of steps.
/// </summary>
internal sealed class TerrainPatch
{
    /// <summary>
    /// Used twice: as the normalised distance where fading toward Backdrop starts, and as the base
    /// brightness in Light.
    /// </summary>
    const float FadeFrom = 0.62f;
    static readonly System.Numerics.Vector3 Backdrop = new(0.045f, 0.055f, 0.075f);
    /// <summary>
    /// Normalised, so a flat cell's dot product is its Y, about 0.78, and lights to about 0.62 +
    /// 0.55 * 0.78 ≈ 1.05.
    /// </summary>
    static readonly System.Numerics.Vector3 SunDirection = System.Numerics.Vector3.Normalize(new(-0.55f, 0.78f, -0.3f));

    sealed class Tile
    {
        /// <summary>
        /// Height, Cover and World hold one entry per vertex, (Nx + 1) * (Nz + 1), row-major by z.
        /// Shade and Skip hold one per cell, Nx * Nz.
        /// </summary>
        public int X0, Z0, Stride, Nx, Nz;
        public float[] Height = [];
        public BlockType[] Cover = [];
        public System.Numerics.Vector3[] Shade = [];
        public bool[] Skip = [];
        public System.Numerics.Vector3[] World = [];
        /// <summary>
        /// Row-major vertex index, so the vertex one row up is Nx + 1 entries further on.
        /// </summary>
        public int Vertex(int i, int j) => j * (Nx + 1) + i;
    }
    readonly List<Tile> _tiles = [];
    /// <summary>
    /// Half the side of the coarse tile, which Blend uses to turn distance from the centre into a
    /// 0..1 range.
    /// </summary>
    float _halfExtent = 1;
    /// <summary>
    /// Projected vertex positions per tile, in the same order as that tile's World.
    /// </summary>
    System.Numerics.Vector2[][] _screen = [];
    /// <summary>
    /// Cell keys sorted by mean view depth: tile index in the high 32 bits, cell index in the low
    /// 32.
    /// </summary>
    long[] _order = [];
    /// <summary>
    /// The view version that _screen and _order were built for.
    /// </summary>
    int _cachedFor = -1;

    private TerrainPatch(int centreX, int centreZ, RectI bounds, int fineStride, int coarseStride)
    {
        CentreX = centreX; CentreZ = centreZ; Bounds = bounds;
        FineStride = fineStride; CoarseStride = coarseStride;
    }

    public int CentreX { get; }
    public int CentreZ { get; }
    public RectI Bounds { get; }
    public int FineStride { get; }
    public int CoarseStride { get; }
    public int Quads { get; private set; }
    public int Samples { get; private set; }

    /// <summary>
    /// Fine cells plus the coarse cells outside the fine square. For fine 32, extent 128, sf 2 and
    /// sc 8: 32 * 32 = 1024 fine cells, plus 32 * 32 - 8 * 8 = 960 coarse cells, giving 1984.
    /// </summary>
    public static long QuadsOf(int fine, int extent, int sf, int sc) =>
        (long)(2 * fine / sf) * (2 * fine / sf)
        + NumericsMath.Max(0L, (long)(2 * extent / sc) * (2 * extent / sc) - (long)(2 * fine / sc) * (2 * fine / sc));

    /// <summary>
    /// Returns the first pair under the quad budget, trying the finest fine stride first and then
    /// the finest coarse stride not below it. Both extents are rounded up to the coarse stride, so
    /// each divides evenly by either stride.
    /// </summary>
    public static (int Fine, int Coarse, int FineExtent, int Extent) Strides(HomesteadRules rules)
    {
        int[] ladder = [2, 4, 8, 16];
        foreach (int sf in ladder)
            foreach (int sc in ladder.Where(c => c >= sf))
            {
                int fine = RoundUp(rules.PatchFineExtent, sc);
                int extent = fine + RoundUp(NumericsMath.Max(0, rules.PatchExtent - fine), sc);
                if (QuadsOf(fine, extent, sf, sc) <= rules.PatchQuadBudget) return (sf, sc, fine, extent);
            }
        // When no pair fits the budget, stride 16 is returned anyway, whatever its quad count.
        int widest = RoundUp(rules.PatchFineExtent, 16);
        return (16, 16, widest, widest + RoundUp(NumericsMath.Max(0, rules.PatchExtent - widest), 16));
    }

    /// <summary>
    /// Rounds up to a multiple: RoundUp(10, 4) is 12.
    /// </summary>
    static int RoundUp(int value, int by) => (value + by - 1) / by * by;
    /// <summary>
    /// Floors toward negative infinity, unlike integer division: FloorTo(-5, 4) is -8, not -4.
    /// </summary>
    static int FloorTo(int value, int by) => (int)NumericsMath.Floor((double)value / by) * by;

    /// <summary>
    /// Lays a coarse tile over the whole extent and a fine tile over the middle, skipping the
    /// coarse cells the fine tile covers, and levels each fine edge corner that falls between two
    /// coarse corners onto the coarse edge. The centre is floored to the coarse stride, so the fine
    /// tile's edge lies on coarse lines.
    /// </summary>
    public static TerrainPatch Sample(TerrainGenerator generator, int centreX, int centreZ, HomesteadRules rules)
        => Sample((x, z, stride) => { var ink = MapSurvey.InkCell(generator, x, z, stride); return (ink.Cover, ink.Shown); },
            centreX, centreZ, rules);

    public static TerrainPatch Sample(Func<int, int, int, (BlockType Cover, int Shown)> read, int centreX, int centreZ, HomesteadRules rules)
    {
        var (fine, coarse, fineExtent, extent) = Strides(rules);
        // Because fx, fz and fineExtent are all multiples of the coarse stride, the fine tile's
        // edges lie on coarse grid lines, and the skipped coarse cells cover exactly the fine
        // square.
        int fx = FloorTo(centreX, coarse), fz = FloorTo(centreZ, coarse);
        // The right and bottom edges are inclusive, hence the - 1.
        var bounds = new RectI(fx - extent, fz - extent, fx + extent - 1, fz + extent - 1);
        var patch = new TerrainPatch(fx, fz, bounds, fine, coarse);

        // Here inner is the coarse tile over the whole extent and outer is the fine tile.
        var inner = patch.Fill(fx - extent, fz - extent, 2 * extent / coarse, 2 * extent / coarse, coarse, read);
        var outer = patch.Fill(fx - fineExtent, fz - fineExtent, 2 * fineExtent / fine, 2 * fineExtent / fine, fine, read);

        for (int j = 0; j < inner.Nz; j++) for (int i = 0; i < inner.Nx; i++)
        {
            int x = inner.X0 + i * coarse, z = inner.Z0 + j * coarse;
            // A coarse cell is skipped only when it lies wholly inside the fine tile's span.
            if (x >= outer.X0 && x + coarse <= outer.X0 + outer.Nx * fine
                && z >= outer.Z0 && z + coarse <= outer.Z0 + outer.Nz * fine)
                inner.Skip[j * inner.Nx + i] = true;
        }
        // Stitching must come before Light, which builds World positions and shading from the
        // heights as they stand then.
        Stitch(outer, inner);
        patch.Light(inner);
        patch.Light(outer);
        patch._halfExtent = extent;
        // Coarse tile at index 0 and fine tile at index 1; HeightAt and TryCornerHeight rely on
        // this order.
        patch._tiles.Add(inner);
        patch._tiles.Add(outer);
        // Counts only drawn cells, which also sizes the lists in Rebuild.
        patch.Quads = patch._tiles.Sum(t => t.Skip.Count(s => !s));
        patch.Samples = patch._tiles.Sum(t => (t.Nx + 1) * (t.Nz + 1));
        return patch;
    }

    Tile Fill(int x0, int z0, int nx, int nz, int stride, Func<int, int, int, (BlockType Cover, int Shown)> read)
    {
        var tile = new Tile { X0 = x0, Z0 = z0, Stride = stride, Nx = nx, Nz = nz };
        int vx = nx + 1, vz = nz + 1;
        tile.Height = new float[vx * vz];
        tile.Cover = new BlockType[vx * vz];
        tile.Shade = new System.Numerics.Vector3[nx * nz];
        tile.Skip = new bool[nx * nz];
        tile.World = new System.Numerics.Vector3[vx * vz];
        // Above 4000 vertices, rows are filled in parallel, so read is then called from several
        // threads at once. Each call writes only its own row's indices.
        if ((long)vx * vz > 4_000) System.Threading.Tasks.Parallel.For(0, vz, j => Column(j));
        else for (int j = 0; j < vz; j++) Column(j);
        return tile;

        void Column(int j)
        {
            for (int i = 0; i < vx; i++)
            {
                // The shown value becomes the vertex height unchanged; Light scales it by 1.5 only
                // for World.
                var (cover, shown) = read(x0 + i * stride, z0 + j * stride, stride);
                tile.Height[j * vx + i] = shown;
                tile.Cover[j * vx + i] = cover;
            }
        }
    }

    static void Stitch(Tile fine, Tile coarse)
    {
        // Maps world coordinates to a coarse vertex, which is valid only for points on coarse grid
        // lines.
        float AtCoarse(int wx, int wz) => coarse.Height[coarse.Vertex((wx - coarse.X0) / coarse.Stride, (wz - coarse.Z0) / coarse.Stride)];
        // When both strides are equal, every fine edge corner is already a coarse corner.
        if (coarse.Stride / fine.Stride <= 1) return;
        for (int j = 0; j <= fine.Nz; j++) for (int i = 0; i <= fine.Nx; i++)
        {
            bool edgeX = i == 0 || i == fine.Nx, edgeZ = j == 0 || j == fine.Nz;
            if (!edgeX && !edgeZ) continue;
            int wx = fine.X0 + i * fine.Stride, wz = fine.Z0 + j * fine.Stride;
            // Corners on the coarse lattice, including all four tile corners, keep their own
            // sampled height.
            if ((wx - coarse.X0) % coarse.Stride == 0 && (wz - coarse.Z0) % coarse.Stride == 0) continue;
            // The top and bottom edges lie on coarse z lines, so they are interpolated along x.
            // With coarse stride 8 and wx 6 past a coarse line, t is 0.75 and the height is 0.25 *
            // h(x0) + 0.75 * h(x0 + 8).
            if (edgeZ && (wx - coarse.X0) % coarse.Stride != 0)
            {
                int x0 = coarse.X0 + (wx - coarse.X0) / coarse.Stride * coarse.Stride;
                int x1 = x0 + coarse.Stride;
                float t = (float)(wx - x0) / coarse.Stride;
                fine.Height[fine.Vertex(i, j)] = AtCoarse(x0, wz) * (1 - t) + AtCoarse(x1, wz) * t;
            }
            else if (edgeX && (wz - coarse.Z0) % coarse.Stride != 0)
            {
                int z0 = coarse.Z0 + (wz - coarse.Z0) / coarse.Stride * coarse.Stride;
                int z1 = z0 + coarse.Stride;
                float t = (float)(wz - z0) / coarse.Stride;
                fine.Height[fine.Vertex(i, j)] = AtCoarse(wx, z0) * (1 - t) + AtCoarse(wx, z1) * t;
            }
        }
    }

    void Light(Tile tile)
    {
        int vx = tile.Nx + 1;
        float stride = tile.Stride;
        for (int j = 0; j <= tile.Nz; j++) for (int i = 0; i <= tile.Nx; i++)
            tile.World[j * vx + i] = new System.Numerics.Vector3(tile.X0 + i * tile.Stride,
                tile.Height[j * vx + i] * 1.5f, tile.Z0 + j * tile.Stride);

        for (int j = 0; j < tile.Nz; j++) for (int i = 0; i < tile.Nx; i++)
        {
            float a = tile.Height[j * vx + i], b = tile.Height[j * vx + i + 1];
            float c = tile.Height[(j + 1) * vx + i], d = tile.Height[(j + 1) * vx + i + 1];
            // Slopes are central differences over the cell, each averaged from two opposite edges,
            // for example ((b - a) + (d - c)) / (2 * stride). They use the unscaled heights.
            float dh_dx = (b + d - a - c) / (2 * stride), dh_dz = (c + d - a - b) / (2 * stride);
            var normal = System.Numerics.Vector3.Normalize(new(-dh_dx, 1, -dh_dz));
            // Sunlit faces brighten and steep faces, where normal.Y falls below 1, darken; the
            // result is then clamped to 0.38..1.12.
            float light = FadeFrom + 0.55f * NumericsMath.Max(0f, System.Numerics.Vector3.Dot(normal, SunDirection))
                - 0.25f * (1 - normal.Y);
            light = NumericsMath.Clamp(light, 0.38f, 1.12f);
            // A cell takes its cover from its lower-left vertex.
            var colour = Blocks.Palette[(int)tile.Cover[j * vx + i]];
            uint hash = (uint)((tile.X0 + i * tile.Stride) * 73856093 ^ (tile.Z0 + j * tile.Stride) * 19349663);
            // Five hash bits (0..31) give a fixed per-cell grain between 0.96 and 1.04.
            float grain = 0.96f + (hash >> 24 & 31) / 31f * 0.08f;
            tile.Shade[j * tile.Nx + i] = System.Numerics.Vector3.Clamp(colour * light * grain,
                System.Numerics.Vector3.Zero, System.Numerics.Vector3.One);
        }
    }

    /// <summary>Every floor cell, fine and coarse, as it will be drawn: corner, stride, cover, shade.</summary>
    internal IEnumerable<(int X, int Z, int Size, BlockType Block, System.Numerics.Vector3 Shade)> CellsForChecks()
    {
        foreach (var tile in _tiles)
            for (int j = 0; j < tile.Nz; j++) for (int i = 0; i < tile.Nx; i++)
                if (!tile.Skip[j * tile.Nx + i])
                    yield return (tile.X0 + i * tile.Stride, tile.Z0 + j * tile.Stride,
                        tile.Stride, tile.Cover[j * (tile.Nx + 1) + i], tile.Shade[j * tile.Nx + i]);
    }

    /// <summary>The surface a thing standing there sits on, interpolated across the cell it is in.</summary>
    public float HeightAt(float x, float z)
    {
        // Tries the fine tile first and falls back to the coarse tile. Points outside both are
        // clamped onto the coarse tile's edge; with no tiles the result is 0.
        var tile = _tiles.Count == 0 ? null : _tiles[^1];
        if (tile is not null && !Inside(tile, x, z)) tile = _tiles[0];
        if (tile is null) return 0;
        float u = NumericsMath.Clamp((x - tile.X0) / tile.Stride, 0f, tile.Nx);
        float v = NumericsMath.Clamp((z - tile.Z0) / tile.Stride, 0f, tile.Nz);
        // Capping i at Nx - 1 keeps the far edge inside the last cell, with fu equal to 1 rather
        // than indexing past the row.
        int i = NumericsMath.Min((int)u, tile.Nx - 1), j = NumericsMath.Min((int)v, tile.Nz - 1);
        float fu = u - i, fv = v - j;
        int vx = tile.Nx + 1;
        float a = tile.Height[j * vx + i], b = tile.Height[j * vx + i + 1];
        float c = tile.Height[(j + 1) * vx + i], d = tile.Height[(j + 1) * vx + i + 1];
        // Bilinear blend of the cell's four corners.
        return (a * (1 - fu) + b * fu) * (1 - fv) + (c * (1 - fu) + d * fu) * fv;
    }

    /// <summary>
    /// Inclusive of the far edge, matching the clamping in HeightAt.
    /// </summary>
    static bool Inside(Tile tile, float x, float z)
        => x >= tile.X0 && x <= tile.X0 + tile.Nx * tile.Stride && z >= tile.Z0 && z <= tile.Z0 + tile.Nz * tile.Stride;

    /// <summary>The height a world corner is drawn at, from the finest tile it is part of.</summary>
    public bool TryCornerHeight(int x, int z, out float height)
    {
        // Walks from the fine tile to the coarse one and returns false for points on neither
        // lattice.
        foreach (var tile in _tiles.AsEnumerable().Reverse())
            if ((x - tile.X0) % tile.Stride == 0 && (z - tile.Z0) % tile.Stride == 0 && Inside(tile, x, z))
            { height = tile.Height[tile.Vertex((x - tile.X0) / tile.Stride, (z - tile.Z0) / tile.Stride)]; return true; }
        height = 0;
        return false;
    }

    /// <summary>
    /// Draws every quad of both tiles in one depth-sorted order, clipping those that cross the
    /// viewport's edge, fading distant cells toward the backdrop and blending in whichever tints
    /// cover them. Returns the polygon count, whole quads and clipped pieces alike.
    /// </summary>
    public int Draw(UiRenderer ui, PatchView view, IReadOnlyList<PatchTint> tints)
    {
        // Vertices are projected and sorted only when the view version changes or the tile count
        // no longer matches.
        if (_cachedFor != view.Version || _screen.Length != _tiles.Count) Rebuild(view);
        int polygons = 0;
        var viewport = view.Viewport;

        foreach (long key in _order)
        {
            int tile = (int)(key >> 32);
            int cell = (int)(key & uint.MaxValue);
            var t = _tiles[tile];
            var s = _screen[tile];
            int cx = cell % t.Nx, cz = cell / t.Nx;
            // Cell corners: i and j on row cz, k and l one row up; they are passed in a, b, d, c
            // order so they go round the quad.
            int i = t.Vertex(cx, cz), j = i + 1, k = i + t.Nx + 1, l = k + 1;
            System.Numerics.Vector2 a = s[i], b = s[j], c = s[k], d = s[l];

            float minX = NumericsMath.Min(NumericsMath.Min(a.X, b.X), NumericsMath.Min(c.X, d.X));
            float maxX = NumericsMath.Max(NumericsMath.Max(a.X, b.X), NumericsMath.Max(c.X, d.X));
            float minY = NumericsMath.Min(NumericsMath.Min(a.Y, b.Y), NumericsMath.Min(c.Y, d.Y));
            float maxY = NumericsMath.Max(NumericsMath.Max(a.Y, b.Y), NumericsMath.Max(c.Y, d.Y));
            // Cells whose screen bounding box misses the viewport are skipped entirely.
            if (maxX < viewport.X || minX > viewport.X + viewport.W || maxY < viewport.Y || minY > viewport.Y + viewport.H)
                continue;
            bool whole = minX >= viewport.X && maxX <= viewport.X + viewport.W
                           && minY >= viewport.Y && maxY <= viewport.Y + viewport.H;
            // Fading and tinting are sampled at the cell centre, rounded down to whole world
            // units.
            var shade = Blend(t.Shade[cell], t.X0 + cx * t.Stride + t.Stride / 2, t.Z0 + cz * t.Stride + t.Stride / 2, tints);
            var fill = new System.Numerics.Vector4(shade, 1);

            if (whole) polygons += EmitCell(ui, a, b, d, c, fill);
            else
            {
                var clip = view.ClipPolygon([a, b, d, c]);
                // Fans the clipped polygon into triangles, n - 2 for n vertices, each passed with
                // its last vertex repeated to fill the four-corner call.
                for (int n = 1; n + 1 < clip.Count; n++) { ui.Polygon(clip[0], clip[n], clip[n + 1], clip[n + 1], fill); polygons++; }
            }
        }
        return polygons;
    }

    System.Numerics.Vector3 Blend(System.Numerics.Vector3 shade, int x, int z, IReadOnlyList<PatchTint> tints)
    {
        // Chebyshev distance over the half extent, so the fade follows square rings.
        float distance = NumericsMath.Max(NumericsMath.Abs(x - CentreX), NumericsMath.Abs(z - CentreZ)) / _halfExtent;
        if (distance > FadeFrom)
        {
            // Smoothstep from FadeFrom to the edge: at distance 0.81, t is 0.5 and the shade lies
            // halfway to Backdrop.
            float t = NumericsMath.Clamp((distance - FadeFrom) / (1 - FadeFrom), 0f, 1f);
            shade = System.Numerics.Vector3.Lerp(shade, Backdrop, t * t * (3 - 2 * t));
        }
        // Tints are applied in list order, so later ones cover earlier ones where their rectangles
        // overlap.
        for (int n = 0; n < tints.Count; n++)
        {
            var tint = tints[n];
            if (!tint.Rect.Contains(x, z)) continue;
            float alpha = tint.Colour.W;
            // A tint is read as the owner's own hue over the ground within it.
            shade = shade * (1 - alpha) + new System.Numerics.Vector3(tint.Colour.X, tint.Colour.Y, tint.Colour.Z) * alpha;
        }
        return shade;
    }

    /// <summary>
    /// The z of (q - p) × (r - q): the sign of the turn made at q.
    /// </summary>
    static float Cross(System.Numerics.Vector2 p, System.Numerics.Vector2 q, System.Numerics.Vector2 r)
        => (q.X - p.X) * (r.Y - q.Y) - (q.Y - p.Y) * (r.X - q.X);

    /// <summary>
    /// One whole, unclipped cell, reusing its own corners. A convex quad is one polygon; a folded
    /// quad (one corner inside the triangle the other three make) is drawn as two triangles.
    /// Returns the number of polygons emitted.
    /// </summary>
    internal static int EmitCell(UiRenderer ui, System.Numerics.Vector2 a, System.Numerics.Vector2 b,
        System.Numerics.Vector2 d, System.Numerics.Vector2 c, System.Numerics.Vector4 fill)
    {
        // Turns at b, d, c and a in that order. If all four share a sign the quad is convex.
        float pt = Cross(a, b, d), pr = Cross(b, d, c), pb = Cross(d, c, a), pl = Cross(c, a, b);
        int sign = (pt > 0 ? 1 : 0) + (pr > 0 ? 1 : 0) + (pb > 0 ? 1 : 0) + (pl > 0 ? 1 : 0);
        if (sign == 0 || sign == 4) { ui.Polygon(a, b, d, c, fill); return 1; }
        // The quad is split along a diagonal. With one positive turn it uses a–d when that turn is
        // at a or d. With two or three positive turns it uses a–d when a or d turns
        // non-positively. Otherwise it uses b–c.
        bool lone = sign == 1 ? pl > 0 || pr > 0 : pl <= 0 || pr <= 0;
        if (lone) { ui.Polygon(a, b, d, d, fill); ui.Polygon(a, d, c, c, fill); }
        else { ui.Polygon(b, d, c, c, fill); ui.Polygon(b, c, a, a, fill); }
        return 2;
    }

    /// <summary>
    /// Transform, project and centroid-sort the quads once per view version, not once per frame.
    /// </summary>
    void Rebuild(PatchView view)
    {
        _screen = new System.Numerics.Vector2[_tiles.Count][];
        // Quads is the number of unskipped cells, so both lists are allocated once at their final
        // size.
        var depths = new List<float>(Quads);
        var keys = new List<long>(Quads);
        for (int ti = 0; ti < _tiles.Count; ti++)
        {
            var t = _tiles[ti];
            var screen = new System.Numerics.Vector2[t.World.Length];
            float[] depth = new float[t.World.Length];
            // Each vertex is projected once and shared by up to four cells.
            for (int v = 0; v < t.World.Length; v++)
            {
                var p = view.ToView(t.World[v]);
                screen[v] = view.ToScreen(p);
                depth[v] = p.Z;
            }
            for (int j = 0; j < t.Nz; j++) for (int i = 0; i < t.Nx; i++)
            {
                int cell = j * t.Nx + i;
                if (t.Skip[cell]) continue;
                int v = t.Vertex(i, j);
                // Cell depth is the mean view-space Z of its four corners.
                depths.Add((depth[v] + depth[v + 1] + depth[v + t.Nx + 1] + depth[v + t.Nx + 2]) * 0.25f);
                // The cast to uint stops the cell index from sign-extending into the tile bits.
                keys.Add((long)ti << 32 | (uint)cell);
            }
            _screen[ti] = screen;
        }
        var orderedDepths = depths.ToArray();
        var ordered = keys.ToArray();
        // Sorts the keys by ascending depth, carrying each key along with its own depth.
        Array.Sort(orderedDepths, ordered);
        _order = ordered;
        _cachedFor = view.Version;
    }
}
