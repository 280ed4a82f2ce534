using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// The lantern check: a real village building, stamped on stone and lit the way the world lights
/// a chunk, read at its darkest cell under its roof with its lanterns and without them.
/// </summary>
public static partial class WorldSelfTest
{
    /// <summary>Inside a village building, under its roof, the sky reaches its darkest cell at
    /// under half strength; that cell is dark with the lanterns taken out and lit brighter than the
    /// sky leaves it by the building's own lantern.</summary>
    private static bool A_Village_House_Is_Dark_Inside_Until_Its_Lantern_Lights_It()
    {
        var generator = new TerrainGenerator(Seed);
        foreach (var site in AllSites(generator, 3))
            foreach (var building in VillageAt(generator, site).buildings)
            {
                var lit = LanternNeighbourhood(building, keepLanterns: true);
                if (lit is null) continue;
                var dark = LanternNeighbourhood(building, keepLanterns: false)!;
                var centre = lit[13]!;
                using var litField = LightField.Solve(lit, centre.OriginY);
                using var darkField = LightField.Solve(dark, centre.OriginY);
                // The darkest open cell under the building's roof, within the chunk its lantern is in.
                (int X, int Y, int Z)? darkest = null;
                int least = int.MaxValue;
                for (int y = 0; y < Chunk.Size; y++)
                    for (int z = 0; z < Chunk.Size; z++)
                        for (int x = 0; x < Chunk.Size; x++)
                        {
                            int wx = centre.OriginX + x, wy = centre.OriginY + y, wz = centre.OriginZ + z;
                            if (!building.Bounds.Contains(wx, wz) || wy <= building.GroundY) continue;
                            if (Blocks.IsOpaque(centre.Get(x, y, z)) || !RoofedIn(centre, x, y, z)) continue;
                            int sky = darkField.Sky(x, y, z);
                            if (sky < least) { least = sky; darkest = (x, y, z); }
                        }
                if (darkest is not { } cell) continue;
                var (cx, cy, cz) = cell;
                string where = $"{site.Name}: the {building.Name} at ({building.OriginX},{building.OriginZ}), cell ({centre.OriginX + cx},{centre.OriginY + cy},{centre.OriginZ + cz})";
                if (least >= LightField.Max / 2 || darkField.Block(cx, cy, cz) != 0)
                {
                    Console.WriteLine($"    {where}: with its lanterns out its darkest cell under the roof holds sky {least} and block light {darkField.Block(cx, cy, cz)} - not dark");
                    return false;
                }
                int lantern = litField.Block(cx, cy, cz);
                if (lantern <= least)
                {
                    Console.WriteLine($"    {where}: its own lantern lights its darkest cell to {lantern}, no brighter than the sky's {least}");
                    return false;
                }
                Console.WriteLine($"    {where}: sky {least} with the lanterns out, lantern light {lantern} with them in");
                return true;
            }
        Console.WriteLine("    no village building near the origin carries a lantern over a roofed cell, so nothing was checked");
        return false;
    }

    /// <summary>Whether an opaque block stands over a cell within its chunk.</summary>
    private static bool RoofedIn(Chunk chunk, int x, int y, int z)
    {
        for (int up = y + 1; up < Chunk.Size; up++)
            if (Blocks.IsOpaque(chunk.Get(x, up, z))) return true;
        return false;
    }

    /// <summary>The 3x3x3 chunks round the chunk of the building's first lantern, the building stamped
    /// into each on stone up to its ground, its lanterns left in or taken out; null when the
    /// building stamps no lantern.</summary>
    private static Chunk?[]? LanternNeighbourhood(StructureFeature building, bool keepLanterns)
    {
        var box = building.Bounds;
        int y0 = building.GroundY + 1, y1 = y0 + building.Prefab.SizeY;
        for (int cy = VoxelWorld.FloorDiv(y0, Chunk.Size); cy <= VoxelWorld.FloorDiv(y1, Chunk.Size); cy++)
            for (int cz = VoxelWorld.FloorDiv(box.MinZ, Chunk.Size); cz <= VoxelWorld.FloorDiv(box.MaxZ, Chunk.Size); cz++)
                for (int cx = VoxelWorld.FloorDiv(box.MinX, Chunk.Size); cx <= VoxelWorld.FloorDiv(box.MaxX, Chunk.Size); cx++)
                {
                    var probe = StampedOnStone(building, cx, cy, cz, true);
                    bool hasLantern = false;
                    for (int i = 0; i < Chunk.Size * Chunk.Size * Chunk.Size && !hasLantern; i++)
                        hasLantern = probe.Raw[i] == BlockType.Lantern;
                    if (!hasLantern) continue;
                    var chunks = new Chunk?[27];
                    for (int dz = -1; dz <= 1; dz++)
                        for (int dy = -1; dy <= 1; dy++)
                            for (int dx = -1; dx <= 1; dx++)
                                chunks[(dx + 1) + (dy + 1) * 3 + (dz + 1) * 9] =
                                    StampedOnStone(building, cx + dx, cy + dy, cz + dz, keepLanterns);
                    return chunks;
                }
        return null;
    }

    /// <summary>One chunk of the building: stone up to its ground, the building stamped over it.</summary>
    private static Chunk StampedOnStone(StructureFeature building, int cx, int cy, int cz, bool keepLanterns)
    {
        var chunk = new Chunk(new ChunkPos(cx, cy, cz));
        for (int y = 0; y < Chunk.Size; y++)
        {
            if (chunk.OriginY + y > building.GroundY) break;
            for (int z = 0; z < Chunk.Size; z++)
                for (int x = 0; x < Chunk.Size; x++)
                    chunk.Raw[Chunk.Index(x, y, z)] = BlockType.Stone;
        }
        building.Stamp(chunk);
        if (!keepLanterns)
            for (int i = 0; i < Chunk.Size * Chunk.Size * Chunk.Size; i++)
                if (chunk.Raw[i] == BlockType.Lantern) chunk.Raw[i] = BlockType.Air;
        chunk.MarkGenerated();
        return chunk;
    }
}
