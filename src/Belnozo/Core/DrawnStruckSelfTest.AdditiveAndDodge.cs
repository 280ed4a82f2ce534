/*
 * Self-tests check that animation clips and frame timing leave the weapon behaving. They cover
 * four things: additive jump and land clips must not turn the weapon arms or blade off the blow
 * table, replace dodge clips must fade from a cut blow's pose instead of snapping, the solid
 * voxels of weapon heads must stay above the floor, and hits must land the same whether a blow
 * runs out in a hitch or the frame rate changes. Each test returns through Fail with a message or
 * prints a summary line and returns true. Its "FLOOR" checks fail when the fixture stops measuring
 * anything. SolidPointsOf and LowestSolid share a per-weapon point cache, and GameFrame drives a
 * Yard one frame at a time for the hit tests.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class DrawnStruckSelfTest
{
    /// <summary>
    /// Samples every blow at 41 evenly spaced points under each additive clip. At each sample it
    /// measures how far the drawn right arm, the blade and (for pairs) the left arm stray from what
    /// the blow table and the guard dictate. It also records how much the clips still move the body
    /// and the free arms, to prove they are active.
    /// </summary>
    private static bool AdditiveClipLeavesTheWeaponArm()
    {
        // Counters and running maxima, each worst value kept with a label of where it occurred;
        // bodyPitch, freeArm and freeLeft are floors that show the clip really reached the body.
        int frames = 0;
        int pairFrames = 0;
        float worstArm = 0f;
        float worstBlade = 0f;
        float bodyPitch = 0f;
        float freeArm = 0f;
        float worstLeft = 0f;
        float freeLeft = 0f;
        string worstArmAt = "";
        string worstBladeAt = "";
        string worstLeftAt = "";

        // Two clips, each sampled once at the given time; the whole loop below is repeated for
        // both, hence the factor 2 in the count checks at the end.
        foreach (var (clipName, time) in new[] { ("jump", 0.35f), ("land", 0.3f) })
        {
            AnimationOverlay overlay = OverlayAt(clipName, time);
            // The test only means something if the clip layers on top of the pose at full weight;
            // a replacing or faded clip makes it measure nothing.
            if (overlay.Replaces || overlay.Weight < 0.99f)
                return Fail($"FLOOR: the {clipName} clip is not an additive clip at full weight here ({overlay.Weight:0.00})");

            // A state with no blow in progress, used only to see how far the clip alone swings a
            // free left arm.
            var still = new CharacterState(Vector3.Zero, Facing, 0f, 0.9f, 0.3f, false, 0f, default(SwingStyle), 0f, false,
                Archetype.Sword, 0f, 0f, 0f, false, 0f, 0f, default(RidePose), 0f, 0f, default(AnimationOverlay), 0f, 0f,
                SheathSlot.Back, false, 0f, 1f, false, 0f, default(Repose), 0f, default(SwingCue), false, default(SwimPose),
                false, 1f, false);
            CharacterState stillClipped = still;
            stillClipped.Anim = overlay;
            float clippedLeft = CharacterRig.PoseFor(stillClipped, true).ArmLeft;
            // freeLeft keeps the largest left-arm change the clip causes on the idle state across
            // both clips; it must reach 0.1 later.
            freeLeft = MathF.Max(freeLeft, MathF.Abs(clippedLeft - CharacterRig.PoseFor(still, true).ArmLeft));

            foreach (var (set, blow) in EveryBlow())
            {
                Kit kit = KitFor(set);
                // step runs 0 to 40 inclusive, so each blow gets 41 samples at t = 0, 0.025, ...,
                // 1, which is the 41 in the final counts.
                for (int step = 0; step <= 40; step++)
                {
                    float t = step / 40f;
                    string at = $"{Name(set, blow)} at {t:0.000} under the {clipName} clip";
                    CharacterState bare = StateOf(kit, set, blow, t, 0.3f, false, null);
                    // Dual sets draw two blades, so the flag is set to match the set before
                    // drawing.
                    bare.DualBlades = SwingSets.Dual(set);
                    // bare and clipped are drawn and posed side by side so their difference is
                    // what the clip adds.
                    CharacterState clipped = bare;
                    clipped.Anim = overlay;
                    CharacterRig.RigMatrices drawn = Draw(kit, clipped);
                    // The table's pose for this blow; without one there is nothing to compare the
                    // drawn arm against.
                    BlowPose? fighting = CharacterRig.FightingPose(in clipped, true);
                    if (!fighting.HasValue)
                        return Fail(at + ": no fighting pose");
                    BlowPose pose = fighting.Value;

                    // Expected arm direction from the table's angles A and Yw, turned by -Facing
                    // into the frame the rig draws in; armOff is the angle from the drawn right
                    // arm's axis to it.
                    Vector3 armWay = Vector3.TransformNormal(SwingContact.ArmDirection(pose.A, pose.Yw), Matrix4x4.CreateRotationY(-Facing));
                    float armOff = AngleBetween(AxisOf(drawn.ArmRight), armWay);
                    if (armOff > worstArm)
                    {
                        worstArm = armOff;
                        worstArmAt = at;
                    }

                    SwingCue cue = clipped.Cue;
                    // The blade is compared with the guarded pose's BladeWorld, since the guard
                    // adjusts the blow before it is drawn.
                    BlowPose guarded = Guarded(kit, drawn, in pose, in cue);
                    Matrix4x4 bladeWorld = SwingContact.BladeWorld(in guarded) * Matrix4x4.CreateRotationY(-Facing);
                    float bladeOff = Apart(RotationOf(drawn.Weapon.Value), bladeWorld);
                    if (bladeOff > worstBlade)
                    {
                        worstBlade = bladeOff;
                        worstBladeAt = at;
                    }

                    CharacterRig.Pose clippedPose = CharacterRig.PoseFor(clipped, true);
                    CharacterRig.Pose barePose = CharacterRig.PoseFor(bare, true);
                    // bodyPitch is the largest change the clip makes to the body's pitch, needed
                    // to exceed FlipSlackRadians.
                    bodyPitch = MathF.Max(bodyPitch, MathF.Abs(clippedPose.BodyPitch - barePose.BodyPitch));
                    // Off above zero marks a blow that also drives the left blade; then the left
                    // arm is held to OffA and OffYw, otherwise it is free and its clip-induced
                    // swing feeds freeArm.
                    if (pose.Off > 0f)
                    {
                        Vector3 leftWay = Vector3.TransformNormal(SwingContact.ArmDirection(pose.OffA, pose.OffYw), Matrix4x4.CreateRotationY(-Facing));
                        float leftOff = AngleBetween(AxisOf(drawn.ArmLeft), leftWay);
                        if (leftOff > worstLeft)
                        {
                            worstLeft = leftOff;
                            worstLeftAt = at;
                        }
                        // Counts left-arm checks so the end can confirm every dual blow was seen.
                        pairFrames++;
                    }
                    else
                    {
                        freeArm = MathF.Max(freeArm, MathF.Abs(clippedPose.ArmLeft - barePose.ArmLeft));
                    }
                    frames++;
                }
            }
        }

        // Printed before the checks so the numbers show up even when one of them fails.
        Console.WriteLine($"    {frames} frames under the jump and the landing clips: the arm at worst {worstArm:0.0000} rad off the table's direction ({worstArmAt}), the blade {worstBlade:0.00000} off the guarded BladeWorld ({worstBladeAt}); the clips still pitch the body by up to {bodyPitch:0.000} and swing the free arm by {freeArm:0.000}; {pairFrames} frames of a pair's blows: the LEFT arm at worst {worstLeft:0.0000} rad off the left blade's direction ({worstLeftAt}) under clips that swing a free left arm by {freeLeft:0.000}");
        // Tolerances: 0.01 rad for either arm, 0.001 for the blade rotation.
        if (worstArm > 0.01f)
            return Fail($"under an additive clip the drawn arm is {worstArm:0.0000} rad off the blow's own direction at {worstArmAt} - the clip turned the weapon arm off the table and the blade turns in the fist");
        if (worstBlade > 0.001f)
            return Fail($"under an additive clip the drawn blade's rotation is {worstBlade:0.00000} from BladeWorld at {worstBladeAt}");
        if (worstLeft > 0.01f)
            return Fail($"under an additive clip the pair's drawn LEFT arm is {worstLeft:0.0000} rad off the left blade's own direction at {worstLeftAt} - the clip turned the left weapon arm off the table (the clip swings a free left arm by {freeLeft:0.000}) and the left blade turns in the fist");
        // If the clips barely move the body or free arms, passing the checks above would prove
        // nothing.
        if (bodyPitch < FlipSlackRadians || freeArm < 0.1f || freeLeft < 0.1f)
            return Fail($"FLOOR: the clips no longer reach the body (pitch {bodyPitch:0.000}, free arm {freeArm:0.000}, the left arm {freeLeft:0.000}) - the fixture measures nothing");
        // Expected left-arm frames are 2 clips × the blows of DualDaggers and DualAxes × 41; with,
        // say, 4 blows each that is 2 × 8 × 41 = 656.
        if (pairFrames != 2 * (SwingContact.BlowCount(SwingSet.DualDaggers) + SwingContact.BlowCount(SwingSet.DualAxes)) * 41)
            return Fail($"FLOOR: {pairFrames} frames of a pair's blows were measured on the left arm - the dual sets' blows are not all here");
        // Returns false without a message when the total frame count is not 2 × BlowTotal × 41.
        return frames == 2 * BlowTotal * 41;
    }

    /// <summary>
    /// For each of four dodge clips, every blow and each cut point, records five frames in order.
    /// Indexes 0 to 2 are the blow shortly before and at the cut, index 3 is the dodge's first 60
    /// Hz frame, and index 4 is the clip's own pose at full weight. The test then requires frame 3
    /// to cover at most 0.75 of the way from the cut pose to the clip's pose, plus slack. It
    /// finishes by checking that a lead-out does not change the held blade at a replace clip's full
    /// weight.
    /// </summary>
    private static bool DodgeCutFadesFromTheCutPose()
    {
        // The lead time comes from the current tuning and is passed to every LeadCue below.
        float lead = CombatTuning.Current.DodgeCutLeadSeconds;
        int cuts = 0;
        float worstArmShare = 0f;
        float worstBladeShare = 0f;
        string worstArmAt = "";
        string worstBladeAt = "";

        foreach (string clipName in new[] { "dodge-back", "dodge-front", "dodge-left", "dodge-right" })
        {
            // Loads the whole animation folder the first time a clip is missing, then throws if it
            // is still absent.
            if (AnimationLibrary.TryGet(clipName) is null)
                AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"), null);
            AnimationClip clip = AnimationLibrary.TryGet(clipName) ?? throw new InvalidOperationException("no clip " + clipName);
            // The fade rule applies to clips that replace the pose, so an additive dodge clip is a
            // fixture failure.
            if (clip.Blend != BlendMode.Replace)
                return Fail("FLOOR: " + clipName + " is not a replace clip");

            foreach (var (set, blow) in EveryBlow())
            {
                // CutPoints yields three points per blow, plus one per pocket turn for spin blows,
                // which the final count expects.
                foreach (float cutAt in CutPoints(set, blow))
                {
                    Kit kit = KitFor(set);
                    string what = $"{Name(set, blow)} cut at {cutAt:0.00} by {clipName}";
                    var arms = new List<Vector3>();
                    var blades = new List<Matrix4x4>();
                    var twists = new List<float>();
                    var turns = new List<float>();

                    // Appends the right arm's axis, the weapon matrix, the waist twist and the
                    // folded turn; list indexes follow call order.
                    void Frame(CharacterState frameState)
                    {
                        CharacterRig.RigMatrices drawn = Draw(kit, frameState);
                        CharacterRig.Pose pose = CharacterRig.PoseFor(frameState, true);
                        arms.Add(AxisOf(drawn.ArmRight));
                        blades.Add(drawn.Weapon.Value);
                        twists.Add(pose.WaistTwist);
                        turns.Add(FoldTurn(pose.Turn));
                    }

                    // Samples at cutAt - 2/36, cutAt - 1/36 and cutAt, clamped at 0; for cutAt 0.5
                    // that is 0.444, 0.472 and 0.5, the last (index 2) being the cut pose.
                    foreach (float back in new[] { 2f, 1f, 0f })
                        Frame(StateOf(kit, set, blow, MathF.Max(0f, cutAt - back * (1f / 36f)), 0f, false, null));

                    // One 60 Hz tick into the clip gives the partial overlay weight the dodge has
                    // on its first frame.
                    var clock = new AnimationClock();
                    clock.Start(clip, null);
                    clock.Tick(Frame60, new List<AnimEvent>());
                    AnimationOverlay overlay = clock.Overlay;

                    // The dodging state is idle but carries a lead cue from the cut blow, so the
                    // rig can ease out of that blow under the clip.
                    CharacterState dodging = IdleOf(kit, set, LeadCue(set, blow, cutAt, Frame60, lead, 1f), 0f, 0f);
                    dodging.Anim = overlay;
                    Frame(dodging);

                    // The target pose: idle, no cue, and the same overlay forced to full weight.
                    CharacterState clipOwn = IdleOf(kit, set, default(SwingCue), 0f, 0f);
                    AnimationOverlay full = overlay with { Weight = 1f };
                    clipOwn.Anim = full;
                    Frame(clipOwn);

                    // Arm and blade slack is 0.5 for two-handed sets and 0.25 otherwise; twist and
                    // turn use FlipSlackRadians.
                    float slack = SwingSets.TwoHanded(set) ? 0.5f : 0.25f;
                    var parts = new[]
                    {
                        ("arm", AngleBetween(arms[3], arms[2]), AngleBetween(arms[4], arms[2]), slack),
                        ("blade", RotationAngle(blades[3], blades[2]), RotationAngle(blades[4], blades[2]), slack),
                        ("waist twist", MathF.Abs(twists[3] - twists[2]), MathF.Abs(twists[4] - twists[2]), FlipSlackRadians),
                        ("turn", MathF.Abs(turns[3] - turns[2]), MathF.Abs(turns[4] - turns[2]), FlipSlackRadians),
                    };
                    foreach (var (part, first, whole, partSlack) in parts)
                    {
                        // Example: the clip's pose 1.0 rad away with 0.25 slack allows the first
                        // frame up to 1.0 rad; 1.1 fails as a snap.
                        if (first > 0.75f * whole + partSlack)
                            return Fail($"{what}: on the dodge's first frame (the clip {overlay.Weight:0.00} in) the {part} has gone {first:0.000} from the cut pose, and the clip's own pose is {whole:0.000} from it - over 0.75 of the way (plus {partSlack:0.00}) in one frame: it snaps instead of fading from the cut pose");
                        // Share is zeroed when the whole distance is within the flip slack, and
                        // worst shares are reported only where arm or blade moves over 0.5 rad.
                        float share = whole < FlipSlackRadians ? 0f : first / whole;
                        if (part == "arm" && whole > 0.5f && share > worstArmShare)
                        {
                            worstArmShare = share;
                            worstArmAt = what;
                        }
                        if (part == "blade" && whole > 0.5f && share > worstBladeShare)
                        {
                            worstBladeShare = share;
                            worstBladeAt = what;
                        }
                    }
                    cuts++;
                }
            }
        }

        // Second check: under a full-weight replace overlay, the held item must sit the same with
        // a lead cue (blow 0 cut at 0.5) as with none.
        SwingSet sword = SwingSet.Sword1H;
        Kit swordKit = KitFor(sword);
        var replace = new AnimationOverlay(default(ChannelValues), 1f, BlendMode.Replace, true, 0f);
        CharacterState leading = IdleOf(swordKit, sword, LeadCue(sword, 0, 0.5f, 0.01f, lead, 1f), 0f, 0f);
        leading.Anim = replace;
        CharacterState carrying = IdleOf(swordKit, sword, default(SwingCue), 0f, 0f);
        carrying.Anim = replace;
        CharacterRig.Pose leadPose = CharacterRig.PoseFor(leading, true);
        CharacterRig.WeaponInHand inHand = swordKit.InHand;
        Matrix4x4 overLead = swordKit.Rig.HeldItemTransform(inHand.Frame, leading, leadPose, true, inHand.ItemScale, inHand.Style);
        // Both transforms use leadPose, so only the cue in the state differs between them.
        Matrix4x4 overCarry = swordKit.Rig.HeldItemTransform(inHand.Frame, carrying, leadPose, true, inHand.ItemScale, inHand.Style);
        float bladeApart = Apart(RotationOf(overLead), RotationOf(overCarry));
        if (bladeApart > 0.001f)
            return Fail($"at a replace clip's full weight the blade over a lead-out is {bladeApart:0.00000} from the carry chain on the drawn arm - it would snap when the lead-out ends");

        string pocketTurns = string.Join(", ", WideSweepSelfTest.PocketTurns.Select(turn => turn.ToString("0.00")));
        Console.WriteLine($"    {cuts} dodges cutting a blow (four clips, every blow, at W, I and 0.9 - and a spin also at the turns {pocketTurns}, chosen by turn): the dodge's first frame goes at most {worstArmShare:0.00} of the way from the cut pose to the clip's with the arm ({worstArmAt}) and {worstBladeShare:0.00} with the blade ({worstBladeAt}), where they are over 0.5 rad apart - never more than 0.75 plus a frame's slack");
        // Each of the 4 clips cuts every blow 3 times and each spin blow once more per pocket
        // turn.
        return cuts == 4 * (BlowTotal * 3 + SpinBlowCount * WideSweepSelfTest.PocketTurns.Length);
    }

    /// <summary>
    /// Unpacks a weapon's opaque vertices into model-space points and caches them per weapon id.
    /// Each packed value holds three 6-bit coordinates (x in bits 0–5, y in 6–11, z in 12–17, each
    /// 0–63); for 0x1041 that gives (1, 1, 1). The part offset is then added. The HashSet drops
    /// vertices shared by faces.
    /// </summary>
    private static Vector3[] SolidPointsOf(FloorWeapon weapon)
    {
        if (_solidPoints.TryGetValue(weapon.Id, out Vector3[] known))
            return known;

        VoxelModel.Baked mesh = HeadlessModels.Weapon(weapon.Item).Mesh;
        if (mesh == null)
            throw new InvalidOperationException(weapon.Id + ": no mesh");

        var points = new HashSet<Vector3>();
        foreach (var (part, offset) in mesh.Parts)
        {
            foreach (uint packed in part.OpaqueVertices)
                points.Add(new Vector3(packed & 63u, (packed >> 6) & 63u, (packed >> 12) & 63u) + offset);
        }
        return _solidPoints[weapon.Id] = points.ToArray();
    }

    /// <summary>
    /// Transforms every solid point by the drawn weapon matrix, takes the smallest Y, and returns
    /// the midpoint between that and the weapon origin's Y.
    /// </summary>
    private static float LowestSolid(FloorWeapon weapon, CharacterRig.RigMatrices matrices)
    {
        float lowest = float.MaxValue;
        Matrix4x4 blade = matrices.Weapon.Value;
        foreach (Vector3 point in SolidPointsOf(weapon))
            lowest = MathF.Min(lowest, Vector3.Transform(point, blade).Y);
        return (lowest + matrices.WeaponOrigin.Y) / 2f;
    }

    /// <summary>
    /// For every floor weapon, samples each blow at 121 points over every chain length, chained or
    /// from the carry, standing or walking. Each sample is drawn twice: with the guard switched off
    /// (tables alone) and under the current tuning. Every weapon is printed, but only reference
    /// weapons are judged. The first failure is kept and reported after all weapons print. A second
    /// pass then holds the reference weapons through the lead-outs of blows that ran out.
    /// </summary>
    private static bool WeaponHeadsStayOutOfTheFloor()
    {
        CombatConfig guardOff = GuardOff();
        CombatConfig current = CombatTuning.Current;
        string failure = "";

        foreach (FloorWeapon weapon in FloorWeapons())
        {
            bool reference = Array.IndexOf(ReferenceIds, weapon.Id) >= 0;
            var tablesByBlow = new Dictionary<int, (float Lowest, string Where)>();
            float lowestDrawn = float.MaxValue;
            string lowestDrawnAt = "";

            foreach (int chain in ChainLengthsOf(weapon.Set))
            {
                foreach (bool chained in new[] { false, true })
                {
                    foreach (float walking in new[] { 0f, 1f })
                    {
                        for (int step = 0; step < chain; step++)
                        {
                            int blow = SwingSets.BlowAt(weapon.Set, step, chain);
                            // The previous blow wraps around the chain: step 0 of a 3-chain takes
                            // step (0 + 3 - 1) % 3 = 2.
                            int? previous = chained ? SwingSets.BlowAt(weapon.Set, (step + chain - 1) % chain, chain) : (int?)null;
                            for (int sample = 0; sample <= 120; sample++)
                            {
                                float t = sample / 120f;
                                CharacterState state = BlowStateAt(weapon, blow, chain, previous, walking, t);
                                // Under swaps in the given tuning for the draw, so onTables is the
                                // pose with the guard off.
                                float onTables = LowestSolid(weapon, Under(guardOff, () => Draw(weapon.Kit, state)));
                                float drawn = LowestSolid(weapon, Under(current, () => Draw(weapon.Kit, state)));
                                string how = $"of {chain}, {(chained ? "chained" : "from the carry")}, walking {walking:0}, at {t:0.000}";
                                if (drawn < lowestDrawn)
                                {
                                    lowestDrawn = drawn;
                                    lowestDrawnAt = $"{Name(weapon.Set, blow)} {how}";
                                }
                                // Keeps the lowest tables-alone point per blow across all chain
                                // variants, with where it occurred.
                                if (!tablesByBlow.TryGetValue(blow, out var known) || onTables < known.Lowest)
                                    tablesByBlow[blow] = (onTables, how);
                            }
                        }
                    }
                }
            }

            var byBlow = tablesByBlow.OrderBy(entry => entry.Key);
            Console.WriteLine($"    {weapon.Id} ({weapon.Set}, {weapon.LengthMetres:0.00} m): lowest solid point as drawn {lowestDrawn:0.000} m ({lowestDrawnAt}); on the tables alone, by blow: "
                + string.Join("; ", byBlow.Select(entry => $"{SwingContact.BlowName(weapon.Set, entry.Key)} {entry.Value.Lowest:0.000} ({entry.Value.Where})")));

            // Only the first failure is recorded; later weapons still print their numbers.
            if (reference && failure.Length <= 0)
            {
                if (lowestDrawn < SolidDrawn)
                    failure = $"{weapon.Id}: as drawn the weapon's solid lowest point is {lowestDrawn:0.000} m in {lowestDrawnAt} - {-lowestDrawn:0.000} m into the ground, under the {SolidDrawn:0.00} m ruling 13 allows (the head near the ground, never in it)";
                foreach (var (blow, (lowest, where)) in byBlow)
                {
                    if (lowest < TablesAlone && failure.Length == 0)
                        failure = $"{weapon.Id}: with the guard removed the table alone puts the weapon's solid lowest point {lowest:0.000} m in {Name(weapon.Set, blow)} ({where}) - under the {TablesAlone:0.00} m the keys must keep it above";
                }
            }
        }

        if (failure.Length > 0)
            return Fail(failure);

        // Only the ran-out lead-outs are held to SolidDrawn; guard cuts and the smash are printed
        // only.
        foreach (FloorWeapon weapon in FloorWeapons().Where(w => Array.IndexOf(ReferenceIds, w.Id) >= 0))
        {
            List<FloorCase> leadOuts = LeadOutCases(weapon, current).ToList();
            var (ranOut, ranOutAt) = LowestSolidOver(weapon, leadOuts.Where(c => c.Label.StartsWith("ran out")), current);
            var (guardCut, guardCutAt) = LowestSolidOver(weapon, leadOuts.Where(c => c.Label.StartsWith("guard cut")), current);
            var (smash, smashAt) = LowestSolidOver(weapon, SmashCases(weapon, current), current);
            Console.WriteLine($"    {weapon.Id}: lowest solid point over the lead-outs of blows that ran out {ranOut:0.000} m ({ranOutAt}); printed, not held: over the guard cuts {guardCut:0.000} m ({guardCutAt}), over the smash {smash:0.000} m ({smashAt})");
            if (ranOut < SolidDrawn)
                return Fail($"{weapon.Id}: in {ranOutAt} the weapon's solid lowest point is {ranOut:0.000} m - into the ground");
        }

        Console.WriteLine($"    the five reference weapons' solid lowest points stay above {SolidDrawn:0.00} m as drawn and {TablesAlone:0.00} m on the tables alone in every blow of every chain length, chained and from the carry, standing and walking, and above {SolidDrawn:0.00} m through the lead-out of every blow that ran out");
        return true;
    }

    /// <summary>
    /// Lowest solid point over a set of cases with the label of the case that reached it; no cases
    /// gives float.MaxValue and an empty label.
    /// </summary>
    private static (float Lowest, string Label) LowestSolidOver(FloorWeapon weapon, IEnumerable<FloorCase> cases, CombatConfig tuning)
    {
        float lowest = float.MaxValue;
        string label = "";
        foreach (FloorCase floorCase in cases)
        {
            float solid = LowestSolid(weapon, Under(tuning, () => Draw(weapon.Kit, floorCase.State)));
            if (solid < lowest)
            {
                lowest = solid;
                label = floorCase.Label;
            }
        }
        return (lowest, label);
    }

    /// <summary>
    /// Runs the two hit-timing tests through Check and adds their results.
    /// </summary>
    private static int RunFixB()
    {
        return 0 + Check("D5 a blow that runs out between two looks is finished on the frame it ends: a one-frame hitch of 0.1 s over the end of a short blow's window still strikes the target only that stretch reaches - held into the next blow and let go - with the blow's own struck set; a blow the guard cut is never finished",
            RanOutBlowIsFinished) +
        Check("D5 the hit test does not depend on the frame rate: a held chain at 30 and 60 fps strikes exactly the targets of a ring it strikes at 240 fps, blow by blow, on six weapons (the cones tested over the stretch their gate is open)",
            HitTestIgnoresTheFrameRate);
    }

    /// <summary>
    /// Places a dummy the given metres from the yard centre at yaw, at the player's height; yaw 0
    /// lies along +X and yaw π/2 along -Z.
    /// </summary>
    private static Mob AddAtYaw(Yard yard, float yaw, float metres)
    {
        Vector3 centre = yard.Centre;
        float reach = WorldScale.ToVoxels(metres);
        return AddDummy(yard.Entities, new Vector3(centre.X + MathF.Cos(yaw) * reach, yard.Player.Position.Y, centre.Z - MathF.Sin(yaw) * reach));
    }

    /// <summary>
    /// One game frame: the player updates with no movement input, presses attack only when held,
    /// then the swing's hits are ticked against the entities.
    /// </summary>
    private static void GameFrame(Yard yard, float dt, bool held)
    {
        yard.Player.Update(Ground, dt, Vector3.Zero, false, false, false, 0f);
        if (held)
            yard.Player.TryAttack();
        yard.Entities.TickPlayerSwing(yard.Player, Ahead);
    }

    /// <summary>
    /// A blow that runs out between two looks is finished on the frame it ends. A reference swing at
    /// 60 Hz names the frame each target of a ring is struck on; the same swing is run again up to the
    /// first frame a hitch of 0.1 s runs it out, where some target is still to be struck, and that one
    /// frame is a hitch. The targets of the stretch the hitch skipped - those and only those - are
    /// struck on it, each once, whether the blow is held into the next or let go; a blow the guard cut
    /// there strikes nothing more.
    /// </summary>
    private static bool RanOutBlowIsFinished()
    {
        // The hitch is one frame this long; a blow whose last 0.1 s holds a strike is run out by
        // it.
        const float Hitch = 0.1f;
        int cases = 0;
        var seen = new List<string>();
        foreach ((string weapon, SwingSet set) in FourWeapons)
        {
            // The reference: the first blow at 60 Hz, each strike with the frame it fell on.
            List<(int Target, float Frame)> reference;
            var progress = new List<float>();
            float duration;
            using (var yard = new Yard(Reference(weapon)))
            {
                // A ring of targets 0.9 m out, placed the same way in every yard so runs can be
                // compared target by target.
                Mob[] ring = AddRing(yard, WorldScale.ToVoxels(0.9f));
                if (!yard.Player.TryAttack()) return Fail($"{weapon}: the swing was refused");
                duration = yard.Player.SwingDuration;
                var watch = new Watch(ring);
                // The 600-frame cap only bounds the loop should the swing never end.
                for (int frame = 0; frame < 600 && yard.Player.IsSwinging; frame++)
                {
                    // Progress is read before the frame runs, so progress[i] is where the blow
                    // stands as frame i begins.
                    progress.Add(yard.Player.SwingProgress);
                    GameFrame(yard, Frame60, false);
                    watch.Look(frame);
                }
                reference = watch.Strikes;
            }

            // The first frame a hitch runs the blow out from, and it must leave a target to strike.
            int hitchAt = progress.FindIndex(p => p >= 1f - Hitch / duration);
            // hitchAt is the first frame starting at or past 1 - Hitch / duration (0.8 for a 0.5 s
            // blow). Weapons with no such frame, or no strike on or after it, are skipped.
            if (hitchAt < 0 || !reference.Any(s => s.Frame >= hitchAt)) continue;
            // early holds targets struck before the hitch frame; late holds those struck from it
            // on that were not already struck.
            var early = reference.Where(s => s.Frame < hitchAt).Select(s => s.Target).ToHashSet();
            var late = reference.Where(s => s.Frame >= hitchAt).Select(s => s.Target).ToHashSet();
            late.ExceptWith(early);

            // Each way the blow can end over the hitch is run in a fresh yard.
            foreach (RunOutEnd end in Enum.GetValues<RunOutEnd>())
            {
                string what = $"{weapon} {Name(set, SwingSets.BlowAt(set, 0, ChainOf(set)))} ({end}), a hitch of {Hitch:0.0} s at {progress[hitchAt]:0.000} of the blow";
                using var yard = new Yard(Reference(weapon));
                Mob[] ring = AddRing(yard, WorldScale.ToVoxels(0.9f));
                if (!yard.Player.TryAttack()) return Fail($"{what}: the swing was refused");
                int id = yard.Player.SwingId;
                var watch = new Watch(ring);
                // Replays the reference exactly up to the hitch; differing early strikes would
                // mean the runs diverged.
                for (int frame = 0; frame < hitchAt; frame++)
                {
                    GameFrame(yard, Frame60, false);
                    watch.Look(frame);
                }
                var before = watch.Strikes.Select(s => s.Target).ToHashSet();
                if (!before.SetEquals(early))
                    return Fail($"{what}: before the hitch the blow struck {before.Count} targets, the reference {early.Count} - the two swings are not the same");

                // Raising the guard before the hitch is what makes this the guard-cut case.
                if (end == RunOutEnd.GuardCut) yard.Player.HoldBlock(true);
                // The hitch itself: one frame of 0.1 s, with attack pressed only when the blow is
                // held into the next.
                GameFrame(yard, Hitch, end == RunOutEnd.HeldIntoTheNext);
                if (end != RunOutEnd.GuardCut && yard.Player.RanOutSwingId != id)
                    return Fail($"FLOOR: {what}: the hitch did not run the blow out");
                if (end == RunOutEnd.HeldIntoTheNext && yard.Player.SwingId == id)
                    return Fail($"FLOOR: {what}: the held button started no next blow");
                int struckBefore = watch.Strikes.Count;
                // Strikes found now are credited to the hitch frame and compared with what the
                // skipped stretch reaches.
                watch.Look(hitchAt);
                var onHitch = watch.Strikes.Skip(struckBefore).Select(s => s.Target).ToList();

                // No target may be hit twice on the hitch or again after being struck before it.
                if (onHitch.Distinct().Count() != onHitch.Count || onHitch.Any(before.Contains))
                    return Fail($"{what}: the finish struck a target twice - it did not keep the blow's own struck set");
                if (end == RunOutEnd.GuardCut)
                {
                    if (onHitch.Count != 0)
                        return Fail($"{what}: a blow the guard cut was finished - {onHitch.Count} target(s) struck after the cut");
                }
                else if (!onHitch.ToHashSet().SetEquals(late))
                {
                    return Fail($"{what}: the frame the blow ran out struck {string.Join(", ", onHitch.OrderBy(t => t))}, " +
                        $"the stretch it skipped reaches {string.Join(", ", late.OrderBy(t => t))}");
                }
                cases++;
            }
            // Records the hitch point and how many targets remained for the summary.
            seen.Add($"{weapon} at {progress[hitchAt]:0.00} ({late.Count} left to strike)");
        }

        // Fails when no weapon leaves anything to strike in its last 0.1 s, since nothing would
        // have been tested.
        if (cases == 0) return Fail("FLOOR: no weapon's first blow leaves a target to strike in its last 0.1 s - nothing was finished");
        Console.WriteLine($"    {cases} hitches over the end of a blow ({string.Join("; ", seen)}): held into the next and let go, the stretch skipped is struck on the frame the blow ends, each target once; cut by the guard, nothing more");
        return true;
    }

    /// <summary>
    /// The hit test does not depend on the frame rate: a chain held through on each of six shipped
    /// weapons, against a ring of 24 in reach, strikes the same targets blow by blow at 30 and 60
    /// frames a second as at 240.
    /// </summary>
    private static bool HitTestIgnoresTheFrameRate()
    {
        int blows = 0;
        // Uses the first six reference weapons; 240 fps is the fine baseline each coarser rate
        // must match.
        foreach (string weapon in ReferenceIds.Take(6))
        {
            List<StruckBy> fine = HeldChain(weapon, 240);
            // A baseline that strikes nothing would make every comparison pass trivially.
            if (fine.Count == 0 || fine.All(b => b.Mobs.Count == 0))
                return Fail($"FLOOR: {weapon}: a held chain at 240 fps struck none of a ring of 24 in reach");
            foreach (int fps in new[] { 60, 30 })
            {
                List<StruckBy> coarse = HeldChain(weapon, fps);
                // Both rates must run the same number of blows before blows can be compared index
                // by index.
                if (coarse.Count != fine.Count)
                    return Fail($"{weapon}: the held chain is {coarse.Count} blows at {fps} fps and {fine.Count} at 240");
                for (int b = 0; b < fine.Count; b++)
                {
                    if (coarse[b].Set != fine[b].Set || coarse[b].Blow != fine[b].Blow)
                        return Fail($"{weapon}: blow {b + 1} of the chain is {Name(coarse[b].Set, coarse[b].Blow)} at {fps} fps and {Name(fine[b].Set, fine[b].Blow)} at 240");
                    if (!coarse[b].Mobs.SetEquals(fine[b].Mobs))
                        return Fail($"{weapon}: {Name(fine[b].Set, fine[b].Blow)} struck targets {string.Join(", ", coarse[b].Mobs)} at {fps} fps " +
                            $"and {string.Join(", ", fine[b].Mobs)} at 240 - the hit test depends on the frame rate");
                }
            }
            blows += fine.Count;
        }
        Console.WriteLine($"    six weapons, {blows} blows of held chains: at 30 and 60 fps each blow strikes exactly the targets of the ring it strikes at 240 fps");
        return true;

        // The chain held through at a frame rate, then let go and run out: each blow with the
        // targets of the ring it struck, a strike on the frame a blow ends counted to that blow.
        static List<StruckBy> HeldChain(string weapon, int fps)
        {
            // Strikes are detected by health drops, so each target's health is snapshotted first.
            using var yard = new Yard(Reference(weapon));
            Mob[] ring = AddRing(yard, WorldScale.ToVoxels(0.9f));
            float[] health = ring.Select(m => m.Health).ToArray();
            // The chain length for the main-hand weapon's set decides how many blows the button is
            // held for.
            int length = ChainOf(SwingSets.Of(yard.Player.Equipment.MainHand));
            var chain = new List<StruckBy>();
            var ids = new List<int>();
            float dt = 1f / fps;
            // Up to 20 seconds of frames at the given rate.
            for (int frame = 0; frame < fps * 20; frame++)
            {
                // Attack is held until as many distinct swings as the chain length have started,
                // then released.
                bool held = ids.Count < length;
                // The swing id as the frame begins, 0 when idle, to credit strikes on the frame a
                // blow ends.
                int swinging = yard.Player.IsSwinging ? yard.Player.SwingId : 0;
                GameFrame(yard, dt, held);
                // A new swing id opens a new entry with its set and blow.
                if (yard.Player.IsSwinging && !ids.Contains(yard.Player.SwingId))
                {
                    ids.Add(yard.Player.SwingId);
                    chain.Add(new StruckBy(yard.Player.SwingSet, yard.Player.SwingBlow, new SortedSet<int>()));
                }
                // What a frame strikes is the blow that was swinging as it began, if that one ended in it.
                int owner = swinging != 0 && swinging != (yard.Player.IsSwinging ? yard.Player.SwingId : 0) ? swinging
                    : yard.Player.IsSwinging ? yard.Player.SwingId : 0;
                // Any target whose health fell this frame goes to the owner's blow; an owner of 0
                // or an unseen id gives IndexOf -1 and is skipped.
                for (int i = 0; i < ring.Length; i++)
                {
                    if (ring[i].Health < health[i] && ids.IndexOf(owner) is int at and >= 0) chain[at].Mobs.Add(i);
                    health[i] = ring[i].Health;
                }
                // Stops once the button is released, no blow was swinging at the frame's start and
                // none is swinging now.
                if (!held && !yard.Player.IsSwinging && swinging == 0) break;
            }
            return chain;
        }
    }
}
