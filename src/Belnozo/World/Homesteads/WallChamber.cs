/*
 * Stores a chamber's cell totals and row runs, and checks whether a cell is in the chamber by
 * scanning every run.
 */
using System.Collections.Generic;

namespace Belnozo.World.Homesteads;

internal sealed record WallChamber(long Cells, long SumX, long SumZ, IReadOnlyList<CellRun> Runs)
{
    public bool Holds(int x, int z)
    {
        foreach (var run in Runs)
        {
            // The long cast keeps X0 + Len from overflowing int; that end is exclusive.
            if (run.Z == z && x >= run.X0 && x < (long)run.X0 + run.Len)
            {
                return true;
            }
        }

        return false;
    }
}
