using System.Numerics;

namespace Belnozo.Rendering;

/// <summary>
/// The little pictures a chest can wear: one per icon the storage dials list, each eight rows of
/// eight cells - '#' the body, 'o' the mark laid over it, '.' nothing - scaled to whatever square
/// a screen asks for.
/// </summary>
public static class ChestIconArt
{
    private const int Grid = 8;

    private static readonly Vector4 Body = new(0.93f, 0.88f, 0.76f, 1f);
    private static readonly Vector4 Mark = new(0.86f, 0.66f, 0.28f, 1f);

    private static readonly Dictionary<string, string[]> Art = new(StringComparer.OrdinalIgnoreCase)
    {
        ["sword"] = ["......##", ".....###", "....###.", "o..###..", ".o###...", "..o#....", ".o.o....", "o......."],
        ["axe"] = ["..###...", ".####o..", "#####o..", ".####o..", "..###o..", ".....o..", ".....o..", ".....o.."],
        ["bow"] = ["..##...o", ".#....o.", "#....o..", "#...o...", "#..o....", "#.o.....", ".#o.....", "o.##...."],
        ["shield"] = ["########", "#oooooo#", "#o####o#", "#o####o#", "#o####o#", ".#o##o#.", "..#oo#..", "...##..."],
        ["helm"] = ["..####..", ".######.", "########", "##oooo##", "##.##.##", "##.##.##", "##....##", "#......#"],
        ["armour"] = ["##....##", "###..###", "########", ".######.", ".##oo##.", ".##oo##.", ".######.", ".######."],
        ["ore"] = ["...##...", "..####..", ".##o###.", "###o####", "####o###", ".##o###.", "..####..", "...##..."],
        ["ingot"] = ["........", "..####..", ".#oooo#.", "########", "########", "#oooooo#", "########", "........"],
        ["wood"] = ["........", "########", "#o#o#o##", "########", "##o#o#o#", "########", "........", "........"],
        ["stone"] = ["........", "..###...", ".#####..", "###o###.", "####o###", "########", ".######.", "........"],
        ["flax"] = ["o..o..o.", ".o.o.o..", "..ooo...", "...#....", "...#....", "...#....", "..###...", ".#...#.."],
        ["cloth"] = ["########", "#o.o.o.#", "#.o.o.o#", "#o.o.o.#", "#.o.o.o#", "#o.o.o.#", "########", "........"],
        ["food"] = ["...o....", "..o.....", ".######.", "########", "##o#####", "########", ".######.", "..####.."],
        ["meat"] = ["..####..", ".######.", "###oo###", "###oo###", ".######.", "..####..", "....#o..", ".....oo."],
        ["fish"] = ["........", "..####..", ".######.", "#o######", ".######.", "..####..", "........", "........"],
        ["seed"] = ["...##...", "..####..", ".##o###.", ".###o##.", ".######.", "..####..", "...##...", "........"],
        ["coin"] = ["..####..", ".######.", "###oo###", "##o##o##", "##o##o##", "###oo###", ".######.", "..####.."],
        ["gem"] = ["........", ".######.", "#oo##oo#", "########", ".######.", "..####..", "...##...", "........"],
        ["key"] = [".###....", "#...#...", "#...#...", ".###oooo", ".....o.o", ".....o.o", "........", "........"],
        ["potion"] = ["...oo...", "...##...", "...##...", "..####..", ".######.", "#oooooo#", "#oooooo#", ".######."],
        ["tool"] = ["#######.", "#######.", "...o....", "...o....", "...o....", "...o....", "...o....", "...o...."],
        ["book"] = ["########", "#o######", "#o#oooo#", "#o######", "#o#ooo##", "#o######", "#o######", "########"],
        ["star"] = ["...##...", "...##...", "########", ".######.", "..####..", ".##oo##.", ".#....#.", "#......#"],
        ["flame"] = ["...#....", "...##...", "..###.#.", ".####o#.", ".##oo##.", "##oooo##", "##oooo##", ".######."],
    };

    /// <summary>Whether there is a picture for this icon id.</summary>
    public static bool Has(string id) => Art.ContainsKey(id);

    /// <summary>Every picture is eight rows of eight cells, written only in the three marks.</summary>
    public static bool WellFormed() =>
        Art.Values.All(rows => rows.Length == Grid && rows.All(row => row.Length == Grid && row.All(c => c is '.' or '#' or 'o')));

    /// <summary>Draws the picture for <paramref name="id"/> into the square at x, y; nothing for an unknown id.</summary>
    public static void Draw(UiRenderer ui, float x, float y, float size, string id, float alpha)
    {
        if (!Art.TryGetValue(id, out var rows) || size <= 0f) return;
        float cell = size / Grid;
        var body = Body with { W = Body.W * alpha };
        var mark = Mark with { W = Mark.W * alpha };
        for (int row = 0; row < rows.Length; row++)
        {
            string line = rows[row];
            // Runs of one mark are drawn as one rectangle, so a translucent picture has no seams.
            for (int col = 0; col < line.Length;)
            {
                char c = line[col];
                int end = col + 1;
                while (end < line.Length && line[end] == c) end++;
                if (c != '.')
                    ui.Rect(x + col * cell, y + row * cell, (end - col) * cell, cell, c == 'o' ? mark : body);
                col = end;
            }
        }
    }
}
