using System.Numerics;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>
/// Draws one voxel model through the voxel program with a model matrix of its own, the way a
/// rig hands out its parts: the model, where it stands and how it is turned.
/// </summary>
public static class VoxelMeshRenderer
{
    /// <summary>Draws <paramref name="model"/> at <paramref name="position"/> under
    /// <paramref name="transform"/>. The program must already be in use on
    /// <paramref name="gl"/>; the model binds its own meshes.</summary>
    public static void Draw(VoxelModel model, GL gl, ShaderProgram shader, Matrix4x4 transform, Vector3 position) =>
        model.DrawWithMatrix(shader, position, transform);
}
