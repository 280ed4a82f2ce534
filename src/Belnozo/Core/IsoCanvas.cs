using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

// ════════════════════════════════════════════════════════════════════════════
//  The orbitable isometric view of a block build: depth-sorted, flat-shaded
// quads, with the front-most clickable face under the mouse highlighted and
// hot. Callers drive it through `ResetView` / `OnPointerDown` /
// `OnPointerMove` / `OnPointerUp` for the drag, and `Emit` once to flush.
// ════════════════════════════════════════════════════════════════════════════

public sealed class IsoCanvas
{
    private const float DefaultYaw   = 0.8f;
    private const float DefaultPitch = 0.52f;
    private const float DragThreshold = 4;

    private const float CoplanarBias = 2f / 100;

    public IsoCanvas(Widgets widgets)
    {
        _w = widgets;
        _facets = new();
        Voxels = new();
        _viewScale = 8;
        _yaw = DefaultYaw;
        _pitch = DefaultPitch;
    }

    private readonly Widgets _w;

    private readonly List<Facet> _facets;

    private Vector2 _viewOrigin;
    private float _viewScale;
    private float _yaw, _pitch;
    private bool _dragging;
    private bool _dragMoved;
    private Vector2 _dragFrom;
    private Vector2 _dragStart;

    /// <summary>The cells being drawn, filled by the caller.</summary>
    public Dictionary<(int x, int y, int z), BlockType> Voxels { get; }

    public (float X, float Y, float W, float H) Viewport { get; private set; }

    /// <summary>The world-space point <c>ToView</c> rotates the build about.</summary>
    public Vector3 Centre { get; set; }

    /// <summary>Back to the default framing.</summary>
    public void ResetView()
    {
        _yaw = DefaultYaw;
        _pitch = DefaultPitch;
    }

    /// <summary>
    /// Rotate a direction into view space: yaw about the vertical axis, then
    /// pitch.
    /// </summary>
    public Vector3 RotateDir(Vector3 d)
    {
        var cy = MathF.Cos(_yaw); var sy = MathF.Sin(_yaw);
        var x1 = d.X * cy + d.Z * sy;
        var z1 = -d.X * sy + d.Z * cy;

        var cp = MathF.Cos(_pitch); var sp = MathF.Sin(_pitch);
        return new Vector3(x1, d.Y * cp - z1 * sp, d.Y * sp + z1 * cp);
    }

    /// <summary>Rotate a world-space point about <c>Centre</c> into view space.</summary>
    public Vector3 ToView(Vector3 point)
        => RotateDir(point - Centre);

    /// <summary>
    /// Project view space onto the screen — orthographic, `+Y` up. A build is
    /// an arrangement of blocks, and nothing distant should be smaller than
    /// the block next to it.
    /// </summary>
    public Vector2 Project(Vector3 view)
        => new(_viewOrigin.X + view.X * _viewScale, _viewOrigin.Y - view.Y * _viewScale);

    /// <summary>Fit the build into `viewport` from a half-extent on each axis, so any rotation still frames it.</summary>
    public void Frame((float X, float Y, float W, float H) viewport, float halfSpan, float halfHeight)
    {
        Viewport = viewport;
        // The horizontal half-span is doubled under the root to cover the diagonal reached at any
        // yaw, while height is only partly weighted; e.g. halfSpan 4, halfHeight 2 gives sqrt(32 +
        // 1.2) ≈ 5.76.
        var radius = MathF.Sqrt(halfSpan * halfSpan * 2 + halfHeight * halfHeight * 0.3f);
        // Scale fits that radius across the shorter viewport side; a zero radius divides by zero.
        _viewScale = MathF.Min(viewport.W, viewport.H) / (2 * radius);
        // The origin sits slightly below centre, at 55% of the height, because Project flips Y.
        _viewOrigin = new(viewport.X + viewport.W * 0.5f, viewport.Y + viewport.H * 0.55f);
    }

    public void OnPointerDown(Vector2 position, bool live)
    {
        _dragFrom = position;
        _dragStart = position;
        _dragMoved = false;
        // A press outside the viewport, or while not live, never starts an orbit, so later moves
        // are ignored until the next press.
        _dragging = live && position.X >= Viewport.X && position.X <= Viewport.X + Viewport.W
                         && position.Y >= Viewport.Y && position.Y <= Viewport.Y + Viewport.H;
    }

    public void OnPointerMove(Vector2 position)
    {
        if (!_dragging) return;
        var d = position - _dragFrom;
        var travel = position - _dragStart;
        // The threshold uses Manhattan distance from the press, and once crossed the press counts
        // as a drag until the next press, even if the pointer returns.
        if (MathF.Abs(travel.X) + MathF.Abs(travel.Y) > DragThreshold) _dragMoved = true;

        // Each pixel of drag turns 0.012 radians; yaw is unbounded, while pitch stays between -0.2
        // and 1.45 radians so the view never flips over the top.
        _yaw += d.X * 0.012f;
        _pitch = Math.Clamp(_pitch + d.Y * 0.012f, -0.2f, 1.45f);
        // Deltas are taken from the previous move, not the press point, so rotation accumulates
        // incrementally.
        _dragFrom = position;
    }

    /// <summary>Whether the release was not the end of an orbit drag.</summary>
    public bool OnPointerUp()
    {
        // A press that never became a drag counts as a click, so callers can run face actions on
        // release without triggering them after an orbit.
        var wasDrag = _dragging && _dragMoved;
        _dragging = false;
        return !wasDrag;
    }

    //  ── The renderer ──────────────────────────────────────────────────────────
    // Faces drawn depth-sorted as flat filled, outlined quads.

    /// <summary>Forget last frame's faces.</summary>
    public void Clear() => _facets.Clear();

    /// <summary>
    /// Shade a face by which way its normal points, so a rotating build stops
    /// reading as a flat screen-space shape.
    /// </summary>
    private static float FaceShade(Vector3 normal)
    {
        if (normal.Y > 0.5f) return 1.00f;                 // top
        if (normal.Y < -0.5f) return 0.45f;                // underside
        if (MathF.Abs(normal.X) > 0.5f) return 0.64f;      // east / west
        return 0.82f;                                      // north / south
    }

    /// <summary>Queue a flat `1×1` cell's upward face, returning the projected quad.</summary>
    public Vector2[] AddFlatQuad(int x, int y, int z, Vector4 fill, Action click, Action rightClick)
    {
        var a = ToView(new Vector3(x, y, z));
        var b = ToView(new Vector3(x + 1, y, z));
        var c = ToView(new Vector3(x + 1, y, z + 1));
        var d = ToView(new Vector3(x, y, z + 1));
        var quad = new[] { Project(a), Project(b), Project(c), Project(d) };
        // Depth is the mean view-space Z of the four corners, which only approximates order for
        // faces that overlap on screen.
        _facets.Add(new((a.Z + b.Z + c.Z + d.Z) / 4, quad, fill, true, click, rightClick));
        return quad;
    }

    /// <summary>
    /// Queue an arbitrary (possibly non-planar) world-space quad, outlined,
    /// with an optional click and no right-click.
    /// </summary>
    public void AddFaceQuad(Vector3 a, Vector3 b, Vector3 c, Vector3 d, Vector4 fill, Action click)
    {
        var va = ToView(a); var vb = ToView(b); var vc = ToView(c); var vd = ToView(d);
        _facets.Add(new(
            (va.Z + vb.Z + vc.Z + vd.Z) / 4,
            new[] { Project(va), Project(vb), Project(vc), Project(vd) },
            fill, true, click, null));
    }

    /// <summary>
    /// The 6 outward faces of a unit cell: each face's normal and its four
    /// corners, indexed by bit (1 = +x, 2 = +y, 4 = +z).
    /// </summary>
    private static readonly (Vector3 Normal, int C0, int C1, int C2, int C3)[] CellFaces =
    {
        (new(1, 0, 0), 1, 3, 7, 5),   // east   (+x)
        (new(-1, 0, 0), 0, 4, 6, 2),  // west   (-x)
        (new(0, 1, 0), 2, 3, 7, 6),   // top    (+y)
        (new(0, -1, 0), 0, 1, 5, 4),  // bottom (-y)
        (new(0, 0, 1), 4, 5, 7, 6),   // south  (+z)
        (new(0, 0, -1), 0, 1, 3, 2),  // north  (-z)
    };

    /// <summary>
    /// Queue a unit cell's open faces — those not against another cell of
    /// `Voxels` and not turned away from the eye — shaded by facing.
    /// </summary>
    public void AddCellFaces(int x, int y, int z, Vector4 fill)
    {
        Span<Vector3> corner = stackalloc Vector3[8];
        for (var i = 0; i < 8; i++)
            corner[i] = ToView(new Vector3(x + (i & 1), y + ((i >> 1) & 1), z + ((i >> 2) & 1)));
        foreach (var (normal, c0, c1, c2, c3) in CellFaces)
        {
            if (Voxels.ContainsKey((x + (int)normal.X, y + (int)normal.Y, z + (int)normal.Z))) continue;
            if (RotateDir(normal).Z < 0) continue;
            var shade = FaceShade(normal);
            _facets.Add(new(
                (corner[c0].Z + corner[c1].Z + corner[c2].Z + corner[c3].Z) / 4,
                new[] { Project(corner[c0]), Project(corner[c1]), Project(corner[c2]), Project(corner[c3]) },
                new Vector4(fill.X * shade, fill.Y * shade, fill.Z * shade, fill.W), true, null, null));
        }
    }


    /// <summary>Depth-sort the queued faces, highlight the front-most clickable one under the mouse, and draw each with its click regions.</summary>
    public void Emit()
    {
        // Ascending depth puts the smallest view-space Z first, so larger-Z faces are painted
        // later and cover earlier ones; the hit test below relies on the same order and walks it
        // backwards.
        _facets.Sort((a, b) => a.Depth.CompareTo(b.Depth));

        // Only the front-most clickable face under the mouse is highlighted.
        var hot = -1;
        // Walks from the last-drawn face so the first clickable hit is the one visually on top;
        // faces with neither action are skipped and never block one behind them.
        for (var i = _facets.Count - 1; i >= 0; i--)
        {
            if (_facets[i].Click == null && _facets[i].RightClick == null) continue;
            if (!InQuad(_facets[i].Quad, _w.Mouse)) continue;
            hot = i;
            break;
        }

        // Every face filled and outlined on its own silhouette.
        for (var i = 0; i < _facets.Count; i++)
        {
            var (_, quad, fill, outline, _, _) = _facets[i];
            Vector4 shownFill = fill;

            // The highlight brightens each channel by 1.4x plus an offset, capped at 1, and raises
            // alpha to at least 0.72, so even a transparent face shows when hot.
            if (i == hot)
                shownFill = new(MathF.Min(1, fill.X * 1.4f + 0.28f),
                                MathF.Min(1, fill.Y * 1.4f + 0.34f),
                                MathF.Min(1, fill.Z * 1.4f + 0.28f),
                                MathF.Max(fill.W, 0.72f));

            // Zero-alpha faces skip the fill but can still be outlined and clicked.
            if (shownFill.W > 0)
                _w.Ui.Polygon(quad[0], quad[1], quad[2], quad[3], shownFill);

            if (outline)
            {
                // Outline alpha is half the shown alpha, floored at 0.09, so invisible faces keep
                // a faint edge.
                var ink = new Vector4(0, 0, 0, MathF.Max(shownFill.W, 0.18f) * 0.5f);
                for (var j = 0; j < 4; j++)
                    _w.Ui.Line(quad[j], quad[(j + 1) & 3], 1, ink);
            }

            // Regions are registered in draw order, after the fill, for every face with an action,
            // not just the hot one.
            if (_facets[i].Click != null) _w.HotQuad(quad, _facets[i].Click, false);
            if (_facets[i].RightClick != null) _w.HotQuadRight(quad, _facets[i].RightClick, false);
        }
    }

    /// <summary>Whether `p` lies inside a convex 4-point quad (same-sign cross products along one winding).</summary>
    public static bool InQuad(Vector2[] quad, Vector2 p)
    {
        var neg = false;
        var pos = false;
        for (var i = 0; i < 4; i++)
        {
            var a = quad[i];
            var b = quad[(i + 1) & 3];
            var sign = (b.X - a.X) * (p.Y - a.Y) - (b.Y - a.Y) * (p.X - a.X);
            // Points exactly on an edge give zero and set neither flag, so they count as inside.
            if (sign > 0) pos = true;
            else if (sign < 0) neg = true;
            if (neg && pos) return false;
        }
        // This holds for either winding, but only for convex quads.
        return true;
    }

    private readonly record struct Facet(
        float Depth, Vector2[] Quad, Vector4 Fill, bool Outline,
        Action Click, Action RightClick);
}
