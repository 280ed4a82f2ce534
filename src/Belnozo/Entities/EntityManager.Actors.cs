using System.Numerics;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// Burrowing, hit feedback, mirrored spears and shots, effect cues and gunslinger leaps.
/// </summary>
public sealed partial class EntityManager
{
    // ── Burrow ───────────────────────────────────────────────────────────────

    /// <summary>Runs second windows and brings the player up.</summary>
    private void TickBurrowed(float dt)
    {
        // Walks backwards because entries are removed in place; walking forwards would skip the
        // entry after each removal.
        for (int i = _burrowed.Count - 1; i >= 0; i--)
        {
            // The countdown is written back through back, so the elements of _burrowed must be
            // reference types for it to carry over to the next tick.
            var back = _burrowed[i]; back.Left -= dt;

            // Leaving the list when dead or already up means nothing is surfaced twice and nobody
            // is surfaced from under the ground after dying.
            if (!back.Player.IsAlive || !back.Player.Underground)
            {
                _burrowed.RemoveAt(i);   // Died underneath - nothing to surface.
                continue;
            }

            if (back.Left > 0f)
            {
                continue;
            }

            // Removed before surfacing, so a throw from the steps below cannot leave the entry to
            // fire again next tick.
            _burrowed.RemoveAt(i);

            // A target chosen at burrow time is kept only while it lives; otherwise the nearest
            // foe in the tier's range is taken, and null means a bare surfacing where the player
            // stands.
            Mob? target = back.Target is { IsAlive: true } t
                ? t
                : NearestEnemyTo(back.Player.Position, back.Row.RangeMetres);
            // Surface comes before SurfaceBehind, so the teleport and the dust start from a player
            // who is already out of the ground.
            back.Player.Surface();
            SurfaceBehind(back.Player, target, back.Row);
        }
    }

    /// <summary>A foe in burst reach, or null on a bare burrow.</summary>
    private Mob? NearestEnemyTo(Vector3 at, float metres)
    {
        Mob? nearest = null;
        // Starts at the range itself, so only a foe strictly inside it can win; on an empty list,
        // or with none in reach, the result is null.
        float bestDist = WorldScale.ToVoxels(metres);

        foreach (Mob m in _mobs)
        {
            // Allies, defenders, spared, settling and NPC kinds are never targets for the
            // surfacing.
            if (!m.IsAlive || m.Ally || m.Defends || m.Spared || m.Settles || m.Kind.IsNpc)
            {
                continue;
            }

            float d = Vector3.Distance(at, m.Feet);
            if (d < bestDist)
            {
                nearest = m;
                bestDist = d;
            }
        }

        return nearest;
    }

    /// <summary>Up the clear side of the foe, voxels falling out.</summary>
    private void SurfaceBehind(Player player, Mob? target, AbilityTiers.BurrowTier row)
    {
        Vector3 from = player.Position;

        if (target is not null && FindRoomBehind(from, target.Feet) is Vector3 behind)
        {
            player.TeleportTo(behind);
        }
        else if (target is not null)
        {
            // The text floats only when there was a foe but no room; a bare burrow stays silent.
            FxText(from + new Vector3(0, Player.Height, 0), "NO ROOM",
                new(0.7f, 0.7f, 0.75f, 1));
        }

        // Read after any teleport, so the dust, sound, launch and crit text mark where the player
        // came up, not where they dug.
        Vector3 spoor = player.Position;
        PuffAt(spoor, MaxScars, GroundColourUnder(spoor),
               6f, 0.9f, WailCubeMetres, true);
        FxSound("slam_boom", spoor, 0.5f, 0.1f);

        if (row.Launches)
        {
            AnimCaster caster = AnimCaster.Of(player);
            Vector3 c = spoor;
            float r = WorldScale.ToVoxels(BurrowLaunchMetres);

            // Not someone else's puppet - a launched minion kept holding the stunned pose.
            foreach (ICombatTarget victim in EnemiesInShape(in caster, player,
                         position => Vector3.Distance(position, c) <= r))
            {
                // Puppets are skipped, and on a puppets-only instance nothing is launched at all,
                // since the host's simulation owns that motion.
                if (victim is Mob mob && !mob.IsPuppet && !PuppetsOnly)
                {
                    mob.ThrowUp(BurrowLaunchMetresPerSecond);
                }
            }
        }

        if (row.GuaranteedCrit)
        {
            player.ArmCertainCrit(8f);
            FxText(spoor + new Vector3(0, Player.Height, 0), "CRIT READY",
                new(1f, 0.85f, 0.35f, 1f));
        }
    }

    /// <summary>A floor column a body fits on, on the far side of the foe from where we were.</summary>
    internal Vector3? FindRoomBehind(Vector3 from, Vector3 enemy)
    {
        // SafeDirection guards the case where the player stands on the foe's position, so
        // Normalize is not handed a zero vector.
        Vector3 dir = Vector3.Normalize(SafeDirection(from, enemy));
        // The horizontal perpendicular to dir, used for the sideways offsets.
        Vector3 side = new(-dir.Z, 0, dir.X);

        // Straight behind first - against the enemy's edge so the fallen voxels actually
        // reach what is being hit - then widening out.
        (float along, float across)[] tries =
        {
            (ArrowFlightBoost, 0), (2.4f, 0),
            (ArrowFlightBoost, 1.2f), (ArrowFlightBoost, -1.2f),
            (ChestReveal, ArrowFlightBoost), (ChestReveal, -1.6f),
        };

        foreach ((float along, float across) in tries)
        {
            Vector3 spot = enemy + dir * WorldScale.ToVoxels(along)
                                 + side * WorldScale.ToVoxels(across);
            // Snapped to the block column; the landing returned below is this column's centre, not
            // the raw spot.
            int px = (int)MathF.Floor(spot.X), pz = (int)MathF.Floor(spot.Z);

            // What we stand on, not the foe's stood-on: it is being knocked into the air.
            int? ground = MoveTerrain.SurfaceUnder(_world.GetBlock, px,
                                 (int)MathF.Floor(enemy.Y + 2f), pz, 6);

            if (ground is { } floor)
            {
                bool fits = true;
                // Checks every block from one above the floor up to the rounded-up body height;
                // with a height of 1.8 that is the two blocks floor+1 and floor+2.
                for (int h = 1; h <= (int)MathF.Ceiling(Player.Height) && fits; h++)
                {
                    fits = !Blocks.IsSolid(_world.GetBlock(px, floor + h, pz));
                }

                if (fits)
                {
                    // Feet go on top of the floor block, centred in the column, for example floor
                    // 64 in column (10, 3) gives (10.5, 65, 3.5).
                    return new Vector3(px + 0.5f, floor + 1, pz + 0.5f);
                }
            }
        }

        // Null when every candidate is blocked or has no floor; the caller then shows "NO ROOM"
        // and surfaces in place.
        return null;
    }

    public event Action<Player>? BagChanged;
    public event Action<PlayerStrike>? PlayerStruck;
    public event Action<Player, Vector3, string, Vector4>? PlayerSaid;
    public event Action<Projectile>? ProjectileLoosed;
    public event Action<ThrownSpear, SpearEvent>? SpearMoved;

    private void NoteStrike(Player who, Mob mob, float amount, bool crit,
                            float healthBefore, bool finisher = false, bool shot = false)
    {
        Vector3 chestHigh = mob.Position + new Vector3(0, mob.Height * BoulderFringeShare, 0);
        // A kill is counted only when this strike took the mob from living to dead, so a hit on
        // something already at zero is not a kill.
        PlayerStruck?.Invoke(new PlayerStrike(who, mob, amount, crit, chestHigh,
                                              healthBefore > 0 && !mob.IsAlive, finisher, shot));
    }

    /// <summary>Says it over their head and asks the crew to say it too.</summary>
    internal void Say(Player who, Vector3 at, string text, Vector4 colour)
    {
        // On a puppets-only instance the host's copy of the words arrives as a cue, so saying them
        // here too would show them twice.
        if (PuppetsOnly)
        {
            return;
        }
        AddText(at, text, colour);
        PlayerSaid?.Invoke(who, at, text, colour);
    }

    /// <summary>May the speaker be heard talking about it, rate?</summary>
    private bool FeedbackReady(Player player) => _party is not null
        ? !_feedbackCool.TryGetValue(player, out float t) || t <= 0
        : _rangedFeedbackCooldown <= 0;

    private void FeedbackSpent(Player player)
    {
        if (_party is null)
        {
            _rangedFeedbackCooldown = BoulderFringeShare; return;
        }
        _feedbackCool[player] = BoulderFringeShare;
    }

    private void TickFeedback(float dt)
    {
        if (_feedbackCool.Count == 0)
        {
            return;
        }
        // Iterates a snapshot of the keys because the loop removes and rewrites entries in the
        // same dictionary.
        foreach (Player p in _feedbackCool.Keys.ToList())
        {
            float left = _feedbackCool[p] - dt;
            if (left <= 0f)
            {
                // Removed on expiry rather than left at or below zero, so the early return above
                // is reached once everyone has cooled down.
                _feedbackCool.Remove(p);
            }
            else
            {
                _feedbackCool[p] = left;
            }
        }
    }

    private SwingTrack TrackOf(Player player)
        => _tracks.TryGetValue(player, out SwingTrack? t) ? t : _tracks[player] = new();

    /// <summary>
    /// Strike memory in and out of its slot. The struck sets are swapped rather than copied -
    /// they are cleared wholesale at every start, so a copy would only leave a stale second
    /// set behind.
    /// </summary>
    private void SwapTrack(SwingTrack t)
    {
        (t.SwingId, _trackedSwingId) = (_trackedSwingId, t.SwingId);
        (t.Right, _struckRight) = (_struckRight, t.Right);
        (t.Left, _struckLeft) = (_struckLeft, t.Left);
        (t.Strike, _trackedStrike) = (_trackedStrike, t.Strike);
        (t.Previous, _previousProgress) = (_previousProgress, t.Previous);
        (t.Blade, _trackedBlade) = (_trackedBlade, t.Blade);
    }

    /// <summary>Advances one player's own body for this frame.</summary>
    public void TickPlayerBody(Player player, float dt)
        => Advance(AnimCaster.Of(player), player, dt);

    /// <summary>The spear that one of your own throws left where it landed, if you can reach it.</summary>
    public ThrownSpear? OwnSpearInReach(Player player)
    {
        // Cleared first, so a spear that has since been put down is never offered for pick-up.
        SweepPutDown();   // Cheap, and it leaves only real spears behind.

        ThrownSpear? found = null;
        float best = SpearRetrieveRange;

        foreach (ThrownSpear s in _spears)
        {
            // Only landed spears count, and only the player's own or ones with no owner.
            if (!s.Stuck || (s.Owner is not null && s.Owner != player))
            {
                continue;
            }
            float d = Vector3.Distance(player.Position, s.Position);
            // Strictly less than, so a spear exactly at the retrieve range is out of reach, and
            // the closest one wins.
            if (d < best)
            {
                (found, best) = (s, d);
            }
        }
        return found;
    }

    /// <summary>Another captain's spear the crew is watching fly.</summary>
    public ThrownSpear AddMirroredSpear(int netId, ItemDefinition item, Vector3 position,
                                        Vector3 velocity, Vector3 direction, bool mine)
    {
        var spear = new ThrownSpear
        {
            Item = item, Position = position, Velocity = velocity,
            Direction = direction, NetId = netId, Mirror = true, Mine = mine,
        };
        _spears.Add(spear);
        return spear;
    }

    /// <summary>The mirror already in our list, if the crew told us about it first.</summary>
    public ThrownSpear? MirroredSpear(int netId)
    {
        foreach (ThrownSpear spear in _spears)
        {
            if (spear.Mirror && spear.NetId == netId)
            {
                return spear;
            }
        }
        return null;
    }

    /// <summary>
    /// Fixes a mirror where it landed, stopping its flight here exactly as <c>Step</c> would
    /// have stopped it at the same place.
    /// </summary>
    public void PlantMirroredSpear(ThrownSpear spear, Vector3 position, Vector3 direction)
    {
        spear.Position = position;
        spear.Direction = direction;
        // Zero velocity together with Stuck matches a spear that landed in its own flight, so the
        // pick-up check treats both the same.
        spear.Velocity = Vector3.Zero;
        spear.Stuck = true;
    }

    /// <summary>Takes a mirror back down - the owner did, or the crew retracted.</summary>
    public bool RemoveMirroredSpear(int netId)
        => _spears.RemoveAll(s => s.Mirror && s.NetId == netId) > 0;

    /// <summary>
    /// The boss's barrage, leaving their hand. It has no blow - the wire carried the damage
    /// once - so all that travels is what moves.
    /// </summary>
    public void AddMirroredShot(ProjectileKind kind, Vector3 position, Vector3 velocity,
                                float gravity, float maxAge,
                                bool hostile = false, ItemDefinition? item = null)
    {
        // Cosmetic, so the shot does not carry the blow the wire already delivered once.
        _projectiles.Add(new Projectile
        {
            Kind = kind, Position = position, Velocity = velocity,
            Gravity = gravity, MaxAge = maxAge, Cosmetic = true,
            // Hostile so a captain close enough to be hit when it lands is hurt by it - the
            // host's sim is the one that decides - and carrying its item so lightning comes
            // down its own colours rather than the cannonball's.
            Hostile = hostile, Item = item,
            // A pillar of venom spits as a squid's shell of it does, not as rock.
            Block = kind == ProjectileKind.Boulder ? BlockType.SlimeBody : BlockType.Air,
            Lumps = kind == ProjectileKind.Boulder ? VenomLumps : null,
        });
    }
    public void ShowHit(Mob? mob, Vector3 at, float amount, bool crit, bool killed, bool shot = false)
    {
        // What connected means, whoever's file the arithmetic lived in.
        AddText(at, crit ? $"{amount:F0}!" : $"{amount:F0}",
                crit ? new Vector4(1f, 0.85f, 0.25f, 1f) : new Vector4(1f, 1f, 1f, 1f));

        // A shot's tell is the muzzle and the impact, the same at every arm's length - it is
        // not strengthened up close.
        if (shot)
        {
            // A shot leaves before the flesh, hurt and death sounds, so only its number is shown.
            return;
        }

        // And what it felt like, which to the puppet stood there is this and nothing else.
        Vector3 head = mob?.Position ?? at;

        Sfx.PlayVariedAt(crit ? "hit_crit" : "hit_flesh",
                         head, crit ? 1.0f : 0.85f,
                         WailEvery);
        // The hurt sound plays only on a hit that neither killed nor found the mob already dead;
        // the death sound below takes the kill.
        if (!killed && mob is not null && mob.IsAlive)
        {
            Sfx.PlayVariedAt(mob.Kind.Hurt, mob.Position, 0.7f, WailEvery);
        }

        if (killed && mob?.Kind.Death is { } death)
        {
            Sfx.PlayVariedAt(death, mob.Position, ChestReveal, WailEvery);
        }
    }

    /// <summary>A connection someone else's captain made, as the host's simulation says it was.</summary>
    public void ShowServerHit(in Belnozo.Online.MobHit hit, Player captain)
    {
        Belnozo.Online.MobHitFlags flags = hit.Flags;

        ShowHit(PuppetOf(hit.MobNetId), hit.At, hit.Amount,
                (flags & Belnozo.Online.MobHitFlags.Crit) != 0,
                (flags & Belnozo.Online.MobHitFlags.Killed) != 0,
                (flags & Belnozo.Online.MobHitFlags.Shot) != 0);

        // Without the finisher flag the number and sounds above are all there is.
        if ((flags & Belnozo.Online.MobHitFlags.Finisher) == 0)
        {
            return;
        }

        if ((flags & Belnozo.Online.MobHitFlags.Other) != 0)
        {
            ImpactDust(hit.At, 8);
        }
        else
        {
            ShowFinisher(captain, hit.At);
        }
    }

    /// <summary>'You end up hurting your own party!' - connection, or the scorch in the air.</summary>
    internal void ShowDamageTaken(ICombatTarget victim, Vector3 at, float dealt)
    {
        // Half a point or less is not shown, so a rounded "-0" never floats.
        if (dealt <= 0.5f)
        {
            return;
        }

        var tint = new Vector4(1f, 0.45f, 0.4f, 1f);

        if (victim is Player struck)
        {
            // Above THEIR head, and to whoever else is here to see it - the scorch runs on the
            // casting captain's own simulation, so floating it there is a number about nobody.
            Say(struck, at, $"-{dealt:F0}", tint);
        }
        else
        {
            FxText(at, $"-{dealt:F0}", tint);
        }
    }

    /// <summary>Raised for every cue the simulation produces - spawn side only; see `Online.Cue`.</summary>
    public event Action<Cue, Player?, Player?>? Cued;

    /// <summary>Whoever the local extras are presented to, or null on a host.</summary>
    public Player? Acting { get; set; }

    /// <summary>Records a cue for the crew too.</summary>
    /// <param name="only">Only this captain. Null = everyone.</param>
    /// <param name="except">Spares whoever rolled the dice when another file already showed them theirs.</param>
    private void Tell(in Cue cue, Player? only = null, Player? except = null)
    {
        // Anything reached from ShowCue is presentation, not simulation, so it is never sent back
        // out; this is what keeps a cue that arrived off the wire from echoing.
        if (!_presenting)
        {
            // An explicit recipient wins and nobody is excluded; otherwise the named exception is
            // spared, falling back to Acting, who has already been shown the cue locally.
            Cued?.Invoke(cue, only, only is null ? except ?? Acting : null);
        }
    }

    /// <summary>A sound for everyone within earshot of a point.</summary>
    internal void FxSound(string name, Vector3 at, float volume, float spread = 0.08f,
                          Player? except = null)
    {
        Cue c = Cue.Sound(name, at, volume, spread);
        ShowCue(in c);
        Tell(in c, except: except);
    }

    /// <summary>A point sound at a rate a sound is slowed and sharpened by bone.</summary>
    internal void FxSoundPitched(string name, Vector3 at, float volume, float pitch)
    {
        Cue c = Cue.SoundPitched(name, at, volume, pitch);
        ShowCue(in c);
        Tell(in c);
    }

    /// <summary>Someone is being shown something of their own - where it comes from moves for nobody else.</summary>
    internal void SoundFor(Player who, string name, float volume, float pitch = 1f, float spread = 0f)
    {
        if (PuppetsOnly)
        {
            return;   // The crew hears its own version; playing another one would be two hits.
        }
        Cue c = Cue.SoundSelf(name, volume, pitch, spread);
        ShowCue(in c);
        Tell(in c, only: who);
    }

    internal void FxText(Vector3 at, string text, Vector4 colour, Player? except = null)
    {
        Cue c = Cue.Text(at, text, colour);
        ShowCue(in c);
        Tell(in c, except: except);
    }

    internal void Kick(Vector3 at, float strength)
    {
        Cue c = Cue.Kick(at, strength);
        ShowCue(in c);
        Tell(in c);
    }

    internal void FxImpact(Vector3 at, ProjectileKind kind, Player? except = null)
    {
        FxSound(kind == ProjectileKind.Bullet ? "ball_impact" : "arrow_hit", at, ChestReveal, WailEvery, except);
        FxDust(at, kind == ProjectileKind.Bullet ? 8 : 5, except);
    }

    internal void FxDust(Vector3 at, int count, Player? except = null)
    {
        Cue c = Cue.Dust(at, count);
        ShowCue(in c);
        Tell(in c, except: except);
    }

    /// <summary>A flare where a shot came out.</summary>
    internal void FxMuzzle(Vector3 at, Vector3 direction, Player? except = null)
    {
        Cue c = Cue.Muzzle(at, direction);
        ShowCue(in c);
        Tell(in c, except: except);
    }

    /// <summary>The ground coming away under a landing.</summary>
    internal void FxSmash(Vector3 feet, bool twoHanded)
    {
        Cue c = Cue.Smash(feet, twoHanded);
        ShowCue(in c);
        Tell(in c);
    }

    /// <summary>
    /// What one cue looks and sounds like - the only writer of any of this. Called by the
    /// simulation's own files (directly, so they carry their own guard) and by
    /// <c>HostSession</c> for anything that arrived off the wire.
    /// </summary>
    /// <param name="captain">The one the cue names, when one does.</param>
    public void ShowCue(in Cue cue, Player? captain = null)
    {
        // Called both from the simulation - which guards itself - and from HostSession, which
        // does not. Setting the flag here makes the rule airtight: nothing that runs this ever
        // tells.
        bool was = _presenting;
        // Raised for the whole call and put back afterwards rather than cleared, so a cue shown
        // from inside another cue's presentation never tells either, and the outer caller finds
        // the flag as it left it.
        _presenting = true;
        try
        {
            Present(in cue, captain);
        }
        finally
        {
            // In a finally, so a throw from a sound or effect cannot leave the flag stuck on and
            // silence every later Tell.
            _presenting = was;
        }
    }

    private void Present(in Cue cue, Player? captain)
    {
        switch (cue.Kind)
        {
            case CueKind.Sound:
                // A positive B is a fixed pitch; otherwise C is the variation for a varied sound.
                if (cue.B > 0f)
                {
                    Sfx.PlayAt(cue.Name, cue.At, cue.A, cue.B);
                }
                else
                {
                    Sfx.PlayVariedAt(cue.Name, cue.At, cue.A, cue.C);
                }
                break;

            case CueKind.SoundSelf:
                // Same encoding for a self sound, with a plain play when neither pitch nor
                // variation is set.
                if (cue.B > 0f)
                {
                    Sfx.Play(cue.Name, cue.A, cue.B);
                }
                else if (cue.C > 0f)
                {
                    Sfx.PlayVaried(cue.Name, cue.A, cue.C);
                }
                else
                {
                    Sfx.Play(cue.Name, cue.A);
                }
                break;

            case CueKind.Text:
                AddText(cue.At, cue.Name, cue.Colour);
                break;

            case CueKind.Puff:
                PuffNow(cue.At, cue.Count, new Vector3(cue.Colour.X, cue.Colour.Y, cue.Colour.Z),
                        cue.A, cue.B, cue.C, (cue.Flags & 1) != 0);
                break;

            case CueKind.Mark:
                DrawMark(cue.At, cue.A, cue.B);
                break;

            case CueKind.Crack:
                DrawCrack(cue.At, cue.Along, cue.A, cue.B, cue.C);
                break;

            case CueKind.Kick:
                SlamLanded?.Invoke(cue.At, cue.A);
                break;

            case CueKind.Hurt:
                var where = cue.IsSelf ? (Vector3?)null : cue.At;
                // The low seven bits of Flags hold the hurt kind; a self cue has no position so it
                // is felt rather than placed.
                CombatPresent.Hurt((HurtKind)(byte)(cue.Flags & 0x7F), where);
                // The stun and felt blow only apply to the captain this cue names, and only when
                // it is their own.
                if (cue.IsSelf && captain is not null)
                {
                    // The machine that drops the drawn bow and condenses the lens. The shout was
                    // already sent with it; this is the mute half - it used to be nothing at all,
                    // so a hit taken was never the 0.5s STUNNED promised.
                    captain.StunFromServer(cue.A);
                    captain.FeelBlowFromServer((HurtKind)(byte)(cue.Flags & 0x7F));
                }
                break;

            case CueKind.Dust:
                ImpactDust(cue.At, cue.Count);
                break;

            case CueKind.Smash:
                SmashDust(cue.At, (cue.Flags & 0x1) != 0);
                break;

            case CueKind.Muzzle:
                MuzzlePuff(cue.At, cue.Along);
                break;

            case CueKind.Wail:
                if ((cue.Flags & 2) != 0)   // A landing.
                {
                    // Clamped, so a landing cue off the wire cannot throw an outsized spray.
                    ThrowCrescentCubes(cue.At, cue.Along,
                                       Math.Clamp(cue.A, 0f, WorldScale.ToVoxels(BrawlerChargeThrowMetres)),
                                       Math.Clamp(cue.B, 0f, WorldScale.ToVoxels(8f)));
                }
                else
                {
                    // A queued one carries its own width; the point ones predate the speed and
                    // keep whatever the scream left behind them.
                    ThrowWailCubes(cue.At, cue.Along, cue.A,
                                   cue.B > 0f ? Math.Min(cue.B, 2f) : WailSpread);
                }
                break;

            case CueKind.Daze:
                if (cue.IsSelf && captain is not null)
                {
                    // Capped at ten seconds whatever the wire says.
                    captain.DazeFromServer(MathF.Min(cue.A, 10f));
                }
                break;

            case CueKind.Spikes:
                StandSpikes(cue.At, cue.A, cue.B, cue.C);
                break;
        }
    }

    /// <summary>
    /// A reachable standing spot on the far side of the threat - both a path up onto the gun
    /// line and the spot the shooter flees to. Never over water, lava or spikes.
    /// </summary>
    internal Vector3? GunslingerLeapSpot(Belnozo.Entities.Mob mob, Vector3 threat)
    {
        // Flattened so the leap direction is horizontal whatever height the threat is at.
        Vector3 away = mob.Feet - threat;
        away.Y = 0;
        float away0 = mob.Facing + MathF.PI;
        // With the threat straight above or on the mob, the direction falls back to facing
        // backwards, so Normalize never sees a zero vector.
        if (away.LengthSquared() < 0.001f)
        {
            away = new Vector3(MathF.Cos(away0), 0, MathF.Sin(away0));
        }
        away = Vector3.Normalize(away);

        float pace = WorldScale.ToVoxels(7f);
        // In whole feet, so a body that just fits still clears the ledge it lands on.
        int head = (int)MathF.Ceiling(mob.Height) + 1;
        // Air time comes from the leap clip when one exists, otherwise 0.75 seconds.
        float full = SpecialMoves.CreatureClipFor(MobSpecialAttack.Leap) is { } leapClip
            ? SpecialMoves.AirTime(leapClip) : 0.75f;

        foreach (float turn in GunslingerLeapTurns)
        {
            float cos = MathF.Cos(turn), sin = MathF.Sin(turn);
            // Rotates away about the vertical axis by turn, so each try is the same distance at a
            // different angle.
            Vector3 dir = new(away.X * cos - away.Z * sin, 0, away.X * sin + away.Z * cos);
            Vector3 spot = mob.Feet + dir * pace;

            // Spots outside the mob's home, with a margin of 2, are never taken here.
            if (!mob.AtHome(spot, 2f))
            {
                continue;
            }
            if (StandingAt(spot, mob.Feet.Y, head) is not { } ground)
            {
                continue;
            }
            var landing = new Vector3(spot.X, ground, spot.Z);
            if (BodyFits(mob, landing) && ArcClears(mob, landing, full))
            {
                return landing;
            }
        }
        return null;
    }

    /// <summary>Whether every block the body would fill, standing at <paramref name="feet"/>, is clear.</summary>
    private bool BodyFits(Mob mob, Vector3 feet)
    {
        int halfFoot = Math.Max(0, (int)MathF.Ceiling(mob.Kind.Width * 0.5f));
        int head = (int)MathF.Ceiling(mob.Height);
        int x = (int)MathF.Floor(feet.X), z = (int)MathF.Floor(feet.Z);
        // The body is checked from just above the feet by the given offset, one column wide either
        // side of the centre by half the width rounded up.
        int from = (int)MathF.Floor(feet.Y + ReloadAfterRecoil);

        for (int dx = -halfFoot; dx <= halfFoot; dx++)
        {
            for (int dz = -halfFoot; dz <= halfFoot; dz++)
            {
                for (int dy = 0; dy < head; dy++)
                {
                    if (Blocks.IsSolid(_world.GetBlock(x + dz, from + dy, z + dx)))
                    {
                        return false;
                    }
                }
            }
        }
        return true;
    }

    /// <summary>
    /// A longer leap away from the threat, the first spot found that the body fits on and the
    /// arc clears.
    /// </summary>
    internal Vector3? GunslingerSuperLeapSpot(Mob mob, Vector3 threat)
    {
        Vector3 away = mob.Feet - threat;
        away.Y = 0;
        float away0 = mob.Facing + MathF.PI;
        if (away.LengthSquared() < 0.001f)
        {
            away = new Vector3(MathF.Cos(away0), 0, MathF.Sin(away0));
        }
        away = Vector3.Normalize(away);

        int head = (int)MathF.Ceiling(mob.Height) + 1;

        // The first pass keeps to its home; when nothing there fits, the second pass
        // takes any spot that does.
        for (int pass = 0; pass < 2; pass++)
        {
            foreach (float pace in SuperLeapMetres)
            {
                foreach (float turn in SuperLeapTurns)
                {
                    float cos = MathF.Cos(turn), sin = MathF.Sin(turn);
                    Vector3 dir = new(away.X * cos - away.Z * sin, 0, away.X * sin + away.Z * cos);
                    Vector3 spot = mob.Feet + dir * WorldScale.ToVoxels(pace);

                    if (pass == 0 && !mob.AtHome(spot, 2f))
                    {
                        continue;
                    }
                    if (StandingAt(spot, mob.Feet.Y, head) is not { } ground)
                    {
                        continue;
                    }
                    // A landing more than 1.5 metres above or below the feet is refused.
                    if (MathF.Abs(ground - mob.Feet.Y) > WorldScale.ToVoxels(1.5f))
                    {
                        continue;   // Too far up or down to land on.
                    }
                    var landing = new Vector3(spot.X, ground, spot.Z);
                    if (BodyFits(mob, landing) && ArcClears(mob, landing, SuperLeapAirSeconds))
                    {
                        return landing;
                    }
                }
            }
        }
        return null;
    }

    /// <summary>
    /// Back inside its own box, towards its centre. It leaps there and is retired at
    /// once, so it needs only the arc to be clear.
    /// </summary>
    internal Vector3? GunslingerHomeSpot(Mob mob)
    {
        // A mob with no home box has nowhere to go back to.
        if (mob.HomeBox is not { } box)
        {
            return default;
        }
        // The box is read as two corners in X and Z, and the spot is their midpoint at the mob's
        // current height.
        var spot = new Vector3((box.X + box.Z) * 0.5f, mob.Feet.Y, (box.Y + box.W) * 0.5f);
        Vector3 dir = new(spot.X - mob.Feet.X, 0, spot.Z - mob.Feet.Z);
        // Already at the centre, so there is no direction to leap in.
        if (dir.LengthSquared() < 0.001f)
        {
            return default;
        }
        dir = Vector3.Normalize(dir);

        int head = (int)MathF.Ceiling(mob.Height) + 1;

        foreach (float pace in HomeLeapMetres)
        {
            foreach (float turn in HomeLeapTurns)
            {
                float cos = MathF.Cos(turn), sin = MathF.Sin(turn);
                Vector3 heading = new(dir.X * cos - dir.Z * sin, 0, dir.X * sin + dir.Z * cos);
                Vector3 to = mob.Feet + heading * WorldScale.ToVoxels(pace);

                // It has to land inside its own box.
                if (!mob.AtHome(to, 4f))
                {
                    continue;
                }
                if (StandingAt(to, mob.Feet.Y, head) is not { } ground)
                {
                    continue;
                }
                if (MathF.Abs(ground - mob.Feet.Y) > WorldScale.ToVoxels(1.5f))
                {
                    continue;   // Too far up or down to land on.
                }
                var landing = new Vector3(to.X, ground, to.Z);
                if (BodyFits(mob, landing) && ArcClears(mob, landing, SuperLeapAirSeconds))
                {
                    return landing;
                }
            }
        }
        return default;
    }

    private bool ArcClears(Mob mob, Vector3 spot, float airTime)
    {
        float pel = WorldScale.ToVoxels(ArrowBaselineVelocity);
        // The upward speed that brings the body back to its start height after airTime under
        // gravity pel, since up − pel·t reaches −up at t = airTime.
        float up = pel * airTime * 0.5f;
        Vector3 start = mob.Feet;
        var flat = new Vector3(spot.X - start.X, 0, spot.Z - start.Z);
        float run = flat.Length();

        if (run < 0.001f)
        {
            // A leap straight up has no path to sample and is taken as clear.
            return true;
        }

        Vector3 side = new Vector3(-flat.Z, 0, flat.X) / run * (mob.Kind.Width * 0.5f);
        // Roughly one sample per half block, never fewer than four, for example a run of 6 blocks
        // gives 12 samples.
        int samples = Math.Max(4, (int)(run / 0.5f));

        // The endpoints are skipped; the landing itself is checked by BodyFits.
        for (int i = 1; i < samples; i++)
        {
            float u = i / (float)samples;
            float t = airTime * u;
            float rise = start.Y + up * t - 0.5f * pel * t * t;
            Vector3 mid = Vector3.Lerp(start, spot, u);

            // Samples the centre line and both sides at half the body width, so a wide body cannot
            // clip a corner the centre misses.
            foreach (Vector3 point in new[] { mid, mid + side, mid - side })
            {
                int px = (int)MathF.Floor(point.X);
                int pz = (int)MathF.Floor(point.Z);
                int startAt = (int)MathF.Floor(rise);
                int top = (int)MathF.Ceiling(mob.Height);
                for (int h = 0; h < top; h++)
                {
                    if (Blocks.IsSolid(_world.GetBlock(px, startAt + h, pz)))
                    {
                        return false;
                    }
                }
            }
        }
        return true;
    }

    /// <summary>Floor top under <paramref name="at"/> with a body above it, near <paramref name="nearY"/>.</summary>
    private float? StandingAt(Vector3 at, float nearY, int room)
    {
        int x = (int)MathF.Floor(at.X), z = (int)MathF.Floor(at.Z);
        int top = (int)MathF.Floor(nearY) + WorldScale.ToVoxelsInt(3f);
        int bottom = (int)MathF.Floor(nearY) - WorldScale.ToVoxelsInt(4f);

        // Unloaded terrain gives no spot, so a leap never targets somewhere the world cannot yet
        // vouch for.
        if (!_world.IsLoaded(x, (int)MathF.Floor(nearY), z))
        {
            return null;
        }

        // Scans from three metres above down to four below; the first solid block found is the
        // floor, unless water, lava or a biting floor comes first.
        for (int y = top; y >= bottom; y--)
        {
            BlockType b = _world.GetBlock(x, y, z);
            if (b == BlockType.Water || b == BlockType.Lava || Mob.FloorBite(b) > 0f)
            {
                return null;
            }
            if (!Blocks.IsSolid(b))
            {
                continue;
            }
            // The floor is refused if anything solid is within room blocks above it.
            for (int h = 1; h <= room; h++)
            {
                if (Blocks.IsSolid(_world.GetBlock(x, y + h, z)))
                {
                    return null;
                }
            }
            // Feet stand on top of the floor block.
            return y + 1f;
        }
        return null;
    }

    /// <summary>Crew first, for a migrated spawner's headcount.</summary>
    public void SetHostedParty(IReadOnlyList<Player> party) => _party = party;

    /// <summary>Put a minion here, without a captain.</summary>
    public void AddHosted(Mob standIn) { standIn.IsPuppet = true; _mobs.Add(standIn); }
    public bool RemoveHosted(Mob standIn) => _mobs.Remove(standIn);
}
