/*
 * Self-tests of the wild keep-out rules for homestead squares. They run against a world generated
 * with the feature planner and against the same seed generated with nothing planned.
 * WildWorldChecks prepares both generators and runs the groups in order. The fixture checks pass
 * hand-built features through WildProviders into a scene and probe squares at each keep-out's
 * margin. The voxel checks compare planned and bare columns and blocks round squares the scene
 * accepts, with BuiltColumns splitting changed columns into built and soft. Each group adds its
 * Check results to a failure count, and failing paths return through Say with a message.
 */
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
        // WildBook is the shared rule set; its Span and margins size the grid, the rings and the
        // apart test used below.
        HomesteadRules rules = WildBook;
        // A second generator of the same seed 4242 with no features planned. It is passed with the
        // planned one to every column comparison below, so its rivers are prepared before use.
        TerrainGenerator bare = TerrainGenerator.Unplanned(4242);
        bare.PrepareRivers().Wait();
        // Inclusive columns -3200..3200 on each axis. Every ring read later must lie wholly inside
        // this window, or that check fails with a FLOOR message.
        RectI window = new(-3200, -3200, 3200, 3200);
        // Only the scene build is timed; the figure is printed, never checked.
        Stopwatch watch = Stopwatch.StartNew();
        WildScene scene = WildScene.Build(planned, window, null, rules);
        double seconds = watch.Elapsed.TotalSeconds;
        List<(SquareKey Square, double Gap, OffenderKind Kind)> accepted = [];
        // A grid of 28 by 28 corners, from -2800 to 2600 in steps of 200, which gives 784
        // candidate squares.
        for (int x = -2800; x <= 2600; x += 200)
        for (int z = -2800; z <= 2600; z += 200)
        {
            SquareKey square = new(x, z);
            // Only squares the scene accepts are measured. For each, the smallest slack over all
            // keep-outs is kept, together with the kind that gave it.
            if (!scene.Check(square).Ok) continue;
            SquareBox box = square.Box(rules.Span);
            double nearest = double.PositiveInfinity; OffenderKind kind = OffenderKind.Unknown;
            foreach (IWildKeepOut keepOut in scene.KeepOuts)
            {
                // A margin of -1 asks for the book's travel margin, as the railway built with -1
                // in the provider checks does.
                double margin = keepOut.Margin == -1 ? rules.TravelMarginVoxels : keepOut.Margin;
                // Slack beyond the margin. A shape 130 from the box with a margin of 100 gives 30.
                // The smallest slack names the kind that presses hardest on the square.
                double gap = keepOut.Shape.Gap(box) - margin;
                // Strict less-than keeps the first keep-out on a tie.
                if (gap < nearest) { nearest = gap; kind = keepOut.Kind; }
            }
            accepted.Add((square, nearest, kind));
        }
        // the tightest seven of each kind first, then the tightest of any kind up to twenty
        List<(SquareKey Square, double Gap, OffenderKind Kind)> chosen = [];
        // Seven of each of these three kinds are taken first, so the list is not filled by one
        // kind alone.
        foreach (OffenderKind kind in new[] { OffenderKind.Village, OffenderKind.Road, OffenderKind.Poi })
        {
            int taken = 0;
            // Ordering by slack and then by corner makes the pick the same on every run.
            foreach ((SquareKey Square, double Gap, OffenderKind Kind) candidate in accepted.Where(t => t.Kind == kind).OrderBy(t => t.Gap).ThenBy(t => t.Square.MinX).ThenBy(t => t.Square.MinZ))
            {
                // A kind with fewer than seven accepted squares that are apart from the rest
                // contributes fewer.
                if (taken == 7) break;
                if (IsApart(chosen, candidate)) { chosen.Add(candidate); taken++; }
            }
        }
        // The list is topped up to twenty from all kinds in the same order. It can stay shorter
        // when too few candidates are apart.
        foreach ((SquareKey Square, double Gap, OffenderKind Kind) candidate in accepted.OrderBy(t => t.Gap).ThenBy(t => t.Square.MinX).ThenBy(t => t.Square.MinZ))
        {
            if (chosen.Count >= 20) break;
            if (IsApart(chosen, candidate)) chosen.Add(candidate);
        }
        // A ring is the kind's margin, less the reach its built columns may extend past the drawn
        // shape, less two. With a road margin of 75 and a reach of 24, the road ring would be 49.
        int roadRing = rules.RoadMarginVoxels - (int)ReachOf(OffenderKind.Road) - 2;
        int villageRing = rules.VillageMarginVoxels - (int)ReachOf(OffenderKind.Village) - 2;
        // The place term subtracts no reach. The narrowest of the three rings is used round every
        // square, whatever its nearest kind.
        int ring = Math.Min(roadRing, Math.Min(villageRing, rules.PoiMarginVoxels - 2));
        // Max throws on an empty sequence, so zero is printed when nothing was chosen.
        Console.WriteLine($"    the scene over 6,400 voxels took {seconds:F1} s, holds {scene.KeepOuts.Count} keep-outs; {accepted.Count} squares of the grid are accepted; the twenty chosen are within {(chosen.Count == 0 ? 0d : chosen.Max(c => c.Gap)):F0} voxels of a margin (nearest kinds: {string.Join(", ", chosen.GroupBy(c => c.Kind).Select(g => $"{g.Key} {g.Count()}"))}); the ring is {ring} voxels wide (road {roadRing}, village {villageRing}, place {rules.PoiMarginVoxels - 2})");
        // The ring and block checks read the same chosen squares inside the same window.
        failures += Check("VOXEL TRUTH, THE RING: generate the square and the ring round each of TWENTY ACCEPTED SQUARES - the tightest accepted squares of each kind of 6,400 voxels of the planner's world, a ring as wide as the margin less the widest reach of what it keeps off - once with the planner and once with nothing planned: not one column above the dungeons that a feature BUILT on (claimed, moved by more than two voxels, or laid a made block in) lies in it, so no road, building, bridge or ground a feature made lies in it; what is soft (smoothed ground, trees kept off) is counted, never refused",
            () => RingHoldsNothingBuilt(planned, bare, window, scene, chosen, ring));
        // This check grows each square by the widest margin and reads made blocks, so it does not
        // depend on the ring computed above.
        failures += Check("VOXEL TRUTH, BLOCK BY BLOCK, THE WHOLE MARGIN (the row's words, the L0 review's m1): in the ring of a HUNDRED (the widest margin) round the same twenty accepted squares, not one block a feature MADE (pavement, a deck, timber, masonry, a lamp, a sign - anything but the land's own ground, rock, water, snow and plants) lies within 75 of the square (the road's, the bridge's and the tunnel's margin, the narrowest), and none but a road's, a bridge's or a tunnel's within a hundred - read from the blocks the planner put there, not from the shapes",
            () => MarginHoldsNoMadeBlock(planned, bare, window, chosen));
        // The shape check tests the premise the ring rests on: built columns never stray past a
        // shape by more than the reach of its kind.
        failures += Check("VOXEL TRUTH, THE SHAPES DOMINATE THE FEATURES: round roads, places, villages, bridges and tunnels of the planner's world, every column a feature BUILT on lies within the drawn shape of a keep-out plus the reach of its kind (a road's shoulder 24, a village's taper 30, nothing for a place) - so a margin from the drawn edge is a margin from every block",
            () => ShapesDominateFeatures(planned, scene));
        // If this comparison read nothing on top of real features, a clean ring would prove
        // nothing; this guards against that.
        failures += Check("... AND THE METHOD CAN SEE: round a square laid ON a road, on a place of the wilds and on a village's well - the same comparison finds the road's, the place's and the village's blocks (so a ring that reads zero is zero, not blind)",
            () => MethodCanSee(planned, bare, window, scene));
        failures += Check("... AND IT SEES WHAT CLAIMS NO GROUND (the L0 review's m2): a bridge claims none of its columns and moves no height over the water, yet the comparison calls its deck's columns BUILT by the made blocks it lays; the walls, tunnel portals, signs and notice boards of the fixture window are judged by the same blocks (each kind's columns built, and how many only their blocks show, counted)",
            () => MethodSeesUnclaimed(planned, bare, window));
        return failures;
    }

    /// <summary>
    /// Takes the E3 fixture library and adds two story camps, each a single small cottage at chance
    /// 0. WildProviderChecks takes e3_fixture_camp from this library.
    /// </summary>
    private static List<PoiBlueprint> WildLibrary()
    {
        List<PoiBlueprint> library = EarthworksSelfTest.E3Library();
        foreach (string id in new[] { "poi_blackstake_hold", "poi_blackstake_hold_burned" })
        {
            PoiBlueprint camp = new() { Id = id, Name = "Fixture camp", Tier = 1, Chance = 0, Purpose = PoiPurpose.Resources, Story = true };
            camp.Buildings.Add(new PoiBuilding { Structure = "cottage_small", X = 20, Z = 0, Rotation = 0 });
            library.Add(camp);
        }
        return library;
    }

    private static int WildWorld()
    {
        // The wild checks run with planner villages enabled and this library installed as the POI
        // database. The database argument itself goes unused.
        return WorldSelfTest.WithPlannerVillages(() =>
            EarthworksSelfTest.WithPoiLibrary(WildLibrary(), (PoiDatabase _) => WildWorldChecks()));
    }

    private static int WildWorldChecks()
    {
        // Groups run in a fixed order and their failures are summed. The provider, village and
        // plumbing groups use the bare world; the story, determinism, voxel, census and
        // clear-squares groups use the planned one.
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
        // Only the exact value "1" skips the voxel checks, which build a scene over the whole
        // 6,400-voxel window. Unset or any other value runs them.
        if (Environment.GetEnvironmentVariable("BW_WILD_QUICK") != "1")
            failures += WildVoxelTruthChecks(planned);
        failures += WildCensusChecks(planned);
        failures += WildClearSquaresChecks(planned);
        return failures;
    }

    private static DungeonFeature MouthAt(int x, int z, bool copy = false)
    {
        // A probe dungeon of one antechamber with an interior of 40 by 6 by 40. It is assembled
        // from a one-room blueprint whose resolver returns that room for any reference.
        DungeonRoomBlueprint room = new() { Id = "room_wild_probe", Name = "Wild Probe", Type = "antechamber", InteriorX = 40, InteriorY = 6, InteriorZ = 40 };
        DungeonBlueprint blueprint = new() { Id = "d_wild_probe", Name = "Probe Hollow", Rooms = [new DungeonRoomRef { Ref = "room_wild_probe" }] };
        DungeonLayout layout = DungeonLayout.Assemble(blueprint, _ => room);
        // The copy flag is passed through unchanged. The provider checks expect a copy to give no
        // mouth keep-out.
        return new DungeonFeature(blueprint, layout, x, z, 120, false, copy, null, null);
    }

    private static int WildProviderChecks(TerrainGenerator terrain)
    {
        // Flat heights of 100, one for each point of a line.
        static float[] heights(int count) => Enumerable.Repeat(100f, count).ToArray();

        int failures = 0;
        // Lays one of each fixture feature in a strip from x = -6000 to x = 7000, mostly about z =
        // 0, and feeds them through WildProviders. Each kind is then probed in a scene built from
        // that keep-out list alone.
        HomesteadRules rules = WildBook;
        RectI window = new(-8000, -8000, 8000, 8000);
        // Both pieces of the long road share one polyline, split at z 0 and 1 by their bounds.
        // EachThingIsOneKeepOut expects them merged, giving two roads with the shorter line.
        Vector2[] longLine = Vertical(-6000d, -7000, 7000, 40);
        Vector2[] shortLine = Vertical(-5500d, -3000, 3000, 40);
        RoadFeature southRoad = new(longLine, heights(longLine.Length), new RectI(-9000, -9000, 9000, 0), BlockType.Gravel, 1, 92);
        RoadFeature northRoad = new(longLine, heights(longLine.Length), new RectI(-9000, 1, 9000, 9000), BlockType.Gravel, 1, 92);
        RoadFeature otherRoad = new(shortLine, heights(shortLine.Length), new RectI(-9000, -9000, 9000, 9000), BlockType.Gravel, 1, 92);
        // The two bridges differ only in length, 30 against 400. BridgesKeptOff expects the
        // feature itself to say which deck half-width applies.
        BridgeFeature shortBridge = new([new Vector2(-5000f, 0f), new Vector2(-5000f, 30f)], 100);
        BridgeFeature longBridge = new([new Vector2(-4500f, -200f), new Vector2(-4500f, 200f)], 100);
        // One bore cut into two tunnel pieces by bounds, the same way the road is cut; they must
        // give a single tunnel keep-out.
        TunnelBore bore = new([new Vector2(-4000f, -300f), new Vector2(-4000f, 300f)], [149f, 149f]);
        TunnelFeature southTunnel = new(bore, new RectI(-9000, -9000, 9000, 0));
        TunnelFeature northTunnel = new(bore, new RectI(-9000, 1, 9000, 9000));
        PoiBlueprint campBlueprint = WildLibrary().First(p => p.Id == "e3_fixture_camp");
        PoiFeature poi = new(campBlueprint, -2500, 0, 100, terrain, null, false, null);
        DungeonFeature mouth = MouthAt(500, 0);
        // The copy at (3500, 0) is later covered by a square that must be accepted.
        DungeonFeature copy = MouthAt(3500, 0, true);
        BuildStyle style = BuildStyle.ForBiome(Biome.Plains);
        StructureFeature house = new(StructureLibrary.Prefab("cottage_small", style), terrain, 1500, 0, 100, 0, 1UL);
        // A farm plot of 400 columns, x 2500..2519 by z 0..19.
        FarmPlotFeature plot = new([.. Enumerable.Range(0, 20).SelectMany(x => Enumerable.Range(0, 20).Select(z => (2500 + x, z)))], null);
        // A notice board in no village. StandaloneKeptOff expects it denied by default as an
        // unknown thing.
        TownBoardFeature board = new("Nowhere", 9000, 9000, 4500, 0, 100, null);
        StrayFeature stray = new(new RectI(5500, -100, 5600, 100));
        RailFeature rail = new(new RectI(6000, -100, 6200, 100), 120);
        // Margin -1 asks for the book's travel margin; the railway above carries its own 120.
        RailFeature bookRail = new(new RectI(6000, 2900, 6200, 3100), -1);
        // The same board as a homestead's work; it must give no wild keep-out at all.
        TownBoardFeature homesteadBoard = new("Homestead", 9000, 9000, 7000, 0, 100, null) { Homestead = "hs_fixture" };
        WorldFeature[] features = [southRoad, northRoad, otherRoad, shortBridge, longBridge, southTunnel, northTunnel, poi, mouth, copy, house, plot, board, stray, rail, bookRail, homesteadBoard];
        List<IWildKeepOut> keepOuts = [];
        // No settlement sites are given, so every keep-out here comes from the features.
        WildProviders.Features(features, Array.Empty<SettlementSite>(), rules, keepOuts);
        // The scene is built from the keep-out list rather than from a generator, so the probes
        // see only these fixtures.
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
        // The clear-squares premise is checked on the planner's world with the shared book.
        HomesteadRules rules = WildBook;
        return Check("THE PREMISE OF THE CLEAR-SQUARES STORE (HR10), proved on the planner's own places: every ACCEPTED square lies farther from the middle of every place of the wilds than the radius at which the store would withhold it (site.Reach = the blueprint's reach + 24) - by at least 98, because a place's Bounds hold the reach + 22 round its middle and the wild test keeps a hundred off them - so a later content update can withhold no place the wild test admitted",
            () => ClearSquaresPremiseHolds(planned, rules));
    }

    /// <summary>A candidate is apart from the chosen when no chosen square lies within two spans of it on both axes, so
    /// the rings of a hundred round any two chosen squares never overlap and one cluster cannot fill the list.</summary>
    private static bool IsApart(List<(SquareKey Square, double Gap, OffenderKind Kind)> chosen, (SquareKey Square, double Gap, OffenderKind Kind) candidate) =>
        chosen.All(c => Math.Max(Math.Abs(c.Square.MinX - candidate.Square.MinX), Math.Abs(c.Square.MinZ - candidate.Square.MinZ)) >= 2 * WildBook.Span);

    /// <summary>The columns of the region a feature BUILT on - claimed, moved by more than two voxels, or laid a made
    /// block in - in order, and how many more the features changed only softly (smoothed ground, trees kept off).</summary>
    private static List<(int X, int Z)> BuiltColumns(TerrainGenerator planned, TerrainGenerator bare, SquareBox region, out int soft,
        Dictionary<(int x, int z), BlockType>? made = null)
    {
        // A caller passes its own dictionary to read the made blocks afterwards. Otherwise a
        // throwaway one is used, because IsBuilt consults it.
        made ??= new Dictionary<(int x, int z), BlockType>();
        // FeatureColumns fills made while listing the changed columns, so it has to run before
        // IsBuilt reads made.
        HashSet<(int, int)> changed = FeatureColumns(planned, bare, region, out _, made);
        var built = new List<(int X, int Z)>();
        foreach ((int x, int z) in changed)
            if (IsBuilt(planned, x, z, made)) built.Add((x, z));
        // Every changed column that is not built counts as soft.
        soft = changed.Count - built.Count;
        // Tuples sort by x and then by z, so built[0] has the lowest x and, among those, the
        // lowest z.
        built.Sort();
        return built;
    }

    /// <summary>One column as a box, a voxel a side, for measuring it against a square or a shape.</summary>
    private static SquareBox ColumnBox(int x, int z) => new(x, z, x + 1, z + 1);

    /// <summary>A box of the given half-size round a point, cut to the bounds given.</summary>
    private static SquareBox BoxRound(double x, double z, double half, RectI? within = null)
    {
        // Floors both edges and adds one to the far edge. For x = 10.5 and half = 2 the box runs
        // from 8 to 13, which is columns 8..12.
        var box = new SquareBox(Math.Floor(x - half), Math.Floor(z - half), Math.Floor(x + half) + 1, Math.Floor(z + half) + 1);
        if (within is not { } b) return box;
        // within holds inclusive columns, so its max edges gain one to match the box's exclusive
        // edges.
        return new SquareBox(Math.Max(box.MinX, b.MinX), Math.Max(box.MinZ, b.MinZ), Math.Min(box.MaxX, b.MaxX + 1d), Math.Min(box.MaxZ, b.MaxZ + 1d));
    }

    /// <summary>Whether a box lies wholly inside a window of inclusive columns.</summary>
    private static bool WindowHolds(RectI window, SquareBox box) =>
        box.MinX >= window.MinX && box.MinZ >= window.MinZ && box.MaxX <= window.MaxX + 1d && box.MaxZ <= window.MaxZ + 1d;

    /// <summary>A point on a keep-out's drawn shape inside the window: a stroke's middle point among those inside it, any
    /// other shape's middle; null where nothing of it lies inside.</summary>
    private static Vector2? PointOn(KeepOutShape shape, RectI inside)
    {
        if (shape.Type == KeepOutKind.Stroke)
        {
            // Points are floored to columns before being tested against the inclusive rectangle.
            List<Vector2> points = shape.Points.Where(p => inside.Contains((int)Math.Floor(p.X), (int)Math.Floor(p.Y))).ToList();
            // The middle is taken by index among the inside points, not by length along the
            // stroke; with five inside points, index 2 is used.
            return points.Count == 0 ? null : points[points.Count / 2];
        }
        // Any other shape uses the centre of its bounds, and gives null when that centre lies
        // outside.
        var middle = new Vector2((float)shape.Bounds.CentreX, (float)shape.Bounds.CentreZ);
        return inside.Contains((int)Math.Floor(middle.X), (int)Math.Floor(middle.Y)) ? middle : null;
    }

    /// <summary>Round each chosen square, the square and its ring generated with the planner and with nothing planned:
    /// no column a feature built on lies in it; the columns changed softly are counted.</summary>
    private static bool RingHoldsNothingBuilt(TerrainGenerator planned, TerrainGenerator bare, RectI window, WildScene scene,
        List<(SquareKey Square, double Gap, OffenderKind Kind)> chosen, int ring)
    {
        // With no square or no positive ring there is nothing to read, so the check fails rather
        // than passing empty.
        if (chosen.Count == 0) return Say("    FLOOR: not one square of the grid was accepted");
        if (ring <= 0) return Say($"    FLOOR: the ring is {ring} voxels wide");
        int span = scene.Rules.Span;
        long soft = 0;
        foreach ((SquareKey square, double gap, OffenderKind kind) in chosen)
        {
            // The square's box grown by the ring on every side; the square itself is read along
            // with its ring.
            SquareBox region = square.Box(span).Grown(ring);
            // A ring that leaves the window fails outright rather than being read in part.
            if (!WindowHolds(window, region)) return Say($"    FLOOR: the ring round ({square.MinX},{square.MinZ}) leaves the window");
            List<(int X, int Z)> built = BuiltColumns(planned, bare, region, out int smoothed);
            soft += smoothed;
            if (built.Count > 0)
            {
                (int x, int z) = built[0];
                // Only the first built column is reported, with its claim, its shaped height and
                // its natural height, to show how it was built.
                ColumnShape shape = planned.ShapedColumn(x, z);
                return Say($"    the square at ({square.MinX},{square.MinZ}), {gap:F0} past the margin of the nearest {kind}: {built.Count} built columns in it and its ring, the first ({x},{z}) claimed {shape.Claimed}, height {shape.Height} of {planned.NaturalHeight(x, z)}, {scene.Check(square).Ok}");
            }
        }
        Console.WriteLine($"    the rings of {ring} round {chosen.Count} squares hold nothing built; {soft} columns changed softly (smoothed ground, trees kept off)");
        return true;
    }

    /// <summary>In a ring of the widest margin round each chosen square, read block by block: no block a feature made lies
    /// within the narrowest (the travel) margin of the square, and none but a road's, a bridge's or a tunnel's within the
    /// widest.</summary>
    private static bool MarginHoldsNoMadeBlock(TerrainGenerator planned, TerrainGenerator bare, RectI window,
        List<(SquareKey Square, double Gap, OffenderKind Kind)> chosen)
    {
        // Clamped rules are used here, so the margins are the values the book enforces.
        HomesteadRules rules = WildBook.Clamped();
        int span = rules.Span;
        // The narrowest of the three travel margins. No made block of any kind may lie this close
        // to a square.
        int narrow = Math.Min(rules.RoadMarginVoxels, Math.Min(rules.BridgeMarginVoxels, rules.TunnelMarginVoxels));
        int widest = rules.WidestMarginVoxels;
        if (chosen.Count == 0) return Say("    FLOOR: not one square of the grid was accepted");
        int travelled = 0;
        foreach ((SquareKey square, _, _) in chosen)
        {
            SquareBox box = square.Box(span);
            SquareBox region = box.Grown(widest);
            // The region is the square grown by the widest margin and must lie inside the window,
            // like the rings above.
            if (!WindowHolds(window, region)) return Say($"    FLOOR: the margin round ({square.MinX},{square.MinZ}) leaves the window");
            var made = new Dictionary<(int x, int z), BlockType>();
            FeatureColumns(planned, bare, region, out _, made);
            var found = new List<WorldFeature>();
            // Collect takes an inclusive rectangle, so the box's exclusive max edges lose one.
            planned.Features.Collect(new RectI((int)region.MinX, (int)region.MinZ, (int)region.MaxX - 1, (int)region.MaxZ - 1), found);
            List<WorldFeature> travel = found.Where(IsTravelFeature).ToList();
            // Made blocks are read in x and then z order, so the first offender reported is
            // stable.
            foreach (((int x, int z), BlockType block) in made.OrderBy(m => m.Key.x).ThenBy(m => m.Key.z))
            {
                // Gap between the square and the block's single column.
                double gap = SquareGeometry.Gap(box, ColumnBox(x, z));
                if (gap < narrow)
                    return Say($"    the square at ({square.MinX},{square.MinZ}): a made block ({block}) at ({x},{z}), {gap:F0} from it - within {narrow}");
                // A block at or past the widest margin is outside the band this check judges.
                if (gap >= widest) continue;
                // Between the two margins, a made block passes only when a travel feature's bounds
                // contain its column. The bounds decide, not whichever feature laid the block.
                if (!travel.Any(f => f.Bounds.Contains(x, z)))
                    return Say($"    the square at ({square.MinX},{square.MinZ}): a made block ({block}) at ({x},{z}), {gap:F0} from it, of no road, bridge or tunnel");
                travelled++;
            }
        }
        Console.WriteLine($"    within {narrow} of {chosen.Count} squares no block is made; within {widest}, {travelled} columns hold a road's, a bridge's or a tunnel's blocks and nothing else is made");
        return true;
    }

    /// <summary>Round a road, a place, a village, a bridge and a tunnel of the planner's world (two of each at most), every
    /// column a feature built on lies within the drawn shape of some keep-out plus the reach of its kind.</summary>
    private static bool ShapesDominateFeatures(TerrainGenerator planned, WildScene scene)
    {
        // A bare generator of the planned world's own seed, prepared the same way as the one
        // above.
        TerrainGenerator bare = TerrainGenerator.Unplanned(planned.Seed);
        bare.PrepareRivers().Wait();
        // The window shrunk by 300, so the 161-wide regions read round points inside it stay well
        // within the scene.
        RectI inner = scene.Window.Expanded(-300);
        var tally = new Dictionary<OffenderKind, int>();
        long columns = 0;
        foreach (OffenderKind kind in new[] { OffenderKind.Road, OffenderKind.Poi, OffenderKind.Village, OffenderKind.Bridge, OffenderKind.Tunnel })
        {
            foreach (IWildKeepOut keepOut in scene.KeepOuts.Where(k => k.Kind == kind))
            {
                // At most two keep-outs are taken per kind. A keep-out with no point inside is
                // skipped, not failed.
                if (tally.GetValueOrDefault(kind) == 2) break;
                if (PointOn(keepOut.Shape, inner) is not { } at) continue;
                tally[kind] = tally.GetValueOrDefault(kind) + 1;
                // Half-size 80 round a point gives a box of 161 by 161 columns when the point lies
                // on a column.
                SquareBox region = BoxRound(at.X, at.Y, 80);
                List<(int X, int Z)> built = BuiltColumns(planned, bare, region, out _);
                columns += built.Count;
                // Only the keep-outs that can reach the region are asked about its columns.
                List<IWildKeepOut> near = scene.KeepOuts.Where(k => SquareGeometry.Gap(k.Shape.Bounds, region) <= 64).ToList();
                foreach ((int x, int z) in built)
                {
                    SquareBox column = ColumnBox(x, z);
                    // A built column passes when any nearby keep-out's shape lies within the reach
                    // of that keep-out's kind. The column need not come from that keep-out.
                    if (!near.Any(k => k.Shape.Gap(column) <= ReachOf(k.Kind)))
                        return Say($"    round {keepOut.Label} at ({at.X:0},{at.Y:0}): the column ({x},{z}) was built on, yet it lies beyond every keep-out's shape and the reach of its kind");
                }
            }
        }
        Console.WriteLine($"    {columns} built columns round {string.Join(", ", tally.Select(t => $"{t.Value} {t.Key}"))} - every one within a shape and its reach");
        // && binds tighter than ||, so the check passes only when a road, a place and a village
        // were all looked round.
        return tally.ContainsKey(OffenderKind.Road) && tally.ContainsKey(OffenderKind.Poi) && tally.ContainsKey(OffenderKind.Village)
            || Say($"    FLOOR: the window holds no road, place or village to look round ({string.Join(", ", tally.Keys)})");
    }

    /// <summary>A square laid on a road, on a place of the wilds and on the nearest village's well: the comparison the
    /// rings are read with finds built columns in each.</summary>
    private static bool MethodCanSee(TerrainGenerator planned, TerrainGenerator bare, RectI window, WildScene scene)
    {
        int span = scene.Rules.Span;
        RectI inner = window.Expanded(-300);
        var targets = new List<(string What, Vector2 At)>();
        // Takes the first road keep-out that has a point inside the shrunk window.
        if (scene.KeepOuts.Where(k => k.Kind == OffenderKind.Road).Select(k => PointOn(k.Shape, inner)).FirstOrDefault(p => p is not null) is { } road)
            targets.Add(("a road", road));
        var found = new List<WorldFeature>();
        planned.Features.Collect(inner, found);
        // Takes a place of the wilds (no homestead, a wild site) centred inside the window,
        // choosing the lowest MinX and then MinZ.
        if (found.OfType<PoiFeature>().Where(p => p.Homestead is null && p.WildPoi is not null && inner.Contains(p.Bounds.CentreX, p.Bounds.CentreZ))
                .OrderBy(p => p.Bounds.MinX).ThenBy(p => p.Bounds.MinZ).FirstOrDefault() is { } place)
            targets.Add((place.Name, new Vector2(place.Bounds.CentreX, place.Bounds.CentreZ)));
        // The village nearest the middle of the world among those standing in the window.
        SettlementSite? village = null;
        // Walks every planner cell the window touches and keeps the planted village whose square
        // distance from the origin is smallest.
        for (int cz = FeaturePlanner.CellOf(inner.MinZ); cz <= FeaturePlanner.CellOf(inner.MaxZ); cz++)
            for (int cx = FeaturePlanner.CellOf(inner.MinX); cx <= FeaturePlanner.CellOf(inner.MaxX); cx++)
                if (planned.Settlements.In(cx, cz) is { } planted && inner.Contains(planted.X, planted.Z)
                    && (village is not { } best || (long)planted.X * planted.X + (long)planted.Z * planted.Z < (long)best.X * best.X + (long)best.Z * best.Z))
                    village = planted;
        if (village is { } site)
            targets.Add(($"the well of {site.Name}", new Vector2(site.X, site.Z)));
        // All three targets are needed; a missing one is a FLOOR failure, not a pass.
        if (targets.Count != 3)
            return Say($"    FLOOR: the window holds only {string.Join(", ", targets.Select(t => t.What))} of a road, a place and a village");
        var seen = new List<string>();
        foreach ((string what, Vector2 at) in targets)
        {
            // The square is centred on the point using integer halving. With a span of 64 at
            // (1000.7, 40.2) the corner is (968, 8).
            var square = new SquareKey((int)Math.Floor(at.X) - span / 2, (int)Math.Floor(at.Y) - span / 2);
            List<(int X, int Z)> built = BuiltColumns(planned, bare, square.Box(span), out int soft);
            // A square laid on a feature that reads no built column means the comparison cannot
            // see that feature.
            if (built.Count == 0)
                return Say($"    a square laid on {what} at ({at.X:0},{at.Y:0}) reads no column built ({soft} changed softly) - the comparison is blind");
            seen.Add($"{what} {built.Count}");
        }
        Console.WriteLine($"    built columns under a square laid on each: {string.Join(", ", seen)}");
        return true;
    }

    /// <summary>The bridges, walls, tunnel portals, signs and notice boards of the window judged by the same comparison: a
    /// bridge's deck claims no column and moves no height, yet its columns are built by its made blocks; every kind's
    /// columns built, and how many only their blocks show, are counted. A kind the window holds none of is sought farther
    /// out, up to 6,000 past it.</summary>
    private static bool MethodSeesUnclaimed(TerrainGenerator planned, TerrainGenerator bare, RectI window)
    {
        // The window is grown in steps of 3000 up to 6000 past it until some feature of a kind is
        // found.
        const int farthest = 6000, stride = 3000;
        var sought = new Dictionary<int, List<WorldFeature>>();
        // Collections are memoised by growth, so the kinds that share a growth collect only once.
        List<WorldFeature> Within(int grow)
        {
            if (sought.TryGetValue(grow, out List<WorldFeature>? known)) return known;
            var found = new List<WorldFeature>();
            // At growth 0 the window shrinks by 64, so a 64-half-size box round a point inside
            // stays within the window.
            planned.Features.Collect(window.Expanded(grow - 64), found);
            // Homestead works are dropped, and the order by bounds fixes which features are read
            // first.
            return sought[grow] = found.Where(f => f.Homestead is null).OrderBy(f => f.Bounds.MinX).ThenBy(f => f.Bounds.MinZ).ToList();
        }
        // Each kind is read round the point where it stands out of the ground: a bridge's middle over the water, a wall's
        // first cell, a tunnel's entry portal, a sign's and a board's own column.
        var kinds = new (string Name, Func<WorldFeature, Vector2?> At)[]
        {
            ("bridge", f => f is BridgeFeature b ? (b.Path[0] + b.Path[^1]) * 0.5f : null),
            ("wall", f => f is VillageWallFeature w && w.Cells.Count > 0 ? new Vector2(w.Cells[0].X, w.Cells[0].Z) : null),
            ("tunnel portal", f => f is TunnelFeature t ? t.EntryPortal.Point : null),
            ("sign", f => f is HomeSignFeature s ? new Vector2(s.X, s.Z) : null),
            ("notice board", f => f is TownBoardFeature n ? new Vector2(n.Bounds.MinX, n.Bounds.MinZ) : null),
        };
        var counted = new List<string>();
        foreach ((string name, Func<WorldFeature, Vector2?> at) in kinds)
        {
            int built = 0, onlyBlocks = 0, features = 0, grew = 0;
            // Tries growth 0, 3000 and 6000, and stops after the first growth that found any
            // feature of the kind.
            for (int grow = 0; grow <= farthest && features == 0; grow += stride)
            {
                grew = grow;
                RectI inner = window.Expanded(grow - 64);
                foreach (WorldFeature feature in Within(grow))
                {
                    // At most two features of a kind are read.
                    if (features == 2) break;
                    if (at(feature) is not { } point || !inner.Contains((int)Math.Floor(point.X), (int)Math.Floor(point.Y))) continue;
                    features++;
                    // The box round the point is cut to the feature's own bounds, so only that
                    // feature's ground is read.
                    SquareBox region = BoxRound(point.X, point.Y, 64, feature.Bounds);
                    List<(int X, int Z)> columns = BuiltColumns(planned, bare, region, out _);
                    int only = 0;
                    foreach ((int x, int z) in columns)
                    {
                        ColumnShape shape = planned.ShapedColumn(x, z);
                        // Counted as built by blocks alone: not claimed, and within two voxels of
                        // the natural height.
                        if (!shape.Claimed && Math.Abs(shape.Height - planned.NaturalHeight(x, z)) <= 2) only++;
                    }
                    built += columns.Count;
                    onlyBlocks += only;
                    if (feature is BridgeFeature bridge)
                    {
                        // The deck shapes no column: whatever it is asked, it claims none and leaves the height as it was.
                        for (int x = (int)region.MinX; x < (int)region.MaxX; x++)
                            for (int z = (int)region.MinZ; z < (int)region.MaxZ; z++)
                            {
                                // A sentinel height of 90. Any change to it, or any claim, means
                                // the deck shaped the column.
                                var shape = new ColumnShape { Height = 90 };
                                bridge.ShapeColumn(x, z, ref shape);
                                if (shape.Claimed || shape.Height != 90)
                                    return Say($"    the bridge at ({point.X:0},{point.Y:0}) claims or moves the column ({x},{z})");
                            }
                        // The bridge must also show built columns, at least one of them built by
                        // its blocks alone.
                        if (columns.Count == 0 || only == 0)
                            return Say($"    the bridge at ({point.X:0},{point.Y:0}): {columns.Count} columns built, {only} by their blocks alone - the comparison does not see the deck");
                    }
                    else if (columns.Count == 0)
                        return Say($"    the {name} at ({point.X:0},{point.Y:0}) reads no column built - the comparison is blind to it");
                }
            }
            // grew holds the last growth tried, which is the one that found features when any were
            // found.
            counted.Add(features == 0 ? $"no {name} within {farthest} of the window"
                : $"{name}s{(grew > 0 ? $" ({grew} past the window)" : "")} {built} columns ({onlyBlocks} by their blocks alone)");
            // Only a missing bridge fails the check; other kinds with none nearby are only
            // reported.
            if (name == "bridge" && features == 0) return Say($"    FLOOR: no bridge within {farthest} of the window");
        }
        Console.WriteLine($"    built, by the same blocks: {string.Join("; ", counted)}");
        return true;
    }

    /// <summary>The census over the planner's world: every table counts each candidate of the lattice once, as valid or
    /// under its first refusal; and the walk from the nearest village's door ends on a square the wild test accepts.</summary>
    private static int WildCensusChecks(TerrainGenerator planned)
    {
        int failures = 0;
        // Dials are reset before the census so the tables reflect only the settings passed here.
        WildCensus.ResetDials();
        failures += Check("THE CENSUS COUNTS EVERY CANDIDATE ONCE: over a disc of 2,400 round the middle of the planner's world on a lattice of 64, every table - blocks of one voxel and of two, villages bordered at the cliff foot and by the worst layout - counts each point of the lattice within the rings exactly once, ring by ring the same for every table, each valid or refused under its first offender, no more dry middles than candidates; both outcomes are met, and the book of two-voxel blocks admits fewer squares than the book of one", () =>
        {
            // Rings 0 and 1, a lattice step of 64, and a disc of radius 2400.
            const int limit = 1, step = 64, reach = 2400;
            List<object> tables = WildCensus.NewTables(limit, [VillageBorderMode.CliffFoot, VillageBorderMode.WorstLayout]);
            WildCensus.CensusSquares(planned, tables, limit, step, reach);
            // The lattice counted afresh: every multiple of the step within the disc and short of the rim, by ring.
            var want = new long[limit + 1];
            // Integer division truncates toward zero: -2400 / 64 is -37, so the lattice starts at
            // -2368 and runs to 2368 in steps of 64.
            for (int z = -reach / step * step; z <= reach; z += step)
                for (int x = -reach / step * step; x <= reach; x += step)
                    if ((long)x * x + (long)z * z <= (long)reach * reach && !WorldRings.Beyond(x, z))
                        want[Math.Min(limit, WorldRings.RingAt(x, z))]++;
            var valid = new Dictionary<(int Unit, VillageBorderMode Border), long>();
            long refused = 0;
            foreach (object table in tables)
            {
                (int unit, VillageBorderMode border) = WildCensus.Dials(table);
                for (int ring = 0; ring <= limit; ring++)
                {
                    (long candidates, long dryMiddle, long ok, Dictionary<OffenderKind, long> why) = WildCensus.Counts(table, ring);
                    if (candidates != want[ring])
                        return Say($"    unit {unit}, {border}, ring {ring}: {candidates} candidates counted, the lattice holds {want[ring]}");
                    // Each candidate is either valid or refused once, so valid plus refusals must
                    // equal the candidates.
                    if (ok + why.Values.Sum() != candidates || dryMiddle > candidates)
                        return Say($"    unit {unit}, {border}, ring {ring}: {ok} valid and {why.Values.Sum()} refused of {candidates}, {dryMiddle} dry middles");
                    valid[(unit, border)] = valid.GetValueOrDefault((unit, border)) + ok;
                    // Refusals are totalled for the one-voxel tables only, to show that both
                    // outcomes occur.
                    if (unit == 1) refused += candidates - ok;
                }
            }
            Console.WriteLine($"    {want.Sum()} candidates a table; valid {string.Join(", ", valid.Select(v => $"unit {v.Key.Unit} {v.Key.Border} {v.Value}"))}");
            if (valid.GetValueOrDefault((1, VillageBorderMode.CliffFoot)) == 0 || refused == 0)
                return Say("    FLOOR: the census met only one outcome");
            foreach (VillageBorderMode border in new[] { VillageBorderMode.CliffFoot, VillageBorderMode.WorstLayout })
                if (valid.GetValueOrDefault((2, border)) >= valid.GetValueOrDefault((1, border)))
                    return Say($"    under {border} the two-voxel book admits {valid.GetValueOrDefault((2, border))}, the one-voxel book {valid.GetValueOrDefault((1, border))}");
            return true;
        });
        failures += Check("THE WALK FROM THE NEAREST VILLAGE'S DOOR ENDS ON AN ACCEPTED SQUARE: the census's walk finds a square, a scene built afresh round it accepts it, and the distance the walk reports is the door's to the square's middle", () =>
        {
            if (NearestSite(planned) is not { } site) return Say("    FLOOR: no village near the middle of the planner's world");
            // The one-voxel book with villages bordered at the cliff foot.
            HomesteadRules rules = WildCensus.RulesFor(1, VillageBorderMode.CliffFoot);
            WildCensus.Walk walk = WildCensus.WalkOf(planned, rules, site, 0, 64);
            if (!walk.Found) return Say($"    the walk from {site.Name}'s door at ({walk.DoorX},{walk.DoorZ}) found no square");
            var square = new SquareKey(walk.CornerX, walk.CornerZ);
            (int mx, int mz) = (square.MinX + rules.Span / 2, square.MinZ + rules.Span / 2);
            // A fresh scene round the square's middle, so the verdict does not depend on any scene
            // the walk used.
            WildScene scene = WildScene.Build(planned, WildScene.WindowAround(mx, mz, rules), null, rules);
            WildVerdict verdict = scene.Check(square);
            if (!verdict.Ok) return Say($"    the square the walk ended on, ({square.MinX},{square.MinZ}): '{Describe(verdict)}'");
            // Voxel distance from the door to the middle, halving the span in double.
            double distance = Math.Sqrt(Math.Pow(square.MinX + rules.Span / 2.0 - walk.DoorX, 2) + Math.Pow(square.MinZ + rules.Span / 2.0 - walk.DoorZ, 2));
            Console.WriteLine($"    from {site.Name}'s door at ({walk.DoorX},{walk.DoorZ}) to the square at ({square.MinX},{square.MinZ}): {walk.ToMiddleMetres:F0} m, {walk.Metres:F0} m past the claim's reach");
            // The check expects the walk's metres to be half this voxel distance, to within 1e-6.
            return Math.Abs(walk.ToMiddleMetres - distance * 0.5) < 1e-6
                || Say($"    the walk reports {walk.ToMiddleMetres} m to the square's middle, the door is {distance * 0.5} m from it");
        });
        return failures;
    }

    /// <summary>A square a keep-out's own margin off the west side of its drawn bounds (or the north side) stands, and the
    /// square a voxel nearer is refused by it first: its kind, its label, a gap a block short of the margin.</summary>
    private static bool KeptOffAtItsMargin(WildScene scene, IWildKeepOut keepOut, bool north = false)
    {
        // VoxelsPerBlock below one is treated as one, so the division below never uses zero.
        int span = scene.Rules.Span, margin = keepOut.Margin, unit = Math.Max(1, scene.Rules.VoxelsPerBlock);
        SquareBox b = keepOut.Shape.Bounds;
        // The bounds' min corner, floored to a column.
        int x = (int)Math.Floor(b.MinX), z = (int)Math.Floor(b.MinZ);
        // The clear square is placed one span and the margin west of the bounds (or north with
        // north set), leaving exactly the margin between them.
        SquareKey clear = north ? new SquareKey(x, z - margin - span) : new SquareKey(x - margin - span, z);
        // The nearer square is shifted one voxel toward the keep-out, so its gap is one less than
        // the margin.
        SquareKey nearer = north ? clear with { MinZ = clear.MinZ + 1 } : clear with { MinX = clear.MinX + 1 };
        WildVerdict off = scene.Check(clear), near = scene.Check(nearer);
        if (!off.Ok) return Say($"    a square {margin} off {keepOut.Label}: '{Describe(off)}'");
        // It must be refused with this keep-out as the nearest, reporting the gap short of the
        // margin and the margin needed, both in blocks. With a margin of 100 and two voxels a
        // block, the gap is Reported(49.5) and 50 are needed.
        return !near.Ok && near.Nearest is { } o && o.Kind == keepOut.Kind && o.Label == keepOut.Label
               && o.Gap == SquareGeometry.Reported((margin - 1d) / unit) && o.Needed == (int)Math.Ceiling((double)margin / unit)
            || Say($"    a square {margin - 1} off {keepOut.Label}: '{Describe(near)}'");
    }

    /// <summary>The place's keep-out is the ground it levels - its Bounds - a hundred off, named by the place.</summary>
    private static bool PlaceKeptOff(WildScene scene, PoiFeature poi)
    {
        // The place's levelled ground, turned into a box for comparing with shape bounds.
        SquareBox ground = SquareBox.OfRect(poi.Bounds);
        if (scene.KeepOuts.FirstOrDefault(k => k.Kind == OffenderKind.Poi && k.Shape.Bounds == ground) is not { } place)
            return Say($"    no keep-out of the scene is the place's ground {poi.Bounds}");
        // The label is the place's name, trimmed and upper-cased.
        string name = poi.Name.Trim().ToUpperInvariant();
        if (place.Label != name || place.Margin != scene.Rules.PoiMarginVoxels)
            return Say($"    the place is kept off as '{place.Label}' at {place.Margin}, not '{name}' at {scene.Rules.PoiMarginVoxels}");
        // Probed from the west and from the north.
        return KeptOffAtItsMargin(scene, place) && KeptOffAtItsMargin(scene, place, north: true);
    }

    /// <summary>The mouth's pad, nine round the entrance, is the dungeon's one keep-out, a hundred off; the rooms' box,
    /// wider, bars nothing; the copy laid at (3500, 0) has no mouth.</summary>
    private static bool DungeonMouthKeptOff(WildScene scene, List<IWildKeepOut> keepOuts, DungeonFeature mouth)
    {
        // Taken from the provider list, so a keep-out from the copy would be counted here too.
        List<IWildKeepOut> mouths = keepOuts.Where(k => k.Kind == OffenderKind.Dungeon).ToList();
        if (mouths.Count != 1) return Say($"    {mouths.Count} dungeon keep-outs, not the one mouth");
        // An inclusive pad of 19 by 19 columns round the entrance.
        var pad = new RectI(mouth.SiteX - 9, mouth.SiteZ - 9, mouth.SiteX + 9, mouth.SiteZ + 9);
        if (mouths[0].Shape.Bounds != SquareBox.OfRect(pad))
            return Say($"    the mouth is kept off as {mouths[0].Shape.Bounds}, not the pad {pad}");
        if (scene.KeepOuts.FirstOrDefault(k => k.Kind == OffenderKind.Dungeon) is not { } kept) return Say("    the scene holds no mouth");
        if (!KeptOffAtItsMargin(scene, kept) || !KeptOffAtItsMargin(scene, kept, north: true)) return false;
        // The square just clear of the pad's margin lies within a margin of the rooms' box, which is wider than the pad.
        int span = scene.Rules.Span;
        // The square clear of the pad's margin on the west side. It was accepted above, yet it
        // lies within a margin of the rooms' box, so the box bars nothing.
        var beside = new SquareKey(pad.MinX - kept.Margin - span, pad.MinZ);
        double toRooms = SquareGeometry.Gap(beside.Box(span), SquareBox.OfRect(mouth.Bounds));
        // If the rooms' box reached no farther than the pad, this part would prove nothing, so
        // that case is a FLOOR failure.
        if (toRooms >= kept.Margin) return Say($"    FLOOR: the dungeon's rooms {mouth.Bounds} reach no farther than the pad {pad}");
        // The copy's site, as the fixture lays it.
        var overCopy = new SquareKey(3500 - span / 2, -span / 2);
        WildVerdict copy = scene.Check(overCopy);
        return copy.Ok || Say($"    a square laid over the copy: '{Describe(copy)}'");
    }

    /// <summary>A building wholly inside the place's ground adds no keep-out beside the place's own, which holds it;
    /// the same building standing alone is one, a hundred off its bounds.</summary>
    private static bool PlaceKeepsItsBuildings(TerrainGenerator terrain, HomesteadRules rules, PoiFeature poi, BuildStyle style)
    {
        // The same cottage set at the place's own site, so it should lie inside the place's
        // ground.
        var building = new StructureFeature(StructureLibrary.Prefab("cottage_small", style), terrain, poi.SiteX, poi.SiteZ, 100, 0, 2UL);
        RectI b = building.Bounds, p = poi.Bounds;
        // If the building pokes out of the place, the premise fails and the check ends as a FLOOR.
        if (b.MinX < p.MinX || b.MinZ < p.MinZ || b.MaxX > p.MaxX || b.MaxZ > p.MaxZ)
            return Say($"    FLOOR: the building {b} does not stand inside the place's ground {p}");
        var together = new List<IWildKeepOut>();
        WildProviders.Features([poi, building], Array.Empty<SettlementSite>(), rules, together);
        var alone = new List<IWildKeepOut>();
        WildProviders.Features([building], Array.Empty<SettlementSite>(), rules, alone);
        // Together they must give only the place's keep-out, with the place's bounds.
        if (together.Count != 1 || together[0].Kind != OffenderKind.Poi || together[0].Shape.Bounds != SquareBox.OfRect(p))
            return Say($"    the place and the building inside it give {together.Count} keep-outs ({string.Join(", ", together.Select(k => k.Label))})");
        // Alone, the building must be one place-kind keep-out labelled A BUILDING, at the place
        // margin and on its own bounds.
        return alone.Count == 1 && alone[0].Kind == OffenderKind.Poi && alone[0].Label == "A BUILDING"
               && alone[0].Margin == rules.PoiMarginVoxels && alone[0].Shape.Bounds == SquareBox.OfRect(b)
            || Say($"    the building alone gives {alone.Count} keep-outs ({string.Join(", ", alone.Select(k => $"{k.Kind} '{k.Label}' {k.Margin}"))})");
    }

    /// <summary>What stands by itself is kept a hundred off its bounds: the building and the farm as places, the board in no
    /// village and the stray feature as things the rules do not name.</summary>
    private static bool StandaloneKeptOff(WildScene scene, StructureFeature house, FarmPlotFeature plot)
    {
        HomesteadRules rules = scene.Rules;
        // Each row gives a label, a kind, a margin, and how to find the row's keep-out in the
        // scene.
        var standing = new (string Label, OffenderKind Kind, int Margin, Func<IWildKeepOut, bool> Is)[]
        {
            ("A BUILDING", OffenderKind.Poi, rules.PoiMarginVoxels, k => k.Shape.Bounds == SquareBox.OfRect(house.Bounds)),
            ("A FARM", OffenderKind.Poi, rules.PoiMarginVoxels, k => k.Shape.Bounds == SquareBox.OfRect(plot.Bounds)),
            ("A NOTICE BOARD", OffenderKind.Unknown, rules.UnknownMarginVoxels, k => k.Label == "A NOTICE BOARD"),
            ("STRAY THING", OffenderKind.Unknown, rules.UnknownMarginVoxels, k => k.Label == "STRAY THING"),
        };
        foreach ((string label, OffenderKind kind, int margin, Func<IWildKeepOut, bool> isIt) in standing)
        {
            List<IWildKeepOut> found = scene.KeepOuts.Where(isIt).ToList();
            // Each row must match exactly one keep-out.
            if (found.Count != 1) return Say($"    {found.Count} keep-outs for {label}");
            IWildKeepOut keepOut = found[0];
            if (keepOut.Kind != kind || keepOut.Label != label || keepOut.Margin != margin)
                return Say($"    {label} is kept off as {keepOut.Kind} '{keepOut.Label}' at {keepOut.Margin}, not {kind} at {margin}");
            // Probed from the west only.
            if (!KeptOffAtItsMargin(scene, keepOut)) return false;
        }
        return true;
    }

    /// <summary>The railways are keep-outs as the features themselves: the one at its own margin of 120, the one asking for
    /// the book's at the travel margin.</summary>
    private static bool TravelStructureKeptOff(WildScene scene, HomesteadRules rules, List<IWildKeepOut> keepOuts)
    {
        List<IWildKeepOut> rails = keepOuts.Where(k => k.Kind == OffenderKind.Travel).ToList();
        // Exactly two travel keep-outs, both the WorldFeature objects themselves: one at 120 and
        // one asking for the book.
        if (rails.Count != 2 || rails.Any(r => r is not WorldFeature) || !rails.Any(r => r.Margin == 120) || !rails.Any(r => r.Margin == IWildKeepOut.UseBook))
            return Say($"    the travel keep-outs: {string.Join(", ", rails.Select(r => $"{r.GetType().Name} at {r.Margin}"))}");
        foreach (IWildKeepOut rail in rails)
        {
            // A margin asking for the book resolves to the travel margin.
            int want = rail.Margin == IWildKeepOut.UseBook ? rules.TravelMarginVoxels : rail.Margin;
            if (scene.KeepOuts.FirstOrDefault(k => k.Kind == OffenderKind.Travel && k.Shape.Bounds == rail.Shape.Bounds) is not { } kept)
                return Say($"    the railway at {rail.Shape.Bounds} is not in the scene");
            if (kept.Margin != want) return Say($"    the railway at {rail.Shape.Bounds} is kept {kept.Margin} off, not {want}");
            // The railways are probed from the north.
            if (!KeptOffAtItsMargin(scene, kept, north: true)) return false;
        }
        return true;
    }

    /// <summary>The board a homestead laid at (7000, 0) is no keep-out of the wild, so a square over it stands here; the
    /// same board with no homestead named is one.</summary>
    private static bool HomesteadWorksLeftOut(WildScene scene, List<IWildKeepOut> keepOuts)
    {
        // No keep-out in the provider list may cover the column (7000, 0) where the homestead's
        // board stands.
        if (keepOuts.Any(k => k.Shape.Bounds is var b && b.MinX <= 7000 && 7000 <= b.MaxX && b.MinZ <= 0 && 0 <= b.MaxZ))
            return Say("    the board a homestead laid is a keep-out of the wild");
        int span = scene.Rules.Span;
        WildVerdict over = scene.Check(new SquareKey(7000 - span / 2, -span / 2));
        if (!over.Ok) return Say($"    a square over the homestead's board: '{Describe(over)}'");
        var wild = new List<IWildKeepOut>();
        // The same board built again without Homestead set must give one unknown keep-out.
        WildProviders.Features([new TownBoardFeature("Homestead", 9000, 9000, 7000, 0, 100, null)], Array.Empty<SettlementSite>(), scene.Rules, wild);
        return wild.Count == 1 && wild[0].Kind == OffenderKind.Unknown
            || Say($"    the same board of no homestead gives {wild.Count} keep-outs");
    }

    /// <summary>Round the planner's own places of the wilds, every square the wild test accepts lies at least 98 farther
    /// from the place's middle than the place's reach, as the clear-squares store measures it.</summary>
    private static bool ClearSquaresPremiseHolds(TerrainGenerator planned, HomesteadRules rules)
    {
        // Clamped, so the span and margins are the ones the scene enforces.
        rules = rules.Clamped();
        int span = rules.Span;
        var window = new RectI(-2400, -2400, 2400, 2400);
        // Features are warmed over a window 1024 wider before collecting, so places standing near
        // its edge are present.
        planned.Features.Warm(window.Expanded(1024));
        var found = new List<WorldFeature>();
        planned.Features.Collect(window, found);
        // Distinct wild sites, sorted, capped at twelve; a site reached through several features
        // counts once.
        List<WildPoiSite> sites = found.Where(f => f.Homestead is null && f is PoiFeature && f.WildPoi is not null).Select(f => f.WildPoi!)
            .Distinct().OrderBy(s => s.X).ThenBy(s => s.Z).Take(12).ToList();
        if (sites.Count < 3) return Say($"    FLOOR: the planner laid {sites.Count} places of the wilds near the middle");
        long accepted = 0;
        double least = double.PositiveInfinity;
        foreach (WildPoiSite site in sites)
        {
            // A negative reach counts as zero.
            int reach = Math.Max(0, site.Reach);
            // The scan reaches 200 plus a span past the reach; the scene reads 300 past that
            // again.
            int around = reach + 200 + span;
            var read = new RectI(site.X - around - 300, site.Z - around - 300, site.X + around + 300, site.Z + around + 300);
            WildScene scene = WildScene.Build(planned, read, null, rules);
            // Corners run from SnapDown8 of the lower edge in steps of 8.
            for (int z = SnapDown8(site.Z - around); z <= site.Z + around; z += 8)
                for (int x = SnapDown8(site.X - around); x <= site.X + around; x += 8)
                {
                    var square = new SquareKey(x, z);
                    // Squares the scene does not cover are skipped rather than judged.
                    if (!scene.Covers(square) || !scene.Check(square).Ok) continue;
                    accepted++;
                    // The store's own measure: the site to the nearest column of the square.
                    RectI columns = square.Rect(span);
                    // Distance from the site to the square's nearest column on each axis, zero
                    // when the site lies within that span. A site at x 0 against columns from 150
                    // gives dx = 150.
                    long dx = Math.Max(Math.Max(columns.MinX - site.X, site.X - columns.MaxX), 0);
                    long dz = Math.Max(Math.Max(columns.MinZ - site.Z, site.Z - columns.MaxZ), 0);
                    // The slack is the distance less the reach: 150 against a reach of 40 leaves
                    // 110, which passes the 98 required.
                    double slack = Math.Sqrt(dx * dx + dz * dz) - reach;
                    if (slack < least) least = slack;
                    if (slack < 98)
                        return Say($"    the accepted square at ({x},{z}) lies {slack:F0} past the reach {reach} of the place at ({site.X},{site.Z})");
                }
        }
        Console.WriteLine($"    {accepted} accepted squares round {sites.Count} places; the nearest lies {least:F0} past its place's reach");
        // Fewer than 200 accepted squares over all the places is a FLOOR failure, since the
        // premise would have been tried too seldom.
        return accepted >= 200 || Say($"    FLOOR: only {accepted} accepted squares round the places");
    }
}
