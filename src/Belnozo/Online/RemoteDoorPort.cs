using System.Numerics;
using Belnozo.Entities;
using Belnozo.World;

namespace Belnozo.Online;

/// <summary>The client's door port. A hold on a door within ServerReach of the captain is sent to the
/// server; a hold farther out goes to the local port. A walker sends Hold when it first asks, again
/// when what it wants changes, and otherwise once every RenewEvery seconds. The answer is read off the
/// world's current door state: Open if it stands open, else Wait or Shut by what was wanted. Each door
/// touched is watched for WatchAfter seconds past the last touch, and the door's sound plays when its
/// open state flips under a watch.</summary>
public sealed class RemoteDoorPort : INpcDoorPort
{
    public const float ServerReach = 128f;
    public const double RenewEvery = 1d;
    public const double WatchAfter = 6d;

    private readonly Func<NpcDoorRequest, bool> _send;
    private readonly IVoxelSource _world;
    private readonly Func<Vector3> _captain;
    private readonly Func<bool> _ready;
    private readonly NpcDoorDesk _desk;
    private readonly Action<NpcDoorLeaf, bool>? _sound;
    private readonly LocalDoorPort _far;

    public int Holds { get; private set; }
    public int Releases { get; private set; }
    public int ReleaseAlls { get; private set; }
    public bool Ready => _ready();

    public RemoteDoorPort(Func<NpcDoorRequest, bool> send, IVoxelSource world, Func<Vector3> captain,
        Func<bool> ready, NpcDoorDesk desk, LocalDoorPort farDoors, Action<NpcDoorLeaf, bool>? sound = null)
    {
        _send = send; _world = world; _captain = captain; _ready = ready; _desk = desk; _far = farDoors;
        _sound = sound;
    }

    public NpcDoorLedger.Grant Hold(NpcDoorLeaf leaf, object walker, Vector3 feet, bool wantOpen)
    {
        // A door beyond ServerReach of the captain is never sent to the server; the local port
        // owns it completely.
        if (leaf.GapTo(_captain()) > ServerReach)
            return _far.Hold(leaf, walker, feet, wantOpen);
        double now = _desk.Now;
        // The open state is read before anything is sent, so the grant returned reflects the world
        // as it stands and not the request.
        bool before = leaf.IsOpenIn(_world);
        if (!_asks.TryGetValue((walker, leaf.Key), out Ask? ask))
            _asks[(walker, leaf.Key)] = ask = new Ask(leaf, IdOf(walker));
        // The hold is sent again only on the first ask, on a change of want, or once RenewEvery
        // seconds have passed, so a walker asking every frame sends at most one hold per second.
        if (!ask.Sent || wantOpen != ask.SentWant || now - ask.SentAt >= RenewEvery)
        {
            ask.Sent = true;
            ask.SentWant = wantOpen;
            ask.SentAt = now;
            Holds++;
            _send(new NpcDoorRequest
            {
                Op = NpcDoorOp.Hold, WantOpen = wantOpen, Walker = ask.Walker,
                X = leaf.Key.Item1, Y = leaf.Key.Item2, Z = leaf.Key.Item3,
                FeetX = feet.X, FeetY = feet.Y, FeetZ = feet.Z,
            });
        }
        Watch(leaf, before, now);
        return before ? NpcDoorLedger.Grant.Open
            : wantOpen ? NpcDoorLedger.Grant.Wait : NpcDoorLedger.Grant.Shut;
    }

    public void Release(NpcDoorLeaf leaf, object walker)
    {
        // It may have gone out on either side, and a port is harmless to release where it never was.
        _far.Release(leaf, walker);
        // Without an ask on the server side, nothing was sent, so no release goes out.
        if (!_asks.Remove((walker, leaf.Key), out Ask? ask))
            return;
        Releases++;
        _send(new NpcDoorRequest
        {
            Op = NpcDoorOp.Release, Walker = ask.Walker,
            X = leaf.Key.Item1, Y = leaf.Key.Item2, Z = leaf.Key.Item3,
        });
        Watch(leaf, leaf.IsOpenIn(_world), _desk.Now);
    }

    /// <summary>The open door of our own asking at this block, local port first, or null.</summary>
    public NpcDoorLeaf? OursAt(int x, int y, int z)
    {
        NpcDoorLeaf? far = _far.OursAt(x, y, z);
        if (far != null) return far;
        foreach (Ask ask in _asks.Values)
            if (ask.Leaf.Contains(x, y, z) && ask.Leaf.IsOpenIn(_world))
                return ask.Leaf;
        return null;
    }

    /// <summary>The walker left: every hold of theirs is released, on both sides.</summary>
    public void Forget(object walker)
    {
        _far.Forget(walker);
        _scratch.Clear();
        // The keys are collected into _scratch first because removing entries from _asks while
        // looping over its keys would break the enumeration.
        foreach ((object w, (int, int, int) key) in _asks.Keys)
            if (ReferenceEquals(w, walker)) _scratch.Add(key);
        foreach ((int, int, int) key in _scratch)
            if (_asks.Remove((walker, key), out Ask? ask))
            {
                Releases++;
                _send(new NpcDoorRequest { Op = NpcDoorOp.Release, Walker = ask.Walker,
                    X = ask.Leaf.Key.Item1, Y = ask.Leaf.Key.Item2, Z = ask.Leaf.Key.Item3 });
            }
        // The walker's wire id is dropped, so a walker that returns later receives a fresh id.
        _ids.Remove(walker);
    }

    /// <summary>Every hold goes, the local port's first.</summary>
    public void ReleaseAll()
    {
        _far.ReleaseAll();
        // A ReleaseAll is sent only when this side holds something, which keeps idle calls off the
        // wire.
        if (_asks.Count > 0)
        {
            ReleaseAlls++;
            _send(new NpcDoorRequest { Op = NpcDoorOp.ReleaseAll });
        }
        _asks.Clear();
        _ids.Clear();
    }

    /// <summary>Called per frame: plays the sound of a watched door whose open state flipped, and
    /// drops a watch past its time once no ask still names that door.</summary>
    public void Tick(double now)
    {
        _far.Tick(now);
        if (_watching.Count == 0)
            return;
        _scratch.Clear();
        // The keys are copied because the loop may remove watches or overwrite them.
        _scratch.AddRange(_watching.Keys);
        foreach ((int, int, int) key in _scratch)
        {
            (NpcDoorLeaf leaf, bool open, double until) = _watching[key];
            bool now_open = leaf.IsOpenIn(_world);
            if (now_open != open)
            {
                _sound?.Invoke(leaf, now_open);
                _watching[key] = (leaf, now_open, until);
            }
            // A watch runs past its end for as long as some ask still names that door.
            if (now > until && !_asks.Values.Any(a =>
            {
                var (x, y, z) = a.Leaf.Key;
                return x == key.Item1 && y == key.Item2 && z == key.Item3;
            }))
                _watching.Remove(key);
        }
    }

    /// <summary>The wire id for a walker, minted once and kept until it is forgotten.</summary>
    private ushort IdOf(object walker)
    {
        if (_ids.TryGetValue(walker, out ushort id))
            return id;
        do
        {
            // The ushort counter wraps after 65535 and skips any id still in use, so every live
            // walker keeps a distinct id.
            id = ++_next;
        } while (_ids.ContainsValue(id));
        _ids[walker] = id;
        return id;
    }

    /// <summary>Starts a watch on the door, or pushes an existing one's end out.</summary>
    private void Watch(NpcDoorLeaf leaf, bool open, double now)
    {
        if (_watching.TryGetValue(leaf.Key, out var watch))
        {
            // An existing watch keeps its recorded open state and only has its end extended, so a
            // flip that happens between touches is still heard by Tick.
            _watching[leaf.Key] = (watch.Leaf, watch.Open, now + WatchAfter);
            return;
        }
        _watching[leaf.Key] = (leaf, open, now + WatchAfter);
    }

    private sealed class Ask(NpcDoorLeaf leaf, ushort walker)
    {
        public NpcDoorLeaf Leaf { get; } = leaf;
        public ushort Walker { get; } = walker;
        public bool Sent;
        public bool SentWant;
        public double SentAt;
    }

    private readonly Dictionary<(object Walker, (int X, int Y, int Z) Key), Ask> _asks = new();
    private readonly Dictionary<(int X, int Y, int Z), (NpcDoorLeaf Leaf, bool Open, double Until)>
        _watching = new();
    private readonly Dictionary<object, ushort> _ids = new();
    private readonly List<(int X, int Y, int Z)> _scratch = [];
    private ushort _next;
}
