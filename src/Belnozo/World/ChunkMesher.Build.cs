using Belnozo.World.Flora;

namespace Belnozo.World;

// The main mesher: every drawn cell of a window becomes cube faces (opaque, water or glass) or a
// crossed plant card, each corner lit and occluded from the cells around it.
public static partial class ChunkMesher
{
    /// <summary>
    /// Mesh a window <paramref name="size"/> cells across and <paramref name="layers"/> chunks of
    /// <paramref name="size"/> tall, read through <paramref name="n"/> in window coordinates. The
    /// origin is the window's world position, which seeds each cell's tint. A <paramref name="groupCells"/>
    /// above zero meshes the window in square columns that many cells a side, row by row (x fastest),
    /// each column's opaque and water indices one group; otherwise the whole window is one group.
    /// </summary>
    internal static MeshData Build<TVoxels, TLight>(TVoxels n, int size, int originX, int originY, int originZ, TLight light,
        int layers, FloraLibrary flora, IWaterCurrent current, int groupCells = 0)
        where TVoxels : struct, IVoxelReader
        where TLight : struct, ILightReader
    {
        var result = new MeshData();
        int height = Math.Min(size * layers, MaxWindowSizeY);
        var opaqueVerts = new PooledUintBuffer(1024);
        var opaqueIndices = new PooledUintBuffer(1536);
        var opaqueLights = new PooledUintBuffer(1024);
        var waterVerts = new PooledUintBuffer(64);
        var waterIndices = new PooledUintBuffer(96);
        var waterLights = new PooledUintBuffer(64);
        var glassVerts = new PooledUintBuffer(64);
        var glassIndices = new PooledUintBuffer(96);
        var glassLights = new PooledUintBuffer(64);
        try
        {
            int span = groupCells > 0 ? Math.Min(groupCells, size) : size;
            int per = size / span;
            var opaqueGroups = new (int Offset, int Count)[per * per];
            var waterGroups = new (int Offset, int Count)[per * per];
            for (var gz = 0; gz < per; gz++)
            for (var gx = 0; gx < per; gx++)
            {
            int opaqueStart = opaqueIndices.Count, waterStart = waterIndices.Count;
            for (var y = 0; y < height; y++)
            for (var z = gz * span; z < (gz + 1) * span; z++)
            for (var x = gx * span; x < (gx + 1) * span; x++)
            {
                var block = n.Get(x, y, z);
                // Air, flames, embers and the invisible blocks get nothing here; flames are drawn
                // as effects from the emitter list.
                if (!Blocks.Draws(block))
                    continue;
                // The tint comes from world position, so it is stable across rebuilds.
                var tint = (int)(Noise.Hash3(originX + x, originY + y, originZ + z, 0) * 4f) & 3;

                if (Blocks.IsGroundCover(block))
                {
                    bool label = flora is not null;
                    // The card names the plant it belongs to: the run's category, and how far above
                    // the run's base it stands.
                    var plant = label ? FloraStacks.Classify(n, x, y, z, flora) : FloraStack.None;
                    EmitCross(ref opaqueVerts, ref opaqueIndices, ref opaqueLights, light, x, y, z, block, tint, label,
                        plant.Category, plant.IsPlant ? y - plant.BaseY : 0);
                    continue;
                }

                bool water = block == BlockType.Water;
                bool glass = !water && !Blocks.IsOpaque(block) && IsPane(block);
                for (var face = 0; face < 6; face++)
                {
                    var ax = x + Normal[face, 0];
                    var ay = y + Normal[face, 1];
                    var az = z + Normal[face, 2];
                    var beside = n.Get(ax, ay, az);
                    // A face against an opaque cell, or against more of the same block, is hidden.
                    if (Blocks.IsOpaque(beside) || beside == block)
                        continue;
                    if (water)
                    {
                        // Water shows no face to glass or to anything solid standing in it.
                        if (Blocks.IsSolid(beside) && !Blocks.IsGroundCover(beside))
                            continue;
                        EmitFace(n, ref waterVerts, ref waterIndices, ref waterLights, light,
                            x, y, z, ax, ay, az, face, block, 0, true, current);
                    }
                    else if (glass)
                        EmitFace(n, ref glassVerts, ref glassIndices, ref glassLights, light,
                            x, y, z, ax, ay, az, face, block, tint, false, null);
                    else
                        EmitFace(n, ref opaqueVerts, ref opaqueIndices, ref opaqueLights, light,
                            x, y, z, ax, ay, az, face, block, tint, false, null);
                }
            }
            opaqueGroups[gx + gz * per] = (opaqueStart, opaqueIndices.Count - opaqueStart);
            waterGroups[gx + gz * per] = (waterStart, waterIndices.Count - waterStart);
            }

            result.OpaqueVertices = opaqueVerts.ToArray();
            result.OpaqueIndices = opaqueIndices.ToArray();
            result.OpaqueLight = opaqueLights.ToArray();
            result.WaterVertices = waterVerts.ToArray();
            result.WaterIndices = waterIndices.ToArray();
            result.WaterLight = waterLights.ToArray();
            result.GlassVertices = glassVerts.ToArray();
            result.GlassIndices = glassIndices.ToArray();
            result.GlassLight = glassLights.ToArray();
            result.OpaqueGroups = opaqueGroups;
            result.WaterGroups = waterGroups;
            return result;
        }
        finally
        {
            opaqueVerts.Return();
            opaqueIndices.Return();
            opaqueLights.Return();
            waterVerts.Return();
            waterIndices.Return();
            waterLights.Return();
            glassVerts.Return();
            glassIndices.Return();
            glassLights.Return();
        }
    }

    /// <summary>The see-through panes drawn in the glass pass.</summary>
    private static bool IsPane(BlockType block) => block is BlockType.Glass or BlockType.Window;
}
