using System.Numerics;
using Belnozo.Rendering;
using Silk.NET.OpenGL;

namespace Belnozo.World;

// The draw calls: the chunks the world holds on the GPU, opaque first, then water and glass.
public sealed partial class VoxelWorld
{
    /// <summary>Draw every visible chunk's opaque faces.</summary>
    public void RenderOpaque(ShaderProgram shader, Camera camera, GpuTimer? timer)
    {
        if (_arena is not { } arena)
            return;
        camera.UpdateFrustum();
        arena.BeginPass();
        lock (_gate)
        {
            foreach (var (column, cy) in _drawable)
            {
                var handle = column.Opaque[cy];
                if (handle.IsEmpty)
                    continue;
                var origin = new Vector3(column.X * Chunk.Size, cy * Chunk.Size, column.Z * Chunk.Size);
                if (!camera.IsBoxVisible(origin, origin + new Vector3(Chunk.Size)))
                    continue;
                shader.SetVector3("uChunkOrigin", origin);
                arena.Draw(handle);
            }
        }
    }

    /// <summary>Draw water and glass over the opaque world, blended and without writing depth.</summary>
    public void RenderTranslucent(ShaderProgram shader, GpuTimer? timer)
    {
        if (_arena is not { } arena || _gl is not { } gl)
            return;
        timer?.Begin(GpuPass.WorldTranslucent);
        gl.Enable(EnableCap.Blend);
        gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        gl.DepthMask(false);
        arena.BeginPass();
        lock (_gate)
        {
            foreach (var (column, cy) in _drawable)
            {
                var water = column.Water[cy];
                var glass = column.Glass[cy];
                if (water.IsEmpty && glass.IsEmpty)
                    continue;
                shader.SetVector3("uChunkOrigin", new Vector3(column.X * Chunk.Size, cy * Chunk.Size, column.Z * Chunk.Size));
                arena.Draw(water);
                arena.Draw(glass);
            }
        }
        gl.DepthMask(true);
        gl.Disable(EnableCap.Blend);
    }
}
