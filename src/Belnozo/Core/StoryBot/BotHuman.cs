using System.Numerics;

namespace Belnozo.Core.StoryBot;

// What a driver does to look like a person rather than a function.
//
// Two separable things, both of which leave outcomes alone:
//   - presentation: the mouse through a damped spring with a short reaction delay and a little tremor,
//     keys with a delayed start and an occasional pause, and cursor paths that ease in and out and
//     sometimes overshoot;
//   - timing between decisions: a short human dwell and click hold.
//
// Seeded, so a trace is reproducible.
internal sealed class BotHuman
{
    /// <summary>
    /// Human mode stays on unless the variable is exactly "0".
    /// </summary>
    public static readonly bool Enabled = Environment.GetEnvironmentVariable("BW_STORYBOT_HUMAN") != "0";
    private const float Radians = 0.0025f;

    private readonly Random _rng;

    // Spring state for the mouse, with the sub-pixel remainders carried between frames.
    private float _yawVelocity, _pitchVelocity;
    private float _yawCarry, _pitchCarry;
    private double _reactUntil;                 // Not before this, after a new target went up.
    private bool _wasAiming;

    // The damped spring that moves the mouse toward the aim.
    public const float YawFrequency = 9f;
    public const float PitchFrequency = 7f;
    public const float Damping = 0.72f;
    public const float YawMax = 7f, YawAcceleration = 60f;
    public const float PitchMax = 4f, PitchAcceleration = 40f;

    public BotHuman(int seed) => _rng = new(seed);

    public static int SeedFromEnvironment()
        => int.TryParse(Environment.GetEnvironmentVariable("BW_STORYBOT_SEED"), out var s) ? s : 20261009;

    public float Between(float a, float b) => a + (float)_rng.NextDouble() * (b - a);

    private float Gauss()
    {
        // Box-Muller transform. Taking 1 - NextDouble keeps u in (0, 1], so the log never sees
        // zero.
        double u = 1 - _rng.NextDouble(), v = _rng.NextDouble();
        return (float)(Math.Sqrt(-2 * Math.Log(u)) * Math.Cos(Math.Tau * v));
    }

    // --- mouse --------------------------------------------------------------------------------------------

    /// <summary>The mouse delta to apply this tick, in screen pixels. Yaw, +Y up (InputFrame / BotSteer).</summary>
    public Vector2 Look(double now, BotWant want, float dt)
    {
        if (!Enabled)
        {
            if (!want.Aiming) return Vector2.Zero;
            return BotSteer.Look(want.AimYaw, want.AimPitch, dt, 12f);
        }

        // dt is clamped to 1 to 50 ms, so a stalled frame cannot throw the spring far.
        float delta = Math.Clamp(dt, 0.001f, 0.05f);
        if (want.Aiming)
        {
            float yaw = want.AimYaw, pitch = want.AimPitch;
            bool aimChanged = MathF.Abs(yaw) > 0.3f || MathF.Abs(pitch) > 0.3f;
            // The reaction delay re-arms only after the aim has settled near zero. A new target
            // then waits 0.10 to 0.24 s, but only if the mouse has been still for over 0.3 s.
            if (MathF.Abs(yaw) < 0.15f && MathF.Abs(pitch) < 0.15f) _armed = true;
            if (_armed && aimChanged && now - _idleSince > 0.3)
            {
                _armed = false;
                _reactUntil = now + Between(0.10f, 0.24f);
            }
            // During the reaction delay the spring is driven toward zero error, so it slows down
            // rather than jumping to the new target.
            if (now < _reactUntil) { yaw = pitch = 0; }
            Spring(ref _yawVelocity, yaw, YawFrequency, YawAcceleration, YawMax, delta);
            Spring(ref _pitchVelocity, pitch, PitchFrequency, PitchAcceleration, PitchMax, delta);

            // Tremor: Gaussian around the aim point, sub-pixel, with no value that drifts.
            if (MathF.Abs(want.AimYaw) < 0.04f) _yawVelocity += Gauss() * 0.05f;
            if (MathF.Abs(want.AimPitch) < 0.04f) _pitchVelocity += Gauss() * 0.04f;
        }
        else
        {
            _yawVelocity *= MathF.Exp(-9 * delta);
            _pitchVelocity *= MathF.Exp(-9 * delta);
        }

        if (MathF.Abs(_yawVelocity) > 0.25f || MathF.Abs(_pitchVelocity) > 0.25f) _idleSince = now;
        _wasAiming = want.Aiming;

        return new Vector2(
            Pixels(_yawVelocity * delta, ref _yawCarry),
            Pixels(-_pitchVelocity * delta, ref _pitchCarry));    // Pixels grow downwards; pitch grows upward.
    }

    private static void Spring(ref float velocity, float error, float frequency, float acceleration, float most, float delta)
    {
        // Damped spring: stiffness is the frequency squared and the damping term is 2 * 0.72 *
        // frequency. Acceleration and speed are both capped.
        float a = frequency * frequency * error - 2 * Damping * frequency * velocity;
        a = Math.Clamp(a, -acceleration, acceleration);
        velocity = Math.Clamp(velocity + a * delta, -most, most);
    }

    // Whole pixels this frame, with the fraction kept for the next one.
    private static float Pixels(float radians, ref float carry)
    {
        // One pixel is 0.0025 rad, so 0.01 rad is 4 px. The rounding remainder carries over, so
        // small turns still add up.
        float raw = radians / Radians + carry, applied = MathF.Round(raw);
        carry = raw - applied;
        return applied;
    }

    // --- keys ---------------------------------------------------------------------------------------------

    /// <summary>
    /// Keys held this tick: forward, left and right. Starts after a short delay when the bot has stood for a
    /// while, and pauses briefly now and then on a long walk.
    /// </summary>
    public (bool Forward, bool Left, bool Right) Keys(double now, BotWant want, float dt)
    {
        bool f = want.Forward, l = want.Left, r = want.Right;
        if (!Enabled)
        {
            // With human mode off, hold forward while the direction of travel is roughly ahead.
            if (want.Moving)
            {
                bool throughGap = System.MathF.Abs(want.MoveYaw) < 0.6f;
                if (throughGap) f = true;
            }
            return (f, l, r);
        }

        if (want.Moving)
        {
            float off = System.MathF.Abs(want.MoveYaw);
            // Into a diagonal past 0.38 off the heading, back out under 0.3.
            if (_diagonal ? off < 0.3f : off > 0.38f) _diagonal = !_diagonal;
            // Beyond 1.75 rad off the heading, no key is held, and the diagonal state resets.
            bool closing = off < 1.75f;
            if (closing) f = true;
            if (closing && _diagonal)
            {
                // W+A / W+D paths: hold forward and strafe toward the offset.
                if (want.MoveYaw > 0) r = true; else l = true;
            }
            else if (!closing)
                _diagonal = false;

            bool walking = f || l || r;
            if (walking && !_wasMoving)
            {
                if (!_starting)
                {
                    _starting = true;
                    // The start delay only applies after standing still for more than half a
                    // second. Short stops resume at once.
                    _startAt = now - _stoppedAt > 0.5 ? now + Between(0.05f, 0.2f) : now;
                    _walkingSince = _walkingSince < 0 ? now : _walkingSince;
                }
                if (now < _startAt) { f = l = r = false; walking = false; }
                else _starting = false;
            }
            else if (!walking) _starting = false;

            // No pause is taken while the left button is held. Each pause lasts 0.2 to 0.5 s, and
            // the next one comes 30 to 80 s later.
            if (walking && !want.Lmb && _walkingSince >= 0 && now - _walkingSince > _nextPauseAfter && now >= _pauseUntil)
            {
                _pauseUntil = now + Between(0.2f, 0.5f);
                _nextPauseAfter = Between(30f, 80f);
                _walkingSince = now;
            }
            if (now < _pauseUntil) { f = l = r = false; walking = false; }

            if (_wasMoving && !walking) _stoppedAt = now;
            _wasMoving = walking;
            // Standing still for over a second restarts the walk timer used for pauses.
            if (!walking && now - _stoppedAt > 1.0) _walkingSince = -1;
        }
        else
        {
            if (_wasMoving) _stoppedAt = now;
            _wasMoving = false;
            _diagonal = false;
            _walkingSince = -1;
        }

        return (f, l, r);
    }

    // --- the two kinds of click ---------------------------------------------------------------------------

    // A click the menu and the fields hear is a tap, a few frames long so the UI registers it.
    public int TapFrames() => Enabled ? 3 + _rng.Next(0, 5) : 1;

    private bool _armed = true, _diagonal;
    private bool _starting;
    private double _stoppedAt;
    private double _walkingSince = -1;
    private double _startAt;
    private double _pauseUntil;
    private double _nextPauseAfter = 40;
    private bool _wasMoving;
    private double _idleSince;

    // --- cursor -------------------------------------------------------------------------------------------

    /// <summary>
    /// The steps that carry the cursor from one screen point to another, each with the seconds to wait
    /// before it. Eased in and out, bowed a little to one side, with a slight jitter, and overshooting the
    /// target once on a long move. The last step is always the target itself.
    /// </summary>
    public List<(double Delay, Vector2 At)> MousePath(Vector2 from, Vector2 to)
    {
        var path = new List<(double Delay, Vector2 At)>();
        float distance = Vector2.Distance(from, to);
        if (!Enabled || distance < 4f)
        {
            path.Add((0, to));
            return path;
        }

        float duration = 0.14f + distance * 0.00045f + Between(0f, 0.08f);
        // Steps are about 30 ms apart, with at least 4. For example, a 400 px move takes roughly
        // 0.32 to 0.40 s, which is 11 to 13 steps.
        int steps = Math.Max(4, (int)MathF.Round(duration / 0.03f));
        Vector2 along = (to - from) / distance;
        Vector2 across = new(-along.Y, along.X);
        float bow = Between(-0.035f, 0.035f) * distance;
        bool overshoot = distance > 260f;
        Vector2 past = to + along * Between(5f, 11f);
        for (int k = 1; k <= steps; k++)
        {
            float t = (float)k / steps;
            // Smoothstep easing: slow at both ends, with t = 0.5 giving 0.5.
            float eased = t * t * (3 - 2 * t);
            // Only the second-to-last step aims past the target, by 5 to 11 px. The final step
            // then lands exactly on it.
            Vector2 aim = overshoot && k == steps - 1 ? past : to;
            Vector2 at = k == steps
                ? to
                : Vector2.Lerp(from, aim, eased) + across * (bow * MathF.Sin(MathF.PI * t)) + new Vector2(Gauss(), Gauss()) * 0.7f;
            path.Add((duration / steps, at));
        }
        return path;
    }

    public double Dwell()
        => Enabled ? Between(0.06f, 0.18f) : 0.05;

    // How long a click stays down.
    public double ClickHold()
        => Enabled ? Between(0.05f, 0.11f) : 0.08;
}
