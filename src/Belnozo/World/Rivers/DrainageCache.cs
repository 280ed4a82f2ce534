namespace Belnozo.World.Rivers;

/// <summary>
/// Bounded per-world cache of the drainage graph. The key is (seed, rings, landform, version) - nothing else,
/// because the graph does not depend on the siting set (SL7). So a flowing-water survey that never builds a
/// river but asks is served from the same artifact the world's own rivers use.
/// </summary>
public static class DrainageCache
{
    static readonly object Gate = new();
    static readonly List<(DrainageKey Key, Lazy<Drainage> Graph)> Live = new();
    static readonly HashSet<DrainageKey> Seen = new();
    static int _builds;

    /// <summary>
    /// Defaults to -1, which no managed thread id takes, until a caller assigns it.
    /// </summary>
    public static int MainThreadId = -1;

    /// <summary>How many times a graph was actually built. The counter the probes look at.</summary>
    public static int Builds => Volatile.Read(ref _builds);

    /// <summary>How many distinct keys have been asked for while alive.</summary>
    public static int DistinctKeys { get { lock (Gate) return Seen.Count; } }

    /// <summary>Graphs currently held; never more than four.</summary>
    public static int Entries { get { lock (Gate) return Live.Count; } }

    /// <summary>Bytes actually retained right now. Formatting the counter never materialises a graph.</summary>
    public static long RetainedBytes
    {
        // Checking IsValueCreated first keeps this from forcing a lazy graph; an entry still
        // mid-build counts as zero.
        get { lock (Gate) { long b = 0; foreach (var (_, g) in Live) if (g.IsValueCreated) b += g.Value.RetainedBytes; return b; } }
    }

    public static Drainage Get(TerrainGenerator generator, RingsSnapshot rings, RiverLandform landform)
    {
        var key = DrainageKey.For(generator.Seed, rings, landform);
        Lazy<Drainage> graph;
        lock (Gate)
        {
            Seen.Add(key);
            var i = Live.FindIndex(e => e.Key.Equals(key));
            // Reusing the existing Lazy on a hit keeps one build per key even when several callers
            // arrive while it is still running.
            if (i >= 0) { graph = Live[i].Graph; Live.RemoveAt(i); Live.Insert(0, (key, graph)); }
            else
            {
                // The build runs outside the lock, under its own per-key gate, so two worlds never serialise
                // on each other and the loser blocks rather than building twice.
                graph = new(() => Solve(generator, rings, landform), LazyThreadSafetyMode.ExecutionAndPublication);
                // New keys enter at the front and the tail is trimmed to four, so at most four
                // graphs stay reachable from here.
                Live.Insert(0, (key, graph));
                while (Live.Count > 4) Live.RemoveAt(Live.Count - 1);
            }
        }
        // Callers racing on the same key share one Lazy, so with ExecutionAndPublication the later
        // ones wait for the first build instead of running their own.
        return graph.Value;
    }

    /// <summary>
    /// An off-key build. A probe that wants a drainage built with its own options, and wants the shared graph
    /// left alone, asks for one here; the build is counted but never stored. This is not how an alternative graph
    /// enters anything: <see cref="Get(TerrainGenerator,RingsSnapshot,RiverLandform,DrainageBuildOptions)"/> refuses
    /// any option but the default, because a key that does not separate the two would hand the wrong graph to the
    /// first caller and then keep it.
    /// </summary>
    public static Drainage BuildUncached(TerrainGenerator generator, RingsSnapshot rings,
        RiverLandform landform, DrainageBuildOptions options)
    {
        // The count is raised before the build, so a build that throws is still counted.
        Interlocked.Increment(ref _builds);
        return RiverNetworkBuilder.Build(generator, rings, landform, options);
    }

    /// <summary>
    /// Build options may change the graph but never its key.
    /// The shared cache holds one graph per (seed, rings, landform), so an option that asks the same build a
    /// different question must never be handed - or keep - that shared graph. Reject anything off-key rather
    /// than build an uncached sibling that would then be stored under the shared key.
    /// </summary>
    public static Drainage Get(TerrainGenerator generator, RingsSnapshot rings,
        RiverLandform landform, DrainageBuildOptions options)
    {
        // Record equality compares every field, including the Dials string, so any field differing
        // from default is refused here.
        if (!options.Equals(DrainageBuildOptions.Default))
            throw new ArgumentException(
                "the drainage cache is keyed on (seed, rings, landform, version) and nothing else, so it can only " +
                "hold the world's own drainage. Build options are for probes and for RN8: use BuildUncached.",
                nameof(options));
        return Get(generator, rings, landform);
    }

    static Drainage Solve(TerrainGenerator generator, RingsSnapshot rings, RiverLandform landform)
    {
        // Runs once per cached Lazy, so Builds counts real solves, not lookups; an evicted key
        // that is asked for again is built and counted again.
        Interlocked.Increment(ref _builds);
        return RiverNetworkBuilder.Build(generator, rings, landform, DrainageBuildOptions.Default);
    }

    /// <summary>Forget everything, including the builds counter, so the next caller builds afresh.</summary>
    public static void Clear()
    { lock (Gate) { Live.Clear(); Seen.Clear(); Volatile.Write(ref _builds, 0); } }
}
