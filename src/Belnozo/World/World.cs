using Belnozo.World.Flora;

namespace Belnozo.World;

/// <summary>Chunk coordinates; each step is <see cref="Chunk.Size"/> blocks.</summary>
public readonly record struct ChunkPos(int X, int Y, int Z)
{
    /// <summary>
    /// Each axis is scaled by its own large odd constant and the three are XORed, so neighbouring
    /// chunks spread across hash buckets. Overflow wraps silently because unchecked is the default.
    /// </summary>
    public override int GetHashCode() => (X * 73856093) ^ (Y * 19349663) ^ (Z * 83492791);
}

/// <summary>A 32x32x32 block volume.</summary>
public sealed class Chunk
{
    public const int Size = 32;
    /// <summary>
    /// Masking with SizeMask gives a local coordinate only because Size is a power of two.
    /// </summary>
    public const int SizeMask = Size - 1;
    public const int Volume = Size * Size * Size;

    private const int FaceNegX = 0;
    private const int FacePosX = 1;
    private const int FaceNegY = 2;
    private const int FacePosY = 3;
    private const int FaceNegZ = 4;
    private const int FacePosZ = 5;

    /// <summary>
    /// Stores the top opaque local y plus one, so 0 means the column has no opaque block. With Size
    /// 32 the stored value stays within 0..32.
    /// </summary>
    private readonly byte[] _topOpaque = new byte[Size * Size];
    private readonly List<int> _emitters = new();

    public readonly ChunkPos Pos;
    public readonly int OriginX, OriginY, OriginZ;

    /// <summary>True when the chunk holds no blocks other than air.</summary>
    public bool IsEmpty
    {
        get;
        private set;
    }

    /// <summary>Set once <see cref="MarkGenerated"/> has run.</summary>
    public bool IsGenerated => _generated;

    /// <summary>Every block is opaque.</summary>
    public bool IsBuried
    {
        get;
        private set;
    }

    public bool HasEmitters => _emitters.Count > 0;

    /// <summary>
    /// Allocates the block array lazily on first write access. Get reads a null array as all air,
    /// so untouched chunks cost nothing.
    /// </summary>
    public BlockType[] Raw => _blocks ??= new BlockType[Volume];

    private BlockType[] _blocks;
    /// <summary>
    /// Volatile because the flag is set last in MarkGenerated. A reader that sees true on another
    /// thread then also sees the scanned state.
    /// </summary>
    private volatile bool _generated;
    private byte _solidFaces;
    private int[] _roofs;
    private byte[] _growable;

    public Chunk(ChunkPos pos)
    {
        Pos = pos;
        OriginX = pos.X * Size;
        OriginY = pos.Y * Size;
        OriginZ = pos.Z * Size;
    }

    /// <summary>
    /// The layout puts x fastest, then z, then y. So index % (Size*Size) is the column and index /
    /// (Size*Size) is the height. For example, (1, 2, 3) gives 1 + 96 + 2048 = 2145.
    /// </summary>
    public static int Index(int x, int y, int z) => x + (z * Size) + (y * Size * Size);

    public BlockType Get(int x, int y, int z) => _blocks is null ? BlockType.Air : _blocks[Index(x, y, z)];

    internal BlockType[] BlocksOrNull => _blocks;
    internal bool HasBlockArray => _blocks is not null;

    /// <summary>Indices of the blocks that emit light.</summary>
    public IReadOnlyList<int> Emitters => _emitters;

    /// <summary>The dense opaque top at a column, as a local y; -1 if the column has none.</summary>
    public int TopOpaque(int x, int z) => _topOpaque[x + (z * Size)] - 1;

    /// <summary>Note overhead solid at one column and height, keeping the tallest noted.</summary>
    public void RoofOver(int x, int z, int worldY)
    {
        if (_roofs is null)
        {
            _roofs = new int[Size * Size];
            // int.MinValue marks a column with no roof noted, so the first Math.Max always takes
            // the new value.
            Array.Fill(_roofs, int.MinValue);
        }

        ref var roof = ref _roofs[x + (z * Size)];
        roof = Math.Max(roof, worldY);
    }

    /// <summary>The tallest overhead solid noted above this column, in world y; int.MinValue if none.</summary>
    public int RoofAbove(int x, int z)
    {
        var roofs = _roofs;

        return roofs is null ? int.MinValue : roofs[x + (z * Size)];
    }


    /// <summary>Note one plantable ground block, its top local y and its bank flag, keeping the last noted.</summary>
    public void MarkGrowable(int x, int z, int localGroundY, bool bank)
    {
        // The unsigned cast also rejects negative heights. Heights outside 0..31 are dropped
        // silently.
        if ((uint)localGroundY >= Size)
            return;

        _growable ??= new byte[Size * Size];
        // Packs the height plus one into the low 6 bits and the bank flag into bit 6, so 0 still
        // means nothing noted. For example, y 10 on a bank gives 11 | 64 = 75.
        _growable[x + (z * Size)] = (byte)((localGroundY + 1) | (bank ? 64 : 0));
    }

    public bool HasGrowable => _growable is not null;

    /// <summary>The plantable ground noted at one column: its top local y and its bank flag.</summary>
    public bool TryGrowable(int x, int z, out int localGroundY, out bool bank)
    {
        var value = _growable is { } growable ? growable[x + (z * Size)] : (byte)0;

        // A zero byte decodes to -1 and false, and the method returns false.
        localGroundY = (value & 63) - 1;
        bank = (value & 64) != 0;

        return value != 0;
    }

    /// <summary>Scan the blocks once generation is done: column tops, emitters, emptiness and which faces are
    /// fully opaque.</summary>
    public void MarkGenerated()
    {
        var empty = true;
        var opaque = 0;

        Span<int> faceCounts = stackalloc int[6];

        // A chunk that was never written scans as zero blocks. It ends up empty and not buried.
        var blocks = _blocks ?? Array.Empty<BlockType>();

        for (var index = 0; index < blocks.Length; index++)
        {
            var block = blocks[index];

            if (block is BlockType.Air)
                continue;

            empty = false;

            if (Blocks.IsOpaque(block))
            {
                var column = index % (Size * Size);
                // Indices ascend with y inside a column, so the last opaque block seen sets the
                // top.
                _topOpaque[column] = (byte)((index / (Size * Size)) + 1);
                opaque++;

                var lx = column % Size;
                var lz = column / Size;
                var ly = index / (Size * Size);

                if (lx == 0)
                    faceCounts[FaceNegX]++;

                if (lx == SizeMask)
                    faceCounts[FacePosX]++;

                if (ly == 0)
                    faceCounts[FaceNegY]++;

                if (ly == SizeMask)
                    faceCounts[FacePosY]++;

                if (lz == 0)
                    faceCounts[FaceNegZ]++;

                if (lz == SizeMask)
                    faceCounts[FacePosZ]++;
            }

            if (Blocks.Emission(block) > 0)
                _emitters.Add(index);
        }

        IsEmpty = empty;
        // Only a chunk with a full array and every cell opaque counts as buried.
        IsBuried = !empty && opaque == blocks.Length;

        _solidFaces = 0;

        for (var f = 0; f < 6; f++)
        {
            // A face is solid only when all 32x32 blocks on that boundary layer are opaque.
            if (faceCounts[f] == Size * Size)
                _solidFaces |= (byte)(1 << f);
        }

        // An all-air chunk reads as air without its array: release it.
        if (empty)
            _blocks = null;

        _generated = true;
    }

    /// <summary>Rescan one column after its blocks changed: top opaque height, emitters and face solidity.</summary>
    public void RefreshColumn(int x, int z)
    {
        int top = 0, column = x + (z * Size);
        bool full = true;
        var solid = false;
        var topSolid = false;

        // Drops this column's emitters before the rescan below adds them back, so none are listed
        // twice.
        _emitters.RemoveAll(i => i % (Size * Size) == column);

        // Raw allocates the array if it is missing, so a column edit on a released all-air chunk
        // still works.
        var blocks = Raw;

        for (var y = 0; y < Size; y++)
        {
            var block = blocks[Index(x, y, z)];
            var opaque = Blocks.IsOpaque(block);

            if (opaque)
                top = y + 1;
            else
                full = false;

            if (y == 0)
                solid = opaque;

            if (y == SizeMask)
                topSolid = opaque;

            // IsEmpty can only clear here, never set. Removing blocks leaves a chunk marked
            // non-empty.
            if (block is not BlockType.Air)
                IsEmpty = false;

            if (Blocks.Emission(block) > 0)
                _emitters.Add(Index(x, y, z));
        }

        _topOpaque[column] = (byte)top;

        if (!full)
            IsBuried = false;

        // Faces only ever lose solidity here.
        if (!solid)
            _solidFaces &= unchecked((byte)~(1 << FaceNegY));

        if (!topSolid)
            _solidFaces &= unchecked((byte)~(1 << FacePosY));

        // A full column is opaque on every side cell, so it cannot break the x and z faces.
        if (full)
            return;

        if (x is 0)
            _solidFaces &= unchecked((byte)~(1 << FaceNegX));

        if (x is SizeMask)
            _solidFaces &= unchecked((byte)~(1 << FacePosX));

        if (z is 0)
            _solidFaces &= unchecked((byte)~(1 << FaceNegZ));

        if (z is SizeMask)
            _solidFaces &= unchecked((byte)~(1 << FacePosZ));
    }

    /// <summary>True if every block on that face of this chunk is opaque, so nothing behind it can be seen.</summary>
    public bool FaceOpaque(int dx, int dy, int dz)
    {
        var face = (dx, dy, dz) switch
        {
            (-1, 0, 0) => FaceNegX,
            (1, 0, 0) => FacePosX,
            (0, -1, 0) => FaceNegY,
            (0, 1, 0) => FacePosY,
            (0, 0, -1) => FaceNegZ,
            (0, 0, 1) => FacePosZ,
            _ => -1,
        };

        // An unrecognised direction, such as a diagonal or zero, always reads as not opaque.
        return face >= 0 && (_solidFaces & 1 << face) != 0;
    }
}

/// <summary>Light reader for unlit meshing: full sky light, no block light.</summary>
public readonly struct NoLight : ILightReader
{
    public int Sky(int x, int y, int z) => byte.MaxValue;
    public int Block(int x, int y, int z) => 0;
}

public readonly struct ChunkVoxels : IVoxelReader
{
    private readonly Chunk _chunk;
    private readonly Neighborhood _neighbours;

    public ChunkVoxels(Chunk chunk, Neighborhood neighbours)
    {
        _chunk = chunk;
        _neighbours = neighbours;
    }

    public BlockType Get(int x, int y, int z)
    {
        // Coordinates outside 0..31, and cells below the world floor, go to the neighbourhood.
        // That way the floor rule applies inside the target chunk too.
        if ((uint)x >= Chunk.Size || (uint)y >= Chunk.Size || (uint)z >= Chunk.Size || _neighbours.BelowWorldFloor(y))
            return _neighbours.Get(x, y, z);

        return _chunk.Get(x, y, z);
    }
}

/// <summary>The 3x3x3 chunks around a mesh target; missing or empty chunks read as air.</summary>
public readonly struct Neighborhood : IVoxelReader
{
    private readonly Chunk[] _chunks;

    public Neighborhood(Chunk[] chunks, int baseY, bool worldFloor = true)
    {
        _chunks = chunks;
        _baseY = baseY;
        _worldFloor = worldFloor;
    }

    private readonly int _baseY;

    /// <summary>When set, cells below world y 0 read as stone.</summary>
    private readonly bool _worldFloor;

    public bool BelowWorldFloor(int y) => _worldFloor && _baseY + y < 0;

    public BlockType Get(int x, int y, int z)
    {
        if (_worldFloor && _baseY + y < 0)
            return BlockType.Stone;

        // The arithmetic shift floors negatives, so -1 maps to chunk -1 and local 31. Coordinates
        // must stay within -32..63, or the 3x3x3 index goes out of range.
        var cx = x >> 5;
        var cy = y >> 5;
        var cz = z >> 5;

        // The centre chunk sits at slot 13. Slots step 1 along x, 3 along y and 9 along z.
        var chunk = _chunks[cx + 1 + ((cy + 1) * 3) + ((cz + 1) * 9)];

        return chunk?.Get(x & 31, y & 31, z & 31) ?? BlockType.Air;
    }
}

/// <summary>Mesh output of one chunk: opaque, water and glass vertex, index and light streams.</summary>
public sealed class MeshData
{
    public Flora.FloraChunk Flora;

    public bool IsEmpty => OpaqueIndices.Length is 0 && WaterIndices.Length is 0 && GlassIndices.Length is 0;

    public uint[] OpaqueVertices = [];
    public uint[] OpaqueIndices = [];
    public uint[] WaterVertices = [];
    public uint[] WaterIndices = [];
    public uint[] GlassVertices = [];
    public uint[] GlassIndices = [];

    public uint[] OpaqueLight = [];
    public uint[] WaterLight = [];
    public uint[] GlassLight = [];

    public byte[] Light = [];

    public (int Offset, int Count)[] OpaqueGroups = [];
    public (int Offset, int Count)[] WaterGroups = [];
}

/// <summary>Vertex and index scratch drawn from the shared array pool, doubling when full; the caller hands the slack back once.</summary>
public struct PooledUintBuffer(int capacity)
{
    /// <summary>
    /// Rents at least 4 entries. The rented array may be longer than asked.
    /// </summary>
    private uint[] _array = System.Buffers.ArrayPool<uint>.Shared.Rent(Math.Max(capacity, 4));
    public int Count;

    public void Add(uint value)
    {
        if (Count == _array.Length)
        {
            // Doubles the size, hands the old array back, and copies only the Count entries in
            // use.
            var grown = System.Buffers.ArrayPool<uint>.Shared.Rent(_array.Length * 2);
            Array.Copy(_array, grown, Count);
            System.Buffers.ArrayPool<uint>.Shared.Return(_array);
            _array = grown;
        }

        _array[Count++] = value;
    }

    /// <summary>Or <paramref name="bits"/> into the trailing <paramref name="count"/> entries.</summary>
    public void OrLast(int count, uint bits)
    {
        for (var i = Math.Max(0, Count - count); i < Count; i++)
            _array[i] |= bits;
    }

    public readonly uint[] ToArray()
    {
        if (Count is 0)
            return [];

        var exact = new uint[Count];
        Array.Copy(_array, exact, Count);
        return exact;
    }

    /// <summary>
    /// Must be called exactly once. The struct is copied by value, so a copy that has grown holds a
    /// different array from the original.
    /// </summary>
    public readonly void Return() => System.Buffers.ArrayPool<uint>.Shared.Return(_array);
}
