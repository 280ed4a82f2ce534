/*
 * Turns each building piece kind into a list of cells for a requested width, height and depth, and
 * into a small preview blueprint at its default size. Cells returns full-size cells plus
 * quarter-size cells on a grid Q times finer, each with a material string where "*" stands for the
 * caller's chosen material and null marks cells Portrait leaves out. Door pieces also get a pivot
 * box. Portrait runs Defaults, then Cells, merges everything onto the full-cell grid and swaps "*"
 * for the given material. Dials and All are lookup tables over the same piece kinds, and no member
 * keeps state between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static class BuildingPieces
{
    /// <summary>
    /// Quarter cells are Q times finer than full cells on each axis, so quarter coordinate q falls
    /// in full cell floor(q / Q); Portrait merges them this way, dividing by the literal 4.
    /// </summary>
    private const int Q = 4;
    /// <summary>
    /// Upper bound for every requested dimension in Cells; values below 1 are raised to 1.
    /// </summary>
    private const int MaxDial = 24;

    /// <summary>
    /// Reports which of width, height and depth are flagged for each piece kind. Wall-like pieces
    /// and Stairs flag width and height, floor and roof pieces flag width and depth, LampBracket
    /// flags none, and any kind not listed flags only width.
    /// </summary>
    public static (bool w, bool h, bool d) Dials(BuildPiece piece) => piece switch
    {
        BuildPiece.Wall or BuildPiece.Window or BuildPiece.Door or BuildPiece.Archway
            or BuildPiece.TimberFrame or BuildPiece.Post or BuildPiece.Chimney
            or BuildPiece.Shutters or BuildPiece.DoorFrame => (true, true, false),
        BuildPiece.Floor or BuildPiece.RoofSlope or BuildPiece.GableRoofPiece
            or BuildPiece.HipRoofPiece or BuildPiece.LeanTo or BuildPiece.FlatRoof => (true, false, true),
        BuildPiece.LampBracket => (false, false, false),
        BuildPiece.Stairs => (true, true, false),
        _ => (true, false, false),
    };

    /// <summary>
    /// Default size in full cells for each piece, used by Portrait; unlisted kinds get 4×4×4. Some
    /// cases in Cells ignore a dimension or enlarge it, so the built piece may not match these
    /// numbers.
    /// </summary>
    public static (int w, int h, int d) Defaults(BuildPiece piece) => piece switch
    {
        BuildPiece.Wall => (6, 5, 1),
        BuildPiece.Window => (5, 5, 1),
        BuildPiece.Door => (4, 6, 1),
        BuildPiece.Archway => (6, 6, 1),
        BuildPiece.TimberFrame => (9, 5, 1),
        BuildPiece.Floor => (8, 1, 8),
        BuildPiece.Post => (1, 5, 1),
        BuildPiece.Beam => (6, 1, 1),
        BuildPiece.Stairs => (2, 5, 1),
        BuildPiece.RoofSlope => (8, 1, 6),
        BuildPiece.GableRoofPiece => (10, 1, 8),
        BuildPiece.HipRoofPiece => (8, 1, 8),
        BuildPiece.LeanTo => (8, 1, 6),
        BuildPiece.FlatRoof => (8, 1, 8),
        BuildPiece.GableEnd => (8, 1, 1),
        BuildPiece.RidgeCap => (8, 1, 1),
        BuildPiece.Eaves => (8, 1, 1),
        BuildPiece.Chimney => (2, 6, 1),
        BuildPiece.Battlement => (8, 1, 1),
        BuildPiece.WindowBox => (3, 1, 1),
        BuildPiece.Shutters => (2, 2, 1),
        BuildPiece.Fence => (6, 1, 1),
        BuildPiece.LampBracket => (1, 1, 1),
        BuildPiece.DoorFrame => (2, 5, 1),
        _ => (4, 4, 4),
    };

    /// <summary>
    /// Rounds toward negative infinity for positive b, so quarter cells at negative offsets land
    /// before zero. FloorDiv(-1, 4) is -(4 / 4) = -1 and FloorDiv(-5, 4) is -(8 / 4) = -2, where
    /// plain integer division gives 0 and -1.
    /// </summary>
    private static int FloorDiv(int a, int b) => a < 0 ? -((-a + b - 1) / b) : a / b;

    /// <summary>
    /// Every case appends cells through the three local helpers at the end, so one coordinate can
    /// hold several entries. In Portrait the last full cell and the first quarter cell at a spot
    /// win. Only Door adds a pivot, given as two opposite corners of the door leaf.
    /// </summary>
    public static PieceShape Cells(BuildPiece piece, int w, int h, int d)
    {
        // Clamping comes before any case, so w, h and d are at least 1 everywhere below.
        w = Math.Clamp(w, 1, MaxDial);
        h = Math.Clamp(h, 1, MaxDial);
        d = Math.Clamp(d, 1, MaxDial);
        var cells = new List<PieceCell>();
        var pivots = new List<(int, int, int, int, int, int)>();

        switch (piece)
        {
            case BuildPiece.Wall:
                for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) Cell(x, y, 0, "*");
                break;
            case BuildPiece.Window:
            {
                // With the 5×5 default, WindowOpening gives a 3×2 opening at ox 1, oy 2, so glass
                // fills columns 1..3 in rows 2..3.
                var (oW, oH, ox, oy) = WindowOpening(w, h);
                for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    bool g = oW > 0 && x >= ox && x < ox + oW && y >= oy && y < oy + oH;
                    Cell(x, y, 0, g ? "GLASS" : "*");
                }
                // The frame uses quarter cells one quarter outside the opening, from lxA to lxB,
                // on the outer face z = -1. The bottom row is then repeated at z = -2 as a
                // projecting sill.
                if (oW > 0)
                {
                    int lxA = ox * Q - 1, lxB = (ox + oW) * Q;
                    int lyA = oy * Q - 1, lyB = (oy + oH) * Q;
                    for (int sx = lxA; sx <= lxB; sx++) { QCell(sx, lyA, -1, "FRAME"); QCell(sx, lyB, -1, "FRAME"); }
                    for (int sy = lyA; sy <= lyB; sy++) { QCell(lxA, sy, -1, "FRAME"); QCell(lxB, sy, -1, "FRAME"); }
                    for (int sx = lxA; sx <= lxB; sx++) { QCell(sx, lyA, -1, "FRAME"); QCell(sx, lyA, -2, "FRAME"); }
                    // Dark plank panels fill the full column on each side of the opening, across
                    // its height, only when both sides keep at least one wall column. The 5×5
                    // default has columns 0 and 4 free and gets them.
                    if (ox >= 1 && w - (ox + oW) >= 1)
                        foreach (int px in new[] { ox - 1, ox + oW })
                            for (int py = oy * Q; py < (oy + oH) * Q; py++)
                                for (int t = 0; t < Q; t++) QCell(px * Q + t, py, -1, "DARK_PLANK");
                }
                break;
            }
            case BuildPiece.Door:
            {
                // Door width is 1, 2 or 3 by requested width, and W keeps one wall column each
                // side; door height stays 4 or 5, and H keeps a row above. The 4×6 default gives
                // dW 2, W 4, dH 5, H 6 and ox 1, so the door spans columns 1..2 and rows 0..4, and
                // the pivot is (1,0,0) to (2,4,0). A request of w 1, h 1 grows to 3×5.
                int dW = w >= 7 ? 3 : w < 4 ? 1 : 2;
                int W = Math.Max(w, dW + 2);
                int dH = Math.Max(4, Math.Min(h - 1, 5));
                int H = Math.Max(h, dH + 1);
                int ox = (W - dW) / 2;
                for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                {
                    bool door = x >= ox && x < ox + dW && y < dH;
                    Cell(x, y, 0, door ? "DOOR" : "*");
                }
                pivots.Add((ox, 0, 0, ox + dW - 1, dH - 1, 0));
                // The jambs stand one quarter outside the door on both sides up to lyT, the door's
                // top, with a lintel along lyT. A hood one quarter higher projects to z = -2.
                int lxA = ox * Q - 1, lxB = (ox + dW) * Q, lyT = dH * Q;
                for (int sy = 0; sy <= lyT; sy++) { QCell(lxA, sy, -1, "FRAME"); QCell(lxB, sy, -1, "FRAME"); }
                for (int sx = lxA; sx <= lxB; sx++) QCell(sx, lyT, -1, "FRAME");
                for (int sx = lxA; sx <= lxB; sx++) { QCell(sx, lyT + 1, -1, "FRAME"); QCell(sx, lyT + 1, -2, "FRAME"); }
                break;
            }
            case BuildPiece.Archway:
            {
                // With the 6×6 default, r is 3 and c is 2.5. Column 1 has dx 2, sqrt(5) rounds to
                // 2 and archTop is 4, so rows 0..3 are left open. Columns 2 and 3 have dx 1,
                // sqrt(8) rounds to 3 and archTop is 5, leaving only the top row solid.
                int r = w / 2;
                float c = (w - 1) / 2f;
                for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    int edge = Math.Min(x, w - 1 - x);
                    // Arch height comes from a circle of radius w/2 centred between the middle
                    // columns, r rows below the top row, measured to each cell's outer edge.
                    // Cells below archTop inside the side columns become wood, which is the
                    // null-material placeholder.
                    float dx = MathF.Abs(x - c) + 0.5f;
                    int archTop = h - 1 - r + (int)MathF.Round(MathF.Sqrt(MathF.Max(0f, r * r - dx * dx)));
                    if (edge == 0 || y >= archTop) Cell(x, y, 0, "*");
                    else Wood(x, y, 0);
                }
                break;
            }
            case BuildPiece.TimberFrame:
            {
                for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++) Cell(x, y, 0, "*");
                // Posts sit every span columns from 0 and stop short of the last column, which is
                // always a post; Distinct drops the repeated 0 when w is 1. A width of 9 gives
                // posts 0, 3, 6 and 8.
                int span = w > 9 ? 4 : 3;
                var posts = new List<int> { 0 };
                for (int x = span; x < w - 1; x += span) posts.Add(x);
                posts.Add(w - 1);
                posts = posts.Distinct().OrderBy(x => x).ToList();
                // Posts and rails come after the "*" fill, and Portrait keeps the last full cell
                // at each coordinate, so they show as FRAME.
                foreach (int px in posts)
                    for (int y = 0; y < h; y++) Cell(px, y, 0, "FRAME");
                for (int x = 0; x < w; x++) { Cell(x, 0, 0, "FRAME"); Cell(x, h - 1, 0, "FRAME"); }
                // Each bay at least two columns wide and three rows tall gets a quarter-cell brace
                // on z = -1. It runs from quarter x a×Q+1, inside the left post's column and above
                // the bottom rail, to just left of the right post and just below the top rail.
                // Points are spread evenly over steps, the larger axis delta. Bay 0..3 at h 5 runs
                // from (1, 4) to (11, 15) in 11 steps: it rises one quarter per step while x
                // advances 10 over the run.
                for (int i = 0; i + 1 < posts.Count; i++)
                {
                    int a = posts[i], b = posts[i + 1];
                    if (b - a < 2 || h < 3) continue;
                    int x0 = a * Q + 1, x1 = b * Q - 1, y0 = Q, y1 = (h - 1) * Q - 1;
                    int steps = Math.Max(Math.Abs(x1 - x0), Math.Abs(y1 - y0));
                    if (steps > 0)
                        for (int s = 0; s <= steps; s++)
                        {
                            int x = x0 + (x1 - x0) * s / steps;
                            int y = y0 + (y1 - y0) * s / steps;
                            QCell(x, y, -1, "FRAME");
                        }
                }
                break;
            }
            case BuildPiece.Floor:
                for (int z = 0; z < d; z++)
                for (int x = 0; x < w; x++) Cell(x, 0, z, "*");
                break;
            case BuildPiece.Post:
            {
                // The cross-section is square, 1 or 2 cells wide following w; d is not read.
                int px = Math.Clamp(w, 1, 2);
                for (int y = 0; y < h; y++)
                for (int z = 0; z < px; z++)
                for (int x = 0; x < px; x++) Cell(x, y, z, "*");
                break;
            }
            case BuildPiece.Beam:
                for (int x = 0; x < w; x++) Cell(x, 0, 0, "*");
                break;
            case BuildPiece.Stairs:
                // Here y is the tread's depth position and z is the height, so the flight rises
                // one cell per step of depth. Tread y is solid from height 0 to y, with six
                // null-material cells above it for headroom, which Portrait skips.
                for (int y = 0; y < h; y++)
                for (int x = 0; x < w; x++)
                {
                    for (int z = 0; z <= y; z++) Cell(x, z, y, "*");
                    for (int z = y + 1; z <= y + 6; z++) Wood(x, z, y);
                }
                break;
            case BuildPiece.RoofSlope:
            {
                // Each depth row sits one cell higher than the row in front. The eave is a
                // quarter-cell strip on the top quarter of row 0 that projects to z = -1.
                for (int z = 0; z < d; z++)
                for (int x = 0; x < w; x++) Cell(x, z, z, "*");
                int eaveY = 3;
                for (int sx = 0; sx < w * Q; sx++) QCell(sx, eaveY, -1, "*");
                break;
            }
            case BuildPiece.GableRoofPiece:
            {
                // GableRoof supplies the cells; infill cells get the fixed WALL material instead
                // of the caller's.
                var ridge = GableRoof.RidgeFor(w, d);
                foreach (var c in GableRoof.Build(w, d, w + d, ridge, true))
                    Cell(c.X, c.Y, c.Z, c.IsInfill ? "WALL" : "*");
                break;
            }
            case BuildPiece.HipRoofPiece:
            {
                // The mask covers the whole w × d footprint, and peak is half the shorter side
                // rounded up, at least 1 (4 for the 8×8 default). The rise grid is read with a
                // one-cell margin on every side and shifted back by one; negative entries place no
                // cell.
                var mask = new bool[w, d];
                for (int z = 0; z < d; z++)
                for (int x = 0; x < w; x++) mask[x, z] = true;
                int peak = Math.Max(1, (Math.Min(w, d) + 1) / 2);
                var rise = HipRoof.Rises(mask, peak);
                for (int gx = 0; gx < w + 2; gx++)
                for (int gz = 0; gz < d + 2; gz++)
                {
                    int r = rise[gx, gz];
                    if (r >= 0) Cell(gx - 1, r, gz - 1, "*");
                }
                break;
            }
            case BuildPiece.LeanTo:
                for (int z = 0; z < d; z++)
                for (int x = 0; x < w; x++) Cell(x, z, z, "*");
                // End walls fill the triangle under the slope at the first and last columns, g
                // cells high at depth g. When w is 1, the single column is used once.
                foreach (int end in w > 1 ? new[] { 0, w - 1 } : new[] { 0 })
                    for (int g = 1; g < d; g++)
                        for (int y = 0; y < g; y++) Cell(end, y, g, "WALL");
                break;
            case BuildPiece.FlatRoof:
                for (int z = 0; z < d; z++)
                for (int x = 0; x < w; x++) Cell(x, 0, z, "*");
                // The parapet is a one-cell-high DETAIL ring along the deck's outer edge; when w
                // or d is 1, every deck cell is on the ring.
                for (int z = 0; z < d; z++)
                for (int x = 0; x < w; x++)
                {
                    if (x == 0 || x == w - 1 || z == 0 || z == d - 1) Cell(x, 1, z, "DETAIL");
                }
                break;
            case BuildPiece.GableEnd:
            {
                // Each row is one cell narrower on both sides than the row below. A width of 8
                // gives 4 rows, from columns 0..7 up to 3..4, and a width of 7 ends in a single
                // cell.
                int rows = (w + 1) / 2;
                for (int y = 0; y < rows; y++)
                {
                    int x0 = y, x1 = w - 1 - y;
                    for (int x = x0; x <= x1; x++) Cell(x, y, 0, "*");
                }
                break;
            }
            case BuildPiece.RidgeCap:
                // For every quarter along the length, three quarters lie across at height 0 (z -1
                // to 1) and one sits on top at the centre, giving an inverted T section; h and d
                // are not read.
                for (int x = 0; x < w; x++)
                    for (int t = 0; t < Q; t++)
                    {
                        int qx = x * Q + t;
                        for (int z = -1; z <= 1; z++) QCell(qx, 0, z, "FRAME");
                        QCell(qx, 1, 0, "FRAME");
                    }
                break;
            case BuildPiece.Eaves:
                // A lip two quarters deep, at z -1 and -2, runs the full length at height 0.
                for (int x = 0; x < w; x++)
                    for (int t = 0; t < Q; t++)
                    {
                        int qx = x * Q + t;
                        QCell(qx, 0, -1, "FRAME");
                        QCell(qx, 0, -2, "FRAME");
                    }
                break;
            case BuildPiece.Chimney:
            {
                // The shaft is square, 1 to 3 cells across. The cap is a DETAIL slab one quarter
                // thick just above the top full cell (quarter height h × Q), and the pot sits one
                // quarter above its centre. The 2×6 default puts the cap at quarter height 24 and
                // the pot at (4, 25, 4).
                int cw = Math.Clamp(w, 1, 3);
                for (int y = 0; y < h; y++)
                for (int x = 0; x < cw; x++)
                for (int z = 0; z < cw; z++) Cell(z, y, x, "*");
                int stack = cw * Q;
                for (int x = 0; x < stack; x++)
                    for (int z = 0; z < stack; z++) QCell(x, h * Q, z, "DETAIL");
                QCell(stack / 2, h * Q + 1, stack / 2, "POTTERY");
                break;
            }
            case BuildPiece.Battlement:
                // Merlons stand on even columns only, so x 0, 2, 4 … rise one cell above the base
                // row.
                for (int x = 0; x < w; x++) Cell(x, 0, 0, "*");
                for (int x = 0; x < w; x++)
                    if ((x & 1) == 0) Cell(x, 1, 0, "*");
                break;
            case BuildPiece.WindowBox:
            {
                // The tray has a quarter-cell floor two deep, an outer lip at z = -2 two quarters
                // high, and end pieces at both ends. Inner quarters take dirt at height 1 and a
                // plant at height 2. flowers[1 + qx % 3] picks indices 1 to 3: qx 1 gives
                // FLOWER_GOLD, 2 gives LEAVES, 3 gives FLOWER_RED, and the cycle repeats.
                int lenQ = w * Q;
                for (int qx = 0; qx < lenQ; qx++)
                {
                    QCell(qx, 0, -1, "FRAME");
                    QCell(qx, 0, -2, "FRAME");
                }
                for (int qx = 0; qx < lenQ; qx++)
                    for (int qy = 0; qy <= 1; qy++) QCell(qx, qy, -2, "FRAME");
                for (int qy = 0; qy <= 1; qy++)
                {
                    QCell(0, qy, -1, "FRAME"); QCell(0, qy, -2, "FRAME");
                    QCell(lenQ - 1, qy, -1, "FRAME"); QCell(lenQ - 1, qy, -2, "FRAME");
                }
                string[] flowers = { "DIRT", "FLOWER_RED", "FLOWER_GOLD", "LEAVES" };
                for (int qx = 1; qx < lenQ - 1; qx++)
                {
                    QCell(qx, 1, -1, "DIRT");
                    QCell(qx, 2, -1, flowers[1 + (qx % 3)]);
                }
                break;
            }
            case BuildPiece.Shutters:
            {
                // The panel is static, so it takes the cell list as a parameter. Each panel fills
                // full column bx with quarter cells on z = -1, oh rows high; the loop named qz
                // sets x and qx sets y. Two iron straps cross it at quarter heights 2 and ly: for
                // h 2, oh × Q is 8 and ly is 5, and for h 1, it is 4 and ly is 3.
                static void Panel(int bx, int oh, List<PieceCell> c)
                {
                    for (int y = 0; y < oh; y++)
                        for (int qx = 0; qx < Q; qx++)
                            for (int qz = 0; qz < Q; qz++) c.Add(new PieceCell(bx * Q + qz, y * Q + qx, -1, "DARK_PLANK", true));
                    int hy = 2, ly = Math.Max(hy + 1, oh * Q - 2 - 1);
                    for (int x = 0; x < Q; x++)
                    {
                        c.Add(new PieceCell(bx * Q + x, hy, -1, "ANVIL_IRON", true));
                        if (ly < oh * Q) c.Add(new PieceCell(bx * Q + x, ly, -1, "ANVIL_IRON", true));
                    }
                }
                // The panels sit in the column just left of the opening (-1) and just right of it
                // (w), flanking a w-wide gap without filling it.
                Panel(-1, h, cells);
                Panel(w, h, cells);
                break;
            }
            case BuildPiece.Fence:
            {
                // Posts are one quarter wide at the start of each full cell and six quarters tall.
                // Rails at quarter heights 2 and 5 run the whole length, w × Q.
                int len = w * Q;
                for (int x = 0; x < w; x++)
                    for (int y = 0; y <= 5; y++) QCell(x * Q, y, 0, "BARK");
                for (int qx = 0; qx < len; qx++)
                {
                    QCell(qx, 2, 0, "BARK");
                    QCell(qx, 5, 0, "BARK");
                }
                break;
            }
            case BuildPiece.LampBracket:
                // The arm leaves the wall at quarter height 3, runs out three quarters, drops one
                // and hangs the lantern below it at height 1.
                QCell(0, 3, -1, "ANVIL_IRON");
                QCell(0, 3, -2, "ANVIL_IRON");
                QCell(0, 3, -3, "ANVIL_IRON");
                QCell(0, 2, -3, "ANVIL_IRON");
                QCell(0, 1, -3, "LANTERN");
                break;
            case BuildPiece.DoorFrame:
            {
                // This builds the same jambs, lintel and hood as the Door case, around an opening
                // of exactly w × h full cells starting at 0. No wall or door cells are added.
                int ow = w * Q, oh = h * Q;
                for (int qy = 0; qy <= oh; qy++) { QCell(-1, qy, -1, "FRAME"); QCell(ow, qy, -1, "FRAME"); }
                for (int qx = -1; qx <= ow; qx++) QCell(qx, oh, -1, "FRAME");
                for (int qx = -1; qx <= ow; qx++) { QCell(qx, oh + 1, -1, "FRAME"); QCell(qx, oh + 1, -2, "FRAME"); }
                break;
            }
        }

        // pivots is empty for every kind except Door.
        return new PieceShape(cells, pivots);

        // "*" is replaced by the caller's material in Portrait. Wood adds a cell with null
        // material. QCell coordinates are in quarter units and carry Quarter true.
        void Cell(int x, int y, int z, string mat) => cells.Add(new PieceCell(x, y, z, mat, false));
        void Wood(int x, int y, int z) => cells.Add(new PieceCell(x, y, z, null, false));
        void QCell(int x, int y, int z, string mat) => cells.Add(new PieceCell(x, y, z, mat, true));
    }

    private static (int oW, int oH, int ox, int oy) WindowOpening(int w, int h)
    {
        // With either dimension below 3, there is no room for a wall border, so the all-zero
        // result means no opening and the Window case adds only solid cells.
        if (w < 3 || h < 3) return (0, 0, 0, 0);
        // The opening is at most 3 wide and 2 tall, with at least one wall cell on each side,
        // centred horizontally. oy is the highest start that still keeps one row above. The
        // returned start is sillGap, clamped to 1..2 and never above oy. At h 8: oH 2, limit 5,
        // start 2. At h 3: oH 1, limit 1, start 1.
        int oW = Math.Min(w - 2, 3), oH = Math.Min(h - 2, 2);
        int ox = (w - oW) / 2, oy = h - oH - 1;
        int sillGap = Math.Min(2, oy);
        sillGap = Math.Max(sillGap, 1);
        if (sillGap > oy) sillGap = oy;
        return (oW, oH, ox, sillGap);
    }

    /// <summary>
    /// Builds a default-size preview with one entry per full-cell coordinate. Full cells go in
    /// first, and a later one at the same spot replaces an earlier one. Quarter cells are then
    /// folded into their containing full cell with TryAdd, so they fill only empty spots and the
    /// first to arrive wins. Null-material cells are skipped, leaving arch openings and stair
    /// headroom empty, and "*" becomes the given material before BuildingPalette.Preview converts
    /// it.
    /// </summary>
    public static AssetBlueprint Portrait(BuildPiece piece, string material)
    {
        var (w, h, d) = Defaults(piece);
        var shape = BuildingPieces.Cells(piece, w, h, d);
        var by = new Dictionary<(int, int, int), BlockType>();
        foreach (var c in shape.Cells)
        {
            if (c.Quarter || c.Material is null) continue;
            by[(c.X, c.Y, c.Z)] = BuildingPalette.Preview(c.Material == "*" ? material : c.Material);
        }
        foreach (var c in shape.Cells)
        {
            if (!c.Quarter || c.Material is null) continue;
            // FloorDiv keeps negative quarter offsets outside the piece: quarter (-1, 3, -2) lands
            // in full cell (-1, 0, -1), not (0, 0, 0).
            var key = (FloorDiv(c.X, 4), FloorDiv(c.Y, 4), FloorDiv(c.Z, 4));
            by.TryAdd(key, BuildingPalette.Preview(c.Material == "*" ? material : c.Material));
        }
        // Id and Name are both the enum name, and cell order follows the dictionary's enumeration.
        return new AssetBlueprint
        {
            Id = piece.ToString(),
            Name = piece.ToString(),
            Cells = by.Select(kv => new AssetCellData
            {
                X = kv.Key.Item1, Y = kv.Key.Item2, Z = kv.Key.Item3,
                Block = kv.Value,
            }).ToList(),
        };
    }

    /// <summary>
    /// Gives each piece kind a display name and a one-line hint, in listing order.
    /// </summary>
    public static readonly (BuildPiece Piece, string Name, string Hint)[] All =
    {
        (BuildPiece.Wall, "WALL", "A SOLID WALL PANEL"),
        (BuildPiece.Window, "WINDOW", "WALL WITH A GLAZED OPENING"),
        (BuildPiece.Door, "DOOR", "WALL WITH A DOOR YOU CAN OPEN"),
        (BuildPiece.Archway, "ARCHWAY", "OPEN ROUNDED ARCH, NO DOOR"),
        (BuildPiece.TimberFrame, "TIMBER FRAME", "FRAMED WALL WITH BRACED BAYS"),
        (BuildPiece.Floor, "FLOOR", "A FLAT PLATFORM"),
        (BuildPiece.Post, "POST", "A STANDING COLUMN"),
        (BuildPiece.Beam, "BEAM", "A HORIZONTAL BEAM"),
        (BuildPiece.Stairs, "STAIRS", "A FLIGHT WITH HEADROOM CUT IN"),
        (BuildPiece.RoofSlope, "ROOF SLOPE", "A SINGLE STEPPED PITCH"),
        (BuildPiece.GableRoofPiece, "GABLE ROOF", "A FULL RIDGED ROOF WITH ENDS"),
        (BuildPiece.HipRoofPiece, "HIP ROOF", "A ROOF HIPPED ON ALL SIDES"),
        (BuildPiece.LeanTo, "LEAN-TO", "ONE PITCH, WALLED ENDS"),
        (BuildPiece.FlatRoof, "FLAT ROOF", "A DECK WITH A LOW PARAPET"),
        (BuildPiece.GableEnd, "GABLE END", "THE TRIANGLE THAT CLOSES A GABLE"),
        (BuildPiece.RidgeCap, "RIDGE CAP", "CAPS THE TOP COURSE OF A ROOF"),
        (BuildPiece.Eaves, "EAVES", "A PROJECTING ROOF EDGE LIP"),
        (BuildPiece.Chimney, "CHIMNEY", "A STACK WITH POT AND CAP"),
        (BuildPiece.Battlement, "BATTLEMENT", "A PARAPET WITH MERLONS"),
        (BuildPiece.WindowBox, "WINDOW BOX", "A PLANTER UNDER A WINDOW"),
        (BuildPiece.Shutters, "SHUTTERS", "A PAIR OF HINGED PANELS"),
        (BuildPiece.Fence, "FENCE", "POSTS AND RAILS"),
        (BuildPiece.LampBracket, "LAMP BRACKET", "AN IRON ARM WITH A LANTERN"),
        (BuildPiece.DoorFrame, "DOOR FRAME", "TRIM AND A HOOD ROUND AN OPENING"),
    };
}
