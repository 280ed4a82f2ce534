namespace Belnozo.Rendering;

/// <summary>
/// The applied occlusion, shadow and depth-falloff strengths that finish terrain shading.
/// </summary>
public readonly record struct FinishSettings(float Occlusion, float Shadow, float Falloff)
{
    /// <summary>Occlusion 0.70, shadow 0.42, depth falloff 0.14.</summary>
    public static readonly FinishSettings Default = new(0.70f, 0.42f, 0.14f);
    /// <summary>
    /// All three strengths zero.
    /// </summary>
    public static readonly FinishSettings Off = new(0f, 0f, 0f);
}
