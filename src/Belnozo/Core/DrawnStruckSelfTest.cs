using System;
using System.Collections.Generic;
using System.Numerics;
using System.Text.RegularExpressions;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class DrawnStruckSelfTest
{
    /// <summary>
    /// Every check of the suite: the loose ones in the order their pieces stand, then the three
    /// fixes' own sections. The result is the number that failed, as Program sums it.
    /// </summary>
    public static int Run() =>
        Check("a fighting pose must not be drawn over a channel animation that keys the limbs itself", FightingPoseLeavesWhatIsNotItsOwn)
        + Check("every smash pose the helper hands the game stands, and every cut strike's interrupted pose does - and the helper hands the game what the contact pass reports, exactly", SmashPosesAreSmashPose)
        + Check("the smash's shape, at the impact and in the held recovery: a blade points down and ahead of the feet, the axe's haft lies level or below, its far end ahead of the feet", SmashBladePointsDownAheadOfTheFeet)
        + Check("a smash cue's body is its blow's: its legs are the keys, the body drops by the blow's own measure, never the walk's stride", SmashLegsAndDrop)
        + Check("the smash's seams: the gather starts on the carry and on the blow it cut short, gather, dive and impact meet, a short dive lands without a jump, and the recovery ends on the carry or the guard", SmashJoinsWhatComesBeforeAndAfter)
        + Check("the smash carries the weapon's weight", SmashCarryWeight)
        + Check("the pose sheet's states render", SheetStatesRender)
        + Check("the hit test strikes what the table says", HitTestStrikesTheTable)
        + Check("a real held chain strikes once per blow", RealChainStrikesOncePerBlow)
        + Check("the old swing curves are gone", OldCurvesAreGone)
        + Check("the hit test samples what the rig draws", HitTestSamplesWhatTheRigDraws)
        + Check("the sample the hit test makes of the swing does not depend on the blow that played before it", SampleDoesNotDependOnTheStart)
        + Check("the blade surface draws where the hit test says: the origin is the drawn displacement", OriginIsTheDrawnDisplacement)
        + Check("the blows stay out of the floor", BlowsStayOutOfTheFloor)
        + Check("the tables alone stay out of the floor", TablesAloneStayOutOfTheFloor)
        + Check("D8 the blow's guard sees the weapon's silhouette", BlowGuardSeesTheSilhouette)
        + Check("D8 the guard's edge silhouette keeps the model's own lowest point at every attitude", EdgeCornersKeepTheLowestPoint)
        + Check("D8 no shipped melee weapon's solid goes into the floor beyond the allowance at any attitude the game draws it in", EveryShippedWeaponStaysOutOfTheFloor)
        + Check("D8 every shipped blade is a continuous motion across every blow of every wind-up length", ShippedBladesDoNotPop)
        + RunFixA()
        + RunFix4R()
        + RunFixB();

    /// <summary>One frame at 60 Hz.</summary>
    private const float Frame60 = 1f / 60f;

    // A weapon on the floor: which item it is. The rest of the record stands in its other part.
    private sealed partial record FloorWeapon
    {
        public string Id { get; init; }
        public ItemDefinition Item { get; init; }

        public FloorWeapon(string id, ItemDefinition item, Kit kit, SwingSet set, float lengthMetres)
        {
            Id = id;
            Item = item;
            Kit = kit;
            Set = set;
            LengthMetres = lengthMetres;
        }
    }

    private static string Name(SwingSet set, int blow) => $"{set}.{blow + 1} {SwingContact.BlowName(set, blow)}";

    /// <summary>The angle between two directions, in radians.</summary>
    private static float AngleBetween(Vector3 a, Vector3 b) =>
        MathF.Acos(Math.Clamp(Vector3.Dot(Vector3.Normalize(a), Vector3.Normalize(b)), -1f, 1f));

    /// <summary>The angle of the turn that takes one drawn attitude to the other, in radians.</summary>
    private static float RotationAngle(Matrix4x4 a, Matrix4x4 b)
    {
        // Decomposed, so a weapon drawn at its own scale turns by its rotation alone.
        Matrix4x4.Decompose(a, out _, out Quaternion qa, out _);
        Matrix4x4.Decompose(b, out _, out Quaternion qb, out _);
        return 2f * MathF.Acos(Math.Clamp(MathF.Abs(Quaternion.Dot(qa, qb)), 0f, 1f));
    }

    /// <summary>Every swing set, in the enum's order.</summary>
    private static readonly SwingSet[] Sets = Enum.GetValues<SwingSet>();

    /// <summary>Every blow of every set's table.</summary>
    private static IEnumerable<(SwingSet set, int blow)> EveryBlow()
    {
        foreach (SwingSet set in Sets)
            for (int blow = 0; blow < SwingContact.BlowCount(set); blow++)
                yield return (set, blow);
    }

    /// <summary>How many blows all the sets' tables hold together.</summary>
    private static int BlowTotal => EveryBlow().Count();

    /// <summary>How many of those blows are spins.</summary>
    private static int SpinBlowCount => EveryBlow().Count(b => SwingContact.Table(b.set)[b.blow].Spins);

    /// <summary>
    /// Where a blow is cut in the checks: at its wind-up key, its impact and 0.9 - and a spin also
    /// where its turn first reaches each of the pocket turns, so it is cut facing aside and away.
    /// </summary>
    private static IEnumerable<float> CutPoints(SwingSet set, int blow)
    {
        yield return SwingContact.WindFraction(set, blow);
        yield return SwingContact.ImpactFraction(set, blow);
        yield return 0.9f;
        if (!SwingContact.Table(set)[blow].Spins) yield break;

        CombatConfig tuning = CombatTuning.Current;
        const int Steps = 240;
        float start = SwingContact.Sample(set, blow, 0f, default, 0f, tuning).Turn;
        int next = 0;
        for (int i = 0; i <= Steps && next < WideSweepSelfTest.PocketTurns.Length; i++)
        {
            float p = i / (float)Steps;
            float share = MathF.Abs(SwingContact.Sample(set, blow, p, default, 0f, tuning).Turn - start) / MathF.Tau;
            for (; next < WideSweepSelfTest.PocketTurns.Length && share >= WideSweepSelfTest.PocketTurns[next]; next++)
                yield return p;
        }
    }

    /// <summary>One check: its line, pass or FAIL; a throw fails it. 0 or 1, so the sections sum.</summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            passed = test();
        }
        catch (Exception exception)
        {
            Console.WriteLine("    threw " + exception.GetType().Name + ": " + exception.Message);
            passed = false;
        }
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }

    /// <summary>Prints why a check failed and fails it, in one expression.</summary>
    private static bool Fail(string why)
    {
        Console.WriteLine("    " + why);
        return false;
    }

    // ---- A fighting cue gives over to what keys the limbs itself ------------

    /// <summary>
    /// A fighting pose must not be drawn over a channel animation that keys the limbs itself.
    /// </summary>
    private static bool FightingPoseLeavesWhatIsNotItsOwn()
    {
        Kit kit = KitFor(SwingSet.Sword1H);
        SwingSet set = SwingSet.Sword1H;
        CombatConfig cfg = CombatTuning.Current;
        (string label, SwingCue cue, float progress)[] cut =
        {
            ("a lead-out", LeadCue(set, 0, 1f, 0.02f, cfg.SwingLeadSecondsOneHand, 1f), 0f),
            ("a guard on its way up", RaiseCue(set, 0.4f), 1f),
            ("a smash", SmashCue(set, SmashPhase.Dive, 0.4f), 0f)
        };

        // Nothing in the way: every cue must draw a fighting pose, or the measurement below
        // has nothing to measure.
        foreach ((string label, SwingCue cue, float progress) in cut)
        {
            // Each cue is first drawn with no overlay, so a later null pose is known to come from
            // the overlay and not from the cue itself.
            CharacterState alone = IdleOf(kit, set, cue, progress, walkSpeedVoxels: 0f);
            if (CharacterRig.FightingPose(in alone, holdingItem: true) is null)
                return Fail(label + " has no fighting pose with nothing in the way - the fixture measures nothing");
        }

        // A channel animation keys the limbs itself.
        AnimationOverlay replace = new(default(ChannelValues), 1f, BlendMode.Replace, true, 0f);
        (string label, Func<CharacterState, CharacterState> over)[] overs =
        {
            ("a replace clip", s => s with { Anim = replace }),
            ("an aim", s => s with { IsAiming = true, AimBlend = 1f }),
            ("a throw", s => s with { ThrowProgress = 0.5f }),
            ("a reload", s => s with { ReloadProgress = 0.5f }),
            ("a mouthful", s => s with { EatProgress = 0.5f }),
            ("a weapon put away", s => s with { SheathReach = 1f }),
            ("a bow in the hand", s => s with { Held = Archetype.Bow }),
            ("a musket in the hand", s => s with { Held = Archetype.Musket })
        };

        foreach ((string setLabel, SwingCue cue, float progress) in cut)
            foreach ((string overLabel, Func<CharacterState, CharacterState> over) in overs)
            {
                CharacterState composed = over(IdleOf(kit, set, cue, progress, 0f));

                // A lead-out stays drawn under a replace clip: otherwise the clip would fade
                // the limbs from the carry and the cut pose would snap at its end.
                if (setLabel == "a lead-out" && overLabel == "a replace clip")
                {
                    // The lead-out is the one exception checked here: it must still be drawn, and
                    // the loop moves on without comparing poses.
                    if (CharacterRig.FightingPose(in composed, holdingItem: true) is null)
                        return Fail("a lead-out is not drawn under a replace clip - the clip would fade from the carry and the cut pose snap");
                    continue;
                }

                // Any fighting pose at all over these channels fails: the channel keys the limbs,
                // so a cue drawn on top would fight it.
                if (CharacterRig.FightingPose(in composed, holdingItem: true) is { } stolen)
                    return Fail(setLabel + " is drawn over " + overLabel);

                // Giving over means the cut pose is gone: with the cue stripped the composition
                // is the same mix this cue is drawn over.
                CharacterState inPlace = over(IdleOf(kit, set, default, progress, 0f));
                // Both compositions run through the full mix; if the cue still left a trace, the
                // arm, yaw, leg or bob would differ by more than 1e-5.
                CharacterRig.Pose was = CharacterRig.PoseFor(composed, holdingItem: true);
                CharacterRig.Pose now = CharacterRig.PoseFor(inPlace, holdingItem: true);
                if (MathF.Abs(was.ArmRight - now.ArmRight) > 1e-5f || MathF.Abs(was.ArmYaw - now.ArmYaw) > 1e-5f
                    || MathF.Abs(was.LegLeft - now.LegLeft) > 1e-5f || MathF.Abs(was.Bob - now.Bob) > 1e-5f)
                    return Fail(setLabel + " changes the pose drawn over " + overLabel);
            }

        return true;
    }

    // ---- Smash poses, and the strikes that are not them ---------------------

    /// <summary>
    /// Every smash pose the helper hands the game stands, and every cut strike's interrupted
    /// pose does - and the helper hands the game what the contact pass reports, exactly.
    /// </summary>
    private static bool SmashPosesAreSmashPose()
    {
        CombatConfig cfg = CombatTuning.Current;
        int checks = 0;
        foreach (SwingSet set in Sets)
            foreach (bool active in new[] { false, true })
            {
                Kit kit = KitFor(set);

                // The uninterrupted carry, and a carry the swing has bent the arms out of.
                CharacterState carry = IdleOf(kit, set, default, progress: 0f, walkSpeedVoxels: 0f);
                BlowPose fromCarry = CharacterRig.RestPose(in carry, true);
                BodyContext onGround = new(0f, true, false, default);
                const int Dominant = 0;
                BlowEntry full = new(EntryKind.Blow, set, Dominant,
                    SwingContact.ImpactFraction(set, Dominant), SheathSlot.None, 0f, 0f);
                // The cut is sampled at its own impact fraction, so the gather that starts from it
                // begins from an arm the swing has bent out of the carry.
                BlowPose fromCut = SwingContact.Sample(set, Dominant, full.Progress, fromCarry, 0f, cfg, onGround, 0);

                var drawn = new List<(string Label, SwingCue Cue, BlowPose Want)>();
                foreach (float at in new[] { 0f, 0.25f, 0.5f, 0.75f, 1f })
                {
                    drawn.Add(($"gather from the carry at {at:0.00}",
                        SmashCue(set, SmashPhase.Gather, at, default, default, active),
                        SwingContact.SmashPose(set, SmashPhase.Gather, at, fromCarry, cfg)));
                    drawn.Add(($"gather from a cut at {at:0.00}",
                        SmashCue(set, SmashPhase.Gather, at, full, default, active),
                        SwingContact.SmashPose(set, SmashPhase.Gather, at, fromCut, cfg)));
                    drawn.Add(($"dive at {at:0.00}",
                        SmashCue(set, SmashPhase.Dive, at, default, default, active),
                        SwingContact.SmashPose(set, SmashPhase.Dive, at, default, cfg)));
                }
                foreach (float at in new[] { 0f, 0.3f, 0.6f, 1f })
                {
                    BlowPose arrived = SwingContact.SmashPose(set, SmashPhase.Dive, 1f, default, cfg);
                    drawn.Add(($"impact at {at:0.00} after a dive that arrived",
                        SmashCue(set, SmashPhase.Impact, at, default, default, active),
                        SwingContact.SmashPose(set, SmashPhase.Impact, at, arrived, cfg)));
                    BlowPose cut = SwingContact.SmashPose(set, SmashPhase.Dive, 0.3f, default, cfg);
                    drawn.Add(($"impact at {at:0.00} after a dive cut short at 0.30",
                        SmashCue(set, SmashPhase.Impact, at, default,
                            new BlowEntry(EntryKind.Blow, set, Dominant, Progress: 0.3f, SheathSlot.None, 0f, 0f),
                            active),
                        SwingContact.SmashPose(set, SmashPhase.Impact, at, cut, cfg)));
                }
                foreach (float at in new[] { 0f, 0.2f, 0.35f })
                    drawn.Add(($"recover held at {at:0.00}",
                        SmashCue(set, SmashPhase.Recover, at, default, default, active),
                        SwingContact.SmashPose(set, SmashPhase.Recover, at, default, cfg)));

                foreach ((string label, SwingCue cue, BlowPose want) in drawn)
                {
                    string where = $"{set} {label}";
                    CharacterState posed = IdleOf(kit, set, cue, progress: 0f, walkSpeedVoxels: 0f);
                    if (CharacterRig.FightingPose(in posed, holdingItem: true) is not { } shown)
                        return Fail(where + ": the rig draws no fighting pose for a smash cue");

                    (float bar, string piece) = PoseApart(shown, want);
                    // LegsReplace must also hold, not only the numbers: a smash pose whose legs
                    // are added to the walk would match the keys only while standing still.
                    if (bar > 0.0001f || !shown.LegsReplace)
                        return Fail($"{where}: the rig's pose is not SmashPose's ({piece} is {bar:0.0000} off, legs replace {shown.LegsReplace})");

                    // And the drawn arm and blade are the ones the pose puts there.
                    (float arm, float blade) = DrawnApart(kit, posed.Cue, Draw(kit, posed), shown);
                    // The arm may lag by the fade slack; the blade is held to a millimetre
                    // tolerance, so a drawn weapon off the pose's hand is caught even when the arm
                    // angles agree.
                    if (arm > FadeSlackMetres || blade > 0.001f)
                        return Fail($"{where}: the drawn arm is {arm:0.0000} rad and the blade {blade:0.00000} off SmashPose");
                    checks++;
                }
            }

        Console.WriteLine($"    {checks} smash poses (every set, every phase, with the cue's Active both ways) are SmashPose's, drawn exactly");
        // 26 poses per set and Active value: five gather-from-carry, five gather-from-cut and five
        // dive samples, eight impacts (four after an arrived dive, four after a dive cut at 0.30)
        // and three recover samples; a set skipped or a sample added changes the count and fails
        // the check.
        return checks == Sets.Length * 2 * 26;
    }

    // ---- The smash's blade points down, ahead of the feet -------------------

    /// <summary>
    /// The smash's shape, at the impact and in the held recovery: a blade points down and
    /// ahead of the feet, within 0.5 rad of straight down or held by the floor; the axe's
    /// haft lies level or below, its far end ahead of the feet.
    /// </summary>
    private static bool SmashBladePointsDownAheadOfTheFeet()
    {
        CombatConfig cfg = CombatTuning.Current;
        const float VoxelsPerMetre = 2f;
        foreach (SwingSet set in Sets)
        {
            Kit kit = KitFor(set);

            // A bearing turned off the X axis about the world up.
            Vector3 ahead = Vector3.TransformNormal(Vector3.UnitX, Matrix4x4.CreateRotationY(-0.7f));
            (string label, SwingCue cue)[] cut =
            {
                ("the impact", SmashCue(set, SmashPhase.Impact, 1f)),
                ("the held recovery", SmashCue(set, SmashPhase.Recover, 0f))
            };
            foreach ((string label, SwingCue cue) in cut)
            {
                CharacterState posed = IdleOf(kit, set, cue, progress: 0f, walkSpeedVoxels: 0f);
                CharacterRig.RigMatrices drawn = Draw(kit, posed);
                Matrix4x4 hand = drawn.Weapon!.Value;

                // The direction the weapon's long axis points.
                Vector3 direction = Vector3.Normalize(Vector3.TransformNormal(Vector3.UnitY, hand));
                float off = AngleBetween(direction, -Vector3.UnitY);

                // The tip's standing: how far ahead of the feet, and how high above them.
                ItemFrame frame = kit.InHand.Frame;
                // The tip is taken at the pivot's X and Z but the filled top's Y, so it lies on
                // the spine at the weapon's far end.
                Vector3 top = Vector3.Transform(
                    new Vector3(frame.LocalPivot.X, frame.FilledHigh.Y, frame.LocalPivot.Z), hand)
                              + drawn.WeaponOrigin;
                // Only the horizontal part counts: the tip's XZ position dotted with the bearing,
                // over two voxels per metre; at 1.0 voxel along the bearing that is 0.50 m ahead.
                float ahead2 = Vector3.Dot(
                    new Vector3(top.X, 0f, top.Z),
                    new Vector3(ahead.X, 0f, ahead.Z)) / VoxelsPerMetre;
                float heightMetres = top.Y / VoxelsPerMetre;
                Console.WriteLine($"    {set} {label}: the blade is {off:0.00} rad off straight down, its tip {ahead2:0.00} m ahead of the feet and {heightMetres:0.00} m up");

                if (set == SwingSet.Axe2H)
                {
                    // The haft level or lower, its far end ahead of the feet.
                    if (direction.Y > 0.17f)
                        return Fail($"{set} at {label}: the haft points {MathF.Asin(direction.Y) * 57.3f:0} degrees ABOVE horizontal - the head is to be driven down, the haft level or lower");
                    if (ahead2 <= 0f)
                        return Fail($"{set} at {label}: the haft's far end is {ahead2:0.00} m behind the feet - it must be ahead of them");
                }
                else
                {
                    // A blade points down: within 0.5 rad of straight down, or its lowest solid
                    // point held by the floor within 3 cm of the bite; its tip ahead of the feet.
                    float spineLength = CharacterRig.DrawnLength(kit.InHand.Frame, kit.InHand.ItemScale,
                                                                 kit.InHand.Style) / VoxelsPerMetre;
                    float lowest = LowestSolidOf(kit, drawn);
                    float floor = -MathF.Abs(cfg.SmashBiteMetres);
                    Console.WriteLine($"      {set} {label}: the stock weapon is {spineLength:0.00} m; its lowest solid point stands {lowest:0.000} m (the bite {floor:0.000}), the spine's tip {heightMetres:0.00} m up");
                    // -0.35 is about the sine of -20 degrees: every blade must point at least that
                    // far below horizontal, whatever the floor does.
                    if (direction.Y > -0.35f)
                        return Fail($"{set} at {label}: the blade points {MathF.Asin(direction.Y) * 57.3f:0} degrees ABOVE the line 20 degrees below horizontal - it must point down");
                    // A blade more than 0.5 rad off vertical is allowed only when its lowest solid
                    // point reaches within 3 cm of the bite depth, taken negative whatever the
                    // bite's sign.
                    if (off > 0.5f && lowest > floor + 0.03f)
                        return Fail($"{set} at {label}: the blade is {off:0.00} rad off straight down and its lowest solid point stands {lowest:0.000} m - it must be within 0.5 rad of straight down or held by the floor (its solid within 3 cm of the bite, {floor:0.000} m)");
                    if (ahead2 <= 0f)
                        return Fail($"{set} at {label}: the blade's tip is {ahead2:0.00} m behind the feet - it must be ahead of them");
                }
            }
        }
        return true;
    }

    // ---- The stance is the held blow's, and the walk's stride gives over ----

    /// <summary>
    /// A smash cue's body is its blow's: its legs are the keys, the body drops by the
    /// blow's own measure - the dip alone in the air, the stance drop added once the foot
    /// is down; never the walk's stride. (The waist writes straight onto every set.)
    /// </summary>
    private static bool SmashLegsAndDrop()
    {
        // The tuning is read but not used here; it is touched only for its loading.
        _ = CombatTuning.Current;
        const float VoxelsPerMetre = 2f;
        int checks = 0;
        foreach (SwingSet set in Sets)
        {
            Kit kit = KitFor(set);
            // The walk's bob with no cue is the baseline; the smash's drop is measured against it,
            // so a stride left in the mix shows up as a difference.
            float walkStride = CharacterRig.PoseFor(
                IdleOf(kit, set, default, 0f, walkSpeedVoxels: 0.6f), holdingItem: true).Bob;

            (string label, SwingCue cue, bool inTheAir)[] cut =
            {
                ("gather", SmashCue(set, SmashPhase.Gather, 1f), true),
                ("dive", SmashCue(set, SmashPhase.Dive, 0.30f), true),
                ("dive's D to I", SmashCue(set, SmashPhase.Dive, 0.8f), true),
                ("impact", SmashCue(set, SmashPhase.Impact, 0.5f, default,
                    new BlowEntry(EntryKind.Blow, set, 0, Progress: 0.3f, SheathSlot.None, 0f, 0f)), false),
                ("held recovery", SmashCue(set, SmashPhase.Recover, 0.2f), false)
            };
            foreach ((string label, SwingCue cue, bool inTheAir) in cut)
            {
                CharacterState posed = IdleOf(kit, set, cue, progress: 0f, walkSpeedVoxels: 0.6f);
                CharacterRig.Pose mixed = CharacterRig.PoseFor(posed, holdingItem: true);
                BlowPose want = CharacterRig.FightingPose(in posed, holdingItem: true)!.Value;
                string where = $"{set} {label}";

                if (!want.LegsReplace
                    || MathF.Abs(mixed.LegLeft - want.StanceLeft) > 1e-5f
                    || MathF.Abs(mixed.LegRight - want.StanceRight) > 1e-5f)
                    return Fail($"{where}: the legs are {mixed.LegLeft:0.000} / {mixed.LegRight:0.000}, the keys say {want.StanceLeft:0.000} / {want.StanceRight:0.000} - the walk's stride was added");

                // In the air only the dip counts; grounded, the drop is the blow's own body drop,
                // which adds the stance drop to the dip.
                float drop = inTheAir ? want.DipMetres : SwingContact.BodyDropMetres(in want);
                // Bob is in voxels and lower is down, so the baseline minus the mixed bob, halved,
                // is the drop in metres; a 0.1-voxel difference is 0.05 m.
                float body = (walkStride - mixed.Bob) / VoxelsPerMetre;
                if (MathF.Abs(body - drop) > 1e-4f)
                    return Fail($"{where}: the body drops {body:0.0000} m, the rule says {drop:0.0000} m ({(inTheAir ? "the dip alone, in the air" : "the stance drop and the dip, grounded")})");
                // Airborne phases must carry a stance drop of at least 4 mm; otherwise leaving it
                // out and adding it would give the same number and the rule could not be told
                // apart.
                if (inTheAir && SwingContact.StanceDropMetres(in want) < 0.004f)
                    return Fail($"{where}: the fixture's stance drop is {SwingContact.StanceDropMetres(in want):0.0000} m - too small to tell the rule apart");
                // Bend and twist are compared exactly because the waist writes straight onto every
                // set; the shift is compared after conversion to voxels.
                if (mixed.WaistBend != want.Bend || mixed.WaistTwist != want.Twist
                    || MathF.Abs(mixed.Shift - WorldScale.ToVoxels(want.ShiftMetres)) > 1e-5f)
                    return Fail(where + ": the waist or the shift is not the smash pose's");
                checks++;
            }
        }
        Console.WriteLine($"    {checks} smash poses walking at {0.6f}: legs as keyed, the stance drop from the impact on");
        // Five phases per set; the walk runs at 0.6 voxels throughout, so each check also proves
        // the stride gave over.
        return checks == Sets.Length * 5;
    }

    /// <summary>No source file names the old curve functions, and SwingContact declares one Touches, taking the table's BlowContact first.</summary>
    private static bool OldCurvesAreGone()
    {
        string root = SourceRoot();
        string self = Path.GetFullPath(Path.Combine(root, "Core", "DrawnStruckSelfTest.cs"));
        if (!Directory.Exists(root)) return Fail($"the source is not where the suite looks for it ({root}) - the pin cannot be held");
        var gone = new Regex(@"\b(BladeYaw|WeaponAttitude|WeaponAttitudePose|StabArmAngle|SweepArmAngle|OverheadArmAngle|StabDrive|StabPointHeld|StabPullEnd|StabJetEnd|StabHoldEnd|StabRestAngle|StabRecoverAngle)\b");
        var armCall = new Regex(@"\bSwingContact\s*\.\s*ArmAngle\b");
        var definition = new Regex(@"\bArmAngle\s*\(");
        int files = 0;
        foreach (string path in Directory.EnumerateFiles(root, "*.cs", SearchOption.AllDirectories))
        {
            string full = Path.GetFullPath(path);
            // The test file itself names the old functions in its patterns and is skipped; build
            // output under obj and bin is skipped as well.
            if (full == self || full.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}") ||
                full.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}")) continue;
            string source = StripComments(File.ReadAllText(path));
            files++;
            Match leftover = gone.Match(source);
            if (leftover.Success) return Fail($"{Path.GetRelativePath(root, path)} still names {leftover.Value}, one of the old curve functions");
            if (armCall.IsMatch(source)) return Fail($"{Path.GetRelativePath(root, path)} still calls SwingContact.ArmAngle");
            if (Path.GetFileName(path).StartsWith("SwingContact", StringComparison.Ordinal) && definition.IsMatch(source))
                return Fail($"{Path.GetRelativePath(root, path)} still has an ArmAngle(");
        }

        // The first parameter is captured up to the first comma, so the check reads its declared
        // type text and not its name.
        MatchCollection touches = Regex.Matches(StripComments(File.ReadAllText(Path.Combine(root, "Entities", "SwingContact.cs"))),
            @"\bstatic\s+bool\s+Touches\s*\(\s*(?<first>[^,]+),");
        if (touches.Count != 1) return Fail($"SwingContact declares {touches.Count} Touches, not one");
        if (!touches[0].Groups["first"].Value.Contains("BlowContact"))
            return Fail($"SwingContact's Touches takes `{touches[0].Groups["first"].Value.Trim()}` first, not the table's BlowContact");
        Console.WriteLine($"    {files} source files read; none names the old curve functions");
        // Reading fewer than 200 files means the tree was not found in full, and then a clean scan
        // proves nothing.
        return files > 200;
    }
}
