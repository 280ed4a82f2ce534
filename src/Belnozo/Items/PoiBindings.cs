using Belnozo.World.Features;

namespace Belnozo.Items;

/// <summary>Keeps a building's interior chests equal to the chest furniture it carries.
///
/// Each chest item in a placement's furniture gets a chest at the world cell it lands on, matched
/// back by the building's index and the item's local cell; chests whose item is gone are
/// dropped.</summary>
public static class PoiBindings
{
    public static void SyncInteriorChests(PoiBlueprint poi, PoiBuilding placement)
    {
        // Chests refer to their building by index, so a placement not in the list has nothing to
        // match against.
        int index = poi.Buildings.IndexOf(placement);
        if (index < 0)
        {
            return;
        }

        Belnozo.World.Features.IPrefab prefab = StructureLibrary.Prefab(
            placement.Structure,
            BuildStyle.ForBiome(World.Biome.Plains));
        if (prefab == null)
        {
            return;
        }

        var (originX, originZ, _, _) = StructureFeature.Anchor(
            placement.X, placement.Z, prefab.SizeX, prefab.SizeZ, placement.Rotation);
        BuildingBlueprint design = BuildingDesign.ResolveDesign(placement.Structure);
        (int offX, int offZ) = design == null ? (0, 0) : BuildingExport.PublishOffset(design);

        var loose = new Dictionary<(int X, int Z), PoiChest>();
        foreach (PoiChest chest in poi.Chests)
        {
            if (chest.InteriorBuilding == index
                && chest.InteriorLocalX is int x
                && chest.InteriorLocalZ is int z)
            {
                // Keyed by local cell, so two chests at the same cell collapse to one entry and
                // only the last is matched.
                loose[(x, z)] = chest;
            }
        }

        foreach (BuildingFurnitureItem item in placement.Furniture)
        {
            AssetBlueprint asset = BuildingDesign.ResolveAsset(item.AssetId);
            if (asset == null || !asset.IsChest)
            {
                continue;
            }

            var (halfX, halfZ) = BuildingDesign.FurnitureHalfExtent(asset, item.Rotation);
            var (worldX, worldZ) = StructureFeature.Point(
                originX, originZ, prefab.SizeX, prefab.SizeZ, placement.Rotation,
                item.X - offX + halfX, item.Z - offZ + halfZ);
            int cellX = (int)MathF.Floor(worldX);
            int cellZ = (int)MathF.Floor(worldZ);
            // The & binds after the +, so this is the sum masked to 0-3; for example 3 + 2 gives
            // 1.
            int rotation = placement.Rotation + item.Rotation & 3;

            // The match uses the item's local cell, which is never changed; only the world cell,
            // asset and rotation are refreshed, and the loot is left as it was.
            if (loose.Remove((item.X, item.Z), out PoiChest existing))
            {
                existing.X = cellX;
                existing.Z = cellZ;
                existing.Asset = item.AssetId;
                existing.Rotation = rotation;
            }
            else
            {
                poi.Chests.Add(new PoiChest
                {
                    X = cellX,
                    Z = cellZ,
                    Asset = item.AssetId,
                    Rotation = rotation,
                    InteriorBuilding = index,
                    InteriorLocalX = item.X,
                    InteriorLocalZ = item.Z,
                    Loot = new List<LootEntry>(1)
                    {
                        new() { ItemId = "rolled", Chance = 100f },
                    },
                });
            }
        }

        // Whatever stays unmatched has no chest furniture at its cell any more.
        foreach (PoiChest left in loose.Values)
        {
            poi.Chests.Remove(left);
        }
    }

    /// <summary>Removes an interior chest, its furniture item with it - or the furniture would
    /// bring the chest back the next time the chests are synced.</summary>
    public static void RemoveInteriorChest(PoiBlueprint poi, PoiChest chest)
    {
        if (chest.InteriorBuilding is int building
            && building >= 0
            && building < poi.Buildings.Count
            && chest.InteriorLocalX is int lx
            && chest.InteriorLocalZ is int lz)
        {
            // Every furniture item at that cell is removed, not only the chest.
            poi.Buildings[building].Furniture.RemoveAll(f => f.X == lx && f.Z == lz);
        }

        poi.Chests.Remove(chest);
    }
}
