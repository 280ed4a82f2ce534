namespace Belnozo.World.Farlands;

/// <summary>
/// Where along the belt (in t, voxels past the ragged border) the layer's stages begin, read off
/// the same ramps the height model and the plates use.
/// </summary>
internal static class FarlandsStages
{
    /// <summary>The first whole t at which the corridor's drop takes the sea under the world's
    /// bottom, so no water stands on any ground past it.</summary>
    public static int WaterGoneAt()
    {
        for (int t = 0; t <= 480; t++)
            if (FarlandsHeight.Drain(t, TerrainGenerator.Sea, 0) < 0) return t;
        return 480;
    }

    /// <summary>The first whole t at which a seam between plates is a voxel wide on the default
    /// dials: the seam budget grows from nothing at t 540 to 24 voxels by t 2520.</summary>
    public static int FirstVisibleCrackAt()
    {
        for (int t = 540; t <= 2520; t++)
            if (24f * FarMath.Smooth(540f, 2520f, t) >= 1f) return t;
        return 2520;
    }
}
