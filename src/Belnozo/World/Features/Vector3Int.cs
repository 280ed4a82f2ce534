namespace Belnozo.World.Features;

/// <summary>A whole world cell: X, Y and Z in voxels.</summary>
public readonly record struct Vector3Int(int X, int Y, int Z);
