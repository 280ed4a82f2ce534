using System.Collections.Generic;
using Belnozo.World;
using Belnozo.Items;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Fixed two-storey test house shared by the checks: plank foundation and upper floor over the
    /// same x range, with a stair between them.
    /// </summary>
    private static BuildingDesign TestBuilding()
    {
        BuildingDesign design = new();
        // The foundation's far edge is WallRise rather than a literal, so its extent follows that
        // constant.
        design.PaintFoundationRect(2, 2, WallRise, 11, true);
        design.ConfirmFoundation(BuildingMaterial.Plank);
        // The upper rectangle is painted after the foundation is confirmed; the floors are set one
        // at a time in this order.
        design.PaintUpperRect(2, 2, 9, 11, true);
        design.ConfirmUpperFloor(BuildingMaterial.Plank);
        // The stair is placed after both floors exist, so both storeys are in place for it.
        design.PlaceStair(8, 6, 2);
        return design;
    }

    private static Dictionary<(int, int, int), BlockType> BuildVoxels(BuildingDesign design)
    {
        Dictionary<(int, int, int), BlockType> voxels = new();
        // Later writes to the same coordinate overwrite earlier ones, so each position keeps only
        // the last block built there.
        design.Build((x, y, z, block) => voxels[(x, y, z)] = block, true);
        return voxels;
    }

    /// <summary>Runs the village-growth checks. Returns the failure count.</summary>
    public static int RunSettlementForgeChecks()
    {
        // Each Check adds to the total, so the sum is the failure count; the editor checks'
        // failures are included too.
        return Check("the square paves up to a building, and never over its floor", SquareChecks.SquarePavesUpToABuilding)
            + Check("a village street holds the village's level instead of climbing out of it", SquareChecks.AStreetHoldsTheVillagesLevel)
            + Check("a building's paved doorstep never swallows a hand-drawn street", SquareChecks.ABuildingsGroundNeverSwallowsAStreet)
            + Check("a planted tree grows even where a building banned trees", SquareChecks.ATreeGrowsWhereABuildingBannedThem)
            + Check("a building's yard is surfaced on the door side only", SquareChecks.ABuildingsYardIsSurfacedOnTheDoorSideOnly)
            + Check("a village street is surfaced like a road, not one flat colour", SquareChecks.AVillageStreetIsSurfacedLikeADirtRoad)
            + Check("the square fills around what a layout drew, rather than over it", SquareChecks.TheSquareFillsAroundWhatALayoutDrew)
            + Check("a road between villages ends where the village's own road does", SquareChecks.ARoadStopsWhereTheVillagesRoadEnds)
            + Check("every building in a layout is built, including on the square", SquareChecks.AllBuildingsIncludingTheSquareAreBuilt)
            + Check("a roof the shell cannot describe is kept, not replaced", SquareChecks.ANonPrimaryRoofIsKeptNotReplaced)
            + Check("a full village of real buildings fits the renderer's budget", SquareChecks.AFullVillageOfRealBuildingsFitsTheRenderer)
            + Check("spawn chances decide which layout a village gets", SquareChecks.SpawnChancesDecideWhichLayoutAVillageGets)
            + Check("neighbouring villages avoid repeating a layout", SquareChecks.NeighbouringVillagesAvoidRepeatingALayout)
            + Check("the cursor lands on the plane point it is over", SquareChecks.TheCursorLandsOnThePlanePointItIsOver)
            + Check("a layout survives being saved and reopened", SquareChecks.ALayoutSurvivesBeingSavedAndReopened)
            + Check("a laid-out building lands where the layout put it", SquareChecks.ALaidOutBuildingLandsWhereTheLayoutPutsIt)
            + RunSettlementEditorChecks();
    }
}
