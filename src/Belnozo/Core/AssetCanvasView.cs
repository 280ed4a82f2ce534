using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The 3D model canvas of the modeller — a bounded slice of the build, orbited by dragging,
/// every cube drawn as faces you point at and click.
/// The whole plate is the default, though any region may be passed.
/// </summary>
public sealed class AssetCanvasView
{
    readonly Widgets _w;
    readonly List<Facet> _facets;
    (float X, float Y, float W, float H) _viewport;
    Vector2 _viewOrigin;
    float _viewScale;
    Vector3 _viewCentre;
    const float HomeYaw = 0.7f;
    const float HomePitch = 0.3f;
    float _yaw;
    float _pitch;
    bool _orbiting;
    bool _orbitMoved;
    Vector2 _orbitFrom;
    Vector2 _orbitStart;
    const float DragThreshold = 4f;

    /// <param name="widgets">The shared flat-ink widget kit the canvas draws through.</param>
    public AssetCanvasView(Widgets widgets)
    {
        _w = widgets;
        _facets = new List<Facet>();
        _yaw = HomeYaw;
        _pitch = HomePitch;
    }

    /// <summary>An inclusive (x, y, z) slice of the build the canvas shows.</summary>
    /// <param name="MinX">The slice's smallest x.</param>
    /// <param name="MaxX">The slice's largest x.</param>
    /// <param name="MinY">The slice's smallest y.</param>
    /// <param name="MaxY">The slice's largest y.</param>
    /// <param name="MinZ">The slice's smallest z.</param>
    /// <param name="MaxZ">The slice's largest z.</param>
    public readonly record struct Region(int MinX, int MaxX, int MinY, int MaxY, int MinZ, int MaxZ);

    /// <summary>
    /// Every cube being worked on must be in view: the 32×32 plate, and the depth dug below
    /// it (a print's feet live at negative y).
    /// </summary>
    /// <param name="design">The print being worked on — its lowest dug cube decides the depth in view.</param>
    /// <returns>The 32×32 plate over the deepest dug cube (never above the plate).</returns>
    public static Region WholePlate(AssetDesign design)
    {
        // With no cubes the slice is the plate from ground level up to height 8.
        int minY = 0;
        int maxY = 8;
        if (design.CellCount > 0)
        {
            // Seeded with the extremes so the first cube sets both bounds.
            minY = int.MaxValue;
            maxY = int.MinValue;
            foreach ((int x, int y, int z) in design.Cells.Keys)
            {
                minY = Math.Min(minY, y);
                maxY = Math.Max(maxY, y);
            }
            // Only the bottom is pulled down to 0; the top stays at the highest cube, so a design
            // dug wholly below ground shows no room above the plate.
            minY = Math.Min(minY, 0);              // the plate always reads, even dug on the ground
        }
        return new Region(0, 31, minY, maxY, 0, 31);
    }

    /// <summary>Face the default corner-on angle and let the next Draw refit the view to the region.</summary>
    public void Recentre()
    {
        _yaw = HomeYaw;
        _pitch = HomePitch;
        _orbiting = false;
    }

    /// <summary>
    /// Is the point inside the current viewport hole?
    /// </summary>
    public bool InViewport(Vector2 p) =>
        p.X >= _viewport.X && p.X <= _viewport.X + _viewport.W
        && p.Y >= _viewport.Y && p.Y <= _viewport.Y + _viewport.H;

    /// <summary>Whether a grab of the canvas is in progress.</summary>
    public bool Orbiting => _orbiting;

    /// <summary>Take a grab of the canvas at <paramref name="position"/>.</summary>
    /// <param name="position">The pointer's current position, in window pixels.</param>
    public void BeginOrbit(Vector2 position)
    {
        _orbiting = true;
        _orbitMoved = false;
        _orbitFrom = position;
        _orbitStart = position;
    }

    /// <summary>Rotate the view by how far the pointer has moved since the last position handled.</summary>
    /// <param name="position">The pointer's current position, in window pixels.</param>
    public void OnPointerMove(Vector2 position)
    {
        if (!_orbiting)
        {
            return;
        }
        Vector2 delta = position - _orbitFrom;
        _orbitFrom = position;
        // The test is against the whole drag from the grab point, so once the pointer is over four
        // pixels (summed on both axes) from where it started, the grab counts as a drag.
        Vector2 total = position - _orbitStart;
        if (MathF.Abs(total.X) + MathF.Abs(total.Y) > DragThreshold)
        {
            _orbitMoved = true;
        }
        // The pointer is applied even below the threshold, so a tap that jitters still turns the
        // view a little.
        _yaw += delta.X * 0.012f;
        // Pitch stops short of ±π/2 (about ±77°), so the view never turns over the top or bottom.
        _pitch = Math.Clamp(_pitch + delta.Y * 0.01f, -1.35f, 1.35f);
    }

    /// <summary>
    /// Let go. <b>True</b> when the pointer moved far enough during the grab to be an orbit, which is
    /// what lets a gesture over the canvas tell a click from a drag.
    /// </summary>
    /// <returns>Whether the grab counts as a drag rather than a tap.</returns>
    public bool EndOrbit()
    {
        // A release without a grab in progress always counts as a tap.
        bool moved = _orbiting && _orbitMoved;
        _orbiting = false;
        return moved;
    }

    /// <summary>
    /// Draw <paramref name="design"/> within the slice <paramref name="region"/>, plus the ground
    /// under it: every open floor cell is clickable. Left-clicking a cube's side adds a cube there;
    /// right-clicking a cube's side acts on that cube.
    /// </summary>
    /// <param name="design">The print being worked on.</param>
    /// <param name="hole">The viewport hole the canvas is drawn inside.</param>
    /// <param name="region">The slice of the build to show.</param>
    /// <param name="selected">Which cube cells to highlight; a null delegate highlights none.</param>
    /// <param name="ground">Left-click on a floor cell.</param>
    /// <param name="face">Left-click on a cube's side — add a cube on that side.</param>
    /// <param name="right">Right-click on a cube's side — given the cube itself.</param>
    public void Draw(AssetDesign design,
                     (float X, float Y, float W, float H) hole, Region region,
                     Func<int, int, int, bool>? selected, Action<int, int, int>? ground,
                     Action<int, int, int, int, int, int>? face, Action<int, int, int>? right)
    {
        _viewport = hole;
        // The fit runs every frame from the region and viewport, which is why Recentre need only
        // reset the angles.
        Fit(region);
        BuildFacets(design, region, selected, ground, face, right);
        EmitFacets();
    }

    /// <summary>The set of axis directions -> corner vertices of the six unit cube faces.</summary>
    static readonly (Vector3 Normal, Vector3[] Corners)[] Faces =
    {
        (new Vector3( 1, 0, 0), new[] { new Vector3(1, 0, 0), new Vector3(1, 1, 0), new Vector3(1, 1, 1), new Vector3(1, 0, 1) }),
        (new Vector3(-1, 0, 0), new[] { new Vector3(0, 0, 1), new Vector3(0, 1, 1), new Vector3(0, 1, 0), new Vector3(0, 0, 0) }),
        (new Vector3( 0, 1, 0), new[] { new Vector3(0, 1, 0), new Vector3(0, 1, 1), new Vector3(1, 1, 1), new Vector3(1, 1, 0) }),
        (new Vector3( 0,-1, 0), new[] { new Vector3(0, 0, 0), new Vector3(1, 0, 0), new Vector3(1, 0, 1), new Vector3(0, 0, 1) }),
        (new Vector3( 0, 0, 1), new[] { new Vector3(1, 0, 1), new Vector3(1, 1, 1), new Vector3(0, 1, 1), new Vector3(0, 0, 1) }),
        (new Vector3( 0, 0,-1), new[] { new Vector3(0, 0, 0), new Vector3(0, 1, 0), new Vector3(1, 1, 0), new Vector3(1, 0, 0) }),
    };

    /// <summary>One facet awaiting the depth sort and the click-and-hint pass.</summary>
    /// <param name="Depth">The facet's mean view-space depth, for the painter's sort.</param>
    /// <param name="Quad">The facet's four projected corners.</param>
    /// <param name="Fill">The facet's flat ink colour.</param>
    /// <param name="Outline">Whether a dark edge is drawn round the facet.</param>
    /// <param name="Click">The facet's left-click action, or null for none.</param>
    /// <param name="RightClick">The facet's right-click action, or null for none.</param>
    private readonly record struct Facet(float Depth, Vector2[] Quad, Vector4 Fill, bool Outline,
        Action? Click, Action? RightClick);

    /// <summary>Recentre and zoom so the region's bounds sit well inside the viewport.</summary>
    /// <param name="r">The slice of the build to fit.</param>
    void Fit(Region r)
    {
        // The +1 makes the centre the middle of the cells' far edges, since cell n spans n to n+1;
        // a 0..31 slice centres on 16, not 15.5.
        _viewCentre = new Vector3((r.MinX + r.MaxX + 1) * 0.5f, (r.MinY + r.MaxY + 1) * 0.5f,
            (r.MinZ + r.MaxZ + 1) * 0.5f);
        // Half the slice's extent plus a three-cell margin on each axis; the 32×32×9 default plate
        // gives 19 by 7.5 by 19.
        float dx = (r.MaxX - r.MinX + 1) * 0.5f + 3f;
        float dy = (r.MaxY - r.MinY + 1) * 0.5f + 3f;
        float dz = (r.MaxZ - r.MinZ + 1) * 0.5f + 3f;
        // The bounding sphere's radius, so the fit holds at any yaw or pitch: the default plate
        // gives about 27.9.
        float radius = MathF.Sqrt(dx * dx + dy * dy + dz * dz);
        float span = Math.Max(8f, radius);          // a tiny print still reads at a sane scale
        // Fitting the sphere's diameter to the viewport's shorter side, so the view never spills
        // out on either axis; a 600-pixel side over a span of 27.9 gives about 10.8 pixels per
        // cell.
        _viewScale = MathF.Min(_viewport.W, _viewport.H) / (2f * span);
        _viewOrigin = new Vector2(_viewport.X + _viewport.W * 0.5f, _viewport.Y + _viewport.H * 0.5f);
    }

    /// <summary>Rotate a world direction by the view's yaw and pitch.</summary>
    /// <param name="d">The world direction to rotate.</param>
    /// <returns>The rotated direction in view space.</returns>
    Vector3 RotateDir(Vector3 d)
    {
        // Yaw turns about the y axis, then pitch tilts about the view's x axis; the order matters,
        // as swapping them tilts around a turned axis.
        float cy = MathF.Cos(_yaw), sy = MathF.Sin(_yaw);
        float x1 = d.X * cy + d.Z * sy;
        float z1 = -d.X * sy + d.Z * cy;
        float cp = MathF.Cos(_pitch), sp = MathF.Sin(_pitch);
        return new Vector3(x1, d.Y * cp - z1 * sp, d.Y * sp + z1 * cp);
    }

    /// <summary>Map a world point into view space: rotated, with the z in it as depth.</summary>
    /// <param name="p">The world point.</param>
    /// <returns>The point relative to the view centre, rotated into view space.</returns>
    Vector3 ToView(Vector3 p) => RotateDir(p - _viewCentre);

    /// <summary>Project a view-space point to a screen position.</summary>
    /// <param name="view">The rotated, centred view-space point.</param>
    /// <returns>The point's screen position.</returns>
    Vector2 Project(Vector3 view) => new Vector2(_viewOrigin.X + view.X * _viewScale, _viewOrigin.Y - view.Y * _viewScale);

    /// <summary>
    /// Build the facet list for every open floor cell of <paramref name="region"/> and every
    /// visible face of the design's cubes.
    /// </summary>
    /// <param name="design">The print being worked on.</param>
    /// <param name="region">The slice of the build to draw.</param>
    /// <param name="selected">Which cells to highlight; may be null.</param>
    /// <param name="ground">The floor click handler.</param>
    /// <param name="face">The side left-click handler.</param>
    /// <param name="right">The side right-click handler.</param>
    void BuildFacets(AssetDesign design, Region region, Func<int, int, int, bool>? selected,
                     Action<int, int, int>? ground, Action<int, int, int, int, int, int>? face,
                     Action<int, int, int>? right)
    {
        _facets.Clear();
        for (int z = region.MinZ; z <= region.MaxZ; z++)
        {
            for (int x = region.MinX; x <= region.MaxX; x++)
            {
                // Per-iteration copies, so each lambda captures its own cell rather than the
                // shared loop variables.
                int cx = x;
                int cz = z;
                // A floor cell under a ground-level cube is skipped, so the cube's own faces take
                // the clicks there.
                if (design.Filled(cx, 0, cz))
                {
                    continue;
                }
                Vector3 a = ToView(new Vector3(cx, 0, cz));
                Vector3 b = ToView(new Vector3(cx + 1, 0, cz));
                Vector3 c = ToView(new Vector3(cx + 1, 0, cz + 1));
                Vector3 d = ToView(new Vector3(cx, 0, cz + 1));
                // The small bias sorts the floor just behind any cube face at the same depth, so
                // edges touching the ground draw over it.
                float depth = (a.Z + b.Z + c.Z + d.Z) * 0.25f - 0.01f;
                Vector4 chequer = ((cx + cz) & 1) == 0
                    ? new Vector4(0.10f, 0.13f, 0.11f, 0.85f)
                    : new Vector4(0.12f, 0.16f, 0.13f, 0.85f);
                // A null ground delegate leaves the floor cell unclickable.
                _facets.Add(new Facet(depth, new[] { Project(a), Project(b), Project(c), Project(d) }, chequer,
                    false, ground == null ? null : () => ground!(cx, 0, cz), null));
            }
        }

        foreach (((int x, int y, int z), BlockType block) in design.Cells)
        {
            Vector3 palette = Blocks.Palette[(byte)block];
            foreach ((Vector3 normal, Vector3[] corners) in Faces)
            {
                // Back-face cull: only faces turned toward the viewer, positive view z, are kept.
                if (RotateDir(normal).Z <= 0)
                {
                    continue;
                }
                int nx = x + (int)normal.X, ny = y + (int)normal.Y, nz = z + (int)normal.Z;
                // A face against a neighbouring cube is hidden, and adding a cube there would land
                // in a filled cell.
                if (design.Filled(nx, ny, nz))
                {
                    continue;
                }
                var quad = new Vector2[4];
                float depth = 0f;
                for (int i = 0; i < 4; i++)
                {
                    Vector3 v = ToView(new Vector3(x, y, z) + corners[i]);
                    quad[i] = Project(v);
                    depth += v.Z * 0.25f;
                }
                // Fixed light: tops full, bottoms half, x sides 0.72, z sides 0.86, so the edges
                // between sides read apart.
                float shade = normal.Y > 0 ? 1f : normal.Y < 0 ? 0.5f : MathF.Abs(normal.X) > 0 ? 0.72f : 0.86f;
                Vector3 ink = palette * shade;
                if (selected != null && selected(x, y, z))
                {
                    ink = Vector3.Lerp(ink, new Vector3(0.35f, 0.62f, 1f), 0.55f);
                }
                // Copies taken for the closures; the face handler gets the cube and the empty cell
                // beyond the face, where a new cube goes.
                int sx = nx, sy = ny, sz = nz, ox = x, oy = y, oz = z;
                _facets.Add(new Facet(depth, quad, new Vector4(ink, 1f), true,
                    face == null ? null : () => face!(ox, oy, oz, sx, sy, sz),
                    right == null ? null : () => right!(ox, oy, oz)));
            }
        }
    }

    /// <summary>Depth-sort the facets (far → near) and draw them, then wire the hover and the clicks.</summary>
    void EmitFacets()
    {
        // Ascending depth draws far facets first, so nearer ones paint over them.
        _facets.Sort((a, b) => a.Depth.CompareTo(b.Depth));       // painter's order
        int hot = -1;
        // Scanning from the nearest facet down means the clickable facet on top under the mouse
        // wins.
        for (int i = _facets.Count - 1; i >= 0; i--)
        {
            if (_facets[i].Click != null || _facets[i].RightClick != null)
            {
                if (Widgets.InQuad(_facets[i].Quad, _w.Mouse))
                {
                    hot = i;
                    break;
                }
            }
        }
        for (int i = 0; i < _facets.Count; i++)
        {
            Facet f = _facets[i];
            Vector4 fill = f.Fill;
            if (i == hot)
            {
                // The hover lift is clamped per channel, and alpha is kept.
                fill = new Vector4(MathF.Min(1f, fill.X + 0.18f), MathF.Min(1f, fill.Y + 0.18f),
                    MathF.Min(1f, fill.Z + 0.18f), fill.W);
            }
            _w.Ui.Polygon(f.Quad[0], f.Quad[1], f.Quad[2], f.Quad[3], fill);
            if (f.Outline)
            {
                var edge = new Vector4(0f, 0f, 0f, 0.25f);
                for (int j = 0; j < 4; j++)
                {
                    // The & 3 wraps the fourth corner back to the first to close the outline.
                    _w.Ui.Line(f.Quad[j], f.Quad[(j + 1) & 3], 1f, edge);
                }
            }
            // Only the hovered facet registers click regions, so a click reaches just one facet
            // even where quads overlap.
            if (i == hot)
            {
                if (f.Click != null)
                {
                    _w.HotQuad(f.Quad, f.Click, false);
                }
                if (f.RightClick != null)
                {
                    _w.HotQuadRight(f.Quad, f.RightClick, false);
                }
            }
        }
    }
}
