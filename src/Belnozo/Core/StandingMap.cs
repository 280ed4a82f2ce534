using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>
/// Where a player's body can stand over a rectangle of a voxel world, and which of those places
/// it walks between. A place is a grid corner with the body's feet on it: a body no wider than two
/// columns covers the four columns round the corner, rests on the highest solid under them and
/// must fit clear above. Two places a column apart are joined when the body climbs from one onto
/// the other in one step, walks across level, or walks off one and drops onto the other no further
/// than a creature's path drops.
/// </summary>
internal sealed class StandingMap
{
    /// <summary>How far under the land a place is looked for: a cut floor, a sunk yard.</summary>
    private const int Below = 12;

    /// <summary>How far over the land: floors, roofs, wall walks and towers stand there.</summary>
    private const int Above = 48;

    /// <summary>Cells over the feet the standing body reaches into: 3.6 tall covers feet to feet + 3.</summary>
    private static readonly int Clear = (int)MathF.Floor(Player.Height);

    /// <summary>The tallest ledge the body steps up.</summary>
    private static readonly int Climb = (int)MathF.Floor(Player.StepHeight);

    /// <summary>The top cell a body lifted by its step height reaches into, over its feet.</summary>
    private static readonly int Raised = (int)MathF.Floor(Player.StepHeight + Player.Height);

    private readonly RectI _region;
    private readonly int _width;
    private readonly int _depth;
    /// <summary>The lowest cell read; every cell under it counts as solid, every cell over the top as air.</summary>
    private readonly int _floor;
    private readonly int _rows;
    /// <summary>Solid cells over the region grown by one column on its low sides, a column of rows at a time.</summary>
    private readonly bool[] _solid;
    private readonly List<int> _x = [];
    private readonly List<int> _z = [];
    private readonly List<int> _feet = [];
    /// <summary>The first place of each corner; a corner's places run up to the next corner's first.</summary>
    private readonly int[] _first;

    public StandingMap(IVoxelSource world, RectI region, Func<int, int, int> height)
    {
        _region = region;
        _width = region.Width;
        _depth = region.Depth;

        // A corner's body covers the columns on both sides of it, so the cells read reach one
        // column past the region's low edges.
        int low = int.MaxValue;
        int high = int.MinValue;
        for (int z = region.MinZ - 1; z <= region.MaxZ; z++)
        {
            for (int x = region.MinX - 1; x <= region.MaxX; x++)
            {
                int h = height(x, z);
                low = Math.Min(low, h);
                high = Math.Max(high, h);
            }
        }
        _floor = low - Below;
        _rows = high + Above + Raised + 2 - _floor;
        _solid = new bool[(_width + 1) * (_depth + 1) * _rows];
        for (int z = region.MinZ - 1; z <= region.MaxZ; z++)
        {
            for (int x = region.MinX - 1; x <= region.MaxX; x++)
            {
                int column = Column(x, z);
                for (int r = 0; r < _rows; r++)
                {
                    _solid[column + r] = Blocks.IsSolid(world.GetBlock(x, _floor + r, z));
                }
            }
        }

        // Each corner's places, lowest first: the body rests on something under its four columns
        // and stands clear of everything over them.
        _first = new int[_width * _depth + 1];
        int[] free = new int[_rows + 1];
        for (int z = region.MinZ; z <= region.MaxZ; z++)
        {
            for (int x = region.MinX; x <= region.MaxX; x++)
            {
                _first[Corner(x, z)] = _x.Count;
                free[_rows] = 0;
                for (int r = _rows - 1; r >= 0; r--)
                {
                    free[r] = Blocked(x, z, _floor + r) ? 0 : free[r + 1] + 1;
                }
                for (int r = 1; r < _rows; r++)
                {
                    if (free[r] > Clear && Blocked(x, z, _floor + r - 1))
                    {
                        _x.Add(x);
                        _z.Add(z);
                        _feet.Add(_floor + r);
                    }
                }
            }
        }
        _first[_width * _depth] = _x.Count;
    }

    /// <summary>How many places the map holds; a place is named by its index.</summary>
    public int Nodes => _x.Count;

    public int X(int node) => _x[node];

    public int Z(int node) => _z[node];

    /// <summary>The cell the body's feet stand in: one over the solid it rests on.</summary>
    public int Feet(int node) => _feet[node];

    /// <summary>Where the body stands across: on the corner itself, between its four columns.</summary>
    public (float X, float Z) Centre(int node) => (_x[node], _z[node]);

    /// <summary>
    /// The places within <paramref name="radius"/> of column (x, z)'s middle whose feet stand within
    /// <paramref name="tolerance"/> of <paramref name="feet"/>; int.MinValue takes every height.
    /// </summary>
    public IEnumerable<int> Near(int x, int z, float radius, int feet, int tolerance)
    {
        int reach = (int)MathF.Ceiling(radius);
        for (int cz = Math.Max(_region.MinZ, z - reach); cz <= Math.Min(_region.MaxZ, z + reach); cz++)
        {
            for (int cx = Math.Max(_region.MinX, x - reach); cx <= Math.Min(_region.MaxX, x + reach); cx++)
            {
                if ((cx - x - 0.5f) * (cx - x - 0.5f) + (cz - z - 0.5f) * (cz - z - 0.5f) > radius * radius)
                {
                    continue;
                }
                int corner = Corner(cx, cz);
                for (int n = _first[corner]; n < _first[corner + 1]; n++)
                {
                    if (feet == int.MinValue || Math.Abs(_feet[n] - feet) <= tolerance)
                    {
                        yield return n;
                    }
                }
            }
        }
    }

    /// <summary>Every place on the region's outermost corners.</summary>
    public IEnumerable<int> Edge()
    {
        for (int n = 0; n < Nodes; n++)
        {
            if (_x[n] == _region.MinX || _x[n] == _region.MaxX || _z[n] == _region.MinZ || _z[n] == _region.MaxZ)
            {
                yield return n;
            }
        }
    }

    /// <summary>
    /// Walks out from every start at once: each place's count of steps from the nearest start, or
    /// -1 where no walk reaches it. <paramref name="previous"/>, when given, is filled with the place
    /// each one was reached from (-1 for a start), for <see cref="Route"/>; <paramref name="allowed"/>,
    /// when given, shuts every place it refuses.
    /// </summary>
    public int[] Reach(IEnumerable<int> starts, int[]? previous, Func<int, bool>? allowed)
    {
        int[] reached = new int[Nodes];
        Array.Fill(reached, -1);
        if (previous != null)
        {
            Array.Fill(previous, -1);
        }
        Queue<int> open = new Queue<int>();
        foreach (int start in starts)
        {
            if (reached[start] < 0 && (allowed == null || allowed(start)))
            {
                reached[start] = 0;
                open.Enqueue(start);
            }
        }
        while (open.Count > 0)
        {
            int here = open.Dequeue();
            foreach (int next in Links(here))
            {
                if (reached[next] >= 0 || (allowed != null && !allowed(next)))
                {
                    continue;
                }
                reached[next] = reached[here] + 1;
                if (previous != null)
                {
                    previous[next] = here;
                }
                open.Enqueue(next);
            }
        }
        return reached;
    }

    /// <summary>The places from the start that reached <paramref name="end"/> up to it, in walking order.</summary>
    public List<int> Route(int end, int[] previous)
    {
        List<int> chain = new List<int>();
        for (int n = end; n >= 0; n = previous[n])
        {
            chain.Add(n);
        }
        chain.Reverse();
        return chain;
    }

    /// <summary>Why a goal was not reached: the nearest place the walk did reach, and what stands at the goal.</summary>
    public string Say(int[] reached, float x, float z, int feet)
    {
        int nearest = -1;
        float best = float.MaxValue;
        for (int n = 0; n < Nodes; n++)
        {
            if (reached[n] < 0)
            {
                continue;
            }
            float across = (_x[n] - x) * (_x[n] - x) + (_z[n] - z) * (_z[n] - z);
            if (across < best)
            {
                best = across;
                nearest = n;
            }
        }
        List<int> there = Near((int)MathF.Floor(x), (int)MathF.Floor(z), 1.5f, int.MinValue, 0).ToList();
        string goal = there.Count == 0
            ? "nowhere to stand at the goal at all"
            : $"{there.Count} place(s) to stand at the goal, feet at {string.Join("/", there.Select(n => _feet[n]).Distinct())}";
        if (nearest < 0)
        {
            return $"the walk reached nothing; {goal}";
        }
        return $"the nearest place reached is ({_x[nearest]},{_z[nearest]}) with feet at {_feet[nearest]}, " +
            $"{MathF.Sqrt(best):0.0} across and {_feet[nearest] - feet} up from the goal; {goal}";
    }

    /// <summary>
    /// The places a column away that the body moves to: a step no taller than it climbs with room
    /// over its head for the climb, a level walk, or a drop no deeper than a creature's path takes
    /// with nothing in the way down.
    /// </summary>
    private IEnumerable<int> Links(int from)
    {
        int x = _x[from];
        int z = _z[from];
        int feet = _feet[from];
        foreach ((int dx, int dz) in new[] { (1, 0), (-1, 0), (0, 1), (0, -1) })
        {
            int nx = x + dx;
            int nz = z + dz;
            if (!_region.Contains(nx, nz))
            {
                continue;
            }
            int corner = Corner(nx, nz);
            for (int to = _first[corner]; to < _first[corner + 1]; to++)
            {
                int rise = _feet[to] - feet;
                if (rise > Climb || -rise > MobPath.MaxDrop)
                {
                    continue;
                }
                bool open = rise > 0
                    ? Free(Math.Min(x, nx) - 1, Math.Max(x, nx), Math.Min(z, nz) - 1, Math.Max(z, nz), feet + Climb, feet + Raised)
                    : Free(Math.Min(x, nx) - 1, Math.Max(x, nx), Math.Min(z, nz) - 1, Math.Max(z, nz), feet, feet + Clear)
                      && Free(nx - 1, nx, nz - 1, nz, _feet[to], feet + Clear);
                if (open)
                {
                    yield return to;
                }
            }
        }
    }

    /// <summary>Whether no cell of the columns and courses given is solid.</summary>
    private bool Free(int minX, int maxX, int minZ, int maxZ, int fromY, int toY)
    {
        for (int cz = minZ; cz <= maxZ; cz++)
        {
            for (int cx = minX; cx <= maxX; cx++)
            {
                for (int y = fromY; y <= toY; y++)
                {
                    if (Solid(cx, y, cz))
                    {
                        return false;
                    }
                }
            }
        }
        return true;
    }

    /// <summary>Whether any of a corner's four columns is solid at this course.</summary>
    private bool Blocked(int x, int z, int y) =>
        Solid(x - 1, y, z - 1) || Solid(x, y, z - 1) || Solid(x - 1, y, z) || Solid(x, y, z);

    private bool Solid(int x, int y, int z)
    {
        int r = y - _floor;
        if (r < 0)
        {
            return true;
        }
        return r < _rows && _solid[Column(x, z) + r];
    }

    private int Column(int x, int z) => ((z - _region.MinZ + 1) * (_width + 1) + (x - _region.MinX + 1)) * _rows;

    private int Corner(int x, int z) => (z - _region.MinZ) * _width + (x - _region.MinX);
}
