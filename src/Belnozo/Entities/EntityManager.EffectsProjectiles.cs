/*
 * Resolves ranged and thrown hits, spawns short-lived particle effects, and steps projectiles and
 * animation clocks each frame. TickProjectiles moves every projectile in sub-steps and asks
 * HitsCreature about each one, which sends it to StrikeThePlayer, StrikeWithProjectile or
 * BoulderLanded. The two strikes on mobs build a HitContext, run ApplyEffects once before the
 * damage is read and once after it lands, and set player.StrikingWith only between those passes.
 * Every spawner appends to the shared _particles list, and ClearPlumes tells plume puffs apart by
 * a positive Grow. TickAnimations drives each caster through Advance, which runs the window ticks
 * and then hands the clip's fired events to FireAnimationEvent through the reused _fired buffer.
 */
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>Mobs, projectiles, and particles: update, spawn, and render.</summary>
public sealed partial class EntityManager
{
    /// <summary>
    /// Resolves a thrown spear reaching a mob. The spear's own stats set the damage, crit and
    /// knockback. Worked example: spear Damage 10, attribute bonus 2, DamageMultiplier 1 gives
    /// (11.5 + 2) × 1 = 13.5 before the context's multipliers.
    /// </summary>
    private void StrikeWithSpear(Player player, Mob mob, ThrownSpear spear)
    {
        // Snapshot taken before damage, so the effect passes see the target still among the living
        // nearby mobs if it qualifies.
        List<ICombatTarget> nearby = _mobs.Where(m => m.IsAlive && !m.Defends).Cast<ICombatTarget>().ToList();
        // The direction is taken from the spear's own flight so a spear caught on the move still
        // turns where it was travelling; standing at the target it answers the throw instead.
        Vector3 flight = new(spear.Velocity.X, 0f, spear.Velocity.Z);
        // The 1e-3 threshold is on the squared length, so horizontal speed below about 0.032 falls
        // back to the player-to-mob direction.
        Vector3 direction = flight.LengthSquared() > 1e-3f
            ? Vector3.Normalize(flight)
            : Vector3.Normalize(SafeDirection(((ICombatTarget)player).Position, mob.Position));
        // A thrown spear leaves every swing behind: its own damage, the wielder's attributes, and
        // a roll of their own crit chance.
        float baseDamage = (spear.Item.Stat(StatKind.Damage) * 1.15f
            + player.AttributeDamagePerHit(spear.Item)) * player.DamageMultiplier;
        // The crit chance is read from the spear item alone, not from the equipment totals that
        // StrikeWithProjectile uses.
        bool critical = player.RollCrit(_random, spear.Item.Stat(StatKind.CritChance));
        var context = new HitContext { Attacker = player, Target = mob, Direction = direction, NearbyTargets = nearby, BaseDamage = baseDamage, IsCritical = critical };
        if (critical)
        {
            // Max keeps a crit from lowering damage: a CritMultiplier stat of 0 or 0.5 still
            // leaves the multiplier at 1.
            context.DamageMultiplier *= MathF.Max(1f, spear.Item.Stat(StatKind.CritMultiplier));
        }

        // The strike stands in for the spear, so both effect passes read the thrown weapon.
        player.StrikingWith = WeaponOf(spear.Item);
        // The first pass runs before FinalDamage is read, so whatever it changes on the context
        // feeds into the damage.
        ApplyEffects(spear.Item, context, true);
        float damage = context.FinalDamage;

        // What lands pushes the man back from where the spear flew in.
        CombatConfig combat = CombatTuning.Current;
        // Example: KnockbackBackBlocks 1, StaggerPower 2 and StaggerKnockbackBlocks 0.5 push the
        // mob 1 + 2 × 0.5 = 2 along the flight direction.
        float knockback = combat.KnockbackBackBlocks + spear.Item.Stat(StatKind.StaggerPower) * combat.StaggerKnockbackBlocks;
        // Health is recorded before the hit so that only the hit taking health from above zero to
        // dead calls OnKilled.
        float wasHealth = mob.Health;
        mob.ApplyDamage(damage, direction * knockback, player);

        ApplyEffects(spear.Item, context, false);
        // Cleared after the second pass so the thrown weapon does not carry into later swings.
        player.StrikingWith = null;
        // The hit marker sits BoulderFringeShare of the mob's height above its position.
        ShowHit(mob, mob.Position + new Vector3(0f, mob.Height * BoulderFringeShare, 0f), damage, critical, !mob.IsAlive, true);
        NoteStrike(player, mob, damage, critical, wasHealth, false, true);

        if (wasHealth > 0f && !mob.IsAlive)
        {
            // Runs after ShowHit and NoteStrike, so the kill handling follows the hit feedback.
            OnKilled(mob, player);
        }
    }

    /// <summary>Throttled attack feedback when the local player keeps swinging with a bad weapon.</summary>
    private void RangedFeedback(Player player, string message)
    {
        // The deny sound plays whenever feedback is ready.
        if (FeedbackReady(player))
        {
            Sfx.Play("ui_deny", 0.5f);
        }

        // The same readiness check gates the floating message, so the sound and the text go out
        // together or not at all.
        if (!FeedbackReady(player))
        {
            return;
        }

        // Spent only after both have gone out, marking this player's feedback as used.
        FeedbackSpent(player);
        // Amber text at 90% of the player's height.
        Say(player, player.Position + new Vector3(0, Player.Height * 0.9f, 0), message, new Vector4(1f, 0.75f, 0.35f, 1f));
    }

    /// <summary>A cloud of grey smoke at <paramref name="at"/>, blown along
    /// <paramref name="direction"/>: fourteen puffs that drift up and hang.</summary>
    private void MuzzlePuff(Vector3 at, Vector3 direction)
    {
        // Vertical jitter is (r − 0.2) × 2.2, which ranges from −0.44 to 1.76, so the cloud leans
        // upward. The horizontal jitter stays within ±1.1.
        for (int i = 0; i < 14; i++)
        {
            Vector3 jitter = new Vector3(
                (float)(_random.NextDouble() - 0.5),
                (float)(_random.NextDouble() - 0.2),
                (float)(_random.NextDouble() - 0.5)) * 2.2f;
            // Grey between 0.62 and 0.92, with blue slightly reduced.
            float shade = 0.62f + (float)_random.NextDouble() * 0.3f;
            _particles.Add(new FxParticle
            {
                Position = at,
                Velocity = direction * WorldScale.ToVoxels(2.5f + (float)_random.NextDouble() * 2f) + jitter + new Vector3(0, WorldScale.ToVoxels(0.8f), 0),
                Colour = new Vector3(shade, shade, shade * 0.98f),
                Size = WorldScale.ToVoxels(ReloadAfterRecoil + (float)_random.NextDouble() * 0.06f),
                Lifetime = 0.5f + (float)_random.NextDouble() * 0.35f,
                GravityScale = -0.18f
            });
        }
    }

    /// <summary>A smoke cube that GROWS as it drifts and hangs rather than burning out
    /// (<see cref="FxParticle.Grow"/>).</summary>
    public void SpawnPlumePuff(Vector3 at, Vector3 velocity, float size, float grow, float life, Vector3 colour, float age = 0f)
    {
        // Starting at velocity × age places a puff born part-way through its life where it would
        // already have drifted. For example, velocity (0,2,0) and age 0.5 start it 1 unit higher.
        // A positive grow is what ClearPlumes keys on.
        _particles.Add(new FxParticle
        {
            Position = at + velocity * age,
            Velocity = velocity,
            Colour = colour,
            Size = size,
            Grow = grow,
            Age = age,
            Lifetime = life,
            GravityScale = 0f,
        });
    }

    public void ClearPlumes()
    {
        // Removes each particle whose Grow is above zero. The other spawners here never set Grow,
        // and a plume spawned with grow 0 or less survives.
        _particles.RemoveAll(p => p.Grow > 0f);
    }

    public void SpawnSmoke(Vector3 at, Vector3 direction, float strength, Vector3 colour, int cubes = 3)
    {
        // Example: with cubes 3 and strength 0.6 the count is round(3.0) = 3; strength 0 gives
        // round(1.2) = 1. The Max keeps at least one cube even when strength is negative.
        int count = Math.Max(1, (int)MathF.Round(cubes * (0.4f + strength)));
        for (int i = 0; i < count; i++)
        {
            Vector3 jitter = new Vector3(
                (float)(_random.NextDouble() - 0.5),
                (float)(_random.NextDouble() - 0.2),
                (float)(_random.NextDouble() - 0.5)) * RockbreakerAheadMetres;
            // Shade runs from 0.82 to 1.12, so the given colour can be dimmed or brightened by up
            // to about 12%.
            float shade = 0.82f + (float)_random.NextDouble() * 0.3f;
            _particles.Add(new FxParticle
            {
                Position = at,
                Velocity = direction * WorldScale.ToVoxels(ChestReveal + strength * 2.4f) + jitter + new Vector3(0, WorldScale.ToVoxels(1.1f), 0),
                Colour = colour * shade,
                Size = WorldScale.ToVoxels(ReloadAfterRecoil + (float)_random.NextDouble() * 0.07f),
                Lifetime = 0.6f + (float)_random.NextDouble() * 0.6f,
                GravityScale = -0.2f,
            });
        }
    }

    /// <summary>White steam at <paramref name="at"/>: small, buoyant cubes that drift up and
    /// thin and dissolve before going far.</summary>
    public void SpawnSteam(Vector3 at, int cubes = 3)
    {
        // A cubes value of zero or less spawns nothing.
        for (int i = 0; i < cubes; i++)
        {
            // Jitter is horizontal only. It sets the start offset at 15% scale and also adds
            // sideways drift to the velocity.
            Vector3 jitter = new Vector3(
                (float)(_random.NextDouble() - 0.5),
                0f,
                (float)(_random.NextDouble() - 0.5)) * WorldScale.ToVoxels(0.18f);
            float shade = 0.9f + (float)_random.NextDouble() * 0.1f;
            _particles.Add(new FxParticle
            {
                Position = at + jitter * 0.15f,
                Velocity = jitter + new Vector3(0, WorldScale.ToVoxels(0.28f + (float)_random.NextDouble() * WailSpread), 0),
                Colour = new Vector3(0.92f, 0.94f, 0.97f) * shade,
                Size = WorldScale.ToVoxels(0.035f + (float)_random.NextDouble() * 0.045f),
                Lifetime = 1f + (float)_random.NextDouble() * ChestReveal,
                GravityScale = -0.06f,
            });
        }
    }

    /// <summary>A side of voxels thrown up by a strike: pale cubes that climb then fall,
    /// fanning outward along the hit. <paramref name="strength"/> spreads them from a tap to a shove.</summary>
    public void SpawnSpray(Vector3 at, Vector3 outward, float strength)
    {
        // The count truncates: strength 0.5 gives 2 + 2 = 4 cubes, strength 0 gives 2.
        int count = 2 + (int)(strength * 4f);
        Vector3 fan = new(outward.X, 0f, outward.Z);
        // With no horizontal outward component, fanDir stays near zero and the cubes rise with
        // only the random side spread.
        Vector3 fanDir = fan.LengthSquared() > 1e-4f ? Vector3.Normalize(fan) : fan;
        for (int i = 0; i < count; i++)
        {
            // The side offset is up to ±0.3 per axis, added to the unit fan direction before
            // scaling.
            Vector3 side = new Vector3((float)_random.NextDouble() - 0.5f, 0f, (float)_random.NextDouble() - 0.5f)
                * 0.6f;
            float shade = 0.86f + (float)_random.NextDouble() * 0.14f;
            _particles.Add(new FxParticle
            {
                Position = at + new Vector3(0f, WorldScale.ToVoxels(0.05f), 0f),
                Velocity = (fanDir + side) * WorldScale.ToVoxels(1.2f + 2.2f * strength * (float)_random.NextDouble())
                    + new Vector3(0f, WorldScale.ToVoxels(RockbreakerAheadMetres + 1.8f * strength * (float)_random.NextDouble()), 0f),
                Colour = new Vector3(0.82f * shade, 0.92f * shade, 1.0f * shade),
                Size = WorldScale.ToVoxels(0.04f + (float)_random.NextDouble() * ReloadAfterRecoil),
                Lifetime = 0.45f + (float)_random.NextDouble() * 0.35f,
                GravityScale = 0.9f
            });
        }
    }

    /// <summary>A ring of pale cubes thrown up and out from <paramref name="at"/> by a hit; a
    /// harder hit (<paramref name="hard"/>) throws more of them, further and higher.</summary>
    public void SpawnSplash(Vector3 at, float hard)
    {
        // hard 0 throws 24 cubes, hard 1 throws 54.
        int count = 24 + (int)(hard * 30f);
        for (int i = 0; i < count; i++)
        {
            // Angles are spaced evenly around the circle, with up to 0.2 rad of jitter, so the
            // ring has no gaps.
            float a = i / (float)count * MathF.PI * 2f + (float)_random.NextDouble() * 0.2f;
            Vector3 dir = new(MathF.Cos(a), 0f, MathF.Sin(a));
            float shade = 0.85f + (float)_random.NextDouble() * 0.15f;
            _particles.Add(new FxParticle
            {
                Position = at
                    + dir * WorldScale.ToVoxels(0.9f + (float)_random.NextDouble() * 0.6f)
                    + new Vector3(0f, WorldScale.ToVoxels(0.05f), 0f),
                Velocity = dir * WorldScale.ToVoxels(1.2f + (float)_random.NextDouble() * 2.2f * hard)
                    + new Vector3(0f, WorldScale.ToVoxels(2f + (float)_random.NextDouble() * 2.6f * hard), 0f),
                Colour = new Vector3(0.8f * shade, 0.91f * shade, shade),
                Size = WorldScale.ToVoxels(0.05f + (float)_random.NextDouble() * 0.07f),
                Lifetime = 0.55f + (float)_random.NextDouble() * 0.45f,
                GravityScale = 0.95f,
            });
        }
    }

    /// <summary>A burst of pale sparkles around <paramref name="at"/>, flying off in every
    /// direction and fading within a second or two.</summary>
    public void SpawnSummonBurst(Vector3 at, float radius)
    {
        // Always 90 sparkles, whatever the radius.
        for (int i = 0; i < 90; i++)
        {
            float a = (float)(_random.NextDouble() * MathF.PI * 2f);
            // tilt runs from 0.35 to 1.2, so the start offset is 0.175 to 0.6 of radius. Radius is
            // used directly, without ToVoxels.
            float tilt = 0.35f + (float)_random.NextDouble() * 0.85f;
            Vector3 dir = new(MathF.Cos(a), 0f, MathF.Sin(a));
            float shade = 0.72f + (float)_random.NextDouble() * 0.28f;
            _particles.Add(new FxParticle
            {
                Position = at + dir * radius * tilt * 0.5f + new Vector3(0f, (float)_random.NextDouble() * radius * ChestReveal, 0f),
                Velocity = dir * WorldScale.ToVoxels(2f + (float)_random.NextDouble() * 3.5f)
                    + new Vector3(0f, WorldScale.ToVoxels(RockbreakerAheadMetres + (float)_random.NextDouble() * 2f), 0f),
                Colour = new Vector3(shade, shade, shade * 1.02f),
                Size = WorldScale.ToVoxels(0.12f + (float)_random.NextDouble() * DanceEvery),
                Lifetime = ChestReveal + (float)_random.NextDouble() * 0.7f,
                GravityScale = -0.12f
            });
        }
    }

    /// <summary>The bloom over a level being won: a ring of golden sparks flung outward, with
    /// pale sparkles rising up the body.</summary>
    public void SpawnLevelUpBurst(Vector3 feet, float height)
    {
        // 132 sparks spaced evenly around the feet with at most 0.03 rad of jitter.
        for (int i = 0; i < 132; i++)
        {
            float a = i / 132f * MathF.PI * 2f + (float)_random.NextDouble() * 0.03f;
            Vector3 dir = new(MathF.Cos(a), 0f, MathF.Sin(a));
            // hue moves green and blue together: 0 gives (1, 0.86, 0.45) gold, 1 gives (1, 0.98,
            // 0.85) pale.
            float hue = (float)_random.NextDouble();
            _particles.Add(new FxParticle
            {
                Position = feet + dir * WorldScale.ToVoxels(0.25f) + new Vector3(0f, WorldScale.ToVoxels(0.15f), 0f),
                Velocity = dir * WorldScale.ToVoxels(5.5f + (float)_random.NextDouble() * 4f) + new Vector3(0f, WorldScale.ToVoxels(0.5f + (float)_random.NextDouble()), 0f),
                Colour = new Vector3(1.0f, 0.86f + hue * 0.12f, 0.45f + hue * 0.4f),
                Size = WorldScale.ToVoxels(0.07f + (float)_random.NextDouble() * 0.07f),
                Lifetime = 0.55f + (float)_random.NextDouble() * 0.5f,
                GravityScale = -0.04f
            });
        }

        // 46 sparkles start at random heights up to height, which is used unconverted.
        for (int i = 0; i < 46; i++)
        {
            float a = (float)(_random.NextDouble() * MathF.PI * 2f);
            Vector3 dir = new(MathF.Cos(a), 0f, MathF.Sin(a));
            _particles.Add(new FxParticle
            {
                Position = feet + dir * WorldScale.ToVoxels(0.15f + (float)_random.NextDouble() * 0.35f)
                    + new Vector3(0f, (float)_random.NextDouble() * height, 0f),
                Velocity = dir * WorldScale.ToVoxels(0.3f) + new Vector3(0f, WorldScale.ToVoxels(2.6f + (float)_random.NextDouble() * 2.4f), 0f),
                Colour = new Vector3(1.0f, 0.94f, 0.72f),
                Size = WorldScale.ToVoxels(0.06f + (float)_random.NextDouble() * 0.06f),
                Lifetime = ChestReveal + (float)_random.NextDouble() * 0.6f,
                GravityScale = -0.25f
            });
        }
    }

    /// <summary>A ring of ground dust kicked up at <paramref name="at"/>: cubes fanning in every
    /// direction, more of them and wider the larger <paramref name="radius"/> is.</summary>
    public void SpawnGatherPuff(Vector3 at, Vector3 colour, float radius = 1f)
    {
        // radius 1 gives 40 cubes, radius 2 gives 54.
        int count = 26 + (int)(radius * 14f);
        for (int i = 0; i < count; i++)
        {
            float a = (float)(_random.NextDouble() * MathF.PI * 2f);
            Vector3 dir = new(MathF.Cos(a), 0f, MathF.Sin(a));
            float shade = 0.7f + (float)_random.NextDouble() * 0.5f;
            // Half the cubes take the given colour; the other half are blended 70% toward a pale
            // grey. Both are shaded from 0.7 to 1.2.
            Vector3 cube = _random.NextDouble() < 0.5 ? colour * shade : Vector3.Lerp(colour, new Vector3(0.82f, 0.8f, 0.76f), 0.7f) * shade;
            _particles.Add(new FxParticle
            {
                Position = at + dir * WorldScale.ToVoxels(0.25f * radius) * (float)_random.NextDouble()
                    + new Vector3(0f, WorldScale.ToVoxels(0.4f * radius) * (float)_random.NextDouble(), 0f),
                Velocity = dir * WorldScale.ToVoxels(ChestReveal + (float)_random.NextDouble() * 2.2f) + new Vector3(0f, WorldScale.ToVoxels(1.2f + (float)_random.NextDouble() * 2f), 0f),
                Colour = cube,
                Size = WorldScale.ToVoxels(0.06f + (float)_random.NextDouble() * 0.1f),
                Lifetime = 0.45f + (float)_random.NextDouble() * 0.5f,
                GravityScale = 0.25f
            });
        }
    }

    /// <summary>
    /// Cooldowns and tracers are aged before any projectile moves, so tracers added this frame
    /// start aging on the next frame.
    /// </summary>
    private void TickProjectiles(float dt, Player player)
    {
        // Clamped at zero so the cooldown never goes negative.
        _rangedFeedbackCooldown = MathF.Max(0f, _rangedFeedbackCooldown - dt);
        TickFeedback(dt);
        // Walks backwards so RemoveAt does not skip the next entry.
        for (int l = _tracers.Count - 1; l >= 0; l--)
        {
            TracerSegment line = _tracers[l];
            line.Age += dt;
            // Tracers last two seconds.
            if (line.Age >= 2f)
            {
                _tracers.RemoveAt(l);
            }
            else
            {
                // Written back so the list keeps the advanced age.
                _tracers[l] = line;
            }
        }

        const float stepMeters = 0.25f;
        for (int i = _projectiles.Count - 1; i >= 0; i--)
        {
            Projectile proj = _projectiles[i];
            proj.Age += dt;
            // Age is checked before moving, so a projectile reaching MaxAge is dropped without a
            // final step.
            if (proj.Age >= proj.MaxAge)
            {
                _projectiles.RemoveAt(i);
                continue;
            }

            Vector3 start = proj.Position;
            // Gravity is applied once per frame, and every sub-step then uses the same velocity.
            proj.Velocity.Y -= proj.Gravity * dt;

            // Example: speed 40 at dt 1/60 covers 0.667, giving (int)2.67 + 1 = 3 steps of about
            // 0.22 each. At the cap of 96, steps grow longer than stepMeters once a frame covers
            // about 24 units.
            int steps = Math.Clamp((int)(proj.Velocity.Length() * dt / stepMeters) + 1, 1, 96);
            Vector3 delta = proj.Velocity * (dt / steps);
            bool alive = true;
            for (int j = 0; j < steps && alive; j++)
            {
                Vector3 next = proj.Position + delta;

                // Creatures are tested before blocks, so a target in front of a wall is hit within
                // the same sub-step. An unowned shot is credited to the local player.
                if (HitsCreature(proj, proj.Position, next, proj.Owner ?? player))
                {
                    alive = false;
                    break;
                }

                // Floor maps the next point to its block cell, including negative coordinates.
                int bx = (int)MathF.Floor(next.X), by = (int)MathF.Floor(next.Y), bz = (int)MathF.Floor(next.Z);
                if (Blocks.IsSolid(_world.GetBlock(bx, by, bz)))
                {
                    if (proj.Kind == ProjectileKind.Boulder)
                    {
                        BoulderLanded(proj, next, proj.Owner ?? player);
                    }
                    else
                    {
                        // An arrow or a ball puffs where it strikes.
                        ImpactPuff(next, proj.Kind);
                    }
                    alive = false;
                    break;
                }

                // Position advances only on a clear step, so a stopped projectile rests at its
                // last free point, which the tracer and StrikeThePlayer's impact use.
                proj.Position = next;
            }

            if (proj.Kind == ProjectileKind.Boulder)
            {
                // Tumble grows with speed. For example, speed 10 at dt 0.1 adds 0.35.
                proj.Tumble += proj.Velocity.Length() * dt * 0.35f;
            }

            // A bullet leaves a tracer from its frame start to where it stopped, even on the frame
            // it hits. One that did not move leaves none.
            if (proj.Kind == ProjectileKind.Bullet && proj.Position != start)
            {
                _tracers.Add(new TracerSegment { From = start, To = proj.Position });
            }

            if (!alive)
            {
                _projectiles.RemoveAt(i);
            }
            else
            {
                // A projectile is a value: keep its advanced position, velocity, and age.
                _projectiles[i] = proj;
            }
        }
    }

    /// <summary>Returns true if the sampled path from <paramref name="from"/> to <paramref name="to"/>
    /// passes through a living target. Shots from a mob connect only with players; the rest
    /// hit mobs.</summary>
    private bool HitsCreature(Projectile p, Vector3 from, Vector3 to, Player player)
    {
        // A cosmetic hostile shot tests only the given player and reports contact without doing
        // damage.
        if (p.Cosmetic && p.Hostile)
        {
            if (!player.IsAlive)
            {
                return false;
            }

            // The player's box stands on Position, is Player.Width wide on both horizontal axes
            // and Player.Height tall.
            float half = Player.Width * 0.5f;
            return SwingContact.SegmentHitsBox(
                from, to, player.Position - new Vector3(half, 0f, half), player.Position + new Vector3(half, Player.Height, half),
                1f);
        }

        // A shot with a Shooter came from a mob, so it is tested only against players.
        if (p.Shooter != null)
        {
            IReadOnlyList<Player>? allies = _party;
            if (allies != null)
            {
                // Party members are tested in list order and the first one reached takes the shot.
                // In this branch the given player is tested only if it is in the party list.
                foreach (Player ally in allies)
                {
                    if (ShotMeetsPlayer(p, from, to, ally))
                    {
                        return true;
                    }
                }
                return false;
            }

            return ShotMeetsPlayer(p, from, to, player);
        }

        // With a party, an unowned shot that is not cosmetic hits nothing.
        if (_party != null && p.Owner == null && !p.Cosmetic)
        {
            return false;
        }

        // Mobs are tested in list order, and the first whose box or body meets the segment stops
        // the shot, so one shot hits at most one mob.
        foreach (Mob mob in _mobs)
        {
            if (!mob.IsAlive || mob.Defends)
            {
                continue;
            }

            // The box uses the mob's width and height scaled by VisualScale, widened through
            // ForgivingHalfWidth. A null Body counts as a miss in the second test.
            float halfWidth = SwingContact.ForgivingHalfWidth(mob.Kind.Width * mob.VisualScale);
            Vector3 min = mob.Feet - new Vector3(halfWidth, 0f, halfWidth);
            Vector3 max = mob.Feet + new Vector3(halfWidth, mob.Height * mob.VisualScale, halfWidth);
            if (!SwingContact.SegmentHitsBox(from, to, min, max, 1f)
                && !(mob.Body?.SegmentHits(from, to, SnakeForgive) ?? false))
            {
                continue;
            }

            // A cosmetic shot stops at the first body it meets without harming it.
            if (p.Cosmetic)
            {
                return true;
            }

            if (p.Kind == ProjectileKind.Boulder)
            {
                // A boulder meeting a mob lands at the segment end and does not go through
                // StrikeWithProjectile.
                BoulderLanded(p, to, player);
                return true;
            }

            StrikeWithProjectile(player, mob, p);
            return true;
        }

        return false;
    }

    /// <summary>Whether a mob's shot reaches this player; a player the shooter is shielded
    /// from is passed over.</summary>
    private bool ShotMeetsPlayer(Projectile p, Vector3 from, Vector3 to, Player player)
    {
        if (!player.IsAlive)
        {
            return false;
        }

        Mob? shooter = p.Shooter;
        // Shields is checked before any geometry, so a shielded player lets the shot fly on past.
        if (shooter != null && Shields(player, shooter))
        {
            return false;
        }

        float half = Player.Width * 0.5f;
        Vector3 min = player.Position - new Vector3(half, 0f, half);
        Vector3 max = player.Position + new Vector3(half, Player.Height, half);
        if (!SwingContact.SegmentHitsBox(from, to, min, max, 1f))
        {
            return false;
        }

        if (p.Kind == ProjectileKind.Boulder)
        {
            // A boulder lands where it meets the player, in place of a direct strike.
            BoulderLanded(p, to, player);
            return true;
        }

        StrikeThePlayer(player, p);
        return true;
    }

    private void StrikeThePlayer(Player player, Projectile p)
    {
        Vector3 flight = new(p.Velocity.X, 0f, p.Velocity.Z);
        // Falls back to +X when the shot has no horizontal motion.
        Vector3 direction = flight.LengthSquared() > 1e-3f ? Vector3.Normalize(flight) : Vector3.UnitX;
        float wasHealth = player.Health;
        // Damage is the shot's flat value with no crit roll or effect pass. Knockback is converted
        // with ToVoxels here, unlike the mob strikes.
        player.ApplyDamage(p.Damage, direction * WorldScale.ToVoxels(p.KnockbackBlocks), p.Shooter, true, false);
        // Shows the health actually lost, not p.Damage, so the number matches what ApplyDamage
        // removed.
        ShowDamageTaken(player, player.Position, wasHealth - player.Health);
        FxSound("hit_flesh", player.Position, 0.85f, WailEvery);
        // Uses p.Position, the last free point before contact.
        FxImpact(p.Position, p.Kind);
    }

    /// <summary>
    /// The projectile carries the damage, the crit chance and multiplier come from the equipment
    /// totals, and the effects come from the main-hand item.
    /// </summary>
    private void StrikeWithProjectile(Player player, Mob mob, Projectile p)
    {
        StatBlock stats = player.Equipment.Totals;
        ItemDefinition mainHand = player.Equipment.MainHand;

        List<ICombatTarget> nearby = _mobs.Where(m => m.IsAlive && !m.Defends).Cast<ICombatTarget>().ToList();
        Vector3 flight = new(p.Velocity.X, 0f, p.Velocity.Z);
        // Both branches are normalized; SafeDirection is the fallback when the shot has almost no
        // horizontal speed.
        Vector3 direction = Vector3.Normalize(flight.LengthSquared() > 1e-3f ? flight : SafeDirection(player.Position, mob.Position));

        bool critical = player.RollCrit(_random, stats[StatKind.CritChance]);
        var context = new HitContext
        {
            Attacker = player,
            Target = mob,
            Direction = direction,
            NearbyTargets = nearby,
            BaseDamage = p.Damage,
            IsCritical = critical,
        };
        if (critical)
        {
            // Max keeps a crit from reducing damage when the multiplier stat is below 1.
            context.DamageMultiplier *= MathF.Max(1f, stats[StatKind.CritMultiplier]);
        }

        // What lands is what the shot left the bore as: an arrow is the bow's, ball the
        // musket's.
        player.StrikingWith = p.Kind switch
        {
            ProjectileKind.Arrow => Archetype.Bow,
            ProjectileKind.Bullet => Archetype.Musket,
            _ => null,
        };
        ApplyEffects(mainHand, context, true);

        float damage = context.FinalDamage;
        // KnockbackBlocks is used unconverted and without any stagger term, unlike the spear
        // strike.
        Vector3 impulse = direction * p.KnockbackBlocks;
        float wasHealth = mob.Health;
        mob.ApplyDamage(damage, impulse, player);

        ApplyEffects(mainHand, context, false);
        player.StrikingWith = null;
        ShowHit(mob, mob.Position + new Vector3(0f, mob.Height * BoulderFringeShare, 0f), damage, critical, !mob.IsAlive, true);
        NoteStrike(player, mob, damage, critical, wasHealth, false, true);

        // Kill credit goes only to the hit that takes health from above zero to dead.
        if (wasHealth > 0f && !mob.IsAlive)
        {
            OnKilled(mob, player);
        }
    }

    private void TickAnimations(float dt, Player player)
    {
        // Cleared before any caster advances this frame.
        _chains.Clear();

        // Without a party, the local player's clock advances here.
        if (_party == null)
        {
            // With a party, player clocks are not advanced in this method.
            Advance(AnimCaster.Of(player), player, dt);
        }

        // Walks backwards over the mobs. A dead mob has its animation stopped and is not advanced.
        for (int i = _mobs.Count - 1; i >= 0; i--)
        {
            Mob mob = _mobs[i];
            if (!mob.IsAlive)
            {
                mob.Animation.Stop();
                continue;
            }

            AnimCaster caster = AnimCaster.Of(mob);
            // With a party, a mob acts against its Prey when that is a Player, otherwise against
            // the local player.
            Advance(caster, _party != null ? mob.Prey as Player ?? player : player, dt);
        }
    }

    /// <summary>Steps one caster's clock through this frame's moves and sounds.</summary>
    private void Advance(AnimCaster caster, Player player, float dt)
    {
        // A player's own charge ticks before his clock.
        if (caster.Mob == null && caster.Player is { } human
            && (human.IsChargeRunning || human.ChargeEnded))
        {
            TickPlayerCharge(human, dt);
        }

        AnimationClock clock = caster.Clock;
        // The charge has already ticked at this point, so a player with no playing clip still
        // charges.
        if (!clock.IsPlaying)
        {
            return;
        }

        // Window ticks run before clock.Tick, so they see this frame's windows as they stood
        // before the step.
        if (clock.InWindow("strike"))
        {
            TickWhirlwind(caster, player);
        }

        if (clock.InWindow("chain"))
        {
            TickChains(caster, player);
        }

        if (clock.InWindow("mend"))
        {
            TickRegenerate(caster, player, dt);
        }

        // The buffer is shared by all casters and cleared before each Tick, so one caster's events
        // never fire for another.
        _fired.Clear();
        clock.Tick(dt, _fired);
        foreach (AnimEvent e in _fired)
        {
            FireAnimationEvent(e, caster, player);
        }
    }

    /// <summary>Feeds a man working at a bench, so the sparks it throws move at his tools.</summary>
    public void TickBenchWork(float dt, Player player)
    {
        // Steps only the player's clock and the particles; mobs and projectiles stay still.
        Advance(AnimCaster.Of(player), player, dt);
        TickParticles(dt);
    }

    /// <summary>Carries one clip entry out for a caster: a sound, a puff, a mark on the ground,
    /// floating text, or one of their moves dispatched by name.</summary>
    private void FireAnimationEvent(AnimEvent e, in AnimCaster caster, Player player)
    {
        switch (e.Kind)
        {
            case EventKind.Sound:
                // "voice" and "bigVoice" sound only for mob casters; on a player they are silent.
                if (e.Name == "voice")
                {
                    if (caster.Mob is Mob he)
                    {
                        FxSound(he.Kind.Voice, he.Position, e.Volume, WailEvery);
                    }
                }
                else if (e.Name == "bigVoice")
                {
                    if (caster.Mob is Mob big)
                    {
                        FxSound(BigVoiceOf(big.Kind), big.Position, e.Volume, WailEvery);
                    }
                }
                else
                {
                    // Any other name is played as a sound id at the caster's chest.
                    FxSound(e.Name, caster.Chest, e.Volume, 0.06f);
                }
                break;
            case EventKind.Puff:
                // Colour precedence: the ground under the feet if GroundColour is set, then the
                // event's colour, then a default dust tone. The Ring anchor passes true for the
                // last argument.
                PuffAt(AnchorOf(caster, e.At), e.Count,
                    e.GroundColour ? GroundColourUnder(caster.Feet) : e.Colour ?? new Vector3(0.7f, 0.65f, 0.6f),
                    e.Spread, e.Gravity, e.Size, e.At == PuffAnchor.Ring);
                break;
            case EventKind.Decal:
                SpawnMark(caster.Feet, WorldScale.ToVoxels(e.Radius), e.Life);
                break;
            case EventKind.Text:
                FxText(caster.Feet + new Vector3(0f, caster.Height, 0f), e.Text!, new Vector4(e.Colour ?? Vector3.One, 1f));
                break;
            // Mechanic events act only while the clip has a Move other than None. A name not
            // matched below does nothing.
            case EventKind.Mechanic when caster.Clock.Clip is { Move: not MoveKind.None }:
                if (e.Name == "takeoff")
                {
                    // The target may be null when there is nothing to aim at.
                    SpecialMoves.Takeoff(caster, TargetPosition(caster, player));
                }
                else if (e.Name == "slam")
                {
                    ResolveSlam(caster, player, player.IsAlive);
                }
                else if (e.Name == "heave")
                {
                    ResolveBoulderHeave(caster, player);
                }
                else if (e.Name == "rings")
                {
                    ResolveGroundSlam(caster, player);
                }
                else if (e.Name == "fissure")
                {
                    ResolveFissure(caster, player);
                }
                else if (e.Name == "summon")
                {
                    ResolveSummonKin(caster, player);
                }
                else if (e.Name == "bind")
                {
                    ResolveShackle(caster, player);
                }
                else if (e.Name == "charge")
                {
                    ResolveCharge(caster, player);
                }
                else if (e.Name == "halt")
                {
                    ResolveHalt(caster);
                }
                else if (e.Name == "spit")
                {
                    ResolveVenomSpit(caster, player);
                }
                else if (e.Name == "rage")
                {
                    ResolveEnrage(caster, player);
                }
                else if (e.Name == "sink")
                {
                    ResolveBurrow(caster, player);
                }
                else if (e.Name == "shriek")
                {
                    ResolveShriek(caster, player);
                }
                else if (e.Name == "swipe")
                {
                    ResolveTailSwipe(caster, player);
                }
                else if (e.Name == "whack")
                {
                    ResolveTailWhack(caster, player);
                }
                else if (e.Name == "fall")
                {
                    ResolveVenomFall(caster, player);
                }

                break;
        }
    }

    /// <summary>Where a move is aimed: a mob's pending leap destination first, else the player
    /// a mob is after while he lives, else a player's living target mob.</summary>
    private static Vector3? TargetPosition(in AnimCaster caster, Player player)
    {
        // The pending leap is consumed on read, so a later takeoff does not reuse it.
        if (caster.Mob is Mob leaper && leaper.LeapTo is { } to)
        {
            leaper.LeapTo = null;
            return to;
        }

        if (caster.Mob != null)
        {
            // A mob without a pending leap aims at the player only while the player lives.
            return player.IsAlive ? player.Position : null;
        }

        // A player caster aims at the feet of its clock's target, and only while that target is a
        // living mob.
        return caster.Clock.Target is Mob wight && wight.IsAlive ? wight.Feet : null;
    }

    /// <summary>
    /// A Target anchor whose target is not a living mob falls back to the feet.
    /// </summary>
    private Vector3 AnchorOf(in AnimCaster caster, PuffAnchor at) =>
        at == PuffAnchor.Chest ? caster.Chest
        : at == PuffAnchor.Target && caster.Clock.Target is Mob mob && mob.IsAlive ? mob.Position
        : caster.Feet; // Feet and Ring both meet the ground

    private Vector3 GroundColourUnder(Vector3 feet)
    {
        // Samples 0.1 below the feet, so a caster standing exactly on a surface reads the block
        // beneath it and not the air cell it stands in.
        BlockType under = _world.GetBlock((int)MathF.Floor(feet.X), (int)MathF.Floor(feet.Y - 0.1f), (int)MathF.Floor(feet.Z));
        // Air gives the same default dust colour that FireAnimationEvent falls back to.
        return under == BlockType.Air ? new Vector3(0.7f, 0.65f, 0.6f) : Blocks.Palette[(int)under];
    }
}
