/*
 * Places and checks a homestead's balloon station. CheckStation runs a fixed series of tests on a
 * founder-relative spot and returns the words of the first that fails, or null. PlanCrowdsStation
 * is the part of that series that looks at the plan's own pieces, and ValidateStation reuses it
 * for a station already on the record. ChooseStation searches outward from the desk on the snap
 * grid and keeps the first spot CheckStation accepts. Record and plan positions are
 * founder-relative and become world cells by adding the founder's position.
 */
using Belnozo.Core;
using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

public static partial class HomesteadPlacement
{
    /// <summary>
    /// With no station on the record the failure is left untouched; with one, it is overwritten by
    /// the crowding result, which may be null.
    /// </summary>
    static partial void ValidateStation(PlacementIndex index, HomesteadPlan plan,
        ref PlacementFailure? failure)
    {
        // The balloon station's pad must stay clear of the plan's own parts.
        var record = index.Context.Record;
        if (record.Station is not { } st) return;
        failure = PlanCrowdsStation(index.Context, plan,
            record.FounderX + st.X, record.FounderZ + st.Z);
    }

    // --- the balloon station -------------------------------------------------

    /// <summary>The station's pad in world cells around its centre.</summary>
    public static RectI StationPad(int wx, int wz)
        => new(wx - StationPadRadius, wz - StationPadRadius,
            wx + StationPadRadius + 1, wz + StationPadRadius);

    /// <summary>Whether the balloon station may stand at a founder-relative
    /// place: on owned land, away from the desk, clear of the plan's parts and
    /// obstacles, on dry and level enough ground.</summary>
    public static string? CheckStation(PlacementIndex index, HomesteadPlan plan, int relX, int relZ)
    {
        var context = index.Context;
        var rules = context.Rules;
        var record = context.Record;
        // The pad, land, obstacle and ground tests use world cells, but the desk distance below
        // compares relX and relZ with the founder-relative desk directly.
        int wx = record.FounderX + relX, wz = record.FounderZ + relZ;
        var pad = StationPad(wx, wz);
        if (!index.Owns(pad)) return OffTheLandWords;
        double dx = relX - record.Desk.X;
        double dz = relZ - record.Desk.Z;
        // This is straight-line distance, not chessboard distance: a spot 3 across and 4 along
        // from the desk is 5 away.
        double fromDesk = Math.Sqrt(dx * dx + dz * dz);
        if (fromDesk < rules.StationFromDesk)
            return $"TOO NEAR THE PROPERTY DESK - {SquareGeometry.Reported(fromDesk)} "
                   + $"BLOCKS, NEEDS {rules.StationFromDesk}";
        if (pad.Overlaps(index.DeskReserve)) return DeskWords;
        // The plan check runs before the ground checks, so a crowded spot on wet ground reports
        // the crowding part.
        if (PlanCrowdsStation(context, plan, wx, wz) is { } crowded) return crowded.Words;
        if (NearObstacle(context, pad) is { } obstacle) return obstacle;
        if (!AllStandable(context.Standable, pad)) return WetWords;
        // Levelness is tested only when the context supplies natural heights; without them, any
        // standable pad passes.
        if (context.NaturalHeight is { } natural)
        {
            int low = int.MaxValue, high = int.MinValue;
            for (int z = wz - 1; z <= wz + 1; z++)
                for (int x = wx - 1; x <= wx + 1; x++)
                {
                    int y = natural(x, z);
                    low = Math.Min(low, y);
                    high = Math.Max(high, y);
                }
            // The cell at the pad's +X edge joins the 3 by 3 spread. For example, with heights 10
            // to 12 in the square and 13 there, the rise is 3, which fails only when
            // StationLevelRise is below 3.
            int capstan = natural(wx + StationPadRadius, wz);
            low = Math.Min(low, capstan);
            high = Math.Max(high, capstan);
            if (high - low > StationLevelRise) return StationSteepWords;
        }
        return null;
    }

    /// <summary>The chessboard distance from a rectangle to a cell.</summary>
    internal static int StationGap(RectI feet, int wx, int wz)
        => Math.Max(Math.Max(Math.Max(feet.MinX - wx, wx - feet.MaxX), 0),
            Math.Max(Math.Max(feet.MinZ - wz, wz - feet.MaxZ), 0));

    /// <summary>The first part of the plan that crowds a station centred at
    /// the world cell: buildings, walls and gates too near, roads near the pad,
    /// fields and pieces on it.</summary>
    public static PlacementFailure? PlanCrowdsStation(PlacementContext context, HomesteadPlan plan,
        int wx, int wz)
    {
        var rules = context.Rules;
        var record = context.Record;
        int founderX = record.FounderX, founderZ = record.FounderZ;
        var pad = StationPad(wx, wz);
        int clear = Math.Max(0, rules.StationBuildingClear);
        // Each loop returns at its first hit, so the failure names the earliest kind in the order
        // building, wall, gate, road, plot, prop, and the lowest index within that kind.
        var buildings = plan.Buildings ?? new List<PlacedBuilding>();
        for (int i = 0; i < buildings.Count; i++)
        {
            // Null, suspended and footprint-less buildings are skipped. For example, a footprint
            // spanning X 10 to 14 on the centre's Z, with the centre at X 17, is 3 away and fails
            // when clear is 4.
            if (buildings[i] is not { Suspended: false } building) continue;
            if (FootprintOf(context, building) is not { } feet) continue;
            int gap = StationGap(feet, wx, wz);
            if (gap < clear)
                return new PlacementFailure(PieceKind.Building, i,
                    $"A BUILDING STANDS {gap} BLOCKS FROM THE BALLOON STATION, NEEDS {clear}");
        }
        // This box holds the cells less than clear from the centre by chessboard distance: with
        // clear 4 it spans the centre ±3. At clear 0 it would be inverted, hence the clear > 0
        // guards.
        var near = new RectI(wx - clear + 1, wz - clear + 1, wx + clear - 1, wz + clear - 1);
        var walls = plan.Walls ?? new List<CellRun>();
        for (int i = 0; i < walls.Count; i++)
            if (clear > 0 && RunTouches(walls[i], founderX, founderZ, near))
                return new PlacementFailure(PieceKind.Wall, i,
                    $"THE WALL IS WITHIN {clear} BLOCKS OF THE BALLOON STATION");
        var gates = plan.WallGates ?? new List<Cell>();
        for (int i = 0; i < gates.Count; i++)
            if (clear > 0 && near.Contains(founderX + gates[i].X, founderZ + gates[i].Z))
                return new PlacementFailure(PieceKind.WallGate, i,
                    $"THE WALL IS WITHIN {clear} BLOCKS OF THE BALLOON STATION");
        int roadClear = Math.Max(0, rules.StationRoadClear);
        // Roads must keep roadClear cells off the pad, while plots and props need only stay off
        // the pad itself.
        var roadZone = pad.Expanded(roadClear);
        var roads = plan.Roads ?? new List<CellRun>();
        for (int i = 0; i < roads.Count; i++)
            if (RunTouches(roads[i], founderX, founderZ, roadZone))
                return new PlacementFailure(PieceKind.Road, i, StationRoadWords);
        var plots = plan.Plots ?? new List<CellRun>();
        for (int i = 0; i < plots.Count; i++)
            if (RunTouches(plots[i], founderX, founderZ, pad))
                return new PlacementFailure(PieceKind.Plot, i, StationPlotWords);
        var props = plan.Props ?? new List<PlacedProp>();
        for (int i = 0; i < props.Count; i++)
        {
            var prop = props[i];
            if (prop is null || prop.Suspended || string.IsNullOrEmpty(prop.Asset)) continue;
            if (context.AssetOf(prop.Asset) is not { Cells.Count: > 0 } asset) continue;
            if (PropFootprint(asset, prop.Rotation, founderX + prop.X, founderZ + prop.Z)
                .Overlaps(pad))
                return new PlacementFailure(PieceKind.Prop, i, StationPieceWords);
        }
        return null;
    }

    /// <summary>Whether a founder-relative run has a cell inside the area.</summary>
    private static bool RunTouches(CellRun run, int founderX, int founderZ, RectI area)
    {
        // A run is one row at a single Z from X0 to X0+Len-1, so the test is a row match and then
        // an interval overlap. A Len below 1 counts as one cell.
        int z = founderZ + run.Z;
        if (z < area.MinZ || z > area.MaxZ) return false;
        long x0 = (long)founderX + run.X0;
        return x0 + Math.Max(1, run.Len) - 1 >= area.MinX && x0 <= area.MaxX;
    }

    /// <summary>The nearest place to the desk, ring by ring outwards on the
    /// snap grid, where the station may stand; null where none within reach.</summary>
    public static BalloonStation? ChooseStation(PlacementIndex index, HomesteadPlan plan)
    {
        var rules = index.Context.Rules;
        var desk = index.Context.Record.Desk;
        int snap = Math.Max(1, rules.Snap);
        // The search runs from the desk clearance out to twice the span, or to the clearance alone
        // when that is larger.
        int nearest = Math.Max(0, rules.StationFromDesk);
        int farthest = Math.Max(nearest, rules.Span * 2);
        for (int ring = nearest; ring <= farthest; ring += 64)
        {
            long inner = (long)ring * ring;
            long outer = (long)(ring + 64) * (ring + 64);
            // The step count covers the square around the ring's outer circle. For example, with
            // snap 4 and ring 0, steps is 17 and offsets run from -68 to 68.
            int steps = (ring + 64) / snap + 1;
            var spots = new List<(int X, int Z, long Dist)>();
            for (int sz = -steps; sz <= steps; sz++)
                for (int sx = -steps; sx <= steps; sx++)
                {
                    int dx = sx * snap, dz = sz * snap;
                    long dist = (long)dx * dx + (long)dz * dz;
                    if (dist >= inner && dist < outer) spots.Add((dx, dz, dist));
                }
            // Spots at equal distance fall to lower Z, then lower X, so the same plan and ground
            // always pick the same spot.
            spots.Sort((a, b) => a.Dist != b.Dist ? a.Dist.CompareTo(b.Dist)
                : a.Z != b.Z ? a.Z.CompareTo(b.Z) : a.X.CompareTo(b.X));
            foreach (var (offsetX, offsetZ, _) in spots)
            {
                int x = desk.X + offsetX, z = desk.Z + offsetZ;
                // Offsets are added to the founder-relative desk, so the station is stored
                // founder-relative, the form CheckStation and ValidateStation read.
                if (CheckStation(index, plan, x, z) is null)
                    return new BalloonStation { X = x, Z = z, Rotation = 0 };
            }
        }
        return null;
    }
}
