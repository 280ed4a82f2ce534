using Belnozo.Items;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// Whether anything <c>PointOfInterestGenerator</c> and
/// <c>DungeonGenerator</c> place can land in river or lake water. A river
/// column has the same natural height as the sea, so a check against the
/// waterline alone sees a coast; these probes ask the river layer itself.
/// <para>
/// Every line is a position, checkable with <c>--plot</c>.
/// </para>
/// </summary>
public static partial class PlacementAudit
{
    /// <summary>True for a column a river or a lake covers.</summary>
    public static bool RiverOrLake(ITerrainSampler terrain, int x, int z)
        => terrain.IsRiver(x, z) || terrain.IsLake(x, z);

    /// <summary>
    /// True for a column that is sea rather than wetted land: below the waterline
    /// and not a river or a lake.
    /// </summary>
    public static bool Sea(ITerrainSampler terrain, int x, int z)
        => !RiverOrLake(terrain, x, z) && terrain.NaturalHeight(x, z) < terrain.SeaLevel;

    /// <summary>
    /// The place's standing constructions with the building each came from: a
    /// building whose prefab resolves for the place's style and whose anchored
    /// footprint is the footprint of a standing structure.
    /// </summary>
    public static IEnumerable<(PoiBuilding Building, StructureFeature Structure)> Buildings(
        PoiFeature poi, ITerrainSampler terrain, IReadOnlyCollection<WorldFeature> around)
    {
        // The style comes from the biome at the place's site, not at each building, so every
        // building of one place resolves its prefab in the same style.
        BuildStyle style = BuildStyle.ForBiome(terrain.NaturalBiome(poi.SiteX, poi.SiteZ));
        List<StructureFeature> standing = [.. around.OfType<StructureFeature>()];
        foreach (PoiBuilding building in poi.Blueprint.Buildings)
        {
            IPrefab? prefab = StructureLibrary.Prefab(building.Structure, style);
            // A building with no prefab in this style stands nothing, so it is skipped rather than
            // reported.
            if (prefab == null) continue;
            (int minX, int minZ, int sizeX, int sizeZ) = StructureFeature.Anchor(
                poi.SiteX + building.X, poi.SiteZ + building.Z, prefab.SizeX, prefab.SizeZ, building.Rotation);
            var footprint = RectI.FromSize(minX, minZ, sizeX, sizeZ);
            // A building counts only when a standing structure has exactly this footprint; a
            // building the placer moved or dropped yields nothing.
            StructureFeature? surface = standing.FirstOrDefault(f => f.Footprint == footprint);
            if (surface != null) yield return (building, surface);
        }
    }

    /// <summary>
    /// A placed dungeon mouth's wet approach: the columns within 9 of the mouth,
    /// split into river or lake, sea, and the number of columns looked at.
    /// </summary>
    public static (int River, int Sea, int Columns) PadWater(
        DungeonFeature dungeon, ITerrainSampler terrain)
    {
        const int reach = 9;
        int river = 0;
        int sea = 0;
        int columns = 0;
        for (int dz = -reach; dz <= reach; dz++)
        {
            for (int dx = -reach; dx <= reach; dx++)
            {
                // Only columns inside the circle of radius 9 count, so Columns is less than the 19
                // by 19 square of 361.
                if (dx * dx + dz * dz > reach * reach) continue;
                columns++;
                int x = dungeon.SiteX + dx;
                int z = dungeon.SiteZ + dz;
                // River or lake is tested first, so a river below the waterline counts as river
                // and never as sea.
                if (RiverOrLake(terrain, x, z)) river++;
                else if (terrain.NaturalHeight(x, z) < terrain.SeaLevel) sea++;
            }
        }
        return (river, sea, columns);
    }

    /// <summary>
    /// How many columns of a placed dungeon's rooms have the ground at or under
    /// the room's roof, split into river or lake, sea and dry land.
    /// </summary>
    public static (int River, int Sea, int Land) RoomsOpen(
        DungeonFeature dungeon, ITerrainSampler terrain)
    {
        int river = 0;
        int sea = 0;
        int land = 0;
        foreach (PlacedRoom room in dungeon.Layout.Rooms)
        {
            // The room's interior plus the ring of wall around it.
            int floorY = dungeon.FloorY + room.Y + room.Room.InteriorY;
            // The bounds run one past the interior on each side to take in the wall ring; an
            // interior 5 wide walks 7 columns.
            for (int dz = room.Z - 1; dz <= room.Z + room.Room.InteriorZ; dz++)
            {
                for (int dx = room.X - 1; dx <= room.X + room.Room.InteriorX; dx++)
                {
                    int x = dungeon.WorldX + dx;
                    int z = dungeon.WorldZ + dz;
                    // Columns whose ground rises above the roof are sealed and are not counted in
                    // any of the three totals.
                    if (terrain.NaturalHeight(x, z) > floorY) continue;
                    if (RiverOrLake(terrain, x, z)) river++;
                    else if (terrain.NaturalHeight(x, z) < terrain.SeaLevel) sea++;
                    else land++;
                }
            }
        }
        return (river, sea, land);
    }
}
