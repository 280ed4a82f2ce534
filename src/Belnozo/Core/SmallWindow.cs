using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The kit for a *small window*: a panel floating over the live world rather than a screen covering
/// it. It places and draws its own header and menu rows.
/// </summary>
internal static class SmallWindow
{
    public const float Width = 400f;
    public const float Pad = 12f;
    /// <summary>
    /// With the current values this is 400 - 24 = 376.
    /// </summary>
    public const float RowWidth = Width - Pad * 2f;
    public const float Row = 32f;        // one row's height: wide enough to be a mouse target
    public const float Step = 40f;       // a row followed by its gap
    public const float FootInset = 24f;  // a window without a footer button keeps this margin at its foot

    /// <summary>Where a window of the given size sits: centred both horizontally and vertically,
    /// with both coordinates floored to a 4-pixel grid.</summary>
    public static (float X, float Y) Place(int width, int height, float panelHeight) =>
        (MathF.Floor((width - Width) * 0.5f / 4) * 4f, MathF.Floor((height - panelHeight) * 0.5f / 4) * 4f);

    /// <summary>The standard header: the title with a rule under it.</summary>
    public static void Head(Widgets w, float x, float y, string title)
    {
        w.Label(x + Pad, y + Pad, Widgets.Large, title, Widgets.White);
        // The rule sits one pixel in from each side edge, so it stays inside the panel's border.
        w.Ui.Rect(x + 1, y + 48f, Width - 2, 1f, Widgets.Border);
    }

    /// <summary>One row of the standard windowed menu: an accent stripe, an optional glyph, and a label.
    /// `tint` recolours the row *and* the stripe under it, which is how a dangerous row reads as what
    /// it is; `labelColour` recolours the label alone. `enabled` is passed on to the row's button.</summary>
    public static void MenuRow(Widgets w, float x, float y, string label, Icon? icon, Action action,
        Vector4? tint = null, Vector4? labelColour = null, bool enabled = true)
    {
        // Only the two known tints get matching label colours; any other tint, or none, leaves the
        // label white unless labelColour is given.
        bool good = tint == Widgets.Good, danger = tint == Widgets.Danger;
        // The button is drawn with an empty caption so the label and glyph below can be placed and
        // coloured here.
        w.Button(x + Pad, y, RowWidth, Row, "", action, tint, enabled);
        var colour = labelColour ??
            (good ? Widgets.GoodText : danger ? Widgets.DangerText : Widgets.White);
        float lx = x + Pad + Pad;
        // The glyph is drawn at Pad size and the label then shifts 20 pixels right, leaving room
        // for it plus a gap.
        if (icon is Icon glyph) { Icons.Draw(w.Ui, glyph, lx, y + 10f, Pad, colour); lx += 20f; }
        w.Label(lx, y + 9f, Widgets.Body, label, colour);
    }
}
