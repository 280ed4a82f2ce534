/*
 * Turns a command name into a small picture and draws it. Each entry in Makers paints shapes onto
 * a 22-cell IconCanvas. GridOf runs the matching entry once per command, calls Finish to shade the
 * shapes and ring them with an outline, and caches the resulting 24-cell grid in Made under a
 * lock. Draw fetches that grid, scales it to whole pixel cells centred in the requested square,
 * and emits one rectangle per horizontal run of a single colour.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The command row's pictures: one little picture per command, composed from rectangles, discs, rings,
/// arcs and polygons on a small grid.
///
/// <para>A command without a picture makes <see cref="Draw"/> return false, so the caller falls back to
/// its words.</para></summary>
internal static class AbilityIcons
{
    /// <summary>Each finished picture is this many cells across: the canvas plus an outline cell on
    /// every side.</summary>
    public const int Cells = 24;

    /// <summary>
    /// Unpacks a 0xRRGGBB integer into channels from 0 to 1 with opaque alpha; for example 0xFF8000
    /// gives (1, 0.502, 0, 1).
    /// </summary>
    private static Vector4 Hex(int rgb) => new(
        ((rgb >> 16) & 0xFF) / 255f, ((rgb >> 8) & 0xFF) / 255f, (rgb & 0xFF) / 255f, 1f);

    // The icons' palette.
    private static readonly Vector4 Blue = Hex(0x4F9BE0), Cyan = Hex(0x9ED8F2), White = Hex(0xF4EFE2);
    private static readonly Vector4 Grey = Hex(0x9A9DA3), DarkGrey = Hex(0x5C6068), Stone = Hex(0xB9B7AE);
    private static readonly Vector4 Red = Hex(0xD6402F), DarkRed = Hex(0x8C2420), Orange = Hex(0xF08A2E);
    private static readonly Vector4 Yellow = Hex(0xFFD84A), Green = Hex(0x58B947), DarkGreen = Hex(0x2F7A2E);
    private static readonly Vector4 Lime = Hex(0xA8E25C), Purple = Hex(0xA66AD8), DarkPurple = Hex(0x5F3590);
    private static readonly Vector4 Lavender = Hex(0xD9C2F2), Skin = Hex(0xE8C08A), Tan = Hex(0xCDB07E);
    private static readonly Vector4 Dirt = Hex(0x8A5A33), DarkDirt = Hex(0x5A3A1E), Black = Hex(0x1E1712);

    /// <summary>
    /// Keys are matched ignoring case. Each value takes a canvas and returns an action, so nothing
    /// is painted until GridOf runs that action. Coordinates are canvas cells from 0 to 22. Shapes
    /// paint in the order written, and a later shape overwrites any cell an earlier one set.
    /// </summary>
    private static readonly Dictionary<string, Func<IconCanvas, Action>> Makers = new(StringComparer.OrdinalIgnoreCase)
    {
        ["leap"] = c => () =>
        {
            c.Poly(new[] { new Vector2(11, 1), new Vector2(18, 9), new Vector2(14, 9), new Vector2(14, 16), new Vector2(8, 16), new Vector2(8, 9), new Vector2(4, 9) }, Blue);
            c.Poly(new[] { new Vector2(11, 3), new Vector2(14.5f, 8), new Vector2(11, 8) }, Cyan);
            // A rectangle covers the cells whose centres lie inside it, so Rect(4, 20, 3, 1) fills
            // columns 4 to 6 of row 20.
            c.Rect(2, 18, 6, 2, Tan); c.Rect(14, 18, 6, 2, Tan); c.Rect(4, 20, 3, 1, Tan); c.Rect(15, 20, 3, 1, Tan);
        },
        ["boulderheave"] = c => () =>
        {
            // The grey disc is painted after the stone one and replaces the cells they share.
            c.Disc(11, 9.5f, 7.5f, Stone); c.Disc(13, 12, 5.5f, Grey); c.Disc(8.5f, 6.5f, 2.2f, White);
            c.Disc(3.5f, 4.5f, 1.4f, Grey); c.Disc(19, 3.5f, 1.4f, Grey); c.Disc(20, 9, 1.1f, Grey);
            c.Rect(1, 18, 20, 2, Dirt); c.Rect(1, 20, 20, 2, DarkDirt); c.Rect(8, 17, 6, 1, DarkDirt);
        },
        ["groundslam"] = c => () =>
        {
            c.Poly(new[] { new Vector2(11, 1), new Vector2(15.5f, 17), new Vector2(6.5f, 17) }, Stone);
            c.Poly(new[] { new Vector2(4.5f, 7), new Vector2(8, 17), new Vector2(1, 17) }, Grey);
            c.Poly(new[] { new Vector2(17.5f, 7), new Vector2(21, 17), new Vector2(14, 17) }, Grey);
            c.Poly(new[] { new Vector2(11, 4), new Vector2(12.5f, 12), new Vector2(9.5f, 12) }, White);
            // Row 17 to 21 is dirt across the whole canvas, then rows 20 and 21 are repainted
            // darker. The two discs come last so they sit on top of both bands.
            c.Rect(0, 17, 22, 5, Dirt); c.Rect(0, 20, 22, 2, DarkDirt);
            c.Disc(11, 17.5f, 3, Yellow); c.Disc(11, 17.5f, 1.5f, White);
        },
        ["fissure"] = c => () =>
        {
            c.Rect(1, 5, 20, 3, Green); c.Rect(1, 8, 20, 14, Dirt); c.Rect(1, 19, 20, 3, DarkDirt);
            c.Poly(new[] { new Vector2(10, 5), new Vector2(12.5f, 5), new Vector2(12.5f, 9), new Vector2(14.5f, 12), new Vector2(12, 14.5f), new Vector2(15, 18), new Vector2(13, 22), new Vector2(10, 22), new Vector2(12, 18), new Vector2(9, 14.5f), new Vector2(11.5f, 12), new Vector2(9.5f, 9) }, Orange);
            // The yellow polygon lies within the orange one and is painted after it, so it reads
            // as the crack's bright core.
            c.Poly(new[] { new Vector2(11, 6), new Vector2(11.8f, 6), new Vector2(11.8f, 9.5f), new Vector2(13, 12), new Vector2(11, 14.5f), new Vector2(13, 18), new Vector2(12, 21), new Vector2(11, 21), new Vector2(11.5f, 18), new Vector2(10, 14.5f), new Vector2(12, 12), new Vector2(11, 9.5f) }, Yellow);
        },
        ["summonkin"] = c => () =>
        {
            // Figure coordinates scale from the top point. At scale 1.25 and top 2 the head is
            // centred at y 5.25 with radius 3, the body spans y 8.75 to 16.25, and the legs end at
            // 21.25, still inside the 22-cell canvas.
            void Sprite(float cx, float top, float scale, Vector4 body, Vector4 head)
            {
                c.Disc(cx, top + 2.6f * scale, 2.4f * scale, head);
                c.Rect(cx - 2.6f * scale, top + 5.4f * scale, 5.2f * scale, 6 * scale, body);
                c.Rect(cx - 2.6f * scale, top + 11 * scale, 2.2f * scale, 4.4f * scale, body);
                c.Rect(cx + 0.4f * scale, top + 11 * scale, 2.2f * scale, 4.4f * scale, body);
            }
            // The larger figure is drawn last, so it covers the two smaller ones where they
            // overlap.
            Sprite(4.5f, 7, 0.9f, Purple, Lavender); Sprite(17.5f, 7, 0.9f, Purple, Lavender); Sprite(11, 2, 1.25f, Blue, Skin);
        },
        ["shackle"] = c => () =>
        {
            c.Ring(9.6f, 11, 0.9f, 2.4f, DarkGrey); c.Ring(12.4f, 11, 0.9f, 2.4f, Grey);
            c.Ring(4.5f, 11, 1.9f, 4.1f, Stone); c.Ring(17.5f, 11, 1.9f, 4.1f, Stone);
            // With y pointing down, 180 degrees is to the left and 270 is straight up, so these
            // white arcs light the upper-left part of each ring.
            c.Arc(4.5f, 11, 1.9f, 4.1f, 200f, 270f, White); c.Arc(17.5f, 11, 1.9f, 4.1f, 200f, 270f, White);
        },
        ["whirlwind"] = c => () =>
        {
            c.Rect(2, 2, 18, 3, White); c.Rect(4, 6, 15, 3, Cyan); c.Rect(5, 10, 11, 3, White);
            c.Rect(7, 14, 8, 3, Cyan); c.Rect(9, 18, 4, 3, White);
            c.Rect(1, 4, 3, 1, Cyan); c.Rect(18, 8, 3, 1, White);
        },
        ["chains"] = c => () =>
        {
            c.Ring(6, 16, 2.3f, 4.6f, Stone); c.Ring(11, 11, 2.3f, 4.6f, Grey); c.Ring(16, 6, 2.3f, 4.6f, Stone);
            c.Poly(new[] { new Vector2(18, 1), new Vector2(21, 4), new Vector2(19.5f, 5.5f), new Vector2(17, 3) }, DarkGrey);
            c.Rect(1, 19, 4, 2, DarkGrey);
        },
        ["charge"] = c => () =>
        {
            c.Poly(new[] { new Vector2(21, 11), new Vector2(13, 3), new Vector2(13, 8), new Vector2(4, 8), new Vector2(4, 14), new Vector2(13, 14), new Vector2(13, 19) }, Red);
            c.Poly(new[] { new Vector2(18, 11), new Vector2(14, 7), new Vector2(14, 15) }, Orange);
            c.Rect(0, 5, 6, 2, Orange); c.Rect(0, 11, 4, 2, Yellow); c.Rect(0, 17, 6, 2, Orange);
        },
        ["venomspit"] = c => () =>
        {
            c.Poly(new[] { new Vector2(11, 1), new Vector2(6, 11), new Vector2(16, 11) }, Green);
            c.Disc(11, 14, 6.5f, Green);
            c.Disc(8.8f, 12.8f, 1.9f, Lime);
            c.Disc(3, 19, 1.4f, DarkGreen); c.Disc(19.5f, 18, 1.4f, DarkGreen); c.Disc(20, 8, 1.1f, Green);
        },
        ["enrage"] = c => () =>
        {
            c.Poly(new[] { new Vector2(11, 0), new Vector2(15, 6), new Vector2(18.5f, 10), new Vector2(19, 15), new Vector2(16.5f, 20), new Vector2(11, 22), new Vector2(5.5f, 20), new Vector2(3, 15), new Vector2(4.5f, 10), new Vector2(8, 12), new Vector2(8.5f, 6) }, Red);
            c.Poly(new[] { new Vector2(11, 6), new Vector2(14.5f, 11), new Vector2(15.5f, 16), new Vector2(13, 20), new Vector2(9, 20), new Vector2(6.5f, 16), new Vector2(8, 12), new Vector2(10.5f, 13) }, Orange);
            c.Poly(new[] { new Vector2(11, 12), new Vector2(13, 16), new Vector2(12.2f, 19), new Vector2(9.8f, 19), new Vector2(9, 16) }, Yellow);
        },
        ["regenerate"] = c => () =>
        {
            c.Rect(8, 2, 6, 18, Green); c.Rect(2, 8, 18, 6, Green);
            c.Rect(9, 3, 2, 8, Lime); c.Rect(3, 9, 8, 2, Lime);
            c.Rect(18, 1, 3, 1, White); c.Rect(19, 0, 1, 3, White);
            c.Rect(1, 17, 3, 1, White); c.Rect(2, 16, 1, 3, White);
        },
        ["burrow"] = c => () =>
        {
            c.Rect(1, 17, 20, 5, Dirt); c.Rect(1, 20, 20, 2, DarkDirt);
            c.Disc(11, 17, 7.5f, Dirt); c.Disc(11, 17, 3.6f, Black); c.Rect(0, 17, 22, 1, Tan);
            c.Poly(new[] { new Vector2(11, 15), new Vector2(6.5f, 8), new Vector2(9.5f, 8), new Vector2(9.5f, 1), new Vector2(12.5f, 1), new Vector2(12.5f, 8), new Vector2(15.5f, 8) }, Yellow);
        },
        ["shriek"] = c => () =>
        {
            c.Disc(7.5f, 11, 6, DarkRed); c.Rect(3.5f, 6.5f, 8, 2, White); c.Rect(3.5f, 13.5f, 8, 2, White);
            c.Disc(7.5f, 12.5f, 2.6f, Red);
            // A negative start angle is allowed because Arc shifts each point's angle upward until
            // it reaches the start. The outer arcs reach past the canvas edge and are clipped
            // there.
            c.Arc(7.5f, 11, 8.5f, 10, -50f, 50f, Purple); c.Arc(7.5f, 11, 12, 13.5f, -45f, 45f, Lavender); c.Arc(7.5f, 11, 15.5f, 17, -38f, 38f, Purple);
        },
        ["locked"] = c => () =>
        {
            // Degrees 180 to 360 are the upper half of the ring, given y down.
            c.Arc(11, 9, 4, 6.5f, 180f, 360f, Grey);
            c.Rect(4.5f, 9, 2.5f, 3, Grey); c.Rect(15, 9, 2.5f, 3, Grey);
            c.Rect(3, 11, 16, 10, DarkGrey); c.Rect(3, 11, 16, 2, Grey);
            c.Disc(11, 15.5f, 1.8f, Black); c.Rect(10.2f, 16, 1.6f, 3.4f, Black);
        },
    };

    /// <summary>Each picture is composed once, on first use, under this lock.</summary>
    private static readonly Dictionary<string, Vector4?[,]> Made = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Every command with a picture.</summary>
    public static IEnumerable<string> Known => Makers.Keys;

    /// <summary>Whether <paramref name="ability"/> has a picture at all.</summary>
    public static bool Has(string ability) => Makers.ContainsKey(ability);

    /// <summary>The composed picture as an indexable grid (null where the command has none). Made once
    /// per command and shared.</summary>
    public static Vector4?[,]? GridOf(string ability)
    {
        // An unknown name returns before the lock is taken. Makers is only read after
        // construction.
        if (!Makers.TryGetValue(ability, out Func<IconCanvas, Action>? make)) return null;
        // Holding the lock means a picture is composed once; a concurrent caller waits and then
        // receives the same cached array. That array is shared with every caller.
        lock (Made)
        {
            if (Made.TryGetValue(ability, out Vector4?[,]? cached)) return cached;
            IconCanvas canvas = new();
            // The first call builds the painting action for this canvas, and the trailing call
            // runs it.
            make(canvas)();
            return Made[ability] = canvas.Finish();
        }
    }

    /// <summary>Draws the picture into a <paramref name="size"/>-pixel square at (<paramref name="x"/>,
    /// <paramref name="y"/>): one filled rectangle per horizontal run of a colour.
    /// Returns false where the command has no picture, so the caller falls back to its words.</summary>
    public static bool Draw(UiRenderer ui, string ability, float x, float y, float size, bool faded = false)
    {
        Vector4?[,]? cells = GridOf(ability);
        if (cells is null) return false;

        // Whole cells, centred in the square.
        float cell = MathF.Max(1f, MathF.Floor(size / Cells));
        // The cell size is a whole number of pixels, at least 1. For size 50 the cell is 2, the
        // picture is 48 pixels, and it starts one pixel in. Below 24 pixels the picture is larger
        // than the square, and the negative margin still centres it.
        float left = MathF.Floor(x + (size - Cells * cell) * 0.5f);
        float top = MathF.Floor(y + (size - Cells * cell) * 0.5f);

        float alpha = faded ? 0.42f : 1f;
        for (int row = 0; row < Cells; row++) for (int col = 0; col < Cells; col++)
        {
            // Empty cells are left undrawn and stay transparent.
            if (cells[col, row] is not Vector4 colour) continue;
            // Only horizontal runs are merged, so height stays 1.
            int width = 1, height = 1;

            // Neighbouring cells of exactly the same colour become one rectangle.
            while (col + width < Cells && cells[col + width, row] is Vector4 next
                   && next == colour) width++;
            // If columns 3 to 7 of a row share one colour, they are drawn as one rectangle five
            // cells wide. When faded, only the alpha changes.
            ui.Rect(left + col * cell, top + row * cell, width * cell, height * cell,
                    faded ? colour with { W = alpha } : colour);
            // This skips the merged cells; the loop's own increment moves past the run.
            col += width - 1;
        }
        return true;
    }
}

/// <summary>
/// Shapes composed on a grid from rectangles, discs, rings, arcs and polygons. The centre of cell
/// <c>i</c> is <c>i + 0.5</c>.
/// </summary>
internal sealed partial class IconCanvas
{
    /// <summary>
    /// The canvas is 22 cells, and Finish adds a one-cell border, giving the 24 in
    /// AbilityIcons.Cells.
    /// </summary>
    public const int Size = 22;

    /// <summary>The colour of the outline around every picture.</summary>
    internal static readonly Vector4 OutlineColour = new(0.118f, 0.09f, 0.071f, 1f);

    /// <summary>
    /// Indexed as [column, row]; null means unpainted.
    /// </summary>
    private readonly Vector4?[,] _cells = new Vector4?[Size, Size];

    /// <summary>
    /// Tests each cell's centre against the shape and overwrites any earlier colour. Cells outside
    /// the canvas never exist, so shapes are clipped.
    /// </summary>
    private void Paint(Func<float, float, bool> inside, Vector4 colour)
    {
        for (int row = 0; row < Size; row++) for (int col = 0; col < Size; col++)
            if (inside(col + 0.5f, row + 0.5f)) _cells[col, row] = colour;
    }

    /// <summary>
    /// Half-open on both axes. Rect(2, 18, 6, 2) tests centres 2.5 to 7.5 and fills columns 2 to 7
    /// of rows 18 and 19.
    /// </summary>
    public void Rect(float x, float y, float w, float h, Vector4 colour) =>
        Paint((px, py) => px >= x && px < x + w && py >= y && py < y + h, colour);

    public void Disc(float cx, float cy, float r, Vector4 colour) =>
        Paint((px, py) => (px - cx) * (px - cx) + (py - cy) * (py - cy) <= r * r, colour);

    /// <summary>
    /// Distances are compared squared, and both radii are inclusive.
    /// </summary>
    public void Ring(float cx, float cy, float inner, float outer, Vector4 colour) =>
        Paint((px, py) =>
        {
            float d = (px - cx) * (px - cx) + (py - cy) * (py - cy);
            return d <= outer * outer && d >= inner * inner;
        }, colour);

    /// <summary>A ring segment, <paramref name="from"/> and <paramref name="to"/> in degrees with y down,
    /// so 0 is to the right and 90 is below.</summary>
    public void Arc(float cx, float cy, float inner, float outer, float from, float to, Vector4 colour) =>
        Paint((px, py) =>
        {
            // Points outside the ring are rejected before the costlier angle test.
            float dx = px - cx, dy = py - cy, d = dx * dx + dy * dy;
            if (d > outer * outer || d < inner * inner) return false;
            // Atan2 gives -180 to 180 degrees. The loop lifts the angle to at least from, so with
            // -50 to 50 a point at -170 becomes 190 and is excluded, while for 180 to 360 a point
            // straight up (-90) becomes 270 and is included.
            float degrees = MathF.Atan2(dy, dx) * 180f / MathF.PI;
            while (degrees < from) degrees += 360f;
            return degrees <= to || degrees - 360f >= from && degrees - 360f <= to;
        }, colour);

    /// <summary>Even-odd fill of a polygon.</summary>
    public void Poly(Vector2[] points, Vector4 colour) =>
        Paint((px, py) =>
        {
            bool inside = false;
            // Last starts at the final vertex, so the closing edge back to the first point is
            // tested too.
            for (int i = 0, last = points.Length - 1; i < points.Length; last = i++)
            {
                Vector2 p = points[i], q = points[last];
                // Toggles when an edge straddles the horizontal line through the cell centre and
                // meets it to the right of the centre. Straddling means the two ends have
                // different y, so the division never divides by zero.
                if (p.Y > py != q.Y > py && px < (q.X - p.X) * (py - p.Y) / (q.Y - p.Y) + p.X) inside = !inside;
            }
            return inside;
        }, colour);

    /// <summary>The finished picture, one cell larger on every side. A painted cell on the top or left
    /// edge of its shape is lightened, one on the bottom or right edge darkened, and every empty cell
    /// beside a painted one takes <see cref="OutlineColour"/>.</summary>
    public Vector4?[,] Finish()
    {
        // A cell off the canvas is never filled.
        bool Filled(int col, int row) => col >= 0 && row >= 0 && col < Size && row < Size && _cells[col, row] is not null;

        // The grid is two cells larger than the canvas, so a one-cell border surrounds it.
        Vector4?[,] grid = new Vector4?[Size + 2, Size + 2];
        for (int row = 0; row < Size; row++) for (int col = 0; col < Size; col++)
        {
            if (_cells[col, row] is not Vector4 colour) continue;
            // Any painted cell counts as filled regardless of colour, so the joins between two
            // shapes are not shaded. Top or left edges take precedence: a one-row stripe is
            // lightened. A channel of 0.5 becomes 0.65 when lightened and 0.36 when darkened.
            if (!Filled(col, row - 1) || !Filled(col - 1, row))
                colour = Vector4.Lerp(colour, Vector4.One, 0.3f) with { W = 1f };
            else if (!Filled(col, row + 1) || !Filled(col + 1, row))
                colour = new Vector4(colour.X * 0.72f, colour.Y * 0.72f, colour.Z * 0.72f, 1f);
            // Shifted by one into the bordered grid.
            grid[col + 1, row + 1] = colour;
        }

        // Runs from -1 to Size to cover the border. Only the four direct neighbours count, so a
        // cell touching a shape only diagonally stays empty.
        for (int row = -1; row <= Size; row++) for (int col = -1; col <= Size; col++)
        {
            if (Filled(col, row)) continue;
            if (Filled(col, row - 1) || Filled(col, row + 1) || Filled(col - 1, row) || Filled(col + 1, row))
                grid[col + 1, row + 1] = OutlineColour;
        }
        return grid;
    }
}
