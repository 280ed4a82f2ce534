/*
 * Runs three self-checks on the character rig and combat tuning, each returning true or handing a
 * message to Fail, with a summary line printed on success. TheGuardComesDown renders every
 * guard-release timeline of each two-hander, standing and walking, and measures how far the left
 * hand, the haft, the weapon matrix and the blade direction move between frames. It fails on large
 * frame steps or pops, then drives a real Player through holding and releasing block and counts
 * frames until the guard's weight reaches zero. SheathingKeys checks the waist and left-arm keys
 * against fixed formulas in reach, and checks that nothing steps across hand-overs and draws.
 * OneHandedIsAsToday pins the one-handed carry, guard, blade chain and grip to fixed values. All
 * three read the global CombatTuning.Current, which With copies and Under swaps out and restores.
 */
using System.Numerics;
using System.Text.Json;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// A one-handed weapon and a two-handed weapon must not be the same character with a
/// different word in his hand: where one-handed weapons are carried, where two-handed
/// weapons are carried, and what the spine does with each of them is checked on the rig.
/// </summary>
public static partial class TwoHandSelfTest
{
    /// <summary>
    /// Every two-hander, standing and walking, through every guard release: the left hand
    /// neither jumps nor pops, the blade and the arm turn smoothly, and on the real player
    /// the guard's drawing is gone within the lower's time once the guard is let go.
    /// </summary>
    private static bool TheGuardComesDown()
    {
        // Read once so every key-time lookup in Guarded and the final lowering limit use the same
        // tuning.
        var tuning = CombatTuning.Current;
        // The worst values and where they happened only feed the summary line; failing checks
        // return early instead.
        int started = 0, frames = 0;
        float worstHand = 0f, worstApproach = 0f, worstBlow = 0f, worstTurn = 0f;
        string worstHandWhere = "", worstApproachWhere = "", worstBlowWhere = "", worstTurnWhere = "";

        foreach (var kit in TwoHanders())
        {
            // Each timeline pairs a release label with its per-frame character states, sampled
            // once standing and once walking.
            foreach (var walking in new[] { false, true })
            foreach (var (release, states) in GuardTimelines(kit, walking))
            {
                // A frame counts as guarded when no swing runs, or when the swing has not yet
                // reached the start (From) of the blade's contact window; only steps between two
                // guarded frames get the blade and arm pop checks.
                bool Guarded(int frame)
                {
                    var state = states[frame];
                    return !state.IsSwinging ||
                           state.SwingProgress <
                           SwingContact.KeyTimes(state.Cue.Set, state.Cue.Blow, BlowGroup.Blade, tuning).From;
                }

                // Every frame is rendered once up front, so the checks below can look at the
                // frames both before and after each step.
                var hands = new List<Vector3>();
                var windings = new List<Vector3>();
                var spines = new List<Vector3>();
                var weapons = new List<Matrix4x4>();
                var blades = new List<Vector3>();
                foreach (var state in states)
                {
                    var matrices = Draw(kit, state, true);
                    hands.Add(LeftHand(matrices));
                    windings.Add(RightHand(matrices));
                    // This spine point is the haft reference: its step between frames (windJump)
                    // decides whether a left-wrist move follows the weapon or moves on its own.
                    spines.Add(SpineBelowFist(kit, matrices, Span(kit, matrices.Pose.Grip, SlideOf(state)), 0f));
                    weapons.Add(matrices.Weapon!.Value);
                    // The blade direction is the rig's down axis carried by the right-arm matrix
                    // and normalised, so the angle between consecutive directions is the arm's
                    // turn.
                    blades.Add(Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitY, matrices.ArmRight)));
                }
                string label = $"{kit.Id} {release}, {(walking ? "walking" : "standing")}";
                var turns = new List<float>();
                var armTurns = new List<float>();
                // The loop starts at 1 because each step compares frame i with frame i-1.
                for (int i = 1; i < states.Count; i++)
                {
                    string where = $"{label}, frame {i}";
                    var motion = hands[i] - hands[i - 1];
                    // Every distance here is half the raw move, so a 4 cm jump is measured as 2 cm
                    // against the ceilings.
                    float supportJump = motion.Length() / 2f;
                    float leftRun = i >= 2 ? (hands[i - 1] - hands[i - 2]).Length() / 2f : 0f;
                    float leftStep = i + 1 < hands.Count ? (hands[i + 1] - hands[i]).Length() / 2f : 0f;
                    // run is the larger of the neighbouring steps, or 0 at either end of the
                    // timeline, and it is the yardstick for a pop.
                    float run = MathF.Max(leftRun, leftStep);
                    var windStep = spines[i] - spines[i - 1];
                    float windJump = windStep.Length() / 2f;
                    var pairGap = hands[i] - windings[i];
                    var pairGapBefore = hands[i - 1] - windings[i - 1];
                    // riding is how far the left hand shifts relative to the right hand in one
                    // step; a hand that moves with the fist scores near zero.
                    float riding = (pairGap - pairGapBefore).Length() / 2f;
                    // A step touching any swing frame counts as a blow. It is only recorded as the
                    // blow's pace, because the hands may move apart while a blow runs.
                    var drawn = states[i].IsSwinging || states[i - 1].IsSwinging;
                    if (drawn)
                    {
                        if (riding > worstBlow) { worstBlow = riding; worstBlowWhere = where; }
                    }
                    else
                    {
                        if (riding > worstHand) { worstHand = riding; worstHandWhere = where; }
                        // A left-wrist move only counts as its own approach when the haft stayed
                        // under the ceiling, so a wrist carried along with a moving weapon is not
                        // blamed.
                        if (windJump <= HandCeilingMetres && supportJump > worstApproach)
                        {
                            worstApproach = supportJump;
                            worstApproachWhere = where;
                        }
                        if (riding > HandCeilingMetres)
                            return Fail($"{where}: the left hand moves {riding * 100f:0.0} cm against the right " +
                                $"fist in one frame - over {HandCeilingMetres * 100f:0} cm");
                        if (windJump <= HandCeilingMetres && supportJump > HandCeilingMetres)
                            return Fail($"{where}: the left wrist travels {supportJump * 100f:0.0} cm in a " +
                                $"frame (the haft it closes on {windJump * 100f:0.0}) - over " +
                                $"{HandCeilingMetres * 100f:0} cm");
                    }
                    // This pop check runs in blow frames too. Example: neighbours of 1.0 cm and
                    // 1.5 cm give a limit of 2 × 1.5 + 1 = 4 cm.
                    if (supportJump > 2f * run + 0.01f)
                        return Fail($"{where}: the left wrist travels {supportJump * 100f:0.0} cm in a " +
                            $"frame, its neighbours' {run * 100f:0.0} cm - it pops");
                    // turns[i-1] holds the step from frame i-1 to frame i, so turns is one shorter
                    // than states.
                    turns.Add(TurnOf(weapons[i - 1], weapons[i]));
                    // The dot product is clamped to [-1, 1] because rounding can push it just past
                    // 1, and Acos would then give NaN.
                    armTurns.Add(MathF.Acos(Math.Clamp(Vector3.Dot(blades[i - 1], blades[i]), -1f, 1f)));
                }
                // Max needs at least one entry, so each timeline must hold two or more frames.
                float turn = turns.Max();
                if (turn > worstTurn) { worstTurn = turn; worstTurnWhere = label; }
                // turns[i] spans frames i and i+1, so both of those frames must be guarded before
                // the step is judged.
                for (int i = 0; i < turns.Count; i++)
                {
                    bool a = Guarded(i), b = Guarded(i + 1);
                    if (!a || !b)
                        continue;
                    // Blade and arm both, from one place.
                    float baselineTurn = MathF.Max(i > 0 ? turns[i - 1] : 0f,
                                                   i + 1 < turns.Count ? turns[i + 1] : 0f);
                    float baselineRotate = MathF.Max(i > 0 ? armTurns[i - 1] : 0f,
                                                     i + 1 < armTurns.Count ? armTurns[i + 1] : 0f);
                    if (turns[i] > 1.5f * baselineTurn + 0.02f)
                        return Fail($"{label}, frame {i + 1}: the blade turns {turns[i]:0.000} rad, its " +
                            $"neighbours' {baselineTurn:0.000} - it pops");
                    if (armTurns[i] > 1.5f * baselineRotate + 0.02f)
                        return Fail($"{label}, frame {i + 1}: the right arm turns {armTurns[i]:0.000} rad, " +
                            $"its neighbours' {baselineRotate:0.000} - it pops");
                }
                // The counters only advance for timelines that passed every check, and the count
                // is compared against what is owed at the end.
                frames += states.Count;
                started++;
            }
        }

        // The real player: the guard held and let go, its drawing is gone within the
        // lower's time.
        var player = new Player { Position = new Vector3(200f, 64f, 200f) };
        // Uses the first two-hander only, then settles 30 frames before the guard is raised.
        player.Equipment.Equip(TwoHanders().First().Item);
        for (int i = 0; i < 30; i++)
            player.Update(Stone, Frame60, Vector3.Zero, false, false, false, 0f);
        // The guard is held for 60 frames so the guard's drawing is fully up before release.
        player.HoldBlock(true);
        for (int i = 0; i < 60; i++)
            player.Update(Stone, Frame60, Vector3.Zero, false, false, false, 0f);
        player.HoldBlock(false);
        // Blocking must end on the release itself, even while the drawn guard is still coming
        // down.
        if (player.Blocking)
            return Fail("let go, the player still blocks - the guard's drawing must not hold it up");
        var sample = CharacterState.Of(player);
        // Written as a negated comparison so that a NaN weight fails as well as zero or a negative
        // value.
        if (!(sample.BlockGuard > 0f))
            return Fail("FLOOR: the frame the guard is let go draws no guard at all - nothing comes down");
        // Stays -1 when the guard's weight never reaches exactly zero within 30 frames, and that
        // also fails below.
        int lowered = -1;
        for (int frame = 1; frame <= 30 && lowered < 0; frame++)
        {
            player.Update(Stone, Frame60, Vector3.Zero, false, false, false, 0f);
            sample = CharacterState.Of(player);
            if (sample.BlockGuard == 0f)
                lowered = frame;
        }
        // Example: GuardLowerSeconds 0.25 allows ceil(15) + 1 = 16 frames.
        if (lowered < 0 || lowered > (int)MathF.Ceiling(tuning.GuardLowerSeconds * 60f) + 1)
            return Fail($"the guard's drawing is gone {lowered} frames after the let-go - guardLowerSeconds " +
                $"is {tuning.GuardLowerSeconds:0.00} s");
        Console.WriteLine($"    {started} sequences, {frames} frames at 60 fps on the real player " +
            $"(guardLowerSeconds {tuning.GuardLowerSeconds:0.00}): the left hand moves at most {worstHand * 100f:0.0} cm a frame against the right fist ({worstHandWhere}) " +
            $"and {worstApproach * 100f:0.0} cm itself ({worstApproachWhere}) wherever no blow runs - " +
            $"in a blow's own frames {worstBlow * 100f:0.0} cm against the fist ({worstBlowWhere}), " +
            $"its pace; the blade turns at most {worstTurn:0.000} rad in a frame ({worstTurnWhere}); " +
            "no pop of the wrist, the blade or the arm");
        // Eight releases per kit and per gait are expected. A timeline that yields more or fewer
        // releases, or a kit that drops out, makes the count differ.
        int owed = TwoHanders().Count() * 2 * 8;
        if (started != owed)
            return Fail($"{started} sequences ran, {owed} are owed " +
                $"({TwoHanders().Count()} kits x standing and walking x {8} releases) - " +
                "a kit or a release went missing");

        return true;
    }

    /// <summary>
    /// The JSON round trip builds a separate CombatConfig, so change never touches
    /// CombatTuning.Current. Only what the serializer writes and reads survives the copy.
    /// </summary>
    private static CombatConfig With(Action<CombatConfig> change)
    {
        var tuning = JsonSerializer.Deserialize<CombatConfig>(
            JsonSerializer.Serialize(CombatTuning.Current))!;
        change(tuning);
        return tuning;
    }

    /// <summary>
    /// Swap hands back the tuning it replaced, and the finally block puts that back even when body
    /// throws, so the global never stays swapped.
    /// </summary>
    private static T Under<T>(CombatConfig tuning, Func<T> body)
    {
        var saved = CombatTuning.Swap(tuning);
        try { return body(); }
        finally { CombatTuning.Swap(saved); }
    }

    /// <summary>
    /// Four shipped weapons and three stock archetypes, including a bow and a musket, so both hip
    /// and non-hip slots occur.
    /// </summary>
    private static IEnumerable<Kit> SheathKits()
    {
        yield return Shipped("stone_shortsword");
        yield return Shipped("flint_hand_axe");
        yield return Shipped("iron_arming_sword");
        yield return Shipped("iron_felling_axe");
        yield return Stock(Archetype.Sword);
        yield return Stock(Archetype.Bow);
        yield return Stock(Archetype.Musket);
    }

    /// <summary>
    /// Each weapon's slot is the whole of how his weapon arm rests: the waist's resting
    /// bias and the free hand's keys. Across the reach the keys blend exactly - a test
    /// can step them.
    /// </summary>
    private static bool SheathingKeys()
    {
        var tuning = CombatTuning.Current;
        // kinds is a bitmask: 1 for a hip slot, 2 for any other slot. The test only passes when
        // both bits are set.
        int checks = 0, kinds = 0;
        foreach (var kit in SheathKits())
        {
            foreach (float walking in new[] { 0f, 0.8f })
            {
                var sheath = kit.Sheath;
                if (sheath == SheathSlot.None)
                    return Fail($"{kit.Id} rides nowhere");
                kinds |= sheath == SheathSlot.Hip ? 1 : 2;
                // The pose at zero reach is the base that the left-arm formulas below are measured
                // from.
                var rested = CharacterRig.PoseFor(StateOf(kit, new SwingCue(), walking), true);

                // The waist at every reach is the sheath's own weighted mix.
                foreach (float reach in new[] { HandCeilingMetres, 0.45f, 0.7f, 1f })
                {
                    var pose = CharacterRig.PoseFor(StateOf(kit, new SwingCue(), walking, false, 0f, 0f, reach), true);
                    string where = $"{kit.Id} ({sheath}) reaching at {reach:0.00}, walking {walking}";
                    float twist, bend, side;
                    // Example at reach 0.5: hip gives twist 0.11, bend 0.03 and side 0; every
                    // other slot gives twist -0.09, bend -0.05 and side 0.06.
                    if (sheath == SheathSlot.Hip)
                    {
                        twist = 0.22f * reach;
                        bend = 0.06f * reach;
                        side = 0f;
                    }
                    else
                    {
                        twist = -0.18f * reach;
                        bend = -0.1f * reach;
                        side = 0.12f * reach;
                    }
                    if (MathF.Abs(pose.WaistTwist - twist) > 1e-5f)
                        return Fail($"{where}: the waist twist is {pose.WaistTwist:0.0000}, the {sheath}'s key says {twist:0.0000}");
                    if (MathF.Abs(pose.WaistBend - bend) > 1e-5f)
                        return Fail($"{where}: the waist bend is {pose.WaistBend:0.0000}, the {sheath}'s key says {bend:0.0000}");
                    if (MathF.Abs(pose.WaistSide - side) > 1e-5f)
                        return Fail($"{where}: the waist side is {pose.WaistSide:0.0000}, the {sheath}'s key says {side:0.0000}");
                    // On the back the left arm falls 0.35 per unit of reach from its rest value.
                    // Otherwise it blends through Smooth of reach / 0.6, whose input reaches 1 at
                    // reach 0.6.
                    float greetingD = sheath == SheathSlot.Back
                        ? rested.ArmLeft - 0.35f * reach
                        : rested.ArmLeft + (0.38f + rested.ArmLeft * ApproachTripwireMetres
                                             - rested.ArmLeft) * Smooth(reach / 0.6f);
                    if (MathF.Abs(pose.ArmLeft - greetingD) > 1e-5f)
                        return Fail($"{where}: the left arm is {pose.ArmLeft:0.0000}, the {sheath}'s key says {greetingD:0.0000}");
                    checks++;
                }

                // Nothing steps at the lead-out's end: the hand-over is the carry's
                // resting value exactly, at any reach.
                if (!Archetypes.IsRanged(kit.Held))
                {
                    // Ranged kits skip this because they have no blows. Each blow is posed 1e-4 s
                    // before its lead-out ends and again at the end, at two reaches.
                    for (int blow = 0; blow < SwingContact.BlowCount(kit.Set); blow++)
                    {
                        foreach (float reach in new[] { ApproachTripwireMetres, 0.8f })
                        {
                            // The lead time follows whether the set is held with both hands, so it
                            // matches the time the cue itself uses.
                            float lead = SwingSets.BothHands(kit.Set)
                                ? tuning.SwingLeadSecondsTwoHand : tuning.SwingLeadSecondsOneHand;
                            var end = CharacterRig.PoseFor(
                                StateOf(kit, LeadCue(kit.Set, blow, 1f, lead - 1e-4f, lead), walking, false, 0f, 0f, reach),
                                true);
                            var held = CharacterRig.PoseFor(
                                StateOf(kit, LeadCue(kit.Set, blow, 1f, lead, lead), walking, false, 0f, 0f, reach),
                                true);
                            foreach (var (what, leaving, arriving) in new (string, float, float)[] {
                                ("waist twist", end.WaistTwist, held.WaistTwist),
                                ("waist bend", end.WaistBend, held.WaistBend),
                                ("waist side", end.WaistSide, held.WaistSide),
                                ("left arm", end.ArmLeft, held.ArmLeft),
                                ("right arm", end.ArmRight, held.ArmRight),
                                ("arm yaw", end.ArmYaw, held.ArmYaw),
                            })
                            {
                                // IEEERemainder wraps the difference into [-π, π], so an angle
                                // that crosses a full turn does not count as a step. For example,
                                // 2π + 0.001 becomes 0.001.
                                if (MathF.Abs(MathF.IEEERemainder(arriving - leaving, 2f * MathF.PI)) > 3e-3f)
                                    return Fail($"{kit.Id} ({sheath}) {Name(kit.Set, blow)}, H at reach " +
                                        $"{reach:0.0}, walking {walking}: the {what} steps " +
                                        $"{arriving - leaving:0.0000} when the lead-out ends and the carry's " +
                                        $"path takes over ({leaving:0.0000} -> {arriving:0.0000})");
                            }
                            checks++;
                        }
                    }
                }

                // Nothing steps the frame the sheath flips: the free hand is held to a
                // tight step through the Stowed flip, and to the hand's ceiling elsewhere.
                foreach (bool drawing in Archetypes.IsRanged(kit.Held) ? Array.Empty<bool>()
                    : new[] { false, true })
                {
                    var track = new List<float>();
                    // 28 samples whose reach h rises from 0 to about 0.963 at i = 13 and 14, then
                    // falls back to 0 at i = 27. The draw flag flips between i = 13 and i = 14.
                    for (int i = 0; i <= 27; i++)
                    {
                        float h = 1f - MathF.Abs(1f - i / 13.5f);
                        bool draw = drawing ? i < 14 : i >= 14;
                        track.Add(CharacterRig.PoseFor(StateOf(kit, new SwingCue(), walking, false, 0f, 0f, h, draw),
                            !draw).ArmLeft);
                    }
                    for (int i = 1; i < track.Count; i++)
                        if (MathF.Abs(track[i] - track[i - 1]) > (i is 13 or 14 ? 0.05f : HandCeilingMetres))
                            return Fail($"{kit.Id} ({sheath}) {(drawing ? "drawn" : "put away")}, walking " +
                                $"{walking}: the left arm steps {MathF.Abs(track[i]-track[i-1]):0.000} at " +
                                $"frame {i} ({track[i-1]:0.000} -> {track[i]:0.000})" +
                                (i is 13 or 14 ? " - at the Stowed flip" : ""));
                }

                // A draw by attack: the weapon has just passed the hip, and the free
                // hand does not slam to rest before the swing arrives.
                if (!Archetypes.IsRanged(kit.Held))
                {
                    // The cue's entry is the slot the weapon rides in, so the pose stands for the
                    // first frame of a blow drawn straight from the sheath.
                    var drew = new SwingCue(true, kit.Set, 0, new BlowEntry(EntryKind.Slot, kit.Set, 0, 0f, sheath, 0f, 0f),
                        1f, default, 0f, 0f, default, 0f, 1f, false, 0f, 0, null, null, null);
                    // The stowed rest at zero reach, posed with the draw flag set, is what the
                    // left arm looked like the frame before the press.
                    var hidden = CharacterRig.PoseFor(StateOf(kit, new SwingCue(), walking, false, 0f, 0f, 0f,
                        true), false);
                    var drawn = CharacterRig.PoseFor(StateOf(kit, drew, walking, true), true);
                    if (MathF.Abs(hidden.ArmLeft - drawn.ArmLeft) > 0.02f)
                        return Fail($"{kit.Id} ({sheath}) drawn by an attack, walking {walking}: the left arm " +
                            $"goes {hidden.ArmLeft:0.000} -> {drawn.ArmLeft:0.000} on the press frame");
                    checks++;
                }

                // A draw by guard: the free hand comes across from the stowed hand over
                // the glide rather than arriving. The steps walk the whole of it - the
                // start is the stowed hand, the end the raised one's - and the left's
                // step is bounded at every step.
                if (sheath == SheathSlot.Hip && !Archetypes.IsRanged(kit.Held))
                {
                    // left runs 1, 5/6, … down to 0 at step 6, and step 7 clamps to 0 again. The
                    // last two samples therefore both show the glide finished.
                    const int steps = 7;
                    var resting = CharacterRig.PoseFor(StateOf(kit, new SwingCue(), walking, false, 0f, 0f, 0f,
                        true), false);
                    var resheathing = CharacterRig.PoseFor(StateOf(kit, RaiseCue(kit.Set, 1f),
                        walking, false, 0f, 1f), true);
                    // Starting from the stowed pose means step 0 is also held to the 0.12 step
                    // limit.
                    float previous = resting.ArmLeft;
                    for (int step = 0; step <= steps; step++)
                    {
                        float left = MathF.Max(0f, 1f - step / (float)(steps - 1));
                        var drew = RaiseCue(kit.Set, 1f) with { DrawGlide = left };
                        var held = CharacterRig.PoseFor(StateOf(kit, drew,
                            walking, false, 0f, 1f), true);
                        if (step == 0 && MathF.Abs(held.ArmLeft - resting.ArmLeft) > 1e-5f)
                            return Fail($"{kit.Id} drawn by guard, walking {walking}: the left hand is at " +
                                $"{held.ArmLeft:0.0000} on the first frame, the stowed hand at {resting.ArmLeft:0.0000}");
                        if (MathF.Abs(held.ArmLeft - previous) > 0.12f)
                            return Fail($"{kit.Id} drawn by guard, walking {walking}: the left arm steps " +
                                $"{held.ArmLeft - previous:0.000} at glide {left:0.00}");
                        // With the glide gone, the left arm must equal the raised guard's arm
                        // without a glide, to 1e-5.
                        if (step == steps && MathF.Abs(held.ArmLeft - resheathing.ArmLeft) > 1e-5f)
                            return Fail($"{kit.Id} drawn by guard: the left arm is {held.ArmLeft:0.0000} when the glide has gone, the walking arm {resheathing.ArmLeft:0.0000}");
                        previous = held.ArmLeft;
                    }
                    checks++;
                }
            }
        }

        Console.WriteLine($"    {checks} poses over seven weapons (belt and back, two-handed and not, a bow and a musket on their slots): " +
            "the waist keys and the free hand are the slot's on the reach's weight; no step at a lead-out's hand-over, the Stowed flip, a draw-cut or a draw by guard");
        // Both a hip and a non-hip slot must have been seen, and more than 100 poses must have
        // been checked.
        if (kinds != 3)
            return false;
        return checks > 100;
    }

    /// <summary>
    /// What a one-handed weapon does must be nothing it did not do before: the carry, the
    /// guard, the blade's chain, and a blow held with one hand.
    /// </summary>
    private static bool OneHandedIsAsToday()
    {
        var tuning = CombatTuning.Current;
        // A null state lets each kit use its own sheath. SheathSlot.None puts the two two-handers
        // into a state without a sheath, and they must still carry like one-handers.
        foreach (var (kit, state) in new (Kit, SheathSlot?)[]
            { (Shipped("stone_shortsword"), null), (Shipped("copper_bladed_sword"), null),
              (Shipped("flint_hand_axe"), null), (Shipped("iron_arming_sword"), SheathSlot.None), (Shipped("iron_felling_axe"), SheathSlot.None) })
        {
            foreach (float walking in new[] { 0f, 1f })
            {
                string where = kit.Id + (state == null ? "" : " (a state with no Sheath)") +
                    $", walking {walking}";

                // The carry's sway is today's: RightArm = 0.55 + sway * 0.35.
                float sway = MathF.Sin(0.9f) * 0.88f * walking * 0.82f;
                var held = kit.Held;
                bool axe = held == Archetype.Axe || held == Archetype.Axe;
                var sheath = StateOf(kit, new SwingCue(), walking, false, 0f, 0f, 0f, false, state);
                var matrices = Draw(kit, sheath, true);
                var carry = matrices.Pose;
                if (MathF.Abs(carry.ArmRight - (0.55f + sway * 0.35f)) > 1e-5f)
                    return Fail($"{where}: the carry arm is {carry.ArmRight:0.0000}, today's is " +
                        $"{0.55f + sway * 0.35f:0.0000}");
                if (carry.ArmYaw != 0f || carry.Grip != 0f || carry.WaistTwist != 0f
                    || carry.WaistBend != 0f || carry.WaistSide != 0f || carry.Turn != 0f)
                    return Fail(where + ": the carry yaws the arm, grips or moves the waist");
                if (MathF.Abs(carry.ArmLeft - -sway) > 1e-5f)
                    return Fail($"{where}: the left arm is {carry.ArmLeft:0.0000}, the walk's " +
                        $"is {-sway:0.0000}");
                // A one-handed carry must not solve a support hand onto the weapon.
                if (Rig.SupportHandOf(sheath, carry, kit.Equipment, true, kit.InHand) != null)
                    return Fail(where + ": the off hand is solved onto a one-handed weapon");

                // Blade out: the chain today's Stowing renders, to the float.
                float raiseAngle = tuning.RestWeaponPitchDegrees * MathF.PI / 180f
                    + (axe ? tuning.AxeRestPitchDegrees * MathF.PI / 180f : 0f);
                // With System.Numerics row vectors the Z rotation applies before the fixed -0.7
                // rad Y rotation, which is the order the carried weapon matrix is compared
                // against.
                var today = Matrix4x4.CreateRotationZ(carry.ArmRight - ArmourScale + raiseAngle)
                    * Matrix4x4.CreateRotationY(-0.7f);
                float drift = RotationApart(matrices.Weapon!.Value, today);
                if (drift > 1e-4f)
                    return Fail($"{where}: the carried blade is {drift:0.00000} from today's chain");
                // Even a two-hander in a state with no sheath must not report a two-hand style.
                var style = HeldStyleOf(kit, state);
                if (CharacterRig.IsTwoHand(style))
                    return Fail($"{where}: held {style}");

                // The guard's drawing is the carry's arm raised by the guard, with the
                // guard's yaw and no grip or bend of its own.
                foreach (float guard in new[] { 1f, 0.4f })
                {
                    var guarding = StateOf(kit, new SwingCue(), walking, false, 0f, guard, 0f, false, state);
                    var pose = Draw(kit, guarding, true).Pose;
                    // Example: guard 0.4 lowers the arm by 0.6 × 0.26 = 0.156, so it is expected
                    // at 1.184; a full guard is expected at 1.34. The yaw is -0.42 either way.
                    float lowered = (1f - guard) * 0.26f;
                    if (MathF.Abs(pose.ArmRight - (1.34f - lowered)) > 1e-5f ||
                        MathF.Abs(pose.ArmYaw + 0.42f) > 1e-5f)
                        return Fail($"{where}: the guard arm is " +
                            $"{pose.ArmRight:0.0000} / {pose.ArmYaw:0.0000}, today's " +
                            $"{1.34f - lowered:0.0000} / -0.4200");
                    if (pose.Grip != 0f || pose.WaistBend != 0f || pose.Turn != 0f)
                        return Fail(where + ": the guard grips or bends the waist");
                    // A resting one-handed guard must not produce a fighting pose.
                    if (CharacterRig.FightingPose(guarding, true) != null)
                        return Fail(where + ": a one-handed guard at rest is a fighting pose");
                }
            }
        }

        // A one-handed blow holds its weapon with one hand from its first frame to its last.
        foreach (TwoHandSelfTest.Kit shipped in new[] { Shipped("stone_shortsword"), Shipped("flint_hand_axe") })
        {
            // Every blow of both sets is sampled at 21 progress values from 0 to 1 in steps of
            // 0.05.
            for (int blow = 0; blow < SwingContact.BlowCount(shipped.Set); blow++)
            {
                for (int i = 0; i <= 20; i++)
                {
                    float progress = i / 20f;
                    var pose = Draw(shipped, StateOf(shipped, BlowCue(shipped.Set, blow, 4, null), 0f, true, progress), true).Pose;
                    if (pose.Grip != 0f)
                        return Fail(shipped.Id + " " + Name(shipped.Set, blow) +
                            ": a one-handed blow has a grip");
                }
            }
        }

        // Only reached when every kit, gait, guard level and blow sample above has passed.
        Console.WriteLine("    five weapons (three one-handed, two two-handers in a state with no Sheath), standing and walking: " +
            "carry, guard, blade chain and grip are today's");
        return true;
    }

}
