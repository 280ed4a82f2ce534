using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Items;

/// <summary>A forge cell: what it is made of and whether it is a core
/// cell.</summary>
public readonly record struct ForgeCell(ForgeMaterial Material, bool IsCore);

/// <summary>
/// A forged weapon's whole description: its kind, grid size and cells.
/// </summary>
public sealed class ForgeBlueprint
{
    public ForgeWeaponKind Kind { get; set; }
    public int Width { get; set; }
    public int Height { get; set; }
    public List<ForgeCellData> Cells { get; set; } = new List<ForgeCellData>();

    /// <summary>How many string cells were trimmed off; left out of the
    /// JSON when zero.</summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public int StringTrim { get; set; }

    public ForgeBlueprint Clone()
    {
        return new ForgeBlueprint
        {
            Kind = Kind,
            Width = Width,
            Height = Height,
            Cells = Cells.Select(c => new ForgeCellData
                {
                    X = c.X,
                    Y = c.Y,
                    Layer = c.Layer,
                    Material = c.Material,
                })
                .ToList(),
            StringTrim = StringTrim,
        };
    }
}

/// <summary>One cell of a blueprint: its position, layer and material.</summary>
public sealed class ForgeCellData
{
    public int X { get; set; }
    public int Y { get; set; }
    public ForgeLayer Layer { get; set; }
    public ForgeMaterial Material { get; set; }
}
