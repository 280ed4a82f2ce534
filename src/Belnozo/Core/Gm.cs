using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>The shared geometry and drawing of the GM tool screens, top-left 0,0;
/// the positions come from the GmTools layout.</summary>
internal static class Gm
{
    public const float TabWidth = 145;
    public const float HeadHeight = 16;
    public const float BarHeight = 24;
    public const float ActionHeight = 24;
    public const float LibraryWidth = 420;
    public const float ListRowWidth = 410;   // a library's pick, beside its scrollbar
    public const float RailWidth = 56;       // the icon column every tool shares
    public const float RailButton = 40;
    public const float RailGap = 6;
    public const float FormWidth = 408;      // the fixed controls column
    public const float FormRowWidth = 398;
    public const float Inset = 16;
    public const float ColumnGap = 24;

    /// <summary>
    /// These forward to the GmTools layout, so GmTools.Layout must run for the current size before
    /// any drawing reads them.
    /// </summary>
    public static float TabY => 0;
    public static float TabHeight => RailButton;
    public static float PanelX => GmTools.PanelX;
    public static float PanelY => GmTools.PanelY;
    public static float PanelHeight => GmTools.PanelH;
    public static float HeadY => GmTools.HeadY;
    public static float BodyY => GmTools.RailY;
    public static float BodyHeight => GmTools.RailH;
    public static float BodyBottom => GmTools.RailY + GmTools.RailH;
    public static float ActionY => GmTools.FootY;
    public static float LibraryX => GmTools.LibX;
    public static float ListY => GmTools.ListY;
    public static float ListHeight => GmTools.ListH;
    public static float RailX => GmTools.RailX;
    public static float CanvasX => GmTools.ViewX;
    /// <summary>
    /// The width argument is ignored; every size comes from the last GmTools.Layout call.
    /// </summary>
    public static float FormX(float width) => GmTools.FormX;
    public static float FrameWidth(float width) => GmTools.CanvasW;
    public static float CanvasWidth(float width) => GmTools.ViewW;
    public static float PanelWidth(float width) => GmTools.PanelW;

    public static void Panel(Widgets w, int width, int height)
    {
        // The positions below read the layout, so it is laid out for this size first, as the shell does.
        GmTools.Layout(width, height);
        w.Dimmer(width, height);
        w.Ui.Rect(PanelX, PanelY, PanelWidth(width), PanelHeight, Widgets.Panel);
        w.Ui.RectOutline(PanelX, PanelY, PanelWidth(width), PanelHeight, 1, Widgets.Border);
    }

    /// <summary>A header label with a divider line running to an optional right-hand label.</summary>
    public static void Head(Widgets w, float x, float y, float width, string left, string right,
        Vector4? leftColour = null, Vector4? rightColour = null)
    {
        w.Label(x, y + 4, 1, left, leftColour ?? Widgets.Dim);
        float lx = x + BitmapFont.Measure(left, 1) + 8;
        // With no right label the divider runs to the full width; the 8 leaves a gap after each
        // label.
        float rx = x + width - (right.Length > 0 ? BitmapFont.Measure(right, 1) + 8 : 0);
        // A left label wider than the space leaves no room, and the divider is skipped rather than
        // drawn with a negative width.
        if (rx > lx) w.Ui.Rect(lx, y + 8, rx - lx, 1, Widgets.Border);
        if (right.Length > 0)
            w.LabelRight(x + width, y + 4, 1, right, rightColour ?? Widgets.Dim);
    }

    // A thin scrollbar: the groove and, when not everything is shown, a thumb placed
    // by the first shown row. The caller handles its clicks itself.
    public static void Track(Widgets w, float x, float y, float height, int shown, int total, int at)
    {
        w.Ui.Rect(x, y, 8, height, Widgets.Panel);
        w.Ui.Rect(x, y, 1, height, Widgets.Border);
        // Nothing to scroll, or no rows shown, draws the groove alone; this also keeps total -
        // shown below from being zero.
        if (total <= shown || shown <= 0) return;
        // The thumb is the shown share of the height but never under 24, so it stays grabbable: 10
        // of 200 rows in a 300 high track gives 15, raised to 24.
        float thumb = MathF.Max(24, height * shown / total);
        float travel = height - thumb;
        // at runs from 0 to total - shown; with 10 of 200 rows and at 95 the thumb sits halfway
        // along its travel.
        w.Ui.Rect(x, y + travel * Math.Clamp(at / (float)(total - shown), 0, 1), 8, thumb, Widgets.Border);
    }

    /// <summary>The editing surface every tool draws: an instruction bar, the icon rail,
    /// and a darker well with its four corners bracketed in the accent colour.</summary>
    public static void CanvasFrame(Widgets w, int width, string instruction)
    {
        float frame = FrameWidth(width), canvas = CanvasWidth(width);
        w.Ui.Rect(RailX, HeadY, frame, BarHeight, Widgets.PanelLight);
        w.Ui.RectOutline(RailX, HeadY, frame, BarHeight, 1, Widgets.Border);
        w.Label(RailX + 12, HeadY + 8, 1, instruction, Widgets.Dim);

        // The rail behind the icons, then the well in its own hole colour, edged
        // so the work reads as sitting inside the panel.
        w.Ui.Rect(RailX, BodyY, RailWidth, BodyHeight, Widgets.PanelLight);
        w.Ui.Rect(RailX, BodyY, 1, BodyHeight, Widgets.Border);
        w.Ui.Rect(RailX, BodyBottom - 1, RailWidth, 1, Widgets.Border);

        w.Ui.Rect(CanvasX, BodyY, canvas, BodyHeight, Hole);
        w.Ui.Rect(CanvasX, BodyY, 1, BodyHeight, Widgets.Border);
        w.Ui.Rect(CanvasX + canvas - 1, BodyY, 1, BodyHeight, Widgets.Border);
        w.Ui.Rect(CanvasX, BodyBottom - 1, canvas, 1, Widgets.Border);
        Corner(w, CanvasX, BodyY, 1, 1);
        // The right-hand brackets start 16 in from the edge so their 16-wide arm ends at the edge.
        Corner(w, CanvasX + canvas - 16, BodyY, -1, 1);
        // Bottom corners sit 2 above the bottom so the 2-high arm ends on the well's last row.
        Corner(w, CanvasX, BodyBottom - 2, 1, -1);
        Corner(w, CanvasX + canvas - 16, BodyBottom - 2, -1, -1);
    }

    private static void Corner(Widgets w, float x, float y, float sx, float sy)
    {
        w.Ui.Rect(x, y, 16, 2, Widgets.Accent);
        // A bracket mirrored to the right or bottom moves its upright 14 along, so it lines up
        // with the far end of the 16-long arm; sy below 0 raises it 14 so it rises from the arm.
        w.Ui.Rect(sx > 0 ? x : x + 14, sy > 0 ? y : y - 14, 2, 16, Widgets.Accent);
    }

    /// <summary>A toggle chip: lit is accent-washed, off a quiet panel. Returns the
    /// width it takes, gap included.</summary>
    public static float Chip(Widgets w, float x, float y, string text, bool lit = false)
    {
        float width = BitmapFont.Measure(text, 1) + 8;
        w.Ui.Rect(x, y, width, 20, lit ? Widgets.AccentWash : Widgets.Panel);
        w.Ui.RectOutline(x, y, width, 20, 1, lit ? Widgets.Accent : Widgets.Border);
        w.Label(x + 4, y + 6, 1, text, lit ? Widgets.Accent : Widgets.Dim);
        // The extra 6 is the gap to the next chip, so callers can add the result to x to lay chips
        // in a row.
        return width + 6;
    }

    /// <summary>The work's action buttons: the tint picks good or danger styling, a
    /// disabled button is faded and takes no clicks. An optional glyph rides left of the label.</summary>
    public static bool Button(Widgets w,
        Action<float, float, float, float, Action> hot,
        float x, float y, float width, float height, string label, Action press,
        Vector4? tint = null, bool enabled = true, Icon? glyph = null)
    {
        bool hover = enabled && w.Hovered(x, y, width, height);
        // Good and Danger are matched by value, so any other tint is used directly as the fill
        // colour.
        bool ok = tint == Widgets.Good;
        bool danger = tint == Widgets.Danger;
        Vector4 fill = !enabled ? Widgets.Panel : hover ? Widgets.AccentWash
            : ok ? Widgets.Fade(Widgets.Good, 0.35f) : danger ? Widgets.Fade(Widgets.Danger, 0.35f) : tint ?? Widgets.PanelLight;
        Vector4 edge = !enabled ? Widgets.Fade(Widgets.Border, 0.45f)
            : hover ? Widgets.Accent : ok ? Widgets.Good : danger ? Widgets.Danger : Widgets.Border;
        Vector4 text = !enabled ? Widgets.Fade(Widgets.Dim, 0.5f)
            : ok ? Widgets.GoodText : danger ? Widgets.DangerText : Widgets.White;
        w.Ui.Rect(x, y, width, height, fill);
        w.Ui.RectOutline(x, y, width, height, 1, edge);
        // A 2-wide accent stripe on the left edge marks the hovered button.
        if (hover) w.Ui.Rect(x, y, 2, height, Widgets.Accent);
        float labelWidth = BitmapFont.Measure(label, 1);
        // A glyph takes 12 plus a 6 gap, so the 18 keeps glyph and label centred as one group.
        float total = glyph is { } ? labelWidth + 18 : labelWidth;
        float cx = x + (width - total) * 0.5f;
        if (glyph is { } icon) Icons.Draw(w.Ui, icon, cx, y + (height - 12) * 0.5f, 12, text);
        w.Ui.Text(glyph is { } ? cx + 18 : cx, y + (height - 7) * 0.5f, 1, text, label);
        // A disabled button never registers its press, so it takes no clicks even when the pointer
        // is over it.
        if (enabled) hot(x, y, width, height, press);
        return hover;
    }

    // The colour of the work well, set off from the panel around it.
    public static readonly Vector4 Hole = new(0.008f, 0.012f, 0.02f, 0.35f);
}
