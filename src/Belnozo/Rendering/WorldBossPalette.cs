using Belnozo.World;

namespace Belnozo.Rendering;

/// <summary>
/// A world boss's glow: the emitted-glow table its parts are drawn with, and the level each of
/// its faces glows at.
/// </summary>
public static class WorldBossPalette
{
    /// <summary>
    /// What each face's glow level is multiplied by, by the face's weak point. Every face glows
    /// at the level its own table gives it, so each is 1.
    /// </summary>
    public static readonly float[] Multiply = Enumerable.Repeat(1f, Blocks.EmissiveSpan.Length).ToArray();

    /// <summary>Hands the voxel program a glow table; null puts back the blocks' own.</summary>
    public static void Upload(ShaderProgram shader, float[]? glow)
    {
        if (glow is null) shader.SetFloatArray("uEmissive", Blocks.EmissiveSpan);
        else shader.SetFloatArray("uEmissive", glow);
    }
}
