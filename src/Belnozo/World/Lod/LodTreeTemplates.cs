/*
 * Turns a biome's tree settings into coarse cell shapes for LOD tiles and caches each result. Get
 * keys the cache on shape, blocks, height range, stride and size bucket. On a miss it goes through
 * GetOrAdd, whose factory may run on racing threads though only one result is kept. Build picks a
 * height from the bucket, converts it to cells and splits them into trunk and canopy with
 * per-shape radii.
 */
using System.Collections.Concurrent;

namespace Belnozo.World.Lod;

/// A tree as cells, trunk at the bottom.
public sealed class LodTreeTemplate
{
    public required int TrunkCells;
    public required int CanopyCells;

    /// one entry per canopy cell, bottom first.
    public required int[] CanopyRadiusPerCell;

    public required BlockType TrunkBlock;
    public required BlockType CanopyBlock;
}

/// LOD tree shapes, one per (shape, blocks, height range, stride, size bucket) - cached, so each is evaluated once.
public sealed class LodTreeTemplates
{
    public const int Buckets = 4;

    /// <summary>
    /// Splits a roll into equal bands: 0.6 gives (int)2.4 = 2, while 1.0 gives 4 and is clamped to
    /// 3, and negatives clamp to 0.
    /// </summary>
    public static int BucketOf(float sizeRoll) => Math.Clamp((int)(sizeRoll * Buckets), 0, Buckets - 1);

    private readonly ConcurrentDictionary<(TreeShape Shape, BlockType Trunk, BlockType Leaves, float MinHeight,
            float MaxHeight, int Stride, int Bucket), LodTreeTemplate>
        _cache = new();

    public LodTreeTemplate Get(in BiomeInfo info, int stride, int bucket)
    {
        // The key holds the shape, blocks and height range, so two biomes share a template only
        // when all of these match.
        var key = (info.Shape, info.Trunk, info.Leaves, info.MinTreeHeight, info.MaxTreeHeight, stride, bucket);
        if (_cache.TryGetValue(key, out var hit))
        {
            return hit;
        }
        // An in parameter can't be captured by a lambda, so the struct is copied into a local the
        // factory can use.
        var infoCopy = info;
        return _cache.GetOrAdd(key, _ => Build(infoCopy, stride, bucket));
    }

    private static LodTreeTemplate Build(BiomeInfo info, int stride, int bucket)
    {
        // Uses the middle of each bucket's slice of the range: with heights 4..12 and bucket 1, t
        // = 1.5/4 = 0.375, giving 7 m.
        var heightM = float.Lerp(info.MinTreeHeight, info.MaxTreeHeight, (bucket + 0.5f) / Buckets);
        // Two cells per metre divided by stride: 7 m at stride 3 is 14/3 = 4.67, rounded to 5
        // cells, and never fewer than 1.
        var totalCells = Math.Max(1, (int)MathF.Round(heightM * 2f / stride));

        switch (info.Shape)
        {
            case TreeShape.Cactus:
                return new LodTreeTemplate
                {
                    TrunkCells = totalCells,
                    CanopyCells = 0,
                    CanopyRadiusPerCell = [],
                    TrunkBlock = info.Trunk,
                    CanopyBlock = info.Trunk,
                };

            case TreeShape.Spire:
            {
                var trunk = Math.Max(1, totalCells / 5);
                var canopy = Math.Max(1, totalCells - trunk);
                // The zero-filled array gives every canopy cell radius 0, a single column.
                return new LodTreeTemplate
                {
                    TrunkCells = trunk,
                    CanopyCells = canopy,
                    CanopyRadiusPerCell = new int[canopy],
                    TrunkBlock = info.Trunk,
                    CanopyBlock = info.Leaves,
                };
            }

            case TreeShape.Cap:
            {
                var trunk = Math.Max(1, totalCells - 1);
                // A fixed radius of round(8.4) = 8 voxels, not scaled by stride or bucket.
                var radius = RadiusVoxels(4.2f);
                return new LodTreeTemplate
                {
                    TrunkCells = trunk,
                    CanopyCells = 1,
                    CanopyRadiusPerCell = [radius],
                    TrunkBlock = info.Trunk,
                    CanopyBlock = info.Leaves,
                };
            }

            case TreeShape.Pine:
            {
                var trunk = Math.Max(1, totalCells / 5);
                var canopy = Math.Max(1, totalCells - trunk);
                var baseRadius = RadiusVoxels(3.2f);
                var radii = new int[canopy];
                for (var i = 0; i < canopy; i++)
                {
                    // Tapers linearly upward: with baseRadius round(6.4) = 6 and 6 canopy cells,
                    // cells 0, 3 and 5 get 6, 3 and 1.
                    radii[i] = Math.Max(0, (int)MathF.Round(baseRadius * (1f - (float)i / canopy)));
                }
                return new LodTreeTemplate
                {
                    TrunkCells = trunk,
                    CanopyCells = canopy,
                    CanopyRadiusPerCell = radii,
                    TrunkBlock = info.Trunk,
                    CanopyBlock = info.Leaves,
                };
            }

            default: // every other shape
            {
                var trunk = Math.Max(1, totalCells / 2);
                var canopy = Math.Max(1, totalCells - trunk);
                var baseRadius = RadiusVoxels(3.4f);
                var radii = new int[canopy];
                var center = (canopy - 1) / 2f;
                for (var i = 0; i < canopy; i++)
                {
                    // t is 0 at the middle cell and 1 at the ends; the guard covers a single
                    // canopy cell, where center is 0.
                    var t = center <= 0f ? 0f : Math.Abs(i - center) / center;
                    // Radius shrinks from round(6.8) = 7 at the middle to half at the ends: with 5
                    // cells, cell 1 gets 7 * 0.75 = 5.25, so 5.
                    radii[i] = Math.Max(0, (int)MathF.Round(baseRadius * (1f - 0.5f * t)));
                }
                return new LodTreeTemplate
                {
                    TrunkCells = trunk,
                    CanopyCells = canopy,
                    CanopyRadiusPerCell = radii,
                    TrunkBlock = info.Trunk,
                    CanopyBlock = info.Leaves,
                };
            }
        }
    }

    /// radius in voxels: twice the metres, rounded to the nearest whole voxel.
    private static int RadiusVoxels(float metres) => Math.Max(0, (int)MathF.Round(metres * 2f));
}
