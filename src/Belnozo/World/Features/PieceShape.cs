using System.Collections.Generic;

namespace Belnozo.World.Features;

/// One block a piece lays down: where it sits, what it is made of, and
/// whether it is a quarter block.
public readonly record struct PieceCell(int X, int Y, int Z, string Material, bool Quarter = false);

/// A piece's shape: the cells it lays down and the doors cut into it.
///
/// Cells are offsets from the piece's corner, so one shape stands anywhere;
/// each door is given by the cell it starts at and its width, depth and
/// height, and a piece may carry several.
public sealed record PieceShape(List<PieceCell> Cells, List<(int CellX, int CellY, int CellZ, int Width, int Depth, int Height)> Doors);
