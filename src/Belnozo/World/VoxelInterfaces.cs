/*
 * Voxel and light access contracts: world-coordinate block reads and writes, a separate reader,
 * sky and block light, water currents by local column, and the weather's ground view.
 */
using System.Collections.Generic;

namespace Belnozo.World;

public interface ILightReader
{
    int Sky(int x, int y, int z);
    int Block(int x, int y, int z);
}

public interface IVoxelSource
{
    BlockType GetBlock(int wx, int wy, int wz);
    bool IsLoaded(int wx, int wy, int wz);
}

/// <summary>
/// Both IVoxelEditor and IWeatherGround extend IVoxelSource, so either can be passed where only
/// reads are needed.
/// </summary>
public interface IVoxelEditor : IVoxelSource
{
    void SetBlock(int wx, int wy, int wz, BlockType block);
}

public interface IVoxelReader
{
    BlockType Get(int x, int y, int z);
}

public interface IWaterCurrent
{
    uint CurrentAt(int localX, int localZ);
}

/// <summary>
/// SetBlocks takes a batch of x, y, z and block tuples; OverrideAt returns a nullable block.
/// </summary>
public interface IWeatherGround : IVoxelSource
{
    void SetBlocks(IEnumerable<(int, int, int, BlockType)> blocks);
    BlockType? OverrideAt(int wx, int wy, int wz);
    void ForgetOverride(int wx, int wy, int wz);
    bool FeatureAt(int wx, int wz);
    int PendingJobs { get; }
    int MaxPendingJobs { get; }
    bool Streaming { get; }
}
