using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core.Intro;

/// <summary>
/// The party's walls as the script tells them: what is standing, whether the gate is shut,
/// which members are held inside, and the voxel view that reads the walls over the world.
/// </summary>
public sealed class PartyWalls
{
    /// <summary>Members already inside the walls.</summary>
    private readonly HashSet<int> _held = new();

    private readonly Dictionary<int, Vector3> _last = new();

    private IVoxelSource? _viewOf;

    private IVoxelSource? _view;

    public PartyWalls(PaybackWalls built, (int X, int Z) site)
    {
        Built = built;
        Site = site;
    }

    public PaybackWalls Built { get; }

    public (int X, int Z) Site { get; }

    /// <summary>What the script last asked the shell to be.</summary>
    public WallsState Told { get; private set; } = WallsState.Down;

    /// <summary>The walls currently in the world - null while down.</summary>
    public StoryWalls? Standing { get; private set; }

    /// <summary>Down while nothing stands, otherwise Shut or Open by the gate.</summary>
    public WallsState Effective
    {
        get
        {
            if (Standing is not { } standing) return WallsState.Down;
            return standing.GateClosed ? WallsState.Shut : WallsState.Open;
        }
    }

    /// <summary>The host's position the last tick he stood inside the walls.</summary>
    public Vector3? HostInside { get; private set; }

    /// <summary>Takes the script's new state; whether it changed.</summary>
    public bool Tell(WallsState state)
    {
        if (state == Told) return false;
        Told = state;

        // Lowering the walls opens the gate and clears all hold memory, so the next raising starts
        // fresh.
        if (state == WallsState.Down)
        {
            Standing = null; Built.Walls.GateClosed = false;
            _held.Clear(); _last.Clear(); HostInside = null;
        }
        else
        {
            Standing = Built.Walls;
            // Open reopens the gate at once. Shut does not close it here; Tick does that once the
            // gate is clear.
            if (state == WallsState.Open) Built.Walls.GateClosed = false;
        }
        return true;
    }

    /// <summary>The gate rule - it shuts once told to and no member stands in it; whether the effective state changed.</summary>
    public bool Tick(IEnumerable<(Vector3 Feet, float Width, float Height)> members, Vector3? host)
    {
        WallsState before = Effective;
        if (host is { } now && Built.Inside(now.X, now.Z)) HostInside = now;
        // The gate closes only while told Shut. Once closed it stays closed. Before that it waits
        // until no member overlaps the gate, so nobody is shut inside the gate itself.
        if (Standing is { } walls)
            walls.GateClosed = Told == WallsState.Shut
                && (walls.GateClosed || !members.Any(m => walls.OverlapsGate(m.Feet, m.Width, m.Height)));
        return Effective != before;
    }

    /// <summary>Whether the walls hold this member - sticky once true.</summary>
    public bool Holds(int member, Vector3 feet, float width, float height)
    {
        if (Standing is not { } walls)
        { _held.Remove(member); return false; }
        if (_held.Contains(member)) return true;
        // A member still overlapping the walls is not held yet. He becomes held on a later call
        // once clear, and stays held until Forget or the walls come down.
        if (walls.Overlaps(feet, width, height, walls.GateClosed)) return false;
        _held.Add(member);
        return true;
    }

    /// <summary>Puts a held member back where he would have stepped into the walls.</summary>
    public bool Net(int member, Vector3 feet, bool onGround, out Vector3 to)
    {
        to = feet;
        if (Standing is not { } walls || !_held.Contains(member)) return false;

        // The last spot this member stood, if any. PutBack may update it, and the new value is
        // kept for next time.
        Vector3? stood = _last.TryGetValue(member, out Vector3 s) ? s : null;
        bool moved = Built.PutBack(feet, onGround, walls.GateClosed, null, ref stood, out to, out _, HostInside);
        if (stood is { } last) _last[member] = last;
        return moved;
    }

    /// <summary>Drop one member's hold memory.</summary>
    public void Forget(int member) { _held.Remove(member); _last.Remove(member); }

    /// <summary>The world with the walls read over it - one view per world.</summary>
    public IVoxelSource Over(IVoxelSource world)
    {
        // Compared by reference, so a new world object gets a new view, while repeated calls with
        // the same world reuse one.
        if (!ReferenceEquals(_viewOf, world))
        {
            _viewOf = world;
            _view = new WalledSource(world, this);
        }
        return _view;
    }

    private sealed class WalledSource : IVoxelSource
    {
        private readonly IVoxelSource _inner;

        private readonly PartyWalls _walls;

        public WalledSource(IVoxelSource inner, PartyWalls walls) { _inner = inner; _walls = walls; }

        public BlockType GetBlock(int wx, int wy, int wz)
            => StoryWalls.Read(_walls.Standing, _inner.GetBlock(wx, wy, wz), wx, wy, wz);

        public bool IsLoaded(int wx, int wy, int wz) => _inner.IsLoaded(wx, wy, wz);
    }
}
