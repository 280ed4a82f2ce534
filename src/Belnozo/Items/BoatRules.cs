using Belnozo.Rendering;

namespace Belnozo.Items;

/// <summary>
/// What a plank vessel needs before it can leave the yard: a flat bottom and a captain's seat
/// above it.
/// </summary>
public static class BoatRules
{
    /// <summary>Blocks to cells: the atelier builds in blocks of 4.</summary>
    public const int CellsPerBlock = 4;
    public const int FloorBlocksAcross = 3;
    public const int FloorBlocksLong = 6;
    public const int FloorCellsAcross = FloorBlocksAcross * CellsPerBlock;
    public const int FloorCellsLong = FloorBlocksLong * CellsPerBlock;

    /// <summary>
    /// The boat's flat floor: its level, the corner of the full square, and the first level above
    /// it where that square is no longer full.
    /// </summary>
    public readonly record struct Bottom(int Y, int X0, int Z0, int Top);

    /// <summary>
    /// The boat's flat floor, or null when it has none. A full square rather than the bounding box:
    /// sheer and gunwales must not be allowed to make 3 by 6 of what is largely air.
    /// </summary>
    public static Bottom? FindBottom(VehicleBlueprint machine)
    {
        // Too few cells to fill one 12 by 24 floor, so no floor is possible and the scan is
        // skipped.
        if (machine.Cells.Count < FloorCellsLong * FloorCellsAcross) return null;

        int minX = int.MaxValue, maxX = int.MinValue;
        int minZ = int.MaxValue, maxZ = int.MinValue;
        int loY = int.MaxValue, hiY = int.MinValue;
        foreach (VehicleCellData c in machine.Cells)
        {
            minX = Math.Min(minX, c.X); maxX = Math.Max(maxX, c.X);
            loY = Math.Min(loY, c.Y); hiY = Math.Max(hiY, c.Y);
            minZ = Math.Min(minZ, c.Z); maxZ = Math.Max(maxZ, c.Z);
        }
        int wide = maxX - minX + 1, across = maxZ - minZ + 1;
        // The floor's long side must run along x and its short side along z; a turned floor is not
        // found.
        if (wide < FloorCellsLong || across < FloorCellsAcross) return null;

        var solid = new HashSet<(int, int, int)>(machine.Cells.Count);
        foreach (VehicleCellData c in machine.Cells) solid.Add((c.X, c.Y, c.Z));

        // A prefix sum per level makes "is this full square solid?" four lookups rather than 288.
        var table = new int[(wide + 1) * (across + 1)];
        // Levels are scanned bottom up and squares in z then x order, so the lowest full square
        // with the smallest z, then x, wins.
        for (int y = loY; y <= hiY; y++)
        {
            Fill(table, solid, y, minX, minZ, wide, across);
            for (int z0 = 0; z0 + FloorCellsAcross <= across; z0++)
                for (int x0 = 0; x0 + FloorCellsLong <= wide; x0++)
                {
                    if (!Full(table, wide, x0, z0)) continue;

                    // Top is the first level above the floor where the same square is not full, or
                    // hiY + 1 when it stays full to the top.
                    int top = y + 1;
                    while (top <= hiY)
                    {
                        // This overwrites the table for the current level, which is safe only
                        // because the method returns right after.
                        Fill(table, solid, top, minX, minZ, wide, across);
                        if (!Full(table, wide, x0, z0)) break;
                        top++;
                    }
                    return new Bottom(y, minX + x0, minZ + z0, top);
                }
        }
        return null;
    }

    static void Fill(int[] table, HashSet<(int, int, int)> solid, int y, int minX, int minZ, int w, int d)
    {
        int stride = w + 1;
        Array.Clear(table);
        for (int z = 0; z < d; z++)
            for (int x = 0; x < w; x++)
            {
                int here = solid.Contains((minX + x, y, minZ + z)) ? 1 : 0;
                // Each entry holds the count of solid cells in the rectangle before it; row and
                // column 0 stay zero as the origin.
                table[(z + 1) * stride + x + 1] = here + table[z * stride + x + 1] + table[(z + 1) * stride + x] - table[z * stride + x];
            }
    }

    static bool Full(int[] table, int w, int x0, int z0)
    {
        int stride = w + 1, x1 = x0 + FloorCellsLong, z1 = z0 + FloorCellsAcross;
        // Inclusion-exclusion gives the square's count; full only when all 288 cells are solid.
        return table[z1 * stride + x1] - table[z0 * stride + x1] - table[z1 * stride + x0] + table[z0 * stride + x0]
            == FloorCellsLong * FloorCellsAcross;
    }

    /// <summary>
    /// Whether the captain's seat lies above the bottom, on or just over a cell of the boat.
    /// </summary>
    public static bool SeatAboard(VehicleBlueprint machine, Bottom bottom)
    {
        // The seat must be strictly above the floor level, whatever cells lie under it.
        if (machine.SeatY <= bottom.Y) return false;
        foreach (VehicleCellData c in machine.Cells)
            if (c.X == machine.SeatX && c.Z == machine.SeatZ && (c.Y == machine.SeatY || c.Y == machine.SeatY - 1))
                return true;
        return false;
    }

    /// <summary>Why the yard will not send the vessel afloat, or null when it will.</summary>
    public static string? Problem(VehicleBlueprint machine)
    {
        // Other vehicle kinds have no boat rules and always pass.
        if (machine.Kind != VehicleKind.Boat) return null;
        if (FindBottom(machine) is not { } bottom)
            return $"A BOAT NEEDS A FLAT BOTTOM {FloorBlocksAcross} BY {FloorBlocksLong} BLOCKS - {FloorCellsAcross} ACROSS, {FloorCellsLong} NOSE TO TAIL";
        if (!SeatAboard(machine, bottom))
            return "MARK THE CAPTAIN'S SEAT ON THE BOAT, ABOVE ITS BOTTOM";
        return null;
    }
}
