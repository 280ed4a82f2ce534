using System.Collections.Generic;
using Belnozo.World;

namespace Belnozo.World.Features;

/// <summary>
/// The world cells a structure's door occupies, the open/closed read on them,
/// and the reversible region built from them.
/// </summary>
public static class StructureDoorRegions
{
    /// <summary>Every cell of the door's local box that the structure's block map
    /// fills, in world coordinates with its resolved block. <c>CLIP</c> and
    /// <c>GLOW</c> cells are skipped.</summary>
    public static IEnumerable<(int wx, int wy, int wz, BlockType block)> WorldCells(
        StructureFeature building, StructureDoor door)
    {
        // Only authored prefabs have a block map; any other prefab gives no cells.
        if (building.Prefab is not AuthoredPrefab authored) yield break;
        var cells = StructureCells.Of(authored.Definition).Blocks;
        var style = authored.Style;
        for (int ly = door.Y0; ly <= door.Y1; ly++)
            for (int lz = door.Z0; lz <= door.Z1; lz++)
                for (int lx = door.X0; lx <= door.X1; lx++)
                {
                    if (!cells.TryGetValue((lx, ly, lz), out string? tok)) continue;
                    // These tokens are skipped to match SharesWithDetail, which treats them as
                    // carriers of quarter detail.
                    if (tok is "CLIP" or "GLOW") continue;
                    var (wx, wz) = building.ToWorldCell(lx, lz);
                    // Local y 0 lies one above GroundY.
                    yield return (wx, building.GroundY + 1 + ly, wz,
                        AuthoredPrefab.ResolveMaterial(tok, style));
                }
    }

    /// <summary>Every cell of the door's local box.</summary>
    public static IEnumerable<(int, int, int)> LocalCells(StructureDoor door)
    {
        for (int ly = door.Y0; ly <= door.Y1; ly++)
            for (int lz = door.Z0; lz <= door.Z1; lz++)
                for (int lx = door.X0; lx <= door.X1; lx++)
                    yield return (lx, ly, lz);
    }

    /// <summary>True while every resolved cell the door owns stands open (air).
    /// A door spanning no cells is not open.</summary>
    public static bool IsOpen(IVoxelSource world, StructureFeature building, StructureDoor door)
    {
        bool any = false;
        foreach (var (wx, wy, wz, _) in WorldCells(building, door))
        {
            any = true;
            // A single non-air cell is enough to read the door as closed, so the scan stops there.
            if (world.GetBlock(wx, wy, wz) != BlockType.Air) return false;
        }
        // With no resolved cells the door reads as closed, so an empty door never counts as open.
        return any;
    }

    /// <summary>Builds the reversible region from the structure's replayed cells.
    /// Returns an empty region when nothing resolved.</summary>
    public static DoorRegion ToRegion(StructureFeature building, StructureDoor door)
    {
        var cells = new Dictionary<(int, int, int), BlockType>();
        foreach (var (wx, wy, wz, block) in WorldCells(building, door))
            cells[(wx, wy, wz)] = block;
        return new DoorRegion(cells);
    }
}
