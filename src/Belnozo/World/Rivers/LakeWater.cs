namespace Belnozo.World.Rivers;

/// <summary>
/// One pool's share of the lake data. Its rows start at <c>BitFirst</c> and at <c>EdgeFirst</c> (for
/// <c>EdgeCount</c> edges), it has <c>WetCells</c> wet cells, and the box it covers starts at
/// (<c>CellX0</c>, <c>CellZ0</c>) and is <c>CellsX</c> by <c>CellsZ</c>. <c>Level</c> is its water level.
/// </summary>
public readonly record struct LakeWater(
    int Depression,
    short Level,
    int CellX0,
    int CellZ0,
    int CellsX,
    int CellsZ,
    int BitFirst,
    int EdgeFirst,
    int EdgeCount,
    int WetCells);
