using System.Collections.Concurrent;
using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

/// <summary>
/// Turns a saved settlement into the features that realise it. Pure game
/// logic, no rendering: one function from record and generator to the list,
/// so every caller plans the homestead the same way.
/// </summary>
public static class HomesteadPlanner
{
    /// <summary>Each field found unplaceable, printed once - a record read every grid tick must not flood the console.</summary>
    private static readonly ConcurrentDictionary<string, byte> Said = new(StringComparer.Ordinal);

    /// <summary>
    /// The widest yard a building keeps around it - the ring of open ground
    /// left before the road comes.
    /// </summary>
    public const int BuildingApron = 6;

    /// <summary>
    /// How far a building keeps off a standing tree.
    /// </summary>
    public const int BuildingTreeClearance = 7;

    /// <summary>
    /// One building's yard as it stands among its neighbours: the apron, cut
    /// down so it never reaches another building's ground or hull, and never
    /// below zero.
    /// </summary>
    public static int YardOf(int index, IReadOnlyList<(RectI Ground, RectI? Hull)> standing)
    {
        // The yard starts at the full apron and only shrinks; once it reaches zero the loop stops
        // early.
        var (ground, _) = standing[index];
        int yard = BuildingApron;
        for (int j = 0; j < standing.Count && yard > 0; j++)
        {
            if (j == index) continue;
            // One less than the gap, so the yard ends a column short of the neighbour: grounds 4
            // apart leave a yard of 3, and touching or overlapping grounds leave 0 after the floor
            // below.
            yard = Math.Min(yard, Reach(ground, standing[j].Ground) - 1);
            if (standing[j].Hull is { } hull)
                yard = Math.Min(yard, Reach(ground, hull) - 1);
        }
        // Overlapping neighbours give a reach of 0 and so -1 here; the floor keeps the yard at
        // zero.
        return Math.Max(yard, 0);
    }

    /// <summary>How far the points of one footprint are from the nearest point of another; zero where they overlap.</summary>
    private static int Reach(RectI from, RectI to)
    {
        // Gap per axis, zero where the spans overlap; the larger of the two is a chessboard
        // distance, so a diagonal neighbour 3 across and 5 down is 5 away.
        int dx = Math.Max(0, Math.Max(to.MinX - from.MaxX, from.MinX - to.MaxX));
        int dz = Math.Max(0, Math.Max(to.MinZ - from.MaxZ, from.MinZ - to.MaxZ));
        return Math.Max(dx, dz);
    }

    /// <summary>The feature one placed building becomes: its art, at its column, by its authored recipe - or null for an unresolvable plan.</summary>
    public static StructureFeature? BuildingFeature(HomesteadPlanContext context, PlacedBuilding building)
        => BuildingFeature(context, building, BuildingApron);

    /// <summary>One building turned in with an explicit keep-the-land radius; null when its name resolves to no plan.</summary>
    public static StructureFeature? BuildingFeature(HomesteadPlanContext context, PlacedBuilding building, int yard)
    {
        var definition = context.Plans.Structure(building.Plan);
        if (definition is null) return null;
        int x = context.WorldX(building.X);
        int z = context.WorldZ(building.Z);
        // Only the low two bits count, so any stored rotation folds to one of four quarter turns,
        // negative values included.
        int rotation = building.Rotation & 3;
        var terrain = context.Generator;
        var prefab = new AuthoredPrefab(definition, BuildStyle.ForBiome(terrain.NaturalBiome(x, z)));
        int y = SettlementSource.FloorOver(prefab, x, z, rotation, terrain.NaturalHeight);
        // The seed is derived from the column, so the same building at the same place always
        // builds alike; the low bit is forced on so the seed is never zero.
        return new StructureFeature(prefab, terrain, x, z, y, rotation, (ulong)(x * 31 + z) | 1ul)
        {
            // The yard and the clearance keep the lane open and a planted
            // tree off a homestead's building.
            Apron = yard,
            TreeClearance = BuildingTreeClearance,
            PlatformSurface = BlockType.Dirt,
            PlatformFiller = BlockType.Stone,
        };
    }

    /// <summary>
    /// Every standing building as its feature, each keeping the yard its
    /// neighbours leave it. A building whose plan name resolves to nothing,
    /// or that stands too far out, is left out and reported once.
    /// </summary>
    private static void PlanBuildings(HomesteadPlanContext context, List<WorldFeature> into)
    {
        var record = context.Record;
        var buildings = record.Plan.Buildings;
        if (buildings is not { Count: > 0 }) return;
        var standing = new List<(PlacedBuilding Building, RectI Ground, RectI? Hull)>();
        // The sort fixes the order yards are measured and features listed, so the same record
        // always plans the same way whatever order its list is in.
        foreach (var building in buildings.Where(
                     b => b is not null && !b.Suspended && !string.IsNullOrEmpty(b.Plan))
                     .OrderBy(b => b.X).ThenBy(b => b.Z).ThenBy(b => b.Plan, StringComparer.Ordinal)
                     .ThenBy(b => b.Rotation & 3))
        {
            // A plan that resolves to nothing, or a building too far out to
            // stand, is left out; the record keeps it.
            if (context.Plans.Structure(building.Plan) is not { } structure
                || HomesteadPlacement.IsFarOut(record.FounderX, building.X)
                || HomesteadPlacement.IsFarOut(record.FounderZ, building.Z))
            {
                // Keyed by record and plan name, so each refusal prints once per process however
                // often the record is planned; the dictionary is concurrent because planning may
                // run on several threads.
                if (Said.TryAdd(record.Id + "|" + building.Plan, 0))
                    Console.WriteLine($"Homesteads: {record.Id} names the plan {building.Plan}, " +
                        "which cannot be stood - its building is left out (the record keeps it).");
                continue;
            }
            // Footprints for yard measuring use one plain style, so a building's ground does not
            // depend on the biome it stands in.
            var prefab = new AuthoredPrefab(structure, PlainStyle);
            var (ground, hull) = HomesteadPlacement.GroundOf(prefab, context.WorldX(building.X),
                context.WorldZ(building.Z), building.Rotation & 3);
            standing.Add((building, ground, hull));
        }

        // The yard each one keeps, measured among its own neighbours.
        var grounds = standing.Select(s => (s.Ground, s.Hull)).ToList();
        for (int i = 0; i < standing.Count; i++)
        {
            // Yards are measured among the buildings that passed, so one left out leaves no gap in
            // its neighbours' yards.
            var feature = BuildingFeature(context, standing[i].Building, YardOf(i, grounds));
            if (feature is not null) into.Add(feature);
        }
    }

    /// <summary>The painted road, if there is one.</summary>
    private static void PlanRoads(HomesteadPlanContext context, List<WorldFeature> into)
    {
        if (RoadFeatureFor(context, into) is { } road) into.Add(road);
    }

    /// <summary>The plots as the planner places them: the painted shape, clipped to the lattice it stands on.</summary>
    public static RunSet PlotColumns(HomesteadPlanContext context)
    {
        var record = context.Record;
        var painted = record.Plan.Plots;
        if (painted is not { Count: > 0 }) return RunSet.Empty;
        var set = context.WorldRuns(painted);
        if (set.IsEmpty) return RunSet.Empty;
        // Each owned square clips the painted shape separately and the pieces are joined, so paint
        // on ground no square covers is dropped.
        return RunSet.Union(record.Squares.Select(at => set.ClippedTo(context.SquareRect(at))));
    }

    /// <summary>The kind the road is swapped and filed under.</summary>
    public const string RoadKind = "road";

    /// <summary>
    /// The cells a homestead's road swap owns: the painted columns, and the
    /// ring around them that falls on ground no owned square covers.
    /// </summary>
    internal static RunSet RoadSwapCells(HomesteadPlanContext context, RunSet cells)
    {
        // The ring two columns out is kept only where it falls on unowned squares, so the swap
        // covers the edge the road may touch on foreign ground.
        var beyond = RoadHeldBack(context, RoadDilated(cells, 2));
        return beyond.IsEmpty ? cells : RunSet.Union([cells, beyond]);
    }

    /// <summary>
    /// The parts of these columns that fall on lattice squares the homestead
    /// does not own.
    /// </summary>
    private static RunSet RoadHeldBack(HomesteadPlanContext context, RunSet columns)
    {
        var record = context.Record;
        var owned = new HashSet<Lattice>(record.Squares ?? []);
        long span = context.Rules.Span;
        var kept = new List<CellRun>();
        foreach (var run in columns.Runs)
        {
            // The lattice row is worked out in long so a column far from the founder cannot
            // overflow before the range check in RoadOwns.
            long j = HomesteadRoads.FloorDiv((long)run.Z - record.FounderZ, span);
            long start = run.X0, end = (long)run.X0 + run.Len;
            while (start < end)
            {
                long i = HomesteadRoads.FloorDiv(start - record.FounderX, span);
                // A run is cut at each square boundary, so ownership is decided square by square:
                // with a span of 16 and founder 0, the run 10 to 40 splits at 16 and 32.
                long stop = Math.Min(end, record.FounderX + (i + 1) * span);
                if (!RoadOwns(owned, i, j))
                    kept.Add(new CellRun(run.Z, (int)start, (int)(stop - start)));
                start = stop;
            }
        }
        return RunSet.FromRuns(kept, 0, 0);
    }

    /// <summary>Whether lattice cell (i, j) is owned, read in long so a far cell cannot wrap.</summary>
    private static bool RoadOwns(HashSet<Lattice> owned, long i, long j)
        => i >= short.MinValue && i <= short.MaxValue && j >= short.MinValue && j <= short.MaxValue
           && owned.Contains(new Lattice((short)i, (short)j));

    /// <summary>
    /// Each standing building's footprint widened by its yard - the ground
    /// the road keeps off.
    /// </summary>
    internal static List<RectI> RoadYards(IReadOnlyList<WorldFeature> features)
        => [ .. features.OfType<StructureFeature>().Select(s => s.Footprint.Expanded(s.Apron)) ];

    /// <summary>
    /// How near a column is to the painted road: 0 on it, 1 beside it, 2 one
    /// step further, and <see cref="int.MaxValue"/> beyond.
    /// </summary>
    internal static Func<int, int, int> RoadNearness(RunSet cells)
    {
        var one = RoadDilated(cells, 1);
        var two = RoadDilated(cells, 2);
        // The widest ring is tested first, so most columns away from the road answer after one
        // lookup.
        return (x, z) => !two.Contains(x, z) ? int.MaxValue
            : cells.Contains(x, z) ? 0 : one.Contains(x, z) ? 1 : 2;
    }

    /// <summary>
    /// Each run grows by the given amount on both ends and is copied to every row within that
    /// distance, giving a square ring: a distance of 1 turns one cell into a 3 by 3 block.
    /// </summary>
    private static RunSet RoadDilated(RunSet cells, int by)
    {
        var runs = new List<CellRun>();
        foreach (var run in cells.Runs)
            for (int dz = -by; dz <= by; dz++)
                runs.Add(new CellRun(run.Z + dz, run.X0 - by, run.Len + 2 * by));
        return RunSet.FromRuns(runs, 0, 0);
    }

    /// <summary>
    /// Whether a column lies on ground this homestead owns, read in long.
    /// </summary>
    private static Func<int, int, bool> RoadLand(HomesteadPlanContext context)
    {
        var record = context.Record;
        var owned = new HashSet<Lattice>(record.Squares ?? []);
        int span = context.Rules.Span;
        int founderX = record.FounderX;
        int founderZ = record.FounderZ;
        return (x, z) => RoadOwns(owned,
            HomesteadRoads.FloorDiv((long)x - founderX, span),
            HomesteadRoads.FloorDiv((long)z - founderZ, span));
    }

    /// <summary>
    /// The road, as the paint draws it from the record's road list.
    /// </summary>
    internal static PoiRoadFeature? RoadFeatureFor(HomesteadPlanContext context, IReadOnlyList<WorldFeature> planned)
    {
        var record = context.Record;
        var columns = context.WorldRuns(record.Plan?.Roads);
        // No painted road, no feature.
        if (columns.Bounds is not { } rect) return null;
        var terrain = context.Generator;
        var yards = RoadYards(planned);
        var style = BuildStyle.ForBiome(terrain.NaturalBiome(
            Math.Clamp((rect.MinX + rect.MaxX) / 2, -1_000_000_000, 1_000_000_000),
            Math.Clamp((rect.MinZ + rect.MaxZ) / 2, -1_000_000_000, 1_000_000_000)));
        var road = new PoiRoadFeature(terrain.NaturalHeight, 92, rect,
            RoadNearness(columns), style, yards, RoadLand(context));
        // The swap covers the painted cells and the unowned ring, reaching RoadReach further.
        FeatureSwap.Identify(road, SwapIdentity.Painted(RoadKind, RoadSwapCells(context, columns), RoadReach));
        return road;
    }

    /// <summary>
    /// How far the road's swap reaches past its cells.
    /// </summary>
    public const int RoadReach = 4;

    /// <summary>The kind the plot is filed under, and how far a plot's ground and the ring around it reaches.</summary>
    public const string PlotKind = "plot"; public const int PlotReach = 1;

    /// <summary>
    /// One homestead as features, read against the current rules; with
    /// <paramref name="heights"/>, the props carry their ground heights.
    /// </summary>
    public static List<WorldFeature> Plan(HomesteadRecord record, TerrainGenerator generator, IPlanResolver plans, bool heights = false)
        => Plan(new HomesteadPlanContext(record, generator, plans, HomesteadBook.Current), heights);

    /// <summary>One homestead as features, against the given context.</summary>
    public static List<WorldFeature> Plan(HomesteadPlanContext context, bool heights = false)
    {
        // Order matters: buildings are planned before the road, because the road reads the yards
        // of the structures already in the list.
        var record = context.Record;
        var into = new List<WorldFeature>();
        // Every square feature carries the same tree-clear columns.
        var tree = context.WorldRuns(record.Plan.TreeClear);
        foreach (var at in record.Squares)
            into.Add(new HomesteadSquareFeature(at, context.SquareRect(at), tree));

        PlanBuildings(context, into);
        PlanRoads(context, into);
        PlanPlots(context, into);
        PlanWalls(context, into);
        // Props go last; WithPropHeights finds them as the last prop feature in the list.
        into.Add(Props(context));

        // Every feature is marked with the homestead it belongs to.
        foreach (var feature in into) feature.Homestead = record.Id;
        return heights ? WithPropHeights(context, into) : into;
    }

    /// <summary>The plots, filed so the brush finds them.</summary>
    private static void PlanPlots(HomesteadPlanContext context, List<WorldFeature> into)
    {
        var cells = PlotColumns(context);
        if (cells.IsEmpty) return;
        var plot = new Belnozo.World.Features.FarmPlotFeature(cells);
        FeatureSwap.Identify(plot, SwapIdentity.Painted(PlotKind, cells, PlotReach));
        into.Add(plot);
    }

    /// <summary>The fences along the scripted line, filed so the brush's wire can find them.</summary>
    private static void PlanWalls(HomesteadPlanContext context, List<WorldFeature> into)
    {
        foreach (var group in WallLine.Pieces(context.Record, context.Record.Plan, context.Rules))
        {
            // The biome a run's fence is styled by is read at the middle of the run.
            var middle = group.Cells[group.Cells.Count / 2];
            int actorX = middle.Item1, actorZ = middle.Item2;
            var style = BuildStyle.ForBiome(context.Generator.NaturalBiome(actorX, actorZ));
            var feature = new VillageWallFeature(group.CentreX, group.CentreZ,
                context.Generator.NaturalHeight, style, group.Cells, group.Gates,
                false, context.Generator, false);
            // Material is part of the swap key, so a wall whose style changes between sand and
            // stone files as a different piece.
            var material = style.Path == BlockType.Sandstone ? "sand" : "stone";
            FeatureSwap.Identify(feature, SwapIdentity.Painted("wall|" + @group.Key + "|" + material, WallLine.Stone(feature, group.Set), 0, true));
            into.Add(feature);
        }
    }

    /// <summary>
    /// The lamps a balloon station keeps: stall lamp posts at the station's
    /// lamp offsets. No station, no lamps.
    /// </summary>
    private static void PlanStation(HomesteadPlanContext context, List<VillagePropFeature.Placed> into)
    {
        var station = context.Record.Station;
        if (station is null) return;
        int x = context.WorldX(station.X), z = context.WorldZ(station.Z);
        foreach (var (dx, dz) in HomesteadPlacement.StationLamps)
            into.Add(new VillagePropFeature.Placed("stall_lamp_post", x + dx, z + dz, 0));
    }

    /// <summary>The desk, the station's lamps and the plan's props.</summary>
    private static VillagePropFeature Props(HomesteadPlanContext context)
    {
        var record = context.Record;
        var desk = record.Desk;
        var placed = new List<VillagePropFeature.Placed>
            { new(Belnozo.Items.Benches.AssetOf(Belnozo.Items.BenchKind.Office), context.WorldX(desk.X), context.WorldZ(desk.Z), desk.Rotation & 3) };
        PlanStation(context, placed);

        // Suspended props and props with no asset are skipped; the station lamps are added before
        // them.
        foreach (var prop in record.Plan.Props)
        {
            if (prop.Suspended || string.IsNullOrEmpty(prop.Asset)) continue;
            placed.Add(new(prop.Asset, context.WorldX(prop.X), context.WorldZ(prop.Z), prop.Rotation & 3));
        }

        return new VillagePropFeature(placed, context.WorldX(desk.X), context.WorldZ(desk.Z), context.Generator.GetHeight);
    }

    /// <summary>
    /// The homestead's props carrying the ground height under each, read with
    /// these features layered in on this thread. Features without props come
    /// back as they are.
    /// </summary>
    public static List<WorldFeature> WithPropHeights(HomesteadPlanContext context, List<WorldFeature> features)
    {
        // Only the last prop feature gets heights; without one the list comes back unchanged.
        int at = features.FindLastIndex(f => f is VillagePropFeature);
        if (at < 0 || features[at] is not VillagePropFeature props) return features;
        int[] heights;
        // The heights are read with these features layered in for this thread only, so the ground
        // under each prop includes the homestead's own building and platform work; the layer is
        // removed when the block ends.
        using (context.Generator.Features.WithLayerOnThisThread(context.Record.LayerKey, features))
            heights = props.Props.Select(p => context.Generator.GetHeight(p.X, p.Z)).ToArray();
        // When WithHeights gives null the original prop feature stays.
        if (props.WithHeights(heights) is { } with) features[at] = with;
        return features;
    }

    private static readonly BuildStyle PlainStyle = BuildStyle.ForBiome(Biome.Plains);
}

/// <summary>
/// The plan database the game links - every plan name the shipped structure
/// library knows.
/// </summary>
public sealed class ShippedPlans : IPlanResolver
{
    /// <summary>One resolver for all the world.</summary>
    public static readonly ShippedPlans Instance = new();

    /// <summary>The shipped structure behind a plan name, or null.</summary>
    public StructureDefinition? Structure(string plan) => StructureLibrary.Find(plan);
}

/// <summary>
/// Gathering what planning needs - the record, the terrain, the plans, the
/// rules, and the geometry every turning-in used to repeat.
/// </summary>
public sealed class HomesteadPlanContext
{
    public HomesteadPlanContext(HomesteadRecord record, TerrainGenerator generator, IPlanResolver plans, HomesteadRules rules)
    { Record = record; Generator = generator; Plans = plans; Rules = rules; }

    /// <summary>The record being read.</summary>
    public HomesteadRecord Record { get; }

    /// <summary>The terrain the record is planned over.</summary>
    public TerrainGenerator Generator { get; }

    /// <summary>The plans the record's names are read against.</summary>
    public IPlanResolver Plans { get; }

    /// <summary>The founding rules - the lattice and the desk.</summary>
    public HomesteadRules Rules { get; }

    /// <summary>One column, relative to the homestead's founder, in world space.</summary>
    public int WorldX(int relative) => Record.FounderX + relative;

    /// <summary>One column of the record's frame, in world space.</summary>
    public int WorldZ(int relative) => Record.FounderZ + relative;

    /// <summary>A record's columns as world space.</summary>
    public RunSet WorldRuns(IEnumerable<CellRun>? runs) => RunSet.FromRuns(runs, Record.FounderX, Record.FounderZ);

    /// <summary>One lattice square's rect in world space.</summary>
    public RectI SquareRect(Lattice at) => Record.SquareRect(at, Rules.Span);
}
