/*
 * Places a small cottage at a free spot through a DeskBench and returns its coordinates, then
 * checks whether a layout holds that cottage.
 */
using System.Linq;
using Belnozo.World.Features;

namespace Belnozo.Core;

public static partial class OnlineMayorSelfTest
{
    private static (int X, int Z) PlaceCottage(DeskBench bench)
    {
        var (cottageX, cottageZ) = bench.FreeSpot("cottage_small", 14);
        bench.PickRow("cottage_small");
        bench.ClickPlane(cottageX, cottageZ);
        return (cottageX, cottageZ);
    }

    /// <summary>
    /// Needs an exact match on name and both coordinates, so a cottage one cell off yields false.
    /// </summary>
    private static bool Has(SettlementLayout plan, int x, int z) =>
        plan.Buildings.Any((SettlementLayoutBuilding b) => b.Structure == "cottage_small" && b.X == x && b.Z == z);
}
