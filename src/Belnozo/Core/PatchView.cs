namespace Belnozo.Core;

using System.Numerics;
using Belnozo.World.Features;

/// <summary>The orbiting field camera, separate from the voxel <see cref="Camera"/>.
///
/// The camera carries the world point it is centred on. A patch is drawn where it really is: at
/// the world position of its rect's centre, lifted to the ground height there.</summary>
internal sealed class PatchView : ILandView
{
    /// <summary>
    /// Pitch stays well above zero so Unproject's divide by sin(Pitch) stays bounded, and below π/2
    /// so the ground is never seen from past vertical.
    /// </summary>
    public const float MinPitch = 0.8f, MaxPitch = 1.45f;

    public System.Numerics.Vector3 Centre;          // world point the eye orbits
    public float Yaw { get; private set; } = 0.3f;  // radians about the up axis
    public float Pitch { get; private set; } = 1.0f; // radians above the horizon
    public float Zoom { get; private set; } = 1.0f;
    public float Radius = 280f;                     // world units framed at Zoom = 1

    private Vector2 _origin;
    private float _scale = 1f;

    /// <summary>Height multiplier applied when projecting — both the field's and the local map's.</summary>
    public const float HeightScale = 1.5f;

    /// <summary>The world point the camera orbits, with its height given back in unscaled terrain units.</summary>
    public Vector3 Focus => new(Centre.X, Centre.Y / HeightScale, Centre.Z);

    /// <summary>Place the focus on a point, at whatever height.</summary>
    public void CentreOn(float x, float z, float height)
        => SetCentre(new Vector3(x, height * HeightScale, z));

    public (float X, float Y, float W, float H) Viewport { get; private set; }

    /// <summary>Bumps on every change to the orientation, zoom or viewport — never on a mere
    /// re-assertion of the same value, or the draw cache would churn on idle frames.</summary>
    public int Version { get; private set; }

    /// <summary>Screen pixels per world unit at the current zoom and viewport.</summary>
    public float Scale => _scale;

    /// <summary>Fit a radius-disc into a viewport — the field's frame: what surrounds you stays in
    /// sight, whichever way you face.</summary>
    public void Frame((float X, float Y, float W, float H) viewport)
    {
        // Example: a 1200×800 viewport with Radius 280 at Zoom 1 gives 800 / 560 ≈ 1.43 pixels per
        // world unit, so the whole radius disc fits the shorter side.
        float scale = float.Min(viewport.W, viewport.H) / (2f * Radius) * Zoom;
        // A touch below centre: there is more ahead than behind once pitched down.
        var origin = new Vector2(viewport.X + viewport.W * 0.5f, viewport.Y + viewport.H * 0.52f);
        // Version moves only on a real change, so calling Frame every frame with the same viewport
        // keeps the draw cache.
        if (viewport != Viewport || MathF.Abs(scale - _scale) > 1e-5f || origin != _origin) Version++;
        Viewport = viewport;
        _scale = scale;
        _origin = origin;
    }

    /// <summary>Carry the camera's focus to a new world point.</summary>
    public void SetCentre(Vector3 centre)
    {
        if (centre != Centre) Version++;
        Centre = centre;
    }

    /// <summary>Orbit by a drag: yaw turns the ground, pitch tips it, clamped to the allowed range.</summary>
    public void Turn(float yaw, float pitch)
    {
        float clamped = Math.Clamp(pitch, MinPitch, MaxPitch);
        // The tolerance keeps float noise in repeated drags from bumping Version.
        if (MathF.Abs(yaw - Yaw) > 1e-6f || MathF.Abs(clamped - Pitch) > 1e-6f) Version++;
        Yaw = yaw;
        Pitch = clamped;
    }

    public const float MinZoom = 0.45f;

    public const float MaxZoom = 3.2f;

    public void Zoomed(float zoom)
    {
        float clamped = Math.Clamp(zoom, MinZoom, MaxZoom);
        if (MathF.Abs(clamped - Zoom) > 1e-6f) Version++;
        Zoom = clamped;
    }

    public void Reset()
    {
        Turn(0.3f, 1.0f);
        Zoomed(1f);
    }

    /// <summary>Rotate an offset from the focus into camera space — x right, y up, +z toward the eye.</summary>
    public Vector3 Rotate(Vector3 d)
    {
        float cy = MathF.Cos(Yaw), sy = MathF.Sin(Yaw);
        float x1 = d.X * cy + d.Z * sy;
        float z1 = -d.X * sy + d.Z * cy;

        float cp = MathF.Cos(Pitch), sp = MathF.Sin(Pitch);
        // Pitch tips the yawed offset about the x axis; with Pitch = π/2 the up axis maps onto +z,
        // toward the eye, giving a straight-down view.
        return new Vector3(x1, d.Y * cp - z1 * sp, d.Y * sp + z1 * cp);
    }

    public Vector3 ToView(Vector3 world) => Rotate(world - Centre);

    /// <summary>
    /// Screen y grows downward, so view y is subtracted.
    /// </summary>
    public Vector2 ToScreen(Vector3 view) => new(_origin.X + view.X * _scale, _origin.Y - view.Y * _scale);

    public Vector2 Project(float x, float height, float z) => ToScreen(ToView(new Vector3(x, height * HeightScale, z)));

    /// <summary>Find the world point on the ground under <paramref name="screen"/>, refining the
    /// guess against the terrain height at the point found.
    ///
    /// Returns false if the result is not finite.</summary>
    public bool Unproject(Vector2 screen, Func<float, float, float> heightAt, out float x, out float z)
    {
        float sx = (screen.X - _origin.X) / _scale;
        float sy = -(screen.Y - _origin.Y) / _scale;

        float cy = MathF.Cos(Yaw), syaw = MathF.Sin(Yaw);
        float cp = MathF.Cos(Pitch), sp = MathF.Sin(Pitch);

        // Start at the focus, then re-anchor to the terrain height under each new guess.
        x = Centre.X;
        z = Centre.Z;
        // Terrain heights are scaled the same way as Centre.Y, so toGround compares like units.
        float surface = heightAt(x, z) * HeightScale;
        float toGround = surface - Centre.Y;
        // Eight passes re-read the height under each new guess so the ray meets the terrain rather
        // than a flat plane; on steep ground the guess can still oscillate, and only a non-finite
        // result is reported as failure.
        for (int i = 0; i < 8; i++)
        {
            // Solves for the depth offset that puts the ray on the plane toGround below the eye's
            // focus; at Pitch = π/2 this is dy = -sy, and sp is never near zero because Pitch is
            // clamped to at least 0.8.
            float dy = (toGround * cp - sy) / sp;
            float dx = sx * cy - dy * syaw;
            float dzw = sx * syaw + dy * cy;
            x = Centre.X + dx;
            z = Centre.Z + dzw;
            surface = heightAt(x, z) * HeightScale;
            toGround = surface - Centre.Y;
        }
        return float.IsFinite(x) && float.IsFinite(z);
    }

    /// <summary>Does the viewport contain this point.</summary>
    public bool Holds(Vector2 p)
        => p.X >= Viewport.X && p.X <= Viewport.X + Viewport.W &&
           p.Y >= Viewport.Y && p.Y <= Viewport.Y + Viewport.H;

    /// <summary>Clip a segment to the viewport (Liang–Barsky). Returns false when it lies wholly
    /// outside.</summary>
    public bool Clip(ref Vector2 a, ref Vector2 b)
    {
        float left = Viewport.X, right = Viewport.X + Viewport.W;
        float top = Viewport.Y, bottom = Viewport.Y + Viewport.H;
        float t0 = 0, t1 = 1;

        bool Edge(float p, float q)
        {
            // A zero p means the segment runs parallel to this edge; it is kept only if it lies on
            // the inner side.
            if (p == 0) return q >= 0;
            float t = q / p;
            if (p < 0) { if (t > t1) return false; if (t > t0) t0 = t; }
            else { if (t < t0) return false; if (t < t1) t1 = t; }
            return true;
        }

        float dx = b.X - a.X, dy = b.Y - a.Y;
        // The || chain stops at the first edge that rejects, leaving a and b untouched when false
        // is returned.
        if (!Edge(-dx, a.X - left) || !Edge(dx, right - a.X) || !Edge(-dy, a.Y - top) || !Edge(dy, bottom - a.Y)) return false;

        // The start point is copied first because b is computed from the original a.
        Vector2 a0 = a;
        a = new Vector2(a0.X + t0 * dx, a0.Y + t0 * dy);
        b = new Vector2(a0.X + t1 * dx, a0.Y + t1 * dy);
        return true;
    }

    /// <summary><paramref name="polygon"/> intersected with the viewport (Sutherland–Hodgman).</summary>
    public List<Vector2> ClipPolygon(IReadOnlyList<Vector2> polygon)
        => Cut(
            Cut(
                Cut(Cut(new List<Vector2>(polygon), p => p.X >= Viewport.X, (a, b) => Across(a, b, Viewport.X, true)),
                    p => p.X <= Viewport.X + Viewport.W, (a, b) => Across(a, b, Viewport.X + Viewport.W, true)),
                p => p.Y >= Viewport.Y, (a, b) => Across(a, b, Viewport.Y, false)),
            p => p.Y <= Viewport.Y + Viewport.H, (a, b) => Across(a, b, Viewport.Y + Viewport.H, false));

    static List<Vector2> Cut(List<Vector2> input, Func<Vector2, bool> inside, Func<Vector2, Vector2, Vector2> meet)
    {
        // Each edge pass can add at most a few crossing points, so the capacity is a small margin
        // over the input count.
        var output = new List<Vector2>(input.Count + 2);
        for (int i = 0; i < input.Count; i++)
        {
            var current = input[i];
            // The wrap-around index makes the first vertex pair with the last, closing the
            // polygon; an empty input gives an empty output.
            var previous = input[(i + input.Count - 1) % input.Count];
            if (inside(current)) { if (!inside(previous)) output.Add(meet(previous, current)); output.Add(current); }
            else if (inside(previous)) output.Add(meet(previous, current));
        }
        return output;
    }

    static Vector2 Across(Vector2 a, Vector2 b, float at, bool vertical)
    {
        // Only called when previous and current lie on opposite sides of the line, so the divisor
        // is never zero.
        float t = vertical ? (at - a.X) / (b.X - a.X) : (at - a.Y) / (b.Y - a.Y);
        return vertical ? new Vector2(at, a.Y + t * (b.Y - a.Y)) : new Vector2(a.X + t * (b.X - a.X), at);
    }

    /// <summary>
    /// Forward and Right are the ground directions that face up and right on screen at the current
    /// yaw.
    /// </summary>
    public Vector2 Forward => new(MathF.Sin(Yaw), -MathF.Cos(Yaw));
    public Vector2 Right => new(MathF.Cos(Yaw), MathF.Sin(Yaw));
}

/// <summary>A tint laid over a rect's footprint in the territory view.</summary>
internal readonly record struct PatchTint(RectI Rect, System.Numerics.Vector4 Colour);
