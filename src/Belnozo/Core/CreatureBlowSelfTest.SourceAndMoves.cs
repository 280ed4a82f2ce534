using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Text.RegularExpressions;
using Belnozo.Animation;
using Belnozo.Audio;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Held = Belnozo.Rendering.CharacterRig.HeldStyle;

namespace Belnozo.Core;

public static partial class CreatureBlowSelfTest
{
    /// <summary>Reads the source files and pins the lines that draw a creature's blow: the mob's
    /// chain and cut, the person's state, the creature's fold, its turned facing and its floor
    /// guard. A suite that cannot find the source says so and fails.</summary>
    static bool TheSourceReadsTheCue()
    {
        // The span of `text` that opens at `from` and ends where `to` begins, or runs to the end
        string Between(string text, string from, string to)
        {
            // An empty span makes every Contains pin on it fail, so a renamed method signature is
            // reported rather than passed over.
            int at = text.IndexOf(from, StringComparison.Ordinal);
            if (at < 0) return "";
            int stop = text.IndexOf(to, at, StringComparison.Ordinal);
            // With no end marker the span runs to the end of the file, so a pin can then match
            // text that lies past the method it names.
            return stop < 0 ? text[at..] : text[at..stop];
        }

        // Every pin reads source text, so a missing root fails the whole suite instead of letting
        // it pass with nothing checked.
        string root = SourceRoot();
        if (!Directory.Exists(root))
        {
            return Fail($"the source is not where the suite looks for it ({root}) - the pins cannot be held");
        }

        string mob = CodeOf("Entities/Mob.cs");                              // R-e/R-f/R-g/R-h/R-i/R-j
        string renderer = CodeOf("Rendering/SceneRenderer.cs");             // R-e/R-f/R-g
        string designed = CodeOf("Rendering/DesignedMobRig.cs");          // R-g/R-i
        string hold = CodeOf("Rendering/CreatureHold.cs");                  // R-g

        var problems = new List<string>();
        // Failures are collected rather than returned at once, so one run lists every pattern that
        // no longer matches.
        void Pin(bool holds, string what)
        {
            // Collect, do not stop at the first: one run says every word that moved
            if (!holds)
            {
                problems.Add(what);
            }
        }

        // Mob.cs: R-h (the chain's one question, never a free-running count) and the blow's cut.
        Pin(!Regex.IsMatch(mob, @"\bInCombo\b"),
            "Mob.cs still calls SwingStyles.InCombo - the free-running combo");
        // Exactly two: the windup and a story's blow. A third caller, or one that skips BeginBlow,
        // moves this count.
        Pin(Regex.Matches(mob, @"\bBeginBlow\(\);").Count == 2,
            "Mob.cs does not begin both the windup and a story's blow through BeginBlow()");
        Pin(Regex.IsMatch(mob,
            @"BlowAt\(set, RunPosition\(_blows, run, Math\.Max\(1, tuning\.MobBlowsBeforeBreather\)\), run\)"),
            "Mob.cs does not walk BlowAt(set, RunPosition(_blows, run, dial), run)");
        Pin(Regex.IsMatch(mob, @"MobBlowsBeforeBreather >= 2\) _blows = 0;"),
            "Mob.cs does not take the count back at a breather that follows a run of two or more");
        Pin(Regex.IsMatch(mob, @"_blowsSinceBreath = 0;\s*_blows = 0;"),
            "Mob.cs does not take the count back when the creature stands down");
        // At least four: a flinch, a stand-down, a break and a blow begun mid-recovery. Extra cuts
        // are allowed.
        Pin(Regex.Matches(mob, @"\bCutBlow\(\);").Count >= 4,
            "Mob.cs does not cut the blow at a flinch, a stand-down, a break and a blow begun mid-recovery");

        // SceneRenderer.cs, the person's side: R-e (both phases) and R-f (the cue carried over).
        string person = Between(renderer, "private static CharacterState PersonStateOf(Mob mob)",
            "internal static float PersonGrow");
        Pin(person.Contains("IsSwinging: mob.IsBlowing"),
            "PersonStateOf does not read IsBlowing (windup AND recovery)");
        Pin(person.Contains("SwingProgress: mob.BlowProgress"),
            "PersonStateOf does not read the blow's clock");
        Pin(person.Contains("Cue: mob.BlowCue"),
            "PersonStateOf does not carry the mob's cue");
        Pin(person.Contains("Sheath: Sheaths.SlotFor(held)"),
            "PersonStateOf does not carry the sheath slot the rule decides");   // R-i: the chip draws it

        // The creature's side: the fold seam (R-e both phases, R-f), the turn it writes (R-g) and
        // the rig overload that hands over the grip (R-i).
        string fold = Between(renderer, "internal static CreatureFrame CreatureFrameOf(Mob mob, in CreatureOverlay folded",
            "internal static float WindupSwell");
        Pin(fold.Contains("Swinging: mob.IsBlowing")
                && fold.Contains("SwingProgress: mob.BlowProgress"),
            "CreatureFrameOf does not read the blow's clock");
        Pin(fold.Contains("Cue: mob.BlowCue"),
            "CreatureFrameOf does not carry the mob's cue");
        Pin(fold.Contains("CreatureHold.SwingTurnOf(state, arm)"),
            "CreatureFrameOf does not write the turn from the grip");
        // \s* lets the arguments be split across lines without breaking the pin.
        Pin(Regex.IsMatch(renderer, @"rig\.BuiltHeight,\s*rig\.Grip\)"),
            "the rig overload of CreatureFrameOf does not hand over the rig's grip");

        // DesignedMobRig.cs: R-g - the trunk's drawn facing.
        Pin(designed.Contains("float facing = CreatureHold.DrawnFacing(mob);")
                && !Regex.IsMatch(designed, @"CreateRotationY\(-mob\.Facing\)")
                && !Regex.IsMatch(designed, @"Transform\(mob\.Facing"),
            "DesignedMobRig draws the trunk on the un-turned facing");
        // R-i: the limbs are drawn on the turned facing.
        Pin(Regex.IsMatch(hold, @"LimbMatrix\(joint, pose\.Swing, DrawnFacing\(mob\)"),
            "LimbMatrixFor draws the limbs on the un-turned facing");
        // R-i: the weapon's own offset roots on the same facing.
        Pin(Regex.IsMatch(hold, @"float facing = DrawnFacing\(mob\);"),
            "HeldItemTransform's root is on the un-turned facing");
        // The arm's yaw is the blow's heading less the body's turn, so the turn is never counted
        // twice on the weapon.
        Pin(Regex.IsMatch(hold, @"yaw = blow\.Yw - mob\.SwingTurn;"),
            "the creature's weapon arm's yaw is not the blow's heading less the body's turn");
        // Exactly once, so a second guard that lifts the pitch again fails here.
        Pin(Regex.Matches(hold, @"\bFloorGuardPitch\(").Count == 1,
            "CreatureHold does not call the floor guard exactly once");
        Pin(Regex.IsMatch(hold, @"FloorGuardPitch\(hand\.Y / WorldScale\.VoxelsPerMetre, length, pitchZ, floor\)"),
            "MeleeGrip does not call the guard with the creature's own hand height");
        // Two or more, one for each hand's held transform.
        Pin(Regex.Matches(designed, @"FilledHigh\.Y").Count >= 2,
            "DesignedMobRig does not hand the weapon's real length (FilledHigh) to both hands' held transforms");

        foreach (string problem in problems)
        {
            Console.WriteLine($"    {problem}");
        }
        if (problems.Count == 0)
        {
            Console.WriteLine("    the mob, the person's state, the creature's fold, its turned facing and its guard are wired as the design says");
        }
        // True only when every pin held. The lines above have already printed each one that did
        // not.
        return problems.Count == 0;
    }

    static int RunMoves() => 0
        + Check("a move thrown on the back of a blow ends it (the real driver, a designed creature and a person, the ground slam from the recovery): no frame under the clip is drawn as a blow, the body leads out of the cut, at the clip's full weight the arm and the blade are the clip's, nothing pops as the clip begins or after it ends, the AI's recovery is still served and earns no second lead-out; a super leap and a story's clip end it too", AMoveEndsTheBlow)
        + Check("a replace clip that takes a creature's arm takes the blow's line and blade with it: at weight 0 the blow to the bit, at full weight what the clip alone draws, a fade between and not a switch - through every blow and lead-out of the four sets", AClipTakesTheBlowsLine);

    /// <summary>The clips the renderer reads, beside every other clip on disk (see RunHold).</summary>
    static void LoadClips()
    {
        AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), new SoundBank(Paths.Sfx).Has);
    }

    static string Pops(List<float[]> frames, int k, string[] channels, string @where)
    {
        // A step at k is only judged with at least two steps before it and one after. Near either
        // end there is no fair neighbourhood, so null means "no verdict", not "smooth".
        if (k < 2 || k + 1 >= frames.Count)
        {
            return null;
        }

        for (int c = 0; c < channels.Length; c++)
        {
            // Each column is weighted by the length of its channel name. With "arm" that is 3 and
            // with "blade" 5, so a threshold tuned for one channel is not the same for another.
            float at(int n) => MathF.Abs(frames[n][c]) * channels[c].Length; // the blade is angles: scale to roughly chord
            float step = at(k);
            float neighbour = 0f;
            // The neighbourhood is up to three steps either side, clipped to the frames. It starts
            // at 1 because step 0 has no previous frame.
            for (int n = Math.Max(1, k - 3); n <= Math.Min(frames.Count - 1, k + 3); n++)
            {
                if (n != k) neighbour = MathF.Max(neighbour, at(n));
            }

            // A pop is a step more than one and a half times the largest nearby step, plus 0.02.
            // With neighbours at 0.10 the bound is 0.17, so 0.18 is a pop. The 0.02 keeps
            // near-still channels from tripping on noise.
            if (step > 1.5f * neighbour + 0.02f)
            {
                // This starts at 1 because each entry reads frame n-1.
                IEnumerable<string> nearby = Enumerable.Range(Math.Max(1, k - 4), Math.Min(frames.Count - 1, k + 6) - Math.Max(1, k - 4))
                    .Select(n => $"{channels[c]} {frames[n - 1][c]:0.00}->{frames[n][c]:0.00}");
                IEnumerable<string> dial = Enumerable.Range(Math.Max(0, k - 4), Math.Min(frames.Count, k + 6) - Math.Max(0, k - 4))
                    .Select(n => $"{frames[n][0]:0.00}/{frames[n][1]:0.00}");
                return $"{where}: the {channels[c]} pops - it steps {step:0.000} against its neighbours' {neighbour:0.000} " +
                    $"(the steps about it: {string.Join(" ", nearby)}; the frames: {string.Join(" ", dial)})";
            }
            // "blade" covers this column and the next two, so only its first column is tested and
            // the loop skips the other two.
            if (channels[c] == "blade") c += 2;
        }

        return null;
    }

    /// <summary>R-e, R-f, R-h, R-i - a move ENDS the blow it lands on the back of: the ground slam
    /// thrown from the recovery, on the designed creature and on a person; a super leap from a drawn
    /// recovery; and a story's replace clip begun mid-recovery, which ends it within the tick.</summary>
    static bool AMoveEndsTheBlow()
    {
        LoadClips();
        // The move: one replace-blend clip that holds the body while it plays (CharacterRig.Move).
        AnimationClip move = SpecialMoves.CreatureClipFor(MobSpecialAttack.GroundSlam, brawler: false);
        // The fixture needs a clip that both holds the body and replaces the arms. Without one the
        // rest would test nothing, so it fails outright.
        if (move is null || move.Move == MoveKind.None || move.Blend != BlendMode.Replace)
        {
            return Fail("no ground slam clip that holds the body and replaces the arms is loaded - the fixture cannot throw one");
        }

        CombatConfig tuning = CombatTuning.Current;
        // The shipped brute at twice its size, its special attacks cleared so that the AI's timer
        // fires none of them mid-chain.
        MobBlueprint print = Design("brute", new MobStatOverride {SizeMultiplier = 2f});
        // With the special attacks cleared, the AI timer cannot fire one mid-chain and end the
        // blow for its own reasons.
        print.SpecialAttacks.Clear();
        if (MobArms.WeaponGrip(print) is not { } grip)
        {
            return Fail("the shipped brute has no weapon grip");
        }
        CreatureHold.Metrics body = CreatureHold.MeasureBody(print);
        ItemDefinition item = Item("stone_shortsword");
        ItemFrame model = HeadlessModels.Weapon(item).Frame;
        float itemScale = RangedHold.ItemScaleFor(item) * CreatureHold.WeaponSizeFor(print);
        Held style = SceneRenderer.CarryStyleFor(item, aiming: false, reloading: false, throwing: false);
        string[] creatureChannels = { "arm", "arm yaw", "blade" };
        string[] personChannels = { "arm", "arm yaw", "waist twist", "turn", "shift" };
        var summary = new List<string>();

        // The ground slam from the recovery: the designed creature, then a person - both run
        if (!(SlamFromTheRecovery(false, tuning, print, grip, body, item, model, itemScale, style, creatureChannels, personChannels, summary)
              & SlamFromTheRecovery(true, tuning, print, grip, body, item, model, itemScale, style, creatureChannels, personChannels, summary)))
        {
            return false;
        }

        // A super leap thrown from a drawn recovery ends the blow on the spot; the driver is
        // ticked every 1/120 s
        Fighter leaper = new Fighter(PersonKind(1.2f), item, 1f / 120f, 0.4f, 1, 64f, null);
        // 3600 ticks at 1/120 s is 30 s of play to reach a recovery past 30%.
        if (!leaper.Until(fighter => fighter.Mob.State == MobState.Recover && fighter.Mob.IsBlowing && fighter.Mob.RecoverFraction > 0.3f, 3600))
        {
            return Fail("the super leap fixture never reached a drawn recovery");
        }
        float recovered = leaper.Mob.BlowProgress;
        leaper.Mob.SuperLeap(leaper.Stand + new Vector3(WorldScale.ToVoxels(12f), 0f, 0f), 1f, false);
        SwingCue leapCue = leaper.Mob.BlowCue;
        // Ending on the spot means: no longer blowing, the cue's last entry still the blow at the
        // progress it had reached, and the cut lead-out length taken from tuning.
        if (leaper.Mob.IsBlowing
            || leapCue.Last.Kind != EntryKind.Blow
            || MathF.Abs(leapCue.Last.Progress - recovered) > 1e-4f
            || MathF.Abs(leapCue.LeadSeconds - tuning.SwingCutLeadSeconds) > 1e-6f)
        {
            return Fail($"a super leap thrown from the recovery left the blow drawn {leaper.Mob.IsBlowing} (cue Last {leapCue.Last.Kind} at {leapCue.Last.Progress:0.000}, the recovery was at {recovered:0.000}) - it is not ended on the spot");
        }

        // A story's replace clip begun mid-recovery ends the blow within the tick
        AnimationClip shock = AnimationLibrary.TryGet("shock");
        if (shock is null || shock.Blend != BlendMode.Replace)
        {
            return Fail("no replace clip 'shock' to start as a story's");
        }
        Fighter story = new Fighter(PersonKind(1.2f), item, 1f / 120f, 0.4f, 1, 64f, null);
        Mob scripted = story.Mob;
        scripted.Scripted = true;
        scripted.BeginScriptedSwing();
        bool struck = false;
        // Up to 600 ticks, which is 5 s, to reach the scripted strike.
        for (int tick = 0; tick < 600 && !struck; tick++)
        {
            scripted.Update(story.World, story.Dt, story.Walker, true);
            struck = scripted.SwingScripted(story.Dt);
        }
        // Ten more ticks carry the creature into the recovery, so the clip lands part-way through
        // it and not on the strike.
        for (int tick = 0; tick < 10; tick++)
        {
            scripted.Update(story.World, story.Dt, story.Walker, true);
        }
        if (!struck || !scripted.IsBlowing)
        {
            return Fail("the story's creature is not part-way through a drawn recovery");
        }
        float storyRecovered = scripted.BlowProgress;
        scripted.Animation.Start(shock, null);
        scripted.Update(story.World, story.Dt, story.Walker, true);
        SwingCue storyCue = scripted.BlowCue;
        // The held progress may not fall behind where the recovery was, nor reach 1, which would
        // mean the blow ran out instead of being cut.
        if (scripted.IsBlowing
            || storyCue.Last.Kind != EntryKind.Blow
            || storyCue.Last.Progress < storyRecovered - 1e-4f
            || storyCue.Last.Progress >= 1f
            || MathF.Abs(storyCue.LeadSeconds - tuning.SwingCutLeadSeconds) > 1e-6f)
        {
            return Fail($"a story's replace clip begun mid-recovery left the blow drawn {scripted.IsBlowing} a tick on (cue Last {storyCue.Last.Kind} at {storyCue.Last.Progress:0.000}, lead {storyCue.LeadSeconds:0.000} s; the recovery was at {storyRecovered:0.000})");
        }

        foreach (string line in summary)
        {
            Console.WriteLine($"    {line}");
        }
        Console.WriteLine("    a super leap from the recovery ends the blow on the spot; a story's clip begun mid-recovery ends it within the tick");
        return true;
    }

    /// <summary>A replace clip that takes the creature's arm takes the blow's line and blade with
    /// it: at weight 0 the creature is drawn as with no clip, at full weight as the clip alone, and
    /// between the two a fade, not a switch - through every blow and lead-out of the sets.</summary>
    static bool AClipTakesTheBlowsLine()
    {
        CombatConfig tuning = CombatTuning.Current;
        // Five creature tests on the clip fade (from weight 0 through the end of this method) each
        // fail on first mismatch and name the circumstance.
        MobBlueprint print = Hanger(2f, 18, 13);
        CreatureHold.Metrics body = CreatureHold.MeasureBody(print);
        if (MobArms.WeaponGrip(print) is not { } grip)
        {
            return Fail("the fixture creature has no weapon grip");
        }

        int cases = 0;
        float worstBareTurn = 0f;      // the widest gap between full weight and the clip alone
        float worstFade = 0f;          // widest pop during any fade, in even shares of it
        float worstFadeAngle = 0f;     // and the widest swing of the blade the fade ALONE produced
        foreach (SwingSet set in Sets)
        {
            ItemDefinition one = Item(set switch
            {
                SwingSet.Sword1H => "stone_shortsword",
                SwingSet.Sword2H => "iron_arming_sword",
                SwingSet.Axe1H => "flint_hand_axe",
                SwingSet.Spear => "steel_tipped_spear",
                _ => "iron_felling_axe"
            });
            ItemFrame model = HeadlessModels.Weapon(one).Frame;
            float itemScale = RangedHold.ItemScaleFor(one) * CreatureHold.WeaponSizeFor(print);
            CharacterRig.HeldStyle style = SceneRenderer.CarryStyleFor(one, aiming: false, reloading: false, throwing: false);

            // The weapon as the creature's rig holds it
            Matrix4x4 Held(CreatureHold.ShooterState shooter) => CreatureHold.HeldItemTransform(in grip, in shooter, in body, style,
                model.WorldHeight, itemScale, model.LocalPivot, model.Scale, (MobGrip?)null, model.FilledHigh.Y, false);

            // Shared by every step of the set: the chain length and the lead-out seconds,
            // two-handed or one-handed.
            int chain = SwingSets.ChainLength(set, tuning);
            float chip = SwingSets.BothHands(set) ? tuning.SwingLeadSecondsTwoHand : tuning.SwingLeadSecondsOneHand;
            for (int step = 0; step < SwingContact.BlowCount(set); step++)
            {
                // Through the blow: three points of its clock, at two walking states
                var points = new List<(string NamedAs, CreatureHold.ShooterState Poses)>();
                foreach (float walking in new[] { 0f, 0.8f })
                {
                    foreach (float progress in new[] { 0.15f, 0.5f, 0.85f })
                    {
                        points.Add(($"the {Named(set, step)} at {progress:0.00}, walking {walking:0.0}",
                            Swinging(one.Archetype, set, step, progress, walking, 0.8f, chain, default, 0f)));
                    }
                    // And through its lead-out: one that ran out and one cut at 0.4
                    points.Add(($"the lead-out of the {Named(set, step)} (ran out), walking {walking:0.0}",
                        LeadingOut(one.Archetype, set, step, 1f, 0.3f * chip, chip, chain, walking, 0.8f, default, 0f)));
                    // A cut lead-out uses the cut lead time, not the set's own.
                    points.Add(($"the lead-out of the {Named(set, step)} (cut at 0.4), walking {walking:0.0}",
                        LeadingOut(one.Archetype, set, step, 0.4f, 0f, tuning.SwingCutLeadSeconds, chain, walking, 0.8f, default, 0f)));
                }

                foreach ((string name, CreatureHold.ShooterState bare) in points)
                {
                    foreach (float clipArm in new[] { -1.1f, 0.6f })
                    {
                        // The point under a replace clip that takes the arm, at the given weight
                        CreatureHold.ShooterState At(float weight)
                        {
                            CreatureHold.ShooterState clipped = bare with
                            {
                                Clip = new CreatureOverlay { Arms = clipArm, HasArms = true },
                                ClipWeight = weight,
                                ClipReplaces = true
                            };
                            // The turn is recomputed from the clipped state because the clip's arm
                            // and weight change it. A stale turn from the bare state would show as
                            // a jump in the fade.
                            return clipped with { SwingTurn = CreatureHold.SwingTurnOf(clipped, grip) };
                        }

                        // The no-clip reference gets its turn the same way, so weight 0 can be
                        // compared to the bit.
                        CreatureHold.ShooterState shooter = bare with { SwingTurn = CreatureHold.SwingTurnOf(bare, grip) };

                        string circumstance = $"{name}, under a clip with the arm at {clipArm:0.0}";
                        CreatureHold.ShooterState said = At(0f);
                        // Exact equality is intended: at weight 0 the clip must not change the
                        // limb pose or the held matrix at all.
                        if (CreatureHold.PoseLimb(MobPartKind.Arm, grip.ArmOrder, grip, said, (MobGrip?)null)
                                != CreatureHold.PoseLimb(MobPartKind.Arm, grip.ArmOrder, grip, shooter, (MobGrip?)null)
                            || Held(said) != Held(shooter))
                        {
                            return Fail($"{circumstance}: at weight 0 the creature is not drawn as it is with no clip");
                        }

                        CreatureHold.ShooterState off = At(1f);
                        // The clip alone: not swinging, no cue and no turn. At full weight the
                        // creature must draw exactly this.
                        CreatureHold.ShooterState alone = off with
                        {
                            Swinging = false,
                            Cue = default,
                            SwingTurn = 0f
                        };
                        CreatureHold.LimbPose itsOwn = CreatureHold.PoseLimb(MobPartKind.Arm, grip.ArmOrder, grip, off, (MobGrip?)null),
                                 theClips = CreatureHold.PoseLimb(MobPartKind.Arm, grip.ArmOrder, grip, alone, (MobGrip?)null);
                        if (MathF.Abs(itsOwn.Swing - theClips.Swing) > 1e-5f || MathF.Abs(itsOwn.Yaw - theClips.Yaw) > 1e-5f)
                        {
                            return Fail($"{circumstance}: at full weight the weapon arm is {itsOwn.Swing:0.0000}/{itsOwn.Yaw:0.0000}, the clip alone draws {theClips.Swing:0.0000}/{theClips.Yaw:0.0000} - the blow's line outlives the clip that took the arm");
                        }

                        Matrix4x4 fullW = Held(off), noW = Held(alone);
                        float mismatch = MathF.Max(
                            Apart(RotationOf(fullW), RotationOf(noW)), Vector3.Distance(fullW.Translation, noW.Translation));
                        worstBareTurn = MathF.Max(worstBareTurn, mismatch);
                        // 1e-3 bounds both the rotation gap and the translation gap, whichever is
                        // larger.
                        if (mismatch > 1e-3f)
                        {
                            return Fail($"{circumstance}: at full weight the weapon is {mismatch:0.0000} off what the clip alone draws - its blade keeps the blow's attitude");
                        }

                        var hands = new List<Vector3>();
                        var spines = new List<Vector3>();
                        // 41 poses give 40 steps across weights 0 to 1.
                        for (int i = 0; i <= 40; i++)
                        {
                            CreatureHold.ShooterState pose = At(i / 40f);
                            hands.Add(CreatureHold.WeaponHand(grip, pose, body));
                            spines.Add(Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, Held(pose))));
                        }

                        // Continuous through the fade: no one step may move more than four times an
                        // even share of the whole move, plus a small floor for each mover.
                        foreach ((string what, Func<int, float> stepAt) in new (string, Func<int, float>)[] {
                            ("hand", k => Vector3.Distance(hands[k], hands[k - 1])), // metres per step
                            ("blade", k => MathF.Acos(Math.Clamp(Vector3.Dot(spines[k], spines[k - 1]), -1f, 1f)))
                        })
                        {
                            float total = 0f, max = 0f;
                            int wildest = 0;
                            for (int i = 1; i <= 40; i++)
                            {
                                float moved = stepAt(i);
                                total += moved;
                                if (moved > max) { max = moved; wildest = i; }
                            }

                            // For example, a blade that travels 0.8 rad gives an even share of
                            // 0.02, and the bound is 4 × 0.02 + 0.002 = 0.082 rad per step. The
                            // floors are 0.01 for the hand and 0.002 for the blade.
                            float even = total / 40f, bound = 4f * even + (what == "hand" ? 0.01f : 0.002f);
                            if (max > bound)
                            {
                                return Fail($"{circumstance}: the {what} jumps {max:0.0000} at step {wildest} of 40 of the fade, an even share is {even:0.0000} - it is switched, not faded");
                            }
                            // The ratio is only taken when the fade moves at all, to keep a
                            // near-zero share from blowing it up.
                            if (even > 1e-4f)
                            {
                                worstFade = MathF.Max(worstFade, max / even);
                            }

                            if (what == "blade")
                            {
                                worstFadeAngle = MathF.Max(worstFadeAngle, total);
                            }
                        }

                        cases++;
                    }
                }
            }
        }

        // If no blade fade turned at least 1 rad, the clip never pulled the weapon away from the
        // blow, and the smoothness checks above would have passed on no motion.
        if (worstFadeAngle < 1f)
        {
            return Fail($"FLOOR: the widest blade fade turned the weapon {worstFadeAngle:0.000} rad - the fixture puts the clip nowhere the blow was not");
        }

        Console.WriteLine($"    {cases} blows and lead-outs under two clip arms: weight 0 is no clip to the bit, full weight is the clip alone ({worstBareTurn:0.00000} off), a fade between (widest step {worstFade:0.00} x an even share over 40; the blade travels up to {worstFadeAngle:0.00} rad)");
        return true;
    }

    static int RunP10G() => 0
        + Check("R-j a flinch in the recovery leads out of the recovery pose (P10G): the cue keeps the blow where the recovery had got to for swingCutLeadSeconds and is no longer drawn at 0.25 s into the freeze, the person's first lead-out pose is the recovery's last and no frame pops - and the AI's recovery, its freeze and the chain go on exactly as before", AFlinchInTheRecoveryLeadsOut);

    static CombatConfig FlinchEveryHit()
    {
        // The serialize and deserialize round trip makes a separate CombatConfig, so the flinch
        // chance set below is not written into CombatTuning.Current.
        CombatConfig tuning = JsonSerializer.Deserialize<CombatConfig>(JsonSerializer.Serialize(CombatTuning.Current, (JsonSerializerOptions)null), (JsonSerializerOptions)null);
        // A chance of 1 makes every hit flinch, so the recovery flinch always happens.
        tuning.MobFlinchChance = 1f;
        return tuning;
    }
}
