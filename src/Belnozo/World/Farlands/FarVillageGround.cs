using System.Numerics;
using Belnozo.World.Features;

namespace Belnozo.World.Farlands;

/// <summary>The terrain sampler's village branch: columns on a village island beyond the inner
/// view answer the island's own surface, plains biome and no water; every other column is
/// answered by the generator unchanged.</summary>
internal sealed class FarVillageGround : ITerrainSampler
{
    private readonly TerrainGenerator _gen;

    public FarVillageGround(TerrainGenerator generator) => _gen = generator;

    /// <summary>The wrapped generator.</summary>
    public TerrainGenerator Generator => _gen;

    /// <summary>The village island holding the column, or null when there is none.</summary>
    private IslandRecord VillageIsland(int wx, int wz)
    {
        // With this fault every column answers the generator's natural terrain.
        if ((_gen.FarlandsFault & FarFault.VillageGroundNature) != 0) return null;
        FarGround? ground = _gen.FarGroundFor(WorldRings.Snapshot);
        if (ground is null) return null;
        // Columns inside the inner view always fall through to the generator, even when their cell
        // holds a village island.
        if ((double)wx * wx + (double)wz * wz <= ground.Field.View.Lo2) return null;
        // wx >> 10 floors to the 1024-block cell, matching the sky ground's keying.
        IslandRecord rec = ground.Islands.In(wx >> 10, wz >> 10);
        if (rec is null || rec.Occupant != IslandOccupant.Village) return null;
        return rec;
    }

    /// <summary>Village columns answer the island's surface, or its pad height where the hit is
    /// not solid ground; all others answer the generator.</summary>
    public int NaturalHeight(int wx, int wz)
    {
        IslandRecord island = VillageIsland(wx, wz);
        if (island is null) return _gen.NaturalHeight(wx, wz);
        IslandHit hit = island.Body.Sample(island, wx, wz);
        // A miss or rock hit falls back to the pad height, so a village column always has a
        // height.
        return hit.Solid && !hit.Rock ? hit.Top : island.PadY;
    }

    public Biome NaturalBiome(int wx, int wz)
        => VillageIsland(wx, wz) is null ? _gen.NaturalBiome(wx, wz) : Biome.Plains;

    public int LandformHeight(int wx, int wz)
        => VillageIsland(wx, wz) is not null
            ? NaturalHeight(wx, wz) // an island column's height IS its answer
            : _gen.LandformHeight(wx, wz);

    /// <summary>Village columns carry no rivers, lakes, falls or water surface.</summary>
    public bool IsRiver(int wx, int wz)
        => VillageIsland(wx, wz) is null && _gen.IsRiver(wx, wz);

    public bool IsLake(int wx, int wz)
        => VillageIsland(wx, wz) is null && _gen.IsLake(wx, wz);

    public bool RiverWithin(int wx, int wz, float radius)
        => VillageIsland(wx, wz) is null && _gen.RiverWithin(wx, wz, radius);

    public int WaterSurface(int wx, int wz)
        => VillageIsland(wx, wz) is null ? _gen.WaterSurface(wx, wz) : -1;

    public bool FallWithin(int wx, int wz, float radius)
        => VillageIsland(wx, wz) is null && _gen.FallWithin(wx, wz, radius);

    /// <summary>
    /// Passed through unchanged, so a segment crossing village ground can still report the
    /// generator's water there.
    /// </summary>
    public int MaxWaterSurfaceAlong(Vector2 a, Vector2 b, float halfWidth)
        => _gen.MaxWaterSurfaceAlong(a, b, halfWidth);

    /// <summary>
    /// These far-lands queries bypass the village branch and answer as the generator does.
    /// </summary>
    public FarSite FarlandsAt(int wx, int wz) => _gen.FarlandsAt(wx, wz);
    public SkyVerdict FarlandsSkySite(int minX, int minZ, int maxX, int maxZ)
        => _gen.FarlandsSkySite(minX, minZ, maxX, maxZ);
    public IslandRecord FarlandsIslandAt(int cellX, int cellZ) => _gen.FarlandsIslandAt(cellX, cellZ);

    /// <summary>
    /// The sea level is fixed here rather than read from the generator.
    /// </summary>
    public int SeaLevel => 92;
}
