using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Numerics;
using Belnozo.Core;
using Belnozo.Core.Intro;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// Owns every live mob, dropped item and thrown spear in the world.
/// </summary>
public sealed partial class EntityManager
{
    /// <summary>
    /// One simulated frame for a hosted world: sweeps recalled barrels, ticks
    /// floating text, particles, marks and scars, and, while anyone is present,
    /// projectiles and spears. No spawning and no animation.
    /// </summary>
    public void TickHosted(float dt, IReadOnlyList<Player> members)
    {
        _party = members;
        // A barrel whose captain left for good is picked up; seen before any
        // strike so the frame that removes it lands nothing
        SweepPutDown();
        // Each captain receives for themselves, whatever this process is steering
        TickTexts(dt);
        // Particles and hit marks animate regardless of players, so do it
        // even when nobody is left to share the world
        TickParticles(dt);
        TickMarks(dt);
        TickScars(dt);
        // Projectiles and spears need a member to tick against, so an empty world stops here.
        if (members.Count == 0)
        {
            return;
        }

        // Projectiles and spears are ticked against the first member
        TickProjectiles(dt, members[0]);
        TickSpears(dt, members[0]);
    }

    /// <summary>Puts an item down on the ground beside its owner, theirs alone once a short wait is over.</summary>
    public void DropLooseFor(Player owner, ItemDefinition item)
    {
        _drops.Add(new DroppedItem
        {
            Item = item,
            Position = GroundSpotFor(owner, item),
            Age = -3f,
            Owner = owner,
            PutDownBy = owner,
        });
    }

    /// <summary>Drops an item for <paramref name="owner"/> just above <paramref name="at"/>.</summary>
    public void DropForAt(Player owner, ItemDefinition item, Vector3 at)
    {
        _drops.Add(new DroppedItem
        {
            Item = item,
            Position = at + new Vector3(0f, 0.4f, 0f),
            Age = -0.8f,
            Owner = owner,
        });
    }

    /// <summary>The players this world is currently simulated with.</summary>
    public IReadOnlyList<Player> Party => _party;

    /// <summary>Whether mobs and drops are handed net ids as they enter the world.</summary>
    public bool AssignNetIds { get; set; }

    /// <summary>Where the mob net ids continue counting from.</summary>
    public int NetIdBase
    {
        set => _lastNetId = value;
    }

    /// <summary>The last mob net id handed out.</summary>
    public int LastNetId => _lastNetId;

    /// <summary>A player's state changed (a pickup, a banked kill).</summary>
    public event Action<Player>? PlayerChanged;

    /// <summary>A fight found no one to land it on, and the newest barrel made way.</summary>
    public event Action<Player>? BagFull;

    /// <summary>How far from every player a mob may wander before it is retired, in metres.</summary>
    public static float DespawnMetres => 140f;

    /// <summary>Adds <paramref name="mob"/> to the world, with a net id where those are assigned and a voice for its sounds.</summary>
    private void Enrol(Mob mob)
    {
        if (AssignNetIds && mob.NetId == 0)
        {
            // Pre-increment: ids start at NetIdBase plus one, and zero stays the meaning of no id
            // yet.
            mob.NetId = ++_lastNetId;
        }

        // One shared delegate, built on first use, serves every mob; the null last argument goes
        // on to FxSound.
        mob.Sounded = _mobSound ??= (name, at, volume, spread) => FxSound(name, at, volume, spread, null);
        _mobs.Add(mob);
    }

    /// <summary>Whether resolved mob kinds are kept rather than resolved on every request.</summary>
    public bool CacheKinds { get; set; }

    /// <summary>Resolves every mob kind of every biome ahead of time; returns how many were asked for.</summary>
    public int WarmKinds()
    {
        int warmed = 0;
        foreach (Biome biome in Enum.GetValues<Biome>())
        {
            foreach (string id in BiomeRules.Mobs(biome))
            {
                NamedKind(id);
                // Counts requests, not distinct kinds; ids repeated across biomes are counted each
                // time.
                warmed++;
            }

            foreach (MobKind kind in MobKind.ForBiome(biome))
            {
                DesignedKind(kind);
                warmed++;
            }
        }

        return warmed;
    }

    private MobKind NamedKind(string id)
    {
        if (!CacheKinds)
        {
            return this.ResolveNamed(id);
        }

        if (!_namedKinds.TryGetValue(id, out MobKind? kind))
        {
            // Stored by the requested id, so two ids resolving to the same kind are cached twice.
            _namedKinds[id] = kind = this.ResolveNamed(id);
        }

        return kind;
    }

    private MobKind DesignedKind(MobKind builtIn)
    {
        if (!CacheKinds)
        {
            return this.Designed(builtIn);
        }

        // Keyed by species, so built-in kinds sharing a species share one designed result.
        if (!_designedKinds.TryGetValue(builtIn.Species, out MobKind? kind))
        {
            _designedKinds[builtIn.Species] = kind = this.Designed(builtIn);
        }

        return kind;
    }

    /// <summary>
    /// One frame of the world for a whole party: spawning around every member,
    /// mobs and animations against the first, drops for everyone, and the
    /// timing of each slice noted for the profile.
    /// </summary>
    internal void UpdateMany(float dt, IReadOnlyList<Player> players)
    {
        _party = players;

        // A captain who just left for good may have left put-down barrels,
        // and a barrel has to be there before this frame can land a hit
        SweepPutDown();

        // Floating text belongs to the player it is for, so every hosted
        // player gets their own clock here
        TickTexts(dt);

        // Dancing is a whole-world clock, so it runs once up here rather than
        // inside the per-player simulation below
        _danceIn -= dt;
        // Once the countdown reaches zero it is reset to the full interval; any overshoot past
        // zero is dropped rather than carried over.
        _dancing = _danceIn <= 0f;
        if (_dancing)
        {
            _danceIn = DanceEvery;
        }

        // Nobody is in the world: only persistent mobs stay, and drops,
        // particles and marks keep ticking
        if (players.Count == 0)
        {
            // Backwards so RemoveAt does not skip the entry after each removed one.
            for (int i = _mobs.Count - 1; i >= 0; i--)
            {
                if (!_mobs[i].Persistent)
                {
                    _mobs.RemoveAt(i);
                }
            }

            // The empty player list means no unowned drop can be collected, and owned ones fail
            // the party check; only ages and expiry advance.
            TickDropsMany(dt, players);
            TickParticles(dt);
            TickMarks(dt);

            return;
        }

        // There is one world, so there is one mob list, and the party's first
        // member is the one it is simulated against. Target selection still
        // scans every member.
        Player player = players[0];

        // Milliseconds per slice, handed to the profile
        long frame = Stopwatch.GetTimestamp();
        // Each stamp closes one slice; the last slice runs from the third stamp up to the profile
        // call, so it covers every tick after animations.
        TickSpawningMany(dt, players);
        long phased = Stopwatch.GetTimestamp();
        TickMobs(dt, player);
        long second = Stopwatch.GetTimestamp();
        TickAnimations(dt, player);
        long third = Stopwatch.GetTimestamp();
        // After TickAnimations, so a thrown spear flies from the frame its
        // throw finished winding up
        TickProjectiles(dt, player);
        TickSpears(dt, player);
        TickDropsMany(dt, players);
        TickParticles(dt);
        TickMarks(dt);
        TickScars(dt);
        TickRings(dt, player);
        TickWails(dt);
        TickTethers(dt, player);
        TickChargeHooks(dt);
        // Each captain receives for themselves
        foreach (Player player2 in players) { SayWhatTheGuardDid(player2); }
        Profile.Note(
            Stopwatch.GetElapsedTime(frame, phased).TotalMilliseconds,
            Stopwatch.GetElapsedTime(phased, second).TotalMilliseconds,
            Stopwatch.GetElapsedTime(second, third).TotalMilliseconds,
            Stopwatch.GetElapsedTime(third).TotalMilliseconds);
    }

    private void TickSpawningMany(float dt, IReadOnlyList<Player> players)
    {
        _spawnTimer -= dt;
        if (_spawnTimer > 0f)
        {
            return;
        }
        // Reset before the suppression check, so a suppressed world still waits the full interval
        // after it is lifted.
        _spawnTimer = 0.75f;

        if (SuppressWildSpawns)
        {
            return;
        }

        // On the clock, not the frame's: past the budget the pass stops, and
        // the next one picks up with the captain after this one
        long started = Stopwatch.GetTimestamp();

        // Rotating the starting captain is what spreads the arrivals: a new
        // mob has to appear where someone will walk into it, and one fixed
        // origin fills the others' surroundings first
        int members = players.Count;
        for (int offset = 0; offset < members; offset++)
        {
            Player origin = players[(_spawnTurn + offset) % members];
            if (!origin.IsAlive || IsCalm(origin))
            {
                continue;
            }

            // Topped up towards the cap rather than one per pass, a bounded
            // number of attempts at a time; each spawn raises the count
            int near = WildNear(origin.Position);
            // At most six attempts per captain per pass, and none once 22 wild mobs are in range.
            // Example: with 19 near, three successful spawns end the loop at 22.
            for (int attempt = 0; attempt < 6 && near < 22; attempt++)
            {
                if (TrySpawnNear(origin, near))
                {
                    near++;
                }

                if (Stopwatch.GetElapsedTime(started).TotalMilliseconds > 3.0)
                {
                    // Resumes the next pass with the captain after the one the budget cut short;
                    // the later captains in this pass have had no attempts yet.
                    _spawnTurn = (_spawnTurn + offset + 1) % members;
                    return;
                }
            }
        }

        // A finished pass still rotates by one, so each captain takes a turn at going first.
        _spawnTurn = (_spawnTurn + 1) % members;
    }

    /// <summary>Whether any captain is close enough to have seen the spot.</summary>
    private bool InSightOfAnother(float x, float z)
    {
        // Squared once so the loop compares without square roots.
        float ringSquared = SpawnMinRange * SpawnMinRange;
        foreach (Player captain in _party)
        {
            if (!captain.IsAlive)
            {
                continue;
            }

            float dx = captain.Position.X - x;
            float dz = captain.Position.Z - z;
            if (dx * dx + dz * dz < ringSquared)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// How many wild spawns live within <see cref="DespawnRange"/> of <paramref name="at"/>:
    /// the population the spawn cap is kept against.
    /// </summary>
    public int WildNear(Vector3 at)
    {
        float reach = DespawnRange;
        int count = 0;
        foreach (Mob mob in _mobs)
        {
            if (mob.IsAlive && !mob.Persistent &&
                Vector3.DistanceSquared(mob.Position, at) <= reach * reach)
            {
                count++;
            }
        }

        return count;
    }

    /// <summary>
    /// Who <paramref name="mob"/> hunts: the nearest living captain it is not
    /// shielded from, or the nearest one at all when nobody is free.
    /// </summary>
    internal Player PreyFor(Mob mob)
    {
        // One enumeration: _party is the tick thread's list and may be swapped
        // between two reads of it
        IReadOnlyList<Player> party = _party;

        Player nearest = null!;
        Player nearestFree = null!;
        float best = float.MaxValue;
        float bestFree = float.MaxValue;
        foreach (Player player in party)
        {
            // Squared distances throughout; only their order matters here.
            float distance = Vector3.DistanceSquared(mob.Position, player.Position);
            if (distance < best)
            {
                best = distance;
                nearest = player;
            }

            // The free choice excludes the dead and the shielded, and is tracked separately so the
            // fallback above still has someone.
            if (player.IsAlive && distance < bestFree && !Shields(player, mob))
            {
                bestFree = distance;
                nearestFree = player;
            }
        }

        // Nobody is free (everyone dead, shielded or the party empty): the nearest at all is
        // returned even if dead or shielded. With an empty party this is null despite the non-null
        // type.
        if (nearestFree == null)
        {
            return nearest;
        }

        // An aggressive mob that is idle or chasing goes for the nearest
        // captain it can actually see, when several are within its aggro radius
        float reach = DespawnRange;
        if (mob.Kind.Aggressive && mob.State is MobState.Idle or MobState.Chase &&
            SeenOfTheParty(mob) is { } spotted)
        {
            return spotted;
        }

        // A peaceful mob answers whoever struck it, while they are in reach
        if (!mob.Kind.Aggressive && mob.LastAttacker is Player attacker &&
            attacker.IsAlive && InParty(attacker) &&
            Vector3.DistanceSquared(mob.Position, attacker.Position) <= reach * reach)
        {
            return attacker;
        }

        // The one already hunted is kept while not much farther than the
        // nearest free captain
        if (mob.Hunting is Player hunted &&
            hunted.IsAlive && InParty(hunted) && !Shields(hunted, mob) &&
            Vector3.DistanceSquared(mob.Position, hunted.Position) <= bestFree * (1.25f * 1.25f))
        {
            return hunted;
        }

        return nearestFree;
    }

    /// <summary>
    /// The nearest party member <paramref name="mob"/> can see within its aggro
    /// radius, or <c>null</c>. Sight is only asked about when more than one
    /// captain is inside that radius; otherwise the answer is <c>null</c>.
    /// </summary>
    private Player? SeenOfTheParty(Mob mob)
    {
        float reach = mob.Kind.AggroRange * mob.Kind.AggroRange;
        Player? seen = null;
        float seenAt = float.MaxValue;
        int inBell = 0;

        foreach (Player player in _party)
        {
            if (!player.IsAlive || Shields(player, mob))
            {
                continue;
            }
            float distance = Vector3.DistanceSquared(mob.Position, player.Position);
            if (distance >= reach)
            {
                continue;
            }
            inBell++;
            if (distance < seenAt && mob.CanSee(_world, player))
            {
                seen = player;
                seenAt = distance;
            }
        }

        // Several captains inside the radius is the only case where sight picks between them; with
        // zero or one, null sends PreyFor on to its other rules rather than to this scan.
        return inBell > 1 ? seen : null;
    }

    private bool InParty(Player player)
    {
        IReadOnlyList<Player>? party = _party;
        if (party == null)
        {
            return false;
        }
        for (int i = 0; i < party.Count; i++)
        {
            if (ReferenceEquals(party[i], player))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Names who is safe for the coming stretch. Pruning the remembered mobs
    /// here drops those that died or left the world.
    /// </summary>
    public void SetCalm(IReadOnlyList<Player> calm)
    {
        _calm.Clear();
        _calmSet.Clear();
        foreach (Player player in calm)
        {
            _calm.Add(player);
            _calmSet.Add(player);
        }

        if (_calmSpared.Count > 0)
        {
            // Pruned only here, so a spared mob that died stays in the set until calm is set
            // again.
            _calmSpared.RemoveWhere(m => !m.IsAlive || !_mobs.Contains(m));
        }
    }


    /// <summary>Everyone the current stretch is safe for.</summary>
    public IReadOnlyList<Player> Calm => _calm;

    /// <summary>
    /// Records that <paramref name="mob"/> no longer leaves the calm group
    /// alone: it is excluded from the shield from then on.
    /// </summary>
    public void SpareFromCalm(Mob mob)
    {
        _calmSpared.Add(mob);
    }

    /// <summary>Whether anyone of the calm group is near enough for the passage to shield them.</summary>
    private bool InCalmReach(float x, float z)
    {
        float reach = CalmReach * CalmReach;
        for (int i = 0; i < _calm.Count; i++)
        {
            // Spelled out rather than DistanceSquared(vector, (x, 0, z)), which
            // would build a Vector3 on every pass through this test
            float dx = _calm[i].Position.X - x;
            float dz = _calm[i].Position.Z - z;
            if (dx * dx + dz * dz <= reach)
            {
                return true;
            }
        }

        return false;
    }

    public bool IsCalm(Player player)
    {
        return _calmSet.Contains(player);
    }

    /// <summary>Whether <paramref name="player"/> is spared from <paramref name="mob"/> this moment: ducked under, or making the passage safely.</summary>
    internal bool Shields(Player player, Mob mob)
    {
        // Underground always shields; the calm shield needs a non-empty calm list, membership, a
        // mob StoryCalm hunts, and a mob not spared.
        return player.Underground ||
               (_calm.Count > 0 && IsCalm(player) && StoryCalm.Hunts(mob) &&
                !_calmSpared.Contains(mob));
    }

    /// <summary>The captains to search across: the party when there is one,
    /// otherwise the given player alone.</summary>
    private IReadOnlyList<Player> PlayersOf(Player primary)
    {
        IReadOnlyList<Player>? party = _party;
        if (party != null)
        {
            return party;
        }

        // A single reused one-element array: the returned list is overwritten by the next call.
        _alone[0] = primary;
        return _alone;
    }

    /// <summary>
    /// Whether <paramref name="mob"/> has left the party behind: outside
    /// <see cref="DespawnRange"/> of every member it is not shielded from.
    /// </summary>
    private bool Departed(Mob mob, Player player)
    {
        IReadOnlyList<Player>? party = _party;
        if (party == null)
        {
            // Without a party, shields are not consulted: only distance to the lone player counts.
            return Vector3.Distance(mob.Position, player.Position) > DespawnRange;
        }

        foreach (Player member in party)
        {
            // Any member in range who is not shielded keeps the mob; a shielded member in range
            // does not.
            if (System.Numerics.Vector3.Distance(mob.Position, member.Position) <= DespawnRange
                && !Shields(member, mob))
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// The captain who may bank a finished kill: the mob's last attacker if
    /// they are in the party; without a party, the lone captain if they struck
    /// last. Otherwise nobody.
    /// </summary>
    private Player? KillerOf(Mob mob, Player player)
    {
        if (_party == null)
        {
            // Reference comparison: a last attacker that is any other object banks nothing.
            return ReferenceEquals(mob.LastAttacker, player) ? player : null;
        }

        return mob.LastAttacker is Player killer && InParty(killer) ? killer : null;
    }

    /// <summary>
    /// Which captains stand with the one who banks a kill, asked once per
    /// death. Set by the host; null where there is no grouping.
    /// </summary>
    public Func<Player, IReadOnlyList<Player>>? GroupOf { get; set; }

    /// <summary>
    /// A mob died and these companions shared the bank. Raised only when at
    /// least one companion collected.
    /// </summary>
    public event Action<Mob, Player, IReadOnlyList<Player>>? KillShared;

    /// <summary>
    /// Shares a kill with every living companion of <paramref name="earner"/>
    /// in the party and within range of the mob: each banks it and is shown
    /// what they earned.
    /// </summary>
    internal void ShareKill(Mob mob, Player earner)
    {
        IReadOnlyList<Player>? group = GroupOf?.Invoke(earner);
        // Nobody to share with
        if (group == null || group.Count <= 1)
        {
            return;
        }

        float range = GroupRules.XpRangeVoxels;
        float rangeSquared = range * range;
        // Filled only with companions actually paid
        List<Player>? shared = null;
        foreach (Player member in group)
        {
            // The earner is skipped here; they bank through the caller, not this method.
            if (ReferenceEquals(member, earner) || !member.IsAlive || !InParty(member) ||
                Vector3.DistanceSquared(member.Position, mob.Feet) > rangeSquared)
            {
                continue;
            }

            int earned = member.BankKill(mob.ExperienceReward, mob.Tier);
            Say(member, mob.Position + new Vector3(0f, mob.Height, 0f),
                $"+{earned} XP", new Vector4(0.55f, 0.85f, 1f, 1f));
            PlayerChanged?.Invoke(member);

            (shared ??= []).Add(member);
        }

        if (shared is not null)
        {
            KillShared?.Invoke(mob, earner, shared);
        }
    }

    /// <summary>Advance dropped items one frame: timers, collection, and expiry.</summary>
    private void TickDropsMany(float dt, IReadOnlyList<Player> players)
    {
        // Indexed away-from-end so collecting and expiring can both remove
        // the entry in hand
        for (int i = _drops.Count - 1; i >= 0; i--)
        {
            DroppedItem drop = _drops[i];

            if (AssignNetIds && drop.NetId == 0)
            {
                drop.NetId = ++_lastDropNetId;
            }

            // An owned drop is stamped with its owner's key once, so it can be
            // handed back to them later
            Player? maker = drop.Owner;
            // Stamped once; a null key from OwnerKeyOf leaves it null, so it is asked again every
            // frame.
            if (maker != null && drop.OwnerKey == null)
            {
                drop.OwnerKey = OwnerKeyOf?.Invoke(maker);
            }

            drop.Age += dt;

            // An owned drop expires after OwnedDropSeconds counted from zero, so the negative
            // start age adds its wait on top: one starting at -3 lives three seconds longer.
            if (drop.Owner is not null && drop.Age > OwnedDropSeconds)
            {
                _drops.RemoveAt(i);
                continue;
            }

            // A negative age is the wait before a drop can be picked up
            if (drop.Age < 0f)
            {
                continue;
            }

            // An owned drop answers to its owner alone; anyone else's walk
            // does not touch it. Unowned drops still go to the first hosted
            // player who walks close enough, as they always have.
            Player? collector = null;
            if (drop.Owner is { } claimer)
            {
                if (claimer.IsAlive && InParty(claimer) &&
                    Vector3.Distance(drop.Position, claimer.Position) <= PickupRange)
                {
                    collector = claimer;
                }
            }
            else
            {
                foreach (Player player in players)
                {
                    if (!player.IsAlive ||
                        Vector3.Distance(drop.Position, player.Position) > PickupRange)
                    {
                        continue;
                    }

                    collector = player;
                    break;
                }
            }

            if (collector == null)
            {
                continue;
            }

            // A failed collect, for instance a full bag, leaves the drop where it lies to be
            // retried next frame.
            if (!Collect(drop, collector))
            {
                continue;
            }

            _drops.RemoveAt(i);
            PlayerChanged?.Invoke(collector);
            BagChanged?.Invoke(collector);
        }

        // Trimmed once after the loop, so drops that were removed this frame are not counted
        // against the cap.
        if (_drops.Count > MaxServerDrops)
        {
            TrimGround();
        }

        // Clamped at zero so the notice timer never runs negative between notices.
        _bagFullNotice = System.MathF.Max(0f, _bagFullNotice - dt);
    }

    /// <summary>
    /// Brings the ground back down to <see cref="MaxServerDrops"/>, taking from
    /// whoever has the most lying about, oldest first, until they are level with
    /// the next largest pile. Unowned drops count as one pile of their own.
    /// </summary>
    private void TrimGround()
    {
        var counts = new Dictionary<object, int>(ReferenceEqualityComparer.Instance);
        // A fresh object as the key for every unowned drop, so they pile together and can never
        // collide with a real owner under the reference comparer.
        object unowned = new();
        foreach (DroppedItem drop in _drops)
        {
            object key = drop.Owner ?? unowned;
            counts[key] = counts.GetValueOrDefault(key) + 1;
        }

        while (_drops.Count > MaxServerDrops)
        {
            // Starting at -1 means any pile with at least one drop replaces this placeholder, so
            // the loop never picks the empty default while the list is over the cap.
            object heaviest = unowned;
            int most = -1;
            foreach ((object key, int count) in counts)
            {
                if (count > most)
                {
                    most = count;
                    heaviest = key;
                }
            }

            int runnerUp = 0;
            foreach ((object key, int count) in counts)
            {
                if (key != heaviest && count > runnerUp)
                {
                    runnerUp = count;
                }
            }

            // Takes the gap down to the runner-up, at least one, never more than the overflow.
            // Example: piles of 30, 12 and 5 with the cap exceeded by 25 remove 18 from the 30
            // pile, leaving 12 and 12 and 5 with 7 still over; the next pass trims the first pile
            // that ties at 12, whichever the dictionary yields first.
            int toRemove = Math.Min(_drops.Count - MaxServerDrops, Math.Max(1, most - runnerUp));
            for (int i = 0; i < _drops.Count && toRemove > 0; i++)
            {
                if ((_drops[i].Owner ?? unowned) == heaviest)
                {
                    // Stepping the index back keeps the scan on the entry that slid into the
                    // removed slot; walking forward from zero removes the oldest of that pile
                    // first.
                    _drops.RemoveAt(i--);
                    counts[heaviest]--;
                    toRemove--;
                }
            }
        }
    }

    /// <summary>The key an owned drop is stamped with, so it can find its owner again after they return.</summary>
    public Func<Player, object>? OwnerKeyOf { get; set; }

    /// <summary>
    /// Hands every drop stamped with <paramref name="key"/> to the player who has
    /// just arrived under it; returns how many changed hands.
    /// </summary>
    public int AdoptDrops(Player arrived, object key)
    {
        int adopted = 0;
        foreach (DroppedItem drop in _drops)
        {
            if (drop.OwnerKey != null && !ReferenceEquals(drop.Owner, arrived) &&
                object.Equals(drop.OwnerKey, key))
            {
                drop.Owner = arrived;
                adopted++;
            }
        }

        return adopted;
    }

    /// <summary>
    /// A player is gone from the world: their spears, shots, unstamped drops
    /// and every mob's hold on them go with them.
    /// </summary>
    public void ForgetPlayer(Player gone)
    {
        _tracks.Remove(gone);
        _feedbackCool.Remove(gone);

        // Their spears first
        foreach (ThrownSpear spear in
                 _spears.Where(s => ReferenceEquals(s.Owner, gone)).ToList())
        {
            // Removed from a copied list, since removing while enumerating _spears itself would
            // throw.
            _spears.Remove(spear);
            SpearMoved?.Invoke(spear, SpearEvent.Gone);
        }

        // Their shots lose their owner
        foreach (Projectile shot in _projectiles)
        {
            // null, not removed: the list may be iterated this frame
            if (ReferenceEquals(shot.Owner, gone))
            {
                shot.Owner = null!;
            }
        }

        // Their drops go too, unless stamped with a key to return them by
        for (int i = _drops.Count - 1; i >= 0; i--)
        {
            if (ReferenceEquals(_drops[i].Owner, gone) && _drops[i].OwnerKey == null)
            {
                _drops.RemoveAt(i);
            }
        }

        // Every mob that had them as prey or hunted them forgets them
        foreach (Mob mob in _mobs)
        {
            if (ReferenceEquals(mob.Prey, gone))
            {
                mob.Prey = null!;
            }

            if (ReferenceEquals(mob.Hunting, gone))
            {
                mob.Hunting = null!;
            }
        }
    }

    /// <summary>Adds a projectile for the headless checks.</summary>
    internal void AddProjectileForChecks(Projectile p) => _projectiles.Add(p);

    /// <summary>Lets the headless checks drive the shackle resolver.</summary>
    internal void ShackleForChecks(Mob caster, Player player)
    {
        AnimCaster who = AnimCaster.Of(caster);
        ResolveShackle(in who, player);
    }

    /// <summary>
    /// Clears the mobs only when there is no party; with one, the others keep
    /// the fight they are in.
    /// </summary>
    public void ClearMobsFor(Player? dead)
    {
        if (_party == null)
        {
            ClearMobs();
        }
    }

    /// <summary>
    /// Whether this world only mirrors mobs rather than simulating its own.
    /// </summary>
    public bool PuppetsOnly { get; set; }

    /// <summary>
    /// Adopts <paramref name="mob"/> as a puppet driven by the host.
    /// </summary>
    public void AddPuppet(Mob mob)
    {
        mob.IsPuppet = true;
        _mobs.Add(mob);
    }

    /// <summary>
    /// Removes a puppet, optionally as a defeat: it bursts and its health drops
    /// to nothing. Returns whether the mob was one of this world's.
    /// </summary>
    public bool RemovePuppet(Mob mob, bool died)
    {
        if (!_mobs.Remove(mob))
        {
            return false;
        }

            if (died)
            {
                SpawnDeathBurst(mob);
                mob.ApplyNetHealth(0f, mob.MaxHealth);
            }
        return true;
    }

    /// <summary>The puppet carrying <paramref name="netId"/>, or <c>null</c>.</summary>
    public Mob? PuppetOf(int netId)
    {
        foreach (Mob mob in _mobs)
        {
            if (mob.IsPuppet && mob.NetId == netId)
            {
                return mob;
            }
        }

        return null;
    }

    /// <summary>Adds a dropped item that the host authored, under its own net id; <c>Age</c> is the host's.</summary>
    public DroppedItem AddPuppetDrop(int netId, ItemDefinition item, Vector3 at, float age)
    {
        var drop = new DroppedItem { Item = item, Position = at, Age = age, NetId = netId };
        _drops.Add(drop);
        return drop;
    }

    /// <summary>Removes the host's drop for <paramref name="netId"/>, whoever has walked onto it.</summary>
    public bool RemovePuppetDrop(int netId)
    {
        // The netId check keeps zero from matching every local drop, which all carry net id zero.
        return _drops.RemoveAll(d => d.NetId == netId && netId != 0) > 0;
    }

    /// <summary>Clears every host-driven mob and drop, as a fresh mirror before a new cast.</summary>
    public void ClearPuppets()
    {
        _mobs.RemoveAll(m => m.IsPuppet);
        // Any drop with a net id is treated as host-authored and cleared.
        _drops.RemoveAll(d => d.NetId != 0);
    }

    /// <summary>
    /// Drops this world's own, with no net id and not put down by anyone.
    /// </summary>
    public void ClearLocalDrops()
    {
        // Put-down drops are kept because recalls and saves still track them.
        _drops.RemoveAll(d => d.NetId == 0 && d.PutDownBy == null);
    }

    /// <summary>Updates a world that borrows every mob from a host.</summary>
    private void UpdatePuppets(float dt, Player player)
    {
        // Floating text belongs to its own feet: a remote player's damage
        // must drift up off THEIR body on their own hand
        TickTexts(dt);

        // A puppet's stun is counted down by the host, but the dance that ends
        // it is settled here on the shared clock
        _danceIn -= dt;
        _dancing = _danceIn <= 0f;
        if (_dancing)
        {
            _danceIn = DanceEvery;
        }

        // The dance is settled only on the frame the shared countdown runs out.
        if (_dancing)
        {
            foreach (Mob mob in _mobs)
            {
                if (mob.IsPuppet && mob.StunnedFor > 0f && mob.IsAlive)
                {
                    DanceOver(mob);
                }
            }
        }

        // In combat while a hostile puppet within hearing is winding up,
        // channelling or attacking
        float hearing = WorldScale.ToVoxels(40f);
        PlayerInCombat = _mobs.Any(m => m.IsPuppet && m.IsAlive &&
                                        !m.Ally && !m.Defends &&
                                        (m.State == MobState.Prepare ||
                                         m.State == MobState.Channel ||
                                         m.State == MobState.Attack) &&
                                        Vector3.Distance(m.Position, player.Position) < hearing);

        _chains.Clear();

        var playerCaster = AnimCaster.Of(player);
        Advance(playerCaster, player, dt);
        TickSmashDust(dt, player);
        TickProjectiles(dt, player);
        TickSpears(dt, player);

        foreach (DroppedItem drop in _drops)
        {
            drop.Age += dt;
        }

        TickParticles(dt);
        TickMarks(dt);
        TickScars(dt);
        TickRings(dt, player);
        TickWails(dt);
        TickTethers(dt, player);
        SayWhatTheGuardDid(player);
    }

    /// <summary>
    /// A captain recalled what they put down: their put-down drops and spears
    /// are picked up before any strike reads them this frame.
    /// <b>Tick-thread only.</b>
    /// </summary>
    internal void SweepPutDown()
    {
        // Most frames nobody has recalled anything, and walking every
        // barrel to learn that is throwaway work
        long recalls = PutDown.Recalls;
        // Recall counter unchanged since the last sweep means nothing new was recalled.
        if (recalls == _sweptRecalls)
        {
            return;
        }
        _sweptRecalls = recalls;

        for (int i = _drops.Count - 1; i >= 0; i--)
        {
            DroppedItem drop = _drops[i];
            if (drop.PutDownBy is { } owner &&
                owner.PutDownRecalled(drop.Serial, Coins.Is(drop.Item.Id)))
            {
                _drops.RemoveAt(i);
            }
        }
        // And the same again for spears
        for (int i = _spears.Count - 1; i >= 0; i--)
        {
            ThrownSpear spear = _spears[i];
            // A mirrored spear is never taken back here
            if (!spear.Mirror &&
                spear.Owner is { } owner &&
                owner.PutDownRecalled(spear.Serial, false))
            {
                _spears.RemoveAt(i);
                SpearMoved?.Invoke(spear, SpearEvent.Gone);
            }
        }
    }

    /// <summary>
    /// Every drop a save may keep, without mutating the world: with a
    /// <paramref name="mark"/>, the captain's own put-down drops newer than it
    /// are left out.
    /// </summary>
    public System.Collections.Generic.IEnumerable<DroppedItem> DropsToSave(Player captain, long? mark = null)
    {
        // Lazy: the filter runs when the result is enumerated, so it sees the world as it is then.
        return mark is { } since
            ? Drops.Where(d => !ReferenceEquals(d.PutDownBy, captain) || d.Serial <= since)
            : Drops;
    }

    /// <inheritdoc cref="DropsToSave"/>
    public System.Collections.Generic.IEnumerable<ThrownSpear> SpearsToSave(Player captain, long? mark = null)
    {
        return mark is { } since
            ? Spears.Where(s => !ReferenceEquals(s.Owner, captain) || s.Serial <= since)
            : Spears;
    }

    /// <summary>
    /// The tail swipe: a ring around the caster and an instant strike on
    /// every enemy inside it, hurling them outward.
    /// </summary>
    private void ResolveTailSwipe(in AnimCaster caster, Player player)
    {
        Mob? self = caster.Mob;
        if (self == null)
        {
            return;
        }

        // What the author set, else the built-in
        float outer = Dial(in caster, MobSpecialAttack.TailSwipe,
            t => t.Radius, 10f);
        float inner = WorldScale.ToVoxels(2.5f);
        float outerVoxels = WorldScale.ToVoxels(outer);
        float tall = WorldScale.ToVoxels(SwipeTallMetres);
        // Planted as the strike lands, never at release: the tail keeps
        // waving while the cast winds up, and the barrel the swipe hits has
        // to be the one under the defender, not where they were a blink ago
        Vector3 pivot = caster.Feet;

        FxSound("slam_boom", pivot, 1f, ReloadAfterRecoil, null);
        FxSound("hit_hard", pivot, ChestReveal, ReloadAfterRecoil, null);
        Kick(pivot, 0.07f);
        PuffAt(pivot, 44, GroundColourUnder(pivot), 10f, ChestReveal, 0.1f, true);
        // Two rings of cubes: one at the inner edge, one at the outer
        EdgeCubes(pivot, inner, 12, new Vector3(0.25f, 0.85f, 1f), WailCubeMetres);
        EdgeCubes(pivot, outerVoxels, 22, new Vector3(0.25f, 0.85f, 1f), WailCubeMetres);

        float damage = AbilityDamage(in caster, player, 1.8f);

        foreach (ICombatTarget target in EnemiesInShape(in caster, player,
                     at => SerpentMoves.InSwipeRing(pivot, at, inner, outerVoxels, tall)))
        {
            // Flattened so the outward shove is horizontal; the lift is added separately.
            Vector3 away = SafeDirection(pivot, target.Position);
            away.Y = 0f;
            // Unlike the whack, no zero-length guard; a target right on the pivot depends on
            // SafeDirection returning a usable flat direction.
            away = Vector3.Normalize(away);
            Vector3 knockback = away * WorldScale.ToVoxels(SwipeThrowMetres)
                              + new Vector3(0f, WorldScale.ToVoxels(10f), 0f);

            if (target is Player victim)
            {
                float before = victim.Health;
                // A player is hit with no impulse and hurled only when health actually fell, so a
                // blocked or absorbed hit throws nobody.
                victim.ApplyDamage(damage, Vector3.Zero, self);
                if (victim.Health < before && !victim.Unmovable)
                {
                    victim.Hurl(knockback);
                }
            }
            else
            {
                // Other targets take knockback through ApplyDamage directly.
                target.ApplyDamage(damage, knockback, self);
            }
        }
    }

    /// <summary>Lets the headless checks drive the swipe resolver.</summary>
    internal void TailSwipeForChecks(Mob mob, Player player)
    {
        AnimCaster caster = AnimCaster.Of(mob);
        ResolveTailSwipe(in caster, player);
    }

    /// <summary>
    /// How far the tail whack reaches from its pivot: the body's whack reach
    /// plus twice its size in metres.
    /// </summary>
    internal static float WhackDiscVoxels(SerpentBody body)
    {
        return body.WhackReach + WorldScale.ToVoxels(2f * body.Size);
    }

    /// <summary>
    /// Whether the tail whacks now: the body is ready, the wait is over, its
    /// focus is high enough, and a living, unshielded captain stands within
    /// the whack's reach of its pivot.
    /// </summary>
    private bool TailWhackDue(Mob mob, Player player)
    {
        SerpentBody? body = mob.Body;
        if (body is not { Ready: true } || mob.TailWhackWait > 0f ||
            mob.TailFocus < 2.5f)
        {
            return false;
        }

        // An extra 1.5 m over the strike's own disc, so the whack starts while a captain is still
        // approaching; the strike itself uses the plain disc.
        float disc = WhackDiscVoxels(body) + WorldScale.ToVoxels(1.5f);
        Vector3 pivot = body.WhackPivot;
        foreach (Player player2 in PlayersOf(player))
        {
            if (player2.IsAlive && !Shields(player2, mob) &&
                FlatDistance(player2.Position, pivot) <= disc)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// The whack itself: everyone inside the disc around the body's pivot is
    /// struck and hurled outward with a lift. Nothing happens in a world that
    /// only mirrors puppets.
    /// </summary>
    private void ResolveTailWhack(in AnimCaster caster, Player player)
    {
        if (caster.Mob is not { } self || self.Body is not { } body || PuppetsOnly)
        {
            return;
        }

        // Read once: the predicate below runs for every enemy in the search
        // box and the whole strike has to agree on the same numbers
        float disc = WhackDiscVoxels(body);
        float tall = WorldScale.ToVoxels(BurrowLaunchMetres * body.Size);
        Vector3 pivot = body.WhackPivot;

        FxSound("slam_boom", pivot, 1f, ReloadAfterRecoil, null);
        FxSound("hit_hard", pivot, 0.9f, ReloadAfterRecoil, null);
        Kick(pivot, 0.06f);

        PuffAt(pivot, 36, GroundColourUnder(pivot), 9f, ChestReveal, 0.1f, true);
        EdgeCubes(pivot, disc, 18, new Vector3(1f, BoulderFringeShare, 0.2f), WailCubeMetres);

        float damage = AbilityDamage(in caster, player, RockbreakerAheadMetres);
        List<ICombatTarget> caught = EnemiesInShape(in caster, player,
            at => SerpentMoves.InSwipeRing(pivot, at, 0f, disc, tall));

        // Counted for the diagnostics
        WhacksLanded++;
        WhacksCaught += caught.Count;

        foreach (ICombatTarget target in caught)
        {
            Vector3 away = SafeDirection(pivot, target.Position);
            away.Y = 0f;
            // 1e-6 rejects a target standing almost exactly on the pivot, where normalising would
            // give NaN.
            away = away.LengthSquared() > 1e-6f
                ? Vector3.Normalize(away)
                // No flat direction: carry the hit off opposite the way the head faces
                : new Vector3(MathF.Cos(self.Facing + MathF.PI),
                              0f,
                              MathF.Sin(self.Facing + MathF.PI));
            Vector3 knockback = away * WorldScale.ToVoxels(BrawlerChargeThrowMetres)
                              + new Vector3(0f, WorldScale.ToVoxels(9f), 0f);

            if (target is Player victim)
            {
                // Thrown only when the hit actually took health
                float before = victim.Health;
                victim.ApplyDamage(damage, Vector3.Zero, self);
                if (victim.Health < before && !victim.Unmovable)
                {
                    victim.Hurl(knockback);
                }
            }
            else
            {
                target.ApplyDamage(damage, knockback, self);
            }
        }
    }

    /// <summary>Lets the headless checks drive the whack resolver.</summary>
    internal void TailWhackForChecks(Mob mob, Player player)
    {
        AnimCaster caster = AnimCaster.Of(mob);
        ResolveTailWhack(in caster, player);
    }

    /// <summary>Cubes round a circle on the ground.</summary>
    private void EdgeCubes(Vector3 centre, float radius, int points, Vector3 colour, float sizeMetres)
    {
        for (int i = 0; i < points; i++)
        {
            // Even spacing: 12 points lands a cube every 30 degrees.
            float heading = MathF.PI * 2f * i / points;
            PuffAt(centre + new Vector3(MathF.Cos(heading) * radius,
                                        0.25f,
                                        MathF.Sin(heading) * radius),
                1, colour, 0.3f, -0.1f, sizeMetres, false);
        }
    }
}
