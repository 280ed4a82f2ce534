namespace Belnozo.World.Features;

/// <summary>
/// An integer rectangle over world columns, x by z. Both corners are inclusive, so a one-column
/// rectangle has MinX == MaxX.
/// </summary>
public record struct RectI(int MinX, int MinZ, int MaxX, int MaxZ)
{
    /// <summary>The rectangle whose first column is (x, z) and that spans width by depth columns.</summary>
    public static RectI FromSize(int x, int z, int width, int depth) => new(x, z, x + width - 1, z + depth - 1);

    /// <summary>The corners under their short names: X1, Z1 the low corner and X2, Z2 the high.</summary>
    public int X1 => MinX;
    public int Z1 => MinZ;
    public int X2 => MaxX;
    public int Z2 => MaxZ;

    /// <summary>Columns across, x and z, counting both edges.</summary>
    public int Width => MaxX - MinX + 1;
    public int Depth => MaxZ - MinZ + 1;

    public int CentreX => (MinX + MaxX) / 2;
    public int CentreZ => (MinZ + MaxZ) / 2;

    public bool Contains(int x, int z) => x >= MinX && x <= MaxX && z >= MinZ && z <= MaxZ;

    /// <summary>The rectangle grown by <paramref name="margin"/> columns on every side.</summary>
    public RectI Expanded(int margin) => new(MinX - margin, MinZ - margin, MaxX + margin, MaxZ + margin);

    /// <summary>True when the two share at least one column.</summary>
    public bool Overlaps(RectI other) =>
        MinX <= other.MaxX && MaxX >= other.MinX && MinZ <= other.MaxZ && MaxZ >= other.MinZ;

    /// <summary>The squared distance from column (x, z) to the nearest column of the rectangle; 0 inside.</summary>
    public long DistanceSquaredTo(int x, int z)
    {
        long dx = x < MinX ? MinX - (long)x : x > MaxX ? (long)x - MaxX : 0;
        long dz = z < MinZ ? MinZ - (long)z : z > MaxZ ? (long)z - MaxZ : 0;
        return dx * dx + dz * dz;
    }
}
