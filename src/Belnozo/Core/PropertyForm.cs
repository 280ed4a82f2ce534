using System.Numerics;
using Belnozo.Rendering;
using static Belnozo.Rendering.Widgets;

namespace Belnozo.Core;

/// <summary>
/// Lays out the rows of a property panel. Every row has the same shape: a label, then one
/// control. A disabled row is drawn dim rather than hidden.
///
/// Paging is done by skipping rows: rows above the scroll offset are counted but neither
/// drawn nor offered, and rows that do not fit above the bottom are left out.
/// </summary>
internal sealed class PropertyForm
{
    public const float RowHeight = 28f;
    /// <summary>The verb / label column on the left of every row.</summary>
    public const float LabelColumn = 150f;
    /// <summary>Height of a stepper or text box, centred on the row.</summary>
    public const float Control = 20f;
    /// <summary>The gap between a row's edges and its contents.</summary>
    public const float Pad = 12f;

    private const float SliderWidth = 130f;

    private readonly Widgets _w;
    private readonly Action<float, float, float, float, Action> _hot;

    /// <summary>Top of the next row.</summary>
    private float _x, _y, _width, _bottom;
    /// <summary>Rows laid out so far this pass, counting the ones paged off the top.</summary>
    private int _index;
    /// <summary>Rows paged off the top of the panel - laid out, not drawn, not offered.</summary>
    private int _skip;

    public PropertyForm(Widgets w, Action<float, float, float, float, Action> hot)
    {
        _w = w;
        _hot = hot;
    }

    /// <summary>Rows the panel asked for.</summary>
    public int Count { get; private set; }
    /// <summary>Rows actually drawn this pass.</summary>
    public int Shown { get; private set; }
    /// <summary>Rows marked as changed.</summary>
    public int Changed { get; private set; }

    public void Begin(float x, float y, float width, float bottom, int scroll)
    {
        _x = x;
        _y = y;
        _width = width;
        _bottom = bottom;
        _index = 0;
        // A negative scroll is treated as zero, so the first row is always the first one offered.
        _skip = Math.Max(0, scroll);
        Count = Shown = Changed = 0;
    }

    /// <summary>Where the next row would go - for a footer drawn under a form.</summary>
    public float Cursor => _y;

    /// <summary>Whether the last row was drawn.</summary>
    public bool Drawn { get; private set; }
    /// <summary>
    /// Where the last row <i>would</i> have gone, drawn or not.
    /// </summary>
    public float LastY { get; private set; }

    /// <summary>
    /// Returns false both for rows above the scroll offset and for rows past the bottom; in either
    /// case the caller draws nothing and registers no hot area.
    /// </summary>
    private bool Place(out float y)
    {
        y = _y;
        Count++;
        LastY = _y;
        Drawn = false;
        // A row counts toward Count and LastY even when paged off or cut at the bottom, so a
        // caller can size a scrollbar from Count and Shown.
        if (_index++ < _skip)
        {
            return false;
        }
        // The half-pixel slack lets a row whose bottom lands exactly on the panel edge survive
        // float rounding; once one row misses, every later row also misses because _y stops
        // advancing.
        if (_y + RowHeight > _bottom + 0.5f)
        {
            return false;
        }
        // _y only moves for drawn rows, so skipped rows above the offset take no space and the
        // first shown row sits at the top.
        _y += RowHeight;
        Shown++;
        Drawn = true;
        return true;
    }

    private bool Open(string label, bool changed, bool enabled, bool invalid, bool focus,
        out Line line)
    {
        // Changed is counted before paging, so it reports every changed row in the form, not just
        // the visible ones.
        if (changed)
        {
            Changed++;
        }
        line = default;
        if (!Place(out float y))
        {
            return false;
        }

        // A disabled row never reports hover, so it neither lights up nor returns true to the
        // caller.
        bool hover = enabled && _w.Hovered(_x, y, _width, RowHeight);
        bool lit = hover || focus;
        if (lit)
        {
            _w.Ui.Rect(_x, y, _width, RowHeight, AccentWash);
        }
        // The accent bar on the left shows the row's state.
        Vector4 bar = !enabled ? Fade(Border, 0.3f) : invalid ? Danger : lit ? Accent : Fade(Border, 0.5f);
        _w.Ui.Rect(_x, y, 3f, RowHeight - 1f, bar);
        _w.Ui.Rect(_x, y + RowHeight - 1f, _width, 1f, Fade(Border, 0.35f));
        if (changed)
        {
            _w.Ui.Rect(_x + 5f, y + Pad, 4f, 4f, WarnText);
        }
        _w.Label(_x + Pad, y + 10f, 1, label,
            !enabled ? Fade(Dim, 0.5f) : lit ? White : Dim);

        // Cx is where every control starts, LabelColumn to the right of the row's left edge, so
        // controls line up down the panel.
        line = new Line(
            y,
            _x + LabelColumn,
            lit,
            hover,
            !enabled ? Fade(Border, 0.45f) : invalid ? Danger : lit ? Accent : Border,
            !enabled ? Fade(Dim, 0.5f) : invalid ? DangerText : White);
        return true;
    }

    /// <summary>A unit in the far corner, so a slider's number never means the wrong thing.</summary>
    private void Unit(in Line line, string unit, bool enabled, bool invalid)
    {
        if (unit.Length == 0)
        {
            return;
        }
        // Invalid is checked before disabled here, the reverse of the bar in Open, so an invalid
        // unit stays red even on a disabled row.
        _w.LabelRight(_x + _width - Pad, line.Y + 10f, 1, unit,
            invalid ? DangerText : !enabled ? Fade(Dim, 0.5f) : line.Lit ? White : Dim);
    }

    private void Box(float x, float y, float width, Vector4 edge, Vector4 fill)
    {
        _w.Ui.Rect(x, y, width, Control, fill);
        _w.Ui.RectOutline(x, y, width, Control, 1f, edge);
    }

    // ---- rows ---------------------------------------------------------------

    /// <summary>A section heading, dim, plus an optional right-aligned corner button.</summary>
    /// <remarks>
    /// The corner button is danger-tinted when <paramref name="tint"/> is <c>Danger</c>.
    /// </remarks>
    public void Heading(string text, string? corner = null, Action? press = null,
        Vector4? tint = null)
    {
        if (!Place(out float y))
        {
            return;
        }
        _w.Ui.Rect(_x, y, _width, RowHeight, Panel);
        _w.Ui.Rect(_x, y + RowHeight - 1f, _width, 1f, Border);
        _w.Label(_x + Pad, y + 10f, 1, text, Dim);

        float stop = _x + _width - Pad;
        if (corner is { Length: > 0 })
        {
            // The button is the text width plus one Pad, so a corner of width 40 gives a 52-wide
            // button ending Pad in from the right edge.
            float width = BitmapFont.Measure(corner, 1) + Pad;
            float left = _x + _width - Pad - width;
            bool hover = _w.Hovered(left, y + 4f, width, Control);
            _w.Ui.Rect(left, y + 4f, width, Control, hover ? AccentWash : PanelLight);
            _w.Ui.RectOutline(left, y + 4f, width, Control, 1f,
                hover ? Accent : tint ?? Border);
            _w.LabelCentred(left + width * 0.5f, y + 10f, 1, corner,
                tint == Danger ? DangerText : White);
            if (press is not null)
            {
                _hot(left, y + 4f, width, Control, press);
            }
            // The rule after the heading text stops 8 short of the corner button; if the text
            // already reaches it, no rule is drawn.
            stop = left - 8f;
        }

        float rule = _x + Pad + BitmapFont.Measure(text, 1) + 8f;
        if (stop > rule)
        {
            _w.Ui.Rect(rule, y + 14f, stop - rule, 1f, Border);
        }
    }

    /// <summary>A quiet line under the form - a note, a grey-why, an escape hatch.</summary>
    public void Note(string text, Vector4? colour = null)
    {
        if (!Place(out float y))
        {
            return;
        }
        _w.Label(_x + Pad, y + 10f, 1, text, colour ?? Dim);
    }

    /// <summary><c>[-] value [+]</c> - an exact numeric, <i>or</i> (value empty) a step nudge.</summary>
    public bool Stepper(string label, string value, string unit,
        Action less, Action more, bool changed = false, bool enabled = true, bool invalid = false)
    {
        if (!Open(label, changed, enabled, invalid, focus: false, out var line))
        {
            return false;
        }
        float y = line.Y + 4f;
        Box(line.Cx, y, Control, line.Box, PanelLight);
        _w.LabelCentred(line.Cx + 10f, y + 6f, 1, "-", line.Value);
        Box(line.Cx + 24f, y, 64f, line.Box, Panel);
        // The value is drawn at scale 2 in a 64-wide box with no Fit, so long values are not cut
        // here.
        _w.LabelCentred(line.Cx + 56f, y + 3f, 2, value, line.Value);
        Box(line.Cx + 92f, y, Control, line.Box, PanelLight);
        _w.LabelCentred(line.Cx + 102f, y + 6f, 1, "+", line.Value);
        if (enabled)
        {
            _hot(line.Cx, y, Control, Control, less);
            _hot(line.Cx + 92f, y, Control, Control, more);
        }
        Unit(line, unit, enabled, invalid);
        return line.Hover;
    }

    /// <summary><c>[&lt;] value [&gt;]</c> - an ordered walk (tier, grip strength).</summary>
    public bool Choice(string label, string value, string unit,
        Action back, Action forward, bool changed = false, bool enabled = true,
        Vector4? valueColour = null)
    {
        if (!Open(label, changed, enabled, false, false, out var line))
        {
            return false;
        }
        float y = line.Y + 4f;
        Box(line.Cx, y, Control, line.Box, PanelLight);
        _w.LabelCentred(line.Cx + 10f, y + 6f, 1, "<", line.Value);
        Box(line.Cx + 24f, y, 120f, line.Box, Panel);
        // The value box is 120 wide; Fit leaves 4 on each side, so at scale 2 up to 9 characters
        // show.
        _w.LabelCentred(line.Cx + 84f, y + 3f, 2, Fit(value, 120f - 8f), valueColour ?? line.Value);
        Box(line.Cx + 148f, y, Control, line.Box, PanelLight);
        _w.LabelCentred(line.Cx + 158f, y + 6f, 1, ">", line.Value);
        if (enabled)
        {
            _hot(line.Cx, y, Control, Control, back);
            _hot(line.Cx + 148f, y, Control, Control, forward);
        }
        Unit(line, unit, enabled, false);
        return line.Hover;
    }

    /// <summary><c>[ on ][ off ]</c> as one control.</summary>
    public bool Toggle(string label, bool on, string onText, string offText,
        Action press, bool changed = false, bool enabled = true)
    {
        if (!Open(label, changed, enabled, false, false, out var line))
        {
            return false;
        }
        float y = line.Y + 4f;
        const float half = 44f;
        Vector4 onFill = on ? Fade(Good, 0.35f) : Panel;
        Vector4 onEdge = on ? Good : line.Box;
        Vector4 offFill = on ? Panel : PanelLight;
        _w.Ui.Rect(line.Cx, y, half, Control, onFill);
        _w.Ui.RectOutline(line.Cx, y, half, Control, 1f, onEdge);
        _w.LabelCentred(line.Cx + half * 0.5f, y + 6f, 1, onText,
            on ? GoodText : Fade(Dim, 0.6f));
        _w.Ui.Rect(line.Cx + half, y, half, Control, offFill);
        _w.Ui.RectOutline(line.Cx + half, y, half, Control, 1f, line.Box);
        _w.LabelCentred(line.Cx + half + half * 0.5f, y + 6f, 1, offText, on ? Fade(Dim, 0.6f) : White);
        if (enabled)
        {
            // Either half presses, so a miss lands on the other one rather than nothing.
            _hot(line.Cx, y, half * 2f, Control, press);
        }
        return line.Hover;
    }

    /// <summary>A text box that is also how you type it - clicked, the keys go there.</summary>
    public bool Field(string label, string value, string unit,
        bool editing, Action focus, float width = 170f, bool changed = false)
    {
        // A field is always enabled, and editing doubles as focus so the row stays lit while
        // typing.
        if (!Open(label, changed, enabled: true, false, editing, out var line))
        {
            return false;
        }
        float y = line.Y + 4f;
        Box(line.Cx, y, width, editing ? Accent : line.Box, Panel);
        string text = Fit(value, width - 14f);
        _w.Label(line.Cx + 6f, y + 3f, 2, text, White);
        if (editing)
        {
            // The caret sits just past the measured width of the shown text, so it follows the cut
            // text rather than the full value.
            _w.Ui.Rect(line.Cx + 7f + BitmapFont.Measure(text, 2), y + 3f, 1f, 14f, Accent);
        }
        // Clicking the box focuses it.
        _hot(line.Cx, y, width, Control, focus);
        // Unlike the other controls, the box is offered even without an enabled flag; clicking it
        // always runs focus.
        Unit(line, unit, enabled: true, invalid: false);
        return line.Hover;
    }

    /// <summary>
    /// A bar you drag, with its value beside it, and an optional <c>-</c> / <c>+</c> at the
    /// far end.
    /// </summary>
    public bool Slider(string label, float fraction, string value, Action<float> set,
        Action? less = null, Action? more = null, bool changed = false, bool enabled = true)
    {
        if (!Open(label, changed, enabled, false, false, out var line))
        {
            return false;
        }
        float y = line.Y + 4f;
        float clamped = Math.Clamp(fraction, 0f, 1f);
        Box(line.Cx, y, SliderWidth, line.Box, Panel);
        // A fraction outside 0..1 is clamped for drawing only; the caller's value is left as it
        // is.
        _w.Ui.Rect(line.Cx + 1f, y + 1f, (SliderWidth - 2f) * clamped, Control - 2f, Border);
        _w.Ui.Rect(line.Cx + (SliderWidth - 2f) * clamped - 1f, y - 1f, 4f, Control + 2f,
            enabled ? Accent : line.Box);
        _w.Label(line.Cx + SliderWidth + 8f, y + 3f, 2, value, line.Value);
        if (enabled)
        {
            // The lambda reads the mouse when the hot area fires, not when the row is drawn,
            // giving a fraction from 0 at Cx to 1 at Cx + SliderWidth.
            _hot(line.Cx, y - 1f, SliderWidth, Control + 2f, () =>
                set(Math.Clamp((_w.Mouse.X - line.Cx) / SliderWidth, 0f, 1f)));
        }
        // The end buttons appear only when both less and more are given; one alone draws nothing.
        if (less is null || more is null)
        {
            return line.Hover;
        }
        // The two end buttons are right-aligned: two Control widths plus a 4 gap, ending Pad in
        // from the right edge.
        float end = _x + _width - Pad - 2f * Control - 4f;
        Box(end, y, Control, line.Box, PanelLight);
        _w.LabelCentred(end + 10f, y + 6f, 1, "-", line.Value);
        Box(end + Control + 4f, y, Control, line.Box, PanelLight);
        _w.LabelCentred(end + Control + 14f, y + 6f, 1, "+", line.Value);
        if (!enabled)
        {
            return line.Hover;
        }
        _hot(end, y, Control, Control, less);
        _hot(end + Control + 4f, y, Control, Control, more);
        return line.Hover;
    }

    /// <summary>
    /// Colour - the swatch is the value, and pressing the row runs <paramref name="press"/>.
    /// </summary>
    public bool Swatch(string label, Vector4 colour, string value,
        Action? press = null, bool focus = false, bool changed = false)
    {
        if (!Open(label, changed, enabled: true, invalid: false, focus, out var line))
        {
            return false;
        }
        _w.Ui.Rect(line.Cx, line.Y + 6f, 16f, 16f, colour);
        _w.Ui.RectOutline(line.Cx, line.Y + 6f, 16f, 16f, 1f, line.Box);
        _w.Label(line.Cx + 24f, line.Y + 7f, 2, value, White);
        if (press is not null)
        {
            // The whole row is the hot area, not only the swatch.
            _hot(_x, line.Y, _width, RowHeight, press);
        }
        return line.Hover;
    }

    /// <summary>
    /// A row of palette chips.
    ///
    /// <paramref name="from"/> / <paramref name="take"/> page the chips through a palette
    /// longer than fits; <paramref name="chosen"/> is ringed.
    /// </summary>
    public bool Swatches(string label, IReadOnlyList<Vector4> colours, Action<int> pick,
        int from = 0, int take = 13, int chosen = -1)
    {
        if (!Open(label, false, true, false, false, out var line))
        {
            return false;
        }
        // Chips stop at take, at the end of the palette, or when the next 16-wide chip would cross
        // the right padding, whichever comes first.
        for (int i = 0; i < take && from + i < colours.Count; i++)
        {
            float cx = line.Cx + i * 18f;
            if (cx + 16f > _x + _width - Pad)
            {
                break;
            }
            // The palette index is copied into a local so each lambda picks its own chip.
            int at = from + i;
            bool hover = _w.Hovered(cx, line.Y + 6f, 16f, 16f);
            _w.Ui.Rect(cx, line.Y + 6f, 16f, 16f, colours[at]);
            _w.Ui.RectOutline(cx, line.Y + 6f, 16f, 16f,
                at == chosen ? 2 : 1,
                at == chosen || hover ? Accent : Border);
            _hot(cx, line.Y + 4f, 18f, Control, () => pick(at));
        }
        return line.Hover;
    }

    /// <summary>A read-only row - a count, a readout, a list end.</summary>
    public bool Read(string label, string value, string unit = "", bool enabled = true)
    {
        if (!Open(label, false, enabled, false, false, out var line))
        {
            return false;
        }
        _w.Label(line.Cx, line.Y + 7f, 2, Fit(value, _width - LabelColumn - Pad - 60f), line.Value);
        Unit(line, unit, enabled, false);
        return line.Hover;
    }

    /// <summary>
    /// An action that names itself in the control - <c>[Save]</c>, <c>[New Structure]</c>.
    /// The button starts at <see cref="LabelColumn"/>, so it lines up under every other
    /// row's control.
    /// </summary>
    public bool Press(string label, string text, Action press, bool enabled = true)
    {
        if (!Open(label, false, enabled, false, false, out var line))
        {
            return false;
        }
        float y = line.Y + 4f;
        // The button stretches from Cx to the right padding, so its width follows the panel width.
        float width = _x + _width - Pad - line.Cx;
        _w.Ui.Rect(line.Cx, y, width, Control, line.Hover ? AccentWash : PanelLight);
        _w.Ui.RectOutline(line.Cx, y, width, Control, 1f, line.Box);
        if (line.Hover)
        {
            _w.Ui.Rect(line.Cx, y, 2f, Control, Accent);
        }
        _w.LabelCentred(line.Cx + width * 0.5f, y + 6f, 1, Fit(text, width - 8f, 1), line.Value);
        if (enabled)
        {
            _hot(line.Cx, y, width, Control, press);
        }
        return line.Hover;
    }

    /// <summary>Cuts <paramref name="text"/> to the characters that fit in <paramref name="room"/> at <paramref name="scale"/>.</summary>
    private static string Fit(string text, float room, int scale = 2)
    {
        // Each character is taken as 6 pixels per scale step; a room under one cell gives an empty
        // string, and cutting is by UTF-16 units.
        int cells = Math.Max(0, (int)(room / (6 * scale)));
        return text.Length <= cells ? text : text[..cells];
    }

    /// <summary>One row, as the caller sees it - where to draw, where the eye is, where the mouse is.</summary>
    private readonly record struct Line(
        float Y, float Cx, bool Lit, bool Hover, Vector4 Box, Vector4 Value);
}
