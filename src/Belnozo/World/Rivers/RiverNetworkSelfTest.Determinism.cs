using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;

namespace Belnozo.World.Rivers;

/// <summary>
/// The river network's self-test: determinism of the drainage and of the drawn network,
/// the cache key, the memory budget, and the outcome audits of planted worlds.
/// </summary>
public static partial class RiverNetworkSelfTest
{
    // ----- determinism ------------------------------------------------------

    /// <summary>
    /// RN8: the network is the same whoever builds it - forward with every thread, and
    /// one thread with rows and seeds reversed - per array, for several seeds. And the golden.
    /// </summary>
    private static int RunDeterminismChecks()
    {
        int n = 0;

        n += Check("RN8  the network is the same whoever builds it: N threads forward, "
                   + "1 thread reversed, array by array",
            () =>
            {
                bool ok = true;
                foreach (int seed in Seeds)
                {
                    // X - whatever that box has; forward.
                    Drainage a = Solve(seed);

                    // Y - one thread, rows AND seeds reversed.
                    Drainage b = Solve(seed, options: new DrainageBuildOptions(
                        1, ReverseRows: true, ReverseSeeds: true, 12000));

                    // Per array, so the line names where they differ.
                    var hashesA = DrainageHash.PerArray(a);
                    var hashesB = DrainageHash.PerArray(b);
                    var differ = new List<string>();
                    for (int i = 0; i < hashesA.Length; i++)
                    {
                        if (hashesA[i].Hash != hashesB[i].Hash)
                        {
                            differ.Add(hashesA[i].Name);
                        }
                    }

                    Console.WriteLine($"    seed {seed}: " +
                                      $"X ({Environment.ProcessorCount} threads, forward) {a.Hash:x16}   " +
                                      $"Y (1 thread, rows and seeds reversed) {b.Hash:x16}");
                    if (differ.Count > 0)
                    {
                        Console.WriteLine($"      arrays that differ: {string.Join(", ", differ)}");
                        ok = false;
                    }

                    // The combined hash is checked as well as the per-array ones, so a difference
                    // the per-array list does not show still fails the seed.
                    if (a.Hash != b.Hash)
                    {
                        ok = false;
                    }
                }

                // The pinned world.
                Drainage golden = Solve(4242);
                Console.WriteLine($"    golden (seed 4242, default book, {golden.Key.Landform.ToString().ToLowerInvariant()}, " +
                                  $"v24, window 12000): {golden.Hash:x16}   " +
                                  $"pinned {GoldenDrainageHash:x16}");
                // The golden hash ties seed 4242 at the default book to a fixed value, so any
                // change to the drainage shows up here even when both thread orders agree.
                if (golden.Hash != GoldenDrainageHash)
                {
                    Console.WriteLine("      THE WORLD'S RIVERS MOVED. If that was intended, bump " +
                                      "RiverConstants.NetworkVersion and this hash in the SAME commit " +
                                      "(design §3.13), and say in the message what moved them.");
                    ok = false;
                }

                return ok;
            });

        // ----- and the DRAWN network: N threads / 1 thread, array by array --

        n += Check("RN8b the DRAWN network is the same whoever draws it: N threads, 1 thread, "
                   + "array by array",
            () =>
            {
                bool ok = true;
                foreach (int seed in Seeds)
                {
                    (_, RiverNetwork fwd, _) = Draw(seed, threads: 0);
                    (_, RiverNetwork one, _) = Draw(seed, threads: 1);
                    var hashesA = RiverNetworkHash.PerArray(fwd);
                    var hashesB = RiverNetworkHash.PerArray(one);
                    var differ = new List<string>();
                    for (int i = 0; i < hashesA.Length; i++)
                    {
                        if (hashesA[i].Hash != hashesB[i].Hash)
                        {
                            differ.Add(hashesA[i].Name);
                        }
                    }

                    Console.WriteLine($"    seed {seed}: " +
                                      $"X ({Environment.ProcessorCount} threads) {fwd.Hash:x16}   " +
                                      $"Y (1 thread) {one.Hash:x16}   " +
                                      $"segments {fwd.Segments.Length:N0}, lakes {fwd.Lakes.Length}, " +
                                      $"falls {fwd.Falls.Length}");
                    if (differ.Count > 0)
                    {
                        Console.WriteLine($"      arrays that differ: {string.Join(", ", differ)}");
                        ok = false;
                    }

                    if (fwd.Hash != one.Hash)
                    {
                        ok = false;
                    }
                }

                (Drainage goldenDrainage, RiverNetwork golden, _) = Draw(4242);
                Console.WriteLine($"    golden network (seed 4242, default book, {goldenDrainage.Key.Landform.ToString().ToLowerInvariant()}, " +
                                  $"v24, window 12000, " +
                                  $"NO LAYOUTS): {golden.Hash:x16}   " +
                                  $"pinned {GoldenNetworkHashNoLayouts:x16}");
                // This pin is measured with no layouts, so only the drawing code, not content, can
                // move it.
                if (golden.Hash != GoldenNetworkHashNoLayouts)
                {
                    Console.WriteLine("      THE DRAWN WATER MOVED. If that was intended, bump " +
                                      "RiverConstants.NetworkVersion and this hash in the SAME commit " +
                                      "(design §3.13), and say in the message what moved it. The per-array " +
                                      "hashes above name the stage. It is NOT content: this number is measured " +
                                      "against SitingContext.NoLayouts on purpose, so editing content/settlements " +
                                      "cannot move it - if it moved, code did.");
                    ok = false;
                }

                return ok;
            });

        // ----- RN12: the cache key has no blind spot ----------------------------

        n += Check("RN12 the network follows the ring book, ignores the edge, and never notices a biome",
            () =>
            {
                bool ok = true;
                // The cache is emptied first so that the build counts below are measured from a
                // known state.
                DrainageCache.Clear();
                try
                {
                    var generator = new TerrainGenerator(4242);
                    ulong fingerprint0 = WorldRings.Snapshot.Fingerprint;
                    Drainage d0 = Cached(generator, generator.NetworkLandform);
                    int builds = DrainageCache.Builds;
                    Drainage d1 = Cached(generator, generator.NetworkLandform);
                    // Both conditions are needed: the same reference shows the entry was reused,
                    // and an unchanged build count shows nothing was rebuilt behind it.
                    bool servedFromCache = ReferenceEquals(d0, d1) && DrainageCache.Builds == builds;

                    // Move a ring's boundary out: the fingerprint moves, the key with it,
                    // and the network is rebuilt.
                    var book = new RingDatabase(System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                        "belnozo_rivernet_rings_" + Guid.NewGuid().ToString() + ".json"));
                    book.Book.Rings[2].OuterRadiusMetres += 400;
                    WorldRings.Adopt(book);
                    Drainage d2 = Cached(generator, generator.NetworkLandform);
                    // Exactly one more build is required. More would mean a rebuild that should
                    // not have happened; none would mean the new fingerprint never reached the
                    // key.
                    bool movedWithTheBooks = WorldRings.Snapshot.Fingerprint != fingerprint0
                                             && d2.Hash != d0.Hash
                                             && DrainageCache.Builds == builds + 1;

                    // And back: the old key serves the old network again.
                    WorldRings.Reset();
                    Drainage d3 = Cached(generator, generator.NetworkLandform);
                    // The count stays at builds + 1 because going back to the first book must find
                    // the first entry still held. A rebuild here would also make ReferenceEquals
                    // fail.
                    bool reset = d3.Hash == d0.Hash && ReferenceEquals(d3, d0)
                                                    && DrainageCache.Builds == builds + 1;

                    // Flipping the edge must move neither the fingerprint nor the cache.
                    var edgeBook = new RingDatabase(System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                        "belnozo_rivernet_edge_" + Guid.NewGuid().ToString() + ".json"));
                    edgeBook.Book.EdgeOfTheWorld = !edgeBook.Book.EdgeOfTheWorld;
                    WorldRings.Adopt(edgeBook);
                    Drainage d4 = Cached(generator, generator.NetworkLandform);
                    // The edge flag must stay out of the key. This holds only if the fingerprint
                    // is unchanged, the very first instance is served, and no build was added.
                    bool edgeIrrelevant = !WorldRings.HasEdge
                                          && WorldRings.Snapshot.Fingerprint == fingerprint0
                                          && ReferenceEquals(d4, d0) && DrainageCache.Builds == builds + 1;
                    WorldRings.Reset();

                    // Switching the Desert off moves the biome map and no river.
                    int builds2 = DrainageCache.Builds;
                    var biomeDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
                        "belnozo_rivernet_biomes_" + Guid.NewGuid().ToString());
                    var book2 = new BiomeDatabase(biomeDir);
                    book2.Load();
                    bool biomeUntouchable;
                    try
                    {
                        book2.Find(Biome.Desert).Enabled = false;
                        BiomeRules.Adopt(book2);
                        Drainage d5 = Cached(generator, generator.NetworkLandform);
                        biomeUntouchable = ReferenceEquals(d5, d0) && DrainageCache.Builds == builds2;
                    }
                    finally
                    {
                        // The biome book is restored in its own finally, so a throw while toggling
                        // Desert cannot leave Desert disabled for the outer checks.
                        BiomeRules.Reset();
                    }

                    Console.WriteLine($"    the same key is served, not rebuilt: {servedFromCache} " +
                                      $"({DrainageCache.Builds} builds over {DrainageCache.DistinctKeys} distinct keys)");
                    Console.WriteLine($"    ring 2 out by 400 m moves the fingerprint and the network: {movedWithTheBooks} " +
                                      $"({fingerprint0:x16} -> a new key; hash {d0.Hash:x16} -> {d2.Hash:x16})");
                    Console.WriteLine($"    Reset reproduces the first hash and reuses its entry: {reset}");
                    Console.WriteLine($"    flipping EdgeOfTheWorld changes neither the fingerprint, " +
                                      $"the hash nor the cache: {edgeIrrelevant}");
                    Console.WriteLine($"    switching Desert off rebuilds nothing: {biomeUntouchable}");
                    if (!servedFromCache || !movedWithTheBooks || !reset
                        || !edgeIrrelevant || !biomeUntouchable)
                    {
                        ok = false;
                    }
                }
                finally
                {
                    // The ring book, the biome book and the cache are global. They are restored
                    // and emptied here, even on a throw, so later checks start from defaults.
                    WorldRings.Reset();
                    BiomeRules.Reset();
                    DrainageCache.Clear();
                }

                return ok;
            });

        return n;
    }

    // ----- RN13: the budget and the spacing knee ----------------------------

    /// <summary>
    /// RN13: lattice nodes within the gate over the whole world; retained bytes on the
    /// measured window projected to the world's count; and every river cache within the total.
    /// </summary>
    private static int RunBudgetChecks()
    {
        int n = 0;

        n += Check("RN13 the network stays within its budget: nodes, retained bytes, and the "
                   + "total over every river cache",
            () =>
            {
                bool ok = true;

                // The world's box.
                RiverLattice world = RiverLattice.For(WorldRings.Snapshot);
                Console.WriteLine($"    the world's box: half-extent {world.HalfExtent}, spacing {world.Spacing}, " +
                                  $"{world.NodeCount:N0} nodes [gate <= {2200000:N0}]");
                if (world.NodeCount > 2200000)
                {
                    ok = false;
                }

                // A 90 km ring 5 must be clamped to the coarse spacing and still fit the gate.
                RiverLattice cap90 = RiverLattice.For(180000);
                Console.WriteLine($"    a 90 km ring 5: half-extent {cap90.HalfExtent}, spacing {cap90.Spacing}, " +
                                  $"{cap90.NodeCount:N0} nodes, clamped {cap90.Clamped}");
                // Spacing 128 and the Clamped flag must both be present. A fitting node count at a
                // finer spacing would not prove the clamp.
                if (cap90.Spacing != 128 || !cap90.Clamped
                    || cap90.NodeCount > 2200000)
                {
                    ok = false;
                }

                // Both sides of the spacing knee.
                RiverLattice shipped = RiverLattice.For(40016);
                RiverLattice gated = RiverLattice.For(75000);
                Console.WriteLine($"    the spacing knee: edge {40016} -> spacing {shipped.Spacing} " +
                                  $"({shipped.NodeCount:N0} nodes); edge 75,000 -> spacing {gated.Spacing} " +
                                  $"({gated.NodeCount:N0} nodes)");
                // The two edges sit on either side of the knee: 40016 must stay at spacing 64, and
                // 75000 must move to 128.
                if (shipped.Spacing != 64 || gated.Spacing != 128)
                {
                    ok = false;
                }

                // RETAINED bytes on the window, projected to the world's node count.
                Drainage drain = Solve(4242);
                // This splits the retained bytes into two parts. The first is the bytes taken by
                // the per-node arrays (H, Mask, DepId, CoastDist), divided by the window's nodes.
                // The second is everything else, from VariableBytes.
                double varPerNode = (double)(drain.RetainedBytes - VariableBytes(drain)) / drain.Lattice.NodeCount;
                // Both parts are scaled by world nodes over window nodes. For example, if each
                // array holds one entry per node, the arrays take 2+1+2+2 = 7 bytes a node. A
                // 1,000,000-node window and a 2,000,000-node world then give 14,000,000 bytes,
                // plus the other part doubled.
                long projected = (long)(varPerNode * world.NodeCount) + VariableBytes(drain) * world.NodeCount / drain.Lattice.NodeCount;
                Console.WriteLine($"    retained on the window: {drain.RetainedBytes / 1048576.0:0.00} MB over " +
                                  $"{drain.Lattice.NodeCount:N0} nodes = {varPerNode:0.0} bytes a node -> " +
                                  $"{projected / 1048576.0:0.00} MB over the world's {world.NodeCount:N0} " +
                                  $"[gate <= 16 MB]");
                // 16777216 is 16 × 1048576, the 16 MB gate printed above.
                if (projected > 16777216L)
                {
                    ok = false;
                }

                // One drawn network on the window, measured against the same cap.
                RiverNetwork net = RiverNetworkCache.BuildUncached(Solve(4242), new TerrainGenerator(4242),
                    WorldRings.Snapshot, 0, SitingContext.NoLayouts);
                Console.WriteLine($"    one drawn network on the window: {net.RetainedBytes / 1048576.0:0.00} MB " +
                                  $"[gate <= 16 MB] -- segments {net.Segments.Length:N0}, " +
                                  $"grid items {net.CellItems.Length:N0}, wet bit words {net.WetBits.Length:N0}, " +
                                  $"shore edges {net.ShoreEdges.Length:N0}, lakes {net.Lakes.Length}, falls {net.Falls.Length}");
                if (net.RetainedBytes > 16777216L)
                {
                    ok = false;
                }

                // Every river cache, full: the caps multiplied, against the total.
                long every = 128L << 20;
                Console.WriteLine($"    every river cache, full (PROJECTED, the caps multiplied): " +
                                  $"{every >> 20} MB of a 129 MB total " +
                                  $"(drainage AND network, at LRU 4; W1c adds the village table)");
                // And what the caches hold right now.
                Console.WriteLine($"    held right now: {RiverCaches.Report()}");
                if (every > 135266304L)
                {
                    ok = false;
                }

                // This checks what the caches actually hold at this moment against the same 129 MB
                // total, alongside the projected figure.
                if (RiverCaches.RetainedBytes > 135266304L)
                {
                    ok = false;
                }

                // That the LRU is what bounds it: a small book adopted, the caches filled
                // past every LRU at five distinct seeds, and the held bytes measured.
                RiverCaches.Clear();
                ulong fp = WorldRings.Snapshot.Fingerprint;
                try
                {
                    var book = new Belnozo.Items.RingDatabase(System.IO.Path.Combine(
                        System.IO.Path.GetTempPath(),
                        "belnozo_rivernet_lru_" + Guid.NewGuid().ToString() + ".json"));
                    for (int i = 0; i < book.Book.Rings.Count; i++)
                    {
                        // Every ring's outer radius is set to 400 × (i + 1): 400, 800, 1200 and so
                        // on. This keeps each of the five seeds' entries small while the LRU is
                        // filled.
                        book.Book.Rings[i].OuterRadiusMetres = 400 * (i + 1);
                    }
                    WorldRings.Adopt(book);

                    // Five distinct seeds give five distinct keys, one more than a 4-entry LRU
                    // holds.
                    int[] couriers = { 4242, 20260821, 20260904, 1, 7 };
                    TerrainGenerator[] generators = couriers.Select(s => new TerrainGenerator(s)).ToArray();
                    Drainage first = DrainageCache.Get(generators[0], WorldRings.Snapshot,
                        generators[0].NetworkLandform);
                    RiverNetworkCache.Get(generators[0], WorldRings.Snapshot,
                        generators[0].NetworkLandform);
                    for (int i = 1; i < couriers.Length; i++)
                    {
                        DrainageCache.Get(generators[i], WorldRings.Snapshot,
                            generators[i].NetworkLandform);
                        RiverNetworkCache.Get(generators[i], WorldRings.Snapshot,
                            generators[i].NetworkLandform);
                    }
                    // Both counts are read before the eviction probe below, because that probe
                    // adds an entry of its own.
                    int dEntries = DrainageCache.Entries, nEntries = RiverNetworkCache.Entries;
                    long bytesHeld = RiverCaches.RetainedBytes;

                    // The fifth past a 4-entry LRU evicted the first: asking again rebuilds
                    // it, and a rebuild is the same water.
                    int rebuildsBefore = DrainageCache.Builds;
                    // A new generator for the same seed is used, so the request must reach the
                    // same key by its contents rather than by the instance.
                    Drainage again = DrainageCache.Get(new TerrainGenerator(couriers[0]),
                        WorldRings.Snapshot, generators[0].NetworkLandform);
                    // The new instance and the extra build show that the first entry really was
                    // evicted. The equal hash shows the rebuild drew the same water.
                    bool evicted = DrainageCache.Builds == rebuildsBefore + 1
                                   && !ReferenceEquals(again, first) && again.Hash == first.Hash;
                    Console.WriteLine($"    the caches full, MEASURED: {couriers.Length} seeds over a " +
                                      $"{WorldRings.Snapshot.EdgeRadiusVoxels}-voxel book -> drainage {dEntries} of 4 " +
                                      $"and network {nEntries} of 4, " +
                                      $"{bytesHeld / 1048576.0:0.00} MB held together; " +
                                      $"the fifth evicted the first (rebuilt, same hash): {evicted}");
                    // Exactly 4 entries each means the caches filled to their cap and did not grow
                    // past it.
                    if (dEntries != 4
                        || nEntries != 4 || !evicted)
                    {
                        ok = false;
                    }

                    if (bytesHeld > 135266304L)
                    {
                        ok = false;
                    }
                }
                finally
                {
                    WorldRings.Reset();
                    RiverCaches.Clear();
                }

                // After the finally, the fingerprint must be back to its value before the small
                // book. Otherwise the checks that follow would run against the wrong book.
                if (WorldRings.Snapshot.Fingerprint != fp)
                {
                    ok = false;
                }

                return ok;
            });

        return n;
    }

    /// <summary>Drainage's retained bytes less the per-node arrays H, Mask, DepId and CoastDist.</summary>
    private static long VariableBytes(Drainage d) =>
        d.RetainedBytes - d.H.Length * 2L - d.Mask.Length - d.DepId.Length * 2L - d.CoastDist.Length * 2L;

    /// <summary>Drainage solved at its shipped test window.</summary>
    private static Drainage Solve(int seed, string dials = null, DrainageBuildOptions? options = null)
    {
        var g = new TerrainGenerator(seed);
        // An explicit options value replaces the defaults entirely, including the 12000
        // half-extent and the dials. This is why the reversed build above passes 12000 itself.
        return DrainageCache.BuildUncached(g, WorldRings.Snapshot, g.NetworkLandform,
            options ?? (DrainageBuildOptions.Default with { HalfExtent = 12000, Dials = dials }));
    }

    /// <summary>Drainage, served the way the world serves it.</summary>
    private static Drainage Cached(TerrainGenerator generator, RiverLandform landform) =>
        DrainageCache.Get(generator, WorldRings.Snapshot, landform);

    /// <summary>True for an ocean node: at or below sea level with no distance to the coast.</summary>
    private static bool IsOcean(Drainage d, int node) =>
        d.H[node] <= 92 && d.CoastDist[node] == 0;

    /// <summary>
    /// True when the two nodes are each other's neighbours - the eight-direction lattice
    /// adjacency.
    /// </summary>
    private static bool Adjacent(Drainage d, int a, int b)
    {
        int dLat = Math.Abs(d.Lattice.Column(a) - d.Lattice.Column(b));
        int dRow = Math.Abs(d.Lattice.Row(a) - d.Lattice.Row(b));
        // The sum excludes the node itself. Diagonal neighbours count, giving eight-direction
        // adjacency.
        return dLat <= 1 && dRow <= 1 && (dLat + dRow) > 0;
    }

    /// <summary>
    /// Whether a course ends in salt water, followed as a chain of courses: an ocean root
    /// must be an ocean body, a lagoon inlet must end on an ocean node, a pond never does,
    /// and any other root continues at its outlet's course, climbed to its terminus.
    /// </summary>
    private static bool FollowsToSaltWater(Drainage d, Dictionary<int, int> outletOf, Course trunk, out int hops)
    {
        Course c = trunk;
        var path = new List<int>();
        hops = 0;
        while (true)
        {
            // A course seen before on this path means the chain has looped, and it is reported as
            // not reaching salt water.
            if (path.Contains(c.Id))
            {
                return false;                                                 // a loop
            }

            path.Add(c.Id);
            if (c.Root == CourseRoot.Ocean)
            {
                return c.RootBody >= 0 && d.SeaBodies[c.RootBody].Kind == SeaKind.Ocean; // salt meets salt
            }

            if (c.Root == CourseRoot.LagoonInlet)
            {
                int inletId = c.RootBody >= 0 ? d.SeaBodies[c.RootBody].Inlet : -1;
                if (inletId < 0)
                {
                    return false;
                }

                ReadOnlySpan<int> nodes = d.NodesOf(in d.Inlets[inletId]);
                // Only the inlet's last node decides the outcome. An empty inlet counts as not
                // reaching the sea.
                return nodes.Length > 0 && IsOcean(d, nodes[^1]);
            }

            if (c.Root == CourseRoot.Pond)
            {
                return false;                                                 // a pond is not ocean-bound, by definition
            }

            // A root with no body, or with a body that has no recorded outlet course, ends the
            // chain as not salt-bound.
            if (c.RootBody < 0 || !outletOf.TryGetValue(c.RootBody, out int outletCourse))
            {
                return false;
            }

            Course outlet = d.Courses[outletCourse];

            // The outlet's own course, climbed to ITS terminus, is the next question.
            for (int guard = 0;
                 guard <= d.Courses.Length && outlet.ParentCourse >= 0;
                 outlet = d.Courses[outlet.ParentCourse], guard++)
            {
            }

            c = outlet;
            // Each step from a body to its outlet's course counts as one hop, reported through the
            // out parameter.
            hops++;
        }
    }

    /// <summary>
    /// The harsh-basin weight for this node: 1 where the corruption lies beyond ring index 3
    /// and its sump exceeds 0.42, otherwise 0.
    /// </summary>
    private static float DrownWeightAt(int seed, Drainage d, int node)
    {
        BiomeCorruption computed = new TerrainGenerator(seed).Corruption;
        int wx = d.Lattice.WorldX(node);
        int wz = d.Lattice.WorldZ(node);
        // && binds tighter than ?:, so the weight is 1 only when both conditions hold.
        return computed.Beyond(wx, wz, 3, WorldRings.Snapshot)
               && computed.Sump(wx, wz) > 0.42f ? 1f : 0f;
    }

    /// <summary>The desert relief weight for this node, from its temperature and humidity.</summary>
    private static float DesertWeightAt(TerrainGenerator generator, Drainage d, int node)
    {
        int wx = d.Lattice.WorldX(node);
        int wz = d.Lattice.WorldZ(node);
        var column = generator.LandformAt(wx, wz, WorldRings.Snapshot);
        // The humidity edges are reversed, so that factor rises from 0 at -0.02 to 1 at -0.12,
        // favouring drier columns. A temperature of 0.25, halfway between its edges, gives 0.5
        // from the first factor.
        return RiverConstants.Smoothstep(0.2f, 0.3f, column.Temperature)
               * RiverConstants.Smoothstep(-0.02f, -0.12f, column.Humidity);
    }

    // ----- WP-D1: outcome audits of planted worlds ---------------------------

    /// <summary>
    /// WP-D1: nothing placed stands in water - points of interest, dungeon mouths and rooms
    /// over one planted world, then the fixtures for pads, village walls, new games and spawns.
    /// </summary>
    private static int RunPlacementAuditChecks()
    {
        // The planted world is built at most once, and only if one of the checks that share it
        // actually asks for it.
        var planted = new Lazy<FixtureAudit>(AuditFixtureWorlds);
        int n = 0;

        n += Check("WP-D1: nothing a point of interest puts down stands in a river, a lake or the sea - "
                   + "an outcome audit, column by column, of a planted world",
            () => PointsOfInterestStayDry(planted));
        n += Check("WP-D1: no dungeon mouth's pad stands in a river, a lake or the sea - "
                   + "an outcome audit of a planted world",
            () => DungeonPadsStayDry(planted));
        n += Check("WP-D1: no planted dungeon has the land at or under the roof of any of its rooms "
                   + "(RN10's promise, read for a dungeon) - an outcome audit of a planted world",
            () => DungeonRoofsClearLand(planted));
        n += Check("WP-D1: a dungeon's entrance pad clears its own stale water rather than standing "
                   + "in the network's - fixture",
            AssertPadClaimsWater);
        n += Check("WP-D1: the village wall's river skip leaves a GAP - its river columns stamp nothing, "
                   + "and every other voxel is the dry wall's",
            VillageWallLeavesRiverGap);
        n += Check("WP-D1: a new game never begins in a river or a lake - the fallback spiral over "
                   + "ground this check built, then end to end",
            NewGameNeverStartsInWater);
        n += Check("WP-D1: a wild creature never spawns into a river or a lake beside the player",
            CreaturesNeverSpawnInWater);
        n += Check("WP-D1 (Gamemaker decision 4, still open for points of interest - amendment 1 section 12): "
                   + "how often a walled point of interest's drawn wall meets river or lake water - AUDIT, not a gate",
            () => WalledWallsMeetingWater(planted));

        return n;
    }
}
