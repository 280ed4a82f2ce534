/*
 * Draws small pixel-art icons stored as rows of characters, each character a key into a fixed
 * colour palette. Draw looks up a sprite's rows, picks a whole-number scale that fits the
 * requested square, centres the result and emits one rectangle per horizontal run of the same
 * character. WidthOf and HeightOf measure the rows for that scale choice. TickBox draws a filled,
 * outlined square and places the tick sprite inside it through Draw.
 */
using Belnozo.Rendering;
using System.Numerics;

namespace Belnozo.Core;

internal static class JournalSprites
{
    /// <summary>
    /// Unpacks 0xRRGGBB into channels from 0 to 1 with alpha 1; shifts bind tighter than &amp;, so
    /// 0xFF8000 gives (1, 0.502, 0, 1).
    /// </summary>
    private static Vector4 Hex(int rgb) => new((rgb >> 16 & 0xFF) / 255f, (rgb >> 8 & 0xFF) / 255f,
        (rgb & 0xFF) / 255f, 1f);

    /// <summary>
    /// Keys are case-sensitive, so 'd' and 'D' are separate colours; Draw skips any character
    /// missing here, just like '.'.
    /// </summary>
    private static readonly Dictionary<char, Vector4> Palette = new()
    {
        ['o'] = Hex(0x2E1D0F), ['p'] = Hex(0xF3E3B5), ['d'] = Hex(0xD6BA82),
        ['D'] = Hex(0xB38F57), ['r'] = Hex(0xC8402F), ['R'] = Hex(0x8E2B20),
        ['w'] = Hex(0xD79A55), ['W'] = Hex(0xB06E3C), ['x'] = Hex(0x7A4724),
        ['g'] = Hex(0xF4C743), ['G'] = Hex(0xFFE68B), ['h'] = Hex(0xA37A14),
        ['n'] = Hex(0x5DAA4B), ['N'] = Hex(0x377A30), ['l'] = Hex(0x93D676),
        ['b'] = Hex(0x4A90D9), ['B'] = Hex(0xA8D2F4), ['a'] = Hex(0x2B5C9A),
        ['q'] = Hex(0xE0852E), ['s'] = Hex(0x9AA0A8), ['S'] = Hex(0xCDD2D9),
        ['y'] = Hex(0xFFFFFF),
        ['k'] = Hex(0x4C6B2E), ['K'] = Hex(0x7BA24A),
    };

    /// <summary>
    /// All nine values have an entry in Rows; a value without one would make WidthOf, HeightOf and
    /// Draw throw KeyNotFoundException.
    /// </summary>
    public enum Sprite
    {
        Scroll,
        Board,
        Trophy,
        Books,
        BoardLarge,
        BookOpen,
        GemExperience,
        GemPoints,
        Tick,
    }

    // One row per line; each char a Palette key, '.' transparency.
    private static readonly Dictionary<Sprite, string[]> Rows = new()
    {
        [Sprite.Scroll] = new[]
        {
            "................",
            "..oooooooooooo..",
            ".oDpppppppppdDo.",
            ".oDDDDDDDDDDDDo.",
            "..opppppppppdo..",
            "..opddddddddpo..",
            "..opppppprpppo..",
            "..opddddrRrddo..",
            "..opppppprpppo..",
            "..opddddddddpo..",
            "..opppppppppdo..",
            ".oDDDDDDDDDDDDo.",
            ".oDpppppppppdDo.",
            "..oooooooooooo..",
            "................",
            "................",
        },
        [Sprite.Board] = new[]
        {
            "................",
            ".oooooooooooo...",
            ".owwwwwwwwwwwo..",
            ".owWWWWWWWWWWwo.",
            ".owWWWWWWWWWWWwo",
            ".owWWWWWWWWWWwo.",
            ".owwwwwwwwwwwo..",
            ".oooooxxooooo...",
            "......oxxo......",
            "...oooooxxooooo.",
            "..owwwwwxxwwwwo.",
            "..owWWWWxxWWWWwo",
            "..owwwwwxxwwwwo.",
            "..oooooooxxooo..",
            "......oxxo......",
            "......oooo......",
        },
        [Sprite.Trophy] = new[]
        {
            "................",
            "..hhhhhhhhhhhh..",
            ".hgGGggggggggh..",
            "hhgGgggggggggghh",
            "hgggGggggggggggh",
            "hgghgggggggggghh",
            ".hhhgggggggghhh.",
            "...hgggggggghh..",
            "....hhgggghhh...",
            ".....hhgghh.....",
            "......hggh......",
            "......hggh......",
            ".....hhgghh.....",
            "...hhhhhhhhhh...",
            "...hggggggggh...",
            "...hhhhhhhhhh...",
        },
        [Sprite.Books] = new[]
        {
            "................",
            ".......lnN......",
            ".rrR...lnN......",
            ".rrR...lnNqqW...",
            ".rrRbbalnNqqW...",
            ".gggggggggggg...",
            ".rrRbbalnNqqWpD.",
            ".rrRbbalnNqqWpD.",
            ".rrRbbalnNqqWpD.",
            ".rrRbbalnNqqWpD.",
            ".ggggggggggggpD.",
            ".rrRbbalnNqqWpD.",
            ".rrRbbalnNqqWpD.",
            "xxxxxxxxxxxxxxxx",
            "xWWWWWWWWWWWWWWx",
            "oooooooooooooooo",
        },
        [Sprite.Tick] = new[]
        {
            ".......yy",
            "......yyy",
            "y....yyy.",
            "yy..yyy..",
            "yyyyyy...",
            ".yyyy....",
            "..yy.....",
        },
        [Sprite.GemExperience] = new[]
        {
            "....oo....",
            "...oBBo...",
            "..oBbbBo..",
            ".oBbbbbBo.",
            "oBbbaabbBo",
            "oBbbaabbBo",
            ".oBbbbbBo.",
            "..oBbbBo..",
            "...oBBo...",
            "....oo....",
        },
        [Sprite.GemPoints] = new[]
        {
            "...oooooo...",
            "..olllllno..",
            ".olnnnnnnNo.",
            "olnnnllnnnNo",
            "olnnlnnnnnNo",
            "olnnnnnnnNNo",
            ".olnnnnnNNo.",
            "..olNNNNNo..",
            "...oooooo...",
        },
        [Sprite.BoardLarge] = new[]
        {
            "........oooo........",
            "........oxxo........",
            "..oooooooooooooooo..",
            ".owwwwwwwwwwwwwwwwo.",
            ".owWWWWWWWWWWWWWWWwo",
            ".owWppppppWWWWWWWWwo",
            ".owWpddddpWWpppppWwo",
            ".owWpdddDpWWpdddpWwo",
            ".owWpddddpWWpdDdpWwo",
            ".owWpdDddpWWpdddpWwo",
            ".owWppppppWWpppppWwo",
            ".owWWWWWWWWWWWWWWWwo",
            ".owWWWWppppWWWWWWWwo",
            ".owWWWWpddpWWWWWWWwo",
            ".owWWWWpdDpWWWWWWWwo",
            ".owWWWWppppWWWWWWWwo",
            ".owwwwwwwwwwwwwwwwo.",
            "..oooooooxxooooooo..",
            "........oxxo........",
            "........oxxo........",
            "...k..K.oxxo.K..k...",
            "..kKk.kKoxxok.kKk...",
            ".kKkKkkKKxxKKkKkKk..",
        },
        [Sprite.BookOpen] = new[]
        {
            "....................",
            ".oooooooo..oooooooo.",
            "orrrrrrrrooorrrrrrro",
            "orppppppppoppppppppo",
            "orpddddddpopddddddpo",
            "orppppppppoppppppppo",
            "orpddddddpopddddddpo",
            "orppppppppoppppppppo",
            "orpddddddpopddddddpo",
            "orppppppppoppppppppo",
            "orrRRRRRRrooRRRRRRro",
            ".oogggggooooggggggoo",
            "...oooooo..oooooo...",
            "....................",
        },
    };

    /// <summary>
    /// Uses the longest row so ragged rows still fit; sizes differ per sprite, for example Tick is
    /// 9 wide and 7 tall and BoardLarge 20 by 23.
    /// </summary>
    public static int WidthOf(Sprite sprite)
        => Rows[sprite].Max(row => row.Length);

    public static int HeightOf(Sprite sprite)
        => Rows[sprite].Length;

    /// <summary>
    /// Draw a sprite at the largest whole-pixel scale fitting <paramref name="size"/>,
    /// centred there — never stretched.
    /// </summary>
    public static void Draw(UiRenderer ui, Sprite sprite, float x, float y, float size,
        float alpha = 1f)
    {
        var data = Rows[sprite];
        int widest = WidthOf(sprite), tallest = HeightOf(sprite);
        // The larger side sets one scale for both axes: a 16x16 sprite in a 40 px square gets
        // floor(40 / 16) = 2. A square smaller than the sprite still gets scale 1, so the sprite
        // spills past it.
        var scale = MathF.Max(1f, MathF.Floor(size / Math.Max(widest, tallest)));
        // Centres the scaled sprite in the square: for that 32 px sprite in 40 px the origin is
        // floor(x + 4). A whole-number scale and a floored origin keep every rectangle edge on
        // whole pixels when the origin lies on whole pixels. An oversized sprite gets a negative
        // offset and spills equally on both sides.
        var originX = MathF.Floor(x + (size - widest * scale) * 0.5f);
        var originY = MathF.Floor(y + (size - tallest * scale) * 0.5f);
        for (var row = 0; row < data.Length; row++)
        {
            var chars = data[row];
            var col = 0;
            while (col < chars.Length)
            {
                var ch = chars[col];
                // Transparent cells and characters missing from the palette advance one column
                // with no rectangle.
                if (ch == '.' || !Palette.TryGetValue(ch, out var color))
                {
                    col++;
                    continue;
                }
                // Runs of one colour become a single rectangle.
                var length = 1;
                while (col + length < chars.Length && chars[col + length] == ch) length++;
                // Alpha only overrides when below 1; at 1 or above the palette's opaque colour is
                // kept.
                var fill = alpha < 1f ? color with { W = alpha } : color;
                // A row such as "..oooooooooooo.." becomes one rectangle 12 * scale wide starting
                // at column 2, each one scale tall.
                ui.Rect(originX + col * scale, originY + row * scale, length * scale, scale,
                    fill);
                // Jumps past the whole run so no cell is drawn twice.
                col += length;
            }
        }
    }

    /// <summary>
    /// A filled square with an outline and the tick sprite centred inside it.
    /// </summary>
    public static void TickBox(UiRenderer ui, float x, float y, float size,
        Vector4 fill, Vector4 edge)
    {
        ui.Rect(x, y, size, size, fill);
        // Outline thickness is size / 12 rounded down but at least 2: a 30 px box gets 2, a 48 px
        // box 4.
        ui.RectOutline(x, y, size, size,
            MathF.Max(2, MathF.Floor(size / 12f)), edge);
        // The tick gets 62% of the box, rounded down. In a 30 px box that is 18 px, so the 9x7
        // tick is drawn at scale 2 as 18 by 14 and centred again inside that area.
        var mark = MathF.Floor(size * 0.62f);
        Draw(ui, Sprite.Tick, x + (size - mark) * 0.5f, y + (size - mark) * 0.5f, mark);
    }
}
