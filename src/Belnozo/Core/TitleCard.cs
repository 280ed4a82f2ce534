using System;
using System.Numerics;

namespace Belnozo.Core;

/// <summary>
/// The caption naming the place the view is in. Entering a new place shows its name, fresh.
///
/// Fades in over a beat, holds, fades out.
/// </summary>
public sealed class TitleCard
{
    /// <summary>
    /// Phases run back to back: fully shown at 0.45 s, fading from 3.25 s, gone at 4.15 s.
    /// </summary>
    const float FadeIn = 0.45f;
    const float Hold = 2.8f;
    const float FadeOut = 0.9f;

    public string? Text { get; private set; }
    float _age;
    string? _inside;

    /// <summary>How legible the caption is right now, 0 to 1.</summary>
    public float Alpha => Text == null ? 0
        : Math.Clamp(Math.Min(_age / FadeIn, (FadeIn + Hold + FadeOut - _age) / FadeOut), 0, 1);

    /// <summary>Replaces whatever is showing with this caption, fresh. An empty text changes nothing.</summary>
    public void Show(string text)
    {
        if (text.Length == 0) return;
        Text = text;
        _age = 0;
    }

    /// <summary>Shows the name of a place on entering it, and ages the caption by <paramref name="dt"/> seconds.</summary>
    public void Update(string? here, float dt)
    {
        // A place re-announces only on a change, so staying inside never restarts the fade;
        // leaving to null keeps the caption fading out.
        if (here != null && here != _inside)
        {
            Text = here;
            _age = 0;
        }
        _inside = here;
        if (Text == null) return;
        _age += dt;
        // Clearing the text makes Alpha 0 and stops ageing until something new is shown.
        if (_age >= FadeIn + Hold + FadeOut) Text = null;
    }
}
