using Silk.NET.OpenGL;

namespace Belnozo.Rendering;

/// <summary>
/// The kind of one recorded GL call.
/// </summary>
internal enum ArenaGlCall
{
    /// <summary>BufferStorage, or BufferData as the fallback.</summary>
    CreateBuffer,
    /// <summary>BufferSubData into an existing buffer.</summary>
    WriteWords,
    /// <summary>Binding a page VAO, or unbinding it again.</summary>
    BindVertexArray,
}

/// <summary>
/// One recorded GL call with its target, storage flags, whether buffer
/// storage was used and whether a page's own VAO was bound. The list is
/// read through <see cref="TerrainArena.DebugGlOps"/>.
/// </summary>
internal readonly record struct ArenaGlOp(
    ArenaGlCall Call,
    BufferTargetARB Target,
    BufferStorageMask Flags,
    bool UsedBufferStorage,
    bool OwnVaoBound);

/// <summary>
/// Terrain meshes of many slabs share one vertex buffer, one light buffer
/// and one index buffer per page. Each page tracks its free space in
/// free lists, so a mesh is placed into the first page with room and its
/// words are returned to the page when it is freed.
/// </summary>
/// <remarks>
/// Each page has a single VAO, so drawing consecutive meshes of one page
/// needs no rebinding. Uploads are synchronous BufferSubData calls.
/// </remarks>
public sealed class TerrainArena : IDisposable
{
    public const int VertexWordsPerPage = 1024 * 1024;
    /// <summary>
    /// Index capacity is one and a half times the vertex capacity: 1,048,576 vertex words give
    /// 1,572,864 index words per page.
    /// </summary>
    public const int IndexWordsPerPage = VertexWordsPerPage + VertexWordsPerPage / 2;

    /// <summary>
    /// The storage flags every arena buffer is created with when buffer
    /// storage is available: dynamic storage, so BufferSubData may write it.
    /// </summary>
    internal const BufferStorageMask StorageFlags = BufferStorageMask.DynamicStorageBit;

    readonly GL? _gl;
    readonly bool _keepMirror;
    // Null unless recording was requested — every GL path adds to it
    // behind a null check, so a live arena carries no list to grow.
    readonly List<ArenaGlOp>? _ops;
    // Detected once, at the first page's creation, then fixed for the
    // arena's life.
    bool? _bufferStorage;

    sealed class Page(int vertexCapacity, int indexCapacity, bool keepMirror)
    {
        public uint Vao, Vbo, LightVbo, Ebo;
        public readonly ArenaFreeList Vertices = new(vertexCapacity);
        public readonly ArenaFreeList Indices = new(indexCapacity);
        public readonly uint[]? VertexMirror = keepMirror ? new uint[vertexCapacity] : null;
        public readonly uint[]? LightMirror = keepMirror ? new uint[vertexCapacity] : null;
        public readonly uint[]? IndexMirror = keepMirror ? new uint[indexCapacity] : null;
    }

    readonly List<Page?> _pages = [];
    int _boundPage = -1;

    /// <param name="keepCpuMirror">
    /// Tests only: <see cref="Draw"/> never reads the mirror back.
    /// </param>
    public TerrainArena(GL gl, bool keepCpuMirror = false, bool recordGlOps = false)
    {
        _gl = gl;
        _keepMirror = keepCpuMirror;
        _ops = recordGlOps ? new List<ArenaGlOp>() : null;
    }

    public int PageCount
    {
        get
        {
            int n = 0;
            foreach (var page in _pages)
            {
                if (page is not null)
                {
                    n++;
                }
            }
            return n;
        }
    }

    /// <summary>Bytes in use over live pages.</summary>
    public long BytesUsed
    {
        get
        {
            long used = 0;
            foreach (var page in _pages)
            {
                if (page is not null)
                {
                    // Vertex words are counted as 8 bytes each, matching the two-float stride;
                    // index words as 4 bytes. With 1,000 vertex words and 1,500 index words in
                    // use, that is 8,000 + 6,000 = 14,000 bytes.
                    used += (page.Vertices.Capacity - page.Vertices.TotalFree) * 2L * 4;
                    used += (page.Indices.Capacity - page.Indices.TotalFree) * 4L;
                }
            }
            return used;
        }
    }

    public long BytesCapacity
    {
        get
        {
            long cap = 0;
            foreach (var page in _pages)
            {
                if (page is not null)
                {
                    cap += page.Vertices.Capacity * 2L * 4;
                    cap += page.Indices.Capacity * 4L;
                }
            }
            return cap;
        }
    }

    /// <summary>
    /// <paramref name="vertices"/> carries PackedVertex.v0 (the
    /// quad corner) per vertex; <paramref name="light"/> is PackedVertex.
    /// v3 repacked on the CPU, in its own VBO. The mesh lands in the first
    /// page with room, else a fresh page.
    /// </summary>
    public TerrainMeshHandle Upload(uint[] vertices, uint[] indices, uint[] light)
    {
        if (indices.Length == 0)
        {
            return TerrainMeshHandle.Empty;
        }
        int vCount = vertices.Length;
        int iCount = indices.Length;
        // The first null slot is remembered so a fresh page fills a hole before the list grows,
        // keeping existing handles' page indices valid.
        int reusable = -1;
        for (int i = 0; i < _pages.Count; i++)
        {
            var page = _pages[i];
            if (page is null)
            {
                if (reusable < 0)
                {
                    reusable = i;
                }
                continue;
            }
            // LargestFree is the cheap necessary condition; fragmentation
            // can still refuse, and the next page must try.
            if (page.Vertices.LargestFree < vCount || page.Indices.LargestFree < iCount)
            {
                continue;
            }
            if (!TryReserve(page, vCount, iCount, out int vOffset, out int iOffset))
            {
                continue;
            }
            WriteInto(i, vOffset, iOffset, vertices, indices, light);
            return new TerrainMeshHandle(i, vOffset, vCount, iOffset, iCount);
        }
        var fresh = NewPage(
            vertexCapacity: Math.Max(VertexWordsPerPage, vCount),
            indexCapacity: Math.Max(IndexWordsPerPage, iCount));
        int target;
        if (reusable >= 0)
        {
            target = reusable;
            _pages[reusable] = fresh;
        }
        else
        {
            target = _pages.Count;
            _pages.Add(fresh);
        }
        // A brand-new page has one free span of full capacity, so this reservation only fails if
        // the free list breaks its own rules.
        if (!TryReserve(fresh, vCount, iCount, out int freshVOffset, out int freshIOffset))
        {
            throw new InvalidOperationException("a page freshly sized to fit a mesh must fit it");
        }
        WriteInto(target, freshVOffset, freshIOffset, vertices, indices, light);
        return new TerrainMeshHandle(target, freshVOffset, vCount, freshIOffset, iCount);
    }

    /// <summary>
    /// Returns the mesh's word ranges to their page's free lists. When a
    /// free merges a page's spans back into one, the page is empty and
    /// may be released.
    /// </summary>
    public void Free(TerrainMeshHandle handle)
    {
        if (handle.IsEmpty)
        {
            return;
        }
        // A handle whose page was already deleted is ignored, so freeing after release is a no-op.
        var page = _pages[handle.Page];
        if (page is null)
        {
            return;
        }
        page.Vertices.Free(handle.VertexOffset, handle.VertexCount);
        page.Indices.Free(handle.IndexOffset, handle.IndexCount);
        // Fully coalesced means the free list holds one span covering the page, i.e. nothing is
        // allocated in it.
        if (page.Vertices.FullyCoalesced && page.Indices.FullyCoalesced)
        {
            ReleaseEmptyPage(handle.Page);
        }
    }

    /// <summary>
    /// Deletes the emptied page only when another page is empty as well,
    /// so one empty page stays around for future uploads. The slot is kept
    /// as null and reused by the next fresh page.
    /// </summary>
    void ReleaseEmptyPage(int index)
    {
        // With no other empty page, this one stays as the single spare; two empty pages are never
        // kept at once.
        for (int other = 0; other < _pages.Count; other++)
        {
            if (other == index)
            {
                continue;
            }
            var candidate = _pages[other];
            if (candidate is not null
                && candidate.Vertices.FullyCoalesced && candidate.Indices.FullyCoalesced)
            {
                Delete(index);
                return;
            }
        }
    }

    void Delete(int index)
    {
        var page = _pages[index];
        if (page is null)
        {
            return;
        }
        var gl = _gl;
        if (gl is not null)
        {
            if (page.Vao != 0)
            {
                gl.DeleteVertexArray(page.Vao);
            }
            if (page.Vbo != 0)
            {
                gl.DeleteBuffer(page.Vbo);
            }
            if (page.LightVbo != 0)
            {
                gl.DeleteBuffer(page.LightVbo);
            }
            if (page.Ebo != 0)
            {
                gl.DeleteBuffer(page.Ebo);
            }
        }
        // The slot is nulled rather than removed so page indices inside outstanding handles keep
        // pointing at the same slots.
        _pages[index] = null;
        if (_boundPage == index)
        {
            // A deleted id may be recycled by GL, so the cached binding must not match a later
            // page at this index.
            _boundPage = -1;
        }
    }

    /// <summary>Forget which vao is bound — the next Draw rebinds.</summary>
    public void BeginPass() => _boundPage = -1;

    /// <summary>
    /// One indexed draw per mesh, off its (page, offset, count), with the
    /// mesh's vertex offset as the base vertex. The page's vao is bound
    /// only when it differs from the last one drawn.
    /// </summary>
    public unsafe void Draw(TerrainMeshHandle handle)
    {
        if (handle.IsEmpty || _gl is not { } gl)
        {
            return;
        }
        var page = _pages[handle.Page];
        if (page is null)
        {
            return;
        }
        // The cache is only valid within one pass; other code binding a VAO in between must call
        // BeginPass first.
        if (_boundPage != handle.Page)
        {
            gl.BindVertexArray(page.Vao);
            _boundPage = handle.Page;
        }
        gl.DrawElementsBaseVertex(PrimitiveType.Triangles, (uint)handle.IndexCount,
            DrawElementsType.UnsignedInt, (void*)(handle.IndexOffset * 4L), handle.VertexOffset);
    }

    /// <summary>The test's own probes into the CPU mirror (the keepCpuMirror branch).</summary>
    internal ReadOnlySpan<uint> DebugVertices(TerrainMeshHandle handle) =>
        _pages[handle.Page]!.VertexMirror.AsSpan(handle.VertexOffset, handle.VertexCount);

    internal ReadOnlySpan<uint> DebugLight(TerrainMeshHandle handle) =>
        _pages[handle.Page]!.LightMirror.AsSpan(handle.VertexOffset, handle.VertexCount);

    internal ReadOnlySpan<uint> DebugIndices(TerrainMeshHandle handle) =>
        _pages[handle.Page]!.IndexMirror.AsSpan(handle.IndexOffset, handle.IndexCount);

    /// <summary>
    /// The page slot count, including the null reuse slots.
    /// </summary>
    internal int DebugPageSlots => _pages.Count;

    /// <summary>
    /// Every GL call that was recorded, in issuance order, so two arenas'
    /// sequences can be compared element for element (<see cref="ArenaGlOp"/>).
    /// Empty whenever recording was not enabled.
    /// </summary>
    internal IReadOnlyList<ArenaGlOp> DebugGlOps =>
        _ops ?? (IReadOnlyList<ArenaGlOp>)Array.Empty<ArenaGlOp>();

    /// <summary>Overrides buffer storage detection.</summary>
    internal void DebugAssumeBufferStorage(bool available) => _bufferStorage = available;

    /// <summary>Summed free-list scan steps over live pages
    /// (<see cref="ArenaFreeList.ScanSteps"/>).</summary>
    internal long DebugScanSteps
    {
        get
        {
            long steps = 0;
            foreach (var page in _pages)
            {
                if (page is not null)
                {
                    steps += page.Vertices.ScanSteps + page.Indices.ScanSteps;
                }
            }
            return steps;
        }
    }

    /// <summary>
    /// The free-space accounting of one page: free vertex words, free
    /// index words, and whether the ordered span lists overlap.
    /// Null on a null reuse slot.
    /// </summary>
    internal (long VertexFree, long IndexFree, bool Overlaps)? DebugInvariants(int page)
    {
        var p = _pages[page];
        if (p is null)
        {
            return null;
        }
        return (p.Vertices.TotalFree, p.Indices.TotalFree,
            Overlaps(p.Vertices.DebugRanges) || Overlaps(p.Indices.DebugRanges));
    }

    static bool Overlaps(IReadOnlyList<(int Offset, int Count)> ranges)
    {
        for (int i = 1; i < ranges.Count; i++)
        {
            // Using >= also flags spans that merely touch, since adjacent free spans should have
            // been merged into one.
            if (ranges[i - 1].Offset + ranges[i - 1].Count >= ranges[i].Offset)
            {
                return true;
            }
        }
        return false;
    }

    static bool TryReserve(Page page, int vcount, int icount, out int vOffset, out int iOffset)
    {
        // Vertex words are reserved before index words; on index failure the vertex span is
        // returned so the page's accounting is left unchanged.
        if (!page.Vertices.TryAllocate(vcount, out vOffset))
        {
            iOffset = 0;
            return false;
        }
        if (!page.Indices.TryAllocate(icount, out iOffset))
        {
            // A half-committed reservation would strand vertex words a
            // failed upload can never reference.
            page.Vertices.Free(vOffset, vcount);
            return false;
        }
        return true;
    }

    // All writes go through the copy-write target, so no VAO's element
    // buffer binding is touched.
    void WriteInto(int pageIndex, int vOffset, int iOffset,
        uint[] vertices, uint[] indices, uint[] light)
    {
        var page = _pages[pageIndex]!;
        // Vertex and light words share vOffset, so both buffers stay aligned per vertex.
        WriteWords(BufferTargetARB.CopyWriteBuffer, page.Vbo, vOffset, vertices);
        WriteWords(BufferTargetARB.CopyWriteBuffer, page.LightVbo, vOffset, light);
        WriteWords(BufferTargetARB.CopyWriteBuffer, page.Ebo, iOffset, indices);
        if (page.VertexMirror is { } vertexMirror)
        {
            vertices.CopyTo(vertexMirror, vOffset);
        }
        if (page.LightMirror is { } lightMirror)
        {
            light.CopyTo(lightMirror, vOffset);
        }
        if (page.IndexMirror is { } indexMirror)
        {
            indices.CopyTo(indexMirror, iOffset);
        }
    }

    unsafe void WriteWords(BufferTargetARB target, uint buffer, int wordOffset, uint[] words)
    {
        // The op is recorded before the null-GL and empty checks, so recordings match whether or
        // not a context exists.
        _ops?.Add(new ArenaGlOp(ArenaGlCall.WriteWords, target, default, false, false));
        if (_gl is not { } gl || words.Length == 0)
        {
            return;
        }

        fixed (uint* source = words)
        {
            gl.BindBuffer(target, buffer);
            // The word offset is widened to long before scaling so large offsets do not overflow
            // int before the cast.
            gl.BufferSubData(target, (nint)(wordOffset * 4L),
                (nuint)(words.Length * 4), source);
        }
    }

    Page NewPage(int vertexCapacity, int indexCapacity)
    {
        var page = new Page(vertexCapacity, indexCapacity, _keepMirror);
        // One detection, then fixed for every later page.
        bool bufferStorage = _bufferStorage ??= _gl is { } detect && DetectBufferStorage(detect);
        if (_gl is { } gl)
        {
            page.Vao = gl.GenVertexArray();
        }
        // The page VAO must be bound while the element buffer is created so the VAO captures it;
        // WriteInto later writes through CopyWriteBuffer to leave that binding alone.
        BindPageVao(page.Vao, own: true);
        page.Vbo = CreateBuffer(BufferTargetARB.ArrayBuffer,
            vertexCapacity * sizeof(uint), bufferStorage);
        page.LightVbo = CreateBuffer(BufferTargetARB.ArrayBuffer,
            vertexCapacity * sizeof(uint), bufferStorage);
        if (_gl is { } configure)
        {
            GpuMesh.ConfigureAttributes(configure, page.Vbo, page.LightVbo);
        }
        page.Ebo = CreateBuffer(BufferTargetARB.ElementArrayBuffer,
            indexCapacity * sizeof(uint), bufferStorage);
        // Unbinding protects the page VAO's element buffer from later ElementArrayBuffer binds.
        BindPageVao(0, own: false);
        _boundPage = -1;
        return page;
    }

    void BindPageVao(uint vao, bool own)
    {
        _ops?.Add(new ArenaGlOp(ArenaGlCall.BindVertexArray, default, default, false, own));
        _gl?.BindVertexArray(vao);
    }

    unsafe uint CreateBuffer(BufferTargetARB target, int sizeBytes, bool useBufferStorage)
    {
        var flags = StorageFlags;
        _ops?.Add(new ArenaGlOp(ArenaGlCall.CreateBuffer,
            target,
            useBufferStorage ? flags : default,
            useBufferStorage,
            false));
        if (_gl is not { } gl)
        {
            return 0;
        }

        uint id = gl.GenBuffer();
        gl.BindBuffer(target, id);
        if (useBufferStorage)
        {
            var storageTarget = (int)target == (int)BufferTargetARB.ArrayBuffer
                ? BufferStorageTarget.ArrayBuffer
                : BufferStorageTarget.ElementArrayBuffer;
            // Buffer storage is immutable in size, so pages are never resized; DynamicStorageBit
            // is what allows the BufferSubData writes.
            gl.BufferStorage(storageTarget, (nuint)sizeBytes, null, flags);
        }
        else
        {
            gl.BufferData(target, (nuint)sizeBytes, null, BufferUsageARB.StaticDraw);
        }
        return id;
    }

    static bool DetectBufferStorage(GL gl)
    {
        try
        {
            int count = gl.GetInteger(GetPName.NumExtensions);
            for (uint i = 0; i < count; i++)
                if (gl.GetStringS(StringName.Extensions, i) == "GL_ARB_buffer_storage")
                    return true;
        }
        catch (Exception) { }
        return false;
    }

    public void Dispose()
    {
        for (int i = 0; i < _pages.Count; i++)
        {
            // Delete skips null slots, so released pages are not deleted twice.
            Delete(i);
        }
        _pages.Clear();
    }
}
