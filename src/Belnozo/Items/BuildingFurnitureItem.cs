namespace Belnozo.Items;

/// <summary>One furniture piece in a building design: which asset, the cell it stands on, its turn
/// and which floor it is on.</summary>
public sealed class BuildingFurnitureItem
{
    /// <summary>The asset's id.</summary>
    public string AssetId { get; set; } = "";

    public int X { get; set; }

    /// <summary>Height above the floor it stands on.</summary>
    public int Y { get; set; }

    public int Z { get; set; }

    /// <summary>Quarter turns, 0-3.</summary>
    public int Rotation { get; set; }

    /// <summary>True where the piece stands on the upper floor.</summary>
    public bool Upper { get; set; }

    /// <summary>A detached copy.</summary>
    public BuildingFurnitureItem Copy() => new() { AssetId = AssetId, X = X, Y = Y, Z = Z, Rotation = Rotation, Upper = Upper };
}
