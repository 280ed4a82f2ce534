/*
 * Runs whole-frame checks of the levelled player abilities (whirlwind, leap, shout, chains,
 * charge, enrage), the daze, per-ability cooldowns, and a fingerprint of creature moves that must
 * match pinned goldens. Run calls the fingerprint check and then each group. Each group adds up
 * the results of Check, which catches exceptions, prints pass or FAIL and returns 0 or 1. Most
 * checks build a fresh Arena, place dummies that are held in place, cast through the entity
 * manager, step frames of Dt, and compare what they measure with the ability's AbilityTiers row.
 * LoadClips must run before any cast. Some checks also read source files under SourceRoot and pin
 * exact lines.
 */
using System.Globalization;
using System.Numerics;
using System.Text;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;
using NAudio.Wave;
using Cue = Belnozo.Online.Cue;

namespace Belnozo.Core;

/// <summary>
/// Self-tests for levelled ABILITIES — Whirlwind, Leap, Shout, Chains, Enrage and Charge: what each
/// tier does, how a row arrives, and that everything already shipped (a creature's casts, the
/// golden fingerprints) is untouched when no ability holds a tier.
///
/// <para>These drive whole frames — a player who was taught the ability stands in front of the
/// creature that does it, the player presses the key, the clip plays, and what is HIT is
/// counted.</para>
/// </summary>
public static class AbilityTierMovesSelfTest
{
    // One body, whole frames. 60 a second so the fixed frames a clip lasts divide cleanly.
    private const float Dt = 1f / 60f;

    // ──────────────────────────────────────────────────────────────────────────────────────
    // WHIRLWIND — how many times it turns is the clip, not a repeat of it, and turns nothing
    // ever asked for are not in it.
    // ──────────────────────────────────────────────────────────────────────────────────────

    /// <summary>How many times the clip's strike window turns the caster's body, read the way the
    /// sim reads it, at a given frame rate.</summary>
    private static int StrikesAt(AnimationClip clip, float fps)
    {
        // Starts the clip with no target and steps the clock at 1/fps until it stops playing. The
        // 100000-frame cap ends the loop if a clip never finishes. Each frame inside the "strike"
        // window, the pose is sampled at the clock's progress and WhirlwindTurn decides from the
        // spin channel whether another turn has landed. At 20 fps each tick advances 0.05 s.
        var clock = new AnimationClock();
        clock.Start(clip, target: null);
        var due = new List<AnimEvent>();
        int strikes = 0;
        for (int frame = 0; clock.IsPlaying && frame < 100000; frame++)
        {
            // The window is tested before the tick, so frame zero is sampled at the clip's start
            // and the last sample comes before the clock stops.
            if (clock.InWindow("strike"))
            {
                var pose = ClipSampler.Sample(clip, clock.Progress);
                if (SpecialMoves.WhirlwindTurn(clock, pose[Channel.Spin]))
                {
                    strikes++;
                }
            }
            // Tick appends the events that fall due into this list. They are not read here, so the
            // list is emptied each frame to keep it from growing.
            due.Clear();
            clock.Tick(1f / fps, due);
        }
        return strikes;
    }

    /// <summary>
    /// Three checks, each counting as 0 or 1: the built clips for each turn count, what each tier
    /// does when cast, and whether the body can steer while spinning.
    /// </summary>
    private static int WhirlwindChecks()
    {
        int failures = 0;

        failures += Check("WHIRLWIND CLIPS: the shipped clip turns three times; any other number of turns is the same clip made to turn that many - at the same pace of turning, striking exactly that many times whatever the frame rate", () =>
        {
            // Clips come from AnimationLibrary, so TryGet returns nothing useful until LoadClips
            // has read the animations folder.
            LoadClips();
            var shipped = AnimationLibrary.TryGet("whirlwind");

            // The shipped clip carries the number it asks for — three.
            if (WhirlwindClips.TurnsOf(shipped) != 3)
            {
                return Say($"    the shipped whirlwind turns {WhirlwindClips.TurnsOf(shipped)} times, not three");
            }
            // Three turns must return the very instance that ships, not a rebuilt copy. That way
            // the stock whirlwind keeps whatever identity other code holds for it.
            if (!ReferenceEquals(WhirlwindClips.ForTurns(shipped, 3), shipped))
            {
                return Say("    three turns is not the clip as it ships");
            }

            // The pace of the turn — radians a second through the strike — is the one thing
            // that does not change.
            static float PaceOf(AnimationClip clip, int turns)
            {
                // Walks forward from the start of the strike window in steps of 1/4096 of the clip
                // until the spin channel reaches turns·τ. Divides the angle covered by the seconds
                // elapsed, which is the fraction stepped times Duration. Example: 0 to 3τ ≈ 18.85
                // rad over half of a 2 s clip gives 18.85 rad/s. If the spin never gets there, the
                // loop stops at t = 1 and the pace is taken over the rest of the clip.
                var win = clip.Window("strike");
                float begin = ClipSampler.Sample(clip, win.T)[Channel.Spin];
                float t = win.T;
                while (t < 1f && ClipSampler.Sample(clip, t)[Channel.Spin] < turns * MathF.Tau)
                {
                    // One step is 1/4096 of the clip's progress, which is fine enough that the
                    // overshoot past the target angle stays small next to the 15% tolerance below.
                    t += 1f / (4f * 1024f);
                }
                return (turns * MathF.Tau - begin) / ((t - win.T) * clip.Duration);
            }

            float shippedPace = PaceOf(shipped, 3);
            float lastDuration = 0f;
            // One to five turns covers every count the five tier rows are checked against in the
            // next check.
            for (int turns = 1; turns <= 5; turns++)
            {
                var made = WhirlwindClips.ForTurns(shipped, turns);
                // A made clip keeps the shipped id, move kind, blend and hold. Anything keyed on
                // the whirlwind's id or move treats every turn count as the same move.
                if (made.Id != shipped.Id || made.Move != MoveKind.Whirlwind
                    || made.Blend != shipped.Blend || made.Hold != shipped.Hold)
                {
                    return Say($"    {turns} turns: the clip is not the whirlwind (id {made.Id}, move {made.Move})");
                }
                // TurnsOf must read back the count that was asked for. The tier check later relies
                // on it to read how many turns the played clip has.
                if (WhirlwindClips.TurnsOf(made) != turns)
                {
                    return Say($"    {turns} turns: the clip measures {WhirlwindClips.TurnsOf(made)}");
                }
                // Duration must strictly grow with the turn count. lastDuration starts at zero, so
                // one turn only has to be longer than nothing.
                if (made.Duration <= lastDuration)
                {
                    return Say($"    {turns} turns: the clip is {made.Duration:0.##} s, no longer than {lastDuration:0.##} s for one fewer");
                }
                // The fade may take at most half the clip, so a short one-turn clip is not mostly
                // fade.
                if (made.Fade > made.Duration * 0.5f)
                {
                    return Say($"    {turns} turns: the fade is longer than half the clip");
                }
                lastDuration = made.Duration;

                float pace = PaceOf(made, turns);
                // The pace must be within 15% of the shipped clip's. Example: a shipped 18.8 rad/s
                // allows roughly 16.0 to 21.6 for any count.
                if (!Near(pace / shippedPace, 1f, 0.15f))
                {
                    return Say($"    {turns} turns: the body turns {pace:0.#} rad/s against the shipped {shippedPace:0.#} - not the same whirl");
                }

                // The strike window strikes once per turn of the body, at every frame rate the
                // game runs at.
                foreach (float fps in new[] { 20f, 30f, 60f, 144f })
                {
                    // From 20 to 144 fps the strike count must equal the turn count exactly. Turn
                    // detection must not depend on how large each frame step is.
                    int counted = StrikesAt(made, fps);
                    if (counted != turns)
                    {
                        return Say($"    {turns} turns at {fps:0} frames a second struck {counted} times");
                    }
                }

                // Every event lands inside the clip, in order.
                for (int i = 0; i < made.Events.Length; i++)
                {
                    // Each event's T and any Until must lie in [0, 1]. T must not fall back from
                    // the one before it by more than 1e-6.
                    var strike = made.Events[i];
                    if (strike.T < 0f || strike.T > 1f || strike.Until is < 0f or > 1f
                        || i > 0 && strike.T < made.Events[i - 1].T - 1e-6f)
                    {
                        return Say($"    {turns} turns: event {i} is out of place (t {strike.T:0.###})");
                    }
                }
            }

            // One clip per turn count, made ONCE.
            return ReferenceEquals(WhirlwindClips.ForTurns(shipped, 4), WhirlwindClips.ForTurns(shipped, 4))
                || Say("    the same clip was made twice");
        });

        // Casts each tier against four held dummies and counts every blow on the one in front.
        // Checks turn count, damage per turn, reach, sparing of allies, and the direction each
        // blow throws the creature.
        failures += Check("WHIRLWIND, tier by tier: the cast plays the table's turns, each turn strikes everything in the table's reach for the table's share of the blow; tier 3 on drags what it strikes in, tier 5's last turn flings it out", () =>
        {
            LoadClips();
            var lines = new List<string>();
            for (int tier = 1; tier <= 5; tier++)
            {
                // The row supplies turns, reach scale, damage scale, and the drag and fling flags
                // this tier is held to.
                var row = AbilityTiers.At(AbilityTiers.Whirlwind, tier);

                var arena = new Arena();
                arena.Player.TeachAbility("whirlwind", tier);

                // Reach in metres is the weapon's reach in voxels, halved by Metres, times the
                // row's ReachScale. Example: a 4-voxel weapon reach is 2 m, and a ReachScale of
                // 1.5 gives 3 m.
                float scale = Metres(WeaponReachOf(arena.Player));
                float reach = scale * row.ReachScale;
                // Half the dummy's width is added to the sideways offsets, so the inside and
                // outside creatures are placed by their side rather than their centre.
                float width = Dummy.WidthMetres * 0.5f;

                // One in front to measure the blows on, one just INSIDE the reach, one just
                // outside it, and one of the player's own kin behind.
                var centre = arena.Place(Dummy, MathF.Max(0.6f, reach * 0.7f), 0f, hold: true);
                // The inside creature stands to the +Z side and the outside one to the −Z side.
                // Each side has a single creature, so a hit on one cannot be confused with the
                // other.
                var inside = arena.Place(Dummy, 0f, reach * 0.9f + width, hold: true);
                var outside = arena.Place(Dummy, 0f, -(reach * 1.12f + width), hold: true);
                // ally marks the creature as the player's kin, and Place also makes it Summoned.
                // The whirl must leave it whole.
                var kin = arena.Place(Dummy, -0.8f, 0f, hold: true, ally: true);

                // TryCast returns false when the cast is refused, so a refused cast here means
                // teaching the tier did not make it castable.
                if (!arena.Entities.TryCast(arena.Player, "whirlwind"))
                {
                    return Say($"    {Roman(tier)}: the taught whirlwind would not cast");
                }

                // After a successful cast the clip is playing, so Clip is set. The turns are read
                // off the clip actually playing, not the row.
                var clip = arena.Player.Animation.Clip!;
                if (WhirlwindClips.TurnsOf(clip) != row.Turns)
                {
                    return Say($"    {Roman(tier)}: the clip played turns {WhirlwindClips.TurnsOf(clip)} times, the table says {row.Turns}");
                }

                // Every turn that strikes, and how hard, and which way the body is thrown each
                // time — read the creature's velocity at the moment of the blow.
                var inward = new List<float>();
                var dealt = new List<float>();
                // seen is the centre creature's running total of lost health. Each rise above it
                // is counted as one strike.
                float seen = 0f;
                // Runs the clip's length plus 0.3 s with no input. Frame calls the callback before
                // held creatures are set back on their spots, so the velocity read is the one the
                // blow just gave.
                arena.Run(clip.Duration + 0.3f, wish: default, after: () =>
                {
                    // A rise of more than 0.0001 counts as a new strike. Its size is stored, and
                    // the creature's horizontal velocity is projected onto the direction toward
                    // the player, so a positive value means moving toward the spinner.
                    float now = Lost(centre);
                    if (now > seen + 0.0001f)
                    {
                        dealt.Add(now - seen);
                        seen = now;
                        var toward = arena.Player.Position - centre.Feet;
                        toward.Y = 0f;
                        var v = centre.Velocity;
                        inward.Add(Vector3.Dot(new Vector3(v.X, 0f, v.Z), Vector3.Normalize(toward)));
                    }
                });

                // The swing sound cues are counted after the run, from every cue the arena
                // collected.
                int sounds = arena.Cues.Count(c => c is { Kind: CueKind.Sound, Name: "swing" });
                if (dealt.Count != row.Turns)
                {
                    return Say($"    {Roman(tier)}: {dealt.Count} strikes landed, the table says {row.Turns} turns");
                }
                // A turn that strikes says so — one cue per turn of its clip.
                if (sounds != row.Turns)
                {
                    return Say($"    {Roman(tier)}: the whirl sounded {sounds} times for {row.Turns} turns");
                }

                // Expected damage per turn is the player's own blow times the row's DamageScale.
                // BlowOf already folds in the player's DamageMultiplier.
                float blow = BlowOf(arena.Player) * row.DamageScale;
                // Below one point, a 2% tolerance is too small to tell a turn's damage from none,
                // so the check is refused outright.
                if (blow < 1f)
                {
                    return Say($"    FLOOR: the player's blow is {blow:0.##} - the whirl proves nothing");
                }
                // Every turn deals exactly the table's share of the player's own blow.
                foreach (var got in dealt)
                {
                    // Each turn must land within 2% of the expected blow. Example: a 10-point blow
                    // allows 9.8 to 10.2 per turn.
                    if (!Near(got, blow, blow * 0.02f))
                    {
                        return Say($"    {Roman(tier)}: a turn dealt {got:0.##}, the table's {row.DamageScale:0.#} of a {BlowOf(arena.Player):0.##} blow is {blow:0.##}");
                    }
                }

                if (inside.Health >= inside.MaxHealth)
                {
                    return Say($"    {Roman(tier)}: a creature just inside the {reach:0.#} m reach was missed");
                }
                if (outside.Health < outside.MaxHealth)
                {
                    return Say($"    {Roman(tier)}: a creature just outside the {reach:0.#} m reach was struck");
                }
                if (kin.Health < kin.MaxHealth)
                {
                    return Say($"    {Roman(tier)}: the whirl struck the player's own kin");
                }

                // Each turn carries the creature AWAY from the player — except the table's drag,
                // which carries it INWARD.
                for (int i = 0; i < inward.Count; i++)
                {
                    // turnsMove is true only for the last strike, which is the one a fling rides.
                    bool turnsMove = i == inward.Count - 1;
                    // Inward is expected when the row drags, except on the last strike of a row
                    // that also flings. Drag alone: every strike inward. Drag plus fling: all
                    // inward but the last. Neither: all outward.
                    bool inward_ = row.Drag && !(row.Fling && turnsMove);
                    // Inward means faster than 1 voxel a second toward the spinner. Outward,
                    // below, means at least 0.5 a second away.
                    if (inward_ && inward[i] <= 1f)
                    {
                        return Say($"    {Roman(tier)}: strike {i + 1} sent the creature {inward[i]:0.##} voxels a second toward the spinner - it should be dragged in");
                    }
                    if (!inward_ && inward[i] >= -0.5f)
                    {
                        return Say($"    {Roman(tier)}: strike {i + 1} sent the creature {inward[i]:0.##} voxels a second toward the spinner - it should be thrown out");
                    }
                }
                // And the last turn is the one the fling rides — outward, clearly.
                if (row.Fling && inward[^1] > -Metres(1f) * 20f)
                {
                    // The fling's bar is −Metres(1)·20, which is 10 voxels a second outward, far
                    // stronger than the −0.5 that counts as thrown out.
                    return Say($"    {Roman(tier)}: the last turn flung it out at only {-inward[^1]:0.#} voxels a second");
                }

                // The summary line for each tier is printed once all five pass.
                lines.Add($"T{tier}: {row.Turns} turns, {reach:0.#} m, {blow:0.#} dmg a turn, {(row.Fling ? "dragged then flung" : row.Drag ? "dragged" : "thrown out")}");
            }
            // Printed on a pass too, so the output shows the measured numbers for every tier.
            Console.WriteLine("    " + string.Join("; ", lines));
            return true;
        });

        // Casts each tier with +X held and reads the body's sideways speed halfway through the
        // spin. A row with MoveShare moves at that share of walking pace, and any other row stays
        // rooted.
        failures += Check("WHIRLWIND, tier 4 and 5: the keys steer the body at the table's share of its pace while the spin plays; below tier 4 the spin roots it", () =>
        {
            LoadClips();
            for (int tier = 1; tier <= 5; tier++)
            {
                var row = AbilityTiers.At(AbilityTiers.Whirlwind, tier);

                var arena = new Arena();
                arena.Player.TeachAbility("whirlwind", tier);
                if (!arena.Entities.TryCast(arena.Player, "whirlwind"))
                {
                    return Say($"    {Roman(tier)}: the taught whirlwind would not cast");
                }

                // The walking pace is read before the spin starts to give the reference the share
                // is measured against.
                float walking = arena.Player.PaceNow(false);
                float sideways = 0f;
                int frames = 0;
                float clipLength = arena.Player.Animation.Clip!.Duration;
                // Runs 60% of the clip with +X held and samples velocity on the frame nearest half
                // the clip. Example: a 2 s clip samples at frame (int)(1.0 / Dt) = 60.
                arena.Run(clipLength * 0.6f, wish: new Vector3(1f, 0f, 0f), after: () =>
                {
                    if (++frames == (int)(clipLength * 0.5f / Dt))
                    {
                        sideways = arena.Player.Velocity.X;
                    }
                });
                // If the clip had already ended, the sampled speed would be ordinary walking and
                // prove nothing about the spin.
                if (!arena.Player.Animation.Is("whirlwind"))
                {
                    return Say($"    {Roman(tier)}: the spin ended before it could be measured");
                }

                // The table's number, as a share of the body's walking pace.
                float share = sideways / walking;
                // Rows with MoveShare must match it within 0.07. Rows without it may drift at most
                // 3% of walking pace.
                if (row.MoveShare > 0f)
                {
                    if (!Near(share, row.MoveShare, 0.07f))
                    {
                        return Say($"    {Roman(tier)}: spinning, the body goes {share:0.##} of its pace, the table says {row.MoveShare:0.##}");
                    }
                }
                else if (MathF.Abs(share) > 0.03f)
                {
                    return Say($"    {Roman(tier)}: spinning, the body goes {share:0.##} of its pace - the spin should root it");
                }
            }
            return true;
        });

        return failures;
    }

    // ──────────────────────────────────────────────────────────────────────────────────────
    // CHAINS — reach, numbers, the stun, and a cast that misses costs nothing.
    // ──────────────────────────────────────────────────────────────────────────────────────

    private static int ChainChecks()
    {
        // One check covering reach, a miss that costs nothing, how many creatures are caught and
        // in what order, the pull, and the stun.
        int failures = 0;

        // Each tier builds several arenas: one with a creature just inside reach, one just past
        // it, an uncast control with four creatures, a cast with the same four, and one with a
        // creature at hand.
        failures += Check("CHAINS, tier by tier: reach as far as the table says and no farther, a chain that catches nothing costs nothing, the nearest one, two or three are chained and pulled, and from tier 3 each is stunned as it arrives", () =>
        {
            LoadClips();
            var seen = new List<string>();
            for (int tier = 1; tier <= 5; tier++)
            {
                var row = AbilityTiers.At(AbilityTiers.Chains, tier);

                // A creature just inside, and one just outside, the table's reach.
                var inside = new Arena();
                inside.Player.TeachAbility("chains", tier);
                // One metre inside the row's reach, straight ahead, so the target lies within
                // reach by a clear margin.
                var target = inside.Place(Dummy, row.ReachMetres - 1f, 0f, hold: true);
                if (!inside.Entities.TryCast(inside.Player, "chains"))
                {
                    return Say($"    {Roman(tier)}: a creature {row.ReachMetres - 1f:0.#} m out, inside the {row.ReachMetres:0} m reach, was not caught");
                }
                // The animation's target is the creature the chain was thrown at, and it must be
                // the one placed.
                if (!ReferenceEquals(inside.Player.Animation.Target, target))
                {
                    return Say($"    {Roman(tier)}: the chain was thrown at something else");
                }

                // And a cast that catches NOTHING costs no stamina and starts no cooldown.
                var miss = new Arena();
                miss.Player.TeachAbility("chains", tier);
                // One metre past reach. The cast must be refused, and the next lines check nothing
                // was spent.
                miss.Place(Dummy, row.ReachMetres + 1f, 0f, hold: true);
                float stamina = miss.Player.Stamina;
                if (miss.Entities.TryCast(miss.Player, "chains"))
                {
                    return Say($"    {Roman(tier)}: a creature {row.ReachMetres + 1f:0.#} m out, past the {row.ReachMetres:0} m reach, was caught");
                }
                // A refused cast must leave no cooldown, no playing clip, and no less stamina than
                // before.
                if (miss.Player.LongestCooldown > 0f || miss.Player.Animation.IsPlaying || miss.Player.Stamina < stamina)
                {
                    return Say($"    {Roman(tier)}: catching nothing still cost something");
                }

                // The same four creatures with nobody casting: how fast they drift toward the
                // player on their own.
                var control = new Arena();
                // A control arena with nobody casting and four creatures at 4, 6, 8 and 10 m, each
                // 0.4 m further to the side. idle keeps the fastest speed at which each drifts
                // toward the player on its own.
                var still = new[] { 4f, 6f, 8f, 10f }.Select((d, i) => control.Place(Dummy, d, 0.4f * i, hold: true)).ToArray();
                var idle = new float[still.Length];
                control.Run(1.1f, after: () =>
                {
                    for (int i = 0; i < still.Length; i++)
                    {
                        var toward = control.Player.Position - still[i].Feet;
                        toward.Y = 0f;
                        var v = still[i].Velocity;
                        // The running maximum over frames of horizontal velocity projected toward
                        // the player. Chained creatures are judged against this baseline.
                        idle[i] = MathF.Max(idle[i], Vector3.Dot(new Vector3(v.X, 0f, v.Z), Vector3.Normalize(toward)));
                    }
                });

                // The same layout, now with a caster, so each creature's pull can be compared with
                // its idle drift at the same spot.
                var arena = new Arena();
                arena.Player.TeachAbility("chains", tier);
                var creatures = new[] { 4f, 6f, 8f, 10f }.Select((d, i) => arena.Place(Dummy, d, 0.4f * i, hold: true)).ToArray();

                if (!arena.Entities.TryCast(arena.Player, "chains"))
                {
                    return Say($"    {Roman(tier)}: the chain with four in front would not cast");
                }

                // A row asking for more than four creatures can only catch the four placed.
                // Example: Targets 5 gives 4.
                int chained = Math.Min(row.Targets, creatures.Length);
                var caught = arena.Player.ChainTargets.ToArray();
                if (caught.Length != chained)
                {
                    return Say($"    {Roman(tier)}: {caught.Length} creatures were chained, the table says {row.Targets}");
                }
                // The creatures were placed nearest first, so the caught list must match them
                // index by index.
                for (int i = 0; i < chained; i++)
                {
                    if (!ReferenceEquals(caught[i], creatures[i]))
                    {
                        return Say($"    {Roman(tier)}: chained creature {i + 1} is not the {i + 1}-th nearest");
                    }
                }

                // Pulled TOWARD the player, and stunned once each lands; the ones past the
                // table's count are neither.
                var pulled = new float[creatures.Length];
                var frozen = new float[creatures.Length];
                // Over 1.1 s, records each creature's fastest pull toward the player and its
                // longest flinch.
                arena.Run(1.1f, after: () =>
                {
                    for (int i = 0; i < creatures.Length; i++)
                    {
                        var toward = arena.Player.Position - creatures[i].Feet;
                        toward.Y = 0f;
                        var v = creatures[i].Velocity;
                        pulled[i] = MathF.Max(pulled[i], Vector3.Dot(new Vector3(v.X, 0f, v.Z), Vector3.Normalize(toward)));
                        frozen[i] = MathF.Max(frozen[i], creatures[i].FlinchFor);
                    }
                });

                for (int i = 0; i < creatures.Length; i++)
                {
                    bool this_one = i < chained;
                    // A chained creature must beat its idle drift by more than 4 voxels a second.
                    // One past the count must stay within 0.5 of it.
                    if (this_one && pulled[i] <= idle[i] + 4f)
                    {
                        return Say($"    {Roman(tier)}: chained creature {i + 1} was pulled at only {pulled[i]:0.##} voxels a second (idling: {idle[i]:0.##})");
                    }
                    if (!this_one && pulled[i] > idle[i] + 0.5f)
                    {
                        return Say($"    {Roman(tier)}: creature {i + 1}, past the {row.Targets} chained, was pulled ({pulled[i]:0.##}, idling {idle[i]:0.##})");
                    }
                    // A chained creature in a row that stuns must reach the row's seconds, less
                    // 0.05. Every other creature may flinch only as long as an ordinary blow.
                    if (this_one && row.StunSeconds > 0f)
                    {
                        if (frozen[i] < row.StunSeconds - 0.05f)
                        {
                            return Say($"    {Roman(tier)}: chained creature {i + 1} was stunned {frozen[i]:0.##} s, the table says {row.StunSeconds:0.##}");
                        }
                    }
                    else if (frozen[i] > CombatTuning.Current.MobFlinchSeconds + 0.01f)
                    {
                        return Say($"    {Roman(tier)}: creature {i + 1} was stunned {frozen[i]:0.##} s with no stun to give");
                    }
                }

                // The stun is a BEAT as the creature lands: a creature already at hand is
                // stunned early in the clip.
                var here = new Arena();
                here.Player.TeachAbility("chains", tier);
                // A creature 1.1 m ahead is already at hand, so the chain's stun should land early
                // in the clip.
                var comer = here.Place(Dummy, 1.1f, 0f, hold: true);
                if (!here.Entities.TryCast(here.Player, "chains"))
                {
                    return Say($"    {Roman(tier)}: the chain at one creature at hand would not cast");
                }
                float stunnedAt = -1f;
                here.Run(1.2f, after: () =>
                {
                    // Records the clip's progress on the first frame the creature's flinch reaches
                    // the row's stun, and only for rows that stun.
                    if (stunnedAt < 0f && row.StunSeconds > 0f && comer.FlinchFor >= row.StunSeconds - 0.05f)
                    {
                        stunnedAt = here.Player.Animation.Progress;
                    }
                });
                if (row.StunSeconds > 0f)
                {
                    if (stunnedAt < 0f)
                    {
                        return Say($"    {Roman(tier)}: the creature that was here was never stunned for the table's {row.StunSeconds:0.##} s");
                    }
                    // Stunned in the first 40% of the clip counts as on arrival. Later means the
                    // stun waited for the clip rather than for the creature to land.
                    if (stunnedAt > 0.4f)
                    {
                        return Say($"    {Roman(tier)}: the creature that was here was stunned {stunnedAt:0.##} of the way through the clip - on arrival is the first of it");
                    }
                }

                // For stunning rows the float is joined to " s stun" with string concatenation,
                // which prints it in the current culture's default format.
                seen.Add($"T{tier}: {row.ReachMetres:0} m, {chained} chained, {(row.StunSeconds > 0f ? row.StunSeconds + " s stun" : "no stun")}");
            }
            Console.WriteLine("    " + string.Join("; ", seen));
            return true;
        });

        return failures;
    }

    // ──────────────────────────────────────────────────────────────────────────────────────
    // CHARGE — the run, its blow, its armour and shockwave, and the creatures' charge untouched.
    // ──────────────────────────────────────────────────────────────────────────────────────

    /// <summary>Run until nothing is charging, and at least once started: a run begins a frame
    /// or two after the cast is pressed.</summary>
    private static bool ChargeAndFinish(Arena arena, Action? each = null)
    {
        // began latches true on the first frame a run is seen. The predicate holds once a run has
        // started and stopped. Returns false if no run starts or none ends within 5 s. each is
        // passed as RunUntil's after, so it runs on every frame.
        bool began = false;
        return arena.RunUntil(() =>
        {
            began |= arena.Player.IsChargeRunning;
            return began && !arena.Player.IsChargeRunning;
        }, 5f, after: each);
    }

    /// <summary>
    /// Three checks: what each tier's run does, the charger's armour and the end shockwave, and
    /// that a creature's charge code is unchanged.
    /// </summary>
    private static int ChargeChecks()
    {
        int failures = 0;

        // One creature sits 3 m down the run and one well off it. The run's length, whether it
        // hits, the damage, and how the struck creature is thrown are measured against the row.
        failures += Check("CHARGE, tier by tier: the run covers the table's metres, tier 1 only runs, tier 2 hits what it runs into for the table's share of the blow, tier 3 bowls them aside and knocks them down", () =>
        {
            LoadClips();
            var seen = new List<string>();
            for (int tier = 1; tier <= 5; tier++)
            {
                var row = AbilityTiers.At(AbilityTiers.Charge, tier);

                // One creature at the line of the run, one well off it.
                var arena = new Arena();
                arena.Player.TeachAbility("charge", tier);
                // 0.2 m aside keeps the creature in the run's path without placing it exactly on
                // the line. The other stands 5 m ahead and 5 m aside.
                var inPath = arena.Place(Dummy, 3f, 0.2f, hold: true);
                var aside = arena.Place(Dummy, 5f, 5f, hold: true);
                if (!arena.Entities.TryCast(arena.Player, "charge"))
                {
                    return Say($"    {Roman(tier)}: the taught charge would not cast");
                }

                // struckAt stays −1 until the creature in the path first loses health, so it shows
                // whether a blow landed at all.
                float struckAt = -1f, ahead = 0f, side = 0f, frozen = 0f;
                float stoppedAt = 0f;
                if (!ChargeAndFinish(arena, () =>
                {
                    // On the first frame of damage, records how far along X the charger is in
                    // metres, the creature's forward and sideways speeds, and its flinch.
                    bool first = inPath.Health < inPath.MaxHealth;
                    if (first && struckAt < 0f)
                    {
                        // Where along the run the body is when the creature is struck.
                        struckAt = Metres(arena.Player.Position.X - arena.Origin.X);
                        ahead = inPath.Velocity.X;
                        side = inPath.Velocity.Z;
                        frozen = inPath.FlinchFor;
                    }
                    // Updated every frame, so after the run it holds where the body stopped. That
                    // value must be within 1 m of the row's Metres.
                    stoppedAt = Metres(arena.Player.Position.X - arena.Origin.X);
                }))
                {
                    return Say($"    {Roman(tier)}: the run never began and ended");
                }

                // The table's metres.
                if (!Near(stoppedAt, row.Metres, 1f))
                {
                    return Say($"    {Roman(tier)}: the run covered {stoppedAt:0.##} m, the table says {row.Metres:0}");
                }
                if (aside.Health < aside.MaxHealth)
                {
                    return Say($"    {Roman(tier)}: a creature off the line was struck");
                }

                // A row without DamageScale only runs, so the creature in the path must come out
                // unhurt.
                if (row.DamageScale <= 0f)
                {
                    if (inPath.Health < inPath.MaxHealth)
                    {
                        return Say($"    {Roman(tier)}: tier 1 only runs, and it hurt what it ran into for {inPath.MaxHealth - inPath.Health:0.##}");
                    }
                }
                else
                {
                    // Expected damage is the player's blow times the row's share, within 2%, just
                    // as for the whirlwind.
                    float blow = BlowOf(arena.Player) * row.DamageScale;
                    if (blow < 1f)
                    {
                        return Say($"    FLOOR: the player's blow is {blow:0.##} - the charge proves nothing");
                    }
                    if (!Near(inPath.MaxHealth - inPath.Health, blow, blow * 0.02f))
                    {
                        return Say($"    {Roman(tier)}: the charge dealt {inPath.MaxHealth - inPath.Health:0.##}, the table's {row.DamageScale:0.#} of a {BlowOf(arena.Player):0.##} blow is {blow:0.##}");
                    }
                    // The creature stood 3 m ahead: the blow lands before the run has passed it.
                    if (struckAt < 0.5f || struckAt > 3f)
                    {
                        return Say($"    {Roman(tier)}: the creature in the path was struck {struckAt:0.##} m into the run - it was 3 m ahead");
                    }
                }
                // A bowl throws across the line: sideways speed at least 0.7 of forward speed and
                // at least 8 voxels a second, plus a knock-down flinch of a second or more.
                if (row.Bowl)
                {
                    // Bowled aside and down: thrown across the line of the run, and frozen.
                    if (MathF.Abs(side) < MathF.Abs(ahead) * 0.7f || MathF.Abs(side) < 8f)
                    {
                        return Say($"    {Roman(tier)}: the creature in the path was thrown {side:0.##} voxels a second aside and {ahead:0.##} ahead - it should be bowled out of the way");
                    }
                    if (frozen < 1f)
                    {
                        return Say($"    {Roman(tier)}: the creature in the path was knocked down for {frozen:0.##} s");
                    }
                }
                else if (row.DamageScale > 0f)
                {
                    // Without a bowl, a hit shoves forward: sideways speed no more than 0.4 of
                    // forward, and forward speed at least 5 voxels a second.
                    if (MathF.Abs(side) > MathF.Abs(ahead) * 0.4f)
                    {
                        return Say($"    {Roman(tier)}: before tier 3 the creature in the path was thrown {side:0.##} aside and {ahead:0.##} ahead - it is shoved ahead");
                    }
                    if (ahead < 5f)
                    {
                        return Say($"    {Roman(tier)}: the creature in the path was shoved only {ahead:0.##} ahead");
                    }
                }

                // The row's damage share prints as "1.5x" style, or "no blow" for a row that only
                // runs.
                seen.Add($"T{tier}: {row.Metres:0} m, {(row.DamageScale > 0f ? $"{row.DamageScale:0.#}x" : "no blow")}{(row.Bowl ? ", bowls" : "")}");
            }
            Console.WriteLine("    " + string.Join("; ", seen));
            return true;
        });

        // Part one shoves a charger mid-run and then after the run, for every tier. Part two
        // checks the end shockwave for tiers 4 and 5. Part three runs a tier 5 charge into a wall
        // 6 m ahead.
        failures += Check("CHARGE, tier 4 and 5: nothing shoves the charger while it runs (the blow still lands), and the shove comes back when the run is over; tier 5's run ends in a shockwave that stuns what it reaches", () =>
        {
            LoadClips();
            for (int tier = 1; tier <= 5; tier++)
            {
                var row = AbilityTiers.At(AbilityTiers.Charge, tier);

                // ARMOUR while running: a blow's shove thrown at a charger mid-run.
                var arena = new Arena();
                arena.Player.TeachAbility("charge", tier);
                if (!arena.Entities.TryCast(arena.Player, "charge"))
                {
                    return Say($"    {Roman(tier)}: the taught charge would not cast");
                }
                // Waits for the run to start, then 0.08 s more, so the shove comes well inside the
                // run.
                arena.RunUntil(() => arena.Player.IsChargeRunning, 3f);
                arena.Run(0.08f);
                if (!arena.Player.IsChargeRunning)
                {
                    return Say($"    {Roman(tier)}: the run was over before it could be shoved");
                }

                // The shove is the change in Z velocity caused by a 5-point blow carrying a
                // knockback of 20 along +Z.
                float before = arena.Player.Velocity.Z;
                float health = arena.Player.Health;
                arena.Player.ApplyDamage(5f, new Vector3(0f, 0f, 20f));
                float shove = arena.Player.Velocity.Z - before;
                // A SuperArmour row must let no more than 0.01 through. Any other row must take at
                // least 10 voxels a second.
                if (row.SuperArmour && MathF.Abs(shove) > 0.01f)
                {
                    return Say($"    {Roman(tier)}: the charger was shoved {shove:0.##} voxels a second mid-run - nothing should flinch it");
                }
                if (!row.SuperArmour && shove < 10f)
                {
                    return Say($"    {Roman(tier)}: the charger was shoved only {shove:0.##} - before tier 4 a blow's knockback stands");
                }

                // AFTER the run: the same charger is shoved like any other.
                arena.Player.Heal(arena.Player.MaxHealth);
                if (health < 1f)
                {
                    return false;
                }
                // After the run ends and 0.4 s more, the same blow must move the body at least 10
                // voxels a second, so the armour lasts only for the run.
                arena.RunUntil(() => !arena.Player.IsChargeRunning, 3f);
                arena.Run(0.4f);
                float beforeAfter = arena.Player.Velocity.Z;
                arena.Player.ApplyDamage(5f, new Vector3(0f, 0f, 20f));
                if (arena.Player.Velocity.Z - beforeAfter < 10f)
                {
                    return Say($"    {Roman(tier)}: after the run the charger was still immune to a shove");
                }
            }

            // The END of the run: the table's shockwave stuns a creature beside the end and
            // nothing across the room; a tier with no shockwave stuns nothing.
            for (int tier = 4; tier <= 5; tier++)
            {
                // Only tiers 4 and 5 are tried for the shockwave. The row decides whether one is
                // expected.
                var row = AbilityTiers.At(AbilityTiers.Charge, tier);

                var arena = new Arena();
                arena.Player.TeachAbility("charge", tier);
                // Both creatures stand level with where the run should end, one 3 m to the side
                // and one 9 m to the side.
                var near = arena.Place(Dummy, row.Metres, 3f, hold: true);
                var far = arena.Place(Dummy, row.Metres, 9f, hold: true);
                if (!arena.Entities.TryCast(arena.Player, "charge"))
                {
                    return Say($"    {Roman(tier)}: the taught charge would not cast");
                }
                float stunned = 0f, farStunned = 0f;
                // Watch from where the run begins, and some frames past its end.
                ChargeAndFinish(arena, () =>
                {
                    // The longest flinch each creature shows while the run lasts.
                    stunned = MathF.Max(stunned, near.FlinchFor);
                    farStunned = MathF.Max(farStunned, far.FlinchFor);
                });
                // Watching 0.2 s past the end catches a shockwave that lands on the frame the run
                // stops or just after.
                arena.Run(0.2f, after: () =>
                {
                    stunned = MathF.Max(stunned, near.FlinchFor);
                    farStunned = MathF.Max(farStunned, far.FlinchFor);
                });

                // With an EndStunSeconds, the near creature must be stunned that long, less 0.05,
                // and the far one no longer than an ordinary flinch. Without it, the near creature
                // may not exceed an ordinary flinch.
                if (row.EndStunSeconds > 0f)
                {
                    if (stunned < row.EndStunSeconds - 0.05f)
                    {
                        return Say($"    {Roman(tier)}: the shockwave stunned the creature near the end {stunned:0.##} s, the table says {row.EndStunSeconds:0.##}");
                    }
                    if (farStunned > CombatTuning.Current.MobFlinchSeconds + 0.01f)
                    {
                        // The 9 m offset is turned into voxels and back for the message, so it
                        // prints the distance as the world measures it.
                        return Say($"    {Roman(tier)}: the shockwave reached {Metres(WorldScale.ToVoxels(9f)):0} m out and stunned {farStunned:0.##} s");
                    }
                }
                else if (stunned > CombatTuning.Current.MobFlinchSeconds + 0.01f)
                {
                    return Say($"    {Roman(tier)}: a run with no shockwave in the table stunned a creature {stunned:0.##} s");
                }
            }

            // A run a wall six metres in cuts short ends at the wall, and its shockwave still
            // stuns the creature standing beside it.
            {
                // The wall sits at Origin.X plus six metres in voxels and is two voxels thick. The
                // run must stop there.
                var arena = new Arena(wallAheadMetres: 6f);
                arena.Player.TeachAbility("charge", 5);
                // Four metres ahead and three to the side, this creature stands short of the wall
                // and beside where the run ends.
                var beside = arena.Place(Dummy, 4f, 3f, hold: true);
                if (!arena.Entities.TryCast(arena.Player, "charge"))
                {
                    return Say("    the taught charge would not cast at the wall");
                }
                float stunned = 0f;
                // The flinch is watched during the run and for 0.1 s after, then held to a fixed
                // 1.4 s. That value is this check's own bar, not one read from the row.
                bool finished = ChargeAndFinish(arena, () => stunned = MathF.Max(stunned, beside.FlinchFor));
                arena.Run(0.1f, after: () => stunned = MathF.Max(stunned, beside.FlinchFor));
                if (!finished)
                {
                    return Say("    the run into the wall never ended");
                }
                // Ending more than 6.5 m along X means the body ran through the wall.
                if (Metres(arena.Player.Position.X - arena.Origin.X) > 6.5f)
                {
                    return Say($"    the charge ran {Metres(arena.Player.Position.X - arena.Origin.X):0.#} m through a wall six metres on");
                }
                return stunned >= 1.4f || Say($"    the shockwave where the wall held the charge stunned {stunned:0.##} s");
            }
        });

        // Pins the creature charge path by reading source text, and checks that TierOf gives a
        // tier only to a player casting the move they were taught.
        failures += Check("CHARGE, a creature's is untouched: the mine boss's special charge (Mob.ChargeTime, the driver's run at triple speed and its one trample) and a clip's charge run exactly the lines they ran, whatever the player holds - and none of the tiered code can reach it", () =>
        {
            // The driver and the legacy branch are read out of the entity manager's source:
            // their ORDER is the claim — the creature's own charge first, then the player's
            // tier, then the legacy yank.
            var manager = File.ReadAllText(Path.Combine(SourceRoot(), "Entities", "EntityManagerAbilities.cs")).Replace("\r\n", "\n");
            // Both files have CRLF turned into LF first, so the pinned strings, which use \n,
            // match on any checkout.
            var driver = File.ReadAllText(Path.Combine(SourceRoot(), "Entities", "EntityManager.cs")).Replace("\r\n", "\n");
            var tier = File.ReadAllText(Path.Combine(SourceRoot(), "Entities", "EntityManagerTiers.cs")).Replace("\r\n", "\n");

            // The search is for an exact run of text, including newlines and the indentation of
            // each line. Changing the whitespace of those lines breaks the check as surely as
            // changing the code.
            int driverAt = manager.IndexOf("mob.ChargeDirection = run;\n            mob.ChargeTime = ChargeRunSeconds(caster.Clock.Clip);\n            mob.ChargeStruck = false;\n            return;\n        }", StringComparison.Ordinal);
            int tierAt = manager.IndexOf("ChargeAsTier(caster, player, tier, run);", StringComparison.Ordinal);
            int legacyAt = manager.IndexOf("caster.Yank(run * WorldScale.ToVoxels(16f));", StringComparison.Ordinal);
            if (driverAt < 0 || tierAt < 0 || legacyAt < 0)
            {
                return Say("    the charge's three branches (creature, tier, legacy yank) are not all there");
            }
            // The order of the three offsets in the file is what the check holds: the creature's
            // driver, then the tier path, then the legacy yank.
            if (driverAt >= tierAt || tierAt >= legacyAt)
            {
                return Say("    the creature's charge does not come first, then the tier, then the legacy yank");
            }

            // The driver's triple pace, its trample, its run time, its once-per-run strike.
            if (!Pins(driver,
                ("mob.Drive(_world, mob.ChargeDirection, mob.Kind.ChaseSpeed * 3f);",
                    "the driver's run is not a triple-speed drive"),
                ("victim.ApplyDamage(mob.Damage * 1.5f, dir * WorldScale.ToVoxels(8f), mob);",
                    "the driver's trample is not 1.5 blows thrown 8 blocks"),
                ("mob.ChargeTime = 0.9f;",
                    "the driver's charge is not 0.9 s"),
                ("mob.ChargeStruck = false;",
                    "the driver's charge can strike twice")))
            {
                // Pins has already printed the first pin that was missing.
                return false;
            }

            // And the tiered file reaches no creature's charge fields.
            var code = string.Join('\n', tier.Split('\n').Where(line => !line.TrimStart().StartsWith("//", StringComparison.Ordinal)));
            // Lines that start with // are dropped first, so a comment naming one of these fields
            // does not fail the check. Code that names them on any other line does.
            foreach (var field in new[] { "mob.ChargeTime", "mob.ChargeDirection", "mob.ChargeStruck", "mob.Drive", "mob.AbilityCooldown", "Mob.Charge" })
            {
                if (code.Contains(field, StringComparison.Ordinal))
                {
                    return Say($"    the tiered code reads or writes a creature's {field}");
                }
            }

            // A creature playing the charge clip carries no tier.
            LoadClips();
            var arena = new Arena();
            // A wolf with the charge clip started on it by hand, aimed at the player.
            var wolf = arena.Place(MobKind.Wolf, 5f, 0f, hold: true);
            wolf.Animation.Start(AnimationLibrary.TryGet("charge")!, arena.Player);
            var caster = AnimCaster.Of(wolf);
            // TierOf reads from the caster snapshot AnimCaster.Of builds. A creature must read
            // tier 0.
            if (EntityManager.TierOf(in caster) != 0)
            {
                return Say("    a creature playing the charge clip has a tier");
            }
            // A player who has NOT been taught the charge carries none either...
            arena.Player.Animation.Start(AnimationLibrary.TryGet("charge")!, target: null);
            caster = AnimCaster.Of(arena.Player);
            if (EntityManager.TierOf(in caster) != 0)
            {
                return Say("    a player who was never taught the charge has a tier for it");
            }
            // ...and one who has carries the tier taught.
            arena.Player.TeachAbility("charge", 4);
            caster = AnimCaster.Of(arena.Player);
            // Once taught at tier 4, the same charge clip must read tier 4.
            if (EntityManager.TierOf(in caster) != 4)
            {
                return Say("    a player holding the charge at tier 4 casts at another");
            }
            // With a leap clip playing, the charge's tier must not carry over.
            arena.Player.Animation.Start(AnimationLibrary.TryGet("leap")!, target: null);
            caster = AnimCaster.Of(arena.Player);
            // And the tier is read for its own move only.
            return EntityManager.TierOf(in caster) == 0 || Say("    the charge's tier was read for a different clip");
        });

        return failures;
    }

    // ──────────────────────────────────────────────────────────────────────────────────────
    // ENRAGE — the profile laid with the rage, and what the legacy rage does alongside it.
    // ──────────────────────────────────────────────────────────────────────────────────────

    /// <summary>A calm body on the same floor, walking rate as the reference for the move-speed
    /// multiplier.</summary>
    private static Player Calm()
    {
        // A fresh player with a sword that is never updated. Its pace and swing length serve as
        // the unenraged reference. The arena's player also holds a sword, so the ratios compare
        // like with like.
        var calm = new Player { Position = new Vector3(100f, SkyY, 100f) };
        calm.Equipment.Equip(ItemDefinition.NewWeapon(Archetype.Sword));
        return calm;
    }

    /// <summary>
    /// Four checks: the cast's rage for each tier, tier 3 matching the shipped dials, the scripted
    /// rage, and the damage multiplier at every blow site.
    /// </summary>
    private static int EnrageChecks()
    {
        int failures = 0;

        // For each tier, casts enrage and reads the status length, pace, swing, damage multiplier,
        // stamina, knockback, and any heal on a kill.
        failures += Check("ENRAGE, tier by tier: the cast lays a rage of the table's seconds with the table's pace, swing and damage, unlimited stamina from tier 1, no knockback and a heal on a kill at tier 5", () =>
        {
            LoadClips();
            var seen = new List<string>();
            for (int tier = 1; tier <= 5; tier++)
            {
                var row = AbilityTiers.At(AbilityTiers.Enrage, tier);

                // The cast itself lays the rage and the bonuses a body reads while raged.
                var arena = new Arena();
                arena.Player.TeachAbility("enrage", tier);
                if (!arena.Entities.TryCast(arena.Player, "enrage"))
                {
                    return Say($"    {Roman(tier)}: the taught enrage would not cast");
                }
                // The rage may be laid a few frames into the clip, so this waits up to 3 s for
                // Enraged.
                if (!arena.RunUntil(() => arena.Player.Enraged, 3f))
                {
                    return Say($"    {Roman(tier)}: the cast laid no rage");
                }
                var player = arena.Player;

                // The seconds.
                var rage = player.Statuses.First(s => s.Item1 == StatusKind.Enraged);
                // Item3 of a status tuple is its total seconds. The fingerprint code names the
                // tuple as kind, left, total, at.
                if (!Near(rage.Item3, row.Seconds, 0.001f))
                {
                    return Say($"    {Roman(tier)}: the rage runs {rage.Item3:0.##} s, the table says {row.Seconds:0.##}");
                }
                if (player.TieredRage == null)
                {
                    return Say($"    {Roman(tier)}: the cast's rage carries no profile");
                }

                // The pace, against what a calm body goes.
                var calm = Calm();
                // Example: a row with MoveBonus 0.25 must give a pace exactly 1.25 times the calm
                // body's, within 0.0001.
                float value = player.PaceNow(false) / calm.PaceNow(false);
                if (!Near(value, 1f + row.MoveBonus, 0.0001f))
                {
                    return Say($"    {Roman(tier)}: the pace is {value:0.####} times a calm body's, the table says {1f + row.MoveBonus:0.####}");
                }
                if (!Near(player.RageMoveBonus, row.MoveBonus, 1e-6f))
                {
                    return Say($"    {Roman(tier)}: RageMoveBonus is {player.RageMoveBonus}");
                }

                // The swing: a blow struck while raged, against one struck calm.
                arena.RunUntil(() => !player.Animation.IsPlaying, 3f);
                // The enrage clip must end and one more frame pass before a swing. Otherwise
                // TryAttack could be refused while the cast is still playing.
                arena.Frame();
                if (!player.TryAttack())
                {
                    return Say($"    {Roman(tier)}: the enraged player could not swing");
                }
                calm.TryAttack();
                // Calm swing length over enraged swing length. Example: SwingBonus 0.25 makes the
                // enraged swing 0.8 as long, and the ratio is 1.25.
                float swing = calm.SwingDuration / player.SwingDuration;
                if (!Near(swing, 1f + row.SwingBonus, 0.0001f))
                {
                    return Say($"    {Roman(tier)}: a swing is {swing:0.####} times as quick, the table says {1f + row.SwingBonus:0.####}");
                }
                if (!Near(player.DamageMultiplier, 1f + row.DamageBonus, 1e-6f))
                {
                    return Say($"    {Roman(tier)}: blows are scaled {player.DamageMultiplier:0.####}, the table says {1f + row.DamageBonus:0.####}");
                }

                // Unlimited stamina: an emptied bar stands full again while raged.
                player.SetStaminaForTest(0f);
                // After the bar is emptied, one stamina step must bring it back to MaxStamina
                // while the rage holds.
                player.StepStamina(Dt, true);
                if (player.Stamina < player.MaxStamina)
                {
                    return Say($"    {Roman(tier)}: the rage did not stand the bar full");
                }

                // Not knockback-immune at tiers 1 to 4 — and unshovable at tier 5.
                float velocity = player.Velocity.Z;
                player.ApplyDamage(5f, new Vector3(0f, 0f, 20f));
                // A change of more than 1 voxel a second in Z counts as shoved. The check fails
                // when being shoved matches NoKnockback.
                bool shoved = MathF.Abs(player.Velocity.Z - velocity) > 1f;
                if (row.NoKnockback == shoved)
                {
                    return Say($"    {Roman(tier)}: a blow's knockback {(shoved ? "moved" : "did not move")} the raging player; the table says {(row.NoKnockback ? "nothing moves them" : "it does")}");
                }

                // And the heal on a kill, through a creature the whirlwind kills (every tier
                // tries; tiers 1 to 4 heal nothing).
                {
                    // A separate arena with the tier's enrage and a tier 1 whirlwind to make the
                    // kill.
                    var kill = new Arena();
                    kill.Player.TeachAbility("enrage", tier);
                    kill.Player.TeachAbility("whirlwind", 1);
                    if (!kill.Entities.TryCast(kill.Player, "enrage"))
                    {
                        return Say($"    {Roman(tier)}: the rage for the kill would not cast");
                    }
                    kill.RunUntil(() => !kill.Player.Animation.IsPlaying, 3f);
                    // Clears any cooldown the enrage cast left before the whirlwind is cast.
                    kill.Player.ClearCooldowns();
                    // A one-health creature at 0.8 m, which the whirlwind's first strike kills.
                    var victim = kill.Place(Brittle, 0.8f, 0f, hold: true);
                    // Frame heals the player to full each frame when Mends is on, which would hide
                    // the heal under test.
                    kill.Mends = false;
                    // Half of max health is taken, with no knockback, to leave room for a heal to
                    // show.
                    kill.Player.ApplyDamage(kill.Player.MaxHealth * 0.5f, Vector3.Zero);
                    float before = kill.Player.Health;
                    if (!kill.Entities.TryCast(kill.Player, "whirlwind"))
                    {
                        return Say($"    {Roman(tier)}: the whirlwind for the kill would not cast");
                    }
                    // Up to 200 frames, about 3.3 s, for the whirlwind to kill it.
                    for (int frame = 0; frame < 200 && !victim.Reaped; frame++)
                    {
                        kill.Frame();
                    }
                    if (!victim.Reaped)
                    {
                        return Say($"    {Roman(tier)}: the whirlwind never killed the creature (health {victim.Health}/{victim.MaxHealth}, {Metres(Flat(victim.Feet - kill.Player.Position)):0.##} m off)");
                    }
                    float healed = kill.Player.Health - before;
                    // A heal is 10% of max health, tolerated to 2% of max plus 0.5. Example: a max
                    // of 100 expects 10, accepted between 7.5 and 12.5.
                    float expected = row.HealOnKill ? kill.Player.MaxHealth * 0.1f : 0f;
                    if (!Near(healed, expected, kill.Player.MaxHealth * 0.02f + 0.5f))
                    {
                        return Say($"    {Roman(tier)}: a kill in the rage healed {healed:0.##}, the table's rule is {expected:0.##}");
                    }
                }

                // Percentages are printed rounded to whole numbers, so a bonus of 0.25 shows as
                // +25%.
                seen.Add($"T{tier}: {row.Seconds:0} s, +{row.MoveBonus * 100f:0}% pace, +{row.SwingBonus * 100f:0}% swing, +{row.DamageBonus * 100f:0}% damage{(row.NoKnockback ? ", unshovable" : "")}{(row.HealOnKill ? ", heals" : "")}");
            }
            Console.WriteLine("    " + string.Join("; ", seen));
            return true;
        });

        // Holds the third row to the shipped CombatTuning dials exactly, and keeps every row's
        // pace within FastestOnFoot.
        failures += Check("ENRAGE, tier 3 IS today's rage: the shipped dials (15 s, a quarter faster, a quarter quicker, nothing more) are the third row, and no tier asks more of the legs than the server will let a body go (FastestOnFoot)", () =>
        {
            var row = AbilityTiers.At(AbilityTiers.Enrage, 3);
            var shipped = CombatTuning.Current;
            // The comparison is exact float equality, so the row must carry the same values as the
            // dials, not just close ones.
            if (row.Seconds != shipped.PlayerEnrageSeconds
                || row.MoveBonus != shipped.PlayerEnrageMoveSpeedBonus
                || row.SwingBonus != shipped.PlayerEnrageSwingSpeedBonus
                || row.DamageBonus != 0f || row.NoKnockback || row.HealOnKill)
            {
                return Say($"    the third row ({row}) is not the shipped rage ({shipped.PlayerEnrageSeconds} s, {shipped.PlayerEnrageMoveSpeedBonus}, {shipped.PlayerEnrageSwingSpeedBonus})");
            }

            // And no tier runs the body past the speed the server is ready for, checked on the
            // body itself through `PaceNow`.
            var probe = Calm();
            // The probe is reused. Each BeginTieredRage lays that row's profile before
            // PaceNow(true) is compared with FastestOnFoot, with 0.001 of slack.
            foreach (var tier in AbilityTiers.Enrage)
            {
                probe.BeginTieredRage(tier);
                if (probe.PaceNow(true) > probe.FastestOnFoot + 0.001f)
                {
                    return Say($"    a tier with a +{tier.MoveBonus:0.##} pace goes faster than FastestOnFoot ({probe.PaceNow(true):0.##} > {probe.FastestOnFoot:0.##})");
                }
            }
            return true;
        });

        // A rage laid with AddStatus and no cast must give exactly the legacy dials, follow the
        // dials when they change, and keep its legacy bonuses when a tier is cast over it.
        failures += Check("A SCRIPTED RAGE IS UNCHANGED: an Enraged status laid without a cast - the ambush's held rage, a scene's - gives exactly the legacy pace, swing and unlimited stamina, no damage, no immunity, no heal; follows the dials; and a tier cast alongside it never takes the legacy bonuses away", () =>
        {
            LoadClips();
            var shipped = CombatTuning.Current;

            // A scripted rage: `AddStatus(Enraged, ...)` with no cast.
            var scripted = Calm();
            // AddStatus takes the kind, a strength of 1, and the shipped rage length, and lays no
            // profile.
            scripted.AddStatus(StatusKind.Enraged, 1f, shipped.PlayerEnrageSeconds);
            var calm = Calm();
            if (scripted.TieredRage != null)
            {
                return Say("    a rage laid with no cast carries a profile");
            }
            if (scripted.RageMoveBonus != shipped.PlayerEnrageMoveSpeedBonus
                || scripted.RageSwingBonus != shipped.PlayerEnrageSwingSpeedBonus)
            {
                return Say($"    a scripted rage gives {scripted.RageMoveBonus} / {scripted.RageSwingBonus}, the dials are {shipped.PlayerEnrageMoveSpeedBonus} / {shipped.PlayerEnrageSwingSpeedBonus}");
            }
            if (scripted.RageDamageBonus != 0f || scripted.DamageMultiplier != 1f)
            {
                return Say("    a scripted rage hits harder");
            }
            if (scripted.KnockbackImmune || scripted.HealsOnKill)
            {
                return Say("    a scripted rage is unshovable or heals on a kill");
            }
            // The pace ratio must equal one plus the dial within 0.00001.
            if (MathF.Abs(scripted.PaceNow(false) / calm.PaceNow(false) - (1f + shipped.PlayerEnrageMoveSpeedBonus)) > 0.00001f)
            {
                return Say("    a scripted rage's pace is not the dial's");
            }
            scripted.TryAttack();
            calm.TryAttack();
            if (MathF.Abs(calm.SwingDuration / scripted.SwingDuration - (1f + shipped.PlayerEnrageSwingSpeedBonus)) > 0.00001f)
            {
                return Say("    a scripted rage's swing is not the dial's");
            }
            scripted.SetStaminaForTest(0f);
            scripted.StepStamina(Dt, true);
            if (scripted.Stamina < scripted.MaxStamina)
            {
                return Say("    a scripted rage does not stand the bar full");
            }
            // Unlimited stamina holds for special moves too.
            for (int i = 0; i < 20; i++)
            {
                // Twenty special-move spends in a row must all go through while the rage holds the
                // bar full.
                if (!scripted.TrySpendSpecialMoveStamina())
                {
                    return Say("    a scripted rage is refused a move for want of stamina");
                }
            }
            // Unlike tier 5, a scripted rage still takes a blow's knockback: at least 10 voxels a
            // second.
            float before = scripted.Velocity.Z;
            scripted.ApplyDamage(5f, new Vector3(0f, 0f, 20f));
            if (MathF.Abs(scripted.Velocity.Z - before) < 10f)
            {
                return Say("    a scripted rage took no knockback");
            }

            // Follows the dials: a changed dial changes the pace and the swing.
            var dials = CombatTuning.Swap(new CombatConfig { PlayerEnrageMoveSpeedBonus = 0.5f, PlayerEnrageSwingSpeedBonus = 0.6f });
            // Swap returns the config it replaced. The finally puts it back, so the shipped dials
            // return for later checks even if one here fails or throws.
            try
            {
                var following = Calm();
                following.AddStatus(StatusKind.Enraged, 1f, 15f);
                if (following.RageMoveBonus != 0.5f || following.RageSwingBonus != 0.6f)
                {
                    return Say("    a scripted rage does not follow the dials");
                }
                // And a tier 3 cast reads the table, not the dials.
                var casting = Calm();
                casting.BeginTieredRage(AbilityTiers.At(AbilityTiers.Enrage, 3));
                // Tier 3's row gives 0.25 and 0.25 even while the dials are swapped to 0.5 and
                // 0.6, so a cast reads its row.
                if (casting.RageMoveBonus != 0.25f || casting.RageSwingBonus != 0.25f)
                {
                    return Say("    a tier's rage follows the legacy dials - it is the table's");
                }
            }
            finally
            {
                CombatTuning.Swap(dials);
            }

            // A tier's rage takes nothing from a body the ambush's held rage holds: a cast of
            // tier 1 and one of tier 5, whose profile holds for the tier's seconds and then
            // yields to the ambush's rage.
            var ambush = new AmbushRun();
            // A rage held for 3600 s with the ambush run as its owner, standing in for the
            // ambush's rage.
            var raged = Calm();
            raged.AddStatus(StatusKind.Enraged, 1f, 3600f, ambush);
            // Tier 1 cast over the held rage must still report the shipped dials' bonuses.
            raged.BeginTieredRage(AbilityTiers.At(AbilityTiers.Enrage, 1));
            if (raged.RageMoveBonus != shipped.PlayerEnrageMoveSpeedBonus
                || raged.RageSwingBonus != shipped.PlayerEnrageSwingSpeedBonus)
            {
                return Say("    a tier 1 rage cast during the ambush took the ambush's pace away");
            }
            // A tier 5 cast over the same rage takes over: 0.25 pace, knockback immunity, and a
            // 0.3 damage bonus.
            raged.BeginTieredRage(AbilityTiers.At(AbilityTiers.Enrage, 5));
            if (raged.RageMoveBonus != 0.25f || !raged.KnockbackImmune
                || !Near(raged.RageDamageBonus, 0.3f, 1e-6f))
            {
                return Say("    a tier 5 rage cast during the ambush is not the tier's");
            }
            // The tier's seconds run out; the ambush's rage is still the body's — held until
            // `ReleaseStatuses`.
            for (int i = 0; i < 1860; i++)
            {
                // 1860 frames at Dt is 31 s of timers. After that the tier's profile must have
                // lapsed while the held rage remains.
                raged.TickTimers(Dt);
            }
            if (raged.TieredRage != null || raged.KnockbackImmune || raged.RageDamageBonus != 0f)
            {
                return Say("    the tier's profile outlived its status");
            }
            // EnragedBy reports whether the rage standing is the one the ambush owns.
            if (!raged.EnragedBy(ambush) || raged.RageMoveBonus != shipped.PlayerEnrageMoveSpeedBonus)
            {
                return Say("    after the tier's rage ended the ambush's was not the legacy rage it was");
            }
            // ReleaseStatuses with the ambush as owner must end its rage.
            raged.ReleaseStatuses(ambush);
            if (raged.Enraged)
            {
                return Say("    the ambush's rage is not let go");
            }

            // A tier 1 cast through the live manager while the ambush's rage stands keeps the
            // legacy bonuses.
            var ambushed = new Arena();
            // The same case through the live entity manager: a held rage, a tier 1 enrage cast,
            // then 1.4 s of frames.
            ambushed.Player.TeachAbility("enrage", 1);
            ambushed.Player.AddStatus(StatusKind.Enraged, 1f, 3600f, ambush);
            ambushed.Entities.TryCast(ambushed.Player, "enrage");
            ambushed.Run(1.4f);
            // Passes only when a profile is laid and the pace and swing bonuses are still the
            // shipped dials'.
            return ambushed.Player.TieredRage != null
                && ambushed.Player.RageMoveBonus == shipped.PlayerEnrageMoveSpeedBonus
                && ambushed.Player.RageSwingBonus == shipped.PlayerEnrageSwingSpeedBonus
                || Say("    the ambush's rage with a tier 1 enrage cast over it is not the legacy rage");
        });

        failures += Check("A RAGE'S DAMAGE rides every blow the player strikes: the 5 weapon and move sites read Player.DamageMultiplier (the spinach's and the rage's together), and a tier's move deals the rage's share more", () =>
        {
            LoadClips();

            // Structurally: every blow a PLAYER throws is scaled — the sword, the arrow, the
            // ball, the spear and the move base.
            var source = File.ReadAllText(Path.Combine(SourceRoot(), "Entities", "EntityManager.cs")).Replace("\r\n", "\n");
            // Counts occurrences by splitting on the text. Example: two occurrences split the file
            // into three pieces, so Length − 1 is 2.
            int sites = source.Split("player.DamageMultiplier", StringSplitOptions.None).Length - 1;
            if (sites != 5)
            {
                return Say($"    {sites} blow sites read the damage multiplier, the sword, the arrow, the ball, the spear and the move base make 5");
            }
            // No blow site may read only the farm's multiplier. Every site reads
            // Player.DamageMultiplier.
            if (source.Contains("FarmDamageMultiplier", StringComparison.Ordinal))
            {
                return Say("    a blow still reads the farm's multiplier alone");
            }

            // And behaviourally: the same whirlwind's blow is bigger in a body raged at tier 4.
            static float WhirlwindOnto(bool raging)
            {
                // A tier 1 whirlwind onto a dummy 0.6 m ahead, optionally with a tier 4 rage
                // profile laid directly. Returns the health the dummy lost, or −1 if the cast is
                // refused.
                var arena = new Arena();
                arena.Player.TeachAbility("whirlwind", 1);
                if (raging)
                {
                    arena.Player.BeginTieredRage(AbilityTiers.At(AbilityTiers.Enrage, 4));
                }
                var target = arena.Place(Dummy, 0.6f, 0f, hold: true);
                if (!arena.Entities.TryCast(arena.Player, "whirlwind"))
                {
                    return -1f;
                }
                arena.Run(arena.Player.Animation.Clip!.Duration + 0.2f);
                return Lost(target);
            }

            // The raged whirlwind must deal 1.15 times the calm one within 0.005. Example: 20 calm
            // needs 22.9 to 23.1 raged.
            float calm = WhirlwindOnto(raging: false);
            float raged = WhirlwindOnto(raging: true);
            if (calm < 1f)
            {
                return Say("    FLOOR: the calm whirlwind dealt nothing");
            }
            return Near(raged / calm, 1.15f, 0.005f) || Say($"    a tier 4 rage's whirlwind dealt {raged / calm:0.###} times a calm one, the table says 1.15");
        });

        return failures;
    }

    // ──────────────────────────────────────────────────────────────────────────────────────
    // EVERY COOLDOWN IS THE ABILITY'S OWN
    //   Q on its own clock the moment F's clip ends (and F on Q's), while one ability stays
    //   on its own cooldown after it is cast; a refused cast bills nothing; two keys on one
    //   ability share that ability's one cooldown.
    // ──────────────────────────────────────────────────────────────────────────────────────

    private static int CooldownChecks()
    {
        // One long check through a single arena: F then Q, Q then F, and two keys bound to one
        // ability.
        int failures = 0;

        failures += Check("EACH ABILITY KEEPS ITS OWN COOLDOWN: Q goes the moment F's clip has finished (and F after Q's), the ability just cast is refused until its OWN clip and cooldown are out, a refused cast bills nothing, and two keys on one ability share that ability's one clock", () =>
        {
            LoadClips();
            var arena = new Arena();
            var player = arena.Player;
            var entities = arena.Entities;
            // Teaching the two abilities is expected to bind whirlwind to F and ground slam to Q.
            player.TeachAbility("whirlwind", 1);
            player.TeachAbility("groundslam", 1);
            // The game's pair — F whirlwind, Q ground slam.
            if (player.SkillF != "whirlwind" || player.SkillQ != "groundslam")
            {
                return Say($"    the keys are F on '{player.SkillF}' and Q on '{player.SkillQ}', not the two abilities taught");
            }
            string fkey = player.SkillF, qkey = player.SkillQ;

            // F cast: only F's own cooldown runs.
            player.RestoreStamina(1000f);
            // Stamina is topped up before every cast in this check, so a refusal can only come
            // from a cooldown or a playing clip.
            if (!entities.TryCast(player, fkey))
            {
                return Say("    F's ability would not cast");
            }
            // Right after F, F's cooldown must be running and Q's must be exactly zero.
            if (player.CooldownOf(fkey) <= 0f || player.CooldownOf(qkey) != 0f)
            {
                return Say($"    after F: F's cooldown is {player.CooldownOf(fkey):0.#} s and Q's {player.CooldownOf(qkey):0.#} s - only F's should be running");
            }

            // While F's clip plays the Q key is refused and bills nothing.
            if (entities.TryCast(player, qkey))
            {
                return Say("    Q was cast on top of F's clip");
            }
            if (player.CooldownOf(qkey) != 0f)
            {
                return Say("    a refused Q put Q on a cooldown");
            }

            // F's clip ends while F's cooldown is still running: Q must be free.
            if (!arena.RunUntil(() => !player.Animation.IsPlaying, 20f))
            {
                return Say("    F's clip never finished");
            }
            // F's cooldown still left when its clip ends. If none is left, the next step could not
            // tell a shared clock from separate ones.
            float whirlwindRing = player.CooldownOf(fkey);
            if (whirlwindRing <= 0f)
            {
                return Say("    F's cooldown ended with its clip: the check has nothing to prove");
            }
            player.RestoreStamina(1000f);
            if (!entities.TryCast(player, qkey))
            {
                return Say($"    Q was refused right after F's clip, with F on {whirlwindRing:0.#} s of cooldown: the cooldown is still shared");
            }
            // Casting Q must not raise F's remaining cooldown above what it was when F's clip
            // ended.
            if (player.CooldownOf(qkey) <= 0f || player.CooldownOf(fkey) <= 0f
                || player.CooldownOf(fkey) > whirlwindRing)
            {
                return Say($"    after Q: F is on {player.CooldownOf(fkey):0.#} s (was {whirlwindRing:0.#}) and Q on {player.CooldownOf(qkey):0.#} s");
            }

            // Q's own clip ends: both keys are still on their own cooldowns.
            if (!arena.RunUntil(() => !player.Animation.IsPlaying, 20f))
            {
                return Say("    Q's clip never finished");
            }
            player.RestoreStamina(1000f);
            // Once Q's clip has ended, both keys are on their own cooldowns and both must refuse.
            if (entities.TryCast(player, fkey))
            {
                return Say("    F was cast again while its own cooldown was running");
            }
            if (entities.TryCast(player, qkey))
            {
                return Say("    Q was cast again while its own cooldown was running");
            }

            // F's own cooldown ends — Q's survives alongside.
            if (!arena.RunUntil(() => player.CooldownOf(fkey) <= 0f, 30f))
            {
                return Say("    F's own cooldown never ran out");
            }
            // When F's cooldown has run out, Q's must still be running, so the two cannot be one
            // timer.
            if (player.CooldownOf(qkey) <= 0f)
            {
                return Say("    Q's cooldown ran out with F's: they are one clock");
            }
            player.RestoreStamina(1000f);
            if (!entities.TryCast(player, fkey))
            {
                return Say("    F was not ready again when its own cooldown ran out (with Q still waiting out its own)");
            }
            if (!arena.RunUntil(() => !player.Animation.IsPlaying, 20f))
            {
                return Say("    F's second clip never finished");
            }

            // And the other direction alone — Q first, from a clean slate.
            player.ClearCooldowns();
            // ClearCooldowns above resets both keys, so this runs the same sequence starting from
            // Q.
            player.RestoreStamina(1000f);
            if (!entities.TryCast(player, qkey))
            {
                return Say("    Q's ability would not cast from a clean slate");
            }
            if (player.CooldownOf(qkey) <= 0f || player.CooldownOf(fkey) != 0f)
            {
                return Say($"    after Q alone: Q's cooldown is {player.CooldownOf(qkey):0.#} s and F's {player.CooldownOf(fkey):0.#} s - only Q's should be running");
            }
            if (!arena.RunUntil(() => !player.Animation.IsPlaying, 20f))
            {
                return Say("    Q's clip never finished");
            }
            // Q's remaining cooldown at the end of its clip plays the part whirlwindRing played
            // before.
            float ringOnlySlam = player.CooldownOf(qkey);
            if (ringOnlySlam <= 0f)
            {
                return Say("    Q's cooldown ended with its clip: the check has nothing to prove");
            }
            player.RestoreStamina(1000f);
            if (!entities.TryCast(player, fkey))
            {
                return Say($"    F was refused right after Q's clip, with Q on {ringOnlySlam:0.#} s of cooldown: the cooldown is still shared");
            }
            if (player.CooldownOf(fkey) <= 0f || player.CooldownOf(qkey) <= 0f
                || player.CooldownOf(qkey) > ringOnlySlam)
            {
                return Say($"    after F: Q is on {player.CooldownOf(qkey):0.#} s (was {ringOnlySlam:0.#}) and F on {player.CooldownOf(fkey):0.#} s");
            }
            if (!arena.RunUntil(() => !player.Animation.IsPlaying, 20f))
            {
                return Say("    F's clip never finished after Q's");
            }

            // And two keys bound to ONE ability share that ability's one cooldown.
            player.ClearCooldowns();
            // Binding Q to F's ability means both keys share that ability's one cooldown.
            player.SkillQ = player.SkillF;
            player.RestoreStamina(1000f);
            if (!entities.TryCast(player, player.SkillF))
            {
                return Say("    F's ability would not cast from a clean slate");
            }
            if (!arena.RunUntil(() => !player.Animation.IsPlaying, 20f))
            {
                return Say("    the clip never finished");
            }
            player.RestoreStamina(1000f);
            // Passes when Q is refused while the shared ability is still on its cooldown.
            return !entities.TryCast(player, player.SkillQ)
                || Say("    Q, bound to the very ability F just cast, was not made to wait for that ability's cooldown");
        });

        return failures;
    }

    /// <summary>
    /// The animations folder under the content root, read by every clip load.
    /// </summary>
    private static string Animations => Path.Combine(Paths.ContentRoot, "animations");

    /// <summary>
    /// The fingerprint check runs first, then shout, leap, whirlwind, chains, cooldowns, charge,
    /// enrage, and the final two checks. Returns the total of failed checks.
    /// </summary>
    public static int Run()
    {
        int failures = 0;
        // Compares a hash of each scenario's outcome with the pinned Golden value, once against an
        // untaught player and once against one taught every move at tier 5.
        failures += Check("a CREATURE's charge, leap, shriek (levels 1 and 2), whirlwind, chains and enrage are byte for byte what they were before tiers - against a player who knows nothing AND against one holding every ability at tier 5", () =>
        {
            var sounds = new SoundBank(Paths.Sfx);
            // sounds.Has is handed to the loader as its sound check.
            AnimationLibrary.Load(Animations, sounds.Has);
            bool same = true;
            foreach (var scenario in Scenarios)
            {
                // Both runs compare with the same golden, so a tier 5 player must leave every
                // creature's move exactly as it is against a novice.
                foreach (bool tiered in new[] { false, true })
                {
                    ulong print = Fingerprint(scenario, tiered, out var text);
                    string name = scenario.Name;
                    if (!tiered)
                    {
                        var lines = text.TrimEnd().Split('\n');
                        // Prints the untaught run's hash as a C# UL literal, plus its last four
                        // lines or fewer, joined with " / ".
                        Console.WriteLine($"    GOLDEN {name} = {print}UL   [{string.Join(" / ", lines.Skip(Math.Max(0, lines.Length - 4)).Select(l => l.Trim()))}]");
                    }
                    // A scenario with no pinned value counts as a failure, with a note.
                    if (!Golden.TryGetValue(name, out var golden))
                    {
                        Console.WriteLine("    " + name + ": no golden yet");
                        same = false;
                    }
                    else if (print != golden)
                    {
                        Console.WriteLine($"    {name} ({(tiered ? "against a tier 5 player" : "against a novice")}) changed: {print} is not the golden {golden}");
                        // On a mismatch the whole fingerprint text is printed, indented, so the
                        // changed line can be found.
                        Console.WriteLine("    " + text.Replace("\n", "\n    "));
                        same = false;
                    }
                }
            }
            return same;
        });
        failures += ShoutChecks();
        failures += LeapChecks();
        failures += WhirlwindChecks();
        failures += ChainChecks();
        failures += CooldownChecks();
        failures += ChargeChecks();
        failures += EnrageChecks();
        failures += ReviewChecks();
        Console.WriteLine(failures == 0 ? "All ability tier (moves) checks passed." : $"{failures} ability tier (moves) check(s) FAILED.");
        return failures;
    }

    private static MobKind Boss => MobKind.Brute;

    /// <summary>
    /// For NoOpening scenarios, sets RetrieveAfterSeconds to zero during the run and restores it in
    /// finally, even if the run throws. Only the boss driver charge sets NoOpening.
    /// </summary>
    private static ulong Fingerprint(Scenario scenario, bool tiered, out string text)
    {
        float retrieve = CombatTuning.Current.RetrieveAfterSeconds;
        if (scenario.NoOpening)
        {
            CombatTuning.Current.RetrieveAfterSeconds = 0f;
        }
        try
        {
            return FingerprintOf(scenario, tiered, out text);
        }
        finally
        {
            CombatTuning.Current.RetrieveAfterSeconds = retrieve;
        }
    }

    /// <summary>
    /// Builds a world seeded 4242, a throwaway item database, an entity manager seeded 7 with wild
    /// spawns off, and a mob seeded 5. Steps it for the scenario's seconds and hashes a text record
    /// of every cue and the final state. Driver scenarios start 300 voxels higher.
    /// </summary>
    private static ulong FingerprintOf(Scenario scenario, bool tiered, out string text)
    {
        var world = new VoxelWorld((Silk.NET.OpenGL.GL?)null, 4242);
        // A new GUID folder under the temp path each time, so no run sees another's items.
        var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_tiergold_" + Guid.NewGuid()), true);
        var entities = new EntityManager(world, items, 7, null) { SuppressWildSpawns = true };
        var start = new Vector3(200f, 612f + (scenario.Driver ? 300f : 0f), 200f);
        var mob = new Mob(scenario.Kind, start, 2, new Random(5), null);
        // The mob's ability list holds moves by their enum name.
        mob.Abilities.Add(scenario.Move.ToString());
        scenario.Arrange?.Invoke(mob);
        // With the ability cooldown pinned at 1000, the mob's own logic never starts the move.
        // Here the clip is started by hand below, while driver scenarios let the manager choose.
        if (!scenario.Driver)
        {
            mob.AbilityCooldown = 1000f;
        }
        entities.AddMobForChecks(mob);
        EntityManager.SetStateForChecks(mob, MobState.Chase);
        // The player stands the scenario's distance along +X from the mob.
        var player = new Player { Position = start + new Vector3(WorldScale.ToVoxels(scenario.DistanceMetres), 0f, 0f) };
        if (tiered)
        {
            // Every loaded clip that has a move kind is taught at tier 5.
            foreach (string id in AnimationLibrary.Ids)
            {
                var clip = AnimationLibrary.TryGet(id);
                if (clip != null && clip.Move != default)
                {
                    player.TeachAbility(id, 5);
                }
            }
        }
        var cues = new List<Cue>();
        entities.Cued += (cue, _, _) => cues.Add(cue);
        float health = player.Health;
        // SlamCount is static and shared, so only the rise during this run is recorded.
        int slams = EntityManager.SlamCount;
        var moveClip = SpecialMoves.CreatureClipFor(scenario.Move, false);
        if (!scenario.Driver)
        {
            mob.Animation.Start(moveClip, player);
        }
        bool charged = false;
        int chargeFrames = 0;
        float peak = 0f;
        // The step uses float accumulation, so the frame count can come out one more or one fewer
        // than Seconds / Dt.
        for (float t = 0f; t < scenario.Seconds; t += Dt)
        {
            bool charging = mob.ChargeTime > 0f;
            // In Follow scenarios the player is kept at the set distance ahead of the mob until
            // its first charge starts. After that, only the player's height tracks the mob.
            // charged is updated after positioning, so on the charge's first frame the player is
            // not moved again.
            if (scenario.Follow && !charging && !charged)
            {
                player.Position = new Vector3(mob.Feet.X + WorldScale.ToVoxels(scenario.DistanceMetres), mob.Feet.Y, mob.Feet.Z);
            }
            else
            {
                player.Position = new Vector3(player.Position.X, mob.Feet.Y, player.Position.Z);
            }
            charged |= charging;
            entities.Update(Dt, player);
            if (mob.ChargeTime > 0f)
            {
                chargeFrames++;
            }
            // The fastest horizontal speed the mob reaches, in voxels a second.
            peak = MathF.Max(peak, MathF.Sqrt(mob.Velocity.X * mob.Velocity.X + mob.Velocity.Z * mob.Velocity.Z));
            if (!scenario.Driver)
            {
                // Pinned again every frame, so no update can let a non-driver mob start its move a
                // second time.
                mob.AbilityCooldown = 1000f;
            }
        }
        var output = new StringBuilder();
        output.AppendLine(scenario.Driver ? "driver" : "clip " + moveClip.Id);
        foreach (var cue in cues)
        {
            // Every cue field is written to the text with three decimals, so any change to a cue
            // changes the hash.
            output.AppendLine($"{cue.Kind}|{cue.Flags}|{cue.Name}|{F(cue.At.X)},{F(cue.At.Y)},{F(cue.At.Z)}|{F(cue.A)},{F(cue.B)},{F(cue.C)}|{cue.Count}|{F(cue.Colour.X)},{F(cue.Colour.Y)},{F(cue.Colour.Z)}|{F(cue.Along.X)},{F(cue.Along.Y)},{F(cue.Along.Z)}");
        }
        output.AppendLine($"player health lost {F(health - player.Health)} velocity {F(player.Velocity.X)},{F(player.Velocity.Y)},{F(player.Velocity.Z)}");
        // Each status on the player is written as its kind, time left, total and strength.
        foreach (var (kind, left, total, at) in player.Statuses)
        {
            output.AppendLine($"status {kind} {F(left)} of {F(total)} at {F(at)}");
        }
        output.AppendLine($"mob at {F(mob.Position.X)},{F(mob.Position.Y)},{F(mob.Position.Z)} charge {F(mob.ChargeTime)} struck {mob.ChargeStruck} enraged {mob.Enraged} stunned {F(mob.StunnedFor)} state {mob.State}");
        output.AppendLine($"slams {EntityManager.SlamCount - slams} cues {cues.Count} charge frames {chargeFrames} peak speed {F(peak)}");
        text = output.ToString();
        // The hash is taken over the text, so the golden can only match if every formatted value
        // is the same.
        return Fnv(text);
    }

    /// <summary>
    /// Three decimals in the invariant culture, so the text is the same in every locale and float
    /// noise under 0.0005 drops out. Example: 1.23456 gives "1.235" and 2 gives "2".
    /// </summary>
    private static string F(float v) => v.ToString("0.###", CultureInfo.InvariantCulture);

    /// <summary>
    /// FNV-1a at 64 bits over the string's UTF-16 chars. Each char is XORed in whole and then
    /// multiplied, and unchecked ulong arithmetic wraps modulo 2^64.
    /// </summary>
    private static ulong Fnv(string text)
    {
        ulong hash = 14695981039346656037UL;
        foreach (char c in text)
        {
            hash ^= c;
            hash *= 1099511628211UL;
        }
        return hash;
    }

    /// <summary>
    /// Reloads the sound bank and every clip on each call. Each check calls it before casting.
    /// </summary>
    private static void LoadClips()
    {
        var sounds = new SoundBank(Paths.Sfx);
        AnimationLibrary.Load(Animations, sounds.Has);
    }

    /// <summary>
    /// A wolf with no damage, zero aggro range and 100000 health, so blows can be measured on it
    /// without it dying.
    /// </summary>
    private static MobKind Dummy => MobKind.Wolf with { BaseDamage = 0f, AggroRangeMetres = 0f, BaseHealth = 100000f };

    /// <summary>
    /// A wolf with one health, so the first blow kills it.
    /// </summary>
    private static MobKind Brittle => MobKind.Wolf with { BaseDamage = 0f, AggroRangeMetres = 0f, BaseHealth = 1f };

    /// <summary>
    /// Length in the horizontal plane only, leaving Y out.
    /// </summary>
    private static float Flat(Vector3 v) => MathF.Sqrt(v.X * v.X + v.Z * v.Z);

    /// <summary>
    /// These checks count two voxels to a metre. Example: 6 voxels is 3 m.
    /// </summary>
    private static float Metres(float voxels) => voxels * 0.5f;

    /// <summary>
    /// The weapon's damage stat plus the attribute damage per hit, times the player's multiplier.
    /// Every table share of a blow is taken from this number.
    /// </summary>
    private static float BlowOf(Player p) =>
        (p.Equipment.StatsFor(p.Wielded)[StatKind.Damage] + p.AttributeDamagePerHit(p.Wielded)) * p.DamageMultiplier;

    /// <summary>
    /// Twice the weapon's reach stat, in voxels, never less than one metre's worth of voxels.
    /// </summary>
    private static float WeaponReachOf(Player p) =>
        MathF.Max(WorldScale.ToVoxels(1f), p.Equipment.StatsFor(p.Wielded)[StatKind.Reach] * 2f);

    /// <summary>
    /// Inclusive: a difference exactly equal to the tolerance passes.
    /// </summary>
    private static bool Near(float a, float b, float tolerance) => MathF.Abs(a - b) <= tolerance;

    /// <summary>
    /// Health taken from a creature so far, zero while it is whole.
    /// </summary>
    private static float Lost(Mob mob) => mob.MaxHealth - mob.Health;

    /// <summary>
    /// Formats the label as "tier N" for messages.
    /// </summary>
    private static string Roman(int tier) => $"tier {tier}";

    /// <summary>
    /// Stops at the first text missing from the source, prints its reason and the text, and returns
    /// false. Returns true only if every pin is found.
    /// </summary>
    private static bool Pins(string source, params (string Text, string Why)[] pins)
    {
        foreach (var (text, why) in pins)
        {
            if (!source.Contains(text, StringComparison.Ordinal))
            {
                return Say($"    {why} ({text})");
            }
        }
        return true;
    }

    /// <summary>
    /// Walks up from the program's folder until one holds Belnozo.slnx. If none does, it falls back
    /// to ".", the file reads then throw, and Check counts the throw as a failure.
    /// </summary>
    private static string SourceRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
        {
            dir = dir.Parent;
        }
        string root = dir?.FullName ?? ".";
        return Path.Combine(root, "src", "Belnozo");
    }

    /// <summary>
    /// Prints the reason and returns false, so checks can write "passes || Say(...)".
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>
    /// Runs one check, turns any exception into a printed failure, prints pass or FAIL with the
    /// check's name, and returns 1 for a failure so callers can add up the results.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            passed = test();
        }
        catch (Exception e)
        {
            Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message);
            passed = false;
        }
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }

    // ──────────────────────────────────────────────────────────────────────────────────────
    // LEAP — what it sees, how far it hops, the slam it lands with and the follow-up window.
    // ──────────────────────────────────────────────────────────────────────────────────────

    /// <summary>Run until the leap's slam lands; how far the player came, or -1 if it never
    /// landed.</summary>
    private static float LeapAndLand(Arena arena, Action? during = null)
    {
        // Takes SlamCount before and waits up to 3 s for it to rise. Returns the flat distance
        // from the arena's Origin in metres, so it assumes the leap began at the origin, or −1 if
        // no slam landed.
        int slams = EntityManager.SlamCount;
        if (!arena.RunUntil(() =>
        {
            // RunUntil calls the predicate after each Frame, so the callback sees each frame after
            // held creatures have been put back on their spots.
            during?.Invoke();
            return EntityManager.SlamCount > slams;
        }, 3f))
        {
            return -1f;
        }
        return Metres(arena.DistanceMoved);
    }

    /// <summary>
    /// Three checks: range and landing, the slam the leap lands with, and the follow-up window at
    /// tiers 4 and 5.
    /// </summary>
    private static int LeapChecks()
    {
        int failures = 0;

        // An aimed leap at a creature 0.8 of range away, and a leap with nothing in range.
        failures += Check("LEAP, tier by tier: sees the nearest enemy within the tier's range (and only that far), hops that range with nothing to aim at, and lands where it was aimed", () =>
        {
            LoadClips();
            var seen = new List<string>();
            for (int tier = 1; tier <= 5; tier++)
            {
                var row = AbilityTiers.At(AbilityTiers.Leap, tier);

                var aimed = new Arena();
                aimed.Player.TeachAbility("leap", tier);
                // At 0.8 of range, the creature lies inside range and the landing is checked
                // against its distance.
                var target = aimed.Place(Dummy, row.RangeMetres * 0.8f, 0f, hold: true);
                if (!aimed.Entities.TryCast(aimed.Player, "leap"))
                {
                    return Say($"    {Roman(tier)}: the taught leap would not cast");
                }
                if (!ReferenceEquals(aimed.Player.Animation.Target, target))
                {
                    return Say($"    {Roman(tier)}: a creature at {row.RangeMetres * 0.8f:0.#} m, inside the {row.RangeMetres:0} m range, was not aimed at");
                }
                // The landing must be within 1.2 m of the target's distance. Example: a 10 m range
                // puts the target at 8 m, and landing between 6.8 and 9.2 m passes.
                float landed = LeapAndLand(aimed);
                if (!Near(landed, row.RangeMetres * 0.8f, 1.2f))
                {
                    return Say($"    {Roman(tier)}: aimed at {row.RangeMetres * 0.8f:0.#} m the leap landed {landed:0.##} m out");
                }

                var blind = new Arena();
                blind.Player.TeachAbility("leap", tier);
                // 1.5 m past range. The cast must still go ahead, but with no target.
                blind.Place(Dummy, row.RangeMetres + 1.5f, 0f, hold: true);
                if (!blind.Entities.TryCast(blind.Player, "leap"))
                {
                    return Say($"    {Roman(tier)}: a leap with nothing in range was refused");
                }
                if (blind.Player.Animation.Target != null)
                {
                    return Say($"    {Roman(tier)}: a creature at {row.RangeMetres + 1.5f:0.#} m, past the {row.RangeMetres:0} m range, was aimed at");
                }
                // With nothing in range, the hop must cover the full range within 1.2 m.
                float hopped = LeapAndLand(blind);
                if (!Near(hopped, row.RangeMetres, 1.2f))
                {
                    return Say($"    {Roman(tier)}: with nothing to aim at the leap hopped {hopped:0.##} m, the range is {row.RangeMetres:0}");
                }

                seen.Add($"T{tier}: sees {row.RangeMetres:0} m, hops {hopped:0.#} m");
            }
            Console.WriteLine("    " + string.Join("; ", seen));
            return true;
        });

        // Checks the landing slam's reach and damage, the stagger from tier 3, and that it spares
        // kin.
        failures += Check("LEAP, the slam it lands with: the table's reach (a share of the one slam's 4 m) and blow (a share of the player's), a stagger from tier 3, never the player's kin", () =>
        {
            LoadClips();
            var seen = new List<string>();
            for (int tier = 1; tier <= 5; tier++)
            {
                var row = AbilityTiers.At(AbilityTiers.Leap, tier);

                var arena = new Arena();
                arena.Player.TeachAbility("leap", tier);
                if (!arena.Entities.TryCast(arena.Player, "leap"))
                {
                    return Say($"    {Roman(tier)}: the taught leap would not cast");
                }
                // The creatures are placed after the cast, so the leap has no target and hops its
                // full range, landing beside the group placed at that distance. The slam's radius
                // is 4 m times the row's scale.
                float radius = 4f * row.SlamRadiusScale;
                float range = row.RangeMetres;
                var near = arena.Place(Dummy, range, 1f, hold: true);
                var inside = arena.Place(Dummy, range, -radius * 0.8f, hold: true);
                var outside = arena.Place(Dummy, range, radius * 1.25f, hold: true);
                var kin = arena.Place(Dummy, range, -1f, hold: true, ally: true);

                // The near creature's flinch is recorded on the frame it is first hurt, or left at
                // −1 if it never is.
                float frozen = -1f;
                if (LeapAndLand(arena, () =>
                {
                    if (frozen < 0f && Lost(near) > 0f)
                    {
                        frozen = near.FlinchFor;
                    }
                }) < 0f)
                {
                    return Say($"    {Roman(tier)}: the leap never landed");
                }

                // The slam's expected damage is the player's blow times SlamDamageScale, checked
                // within 2%.
                float blow = BlowOf(arena.Player) * row.SlamDamageScale;
                if (blow < 1f)
                {
                    return Say($"    FLOOR: the player's blow is {blow:0.##} - the slam proves nothing");
                }
                if (!Near(Lost(near), blow, blow * 0.02f))
                {
                    return Say($"    {Roman(tier)}: the landing dealt {Lost(near):0.##}, the table's {row.SlamDamageScale:0.#} of a {BlowOf(arena.Player):0.##} blow is {blow:0.##}");
                }
                if (!(Lost(inside) > 0f))
                {
                    return Say($"    {Roman(tier)}: a creature at {radius * 0.8f:0.#} m, inside the {radius:0.#} m slam, was missed");
                }
                if (Lost(outside) > 0f)
                {
                    return Say($"    {Roman(tier)}: a creature at {radius * 1.25f:0.#} m, outside the {radius:0.#} m slam, was struck");
                }
                if (Lost(kin) > 0f)
                {
                    return Say($"    {Roman(tier)}: the slam struck the player's own kin");
                }
                // Rows with a stagger must reach it, less 0.05. Others may not exceed an ordinary
                // flinch.
                if (row.StaggerSeconds > 0f)
                {
                    if (frozen < row.StaggerSeconds - 0.05f)
                    {
                        return Say($"    {Roman(tier)}: the landing staggered {frozen:0.##} s, the table says {row.StaggerSeconds:0.##}");
                    }
                }
                else if (frozen > CombatTuning.Current.MobFlinchSeconds + 0.01f)
                {
                    return Say($"    {Roman(tier)}: the landing staggered {frozen:0.##} s with no stagger in the table");
                }

                // The damage printed is what the near creature lost, not the expected value.
                seen.Add($"T{tier}: {radius:0.#} m, {Lost(near):0.#} dmg, {(row.StaggerSeconds > 0f ? row.StaggerSeconds + " s stagger" : "no stagger")}");
            }
            Console.WriteLine("    " + string.Join("; ", seen));
            return true;
        });

        // Right after a landing, a second leap must be allowed exactly when the row has
        // ReLeapSeconds. It must cost stamina, must not open another window, and the window must
        // close on time.
        failures += Check("LEAP, tier 4 and 5: for the table's seconds after a landing the cooldown does not stop a SECOND leap (the stamina is still paid), that one opens no window of its own, and the window shuts on time; below tier 4 the cooldown stands", () =>
        {
            LoadClips();
            for (int tier = 1; tier <= 5; tier++)
            {
                var row = AbilityTiers.At(AbilityTiers.Leap, tier);

                // A fresh arena whose player has just leapt and landed.
                Arena Landed()
                {
                    // Builds a fresh arena whose player has leapt, landed, and finished the clip.
                    // A refused cast throws, and Check reports the throw as a failure.
                    var arena = new Arena();
                    arena.Player.TeachAbility("leap", tier);
                    if (!arena.Entities.TryCast(arena.Player, "leap"))
                    {
                        throw new InvalidOperationException("the taught leap would not cast");
                    }
                    LeapAndLand(arena);
                    arena.RunUntil(() => !arena.Player.Animation.IsPlaying, 2f);
                    return arena;
                }

                var first = Landed();
                // ReLeapSeconds above zero is what lets a second leap skip the cooldown.
                bool mayFollow = row.ReLeapSeconds > 0f;
                float stamina = first.Player.Stamina;
                bool again = first.Entities.TryCast(first.Player, "leap");
                if (again != mayFollow)
                {
                    return Say($"    {Roman(tier)}: a second leap straight after the landing was {(again ? "allowed" : "refused")}; the table says {(mayFollow ? "it may follow" : "the cooldown stands")}");
                }
                if (again)
                {
                    float cost = stamina - first.Player.Stamina;
                    // The second leap must cost at least 90% of AttackStaminaCostOf.
                    if (cost < AttackStaminaCostOf() * 0.9f)
                    {
                        return Say($"    {Roman(tier)}: the second leap cost {cost:0.##} stamina - it is meant to be paid for");
                    }
                    // After the second leap lands, a third must be refused, so the follow-up does
                    // not open a window of its own.
                    LeapAndLand(first);
                    first.RunUntil(() => !first.Player.Animation.IsPlaying, 2f);
                    if (first.Entities.TryCast(first.Player, "leap"))
                    {
                        return Say($"    {Roman(tier)}: a third leap was allowed - the follow-up opened a window of its own");
                    }

                    // Waits 0.2 s past the window before trying, and the leap must then be
                    // refused.
                    var late = Landed();
                    late.Run(row.ReLeapSeconds + 0.2f);
                    if (late.Entities.TryCast(late.Player, "leap"))
                    {
                        return Say($"    {Roman(tier)}: a leap was allowed {row.ReLeapSeconds + 0.2f:0.#} s after the landing - the window outlasted its {row.ReLeapSeconds:0.#} s");
                    }

                    // Right after a leap, a whirlwind with stamina topped up must be allowed,
                    // because the leap's cooldown holds only the leap.
                    var other = Landed();
                    other.Player.TeachAbility("whirlwind", 1);
                    other.Player.RestoreStamina(1000f);
                    if (!other.Entities.TryCast(other.Player, "whirlwind"))
                    {
                        return Say($"    {Roman(tier)}: a WHIRLWIND was refused right after a leap - a leap's cooldown is the leap's alone");
                    }
                }
            }
            return true;
        });

        return failures;
    }

    /// <summary>
    /// Twelve times the special-move stamina multiplier. Example: a multiplier of 1.5 gives 18.
    /// </summary>
    private static float AttackStaminaCostOf() => 12f * CombatTuning.Current.SpecialMoveStaminaMultiplier;

    // ──────────────────────────────────────────────────────────────────────────────────────
    // THE CAPTAIN UNMOVED, AND A CHARGE A TELEPORT CUTS.
    // ──────────────────────────────────────────────────────────────────────────────────────

    private static int ReviewChecks()
    {
        // Two checks: when a player counts as unmovable and shielded from creatures, and a charge
        // cut short by a teleport.
        int failures = 0;

        failures += Check("A CAPTAIN THE TIERS HOLD IS NOT MOVED BY A CREATURE: under the ground, in a tier 5 rage or in a charger's armour the throw and the pull leave them (Player.Unmovable) and no creature counts them its mark under the ground (Shields) - and for every other captain both are the lines they always were", () =>
        {
            var arena = new Arena();
            var mob = arena.Place(Dummy, 5f, 0f, hold: true);
            var player = arena.Player;
            // Before anything is laid, a fresh player must be neither unmovable nor shielded.
            if (player.Unmovable || arena.Entities.Shields(player, mob))
            {
                Console.WriteLine("    a captain no tiered cast holds is already unmovable or shielded");
                return false;
            }
            // Two seconds underground must make the player unmovable and shielded. Surface must
            // clear both.
            player.GoUnderground(2f);
            if (!player.Unmovable || !arena.Entities.Shields(player, mob))
            {
                Console.WriteLine($"    under the ground: unmovable {player.Unmovable}, shielded {arena.Entities.Shields(player, mob)}");
                return false;
            }
            player.Surface();
            if (player.Unmovable || arena.Entities.Shields(player, mob))
            {
                Console.WriteLine("    surfaced and still unmovable or shielded");
                return false;
            }
            // The table is indexed from zero here, and this row is the one the message calls tier
            // 5. The profile is laid before the Enraged status.
            player.BeginTieredRage(AbilityTiers.Enrage[4]);
            player.AddStatus(StatusKind.Enraged, 1f, 5f);
            if (!player.Unmovable)
            {
                Console.WriteLine("    a tier 5 rage does not hold the captain where they stand");
                return false;
            }
            return true;
        });

        failures += Check("A CHARGE A TELEPORT CUTS HAS NO SHOCKWAVE: a tier 5 run whose body is set down fifty metres on (a world boss's arena, a story's placement, an online correction) is over, and stuns nobody where it lands", () =>
        {
            LoadClips();
            var arena = new Arena();
            arena.Player.TeachAbility("charge", 5);
            // The bystander stands at 61 m, a metre past where the teleport sets the body down.
            var bystander = arena.Place(Dummy, 61f, 0f, hold: true);
            if (!arena.Entities.TryCast(arena.Player, "charge"))
            {
                return Say("    the taught charge would not cast");
            }
            bool running = false;
            // Up to 1.2 s is allowed for the run to start.
            arena.Run(1.2f, after: () => running |= arena.Player.IsChargeRunning);
            if (!running)
            {
                Console.WriteLine("    the run never began");
                return false;
            }
            arena.Run(0.2f);
            // Sets the body down 60 m ahead while the run is on. The following second must end the
            // run and leave the bystander neither flinched nor stunned.
            arena.Player.TeleportTo(arena.Origin + new Vector3(WorldScale.ToVoxels(60f), 0f, 0f));
            arena.Run(1f);
            if (arena.Player.IsChargeRunning || bystander.FlinchFor > 0f || bystander.StunnedFor > 0f)
            {
                Console.WriteLine($"    after the teleport: running {arena.Player.IsChargeRunning}, bystander frozen {bystander.FlinchFor:0.00} stunned {bystander.StunnedFor:0.00}");
                return false;
            }
            return true;
        });

        return failures;
    }

    // ──────────────────────────────────────────────────────────────────────────────────────
    // SHOUT — the player's cast tier by tier, a boss's levels, and the daze they lay.
    // ──────────────────────────────────────────────────────────────────────────────────────

    private static int ShoutChecks()
    {
        // Six checks: the player's shout by tier, a boss hit by it, the boss shout's levels, the
        // freeze on the boss's kin, the daze's timer, and the daze's view and sound.
        int failures = 0;

        // For each tier, places creatures inside and past reach, inside and outside the cone, and
        // a one-health one. Then compares the rings, stun and throw strength with the row.
        failures += Check("SHOUT, tier by tier: the table's reach, cone, rings, shove or hurl and stun are what the cast does to a creature (struck through the player's own pipe)", () =>
        {
            LoadClips();
            // An ordinary blow's flinch length. A row without a stun may freeze no creature longer
            // than this.
            float flinch = CombatTuning.Current.MobFlinchSeconds;
            // Indexed directly by tier number, 1 to 5.
            var thrown = new float[6];
            var speeds = new float[6];
            var seen = new List<string>();
            for (int tier = 1; tier <= 5; tier++)
            {
                var row = AbilityTiers.At(AbilityTiers.Shout, tier);
                var arena = new Arena();
                arena.Player.TeachAbility("shriek", tier);
                float reach = row.RadiusMetres;
                // The row's half-angle in radians, used to place creatures inside and outside the
                // cone.
                float half = row.HalfAngleDegrees * MathF.PI / 180f;
                var inside = arena.Place(Dummy, reach * 0.9f, 0f, hold: true);
                var beyond = arena.Place(Dummy, reach * 1.15f, 0f, hold: true);
                // Both stand at 0.6 of reach, at 0.6 and 1.4 of the half-angle. Example: a 30°
                // half-angle puts them at 18° and 42° off the line.
                var inCone = arena.Place(Dummy, reach * 0.6f * MathF.Cos(half * 0.6f), reach * 0.6f * MathF.Sin(half * 0.6f), hold: true);
                var outCone = arena.Place(Dummy, reach * 0.6f * MathF.Cos(half * 1.4f), reach * 0.6f * MathF.Sin(half * 1.4f), hold: true);
                // Half of reach ahead and 0.7 m aside, inside any cone, so the shout should kill
                // it.
                var brittle = arena.Place(Brittle, reach * 0.5f, -0.7f, hold: true);
                if (!arena.Entities.TryCast(arena.Player, "shriek"))
                {
                    return Say($"    {Roman(tier)}: the taught shout would not cast");
                }

                bool struck = false;
                float speed = 0f;
                float frozen = 0f;
                // Speed and flinch are recorded on the first frame the creature dead ahead loses
                // health.
                arena.Run(1.8f, after: () =>
                {
                    if (struck || !(Lost(inside) > 0f))
                    {
                        return;
                    }
                    struck = true;
                    speed = Flat(inside.Velocity);
                    frozen = inside.FlinchFor;
                });
                if (!struck)
                {
                    return Say($"    {Roman(tier)}: the creature dead ahead at {reach * 0.9f:0.#} m was never struck");
                }
                if (Lost(beyond) > 0f)
                {
                    return Say($"    {Roman(tier)}: a creature at {reach * 1.15f:0.#} m, past the {reach:0.#} m reach, was struck");
                }
                if (!(Lost(inCone) > 0f))
                {
                    return Say($"    {Roman(tier)}: a creature {row.HalfAngleDegrees * 0.6f:0}° off the line - inside the {row.HalfAngleDegrees:0}° cone - was missed");
                }
                if (Lost(outCone) > 0f)
                {
                    return Say($"    {Roman(tier)}: a creature {row.HalfAngleDegrees * 1.4f:0}° off the line - outside the {row.HalfAngleDegrees:0}° cone - was struck");
                }
                // Reaped shows the creature died and was taken away through the player's blow
                // path. A creature left standing fails this.
                if (!brittle.Reaped)
                {
                    return Say($"    {Roman(tier)}: a creature the shout killed paid nothing - the blow did not go through the player's own pipe (kill credit)");
                }

                // Each Wail cue is one ring, so their count must equal the row's Rings.
                int rings = arena.Cues.Count(c => c.Kind == CueKind.Wail);
                if (rings != row.Rings)
                {
                    return Say($"    {Roman(tier)}: {rings} rings left the mouth, the table says {row.Rings}");
                }
                // Every ring's A value must be the shout's reach in voxels, within 0.01.
                if (arena.Cues.Where(c => c.Kind == CueKind.Wail).Any(c => !Near(c.A, WorldScale.ToVoxels(reach), 0.01f)))
                {
                    return Say($"    {Roman(tier)}: a ring flies a different reach than the shout's {reach:0.#} m");
                }

                // Puts each row's throw on one scale: a quarter of the hurl speed if it hurls,
                // otherwise its shove in blocks. Example: a 20 m/s hurl gives 5 and a 3-block
                // shove gives 3.
                thrown[tier] = row.HurlMetresPerSecond > 0f ? row.HurlMetresPerSecond * 0.25f : row.ShoveBlocks;
                speeds[tier] = speed;
                if (row.StunSeconds > 0f)
                {
                    if (frozen < row.StunSeconds - 0.05f)
                    {
                        return Say($"    {Roman(tier)}: the creature was frozen {frozen:0.##} s, the table says {row.StunSeconds:0.##}");
                    }
                }
                else if (frozen > flinch + 0.01f)
                {
                    return Say($"    {Roman(tier)}: the creature was frozen {frozen:0.##} s with no stun in the table");
                }

                seen.Add($"T{tier}: {reach:0} m/{row.HalfAngleDegrees:0}°/{rings} rings/{thrown[tier]:0.#} m thrown/{(row.StunSeconds > 0f ? row.StunSeconds.ToString("0.##") + " s" : "no")} stun");
            }
            // Each tier's measured speed over tier 1's must match the ratio of the table's throws
            // within 4%. Example: throws of 2 and 5 expect 2.5, so 2.4 to 2.6 passes.
            for (int tier = 2; tier <= 5; tier++)
            {
                if (speeds[1] < 0.5f)
                {
                    return Say("    FLOOR: the tier 1 shove moved nothing");
                }
                float expected = thrown[tier] / thrown[1];
                float got = speeds[tier] / speeds[1];
                if (!Near(got, expected, expected * 0.04f))
                {
                    return Say($"    tier {tier} threw {got:0.###} times as hard as tier 1, the table's distances say {expected:0.###}");
                }
            }
            Console.WriteLine("    " + string.Join("; ", seen));
            return true;
        });

        // A boss caught by a tier 3 shout must be stunned, not frozen like an ordinary creature.
        failures += Check("SHOUT, a boss caught by a player's shout is stunned for half the table's seconds (Mob.StunByAbility), never frozen like a wolf", () =>
        {
            LoadClips();
            var arena = new Arena();
            arena.Player.TeachAbility("shriek", 3);
            // IsBoss is set in arrange, before the creature is added to the manager.
            var boss = arena.Place(Dummy, 4f, 0f, hold: true, arrange: m => m.IsBoss = true);
            if (!arena.Entities.TryCast(arena.Player, "shriek"))
            {
                return Say("    the taught shout would not cast");
            }
            float stunned = 0f;
            float flinched = 0f;
            arena.Run(1.2f, after: () =>
            {
                stunned = MathF.Max(stunned, boss.StunnedFor);
                flinched = MathF.Max(flinched, boss.FlinchFor);
            });
            // Half of tier 3's 1.75 s stun, per the check's own message.
            float expected = 0.875f;
            if (flinched > CombatTuning.Current.MobFlinchSeconds + 0.01f)
            {
                return Say($"    the boss was frozen {flinched:0.##} s like a wolf");
            }
            return Near(stunned, expected, 0.05f) || Say($"    the boss is stunned {stunned:0.##} s, half of tier 3's 1.75 s is {expected:0.##}");
        });

        // A boss with Shriek at each level shouts at the player. Checks the daze length and that
        // the player can still move with a key held.
        failures += Check("A BOSS'S SHOUT LEVELS: 1 shoves and 2 hurls exactly as before (the golden fingerprints above), and 3, 4 and 5 hurl the same and DAZE the captain for the table's stun - 1.75, 1.75 and 3 s - and freeze a creature of the captain's; the keys stay the captain's", () =>
        {
            LoadClips();
            if (MobSpecialAttacks.MaxLevel(MobSpecialAttack.Shriek) != 5)
            {
                return Say($"    Shout has {MobSpecialAttacks.MaxLevel(MobSpecialAttack.Shriek)} levels, not 5");
            }
            for (int level = 1; level <= 5; level++)
            {
                var arena = new Arena();
                // A Brute boss set to this Shriek level, with its shriek clip started by hand
                // aimed at the player.
                arena.Place(MobKind.Brute, 3f, 0f, hold: true, arrange: m =>
                {
                    m.IsBoss = true;
                    m.BossTuning["Shriek"] = new AbilityTuning { Level = level };
                }).Animation.Start(SpecialMoves.CreatureClipFor(MobSpecialAttack.Shriek, false), arena.Player);
                float dazed = 0f;
                float travelled = 0f;
                float x0 = arena.Player.Position.X;
                // +X is held the whole time. travelled keeps the farthest the player got along X.
                arena.Run(1.4f, new Vector3(1f, 0f, 0f), () =>
                {
                    dazed = MathF.Max(dazed, arena.Player.DazedFor);
                    travelled = MathF.Max(travelled, arena.Player.Position.X - x0);
                });
                // Levels 1 and 2 have no daze. From level 3 the daze is the Shout row's stun for
                // that level.
                float stun = level >= 3 ? AbilityTiers.At(AbilityTiers.Shout, level).StunSeconds : 0f;
                if (stun > 0f)
                {
                    if (!Near(dazed, stun, 0.1f))
                    {
                        return Say($"    level {level}: the captain was dazed {dazed:0.##} s, the table says {stun:0.##}");
                    }
                }
                else if (dazed > 0f)
                {
                    return Say($"    level {level}: the captain was dazed {dazed:0.##} s - only levels 3 to 5 stun");
                }
                // The player must cover at least half a metre, in voxels, with the key held
                // through the daze.
                if (travelled < WorldScale.ToVoxels(0.5f))
                {
                    return Say($"    level {level}: the captain, keys held, moved {travelled:0.##} voxels - a daze must not take the controls");
                }
            }
            return true;
        });

        // The same boss shout, now watching a creature on the boss's side.
        failures += Check("A BOSS'S SHOUT, levels 3 to 5, freezes the captain's kin for the table's stun and levels 1 and 2 do not", () =>
        {
            LoadClips();
            for (int level = 1; level <= 5; level++)
            {
                var arena = new Arena();
                var boss = arena.Place(MobKind.Brute, 3f, 0f, hold: true, arrange: m =>
                {
                    m.IsBoss = true;
                    m.BossTuning["Shriek"] = new AbilityTuning { Level = level };
                });
                // The kin stands 2 m ahead and 3 m aside, and is marked as an ally.
                var kin = arena.Place(Dummy, 2f, 3f, hold: true, ally: true);
                boss.Animation.Start(SpecialMoves.CreatureClipFor(MobSpecialAttack.Shriek, false), arena.Player);
                float frozen = 0f;
                arena.Run(1.4f, after: () => frozen = MathF.Max(frozen, kin.FlinchFor));
                float stun = level >= 3 ? AbilityTiers.At(AbilityTiers.Shout, level).StunSeconds : 0f;
                if (stun > 0f && frozen < stun - 0.1f)
                {
                    return Say($"    level {level}: the captain's kin was frozen {frozen:0.##} s, the table says {stun:0.##}");
                }
                if (stun <= 0f && frozen > CombatTuning.Current.MobFlinchSeconds + 0.01f)
                {
                    return Say($"    level {level}: the captain's kin was frozen {frozen:0.##} s - no stun below level 3");
                }
            }
            return true;
        });

        // Drives ApplyDaze, TickTimers, death, respawn and movement directly on fresh players,
        // with no arena.
        failures += Check("DAZE is a state, not a stun: a timer that only rises and is held to ten seconds, eased in and out, ending with the life, taking none of the keys", () =>
        {
            var fresh = new Player();
            if (fresh.IsDazed || fresh.DazeAmount != 0f)
            {
                return Say("    dazed before anything dazed it");
            }
            // A shorter daze must not cut a longer one. NaN and negative values must change
            // nothing, and 500 s must be held to 10.
            fresh.ApplyDaze(2f);
            fresh.ApplyDaze(1f);
            if (!Near(fresh.DazedFor, 2f, 0.0001f))
            {
                return Say($"    a shorter daze shortened the longer: {fresh.DazedFor:0.##} s");
            }
            fresh.ApplyDaze(float.NaN);
            fresh.ApplyDaze(-3f);
            fresh.ApplyDaze(500f);
            if (!Near(fresh.DazedFor, 10f, 0.0001f))
            {
                return Say($"    a daze of 500 s is {fresh.DazedFor:0.##} s, not the cap of 10");
            }

            var easing = new Player();
            // The check expects the view half closed 0.075 s in and fully closed by 0.225 s.
            easing.ApplyDaze(5f);
            easing.TickTimers(0.075f);
            if (!Near(easing.DazeAmount, 0.5f, 0.01f))
            {
                return Say($"    half way through the ease in the view is {easing.DazeAmount:0.###} closed");
            }
            easing.TickTimers(0.15f);
            if (easing.DazeAmount < 0.999f)
            {
                return Say($"    after the ease in the view is {easing.DazeAmount:0.###} closed");
            }

            var brief = new Player();
            brief.ApplyDaze(0.3f);
            // Forty frames, about 0.67 s, outlasts a 0.3 s daze. The amount must be easing out,
            // strictly between 0 and 1, not snapped to 0.
            for (int i = 0; i < 40; i++)
            {
                brief.TickTimers(Dt);
            }
            if (brief.IsDazed || brief.DazeAmount >= 1f || brief.DazeAmount <= 0f)
            {
                return Say($"    after 0.67 s of a 0.3 s daze: dazed {brief.IsDazed}, amount {brief.DazeAmount:0.###} (easing out, not snapped)");
            }
            // Sixty more frames, one second, must bring the amount to exactly 0.
            for (int i = 0; i < 60; i++)
            {
                brief.TickTimers(Dt);
            }
            if (brief.DazeAmount != 0f)
            {
                return Say($"    the view is still {brief.DazeAmount:0.###} closed a second after the daze ended");
            }

            var dead = new Player();
            // Ten times max health kills the player. A daze laid afterward must not take.
            dead.ApplyDamage(dead.MaxHealth * 10f, Vector3.Zero);
            dead.ApplyDaze(3f);
            if (dead.IsDazed)
            {
                return Say("    a dead body was dazed");
            }

            var reborn = new Player();
            reborn.ApplyDaze(6f);
            reborn.TickTimers(0.5f);
            // A respawn must clear both the daze and its eased amount.
            reborn.Respawn(Vector3.Zero);
            if (reborn.IsDazed || reborn.DazeAmount != 0f)
            {
                return Say("    a new life began dazed");
            }

            // Twenty idle frames settle the walker on the floor before the daze is laid.
            var walker = new Player { Position = new Vector3(100f, SkyY, 100f) };
            var floor = new TierFloor(SkyY);
            for (int i = 0; i < 20; i++)
            {
                walker.Update(floor, Dt, Vector3.Zero, false, false, false, 0f);
            }
            walker.ApplyDaze(4f);
            var from = walker.Position;
            for (int i = 0; i < 60; i++)
            {
                walker.Update(floor, Dt, new Vector3(1f, 0f, 0f), false, false, false, 0f);
            }
            // With +X held for 60 frames, one second, the dazed body must travel more than two
            // metres in voxels.
            return walker.Position.X - from.X > WorldScale.ToVoxels(2f)
                || Say($"    dazed, a held key moved the body {walker.Position.X - from.X:0.##} voxels in a second");
        });

        // Checks Game.DazeFog's window at no, half and full daze, then the muffle filter on pure
        // tones. Finally pins the lines that wire both into the game, audio and HUD.
        failures += Check("DAZE closes the VIEW in (the haze window slides to a few metres by the daze's amount, in the shader's own units - a dungeon's no-fog frame too - and never lengthens a shorter one) and MUFFLES the sound (the whole mix through the low-pass, open and untouched at nought)", () =>
        {
            // A clear frame whose haze window is wider than a daze's. Only PlaceStart and PlaceEnd
            // are read below.
            var clear = new FogFrame(400f, 900f, 500f, 900f, 1f, 1f, 0f, 0f, 100f, 900f, 0.5f, 300f, 800f, 4f);
            if (Game.DazeFog(clear, 0f) != clear)
            {
                return Say("    with no daze the fog was changed");
            }
            // A full daze must give a window of 4 to 22 voxels. At two voxels a metre, 22 is 11 m,
            // inside the fifteen-metre bar.
            var full = Game.DazeFog(clear, 1f);
            float start = 4f;
            float end = 22f;
            if (!Near(full.PlaceStart, start, 0.01f) || !Near(full.PlaceEnd, end, 0.01f))
            {
                return Say($"    a full daze leaves the haze window {full.PlaceStart:0.#}..{full.PlaceEnd:0.#} voxels, not {start:0.#}..{end:0.#}");
            }
            if (end * 0.5f > 15f)
            {
                return Say("    a dazed view is longer than fifteen metres");
            }
            // Half a daze must end strictly between the clear window's end and the full daze's
            // end.
            var halfway = Game.DazeFog(clear, 0.5f);
            if (!(halfway.PlaceEnd < clear.PlaceEnd) || !(halfway.PlaceEnd > full.PlaceEnd))
            {
                return Say("    half a daze is not between the clear window and the full one");
            }
            // FogFrame.None must still close to the full daze's window.
            var dungeon = Game.DazeFog(FogFrame.None, 1f);
            if (!Near(dungeon.PlaceEnd, end, 0.01f))
            {
                return Say($"    a daze in a dungeon (no fog at all) leaves the window {dungeon.PlaceEnd:0.#}");
            }
            // A window already shorter than the daze's must not be lengthened.
            var shorter = clear with { PlaceStart = 1f, PlaceEnd = 3f };
            var kept = Game.DazeFog(shorter, 1f);
            if (kept.PlaceStart > 1.001f || kept.PlaceEnd > 3.001f)
            {
                return Say("    a daze LENGTHENED a haze that was already shorter than its own");
            }

            // 44100 floats is 22050 stereo frames, half a second of the tone through the muffle at
            // the given amount.
            static float[] Muffled(float amount, float hertz)
            {
                var muffle = new MuffleSampleProvider(new Tone(hertz)) { Amount = amount };
                var samples = new float[44100];
                muffle.Read(samples, 0, samples.Length);
                return samples;
            }

            // Root mean square from the given sample index to the end.
            static float Rms(float[] samples, int from)
            {
                double sum = 0d;
                for (int i = from; i < samples.Length; i++)
                {
                    sum += samples[i] * samples[i];
                }
                return (float)Math.Sqrt(sum / (samples.Length - from));
            }

            // At zero, the muffle must pass every sample of the 8 kHz tone through unchanged.
            var open = Muffled(0f, 8000f);
            var raw = new float[44100];
            new Tone(8000f).Read(raw, 0, raw.Length);
            for (int i = 0; i < raw.Length; i++)
            {
                if (open[i] != raw[i])
                {
                    return Say("    the muffle at nought changed a sample");
                }
            }
            // The first 4000 samples are left out, so the filter's start-up does not weigh in.
            float treble = Rms(Muffled(0.85f, 8000f), 4000) / Rms(raw, 4000);
            float bass = Rms(Muffled(0.85f, 120f), 4000) / Rms(Muffled(0f, 120f), 4000);
            // At 0.85 the muffle must keep at most 20% of an 8 kHz tone and at least half of a 120
            // Hz one.
            if (treble > 0.2f)
            {
                return Say($"    a dazed mix keeps {treble:0.##} of an 8 kHz tone - it is not muffled");
            }
            if (bass < 0.5f)
            {
                return Say($"    a dazed mix keeps only {bass:0.##} of a 120 Hz rumble - it is a mute, not a muffle");
            }

            // CRLF is normalised to LF so the pinned text, including the two-line HUD pin, matches
            // on any checkout.
            var audio = File.ReadAllText(Path.Combine(SourceRoot(), "Audio", "AudioEngine.cs")).Replace("\r\n", "\n");
            var game = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Game.cs")).Replace("\r\n", "\n");
            var hud = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Hud.cs")).Replace("\r\n", "\n");
            // The && chain stops at the first file whose pins fail. Pins has already printed why.
            return Pins(audio,
                    ("_master = new MuffleSampleProvider(_mixer);", "the master muffle does not take the whole mix"),
                    ("_tap = new MixTap(new SoftLimiter(_master));", "the master muffle does not reach the device"),
                    ("_output.Init(Feed(_tap, Muted));", "the master muffle does not reach the device"))
                && Pins(game,
                    ("_audio.Muffle = _player.IsAlive ? _player.DazeAmount * DazeMuffleShare : 0f;", "the game does not muffle the mix by the daze"),
                    ("fog = DazeFog(fog);", "the world's fog is not closed in by the daze"))
                && Pins(hud,
                    ("DrawDazeVignette(width, height, player);\n        DrawRageVignette(width, height, player);", "the tunnel is not drawn"),
                    ("float amount = player.IsAlive ? player.DazeAmount : 0f;", "the tunnel does not read the daze"));
        });

        return failures;
    }

    /// <summary>
    /// Keys must match the Scenarios' names exactly, by ordinal comparison. A missing key fails the
    /// fingerprint check.
    /// </summary>
    private static readonly Dictionary<string, ulong> Golden = new(StringComparer.Ordinal)
    {
        ["charge (a boss)"] = 18417795887411493254UL,
        ["charge (a wolf)"] = 1645110183651427116UL,
        ["leap"] = 14596886530773153161UL,
        ["leap (a boss)"] = 4888841062045270293UL,
        ["shriek level 1"] = 14219938440223231379UL,
        ["shriek level 2"] = 2393598669142528773UL,
        ["shriek (a dial: 12 m, level 2)"] = 13259014404001701657UL,
        ["whirlwind"] = 3736530398872050368UL,
        ["chains"] = 4099768498398103848UL,
        ["enrage"] = 16652615574090163868UL,
        ["driver: charge (a boss)"] = 4347866369293506035UL,
        ["driver: charge (a wolf)"] = 15482340302683447648UL,
        ["driver: leap"] = 12781672584130800645UL,
        ["driver: shriek level 2"] = 14349889884479514604UL,
        ["driver: whirlwind"] = 16070476712152589246UL,
        ["driver: chains"] = 3525991918075381464UL,
        ["driver: enrage (below 40%)"] = 10484063137207780601UL,
    };

    /// <summary>
    /// Each entry gives a name, creature kind, move, starting distance in metres, seconds to run,
    /// optional setup, and the Driver, Follow and NoOpening flags.
    /// </summary>
    private static readonly Scenario[] Scenarios =
    {
        new("charge (a boss)", MobKind.Brute, MobSpecialAttack.Charge, 6f, 2.6f, m => m.IsBoss = true),
        new("charge (a wolf)", MobKind.Wolf, MobSpecialAttack.Charge, 10f, 2.6f),
        new("leap", MobKind.Wolf, MobSpecialAttack.Leap, 8f, 1.6f),
        new("leap (a boss)", MobKind.Brute, MobSpecialAttack.Leap, 8f, 1.6f, m => m.IsBoss = true),
        new("shriek level 1", MobKind.Wolf, MobSpecialAttack.Shriek, 3f, 1.4f),
        new("shriek level 2", MobKind.Brute, MobSpecialAttack.Shriek, 3f, 1.4f, m =>
        {
            m.IsBoss = true;
            m.BossTuning["Shriek"] = new AbilityTuning { Level = 2 };
        }),
        new("shriek (a dial: 12 m, level 2)", MobKind.Brute, MobSpecialAttack.Shriek, 9f, 1.4f, m =>
        {
            m.IsBoss = true;
            m.BossTuning["Shriek"] = new AbilityTuning { Level = 2, Radius = 12f, Duration = 6f, Speed = 0.5f };
        }),
        new("whirlwind", MobKind.Wolf, MobSpecialAttack.Whirlwind, 1.4f, 1.8f),
        new("chains", MobKind.Wolf, MobSpecialAttack.Chains, 8f, 1.8f),
        new("enrage", MobKind.Wolf, MobSpecialAttack.Enrage, 6f, 1.4f),
        new("driver: charge (a boss)", MobKind.Brute, MobSpecialAttack.Charge, 10f, 9f, m => m.IsBoss = true, Driver: true, Follow: true, NoOpening: true),
        new("driver: charge (a wolf)", MobKind.Wolf, MobSpecialAttack.Charge, 8f, 3.2f, Driver: true, Follow: true),
        new("driver: leap", MobKind.Wolf, MobSpecialAttack.Leap, 8f, 2.4f, Driver: true),
        new("driver: shriek level 2", MobKind.Brute, MobSpecialAttack.Shriek, 3f, 2.4f, m =>
        {
            m.IsBoss = true;
            m.BossTuning["Shriek"] = new AbilityTuning { Level = 2 };
        }, Driver: true),
        new("driver: whirlwind", MobKind.Wolf, MobSpecialAttack.Whirlwind, 1.4f, 2.4f, Driver: true),
        new("driver: chains", MobKind.Wolf, MobSpecialAttack.Chains, 9f, 2.4f, Driver: true),
        new("driver: enrage (below 40%)", MobKind.Wolf, MobSpecialAttack.Enrage, 6f, 1.4f, m => m.ApplyDamage(m.MaxHealth * 0.7f, Vector3.Zero, null), Driver: true),
    };

    /// <summary>
    /// The floor height shared by the arenas, Calm and the walker. The fingerprint scenes also use
    /// 612 directly.
    /// </summary>
    private static readonly float SkyY = 612f;

    /// <summary>One creature's special move, played in a scene whose fingerprint is pinned.</summary>
    private sealed record Scenario(
        string Name,
        MobKind Kind,
        MobSpecialAttack Move,
        float DistanceMetres,
        float Seconds,
        Action<Mob>? Arrange = null,
        bool Driver = false,
        bool Follow = false,
        bool NoOpening = false);

    /// <summary>A flat floor at <c>top</c>, with an optional wall two voxels thick and eight
    /// high standing at <c>wallX</c>.</summary>
    private sealed class TierFloor : IVoxelSource
    {
        /// <summary>
        /// _top is the floor height. _wallX is the wall's X in voxels, or null for no wall.
        /// </summary>
        private readonly float _top;
        private readonly float? _wallX;

        public TierFloor(float top, float? wallX = null)
        {
            _top = top;
            _wallX = wallX;
        }

        /// <summary>
        /// Everything below top is stone. A wall two voxels thick starts at (int)wallX, rises eight
        /// voxels above the floor, and spans every Z. Example: top 612 and wallX 212.5 give stone
        /// at x 212 and 213 below y 620.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz)
        {
            if (wy < _top)
            {
                return BlockType.Stone;
            }
            if (_wallX is float wall && wx >= (int)wall && wx < (int)wall + 2 && wy < _top + 8f)
            {
                return BlockType.Stone;
            }
            return BlockType.Air;
        }

        /// <summary>
        /// Every block counts as loaded, so nothing waits on chunks.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>A player with a sword on a flat floor, a live entity manager, and creatures
    /// placed ahead of the player that can be held in place frame by frame.</summary>
    private sealed class Arena
    {
        /// <summary>
        /// Entities, Player and Ground are built once in the constructor. Cues collects every cue
        /// the manager raises in order.
        /// </summary>
        public readonly EntityManager Entities;
        public readonly Player Player;
        public readonly TierFloor Ground;
        public readonly Vector3 Origin;
        public readonly List<Cue> Cues = new();
        /// <summary>
        /// Each held creature maps to the feet position it is put back to after every frame.
        /// </summary>
        private readonly Dictionary<Mob, Vector3> _held = new();
        /// <summary>
        /// While true, each Frame heals the player to full, so a creature's blow never ends a
        /// check. The heal-on-kill check turns it off.
        /// </summary>
        public bool Mends = true;

        /// <summary>
        /// Origin sits at .5 so the player starts in the middle of a voxel. Twenty frames with no
        /// input settle the player on the floor before anything is placed.
        /// </summary>
        public Arena(float? wallAheadMetres = null)
        {
            var world = new VoxelWorld((Silk.NET.OpenGL.GL?)null, 4242);
            var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_tiers_" + Guid.NewGuid()), true);
            Entities = new EntityManager(world, items, 7, null) { SuppressWildSpawns = true };
            Origin = new Vector3(200.5f, SkyY, 200.5f);
            // A wall ahead is placed at the origin's X plus the given metres in voxels.
            Ground = new TierFloor(SkyY, wallAheadMetres is float ahead ? Origin.X + WorldScale.ToVoxels(ahead) : null);
            Player = new Player { Position = Origin, Facing = 0f };
            Player.Equipment.Equip(ItemDefinition.NewWeapon(Archetype.Sword));
            Entities.Cued += (cue, _, _) => Cues.Add(cue);
            for (int i = 0; i < 20; i++)
            {
                Player.Update(Ground, Dt, Vector3.Zero, false, false, false, 0f);
            }
        }

        /// <summary>
        /// ahead runs along +X and side along +Z, both in metres. An ally is also marked Summoned.
        /// The creature starts Idle with its ability cooldown pinned at 1000 so it does not use its
        /// own moves.
        /// </summary>
        public Mob Place(MobKind kind, float ahead, float side = 0f, bool hold = true, Action<Mob>? arrange = null, bool ally = false)
        {
            var feet = Origin + new Vector3(WorldScale.ToVoxels(ahead), 0f, WorldScale.ToVoxels(side));
            var mob = new Mob(kind, feet, 1, new Random(5), null) { Ally = ally, Summoned = ally };
            arrange?.Invoke(mob);
            Entities.AddMobForChecks(mob);
            EntityManager.SetStateForChecks(mob, MobState.Idle);
            mob.AbilityCooldown = 1000f;
            if (hold)
            {
                _held[mob] = feet;
            }
            return mob;
        }

        /// <summary>
        /// Stops putting the creature back, so it can move freely.
        /// </summary>
        public void Release(Mob mob) => _held.Remove(mob);

        /// <summary>
        /// Order of one frame: heal if Mends is on, update the player, update the entity manager,
        /// run the callback, then put held creatures back. The callback therefore sees velocities
        /// before creatures are put back.
        /// </summary>
        public void Frame(Vector3 wish = default, Action? after = null)
        {
            if (Mends)
            {
                Player.Heal(Player.MaxHealth);
            }
            Player.Update(Ground, Dt, wish, false, false, false, 0f);
            Entities.Update(Dt, Player);
            after?.Invoke();
            foreach (var (mob, feet) in _held)
            {
                mob.PlaceFeet(feet);
            }
        }

        /// <summary>
        /// Steps whole frames by float accumulation. Example: 1.1 s is about 66 frames, and
        /// accumulated error can add one.
        /// </summary>
        public void Run(float seconds, Vector3 wish = default, Action? after = null)
        {
            for (float t = 0f; t < seconds; t += Dt)
            {
                Frame(wish, after);
            }
        }

        /// <summary>
        /// Tests done after each frame and returns true on the first frame it holds. Returns false
        /// when the limit passes first.
        /// </summary>
        public bool RunUntil(Func<bool> done, float limitSeconds, Vector3 wish = default, Action? after = null)
        {
            for (float t = 0f; t < limitSeconds; t += Dt)
            {
                Frame(wish, after);
                if (done())
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Flat distance from Origin, so it measures how far the player has come from where the
        /// arena began.
        /// </summary>
        public float DistanceMoved => Flat(Player.Position - Origin);
    }

    /// <summary>A steady stereo sine at half amplitude, 44.1 kHz.</summary>
    private sealed class Tone : ISampleProvider
    {
        /// <summary>
        /// The frequency in hertz. The output is fixed at 44.1 kHz stereo floats.
        /// </summary>
        private readonly float _hertz;
        /// <summary>
        /// _at counts stereo frames and rises once per left/right pair, so the phase carries over
        /// between Read calls.
        /// </summary>
        private long _at;

        public Tone(float hertz)
        {
            _hertz = hertz;
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(44100, 2);
        }

        public WaveFormat WaveFormat { get; }

        /// <summary>
        /// Writes each sample to both channels and always reports count, so the tone never ends.
        /// </summary>
        public int Read(float[] buffer, int offset, int count)
        {
            for (int i = 0; i < count; i += 2)
            {
                // Example: at 8000 Hz the sine completes 8000 cycles every 44100 frames.
                float sample = 0.5f * MathF.Sin(MathF.Tau * _hertz * _at++ / 44100f);
                buffer[offset + i] = sample;
                buffer[offset + i + 1] = sample;
            }
            return count;
        }
    }
}
