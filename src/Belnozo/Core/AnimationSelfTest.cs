/*
 * Runs a console self-check suite over the animation clips and the combat moves built on them,
 * with no window or renderer. Run calls Check once per scenario. Each scenario is a lambda that
 * returns true or false, and it prints its own detail lines before failing. Check turns a throw
 * into a failure and prints pass or FAIL with the scenario's name, and Run adds up the failures
 * and returns the count. Several scenarios load the shipped clips into the static
 * AnimationLibrary, and later ones read clips through TryGet or Clips without loading again, so
 * the order of the scenarios matters. The helpers at the bottom supply voxel ground readers, swing
 * poses and a tuned ground slam that the scenarios share.
 */
namespace Belnozo.Core;

/// <summary>
/// Self-checks for the animation system and the moves built on it (no window, no GL).
/// <para>
/// Every swing tempo, jump timing and step cadence ships as JSON; this proves
/// the sampler holds its ends, that events fire exactly once whether a frame
/// is fast or slow, and that every shipped clip parses cleanly against the
/// sound bank as it stands.
/// </para>
/// </summary>
public static class AnimationSelfTest
{
    /// <summary>
    /// The folder of shipped clip JSON, rebuilt from Paths.ContentRoot on every read. It is the
    /// folder handed to each AnimationLibrary.Load call below.
    /// </summary>
    private static string Animations =>
        Path.Combine(Paths.ContentRoot, "animations");

    /// <summary>
    /// Runs every scenario in sequence and returns how many failed, 0 when all pass, after printing
    /// a one-line summary. The scenarios share no locals. They do share the static AnimationLibrary
    /// and static counters such as EntityManager.SlamCount, so a scenario that reads clips by id
    /// relies on an earlier Load having filled the library.
    /// </summary>
    public static int Run()
    {
        // Each Check adds 0 or 1, so this ends as the count of failing scenarios, not of failing
        // assertions inside them.
        int failures = 0;

        failures += Check("every shipped clip loads with zero errors, and every starter is present", () =>
        {
            // The bank lists what content/sfx holds. Its Has method is the sound test Load applies
            // to sound events, so a clip naming a missing sound ends up in LastErrors.
            var bank = new Belnozo.Audio.SoundBank(Paths.Sfx);
            // This is the first Load in the run. The sampler, overlay, creature-degradation and
            // move-reading scenarios further down call TryGet and Clips without loading, so they
            // read the library this call filled.
            Belnozo.Animation.AnimationLibrary.Load(AnimationSelfTest.Animations, bank.Has);
            // Any validation error in any file fails the scenario, but only after printing all of
            // them, so one run shows every broken clip rather than just the first.
            if (Belnozo.Animation.AnimationLibrary.LastErrors.Count > 0)
            {
                foreach (var error in Belnozo.Animation.AnimationLibrary.LastErrors)
                    Console.WriteLine("    " + error);
                return false;
            }

            // These are nine ids that later scenarios fetch by name with a null-forgiving TryGet.
            // A missing file would otherwise surface there as a NullReferenceException caught by
            // Check, instead of as this readable line.
            foreach (var id in new[] { "jump", "land", "leap", "whirlwind", "chains", "boulderheave", "groundslam", "fissure", "summonkin" })
            {
                if (Belnozo.Animation.AnimationLibrary.TryGet(id) == null)
                {
                    Console.WriteLine($"    content/animations has no {id}.json");
                    return false;
                }
            }

            // Every move a creature can perform has a clip that declares it.
            foreach (var move in Enum.GetValues<Belnozo.Animation.MoveKind>())
            {
                // None is skipped. Every other member of MoveKind must be the Move of at least one
                // loaded clip.
                if (move == Belnozo.Animation.MoveKind.None) continue;
                // Set by the inner scan as soon as any clip's Move matches; the scan stops at that
                // first match.
                bool declared = false;
                foreach (var id in Belnozo.Animation.AnimationLibrary.Ids)
                {
                    var clip = Belnozo.Animation.AnimationLibrary.TryGet(id);
                    if (clip != null && clip.Move == move) { declared = true; break; }
                }
                // A move that the enum knows but no file declares fails the scenario at once,
                // naming that move.
                if (!declared)
                {
                    Console.WriteLine($"    the game knows the move {move} but no clip declares it");
                    return false;
                }
            }
            return true;
        });

        // Each case pairs a JSON text with the exact error sentence it must produce. The file name
        // passed to Parse is always x, which is why the case whose id is y trips the file-name
        // rule.
        failures += Check("the validator prints the guide's own sentence for each mistake a small model makes", () =>
        {
            // Every sentence here is the one an author sees, word for word,
            // so the validator's words are pinned rather than composed.
            var cases = new[]
            {
                ("{\"id\":\"x\",\"duration\":1,\"tracks\":{\"armright\":[{\"t\":0,\"v\":0}]}}",
                 "unknown channel \"armright\" (known: legLeft, legRight, armLeft, armRight, armYaw, armYawLeft, torsoYaw, liftLeft, liftRight, bob, pitch, spin, legs, arms, scale, weapon, flip, roll, armsBoth, armDrop, fistOut)"),
                ("{\"id\":\"x\",\"duration\":1,\"tracks\":{\"armRight\":[{\"t\":0.5,\"v\":0},{\"t\":0.2,\"v\":1}]}}",
                 "channel \"armRight\" key 2: \"t\" must be within 0..1 and not before the previous key"),
                ("{\"id\":\"x\",\"duration\":1,\"tracks\":{\"armRight\":[{\"t\":0,\"v\":0,\"ease\":\"smooth\"}]}}",
                 "channel \"armRight\" key 1: unknown ease \"smooth\" (known: linear, in, out, inOut, snap)"),
                ("{\"id\":\"x\",\"duration\":1,\"tracks\":{},\"events\":[{\"t\":0,\"kind\":\"sound\",\"name\":\"boom\"}]}",
                 "event 1: sound \"boom\" is not in content/sfx"),
                ("{\"id\":\"x\",\"duration\":1,\"tracks\":{},\"events\":[{\"t\":0.5,\"kind\":\"mechanic\",\"name\":\"slam\"}]}",
                 "event 1: mechanic \"slam\" needs \"move\" to be set; this file has none"),
                ("{\"id\":\"x\",\"duration\":1,\"move\":\"leap\",\"tracks\":{},\"events\":[{\"t\":0.2,\"kind\":\"mechanic\",\"name\":\"takeoff\"}]}",
                 "move \"leap\" needs mechanic \"slam\" exactly once (found 0)"),
                ("{\"id\":\"x\",\"duration\":1,\"move\":\"whirlwind\",\"tracks\":{\"spin\":[{\"t\":0,\"v\":0}]},\"events\":[{\"t\":0.2,\"kind\":\"mechanic\",\"name\":\"strike\"}]}",
                 "event 1: mechanic \"strike\" is a window and needs \"until\""),
                ("{\"id\":\"x\",\"duration\":1,\"move\":\"leap\",\"tracks\":{},\"events\":[{\"t\":0.2,\"kind\":\"mechanic\",\"name\":\"takeoff\",\"until\":0.5},{\"t\":0.7,\"kind\":\"mechanic\",\"name\":\"slam\"}]}",
                 "event 1: mechanic \"takeoff\" is a moment and must not have \"until\""),
                ("{\"id\":\"x\",\"duration\":1,\"fade\":0.8,\"tracks\":{}}",
                 "\"fade\" must be between 0 and half the duration"),
                ("{\"id\":\"y\",\"duration\":1,\"tracks\":{}}",
                 "\"id\" must match the file name"),
                ("{\"id\":\"x\",\"duration\":1,\"tracks\":{},\"speed\":2}",
                 "unknown field \"speed\" (known: id, duration, blend, fade, hold, move, tracks, events)"),
                // The shoulder limit on the body's pitch.
                ("{\"id\":\"x\",\"duration\":1,\"tracks\":{\"pitch\":[{\"t\":0,\"v\":-0.3}]}}",
                 "channel \"pitch\" key 1: \"v\" must be within -0.15..0.15 (past that the shoulders detach)"),
                // The whirlwind strikes once per full turn of its "spin" track.
                ("{\"id\":\"x\",\"duration\":1,\"move\":\"whirlwind\",\"tracks\":{},\"events\":[{\"t\":0.1,\"kind\":\"mechanic\",\"name\":\"strike\",\"until\":0.9}]}",
                 "move \"whirlwind\" needs a \"spin\" track (strikes happen once per full turn)"),
                // The slam must come after the take-off.
                ("{\"id\":\"x\",\"duration\":1,\"move\":\"leap\",\"tracks\":{},\"events\":[{\"t\":0.7,\"kind\":\"mechanic\",\"name\":\"takeoff\"},{\"t\":0.2,\"kind\":\"mechanic\",\"name\":\"slam\"}]}",
                 "move \"leap\": \"takeoff\" must come before \"slam\""),
                ("{\"id\":\"x\",\"duration\":1,\"tracks\":{},\"events\":[{\"t\":0,\"kind\":\"puff\",\"count\":4,\"colour\":\"ground\",\"size\":0.5}]}",
                 "event 1: puff \"size\" must be within 0.02..0.3"),
                ("{\"id\":\"x\",\"duration\":1,\"tracks\":{},\"events\":[{\"t\":0,\"kind\":\"puff\",\"count\":4,\"colour\":\"ground\",\"at\":\"halo\"}]}",
                 "event 1: puff \"at\" must be feet, chest, target or ring"),
                // The blade's angle stays within a quarter turn of the ground.
                ("{\"id\":\"x\",\"duration\":1,\"tracks\":{\"weapon\":[{\"t\":0,\"v\":3}]}}",
                 "channel \"weapon\" key 1: \"v\" must be within -1.57..1.57 (the blade's angle above the ground)")
            };

            foreach (var (json, expected) in cases)
            {
                // A fresh error list for each case, so the printed got line shows only that case's
                // messages.
                var got = new List<string>();
                // The sound predicate answers false for every name, which is what makes the boom
                // case report a missing sound. Parse returns null for a rejected clip and appends
                // its errors. A case fails if the clip was accepted or if the expected sentence is
                // missing. Extra errors beside the expected one are tolerated.
                if (Belnozo.Animation.AnimationLibrary.Parse(json, "x", _ => false, got) != null
                    || !got.Contains(expected))
                {
                    Console.WriteLine($"    expected: {expected}");
                    Console.WriteLine($"    got:      {(got.Count == 0 ? "(accepted)" : string.Join(" | ", got))}");
                    return false;
                }
            }

            // One list collects the errors of the three accepting parses below. Since those parses
            // are expected to succeed, the list normally stays empty, and it is printed only when
            // one of them is refused.
            var warnings = new List<string>();

            // "move": null is a valid clip and must stay one.
            if (Belnozo.Animation.AnimationLibrary.Parse(
                    "{\"id\":\"x\",\"duration\":1,\"move\":null,\"tracks\":{}}",
                    "x", _ => true, warnings) == null)
            {
                Console.WriteLine($"    \"move\": null was refused: {string.Join(" | ", warnings)}");
                return false;
            }

            // The weapon is its own lane, and a ring puff carries its size.
            var weaponClip = Belnozo.Animation.AnimationLibrary.Parse(
                "{\"id\":\"x\",\"duration\":1,\"tracks\":{\"weapon\":[{\"t\":0,\"v\":0.85}]},\"events\":[{\"t\":0,\"kind\":\"puff\",\"count\":4,\"colour\":\"ground\",\"at\":\"ring\",\"size\":0.09}]}",
                "x", _ => true, warnings);
            // Three things must survive parsing: the weapon channel gets a track of its own, the
            // ring anchor is kept, and size 0.09 comes back within 1e-5, which allows for float
            // rounding.
            if (weaponClip == null
                || !weaponClip.Tracks.ContainsKey(Belnozo.Animation.Channel.Weapon)
                || weaponClip.Events[0].At != Belnozo.Animation.PuffAnchor.Ring
                || MathF.Abs(weaponClip.Events[0].Size - 0.09f) > 1e-5f)
            {
                Console.WriteLine($"    weapon/ring/size were refused or lost: {string.Join(" | ", warnings)}");
                return false;
            }

            // "until" with "every" repeats a puff over its span, expanded
            // into ordinary instants: five over [0.1, 0.3] at every 0.05.
            var repeating = Belnozo.Animation.AnimationLibrary.Parse(
                "{\"id\":\"x\",\"duration\":1,\"tracks\":{},\"events\":[{\"t\":0.1,\"kind\":\"puff\",\"count\":4,\"colour\":\"ground\",\"until\":0.3,\"every\":0.05}]}",
                "x", _ => true, warnings);
            // Steps of 0.05 from 0.1 through 0.3 give 0.1, 0.15, 0.2, 0.25 and 0.3, so five
            // instants. The last must land on the until value within 1e-4, and none may keep an
            // Until, because each has become a plain instant.
            if (repeating == null || repeating.Events.Length != 5
                || repeating.Events.Any(e => e.Until.HasValue)
                || MathF.Abs(repeating.Events[4].T - 0.3f) > 1e-4f)
            {
                Console.WriteLine($"    a repeating puff expanded to {repeating?.Events.Length ?? -1} instants, not 5");
                return false;
            }
            return true;
        });

        // Exercises ClipSampler directly on a hand-built track, so this scenario needs no loaded
        // content.
        failures += Check("the sampler holds its ends, steps on equal keys, and shapes its eases", () =>
        {
            // Keys at 0.2, 0.6, 0.6 and 0.8 carry the values 1, 3, 5 and 5. The outer keys set the
            // held ends, and the pair at 0.6 is a step of zero width.
            var track = new[]
            {
                new Belnozo.Animation.Key(0.2f, 1f, Belnozo.Animation.Ease.Linear),
                new Belnozo.Animation.Key(0.6f, 3f, Belnozo.Animation.Ease.In),
                new Belnozo.Animation.Key(0.6f, 5f, Belnozo.Animation.Ease.Linear),
                new Belnozo.Animation.Key(0.8f, 5f, Belnozo.Animation.Ease.Out)
            };

            // Ends hold the end values rather than running past them.
            if (Belnozo.Animation.ClipSampler.SampleTrack(track, 0f) != 1f ||
                Belnozo.Animation.ClipSampler.SampleTrack(track, -1f) != 1f) return false;
            // Progress 1 and 2 both lie past the last key at 0.8 and must read its 5. The lines
            // above hold 0 and -1, which lie before the first key at 0.2, to its 1. Progress out
            // of range is therefore clamped to the end keys, never extrapolated.
            if (Belnozo.Animation.ClipSampler.SampleTrack(track, 1f) != 5f ||
                Belnozo.Animation.ClipSampler.SampleTrack(track, 2f) != 5f) return false;

            // Two keys at one time is a step: no division by zero.
            if (!float.IsFinite(Belnozo.Animation.ClipSampler.SampleTrack(track, 0.6f)))
            {
                // Only finiteness is checked at 0.6, not which of the two values comes back, so
                // either side of the step passes.
                Console.WriteLine("    equal keys produced NaN");
                return false;
            }

            // In/Out shape the time, not the value.
            if (Belnozo.Animation.ClipSampler.Shape(Belnozo.Animation.Ease.In, 0.25f) >= 0.25f) return false;
            if (Belnozo.Animation.ClipSampler.Shape(Belnozo.Animation.Ease.Out, 0.25f) <= 0.25f) return false;
            if (MathF.Abs(Belnozo.Animation.ClipSampler.Shape(Belnozo.Animation.Ease.InOut, 0.5f) - 0.5f) >
                1e-6f) return false;
            if (Belnozo.Animation.ClipSampler.Shape(Belnozo.Animation.Ease.Linear, 0.3f) != 0.3f) return false;
            return true;
        });

        failures += Check("a clock fires every event exactly once, however the frames fall", () =>
        {
            var warnings = new List<string>();
            // The clip is not held and has text events at progress 0, 0.5 and 1. The trailing !
            // assumes this JSON parses.
            var clip = Belnozo.Animation.AnimationLibrary.Parse(
                "{\"id\":\"x\",\"duration\":1,\"tracks\":{},\"events\":[{\"t\":0,\"kind\":\"text\",\"text\":\"A\"},{\"t\":0.5,\"kind\":\"text\",\"text\":\"B\"},{\"t\":1,\"kind\":\"text\",\"text\":\"C\"}]}",
                "x", _ => true, warnings)!;

            // Many small steps, one giant step, and a catch-up step that
            // carries the clock past its end in one go: all of them have
            // to fire every event exactly once.
            foreach (var steps in new[]
            {
                Enumerable.Repeat(0.013f, 90).ToArray(),
                new[] { 5f },
                new[] { 0.4f, 0.2f, 0.5f }
            })
            {
                // The three step sequences total 90 × 0.013 = 1.17 s, 5 s and 0.4 + 0.2 + 0.5 =
                // 1.1 s against a 1-second clip, so every one runs past the end. The event sitting
                // exactly on the end must still fire, and each sequence gets a fresh clock.
                var clock = new Belnozo.Animation.AnimationClock();
                var fired = new List<Belnozo.Animation.AnimEvent>();
                clock.Start(clip);
                foreach (var step in steps)
                {
                    var batch = new List<Belnozo.Animation.AnimEvent>();
                    // Tick appends the events crossed during this step to the list it is handed.
                    // Adding each batch in turn keeps the order across steps.
                    clock.Tick(step, batch);
                    fired.AddRange(batch);
                }

                // Joining the event texts turns order and count into one string, so a missed,
                // doubled or reordered event shows up as anything other than ABC.
                var texts = string.Concat(fired.Select(e => e.Text));
                // Checking IsPlaying afterwards confirms that a clip which is not held stops by
                // itself once it passes its end, unlike the held jump in the next scenario.
                if (texts != "ABC" || clock.IsPlaying)
                {
                    Console.WriteLine(
                        $"    steps [{string.Join(",", steps.Take(4))}...] fired \"{texts}\", playing={clock.IsPlaying}");
                    return false;
                }
            }
            return true;
        });

        failures += Check("a held clip keeps its last pose at full weight until stopped; fade 0 is weight 1", () =>
        {
            // Reads the shipped jump from the library that an earlier scenario loaded. The
            // scenario's premise is that this file is a held clip.
            var jump = Belnozo.Animation.AnimationLibrary.TryGet("jump")!;
            var clock = new Belnozo.Animation.AnimationClock();
            clock.Start(jump);
            // A 5-second step lands well past the jump's end, so the checks that follow test the
            // held state rather than a weight partway through the clip.
            clock.Tick(5f, new List<Belnozo.Animation.AnimEvent>());

            // Held clips do not fade back out: the pose stays at full
            // weight after the end until the clip is stopped.
            if (!clock.IsPlaying || clock.Progress < 1f || MathF.Abs(clock.Weight - 1f) > 1e-6f)
            {
                Console.WriteLine(
                    $"    after the end: playing={clock.IsPlaying} progress={clock.Progress} weight={clock.Weight}");
                return false;
            }

            // Stop is what ends a held clip, and afterwards IsPlaying must be false.
            clock.Stop();
            if (clock.IsPlaying) return false;

            // A clip with fade 0 is at full weight on the very first frame.
            var land = Belnozo.Animation.AnimationLibrary.TryGet("land")!;
            // A fresh clock that is never ticked. With fade 0, the first frame already carries
            // weight 1.
            var fresh = new Belnozo.Animation.AnimationClock();
            fresh.Start(land);
            return MathF.Abs(fresh.Weight - 1f) < 1e-6f;
        });

        failures += Check("the overlay goes through the pose wrapper: replace beats the swing, add rides the walk", () =>
        {
            // The CharacterState arguments are positional. As in PoseOf below, the fifth slot is
            // walking, the seventh the swing progress and the eighth the swing style, so this body
            // is mid-swing at 0.5 with Stab.
            var state = new Belnozo.Rendering.CharacterState(
                System.Numerics.Vector3.Zero, 0f, 0f, 0f, 0f, true, 0.5f, SwingStyle.Stab,
                default, false, null, 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, 0f);

            // Replace mode on a committed cut: the whirlwind's arm wins.
            var clock = new Belnozo.Animation.AnimationClock();
            clock.Start(Belnozo.Animation.AnimationLibrary.TryGet("whirlwind")!);
            // The clock is 0.7 seconds into the whirlwind. The expected arm is sampled at the same
            // clock progress, so the check depends on Replace winning over the swing, not on the
            // whirlwind's key values.
            clock.Tick(0.7f, new List<Belnozo.Animation.AnimEvent>());
            var values = Belnozo.Animation.ClipSampler.Sample(clock.Clip!, clock.Progress);
            float want = values[Belnozo.Animation.Channel.ArmRight];

            // The with expression copies the state and replaces only Anim, so any difference in
            // ArmRight can only come from the overlay.
            var pose = Belnozo.Rendering.CharacterRig.PoseFor(state with { Anim = clock.Overlay }, true);
            if (MathF.Abs(pose.ArmRight - want) > 0.001f)
            {
                Console.WriteLine($"    the whirlwind's arm was {pose.ArmRight}, not the clip's {want}");
                return false;
            }

            // A default overlay leaves a walking, turning body untouched.
            var turning = new Belnozo.Rendering.CharacterState(
                System.Numerics.Vector3.Zero, 0f, 0f, 1.2f, 1f, false, 0f, SwingStyle.Stab,
                default, false, null, 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, 0f);
            // A body that walks and turns but does not swing. The two poses differ only in an
            // explicit default overlay, and the Pose values must compare equal.
            var before = Belnozo.Rendering.CharacterRig.PoseFor(turning, false);
            var same = Belnozo.Rendering.CharacterRig.PoseFor(
                turning with { Anim = default }, false);
            if (before != same)
            {
                Console.WriteLine("    a default overlay changed the pose");
                return false;
            }

            // And Add mode sits on top of whatever the body does: the jump
            // crouch adds 0.55 rad to the leg the pose already has.
            var jump = new Belnozo.Animation.AnimationClock();
            jump.Start(Belnozo.Animation.AnimationLibrary.TryGet("jump")!);
            // At 0.3 seconds into the jump, Add mode must put the jump's leg value on top of
            // whatever the walking pose already has. For the shipped clip that value is 0.55,
            // within 0.001.
            jump.Tick(0.3f, new List<Belnozo.Animation.AnimEvent>());
            var loaded = Belnozo.Rendering.CharacterRig.PoseFor(
                turning with { Anim = jump.Overlay }, false);
            if (MathF.Abs(loaded.LegLeft - (before.LegLeft + 0.55f)) > 0.001f)
            {
                Console.WriteLine($"    the jump added {loaded.LegLeft - before.LegLeft}, not 0.55");
                return false;
            }
            return true;
        });

        failures += Check("a humanoid clip degrades on a creature and never throws, whatever joints it has", () =>
        {
            // The creature overlay refuses the keys a creature has no joint for.
            var jump = Belnozo.Animation.ClipSampler.Sample(
                Belnozo.Animation.AnimationLibrary.TryGet("jump")!, 0.5f);
            // ForCreature(hasLegs, hasArms) keeps only the channels a body with those joints can
            // take. With neither, the leg and arm flags must be off while HasPitch stays set.
            var limbless = jump.ForCreature(false, false);
            if (limbless.HasLegs || limbless.HasArms || !limbless.HasPitch)
            {
                Console.WriteLine("    a limbless creature was given limbs, or lost its pitch");
                return false;
            }
            var legged = jump.ForCreature(true, false);
            // With legs, the single Legs value must read the clip's legLeft at progress 0.5, which
            // is 0.55 within 0.0001.
            if (!legged.HasLegs || MathF.Abs(legged.Legs - 0.55f) > 0.0001f)
            {
                Console.WriteLine($"    a legged creature got legs {legged.Legs}, not the clip's legLeft 0.55");
                return false;
            }

            // The whirlwind writes its blade angle, and the overlay hands it on as written.
            var whirl = Belnozo.Animation.ClipSampler.Sample(
                Belnozo.Animation.AnimationLibrary.TryGet("whirlwind")!, 0.5f);
            var bladed = new Belnozo.Animation.AnimationOverlay(whirl, 1f, Belnozo.Animation.BlendMode.Replace, true, 0f);
            // WeaponAngle is nullable and is null when the channel was not written. The pattern
            // match therefore fails both an unwritten blade and one whose angle drifts more than
            // 1e-6 from the sampled value.
            if (!whirl.Written(Belnozo.Animation.Channel.Weapon)
                || bladed.WeaponAngle is not float angle
                || MathF.Abs(angle - whirl[Belnozo.Animation.Channel.Weapon]) > 1e-6f)
            {
                Console.WriteLine("    the whirlwind's blade angle is " + (bladed.WeaponAngle?.ToString() ?? "unwritten") + ", not the clip's");
                return false;
            }

            // Every shipped clip x every creature joint-set: no pose is NaN.
            var stance = Belnozo.Rendering.CharacterRig.PoseFor(new Belnozo.Rendering.CharacterState(
                System.Numerics.Vector3.Zero, 0f, 0f, 0f, 0f, false, 0f, SwingStyle.Stab,
                default, false, null, 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, 0f), false);
            // Every loaded clip is sampled at 21 evenly spaced progress values from 0 to 1. Each
            // sample goes through all four leg and arm combinations of ForCreature, whose results
            // are discarded because only a throw would fail there. It is then applied over a
            // neutral stance, and all eleven resulting axes must be finite.
            foreach (var clip in Belnozo.Animation.AnimationLibrary.Clips.Values)
                for (int step = 0; step <= 20; step++)
                {
                    var values = Belnozo.Animation.ClipSampler.Sample(clip, step / 20f);
                    foreach (var hasLegs in new[] { false, true })
                        foreach (var hasArms in new[] { false, true })
                            _ = values.ForCreature(hasLegs, hasArms);

                    var overlay = new Belnozo.Animation.AnimationOverlay(values, 1f, clip.Blend, true, 0f);
                    var posed = Belnozo.Animation.PoseOverlay.Apply(stance, overlay);
                    foreach (float axis in new[]
                             {
                                 posed.LegLeft, posed.LegRight, posed.ArmLeft, posed.ArmRight, posed.ArmYaw,
                                 posed.TorsoYaw, posed.Bob, posed.LiftLeft, posed.LiftRight, posed.ArmYawLeft,
                                 posed.BodyPitch
                             })
                        if (float.IsNaN(axis) || float.IsInfinity(axis))
                        {
                            Console.WriteLine($"    {clip.Id} at t={step / 20f} put NaN in the pose");
                            return false;
                        }
                }
            return true;
        });

        // Special attacks are checked for labels, for the damage dial through a real cast, and for
        // the cooldown a started move leaves behind.
        failures += Check("every special attack has a label, and its damage and cooldown reach the creature", () =>
        {
            // Every attack must have a label, and it must be presentable as typed.
            foreach (var attack in Belnozo.Items.MobSpecialAttacks.All)
            {
                string label = Belnozo.Items.MobSpecialAttacks.Label(attack);
                // A label passes only if it is non-empty and already upper case, since
                // ToUpperInvariant leaves an upper-case string unchanged.
                if (label.Length == 0 || label != label.ToUpperInvariant())
                {
                    Console.WriteLine($"    {attack} labels as \"{label}\"");
                    return false;
                }
            }

            // GroundSlam must read GROUND SLAM with a space, so a name of several words is split
            // into words and not only upper-cased.
            if (Belnozo.Items.MobSpecialAttacks.Label(Belnozo.Items.MobSpecialAttack.GroundSlam) != "GROUND SLAM")
            {
                Console.WriteLine("    a two-word ability does not read as two words");
                return false;
            }

            // The damage dial, through a real cast.
            var anim = new Belnozo.Audio.SoundBank(Paths.Sfx);
            // Loads the library again, so this scenario does not depend on an earlier one having
            // loaded it. GroundSlamDamage reads groundslam by id.
            Belnozo.Animation.AnimationLibrary.Load(AnimationSelfTest.Animations, anim.Has);

            // Each call builds its own world and entity manager, so the two runs differ only in
            // the damage scale. The zero check comes first, because an untuned hit of nothing
            // would make the ratio meaningless.
            float untuned = AnimationSelfTest.GroundSlamDamage(1f);
            float doubled = AnimationSelfTest.GroundSlamDamage(2f);
            if (untuned <= 0f)
            {
                Console.WriteLine("    the untuned cast dealt nothing, so this proves nothing");
                return false;
            }
            // Scale 2 must deal twice the damage of scale 1, with the ratio within 0.05 of 2, so
            // the dial multiplies damage rather than adding a fixed amount.
            if (!AnimationSelfTest.Near(doubled / untuned, 2f, 0.05f))
            {
                Console.WriteLine($"    a x2 damage dial dealt {doubled:F1} against an untuned {untuned:F1}");
                return false;
            }

            // And the cooldown: the creature waits out its move's duration
            // plus the dial, and an untuned creature the game's default.
            var both = Belnozo.Entities.MobKind.Wolf with
            {
                SpecialAttacks = [Belnozo.Items.MobSpecialAttack.Fissure],
                AbilityTuning = new Dictionary<string, Belnozo.Items.AbilityTuning>
                {
                    ["Fissure"] = new Belnozo.Items.AbilityTuning { Cooldown = 60f }
                }
            };
            // A wolf record copy whose Fissure tuning sets Cooldown to 60, keyed by the enum name
            // as a string. After TryStart, the cooldown must be the fissure clip's duration plus
            // 60 within 0.01. For example, a 1.5-second clip would give 61.5.
            var mob = new Belnozo.Entities.Mob(both, new System.Numerics.Vector3(0, 120, 0), 1, new System.Random(5));
            if (!Belnozo.Entities.SpecialMoves.TryStart(mob, Belnozo.Items.MobSpecialAttack.Fissure, null))
            {
                Console.WriteLine("    the creature would not start the move at all");
                return false;
            }
            float clip = Belnozo.Animation.AnimationLibrary.TryGet("fissure")!.Duration;
            if (!AnimationSelfTest.Near(mob.AbilityCooldown, clip + 60f, 0.01f))
            {
                Console.WriteLine($"    a sixty second cooldown came back as {mob.AbilityCooldown - clip:F1}");
                return false;
            }

            var plain = Belnozo.Entities.MobKind.Wolf with
            {
                SpecialAttacks = [Belnozo.Items.MobSpecialAttack.Fissure]
            };
            var roam = new Belnozo.Entities.Mob(plain, new System.Numerics.Vector3(0, 120, 0), 1, new System.Random(5));
            Belnozo.Entities.SpecialMoves.TryStart(roam, Belnozo.Items.MobSpecialAttack.Fissure, null);
            // With no tuning entry, the added wait must be
            // CombatTuning.Current.SpecialMoveCooldownSeconds, read live, so the check follows
            // whatever the game's tuning currently says.
            if (!AnimationSelfTest.Near(roam.AbilityCooldown, clip + CombatTuning.Current.SpecialMoveCooldownSeconds, 0.01f))
            {
                Console.WriteLine($"    an untuned move waits {roam.AbilityCooldown - clip:F1}, not the game's own default");
                return false;
            }
            return true;
        });

        failures += Check("every move a creature can perform telegraphs before it lands", () =>
        {
            var anim = new Belnozo.Audio.SoundBank(Paths.Sfx);
            Belnozo.Animation.AnimationLibrary.Load(AnimationSelfTest.Animations, anim.Has);

            // A mechanic is the instant the move happens; the first one in
            // each clip must not come before the player could react.
            const float floor = 0.35f;
            // For each special attack's creature clip, the earliest mechanic's progress times the
            // clip's duration gives seconds. For example, a first mechanic at 0.4 in a 1.2-second
            // clip lands at 0.48 s, which clears the 0.35 floor. Attacks with no creature clip are
            // skipped, and so is the chains move.
            foreach (var attack in Belnozo.Items.MobSpecialAttacks.All)
            {
                var clip = Belnozo.Entities.SpecialMoves.CreatureClipFor(attack);
                // The chains resolve their catch in flight, not on a mechanic.
                if (clip == null || clip.Move == Belnozo.Animation.MoveKind.Chains) continue;

                // Takes the minimum over every mechanic, so the check does not assume the events
                // are sorted by time.
                float? first = null;
                foreach (var ev in clip.Events)
                {
                    if (ev.Kind == Belnozo.Animation.EventKind.Mechanic)
                        first = MathF.Min(first ?? ev.T, ev.T);
                }
                if (!first.HasValue)
                {
                    Console.WriteLine($"    {clip.Id} declares a move but fires no mechanic at all");
                    return false;
                }

                float seconds = first.Value * clip.Duration;
                // Written as a negated >= so that a NaN time also fails.
                if (!(seconds >= floor))
                {
                    Console.WriteLine($"    {clip.Id} lands its first mechanic {seconds:F2}s in - under the" +
                        $" {floor:F2}s a player needs to read it and move");
                    return false;
                }
            }
            return true;
        });

        failures += Check("the player keeps the quick cut of a move and never gets the creature windup", () =>
        {
            var anim = new Belnozo.Audio.SoundBank(Paths.Sfx);
            Belnozo.Animation.AnimationLibrary.Load(AnimationSelfTest.Animations, anim.Has);

            // A move with a long creature windup needs a quick twin for the player.
            foreach (var move in new[]
            {
                Belnozo.Items.MobSpecialAttack.Leap,
                Belnozo.Items.MobSpecialAttack.Whirlwind
            })
            {
                // ClipFor gives the player's cut and CreatureClipFor the creature's. Both must
                // exist and be distinct objects, because a shared clip would give the player the
                // creature's windup.
                var quick = Belnozo.Entities.SpecialMoves.ClipFor(move);
                var creature = Belnozo.Entities.SpecialMoves.CreatureClipFor(move);
                if (quick == null || creature == null || ReferenceEquals(quick, creature))
                {
                    Console.WriteLine($"    {move} has no creature cut of its own - the player is playing the windup");
                    return false;
                }

                float quickWindup = AnimationSelfTest.CutWindup(quick);
                float creatureWindup = AnimationSelfTest.CutWindup(creature);
                // The player's first mechanic must come at least 0.25 s sooner than the
                // creature's. CutWindup counts a clip without any mechanic as its full length, so
                // such a quick cut would likely fail here too.
                if (quickWindup > creatureWindup - 0.25f)
                {
                    Console.WriteLine($"    the player's {move} waits {quickWindup:F2}s before it does anything," +
                        $" against the creature's {creatureWindup:F2}s - the player is not getting the quick cut");
                    return false;
                }
            }

            // And the creature cut is not castable by name.
            var world = new Belnozo.World.VoxelWorld(null!, seed: 909);
            // Each scenario that needs items points ItemDatabase at a new folder under the temp
            // path named with a fresh Guid, so separate scenarios and runs never share that
            // folder.
            var items = new Belnozo.Items.ItemDatabase(Path.Combine(Path.GetTempPath(),
                "belnozo_cut_" + Guid.NewGuid()), true);
            var entities = new Belnozo.Entities.EntityManager(world, items, seed: 3);
            var player = new Player { Position = new System.Numerics.Vector3(0, 120, 0) };
            string twin = Belnozo.Entities.SpecialMoves.CreatureClipFor(
                Belnozo.Items.MobSpecialAttack.Leap)!.Id;
            // Casting the creature clip's id must be refused. Getting past this if means the
            // player could start the creature's cut directly.
            if (!entities.TryCast(player, twin))
                return true;
            Console.WriteLine($"    the player cast {twin} - the creature cut is reachable by name");
            return false;
        });

        failures += Check("the moves read their own clips: flight time from the markers, three strikes from three turns", () =>
        {
            // The leap's air time is the clip's take-off to slam gap.
            var leap = Belnozo.Animation.AnimationLibrary.TryGet("leap")!;
            // Moment returns a marker's progress, so the gap lies in 0..1, and multiplying by
            // Duration gives seconds. AirTime must match within 0.001. For example, takeoff at 0.2
            // and slam at 0.7 in a 1-second clip give 0.5 s.
            float gap = leap.Moment("slam")!.Value - leap.Moment("takeoff")!.Value;
            float gapSeconds = gap * leap.Duration;
            if (MathF.Abs(Belnozo.Entities.SpecialMoves.AirTime(leap) - gapSeconds) > 0.001f)
            {
                Console.WriteLine($"    the leap's air time is {Belnozo.Entities.SpecialMoves.AirTime(leap)}, not the marker gap {gapSeconds}");
                return false;
            }

            // The whirlwind strikes once per full spin: walking the shipped
            // window over the shipped spin must cross exactly three turns.
            var whirlwind = Belnozo.Animation.AnimationLibrary.TryGet("whirlwind")!;
            var window = whirlwind.Window("strike")!;
            var watch = new Belnozo.Animation.AnimationClock();
            watch.Start(whirlwind);
            int turns = 0;
            // Walks the strike window in 60-per-second frames: 1/60 s divided by Duration is the
            // progress one frame covers. The same watch clock, started but never ticked, is passed
            // to WhirlwindTurn on every frame, and exactly three reported turns are required over
            // the shipped window.
            for (float t = window.T; t <= window.Until!.Value; t += 1f / 60f / whirlwind.Duration)
            {
                float spin = Belnozo.Animation.ClipSampler.Sample(whirlwind, t)[Belnozo.Animation.Channel.Spin];
                if (Belnozo.Entities.SpecialMoves.WhirlwindTurn(watch, spin)) turns++;
            }
            if (turns != 3)
            {
                Console.WriteLine($"    the whirlwind struck {turns} times over a three-turn spin");
                return false;
            }

            // The chains pull a far target in towards the caster; a target
            // already within the stop distance is left.
            float radius = Belnozo.World.WorldScale.ToVoxels(1.5f);
            // The target starts 10 m out on +X with a stop radius of 1.5 m. The result must point
            // back toward the caster (negative X), and its length must be the remaining 8.5 m, in
            // voxels, divided by the 0.7 passed in, within 0.01.
            var pulled = Belnozo.Entities.SpecialMoves.ChainPull(
                System.Numerics.Vector3.Zero, new System.Numerics.Vector3(Belnozo.World.WorldScale.ToVoxels(10f), 0f, 0f), 0.7f, radius);
            if (pulled == null || pulled.Value.X >= 0f ||
                MathF.Abs(pulled.Value.Length() - Belnozo.World.WorldScale.ToVoxels(8.5f) / 0.7f) > 0.01f)
            {
                Console.WriteLine($"    the pull was {pulled}");
                return false;
            }
            // A target at half the stop radius is already close enough, so ChainPull must return
            // null rather than some vector.
            if (Belnozo.Entities.SpecialMoves.ChainPull(
                System.Numerics.Vector3.Zero, new System.Numerics.Vector3(radius * 0.5f, 0f, 0f), 0.5f, radius) != null)
            {
                Console.WriteLine("    a target inside the stop distance was still pulled");
                return false;
            }
            return true;
        });

        failures += Check("every sound a shipped clip names is in the bank", () =>
        {
            var bank = new Belnozo.Audio.SoundBank(Paths.Sfx);
            foreach (var clip in Belnozo.Animation.AnimationLibrary.Clips.Values)
                foreach (var ev in clip.Events)
                {
                    // Only sound events are checked, and names IsVoice accepts are skipped before
                    // the bank is consulted. This scenario reads the library left by earlier loads
                    // and does not load it again.
                    if (ev.Kind != Belnozo.Animation.EventKind.Sound) continue;
                    if (Belnozo.Animation.AnimationLibrary.IsVoice(ev.Name)) continue;
                    if (!bank.Has(ev.Name))
                    {
                        Console.WriteLine($"    animations/{clip.Id} asks for sound \"{ev.Name}\" which is not in content/sfx");
                        return false;
                    }
                }
            return true;
        });

        failures += Check("the Mob Forge's special-attack toggles are alive: a creature with LEAP ticked leaps", () =>
        {
            var bank = new Belnozo.Audio.SoundBank(Paths.Sfx);
            // Loads the library again before any entity work, because the mob's move selection
            // below reads the leap clips.
            Belnozo.Animation.AnimationLibrary.Load(AnimationSelfTest.Animations, bank.Has);

            var world = new Belnozo.World.VoxelWorld(null!, seed: 4242);
            var items = new Belnozo.Items.ItemDatabase(Path.Combine(Path.GetTempPath(),
                "belnozo_anim_" + Guid.NewGuid()), true);
            var entities = new Belnozo.Entities.EntityManager(world, items, seed: 7);

            // A plain wolf whose only special attack is Leap, forced into Chase with the player 8
            // m away. The scenario passes only if the very first 0.02 s update already started the
            // leap.
            var kind = Belnozo.Entities.MobKind.Wolf with { SpecialAttacks = [Belnozo.Items.MobSpecialAttack.Leap] };
            var mob = new Belnozo.Entities.Mob(kind, new System.Numerics.Vector3(0, 120, 0), 1, new System.Random(5));
            entities.AddMobForChecks(mob);
            Belnozo.Entities.EntityManager.SetStateForChecks(mob, Belnozo.Entities.MobState.Chase);

            // The player is eight metres away; the ticked move must still start.
            var player = new Player { Position = new System.Numerics.Vector3(Belnozo.World.WorldScale.ToVoxels(8), 120, 0) };
            entities.Update(0.02f, player);

            // The expected id comes from CreatureClipFor rather than a string literal, so the
            // check follows whichever clip the creature cut resolves to.
            string expected = Belnozo.Entities.SpecialMoves.CreatureClipFor(
                Belnozo.Items.MobSpecialAttack.Leap, false)!.Id;
            if (mob.Animation.Is(expected)) return true;

            Console.WriteLine($"    the creature is playing {mob.Animation.Clip?.Id ?? "nothing"} - the toggle is still dead");
            return false;
        });

        failures += Check("the leap's landing and the boss ground slam are ONE slam", () =>
        {
            // The boss slam and the leap's landing resolve through the same
            // slam, so they must cost a foe exactly the same health.
            var anim = new Belnozo.Audio.SoundBank(Paths.Sfx);
            Belnozo.Animation.AnimationLibrary.Load(AnimationSelfTest.Animations, anim.Has);

            var world = new Belnozo.World.VoxelWorld(null!, seed: 4242);
            var items = new Belnozo.Items.ItemDatabase(Path.Combine(Path.GetTempPath(),
                "belnozo_slam_" + Guid.NewGuid()), true);
            var leaping = Belnozo.Animation.AnimationLibrary.TryGet("leap")!;
            // The slam marker's progress times Duration is the second at which the slam falls. The
            // extra 0.02 s makes a single Update step run just past it.
            float slamAt = leaping.Moment("slam")!.Value * leaping.Duration + 0.02f;

            // One slam from a wolf onto a player a metre away.
            float Damage(System.Action<Belnozo.Entities.EntityManager, Belnozo.Entities.Mob, Player> arrange, float dt)
            {
                // Each call builds its own manager, wolf in Chase and player 1 m away, so both
                // slam routes start from identical state. SlamCount is static and keeps counting
                // across managers, so only its change across this one Update is compared, and that
                // change must be exactly one.
                var ents = new Belnozo.Entities.EntityManager(world, items, seed: 7);
                var wolf = new Belnozo.Entities.Mob(Belnozo.Entities.MobKind.Wolf, new System.Numerics.Vector3(0, 120, 0), 1, new System.Random(5));
                ents.AddMobForChecks(wolf);
                Belnozo.Entities.EntityManager.SetStateForChecks(wolf, Belnozo.Entities.MobState.Chase);
                var foe = new Player { Position = new System.Numerics.Vector3(Belnozo.World.WorldScale.ToVoxels(1), 120, 0) };
                float before = foe.Health;

                int slams = Belnozo.Entities.EntityManager.SlamCount;
                arrange(ents, wolf, foe);
                ents.Update(dt, foe);

                if (Belnozo.Entities.EntityManager.SlamCount != slams + 1)
                {
                    Console.WriteLine($"    that path resolved {Belnozo.Entities.EntityManager.SlamCount - slams} slams, not one");
                    // NaN marks a route that did not resolve exactly one slam. The caller checks
                    // for NaN before comparing health.
                    return float.NaN;
                }
                return before - foe.Health;
            }

            // The landing route gives the wolf the GroundSlam ability and a SlamTime of 0.01,
            // which a single 0.02 s update runs past.
            float landing = Damage((_, mob, __) =>
            {
                mob.Abilities.Add("GroundSlam");
                mob.SlamTime = 0.01f;
            }, 0.02f);
            void PlayLeap(Belnozo.Entities.EntityManager _, Belnozo.Entities.Mob mob, Player player)
                => mob.Animation.Start(leaping, player);
            // The leap route plays the leap aimed at the player, and one Update of slamAt seconds
            // carries it over the slam marker. The two routes must take the same health within
            // 0.001, and the landing must take more than none.
            float leap = Damage(PlayLeap, slamAt);

            if (float.IsNaN(landing) || float.IsNaN(leap)) return false;
            if (landing <= 0f || MathF.Abs(landing - leap) > 0.001f)
            {
                Console.WriteLine($"    the boss slam cost {landing} health and the leap's landing {leap}");
                return false;
            }
            return true;
        });

        failures += Check("the PLAYER's leap slam and whirlwind strike a foe and never the player's own kin or a spared person (2026-10-04: both skipped only a story's guard)", () =>
        {
            var anim = new Belnozo.Audio.SoundBank(Paths.Sfx);
            Belnozo.Animation.AnimationLibrary.Load(AnimationSelfTest.Animations, anim.Has);

            var world = new Belnozo.World.VoxelWorld(null!, seed: 4242);
            var items = new Belnozo.Items.ItemDatabase(Path.Combine(Path.GetTempPath(),
                "belnozo_slam_" + Guid.NewGuid()), true);
            Belnozo.Entities.EntityManager entities = new Belnozo.Entities.EntityManager(world, items, seed: 7);
            // Declared here unassigned and filled only after the leap half is done. C# lets
            // SeedSummon capture it but rejects any call to SeedSummon before the assignment, so
            // the whirlwind seeding has to stay after that line.
            Belnozo.Entities.EntityManager spinEntities;

            // A creature in a chosen spot, in metres from the caster; allies
            // stand for the player's own summoned kin.
            Belnozo.Entities.Mob SeedMob(float x, float z, bool ally)
            {
                // Metre offsets become voxels at height 120. Ally and Summoned are set together,
                // so kin here are both allied and summoned.
                var mob = new Belnozo.Entities.Mob(Belnozo.Entities.MobKind.Wolf,
                    new System.Numerics.Vector3(Belnozo.World.WorldScale.ToVoxels(x), 120, Belnozo.World.WorldScale.ToVoxels(z)), 1, new Random(5))
                {
                    Ally = ally,
                    Summoned = ally
                };
                entities.AddMobForChecks(mob);
                return mob;
            }

            // The same, in the whirlwind's own world.
            Belnozo.Entities.Mob SeedSummon(float x, float z, bool ally)
            {
                var mob = new Belnozo.Entities.Mob(Belnozo.Entities.MobKind.Wolf,
                    new System.Numerics.Vector3(Belnozo.World.WorldScale.ToVoxels(x), 120, Belnozo.World.WorldScale.ToVoxels(z)), 1, new Random(5))
                {
                    Ally = ally,
                    Summoned = ally
                };
                spinEntities.AddMobForChecks(mob);
                return mob;
            }

            var me = new Player { Position = new System.Numerics.Vector3(0, 120, 0) };
            // The player must learn leap before TryCast accepts it. The three targets stand 1.5 m
            // away on +X, -X and +Z.
            me.LearnAbility("leap");
            var foe = SeedMob(1.5f, 0f, false);
            var kin = SeedMob(-1.5f, 0f, true);
            var spared = SeedMob(0f, 1.5f, false);
            spared.Spared = true;
            float foeBefore = foe.Health, kinBefore = kin.Health, sparedBefore = spared.Health;

            if (!entities.TryCast(me, "leap"))
            {
                Console.WriteLine("    FLOOR: the taught leap would not cast");
                return false;
            }

            int slams = Belnozo.Entities.EntityManager.SlamCount;
            // Updates in 0.02 s steps, at most 200 of them (4 s), and stops at the first change to
            // the static SlamCount, so exactly one slam is the expected result.
            for (int step = 0; step < 200 && Belnozo.Entities.EntityManager.SlamCount == slams; step++)
                entities.Update(0.02f, me);
            if (Belnozo.Entities.EntityManager.SlamCount != slams + 1)
            {
                Console.WriteLine($"    FLOOR: the leap resolved {Belnozo.Entities.EntityManager.SlamCount - slams} slams, not one");
                return false;
            }

            // The move has to prove it ran: the foe inside the radius takes the blow.
            if (!(foe.Health < foeBefore))
            {
                Console.WriteLine("    FLOOR: the foe inside the radius was not struck - the slam proves nothing");
                return false;
            }
            // The kin and the spared wolf stand as close as the struck foe, so their unchanged
            // health shows the slam picks targets by side and by Spared, not by distance.
            if (kin.Health < kinBefore || spared.Health < sparedBefore)
            {
                Console.WriteLine($"    the slam struck the player's own kin ({kinBefore - kin.Health:0.0} health) or " +
                    $"a spared person ({sparedBefore - spared.Health:0.0}) - neither is ever a target");
                return false;
            }
            Console.WriteLine($"    the leap's slam: the foe lost {foeBefore - foe.Health:0.0}, the kin and the spared person nothing");

            // And the whirlwind's spin: the foe a metre off the pivot is
            // struck, the kin and the spared person are not.
            spinEntities = new Belnozo.Entities.EntityManager(world, items, seed: 7);
            // A separate manager and player for the whirlwind, with targets at 1 m, so nothing
            // left over from the leap half can account for the damage seen here.
            var spinner = new Player { Position = new System.Numerics.Vector3(0, 120, 0) };
            spinner.LearnAbility("whirlwind");
            var spinFoe = SeedSummon(1f, 0f, false);
            var spinKin = SeedSummon(-1f, 0f, true);
            var spinSpared = SeedSummon(0f, 1f, false);
            spinSpared.Spared = true;
            float spinFoeBefore = spinFoe.Health, spinKinBefore = spinKin.Health, spinSparedBefore = spinSpared.Health;

            if (!spinEntities.TryCast(spinner, "whirlwind"))
            {
                Console.WriteLine("    FLOOR: the taught whirlwind would not cast");
                return false;
            }
            // Runs while the whirlwind clip plays, capped at 400 steps of 0.02 s (8 s) in case it
            // never ends.
            for (int step = 0; step < 400 && spinner.Animation.Is("whirlwind"); step++)
                spinEntities.Update(0.02f, spinner);

            if (!(spinFoe.Health < spinFoeBefore))
            {
                Console.WriteLine("    FLOOR: the foe a metre off was not struck by the whirlwind - it proves nothing");
                return false;
            }
            if (spinKin.Health < spinKinBefore || spinSpared.Health < spinSparedBefore)
            {
                Console.WriteLine($"    the whirlwind struck the player's own kin ({spinKinBefore - spinKin.Health:0.0} health) or " +
                    $"a spared person ({spinSparedBefore - spinSpared.Health:0.0}) - neither is ever a target");
                return false;
            }
            Console.WriteLine($"    the whirlwind: the foe lost {spinFoeBefore - spinFoe.Health:0.0}, the kin and the spared person nothing");
            return true;
        });

        failures += Check("a skill key casts what the SKILLS tab put in it, and nothing when it is empty", () =>
        {
            var anim = new Belnozo.Audio.SoundBank(Paths.Sfx);
            Belnozo.Animation.AnimationLibrary.Load(AnimationSelfTest.Animations, anim.Has);

            var world = new Belnozo.World.VoxelWorld(null!, seed: 4242);
            var items = new Belnozo.Items.ItemDatabase(Path.Combine(Path.GetTempPath(),
                "belnozo_skill_" + Guid.NewGuid()), true);
            var entities = new Belnozo.Entities.EntityManager(world, items, seed: 7);

            var player = new Player { Position = new System.Numerics.Vector3(0, 120, 0) };
            player.LearnAbility("leap");

            // An empty id must be refused outright. Jump then casts without any LearnAbility call,
            // while leap, though learned, is refused as long as the jump clip still plays.
            if (entities.TryCast(player, ""))
            {
                Console.WriteLine("    an empty skill slot cast something");
                return false;
            }
            if (!entities.TryCast(player, "jump") || !player.Animation.Is("jump"))
            {
                Console.WriteLine($"    the jump did not start: playing {player.Animation.Clip?.Id ?? "nothing"}");
                return false;
            }
            if (entities.TryCast(player, "leap") || !player.Animation.Is("jump"))
            {
                Console.WriteLine("    a second cast started over a clip already playing");
                return false;
            }

            // Once the body is free the skill in the slot is the one that fires.
            player.Animation.Stop();
            // Stopping the clip frees the body, and the same leap that was refused a moment ago
            // must now start and play.
            if (!entities.TryCast(player, "leap") || !player.Animation.Is("leap"))
            {
                Console.WriteLine($"    the leap did not start once the body was free: playing {player.Animation.Clip?.Id ?? "nothing"}");
                return false;
            }
            return true;
        });

        failures += Check("the player's chain reaches far past a creature's, and a chain that catches nothing is not a cast at all", () =>
        {
            var anim = new Belnozo.Audio.SoundBank(Paths.Sfx);
            Belnozo.Animation.AnimationLibrary.Load(AnimationSelfTest.Animations, anim.Has);

            // Tuning is read once, so both reaches come from one snapshot of CombatTuning.Current.
            CombatConfig tuning = CombatTuning.Current;

            var world = new Belnozo.World.VoxelWorld(null!, seed: 4242);
            var items = new Belnozo.Items.ItemDatabase(Path.Combine(Path.GetTempPath(),
                "belnozo_chain_" + Guid.NewGuid()), true);
            var entities = new Belnozo.Entities.EntityManager(world, items, seed: 7)
            {
                SuppressWildSpawns = true
            };

            var me = new System.Numerics.Vector3(0, 120, 0);
            var player = new Player { Position = me, Facing = 0f };
            player.TeachAbility("chains", tier: 5);

            // The two lengths the two throws really are, read off the same tuning.
            float playerMetres = Belnozo.World.WorldScale.ToVoxels(tuning.PlayerChainReachMetres);
            // Both values are in voxels despite their names: the player's reach goes through
            // WorldScale.ToVoxels, and the creature's is the Max of ReachOf for chains. The
            // player's reach must be at least double the creature's.
            float creatureMetres = Belnozo.Entities.SpecialMoves.ReachOf(
                Belnozo.Items.MobSpecialAttack.Chains, 0f, 0f, tuning, null).Max;
            if (playerMetres < creatureMetres * 2f)
            {
                Console.WriteLine($"    the player's chain reaches {playerMetres:0.#} voxels against a creature's {creatureMetres:0.#} " +
                    "- that is not much longer, it is the same throw");
                return false;
            }

            // Nothing within reach at all: not a cast, and not a cost.
            float stamina = player.Stamina;
            // With wild spawns suppressed, nothing is in reach, so the cast must fail and leave
            // stamina, cooldowns and the animation as they were.
            if (entities.TryCast(player, "chains"))
            {
                Console.WriteLine("    a chain thrown at an empty clearing was cast anyway");
                return false;
            }
            if (player.LongestCooldown > 0f || player.Animation.IsPlaying || player.Stamina < stamina)
            {
                Console.WriteLine($"    catching nothing still cost {stamina - player.Stamina:0.#} stamina and" +
                    $" {player.LongestCooldown:0.#} s of cooldown");
                return false;
            }

            // A creature past a creature's own line and short of the
            // player's: the catch costs stamina and cooldown.
            float distance = (creatureMetres + playerMetres) * 0.5f;
            // The quarry is placed halfway between the two reaches: out of a creature's range but
            // inside the player's. For example, reaches of 10 and 40 voxels put it at 25.
            var quarry = entities.SpawnAt(Belnozo.Entities.MobKind.Wolf,
                me + new System.Numerics.Vector3(distance, 0f, 0f));
            if (!entities.TryCast(player, "chains"))
            {
                Console.WriteLine($"    a creature {distance:0.#} voxels out - past a creature's own {creatureMetres:0.#} -" +
                    $" was not caught");
                return false;
            }
            // The cast to object makes this a reference comparison, so the chain must target this
            // very spawned wolf.
            if (player.Animation.Target != (object)quarry)
            {
                Console.WriteLine("    the chain was cast at something other than the creature in front of it");
                return false;
            }
            if (player.CooldownOf("chains") <= 0f || player.Stamina >= stamina)
            {
                Console.WriteLine($"    a chain that CAUGHT something cost {stamina - player.Stamina:0.#} stamina and" +
                    $" {player.CooldownOf("chains"):0.#} s - a catch is meant to be paid for");
                return false;
            }

            // And a creature beyond the player's own reach is not caught.
            player.Animation.Stop();
            // Resets for the last case. The clip and cooldowns are cleared, the first quarry is
            // killed with twice its max health so it cannot be caught again, and a new wolf stands
            // 4 m beyond the player's reach.
            player.ClearCooldowns();
            quarry.ApplyDamage(quarry.MaxHealth * 2f, System.Numerics.Vector3.Zero);
            entities.SpawnAt(Belnozo.Entities.MobKind.Wolf,
                me + new System.Numerics.Vector3(playerMetres + Belnozo.World.WorldScale.ToVoxels(4f), 0f, 0f));
            if (entities.TryCast(player, "chains"))
            {
                Console.WriteLine("    the chain caught something beyond its own reach");
                return false;
            }
            Console.WriteLine($"    the player's chain reaches {playerMetres:0.#} voxels against a creature's {creatureMetres:0.#}; " +
                $"one that catches nothing costs no stamina and no cooldown, one that catches at {distance:0.#} costs both");
            return true;
        });

        failures += Check("a boulder is a CHUNK of the ground: a real crater, and a rock made of what was in it", () =>
        {
            // Fourteen cells: nine on the surface and five under it.
            var cells = Belnozo.Entities.MoveTerrain.CraterCells(Crater, 10, 64, 10);
            // CraterCells reads the Crater ground around (10, 64, 10) and returns (x, y, z, block)
            // tuples. The expected 14 split into 9 at the surface row y=64 and 5 at y=63, counted
            // through Item2, which is the y value.
            if (cells.Count != 14)
            {
                Console.WriteLine($"    the crater is {cells.Count} cells, not the 14 a three-wide bite with a pinched floor makes");
                return false;
            }
            int top = cells.Count(c => c.Item2 == 64);
            int under = cells.Count(c => c.Item2 == 63);
            if (top != 9 || under != 5)
            {
                Console.WriteLine($"    the crater is {top} on top and {under} under - wanted 9 and 5");
                return false;
            }
            // Every cell taken was solid ground.
            foreach (var (cx, cy, cz, block) in cells)
            {
                // Every removed cell must be solid by Blocks.IsSolid, so no air is counted into
                // the boulder's rock.
                if (!Belnozo.World.Blocks.IsSolid(block))
                {
                    Console.WriteLine($"    the crater took air at {cx},{cy},{cz}");
                    return false;
                }
            }
            // DominantBlock picks the boulder's material from the removed cells. At x=10 Crater
            // gives stone; at x=110, past its x=100 boundary, it gives sand.
            if (Belnozo.Entities.MoveTerrain.DominantBlock(cells) != Belnozo.World.BlockType.Stone)
            {
                Console.WriteLine("    a crater dug in stone did not make a stone boulder");
                return false;
            }

            var sandy = Belnozo.Entities.MoveTerrain.CraterCells(Crater, 110, 64, 10);
            if (Belnozo.Entities.MoveTerrain.DominantBlock(sandy) != Belnozo.World.BlockType.Sand)
            {
                Console.WriteLine("    a crater dug in sand did not make a sand boulder");
                return false;
            }
            return true;
        });

        failures += Check("a ground slam throws four rings, each wider and later than the one before", () =>
        {
            var tuning = CombatTuning.Current;
            // RingPlan returns (radius, delay) pairs as Item1 and Item2, built from four rings,
            // the first ring's radius in voxels and the tuned seconds per ring. Each ring must be
            // strictly wider and strictly later than the one before, and the first must arrive at
            // 0.
            var plan = Belnozo.Entities.MoveTerrain.RingPlan(4,
                Belnozo.World.WorldScale.ToVoxels(tuning.GroundSlamFirstRingMetres), tuning.GroundSlamRingSeconds);
            if (plan.Length != 4)
            {
                Console.WriteLine($"    {plan.Length} rings, not four");
                return false;
            }
            for (int n = 1; n < plan.Length; n++)
                if (!(plan[n].Item1 > plan[n - 1].Item1) || !(plan[n].Item2 > plan[n - 1].Item2))
                {
                    Console.WriteLine($"    ring {n} is not both wider and later than ring {n - 1} ({plan[n].Item1:F1} vs {plan[n - 1].Item1:F1}, at {plan[n].Item2:F2}s vs {plan[n - 1].Item2:F2}s)");
                    return false;
                }
            if (plan[0].Item2 != 0f)
            {
                Console.WriteLine($"    the first ring waits {plan[0].Item2:F2}s before it arrives");
                return false;
            }

            // The widest ring stands up spikes above the old surface, made
            // of what the floor was.
            var wide = Belnozo.Entities.MoveTerrain.RingSpikes(Crater, new System.Numerics.Vector3(10f, 65f, 10f), plan[3].Item1,
                Belnozo.World.WorldScale.ToVoxels(0.9f));
            // The widest ring around a slam at y=65, just above the y=64 floor, with a 0.9 m spike
            // argument, must raise at least 8 spikes. Each must be above y=64 and solid. At y=400
            // there is no ground under the ring, so the same call must raise none.
            if (wide.Count < 8)
            {
                Console.WriteLine($"    the widest ring stood up {wide.Count} spikes - that is not a ring");
                return false;
            }
            foreach (var (spx, spy, spz, spBlock) in wide)
                if (spy <= 64 || !Belnozo.World.Blocks.IsSolid(spBlock))
                {
                    Console.WriteLine($"    a spike at {spx},{spy},{spz} is {spBlock} - spikes stand ABOVE the floor, made of it");
                    return false;
                }

            // A slam that starts in mid-air stands nothing up.
            if (Belnozo.Entities.MoveTerrain.RingSpikes(Crater, new System.Numerics.Vector3(10f, 400f, 10f), plan[0].Item1,
                Belnozo.World.WorldScale.ToVoxels(0.9f)).Count != 0)
            {
                Console.WriteLine("    a slam in mid-air stood spikes up on nothing");
                return false;
            }
            return true;
        });

        failures += Check("a fissure runs its full length out in front, drawn on the ground rather than dug out of it", () =>
        {
            var tuning = CombatTuning.Current;
            // The caster stands at the centre of block (10, 10) on the y=64 floor, facing +X, so
            // points on the floor sit at y=65.
            var begin = new System.Numerics.Vector3(10.5f, 65f, 10.5f);
            var facing = new System.Numerics.Vector3(1f, 0f, 0f);

            // Flat ground: the crack runs its whole length on the floor, in
            // front of the caster.
            var flat = Belnozo.Entities.MoveTerrain.FissurePath(Crater, begin, facing, tuning.FissureBlocks);
            // On flat Crater ground the path must hold exactly FissureBlocks points. Each must lie
            // ahead of x=10, on the caster's row z=10.5, at height 65. The tuned length of at
            // least 100 is checked just below.
            if (flat.Count != tuning.FissureBlocks)
            {
                Console.WriteLine($"    the crack reached {flat.Count} blocks, not the {tuning.FissureBlocks} it promises");
                return false;
            }
            if (tuning.FissureBlocks < 100)
            {
                Console.WriteLine($"    the crack is only tuned to {tuning.FissureBlocks} blocks, not the 100 asked for");
                return false;
            }
            foreach (var point in flat)
                if (!(point.X > 10f) || !(MathF.Abs(point.Z - 10.5f) < 0.001f) || !(MathF.Abs(point.Y - 65f) < 0.001f))
                {
                    Console.WriteLine($"    the crack reached {point} - not in front of a caster at 10,10 facing +X, on the floor");
                    return false;
                }

            // A hillside: the crack climbs with the terrain, sitting on it everywhere.
            var climbing = Belnozo.Entities.MoveTerrain.FissurePath(Slope, begin, facing, tuning.FissureBlocks);
            if (climbing.Count != tuning.FissureBlocks)
            {
                Console.WriteLine($"    the crack lost the hillside: {climbing.Count} points of {tuning.FissureBlocks}");
                return false;
            }
            foreach (var point in climbing)
            {
                // Slope's top solid block in column x is 64 + max(0, x - 10) / 2 with integer
                // division, and a point resting on it sits one higher. For example, x=15 gives 64
                // + 2 + 1 = 67, and x=9 gives 65.
                int column = (int)MathF.Floor(point.X);
                float ground = 64 + Math.Max(0, column - 10) / 2 + 1;
                if (!(MathF.Abs(point.Y - ground) < 0.001f))
                {
                    Console.WriteLine($"    the crack sits at {point.Y} over x={column}, where the hillside is {ground}");
                    return false;
                }
            }
            // With at least 100 blocks starting from column 10, the hillside climbs about 50
            // blocks over the path, so a rise under 40 means the path stopped following it.
            if (climbing[climbing.Count - 1].Y - climbing[0].Y < 40f)
            {
                Console.WriteLine($"    the crack rose {climbing[climbing.Count - 1].Y - climbing[0].Y} blocks up a hill that climbs far more");
                return false;
            }

            // A cliff: the ground under the line runs out at x=20, and the
            // crack stops there instead of running out over the edge.
            var over = Belnozo.Entities.MoveTerrain.FissurePath(Ledge, begin, facing, tuning.FissureBlocks);
            // Ledge is air from x=20 on, so the path must stop at or before x=20 while still
            // holding at least one point.
            if (over.Count == 0 || over.Any(p => p.X > 20f))
            {
                Console.WriteLine($"    the crack ran out over the edge: {over.Count} points," +
                    $" furthest {(over.Count == 0 ? 0f : over.Max(p => p.X))}");
                return false;
            }

            // CrackPieces splits the crack into (origin, length) pieces using the 2-metre
            // argument. Walking them must show no gap, with each origin within 0.001 of the
            // previous end. The lengths must sum to FissureBlocks, and the last end must sit at
            // the tip.
            var pieces = Belnozo.Entities.MoveTerrain.CrackPieces(begin, facing, tuning.FissureBlocks,
                Belnozo.World.WorldScale.ToVoxels(2f));
            if (pieces.Length == 0)
            {
                Console.WriteLine("    the crack is drawn in no pieces at all");
                return false;
            }
            float drawn = 0f;
            var end = begin;
            foreach (var (origin, length) in pieces)
            {
                if (System.Numerics.Vector3.Distance(origin, end) > 0.001f)
                {
                    Console.WriteLine($"    a gap in the crack: piece starts at {origin}, previous ended at {end}");
                    return false;
                }
                end = origin + facing * length;
                drawn += length;
            }
            if (!Near(drawn, tuning.FissureBlocks, 0.001f))
            {
                Console.WriteLine($"    the drawn crack covers {drawn:F2} blocks of its {tuning.FissureBlocks}");
                return false;
            }
            if (System.Numerics.Vector3.Distance(end, begin + facing * (float)tuning.FissureBlocks) > 0.001f)
            {
                Console.WriteLine($"    the crack ends at {end}, not at {begin + facing * (float)tuning.FissureBlocks}");
                return false;
            }

            // Anything within half the tuned width of the line is in the
            // crack; beside it or behind the caster is not.
            var tip = begin + facing * (float)tuning.FissureBlocks;
            // Half the tuned width: 1.5 blocks once the width is confirmed as 3. A point counts as
            // inside when its distance to the begin-to-tip segment is at most this.
            float reach = tuning.FissureWidthBlocks * 0.5f;
            if (!Near(tuning.FissureWidthBlocks, 3f, 0.001f))
            {
                Console.WriteLine($"    the crack is tuned {tuning.FissureWidthBlocks} blocks wide, not three");
                return false;
            }
            // Four probes. Half a block short of the tip gives distance 0, inside. Six along and
            // 1.2 aside gives 1.2, inside. Six along and 2.5 aside gives 2.5, outside. Five blocks
            // behind the caster gives 5, outside, because the segment ends at begin.
            float far = Belnozo.Entities.MoveTerrain.DistanceToSegment(begin + facing * (tuning.FissureBlocks - 0.5f), begin, tip);
            float edge = Belnozo.Entities.MoveTerrain.DistanceToSegment(begin + facing * 6f + new System.Numerics.Vector3(0f, 0f, 1.2f), begin, tip);
            float beside = Belnozo.Entities.MoveTerrain.DistanceToSegment(begin + facing * 6f + new System.Numerics.Vector3(0f, 0f, 2.5f), begin, tip);
            float behind = Belnozo.Entities.MoveTerrain.DistanceToSegment(begin - facing * 5f, begin, tip);
            if (far > reach || edge > reach)
            {
                Console.WriteLine($"    standing in the crack was missed: far end {far:F2}, edge {edge:F2}, reach {reach:F2}");
                return false;
            }
            if (beside <= reach || behind <= reach)
            {
                Console.WriteLine($"    standing beside ({beside:F2}) or behind ({behind:F2}) the crack was caught by it");
                return false;
            }
            return true;
        });

        failures += Check("a summoned kin is half the size, half the blow and a quarter the staying power", () =>
        {
            var tuning = CombatTuning.Current;
            // KinOf shapes a kin from a kind and the three tuned scales. The checks pin those
            // scales through their results: half the height and width, half the damage and a
            // quarter of the health, each within 0.001.
            var kin = Belnozo.Entities.MoveTerrain.KinOf(Belnozo.Entities.MobKind.Wolf,
                tuning.KinSizeScale, tuning.KinDamageScale, tuning.KinHealthScale);
            if (!Near(kin.HeightMetres, Belnozo.Entities.MobKind.Wolf.HeightMetres * 0.5f, 0.001f) ||
                !Near(kin.WidthMetres, Belnozo.Entities.MobKind.Wolf.WidthMetres * 0.5f, 0.001f))
            {
                Console.WriteLine($"    a kin is {kin.HeightMetres:F2}m tall next to a {Belnozo.Entities.MobKind.Wolf.HeightMetres:F2}m wolf");
                return false;
            }
            if (!Near(kin.BaseDamage, Belnozo.Entities.MobKind.Wolf.BaseDamage * 0.5f, 0.001f))
            {
                Console.WriteLine($"    a kin hits for {kin.BaseDamage:F1} next to the wolf's {Belnozo.Entities.MobKind.Wolf.BaseDamage:F1}");
                return false;
            }
            if (!Near(kin.BaseHealth, Belnozo.Entities.MobKind.Wolf.BaseHealth * 0.25f, 0.001f))
            {
                Console.WriteLine($"    a kin carries {kin.BaseHealth:F1} health next to the wolf's {Belnozo.Entities.MobKind.Wolf.BaseHealth:F1}");
                return false;
            }

            // A kin walks out of nothing, so it must never pay out when it dies.
            if (kin.ExperienceReward != 0 || kin.DropChance != 0f)
            {
                Console.WriteLine("    a kin pays out when it dies");
                return false;
            }
            return true;
        });

        failures += Check("a summoned kin wears its summoner's stars, and they are exactly what it beats a plain summoner's kin by", () =>
        {
            var tuning = CombatTuning.Current;

            // The kin of a creature, shaped through the one place that shapes it.
            Belnozo.Entities.MobKind KinOf(Belnozo.Entities.MobKind pattern)
                => Belnozo.Entities.MoveTerrain.KinOf(pattern, tuning.KinSizeScale, tuning.KinDamageScale, tuning.KinHealthScale);

            // A standalone blueprint, so the boosted and plain summoners differ only by their
            // override. Every stat the override sets beats the blueprint's, including the shorter
            // AttackInterval.
            var blueprint = new Belnozo.Items.MobBlueprint
            {
                Id = "test_starling",
                Name = "Starling",
                HealthPoints = 40f,
                DamagePoints = 10f,
                HeightMetres = 1.5f,
                WalkSpeedMetres = 2f,
                ChaseSpeedMetres = 5f,
                AttackRangeMetres = 2f,
                AttackInterval = 1.25f,
                AggroRangeMetres = 20f,
                Nature = Belnozo.Entities.MobTemper.Aggressive
            };

            // Every stat boosted against the blueprint, and none.
            var summoner = new Belnozo.Items.MobStatOverride
            {
                HealthPoints = 60f,
                DamagePoints = 15f,
                ChaseSpeedMetres = 6f,
                AttackInterval = 0.75f,
                AttackRangeMetres = 3f,
                SizeMultiplier = 2f
            }.Place(blueprint, null, out _);
            // An empty override places the blueprint unchanged, giving the plain summoner whose
            // kin serves as the baseline.
            var plain = new Belnozo.Items.MobStatOverride().Place(blueprint, null, out _);

            var kin = KinOf(summoner);
            var lead = Belnozo.Entities.MobBoosts.Between(kin, KinOf(plain));
            // ORs every MobBoost value onto None, so all is the union of every flag. The summoner
            // must wear exactly this set, worth at least six stars.
            var all = Enum.GetValues<Belnozo.Entities.MobBoost>()
                .Aggregate(Belnozo.Entities.MobBoost.None, (sum, flag) => sum | flag);

            Console.WriteLine($"    the summoner wears {Belnozo.Entities.MobBoosts.Stars(summoner.Boosts)} stars; its kin, {kin.HeightMetres:0.##} m and {kin.BaseHealth:0.#} health " +
                $"to its {summoner.HeightMetres:0.##} m and {summoner.BaseHealth:0.#}, wears {Belnozo.Entities.MobBoosts.Stars(kin.Boosts)} ({kin.Boosts}) " +
                $"and beats a plain summoner's kin on {Belnozo.Entities.MobBoosts.Stars(lead)} ({lead})");
            if (summoner.Boosts != all || Belnozo.Entities.MobBoosts.Stars(all) < 6
                || !(kin.HeightMetres < summoner.HeightMetres) || !(kin.BaseHealth < summoner.BaseHealth))
            {
                Console.WriteLine($"    FLOOR: the summoner wears {summoner.Boosts} of {all}, or its kin is not smaller and frailer than it");
                return false;
            }
            // The kin must carry the summoner's boosts unchanged, and Between against a plain
            // summoner's kin must return that same set. Shrinking to kin size must therefore
            // neither cost nor add a star.
            return kin.Boosts == summoner.Boosts && lead == summoner.Boosts;
        });

        failures += Check("the player's kin fight FOR the player, and the player's own moves pass through them", () =>
        {
            var anim = new Belnozo.Audio.SoundBank(Paths.Sfx);
            Belnozo.Animation.AnimationLibrary.Load(AnimationSelfTest.Animations, anim.Has);

            var world = new Belnozo.World.VoxelWorld(null!, seed: 4242);
            var items = new Belnozo.Items.ItemDatabase(Path.Combine(Path.GetTempPath(),
                "belnozo_kin_" + Guid.NewGuid()), true);
            var entities = new Belnozo.Entities.EntityManager(world, items, seed: 7)
            {
                SuppressWildSpawns = true
            };

            var player = new Player { Position = new System.Numerics.Vector3(0, 120, 0) };
            player.TeachAbility("summonkin", tier: 2);
            if (!entities.TryCast(player, "summonkin"))
            {
                Console.WriteLine("    the player could not cast summonkin at all");
                return false;
            }
            // 1.4 s of 60-per-second updates lets the summon run long enough for the pair to
            // appear. The float loop runs about 84 steps.
            for (float t = 0f; t < 1.4f; t += 1f / 60f)
                entities.Update(1f / 60f, player);

            // Allies are counted from the manager's mob list, and exactly two are expected from
            // this tier-2 summon.
            var kin = entities.Mobs.Where(m => m.Ally).ToList();
            if (kin.Count != 2)
            {
                Console.WriteLine($"    the summon called {kin.Count} kin, not two");
                return false;
            }
            foreach (var one in kin)
            {
                // Each kin must be Summoned and have a life timer in the range (0, KinSeconds].
                if (!one.Summoned || !(one.LifeSeconds > 0f) || !(one.LifeSeconds <= CombatTuning.Current.KinSeconds))
                {
                    Console.WriteLine($"    a kin has {one.LifeSeconds:F1}s to live and Summoned={one.Summoned}");
                    return false;
                }
            }

            // A wild creature beside them: the kin hunt it, and it turns on them.
            var wolf = new Belnozo.Entities.Mob(Belnozo.Entities.MobKind.Wolf, kin[0].Feet, 1, new Random(3));
            // The wild wolf stands on kin[0]'s feet, closer to that kin than the player is.
            // QuarryForChecks must make the kin choose this wolf, and the wolf choose a mob rather
            // than the player.
            entities.AddMobForChecks(wolf);
            if (!ReferenceEquals(entities.QuarryForChecks(kin[0], player), wolf))
            {
                Console.WriteLine("    a kin is not hunting the creature on the field");
                return false;
            }
            if (entities.QuarryForChecks(wolf, player) is not Belnozo.Entities.Mob)
            {
                Console.WriteLine("    the creature walked straight past a kin standing closer than the player");
                return false;
            }

            // The player's own boulder passes through the kin and lands on the wolf.
            float kinBefore = kin[0].Health;
            float wolfBefore = wolf.Health;
            // LandBoulderForChecks drops a player-owned boulder on kin[0]'s position, with 12 as
            // the last argument. The wolf shares that spot, so the same landing must spare the kin
            // and still hurt the wolf.
            entities.LandBoulderForChecks(kin[0].Position, player, 12f);
            if (kin[0].Health < kinBefore)
            {
                Console.WriteLine("    the player's own boulder hurt the player's kin");
                return false;
            }
            if (wolf.Health >= wolfBefore)
            {
                Console.WriteLine("    the boulder landed on the wolf and did nothing");
                return false;
            }
            return true;
        });

        failures += Check("a summon runs out, and the world is not left holding it", () =>
        {
            var anim = new Belnozo.Audio.SoundBank(Paths.Sfx);
            Belnozo.Animation.AnimationLibrary.Load(AnimationSelfTest.Animations, anim.Has);

            var world = new Belnozo.World.VoxelWorld(null!, seed: 4242);
            var items = new Belnozo.Items.ItemDatabase(Path.Combine(Path.GetTempPath(),
                "belnozo_kinlife_" + Guid.NewGuid()), true);
            var entities = new Belnozo.Entities.EntityManager(world, items, seed: 7)
            {
                SuppressWildSpawns = true
            };

            var player = new Player { Position = new System.Numerics.Vector3(0, 120, 0) };
            player.TeachAbility("summonkin", tier: 2);
            entities.TryCast(player, "summonkin");
            for (float t = 0f; t < 1.4f; t += 1f / 60f)
                entities.Update(1f / 60f, player);

            if (entities.Mobs.Count(m => m.Ally) != 2)
            {
                Console.WriteLine("    the pair never arrived, so their running out proves nothing");
                return false;
            }

            // Once the pair has arrived, KinSeconds plus one more second of updates must leave no
            // allied mob in the list, so expired kin are removed, not just left standing.
            for (float t = 0f; t < CombatTuning.Current.KinSeconds + 1f; t += 1f / 60f)
                entities.Update(1f / 60f, player);

            int left = entities.Mobs.Count(m => m.Ally);
            if (left != 0)
            {
                Console.WriteLine($"    {left} kin outlived their fifteen seconds");
                return false;
            }
            return true;
        });

        failures += Check("a shackle chains everything nearby at once and holds it to its tier's pace for its tier's seconds (tier 4: half speed, fifteen seconds)", () =>
        {
            var anim = new Belnozo.Audio.SoundBank(Paths.Sfx);
            Belnozo.Animation.AnimationLibrary.Load(AnimationSelfTest.Animations, anim.Has);

            // The tier table owns the shackle's radius, slow and seconds.
            var tier4 = Belnozo.Items.AbilityTiers.At<Belnozo.Items.AbilityTiers.ShackleTier>(
                Belnozo.Items.AbilityTiers.Shackle, 4);

            var world = new Belnozo.World.VoxelWorld(null!, seed: 4242);
            var items = new Belnozo.Items.ItemDatabase(Path.Combine(Path.GetTempPath(),
                "belnozo_shackle_" + Guid.NewGuid()), true);
            var entities = new Belnozo.Entities.EntityManager(world, items, seed: 7)
            {
                SuppressWildSpawns = true
            };

            var player = new Player { Position = new System.Numerics.Vector3(0, 120, 0) };
            // Three creatures inside the ring and one well outside it.
            float near = Belnozo.World.WorldScale.ToVoxels(tier4.RadiusMetres) * 0.5f;
            // Targets are placed in voxels from the tier-4 radius: three at half the radius, 2
            // voxels apart in z, and one at twice the radius.
            float farther = Belnozo.World.WorldScale.ToVoxels(tier4.RadiusMetres) * 2f;

            var inside = new List<Belnozo.Entities.Mob>();
            for (int i = 0; i < 3; i++)
            {
                var mob = new Belnozo.Entities.Mob(Belnozo.Entities.MobKind.Wolf,
                    new System.Numerics.Vector3(near, 120, i * 2f), 1, new Random(20 + i));
                entities.AddMobForChecks(mob);
                inside.Add(mob);
            }
            var outside = new Belnozo.Entities.Mob(Belnozo.Entities.MobKind.Wolf,
                new System.Numerics.Vector3(farther, 120, 0), 1, new Random(99));
            entities.AddMobForChecks(outside);

            var healthBefore = inside.Select(mob => mob.Health).ToList();

            player.TeachAbility("shackle", tier: 4);
            if (!entities.TryCast(player, "shackle"))
            {
                Console.WriteLine("    the player could not cast shackle at all");
                return false;
            }
            // 1.3 s of updates after the cast, for the binding to land on all three wolves inside.
            for (float t = 0f; t < 1.3f; t += 1f / 60f)
                entities.Update(1f / 60f, player);

            // Every one inside is chained, and the one outside is not.
            foreach (var mob in inside)
                if (!mob.HasStatus(Belnozo.Items.StatusKind.Slowed))
                {
                    Console.WriteLine("    a creature inside the radius was not bound");
                    return false;
                }
            if (outside.HasStatus(Belnozo.Items.StatusKind.Slowed))
            {
                Console.WriteLine("    a creature well outside the radius was bound anyway");
                return false;
            }

            // The pace is the tier's.
            float paceBound = Belnozo.Entities.EntityManager.ChaseSpeedForChecks(inside[0]);
            float paceFree = Belnozo.Entities.EntityManager.ChaseSpeedForChecks(outside);
            // A bound wolf's chase speed over a free one must equal 1 minus the tier's Slow,
            // within 0.02. For example, a Slow of 0.5 gives half speed.
            if (!Near(paceBound / paceFree, 1f - tier4.Slow, 0.02f))
            {
                Console.WriteLine($"    a bound creature moves at {paceBound / paceFree:P0} of a free one, not {1f - tier4.Slow:P0}");
                return false;
            }

            // And it deals nothing at all: a shackle is a leash, not a hit.
            for (int i = 0; i < inside.Count; i++)
                if (!Near(inside[i].Health, healthBefore[i], 0.001f))
                {
                    Console.WriteLine($"    the shackle dealt {healthBefore[i] - inside[i].Health:F1} damage - it is not meant to");
                    return false;
                }

            // At least one chain per bound creature; extra chains are tolerated.
            if (entities.Chains.Count < inside.Count)
            {
                Console.WriteLine($"    {entities.Chains.Count} chains drawn for {inside.Count} bound creatures");
                return false;
            }

            // The chains let go as the slow ends, not a moment before.
            for (float t = 0f; t < tier4.Seconds - 2f; t += 1f / 60f)
                entities.Update(1f / 60f, player);
            // By this point about Seconds - 0.7 s have passed since the cast (1.3 plus Seconds -
            // 2), which is still inside the slow, so every chain must still be out.
            if (entities.Chains.Count < inside.Count)
            {
                Console.WriteLine("    the chains let go before the slow did");
                return false;
            }
            for (float t = 0f; t < 3f; t += 1f / 60f)
                entities.Update(1f / 60f, player);
            // Three more seconds bring the total to about Seconds + 2.3, past the slow, so both
            // the chains and the Slowed status must be gone.
            if (entities.Chains.Count != 0 || inside.Any(mob => mob.HasStatus(Belnozo.Items.StatusKind.Slowed)))
            {
                Console.WriteLine($"    after fifteen seconds: {entities.Chains.Count} chains still out," +
                    $" {inside.Count(mob => mob.HasStatus(Belnozo.Items.StatusKind.Slowed))} still slowed");
                return false;
            }

            // A creature with SHACKLE ticked throws the same binding at the player.
            var enemies = new Belnozo.Entities.EntityManager(world, items, seed: 9)
            {
                SuppressWildSpawns = true
            };
            // A second manager with its own seed checks the reverse case. A wolf in Chase 3 m
            // away, with only Shackle ticked, must bind the player within 2.5 s of updates and
            // draw a chain while doing it.
            var prey = new Player { Position = new System.Numerics.Vector3(0, 120, 0) };
            var kind = Belnozo.Entities.MobKind.Wolf with
            {
                SpecialAttacks = [Belnozo.Items.MobSpecialAttack.Shackle]
            };
            var wolf = new Belnozo.Entities.Mob(kind,
                new System.Numerics.Vector3(Belnozo.World.WorldScale.ToVoxels(3), 120, 0), 1, new Random(4));
            enemies.AddMobForChecks(wolf);
            Belnozo.Entities.EntityManager.SetStateForChecks(wolf, Belnozo.Entities.MobState.Chase);
            for (float t = 0f; t < 2.5f; t += 1f / 60f)
                enemies.Update(1f / 60f, prey);

            if (!prey.ActiveStatuses.Contains(Belnozo.Items.StatusKind.Slowed))
            {
                Console.WriteLine($"    a creature with SHACKLE ticked never bound the player (it is playing {wolf.Animation.Clip?.Id ?? "nothing"})");
                return false;
            }
            if (enemies.Chains.Count == 0)
            {
                Console.WriteLine("    the creature bound the player with no chain drawn");
                return false;
            }
            return true;
        });

        failures += Check("the cuts come over the shoulder and down across the body: the Cross Cut winds high and comes down to the hip, the Back Cut returns up the same diagonal, the blade laid into each cut with mirrored rolls, and the arm the rig draws is the arm the hit test sweeps", () =>
        {
            var tuning = CombatTuning.Current;
            // One still body context serves every sample, so the swing table is read with no
            // walking or other motion mixed in.
            var still = new Belnozo.Entities.BodyContext(0f, false, false, null);

            // The one-handed sword's swing table read at one moment.
            Belnozo.Entities.BlowPose Blow(int blow, float p)
                => Belnozo.Entities.SwingContact.Sample(Belnozo.Entities.SwingSet.Sword1H, blow, p, default, 0f, tuning, still);

            // One blow's arc crossed against a foe at a distance.
            bool Touched(float distance)
            {
                // Slices the whole blow into 80 equal parts. WindowSlice keeps only the slices
                // that overlap the contact window and gives their ends in window terms. The arc
                // counts as touching if any slice's yaw sweep, with the arm at the slice's end,
                // reaches the foe at the given distance.
                var contact = Belnozo.Entities.SwingContact.ContactOf(Belnozo.Entities.SwingSet.Sword1H, 0, tuning);
                float sliceFrom = 0f;
                for (int slice = 1; slice <= 80; slice++)
                {
                    float sliceTo = slice / 80f;
                    if (Belnozo.Entities.SwingContact.WindowSlice(in contact, sliceFrom, sliceTo, out float fromWindow, out float toWindow) &&
                        Belnozo.Entities.SwingContact.Touches(in contact,
                            Blow(0, fromWindow).Yw, Blow(0, toWindow).Yw,
                            Blow(0, toWindow).A, distance, 3f, 0f, 0.2f, tuning)) return true;
                    sliceFrom = sliceTo;
                }
                return false;
            }

            // The Cross Cut winds over the shoulder and comes down to the hip.
            var (windFrom, windMid, windTo) = Belnozo.Entities.SwingContact.KeyTimes(Belnozo.Entities.SwingSet.Sword1H, 0, Belnozo.Entities.BlowGroup.Blade, tuning);
            // A is read at the first and last key times of the blade group. The wind must reach at
            // least 2.0, and the landing must come down to 0.80 or below.
            float wind = Blow(0, windFrom).A, landing = Blow(0, windTo).A;
            if (wind < 2.0f) { Console.WriteLine($"    the Cross Cut winds at {wind:F2}, not over the shoulder"); return false; }
            if (landing > 0.80f) { Console.WriteLine($"    the Cross Cut ends at {landing:F2}, not down by the hip (the arm must end about 45 degrees or more below level, A <= 0.80)"); return false; }

            // And it only ever comes down on the way.
            float from = wind;
            // Forty even steps from wind to landing. No step's A may exceed the previous one by
            // more than 1e-4, so the cut only descends.
            for (int step = 1; step <= 40; step++)
            {
                float now = Blow(0, windFrom + (windTo - windFrom) * step / 40f).A;
                if (now > from + 1e-4f) { Console.WriteLine($"    the Cross Cut rises again at {step / 40f:F2} of its cut"); return false; }
                from = now;
            }

            // The Back Cut goes up from the hip, back over the shoulder.
            var (backFrom, _, backTo) = Belnozo.Entities.SwingContact.KeyTimes(Belnozo.Entities.SwingSet.Sword1H, 1, Belnozo.Entities.BlowGroup.Blade, tuning);
            // The Back Cut mirrors this: it starts at 0.6 or lower, ends at 2.0 or higher, and
            // never falls by more than 1e-4 between steps.
            if (Blow(1, backFrom).A > 0.6f || Blow(1, backTo).A < 2.0f) { Console.WriteLine($"    the Back Cut goes {Blow(1, backFrom).A:F2} -> {Blow(1, backTo).A:F2}, not up the diagonal the Cross Cut came down"); return false; }
            from = Blow(1, backFrom).A;
            for (int step = 1; step <= 40; step++)
            {
                float now = Blow(1, backFrom + (backTo - backFrom) * step / 40f).A;
                if (now < from - 1e-4f) { Console.WriteLine($"    the Back Cut falls again at {step / 40f:F2} of its cut"); return false; }
                from = now;
            }

            // The two cuts cross the body in opposite directions.
            if (!(Blow(0, windFrom).Yw < 0f && Blow(0, windTo).Yw > 0f && Blow(1, backFrom).Yw > 0f && Blow(1, backTo).Yw < 0f))
            {
                Console.WriteLine("    the two cuts do not cross the body in opposite directions");
                return false;
            }

            // The blade rolls into each cut, and mirrored.
            float cutRoll = Blow(0, Belnozo.Entities.SwingContact.KeyTimes(Belnozo.Entities.SwingSet.Sword1H, 0, Belnozo.Entities.BlowGroup.Attitude, tuning).Item2).Roll;
            // Rolls are read at the middle key of each blow's Attitude group. The Cross Cut's roll
            // must be at least 0.30 in size and under a quarter turn, and the Back Cut's must be
            // its exact negative within 1e-5.
            float bounceRoll = Blow(1, Belnozo.Entities.SwingContact.KeyTimes(Belnozo.Entities.SwingSet.Sword1H, 1, Belnozo.Entities.BlowGroup.Attitude, tuning).Item2).Roll;
            if (MathF.Abs(cutRoll) >= MathF.PI * 0.5f || MathF.Abs(cutRoll) < 0.30f) { Console.WriteLine($"    the Cross Cut's roll is {cutRoll:F2}"); return false; }
            if (!Near(cutRoll, -bounceRoll, 1e-5f)) { Console.WriteLine($"    the cuts' rolls are {cutRoll:F2} and {bounceRoll:F2}, not mirrors"); return false; }

            // The arm the rig draws is the arm the table swings.
            var state = new Belnozo.Rendering.CharacterState(System.Numerics.Vector3.Zero, 0f, 0f, 0f, 0f, true, windMid, SwingStyle.SweepLeft,
                default, false, null, 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, 0f);
            // windMid puts the rig mid-cut with SweepLeft. The arm PoseFor draws must match the
            // arm ArmFromWorld recovers from FightingPose, and FightingPose's A must match the
            // table within 1e-3, so drawing and hit testing read one source.
            var pose = Belnozo.Rendering.CharacterRig.PoseFor(state, true);
            var swung = Belnozo.Rendering.CharacterRig.FightingPose(in state, true)!.Value;
            var (wristArm, wristYaw) = Belnozo.Rendering.CharacterRig.ArmFromWorld(in swung);
            if (!Near(pose.ArmRight, wristArm, 1e-4f) || !Near(pose.ArmYaw, wristYaw, 1e-4f) || !Near(swung.A, Blow(0, windMid).A, 1e-3f))
            {
                Console.WriteLine("    the rig draws a different arm from the one the table swings"); return false;
            }

            // The swept arc hits a creature dead ahead and misses one out of reach.
            if (!Touched(2f)) { Console.WriteLine("    a creature dead ahead was never touched"); return false; }
            // A foe at 2 must be touched and one at 4 must not, which brackets the blow's reach
            // between them.
            if (Touched(4f)) { Console.WriteLine("    a creature out of reach was touched"); return false; }
            Console.WriteLine($"    Cross Cut: arm {wind:F2} -> {landing:F2} across {Blow(0, windFrom).Yw:F2} .. {Blow(0, windTo).Yw:F2}, blade rolled {cutRoll:F2}; Back Cut {Blow(1, backFrom).A:F2} -> {Blow(1, backTo).A:F2}");
            return true;
        });

        failures += Check("a swing moves the whole body: the waist winds with the blade and unwinds through it, the weight goes forward, the knees give, a foot steps out, the free arm balances", () =>
        {
            var tuning = CombatTuning.Current;
            // The guard pose: standing, not swinging and with no overlay. Every leg change below
            // is measured against it.
            var guard = Belnozo.Rendering.CharacterRig.PoseFor(new Belnozo.Rendering.CharacterState(System.Numerics.Vector3.Zero, 0f, 0f, 0f, 0f, false, 0f, SwingStyle.Stab,
                default, false, null, 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, 0f), true);

            // SweepLeft is blow 0 with side +1, and SweepRight is blow 1 with side -1. The side
            // decides which leg leads and which way the waist and the free arm must turn.
            foreach (var (style, blow, side) in new[] { (SwingStyle.SweepLeft, 0, 1f), (SwingStyle.SweepRight, 1, -1f) })
            {
                var (waistFrom, _, waistTo) = Belnozo.Entities.SwingContact.KeyTimes(Belnozo.Entities.SwingSet.Sword1H, blow, Belnozo.Entities.BlowGroup.Waist, tuning);
                float strike = Belnozo.Entities.SwingContact.KeyTimes(Belnozo.Entities.SwingSet.Sword1H, blow, Belnozo.Entities.BlowGroup.Blade, tuning).Item2;
                float balance = Belnozo.Entities.SwingContact.KeyTimes(Belnozo.Entities.SwingSet.Sword1H, blow, Belnozo.Entities.BlowGroup.FreeArm, tuning).Item2;
                // Four poses: at the waist group's first key, at the middle keys of the blade and
                // free-arm groups, and at the waist group's last key.
                var windUp = PoseOf(style, waistFrom);
                var struck = PoseOf(style, strike);
                var balanced = PoseOf(style, balance);
                var unwound = PoseOf(style, waistTo);

                // The waist winds against the blade and unwinds with it.
                if (MathF.Sign(windUp.WaistTwist) != -MathF.Sign(side) || MathF.Sign(unwound.WaistTwist) != MathF.Sign(side))
                { Console.WriteLine($"    {style}: the waist turns {windUp.WaistTwist:F2} -> {unwound.WaistTwist:F2}, against the blade"); return false; }

                // The hips lead: the waist crosses centre before the blade does.
                float bladeCentred = 0f;
                float waistCentred = 0f;
                // Starting signs are read at progress 0.02. The 201-step scan records the first
                // progress where each sign flips, and the waist must flip strictly before the
                // blade.
                float bladeStart = Belnozo.Entities.SwingContact.Sample(Belnozo.Entities.SwingSet.Sword1H, blow, 0.02f, default, 0f, tuning, default).Yw;
                float waistStart = PoseOf(style, 0.02f).WaistTwist;
                for (int step = 0; step <= 200; step++)
                {
                    float p = step / 200f;
                    if (bladeCentred == 0f && MathF.Sign(bladeStart) != MathF.Sign(Belnozo.Entities.SwingContact.Sample(Belnozo.Entities.SwingSet.Sword1H, blow, p, default, 0f, tuning, default).Yw)) bladeCentred = p;
                    if (waistCentred == 0f && MathF.Sign(waistStart) != MathF.Sign(PoseOf(style, p).WaistTwist)) waistCentred = p;
                }
                if (waistCentred == 0f || bladeCentred == 0f || waistCentred >= bladeCentred)
                { Console.WriteLine($"    {style}: the waist crosses centre at {waistCentred:F2} and the blade at {bladeCentred:F2} - the hips are not leading"); return false; }

                // The weight goes forward and the knee takes it.
                float lead = side > 0f ? struck.LegLeft - guard.LegLeft : struck.LegRight - guard.LegRight;
                float trail = side > 0f ? struck.LegRight - guard.LegRight : struck.LegLeft - guard.LegLeft;
                if (lead <= 0.15f || trail >= 0f) { Console.WriteLine($"    {style}: no step ({lead:F2}, {trail:F2})"); return false; }

                // The free hand balances.
                if (balanced.ArmLeft >= -0.2f || MathF.Sign(balanced.ArmYawLeft) != -MathF.Sign(side)) { Console.WriteLine($"    {style}: the free arm does not balance"); return false; }

                // The knees giving is required of blow 0 only.
                if (blow == 0 && struck.Bob >= -0.01f) { Console.WriteLine($"    {style}: the knees do not give"); return false; }
            }

            // The Cross Cut leans into its blow, and the overhead folds into it.
            float lean = Belnozo.Entities.SwingContact.KeyTimes(Belnozo.Entities.SwingSet.Sword1H, 0, Belnozo.Entities.BlowGroup.Bend, tuning).Item2;
            if (PoseOf(SwingStyle.SweepLeft, lean).WaistBend < 0.1f)
            {
                Console.WriteLine($"    the Cross Cut does not lean into its blow ({PoseOf(SwingStyle.SweepLeft, lean).WaistBend:F2})");
                return false;
            }
            float chop = Belnozo.Entities.SwingContact.KeyTimes(Belnozo.Entities.SwingSet.Axe1H, 3, Belnozo.Entities.BlowGroup.Bend, tuning).Item2;
            var overhead = PoseOf(SwingStyle.Overhead, chop, 0f, Belnozo.Items.Archetype.Axe);
            if (overhead.WaistBend < 0.3f || overhead.Bob >= -0.01f)
            {
                Console.WriteLine($"    the overhead does not fold into the blow (bend {overhead.WaistBend:F2}, bob {overhead.Bob:F2})");
                return false;
            }

            // Every swing of every weapon, standing and running, stays inside
            // the limits and never moves the feet-pivoted trunk.
            foreach (var (held, slot) in new[]
            {
                (Belnozo.Items.Archetype.Sword, Belnozo.Items.SheathSlot.None),
                (Belnozo.Items.Archetype.Sword, Belnozo.Items.SheathSlot.Back),
                (Belnozo.Items.Archetype.Axe, Belnozo.Items.SheathSlot.None),
                (Belnozo.Items.Archetype.Axe, Belnozo.Items.SheathSlot.Back)
            })
            {
                // Covers 2 archetypes × 2 sheath slots × every SwingStyle × standing and walking ×
                // 21 progress steps. Trunk yaw and pitch must stay exactly 0, and waist, turn and
                // shift must stay within their tuned limits plus 0.0001.
                foreach (var swing in Enum.GetValues<SwingStyle>())
                {
                    foreach (float walking in new[] { 0f, 1f })
                    {
                        for (int step = 0; step <= 20; step++)
                        {
                            var pose = PoseOf(swing, step / 20f, walking, held, slot);
                            if (pose.TorsoYaw != 0f || pose.BodyPitch != 0f)
                            {
                                Console.WriteLine($"    {held} on {slot} {swing} at {step / 20f:F2} moves the feet-pivoted trunk ({pose.TorsoYaw:F2} / {pose.BodyPitch:F2})");
                                return false;
                            }
                            var cue = Belnozo.Entities.SwingContact.LegacyCue(held, slot, swing);
                            // The turn limit is waived for blows that the table marks as spinning,
                            // found through LegacyCue's set and blow.
                            bool spins = Belnozo.Entities.SwingContact.Table(cue.Set)[cue.Blow].Spins;
                            if (MathF.Abs(pose.WaistTwist) > tuning.WaistTwistLimit + 0.0001f ||
                                MathF.Abs(pose.WaistBend) > tuning.WaistBendLimit + 0.0001f ||
                                MathF.Abs(pose.WaistSide) > tuning.WaistSideLimit + 0.0001f ||
                                !spins && MathF.Abs(pose.Turn) > tuning.SwingTurnLimit + 0.0001f)
                            {
                                Console.WriteLine($"    {held} on {slot} {swing} at {step / 20f:F2}: waist {pose.WaistTwist:F2}/{pose.WaistBend:F2}/{pose.WaistSide:F2}, turn {pose.Turn:F2} - past a limit");
                                return false;
                            }
                            if (MathF.Abs(pose.Shift) > Belnozo.World.WorldScale.ToVoxels(tuning.SwingShiftLimitMetres) + 0.0001f)
                            {
                                Console.WriteLine($"    {held} on {slot} {swing} at {step / 20f:F2}: the body slides {pose.Shift:F2} voxels - past the shift limit");
                                return false;
                            }
                        }
                    }
                }
            }

            // A running swing plants its foot less than a standing one.
            float stance = Belnozo.Entities.SwingContact.KeyTimes(Belnozo.Entities.SwingSet.Sword1H, 0, Belnozo.Entities.BlowGroup.Stance, tuning).Item2;
            // Each plant is measured against its own baseline, with the running swing compared to
            // a walking guard, 0.1 after the stance group's middle key. The running plant must be
            // under 60% of the standing one.
            float standing = PoseOf(SwingStyle.SweepLeft, stance + 0.1f).LegLeft - guard.LegLeft;
            float running = PoseOf(SwingStyle.SweepLeft, stance + 0.1f, 1f).LegLeft
                - Belnozo.Rendering.CharacterRig.PoseFor(new Belnozo.Rendering.CharacterState(System.Numerics.Vector3.Zero, 0f, 0f, 0f, 1f, false, 0f, SwingStyle.Stab,
                    default, false, null, 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, 0f), true).LegLeft;
            if (running >= standing * 0.6f)
            {
                Console.WriteLine($"    a running swing plants like a standing one ({running:F2} vs {standing:F2})");
                return false;
            }
            return true;
        });

        failures += Check("the rig tumbles about the hips: a flipped head hangs below them, a rolled head goes to the side it says, and nothing moves with no flip", () =>
        {
            // Nothing turned is nothing done.
            if (Belnozo.Rendering.CharacterRig.Tumble(0f, 0f, 2f) != System.Numerics.Matrix4x4.Identity) return false;

            // The third Tumble argument is 2 in every call, the height of these hips, and the hips
            // must stay put under each flip and roll tried.
            var head = new System.Numerics.Vector3(0f, 4f, 0f);
            var hips = new System.Numerics.Vector3(0f, 2f, 0f);

            // Half a flip hangs the head below the hips.
            var half = System.Numerics.Vector3.Transform(head, Belnozo.Rendering.CharacterRig.Tumble(MathF.PI, 0f, 2f));
            // Half a flip turns a head 2 above the hips into one 2 below them: (0, 4, 0) goes to
            // (0, 0, 0).
            if (!Near(half.Y, 0f, 1e-3f) || !Near(half.X, 0f, 1e-3f)) { Console.WriteLine($"    half a flip put the head at {half}"); return false; }

            // A forward quarter flip puts the head ahead, at the height of the hips.
            var front = System.Numerics.Vector3.Transform(head, Belnozo.Rendering.CharacterRig.Tumble(MathF.PI * 0.5f, 0f, 2f));
            // A forward quarter flip swings the head out to about x=2 at the hips' height, and the
            // 1.8 bound leaves room for rounding. A right quarter roll must do the same toward +Z.
            if (front.X <= 1.8f || !Near(front.Y, 2f, 1e-3f)) { Console.WriteLine($"    a forward quarter flip put the head at {front}"); return false; }

            // A right quarter roll puts the head to the side, at the height of the hips.
            var rolled = System.Numerics.Vector3.Transform(head, Belnozo.Rendering.CharacterRig.Tumble(0f, MathF.PI * 0.5f, 2f));
            if (rolled.Z <= 1.8f || !Near(rolled.Y, 2f, 1e-3f)) { Console.WriteLine($"    a right quarter roll put the head at {rolled}"); return false; }

            // The hips are the axis: they hold still whatever the body does.
            foreach (var (flip, roll) in new[] { (1f, 0f), (0f, 1f), (2.5f, -0.7f) })
            {
                var held = System.Numerics.Vector3.Transform(hips, Belnozo.Rendering.CharacterRig.Tumble(flip, roll, 2f));
                if (System.Numerics.Vector3.Distance(held, hips) > 1e-3f) return false;
            }

            // And a full turn brings the head back where it started.
            var round = System.Numerics.Vector3.Transform(head, Belnozo.Rendering.CharacterRig.Tumble(MathF.PI * 2f, 0f, 2f));
            // A full 2π flip must bring the head back within 1e-3 of where it began.
            return System.Numerics.Vector3.Distance(round, head) < 1e-3f;
        });

        failures += Check("the four dodge clips each turn the body over exactly once, in the air, and land upright", () =>
        {
            var tuning = CombatTuning.Current;
            const float pi2 = MathF.PI * 2f;

            // When the hop lands, as a fraction of the dodge.
            float hop = 2f * tuning.DodgeHopMetresPerSecond / 30f / 0.58f;

            // hop is twice the tuned hop speed divided by 30 and by the 0.58 s clip length, giving
            // a fraction of the clip at which the check treats the hop as landed. Each turn must
            // be complete by that point.
            foreach (var (id, channel, side) in new[]
            {
                ("dodge-back", Belnozo.Animation.Channel.Flip, -1f),
                ("dodge-front", Belnozo.Animation.Channel.Flip, 1f),
                ("dodge-left", Belnozo.Animation.Channel.Roll, -1f),
                ("dodge-right", Belnozo.Animation.Channel.Roll, 1f)
            })
            {
                var clip = Belnozo.Animation.AnimationLibrary.TryGet(id);
                if (clip == null) { Console.WriteLine($"    no {id} clip"); return false; }
                // Every dodge clip must Replace the body rather than hold its last pose, and must
                // run 0.58 s within 0.01.
                if (clip.Blend != Belnozo.Animation.BlendMode.Replace || clip.Hold) return false;
                if (!Near(clip.Duration, 0.58f, 0.01f)) { Console.WriteLine($"    {id} runs {clip.Duration:F2}s, not the dodge's {0.58f:F2}s"); return false; }
                if (!clip.Tracks.TryGetValue(channel, out var spin)) { Console.WriteLine($"    {id} has no {channel} track"); return false; }

                // The turn is that channel alone.
                var other = channel == Belnozo.Animation.Channel.Flip
                    ? Belnozo.Animation.Channel.Roll : Belnozo.Animation.Channel.Flip;
                // A flip clip must carry no Roll track, and a roll clip no Flip track.
                if (clip.Tracks.ContainsKey(other)) { Console.WriteLine($"    {id} both flips and rolls"); return false; }

                // The keys describe exactly one full turn, in the clip's own direction.
                if (!Near(spin[0].V, 0f, 0.0001f) || !Near(spin[spin.Length - 1].V, side * pi2, 0.02f))
                {
                    Console.WriteLine($"    {id} turns {spin[0].V:F2} -> {spin[spin.Length - 1].V:F2}, not one full turn of {side * pi2:F2}");
                    return false;
                }

                // And never turns back on itself.
                float widest = 0f;
                // Samples are multiplied by side, so a negative turn reads as growing. Across 40
                // samples, none may fall below the previous by more than 0.0001.
                for (int step = 1; step <= 40; step++)
                {
                    float now = Belnozo.Animation.ClipSampler.Sample(clip, step / 40f)[channel] * side;
                    if (now < widest - 0.0001f) { Console.WriteLine($"    {id} turns back on itself at {step / 40f:F2}"); return false; }
                    widest = now;
                }

                // The whole turn is round by when the hop lands, and has barely started at first.
                float whenLands = Belnozo.Animation.ClipSampler.Sample(clip, hop)[channel] * side;
                // At the hop's landing fraction the turn must be within 0.05 of 2π. At progress
                // 0.04 it must still be within 0.05 of zero.
                if (whenLands < pi2 - 0.05f) { Console.WriteLine($"    {id} is only {whenLands:F2} of {pi2:F2} round when the hop lands at t={hop:F2}"); return false; }
                if (MathF.Abs(Belnozo.Animation.ClipSampler.Sample(clip, 0.04f)[channel]) > 0.05f) return false;

                // The legs tuck in the air and the knees give in the landing.
                bool tucked = false, gave = false;
                // Before the hop lands, either leg must reach 0.6 at some sample. After it, a
                // written Bob must dip to -0.08 or lower.
                for (int step = 0; step <= 40; step++)
                {
                    float p = step / 40f;
                    var v = Belnozo.Animation.ClipSampler.Sample(clip, p);
                    if (p < hop && MathF.Max(v[Belnozo.Animation.Channel.LegLeft], v[Belnozo.Animation.Channel.LegRight]) >= 0.6f) tucked = true;
                    if (p > hop && v.Written(Belnozo.Animation.Channel.Bob) && v[Belnozo.Animation.Channel.Bob] <= -0.08f) gave = true;
                }
                if (!tucked) { Console.WriteLine($"    {id} never tucks its legs in the air"); return false; }
                if (!gave) { Console.WriteLine($"    {id} lands without giving at the knees"); return false; }

                // The overlay hands over the clip's angle, modulo a whole turn.
                var presence = Belnozo.Animation.ClipSampler.Sample(clip, 0.5f);
                var overlay = new Belnozo.Animation.AnimationOverlay(presence, 1f, clip.Blend, true, 0f);
                float reading = channel == Belnozo.Animation.Channel.Flip ? overlay.FlipRadians : overlay.RollRadians;
                // IEEERemainder by 2π subtracts the nearest whole number of turns. An overlay that
                // reports the angle wrapped therefore still matches: 5.0 reported as about -1.28
                // would pass.
                if (MathF.Abs(MathF.IEEERemainder(reading - presence[channel], pi2)) > 1e-3f)
                { Console.WriteLine($"    {id} at half way reports {reading:F2} for a clip value of {presence[channel]:F2}"); return false; }
            }
            Console.WriteLine($"    hop {tuning.DodgeHopMetresPerSecond:F1} m/s lands at t={hop:F2}; all four clips are round by then");
            return true;
        });

        failures += Check("a flip fades out upright: a whole turn weighs nothing, and half a fade of one is not half a turn", () =>
        {
            // A whole turn either way is the identity, whatever the weight.
            var spent = new Belnozo.Animation.AnimationOverlay(
                new Belnozo.Animation.ChannelValues { [Belnozo.Animation.Channel.Flip] = MathF.PI * 2f,
                                                         [Belnozo.Animation.Channel.Roll] = -MathF.PI * 2f },
                0.5f, Belnozo.Animation.BlendMode.Replace, true, 0f);
            // At weight 0.5, a whole turn must read 0 rather than π, because π would leave the
            // body upside down. A whole turn has to count as no turn before the weight applies.
            if (!Near(spent.FlipRadians, 0f, 1e-4f) || !Near(spent.RollRadians, 0f, 1e-4f))
                { Console.WriteLine($"    half a fade of a whole turn is {spent.FlipRadians:F2} - the body flicks"); return false; }

            // A mid-turn at full weight reads as authored.
            var half = new Belnozo.Animation.AnimationOverlay(
                new Belnozo.Animation.ChannelValues { [Belnozo.Animation.Channel.Flip] = 4.1f },
                1f, Belnozo.Animation.BlendMode.Replace, true, 0f);
            if (MathF.Abs(MathF.IEEERemainder(half.FlipRadians - 4.1f, MathF.PI * 2f)) > 1e-4f)
                { Console.WriteLine($"    a mid-turn of 4.1 came out as {half.FlipRadians:F2}"); return false; }
            var mid = new Belnozo.Animation.AnimationOverlay(
                new Belnozo.Animation.ChannelValues { [Belnozo.Animation.Channel.Flip] = 1f },
                0.5f, Belnozo.Animation.BlendMode.Replace, true, 0f);
            // Below a whole turn the weight scales the angle plainly: 1 radian at weight 0.5 reads
            // 0.5.
            return Near(mid.FlipRadians, 0.5f, 1e-4f);
        });

        failures += Check("a dodge is a burst the steering does not fight: it costs breath, hops, cannot be hurt at first, cannot start in the air, and reads its flip off the keys", () =>
        {
            // The flip, from the keys the player is holding: none or back is
            // the back flip, forward a front flip, sideways a roll.
            if (Player.DodgeStyleFor(System.Numerics.Vector3.Zero, 0f) != DodgeStyle.Back) return false;
            // DodgeStyleFor takes the held direction and the facing. No input or -X gives Back, +X
            // Front, +Z Right and -Z Left. The diagonal (1, 0, 1) resolves to Front, and +Z at a
            // facing of π/2 is also Front, so the input is read relative to the facing.
            if (Player.DodgeStyleFor(new System.Numerics.Vector3(1f, 0f, 0f), 0f) != DodgeStyle.Front) return false;
            if (Player.DodgeStyleFor(new System.Numerics.Vector3(-1f, 0f, 0f), 0f) != DodgeStyle.Back) return false;
            if (Player.DodgeStyleFor(new System.Numerics.Vector3(0f, 0f, 1f), 0f) != DodgeStyle.Right) return false;
            if (Player.DodgeStyleFor(new System.Numerics.Vector3(0f, 0f, -1f), 0f) != DodgeStyle.Left) return false;
            if (Player.DodgeStyleFor(new System.Numerics.Vector3(1f, 0f, 1f), 0f) != DodgeStyle.Front) return false;
            if (Player.DodgeStyleFor(new System.Numerics.Vector3(0f, 0f, 1f), MathF.PI * 0.5f) != DodgeStyle.Front) return false;

            var tuning = CombatTuning.Current;
            var world = new Floor();
            var player = new Player();
            // A Floor source, stone below y=64. The player is respawned at y=64 and settled by 25
            // updates of 0.02 s, and heights below are measured from 64.
            player.Respawn(new System.Numerics.Vector3(8f, 64f, 8f));
            for (int settle = 0; settle < 25; settle++)
                player.Update(world, 0.02f, System.Numerics.Vector3.Zero, false, false, false, 0f);
            if (!player.OnGround) { Console.WriteLine("    the player never settled on the floor"); return false; }

            // Standing still: the back flip, back and up, for its stamina.
            float heldBreath = player.Stamina;
            var firstPosition = player.Position;
            if (!player.TryDodge(System.Numerics.Vector3.Zero, 0f))
                { Console.WriteLine("    a dodge on the ground was refused"); return false; }
            if (player.DodgeStyle != DodgeStyle.Back || !player.Animation.Is("dodge-back")) return false;
            // The standing dodge's burst must point toward -X and upward, and must cost exactly
            // DodgeStaminaCost within 0.01.
            if (player.Velocity.X >= 0f || player.Velocity.Y <= 0f)
                { Console.WriteLine($"    the burst went {player.Velocity}, not back and up"); return false; }
            if (!Near(heldBreath - player.Stamina, tuning.DodgeStaminaCost, 0.01f)) return false;

            // A second one does not start mid burst.
            if (player.TryDodge(System.Numerics.Vector3.Zero, 0f)) return false;

            // The 10 damage right after the start must be ignored during the burst's opening
            // grace, and a back flip must leave Facing at 0.
            float healthBefore = player.Health;
            player.ApplyDamage(10f, System.Numerics.Vector3.Zero);
            if (player.Health < healthBefore) { Console.WriteLine("    hurt inside the dodge's grace"); return false; }
            if (!Near(player.Facing, 0f, 1e-3f)) { Console.WriteLine($"    a back flip turned the body to {player.Facing:F2}"); return false; }

            // The burst carries the body, hops it, and hands it back at speed.
            float peakHeight = 0f, peakSpeed = 0f;
            // Forty updates of 0.02 s. peakHeight keeps the highest point above 64, and peakSpeed
            // is read on the step where Dodging turns false, which is the speed the dodge hands
            // back.
            for (int step = 0; step < 40; step++)
            {
                bool watch = player.Dodging;
                player.Update(world, 0.02f, System.Numerics.Vector3.Zero, false, false, false, 0f);
                peakHeight = MathF.Max(peakHeight, player.Position.Y - 64f);
                if (watch && !player.Dodging) peakSpeed = MathF.Abs(player.Velocity.X);
            }
            // Distance and height are halved to metres before the 7 to 12 m and 0.4 m bounds, and
            // the speed message halves the same way. The handed-back speed must be at least 80% of
            // the tuned dodge speed in voxels.
            float carried = (firstPosition.X - player.Position.X) * 0.5f;
            float hopped = peakHeight * 0.5f;
            if (carried < 7f || carried > 12f) { Console.WriteLine($"    the burst carried {carried:F2} m; a dodge is seven to twelve"); return false; }
            if (peakSpeed < Belnozo.World.WorldScale.ToVoxels(tuning.DodgeSpeedMetresPerSecond) * 0.8f)
                { Console.WriteLine($"    the dodge handed back {peakSpeed / 2f:F1} m/s of {tuning.DodgeSpeedMetresPerSecond} - it staggered"); return false; }
            if (hopped < 0.4f) { Console.WriteLine($"    the hop rose {hopped:F2} m - never left the ground"); return false; }
            if (player.Dodging) return false;

            // After the dodge the body can be hurt again.
            healthBefore = player.Health;
            player.ApplyDamage(10f, System.Numerics.Vector3.Zero);
            if (player.Health >= healthBefore) { Console.WriteLine("    still cannot be hurt after the dodge"); return false; }

            // Wait out the cooldown, then flip forward along the diagonal
            // held; the camera takes the facing back afterwards.
            for (int step = 0; step < 40; step++)
                player.Update(world, 0.02f, System.Numerics.Vector3.Zero, false, false, false, 0f);
            // After 40 more steps the cooldown is taken as spent. A diagonal +X, +Z dodge must be
            // a Front flip facing π/4, and 60 steps later Facing must be back within 0.05 of 0.
            if (!player.TryDodge(new System.Numerics.Vector3(1f, 0f, 1f), 0f))
                { Console.WriteLine("    a second dodge after the cooldown was refused"); return false; }
            if (player.DodgeStyle != DodgeStyle.Front || !Near(player.Facing, MathF.PI * 0.25f, 1e-3f))
                { Console.WriteLine($"    a diagonal front flip faces {player.Facing:F2}, not the diagonal {MathF.PI * 0.25f:F2}"); return false; }
            for (int step = 0; step < 60; step++)
                player.Update(world, 0.02f, System.Numerics.Vector3.Zero, false, false, false, 0f);
            if (!Near(player.Facing, 0f, 5e-2f))
                { Console.WriteLine($"    the camera did not take the facing back ({player.Facing:F2})"); return false; }

            // A side flip turns the body to neither side.
            if (!player.TryDodge(new System.Numerics.Vector3(0f, 0f, -1f), 0f)) return false;
            // A -Z side dodge is Left and must leave Facing at 0.
            if (player.DodgeStyle != DodgeStyle.Left || !Near(player.Facing, 0f, 1e-3f))
                { Console.WriteLine($"    a side flip turned the body to {player.Facing:F2}"); return false; }
            for (int step = 0; step < 60; step++)
                player.Update(world, 0.02f, System.Numerics.Vector3.Zero, false, false, false, 0f);

            // And in the air no dodge starts.
            player.Update(world, 0.02f, System.Numerics.Vector3.Zero, true, false, false, 0f);
            // The update just above passes true in the fourth slot to jump, and this one lets the
            // body rise. Once off the ground, TryDodge must refuse.
            player.Update(world, 0.02f, System.Numerics.Vector3.Zero, false, false, false, 0f);
            if (player.OnGround) { Console.WriteLine("    the jump never left the ground"); return false; }
            if (player.TryDodge(System.Numerics.Vector3.Zero, 0f))
                { Console.WriteLine("    a dodge started in the air"); return false; }

            Console.WriteLine($"    back dodge: carried {carried:F2} m, rose {hopped:F2} m, cost {tuning.DodgeStaminaCost} breath");
            return true;
        });

        // The summary prints after every scenario has run, so one failing scenario never hides the
        // results of later ones.
        string summary = failures == 0
            ? "All animation checks passed."
            : $"{failures} animation check(s) FAILED.";
        Console.WriteLine(summary);
        return failures;
    }

    /// <summary>
    /// The tolerance is inclusive: a difference exactly equal to it still counts as near.
    /// </summary>
    private static bool Near(float a, float b, float tolerance) => MathF.Abs(a - b) <= tolerance;

    /// <summary>
    /// Runs one scenario and turns any exception into a failure, printing its type and message. It
    /// then prints pass or FAIL before the name and returns 1 on failure, so Run's total counts
    /// failing scenarios. A scenario's own detail lines come out before this status line.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        try { ok = test(); }
        catch (Exception e) { Console.WriteLine($"    threw {e.GetType().Name}: {e.Message}"); ok = false; }
        Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// What a wolf's ground slam, tuned by a damage dial, takes off a player
    /// standing two metres away.
    /// </summary>
    internal static float GroundSlamDamage(float damageScale)
    {
        // A fresh world, a temp item folder and a manager with wild spawns off, so only the tuned
        // wolf acts. The groundslam clip starts directly, aimed at the foe 2 m away, followed by
        // 2.5 s of 60-per-second updates. The health lost is returned, and calls at scale 1 and 2
        // are compared.
        var world = new World.VoxelWorld(null!, seed: 4242);
        var items = new Items.ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_tuned_" + Guid.NewGuid()), true);
        var entities = new Entities.EntityManager(world, items, seed: 7)
        {
            SuppressWildSpawns = true
        };

        var mob = new Entities.Mob(Entities.MobKind.Wolf with
        {
            SpecialAttacks = [Items.MobSpecialAttack.GroundSlam],
            AbilityTuning = new Dictionary<string, Items.AbilityTuning>
            {
                ["GroundSlam"] = new Items.AbilityTuning { Damage = damageScale }
            }
        }, new System.Numerics.Vector3(0, 120, 0), 1, new Random(5));
        entities.AddMobForChecks(mob);

        var foe = new Player { Position = new System.Numerics.Vector3(World.WorldScale.ToVoxels(2), 120, 0) };
        float before = foe.Health;

        var animation = Animation.AnimationLibrary.TryGet("groundslam")!;
        mob.Animation.Start(animation, foe);
        for (float t = 0f; t < 2.5f; t += 1f / 60f)
            entities.Update(1f / 60f, foe);

        return before - foe.Health;
    }

    /// <summary>The first moment a clip fires a mechanic, in seconds; the whole
    /// clip's length if it fires none.</summary>
    internal static float CutWindup(Animation.AnimationClip clip)
    {
        // The earliest mechanic's progress times Duration. With no mechanic, progress 1 is used,
        // giving the clip's full length.
        float? frame = null;
        foreach (var ev in clip.Events)
        {
            if (ev.Kind == Animation.EventKind.Mechanic)
                frame = MathF.Min(frame ?? ev.T, ev.T);
        }
        return (frame ?? 1f) * clip.Duration;
    }

    /// <summary>The ground the crater reads: stone left of x=100, sand from
    /// there on, air above the floor at y=64.</summary>
    internal static World.BlockType Crater(int x, int y, int z)
    {
        // Rows above 64 or below 0 are air. Below that, the column decides: stone for x under 100,
        // sand from 100 on.
        if (y > 64 || y < 0) return World.BlockType.Air;
        return x < 100 ? World.BlockType.Stone : World.BlockType.Sand;
    }

    /// <summary>A stone floor at <c>y=64</c> that climbs one block for every
    /// two past x=10.</summary>
    internal static World.BlockType Slope(int x, int y, int z)
    {
        // Integer division makes the floor climb one block every two columns: x=12 tops out at 65
        // and x=14 at 66.
        if (y < 0) return World.BlockType.Air;
        int top = 64 + Math.Max(0, x - 10) / 2;
        return y > top ? World.BlockType.Air : World.BlockType.Stone;
    }

    /// <summary>A floor that ends at x=20: past that edge there is air, as
    /// over a cliff.</summary>
    internal static World.BlockType Ledge(int x, int y, int z)
        => y < 0 || y > 64 || x >= 20 ? World.BlockType.Air : World.BlockType.Stone;

    /// <summary>A pose for one moment of a swing - the body the swing puts it
    /// in, never one of the standing poses a state flag alone selects.</summary>
    internal static Rendering.CharacterRig.Pose PoseOf(SwingStyle style, float progress, float walking = 0f,
        Items.Archetype? held = null, Items.SheathSlot slot = Items.SheathSlot.None)
        => Rendering.CharacterRig.PoseFor(new Rendering.CharacterState(System.Numerics.Vector3.Zero, 0f, 0f, 0f,
            walking, true, progress, style, default, false, held, 0f, 0f, 0f, false, 0f, 0f,
            RidePose.None, 0f, 0f, default, 0f, 0f, slot), true);

    // A stone floor up to y=64 under the player, everywhere loaded.
    private sealed class Floor : World.IVoxelSource
    {
        /// <summary>
        /// Stone for every y below 64 and air from 64 up, so the top solid block is y=63 and a body
        /// rests at 64. IsLoaded answers true for every cell.
        /// </summary>
        public World.BlockType GetBlock(int wx, int wy, int wz) => wy >= 64 ? World.BlockType.Air : World.BlockType.Stone;
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }
}
