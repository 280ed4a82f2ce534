using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>Shared drawing for the journal's pages: list rows, status pills, headings, rules,
/// progress bars and wrapped text. Every ink comes from <see cref="CharacterTheme"/> or the few
/// colours defined here.</summary>
internal static class JournalKit
{
    /// <summary>
    /// Unpacks 0xRRGGBB into 0..1 channels with full alpha; for example, 0x8fcbf2 gives a red of
    /// 143/255.
    /// </summary>
    private static Vector4 Hex(int rgb) => new(
        (rgb >> 16 & 0xff) / 255f, (rgb >> 8 & 0xff) / 255f, (rgb & 0xff) / 255f, 1f);

    public static readonly Vector4 Ivory = CharacterTheme.Text;

    public static readonly Vector4 Muted = CharacterTheme.Muted;
    public static readonly Vector4 Gold = CharacterTheme.Gold;
    public static readonly Vector4 Green = CharacterTheme.Green;

    /// The done state and its deeper edging - distinct from "selected".
    public static readonly Vector4 GreenEdge = Hex(0x2f5f2b);
    public static readonly Vector4 GreenFill = Hex(0x5fbf55);
    public static readonly Vector4 Blue = Hex(0x8fcbf2);
    public static readonly Vector4 QuestGold = CharacterTheme.Gold;

    /// <summary>The whole-pixel top at which text of <paramref name="scale"/> sits centred in a
    /// row, so a fractional coordinate never draws a seam.</summary>
    public static float Mid(float y, float height, int scale) => MathF.Floor(y + (height - (7 * scale)) * 0.5f);

    /// <summary>A list row. Selected is the selected-cell ground plus a gold edge, NOT a wash the
    /// colour of a DONE row.</summary>
    public static void Plate(UiRenderer ui, float x, float y, float w, float h, bool selected, bool hover)
    {
        if (selected)
        {
            ui.Rect(x, y, w, h, CharacterTheme.SelectedFill);
            ui.RectOutline(x, y, w, h, 2f, CharacterTheme.Gold);
            return;
        }

        CharacterTheme.Recess(ui, x, y, w, h);
        if (hover) ui.Rect(x + 2f, y + 2f, w - 4f, h - 4f, CharacterTheme.Hover);
    }

    /// <summary>A pill for a status - read at a glance. Returns the advance so the next one can
    /// sit beside it.</summary>
    public static float Pill(Widgets w, float x, float y, string text, Vector4 ink, int scale = 2)
    {
        float width = BitmapFont.Measure(text, scale) + 18f;
        float height = (7 * scale) + 12f;
        // The fill is the ink at 14% alpha, with a full-strength outline and text.
        w.Ui.Rect(x, y, width, height, ink with { W = 0.14f });
        w.Ui.RectOutline(x, y, width, height, 2f, ink);
        w.Label(x + 9f, y + 6f, scale, text, ink);
        return width;
    }

    /// One pill's own height, for laying the next one under it.
    public static float PillHeight(int scale = 2) => (7 * scale) + 12f;

    /// <summary>A page's heading: ALL CAPS down the left, its figure right-aligned to the column's
    /// edge, both snapped to whole pixels. When the two do not fit, the heading shrinks first, then
    /// the figure.</summary>
    public static void Heading(Widgets w, float x, float y, float width, float height,
        string left, int leftScale, string right = "", Vector4? rightInk = null, int rightScale = 2)
    {
        // Only the heading and figure widths plus a 16 gap are checked. The heading never goes
        // below scale 2 or the figure below 1; past that the loop stops and the text may overflow.
        while (right.Length > 0 && BitmapFont.Measure(left, leftScale) + 16f
            + BitmapFont.Measure(right, rightScale) > width)
        {
            if (leftScale > 2) leftScale--;
            else if (rightScale > 1) rightScale--;
            else break;
        }

        w.Label(x, Mid(y, height, leftScale), leftScale, left, Ivory);
        if (right.Length > 0) w.LabelRight(x + width, Mid(y, height, rightScale), rightScale, right, rightInk ?? Muted);
    }

    /// <summary>A thin horizontal rule in the edge colour.</summary>
    public static void Rule(UiRenderer ui, float x, float y, float w) =>
        ui.Rect(x, y, w, 2f, CharacterTheme.Edge);

    /// <summary>A thin track with a fill at <paramref name="fraction"/> (0..1).</summary>
    public static void Line(UiRenderer ui, float x, float y, float w, float h, float fraction, Vector4 ink)
    {
        ui.Rect(x, y, w, h, CharacterTheme.PanelDeep);
        ui.RectOutline(x, y, w, h, 1f, CharacterTheme.Edge);
        float fill = (w - 2f) * Math.Clamp(fraction, 0f, 1f);
        // A fill under one pixel is skipped, so a tiny fraction shows an empty track.
        if (fill >= 1f) ui.Rect(x + 1f, y + 1f, fill, h - 2f, ink);
    }

    /// <summary>Plain text wrapped to <paramref name="width"/> at a journal scale.</summary>
    public static List<string> Wrap(string text, int scale, float width, int lines) =>
        InventoryScreen.WrapWords(text, Math.Max(4, (int)(width / (6 * scale))), lines);

    /// <summary>Draws wrapped text with <paramref name="ink"/> and returns the next line's y.</summary>
    public static float Wrapped(Widgets w, float x, float y, float width, int scale, string text,
        Vector4 ink, int lines = 6)
    {
        float step = (7 * scale) + 8f;
        foreach (string line in Wrap(text, scale, width, lines))
        {
            w.Label(x, y, scale, line, ink);
            y += step;
        }

        return y;
    }
}
