using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The surfaces a tool detail window is built from: the panel layout, section headings,
/// library lists, the icon rail, form rows and foot buttons. Everything here is geometry and
/// drawing over the current <see cref="Widgets"/>, so the windows that use it share one
/// layout and one visual grammar.
/// </summary>
public static class GmTools
{
    /// <summary>The playtest framebuffer is 1920 wide.</summary>
    public const float ScreenWidth = 1920;

    /// <summary>The gap every window holds between its panel and its edges.</summary>
    public const float Pad = 16;

    /// <summary>
    /// The panel rectangle the current <see cref="Layout"/> produced, so a window can lean on
    /// the numbers rather than re-deriving them.
    /// </summary>
    public static float PanelX, PanelY, PanelW, PanelH;

    /// <summary>The header bar across the top of the panel.</summary>
    public static float HeadY;

    /// <summary>The readout strip across the foot of the panel.</summary>
    public static float FootY;

    public const float HeadH = 16, FootH = 24, FootGap = 8, LibW = 420, SearchH = 24;

    /// <summary>Left library column, search box, list column, and where the track sits against it.</summary>
    public static float LibX, SearchY, ListY, ListH;

    public const float ListRowW = 410;
    public const float TrackW = 8;

    public const float HintH = 24;
    public const float RailW = 56;

    /// <summary>The canvas between the rail and the form column.</summary>
    public static float CanvasX, CanvasW;

    /// <summary>The sub-tab rail a tool puts down the side of its content.</summary>
    public static float RailX, RailY, RailH;

    /// <summary>The 3D viewport beside the rail, over the canvas.</summary>
    public static float ViewX, ViewY, ViewW, ViewH;

    /// <summary>The form column at the right edge of the panel.</summary>
    public static float FormX, FormY, FormH;

    public const float FormW = 408;
    public const float FormRowW = 398;
    /// <summary>
    /// BoxY centres a 20px box in a 28px row, which gives 4.
    /// </summary>
    public const float LabelCol = 150, RowH = 28, BoxH = 20, BoxY = (RowH - BoxH) * 0.5f;

    /// <summary>
    /// Sets every shared rectangle for the current size and must run before any window reads them.
    /// At 1920x1080: RailX = 16+420+32 = 468, FormX = 1920-16-408 = 1496, FootY = 1080-16-24 =
    /// 1040.
    /// </summary>
    internal static void Layout(int width, int height)
    {
        PanelX = 0;
        // The panel starts under the chrome strip rather than at the top of the screen, so every Y
        // below is offset by the chrome height.
        PanelY = ForgeChrome.Height;
        PanelW = width;
        PanelH = height - PanelY;
        HeadY = PanelY + Pad;
        // The foot strip is anchored to the bottom edge, so the columns above shrink or grow with
        // the height instead of pushing the foot.
        FootY = height - Pad - FootH;

        LibX = Pad;
        // The search box sits one foot gap below the header bar: HeadY + 16 + 8.
        SearchY = HeadY + HeadH + FootGap;
        // The list starts 12px under the search box. Its height is whatever is left above the foot
        // gap, so it stays positive only while the window is tall enough.
        ListY = SearchY + SearchH + 12;
        ListH = FootY - FootGap - ListY;

        // The rail sits two pads to the right of the library column: 16 + 420 + 32 = 468.
        RailX = LibX + LibW + 2 * Pad;
        RailY = SearchY;
        RailH = FootY - FootGap - RailY;

        // The form column hangs off the right edge, so on a wider screen the extra width goes to
        // the canvas, not the form.
        FormX = width - Pad - FormW;
        FormY = RailY;
        FormH = RailH;

        CanvasX = RailX;
        // The canvas leaves 24px between itself and the form. At 1920 wide this is 1496 - 24 - 468
        // = 1004.
        CanvasW = FormX - 24 - CanvasX;

        // The viewport starts past the rail and ends where the canvas ends: at 1920 wide it runs
        // from 524 and is 1472 - 524 = 948 wide.
        ViewX = RailX + RailW;
        ViewY = RailY;
        ViewW = CanvasX + CanvasW - ViewX;
        ViewH = RailH;
    }

    /// <summary>The horizontal origin of the panel, which always starts at the screen's left edge.</summary>
    public static float Origin(float width)
    {
        // The panel always begins at x = 0 whatever the width, to match PanelX in Layout.
        return 0;
    }

    /// <summary>
    /// The standard tool window: dims the screen, lays out the panel and draws its frame.
    /// </summary>
    public static float Shell(Widgets w, int width, int height)
    {
        // Runs before anything is drawn, so the hold state is settled before any Hold or MiniHold
        // later in the frame calls Progress.
        GmHold.Flush();
        w.Dimmer(width, height);
        // Layout has to run before the panel rects below, because they read the fields it has just
        // set.
        Layout(width, height);
        w.Ui.Rect(PanelX, PanelY, PanelW, PanelH, Widgets.Panel);
        w.Ui.RectOutline(PanelX, PanelY, PanelW, PanelH, 1, Widgets.Border);
        return 0;
    }

    /// <summary>
    /// A section heading with its rule, and an optional right-aligned caption at the rule's end.
    /// Both texts default to <see cref="Widgets.Dim"/>.
    /// </summary>
    public static void Heading(Widgets w, float x, float y, float wd, string left, string right,
                              Vector4? leftColour = null, Vector4? rightColour = null)
    {
        w.Label(x, y + 4, 1, left, leftColour ?? Widgets.Dim);

        float leftW = BitmapFont.Measure(left, 1);
        float rightW = right.Length > 0 ? BitmapFont.Measure(right, 1) : 0;
        // The rule starts 8px after the left text and stops 8px short of the right caption, if
        // there is one.
        float rule = x + leftW + 8;
        float ruleW = wd - leftW - 8 - (rightW > 0 ? rightW + 8 : 0);
        // A narrow heading whose texts fill the width simply loses its rule rather than drawing
        // one with a negative width.
        if (ruleW > 0) w.Ui.Rect(rule, y + 8, ruleW, 1, Widgets.Border);

        if (rightW > 0)
        {
            w.LabelRight(x + wd, y + 4, 1, right, rightColour ?? Widgets.Dim);
        }
    }

    /// <summary>
    /// A library filter box, with an optional count readout at its right end and a caret
    /// while it has focus.
    /// </summary>
    public static void Search(Widgets w, float x, float y, float wd, string text, string count,
                              Action? onClick = null, bool focus = false)
    {
        bool hover = onClick != null && w.Hovered(x, y, wd, SearchH);
        w.Ui.Rect(x, y, wd, SearchH, Widgets.Panel);
        w.Ui.RectOutline(x, y, wd, SearchH, 1, focus || hover ? Widgets.Accent : Widgets.Border);

        // Magnifier glyph.
        var glyph = focus || hover ? Widgets.White : Widgets.Dim;
        w.Ui.RectOutline(x + 7, y + 6, 9, 9, 1, glyph);
        w.Ui.Rect(x + 15, y + 14, 4, 2, glyph);

        // Kept short enough to leave room for the count and the caret.
        string shown = Fit(text, 2, wd - 40 - (count.Length > 0 ? BitmapFont.Measure(count, 1) + 12 : 0));
        w.Label(x + 24, y + 5, 2, shown, Widgets.White);
        if (focus)
        {
            // The caret follows the fitted text, not the full text, so it stays inside the box
            // when the text is cut.
            w.Ui.Rect(x + 26 + BitmapFont.Measure(shown, 2), y + 5, 1, 14, Widgets.Accent);
        }
        if (count.Length > 0)
        {
            w.LabelRight(x + wd - 8, y + 9, 1, count, Widgets.Dim);
        }

        // The click region is only added when there is a handler, which is also why hover is only
        // tracked then.
        if (onClick != null) w.Hot(x, y, wd, SearchH, onClick);
    }

    /// <summary>
    /// The ground under a library list, so the rows read as one block sitting on the panel
    /// rather than floating on it.
    /// </summary>
    public static void ListGround(Widgets w, float x, float y, float wd, float h)
    {
        w.Ui.Rect(x, y, wd, h, Widgets.PanelLight);
        w.Ui.RectOutline(x, y, wd, h, 1, Widgets.Border);
    }

    /// <summary>
    /// One row of a library list, with an optional icon left of the name, <paramref name="meta"/>
    /// right-aligned, and <paramref name="state"/> as a side band tint for inventory-style lists.
    /// Returns whether it was hovered, so row fill can compose with the window's own selection
    /// and drag feedback.
    /// </summary>
    /// <remarks>
    /// The icon shifts the name right so rows keep alignment.
    /// </remarks>
    public static bool ListRow(Widgets w, float x, float y, float wd,
                               Icon? icon, string name, string meta,
                               bool selected = false, Vector4? state = null, bool enabled = true)
    {
        bool hovered = enabled && w.Hovered(x, y, wd, RowH);

        // A state colour replaces the side band only while the row is enabled. A disabled row
        // always shows the faint border band.
        var bar = enabled ? state
            ?? (selected || hovered ? Widgets.Accent : Widgets.Fade(Widgets.Border, 0.5f))
            : Widgets.Fade(Widgets.Border, 0.3f);

        // Selection wins over hover, and hover wins over the state tint, so only one fill is ever
        // drawn.
        if (selected) w.Ui.Rect(x, y, wd, RowH, Widgets.AccentSelect);
        else if (hovered) w.Ui.Rect(x, y, wd, RowH, Widgets.AccentWash);
        else if (state is { } st) w.Ui.Rect(x, y, wd, RowH, Widgets.Fade(st, 0.14f));

        w.Ui.Rect(x, y, 3, RowH - 1, bar);
        w.Ui.Rect(x, y + RowH - 1, wd, 1, Widgets.Fade(Widgets.Border, 0.35f));

        var ink = !enabled ? Widgets.Fade(Widgets.Dim, 0.5f) : Widgets.White;
        float nameX = x + 11;

        if (icon is { } g)
        {
            Icons.Draw(w.Ui, g, x + 11, y + (RowH - 12) * 0.5f, 12,
                !enabled ? Widgets.Fade(Widgets.Dim, 0.5f)
                    : selected || hovered ? Widgets.White : Widgets.Dim);
            // With an icon the name moves 20px right: 12px of glyph plus an 8px gap.
            nameX = x + 31;
        }
        // Without meta the name still keeps 8px of right margin. With meta it gives up the meta's
        // width plus 16.
        float metaW = meta.Length > 0 ? BitmapFont.Measure(meta, 1) + 16 : 8;
        w.Label(nameX, y + (RowH - 14) * 0.5f, 2, Fit(name, 2, wd - (nameX - x) - metaW), ink);
        if (meta.Length > 0)
        {
            w.LabelRight(x + wd - 8, y + 10, 1, meta, !enabled
                ? Widgets.Fade(Widgets.Dim, 0.5f)
                : selected ? Widgets.Accent : Widgets.Dim);
        }

        return hovered;
    }

    /// <summary>
    /// <paramref name="text"/> cut to what a string at <paramref name="scale"/> can fit in
    /// <paramref name="room"/> pixels, for strings that are drawn without clipping.
    /// </summary>
    public static string Fit(string text, int scale, float room)
    {
        // Treats each glyph as 6px times the scale, so 160px at scale 2 holds 13 characters.
        // Negative room is clamped to zero, which gives an empty string.
        int fits = System.Math.Max(0, (int)(room / (6 * scale)));
        // Truncates without an ellipsis, so a cut name gives no sign that it was cut.
        return text.Length <= fits ? text : text.AsSpan(0, fits).ToString();
    }

    /// <summary>
    /// The slim track beside a library list, so a long list reads as scrollable from across
    /// the room. The thumb is sized to the share of the list that fits and offset by how far
    /// down it has been scrolled.
    /// </summary>
    public static void Track(Widgets w, float x, float y, float h, int shown, int total, int at)
    {
        w.Ui.Rect(x, y, TrackW, h, Widgets.Panel);
        w.Ui.Rect(x, y, 1, h, Widgets.Border);
        // Nothing is scrolled when everything fits. Returning here also keeps the divisions below
        // away from zero and negative counts.
        if (total <= shown || shown <= 0) return;

        const float Floor = 24;
        // The thumb is never shorter than 24px, so it can still be seen on a very long list. With
        // h=200, shown=10 and total=40 the thumb is 50.
        float thumb = System.MathF.Max(Floor, h * shown / total);
        float travel = h - thumb;
        // The offset is at over the scrollable range, clamped. In the same case at=15 of 30 puts
        // the thumb 75px down its 150px of travel.
        w.Ui.Rect(x, y + travel * System.Math.Clamp((float)at / (total - shown), 0, 1), TrackW, thumb, Widgets.Border);
    }

    /// <summary>
    /// A footer readout strip for when a window has no output row, so the foot is not empty.
    /// </summary>
    public static void Hint(Widgets w, float x, float y, float wd, string text)
    {
        w.Ui.Rect(x, y, wd, FootH, Widgets.PanelLight);
        w.Ui.RectOutline(x, y, wd, FootH, 1, Widgets.Border);
        w.Label(x + 12, y + 9, 1, Fit(text, 1, wd - 24), Widgets.Dim);
    }

    /// <summary>
    /// A darkened, outlined canvas well with accent corner brackets.
    /// </summary>
    public static void CanvasFrame(Widgets w, float x, float y, float wd, float h)
    {
        w.Ui.Rect(x, y, wd, h, new Vector4(0.008f, 0.012f, 0.020f, 0.35f));
        w.Ui.RectOutline(x, y, wd, h, 1, Widgets.Border);
        Brackets(w, x, y, wd, h);
    }

    /// <summary>
    /// The accent corner cues.
    /// </summary>
    public static void Brackets(Widgets w, float x, float y, float wd, float h)
    {
        w.Ui.Rect(x, y, 16, 2, Widgets.Accent);
        w.Ui.Rect(x, y, 2, 16, Widgets.Accent);
        w.Ui.Rect(x + wd - 16, y, 16, 2, Widgets.Accent);
        w.Ui.Rect(x + wd - 2, y, 2, 16, Widgets.Accent);
        w.Ui.Rect(x, y + h - 2, 16, 2, Widgets.Accent);
        w.Ui.Rect(x, y + h - 16, 2, 16, Widgets.Accent);
        w.Ui.Rect(x + wd - 16, y + h - 2, 16, 2, Widgets.Accent);
        w.Ui.Rect(x + wd - 2, y + h - 16, 2, 16, Widgets.Accent);
    }

    /// <summary>One readout box in a top strip; returns the advance to the next one.</summary>
    public static float Readout(Widgets w, float x, float y, string text, bool accent = false)
    {
        float width = BitmapFont.Measure(text, 1) + 8;
        w.Ui.Rect(x, y, width, BoxH, accent ? Widgets.Fade(Widgets.Accent, 0.14f) : Widgets.Panel);
        w.Ui.RectOutline(x, y, width, BoxH, 1, accent ? Widgets.Accent : Widgets.Border);
        w.Label(x + 4, y + (BoxH - 6) * 0.5f, 1, text, accent ? Widgets.Accent : Widgets.Dim);
        // The advance is the box width plus a 6px gap to the next readout.
        return width + 6;
    }

    /// <summary>
    /// The column down the left of a rail that rail tools sit in.
    /// </summary>
    public static void Rail(Widgets w, float x, float y, float h)
    {
        w.Ui.Rect(x, y, RailW, h, Widgets.PanelLight);
        w.Ui.RectOutline(x, y, RailW, h, 1, Widgets.Border);
    }

    /// <summary>
    /// Where the 40px rail tool at <paramref name="index"/> sits in a rail at
    /// <paramref name="x"/>,<paramref name="y"/>.
    /// </summary>
    public static (float X, float Y) RailSlot(float x, float y, int index)
        => (x + 8, y + 8 + index * 46);

    /// <summary>
    /// One rail tool: armed is white ink over an accent tint, hover is accent ink over an
    /// accent wash, rest is dim on the panel.
    /// </summary>
    public static bool RailTool(Widgets w, float x, float y, Icon icon, Widgets.TipText tip,
                                bool armed, Action action, bool enabled = true)
    {
        // Tip before Hot, so where the two boxes overlap the press still wins.
        w.Tip(x, y, 40, 40, tip, !enabled);

        bool hover = enabled && w.Hovered(x, y, 40, 40);

        w.Ui.Rect(x, y, 40, 40, !enabled ? Widgets.Panel
                                 : armed ? Widgets.AccentSelect
                                 : hover ? Widgets.AccentWash
                                 : Widgets.PanelLight);
        w.Ui.RectOutline(x, y, 40, 40, 1, !enabled ? Widgets.Fade(Widgets.Border, 0.45f)
                                         : armed || hover ? Widgets.Accent
                                         : Widgets.Border);
        Icons.Draw(w.Ui, icon, x + 10, y + 10, 20,
                   !enabled ? Widgets.Fade(Widgets.Dim, 0.5f)
                       : armed || hover ? Widgets.White : Widgets.Dim);

        // A disabled tool gets no hot region, but it still draws its tip above.
        if (enabled) w.Hot(x, y, 40, 40, action);
        return hover;
    }

    /// <summary>
    /// A group heading that is not a field, so the parameter rows under it read as one block.
    /// </summary>
    public static float Group(Widgets w, float x, float y, float wd, string text)
    {
        w.Ui.Rect(x, y, wd, RowH, Widgets.Panel);
        w.Ui.Rect(x, y + RowH - 1, wd, 1, Widgets.Border);
        w.Label(x + 12, y + (RowH - 8) * 0.5f, 1, text, Widgets.Dim);
        float rule = BitmapFont.Measure(text, 1);
        // The rule's length takes away 12px of padding on each side and the 8px gap after the
        // text. It is skipped when the text leaves no room.
        float rl = wd - 24 - rule - 8;
        if (rl > 0) w.Ui.Rect(x + 12 + rule + 8, y + RowH * 0.5f, rl, 1, Widgets.Border);
        return y + RowH;
    }

    /// <summary>
    /// The row background, the accent side bar and the name of a control row, which is
    /// everything all the form rows other than a free readout share. Split out so the
    /// variants reuse the same chrome rather than redrawing it, which is also what makes
    /// them line up.
    /// </summary>
    public static (bool Hover, float ControlX) RowStart(Widgets w, float x, float y, float wd, string label,
                                                        bool changed = false, bool invalid = false, bool enabled = true)
    {
        bool hover = enabled && w.Hovered(x, y, wd, RowH);

        if (hover) w.Ui.Rect(x, y, wd, RowH, Widgets.AccentWash);
        else if (invalid) w.Ui.Rect(x, y, wd, RowH, Widgets.Fade(Widgets.Danger, 0.14f));

        w.Ui.Rect(x, y, 3, RowH - 1, !enabled ? Widgets.Fade(Widgets.Border, 0.3f)
                                  : invalid ? Widgets.Danger
                                  : hover ? Widgets.Accent : Widgets.Fade(Widgets.Border, 0.5f));
        w.Ui.Rect(x, y + RowH - 1, wd, 1, Widgets.Fade(Widgets.Border, 0.35f));

        // The changed marker is a 4px dot in the gap between the side bar and the label.
        if (changed) w.Ui.Rect(x + 5, y + RowH * 0.5f - 2, 4, 4, Widgets.WarnText);

        w.Label(x + 12, y + (RowH - 8) * 0.5f, 1, Fit(label, 1, LabelCol - 4),
                !enabled ? Widgets.Fade(Widgets.Dim, 0.5f)
                : hover ? Widgets.White : Widgets.Dim);
        // Every control starts 162px in (12 padding + 150 label column), which is what lines the
        // rows up.
        return (hover, x + 12 + LabelCol);
    }

    /// <summary>
    /// How every control sitting on a value field frames it, which keeps those controls
    /// reading as one surface: accent when hovered, danger red when it fails validation,
    /// dimmed when disabled.
    /// </summary>
    public static Vector4 BoxEdge(bool hover, bool invalid, bool enabled)
        => enabled ? (invalid ? Widgets.Danger : hover ? Widgets.Accent : Widgets.Border)
                   : Widgets.Fade(Widgets.Border, 0.45f);

    /// <summary>The ink a field or a readout inside one draws in.</summary>
    public static Vector4 ValueInk(bool invalid, bool enabled)
        => enabled ? (invalid ? Widgets.DangerText : Widgets.White) : Widgets.Fade(Widgets.Dim, 0.5f);

    /// <summary>
    /// A bordered value box in <paramref name="edge"/>. See <see cref="BoxEdge"/> for why the
    /// colour is an argument.
    /// </summary>
    public static void Box(Widgets w, float x, float y, float wd, Vector4 edge)
    {
        w.Ui.Rect(x, y, wd, BoxH, Widgets.Panel);
        w.Ui.RectOutline(x, y, wd, BoxH, 1, edge);
    }

    /// <summary>A value's unit, right-aligned inside its row's control column.</summary>
    public static void Unit(Widgets w, float x, float wd, float y, string unit, Vector4 colour)
    {
        if (unit.Length > 0) w.LabelRight(x + wd - 12, y + (RowH - 8) * 0.5f, 1, unit, colour);
    }

    /// <summary>
    /// A count-up box in its row's control column: <c>-</c>, the value, <c>+</c>. A disabled
    /// stepper draws dimmed with no hot regions.
    /// </summary>
    public static float Stepper(Widgets w, float x, float y, float wd, string label, string value,
                                Action down, Action up, string unit = "", bool changed = false,
                                bool invalid = false, bool enabled = true)
    {
        var (hover, cx) = RowStart(w, x, y, wd, label, changed, invalid, enabled);

        var edge = BoxEdge(hover, invalid, enabled);
        var ink = ValueInk(invalid, enabled);
        Box(w, cx, y + BoxY, BoxH, edge);
        w.LabelCentred(cx + 10, y + (RowH - 8) * 0.5f, 1, "-", ink);

        // The minus box covers cx..cx+20. The value box starts 4px later and is 64 wide, ending at
        // cx+88. Plus sits at cx+92, and the value centre is cx+24+32 = 56.
        Box(w, cx + BoxH + 4, y + BoxY, 64, edge);
        w.LabelCentred(cx + 56, y + (RowH - 14) * 0.5f, 2, Fit(value, 2, 60), ink);

        Box(w, cx + 92, y + BoxY, BoxH, edge);
        w.LabelCentred(cx + 102, y + (RowH - 8) * 0.5f, 1, "+", ink);

        if (enabled)
        {
            // Only the two end boxes are clickable. The value box in the middle is not.
            w.Hot(cx, y + BoxY, BoxH, BoxH, down);
            w.Hot(cx + 92, y + BoxY, BoxH, BoxH, up);
        }
        Unit(w, x, wd, y, unit, ink);
        return y + RowH;
    }

    /// <summary>
    /// An enumerated choice: a value box between back and forward buttons. Clicking the value
    /// itself advances it too.
    /// </summary>
    public static float Choice(Widgets w, float x, float y, float wd, string label, string value,
                               Action back, Action forward, string unit = "", bool changed = false,
                               bool invalid = false, bool enabled = true, Vector4? valueColour = null)
    {
        var (hover, cx) = RowStart(w, x, y, wd, label, changed, invalid, enabled);

        var edge = BoxEdge(hover, invalid, enabled);
        // A caller colour overrides the validation ink, so an invalid value drawn in a custom
        // colour will not show as red.
        var ink = valueColour ?? ValueInk(invalid, enabled);
        Box(w, cx, y + BoxY, BoxH, edge);
        w.LabelCentred(cx + 10, y + (RowH - 8) * 0.5f, 1, "<", ink);

        // The value box runs from cx+24 to cx+144. The forward box sits at cx+148, and the value
        // centre is cx+24+60 = 84.
        Box(w, cx + BoxH + 4, y + BoxY, 120, edge);
        w.LabelCentred(cx + 84, y + (RowH - 14) * 0.5f, 2, Fit(value, 2, 116), ink);

        Box(w, cx + 148, y + BoxY, BoxH, edge);
        w.LabelCentred(cx + 158, y + (RowH - 8) * 0.5f, 1, ">", ink);

        if (enabled)
        {
            w.Hot(cx, y + BoxY, BoxH, BoxH, back);
            // A click on the value goes forward, like the right arrow, so a choice can be cycled
            // with one target.
            w.Hot(cx + BoxH + 4, y + BoxY, 120, BoxH, forward);
            w.Hot(cx + 148, y + BoxY, BoxH, BoxH, forward);
        }
        Unit(w, x, wd, y, unit, ink);
        return y + RowH;
    }

    /// <summary>A boolean as an ON/OFF pair of slots with the active one lit; clicking either flips it.</summary>
    public static float Toggle(Widgets w, float x, float y, float wd, string label, bool on,
                               Action flip, string onText = "ON", string offText = "OFF", string unit = "",
                               bool changed = false, bool enabled = true)
    {
        var (hover, cx) = RowStart(w, x, y, wd, label, changed, false, enabled);

        w.Ui.Rect(cx, y + BoxY, 44, BoxH, on ? Widgets.Fade(Widgets.Good, 0.35f) : Widgets.Panel);
        w.Ui.RectOutline(cx, y + BoxY, 44, BoxH, 1, on ? Widgets.Good : Widgets.Fade(Widgets.Border, 0.7f));
        w.LabelCentred(cx + 22, y + (RowH - 8) * 0.5f, 1, onText,
            on ? Widgets.GoodText : Widgets.Fade(Widgets.Dim, 0.6f));

        w.Ui.Rect(cx + 44, y + BoxY, 44, BoxH, on ? Widgets.Panel : Widgets.Fade(Widgets.Danger, 0.28f));
        w.Ui.RectOutline(cx + 44, y + BoxY, 44, BoxH, 1, on ? Widgets.Fade(Widgets.Border, 0.7f) : Widgets.Danger);
        w.LabelCentred(cx + 66, y + (RowH - 8) * 0.5f, 1, offText,
            on ? Widgets.Fade(Widgets.Dim, 0.6f) : Widgets.DangerText);

        // One region spans both 44px slots, so clicking either one calls flip. The handler decides
        // the new value.
        if (enabled) w.Hot(cx, y + BoxY, 88, BoxH, flip);
        Unit(w, x, wd, y, unit, hover ? Widgets.White : Widgets.Dim);
        return y + RowH;
    }

    /// <summary>
    /// An editable value box, for values that are typed rather than stepped, with a caret
    /// while <paramref name="typing"/>.
    /// </summary>
    public static float Field(Widgets w, float x, float y, float wd, string label, string value,
                              Action focus, bool typing, string unit = "", bool changed = false)
    {
        var (hover, cx) = RowStart(w, x, y, wd, label, changed, false, true);

        w.Ui.Rect(cx, y + BoxY, 170, BoxH, Widgets.Panel);
        w.Ui.RectOutline(cx, y + BoxY, 170, BoxH, 1, typing || hover ? Widgets.Accent : Widgets.Border);
        string shown = Fit(value, 2, 160);
        w.Label(cx + 6, y + (RowH - 14) * 0.5f, 2, shown, Widgets.White);
        // The caret sits 1px past the fitted text, and it follows the cut text when the value is
        // longer than 160px.
        if (typing) w.Ui.Rect(cx + 7 + BitmapFont.Measure(shown, 2), y + (RowH - 14) * 0.5f, 1, 14, Widgets.Accent);
        // A field has no disabled state, so it is always clickable.
        w.Hot(cx, y + BoxY, 170, BoxH, focus);
        Unit(w, x, wd, y, unit, Widgets.Dim);
        return y + RowH;
    }

    /// <summary>
    /// A slider over its own track, for values with a real range: the fill shows where the
    /// value sits at a glance, and each half of the track steps it so precision is still
    /// reachable. <paramref name="fraction"/> is clamped.
    /// </summary>
    public static float Slider(Widgets w, float x, float y, float wd, string label, float fraction,
                               string value, Action less, Action more, bool changed = false, bool enabled = true)
    {
        var (hover, cx) = RowStart(w, x, y, wd, label, changed, false, enabled);

        // The fraction is clamped before it sizes both the fill and the thumb, so out-of-range
        // values pin to the ends.
        fraction = System.Math.Clamp(fraction, 0, 1);
        w.Ui.Rect(cx, y + BoxY, 130, BoxH, Widgets.Panel);
        w.Ui.RectOutline(cx, y + BoxY, 130, BoxH, 1, BoxEdge(hover, false, enabled));
        // The fill uses the 128px inside the 1px outline.
        w.Ui.Rect(cx + 1, y + BoxY + 1, 128 * fraction, BoxH - 2, Widgets.Border);

        // The 4px thumb is centred on the fill's end but kept between 0 and 126, so it never pokes
        // out of the 130px box.
        w.Ui.Rect(cx + System.Math.Clamp(128 * fraction - 2, 0, 126), y + BoxY - 2, 4, BoxH + 4,
                  enabled ? Widgets.Accent : Widgets.Fade(Widgets.Border, 0.6f));
        w.Label(cx + 138, y + (RowH - 14) * 0.5f, 2, Fit(value, 2, wd - (cx - x) - LabelCol), ValueInk(false, enabled));

        if (enabled)
        {
            // The track is split into 65px halves. The left one calls less and the right one calls
            // more; the click position is not turned into a value.
            w.Hot(cx, y + BoxY, 65, BoxH, less);
            w.Hot(cx + 65, y + BoxY, 65, BoxH, more);
        }
        return y + RowH;
    }

    /// <summary>
    /// A colour with an optional cycle control.
    /// </summary>
    public static float Swatch(Widgets w, float x, float y, float wd, string label, Vector4 colour,
                               string value, Action? cycle = null, bool changed = false)
    {
        var (hover, cx) = RowStart(w, x, y, wd, label, changed, false, true);

        w.Ui.Rect(cx, y + BoxY + 2, 16, 16, colour);
        w.Ui.RectOutline(cx, y + BoxY + 2, 16, 16, 1, hover ? Widgets.Accent : Widgets.Border);
        w.Label(cx + 24, y + (RowH - 14) * 0.5f, 2, Fit(value, 2, wd - (cx - x) - 40), Widgets.White);

        // The cycle region covers the swatch and its text up to 12px short of the row end.
        if (cycle != null) w.Hot(cx, y + BoxY, wd - (cx - x) - 12, BoxH, cycle);
        return y + RowH;
    }

    /// <summary>
    /// A readout drawn in a control row but with no way to change it.
    /// </summary>
    public static float ReadOnly(Widgets w, float x, float y, float wd, string label, string value,
                                 string unit = "", Vector4? colour = null, bool changed = false)
    {
        float cx = RowStart(w, x, y, wd, label, changed, false, true).ControlX;

        // The value gives up the unit's width plus 24 when there is a unit, and 12 otherwise.
        float avail = wd - (cx - x) - (unit.Length > 0 ? BitmapFont.Measure(unit, 1) + 24 : 12);
        w.Label(cx, y + (RowH - 14) * 0.5f, 2, Fit(value, 2, avail), colour ?? Widgets.White);
        Unit(w, x, wd, y, unit, Widgets.Dim);
        return y + RowH;
    }

    /// <summary>
    /// A control row carrying a verb rather than a value, optionally tinted good or danger.
    /// </summary>
    public static float Action(Widgets w, float x, float y, float wd, string label, string value,
                               Action action, bool enabled = true, Vector4? tint = null, bool changed = false)
    {
        var (hover, cx) = RowStart(w, x, y, wd, label, changed, false, enabled);

        float fw = wd - (cx - x) - 12;
        // The tint is compared for exact equality with Good and Danger. Any other colour draws as
        // a plain button.
        bool good = tint == Widgets.Good, danger = tint == Widgets.Danger;
        w.Ui.Rect(cx, y + BoxY, fw, BoxH, !enabled ? Widgets.Panel
                                  : hover ? Widgets.AccentWash
                                  : good ? Widgets.Fade(Widgets.Good, 0.35f)
                                  : danger ? Widgets.Fade(Widgets.Danger, 0.35f) : Widgets.Panel);
        w.Ui.RectOutline(cx, y + BoxY, fw, BoxH, 1, !enabled ? Widgets.Fade(Widgets.Border, 0.45f)
                                       : hover ? Widgets.Accent
                                       : good ? Widgets.Good : danger ? Widgets.Danger : Widgets.Border);
        w.LabelCentred(cx + fw * 0.5f, y + (RowH - 8) * 0.5f, 1, Fit(value, 1, fw - 8),
            !enabled ? Widgets.Fade(Widgets.Dim, 0.5f)
            : good ? Widgets.GoodText : danger ? Widgets.DangerText : Widgets.White);

        if (enabled)
        {
            w.Hot(cx, y + BoxY, fw, BoxH, action);
            // Only enabled buttons are reported to ButtonSeen, keyed by the row label.
            Widgets.ButtonSeen?.Invoke(label, cx, y + BoxY, fw, BoxH);
        }
        return y + RowH;
    }

    /// <summary>
    /// A one-line note spanning its row, shorter than a control row.
    /// </summary>
    public static float Note(Widgets w, float x, float y, float wd, string text, Vector4? colour = null)
    {
        w.Label(x + 12, y + 5, 1, Fit(text, 1, wd - 24), colour ?? Widgets.Dim);
        return y + 18;
    }

    /// <summary>
    /// A compact count-up stepper for list rows: <c>-</c>, a value box of
    /// <paramref name="valueW"/>, <c>+</c>. Returns the width it takes up.
    /// </summary>
    public static float MiniStepper(Widgets w, float x, float y, float valueW, string value,
                                    Action down, Action up, Vector4 edge, Vector4 ink, bool enabled = true)
    {
        // Layout is minus 20, gap 2, value, gap 2, plus 20: 44+valueW in all. The returned
        // 50+valueW leaves 6px before whatever comes next.
        Box(w, x, y, BoxH, edge);
        w.LabelCentred(x + 10, y + (BoxH - 8) * 0.5f, 1, "-", ink);
        Box(w, x + 22, y, valueW, edge);
        w.LabelCentred(x + 22 + valueW * 0.5f, y + (BoxH - 8) * 0.5f, 1, Fit(value, 1, valueW - 4), ink);
        Box(w, x + 24 + valueW, y, BoxH, edge);
        w.LabelCentred(x + 34 + valueW, y + (BoxH - 8) * 0.5f, 1, "+", ink);
        if (enabled)
        {
            w.Hot(x, y, BoxH, BoxH, down);
            w.Hot(x + 24 + valueW, y, BoxH, BoxH, up);
        }
        return 50 + valueW;
    }

    /// <summary>A cycling label button that shares the mini-stepper chrome.</summary>
    public static void MiniPick(Widgets w, float x, float y, float wd, string value, Action cycle,
                                Vector4 edge, Vector4 ink, bool enabled = true)
    {
        // Hover drives both fill and ink here. When not hovered, the caller's edge and ink are
        // used.
        bool ok = enabled && w.Hovered(x, y, wd, BoxH);
        w.Ui.Rect(x, y, wd, BoxH, ok ? Widgets.AccentWash : Widgets.Panel);
        w.Ui.RectOutline(x, y, wd, BoxH, 1, ok ? Widgets.Accent : edge);
        w.LabelCentred(x + wd * 0.5f, y + (BoxH - 8) * 0.5f, 1, Fit(value, 1, wd - 6), ok ? Widgets.White : ink);
        if (enabled) w.Hot(x, y, wd, BoxH, cycle);
    }

    /// <summary>A square hold-to-confirm X beside a mini-stepper.</summary>
    public static void MiniHold(Widgets w, string id, float x, float y, Action action)
    {
        // Progress is called before drawing so the fill reflects this frame's hold. The X has no
        // enabled flag and is always live.
        float p = GmHold.Progress(id, x, y, BoxH, BoxH, action);
        w.Ui.Rect(x, y, BoxH, BoxH, Widgets.Panel);
        if (p > 0) w.Ui.Rect(x + 1, y + 1, (BoxH - 2) * p, BoxH - 2, Widgets.Fade(Widgets.Danger, 0.35f));
        w.Ui.RectOutline(x, y, BoxH, BoxH, 1, Widgets.Danger);
        w.LabelCentred(x + BoxH * 0.5f, y + (BoxH - 8) * 0.5f, 1, "X", Widgets.DangerText);
    }

    /// <summary>A hot region over a row's label column.</summary>
    public static void LabelPick(Widgets w, float x, float y, Action action)
        => w.Hot(x + 12, y + 4, LabelCol, BoxH, action);

    /// <summary>A foot button.</summary>
    /// <remarks>
    /// The icon, when there is one, centres the icon-plus-label pair as a unit rather than the
    /// label alone: a glyph drawn flush against a centred caption was what misread the foot
    /// as left-weighted, because the eye centres the button and the caption with it.
    /// </remarks>
    public static bool Foot(Widgets w, float x, float y, float wd, string label, Action action,
                            bool selected = false, bool enabled = true, Vector4? tint = null, Icon? icon = null)
    {
        bool hover = enabled && w.Hovered(x, y, wd, FootH);

        // Tints are matched by equality as in Action. Warn also tints the fill and the outline,
        // but it keeps white ink.
        bool good = tint == Widgets.Good, danger = tint == Widgets.Danger, warn = tint == Widgets.Warn;
        // Hover wins over selected, which wins over any tint.
        w.Ui.Rect(x, y, wd, FootH, !enabled ? Widgets.Panel
                                   : hover ? Widgets.AccentSelect
                                   : selected ? Widgets.AccentWash
                                   : good ? Widgets.Fade(Widgets.Good, 0.35f)
                                   : danger ? Widgets.Fade(Widgets.Danger, 0.35f)
                                   : warn ? Widgets.Fade(Widgets.Warn, 0.6f)
                                   : Widgets.PanelLight);
        w.Ui.RectOutline(x, y, wd, FootH, 1, !enabled ? Widgets.Fade(Widgets.Border, 0.45f)
                                         : hover || selected ? Widgets.Accent
                                         : good ? Widgets.Good : danger ? Widgets.Danger : warn ? Widgets.WarnText : Widgets.Border);

        var ink = !enabled ? Widgets.Fade(Widgets.Dim, 0.5f) : good ? Widgets.GoodText : danger ? Widgets.DangerText : Widgets.White;

        float centre = x + wd * 0.5f;
        if (icon is { } glyph)
        {
            float labelW = BitmapFont.Measure(label, 1);
            // The pair is the 12px icon, a 6px gap and the label. It is centred as a unit, and the
            // label's centre is moved 18px past the icon start.
            float pairW = 12 + 6 + labelW;
            Icons.Draw(w.Ui, glyph, x + (wd - pairW) * 0.5f, y + (FootH - 12) * 0.5f, 12, ink);
            centre = x + (wd - pairW) * 0.5f + 18 + labelW * 0.5f;
        }
        // Fit limits only the label to the button width. The icon-pair centring still uses the
        // full measured label width.
        w.LabelCentred(centre, y + (FootH - 6) * 0.5f, 1, Fit(label, 1, wd - 8), ink);
        if (enabled)
        {
            // The whole button is one hot region. Disabled foot buttons draw but take no clicks
            // and are not reported.
            w.Hot(x, y, wd, FootH, action);
            Widgets.ButtonSeen?.Invoke(label, x, y, wd, FootH);
        }
        return hover;
    }

    /// <summary>The hold overlay a destructive foot button wears.</summary>
    public static void HoldFoot(Widgets w, string id, float x, float y, float wd, string label, Action action, bool enabled = true)
        => Hold(w, id, x, y, wd, FootH, label, action, enabled);

    /// <summary>
    /// A red hold-to-confirm button of any height, for destructive actions.
    /// </summary>
    public static void Hold(Widgets w, string id, float x, float y, float wd, float h, string label, Action action, bool enabled = true)
    {
        w.Ui.Rect(x, y, wd, h, Widgets.Panel);

        // A disabled hold button returns before Progress, so it never builds up a hold and has no
        // click region.
        if (!enabled)
        {
            w.Ui.RectOutline(x, y, wd, h, 1, Widgets.Fade(Widgets.Border, 0.45f));
            w.LabelCentred(x + wd * 0.5f, y + (h - 7) * 0.5f, 1, label, Widgets.Fade(Widgets.Dim, 0.5f));
            return;
        }

        float p = GmHold.Progress(id, x, y, wd, h, action);
        // The red fill grows left to right with the hold progress, inside the 1px outline.
        if (p > 0) w.Ui.Rect(x + 1, y + 1, (wd - 2) * p, h - 2, Widgets.Fade(Widgets.Danger, 0.35f));
        w.Ui.RectOutline(x, y, wd, h, 1, Widgets.Danger);
        w.LabelCentred(x + wd * 0.5f, y + (h - 7) * 0.5f, 1, label, Widgets.DangerText);
    }
}
