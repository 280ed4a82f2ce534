namespace Belnozo.World.Flora;

/// <summary>
/// A flora piece's cell in grain-local coordinates: <c>X</c> and <c>Z</c> across the grain, <c>Y</c> up from
/// the floor.
/// </summary>
public readonly record struct FloraCell(int X, int Y, int Z, BlockType Block);
