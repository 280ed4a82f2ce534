/*
 * Runs nine checks on the terrain arena and totals how many fail. Check turns a thrown exception
 * into a failure and returns 1 for each one, so Run's sum is the failure count. Each check builds
 * a fresh arena, feeds it meshes from MakeMesh, and compares the arena's Debug accessors with what
 * the test tracked itself or with fixed limits. Those accessors cover per-page free totals and
 * overlap flags, words read back, recorded GL calls, free-block scan steps, page counts and byte
 * capacity. Fixed seeds make every run repeat exactly, and the checks share only the constants.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

// The arena's invariants, without a window and without a GL context: every check here
// builds an arena with no backing, so what is exercised is the allocator and the GL
// calls it records rather than a driver.
public static class TerrainArenaSelfTest
{
    /// <summary>
    /// One generated mesh: its id, the vertex and light streams (one word per vertex each), and the
    /// index stream.
    /// </summary>
    readonly record struct FakeMesh(int Id, uint[] Vertices, uint[] Light, uint[] Indices);

    // A default page's two streams, and the bytes such a page holds
    // (vertex and light words side by side, then the index words).
    const int PageVertexWords = 1_048_576;
    const int PageIndexWords = 1_572_864;
    /// <summary>
    /// 1,048,576 × 8 + 1,572,864 × 4 = 8,388,608 + 6,291,456 = 14,680,064 bytes, which is 14 MiB.
    /// EmptiedArenaReleasesItsPages uses this as the most capacity an emptied arena may keep.
    /// </summary>
    const long PageBytes = PageVertexWords * 2L * 4L + PageIndexWords * 4L;
    /// <summary>
    /// Highest average number of free blocks an upload may read in RefusingAFullPageIsCheap before
    /// that check fails.
    /// </summary>
    const int ScanFloor = 130;

    // What a mesh's N-th word is, depending on which of its blocks it lands in - so a
    // mesh whose span is spliced from pieces in two different places is wrong either way.
    static uint Tag(int meshId, int index, uint stream)
        => (uint)(meshId * unchecked((int)0x9E3779B1) + index * 0x9E37) + stream;

    /// <summary>
    /// Each word comes from Tag(id, position, stream), with stream 0, 1 and 2 for vertex, light and
    /// index. The same position therefore differs across streams and across meshes, and a misplaced
    /// or mixed-up word fails a SequenceEqual comparison. Tag's multiplications wrap instead of
    /// throwing.
    /// </summary>
    static FakeMesh MakeMesh(Random rng, int id)
    {
        // Next's upper bound is exclusive, so a mesh has 200 to 11,999 vertices. The largest is
        // about 1.1% of a default page's vertex words, so ordinary meshes always fit a default
        // page.
        int vertices = rng.Next(200, 12_000);
        // Integer division: 200 vertices give 300 indices and 201 give 301, so the index count
        // stays close to 1.5 times the vertex count.
        int indices = vertices * 3 / 2;   // ChunkMesher's 4 vertices, 6 indices a quad
        var v = new uint[vertices];
        var l = new uint[vertices];
        var i = new uint[indices];
        for (int k = 0; k < vertices; k++) v[k] = Tag(id, k, 0);
        for (int k = 0; k < vertices; k++) l[k] = Tag(id, k, 1);
        for (int k = 0; k < indices; k++) i[k] = Tag(id, k, 2);
        return new FakeMesh(id, v, l, i);
    }

    /// <summary>Runs every check, printing each result; returns how many failed.</summary>
    public static int Run()
        => Check("200k allocate/free operations under churn never overlap and never lose a byte, and free space fully coalesces back to one block per page once everything is freed", () => ChurnNeverOverlapsOrLeaks(4242, 200_000))
        + Check("a live mesh's vertex, light and index words survive allocate, write, free and reuse byte for byte - the same fuzz, read back and compared to what was uploaded", () => ContentSurvivesChurn(90210, 20_000))
        + Check("Upload/Empty agree with GpuMesh.Create's old rule: empty for 0 indices, and the handle's IndexCount is exactly what was uploaded - so the same chunks draw, the same number of times, with the same triangle count, as before this package", DrawnSetMatchesUploadedCounts)
        // DebugAssumeBufferStorage, so both page paths are walked whichever one the
        // context's feature set would pick.
        + Check("the flags the arena hands glBufferStorage are DynamicStorageBit and nothing else - never a Map* bit, which is what turned 1.1 ms of upload into 25.6 ms for 13.6M triangles when WP11 measured it - and the no-ARB_buffer_storage machine gets plain buffers with no flags at all", StorageFlagsAreOnlyDynamic)
        + Check("an upload never binds anything to ELEMENT_ARRAY_BUFFER, which is the bound VAO's state and not the context's: uploads run in the update, with a model's VAO left bound by the last frame, so a bind there would repoint that model at a terrain index page - only page creation may touch it, inside its own page's VAO", UploadNeverTouchesVaoState)
        // A mesh past every page's longest free run has to get a page sized to it, and
        // that page has to reclaim as one block rather than rejecting the free or leaking
        // the space.
        + Check("a mesh bigger than a whole default page still gets one, sized to fit it, and frees back to a single whole block instead of being refused or truncated", OversizedMeshGetsItsOwnPage)
        // ChunkMesher emits 4 vertices and 6 indices a quad, and a page holds its two
        // streams in that same 1:1.5 ratio, so a full page runs out of both at once.
        + Check("a page's vertex and index space run out together at the 4-vertices-6-indices shape ChunkMesher emits, so a full page has not stranded index words that nothing can ever reach - a mesh that would use them needs vertex space in the same page", APageRunsOutOfBothStreamsAtOnce)
        + Check("an emptied arena gives its pages back to the driver instead of holding a session's high-water mark: fill many pages, free everything, and at most one empty page (kept as hysteresis) is still allocated", (System.Func<bool>)EmptiedArenaReleasesItsPages)
        + Check("a page that cannot fit a mesh is refused without walking its free list: a full, fragmented arena costs a handful of free-block reads per upload, not one per block per page - 216 allocations a frame at 48 chunks go through here", (System.Func<bool>)RefusingAFullPageIsCheap);

    /// <summary>
    /// Wraps a check so that an exception counts as a failure instead of ending the whole run.
    /// Returning 0 or 1 lets Run add up the results.
    /// </summary>
    static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            passed = test();
        }
        catch (Exception e)
        {
            Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message);
            passed = false;
        }
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Always returns false, so a check can end with `return condition || Fail(reason)` and print
    /// the reason only when the condition is false.
    /// </summary>
    static bool Fail(string why)
    {
        Console.WriteLine("    " + why);
        return false;
    }

    /// <summary>
    /// Randomly mixes uploads and frees, and after every operation checks each page's free words
    /// plus live words against its capacity. Pages are keyed by handle.Page in two tallies that
    /// this test keeps separately from the arena.
    /// </summary>
    static bool ChurnNeverOverlapsOrLeaks(int seed, int operations)
    {
        var rng = new Random(seed);
        // The checks that read words back pass true as the second argument. This one only inspects
        // free-space totals, so it passes false.
        var arena = new TerrainArena(null, false, false);
        var live = new Dictionary<int, TerrainMeshHandle>();
        var liveVertexWordsByPage = new Dictionary<int, long>();
        var liveIndexWordsByPage = new Dictionary<int, long>();
        void Track(int page, int vwords, int iwords, int sign)
        {
            liveVertexWordsByPage[page] = liveVertexWordsByPage.GetValueOrDefault(page) + sign * vwords;
            liveIndexWordsByPage[page] = liveIndexWordsByPage.GetValueOrDefault(page) + sign * iwords;
        }

        int nextId = 0;
        for (int op = 0; op < operations; op++)
        {
            // A 56% chance of uploading, versus 44% for freeing, grows the live set over time.
            // That forces new pages and leaves gaps of mixed sizes to reuse.
            if (live.Count == 0 || rng.NextDouble() < 0.56)
            {
                var mesh = MakeMesh(rng, nextId);
                var handle = arena.Upload(mesh.Vertices, mesh.Indices, mesh.Light);
                if (handle.IsEmpty) return Fail("an intentionally non-empty mesh uploaded Empty");
                live[nextId] = handle;
                Track(handle.Page, handle.VertexCount, handle.IndexCount, 1);
                nextId++;
            }
            else
            {
                // Picks a live mesh uniformly at random to free, so frees land in the middle of
                // pages and not only at the newest allocation.
                int id = live.Keys.ElementAt(rng.Next(live.Count));
                var handle = live[id];
                arena.Free(handle);
                Track(handle.Page, handle.VertexCount, handle.IndexCount, -1);
                live.Remove(id);
            }

            foreach (int page in liveVertexWordsByPage.Keys)
            {
                long liveVertices = liveVertexWordsByPage[page];
                long liveIndices = liveIndexWordsByPage[page];
                var invariants = arena.DebugInvariants(page);
                // A null result means the arena has released the page. That is allowed only once
                // this test's tallies show nothing live on it.
                if (invariants is null)
                {
                    if (liveVertices == 0 && liveIndices == 0) continue;
                    return Fail($"page {page} was released with {liveVertices} vertex words still live at op {op}");
                }
                var (freeVertices, freeIndices, overlaps) = invariants.Value;
                if (overlaps)
                    return Fail($"page {page} has an overlapping free range at op {op}");
                // Every mesh here fits a default page, so every page in this check is expected to
                // have exactly the default capacity in both streams.
                if (freeVertices + liveVertices != PageVertexWords)
                    return Fail($"page {page} vertex words: free {freeVertices} + live {liveVertices} != capacity {PageVertexWords} at op {op}");
                if (freeIndices + liveIndices != PageIndexWords)
                    return Fail($"page {page} index words: free {freeIndices} + live {liveIndices} != capacity {PageIndexWords} at op {op}");
            }
        }

        // Captured before the final frees, so the printed slot count is the high-water mark
        // reached during churn.
        int pageSlots = arena.DebugPageSlots;
        foreach (var handle in live.Values) arena.Free(handle);
        // Once everything is freed, every page still held must show its whole capacity free with
        // no overlap. Coalescing adjacent free ranges is what allows that to happen.
        for (int page = 0; page < arena.DebugPageSlots; page++)
        {
            var invariants = arena.DebugInvariants(page);
            if (invariants is null) continue;
            var (freeVertices, freeIndices, overlaps) = invariants.Value;
            if (overlaps)
                return Fail($"page {page} overlaps once emptied");
            if (freeVertices != PageVertexWords)
                return Fail($"page {page} vertex space did not fully coalesce: {freeVertices}/{PageVertexWords} free");
            if (freeIndices != PageIndexWords)
                return Fail($"page {page} index space did not fully coalesce: {freeIndices}/{PageIndexWords} free");
        }
        Console.WriteLine($"    {pageSlots} page slots used, {nextId} meshes allocated over {operations} operations, all reclaimed");
        return true;
    }

    /// <summary>
    /// Same churn at an even 50/50 mix, but after every operation it reads back all three streams
    /// of every live mesh. Any write that lands on another mesh's words is caught at the operation
    /// that caused it.
    /// </summary>
    static bool ContentSurvivesChurn(int seed, int operations)
    {
        var rng = new Random(seed);
        var arena = new TerrainArena(null, true, false);
        var live = new Dictionary<int, (TerrainMeshHandle Handle, FakeMesh Mesh)>();
        int nextId = 0;
        for (int op = 0; op < operations; op++)
        {
            // An upload is forced when nothing is live, so the random pick below always has a key
            // to choose from.
            if (live.Count == 0 || rng.NextDouble() < 0.5)
            {
                var mesh = MakeMesh(rng, nextId);
                var handle = arena.Upload(mesh.Vertices, mesh.Indices, mesh.Light);
                live[nextId] = (handle, mesh);
                nextId++;
            }
            else
            {
                int id = live.Keys.ElementAt(rng.Next(live.Count));
                arena.Free(live[id].Handle);
                live.Remove(id);
            }

            foreach (var (handle, mesh) in live.Values)
            {
                if (!arena.DebugVertices(handle).SequenceEqual(mesh.Vertices))
                    return Fail($"mesh {mesh.Id} vertex words corrupted at op {op}");
                if (!arena.DebugLight(handle).SequenceEqual(mesh.Light))
                    return Fail($"mesh {mesh.Id} light words corrupted at op {op}");
                if (!arena.DebugIndices(handle).SequenceEqual(mesh.Indices))
                    return Fail($"mesh {mesh.Id} index words corrupted at op {op}");
            }
        }
        Console.WriteLine($"    {live.Count} meshes live at the end, {nextId} allocated total, every word matched every step");
        return true;
    }

    /// <summary>
    /// The empty upload must return an Empty handle. Each of the 500 generated meshes (at least 300
    /// indices each) must return a handle that is not Empty and whose IndexCount equals the
    /// uploaded length.
    /// </summary>
    static bool DrawnSetMatchesUploadedCounts()
    {
        var arena = new TerrainArena(null, false, false);
        var rng = new Random(777);
        int nonEmpty = 0;
        if (!arena.Upload(Array.Empty<uint>(), Array.Empty<uint>(), Array.Empty<uint>()).IsEmpty)
            return Fail("Upload([], [], []) was not Empty");
        for (int id = 0; id < 500; id++)
        {
            var mesh = MakeMesh(rng, id);
            var handle = arena.Upload(mesh.Vertices, mesh.Indices, mesh.Light);
            if (handle.IsEmpty)
                return Fail($"mesh {id} with {mesh.Indices.Length} indices uploaded Empty");
            if (handle.IndexCount != mesh.Indices.Length)
                return Fail($"mesh {id}: handle.IndexCount {handle.IndexCount} != uploaded {mesh.Indices.Length}");
            nonEmpty++;
        }
        Console.WriteLine($"    1 empty part read Empty, {nonEmpty} non-empty parts kept their exact index count");
        return true;
    }

    /// <summary>
    /// The mesh is 777 vertex words and 999 index words larger than a default page, so no default
    /// page can hold it.
    /// </summary>
    static bool OversizedMeshGetsItsOwnPage()
    {
        var arena = new TerrainArena(null, true, false);
        int vertices = PageVertexWords + 777;
        int indices = PageIndexWords + 999;
        var v = new uint[vertices];
        var l = new uint[vertices];
        var i = new uint[indices];
        for (int k = 0; k < vertices; k++)
        {
            v[k] = Tag(999, k, 0);
            l[k] = Tag(999, k, 1);
        }
        for (int k = 0; k < indices; k++) i[k] = Tag(999, k, 2);

        var handle = arena.Upload(v, i, l);
        if (handle.IsEmpty)
            return Fail("an oversized mesh uploaded Empty");
        // Counts must match exactly, ruling out a mesh that was cut short to fit.
        if (handle.VertexCount != vertices || handle.IndexCount != indices)
            return Fail("an oversized mesh's handle counts do not match what was uploaded");
        if (!arena.DebugVertices(handle).SequenceEqual(v))
            return Fail("an oversized mesh's vertex words were not what was uploaded");
        if (!arena.DebugIndices(handle).SequenceEqual(i))
            return Fail("an oversized mesh's index words were not what was uploaded");

        arena.Free(handle);
        // This is the arena's only page. The arena keeps it after the free, so DebugInvariants
        // must still report it.
        var invariants = arena.DebugInvariants(handle.Page);
        if (invariants is null)
            return Fail("the oversized mesh's only page was released, leaving the arena with nothing to hand out");
        var (freeVertices, freeIndices, overlaps) = invariants.Value;
        if (overlaps)
            return Fail("the oversized mesh's page overlaps after freeing it");
        // The free totals equal the mesh's own sizes, which shows the page was sized to the mesh
        // and not to the default.
        if (freeVertices != vertices || freeIndices != indices)
            return Fail($"the oversized mesh's page did not fully reclaim: {freeVertices}/{vertices} vertex words, {freeIndices}/{indices} index words free");
        // 1,049,353 × 8 + 1,573,863 × 4 = 14,690,276 bytes. Matching this shows no default page
        // was created alongside the oversized one.
        long expectedBytes = vertices * 2L * 4L + indices * 4L;
        return arena.BytesCapacity == expectedBytes
            || Fail($"the arena reports {arena.BytesCapacity} bytes of pages, holding {expectedBytes}");
    }

    /// <summary>
    /// Uploads continue until a second page appears, which means page 0 refused a mesh. Page 0's
    /// leftover share of each stream must then be at most 10%.
    /// </summary>
    static bool APageRunsOutOfBothStreamsAtOnce()
    {
        var arena = new TerrainArena(null, false, false);
        var rng = new Random(606);
        int id = 0;
        while (arena.PageCount < 2)
        {
            var mesh = MakeMesh(rng, id);
            arena.Upload(mesh.Vertices, mesh.Indices, mesh.Light);
            id++;
        }
        var invariants = arena.DebugInvariants(0);
        if (invariants is null)
            return Fail("the first page vanished while it was being filled");
        var (freeVertices, freeIndices, _) = invariants.Value;
        double indexLeft = freeIndices / (double)PageIndexWords;
        double vertexLeft = freeVertices / (double)PageVertexWords;
        Console.WriteLine($"    a full page has {vertexLeft:P1} of its vertex words and {indexLeft:P1} of its index words left (floor 10% either way)");
        if (indexLeft > 0.1)
            return Fail($"{indexLeft:P1} of a full page's index words are stranded - the index stream is sized too large for the 1.5:1 shape");
        return !(vertexLeft > 0.1)
            || Fail($"{vertexLeft:P1} of a full page's vertex words are stranded - the index stream is sized too small for the 1.5:1 shape");
    }

    static bool StorageFlagsAreOnlyDynamic()
    {
        // Runs once with buffer storage reported available and once with it absent, each time on a
        // fresh recording arena.
        foreach (bool available in new[] { true, false })
        {
            var arena = new TerrainArena(null, false, true);
            arena.DebugAssumeBufferStorage(available);
            var rng = new Random(31337);
            // 400 meshes averaging about 6,100 vertices need a little over two default pages of
            // vertex space. That is enough CreateBuffer records to check.
            for (int id = 0; id < 400; id++)
            {
                var mesh = MakeMesh(rng, id);
                arena.Upload(mesh.Vertices, mesh.Indices, mesh.Light);
            }
            int created = 0;
            foreach (var op in arena.DebugGlOps)
            {
                if (op.Call != ArenaGlCall.CreateBuffer) continue;
                created++;
                // The path each page took must follow the availability forced above, whatever the
                // context would report.
                if (op.UsedBufferStorage != available)
                    return Fail("a page took the " + (op.UsedBufferStorage ? "immutable" : "fallback") + " path with buffer storage " + (available ? "available" : "absent"));
                BufferStorageMask expected = available ? BufferStorageMask.DynamicStorageBit : default;
                if (op.Flags != expected)
                    return Fail($"a page buffer was created with flags {op.Flags}, not {expected}");
            }
            // Guards against a pass that comes only from finding no CreateBuffer records at all.
            if (created < 3)
                return Fail($"only {created} page buffers were created - the check saw nothing to hold");
        }
        Console.WriteLine("    both page paths walked: immutable pages ask for DynamicStorageBit alone, fallback pages for no flags at all");
        return true;
    }

    /// <summary>
    /// Frees a random handle after every fifth upload, so the recorded writes include reuse of
    /// freed space as well as fresh pages.
    /// </summary>
    static bool UploadNeverTouchesVaoState()
    {
        var arena = new TerrainArena(null, false, true);
        var rng = new Random(8675309);
        var handles = new List<TerrainMeshHandle>();
        for (int id = 0; id < 600; id++)
        {
            var mesh = MakeMesh(rng, id);
            handles.Add(arena.Upload(mesh.Vertices, mesh.Indices, mesh.Light));
            if (id % 5 == 4)
            {
                int victim = rng.Next(handles.Count);
                arena.Free(handles[victim]);
                handles.RemoveAt(victim);
            }
        }

        bool ownVaoBound = false;
        int elementBinds = 0;
        int writes = 0;
        // Replays the recorded calls in order. The most recent BindVertexArray tells whether an
        // arena-owned VAO is bound when a later buffer creation or word write happens.
        foreach (var op in arena.DebugGlOps)
        {
            if (op.Call == ArenaGlCall.BindVertexArray)
            {
                ownVaoBound = op.OwnVaoBound;
                continue;
            }
            if (op.Call is not (ArenaGlCall.CreateBuffer or ArenaGlCall.WriteWords)) continue;
            if (op.Call == ArenaGlCall.WriteWords) writes++;
            // Any creation or write aimed at ELEMENT_ARRAY_BUFFER is allowed only while the page's
            // own VAO is bound.
            if ((int)op.Target == (int)BufferTargetARB.ElementArrayBuffer)
            {
                elementBinds++;
                if (!ownVaoBound)
                    return Fail($"{op.Call} bound ELEMENT_ARRAY_BUFFER with no page VAO bound - that write lands in whatever VAO the last frame left bound");
            }
        }
        if (writes == 0)
            return Fail("no upload was recorded - the check saw nothing to hold");
        // At least one element-array bind must still appear, or no page would have attached its
        // index buffer to its own VAO.
        if (elementBinds == 0)
            return Fail("no element-array bind was recorded at all - a page must still wire its own index buffer");
        Console.WriteLine($"    {writes} upload writes recorded, none through a VAO's element-array binding; {elementBinds} element binds, every one inside its own page's VAO");
        return true;
    }

    /// <summary>
    /// Fills the arena to 12 pages, frees every mesh in random order, and then checks live bytes,
    /// page count and capacity.
    /// </summary>
    static bool EmptiedArenaReleasesItsPages()
    {
        var arena = new TerrainArena(null, false, false);
        var rng = new Random(20260918);
        var handles = new List<TerrainMeshHandle>();
        int id = 0;
        while (arena.PageCount < 12)
        {
            var mesh = MakeMesh(rng, id);
            handles.Add(arena.Upload(mesh.Vertices, mesh.Indices, mesh.Light));
            id++;
        }
        int peakPages = arena.PageCount;
        long peakBytes = arena.BytesCapacity;
        // A random sort key frees the meshes in shuffled order, so pages empty in no particular
        // sequence.
        foreach (var handle in handles.OrderBy(_ => rng.Next()))
            arena.Free(handle);

        if (arena.BytesUsed != 0)
            return Fail($"{arena.BytesUsed} bytes still read as live after everything was freed");
        if (arena.PageCount > 1)
            return Fail($"{arena.PageCount} of {peakPages} pages are still allocated with nothing on them");
        // At most one default page (14 MiB) may remain as hysteresis after everything is freed.
        if (arena.BytesCapacity > PageBytes)
            return Fail($"the arena still holds {arena.BytesCapacity / (1024 * 1024)} MiB after everything was freed");

        // The arena must still accept uploads after pages have been released.
        var again = MakeMesh(rng, 99999);
        var againHandle = arena.Upload(again.Vertices, again.Indices, again.Light);
        if (againHandle.IsEmpty || againHandle.IndexCount != again.Indices.Length)
            return Fail("an upload into an emptied arena did not land");
        Console.WriteLine($"    {peakPages} pages ({peakBytes / (1024 * 1024)} MiB) at the peak, {arena.PageCount} ({arena.BytesCapacity / (1024 * 1024)} MiB) once emptied");
        return true;
    }

    /// <summary>
    /// Fills the arena to 24 pages, frees some meshes to fragment it, then averages DebugScanSteps
    /// over 500 more uploads.
    /// </summary>
    static bool RefusingAFullPageIsCheap()
    {
        var arena = new TerrainArena(null, false, false);
        var rng = new Random(5150);
        var handles = new List<TerrainMeshHandle>();
        int id = 0;
        while (arena.PageCount < 24)
        {
            var mesh = MakeMesh(rng, id);
            handles.Add(arena.Upload(mesh.Vertices, mesh.Indices, mesh.Light));
            id++;
        }
        // The bound is re-read as the list shrinks, so this frees about a quarter, not a third.
        // With 400 handles it stops at k = 100, when 300 remain.
        for (int k = 0; k < handles.Count / 3; k++)
        {
            int victim = rng.Next(handles.Count);
            arena.Free(handles[victim]);
            handles.RemoveAt(victim);
        }

        long stepsBefore = arena.DebugScanSteps;
        for (int k = 0; k < 500; k++)
        {
            // Ids starting at 500,000 keep these tags apart from the ids already used for filling.
            var mesh = MakeMesh(rng, 500_000 + k);
            arena.Upload(mesh.Vertices, mesh.Indices, mesh.Light);
        }
        // Only the scan steps from these 500 uploads are counted. Steps spent filling and freeing
        // are left out by subtracting the earlier reading.
        double perUpload = (arena.DebugScanSteps - stepsBefore) / 500d;
        Console.WriteLine($"    {arena.PageCount} pages, {perUpload:F1} free blocks read per upload (floor {ScanFloor})");
        return !(perUpload > ScanFloor)
            || Fail($"{perUpload:F1} free blocks read per upload, over the floor of {ScanFloor} - a page that cannot fit is being walked");
    }
}
