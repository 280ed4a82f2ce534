using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Entities;

public sealed partial class EntityManager
{
    /// <summary>
    /// Resolves the shackle row into everything that reads it: how far the caster
    /// reaches, how long the bonds hold, how much they slow, and what they cost —
    /// the rattle, the dust, and the count shown over the caster.
    /// </summary>
    private void ResolveShackle(in AnimCaster caster, Player? player)
    {
        var config = CombatTuning.Current;
        int tier = TierOf(caster);
        // The tier row is read only when tier is above zero; otherwise each value falls back to
        // the mob's dial, then to the tuning default.
        var row = tier > 0 ? AbilityTiers.At(AbilityTiers.Shackle, tier) : default(AbilityTiers.ShackleTier);
        float radius = WorldScale.ToVoxels(tier > 0 ? row.RadiusMetres
            : Dial(in caster, MobSpecialAttack.Shackle, d => d.Radius, config.ShackleRadiusMetres));
        float seconds = tier > 0 ? row.Seconds
            : Dial(in caster, MobSpecialAttack.Shackle, d => d.Duration, config.ShackleSeconds);
        float slow = tier > 0 ? row.Slow
            : Dial(in caster, MobSpecialAttack.Shackle, d => d.Speed, config.ShackleSlow);
        var origin = caster.Feet;
        var caught = EnemiesInShape(in caster, player, at => Vector3.Distance(at, origin) <= radius);
        FxSound("skeleton_rattle", caster.Chest, 1f, 0.06f);
        PuffAt(caster.Feet, 22, new Vector3(0.42f, 0.43f, 0.47f), 5f, 0.35f, 0.06f);
        // An empty catch still plays the rattle and dust above, but it creates no tethers and
        // plays no hit sound.
        if (caught.Count == 0)
        {
            if (caster.IsPlayer)
                FxText(caster.Feet + new Vector3(0f, caster.Height, 0f), "NOTHING IN REACH",
                    new Vector4(0.7f, 0.7f, 0.75f, 1f));
            return;
        }
        foreach (var t in caught)
        {
            // The tether list is capped: once MaxTethers are live, the oldest (index 0) is dropped
            // and its statuses released before the new one is added.
            if (_tethers.Count >= MaxTethers) Untether(0, player);
            // Bound holds the target only when it is a Mob; BoundPlayer holds it only when it is a
            // Player and a party is present, so a solo player target leaves both null and later
            // lookups fall back to the player passed in.
            var tether = new Tether { Caster = caster.Mob, Bound = t as Mob,
                BoundPlayer = _party != null ? t as Player : null, Remaining = seconds };
            _tethers.Add(tether);
            // The tether is passed as the status source so Untether can release exactly the slow
            // it applied and nothing else.
            t.AddStatus(StatusKind.Slowed, slow, seconds, tether);
            // Untiered casts leave NoCharge and Vulnerable at their defaults, so Untether never
            // needs to resettle binds for them.
            if (tier > 0) BindTiered(tether, t, row);
            PuffAt(t.Position, 10, new Vector3(0.42f, 0.43f, 0.47f), 3f, 0.4f, 0.05f, false);
        }
        FxSound("hit_hard", caster.Feet, 0.55f, 0.08f);
        if (caster.IsPlayer)
            FxText(caster.Feet + new Vector3(0f, caster.Height, 0f), $"BOUND {caught.Count}",
                new Vector4(0.62f, 0.66f, 0.78f, 1f));
    }

    /// <summary>Ages the tethers and redraws the chains between whatever is still standing.</summary>
    private void TickTethers(float dt, Player? player)
    {
        // The loop walks backwards because Untether removes at index i, and later indices must not
        // shift under it.
        for (int i = _tethers.Count - 1; i >= 0; i--)
        {
            var tether = _tethers[i];
            tether.Remaining -= dt;
            // A mob caster counts as gone once it dies or is no longer in _mobs, so tethers never
            // outlive a despawned end.
            bool casterGone = tether.Caster is { } c && (!c.IsAlive || !_mobs.Contains(c));
            bool boundGone = tether.Bound is { } b && (!b.IsAlive || !_mobs.Contains(b));
            var boundPlayer = tether.BoundPlayer ?? player;
            // A null Caster or Bound means that end is a player, so the tether also breaks when
            // that player is missing or dead.
            if (tether.Remaining <= 0f || casterGone || boundGone
                || (tether.Caster == null && player?.IsAlive != true)
                || (tether.Bound == null && boundPlayer?.IsAlive != true))
            { Untether(i, player); continue; }
            // A mob's chain leaves from 70% of its height; a player's leaves from 60%, so the
            // chain sits near the chest rather than the feet.
            var from = tether.Caster is { } caster
                ? caster.Feet + new Vector3(0f, caster.Height * 0.7f, 0f)
                : player!.Position + new Vector3(0f, Player.Height * 0.6f, 0f);
            var to = tether.Bound is { } mob
                ? mob.Position
                : boundPlayer!.Position + new Vector3(0f, Player.Height * 0.6f, 0f);
            // Chains are added each tick for every live tether, so whatever draws _chains is
            // expected to clear it each frame.
            _chains.Add(new ChainLink(from, to, 0.55f));
        }
    }

    /// <summary>Drops a tether and lifts whatever it held for it — mob or party member.</summary>
    private void Untether(int index, Player? player)
    {
        var tether = _tethers[index];
        _tethers.RemoveAt(index);
        ((ICombatTarget?)tether.Bound ?? tether.BoundPlayer ?? player)?.ReleaseStatuses(tether);
        // Only tethers that changed bind state trigger a recompute, so a remaining tether can
        // still keep the mob's NoCharge or Vulnerable set.
        if (tether.Bound is { } mob
            && (tether.NoCharge || tether.Vulnerable > 0f))
            SettleBinds(mob);
    }

    /// <summary>How far a boulder reaches for the tier ranking — the same rows the bands draw.</summary>
    private static float BoulderRangeOf(Player player, string clipId) =>
        AbilityTiers.At(AbilityTiers.Boulder,
            player.TierOf(clipId)).RangeMetres;

    /// <summary>How far burrow carries the ranking before the surfacing point.</summary>
    private static float BurrowRangeOf(Player player, string clipId) =>
        AbilityTiers.At(AbilityTiers.Burrow,
            player.TierOf(clipId)).RangeMetres;

    /// <summary>
    /// What a tiered ability does before the beat — the free cleanse, applied to whoever
    /// casts it.
    /// </summary>
    private void BeginTieredCast(Player player, AnimationClip clip)
    {
        int tier = player.TierOf(clip.Id);
        // Untiered clips get no pre-beat effect at all.
        if (tier <= 0) return;
        if (clip.Move == MoveKind.Regenerate)
            if (AbilityTiers.At(AbilityTiers.Regenerate, tier).Cleanse && player.CleanseAfflictions() > 0)
            {
                FxText(player.Position + new Vector3(0f, Player.Height, 0f),
                    "CLEANSED", new Vector4(0.55f, 0.95f, 0.6f, 1f));
                FxSound("hit_crit", player.Position, 0.5f, 0.05f);
            }
    }

    /// <summary>A horizontal vector turned about Y (<paramref name="degrees"/> towards +X's lean).</summary>
    internal static Vector3 Turned(Vector3 flat, float degrees)
    {
        // This is a rotation about Y with Y kept as is; for example, (1,0,0) turned by 90 degrees
        // gives (0,0,1).
        float radians = degrees * MathF.PI / 180f;
        float c = MathF.Cos(radians), s = MathF.Sin(radians);
        return new Vector3(flat.X * c - flat.Z * s, flat.Y, flat.X * s + flat.Z * c);
    }

    /// <summary>
    /// Ages venom pools, burrowed bodies and serpent moves.
    /// </summary>
    private void TickTierEffects(float dt, Player? player)
    {
        TickPuddles(dt, player);
        TickBurrowed(dt);
        TickSerpentMoves(dt, player);
    }

    /// <summary>
    /// Fissure by row: one crack per bend the row lists, each run out to its length,
    /// and everything near any of the cracks is hurt.
    /// </summary>
    private void ResolveFissureTiered(in AnimCaster caster, Player player, int tier)
    {
        var row = AbilityTiers.At(AbilityTiers.Fissure, tier);
        var forward = Forward(caster);
        float width = row.WidthBlocks * 0.5f;
        var start = caster.Feet;
        var runs = new List<(Vector3 axis, int length, List<Vector3> path)>();
        foreach (var (bend, fork) in AbilityTiers.FissureCracks(tier))
        {
            var axis = Turned(forward, bend);
            var path = MoveTerrain.FissurePath(_world.GetBlock, start, axis, fork);
            // A crack whose path comes back empty is skipped, so it neither spawns nor counts
            // toward damage.
            if (path.Count == 0) continue;
            runs.Add((axis, fork, path));
            SpawnCrack(path[0], axis, fork, width, row.Seconds);
        }
        // If no crack took hold, the cast stays silent and hurts nothing.
        if (runs.Count == 0) return;
        FxSound("earth_split", caster.Feet, 1f, 0.04f);
        FxSound("slam_boom", caster.Feet, 0.5f, 0.05f);
        Kick(caster.Feet, 0.05f);
        int cells = runs.Sum(r => r.path.Count);
        // The stride keeps the total dust puffs near SmashTrailPerSecond; for example, 30 cells
        // against a budget of 12 gives a stride of 3.
        int stride = Math.Max(1, (int)MathF.Ceiling(cells / SmashTrailPerSecond));
        foreach (var run in runs)
            for (int i = 0; i < run.path.Count; i += stride)
                PuffAt(run.path[i], 9, GroundColourUnder(run.path[i]), 5f, 0.8f, 0.08f, false);
        // The damage test uses the full straight segment of each fork length from the start, not
        // the cells the path actually reached.
        HurtEnemies(in caster, player, AbilityDamage(caster, player, row.DamageScale), 2f,
            position => runs.Any(r => MoveTerrain.DistanceToSegment(
                position, start, start + r.axis * r.length) <= width));
    }

    /// <summary>Slam by row: more rings and breath around the same reach and pace.</summary>
    private void ResolveGroundSlamTiered(in AnimCaster caster, Player player, int tier)
    {
        var config = CombatTuning.Current;
        var row = AbilityTiers.At(AbilityTiers.GroundSlam, tier);
        Kick(caster.Feet, 0.06f);
        PuffAt(caster.Feet, 40, GroundColourUnder(caster.Feet), 8f, 0.95f, 0.1f);
        var plan = MoveTerrain.RingPlan(row.Rings,
            WorldScale.ToVoxels(config.GroundSlamFirstRingMetres), config.GroundSlamRingSeconds);
        float damage = AbilityDamage(caster, player, config.GroundSlamDamageScale);
        for (int i = 0; i < plan.Length; i++)
            _rings.Add(new PendingRing
            {
                Centre = caster.Feet, Radius = plan[i].Radius, Delay = plan[i].Delay,
                Damage = i == plan.Length - 1 ? damage * row.LastRingScale : damage,
                Caster = null, FromPlayer = true, First = i == 0, SpikeSeconds = config.GroundSlamSpikeSeconds,
                Tier = tier, Owner = caster.Player, RootSeconds = row.RootSeconds,
                Launches = i == plan.Length - 1 && row.LastRingLaunches,
            });
    }

    /// <summary>
    /// Pays one ring out by its row: the root grips the whole band, bosses for half
    /// as long; the catch launches the outermost band. Puppets are spared both.
    /// </summary>
    private void LandTieredRing(PendingRing ring, Player? player, float band)
    {
        var owner = ring.Owner ?? player;
        // The caster is rebuilt from the owner, or from the player when the ring has no owner; one
        // of the two must be non-null.
        var caster = new AnimCaster(ring.Centre, Player.Height, 0f, owner, null, owner!.Animation);
        foreach (var t in HurtEnemiesCaught(in caster, owner, ring.Damage, 4f,
            p => { float d = Vector3.Distance(ring.Centre, p); return d > ring.Radius - band && d <= ring.Radius; }))
        {
            // Puppets, and every mob while PuppetsOnly is set, still take the damage but are never
            // rooted or launched.
            if (t is not Mob m || m.IsPuppet || PuppetsOnly) continue;
            if (ring.RootSeconds > 0f) m.RootFor(ring.RootSeconds * (m.IsBoss ? 0.5f : 1f));
            if (ring.Launches) m.ThrowUp(SlamLaunchMetresPerSecond);
        }
    }

    /// <summary>
    /// Boulder heave by row: one boulder or a volley fanned across the aim line's facing.
    /// Each tears a hole sized by the row, and lands with the row's splash and stun.
    /// </summary>
    private void ResolveBoulderHeaveTiered(in AnimCaster caster, Player? player, int tier)
    {
        var row = AbilityTiers.At(AbilityTiers.Boulder, tier);
        var forward = Forward(caster);
        var across = new Vector3(-forward.Z, 0f, forward.X);
        // Larger boulders are torn out farther ahead so the crater does not open under the caster:
        // 2.2 m at Size 1.3 and above, 1.2 m below that.
        float aim = row.Size >= 1.3f ? 2.2f : 1.2f;
        var impact = TargetPosition(caster, player)
            ?? caster.Feet + forward * WorldScale.ToVoxels(row.RangeMetres)
            + new Vector3(0f, caster.Height * 0.5f, 0f);
        int boulders = Math.Max(1, row.Boulders);
        bool thrown = false;
        for (int i = 0; i < boulders; i++)
        {
            // Boulders are centred on the aim line in 2 m steps; for three boulders the offsets
            // are -2, 0 and +2 m across.
            var offset = across * ((i - (boulders - 1) * 0.5f) * WorldScale.ToVoxels(2f));
            var point = impact + offset;
            var cell = caster.Feet + forward * WorldScale.ToVoxels(aim) + offset;
            int cx = (int)MathF.Floor(cell.X), cz = (int)MathF.Floor(cell.Z);
            // The floor search starts half a block above the feet and is limited to a depth of 6.
            var floor = SurfaceUnder(cx, (int)MathF.Floor(caster.Feet.Y + 0.5f), cz, 6);
            if (floor is not { } top) continue;
            var crater = MoveTerrain.CraterCells(_world.GetBlock, cx, top, cz, row.Size);
            // Rock inside a puppet is rock a mold owns — the beat keeps them whole or says nothing.
            crater.RemoveAll(c => LockedCell?.Invoke(c.X, c.Y, c.Z) ?? false);
            if (crater.Count == 0) continue;
            var primary = MoveTerrain.DominantBlock(crater);
            var rim = new List<(int, int, int, BlockType)>(crater.Count);
            // Every crater cell is scarred to air for BoulderDivotSeconds, and DominantBlock picks
            // the colour and block the boulder carries.
            foreach (var (cxa, cy, cza, _) in crater) rim.Add((cxa, cy, cza, BlockType.Air));
            Scar(rim, CombatTuning.Current.BoulderDivotSeconds);
            PuffAt(new Vector3(cx + 0.5f, top + 1f, cz + 0.5f), (int)(26 * MathF.Max(1f, row.Size)),
                Blocks.Palette[(int)primary], 5f, 0.85f, 0.08f);
            SpawnMark(new Vector3(cx + 0.5f, top + 1.5f, cz + 0.5f),
                WorldScale.ToVoxels(2.4f * MathF.Max(1f, row.Size)), 4f);
            var p = Lob(caster.Chest + forward * WorldScale.ToVoxels(0.6f) + offset, point,
                WorldScale.ToVoxels(CombatTuning.Current.BoulderSpeedMetres));
            p.Damage = AbilityDamage(caster, player, row.DamageScale);
            p.KnockbackBlocks = 3f;
            p.Block = primary;
            // The lumps take the crater's shape relative to its top cell, scaled to 0.34 m per
            // cell.
            p.Lumps = crater.Select(t => new Vector3(t.X - cx, t.Y - top + 1, t.Z - cz)
                * WorldScale.ToVoxels(0.34f)).ToArray();
            p.Owner = caster.Player;
            p.Tier = tier;
            p.SplashMetres = row.SplashMetres;
            p.Size = row.Size;
            p.StunSeconds = row.StunSeconds;
            _projectiles.Add(p);
            thrown = true;
        }
        // Only when no boulder found ground does the player see NO GROUND, and no throw sounds
        // play.
        if (!thrown)
        {
            FxText(caster.Feet + new Vector3(0f, caster.Height, 0f), "NO GROUND",
                new Vector4(0.7f, 0.7f, 0.75f, 1f));
            return;
        }
        FxSound("rock_rip", caster.Feet, 0.9f, 0.07f);
        FxSound("rock_throw", caster.Chest, 1f, 0.08f);
    }

    /// <summary>A ball-lob: level travel that arrives in the time the lift takes.</summary>
    private static Projectile Lob(Vector3 from, Vector3 to, float speed)
    {
        float arc = WorldScale.ToVoxels(14f);
        var delta = to - from;
        float rise = delta.Y;
        delta.Y = 0f;
        // The horizontal distance is clamped to 0.01 so a throw straight up never divides by zero.
        float flat = MathF.Max(0.01f, delta.Length());
        float seconds = flat / speed;
        return new Projectile
        {
            Kind = ProjectileKind.Boulder, Position = from,
            Velocity = (delta / flat * speed) + new Vector3(0f, rise / seconds + 0.5f * arc * seconds, 0f),
            Gravity = arc, MaxAge = 4f,
        };
    }

    /// <summary>
    /// Boulder landing by row: splash out to the tier's metres (0 keeps the core), burning
    /// touch, puddle, and stun per the row. The splash rim takes a share of the core
    /// damage and the burn.
    /// </summary>
    private void BoulderLandedTiered(Projectile p, Vector3 at, Player? player)
    {
        ShatterBoulder(p, at);
        Kick(at, 0.035f * MathF.Max(1f, p.Size));
        var owner = p.Owner ?? player;
        var caster = new AnimCaster(at, Player.Height, 0f, owner, null, owner!.Animation);
        float core = WorldScale.ToVoxels(2.2f * MathF.Max(1f, p.Size));
        // The splash is never smaller than the core, so a splash of 0 leaves only the core hit.
        float splash = MathF.Max(core, WorldScale.ToVoxels(p.SplashMetres));
        var hit = HurtEnemiesCaught(in caster, owner, p.Damage, p.KnockbackBlocks,
            position => Vector3.Distance(position, at) <= core);
        // The rim band excludes the core, so no target is hit by both.
        var rim = splash > core
            ? HurtEnemiesCaught(in caster, owner, p.Damage * 0.6f, p.KnockbackBlocks * 0.5f,
                position => { float d = Vector3.Distance(position, at); return d > core && d <= splash; })
            : new List<ICombatTarget>();
        foreach (var t in hit)
            if (t is Mob s && p.StunSeconds > 0f && !s.IsPuppet && !PuppetsOnly) s.StunByAbility(p.StunSeconds);
        if (p.PoisonSeconds > 0f)
        {
            // The burn is 30% of the hit's damage with a floor of 1.
            float burn = MathF.Max(1f, p.Damage * 0.3f);
            foreach (var t in hit.Concat(rim)) t.AddStatus(StatusKind.Poisoned, burn, p.PoisonSeconds);
        }
        if (p.PuddleSeconds > 0f && p.PuddleMetres > 0f) LayPuddle(at, p.Owner ?? player, p);
    }

    /// <summary>Where kin go for a headcount: a spread across the full width, or <c>0</c> straight ahead.</summary>
    internal static float KinLateralMetres(int i, int count) =>
        count > 1 ? -1.4f + 2.8f * i / (count - 1) : 0f;

    /// <summary>A burst slime's death-blast: splash where it stood, for what it carried.</summary>
    private void KinBurst(Mob kin, Player? player)
    {
        // The flag is cleared first so the burst cannot fire a second time for the same kin.
        kin.BurstsOnDeath = false;
        var owner = kin.Owner ?? player;
        var caster = new AnimCaster(kin.Feet, kin.Height, kin.Facing, owner, null, owner!.Animation);
        var at = kin.Position;
        float radius = WorldScale.ToVoxels(3f);
        PuffAt(at, 30, new Vector3(0.55f, 0.85f, 1f), 6f, 0.6f, 0.08f);
        FxSound("slam_boom", at, 0.7f, 0.08f);
        Kick(at, 0.025f);
        HurtEnemies(in caster, owner, kin.Damage * 3f, 3f, p => Vector3.Distance(p, at) <= radius);
    }

    /// <summary>
    /// Nearest living ally mob offering itself as taunt bait within a hostile's aggro range.
    /// Null when nothing is on offer.
    /// </summary>
    private Mob? NearestTaunt(Mob hostile)
    {
        if (hostile.Ally || hostile.Defends || hostile.Settles || hostile.Scripted
            || !hostile.Kind.Aggressive) return null;
        Mob? best = null;
        // The search starts at the hostile's aggro range, so bait beyond it is never chosen.
        float bestDist = hostile.Kind.AggroRange;
        foreach (var m in _mobs)
        {
            if (!m.Taunts || !m.Ally || !m.IsAlive) continue;
            float d = Vector3.Distance(hostile.Position, m.Position);
            if (d < bestDist) { best = m; bestDist = d; }
        }
        return best;
    }

    /// <summary>
    /// Everything the shackle row adds to a fresh tether: the charge it suppresses, the
    /// stun, and the vulnerability opened on a bound mob.
    /// </summary>
    private void BindTiered(Tether tether, ICombatTarget target, AbilityTiers.ShackleTier row)
    {
        tether.NoCharge = row.NoCharge;
        tether.Vulnerable = row.Vulnerable;
        if (target is not Mob mob) return;
        if (row.StunSeconds > 0f && !mob.IsPuppet && !PuppetsOnly) mob.StunByAbility(row.StunSeconds);
        SettleBinds(mob);
    }

    /// <summary>Recomputes a mob's bind state from the tethers still holding it.</summary>
    private void SettleBinds(Mob mob)
    {
        bool noCharge = false;
        float vulnerable = 0f;
        foreach (var t in _tethers)
            if (t.Bound == mob)
            { noCharge |= t.NoCharge; vulnerable = MathF.Max(vulnerable, t.Vulnerable); }
        mob.NoChargeOrLeap = noCharge;
        mob.Vulnerable = vulnerable;
    }

    /// <summary>Reads-only count of the bog on the floor.</summary>
    internal int PuddleCountForChecks => _puddles.Count;

    /// <summary>Reads-only copy of the bog on the floor: centre, radius, seconds left.</summary>
    internal IEnumerable<(Vector3 Centre, float Radius, float Remaining)> PuddlesForChecks =>
        _puddles.Select(p => (p.Centre, p.Radius, p.Remaining));

    /// <summary>
    /// Venom spit by row: one glob or a swarm, fanned about the aim line's yaw, each burning
    /// and puddling per the row.
    /// </summary>
    private void ResolveVenomSpitTiered(in AnimCaster caster, Player? player, int tier)
    {
        var row = AbilityTiers.At(AbilityTiers.Venom, tier);
        var forward = Forward(caster);
        var from = caster.Chest + forward * WorldScale.ToVoxels(0.5f);
        var impact = TargetPosition(caster, player) ?? caster.Feet + forward * WorldScale.ToVoxels(10f);
        float speed = WorldScale.ToVoxels(18f);
        int globs = Math.Max(1, row.Globs);
        for (int i = 0; i < globs; i++)
        {
            // Globs fan out symmetrically by VenomSpreadDegrees; only the horizontal aim is
            // turned, and the height change is kept.
            float spread = (i - (globs - 1) * 0.5f) * VenomSpreadDegrees;
            var delta = impact - from;
            float rise = delta.Y;
            delta.Y = 0f;
            var point = from + Turned(delta, spread) + new Vector3(0f, rise, 0f);
            var p = Lob(from, point, speed);
            p.Damage = AbilityDamage(caster, player, CombatTuning.Current.VenomDamageScale);
            p.KnockbackBlocks = 0.5f;
            p.Block = BlockType.SlimeBody;
            p.Lumps = new[] { Vector3.Zero, new Vector3(0.12f, 0.1f, 0f), new Vector3(-0.1f, 0.06f, 0.1f) };
            p.Owner = caster.Player;
            p.Tier = tier;
            p.SplashMetres = 2.2f;
            p.PoisonSeconds = row.PoisonSeconds;
            p.PuddleSeconds = row.PuddleSeconds;
            p.PuddleMetres = row.PuddleMetres;
            p.PuddleSlows = row.PuddleSlows;
            _projectiles.Add(p);
        }
        FxSound("slime_squelch", caster.Chest, 1f, 0.08f);
    }

    /// <summary>Drops a pool where a glob lands, sitting on the floor wherever it fell.</summary>
    private void LayPuddle(Vector3 at, Player? owner, Projectile glob)
    {
        var floor = SurfaceUnder((int)MathF.Floor(at.X), (int)MathF.Floor(at.Y + 1f), (int)MathF.Floor(at.Z), 8);
        if (floor is not { } top) return;
        // When the pool cap is reached, the oldest pool is evicted first.
        if (_puddles.Count >= MaxPuddles) _puddles.RemoveAt(0);
        _puddles.Add(new Puddle
        {
            Centre = new Vector3(at.X, top + 1f, at.Z),
            Radius = WorldScale.ToVoxels(glob.PuddleMetres), Remaining = glob.PuddleSeconds,
            Pulse = 0f, Poison = MathF.Max(1f, glob.Damage * 0.3f),
            PoisonSeconds = MathF.Max(1f, glob.PoisonSeconds), Slows = glob.PuddleSlows,
            Owner = owner,
        });
    }

    /// <summary>Ages the pools and burns the owner's enemies standing in one.</summary>
    private void TickPuddles(float dt, Player? player)
    {
        for (int i = _puddles.Count - 1; i >= 0; i--)
        {
            var pool = _puddles[i];
            pool.Remaining -= dt;
            if (pool.Remaining <= 0f) { _puddles.RemoveAt(i); continue; }
            // New pools start with a Pulse of 0, so they burn on their first tick and every 0.5 s
            // after that.
            pool.Pulse -= dt;
            if (pool.Pulse > 0f) continue;
            pool.Pulse = 0.5f;
            float angle = (float)(_random.NextDouble() * Math.PI * 2);
            // The square root spreads the bubbles evenly over the disc instead of bunching them at
            // the centre.
            float far = pool.Radius * MathF.Sqrt((float)_random.NextDouble());
            PuffAt(pool.Centre + new Vector3(MathF.Cos(angle) * far, 0.2f, MathF.Sin(angle) * far),
                4, new Vector3(0.35f, 0.85f, 0.25f), 0.8f, 0.6f, 0.05f, false);
            // While PuppetsOnly is set, pools keep bubbling and ageing but hurt no one.
            if (PuppetsOnly) continue;
            var caster = new AnimCaster(pool.Centre, Player.Height, 0f, pool.Owner, null,
                pool.Owner!.Animation);
            foreach (var t in EnemiesInShape(in caster, pool.Owner,
                p => Vector3.Distance(p, pool.Centre) <= pool.Radius))
            {
                t.AddStatus(StatusKind.Poisoned, pool.Poison, pool.PoisonSeconds);
                if (pool.Slows) t.AddStatus(StatusKind.Slowed, 0.4f, 1f);
            }
        }
    }

    /// <summary>
    /// Burrow by row: goes for the caster's committed target, else the nearest mob in
    /// front within the row's range. Untouchable is granted at once; with unseen time the
    /// caster is held underground and surfaces later, otherwise surfaces behind the target now.
    /// </summary>
    private void ResolveBurrowTiered(in AnimCaster caster, int tier)
    {
        var player = caster.Player;
        if (player == null) return;
        var row = AbilityTiers.At(AbilityTiers.Burrow, tier);
        // The committed clock target is used only while it is a living Mob; otherwise the nearest
        // mob in front is chosen.
        var target = caster.Clock.Target as Mob is { IsAlive: true } mob ? mob
            : NearestMobInFront(player, row.RangeMetres, true);
        if (target == null) return;
        var position = player.Position;
        PuffAt(position, 20, GroundColourUnder(position), 4f, 0.9f, 0.08f);
        FxSound("step_soft", position, 0.9f, 0.1f);
        if (row.UntouchableSeconds > 0f) player.GrantUntouchable(row.UntouchableSeconds);
        if (row.UnseenSeconds > 0f)
        {
            player.Animation.Stop();
            // The underground time runs 0.25 s past the unseen window so the player is still
            // hidden when the surfacing tick fires.
            player.GoUnderground(row.UnseenSeconds + 0.25f);
            // A player can have only one pending burrow; recasting replaces the earlier one.
            _burrowed.RemoveAll(b => ReferenceEquals(b.Player, player));
            _burrowed.Add(new Burrowed { Player = player, Target = target, Left = row.UnseenSeconds, Row = row });
            return;
        }
        SurfaceBehind(player, target, row);
    }
}
