using System.Text.Json.Serialization;

namespace Belnozo.Items;

public sealed class ArmourCellData
{
    public int X { get; set; }
    public int Y { get; set; }
    public int Z { get; set; }

    public ForgeMaterial Material { get; set; }

    /// <summary>
    /// Which side or end of the piece, for shapes that have one. Only ever
    /// written when it is not the default.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public ArmourSide Side { get; set; }
}
