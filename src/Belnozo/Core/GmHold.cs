using System;
using System.Diagnostics;
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// Hold to act, for the few half-things the studio holds open that one tap fires too easily. A
/// control draws its ring as it is held and runs its action when the hold completes, rather than tapping.
/// The pointer's position is where it went down rather than where it is now.
/// </summary>
public static class GmHold
{
    /// <summary>Seconds a control takes to warm up: long enough to read as deliberate next to a tap, short enough
    /// that a PoI's one button is not work.</summary>
    public const float Seconds = 0.7f;

    private static bool _down;
    private static Vector2 _at;
    private static string? _on;
    private static long _since;
    private static bool _fired;
    private static Action? _pending;

    /// <summary>Arms every control for the pointer that went down at the given full coordinate.</summary>
    public static void PointerDown(Vector2 position)
    {
        _down = true;
        _at = position;
        _on = null;
        _fired = false;
    }

    /// <summary>
    /// Fires whatever a control handed over while the pointer was still down. The drawing asks and the
    /// owner acts: a control never walks the scene under its own feet.
    /// </summary>
    public static void Flush()
    {
        // Clearing the slot before invoking lets the action queue a new one without it being
        // wiped.
        Action? pending = _pending;
        _pending = null;
        pending?.Invoke();
    }

    /// <summary>
    /// What one control shows of the warm-up, from 0 to 1. The control whose area holds the pointer's down
    /// position claims the hold while it warms, and lets go of it once the pointer is no longer over it.
    /// </summary>
    public static float Progress(string id, float x, float y, float w, float h, Action action)
    {
        // The test uses the down position, not the current one, and both edges count as inside.
        bool inside = _down && _at.X >= x && _at.X <= x + w && _at.Y >= y && _at.Y <= y + h;
        if (!inside)
        {
            if (_on == id)
                _on = null;
            return 0f;
        }

        if (_on != id)
        {
            // Once one control has fired, no other control may claim the rest of this press.
            if (_fired)
                return 0f;
            _on = id;
            // The warm-up clock restarts whenever a different control claims the hold.
            _since = Stopwatch.GetTimestamp();
        }

        // Ticks are turned to seconds, then divided by Seconds, so 0.35 s held gives 0.5.
        float progress = (float)((double)(Stopwatch.GetTimestamp() - _since) / Stopwatch.Frequency) / Seconds;
        if (progress < 1f)
            return progress;

        // Only the first completed frame queues the action and clicks; later frames just show a
        // full ring.
        if (!_fired)
        {
            _fired = true;
            // The action waits for Flush, so a second completion before Flush replaces it.
            _pending = action;
            Sfx.Play("ui_click", AudioTuning.Current.UiVolume, 1f);
        }
        return 1f;
    }

    /// <summary>
    /// The pointer's verdict: whether what just went up was warmed up, which is what stops a tap from landing
    /// on whatever the pointer travelled over between going down and being let go.
    /// </summary>
    public static bool PointerUp()
    {
        // Read before the reset, which clears every field except any pending action.
        bool fired = _fired;
        _down = false;
        _on = null;
        _fired = false;
        return fired;
    }
}
