namespace Belnozo.Core;

/// <summary>
/// The slice of the bestiary this build ships as food: the one creature whose meat the world map
/// names, the wolf that the first quest hunts and whose raw meat the oven lesson cooks.
/// </summary>
public static class SkeletonSlice
{
    /// <summary>The design id of that creature.</summary>
    public const string MobId = "wolf";
}
