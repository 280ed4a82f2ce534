using System.Numerics;

namespace Belnozo.Rendering;

using static Widgets;

/// <summary>
/// Everything she sees on the way in: the eyebrow, the name and the bar, drawn the
/// same for every wait -- the launch, and every settlement arrival while the world
/// is relit behind the plate.
///
/// The eyebrow names the place and never changes while she waits in it; the name
/// and the line under the bar are what change as the wait goes on.
/// </summary>
public static class LoadingScreen
{
    /// <summary>
    /// Lines the arrival's bar shows for its phases.
    /// </summary>
    public const string RiversLine = "CARVING THE RIVERS";
    public const string RoadLine = "FINDING THE ROAD";
    public const string GroundLine = "FINDING THE GROUND";

    /// <summary>Bar geometry, in pixels: a fixed band this far below the window's middle.</summary>
    public const float BarDrop = 44f;
    public const float BarWidth = 432f;
    public const float BarHeight = 4f;

    public const int NameScale = 6;
    /// <summary>
    /// Text scales are whole multiples of the bitmap font.
    /// </summary>
    const int EyebrowScale = 2;
    const int LineScale = 1;

    /// <summary>The name may run this share of the window's width before it is shrunk.</summary>
    const float NameRoom = 0.8f;

    /// <summary>
    /// One sweep of the glint across the bar takes this long; ShineWidth is the glint's width in
    /// pixels.
    /// </summary>
    const float ShineSeconds = 1.6f;
    const float ShineWidth = 56f;

    static readonly Vector3 EyebrowInk = new(0.62f, 0.67f, 0.76f);
    static readonly Vector3 CreditInk = new(0.55f, 0.6f, 0.7f);

    /// <summary>
    /// One frame of the screen: the shared plate at <paramref name="alpha"/> over
    /// whatever the window just drew, then the eyebrow, the name and the bar, all
    /// faded by the same alpha. <paramref name="done"/> is the share of the whole wait
    /// already finished: the fill's length and the figure beside the bar.
    /// </summary>
    /// <param name="eyebrow">The place, in capitals; constant for the whole wait.</param>
    /// <param name="doing">What is being done right now, in its own words.</param>
    /// <param name="seconds">Clock seconds, for the shine's sweep.</param>
    public static void Draw(Widgets w, int width, int height,
        string eyebrow, string name, string doing, float done, float alpha = 1f, double seconds = 0)
    {
        // A fully faded screen draws nothing, not even the plate.
        if (alpha <= 0f) return;
        alpha = MathF.Min(alpha, 1f);
        // Clamped so the fill can never run past the bar's end.
        done = Math.Clamp(done, 0f, 1f);
        w.Ui.Rect(0, 0, width, height, Core.MainMenu.PlateWith(alpha));

        var cx = width * 0.5f;
        var cy = height * 0.5f;
        w.Ui.TextCentred(cx, cy - BarDrop - 2f, EyebrowScale, Ink(EyebrowInk, alpha), eyebrow);

        // Fit shrinks the name toward LineScale until it fits within 80 per cent of the width.
        var (scale, text) = Fit(name, width * NameRoom, NameScale, LineScale);
        // A shrunk name moves down 7 px per step of scale lost, so it stays close to the bar.
        w.Ui.TextCentred(cx, cy - 12f + (NameScale - scale) * 7f, scale, Fade(White, alpha), text);

        var (barLeft, barTop, barWidth, barHeight) = Bar(width, height);
        w.Ui.Rect(barLeft, barTop, barWidth, barHeight, Ink(EyebrowInk, alpha * 0.18f));
        var filled = barWidth * done;
        w.Ui.Rect(barLeft, barTop, filled, barHeight, Fade(Accent, alpha));

        // A glint sweeps the bar, to show it is moving rather than frozen --
        // bright over the filled part, faint over the rest, and only while unfinished.
        if (done < 1f)
        {
            // The sweep starts one glint-width off the left edge and ends at the right, so it
            // slides in and out; start and end clip it to the bar.
            var sweep = (float)(seconds % ShineSeconds / ShineSeconds) * (barWidth + ShineWidth) - ShineWidth;
            var start = MathF.Max(0, sweep);
            var end = MathF.Min(barWidth, sweep + ShineWidth);

            // The glint is split where the fill ends: bright over the fill, faint over the empty
            // track.
            var endFilled = MathF.Min(end, filled);
            if (endFilled > start)
                w.Ui.Rect(barLeft + start, barTop, endFilled - start, barHeight,
                    new Vector4(1, 1, 1, 0.35f * alpha));

            var watchFrom = MathF.Max(start, filled);
            if (end > watchFrom)
                w.Ui.Rect(barLeft + watchFrom, barTop, end - watchFrom, barHeight,
                    Ink(EyebrowInk, 0.2f * alpha));
        }

        var lineY = cy + BarDrop + 18f;
        var line = Ink(CreditInk, alpha * 0.85f);
        w.Ui.Text(barLeft, lineY, LineScale, line, doing);
        // The figure is right-aligned to the bar's end by its measured width.
        var number = Percent(done);
        w.Ui.Text(barLeft + barWidth - BitmapFont.Measure(number, LineScale), lineY, LineScale, line, number);
    }

    /// <summary>The bar's rectangle, in pixels: left, top, width and height of a band below the middle that never moves.</summary>
    public static (float Left, float Top, float Width, float Height) Bar(int width, int height)
    {
        // The bar is centred by its fixed width; a window narrower than 432 px gives a negative
        // left.
        var left = (width - BarWidth) * 0.5f;
        var top = height * 0.5f + BarDrop;
        return (left, top, BarWidth, BarHeight);
    }

    /// <summary>The figure beside the bar: how much of the wait is over, floored, so 100% shows only when it is done.</summary>
    public static string Percent(float done) => $"{(int)MathF.Floor(Math.Clamp(done, 0f, 1f) * 100f)}%";

    static Vector4 Ink(Vector3 colour, float alpha) => new(colour.X, colour.Y, colour.Z, alpha);
}
