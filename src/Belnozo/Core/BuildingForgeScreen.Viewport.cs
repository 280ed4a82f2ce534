/*
 * Renders and picks in the building forge's 3D viewport, using an orthographic camera that orbits
 * a centre point by yaw, pitch and zoom. Each frame, DrawViewport sets the scale and origin.
 * RebuildExposed then gathers visible cube faces, keyed on design version, cut and mode.
 * RebuildScene projects those faces, drops back faces and depth-sorts them, keyed on the camera.
 * FindHover picks the nearest facet under the pointer. Two cache keys are shared state:
 * MarkSceneDirty clears both, MarkViewDirty only the scene one. The ForChecks members drive the
 * same private paths the UI clicks use.
 */
using System.Numerics;

using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public sealed partial class BuildingForgeScreen : IForgeTab
{
    /// TEST SEAM: start editing a print without the desk's click.
    internal void OpenForChecks(BuildingBlueprint print) => StartEditing(print);
    /// <summary>
    /// Counts the cached face list, so it reflects only the most recent RebuildExposed run.
    /// </summary>
    internal int ExposedForChecks => _exposed.Count;

    /// TEST SEAM: open the forge on a structure definition, ready to build.
    internal void OpenStructureForChecks(Belnozo.World.Features.StructureDefinition definition)
    {
        _design = FreeBuilding.FromStructure(definition);
        _editingId = null;
        _editingName = definition.Name;
        // Build mode is set before Reset runs.
        _mode = Mode.Build;
        Reset();
    }

    /// TEST SEAM: the same clicks the manifest's buttons turn into. Labels
    /// and tooltips are display facts, so the checks hunt names.
    internal void ToolForChecks(string tool) => ChooseTool(Enum.Parse<Tool>(tool, true));
    internal void PickerClosedForChecks() => _pickingPiece = false;
    internal void FurnishForChecks(bool upper) => SwitchMode(upper ? Mode.FurnishUpper : Mode.FurnishGround);
    /// <summary>
    /// Sets the camera as given, with no clamping; MarkViewDirty forces RebuildScene on the next
    /// draw.
    /// </summary>
    internal void ViewForChecks(float yaw, float pitch, float zoom)
    {
        _yaw = yaw; _pitch = pitch; _zoom = zoom;
        MarkViewDirty();
    }
    internal void CutForChecks(int course)
    {
        // The cut is part of the exposed key, so RebuildExposed notices the change by itself;
        // clearing the scene key only makes the reprojection certain.
        _cutY = course;
        MarkViewDirty();
    }
    internal FreeBuilding DesignForChecks => _design;
    internal void PressForChecks(Vector2 at) => OnPointerDown(at);
    internal void ReleaseForChecks(Vector2 at) => OnPointerUp(at);

    /// TEST SEAM: load a piece into the tool by name and facing, without
    /// walking the manifest.
    internal void PieceForChecks(string name, int facing)
    {
        // Matches either the display name or the enum name, ignoring case; First throws
        // InvalidOperationException when nothing matches.
        var piece = BuildingPieces.All.First(p =>
            string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase) ||
            string.Equals(p.Piece.ToString(), name, StringComparison.OrdinalIgnoreCase)).Piece;
        _piece = piece;
        (_pieceW, _pieceH, _pieceD) = BuildingPieces.Defaults(piece);
        // Wraps any integer into 0..3, negatives included: facing -1 gives ((-1 % 4) + 4) % 4 = 3.
        _pieceFacing = ((facing % 4) + 4) % 4;
        _tool = Tool.Piece;
        _pickingPiece = false;
    }

    /// TEST SEAM: where a world point lands in the viewport, so a check can
    /// press on a door pane's own face.
    internal Vector2 ScreenForChecks(Vector3 p) => ScreenOf(p);

    /// TEST SEAM: the manifest's New button.
    internal void NewForChecks() => StartNew();

    /// TEST SEAM: the finish strip's material picker, the way a click does.
    internal void MaterialForChecks(string material) => _material = material;

    /// TEST SEAM: the forge's own Undo/Redo.
    internal void UndoForChecks() => Undo();
    internal void RedoForChecks() => Redo();

    /// TEST SEAM: the right button alone (down then up).
    internal void RightClickForChecks(Vector2 at)
    {
        // Both halves land on the same point, as a click without a drag.
        OnPointerRightDown(at);
        OnPointerRightUp(at);
    }

    /// TEST SEAM: the forge's current status text.
    internal string StatusForChecks => _status;

    /// <summary>
    /// Brightness multiplier for a face index in Normals order, applied to RGB in RebuildScene;
    /// faces 4 and 5 take the default 0.82, so a side of colour (0.8, 0.6, 0.4) on face 0 draws as
    /// about (0.51, 0.38, 0.26).
    /// </summary>
    private static float FaceShade(int face) => face switch
    {
        2 => 1.0f,   // top catches the sky
        3 => 0.45f,  // underside
        0 or 1 => 0.64f, // two of the sides
        _ => 0.82f,  // the other two sides
    };

    /// The design's door whose box lies under a screen point, the one
    /// nearest the viewer when several overlap.
    private Belnozo.World.Features.StructureDoor? DoorUnderPointer(Vector2 m)
    {
        // No design, or a pointer outside the viewport, picks nothing.
        if (_design is not { } d || !InViewport(m)) return null;
        // The axis properties recompute trig on each read, so they are taken once for the whole
        // loop.
        var (r0, r1, r2) = (R0, R1, R2);
        Belnozo.World.Features.StructureDoor? best = null;
        // Depth grows toward the camera, so the largest depth is the nearest door; MinValue lets
        // the first hit always win.
        float bestDepth = float.MinValue;
        Span<Vector2> sp = stackalloc Vector2[8];
        // Above the cut they're not shown, so they can't be picked.
        foreach (var door in d.Doors)
        {
            if (door.Y0 > _cutY) continue;
            var lo = new Vector3(door.X0, door.Y0, door.Z0);
            // Door bounds are inclusive cell indices, so the box's far corner is one past them: a
            // door with X0 = X1 = 3 spans 3..4.
            var hi = new Vector3(door.X1 + 1, door.Y1 + 1, door.Z1 + 1);
            for (int i = 0; i < 8; i++)
            {
                // Bits of i choose the corner: bit 0 picks X, bit 1 Y, bit 2 Z, so corner 5 is
                // (hi.X, lo.Y, hi.Z).
                var p = new Vector3((i & 1) == 0 ? lo.X : hi.X,
                                    (i & 2) == 0 ? lo.Y : hi.Y,
                                    (i & 4) == 0 ? lo.Z : hi.Z);
                sp[i] = Project(p, r0, r1, r2).Screen;
            }
            bool inside = false;
            // The pointer counts as inside when any projected face quad of the box contains it.
            foreach (var (a, b, c, dth) in FaceCorners)
            {
                if (InQuad(sp[a], sp[b], sp[c], sp[dth], m)) { inside = true; break; }
            }
            if (!inside) continue;
            // Doors are compared by the depth of their box centres.
            float depth = Project((lo + hi) * 0.5f, r0, r1, r2).Depth;
            if (depth > bestDepth) { bestDepth = depth; best = door; }
        }
        return best;
    }

    // ================================================================
    // VIEW
    // ================================================================

    private void MarkViewDirty() => _sceneKey = "";
    private void MarkSceneDirty()
    {
        // A placeholder key with version -1, so the next RebuildExposed rebuilds unless the
        // design's Version equals it; it also clears the scene key.
        _exposedKey = (-1, 0, Mode.Build, true, false, false);
        MarkViewDirty();
    }

    private void ResetView()
    {
        _yaw = 0.8f; _pitch = 0.52f; _zoom = 1f;
        if (_design is { } d && d.Bounds() is var (x0, y0, z0, x1, y1, z1))
        {
            // Y is centred at 0.4 of the span sum, below the middle: for y0 = 0 and y1 = 9 the
            // centre sits at 4 rather than 5.
            _centre = new Vector3((x0 + x1 + 1) * 0.5f, (y0 + y1 + 1) * 0.4f, (z0 + z1 + 1) * 0.5f);
            float reach = x1 - x0 + 1, depth = y1 - y0 + 1, height = z1 - z0 + 1;
            // Radius from the extents, with the Y span weighted by QuarterBias and floored at 10:
            // an 8-wide, 8-deep plot gives sqrt(128)*0.55+3 ≈ 9.2 before the Y term, which the
            // floor lifts to 10.
            _radius = MathF.Max(10f, MathF.Sqrt(reach * reach + height * height + depth * depth * QuarterBias) * 0.55f + 3f);
        }
        else
        {
            // With no bounds to fit, the view falls back to a fixed centre and radius.
            _centre = new Vector3(24f, 2f, 24f);
            _radius = 20f;
        }
        MarkViewDirty();
    }

    /// Slide the camera's centre along the ground - forward/back and
    /// left/right as it sits, not along world X and Z. Drag uses it.
    private void Pan(float right, float away)
    {
        float cy = MathF.Cos(_yaw), sy = MathF.Sin(_yaw);
        var across = new Vector3(cy, 0, sy);
        // forward is the ground direction pointing away from the camera, the opposite of R2's
        // horizontal part.
        var forward = new Vector3(sy, 0, -cy);
        _centre += across * right + forward * away;
        MarkViewDirty();
    }

    /// <summary>
    /// Edges count as inside.
    /// </summary>
    private bool InViewport(Vector2 p) =>
        p.X >= _viewport.X && p.X <= _viewport.X + _viewport.W &&
        p.Y >= _viewport.Y && p.Y <= _viewport.Y + _viewport.H;

    /// Camera axes: right, the screen's up, and depth toward the camera.
    private Vector3 R0 => new(MathF.Cos(_yaw), 0, MathF.Sin(_yaw));
    /// <summary>
    /// At pitch 0, R1 is straight up (0,1,0) and R2 is horizontal (-sin yaw, 0, cos yaw); R0, R1
    /// and R2 stay mutually perpendicular.
    /// </summary>
    private Vector3 R1 => new(MathF.Sin(_yaw) * MathF.Sin(_pitch),
                              MathF.Cos(_pitch),
                              -MathF.Cos(_yaw) * MathF.Sin(_pitch));
    private Vector3 R2 => new(-MathF.Sin(_yaw) * MathF.Cos(_pitch),
                              MathF.Sin(_pitch),
                              MathF.Cos(_yaw) * MathF.Cos(_pitch));

    /// <summary>
    /// Orthographic projection with no perspective divide; screen Y subtracts because screen
    /// coordinates grow downward, and the returned depth grows toward the camera.
    /// </summary>
    private (Vector2 Screen, float Depth) Project(Vector3 p, Vector3 r0, Vector3 r1, Vector3 r2)
    {
        var v = p - _centre;
        var screen = new Vector2(_viewOrigin.X + Vector3.Dot(r0, v) * _viewScale,
                                 _viewOrigin.Y - Vector3.Dot(r1, v) * _viewScale);
        return (screen, Vector3.Dot(r2, v));
    }

    /// The point on the plane of constant [axis], under the mouse.
    private Vector3? PlanePoint(int axis, float value)
    {
        var r0 = R0; var r1 = R1;
        var m = _w.Mouse;
        // a and b are the two free axes left once axis is fixed: axis 0 gives (1,2), axis 1 gives
        // (0,2), axis 2 gives (0,1).
        int a = axis == 0 ? 1 : 0, b = axis == 2 ? 1 : 2;
        float off = value - _centre[axis];
        // Takes the fixed axis's share out of the pointer's view-space coordinates, leaving a 2x2
        // system in the free axes.
        float x = (m.X - _viewOrigin.X) / _viewScale - r0[axis] * off;
        float y = -(m.Y - _viewOrigin.Y) / _viewScale - r1[axis] * off;
        float det = r0[a] * r1[b] - r0[b] * r1[a];
        // The plane is edge-on to the view; for the ground (axis 1), det works out to -sin(pitch),
        // so pitch 0 returns null.
        if (MathF.Abs(det) < 1e-4f) return null;
        // Cramer's rule for the offsets along a and b from the centre.
        float du = (x * r1[b] - y * r0[b]) / det;
        float dv = (r0[a] * y - r1[a] * x) / det;
        var p = _centre; p[axis] = value; p[a] += du; p[b] += dv;
        return p;
    }

    private void DrawViewport(float x, float y, float w, float h)
    {
        GmTools.CanvasFrame(_w, x, y, w, h);
        // Insets 8 on the top, left and right and 40 on the bottom; a changed rect invalidates the
        // projected scene.
        var nv = (x + 8, y + 8, w - 16, h - 48);
        if (nv != _viewport)
        {
            _viewport = nv;
            MarkViewDirty();
        }
        // At zoom 1 the radius spans half the shorter side: a 600x400 viewport with radius 20
        // gives 400/40 = 10 pixels per unit.
        _viewScale = MathF.Min(_viewport.W, _viewport.H) / (2 * _radius) * _zoom;
        _viewOrigin = new Vector2(_viewport.X + _viewport.W * 0.5f, _viewport.Y + _viewport.H * 0.5f);

        // The order matters: the scene key embeds the exposed key, and FindHover reads the
        // finished _scene.
        RebuildExposed();
        RebuildScene();
        FindHover();

        _overlay.Clear();
        BuildOverlay();

        // The ground plate is left out while furnishing.
        if (!Furnishing) DrawGround();

        // _scene is sorted far to near, so nearer facets paint over farther ones.
        foreach (var f in _scene)
        {
            DrawFacet(f, f.Fill);
            // Floor squares get a faint dark outline so the grid reads.
            if (f.Kind != Hit.Floor) continue;
            var dark = new Vector4(0, 0, 0, 0.22f);
            Seg(f.A, f.B, 1f, dark); Seg(f.B, f.C, 1f, dark);
            Seg(f.C, f.D, 1f, dark); Seg(f.D, f.A, 1f, dark);
        }

        if (_hover is { } hv)
        {
            // Ground and empty hits get no highlight over the blocks.
            if (hv.Kind != Hit.None && hv.Kind != Hit.Ground)
                DrawFacet(hv, new Vector4(1, 1, 1, 0.28f));
        }

        // Overlay facets are drawn back to front.
        _overlay.Sort((a, b) => a.Depth.CompareTo(b.Depth));
        foreach (var o in _overlay) DrawFacet(o, o.Fill);

        if (_showMarks) DrawMarks();

        // The hint shows only while building, not while furnishing.
        if (_design.BlockCount == 0 && !Furnishing)
            _w.LabelCentred(
                _viewport.X + _viewport.W * 0.5f, _viewport.Y + 18,
                1,
                "AN EMPTY PLOT - CLICK THE GROUND TO LAY THE FIRST BLOCK",
                Widgets.Dim);
    }

    private void DrawFacet(Facet f, Vector4 fill)
    {
        // Fully transparent fills are skipped.
        if (fill.W <= 0) return;
        Poly(f.A, f.B, f.C, f.D, fill);
    }

    /// A convex quad, clipped to the viewport.
    private void Poly(Vector2 a, Vector2 b, Vector2 c, Vector2 d, Vector4 fill)
    {
        bool InView(Vector2 p) => p.X >= _viewport.X && p.X <= _viewport.X + _viewport.W
                                && p.Y >= _viewport.Y && p.Y <= _viewport.Y + _viewport.H;
        // Fast path: a quad wholly inside needs no clipping.
        if (InView(a) && InView(b) && InView(c) && InView(d))
        {
            _w.Ui.Polygon(a, b, c, d, fill);
            return;
        }
        float qx0 = MathF.Min(MathF.Min(a.X, b.X), MathF.Min(c.X, d.X)),
              qx1 = MathF.Max(MathF.Max(a.X, b.X), MathF.Max(c.X, d.X)),
              qy0 = MathF.Min(MathF.Min(a.Y, b.Y), MathF.Min(c.Y, d.Y)),
              qy1 = MathF.Max(MathF.Max(a.Y, b.Y), MathF.Max(c.Y, d.Y)),
              x0 = _viewport.X, y0 = _viewport.Y,
              x1 = _viewport.X + _viewport.W, y1 = _viewport.Y + _viewport.H;
        // A quad whose bounding box misses the viewport draws nothing.
        if (qx1 < x0 || qx0 > x1 || qy1 < y0 || qy0 > y1) return;

        // Clips against the four viewport edges in turn; each edge adds at most one vertex to a
        // convex polygon, so 8 is enough capacity.
        var poly = new List<Vector2>(8) { a, b, c, d };
        List<Vector2> ClipXMin()
        {
            var o = new List<Vector2>(poly.Count);
            for (int i = 0; i < poly.Count; i++)
            {
                var p0 = poly[i]; var p1 = poly[(i + 1) % poly.Count];
                bool i0 = p0.X >= x0, i1 = p1.X >= x0;
                if (i0 != i1)
                {
                    // Reached only when the ends lie on opposite sides of the edge, so p1.X
                    // differs from p0.X and the division is safe.
                    float t = (x0 - p0.X) / (p1.X - p0.X);
                    o.Add(new Vector2(x0, p0.Y + (p1.Y - p0.Y) * t));
                }
                // The end point is kept when inside; crossings were added just before it, so the
                // winding order holds.
                if (i1) o.Add(p1);
            }
            return o;
        }
        poly = ClipXMin();
        // Once all vertices are outside, later passes have nothing to clip.
        if (poly.Count == 0) return;
        List<Vector2> ClipXMax()
        {
            var o = new List<Vector2>(poly.Count);
            for (int i = 0; i < poly.Count; i++)
            {
                var p0 = poly[i]; var p1 = poly[(i + 1) % poly.Count];
                bool i0 = p0.X <= x1, i1 = p1.X <= x1;
                if (i0 != i1)
                {
                    float t = (x1 - p0.X) / (p1.X - p0.X);
                    o.Add(new Vector2(x1, p0.Y + (p1.Y - p0.Y) * t));
                }
                if (i1) o.Add(p1);
            }
            return o;
        }
        poly = ClipXMax();
        if (poly.Count == 0) return;
        List<Vector2> ClipYMin()
        {
            var o = new List<Vector2>(poly.Count);
            for (int i = 0; i < poly.Count; i++)
            {
                var p0 = poly[i]; var p1 = poly[(i + 1) % poly.Count];
                bool i0 = p0.Y >= y0, i1 = p1.Y >= y0;
                if (i0 != i1)
                {
                    float t = (y0 - p0.Y) / (p1.Y - p0.Y);
                    o.Add(new Vector2(p0.X + (p1.X - p0.X) * t, y0));
                }
                if (i1) o.Add(p1);
            }
            return o;
        }
        poly = ClipYMin();
        if (poly.Count == 0) return;
        List<Vector2> ClipYMax()
        {
            var o = new List<Vector2>(poly.Count);
            for (int i = 0; i < poly.Count; i++)
            {
                var p0 = poly[i]; var p1 = poly[(i + 1) % poly.Count];
                bool i0 = p0.Y <= y1, i1 = p1.Y <= y1;
                if (i0 != i1)
                {
                    float t = (y1 - p0.Y) / (p1.Y - p0.Y);
                    o.Add(new Vector2(p0.X + (p1.X - p0.X) * t, y1));
                }
                if (i1) o.Add(p1);
            }
            return o;
        }
        poly = ClipYMax();
        // The clipped polygon goes down as a triangle fan; the UI takes
        // quads, so each triangle repeats its last corner.
        for (int i = 1; i + 1 < poly.Count; i++)
            _w.Ui.Polygon(poly[0], poly[i], poly[i + 1], poly[i + 1], fill);
    }

    private void Seg(Vector2 p, Vector2 q, float width, Vector4 colour)
    {
        // Clips the segment to the viewport by narrowing the parameter range [t0, t1] along p to
        // q, one edge at a time.
        float t0 = 0, t1 = 1;
        bool Clip(float den, float num)
        {
            // A segment parallel to the edge is kept only if it lies on the inner side.
            if (den == 0) return num >= 0;
            float t = num / den;
            // A negative den means the segment enters across this edge, so t raises t0; a positive
            // den means it leaves, so t lowers t1. Either bound crossing the other rejects the
            // segment.
            if (den < 0)
            {
                if (t > t1) return false;
                if (t > t0) t0 = t;
            }
            else
            {
                if (t < t0) return false;
                if (t < t1) t1 = t;
            }
            return true;
        }
        float dx = q.X - p.X, dy = q.Y - p.Y;
        // p.X = -10 with dx = 20 and the viewport at X = 0 gives t = 0.5, so the line starts at
        // its midpoint, on x = 0.
        if (!Clip(-dx, p.X - _viewport.X)) return;
        if (!Clip(dx, _viewport.X + _viewport.W - p.X)) return;
        if (!Clip(-dy, p.Y - _viewport.Y)) return;
        if (!Clip(dy, _viewport.Y + _viewport.H - p.Y)) return;
        _w.Ui.Line(p + new Vector2(dx, dy) * t0, p + new Vector2(dx, dy) * t1, width, colour);
    }

    /// Drawable outside faces, cut above the chosen height. Keyed on the
    /// design and the cut: laying or clearing a block rebuilds, turning the
    /// camera doesn't.
    private void RebuildExposed()
    {
        var design = _design;
        // The camera is left out of this key, so orbiting reuses the face list; placing chests and
        // doors changes marker colours, so both are included.
        var key = (design.Version, _cutY, _mode, _showMarks, _placingChest, PlacingDoors);
        if (key == _exposedKey) return;
        _exposedKey = key;
        _exposed.Clear();
        // Keys are (x, y, z) cells mapped to material ids; Opaque's arguments keep that order.
        var blocks = design.BlockCells;

        bool Shown(int bh) => bh <= _cutY;
        // A neighbour hides a face only if it is below the cut, present, opaque in preview and a
        // drawn surface, so the tops of courses under the cut show.
        bool Opaque(int bj, int bx, int ch) =>
            Shown(bx) &&
            blocks.TryGetValue((bj, bx, ch), out var dt) &&
            Blocks.IsOpaque(BuildingPalette.Preview(dt)) &&
            BuildingPalette.IsDrawnSurface(dt);

        foreach (var (cell, id) in blocks)
        {
            var (bi, bg, bf) = cell; var materialId = id;
            if (!Shown(bg)) continue;
            // Cells that aren't drawn surfaces, FLAME excepted, are hidden while furnishing.
            bool floorReference = !BuildingPalette.IsDrawnSurface(materialId) &&
                                  materialId != "FLAME";
            if (floorReference && Furnishing) continue;
            var colour = BuildingPalette.Colour(materialId);
            for (int face = 0; face < 6; face++)
            {
                var n = Normals[face];
                int bj = bi + (int)n.X;
                int bx = bg + (int)n.Y;
                int ch = bf + (int)n.Z;
                if (Opaque(bj, bx, ch)) continue;
                // The same see-through material on both sides: no face between them
                if (blocks.TryGetValue((bj, bx, ch), out var dt) &&
                    dt == materialId &&
                    Shown(bx) &&
                    !Blocks.IsOpaque(BuildingPalette.Preview(materialId)))
                    continue;
                _exposed.Add(new Exposed
                {
                    Origin = new Vector3(bi, bg, bf),
                    Size = 1,
                    Face = (byte)face,
                    Colour = colour,
                    Kind = Hit.Block,
                    X = bi, Y = bg, Z = bf,
                });
            }
        }

        // Quarter-block cells: same treatment, a quarter of a block a side.
        var quarters = design.QuarterCells;
        foreach (var (cell, id) in quarters)
        {
            var (cx, cy, cz) = cell; var materialId = id;
            // Quarter coordinates are divided by 4 to find the block course tested against the
            // cut.
            if (!Shown(cy / 4)) continue;
            var colour = BuildingPalette.Colour(materialId);
            for (int face = 0; face < 6; face++)
            {
                var n = Normals[face];
                int nx = cx + (int)n.X, ny = cy + (int)n.Y, nz = cz + (int)n.Z;
                // A face touching another shown quarter cell is interior.
                if (quarters.ContainsKey((nx, ny, nz)) && Shown(ny / 4)) continue;
                // FloorDiv maps a quarter neighbour to its block, so the quarter at -1 belongs to
                // block -1 and can be hidden by a full opaque block there.
                if (Opaque(FloorDiv(nx, 4), FloorDiv(ny, 4), FloorDiv(nz, 4))) continue;
                _exposed.Add(new Exposed
                {
                    Origin = new Vector3(cx * 0.25f, cy * 0.25f, cz * 0.25f),
                    Size = 0.25f,
                    Face = (byte)face,
                    Colour = colour,
                    Kind = Hit.Quarter,
                    X = cx, Y = cy, Z = cz,
                    Bias = QuarterBias,
                });
            }
        }

        // While furnishing, the floor grows markers so there's always
        // somewhere to click: open where there's room, marked where not.
        if (Furnishing)
            ExposeFurnishing(design, blocks);
    }

    /// <summary>
    /// Floor division for positive b: a = -5, b = 4 gives -((5 + 3) / 4) = -2, where plain C#
    /// division gives -1.
    /// </summary>
    private static int FloorDiv(int a, int b) => a >= 0 ? a / b : -((-a + b - 1) / b);

    /// Marks where you can furnish, what's already been put down, and the
    /// doors already on the plan.
    private void ExposeFurnishing(FreeBuilding design,
                                  IReadOnlyDictionary<(int, int, int), string> blocks)
    {
        bool upper = FurnishingUpper;
        // Markers sit on the tops of blocks one course below this stand height.
        int standOn = design.FurnitureBaseY(upper);

        // Collects the XZ footprint of every item on this floor, dropping Y.
        var taken = new HashSet<(int X, int Z)>();
        foreach (var item in design.Furniture)
        {
            if (item.Upper != upper) continue;
            foreach (var (ddx, _, ddz) in design.FurnitureClip(item))
                taken.Add((ddx, ddz));
        }

        foreach (var ((dx2, dy2, dz2), _) in blocks)
        {
            // Only solid blocks directly under the stand course, with nothing solid standing on
            // them, get a marker.
            if (dy2 != standOn - 1) continue;
            if (!design.SolidAt(dx2, dy2, dz2)) continue;
            if (design.SolidAt(dx2, standOn, dz2)) continue;
            // Taken cells win; interior cells then show door, chest or open colour by the active
            // placement; everything else is blocked.
            var cclr = taken.Contains((dx2, dz2)) ? GridFurniture :
                    design.InteriorFloorCell(dx2, dz2, upper) ?
                        PlacingDoors ? GridDoor : _placingChest ? GridChest : GridOpen :
                        GridBlocked;
            // The marker is the top face (face 2) of the block below, but Y records the stand
            // course. Its bias pulls it slightly toward the camera in the depth sort.
            _exposed.Add(new Exposed
            {
                Origin = new Vector3(dx2, standOn - 1, dz2),
                Size = 1,
                Face = 2,
                Colour = cclr,
                Kind = Hit.Floor,
                X = dx2, Y = standOn, Z = dz2,
                Bias = 0.05f,
            });
        }

        // Doors already on the plan get their own marker.
        var interior = _poiInterior;
        if (interior is not null)
            for (int i = 0; i < interior.Doors.Count; i++)
            {
                var dr = interior.Doors[i];
                if (dr.Upper != upper) continue;
                // A bias of 0.08, above the floor marker's 0.05, puts a placed door's marker later
                // in the sort, so it draws over and is hovered before the floor square on the same
                // cell.
                _exposed.Add(new Exposed
                {
                    Origin = new Vector3(dr.X, standOn - 1, dr.Z),
                    Size = 1,
                    Face = 2,
                    Colour = GridDoorPlaced,
                    Kind = Hit.DungeonDoor,
                    X = dr.X, Y = standOn, Z = dr.Z,
                    Payload = i,
                    Bias = 0.08f,
                });
            }

        // Placed furniture on this floor is itself a click target.
        for (int i = 0; i < design.Furniture.Count; i++)
        {
            var fitem = design.Furniture[i];
            if (fitem.Upper != upper) continue;
            // Items whose asset doesn't resolve get no click target.
            if (BuildingDesign.ResolveAsset(fitem.AssetId) is not { } asset) continue;
            int standY = design.StandY(fitem);
            int mount = design.MountFor(asset, fitem.Upper);
            var fcells = BuildingDesign.FurnitureCells(asset, fitem.Rotation);
            // Faces between a piece's own cells aren't its silhouette.
            var own = new HashSet<(int, int, int)>(fcells.Select(c => (c.Item1, c.Item2, c.Item3)));
            foreach (var (px3, py3, pz3, pt3) in fcells)
            {
                var faceCol = new Vector4(
                    Blocks.Palette[(int)pt3], 1);
                for (int face = 0; face < 6; face++)
                {
                    var nm = Normals[face];
                    if (own.Contains((px3 + (int)nm.X, py3 + (int)nm.Y, pz3 + (int)nm.Z))) continue;
                    _exposed.Add(new Exposed
                    {
                        Origin = new Vector3(fitem.X + px3 * 0.25f, standY + (py3 + mount) * 0.25f, fitem.Z + pz3 * 0.25f),
                        Size = 0.25f,
                        Face = (byte)face,
                        Colour = faceCol,
                        Kind = Hit.Piece,
                        X = fitem.X, Y = standY, Z = fitem.Z,
                        Payload = i,
                        Bias = QuarterBias,
                    });
                }
            }
        }
    }

    /// Transform, cull and depth-sort once per camera move or design
    /// change; the frame only draws the list.
    private void RebuildScene()
    {
        // Format precision means yaw or pitch changes below 1e-4 don't rebuild; the embedded
        // exposed key makes any face rebuild reproject too.
        var key = $"{_exposedKey}|{_yaw:F4}|{_pitch:F4}|{_viewScale:F3}|{_centre}|{_viewport}";
        if (key == _sceneKey) return;
        _sceneKey = key;
        _scene.Clear();
        var (r0, r1, r2) = (R0, R1, R2);
        Span<Vector2> sp = stackalloc Vector2[8];
        Span<float> sd = stackalloc float[8];
        foreach (var f in _exposed)
        {
            var n = Normals[f.Face];
            // Back-face cull: R2 points at the camera, so a normal with no positive component
            // toward it faces away.
            if (Vector3.Dot(r2, n) <= 0) continue;
            var (ai, bi, ci, di) = FaceCorners[f.Face];
            // Only this face's four corners are projected, into slots indexed by their corner
            // bits.
            foreach (int i in new[] { ai, bi, ci, di })
            {
                var p = f.Origin + new Vector3((i & 1) == 0 ? 0 : f.Size,
                                               (i & 2) == 0 ? 0 : f.Size,
                                               (i & 4) == 0 ? 0 : f.Size);
                (sp[i], sd[i]) = Project(p, r0, r1, r2);
            }
            // Floor and door markers keep their flat colour, and the other faces get FaceShade's
            // lighting.
            float lit = f.Kind == Hit.Floor || f.Kind == Hit.DungeonDoor ? 1f : FaceShade(f.Face);
            var fill = f.Colour * new Vector4(lit, lit, lit, 1);
            _scene.Add(new Facet
            {
                Depth = Vector3.Dot(r2, f.Origin + new Vector3(f.Size * 0.5f) - _centre) + f.Bias,
                A = sp[ai], B = sp[bi], C = sp[ci], D = sp[di],
                Fill = fill, Kind = f.Kind, X = f.X, Y = f.Y, Z = f.Z, Face = f.Face, Payload = f.Payload,
            });
        }
        // Ascending depth puts the farthest first, for painter's-order drawing.
        _scene.Sort((a, b) => a.Depth.CompareTo(b.Depth));
    }

    private void FindHover()
    {
        // All three hovers are cleared each frame, so a failed pick leaves none.
        _hover = null;
        _groundHover = null;
        _doorHover = null;
        // Door picking looks for a pane only while no stroke or overlay is
        // in the way.
        var m = _w.Mouse;
        if (_tool == Tool.Door && !Furnishing && _stroke is null && !AnyOverlay)
            // A hovered door row that is still on the plan wins over the
            // pointer.
            _doorHover = _doorRowHover is { } row &&
                         _design.Doors.Contains(row) ? row : DoorUnderPointer(m);
        // An open picker takes the canvas.
        if (!InViewport(m) || _pickingPiece || _pickingFurniture || _pickingChestAsset) return;

        // First the blocks themselves, nearest out
        for (int i = _scene.Count - 1; i >= 0; i--)
        {
            var f = _scene[i];
            if (InQuad(f.A, f.B, f.C, f.D, m)) { _hover = f; return; }
        }

        // Otherwise the ground plane, within the plot
        if (Furnishing) return;
        // Intersects the ground plane y = 0, which fails when the view is edge-on to it.
        if (PlanePoint(1, 0) is not { } p) return;
        int bix = (int)MathF.Floor(p.X), bjz = (int)MathF.Floor(p.Z);
        // Ground hover only counts cells inside the plot's bounds.
        if (FreeBuilding.InBounds(bix, 0, bjz)) _groundHover = (bix, bjz);
    }
}
