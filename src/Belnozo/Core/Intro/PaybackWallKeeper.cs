using System.Numerics;
using Belnozo.Entities;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core.Intro;

/// <summary>
/// Keeps the camp's walls standing for its fight, and puts back anyone
/// found outside them.
/// </summary>
public sealed class PaybackWallKeeper
{
    /// <summary>
    /// How long somebody standing in the walls' line holds them off their
    /// first build - long enough to step clear, but no longer.
    /// </summary>
    public const float WaitSeconds = 8f;

    private readonly Dictionary<Mob, Vector3> _lastInside = new();
    private bool _tried;
    private bool _toldWaiting;
    private float _waited;

    /// <summary>The camp's walls, found once from the world. Null when the site has no fence that closes.</summary>
    public PaybackWalls? Built { get; private set; }

    /// <summary>The walls as the fight's own voxels - null until they stand.</summary>
    public StoryWalls? Standing { get; private set; }

    /// <summary>Whether the camp's gate is shut - shut once the captain is in.</summary>
    public bool GateShut { get; private set; }

    /// <summary>The captain's feet on the last tick they were on the ground inside. Null until then.</summary>
    public Vector3? CaptainInside { get; private set; }

    /// <summary>Every mob's last ground spot inside, by mob.</summary>
    public IReadOnlyDictionary<Mob, Vector3> LastInside => _lastInside;

    /// <summary>
    /// Bodies found on the wrong side of the walls or the ring and put back -
    /// each one is logged.
    /// </summary>
    public int Strays { get; private set; }

    /// <summary>
    /// The fight's walls this tick - built once from the site, held off while
    /// somebody stands in their line, kept every tick after. Null while the
    /// camp has no walls to hold. <paramref name="captainBound"/> says whether
    /// the captain is held in too; <paramref name="ring"/> is the fighters'
    /// bound, its radius in metres, or null; <paramref name="ground"/> gives the
    /// ground beneath a spot.
    /// </summary>
    public StoryWalls? Keep(float dt, PaybackStage stage, bool captainAlive, PoiFeature? site,
        Player captain, bool captainBound, IVoxelSource world, IReadOnlyList<Mob> everyone, Func<IEnumerable<Mob>> fighters,
        (float X, float Z, float Radius)? ring, Func<Vector3, Vector3> ground)
    {
        if (!PaybackWalls.Up(stage, captainAlive))
        {
            Drop();
            return null;
        }
        // The site is read once; a site with no closing fence is not tried again, and a null site
        // leaves it to a later tick.
        if (_tried != true && site != null)
        {
            _tried = true;
            Built = PaybackWalls.For(site);
            Console.WriteLine(Built != null
                ? $"Quest: the camp's walls are built - {Built.Walls.Columns} columns, {Built.GateCells.Count} cells of gateway, y {Built.Walls.MinY} to {Built.Walls.MaxY}."
                : "Quest: the camp has no fence that closes round a gateway - no walls for its fight.");
        }
        PaybackWalls? built = Built;
        if (built == null) return null;

        if (Standing == null)
        {
            // The walls go up once nobody stands in their line, or once the wait runs out.
            if (AnyoneInTheLine(built.Walls, captain, everyone) && (_waited += dt) < WaitSeconds)
            {
                if (!_toldWaiting) Console.WriteLine("Quest: the camp's walls wait - somebody stands in their line.");
                _toldWaiting = true;
                return null;
            }
            // The gate may already have shut before the walls stood, so they take its present
            // state.
            built.Walls.GateClosed = GateShut;
            Standing = built.Walls;
            _waited = 0f;
            _toldWaiting = false;
            Console.WriteLine("Quest: the camp's walls are up, the gate " + (GateShut ? "shut" : "open for the captain") + ".");
        }

        // Once shut, the gate stays shut until the walls are dropped.
        if (GateShut == false && built.ShouldShut(captain.Position.X, captain.Position.Z, everyone.Select(m => new Vector2(m.Feet.X, m.Feet.Z))))
        {
            GateShut = true;
            built.Walls.GateClosed = true;
            Console.WriteLine("Quest: the captain is in - the camp's gate is shut behind them.");
        }

        // The captain is set back the same way as everybody else.
        if (captainBound)
        {
            Vector3? inside = CaptainInside;
            // The captain is held only by the walls, never the fighters' ring, hence null.
            if (built.PutBack(captain.Position, captain.OnGround, GateShut, null,
                    ref inside, out Vector3 home, out Stray stray))
            {
                Strays++;
                Console.WriteLine($"Quest: SAFETY NET - the captain was found {Words(stray)} at ({captain.Position.X:F0}, {captain.Position.Z:F0}); set back at ({home.X:F0}, {home.Z:F0}).");
                captain.TeleportTo(ground(home));
            }
            // Written back every tick, since PutBack updates the spot only when the captain is on
            // the ground inside.
            CaptainInside = inside;
        }
        // A mob keeps the last good spot it stood in.
        HashSet<Mob> seen = new();
        foreach (Mob mob in fighters())
        {
            if (!mob.IsAlive) continue;
            seen.Add(mob);
            _lastInside.TryGetValue(mob, out Vector3 at);
            // A mob with no spot yet gets null, so it falls back to the captain's last spot inside
            // before the camp's middle.
            Vector3? held = _lastInside.ContainsKey(mob) ? at : null;
            if (built.PutBack(mob.Feet, mob.OnGround, GateShut, ring, ref held, out Vector3 to, out Stray how, CaptainInside))
            {
                Strays++;
                // Lifted a little so the clear-spot check does not start inside the ground block.
                Vector3 spot = built.ClearSpotNear(world, to + Vector3.UnitY * 0.05f, mob.Kind.Width, mob.Height);
                Console.WriteLine($"Quest: SAFETY NET - {mob.Kind.Name} was found {Words(how)} at ({mob.Feet.X:F0}, {mob.Feet.Z:F0}); set back at ({spot.X:F0}, {spot.Z:F0}).");
                mob.PlaceFeet(spot);
            }
            // Only a mob that has stood on the ground inside ever gets an entry.
            if (held is { } kept) _lastInside[mob] = kept;
        }
        // Mobs no longer fighting are forgotten.
        if (_lastInside.Count > seen.Count)
            foreach (Mob gone in _lastInside.Keys.Where(m => seen.Contains(m) == false).ToList()) _lastInside.Remove(gone);
        return Standing;
    }

    private static string Words(Stray stray) => stray == Stray.PastTheRing ? "past the ring's edge" : "outside the shut walls";

    /// <summary>Whether the captain or a mob is standing in the walls' line.</summary>
    private bool AnyoneInTheLine(StoryWalls walls, Player captain, IReadOnlyList<Mob> everyone) =>
        walls.Overlaps(captain.Position, Player.Width, Player.Height, GateShut)
        || everyone.Any(m => walls.Overlaps(m.Feet, m.Kind.Width, m.Height, GateShut));

    /// <summary>Back to nothing - the gate reopens and the walls come down. True when anything was held.</summary>
    public bool Reset()
    {
        // Counts as held if anything was recorded, even a wait that never built the walls.
        bool spoke = Standing != null || GateShut || CaptainInside.HasValue || _lastInside.Count > 0 || Strays > 0 || _waited > 0f || _toldWaiting;
        Drop();
        Strays = 0;
        return spoke;
    }

    private void Drop()
    {
        if (Standing != null) Console.WriteLine("Quest: the camp's walls are down.");
        Standing = null;
        GateShut = false;
        CaptainInside = null;
        _lastInside.Clear();
        _waited = 0f;
        _toldWaiting = false;
    }
}
