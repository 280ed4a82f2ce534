namespace Belnozo.World;

/// <summary>
/// The one bridge between authored metres and voxel distance.
/// </summary>
public static class WorldScale
{
    public const int VoxelsPerMetre = 2;
    public const float MetresPerVoxel = 1f / VoxelsPerMetre;

    /// <summary>Authored metres to the voxels.</summary>
    public static float ToVoxels(float metres) => metres * VoxelsPerMetre;
    /// <summary>
    /// Rounds to the nearest voxel, so 1.3 m gives 2.6 and rounds to 3 voxels. ToVoxels keeps the
    /// fraction.
    /// </summary>
    public static int ToVoxelsInt(float metres) => (int)MathF.Round(metres * VoxelsPerMetre);
}
