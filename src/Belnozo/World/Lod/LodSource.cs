using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Belnozo.World.Features;

namespace Belnozo.World.Lod;

// The tile-source cache: consumers ask `GetOrBuild(stride, tileOrigin,
// overrides)` instead of rebuilding per frame. The same tile-region at the
// same stride is the same object until an edit lands under it.
// `tileBudget` sizes the LRU: one slot per cached (stride, tileOrigin)
// pair, oldest trimmed first.
public sealed class LodSource : ILodTileSource
{
    public const int DefaultTileBudget = 4096;

    readonly TerrainGenerator _generator;
    long _clock;
    /// <summary>
    /// LastUse holds values of _clock, which only grows, so a smaller LastUse means an older access
    /// and eviction order follows it.
    /// </summary>
    readonly Dictionary<(int Stride, int TileOriginX, int TileOriginZ), (LodTile Tile, long LastUse)> _tiles = new();
    readonly Lock _gate = new();
    readonly LodTreeTemplates _templates = new();

    public LodSource(TerrainGenerator generator, int tileBudget = DefaultTileBudget)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(tileBudget, 1);
        _generator = generator;
        TileBudget = tileBudget;
    }

    public TerrainGenerator Generator => _generator;
    public int TileBudget { get; }

    public LodTile GetOrBuild(int stride, int tileOriginX, int tileOriginZ,
        BlockOverrides? overrides = null)
    {
        var key = (stride, tileOriginX, tileOriginZ);
        // The build below runs outside the lock so slow generation never blocks readers of other
        // keys; two threads may therefore build the same key at once.
        lock (_gate)
        {
            if (_tiles.TryGetValue(key, out var cached))
            {
                _tiles[key] = (cached.Tile, ++_clock);
                return cached.Tile;
            }
        }
        // Overrides passed here shape the tile, but the cache key ignores them, so the result is
        // stored under the plain (stride, origin) key.
        var tile = LodTileBuilder.Build(_generator, stride, tileOriginX, tileOriginZ,
            overrides: overrides, templates: _templates, fastTrees: false);
        Interlocked.Increment(ref _debugRealBuildCount);
        lock (_gate)
        {
            // Concurrent race (two threads built the same key): first wins;
            // the duplicate is discarded to keep the cache identity.
            if (_tiles.TryGetValue(key, out var existing))
            {
                _tiles[key] = (existing.Tile, ++_clock);
                return existing.Tile;
            }
            _tiles[key] = (tile, ++_clock);
            TrimToBudget();
            return tile;
        }
    }

    // Count of real tile builds (cache misses) — never decremented.
    internal int DebugRealBuildCount => _debugRealBuildCount;
    int _debugRealBuildCount;

    public LodTileMesh Build(TerrainGenerator generator, LodTileKey key, LodBand band, BlockOverrides overrides)
    {
        // Tile origin in blocks: with TileChunks 4, TileX 3 gives 3 * 4 * 32 = 384.
        int originX = key.TileX * band.TileChunks * 32;
        int originZ = key.TileZ * band.TileChunks * 32;
        // An edit under or just beside the tile skips the cache lookup and forces a fresh build
        // that then replaces the cached entry.
        var tile = (overrides != null && HasEditsOver(overrides, band.Stride, originX, originZ))
            ? RebuildWithOverrides(band.Stride, originX, originZ, overrides)
            : GetOrBuild(band.Stride, originX, originZ);
        return ToRenderMesh(tile);
    }

    public LodTileMesh BuildQuick(TerrainGenerator generator, LodTileKey key, LodBand band, BlockOverrides overrides)
    {
        int originX = key.TileX * band.TileChunks * 32;
        int originZ = key.TileZ * band.TileChunks * 32;
        return ToRenderMesh(LodTileBuilder.BuildQuick(_generator, band.Stride, originX, originZ, overrides));
    }

    public Task WhenReadyToBuild() => _generator.PrepareRivers();

    static bool HasEditsOver(BlockOverrides overrides, int stride, int originX, int originZ)
    {
        // A tile spans 32 cells of stride blocks each, so stride 4 covers 128 blocks per side; the
        // one-stride border matches the tile's edge ring.
        int side = 32 * stride;
        return overrides.AnyInRect(RectI.FromSize(originX, originZ, side, side).Expanded(stride));
    }

    // Cheap probe, no build: is this tile already cached (base or rebuilt)?
    public bool HasCached(LodTileKey key, LodBand band, BlockOverrides overrides)
    {
        int originX = key.TileX * band.TileChunks * 32;
        int originZ = key.TileZ * band.TileChunks * 32;
        // Edited tiles report not cached because Build would rebuild them regardless.
        if (overrides != null && HasEditsOver(overrides, band.Stride, originX, originZ))
        {
            return false;
        }
        lock (_gate)
        {
            return _tiles.ContainsKey((band.Stride, originX, originZ));
        }
    }

    LodTile RebuildWithOverrides(int stride, int tileOriginX, int tileOriginZ, BlockOverrides overrides)
    {
        var tile = LodTileBuilder.Build(_generator, stride, tileOriginX, tileOriginZ, overrides: overrides, templates: _templates, fastTrees: false);
        Interlocked.Increment(ref _debugRealBuildCount);
        lock (_gate)
        {
            // Overwrites any cached tile for this key unconditionally, so the edited result
            // replaces the unedited one.
            _tiles[(stride, tileOriginX, tileOriginZ)] = (tile, ++_clock);
            TrimToBudget();
        }
        return tile;
    }

    internal static LodTileMesh ToRenderMesh(LodTile tile)
    {
        var windows = new LodTileWindowMesh[tile.Windows.Count];
        int minY = int.MaxValue, maxY = int.MinValue;
        for (int i = 0; i < tile.Windows.Count; i++)
        {
            var window = tile.Windows[i];
            var mesh = window.Mesh;
            windows[i] = new LodTileWindowMesh
            {
                GroundVertices = mesh.OpaqueVertices,
                GroundLight = mesh.OpaqueLight,
                GroundIndices = mesh.OpaqueIndices,
                GroundGroups = mesh.OpaqueGroups,
                WaterVertices = mesh.WaterVertices,
                WaterLight = mesh.WaterLight,
                WaterIndices = mesh.WaterIndices,
                WaterGroups = mesh.WaterGroups,
                OriginY = window.BaseCellY * tile.Stride,
            };
            // World Y range in blocks: window base 10, SizeY 8, stride 2 gives 20 to 36; the tile
            // range is the union over its windows.
            int winMinY = window.BaseCellY * tile.Stride;
            int winMaxY = (window.BaseCellY + window.SizeY) * tile.Stride;
            if (winMinY < minY) minY = winMinY;
            if (winMaxY > maxY) maxY = winMaxY;
        }
        // With no windows the loop leaves int.MaxValue and int.MinValue, so the range collapses to
        // 0..0.
        if (windows.Length == 0) { minY = 0; maxY = 0; }
        return new LodTileMesh
        {
            Windows = windows,
            OriginX = tile.TileOriginX,
            OriginZ = tile.TileOriginZ,
            MinWorldY = minY,
            MaxWorldY = maxY,
        };
    }

    void TrimToBudget()
    {
        if (_tiles.Count <= TileBudget)
        {
            return;
        }
        // Trims one eighth of the budget below the limit so the sort does not rerun on every
        // insert: budget 4096 with 4097 entries drops 1 + 512 = 513.
        int drop = (_tiles.Count - TileBudget) + TileBudget / 8; // trim a bit below
        // The keys are copied to a list before removal because the dictionary cannot change while
        // it is being enumerated.
        foreach (var evict in _tiles.OrderBy(e => e.Value.LastUse).Take(drop).Select(e => e.Key).ToList())
        {
            _tiles.Remove(evict);
        }
    }

    public int CachedTileCount
    {
        get
        {
            lock (_gate) return _tiles.Count;
        }
    }

    public void Clear()
    {
        lock (_gate) _tiles.Clear();
    }

    // Editor invalidation: the caller feeds every placement's block rect
    // through here; tiles whose strided footprint overlaps it are evicted
    // so they are rebuilt instead of serving a stale tile.
    public int Forget(RectI area)
    {
        lock (_gate)
        {
            // Keys are collected first so removal does not change the dictionary during
            // enumeration; the return value counts evicted tiles.
            var stale = _tiles.Keys.Where(k =>
            {
                int side = 32 * k.Stride;
                // The tile's footprint plus a one-stride border ring, so an
                // edit just past the tile edge still evicts it.
                var footprint = RectI.FromSize(k.TileOriginX, k.TileOriginZ, side, side).Expanded(k.Stride);
                return footprint.Overlaps(area);
            }).ToList();
            foreach (var key in stale) _tiles.Remove(key);
            return stale.Count;
        }
    }
}
