using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Belnozo.Items;

/// <summary>
/// A piece of armour, as it is drawn and as it is forged.
/// </summary>
public sealed class ArmourBlueprint
{
    /// <summary>
    /// What the canvas meant when this piece was forged. An older piece is
    /// brought up to the current canvas by Migrate: boots from before version 2
    /// move up one cell, and pieces from before version 3 get their sides.
    /// </summary>
    public const int CurrentCanvasVersion = 3;

    public ArmourPieceKind Kind { get; set; }
    public int CanvasVersion { get; set; }

    public void Migrate()
    {
        // A version newer than current is pulled back down to current and left unchanged.
        if (CanvasVersion >= CurrentCanvasVersion)
        {
            CanvasVersion = CurrentCanvasVersion;
            return;
        }

        // Boots move up before any sides are assigned, so SideOf sees the cells in their final
        // places.
        if (CanvasVersion < 2 && Kind == ArmourPieceKind.Boots)
        {
            foreach (var cell in Cells)
                cell.Z += 1;
        }

        // Pieces from version 2 are not moved; they only get their sides.
        if (CanvasVersion < 3)
            foreach (var cell in Cells)
                cell.Side = ArmourForgeDesign.SideOf(Kind, cell);

        CanvasVersion = CurrentCanvasVersion;
    }

    public ArmourBlueprint Clone()
    {
        return new ArmourBlueprint
        {
            Kind = Kind,
            CanvasVersion = CanvasVersion,
            Cells = Cells.Select(c => new ArmourCellData
            {
                X = c.X, Y = c.Y, Z = c.Z, Material = c.Material, Side = c.Side
            }).ToList()
        };
    }

    public List<ArmourCellData> Cells { get; set; } = new();
}
