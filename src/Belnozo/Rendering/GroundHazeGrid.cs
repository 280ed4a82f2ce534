namespace Belnozo.Rendering;

/// <summary>
/// The ground the haze lies on: a 128 by 128 window of one-metre cells round the eye, each the
/// natural height at its centre (never below the water) plus one. The window wraps - a cell lives
/// at slot (x &amp; 127, z &amp; 127) - so a step reads only the new row; a budget of cells is read
/// a frame, nearest the eye first, and a slot not yet read holds <see cref="Unknown"/>.
/// </summary>
public sealed class GroundHazeGrid
{
    /// <summary>Cells across the window.</summary>
    public const int Size = 128;

    /// <summary>Voxels across a cell.</summary>
    public const int CellVoxels = 2;

    /// <summary>What a slot not yet read holds.</summary>
    public const float Unknown = -100000f;

    /// <summary>The window's offsets from the eye's cell, nearest first.</summary>
    private static readonly (int Dx, int Dz)[] Nearest = BuildNearest();

    private readonly (int X, int Z)[] _cells = new (int, int)[Size * Size];
    private readonly bool[] _held = new bool[Size * Size];
    private int _heldCount;

    public GroundHazeGrid() => Clear();

    /// <summary>Each slot's height, in voxels; <see cref="Unknown"/> where it has not been read.</summary>
    public float[] Heights { get; } = new float[Size * Size];

    /// <summary>Every cell of the window is read.</summary>
    public bool Complete => _heldCount == Size * Size;

    /// <summary>The cell a voxel coordinate falls in.</summary>
    public static int CellOf(float voxels) => (int)MathF.Floor(voxels / CellVoxels);

    /// <summary>The slot a cell lives at.</summary>
    public static int SlotOf(int cellX, int cellZ) => (cellZ & (Size - 1)) * Size + (cellX & (Size - 1));

    /// <summary>
    /// Move the window onto the eye and read up to <paramref name="budget"/> of its unread cells,
    /// nearest first. A slot left holding a cell that is no longer the window's forgets it.
    /// </summary>
    public void Update(float eyeX, float eyeZ, Func<int, int, int> naturalHeight, int waterLevel, int budget)
    {
        int centreX = CellOf(eyeX), centreZ = CellOf(eyeZ);
        int read = 0;
        foreach (var (dx, dz) in Nearest)
        {
            int cellX = centreX + dx, cellZ = centreZ + dz;
            int slot = SlotOf(cellX, cellZ);
            if (_held[slot] && _cells[slot] == (cellX, cellZ)) continue;
            if (_held[slot])
            {
                // The slot still holds the cell a window ago; that ground is not this cell's.
                _held[slot] = false;
                _heldCount--;
            }
            _cells[slot] = (cellX, cellZ);
            if (read >= budget)
            {
                Heights[slot] = Unknown;
                continue;
            }
            int ground = naturalHeight(cellX * CellVoxels + 1, cellZ * CellVoxels + 1);
            Heights[slot] = Math.Max(ground, waterLevel) + 1f;
            _held[slot] = true;
            _heldCount++;
            read++;
        }
    }

    /// <summary>Whether the cell is read.</summary>
    public bool Holds(int cellX, int cellZ)
    {
        int slot = SlotOf(cellX, cellZ);
        return _held[slot] && _cells[slot] == (cellX, cellZ);
    }

    /// <summary>Whether the ground under a voxel position is read.</summary>
    public bool Knows(float x, float z) => Holds(CellOf(x), CellOf(z));

    /// <summary>
    /// The ground's height at a voxel position, drawn straight between the cells' centres as the
    /// texture's linear filter draws it; cells not read take no part.
    /// </summary>
    public float HeightAt(float x, float z)
    {
        float u = x / CellVoxels - 0.5f, v = z / CellVoxels - 0.5f;
        int x0 = (int)MathF.Floor(u), z0 = (int)MathF.Floor(v);
        float fx = u - x0, fz = v - z0;
        float sum = 0f, weight = 0f;
        for (int j = 0; j <= 1; j++)
            for (int i = 0; i <= 1; i++)
            {
                float w = (i == 0 ? 1f - fx : fx) * (j == 0 ? 1f - fz : fz);
                if (w <= 0f || !Holds(x0 + i, z0 + j)) continue;
                sum += Heights[SlotOf(x0 + i, z0 + j)] * w;
                weight += w;
            }
        return weight > 0f ? sum / weight : Unknown;
    }

    /// <summary>Forget every cell.</summary>
    public void Clear()
    {
        Array.Fill(Heights, Unknown);
        Array.Clear(_held);
        _heldCount = 0;
    }

    private static (int, int)[] BuildNearest()
    {
        var offsets = new List<(int Dx, int Dz)>(Size * Size);
        for (int dz = -Size / 2; dz < Size / 2; dz++)
            for (int dx = -Size / 2; dx < Size / 2; dx++)
                offsets.Add((dx, dz));
        return offsets.OrderBy(o => o.Dx * o.Dx + o.Dz * o.Dz).ToArray();
    }
}
