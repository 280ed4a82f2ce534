/*
 * Shifts cells so the smallest X, Y and Z become zero, keeping each block and relative offset.
 */
using Belnozo.Items;
using Belnozo.World;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace Belnozo.Entities;

internal static class DungeonKeeperShapes
{
    public static List<(int X, int Y, int Z, BlockType Block)> NormalisedCells(List<AssetCellData> cells)
    {
        // Min throws on an empty sequence, so empty input returns early.
        if (cells.Count == 0) return new List<(int, int, int, BlockType)>();
        int minX = cells.Min(c => c.X);
        int minY = cells.Min(c => c.Y);
        int minZ = cells.Min(c => c.Z);
        return cells.Select(c =>
            (c.X - minX, c.Y - minY, c.Z - minZ, c.Block)).ToList();
    }
}
