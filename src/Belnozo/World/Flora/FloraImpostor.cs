namespace Belnozo.World.Flora;

/// <summary>
/// A piece's straight-on sprite: for each of four views, one texel per column and height, taken from the first cell
/// met along the view's depth.
/// </summary>
/// <param name="PlaneX">The middle of the piece's X extent, rounded down; 0 for an empty piece.</param>
public sealed record FloraImpostor(int LowX, int HighX, int LowZ, int HighZ, int Height, int PlaneX, int PlaneZ, ushort[][] Views)
{
    /// <summary>
    /// The run length of a view - how many cells it spans across the plant.
    /// </summary>
    public int Width(int view) => view >= 2 ? HighX - LowX : HighZ - LowZ;

    /// <summary>
    /// The texel at a view, <paramref name="along"/> the bounding box's run and <paramref name="y"/> the column
    /// height, or 0 outside the bounds.
    /// </summary>
    public ushort At(int view, int along, int y)
    {
        int low = view < 2 ? LowZ : LowX;
        // along is a world coordinate. For example, with LowZ = -2, along = 0 reads local column
        // 2.
        int local = along - low;
        // Reads at a column or height outside the sprite return 0, the same as an empty texel, so
        // callers need no bounds check.
        return local < 0 || local >= Width(view) || y < 0 || y >= Height ? (ushort)0 : Views[view][local + y * Width(view)];
    }
}
