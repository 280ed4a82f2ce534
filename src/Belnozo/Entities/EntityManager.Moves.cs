using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// The moves' shared reading: whose tier a clip is cast at, which way a caster faces, what a
/// move deals and whom a shape of it catches; the player's own casts; and the charged styles
/// and landings the other pieces hand on to.
/// </summary>
public sealed partial class EntityManager
{
    // ── Reading a caster ──────────────────────────────────────────────────

    /// <summary>
    /// The tier a caster plays its clip at: a player's taught tier for that very move, 0 for an
    /// untaught one, a creature, or no clip at all.
    /// </summary>
    public static int TierOf(in AnimCaster caster)
        => caster.Mob is null && caster.Player is { } player && caster.Clock.Clip is { } clip ? player.TierOf(clip.Id) : 0;

    /// <summary>The flat way a caster faces.</summary>
    private static Vector3 Forward(in AnimCaster caster)
        => new(MathF.Cos(caster.Facing), 0f, MathF.Sin(caster.Facing));

    /// <summary>One of a creature's dials for a move, where its author set it; else the tuning's own.</summary>
    private static float Dial(in AnimCaster caster, MobSpecialAttack attack, Func<AbilityTuning, float> read, float fallback)
    {
        if (caster.Mob?.TuningFor(attack) is { } dials && read(dials) > 0f) return read(dials);
        return fallback;
    }

    /// <summary>
    /// What a move deals at <paramref name="scale"/>: a creature's blow and its author's damage
    /// dial for the move, or the player's own base blow.
    /// </summary>
    private float AbilityDamage(in AnimCaster caster, Player? player, float scale)
    {
        if (caster.Mob is { } mob)
        {
            float dial = caster.Clock.Clip is { } clip && SpecialMoves.AttackFor(clip.Move) is { } attack
                && mob.TuningFor(attack) is { } tuning ? tuning.Damage : 1f;
            return mob.Damage * scale * dial;
        }
        return PlayerBaseDamage(caster.Player ?? player!) * scale;
    }

    /// <summary>
    /// Everyone a move's shape holds that the caster fights: for a creature, the living players
    /// it is not shielded from and the allies and defenders; for a player or his kin, the foes.
    /// </summary>
    private List<ICombatTarget> EnemiesInShape(in AnimCaster caster, Player? player, Func<Vector3, bool> inside)
    {
        var found = new List<ICombatTarget>();
        Mob? self = caster.Mob;
        if (self is { Ally: false })
        {
            if (player is not null)
            {
                foreach (var victim in PlayersOf(player))
                {
                    if (victim.IsAlive && !Shields(victim, self) && inside(victim.Position)) found.Add(victim);
                }
            }
            foreach (Mob other in _mobs)
            {
                if (other != self && other.IsAlive && (other.Ally || other.Defends) && inside(other.Position)) found.Add(other);
            }
            return found;
        }
        foreach (Mob other in _mobs)
        {
            // A serpent is caught where any piece of its body lies in the shape, not at its head alone.
            if (other != self && other.IsAlive && !other.Ally && !other.Defends && !other.Spared && (inside(other.Position) || other.Body?.Covered(inside) == true))
            {
                found.Add(other);
            }
        }
        return found;
    }

    /// <summary>Strikes everyone a move's shape holds, pushed away from the caster.</summary>
    private void HurtEnemies(in AnimCaster caster, Player? player, float damage, float knockBlocks, Func<Vector3, bool> inside)
    {
        HurtEnemiesCaught(in caster, player, damage, knockBlocks, inside);
    }

    /// <summary>
    /// Strikes everyone a move's shape holds and says who: a player's blow lands through his own
    /// pipe, so a kill is his; anyone else's lands plainly.
    /// </summary>
    private List<ICombatTarget> HurtEnemiesCaught(in AnimCaster caster, Player? player, float damage, float knockBlocks,
        Func<Vector3, bool> inside)
    {
        List<ICombatTarget> caught = EnemiesInShape(in caster, player, inside);
        Player? striker = caster.Player ?? (caster.Mob is null ? player : null);
        Vector3 from = caster.Feet;
        foreach (ICombatTarget target in caught)
        {
            Vector3 away = Vector3.Normalize(SafeDirection(from, target.Position));
            Vector3 knock = away * WorldScale.ToVoxels(knockBlocks) + new Vector3(0f, WorldScale.ToVoxels(knockBlocks * 0.3f), 0f);
            if (target is Mob mob && striker is not null)
            {
                StrikeMobFromPlayer(mob, damage, knock, striker);
                continue;
            }
            float before = target.Health;
            target.ApplyDamage(damage, knock, caster.Mob);
            ShowDamageTaken(target, target.Position, before - target.Health);
        }
        return caught;
    }

    // ── The player's casts ────────────────────────────────────────────────

    /// <summary>
    /// Casts an ability of the player's by its clip's id. Refused for an unknown or untaught
    /// move, over a clip already playing (a landing's hunch gives way), in a smash, on cooldown
    /// (a re-leap's window aside), for a chain with nothing in reach, and on a bar that cannot
    /// pay; a refusal costs nothing.
    /// </summary>
    public bool TryCast(Player player, string id)
    {
        if (string.IsNullOrEmpty(id) || !player.IsAlive || player.Smash != SmashPhase.None) return false;
        if (AnimationLibrary.TryGet(id) is not { } clip || SpecialMoves.IsCreatureCut(id)) return false;
        bool move = clip.Move != MoveKind.None;
        if (move && !player.Knows(id) && !player.UnlockedAll)
        {
            Say(player, player.Position + new Vector3(0f, Player.Height, 0f), "NOT LEARNED", new Vector4(0.9f, 0.6f, 0.3f, 1f));
            return false;
        }
        if (player.Animation.IsPlaying && !player.Animation.Is("land")) return false;
        bool reLeap = ReLeapOpen(player, id);
        if (player.CooldownOf(id) > 0f && !reLeap) return false;

        int tier = player.TierOf(id);
        CombatConfig tuning = CombatTuning.Current;
        float? aim = clip.Move switch
        {
            MoveKind.Chains => TierReach(MoveKind.Chains, tier, tuning.PlayerChainReachMetres),
            MoveKind.Leap => TierReach(MoveKind.Leap, tier, 14f),
            MoveKind.BoulderHeave => tier > 0 ? BoulderRangeOf(player, id) : 24f,
            MoveKind.Burrow => tier > 0 ? BurrowRangeOf(player, id) : 20f,
            MoveKind.VenomSpit => 18f,
            _ => null,
        };
        Mob? target = aim is { } metres ? NearestMobInFront(player, metres, true) : null;
        // A chain that catches nothing is no cast at all.
        if (clip.Move == MoveKind.Chains && target is null) return false;
        // Nor is a burrow with no quarry to come up behind: it is refused, and said so.
        if (clip.Move == MoveKind.Burrow && target is null)
        {
            Say(player, player.Position + new Vector3(0f, Player.Height, 0f), "NO TARGET", new Vector4(0.9f, 0.6f, 0.3f, 1f));
            return false;
        }
        // A re-leap is let past the cooldown, not past the bill: every cast pays its stamina.
        if (move && !player.TrySpendSpecialMoveStamina()) return false;
        // A move is done with the hands, so it takes the weapon out; an emote leaves it away.
        if (move) player.DrawWeapon();

        AnimationClip played = TieredClip(clip, tier);
        BeginTieredCast(player, played);
        player.Animation.Start(played, target);
        // Read before the cooldown starts, so a leap begun on its own cooldown counts as the re-leap.
        StartedTieredMove(player, id, played, tier, target!);
        if (move) player.StartCooldown(id, played.Duration + tuning.SpecialMoveCooldownSeconds);
        return true;
    }

    /// <summary>
    /// Starts the player's plain shriek, taught or not and with no cooldown or cost: its wail,
    /// shove and slow land through the clip's "shriek" beat like any other cast's.
    /// </summary>
    public void CastShriek(Player player)
    {
        if (!player.IsAlive || AnimationLibrary.TryGet("shriek") is not { } clip) return;
        player.Animation.Start(clip, null);
    }

    /// <summary>The nearest mob within <paramref name="metres"/> ahead of the player; only his foes when <paramref name="foesOnly"/>.</summary>
    private Mob? NearestMobInFront(Player player, float metres, bool foesOnly)
    {
        foreach (Mob mob in NearestMobsInFront(player, metres, int.MaxValue))
        {
            if (!foesOnly || !mob.Ally && !mob.Defends && !mob.Spared) return mob;
        }
        return null;
    }

    // ── Chains ────────────────────────────────────────────────────────────

    /// <summary>
    /// The chain's window: a tiered player's by its row; a creature's drags the captain it
    /// caught toward it; an untiered player's drags the mob his cast named.
    /// </summary>
    private void TickChains(in AnimCaster caster, Player player)
    {
        int tier = TierOf(caster);
        if (tier > 0)
        {
            ChainsAsTier(caster, player, tier);
            return;
        }
        AnimationClock clock = caster.Clock;
        float reveal = clock.SecondsLeftInWindow("chain");
        float stop = WorldScale.ToVoxels(1.5f);
        if (caster.Mob is { } mob)
        {
            Player caught = clock.Target as Player ?? player;
            if (!caught.IsAlive || Shields(caught, mob))
            {
                clock.Target = null;
                return;
            }
            _chains.Add(new ChainLink(caster.Chest, caught.Position + new Vector3(0f, Player.Height * 0.6f, 0f), clock.Progress));
            if (!caught.Unmovable && SpecialMoves.ChainPull(caster.Feet, caught.Position, reveal, stop) is { } drag)
            {
                caught.Yank(drag);
            }
            return;
        }
        if (clock.Target is not Mob held || !held.IsAlive || !_mobs.Contains(held))
        {
            clock.Target = null;
            return;
        }
        _chains.Add(new ChainLink(caster.Chest, held.Position, clock.Progress));
        if (!held.IsPuppet && !PuppetsOnly && SpecialMoves.ChainPull(caster.Feet, held.Feet, reveal, stop) is { } pull)
        {
            held.Yank(pull);
        }
    }

    // ── Boulders and impacts ──────────────────────────────────────────────

    /// <summary>
    /// The boulder heave: a chunk torn from the ground ahead and lobbed at the target. A tiered
    /// player's heave is its row's.
    /// </summary>
    private void ResolveBoulderHeave(in AnimCaster caster, Player player)
    {
        int tier = TierOf(caster);
        if (tier > 0)
        {
            ResolveBoulderHeaveTiered(caster, player, tier);
            return;
        }
        CombatConfig config = CombatTuning.Current;
        Vector3 forward = Forward(caster);
        Vector3 impact = TargetPosition(caster, player)
            ?? caster.Feet + forward * WorldScale.ToVoxels(14f) + new Vector3(0f, caster.Height * 0.5f, 0f);
        Vector3 cell = caster.Feet + forward * WorldScale.ToVoxels(1.2f);
        int cx = (int)MathF.Floor(cell.X), cz = (int)MathF.Floor(cell.Z);
        if (SurfaceUnder(cx, (int)MathF.Floor(caster.Feet.Y + 0.5f), cz, 6) is not { } top)
        {
            if (caster.IsPlayer)
                FxText(caster.Feet + new Vector3(0f, caster.Height, 0f), "NO GROUND", new Vector4(0.7f, 0.7f, 0.75f, 1f));
            return;
        }
        var crater = MoveTerrain.CraterCells(_world.GetBlock, cx, top, cz);
        crater.RemoveAll(c => LockedCell?.Invoke(c.X, c.Y, c.Z) ?? false);
        if (crater.Count == 0) return;
        BlockType primary = MoveTerrain.DominantBlock(crater);
        var torn = new List<(int X, int Y, int Z, BlockType Being)>(crater.Count);
        foreach (var (x, y, z, _) in crater) torn.Add((x, y, z, BlockType.Air));
        Scar(torn, config.BoulderDivotSeconds);
        PuffAt(new Vector3(cx + 0.5f, top + 1f, cz + 0.5f), 26, Blocks.Palette[(int)primary], 5f, 0.85f, 0.08f);

        Projectile p = Lob(caster.Chest + forward * WorldScale.ToVoxels(0.6f), impact, WorldScale.ToVoxels(config.BoulderSpeedMetres));
        p.Damage = AbilityDamage(caster, player, config.BoulderDamageScale);
        p.KnockbackBlocks = 3f;
        p.Block = primary;
        p.Lumps = crater.Select(t => new Vector3(t.X - cx, t.Y - top + 1, t.Z - cz) * WorldScale.ToVoxels(0.34f)).ToArray();
        p.Shooter = caster.Mob;
        p.Owner = caster.Player;
        _projectiles.Add(p);
        if (caster.Mob != null) ProjectileLoosed?.Invoke(p);
        FxSound("rock_rip", caster.Feet, 0.9f, 0.07f);
        FxSound("rock_throw", caster.Chest, 1f, 0.08f);
    }

    /// <summary>
    /// A boulder coming down: it shatters, and whoever stands in its core is struck - by the
    /// creature that threw it, or by the player. A tiered one lands by its row.
    /// </summary>
    private void BoulderLanded(Projectile p, Vector3 at, Player player)
    {
        if (p.Tier > 0)
        {
            BoulderLandedTiered(p, at, player);
            return;
        }
        if (p.Cosmetic && PuppetsOnly)
        {
            // A client's picture of a shot lands for its own eyes alone: the splash is the server's, told by it.
            bool was = _presenting;
            _presenting = true;
            try { ShatterBoulder(p, at); Kick(at, 0.035f); }
            finally { _presenting = was; }
            return;
        }
        ShatterBoulder(p, at);
        Kick(at, 0.035f);
        if (p.Cosmetic) return;
        float core = WorldScale.ToVoxels(2.2f);
        AnimCaster caster = p.Shooter is { } thrower
            ? new AnimCaster(at, thrower.Height, thrower.Facing, null, thrower, thrower.Animation)
            : new AnimCaster(at, Player.Height, 0f, p.Owner ?? player, null, (p.Owner ?? player).Animation);
        HurtEnemies(in caster, player, p.Damage, p.KnockbackBlocks, position => Vector3.Distance(position, at) <= core);
    }

    /// <summary>Where a shot strikes: its sound and a little dust, here and for the crew.</summary>
    private void ImpactPuff(Vector3 at, ProjectileKind kind) => FxImpact(at, kind);

    /// <summary>A small burst of the ground's own dust where something struck; drawn here only.</summary>
    private void ImpactDust(Vector3 at, int count)
    {
        Vector3 colour = GroundColourUnder(at);
        for (int i = 0; i < count; i++)
        {
            float angle = (float)(_random.NextDouble() * MathF.Tau);
            var outward = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
            float shade = 0.8f + (float)_random.NextDouble() * 0.4f;
            _particles.Add(new FxParticle
            {
                Position = at,
                Velocity = outward * WorldScale.ToVoxels(1.5f + (float)_random.NextDouble() * 1.5f)
                         + new Vector3(0f, WorldScale.ToVoxels(1f + (float)_random.NextDouble() * 1.5f), 0f),
                Colour = colour * shade,
                Size = WorldScale.ToVoxels(0.05f) * (0.7f + (float)_random.NextDouble() * 0.6f),
                Lifetime = 0.3f + (float)_random.NextDouble() * 0.3f,
                GravityScale = 0.8f,
            });
        }
    }

    /// <summary>The blocks a creature's death burst is coloured from, by what it is made of.</summary>
    private static BlockType[] BurstBlocks(MobSpecies species) => species switch
    {
        MobSpecies.Slime => new[] { BlockType.SlimeBody, BlockType.SlimeBody, BlockType.Eye },
        MobSpecies.Wolf => new[] { BlockType.Fur, BlockType.FurDark, BlockType.Claw },
        MobSpecies.Skeleton => new[] { BlockType.Bone, BlockType.Bone, BlockType.Dark },
        MobSpecies.Brute => new[] { BlockType.Skin, BlockType.Hair, BlockType.Leather },
        MobSpecies.Sheep => new[] { BlockType.White, BlockType.White, BlockType.Fur },
        MobSpecies.Boar => new[] { BlockType.FurDark, BlockType.Fur, BlockType.Claw },
        MobSpecies.Stag => new[] { BlockType.Fur, BlockType.FurDark, BlockType.Bone },
        MobSpecies.Scorpion => new[] { BlockType.Dark, BlockType.Claw, BlockType.Sandstone },
        MobSpecies.Vulture => new[] { BlockType.FurDark, BlockType.Bone, BlockType.Claw },
        MobSpecies.Yeti => new[] { BlockType.White, BlockType.Snow, BlockType.Fur },
        _ => new[] { BlockType.MatPrimary, BlockType.MatSecondary, BlockType.MatAccent },
    };

    // ── The charged styles the others hand on to ──────────────────────────

    /// <summary>
    /// Take 5: the Pickaxe - Rockbreaker. The cut strikes what is in reach; the rock it bursts a
    /// little ahead strikes what stands round it, for less.
    /// </summary>
    private void Rockbreaker(Player player, in ChargeEvent e, in ChargeNumbers n, Vector3 origin, Vector3 forward)
    {
        var at = origin + forward * WorldScale.ToVoxels(RockbreakerAheadMetres);
        float reach = WorldScale.ToVoxels(n.Reach);
        float burst = WorldScale.ToVoxels(RockbreakerBurstMetres * (0.7f + 0.3f * n.Power));
        FxSoundPitched("rock_rip", at, 0.8f * CombatTuning.Current.ChargeVolume, 0.95f);
        FxSound("hit_hard", at, 0.85f, ReloadAfterRecoil);
        PuffAt(at + new Vector3(0f, WorldScale.ToVoxels(0.1f), 0f), 16, GroundColourUnder(at), 4f, 0.8f, 0.08f, false);
        if (!PuppetsOnly)
        {
            foreach (var mob in _mobs.ToArray())
            {
                if (!ChargeCanStrike(mob)) continue;
                bool cut = InFlatCone(origin, forward, mob, reach, 0.8f);
                // The burst is only asked where the cut missed, so no mob is struck twice.
                bool burstHit = !cut && DistanceToBox(at, mob) <= burst;
                if (cut || burstHit)
                {
                    StrikeCharged(player, mob, e.Weapon, n.Damage * (cut ? 1f : 0.7f),
                        n.Knock * (cut ? 1f : 0.6f), n.Stagger * (cut ? 1.2f : 0.8f));
                }
            }
        }
        ChargeKick(at, true);
    }

    /// <summary>
    /// Take 2: the heavy maul - Earthsplitter. It comes down ahead with a ring of shock, and a
    /// crack runs on from it; the ring strikes in full, the crack's run for less.
    /// </summary>
    private void Earthsplitter(Player player, in ChargeEvent e, in ChargeNumbers n, Vector3 origin, Vector3 forward)
    {
        var at = origin + forward * WorldScale.ToVoxels(n.Reach * 0.6f);
        float ring = WorldScale.ToVoxels(2f + 1f * n.Power);
        float run = WorldScale.ToVoxels(7f * (0.7f + 0.3f * n.Power));
        FxSound("slam_boom", at, 1f, 0.06f);
        FxSoundPitched("smash_thud", at, 0.9f * CombatTuning.Current.ChargeVolume, 0.9f);
        SpawnCrack(at, forward, run, WorldScale.ToVoxels(0.6f), 6f);
        PuffAt(at, SmashPuffsTwoHanded, GroundColourUnder(origin), 6f, 0.9f, WailCubeMetres, true);
        if (!PuppetsOnly)
        {
            foreach (var mob in _mobs.ToArray())
            {
                if (!ChargeCanStrike(mob)) continue;
                bool shock = DistanceToBox(at, mob) <= ring;
                bool split = !shock && InFlatLine(at, forward, mob, run, WorldScale.ToVoxels(1f));
                if (shock || split)
                {
                    StrikeCharged(player, mob, e.Weapon, n.Damage * (shock ? 1f : 0.6f),
                        n.Knock * (shock ? 1f : 0.4f), n.Stagger * (shock ? 1.4f : 0.8f));
                }
            }
        }
        ChargeKick(at, true);
    }

    /// <summary>
    /// The second stroke brings down what the first threw up: the rest of the blow, and a body
    /// still aloft is thrown back at the ground.
    /// </summary>
    private void SkyrendSmashesDown(Player player, in ChargeEvent e, in ChargeNumbers n, Vector3 origin, Vector3 forward, float range)
    {
        FxSound("slam_boom", origin + forward * range * 0.5f, 0.9f, 0.06f);
        PuffAt(origin + forward * range * 0.5f, 20, GroundColourUnder(origin), 6f, 0.9f, 0.08f, true);
        if (!PuppetsOnly)
        {
            foreach (var mob in _mobs.ToArray())
            {
                // A body up in the air is caught a little wider, since it has been thrown about.
                bool aloft = !mob.OnGround && DistanceToBox(origin, mob) <= range * 1.5f;
                if (!ChargeCanStrike(mob) || !(aloft || InFlatCone(origin, forward, mob, range, 1.4f))) continue;
                StrikeCharged(player, mob, e.Weapon, n.Damage * (1f - SkyrendCutShare), n.Knock, n.Stagger);
                if (mob.IsAlive && !mob.OnGround)
                {
                    mob.Fling(new Vector3(0f, -WorldScale.ToVoxels(SkyrendSmashMetresPerSecond), 0f));
                }
            }
        }
        ChargeKick(origin, true);
    }
}
