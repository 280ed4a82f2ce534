namespace Belnozo.Items;

/// <summary>A merchant's counter as written to the save file.</summary>
public sealed class SavedMerchantCounter
{
    /// <summary>
    /// X and Z, with Type and Name, make up the key that a saved counter is matched back to its
    /// merchant by.
    /// </summary>
    public int X { get; set; }
    public int Z { get; set; }
    /// <summary>
    /// Turn counts stockings so far, so the goods on show were drawn for Turn - 1.
    /// </summary>
    public int Turn { get; set; }
    public int Refills { get; set; }
    public float StockedAt { get; set; }
    public string Type { get; set; } = "";
    public string Name { get; set; } = "";
    /// <summary>How many of each good was left, by item id.</summary>
    public Dictionary<string, int> Left { get; set; } = new();
}
