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
        BeginCount();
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
                Count(arena, handle);
                DrawnChunks++;
            }
        }
    }

    /// <summary>Draws made by the last pass.</summary>
    public int DrawCalls { get; private set; }

    /// <summary>Triangles drawn by the last pass.</summary>
    public long Triangles { get; private set; }

    /// <summary>Chunks the last opaque pass drew.</summary>
    public int DrawnChunks { get; private set; }

    /// <summary>Whether any chunk held on the GPU has water to draw.</summary>
    public bool HasWaterToDraw
    {
        get
        {
            lock (_gate)
                foreach (var (column, cy) in _drawable)
                    if (!column.Water[cy].IsEmpty)
                        return true;
            return false;
        }
    }

    private void BeginCount()
    {
        DrawCalls = 0;
        Triangles = 0;
        DrawnChunks = 0;
    }

    // Draws one mesh and counts it; an empty one costs nothing.
    private void Count(TerrainArena arena, TerrainMeshHandle handle)
    {
        if (handle.IsEmpty)
            return;
        arena.Draw(handle);
        DrawCalls++;
        Triangles += handle.IndexCount / 3;
    }

    /// <summary>
    /// Draw the opaque faces of every chunk within <paramref name="distance"/> of
    /// <paramref name="centre"/> into the bound depth target, for the shadow map.
    /// </summary>
    public void RenderDepth(ShaderProgram shader, Vector3 centre, float distance)
    {
        if (_arena is not { } arena)
            return;
        arena.BeginPass();
        BeginCount();
        lock (_gate)
        {
            foreach (var (column, cy) in _drawable)
            {
                var handle = column.Opaque[cy];
                if (handle.IsEmpty)
                    continue;
                var origin = new Vector3(column.X * Chunk.Size, cy * Chunk.Size, column.Z * Chunk.Size);
                // The nearest point of the chunk's box to the centre decides whether it casts.
                var nearest = Vector3.Clamp(centre, origin, origin + new Vector3(Chunk.Size));
                if (Vector3.Distance(nearest, centre) > distance)
                    continue;
                shader.SetVector3("uChunkOrigin", origin);
                Count(arena, handle);
                DrawnChunks++;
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
        BeginCount();
        lock (_gate)
        {
            foreach (var (column, cy) in _drawable)
            {
                var water = column.Water[cy];
                var glass = column.Glass[cy];
                if (water.IsEmpty && glass.IsEmpty)
                    continue;
                shader.SetVector3("uChunkOrigin", new Vector3(column.X * Chunk.Size, cy * Chunk.Size, column.Z * Chunk.Size));
                Count(arena, water);
                Count(arena, glass);
            }
        }
        gl.DepthMask(true);
        gl.Disable(EnableCap.Blend);
    }

    /// <summary>
    /// Draw the water through its own program, then the glass through <paramref name="shader"/>.
    /// With <paramref name="drawOpaquePlane"/> the water is laid as an opaque plane that writes
    /// depth (there is no scene behind it to refract); otherwise it is blended over the scene.
    /// </summary>
    public void RenderTranslucent(ShaderProgram shader, GpuTimer? timer, ShaderProgram water, bool drawOpaquePlane)
    {
        if (_arena is not { } arena || _gl is not { } gl)
            return;
        timer?.Begin(GpuPass.WorldTranslucent);
        BeginCount();
        int calls = 0;
        long triangles = 0;
        water.Use();
        if (!drawOpaquePlane)
        {
            gl.Enable(EnableCap.Blend);
            gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
            gl.DepthMask(false);
        }
        arena.BeginPass();
        lock (_gate)
        {
            foreach (var (column, cy) in _drawable)
            {
                var handle = column.Water[cy];
                if (handle.IsEmpty)
                    continue;
                water.SetVector3("uChunkOrigin", new Vector3(column.X * Chunk.Size, cy * Chunk.Size, column.Z * Chunk.Size));
                Count(arena, handle);
            }
        }
        calls += DrawCalls;
        triangles += Triangles;
        gl.Enable(EnableCap.Blend);
        gl.BlendFunc(BlendingFactor.SrcAlpha, BlendingFactor.OneMinusSrcAlpha);
        gl.DepthMask(false);
        shader.Use();
        BeginCount();
        arena.BeginPass();
        lock (_gate)
        {
            foreach (var (column, cy) in _drawable)
            {
                var handle = column.Glass[cy];
                if (handle.IsEmpty)
                    continue;
                shader.SetVector3("uChunkOrigin", new Vector3(column.X * Chunk.Size, cy * Chunk.Size, column.Z * Chunk.Size));
                Count(arena, handle);
            }
        }
        DrawCalls += calls;
        Triangles += triangles;
        gl.DepthMask(true);
        gl.Disable(EnableCap.Blend);
    }
}
