/*
 * Carves a pier that starts at (x, z) and runs in direction (dx, dz). Rows step down one block
 * each from top - 1 to the deck height, then a walkway three blocks wide continues at deck level,
 * and a head nine blocks wide and HeadDepth rows long ends it. On maps any column to along/side
 * coordinates. ShapeColumn uses On to lower terrain under the pier and to ban trees within the
 * bounds. Stamp uses On to lay planks, posts, rails and lanterns and to clear headroom.
 */
namespace Belnozo.World.Features;

public readonly record struct SkyPadVerdict(int PadY);

public sealed class PierFeature : WorldFeature
{
    public const int WalkHalf = 1;
    public const int HeadHalf = 4;
    public const int HeadDepth = 3;
    public const int PostEvery = 2;

    readonly int _x, _z, _dx, _dz;
    readonly int _top, _deck;
    readonly int _head;
    readonly RectI _bounds;

    public PierFeature(int x, int z, int dx, int dz, int top, int deck, int head)
    {
        _x = x;
        _z = z;
        _dx = dx;
        _dz = dz;
        _top = top;
        // Keeps the deck at or below top, so Drop is never negative.
        _deck = Math.Min(deck, top);
        // Drop reads _top and _deck, so those fields must be assigned first. Forcing head ≥ Drop
        // keeps every stair row on the narrow walkway.
        _head = Math.Max(head, Drop);

        int length = _head + HeadDepth;
        int x0 = x, z0 = z;
        // (x1, z1) is the centre of the last row; the bounds add HeadHalf on each side plus a
        // one-block margin. Example: x = 10, dx = 1 and Length 9 give x from 9 to 19 and z ± 5.
        int x1 = x + dx * (length - 1), z1 = z + dz * (length - 1);
        int px = -dz * HeadHalf, pz = dx * HeadHalf;
        _bounds = new RectI(
            Math.Min(Math.Min(x0, x1) - Math.Abs(px), Math.Min(x0, x1) + Math.Abs(px)) - 1,
            Math.Min(Math.Min(z0, z1) - Math.Abs(pz), Math.Min(z0, z1) + Math.Abs(pz)) - 1,
            Math.Max(x0, x1) + Math.Abs(px) + 1,
            Math.Max(z0, z1) + Math.Abs(pz) + 1);
    }

    public override string Name => "Dock";

    public override RectI Bounds => _bounds;

    public int Drop => _top - _deck;

    public int Deck => _deck;
    public (int X, int Z, int Dx, int Dz) Start => (_x, _z, _dx, _dz);
    public int Top => _top;

    public int Head => _head;
    public int Length => _head + HeadDepth;

    public bool On(int wx, int wz, out int along, out int side)
    {
        int relX = wx - _x, relZ = wz - _z;
        // The dot product with the facing gives along, and the perpendicular (-dz, dx) gives side.
        // Example: facing (0, 1) and offset (2, 5) give along 5 and side -2.
        along = relX * _dx + relZ * _dz;
        side = relX * -_dz + relZ * _dx;
        return along >= 0 && along < Length && Math.Abs(side) <= (along >= _head ? HeadHalf : WalkHalf);
    }

    /// <summary>
    /// Example: top 70 and deck 66 give Drop 4, so rows 0–3 get heights 69, 68, 67 and 66, and
    /// every later row gets 66.
    /// </summary>
    public int StepAt(int along) => along < Drop ? _top - 1 - along : _deck;

    public override bool ShapeColumn(int wx, int wz, ref ColumnShape shape)
    {
        if (!_bounds.Contains(wx, wz)) return false;

        // Trees are banned over the whole rectangle, margin included, even off the pier.
        shape.TreesBanned = true;
        if (!On(wx, wz, out int along, out _)) return true;
        if (shape.River) return true;

        // Caps terrain one block below the walking surface; lower ground is left as it is.
        int step = StepAt(along) - 1;
        if (shape.Height > step) shape.Height = step;

        shape.Claimed = true;
        return true;
    }

    public override void Stamp(Chunk chunk)
    {
        // Only X and Z are tested here; Put drops cells outside the chunk's Y range.
        if (chunk.OriginX > _bounds.MaxX || chunk.OriginX + Chunk.Size <= _bounds.MinX) return;
        if (chunk.OriginZ > _bounds.MaxZ || chunk.OriginZ + Chunk.Size <= _bounds.MinZ) return;

        for (int lz = 0; lz < Chunk.Size; lz++)
            for (int lx = 0; lx < Chunk.Size; lx++)
            {
                int wx = chunk.OriginX + lx, wz = chunk.OriginZ + lz;
                if (!On(wx, wz, out int along, out int side)) continue;

                int deck = StepAt(along);
                bool head = along >= _head;
                int half = head ? HeadHalf : WalkHalf;
                bool edge = Math.Abs(side) == half;
                // On the head, posts go on the edges of every second row from the head start and
                // of the last row, plus at even |side| across the first and last head rows. On the
                // walkway, edge posts go on even rows, the last stair row and the row before the
                // head.
                bool post = head
                    ? edge && ((along - _head) % PostEvery == 0 || along == Length - 1)
                      || Math.Abs(side) % PostEvery == 0 && (along == _head || along == Length - 1)
                    : edge && (along % PostEvery == 0 || along == Drop - 1 || along == _head - 1);

                // Clears four blocks above the deck for headroom before the plank is placed.
                for (int dy = 1; dy <= 4; dy += 1) Put(chunk, lx, deck + dy, lz, BlockType.Air);
                Put(chunk, lx, deck, lz, post ? BlockType.DarkPlank : BlockType.Plank);

                if (post) Down(chunk, lx, lz, deck - 1);
                if (!head || !edge) continue;

                // The edges of the last head row get a rail two blocks high topped by a lantern;
                // the first head row gets a rail one block high.
                if (along == Length - 1)
                {
                    Put(chunk, lx, deck + 1, lz, BlockType.DarkPlank);
                    Put(chunk, lx, deck + 2, lz, BlockType.DarkPlank);
                    Put(chunk, lx, deck + 3, lz, BlockType.Lantern);
                }
                else if (along == _head)
                    Put(chunk, lx, deck + 1, lz, BlockType.DarkPlank);
            }
    }

    static void Put(Chunk chunk, int lx, int worldY, int lz, BlockType block)
    {
        int ly = worldY - chunk.OriginY;
        if (ly < 0 || ly >= Chunk.Size) return;

        chunk.Raw[Chunk.Index(lx, ly, lz)] = block;
    }

    static void Down(Chunk chunk, int lx, int lz, int fromY)
    {
        // Fills downward within this chunk only, replacing anything that is not solid with dark
        // plank until it meets a solid block. Rows above the chunk are skipped.
        for (int wy = fromY; wy >= chunk.OriginY; wy--)
        {
            int ly = wy - chunk.OriginY;
            if (ly >= Chunk.Size) continue;

            switch (chunk.Get(lx, ly, lz))
            {
                case BlockType.Air or BlockType.Water:
                    break;
                case var held when Blocks.IsSolid(held):
                    return;
            }

            chunk.Raw[Chunk.Index(lx, ly, lz)] = BlockType.DarkPlank;
        }
    }
}
