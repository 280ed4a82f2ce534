using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Entities;

public sealed partial class EntityManager
{
    /// A figure built of limb capsules and a serpent coil dissolve into colours the monster carries about.
    private void SpawnDeathBurst(Mob mob)
    {
        var c = CombatTuning.Current;
        var palette = mob.Body is null ? BurstBlocks(mob.Kind.Species) : SnakeBurst;
        // The count scales with visual size and truncates, so a small scale can leave no cubes at
        // all.
        int cubes = (int)(c.DeathBurstCubes * mob.VisualScale);
        // A serpent throws extra cubes for its length: one more multiple for every three pieces,
        // so nine pieces gives four times the count.
        if (mob.Body is { } body) cubes *= 1 + body.Pieces.Count / 3;
        float speed = WorldScale.ToVoxels(c.DeathBurstSpeedMetres);
        float size = WorldScale.ToVoxels(c.DeathBurstCubeMetres) * mob.VisualScale;
        for (int i = 0; i < cubes; i++)
        {
            float angle = (float)(_random.NextDouble() * MathF.PI * 2);
            float vertical = 0.25f + (float)_random.NextDouble() * 0.75f;
            // The upward part is scaled before normalising, so the burst leans upward more the
            // larger ArrowFlightBoost is.
            var dir = Vector3.Normalize(new Vector3(MathF.Cos(angle), vertical * ArrowFlightBoost, MathF.Sin(angle)));
            float mag = speed * (0.4f + (float)_random.NextDouble() * 0.8f);
            _particles.Add(new FxParticle
            {
                Position = (mob.Body?.RandomSphere(_random) ?? mob.Position)
                    + new Vector3((float)(_random.NextDouble() - 0.5) * mob.Kind.Width, (float)(_random.NextDouble() - 0.5) * mob.Height * BoulderFringeShare,
                                  (float)(_random.NextDouble() - 0.5) * mob.Kind.Width),
                Velocity = dir * mag,
                Colour = Blocks.Palette[(int)palette[_random.Next(palette.Length)]],
                Size = size * (BoulderFringeShare + (float)_random.NextDouble() * 0.8f),
                Lifetime = c.DeathBurstSeconds * (0.7f + (float)_random.NextDouble() * BoulderFringeShare),
                GravityScale = 1f,
            });
        }
    }

    /// <summary>Footfall dust kicked off the ground under a mover — a short burst dotted along the stride
    /// that takes its colour from the block just below his feet and rides backward off the direction of
    /// travel, so the trail reads the same way the gait intensity does. Strength scales the speed; a standing
    /// figure (strength near zero) leaves no mark at all.</summary>
    public void SpawnFootDust(Vector3 feet, Vector3 travel, float strength)
    {
        // A near-still mover leaves no dust at all.
        if (strength <= 0.01f) return;

        // The same footing the figure stands on, tested exactly where the collider says it is.
        var foot = _world.GetBlock((int)MathF.Floor(feet.X), (int)MathF.Floor(feet.Y) - 1, (int)MathF.Floor(feet.Z));
        // No dust over air, for example while stepping off a ledge.
        if (foot == BlockType.Air) return;
        var colour = Blocks.Palette[(int)foot];
        // What he carries away with him backwards — already flat, and nothing at all when he is planted.
        Vector3 backward, ground;
        {
            var flat = travel; flat.Y = 0f;
            ground = flat;
            // When the travel is nearly vertical or zero, backward is left at zero and the dust
            // only rises and spreads sideways.
            backward = ground.LengthSquared() > 0.001f ? -Vector3.Normalize(ground) : Vector3.Zero;
        }
        // Between one and three motes a step.
        int count = 1 + _random.Next(3);
        for (int i = 0; i < count; i++)
        {
            // A little spread sideways, laid flat on the ground.
            float angle = (float)(_random.NextDouble() * MathF.PI * 2);
            var sideways = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * 0.35f;
            // A small disc lifted just off the sole, so it reads under the feet rather than the waist.
            _particles.Add(new FxParticle
            {
                Position = feet + new Vector3((float)(_random.NextDouble() - 0.5) * Player.Width, WorldScale.ToVoxels(0.05f),
                                              (float)(_random.NextDouble() - 0.5) * Player.Width),
                Velocity = (backward * 0.7f + sideways + Vector3.UnitY * 0.8f) * WorldScale.ToVoxels(1.6f) * strength
                           * (BoulderFringeShare + (float)_random.NextDouble() * 0.8f),
                Colour = colour * (0.85f + (float)_random.NextDouble() * 0.3f),
                Size = WorldScale.ToVoxels(0.07f) * (BoulderFringeShare + (float)_random.NextDouble() * 0.9f),
                Lifetime = 0.45f + (float)_random.NextDouble() * 0.35f,
                GravityScale = 0.18f, // drifts near the ground rather than arcing up properly
            });
        }
    }

    /// <summary>A splash flung up when a foot meets the water — brighter and thinner than footfall
    /// dust, mostly thrown up and sideways against the direction of travel, with a faint fine spray that hangs
    /// in the air longer. Strength scales headcount, reach and size off a gentle enter; a full sprint throws a
    /// bigger wall of it. Uses the shared <see cref="FxParticle"/> buffer, so no new pool is needed.</summary>
    public void SpawnKickSplash(Vector3 at, Vector3 travel, float scale)
    {
        if (scale <= 0.01f) return;

        Vector3 backward, ground;
        {
            var flat = travel; flat.Y = 0f;
            ground = flat;
            backward = ground.LengthSquared() > 0.001f ? -Vector3.Normalize(ground) : Vector3.Zero;
        }
        // The throw speed grows with the square root of scale, so a quadrupled strength only
        // doubles the reach.
        float throwSpeed = WorldScale.ToVoxels(1.6f) * MathF.Sqrt(scale);

        // The splash proper: a fan thrown up and sideways, against the run.
        int drops = (int)MathF.Round(2f + 5f * scale) + _random.Next(2);
        for (int i = 0; i < drops; i++)
        {
            float angle = (float)(_random.NextDouble() * MathF.PI * 2);
            var sideways = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
            float shade = 0.9f + (float)_random.NextDouble() * 0.1f;
            _particles.Add(new FxParticle
            {
                Position = at + sideways * WorldScale.ToVoxels(0.08f) * (float)_random.NextDouble(),
                Velocity = (Vector3.UnitY * (0.8f + (float)_random.NextDouble() * 0.7f) + backward * (0.25f + (float)_random.NextDouble() * 0.35f) + sideways * (0.2f + (float)_random.NextDouble() * 0.35f)) * throwSpeed,
                Colour = new Vector3(0.8f, 0.9f, 1f) * shade,
                Size = WorldScale.ToVoxels(0.05f) * (0.75f + 0.3f * scale) * (0.7f + (float)_random.NextDouble() * 0.6f),
                Lifetime = 0.35f + (float)_random.NextDouble() * 0.25f,
                GravityScale = 1f,
            });
        }

        // A finer spray that hangs longer, drifting out and thinning away.
        int fine = (int)MathF.Round(1f + 2f * scale);
        for (int i = 0; i < fine; i++)
        {
            float angle = (float)(_random.NextDouble() * MathF.PI * 2);
            var sideways = new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle));
            _particles.Add(new FxParticle
            {
                Position = at + sideways * WorldScale.ToVoxels(0.1f) * (float)_random.NextDouble(),
                Velocity = (sideways * 0.6f + backward * 0.4f) * WorldScale.ToVoxels(0.5f) * (0.5f + (float)_random.NextDouble()),
                Colour = new Vector3(0.95f, 0.97f, 1f),
                Size = WorldScale.ToVoxels(0.08f) * (0.8f + 0.3f * scale) * (0.7f + (float)_random.NextDouble() * 0.5f),
                Lifetime = 0.6f + (float)_random.NextDouble() * 0.3f,
                GravityScale = 0f,
            });
        }
    }

    private void TickParticles(float dt)
    {
        float gravity = WorldScale.ToVoxels(-22f);
        // The walk runs backwards so RemoveAt does not skip the next particle.
        for (int i = _particles.Count - 1; i >= 0; i--)
        {
            var p = _particles[i];
            p.Age += dt;
            if (p.Age >= p.Lifetime) { _particles.RemoveAt(i); continue; }
            p.Velocity.Y += gravity * p.GravityScale * dt;
            p.Position += p.Velocity * dt;
            // FxParticle is written back because it is copied out as a value and changed locally.
            _particles[i] = p;
        }
        TickSpikeGhosts(dt);
    }

    private static Vector3 SafeDirection(Vector3 from, Vector3 to)
    {
        var d = to - from; d.Y = 0f;
        // A target at the same spot falls back to the +X axis rather than a zero direction that
        // would fail to normalise.
        return d.LengthSquared() < 1e-6f ? Vector3.UnitX : d;
    }

    // The direction a strike goes is the direction the eye is already looking — it keeps the vertical
    // component that SafeDirection flattens away.
    private static Vector3 AimDirection(Vector3 from, Vector3 to)
    {
        var d = to - from;
        return d.LengthSquared() < 1e-6f ? Vector3.UnitX : d;
    }

    // ---- What a swing means right now, mid-cue ---------------------------------------------------------------------------------

    /// Where the blade IS: the cue's blow sampled through the context the player is swinging in.
    internal static PlayerBlade PlayerBladeNow(Player player)
    {
        var cue = player.Cue;
        bool onFoot = player.Ride == RidePose.None;
        var context = new BodyContext(onFoot ? player.WalkIntensity : 0f, cue.Aloft, !onFoot, cue.Air);
        return new PlayerBlade(cue, context, CombatTuning.Current);
    }

    /// The body's position plus the blow's horizontal step, along the direction the body faces on the ground.
    internal static Vector3 SwingOrigin(Vector3 position, Vector3 facingDirection, float shiftMetres)
    {
        var flat = new Vector3(facingDirection.X, 0f, facingDirection.Z);
        float length = flat.Length();
        // Either no shift or a facing with no horizontal part leaves the origin at the body.
        return shiftMetres == 0f || length < 1e-6f
            ? position
            : position + (flat / length) * WorldScale.ToVoxels(shiftMetres);
    }

    internal SwingSlice LastSlice { get; private set; }
    internal SwingSlice LastSliceLeft { get; private set; }
    public void TickPlayerSwing(Player player, Vector3 facingDirection)
    {
        if (PuppetsOnly) return;
        if (_party is null)
        {
            TickPlayerSwingOf(player, facingDirection);
            return;
        }
        var track = TrackOf(player);
        SwapTrack(track);
        // The player's own track is swapped in for the swing and swapped back in the finally, even
        // when the swing throws.
        try { TickPlayerSwingOf(player, facingDirection); } finally { SwapTrack(track); }
    }

    private void TickPlayerSwingOf(Player player, Vector3 facingDirection)
    {
        // The finishing sweep of an ended swing must run before the early return below, or its
        // last stretch would never be tested.
        FinishRanOutSwing(player, facingDirection);
        if (!player.IsSwinging || !player.IsAlive) return;
        // The blade is drawn with the SAME context the cue's blow was sampled in (the discipline the player is in, the arms,
        // and the vault's current pitch and yaw) or the swept volume would sit behind where the player is actually striking.
        TickPlayerSwing(player, facingDirection, PlayerBladeNow(player), player.SwingProgress);
    }
    // The slice the last step of the dying swing reached over, kept apart from LastSlice, which the next tick resets.
    internal SwingSlice LastFinish { get; private set; }
    internal SwingSlice LastFinishLeft { get; private set; }

    private void FinishRanOutSwing(Player player, Vector3 facingDirection)
    {
        LastFinish = default;
        LastFinishLeft = default;
        if (!(_trackedBlade is { } blade)) return;
        // A swing still running under the same id is not finished yet.
        if (player.IsSwinging && player.SwingId == _trackedSwingId) return;

        _trackedBlade = null;
        // Only the swing that ran out on its own gets its last stretch, from the previous progress
        // up to one; a dead player or a different id just drops the tracked blade.
        if (!player.IsAlive || player.RanOutSwingId != _trackedSwingId) return;
        // It reads the strike back at progress one — the dying swing's own stroke.
        TestSlice(player, facingDirection, blade, _previousProgress, 1f);
        // The finishing slice moves to LastFinish because the live tick that follows resets
        // LastSlice.
        LastFinish = LastSlice; LastFinishLeft = LastSliceLeft;
        LastSlice = default;
        LastSliceLeft = default;
        _previousProgress = 1f;
    }

    /// Sweeps a capsule of points from LAST tick's blade to this one across whatever stretch of its key
    /// moment the SPAN reached, testing each in turn (the mob is standing still, the blow is moving), so a
    /// quick blow neither misses a mob that sits wide to either side of where the player swung from nor
    /// double-hits one that sits under both ends.
    internal void TickPlayerSwing(Player player, Vector3 facingDirection, in PlayerBlade blade, float progress)
    {
        LastSlice = default;
        LastSliceLeft = default;
        if (!player.IsSwinging || !player.IsAlive || !blade.Cue.Active) return;
        // A staged charge is a commit, not a blow.
        if (SwingContact.IsChargeBlow(blade.Cue.Blow)) return;
        if (player.IsWorkStrike) return;

        var contact = blade.Contact;
        // A new swing id clears both hit sets so each mob is struck at most once per blade per
        // swing.
        if (player.SwingId != _trackedSwingId)
        {
            // Fresh blow: carry nobody's mark over from the last one, carry nothing of the new blow's reach either.
            _trackedSwingId = player.SwingId;
            _struckRight.Clear();
            _struckLeft.Clear();
            _trackedStrike = new StruckBlow(player.SwingDamageScale, player.SwingKnockScale, player.SwingIsFinisher);
            // The sweep starts at the contact window's opening, so the first tick covers
            // everything from there to the current progress.
            _previousProgress = contact.From;
        }

        float previous = _previousProgress;
        // Progress is saved before testing so the next tick sweeps on from here without gaps or
        // overlaps.
        _previousProgress = progress;
        _trackedBlade = blade;

        // The volume sweeps across whatever portion of the live swing the player's progress reached between the
        // previous tick and this one.
        TestSlice(player, facingDirection, blade, previous, progress);
    }

    private void TestSlice(Player player, Vector3 facingDirection, in PlayerBlade blade,
        float previous, float progress)
    {
        LastSlice = default;
        LastSliceLeft = default;
        if (!SwingContact.WindowSlice(blade.Contact, previous, progress, //the sweep from last tick's blade position to this one — see SwingContact.WindowSlice
            out float from, out float to)) return;

        var strikes = blade.Strikes;
        // The stretch is tested a piece of a fixed grid of the blow at a time, each from where its own
        // end carries the body, so what a frame strikes does not hang on how long the frame was.
        float start = from;
        for (int piece = 0; ; piece++)
        {
            float end = MathF.Min(to, (MathF.Floor(start * HitGridSteps) + 1f) / HitGridSteps);
            if (end <= start) end = MathF.Min(to, start + 1f / HitGridSteps);
            if ((strikes & BladeStrikes.Right) != 0)
                LastSlice = Joined(piece, LastSlice, TestBlade(player, facingDirection, blade, BladeStrikes.Right, start, end, _struckRight, _struckLeft));
            if ((strikes & BladeStrikes.Left) != 0)
                LastSliceLeft = Joined(piece, LastSliceLeft, TestBlade(player, facingDirection, blade, BladeStrikes.Left, start, end, _struckLeft, _struckRight));
            if (end >= to) break;
            start = end;
        }
    }

    // The steps of a blow's progress the hit test's pieces end on.
    private const float HitGridSteps = 128f;

    // The slice a run of pieces tested: the first one's start, the last one's end and body.
    private static SwingSlice Joined(int piece, in SwingSlice sofar, in SwingSlice next)
        => piece == 0 || !sofar.Tested || !next.Tested ? next
            : sofar with { To = next.To, AtTo = next.AtTo, Origin = next.Origin };

    private SwingSlice TestBlade(Player player, Vector3 facingDirection, in PlayerBlade blade, BladeStrikes which,
        float from, float to, HashSet<Mob> struck, HashSet<Mob> struckByTheOther)
    {
        var tuning = blade.Tuning;
        var contact = blade.Contact;
        bool twin = which == BladeStrikes.Left;
        var equipped = DualPairs.Blade(player.SwingWeapon, which);
        // The left blade strikes only when an off-hand weapon is actually paired.
        if (twin && equipped is null) return default;

        var sampled = blade;
        Func<float, BlowPose> blow = twin
            ? p => sampled.OffAt(p)
            : p => sampled.At(p);
        var start = blow(from);
        var end = to == from ? start : blow(to);

        // Reach is just a gameplay number, application rather than reality — and a twin reaches like its own
        // one-hander, so "+1 Reach" on one does not become "+1 Reach on both hands".
        var stats = player.Equipment.StatsFor(equipped);
        // Reach is doubled from the stat with a floor of one metre, so a weapon with little or no
        // reach still strikes within arm's length.
        float planarReach = MathF.Max(WorldScale.ToVoxels(1f), stats[StatKind.Reach] * 2f);
        var origin = SwingOrigin(((ICombatTarget)player).Position, facingDirection, end.ShiftMetres);
        var slice = new SwingSlice(true, blade.Cue.Set, blade.Cue.Blow, from, to, start, end, origin);
        var swept = start;
        var sweptEnd = end;
        if (contact.Kind != ContactKind.Twist
            && !SwingContact.ConeStretch(contact, blow, from, to, start, end, tuning, out swept, out sweptEnd)) return slice;
        foreach (var mob in _mobs)
        {
            // The set for this blade keeps a mob from being hit twice in one swing by the same
            // blade.
            if (!mob.IsAlive || mob.Spared || mob.Defends || mob.Ally || struck.Contains(mob)) continue;

            var offset = mob.Position - origin;
            float halfWidth = mob.Kind.Width * 0.5f;
            var min = mob.Feet - new Vector3(halfWidth, 0f, halfWidth);
            var max = mob.Feet + new Vector3(halfWidth, mob.Height, halfWidth);
            var closest = Vector3.Clamp(origin, min, max);
            float distance = Vector3.Distance(origin, closest);
            // A serpent reads the blade at its own length, so its belly and its tail can be where the swing is
            // while its head is not — and the closest of its SURFACES, not its steering point, is the strike's range.
            var serpent = mob.Body;
            if (serpent is not null)
            {
                float coilDistance = serpent.DistanceTo(origin, out var coilClosest, out float coilHalfWidth);
                // A serpent is measured to whichever is nearer, its box or its coil, and the
                // coil's own half width then sets the contact angle.
                if (coilDistance < distance) { closest = coilClosest; distance = coilDistance; halfWidth = coilHalfWidth; }
            }
            offset = closest - origin;
            if (offset.LengthSquared() < 0.01f) offset = mob.Position - origin; // origin is inside the box (standing on top) — face the bulk

            var flat = offset with { Y = 0f };
            float flatDistance = MathF.Max(0.01f, flat.Length());
            float lateral = SwingContact.LateralAngle(facingDirection, offset);
            float halfContactAngle = SwingAngularHalfWidth(halfWidth, flatDistance);
            if (!SwingContact.Touches(contact, swept.Yaw, sweptEnd.Yaw, sweptEnd.A, distance,
                planarReach, lateral, halfContactAngle, tuning)) continue;

            // A mob the other blade already marked this swing takes the blow without its knockback.
            var strike = struckByTheOther.Contains(mob) ? _trackedStrike with { Knock = 0f } : _trackedStrike;
            struck.Add(mob);
            StrikeMob(player, mob, strike, equipped);
            // The finisher effect fires only on the first mob struck in the swing, across both
            // blades.
            if (_struckRight.Count + _struckLeft.Count == 1 && _trackedStrike.Finisher) FinisherLanded(player, closest);
        }
        return slice;
    }

    internal static float SwingAngularHalfWidth(Mob mob, float flatDistance)
        => SwingAngularHalfWidth(mob.Kind.Width * 0.5f, flatDistance);

    internal static float SwingAngularHalfWidth(float halfWidth, float flatDistance)
        => MathF.Atan(halfWidth / MathF.Max(0.01f, flatDistance));

    private void SpreadTheWord(Mob caller, bool playerAlive)
    {
        // Only a caller already engaged with a living player raises the alarm.
        if (!playerAlive || caller.State is not (MobState.Aggro or MobState.Windup or MobState.Attack)) return;

        foreach (var mob in _mobs)
        {
            if (ReferenceEquals(mob, caller) || !mob.IsAlive || !mob.Kind.IsNpc || !mob.Kind.Hostile) continue;
            // Only idle or wandering hostile NPCs within ShoutRange are woken, so ones already
            // fighting are left alone.
            if (mob.State is not (MobState.Idle or MobState.Wander)) continue;
            if (Vector3.DistanceSquared(mob.Position, caller.Position) > ShoutRange * ShoutRange) continue;
            mob.Alert();
        }
    }

    private void DriveRanged(Mob mob, float dt, Player player, bool playerAlive)
    {
        DriveRangedFrame(mob, dt, player, playerAlive);
        // The aim eases in while the mob aims or a throw is under way, and back out otherwise.
        mob.AimBlend = ShootingPose.EaseAimIn(mob.AimBlend, mob.Aiming || mob.ThrowProgress > 0f, dt);
        // A spear that left this frame ends the throw clock.
        if (mob.SpearReleaseDue)
        {
            mob.SpearReleaseDue = false;
            mob.SpearReleasePending = false;
            mob.ThrowProgress = 0f;
        }
    }

    // The clocks settle every frame, scripted mobs included; only a free, hostile mob with a clear line aims and fires.
    private void DriveRangedFrame(Mob mob, float dt, Player player, bool playerAlive)
    {
        var style = mob.Shoots;

        mob.RangedCooldown = MathF.Max(0f, mob.RangedCooldown - dt);
        mob.FireRecoil = MathF.Max(0f, mob.FireRecoil - dt * 5.5f); // the barrel settles back on its own
        mob.OffFireRecoil = MathF.Max(0f, mob.OffFireRecoil - dt * 5.5f);

        // The throw clock crosses the release mark here, and the pending flag is what makes it a one-time
        // spring rather than a hold past it.
        if (mob.ThrowProgress > 0f)
        {
            float previous = mob.ThrowProgress;
            // The throw clock runs from zero to one over half a second.
            float next = previous + dt / 0.5f;
            // The release fires only on the tick the clock first crosses the release mark, and
            // only while a release is pending, so one throw lets go of one spear.
            if (mob.SpearReleasePending && !ShootingPose.SpearReleased(previous) && ShootingPose.SpearReleased(next))
                mob.SpearReleaseDue = true;
            // Reaching one resets the clock to zero, which ends the throw and clears the pending
            // flag on the next line.
            mob.ThrowProgress = next >= 1f ? 0f : next;
            if (mob.ThrowProgress <= 0f) mob.SpearReleasePending = false;
            if (next >= 1f) mob.AimBlend = 0f;
        }

        TickReload(mob, dt, style);
        // Stance composes on top, so it keeps settling (rather than snapping between resting poses)
        // while the bow hangs unused.
        mob.StanceBlend = Player.EaseStance(mob.StanceBlend,
            mob.Aiming && style == RangedStyle.Bow, dt);

        // Scripted mobs, and mobs held in their aim, still get their clocks and reload settled
        // above, but never aim or fire on their own.
        if (mob.Scripted || mob.FreezeAim) return;

        mob.Aiming = false;
        mob.ShotLined = false;
        if (!playerAlive) return;
        if (mob.State is not (MobState.Aggro or MobState.Windup or MobState.Attack)) return;
        // A stunned, flinching or animation-held mob keeps Aiming and ShotLined false for this
        // frame.
        if (mob.StunnedFor > 0f || mob.FlinchFor > 0f || mob.Animation.HoldsBody) return;

        var eye = MobEye(mob);
        var center = ((ICombatTarget)player).Position;
        float distance = Vector3.Distance(eye, center);
        if (distance > mob.Kind.RangedRange || distance < 0.5f) return;

        var lineOfSight = AimDirection(eye, center);
        float flatLength = new Vector3(lineOfSight.X, 0f, lineOfSight.Z).Length();
        // A musket mid-reload still tracks the player for pitch and line, but does not count as
        // aiming.
        mob.Aiming = mob.ReloadProgress <= 0f;
        // The flat length is floored so a target straight above or below gives a pitch near plus
        // or minus a right angle instead of dividing by zero.
        mob.AimPitch = MathF.Atan2(lineOfSight.Y, MathF.Max(0.001f, flatLength));

        var muzzle = MuzzleLocator?.Invoke(mob) ?? ApproximateMuzzle(mob, eye, lineOfSight);
        // A muzzle that sits at or beyond the target along the line of sight would spawn the shot
        // past the player, so no shot is taken.
        if (Vector3.Dot(muzzle - eye, Vector3.Normalize(lineOfSight)) >= distance)
        {
            mob.ShotRefused = "past";
            return;
        }
        // Both legs are walked: a muzzle pushed through a wall must not fire even when the eye
        // itself sees the player.
        if (!ShotLineClear(eye, muzzle, center, SolidAt))
        {
            mob.ShotRefused = "blocked";
            return;
        }
        mob.ShotLined = true;
        mob.ShotRefused = "";

        if (style == RangedStyle.Spear)
        {
            // The arm comes up first; the spear leaves only when the throw clock crosses its release mark.
            if (!mob.SpearReleaseDue)
            {
                // A throw already under way or a cooldown still running blocks a new wind-up; the
                // spear itself leaves on a later frame when the release comes due.
                if (mob.ThrowProgress > 0f || mob.RangedCooldown > 0f) return;
                mob.RangedCooldown = mob.Kind.RangedInterval;
                // A tiny non-zero start is what makes the throw clock begin counting on the next
                // frame, since it only advances while above zero.
                mob.ThrowProgress = 0.001f;
                mob.SpearReleasePending = true;
                return;
            }

            // The release flags are cleared here so the projectile below is launched once for this
            // release.
            mob.SpearReleaseDue = false;
            mob.SpearReleasePending = false;
        }
        else
        {
            // A spent musket waits for TickReload to clear MusketSpent before it can fire again.
            if (mob.RangedCooldown > 0f || mob.ReloadProgress > 0f || mob.MusketSpent) return;
            mob.RangedCooldown = mob.Kind.RangedInterval;
        }

        // The muzzle's aim, trued at the player.
        var dir = Vector3.Normalize(AimDirection(muzzle, center));
        float speed;
        float damage = mob.Damage;
        // Gravity stays zero for a musket ball, so only spear and arrow shots take the upward aim
        // bias below.
        float gravity = 0f;
        float knockback;
        switch (style)
        {
            case RangedStyle.Musket:
                speed = WorldScale.ToVoxels(80f);
                // The lead ball's own damage adds on top, then the mob's shot adjustment.
                damage += _items.Find(LeadBallId)?.Stat(StatKind.Damage) ?? 0f;
                damage = MathF.Max(0f, damage + mob.ShotDamageAdjust);
                knockback = BoulderFringeShare;
                break;
            case RangedStyle.Spear:
                speed = WorldScale.ToVoxels(26f);
                gravity = SpearGravity;
                knockback = 1.5f;
                break;
            default:
                // Damage rides the ratio of the arrow's own velocity to the baseline.
                float arrowMetres = PlainArrowVelocity();
                speed = WorldScale.ToVoxels(arrowMetres * ArrowFlightBoost);
                gravity = ArrowGravity;
                // Damage scales with the arrow's own velocity against the baseline, so an arrow at
                // the baseline deals exactly the mob's damage.
                damage *= arrowMetres / ArrowBaselineVelocity;
                knockback = BoulderFringeShare;
                break;
        }

        // Arrows fall in flight; pre-bias the aim upward by the ballistic drop over the estimated travel time so the
        // parabola lands on target instead of dropping short of it.
        if (gravity > 0f)
        {
            // Travel time is straight-line distance over launch speed, with speed floored at one
            // so a tiny speed cannot blow the time up. Example: 20 voxels at 40 per second is 0.5
            // s, and the aim point rises by 0.5 * g * 0.25.
            float travelSeconds = Vector3.Distance(muzzle, center) / MathF.Max(1f, speed);
            // The aim point is lifted by the drop the projectile would suffer over that time, so
            // the arc comes down on the target rather than short of it.
            dir = Vector3.Normalize(AimDirection(muzzle, center + new Vector3(0f, 0.5f * gravity * travelSeconds * travelSeconds, 0f)));
        }

        var projectile = new Projectile
        {
            Kind = style switch
            {
                RangedStyle.Musket => ProjectileKind.Bullet,
                RangedStyle.Spear => ProjectileKind.Spear,
                _ => ProjectileKind.Arrow,
            },
            Position = muzzle,
            Velocity = dir * speed,
            Gravity = gravity,
            MaxAge = style == RangedStyle.Musket ? RockbreakerAheadMetres : 4f,
            Damage = damage,
            KnockbackBlocks = knockback,
            Shooter = mob,
            Item = style == RangedStyle.Spear ? mob.Outfit?.MainHand : null,
        };
        _projectiles.Add(projectile);
        ProjectileLoosed?.Invoke(projectile);

        switch (style)
        {
            case RangedStyle.Musket:
                // The piece he carries names the shot's sound.
                FxSound(Guns.IsPistol(mob.Outfit?.MainHand) ? "pistol_fire" : "musket_fire", muzzle, 1f, 0.04f);
                FxMuzzle(muzzle, dir);
                // The barrel that fired kicks back.
                if (mob.OffHandFires) mob.OffFireRecoil = 1f;
                else mob.FireRecoil = 1f;
                // A gun fires its loaded shots in sequence, then is spent until reloaded.
                mob.ShotsFired++;
                // ShotsPerLoad is floored at one, so a zero or negative value still allows a
                // single shot per load.
                if (mob.ShotsFired < Math.Max(1, mob.ShotsPerLoad))
                {
                    mob.RangedCooldown = NextShotGap(_random);
                    // With an off hand the two barrels alternate shot by shot; without one the
                    // main hand fires every shot.
                    mob.OffHandFires = mob.OffHand != null && !mob.OffHandFires;
                }
                else { mob.MusketSpent = true; mob.ShotsFired = 0; mob.OffHandFires = false; }
                break;
            case RangedStyle.Spear:
                FxSound("swing_heavy", muzzle, 0.85f, 0.06f);
                break;
            default:
                FxSound("bow_release", muzzle, 0.85f, 0.06f);
                mob.FireRecoil = 1f; // the string recoils after the release
                break;
        }
    }

    /// <summary>
    /// A follow-up shot in the same load waits between 0.3 and 1.05 seconds.
    /// </summary>
    internal static float NextShotGap(Random random)
        => 0.3f + (float)random.NextDouble() * 0.75f;

    /// The plain arrow's own velocity stat when it names one, else the baseline.
    internal float PlainArrowVelocity()
    {
        float? named = _items.Find(PlainArrowId)?.Stat(StatKind.Velocity);
        // A missing item, a missing stat, or a zero or negative value all fall back to the
        // baseline velocity.
        return named is > 0f ? named.Value : ArrowBaselineVelocity;
    }

    // Only a musket reloads; every other style never holds a spent load.
    internal static void TickReload(Mob mob, float dt, RangedStyle style)
    {
        if (style != RangedStyle.Musket)
        {
            mob.ReloadProgress = 0f;
            mob.MusketSpent = false;
            return;
        }

        // A reload starts only once the gun is spent and both barrels' recoil has settled to
        // ReloadAfterRecoil or below; a reload already under way keeps going.
        if (mob.ReloadProgress <= 0f)
        {
            if (!mob.MusketSpent || MathF.Max(mob.FireRecoil, mob.OffFireRecoil) > ReloadAfterRecoil) return;
        }

        // A pistol reloads a little faster than a long gun.
        float drawSeconds = Guns.IsPistol(mob.Outfit?.MainHand) ? 1.75f : 2f;
        // Example: at 60 frames a second a long gun gains 1/120 per frame and finishes after two
        // seconds.
        float progress = mob.ReloadProgress + dt / Math.Max(0.0001f, drawSeconds);
        if (progress >= 1f)
        {
            mob.ReloadProgress = 0f;
            mob.MusketSpent = false;
        }
        else
        {
            // Progress is floored just above zero so a reload under way never reads as idle.
            mob.ReloadProgress = MathF.Max(progress, 0.0001f);
        }
    }

    /// <summary>
    /// The eye sits three quarters of the way up the mob's scaled height.
    /// </summary>
    internal static Vector3 MobEye(Mob mob)
        => mob.Feet + new Vector3(0f, mob.Height * mob.VisualScale * 0.75f, 0f);

    internal static Vector3 ApproximateMuzzle(Mob mob, Vector3 eye, Vector3 lineOfSight)
    {
        var aim = lineOfSight.LengthSquared() > 0.000001f
            ? Vector3.Normalize(lineOfSight)
            : new Vector3(MathF.Cos(mob.Facing), 0f, MathF.Sin(mob.Facing));
        float drop = mob.Height * mob.VisualScale * 0.06f;
        // A held weapon pushes the muzzle forward by a third of its reach, never less than 0.45
        // metres; bare hands use 0.5 metres.
        float forward = mob.Outfit?.MainHand is { } weapon ? MathF.Max(0.45f, weapon.Stat(StatKind.Reach) * 0.35f) : 0.5f;
        return eye - new Vector3(0f, drop, 0f) + aim * WorldScale.ToVoxels(forward);
    }

    /// Launch gate: no solid block on the eye→muzzle leg and none on the muzzle→target leg. Stepped at quarter block.
    internal static bool ShotLineClear(Vector3 eye, Vector3 muzzle, Vector3 target, Func<int, int, int, bool> solidAt)
        => ClearRun(eye, muzzle, solidAt) && ClearRun(muzzle, target, solidAt);

    /// May the target be seen? A clear line between the two points, walked in quarter-block steps; only solid
    /// blocks close the line.
    internal static bool Sighted(Vector3 from, Vector3 to, Func<int, int, int, bool> solidAt)
        => ClearRun(from, to, solidAt);

    /// The one quarter-block bead walk the line reads share, stopping at the first cell whose material closes the line.
    private static bool ClearRun(Vector3 from, Vector3 to, Func<int, int, int, bool> solidAt)
    {
        var delta = to - from;
        float length = delta.Length();
        // Points closer than 0.01 count as clear, with no cell tested.
        if (length < 0.01f) return true;
        var direction = delta / length;
        const float Step = 0.25f;
        // Only whole quarter steps are walked, so the last part of the line short of a full step
        // is not tested; the start cell is never tested either.
        var steps = (int)(length / Step);
        var p = from;
        for (int i = 0; i < steps; i++)
        {
            p += direction * Step;
            if (solidAt((int)MathF.Floor(p.X), (int)MathF.Floor(p.Y), (int)MathF.Floor(p.Z))) return false;
        }

        return true;
    }

    private bool SolidAt(int x, int y, int z) => Blocks.IsSolid(_world.GetBlock(x, y, z));

    public Func<Mob, MobSpecialAttack, bool>? MoveAllowed { get; set; }
    public Action<Mob, MobSpecialAttack>? MoveStarted { get; set; }
}
