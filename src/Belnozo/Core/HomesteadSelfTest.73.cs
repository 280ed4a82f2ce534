using System.Diagnostics;
using System.Numerics;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;
using Belnozo.World.Homesteads;

namespace Belnozo.Core;

internal static partial class HomesteadSelfTest
{
    /// <summary>
    /// Voxel truth: a wild scene over 6,400 voxels of the planner's world, the tightest accepted squares of each kind
    /// chosen from it, and the ring round each of them read column by column and block by block.
    /// </summary>
    private static int WildVoxelTruthChecks(TerrainGenerator planned)
    {
        int failures = 0;
        HomesteadRules rules = WildBook;
        // The unplanned generator uses the same seed, so any block that differs from it was put
        // there by a feature.
        TerrainGenerator bare = TerrainGenerator.Unplanned(4242);
        bare.PrepareRivers().Wait();
        RectI window = new(-3200, -3200, 3200, 3200);
        Stopwatch watch = Stopwatch.StartNew();
        WildScene scene = WildScene.Build(planned, window, null, rules);
        // Only the building of the scene is timed.
        double seconds = watch.Elapsed.TotalSeconds;
        List<(SquareKey Square, double Gap, OffenderKind Kind)> accepted = [];
        // The grid steps by 200 from -2800 to 2600, giving 28 × 28 = 784 squares. Every square
        // lies inside the 6,400-voxel window with room left for its ring.
        for (int x = -2800; x <= 2600; x += 200)
        for (int z = -2800; z <= 2600; z += 200)
        {
            SquareKey square = new(x, z);
            if (!scene.Check(square).Ok) continue;
            SquareBox box = square.Box(rules.Span);
            // With no keep-outs in the scene the gap stays infinite and the kind stays Unknown, so
            // such a square sorts last.
            double nearest = double.PositiveInfinity; OffenderKind kind = OffenderKind.Unknown;
            foreach (IWildKeepOut keepOut in scene.KeepOuts)
            {
                // A margin of -1 means the keep-out asks for the book's travel margin instead of a
                // margin of its own.
                double margin = keepOut.Margin == -1 ? rules.TravelMarginVoxels : keepOut.Margin;
                // The gap is measured past the margin, so a small gap marks a square that only
                // just passed.
                double gap = keepOut.Shape.Gap(box) - margin;
                if (gap < nearest) { nearest = gap; kind = keepOut.Kind; }
            }
            accepted.Add((square, nearest, kind));
        }
        // the tightest seven of each kind first, then the tightest of any kind up to twenty
        List<(SquareKey Square, double Gap, OffenderKind Kind)> chosen = [];
        // Each kind gets its own pass first, so villages, roads and places are all represented
        // before the remaining slots go to whatever is tightest overall.
        foreach (OffenderKind kind in new[] { OffenderKind.Village, OffenderKind.Road, OffenderKind.Poi })
        {
            int taken = 0;
            // Ties are broken by MinX and then MinZ, so the same squares are chosen on every run.
            foreach ((SquareKey Square, double Gap, OffenderKind Kind) candidate in accepted.Where(t => t.Kind == kind).OrderBy(t => t.Gap).ThenBy(t => t.Square.MinX).ThenBy(t => t.Square.MinZ))
            {
                // No kind may take more than seven slots.
                if (taken == 7) break;
                // IsApart keeps chosen squares from crowding one another, so a cluster of
                // neighbouring tight squares does not fill the list.
                if (IsApart(chosen, candidate)) { chosen.Add(candidate); taken++; }
            }
        }
        foreach ((SquareKey Square, double Gap, OffenderKind Kind) candidate in accepted.OrderBy(t => t.Gap).ThenBy(t => t.Square.MinX).ThenBy(t => t.Square.MinZ))
        {
            // Twenty is the total. The kind passes fill up to 21 slots, so this pass adds squares
            // only when a kind had too few apart candidates.
            if (chosen.Count == 20) break;
            if (IsApart(chosen, candidate)) chosen.Add(candidate);
        }
        // The ring is each margin less the reach of its kind and two more voxels. With a road
        // margin of 75 and a shoulder of 24, as the checks below name them, the road ring is 75 -
        // 24 - 2 = 49. With a village margin of 100 and a taper of 30 it is 100 - 30 - 2 = 68.
        // Casting to int drops any fraction of the reach.
        int roadRing = rules.RoadMarginVoxels - (int)ReachOf(OffenderKind.Road) - 2;
        int villageRing = rules.VillageMarginVoxels - (int)ReachOf(OffenderKind.Village) - 2;
        // The narrowest of the three rings is used for every square. A place has no reach, so only
        // the two voxels come off its margin, e.g. 100 - 2 = 98.
        int ring = Math.Min(roadRing, Math.Min(villageRing, rules.PoiMarginVoxels - 2));
        // When nothing is chosen, the empty Max is replaced by 0.
        Console.WriteLine($"    the scene over 6,400 voxels took {seconds:F1} s, holds {scene.KeepOuts.Count} keep-outs; {accepted.Count} squares of the grid are accepted; the twenty chosen are within {(chosen.Count == 0 ? 0d : chosen.Max(c => c.Gap)):F0} voxels of a margin (nearest kinds: {string.Join(", ", chosen.GroupBy(c => c.Kind).Select(g => $"{g.Key} {g.Count()}"))}); the ring is {ring} voxels wide (road {roadRing}, village {villageRing}, place {rules.PoiMarginVoxels - 2})");
        failures += Check("VOXEL TRUTH, THE RING: generate the square and the ring round each of TWENTY ACCEPTED SQUARES - the tightest accepted squares of each kind of 6,400 voxels of the planner's world, a ring as wide as the margin less the widest reach of what it keeps off - once with the planner and once with nothing planned: not one column above the dungeons that a feature BUILT on (claimed, moved by more than two voxels, or laid a made block in) lies in it, so no road, building, bridge or ground a feature made lies in it; what is soft (smoothed ground, trees kept off) is counted, never refused",
            () => RingHoldsNothingBuilt(planned, bare, window, scene, chosen, ring));
        failures += Check("VOXEL TRUTH, BLOCK BY BLOCK, THE WHOLE MARGIN (the row's words, the L0 review's m1): in the ring of a HUNDRED (the widest margin) round the same twenty accepted squares, not one block a feature MADE (pavement, a deck, timber, masonry, a lamp, a sign - anything but the land's own ground, rock, water, snow and plants) lies within 75 of the square (the road's, the bridge's and the tunnel's margin, the narrowest), and none but a road's, a bridge's or a tunnel's within a hundred - read from the blocks the planner put there, not from the shapes",
            () => MarginHoldsNoMadeBlock(planned, bare, window, chosen));
        failures += Check("VOXEL TRUTH, THE SHAPES DOMINATE THE FEATURES: round roads, places, villages, bridges and tunnels of the planner's world, every column a feature BUILT on lies within the drawn shape of a keep-out plus the reach of its kind (a road's shoulder 24, a village's taper 30, nothing for a place) - so a margin from the drawn edge is a margin from every block",
            () => ShapesDominateFeatures(planned, scene));
        failures += Check("... AND THE METHOD CAN SEE: round a square laid ON a road, on a place of the wilds and on a village's well - the same comparison finds the road's, the place's and the village's blocks (so a ring that reads zero is zero, not blind)",
            () => MethodCanSee(planned, bare, window, scene));
        failures += Check("... AND IT SEES WHAT CLAIMS NO GROUND (the L0 review's m2): a bridge claims none of its columns and moves no height over the water, yet the comparison calls its deck's columns BUILT by the made blocks it lays; the walls, tunnel portals, signs and notice boards of the fixture window are judged by the same blocks (each kind's columns built, and how many only their blocks show, counted)",
            () => MethodSeesUnclaimed(planned, bare, window));
        return failures;
    }

    private static List<PoiBlueprint> WildLibrary()
    {
        List<PoiBlueprint> library = EarthworksSelfTest.E3Library();
        foreach (string id in new[] { "poi_blackstake_hold", "poi_blackstake_hold_burned" })
        {
            // Both ids get the same fixture camp: a single cottage 20 voxels east of the camp's
            // middle.
            PoiBlueprint camp = new() { Id = id, Name = "Fixture camp", Tier = 1, Chance = 0, Purpose = PoiPurpose.Resources, Story = true };
            camp.Buildings.Add(new PoiBuilding { Structure = "cottage_small", X = 20, Z = 0, Rotation = 0 });
            library.Add(camp);
        }
        return library;
    }

    private static int WildWorld()
    {
        // The planner villages and the fixture library are in place only while these checks run.
        return WorldSelfTest.WithPlannerVillages(() =>
            EarthworksSelfTest.WithPoiLibrary(WildLibrary(), (PoiDatabase _) => WildWorldChecks()));
    }

    private static int WildWorldChecks()
    {
        int failures = 0;
        TerrainGenerator bare = TerrainGenerator.Unplanned(4242);
        bare.PrepareRivers().Wait();
        TerrainGenerator planned = new(4242);
        planned.PrepareRivers().Wait();
        failures += WildProviderChecks(bare);
        failures += WildVillageChecks(bare);
        failures += WildPlumbingChecks();
        planned.PrepareRivers().Wait();
        bare.PrepareRivers().Wait();
        failures += WildStoryChecks(planned);
        failures += WildDeterminismChecks(planned);
        // Setting BW_WILD_QUICK to 1 skips the voxel truth checks, which are the slow ones.
        if (Environment.GetEnvironmentVariable("BW_WILD_QUICK") != "1")
            failures += WildVoxelTruthChecks(planned);
        failures += WildCensusChecks(planned);
        failures += WildClearSquaresChecks(planned);
        return failures;
    }

    private static DungeonFeature MouthAt(int x, int z, bool copy = false)
    {
        DungeonRoomBlueprint room = new() { Id = "room_wild_probe", Name = "Wild Probe", Type = "antechamber", InteriorX = 40, InteriorY = 6, InteriorZ = 40 };
        DungeonBlueprint blueprint = new() { Id = "d_wild_probe", Name = "Probe Hollow", Rooms = [new DungeonRoomRef { Ref = "room_wild_probe" }] };
        // The layout is assembled from a single room, and only the entrance matters to the wild
        // checks.
        DungeonLayout layout = DungeonLayout.Assemble(blueprint, _ => room);
        return new DungeonFeature(blueprint, layout, x, z, 120, false, copy, null, null);
    }

    private static int WildProviderChecks(TerrainGenerator terrain)
    {
        // Flat heights of 100 keep the fixture roads level.
        static float[] heights(int count) => Enumerable.Repeat(100f, count).ToArray();

        int failures = 0;
        HomesteadRules rules = WildBook;
        RectI window = new(-8000, -8000, 8000, 8000);
        Vector2[] longLine = Vertical(-6000d, -7000, 7000, 40);
        Vector2[] shortLine = Vertical(-5500d, -3000, 3000, 40);
        // The south and north pieces share one polyline and are cut at z = 0 and z = 1, so they
        // must count as a single road. The short polyline is a second road.
        RoadFeature southRoad = new(longLine, heights(longLine.Length), new RectI(-9000, -9000, 9000, 0), BlockType.Gravel, 1, 92);
        RoadFeature northRoad = new(longLine, heights(longLine.Length), new RectI(-9000, 1, 9000, 9000), BlockType.Gravel, 1, 92);
        RoadFeature otherRoad = new(shortLine, heights(shortLine.Length), new RectI(-9000, -9000, 9000, 9000), BlockType.Gravel, 1, 92);
        BridgeFeature shortBridge = new([new Vector2(-5000f, 0f), new Vector2(-5000f, 30f)], 100);
        BridgeFeature longBridge = new([new Vector2(-4500f, -200f), new Vector2(-4500f, 200f)], 100);
        TunnelBore bore = new([new Vector2(-4000f, -300f), new Vector2(-4000f, 300f)], [149f, 149f]);
        // Both tunnel pieces are cut from one bore and must count as a single tunnel.
        TunnelFeature southTunnel = new(bore, new RectI(-9000, -9000, 9000, 0));
        TunnelFeature northTunnel = new(bore, new RectI(-9000, 1, 9000, 9000));
        PoiBlueprint campBlueprint = WildLibrary().First(p => p.Id == "e3_fixture_camp");
        PoiFeature poi = new(campBlueprint, -2500, 0, 100, terrain, null, false, null);
        DungeonFeature mouth = MouthAt(500, 0);
        // A copy dungeon must produce no mouth keep-out.
        DungeonFeature copy = MouthAt(3500, 0, true);
        BuildStyle style = BuildStyle.ForBiome(Biome.Plains);
        StructureFeature house = new(StructureLibrary.Prefab("cottage_small", style), terrain, 1500, 0, 100, 0, 1UL);
        // The plot covers the 20 × 20 = 400 columns from x 2500 to 2519 and z 0 to 19.
        FarmPlotFeature plot = new([.. Enumerable.Range(0, 20).SelectMany(x => Enumerable.Range(0, 20).Select(z => (2500 + x, z)))], null);
        // This board stands in no village, so it falls to the default hundred-voxel keep-out.
        TownBoardFeature board = new("Nowhere", 9000, 9000, 4500, 0, 100, null);
        StrayFeature stray = new(new RectI(5500, -100, 5600, 100));
        // This rail asks for its own margin of 120.
        RailFeature rail = new(new RectI(6000, -100, 6200, 100), 120);
        // A margin of -1 makes this rail take the book's travel margin.
        RailFeature bookRail = new(new RectI(6000, 2900, 6200, 3100), -1);
        // Setting Homestead leaves this board to the ledger, not the wild scene.
        TownBoardFeature homesteadBoard = new("Homestead", 9000, 9000, 7000, 0, 100, null) { Homestead = "hs_fixture" };
        WorldFeature[] features = [southRoad, northRoad, otherRoad, shortBridge, longBridge, southTunnel, northTunnel, poi, mouth, copy, house, plot, board, stray, rail, bookRail, homesteadBoard];
        List<IWildKeepOut> keepOuts = [];
        // With no settlement sites passed in, every keep-out comes from the features alone.
        WildProviders.Features(features, Array.Empty<SettlementSite>(), rules, keepOuts);
        WildScene scene = WildScene.FromShapes(window, keepOuts, rules, null, null, null, null);
        failures += Check("EACH THING IS ONE KEEP-OUT however the planner cut it: three road pieces on two polylines are two roads, two tunnel pieces of one bore are one tunnel, a dungeon COPY has no mouth, a feature a homestead laid is left to the ledger",
            () => EachThingIsOneKeepOut(keepOuts));
        failures += Check("ROADS: a road is 75 from its pavement - 78 from the centreline of the one at x = -6000 - and 74 is named 'TOO NEAR A ROAD - 74 BLOCKS, NEEDS 75'; both polylines are in the scene",
            () => RoadsKeptOff(scene, keepOuts));
        failures += Check("BRIDGES: a bridge is 75 from the deck's edge - the half-width of a short one (3) and a cable one (5) - and the planner's own BridgeFeature says which it is",
            () => BridgesKeptOff(scene, shortBridge, longBridge));
        failures += Check("TUNNELS: the bored span has no road over it, so the bore is its own keep-out - 75 from the portal's headwall half-width of 6",
            () => TunnelsKeptOff(scene, keepOuts));
        failures += Check("A PLACE OF THE WILDS: the ground a POI actually levels (its Bounds) plus a hundred, named by the place",
            () => PlaceKeptOff(scene, poi));
        failures += Check("A DUNGEON'S MOUTH IS THE KEEP-OUT, NOT ITS ROOMS: the pad and the ring trees are banned from, +-9 round the entrance, a hundred out; the underground box (which is far wider) bars nothing; a copy has no mouth",
            () => DungeonMouthKeptOff(scene, keepOuts, mouth));
        failures += Check("A PLACE KEEPS ITS OWN BUILDINGS: a building wholly inside a place's ground adds no keep-out (the place's rectangle already names it, and can only be nearer), while the same building standing alone is one",
            () => PlaceKeepsItsBuildings(terrain, rules, poi, style));
        failures += Check("WHAT STANDS BY ITSELF - a building, a plot of farm - is a hundred off its bounds; a board standing in no village, a stray feature, a thing of the wilds the rules do not name: DEFAULT DENY, a hundred off",
            () => StandaloneKeptOff(scene, house, plot));
        failures += Check("H1.3 A FUTURE TRAVEL STRUCTURE says what it is: a feature that implements IWildKeepOut is kept off at its own margin (120) or, asking for the book's, at the travel margin (75) - nothing else in the homestead system was edited for it",
            () => TravelStructureKeptOff(scene, rules, keepOuts));
        failures += Check("A HOMESTEAD'S OWN WORKS ARE NOT THE WILD'S: a feature with Homestead set is left out (the ledger judges homesteads, HR6), so a square beside one is judged by the ledger and not here",
            () => HomesteadWorksLeftOut(scene, keepOuts));
        return failures;
    }

    private static int WildClearSquaresChecks(TerrainGenerator planned)
    {
        HomesteadRules rules = WildBook;
        return Check("THE PREMISE OF THE CLEAR-SQUARES STORE (HR10), proved on the planner's own places: every ACCEPTED square lies farther from the middle of every place of the wilds than the radius at which the store would withhold it (site.Reach = the blueprint's reach + 24) - by at least 98, because a place's Bounds hold the reach + 22 round its middle and the wild test keeps a hundred off them - so a later content update can withhold no place the wild test admitted",
            () => ClearSquaresPremiseHolds(planned, rules));
    }
}
