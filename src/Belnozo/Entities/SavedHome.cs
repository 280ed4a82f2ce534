using System.Text.Json.Serialization;

namespace Belnozo.Entities;

/// <summary>An owned home as written to the save file: where it stands, what it is, what was
/// paid, what is set down inside it, and whether you wake up in it.</summary>
public sealed class SavedHome
{
    /// <summary>X and Z are the home's place, the key a deed is held under.</summary>
    public int X { get; set; }
    public int Z { get; set; }
    /// <summary>The structure the home is.</summary>
    public string Home { get; set; } = "";
    /// <summary>The name the owner gave it; empty for none.</summary>
    public string Name { get; set; } = "";
    public int Rotation { get; set; }
    public int GroundY { get; set; }
    /// <summary>The furnishings set down inside.</summary>
    public List<SavedFurniture> Furniture { get; set; } = new();
    /// <summary>What the home was bought for; zero falls back to its list cost.</summary>
    public int Paid { get; set; }
    /// <summary>Which doors stand open, one bit per door.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int DoorsOpen { get; set; }
    /// <summary>Whether this is the home you wake up in, and where.</summary>
    public bool Respawn { get; set; }
    public int SpawnX { get; set; }
    public int SpawnY { get; set; }
    public int SpawnZ { get; set; }
}
