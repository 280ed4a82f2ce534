namespace Belnozo.Entities;

/// <summary>One piece set down in an owned home, as saved: the asset, its cell in the home's
/// blueprint, its turn, whether it is upstairs, and the chest it keys when it is a storage chest.</summary>
public sealed class SavedFurniture
{
    public string Asset { get; set; } = "";
    public int X { get; set; }
    public int Z { get; set; }
    public int Rotation { get; set; }
    public bool Upper { get; set; }
    /// <summary>The chest this piece opens; null for anything that is not a storage chest.</summary>
    public string? ChestId { get; set; }
}
