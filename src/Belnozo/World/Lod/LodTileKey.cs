namespace Belnozo.World.Lod;

/// <summary>
/// One LOD tile in a band's grid: native level plus world-tile coordinates.
/// </summary>
public readonly record struct LodTileKey(LodLevel Level, int TileX, int TileZ);
