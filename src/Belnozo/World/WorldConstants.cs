namespace Belnozo.World;

/// <summary>The world's fixed sizes in one place, each the number its owner keeps: a chunk's
/// side and volume (<see cref="Chunk"/>), and a column's layers and height
/// (<see cref="VoxelWorld"/>).</summary>
public static class WorldConstants
{
    /// <summary>A chunk's side, in blocks.</summary>
    public const int ChunkSize = Chunk.Size;

    /// <summary>The blocks one chunk holds.</summary>
    public const int ChunkVoxelCount = Chunk.Volume;

    /// <summary>The chunks stacked in one column.</summary>
    public const int ColumnLayers = VoxelWorld.Layers;

    /// <summary>The world's height, in blocks.</summary>
    public const int MaxHeight = VoxelWorld.Height;
}
