using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Numerics;

namespace Belnozo.World.Lod;

/// <summary>
/// The per-column arrays are Span-wide squares that carry a one-cell border ring, so column (cx,
/// cz) lives at (cx + 1) + (cz + 1) * Span and cx, cz may run from -1 to Span - 2.
/// </summary>
public sealed record LodTile(IReadOnlyList<LodWindow> Windows,
    int Stride, int TileOriginX, int TileOriginZ,
    int MinTopCell, int MaxTopCell)
{
    public required int[] TopCell { get; init; }
    public required int[] WaterCell { get; init; }
    public required int[] WaterTop { get; init; }
    public required BlockType[] Surface { get; init; }
    public required BlockType[] Filler { get; init; }
    public required int Span { get; init; }

    public required int[] DeckTop { get; init; }
    public required int[] DeckBottom { get; init; }

    /// <summary>
    /// Every accessor below shifts by one on both axes to skip the border; indexing the arrays
    /// directly without that shift reads the neighbouring column.
    /// </summary>
    public int TopCellAt(int cx, int cz) => TopCell[(cx + 1) + (cz + 1) * Span];
    public int BottomCellAt(int cx, int cz) => BottomCell[(cx + 1) + (cz + 1) * Span];
    /// <summary>
    /// Rebuilds the block at cellY from stored column data instead of the mesh, using the same
    /// filler depth the builder derives from Stride.
    /// </summary>
    public BlockType GroundBlockAt(int cx, int cellY, int cz) =>
        LodTileBuilder.GroundCell(cellY, TopCell[(cx + 1) + (cz + 1) * Span],
            WaterCell[(cx + 1) + (cz + 1) * Span], BottomCell[(cx + 1) + (cz + 1) * Span],
            false, Surface[(cx + 1) + (cz + 1) * Span], Filler[(cx + 1) + (cz + 1) * Span],
            LodTileBuilder.FillerDepthCells(Stride), false);
    public int WaterCellAt(int cx, int cz) => WaterCell[(cx + 1) + (cz + 1) * Span];
    public int WaterTopAt(int cx, int cz) => WaterTop[(cx + 1) + (cz + 1) * Span];
    public BlockType SurfaceAt(int cx, int cz) => Surface[(cx + 1) + (cz + 1) * Span];
    public BlockType FillerAt(int cx, int cz) => Filler[(cx + 1) + (cz + 1) * Span];

    public int DeckTopAt(int cx, int cz) => DeckTop[(cx + 1) + (cz + 1) * Span];
    public int DeckBottomAt(int cx, int cz) => DeckBottom[(cx + 1) + (cz + 1) * Span];
    public required int[] BottomCell { get; init; }

    // First window base (for callers that read a single tile's vertical
    // extent); totals across windows.
    public int BaseCellY => Windows.Count > 0 ? Windows[0].BaseCellY : 0;
    /// <summary>
    /// Sums SizeY over all windows, so it is 0 for a tile with no windows.
    /// </summary>
    public int TotalWindowCells
    {
        get { int sum = 0; foreach (var w in Windows) sum += w.SizeY; return sum; }
    }
}

// One vertical window of a tile. Each window owns its own mesh
// (origin = BaseCellY).
public sealed record LodWindow(MeshData Mesh, int BaseCellY, int SizeY);
