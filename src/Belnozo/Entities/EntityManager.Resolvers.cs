/*
 * Turns special-attack moments into world effects: sounds, particles, terrain scars, damage,
 * knockback, statuses and summoned mobs, and it also chooses which target each mob pursues. Most
 * resolvers first ask TierOf for the caster's tier and hand any tier above zero to a tiered
 * variant; otherwise they read base values from CombatTuning.Current. Delayed effects are queued
 * rather than applied at once: ground-slam rings go into _rings and wail rings into _wails, and
 * TickRings and TickWails fire each entry once its delay runs out. Target choice in Quarry reads
 * per-defender hunter counts that CountTheHunted rebuilds once per pass, so that count must be
 * taken before the mobs of that pass pick their quarry.
 */
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// The runtime entity system: mobs, projectiles, and the sounds and particles of combat.
/// </summary>
public sealed partial class EntityManager
{
    /// <summary>
    /// The burst depends on the projectile's block. Dirt, sand and gravel throw 54 small, slow,
    /// long-lived cubes with a soft sound. Ice throws 46 fast cubes that last 0.55 s. Any other
    /// block throws 30 larger cubes with a boom. The impulse picked here also drives the fringe
    /// particles below.
    /// </summary>
    void ShatterBoulder(Projectile p, Vector3 at)
    {
        Vector3 colour = Blocks.Palette[(byte)p.Block];
        var (count, impulse, cube, time, sound) =
            p.Block is BlockType.Dirt or BlockType.Sand or BlockType.Gravel ? (54, 3.5f, 0.035f, 1.15f, "step_soft")  :
            p.Block is BlockType.Ice                                        ? (46, 9f,   0.05f,  0.55f, "hit_crit")   :
                                                                              (30, 6f,   0.09f,  1f,    "slam_boom");
        FxSound(sound, at, 0.9f, 0.08f);
        PuffAt(at, count, colour, impulse, time, cube);
        if (p.Lumps is { } lumps)
        {
            foreach (Vector3 lump in lumps)
            {
                // A lump at or very near the centre has no direction, and normalising a zero
                // vector gives NaN, so such a lump is sent straight up instead.
                var along = lump.LengthSquared() > 0.0001f ? Vector3.Normalize(lump) : Vector3.UnitY;
                // Each fringe bit flies outward with BoulderFringeShare of the burst impulse plus
                // a 2.5 m/s lift. Its colour varies between 0.85 and 1.15 of the block colour, and
                // it lives 0.7 to 1.2 s.
                _particles.Add(new FxParticle
                {
                    Position = at + lump,
                    Velocity = along * WorldScale.ToVoxels(impulse * BoulderFringeShare) + new Vector3(0f, WorldScale.ToVoxels(2.5f), 0f),
                    Colour = colour * (0.85f + (float)_random.NextDouble() * 0.3f),
                    Size = WorldScale.ToVoxels(0.16f), Lifetime = 0.7f + (float)_random.NextDouble() * 0.5f, GravityScale = 1,
                });
            }
        }
    }

    void ResolveGroundSlam(in AnimCaster caster, Player player)
    {
        // A tier above zero takes the tiered slam entirely; only tier 0 uses the ring plan below.
        int tier = TierOf(caster);
        if (tier > 0)
        {
            ResolveGroundSlamTiered(caster, player, tier);
            return;
        }
        CombatConfig config = CombatTuning.Current;
        Kick(caster.Feet, 0.06f);
        PuffAt(caster.Feet, WailCubes, GroundColourUnder(caster.Feet), 8f, 0.95f, 0.1f);
        (float Radius, float Delay)[] plan = MoveTerrain.RingPlan(4, WorldScale.ToVoxels(config.GroundSlamFirstRingMetres), config.GroundSlamRingSeconds);
        // Every ring computes its damage now, at cast time, and only the first is flagged First,
        // which gives it the louder sound and bigger puff in FireRing.
        for (int i = 0; i < plan.Length; i++)
            _rings.Add(new PendingRing
            {
                Centre = caster.Feet, Radius = plan[i].Radius, Delay = plan[i].Delay,
                Damage = AbilityDamage(caster, player, config.GroundSlamDamageScale), Caster = caster.Mob, FromPlayer = caster.IsPlayer,
                First = i == 0, SpikeSeconds = Dial(caster, MobSpecialAttack.GroundSlam, d => d.Duration, config.GroundSlamSpikeSeconds),
            });
    }

    void TickRings(float dt, Player player)
    {
        // Tier effects advance before the rings, in the same tick.
        TickTierEffects(dt, player);
        // Walks backwards so that removing a fired ring does not shift the rings still to be
        // visited.
        for (int i = _rings.Count - 1; i >= 0; i--)
        {
            PendingRing ring = _rings[i];
            ring.Delay -= dt;
            if (ring.Delay > 0f) continue;
            _rings.RemoveAt(i);
            FireRing(ring, player);
        }
    }

    /// <summary>
    /// Fires one ring. The ground is either really torn, giving real terrain scars when
    /// TearsTheGround is set, or shown as spikes only. Sound and dust play next, and then enemies
    /// standing on the ring's circumference are hurt.
    /// </summary>
    void FireRing(PendingRing ring, Player player)
    {
        Vector3 colour = GroundColourUnder(ring.Centre);
        float cube = WorldScale.ToVoxels(0.9f);
        // A ring queued with no spike time of its own falls back to the configured slam spike
        // time.
        float spikeTime = ring.SpikeSeconds > 0f ? ring.SpikeSeconds
                                                 : CombatTuning.Current.GroundSlamSpikeSeconds;
        if (TearsTheGround)
        {
            Scar(MoveTerrain.RingSpikes(_world.GetBlock, ring.Centre, ring.Radius, cube), spikeTime);
        }
        else
        {
            FxSpikes(ring.Centre, ring.Radius, cube, spikeTime);
        }
        FxSound("slam_boom", ring.Centre, ring.First ? 1f : 0.75f, 0.07f);
        if (ring.First) FxSound("hit_hard", ring.Centre, 0.7f, 0.05f);
        PuffAt(ring.Centre, ring.First ? 30 : 14, colour, ring.First ? 7f : 4f, 0.9f, ring.First ? 0.09f : 0.06f);

        // The hit band is the same for every ring: 0.55 of the first-ring distance on each side of
        // the circle. With a 2 m first ring, a ring of radius R hits anyone whose flat distance
        // from the centre lies between R−1.1 m and R+1.1 m.
        float band = WorldScale.ToVoxels(CombatTuning.Current.GroundSlamFirstRingMetres * 0.55f);

        // A player's ring is rebuilt around the ring centre. A mob's ring is rebuilt from the mob
        // itself when it is still referenced; the default caster is never used, because of the
        // check that follows.
        AnimCaster caster = ring.FromPlayer
            ? new AnimCaster(ring.Centre, Player.Height, 0, player, null, player.Animation)
            : (ring.Caster is not { } mob ? default : AnimCaster.Of(mob));
        // All the visuals above still play for a spent caster; only the damage is skipped.
        if (!ring.FromPlayer && ring.Caster is null) return;                   // the creature was spent since

        if (ring.Tier > 0)
        {
            LandTieredRing(ring, player, band);
            return;
        }
        HurtEnemies(caster, player, ring.Damage, 4f, position =>
        {
            // Height is zeroed so that standing above or below the ring does not take a target out
            // of the band.
            Vector3 offset = position - ring.Centre; offset.Y = 0;
            return MathF.Abs(offset.Length() - ring.Radius) <= band;
        });
    }

    /// <summary>
    /// The crack: walked out ahead of the caster along the ground, opened for a while, with
    /// debris along its line. Whoever stands near its centreline is struck.
    /// </summary>
    void ResolveFissure(in AnimCaster caster, Player player)
    {
        int tier = TierOf(caster);
        if (tier > 0)
        {
            ResolveFissureTiered(caster, player, tier);
            return;
        }
        CombatConfig config = CombatTuning.Current;
        Vector3 forward = Forward(caster);
        // Length is counted in blocks along forward, and the reach is half the configured width on
        // each side of the line.
        int length = config.FissureBlocks;
        float reach = config.FissureWidthBlocks * 0.5f;

        // Empty → no effect, no hurt.
        List<Vector3> path = MoveTerrain.FissurePath(_world.GetBlock, caster.Feet, forward, length);
        if (path.Count == 0) return;

        // The crack begins at the first point of the ground path, not at the caster's feet. Its
        // open time goes through Dial with FissureSeconds as the given value.
        SpawnCrack(path[0], forward, length, reach, Dial(caster, MobSpecialAttack.Fissure, d => d.Duration, config.FissureSeconds));
        FxSound("earth_split", caster.Feet, 1f, 0.04f);
        FxSound("slam_boom", caster.Feet, 0.5f, 0.05f);
        Kick(caster.Feet, 0.05f);
        // One dust puff is thrown per path point.
        for (int i = 0; i < path.Count; i++)   // dirt flung along the fault
            PuffAt(path[i], 9, GroundColourUnder(path[i]), 5f, ChestReveal, 0.08f, false);

        // ONE reach measure for the crack AND the blows: the distance to the stroke's centreline.
        Vector3 start = caster.Feet;
        // The hurt segment is a straight line of the full length from the feet, whatever shape the
        // ground path took. With a width of 3, a target 1.5 blocks off the line is hit and one 1.6
        // blocks off is not.
        Vector3 end = caster.Feet + forward * length;
        HurtEnemies(caster, player, AbilityDamage(caster, player, config.FissureDamageScale), 2f,
            position => MoveTerrain.DistanceToSegment(position, start, end) <= reach);
    }

    void ResolveSummonKin(in AnimCaster caster, Player player)
    {
        CombatConfig config = CombatTuning.Current;
        MobKind pattern; Equipment? gear = null; bool ally;
        // A mob summoner passes on its own kind, outfit and side. A player summoner gets a pattern
        // built from its stats and always summons allies.
        if (caster.Mob is { } warrior)
        {
            pattern = warrior.Kind;
            gear = warrior.Outfit;             // the Kin arrive wearing their maker's iron, not a ragged coat
            ally = warrior.Ally;
        }
        else
        {
            pattern = PlayerPattern(player);
            gear = player.Equipment;
            ally = true;
        }
        int tier = TierOf(caster);
        AbilityTiers.KinTier kin = tier > 0 ? AbilityTiers.At(AbilityTiers.Kin, tier) : default;
        // Without a tier there are always two Kin, and their health comes from the base
        // configuration instead of the tier table.
        int count = tier > 0 ? kin.Count : 2;
        MobKind child = MoveTerrain.KinOf(pattern, config.KinSizeScale, config.KinDamageScale,
            tier > 0 ? kin.HealthScale : config.KinHealthScale);
        Vector3 forward = Forward(caster);
        // Turns forward a quarter-turn in the flat plane: a forward of (1,0,0) gives a side of
        // (0,0,1).
        Vector3 side = new(-forward.Z, 0f, forward.X);
        for (int i = 0; i < count; i++)
        {
            // A pair stands either side of the stroke; a count of one stands dead ahead.
            Vector3 at = caster.Feet + side * WorldScale.ToVoxels(tier > 0 ? KinLateralMetres(i, count) : i == 0 ? -1.4f : RockbreakerAheadMetres)
                                     + forward * WorldScale.ToVoxels(tier > 0 && count == 1 ? 1.2f : BoulderFringeShare);
            // The pair carry THIS summoner's outfit with them — the shared child is armoured only
            // when handed one.
            var child_ = new Mob(child, at, caster.Mob?.Tier ?? 1, _random, caster.Mob?.RingScales ?? (1f, 1f, 1f))
            {
                Persistent = false, Outfit = gear, Ally = ally, Summoned = true, SummonedBy = caster.Mob,
                LifeSeconds = tier > 0 ? kin.Seconds : Dial(caster, MobSpecialAttack.SummonKin, d => d.Duration, config.KinSeconds),
                Owner = tier > 0 ? caster.Player : null,
                Taunts = tier > 0 && kin.Taunt,
                BurstsOnDeath = tier > 0 && kin.BurstOnDeath,
            };
            // The child is enrolled before its arrival puff plays.
            Enrol(child_);
            PuffAt(at, 18, GroundColourUnder(at), 5f, 0.7f, WailEvery);
        }
        FxSound("slam_boom", caster.Feet, 0.5f, 0.1f);
        // Only a player caster shows the floating "KIN" label.
        if (caster.IsPlayer) FxText(caster.Feet + new Vector3(0f, caster.Height, 0f), "KIN", new Vector4(0.55f, 0.85f, 1f, 1f));
    }

    /// <summary>A player's Kin take their pattern from the player's own stature and strength.</summary>
    static MobKind PlayerPattern(Player player) =>
        new(MobSpecies.Designed, "Kin",
            Player.Height * 0.5f, Player.Width * 0.5f,
            Math.Max(20f, player.MaxHealth),
            Math.Max(4f, PlayerBaseDamage(player)),
            2.4f, 6.6f, 2.2f, 1.1f,
            SpearThrowVelocity);

    /// <summary>Who a mob goes after this pass.</summary>
    ICombatTarget? Quarry(Mob mob, Player player)
    {
        // Priorities run top to bottom. An ally chases the nearest hostile, or the player when
        // there is none. A settler goes for the player, and a mob sent at a target keeps to it
        // while that target lives.
        if (mob.Ally)
        {
            ICombatTarget? hostile = NearestHostile(mob);
            return hostile ?? (ICombatTarget)player;
        }
        if (mob.Settles) return player;
        Mob? sent = mob.SentAt;
        if (sent is not null && sent.IsAlive) return sent;
        // A mob last hurt by the player skips settlers. A besieger takes the nearest settler at
        // any range, while an aggressive mob takes it only within its aggro range.
        if (mob.LastAttacker is not Player && (mob.Besieges || mob.Kind.Aggressive))
        {
            Mob? settler = NearestSettler(mob);
            if (settler is not null && (mob.Besieges || Vector3.Distance(mob.Position, settler.Position) <= mob.Kind.AggroRange))
                return settler;
        }
        Mob? taunt = NearestTaunt(mob);
        if (taunt is not null) return taunt;
        // The flags passed here skip settlers when the player struck last, and skip defenders when
        // the mob only goes after whoever it was sent at.
        Mob? honed = NearestAlly(mob, mob.LastAttacker is Player, mob.OnlyWhoIsSent);
        // An ally is chosen only when it is strictly nearer than the player and is not already
        // crowded; otherwise the player is the quarry.
        if (honed is not null && Vector3.Distance(mob.Position, honed.Position) < Vector3.Distance(mob.Position, player.Position)
            && !CrowdedDefender(honed, mob))
            return honed;
        return player;
    }

    /// <summary>A defender already hunted by two others (besides this hunter) is left to them.</summary>
    bool CrowdedDefender(Mob kin, Mob hunter)
    {
        if (!kin.Defends) return false;
        // Removes this hunter from the count when it is already one of them. With 3 counted and
        // this hunter among them, 2 remain and the defender is crowded; with 2 counted and the
        // hunter among them, only 1 remains and it is not.
        return _huntedBy.GetValueOrDefault(kin) - (ReferenceEquals(hunter.Hunting, kin) ? 1 : 0) >= 2;
    }

    // Count the hunt ONCE a pass instead of walking the field for every hunter.
    void CountTheHunted()
    {
        // Cleared first so that counts from the previous pass do not pile up.
        _huntedBy.Clear();
        foreach (Mob mob in _mobs)
        {
            if (!mob.IsAlive) continue;
            // Only living hunters aimed at a defending mob are counted.
            if (mob.Hunting is Mob hunted && hunted.Defends)
                _huntedBy[hunted] = _huntedBy.GetValueOrDefault(hunted) + 1;
        }
    }

    Mob? NearestHostile(Mob ally)
    {
        Mob? nearest = null;
        float best = float.MaxValue;
        foreach (Mob other in _mobs)
        {
            // NPC kinds, allies, dead mobs and the asking mob itself are never picked. When none
            // remain the result is null, and in a tie the earlier mob in _mobs wins.
            if (other.Ally || !other.IsAlive || other.Kind.IsNpc || other == ally) continue;
            float distance = Vector3.Distance(ally.Position, other.Position);
            if (distance < best)
            {
                nearest = other;
                best = distance;
            }
        }
        return nearest;
    }

    Mob? NearestSettler(Mob besieger)
    {
        Mob? nearest = null;
        float best = float.MaxValue;
        foreach (Mob other in _mobs)
        {
            if (!other.Settles || !other.IsAlive) continue;
            // Squared distance orders candidates the same way as distance, so the nearest choice
            // is unchanged.
            float distance = Vector3.DistanceSquared(besieger.Position, other.Position);
            if (distance < best)
            {
                nearest = other;
                best = distance;
            }
        }
        return nearest;
    }

    Mob? NearestAlly(Mob hostile, bool skipSettlers = false, bool skipDefenders = false)
    {
        Mob? nearest = null;
        float best = float.MaxValue;
        foreach (Mob other in _mobs)
        {
            // && binds tighter than ||, so allies always qualify and defenders qualify only when
            // skipDefenders is false.
            if (!(other.Ally || other.Defends && !skipDefenders)) continue;
            if (!other.IsAlive) continue;
            if (skipSettlers && other.Settles) continue;
            float distance = Vector3.Distance(hostile.Position, other.Position);
            if (distance < best)
            {
                nearest = other;
                best = distance;
            }
        }
        return nearest;
    }

    void ResolveCharge(in AnimCaster caster, Player player)
    {
        Vector3 direction;
        // Aims flat at the target when there is one, and otherwise charges straight ahead.
        if (TargetPosition(caster, player) is { } target)
        {
            Vector3 flat = SafeDirection(caster.Feet, target);
            flat.Y = 0f;
            direction = Vector3.Normalize(flat);
        }
        else
        {
            direction = Forward(caster);
        }
        FxSound("step_hard", caster.Feet, 1f, 0.06f);
        PuffAt(caster.Feet, 16, GroundColourUnder(caster.Feet), 5f, 0.8f, 0.07f, false);
        // A mob does not move here. It only stores the charge state, with time taken from its
        // clip, for its own movement to run. A brawler also records where its charge fissure
        // begins.
        if (caster.Mob is { } mob)
        {
            if (mob.Brawls)
            {
                mob.ChargeFissureFrom = caster.Feet;
                FxSound("earth_split", caster.Feet, 1f, 0.04f);
                FxSound("slam_boom", caster.Feet, 0.5f, 0.05f);
                Kick(caster.Feet, 0.05f);
            }
            mob.ChargeDirection = direction;
            mob.ChargeTime = ChargeRunSeconds(caster.Clock.Clip);
            mob.ChargeStruck = false;
            return;
        }
        int tier = TierOf(caster);
        if (tier > 0)
        {
            ChargeAsTier(caster, player, tier, direction);
            return;
        }
        // An untiered player is flung at once, at 16 m/s along the chosen direction.
        caster.Yank(direction * WorldScale.ToVoxels(16f));
    }

    /// <summary>How long a charge runs: from the clip's "charge" moment to its "halt", or 0.9 s without them.</summary>
    internal static float ChargeRunSeconds(AnimationClip? clip)
    {
        // The moments are fractions of the clip. With charge at 0.2, halt at 0.6 and a 1.5 s clip,
        // the run lasts 0.6 s. Missing moments, or a halt not after the charge, give 0.9 s.
        if (clip?.Moment("charge") is float charge && clip.Moment("halt") is float halt && halt > charge)
            return (halt - charge) * clip.Duration;
        return 0.9f;
    }

    void ResolveHalt(in AnimCaster caster)
    {
        // Acts only for a mob that is still charging; the negated test also turns away a NaN
        // charge time.
        if (caster.Mob is not { } mob || !(mob.ChargeTime > 0f)) return;
        LayChargeFissure(mob, true);
        mob.ChargeTime = 0f;
        mob.Halt();
    }

    void ResolveVenomSpit(in AnimCaster caster, Player player)
    {
        int tier = TierOf(caster);
        if (tier > 0)
        {
            ResolveVenomSpitTiered(caster, player, tier);
            return;
        }
        Vector3 from = caster.Chest + Forward(caster) * WorldScale.ToVoxels(0.5f);
        // A mob with a ready body spits from its head, one metre ahead, instead of from its chest.
        if (caster.Mob?.Body is { Ready: true } body)
            from = body.Head.Centre + Forward(caster) * WorldScale.ToVoxels(1f);
        // With no target, the spit aims 10 m ahead at foot height.
        Vector3 target = TargetPosition(caster, player) ?? caster.Feet + Forward(caster) * WorldScale.ToVoxels(10f);
        float speed = WorldScale.ToVoxels(18f);
        float gravity = WorldScale.ToVoxels(14f);
        Vector3 flat = target - from;
        float rise = flat.Y;
        flat.Y = 0f;
        // The floor of 0.01 keeps the divisions below finite when the target is straight above or
        // below.
        float distance = MathF.Max(0.01f, flat.Length());
        float flight = distance / speed;
        // The vertical speed is chosen so the arc meets the target's height after the flat flight
        // time. If speed and gravity convert to 18 and 14 units, a target 9 units away on level
        // ground takes 0.5 s and needs an upward speed of 0.5×14×0.5 = 3.5.
        var spit = new Projectile
        {
            Kind = ProjectileKind.Boulder, Position = from,
            Velocity = flat / distance * speed + new Vector3(0f, rise / flight + 0.5f * gravity * flight, 0f),
            Gravity = gravity, MaxAge = 4f,
            Damage = AbilityDamage(caster, player, CombatTuning.Current.VenomDamageScale),
            KnockbackBlocks = 0.5f, Shooter = caster.Mob, Block = BlockType.SlimeBody, Lumps = VenomLumps,
        };
        _projectiles.Add(spit);
        // The loosed event is raised only for mob shooters.
        if (caster.Mob != null) ProjectileLoosed?.Invoke(spit);
        FxSound(caster.Mob?.Body != null ? "snake_spit" : "slime_squelch", caster.Chest, 1f, 0.08f);
    }

    void ResolveEnrage(in AnimCaster caster, Player player)
    {
        PuffAt(caster.Feet, 30, new Vector3(0.85f, 0.25f, 0.15f), 6f, 0.3f, 0.07f);
        Kick(caster.Feet, 0.03f);
        // A mob is only flagged; the tiered and status paths below apply to players alone.
        if (caster.Mob is { } mob)
        {
            mob.Enraged = true;
            FxText(mob.Feet + new Vector3(0f, mob.Height, 0f), "ENRAGED", new Vector4(1f, 0.35f, 0.2f, 1f));
            return;
        }
        int tier = TierOf(caster);
        if (tier > 0)
        {
            EnrageAsTier(caster, player, tier);
            return;
        }
        // Gives the enraged status at strength 1 for the configured number of player seconds.
        player.AddStatus(StatusKind.Enraged, 1f, CombatTuning.Current.PlayerEnrageSeconds);
        FxText(player.Position + new Vector3(0f, Player.Height, 0f), "ENRAGED", new Vector4(1f, 0.35f, 0.2f, 1f));
    }

    void TickRegenerate(in AnimCaster caster, Player player, float dt)
    {
        int tier = TierOf(caster);
        AbilityTiers.RegenerateTier regen = tier > 0 ? AbilityTiers.At(AbilityTiers.Regenerate, tier) : default;
        // Healing runs every tick as a share of maximum health. At 0.05 per second and a 0.02 s
        // tick, a 200-health caster gains 0.2.
        float share = (tier > 0 ? regen.PerSecond : CombatTuning.Current.RegeneratePerSecond) * dt;
        if (caster.Mob is { } mob) mob.Heal(mob.MaxHealth * share);
        else player.Heal(player.MaxHealth * share);
        if (tier > 0)
        {
            // The tier's creep and linger options are applied to the player argument even when the
            // caster is a mob.
            if (regen.Creep) player.WalkWhileHeld(0.5f);
            if (regen.LingerSeconds > 0f) player.MendLinger(regen.LingerSeconds, regen.PerSecond);
        }
        // Green motes appear on about 35% of ticks, not on every frame.
        if (_random.NextDouble() < 0.35)
            PuffAt(caster.Chest, 2, new Vector3(0.45f, 0.9f, 0.5f), 1.2f, -0.25f, 0.04f, false);
    }

    void ResolveBurrow(in AnimCaster caster, Player player)
    {
        int tier = TierOf(caster);
        if (tier > 0)
        {
            ResolveBurrowTiered(caster, tier);
            return;
        }
        // Without a tier only a mob burrows, and only when it has a target.
        if (caster.Mob is not { } mob) return;
        if (TargetPosition(caster, player) is not { } target) return;
        Vector3 from = mob.Feet;
        Vector3 toward = SafeDirection(from, target);
        toward.Y = 0f;
        toward = Vector3.Normalize(toward);
        // The landing spot is 1.6 m short of the target, on the side the mob came from.
        Vector3 spot = target - toward * WorldScale.ToVoxels(1.6f);
        int x = (int)MathF.Floor(spot.X);
        int z = (int)MathF.Floor(spot.Z);
        // Looks for ground from two blocks above the target, with a limit of 6. If none is found,
        // the burrow is dropped with no effects at all.
        if (MoveTerrain.SurfaceUnder(_world.GetBlock, x, (int)MathF.Floor(target.Y + 2f), z, 6) is not { } y) return;
        PuffAt(from, 20, GroundColourUnder(from), 4f, 0.9f, 0.08f);
        FxSound("step_soft", from, 0.9f, 0.1f);
        // Lands in the middle of the block column, one block above the surface found.
        mob.PlaceAt(new Vector3(x + 0.5f, y + 1f, z + 0.5f));
        PuffAt(mob.Feet, 24, GroundColourUnder(mob.Feet), 6f, 0.9f, 0.09f);
        FxSound("slam_boom", mob.Feet, 0.5f, 0.1f);
    }

    void ResolveShriek(in AnimCaster caster, Player player)
    {
        int tier = TierOf(caster);
        if (tier > 0)
        {
            ShoutAsTier(caster, player, tier);
            return;
        }
        CombatConfig config = CombatTuning.Current;
        float radius = WorldScale.ToVoxels(Dial(caster, MobSpecialAttack.Shriek, d => d.Radius, config.ShriekRadiusMetres));
        Vector3 origin = caster.Feet;
        // Targets are gathered once, at the caster's feet, before any shove moves them.
        List<ICombatTarget> targets = EnemiesInShape(caster, player, at => Vector3.Distance(at, origin) <= radius);
        FxSound(ShriekSoundOf(caster), caster.Chest, 1f, 0.06f);
        PuffAt(caster.Chest, 26, new Vector3(0.8f, 0.8f, 0.9f), 8f, -0.1f, 0.05f);
        Kick(caster.Feet, 0.04f);
        Wail(caster, radius, 5, WailSpread);
        float shove = WorldScale.ToVoxels(config.ShriekShoveBlocks);
        // At level 2 or more the shriek hurls instead of shoving, and at level 3 or more it also
        // stuns. A player caster counts as level 1 for the stun.
        bool hurls = MobSpecialAttacks.LevelOf(MobSpecialAttack.Shriek, caster.Mob?.TuningFor(MobSpecialAttack.Shriek)) >= 2;
        int level = caster.Mob == null ? 1 : MobSpecialAttacks.LevelOf(MobSpecialAttack.Shriek, caster.Mob.TuningFor(MobSpecialAttack.Shriek));
        float stun = level >= 3 ? AbilityTiers.At(AbilityTiers.Shout, level).StunSeconds : 0f;
        foreach (ICombatTarget target in targets)
        {
            Vector3 away = Vector3.Normalize(SafeDirection(origin, target.Position));
            Vector3 push = hurls
                ? away * WorldScale.ToVoxels(config.ShriekLevel2KnockMetresPerSecond) + new Vector3(0f, WorldScale.ToVoxels(config.ShriekLevel2LiftMetresPerSecond), 0f)
                : away * shove + new Vector3(0f, shove * 0.4f, 0f);
            // A hurled player takes the damage with no push, and then a separate Hurl unless it
            // cannot be moved. Every other target takes the push through ApplyDamage.
            if (hurls && target is Player hurled)
            {
                hurled.ApplyDamage(AbilityDamage(caster, player, config.ShriekDamageScale), Vector3.Zero, (ICombatTarget?)caster.Mob);
                if (!hurled.Unmovable) hurled.Hurl(push);
            }
            else
            {
                target.ApplyDamage(AbilityDamage(caster, player, config.ShriekDamageScale), push, caster.Mob);
            }
            // Every target is slowed, whatever the level.
            target.AddStatus(StatusKind.Slowed,
                Dial(caster, MobSpecialAttack.Shriek, d => d.Speed, config.ShriekSlow),
                Dial(caster, MobSpecialAttack.Shriek, d => d.Duration, config.ShriekSeconds));
            if (stun > 0f)
            {
                // Puppet mobs are never stunned.
                if (target is Player dazed) DazePlayer(dazed, stun);
                else if (target is Mob stunned && !stunned.IsPuppet) stunned.StunByAbility(stun);
            }
        }
    }

    /// <summary>Queue a wail's rings, one every <see cref="WailEvery"/> seconds.</summary>
    void Wail(in AnimCaster caster, float reach, int rings, float spread)
    {
        // The first wail has no delay and fires on the next tick; the rest follow at steps of
        // WailEvery.
        for (int i = 0; i < rings; i++)
            _wails.Add(new PendingWail
            {
                Delay = i * WailEvery, Reach = reach, Spread = spread, Mob = caster.Mob, Player = caster.Player,
            });
    }

    void TickWails(float dt)
    {
        for (int i = _wails.Count - 1; i >= 0; i--)
        {
            PendingWail wail = _wails[i];
            wail.Delay -= dt;
            if (wail.Delay > 0f) continue;
            _wails.RemoveAt(i);
            if (wail.Mob is { } mob)
            {
                // A dead caster's wails are dropped. A living caster is re-read each time, so
                // later rings follow where it now stands and faces.
                if (mob.IsAlive) WailRing(AnimCaster.Of(mob), wail.Reach, wail.Spread);
            }
            else if (wail.Player is { } man && man.IsAlive)
            {
                WailRing(AnimCaster.Of(man), wail.Reach, wail.Spread);
            }
        }
    }

    void WailRing(in AnimCaster caster, float reach, float spread)
    {
        Vector3 forward = Forward(caster);
        Vector3 mouth = MouthOf(caster);
        ThrowWailCubes(mouth, forward, reach, spread);
        // The cue is given 0 when the spread equals WailSpread, and the spread itself otherwise.
        Cue cue = Cue.Wail(mouth, forward, reach, spread == WailSpread ? 0f : spread);
        Tell(cue, null, null);
    }

    /// <summary>
    /// Throws WailCubes cubes in a circle across the facing direction. Over their 0.5 s life they
    /// travel reach forward while the circle widens from the start radius to about reach×spread.
    /// With reach 10 and spread 0.3, the flare speed is (3 − start)/0.5.
    /// </summary>
    void ThrowWailCubes(Vector3 mouth, Vector3 forward, float reach, float spread = WailSpread)
    {
        Vector3 side = new(-forward.Z, 0f, forward.X);
        float start = WorldScale.ToVoxels(0.25f);
        float speed = reach / 0.5f;
        float flare = MathF.Max(0f, reach * spread - start) / 0.5f;
        float size = WorldScale.ToVoxels(WailCubeMetres);
        for (int i = 0; i < WailCubes; i++)
        {
            float angle = i * (MathF.PI * 2f) / WailCubes;
            Vector3 around = side * MathF.Cos(angle) + Vector3.UnitY * MathF.Sin(angle);
            _particles.Add(new FxParticle
            {
                Position = mouth + around * start,
                Velocity = forward * speed + around * flare,
                Colour = WailGreen * (i % 2 == 0 ? 1f : 0.82f),
                Size = size, Lifetime = 0.5f, GravityScale = 0f,
            });
        }
    }

    /// <summary>
    /// The mouth sits a quarter metre ahead at 85% of the height, and the height is scaled by a
    /// mob's visual scale.
    /// </summary>
    internal static Vector3 MouthOf(in AnimCaster caster) =>
        caster.Feet + Forward(caster) * WorldScale.ToVoxels(0.25f)
                    + new Vector3(0f, caster.Height * (caster.Mob?.VisualScale ?? 1f) * 0.85f, 0f);
}
