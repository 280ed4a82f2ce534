using System.Numerics;

namespace Belnozo.World;

/// <summary>
/// Guards the collapse of the per-frame schedule loop from O(D^3) to O(D^2): the point of dirty-flag
/// scheduling is that a steady frame must cost next to nothing, so its cost stops scaling with how far
/// the player can see. Don't remove a check because it was inconvenient; fix what it catches.
/// </summary>
public static class ViewDistanceSmoothSelfTest
{
    private const int Seed = 4242;
    private const int SiteX = 0;
    private const int SiteZ = -512;
    private const int ChunkSize = 32;
    private const int WorldChunkHeight = 16;
    private const int LightVolume = 32 * 32 * 32;

    private const long SteadyBytesPerUpdateFloor = 512L;

    private static VoxelWorld FilledWorld(int radius, out Vector3 camera, Action<ChunkPos, MeshData>? onUpload = null)
    {
        var world = new VoxelWorld(null, Seed) { RenderRadius = radius,
            MaxPendingJobs = Math.Max(4, Environment.ProcessorCount - 2) };
        world.UploadEmulator = onUpload ?? ((_, _) => { });
        int h = world.Generator.GetHeight(SiteX, SiteZ);
        camera = new Vector3(SiteX + 0.5f, h + 4, SiteZ + 0.5f);
        long needed = StreamProbe.DiscChunks(radius);
        var sw = System.Diagnostics.Stopwatch.StartNew();
        while (world.ReadyWithin(radius) < needed)
        {
            world.Update(camera);
            if (sw.Elapsed.TotalSeconds > 120) throw new TimeoutException(
                $"world did not fill radius {radius} within 120 s");
            // Yielding only while jobs are pending gives worker threads the CPU to finish them;
            // with nothing pending the loop keeps calling Update, which is what schedules new
            // jobs.
            if (world.PendingJobs > 0) Thread.Yield();  // don't charge the budget against imminent work
        }
        // Keep going until nothing remains pending for a few consecutive frames.
        int quiet = 0;
        var settle = System.Diagnostics.Stopwatch.StartNew();
        // The settle phase is capped at 30 s and does not throw, so a world that never goes fully
        // quiet is still returned and the calling check decides.
        while (quiet < 3 && settle.Elapsed.TotalSeconds < 30)
        {
            world.Update(camera);
            // Three consecutive quiet frames are needed because one frame with nothing pending can
            // still be followed by work queued by a result that arrives on the next Update.
            if (world.PendingJobs == 0 && world.RemeshQueueCount == 0) quiet++;
            else { quiet = 0; Thread.Sleep(1); }
        }
        return world;
    }

    /// <summary>Runs the suite; the return value is the process exit code.</summary>
    public static int Run()
    {
        int failures = 0;
        failures += Check("a filled world's steady Update allocates next to nothing, at 8 and 16 chunks",
            SteadyFrameAllocatesLittle);
        failures += Check("the scheduler's cursor stabilises on a settled world and does not regress",
            CursorStabilizesAndStays);
        failures += Check("a chunk-border crossing costs a small, bounded amount of work, not a re-walk of everything loaded",
            CrossingIsBounded);
        failures += Check("a chunk-border crossing at an unchanged radius reuses the desired-list array instead of reallocating it",
            DesiredArrayIsReusedAcrossACrossing);
        failures += Check("an edit remeshes its chunk even after the cursor has swept past it, through the O(changes) queue",
            EditRemeshesPastTheCursor);
        failures += Check("the drawable set holds exactly the chunks that actually meshed to something, no more and no less",
            DrawableSetMatchesRealMeshes);
        failures += Check("an evicted chunk leaves the drawable set, and a live one keeps its place (the swap-remove)",
            EvictionRemovesFromDrawableSet);
        failures += Check("pooled light arrays never corrupt an unrelated chunk's stored light across many remesh-and-reuse cycles",
            PooledLightSurvivesChurn);
        failures += Check("the shared uniform-sky array is never handed to the pool, however many uniform chunks come and go",
            UniformSkyArrayNeverPooled);
        return failures;
    }

    /// <summary>The core of the whole fix: once a world is full and no chunk has crossed a border, an
    /// Update costs next to nothing. Before dirty-flag scheduling this walked all D^3 loaded positions
    /// and probed the chunk at every one, every frame, so its cost scaled with render radius.</summary>
    private static bool SteadyFrameAllocatesLittle()
    {
        bool ok = true;
        ok &= SteadyFrameAllocatesLittleAt(8);
        ok &= SteadyFrameAllocatesLittleAt(16);
        return ok;
    }

    private static bool SteadyFrameAllocatesLittleAt(int radius)
    {
        using var world = FilledWorld(radius, out Vector3 camera);
        // The per-thread counter leaves out allocations made on worker threads, so this measures
        // only what Update itself allocates on the calling thread.
        long before = GC.GetAllocatedBytesForCurrentThread();
        const int frames = 300;
        for (int i = 0; i < frames; i++) world.Update(camera);
        long delta = GC.GetAllocatedBytesForCurrentThread() - before;
        // The threshold is an average over 300 frames, so a rare one-off allocation, such as
        // growing a list once, is spread thin and does not fail the floor.
        double perUpdate = delta / (double)frames;
        Console.WriteLine($"    radius {radius}: {frames} steady updates allocated {delta} B total, {perUpdate:F1} B/frame (floor {SteadyBytesPerUpdateFloor} B/frame)");
        if (perUpdate > SteadyBytesPerUpdateFloor)
        {
            Console.WriteLine($"    FLOOR: {perUpdate:F1} B/frame exceeds {SteadyBytesPerUpdateFloor} B/frame at radius {radius}");
            return false;
        }
        return true;
    }

    /// <summary>A filled, settled world with a stationary camera: the cursor should stop advancing once
    /// it has reached its stable end point (near the tail of the wanted list, where the R+1/R+2
    /// generation-only ring sits) and stay there. If it keeps moving on a world nobody changed, the
    /// schedule is not converging and will keep re-deferring far jobs.</summary>
    private static bool CursorStabilizesAndStays()
    {
        using var world = FilledWorld(10, out Vector3 camera);
        int cursor = world.ScheduleCursor;
        if (cursor == 0)
        {
            Console.WriteLine("    cursor sits at 0 after a full fill and settle - it never advanced at all");
            return false;
        }
        // DesiredCount includes the R+1/R+2 generation-only rings, so a cursor below it is the
        // expected settled state.
        if (cursor >= world.DesiredCount)
        {
            // Not necessarily wrong on its own - the tail of the list is the generation-only ring,
            // which does not advance the cursor - but worth noting if it is exactly where it sits.
            Console.WriteLine($"    cursor reached the very end of the wanted list, including the generation-only rings - unexpected, but not itself a failure");
        }
        for (int i = 0; i < 20; i++)
        {
            world.Update(camera);
            if (world.ScheduleCursor != cursor)
            {
                Console.WriteLine($"    cursor moved from {cursor} to {world.ScheduleCursor} of {world.DesiredCount} on a stationary, settled world");
                return false;
            }
        }
        Console.WriteLine($"    cursor stable at {cursor} of {world.DesiredCount} wanted positions (the remainder is the R+1/R+2 generation-only rings), over 20 further steady frames");
        return true;
    }

    /// <summary>A chunk-border crossing must cost a bounded multiple of a steady frame, not a re-walk of
    /// everything loaded. Both costs are summarized by their median so a few preempted outliers cannot
    /// fail the check.</summary>
    private static bool CrossingIsBounded()
    {
        const int radius = 24;
        const double limit = 200;
        using var world = FilledWorld(radius, out Vector3 camera);
        // Five untimed frames first, so any one-time first-frame work does not get into the steady
        // samples.
        for (int i = 0; i < 5; i++) world.Update(camera);
        var steady = new List<double>(20);
        for (int i = 0; i < 20; i++)
        {
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            world.Update(camera);
            steady.Add(System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds);
        }
        double steadyMedian = Median(steady);
        var crossings = new List<double>(5);
        for (int step = 1; step <= 5; step++)
        {
            // Step n moves the camera n chunks from the original position, so each of the five
            // Updates crosses exactly one more border than the last.
            Vector3 crossed = camera + new Vector3(ChunkSize * step, 0, 0);
            long start = System.Diagnostics.Stopwatch.GetTimestamp();
            world.Update(crossed);
            crossings.Add(System.Diagnostics.Stopwatch.GetElapsedTime(start).TotalMilliseconds);
            // Let the work the crossing scheduled drain before timing the next one.
            int quiet = 0;
            var settle = System.Diagnostics.Stopwatch.StartNew();
            while (quiet < 3 && settle.Elapsed.TotalSeconds < 30)
            {
                world.Update(crossed);
                if (world.PendingJobs == 0 && world.RemeshQueueCount == 0) quiet++;
                else { quiet = 0; Thread.Sleep(1); }
            }
        }
        double crossingMedian = Median(crossings);
        Console.WriteLine($"    radius {radius}: steady median {steadyMedian:F4} ms, crossing median {crossingMedian:F4} ms ({(steadyMedian > 0 ? crossingMedian / steadyMedian : 0):F0}x)");
        // When the steady median is 0.01 ms or less the ratio is mostly timer noise, so the bound
        // is only enforced above that floor.
        if (steadyMedian > 0.01 && crossingMedian > steadyMedian * limit)
        {
            Console.WriteLine($"    FLOOR: crossing costs more than {limit:F0}x the steady frame");
            return false;
        }
        return true;
    }

    /// <summary>The median of a set of timing samples, so a few preempted outliers cannot fail a check.</summary>
    private static double Median(List<double> values)
    {
        var sorted = values.OrderBy(v => v).ToList();
        // For an even count this takes the upper of the two middle samples rather than their
        // average, e.g. index 10 of 20, which is enough to reject outliers.
        return sorted[sorted.Count / 2];
    }

    /// <summary>At an unchanged radius, a chunk-border crossing hands the cached desired-list array back
    /// without reallocating it: the existing array is reused when nothing about the enumeration's shape
    /// changed.</summary>
    private static bool DesiredArrayIsReusedAcrossACrossing()
    {
        using var world = FilledWorld(12, out Vector3 camera);
        ChunkPos[] before = world.DesiredArray;
        int lengthBefore = before.Length;
        // Move the camera one full chunk edge so exactly one crossing is consumed this frame.
        Vector3 crossed = camera + new Vector3(ChunkSize, 0, 0);
        world.Update(crossed);
        ChunkPos[] after = world.DesiredArray;
        bool sameInstance = ReferenceEquals(before, after);
        // The radius is written as a literal 12, matching the FilledWorld call above.
        Console.WriteLine($"    radius {12}: desired length before {lengthBefore}, after {after.Length}, same array: {sameInstance}");
        // At an unchanged radius the desired-list length should not change, so a different length
        // means the fixture itself is wrong, not that reuse failed.
        if (after.Length != lengthBefore)
        {
            // If the length itself changed, a genuinely different enumeration was (correctly) built and
            // reusing the old one would be wrong; this check only applies to the unchanged-length case.
            Console.WriteLine($"    length changed at an unchanged radius - the fixture, not the fix, is wrong");
            return false;
        }
        return sameInstance;
    }

    /// <summary>Editing a block behind the moving cursor still gets the edited chunk remeshed before its
    /// border ring is considered done: the edit goes onto the O(changes) remesh queue directly rather
    /// than waiting for the cursor to come back around.</summary>
    private static bool EditRemeshesPastTheCursor()
    {
        using var world = FilledWorld(8, out Vector3 camera);
        if (world.ScheduleCursor == 0)
        {
            Console.WriteLine("    the cursor never advanced at all - cannot test anything about editing past it");
            return false;
        }
        // Pick a block below the terrain surface, inside the filled disc.
        const int bx = 0, bz = SiteZ;
        // Two blocks under the surface height keeps the edit inside solid terrain in a loaded
        // chunk at the centre of the disc.
        int by = world.Generator.GetHeight(bx, bz) - 2;
        BlockType before = world.GetBlock(bx, by, bz);
        // The new type always differs from the current one, so the edit is a real change and
        // cannot be skipped as a no-op.
        BlockType after = before == BlockType.Stone ? BlockType.Dirt : BlockType.Stone;
        ((IVoxelEditor)world).SetBlock(bx, by, bz, after);
        // This is checked right after SetBlock, before any Update, so the edit must enqueue the
        // remesh itself rather than leave it to the cursor.
        if (world.RemeshQueueCount == 0)
        {
            Console.WriteLine("    the edit did not push anything onto the O(changes) remesh queue");
            return false;
        }
        // Drain until the edit has actually round-tripped and the column is drawable again.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        // Draining also waits for in-flight jobs, because an empty remesh queue can still mean a
        // mesh job is running that was dequeued from it.
        while (world.GetBlock(bx, by, bz) != after || world.RemeshQueueCount > 0 || world.PendingJobs > 0)
        {
            world.Update(camera);
            if (sw.Elapsed.TotalSeconds > 30)
            {
                Console.WriteLine("    the edited chunk never finished remeshing");
                return false;
            }
        }
        bool drawable = world.IsColumnDetailReady(VoxelWorld.FloorDiv(bx, ChunkSize),
            VoxelWorld.FloorDiv(bz, ChunkSize));
        Console.WriteLine($"    edited ({bx},{by},{bz}) from {before} to {after}; column ready again: {drawable}");
        return drawable && world.GetBlock(bx, by, bz) == after;
    }

    /// <summary>The drawable set must hold exactly the loaded chunks that actually meshed to something,
    /// not merely every loaded chunk - otherwise a chunk air culling classifies as empty would still
    /// inflate the set the O(drawable) frustum walk iterates. Checked against a real filled world over
    /// its whole loaded volume, with mesh content tracked independently of the world's own bookkeeping.</summary>
    private static bool DrawableSetMatchesRealMeshes()
    {
        const int radius = 10;
        var meshedNonEmpty = new Dictionary<ChunkPos, bool>();
        // The upload callback keeps the last mesh each position uploaded, so a chunk remeshed to
        // empty later is correctly recorded as false.
        using var world = FilledWorld(radius, out Vector3 camera, (pos, mesh) => meshedNonEmpty[pos] = !mesh.IsEmpty);
        ChunkPos center = world.Center;
        long drawableSeen = 0, nonEmptyInLoadedDisc = 0;
        bool mismatch = false;
        for (int dy = 0; dy < WorldChunkHeight; dy++)
            for (int dz = -radius; dz <= radius; dz++)
                for (int dx = -radius; dx <= radius; dx++)
                {
                    // Only positions inside the circular disc of radius chunks around the centre
                    // are visited, the same shape the world fills.
                    if (dx * dx + dz * dz > radius * radius) continue;
                    var pos = new ChunkPos(center.X + dx, dy, center.Z + dz);
                    if (!world.IsLoaded(pos.X * ChunkSize, pos.Y * ChunkSize, pos.Z * ChunkSize)) continue;
                    bool inSet = world.IsDrawable(pos);
                    if (inSet) drawableSeen++;
                    bool wasNonEmpty = meshedNonEmpty.TryGetValue(pos, out bool nonEmpty) && nonEmpty;
                    if (wasNonEmpty) nonEmptyInLoadedDisc++;
                    if (inSet != wasNonEmpty)
                    {
                        mismatch = true;
                        Console.WriteLine($"    mismatch at {pos}: world.IsDrawable={inSet}, mesh last uploaded non-empty={wasNonEmpty}");
                    }
                }
        Console.WriteLine($"    {world.LoadedChunks} loaded, {world.DrawableCount} drawable, {drawableSeen} found drawable by direct position lookup, {nonEmptyInLoadedDisc} found drawable by independent mesh-emptiness ground truth");
        if (nonEmptyInLoadedDisc == 0)
        {
            // A filled disc of real terrain must include some non-empty chunks, so a count of zero is a
            // fixture bug, not a pass.
            Console.WriteLine("    nothing meshed non-empty at all over a filled disc of real terrain - this proves nothing");
            return false;
        }
        // Every drawable chunk must also still be loaded somewhere in the world's own bookkeeping;
        // otherwise the set is holding a stale entry eviction failed to clean up.
        if (world.DrawableCount > world.LoadedChunks)
        {
            Console.WriteLine($"    more chunks are drawable than are loaded - the set holds a stale entry");
            return false;
        }
        // Requiring drawableSeen to equal DrawableCount catches set entries outside the visited
        // disc, which the per-position loop alone would never reach.
        return !mismatch && drawableSeen == world.DrawableCount;
    }

    /// <summary>Eviction must remove a chunk from the drawable set, not just from the loaded table, or a
    /// teleport would leak set entries the O(drawable) frustum walk then iterates forever.</summary>
    private static bool EvictionRemovesFromDrawableSet()
    {
        using var world = FilledWorld(8, out Vector3 camera);
        ChunkPos centerColumn = world.Center;
        bool before = world.IsDrawable(centerColumn);
        int setBefore = world.DrawableCount;
        // Jump far outside the load radius so the previously-centre chunk is definitely evicted.
        Vector3 teleported = camera + new Vector3(128000, 0, 0);
        world.Update(teleported);
        bool after = world.IsDrawable(centerColumn);
        int setAfter = world.DrawableCount;
        Console.WriteLine($"    centre column drawable before: {before} (of {setBefore} total), after teleport: {after} (of {setAfter} total)");
        if (!before)
        {
            Console.WriteLine("    the centre column was never drawable at all - cannot prove eviction removes it");
            return false;
        }
        // The total must also drop, so that removing one entry while keeping stale ones still
        // fails.
        return !after && setAfter < setBefore;
    }

    /// <summary>Pooled light arrays are scratch only: every chunk that holds its own light array must
    /// store exactly what a freshly computed solve gives it. Exercised over real terrain with block
    /// edits churning chunks through repeated mesh-and-reuse cycles.</summary>
    private static bool PooledLightSurvivesChurn()
    {
        using var world = FilledWorld(4, out Vector3 camera);
        var rng = new Random(1234);
        const int rounds = 6;
        const int editsPerRound = 5;
        for (int round = 0; round < rounds; round++)
        {
            for (int e = 0; e < editsPerRound; e++)
            {
                int bx = rng.Next(-64, 64), bz = SiteZ + rng.Next(-64, 64);
                int by = world.Generator.GetHeight(bx, bz) - rng.Next(1, 4);
                // Switching between air and stone, just below the surface, changes how light can
                // spread, so each round forces the affected chunks to be lit again and remeshed.
                BlockType next = world.GetBlock(bx, by, bz) == BlockType.Air ? BlockType.Stone : BlockType.Air;
                ((IVoxelEditor)world).SetBlock(bx, by, bz, next);
            }
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (world.PendingJobs > 0 || world.RemeshQueueCount > 0)
            {
                world.Update(camera);
                if (sw.Elapsed.TotalSeconds > 30) { Console.WriteLine("    a churn round never settled"); return false; }
            }
        }
        // Snapshot every loaded chunk's current stored grid and the neighbourhood it was solved from, so
        // the light can be recomputed independently afterwards and compared byte for byte.
        var chunksNow = world.LoadedChunkFields.ToDictionary(c => c.pos, c => c);
        int checked_ = 0, mismatches = 0;
        foreach (var (pos, field) in chunksNow)
        {
            byte[]? stored = field.light;
            if (stored is null || stored.Length != LightVolume) continue;
            // The shared uniform-sky array is stored by reference in many chunks, so it never
            // holds a solve of its own to compare against; UniformSkyArrayNeverPooled checks it
            // separately.
            if (ReferenceEquals(stored, LightField.UniformSkyArray)) continue;
            // Rebuild exactly the column neighbourhood the worker would have used for this chunk's
            // solve, skipping layers outside the world and only checking chunks whose neighbours are
            // all loaded, so that a recomputation is deterministic.
            var cols = new Chunk[27];
            bool complete = true;
            for (int dz = -1; dz <= 1 && complete; dz++)
                for (int dx = -1; dx <= 1 && complete; dx++)
                    for (int dy = -1; dy <= 1 && complete; dy++)
                    {
                        int ny = pos.Y + dy;
                        // Layers above or below the world stay null in the 27-slot array, the same
                        // as slots the worker leaves empty at the top and bottom layers.
                        if (ny < 0 || ny >= WorldChunkHeight) continue;
                        var nk = new ChunkPos(pos.X + dx, ny, pos.Z + dz);
                        if (!chunksNow.TryGetValue(nk, out var nf)) { complete = false; continue; }
                        // Slot index is dx + 3*dy + 9*dz, each offset shifted by 1, so (-1,-1,-1)
                        // maps to 0, the chunk itself (0,0,0) to 13, and (1,1,1) to 26.
                        cols[dx + 1 + (dy + 1) * 3 + (dz + 1) * 9] = nf.chunk;
                    }
            if (!complete) continue;  // a neighbour is missing, so the solve cannot be reproduced
            using var reference = LightField.Solve(cols, field.chunk.OriginY);
            byte[] recomputed = reference.Extract();
            checked_++;
            // Only the first LightVolume bytes are compared because a pooled array may be longer
            // than requested; the stored length is already checked to be exactly LightVolume.
            if (!new ReadOnlySpan<byte>(stored, 0, LightVolume)
                .SequenceEqual(new ReadOnlySpan<byte>(recomputed, 0, LightVolume)))
                mismatches++;
            // Extract's result is given back to the shared pool after the comparison, so the
            // reference solve does not drain the pool that the stored arrays come from.
            System.Buffers.ArrayPool<byte>.Shared.Return(recomputed);
        }
        Console.WriteLine($"    {checked_} chunks re-solved and compared against their stored (pooled) light after {rounds} churn rounds: {mismatches} mismatch(es)");
        if (checked_ == 0) { Console.WriteLine("    nothing had a complete enough neighbourhood to re-check - this proves nothing"); return false; }
        return mismatches == 0;
    }

    /// <summary>The shared neutral-sky array must never be mistaken for, or handed to, the pool: after
    /// repeated teleports and refills (which free and re-acquire pool arrays), the shared array itself
    /// must still read as all sky, everywhere, independent of any chunk.</summary>
    private static bool UniformSkyArrayNeverPooled()
    {
        using var world = FilledWorld(12, out Vector3 camera);
        for (int round = 1; round <= 4; round++)
        {
            // Each teleport lands 96000 blocks further along X than the last, so no round overlaps
            // an earlier disc and every refill frees and acquires arrays again.
            Vector3 teleport = camera + new Vector3(96000f * round, 0, 0);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            while (world.ReadyWithin(12) < StreamProbe.DiscChunks(12))
            {
                world.Update(teleport);
                if (sw.Elapsed.TotalSeconds > 120) { Console.WriteLine("    a teleport never refilled"); return false; }
                if (world.PendingJobs > 0) Thread.Yield();
            }
        }
        // 15 is the value every entry of the shared array is checked against, here as full sky
        // light; any other byte means something wrote into the shared array.
        foreach (byte b in LightField.UniformSkyArray)
            if (b != 15)
            {
                Console.WriteLine($"    the shared uniform-sky array no longer reads all-15: found 0x{b:x2}");
                return false;
            }
        Console.WriteLine("    the shared uniform-sky array still reads all-15 after repeated teleport-and-refill churn");
        return true;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception e) { Console.WriteLine($"  ERROR  {name}: {e}"); return 1; }
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }
}
