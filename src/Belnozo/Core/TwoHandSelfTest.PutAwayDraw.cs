/*
 * Checks that putting a two-handed weapon away onto the back and drawing it keeps the weapon out
 * of the torso and head, above the floor and clear of a raised shoulder, and that its glide
 * between fist and back has no jumps. One method runs five passes in order: held and glide frames
 * at 60 fps, a 480-steps-a-second replay of each glide, the seams at both ends of the route, the
 * whole reach at 60 fps, and the draw done by a press. The passes share the body boxes, the list
 * of slung weapons and a tally of faults by kind. Summaries print first, then each fault kind is
 * reported once. The result is true only when nothing broke and enough frames were covered.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Rendering;
using ItemsModule = Belnozo.Items;
using StatKind = Belnozo.Items.StatKind;

namespace Belnozo.Core;

public static partial class TwoHandSelfTest
{
    /// <summary>
    /// Returns true only when every pass is clean and coverage is met. A two-hander not carried on
    /// the back ends the test at once through Fail. Other faults don't stop the loops: they go
    /// through Broke, so one run reports every kind of fault with its count.
    /// </summary>
    private static bool PutAwayAndDrawClearTheBody()
    {
        // Torso and head boxes, built once and used by every LookAt call in all passes.
        var boxes = BodyBoxes();
        // Running minimums start at float.MaxValue so the first frame seen replaces them. The
        // matching strings hold the frame description printed beside each extreme; a minimum no
        // frame fed prints as float.MaxValue with an empty place.
        float lowestFromCarry = float.MaxValue;
        float lowestInLeadOut = float.MaxValue;
        float nearestBody = float.MaxValue;
        float nearestShoulder = float.MaxValue;
        float lowestGlide = float.MaxValue;
        string lowestFromCarryAt = "";
        string lowestInLeadOutAt = "";
        string nearestBodyAt = "";
        string nearestShoulderAt = "";
        string lowestGlideAt = "";
        // heldFrames, shoulderFrames and denseGlideFrames also gate the result at the end, not
        // just the summary.
        int heldFrames = 0;
        int shoulderFrames = 0;
        int glideFrames = 0;
        int glideFramesInBody = 0;
        // Lead-out intrusions are only counted and printed, never passed to Broke, so they never
        // fail the test.
        int leadOutInBody = 0;
        float leadOutDeepest = 0f;
        string leadOutDeepestAt = "";
        // Keyed by fault kind: how many frames hit it and the description of the first one.
        var broken = new Dictionary<string, (int, string)>();

        foreach (Kit kit in TwoHanders())
        {
            if (kit.Sheath != ItemsModule.SheathSlot.Back)
            {
                return Fail($"{kit.Id}: a two-hander that does not ride on the back ({kit.Sheath})");
            }
            // Three cases: standing, then walking from phase 0.9 and from 4.0415926, which is 0.9
            // plus π, half a walk cycle on since the phase wraps at 2π. The phase appears in the
            // frame text only when walking.
            foreach ((float walk, float phase) in new (float, float)[] { (0f, 0.9f), (1f, 0.9f), (1f, 4.0415926f) })
            {
                // Each named sequence yields frames of progress, state and hold. A hold with Glide
                // set is on the route between fist and back; otherwise the weapon is in the fist.
                foreach ((string name, IEnumerable<ReachFrame> frames) in Reaches(kit, walk, phase))
                {
                    foreach ((float at, CharacterState state, CharacterRig.WeaponInHand hold) in frames)
                    {
                        CharacterRig.RigMatrices matrices = Rig.Matrices(state, kit.Equipment, true, hold, null);
                        ReachLook look = LookAt(kit, matrices, boxes);
                        // Names the kit, sequence, walk, progress, sheath reach, right-arm pose
                        // and any glide; it becomes the first-seen detail for a fault this frame
                        // raises.
                        string where = $"{kit.Id} {name}, walking {walk}{(walk > 0f ? $" from phase {phase:0.00}" : "")}, at {at:0.00} (reach {state.SheathReach:0.00}, arm {matrices.Pose.ArmRight:0.00}{(hold.Glide is float shownGlide ? $", glide {shownGlide:0.00}" : "")})";
                        // Glide frames are judged absolutely, with no baseline: no part may enter
                        // a body box or go under GlideFloorMetres.
                        if (hold.Glide.HasValue)
                        {
                            glideFrames++;
                            if (look.InBody)
                            {
                                glideFramesInBody++;
                                Broke("glide body", $"{where}: the glide takes the blade through the torso or the head ({look.DepthMetres * 100f:0.0} cm deep)");
                            }
                            if (look.Lowest < lowestGlide)
                            {
                                lowestGlide = look.Lowest;
                                lowestGlideAt = where;
                            }
                            if (look.Lowest < GlideFloorMetres)
                            {
                                Broke("glide floor", $"{where}: the glide takes the weapon {-look.Lowest * 100f:0.0} cm under the floor (its lowest solid point)");
                            }
                        }
                        else
                        {
                            // The same frame with SheathReach zeroed and no glide is the baseline.
                            // The held checks below blame the reach only for what it adds, so a
                            // lead-out pose that already dips low or nears the shoulder isn't
                            // counted against it.
                            CharacterState noReachState = state;
                            noReachState.SheathReach = 0f;
                            CharacterRig.WeaponInHand noGlide = hold;
                            noGlide = noGlide with { Glide = null };
                            ReachLook bare = LookAt(kit, Rig.Matrices(noReachState, kit.Equipment, true, noGlide, null), boxes);
                            // Only the "put away" and "drawn" sequences start from the carry; any
                            // other name is a reach from inside a blow's lead-out.
                            bool fromCarry = name == "put away" || name == "drawn";
                            // A body fault needs the reach to cause it: the blade in a box while
                            // the baseline is clear. From the carry that breaks the test; in a
                            // lead-out it is only tallied with its deepest point.
                            if (look.InBody && !bare.InBody)
                            {
                                if (fromCarry)
                                {
                                    Broke("body", $"{where}: the reach puts the blade inside the torso or the head (the same frame with no reach is clear of them by {bare.BodyMetres * 100f:0.0} cm)");
                                }
                                else
                                {
                                    leadOutInBody++;
                                    if (look.DepthMetres > leadOutDeepest)
                                    {
                                        leadOutDeepest = look.DepthMetres;
                                        leadOutDeepestAt = where;
                                    }
                                }
                            }
                            // Only clear frames feed the nearest clearance, so an intrusion never
                            // shows up here as a distance.
                            if (!look.InBody && look.BodyMetres < nearestBody)
                            {
                                nearestBody = look.BodyMetres;
                                nearestBodyAt = where;
                            }
                            if (fromCarry && look.Lowest < lowestFromCarry)
                            {
                                lowestFromCarry = look.Lowest;
                                lowestFromCarryAt = where;
                            }
                            // Lead-out lows are measured from the floor, or from the baseline's
                            // lowest point when that is under the floor. E.g. baseline -0.03 m and
                            // reach -0.01 m records 0.02 m.
                            if (!fromCarry && look.Lowest - MathF.Min(0f, bare.Lowest) < lowestInLeadOut)
                            {
                                lowestInLeadOut = look.Lowest - MathF.Min(0f, bare.Lowest);
                                lowestInLeadOutAt = where;
                            }
                            // The floor rule has a 0.1 mm tolerance. With a baseline at 0.05 m the
                            // limit is -0.0001 m; with a baseline at -0.02 m the reach may go down
                            // to -0.0201 m before it breaks.
                            if (look.Lowest < MathF.Min(0f, bare.Lowest) - 0.0001f)
                            {
                                Broke("floor", $"{where}: the weapon is {-look.Lowest * 100f:0.0} cm under the floor (its lowest solid point; with no reach {bare.Lowest:0.000} m)");
                            }
                            // Only frames where LookAt gives a shoulder distance count toward
                            // shoulderFrames, which must end above zero for the test to pass.
                            if (look.ShoulderMetres is float shoulder)
                            {
                                // The allowance is RaisedShoulderClearMetres, lowered to the
                                // baseline's own gap when the lead-out already brings the blade
                                // closer. A baseline with no shoulder distance leaves the full
                                // allowance.
                                float allowed = MathF.Min(RaisedShoulderClearMetres, bare.ShoulderMetres ?? float.MaxValue);
                                if (shoulder < nearestShoulder)
                                {
                                    nearestShoulder = shoulder;
                                    nearestShoulderAt = where;
                                }
                                if (shoulder < allowed - 0.0001f)
                                {
                                    Broke("shoulder", $"{where}: the blade passes {shoulder * 100f:0.0} cm from the raised right shoulder - it is laid along the raised arm (it rests on the shoulder only at the carry; clear by {RaisedShoulderClearMetres * 100f:0} cm)");
                                }
                                shoulderFrames++;
                            }
                            heldFrames++;
                        }
                    }
                }
            }
        }

        // Dense pass: each glide is replayed at eight steps per 60 fps frame, 480 a second, over
        // the two-handers and the weapons from GroundedBackCarries. It checks body, floor, butt
        // jumps and per-step turn and point pops.
        int denseGlides = 0;
        int denseGlideFrames = 0;
        float denseTurn = 0f;
        float denseMove = 0f;
        string denseTurnAt = "";
        string denseMoveAt = "";
        // Materialised once: three passes reuse it, the summary prints it, and it must be
        // non-empty for the test to pass.
        List<Kit> slung = GroundedBackCarries().ToList();
        foreach (Kit kit in TwoHanders().Concat(slung))
        {
            foreach ((float walk, float phase) in new (float, float)[] { (0f, 0.9f), (1f, 0.9f), (1f, 4.0415926f) })
            {
                foreach (bool drawn in new[] { false, true })
                {
                    var butts = new List<Vector3>();
                    var turns = new List<float>();
                    var moves = new List<float>();
                    Vector3[] points = SolidPoints(kit);
                    string what = $"{kit.Id} {(drawn ? "drawn" : "put away")}, walking {walk}{(walk > 0f ? $" from phase {phase:0.00}" : "")}";
                    // Each tuple holds progress, weapon rotation, weapon origin, an unused item,
                    // the glide (null outside the glide) and the rig matrices.
                    var frames = ReachingWithPose(kit, drawn, walk, phase, 8).ToList();
                    int first = frames.FindIndex(f => f.Item5.HasValue);
                    int last = frames.FindLastIndex(f => f.Item5.HasValue);
                    // The window needs one held step before the first glide step and one after the
                    // last, so both hand-overs are sampled. first is -1 with no glide and 0 when
                    // the glide starts on step 0; both fail first < 1.
                    if (first < 1 || last < first || last + 1 >= frames.Count)
                    {
                        Broke("glide (fixture)", "FLOOR: " + what + ": no glide with a step either side of it");
                        continue;
                    }
                    Vector3[] before = null;
                    Matrix4x4? lastWeapon = null;
                    for (int step = first - 1; step <= last + 1; step++)
                    {
                        var (progress, weapon, origin, _, glide, matrices) = frames[step];
                        // World positions of the weapon's solid points at this step, compared with
                        // the previous step's to find the fastest point.
                        Vector3[] now = points.Select(p => Vector3.Transform(p, weapon) + origin).ToArray();
                        if (glide is float glideAt)
                        {
                            ReachLook look = LookAt(kit, matrices, boxes);
                            string where = $"{what}, glide {glideAt:0.000}";
                            denseGlideFrames++;
                            // Rebuilds a state for this step to find where the weapon rests when
                            // sheathed. The walk phase advances 1.4 cycles a second over 480
                            // steps: e.g. step 48 adds 2π·1.4·48/480, which is 0.14 of a cycle,
                            // wrapped at 2π.
                            CharacterState state = StateOf(kit, default(SwingCue), walk, false, 0f, 0f, MathF.Sin(3.1415927f * progress), true, default(ItemsModule.SheathSlot?));
                            state.WalkPhase = (phase + step * 6.2831855f * 1.4f / 480f) % 6.2831855f;
                            // Lowest solid point of the weapon resting at its place with no glide.
                            // A weapon whose place sits below GlideFloorMetres may glide down to
                            // that point less 1 mm instead.
                            float placeLowest = LowestSolid(kit, Rig.Matrices(state, kit.Equipment, false,
                                new CharacterRig.WeaponInHand(kit.Frame, kit.Scale, kit.Style,
                                    ItemsModule.Sheaths.TopRaised(kit.Held, kit.Sheath),
                                    SheathHold.ArmourBehind(kit.Equipment, Player.Height),
                                    ItemsModule.Sheaths.Turned(kit.Held, kit.Sheath), null),
                                null));
                            if (look.InBody)
                            {
                                Broke("glide body (dense)", $"{where}: the blade is inside the torso or the head, {look.DepthMetres * 100f:0.0} cm deep");
                            }
                            if (look.Lowest < MathF.Min(GlideFloorMetres, placeLowest - 0.001f))
                            {
                                Broke("glide floor (dense)", $"{where}: the weapon is {-look.Lowest * 100f:0.0} cm under the floor (its place's own lowest point {placeLowest:0.000} m)");
                            }
                        }
                        // The butt point takes the pivot's X and Z and the frame's lowest filled
                        // Y, carried into world space with this step's rotation and origin.
                        butts.Add(Vector3.Transform(new Vector3(kit.Frame.LocalPivot.X, kit.Frame.FilledLow.Y, kit.Frame.LocalPivot.Z), weapon) + origin);
                        // Differences start on the second step, since before and lastWeapon hold
                        // the previous step. Moves are halved, like the butt travel and the seam
                        // gap, so all these distances share one measure.
                        if (lastWeapon is Matrix4x4 previous && before != null)
                        {
                            Vector3[] b0 = before;
                            turns.Add(TurnOf(previous, weapon));
                            moves.Add(Enumerable.Range(0, now.Length).Max(index => (now[index] - b0[index]).Length()) / 2f);
                        }
                        lastWeapon = weapon;
                        before = now;
                    }
                    // A step's butt travel must not exceed twice the larger neighbouring travel
                    // plus 0.02. E.g. neighbours 0.004 and 0.005 allow 0.03. At either end the
                    // missing neighbour counts as zero.
                    for (int n = 1; n < butts.Count; n++)
                    {
                        float travel = (butts[n] - butts[n - 1]).Length() / 2f;
                        float previousTravel = n < 2 ? 0f : (butts[n - 1] - butts[n - 2]).Length() / 2f;
                        float nextTravel = n + 1 >= butts.Count ? 0f : (butts[n + 1] - butts[n]).Length() / 2f;
                        float neighbours = MathF.Max(previousTravel, nextTravel);
                        if (travel > 2f * neighbours + 0.02f)
                        {
                            Broke("glide jump", $"{what}: the weapon's butt travels {travel * 100f:0.0} cm in one of 480 steps a second, its neighbours' {neighbours * 100f:0.0} cm - a jump inside the glide");
                        }
                    }
                    // Keeps the worst turn and the worst point move over all dense glides for the
                    // summary, with the case that produced each.
                    if (turns.Count > 0 && turns.Max() > denseTurn)
                    {
                        denseTurn = turns.Max();
                        denseTurnAt = what;
                    }
                    if (moves.Count > 0 && moves.Max() > denseMove)
                    {
                        denseMove = moves.Max();
                        denseMoveAt = what;
                    }
                    // PopIn returns the index of a flagged step, or a negative value when none is
                    // flagged. The 0.0025 threshold here is for 480-step spacing; the 60 fps
                    // passes pass 0.02. The message shows the larger neighbour, taking zero past
                    // either end.
                    int turnPop = PopIn(turns, 0.0025f);
                    if (turnPop >= 0)
                    {
                        Broke("glide turn pop (dense)", $"{what}: the weapon turns {turns[turnPop]:0.000} rad in one of 480 steps a second, its neighbours' {MathF.Max(turnPop > 0 ? turns[turnPop - 1] : 0f, turnPop + 1 < turns.Count ? turns[turnPop + 1] : 0f):0.000} - a pop");
                    }
                    int movePop = PopIn(moves, 0.0025f);
                    if (movePop >= 0)
                    {
                        Broke("glide point pop (dense)", $"{what}: a point of the weapon moves {moves[movePop] * 100f:0.0} cm in one of 480 steps a second, its neighbours' {MathF.Max(movePop > 0 ? moves[movePop - 1] : 0f, movePop + 1 < moves.Count ? moves[movePop + 1] : 0f) * 100f:0.0} cm - a pop");
                    }
                    denseGlides++;
                }
            }
        }

        // Seam pass: SheathHold.Route must meet its two ends, so the weapon neither lands on the
        // back nor leaves the fist with a snap.
        float seamGap = 0f;
        string seamGapAt = "";
        foreach (Kit kit in TwoHanders().Concat(slung))
        {
            foreach (float walk in new[] { 0f, 1f })
            {
                // Standing is sampled once. Walking is sampled at twelve phases evenly round the
                // cycle; e.g. step 3 is phase π/2.
                for (int phaseStep = 0; phaseStep < (walk > 0f ? 12 : 1); phaseStep++)
                {
                    CharacterState state = StateOf(kit, default(SwingCue), walk, false, 0f, 0f, 1f, false, default(ItemsModule.SheathSlot?));
                    state.WalkPhase = phaseStep * 6.2831855f / 12f;
                    CharacterRig.Pose pose = CharacterRig.PoseFor(state, true);
                    Matrix4x4 fist = Rig.HeldItemTransform(kit.Frame, state, pose, true, kit.Scale, kit.Style);
                    Matrix4x4 place = Rig.SheathedItemTransform(kit.Frame, state, pose, kit.Scale, kit.Sheath,
                        ItemsModule.Sheaths.TopRaised(kit.Held, kit.Sheath),
                        SheathHold.ArmourBehind(kit.Equipment, Player.Height),
                        ItemsModule.Sheaths.Turned(kit.Held, kit.Sheath));
                    Matrix4x4 trunk = CharacterRig.TrunkTransform(state, pose, Rig.HipHeight);
                    Vector3 butt = CharacterRig.ButtPointOf(kit.Frame);
                    // Glide 0.9999 must land on the sheathed place and 0.0001 on the fist, a hair
                    // from each end of the route.
                    foreach ((float glide, Matrix4x4 end, string endName) in new (float, Matrix4x4, string)[] { (0.9999f, place, "its place"), (0.0001f, fist, "the fist") })
                    {
                        Matrix4x4 routed = SheathHold.Route(fist, place, butt, glide, ItemsModule.SheathSlot.Back, trunk, kit.Frame, false);
                        // M41 to M43 are the translation row of a System.Numerics matrix, so this
                        // compares positions, halved like the other distances. TurnOf gives the
                        // rotation difference. Either one over 0.002 breaks.
                        float gap = new Vector3(routed.M41 - end.M41, routed.M42 - end.M42, routed.M43 - end.M43).Length() / 2f;
                        float turn = TurnOf(routed, end);
                        string where = $"{kit.Id}, walking {walk} at phase {phaseStep}/12, the glide at {glide:0.0000}";
                        if (gap > seamGap)
                        {
                            seamGap = gap;
                            seamGapAt = where;
                        }
                        if (gap > 0.002f || turn > 0.002f)
                        {
                            Broke("hand-over seam", $"{where}: the weapon is {gap * 100f:0.0} cm and {turn:0.000} rad from {endName} - it drops onto it (or leaves it) in one frame");
                        }
                    }
                }
            }
        }

        // 60 fps pass: the whole reach is sampled once per frame, with the coarser 0.02 pop
        // threshold.
        float turn60 = 0f;
        float move60 = 0f;
        string turn60At = "";
        string move60At = "";
        foreach (Kit kit in TwoHanders().Concat(slung))
        {
            foreach ((float walk, float phase) in new (float, float)[] { (0f, 0.9f), (1f, 0.9f), (1f, 4.0415926f) })
            {
                foreach (bool drawn in new[] { false, true })
                {
                    Vector3[] points = SolidPoints(kit);
                    var frames60 = ReachingWithPose(kit, drawn, walk, phase, 1).ToList();
                    var turns = new List<float>();
                    var moves = new List<float>();
                    string what = $"{kit.Id} {(drawn ? "drawn" : "put away")} at 60 fps, walking {walk}{(walk > 0f ? $" from phase {phase:0.00}" : "")}";
                    // turns[i-1] and moves[i-1] describe the change into frame i, which is why a
                    // pop at index k is reported as frame k+1.
                    for (int i = 1; i < frames60.Count; i++)
                    {
                        turns.Add(TurnOf(frames60[i - 1].Item2, frames60[i].Item2));
                        moves.Add(points.Max(p => (Vector3.Transform(p, frames60[i].Item2) + frames60[i].Item3 - (Vector3.Transform(p, frames60[i - 1].Item2) + frames60[i - 1].Item3)).Length()) / 2f);
                    }
                    if (turns.Max() > turn60)
                    {
                        turn60 = turns.Max();
                        turn60At = what;
                    }
                    if (moves.Max() > move60)
                    {
                        move60 = moves.Max();
                        move60At = what;
                    }
                    int turnPop = PopIn(turns, 0.02f);
                    if (turnPop >= 0)
                    {
                        Broke("reach turn pop", $"{what}: frame {turnPop + 1} ({frames60[turnPop + 1].Item1:0.00}{(frames60[turnPop + 1].Item5 is float popGlide ? $", glide {popGlide:0.00}" : "")}) turns the weapon {turns[turnPop]:0.000} rad, its neighbours' {MathF.Max(turnPop > 0 ? turns[turnPop - 1] : 0f, turnPop + 1 < turns.Count ? turns[turnPop + 1] : 0f):0.000} - a pop");
                    }
                    int movePop = PopIn(moves, 0.02f);
                    if (movePop >= 0)
                    {
                        Broke("reach point pop", $"{what}: frame {movePop + 1} ({frames60[movePop + 1].Item1:0.00}) moves a point of the weapon {moves[movePop] * 100f:0.0} cm, its neighbours' {MathF.Max(movePop > 0 ? moves[movePop - 1] : 0f, movePop + 1 < moves.Count ? moves[movePop + 1] : 0f) * 100f:0.0} cm - a pop");
                    }
                }
            }
        }

        // Draw-cut pass over the two-handers only: a swing cue whose reach eases from 1 to 0 over
        // DrawGlideSeconds while the swing runs, sampled at 60 fps.
        float worstDrawTurn = 0f;
        string worstDrawTurnAt = "";
        float drawGlideSeconds = CombatTuning.Current.DrawGlideSeconds;
        foreach (Kit kit in TwoHanders())
        {
            foreach (float walk in new[] { 0f, 1f })
            {
                float swingSeconds = Player.SwingSecondsFor(kit.Item, kit.Item.Stat(StatKind.AttackSpeed));
                Vector3[] points = SolidPoints(kit);
                var weapons = new List<(Matrix4x4, Vector3)>();
                string what = $"{kit.Id} drawn by a press, walking {walk}";
                // Runs past the glide so the last glide frames are compared with frames that have
                // no reach. E.g. DrawGlideSeconds 0.25 gives frames 0 to 16, where frames 15 and
                // 16 have reach 0.
                for (int frame = 0; frame <= (int)MathF.Ceiling(drawGlideSeconds * 60f) + 1; frame++)
                {
                    float time = frame / 60f;
                    // Reach falls from 1 along SwingContact.Ease of the elapsed fraction. Once
                    // time reaches DrawGlideSeconds it is 0, and the hold below gets no glide.
                    float reach = time < drawGlideSeconds ? 1f - SwingContact.Ease(time / drawGlideSeconds) : 0f;
                    var cue = new SwingCue(true, kit.Set, 0, new BlowEntry(EntryKind.Slot, kit.Set, 0, 0f, kit.Sheath, 0f, 0f), 1f,
                        default(BlowEntry), 0f, 0f, default(SmashPhase), 0f, 1f, false, reach, 0, null, null, null);
                    // Swing progress is the elapsed time over the weapon's swing length for its
                    // attack speed, capped at 1.
                    CharacterState state = StateOf(kit, cue, walk, true, MathF.Min(1f, time / swingSeconds), 0f, 0f, false, default(ItemsModule.SheathSlot?));
                    // Same walk rate as the dense pass: 1.4 cycles a second, starting from phase
                    // 0.9.
                    state.WalkPhase = (0.9f + time * 6.2831855f * 1.4f) % 6.2831855f;
                    var hold = new CharacterRig.WeaponInHand(kit.Frame, kit.Scale, kit.Style,
                        ItemsModule.Sheaths.TopRaised(kit.Held, kit.Sheath),
                        SheathHold.ArmourBehind(kit.Equipment, Player.Height),
                        ItemsModule.Sheaths.Turned(kit.Held, kit.Sheath),
                        reach > 0f ? reach : (float?)null);
                    CharacterRig.RigMatrices matrices = Rig.Matrices(state, kit.Equipment, true, hold, null);
                    weapons.Add((matrices.Weapon.Value, matrices.WeaponOrigin));
                }
                var turns = new List<float>();
                var moves = new List<float>();
                for (int i = 1; i < weapons.Count; i++)
                {
                    turns.Add(TurnOf(weapons[i - 1].Item1, weapons[i].Item1));
                    moves.Add(points.Max(p => (Vector3.Transform(p, weapons[i].Item1) + weapons[i].Item2 - (Vector3.Transform(p, weapons[i - 1].Item1) + weapons[i - 1].Item2)).Length()) / 2f);
                }
                if (turns.Max() > worstDrawTurn)
                {
                    worstDrawTurn = turns.Max();
                    worstDrawTurnAt = what;
                }
                int turnPop = PopIn(turns, 0.02f);
                if (turnPop >= 0)
                {
                    Broke("draw-cut turn pop", $"{what}: frame {turnPop + 1} turns the weapon {turns[turnPop]:0.000} rad, its neighbours' {MathF.Max(turnPop > 0 ? turns[turnPop - 1] : 0f, turnPop + 1 < turns.Count ? turns[turnPop + 1] : 0f):0.000} - a pop");
                }
                int movePop = PopIn(moves, 0.02f);
                if (movePop >= 0)
                {
                    Broke("draw-cut point pop", $"{what}: frame {movePop + 1} moves a point of the weapon {moves[movePop] * 100f:0.0} cm, its neighbours' {MathF.Max(movePop > 0 ? moves[movePop - 1] : 0f, movePop + 1 < moves.Count ? moves[movePop + 1] : 0f) * 100f:0.0} cm - a pop");
                }
            }
        }

        // Summaries print before failures are reported, so the extremes show even on a failing
        // run.
        Console.WriteLine($"    the draw-cut's glide at 60 fps (six two-handers, standing and walking): the biggest turn in a frame {worstDrawTurn:0.000} rad ({worstDrawTurnAt}) - no pop by D2's rule");
        Console.WriteLine(
            $"    {heldFrames} frames with the weapon in the fist (six two-handers; put away and drawn from the carry, and put away from inside every blow's lead-out; standing and walking): " +
            $"the lowest solid point of a reach from the carry is {lowestFromCarry:0.000} m ({lowestFromCarryAt}), and a reach in a lead-out keeps it {lowestInLeadOut:0.000} m over the floor or the lead-out's own lowest ({lowestInLeadOutAt}); the spine is never nearer the torso or the head than {nearestBody * 100f:0.0} cm where it is clear of them ({nearestBodyAt}); " +
            $"over {shoulderFrames} frames with the hand at the shoulder or above, the blade passes the shoulder no nearer than {nearestShoulder * 100f:0.0} cm ({nearestShoulderAt})");
        Console.WriteLine($"    the glide (SheathHold.Route, held): {glideFrames} frames at 60 fps and {denseGlideFrames} at 480, {glideFramesInBody} of the 60 fps ones with the spine inside the torso or head box, the lowest solid point {lowestGlide:0.000} m ({lowestGlideAt}) against the floor's {GlideFloorMetres:0.000}");
        Console.WriteLine(
            $"    the dense pass held {denseGlides} glides with their hand-over ({slung.Count} shipped weapon(s) slung within 2 cm of the floor beside the six: {string.Join(", ", slung.Select(k => k.Id))}): the biggest turn in a 480th of a second {denseTurn:0.000} rad ({denseTurnAt}), the fastest point {denseMove * 100f:0.0} cm ({denseMoveAt}); " +
            $"at 60 fps over the whole reach the biggest turn in a frame is {turn60:0.000} rad ({turn60At}) and the fastest point {move60 * 100f:0.0} cm ({move60At}) - no pop by D2's rule; the hand-over: a hair from either end the route is at most {seamGap * 1000f:0.00} mm from it ({seamGapAt})");
        // The depth and frame are added only when at least one lead-out frame went in.
        string leadOutLine = $"    a reach pressed inside a lead-out (printed, not held): {leadOutInBody} frame(s) where it takes the spine into the torso or head box the lead-out alone keeps it out of";
        Console.WriteLine(leadOutLine + (leadOutInBody <= 0 ? "" : $", at most {leadOutDeepest * 100f:0.0} cm deep ({leadOutDeepestAt})"));

        // Each kind is reported once, with its count and the first frame's description.
        foreach (var (kind, (count, firstSeen)) in broken)
        {
            Fail($"{kind}: {count} frame(s) - the first: {firstSeen}");
        }
        // Beyond having no faults, the run must cover enough: at least 504 held frames, some
        // shoulder frames, at least 720 dense glide frames and one slung weapon. A run that
        // samples too little fails even with no faults.
        return broken.Count == 0 && heldFrames >= 504 && shoulderFrames > 0 && denseGlideFrames >= 720 && slung.Count > 0;

        // Counts every hit of a kind but keeps only the first detail; later details are dropped.
        void Broke(string kind, string detail)
        {
            broken[kind] = broken.TryGetValue(kind, out var seen) ? (seen.Item1 + 1, seen.Item2) : (1, detail);
        }
    }
}
