namespace Belnozo.World.Lod;

public interface ILodTileSource
{
    /// <summary>
    /// Returns the tile's far mesh as a set of vertical windows; a source may serve it from a cache
    /// instead of re-running the pipeline.
    /// </summary>
    LodTileMesh Build(TerrainGenerator generator, LodTileKey key, LodBand band, BlockOverrides overrides);
    /// <summary>
    /// A cheaper counterpart to Build for the same tile, band and overrides.
    /// </summary>
    LodTileMesh BuildQuick(TerrainGenerator generator, LodTileKey key, LodBand band, BlockOverrides overrides);

    /// whether <see cref="Build"/> would return a cached mesh without re-running the pipeline.
    bool HasCached(LodTileKey key, LodBand band, BlockOverrides overrides) => false;

    /// the async cache hydration has drained - no-op for sources with no off-thread hydrator.
    System.Threading.Tasks.Task WhenReadyToBuild() => System.Threading.Tasks.Task.CompletedTask;
}
