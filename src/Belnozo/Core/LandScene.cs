using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.World.Features;
using static Belnozo.Core.PoiPieces;

namespace Belnozo.Core;

/// <summary>
/// The drawable world: props, houses, quads, decals and walls. Renderer-agnostic;
/// picking reads the same scene.
/// </summary>
internal sealed class LandScene : IWorldSink, IView
{
    /// <summary>The vertices one prop decal batch uploads per draw call.</summary>
    public const int DecalBatchVertices = 512 * 1024;
    /// <summary>Decal slots kept free of washes, for marks added afterwards.</summary>
    public const int DecalReserve = 2048;

    /// <summary>Most wash decals per scene: one batch (six vertices a decal) minus the reserve.</summary>
    public const int DecalBudget = DecalBatchVertices / 6 - DecalReserve;
    /// <summary>Above this many cells a wash samples 2×2 cells at a time.</summary>
    private const int WashCellsFine = 20000;
    /// <summary>Above this many cells a wash samples 4×4 cells at a time.</summary>
    private const int WashCellsCoarse = 80000;

    /// <summary>Bumps each rebuild. Renderers rebuild the batches only if this changes.</summary>
    public int Frame { get; private set; }

    /// <summary>Washes built fresh (not reused).</summary>
    public int WashesMade { get; private set; }


    // ---- scene inputs (renderer reads) --------------------------------

    public List<SceneProp> Props { get; } = new();

    public List<SceneHouse> Houses { get; } = new();
    public List<SceneQuad> Quads { get; } = new();
    public List<SceneDecal> Decals { get; } = new();
    public List<SceneWall> Walls { get; } = new();

    /// <summary>Pickable boxes (props, houses, bare picks) with their right-click actions.</summary>
    private readonly List<(Vector3 Min, Vector3 Max, Action? Pick, Action? RightClick, string Kind)> _boxes = new();
    private readonly List<(Vector3 A, Vector3 B, Vector3 C, Vector3 D, Action RightClick)> _faces = new();
    /// <summary>Washes from the previous rebuild, reused where the key matches.</summary>
    private Dictionary<(float, float, float, float, Vector4, int), List<SceneDecal>> _washesBefore = new();
    /// <summary>Washes laid in this rebuild, kept for the next one.</summary>
    private Dictionary<(float, float, float, float, Vector4, int), List<SceneDecal>> _washes = new();

    /// <summary>Scratch for the wall filter in <see cref="FacesToDraw"/>.</summary>
    private readonly List<SceneQuad> _drawn = new();

    /// <summary>Prop extents by (asset id, quarter turn, model).</summary>
    private static readonly Dictionary<(string, int, object), (float, float, float)> Extents = new();

    /// <summary>Clear every scene input (remembered washes stay for reuse).</summary>
    public void Clear()
    {
        Props.Clear();
        Houses.Clear();
        Quads.Clear();
        Decals.Clear();
        Walls.Clear();
        _boxes.Clear();
        _faces.Clear();
        (_washes, _washesBefore) = (_washesBefore, _washes);
        _washes.Clear();
        Frame++;
    }

    /// <summary>Throw away remembered floor washes (a restored save looks different).</summary>
    public void ForgetWashes()
    {
        _washes.Clear();
        _washesBefore.Clear();
    }

    // ---- floor cleaning cache -----------------------------------------

    /// <summary>
    /// Tint the ground under a world rectangle by its top cells. Runs of equal height
    /// merge into one flat decal; large rectangles sample 2×2 or 4×4 cells. A wash is
    /// reused across rebuilds while its rectangle, ink and ground version match.
    /// </summary>
    public void WashRect(Func<int, int, float> top, int groundVersion,
                         float x0, float z0, float x1, float z1, Vector4 ink, float lift = 0.07f)
    {
        // The negated comparisons also reject NaN bounds; a fully transparent ink lays nothing and
        // is not remembered.
        if (!(x1 > x0) || !(z1 > z0) || ink.W <= 0f)
        {
            return;
        }

        var key = (x0, z0, x1, z1, ink, groundVersion);
        // A wash already laid in this rebuild is found in _washes, so asking for the same
        // rectangle twice adds its decals twice; the key uses exact float and Vector4 equality, so
        // a rectangle moved by any fraction builds fresh.
        if (_washesBefore.TryGetValue(key, out var kept) || _washes.TryGetValue(key, out kept))
        {
            // Copy the entry forward, or it is gone after the next Clear swap.
            _washes[key] = kept;            // alive across this rebuild too
            AddDecals(kept);
            return;
        }

        int ax = (int)Math.Floor(x0), az = (int)Math.Floor(z0);
        int bx = (int)Math.Ceiling(x1), bz = (int)Math.Ceiling(z1);
        long cells = (long)(bx - ax) * (bz - az);
        // Caps each side at 8192 cells so a runaway rectangle cannot stall a rebuild; such a wash
        // is skipped, not cached, and does not count in WashesMade.
        if (cells <= 0 || bx - ax > 8192 || bz - az > 8192)
        {
            return;
        }

        WashesMade++;

        // Coarser steps keep the decal count down for big areas, e.g. 300×300 = 90000 cells
        // samples 4×4, giving at most 75×75 decals.
        int step = cells > WashCellsCoarse ? 4 : cells > WashCellsFine ? 2 : 1;

        // A coarse sample takes the highest top in its block, so the decal sits above every cell
        // it covers; it reads up to step-1 cells past bx and bz, so top must accept those.
        float Height(int x, int z)
        {
            if (step == 1)
            {
                return top(x, z);
            }
            float m = float.MinValue;
            for (int dz = 0; dz < step; dz++)
            {
                for (int dx = 0; dx < step; dx++)
                {
                    m = MathF.Max(m, top(x + dx, z + dz));
                }
            }
            return m;
        }

        var decals = new List<SceneDecal>();

        for (int z = az; z < bz; z += step)
        {
            // Clip the band to the true rectangle so the fractional edges of x0..x1 and z0..z1 are
            // not overhung.
            float z0b = MathF.Max(z, z0);
            float z1b = MathF.Min(z + step, z1);
            int x = ax;
            while (x < bx)
            {
                float h = Height(x, z) + lift;
                int x2 = x + step;
                // Equal heights merge along X only; each Z band starts fresh, so a flat 10×10 area
                // gives ten strip decals, not one.
                while (x2 < bx && Height(x2, z) + lift == h)
                {
                    x2 += step;
                }
                float x0b = MathF.Max(x, x0);
                float x1b = MathF.Min(x2, x1);
                decals.Add(new SceneDecal(new Vector3(x0b, h, z0b), new Vector3(x1b, h, z0b),
                                          new Vector3(x1b, h, z1b), new Vector3(x0b, h, z1b), ink));
                x = x2;
            }
        }
        _washes[key] = decals;
        AddDecals(decals);
    }

    /// <summary>Put cached/fresh wash decals in, up to the decal budget.</summary>
    private void AddDecals(List<SceneDecal> decals)
    {
        // Cached and fresh washes both stop at the budget; a wash cut short is still remembered
        // whole and re-offered next rebuild.
        int room = DecalBudget - Decals.Count;
        if (room <= 0)
        {
            return;
        }
        if (decals.Count <= room)
        {
            Decals.AddRange(decals);
        }
        else
        {
            Decals.AddRange(decals.Take(room));
        }
    }

    public bool IsEmpty => Props.Count == 0 && Houses.Count == 0 && Quads.Count == 0 && Decals.Count == 0 && Walls.Count == 0;

    // ---- staged walls --------------------------------------------------

    /// <summary>Says whether a wall is already built.</summary>
    public Func<string, bool>? LaidWall { get; set; }

    public bool WallIsLaid(string key) => LaidWall?.Invoke(key) == true;

    /// <summary>Record one wall (its cells, gates, centre and range of quads).</summary>
    public SceneWall AddWall(string key, IReadOnlyList<(int X, int Z)> cells,
                              IReadOnlyList<(int X, int Z)> gates, int centreX, int centreZ,
                              int firstQuad, int endQuad)
    {
        var wall = new SceneWall
        {
            Key = key, Cells = cells, Gates = gates, CentreX = centreX, CentreZ = centreZ,
                     FirstQuad = firstQuad, EndQuad = endQuad,
        };
        Walls.Add(wall);
        return wall;
    }

    /// <summary>Quads to draw: all but those that belong to standing walls.</summary>
    public IReadOnlyList<SceneQuad> FacesToDraw()
    {
        // Fast path returns Quads itself, so callers get either the live list or the shared
        // scratch and must not keep it past the next call.
        if (!Walls.Exists(w => w.Standing))
        {
            return Quads;
        }
        _drawn.Clear();
        int next = 0;
        // Assumes Walls are in quad order with non-overlapping [FirstQuad, EndQuad) ranges; next
        // only moves forward, so one pass covers every quad.
        for (int i = 0; i < Quads.Count; i++)
        {
            while (next < Walls.Count && Walls[next].EndQuad <= i)
            {
                next++;
            }
            // Quads before the current wall's range, between walls, or past the last wall are
            // always drawn.
            if (next >= Walls.Count || !Walls[next].Standing || i < Walls[next].FirstQuad)
            {
                _drawn.Add(Quads[i]);
            }
        }
        return _drawn;
    }

    Vector3 IView.ToView(Vector3 point) => point;

    Vector3 IView.RotateDir(Vector3 direction) => direction;

    Vector2 IView.Project(Vector3 view) => new(view.X, view.Z);

    void IView.Add(Facet facet)
    {
    }

    public void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d,
                         Vector4 fill, Action? rightClick)
    {
        if (fill.W <= 0f)
        {
            return;
        }
        Quads.Add(new SceneQuad(a, b, c, d, fill));
        if (rightClick != null)
        {
            _faces.Add((a, b, c, d, rightClick));
        }
    }

    public void AddProp(string assetId, float cx, float baseY, float cz, int rotation,
                         float alpha, Action? rightClick, Vector4? tint)
    {
        // Zero width means the asset did not resolve or has no cells; such a prop is neither drawn
        // nor pickable.
        var (w, h, d) = PropExtent(assetId, rotation);
        if (w <= 0f)
        {
            return;
        }
        // Props below 0.75 alpha are flagged for the see-through path rather than carrying the
        // alpha value.
        Props.Add(new SceneProp(assetId, cx, baseY, cz, rotation & 3, tint, alpha < 0.75f));
        if (rightClick != null)
        {
            _boxes.Add((new Vector3(cx - w * 0.5f, baseY, cz - d * 0.5f),
                        new Vector3(cx + w * 0.5f, baseY + h, cz + d * 0.5f), null, rightClick, "prop"));
        }
    }

    public Func<string, int, int, int, bool>? Laid { get; set; }

    public void AddHouse(StructureDefinition definition, string key, int cx, int cz,
                          int rotation, float baseY, bool massing, Action? rightClick, Vector4? tint)
    {
        var (x, z, sx, sz) = StructureFeature.Anchor(cx, cz, definition.SizeX, definition.SizeZ, rotation & 3);
        var min = new Vector3(x, baseY, z);
        // Houses are at least two blocks tall for picking and curtains, even if SizeY is smaller.
        var max = new Vector3(x + sx, baseY + Math.Max(2, definition.SizeY), z + sz);
        // A house already laid in the world is drawn only as a faint tinted outline (0.34 alpha);
        // its pick box is still added.
        if (Laid?.Invoke(key, cx, cz, rotation & 3) == true)
        {
            if (tint.HasValue)
            {
                var t = tint.GetValueOrDefault();
                AddCurtain(min, max, new Vector4(t.X, t.Y, t.Z, 0.34f));
            }
        }
        else
        {
            Houses.Add(new SceneHouse(definition, key, cx, cz, rotation & 3, baseY, tint, massing, rightClick == null));
        }
        if (rightClick != null)
        {
            _boxes.Add((min, max, null, rightClick, "house"));
        }
    }

    /// <summary>Four side quads and a fainter top quad around a box.</summary>
    public void AddCurtain(Vector3 min, Vector3 max, Vector4 colour)
    {
        var a = new Vector3(min.X, min.Y, min.Z);
        var b = new Vector3(max.X, min.Y, min.Z);
        var c = new Vector3(max.X, min.Y, max.Z);
        var d = new Vector3(min.X, min.Y, max.Z);
        var e = new Vector3(min.X, max.Y, min.Z);
        var f = new Vector3(max.X, max.Y, min.Z);
        var g = new Vector3(max.X, max.Y, max.Z);
        var h = new Vector3(min.X, max.Y, max.Z);
        Quads.Add(new SceneQuad(a, b, f, e, colour));
        Quads.Add(new SceneQuad(b, c, g, f, colour));
        Quads.Add(new SceneQuad(c, d, h, g, colour));
        Quads.Add(new SceneQuad(d, a, e, h, colour));
        Quads.Add(new SceneQuad(e, f, g, h, colour with { W = colour.W * 0.7f }));
    }

    public static readonly Vector4 MarkFill = new(0.95f, 0.78f, 0.35f, 0.85f);

    /// <summary>A flat triangular marker (the last corner repeats the right one).</summary>
    public void AddMark(Vector3 tip, Vector3 left, Vector3 right, Vector4 fill)
    {
        // The repeated corner keeps a triangle in the four-corner decal shape; it bypasses the
        // budget, which is why DecalReserve is left free.
        Decals.Add(new SceneDecal(tip, left, right, right, fill));
    }

    /// <summary>A pickable box with nothing drawn for it.</summary>
    public void AddPick(Vector3 min, Vector3 max, Action rightClick)
    {
        _boxes.Add((min, max, null, rightClick, "pick"));
    }

    // ---- picking (ray vs the scene's facets) --------------------------

    // ---- prop extents (from the asset, cached) ------------------------

    /// <returns>(width X, height, depth Z) in blocks, rotated.</returns>
    internal static (float W, float H, float D) PropExtent(string assetId, int rotation)
    {
        var model = BuildingDesign.ResolveAsset(assetId);
        if (model == null || model.Cells.Count == 0)
        {
            return (0, 0, 0);
        }
        // The model object is part of the key, so a re-resolved asset with a new model gets its
        // own entry.
        var key = (assetId, rotation & 3, (object)model);
        if (Extents.TryGetValue(key, out var cached))
        {
            return cached;
        }
        int minX = int.MaxValue, minY = int.MaxValue, minZ = int.MaxValue;
        int maxX = int.MinValue, maxY = int.MinValue, maxZ = int.MinValue;
        foreach (var cell in model.Cells)
        {
            int rx, rz;
            (rx, rz) = (rotation & 3) switch
            {
                1 => (-cell.Z, cell.X),
                2 => (-cell.X, -cell.Z),
                3 => (cell.Z, -cell.X),
                _ => (cell.X, cell.Z),
            };
            if (rx < minX)
            {
                minX = rx;
            }
            if (rx > maxX)
            {
                maxX = rx;
            }
            if (cell.Y < minY)
            {
                minY = cell.Y;
            }
            if (cell.Y > maxY)
            {
                maxY = cell.Y;
            }
            if (rz < minZ)
            {
                minZ = rz;
            }
            if (rz > maxZ)
            {
                maxZ = rz;
            }
        }
        // Cells are quarter-blocks, so a span of 8 cells gives 2 blocks.
        var value = ((maxX - minX + 1) * 0.25f,
                                 (maxY - minY + 1) * 0.25f,
                                 (maxZ - minZ + 1) * 0.25f);
        // The whole cache is dropped past 512 entries rather than evicting singly, so it stays
        // small at the cost of recomputing.
        if (Extents.Count > 512)
        {
            Extents.Clear();
        }
        Extents[key] = value;
        return value;
    }

    /// <summary>Nearest box or face hit by the ray that has a right-click action, with that action.</summary>
    public (float Distance, Action Action, string Kind)? PickRight(Vector3 origin, Vector3 direction)
    {
        var bestT = float.MaxValue;
        Action? best = null;
        string bestKind = "";
        foreach (var (min, max, _, rightClick, kind) in _boxes)
        {
            // The negated test lets an equal-distance later hit take over, and never lets NaN win.
            if (rightClick != null && RayBox(origin, direction, min, max, out float hit) && !(hit >= bestT))
            {
                bestT = hit;
                best = rightClick;
                bestKind = kind;
            }
        }
        foreach (var (a, b, c, d, rightClick) in _faces)
        {
            // The quad is tested as two triangles (a,b,c) and (a,c,d), which assumes it is planar
            // and convex.
            if (RayTriangle(origin, direction, a, b, c, out float t) ||
                RayTriangle(origin, direction, a, c, d, out t))
                if (!(t >= bestT))
                {
                    bestT = t;
                    best = rightClick;
                    bestKind = "face";
                }
        }
        return best == null ? null : (bestT, best, bestKind);
    }

    /// <summary>Nearest box with a right-click action that is not a bare pick — for the hover outline.</summary>
    public (Vector3 Min, Vector3 Max, string Kind)? PickBox(Vector3 origin, Vector3 direction)
    {
        float bestT = float.MaxValue;
        (Vector3 Min, Vector3 Max, string Kind)? best = default;
        foreach (var (min, max, _, rightClick, kind) in _boxes)
        {
            if (rightClick != null && kind != "pick" && RayBox(origin, direction, min, max, out float t) && !(t >= bestT))
            {
                bestT = t;
                best = (min, max, kind);
            }
        }
        return best;
    }

    internal static bool RayBox(Vector3 origin, Vector3 direction, Vector3 min, Vector3 max, out float t)
    {
        t = 0f;
        float t0 = 0f, t1 = float.MaxValue;
        for (int axis = 0; axis < 3; axis++)
        {
            float o = axis == 0 ? origin.X : axis == 1 ? origin.Y : origin.Z;
            float d = axis == 0 ? direction.X : axis == 1 ? direction.Y : direction.Z;
            float lo = axis == 0 ? min.X : axis == 1 ? min.Y : min.Z;
            float hi = axis == 0 ? max.X : axis == 1 ? max.Y : max.Z;
            // A ray parallel to a slab misses unless its origin already lies within that slab.
            if (MathF.Abs(d) < 1e-9f)
            {
                if (o < lo || o > hi)
                {
                    return false;
                }
            }
            else
            {
                float a = (lo - o) / d, b = (hi - o) / d;
                if (a > b)
                {
                    (a, b) = (b, a);
                }
                // t0 starts at 0, so a box around the origin reports a hit at distance 0.
                t0 = MathF.Max(t0, a);
                t1 = MathF.Min(t1, b);
                if (t0 > t1)
                {
                    return false;
                }
            }
        }
        t = t0;
        return true;
    }

    internal static bool RayTriangle(Vector3 origin, Vector3 direction, Vector3 a, Vector3 b, Vector3 c, out float t)
    {
        t = 0f;
        var ab = b - a;
        var ac = c - a;
        var pv = Vector3.Cross(direction, ac);
        float det = Vector3.Dot(ab, pv);
        // A near-zero determinant means the ray runs parallel to the triangle's plane.
        if (MathF.Abs(det) < 1e-9f)
        {
            return false;
        }
        float inv = 1f / det;
        var tv = origin - a;
        float u = Vector3.Dot(tv, pv) * inv;
        if (u < 0f || u > 1f)
        {
            return false;
        }
        var qv = Vector3.Cross(tv, ab);
        float v = Vector3.Dot(direction, qv) * inv;
        if (v < 0f || u + v > 1f)
        {
            return false;
        }
        t = Vector3.Dot(ac, qv) * inv;
        // Hits behind or exactly at the origin are rejected.
        return t > 0f;
    }
}

/// <summary>One built world frame: the scene plus lazy lookups around it and the player's hide-lists.</summary>
internal sealed class LandWorldFrame
{
    public required LandScene Scene { get; set; }

    /// <summary>Props near the focus, fetched on demand.</summary>
    public Func<IReadOnlyList<(string AssetId, Vector3 Anchor, bool Wall, int Rotation)>?>? PropsNearFocus { get; init; }

    /// <summary>Buildings near the focus, fetched on demand.</summary>
    public Func<IReadOnlyList<StructureFeature>?>? DetailNearFocus { get; init; }

    public Func<int, int, int, bool>? IsSolid { get; init; }

    public Func<int, int, BuildStyle>? StyleAt { get; init; }

    /// <summary>Height of the bare ground at a column.</summary>
    public Func<int, int, int>? NaturalHeight { get; init; }

    public ITerrainSampler? Terrain { get; init; }

    /// <summary>Props the player hid, by (asset, x, z).</summary>
    public IReadOnlySet<(string AssetId, int X, int Z)> HiddenProps { get; set; } = new HashSet<(string, int, int)>();

    /// <summary>Buildings the player hid, by (asset, origin x, origin z, rotation).</summary>
    public IReadOnlyList<(string AssetId, int X, int Z, int Rotation)> HiddenBuildings { get; set; } = Array.Empty<(string, int, int, int)>();

    /// <summary>Fill <paramref name="into"/> with the given props, then those near the focus, skipping hidden props and repeats of a cell.</summary>
    public void MergeProps(IReadOnlyList<(string AssetId, Vector3 Anchor, bool Wall, int Rotation)>? props,
                            List<(string AssetId, Vector3 Anchor, bool Wall, int Rotation)> into, HashSet<(string, int, int, int)> seen)
    {
        into.Clear();
        seen.Clear();
        if (props != null)
        {
            foreach (var prop in props)
            {
                var p = prop;
                // Hidden props match on floored X and Z only, so hiding one hides every prop of
                // that asset in the column, at any height.
                if (HiddenProps.Contains((p.AssetId, (int)MathF.Floor(p.Anchor.X), (int)MathF.Floor(p.Anchor.Z))))
                {
                    continue;
                }
                into.Add(p);
                // Repeats are keyed on floored X, Y and Z, so two props of one asset stacked in a
                // column both stay.
                seen.Add((p.AssetId, (int)MathF.Floor(p.Anchor.X), (int)MathF.Floor(p.Anchor.Y), (int)MathF.Floor(p.Anchor.Z)));
            }
        }
        var near = PropsNearFocus?.Invoke();
        if (near == null)
        {
            return;
        }
        foreach (var prop in near)
        {
            var p = prop;
            // Given props go first, so a nearby prop in the same cell is the one skipped.
            if (!HiddenProps.Contains((p.AssetId, (int)MathF.Floor(p.Anchor.X), (int)MathF.Floor(p.Anchor.Z))) &&
                seen.Add((p.AssetId, (int)MathF.Floor(p.Anchor.X), (int)MathF.Floor(p.Anchor.Y), (int)MathF.Floor(p.Anchor.Z))))
            {
                into.Add(p);
            }
        }
    }

    /// <summary>Is this building hidden by the player? Matches origin, quarter turn and name.</summary>
    public bool IsHiddenBuilding(StructureFeature building)
    {
        foreach (var (assetId, x, z, rotation) in HiddenBuildings)
        {
            // Rotations compare as quarter turns, so 1 and 5 match; the name comparison is
            // case-sensitive.
            if (building.OriginX == x && building.OriginZ == z && (building.Rotation & 3) == (rotation & 3) &&
                string.Equals(building.Name, assetId, StringComparison.Ordinal))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Fill <paramref name="into"/> with the given buildings, then those near the focus, skipping hidden ones and repeats.</summary>
    public void MergeDetail(IReadOnlyList<StructureFeature>? detail,
                             List<StructureFeature> into, HashSet<StructureFeature> seen)
    {
        into.Clear();
        seen.Clear();
        if (detail != null)
        {
            foreach (var building in detail)
            {
                // seen uses StructureFeature equality; if that is reference equality, an identical
                // building from both lists appears twice.
                if (!IsHiddenBuilding(building) && seen.Add(building))
                {
                    into.Add(building);
                }
            }
        }
        var near = DetailNearFocus?.Invoke();
        if (near == null)
        {
            return;
        }
        foreach (var building in near)
        {
            if (!IsHiddenBuilding(building) && seen.Add(building))
            {
                into.Add(building);
            }
        }
    }
}
