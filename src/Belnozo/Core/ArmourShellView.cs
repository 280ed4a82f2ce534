using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

// The body and its armour cells as a volume that turns. Every outward face is a quad in three
// dimensions, drawn depth-sorted, with faces kept or dropped according to the way they turn from the
// eye. Orthographic, turned by dragging, and never auto-spun: it is the thing being read, and must
// hold still to be read.
//
// The view asks of the design:
//   TryPlace(side, x, y, z, item) — the one way to add a cell
//   TryRemove(side, x, y, z, out) — the one way to take one away
public sealed class ArmourShellView
{
    private readonly Widgets _w;
    private readonly List<Facet> _facets = [];
    private int _hovered = -1;
    private float _viewRadius = 16f;
    private Vector2 _viewOrigin;
    private float _viewScale = 8f;
    private (float X, float Y, float W, float H) _viewport;

    private const float HomeYaw = 0.7f;
    internal const float HomePitch = 0.3f;
    private float _yaw = HomeYaw, _pitch = HomePitch;

    private bool _dragging, _dragMoved;
    private Vector2 _dragFrom, _pressAt;
    private const float DragThreshold = 4f;
    private const float SideGap = 5f;

    // Whether the shell takes part in hit testing — off for any tier but the focus, so a tier only
    // read through cannot answer the cursor.
    private bool _interactive = true;

    public ArmourShellView(Widgets widgets) => _w = widgets;

    public void Recentre()
    {
        _yaw = HomeYaw;
        _pitch = HomePitch;
        _dragging = false;
    }

    // --- viewing --------------------------------------------------------

    private ArmourForgeDesign? _design;
    private Vector3 Centre => _design is { } d ? new Vector3(0f, (d.BodyMinY + d.BodyMaxY) * 0.5f, 0f) : Vector3.Zero;

    private Vector3 RotateDir(Vector3 d)
    {
        float cy = MathF.Cos(_yaw), sy = MathF.Sin(_yaw);
        // This is a yaw about Y followed by a pitch about X. The order matters: with pitch applied
        // first, dragging sideways would turn about a tilted axis.
        float x = d.X * cy + d.Z * sy, z = -d.X * sy + d.Z * cy;
        float cp = MathF.Cos(_pitch), sp = MathF.Sin(_pitch);
        return new Vector3(x, d.Y * cp - z * sp, d.Y * sp + z * cp);
    }

    private Vector3 ToView(Vector3 point) => RotateDir(point - Centre);

    private Vector2 Project(Vector3 view) => new(_viewOrigin.X + view.X * _viewScale, _viewOrigin.Y - view.Y * _viewScale);

    // --- input -------------------------------------------------------------

    public void OnPointerDown(Vector2 position)
    {
        _dragFrom = position;
        _pressAt = position;
        _dragMoved = false;

        // A drag only starts inside the viewport and only once a design has been drawn. A press
        // elsewhere leaves the pose alone.
        _dragging = _design is not null
                    && position.X >= _viewport.X && position.X <= _viewport.X + _viewport.W
                    && position.Y >= _viewport.Y && position.Y <= _viewport.Y + _viewport.H;
    }

    public void OnPointerMove(Vector2 position)
    {
        if (!_dragging) return;
        var d = position - _dragFrom;
        // _dragFrom advances every move, even below the threshold, so the turn starts from where
        // the threshold was crossed rather than jumping by the distance already moved.
        _dragFrom = position;

        // A move only counts as a drag once the pointer has left the press point by more than
        // DragThreshold pixels. Small jitter during a click then neither turns the view nor stops
        // OnPointerUp from reporting a click.
        if (Vector2.Distance(position, _pressAt) > DragThreshold) _dragMoved = true;

        if (!_dragMoved) return;
        _yaw += d.X * 0.012f;
        // Pitch is clamped to ±1.35 radians, short of ±π/2, so the view never goes over the top
        // and flips. Yaw is left unbounded.
        _pitch = Math.Clamp(_pitch + d.Y * 0.012f, -1.35f, 1.35f);
    }

    public bool OnPointerUp()
    {
        // Returns true only for a real drag, so the caller can treat the release as a click
        // otherwise.
        bool wasDrag = _dragging && _dragMoved;
        _dragging = false;
        return wasDrag;
    }

    // --- drawing -----------------------------------------------------------

    /// <summary>
    /// Draws the shell over <paramref name="hole"/>. <paramref name="placing"/> is what a plain click
    /// puts down; <paramref name="placed"/> and <paramref name="removed"/> report a change to the
    /// caller. <paramref name="interactive"/> says whether the shell answers the cursor — it is off
    /// for any tier but the focus, so the tiers read through behind it cannot be clicked.
    /// </summary>
    public void Draw(ArmourForgeDesign design, ForgeMaterial placing, (float X, float Y, float W, float H) hole, Action placed, Action removed, bool interactive = true)
    {
        _design = design;
        _viewport = hole;
        _interactive = interactive;

        // Framing. The envelope is taken per side — each side is shifted by its spread — so a
        // two-sided kit stays in view as a whole.
        var lo = new Vector3(float.MaxValue);
        var hi = new Vector3(float.MinValue);

        foreach (var side in design.Sides)
        {
            var b = design.LayerBox(side, 3);
            float s = SpreadOf(design, side);
            lo = Vector3.Min(lo, new Vector3(b.MinX - 0.5f + s, b.MinY - 0.5f, b.MinZ - 0.5f));
            hi = Vector3.Max(hi, new Vector3(b.MaxX + 0.5f + s, b.MaxY + 0.5f, b.MaxZ + 0.5f));
        }

        var centre = Centre;

        // The radius is taken over all three axes because any turn can bring depth into the screen
        // plane. Using the length of the larger half-extent keeps the envelope within the hole at
        // every yaw and pitch. For example, an extent of (3, 4, 0) gives a radius of 5, and a
        // 200-wide hole then gives a scale of 20.
        var extent = Vector3.Max(hi - centre, centre - lo);
        _viewRadius = extent.Length();
        _viewScale = MathF.Min(hole.W, hole.H) / (2f * _viewRadius);
        _viewOrigin = new Vector2(hole.X + hole.W * 0.5f, hole.Y + hole.H * 0.5f);

        BuildFacets(design, placing, placed, removed);
        EmitFacets();
        DrawLimitWireframe(design);
    }

    // How far a side is shifted along X in a two-sided kit: left to one side, right to the other, each
    // by half the two boxes' combined span plus a gap, so the spread is symmetric.
    internal static float SpreadOf(ArmourForgeDesign design, ArmourSide side)
    {
        // The owner side and one-sided kits are never shifted.
        if (!design.IsTwoSided || side == ArmourSide.Whole) return 0f;
        // The half-shift is taken from Left's MaxX to Right's MinX, plus one cell and the gap. For
        // example, with MaxX = 4, MinX = -4 and a gap of 5, half is 7, so Left moves by -7 and
        // Right by +7.
        float half = (design.LayerBox(ArmourSide.Left, 3).MaxX
                      - design.LayerBox(ArmourSide.Right, 3).MinX
                      + 1 + SideGap) / 2f;
        return side == ArmourSide.Left ? -half : half;
    }

    private readonly record struct Facet(
        float Depth, int Order, Vector2[] Quad, Vector4 Fill, bool Outline,
        Action? Click, Action? RightClick,
        FacetKind Kind = FacetKind.Detail,
        (ArmourSide Side, int X, int Y, int Z) Source = default,
        (int X, int Y, int Z) Normal = default,
        (ArmourSide Side, int X, int Y, int Z)? Target = null);

    internal enum FacetKind
    {
        Detail,
        Body,
        Block,
    }

    // What the cursor is over, for checks: its kind, cell and face direction. Null when nothing is.
    internal (FacetKind Kind, ArmourSide Side, int X, int Y, int Z, int Dx, int Dy, int Dz)? HoveredForChecks
    {
        get
        {
            int hovered = _hovered;
            if (hovered < 0 || hovered >= _facets.Count) return null;
            var f = _facets[hovered];
            return (f.Kind, f.Source.Side, f.Source.X, f.Source.Y, f.Source.Z, f.Normal.X, f.Normal.Y, f.Normal.Z);
        }
    }

    // Every drawn face's projected corners.
    internal IReadOnlyList<Vector2[]> QuadsForChecks =>
        [.. _facets.Select(f => f.Quad)];

    internal (ArmourSide Side, int X, int Y, int Z)? TopTargetForChecks(Vector2 point)
    {
        // Walks from the end because EmitFacets sorts ascending by depth, so the last face is the
        // nearest. Detail faces are skipped, so eye patches never hide the face they lie on.
        for (int i = _facets.Count - 1; i >= 0; i--)
        {
            if (_facets[i].Kind == FacetKind.Detail) continue;
            if (!Widgets.InQuad(_facets[i].Quad, point)) continue;
            return _facets[i].Target;
        }

        return null;
    }

    // The face drawn on top at a point, detail skipped, as FacetsForChecks reads it; null where
    // there is none.
    internal (FacetKind Kind, ArmourSide Side, int X, int Y, int Z, int Dx, int Dy, int Dz, bool Builds)? TopFacetForChecks(Vector2 point)
    {
        for (int i = _facets.Count - 1; i >= 0; i--)
        {
            var f = _facets[i];
            if (f.Kind == FacetKind.Detail || !Widgets.InQuad(f.Quad, point)) continue;
            return (f.Kind, f.Source.Side, f.Source.X, f.Source.Y, f.Source.Z, f.Normal.X, f.Normal.Y, f.Normal.Z, f.Target != null);
        }

        return null;
    }

    // Every drawn face's kind (body, block or detail), the cell it belongs to, its direction,
    // whether a click on it builds, and its colour — read here, not by a test reaching into
    // `_facets` directly.
    internal IReadOnlyList<(FacetKind Kind, ArmourSide Side, int X, int Y, int Z, int Dx, int Dy, int Dz, bool Builds, Vector4 Colour)> FacetsForChecks =>
        [.. _facets.Select(f =>
            (f.Kind, f.Source.Side, f.Source.X, f.Source.Y, f.Source.Z, f.Normal.X, f.Normal.Y, f.Normal.Z,
                f.Target != null, f.Fill))];

    // A fixed hue per layer; layers past the last share its hue.
    internal static Vector4 LayerTint(int layer)
        => LayerTints[Math.Clamp(layer, 0, LayerTints.Length - 1)];

    private static readonly Vector4[] LayerTints =
    {
        new(0.42f, 0.62f, 0.98f, 1f),
        new(0.42f, 0.86f, 0.52f, 1f),
        new(0.98f, 0.80f, 0.32f, 1f),
        new(0.98f, 0.46f, 0.52f, 1f),
    };

    // A quiet wash of the layer's hue laid over a cell's own colour — strong enough to read as a tint
    // rather than a recolour, so a swatch is still itself.
    internal const float TintStrength = 0.16f;

    internal static Vector4 Tinted(Vector4 colour, int layer)
    {
        var tint = LayerTint(layer);

        return new Vector4(
            colour.X + (tint.X - colour.X) * TintStrength,
            colour.Y + (tint.Y - colour.Y) * TintStrength,
            colour.Z + (tint.Z - colour.Z) * TintStrength,
            colour.W);
    }

    // Sets a fixed pose without dragging.
    internal void TurnForChecks(float yaw, float pitch)
    {
        _yaw = yaw;
        // The pitch goes through the same clamp as dragging, so a set pose matches one a drag
        // could reach.
        _pitch = Math.Clamp(pitch, -1.35f, 1.35f);
    }

    // The current pose, so a caller can put it back after TurnForChecks.
    internal (float Yaw, float Pitch) TurnedForChecks => (_yaw, _pitch);

    // Where a point of the given side lands on screen in the last drawn frame, spread included.
    internal Vector2 ScreenOfForChecks(ArmourSide side, Vector3 point)
    {
        if (_design is not { } d) return Vector2.Zero;
        return Project(ToView(point + new Vector3(SpreadOf(d, side), 0f, 0f)));
    }

    private static bool InBox((int MinX, int MaxX, int MinY, int MaxY, int MinZ, int MaxZ) b, int x, int y, int z)
        => x >= b.MinX && x <= b.MaxX && y >= b.MinY && y <= b.MaxY && z >= b.MinZ && z <= b.MaxZ;

    private void BuildFacets(ArmourForgeDesign design, ForgeMaterial placing, Action placed, Action removed)
    {
        _facets.Clear();
        // A body square's true colour, like a wall block's.
        var bodyColour = new Vector4(Blocks.Palette[(byte)design.BodyBlock], 1f);

        foreach (var side in design.Sides)
        {
            var body = design.BodyOf(side);
            float spread = SpreadOf(design, side);

            // The loop variable is copied into a local that the click lambdas capture.
            var captured = side;

            foreach (var (dx, dy, dz) in Directions)
            {
                var n = new Vector3(dx, dy, dz);
                // A face is kept only when its rotated normal points towards the eye (+Z in view
                // space). Exactly edge-on faces, with Z equal to 0, are dropped as well.
                if (RotateDir(n).Z <= 0f) continue; // back-facing

                // The body's outer slab of cells in this direction: one cell deep along it, its full
                // span across it.
                int fx = dx > 0 ? body.MaxX : body.MinX, tx = dx < 0 ? body.MinX : body.MaxX;
                int fy = dy > 0 ? body.MaxY : body.MinY, ty = dy < 0 ? body.MinY : body.MaxY;
                int fz = dz > 0 ? body.MaxZ : body.MinZ, tz = dz < 0 ? body.MinZ : body.MaxZ;

                for (int x = fx; x <= tx; x++)
                {
                    for (int y = fy; y <= ty; y++)
                    {
                        for (int z = fz; z <= tz; z++)
                        {
                            int nx = x + dx, ny = y + dy, nz = z + dz;
                            bool canAdd = design.CanPlace(captured, nx, ny, nz);

                            AddCellFace(
                                centre: new Vector3(x + spread, y, z),
                                normal: n,
                                colour: Shaded(bodyColour, n),
                                outline: false,
                                kind: FacetKind.Body,
                                source: (captured, x, y, z),
                                direction: (dx, dy, dz),
                                target: canAdd ? (captured, nx, ny, nz) : null,
                                click: canAdd ? () => { if (design.TryPlace(captured, nx, ny, nz, placing)) placed(); } : NoOp,
                                rightClick: NoOp);
                        }
                    }
                }
            }
        }

        AddEyes(design);

        foreach (var (side, x, y, z, place) in design.SidedCells())
        {
            var body = design.BodyOf(side);
            float spread = SpreadOf(design, side);
            // A cell with no layer is tinted as layer 0.
            var colour = Tinted(new Vector4(SceneRenderer.ParseHex(ForgeMaterials.Get(place).SwatchHex), 1f), design.LayerOf(side, x, y, z) ?? 0);
            var captured = side;

            foreach (var (dx, dy, dz) in Directions)
            {
                var n = new Vector3(dx, dy, dz);
                if (RotateDir(n).Z <= 0f) continue;

                int nx = x + dx, ny = y + dy, nz = z + dz;

                // A face is drawn only where the neighbouring cell is empty and outside the body's
                // box. A cell's face against another cell or against the body is hidden, and
                // drawing it would only add a clickable quad that could never be reached.
                if (design.At(captured, nx, ny, nz) is not null || InBox(body, nx, ny, nz)) continue;

                bool canAdd = design.CanPlace(captured, nx, ny, nz);

                AddCellFace(
                    centre: new Vector3(x + spread, y, z),
                    normal: n,
                    colour: Shaded(colour, n),
                    outline: true,
                    kind: FacetKind.Block,
                    source: (captured, x, y, z),
                    direction: (dx, dy, dz),
                    target: canAdd ? (captured, nx, ny, nz) : null,
                    click: canAdd ? () => { if (design.TryPlace(captured, nx, ny, nz, placing)) placed(); } : NoOp,
                    rightClick: () => { if (design.TryRemove(captured, x, y, z, out _)) removed(); });
            }
        }
    }

    private static readonly (int X, int Y, int Z)[] Directions =
    {
        (1, 0, 0), (-1, 0, 0), (0, 1, 0), (0, -1, 0), (0, 0, 1), (0, 0, -1),
    };

    private static readonly Action NoOp = () => { };

    // A fixed shade per face direction: tops brightest, undersides darkest, ends and sides between,
    // so adjacent faces of a cell read apart.

    private static float FaceShade(Vector3 normal)
    {
        if (normal.Y > 0.5f) return 1.00f; // top
        if (normal.Y < -0.5f) return 0.45f; // underside
        return MathF.Abs(normal.X) > 0.5f ? 0.64f : 0.82f; // end / side
    }

    private static Vector4 Shaded(Vector4 colour, Vector3 normal)
    {
        float s = FaceShade(normal);
        return new Vector4(colour.X * s, colour.Y * s, colour.Z * s, colour.W);
    }

    // One square quad for a cell's outward face. Its colour is chosen up front, before any depth sort,
    // so the sort can reorder it freely without the colour following the wrong face around.
    private void AddCellFace(Vector3 centre, Vector3 normal, Vector4 colour, bool outline,
        FacetKind kind, (ArmourSide Side, int X, int Y, int Z) source, (int X, int Y, int Z) direction,
        (ArmourSide Side, int X, int Y, int Z)? target, Action? click, Action? rightClick)
    {
        // The in-plane axis is Z for X-facing faces and X otherwise, so it is never parallel to
        // the normal. The cross product then gives the second edge, and halving both gives a unit
        // square.
        var u = MathF.Abs(normal.X) > 0.5f ? new Vector3(0f, 0f, 1f) : new Vector3(1f, 0f, 0f);
        var w = Vector3.Cross(normal, u);
        var faceCentre = centre + normal * 0.5f;
        u *= 0.5f;
        w *= 0.5f;

        var v0 = ToView(faceCentre - u - w);
        var v1 = ToView(faceCentre + u - w);
        var v2 = ToView(faceCentre + u + w);
        var v3 = ToView(faceCentre - u + w);

        var quad = new[] { Project(v0), Project(v1), Project(v2), Project(v3) };
        // Depth is the mean Z of the four corners. Because faces are unit squares in an
        // orthographic view, this is enough to order them.
        float depth = (v0.Z + v1.Z + v2.Z + v3.Z) * 0.25f; // mean view depth — larger is nearer

        _facets.Add(new Facet(depth, _facets.Count, quad, colour, outline, click, rightClick,
            kind, source, direction, target));
    }

    private void AddDetailQuad(Vector3 centre, Vector3 normal, Vector4 colour)
        => AddCellFace(centre, normal, colour, outline: false, FacetKind.Detail, default, default, null, null, null);

    // A face looking at you: two dark patches on the front of the body, drawn only for the helmet
    // and only while the front faces the eye.
    private void AddEyes(ArmourForgeDesign design)
    {
        if (design.Kind != ArmourPieceKind.Helmet) return;

        var front = RotateDir(new Vector3(0f, 0f, 1f));
        if (front.Z <= 0f) return; // facing away — nothing here for it

        var eye = new Vector4(0.14f, 0.10f, 0.08f, 1f);

        // The eye patches sit at fixed cell positions on the body's front face (z = BodyMaxZ).
        // They are details and are never hit-tested.
        for (int x = -4; x <= -2; x++)
        for (int y = 17; y <= 19; y++)
            AddDetailQuad(new Vector3(x, y, design.BodyMaxZ), new Vector3(0f, 0f, 1f), eye);

        for (int x = 2; x <= 3; x++)
        for (int y = 17; y <= 18; y++)
            AddDetailQuad(new Vector3(x, y, design.BodyMaxZ), new Vector3(0f, 0f, 1f), eye);
    }

    // Depth, then construction order. Orthographic has no vanishing point, so the depth order is the
    // whole of the occlusion: the greatest depth is the nearest face, drawn last.
    private void EmitFacets()
    {
        // The index is a tie-break so faces at equal depth keep their build order. List.Sort is
        // not stable, and without it coplanar faces, such as an eye patch on its body face, could
        // swap and flicker from frame to frame.
        _facets.Sort((a, b) =>
        {
            int byDepth = a.Depth.CompareTo(b.Depth);
            return byDepth != 0 ? byDepth : a.Order.CompareTo(b.Order);
        });

        // Which one a press acts on is the topmost face under the cursor, details aside. A face with
        // nowhere to add beside it only counts if it is a placed cell, which can still be removed.
        _hovered = -1;
        int clicking = -1;
        // Walks nearest first and stops at the first non-detail face under the mouse. A body face
        // with no target ends the search rather than passing the press to a face behind it, so a
        // click can never reach through the body.
        for (int i = _facets.Count - 1; _interactive && i >= 0; i--)
        {
            if (_facets[i].Kind == FacetKind.Detail || !Widgets.InQuad(_facets[i].Quad, _w.Mouse)) continue;

            if (_facets[i].Target is null)
            {
                // A body face with nothing to add is no target at all.
                if (_facets[i].Kind != FacetKind.Block) break;
            }

            clicking = i;
            break;
        }

        // _hovered is an index into the sorted list, so it only stays meaningful until the next
        // BuildFacets clears the list. HoveredForChecks guards against a stale index for that
        // reason.
        _hovered = clicking;

        for (int i = 0; i < _facets.Count; i++)
        {
            var quad = _facets[i];
            var fill = quad.Fill;

            // Lit when it is the face under the cursor, and so is any detail drawn on exactly that face.
            if (i == clicking || (clicking >= 0 && _facets[i].Kind == FacetKind.Detail && SameQuad(_facets[i].Quad, _facets[clicking].Quad)))
            {
                fill = new Vector4(
                    MathF.Min(1f, fill.X * 1.4f + 0.28f),
                    MathF.Min(1f, fill.Y * 1.4f + 0.34f),
                    MathF.Min(1f, fill.Z * 1.4f + 0.28f),
                    MathF.Max(fill.W, 0.72f));
            }

            _w.Ui.Polygon(quad.Quad[0], quad.Quad[1], quad.Quad[2], quad.Quad[3], fill);

            if (quad.Outline)
            {
                var edge = new Vector4(0f, 0f, 0f, fill.W * 0.45f);

                for (int e = 0; e < 4; e++)
                    _w.Ui.Line(quad.Quad[e], quad.Quad[(e + 1) & 3], 1f, edge);
            }

            if (!_interactive) continue;

            if (_facets[i].Click is not null)
                _w.HotQuad(_facets[i].Quad, _facets[i].Click!, _facets[i].Target is null);

            if (_facets[i].RightClick is not null)
                _w.HotQuadRight(_facets[i].Quad, _facets[i].RightClick!, _facets[i].Kind != FacetKind.Block);
        }
    }

    // Corner-for-corner equality, within a pixel's float error.
    private static bool SameQuad(Vector2[] a, Vector2[] b)
    {
        for (int i = 0; i < 4; i++)
        {
            if (MathF.Abs(a[i].X - b[i].X) > 0.01f || MathF.Abs(a[i].Y - b[i].Y) > 0.01f) return false;
        }

        return true;
    }

    // The box the shell is laid within, as a thin accent wireframe over the built faces, projected
    // through this view's own ToView/Project.
    private void DrawLimitWireframe(ArmourForgeDesign design)
    {
        foreach (var side in design.Sides)
            DrawLimitWireframe(design, side);
    }

    private void DrawLimitWireframe(ArmourForgeDesign design, ArmourSide side)
    {
        var b = design.LayerBox(side, 3);
        float spread = SpreadOf(design, side);
        var min = new Vector3(b.MinX - 0.5f + spread, b.MinY - 0.5f, b.MinZ - 0.5f);
        var max = new Vector3(b.MaxX + 0.5f + spread, b.MaxY + 0.5f, b.MaxZ + 0.5f);

        Span<Vector2> corners = stackalloc Vector2[8];
        for (int i = 0; i < 8; i++)
        {
            // Bits 0, 1 and 2 of i choose max over min for X, Y and Z, so the edge list joins the
            // corner pairs that differ in one bit.
            var p = new Vector3((i & 1) == 0 ? min.X : max.X, (i & 2) == 0 ? min.Y : max.Y, (i & 4) == 0 ? min.Z : max.Z);
            corners[i] = Project(ToView(p));
        }

        var colour = Widgets.Fade(Widgets.Accent, 0.22f);

        ReadOnlySpan<int> edges = stackalloc[] { 0, 1, 1, 3, 3, 2, 2, 0, 4, 5, 5, 7, 7, 6, 6, 4, 0, 4, 1, 5, 2, 6, 3, 7 };

        for (int i = 0; i < edges.Length; i += 2)
            _w.Ui.Line(corners[edges[i]], corners[edges[i + 1]], 1f, colour);
    }
}
