namespace Belnozo.World.Rivers;
// Build options that can change what drainage means cannot reach the cache without changing its key.
// DrainageCache's key is (seed, rings, landform) and nothing else, by design: a probe that built a
// full-bond answer and offered it to that cache would poison every artifact the same world holds.
public record struct DrainageBuildOptions(
    int Threads = 0,
    bool ReverseRows = false,
    bool ReverseSeeds = false,
    int HalfExtent = 0,
    string? Dials = null,
    bool PreviewInlandFloor = false)
{
    /// <summary>
    /// Default is the all-default record, so a caller passing any non-default field gets a value
    /// unequal to it and is refused by the shared cache.
    /// </summary>
    public static readonly DrainageBuildOptions Default = default;
}
