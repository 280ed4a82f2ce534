using System.Numerics;

namespace Belnozo.Rendering;

/// <summary>
/// The chrome's small block icons: each <see cref="Icon"/> is a handful of rectangles on a
/// 12 x 12 grid, in a first colour and a second one (the writing, the seal, the edge), scaled to
/// whatever size a screen asks for. No two rectangles of one icon overlap, so a translucent icon
/// has no darker seams.
/// </summary>
public static class Icons
{
    private const int Grid = 12;

    // One rectangle of an icon: its cell, its size in cells, and whether it takes the second colour.
    private readonly record struct Cell(int X, int Y, int W, int H, bool Second = false);

    private static Cell A(int x, int y, int w, int h) => new(x, y, w, h);
    private static Cell B(int x, int y, int w, int h) => new(x, y, w, h, true);

    // Each icon as written: the body first, then the marks laid over it.
    private static readonly Dictionary<Icon, Cell[]> Drawn = new()
    {
        [Icon.Bag] = [A(4, 1, 4, 1), A(3, 2, 1, 2), A(8, 2, 1, 2), A(2, 4, 8, 1), A(1, 5, 10, 6), B(5, 6, 2, 2)],
        [Icon.Map] = [A(1, 2, 3, 8), A(4, 3, 4, 8), A(8, 2, 3, 8), B(5, 5, 2, 2)],
        [Icon.Character] = [A(4, 1, 4, 4), A(3, 6, 6, 5), A(2, 7, 1, 3), A(9, 7, 1, 3)],
        [Icon.Jobs] = [A(2, 2, 8, 9), B(5, 1, 2, 1), B(3, 4, 6, 1), B(3, 6, 6, 1), B(3, 8, 4, 1)],
        [Icon.Weapon] = [A(8, 1, 3, 1), A(7, 2, 3, 1), A(6, 3, 3, 1), A(5, 4, 3, 1), A(4, 5, 3, 1), B(2, 6, 4, 1), B(3, 7, 2, 1), B(2, 8, 1, 1), A(1, 9, 2, 2)],
        [Icon.Armour] = [A(1, 1, 3, 3), A(8, 1, 3, 3), A(4, 2, 4, 1), A(2, 4, 8, 7), B(5, 5, 2, 4)],
        [Icon.Material] = [A(2, 3, 8, 3), B(2, 6, 8, 1), A(1, 7, 10, 3)],
        [Icon.Ammunition] = [A(9, 1, 2, 2), A(8, 3, 1, 1), A(7, 4, 1, 1), A(6, 5, 1, 1), A(5, 6, 1, 1), A(4, 7, 1, 1), B(1, 8, 3, 1), B(2, 9, 2, 1), B(1, 10, 1, 1)],
        [Icon.Coin] = [A(4, 1, 4, 1), A(2, 2, 8, 1), A(1, 3, 10, 6), A(2, 9, 8, 1), A(4, 10, 4, 1), B(5, 4, 2, 4)],
        [Icon.Furniture] = [A(2, 1, 2, 5), A(2, 6, 8, 2), A(2, 8, 1, 3), A(9, 8, 1, 3), B(4, 3, 5, 1)],
        [Icon.Vehicle] = [A(3, 3, 5, 2), A(1, 5, 10, 3), B(2, 8, 2, 2), B(8, 8, 2, 2)],
        [Icon.Health] = [A(2, 2, 3, 1), A(7, 2, 3, 1), A(1, 3, 10, 3), A(2, 6, 8, 1), A(3, 7, 6, 1), A(4, 8, 4, 1), A(5, 9, 2, 1)],
        [Icon.Stamina] = [A(6, 1, 3, 1), A(5, 2, 3, 1), A(4, 3, 3, 1), A(3, 4, 6, 2), A(6, 6, 2, 1), A(5, 7, 2, 1), A(4, 8, 2, 1), A(3, 9, 2, 2)],
        [Icon.Damage] = [A(5, 1, 2, 3), A(1, 5, 3, 2), A(8, 5, 3, 2), A(5, 8, 2, 3), B(4, 4, 4, 4)],
        [Icon.Forging] = [A(2, 3, 8, 2), A(1, 3, 1, 1), A(4, 5, 4, 2), A(3, 7, 6, 1), A(2, 8, 8, 2), B(9, 1, 2, 2)],
        [Icon.Harvesting] = [A(3, 1, 6, 1), A(2, 2, 2, 1), A(8, 2, 2, 1), B(5, 2, 2, 9)],
        [Icon.Cooking] = [A(1, 5, 10, 1), A(2, 6, 8, 4), A(3, 10, 6, 1), B(3, 1, 1, 3), B(6, 1, 1, 3), B(9, 1, 1, 3)],
        [Icon.Fishing] = [A(2, 4, 6, 4), A(1, 5, 1, 2), A(8, 3, 1, 6), A(9, 2, 2, 2), A(9, 8, 2, 2), B(3, 5, 1, 1)],
        [Icon.Farming] = [A(5, 2, 2, 9), A(2, 3, 3, 2), A(7, 5, 3, 2), B(1, 10, 10, 1)],
        [Icon.Smithing] = [A(1, 2, 7, 3), A(8, 3, 2, 1), B(4, 5, 2, 6)],
        [Icon.Craft] = [A(2, 1, 2, 6), A(1, 7, 4, 1), B(2, 8, 2, 3), A(7, 1, 3, 3), B(8, 4, 1, 7)],
        [Icon.Salvage] = [A(1, 1, 2, 2), A(3, 3, 2, 2), A(5, 5, 2, 2), A(7, 7, 2, 2), A(9, 9, 2, 2), B(9, 1, 2, 2), B(1, 9, 2, 2)],
        [Icon.Drop] = [A(5, 1, 2, 6), A(3, 5, 2, 2), A(7, 5, 2, 2), A(4, 7, 4, 1), A(5, 8, 2, 1), B(1, 10, 10, 1)],
        [Icon.Sort] = [A(1, 2, 10, 2), A(1, 5, 7, 2), A(1, 8, 4, 2)],
        [Icon.Equip] = [A(5, 1, 2, 6), A(3, 3, 2, 2), A(7, 3, 2, 2), B(1, 8, 10, 3)],
        [Icon.Close] = [A(1, 1, 2, 2), A(3, 3, 2, 2), A(5, 5, 2, 2), A(7, 7, 2, 2), A(9, 9, 2, 2), A(9, 1, 2, 2), A(7, 3, 2, 2), A(3, 7, 2, 2), A(1, 9, 2, 2)],
        [Icon.Cull] = [A(2, 2, 8, 8), B(4, 4, 4, 4)],
        [Icon.Ruin] = [A(1, 9, 10, 2), A(2, 5, 2, 4), A(6, 3, 2, 6), B(9, 6, 2, 3)],
        [Icon.Post] = [A(1, 3, 10, 7), B(2, 4, 2, 1), B(4, 5, 4, 1), B(8, 4, 2, 1)],
        [Icon.Meat] = [A(3, 2, 6, 6), A(2, 3, 1, 4), A(9, 3, 1, 4), B(7, 8, 2, 2), B(9, 9, 2, 2)],
        [Icon.Journal] = [A(2, 1, 8, 10), B(3, 1, 1, 10), B(5, 3, 4, 1), B(5, 5, 4, 1)],
        [Icon.Trophy] = [A(2, 1, 8, 1), A(3, 2, 6, 4), A(1, 2, 1, 3), A(10, 2, 1, 3), A(5, 6, 2, 3), B(3, 9, 6, 2)],
        [Icon.Block] = [A(2, 2, 8, 2), A(2, 4, 4, 6), B(6, 4, 4, 6)],
        [Icon.Quarter] = [A(1, 1, 5, 5), B(6, 1, 5, 5), B(1, 6, 5, 5), A(6, 6, 5, 5)],
        [Icon.Carve] = [A(1, 9, 10, 2), A(7, 1, 2, 6), B(6, 7, 4, 2)],
        [Icon.Paint] = [A(3, 1, 6, 5), B(5, 6, 2, 5)],
        [Icon.Piece] = [A(2, 4, 4, 4), A(6, 2, 4, 4), B(6, 6, 4, 4)],
        [Icon.Door] = [A(2, 1, 8, 10), B(4, 3, 4, 6), A(8, 6, 1, 1)],
        [Icon.Floor] = [A(1, 8, 4, 2), A(5, 8, 3, 2), A(8, 8, 3, 2), B(1, 10, 10, 1)],
        [Icon.Undo] = [A(3, 2, 2, 1), A(2, 3, 2, 1), A(1, 4, 9, 2), A(2, 6, 2, 1), A(3, 7, 2, 1), A(9, 6, 2, 4)],
        [Icon.Redo] = [A(7, 2, 2, 1), A(8, 3, 2, 1), A(2, 4, 9, 2), A(8, 6, 2, 1), A(7, 7, 2, 1), A(1, 6, 2, 4)],
        [Icon.Sign] = [A(1, 2, 10, 5), B(5, 7, 2, 4)],
        [Icon.Lantern] = [A(4, 1, 4, 1), A(3, 2, 6, 2), A(3, 4, 1, 5), A(8, 4, 1, 5), B(4, 4, 4, 5), A(3, 9, 6, 2)],
        [Icon.Shield] = [A(1, 1, 10, 5), A(2, 6, 8, 2), A(3, 8, 6, 1), A(4, 9, 4, 1), A(5, 10, 2, 1), B(5, 2, 2, 6)],
        [Icon.People] = [A(2, 2, 3, 3), A(1, 6, 5, 5), B(7, 1, 3, 3), B(6, 5, 5, 6)],
        [Icon.Deed] = [A(3, 2, 6, 8), B(1, 1, 2, 3), B(9, 8, 2, 3), B(4, 4, 4, 1), B(4, 6, 3, 1), B(6, 8, 2, 2)],
        [Icon.Pillar] = [A(2, 1, 8, 2), A(4, 3, 4, 6), A(2, 9, 8, 2), B(5, 4, 1, 4)],
        [Icon.Boss] = [A(3, 2, 6, 5), A(2, 3, 1, 3), A(9, 3, 1, 3), A(4, 7, 4, 2), B(4, 4, 1, 1), B(7, 4, 1, 1), B(1, 10, 10, 1)],
        [Icon.At] = [A(2, 1, 8, 1), A(1, 2, 1, 8), A(10, 2, 1, 6), A(2, 10, 8, 1), A(4, 4, 3, 1), A(4, 5, 1, 2), A(7, 4, 1, 4), A(4, 7, 3, 1), B(5, 5, 2, 2)],
    };

    // Each icon as it is drawn: the marks cut out of the body, and the grid laid again as row runs
    // joined down the rows, so no two rectangles cover one cell.
    private static readonly Dictionary<Icon, Cell[]> Shapes = Drawn.ToDictionary(pair => pair.Key, pair => Flatten(pair.Value));

    private static Cell[] Flatten(Cell[] cells)
    {
        // 0 is empty, 1 the body, 2 a mark.
        var grid = new int[Grid, Grid];
        foreach (var cell in cells)
            for (int y = cell.Y; y < cell.Y + cell.H; y++)
                for (int x = cell.X; x < cell.X + cell.W; x++)
                    grid[x, y] = cell.Second ? 2 : 1;
        var taken = new bool[Grid, Grid];
        var flat = new List<Cell>();
        for (int y = 0; y < Grid; y++)
        {
            for (int x = 0; x < Grid;)
            {
                int ink = grid[x, y];
                if (ink == 0 || taken[x, y]) { x++; continue; }
                int right = x;
                while (right < Grid && grid[right, y] == ink && !taken[right, y]) right++;
                int bottom = y + 1;
                while (bottom < Grid && Enumerable.Range(x, right - x).All(i => grid[i, bottom] == ink && !taken[i, bottom])) bottom++;
                for (int j = y; j < bottom; j++)
                    for (int i = x; i < right; i++)
                        taken[i, j] = true;
                flat.Add(new Cell(x, y, right - x, bottom - y, ink == 2));
                x = right;
            }
        }
        return flat.ToArray();
    }

    /// <summary>How many rectangles an icon is drawn with; 0 for one with no drawing.</summary>
    public static int RectCount(Icon icon) => Shapes.TryGetValue(icon, out var cells) ? cells.Length : 0;

    /// <summary>
    /// Draws an icon in a square of <paramref name="size"/> at (<paramref name="x"/>, <paramref name="y"/>):
    /// the body in <paramref name="colour"/> and its marks in <paramref name="second"/>, or in the
    /// body's colour darkened when none is given.
    /// </summary>
    public static void Draw(UiRenderer ui, Icon icon, float x, float y, float size, Vector4 colour, Vector4? second = null)
    {
        if (!Shapes.TryGetValue(icon, out var cells)) return;
        var mark = second ?? new Vector4(colour.X * 0.65f, colour.Y * 0.65f, colour.Z * 0.65f, colour.W);
        float unit = size / Grid;
        foreach (var cell in cells)
            ui.Rect(x + cell.X * unit, y + cell.Y * unit, cell.W * unit, cell.H * unit, cell.Second ? mark : colour);
    }

    /// <summary>
    /// The icon's figure grown by <paramref name="grow"/> pixels all round, in one colour - the
    /// halo an outline is drawn from. Each pixel is covered once: the grown figure is laid as runs
    /// along its rows.
    /// </summary>
    public static void DrawGrown(UiRenderer ui, Icon icon, float x, float y, float size, int grow, Vector4 colour)
    {
        if (!Shapes.TryGetValue(icon, out var cells)) return;
        int side = (int)MathF.Ceiling(size);
        float unit = size / Grid;
        // The plain figure, pixel by pixel, sampled at the pixel centres.
        var plain = new bool[side, side];
        foreach (var cell in cells)
            for (int py = 0; py < side; py++)
                for (int px = 0; px < side; px++)
                {
                    float cx = px + 0.5f, cy = py + 0.5f;
                    if (cx >= cell.X * unit && cx < (cell.X + cell.W) * unit && cy >= cell.Y * unit && cy < (cell.Y + cell.H) * unit)
                        plain[px, py] = true;
                }
        int full = side + 2 * grow;
        for (int gy = 0; gy < full; gy++)
        {
            int runStart = -1;
            for (int gx = 0; gx <= full; gx++)
            {
                bool on = gx < full && Reaches(plain, side, gx - grow, gy - grow, grow);
                if (on && runStart < 0) runStart = gx;
                if (!on && runStart >= 0)
                {
                    ui.Rect(x - grow + runStart, y - grow + gy, gx - runStart, 1f, colour);
                    runStart = -1;
                }
            }
        }
    }

    // Whether a plain pixel lies within reach: the whole square at one, a rounded disc past it.
    private static bool Reaches(bool[,] plain, int side, int px, int py, int grow)
    {
        for (int dy = -grow; dy <= grow; dy++)
            for (int dx = -grow; dx <= grow; dx++)
            {
                if (grow > 1 && dx * dx + dy * dy > grow * grow + 1) continue;
                int sx = px + dx, sy = py + dy;
                if (sx >= 0 && sy >= 0 && sx < side && sy < side && plain[sx, sy]) return true;
            }
        return false;
    }
}
