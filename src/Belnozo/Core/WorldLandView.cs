using System.Numerics;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The homestead editor's camera over the real world. It orbits a target on the land at a turn, a
/// tilt and a distance (the base distance over the zoom), and speaks the game's own
/// <see cref="Rendering.Camera"/>: the eye, yaw and pitch it hands the game put every world point
/// on the same pixel this view projects it to, with the target in the middle of the hole the world
/// is drawn into rather than the middle of the window. A pointer is a ray that meets the land's own
/// columns; a point behind the eye projects to NaN, which no window holds. With
/// <see cref="Smooth"/> set the camera eases toward what it was asked; otherwise it goes at once.
/// The eye is never let below the ground: the tilt is made steeper, and the target lifted if need be.
/// </summary>
internal sealed class WorldLandView : ILandView
{
    /// <summary>The tilt TOP settles on: as near straight down as the game's camera turns.</summary>
    public const float TopPitch = 1.553f;
    public const float MinPitch = 0.2f;
    public const float MinZoom = 0.2f, MaxZoom = 8f;

    /// <summary>How far above the ground under it the eye is kept, in voxels.</summary>
    public const float Clearance = 3f;

    // The look RESET VIEW gives, and the side look.
    private const float ResetYaw = 0.35f, ResetPitch = 0.95f, ResetZoom = 1.6f;
    private const float SideYaw = 0.55f, SidePitch = 0.8f;

    // How fast an eased value closes its gap, per second.
    private const float Ease = 6f;

    /// <summary>Whether the camera eases toward what it is asked rather than going at once.</summary>
    public bool Smooth { get; set; }

    /// <summary>The eye's distance from the target at a zoom of one.</summary>
    public float BaseDistance
    {
        get => _baseDistance;
        init { _baseDistance = value; _distance = DistanceAt(_wantZoom); }
    }

    private float _baseDistance = 175f;

    public float FovDegrees { get; set; } = 70f;

    public float Aspect { get; set; } = 16f / 9f;

    public float Near { get; set; } = WorldScale.ToVoxels(0.1f);

    /// <summary>The disc the target is kept inside - the loaded world around the player.</summary>
    public (float X, float Z, float Radius)? Leash { get; set; }

    // What was asked.
    private float _wantYaw = ResetYaw, _wantPitch = ResetPitch, _wantZoom = ResetZoom;
    private Vector3 _focus;

    // Where the camera is now, and what it shows once the ground has had its say.
    private float _yaw = ResetYaw, _pitch = ResetPitch, _distance;
    private Vector3 _target;
    private float _shownPitch = ResetPitch;
    private Vector3 _shownTarget;

    private (float, float, float, Vector3, (float, float, float, float), Vector2, float, float, float) _seen;

    public WorldLandView()
    {
        _distance = DistanceAt(_wantZoom);
    }

    /// <summary>The turn, tilt and distance the camera shows now.</summary>
    public (float, float, float) Now => (_yaw, _shownPitch, _distance);

    /// <summary>The point the camera looks at now, lifted if the ground asked it.</summary>
    public Vector3 Target => _shownTarget;

    public Vector3 Focus => _focus;

    public float Yaw => _wantYaw;

    public float Pitch => _wantPitch;

    public float Zoom => _wantZoom;

    public bool IsTop => _wantPitch >= TopPitch - 1e-4f;

    public (float X, float Y, float W, float H) Viewport { get; private set; }

    /// <summary>The whole window the world is drawn into.</summary>
    public Vector2 CanvasSize { get; private set; } = new(1920f, 1080f);

    public int Version { get; private set; }

    /// <summary>The ground directions that face up and right on screen.</summary>
    public Vector2 Forward => new(MathF.Sin(_yaw), -MathF.Cos(_yaw));

    public Vector2 Right => new(MathF.Cos(_yaw), MathF.Sin(_yaw));

    /// <summary>The direction the camera looks.</summary>
    public Vector3 Look
    {
        get
        {
            float cp = MathF.Cos(_shownPitch), sp = MathF.Sin(_shownPitch);
            return new Vector3(MathF.Sin(_yaw) * cp, -sp, -MathF.Cos(_yaw) * cp);
        }
    }

    /// <summary>The eye, moved off the orbit so the target sits in the middle of the hole.</summary>
    public Vector3 Eye => EyeFor(_shownTarget, _shownPitch);

    /// <summary>The eye, yaw and pitch that the game's camera takes to draw this view.</summary>
    public (Vector3 Eye, float Yaw, float Pitch) GameCamera
    {
        get
        {
            Vector3 look = Look;
            return (Eye, MathF.Atan2(look.Z, look.X), -_shownPitch);
        }
    }

    /// <summary>Whether an eye this high is at the cloud deck or over it, where the clouds would
    /// only hide the land.</summary>
    public static bool HidesClouds(float eyeY, float deckY) => eyeY >= deckY;

    public void Canvas(float width, float height)
    {
        CanvasSize = new Vector2(MathF.Max(1f, width), MathF.Max(1f, height));
        Touch();
    }

    public void Frame((float X, float Y, float W, float H) viewport)
    {
        Viewport = viewport;
        Touch();
    }

    public void CentreOn(float x, float z, float height)
    {
        if (Leash is { } leash)
        {
            var away = new Vector2(x - leash.X, z - leash.Z);
            if (away.Length() > leash.Radius && away.Length() > 0f)
            {
                away = Vector2.Normalize(away) * leash.Radius;
                (x, z) = (leash.X + away.X, leash.Z + away.Y);
            }
        }
        _focus = new Vector3(x, height, z);
        if (!Smooth) _target = _shownTarget = _focus;
        Touch();
    }

    public void Turn(float yaw, float pitch)
    {
        _wantYaw = yaw;
        _wantPitch = Math.Clamp(pitch, MinPitch, TopPitch);
        if (!Smooth) { _yaw = _wantYaw; _pitch = _shownPitch = _wantPitch; }
        Touch();
    }

    public void Zoomed(float zoom)
    {
        _wantZoom = Math.Clamp(zoom, MinZoom, MaxZoom);
        if (!Smooth) _distance = DistanceAt(_wantZoom);
        Touch();
    }

    public void TopView() => Turn(_wantYaw, TopPitch);

    public void PerspectiveView() => Turn(SideYaw, SidePitch);

    public void Reset()
    {
        Turn(ResetYaw, ResetPitch);
        Zoomed(ResetZoom);
    }

    /// <summary>Goes to what was asked at once.</summary>
    public void Snap()
    {
        _yaw = _wantYaw;
        _pitch = _shownPitch = _wantPitch;
        _distance = DistanceAt(_wantZoom);
        _target = _shownTarget = _focus;
        Touch();
    }

    /// <summary>
    /// One frame: eases toward what was asked (or takes it, when not smooth), then keeps the eye
    /// clear of the ground under it - steeper first, and the target lifted only if even the top look
    /// is not clear.
    /// </summary>
    public void Step(float dt, Func<float, float, float>? ground)
    {
        if (Smooth)
        {
            float share = 1f - MathF.Exp(-Ease * MathF.Max(0f, dt));
            float turn = MathF.IEEERemainder(_wantYaw - _yaw, MathF.Tau);
            _yaw = Settle(_yaw, _yaw + turn, share, _wantYaw);
            _pitch = Settle(_pitch, _wantPitch, share, _wantPitch);
            _distance = Settle(_distance, DistanceAt(_wantZoom), share, DistanceAt(_wantZoom));
            _target = new Vector3(Settle(_target.X, _focus.X, share, _focus.X),
                                  Settle(_target.Y, _focus.Y, share, _focus.Y),
                                  Settle(_target.Z, _focus.Z, share, _focus.Z));
        }
        else
        {
            _yaw = _wantYaw;
            _pitch = _wantPitch;
            _distance = DistanceAt(_wantZoom);
            _target = _focus;
        }

        _shownPitch = _pitch;
        _shownTarget = _target;
        if (ground is not null)
        {
            // Steeper, a little at a time, until the eye is clear or the look is straight down.
            while (Short(ground, _shownTarget, _shownPitch) > 0f && _shownPitch < TopPitch)
                _shownPitch = MathF.Min(TopPitch, _shownPitch + 0.01f);
            // Straight down and still short: the whole look rises by what is missing.
            for (int tries = 0; tries < 4; tries++)
            {
                float missing = Short(ground, _shownTarget, _shownPitch);
                if (missing <= 0f) break;
                _shownTarget.Y += missing;
            }
        }
        Touch();
    }

    public Vector2 Project(float x, float height, float z) => Project(new Vector3(x, height, z));

    /// <summary>The pixel a world point lands on; NaN for a point at or behind the eye.</summary>
    public Vector2 Project(Vector3 world)
    {
        var (right, up, look) = Axes();
        Vector3 d = world - Eye;
        float depth = Vector3.Dot(d, look);
        if (!(depth > Near)) return new Vector2(float.NaN, float.NaN);
        float f = Focal();
        float nx = f / Aspect * Vector3.Dot(d, right) / depth;
        float ny = f * Vector3.Dot(d, up) / depth;
        return new Vector2((nx * 0.5f + 0.5f) * CanvasSize.X, (0.5f - ny * 0.5f) * CanvasSize.Y);
    }

    /// <summary>The ray from the eye through a pixel.</summary>
    public (Vector3 Origin, Vector3 Direction) Ray(Vector2 screen)
    {
        var (right, up, look) = Axes();
        float f = Focal();
        float nx = screen.X / CanvasSize.X * 2f - 1f;
        float ny = 1f - screen.Y / CanvasSize.Y * 2f;
        return (Eye, Vector3.Normalize(look + right * (nx * Aspect / f) + up * (ny / f)));
    }

    /// <summary>
    /// The column a pixel's ray first meets: the ray is walked column by column across the land and
    /// stops in the first whose top it is under, so the answer is the land's own step and not a
    /// smoothed surface. False for a NaN pixel, or a ray that meets nothing.
    /// </summary>
    public bool Unproject(Vector2 screen, Func<float, float, float> heightAt, out float x, out float z)
    {
        x = z = float.NaN;
        if (!float.IsFinite(screen.X) || !float.IsFinite(screen.Y)) return false;
        var (origin, direction) = Ray(screen);
        int cx = (int)MathF.Floor(origin.X), cz = (int)MathF.Floor(origin.Z);
        int stepX = direction.X > 0 ? 1 : -1, stepZ = direction.Z > 0 ? 1 : -1;
        float tDeltaX = direction.X != 0 ? MathF.Abs(1f / direction.X) : float.PositiveInfinity;
        float tDeltaZ = direction.Z != 0 ? MathF.Abs(1f / direction.Z) : float.PositiveInfinity;
        float tMaxX = direction.X != 0 ? ((stepX > 0 ? cx + 1 - origin.X : origin.X - cx) * tDeltaX) : float.PositiveInfinity;
        float tMaxZ = direction.Z != 0 ? ((stepZ > 0 ? cz + 1 - origin.Z : origin.Z - cz) * tDeltaZ) : float.PositiveInfinity;
        float t0 = 0f;
        float reach = 4f * (_distance + MathF.Abs(Eye.Y - _shownTarget.Y)) + 2048f;
        while (t0 < reach)
        {
            float t1 = MathF.Min(tMaxX, tMaxZ);
            float top = heightAt(cx + 0.5f, cz + 0.5f);
            float y0 = origin.Y + direction.Y * t0;
            float y1 = origin.Y + direction.Y * MathF.Min(t1, reach);
            if (y0 <= top || y1 <= top)
            {
                // In under the top from the side, or down through the top face.
                float t = y0 <= top || direction.Y >= 0f ? t0 : (top - origin.Y) / direction.Y;
                x = Math.Clamp(origin.X + direction.X * t, cx + 1e-4f, cx + 1 - 1e-4f);
                z = Math.Clamp(origin.Z + direction.Z * t, cz + 1e-4f, cz + 1 - 1e-4f);
                return true;
            }
            // A ray climbing above every height it could meet ends here.
            if (direction.Y >= 0f && y0 > Eye.Y + 4096f) return false;
            t0 = t1;
            if (tMaxX < tMaxZ) { cx += stepX; tMaxX += tDeltaX; }
            else { cz += stepZ; tMaxZ += tDeltaZ; }
        }
        return false;
    }

    public bool Holds(Vector2 p)
        => p.X >= Viewport.X && p.X <= Viewport.X + Viewport.W &&
           p.Y >= Viewport.Y && p.Y <= Viewport.Y + Viewport.H;

    /// <summary>A segment cut to the hole; one with an end behind the eye is dropped whole.</summary>
    public bool Clip(ref Vector2 a, ref Vector2 b)
    {
        if (!float.IsFinite(a.X) || !float.IsFinite(a.Y) || !float.IsFinite(b.X) || !float.IsFinite(b.Y)) return false;
        float t0 = 0f, t1 = 1f;
        float dx = b.X - a.X, dy = b.Y - a.Y;

        bool Edge(float p, float q)
        {
            if (p == 0) return q >= 0;
            float t = q / p;
            if (p < 0) { if (t > t1) return false; if (t > t0) t0 = t; }
            else { if (t < t0) return false; if (t < t1) t1 = t; }
            return true;
        }

        if (!Edge(-dx, a.X - Viewport.X) || !Edge(dx, Viewport.X + Viewport.W - a.X)
            || !Edge(-dy, a.Y - Viewport.Y) || !Edge(dy, Viewport.Y + Viewport.H - a.Y)) return false;
        Vector2 a0 = a;
        a = new Vector2(a0.X + t0 * dx, a0.Y + t0 * dy);
        b = new Vector2(a0.X + t1 * dx, a0.Y + t1 * dy);
        return true;
    }

    /// <summary>A polygon cut to the hole; one with a corner behind the eye is dropped whole.</summary>
    public List<Vector2> ClipPolygon(IReadOnlyList<Vector2> polygon)
    {
        foreach (var p in polygon)
            if (!float.IsFinite(p.X) || !float.IsFinite(p.Y)) return new List<Vector2>();
        var v = Viewport;
        var held = new List<Vector2>(polygon);
        held = Cut(held, p => p.X >= v.X, (a, b) => Across(a, b, v.X, true));
        held = Cut(held, p => p.X <= v.X + v.W, (a, b) => Across(a, b, v.X + v.W, true));
        held = Cut(held, p => p.Y >= v.Y, (a, b) => Across(a, b, v.Y, false));
        return Cut(held, p => p.Y <= v.Y + v.H, (a, b) => Across(a, b, v.Y + v.H, false));
    }

    private static List<Vector2> Cut(List<Vector2> input, Func<Vector2, bool> inside, Func<Vector2, Vector2, Vector2> meet)
    {
        var output = new List<Vector2>(input.Count + 2);
        for (int i = 0; i < input.Count; i++)
        {
            var current = input[i];
            var previous = input[(i + input.Count - 1) % input.Count];
            if (inside(current)) { if (!inside(previous)) output.Add(meet(previous, current)); output.Add(current); }
            else if (inside(previous)) output.Add(meet(previous, current));
        }
        return output;
    }

    private static Vector2 Across(Vector2 a, Vector2 b, float at, bool vertical)
    {
        float t = vertical ? (at - a.X) / (b.X - a.X) : (at - a.Y) / (b.Y - a.Y);
        return vertical ? new Vector2(at, a.Y + t * (b.Y - a.Y)) : new Vector2(a.X + t * (b.X - a.X), at);
    }

    private float DistanceAt(float zoom) => BaseDistance / MathF.Max(MinZoom, zoom);

    private float Focal() => 1f / MathF.Tan(FovDegrees * MathF.PI / 180f * 0.5f);

    // Right, up and look, as the game's camera builds them from its eye and a point one on.
    private (Vector3 Right, Vector3 Up, Vector3 Look) Axes() => AxesAt(_shownPitch);

    private (Vector3 Right, Vector3 Up, Vector3 Look) AxesAt(float pitch)
    {
        float cp = MathF.Cos(pitch), sp = MathF.Sin(pitch);
        var look = new Vector3(MathF.Sin(_yaw) * cp, -sp, -MathF.Cos(_yaw) * cp);
        var right = Vector3.Normalize(Vector3.Cross(look, Vector3.UnitY));
        var up = Vector3.Cross(right, look);
        return (right, up, look);
    }

    // The eye on the orbit, slid across the look so the target lands on the hole's middle.
    private Vector3 EyeFor(Vector3 target, float pitch)
    {
        var (right, up, look) = AxesAt(pitch);
        float f = Focal();
        float ox = 0f, oy = 0f;
        if (Viewport.W > 0f && Viewport.H > 0f)
        {
            ox = (Viewport.X + Viewport.W * 0.5f) / CanvasSize.X * 2f - 1f;
            oy = 1f - (Viewport.Y + Viewport.H * 0.5f) / CanvasSize.Y * 2f;
        }
        return target - look * _distance - right * (ox * _distance * Aspect / f) - up * (oy * _distance / f);
    }

    // How far below the clearance the eye would stand at a target and tilt; zero or less is clear.
    private float Short(Func<float, float, float> ground, Vector3 target, float pitch)
    {
        Vector3 eye = EyeFor(target, pitch);
        return ground(eye.X, eye.Z) + Clearance - eye.Y;
    }

    // An eased step that never passes the goal, and lands on it once the gap is too small to see.
    private static float Settle(float now, float goal, float share, float exact)
    {
        float next = now + (goal - now) * share;
        return MathF.Abs(goal - next) < 1e-3f * MathF.Max(1f, MathF.Abs(goal)) ? exact : next;
    }

    // The version moves only when what the view shows has changed.
    private void Touch()
    {
        var seen = (_yaw, _shownPitch, _distance, _shownTarget, Viewport, CanvasSize, FovDegrees, Aspect, Near);
        if (seen == _seen) return;
        _seen = seen;
        Version++;
    }
}
