/*
 * Runs a serpent mob's venom-fall attack and several tiered player abilities against one shared
 * mob list. ResolveVenomFall picks ground points and queues telegraphing venom zones.
 * TickSerpentMoves, called each frame, emits attack effects during animation windows and then
 * advances the zones through TickVenomZones. When a zone's countdown runs out, Land splashes the
 * targets and turns the zone into a poisoning puddle until its own timer ends. GroundZones reads
 * the same zone and animation state to yield warning circles, spike ghosts age out in
 * TickSpikeGhosts, and the tier helpers read AbilityTiers tables for leap, whirlwind, chains and
 * shout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Entities;

public sealed partial class EntityManager
{
    /// <summary>
    /// Each zone becomes (centre, radius, landed, seconds left); the bool is true only in the
    /// Puddle phase, so a caller can tell a poisoning puddle from a circle still falling.
    /// </summary>
    internal IEnumerable<(Vector3, float, bool, float)> VenomZonesForChecks
        => _venomZones.Select(z => (z.Centre, z.Radius, z.Phase == FallPhase.Puddle, z.Left));

    internal void ClearVenomZones()
    {
        _venomZones.Clear();
    }

    // The serpent spits venom into the sky: one circle under each living
    // player first, then scattered circles around them until the count is met.
    private void ResolveVenomFall(in AnimCaster caster, Player player)
    {
        Mob serpent = caster.Mob;
        // Casting stops here when the caster carries no mob or PuppetsOnly is set;
        // TickSerpentMoves uses the same PuppetsOnly guard.
        if (serpent == null || PuppetsOnly) return;
        List<Player> targets = PlayersOf(player).Where(p => p.IsAlive).ToList();
        // With no living players there is nothing to aim at, so no zones, marks or sound are
        // produced.
        if (targets.Count == 0) return;

        // The radius is converted from metres to voxels, while the puddle duration stays in
        // seconds; 3 and 15 are the values used when the dial supplies none.
        float radius = WorldScale.ToVoxels(Dial(in caster, MobSpecialAttack.VenomFall, d => d.Radius, 3f));
        float puddleSeconds = Dial(in caster, MobSpecialAttack.VenomFall, d => d.Duration, 15f);
        float damage = AbilityDamage(in caster, player, 0.9f);
        // Twelve circles on a first cast, one more per later cast, capped at 18: FallCasts 0 or 1
        // gives 12, 4 gives 15, 7 or more gives 18.
        int circles = Math.Min(18, 12 + Math.Max(0, serpent.FallCasts - 1));

        var centres = new List<Vector3>();
        foreach (Player target in targets)
        {
            // Player circles are placed first, so each living player gets one directly underneath
            // unless there are more players than circles or no ground is found below them.
            if (centres.Count >= circles) break;
            if (GroundAt(target.Position) is Vector3 under) centres.Add(under);
        }

        // Attempts are bounded at circles × 30 (360 for 12 circles), so on cramped or missing
        // ground the loop ends with fewer circles rather than spinning.
        for (int attempt = 0; centres.Count < circles && attempt < circles * 30; attempt++)
        {
            Vector3 around = targets[_random.Next(targets.Count)].Position;
            float angle = (float)(_random.NextDouble() * Math.Tau);
            // Candidates land 2.5 to 18 metres from a randomly chosen living player, in a random
            // direction.
            float distance = WorldScale.ToVoxels(2.5f + (float)_random.NextDouble() * 15.5f);
            if (GroundAt(around + new Vector3(MathF.Cos(angle) * distance, 0f, MathF.Sin(angle) * distance)) is not Vector3 spot)
                continue;
            bool crowded = false;
            foreach (Vector3 taken in centres)
            {
                // A spot closer than 5.2 metres horizontally to any accepted centre, the player
                // circles included, is rejected, which spreads the scattered circles apart.
                if (FlatDistance(taken, spot) < WorldScale.ToVoxels(5.2f))
                {
                    crowded = true;
                    break;
                }
            }
            if (!crowded) centres.Add(spot);
        }

        foreach (Vector3 centre in centres)
        {
            // Once the list holds MaxVenomZones, the oldest zone is dropped before each add, so
            // the count never rises above the cap.
            if (_venomZones.Count >= MaxVenomZones) _venomZones.RemoveAt(0);
            // Every zone starts in Telegraph with a 2-second countdown; Total equals Left, so the
            // falling fill in GroundZones starts at 0.
            _venomZones.Add(new VenomZone
            {
                Centre = centre,
                Radius = radius,
                Phase = FallPhase.Telegraph,
                Total = 2f,
                Left = 2f,
                Damage = damage,
                Poison = MathF.Max(2f, serpent.Damage * 0.4f),
                PuddleSeconds = puddleSeconds,
                Owner = serpent,
            });
            // The ground mark covers the fall and the puddle together: 2 + 15 = 17 seconds with
            // the default duration.
            SpawnMark(centre, radius, 2f + puddleSeconds);
        }

        FxSound(serpent.Kind.Voice, caster.Chest, 1f, 0.06f, null);
        Console.WriteLine($"POI: the {serpent.Kind.Name} throws its venom - {centres.Count} circles, the first on {targets.Count} captain(s).");
    }

    /// <summary>
    /// A fall is owed when health has dropped to a listed share and fewer casts than listed have
    /// been made. With a pair (0.5, 2), a mob at half health with FallCasts 1 is due. Otherwise it
    /// is due only when FallWait has run down to zero; nothing is counted here.
    /// </summary>
    internal static bool VenomFallDue(Mob mob)
    {
        foreach ((float share, int casts) in SerpentMoves.FallOwed)
        {
            if (mob.Health <= mob.MaxHealth * share && mob.FallCasts < casts) return true;
        }
        return mob.FallWait <= 0f;
    }

    /// <summary>
    /// The search starts two voxels above the point, so feet slightly inside a block still find
    /// that block's top. The result sits on the top face (top + 1) at the original X and Z; null
    /// tells callers to skip the spot.
    /// </summary>
    private Vector3? GroundAt(Vector3 at)
    {
        if (SurfaceUnder((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y + 2f), (int)MathF.Floor(at.Z), 8) is not int top)
            return null;
        return new Vector3(at.X, top + 1f, at.Z);
    }

    /// <summary>
    /// Only X and Z count, so spacing and hit tests ignore height; the hit tests check vertical
    /// distance separately.
    /// </summary>
    private static float FlatDistance(Vector3 a, Vector3 b)
    {
        float dx = a.X - b.X;
        float dz = a.Z - b.Z;
        return MathF.Sqrt(dx * dx + dz * dz);
    }

    /// <summary>
    /// The two beat timers are shared by all mobs: swipe effects fire every 0.3 s and vomit effects
    /// every 0.07 s. Resetting to a fixed value rather than adding means a long frame fires at most
    /// one beat.
    /// </summary>
    private void TickSerpentMoves(float dt, Player player)
    {
        if (PuppetsOnly) return;
        _swipePulse -= dt;
        _vomitPulse -= dt;
        bool swipeBeat = _swipePulse <= 0f;
        bool vomitBeat = _vomitPulse <= 0f;
        if (swipeBeat) _swipePulse = 0.3f;
        if (vomitBeat) _vomitPulse = 0.07f;

        foreach (Mob mob in _mobs)
        {
            if (!mob.IsAlive) continue;
            SerpentBody body = mob.Body;
            if (body == null) continue;
            AnimationClip clip = mob.Animation.Clip;
            if (clip is null) continue;
            float progress = mob.Animation.Progress;

            // During the tail-swipe strike window, a ring of edge cubes traces the swipe radius
            // around the mob's feet; 10 metres is used when the dial supplies none.
            if (swipeBeat && clip.Id == "tailswipe-mob" && progress >= 0.176f && progress <= 0.52800006f)
            {
                AnimCaster caster = AnimCaster.Of(mob);
                float swipeMetres = Dial(in caster, MobSpecialAttack.TailSwipe, d => d.Radius, 10f);
                EdgeCubes(mob.Feet, WorldScale.ToVoxels(swipeMetres), 14, new Vector3(1f, 0.3f, 0.25f), 0.07f);
            }
            if (swipeBeat && clip.Id == "tailwhack-mob" && progress >= 0.14f && progress <= 0.66f)
            {
                EdgeCubes(body.WhackPivot, WhackDiscVoxels(body), 14, new Vector3(1f, 0.45f, 0.15f), 0.07f);
            }
            // Venom spray runs only in the middle of the venom-fall clip, from a point 0.8 metres
            // above the head.
            if (vomitBeat && clip.Id == "venomfall-mob" && progress >= 0.34f && progress <= 0.72f)
            {
                Vector3 mouth = body.Head.Centre + new Vector3(0f, WorldScale.ToVoxels(0.8f), 0f);
                PuffAt(mouth, 8, VenomGreen, 6f, 0.7f, 0.13f, false);
                Fountain(mob, mouth);
            }
        }

        // Zones advance after the effects on every tick, even when no serpent is animating, so
        // existing puddles keep their timers.
        TickVenomZones(dt, player);
    }

    // Spray from the mouth, plus one cosmetic glob lobbed at a still-falling circle.
    private void Fountain(Mob mob, Vector3 mouth)
    {
        // Eighteen spray particles go out per vomit beat, mostly upward at 7 to 11 metres per
        // second with a small outward spread.
        for (int i = 0; i < 18; i++)
        {
            float angle = (float)(_random.NextDouble() * Math.Tau);
            float outward = WorldScale.ToVoxels(0.3f + (float)_random.NextDouble() * 2.2f);
            float upward = WorldScale.ToVoxels(7f + (float)_random.NextDouble() * 4f);
            float shade = 0.8f + (float)_random.NextDouble() * 0.4f;
            _particles.Add(new FxParticle
            {
                Position = mouth + new Vector3((float)(_random.NextDouble() - 0.5) * 0.6f, 0f, (float)(_random.NextDouble() - 0.5) * 0.6f),
                Velocity = new Vector3(MathF.Cos(angle) * outward, upward, MathF.Sin(angle) * outward),
                Colour = VenomGreen * shade,
                Size = WorldScale.ToVoxels(0.11f + (float)_random.NextDouble() * 0.07f),
                Lifetime = 0.55f + (float)_random.NextDouble() * 0.45f,
                GravityScale = 0.8f,
            });
        }

        // Only circles from this mob that are still telegraphing with more than 0.55 s left can
        // receive a glob, so the 0.5 s minimum flight still has time to arrive.
        List<VenomZone> falling = _venomZones
            .Where(z => z.Owner == mob && z.Phase == FallPhase.Telegraph && z.Left > 0.55f)
            .ToList();
        if (falling.Count == 0) return;

        VenomZone zone = falling[_random.Next(falling.Count)];
        float landAngle = (float)(_random.NextDouble() * Math.Tau);
        // Taking the square root of a uniform number spreads landings evenly over the disc's area,
        // within 80% of the radius.
        float landDistance = zone.Radius * 0.8f * MathF.Sqrt((float)_random.NextDouble());
        Vector3 landing = zone.Centre + new Vector3(MathF.Cos(landAngle) * landDistance, 0f, MathF.Sin(landAngle) * landDistance);
        // Flight time tracks the circle's remaining countdown: 1.95 s with 2 s left, and 0.51 s
        // with 0.56 s left.
        float flight = Math.Clamp(zone.Left - 0.05f, 0.5f, 2.2f);
        float gravity = WorldScale.ToVoxels(7f);
        Vector3 travel = landing - mouth;
        float rise = travel.Y;
        travel.Y = 0f;
        // The vertical speed rise/t + g·t/2 makes the height change after t seconds under gravity
        // g equal rise, so the glob reaches the landing point when the flight time ends.
        _projectiles.Add(new Projectile
        {
            Kind = ProjectileKind.Boulder,
            Position = mouth,
            Velocity = travel / flight + new Vector3(0f, rise / flight + 0.5f * gravity * flight, 0f),
            Gravity = gravity,
            MaxAge = flight + 1.5f,
            Damage = 0f,
            KnockbackBlocks = 0f,
            Block = BlockType.SlimeBody,
            Lumps = VenomLumps,
            Cosmetic = true,
            Hostile = true,
        });
    }

    private void TickVenomZones(float dt, Player player)
    {
        // The loop runs backwards so RemoveAt does not skip the element that shifts into the freed
        // slot.
        for (int i = _venomZones.Count - 1; i >= 0; i--)
        {
            VenomZone zone = _venomZones[i];
            // Zones whose owner died or left the mob list are dropped immediately, in either
            // phase.
            if (!zone.Owner.IsAlive || !_mobs.Contains(zone.Owner))
            {
                _venomZones.RemoveAt(i);
                continue;
            }

            zone.Left -= dt;
            if (zone.Phase == FallPhase.Telegraph)
            {
                // In the last 0.8 s of the fall, a puff appears 5 metres above a random point of
                // the circle every 0.1 s as a final warning.
                if (zone.Left <= 0.8f && zone.Left > 0f)
                {
                    zone.Pulse -= dt;
                    if (zone.Pulse <= 0f)
                    {
                        zone.Pulse = 0.1f;
                        float angle = (float)(_random.NextDouble() * Math.Tau);
                        float distance = zone.Radius * MathF.Sqrt((float)_random.NextDouble());
                        PuffAt(zone.Centre + new Vector3(MathF.Cos(angle) * distance, WorldScale.ToVoxels(5f), MathF.Sin(angle) * distance),
                               4, VenomGreen, 0.4f, 2.2f, 0.12f, false);
                    }
                }
                // Land moves the zone into the Puddle phase with a fresh timer, so it is not
                // removed on this tick.
                if (zone.Left <= 0f) Land(zone, player);
            }
            else if (zone.Left <= 0f)
            {
                _venomZones.RemoveAt(i);
            }
            else
            {
                // A puddle acts every 0.5 s; Land sets Pulse to zero, so the first poison pulse
                // happens on the next tick after landing.
                zone.Pulse -= dt;
                if (zone.Pulse > 0f) continue;
                zone.Pulse = 0.5f;
                float angle = (float)(_random.NextDouble() * Math.Tau);
                float distance = zone.Radius * MathF.Sqrt((float)_random.NextDouble());
                PuffAt(zone.Centre + new Vector3(MathF.Cos(angle) * distance, 0.2f, MathF.Sin(angle) * distance),
                       4, VenomGreen, 0.8f, 0.6f, 0.06f, false);

                Vector3 centre = zone.Centre;
                float radius = zone.Radius;
                AnimCaster caster = AnimCaster.Of(zone.Owner);
                // Targets inside the radius and within 3 metres vertically get a 3-second poison
                // and, for players, a venom touch; each pulse renews these.
                foreach (ICombatTarget target in EnemiesInShape(in caster, player,
                             at => FlatDistance(at, centre) <= radius && MathF.Abs(at.Y - centre.Y) <= WorldScale.ToVoxels(3f)))
                {
                    target.AddStatus(StatusKind.Poisoned, zone.Poison, 3f);
                    if (target is Player touched) touched.TouchVenom(3f);
                }
            }
        }
    }

    // The falling venom hits the ground: a splash that knocks back, then a puddle.
    private void Land(VenomZone zone, Player player)
    {
        Vector3 centre = zone.Centre;
        float radius = zone.Radius;
        PuffAt(centre + new Vector3(0f, 0.3f, 0f), 30, VenomGreen, 7f, 0.9f, 0.09f, true);
        FxSound("slime_squelch", centre, 1f, 0.08f, null);
        FxSound("splash", centre, 0.8f, 0.08f, null);
        AnimCaster caster = AnimCaster.Of(zone.Owner);
        // The splash hits the same cylinder as the puddle: radius horizontally and 3 metres
        // vertically.
        foreach (ICombatTarget target in EnemiesInShape(in caster, player,
                     at => FlatDistance(at, centre) <= radius && MathF.Abs(at.Y - centre.Y) <= WorldScale.ToVoxels(3f)))
        {
            // Knockback is flattened to horizontal before normalising, then given 3 metres outward
            // and 2 metres up, so targets are pushed out of the circle.
            Vector3 away = SafeDirection(centre, target.Position);
            away.Y = 0f;
            away = Vector3.Normalize(away);
            target.ApplyDamage(zone.Damage,
                               away * WorldScale.ToVoxels(3f) + new Vector3(0f, WorldScale.ToVoxels(2f), 0f),
                               zone.Owner);
        }
        zone.Phase = FallPhase.Puddle;
        // Total and Left restart at the puddle duration, so GroundZones switches from a filling
        // fall to a draining puddle.
        zone.Total = zone.Left = zone.PuddleSeconds;
        zone.Pulse = 0f;
    }

    public IEnumerable<GroundZone> GroundZones()
    {
        // Tail-swipe warnings form a ring from 2.5 metres out to the swipe radius. The fill grows
        // over 0.352 of the clip and reaches 1 at 0.528, e.g. progress 0.352 gives 0.5. It is then
        // held at 1 until 0.648.
        foreach (Mob mob in _mobs)
        {
            if (!mob.IsAlive || mob.Body == null) continue;
            AnimationClip clip = mob.Animation.Clip;
            if (clip is null || clip.Id != "tailswipe-mob") continue;
            float progress = mob.Animation.Progress;
            if (progress < 0.176f || progress > 0.64800006f) continue;
            AnimCaster caster = AnimCaster.Of(mob);
            float swipeMetres = Dial(in caster, MobSpecialAttack.TailSwipe, d => d.Radius, 10f);
            yield return new GroundZone(mob.Feet, WorldScale.ToVoxels(2.5f), WorldScale.ToVoxels(swipeMetres),
                                        GroundZoneKind.Warning, Math.Clamp((progress - 0.176f) / 0.35200006f, 0f, 1f));
        }

        // Whack warnings need a Ready body; the disc fills from progress 0.14, reaches 1 at 0.66,
        // and stays shown until 0.78.
        foreach (Mob mob in _mobs)
        {
            if (!mob.IsAlive) continue;
            SerpentBody body = mob.Body;
            if (body == null || !body.Ready) continue;
            AnimationClip clip = mob.Animation.Clip;
            if (clip is null || clip.Id != "tailwhack-mob") continue;
            float progress = mob.Animation.Progress;
            if (progress < 0.14f || progress > 0.78000003f) continue;
            yield return new GroundZone(body.WhackPivot, 0f, WhackDiscVoxels(body),
                                        GroundZoneKind.Warning, Math.Clamp((progress - 0.14f) / 0.52000004f, 0f, 1f));
        }

        foreach (VenomZone zone in _venomZones)
        {
            bool puddle = zone.Phase == FallPhase.Puddle;
            // Guarding a near-zero Total avoids dividing by it. Falling circles show 1 − share,
            // filling toward landing, while puddles show share, draining as they expire.
            float share = zone.Total > 0.0001f ? Math.Clamp(zone.Left / zone.Total, 0f, 1f) : 0f;
            yield return new GroundZone(zone.Centre, 0f, zone.Radius,
                                        puddle ? GroundZoneKind.Puddle : GroundZoneKind.Falling,
                                        puddle ? share : 1f - share);
        }
    }

    public IReadOnlyList<SpikeGhost> SpikeGhosts => _spikeGhosts;

    internal void FxSpikes(Vector3 centre, float radius, float spacing, float seconds)
    {
        // One cue drives both calls, so the local display and Tell receive the same centre,
        // radius, spacing and duration.
        Cue cue = Cue.Spikes(centre, radius, seconds, spacing);
        ShowCue(in cue, null);
        Tell(in cue, null, null);
    }

    private void StandSpikes(Vector3 centre, float radius, float seconds, float spacing)
    {
        // Inputs are clamped before the ring is built: radius 0.5–256, seconds 0.1–30, spacing
        // 0.5–16.
        radius = Math.Clamp(radius, 0.5f, 256f);
        seconds = Math.Clamp(seconds, 0.1f, 30f);
        spacing = Math.Clamp(spacing, 0.5f, 16f);
        foreach ((int x, int y, int z, BlockType block) in MoveTerrain.RingSpikes(_world.GetBlock, centre, radius, spacing))
        {
            // A spike already standing at the same cell is extended to at least Age + seconds
            // rather than duplicated; the edited value is written back into the list.
            int index = _spikeGhosts.FindIndex(g => g.X == x && g.Y == y && g.Z == z);
            if (index >= 0)
            {
                SpikeGhost ghost = _spikeGhosts[index];
                ghost.Life = MathF.Max(ghost.Life, ghost.Age + seconds);
                _spikeGhosts[index] = ghost;
                continue;
            }
            // At MaxSpikeGhosts the oldest ghost is dropped, keeping the list capped.
            if (_spikeGhosts.Count >= MaxSpikeGhosts) _spikeGhosts.RemoveAt(0);
            _spikeGhosts.Add(new SpikeGhost
            {
                X = x,
                Y = y,
                Z = z,
                Block = block,
                Lift = MoveTerrain.SpikeLift(_world.GetBlock, x, y, z),
                Life = seconds,
            });
        }
    }

    /// <summary>
    /// Ghosts age by dt and are removed once Age reaches Life; the reverse loop keeps indices valid
    /// and each survivor is written back.
    /// </summary>
    private void TickSpikeGhosts(float dt)
    {
        for (int i = _spikeGhosts.Count - 1; i >= 0; i--)
        {
            SpikeGhost ghost = _spikeGhosts[i];
            ghost.Age += dt;
            if (ghost.Age >= ghost.Life) _spikeGhosts.RemoveAt(i);
            else _spikeGhosts[i] = ghost;
        }
    }

    private static float TierReach(MoveKind move, int tier, float legacyMetres)
    {
        // Tier 0 or below uses the caller's metres. Only Leap and Chains have tiered reach; other
        // moves also fall back.
        if (tier <= 0) return legacyMetres;
        return move switch
        {
            MoveKind.Leap => AbilityTiers.At<AbilityTiers.LeapTier>(AbilityTiers.Leap, tier).RangeMetres,
            MoveKind.Chains => AbilityTiers.At<AbilityTiers.ChainsTier>(AbilityTiers.Chains, tier).ReachMetres,
            _ => legacyMetres,
        };
    }

    internal static AnimationClip TieredClip(AnimationClip clip, int tier)
    {
        // Only whirlwind clips change with tier, rebuilt for the tier's number of turns;
        // everything else is returned unchanged.
        if (tier <= 0 || clip.Move != MoveKind.Whirlwind) return clip;
        return WhirlwindClips.ForTurns(clip, AbilityTiers.At<AbilityTiers.WhirlwindTier>(AbilityTiers.Whirlwind, tier).Turns);
    }

    private static bool ReLeapOpen(Player player, string clipId)
    {
        // A re-leap is open only while its timer is positive and the requested clip exists and is
        // a leap.
        if (player.ReLeapLeft > 0f)
        {
            AnimationClip clip = AnimationLibrary.TryGet(clipId);
            return clip is not null && clip.Move == MoveKind.Leap;
        }
        return false;
    }

    private List<Mob> NearestMobsInFront(Player player, float metres, int count)
    {
        float reach = WorldScale.ToVoxels(metres);
        Vector3 facing = new Vector3(MathF.Cos(player.VisualFacing), 0f, MathF.Sin(player.VisualFacing));
        var found = new List<(float Distance, Mob Mob)>();
        foreach (Mob mob in _mobs)
        {
            if (!mob.IsAlive) continue;
            Vector3 offset = mob.Feet - player.Position;
            offset.Y = 0f;
            float distance = offset.Length();
            // Mobs beyond reach, standing on the player, or outside 60° either side of facing (dot
            // below 0.5) are skipped. The 0.001 floor keeps the division by distance defined.
            if (distance > reach || distance < 0.001f || Vector3.Dot(offset / distance, facing) < 0.5f) continue;
            found.Add((distance, mob));
        }
        // Sorting by horizontal distance lets Take return the closest qualifying mobs first.
        found.Sort((a, b) => a.Distance.CompareTo(b.Distance));
        return found.Take(count).Select(f => f.Mob).ToList();
    }

    private void StartedTieredMove(Player player, string clipId, AnimationClip clip, int tier, Mob target)
    {
        switch (clip.Move)
        {
            case MoveKind.Leap:
            {
                // A leap started while its own cooldown still runs counts as the chained re-leap.
                // It closes the window, and SlamAsTier reads the flag so it does not reopen it.
                bool chained = player.CooldownOf(clipId) > 0f;
                player.ReLeapChained = chained;
                if (chained) player.CloseReLeap();
                return;
            }
            case MoveKind.Whirlwind:
                player.SpinMoveShare = AbilityTiers.At<AbilityTiers.WhirlwindTier>(AbilityTiers.Whirlwind, tier).MoveShare;
                return;
            case MoveKind.Chains:
            {
                AbilityTiers.ChainsTier chains = AbilityTiers.At<AbilityTiers.ChainsTier>(AbilityTiers.Chains, tier);
                // The lists are cleared first so each cast starts fresh; the explicit target, if
                // any, takes the first slot.
                player.ChainTargets.Clear();
                player.ChainStunned.Clear();
                if (target != null) player.ChainTargets.Add(target);
                if (chains.Targets > 1)
                {
                    foreach (Mob mob in NearestMobsInFront(player, chains.ReachMetres, chains.Targets))
                    {
                        // Extra targets fill up to the tier's count from the nearest mobs in
                        // front, skipping one already chosen.
                        if (!player.ChainTargets.Contains(mob) && player.ChainTargets.Count < chains.Targets)
                            player.ChainTargets.Add(mob);
                    }
                }
                return;
            }
            default:
                return;
        }
    }

    private static bool InCone(Vector3 origin, Vector3 ahead, Vector3 at, float radius, float cosHalf)
    {
        // The radius check uses full 3D distance, while the angle uses only the horizontal offset.
        if (Vector3.Distance(at, origin) > radius) return false;
        Vector3 offset = at - origin;
        offset.Y = 0f;
        float distance = offset.Length();
        // Targets within 1.2 metres always count, whatever the direction, which also avoids
        // dividing by a near-zero distance.
        if (distance < WorldScale.ToVoxels(1.2f)) return true;
        return Vector3.Dot(offset / distance, ahead) >= cosHalf;
    }

    private void ShoutAsTier(in AnimCaster caster, Player player, int tier)
    {
        CombatConfig combat = CombatTuning.Current;
        AbilityTiers.ShoutTier shout = AbilityTiers.At<AbilityTiers.ShoutTier>(AbilityTiers.Shout, tier);
        float radius = WorldScale.ToVoxels(shout.RadiusMetres);
        // The half angle is converted from degrees to a cosine for the dot test, e.g. 60° gives
        // 0.5.
        float cosHalf = MathF.Cos(shout.HalfAngleDegrees * MathF.PI / 180f);
        Vector3 origin = caster.Feet;
        Vector3 ahead = Forward(in caster);
        List<ICombatTarget> heard = EnemiesInShape(in caster, player, at => InCone(origin, ahead, at, radius, cosHalf));

        FxSound(ShriekSoundOf(in caster), caster.Chest, 1f, 0.06f, null);
        PuffAt(caster.Chest, 26, new Vector3(0.8f, 0.8f, 0.9f), 8f, -0.1f, 0.05f, true);
        Kick(caster.Feet, 0.04f);
        // Shouts wider than 45° draw their rings with a 1.1 spread instead of WailSpread.
        Wail(in caster, radius, shout.Rings, shout.HalfAngleDegrees > 45f ? 1.1f : WailSpread);

        float shove = WorldScale.ToVoxels(shout.ShoveBlocks);
        bool hurls = shout.HurlMetresPerSecond > 0f;
        Player striker = caster.Player ?? player;
        foreach (ICombatTarget target in heard)
        {
            Vector3 away = Vector3.Normalize(SafeDirection(origin, target.Position));
            // Hurling tiers push horizontally at a quarter of the hurl speed and lift by
            // LiftMetresPerSecond. Other tiers use the shove with 40% of it as lift, e.g. 2 blocks
            // gives 0.8 up.
            float push = hurls ? WorldScale.ToVoxels(shout.HurlMetresPerSecond * 0.25f) : shove;
            Vector3 knock = away * push
                + new Vector3(0f, hurls ? WorldScale.ToVoxels(shout.LiftMetresPerSecond) : shove * 0.4f, 0f);
            float damage = AbilityDamage(in caster, player, combat.ShriekDamageScale);
            // Mobs are struck on the striker's behalf; other targets take the damage with no
            // source.
            if (target is Mob mob) StrikeMobFromPlayer(mob, damage, knock, striker);
            else target.ApplyDamage(damage, knock, null);
            target.AddStatus(StatusKind.Slowed, combat.ShriekSlow, combat.ShriekSeconds);
            if (shout.StunSeconds <= 0f) continue;
            // A non-puppet mob is stunned and skips the player check; a player is dazed instead.
            if (target is Mob stunned && !stunned.IsPuppet && !PuppetsOnly)
            {
                stunned.StunByAbility(shout.StunSeconds);
                continue;
            }
            if (target is Player dazed) DazePlayer(dazed, shout.StunSeconds);
        }
    }

    private void SlamAsTier(in AnimCaster caster, Player player, int tier)
    {
        AbilityTiers.LeapTier leap = AbilityTiers.At<AbilityTiers.LeapTier>(AbilityTiers.Leap, tier);
        Player striker = caster.Player ?? player;
        // The radius is the larger of 4 metres and 80% of caster height, times the tier scale;
        // e.g. a height of 6 voxels and 4 metres of 5 voxels give 5 × scale.
        float radius = MathF.Max(WorldScale.ToVoxels(4f), caster.Height * 0.8f) * leap.SlamRadiusScale;
        float damage = PlayerBaseDamage(striker) * leap.SlamDamageScale;
        Vector3 feet = caster.Feet;
        if (leap.SlamRadiusScale > 1f)
            PuffAt(feet, 24, GroundColourUnder(feet), 7f * leap.SlamRadiusScale, 0.9f, 0.09f, true);

        // The array snapshot lets damage change the mob list without breaking the loop; defending,
        // allied and spared mobs are skipped.
        foreach (Mob mob in _mobs.ToArray())
        {
            if (!mob.IsAlive || mob.Defends || mob.Ally || mob.Spared || DistanceToBox(feet, mob) > radius) continue;
            Vector3 away = Vector3.Normalize(SafeDirection(feet, mob.Position));
            DamageMobFromPlayer(mob, damage, away, striker, 1f);
            if (leap.StaggerSeconds > 0f && mob.IsAlive && !mob.IsPuppet && !PuppetsOnly)
                mob.StunByAbility(leap.StaggerSeconds);
        }

        // The re-leap window opens only after a first leap; the flag is then cleared, so the
        // following leap is judged afresh by StartedTieredMove.
        if (leap.ReLeapSeconds > 0f && !striker.ReLeapChained) striker.OpenReLeap(leap.ReLeapSeconds);
        striker.ReLeapChained = false;
    }

    private void WhirlAsTier(in AnimCaster caster, Player player, int tier)
    {
        AbilityTiers.WhirlwindTier whirl = AbilityTiers.At<AbilityTiers.WhirlwindTier>(AbilityTiers.Whirlwind, tier);
        Player striker = caster.Player ?? player;
        float reach = PlayerReach(striker) * whirl.ReachScale;
        float damage = PlayerBaseDamage(striker) * whirl.DamageScale;
        // The last turn is reached once the clip clock's turn count meets the tier's Turns.
        bool lastTurn = caster.Clock.LastTurn >= whirl.Turns;
        float pullStep = WorldScale.ToVoxels(1.2f);

        foreach (Mob mob in _mobs.ToArray())
        {
            if (!mob.IsAlive || mob.Defends || mob.Ally || mob.Spared || DistanceToBox(caster.Feet, mob) > reach) continue;
            Vector3 away = Vector3.Normalize(SafeDirection(caster.Feet, mob.Position));
            // On the last turn, fling tiers replace the normal hit with a strike carrying 8 metres
            // of outward knockback and skip any drag.
            if (whirl.Fling && lastTurn)
            {
                StrikeMobFromPlayer(mob, damage, away * WorldScale.ToVoxels(8f), striker);
                continue;
            }
            DamageMobFromPlayer(mob, damage, away, striker, 1f);
            // Drag tiers yank a surviving non-puppet mob by whatever step ChainPull returns; no
            // pull is applied when it returns null.
            if (whirl.Drag && mob.IsAlive && !mob.IsPuppet && !PuppetsOnly
                && SpecialMoves.ChainPull(caster.Feet, mob.Feet, 0.3f, pullStep) is Vector3 pull)
            {
                mob.Yank(pull);
            }
        }
    }
}
