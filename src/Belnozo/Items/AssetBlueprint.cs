using System.Text.Json;

namespace Belnozo.Items;

public sealed class AssetCellData { public int X { get; set; } public int Y { get; set; } public int Z { get; set; } public Belnozo.World.BlockType Block { get; set; } }

/// <summary>
/// A built structure, reusable like a palette swatch. `Price` is what building one asks of the player —
/// zero or below means uncosted and is floored, so a new blueprint prices itself at the floor.
/// </summary>
public sealed class AssetBlueprint
{
    public const int FloorPrice = 35;
    public const string OpenSuffix = "_open";
    public const string SpentSuffix = "_spent";

    public int Price { get; set; }
    /// <summary>
    /// A price of 0 or -5 reads as 35; any positive price stands as set.
    /// </summary>
    public int PriceOrFloor() => Price <= 0 ? FloorPrice : Price;

    // A container's open state, where one has been authored. Absent means it cannot be opened.
    [System.Text.Json.Serialization.JsonIgnore]
    public List<AssetCellData>? OpenCells { get; set; }
    /// <summary>
    /// A blueprint counts as a chest whenever an open state list exists, even an empty one.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsChest => OpenCells != null;

    /// <summary>
    /// Cells per member on a wall. Zero for a floor body.
    /// </summary>
    public int MountCells { get; set; }
    /// <summary>
    /// The body hangs with its own top against the ceiling, rather than standing on the ground.
    /// </summary>
    public bool HangsFromCeiling { get; set; }
    // An ore body's exhausted state, where one has been authored.
    [System.Text.Json.Serialization.JsonIgnore]
    public List<AssetCellData>? SpentCells { get; set; }
    /// <summary>
    /// As with chests, any non-null spent list marks an ore body, empty or not.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsOre => SpentCells != null;

    /// <summary>
    /// A blueprint post: an asset that gives a blueprint when placed.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public bool IsPost => Blueprints.KindOf(Gives) != null;

    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public List<AssetCellData> Cells { get; set; } = new();

    // What working a set yields, as an item id.
    public string Gives { get; set; } = "";

    /// <summary>
    /// The open state and the spent state: each an id suffix, how to read and write its cells,
    /// and what the state is called when it is shown.
    /// </summary>
    public static readonly (string Suffix, Func<AssetBlueprint, List<AssetCellData>?> Read,
        Action<AssetBlueprint, List<AssetCellData>?> Write, string State)[] SecondStates =
    {
        ("_open",  a => a.OpenCells,  (a, c) => a.OpenCells = c,  "Open"),
        ("_spent", a => a.SpentCells, (a, c) => a.SpentCells = c, "Worked Out"),
    };

    /// <summary>The id of this set's open state.</summary>
    public static string OpenIdOf(string id) => id + OpenSuffix;

    /// <summary>The id of this set's exhausted form — the name an ore deposit is stamped with.</summary>
    public static string SpentIdOf(string id) => id + SpentSuffix;

    /// <summary>Whether an id names a sibling state rather than a finished blueprint.</summary>
    public static bool IsSecondStateId(string id) =>
        SecondStates.Any(t => id.EndsWith(t.Suffix, StringComparison.OrdinalIgnoreCase));
}
