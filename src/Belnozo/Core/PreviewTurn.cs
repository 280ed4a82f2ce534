using System;
using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The preview's spin. It turns on its own until it is dragged, and a reset
/// gives back the home pose and the idle turn.
/// </summary>
public sealed class PreviewTurn
{
    /// <summary>What the stage is tilted by before anyone has touched it.</summary>
    public const float StudioTilt = -0.35f;

    /// <summary>Radians of the turn table for a pixel of drag.</summary>
    public const float YawPerPixel = 0.012f;

    /// <summary>Radians of tilt for a pixel of drag downwards.</summary>
    public const float TiltPerPixel = 0.01f;

    /// <summary>How far the stage may lean either way, in radians.</summary>
    public const float TiltLimit = 1.35f;

    /// <summary>Pixels of drag that turn a press into a pan.</summary>
    public const float DragThreshold = 3f;

    /// <summary>Turn rate in radians per second.</summary>
    private readonly float _rate;

    /// <summary>The pose the stage returns to, within limits.</summary>
    private readonly float _homeTilt;

    /// <summary>How far this stage leans over, see <see cref="TiltLimit"/>.</summary>
    private readonly float _tiltLimit;

    private (float X, float Y, float W, float H) _hole;
    private bool _held;
    private bool _moved;
    private bool _taken;
    private Vector2 _from;

    public PreviewTurn(float rate, float homeTilt, float tiltLimit = TiltLimit)
    {
        _rate = rate;
        // A negative limit would give Clamp a minimum above its maximum, which throws; zero locks
        // the tilt flat.
        _tiltLimit = MathF.Max(0f, tiltLimit);
        // The home pose is kept inside the limit, so a reset never leaves the stage beyond what a
        // drag could reach.
        _homeTilt = Math.Clamp(homeTilt, -_tiltLimit, _tiltLimit);
        Tilt = _homeTilt;
    }

    public float Spin { get; private set; }

    /// <summary>Forward/back, part of the pose.</summary>
    public float Tilt { get; private set; }

    public bool Held { get => _held; }

    /// <summary>That the stage has been dragged, so the idle turn stays off until a reset.</summary>
    public bool Taken { get => _taken; }

    public void SetHole(float x, float y, float w, float h) => _hole = (x, y, w, h);

    /// <summary>
    /// Edges count as inside; with an unset hole only the point (0,0) hits.
    /// </summary>
    public bool InHole(Vector2 p) =>
        p.X >= _hole.X && p.X <= _hole.X + _hole.W && p.Y >= _hole.Y && p.Y <= _hole.Y + _hole.H;

    /// <summary>The idle turn, run by whoever owns the loop. Stops while it is held or once it has been dragged.</summary>
    public void Tick(float dt)
    {
        if (!_held && !_taken)
            Spin += dt * _rate;
    }

    /// <summary>Grab the stage where you press it, but only inside the hole.</summary>
    public bool TryGrab(Vector2 position)
    {
        if (!InHole(position))
            return false;

        _held = true;
        _moved = false;
        _from = position;
        return true;
    }

    /// <summary>
    /// One frame of the hand: the turn table follows it and the pose follows
    /// what it did up and down.
    /// </summary>
    public void Drag(Vector2 position)
    {
        if (!_held)
            return;

        var delta = position - _from;
        // The anchor moves every frame, so each delta is only the motion since the last call, not
        // since the grab.
        _from = position;

        // A press counts as a pan only once one frame moves more than 3 pixels, summed over both
        // axes; a 2+1 pixel jitter keeps the idle turn running.
        if (MathF.Abs(delta.X) + MathF.Abs(delta.Y) > DragThreshold)
        {
            _moved = true;
            _taken = true;
        }

        // The turn follows the drag even below the threshold; small moves still turn it, they just
        // do not stop the idle turn.
        Spin += delta.X * YawPerPixel;
        // Clamped each frame, so dragging far past the limit and back starts leaning again at once
        // instead of first undoing the overshoot.
        Tilt = Math.Clamp(Tilt + delta.Y * TiltPerPixel, -_tiltLimit, _tiltLimit);
    }

    /// <summary>
    /// Let go. True only when the grab was a pan: a press and a release with no
    /// drag between them changes nothing.
    /// </summary>
    public bool Release()
    {
        // Computed before clearing the hold, so a release without a grab returns false.
        var pan = _held && _moved;
        _held = false;
        return pan;
    }

    /// <summary>Back to home: the spin and the pose, and the idle turn starts again.</summary>
    public void Reset()
    {
        Spin = 0f;
        Tilt = _homeTilt;
        _held = false;
        _moved = false;
        _taken = false;
    }

    /// <summary>The reset control, shown only once the stage has been dragged.</summary>
    public void DrawReset(Widgets w, Action<float, float, float, float, Action> hot, float x, float y, float width, float height)
    {
        Gm.Button(w, hot, x, y, width, height, "RESET SPIN", Reset, null, _taken);
    }
}
