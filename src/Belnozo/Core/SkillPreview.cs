/*
 * Draws one looping, first-person preview of an ability into a rectangle of a UiRenderer, using a
 * small software projection of boxes and flat polygons. Draw resets the camera and queues, folds
 * the time onto the five-second loop and hands it to Scene. The per-ability scene method may move
 * the camera, then queues lit boxes, flat floor shapes and screen overlays. Draw then paints, in
 * this order: the sky and ground bands with the grid, the floor shapes in queue order, the boxes
 * sorted far to near, and the overlays. Every world polygon passes through View and Screen, is
 * clipped at the near plane and then at the viewport, and is filled as a fan of triangles; the
 * camera fields and queues live on the instance and are overwritten by each Draw.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using System.Text.Json;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

/// <summary>
/// Mannequins standing in the world an ability would hit, filmed on a loop so its effect on those bodies can
/// be watched. The numbers say what each ability does; they cannot show being shoved, tossed, stunned by
/// lights circling your head, caught by a ring, or in which direction anything moves. A dummy answers for the
/// victim instead, drawn in perspective from the caster's eye as lit boxes, ground shapes and overlays.
///
/// <para>Staged rather than live: nothing real is driven, so inspecting changes nothing.</para>
/// </summary>
public sealed class SkillPreview
{
    // The clock every scene runs off, so two scenes drawn at the same instant are the same moment of their
    // loop. Five seconds is long enough for the longest scene to land and start over.
    public const float LoopSeconds = 5f;

    /// <summary>
    /// Height of the eye above the ground in metres; Draw puts the camera back here before each
    /// scene, and scenes that crouch, leap or burrow offset from it.
    /// </summary>
    private const float EyeHeight = 1.6f;
    /// <summary>
    /// Smallest view depth kept. Polygons and lines are cut where they cross it, and boxes whose
    /// centre is nearer are dropped, so Screen is never handed a zero or negative depth.
    /// </summary>
    private const float Near = 0.12f;
    // The horizontal field of view the focal length is derived from.
    private const float FovDegrees = 96f;

    /// <summary>
    /// Set at the start of every Draw; fills and the queued overlay actions draw through it, so
    /// they only run inside a Draw.
    /// </summary>
    private UiRenderer _ui = null!;
    /// <summary>
    /// Camera state. A positive pitch tilts the view down: a point level with the eye straight
    /// ahead lands above the screen centre, which is why HorizonY rises with pitch.
    /// </summary>
    private Vector3 _eye = new(0f, EyeHeight, 0f);
    private float _yaw;
    private float _pitch = 0.02f;

    /// <summary>
    /// Viewport rectangle in pixels, its centre and the focal length in pixels; all are recomputed
    /// at the top of Draw and read by Screen and the clippers.
    /// </summary>
    private float _vx, _vy, _vw, _vh, _cx, _cy, _focal;

    private const float BlockMetres = 0.5f;

    /// <summary>
    /// Boxes queued by the scene for this Draw, each with its view depth already taken, sorted and
    /// painted after the floor.
    /// </summary>
    private readonly List<BoxCmd> _boxes = [];
    /// <summary>
    /// Screen-space draw actions queued by the scene, run in queue order after every box.
    /// </summary>
    private readonly List<Action> _overlays = [];

    /// <summary>
    /// Ends of the sky and ground gradients; SkyLow is also the colour distant boxes fade toward.
    /// </summary>
    private static readonly Vector4 SkyTop = new(0.16f, 0.27f, 0.46f, 1f);
    private static readonly Vector4 SkyLow = new(0.55f, 0.68f, 0.82f, 1f);
    private static readonly Vector4 GroundNear = new(0.20f, 0.30f, 0.17f, 1f);
    private static readonly Vector4 GroundFar = new(0.34f, 0.44f, 0.30f, 1f);

    /// <summary>
    /// One entry per face of a unit box: its outward normal, its four corners as signs that
    /// PaintBox scales by the half-extents, and a fixed brightness, so the top reads lightest (1)
    /// and the bottom darkest (0.5).
    /// </summary>
    private static readonly (Vector3 Normal, Vector3[] Corners, float Shade)[] Faces =
    [
        (new Vector3(0, 0, -1), [new Vector3(-1, -1, -1), new Vector3(1, -1, -1), new Vector3(1, 1, -1), new Vector3(-1, 1, -1)], 0.86f),
        (new Vector3(0, 0, 1),  [new Vector3(-1, -1, 1),  new Vector3(1, -1, 1),  new Vector3(1, 1, 1),  new Vector3(-1, 1, 1)], 0.62f),
        (new Vector3(-1, 0, 0), [new Vector3(-1, -1, -1), new Vector3(-1, -1, 1), new Vector3(-1, 1, 1), new Vector3(-1, 1, -1)], 0.7f),
        (new Vector3(1, 0, 0),  [new Vector3(1, -1, -1),  new Vector3(1, -1, 1),  new Vector3(1, 1, 1),  new Vector3(1, 1, -1)], 0.76f),
        (new Vector3(0, 1, 0),  [new Vector3(-1, 1, -1),  new Vector3(1, 1, -1),  new Vector3(1, 1, 1),  new Vector3(-1, 1, 1)], 1f),
        (new Vector3(0, -1, 0), [new Vector3(-1, -1, -1), new Vector3(1, -1, -1), new Vector3(1, -1, 1), new Vector3(-1, -1, 1)], 0.5f)
    ];

    // Colours chosen for what they mean in a scene rather than to match the real thing.
    private static readonly Vector4 Skin = C(0.66f, 0.72f, 0.50f, 1f);
    /// <summary>
    /// The caster's own forearms use HandSkin, so they read apart from the mannequins' Skin.
    /// </summary>
    private static readonly Vector4 HandSkin = C(0.88f, 0.68f, 0.52f, 1f);
    private static readonly Vector4 Cloth = C(0.47f, 0.31f, 0.25f, 1f);
    private static readonly Vector4 Boots = C(0.22f, 0.18f, 0.16f, 1f);
    private static readonly Vector4 KinCloth = C(0.30f, 0.45f, 0.70f, 1f);
    private static readonly Vector4 Ember = C(1f, 0.55f, 0.18f, 1f);
    private static readonly Vector4 Star = C(1f, 0.88f, 0.25f, 1f);
    private static readonly Vector4 Dirt = C(0.46f, 0.35f, 0.25f, 1f);
    private static readonly Vector4 Venom = C(0.45f, 0.9f, 0.3f, 1f);
    private static readonly Vector4 WailGreen = C(0.55f, 1f, 0.72f, 1f);

    // The abilities that have a staged scene.
    public static readonly string[] Staged =
    [
        "shriek", "fissure", "groundslam", "leap", "boulderheave", "summonkin", "shackle", "whirlwind",
        "chains", "charge", "venomspit", "enrage", "regenerate", "burrow"
    ];

    /// <summary>
    /// Boxes that survived the near-plane check in the last Draw, set after painting; a box whose
    /// faces were all culled or clipped still counts.
    /// </summary>
    public int BoxesDrawn { get; private set; }

    /// <summary>
    /// Floor shapes queued in the last Draw, counted when queued rather than when painted; a ring
    /// counts one per strip it queues.
    /// </summary>
    public int FloorShapes { get; private set; }

    private static Vector4 C(float r, float g, float b, float a = 1f) => new(r, g, b, a);

    private static float Saturate(float x) => Math.Clamp(x, 0f, 1f);

    // Progress from 0 to 1 as t runs from one moment to another; an empty span is a step at its end.
    private static float Between(float t, float from, float to)
    {
        // An empty or reversed span acts as a switch at its end: Between(1.2, 1.6, 1.6) is 0 and
        // Between(1.6, 1.6, 1.6) is 1, so a zero-length phase never divides by zero.
        if (to <= from)
        {
            return t >= to ? 1f : 0f;
        }

        // Between(0.5, 0.35, 1.3) gives 0.15 / 0.95, about 0.16; times outside the span clamp to 0
        // or 1.
        return Saturate((t - from) / (to - from));
    }

    /// <summary>
    /// Fast start, gentle finish: EaseOut(0.5) is 0.75, and 0 and 1 map to themselves.
    /// </summary>
    private static float EaseOut(float x) => 1f - (1f - x) * (1f - x);

    /// <summary>
    /// Smoothstep, slow at both ends: EaseInOut(0.25) is about 0.156 and EaseInOut(0.5) is 0.5.
    /// </summary>
    private static float EaseInOut(float x) => x * x * (3f - 2f * x);

    /// <summary>
    /// Paints one frame of the named ability into the rectangle (x, y, w, h); tier selects the row
    /// of numbers, and seconds may be any time, folded onto the loop. Everything left by the
    /// previous call is discarded first.
    /// </summary>
    public void Draw(UiRenderer ui, float x, float y, float w, float h, string ability, int tier, float seconds)
    {
        _ui = ui;
        _vx = x; _vy = y; _vw = w; _vh = h;
        _cx = x + w * 0.5f;
        _cy = y + h * 0.5f;
        // Focal length in pixels from the horizontal field of view: for w = 800, tan 48° is about
        // 1.11, giving about 360, so a point one metre across at one metre deep lands 360 pixels
        // from centre.
        _focal = (w * 0.5f) / MathF.Tan(FovDegrees * (MathF.PI / 180f) * 0.5f);
        // Reset on every call because scenes move the camera; otherwise a leap would start from
        // wherever the last frame left the eye.
        _eye = new Vector3(0, EyeHeight, 0);
        _yaw = 0;
        _pitch = 0.02f;
        _boxes.Clear();
        _overlays.Clear();
        BoxesDrawn = 0;
        FloorShapes = 0;
        // Scenes read their row through AbilityTiers.At with this clamped tier.
        tier = AbilityTiers.Clamp(tier);
        // One clock for every scene, so two scenes drawn at the same instant are the same moment of their loop.
        float at = (seconds % SkillPreview.LoopSeconds + SkillPreview.LoopSeconds) % SkillPreview.LoopSeconds;
        var floor = new List<Action>();
        // The scene runs before any painting because it may move the camera, and each box takes
        // its depth as it is queued, so a scene must set the camera before queuing boxes.
        // Lowercasing makes "Leap" and "leap" pick the same scene.
        Scene(ability.ToLowerInvariant(), tier, at, floor);
        // Painted at once rather than queued, underneath everything, using the camera the scene
        // left.
        Backdrop();
        // Floor shapes go on in queue order with no depth sort, so a scene layers them by queuing
        // the lower one first.
        foreach (var shape in floor)
        {
            shape();
        }

        // Painter's order: the box whose centre is farthest is painted first, so nearer boxes
        // cover it.
        _boxes.Sort((a, b) => b.Depth.CompareTo(a.Depth));
        foreach (var box in _boxes)
        {
            PaintBox(box);
        }

        BoxesDrawn = _boxes.Count;

        // Overlays run last, in the order scenes queued them, so text and screen tints sit over
        // the world.
        foreach (var overlay in _overlays)
        {
            overlay();
        }
    }

    // --- The projection: translate to the eye, yaw about Y, then pitch about X, then divide by depth. Screen
    // Y comes down because pixel rows do. Anything at or behind the near plane is clipped before dividing.

    private Vector3 View(Vector3 p)
    {
        // The result is in view space, X right, Y up, Z depth ahead: with yaw and pitch both 0, a
        // point at (1, 1.6, 2) comes out as (1, 0, 2). HandBox builds the exact reverse of these
        // rotations.
        Vector3 d = p - _eye;
        float sy = MathF.Sin(_yaw), cy = MathF.Cos(_yaw);
        float xa = d.X * cy - d.Z * sy;
        float za = d.X * sy + d.Z * cy;
        float sp = MathF.Sin(_pitch), cp = MathF.Cos(_pitch);
        float ya = d.Y * cp + za * sp;
        float zb = za * cp - d.Y * sp;
        return new Vector3(xa, ya, zb);
    }

    /// <summary>
    /// Callers only pass depths at or beyond Near, so the divide stays finite and positive.
    /// </summary>
    private Vector2 Screen(Vector3 v) => new(_cx + (v.X / v.Z) * _focal, _cy - (v.Y / v.Z) * _focal);

    /// <summary>
    /// Screen row where level ground meets the sky, from pitch alone: at pitch 0 it is the viewport
    /// centre, and a positive pitch raises it by focal·tan(pitch).
    /// </summary>
    private float HorizonY => _cy - _focal * MathF.Tan(_pitch);

    /// <summary>
    /// Fills a world polygon: corners go to view space, the loop is clipped at the near plane, and
    /// the rest is projected and passed to FillScreen. The corners must form one convex loop in
    /// order, because the fill is a fan.
    /// </summary>
    private void Fill(IReadOnlyList<Vector3> world, Vector4 colour)
    {
        var view = new List<Vector3>(world.Count + 2);
        for (int i = 0; i < world.Count; i++)
        {
            view.Add(View(world[i]));
        }

        // Near-plane clip one edge at a time: keep each corner in front, and add the crossing
        // point on any edge that passes through the plane. A triangle with one corner behind comes
        // out as a quadrilateral.
        var near = new List<Vector3>(view.Count + 2);
        for (int i = 0; i < view.Count; i++)
        {
            Vector3 a = view[i], b = view[(i + 1) % view.Count];
            bool aIn = a.Z >= Near, bIn = b.Z >= Near;
            if (aIn)
            {
                near.Add(a);
            }

            if (aIn != bIn)
            {
                // Fraction of the way from a to b where depth reaches Near: a at depth 0.02 and b
                // at 1.12 give t = 0.1 / 1.1, about 0.09.
                float t = (Near - a.Z) / (b.Z - a.Z);
                near.Add(a + (b - a) * t);
            }
        }

        // Fewer than three points cannot enclose an area, as when the polygon lies wholly behind
        // the plane.
        if (near.Count < 3)
        {
            return;
        }

        var screen = new List<Vector2>(near.Count);
        foreach (var v in near)
        {
            screen.Add(Screen(v));
        }

        FillScreen(screen, colour);
    }

    /// <summary>
    /// Clips a screen polygon to the viewport and fills it as a fan from its first corner; clipping
    /// a convex polygon keeps it convex, so the fan stays valid.
    /// </summary>
    private void FillScreen(List<Vector2> poly, Vector4 colour)
    {
        poly = ClipToBox(poly);
        if (poly.Count < 3)
        {
            return;
        }

        // A polygon of n corners makes n − 2 triangles, each passed to Polygon with its last
        // corner given twice.
        for (int i = 1; i < poly.Count - 1; i++)
        {
            _ui.Polygon(poly[0], poly[i], poly[i + 1], poly[i + 1], colour);
        }
    }

    /// <summary>
    /// Sutherland–Hodgman against the four viewport edges in turn; each pass feeds the next, and an
    /// empty result stays empty.
    /// </summary>
    private List<Vector2> ClipToBox(List<Vector2> poly)
    {
        poly = ClipEdge(poly, p => p.X >= _vx, (a, b) => Cross(a, b, vertical: true, _vx));
        poly = ClipEdge(poly, p => p.X <= _vx + _vw, (a, b) => Cross(a, b, vertical: true, _vx + _vw));
        poly = ClipEdge(poly, p => p.Y >= _vy, (a, b) => Cross(a, b, vertical: false, _vy));
        poly = ClipEdge(poly, p => p.Y <= _vy + _vh, (a, b) => Cross(a, b, vertical: false, _vy + _vh));
        return poly;
    }

    /// <summary>
    /// Point where segment ab meets the line x = at or y = at; ClipEdge calls it only for edges
    /// with one end on each side, so the divisor is never zero.
    /// </summary>
    private static Vector2 Cross(Vector2 a, Vector2 b, bool vertical, float at)
    {
        float t = vertical ? (at - a.X) / (b.X - a.X) : (at - a.Y) / (b.Y - a.Y);
        return a + (b - a) * t;
    }

    /// <summary>
    /// One clipping pass over the closed loop, the last corner joining back to the first: keep
    /// inside corners and add a crossing wherever inside changes, so the output is still one loop
    /// in the same order.
    /// </summary>
    private static List<Vector2> ClipEdge(List<Vector2> poly, Func<Vector2, bool> inside, Func<Vector2, Vector2, Vector2> cross)
    {
        if (poly.Count == 0)
        {
            return poly;
        }

        var outs = new List<Vector2>(poly.Count + 2);
        for (int i = 0; i < poly.Count; i++)
        {
            Vector2 a = poly[i], b = poly[(i + 1) % poly.Count];
            bool aIn = inside(a), bIn = inside(b);
            if (aIn)
            {
                outs.Add(a);
            }

            if (aIn != bIn)
            {
                outs.Add(cross(a, b));
            }
        }

        return outs;
    }

    // A rectangle drawn only where it fits inside the scene, so nothing pokes past the viewport.
    private void RectIn(float x, float y, float w, float h, Vector4 colour)
    {
        // Both corners are clamped to the viewport; if no area overlaps, nothing is drawn.
        float x0 = MathF.Max(x, _vx), y0 = MathF.Max(y, _vy);
        float x1 = MathF.Min(x + w, _vx + _vw), y1 = MathF.Min(y + h, _vy + _vh);
        if (x1 > x0 && y1 > y0)
        {
            _ui.Rect(x0, y0, x1 - x0, y1 - y0, colour);
        }
    }

    /// <summary>
    /// A line of given pixel width between two world points, drawn as a screen-space quad so it is
    /// clipped like any polygon.
    /// </summary>
    private void Line3(Vector3 a, Vector3 b, float pixels, Vector4 colour)
    {
        Vector3 va = View(a), vb = View(b);
        if (va.Z < Near && vb.Z < Near)
        {
            return;
        }

        // An end behind the plane slides along the segment to depth Near; the early return above
        // leaves at most one end behind.
        if (va.Z < Near)
        {
            va += (vb - va) * ((Near - va.Z) / (vb.Z - va.Z));
        }

        if (vb.Z < Near)
        {
            vb += (va - vb) * ((Near - vb.Z) / (va.Z - vb.Z));
        }

        Vector2 pa = Screen(va), pb = Screen(vb);
        Vector2 d = pb - pa;
        float len = d.Length();
        // Ends under a hundredth of a pixel apart; dividing by this length for the side vector
        // would blow up.
        if (len < 0.01f)
        {
            return;
        }

        // Unit perpendicular to the screen segment times half the width, so the quad is `pixels`
        // wide and centred on the line.
        Vector2 n = new Vector2(-d.Y, d.X) / len * (pixels * 0.5f);
        var quad = new List<Vector2>(4);
        // SetCount sizes the list to four without adding items, so the corners are written
        // straight through the span.
        CollectionsMarshal.SetCount(quad, 4);
        Span<Vector2> points = CollectionsMarshal.AsSpan(quad);
        points[0] = pa + n;
        points[1] = pb + n;
        points[2] = pb - n;
        points[3] = pa - n;
        FillScreen(quad, colour);
    }

    // --- The scene itself: the sky and ground, the floor shapes drawn flat and unsorted, then every box
    // standing on it depth-sorted, then the overlays.

    private void Backdrop()
    {
        // Horizon row clamped into the viewport; when it falls outside, one gradient gets the
        // whole height and the other only zero-height bands.
        float hy = Math.Clamp(HorizonY, _vy, _vy + _vh);

        // Sky and ground as graded bands, each reaching toward the horizon.
        for (int i = 0; i < 14; i++)
        {
            // Each side is cut into 14 bands between its viewport edge and the horizon; each band
            // is a pixel taller than its share so neighbours overlap, and takes the colour at its
            // lower edge, so the sky ends at SkyLow and the ground at GroundNear.
            float from = i / 14f, to = (i + 1) / 14f;
            RectIn(_vx, _vy + (hy - _vy) * from, _vw, (hy - _vy) * (to - from) + 1f, Vector4.Lerp(SkyTop, SkyLow, to));
            RectIn(_vx, hy + (_vy + _vh - hy) * from, _vw, (_vy + _vh - hy) * (to - from) + 1f, Vector4.Lerp(GroundFar, GroundNear, to));
        }

        // A grid in the world, recentred when the eye has moved so the ground keeps filling the lower half.
        Vector4 line = C(1, 1, 1, 0.07f);
        // Grid origin snapped down to a multiple of 2 m so the lines stay on world metres as the
        // eye moves: an eye at x = 5.3 gives 4.
        float cx = MathF.Floor(_eye.X / 2f) * 2f;
        float cz = MathF.Floor(_eye.Z / 2f) * 2f;
        // 25 lines running ahead, every 2 m across 48 m, each from 24 m behind to 60 m ahead of
        // the snapped origin.
        for (int i = -12; i <= 12; i++)
        {
            Line3(new Vector3(cx + i * 2f, 0, cz - 24), new Vector3(cx + i * 2f, 0, cz + 60), 1f, line);
        }

        // 43 cross lines every 2 m over the same stretch, each 48 m wide.
        for (int j = -12; j <= 30; j++)
        {
            Line3(new Vector3(cx - 24, 0, cz + j * 2f), new Vector3(cx + 24, 0, cz + j * 2f), 1f, line);
        }
    }

    // A lit box in world space, queued for depth-sorted painting; one whose centre is behind the near plane
    // is dropped.
    private void AddBox(Vector3 centre, Vector3 half, Vector4 colour, Matrix4x4 m)
    {
        // Depth of the placed centre under the current camera, stored for sorting and fog; it is
        // not recomputed if the camera moves afterwards.
        float depth = View(Vector3.Transform(centre, m)).Z;
        if (depth < Near)
        {
            return;
        }

        // Centre and half-extents stay in model space; M is applied to each corner when painted.
        _boxes.Add(new BoxCmd(m, centre, half, colour, depth));
    }

    private void AddBox(Vector3 centre, Vector3 half, Vector4 colour)
    {
        AddBox(centre, half, colour, Matrix4x4.Identity);
    }

    // A cube given by its edge length in metres.
    private void Cube(Vector3 centre, float edge, Vector4 colour)
    {
        AddBox(centre, new Vector3(edge * 0.5f), colour);
    }

    /// <summary>
    /// Paints one queued box face by face. Fog is 0 up to 14 m deep and reaches its 0.7 cap at 74
    /// m: a box 44 m deep is mixed 0.35 of the way to SkyLow.
    /// </summary>
    private void PaintBox(BoxCmd box)
    {
        // Far boxes fade toward the sky colour, by up to seven tenths.
        float fog = Saturate((box.Depth - 14f) / 60f) * 0.7f;
        foreach (var (n, corners, shade) in Faces)
        {
            // Face normal carried through the box's rotation and scale; translation does not apply
            // to a direction, and normalising undoes the scale.
            Vector3 world = Vector3.Normalize(Vector3.TransformNormal(n, box.M));
            Vector3 centre = Vector3.Transform(box.Centre + n * box.Half, box.M);
            // A face is drawn only when the eye is on its outer side. Faces of a box that pass
            // this never overlap on screen, so they need no order among themselves.
            if (Vector3.Dot(world, _eye - centre) <= 0)
            {
                continue;
            }

            var pts = new Vector3[4];
            for (int c = 0; c < 4; c++)
            {
                // Corner signs times half-extents give the model-space corner, then M places it in
                // the world.
                pts[c] = Vector3.Transform(box.Centre + corners[c] * box.Half, box.M);
            }

            // Brightness scales per face but alpha is kept, so a translucent box is equally
            // translucent on every side.
            var lit = new Vector4(box.Colour.X * shade, box.Colour.Y * shade, box.Colour.Z * shade, box.Colour.W);
            // Fog mixes toward SkyLow at the box's own alpha, so fog never changes opacity.
            Fill(pts, Mix(lit, SkyLow with { W = lit.W }, fog));
        }
    }

    // A shape lying on the ground, drawn before any box so everything standing on it covers it.
    private void FloorPoly(List<Action> floor, IReadOnlyList<Vector3> points, Vector4 colour)
    {
        // Counted now, but the fill runs later from the floor list, after the backdrop, with
        // whatever camera the scene left.
        FloorShapes++;
        floor.Add(() => Fill(points, colour));
    }

    /// <summary>
    /// A flat band of given width from one ground point to another, lifted 1 cm so it sits over the
    /// grid. Height difference is ignored for the side direction, and a band with no ground length
    /// is skipped.
    /// </summary>
    private void FloorStrip(List<Action> floor, Vector3 from, Vector3 to, float width, Vector4 colour)
    {
        Vector3 d = to - from;
        d.Y = 0;
        if (d.LengthSquared() < 1e-6f)
        {
            return;
        }

        // The ground direction turned a quarter turn, half the width long: from (0,0,0) to (0,0,2)
        // with width 0.4 gives (−0.2, 0, 0), so the band spans x = −0.2 to 0.2.
        Vector3 across = Vector3.Normalize(new Vector3(-d.Z, 0f, d.X)) * (width * 0.5f);
        FloorPoly(floor, [from + across + Vector3.UnitY * 0.01f, to + across + Vector3.UnitY * 0.01f,
            to - across + Vector3.UnitY * 0.01f, from - across + Vector3.UnitY * 0.01f], colour);
    }

    /// <summary>
    /// A ring built from `steps` straight strips, angles measured from +Z toward +X; each strip is
    /// its own floor shape, and at zero radius none is queued.
    /// </summary>
    private void FloorRing(List<Action> floor, Vector3 centre, float radius, float width, Vector4 colour, int steps = 40)
    {
        for (int i = 0; i < steps; i++)
        {
            float a0 = i * MathF.Tau / steps, a1 = (i + 1) * MathF.Tau / steps;
            Vector3 p0 = centre + new Vector3(MathF.Sin(a0), 0f, MathF.Cos(a0)) * radius;
            Vector3 p1 = centre + new Vector3(MathF.Sin(a1), 0f, MathF.Cos(a1)) * radius;
            FloorStrip(floor, p0, p1, width, colour);
        }
    }

    // Drawn after the world, so it is never hidden behind a box.
    private void Overlay(Action draw)
    {
        _overlays.Add(draw);
    }

    /// <summary>
    /// A label on a dark backing 12 px wider than the measured text at scale 2 and 24 px tall; the
    /// backing is clipped to the viewport, and the text is drawn only when its start point is
    /// inside.
    /// </summary>
    private void Tag(float x, float y, string text, Vector4 ink)
    {
        Overlay(() =>
        {
            float width = BitmapFont.Measure(text, 2) + 12f;
            RectIn(x, y, width, 24f, C(0, 0, 0, 0.55f));
            if (x + 6f < _vx + _vw && y + 5f < _vy + _vh)
            {
                _ui.Text(x + 6f, y + 5f, 2, ink, text);
            }
        });
    }

    /// <summary>
    /// Screen position of a world point, or null when it is nearer than Near, so callers skip it
    /// instead of dividing by a tiny or negative depth.
    /// </summary>
    private Vector2? ScreenOf(Vector3 world)
    {
        Vector3 v = View(world);
        return v.Z >= Near ? Screen(v) : null;
    }

    // A deterministic hash, because the scene must look the same every pass — a picture that wanders looks
    // like a bug.
    private static float Hash(int i)
    {
        // Fractional part of a large scaled sine, in [0, 1); the same i always gives the same
        // value. Callers add offsets to i to get independent values.
        float s = MathF.Sin(i * 12.9898f) * 43758.5453f;
        return s - MathF.Floor(s);
    }

    /// <summary>
    /// k is clamped, so an overshooting phase cannot carry a colour past either end.
    /// </summary>
    private static Vector4 Mix(Vector4 a, Vector4 b, float k) => Vector4.Lerp(a, b, Saturate(k));

    private static Vector4 Dim(Vector4 c, float k) => new(c.X * k, c.Y * k, c.Z * k, c.W);

    // A mannequin standing on its feet, leaned, turned and scaled about them, optionally tinted over its own
    // colours so a state can be seen on the body rather than beside it.
    private void Dummy(Vector3 feet, float lean = 0, float yaw = 0, float scale = 1f, Vector4? tint = null, float amount = 0,
        bool kin = false)
    {
        // Without a tint the amount is ignored; with one, amount 0 keeps the body's colours and 1
        // replaces them.
        Vector4 Wash(Vector4 skin) => tint is { } t ? Mix(skin, t, amount) : skin;
        // Row-vector order: scale, lean about X, turn about Y, then move to the feet. The model
        // stands with its soles at the origin, so scaling and leaning pivot at the feet; a
        // positive lean tips the head toward +Z.
        Matrix4x4 m = Matrix4x4.CreateScale(scale) * Matrix4x4.CreateRotationX(lean)
            * Matrix4x4.CreateRotationY(yaw) * Matrix4x4.CreateTranslation(feet);
        Vector4 top = Wash(kin ? KinCloth : Cloth);
        Vector4 raw = Wash(Skin), boots = Wash(Boots);
        // Eight boxes: two legs, torso, two arms, head and two eyes. The eyes sit on the head's −Z
        // side, so at yaw 0 the dummy faces back toward a caster looking along +Z.
        AddBox(new Vector3(-0.14f, 0.40f, 0), new Vector3(0.10f, 0.40f, 0.10f), boots, m);
        AddBox(new Vector3(0.14f, 0.40f, 0), new Vector3(0.10f, 0.40f, 0.10f), boots, m);
        AddBox(new Vector3(0, 1.10f, 0), new Vector3(0.26f, 0.36f, 0.14f), top, m);
        AddBox(new Vector3(-0.37f, 1.12f, 0), new Vector3(0.08f, 0.34f, 0.08f), raw, m);
        AddBox(new Vector3(0.37f, 1.12f, 0), new Vector3(0.08f, 0.34f, 0.08f), raw, m);
        AddBox(new Vector3(0, 1.64f, 0), new Vector3(0.19f, 0.19f, 0.19f), raw, m);
        Vector4 eye = Wash(C(0.10f, 0.08f, 0.08f, 1f));
        AddBox(new Vector3(-0.07f, 1.68f, -0.195f), new Vector3(0.04f, 0.04f, 0.012f), eye, m);
        AddBox(new Vector3(0.07f, 1.68f, -0.195f), new Vector3(0.04f, 0.04f, 0.012f), eye, m);
    }

    // Orbiting specks, for what the victim is experiencing rather than what struck them.
    private void Stars(Vector3 head, float t, float from, float until)
    {
        // Shown only in [from, until), so a zero duration shows nothing.
        if (t < from || t >= until)
        {
            return;
        }

        for (int i = 0; i < 4; i++)
        {
            // Four specks a quarter turn apart circle at 7 radians a second on a 0.32 m radius,
            // bobbing slightly.
            float a = (t - from) * 7f + i * (MathF.PI * 0.5f);
            Vector3 p = head + new Vector3(MathF.Cos(a) * 0.32f, Near + 0.04f * MathF.Sin(a * 2f), MathF.Sin(a) * 0.32f);
            Cube(p, 0.09f, Star);
        }
    }

    // A burst of particles thrown up and back down under gravity, for things that hit the ground or
    // erupt from it. Deterministic, because a picture that wanders looks like a bug and is one.
    private void Burst(Vector3 at, float t, float born, float life, int count, float speed, Vector4 colour,
        float size = 0.10f, int seed = 0)
    {
        // Outside its window of the loop a burst queues nothing.
        float age = t - born;
        if (age < 0 || age > life)
        {
            return;
        }

        for (int i = 0; i < count; i++)
        {
            // Three hashed values per particle give direction, upward share and outward share;
            // seed·31 shifts the indices so bursts with different seeds scatter differently.
            float a = Hash(i + seed * 31) * MathF.Tau;
            float arc = 0.4f + Hash(i + 77 + seed * 31) * 0.9f;
            float range = 0.35f + Hash(i + 151 + seed * 31) * 0.65f;
            // Ballistic path: outward at range·speed, upward at arc·speed, pulled down by
            // 4.2·age². With speed 3.4 the upward start is between 1.36 and 4.42 m/s.
            Vector3 p = at + new Vector3(MathF.Sin(a) * range * speed * age,
                arc * speed * age - 4.2f * age * age + 0.15f, MathF.Cos(a) * range * speed * age);
            // Falling particles come to rest just above the ground.
            if (p.Y < 0.04f)
            {
                p.Y = 0.04f;
            }

            // Each particle shrinks to half its size by the end of its life.
            Cube(p, size * (1f - 0.5f * age / life), colour);
        }
    }

    // A box in the eye's own space, for the caster's arms and what they hold, so it stays put as the view turns.
    private void HandBox(Vector3 local, Vector3 half, Vector4 colour)
    {
        // The reverse of View's rotations built from the same fields, so local coordinates are
        // exactly view space: x right, y up, z ahead, in metres.
        Matrix4x4 hand = Matrix4x4.CreateRotationX(_pitch) * Matrix4x4.CreateRotationY(_yaw) * Matrix4x4.CreateTranslation(_eye);
        AddBox(local, half, colour, hand);
    }

    // One of the caster's forearms with its fist, pushed forward by reach and raised by lift.
    private void Arm(float side, float reach, float lift, Vector4 colour)
    {
        // Reach 0 holds the fist half a metre ahead, reach 1 a full metre; side −1 is the left
        // arm, +1 the right.
        float forward = 0.5f + 0.5f * reach;
        HandBox(new Vector3(side * 0.4f, -0.4f + lift, forward - 0.2f), new Vector3(0.05f, 0.05f, 0.22f), colour);
        HandBox(new Vector3(side * 0.4f, -0.39f + lift, forward + 0.08f), new Vector3(0.075f, 0.075f, 0.075f), Dim(colour, 0.92f));
    }

    // Small cubes scattered over a disc on the ground.
    private void Dots(Vector3 centre, float radius, int count, float size, Vector4 colour, float lift = 0.02f)
    {
        for (int i = 0; i < count; i++)
        {
            float a = Hash(i) * MathF.Tau;
            // Taking the square root of the hash for the radius spreads the dots evenly over the
            // disc's area instead of crowding its centre.
            float r = MathF.Sqrt(Hash(i + 211)) * radius;
            Cube(centre + new Vector3(MathF.Sin(a) * r, lift, MathF.Cos(a) * r), size, colour);
        }
    }

    // A number or word rising from a point and fading out over the last part of its life.
    private void Floating(Vector3 world, string text, Vector4 ink, float age, float life = 1.2f)
    {
        if (age < 0 || age > life)
        {
            return;
        }

        Overlay(() =>
        {
            // The position is found when the overlay runs, with the final camera; the text rises
            // 0.7 m over its life and is skipped while the point is behind the eye.
            if (ScreenOf(world + new Vector3(0f, 0.7f * (age / life), 0f)) is not { } at)
            {
                return;
            }

            // Full opacity until 60 % of the life, then a linear fade: with the default 1.2 s it
            // fades from 0.72 s to 1.2 s.
            float alpha = 1f - Saturate((age - life * 0.6f) / (life * 0.4f));
            _ui.TextCentred(at.X, at.Y, 2, ink with { W = alpha }, text);
        });
    }

    // --- Scenes. Composition only: boxes and floor strips in world metres. Time arrives already on the
    // shared loop, and each scene is a set of phases in seconds.

    private void Scene(string ability, int tier, float t, List<Action> floor)
    {
        // Each case hands the folded time and the floor list to one scene; a name matching no case
        // falls through and queues nothing.
        switch (ability)
        {
            case "shriek":
                Shout(tier, t, floor);
                break;
            case "fissure":
                FissureScene(tier, t, floor);
                break;
            case "groundslam":
                GroundSlamScene(tier, t, floor);
                break;
            case "leap":
                LeapScene(tier, t, floor);
                break;
            case "boulderheave":
                BoulderScene(tier, t, floor);
                break;
            case "summonkin":
                KinScene(tier, t, floor);
                break;
            case "shackle":
                ShackleScene(tier, t, floor);
                break;
            case "whirlwind":
                WhirlwindScene(tier, t, floor);
                break;
            case "chains":
                ChainsScene(tier, t, floor);
                break;
            case "charge":
                ChargeScene(tier, t, floor);
                break;
            case "venomspit":
                VenomScene(tier, t, floor);
                break;
            case "enrage":
                EnrageScene(tier, t, floor);
                break;
            case "regenerate":
                RegenerateScene(tier, t, floor);
                break;
            case "burrow":
                BurrowScene(tier, t, floor);
                break;
        }
    }

    private void Shout(int tier, float t, List<Action> floor)
    {
        // This row's radius, cone half-angle, ring count and shove, hurl and stun values drive the
        // whole scene.
        var row = AbilityTiers.At<AbilityTiers.ShoutTier>(AbilityTiers.Shout, tier);
        float radius = row.RadiusMetres;

        // Rings of cubes flying out from the mouth.
        for (int ring = 0; ring < row.Rings; ring++)
        {
            // Ring n leaves the mouth at 0.5 + 0.08n s and lives half a second.
            float age = t - (0.5f + ring * 0.08f);
            if (age < 0f || age > 0.5f)
            {
                continue;
            }

            float k = age / 0.5f;
            // Rings widen from 0.25 m to 0.22 of the radius and travel from 1.1 m out to 1.1 m
            // plus the radius, while their cubes shrink to half size.
            float size = 0.25f + (radius * 0.22f - 0.25f) * k;
            float ahead = 1.1f + radius * k;
            float edge = 0.085f * (1f - 0.5f * k);
            for (int i = 0; i < 36; i++)
            {
                float a = i * MathF.Tau / 36f;
                Cube(new Vector3(MathF.Cos(a) * size, 1.45f + MathF.Sin(a) * size, ahead), edge,
                    Dim(WailGreen, i % 2 == 0 ? 1f : 0.82f));
            }
        }

        // A fan of victims; those inside the cone and the radius are shoved or hurled.
        foreach (float bearing in new[] { -48f, -32f, -16f, 0f, 16f, 32f, 48f })
        {
            float a = bearing * MathF.PI / 180f;
            var feet = new Vector3(MathF.Sin(a) * 6.2f, 0f, MathF.Cos(a) * 6.2f);
            // Victims stand 6.2 m out at bearings 16° apart; one is hit only if the shout reaches
            // 6.2 m and its bearing lies inside the half-angle.
            bool hit = 6.2f <= radius && MathF.Abs(bearing) <= row.HalfAngleDegrees;
            // A larger radius hits sooner: radius 12.4 gives 0.5 + 0.25 = 0.75 s, radius 6.2 gives
            // 1 s.
            float struck = 0.5f + 6.2f / radius * 0.5f;
            if (!hit || t < struck)
            {
                Dummy(feet);
                continue;
            }

            // Any hurl speed turns a short shove into a longer flight: hurl 10 m/s carries the
            // body 1.8 m over 0.9 s, while a shove moves half a metre per block over 0.3 s.
            bool hurled = row.HurlMetresPerSecond > 0f;
            float span = hurled ? 0.9f : 0.3f;
            float push = hurled ? row.HurlMetresPerSecond * 0.18f : row.ShoveBlocks * 0.5f;
            float lift = hurled ? row.LiftMetresPerSecond * 0.09f : 0.1f;
            float since = t - struck;
            float k = Saturate(since / span);
            // An ease-out slide outward along the bearing, plus a hop from 4·lift·k·(1 − k) that
            // peaks at `lift` halfway.
            Vector3 at = feet + Vector3.Normalize(feet) * push * EaseOut(k) + Vector3.UnitY * (4f * lift * k * (1f - k));
            // The flash tint fades over 0.2 s after the hit.
            Dummy(at, (hurled ? 0.9f : 0.18f) * EaseOut(k), tint: C(1f, 0.85f, 0.7f), amount: 0.7f * (1f - Saturate(since / 0.2f)));
            if (row.StunSeconds > 0f)
            {
                Stars(at + new Vector3(0f, 1.95f, 0f), t, struck, struck + row.StunSeconds);
            }
        }
    }

    private void FissureScene(int tier, float t, List<Action> floor)
    {
        var row = AbilityTiers.At<AbilityTiers.FissureTier>(AbilityTiers.Fissure, tier);
        var cracks = AbilityTiers.FissureCracks(tier);
        // Cracks grow over 0.35–1.3 s; the tier's list gives each crack a bearing in degrees and a
        // length in blocks.
        float grow = EaseOut(Between(t, 0.35f, 1.3f));
        float halfWidth = row.WidthBlocks * 0.5f;
        var origin = new Vector3(0f, 0f, 1.3f);
        Vector4 glow = Ember with { W = 0.4f };
        Vector4 dark = C(0.1f, 0.07f, 0.05f);

        Arm(-1f, 1f - Between(t, 0.1f, 0.35f), -0.05f, HandSkin);
        Arm(1f, 1f - Between(t, 0.1f, 0.35f), -0.05f, HandSkin);

        for (int i = 0; i < cracks.Count; i++)
        {
            var (bearing, blocks) = cracks[i];
            float a = bearing * MathF.PI / 180f;
            var along = new Vector3(MathF.Sin(a), 0f, MathF.Cos(a));
            var side = new Vector3(MathF.Cos(a), 0f, -MathF.Sin(a));
            // Blocks are half a metre, so this is metres; a crack shorter than 10 cm is not drawn
            // yet.
            float length = blocks * 0.5f * grow;
            if (length < 0.1f)
            {
                continue;
            }

            // A jagged path out from the caster, a glowing edge under a dark floor.
            int steps = Math.Max(2, (int)(length / 1.6f));
            // Segments about 1.6 m long, at least two; each point after the origin is pushed
            // sideways by up to 0.275 m by a hash of crack and step, so the offsets stay fixed
            // from frame to frame.
            var path = new List<Vector3> { origin };
            for (int s = 1; s <= steps; s++)
            {
                path.Add(origin + along * (length * s / steps) + side * ((Hash(i * 97 + s) - 0.5f) * 0.55f));
            }

            // The wider glow strip is queued first, so the narrower dark strip paints over its
            // middle and only the edges glow.
            for (int s = 1; s < path.Count; s++)
            {
                FloorStrip(floor, path[s - 1], path[s], halfWidth * 1.25f, glow);
            }

            for (int s = 1; s < path.Count; s++)
            {
                FloorStrip(floor, path[s - 1], path[s], halfWidth, dark);
            }

            // Four dirt chunks hang around the crack's tip as it advances.
            for (int c = 0; c < 4; c++)
            {
                Cube(origin + along * length + new Vector3(Hash(c + i * 5) - 0.5f, 0.3f + 0.5f * Hash(c + 9), Hash(c + 3) - 0.5f) * 0.9f,
                    0.14f, Dirt);
            }

            // Victims along the crack jolt up when the tip reaches them.
            float full = blocks * 0.5f;
            // The first crack has two victims, at 6 m and at 62 % of its full length capped at 14
            // m; every other crack has one at 60 % capped at 12 m.
            float[] standing = i == 0 ? [6f, MathF.Min(full * 0.62f, 14f)] : [MathF.Min(full * 0.6f, 12f)];
            foreach (float d in standing)
            {
                // A victim within half a metre of the full tip, or under a metre from the caster,
                // is left out.
                if (d > full - 0.5f || d < 1f)
                {
                    continue;
                }

                // Inverts the ease-out growth to find when the tip reaches d: with a full length
                // of 20 m and d = 6, 1 − √0.7 is about 0.163, so the hit is at 0.35 + 0.163 ×
                // 0.95, about 0.51 s.
                float reached = 0.35f + (1f - MathF.Sqrt(MathF.Max(0f, 1f - d / full))) * (1.3f - 0.35f);
                float since = t - reached;
                Vector3 feet = origin + along * d;
                if (since < 0f)
                {
                    Dummy(feet);
                    continue;
                }

                // A 0.6 m hop over half a second, after which the body stands leaned; the red tint
                // fades over 0.9 s.
                float hop = since < 0.5f ? 0.6f * MathF.Sin(MathF.PI * since / 0.5f) : 0f;
                Dummy(feet + Vector3.UnitY * hop, 0.35f * EaseOut(Saturate(since / 0.5f)),
                    tint: C(1f, 0.3f, 0.2f), amount: 0.8f * (1f - Saturate(since / 0.9f)));
            }
        }
    }

    private void GroundSlamScene(int tier, float t, List<Action> floor)
    {
        var row = AbilityTiers.At<AbilityTiers.GroundSlamTier>(AbilityTiers.GroundSlam, tier);
        // The arms rise for 0.15 s to a lift of 0.34, then drop over 0.15–0.42 s.
        float down = Between(t, 0.15f, 0.42f);
        float lift = 0.34f * MathF.Sin(MathF.PI * 0.5f * Between(t, 0f, 0.15f)) * (1f - down);
        Arm(-1f, 0.6f, lift, HandSkin);
        Arm(1f, 0.6f, lift, HandSkin);

        // Rings of spikes rising from the ground, one after another.
        for (int ring = 0; ring < row.Rings; ring++)
        {
            // Ring n stands 2.2 m further out than the one before and starts 0.22 s later.
            float radius = 2.2f + 2.2f * ring;
            float age = t - (0.45f + 0.22f * ring);
            if (age < 0f)
            {
                continue;
            }

            // Spikes shoot up over 0.12 s, hold until an age of 1.6 s, then sink over 0.3 s.
            float rise = age < 0.12f ? age / 0.12f : age < 1.6f ? 1f : Saturate(1f - (age - 1.6f) / 0.3f);
            if (rise <= 0f)
            {
                continue;
            }

            // The final ring is taller and ember-coloured only when the tier scales it above 1.
            bool last = ring == row.Rings - 1 && row.LastRingScale > 1f;
            // About 2.4 spikes per metre of radius, between 8 and 50: the 2.2 m ring gets 8, the
            // 6.6 m ring 15.
            int spikes = Math.Clamp((int)(radius * 2.4f), 8, 50);
            for (int s = 0; s < spikes; s++)
            {
                // Spikes spread evenly over a 210° arc centred straight ahead, each in the middle
                // of its share.
                float a = (-105f + 210f * (s + 0.5f) / spikes) * MathF.PI / 180f;
                float height = (0.5f + 0.45f * Hash(ring * 61 + s)) * rise * (last ? 1.5f : 1f);
                Vector4 colour = last ? Mix(Ember, Dirt, 0.35f + 0.3f * Hash(s)) : Dim(Dirt, 0.85f + 0.3f * Hash(ring * 7 + s));
                AddBox(new Vector3(MathF.Sin(a) * radius, height * 0.5f, MathF.Cos(a) * radius),
                    new Vector3(0.17f, height * 0.5f, 0.17f), colour);
            }
        }

        // Two victims, one on the second ring and one on the last.
        int[] rings = [1, row.Rings - 1];
        // One victim 1.8 m left of centre on ring 1, one 2 m right on the last ring.
        float[] across = [-1.8f, 2f];
        for (int v = 0; v < 2; v++)
        {
            int ring = rings[v];
            float radius = 2.2f + 2.2f * ring;
            // Depth that puts the victim on its ring: ring 1 at 4.4 m with x = −1.8 gives z =
            // √(19.36 − 3.24), about 4.0.
            var feet = new Vector3(across[v], 0f, MathF.Sqrt(MathF.Max(0.5f, radius * radius - across[v] * across[v])));
            float since = t - (0.45f + 0.22f * ring);
            if (since < 0f)
            {
                Dummy(feet);
                continue;
            }

            bool launched = row.LastRingLaunches && ring == row.Rings - 1;
            float k = Saturate(since / 1.1f);
            // Launched victims follow 12.8·k·(1 − k) over 1.1 s, peaking at 3.2 m.
            float height = launched ? 12.8f * k * (1f - k) : 0f;
            // Once the root plus 0.15 s has passed, the victim walks toward the caster at 1.5 m/s,
            // stopping at z = 4.
            float walking = MathF.Max(0f, since - row.RootSeconds - 0.15f);
            Vector3 at = feet + new Vector3(0f, height, -MathF.Min(walking * 1.5f, MathF.Max(0f, feet.Z - 4f)));
            Dummy(at, launched ? 0.6f * EaseOut(k) : 0f, tint: C(1f, 0.7f, 0.4f), amount: 0.7f * (1f - Saturate(since / 0.25f)));
            // While rooted, six earth posts ring the victim's original feet.
            if (row.RootSeconds > 0f && since < row.RootSeconds + 0.15f)
            {
                for (int r = 0; r < 6; r++)
                {
                    float a = r * MathF.Tau / 6f;
                    AddBox(feet + new Vector3(MathF.Sin(a) * 0.38f, 0.14f, MathF.Cos(a) * 0.38f),
                        new Vector3(0.06f, 0.14f, 0.06f), Dim(Dirt, 0.8f));
                }
            }
        }
    }

    private void LeapScene(int tier, float t, List<Action> floor)
    {
        var row = AbilityTiers.At<AbilityTiers.LeapTier>(AbilityTiers.Leap, tier);
        // The staged range is 85 % of the tier's and the slam radius 3 m times its scale; a staged
        // range of 12 m lands at 8.8 m under a 3 m apex.
        float range = row.RangeMetres * 0.85f;
        float slam = 3f * row.SlamRadiusScale;
        float land = MathF.Max(1.2f, range - 3.2f);
        float apex = MathF.Min(0.2f * range + 0.6f, 3.5f);

        // The caster crouches, arcs through the air and lands with a wobble.
        float forward = 0f;
        float rise = 0f;
        float pitch = 0.02f;
        // Crouch 0.25 m over 0.25 s, fly over 0.25–0.95 s, then settle; the eye carries the
        // caster, so the whole view arcs.
        if (t < 0.25f)
        {
            rise = -0.25f * EaseInOut(t / 0.25f);
        }
        else if (t < 0.95f)
        {
            float k = (t - 0.25f) / 0.7f;
            forward = land * k;
            // A parabola peaking at the apex halfway; pitch tilts down by up to 0.28 so the view
            // looks toward the landing.
            rise = 4f * apex * k * (1f - k);
            pitch += 0.28f * MathF.Sin(MathF.PI * k);
        }
        else
        {
            forward = land;
            // A 0.18 m landing dip that wobbles at 18 rad/s and dies away as e^(−7t).
            rise = -0.18f * MathF.Exp(-(t - 0.95f) * 7f) * MathF.Cos((t - 0.95f) * 18f);
        }

        // Re-leap tiers add a 6.5 m hop over 2.3–3.1 s peaking at 1.6 m, replacing the first
        // landing's position and wobble.
        bool again = row.ReLeapSeconds > 0f;
        float hop = 6.5f;
        if (again && t >= 2.3f)
        {
            float k = Saturate((t - 2.3f) / (3.1f - 2.3f));
            forward = land + hop * EaseInOut(k);
            rise = t < 3.1f ? 6.4f * k * (1f - k) : -0.12f * MathF.Exp(-(t - 3.1f) * 7f) * MathF.Cos((t - 3.1f) * 18f);
            pitch += t < 3.1f ? 0.2f * MathF.Sin(MathF.PI * k) : 0f;
        }

        // Set before any box is queued, since box depths are taken at queue time.
        _eye = new Vector3(0f, EyeHeight + rise, forward);
        _pitch = pitch;

        // Victims are hit by distance from this point 0.8 m short of their line: with a 3 m slam,
        // x = −2.4 is 2.53 m away and hit, x = 3.5 is 3.59 m away and missed.
        var impact = new Vector3(0f, 0f, range - 0.8f);
        foreach (var (x, z) in new (float, float)[] { (0f, range), (-2.4f, range), (3.5f, range), (-4.4f, range) })
        {
            var feet = new Vector3(x, 0f, z);
            bool hit = Vector3.Distance(feet, impact) <= slam;
            float since = t - 0.95f;
            if (!hit || since < 0f)
            {
                Dummy(feet);
                continue;
            }

            float k = EaseOut(Saturate(since / 0.3f));
            Dummy(feet + new Vector3(0f, 0f, 0.4f * k), 0.2f * k, tint: C(1f, 0.8f, 0.6f), amount: 0.7f * (1f - Saturate(since / 0.25f)));
            if (row.StaggerSeconds > 0f)
            {
                Stars(feet + new Vector3(0f, 1.95f, 0.4f), t, 0.95f, 0.95f + row.StaggerSeconds);
            }
        }

        // The second landing gets its own victim, stagger stars and shockwave ring.
        if (again)
        {
            var second = new Vector3(0f, 0f, range + hop + 0.8f);
            float since = t - 3.1f;
            bool struck = since >= 0f;
            Dummy(second + new Vector3(0f, 0f, struck ? 0.4f * EaseOut(Saturate(since / 0.3f)) : 0f),
                tint: C(1f, 0.8f, 0.6f), amount: struck ? 0.7f * (1f - Saturate(since / 0.25f)) : 0f);
            if (row.StaggerSeconds > 0f)
            {
                Stars(second + new Vector3(0f, 1.95f, 0.4f), t, 3.1f, 3.1f + row.StaggerSeconds);
            }

            if (t >= 3.1f)
            {
                FloorRing(floor, new Vector3(0f, 0f, land + hop + 0.8f), slam * EaseOut(Between(t, 3.1f, 3.5f)), 0.4f,
                    Ember with { W = 0.5f * (1f - Between(t, 3.1f + 0.1f, 3.8f)) });
            }
        }

        // The shockwave grows to the slam radius over 0.4 s and fades over 1.05–1.75 s.
        if (t >= 0.95f)
        {
            FloorRing(floor, impact, slam * EaseOut(Between(t, 0.95f, 1.35f)), 0.45f,
                Ember with { W = 0.55f * (1f - Between(t, 1.05f, 1.75f)) });
        }

        Burst(impact, t, 0.95f, 0.8f, 24, 3.4f, Dirt, 0.12f, 1);
    }

    private void BoulderScene(int tier, float t, List<Action> floor)
    {
        var row = AbilityTiers.At<AbilityTiers.BoulderTier>(AbilityTiers.Boulder, tier);
        // Boulders come down 55 % of the tier's range away.
        float range = row.RangeMetres * 0.55f;

        // The hole the boulder was torn from.
        if (t >= 0.4f)
        {
            // The hole appears once the lift starts: a square 1.1·Size across, 1.2 m ahead.
            float g = 0.55f * row.Size;
            FloorPoly(floor, [new Vector3(-g, 0.01f, 1.2f - g), new Vector3(g, 0.01f, 1.2f - g),
                new Vector3(g, 0.01f, 1.2f + g), new Vector3(-g, 0.01f, 1.2f + g)], C(0.08f, 0.06f, 0.05f, 0.85f));
        }

        // The arms rise by 0.3 over 0.1–0.4 s and drop back over 0.7–0.9 s.
        float lift = t < 0.7f ? -0.22f + 0.3f * Between(t, 0.1f, 0.4f) : -0.22f + 0.3f * (1f - Between(t, 0.7f, 0.9f));
        Arm(-1f, 0.7f, lift, HandSkin);
        Arm(1f, 0.7f, lift, HandSkin);

        float size = 0.4f * row.Size;
        Vector4 rock = Dim(Dirt, 0.9f);
        for (int i = 0; i < row.Boulders; i++)
        {
            // With two boulders they sit either side; any other count puts every boulder at the
            // centre.
            float side = row.Boulders == 2 ? (i == 0 ? -1f : 1f) : 0f;
            var held = new Vector3(side * 0.5f, 1f, 1f);
            var target = new Vector3(side * 1f, 0.5f, range);
            if (t < 0.4f)
            {
                continue;
            }

            Vector3 at;
            if (t < 0.7f)
            {
                // Lifted from 0.2 to 1 m over 0.4–0.7 s, thrown over 0.7–1.5 s, and gone after
                // landing.
                at = new Vector3(side * 0.5f, 0.2f + 0.8f * Between(t, 0.4f, 0.7f), 1f);
            }
            else if (t < 1.5f)
            {
                float k = (t - 0.7f) / 0.8f;
                // A straight path to the target plus a parabola peaking at 18 % of the range.
                at = Vector3.Lerp(held, target, k) + Vector3.UnitY * (4f * (0.18f * range) * k * (1f - k));
            }
            else
            {
                continue;
            }

            // Three overlapping cubes of falling size make the rock lumpy.
            Cube(at, size, rock);
            Cube(at + new Vector3(size * 0.6f, size * 0.3f, 0f), size * 0.6f, Dim(rock, 0.85f));
            Cube(at + new Vector3(-size * 0.5f, -size * 0.2f, size * 0.4f), size * 0.55f, Dim(rock, 0.75f));
        }

        Vector3[] standing = [new Vector3(0f, 0f, range), new Vector3(-3f, 0f, range), new Vector3(3f, 0f, range)];
        for (int n = 0; n < standing.Length; n++)
        {
            // The middle victim is always hit at 1.5 s; those 3 m to the sides only if the splash
            // reaches 3 m.
            bool hit = t >= 1.5f && (n == 0 || MathF.Abs(standing[n].X) <= row.SplashMetres);
            float since = t - 1.5f;
            if (!hit)
            {
                Dummy(standing[n]);
                continue;
            }

            float k = EaseOut(Saturate(since / 0.4f));
            // Pushed back 0.7 m and 0.5 m away from centre; Math.Sign of the middle victim's zero
            // x keeps it from sliding sideways.
            Dummy(standing[n] + new Vector3(Math.Sign(standing[n].X) * 0.5f * k, 0f, 0.7f * k), 0.4f * k,
                tint: C(1f, 0.75f, 0.55f), amount: 0.7f * (1f - Saturate(since / 0.3f)));
            if (row.StunSeconds > 0f)
            {
                Stars(standing[n] + new Vector3(0f, 1.95f, 0.7f), t, 1.5f, 1.5f + row.StunSeconds);
            }
        }

        if (t >= 1.5f)
        {
            FloorRing(floor, new Vector3(0f, 0f, range), row.SplashMetres * EaseOut(Between(t, 1.5f, 1.85f)), 0.35f,
                Ember with { W = 0.45f * (1f - Between(t, 1.6f, 2.3f)) });
            // A splash over 3 m throws 40 particles instead of 18, and particle speed scales with
            // the splash.
            Burst(new Vector3(0f, 0.2f, range), t, 1.5f, 0.9f, row.SplashMetres > 3f ? 40 : 18, row.SplashMetres * 1.4f, Dirt, 0.13f, 2);
        }
    }

    private void KinScene(int tier, float t, List<Action> floor)
    {
        var row = AbilityTiers.At<AbilityTiers.KinTier>(AbilityTiers.Kin, tier);
        // One small wave of the hands over 0.2–0.7 s.
        float wave = 0.1f * MathF.Sin(MathF.PI * Between(t, 0.2f, 0.7f));
        Arm(-1f, 0.4f, wave, HandSkin);
        Arm(1f, 0.4f, wave, HandSkin);

        // Small allies appear in front and walk out toward the enemy.
        var summoned = new List<Vector3>();
        for (int i = 0; i < row.Count; i++)
        {
            // Allies are centred and spaced 1.5 m apart: three stand at −1.5, 0 and 1.5.
            float x = (i - (row.Count - 1) * 0.5f) * 1.5f;
            var start = new Vector3(x, 0f, 2.2f);
            // They exist only from 0.7 to 4 s; outside that, summoned stays empty.
            if (t < 0.7f || t >= 4f)
            {
                continue;
            }

            // Over 0.9–2.3 s each walks 3.2 m out and 60 % of the way toward the centre line.
            float k = EaseInOut(Between(t, 0.9f, 2.3f));
            Vector3 at = start + new Vector3(-x * 0.6f * k, 0f, 3.2f * k);
            summoned.Add(at);
            Dummy(at, scale: 0.5f, kin: true);
        }

        Burst(new Vector3(0f, 0.4f, 2.2f), t, 0.7f, 0.6f, 24, 2.4f, KinCloth, 0.1f, 3);

        // The enemy advances at 1.5 m/s from 13 m and stops at 7 m when t reaches 4.
        var enemy = new Vector3(0f, 0f, 13f - 1.5f * MathF.Min(t, 4f));
        if (row.Taunt && summoned.Count > 0 && t > 0.9f)
        {
            // Taunt moves only the enemy's sideways position toward the nearest ally, up to 80 %
            // of the way; the count check above keeps First from running on an empty list.
            Vector3 nearest = summoned.OrderBy(p => Vector3.Distance(p, enemy)).First();
            float pull = EaseOut(Between(t, 0.9f, 1.9f));
            enemy.X = Vector3.Lerp(enemy, nearest, pull * 0.8f).X;
        }

        // Tinted while any ally is within 1.6 m.
        bool engaged = summoned.Count > 0 && summoned.Any(p => Vector3.Distance(p, enemy) < 1.6f);
        Dummy(enemy, tint: C(1f, 0.6f, 0.4f), amount: engaged ? 0.5f : 0f);

        // Two bursts, kin cloth and ember, as the allies vanish at 4 s.
        if (row.BurstOnDeath && t >= 4f)
        {
            Burst(new Vector3(0f, 0.6f, 6.5f), t, 4f, 0.7f, 50, 4.5f, KinCloth, 0.12f, 4);
            Burst(new Vector3(0f, 0.6f, 6.5f), t, 4f, 0.7f, 20, 3f, Ember, 0.12f, 5);
        }
    }

    private void ShackleScene(int tier, float t, List<Action> floor)
    {
        var row = AbilityTiers.At<AbilityTiers.ShackleTier>(AbilityTiers.Shackle, tier);
        Arm(-1f, 0.8f, 0.05f, HandSkin);
        Arm(1f, 0.8f, 0.05f, HandSkin);

        (float X, float Z)[] spots =
        [
            (-2.5f, 3.2f), (2.4f, 4.6f), (-5.5f, 7f), (5f, 8.5f), (0f, 10.5f), (-8f, 12f), (8.5f, 13.5f), (0f, 16f)
        ];

        // The ring grows around the caster to the radius over 0.55–1 s in 56 strips and is gone by
        // 1.75 s.
        if (t >= 0.55f)
        {
            FloorRing(floor, Vector3.Zero, row.RadiusMetres * EaseOut(Between(t, 0.55f, 1f)), 0.22f,
                Ember with { W = 0.55f * (1f - Between(t, 0.85f, 1.75f)) }, 56);
        }

        var hand = new Vector3(0.3f, 1.15f, 0.6f);
        float stun = row.StunSeconds;
        foreach (var (x, z) in spots)
        {
            // Everyone walks in; those caught are held, then slowed.
            float distance = MathF.Sqrt(x * x + z * z);
            bool caught = distance <= row.RadiusMetres;
            float before = MathF.Min(t, 0.55f);
            float after = MathF.Max(0f, t - 0.55f);
            // Everyone walks 2.2 m/s toward the caster; the caught stop for the stun, then walk
            // slowed by the tier's share. With Slow 0.4 and a 1 s stun at t = 2.55: 1.21 m before,
            // then 2.2 × 0.6 × 1 = 1.32 m, 2.53 m in all.
            float held = caught && stun > 0f ? MathF.Min(after, stun) : 0f;
            float walked = 2.2f * before + 2.2f * (caught ? 1f - row.Slow : 1f) * (after - held);
            Vector3 toward = Vector3.Normalize(new Vector3(-x, 0f, -z));
            // Nobody walks closer than 3.5 m to the caster; a spot already nearer stays put.
            Vector3 feet = new Vector3(x, 0f, z) + toward * MathF.Min(walked, MathF.Max(0f, distance - 3.5f));
            // Caught bodies turn reddish when vulnerability applies, grey-blue otherwise.
            Dummy(feet, tint: caught && row.Vulnerable > 0f ? C(1f, 0.35f, 0.3f) : C(0.6f, 0.65f, 0.75f),
                amount: caught ? (row.Vulnerable > 0f ? 0.35f : 0.2f) : 0f);
            if (!caught || t < 0.55f)
            {
                continue;
            }

            // A sagging chain from the caster's hand to the victim.
            float reach = EaseOut(Between(t, 0.55f, 0.9f));
            Vector3 neck = feet + new Vector3(0f, 1.1f, 0f);
            // About three links per metre, 6 to 40 in all.
            int links = Math.Clamp((int)(Vector3.Distance(hand, neck) * 3f), 6, 40);
            for (int i = 0; i <= links; i++)
            {
                // k stops at reach, so the chain grows from the hand over 0.55–0.9 s; it sags 15
                // cm at its middle.
                float k = (float)i / links * reach;
                Vector3 link = Vector3.Lerp(hand, neck, k) + new Vector3(0f, -0.15f * MathF.Sin(MathF.PI * k), 0f);
                Cube(link, 0.085f, i % 2 == 0 ? C(0.62f, 0.64f, 0.68f) : C(0.38f, 0.4f, 0.44f));
            }

            if (stun > 0f)
            {
                Stars(feet + new Vector3(0f, 1.95f, 0f), t, 0.55f, 0.55f + stun);
            }
        }
    }

    private void WhirlwindScene(int tier, float t, List<Action> floor)
    {
        var row = AbilityTiers.At<AbilityTiers.WhirlwindTier>(AbilityTiers.Whirlwind, tier);
        // Each turn takes 0.55 s: two turns spin from 0.35 to 1.45 s.
        float spin = row.Turns * 0.55f;
        float k = Between(t, 0.35f, 0.35f + spin);
        // The view itself spins, eased in and out, ending the tier's number of turns round.
        float angle = MathF.Tau * row.Turns * EaseInOut(k);
        _yaw = angle;
        if (row.MoveShare > 0f)
        {
            // Tiers that move while spinning drift forward up to 1.2 m.
            _eye = new Vector3(0f, EyeHeight, 1.2f * row.MoveShare * k);
        }

        // With scale 1 the blade reaches 2.8 m, catching the 2.7 m ring but not the 4 m one.
        float reach = 2.8f * row.ReachScale;
        var centre = Vector3.Zero;
        for (int ring = 0; ring < 2; ring++)
        {
            float radius = ring == 0 ? 2.7f : 4f;
            for (int i = 0; i < 6; i++)
            {
                // Two rings of six, the inner one offset by 0.52 rad, about 30°, so they
                // alternate.
                float a = i * MathF.Tau / 6f + (ring == 0 ? 0.52f : 0f);
                bool inReach = radius <= reach;
                float distance = radius;
                // Drag pulls those in reach 0.7 m inward over the spin.
                if (inReach && row.Drag)
                {
                    distance -= 0.7f * k;
                }

                // After the spin, those in reach are flung 5 m outward over 0.7 s, arcing up to
                // 2.4 m.
                float fling = row.Fling && inReach ? Between(t, 0.35f + spin, 0.35f + spin + 0.7f) : 0f;
                distance += 5f * EaseOut(fling);
                var feet = centre + new Vector3(MathF.Sin(a) * distance, 9.6f * fling * (1f - fling), MathF.Cos(a) * distance);
                // Angle from the blade, which leads the view by 0.9 rad, to this dummy, wrapped
                // into ±π so the comparison works at any turn.
                float behind = MathF.IEEERemainder(angle + 0.9f - a, MathF.Tau);
                // The flash peaks as the blade passes and is zero beyond 0.5 rad either side, and
                // only while spinning.
                float struck = inReach && k > 0f && k < 1f ? Saturate(1f - MathF.Abs(behind) / 0.5f) : 0f;
                Dummy(feet, -0.35f * fling, a + MathF.PI, tint: C(1f, 0.85f, 0.7f), amount: 0.8f * struck);
            }
        }

        // The blade's trail while spinning.
        if (k > 0f && k < 1f)
        {
            // Fourteen cubes trailing back from the blade's tip in 0.075 rad steps, shrinking
            // along the trail.
            for (int i = 0; i < 14; i++)
            {
                float a = angle + 0.9f - i * 0.075f;
                Cube(new Vector3(_eye.X + MathF.Sin(a) * reach, 1.05f, _eye.Z + MathF.Cos(a) * reach),
                    0.16f * (1f - i / 16f), C(0.9f, 0.95f, 1f));
            }
        }

        // The blade held in the right hand.
        HandBox(new Vector3(0.38f, -0.28f, 0.7f), new Vector3(0.04f, 0.04f, 0.55f), C(0.78f, 0.82f, 0.9f));
        Arm(1f, 0.7f, 0f, HandSkin);
    }

    private void ChainsScene(int tier, float t, List<Action> floor)
    {
        var row = AbilityTiers.At<AbilityTiers.ChainsTier>(AbilityTiers.Chains, tier);
        // The first target stands at 90 % of the reach; tiers with more targets add ones 3 m and 5
        // m closer.
        float reach = row.ReachMetres * 0.9f;
        float pulledTo = 2.8f;
        Arm(1f, MathF.Min(1f, Between(t, 0.2f, 0.45f)), 0.05f, HandSkin);

        var targets = new List<Vector3> { new Vector3(0f, 0f, reach) };
        if (row.Targets >= 2)
        {
            targets.Add(new Vector3(2.4f, 0f, reach - 3f));
        }

        if (row.Targets >= 3)
        {
            targets.Add(new Vector3(-2.4f, 0f, reach - 5f));
        }

        var hand = new Vector3(0.3f, 1.05f, 0.7f);
        // Pull-in runs over 0.8–1.6 s and leaves each target near 2.8 m ahead, staggered by a
        // tenth of its x: 3.04 m for x = 2.4.
        float pull = EaseInOut(Between(t, 0.8f, 1.6f));
        foreach (Vector3 start in targets)
        {
            Vector3 feet = start + new Vector3(0f, 0f, (pulledTo + start.X * 0.1f - start.Z) * pull);
            bool landed = t >= 1.6f;
            Dummy(feet, tint: C(1f, 0.85f, 0.6f), amount: landed ? 0.5f * (1f - Between(t, 1.6f, 1.6f + 0.3f)) : 0f);
            if (row.StunSeconds > 0f)
            {
                Stars(feet + new Vector3(0f, 1.95f, 0f), t, 1.6f, 1.6f + row.StunSeconds);
            }

            if (t < 0.4f)
            {
                continue;
            }

            // The chain shoots out over 0.4–0.8 s, follows the victim as it is pulled, and is gone
            // after 1.85 s; it has about 2.6 links per metre, 8 to 60.
            float extend = EaseOut(Between(t, 0.4f, 0.8f));
            Vector3 neck = feet + new Vector3(0f, 1.1f, 0f);
            int links = Math.Clamp((int)(Vector3.Distance(hand, neck) * 2.6f), 8, 60);
            if (t > 1.85f)
            {
                continue;
            }

            for (int i = 0; i <= links; i++)
            {
                float k = (float)i / links * extend;
                Cube(Vector3.Lerp(hand, neck, k), 0.09f, i % 2 == 0 ? C(0.66f, 0.68f, 0.72f) : C(0.38f, 0.4f, 0.44f));
            }
        }
    }

    private void ChargeScene(int tier, float t, List<Action> floor)
    {
        var row = AbilityTiers.At<AbilityTiers.ChargeTier>(AbilityTiers.Charge, tier);
        // The run spans 0.4–1.3 s; the eye rides it, bobbing 5 cm and tilting down while charging.
        float k = EaseInOut(Between(t, 0.4f, 1.3f));
        float run = row.Metres * k;
        bool charging = t > 0.4f && t < 1.3f;
        _eye = new Vector3(0f, EyeHeight + (charging ? 0.05f * MathF.Sin(t * 38f) : 0f), run);
        _pitch = 0.02f + (charging ? 0.09f : 0f);

        // A bright line across the finish and a fainter one at halfway.
        FloorStrip(floor, new Vector3(-2.5f, 0f, row.Metres), new Vector3(2.5f, 0f, row.Metres), 0.35f, C(1f, 1f, 1f, 0.55f));
        FloorStrip(floor, new Vector3(-1.5f, 0f, row.Metres * 0.5f), new Vector3(1.5f, 0f, row.Metres * 0.5f), 0.2f, C(1f, 1f, 1f, 0.3f));

        // Bodies in the path are knocked aside or bowled over as the caster reaches them.
        if (row.DamageScale > 0f)
        {
            float[] along = [0.3f, 0.52f, 0.78f];
            float[] across = [0.3f, -0.4f, 0.25f];
            for (int i = 0; i < along.Length; i++)
            {
                var feet = new Vector3(across[i], 0f, row.Metres * along[i]);
                // A cosine curve approximating when the eased run reaches each fraction of the
                // track: for 0.5 it gives about 0.84 s.
                float reached = 0.4f + 0.9f * (0.5f - 0.5f * MathF.Cos(MathF.PI * along[i] * 0.98f));
                float since = t - reached;
                // A body stands still until the caster is within 1.2 m of it and its reach time
                // has passed.
                if (run < feet.Z - 1.2f || since < 0f)
                {
                    Dummy(feet);
                }
                else if (row.Bowl)
                {
                    // Bowled bodies alternate sides, flung 3.2 m aside and 2.5 m on with a 0.7 m
                    // hop, tipping over; otherwise they are knocked 0.8 m ahead.
                    float side = i % 2 == 0 ? 1f : -1f;
                    float n = EaseOut(Saturate(since / 0.6f));
                    Dummy(feet + new Vector3(side * 3.2f * n, 2.8f * n * (1f - n), 2.5f * n), 1.2f * n,
                        tint: C(1f, 0.6f, 0.4f), amount: 0.6f * (1f - Saturate(since / 0.4f)));
                }
                else
                {
                    Dummy(feet + new Vector3(0f, 0f, 0.8f * EaseOut(Saturate(since / 0.3f))), 0.15f,
                        tint: C(1f, 0.6f, 0.4f), amount: 0.7f * (1f - Saturate(since / 0.4f)));
                }
            }
        }

        // An end stun staggers two bystanders beside the finish and sends out a 5.5 m ring.
        if (row.EndStunSeconds > 0f)
        {
            var end = new Vector3(0f, 0f, row.Metres);
            foreach (var (x, z) in new (float, float)[] { (-2.6f, 1.8f), (2.8f, 2.4f) })
            {
                bool hit = t >= 1.3f;
                var feet = end + new Vector3(x, 0f, z);
                Dummy(feet + new Vector3(0f, 0f, hit ? 0.5f * EaseOut(Saturate((t - 1.3f) / 0.3f)) : 0f),
                    tint: C(1f, 0.85f, 0.5f), amount: hit ? 0.5f * (1f - Between(t, 1.3f, 1.3f + 0.4f)) : 0f);
                if (hit)
                {
                    Stars(feet + new Vector3(0f, 1.95f, 0.5f), t, 1.3f, 1.3f + row.EndStunSeconds);
                }
            }

            if (t >= 1.3f)
            {
                FloorRing(floor, end, 5.5f * EaseOut(Between(t, 1.3f, 1.75f)), 0.45f,
                    Ember with { W = 0.6f * (1f - Between(t, 1.3f + 0.15f, 2.1f)) });
            }
        }

        // Speed lines streaming outward from the centre while charging.
        if (charging)
        {
            Overlay(() =>
            {
                // Each streak sweeps outward 3.1 times a second, offset by a hash so they don't
                // move in step; the pattern is squashed to 62 % height.
                for (int i = 0; i < 26; i++)
                {
                    float a = Hash(i + 5) * MathF.Tau;
                    float phase = (t * 3.1f + Hash(i)) % 1f;
                    float inner = (0.28f + 0.55f * phase) * _vw * 0.55f;
                    float outer = inner + _vw * 0.16f * (0.4f + phase);
                    var from = new Vector2(_cx + MathF.Cos(a) * inner, _cy + MathF.Sin(a) * inner * 0.62f);
                    var to = new Vector2(_cx + MathF.Cos(a) * outer, _cy + MathF.Sin(a) * outer * 0.62f);
                    // A streak is skipped unless both its ends lie inside the viewport.
                    if (from.X >= _vx && from.X <= _vx + _vw && from.Y >= _vy && from.Y <= _vy + _vh
                        && to.X >= _vx && to.X <= _vx + _vw && to.Y >= _vy && to.Y <= _vy + _vh)
                    {
                        _ui.Line(from, to, 2f, C(1f, 1f, 1f, 0.35f * (1f - phase)));
                    }
                }
            });
        }
    }

    private void VenomScene(int tier, float t, List<Action> floor)
    {
        var row = AbilityTiers.At<AbilityTiers.VenomTier>(AbilityTiers.Venom, tier);
        float distance = 10f;
        Arm(1f, MathF.Min(1f, Between(t, 0.2f, 0.5f)), 0.08f, HandSkin);

        // One, three or otherwise five landing spots 10 m ahead, 2.2 m or 2 m apart.
        float[] spread = row.Globs switch
        {
            1 => new[] { 0f },
            3 => new[] { -2.2f, 0f, 2.2f },
            _ => new[] { -4f, -2f, 0f, 2f, 4f }
        };

        foreach (float x in spread)
        {
            var feet = new Vector3(x, 0f, distance);
            float since = t - 1.25f;
            // Victims stand at the centre spot, or at every spot when there are three or more
            // globs.
            if (x == 0f || row.Globs >= 3)
            {
                // A slowing puddle holds the retreat to 0.35 m/s instead of 1.3, and the retreat
                // stops after 4 m.
                float backOff = row.PuddleSlows ? 0.35f : 1.3f;
                Vector3 at = since > 0f ? feet + new Vector3(0f, 0f, -MathF.Min(backOff * since, 4f)) : feet;
                bool landed = since >= 0f;
                // Poisoned from the hit for the tier's poison seconds, shown by the tint and a
                // drip.
                float poisoned = landed && since < row.PoisonSeconds ? 1f : 0f;
                Dummy(at, tint: Venom, amount: 0.55f * poisoned);
                // The drip shows in every other seventh of a second, falling 0.5 m within each.
                if (landed && poisoned > 0f && (int)(t * 7f) % 2 == 0)
                {
                    Cube(at + new Vector3(Hash((int)(t * 7f)) * 0.3f - 0.15f, 1.2f - 0.5f * (t * 7f % 1f), -0.2f), 0.07f, Venom);
                }
            }

            // The glob in flight.
            if (t >= 0.5f && t < 1.25f)
            {
                // Flight over 0.5–1.25 s from the hand to 0.6 m above the target, arcing up to 2.6
                // m.
                float k = (t - 0.5f) / 0.75f;
                Vector3 glob = Vector3.Lerp(new Vector3(0.3f, 1.2f, 0.9f), feet + new Vector3(0f, 0.6f, 0f), k)
                    + Vector3.UnitY * (10.4f * k * (1f - k));
                // More globs make smaller ones: 1 gives 0.27 m, 5 gives 0.15 m.
                float size = 0.3f - 0.03f * row.Globs;
                Cube(glob, size, Venom);
                Cube(glob + new Vector3(0.1f, 0.06f, 0f), size * 0.6f, Dim(Venom, 0.8f));
            }

            if (t >= 1.25f)
            {
                Burst(feet + new Vector3(0f, 0.3f, 0f), t, 1.25f, 0.7f, 18, 2.4f, Venom, 0.1f, 6 + (int)(x * 3f));
                if (row.PuddleSeconds > 0f && t < 1.25f + row.PuddleSeconds)
                {
                    float puddle = row.PuddleMetres * EaseOut(Between(t, 1.25f, 1.65f));
                    // A ring as wide as `puddle` with its centreline at half that covers from the
                    // centre out to `puddle` metres, so it reads as a filled disc.
                    FloorRing(floor, feet, puddle * 0.5f, puddle, C(0.3f, 0.7f, 0.2f, 0.55f), 28);
                    // Five bubbles whose size pulses by 30 % and whose height cycles twice a
                    // second.
                    Dots(feet, puddle * 0.8f, 5, 0.08f * (1f + MathF.Sin(t * 9f) * 0.3f), Venom, 0.05f + 0.1f * (t * 2f % 1f));
                }
            }
        }
    }

    private void EnrageScene(int tier, float t, List<Action> floor)
    {
        var row = AbilityTiers.At<AbilityTiers.EnrageTier>(AbilityTiers.Enrage, tier);
        // Rage builds over 0.2–0.45 s, reddening the hands and adding a small tremor.
        float rage = Between(t, 0.2f, 0.45f);
        Vector4 hands = Mix(HandSkin, C(0.85f, 0.25f, 0.2f), rage);
        float shake = 0.012f * rage;
        Arm(-1f, 0.5f, shake * MathF.Sin(t * 60f), hands);
        Arm(1f, 0.5f, shake * MathF.Cos(t * 55f), hands);

        float bonus = t >= 0.45f ? row.SwingBonus : 0f;
        // Once enraged, the gap between swings shrinks with the bonus: 0.25 gives 0.8 / 1.25 =
        // 0.64 s.
        float swing = 0.8f / (1f + bonus);
        var target = new Vector3(0f, 0f, 2.6f);
        // With heal-on-kill the target is gone after 3.6 s and a heal number rises instead.
        if (!(row.HealOnKill && t > 3.6f))
        {
            // −1 marks no swing yet before 1 s; each swing flashes the target for its first 0.14
            // s.
            float phase = t < 1f ? -1f : (t - 1f) % swing;
            bool struck = phase >= 0f && phase < 0.14f && t < 3.6f;
            Dummy(target, struck ? -0.12f : 0f, tint: C(1f, 0.4f, 0.3f), amount: struck ? 0.7f : 0f);
            if (t >= 1f && t < 3.6f)
            {
                int swingIndex = (int)((t - 1f) / swing);
                float age = (t - 1f) % swing;
                // Shown damage is 100 raised by the bonus and rounded: a 0.3 bonus shows 130.
                int damage = (int)MathF.Round(100f * (1f + (swingIndex >= 0 && t >= 0.45f ? row.DamageBonus : 0f)));
                // The number restarts at each swing; with a life of 1.6 swings it climbs under
                // 0.44 m before being replaced.
                Floating(target + new Vector3(0f, 1.5f, 0f), damage.ToString(), C(1f, 0.9f, 0.5f), age, swing * 1.6f);
            }
        }
        else
        {
            Floating(new Vector3(0f, 1.2f, 2f), "+HEAL", C(0.5f, 1f, 0.55f), t - 3.6f);
        }

        if (row.MoveBonus > 0f && t >= 0.45f)
        {
            Overlay(() =>
            {
                // Sixty streaks per unit of move bonus: 0.2 gives 12.
                int lines = (int)(row.MoveBonus * 60f);
                for (int i = 0; i < lines; i++)
                {
                    float a = Hash(i + 40) * MathF.Tau;
                    float phase = (t * 2.4f + Hash(i + 3)) % 1f;
                    float r = (0.35f + 0.5f * phase) * _vw * 0.5f;
                    var from = new Vector2(_cx + MathF.Cos(a) * r, _cy + MathF.Sin(a) * r * 0.6f);
                    var to = new Vector2(_cx + MathF.Cos(a) * (r + _vw * 0.1f), _cy + MathF.Sin(a) * (r + _vw * 0.1f) * 0.6f);
                    if (to.X >= _vx && to.X <= _vx + _vw && to.Y >= _vy && to.Y <= _vy + _vh)
                    {
                        _ui.Line(from, to, 2f, C(1f, 0.8f, 0.7f, 0.28f * (1f - phase)));
                    }
                }
            });
        }

        // A pulsing red edge around the view, and the health and rage bars.
        Overlay(() =>
        {
            float pulse = 0.5f + 0.5f * MathF.Sin(t * 5f);
            // Eighteen bands per side, together 16 % of the width or height, fading toward the
            // middle and pulsing with the rage.
            float bandW = _vw * 0.16f / 18f;
            float bandH = _vh * 0.16f / 18f;
            for (int i = 0; i < 18; i++)
            {
                float alpha = rage * (1f - i / 18f) * (0.2f + 0.14f * pulse);
                Vector4 red = C(0.8f, 0.1f, 0.08f, alpha);
                RectIn(_vx + i * bandW, _vy, bandW, _vh, red);
                RectIn(_vx + _vw - (i + 1) * bandW, _vy, bandW, _vh, red);
                // Top and bottom bands run between the side bands, so the corners are not covered
                // twice.
                RectIn(_vx + 18f * bandW, _vy + i * bandH, _vw - 36f * bandW, bandH, red);
                RectIn(_vx + 18f * bandW, _vy + _vh - (i + 1) * bandH, _vw - 36f * bandW, bandH, red);
            }

            float bar = _vw - 60f;
            RectIn(_vx + 30f, _vy + _vh - 36f, bar, 10f, C(0f, 0f, 0f, 0.5f));
            // The health bar is drawn full over its backing.
            RectIn(_vx + 30f, _vy + _vh - 36f, bar, 10f, C(0.3f, 0.85f, 0.35f, 0.9f));
            RectIn(_vx + 30f, _vy + _vh - 20f, bar, 6f, C(0f, 0f, 0f, 0.5f));
            // The rage bar's length is the duration over 30 s: a 15 s rage fills half.
            RectIn(_vx + 30f, _vy + _vh - 20f, bar * (row.Seconds / 30f), 6f, C(0.85f, 0.25f, 0.2f, 0.95f));
        });

        // The label shows from 2 to 3.2 s.
        if (row.NoKnockback && t > 2f && t < 3.2f)
        {
            Tag(_vx + 30f, _vy + 18f, "NOTHING MOVES YOU", C(1f, 0.85f, 0.7f));
        }
    }

    private void RegenerateScene(int tier, float t, List<Action> floor)
    {
        var row = AbilityTiers.At<AbilityTiers.RegenerateTier>(AbilityTiers.Regenerate, tier);
        // Healing runs 0.4–3.4 s; creeping tiers walk forward at 0.35 m/s meanwhile.
        bool mending = t >= 0.4f && t < 3.4f;
        if (row.Creep && mending)
        {
            _eye = new Vector3(0f, EyeHeight, 0.35f * (t - 0.4f));
        }

        float glow = mending ? 1f : 0f;
        Vector4 hands = Mix(HandSkin, C(0.6f, 1f, 0.7f), glow * 0.4f);
        Arm(-1f, 0.2f, 0.12f * glow, hands);
        Arm(1f, 0.2f, 0.12f * glow, hands);

        // Green motes rising around the caster.
        float motes = Between(t, 0.4f, 0.6f) * (1f - Between(t, 3.4f + row.LingerSeconds, 3.4f + row.LingerSeconds + 0.3f));
        // Motes fade in over 0.4–0.6 s and out over 0.3 s after any linger; 26 loop upward through
        // 2.4 m about every 1.1 s, placed from the eye so they follow a creeping caster.
        if (motes > 0f)
        {
            for (int i = 0; i < 26; i++)
            {
                float rise = (t * 0.9f + Hash(i)) % 1f;
                float side = Hash(i + 20) < 0.5f ? -1f : 1f;
                Cube(_eye + new Vector3(side * (0.7f + 1.4f * Hash(i + 9)), -0.9f + rise * 2.4f, 2.2f + 2.5f * Hash(i + 4)),
                    0.08f, C(0.5f, 1f, 0.6f));
            }
        }

        // Health starts at 35 % and rises PerSecond for every second of healing and linger, capped
        // at full: PerSecond 0.05 with no linger reaches 0.35 + 0.05 × 3 = 50 % at 3.4 s.
        float mended = MathF.Max(0f, MathF.Min(t, 3.4f + row.LingerSeconds) - 0.4f);
        float percent = Saturate(0.35f + row.PerSecond * mended);
        // The rate as a whole percent: 0.05 shows "+5% A SECOND".
        int shown = (int)MathF.Round(row.PerSecond * 100f);
        Overlay(() =>
        {
            float bar = _vw - 60f;
            RectIn(_vx + 30f, _vy + _vh - 34f, bar, 14f, C(0f, 0f, 0f, 0.55f));
            RectIn(_vx + 30f, _vy + _vh - 34f, bar * percent, 14f, C(0.3f, 0.8f, 0.4f, 0.95f));
            if (t >= 0.4f)
            {
                _ui.TextCentred(_vx + _vw * 0.5f, _vy + _vh - 62f, 2, C(0.6f, 1f, 0.7f), $"+{shown}% A SECOND");
            }
        });

        // Ailment badges that slide away when cleansed.
        string[] ailments = ["POISONED", "BURNING", "SLOWED"];
        for (int i = 0; i < ailments.Length; i++)
        {
            // Cleansing slides the badges left 140 px and fades them over 0.4–0.9 s; once fully
            // gone they are not queued.
            float gone = row.Cleanse && t >= 0.4f ? Between(t, 0.4f, 0.9f) : 0f;
            if (gone >= 1f)
            {
                continue;
            }

            string name = ailments[i];
            float y = _vy + 20f + i * 32f;
            Overlay(() =>
            {
                float slide = -gone * 140f;
                RectIn(_vx + 20f + slide, y, 130f, 24f, C(0.45f, 0.14f, 0.12f, 0.8f * (1f - gone)));
                // Text only while its start stays right of the viewport's left edge.
                if (_vx + 28f + slide > _vx)
                {
                    _ui.Text(_vx + 28f + slide, y + 5f, 2, C(1f, 0.8f, 0.75f, 1f - gone), name);
                }
            });
        }

        // Shown while the mend carries on after 3.4 s.
        if (row.LingerSeconds > 0f && t >= 3.4f && t < 3.4f + row.LingerSeconds)
        {
            Tag(_vx + _vw - 250f, _vy + 18f, "THE MEND GOES ON", C(0.7f, 1f, 0.75f));
        }
    }

    private void BurrowScene(int tier, float t, List<Action> floor)
    {
        var row = AbilityTiers.At<AbilityTiers.BurrowTier>(AbilityTiers.Burrow, tier);
        // The target stands at 80 % of range. Time underground is the unseen duration, or 0.9 s
        // without one, so 1.5 s unseen surfaces at 2.3 s.
        float range = row.RangeMetres * 0.8f;
        float under = row.UnseenSeconds > 0f ? row.UnseenSeconds : 0.9f;
        float surfaceAt = 0.8f + under;
        float emerge = 0.4f;
        bool surfaced = t >= surfaceAt;

        // Dig down, travel underground, then come up behind the target and turn to face it.
        if (t < 0.3f)
        {
            Arm(-1f, 0.3f, 0f, HandSkin);
            Arm(1f, 0.3f, 0f, HandSkin);
        }
        else if (t < 0.8f)
        {
            // Dig over 0.3–0.8 s: the eye sinks 2.1 m and tilts down.
            float k = EaseInOut(Between(t, 0.3f, 0.8f));
            _eye = new Vector3(0f, EyeHeight - 2.1f * k, 0f);
            _pitch = 0.02f + 0.35f * k;
        }
        else if (!surfaced)
        {
            // Travels at −0.5 m to 2.6 m past the target.
            _eye = new Vector3(0f, -0.5f, (range + 2.6f) * EaseInOut(Between(t, 0.8f, surfaceAt)));
            _pitch = 0.02f;
        }
        else
        {
            float k = EaseOut(Between(t, surfaceAt, surfaceAt + emerge));
            // Rises 2.1 m over 0.4 s and turns half round to face the target; the turn holds until
            // the loop restarts.
            _eye = new Vector3(0f, -0.5f + 2.1f * k, range + 2.6f);
            _yaw = MathF.PI;
        }

        Dummy(new Vector3(0f, 0f, range), tint: C(1f, 0.85f, 0.55f),
            amount: surfaced ? 0.4f * (1f - Between(t, surfaceAt, surfaceAt + 0.4f)) : 0f);
        foreach (var (x, z) in new (float, float)[] { (-1.8f, 0.6f), (1.9f, 0.9f), (-0.6f, -1.6f) })
        {
            float since = surfaced ? t - surfaceAt : -1f;
            var feet = new Vector3(x, 0f, range + z);
            // With launching, bystanders fly up over one second after surfacing, peaking at 2.6 m
            // and leaning.
            float k = row.Launches && since >= 0f ? Saturate(since) : 0f;
            Dummy(feet + new Vector3(0f, 10.4f * k * (1f - k), 0f), 0.6f * k);
        }

        // Dirt bursts where the caster goes down and where it comes up.
        Burst(new Vector3(0f, 0.2f, 0f), t, 0.3f, 0.7f, 22, 3f, Dirt, 0.12f, 7);
        Burst(new Vector3(0f, 0.2f, range + 2.6f), t, surfaceAt, 0.7f, 26, 3.4f, Dirt, 0.12f, 8);

        if (t >= 0.55f && t < surfaceAt + 0.1f)
        {
            // Earth covers the view, fading in over 0.55–0.8 s and out across surfacing ±0.1 s.
            float cover = Between(t, 0.55f, 0.8f) * (1f - Between(t, surfaceAt - 0.1f, surfaceAt + 0.1f));
            // The blue edge lasts for the untouchable time after going under, plus 0.1 s.
            bool shielded = row.UntouchableSeconds > 0f && t < 0.8f + row.UntouchableSeconds + 0.1f;
            Overlay(() =>
            {
                RectIn(_vx, _vy, _vw, _vh, C(0.2f, 0.14f, 0.09f, 0.94f * cover));
                if (!shielded)
                {
                    return;
                }

                Vector4 edge = C(0.5f, 0.75f, 1f, 0.7f * cover);
                for (int i = 0; i < 3; i++)
                {
                    RectIn(_vx + i * 3f, _vy + i * 3f, _vw - i * 6f, 3f, edge);
                    RectIn(_vx + i * 3f, _vy + _vh - 3f - i * 3f, _vw - i * 6f, 3f, edge);
                    RectIn(_vx + i * 3f, _vy, 3f, _vh, edge);
                    RectIn(_vx + _vw - 3f - i * 3f, _vy, 3f, _vh, edge);
                }
            });
            // Labels appear only while the cover is mostly in.
            if (shielded && cover > 0.6f)
            {
                Tag(_vx + 30f, _vy + 18f, "UNTOUCHABLE", C(0.7f, 0.85f, 1f));
            }

            if (row.UnseenSeconds > 0f && cover > 0.6f)
            {
                Tag(_vx + 30f, _vy + 50f, "UNSEEN", C(0.85f, 0.85f, 0.9f));
            }
        }

        if (row.GuaranteedCrit && surfaced)
        {
            Floating(new Vector3(0f, 1.6f, range), "CRITICAL", Star, t - (surfaceAt + 0.3f));
            // A flash 0.3 s after surfacing, rising over 0.04 s and fading over 0.25 s.
            Overlay(() => RectIn(_vx, _vy, _vw, _vh, C(1f, 0.95f, 0.6f,
                0.35f * (1f - Between(t, surfaceAt + 0.3f, surfaceAt + 0.55f)) * Between(t, surfaceAt + 0.3f, surfaceAt + 0.34f))));
        }
    }

    /// <summary>
    /// A queued box: model-to-world matrix, model-space centre and half-extents, colour, and the
    /// view depth taken when it was queued.
    /// </summary>
    private readonly record struct BoxCmd(Matrix4x4 M, Vector3 Centre, Vector3 Half, Vector4 Colour, float Depth);
}
