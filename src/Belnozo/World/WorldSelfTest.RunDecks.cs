/*
 * Runs the world self-test suite and counts its failures. Run and RunWaterCrossings each pass
 * their checks through WithPlannerVillages, which points Paths.SettlementsOverride at a fresh
 * temporary path and resets SettlementLayouts before and after, so saved layouts never reach the
 * checks. RunChecks adds up what every Check call returns, plus one for a failed RunInvariants and
 * the resource scatter count, prints a one-line summary and returns the total. WithDrawnLayout
 * does the same swap around checks that need one drawn village installed on disk. DeckJointFaults
 * builds a road over two flooded channels and measures how far it turns where the two bridge decks
 * meet; the last helpers wrap a single chunk and read the highest water under a bridge.
 */
using System.Numerics;
using Belnozo.Core;
using Belnozo.World.Features;

namespace Belnozo.World;

/// <summary>
/// No-deps checks for the world pipeline. Run with <c>WorldSelfTest.Run()</c>.
/// </summary>
public static partial class WorldSelfTest
{
    /// <summary>
    /// The run in crosses two channels the junction has to meet. Land is held between them
    /// so the two decks do not flow into each other - and so they are two decks at all,
    /// because they are two crossings.
    /// </summary>
    private static List<string> DeckJointFaults()
    {
        // An empty list means the junction passed. Each early return below also adds a fault, so a
        // fixture that stops producing a junction shows red rather than passing without testing
        // anything.
        var faults = new List<string>();
        var land = new PondLand();
        // Sites are read from the dry pond land; only the road source further down is given the
        // flooded copy.
        var sited = new SettlementSites(seed: WrapSeed, terrain: land,
            isles: null, drawsLayouts: true);

        // A null result is recorded as a fault, not skipped.
        Wrap? wrap = FindWrap(sited, 3);
        if (wrap == null)
        {
            faults.Add("no village on the fixture's land is approached round its rim: "
                + "no junction was tested");
            return faults;
        }

        // outward is the unit direction from the village centre to its gate, and across is that
        // direction turned a quarter turn (-y, x). Both channels are laid along across, so they
        // cut the way in square.
        Vector2 outward = Vector2.Normalize(wrap.Value.Gate - wrap.Value.Centre);
        Vector2 across = new(-outward.Y, outward.X);
        // The usable stretch runs from 10 past the gate to 10 short of the bubble's arc, measured
        // outward from the centre.
        float entryT = Vector2.Distance(wrap.Value.Gate, wrap.Value.Centre);
        float from = entryT + 10f;
        float to = wrap.Value.Bubble - 10f;
        // 38 is the full span of the two channels: centres at mid ± 12, each 7 to a side, so the
        // outer banks sit at mid ± 19. For example, from = 50 and to = 88 gives mid = 69, channels
        // centred at 81 and 57, and water from 50 to 88 exactly.
        if (to - from < 38f)
        {
            faults.Add($"the fixture's run in from {entryT:0} to {wrap.Value.Bubble:0} has "
                + "no room clear of the arc and the gate for two channels: nothing was "
                + "tested");
            return faults;
        }

        // Both crossings square across the one run in, so the two decks come out square
        // with each other and every hand fault the junction could have is in play.
        float mid = (from + to) * 0.5f;
        // 7 + 5 sets each centre 12 from mid. The centres are then 24 apart, so the inner banks
        // stand 10 apart, which is the gap the log line below prints.
        Vector2 right = wrap.Value.Centre + outward * (mid + 7f + 5f);
        Vector2 left = wrap.Value.Centre + outward * (mid - 7f - 5f);
        // A fresh PondLand, so the land the sites were read from keeps no water.
        var flooded = new PondLand();
        // Each channel runs 600 to either side of the run in, far past the village, so the road
        // cannot step round its end.
        flooded.FloodChannel(right - across * 600f, right + across * 600f, 7f);
        flooded.FloodChannel(left - across * 600f, left + across * 600f, 7f);

        var source = new RoadSource(sited, flooded, WrapSeed);
        // A null ramp means no crossing was drawn, and that is recorded as a fault.
        List<Vector2>? ramp = source.RampLineFor(wrap.Value.Home, wrap.Value.Partner, true);
        if (ramp == null)
        {
            faults.Add("no ramp was drawn over the fixture's two channels, so no junction "
                + "was tested");
            return faults;
        }

        // The collection expression copies the ramp's points into an array for DeckLinesOver.
        List<Vector2[]> channels = source.DeckLinesOver([.. ramp]);
        Console.WriteLine($"    the fixture's village at ({wrap.Value.Home.X},{wrap.Value.Home.Z}) "
            + $"with two channels {14f:0} wide "
            + $"{10f:0} apart across its way in: {channels.Count} deck(s) over them");
        // Exactly two decks are needed. One deck means the ground read both channels as a single
        // crossing, and there is then no joint to measure.
        if (channels.Count != 2)
        {
            faults.Add($"{channels.Count} deck(s) were drawn over the fixture's two channels, "
                + "not two: the ground read one crossing rather than a junction, so nothing "
                + "was tested");
            return faults;
        }

        // Both decks are built at the same deckY, so they differ only in plan.
        var first = new BridgeFeature(channels[0], deckY: 100);
        var second = new BridgeFeature(channels[1], deckY: 100);
        // The gap runs from the end of the first deck to the start of the second, so it takes the
        // list order to be the order along the road. It is compared with PondClearance.
        float join = Vector2.Distance(first.Span.B, second.Span.A);
        if (join > PondClearance)
        {
            faults.Add($"the two decks stand {join:0} apart, past RoadSource.JoinGap "
                + $"({PondClearance:0}): not a junction, so nothing was tested");
            return faults;
        }

        // arc is where the way in meets the bubble's edge, the outer end of the run.
        Vector2 arc = wrap.Value.Centre + outward * wrap.Value.Bubble;
        // The arc point goes with the first deck and the gate with the second, the two ends of the
        // run in.
        float turn = DeckTurn(first, arc, first.Span.B, second, second.Span.A,
            wrap.Value.Gate);
        Console.WriteLine($"    the junction at ({first.Span.B.X:0},{first.Span.B.Y:0}) stands "
            + $"{join:0} apart, turning {turn:0.#} degrees from one deck to the next");
        // Once a real junction exists, this is the only fault it can add.
        if (turn > BridgeFeature.MaxTurnDegrees)
        {
            faults.Add($"the junction at ({first.Span.B.X:0},{first.Span.B.Y:0}) turns "
                + $"{turn:0.#} degrees, past BridgeFeature.MaxTurnDegrees "
                + $"({BridgeFeature.MaxTurnDegrees:0})");
        }
        return faults;
    }

    /// <summary>
    /// Returns the number of failed checks, so zero means the whole world suite passed.
    /// </summary>
    public static int Run()
    {
        // The whole run is parameterised on one layout, and that layout comes from the
        // saved file under %AppData% - which is the player's, not the build tree's.
        // Without this every villager a checkout has ever saved turns a check red, on
        // the far side of the plot from anything wrong with the code.
        // `SettlementLayouts` memoises on first read, so a layout read for some other
        // reason earlier in this run would outlive the override being set - hence the
        // reset before the checks, and again after them so this run does not leave its
        // own behind.
        return WithPlannerVillages(() => RunChecks());
    }

    /// <summary>
    /// Runs the water-crossing checks under the same overridden planner villages as
    /// <see cref="Run"/>.
    /// </summary>
    public static int RunWaterCrossings()
    {
        // The override keeps the villages those checks build off the player's saved
        // layouts.
        return WithPlannerVillages(RunWaterCrossingChecks);
    }

    /// <summary>
    /// Runs <paramref name="checks"/> with the planner's layout location pointed at an
    /// empty temporary folder, so the checks that build villages measure only their own
    /// ground, and restores the previous location afterwards.
    /// </summary>
    internal static int WithPlannerVillages(Func<int> checks)
    {
        // The earlier override is saved so a caller that set its own gets it back.
        string previous = Paths.SettlementsOverride;
        // The Guid makes the path unique to this call. The path is only named here, never created
        // or deleted.
        Paths.SettlementsOverride = Path.Combine(Path.GetTempPath(),
            "belnozo_selftest_no_layouts_" + Guid.NewGuid());
        // The reset comes after the override is set, so the next read of the layouts goes to the
        // new path.
        SettlementLayouts.Reset();
        // try/finally restores the old path and clears the memo even when the checks throw.
        try
        {
            return checks();
        }
        finally
        {
            Paths.SettlementsOverride = previous;
            SettlementLayouts.Reset();
        }
    }

    /// <summary>
    /// The same as the overload below, with the ring-cliff village from DrawnVillageFixture.
    /// </summary>
    private static T WithDrawnLayout<T>(Func<T> checks)
        => WithDrawnLayout(DrawnVillageFixture(), checks);

    /// <summary>
    /// <paramref name="checks"/> with <paramref name="drawn"/> the only layout in play,
    /// installed as disk data through <see cref="SettlementLayoutDatabase"/> in a
    /// temporary folder, which is removed again afterwards.
    /// </summary>
    private static T WithDrawnLayout<T>(SettlementLayout drawn, Func<T> checks)
    {
        // A unique folder per call, so two installs never share files.
        string overrideTo = Path.Combine(Path.GetTempPath(),
            "belnozo_selftest_drawn_village_" + Guid.NewGuid());
        string previous = Paths.SettlementsOverride;
        try
        {
            // The save happens before the override moves, so a failed save leaves Paths as it was;
            // the finally block restores it anyway and tries to delete the folder.
            new SettlementLayoutDatabase(overrideTo).Save(drawn);
            Paths.SettlementsOverride = overrideTo;
            SettlementLayouts.Reset();
            // Reading All through the fresh reset proves the disk round trip: exactly one layout,
            // carrying its one gate.
            var stats = SettlementLayouts.All;
            if (stats.Count != 1 || stats[0].Gates.Count != 1)
            {
                // This is thrown inside the try, so the override and memo are still restored
                // before it escapes.
                throw new InvalidOperationException(
                    $"the drawn-village fixture did not install: {stats.Count} "
                    + $"layout(s) in play, {(stats.Count == 1 ? stats[0].Gates.Count : 0)} "
                    + "gate(s) on the first");
            }
            return checks();
        }
        finally
        {
            Paths.SettlementsOverride = previous;
            SettlementLayouts.Reset();
            try
            {
                // DirectoryNotFoundException is an IOException, so a folder that was never written
                // is also passed over here. Any other exception still escapes.
                Directory.Delete(overrideTo, recursive: true);
            }
            catch (Exception ex) when (ex is IOException
                or UnauthorizedAccessException)
            {
                // Left for the OS to reap; flagging it would go red for a path the
                // checkout no longer has.
            }
        }
    }

    /// <summary>
    /// A drawn village: a ring of cliff cells 100-150 from the centre, and a single gate on
    /// the cell beyond its wall.
    /// </summary>
    private static SettlementLayout DrawnVillageFixture()
    {
        // The gate sits at Z = -132. Straight down -Z the cosine is zero, so the ring's radius
        // there is 100 and the cliff cell is (0, -100). That puts the gate 32 cells, two steps of
        // 16, beyond the wall.
        var layout = new SettlementLayout
        {
            Id = "selftest_drawn_village",
            Name = "Self-test Drawn Village",
            Kind = "village",
            Chance = 100,
            Gates = [new SettlementLayoutCell { X = 0, Z = -(100 + 16 + 16) }],
        };
        // 96 steps of 3.75 degrees each go once round the centre.
        for (int step = 0; step < 96; step++)
        {
            float angle = step * (MathF.PI * 2f) / 96;
            // The radius is 150 on the X axis, where |cos| = 1, and 100 on the Z axis, where it is
            // 0. The ring is therefore wider east-west than north-south.
            float radius = 100f + 50f * MathF.Abs(MathF.Cos(angle));
            // Coordinates are rounded to whole cells, so nearby steps can land on close but
            // distinct cells.
            layout.Cliffs.Add(new SettlementLayoutCell
            {
                X = (int)MathF.Round(MathF.Cos(angle) * radius),
                Z = (int)MathF.Round(MathF.Sin(angle) * radius),
            });
        }

        return layout;
    }

    /// <summary>
    /// Every check runs whatever happened to the ones before it, and the count is their sum.
    /// </summary>
    private static int RunChecks()
    {
        // Starts at zero; each Check result below adds to it.
        int fails = 0;

        fails += Check("settlement sites are deterministic",
            () => SiteSearchRepeats());

        fails += Check("settlement sites sit on dry, buildable land",
            () => SitesStandAboveWater());

        fails += Check("chunk generation is deterministic",
            () => SiteChunkRepeats());

        fails += Check("roads are planned between settlements",
            () => RoadFound());

        fails += Check("a road crosses at least one planning cell boundary",
            () => CrossCellRoadFound());

        fails += Check("the land keeps large flat shelves for building",
            () => FlatDiscsExist());

        fails += Check("cliffs are sheer walls with walkable gullies through them",
            () => CliffTransects());

        // This check covers only the tall-bank half; the step and hang halves are checked
        // elsewhere, as its name says.
        fails += Check("a river's water meets its banks (tall-bank half; RN4a/RN5 carry the step and hang halves)",
            () => RiverBanksStayLow());

        fails += Check("the ground does not step where two biomes meet",
            () => BiomeBordersStaySmooth());

        fails += Check("a bridge lands on dry ground at both ends, and its road stays on its deck",
            () => BridgesEndOnLand());

        fails += Check("a road that crosses a river carries a bridge",
            () => PoiCorridor_WherePlansTheCrossing());

        fails += Check("a road arrives level with the bridge deck it meets",
            () => PoiDeck_ArrivesLevelWithABridge());

        fails += Check("a road never runs through a village that is not its destination",
            () => Road_BypassesVillages());

        fails += Check("through-traffic swings around a bystander village",
            () => Road_DoesNotWalkPastVillages());

        fails += Check("a road wraps around a village to reach a far-side gate",
            () => Road_WrapsAroundAVillage());

        fails += Check("every settlement with a neighbour in reach gets a road",
            () => Road_LinksEveryReachableSettlement());

        fails += Check("road is continuous across cell boundaries",
            () => Road_Continuity());

        fails += Check("road surface is level across its width",
            () => RoadSurface_IsLevelAcrossItsWidth());

        fails += Check("roads never run below the waterline",
            () => Road_NeverRunsSubmerged());

        fails += Check("a road along the waterline sits on the sand, and only ground under the plane gets a causeway",
            () => Road_RunsAlongTheWaterlineOnSand());

        fails += Check("a road across a bank builds a graded slope, not a wall",
            () => Road_GradesUpRealBanks());

        fails += Check("a road never climbs a cliff in one stride",
            () => Road_DoesNotClimbCliffs());

        fails += Check("a road's shoulder is never a wall",
            () => CheckShoulderFaces());

        fails += Check("a drowned river channel is standing water to the road router",
            () => CheckChannelLattice());

        fails += Check("no point of interest stands on a road",
            () => CheckPoiGroundClear());

        fails += Check("roads keep out of standing water",
            () => CheckRoadsKeepOutOfWater());

        fails += Check("roads go round lakes",
            () => CheckRoadsGoRoundLakes());

        fails += Check("a crossing keeps clear of a fall's lip: it slides along the road where it can, and is counted where it cannot",
            () => CheckLipMovesCrossing());

        fails += Check("a road never leaves graded ground under water",
            () => CheckGradingAboveWaterline());

        fails += Check("every cell that plans a road draws the same one",
            () => CheckRoadsIndependentOfOrder());

        fails += Check("a shore route wraps a bay, takes an isthmus and crosses at the neck",
            () => ShoreRouteBendsRoundTheHead());

        fails += Check("the carriageway stays walkable",
            () => RoadLeavesHeadroom());

        fails += Check("no village stands in water, and villages still exist",
            () => VillagesStandOnDryGround());

        // The name interpolates FloatCoordSlack to two decimals, so the printed tolerance follows
        // that constant.
        fails += Check("the river field cannot change faster than the freeboard rule assumes " +
                       $"(+/-{FloatCoordSlack:F2} m of float32 at world scale)",
            () => RiverFieldIsContinuousAtColumns());

        fails += Check("a village is built at each settlement site",
            () => VillageIsBuilt());

        fails += Check("no village has more than the allowed number of houses",
            () => VillagesCapTheirHouses());

        fails += Check("village buildings never overlap each other",
            () => BuildingsKeepApart());

        fails += Check("village square is flat and every building stands flat on its own plot",
            () => PlazaAndBuildingsStandOnTheirGround());

        fails += Check("the smoothed ground reading rounds its mean instead of flooring it",
            () => PlazaReadingIsFloored());

        fails += Check("the whole square is one level, and no trench where a yard meets it",
            () => SquareIsOneLevelWithShippedLayouts());

        fails += Check("a building's ground height never strays from its anchor",
            () => HeightClampHoldsBothWays());

        fails += Check("villages contour to the terrain without cliffing between neighbours",
            () => StreetsStepWithTheGround());

        fails += Check("villages are accepted on ground the old flat-site rule refused",
            () => SomeVillageStandsOnAHill());

        fails += Check("the village plane sits in the middle of its ground, not at the bottom",
            () => PlaneSitsMidBuiltGround());

        fails += Check("a drawn cliff line decides where the village's edge falls",
            () => DrawnCliffHoldsThePlane());

        fails += Check("the rim cliff curves around a building with a gap, never against it",
            () => CutFaceSparesTheBuilding());

        fails += Check("the ground round a building keeps its own colour",
            () => UnpavedYardsAreNotFloors());

        fails += Check("a tundra village keeps its snow right up to the walls",
            () => TundraYardTakesItsMantle());

        fails += Check("paving stays bare, whoever laid it",
            () => PavedMeansALaidSurface());

        // Each VillageChecks check gets its own new instance, so none of them sees state left by
        // another.
        fails += Check("no village building stands buried in the terrain around it",
            () => new VillageChecks().GroundMeetsBuildings());

        fails += Check("a whole village stands inside its own narrow height band",
            () => new VillageChecks().ThresholdsStayInBand());

        fails += Check("houses are hollow and have a doorway",
            () => new VillageChecks().HouseInteriorIsOpen());

        fails += Check("a house roof runs all the way to a one-voxel ridge",
            () => new VillageChecks().RoofHasOneRidge());

        fails += Check("a two-storey house has a stair actually connecting its floors",
            () => new VillageChecks().StairRunsUp());

        fails += Check("no vegetation grows inside a village square",
            () => new VillageChecks().SiteIsClearOfPlants());

        fails += Check("village fronts stand on the square's build lines, facing the well",
            () => new VillageChecks().BuildingsFaceThePlaza());

        fails += Check("a building bans trees far wider than it claims ground",
            () => new VillageChecks().ApronBansTreesPastItsClaim());

        fails += Check("a feature never re-grades ground another already claimed",
            () => new VillageChecks().PathKeepsPlacedColumns());

        fails += Check("the land outside a building's walls is left exactly as it lies, and the door gets its step",
            () => new VillageChecks().CottageDoorStepsDownToLand());

        fails += Check("in a built village the land runs untouched to every wall, and every door has its step",
            () => new VillageChecks().DoorsMeetTheLand());

        fails += Check("the village ground holds a flat shoulder and then cliffs to the land",
            () => new VillageChecks().PlazaEdgeFallsInOneFace());

        fails += Check("a road meets the village square without a step",
            () => new VillageChecks().RoadLeavesGently());

        // All the NPC spot, villager and lookup checks below feed the same running total.
        fails += Check("a marked NPC spot survives save, export and rotation",
            () => new VillageChecks().NpcSpotSurvivesRoundTrip());
        fails += Check("every villager stands at their own trade's building",
            () => VillagersSpawnAtTheirBuildings());
        fails += Check("villagers are populated once and culled when left behind",
            () => VillagersHoldStillAndCullWhenLeftBehind());

        fails += Check("village buildings keep out of rivers and the sea",
            () => SeedWithVillageBuildings());
        fails += Check("the nearest-village lookup really finds the nearest one",
            () => NearestReturnsTheClosestSite());
        fails += Check("the settlement lookup knows when you stand in a village",
            () => SiteAtCoversTheVillageOnly());
        fails += Check("prefab rotation preserves volume and moves asymmetric parts",
            () => StampRotationsAgreeOnTheFloor());
        fails += Check("prefab clipping drops only what falls outside the chunk",
            () => StampShiftMovesByTheOffset());

        fails += Check("every village has somewhere to live in it",
            () => EveryVillageHasHomes());
        fails += Check("every village has a town hall standing in it",
            () => EveryVillageHasATownHall());

        fails += Check("every building a layout draws gets the villager who works there",
            () => WorkedBuildingsOutsideTheClaimGetTheirWorkers());

        // This and the next check test which layouts villages are actually built from.
        fails += Check("the one drawn layout is what villages are actually built from",
            () => TakeLayoutShares());

        fails += Check("shares that do not total 100 still build every village from a drawn layout, weighed against each other",
            () => WeighTheShares());

        fails += Check("opening a saved village and saving it keeps every part of it",
            () => EditingACopyTouchesNothingElse());

        fails += Check("no two villages stand close enough to read as neighbours",
            () => CheckVillageSpacing());
        fails += Check("villages keep their distance, and the country between them is a walk",
            () => CheckVillageSpacingAcrossSeeds());

        fails += Check("a biome named close in is still named zoomed out",
            () => CheckNamedRegions());

        fails += Check("the sky is not paid for",
            () => CheckAirColumnsAreCheap());

        fails += Check("the world is not mostly water, and has mountains in it",
            () => CheckBiomesAreNotBanned());

        fails += Check("a full-size map survey is quick enough to take while playing",
            () => CheckSurveyScalesWithArea());

        fails += Check("a village on the close map is real buildings, not boxes",
            () => CheckSurveyedVillagesHaveRoofs());

        // The map, model, mesher, light, column, biome and prefab checks stand once, in
        // RunInvariants, each under its own name there; any of them failing fails the run.
        fails += RunInvariants() ? 0 : 1;

        fails += Check("a POI's own interior replaces the building's baked collision, not adds to it",
            () => The_Building_Dropping_Is_Not_A_Wall_On_Top_Of_The_Table());
        fails += Check("a real village building is dark inside and lit by its own lantern",
            () => A_Village_House_Is_Dark_Inside_Until_Its_Lantern_Lights_It());
        fails += Check("every village building carries at least one lantern",
            () => EveryVillageBuilding_CarriesTheLanternThatLightsIt());

        fails += Check("a flat sea meshes flat",
            () => WaterRamps_OnlyStepOnAValuesBoundaryNotAcrossOne());
        fails += Check("a one-voxel water step meshes as a ramp, not a wall",
            () => WaterHangsAOneVoxelStepFromLand());
        fails += Check("a tall water step meshes as a sheet, not a notch",
            () => WaterRidgeHangsATwoVoxelWaterfall());

        // The resource scatter checks return their own failure count, which is added whole.
        fails += RunResourceScatterChecks();

        int mem = fails;
        // The message prints fails; mem holds the same value.
        Console.WriteLine(mem != 0 ? $"{fails} world check(s) FAILED." : "All world checks passed.");
        // The count goes back through WithPlannerVillages to Run's caller.
        return fails;
    }

    /// <summary>
    /// A neighborhood in which only the given chunk exists, at that chunk's OriginY, with
    /// worldFloor set.
    /// </summary>
    private static Neighborhood Surrounded(Chunk chunk)
        => new(SurroundedChunks(chunk), chunk.OriginY, worldFloor: true);

    /// <summary>
    /// The 27 slots form a 3 × 3 × 3 block. Index 13 (9 + 3 + 1) is the centre, so the chunk sits
    /// there and every neighbour is null.
    /// </summary>
    private static Chunk[] SurroundedChunks(Chunk chunk) => [null, null, null, null, null, null, null, null, null, null, null, null, null, chunk, null, null, null, null, null, null, null, null, null, null, null, null, null];

    /// <summary>
    /// Reads the highest water surface along each segment of the bridge path at the bridge's half
    /// width, and returns the largest.
    /// </summary>
    private static int WaterUnderDeck(BridgeFeature bridge, ITerrainSampler terrain)
    {
        // The -1 comes back untouched for a path of fewer than two points, or when every reading
        // is below it.
        int top = -1;
        for (int i = 0; i + 1 < bridge.Path.Count; i++)
        {
            // Consecutive points i and i + 1 make each segment, so a path of n points gives n - 1
            // readings.
            top = Math.Max(top, terrain.MaxWaterSurfaceAlong(bridge.Path[i], bridge.Path[i + 1], bridge.HalfWidth));
        }

        return top;
    }
}
