namespace Belnozo.World.Rivers;

/// <summary>
/// One mouth of a lagoon: where its crest leaves the land.
///
/// It records the sea body it belongs to, the run of nodes that make up the
/// crest, and the crest's length beside the straight distance between its
/// ends.
/// </summary>
public readonly record struct LagoonInlet(
    int Id,
    int SeaBody,
    int First,
    int Count,
    float LengthVoxels,
    float StraightVoxels)
{
    /// <summary>
    /// How far the crest wanders: its length over the straight distance
    /// between its ends, or 1 when that distance is not positive.
    /// </summary>
    public float Wander => StraightVoxels <= 0f ? 1f : LengthVoxels / StraightVoxels;
}
