/*
 * Handles the ground side of heavy moves: particle puffs and dust, ground marks and fissures,
 * temporary terrain scars, and the damage dealt by slams, air smashes and whirlwinds. Effects that
 * guests must also see come in pairs: a local method changes this manager's lists, and a wrapper
 * runs it and then sends a matching Cue through Tell. Particles collect in _particles, marks in
 * _marks (capped at MaxMarks, oldest dropped first), and scars in _scars, which remember the
 * blocks they replaced. TickMarks, TickScars and TickSmashDust advance these by dt. Hits on mobs
 * go through DamageMobFromPlayer into StrikeMobFromPlayer, which applies the damage, shows it,
 * records it and fires OnKilled on the killing blow.
 */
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
    /// Adds three gold sparks on a 0.42 m circle above the head while _dancing is set. They have no
    /// gravity and last 0.55 s.
    /// </summary>
    void DanceOver(Mob mob)
    {
        if (!_dancing) return;

        // The head point is the feet plus the height scaled by VisualScale, plus 0.35 m of
        // clearance.
        Vector3 head = mob.Feet + new Vector3(0f, mob.Height * mob.VisualScale + WorldScale.ToVoxels(0.35f), 0f);
        float crown = WorldScale.ToVoxels(0.42f);
        for (int i = 0; i < 3; i++)
        {
            // A fresh random angle in [0, 2π) for each spark, so the three are not evenly spaced.
            float around = (float)(_random.NextDouble() * Math.PI * 2.0);
            var hop = new Vector3(MathF.Cos(around), 0f, MathF.Sin(around));
            _particles.Add(new FxParticle
            {
                Position = head + hop * crown,
                // tangential, so it rings the head rather than shoots out of it
                Velocity = new Vector3(-hop.Z, 0f, hop.X) * WorldScale.ToVoxels(1.5f)
                         + new Vector3(0f, WorldScale.ToVoxels(0.5f), 0f),
                Colour = new Vector3(1.0f, 0.92f, 0.45f),
                Size = WorldScale.ToVoxels(0.1f),
                Lifetime = 0.55f,
                GravityScale = 0f,
            });
        }
    }

    /// <summary>
    /// Public entry point; it forwards to PuffAt, so a puff asked for from outside is also sent to
    /// guests.
    /// </summary>
    public void Puff(Vector3 at, int count, Vector3 colour, float spreadMetresPerSecond, float gravity, float sizeMetres = 0.045f, bool ring = false)
    {
        PuffAt(at, count, colour, spreadMetresPerSecond, gravity, sizeMetres, ring);
    }

    void PuffAt(Vector3 at, int count, Vector3 colour, float spreadMetresPerSecond, float gravity, float sizeMetres = 0.045f, bool ring = false)
    {
        PuffNow(at, count, colour, spreadMetresPerSecond, gravity, sizeMetres, ring);
        // The cue carries the puff's parameters, not the particles rolled here from _random.
        Tell(Cue.Puff(at, count, colour, spreadMetresPerSecond, gravity, sizeMetres, ring));
    }

    /// <summary>
    /// Adds count particles, so zero or a negative count adds none. The speed given in metres per
    /// second is converted to voxels once, before the loop.
    /// </summary>
    void PuffNow(Vector3 at, int count, Vector3 colour, float spreadMetresPerSecond, float gravity, float sizeMetres, bool ring)
    {
        float spread = WorldScale.ToVoxels(spreadMetresPerSecond);
        float fringeRadius = WorldScale.ToVoxels(0.9f);
        for (int i = 0; i < count; i++)
        {
            Vector3 position = at;
            Vector3 velocity;
            // Ring mode places each particle on a band from 0.6 to 1.2 times a 0.9 m radius (0.54
            // to 1.08 m), up to 1.4 m up. It moves outward at 0.5 to 1.2 times the spread and
            // rises at up to 0.35 of it.
            if (ring)
            {
                float around = (float)(_random.NextDouble() * Math.PI * 2.0);
                var outward = new Vector3(MathF.Cos(around), 0f, MathF.Sin(around));
                position = at + outward * fringeRadius * (0.6f + (float)_random.NextDouble() * 0.6f)
                           + new Vector3(0f, (float)_random.NextDouble() * WorldScale.ToVoxels(1.4f), 0f);
                velocity = outward * spread * (0.5f + (float)_random.NextDouble() * 0.7f)
                         + new Vector3(0f, spread * (float)_random.NextDouble() * 0.35f, 0f);
            }
            else
            {
                // Otherwise it starts at the point itself, with horizontal speeds in [-0.5, 0.5)
                // times spread and an upward speed of 0 to 0.8 times spread.
                velocity = new Vector3(
                    (float)(_random.NextDouble() - 0.5),
                    (float)_random.NextDouble() * 0.8f,
                    (float)(_random.NextDouble() - 0.5)) * spread;
            }

            // Shade runs from 0.8 to 1.2, so particles vary up to 20% around the given colour.
            // Sizes vary from 0.7 to 1.3 times, and lifetimes from 0.35 to 0.8 s.
            float shade = 0.8f + (float)_random.NextDouble() * 0.4f;
            _particles.Add(new FxParticle
            {
                Position = position,
                Velocity = velocity,
                Colour = colour * shade,
                Size = WorldScale.ToVoxels(sizeMetres) * (0.7f + (float)_random.NextDouble() * 0.6f),
                Lifetime = 0.35f + (float)_random.NextDouble() * 0.45f,
                GravityScale = gravity,
            });
        }
    }

    /// <summary>
    /// Lay the fissure a charge has dragged since it was last laid. Mid-charge only
    /// once it has run two metres; at the finish whatever is left, however short.
    /// </summary>
    void LayChargeFissure(Mob mob, bool finish)
    {
        // With no recorded start, no fissure is being dragged and nothing happens.
        if (mob.ChargeFissureFrom is not { } from) return;

        // Only horizontal distance counts; height change along the charge is ignored.
        var run = new Vector3(mob.Feet.X - from.X, 0f, mob.Feet.Z - from.Z);
        float length = run.Length();
        // On finish the start is cleared before the length check, so tracking ends even when the
        // last stub is too short to lay.
        if (finish) mob.ChargeFissureFrom = null;
        // A stub of 0.25 units or more is laid at the finish; mid-charge needs a full two metres.
        // Either way length is positive before the division below.
        if (length < (finish ? 0.25f : WorldScale.ToVoxels(2f))) return;

        CombatConfig tune = CombatTuning.Current;
        Vector3 along = run / length;
        // The half width is the larger of half the tuned width and 0.3 of the mob's height. For
        // example, width 1 and height 3 give max(0.5, 0.9) = 0.9.
        float halfWidth = MathF.Max(tune.FissureWidthBlocks * 0.5f, 0.3f * mob.Height);
        // The crack starts at the recorded point but sits at the mob's current foot height.
        SpawnCrack(new Vector3(from.X, mob.Feet.Y, from.Z), along, length, halfWidth, tune.FissureSeconds);

        Vector3 middle = from + along * (length * 0.5f);
        var dust = new Vector3(middle.X, mob.Feet.Y, middle.Z);
        // One dust puff at the midpoint, tinted by the ground beneath it.
        PuffAt(dust, 14, GroundColourUnder(dust), 5f, 0.8f, sizeMetres: WailCubeMetres);

        // Mid-charge, the next segment starts where this one ended: the feet's X and Z at the old
        // start's Y.
        if (!finish) mob.ChargeFissureFrom = from + along * length;
    }

    /// <summary>The matched <i>_big</i> clip, else the kind's own voice.</summary>
    internal static string BigVoiceOf(MobKind kind)
    {
        // With own voice "x" this returns "x_big"; an empty own voice falls back to the kind's
        // shared voice.
        return kind.OwnVoice.Length > 0 ? kind.OwnVoice + "_big" : kind.Voice;
    }

    /// <summary>
    /// The twin of <see cref="BigVoiceOf"/> for a caster: the own-voice big clip, else the roar.
    /// </summary>
    internal static string ShriekSoundOf(in AnimCaster caster)
    {
        Mob? mob = caster.Mob;
        // A null Mob makes the comparison false, so casters without a mob always get "brute_roar".
        return mob?.Kind.OwnVoice.Length > 0 ? BigVoiceOf(mob.Kind) : "brute_roar";
    }

    /// <summary>
    /// Two dust plumes, one on each side of a point 0.15 of the height ahead of the feet, plus a
    /// ring mark 0.35 of the height wide lasting 4 s, and a thud.
    /// </summary>
    void FistsSlam(Mob mob, Vector3 feet)
    {
        float height = mob.Height * mob.VisualScale;
        // Facing is read as an angle around Y, with cos on X and sin on Z.
        var facing = new Vector3(MathF.Cos(mob.Facing), 0f, MathF.Sin(mob.Facing));
        // The facing turned a quarter turn in the horizontal plane; the fists sit ±FistSpread ×
        // height along it.
        var alongside = new Vector3(-facing.Z, 0f, facing.X);
        Vector3 centre = feet + facing * (0.15f * height);
        Vector3 soil = GroundColourUnder(feet);
        // two plumes — one per fist
        foreach (float side in new[] { -1f, 1f })
        {
            PuffAt(centre + alongside * (side * FistSpread * height) + new Vector3(0f, 0.3f, 0f), 14, soil, 5f, 0.9f, sizeMetres: WailEvery);
        }
        // a ring the size of the hit
        SpawnMark(centre, 0.35f * height, 4f);
        FxSound("smash_thud", feet, 0.85f, WailEvery);
    }

    void SpawnMark(Vector3 feet, float radius, float life)
    {
        // Draws the mark here and sends the same mark to guests.
        DrawMark(feet, radius, life);
        Tell(Cue.Mark(feet, radius, life));
    }

    /// <summary>
    /// Looks down five blocks, from floor(feet.Y − ReloadAfterRecoil) to four below it, and seats
    /// the mark on the first solid block found. With no solid block in that span, no mark is made.
    /// </summary>
    void DrawMark(Vector3 feet, float radius, float life)
    {
        int x = (int)MathF.Floor(feet.X), z = (int)MathF.Floor(feet.Z);
        int start = (int)MathF.Floor(feet.Y - ReloadAfterRecoil);
        for (int y = start; y >= start - 4; y--)
        {
            if (!Blocks.IsSolid(_world.GetBlock(x, y, z))) continue;

            // At the cap, the oldest mark at index 0 is dropped, so _marks behaves as a queue.
            if (_marks.Count >= MaxMarks) _marks.RemoveAt(0);
            _marks.Add(new GroundMark
            {
                Centre = new Vector3(feet.X, y + 1f + WorldScale.ToVoxels(0.02f), feet.Z),
                Radius = radius,
                Lifetime = life,
                Seed = _random.Next(),
            });
            // Only the first solid block is used.
            return;
        }
    }

    /// <summary>One fissure along a line, drawn here and told to the guests.</summary>
    void SpawnCrack(Vector3 from, Vector3 along, float length, float halfWidth, float life)
    {
        // The cue carries the line's parameters, so guests can build the same pieces from them.
        DrawCrack(from, along, length, halfWidth, life);
        Tell(Cue.Crack(from, along, length, halfWidth, life));
    }

    void DrawCrack(Vector3 from, Vector3 along, float length, float halfWidth, float life)
    {
        // Splits the line into pieces with a two-metre step; each piece gets its own mark and its
        // own reach along the line.
        var pieces = MoveTerrain.CrackPieces(from, along, length, WorldScale.ToVoxels(2f));
        foreach ((Vector3 at, float reach) in pieces)
        {
            int x = (int)MathF.Floor(at.X), z = (int)MathF.Floor(at.Z);
            // The surface search starts one block above the piece's height and reaches six blocks
            // down; pieces over a gap are skipped.
            int feetY = (int)MathF.Floor(at.Y + 1f);
            int? surface = MoveTerrain.SurfaceUnder((cx, cy, cz) => _world.GetBlock(cx, cy, cz), x, feetY, z, 6);
            if (surface is not { } topY) continue;

            // Every piece counts against MaxMarks, so a long crack can push out several older
            // marks.
            if (_marks.Count >= MaxMarks) _marks.RemoveAt(0);
            _marks.Add(new GroundMark
            {
                Centre = new Vector3(at.X, topY + 1f + WorldScale.ToVoxels(0.02f), at.Z),
                Radius = halfWidth,
                Along = along, Length = reach,
                Lifetime = life,
                Seed = _random.Next(),
            });
        }
    }

    void TickMarks(float dt)
    {
        // Runs backward so RemoveAt does not shift marks that have not been visited yet.
        for (int i = _marks.Count - 1; i >= 0; i--)
        {
            GroundMark mark = _marks[i];
            mark.Age += dt;
            if (mark.Age >= mark.Lifetime)
            {
                _marks.RemoveAt(i);
                continue;
            }
            // The aged mark is stored back into its slot; expired marks were removed instead.
            _marks[i] = mark;
        }
    }

    /// <summary>The top of whatever is under a cue's spot, within the drag's reach.</summary>
    int? SurfaceUnder(int x, int fromY, int z, int reach = 6)
    {
        // Reads blocks from the live world, with a default reach of six blocks.
        return MoveTerrain.SurfaceUnder((cx, cy, cz) => _world.GetBlock(cx, cy, cz), x, fromY, z, reach);
    }

    // Each scar keeps what it tore up and seals itself once that long has passed.

    internal void Scar(List<(int X, int Y, int Z, BlockType Being)> writes, float life)
    {
        // With TearsTheGround off, no block is changed and no scar is kept.
        if (!TearsTheGround) return;

        // Cells the stream has locked are left as they stand.
        if (LockedCell is { } locked)
            writes = writes.Where(w => !locked(w.X, w.Y, w.Z)).ToList();
        // If nothing is left after filtering, no scar is recorded.
        if (writes.Count == 0) return;

        // Each cell's current block is captured before writing. A cell listed twice therefore
        // records its original block both times.
        var taken = new List<(int, int, int, BlockType)>(writes.Count);
        foreach ((int x, int y, int z, _) in writes)
            taken.Add((x, y, z, _world.GetBlock(x, y, z)));

        // All writes go to the world in one call.
        _world.SetBlocks(writes);

        // At the cap, the oldest scar is healed, which restores its blocks rather than just
        // forgetting them.
        if (_scars.Count >= MaxScars) HealScar(0);
        _scars.Add(new TerrainScar { Cells = taken, Life = life });
    }

    void HealScar(int index)
    {
        // The scar is taken out of the list before its blocks are written back.
        TerrainScar scar = _scars[index];
        _scars.RemoveAt(index);

        var back = new List<(int, int, int, BlockType)>(scar.Cells.Count);
        foreach ((int x, int y, int z, BlockType was) in scar.Cells)
            back.Add((x, y, z, was));
        _world.SetBlocks(back);
    }

    internal void TickScars(float dt)
    {
        for (int i = _scars.Count - 1; i >= 0; i--)
        {
            // Age is changed through the list indexer, which compiles only because TerrainScar is
            // a reference type. The loop runs backward because HealScar removes at i.
            _scars[i].Age += dt;
            if (_scars[i].Age >= _scars[i].Life) HealScar(i);
        }
    }

    /// <summary>
    /// Restore every open scar at once, each written back through
    /// <see cref="VoxelWorld.SetBlocks"/>.
    /// </summary>
    internal void HealScars()
    {
        while (_scars.Count > 0) HealScar(_scars.Count - 1);
    }

    /// <summary>Scars still open.</summary>
    internal int OpenScars => _scars.Count;

    /// <summary>Rings still queued.</summary>
    internal int RingsOwed => _rings.Count;

    void ResolveSlam(in AnimCaster caster, Player player, bool playerAlive)
    {
        // Counted before any check, so every call counts, whoever casts.
        SlamCount++;

        CombatConfig tune = CombatTuning.Current;
        // The reach is four metres, or 0.8 of the caster's height if that is larger.
        float range = MathF.Max(WorldScale.ToVoxels(4f), caster.Height * 0.8f);
        FxSound("slam_boom", caster.Feet, 1f, 0.06f);
        FxSound("hit_hard", caster.Feet, 0.7f, 0.05f);
        FxImpact(caster.Feet, ProjectileKind.Bullet, null);
        PuffAt(caster.Feet, 36, GroundColourUnder(caster.Feet), 7f, 0.9f, sizeMetres: WailCubeMetres, ring: true);
        Kick(caster.Feet, 0.05f);

        if (caster.Mob is { } mob)
        {
            foreach (var person in PlayersOf(player))
            {
                // The local player's life comes from playerAlive, while other players' comes from
                // IsAlive.
                if ((person == player ? playerAlive : person.IsAlive) && !Shields(person, mob) && Vector3.Distance(caster.Feet, person.Position) <= range)
                {
                    Vector3 away = Vector3.Normalize(SafeDirection(mob.Position, person.Position));
                    // Knockback is six metres horizontally away from the mob, plus five metres of
                    // lift.
                    person.ApplyDamage(mob.Damage * tune.LeapSlamDamageScale, away * WorldScale.ToVoxels(6f) + new Vector3(0f, WorldScale.ToVoxels(5f), 0f), mob);
                }
            }
            // A mob's slam hits only players, never other mobs.
            return;
        }
        // Tiered casters hand the hit to SlamAsTier instead of the plain sweep below.
        int punchTier = TierOf(caster);
        if (punchTier > 0)
        {
            SlamAsTier(caster, player, punchTier);
            return;
        }
        float damage = PlayerBaseDamage(player) * tune.LeapSlamDamageScale;
        // Iterates a copy, so the sweep is unaffected if _mobs changes while damage is dealt.
        foreach (Mob other in _mobs.ToArray())
        {
            if (other.IsAlive && !other.Defends && !other.Ally && !other.Spared && DistanceToBox(caster.Feet, other) <= range)
            {
                Vector3 away = Vector3.Normalize(SafeDirection(caster.Feet, other.Position));
                DamageMobFromPlayer(other, damage, away, player);
            }
        }
    }

    static float PlayerBaseDamage(Player player)
    {
        // Wielded item's damage stat plus the attribute bonus, times the multiplier. For example,
        // (10 + 2) × 1.5 = 18.
        return (player.Equipment.StatsFor(player.Wielded)[StatKind.Damage]
                    + player.AttributeDamagePerHit(player.Wielded))
                * player.DamageMultiplier;
    }

    /// <summary>
    /// An air smash landing: a sound, dust and a shake at the strike point, then every
    /// mob within the splash radius hit, knocked back from the feet and staggered.
    /// Nothing lands while swimming.
    /// </summary>
    internal void ResolveAirSmash(Player player, in SmashImpact impact)
    {
        // A swimming player gets no effects and no count.
        if (player.IsSwimming) return;

        CombatConfig tune = CombatTuning.Current;
        bool twoHanded = SwingSets.BothHands(impact.Set);
        float handScale = twoHanded ? tune.AirSmashTwoHandScale : 1f;
        Vector3 feet = impact.Feet;
        Vector3 strike = SmashStrikePoint(in impact);
        AirSmashCount++;

        FxSound("hit_hard", strike, twoHanded ? 0.9f : 0.75f, 0.05f);
        if (tune.AirSmashThudVolume > 0f)
        {
            // Pitch varies by up to ±5%, drawn from Random.Shared rather than _random.
            float wobble = 1f + (Random.Shared.NextSingle() * 2f - 1f) * 0.05f;
            FxSoundPitched("smash_thud", strike, tune.AirSmashThudVolume * (twoHanded ? 1.15f : 1f), (twoHanded ? 0.92f : 1f) * wobble);
        }
        FxSmash(strike, twoHanded);
        Kick(strike, tune.AirSmashShake * handScale);

        // Two-handed smashes widen the splash by SmashSplashScale.
        float radius = WorldScale.ToVoxels(tune.AirSmashRadiusMetres * SmashSplashScale(twoHanded));
        float damage = AirSmashDamage(player, impact.Weapon, twoHanded);
        foreach (Mob other in _mobs.ToArray())
        {
            if (other.IsAlive && !other.Defends && !other.Spared && !other.Ally && DistanceToBox(strike, other) <= radius)
            {
                // Knockback points away from the player's feet, not from the strike point.
                Vector3 away = Vector3.Normalize(SafeDirection(feet, other.Position));
                DamageMobFromPlayer(other, damage, away, player, tune.AirSmashKnockbackScale);
                // Each hit mob is also staggered for a tuned time.
                other.Stagger(tune.AirSmashStaggerSeconds);
            }
        }
    }

    /// <summary>
    /// What the air smash deals, all in one place: the base damage scaled by how slow the
    /// weapon swings against the smash's reference time, clamped, with the two-handed bonus.
    /// </summary>
    internal static float AirSmashDamage(Player player, ItemDefinition weapon, bool twoHanded)
    {
        CombatConfig tune = CombatTuning.Current;
        // The reference swing time is stretched by AirSmashTwoHandScale for two-handed sets.
        float swing = twoHanded ? tune.AirSmashDamageSeconds * tune.AirSmashTwoHandScale : tune.AirSmashDamageSeconds;
        float pace = Player.SwingSecondsFor(
            weapon, player.Equipment.StatsFor(weapon)[StatKind.AttackSpeed]);
        // The reference is divided by the weapon's swing time, floored at ReloadAfterRecoil. For
        // example, a reference of 0.8 and a pace of 0.4 give 2.0 before clamping, so quicker
        // weapons get the larger ratio.
        float relative = swing / MathF.Max(ReloadAfterRecoil, pace);
        float scale = Math.Clamp(relative, tune.AirSmashDamageScaleMin, tune.AirSmashDamageScaleMax);
        // The clamped ratio scales the base damage, then the two-hand factor and the tuned bonus
        // apply.
        return PlayerBaseDamage(player) * scale * (twoHanded ? tune.AirSmashTwoHandDamageScale : 1f)
            * Player.DamageBonusOf(tune.AirSmashDamageBonus);
    }

    internal static float SmashSplashScale(bool twoHanded)
    {
        // Two-handed sets use the tuned splash scale; others use 1.
        return twoHanded ? CombatTuning.Current.AirSmashTwoHandSplashScale : 1f;
    }

    /// <summary>
    /// Where a smash lands: ahead of the feet by the set's reach, seated on the first solid
    /// block within three metres below, else at the feet's own height. No forward or no
    /// reach leaves it at the feet.
    /// </summary>
    internal Vector3 SmashStrikePoint(in SmashImpact impact, Func<int, int, int, bool>? solid = null)
    {
        // Forward is flattened, so aiming up or down does not shorten the reach.
        Vector3 forward = new(impact.Forward.X, 0f, impact.Forward.Z);
        float length = forward.Length();
        float reach = CombatTuning.Current.AirSmashStrikeAheadMetres
            * SwingSets.SmashStrikeAhead(impact.Set, impact.Weapon);
        // A zero forward, or a reach that is zero, negative or NaN, keeps the strike at the feet.
        if (length < 0.0001f || !(reach > 0f))
        {
            return impact.Feet;
        }

        // Callers can pass their own solidity test; by default it is SolidAt.
        solid ??= SolidAt;
        Vector3 ahead = impact.Feet + forward / length * WorldScale.ToVoxels(reach);
        int column = (int)MathF.Floor(ahead.X);
        int row = (int)MathF.Floor(ahead.Z);
        // The scan starts one block above foot level, so a step up ahead is found, and goes down
        // three metres.
        int start = (int)MathF.Floor(impact.Feet.Y + 1f);
        int floor = start - (int)MathF.Ceiling(WorldScale.ToVoxels(3f));
        for (int y = start; y >= floor; y--)
        {
            if (solid(column, y, row))
            {
                Vector3 onCrown = ahead;
                // Seated on the top face of the solid block.
                onCrown.Y = y + 1f;
                return onCrown;
            }
        }

        Vector3 unmoved = ahead;
        // With no ground in range, the point keeps the feet's height.
        unmoved.Y = impact.Feet.Y;
        return unmoved;
    }

    internal void SmashRefusedFor(Player player)
    {
        // Floating orange text above the player's head.
        Say(player, player.Position + new Vector3(0f, Player.Height, 0f), "TOO TIRED",
            new Vector4(0.9f, 0.6f, 0.3f, 1f));
    }

    /// <summary>
    /// Three layers: a local ring of dust, a soft puff sent to guests through PuffAt, and local
    /// billows drifting outward. Only the middle layer is told to guests.
    /// </summary>
    void SmashDust(Vector3 at, bool twoHanded)
    {
        CombatConfig tune = CombatTuning.Current;
        Vector3 soil = GroundColourUnder(at);

        int particleCount = twoHanded ? 36 : 24;
        int puffCount = twoHanded ? 16 : 10;
        // Two-handed sizes grow by the puff scale (at least 1), and offsets by its square root.
        // For example, 2.25 gives sizes ×2.25 and offsets ×1.5.
        float strideScale = twoHanded ? MathF.Max(1f, tune.AirSmashTwoHandPuffScale) : 1f;
        float strideSpread = MathF.Sqrt(strideScale);
        float splashScale = SmashSplashScale(twoHanded);
        float spread = WorldScale.ToVoxels(SwipeTallMetres * splashScale);
        float sizeMetres = 0.07f * strideScale;
        for (int i = 0; i < particleCount; i++)
        {
            // Each particle sits in its own slot with up to 0.8 of a slot of jitter. For example,
            // 24 particles give 15° slots, evenly spread with no gaps.
            float angle = (i + (float)_random.NextDouble() * 0.8f) / particleCount * MathF.PI * 2f;
            var outward = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
            float shade = 0.8f + (float)_random.NextDouble() * 0.4f;
            _particles.Add(new FxParticle
            {
                Position = at
                    + outward * WorldScale.ToVoxels((0.35f + (float)_random.NextDouble() * 0.35f) * strideSpread)
                    + new Vector3(0f, WorldScale.ToVoxels((0.03f + (float)_random.NextDouble() * 0.12f) * strideSpread), 0f),
                Velocity = outward * spread * (0.55f + (float)_random.NextDouble() * 0.45f)
                         + new Vector3(0f, spread * (0.18f + (float)_random.NextDouble() * 0.2f), 0f),
                Colour = soil * shade,
                Size = WorldScale.ToVoxels(sizeMetres) * (0.7f + (float)_random.NextDouble() * 0.6f),
                Lifetime = 0.45f + (float)_random.NextDouble() * 0.4f,
                GravityScale = 0.2f,
            });
        }

        // This layer has a negative gravity scale and is sized from ReloadAfterRecoil.
        PuffAt(at + new Vector3(0f, WorldScale.ToVoxels(0.1f), 0f), puffCount, soil, 1.5f * strideSpread,
               -0.1f, sizeMetres: ReloadAfterRecoil * strideScale);

        // The shockwave: big plumes drifting outward.
        Vector3 boulder = Vector3.Lerp(soil, new Vector3(0.86f, 0.83f, 0.78f), 0.45f);
        // Billows start larger, grow by Grow, have no gravity and spread faster outward.
        int billowCount = twoHanded ? 18 : 14;
        float billowSpread = WorldScale.ToVoxels(2.1f * splashScale);
        for (int i = 0; i < billowCount; i++)
        {
            float angle = (i + (float)_random.NextDouble() * 0.6f) / billowCount * MathF.PI * 2f;
            var outward = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
            float shade = 0.92f + (float)_random.NextDouble() * 0.16f;
            _particles.Add(new FxParticle
            {
                Position = at
                    + outward * WorldScale.ToVoxels((0.45f + (float)_random.NextDouble() * 0.15f) * strideSpread)
                    + new Vector3(0f, WorldScale.ToVoxels((WailEvery + (float)_random.NextDouble() * 0.06f) * strideSpread), 0f),
                Velocity = outward * billowSpread * (0.8f + (float)_random.NextDouble() * 0.35f)
                         + new Vector3(0f, WorldScale.ToVoxels(0.12f + (float)_random.NextDouble() * 0.15f), 0f),
                Colour = boulder * shade,
                Size = WorldScale.ToVoxels(0.17f * strideScale) * (0.8f + (float)_random.NextDouble() * 0.4f),
                Grow = 1.4f,
                Lifetime = 0.55f + (float)_random.NextDouble() * 0.25f,
                GravityScale = 0f,
            });
        }
    }

    void TickSmashDust(float dt, Player player)
    {
        // Two unrelated dusts, one dt.
        TickSlideDust(dt, player);

        // Outside a dive the debt is cleared, so the next dive does not start with a burst.
        if (player.Smash != SmashPhase.Dive)
        {
            _smashTrailDebt = 0f;
            return;
        }

        // Whole particles are emitted and the fraction carries over. For example, a debt of 1.5
        // emits one particle and keeps 0.5.
        _smashTrailDebt += dt * SmashTrailPerSecond;
        // The trail comes off the body at 55% of the player's height.
        Vector3 at = player.Position + new Vector3(0f, Player.Height * 0.55f, 0f);
        while (_smashTrailDebt >= 1f)
        {
            _smashTrailDebt -= 1f;
            float around = (float)(_random.NextDouble() * Math.PI * 2.0);
            var outward = new Vector3(MathF.Cos(around), 0f, MathF.Sin(around))
                          * WorldScale.ToVoxels(0.2f + (float)_random.NextDouble() * 0.25f);
            float shade = 0.82f + (float)_random.NextDouble() * 0.18f;
            _particles.Add(new FxParticle
            {
                Position = at + outward
                         + new Vector3(0f, WorldScale.ToVoxels(((float)_random.NextDouble() - 0.5f) * 0.8f), 0f),
                Velocity = outward * 1.2f
                         + new Vector3(0f, WorldScale.ToVoxels(0.3f), 0f),
                Colour = new Vector3(shade, shade * 0.97f, shade * 0.92f),
                Size = WorldScale.ToVoxels(0.036f) * (0.7f + (float)_random.NextDouble() * 0.6f),
                Lifetime = 0.3f + (float)_random.NextDouble() * 0.25f,
                GravityScale = 0f,
            });
        }
    }

    /// <summary>
    /// Dust under a belly-slide, thicker the faster it drags.
    /// </summary>
    void TickSlideDust(float dt, Player player)
    {
        Vector3 velocity = new(player.Velocity.X, 0f, player.Velocity.Z);
        // Half the horizontal speed is used both as the threshold and in the rate.
        float speed = velocity.Length() * 0.5f;
        if (!player.Sliding || speed < 0.5f)
        {
            _slideDustDebt = 0f;
            return;
        }

        // The rate reaches full strength when that halved speed is 9.5 or more. For example, 4.75
        // gives half rate.
        _slideDustDebt += dt * SlideDustPerSecond * MathF.Min(1f, speed / 9.5f);
        // This length is positive, since the check above needs a halved speed of at least 0.5.
        Vector3 trail = velocity / velocity.Length();
        Vector3 across = new(-trail.Z, 0f, trail.X);
        Vector3 colour = GroundColourUnder(player.Position);
        while (_slideDustDebt >= 1f)
        {
            _slideDustDebt -= 1f;
            SlideDustSpawned++;

            // Left and right of the runner, kicked up and flung back
            float side = (float)_random.NextDouble() * 2f - 1f;
            float shade = 0.8f + (float)_random.NextDouble() * 0.4f;
            _particles.Add(new FxParticle
            {
                Position = player.Position
                         + across * WorldScale.ToVoxels(side * 0.3f)
                         + trail * WorldScale.ToVoxels(0.15f)
                         + new Vector3(0f, WorldScale.ToVoxels(0.03f + (float)_random.NextDouble() * WailEvery), 0f),
                Velocity = across * WorldScale.ToVoxels(side * RockbreakerAheadMetres)
                         - trail * WorldScale.ToVoxels(0.4f + (float)_random.NextDouble() * 0.6f)
                         + new Vector3(0f, WorldScale.ToVoxels(0.5f + (float)_random.NextDouble() * 0.9f), 0f),
                Colour = colour * shade,
                Size = WorldScale.ToVoxels(ReloadAfterRecoil) * (0.7f + (float)_random.NextDouble() * 0.6f),
                Lifetime = 0.35f + (float)_random.NextDouble() * 0.3f,
                GravityScale = 0.2f,
            });
        }
    }

    void DamageMobFromPlayer(Mob mob, float damage, Vector3 direction, Player player, float knockbackScale = 1f)
    {
        // Expects a unit direction; it is scaled to the tuned knockback distance times
        // knockbackScale.
        StrikeMobFromPlayer(mob, damage, direction * (CombatTuning.Current.KnockbackBackBlocks * knockbackScale), player);
    }

    void StrikeMobFromPlayer(
        Mob mob,
        float damage,
        Vector3 knockback,
        Player player)
    {
        // In PuppetsOnly mode no damage, display or record is made.
        if (PuppetsOnly)
        {
            return;
        }

        // Health is read before the hit, so OnKilled fires only on the blow that kills, not on
        // hits to a mob already dead.
        float before = mob.Health;
        mob.ApplyDamage(damage, knockback, player);
        ShowHit(
            mob,
            mob.Position + new Vector3(0f, mob.Height * 0.6f, 0f),
            damage, false, !mob.IsAlive, false);
        NoteStrike(player, mob, damage, false, before, false, false);
        if (before > 0f && !mob.IsAlive)
        {
            OnKilled(mob, player);
        }
    }

    /// <summary>
    /// How far a mob swings: its kind's attack range, scaled by the tuning.
    /// </summary>
    static float MeleeReach(Mob mob)
    {
        // Kind's attack range times the tuned scale.
        return mob.Kind.AttackRange * CombatTuning.Current.MobAttackRangeScale;
    }

    /// <summary>
    /// Melee reach of the wielded item, never under a metre.
    /// </summary>
    static float PlayerReach(Player player)
    {
        // Twice the reach stat, at least one metre. For example, a stat of 0.4 gives 0.8 units, so
        // one metre is used.
        return MathF.Max(WorldScale.ToVoxels(1f), player.Equipment.StatsFor(player.Wielded)[StatKind.Reach] * 2f);
    }

    /// <summary>
    /// Raised once for each player pushed clear, with the position they were moved to.
    /// </summary>
    public event Action<Player, Vector3>? PlayerShoved;

    /// <summary>
    /// Press living, unshielded players out of a serpent's body, except while it plays
    /// one of its tail moves.
    /// </summary>
    void ShoveFromBody(Mob mob, Player player)
    {
        SerpentBody? body = mob.Body;
        // a tail move's push belongs to the move
        string? clip = mob.Animation.Clip?.Id;
        // During these two tail clips, the shove is left to the move itself.
        if (clip == "tailswipe-mob" || clip == "tailwhack-mob") return;

        foreach (var person in PlayersOf(player))
        {
            if (!person.IsAlive || Shields(person, mob))
            {
                continue;
            }
            // The player is treated as a column half their width in radius and their full height
            // tall; PushOut reports where it is clear.
            if (body.PushOut(person.Position, Player.Width * 0.5f, Player.Height, out Vector3 clear))
            {
                person.ShoveTo(clear);
                PlayerShoved?.Invoke(person, clear);
            }
        }
    }

    /// <summary>
    /// Distance to the mob's box: a square of its kind's width centred on the feet, rising its
    /// height. A point inside gives 0.
    /// </summary>
    static float DistanceToBox(Vector3 origin, Mob mob)
    {
        float half = mob.Kind.Width * 0.5f;
        Vector3 nearest = Vector3.Clamp(origin, mob.Feet - new Vector3(half, 0f, half), mob.Feet + new Vector3(half, mob.Height, half));
        float range = Vector3.Distance(origin, nearest);
        // a serpent's body, not its box
        if (mob.Body is { } body)
        {
            // For serpents, the body's distance is used when it is nearer than the box.
            range = MathF.Min(range, body.DistanceTo(origin, out _, out _));
        }

        return range;
    }

    void TickWhirlwind(in AnimCaster caster, Player player)
    {
        AnimationClock clock = caster.Clock;
        AnimationClip? spin = clock.Clip;
        if (spin == null)
        {
            return;
        }

        // Samples the spin channel at the clip's progress; WhirlwindTurn decides whether this tick
        // is a hit moment.
        float yaw = ClipSampler.Sample(spin, clock.Progress)[Channel.Spin];
        if (!SpecialMoves.WhirlwindTurn(clock, yaw))
        {
            return;
        }

        FxSound("swing", caster.Chest, 0.6f, WailEvery);
        CombatConfig tune = CombatTuning.Current;
        if (caster.Mob is { } mob)
        {
            foreach (var person in PlayersOf(player))
            {
                // Mobs reach players at MeleeReach, with three metres of knockback and no lift.
                if (person.IsAlive && !Shields(person, mob) && Vector3.Distance(caster.Feet, person.Position) <= MeleeReach(mob))
                {
                    Vector3 away = Vector3.Normalize(SafeDirection(mob.Position, person.Position));
                    person.ApplyDamage(mob.Damage * tune.WhirlwindDamageScale, away * WorldScale.ToVoxels(3f), mob);
                }
            }
            return;
        }
        int punchTier = TierOf(caster);
        if (punchTier > 0)
        {
            // Tiered casters hand off to WhirlAsTier.
            WhirlAsTier(caster, player, punchTier);
            return;
        }
        // Sweep entities only; terrain is never damaged.
        float range = PlayerReach(player);
        float damage = PlayerBaseDamage(player) * tune.WhirlwindDamageScale;
        foreach (Mob other in _mobs.ToArray())
        {
            // The same filter as the slam sweep, measured from the caster's feet to each mob's
            // box, out to the player's reach.
            if (other.IsAlive && !other.Defends && !other.Ally && !other.Spared && DistanceToBox(caster.Feet, other) <= range)
            {
                Vector3 away = Vector3.Normalize(SafeDirection(caster.Feet, other.Position));
                DamageMobFromPlayer(other, damage, away, player);
            }
        }
    }
}
