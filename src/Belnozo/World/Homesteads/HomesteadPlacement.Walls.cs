/*
 * Checks a homestead plan's walls, gates and cleared tree runs against land ownership, the desk,
 * buildings, strokes, obstacles and props. CheckWalls judges a whole plan in a fixed order: run
 * sanity, the wall-cell limit, each run's ground, each gate, then closed-in ground. It reports the
 * first failure with the kind and index to blame. CheckWallCells and CheckGate answer whether a
 * single edit may be made. StoneWords and OwnsBox are the shared ground and ownership tests,
 * applied after plan runs are shifted by the founder's position.
 */
using Belnozo.Core;
using Belnozo.World.Features;

namespace Belnozo.World.Homesteads;

public static partial class HomesteadPlacement
{
    static partial void ValidateWalls(PlacementIndex index, HomesteadPlan plan,
        ref PlacementFailure? failure)
    {
        // Trees are checked only when the walls pass, so at most one failure is reported.
        failure = CheckWalls(index, plan) ?? CheckTrees(index, plan);
    }

    // --- walls and gates -----------------------------------------------------

    /// <summary>The plan's walls, suspended walls and gates: sane runs, under
    /// the wall limit, each stone on ground a wall may take, each gate in
    /// place, and no ring closed without a gate.</summary>
    public static PlacementFailure? CheckWalls(PlacementIndex index, HomesteadPlan plan)
    {
        var rules = index.Context.Rules;
        var walls = plan.Walls ?? new List<CellRun>();
        var suspended = plan.SuspendedWalls ?? new List<CellRun>();
        var gates = plan.WallGates ?? new List<Cell>();
        if (walls.Count == 0 && suspended.Count == 0 && gates.Count == 0) return null;
        for (int i = 0; i < walls.Count; i++)
            if (!SaneRun(walls[i]))
                return new PlacementFailure(PieceKind.Wall, i, UnknownWords);
        // A bad suspended run has no index in the wall list, so it is blamed on the last wall run,
        // or on index 0 when there are none.
        foreach (var run in suspended)
            if (!SaneRun(run))
                return new PlacementFailure(PieceKind.Wall, Math.Max(0, walls.Count - 1),
                    UnknownWords);
        // The cell limit and the gate tests count suspended runs as standing wall, shifted into
        // world cells.
        var standing = RunSet.Union(new[]
        {
            index.Walls, RunSet.FromRuns(suspended, index.FounderX, index.FounderZ)
        });
        if (standing.Cells > rules.MaxWallCells)
        {
            // To pick the run to blame, lengths are summed in plan order. For example, with a
            // limit of 100 and runs of 60 and 50, index 1 is named. If the sum never passes the
            // limit, the last run is named.
            long counted = 0;
            for (int i = 0; i < walls.Count; i++)
            {
                counted += walls[i].Len;
                if (counted > rules.MaxWallCells)
                    return new PlacementFailure(PieceKind.Wall, i, WallFullWords);
            }
            return new PlacementFailure(PieceKind.Wall, Math.Max(0, walls.Count - 1),
                WallFullWords);
        }
        for (int i = 0; i < walls.Count; i++)
            if (RunWords(index, walls[i]) is { } why)
                return new PlacementFailure(PieceKind.Wall, i, why);
        var stone = WallLine.StoneOf(WallLine.Pieces(index.Context.Record, plan, rules));
        for (int i = 0; i < gates.Count; i++)
            if (GateWords(index, standing, gates, i, stone) is { } why)
                return new PlacementFailure(PieceKind.WallGate, i, why);
        return ClosedRing(index, walls, stone);
    }

    /// <summary>Whether new wall cells (world coordinates) may be added to
    /// the plan's walls.</summary>
    public static string? CheckWallCells(PlacementIndex index, HomesteadPlan plan,
        IReadOnlyList<(int X, int Z)> worldCells)
    {
        var rules = index.Context.Rules;
        var record = index.Context.Record;
        // Cells already in the wall set are dropped and repeats removed; with nothing new left,
        // the edit is allowed.
        var fresh = worldCells.Where(c => !index.Walls.Contains(c.X, c.Z)).Distinct().ToList();
        if (fresh.Count == 0) return null;
        var relative = fresh.Select(c => (c.X - record.FounderX, c.Z - record.FounderZ)).ToList();
        var added = WallLine.Added(plan.Walls, relative);
        var suspended = RunSet.FromRuns(plan.SuspendedWalls, 0, 0);
        // Both limits are tested on the plan's walls with the new cells merged in, counted
        // together with the suspended runs, all in founder-relative cells.
        if (added.Count > rules.MaxRuns
            || RunSet.Union(new[] { RunSet.FromRuns(added, 0, 0), suspended }).Cells
               > rules.MaxWallCells)
            return WallFullWords;
        // Ground and nearby props are checked only for runs built from the new cells, so existing
        // runs are not judged again.
        foreach (var run in WallLine.Added(Array.Empty<CellRun>(), relative))
        {
            if (RunWords(index, run) is { } why) return why;
            if (PieceBeside(index, plan, run) is { } piece) return piece;
        }
        return null;
    }

    /// <summary>Whether a new gate may be added to the plan's walls.</summary>
    public static string? CheckGate(PlacementIndex index, HomesteadPlan plan, Cell gate)
    {
        var record = index.Context.Record;
        // The candidate is appended to a copy of the gate list, so it is tested last. Its position
        // enforces the gate limit, and its spacing is compared against every existing gate,
        // without changing the plan.
        var gates = new List<Cell>(plan.WallGates ?? new List<Cell>()) { gate };
        var standing = RunSet.Union(new[]
        {
            index.Walls, RunSet.FromRuns(plan.SuspendedWalls, record.FounderX, record.FounderZ)
        });
        var stone = WallLine.StoneOf(WallLine.Pieces(record,
            new HomesteadPlan { Walls = plan.Walls ?? new List<CellRun>(), WallGates = gates },
            index.Context.Rules));
        return GateWords(index, standing, gates, gates.Count - 1, stone);
    }

    private static bool SaneRun(CellRun run)
        => run.Len > 0 && Math.Abs((long)run.Z) <= 1_000_000_000L
           && Math.Abs((long)run.X0) <= 1_000_000_000L
           && (long)run.X0 + run.Len - 1 <= 1_000_000_000L;

    /// <summary>One wall run's reason it may not stand, or null.</summary>
    private static string? RunWords(PlacementIndex index, CellRun run)
    {
        // The founder-shifted ends are bounded before the casts to int below, which keeps those
        // casts in range.
        long x0 = (long)index.FounderX + run.X0;
        long x1 = x0 + run.Len - 1;
        long z = (long)index.FounderZ + run.Z;
        if (Math.Abs(x0) > 1_500_000_000L || Math.Abs(x1) > 1_500_000_000L
            || Math.Abs(z) > 1_500_000_000L)
            return OffTheLandWords;
        var cells = new RectI((int)x0, (int)z, (int)x1, (int)z);
        // Land, desk, buildings and strokes are tested against the run widened by 3 cells on every
        // side. Obstacle clearance is measured from the run's own cells.
        return StoneWords(index, cells.Expanded(3), cells);
    }

    /// <summary>Whether a wall's stone may stand: on owned land, off the desk,
    /// clear of buildings and strokes, with its cells clear of obstacles.</summary>
    private static string? StoneWords(PlacementIndex index, RectI stone, RectI cells)
    {
        var context = index.Context;
        var rules = context.Rules;
        if (!OwnsBox(index, stone.MinX, stone.MinZ, stone.MaxX, stone.MaxZ))
            return OffTheLandWords;
        if (stone.Overlaps(index.DeskReserve)) return DeskWords;
        foreach (var building in index.Buildings)
            if (stone.Overlaps(building.Expanded(WallBuildingReserve))) return BuildingWords;
        if (NearStroke(context, stone) is { } stroke) return stroke;
        foreach (var obstacle in context.Obstacles)
        {
            // This is the chessboard gap to the cells, 0 when the obstacle is inside them. For
            // example, with ObstacleClear 2, an obstacle 2 cells past a run's end still blocks it.
            // Graves get their own words; every other kind gets the machine words.
            long gap = Math.Max(Math.Max((long)cells.MinX - obstacle.X,
                (long)obstacle.X - cells.MaxX), 0);
            long gapZ = Math.Max(Math.Max((long)cells.MinZ - obstacle.Z,
                (long)obstacle.Z - cells.MaxZ), 0);
            if (Math.Max(gap, gapZ) <= rules.ObstacleClear)
                return obstacle.Kind == ObstacleKind.Grave ? GraveWords : MachineWords;
        }
        return null;
    }

    /// <summary>Whether a piece of the plan stands on or next to a wall run.</summary>
    private static string? PieceBeside(PlacementIndex index, HomesteadPlan plan, CellRun run)
    {
        var context = index.Context;
        var record = context.Record;
        // A prop blocks a new run when its footprint overlaps the run grown by one cell on each
        // side, so even diagonal contact counts.
        const int clear = 1;
        long minX = (long)record.FounderX + run.X0 - clear;
        long maxX = (long)record.FounderX + run.X0 + run.Len - 1 + clear;
        long minZ = (long)record.FounderZ + run.Z - clear;
        long maxZ = (long)record.FounderZ + run.Z + clear;
        foreach (var prop in plan.Props ?? new List<PlacedProp>())
        {
            if (prop is null || prop.Suspended || string.IsNullOrEmpty(prop.Asset)) continue;
            if (context.AssetOf(prop.Asset) is not { Cells.Count: > 0 } asset) continue;
            var feet = PropFootprint(asset, prop.Rotation, record.FounderX + prop.X,
                record.FounderZ + prop.Z);
            if (feet.MinX <= maxX && feet.MaxX >= minX && feet.MinZ <= maxZ && feet.MaxZ >= minZ)
                return PieceInTheWayWords;
        }
        return null;
    }

    /// <summary>Whether the gate at <paramref name="at"/> may stand: under the
    /// gate limit, on owned land, in the wall, apart from earlier gates, and
    /// with its gatehouses on ground a wall may take.</summary>
    private static string? GateWords(PlacementIndex index, RunSet standing,
        IReadOnlyList<Cell> gates, int at, WallStone stone)
    {
        var rules = index.Context.Rules;
        var gate = gates[at];
        // The limit goes by list position: with MaxWallGates 4, the gates at index 4 and beyond
        // fail.
        if (at >= rules.MaxWallGates) return GateFullWords;
        long x = (long)index.FounderX + gate.X;
        long z = (long)index.FounderZ + gate.Z;
        if (Math.Abs(x) > 1_500_000_000L || Math.Abs(z) > 1_500_000_000L)
            return OffTheLandWords;
        const int reach = 7;
        if (!OwnsBox(index, x - reach, z - reach, x + reach, z + reach))
            return OffTheLandWords;
        if (!WallLine.Near(standing, (int)x, (int)z, 3)) return GateOffWallWords;
        // Only earlier gates are compared, so of two gates less than 10 cells apart, the later one
        // is blamed.
        for (int i = 0; i < at; i++)
            if (Math.Max(Math.Abs((long)gates[i].X - gate.X),
                    Math.Abs((long)gates[i].Z - gate.Z)) < 10)
                return GateCrowdedWords;
        // A gatehouse's full box is tested for land, desk, buildings and strokes, but obstacles
        // are tested only against that box shrunk by 3 cells on each side.
        const int inset = 3;
        foreach (var house in stone.GatehousesOf(((int)x, (int)z)))
        {
            var cells = new RectI(house.Box.MinX + inset, house.Box.MinZ + inset,
                house.Box.MaxX - inset, house.Box.MaxZ - inset);
            if (StoneWords(index, house.Box, cells) is { } why) return why;
        }
        return null;
    }

    /// <summary>A wall that closes ground in without a gate, reported at the
    /// run nearest the trapped ground.</summary>
    private static PlacementFailure? ClosedRing(PlacementIndex index,
        IReadOnlyList<CellRun> walls, WallStone stone)
    {
        // With an empty wall set nothing can be closed in; otherwise only the first trapped pocket
        // is reported.
        if (index.Walls.IsEmpty) return null;
        var trapped = stone.Trapped;
        if (trapped is null || trapped.Count <= 0) return null;
        return new PlacementFailure(PieceKind.Wall, NearestRun(index, walls, trapped[0]),
            ClosedWallWords);
    }

    /// <summary>The cleared tree runs: sane and on owned land.</summary>
    public static PlacementFailure? CheckTrees(PlacementIndex index, HomesteadPlan plan)
    {
        foreach (var run in plan.TreeClear ?? new List<CellRun>())
        {
            // Tree runs have no place in the wall list, so they are reported under the wall kind
            // with index -1.
            if (!SaneRun(run)) return new PlacementFailure(PieceKind.Wall, -1, UnknownWords);
            long x0 = (long)index.FounderX + run.X0;
            long x1 = x0 + run.Len - 1;
            long z = (long)index.FounderZ + run.Z;
            if (!OwnsBox(index, x0, z, x1, z))
                return new PlacementFailure(PieceKind.Wall, -1, OffTheLandWords);
        }
        return null;
    }

    /// <summary>The index of the wall run nearest the pocket's first run.</summary>
    private static int NearestRun(PlacementIndex index, IReadOnlyList<CellRun> walls,
        WallChamber pocket)
    {
        int nearest = 0;
        long best = long.MaxValue;
        // The distance is the squared sum of the X gap between the two spans (0 when they overlap)
        // and the Z difference. Ties keep the earlier run, and an empty wall list gives 0.
        var first = pocket.Runs[0];
        for (int i = 0; i < walls.Count; i++)
        {
            long x0 = (long)index.FounderX + walls[i].X0;
            long x1 = x0 + walls[i].Len - 1;
            long z = (long)index.FounderZ + walls[i].Z;
            long dx = Math.Max(Math.Max(x0 - ((long)first.X0 + first.Len - 1), first.X0 - x1), 0);
            long dz = Math.Abs(z - first.Z);
            long distance = dx * dx + dz * dz;
            if (distance < best)
            {
                best = distance;
                nearest = i;
            }
        }
        return nearest;
    }

    /// <summary>Whether every square the box touches is owned.</summary>
    private static bool OwnsBox(PlacementIndex index, long minX, long minZ, long maxX, long maxZ)
    {
        long span = index.Span;
        // Each bound becomes the index of a lattice square Span cells wide, counted from the
        // founder. Floor division puts cells just below the founder in square -1.
        long fromX = FloorDiv(minX - index.FounderX, span);
        long toX = FloorDiv(maxX - index.FounderX, span);
        long fromZ = FloorDiv(minZ - index.FounderZ, span);
        long toZ = FloorDiv(maxZ - index.FounderZ, span);
        // A box covering more squares than are owned in total cannot be fully owned; this also
        // stops the loop early for huge boxes.
        if ((toX - fromX + 1) * (toZ - fromZ + 1) > index.Owned.Count) return false;
        for (long lz = fromZ; lz <= toZ; lz++)
            for (long lx = fromX; lx <= toX; lx++)
            {
                // Square indices outside the short range cannot form a Lattice, so such boxes
                // count as unowned.
                if (lx < short.MinValue || lx > short.MaxValue
                    || lz < short.MinValue || lz > short.MaxValue)
                    return false;
                if (!index.Owned.Contains(new Lattice((short)lx, (short)lz))) return false;
            }
        return true;
    }

    /// <summary>
    /// For a positive divisor this rounds toward negative infinity. With by 64, -1 and -64 give -1
    /// and -65 gives -2, where plain division gives 0, -1 and -1.
    /// </summary>
    private static long FloorDiv(long value, long by) => value < 0
        ? -((-value + by - 1) / by) : value / by;
}
