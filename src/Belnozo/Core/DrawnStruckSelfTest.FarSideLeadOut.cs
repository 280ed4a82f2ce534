/*
 * Self-tests that draw the character rig frame by frame and check that the weapon arm and blade
 * never pop across animation fades, cut blows, sheathe reaches and clip lead-outs. Each check
 * builds cues and character states, draws them with the shared rig helpers, and measures rotation
 * angles between consecutive or paired frames against fixed thresholds. Any violation returns
 * through Fail with a message; a passing check prints one summary line and may still fail on a
 * floor test showing the fixture reached the case it targets. RunFixA sums the Check results of
 * this group, and OverlayAt loads the animation library only when the requested clip is not
 * already there.
 */
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class DrawnStruckSelfTest
{
    // ---------------------------------------------------------------- fixtures

    /// <summary>A replace clip whose carry yaw swings a full turn each way, parsed through the shared loader.</summary>
    static AnimationClip FarSideSweep()
    {
        // Parse writes its messages into this list; they are joined into the exception text only
        // when Parse returns null.
        var errors = new List<string>();
        // armYaw runs from -6.2832 at t 0 to +6.2832 at t 0.5, then holds. Over the 0.5 s fade the
        // carry yaw therefore sweeps two full turns while the clip's weight rises.
        return AnimationLibrary.Parse("""
            {
              "id": "fix4r-farside",
              "duration": 1.0,
              "blend": "replace",
              "fade": 0.5,
              "tracks": {
                "armRight": [ { "t": 0, "v": 0.9 }, { "t": 1, "v": 0.9 } ],
                "armYaw":   [ { "t": 0, "v": -6.2832 }, { "t": 0.5, "v": 6.2832 }, { "t": 1, "v": 6.2832 } ]
              }
            }
            """, "fix4r-farside", null, errors)
            ?? throw new InvalidOperationException("the synthetic clip did not parse: " + string.Join("; ", errors));
    }

    // ----------------------------------- walk-out over the far side

    /// <summary>
    /// A run-in fade whose clip swings the carry's idea round to the other side
    /// (yaw ±2π over its span), sampled every 1/600 s through the clip's first 300
    /// samples for every set, standing and walking.  Mid-fade the blow's blade and
    /// the clip's carry must stand at least 3 rad apart, and no drawn blade step may
    /// exceed 1.5 × the larger of its neighbours + <see cref="FlipSlackRadians"/>.
    /// </summary>
    static bool CrossFadeThroughTheFarSide()
    {
        // One parsed clip serves every set and walk. Each sample starts its own clock on it, so no
        // clock state is carried between samples.
        AnimationClip far = FarSideSweep();

        // windows counts set/walk pairs that passed, biggest and where record the largest blade
        // step and its case, and blowMidFade the widest mid-fade gap.
        var windows = 0;
        var biggest = 0f;
        var blowMidFade = 0f;
        string where = "";
        foreach (SwingSet set in Sets)
        {
            foreach (float walk in (float[])[0f, 1f])
            {
                var kit = KitFor(set);
                var steps = new List<float>();
                Matrix4x4? previous = null;
                var reach = 0f;
                // k runs 0..300 inclusive at 1/600 s, so t covers 0..0.5 s, exactly the clip's
                // fade. That gives 301 samples and 300 steps.
                for (var k = 0; k <= 300; k++)
                {
                    float t = k / 600f;
                    // A new clock ticked once straight to t gives the overlay at that time without
                    // depending on earlier ticks.
                    var clock = new AnimationClock();
                    clock.Start(far, null);
                    clock.Tick(t, []);
                    var cue = new SwingCue(
                        false, set, 0, default, 0f,
                        new BlowEntry(EntryKind.Blow, set, 0, 1f, SheathSlot.None, 0f, 0f),
                        t, 5f, SmashPhase.None, 0f, 1f, false, 0f, 0);

                    // Three draws per sample: wUp is the blow's idle with the clip overlay at its
                    // fading weight, wAlone is the same pose with no overlay, and wClip is a
                    // cue-less idle under the overlay forced to weight 1. wUp is what is checked
                    // for steps; the other two are the two ends of the cross-fade.
                    Matrix4x4 wUp = Draw(kit, IdleOf(kit, set, cue, 0f, walk) with { Anim = clock.Overlay }).Weapon.Value;
                    Matrix4x4 wAlone = Draw(kit, IdleOf(kit, set, cue, 0f, walk)).Weapon.Value;
                    Matrix4x4 wClip = Draw(kit, IdleOf(kit, set, default, 0f, walk) with { Anim = clock.Overlay with { Weight = 1f } }).Weapon.Value;

                    float weight = clock.Overlay.Weight;
                    // The gap between the ends is only sampled while the weight is strictly
                    // between 0.2 and 0.8, the middle of the fade, where a flip would show.
                    if (weight is > 0.2f and < 0.8f)
                        reach = MathF.Max(reach, RotationAngle(wAlone, wClip));

                    // The first sample has no predecessor, so steps gets one entry fewer than
                    // there are samples.
                    if (previous is { } p)
                        steps.Add(RotationAngle(p, wUp));
                    previous = wUp;
                }

                string name = $"{Name(set, 0)} run out, walking {walk}";
                // Floor test: with the two ends under 3 rad apart, the cross-fade never crosses
                // the far side and the step check below would prove nothing.
                if (reach < 3f)
                    return Fail($"FLOOR: {name}: the lead-out's blade and the clip's carry never stand more than {reach:0.000} rad apart mid-fade - the case does not reach the far side");

                blowMidFade = MathF.Max(blowMidFade, reach);
                // steps has 300 entries here, so Max never throws and the pattern always matches.
                if (steps.Max() is float best && best > biggest)
                {
                    biggest = best;
                    where = name;
                }

                for (var i = 0; i < steps.Count; i++)
                {
                    // Missing neighbours count as 0, so the first and last steps are bounded by
                    // their one real neighbour. Example: neighbours 0.02 and 0.01 give a ceiling
                    // of 0.03 + FlipSlackRadians.
                    float neighbours = MathF.Max(i > 0 ? steps[i - 1] : 0f, i + 1 < steps.Count ? steps[i + 1] : 0f);
                    float ceiling = 1.5f * neighbours + FlipSlackRadians;
                    float actual = steps[i];
                    if (actual > ceiling)
                        return Fail($"{name}: the blade steps {actual:0.000} rad in 1/600 s (step {i}, the clip's weight {i / 600f / 0.5f:0.00} of its fade) against its neighbours' {neighbours:0.000} - the cross-fade flips at the far side");
                }
                // Any failing pair returns earlier, so a full run counts one window per set and
                // walk.
                windows++;
            }
        }

        Console.WriteLine($"    {windows} fades over a clip that swings the carry round twice: the two ends stand up to {blowMidFade:0.000} rad apart mid-fade; the blade's largest step is {biggest:0.000} rad in 1/600 s ({where}), never a jump against its neighbours");
        // Two walks per set, so a clean run ends with windows equal to twice the set count.
        return windows == Sets.Length * 2;
    }

    // -------------------------------------------------- Fix 4: cuts, reaches and additive clips

    static int RunFixA() =>
        0
        + Check("D2 a guard that cuts a CHAINED blow (or a draw-cut) anywhere in its windup leads out of the very pose the last swinging frame drew - the cut blow sampled from its own start, arm, blade, body and legs - and a smash's gather from that cut starts there too", ChainedCutLeadsOutOfTheDrawnPose)
        + Check("D2 an H pressed while a blow leads out reaches for the weapon's place with the blade in the reaching hand: no step of the arm or the blade is a pop at 60 fps, through the end of the lead-out under the reach, for every blow and the hip and the back", SheatheInALeadOutCarriesTheBlade)
        + Check("D1 under an additive clip (the jump, the landing) the blow owns the weapon arm: the drawn arm is the table's direction and the blade the floor-guarded BladeWorld, while the clip's pitch, bob and free arm still apply", AdditiveClipLeavesTheWeaponArm)
        + Check("D2 a dodge that cuts a blow fades its clip FROM the cut pose: the lead-out runs under the clip's fade (dodgeCutLeadSeconds), the blade cross-faded onto the clip's arm - its first frame goes at most 0.75 of the way from the cut pose to the clip's, arm, blade, waist and turn", DodgeCutFadesFromTheCutPose)
        + Check("D7 every SOLID point of the five reference weapons (every vertex of the model: an axe's head and a blade's edge, not only the spine's tip) stays above -0.05 m as drawn and -0.10 m on the tables alone, in every blow", WeaponHeadsStayOutOfTheFloor);

    /// <summary>A standing, fighting character swinging the given blow at the given progress.</summary>
    static CharacterState SwingingWith(Kit kit, SwingSet set, int blow, float progress, float walk, in SwingCue cue)
    {
        // Both-handed sets sheathe on the back, the rest on the hip. The same rule is repeated in
        // the checks below.
        SheathSlot sheath = SwingSets.BothHands(set) ? SheathSlot.Back : SheathSlot.Hip;
        // A fighting, standing state at the given walk and blow progress, with the contact class
        // taken from the set and blow. It uses a default overlay, so no clip disturbs the swing
        // pose.
        return new CharacterState(
            Vector3.Zero, Facing, 0f, 0.9f, walk, true, progress, SwingSets.ContactClass(set, blow), 0f, false,
            kit.Held, 0f, 0f, 0f, false, 0f, 0f, RidePose.None, 0f, 0f,
            default(AnimationOverlay), 0f, 0f, sheath, false, 0f, 1f, false, 0f,
            Repose.Standing, 0f, cue, false, default(SwimPose), false, 1f, false);
    }

    /// <summary>
    /// A guard that cuts a blow inside its windup - chained, pressed a little late or
    /// drawn from the slot - leads out of the pose the last swinging frame drew: the
    /// fighting pose, the drawn arm and blade and every body channel agree on both
    /// sides of the cut, and a smash's gather from the cut starts there too.
    /// </summary>
    static bool ChainedCutLeadsOutOfTheDrawnPose()
    {
        CombatConfig tuning = CombatTuning.Current;
        var cuts = 0;
        var gathers = 0;
        var armMost = 0f;
        var bladeMost = 0f;
        var poseMost = 0f;
        var carryMost = 0f;
        foreach (float walk in (float[])[0f, 0.6f])
        {
            foreach (SwingSet set in Sets)
            {
                Kit kit = KitFor(set);
                // The chain length comes from the current tuning, so the number of blows tested
                // follows the config.
                int length = SwingSets.ChainLength(set, tuning);
                SheathSlot slot = SwingSets.BothHands(set) ? SheathSlot.Back : SheathSlot.Hip;
                for (var index = 0; index < length; index++)
                {
                    int blow = SwingSets.BlowAt(set, index, length);
                    // The previous blow wraps round the chain. With length 3, index 0 takes index
                    // 2, so the first blow is chained from the last.
                    int before = SwingSets.BlowAt(set, (index + length - 1) % length, length);
                    float windFraction = SwingContact.WindFraction(set, blow);
                    var chained = new BlowEntry(EntryKind.Blow, set, before, 1f, SheathSlot.None, 0f, 0f);
                    // Three ways into the same blow: chained at full entry weight, chained at half
                    // weight, and drawn from the sheath slot.
                    foreach ((BlowEntry entry, float entryWeight, string how) in new (BlowEntry, float, string)[]
                             {
                                 (chained, 1f, "chained from the " + SwingContact.BlowName(set, before)),
                                 (chained, 0.5f, "pressed a little late (entry weight 0.5)"),
                                 (new BlowEntry(EntryKind.Slot, set, blow, 0f, slot, 0f, 0f), 1f, $"drawn from the {slot}"),
                             })
                    {
                        // Cuts step by 0.01 from 0.005 to 0.1 past the windup's end. With W 0.30
                        // that is about 40 cuts, 0.005 through 0.395, give or take float
                        // accumulation at the top.
                        for (float cut = 0.005f; cut <= windFraction + 0.1f; cut += 0.01f)
                        {
                            string name = $"{Name(set, blow)} {how}, cut at {cut:0.000} (W {windFraction:0.00}), walking {walk}";
                            var cutEntry = new BlowEntry(EntryKind.Blow, set, blow, cut, SheathSlot.None, 0f, 0f);

                            // The last swinging frame is the blow still running at progress cut.
                            // The lead cue that follows carries the cut as its own entry, with the
                            // tuned cut lead time.
                            var swinging = new SwingCue(true, set, blow, entry, entryWeight, default, 0f, 0f, SmashPhase.None, 0f, 1f, false, 0f, 0);
                            CharacterState last = SwingingWith(kit, set, blow, cut, walk, in swinging);
                            var leadCue = new SwingCue(false, set, blow, entry, entryWeight, cutEntry, 0f, tuning.SwingCutLeadSeconds, SmashPhase.None, 0f, 1f, false, 0f, 0);
                            CharacterState first = IdleOf(kit, set, leadCue, 1f, walk);

                            // Both sides must produce a fighting pose before they can be compared.
                            if (CharacterRig.FightingPose(in last, true) is not { } drawnPose
                                || CharacterRig.FightingPose(in first, true) is not { } leadPose)
                                return Fail(name + ": no fighting pose on one side of the cut");

                            (float apart, string part) = PoseApart(in drawnPose, in leadPose);
                            (float armOff, float bladeOff) = DrawnApart(Draw(kit, last), Draw(kit, first));

                            CharacterRig.Pose lastBody = CharacterRig.PoseFor(last, true);
                            CharacterRig.Pose firstBody = CharacterRig.PoseFor(first, true);
                            // Every body channel must match to 0.0001. Turn is passed through
                            // FoldTurn first so values that differ only by wrap-around compare
                            // equal.
                            foreach ((string what, float was, float now) in new (string, float, float)[]
                                     {
                                         ("waist twist", lastBody.WaistTwist, firstBody.WaistTwist),
                                         ("waist bend", lastBody.WaistBend, firstBody.WaistBend),
                                         ("turn", FoldTurn(lastBody.Turn), FoldTurn(firstBody.Turn)),
                                         ("shift", lastBody.Shift, firstBody.Shift),
                                         ("left leg", lastBody.LegLeft, firstBody.LegLeft),
                                         ("right leg", lastBody.LegRight, firstBody.LegRight),
                                         ("left arm", lastBody.ArmLeft, firstBody.ArmLeft),
                                         ("bob", lastBody.Bob, firstBody.Bob),
                                     })
                            {
                                if (MathF.Abs(was - now) > 0.0001f)
                                    return Fail($"{name}: the body's {what} is {was:0.0000} on the last swinging frame and {now:0.0000} on the lead-out's first - it pops on the cut");
                            }

                            poseMost = MathF.Max(poseMost, apart);
                            armMost = MathF.Max(armMost, armOff);
                            bladeMost = MathF.Max(bladeMost, bladeOff);
                            // The pose tolerance is 0.0001 and the drawn arm and blade tolerance
                            // is 0.001 rad, matching the two messages.
                            if (apart > 0.0001f)
                                return Fail($"{name}: the lead-out's first pose is not the pose the blow was drawn at ({part} is {apart:0.0000} off) - the cut blow was sampled from another start");
                            if (armOff > 0.001f || bladeOff > 0.001f)
                                return Fail($"{name}: the last swinging frame and the lead-out's first differ - arm {armOff:0.0000} rad, blade {bladeOff:0.0000}");

                            // the same cut sampled from the carry instead of the blow's own start
                            BlowPose rest = CharacterRig.RestPose(in first, true);
                            var body = new BodyContext(walk, false, false, null);
                            BlowPose carried = SwingContact.Sample(set, blow, cut, in rest, 0f, tuning, in body, 0);
                            carryMost = MathF.Max(carryMost, PoseApart(in drawnPose, in carried).Item1);
                            cuts++;

                            // Smash gathers are only tested standing, so gathers counts one per
                            // standing cut.
                            if (walk == 0f)
                            {
                                var smashing = new SwingCue(true, set, blow, entry, entryWeight, default, 0f, 0f, SmashPhase.None, 0f, 1f, true, 0f, 0);
                                CharacterState struck = SwingingWith(kit, set, blow, cut, 0f, in smashing);
                                CharacterState gather = IdleOf(kit, set,
                                    new SwingCue(false, set, blow, entry, entryWeight, cutEntry, 0f, 0f, SmashPhase.Gather, 0f, 1f, true, 0f, 0),
                                    0f, 0f);
                                (float armGap, float bladeGap) = DrawnApart(Draw(kit, struck), Draw(kit, gather));
                                if (armGap > 0.001f || bladeGap > 0.001f)
                                    return Fail($"{name}: a smash's gather from the cut does not start on the pose the blow was drawn at - arm {armGap:0.0000} rad, blade {bladeGap:0.0000}");
                                gathers++;
                            }
                        }
                    }
                }
            }
        }

        Console.WriteLine($"    {cuts} cuts inside a windup (chained, half chained and drawn from the slot; every blow of every set, standing and walking) and {gathers} gathers from them: the lead-out's first pose is the drawn one to {poseMost:0.00000}, the arm {armMost:0.0000} rad and the blade {bladeMost:0.0000} off; sampled from the carry instead the pose would be up to {carryMost:0.000} off");
        // The pose checks only mean something if sampling from the rest pose would have differed.
        // Under 0.3 the cuts never reached the windup's start, so the check fails as a floor.
        return carryMost > 0.3f || Fail($"FLOOR: the start never moved a windup by more than {carryMost:0.000} - the fixture does not reach the windup");
    }

    /// <summary>
    /// An H pressed while a blow leads out reaches for the weapon's place with the
    /// blade in hand: sampled at 60 fps from just before the lead-out through the
    /// reach's first half, no step of the arm or the blade is a pop, and the
    /// lead-out's last frame under the reach meets the carry's path after it.
    /// </summary>
    static bool SheatheInALeadOutCarriesTheBlade()
    {
        CombatConfig tuning = CombatTuning.Current;
        var runs = 0;
        var overlapping = 0;
        var biggest = 0f;
        string where = "";
        foreach (float walk in (float[])[0f, 0.6f])
        {
            foreach ((SwingSet set, int blow) in EveryBlow())
            {
                Kit kit = KitFor(set);
                // The lead-out length comes per set from the tuning, and the last press age sits
                // one Frame60 before its end.
                float lead = LeadSecondsOf(set, tuning);
                SheathSlot slot = SwingSets.BothHands(set) ? SheathSlot.Back : SheathSlot.Hip;
                foreach (float age in (float[])[0f, 0.05f, 0.1f, lead - Frame60])
                {
                    string name = $"{Name(set, blow)}, H at lead age {age:0.000} (lead {lead:0.00}), walking {walk}";
                    var arms = new List<Vector3>();
                    var blades = new List<Matrix4x4>();
                    var overlapped = false;
                    // k is 60 fps frames from the H press. reachAge / 0.45 reaches 0.5 at k 14, so
                    // the break ends each run there, after the reach's first half. Negative k with
                    // age 0 gives frames before the lead-out starts.
                    for (var k = -3; k < 200; k++)
                    {
                        float leadAge = age + k / 60f;
                        float reachAge = k / 60f;
                        // The reach follows a half sine over 0.45 s. It is 0 up to k 0 and peaks
                        // near 1 at the last sampled frame.
                        float reach = k > 0 ? MathF.Sin(MathF.PI * reachAge / 0.45f) : 0f;
                        if (k > 0 && reachAge / 0.45f >= 0.5f)
                            break;

                        // Before the lead-out the state is the blow itself near its end. For
                        // example, leadAge -0.05 gives progress 1 - 0.05/0.6 ≈ 0.917.
                        CharacterState state = leadAge < 0f
                            ? StateOf(kit, set, blow, 1f + leadAge / 0.6f, walk, false, null)
                            : IdleOf(kit, set, LeadCue(set, blow, 1f, leadAge, lead, 1f), 0f, walk) with { SheathReach = reach, Sheath = slot };
                        // A run counts as overlapping once a positive reach is drawn while the
                        // lead-out is still running.
                        if (reach > 0f && leadAge < lead)
                            overlapped = true;

                        CharacterRig.RigMatrices drawn = Draw(kit, state);
                        arms.Add(AxisOf(drawn.ArmRight));
                        blades.Add(drawn.Weapon.Value);
                    }

                    var armSteps = new List<float>();
                    var bladeSteps = new List<float>();
                    // The arm is compared by the angle between its axis vectors and the blade by
                    // the rotation between its matrices, one step per consecutive pair.
                    for (var i = 1; i < arms.Count; i++)
                    {
                        armSteps.Add(AngleBetween(arms[i], arms[i - 1]));
                        bladeSteps.Add(RotationAngle(blades[i], blades[i - 1]));
                    }

                    if (Jumpy(armSteps, name + ": the arm", 2) is { } armJump)
                        return Fail(armJump);
                    if (Jumpy(bladeSteps, name + ": the blade", 2) is { } bladeJump)
                        return Fail(bladeJump);

                    // The first two blade steps are left out of the reported maximum, and
                    // DefaultIfEmpty keeps Max from throwing on a short list.
                    float largest = bladeSteps.Skip(2).DefaultIfEmpty(0f).Max();
                    if (largest > biggest)
                    {
                        biggest = largest;
                        where = name;
                    }
                    if (overlapped)
                        overlapping++;
                    runs++;
                }
            }
        }

        // Second pass: for blow 0 of each set, the lead-out just before its end and at exactly its
        // end must draw the same arm and blade, within 0.002, under each of three reach depths.
        foreach (SwingSet set in Sets)
        {
            Kit kit = KitFor(set);
            SheathSlot slot = SwingSets.BothHands(set) ? SheathSlot.Back : SheathSlot.Hip;
            float lead = LeadSecondsOf(set, tuning);
            foreach (float reach in (float[])[0.3f, 0.7f, 0.99f])
            {
                CharacterRig.RigMatrices lastLead = Draw(kit, IdleOf(kit, set, LeadCue(set, 0, 1f, lead * 0.99999f, lead, 1f), 0f, 0f) with { SheathReach = reach, Sheath = slot });
                CharacterRig.RigMatrices carry = Draw(kit, IdleOf(kit, set, LeadCue(set, 0, 1f, lead, lead, 1f), 0f, 0f) with { SheathReach = reach, Sheath = slot });
                (float arm, float blade) = DrawnApart(lastLead, carry);
                if (arm > 0.002f || blade > 0.002f)
                    return Fail($"{set}, reach {reach}: the lead-out's last frame under the reach and the carry's path after it differ - arm {arm:0.0000} rad, blade {blade:0.0000}");
            }
        }

        Console.WriteLine($"    {runs} presses of H in a lead-out ({overlapping} with the reach and the lead-out overlapping): no step of the arm or the blade is a pop; the largest blade step {biggest:0.000} rad ({where})");
        // Each blow runs eight times (four ages, two walks). The floor asks that at least six per
        // blow overlapped the lead-out.
        if (overlapping < 6 * BlowTotal)
            return Fail($"FLOOR: only {overlapping} runs had the reach under a lead-out");
        return true;
    }

    /// <summary>The overlay a clip's clock stands at a given share of its duration.</summary>
    static AnimationOverlay OverlayAt(string id, float share)
    {
        // The library is loaded from the content root only when the clip is missing. The second
        // lookup then either finds it or throws.
        if (AnimationLibrary.TryGet(id) is null)
            AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"));
        AnimationClip clip = AnimationLibrary.TryGet(id)
            ?? throw new InvalidOperationException($"no clip {id} in content/animations");
        AnimationClock clock = new();
        clock.Start(clip, null);
        // A single tick to share × duration places the clock; share 0.5 of a 1.2 s clip ticks 0.6
        // s.
        clock.Tick(clip.Duration * share, []);
        return clock.Overlay;
    }
}
