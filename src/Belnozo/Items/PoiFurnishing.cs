namespace Belnozo.Items;

/// <summary>Whether the furniture a site gives one of its buildings can stand in the design that
/// names the building's structure: each piece is stood in turn in the design with its own
/// furniture cleared, so a piece is refused for the walls and floors and for the pieces before
/// it, just as the forge refuses it.</summary>
public static class PoiFurnishing
{
    /// <summary>Every piece of the building in its own order, with null where it stands and the
    /// forge's reason where it does not; null when no design names the building's structure.</summary>
    public static List<(BuildingFurnitureItem, string?)>? Fit(PoiBuilding building)
    {
        if (BuildingDesign.ResolveDesign(building.Structure) is not { } design) return null;
        var house = FreeBuilding.Open(design);
        house.KeepFurniture(Array.Empty<BuildingFurnitureItem>());
        var rows = new List<(BuildingFurnitureItem, string?)>();
        foreach (var piece in building.Furniture)
            rows.Add((piece, house.PlaceFurniture(piece.AssetId, piece.X, piece.Z, piece.Rotation, piece.Upper, out var why) ? null : why));
        return rows;
    }
}
