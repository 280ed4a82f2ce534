using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>A slab's static geometry, owned by the render thread.</summary>
public unsafe sealed class GpuMesh : IDisposable
{
    // Consumed by TerrainShader (2 floats / 3 floats / 32-bit / 32-bit).
    // gl_VertexID % 4 plus GL_TRIANGLES reproduces GL_QUADS,
    // which was removed in core profile.
    private readonly GL _gl;
    /// <summary>
    /// All four ids stay zero when the mesh has no indices; Dispose keys off IndexCount rather than
    /// the ids.
    /// </summary>
    private readonly uint _vao, _vbo, _lightVbo, _ebo;

    /// <summary>
    /// <paramref name="vertices"/> carries PackedVertex.v0 (the quad corner)
    /// per vertex. <paramref name="light"/> is PackedVertex.v3 repacked on
    /// the CPU, in its own VBO. The caller may reuse both arrays the
    /// moment this returns.
    /// </summary>
    public GpuMesh(GL gl, uint[] vertices, uint[] indices, uint[] light)
    {
        _gl = gl;
        IndexCount = indices.Length;
        // An empty mesh allocates no GL objects at all, so drawing must skip it by IndexCount.
        if (IndexCount == 0)
        {
            return;
        }

        static void Upload(GL gl, BufferTargetARB target, uint obj, uint[] data)
        {
            gl.BindBuffer(target, obj);
            fixed (uint* ptr = data)
            {
                gl.BufferData(target, (nuint)(data.Length * sizeof(uint)),
                    ptr, BufferUsageARB.StaticDraw);
            }
        }
        // The VAO is bound first so the element buffer binding below is recorded in it; binding
        // the EBO with no VAO bound would leave this mesh without indices.
        _vao = gl.GenVertexArray();
        gl.BindVertexArray(_vao);
        _vbo = gl.GenBuffer();
        _lightVbo = gl.GenBuffer();
        _ebo = gl.GenBuffer();
        Upload(gl, BufferTargetARB.ArrayBuffer, _vbo, vertices);
        Upload(gl, BufferTargetARB.ArrayBuffer, _lightVbo, light);
        Upload(gl, BufferTargetARB.ElementArrayBuffer, _ebo, indices);
        ConfigureAttributes(gl, _vbo, _lightVbo);
        // Unbinding keeps later ElementArrayBuffer binds elsewhere from overwriting this VAO's
        // index buffer.
        gl.BindVertexArray(0);
    }

    /// <summary>
    /// One vertex's three attributes (VERTEX_FORMAT in TerrainShader).
    /// The arena reuses this exact setup for its page vaos, so the
    /// layout must not diverge from GpuMesh's.
    /// </summary>
    internal static void ConfigureAttributes(GL gl, uint vertexBuffer, uint lightBuffer)
    {
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, vertexBuffer);
        // One packed word per vertex, read as an unsigned integer (aPacked, aLight in the shaders).
        gl.VertexAttribIPointer(0, 1, VertexAttribIType.UnsignedInt, sizeof(uint), null);
        gl.EnableVertexAttribArray(0);
        gl.BindBuffer(BufferTargetARB.ArrayBuffer, lightBuffer);
        gl.VertexAttribIPointer(1, 1, VertexAttribIType.UnsignedInt, sizeof(uint), null);
        gl.EnableVertexAttribArray(1);
        // A normalized byte view of the same light buffer.
        gl.VertexAttribPointer(2, 4, VertexAttribPointerType.UnsignedByte, true,
            4 * sizeof(float), (void*)(3 * sizeof(float)));
        gl.EnableVertexAttribArray(2);
    }

    /// <summary>
    /// A mesh over the given words, or null when there are no indices to draw. A mesh baked
    /// without a light payload gets an all-zero light buffer.
    /// </summary>
    public static GpuMesh? Create(GL gl, uint[] vertices, uint[] indices, uint[]? light)
        => indices.Length == 0 ? null : new GpuMesh(gl, vertices, indices, light ?? new uint[vertices.Length]);

    /// <summary>Draws every triangle with whatever program is bound.</summary>
    public void Draw()
    {
        if (IndexCount == 0 || _gl is not { } gl) return;
        gl.BindVertexArray(_vao);
        gl.DrawElements(PrimitiveType.Triangles, (uint)IndexCount, DrawElementsType.UnsignedInt, null);
        gl.BindVertexArray(0);
    }

    public int IndexCount { get; }

    /// <remarks>
    /// Silk.NET's callbacks throw rather than returning null, so an
    /// already-released context logs once instead of taking the caller
    /// down with it.
    /// </remarks>
    public void Dispose()
    {
        // Mirrors the constructor's early return: no objects were generated, so there is nothing
        // to delete.
        if (IndexCount == 0)
        {
            return;
        }
        var gl = _gl;
        if (gl is null)
        {
            return;
        }
        try
        {
            gl.DeleteVertexArray(_vao);
            gl.DeleteBuffer(_vbo);
            gl.DeleteBuffer(_lightVbo);
            gl.DeleteBuffer(_ebo);
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[render] GpuMesh dispose failed: {ex.Message}");
        }
    }
}
