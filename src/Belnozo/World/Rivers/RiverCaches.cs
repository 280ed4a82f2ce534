
namespace Belnozo.World.Rivers;

/// <summary>Diagnostic report of how many drainage graphs this world has built and whether they are
/// holding memory (RW10).</summary>
public static class RiverCaches
{
    /// <summary>Bytes the river caches are holding right now. This formats a counter - it never
    /// forces arrays that would otherwise stay lazy.</summary>
    public static long RetainedBytes => DrainageCache.RetainedBytes +
        RiverNetworkCache.RetainedBytes + VillageTableCache.RetainedBytes;

    /// <summary>
    /// The capacities shown as 4 must track the eviction bound in each cache, and the 129 MB figure
    /// is a fixed budget, not a measurement.
    /// </summary>
    public static string Report() =>
        $"drainage {DrainageCache.Entries}/{4} entries, " +
        $"{DrainageCache.Builds} builds over {DrainageCache.DistinctKeys} distinct keys; " +
        $"villages {VillageTableCache.Entries}/{4}, {VillageTableCache.Builds} builds; " +
        $"network {RiverNetworkCache.Entries}/{4}, {RiverNetworkCache.Builds} builds; " +
        $"{RetainedBytes / 1048576.0:0.00} MB retained of {129L} MB";

    /// <summary>
    /// All three caches are cleared together so none keeps a graph built from a world the others
    /// have forgotten.
    /// </summary>
    public static void Clear()
    {
        DrainageCache.Clear();
        RiverNetworkCache.Clear();
        VillageTableCache.Clear();
    }
}
