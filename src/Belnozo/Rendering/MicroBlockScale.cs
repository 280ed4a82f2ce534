namespace Belnozo.Rendering;

/// <summary>
/// The grid voxel models are built on: sixteen micro units to a world voxel, so a thing's model
/// is as many units tall as its world height calls for and every model shares one grain.
/// </summary>
public static class MicroBlockScale
{
    const int UnitsPerVoxel = 16;

    /// <summary>The whole micro units a model of <paramref name="worldHeight"/> voxels stands.</summary>
    public static int UnitsFor(float worldHeight) => Math.Max(1, (int)MathF.Round(worldHeight * UnitsPerVoxel));
}
