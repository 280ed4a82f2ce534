using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Numerics;

using LiteNetLib.Utils;
using Belnozo.Items;
using Belnozo.Entities;

namespace Belnozo.Online;

/// <summary>
/// The memory of every creature this client has been shown – and the interpolation the client runs
/// instead of the server's AI.
///
/// THE WIRE, FOR A CREATURE
///
///   <c>MobAppeared</c> when it comes to this client's attention – its appearance record and
///     the pose it arrived in. <c>MobGone</c> when it vanishes, with <c>Died</c> separating a
///     death from one that was simply taken out of sight.
///   Then the pose stream: the <c>MobSnapshot</c> of everything watched, <c>MobsCleared</c> to forget
///     them all, and <c>DropAppeared</c> and <c>DropGone</c> for items lying in the world.
///
/// THE INTERPOLATION
///
///   A puppet sits 0.1s BEHIND the newest pose it holds and is walked between the two that straddle the
///     target moment. Between them the fields that are really a pose blend smoothly – position,
///     stride phase, the aim, the swing timers.
///   The discrete stages DO NOT blend: the attack state, a blow that changed, the clip being played.
///     They flip from the older pose to the newer one at the midpoint, because a frame partway between
///     "windup" and the nothing a blend would give is a hitbox that swings backwards.
/// </summary>
public sealed class RemoteMobs
{
    /// <summary>
    /// How far behind the newest snapshot a puppet is shown, in seconds.
    /// </summary>
    public const float InterpolationDelay = 0.1f;

    /// <summary>
    /// How many poses are kept per creature. The delay needs two; a few more cover a stall.
    /// </summary>
    private const int KeptSamples = 8;

    /// <summary>
    /// How long a pose that arrived before its appearance is kept waiting for one. A creature the server
    /// streamed outside this client's cull is never announced at all – holding its poses any longer than
    /// this leaks memory.
    /// </summary>
    private const double OrphanSeconds = 2.0;

    private EntityManager _stood;

    private readonly Dictionary<int, List<(double At, MobPose Pose)>> _samples = new();
    private readonly Dictionary<int, (double At, MobPose Pose)> _orphans = new();
    private readonly Dictionary<int, Standing> _standing = new();
    private readonly Queue<Event> _events = new();
    private readonly HashSet<int> _unreadable = new();
    private readonly Dictionary<int, DropAppears> _dropsStanding = new();

    /// <summary>How many creatures this client has been told of, in all.</summary>
    public int Announced { get; private set; }

    /// <summary>Poses received, and poses that arrived before the appearance they belong to.</summary>
    public long PosesTaken { get; private set; }
    public int PosesBeforeAppearance { get; private set; }
    public int Unbuildable { get; private set; }

    /// <summary>How many puppets are standing right now.</summary>
    public int Count => _standing.Count;

    /// <summary>
    /// Relies on the mob and drop messages being numbered in one unbroken range from MobAppeared to
    /// DropGone.
    /// </summary>
    public static bool Handles(Msg msg) => msg is >= MobMsg.Appeared and <= MobMsg.DropGone;

    /// <summary>Reads one mob message and queues what it announces. Nothing touches a manager here.</summary>
    public void Receive(Msg msg, NetDataReader r, double clock)
    {
        switch (msg)
        {
            case MobMsg.Appeared:
                var appeared = MobAppeared.Read(r);
                var held = new List<(double At, MobPose Pose)>();
                // A pose that arrived ahead of this announcement becomes the first sample, unless
                // it is older than OrphanSeconds. Its orphan entry is removed either way.
                if (_orphans.Remove(appeared.NetId, out var orphan) && clock - orphan.At <= OrphanSeconds) held.Add(orphan);
                // The sample list is always replaced, so a creature announced again starts its
                // interpolation from scratch instead of blending from its old poses.
                _samples[appeared.NetId] = held;
                _events.Enqueue(new Appear(appeared));
                Announced++;
                break;

            case MobMsg.Gone:
                var (id, died) = MobMessages.ReadGone(r);
                // The poses are dropped as soon as the message is read. The puppet stays standing
                // until Sync dequeues the Gone, and Pose skips it because it has no samples.
                _samples.Remove(id);
                _events.Enqueue(new Gone(id, died));
                break;

            case MobMsg.Snapshot:
                foreach (var pose in MobMessages.ReadSnapshot(r).Poses)
                {
                    PosesTaken++;
                    if (!_samples.TryGetValue(pose.NetId, out var samples))
                    {
                        // A snapshot can outrun the spawn on a fast link, or the creature was never
                        // visible. Hold it briefly rather than build it from a guess at its species.
                        PosesBeforeAppearance++;
                        // Only the newest early pose per creature is kept; a later snapshot
                        // overwrites the previous orphan.
                        _orphans[pose.NetId] = (clock, pose);
                        continue;
                    }

                    samples.Add((clock, pose));
                    // Oldest first: the list stays ordered by arrival, which Bracket relies on,
                    // and holds at most KeptSamples entries.
                    if (samples.Count > KeptSamples) samples.RemoveAt(0);
                }
                break;

            case MobMsg.Cleared:
                // Pending events stay queued. An Appear queued before the clear still builds in
                // Sync, and then waits with no samples until a new one arrives.
                _samples.Clear();
                _orphans.Clear();
                _events.Enqueue(new Cleared());
                break;

            case MobMsg.DropAppeared:
                var dropped = MobMessages.ReadDropAppeared(r);
                _events.Enqueue(new DropAppears(dropped.NetId, dropped.At, dropped.Age, dropped.PackedItem));
                break;

            case MobMsg.DropGone:
                var (dropId, taken) = MobMessages.ReadDropGone(r);
                _events.Enqueue(new DropGoes(dropId, taken));
                break;
        }
    }

    /// <summary>
    /// Applies the queued appearances and departures, then poses every puppet for this frame.
    ///
    /// When the active entity manager has changed since the last call, every puppet and drop that was
    /// standing is built again in the new manager: crossing between worlds must not lose the creatures
    /// already announced.
    /// </summary>
    public void Sync(EntityManager entities, MobDatabase designs, ItemDatabase items, double clock)
    {
        if (!ReferenceEquals(_stood, entities))
        {
            // On the very first call (_stood null) nothing has been built yet, so there is nothing
            // to carry across.
            var held = _stood != null && (_standing.Count > 0 || _dropsStanding.Count > 0);
            _stood = entities;
            if (held)
            {
                // Build edits _standing, so the announcements are copied out before the dictionary
                // is cleared and rebuilt.
                var rebuild = _standing.Values.Select(standing => standing.Announced).ToList();
                // The old puppets are not removed from the previous manager; only this client's
                // record of them is reset.
                _standing.Clear();
                foreach (var mob in rebuild)
                    Build(entities, designs, items, mob);

                foreach (var drop in _dropsStanding.Values)
                {
                    var raised = MobMessages.UnpackItem(drop.Packed);
                    if (raised != null)
                        entities.AddPuppetDrop(drop.NetId, raised, drop.At, drop.Age);
                }
            }
        }

        // Events apply in arrival order, so an appear followed by a gone for the same id ends with
        // nothing standing.
        while (_events.Count > 0)
            switch (_events.Dequeue())
            {
                case Appear a:
                    Build(entities, designs, items, a.Mob);
                    break;

                case Gone g:
                    // A creature that was never built (unreadable, or already gone) has no entry,
                    // and the manager is not touched.
                    if (_standing.Remove(g.NetId, out var departed))
                        entities.RemovePuppet(departed.Mob, g.Died);
                    break;

                case Cleared:
                    entities.ClearPuppets();
                    _standing.Clear();
                    _dropsStanding.Clear();
                    break;

                case DropAppears drop:
                    var raised = MobMessages.UnpackItem(drop.Packed);
                    // A drop whose item cannot be unpacked is neither added nor remembered, so it
                    // is also skipped when rebuilding into a new manager.
                    if (raised != null)
                    {
                        entities.AddPuppetDrop(drop.NetId, raised, drop.At, drop.Age);
                        _dropsStanding[drop.NetId] = drop;
                    }
                    break;

                case DropGoes gone:
                    entities.RemovePuppetDrop(gone.NetId);
                    _dropsStanding.Remove(gone.NetId);
                    break;
            }

        // Posing runs after the events, so a puppet built this frame can take its first pose in
        // the same call.
        Pose(clock);
    }

    /// <summary>Drops every puppet and the memory of every creature, for a world there is no line into.</summary>
    public void Clear(EntityManager entities = null)
    {
        // Without a manager only the local memory is reset; the puppets already in some manager
        // are left where they are.
        entities?.ClearPuppets();
        _standing.Clear();
        _dropsStanding.Clear();
        _samples.Clear();
        _orphans.Clear();
        _events.Clear();
    }

    private void Build(EntityManager entities, MobDatabase designs, ItemDatabase items, MobAppeared a)
    {
        // A creature announced twice is rebuilt rather than duplicated.
        if (_standing.Remove(a.NetId, out var existing)) entities.RemovePuppet(existing.Mob, false);

        var mob = MakePuppet(designs, items, a);
        if (mob == null)
        {
            // Its samples are dropped: the poses the server keeps streaming for it are then held as
            // orphans and pruned. Said once per creature.
            if (_unreadable.Add(a.NetId))
                Console.WriteLine(
                    $"Online: a creature '{a.Design}' ({(MobSpecies)a.Species}) is not one this game has; it is not drawn.");
            Unbuildable++;
            _samples.Remove(a.NetId);
            return;
        }

        _standing[a.NetId] = new Standing(mob, a);
        entities.AddPuppet(mob);
    }

    /// <summary>
    /// The creature the wire described, ready to be posed: a puppet with no AI of its own, one
    /// <see cref="Mob.ApplyNet"/> away from acting like one. Its kind is the named design at the size the
    /// wire gives, its outfit and off hand are decoded from the appearance, and its health is set last.
    ///
    /// <para>Null when the design is one this game cannot read – no design to build it from at all.</para>
    /// </summary>
    public static Mob MakePuppet(MobDatabase designs, ItemDatabase items, MobAppeared a)
    {
        var kind = KindOf(designs, a);
        if (kind == null) return null;

        // Seeded by the net id, so the same creature is built the same way each time it is
        // rebuilt, for example after a change of manager.
        var rng = new Random(a.NetId);
        // A tier of zero or below from the wire is raised to 1.
        var mob = new Mob(kind, a.Feet, tier: Math.Max(1, a.Tier), rng) { NetId = a.NetId, IsPuppet = true };
        mob.Ally = (a.Flags & MobFlags.Ally) != 0;
        mob.Summoned = (a.Flags & MobFlags.Summoned) != 0;
        // The puppet starts hidden so it is never drawn at its spawn pose before the stream has
        // placed it.
        mob.Unseen = true;
        // The streamed hidden state is HELD, not applied: the puppet stays unseen until its first pose
        // has landed, and only then takes the state the stream gives it.
        mob.StreamUnseen = (a.Flags & MobFlags.Unseen) != 0;
        mob.IsBoss = (a.Flags & MobFlags.Boss) != 0;
        mob.Settles = (a.Flags & MobFlags.Settles) != 0;
        mob.Spared = (a.Flags & MobFlags.Spared) != 0;
        mob.Defends = (a.Flags & MobFlags.Defends) != 0;
        mob.Seated = (a.Flags & MobFlags.Seated) != 0;
        mob.FolkLook = a.FolkLook ?? "";
        mob.Facing = a.Facing;

        if (a.Outfit.Length > 0)
        {
            var outfit = new Equipment();
            foreach (var packed in a.Outfit)
            {
                var piece = MobOutfit.Decode(packed, items);
                if (piece != null) outfit.Equip(piece);
            }
            mob.Outfit = outfit;
        }

        // A piece that cannot be decoded may leave the off hand null; outfit pieces that cannot be
        // decoded are simply skipped.
        if (a.OffHand is { } off) mob.OffHand = MobOutfit.Decode(off, items);
        // Health last, once the rest of the puppet is in place.
        mob.ApplyNetHealth(a.Health, a.MaxHealth);
        return mob;
    }

    /// <summary>
    /// The creature the wire named, by its own measurements – <c>null</c> when this game has no type
    /// by that name, or by that species where the stream names none. The wire's name and sizes override
    /// the design's: a resized spawn differs from its type.
    /// </summary>
    internal static MobKind KindOf(MobDatabase designs, MobAppeared a)
    {
        var base_ = a.Design.Length > 0 ? EntityManager.ResolveNamed(designs, a.Design) : null;
        // Falls back to the first type of that species when the name is empty or not one this game
        // can resolve.
        base_ ??= MobKind.All.FirstOrDefault(k => (int)k.Species == a.Species);
        if (base_ == null) return null;

        // Sizes at or below 0.01 m are treated as not given, and the type's own size is used
        // instead.
        var height = a.HeightMetres > 0.01f ? a.HeightMetres : base_.HeightMetres;
        var kind = base_ with
        {
            Name = a.Name.Length > 0 ? a.Name : base_.Name,
            HeightMetres = height,
            WidthMetres = a.WidthMetres > 0.01f ? a.WidthMetres : base_.WidthMetres,
        };
        // The body plan scales by the height ratio only; for example a type 2 m tall spawned at 3
        // m gets a plan at 1.5 times its scale. A type with no height keeps its plan as it is.
        if (base_.Serpent is { } plan && base_.HeightMetres > 0.01f)
            kind = kind with { Serpent = SizedPlan(plan, height / base_.HeightMetres), AttackRangeMetres = base_.AttackRangeMetres * height / base_.HeightMetres };
        return kind;
    }

    /// <summary>
    /// A copy of the type's body plan, its scale multiplied by the given ratio.
    /// </summary>
    internal static SerpentPlan SizedPlan(SerpentPlan plan, float ratio)
    {
        // The plan is cloned so that resizing one spawn never rescales the shared type's plan.
        var sized = plan.Clone();
        sized.Scale = plan.Scale * ratio;
        return sized;
    }

    private void Pose(double clock)
    {
        // Every puppet is shown at the same moment, InterpolationDelay behind this frame's clock.
        var at = clock - InterpolationDelay;

        // Pose records held for a creature that was never announced – seen but out of this client's cull –
        // are cut off here so they cannot accumulate across the session.
        if (_orphans.Count > 0)
            foreach (var id in _orphans.Where(o => clock - o.Value.At > OrphanSeconds).Select(o => o.Key).ToList())
                _orphans.Remove(id);

        foreach (var (id, standing) in _standing)
        {
            // A puppet with no pose yet keeps its spawn state and stays unseen.
            if (!_samples.TryGetValue(id, out var samples) || samples.Count == 0) continue;

            var (earlier, later, blend) = Bracket(samples, at);
            var pose = Blend(earlier, later, blend);
            standing.Mob.ApplyNet(pose);
            if (!standing.Posed)
            {
                // Until the first pose the puppet stays unseen. Once there IS a state to show, it takes
                // the hidden state the stream gave it.
                standing.Posed = true;
                standing.Mob.Unseen = standing.Mob.StreamUnseen;
            }
        }
    }

    /// <summary>
    /// The two stored poses that straddle <paramref name="at"/>, and how far between them it falls.
    /// Clamped at both ends: a stall holds the last pose rather than extrapolating past where the
    /// creature has been seen to go.
    /// </summary>
    internal static (MobPose Earlier, MobPose Later, float Blend) Bracket(List<(double At, MobPose Pose)> samples,
        double at)
    {
        // A target older than every sample holds the oldest pose; this happens right after an
        // appearance, when a single fresh sample sits ahead of the target.
        if (at <= samples[0].At) return (samples[0].Pose, samples[0].Pose, 0);

        for (var i = 1; i < samples.Count; i++)
        {
            // Samples are in arrival order, so the first one at or after the target closes the
            // bracket and the one before it opens it.
            if (samples[i].At < at) continue;
            var (earlier, a) = samples[i - 1];
            var (later, b) = samples[i];
            var span = later - earlier;
            // Two poses stamped with the same clock give a zero span; the newer one is taken
            // whole. Example: poses at 1.00 and 1.05 with the target at 1.02 blend at 0.4.
            var blend = span > 0 ? (float)((at - earlier) / span) : 1f;
            return (a, b, Math.Clamp(blend, 0, 1));
        }

        // The target is newer than every sample, which is a stall: the newest pose is held.
        var last = samples[^1].Pose;
        return (last, last, 0);
    }

    /// <summary>
    /// The pose between two stored ones. The motion blends; the discrete stages flip at the midpoint,
    /// so a windup is never averaged with the recover it turns into.
    /// </summary>
    internal static MobPose Blend(MobPose a, MobPose b, float t)
    {
        if (t <= 0) return a;
        if (t >= 1) return b;

        // The discrete fields come from the older pose below the midpoint and from the newer one
        // from it on; every blended field below then overwrites its copy.
        var p = t < 0.5f ? a : b;
        p.Feet = Vector3.Lerp(a.Feet, b.Feet, t);
        p.Facing = Turn(a.Facing, b.Facing, t);
        p.WalkPhase = Turn(a.WalkPhase, b.WalkPhase, t);
        p.WalkIntensity = Lerp(a.WalkIntensity, b.WalkIntensity, t);
        p.Sidestep = Lerp(a.Sidestep, b.Sidestep, t);
        p.SprintBlend = Lerp(a.SprintBlend, b.SprintBlend, t);
        p.AimPitch = Lerp(a.AimPitch, b.AimPitch, t);
        p.AimBlend = Lerp(a.AimBlend, b.AimBlend, t);
        p.FireRecoil = Lerp(a.FireRecoil, b.FireRecoil, t);
        p.OffFireRecoil = Lerp(a.OffFireRecoil, b.OffFireRecoil, t);
        p.Stance = Lerp(a.Stance, b.Stance, t);
        p.HitFlash = Lerp(a.HitFlash, b.HitFlash, t);
        p.Air = Lerp(a.Air, b.Air, t);
        // Deliberately NOT blended: the health is always the newer pose's.
        p.Health = b.Health;

        // Timers only blend while both poses are in the same state and the same blow. Across a
        // change, averaging a finished recover with a fresh windup would drive the swing
        // backwards.
        if (a.State == b.State && a.SwingBlow == b.SwingBlow && a.SwingSet == b.SwingSet)
        {
            p.Windup = Lerp(a.Windup, b.Windup, t);
            p.Recover = Lerp(a.Recover, b.Recover, t);
            p.ThrowProgress = Lerp(a.ThrowProgress, b.ThrowProgress, t);
            p.Reload = Lerp(a.Reload, b.Reload, t);
        }
        else
        {
            p.Windup = b.Windup;
            p.Recover = b.Recover;
            p.ThrowProgress = b.ThrowProgress;
            p.Reload = b.Reload;
        }

        // A clip plays forward, so blending its clock only means one thing while it is the same clip.
        if (a.Clip == b.Clip) p.ClipTime = Lerp(a.ClipTime, b.ClipTime, t);

        // Like the swing timers above, the lead only blends WITHIN one blow, while both poses are leading;
        // otherwise the fraction comes with the pose that won the blend.
        if ((a.Flags & MobPoseFlags.Leading) != 0 && (b.Flags & MobPoseFlags.Leading) != 0 &&
            a.LastBlow == b.LastBlow && a.LastSet == b.LastSet)
            p.LeadFraction = Lerp(a.LeadFraction, b.LeadFraction, t);
        return p;
    }

    private static float Lerp(float a, float b, float t) => a + (b - a) * t;

    /// <summary>
    /// An angle turned TOWARD another the short way round: 30° apart is 30°, however the two angles
    /// happen to be written.
    /// </summary>
    private static float Turn(float a, float b, float t)
    {
        // IEEERemainder brings the difference into [-π, π]. Example: from 350° to 10° the raw
        // difference is -340°, which becomes +20°, so the turn goes forward through 0° instead of
        // back round.
        var shortest = MathF.IEEERemainder(b - a, MathF.PI * 2);
        return a + shortest * t;
    }

    /// <summary>A creature this client knows by id: what was shown of it and the state the puppet is in.</summary>
    private sealed class Standing
    {
        public readonly Mob Mob;
        public readonly MobAppeared Announced;
        public bool Posed;

        public Standing(Mob mob, MobAppeared announced)
        {
            Mob = mob;
            Announced = announced;
        }
    }

    /// <summary>
    /// Work queued by Receive and applied in order by Sync, so the managers are only touched from
    /// Sync.
    /// </summary>
    private abstract record Event;
    private sealed record Appear(MobAppeared Mob) : Event;
    private sealed record Gone(int NetId, bool Died) : Event;
    private sealed record Cleared : Event;
    private sealed record DropAppears(int NetId, Vector3 At, float Age, byte[] Packed) : Event;
    private sealed record DropGoes(int NetId, bool Taken) : Event;
}
