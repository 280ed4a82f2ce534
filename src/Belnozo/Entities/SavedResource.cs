using System.Numerics;

namespace Belnozo.Entities;

/// <summary>
/// A rooted world material's remaining HP, as saved between clicks and chunk unloads.
/// </summary>
public sealed class SavedResource
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }
    /// <summary>
    /// Starts empty rather than null, so a save without this field still reads as a string.
    /// </summary>
    public string Block { get; set; } = "";
    public float Remaining { get; set; }
}
