using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using LiteNetLib.Utils;

namespace Belnozo.Core;

/// <summary>
/// The party this machine is hosting: one stand-in body per present member in this world, mob strikes
/// on those bodies told out, member blows applied to the mobs here, and the ordinary mobs streamed out
/// (announce, gone, poses).
/// </summary>
internal sealed class HostedParty
{
    public const float PoseEvery = 1f / 15f;
    public const float HostPoseEvery = 0.1f;
    public const float RefreshEvery = 0.5f;
    public const int PosesPerMessage = 10;
    public const int StrikeQueueMax = 64;

    private readonly Func<EntityManager?> _entities;
    private readonly Func<Player> _captain;
    private readonly Func<ItemDatabase?> _items;
    private readonly Func<int, Vector3?> _feet;
    private readonly Action<GqHostMobs> _sendMobs;
    private readonly Action<ushort, RemotePose> _sendPose;
    private readonly Action<GqHostStrike> _sendStrike;

    private float _poseIn;
    private float _hostPoseIn;
    private float _clock;
    private ushort _seq;
    private bool _streaming;

    private readonly Dictionary<Mob, int> _ids = new();
    private readonly Dictionary<int, Mob> _byId = new();
    private readonly Dictionary<int, (byte[] Bytes, float At)> _told = new();
    private readonly Dictionary<int, Player> _stand = new();
    private readonly List<Player> _party = [];
    private readonly List<GqHostStrike> _strikes = new();
    private readonly NetDataWriter _w = new();
    private int _next = 1;

    public HostedParty(Func<EntityManager?> entities, Func<Player> captain, Func<ItemDatabase?> items,
        Func<int, Vector3?> feet, Action<GqHostMobs> sendMobs, Action<ushort, RemotePose> sendPose,
        Action<GqHostStrike> sendStrike)
    {
        _entities = entities; _captain = captain; _items = items; _feet = feet;
        _sendMobs = sendMobs; _sendPose = sendPose; _sendStrike = sendStrike;
    }

    /// <summary>Mobs announced to anyone, ever (diagnostics).</summary>
    public int Announced { get; private set; }
    public int PosesSent { get; private set; }
    /// <summary>Host strikes sent so far.</summary>
    public int StrikesTold { get; private set; }
    /// <summary>Member blows this host applied (diagnostics).</summary>
    public int BlowsTaken { get; private set; }
    /// <summary>Falls this host announced (diagnostics).</summary>
    public int FallsTold { get; private set; }

    /// The live stand-ins (diagnostics).
    public IReadOnlyCollection<int> StandIns => _stand.Keys;

    /// <summary>One member's stand-in body on this host, or null.</summary>
    public Player? StandIn(int netId) => _stand.GetValueOrDefault(netId);

    /// The id this machine announced a mob under (diagnostics). 0 = none.
    public int NumberOf(Mob mob) => _ids.GetValueOrDefault(mob);

    /// Ticked where the local player would steer and animate.
    public void Tick(float dt, bool streaming, IReadOnlyList<GqPerson> present, Queue<GqHostBlow> blows)
    {
        _streaming = streaming;
        if (!streaming)
        {
            if (_ids.Count > 0 || _stand.Count > 0) Reset();
            return;
        }
        _clock += dt;
        // Bodies must exist before blows and streaming, so mob strikes this tick can land on
        // members who just arrived.
        Stand(present);
        TakeBlows(blows);
        Stream(dt);
        Flush();
    }

    /// <summary>Keep one body in my world per present member, and tell the world who is in the party.</summary>
    private void Stand(IReadOnlyList<GqPerson> present)
    {
        var captain = _captain();
        // Copied to a list because removing from a dictionary while enumerating its keys would
        // throw.
        foreach (var id in _stand.Keys.ToList())
            if (!present.Any(p => p.NetId == id)) _stand.Remove(id);
        foreach (var person in present)
        {
            if (!_stand.ContainsKey(person.NetId))
            {
                var id = person.NetId;
                var body = new Player
                {
                    Stand = new Player.StandIn((amount, knockback, source, ranged) =>
                        Struck(id, amount, knockback, source, ranged))
                };
                // A member with no known feet keeps the body wherever Player starts it until _feet
                // returns a position.
                if (_feet(id) is { } f) body.TeleportTo(f);
                _stand[id] = body;
            }
        }
        foreach (var (id, puppet) in _stand)
            if (_feet(id) is { } feet) puppet.TeleportTo(feet);

        _party.Clear();
        _party.Add(captain);
        _party.AddRange(_stand.Values);
        // The captain always leads the list; with no members the world gets null rather than a
        // list of one.
        _entities()!.SetHostedParty(_stand.Count == 0 ? null : _party);
    }

    /// <summary>A mob's strike that reached a stand-in, queued to be told out.</summary>
    private void Struck(int member, float amount, Vector3 knockback, ICombatTarget? source, bool ranged)
    {
        if (source is not Mob mob) return;
        // Strikes from mobs never announced are dropped, since members could not match the id;
        // past StrikeQueueMax per tick, further strikes are lost.
        if (!_ids.TryGetValue(mob, out var id) || !float.IsFinite(amount) || amount <= 0 || _strikes.Count >= StrikeQueueMax) return;
        _strikes.Add(new GqHostStrike
        {
            Mob = id,
            Member = member,
            Amount = amount,
            Knockback = float.IsFinite(knockback.X + knockback.Y + knockback.Z) ? knockback : Vector3.Zero,
            Ranged = ranged
        });
    }

    /// <summary>Tell everyone about the strikes landed this tick.</summary>
    private void Flush()
    {
        foreach (var s in _strikes) { _sendStrike(s); StrikesTold++; }
        _strikes.Clear();
    }

    /// <summary>Member blows on the mobs here, applied as if the captain struck them.</summary>
    private void TakeBlows(Queue<GqHostBlow> blows)
    {
        var captain = _captain();
        while (blows.TryDequeue(out var b))
        {
            // Blows naming an unknown, retired or dead mob are discarded; non-finite or
            // non-positive amounts are dequeued but not applied or counted.
            if (!_byId.TryGetValue(b.Mob, out var mob) || !mob.IsAlive) continue;
            if (float.IsFinite(b.Amount) && b.Amount > 0)
            {
                mob.ApplyDamage(b.Amount,
                    float.IsFinite(b.Knockback.X + b.Knockback.Y + b.Knockback.Z) ? b.Knockback : Vector3.Zero,
                    captain);
                BlowsTaken++;
            }
        }
    }

    /// <summary>Send the captain's pose, then stream the nearest mobs: gone, announced, and poses that
    /// changed or are due for a refresh.</summary>
    private void Stream(float dt)
    {
        var captain = _captain();
        _hostPoseIn -= dt;
        // Advances _seq on every captain pose; as a ushort it wraps from 65535 to 0.
        if (_hostPoseIn <= 0) { _hostPoseIn = HostPoseEvery; _sendPose(++_seq, PoseBuilders.PoseOf(captain, 0)); }
        _poseIn -= dt;
        bool refresh = _poseIn <= 0;
        if (refresh) _poseIn = PoseEvery;

        var want = new List<Mob>();
        foreach (var mob in _entities()!.Mobs)
        {
            if (!mob.IsAlive || mob.IsPuppet) continue;
            if (!mob.Unseen || mob.StreamUnseen) want.Add(mob);
        }
        // Only the 48 mobs nearest the captain are streamed; anything beyond drops out of the
        // window and is reported gone below.
        if (want.Count > 48)
        {
            want.Sort((a, b) => Vector3.DistanceSquared(a.Position, captain.Position)
                .CompareTo(Vector3.DistanceSquared(b.Position, captain.Position)));
            want.RemoveRange(48, want.Count - 48);
        }

        // Diff the window's membership once (one GqMobsGone for everything that died or left).
        var gone = new List<(int, bool)>();
        var keep = new HashSet<Mob>(want);
        foreach (var (mob, id) in _ids.ToList())
        {
            if (keep.Contains(mob)) continue;
            _ids.Remove(mob);
            _byId.Remove(id);
            _told.Remove(id);
            // The flag tells members whether the mob died or merely left the window.
            gone.Add((id, !mob.IsAlive));
        }
        if (gone.Count > 0) _sendMobs(new GqHostMobs { Kind = GqMobsKind.Gone, Gone = gone });

        var appeared = new List<MobAppeared>();
        foreach (var mob in want)
        {
            if (_ids.ContainsKey(mob)) continue;
            // Ids are never reused while streaming, so a mob that leaves and returns is announced
            // again under a new id.
            var id = _next++;
            _ids[mob] = id;
            _byId[id] = mob;
            appeared.Add(PoseBuilders.AppearedOf(mob, id, _items()));
            Announced++;
        }
        // Batches of PosesPerMessage: 23 new mobs go out as messages of 10, 10 and 3.
        for (int i = 0; i < appeared.Count; i += PosesPerMessage)
            _sendMobs(new GqHostMobs { Kind = GqMobsKind.Announce, Announced = appeared.GetRange(i,
                Math.Min(PosesPerMessage, appeared.Count - i)) });

        // New arrivals force a pose pass so their first pose goes out with the announcement rather
        // than waiting for the timer.
        if (!refresh && appeared.Count == 0) return;

        var poses = new List<MobPose>();
        foreach (var mob in want)
        {
            var id = _ids[mob];
            var pose = mob.NetPose();
            pose.NetId = id;
            // The pose is compared by its written bytes; a pose is sent if new, changed, or last
            // sent RefreshEvery or more ago.
            _w.Reset();
            pose.Write(_w);
            var bytes = _w.CopyData();
            if (!_told.TryGetValue(id, out var told)
                || !told.Bytes.AsSpan().SequenceEqual(bytes)
                || !(_clock - told.At < RefreshEvery))
            {
                // CopyData gives its own array, so the stored bytes survive the next Reset of the
                // shared writer.
                _told[id] = (bytes, _clock);
                poses.Add(pose);
            }
        }
        for (int i = 0; i < poses.Count; i += PosesPerMessage)
        {
            _sendMobs(new GqHostMobs { Kind = GqMobsKind.Poses, Poses = poses.GetRange(i,
                Math.Min(PosesPerMessage, poses.Count - i)) });
            PosesSent += Math.Min(PosesPerMessage, poses.Count - i);
        }
    }

    /// <summary>Announce a fall at the given feet and facing while streaming.</summary>
    /// <returns>True when the fall was sent.</returns>
    public bool Fell(Vector3 feet, float facing)
    {
        if (!_streaming || !float.IsFinite(facing)
            || !float.IsFinite(feet.X) || !float.IsFinite(feet.Y) || !float.IsFinite(feet.Z)) return false;
        _sendMobs(new GqHostMobs { Kind = GqMobsKind.Fell, Feet = feet, Facing = facing });
        FallsTold++;
        return true;
    }

    public void Reset()
    {
        _entities()?.SetHostedParty(null);
        _stand.Clear();
        _party.Clear();
        _ids.Clear();
        _byId.Clear();
        _told.Clear();
        _strikes.Clear();
        _next = 1;
        // Zeroed timers make the first streaming tick send the captain's pose and a full pose pass
        // at once.
        _poseIn = 0f;
        _hostPoseIn = 0f;
        _streaming = false;
    }
}
