using Belnozo.World.Rivers;

namespace Belnozo.World.Rivers;
// The network depends on the siting set as well as on the drainage, so its key carries the siting
// fingerprint: the same drainage under a different siting set is a different network.
public static class RiverNetworkCache
{
    static readonly object Gate = new();
    static readonly List<((DrainageKey Key, ulong Siting) Key, Lazy<RiverNetwork> Network)> Live = new();
    static readonly HashSet<(DrainageKey, ulong)> Seen = new();
    static int _builds;
    public static int Builds => Volatile.Read(ref _builds);
    public static int DistinctKeys { get { lock (Gate) return Seen.Count; } }
    public static int Entries { get { lock (Gate) return Live.Count; } }
    public static long RetainedBytes
    {
        // Only materialised entries are counted, so reading this never starts a build.
        get { lock (Gate) { long b = 0; foreach (var (_, e) in Live) if (e.IsValueCreated) b += e.Value.RetainedBytes; return b; } }
    }
    public static RiverNetwork Get(TerrainGenerator generator, RingsSnapshot rings, RiverLandform landform)
    {
        // Siting is captured on the calling thread before the lock, so the key and the deferred
        // build both use the same siting set even if the build runs later.
        var siting = SitingContext.Capture();
        var key = (DrainageKey.For(generator.Seed, rings, landform), siting.Fingerprint);
        Lazy<RiverNetwork> entry;
        lock (Gate)
        {
            Seen.Add(key);
            var i = Live.FindIndex(e => e.Key.Equals(key));
            // A hit moves the entry to the front, so the list stays ordered most recent first and
            // eviction from the tail drops the least recently used.
            if (i >= 0) { entry = Live[i].Network; Live.RemoveAt(i); Live.Insert(0, (key, entry)); }
            else
            {
                // The build pulls drainage through the shared DrainageCache, so a network miss on
                // a cached drainage does not rebuild the graph; the counter rises only when this
                // factory actually runs.
                entry = new(() => { Interlocked.Increment(ref _builds); return RiverNetwork.Build(DrainageCache.Get(generator, rings, landform), generator, rings, 0, siting); }, LazyThreadSafetyMode.ExecutionAndPublication);
                Live.Insert(0, (key, entry));
                while (Live.Count > 4) Live.RemoveAt(Live.Count - 1);
            }
        }
        // Value is forced outside the lock, so a slow build never blocks lookups for other keys;
        // an evicted entry still completes for callers already holding it.
        return entry.Value;
    }
    // Probe passes may build without offering their answer to the shared graph.
    public static RiverNetwork BuildUncached(Drainage drainage, TerrainGenerator generator,
        RingsSnapshot rings, int threads = 0, SitingContext? siting = null)
    { Interlocked.Increment(ref _builds); return RiverNetwork.Build(drainage, generator, rings, threads, siting); }
    /// <summary>
    /// Resetting the counter with the lists means Builds after Clear counts only builds since then,
    /// though a build already in flight can still add one.
    /// </summary>
    public static void Clear() { lock (Gate) { Live.Clear(); Seen.Clear(); Volatile.Write(ref _builds, 0); } }
}
