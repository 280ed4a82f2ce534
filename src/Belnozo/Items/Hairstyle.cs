namespace Belnozo.Items;

/// <summary>
/// A loaded hairstyle: its id, its name and its cells.
/// </summary>
public sealed class Hairstyle
{
    public string Id { get; set; } = "";

    public string Name { get; set; } = "";

    public List<MobCellData> Cells { get; set; } = new();
}
