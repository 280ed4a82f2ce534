/*
 * Shows earned achievements one at a time, with queued ones waiting their turn. Each toast lasts
 * fade-in, hold and fade-out, 5.25 seconds in total, before the next one is dequeued. Show starts
 * a toast right away only when none is on screen. Update ages the current toast, and Draw renders
 * it faded by Alpha.
 */
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>A short queue for newly earned major milestones.</summary>
public sealed class AchievementToasts
{
    private const float FadeIn = 0.35f, Hold = 4.2f, FadeOut = 0.7f;
    private const float Width = 420f, Height = 78f, Margin = 32f, Top = 84f;
    private readonly Queue<(Achievement, AchievementReward)> _waiting = new();
    private (Achievement A, AchievementReward Reward)? _showing;
    private float _age;

    public string? Showing => _showing?.A.Name;
    public int Waiting => _waiting.Count;

    public void Show(Achievement achievement, AchievementReward reward)
    {
        _waiting.Enqueue((achievement, reward.Copy()));
        if (_showing is null) Next();
    }

    public void Clear()
    {
        _waiting.Clear();
        _showing = null;
        _age = 0f;
    }

    public void Update(float dt)
    {
        if (_showing is null) return;
        // Negative dt is ignored, so the age never runs backwards.
        _age += MathF.Max(0f, dt);
        if (_age >= FadeIn + Hold + FadeOut) Next();
    }

    private void Next()
    {
        _showing = _waiting.Count > 0 ? _waiting.Dequeue() : null;
        _age = 0f;
    }

    /// <summary>
    /// The smaller of the fade-in and fade-out ramps is used. At age 0.175 the fade-in ramp gives
    /// 0.5. At age 4.9, (5.25 - 4.9) / 0.7 also gives 0.5.
    /// </summary>
    private float Alpha => Math.Clamp(Math.Min(_age / FadeIn, (FadeIn + Hold + FadeOut - _age) / FadeOut), 0f, 1f);

    public void Draw(UiRenderer ui, int width)
    {
        if (_showing is not { } view) return;
        float a = Alpha;
        if (a <= 0f) return;
        // The toast starts 24 pixels to the right and slides left into place. It is fully in place
        // once the fade-in ends.
        float x = width - Margin - Width + (1f - MathF.Min(1f, _age / FadeIn)) * 24f, y = Top;
        ui.Rect(x, y, Width, Height, Widgets.Fade(Widgets.Panel, 0.94f * a));
        ui.RectOutline(x, y, Width, Height, 1, Widgets.Fade(Widgets.Legend, a));
        ui.Rect(x, y, 3, Height, Widgets.Fade(Widgets.Legend, a));
        Icons.Draw(ui, Icon.Trophy, x + 16, y + 17, 40, Widgets.Fade(Widgets.Legend, a),
            Widgets.Fade(Widgets.WarnText, a));
        float tx = x + 70, tw = Width - 84;
        ui.Text(tx, y + 12, 1, Widgets.Fade(Widgets.Legend, a), "ACHIEVEMENT EARNED");
        ui.TextShadowed(tx, y + 28, 2, Widgets.Fade(Widgets.White, a),
            Widgets.Fit(view.A.Name.ToUpperInvariant(), tw, 2, 2).Text);
        ui.Text(tx, y + 54, 1, Widgets.Fade(Widgets.GoodText, a),
            Widgets.Fit(view.Reward.Line(), tw, 1, 1).Text);
    }
}
