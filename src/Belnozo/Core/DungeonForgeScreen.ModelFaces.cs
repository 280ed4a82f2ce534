using System.Numerics;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public sealed partial class DungeonForgeScreen : IForgeTab
{
    // -- 3D model faces (cycles+guidebook/logbooks-and-catalogues.md §4.4) ----
    // Derived per ASSET BLUEPRINT, not per entry — assets are content, entries are
    // layout, so one authored torch paints every lamp the room holds. Cached so the
    // greedy-meshing pass runs once per model, not per frame.

    /// <summary>One quad of a model: a normal, and the face's four corners (model-local,
    /// unscaled). Buried faces are never emitted.</summary>
    private sealed record ModelFace(Vector3 Normal, Vector3[] Corners, BlockType Block);

    private sealed class ModelFaces
    {
        public ModelFaces(List<ModelFace> faces) => Faces = faces;
        public List<ModelFace> Faces { get; }
    }

    private static ModelFaces ModelFacesOf(AssetBlueprint asset)
    {
        if (FaceCache.TryGetValue(asset, out var cached)) return cached;

        // Cells are shifted so the smallest X, Y and Z become 0, which gives face corners from 0
        // to the model's extent. An asset with no cells would throw here, because Min on an empty
        // sequence throws.
        int minX = asset.Cells.Min(c => c.X), minY = asset.Cells.Min(c => c.Y), minZ = asset.Cells.Min(c => c.Z);
        var map = new Dictionary<(int, int, int), BlockType>(asset.Cells.Count);
        foreach (var c in asset.Cells) map[(c.X - minX, c.Y - minY, c.Z - minZ)] = c.Block;

        var faces = new List<ModelFace>();
        for (int axis = 0; axis < 3; axis++)
        for (int side = 0; side < 2; side++)
        {
            // The two in-plane axes go round from the normal axis (0→1,2; 1→2,0; 2→0,1), so u and
            // v never repeat the normal's axis.
            int da = (axis + 1) % 3, dv = (axis + 2) % 3;
            var n = new int[3];
            n[axis] = side == 1 ? 1 : -1;

            // cell cross-section on one coordinate plane → the face quads, greedy-meshed:
            // runs along u, then the rectangle spreads along v
            var planes = new Dictionary<int, Dictionary<(int, int), BlockType>>();
            foreach (var ((x, y, z), block) in map)
            {
                var c = new[] { x, y, z };
                // A face shows only when the next cell along the normal is empty. Two touching
                // cells hide the faces between them and emit nothing there.
                if (map.ContainsKey((x + n[0], y + n[1], z + n[2]))) continue;       // buried face
                if (!planes.TryGetValue(c[axis], out var pl)) planes[c[axis]] = pl = new Dictionary<(int, int), BlockType>();
                pl[(c[da], c[dv])] = block;
            }
            foreach (var (p, cells) in planes)
            {
                var mask = cells;
                var done = new HashSet<(int, int)>();
                // Cells are visited by v, then u, so each rectangle starts at its lowest-v,
                // lowest-u corner and only grows toward +u and +v.
                foreach (var start in mask.OrderBy(kv => kv.Key.Item2).ThenBy(kv => kv.Key.Item1))
                {
                    if (done.Contains(start.Key)) continue;
                    var (su, sv) = start.Key; var block = start.Value;
                    int run = 1;
                    while (mask.TryGetValue((su + run, sv), out var b) && b == block && !done.Contains((su + run, sv))) run++;
                    int height = 1;
                    // A row is added only if every cell of the run is present, has the same block
                    // and is not yet covered. Example: a 3×2 patch of one block gives run 3 and
                    // height 2, so one quad.
                    while (Enumerable.Range(0, run).All(i =>
                    {
                        var k = (su + i, sv + height);
                        return mask.TryGetValue(k, out var b) && b == block && !done.Contains(k);
                    })) height++;
                    for (int du = 0; du < run; du++) for (int dvv = 0; dvv < height; dvv++) done.Add((su + du, sv + dvv));

                    // A +side face lies on the far plane of its cell. A cell at coordinate 2
                    // facing + gives a quad at 3, and facing − gives a quad at 2.
                    int plane = p + side;
                    var npos = new Vector3(n[0], n[1], n[2]);
                    faces.Add(new ModelFace(npos,
                        new[] { Q(su, sv), Q(su + run, sv), Q(su + run, sv + height), Q(su, sv + height) }, block));

                    Vector3 Q(int uc, int vc)
                    { var c = new[] { 0, 0, 0 }; c[axis] = plane; c[da] = uc; c[dv] = vc; return new Vector3(c[0], c[1], c[2]); }
                }
            }
        }
        var built = new ModelFaces(faces);
        // The result is stored under the blueprint itself, so every entry that uses the same asset
        // shares this face list.
        FaceCache.AddOrUpdate(asset, built);
        return built;
    }

    /// <summary>One clickable quad drawn on the room map face.</summary>
    private readonly record struct Facet(float Depth, Vector2[] Quad, Vector4 Fill, bool Outline, Action Click, Action RightClick);

    /// <summary>Test seam: the trap kind a wall-click would place (cycles tab select=).</summary>
    internal void SelectTrapForChecks(string kind) =>
        _geomTrapKind = Math.Max(0, Array.IndexOf(TrapKinds.All, kind));

    /// <summary>Test seam: rotate the picked tool's piece.</summary>
    internal void RotateForChecks() => RotateGeomTool();

    /// <summary>Test seam: the open room's live trap list.</summary>
    internal IReadOnlyList<RoomTrap> TrapsForChecks => _geom?.Traps ?? new List<RoomTrap>();

    /// <summary>Test seam: drop a trap into the open room.</summary>
    internal void AddTrapForChecks(RoomTrap trap)
    {
        if (_geom == null) return;
        // A room may still have no trap list, so one is created before the first add.
        _geom.Traps ??= new List<RoomTrap>();
        _geom.Traps.Add(trap);
    }

    /// <summary>Test seam: remove trap #index (cycles tab remove=).</summary>
    internal void RemoveTrapForChecks(int index)
    {
        var traps = _geom?.Traps;
        // An out-of-range index does nothing and does not throw.
        if (traps != null && index >= 0 && index < traps.Count) RemoveTrap(traps[index]);
    }

    /// <summary>Test seam: turn trap #index to its next rotation (cycles tab rotate=).</summary>
    internal void TurnTrapForChecks(int index)
    {
        var traps = _geom?.Traps;
        if (traps != null && index >= 0 && index < traps.Count) TurnTrap(traps[index]);
    }

    /// <summary>Test seam: nudge trap #index's phase or period one step (cycles tab
    /// nudge=period|phase &amp; dir=±1).</summary>
    internal void StepTrapForChecks(int index, bool period, int direction)
    {
        var traps = _geom?.Traps;
        if (traps == null || index < 0 || index >= traps.Count) return;
        if (period) StepPeriod(traps[index], direction);
        else StepPhase(traps[index], direction);
    }

    /// <summary>Test seam: draw the ROOM-EDIT face at a pinned size (cycles tab
    /// view=&lt;w&gt;&lt;h&gt;).</summary>
    internal void DrawRoomForChecks(int width, int height) => DrawGeometryEditor(width, height);

    /// <summary>Test seam: the trap a tile's click would place (cycles tab
    /// trappable=&lt;x,y,z&gt;).</summary>
    internal RoomTrap TrapAheadForChecks(int x, int y, int z) =>
        NewTrap(_geom, TrapKindName, x, Math.Max(0, y), z);

    private static void AddAssetBox(List<(Vector3, Vector3, Vector4)> boxes, string assetId, float cx, float baseY, float cz, Vector4 tint, int rotation = 0)
    {
        var asset = BuildingDesign.ResolveAsset(assetId);
        if (asset == null || asset.Cells.Count == 0) return;
        // Each cell is a quarter unit. Cells spanning X 0..3 give a width of 4 × 0.25 = 1.0.
        float w = (asset.Cells.Max(c => c.X) - asset.Cells.Min(c => c.X) + 1) * 0.25f;
        float h = (asset.Cells.Max(c => c.Y) - asset.Cells.Min(c => c.Y) + 1) * 0.25f;
        float d = (asset.Cells.Max(c => c.Z) - asset.Cells.Min(c => c.Z) + 1) * 0.25f;
        // Odd rotations are quarter or three-quarter turns, which swap footprint width and depth.
        // Even rotations keep them.
        if ((rotation & 1) != 0) (w, d) = (d, w);           // turned a quarter
        // The box is centred on cx and cz and stands on baseY, growing upward by h.
        boxes.Add((new Vector3(cx - w * 0.5f, baseY, cz - d * 0.5f),
                   new Vector3(cx + w * 0.5f, baseY + h, cz + d * 0.5f), tint));
    }

    private void AddShellBand(float y0, float y1, float lo, float hi, bool along, Vector3 corner, float nx, float nz, Vector4 neon)
    {
        var pa = along ? new Vector3(corner.X, y0, lo) : new Vector3(lo, y0, corner.Z);
        var pb = along ? new Vector3(corner.X, y1, hi) : new Vector3(hi, y1, corner.Z);
        // The count goes up only when AddWallRect reports that it drew the rectangle.
        if (AddWallRect(pa, pb, (int)nx, (int)nz, neon, false, ShellLineDepth)) _shellBands++;
    }

    /// <summary>Place at the floor cell under the mouse.</summary>
    private void PlaceUnderMouse()
    {
        if (FloorCellUnderMouse(0f) is var fl && fl.HasValue && GeomInBounds(fl.Value.X, 0, fl.Value.Z))
            GeomPlace(fl.Value.X, 0, fl.Value.Z);
    }

    /// <summary>Carve the floor cell under the mouse, one below ground.</summary>
    private void CarveUnderMouse()
    {
        // Carving works on layer −1, the cell below ground, so its bounds are checked at that
        // layer and not at 0.
        if (FloorCellUnderMouse(0f) is var fl && fl.HasValue && GeomInBounds(fl.Value.X, -1, fl.Value.Z))
            GeomCarve(fl.Value.X, -1, fl.Value.Z);
    }
}
