using System.Numerics;
using Belnozo.Entities;

namespace Belnozo.World;

public static class TornadoBite
{
    public const int SurfaceReachUp = 4, SurfaceReachDown = 8;

    /// <param name="pendingJobs">The pending jobs.</param>
    /// <param name="maxPendingJobs">The maximum pending jobs.</param>
    public static bool MayBite(int pendingJobs, int maxPendingJobs)
        => pendingJobs < maxPendingJobs;

    /// <param name="world">The world.</param>
    /// <param name="overridden">The overridden.</param>
    /// <param name="claimed">The claimed.</param>
    /// <param name="cx">The current X position.</param>
    /// <param name="cz">The current Z position.</param>
    /// <param name="groundY">The ground Y coordinate.</param>
    /// <param name="radiusVoxels">The radius voxels.</param>
    /// <param name="columns">The columns.</param>
    /// <param name="depth">The depth.</param>
    /// <param name="rand">The rand.</param>
    public static List<(int X, int Y, int Z, BlockType Block)> Cells(
        IVoxelSource world, Func<int, int, int, bool> overridden,
        Func<int, int, bool> claimed, int cx, int cz, int groundY,
        int radiusVoxels, int columns, int depth, Random rand)
    {
        var result = new List<(int, int, int, BlockType)>();
        // Chunks are 32 voxels wide; a bite only touches cells in the chunk holding the centre
        // column, so one bite never spans chunks.
        int chunkX = VoxelWorld.FloorDiv(cx, 32);
        int chunkZ = VoxelWorld.FloorDiv(cz, 32);
        MoveTerrain.ReadBlock read = world.GetBlock;
        // Searches from a few voxels above the storm's ground down to SurfaceReachDown below it;
        // if no surface is found the storm's ground height stands in.
        int surface = MoveTerrain.SurfaceUnder(read, cx, groundY + SurfaceReachUp,
                                               cz, SurfaceReachDown) ?? groundY;
        // The vertical chunk is taken from the centre's surface, and every cell read below must
        // stay in that same chunk layer.
        int surfaceChunkY = VoxelWorld.FloorDiv(surface, 32);
        var ground = new List<(int, int)>();
        int r2 = radiusVoxels * radiusVoxels;
        for (int dz = -radiusVoxels; dz <= radiusVoxels; dz++)
        for (int dx = -radiusVoxels; dx <= radiusVoxels; dx++)
        {
            // Keeps only offsets inside the circle, e.g. radius 2 keeps 13 of the 25 square cells.
            if (dx * dx + dz * dz > r2) continue;
            int x = cx + dx, z = cz + dz;
            // Columns over a chunk border are dropped, so a storm near an edge bites a clipped
            // disc.
            if (VoxelWorld.FloorDiv(x, 32) != chunkX
                || VoxelWorld.FloorDiv(z, 32) != chunkZ) continue;
            ground.Add((x, z));
        }
        // Partial Fisher-Yates shuffle: each pass swaps a random remaining column into slot i,
        // giving up to `columns` distinct random columns with no repeats.
        int limit = Math.Min(columns, ground.Count);
        for (int i = 0; i < limit; i++)
        {
            int pick = i + rand.Next(ground.Count - i);
            (ground[i], ground[pick]) = (ground[pick], ground[i]);
            (int x, int z) = ground[i];
            // A claimed column still uses up a pick, so the result can hold fewer than `columns`
            // columns.
            if (claimed(x, z)) continue;
            int? top = MoveTerrain.SurfaceUnder(read, x, groundY + SurfaceReachUp,
                                                z, SurfaceReachDown);
            if (top is not { } first) continue; // nothing under this column at all
            BlockType above = world.GetBlock(x, first + 1, z);
            // Columns under water are skipped whole, so the storm never strips a lake bed.
            if (above is BlockType.Water or BlockType.WaterBlock) continue;
            // Digs at most `depth` cells down from that column's own surface and stops at the
            // first cell that fails a check, so a result column never has gaps.
            for (int y = first; y > first - depth; y--)
            {
                // Never read from or write into a chunk this bite was not built using: both are missing data, not air.
                if (y <= 0
                    || VoxelWorld.FloorDiv(y, 32) != surfaceChunkY
                    || !world.IsLoaded(x, y, z)
                    || overridden(x, y, z)) break;
                BlockType block = world.GetBlock(x, y, z);
                // This relies on the MovingCell to MovingCellLeg values being contiguous in
                // BlockType.
                if (block is >= BlockType.MovingCell and <= BlockType.MovingCellLeg
                    || block == BlockType.Clip || block == BlockType.OreSpent
                    || Blocks.Emission(block) > 0
                    || !Blocks.IsSolid(block)) break; // never tear wells, machines, clips or lamps
                result.Add((x, y, z, block));
            }
        }
        return result;
    }
}
