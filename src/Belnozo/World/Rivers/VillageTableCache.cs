namespace Belnozo.World.Rivers;

// The village table depends on the seed, the landform, the rings and the siting set, so its key
// carries all four: the same world under a different library is a different table.
public static class VillageTableCache
{
    static readonly object Gate = new();
    static readonly List<((int Seed, LandformKind Landform, ulong Rings, ulong Siting) Key, Lazy<VillageTable> Table)> Live = new();
    static int _builds;
    public static int Builds => Volatile.Read(ref _builds);
    public static int Entries { get { lock (Gate) return Live.Count; } }
    public static long RetainedBytes
    {
        // Only built entries are counted, so reading this never starts a build.
        get { lock (Gate) { long b = 0; foreach (var (_, e) in Live) if (e.IsValueCreated) b += e.Value.RetainedBytes; return b; } }
    }

    /// <summary>
    /// The table of a generator's villages under a siting (the library as it stands when null),
    /// built on first ask and shared; the four most recent are held.
    /// </summary>
    public static VillageTable Get(TerrainGenerator generator, RingsSnapshot rings, SitingContext? siting = null)
    {
        var held = siting ?? SitingContext.Capture();
        var key = (generator.Seed, generator.Landform, rings.Fingerprint, held.Fingerprint);
        Lazy<VillageTable> entry;
        lock (Gate)
        {
            var i = Live.FindIndex(e => e.Key.Equals(key));
            // A hit moves the entry to the front, so eviction from the tail drops the least
            // recently used.
            if (i >= 0) { entry = Live[i].Table; Live.RemoveAt(i); Live.Insert(0, (key, entry)); }
            else
            {
                entry = new(() => BuildUncached(generator, rings, held), LazyThreadSafetyMode.ExecutionAndPublication);
                Live.Insert(0, (key, entry));
                while (Live.Count > 4) Live.RemoveAt(Live.Count - 1);
            }
        }
        // Forced outside the lock, so a slow build never blocks lookups for other keys.
        return entry.Value;
    }

    // Probe passes and reports build without offering their answer to the shared tables.
    public static VillageTable BuildUncached(TerrainGenerator generator, RingsSnapshot rings, SitingContext siting)
    { Interlocked.Increment(ref _builds); return VillageTable.Build(generator, rings, siting); }

    /// <summary>Drops every table and resets the build counter.</summary>
    public static void Clear() { lock (Gate) { Live.Clear(); Volatile.Write(ref _builds, 0); } }
}
