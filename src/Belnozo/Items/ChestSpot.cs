namespace Belnozo.Items;

/// <summary>Where a storage chest stands in a room: its model, its cell, its turn and whether it is
/// upstairs. Two spots are the same spot when every part is the same.</summary>
public readonly record struct ChestSpot(string Asset, int X, int Z, int Rotation = 0, bool Upper = false);
