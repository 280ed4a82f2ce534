using System.Diagnostics;
using System.Numerics;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>A serpent whose body follows the trail its head has walked. The head's feet are sampled every
/// <see cref="SampleMetres"/>; each piece of the body sits on that trail at its own arc length behind the head, as the
/// <see cref="SerpentPlan"/> lays them out. A weave, a rise, a swipe that may wind into a coil, and a whack of the tail
/// end are laid over that spine.</summary>
public sealed class SerpentBody
{
    /// <summary>How far the head walks between two samples of its trail, in metres.</summary>
    public const float SampleMetres = 0.25f;
    public const float SlackMetres = 3f;

    /// <summary>How far the head may move in one step, in metres, before the body is laid out afresh behind it
    /// instead of following.</summary>
    public const float PlacedMetres = 32f;

    public const float ThicknessMetres = 2.3f;

    /// <summary>How high the head's centre sits above its feet, in metres.</summary>
    public const float HeadHeightMetres = 1.2f;

    /// <summary>The head's radius, in metres.</summary>
    public const float HeadRadiusMetres = 1.45f;

    /// <summary>How fast the weave creeps along the body as the creature walks.</summary>
    public const float WaveCreep = 0.9f;

    public const float HeadNod = -0.3f;

    /// <summary>One sphere of the body: where it stands, which way it faces, its size and what it collides as.</summary>
    public readonly record struct Piece(Vector3 Feet, float Heading, float Pitch, float Scale, float Radius, Vector3 Centre, bool Tail);

    private readonly SerpentPlan _plan;

    /// <summary>How far one walk cycle carries the creature, in metres; sets how fast the weave creeps.</summary>
    private readonly float _strideMetres;
    private Piece[] _pieces = Array.Empty<Piece>();
    private Piece _head;
    private readonly List<Vector3> _trail = new();
    /// <summary>The body's scale: every length in metres is multiplied by it.</summary>
    private float _size = 1f;
    private float _lastWalk = float.NaN;
    private long _stamp;

    public SerpentBody(SerpentPlan plan, float strideMetres)
    {
        _plan = plan;
        _strideMetres = MathF.Max(0.5f, strideMetres);
    }

    public SerpentPlan Plan => _plan;

    /// <summary>The scale this body is laid out at.</summary>
    public float Size => _size;

    public IReadOnlyList<Piece> Pieces => _pieces;

    /// <summary>How many of the pieces are segments; any piece after them is the tail.</summary>
    public int Segments => Math.Min(_plan.SegmentCount, _pieces.Length);
    public Piece Head => _head;
    public bool Ready => _ready;

    /// <summary>How far the head is raised above the feet it was last given.</summary>
    public float HeadLift => _head.Feet.Y - _headFeet.Y;

    /// <summary>The head's pitch (radians), after <see cref="Follow"/>.</summary>
    public float HeadPitch => _pitch;

    /// <summary>How far the body is rearing, after <see cref="Follow"/>.</summary>
    public float Rise => _rise;

    /// <summary>How far the head is pushed along its facing (metres at the body's scale), after <see cref="Follow"/>.</summary>
    public float HeadLunge => _lunge;

    /// <summary>How far the head is pushed sideways (metres at the body's scale), after <see cref="Follow"/>.</summary>
    public float HeadSide => _side;

    /// <summary>The head's turn about straight up (radians), after <see cref="Follow"/>.</summary>
    public float HeadYaw => _yaw;

    /// <summary>How far the body is blended into the swipe, 0 not at all to 1 fully, after <see cref="Follow"/>.</summary>
    public float Laid => _swipe;

    /// <summary>How far the swipe has carried, 0 to 1, after <see cref="Follow"/>.</summary>
    public float Sweep => _sweep;

    /// <summary>How far the swipe is wound into a coil, 0 to 1, after <see cref="Follow"/>.</summary>
    public float Coil => _coil;

    /// <summary>How far the whack has turned the tail end, in turns, after <see cref="Follow"/>.</summary>
    public float Whack => _whack;

    /// <summary>How far the whack lifts the tail end, 0 to 1, after <see cref="Follow"/>.</summary>
    public float WhackLift => _whackLift;

    /// <summary>Where the whack turns the tail end about, in the world's voxels: the piece just before
    /// <see cref="WhackFrom"/>, or the head's feet before the body is ready.</summary>
    public Vector3 WhackPivot => _ready ? _whackPivot : _headFeet;

    /// <summary>The first piece the whack turns, <c>-1</c> if the body is too short for one, after <see cref="Follow"/>.</summary>
    public int WhackFrom => _whackFrom;

    /// <summary>How far from <see cref="WhackPivot"/> the whack's pieces reach across the ground, in voxels.</summary>
    public float WhackReach
    {
        get
        {
            if (!_ready || _whackFrom < 1)
            {
                return 0f;
            }
            float reach = 0f;
            for (int k = _whackFrom; k < _pieces.Length; k++)
            {
                float dx = _pieces[k].Feet.X - _whackPivot.X, dz = _pieces[k].Feet.Z - _whackPivot.Z;
                reach = MathF.Max(reach, MathF.Sqrt(dx * dx + dz * dz));
            }
            return reach;
        }
    }

    /// <summary>True where the piece nearest the point (the head included) lies within six metres of the tail end.</summary>
    public bool NearestIsTail(Vector3 point)
    {
        if (!_ready || _pieces.Length == 0)
        {
            return false;
        }
        int tail = -1;
        // The head is the first distance to beat, so tail stays -1 whenever the head is closest,
        // and that answers false.
        float nearest = Vector3.Distance(point, _head.Centre) - _head.Radius;
        for (int i = 0; i < _pieces.Length; i++)
        {
            float reach = Vector3.Distance(point, _pieces[i].Centre) - _pieces[i].Radius;
            if (reach < nearest)
            {
                nearest = reach;
                tail = i;
            }
        }
        if (tail < 0)
        {
            return false;
        }
        float[] arcsOfBody = ArcsOf(_size);
        // Distance to the tail is measured along the body's arcs, not through space, so a coiled
        // tail that is close in space still counts by its place on the body.
        return arcsOfBody[^1] - arcsOfBody[Math.Min(tail, arcsOfBody.Length - 1)] <= V(6f * _size);
    }

    /// <summary>How much of the walk's strength the weave is using, 0 to 1.</summary>
    public float Slither => _amp;

    /// <summary>A key that stands for a piece between frames, kept by index.</summary>
    public object MotionKey(int piece)
    {
        // Keys are resized only when the piece count changes. The ones that already exist keep
        // their index, so a piece's identity survives a rebuild.
        if (_keys.Length != _pieces.Length)
        {
            object[] keys = new object[_pieces.Length];
            for (int i = 0; i < keys.Length; i++)
            {
                keys[i] = i < _keys.Length ? _keys[i] : new object();
            }
            _keys = keys;
        }
        return _keys[piece];
    }

    internal IReadOnlyList<Vector3> Trail => _trail;

    /// <summary>The body's length from the head to its last piece, in voxels.</summary>
    public float Length
    {
        get
        {
            float length = 0f;
            foreach (float arc in ArcsOf(_size))
            {
                length = MathF.Max(length, arc);
            }
            return length;
        }
    }

    /// <summary>The head's feet as last given, in the world's voxels.</summary>
    private Vector3 _headFeet;
    private float _facing;

    private bool _ready;
    private float _phase;
    private float _amp;
    /// <summary>How far the body is rearing.</summary>
    private float _rise;
    /// <summary>The head's pitch, radians.</summary>
    private float _pitch;
    /// <summary>How far the head is slid along its facing, in metres at the body's scale.</summary>
    private float _lunge;
    /// <summary>How far the head is slid sideways, in metres at the body's scale.</summary>
    private float _side;
    /// <summary>The head's turn about straight up, radians.</summary>
    private float _yaw;

    /// <summary>How far the body is blended into the swipe, 0 to 1.</summary>
    private float _swipe;

    /// <summary>How far the swipe has carried, 0 to 1.</summary>
    private float _sweep;

    /// <summary>How far the swipe is wound into a coil, 0 to 1.</summary>
    private float _coil;

    /// <summary>How far the whack has turned the tail end, in turns.</summary>
    private float _whack;
    /// <summary>How far the whack lifts the tail end, 0 to 1.</summary>
    private float _whackLift;
    /// <summary>Where the whack turns the tail end about, in the world's voxels.</summary>
    private Vector3 _whackPivot;
    /// <summary>The first piece the whack turns; <c>-1</c> until the body is built.</summary>
    private int _whackFrom = -1;
    /// <summary>What each piece stands for between frames, kept by index beside the pieces.</summary>
    private object[] _keys = Array.Empty<object>();

    /// <summary>The rate rise and pitch ease at for the plain flat and rearing poses.</summary>
    private const float GentleRate = 3.2f;
    /// <summary>The rate rise and pitch ease at for a scripted pose.</summary>
    private const float PoseRate = 10f;
    /// <summary>The rate lunge, side step and yaw ease at.</summary>
    private const float CarryRate = 18f;
    /// <summary>The radius, in metres, of the curl a fresh trail is laid out in by <see cref="Reset"/>.</summary>
    public const float CoilMetres = 4f;
    /// <summary>How much that radius opens for each metre along the trail.</summary>
    public const float CoilOpens = 0.1f;

    private static float V(float metres) => WorldScale.ToVoxels(metres);

    /// <summary>How far behind the head each piece sits along the trail, in voxels, at the given scale.</summary>
    private float[] ArcsOf(float size)
    {
        // Even a plan with no segments gets one arc, so arcs[^1] always exists for the callers.
        int segments = Math.Max(1, _plan.SegmentCount);
        bool tail = _plan.TailDesign.Length > 0;
        float[] arcs = new float[segments + (tail ? 1 : 0)];
        float arc = V(_plan.SegmentLeadMetres * size);
        for (int i = 0; i < segments; i++)
        {
            arcs[i] = arc;
            arc += V(_plan.SegmentSpacingMetres * size) * _plan.TaperAt(i);
        }
        if (tail)
        {
            arcs[segments] = arc + V(0.4f * size);
        }
        return arcs;
    }

    /// <summary>Lays out a fresh trail behind the head, curled unless <paramref name="straight"/>, and builds the body on it.</summary>
    public void Reset(Vector3 headFeet, float facing, float size, bool straight = false)
    {
        _headFeet = headFeet;
        _facing = facing;
        _size = size;
        _ready = true;
        _lastWalk = float.NaN;
        _stamp = 0L;
        _trail.Clear();
        // The fresh trail reaches three metres plus one sample past the last piece, matching what
        // Rebuild keeps.
        float reach = ArcsOf(size).Max() + V(3f) + V(SampleMetres);
        float step = V(SampleMetres);
        Vector3 at = headFeet;
        float heading = facing;
        for (float walked = 0f; walked <= reach; walked += step)
        {
            _trail.Add(at);
            at -= new Vector3(MathF.Cos(heading), 0f, MathF.Sin(heading)) * step;
            if (!straight)
            {
                // The curl's turning radius is CoilMetres plus CoilOpens per metre walked, so the
                // trail winds outward in a spiral instead of closing on itself.
                heading -= step / V((CoilMetres + CoilOpens * walked / V(1f)) * size);
            }
        }
        Rebuild();
    }

    public void Advance(Vector3 headFeet, float facing, float size, float walkPhase, float walkIntensity, bool rearing, float dt)
    {
        SerpentPose pose = rearing ? SerpentPose.Reared : SerpentPose.Flat;
        Advance(headFeet, facing, size, walkPhase, walkIntensity, in pose, dt, GentleRate);
    }

    public void Advance(Vector3 headFeet, float facing, float size, float walkPhase, float walkIntensity, in SerpentPose pose, float dt)
    {
        Advance(headFeet, facing, size, walkPhase, walkIntensity, in pose, dt, PoseRate);
    }

    private void Advance(Vector3 headFeet, float facing, float size, float walkPhase, float walkIntensity, in SerpentPose pose, float dt, float riseRate)
    {
        bool finite = float.IsFinite(headFeet.X + headFeet.Y + headFeet.Z);
        // A jump farther than PlacedMetres, or the first call, lays the trail out afresh instead
        // of stretching the body across the gap. Feet that are not finite are dropped whole, so no
        // NaN ever reaches the trail.
        if (!_ready || Vector3.Distance(headFeet, _headFeet) > V(PlacedMetres) || !finite)
        {
            if (!finite)
            {
                return;
            }
            Reset(headFeet, facing, size);
        }
        _headFeet = headFeet;
        _facing = facing;
        _size = size;
        // The trail only gains a sample once the head has moved at least SampleMetres from the
        // newest one, so standing still adds nothing and samples stay about a quarter metre apart.
        if (_trail.Count == 0 || Vector3.Distance(headFeet, _trail[0]) >= V(SampleMetres))
        {
            _trail.Insert(0, headFeet);
        }
        if (float.IsNaN(_lastWalk))
        {
            _lastWalk = walkPhase;
        }
        // The walk phase may wrap between calls; taking the difference modulo a full turn keeps
        // the weave creeping smoothly. For example, going from 6.2 to 0.1 radians adds about 0.18,
        // not minus 6.1.
        _phase += Wrap(walkPhase - _lastWalk);
        _lastWalk = walkPhase;
        // A long stall is capped at a quarter second, so a hitch cannot throw the eased values
        // straight onto their targets.
        dt = Math.Clamp(dt, 0f, 0.25f);
        // Exponential easing does not depend on frame rate: with a rate of 3 and a step of 0.1 s
        // the value covers about 26% of the remaining gap.
        _amp += (Math.Clamp(walkIntensity, 0f, 1f) - _amp) * (1f - MathF.Exp(-3f * dt));
        float ease = 1f - MathF.Exp(-riseRate * dt);
        float carry = 1f - MathF.Exp(-CarryRate * dt);
        _rise += (Finite(pose.Rise) - _rise) * ease;
        _pitch += (Finite(pose.Pitch) - _pitch) * ease;
        _lunge += (Finite(pose.Lunge) - _lunge) * carry;
        _side += (Finite(pose.Side) - _side) * carry;
        _yaw += (Finite(pose.Yaw) - _yaw) * carry;
        // The swipe, coil and whack values are taken as given each step, not eased, so whoever
        // drives them must change them smoothly.
        _swipe = Math.Clamp(Finite(pose.Swipe), 0f, 1f);
        _sweep = Math.Clamp(Finite(pose.Sweep), 0f, 1f);
        _coil = Math.Clamp(Finite(pose.Coil), 0f, 1f);
        _whack = Math.Clamp(Finite(pose.Whack), -1f, 2f);
        _whackLift = Math.Clamp(Finite(pose.WhackLift), 0f, 1f);
        Rebuild();
    }

    private static float Finite(float x) => float.IsFinite(x) ? x : 0f;

    public void Follow(Vector3 headFeet, float facing, float size, float walkPhase, float walkIntensity, bool rearing)
    {
        SerpentPose pose = rearing ? SerpentPose.Reared : SerpentPose.Flat;
        Follow(headFeet, facing, size, walkPhase, walkIntensity, in pose, GentleRate);
    }

    public void Follow(Vector3 headFeet, float facing, float size, float walkPhase, float walkIntensity, in SerpentPose pose)
    {
        Follow(headFeet, facing, size, walkPhase, walkIntensity, in pose, PoseRate);
    }

    private void Follow(Vector3 headFeet, float facing, float size, float walkPhase, float walkIntensity, in SerpentPose pose, float riseRate)
    {
        // Follow measures its own step from the stopwatch; the first call after a reset has no
        // earlier stamp, so it moves with a zero step and eases nothing.
        long now = Stopwatch.GetTimestamp();
        float dt = _stamp == 0L ? 0f : (float)((double)(now - _stamp) / Stopwatch.Frequency);
        _stamp = now;
        Advance(headFeet, facing, size, walkPhase, walkIntensity, in pose, dt, riseRate);
    }

    private static float Wrap(float angle) => MathF.IEEERemainder(angle, MathF.Tau);

    /// <summary>How strongly the weave shows at a share of the body's length, 0 at either end.</summary>
    internal static float Envelope(float along)
    {
        along = Math.Clamp(along, 0f, 1f);
        return MathF.Pow(MathF.Max(0f, MathF.Sin(MathF.PI * along)), 0.8f) * (1f - 0.35f * along);
    }

    private void Rebuild()
    {
        float size = _size;
        float[] arcs = ArcsOf(size);
        int count = arcs.Length;
        int segments = Math.Min(_plan.SegmentCount, count);
        float length = arcs[^1];
        float keep = length + V(3f * size);

        // Walk back along the trail from the head, dropping a spine point at each piece's arc length.
        Vector3[] spine = new Vector3[count];
        Vector3 at = _headFeet;
        float walked = 0f;
        int next = 0;
        int piece = 0;
        // Each piece lands at its arc length behind the head. When the trail runs out, the
        // remaining pieces stack on the last point reached instead of reading past its end.
        while (piece < count)
        {
            if (next >= _trail.Count)
            {
                spine[piece++] = at;
                continue;
            }
            Vector3 sample = _trail[next];
            float step = Vector3.Distance(at, sample);
            if (walked + step >= arcs[piece])
            {
                // A sample sitting on the previous point would make the step zero, so it counts as
                // t = 0 to avoid dividing by it.
                float t = step > 1e-5f ? (arcs[piece] - walked) / step : 0f;
                spine[piece++] = Vector3.Lerp(at, sample, t);
            }
            else
            {
                walked += step;
                at = sample;
                next++;
            }
        }
        // The trail is kept three metres past the last piece, then the rest is cut, so it stays
        // bounded while there is still room to lay the tail as the head moves.
        for (; next < _trail.Count && walked < keep; next++)
        {
            walked += Vector3.Distance(at, _trail[next]);
            at = _trail[next];
        }
        if (next + 1 < _trail.Count)
        {
            _trail.RemoveRange(next + 1, _trail.Count - (next + 1));
        }

        float waveLength = V(_plan.WaveLengthMetres * size);
        // Rearing damps the weave by up to 40%, so a fully raised body sways at 60% of its walking
        // amplitude.
        float waveAmplitude = V(_plan.WaveAmplitudeMetres * size) * _amp * (1f - 0.4f * Math.Min(1f, _rise));
        // The creep is scaled by stride over wave length, so the weave keeps pace with the ground
        // the walk covers and does not slide along the body.
        float creep = WaveCreep * _phase * _strideMetres / MathF.Max(0.5f, _plan.WaveLengthMetres * size);
        float lift = V(_plan.RiseMetres * size) * _rise;
        float riseLength = MathF.Max(1f, V(_plan.RiseLengthMetres * size) * MathF.Max(1f, _rise * 0.75f));
        Vector3 forward = new Vector3(MathF.Cos(_facing), 0f, MathF.Sin(_facing));
        Vector3 sideways = new Vector3(-forward.Z, 0f, forward.X);
        Vector3 shift = forward * V(_lunge * size) + sideways * V(_side * size);
        // Lunge and side step fade out over at least three metres, even when the rise length is
        // shorter.
        float shiftLength = MathF.Max(riseLength, V(3f * size));
        Vector3 headAt = _headFeet + new Vector3(0f, lift, 0f) + shift;

        Vector3[] placed = new Vector3[count];
        for (int i = 0; i < count; i++)
        {
            // The last piece has no piece behind it, so it mirrors the one ahead to get a
            // direction.
            Vector3 behind = i + 1 < count ? spine[i + 1] : spine[i] - (spine[Math.Max(0, i - 1)] - spine[i]);
            Vector3 along = (i == 0 ? _headFeet : spine[i - 1]) - behind;
            along.Y = 0f;
            // A direction of zero length falls back to the sideways of the facing, so normalizing
            // never yields NaN.
            Vector3 normal = along.LengthSquared() > 1e-8f
                ? Vector3.Normalize(new Vector3(-along.Z, 0f, along.X))
                : new Vector3(-MathF.Sin(_facing), 0f, MathF.Cos(_facing));
            // The envelope is zero at both ends, so the head and the tail end stay on the trail
            // while the middle weaves.
            float weave = waveAmplitude * Envelope(arcs[i] / length) * MathF.Sin(MathF.Tau * arcs[i] / waveLength - creep);
            // The rise falls off as (1 - arc/riseLength)^1.5. A piece halfway along the rise
            // length is lifted by about 35% of the full lift.
            float raise = lift * MathF.Pow(MathF.Max(0f, 1f - arcs[i] / riseLength), 1.5f);
            float carried = MathF.Pow(MathF.Max(0f, 1f - arcs[i] / shiftLength), 1.5f);
            placed[i] = spine[i] + normal * weave + new Vector3(0f, raise, 0f) + shift * carried;
        }

        if (_swipe > 0.001f && count > 0)
        {
            float inner = arcs[0];
            // The outer radius grows toward 8.8 voxels as the lash extends. If the first piece
            // already lies past that, the radius does not grow.
            float outer = inner + MathF.Max(0f, V(8.8f) - inner) * SerpentMoves.LashExtent(_sweep);
            float span = MathF.Max(0.001f, length - inner);
            float turn = 1f;
            float start = _facing + MathF.PI + turn * _sweep * MathF.Tau;
            float hump = V(1.6f * size) * (0.3f + 0.7f * MathF.Sin(MathF.PI * _sweep));
            float flex = 0.9424779f * SerpentMoves.LashFlex(_sweep);
            float coilInner = V(3.2f);
            float coilOuter = V(4.8f);
            float coilClimb = V(1.4f);
            float angle = 0f;
            float lastRadius = inner;
            for (int i = 0; i < count; i++)
            {
                float u = Math.Clamp((arcs[i] - inner) / span, 0f, 1f);
                float radius = SerpentMoves.LashRadius(u, inner, outer);
                if (i > 0)
                {
                    float gap = arcs[i] - arcs[i - 1];
                    float drop = radius - lastRadius;
                    // The swept angle for each gap comes from the part of the gap that runs around
                    // the circle, not outward, divided by the mean radius. The divisor is at least
                    // one voxel so it never gets close to zero.
                    angle += MathF.Sqrt(MathF.Max(0f, gap * gap - drop * drop)) / MathF.Max(V(1f), 0.5f * (radius + lastRadius));
                }
                lastRadius = radius;
                float swept = angle + flex * MathF.Pow(u, 1.5f);
                float height = hump * MathF.Pow(u, 1.2f);
                if (_coil > 0.001f)
                {
                    float share = length > 0.0001f ? arcs[i] / length : 0f;
                    float coilRadius = coilInner + (coilOuter - coilInner) * share;
                    // In the coil, each piece's angle is its arc length over the mean radius, and
                    // the height climbs coilClimb with each full turn, so the turns sit stacked
                    // apart.
                    float coilAngle = arcs[i] / MathF.Max(1f, 0.5f * (coilInner + coilRadius));
                    radius += (coilRadius - radius) * _coil;
                    swept += (coilAngle - swept) * _coil;
                    height += (coilClimb * (coilAngle / MathF.Tau) - height) * _coil;
                }
                float heading = start - turn * swept;
                Vector3 target = new Vector3(_headFeet.X + MathF.Cos(heading) * radius, placed[i].Y + height, _headFeet.Z + MathF.Sin(heading) * radius);
                // The swipe blends from the walking pose by _swipe, so 0 leaves the walked
                // placement unchanged.
                placed[i] = Vector3.Lerp(placed[i], target, _swipe);
            }
        }

        _whackFrom = count;
        for (int i = 0; i < count; i++)
        {
            // The whack turns only the pieces within 5.5 metres of the tail end, scaled by size.
            if (arcs[^1] - arcs[i] <= V(5.5f * size))
            {
                _whackFrom = i;
                break;
            }
        }
        // It needs a piece before it to pivot on, so it starts at index 1 at the earliest. A body
        // with fewer than two pieces has no whack, marked -1.
        _whackFrom = count < 2 ? -1 : Math.Clamp(_whackFrom, 1, count - 1);
        _whackPivot = _whackFrom < 1 ? _headFeet : placed[_whackFrom - 1];
        if (_whackFrom >= 1 && (MathF.Abs(_whack) > 0.0001f || _whackLift > 0.0001f))
        {
            // The outer pieces trail behind by up to 0.18 of a turn at the middle of the whack,
            // which bends the tail end like a whip. The lag is zero at a whack of 0 or 1.
            float lag = 0.18f * MathF.Sin(MathF.PI * Math.Clamp(_whack, 0f, 1f));
            float whackHeight = V(2.4f * size) * _whackLift;
            int swung = Math.Max(1, count - _whackFrom);
            for (int i = _whackFrom; i < count; i++)
            {
                float share = (i - _whackFrom + 1f) / swung;
                float turnAngle = MathF.Tau * (_whack - lag * share);
                float cos = MathF.Cos(turnAngle), sin = MathF.Sin(turnAngle);
                Vector3 offset = placed[i] - _whackPivot;
                Vector3 turned = new Vector3(offset.X * cos - offset.Z * sin, offset.Y, offset.X * sin + offset.Z * cos);
                placed[i] = _whackPivot + turned + new Vector3(0f, whackHeight * MathF.Pow(share, 1.2f), 0f);
            }
        }

        _pieces = new Piece[count];
        for (int i = 0; i < count; i++)
        {
            bool tail = i >= segments;
            // The tail piece is 5% larger than the last segment's taper, not its own step in the
            // taper.
            float scale = (tail ? _plan.TaperAt(segments - 1) * 1.05f : _plan.TaperAt(i)) * size;
            Vector3 ahead = i == 0 ? headAt : placed[i - 1];
            Vector3 after = i + 1 < count ? placed[i + 1] : placed[i];
            Vector3 direction = ahead - after;
            float flat = MathF.Sqrt(direction.X * direction.X + direction.Z * direction.Z);
            float heading = flat > 1e-5f ? MathF.Atan2(direction.Z, direction.X) : _facing;
            // Pitch is clamped to ±1.2 radians, so a piece stacked almost right above another does
            // not face straight up.
            float pitch = flat > 1e-5f || MathF.Abs(direction.Y) > 1e-5f ? MathF.Atan2(direction.Y, MathF.Max(flat, 1e-5f)) : 0f;
            float radius = V(1.15f) * scale;
            Vector3 centre = placed[i] + new Vector3(0f, V(1.1f) * scale * 0.95f, 0f);
            _pieces[i] = new Piece(placed[i], heading, Math.Clamp(pitch, -1.2f, 1.2f), scale, radius, centre, tail);
        }
        // The head's heading adds the eased yaw to the facing; its pitch comes from the pose
        // alone, not from the spine.
        _head = new Piece(headAt, _facing + _yaw, _pitch, size, V(HeadRadiusMetres * size), headAt + new Vector3(0f, V(HeadHeightMetres * size), 0f), false);
    }

    /// <summary>The head and every piece, once the body is ready.</summary>
    public IEnumerable<Piece> Spheres()
    {
        if (!_ready)
        {
            yield break;
        }
        yield return _head;
        foreach (Piece piece in _pieces)
        {
            yield return piece;
        }
    }

    public Vector3 RandomSphere(Random random)
    {
        // One extra slot stands for the head, so the head and each piece are equally likely. This
        // reads the pieces even when the body is not ready.
        int pick = random.Next(_pieces.Length + 1);
        return pick != 0 ? _pieces[pick - 1].Centre : _head.Centre;
    }

    /// <summary>True where the segment from <paramref name="from"/> to <paramref name="to"/> meets any sphere of the
    /// body, grown by <paramref name="forgive"/>.</summary>
    public bool SegmentHits(Vector3 from, Vector3 to, float forgive = 0f)
    {
        foreach (Piece piece in Spheres())
        {
            if (SegmentMeetsSphere(from, to, piece.Centre, piece.Radius + forgive))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>How far the point is from the body's surface, with the closest point on it and that sphere's radius.</summary>
    public float DistanceTo(Vector3 point, out Vector3 closest, out float radius)
    {
        float nearest = float.MaxValue;
        closest = point;
        radius = 0f;
        foreach (Piece piece in Spheres())
        {
            float distance = Vector3.Distance(point, piece.Centre) - piece.Radius;
            if (distance < nearest)
            {
                nearest = distance;
                radius = piece.Radius;
                Vector3 away = point - piece.Centre;
                // When the point is inside a sphere, it is its own closest point, which avoids
                // normalizing a zero vector at the centre.
                closest = distance <= 0f ? point : piece.Centre + Vector3.Normalize(away) * piece.Radius;
            }
        }
        return MathF.Max(0f, nearest);
    }

    public bool Covered(Func<Vector3, bool> covers)
    {
        foreach (Piece piece in Spheres())
        {
            if (covers(piece.Centre))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Pushes an upright box standing at <paramref name="feet"/> out of the body's pieces; true if it moved.</summary>
    public bool PushOut(Vector3 feet, float halfWidth, float height, out Vector3 to)
    {
        to = feet;
        bool pushed = false;
        // Pushing out of one piece can push into another, so up to three passes run, ending early
        // once a pass moves nothing.
        for (int pass = 0; pass < 3; pass++)
        {
            bool moved = false;
            foreach (Piece piece in _pieces)
            {
                float top = piece.Centre.Y + piece.Radius * 0.55f;
                // The vertical test only counts boxes whose feet lie below 55% of the radius above
                // the centre, so something standing on top of a piece is left alone.
                if (to.Y < top && to.Y + height > piece.Centre.Y - piece.Radius)
                {
                    Vector3 away = new Vector3(to.X - piece.Centre.X, 0f, to.Z - piece.Centre.Z);
                    float reach = piece.Radius + halfWidth;
                    float distance = away.Length();
                    if (distance < reach)
                    {
                        // A box dead centre is pushed sideways from the piece's heading; the extra
                        // 0.01 leaves it just clear, not touching.
                        Vector3 push = distance > 0.0001f
                            ? away / distance
                            : new Vector3(-MathF.Sin(piece.Heading), 0f, MathF.Cos(piece.Heading));
                        to += push * (reach - distance + 0.01f);
                        pushed = moved = true;
                    }
                }
            }
            if (!moved)
            {
                break;
            }
        }
        return pushed;
    }

    private static bool SegmentMeetsSphere(Vector3 a, Vector3 b, Vector3 centre, float radius)
    {
        Vector3 segment = b - a;
        float lengthSquared = segment.LengthSquared();
        // A zero-length segment is tested as the point a.
        float t = lengthSquared > 1e-10f ? Math.Clamp(Vector3.Dot(centre - a, segment) / lengthSquared, 0f, 1f) : 0f;
        return Vector3.DistanceSquared(a + segment * t, centre) <= radius * radius;
    }
}
