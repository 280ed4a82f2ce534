/*
 * Serves blocks straight from the terrain generator, generating each 32-voxel chunk the first time
 * it is read and caching it for later reads.
 */
using System.Collections.Generic;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>Ground read straight from the generator, one chunk generated and kept per chunk touched.</summary>
internal sealed class GeneratedGround(TerrainGenerator generator) : IVoxelSource
{
    /// <summary>
    /// Nothing is ever removed, so memory grows with every chunk touched.
    /// </summary>
    readonly Dictionary<(int, int, int), Chunk> _chunks = new();

    public BlockType GetBlock(int wx, int wy, int wz)
    {
        var key = (VoxelWorld.FloorDiv(wx, 32), VoxelWorld.FloorDiv(wy, 32), VoxelWorld.FloorDiv(wz, 32));
        if (!_chunks.TryGetValue(key, out Chunk? chunk))
        {
            chunk = new Chunk(new ChunkPos(key.Item1, key.Item2, key.Item3));
            generator.Generate(chunk);
            _chunks[key] = chunk;
        }
        // Subtracting the chunk's origin turns world coordinates into the chunk's local ones.
        return chunk.Get(wx - chunk.OriginX, wy - chunk.OriginY, wz - chunk.OriginZ);
    }

    /// <summary>
    /// Every position counts as loaded, since any chunk is generated on demand.
    /// </summary>
    public bool IsLoaded(int wx, int wy, int wz) => true;
}
