/*
 * Holds the settlement checks for the self-test, plus helpers that describe a small two-storey
 * plank building and turn it into a coordinate-to-block map. The entry point gathers checks from
 * two fixture objects and adds up their failure counts.
 */
using System.Collections.Generic;
using Belnozo.World;
using Belnozo.Items;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    private static BuildingDesign TestBuilding()
    {
        BuildingDesign design = new();
        // Each storey is painted first and then confirmed with a material, and the foundation
        // comes before the upper floor. The stair is placed only after both floors exist.
        design.PaintFoundationRect(2, 2, WallRise, 11, true);
        design.ConfirmFoundation(BuildingMaterial.Plank);
        design.PaintUpperRect(2, 2, 9, 11, true);
        design.ConfirmUpperFloor(BuildingMaterial.Plank);
        design.PlaceStair(8, 6, 2);
        return design;
    }

    private static Dictionary<(int, int, int), BlockType> BuildVoxels(BuildingDesign design)
    {
        Dictionary<(int, int, int), BlockType> voxels = new();
        // The callback writes each emitted block under its coordinate key. If two blocks land on
        // the same cell, the later one overwrites the earlier, so the map keeps one block per
        // cell.
        design.Build((x, y, z, block) => voxels[(x, y, z)] = block, true);
        return voxels;
    }

    /// <summary>Runs the village-growth checks. Returns the failure count.</summary>
    public static int RunSettlementForgeChecks()
    {
        // Most checks come from this fixture's methods, passed as delegates. The rest come from
        // the game fixture on the next line.
        var cases = new TestCases();
        var game = new GameChecks();
        // The checks are joined with `+` rather than a short-circuit operator, so every check runs
        // even after an earlier one fails. The total is the summed failure count, including the
        // editor checks.
        return Check("the square paves up to a building, and never over its floor", cases.PlazaPavesYardsButNotFloors)
            + Check("a village street holds the village's level instead of climbing out of it", cases.StreetWithoutLayoutsIsPlanned)
            + Check("a building's paved doorstep never swallows a hand-drawn street", cases.RoadPaintsOnlyItsDrawnTile)
            + Check("a planted tree grows even where a building banned trees", cases.VillageTreeSkipsClaimedGround)
            + Check("a building's yard is surfaced on the door side only", cases.DoorstepBlendsIntoYard)
            + Check("a village street is surfaced like a road, not one flat colour", cases.StreetSurfaceVaries)
            + Check("the square fills around what a layout drew, rather than over it", cases.PlazaKeepsDrawnBuildings)
            + Check("a road between villages ends where the village's own road does", cases.StreetEndMeetsHighway)
            + Check("every building in a layout is built, including on the square", cases.FullLayoutKeepsEveryBuilding)
            + Check("a roof the shell cannot describe is kept, not replaced", cases.ImportedBuildingsKeepTheirRoofs)
            + Check("a full village of real buildings fits the renderer's budget", cases.VillageFitsQuadBudget)
            + Check("spawn chances decide which layout a village gets", cases.LayoutChanceIsHonoured)
            + Check("neighbouring villages avoid repeating a layout", game.SettlementLayoutsVary)
            + Check("the cursor lands on the plane point it is over", game.ForgeScreenPlaneRoundTrips)
            + Check("a layout survives being saved and reopened", game.LayoutLibraryNamesAndPersists)
            + Check("a laid-out building lands where the layout put it", game.StructureBuildsWhereDrawn)
            + RunSettlementEditorChecks();
    }
}
