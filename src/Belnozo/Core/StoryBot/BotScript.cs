using System;
using System.Collections.Generic;

namespace Belnozo.Core.StoryBot;

/// <summary>
/// A fixed sequence of timed steps, run in the order they were added: each one
/// says how many seconds after the one before it to fire.
/// </summary>
internal sealed class BotScript
{
    readonly Queue<(double After, Action Step)> _steps = new();
    double _wait;

    public bool Busy => _steps.Count > 0;

    public void Add(double after, Action step)
    {
        // Only the first step's delay is set here. Each later step's delay is loaded when the one
        // before it fires.
        if (_steps.Count == 0) _wait = after;
        _steps.Enqueue((after, step));
    }

    public void Clear() => _steps.Clear();

    public void Tick(double dt)
    {
        if (_steps.Count == 0) return;
        _wait -= dt;
        if (_wait > 0) return;
        // At most one step fires per Tick, however large dt is.
        _steps.Dequeue().Step();
        // Floor of 0.001 s: a step added with zero or a negative delay still waits for the next
        // Tick instead of firing in the same one. For example, After = 0 gives _wait = 0.001, and
        // a 16 ms tick then fires it.
        if (_steps.Count > 0) _wait = Math.Max(_steps.Peek().After, 0.001);
    }
}
