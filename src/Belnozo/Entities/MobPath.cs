using System.Numerics;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// The single question every mob asks of the world: where can I stand, and how do I stand
/// there? Answered from the voxels, not from a navigation mesh baked once at load.
/// </summary>
/// <remarks>
/// A* over standing cells. A straight step costs 1 and a step up costs 3; a jump across a
/// gap of up to <see cref="MaxGapCells"/> cells costs two more than its length. Solid
/// blocks are read lazily, one column cache per search.
/// </remarks>
internal static class MobPath
{
    /// <summary>Nodes to open before giving up.</summary>
    internal const int DefaultBudget = 1_200;

    /// <summary>How far, on either ground axis, the goal may lie from the start before the
    /// search abstains.</summary>
    internal const int MaxRange = 40;

    /// <summary>The range for a wider search.</summary>
    internal const int WideRange = 120;

    /// <summary>The node budget for a wider search.</summary>
    internal const int WideBudget = 12_000;

    /// <summary>The widest gap a jump crosses, in cells.</summary>
    private const int MaxGapCells = 2;

    /// <summary>How far below a cell the search looks for ground to land on.</summary>
    internal const int MaxDrop = 8;

    /// <summary>The route, or <c>null</c> when none exists or the search runs out.</summary>
    internal static List<Vector3> Find(ReadBlock read, Vector3 fromFeet, Vector3 toFeet, float heightVoxels, float widthVoxels, int budget = DefaultBudget, int range = MaxRange)
        => Find(read, fromFeet, toFeet, heightVoxels, widthVoxels, budget, range, out _);

    /// <summary>The route, or <c>null</c>, and the number of cells the search opened.</summary>
    internal static List<Vector3> Find(ReadBlock read, Vector3 fromFeet, Vector3 toFeet, float heightVoxels, float widthVoxels, int budget, int range, out int opened)
    {
        var search = new Search(read, fromFeet, toFeet, heightVoxels, widthVoxels, budget, range);
        search.Advance(int.MaxValue);
        opened = search.Opened;
        return search.Route;
    }

    /// <summary>The cells a mob can move to from <paramref name="at"/>, with their cost:
    /// one straight step each way, or else a jump across a short clear gap.</summary>
    private static IEnumerable<(Cell Next, int Cost)> Steps(Columns solid, Cell at, int headroom, float half, Dictionary<Cell, Cell?> stands)
    {
        // The cache is shared by the whole search, so a column's standing answer is worked out
        // once however many neighbours ask for it.
        Cell? StandAt(Cell around) => StandingAt(solid, around, headroom, half, stands);

        foreach (var (dx, dz) in new (int dx, int dz)[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
        {
            if (StandAt(new Cell(at.X + dx, at.Y, at.Z + dz)) is Cell next && Reachable(at, next))
            {
                // Rising costs three and a level step or a drop costs one, which keeps the search
                // on flat ground until a climb saves at least two steps.
                yield return (next, next.Y > at.Y ? 3 : 1);
                continue;
            }

            // A jump is tried only when the straight step fails. With MaxGapCells 2, reach runs 2
            // and 3 and costs 4 and 5.
            for (int reach = 2; reach <= MaxGapCells + 1; reach++)
            {
                // Every cell the jump passes over needs open space from the feet up to the head; a
                // blocked cell also rules out every longer reach.
                if (!Clear(solid, at, dx, dz, reach - 1, headroom)) break;
                // With no footing at this reach the next reach may still land, so the loop goes on
                // instead of stopping.
                if (StandAt(new Cell(at.X + dx * reach, at.Y, at.Z + dz * reach)) is not Cell far) continue;
                if (!Reachable(at, far)) break;
                // A level landing is always allowed. A landing higher or lower also needs ground
                // under every skipped cell, so that a fall into the gap stays within MaxDrop and
                // lands on nothing that bites.
                if (far.Y == at.Y || SafeGap(solid, at, dx, dz, reach - 1))
                {
                    // Only the shortest landing is offered in each direction.
                    yield return (far, 2 + reach);
                    break;
                }
            }
        }
    }

    /// <summary><see cref="Standing"/>, remembered per search.</summary>
    private static Cell? StandingAt(Columns solid, Cell around, int headroom, float half, Dictionary<Cell, Cell?> stands)
    {
        if (!stands.TryGetValue(around, out Cell? stand))
        {
            // A null answer is stored as well, so a column with no standing cell is never searched
            // twice.
            stands[around] = stand = Standing(solid, around, headroom, half, true);
        }
        return stand;
    }

    /// <summary>Whether the <paramref name="cells"/> cells past <paramref name="at"/> are open
    /// from the feet up to the head.</summary>
    private static bool Clear(Columns solid, Cell at, int dx, int dz, int cells, int headroom)
    {
        for (int step = 1; step <= cells; step++)
        {
            int x = at.X + dx * step;
            int z = at.Z + dz * step;
            for (int up = 0; up <= headroom; up++)
            {
                // The loop runs to headroom inclusive, so the jump needs one open cell more than
                // the body height.
                if (solid.At(x, at.Y + up, z)) return false;
            }
        }
        return true;
    }

    /// <summary>Whether every cell of a gap has ground within <see cref="MaxDrop"/> below it,
    /// and none of that ground bites.</summary>
    private static bool SafeGap(Columns solid, Cell at, int dx, int dz, int cells)
    {
        for (int step = 1; step <= cells; step++)
        {
            int x = at.X + dx * step;
            int z = at.Z + dz * step;
            bool landed = false;
            // The first solid block found is the landing. Ground further down is never looked at,
            // so a block that bites hides nothing under it.
            for (int y = at.Y - 1; y >= at.Y - 1 - MaxDrop && !landed; y--)
            {
                if (solid.At(x, y, z))
                {
                    if (solid.Bites(x, y, z)) return false;
                    landed = true;
                }
            }
            if (!landed) return false;
        }
        return true;
    }

    /// <summary>
    /// Climbs are checked against ClimbCeiling and drops against PlannedDrop. PlannedDrop keeps
    /// back room for settling, so a planned drop always lands inside the band that Standing scans.
    /// </summary>
    private static bool Reachable(Cell from, Cell to) => to.Y - from.Y <= Mob.ClimbCeiling && from.Y - to.Y <= PlannedDrop;

    private static int PlannedDrop => MaxDrop - Math.Max(0, (int)MathF.Floor(Mob.StepHeight));

    /// <summary>The cell a mob of the given headroom and half-width stands in over the column
    /// of <paramref name="around"/>, searched from a climb above down to a drop below; or
    /// <c>null</c>. A careful answer refuses ground that bites.</summary>
    private static Cell? Standing(Columns solid, Cell around, int headroom, float half, bool careful = true)
    {
        // The scan runs from the highest climbable cell down to MaxDrop below. Taking the highest
        // standing cell first puts the mob on top of a pillar and not inside it.
        int climb = (int)MathF.Ceiling(Mob.ClimbCeiling);
        int settle = Math.Max(0, (int)MathF.Floor(Mob.StepHeight));
        int x0 = (int)MathF.Floor(around.X + 0.5f - half);
        int x1 = (int)MathF.Floor(around.X + 0.5f + half);
        int z0 = (int)MathF.Floor(around.Z + 0.5f - half);
        int z1 = (int)MathF.Floor(around.Z + 0.5f + half);
        byte[] column = solid.Column(around.X, around.Z);
        byte[][] footprint = null;
        int width = x1 - x0 + 1;
        int cells = width * (z1 - z0 + 1);

        for (int y = around.Y + climb; y >= around.Y - MaxDrop; y--)
        {
            // Nothing at or below y 0 counts as ground.
            if (y <= 0) break;
            // Only the centre column is read here; the whole footprint is loaded later, and only
            // once a candidate is found.
            if (!solid.In(column, around.X, y - 1, around.Z)) continue;

            bool buried = true;
            for (int up = 0; up <= settle && buried; up++)
            {
                // A cell buried in solid blocks up to the settle height is inside ground, not on
                // top of it.
                if (!solid.In(column, around.X, y + up, around.Z)) buried = false;
            }
            if (buried) continue;

            footprint ??= solid.Footprint(x0, x1, z0, z1);

            int feet = y;
            // If some footprint column sticks up within the settle height, the feet rise onto its
            // top. The highest such column wins, because up counts down from settle.
            for (int up = settle; up >= 1 && feet == y; up--)
            {
                for (int i = 0; i < cells && feet == y; i++)
                {
                    if (solid.In(footprint[i], x0 + i % width, y + up - 1, z0 + i / width)) feet = y + up;
                }
            }

            bool open = true;
            for (int up = 0; up < headroom && open; up++)
            {
                for (int i = 0; i < cells && open; i++)
                {
                    if (solid.In(footprint[i], x0 + i % width, feet + up, z0 + i / width)) open = false;
                }
            }
            if (!open) continue;

            // Solid blocks in the centre column between the head and the asked-for height mean
            // this ground is under a ceiling that the mob could not pass from above.
            for (int above = feet + headroom; above <= around.Y; above++)
            {
                if (solid.In(column, around.X, above, around.Z)) return null;
            }

            if (careful)
            {
                // The centre column is scanned down to the first solid block. Ground that bites
                // rules out the whole column instead of moving on to lower cells.
                for (int below = feet - 1; below >= y - 1; below--)
                {
                    if (solid.In(column, around.X, below, around.Z))
                    {
                        if (!solid.Bites(around.X, below, around.Z)) break;
                        return null;
                    }
                }
            }

            return new Cell(around.X, feet, around.Z);
        }
        return null;
    }

    /// <summary>The standing cell under a mob's footprint nearest its feet, within a settle
    /// of their height; or <c>null</c>.</summary>
    private static Cell? HeldUpBy(Columns solid, Vector3 feet, float half, int headroom)
    {
        Cell floor = Floor(feet);
        int settle = Math.Max(0, (int)MathF.Floor(Mob.StepHeight));
        Cell? best = null;
        float bestDistance = float.MaxValue;
        // The footprint is taken around the feet as given, not around a cell centre, so a mob
        // standing on an edge can still be held up by the block beside it.
        for (int z = (int)MathF.Floor(feet.Z - half); z <= (int)MathF.Floor(feet.Z + half); z++)
        {
            for (int x = (int)MathF.Floor(feet.X - half); x <= (int)MathF.Floor(feet.X + half); x++)
            {
                if (Standing(solid, new Cell(x, floor.Y, z), headroom, 0f, careful: false) is not Cell stood) continue;
                // A cell further than a settle from the feet height belongs to some other ledge.
                if (Math.Abs(stood.Y - floor.Y) > settle) continue;
                float distance = Vector2.DistanceSquared(new Vector2(x + 0.5f, z + 0.5f), new Vector2(feet.X, feet.Z));
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = stood;
                }
            }
        }
        return best;
    }

    /// <summary>
    /// The small lift stops feet resting exactly on a block top from rounding down into the block
    /// below.
    /// </summary>
    private static Cell Floor(Vector3 feet) => new((int)MathF.Floor(feet.X), (int)MathF.Floor(feet.Y + 0.01f), (int)MathF.Floor(feet.Z));

    /// <summary>The search's estimate: ground distance, plus the climbs a rise needs.</summary>
    private static int Estimate(Cell from, Cell to)
    {
        int flat = Math.Abs(from.X - to.X) + Math.Abs(from.Z - to.Z);
        int rise = to.Y - from.Y;
        if (rise <= 0) return flat;
        // Each climb costs 2 more than a flat step and rises at most ClimbCeiling. For example, a
        // rise of 3 with ClimbCeiling 1 needs 3 climbs; with 2 flat cells the estimate is 6 + 3 =
        // 9.
        int climbs = (int)MathF.Ceiling(rise / Mob.ClimbCeiling);
        return 2 * climbs + Math.Max(climbs, flat);
    }

    private static List<Vector3> Rebuild(Dictionary<Cell, Cell> cameFrom, Cell start, Cell goal)
    {
        var route = new List<Vector3>();
        // This walks parents back from the goal, and it needs every cell on the path to have a
        // _cameFrom entry down to the start. The start itself is left out of the route.
        for (Cell at = goal; at != start; at = cameFrom[at])
        {
            route.Add(new Vector3(at.X + 0.5f, at.Y, at.Z + 0.5f));
        }
        route.Reverse();
        return route;
    }

    /// <summary>One unit of the search's coordinate space, a whole block.</summary>
    private readonly record struct Cell(int X, int Y, int Z);

    /// <summary>What the search reads of the world.</summary>
    internal delegate BlockType ReadBlock(int x, int y, int z);

    /// <remarks>
    /// One search, run across as many calls as the caller likes: <see cref="Advance"/> opens a
    /// number of nodes each call until the route is built or the budget is spent.
    /// <see cref="Done"/> with no <see cref="Route"/> is an abstention, exactly as
    /// <see cref="Find"/> answers it.
    /// </remarks>
    internal sealed class Search
    {
        private readonly Columns _solid;
        private readonly int _headroom;
        private readonly int _budget;
        private readonly int _settle;
        private readonly float _half;
        private readonly Cell _start, _goal;
        private Cell _nearest;
        private readonly bool _unreachable;

        /// <summary>Whether the search is finished — a route, or an abstention.</summary>
        public bool Done { get; private set; }

        /// <summary>The route, empty when the start already is the goal; <c>null</c> while
        /// searching and for an abstention.</summary>
        public List<Vector3> Route { get; private set; }

        /// <summary>Cells opened, winner or not.</summary>
        public int Opened { get; private set; }

        /// <summary>The route to the closest cell reached — <c>null</c> while searching, on a
        /// route, or when the search never left the start.</summary>
        public List<Vector3> Nearest
        {
            // Nearest is rebuilt on each read, and only after an abstention that got somewhere
            // past the start.
            get { return Done && Route == null && _nearestBy < int.MaxValue && _nearest != _start ? Rebuild(_cameFrom, _start, _nearest) : null; }
        }
        private static int Apart(Cell a, Cell b) => Math.Abs(a.X - b.X) + Math.Abs(a.Y - b.Y) + Math.Abs(a.Z - b.Z);
        private readonly Dictionary<Cell, Cell> _cameFrom = new();
        private readonly Dictionary<Cell, int> _cost = new();
        private readonly PriorityQueue<Cell, int> _open = new();
        private readonly Dictionary<Cell, Cell?> _stands = new();
        private int _nearestBy = int.MaxValue;

        /// <param name="approach">When the goal has no standing cell, search toward it anyway
        /// so that <see cref="Nearest"/> answers.</param>
        internal Search(ReadBlock read, Vector3 fromFeet, Vector3 toFeet, float heightVoxels, float widthVoxels, int budget, int range, bool approach = false)
        {
            _headroom = Math.Max(1, (int)MathF.Ceiling(heightVoxels));
            _half = widthVoxels * 0.5f;
            _budget = budget;
            // The cached band runs 16 below the lower end and headroom + 8 above the higher end.
            // Reads outside it still work but go to the world every time.
            int low = (int)MathF.Floor(MathF.Min(fromFeet.Y, toFeet.Y)) - 16;
            int high = (int)MathF.Ceiling(MathF.Max(fromFeet.Y, toFeet.Y)) + _headroom + 8;
            _solid = new Columns(read, low, high);
            // A start that cannot stand on its own cell falls back to the nearest cell under the
            // mob's footprint, so a mob hanging over an edge can still set off.
            Cell? standing = Standing(_solid, Floor(fromFeet), _headroom, 0f, careful: false) ?? HeldUpBy(_solid, fromFeet, _half, _headroom);
            if (standing is not Cell start) { Done = true; return; }
            Cell goal;
            if (Standing(_solid, Floor(toFeet), _headroom, 0f, careful: true) is Cell landing)
            {
                goal = landing;
            }
            else
            {
                if (!approach) { Done = true; return; }
                goal = Floor(toFeet);
                // Without a standing goal, Arrived never holds. The search then just spends its
                // budget moving toward the goal.
                _unreachable = true;
            }
            _start = start; _goal = goal;
            _settle = Math.Max(0, (int)MathF.Floor(Mob.StepHeight));
            if (Arrived(start)) { Route = new List<Vector3>(); Done = true; return; }
            // The range check compares only the two ground axes; height is bounded by the band of
            // rows read.
            if (Math.Abs(start.X - goal.X) > range || Math.Abs(start.Z - goal.Z) > range) { Done = true; return; }
            _cost[start] = 0;
            _open.Enqueue(start, Estimate(start, goal));
            // With no straight step out of the start, the diagonal neighbours seed the search.
            if (!Steps(_solid, start, _headroom, _half, _stands).Any())
            {
                foreach (var (sx, sz) in new (int sx, int sz)[] { (1, 1), (1, -1), (-1, 1), (-1, -1) })
                {
                    var diagonal = StandingAt(_solid, new Cell(start.X + sx, start.Y, start.Z + sz), _headroom, _half, _stands);
                    if (diagonal is Cell d && Reachable(start, d) && !_cost.ContainsKey(d))
                    {
                        _cost[d] = 2;
                        _cameFrom[d] = start;
                        // Each diagonal costs 2, the price of two straight steps, and its parent
                        // is the start so that Rebuild works.
                        _open.Enqueue(d, 2 + Estimate(d, goal));
                    }
                }
            }
        }
        /// <summary>
        /// Arrival allows a height slack of one settle, since the goal cell may land a block higher
        /// or lower than the planned cell.
        /// </summary>
        private bool Arrived(Cell at) => !_unreachable && at.X == _goal.X && at.Z == _goal.Z && Math.Abs(at.Y - _goal.Y) <= _settle;

        /// <summary>Opens at most <paramref name="cells"/> more nodes. <see cref="Opened"/> and
        /// the budget are the same count a whole-route search spends.</summary>
        public bool Advance(int cells)
        {
            for (int spent = 0; spent < cells && !Done; spent++)
            {
                // The budget counts dequeues, stale queue entries included, so Opened may be
                // larger than the number of distinct cells.
                if (!_open.TryDequeue(out Cell at, out _) || ++Opened > _budget) { Done = true; return Done; }
                if (Arrived(at)) { Route = Rebuild(_cameFrom, _start, at); Done = true; return Done; }
                // The closest cell yet, for Nearest.
                if (Apart(at, _goal) < _nearestBy) { _nearestBy = Apart(at, _goal); _nearest = at; }
                foreach (var (next, cost) in Steps(_solid, at, _headroom, _half, _stands))
                {
                    int total = _cost[at] + cost;
                    // Nothing is marked closed. A cell is queued again whenever it is reached more
                    // cheaply.
                    if (!_cost.TryGetValue(next, out int recorded) || total < recorded)
                    {
                        _cost[next] = total; _cameFrom[next] = at;
                        _open.Enqueue(next, total + Estimate(next, _goal));
                    }
                }
            }
            return Done;
        }
    }

    /// <summary>Solidity read once per block and kept per column, between
    /// <c>low</c> and <c>high</c>; outside that band every read goes to the world.</summary>
    private sealed class Columns(ReadBlock read, int low, int high)
    {
        private const byte Unread = 0;
        private const byte Open = 1;
        private const byte Filled = 2;

        private readonly Dictionary<long, byte[]> _columns = new();
        private byte[][] _footprint = Array.Empty<byte[]>();

        public byte[] Column(int x, int z)
        {
            // x fills the high 32 bits and z the low 32; casting z to uint stops a negative z from
            // filling the high bits with sign bits.
            long key = (long)x << 32 | (uint)z;
            if (!_columns.TryGetValue(key, out byte[] column))
            {
                _columns[key] = column = new byte[high - low + 1];
            }
            return column;
        }

        /// <summary>Whether the block hurts what stands on it.</summary>
        public bool Bites(int x, int y, int z) => Mob.FloorBite(read(x, y, z)) > 0f;

        public bool In(byte[] column, int x, int y, int z)
        {
            if (y < low || y > high) return Blocks.IsSolid(read(x, y, z));
            ref byte state = ref column[y - low];
            // The zero entries of a fresh array mean Unread, so each block is read from the world
            // at most once.
            if (state == Unread) state = Blocks.IsSolid(read(x, y, z)) ? Filled : Open;
            return state == Filled;
        }

        public bool At(int x, int y, int z) => In(Column(x, z), x, y, z);

        /// <summary>The columns under a footprint, row by row in Z, X within a row. The array
        /// is reused by the next call.</summary>
        public byte[][] Footprint(int x0, int x1, int z0, int z1)
        {
            int count = (x1 - x0 + 1) * (z1 - z0 + 1);
            // The array only ever grows, so slots past count may still hold columns from an
            // earlier footprint.
            if (_footprint.Length < count) _footprint = new byte[count][];
            int i = 0;
            for (int z = z0; z <= z1; z++)
            {
                for (int x = x0; x <= x1; x++)
                {
                    _footprint[i++] = Column(x, z);
                }
            }
            return _footprint;
        }
    }
}
