using System;
using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The world boss fight's two bars: the gunship's hull and the guns' heat.
/// The hull bar turns amber below half and red below a quarter.
/// </summary>
public static class WorldBossGauges
{
    /// <summary>
    /// Width sets the box's size and its offset from the flight panel's right edge, so changing it
    /// keeps the two right edges lined up.
    /// </summary>
    public const float Width = 290f;
    public const float Height = 132f;

    /// <summary>
    /// One box, so the draw and any hit-test agree.
    /// Placed under the flight panel with the right edges together.
    /// </summary>
    public static (float X, float Y, float W, float H) Rect(int width, int height)
    {
        var (fX, fY, fW, fH) = Hud.FlightPanelRect(width, height);
        float x = fX + fW - Width;
        // The three offsets put the box 29 pixels below the flight panel's bottom edge.
        float y = fY + fH + 6f + 7f + 16f;
        return (x, y, Width, Height);
    }

    public static void Draw(UiRenderer ui, int width, int height,
                            float hull, float heat, bool overheated, bool blink)
    {
        var (x, y, w, _) = Rect(width, height);
        // Clamping keeps the fill inside the frame. The colour test uses the clamped value, so
        // exactly 0.5 is amber and exactly 0.25 is red.
        hull = Math.Clamp(hull, 0, 1);

        var green = new Vector4(0.45f, 0.85f, 0.45f, 1);
        var amber = new Vector4(0.95f, 0.75f, 0.30f, 1);
        var red = new Vector4(0.95f, 0.30f, 0.25f, 1);
        var hullColour = hull > 0.5f ? green : hull > 0.25f ? amber : red;

        ui.Text(x, y, 2, Widgets.White, "GUNSHIP");
        ui.Rect(x, y + 22, w, 14, Widgets.Fade(Widgets.Shade, 0.82f));
        // The fill is inset 2 pixels on each side, so a full hull is w - 4 = 286 pixels wide.
        ui.Rect(x + 2, y + 24, (w - 4) * hull, 10, hullColour);
        ui.RectOutline(x, y + 22, w, 14, 1, Widgets.Border);

        // The heat fill flashes white only while the guns are overheated and the blink phase is
        // on.
        bool hot = overheated && blink;
        ui.Text(x, y + 48, 2, overheated ? new Vector4(1f, 0.4f, 0.25f, 1) : Widgets.White,
            overheated ? "GUNS OVERHEATED" : "GUN HEAT");
        ui.Rect(x, y + 70, w, 10, Widgets.Fade(Widgets.Shade, 0.82f));
        // Heat is clamped here on its own. The overheated flag, not the heat value, picks the
        // label and the blink.
        ui.Rect(x + 2, y + 72, (w - 4) * Math.Clamp(heat, 0, 1), 6,
            hot ? Widgets.White : new Vector4(1f, 0.55f, 0.15f, 1));
        ui.RectOutline(x, y + 70, w, 10, 1, Widgets.Border);

        ui.Text(x, y + 92, 1, Widgets.Dim, "LEFT MOUSE FIRES - AIM BY FLYING");
        ui.Text(x, y + 102, 1, Widgets.Dim, "A D - SWING THE NOSE A LITTLE");
        ui.Text(x, y + 112, 1, Widgets.Dim, "SHIFT FASTER - CTRL SLOWER");
        ui.Text(x, y + 122, 1, Widgets.Dim, "HOLD ESC - SKIP TO THE ISLAND");
    }

    /// <summary>
    /// A ring with a dot at the guns' aim point, tinted red while the guns
    /// are overheated.
    /// </summary>
    public static void DrawSight(UiRenderer ui, float cx, float cy, bool overheated)
    {
        var colour = overheated
            ? new Vector4(1f, 0.4f, 0.25f, 0.9f) : new Vector4(1f, 0.9f, 0.6f, 0.9f);
        const int Segments = 16;
        const float Radius = 18f;
        // Sixteen straight chords stand in for the circle, each spanning Tau / 16, about 0.39
        // radians, at radius 18.
        for (int i = 0; i < Segments; ++i)
        {
            float a0 = i * MathF.Tau / Segments, a1 = (i + 1) * MathF.Tau / Segments;
            ui.Line(new Vector2(cx + MathF.Cos(a0) * Radius, cy + MathF.Sin(a0) * Radius),
                    new Vector2(cx + MathF.Cos(a1) * Radius, cy + MathF.Sin(a1) * Radius),
                    2f, colour);
        }
        ui.Rect(cx - 2, cy - 2, 4, 4, colour);
    }

    /// <summary>
    /// A faint cross at the middle of the screen - the point you steer towards.
    /// Deliberately lighter than the sight: this is a reference, that is a weapon.
    /// </summary>
    public static void DrawSteer(UiRenderer ui, int width, int height)
    {
        float cx = width * 0.5f, cy = height * 0.5f;
        var colour = new Vector4(1, 1, 1, 0.45f);
        // Each arm is 5 pixels long and starts 2 pixels from the centre, leaving a 4-pixel gap
        // where the sight's dot can show through.
        ui.Rect(cx - 7, cy - 1, 5, 2, colour);
        ui.Rect(cx + 2, cy - 1, 5, 2, colour);
        ui.Rect(cx - 1, cy - 7, 2, 5, colour);
        ui.Rect(cx - 1, cy + 2, 2, 5, colour);
    }
}
