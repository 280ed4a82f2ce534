using System;

namespace Belnozo.Core;

/// <summary>
/// A floating message that fades after a few seconds (e.g. "Map saved to…").
/// </summary>
public sealed class TimedNotice
{
    public const float DefaultSeconds = 4f;

    string _text = "";
    float _timer;

    /// <summary>
    /// Both checks are needed, because Clear or an empty Show may leave one of them zero.
    /// </summary>
    public bool Showing => _timer > 0f && _text.Length > 0;
    public string Text => Showing ? _text : "";

    /// <summary>1 for most of the duration, fading to 0 over the last second.</summary>
    public float Alpha => Math.Clamp(_timer, 0f, 1f);

    public void Show(string message, float seconds = DefaultSeconds)
    {
        _text = message ?? "";
        // An empty or null message leaves the timer at 0. Negative seconds clamp to 0, so nothing
        // is shown.
        _timer = _text.Length > 0 ? MathF.Max(0f, seconds) : 0f;
    }

    public void Clear()
    {
        _text = "";
        _timer = 0f;
    }

    /// <summary>
    /// Negative dt is ignored so the timer never rises, and it stops at 0. For example, 0.5 left
    /// minus a 0.7 frame gives 0.
    /// </summary>
    public void Tick(float dt) => _timer = MathF.Max(0f, _timer - MathF.Max(0f, dt));
}
