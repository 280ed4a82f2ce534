using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// A lesson card: the move itself, and the mouse it starts with drawn with its own button lit. The body never
/// says which button the move belongs to in words - the picture does, and the word is still on the card for
/// anyone who has not met a mouse before. While the card is up the fight behind it is paused, and the rest of
/// the scene is darkened a row at a time.
/// </summary>
public sealed class LessonCard
{
    private const float FadeIn = 0.22f;
    /// <summary>Where the card's centre sits by default, as a share of the screen height.</summary>
    public const float CardHeight = 0.2f;

    private MoveLesson? _lesson;
    private float _age;
    private bool _held = true;

    /// <summary>What is on the card, or null when it is not showing.</summary>
    public MoveLesson? Showing => _lesson;

    /// <summary>True only while a card is shown and holding the fight behind it.</summary>
    public bool Held => _lesson != null && _held;

    /// <param name="held">False puts a lesson up without pausing: the fight keeps moving while it plays out.</param>
    public void Show(MoveLesson lesson, bool held = true)
    {
        _lesson = lesson;
        _age = 0f;
        _held = held;
    }

    /// <summary>
    /// Only the lesson is dropped; Held turns false because it also requires a lesson, and the next
    /// Show resets age and hold.
    /// </summary>
    public void Clear() => _lesson = null;

    public void Update(float dt)
    {
        // Negative steps are ignored, so the fade only moves forward.
        if (_lesson != null) _age += MathF.Max(0f, dt);
    }

    public void Draw(UiRenderer ui, int width, int height) => Draw(ui, width, height, height * CardHeight, width * 0.5f);

    /// <summary>Painted within whatever rectangle the game has left over - <see cref="CardHeight"/> is where the default puts it.</summary>
    public void Draw(UiRenderer ui, int width, int height, float centreY, float centreX)
    {
        if (_lesson is not { } lesson) return;
        // Fade progress from 0 to 1, reaching full after 0.22 seconds of shown time.
        var t = Math.Clamp(_age / FadeIn, 0f, 1f);

        // Darken a row at a time, bleeding in from above and below and dying towards the middle: the fight is
        // still visible through it, which is the point - it is paused, not hidden.
        const int rows = 55;
        var shown = t;
        // An unheld card skips the darkening entirely, so the running fight stays fully visible.
        for (var i = 0; i < rows && _held; i++)
        {
            // The 55 bands of 4 px cover 220 px from each edge, and edge falls from about 0.99 at
            // the first band to about 0.01 at the last. Squaring it makes the darkening fade out
            // quickly towards the middle.
            var edge = 1f - (i + 0.5f) * 4f / 220f;
            var a = new Vector4(0f, 0f, 0f, 0.42f * edge * edge * shown);
            ui.Rect(0f, i * 4, width, 4f, a);
            // The same band mirrored up from the bottom edge.
            ui.Rect(0f, height - (i + 1) * 4, width, 4f, a);
        }

        float w = 560f, h = 156f;
        // The card drops 12 px into place as it fades in, landing where centreY puts it once t
        // reaches 1.
        float x = centreX - w * 0.5f, y = centreY - h * 0.5f - (1f - t) * 12f;
        ui.Rect(x, y, w, h, Widgets.Fade(Widgets.Panel, 0.9f * t));
        ui.RectOutline(x, y, w, h, 1f, Widgets.Fade(Widgets.Legend, t));
        ui.Rect(x, y, w, 3f, Widgets.Fade(Widgets.Legend, t));

        float mouseX = x + 36f, mouseY = y + 34f;
        float after;
        if (lesson.Keys is { Count: > 0 } keys)
        {
            // The key row sits lower than the mouse so the caps line up with the title's baseline
            // area.
            var keysWide = DrawKeys(ui, x + 22f, y + 56f, keys, t, _age);
            if (lesson.Button == LessonButton.Keys)
                after = x + MathF.Max(128f, 22f + keysWide + 36f);
            else
            {
                // A combination paired with a mouse press takes the mouse it shows beside it.
                var gap = x + 22f + keysWide;
                // An arrow between the keys and the mouse, reading "then press".
                ui.TextCentred(gap + 14f, y + 70f, 2, Widgets.Fade(Widgets.Dim, t), ">");
                DrawMouse(ui, gap + 30f, y + 40f, 50f, 78f, lesson.Button, t, _age);
                // Text starts past the 50 px mouse with a 26 px gap.
                after = gap + 30f + 50f + 26f;
            }
        }
        else
        {
            DrawMouse(ui, mouseX, mouseY, 62f, 96f, lesson.Button, t, _age);
            after = x + 128f;
        }
        // Whatever width is left after the picture, less a 24 px right margin, bounds both text
        // lines.
        var textW = w - (after - x) - 24f;

        ui.TextShadowed(after, y + 30f, 5, Widgets.Fade(Widgets.White, t), lesson.Title);
        ui.Text(after, y + 86f, 1, Widgets.Fade(Widgets.Dim, t), Widgets.Fit(lesson.Line, textW, 1, 1).Item2);

        // The word for the button the mouse now shows - its own line, kept apart from the line above it. It beats
        // from where it starts, so it does not read as part of the sentence it sits next to.
        var beat = 0.78f + 0.22f * MathF.Cos(_age * MathF.Tau * 0.9f);
        // The carry line is shrunk from scale 2 if it does not fit textW, and the fitted text is
        // drawn instead of the original.
        var (carryScale, carry) = Widgets.Fit(lesson.Carry, textW, 2, 1);
        ui.TextShadowed(after, y + 116f, carryScale, Widgets.Fade(Widgets.Legend, t * beat), carry);
    }

    /// <summary>Keys a lesson is won with - "S" "+" "CTRL" reads as one combination, and each key has to be found.</summary>
    internal static float DrawKeys(UiRenderer ui, float x, float y, IReadOnlyList<string> keys, float alpha, float age)
    {
        // The key fill pulses between 0.1 and 1.0 at 1.3 beats a second, faster than the carry
        // line.
        var beat = 0.55f + 0.45f * MathF.Cos(age * MathF.Tau * 1.3f);
        var white = Widgets.Fade(Widgets.White, 0.85f * alpha);
        var inside = Widgets.Fade(Widgets.Legend, (0.3f + 0.35f * beat) * alpha);
        var at = x;
        for (var i = 0; i < keys.Count; i++)
        {
            if (i > 0)
            {
                ui.TextCentred(at + 8f + 6f, y + 22f - 7f, 2, Widgets.Fade(Widgets.Dim, alpha), "+");
                // Room for the plus sign before the next cap.
                at += 28f;
            }
            // Caps are at least 44 px wide, so a single letter still reads as a square key.
            var kw = MathF.Max(44f, BitmapFont.Measure(keys[i], 2) + 20f);
            ui.Rect(at, y, kw, 44f, inside);
            ui.RectOutline(at, y, kw, 44f, 2f, white);
            ui.Rect(at + 2f, y + 44f - 7f, kw - 4f, 5f, Widgets.Fade(Widgets.White, 0.2f * alpha));
            ui.TextCentred(at + kw * 0.5f, y + 22f - 9f, 2, Widgets.Fade(Widgets.White, alpha), keys[i]);
            at += kw;
        }
        // Total width drawn, which the caller uses to place what follows.
        return at - x;
    }

    /// <summary>
    /// The top half of a mouse: a rounded-looking body, two buttons split by a centre line, and the lit one
    /// lit. Left is drawn left of the centre, right is drawn right, so the card is already a diagram of the
    /// word it is about to put on the screen.
    /// </summary>
    internal static void DrawMouse(UiRenderer ui, float x, float y, float w, float h, LessonButton lit, float alpha, float age)
    {
        var white = Widgets.Fade(Widgets.White, 0.85f * alpha);
        var darkWhite = Widgets.Fade(Widgets.Dim, alpha);
        // The buttons take the top 42% of the mouse's height.
        var top = h * 0.42f;
        const float th = 3f;

        // Outline, with the corners knocked off so it does not read as a square.
        ui.Rect(x + 6f, y, w - 12f, th, white);
        ui.Rect(x + 6f, y + h - th, w - 12f, th, white);
        ui.Rect(x, y + 6f, th, h - 12f, white);
        ui.Rect(x + w - th, y + 6f, th, h - 12f, white);
        // Short diagonals bridge each gap left by the 6 px inset of the straight edges.
        ui.Line(new Vector2(x + 1f, y + 7f), new Vector2(x + 7f, y + 1f), th, white);
        ui.Line(new Vector2(x + w - 7f, y + 1f), new Vector2(x + w - 1f, y + 7f), th, white);
        ui.Line(new Vector2(x + 1f, y + h - 7f), new Vector2(x + 7f, y + h - 1f), th, white);
        ui.Line(new Vector2(x + w - 7f, y + h - 1f), new Vector2(x + w - 1f, y + h - 7f), th, white);

        // Centre line of the top half, and the dividing line under the buttons.
        ui.Rect(x + w * 0.5f - th * 0.5f, y, th, top, white);
        ui.Rect(x, y + top, w, th, white);

        // The button that is wanted, filled in. It beats - the whole card does - so it cannot be mistaken for
        // a finished picture.
        var beat = 0.55f + 0.45f * MathF.Cos(age * MathF.Tau * 1.3f);
        var inside = Widgets.Fade(Widgets.Legend, (0.55f + 0.4f * beat) * alpha);
        var half = w * 0.5f - th * 1.5f;
        // Left fills from just inside the outline; any other button fills from just right of the
        // centre line.
        var left = lit == LessonButton.Left ? x + th + 1f : x + w * 0.5f + th * 0.5f;
        ui.Rect(left, y + th + 1f, half - 1f, top - th - 2f, inside);

        // The dot at the middle of the top half, so the two buttons are not just halves of one box.
        ui.Rect(x + w * 0.5f - 3f, y + top * 0.28f, 6f, top * 0.4f, darkWhite);
    }
}
