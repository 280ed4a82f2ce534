using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// The checks of what a building stamps: the collision a point of interest hands in for its own
/// interior, and the lantern every village building carries.
/// </summary>
public static partial class WorldSelfTest
{
    /// <summary>
    /// A structure given its own interior keeps exactly the clip cells that interior names and
    /// none of the clip its prefab bakes in; without one it keeps the baked clip as drawn.
    /// </summary>
    private static bool The_Building_Dropping_Is_Not_A_Wall_On_Top_Of_The_Table()
    {
        var prefab = new FurnishedPrefab();
        // Stood in the middle of the scratch chunk, so the whole shed lands inside it.
        var baked = new StructureFeature(prefab, new FakeTerrain(1), 16, 16, 1, 0, 1ul);
        var bakedClip = ClipStampedBy(baked);
        if (bakedClip.Count != 2)
        {
            Console.WriteLine($"    the shed's own build left {bakedClip.Count} clip voxel(s), not its two - the fixture proves nothing");
            return false;
        }
        var furnished = new StructureFeature(prefab, new FakeTerrain(1), 16, 16, 1, 0, 1ul)
        {
            InteriorClip = new List<(int X, int Y, int Z)> { (4, 1, 4) },
        };
        var kept = ClipStampedBy(furnished);
        var (wx, wz) = furnished.ToWorldCell(4, 4);
        var table = (wx, furnished.GroundY + 1 + 1, wz);
        if (kept.Count != 1 || !kept.Contains(table) || kept.Overlaps(bakedClip))
        {
            Console.WriteLine($"    with its own interior the shed kept {kept.Count} clip voxel(s) ({string.Join(", ", kept)}); only the interior's {table} was due");
            return false;
        }
        return true;
    }

    /// <summary>Every building of the villages round the origin puts at least one lantern into the
    /// world when it is stamped.</summary>
    private static bool EveryVillageBuilding_CarriesTheLanternThatLightsIt()
    {
        var generator = new TerrainGenerator(Seed);
        int buildings = 0;
        foreach (var site in AllSites(generator, 3))
            foreach (var building in VillageAt(generator, site).buildings)
            {
                buildings++;
                if (!CarriesALantern(building))
                {
                    Console.WriteLine($"    {site.Name}: the {building.Name} at ({building.OriginX},{building.OriginZ}) stamps no lantern");
                    return false;
                }
            }
        if (buildings == 0)
        {
            Console.WriteLine("    no village building stood near the origin, so nothing was checked");
            return false;
        }
        Console.WriteLine($"    {buildings} village building(s), every one with a lantern");
        return true;
    }

    /// <summary>Whether a building puts a lantern into any of the chunks it stands in.</summary>
    private static bool CarriesALantern(StructureFeature building)
    {
        var box = building.Bounds;
        int y0 = building.GroundY + 1, y1 = y0 + building.Prefab.SizeY;
        for (int cy = VoxelWorld.FloorDiv(y0, Chunk.Size); cy <= VoxelWorld.FloorDiv(y1, Chunk.Size); cy++)
            for (int cz = VoxelWorld.FloorDiv(box.MinZ, Chunk.Size); cz <= VoxelWorld.FloorDiv(box.MaxZ, Chunk.Size); cz++)
                for (int cx = VoxelWorld.FloorDiv(box.MinX, Chunk.Size); cx <= VoxelWorld.FloorDiv(box.MaxX, Chunk.Size); cx++)
                {
                    var chunk = new Chunk(new ChunkPos(cx, cy, cz));
                    building.Stamp(chunk);
                    for (int y = 0; y < Chunk.Size; y++)
                        for (int z = 0; z < Chunk.Size; z++)
                            for (int x = 0; x < Chunk.Size; x++)
                                if (chunk.Get(x, y, z) == BlockType.Lantern) return true;
                }
        return false;
    }
}
