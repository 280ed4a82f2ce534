namespace Belnozo.World.Features;

/// <summary>
/// Writes a prefab's blocks into one chunk. A prefab builds in its own space - x across
/// <see cref="IPrefab.SizeX"/>, z across <see cref="IPrefab.SizeZ"/>, y up from the origin - and
/// the writer turns each cell by the structure's rotation onto the world (the mapping of
/// <see cref="StructureFeature.Cell"/>), keeping only what lands inside its chunk. With no chunk
/// it writes nothing and only records <see cref="Footing"/>.
/// </summary>
public sealed class StructureWriter
{
    private readonly Chunk? _chunk;
    private readonly IPrefab _prefab;
    private readonly int _originX, _originY, _originZ, _rotation;

    public StructureWriter(Chunk? chunk, IPrefab prefab, int originX, int originY, int originZ, int rotation,
        StructureRandom random)
    {
        _chunk = chunk;
        _prefab = prefab;
        _originX = originX;
        _originY = originY;
        _originZ = originZ;
        _rotation = rotation & 3;
        Random = random;
    }

    /// <summary>The build's own random stream, the same for every chunk of one structure.</summary>
    public StructureRandom Random { get; }

    /// <summary>Clip blocks are written as air while this is set.</summary>
    public bool DropClip { get; set; }

    /// <summary>Cells (in the prefab's space) the build leaves alone.</summary>
    public Func<int, int, int, bool>? Skip { get; set; }

    /// <summary>Where set, gathers the world columns the build puts a block on.</summary>
    public HashSet<(int X, int Z)>? Footing { get; init; }

    public void Set(int x, int y, int z, BlockType block)
    {
        if (Skip?.Invoke(x, y, z) == true) return;
        if (DropClip && block == BlockType.Clip) block = BlockType.Air;
        var (wx, wz) = StructureFeature.Cell(_originX, _originZ, _prefab.SizeX, _prefab.SizeZ, _rotation, x, z);
        int wy = _originY + y;
        if (block != BlockType.Air) Footing?.Add((wx, wz));
        if (_chunk is null) return;
        int lx = wx - _chunk.OriginX, ly = wy - _chunk.OriginY, lz = wz - _chunk.OriginZ;
        if ((uint)lx >= Chunk.Size || (uint)ly >= Chunk.Size || (uint)lz >= Chunk.Size) return;
        _chunk.Raw[Chunk.Index(lx, ly, lz)] = block;
    }

    public void Clear(int x, int y, int z) => Set(x, y, z, BlockType.Air);

    /// <summary>Fills the box, every corner inclusive.</summary>
    public void Box(int x0, int x1, int y0, int y1, int z0, int z1, BlockType block)
    {
        for (int y = y0; y <= y1; y++)
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                    Set(x, y, z, block);
    }

    public void ClearBox(int x0, int x1, int y0, int y1, int z0, int z1) => Box(x0, x1, y0, y1, z0, z1, BlockType.Air);

    /// <summary>Fills the box with glass.</summary>
    public void Glaze(int x0, int x1, int y0, int y1, int z0, int z1) => Box(x0, x1, y0, y1, z0, z1, BlockType.Glass);

    /// <summary>The box's outer ring on each course: its four sides, hollow inside.</summary>
    public void WallRing(int x0, int x1, int y0, int y1, int z0, int z1, BlockType block)
    {
        for (int y = y0; y <= y1; y++)
            for (int z = z0; z <= z1; z++)
                for (int x = x0; x <= x1; x++)
                    if (x == x0 || x == x1 || z == z0 || z == z1)
                        Set(x, y, z, block);
    }

    /// <summary>The triangle closing a gable whose ridge runs along x: at the column
    /// <paramref name="x"/>, each course from <paramref name="baseY"/> up steps in one cell from both
    /// eaves, between <paramref name="z0"/> and <paramref name="z1"/>, inside the roof's slopes.</summary>
    public void GableEnd(int x, int baseY, int z0, int z1, BlockType block)
    {
        for (int k = 0; z0 + k + 1 <= z1 - k - 1; k++)
            for (int z = z0 + k + 1; z <= z1 - k - 1; z++)
                Set(x, baseY + k, z, block);
    }

    /// <summary>A gable roof with its ridge along x, from <paramref name="x0"/> to
    /// <paramref name="x1"/>: each course from <paramref name="baseY"/> up steps in one cell from
    /// both eaves until they meet. The slope cells at the two gable ends take
    /// <paramref name="gableFrame"/> and the ridge course <paramref name="frame"/> where given.
    /// Returns the y of the top course.</summary>
    public int GableRoof(int x0, int x1, int baseY, int z0, int z1, BlockType roof,
        BlockType? frame = null, BlockType? gableFrame = null)
    {
        int top = baseY;
        for (int k = 0; z0 + k <= z1 - k; k++)
        {
            int lo = z0 + k, hi = z1 - k, y = baseY + k;
            // The ridge is the last course: the eaves meet or stand side by side.
            bool ridge = hi - lo <= 1;
            for (int x = x0; x <= x1; x++)
            {
                BlockType block = ridge && frame is { } ridgeBlock ? ridgeBlock
                    : (x == x0 || x == x1) && gableFrame is { } edge ? edge
                    : roof;
                Set(x, y, lo, block);
                if (hi != lo) Set(x, y, hi, block);
            }
            top = y;
        }
        return top;
    }
}
