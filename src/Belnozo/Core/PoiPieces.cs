using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

// ════════════════════════════════════════════════════════════════════════════
//  The pieces a point of interest is drawn with on the bench, shared with the
// homestead's edit: boxes, prop models, buildings and their massing, castle
// walls and facing marks. A view that makes facets gets depth-sorted,
// flat-shaded quads (`EmitFacets` flushes them); a world sink takes the
// pieces whole and draws them its own way.
// ════════════════════════════════════════════════════════════════════════════

public static class PoiPieces
{
    /// <summary>One flat quad on the screen: its depth (larger is nearer), its corners, its fill,
    /// whether it is outlined, and what a click or right-click on it does.</summary>
    public readonly record struct Facet(float Depth, Vector2[] Quad, Vector4 Fill, bool Outline, Action? Click, Action? RightClick);

    /// <summary>A view the pieces are drawn into.</summary>
    public interface IView
    {
        /// <summary>A world point in view space.</summary>
        Vector3 ToView(Vector3 point);

        /// <summary>A world direction in view space; a face whose normal turns away is not drawn.</summary>
        Vector3 RotateDir(Vector3 direction);

        /// <summary>A view-space point on the screen.</summary>
        Vector2 Project(Vector3 view);

        void Add(Facet facet);
    }

    /// <summary>A view that takes the pieces whole instead of as facets.</summary>
    public interface IWorldSink : IView
    {
        void AddQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector4 fill, Action? rightClick = null);
        void AddProp(string assetId, float cx, float baseY, float cz, int rotation, float alpha, Action? rightClick, Vector4? tint);
        void AddHouse(StructureDefinition definition, string key, int cx, int cz, int rotation, float baseY, bool massing,
            Action? rightClick, Vector4? tint);
        void AddMark(Vector3 tip, Vector3 left, Vector3 right, Vector4 fill);
    }

    /// <summary>The region facets are cut to when they are emitted.</summary>
    public interface IClip
    {
        bool Holds(Vector2 point);
        bool Clip(ref Vector2 a, ref Vector2 b);
        List<Vector2> ClipPolygon(IReadOnlyList<Vector2> polygon);
    }

    /// <summary>The fill of a wall that stands as a ruin.</summary>
    public static readonly Vector4 RuinFill = new(0.46f, 0.42f, 0.36f, 1f);

    /// <summary>The fill of a wall that stands whole.</summary>
    public static readonly Vector4 WallFill = new(0.58f, 0.58f, 0.60f, 1f);

    /// <summary>The fill of a gateway's lintel.</summary>
    public static readonly Vector4 GatewayFill = new(0.50f, 0.38f, 0.24f, 1f);

    /// <summary>The fill of a facing mark.</summary>
    public static readonly Vector4 MarkFill = new(0.95f, 0.78f, 0.35f, 0.85f);

    /// <summary>The fill of a building drawn as its massing alone.</summary>
    public static readonly Vector4 MassFill = new(0.62f, 0.56f, 0.48f, 0.9f);

    /// <summary>
    /// The six outward faces of a unit cell: each face's normal and its four corners, indexed by
    /// bit (1 = +x, 2 = +y, 4 = +z).
    /// </summary>
    private static readonly (Vector3 Normal, int C0, int C1, int C2, int C3)[] CellFaces =
    {
        (new(1, 0, 0), 1, 3, 7, 5),
        (new(-1, 0, 0), 0, 4, 6, 2),
        (new(0, 1, 0), 2, 3, 7, 6),
        (new(0, -1, 0), 0, 1, 5, 4),
        (new(0, 0, 1), 4, 5, 7, 6),
        (new(0, 0, -1), 0, 1, 3, 2),
    };

    /// <summary>Shade a face by which way its normal points.</summary>
    private static float FaceShade(Vector3 normal)
    {
        if (normal.Y > 0.5f) return 1.00f;
        if (normal.Y < -0.5f) return 0.45f;
        if (MathF.Abs(normal.X) > 0.5f) return 0.64f;
        return 0.82f;
    }

    private static Vector4 Shaded(Vector4 fill, Vector3 normal)
    {
        float shade = FaceShade(normal);
        return new Vector4(fill.X * shade, fill.Y * shade, fill.Z * shade, fill.W);
    }

    /// <summary>A face as a facet of a view: none where it turns away from the eye.</summary>
    private static bool AddFace(IView view, Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector3 normal, Vector4 fill,
        bool outline, Action? click, Action? rightClick)
    {
        if (view.RotateDir(normal).Z < 0f) return false;
        Vector3 va = view.ToView(a), vb = view.ToView(b), vc = view.ToView(c), vd = view.ToView(d);
        view.Add(new Facet((va.Z + vb.Z + vc.Z + vd.Z) / 4f,
            new[] { view.Project(va), view.Project(vb), view.Project(vc), view.Project(vd) }, fill, outline, click, rightClick));
        return true;
    }

    /// <summary>A box from its low corner across its size: five faces, never the underside. A
    /// world sink takes the faces as quads; an outline-only box gives it none.</summary>
    internal static void AddBox(IView view, float x, float y, float z, float w, float h, float d, Vector4 fill,
        Action? rightClick = null, bool outlineOnly = false)
    {
        Span<Vector3> corner = stackalloc Vector3[8];
        for (int i = 0; i < 8; i++)
            corner[i] = new Vector3(x + ((i & 1) != 0 ? w : 0), y + ((i & 2) != 0 ? h : 0), z + ((i & 4) != 0 ? d : 0));
        foreach (var (normal, c0, c1, c2, c3) in CellFaces)
        {
            if (normal.Y < -0.5f) continue;
            Vector4 shaded = Shaded(fill, normal);
            if (view is IWorldSink sink)
            {
                if (!outlineOnly) sink.AddQuad(corner[c0], corner[c1], corner[c2], corner[c3], shaded, rightClick);
                continue;
            }
            AddFace(view, corner[c0], corner[c1], corner[c2], corner[c3], normal,
                outlineOnly ? shaded with { W = 0f } : shaded, true, null, rightClick);
        }
    }

    /// <summary>One cell of a voxel model, its faces that no neighbour hides: the cell's low
    /// corner and size, its fill, and whether a cell stands beside it on each face. Returns the
    /// facets made.</summary>
    internal static int AddVoxelCell(IView view, Vector3 low, float size, Vector4 fill, Func<int, bool> covered,
        Action? rightClick)
    {
        int made = 0;
        Span<Vector3> corner = stackalloc Vector3[8];
        for (int i = 0; i < 8; i++)
            corner[i] = low + new Vector3((i & 1) != 0 ? size : 0, (i & 2) != 0 ? size : 0, (i & 4) != 0 ? size : 0);
        for (int f = 0; f < CellFaces.Length; f++)
        {
            var (normal, c0, c1, c2, c3) = CellFaces[f];
            if (normal.Y < -0.5f || covered(f)) continue;
            if (AddFace(view, corner[c0], corner[c1], corner[c2], corner[c3], normal, Shaded(fill, normal), false, null, rightClick))
                made++;
        }
        return made;
    }

    /// <summary>A set of cells drawn as voxels of one size from an origin, each face hidden by a
    /// neighbour left out. Returns the facets made.</summary>
    internal static int AddVoxels(IView view, IReadOnlyDictionary<(int X, int Y, int Z), Vector4> cells, Vector3 origin,
        float size, Action? rightClick)
    {
        int made = 0;
        foreach (var ((x, y, z), fill) in cells)
        {
            bool Covered(int face)
            {
                var (normal, _, _, _, _) = CellFaces[face];
                return cells.ContainsKey((x + (int)normal.X, y + (int)normal.Y, z + (int)normal.Z));
            }
            made += AddVoxelCell(view, origin + new Vector3(x, y, z) * size, size, fill, Covered, rightClick);
        }
        return made;
    }

    /// <summary>An asset's model standing at a point, its footprint centred there: a world sink
    /// takes it whole, any other view gets its cells as quarter-block voxels (a small box where the
    /// asset is not known).</summary>
    internal static void AddPropModel(IView view, string assetId, float cx, float baseY, float cz, int rotation = 0,
        float alpha = 1f, Action? rightClick = null, Vector4? tint = null)
    {
        if (view is IWorldSink sink)
        {
            sink.AddProp(assetId, cx, baseY, cz, rotation, alpha, rightClick, tint);
            return;
        }
        AssetBlueprint? asset = BuildingDesign.ResolveAsset(assetId);
        if (asset is null || asset.Cells.Count == 0)
        {
            AddBox(view, cx - 0.4f, baseY, cz - 0.4f, 0.8f, 0.8f, 0.8f, tint ?? new Vector4(0.7f, 0.6f, 0.45f, alpha), rightClick);
            return;
        }
        var cells = BuildingDesign.FurnitureCells(asset, rotation);
        float spanX = (cells.Max(c => c.X) + 1) * DungeonFeature.PropScale;
        float spanZ = (cells.Max(c => c.Z) + 1) * DungeonFeature.PropScale;
        var coloured = new Dictionary<(int X, int Y, int Z), Vector4>();
        foreach (var (x, y, z, block) in cells)
        {
            if (block == BlockType.Air) continue;
            Vector3 colour = Blocks.Palette[(int)block];
            Vector4 fill = tint is { } t ? new Vector4(t.X, t.Y, t.Z, t.W * alpha) : new Vector4(colour, alpha);
            coloured[(x, y + asset.MountCells, z)] = fill;
        }
        AddVoxels(view, coloured, new Vector3(cx - spanX * 0.5f, baseY, cz - spanZ * 0.5f), DungeonFeature.PropScale, rightClick);
    }

    /// <summary>A structure's footprint once turned: its width on x and depth on z.</summary>
    public static (int Width, int Depth) WorldFootprint(StructureDefinition structure, int rotation) =>
        (rotation & 1) == 0 ? (structure.SizeX, structure.SizeZ) : (structure.SizeZ, structure.SizeX);

    /// <summary>
    /// The voxels of a structure as a ghost is drawn from them, built once for each structure,
    /// turn and coarseness: each cell's colour, in the structure's own turned space.
    /// </summary>
    internal sealed class GhostCache
    {
        private readonly Dictionary<(string Key, int Rotation, int Coarse), Dictionary<(int X, int Y, int Z), Vector4>> _ghosts = new();

        /// <summary>The turned, coarsened cells of a structure.</summary>
        internal IReadOnlyDictionary<(int X, int Y, int Z), Vector4> Cells(string key, StructureDefinition definition,
            Func<IPrefab>? prefab, int rotation, int coarse)
        {
            coarse = Math.Max(1, coarse);
            if (_ghosts.TryGetValue((key, rotation & 3, coarse), out var cached)) return cached;
            BuildStyle style = (prefab?.Invoke() as AuthoredPrefab)?.Style ?? BuildingPalette.PreviewStyle;
            var cells = new Dictionary<(int X, int Y, int Z), Vector4>();
            foreach (var ((x, y, z), material) in StructureCells.Of(definition).Blocks)
            {
                if (!BuildingPalette.IsDrawnSurface(material)) continue;
                BlockType block = AuthoredPrefab.ResolveMaterial(material, style);
                if (block == BlockType.Air) continue;
                var (tx, tz) = StructureFeature.Cell(0, 0, definition.SizeX, definition.SizeZ, rotation & 3, x, z);
                var key3 = (tx / coarse, y / coarse, tz / coarse);
                if (!cells.ContainsKey(key3)) cells[key3] = new Vector4(Blocks.Palette[(int)block], 1f);
            }
            _ghosts[(key, rotation & 3, coarse)] = cells;
            return cells;
        }

        /// <summary>How many faces a structure's ghost shows at a coarseness, none hidden by a
        /// neighbour (the ground's faces aside).</summary>
        internal int FaceCount(string key, StructureDefinition definition, int coarse)
        {
            var cells = Cells(key, definition, null, 0, coarse);
            int faces = 0;
            foreach (var (x, y, z) in cells.Keys)
                foreach (var (normal, _, _, _, _) in CellFaces)
                    if (normal.Y > -0.5f && !cells.ContainsKey((x + (int)normal.X, y + (int)normal.Y, z + (int)normal.Z)))
                        faces++;
            return faces;
        }
    }

    /// <summary>The coarseness, a power of two, at which every named structure's ghost together
    /// shows no more than <paramref name="budget"/> faces.</summary>
    internal static int CoarseFactor(GhostCache ghost, IEnumerable<string> structures, int budget)
    {
        var found = structures.Select(s => (Name: s, Definition: StructureLibrary.Find(s)))
            .Where(s => s.Definition != null).ToList();
        int coarse = 1;
        while (coarse < 16 && found.Sum(s => ghost.FaceCount(s.Name, s.Definition!, coarse)) > budget) coarse *= 2;
        return coarse;
    }

    /// <summary>A building from the library by name, standing at its centre (raised by its
    /// lift): its ghost voxels when detailed, its massing otherwise. Returns the facets made.</summary>
    internal static int AddBuilding(IView view, GhostCache ghost, string structure, int cx, int cz, int rotation,
        Action? rightClick, bool detailed = true, float baseY = 0f, int coarse = 0, int lift = 0)
    {
        if (StructureLibrary.Find(structure) is not { } definition) return 0;
        return AddBuilding(view, ghost, definition, structure,
            () => new AuthoredPrefab(definition, BuildingPalette.PreviewStyle),
            cx, cz, rotation, rightClick, detailed, baseY + lift, coarse);
    }

    /// <summary>A building standing at its centre: a world sink takes it whole with its facing
    /// mark; any other view gets its ghost voxels (<paramref name="ghostFloors"/>) or its massing,
    /// and the mark. Returns the facets made.</summary>
    internal static int AddBuilding(IView view, GhostCache ghost, StructureDefinition definition, string key,
        Func<IPrefab>? prefab, int cx, int cz, int rotation, Action? rightClick, bool ghostFloors, float baseY = 0f,
        int coarse = 0)
    {
        if (view is IWorldSink sink)
        {
            sink.AddHouse(definition, key, cx, cz, rotation & 3, baseY, false, rightClick, null);
            AddFacingMark(view, definition, cx, cz, rotation, baseY);
            return 0;
        }
        int made;
        if (!ghostFloors)
        {
            var (x0, z0, sx, sz) = StructureFeature.Anchor(cx, cz, definition.SizeX, definition.SizeZ, rotation & 3);
            AddBox(view, x0, baseY, z0, sx, Math.Max(2, definition.SizeY), sz, MassFill, rightClick);
            made = 5;
        }
        else
        {
            int step = Math.Max(1, coarse);
            var cells = ghost.Cells(key, definition, prefab, rotation, step);
            var (x0, z0, _, _) = StructureFeature.Anchor(cx, cz, definition.SizeX, definition.SizeZ, rotation & 3);
            made = AddVoxels(view, cells, new Vector3(x0, baseY + 1, z0), step, rightClick);
        }
        AddFacingMark(view, definition, cx, cz, rotation, baseY);
        return made + 1;
    }

    /// <summary>A building as its plain massing, in a wash: a world sink takes it whole.</summary>
    internal static void AddMassing(IView view, StructureDefinition definition, int cx, int cz, int rotation, Vector4 tint,
        Action? rightClick = null, float baseY = 0f)
    {
        if (view is IWorldSink sink)
            sink.AddHouse(definition, definition.Name, cx, cz, rotation & 3, baseY, true, rightClick, tint);
        else
        {
            var (x0, z0, sx, sz) = StructureFeature.Anchor(cx, cz, definition.SizeX, definition.SizeZ, rotation & 3);
            AddBox(view, x0, baseY, z0, sx, Math.Max(2, definition.SizeY), sz, tint, rightClick);
        }
        AddFacingMark(view, definition, cx, cz, rotation, baseY);
    }

    /// <summary>A flat arrow on the ground at a building's front door, pointing out of it (the
    /// middle of its +X side, turned, where it marks no door).</summary>
    internal static void AddFacingMark(IView view, StructureDefinition definition, int cx, int cz, int rotation, float baseY)
    {
        var (x0, z0, sx, sz) = StructureFeature.Anchor(cx, cz, definition.SizeX, definition.SizeZ, rotation & 3);
        float doorX, doorZ;
        int stepX, stepZ;
        if (StructureFeature.DoorWorld(new AuthoredPrefab(definition, BuildingPalette.PreviewStyle), x0, z0, rotation & 3) is { } door)
        {
            doorX = door.X + 0.5f;
            doorZ = door.Z + 0.5f;
            (stepX, stepZ) = (door.StepX, door.StepZ);
        }
        else
        {
            var (lx, lz) = StructureFeature.Point(x0, z0, definition.SizeX, definition.SizeZ, rotation & 3, definition.SizeX, definition.SizeZ * 0.5f);
            (doorX, doorZ) = (lx, lz);
            (stepX, stepZ) = (rotation & 3) switch { 1 => (0, 1), 2 => (-1, 0), 3 => (0, -1), _ => (1, 0) };
        }
        float y = baseY + 0.05f;
        var from = new Vector3(doorX + stepX, y, doorZ + stepZ);
        var tip = from + new Vector3(stepX, 0, stepZ) * 2f;
        var side = new Vector3(-stepZ, 0, stepX);
        Vector3 left = from + side, right = from - side;
        if (view is IWorldSink sink)
        {
            sink.AddMark(tip, left, right, MarkFill);
            return;
        }
        Vector3 vt = view.ToView(tip), vl = view.ToView(left), vr = view.ToView(right);
        view.Add(new Facet((vt.Z + vl.Z + vr.Z) / 3f - 900f,
            new[] { view.Project(vt), view.Project(vl), view.Project(vr), view.Project(vr) }, MarkFill, false, null, null));
    }

    /// <summary>A castle wall along its cells, <see cref="VillageWall.Height"/> tall, open under a
    /// lintel at each gate; a ruin stands broken, lower here and there. The ground under each cell
    /// is read where it is given.</summary>
    internal static void AddCastleWall(IView view, IReadOnlyList<(int X, int Z)> cells, IReadOnlyList<(int X, int Z)> gates,
        bool ruined, int centreX = 0, int centreZ = 0, Func<int, int, float>? ground = null)
    {
        var gateCells = new HashSet<(int X, int Z)>();
        foreach (var (gx, gz) in gates)
            foreach (var cell in cells)
                if (Math.Max(Math.Abs(cell.X - gx), Math.Abs(cell.Z - gz)) <= VillageWall.GateWidth / 2) gateCells.Add(cell);
        Vector4 fill = ruined ? RuinFill : WallFill;
        foreach (var (x, z) in cells)
        {
            float y = ground?.Invoke(x, z) ?? 0f;
            int height = VillageWall.Height;
            // A ruin's height falls away column by column, the same for the same wall.
            if (ruined) height = Math.Max(2, (int)(height * (0.35f + 0.65f * Noise.Hash2(x - centreX, z - centreZ, 4021))));
            if (gateCells.Contains((x, z)))
            {
                if (height > VillageWall.GateHeight)
                    AddBox(view, x, y + VillageWall.GateHeight, z, 1, height - VillageWall.GateHeight, 1, GatewayFill, null);
                continue;
            }
            AddBox(view, x, y, z, 1, height, 1, fill, null);
        }
    }

    /// <summary>Depth-sorts the facets and draws each, filled and outlined, with its click
    /// regions; the front-most clickable face under the mouse is lit. With a clip, fills and
    /// outlines are cut to it and a face is clickable only where it shows.</summary>
    internal static void EmitFacets(Widgets w, List<Facet> facets, IClip? clip = null)
    {
        facets.Sort((a, b) => a.Depth.CompareTo(b.Depth));
        int hot = -1;
        for (int i = facets.Count - 1; i >= 0; i--)
        {
            if (facets[i].Click == null && facets[i].RightClick == null) continue;
            if (!InQuad(facets[i].Quad, w.Mouse) || clip != null && !clip.Holds(w.Mouse)) continue;
            hot = i;
            break;
        }
        for (int i = 0; i < facets.Count; i++)
        {
            var (_, quad, fill, outline, click, rightClick) = facets[i];
            Vector4 shown = fill;
            if (i == hot)
                shown = new(MathF.Min(1, fill.X * 1.4f + 0.28f), MathF.Min(1, fill.Y * 1.4f + 0.34f),
                    MathF.Min(1, fill.Z * 1.4f + 0.28f), MathF.Max(fill.W, 0.72f));
            if (shown.W > 0)
            {
                if (clip == null) w.Ui.Polygon(quad[0], quad[1], quad[2], quad[3], shown);
                else
                {
                    List<Vector2> cut = clip.ClipPolygon(quad);
                    for (int k = 1; k + 1 < cut.Count; k++) w.Ui.Polygon(cut[0], cut[k], cut[k + 1], cut[k + 1], shown);
                }
            }
            if (outline)
            {
                var ink = new Vector4(0, 0, 0, MathF.Max(shown.W, 0.18f) * 0.5f);
                for (int j = 0; j < 4; j++)
                {
                    Vector2 a = quad[j], b = quad[(j + 1) & 3];
                    if (clip == null || clip.Clip(ref a, ref b)) w.Ui.Line(a, b, 1, ink);
                }
            }
            if (clip != null && !clip.Holds(Centre(quad))) continue;
            if (click != null) w.HotQuad(quad, click, false);
            if (rightClick != null) w.HotQuadRight(quad, rightClick, false);
        }
    }

    private static Vector2 Centre(Vector2[] quad) => (quad[0] + quad[1] + quad[2] + quad[3]) * 0.25f;

    /// <summary>Whether a point lies inside a convex four-point quad.</summary>
    private static bool InQuad(Vector2[] quad, Vector2 p)
    {
        bool neg = false, pos = false;
        for (int i = 0; i < 4; i++)
        {
            Vector2 a = quad[i], b = quad[(i + 1) & 3];
            float sign = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
            if (sign > 0) pos = true;
            else if (sign < 0) neg = true;
            if (neg && pos) return false;
        }
        return true;
    }
}
