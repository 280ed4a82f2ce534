using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core.Intro;

/// <summary>
/// A cutscene: a held shot with letterbox bars, optional washes and flashes over the
/// whole screen, a caption in the middle, and a line being spoken at the bottom.
///
/// The bars come in while the scene runs and go away when it closes; only once they are
/// gone is the scene over.
/// </summary>
public sealed class Cutscene
{
    public Cutscene(string name) => Name = name;
    public string Name { get; }

    /// <summary>Seconds the scene has existed, in world time.</summary>
    public float Clock { get; set; }

    /// <summary>Seconds in wall-clock time: what the bars run on, so they come in and go
    /// away at the same pace whatever speed the world is running at.</summary>
    public float Real { get; set; }

    public CameraPose? Pose { get; set; }
    public Vector3? Subject { get; set; }

    /// <summary>What is being said right now. Null on a silent shot: the bars still
    /// come in.</summary>
    public StoryTalk? Talk { get; set; }

    float bars;

    public float Bars => bars;

    public float Black { get; set; }
    public float Squeeze { get; set; }
    public string? Caption { get; set; }
    public float CaptionAlpha { get; set; }
    public bool Closing { get; private set; }
    /// <summary>
    /// Closing alone is not the end; the scene lasts until the bars have fully gone.
    /// </summary>
    public bool Gone => Closing && bars <= 0f;

    public void Update(float worldDt, float realDt)
    {
        // Negative steps are clamped away, so neither clock ever runs backwards.
        Clock += MathF.Max(0f, worldDt);
        Real += MathF.Max(0f, realDt);
        // With BarSeconds 0.35 at 60 fps, each frame moves the bars by about 0.048, so they travel
        // fully in about 21 frames.
        var step = MathF.Max(0f, realDt) / BarSeconds;
        bars = Closing ? MathF.Max(0f, bars - step) : MathF.Min(1f, bars + step);
        Talk?.Update(realDt);
    }

    /// <summary>The way out is the way in, said the other way round: the line goes, the
    /// bars come away, and only once they are gone is the scene over.</summary>
    public void Close()
    {
        Closing = true;
        // Dropping the line also lets the bottom bar shrink back from the text box's height to the
        // letterbox share as it goes.
        Talk = null;
    }

    /// <summary>One key press, handed to the line being spoken. Nothing once the scene
    /// is closing or when nobody is talking.</summary>
    public bool Press()
    {
        // A press during closing is reported as unused.
        if (Closing) return false;
        return Talk is { } talk && talk.Press();
    }

    /// <summary>Whether a line is on screen and not yet over.</summary>
    public bool Listening => !Closing && Talk is { Over: false };

    public Vector4 Wash { get; set; }
    public float White { get; set; }
    public float Red { get; set; }

    /// <summary>Draws the scene's overlays, caption, bars and spoken line. Squeeze is
    /// 0..1: above zero the bars are pulled towards the middle of the screen and the
    /// spoken line is not drawn.</summary>
    public void Draw(UiRenderer ui, int width, int height, float letterboxShare)
    {
        var BlackV = new Vector4(0, 0, 0, 1);
        if (Wash.W > 0f)
        {
            // One flat wash, then thin strips along the top and bottom edges whose
            // darkness fades towards the middle of the screen.
            ui.Rect(0, 0, width, height, Wash);
            // The edge strips reach full strength once the wash alpha is 1/3 or more.
            var edge = Math.Clamp(Wash.W * 3f, 0f, 1f);
            const int Rings = 60;
            const float StripHeight = 4f;
            for (var i = 0; i < Rings; i++)
            {
                // Sixty 4px strips cover 240px at each edge. u falls from about 0.99 at the edge
                // to about 0.008 innermost, and the squared alpha fades faster than linearly.
                var u = 1f - (i + 0.5f) * StripHeight / 240f;
                var ring = new Vector4(0.1f, 0.06f, 0.02f, 0.5f * u * u * edge);
                ui.Rect(0, i * StripHeight, width, StripHeight, ring);
                ui.Rect(0, height - (i + 1) * StripHeight, width, StripHeight, ring);
            }
        }
        if (Black > 0f) ui.Rect(0, 0, width, height, BlackV with { W = Math.Clamp(Black, 0f, 1f) });
        if (White > 0f) ui.Rect(0, 0, width, height, new Vector4(1, 1, 1, Math.Clamp(White, 0f, 1f)));

        // A red flash over the whole screen, drawn behind the caption.
        if (Red > 0f)
            ui.Rect(0, 0, width, height, new Vector4(0.85f, 0.06f, 0.02f, Math.Clamp(Red, 0f, 1f)));

        // Centred, a little above the middle of the screen, clear of the lines being
        // spoken at the bottom and of the HUD at the top.
        if (!string.IsNullOrEmpty(Caption) && CaptionAlpha > 0f)
        {
            const int TitleScale = 3;
            var x = width * 0.5f - BitmapFont.Measure(Caption, TitleScale) * 0.5f;
            ui.TextShadowed(x, height * 0.46f, TitleScale,
                Widgets.Fade(Widgets.White, Math.Clamp(CaptionAlpha, 0f, 1f)), Caption);
        }

        // Smoothstep, so the bars ease in and out instead of popping.
        var curve = Bars * Bars * (3f - 2f * Bars);
        if (curve <= 0f) return;
        var top = height * letterboxShare * curve;
        // A presented line wants more room than the letterbox alone leaves, or the text
        // box sits on the bars. 206px is the box's own height and margins.
        var bottom = (Talk == null ? height * letterboxShare : MathF.Max(height * letterboxShare, 206f)) * curve;
        (top, bottom) = Squeezed(top, bottom, height, Squeeze);
        ui.Rect(0, 0, width, top, BlackV);
        ui.Rect(0, height - bottom, width, bottom, BlackV);
        // While squeezed, the bars can cover the text box, so no line is drawn.
        if (Squeeze <= 0f)
            Talk?.Draw(ui, width, height - bottom, curve, Real);
    }

    public const float SqueezeStrip = 0.24f;

    /// <summary>(top, bottom) bars, pulled towards the middle by <paramref name="squeeze"/>:
    /// fully squeezed, the two bars leave only a strip of <see cref="SqueezeStrip"/> of the
    /// screen's height open in the middle.</summary>
    public static (float Top, float Bottom) Squeezed(float top, float bottom, float height, float squeeze)
    {
        var k = Math.Clamp(squeeze, 0f, 1f);
        if (k <= 0f) return (top, bottom);
        // Smoothstep again, so the squeeze also eases rather than moving linearly.
        k = k * k * (3f - 2f * k);
        // Each bar's target is 0.38 of the height, leaving 0.24 open: the SqueezeStrip. At 1000px
        // each bar ends at 380px.
        var target = height * 0.76f * 0.5f;
        return (top + (target - top) * k, bottom + (target - bottom) * k);
    }

    /// <summary>How long the bars take to come in or go away, in wall-clock seconds. Short
    /// against every beat they carry, long enough not to look like a switch.</summary>
    public const float BarSeconds = 0.35f;
}
