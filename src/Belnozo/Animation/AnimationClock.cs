using System;
using System.Collections.Generic;

namespace Belnozo.Animation;

/// <summary>
/// Plays one clip: keeps the time, reports which events an elapsed moment crosses, and
/// says when the clip is over.
///
/// Stopping clears the clip rather than holding zero for a frame.
/// </summary>
public sealed class AnimationClock
{
    int _nextEvent;
    float _fadeOutSeconds;
    float _fadeOutLeft;

    /// <summary>Which clip is playing, or null.</summary>
    public AnimationClip? Clip { get; private set; }

    /// <summary>Seconds into the clip.</summary>
    public float Elapsed { get; private set; }

    /// <summary>The most recent turn, -1 when none; reset whenever a clip starts or stops.</summary>
    public int LastTurn { get; set; } = -1;

    /// <summary>
    /// What the clip was started for, as a reference the owner compares later. Opaque to the
    /// clock: the owner reads the same reference back it wrote.
    /// </summary>
    public object? Target { get; set; }

    public bool IsPlaying => Clip != null;

    /// <summary>Whether the playing clip is this id.</summary>
    public bool Is(string id) => Clip is { } c && string.Equals(c.Id, id, StringComparison.Ordinal);

    /// <summary>Whether the playing clip moves the body rather than playing in place.</summary>
    public bool HoldsBody => Clip is { Move: not MoveKind.None };

    public bool Replaces => Clip is { Blend: BlendMode.Replace };

    /// <summary>Where the clip is through, 0 to 1.</summary>
    public float Progress => Clip is { } c ? Math.Clamp(Elapsed / c.Duration, 0, 1) : 0;

    public float Weight
    {
        get
        {
            if (Clip is not { } c)
            {
                return 0;
            }
            // Fraction of the fade-out ramp still left, eased by smoothstep. With no ramp running
            // this factor is 1.
            float outLeft = _fadeOutSeconds > 0 ? Smooth(_fadeOutLeft / _fadeOutSeconds) : 1;
            if (c.Fade <= 0)
            {
                return outLeft;
            }
            // Linear fade-in over c.Fade seconds. With Fade 0.2, at Elapsed 0.05 the weight is
            // 0.25.
            float inWeight = MathF.Min(1, Elapsed / c.Fade);
            if (c.Hold)
            {
                // A held clip has no fade-out tail, since it never ends on its own.
                return Math.Clamp(inWeight, 0, 1) * outLeft;
            }
            // The fade-in and fade-out envelopes overlap when Duration is under twice Fade; taking
            // the minimum caps the peak. With Duration 1 and Fade 0.2, at Elapsed 0.9 the weight
            // is 0.5.
            float outWeight = MathF.Min(1, (c.Duration - Elapsed) / c.Fade);
            return Math.Clamp(MathF.Min(inWeight, outWeight), 0, 1) * outLeft;
        }
    }

    /// <summary>Whether a clip is playing and its weight is ramping down.</summary>
    public bool FadingOut => Clip != null && _fadeOutSeconds > 0;

    /// <summary>
    /// Ramps the playing clip to nothing over <c>seconds</c> rather than stopping it at once.
    /// The ramp multiplies the clip's own envelope rather than replacing it: a clip still
    /// fading in should fade out from where it is, not step to full weight first. A ramp
    /// already under way is kept; zero or less stops the clip at once.
    /// </summary>
    public void FadeOut(float seconds)
    {
        if (Clip == null || _fadeOutSeconds > 0)
        {
            return;
        }
        // Written negated so that NaN also counts as "not positive" and stops the clip.
        if (!(seconds > 0))
        {
            Stop();
            return;
        }
        // Ramps the remaining weight from 1 down to 0; Tick counts _fadeOutLeft down.
        _fadeOutSeconds = _fadeOutLeft = seconds;
    }

    /// <summary>Smoothstep, so the fade-out eases at both ends.</summary>
    static float Smooth(float x)
    {
        x = Math.Clamp(x, 0f, 1f);
        return x * x * (3f - 2f * x);
    }

    /// <summary>
    /// What the playing clip contributes now; the default, inactive overlay when nothing plays.
    /// </summary>
    public AnimationOverlay Overlay => Clip switch
    {
        { } c => new AnimationOverlay(ClipSampler.Sample(c, Progress), Weight, c.Blend, Active: true, c.SinkMetres),
        _ => default
    };

    public void Start(AnimationClip clip, object? target = null)
    {
        Clip = clip;
        Elapsed = 0;
        _nextEvent = 0;
        Target = target;
        LastTurn = -1;
        // Clears any ramp left from an earlier clip, so a restart plays at its own envelope.
        _fadeOutSeconds = _fadeOutLeft = 0;
    }

    /// <summary>
    /// Moves the clip to <paramref name="elapsed"/> seconds. Events at or before the new time
    /// count as fired without being reported. A non-finite time seeks to the start, and the
    /// time is clamped into the clip.
    /// </summary>
    public void SeekTo(float elapsed)
    {
        if (Clip is not { } c)
        {
            return;
        }
        // Elapsed is clamped so that Progress stays within 0 to 1.
        Elapsed = Math.Clamp(float.IsFinite(elapsed) ? elapsed : 0, 0, c.Duration);
        // Rescans from the first event, so seeking backwards re-arms events past the new time.
        // This assumes Events are sorted by T.
        _nextEvent = 0;
        // Event T is a fraction of the clip. With T 0.5 and Duration 2, the event falls at 1
        // second.
        while (_nextEvent < c.Events.Length && c.Events[_nextEvent].T * c.Duration <= Elapsed)
        {
            _nextEvent++;
        }
    }

    public void Stop()
    {
        Clip = null;
        Elapsed = 0;
        _nextEvent = 0;
        Target = null;
        LastTurn = -1;
        _fadeOutSeconds = _fadeOutLeft = 0;
    }

    /// <summary>
    /// Advance by a fixed step. <paramref name="fired"/> gets the events whose moment falls
    /// at or before the new time and that had not fired yet; the caller decides what an
    /// event means, the clock only keeps track of having fired it.
    /// </summary>
    public void Tick(float dt, List<AnimEvent> fired)
    {
        if (Clip is not { } started)
        {
            return;
        }

        // A ramp downward that has reached nothing is over.
        if (_fadeOutSeconds > 0)
        {
            // The fade-out counts down before the clip's time advances, so the frame that ends the
            // ramp fires no events.
            _fadeOutLeft -= dt;
            if (_fadeOutLeft <= 0)
            {
                Stop();
                return;
            }
        }

        Elapsed += dt;
        // A single large dt can report several events at once. Events are taken in array order, so
        // they must be sorted by T.
        while (_nextEvent < started.Events.Length && started.Events[_nextEvent].T * started.Duration <= Elapsed)
        {
            fired.Add(started.Events[_nextEvent++]);
        }

        if (Elapsed < started.Duration)
        {
            return;
        }
        if (started.Hold)
        {
            // A held clip stays on its last frame.
            Elapsed = started.Duration;
            return;
        }
        Stop();
    }

    /// <summary>Whether the playing clip is inside the named window.</summary>
    public bool InWindow(string name) =>
        Clip?.Window(name) is { Until: { } until } window && Progress >= window.T && Progress <= until;

    /// <summary>Seconds until the named window of the playing clip closes, or 0.</summary>
    public float SecondsLeftInWindow(string name)
    {
        if (Clip is { } clip && clip.Window(name) is { Until: { } until })
        {
            // Window bounds are fractions of the clip. With Until 0.8, Progress 0.5 and Duration
            // 2, this returns 0.6 seconds.
            return MathF.Max(0, (until - Progress) * clip.Duration);
        }
        return 0;
    }
}
