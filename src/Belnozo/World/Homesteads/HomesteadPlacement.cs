using System.Runtime.CompilerServices;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World.Features;
using ItemBenches = Belnozo.Items.Benches;

namespace Belnozo.World.Homesteads;

/// <summary>
/// Whether an object may stand where the player wishes, over a many-square
/// homestead: buildings, pieces, roads, fields, walls, gates and the balloon
/// station, each refused with the reason shown to the player.
/// </summary>
public static partial class HomesteadPlacement
{
    /// <summary>The shown reasons at the place designer.</summary>
    public const string PlanUnknownWords = "THAT PLAN IS NOT KNOWN HERE";
    public const string PlanNotHeldWords = "YOU DO NOT HOLD THAT PLAN";
    public const string HouseSquareFullWords = "THIS SQUARE HOLDS AS MANY HOUSES AS IT MAY";
    public const string HousesFullWords = "THIS LAND HOLDS AS MANY HOUSES AS IT MAY";
    public const string DoorstepWords = "THE DOORSTEP WOULD STAND ON A BUILDING";
    /// <summary>The doorstep must stand clear of every other building.</summary>
    public const string DoorstepNearWords = "THE DOORSTEP WOULD STAND TOO NEAR A BUILDING";
    public const string StationNearWords = "THE BALLOON STATION IS TOO NEAR";
    /// <summary>A building may not stand under a floating island that hangs
    /// too low over it.</summary>
    public const string IsleWords = "A FLOATING ISLAND HANGS TOO LOW OVER IT";

    /// <summary>Builder's guide words.</summary>
    public const string TwinAdvice = "THE SAME HOUSE STANDS NEXT DOOR";
    /// <summary>Warn when a door faces another house within reach.</summary>
    public const string FacingAdvice = "THE DOOR FACES ANOTHER HOUSE";

    /// <summary>How far a building must stand clear of the desk reserve and
    /// of other buildings.</summary>
    public const int BuildingReserve = 2;
    public const int TwinReach = 12;
    public const int FacingReach = 12;
    public const int DoorReach = 6;
    /// <summary>Past this distance from the origin a position is not judged
    /// on the land at all.</summary>
    public const long FarOut = 268435456L;

    /// <summary>One word whether an asset is unknown.</summary>
    public const string UnknownWords = "THAT PIECE IS NOT KNOWN HERE";
    /// <summary>An asset that is not a standing object.</summary>
    public const string NotAPieceWords = "THAT CANNOT BE PUT DOWN ON LAND";
    public const string OffTheLandWords = "IT MUST STAND ON YOUR LAND";
    public const string WetWords = "THERE IS NO DRY GROUND FOR IT THERE";
    public const string DeskWords = "THE PROPERTY DESK STANDS THERE";
    public const string BuildingWords = "A BUILDING STANDS THERE";
    public const string WallWords = "THE WALL IS IN THE WAY";
    public const string GraveWords = "SOMETHING LIES HERE - A GRAVE";

    public const string MachineWords = "SOMETHING LIES HERE - A MACHINE";
    public const string SquareFullWords = "THIS SQUARE HOLDS AS MANY PIECES AS IT MAY";
    public const string HomesteadFullWords = "THIS LAND HOLDS AS MANY PIECES AS IT MAY";

    public const string ClosedWallWords = "A CLOSED WALL NEEDS A GATE";

    public const string NotSurveyedWords = "THE ROADS NEAR YOUR LAND COULD NOT BE SURVEYED - CLOSE THIS AND OPEN IT AGAIN";
    public const string PlotShapeWords = "A FIELD NEEDS AT LEAST ONE BLOCK OF GROUND";
    public const string PlotsFullWords = "THIS LAND HOLDS AS MANY FIELDS AS IT MAY";
    public const string RoadsFullWords = "THIS LAND HOLDS AS MUCH ROAD AS IT MAY";

    /// <summary>The station pad's half-width.</summary>
    public const int StationPadRadius = 3;
    /// <summary>Lampposts at both ends of the pad.</summary>
    public static readonly (int, int)[] StationLamps = { (0, -3), (0, 3) };
    public const int StationLevelRise = 2;
    public const string StationLampAsset = "stall_lamp_post";

    public const string StationSteepWords = "THE GROUND THERE IS TOO STEEP FOR A BALLOON";
    public const string StationRoadWords = "A ROAD RUNS TOO NEAR THE BALLOON STATION";
    public const string StationPlotWords = "A FIELD LIES ON THE BALLOON STATION";

    public const string StationPieceWords = "A PIECE STANDS ON THE BALLOON STATION";
    public const string WallFullWords = "THIS LAND HOLDS AS MUCH WALL AS IT MAY";
    public const string GateFullWords = "THIS LAND HOLDS AS MANY GATES AS IT MAY";
    public const string GateOffWallWords = "A GATE MUST STAND IN THE WALL";
    public const string GateCrowdedWords = "TWO GATES CANNOT STAND SO CLOSE";

    /// <summary>A piece of the plan stands where a wall would go.</summary>
    public const string PieceInTheWayWords = "A PIECE OF YOURS STANDS THERE";

    /// <summary>The index that names no piece of the plan.</summary>
    public const int NoPiece = -1;
    /// <summary>How far a wall stone must stand clear of a building.</summary>
    public const int WallBuildingReserve = 2;

    /// <summary>Whether a founder-relative coordinate lies too far out to be judged.</summary>
    public static bool IsFarOut(int founder, int relative)
        => Math.Abs((long)founder + relative) > FarOut;

    /// <summary>
    /// The ground a building needs to be judged on: the footprint and the
    /// doorstep in front of it, both in world cells.
    /// </summary>
    public static (RectI Footprint, RectI? Doorstep) GroundOf(IPrefab prefab, int centreX,
        int centreZ, int rotation)
    {
        var (ax, az, sx, sz) = StructureFeature.Anchor(centreX, centreZ,
            prefab.SizeX, prefab.SizeZ, rotation);
        return (RectI.FromSize(ax, az, sx, sz),
            SettlementSource.DoorstepOf(prefab, centreX, centreZ, rotation));
    }
    private static readonly BuildStyle Plain = BuildStyle.ForBiome(Biome.Plains);

    /// <summary>
    /// A building laid down by its centre: the footprint it will take, the
    /// doorstep and the way its door faces.
    /// </summary>
    private sealed class Standing
    {
        public Standing(int index, PlacedBuilding building, StructureDefinition? definition,
            IPrefab? prefab, RectI footprint, RectI? doorstep, int facingX = 0, int facingZ = 0,
            bool isFar = false)
        {
            Index = index;
            Building = building;
            Definition = definition;
            Prefab = prefab;
            Footprint = footprint;
            Doorstep = doorstep;
            FacingX = facingX;
            FacingZ = facingZ;
            IsFar = isFar;
        }

        public int Index { get; }
        public PlacedBuilding Building { get; }
        public StructureDefinition? Definition { get; }
        public IPrefab? Prefab { get; }
        public RectI Footprint { get; }
        public RectI? Doorstep { get; }
        public int FacingX { get; }
        public int FacingZ { get; }
        public bool IsFar { get; }
    }

    private static Standing StandingOf(PlacementContext context, int index,
        PlacedBuilding building)
    {
        var definition = context.Plans.Structure(building.Plan ?? "");
        if (definition is null)
            return new Standing(index, building, null, null,
                new RectI(0, 0, -1, -1), null);
        var prefab = new AuthoredPrefab(definition, Plain);
        var record = context.Record;
        if (IsFarOut(record.FounderX, building.X) || IsFarOut(record.FounderZ, building.Z))
            return new Standing(index, building, definition, prefab,
                new RectI(0, 0, -1, -1), null, isFar: true);
        int centreX = record.FounderX + building.X, centreZ = record.FounderZ + building.Z;
        // Masking with 3 keeps rotation in 0..3 even for negative values. For example, -1 & 3 is
        // 3.
        int rotation = building.Rotation & 3;
        var (ax, az, _, _) = StructureFeature.Anchor(centreX, centreZ,
            definition.SizeX, definition.SizeZ, rotation);
        var doorWorld = StructureFeature.DoorWorld(prefab, ax, az, rotation);
        var (footprint, doorstep) = GroundOf(prefab, centreX, centreZ, rotation);
        return new Standing(index, building, definition, prefab,
            footprint, doorstep,
            doorWorld?.Item3 ?? 0, doorWorld?.Item4 ?? 0);
    }

    /// <summary>The building's doorstep in world coordinates.</summary>
    public static RectI? DoorstepOf(PlacementContext context, PlacedBuilding building)
        => StandingOf(context, 0, building).Doorstep;

    /// <summary>The level a building is graded at. Null where the plan is not
    /// known, the building lies too far out, or no height survey is given.</summary>
    public static int? FloorOf(PlacementContext context, PlacedBuilding building)
    {
        var natural = context.NaturalHeight;
        if (natural is null)
            return null;
        var standing = StandingOf(context, 0, building);
        if (standing.Definition is null || standing.Prefab is null || standing.IsFar)
            return null;
        return SettlementSource.FloorOver(standing.Prefab,
            context.Record.FounderX + building.X, context.Record.FounderZ + building.Z,
            building.Rotation & 3, natural);
    }

    /// <summary>Buildings counted by plan name; missing counts as zero.</summary>
    private static Dictionary<string, int> CountByPlan(IEnumerable<PlacedBuilding> buildings)
    {
        var set = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var building in buildings ?? Array.Empty<PlacedBuilding>())
        {
            if (building is null) continue;
            set[building.Plan ?? ""] = set.GetValueOrDefault(building.Plan ?? "") + 1;
        }
        return set;
    }

    /// <summary>
    /// One building's verdict against a plan already holding the others.
    /// </summary>
    public static string? CheckBuildingCandidate(PlacementIndex index, HomesteadPlan plan,
        PlacedBuilding candidate)
    {
        var context = index.Context;
        var rules = context.Rules;
        var record = context.Record;
        var buildings = plan.Buildings ?? new List<PlacedBuilding>();
        // The candidate's index is one past the plan's buildings, so it never matches a listed
        // building.
        var me = StandingOf(context, buildings.Count, candidate);
        // A building may not be put over a piece, road or field of the plan.
        if (me.Definition is not null && !me.IsFar && PieceUnder(index, plan, me.Footprint))
            return BuildingWords;
        // The piece-under test comes first, so a building dropped on a piece reads that reason
        // even when the land is full.
        if (buildings.Count + 1 > rules.MaxBuildings) return HousesFullWords;

        // Per square: a full square refuses whether the homestead has room or not.
        int x = record.FounderX + candidate.X, z = record.FounderZ + candidate.Z;
        if (index.Owns(x, z))
        {
            Lattice inSquare = index.LatticeOf(x, z);
            if (buildings.Count(b => b is not null
                    && index.Owns(record.FounderX + b.X, record.FounderZ + b.Z)
                    && index.LatticeOf(record.FounderX + b.X, record.FounderZ + b.Z)
                        == inSquare) + 1 > rules.MaxBuildingsPerSquare)
                return HouseSquareFullWords;
        }

        var others = new List<Standing>(buildings.Count);
        for (int i = 0; i < buildings.Count; i++)
            others.Add(buildings[i] is not null ? StandingOf(context, i, buildings[i]) : null!);
        var planName = candidate.Plan ?? "";
        // A building is checked against the plan catalogue only when its plan now has more copies
        // than the recorded homestead holds. For example, if the record holds two of a plan and
        // this plan already has two, the candidate is the third and is checked. Copies already
        // standing in the world are never refused for an unknown or unheld plan.
        var why = CountByPlan(buildings).GetValueOrDefault(planName) + 1
                  > CountByPlan(record.Plan?.Buildings).GetValueOrDefault(planName)
            ? CheckPlan(context, me) : null;
        return why ?? CheckPlace(index, me, others);
    }

    /// <summary>A plan that names no known structure is unknown; one the
    /// player does not hold is refused.</summary>
    private static string? CheckPlan(PlacementContext context, Standing me)
    {
        if (me.Definition is null || me.Prefab is null) return PlanUnknownWords;
        if (context.Plans is ShippedPlans
            && (HomesteadPlans.Find(me.Building.Plan) is not { } listing
                || !string.Equals(listing.Structure, me.Building.Plan, StringComparison.Ordinal)))
            return PlanUnknownWords;
        if (context.Plans is IPlanHost held && !held.Holds(me.Building.Plan ?? ""))
            return PlanNotHeldWords;
        return null;
    }

    /// <summary>Where a building lies: its place on the land and among the
    /// other buildings, walls, station, strokes and obstacles.</summary>
    private static string? CheckPlace(PlacementIndex index, Standing me,
        IReadOnlyList<Standing> all)
    {
        var context = index.Context;
        var rules = context.Rules;
        var record = context.Record;
        if (me.Definition is null || me.Prefab is null) return null;
        var footprint = me.Footprint;
        var doorstep = me.Doorstep;
        // Far-out buildings are off the land before any ground is read.
        if (me.IsFar) return OffTheLandWords;
        if (!index.Owns(footprint) || (doorstep is not null && !index.Owns(doorstep.Value)))
            return OffTheLandWords;
        if (!AllStandable(context.Standable, footprint)
            || (doorstep is not null && !AllStandable(context.Standable, doorstep.Value)))
            return WetWords;
        // The halo is used against the desk and other buildings. The doorstep itself must also
        // miss the desk reserve.
        var halo = footprint.Expanded(BuildingReserve);
        if (halo.Overlaps(index.DeskReserve)
            || (doorstep is not null && doorstep.Value.Overlaps(index.DeskReserve)))
            return DeskWords;
        foreach (var other in all)
        {
            // In ValidateBuildings the building is itself in the list and is skipped here by
            // reference. A candidate is never in the list.
            if (other is null || ReferenceEquals(other, me)) continue;
            // A suspended structure holds no ground to conflict with.
            if (other.Building.Suspended || other.Definition is null || other.IsFar) continue;
            if (halo.Overlaps(other.Footprint)) return BuildingWords;
            if ((doorstep is not null && doorstep.Value.Overlaps(other.Footprint))
                || (other.Doorstep is { } od && od.Overlaps(footprint)))
                return DoorstepWords;
            // Each doorstep, grown by DoorReach, must miss the other building in both directions.
            // Direct overlap is caught just above with its own reason.
            if ((doorstep is not null && doorstep.Value.Expanded(DoorReach).Overlaps(other.Footprint))
                || (other.Doorstep is { } od2 && od2.Expanded(DoorReach).Overlaps(footprint)))
                return DoorstepNearWords;
        }
        // A building may not stand over or beside a wall.
        if (!index.Walls.IsEmpty)
        {
            // The halo is already BuildingReserve past the footprint. Three more makes any wall
            // cell within five cells of the footprint refuse it.
            if (WallNear(index.Walls, halo.Expanded(3))
                || (doorstep is not null && WallNear(index.Walls, doorstep.Value.Expanded(3))))
                return WallWords;
        }
        if (record.Station is { } station)
        {
            var centreX = record.FounderX + station.X;
            var centreZ = record.FounderZ + station.Z;
            // This is a chessboard gap from the footprint to the station's centre cell, so 0 means
            // the centre lies inside the footprint.
            if (StationGap(footprint, centreX, centreZ)
                < Math.Max(0, rules.StationBuildingClear))
                return StationNearWords;
        }
        // Strokes are judged against the footprint first, then the doorstep.
        var stroke = NearStroke(context, footprint)
            ?? (doorstep is { } strokeStep ? NearStroke(context, strokeStep) : null);
        if (stroke is not null)
            return stroke;
        var obstacle = NearObstacle(context, footprint)
            ?? (doorstep is { } obstacleStep ? NearObstacle(context, obstacleStep) : null);
        if (obstacle is not null)
            return obstacle;
        if (context.NaturalHeight is { } natural)
        {
            var originX = record.FounderX + me.Building.X;
            var originZ = record.FounderZ + me.Building.Z;
            var floor = SettlementSource.FloorOver(me.Prefab, originX, originZ,
                me.Building.Rotation & 3, natural);
            // 93 is the same level StandableOn requires the ground to exceed. A graded floor plus
            // the prefab's floor offset below it counts as sea.
            if (floor + StructureFeature.FloorY0(me.Prefab) < 93)
                return WetWords; // a building may not stand in the sea
            // No building may stand under a floating island that hangs too low.
            if (context.Plans is IPlanHost isles
                && isles.KeelOver(footprint) is { } keel
                && floor + me.Definition.SizeY > keel - rules.IsleCeiling)
                return IsleWords;
        }
        return null;
    }

    /// <summary>The plan's props as footprints in world cells, remembered per
    /// index while the props list is unchanged.</summary>
    private static List<RectI> PropFootprints(PlacementIndex index, HomesteadPlan plan)
    {
        var props = plan.Props;
        if (props is null || props.Count == 0) return new List<RectI>();
        // The cache is keyed on the list's identity and count only. An in-place edit that keeps
        // the count is not seen until the list or count changes.
        if (PropsOfIndex.TryGetValue(index, out var remembered)
            && ReferenceEquals(remembered.Source, props) && remembered.Count == props.Count)
            return remembered.Rects;
        var context = index.Context;
        var record = context.Record;
        var rects = new List<RectI>(props.Count);
        foreach (var prop in props)
        {
            if (prop is null || prop.Suspended || string.IsNullOrEmpty(prop.Asset)) continue;
            var asset = context.AssetOf(prop.Asset);
            if (asset is null || asset.Cells.Count == 0) continue;
            rects.Add(PropFootprint(asset, prop.Rotation, record.FounderX + prop.X,
                record.FounderZ + prop.Z));
        }
        // AddOrUpdate replaces any earlier entry for this index.
        PropsOfIndex.AddOrUpdate(index, new PropRects(props, props.Count, rects));
        return rects;
    }

    /// <summary>
    /// Whether a piece of the plan, a road or a field already lies inside
    /// <paramref name="area"/>.
    /// </summary>
    private static bool PieceUnder(PlacementIndex index, HomesteadPlan plan, RectI area)
    {
        foreach (var rect in PropFootprints(index, plan))
            if (rect.Overlaps(area)) return true;
        return WallNear(LaidRuns(index, plan), area);
    }

    /// <summary>The plan's roads and plots as one cell set in world
    /// coordinates, remembered per index while both lists and their sizes
    /// are unchanged.</summary>
    private static RunSet LaidRuns(PlacementIndex index, HomesteadPlan plan)
    {
        var roads = plan.Roads;
        var plots = plan.Plots;
        int roadCount = roads?.Count ?? 0;
        int plotCount = plots?.Count ?? 0;
        if (roadCount + plotCount == 0) return RunSet.Empty;
        // Both lists must match by identity and count, as with the props cache.
        if (RunsOfIndex.TryGetValue(index, out var remembered)
            && ReferenceEquals(remembered.Roads, roads) && remembered.RoadCount == roadCount
            && ReferenceEquals(remembered.Plots, plots) && remembered.PlotCount == plotCount)
            return remembered.Cells;
        var record = index.Context.Record;
        var cells = RunSet.Union(new[]
        {
            RunSet.FromRuns(roads, record.FounderX, record.FounderZ),
            RunSet.FromRuns(plots, record.FounderX, record.FounderZ)
        });
        RunsOfIndex.AddOrUpdate(index, new RunCells(roads, roadCount, plots, plotCount, cells));
        return cells;
    }

    /// <summary>
    /// These tables hold no strong reference to the index, so entries go when the index is
    /// collected.
    /// </summary>
    private static readonly ConditionalWeakTable<PlacementIndex, PropRects> PropsOfIndex = new();
    private static readonly ConditionalWeakTable<PlacementIndex, RunCells> RunsOfIndex = new();

    private sealed class PropRects
    {
        public PropRects(List<PlacedProp> source, int count, List<RectI> rects)
        {
            Source = source;
            Count = count;
            Rects = rects;
        }

        public List<PlacedProp> Source { get; }
        public int Count { get; }
        public List<RectI> Rects { get; }
    }

    private sealed class RunCells
    {
        public RunCells(List<CellRun> roads, int roadCount, List<CellRun> plots,
            int plotCount, RunSet cells)
        {
            Roads = roads;
            RoadCount = roadCount;
            Plots = plots;
            PlotCount = plotCount;
            Cells = cells;
        }

        public List<CellRun> Roads { get; }
        public int RoadCount { get; }
        public List<CellRun> Plots { get; }
        public int PlotCount { get; }
        public RunSet Cells { get; }
    }

    private static bool AllStandable(Func<int, int, bool> standable, RectI rect)
    {
        for (int z = rect.MinZ; z <= rect.MaxZ; z++)
            for (int x = rect.MinX; x <= rect.MaxX; x++)
                if (!standable(x, z)) return false;
        return true;
    }

    /// <summary>Whether a cell of the set lies in the area.</summary>
    private static bool WallNear(RunSet walls, RectI area)
    {
        if (walls.Bounds is not { } bounds || !bounds.Overlaps(area)) return false;
        return !walls.ClippedTo(area).IsEmpty;
    }


    /// <summary>The first stroke that comes nearer the rectangle than the
    /// rules allow, in the shown words.</summary>
    private static string? NearStroke(PlacementContext context, RectI rect)
    {
        var box = SquareBox.OfRect(rect);
        foreach (var stroke in context.Strokes)
        {
            var gap = stroke.Shape.Gap(box);
            // This is written as a negated >= so that a NaN gap is also refused.
            if (!(gap >= context.Rules.ObstructPad))
                return $"TOO NEAR {stroke.Label} - {SquareGeometry.Reported(gap)} BLOCKS, NEEDS {context.Rules.ObstructPad}";
        }
        return null;
    }

    /// <summary>Graves and machines within the obstacle clearance of a
    /// rectangle.</summary>
    private static string? NearObstacle(PlacementContext context, RectI rect)
    {
        foreach (var obstacle in context.Obstacles)
        {
            // This is the chessboard distance from the rectangle to the obstacle cell, 0 when
            // inside. For example, x 10..12 with an obstacle at x 15 gives 3.
            int gap = Math.Max(Math.Max(rect.MinX - obstacle.X, obstacle.X - rect.MaxX), 0);
            int gapZ = Math.Max(Math.Max(rect.MinZ - obstacle.Z, obstacle.Z - rect.MaxZ), 0);
            // The test is <=, so an obstacle exactly ObstacleClear away still refuses.
            if (Math.Max(gap, gapZ) <= context.Rules.ObstacleClear)
                return obstacle.Kind == ObstacleKind.Grave ? GraveWords : MachineWords;
        }
        return null;
    }


    /// <summary>
    /// The guide's words about a building: the same house standing near,
    /// and its door facing another house.
    /// </summary>
    public static IReadOnlyList<string> AdviceFor(PlacementIndex index,
        HomesteadPlan plan, PlacedBuilding candidate)
    {
        var context = index.Context;
        var words = new List<string>();
        // Index -1 marks a candidate that is not in the plan.
        var me = StandingOf(context, -1, candidate);
        if (me.Definition is null) return words;
        bool twin = false, facing = false;
        var buildings = plan.Buildings ?? new List<PlacedBuilding>();
        for (int i = 0; i < buildings.Count; i++)
        {
            // Suspended buildings give no advice.
            if (buildings[i] is not { } b || b.Suspended) continue;
            var other = StandingOf(context, i, b);
            if (other.Definition is null) continue;
            if (string.Equals(b.Plan, candidate.Plan, StringComparison.Ordinal))
            {
                var reach = me.Footprint.Expanded(TwinReach);
                if (reach.Overlaps(other.Footprint)) twin = true;
            }
            if (FacesAcross(me, other, FacingReach)) facing = true;
        }
        if (twin) words.Add(TwinAdvice);
        if (facing) words.Add(FacingAdvice);
        return words;
    }

    /// <summary>Whether the other building lies in the run of cells straight
    /// out from this building's door, within reach.</summary>
    private static bool FacesAcross(Standing me, Standing other, int reach)
    {
        // Without a doorstep or a facing there is no line of sight, and the door faces nothing.
        if (me.Doorstep is not { } door || (me.FacingX == 0 && me.FacingZ == 0)) return false;
        // The reach starts one cell past the doorstep's front edge and is as wide as the doorstep.
        var ahead = me.FacingX switch
        {
            > 0 => new RectI(door.MaxX + 1, door.MinZ, door.MaxX + reach, door.MaxZ),
            < 0 => new RectI(door.MinX - reach, door.MinZ, door.MinX - 1, door.MaxZ),
            _ => me.FacingZ > 0
                ? new RectI(door.MinX, door.MaxZ + 1, door.MaxX, door.MaxZ + reach)
                : new RectI(door.MinX, door.MinZ - reach, door.MaxX, door.MinZ - 1)
        };
        return ahead.Overlaps(other.Footprint);
    }



    static partial void ValidateBuildings(PlacementIndex index, HomesteadPlan plan,
        ref PlacementFailure? failure)
    {
        var buildings = plan.Buildings;
        if (buildings is null || buildings.Count == 0) return;
        var context = index.Context;
        var rules = context.Rules;
        var record = context.Record;
        var standings = new List<Standing>(buildings.Count);
        for (int i = 0; i < buildings.Count; i++)
            standings.Add(buildings[i] is not null ? StandingOf(context, i, buildings[i]) : null!);
        // Only buildings beyond the recorded count of their plan are checked
        // against the plan catalogue.
        var worldCounts = CountByPlan(record.Plan?.Buildings);
        var seen = new Dictionary<string, int>(StringComparer.Ordinal);
        var byLattice = new Dictionary<Lattice, int>();
        int counted = 0;
        for (int i = 0; i < buildings.Count; i++)
        {
            if (buildings[i] is not { } building)
            {
                failure = new PlacementFailure(PieceKind.Building, i, PlanUnknownWords);
                return;
            }
            int x = record.FounderX + building.X, z = record.FounderZ + building.Z;
            // The square's count first, so a full square reads its own reason.
            if (index.Owns(x, z))
            {
                var lattice = index.LatticeOf(x, z);
                byLattice[lattice] = byLattice.GetValueOrDefault(lattice) + 1;
                if (byLattice[lattice] > rules.MaxBuildingsPerSquare)
                {
                    failure = new PlacementFailure(PieceKind.Building, i, HouseSquareFullWords);
                    return;
                }
            }
            // Then the homestead's.
            counted++;
            if (counted > rules.MaxBuildings)
            {
                failure = new PlacementFailure(PieceKind.Building, i, HousesFullWords);
                return;
            }

            var plan2 = building.Plan ?? "";
            seen[plan2] = seen.GetValueOrDefault(plan2) + 1;
            // This uses the same rule as CheckBuildingCandidate: only copies beyond the recorded
            // count of the plan face the catalogue.
            bool first = seen[plan2] > worldCounts.GetValueOrDefault(plan2);
            var me = standings[i];
            if (first && CheckPlan(context, me) is { } why)
            {
                failure = new PlacementFailure(PieceKind.Building, i, why);
                return;
            }
            // Suspended buildings still count and are plan-checked, but their place is not judged.
            if (building.Suspended) continue;
            if (CheckPlace(index, me, standings) is { } where)
            {
                failure = new PlacementFailure(PieceKind.Building, i, where);
                return;
            }
        }
    }

    /// <summary>The plan's roads: under the total road limit, each run on
    /// ground a road may take.</summary>
    static partial void ValidateRoads(PlacementIndex index, HomesteadPlan plan,
        ref PlacementFailure? failure)
    {
        var roads = plan.Roads;
        if (roads is null) return;
        // The limit is in long: MaxRuns times Span can pass int range.
        long allowed = RoadCellsMost(index.Context.Rules);
        long counted = 0;
        for (int i = 0; i < roads.Count; i++)
        {
            // Negative lengths add nothing. The run whose cells first cross the limit is the one
            // blamed.
            counted += Math.Max(0, (long)roads[i].Len);
            if (counted > allowed)
            {
                failure = new PlacementFailure(PieceKind.Road, i, RoadsFullWords);
                return;
            }
            if (RoadRunWords(index, roads[i]) is { } why)
            {
                failure = new PlacementFailure(PieceKind.Road, i, why);
                return;
            }
        }
    }

    static partial void ValidatePlots(PlacementIndex index, HomesteadPlan plan,
        ref PlacementFailure? failure)
    {
        // This only fills failure when nothing has refused yet.
        failure ??= JudgePlots(index, plan);
    }

    /// <summary>
    /// Whether a cell is dry, walkable ground: above sea level and not a
    /// river, lake, chasm or breach.
    /// </summary>
    public static Func<int, int, bool> StandableOn(TerrainGenerator generator)
        => (x, z) =>
        {
            int y = generator.NaturalHeight(x, z);
            return y > 93 && !generator.IsRiver(x, z)
                && !generator.IsLake(x, z) && !generator.IsChasm(x, z)
                && !generator.Breached(x, z, y);
        };


    /// <summary>
    /// The public strokes the world's features raise within a window.
    /// </summary>
    public static IReadOnlyList<IWildKeepOut> PublicStrokes(TerrainGenerator generator,
        RectI window, HomesteadRules rules)
    {
        var found = new List<WorldFeature>();
        generator.Features.Warm(window);
        generator.Features.Collect(window, found);
        return PublicStrokesOf(found, rules);
    }

    /// <summary>The strokes the collected features raise, kept only where
    /// they are stroke shapes of the public kinds.</summary>
    public static IReadOnlyList<IWildKeepOut> PublicStrokesOf(
        IReadOnlyList<WorldFeature> found, HomesteadRules rules)
    {
        var strokes = new List<IWildKeepOut>();
        WildProviders.Features(found, Array.Empty<SettlementSite>(), rules, strokes);
        var public_ = new List<IWildKeepOut>();
        public_.AddRange(strokes.Where(k => k.Shape.Type == KeepOutKind.Stroke
            && (k.Kind is OffenderKind.Bridge or OffenderKind.Tunnel or OffenderKind.Road
                or OffenderKind.Travel)));
        return public_;
    }

    /// <summary>The window the homestead's strokes are asked over.</summary>
    public static RectI StrokeWindow(HomesteadRecord record, HomesteadRules rules)
        => Bounds(record, rules).Expanded(rules.ObstructPad + rules.V(64));

    /// <summary>The hull of every owned square's rectangle in world cells.</summary>
    public static RectI Bounds(HomesteadRecord record, HomesteadRules rules)
    {
        var rects = record.SquareRects(rules.Span);
        if (rects.Count == 0)
            return new RectI(record.FounderX, record.FounderZ,
                record.FounderX + rules.Span - 1, record.FounderZ + rules.Span - 1);
        return new RectI(rects.Min(r => r.MinX), rects.Min(r => r.MinZ),
            rects.Max(r => r.MaxX), rects.Max(r => r.MaxZ));
    }

    /// <summary>
    /// Whether an asset may be laid as a prop: a known asset with cells;
    /// of the stored categories only storage chests; and never an office bench.
    /// </summary>
    public static bool PlaceableAsset(string? assetId)
        => PlaceableAsset(assetId, id => BuildingDesign.ResolveAsset(id));

    public static bool PlaceableAsset(string? assetId, Func<string, AssetBlueprint?> assetOf)
    {
        if (string.IsNullOrEmpty(assetId) || assetOf(assetId) is not { Cells.Count: > 0 } asset)
            return false;
        var category = Belnozo.Core.AssetCatalogue.CategoryOf(asset);
        if (category is "CHESTS" or "NODES" or "SPECIALS" or "FOOD"
            && !StorageRules.IsStorageChest(assetId))
            return false;
        return ItemBenches.KindOf(asset.Id).GetValueOrDefault() != BenchKind.Office;
    }

    /// <summary>
    /// An asset's footprint in world cells at a rotation, put down at one cell.
    /// </summary>
    public static RectI PropFootprint(AssetBlueprint asset, int rotation, int worldX, int worldZ)
    {
        // These sentinels are replaced by the first cell. If they stay crossed, there were no
        // cells.
        int minX = int.MaxValue, maxX = int.MinValue, minZ = int.MaxValue, maxZ = int.MinValue;
        foreach (var c in asset.Cells)
        {
            var (x, z) = (rotation & 3) switch
            {
                1 => (-c.Z, c.X),
                2 => (-c.X, -c.Z),
                3 => (c.Z, -c.X),
                _ => (c.X, c.Z)
            };
            minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
            minZ = Math.Min(minZ, z); maxZ = Math.Max(maxZ, z);
        }
        // With no cells the min stays above the max, and the footprint collapses to the one cell
        // it was put down at.
        if (minX > maxX)
            return new RectI(worldX, worldZ, worldX, worldZ); // no cells - a point
        // The footprint is the piece's own block of quarter cells, centred on
        // the cell it is put down at.
        double spanX = (maxX - minX + 1) * 0.25 / 2, spanZ = (maxZ - minZ + 1) * 0.25 / 2;
        double cx = worldX + 0.5, cz = worldZ + 0.5;
        int x0 = (int)Math.Floor(cx - spanX), x1 = (int)Math.Ceiling(cx + spanX) - 1;
        int z0 = (int)Math.Floor(cz - spanZ), z1 = (int)Math.Ceiling(cz + spanZ) - 1;
        // Max keeps the rectangle at least one cell wide when the span is tiny.
        return new RectI(x0, z0, Math.Max(x0, x1), Math.Max(z0, z1));
    }

    /// <summary>A building's footprint in world cells; null where its plan
    /// is not known.</summary>
    public static RectI? FootprintOf(PlacementContext context, PlacedBuilding building)
    {
        var definition = context.Plans.Structure(building.Plan);
        if (definition is null) return null;
        int centreX = context.Record.FounderX + building.X;
        int centreZ = context.Record.FounderZ + building.Z;
        var (ax, az, sx, sz) = StructureFeature.Anchor(centreX, centreZ,
            definition.SizeX, definition.SizeZ, building.Rotation);
        return RectI.FromSize(ax, az, sx, sz);
    }

    public static PlacementIndex IndexOf(PlacementContext context, HomesteadPlan plan)
        => new(context, plan);

    /// <summary>
    /// The hooks the other pieces judge the plan by, asked in this order once the props pass;
    /// each package fills its own in a file of its own.
    /// </summary>
    static partial void ValidateBuildings(PlacementIndex index, HomesteadPlan plan, ref PlacementFailure? failure);
    static partial void ValidateRoads(PlacementIndex index, HomesteadPlan plan, ref PlacementFailure? failure);
    static partial void ValidatePlots(PlacementIndex index, HomesteadPlan plan, ref PlacementFailure? failure);
    static partial void ValidateWalls(PlacementIndex index, HomesteadPlan plan, ref PlacementFailure? failure);
    static partial void ValidateStation(PlacementIndex index, HomesteadPlan plan, ref PlacementFailure? failure);

    /// <summary>
    /// The whole plan judged in order: props, buildings, roads, plots, walls,
    /// then the station.
    /// </summary>
    public static PlacementFailure? Validate(PlacementContext context, HomesteadPlan plan)
    {
        var index = IndexOf(context, plan);
        var rules = context.Rules;
        var props = plan.Props ?? new List<PlacedProp>();
        var byLattice = new Dictionary<Lattice, int>();
        int counted = 0;
        for (int i = 0; i < props.Count; i++)
        {
            if (props[i] is not { } prop)
                return new PlacementFailure(PieceKind.Prop, i, UnknownWords);
            int x = context.Record.FounderX + prop.X, z = context.Record.FounderZ + prop.Z;
            // A prop off the owned squares adds to no square's count but still counts towards the
            // homestead. CheckProp then refuses it as off the land.
            if (index.Owns(x, z))
            {
                var lattice = index.LatticeOf(x, z);
                byLattice[lattice] = byLattice.GetValueOrDefault(lattice) + 1;
                if (byLattice[lattice] > rules.MaxPropsPerSquare)
                    return new PlacementFailure(PieceKind.Prop, i, SquareFullWords);
            }
            counted++;
            // Then the homestead's.
            if (counted > rules.MaxProps)
                return new PlacementFailure(PieceKind.Prop, i, HomesteadFullWords);
            // Suspended props count towards both caps but are not judged for place.
            if (!prop.Suspended && CheckProp(index, prop) is { } why)
                return new PlacementFailure(PieceKind.Prop, i, why);
        }
        PlacementFailure? failure = null;
        ValidateBuildings(index, plan, ref failure);
        if (failure is not null) return failure;
        ValidateRoads(index, plan, ref failure);
        if (failure is not null) return failure;
        ValidatePlots(index, plan, ref failure);
        if (failure is not null) return failure;
        ValidateWalls(index, plan, ref failure);
        if (failure is not null) return failure;
        ValidateStation(index, plan, ref failure);
        return failure;
    }

    /// <summary>
    /// Whether a candidate prop (<paramref name="candidate"/> is not yet in
    /// the plan) may stand where asked, under the homestead's and the
    /// square's caps.
    /// </summary>
    public static string? CheckCandidate(PlacementIndex index, HomesteadPlan plan,
        PlacedProp candidate)
    {
        var context = index.Context;
        var rules = context.Rules;
        if (CheckProp(index, candidate) is { } why) return why;
        // The candidate is one more than the plan's props, nulls included.
        if ((plan.Props?.Count ?? 0) + 1 > rules.MaxProps)
            return HomesteadFullWords;
        var mine = index.LatticeOf(context.Record.FounderX + candidate.X,
            context.Record.FounderZ + candidate.Z);
        // Props with no asset or off the owned squares are left out of the square's count.
        if ((plan.Props ?? new List<PlacedProp>()).Count(p =>
               p is not null && !string.IsNullOrEmpty(p.Asset)
               && index.Owns(context.Record.FounderX + p.X,
                   context.Record.FounderZ + p.Z)
               && index.LatticeOf(context.Record.FounderX + p.X,
                   context.Record.FounderZ + p.Z) == mine) + 1
            > rules.MaxPropsPerSquare)
            return SquareFullWords;
        return null;
    }

    private static string? CheckProp(PlacementIndex index, PlacedProp prop)
    {
        var context = index.Context;
        var rules = context.Rules;
        if (string.IsNullOrEmpty(prop.Asset) || context.AssetOf(prop.Asset) is not { Cells.Count: > 0 } asset)
            return UnknownWords;
        if (!context.Placeable(prop.Asset))
            return NotAPieceWords;
        int x = context.Record.FounderX + prop.X, z = context.Record.FounderZ + prop.Z;
        var footprint = PropFootprint(asset, prop.Rotation, x, z);
        if (!index.Owns(footprint))
            return OffTheLandWords;
        // Every footprint cell must be standable, not only the put-down cell.
        for (int cz = footprint.MinZ; cz <= footprint.MaxZ; cz++)
            for (int cx = footprint.MinX; cx <= footprint.MaxX; cx++)
                if (!context.Standable(cx, cz)) return WetWords;
        if (footprint.Overlaps(index.DeskReserve)) return DeskWords;
        foreach (var building in index.Buildings)
            if (footprint.Overlaps(building)) return BuildingWords;
        // A prop must keep one cell clear of every wall stone.
        if (!index.Walls.IsEmpty)
        {
            // The ring is one cell wide around the footprint, so a wall touching even a corner
            // refuses the prop.
            const int clear = 1;
            for (int az = footprint.MinZ - clear; az <= footprint.MaxZ + clear; az++)
                for (int ax = footprint.MinX - clear; ax <= footprint.MaxX + clear; ax++)
                    if (index.Walls.Contains(ax, az)) return WallWords;
        }
        var box = SquareBox.OfRect(footprint);
        foreach (var stroke in context.Strokes)
        {
            var gap = stroke.Shape.Gap(box);
            if (!(gap >= rules.ObstructPad))
                return $"TOO NEAR {stroke.Label} - {SquareGeometry.Reported(gap)} "
                       + $"BLOCKS, NEEDS {rules.ObstructPad}";
        }

        foreach (var obstacle in context.Obstacles)
        {
            int gap = Math.Max(Math.Max(footprint.MinX - obstacle.X,
                obstacle.X - footprint.MaxX), 0);
            int gapZ = Math.Max(Math.Max(footprint.MinZ - obstacle.Z,
                obstacle.Z - footprint.MaxZ), 0);
            if (Math.Max(gap, gapZ) <= rules.ObstacleClear)
                return obstacle.Kind == ObstacleKind.Grave ? GraveWords : MachineWords;
        }
        return null;
    }

    /// <summary>The most field cells a homestead may hold.</summary>
    public static long PlotCellLimit(HomesteadRules rules)
        => (long)rules.MaxRuns * rules.Span;

    private static readonly ConditionalWeakTable<PlacementIndex, PlotFacts> PlotFactsOf = new();

    // The buildings' cells and the strokes' zones, worked out once per index.
    private static PlotFacts PlotFactsFor(PlacementIndex index) => PlotFactsOf.GetValue(index,
        made =>
        {
            var context = made.Context;
            // One CellRun per building row, in world cells.
            var cells = new List<CellRun>();
            foreach (var rect in made.Buildings)
                for (int z = rect.MinZ; z <= rect.MaxZ; z++)
                    cells.Add(new CellRun(z, rect.MinX,
                        rect.MaxX - rect.MinX + 1));
            int pad = context.Rules.ObstructPad;
            return new PlotFacts
            {
                Buildings = RunSet.FromRuns(cells, 0, 0),
                Strokes = context.Strokes,
                // Each stroke's bounds grown by the pad, a quick reject before
                // the exact gap is asked.
                Zones = context.Strokes.Select(s => s.Shape.Bounds.Grown(pad)).ToArray(),
                Pad = pad
            };
        });

    private sealed class PlotFacts
    {
        public required RunSet Buildings { get; init; }
        public required IReadOnlyList<IWildKeepOut> Strokes { get; init; }
        public required SquareBox[] Zones { get; init; }
        public required int Pad { get; init; }
    }

    private static string? PlotStrokeWhy(PlotFacts facts, RectI rect)
    {
        if (facts.Strokes.Count == 0) return null;
        var box = SquareBox.OfRect(rect);
        for (int i = 0; i < facts.Strokes.Count; i++)
        {
            var zone = facts.Zones[i];
            // The padded bounds are a cheap reject. Only boxes inside them ask the stroke for an
            // exact gap.
            if (box.MaxX < zone.MinX || box.MinX > zone.MaxX
                || box.MaxZ < zone.MinZ || box.MinZ > zone.MaxZ) continue;
            var gap = facts.Strokes[i].Shape.Gap(box);
            if (!(gap >= facts.Pad))
                return $"TOO NEAR {facts.Strokes[i].Label} - "
                       + $"{SquareGeometry.Reported(gap)} BLOCKS, NEEDS {facts.Pad}";
        }
        return null;
    }

    /// <summary>Division rounding towards negative infinity.</summary>
    private static long PlotFloorDivide(long value, long by) => value < 0
        ? -((-value + by - 1) / by) : value / by;

    /// <summary>One row's cells from x0 to x1 split into stretches by owned
    /// square, each marked whether the homestead owns it.</summary>
    private static IEnumerable<(int X0, int X1, bool Owned)> PlotRowStretches(
        PlacementIndex index, int z, int x0, int x1)
    {
        // This floors towards negative infinity, so the cells just west or north of the founder
        // fall in square -1, not 0.
        long cell = PlotFloorDivide((long)z - index.FounderZ, index.Span);
        long wi = PlotFloorDivide((long)x0 - index.FounderX, index.Span);
        long last = PlotFloorDivide((long)x1 - index.FounderX, index.Span);
        for (long i = wi; i <= last; i++)
        {
            long sx0 = Math.Max(x0, (long)index.FounderX + i * index.Span);
            long sx1 = Math.Min(x1, (long)index.FounderX + (i + 1) * index.Span - 1);
            // Lattice holds shorts. Squares outside short range count as not owned, rather than
            // wrapping in the cast.
            bool owned = i is >= short.MinValue and <= short.MaxValue
                && cell is >= short.MinValue and <= short.MaxValue
                && index.Owned.Contains(new Lattice((short)i, (short)cell));
            yield return ((int)sx0, (int)sx1, owned);
        }
    }

    /// <summary>One cell's reason it may not be tilled, or null.</summary>
    public static string? PlotCellWhy(PlacementIndex index, int x, int z)
    {
        if (!index.Owns(x, z)) return OffTheLandWords;
        var facts = PlotFactsFor(index);
        if (facts.Buildings.Contains(x, z)) return BuildingWords;
        if (index.DeskReserve.Contains(x, z)) return DeskWords;
        if (PlotStrokeWhy(facts, new RectI(x, z, x, z)) is { } stroke) return stroke;
        if (!index.Context.Standable(x, z)) return WetWords;
        return null;
    }

    /// <summary>One drag's account: the runs, the cells tilled, and how many
    /// cells were refused for each reason.</summary>
    public sealed record TillResult(IReadOnlyList<CellRun> Runs, int Tilled,
        int OffTheLand, int UnderBuildings, int NearStrokes, int Wet, int ByTheDesk = 0)
    {
        public int Bare => OffTheLand + UnderBuildings + NearStrokes + Wet + ByTheDesk;
    }

    /// <summary>
    /// Every tillable cell in a box, as runs relative to the founder, with
    /// counts of the cells refused by reason. Null where the box holds more
    /// cells than a homestead's fields may.
    /// </summary>
    public static TillResult? TillableIn(PlacementIndex index, RectI box)
    {
        // The area is in long so that a huge box cannot wrap. A box whose max lies below its min
        // gives zero or less and returns an empty account.
        long area = (long)(box.MaxX - box.MinX + 1) * (box.MaxZ - box.MinZ + 1);
        if (area <= 0) return new TillResult(Array.Empty<CellRun>(), 0, 0, 0, 0, 0);
        // A box with more cells than all fields may hold is refused whole, before any cell is
        // scanned.
        if (area > PlotCellLimit(index.Context.Rules)) return null;
        var facts = PlotFactsFor(index);
        var standable = index.Context.Standable;
        var runs = new List<CellRun>();
        var desk = index.DeskReserve;
        int tilled = 0, offTheLand = 0, underBuildings = 0, nearStrokes = 0, wet = 0,
            byDesk = 0;
        for (int z = box.MinZ; z <= box.MaxZ; z++)
        {
            foreach (var (x0, x1, owned) in PlotRowStretches(index, z, box.MinX, box.MaxX))
            {
                if (!owned)
                {
                    // Unowned stretches are counted whole and never scanned cell by cell.
                    offTheLand += x1 - x0 + 1;
                    continue;
                }
                int start = 0;
                bool open = false;
                // Ends the open run just before endX.
                void Close(int endX)
                {
                    if (!open) return;
                    // Runs are stored relative to the founder, as plan fields are.
                    runs.Add(new CellRun(z - index.FounderZ,
                        start - index.FounderX, endX - start));
                    tilled += endX - start;
                    open = false;
                }
                for (int x = x0; x <= x1; x++)
                {
                    if (facts.Buildings.Contains(x, z))
                    {
                        underBuildings++;
                        Close(x);
                    }
                    else if (desk.Contains(x, z))
                    {
                        byDesk++;
                        Close(x);
                    }
                    else if (PlotStrokeWhy(facts, new RectI(x, z, x, z)) is not null)
                    {
                        nearStrokes++;
                        Close(x);
                    }
                    else if (!standable(x, z))
                    {
                        wet++;
                        Close(x);
                    }
                    else if (!open)
                    {
                        start = x;
                        open = true;
                    }
                }
                // Closing at x1 + 1 keeps the stretch's last cell in the open run. A new stretch
                // starts with no run open.
                Close(x1 + 1);
            }
        }
        return new TillResult(runs, tilled, offTheLand, underBuildings, nearStrokes, wet,
            byDesk);
    }

    /// <summary>One field run's reason it may not stand, or null;
    /// <paramref name="overTheLine"/> says the plan's fields are past their
    /// limit.</summary>
    private static string? PlotRunWhy(PlacementIndex index, CellRun run, bool overTheLine)
    {
        if (run.Len <= 0) return PlotShapeWords;
        long z = (long)index.FounderZ + run.Z;
        long x0 = (long)index.FounderX + run.X0, x1 = x0 + run.Len - 1;
        // The sums are taken in long and must fit int before the casts below. Only x1's upper side
        // is checked, since Len is at least 1 here.
        if (z is < int.MinValue or > int.MaxValue || x0 is < int.MinValue or > int.MaxValue
            || x1 > int.MaxValue)
            return OffTheLandWords;
        int cz = (int)z, lx0 = (int)x0, lx1 = (int)x1;
        foreach (var stretch in PlotRowStretches(index, cz, lx0, lx1))
            if (!stretch.Owned) return OffTheLandWords;
        var facts = PlotFactsFor(index);
        var rect = new RectI(lx0, cz, lx1, cz);
        if (PlotStrokeWhy(facts, rect) is { } stroke) return stroke;
        foreach (var building in index.Buildings)
            if (rect.Overlaps(building)) return BuildingWords;
        if (rect.Overlaps(index.DeskReserve)) return DeskWords;
        // The limit is reported before wet ground.
        if (overTheLine) return PlotsFullWords;
        var standable = index.Context.Standable;
        for (int x = lx0; x <= lx1; x++)
            if (!standable(x, cz)) return WetWords;
        return null;
    }

    /// <summary>
    /// The plan's fields judged run by run in plan order, counting their cells
    /// against the homestead's limit.
    /// </summary>
    /// <returns>The first refusal, or null (empty plan included).</returns>
    internal static PlacementFailure? JudgePlots(PlacementIndex index, HomesteadPlan plan)
    {
        var runs = plan.Plots;
        if (runs is null || runs.Count == 0) return null;
        long allowed = PlotCellLimit(index.Context.Rules);
        long counted = 0;
        for (int i = 0; i < runs.Count; i++)
        {
            var run = runs[i];
            // Runs with a negative length count no cells.
            counted += Math.Max(0, run.Len);
            var why = PlotRunWhy(index, run, counted > allowed);
            if (why is not null) return new PlacementFailure(PieceKind.Plot, i, why);
        }
        return null;
    }

    /// <summary>The most road cells a homestead may hold, counted in 64 bits.</summary>
    public static long RoadCellsMost(HomesteadRules rules)
        => (long)rules.MaxRuns * rules.Span;

    /// <summary>
    /// One cell's road verdict: the words of its one-cell run.
    /// </summary>
    public static string? RoadCellWords(PlacementIndex index, int worldX, int worldZ)
        => RoadRunWords(index, new CellRun(worldZ - index.FounderZ,
            worldX - index.FounderX, 1));

    /// <summary>One road run's reason it may not stand, or null.</summary>
    public static string? RoadRunWords(PlacementIndex index, CellRun run)
    {
        var context = index.Context;
        var rules = context.Rules;
        // A zero or negative length names no road and reads as unknown, not as off the land.
        if (run.Len < 1) return UnknownWords;
        long z = (long)index.FounderZ + run.Z;
        long x0 = (long)index.FounderX + run.X0;
        long x1 = x0 + run.Len - 1;
        // This bounds the world coordinates so that the int casts in the loops below cannot wrap.
        if (Math.Abs(z) > 1_000_000_000L || Math.Abs(x0) > 1_000_000_000L
            || Math.Abs(x1) > 1_000_000_000L)
            return OffTheLandWords;
        long cz = HomesteadRoads.FloorDiv(run.Z, index.Span);
        long cx0 = HomesteadRoads.FloorDiv(run.X0, index.Span);
        // Squares are found from founder-relative X, with FloorDiv, so negative offsets land west
        // of the founder.
        long cx1 = HomesteadRoads.FloorDiv(run.X0 + (long)run.Len - 1, index.Span);
        if (cz is < short.MinValue or > short.MaxValue
            || cx0 < short.MinValue || cx1 > short.MaxValue
            || cx1 - cx0 > index.Owned.Count)
            return OffTheLandWords;
        for (long ix = cx0; ix <= cx1; ix++)
            if (!index.Owned.Contains(new Lattice((short)ix, (short)cz)))
                return OffTheLandWords;
        for (long x = x0; x <= x1; x++)
            if (!context.Standable((int)x, (int)z)) return WetWords;
        foreach (var building in index.Buildings)
            if (z >= building.MinZ && z <= building.MaxZ
                && x1 >= building.MinX && x0 <= building.MaxX) return BuildingWords;
        // The run as a continuous box from x0 to the far edge of x1, one cell deep.
        var cell = new SquareBox(x0, z, x1 + 1d, z + 1d);
        foreach (var stroke in context.Strokes)
        {
            var gap = stroke.Shape.Gap(cell);
            if (!(gap >= rules.ObstructPad))
                return $"TOO NEAR {stroke.Label} - {SquareGeometry.Reported(gap)} "
                       + $"BLOCKS, NEEDS {rules.ObstructPad}";
        }
        return null;
    }

    /// <summary>
    /// Where a road may end: within eight cells of a building, the desk, a
    /// gate or the station, or near the edge of the owned land.
    /// </summary>
    public static Func<int, int, bool> RoadAnchors(PlacementIndex index, HomesteadPlan plan)
    {
        var record = index.Context.Record;
        // The desk reserve is an anchor along with every building.
        var places = new List<RectI>(index.Buildings){index.DeskReserve};
        foreach (var gate in plan.WallGates ?? new List<Cell>())
            places.Add(new RectI(index.FounderX + gate.X, index.FounderZ + gate.Z,
                index.FounderX + gate.X, index.FounderZ + gate.Z));
        if (record.Station is { } at)
            places.Add(new RectI(index.FounderX + at.X - 1, index.FounderZ + at.Z - 1,
                index.FounderX + at.X + 1, index.FounderZ + at.Z + 1));
        return (x, z) =>
        {
            foreach (var place in places)
            {
                int gap = Math.Max(Math.Max(place.MinX - x, x - place.MaxX), 0);
                int gapZ = Math.Max(Math.Max(place.MinZ - z, z - place.MaxZ), 0);
                // This is a chessboard distance, so a road end up to 8 cells out in any direction,
                // diagonals included, is anchored.
                if (Math.Max(gap, gapZ) <= 8) return true;
            }
            // Near the edge of the owned land.
            return !index.Owns(x + 3, z) || !index.Owns(x - 3, z)
                || !index.Owns(x, z + 3) || !index.Owns(x, z - 3);
        };
    }

    public static RoadAdvice RoadAdviceFor(PlacementIndex index, HomesteadPlan plan)
    {
        var laid = RunSet.FromRuns(plan.Roads, index.FounderX, index.FounderZ);
        return HomesteadRoadAdvice.Advise(laid, RoadAnchors(index, plan));
    }
}
