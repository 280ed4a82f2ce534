using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// Shipped structures stood on the checks' flat ground, so a check can walk a real building.
/// </summary>
public static partial class WeatherSelfTest
{
    /// <summary>The shipped structure of that id built on flat ground at <paramref name="groundY"/>,
    /// its corner at the origin, with <paramref name="margin"/> of room round it; null when the
    /// library holds no such structure.</summary>
    internal static IVoxelSource? StampedOnFlat(string id, int groundY, int margin)
        => StructureLibrary.All.TryGetValue(id, out StructureDefinition structure) ? Stamp(structure, groundY, margin) : null;

    /// <summary>
    /// A structure built the way the world builds it - through its prefab, chunk by chunk - from
    /// the origin up off ground at <paramref name="groundY"/>, unturned, into a yard with
    /// <paramref name="margin"/> of room round it.
    /// </summary>
    private static Yard Stamp(StructureDefinition structure, int groundY, int margin)
    {
        var prefab = new AuthoredPrefab(structure, BuildStyle.ForBiome(Biome.Plains));
        int baseY = groundY + 1;
        int topY = baseY + structure.SizeY - 1;
        var yard = new Yard(groundY, -margin, prefab.SizeX - 1 + margin, baseY, topY + margin, -margin, prefab.SizeZ - 1 + margin);
        for (int cy = VoxelWorld.FloorDiv(baseY, Chunk.Size); cy <= VoxelWorld.FloorDiv(topY, Chunk.Size); cy++)
            for (int cz = 0; cz <= VoxelWorld.FloorDiv(prefab.SizeZ - 1, Chunk.Size); cz++)
                for (int cx = 0; cx <= VoxelWorld.FloorDiv(prefab.SizeX - 1, Chunk.Size); cx++)
                {
                    var chunk = new Chunk(new ChunkPos(cx, cy, cz));
                    // The same seed for every chunk, as one structure's build keeps one stream.
                    prefab.Build(new StructureWriter(chunk, prefab, 0, baseY, 0, 0, new StructureRandom(1ul)));
                    for (int y = 0; y < Chunk.Size; y++)
                        for (int z = 0; z < Chunk.Size; z++)
                            for (int x = 0; x < Chunk.Size; x++)
                            {
                                var block = chunk.Get(x, y, z);
                                if (block != BlockType.Air)
                                    yard.Put(chunk.OriginX + x, chunk.OriginY + y, chunk.OriginZ + z, block);
                            }
                }
        return yard;
    }
}
