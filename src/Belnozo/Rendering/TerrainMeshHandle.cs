using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>A terrain chunk's place in the render arena: its page and its vertex and index ranges. The
/// zero value is an empty region.</summary>
public readonly record struct TerrainMeshHandle(int Page, int VertexOffset, int VertexCount, int IndexOffset, int IndexCount)
{
    /// <summary>Whether nothing was allocated — a placeholder for a chunk with no mesh.</summary>
    public bool IsEmpty => IndexCount == 0;

    /// <summary>
    /// Equal to default. IsEmpty depends only on IndexCount, so any handle with no indices counts
    /// as empty.
    /// </summary>
    public static readonly TerrainMeshHandle Empty = new(0, 0, 0, 0, 0);
}
