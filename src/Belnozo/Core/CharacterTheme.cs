/*
 * Defines the character creator's colors as normalized RGBA vectors, plus drawing helpers that
 * build framed, sunken, raised and gold boxes out of UiRenderer.Rect calls. Most colors are
 * unpacked from 24-bit hex values by Hex. Each box helper fills its rectangle first and then draws
 * edge strips over it. Bevel is the shared edge routine, and swapping its light and dark colors
 * turns a raised box into a sunken one.
 */
using Belnozo.Rendering;
using Silk.NET.Input;
using System.Numerics;

namespace Belnozo.Core
{
    /// <summary>
    /// Character-creator palette — flat colors, tight spacing, bold ends.
    /// </summary>
    public static class CharacterTheme
    {
        /// <summary>
        /// Shifts and masks split a 24-bit RGB value into bytes and scale each to 0..1, and bits
        /// above the low 24 are dropped. For 0xF4C743, red is 244/255≈0.957, green 199/255≈0.78 and
        /// blue 67/255≈0.263.
        /// </summary>
        private static Vector4 Hex(int rgb, float alpha = 1f) => new(
            ((rgb >> 16) & 255) / 255f, ((rgb >> 8) & 255) / 255f, (rgb & 255) / 255f, alpha);

        public static readonly Vector4 Panel = Hex(0x27221C);
        public static readonly Vector4 PanelDeep = Hex(0x1C1915);
        public static readonly Vector4 Edge = Hex(0x51483A);
        public static readonly Vector4 EdgeLight = Hex(0x756852);
        public static readonly Vector4 EdgeDark = Hex(0x0C0B09);
        public static readonly Vector4 Text = Hex(0xEEE9DB);
        public static readonly Vector4 Muted = Hex(0xC4BCAC);
        public static readonly Vector4 Gold = Hex(0xF4C743);
        public static readonly Vector4 GoldLight = Hex(0xFFE68B);
        public static readonly Vector4 GoldDark = Hex(0x9A7410);
        public static readonly Vector4 GoldInk = Hex(0x2A1C00);
        public static readonly Vector4 Green = Hex(0x85CB76);
        public static readonly Vector4 Future = Hex(0x95938A);
        public static readonly Vector4 Rail = Hex(0x53514B);
        public static readonly Vector4 NodeFuture = Hex(0x2A2722);
        public static readonly Vector4 SelectedFill = Hex(0x43331B);
        public static readonly Vector4 EarnedRow = new(0.957f, 0.78f, 0.263f, 0.11f); // #F4C743 @ 0.11
        /// <summary>Row hover lift: a 5%-white wash.</summary>
        public static readonly Vector4 Hover = new(1f, 1f, 1f, 0.05f);
        public static readonly Vector4 Focus = Hex(0x9ACFEA); // selection ring

        /// <summary>INSET tier — the bevel width on cells and buttons.</summary>
        public const float Inset = 3f;
        /// <summary>FRAME tier — the window frame's border width.</summary>
        public const float FrameBorder = 7f;

        public static void Bevel(UiRenderer ui, float x, float y, float w, float h, float t,
                                 Vector4 light, Vector4 dark)
        {
            // The light strips run the full top and left edges, while the dark bottom and right
            // strips start t in so they leave the light corners uncovered. A t larger than w or h
            // gives negative strip sizes.
            ui.Rect(x, y, w, t, light);
            ui.Rect(x, y, t, h, light);
            ui.Rect(x + t, y + h - t, w - t, t, dark);
            ui.Rect(x + w - t, y + t, t, h - t, dark);
        }

        /// <summary>Sunken box: flat fill with a dark top-left, light bottom-right bevel.</summary>
        public static void Recess(UiRenderer ui, float x, float y, float w, float h,
                                  Vector4? fill = null, float inset = Inset)
        {
            // The fill goes down before the bevel so the edge strips stay visible on top of it.
            ui.Rect(x, y, w, h, fill ?? PanelDeep);
            // A dark top-left with a lighter bottom-right reads as sunken, and Raised swaps these
            // two colors.
            Bevel(ui, x, y, w, h, inset, EdgeDark, Edge);
        }

        public static void Raised(UiRenderer ui, float x, float y, float w, float h,
                                  Vector4? fill = null, float inset = Inset)
        {
            ui.Rect(x, y, w, h, fill ?? Panel);
            Bevel(ui, x, y, w, h, inset, Edge, EdgeDark);
        }

        /// <summary>
        /// The window frame — dark outline carrying the light top-left edge. One closed
        /// frame, never one per row.
        /// </summary>
        public static void WindowFrame(UiRenderer ui, float x, float y, float w, float h)
        {
            // The whole area is filled with EdgeDark first, then light top and left strips 3.5
            // wide that stop 3.5 short of the far corners, so dark stays there.
            ui.Rect(x, y, w, h, EdgeDark);
            ui.Rect(x, y, w - 3.5f, 3.5f, EdgeLight);
            ui.Rect(x, y, 3.5f, h - 3.5f, EdgeLight);
            // The 7-unit inset equals FrameBorder, so a 100×60 frame leaves an 86×46 panel.
            ui.Rect(x + 7f, y + 7f, w - 14f, h - 14f, Panel);
        }

        /// <summary>Gold rectangle, hover-lighter.</summary>
        public static void GoldButton(UiRenderer ui, float x, float y, float w, float h, bool hover)
        {
            // On hover the fill becomes GoldLight, the same color as the bevel's light edge, so
            // the top-left edge blends into the face.
            ui.Rect(x, y, w, h, hover ? GoldLight : Gold);
            Bevel(ui, x, y, w, h, Inset, GoldLight, GoldDark);
        }
    }
}
