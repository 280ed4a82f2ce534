/*
 * Runs mob special moves for one step of dt, player melee blows on mobs, ranged shots, and thrown
 * spears. DriveAbilities works down a priority ladder: a running charge, a slam countdown, stun or
 * flinch, queued leap and rider moves, the tail whack, then a cooldown-gated random pick among
 * eligible moves. Its local TryCast is the gate every move passes through to start. StrikeMob
 * builds a HitContext and runs weapon effects before and after the damage lands. FireRanged spends
 * arrows or a loaded musket into _projectiles. ThrowSpear moves the held spear into _spears,
 * TickSpears sub-steps it until it sticks, and SpearInReach and RetrieveSpear hand it back.
 */
using System.Numerics;
using Belnozo.Audio;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>Projectiles, mobs, and contact damage — the world's population.</summary>
public sealed partial class EntityManager
{
    /// <summary>
    /// Each early return ends the mob's turn, so the order of the blocks below is their priority.
    /// The distance is measured once here and read again inside the TryCast closure.
    /// </summary>
    private void DriveAbilities(Mob mob, float dt, Player player, bool playerAlive)
    {
        float distance = mob.ReachTo(player.Position);
        // The cooldown is floored at zero, so 0.1 left with dt 0.3 becomes 0 rather than -0.2.
        mob.AbilityCooldown = MathF.Max(0f, mob.AbilityCooldown - dt);
        // Below 40 percent health an enraging boss flares up, once.
        if (SpecialMoves.Has(mob, MobSpecialAttack.Enrage) && !mob.Enraged && mob.Health < mob.MaxHealth * 0.4f)
        {
            // Setting Enraged makes the test above fail from now on, which keeps the flare to a
            // single time.
            mob.Enraged = true;
            FxText(mob.Position + new Vector3(0f, mob.Height, 0f), "ENRAGED", new Vector4(1f, 0.35f, 0.2f, 1f));
            FxSound(mob.Kind.Voice, mob.Position, 1f, 0.05f);
        }
        // While a charge runs the mob does nothing else, because this block always returns.
        if (mob.ChargeTime > 0f)
        {
            mob.ChargeTime -= dt;
            // The charge finishes with a closing fissure and a halt only when the timer has run
            // out while the animation still holds the body. Otherwise the mob keeps driving this
            // step.
            if (mob.ChargeTime <= 0f && mob.Animation.HoldsBody)
            {
                LayChargeFissure(mob, finish: true);
                mob.Halt();
            }
            else
            {
                if (mob.Brawls)
                {
                    // The brawler's lunge is a run — five times the trot — and it
                    // rips the ground as it goes.
                    mob.Drive(_world, mob.ChargeDirection, mob.Kind.ChaseSpeed * 5f);
                    LayChargeFissure(mob, finish: false);
                }
                else
                    mob.Drive(_world, mob.ChargeDirection, mob.Kind.ChaseSpeed * 3f);
                // Half the mob's width spans its box from the feet out to each side and up to its
                // height.
                float half = mob.Kind.Width * 0.5f;
                // ChargeStruck holds a charge to one hit, and the loop breaks after the first
                // target it lands on.
                if (!mob.ChargeStruck)
                    foreach (var candidate in PlayersOf(player))
                    {
                        // The local player's liveness comes from playerAlive, while every other
                        // candidate uses its own IsAlive. Shielded candidates are passed over.
                        if (!(candidate == player ? playerAlive : candidate.IsAlive)
                            || Shields(candidate, mob))
                            continue;
                        // Clamping the candidate's position into the mob's box gives the box's
                        // nearest point. A candidate standing inside the box gets distance 0 and
                        // is hit, and anyone under 1.2 metres away counts as contact.
                        Vector3 nearest = Vector3.Clamp(candidate.Position,
                            mob.Feet - new Vector3(half, 0f, half), mob.Feet + new Vector3(half, mob.Height, half));
                        if (Vector3.Distance(nearest, candidate.Position) >= WorldScale.ToVoxels(1.2f))
                            continue;
                        // The brawler throws the target down the lane it ran, rising
                        // as it goes; the imp's charge plays its bump and carries on.
                        mob.ChargeStruck = true;
                        if (mob.Brawls)
                        {
                            Vector3 at = candidate.Position;
                            // The lane is the flattened run direction. If that is nearly zero
                            // (squared length ≤ 1e-6), it falls back to the flattened direction
                            // from the mob to the target.
                            Vector3 run = new Vector3(mob.ChargeDirection.X, 0f, mob.ChargeDirection.Z);
                            Vector3 lane = run.LengthSquared() > 1e-6f
                                ? Vector3.Normalize(run)
                                : Vector3.Normalize(SafeDirection(mob.Position, candidate.Position) with { Y = 0f });
                            // Both branches deal 1.5 times the mob's damage. Here the knockback
                            // passed in is zero because the throw comes from Hurl instead, and
                            // Hurl is skipped for unmovable targets.
                            candidate.ApplyDamage(mob.Damage * 1.5f, Vector3.Zero, mob);
                            // The throw is BrawlerChargeThrowMetres along the lane plus 10 metres
                            // upward, both converted to voxels.
                            if (!candidate.Unmovable)
                                candidate.Hurl(lane * WorldScale.ToVoxels(BrawlerChargeThrowMetres)
                                    + Vector3.UnitY * WorldScale.ToVoxels(10f));
                            FxSound("slam_boom", at, 1f, 0.06f);
                            FxSound("hit_hard", at, 0.8f, 0.05f);
                            PuffAt(at, 30, GroundColourUnder(candidate.Position), 7f, 0.9f, WailCubeMetres, ring: true);
                            Kick(at, ReloadAfterRecoil);
                        }
                        else
                        {
                            // The imp's bump knocks the target 8 metres' worth of voxels directly
                            // away from the mob.
                            Vector3 knock = Vector3.Normalize(SafeDirection(mob.Position, candidate.Position));
                            candidate.ApplyDamage(mob.Damage * 1.5f, knock * WorldScale.ToVoxels(8f), mob);
                        }
                        Say(candidate, candidate.Position, "CHARGED!", new Vector4(1f, 0.45f, 0.4f, 1f));
                        break;
                    }
            }
            // The charge consumes the turn whether or not anything was struck.
            return;
        }
        // During the slam windup the mob is held in place every step. When the timer crosses zero,
        // the slam resolves once through a caster snapshot of the mob.
        if (mob.SlamTime > 0f)
        {
            mob.SlamTime -= dt;
            mob.Halt();
            if (mob.SlamTime <= 0f)
            {
                var cast = AnimCaster.Of(mob);
                ResolveSlam(in cast, player, playerAlive);
            }
            return;
        }
        // Stunned or flinching mobs start nothing, but only a flinch clears their queued wails.
        if (mob.StunnedFor > 0f || mob.FlinchFor > 0f)
        {
            if (mob.FlinchFor > 0f)
                _wails.RemoveAll(w => w.Mob == mob);     // a flinch cuts off the mob's pending wails
            return;
        }
        // The flag is cleared before the conditions are checked, so a request that cannot be met
        // now is dropped rather than retried.
        if (mob.LeapHomeDue)
        {
            mob.LeapHomeDue = false;
            if (playerAlive && mob.State is MobState.Chase or MobState.Recover && mob.OnGround && !mob.SuperLeaping
                && GunslingerHomeSpot(mob) is { } spot)
            {
                PuffAt(mob.Feet, 14, GroundColourUnder(mob.Feet), 2.6f, 0.4f, 0.045f, ring: true);
                mob.SuperLeap(spot, SuperLeapAirSeconds, homeward: true);
                Console.WriteLine($"Boss: {mob.Kind.Name} leaps back over his walls.");
                return;
            }
        }
        if (mob.SuperLeapDue)
        {
            // Like the homeward flag, this request is used up whatever happens. The super leap
            // needs a landing spot, and failing that the escape Shriek is tried.
            mob.SuperLeapDue = false;
            if (playerAlive && mob.State is MobState.Chase or MobState.Recover && mob.OnGround && !mob.SuperLeaping)
            {
                // first chance: the super leap, if there is a spot to land on.
                if (mob.SuperLeapReady && GunslingerSuperLeapSpot(mob, player.Position) is { } ring)
                {
                    PuffAt(mob.Feet, 14, GroundColourUnder(mob.Feet), 2.6f, 0.4f, 0.045f, ring: true);
                    mob.SuperLeap(ring, SuperLeapAirSeconds, homeward: false);
                    return;
                }
                // otherwise an escape Shriek, and only from its second level.
                if (mob.EscapeShriekReady
                    && SpecialMoves.Has(mob, MobSpecialAttack.Shriek)
                    && MobSpecialAttacks.LevelOf(MobSpecialAttack.Shriek, mob.TuningFor(MobSpecialAttack.Shriek)) >= 2
                    && (MoveAllowed?.Invoke(mob, MobSpecialAttack.Shriek) ?? true)
                    && TryCast(MobSpecialAttack.Shriek))
                {
                    // The escape is recorded separately from the cast, and MoveStarted lets
                    // listeners react to the new move.
                    mob.NoteEscapeShriek();
                    mob.NoteCast(MobSpecialAttack.Shriek);
                    MoveStarted?.Invoke(mob, MobSpecialAttack.Shriek);
                    return;
                }
            }
        }
        // The landing only raises dust and does not end the turn.
        if (mob.SuperLeapLanded)
        {
            mob.SuperLeapLanded = false;
            PuffAt(mob.Feet, MaxPuddles, GroundColourUnder(mob.Feet), 3f, 0.5f, 0.045f, ring: true);
        }
        // the chain-pull rider: once the chain window has passed, a ground slam may follow.
        if (mob.ChainPullSeen && !mob.Animation.InWindow("chain"))
        {
            // The flag is cleared as soon as the chain window is over, so the slam rider gets one
            // try per chain.
            mob.ChainPullSeen = false;
            if (playerAlive && SpecialMoves.Has(mob, MobSpecialAttack.GroundSlam)
                && (MoveAllowed?.Invoke(mob, MobSpecialAttack.GroundSlam) ?? true)
                && TryCast(MobSpecialAttack.GroundSlam))
            {
                mob.NoteCast(MobSpecialAttack.GroundSlam);
                MoveStarted?.Invoke(mob, MobSpecialAttack.GroundSlam);
                return;
            }
        }
        // a queued move restarts at once, with no cooldown.
        if (mob.MoveToRestart is { } restart)
        {
            // The restart is cleared first, so a restart that cannot start is not retried.
            mob.MoveToRestart = null;
            if (playerAlive && mob.State is MobState.Chase or MobState.Recover
                && (MoveAllowed?.Invoke(mob, restart) ?? true) && TryCast(restart))
            {
                mob.NoteCast(restart);
                MoveStarted?.Invoke(mob, restart);
                return;
            }
        }
        // The tail whack skips both the ability cooldown and the reach gate below. It needs a
        // body, no animation playing, and TailWhackDue to agree.
        if (playerAlive && mob.Body is not null && !mob.SuperLeaping && !mob.Animation.IsPlaying
            && mob.State is MobState.Chase or MobState.Recover
            && SpecialMoves.Has(mob, MobSpecialAttack.TailWhack) && TailWhackDue(mob, player)
            && (MoveAllowed?.Invoke(mob, MobSpecialAttack.TailWhack) ?? true)
            && TryCast(MobSpecialAttack.TailWhack))
        {
            mob.NoteCast(MobSpecialAttack.TailWhack);
            MoveStarted?.Invoke(mob, MobSpecialAttack.TailWhack);
            return;
        }
        // Every move from here on shares one gate: cooldown spent, chasing or recovering, player
        // alive, and not mid super leap.
        if (mob.AbilityCooldown > 0f || mob.State is not (MobState.Chase or MobState.Recover) || !playerAlive
            || mob.SuperLeaping)
            return;
        CombatConfig tuning = CombatTuning.Current;
        float melee = mob.Kind.AttackRange * tuning.MobAttackRangeScale;
        float reachHeight = mob.Kind.Height;
        // The mob picks a move only when the player is beyond melee reach, or when it is at least
        // halfway through recovering. With reach 2 and distance 3, away is true.
        bool away = distance > melee;
        if (!(away || (mob.State == MobState.Recover && mob.RecoverFraction >= 0.5f)))
            return;
        // the venom-fall answers only after four seconds of engagement.
        if (SpecialMoves.Has(mob, MobSpecialAttack.VenomFall) && mob.EngagedSeconds >= 4f && VenomFallDue(mob)
            && (MoveAllowed?.Invoke(mob, MobSpecialAttack.VenomFall) ?? true) && TryCast(MobSpecialAttack.VenomFall))
        {
            mob.NoteCast(MobSpecialAttack.VenomFall);
            MoveStarted?.Invoke(mob, MobSpecialAttack.VenomFall);
            return;
        }
        // A boss in its first RetrieveAfterSeconds of engagement is contested, which keeps chains,
        // burrow, leap, charge, shackle and shriek out of the pool below.
        bool contested = mob.IsBoss && mob.EngagedSeconds < tuning.RetrieveAfterSeconds;
        List<MobSpecialAttack> candidates = new();
        // A keep-away mob that has the leap decides why it would or would not leap.
        if (mob.KeepsAwayMetres > 0f && SpecialMoves.Has(mob, MobSpecialAttack.Leap))
        {
            // The reason is "far" at half the keep-away distance or more, measured in voxels.
            // Below that it is "story" only when MoveAllowed explicitly returns false, and
            // "nowhere" otherwise, including when no MoveAllowed is attached.
            mob.LeapWhy = distance >= WorldScale.ToVoxels(mob.KeepsAwayMetres) * 0.5f
                ? "far" : MoveAllowed?.Invoke(mob, MobSpecialAttack.Leap) == false ? "story" : "nowhere";
            if (mob.LeapWhy == "nowhere" && Equipped(MobSpecialAttack.GroundSlam))
            {
                // the slam goes off instead, but only once between two leaps.
                if ((MoveAllowed?.Invoke(mob, MobSpecialAttack.GroundSlam) ?? true)
                    && mob.LastCastOf(MobSpecialAttack.GroundSlam) <= mob.LastCastOf(MobSpecialAttack.Leap)
                    && TryCast(MobSpecialAttack.GroundSlam))
                {
                    mob.LeapWhy = "slammed";
                    mob.NoteCast(MobSpecialAttack.GroundSlam);
                    MoveStarted?.Invoke(mob, MobSpecialAttack.GroundSlam);
                    return;
                }
            }
            if (mob.LeapWhy == "nowhere" && GunslingerLeapSpot(mob, player.Position) is { } pounce)
            {
                // LeapTo is set before TryCast so that TryCast treats the move as a spot leap and
                // skips the reach check. It is cleared again if the cast fails.
                mob.LeapTo = pounce;
                if (TryCast(MobSpecialAttack.Leap))
                {
                    mob.LeapWhy = "leapt";
                    mob.NoteCast(MobSpecialAttack.Leap);
                    MoveStarted?.Invoke(mob, MobSpecialAttack.Leap);
                    return;
                }
                mob.LeapWhy = "no clip";
                mob.LeapTo = null;
            }
            // nowhere to leap to: ask for the super leap
            if (mob.LeapWhy == "nowhere")
                mob.RequestSuperLeap();
        }
        // Each Consider adds a move when its condition holds, the mob has the move, and
        // MoveAllowed does not forbid it. SummonKin needs health below 70 percent and Regenerate
        // below 50 percent.
        Consider(MobSpecialAttack.Chains, !contested);
        Consider(MobSpecialAttack.Burrow, !contested);
        // a keep-away mob leaves the lateral leap out.
        Consider(MobSpecialAttack.Leap, !contested && mob.KeepsAwayMetres <= 0f);
        Consider(MobSpecialAttack.Charge, !contested);
        Consider(MobSpecialAttack.Shackle, !contested);
        Consider(MobSpecialAttack.SummonKin, mob.Health < mob.MaxHealth * 0.7f);
        Consider(MobSpecialAttack.Regenerate, mob.Health < mob.MaxHealth * 0.5f);
        Consider(MobSpecialAttack.BoulderHeave, true);
        Consider(MobSpecialAttack.VenomSpit, true);
        Consider(MobSpecialAttack.Fissure, true);
        Consider(MobSpecialAttack.GroundSlam, true);
        Consider(MobSpecialAttack.Shriek, !contested);
        Consider(MobSpecialAttack.Whirlwind, true);
        Consider(MobSpecialAttack.TailSwipe, true);
        // The previous move is sorted to the back and the rest are shuffled by a random key. With
        // candidates Charge and Fissure after a Charge, Fissure is tried first.
        IEnumerable<MobSpecialAttack> ordered = candidates
            .OrderBy(move => move == mob.LastMove ? 1 : 0)
            .ThenBy(_ => _random.Next());
        // The first candidate that TryCast accepts starts. If none is accepted, the turn passes
        // with no move.
        foreach (MobSpecialAttack move in ordered)
        {
            if (!TryCast(move))
                continue;
            mob.NoteCast(move);
            MoveStarted?.Invoke(mob, move);
            return;
        }
        return;

        // Collects a move into this turn's candidate list when its gate and the story hook allow
        // it.
        void Consider(MobSpecialAttack move, bool inReach)
        {
            if (inReach && SpecialMoves.Has(mob, move) && (MoveAllowed?.Invoke(mob, move) ?? true))
                candidates.Add(move);
        }

        bool Equipped(MobSpecialAttack move) => SpecialMoves.Has(mob, move);

        // A move begins only while the body is free, when a bound creature is not asked to charge
        // or leap, and with the player inside the move's reach band.
        bool TryCast(MobSpecialAttack attack)
        {
            // These checks run in order: the body must be free, a bound mob may not charge or
            // leap, and the player must be in the move's reach band unless one of the exemptions
            // below applies.
            if (mob.Animation.HoldsBody) return false;
            if (mob.NoChargeOrLeap && attack is MobSpecialAttack.Charge or MobSpecialAttack.Leap) return false;
            CombatConfig dials = CombatTuning.Current;
            float swing = mob.Kind.AttackRange * dials.MobAttackRangeScale;
            // The radius comes from the mob's own tuning only when it is positive. Otherwise null
            // is passed to the reach test.
            float? radius = mob.TuningFor(attack) is { Radius: > 0f } own ? own.Radius : null;
            // A leap to a spot of its own choosing is aimed at the spot, not at the player.
            bool toSpot = attack == MobSpecialAttack.Leap && mob.LeapTo is not null;
            // The tail whack is thrown at whoever stands in its disc about where the tail whips from, which
            // TailWhackDue has measured already.
            bool whips = attack == MobSpecialAttack.TailWhack && mob.Body is { Ready: true };
            if (!toSpot && !whips && !SpecialMoves.InReach(attack, distance, swing, mob.Kind.Height, dials, radius)) return false;
            // The timers below are set only after TryStart succeeds, so a refused start leaves
            // them untouched.
            if (!SpecialMoves.TryStart(mob, attack, player)) return false;
            if (attack == MobSpecialAttack.TailWhack)
                mob.TailWhackWait = mob.TuningFor(attack) is { Cooldown: > 0f } whack ? whack.Cooldown : SerpentMoves.WhackCooldownSeconds;
            if (attack == MobSpecialAttack.VenomFall)
            {
                mob.FallCasts++;
                // A venom fall is counted and given its fixed wait here, which VenomFallDue can
                // consult later.
                mob.FallWait = SerpentMoves.FallCooldownSeconds;
            }
            return true;
        }
    }

    private void StrikeMob(Player player, Mob mob, in StruckBlow blow, ItemDefinition weapon)
    {
        // Stats are read for the weapon that struck, so the blow uses that weapon's numbers.
        StatBlock stats = player.Equipment.StatsFor(weapon);
        CombatConfig tuning = CombatTuning.Current;
        // Nearby targets for effects are every live, non-defending mob, and this includes the one
        // being struck.
        List<ICombatTarget> nearby = _mobs.Where(m => m.IsAlive && !m.Defends).Cast<ICombatTarget>().ToList();
        Vector3 direction = Vector3.Normalize(SafeDirection(player.Position, mob.Position));
        bool crit = player.RollCrit(_random, stats[StatKind.CritChance]);
        HitContext ctx = new HitContext
        {
            Attacker = player,
            Target = mob,
            Direction = direction,
            NearbyTargets = nearby,
            BaseDamage = (stats[StatKind.Damage] + player.AttributeDamagePerHit(player.SwingWeapon)) * player.DamageMultiplier,
            IsCritical = crit,
        };
        if (crit)
            ctx.DamageMultiplier *= MathF.Max(1f, stats[StatKind.CritMultiplier]);
        ctx.DamageMultiplier *= blow.Damage;
        // StrikingWith is set only while effects run and damage lands, and it is cleared right
        // after.
        player.StrikingWith = WeaponOf(weapon);
        ApplyEffects(weapon, ctx, true);
        float damage = ctx.FinalDamage;
        // With a base of 1 block, stagger power 2 at 0.5 blocks each, and blow.Knock 1, the knock
        // is 2 blocks along the direction.
        float knockBlocks = (tuning.KnockbackBackBlocks + stats[StatKind.StaggerPower] * tuning.StaggerKnockbackBlocks) * blow.Knock;
        Vector3 knock = direction * knockBlocks;
        // Health before the blow lets OnKilled fire only on the blow that kills, not on hits to a
        // mob that is already dead.
        float healthBefore = mob.Health;
        mob.ApplyDamage(damage, knock, player);
        mob.NoteBladeHit();
        ApplyEffects(weapon, ctx, false);
        player.StrikingWith = null;
        ShowHit(mob, mob.Position + new Vector3(0f, mob.Height * BoulderFringeShare, 0f), damage, crit, !mob.IsAlive, false);
        NoteStrike(player, mob, damage, crit, healthBefore,
            blow.Finisher && _struckRight.Count + _struckLeft.Count == 1, false);
        if (healthBefore > 0f && !mob.IsAlive)
            OnKilled(mob, player);
    }

    /// <summary>
    /// Freezes the tracked swing, kicks the camera and raises dust where a finisher landed.
    /// </summary>
    private void FinisherLanded(Player player, Vector3 at)
    {
        CombatConfig tuning = CombatTuning.Current;
        player.HitStop(tuning.FinisherHitStopSeconds, _trackedSwingId);
        SlamLanded?.Invoke(at, tuning.FinisherCameraKick);
        ImpactDust(at, 8);
    }

    public void ShowFinisher(Player player, Vector3 at)
    {
        CombatConfig tuning = CombatTuning.Current;
        // Outside a swing there is no swing to freeze, so only the camera kick and dust remain.
        if (player.IsSwinging)
            player.HitStop(tuning.FinisherHitStopSeconds, player.SwingId);
        SlamLanded?.Invoke(at, tuning.FinisherCameraKick);
        ImpactDust(at, 8);
    }

    private static Archetype? WeaponOf(ItemDefinition? held)
        => held is { Category: ItemCategory.Weapon } ? held.Archetype : null;

    /// <summary>
    /// Effects are looked up by handler name, and names with no registered handler are skipped. The
    /// flag chooses between the pre-damage and post-damage hooks.
    /// </summary>
    private static void ApplyEffects(ItemDefinition? weapon, HitContext context, bool before)
    {
        if (weapon is null)
            return;
        foreach (EffectInstance effect in weapon.Effects)
        {
            IEffectHandler? handler = EffectRegistry.Find(effect.Handler);
            if (handler is null)
                continue;
            if (before)
                handler.BeforeDamage(context, effect.Params);
            else
                handler.AfterDamage(context, effect.Params);
        }
    }

    /// <summary>
    /// Returns true only when a shot leaves the weapon, and musket comes out true only on the gun
    /// path. The guards run in order: a held weapon, an ammo kind, cooldown, then spent durability.
    /// </summary>
    public bool FireRanged(Player player, Vector3 muzzle, Vector3 direction, out bool musket)
    {
        musket = false;
        ItemDefinition? weapon = player.Equipment.MainHand;
        if (weapon is null)
            return false;
        AmmoKind ammo = Archetypes.AmmoFor(weapon.Archetype);
        if (ammo == AmmoKind.None)
            return false;
        if (player.FireCooldown > 0f)
            return false;
        float durability = weapon.Stat(StatKind.Durability);
        // Durability above 0 and at most 1 means spent. Wear below never takes it under 1, so 1 is
        // where a worn-out weapon stops. A weapon at 0 or less skips both this check and the wear.
        if (durability > 0f && durability <= 1f)
        {
            RangedFeedback(player, weapon.Name.ToUpperInvariant() + " IS SPENT - RESHAPE IT AT THE FORGE");
            return false;
        }
        if (ammo == AmmoKind.Arrow)
        {
            ItemDefinition? arrow = player.Inventory.AmmoOf(AmmoKind.Arrow).FirstOrDefault();
            if (arrow is null)
            {
                RangedFeedback(player, "NO ARROWS");
                return false;
            }
            // One arrow is taken from the first stack, and a stack that reaches zero is given up.
            arrow.Count--;
            if (arrow.Count <= 0)
                player.RelinquishItem(arrow);
            // A non-positive arrow velocity means the baseline, floored at 5. Pull is the speed
            // over the baseline, so an arrow at 1.5 times the baseline deals and knocks 1.5 times
            // as hard.
            float speed = arrow.Stat(StatKind.Velocity);
            if (speed <= 0f)
                speed = ArrowBaselineVelocity;
            speed = MathF.Max(5f, speed);
            float pull = speed / ArrowBaselineVelocity;
            CombatConfig tuning = CombatTuning.Current;
            float knock = (tuning.KnockbackBackBlocks + player.Equipment.Totals[StatKind.StaggerPower] * tuning.StaggerKnockbackBlocks) * pull;
            Sfx.PlayVariedAt("bow_release", muzzle, 0.9f, 0.06f);
            Projectile shot = new Projectile
            {
                Kind = ProjectileKind.Arrow,
                Position = muzzle,
                Velocity = direction * WorldScale.ToVoxels(speed * ArrowFlightBoost),
                Gravity = ArrowGravity,
                MaxAge = 3f,
                Damage = (player.Equipment.Totals[StatKind.Damage] + player.AttributeDamagePerHit(player.Equipment.MainHand)) * pull * player.DamageMultiplier,
                KnockbackBlocks = knock,
                Owner = player,
                Cosmetic = PuppetsOnly,
            };
            _projectiles.Add(shot);
            ProjectileLoosed?.Invoke(shot);
        }
        else
        {
            // A reload in progress blocks the shot silently, while an unloaded gun shows the
            // prompt.
            if (player.IsReloading)
                return false;
            if (!player.MusketLoaded)
            {
                RangedFeedback(player, "PRESS R TO RELOAD");
                return false;
            }
            Projectile bullet = new Projectile
            {
                Kind = ProjectileKind.Bullet,
                Position = muzzle,
                Velocity = direction * WorldScale.ToVoxels(BulletVelocity),
                Gravity = 0f,
                MaxAge = 1.4f,
                Damage = (player.Equipment.Totals[StatKind.Damage] + player.LoadedBulletDamage + player.AttributeDamagePerHit(player.Equipment.MainHand)) * player.DamageMultiplier,
                KnockbackBlocks = 0f,
                Owner = player,
                Cosmetic = PuppetsOnly,
            };
            _projectiles.Add(bullet);
            ProjectileLoosed?.Invoke(bullet);
            Sfx.PlayVariedAt(Guns.IsPistol(weapon) ? "pistol_fire" : "musket_fire", muzzle, 1f, 0.04f);
            MuzzlePuff(muzzle, direction);
            player.NoteMusketDischarged();
            musket = true;
        }
        // Wear applies only above 1. It depends on the ring tier under the player's truncated X
        // and Z, and the result is floored at 1.
        if (durability > 1f)
        {
            float wear = GearTier.WearMultiplier(weapon, WorldRings.TierAt((int)player.Position.X, (int)player.Position.Z));
            weapon.SetStat(StatKind.Durability, MathF.Max(1f, durability - wear));
            player.Equipment.RefreshIfEquipped(weapon);
        }
        player.NoteShotFired();
        return true;
    }

    public void TryReload(Player player)
    {
        string? refusal = player.TryBeginReload();
        if (refusal is not null)
            RangedFeedback(player, refusal);
    }

    internal void AddMobForChecks(Mob mob)
    {
        Enrol(mob);
    }
    internal static float ChaseSpeedForChecks(Mob mob) => mob.ChaseSpeedNow;

    /// <summary>One step of one mob alone, on the ground it stands on, the rest of the field held still.</summary>
    internal void StepMobForChecks(Mob mob, float dt, Player player) =>
        mob.Update(_world, dt, player, _world.IsLoaded((int)MathF.Floor(mob.Feet.X), (int)MathF.Floor(mob.Feet.Y), (int)MathF.Floor(mob.Feet.Z)));

    internal ICombatTarget QuarryForChecks(Mob mob, Player player)
    {
        CountTheHunted();
        return Quarry(mob, player);
    }

    /// <summary>
    /// Lands a stone boulder that has no lumps and a knockback of 1 at the given point.
    /// </summary>
    internal void LandBoulderForChecks(Vector3 at, Player player, float damage) =>
        BoulderLanded(new Projectile { Kind = ProjectileKind.Boulder, Position = at, Damage = damage, KnockbackBlocks = 1f, Block = BlockType.Stone, Lumps = Array.Empty<Vector3>() }, at, player);

    internal static void SetStateForChecks(Mob mob, MobState state) => mob.ForceState(state);

    public bool ThrowSpear(Player player, Vector3 origin, Vector3 direction)
    {
        ItemDefinition? held = player.Equipment.MainHand;
        // Only a spear in the main hand can be thrown, and the throw fails if the item cannot be
        // given up.
        if (held is null || held.Archetype != Archetype.Spear)
            return false;
        if (!player.RelinquishItem(held))
            return false;
        // With PuppetsOnly set, the spear is given up and the sound and note still happen, but no
        // flying spear is created.
        if (!PuppetsOnly)
        {
            ThrownSpear spear = new ThrownSpear
            {
                Item = held,
                Position = origin,
                Velocity = direction * WorldScale.ToVoxels(SpearThrowVelocity),
                Direction = direction,
                Owner = player,
                NetId = AssignNetIds ? ++_lastSpearNetId : 0,
            };
            _spears.Add(spear);
            SpearMoved?.Invoke(spear, SpearEvent.Thrown);
        }
        Sfx.PlayVaried("spear_throw", 0.8f, 0.08f);
        player.NoteSpearThrown();
        return true;
    }

    /// <summary>The nearest stuck spear within retrieving distance that this side may pick up.</summary>
    public ThrownSpear? SpearInReach(Vector3 from)
    {
        // Put-down spears are swept first, so the search sees the current list.
        SweepPutDown();
        ThrownSpear? nearest = null;
        float near = SpearRetrieveRange;
        foreach (ThrownSpear spear in _spears)
        {
            // Only stuck spears count, and a mirrored one counts only if it is this side's own.
            // The range is strict, so a spear exactly at SpearRetrieveRange is out of reach.
            if (spear.Stuck && (!spear.Mirror || spear.Mine))
            {
                float distance = Vector3.Distance(from, spear.Position);
                if (distance < near)
                {
                    nearest = spear;
                    near = distance;
                }
            }
        }
        return nearest;
    }

    public void RetrieveSpear(Player player, ThrownSpear spear)
    {
        SweepPutDown();
        // A spear already taken is not in the list, so a second retrieve does nothing.
        if (!_spears.Remove(spear))
            return;
        player.EquipDirect(spear.Item);
        SpearMoved?.Invoke(spear, SpearEvent.Gone);
        Say(player, player.Position + new Vector3(0f, Player.Height, 0f), "SPEAR RECOVERED", new Vector4(0.7f, 0.9f, 1f, 1f));
    }

    private void TickSpears(float dt, Player player)
    {
        // Flying spears move in sub-steps so a fast throw cannot skip a block.
        for (int i = _spears.Count - 1; i >= 0; i--)
        {
            // The loop runs backwards over the list. Stuck spears are skipped and stay where they
            // are.
            ThrownSpear spear = _spears[i];
            if (spear.Stuck)
                continue;
            spear.Age += dt;
            // A spear still flying after 8 seconds is stuck in place. Mirrored spears never
            // announce planting.
            if (spear.Age > 8f)
            {
                spear.Stuck = true;
                if (!spear.Mirror)
                    SpearMoved?.Invoke(spear, SpearEvent.Planted);
                continue;
            }
            spear.Velocity.Y -= SpearGravity * dt;
            // There is one sub-step per 0.25 units of travel plus one, clamped to 1–64. At speed
            // 40 and dt 1/60 the spear travels 0.667, so (int)2.67 + 1 gives 3 sub-steps.
            int substeps = Math.Clamp((int)(spear.Velocity.Length() * dt / 0.25f) + 1, 1, 64);
            Vector3 step = spear.Velocity * (dt / substeps);
            for (int s = 0; s < substeps; s++)
            {
                Vector3 next = spear.Position + step;
                foreach (Mob mob in _mobs)
                {
                    // A defending mob is passed through; otherwise the spear strikes the
                    // first mob whose box or body the step crosses.
                    if (mob.IsAlive && !mob.Defends)
                    {
                        float half = SwingContact.ForgivingHalfWidth(mob.Kind.Width * mob.VisualScale);
                        Vector3 box = mob.Feet - new Vector3(half, 0f, half);
                        Vector3 top = mob.Feet + new Vector3(half, mob.Height * mob.VisualScale, half);
                        if (!SwingContact.SegmentHitsBox(spear.Position, next, box, top, 1f)
                            && mob.Body?.SegmentHits(spear.Position, next, SnakeForgive) != true)
                            continue;
                        // Only a spear that is not a mirror deals damage. Either way it slows to
                        // 35 percent, its step is recomputed, and it flies on past that one mob
                        // for this sub-step.
                        if (!spear.Mirror)
                            StrikeWithSpear(spear.Owner ?? player, mob, spear);
                        spear.Velocity *= 0.35f;
                        step = spear.Velocity * (dt / substeps);
                        break;
                    }
                }
                // A solid block at the floored next point stops the spear there. Its direction is
                // updated only when it has speed enough to normalize.
                if (Blocks.IsSolid(_world.GetBlock((int)MathF.Floor(next.X), (int)MathF.Floor(next.Y), (int)MathF.Floor(next.Z))))
                {
                    Sfx.PlayVariedAt("hit_hard", next, 0.7f, 0.08f);
                    spear.Stuck = true;
                    spear.Position = next;
                    if (spear.Velocity.LengthSquared() > 1e-3f)
                        spear.Direction = Vector3.Normalize(spear.Velocity);
                    ImpactPuff(next, ProjectileKind.Arrow);
                    if (!spear.Mirror)
                        SpearMoved?.Invoke(spear, SpearEvent.Planted);
                    break;
                }
                spear.Position = next;
                // The direction follows the velocity only above a small speed, which avoids
                // normalizing a near-zero vector.
                if (spear.Velocity.LengthSquared() > 1e-3f)
                    spear.Direction = Vector3.Normalize(spear.Velocity);
            }
        }
    }
}
