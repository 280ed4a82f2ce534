using Silk.NET.OpenGL;

namespace Belnozo.World;

public sealed partial class VoxelWorld : IVoxelEditor, IWeatherGround, IDisposable
{
    public VoxelWorld(GL? gl, int seed, int viewChunks = 8) : this(gl, new TerrainGenerator(seed), viewChunks) { }

    public VoxelWorld(GL? gl, TerrainGenerator generator, int viewChunks = 8)
    {
    }
}
