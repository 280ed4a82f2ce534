namespace Belnozo.World.Lod;

/// Scratch space for building one LOD tile window: 32x32 core columns plus a one-cell apron on
/// every side, so builders can peek one cell beyond the core.
public sealed class LodTileData
{
    public const int Core = 32;
    private const int Apron = 1;
    /// <summary>
    /// 34 columns per side: the 32-wide core plus one apron cell on each edge.
    /// </summary>
    private const int Span = Core + Apron * 2;

    public readonly int SizeY;
    public readonly int Stride;
    private readonly BlockType[] _cells;

    public LodTileData(int sizeY, int stride)
    {
        // Caps at 63 cells, so with the apron a window spans at most 65 layers.
        if (sizeY is < 1 or > 63)
        {
            throw new ArgumentOutOfRangeException(nameof(sizeY), sizeY, "a LOD window must hold 1..63 cells");
        }
        SizeY = sizeY;
        Stride = stride;
        _cells = new BlockType[Span * Span * (sizeY + Apron * 2)];
    }

    private static bool InRange(int v, int lo, int hi) => v >= lo && v <= hi;

    private int IndexOrMinusOne(int x, int y, int z)
    {
        if (!InRange(x, -Apron, Core - 1 + Apron)) return -1;
        if (!InRange(z, -Apron, Core - 1 + Apron)) return -1;
        if (!InRange(y, -Apron, SizeY - 1 + Apron)) return -1;
        // x varies fastest, then z, then y; apron coordinates are shifted by one so -1 maps to
        // index 0.
        return (x + Apron) + ((z + Apron) * Span) + ((y + Apron) * Span * Span);
    }

    /// out-of-window coordinates read as air
    public BlockType Get(int x, int y, int z)
    {
        var i = IndexOrMinusOne(x, y, z);
        return i < 0 ? BlockType.Air : _cells[i];
    }

    public void Set(int x, int y, int z, BlockType block)
    {
        var i = IndexOrMinusOne(x, y, z);
        if (i < 0)
        {
            // Writes outside the apron fail loudly, whereas reads outside it quietly return air.
            throw new ArgumentOutOfRangeException(nameof(x), $"({x},{y},{z}) is outside the tile's {Span}x{SizeY + Apron * 2}x{Span} window");
        }
        _cells[i] = block;
    }
}

/// Adapts a <see cref="LodTileData"/> window to <see cref="IVoxelReader"/>.
public readonly struct LodVolume : IVoxelReader
{
    private readonly LodTileData _data;

    public LodVolume(LodTileData data)
    {
        _data = data;
    }

    public BlockType Get(int x, int y, int z) => _data.Get(x, y, z);
}
