/*
 * Builds a sign from quarter-block cells (Q = 4 per block edge). Quarters turns the Frame table
 * and the Face grid into quarter coordinates. Blocks merges those cells into whole-block columns,
 * and Boxes gives one bounding box per frame piece plus the board, in block units. The instance
 * members pass the stored position, facing and Planted flag to these static methods, with FootY
 * one above the ground. Stamp writes Clip blocks into a chunk for the merged column blocks at or
 * above SurfaceY.
 */
using System.Numerics;
using Belnozo.World.Farlands;

namespace Belnozo.World.Features;

public sealed class HomeSignFeature : WorldFeature, IIslandFeature
{
    public string Home { get; }
    public int HomeX { get; }
    public int HomeZ { get; }
    readonly int _x, _z, _groundY, _dirX, _dirZ;

    /// <summary>
    /// Number of quarter cells per block edge; the frame and board coordinates are in these units,
    /// and Lay and FloorDiv convert between the two.
    /// </summary>
    const int Q = 4;
    /// <summary>
    /// BoardA0, BoardO and BoardH0 place the board's lowest corner cell: 4 cells along the arm, 2
    /// cells deep and 6 cells above the surface.
    /// </summary>
    const int BoardA0 = 4, BoardO = 2, BoardH0 = 6, ArmEnd = 15;
    public const int ArmBlocks = 3;

    public int X => _x;
    public int Z => _z;
    public int GroundY => _groundY;
    public (int, int) Facing => (_dirX, _dirZ);
    public int Rotation { get; }
    public bool Planted { get; }

    public HomeSignFeature(string home, int homeX, int homeZ,
                           int x, int z, int groundY, int dirX, int dirZ,
                           int rotation = 0, bool planted = true)
    {
        Home = home;
        Planted = planted;
        // Masked to the range 0–3; in two's complement, -1 & 3 gives 3.
        Rotation = rotation & 3;
        HomeX = homeX;
        HomeZ = homeZ;
        _x = x;
        _z = z;
        _groundY = groundY;
        _dirX = dirX;
        _dirZ = dirZ;
    }

    public override RectI Bounds
    {
        get
        {
            // The arm's furthest cell, a = 15, lands 3 blocks out along the perpendicular (15 / 4
            // rounded down), which matches ArmBlocks. Min and max cover negative directions.
            var (lx, lz) = Along(_dirX, _dirZ);
            int reach = ArmBlocks;
            return new RectI(Math.Min(_x, _x + lx * reach), Math.Min(_z, _z + lz * reach),
                             Math.Max(_x, _x + lx * reach), Math.Max(_z, _z + lz * reach));
        }
    }

    public override string Name => "For Sale Sign";

    public int FootY => _groundY + 1;

    /// <summary>
    /// A planted sign's surface is one block higher, so the post's cells from h = -4 reach down
    /// into the foot block. An unplanted sign starts at FootY and drops those cells.
    /// </summary>
    public int SurfaceY => Surface(FootY, Planted);

    public override void Stamp(Chunk chunk)
    {
        // For a planted sign, Blocks also yields the foot block below the surface; the SurfaceY
        // test keeps that block out of the chunk.
        foreach (var (wx, wy, wz) in Blocks())
            if (wy >= SurfaceY) Put(chunk, wx, wy, wz, BlockType.Clip);
    }

    public static int BoardRows => Face.Length;

    /// <summary>
    /// Gives the perpendicular to the facing: facing (1, 0) gives (0, 1), and facing (0, 1) gives
    /// (-1, 0).
    /// </summary>
    public static (int Along, int Z) Along(int dirX, int dirZ) => (-dirZ, dirX);

    public IEnumerable<(int X, int Y, int Z, BlockType Block)> Quarters() =>
        Quarters(_x, FootY, _z, _dirX, _dirZ, Planted);

    public IEnumerable<(int X, int Y, int Z)> Blocks() => Blocks(_x, FootY, _z, _dirX, _dirZ, Planted);

    static int Surface(int footY, bool planted) => planted ? footY + 1 : footY;

    public static IEnumerable<(int X, int Y, int Z, BlockType Block)> Quarters(
        int x, int footY, int z, int dirX, int dirZ, bool planted = true)
    {
        int surface = Surface(footY, planted);
        // Yields every quarter cell of each frame box. When the sign is not planted, the height
        // range starts at 0, so the post's buried cells are dropped.
        foreach (var (a0, a1, o0, o1, h0, h1, block) in Frame)
            for (int a = a0; a <= a1; a++)
                for (int o = o0; o <= o1; o++)
                    for (int h = planted ? h0 : Math.Max(h0, 0); h <= h1; h++)
                        yield return Place(x, surface, z, dirX, dirZ, a, o, h, block);

        for (int i = 0; i < Face.Length; i++)
            for (int c = 0; c < Face[i].Length; c++)
            {
                // Any character other than 'R' gives White. Row 0 is the top row, because h counts
                // down from BoardH0 + 8 as i rises.
                var block = Face[i][c] == 'R' ? BlockType.AwningRed : BlockType.White;
                yield return Place(x, surface, z, dirX, dirZ, BoardA0 + c, BoardO,
                                   BoardH0 + (Face.Length - 1 - i), block);
            }
    }

    public static IEnumerable<(int X, int Y, int Z)> Blocks(
        int x, int footY, int z, int dirX, int dirZ, bool planted = true)
    {
        int surface = Surface(footY, planted);
        // Records, for each (block x, block z), the lowest and highest block y reached by any
        // cell.
        var columns = new Dictionary<(int, int), (int Low, int High)>();
        foreach (var (wx, wy, wz, _) in Quarters(x, footY, z, dirX, dirZ, planted))
        {
            var at = (FloorDiv(wx), FloorDiv(wz));
            int high = FloorDiv(wy);
            // A column's first cell pulls its low end down to the surface, so each column is one
            // solid run up to its highest cell, gaps included. Example: a planted post cell at h =
            // -4 gives high = surface - 1, so low also becomes surface - 1.
            columns[at] = columns.TryGetValue(at, out var c)
                ? (Math.Min(c.Low, high), Math.Max(c.High, high))
                : (Math.Min(high, surface), high);
        }

        // Ordering by x, then z, makes the yield order independent of the dictionary's enumeration
        // order.
        foreach (var ((bx, bz), (low, high)) in columns.OrderBy(t => t.Key.Item1).ThenBy(t => t.Key.Item2))
            for (int y = low; y <= high; y++) yield return (bx, y, bz);
    }

    public static IEnumerable<(Vector3 Min, Vector3 Max, bool Board)> Boxes(
        int x, int footY, int z, int dirX, int dirZ, bool planted = true)
    {
        // Yields one box per frame piece plus one box for the whole board, which is a single cell
        // thick at BoardO.
        int surface = Surface(footY, planted);
        foreach (var (a0, a1, o0, o1, h0, h1, _) in Frame)
            yield return Box(x, surface, z, dirX, dirZ, a0, a1, o0, o1,
                             planted ? h0 : Math.Max(h0, 0), h1, board: false);

        yield return Box(x, surface, z, dirX, dirZ,
                         BoardA0, BoardA0 + Face[0].Length - 1, BoardO, BoardO,
                         BoardH0, BoardH0 + Face.Length - 1, board: true);
    }

    static (int X, int Y, int Z, BlockType Block) Place(
        int x, int surface, int z, int dirX, int dirZ, int a, int o, int h, BlockType block)
    {
        var (lx, lz) = Along(dirX, dirZ);
        // The facing axis takes the depth o, and the other axis takes the along offset a. Lay
        // counts cells forward from the block for a positive step and backward from its far edge
        // for a negative step.
        int bx = dirX != 0 ? Lay(x, o, dirX) : Lay(x, a, lx);
        int bz = dirZ != 0 ? Lay(z, o, dirZ) : Lay(z, a, lz);
        // Height does not depend on facing: it is the surface block times Q, plus h.
        return (bx, surface * Q + h, bz, block);
    }

    static (Vector3 Min, Vector3 Max, bool Board) Box(
        int x, int surface, int z, int dirX, int dirZ, int a0, int a1, int o0, int o1, int h0, int h1, bool board)
    {
        var lo = Place(x, surface, z, dirX, dirZ, a0, o0, h0, BlockType.Air);
        var hi = Place(x, surface, z, dirX, dirZ, a1, o1, h1, BlockType.Air);

        // Min and max are needed on X and Z because a negative direction mirrors the cells. Adding
        // 1 makes the far cell inclusive, and dividing by Q gives block units; for example, cells
        // 4..7 give 1.0 to 2.0.
        var min = new Vector3(Math.Min(lo.X, hi.X), lo.Y, Math.Min(lo.Z, hi.Z)) / Q;
        var max = new Vector3(Math.Max(lo.X, hi.X) + 1, hi.Y + 1, Math.Max(lo.Z, hi.Z) + 1) / Q;
        return (min, max, board);
    }

    /// <summary>
    /// Example with cell 15: step 1 gives block*4 + 15, while step -1 gives block*4 - 12, which is
    /// three blocks the other way.
    /// </summary>
    static int Lay(int block, int cell, int step) => step > 0 ? block * Q + cell : block * Q + (Q - 1 - cell);
    /// <summary>
    /// Rounds toward negative infinity for negative inputs: -1 gives -1, -4 gives -1 and -5 gives
    /// -2.
    /// </summary>
    static int FloorDiv(int a) => a >= 0 ? a / Q : -((-a + Q - 1) / Q);

    static void Put(Chunk chunk, int wx, int wy, int wz, BlockType block)
    {
        int lx = wx - chunk.OriginX, ly = wy - chunk.OriginY, lz = wz - chunk.OriginZ;
        // Cells outside this chunk are dropped, so each chunk keeps only its own share of the
        // blocks.
        if (lx < 0 || lx >= Chunk.Size || ly < 0 || ly >= Chunk.Size || lz < 0 || lz >= Chunk.Size) return;
        chunk.Raw[Chunk.Index(lx, ly, lz)] = block;
    }

    /// <summary>
    /// h counts upward from the surface in quarter cells. The first row is the post, which starts
    /// at -4 (one block below the surface). The Leather rows fill h 15–17, between the board's top
    /// row (14) and the arm at 18.
    /// </summary>
    static readonly (int A0, int A1, int O0, int O1, int H0, int H1, BlockType Block)[] Frame =
    {
        (1, 2, 1, 2, -4, 21, BlockType.DarkPlank),
        (0, 3, 0, 3, 22, 22, BlockType.DarkPlank),
        (1, 2, 1, 2, 23, 23, BlockType.DarkPlank),
        (3, 15, 1, 2, 18, 19, BlockType.DarkPlank),
        (3, 3, 1, 2, 16, 17, BlockType.DarkPlank),
        (4, 4, 1, 2, 17, 17, BlockType.DarkPlank),
        (5, 5, 2, 2, 15, 17, BlockType.Leather),
        (13, 13, 2, 2, 15, 17, BlockType.Leather),
    };

    static readonly string[] Face =
    {
        "WWWWWWWWWWW",
        "WRRRRRRRRRW",
        "WRRRRWRRRRW",
        "WRRRWWWRRRW",
        "WRRWWWWWRRW",
        "WRWWWWWWWRW",
        "WRRWWRWWRRW",
        "WRRWWRWWRRW",
        "WWWWWWWWWWW",
    };
}
