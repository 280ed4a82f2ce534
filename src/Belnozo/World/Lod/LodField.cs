using System.Collections.Concurrent;
using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World.Lod;

/// <summary>
/// The far country's tiles round the eye: which tiles each band holds, their builds on the LOD
/// workers, and which chunk column each tile draws. Every band holds the whole disc out to its own
/// outer edge, so a coarser tile stands in wherever a finer one is not uploaded yet; the draw gives
/// each column to the finest servable tile that holds it. Tiles are kept past their band's edge by
/// a margin, so crossing an edge back and forth builds nothing again, and freed once well past it.
/// </summary>
public sealed class LodField : IDisposable
{
    // Where each band ends, as a multiple of the detail dial (2D, 4D, 8D, 16D); the last band
    // always reaches the horizon.
    private static readonly (LodLevel Level, int Stride, int Outer)[] Ladder =
    [
        (LodLevel.L1, 2, 2),
        (LodLevel.L2, 4, 4),
        (LodLevel.L3, 8, 8),
        (LodLevel.L4, 16, 16),
        (LodLevel.L5, 32, int.MaxValue),
    ];

    // What a coarse tile gains in priority once it is inside its own band, as a share of the band's inner edge.
    private const double OwnBandBonus = 0.625;

    // Full builds wait behind every quick build of the same distance by this much.
    private const double FullBuildLag = 1000.0;

    // A land-only tile's quick build is its only build: it is tried this many times before the tile gives up with nothing to draw.
    private const int MaxQuickBuildFailuresLandOnly = 3;

    private readonly ILodTileSource _source;
    private readonly LodWorkers _workers;
    private readonly ConcurrentDictionary<LodTileKey, LodTileEntry> _tiles = new();

    private IReadOnlyList<LodBand> _bands = [];
    private (int Detail, int Horizon) _banded = (-1, -1);
    private (int X, int Z)? _eyeChunk;
    private int _horizon;
    private TerrainGenerator? _generator;
    private BlockOverrides _overrides = new();
    private bool _drawDirty;
    private int _buildsQueued;
    private double _now;
    private float _crossfade;
    private bool _disposed;
    /// <summary>Cancelled at Dispose, so a build still waiting for the rivers lets go.</summary>
    private readonly CancellationTokenSource _closing = new();

    public LodField(ILodTileSource source, int? workerCount = null)
    {
        _source = source;
        _workers = new LodWorkers(workerCount);
    }

    /// <summary>Every tile held, selected or kept, by key.</summary>
    public IReadOnlyDictionary<LodTileKey, LodTileEntry> Tiles => _tiles;

    /// <summary>How many builds have been queued in all.</summary>
    public int BuildsQueued => Volatile.Read(ref _buildsQueued);

    /// <summary>How many worker threads build the tiles.</summary>
    public int ThreadCount => _workers.ThreadCount;

    /// <summary>The most builds that may run at once, on top of the pool's own cap (a staged scene keeps to one).</summary>
    public int WorkerLimit { get => _workers.Limit; set => _workers.Limit = value; }

    // ------------------------------------------------------------------ the bands

    /// <summary>
    /// The bands between the detail dial <paramref name="detail"/> and the horizon
    /// <paramref name="horizon"/>, in chunks: each level from where the last ends to its own
    /// stop, the last always reaching the horizon; none at all when the horizon is no farther
    /// than the detail.
    /// </summary>
    public static IReadOnlyList<LodBand> BandsFor(int detail, int horizon)
    {
        var bands = new List<LodBand>();
        if (horizon <= detail) return bands;
        int inner = detail;
        foreach (var (level, stride, stop) in Ladder)
        {
            int outer = (int)Math.Min(horizon, (long)detail * stop);
            if (outer <= inner) continue;
            // A tile is 32 cells of stride blocks, so it spans stride chunks a side.
            bands.Add(new LodBand { Level = level, Stride = stride, TileChunks = stride, InnerChunks = inner, OuterChunks = outer });
            inner = outer;
            if (outer >= horizon) break;
        }
        return bands;
    }

    /// <summary>The distance in chunks from the eye's chunk to a column's.</summary>
    public static double DistanceForTest(ChunkPos eye, int columnX, int columnZ) => Distance(eye.X, eye.Z, columnX, columnZ);

    private static double Distance(int eyeX, int eyeZ, int columnX, int columnZ)
    {
        double dx = columnX - eyeX, dz = columnZ - eyeZ;
        return Math.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// A tile's build priority, lower first: an L1 tile's distance; a coarser tile inside its own
    /// band gets a bonus off its distance, and one short of its band is a stand-in pinned to the
    /// band's inner edge. A moving eye pulls the tiles ahead of it forward.
    /// </summary>
    public static double BuildPriorityForTest(LodLevel level, double distance, int innerChunks,
        double towardX, double towardZ, double forwardX, double forwardZ, double speed) =>
        BuildPriority(level, distance, innerChunks, towardX, towardZ, forwardX, forwardZ, speed);

    private static double BuildPriority(LodLevel level, double distance, int innerChunks,
        double towardX, double towardZ, double forwardX, double forwardZ, double speed)
    {
        double priority;
        if (level == LodLevel.L1) priority = distance;
        else if (distance < innerChunks) priority = innerChunks;
        else priority = distance - innerChunks * OwnBandBonus;
        // Ahead of a moving eye a tile is wanted sooner, by up to its whole distance.
        double length = Math.Sqrt(towardX * towardX + towardZ * towardZ);
        if (speed > 0 && length > 0)
        {
            double ahead = (towardX * forwardX + towardZ * forwardZ) / length;
            priority -= Math.Max(0, ahead) * Math.Min(speed, 1.0) * priority * 0.5;
        }
        return priority;
    }

    // ------------------------------------------------------------------ the frame

    /// <summary>
    /// Selects the tiles round the eye for the bands between the detail dial and the horizon,
    /// queues the builds the new ones need, frees those long out of reach, and settles what each
    /// tile draws.
    /// </summary>
    public void Update(TerrainGenerator generator, VoxelWorld world, Vector3 eye, int detailChunks, int horizonChunks, double now, float crossfadeSeconds)
    {
        if (_disposed) return;
        _generator = generator;
        _overrides = world.Overrides;
        _now = now;
        _crossfade = crossfadeSeconds;
        if (_banded != (detailChunks, horizonChunks))
        {
            _bands = BandsFor(detailChunks, horizonChunks);
            _banded = (detailChunks, horizonChunks);
            _horizon = horizonChunks;
            _eyeChunk = null;
        }
        var chunk = VoxelWorld.WorldToChunk(eye);
        if (_eyeChunk != (chunk.X, chunk.Z))
        {
            var moved = _eyeChunk;
            _eyeChunk = (chunk.X, chunk.Z);
            Select(chunk.X, chunk.Z, moved);
            _drawDirty = true;
        }
        _workers.SetNearRingFull(_tiles.Values.All(e => !e.Selected || e.Band.Level != LodLevel.L1 || e.Status is LodTileStatus.ReadyToUpload or LodTileStatus.Uploaded));
        ResolveIfDirty();
    }

    private void Select(int eyeX, int eyeZ, (int X, int Z)? from)
    {
        var wanted = new HashSet<LodTileKey>();
        foreach (var band in _bands)
        {
            int reach = band.OuterChunks + band.MarginChunks, per = band.TileChunks;
            int tileLow = FloorDiv(eyeX - reach, per), tileHigh = FloorDiv(eyeX + reach, per);
            int tileLowZ = FloorDiv(eyeZ - reach, per), tileHighZ = FloorDiv(eyeZ + reach, per);
            for (int tz = tileLowZ; tz <= tileHighZ; tz++)
            {
                for (int tx = tileLow; tx <= tileHigh; tx++)
                {
                    double near = NearestDistance(eyeX, eyeZ, tx, tz, per);
                    if (near >= band.OuterChunks) continue;
                    var key = new LodTileKey(band.Level, tx, tz);
                    wanted.Add(key);
                    if (!_tiles.TryGetValue(key, out var entry))
                    {
                        entry = new LodTileEntry { Key = key, Band = band, Status = LodTileStatus.Queued };
                        _tiles[key] = entry;
                        entry.Selected = true;
                        double priority = BuildPriority(band.Level, near, band.InnerChunks,
                            tx * per - eyeX, tz * per - eyeZ,
                            from is var (fx, fz) ? eyeX - fx : 0, from is var (gx, gz) ? eyeZ - gz : 0, from is null ? 0 : 1);
                        EnqueueQuickBuild(entry, priority);
                        // The land-only bands are drawn from the bare land alone: the quick build is the whole of it.
                        if (!band.LandOnly) EnqueueBuild(entry, priority + FullBuildLag);
                    }
                    else
                    {
                        entry.Selected = true;
                    }
                }
            }
        }
        // Tiles out of their band are kept while near, so an edge crossed back builds nothing;
        // those far past it, or of a band no longer held, are freed.
        foreach (var (key, entry) in _tiles)
        {
            if (wanted.Contains(key)) continue;
            entry.Selected = false;
            var band = _bands.FirstOrDefault(b => b.Level == key.Level);
            if (band is null || NearestDistance(eyeX, eyeZ, key.TileX, key.TileZ, band.TileChunks) >= band.OuterChunks + band.MarginChunks * 2)
            {
                entry.Evicted = true;
                _tiles.TryRemove(key, out _);
            }
        }
    }

    // The nearest column to the eye of a tile per chunks a side, in chunks.
    private static double NearestDistance(int eyeX, int eyeZ, int tileX, int tileZ, int per)
    {
        int x0 = tileX * per, z0 = tileZ * per;
        int nx = Math.Clamp(eyeX, x0, x0 + per - 1), nz = Math.Clamp(eyeZ, z0, z0 + per - 1);
        return Distance(eyeX, eyeZ, nx, nz);
    }

    private static int FloorDiv(int a, int b) => (int)Math.Floor(a / (double)b);

    // ------------------------------------------------------------------ builds

    /// <summary>A cheap first mesh for a new tile, so land shows before the full build lands.</summary>
    private void EnqueueQuickBuild(LodTileEntry entry, double priority)
    {
        Interlocked.Increment(ref _buildsQueued);
        _workers.Enqueue(() => BuildTile(entry, quick: true), priority, () => !entry.Evicted && !entry.FullArrived);
    }

    /// <summary>Queues a tile's full build; a tile freed before a worker reaches it is skipped.</summary>
    public void EnqueueBuild(LodTileEntry entry, double priority)
    {
        entry.Status = LodTileStatus.Queued;
        Interlocked.Increment(ref _buildsQueued);
        _workers.Enqueue(() => BuildTile(entry, quick: false), priority, () => !entry.Evicted);
    }

    private void BuildTile(LodTileEntry entry, bool quick)
    {
        var generator = _generator;
        if (generator is null) return;
        try { _source.WhenReadyToBuild().Wait(_closing.Token); }
        catch (OperationCanceledException) { return; }
        if (_disposed) return;
        if (!quick || entry.Band.LandOnly) entry.Status = LodTileStatus.Building;
        LodTileMesh mesh;
        try
        {
            mesh = quick
                ? _source.BuildQuick(generator, entry.Key, entry.Band, _overrides)
                : _source.Build(generator, entry.Key, entry.Band, _overrides);
            if (quick) entry.QuickBuildFailures = 0;
            else entry.BuildFailures = 0;
        }
        catch (Exception error)
        {
            if (quick) entry.QuickBuildFailures++;
            else entry.BuildFailures++;
            Console.Error.WriteLine($"Belnozo: LOD tile {entry.Key} failed to build: {error.Message}");
            if (quick && entry.Band.LandOnly)
            {
                // A land-only tile has no full build behind it: it tries again, and past the limit
                // gives up to ReadyToUpload with no mesh, an honest hole.
                if (entry.QuickBuildFailures < MaxQuickBuildFailuresLandOnly) { EnqueueQuickBuild(entry, entry.BuildPriority); return; }
                using (entry.BuildLock.EnterScope())
                {
                    if (entry.Evicted) return;
                    entry.PendingMesh = null;
                    entry.Status = LodTileStatus.ReadyToUpload;
                }
                return;
            }
            // A failed tile publishes nothing to draw, so it is not left Building for ever.
            mesh = new LodTileMesh();
        }
        using (entry.BuildLock.EnterScope())
        {
            if (entry.Evicted) return;
            // A quick mesh never replaces a full one that has arrived.
            if (quick && entry.FullArrived) return;
            if (!quick) entry.FullArrived = true;
            entry.PendingMesh = mesh;
            entry.PendingIsQuick = quick;
            entry.Status = LodTileStatus.ReadyToUpload;
        }
    }

    /// <summary>An edit at a block column: every tile over it builds again.</summary>
    public void MarkDirty(int x, int z) => InvalidateArea(new RectI(x, z, x, z));

    /// <summary>Every tile over an area builds again, selected or kept.</summary>
    public void InvalidateArea(RectI area)
    {
        foreach (var entry in _tiles.Values)
        {
            int span = entry.Band.TileChunks * 32;
            int x0 = entry.Key.TileX * span, z0 = entry.Key.TileZ * span;
            if (area.MaxX < x0 || area.MinX >= x0 + span || area.MaxZ < z0 || area.MinZ >= z0 + span) continue;
            entry.NeedsRebuild = true;
            using (entry.BuildLock.EnterScope()) entry.FullArrived = false;
            double near = _eyeChunk is var (ex, ez) ? NearestDistance(ex, ez, entry.Key.TileX, entry.Key.TileZ, entry.Band.TileChunks) : 0;
            if (!entry.Band.LandOnly) { EnqueueBuild(entry, near); continue; }
            entry.Status = LodTileStatus.Queued;
            EnqueueQuickBuild(entry, near);
        }
    }

    // ------------------------------------------------------------------ the draw

    /// <summary>Something changed what the tiles draw: settle it again before the next draw.</summary>
    public void InvalidateDraw() => _drawDirty = true;

    /// <summary>As <see cref="InvalidateDraw"/>, from inside a frame's upload loop.</summary>
    public void InvalidateDrawSoon() => _drawDirty = true;

    /// <summary>Settles what each tile draws, when something changed it.</summary>
    public void ResolveIfDirty()
    {
        if (!_drawDirty) return;
        _drawDirty = false;
        ResolveDraw();
    }

    /// <summary>Settles what each tile draws now, whatever changed.</summary>
    public void ResolveDrawForTest() => ResolveDraw();

    /// <summary>The clock and crossfade the draw is settled against.</summary>
    public void SetClockForTest(double now, float crossfadeSeconds)
    {
        _now = now;
        _crossfade = crossfadeSeconds;
    }

    // A tile that can be drawn: it has a mesh on the card.
    private static bool Servable(LodTileEntry entry) => entry.Gpu is not null;

    /// <summary>
    /// Gives each chunk column within the horizon to the finest selected tile that can draw it -
    /// its own band's, or a coarser stand-in while the finer one is not up - and records, per tile,
    /// which of its columns it draws and which finer tile (still fading in) a column is handing to.
    /// </summary>
    private void ResolveDraw()
    {
        var owner = new Dictionary<(int, int), LodTileEntry>();
        foreach (var entry in _tiles.Values)
        {
            int slots = entry.Band.TileChunks * entry.Band.TileChunks;
            if (entry.GroupDraw.Length != slots) entry.GroupDraw = new byte[slots];
            else Array.Clear(entry.GroupDraw);
            if (entry.GroupOwner.Length != slots) entry.GroupOwner = new LodTileEntry[slots];
            else Array.Clear(entry.GroupOwner);
            entry.DrawsAnything = false;
        }
        if (_eyeChunk is not var (eyeX, eyeZ)) return;
        // Finest band first, so a column goes to the finest tile that can serve it.
        foreach (var band in _bands)
        {
            foreach (var entry in _tiles.Values)
            {
                if (entry.Key.Level != band.Level || !entry.Selected || !Servable(entry)) continue;
                int per = entry.Band.TileChunks;
                for (int z = 0; z < per; z++)
                {
                    for (int x = 0; x < per; x++)
                    {
                        int cx = entry.Key.TileX * per + x, cz = entry.Key.TileZ * per + z;
                        double distance = Distance(eyeX, eyeZ, cx, cz);
                        if (distance >= _horizon || distance >= band.OuterChunks) continue;
                        if (!owner.TryAdd((cx, cz), entry)) continue;
                        // Inside the band's inner ring the column is a finer band's, so this tile stands in for it.
                        entry.GroupDraw[x + z * per] = distance >= band.InnerChunks ? LodRenderer.DrawOwn : LodRenderer.DrawStandIn;
                        entry.DrawsAnything = true;
                    }
                }
            }
        }
        // A coarse tile whose column was just taken by a finer one still fading in hands it over
        // through the crossfade: the finer tile is recorded as the column's owner.
        foreach (var entry in _tiles.Values)
        {
            if (!entry.Selected || !Servable(entry)) continue;
            int per = entry.Band.TileChunks;
            for (int z = 0; z < per; z++)
            {
                for (int x = 0; x < per; x++)
                {
                    int slot = x + z * per;
                    if (entry.GroupDraw[slot] != 0) continue;
                    int cx = entry.Key.TileX * per + x, cz = entry.Key.TileZ * per + z;
                    if (!owner.TryGetValue((cx, cz), out var taker) || ReferenceEquals(taker, entry)) continue;
                    if (taker.Band.Level >= entry.Band.Level || !Fading(taker)) continue;
                    entry.GroupDraw[slot] = LodRenderer.DrawStandIn;
                    entry.GroupOwner[slot] = taker;
                    entry.DrawsAnything = true;
                }
            }
        }
        foreach (var entry in _tiles.Values)
            if (entry.DrawsAnything) entry.NeedsRebuild = false;
    }

    // Whether a tile is still inside its fade-in.
    private bool Fading(LodTileEntry entry) =>
        _crossfade > 0f && !double.IsNaN(entry.ReadySinceTime) && _now - entry.ReadySinceTime < _crossfade;

    /// <summary>
    /// Over the disc out to <paramref name="horizon"/> round <paramref name="eye"/>, the columns the
    /// detail ring has not drawn that no tile draws, and those two tiles draw (a handover still in
    /// its fade draws both sides on purpose, and is not counted).
    /// </summary>
    public (int Undrawn, int Doubled) CountUndrawnColumns(VoxelWorld world, ChunkPos eye, int horizon)
    {
        var b = CountUndrawnColumnsByBand(world, eye, horizon);
        return (b.Total, b.Doubled);
    }

    /// <summary>The same count, each hole put to the band it falls in: under the detail dial, or L1 to L5.</summary>
    public UndrawnBreakdown CountUndrawnColumnsByBand(VoxelWorld world, ChunkPos eye, int horizon)
    {
        var drawn = new Dictionary<(int, int), int>();
        foreach (var entry in _tiles.Values)
        {
            if (!entry.DrawsAnything || entry.Gpu is null || entry.GroupDraw.Length == 0) continue;
            int per = entry.Band.TileChunks;
            for (int z = 0; z < per; z++)
                for (int x = 0; x < per; x++)
                {
                    int slot = x + z * per;
                    if (entry.GroupDraw[slot] == 0) continue;
                    // A column handing over inside its fade is drawn twice on purpose; once it is
                    // past the fade the stand-in counts as a second draw.
                    if (entry.GroupOwner.Length > slot && entry.GroupOwner[slot] is { } taker && Fading(taker)) continue;
                    var column = (entry.Key.TileX * per + x, entry.Key.TileZ * per + z);
                    drawn[column] = drawn.GetValueOrDefault(column) + 1;
                }
        }
        int underD = 0, doubled = 0;
        var byBand = new int[5];
        int detail = _bands.Count > 0 ? _bands[0].InnerChunks : horizon;
        for (int cz = eye.Z - horizon; cz <= eye.Z + horizon; cz++)
        {
            for (int cx = eye.X - horizon; cx <= eye.X + horizon; cx++)
            {
                double distance = Distance(eye.X, eye.Z, cx, cz);
                if (distance >= horizon || world.IsColumnDetailReady(cx, cz)) continue;
                int times = drawn.GetValueOrDefault((cx, cz));
                if (times > 1) doubled++;
                if (times != 0) continue;
                if (distance < detail) { underD++; continue; }
                var band = _bands.FirstOrDefault(b => distance >= b.InnerChunks && distance < b.OuterChunks);
                byBand[band is null ? 4 : (int)band.Level]++;
            }
        }
        return new UndrawnBreakdown(underD, byBand[0], byBand[1], byBand[2], doubled, byBand[3], byBand[4]);
    }

    /// <summary>
    /// A self-check of the held tiles against the bands: each tile's band is the one its level
    /// names, and no column is drawn by two tiles outside a handover. Null when all agree.
    /// The draw is resolved afresh first, against each tile's readiness as it stands now.
    /// </summary>
    public string? BlockWalkDisagreement()
    {
        ResolveDraw();
        var seen = new HashSet<(int, int)>();
        foreach (var entry in _tiles.Values)
        {
            if (entry.Band.Level != entry.Key.Level) return $"{entry.Key} is held in a {entry.Band.Level} band";
            if (entry.Band.TileChunks != entry.Band.Stride) return $"{entry.Key} spans {entry.Band.TileChunks} chunks, not its stride {entry.Band.Stride}";
            if (!entry.DrawsAnything) continue;
            int per = entry.Band.TileChunks;
            for (int z = 0; z < per; z++)
                for (int x = 0; x < per; x++)
                {
                    int slot = x + z * per;
                    if (slot >= entry.GroupDraw.Length || entry.GroupDraw[slot] == 0) continue;
                    if (entry.GroupOwner.Length > slot && entry.GroupOwner[slot] is not null) continue;
                    if (!seen.Add((entry.Key.TileX * per + x, entry.Key.TileZ * per + z)))
                        return $"column {entry.Key.TileX * per + x},{entry.Key.TileZ * per + z} is drawn by two tiles";
                }
        }
        return null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _closing.Cancel();
        foreach (var entry in _tiles.Values) entry.Evicted = true;
        _tiles.Clear();
        _workers.Dispose();
    }
}
