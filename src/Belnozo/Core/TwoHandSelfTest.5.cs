using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// Self-checks of the two-hand carry, guard and reaches. For every two-hander this drives the
/// character into the pose the game gives it and measures the weapon against the body in the
/// world's own units.
/// </summary>
public static partial class TwoHandSelfTest
{
    /// <summary>
    /// The carried weapon stands at the dial's elevation and clears the left arm, the torso and
    /// the head. Every guard stands in its range, clear of the head and the torso, with the left
    /// hand on the hilt.
    /// </summary>
    private static bool CarryAndGuardClearTheBody()
    {
        CombatConfig config = CombatTuning.Current;
        var (torsoLow, torsoHigh, headLow, headHigh) = BodyBoxes();

        // Every carried pose, walked and not.
        float nearest = float.MaxValue;
        string at = "";
        float steadiest = 0f;
        float aHand = 0f;
        foreach (Kit kit in EveryTwoHander())
        {
            foreach (float walk in new[] { 0f, 1f })
            {
                CharacterState state = StateOf(kit, walk: walk);
                CharacterRig.RigMatrices m = Draw(kit, state);

                List<Vector3> blade = SpineSamples(kit, m, 48).ToList();
                Vector3 along = Vector3.Normalize(blade[^1] - blade[0]);

                // The dial names the carry's angle off vertical. An axe has a dial of its own.
                if (walk == 0f)
                {
                    float wanted = Belnozo.Entities.SwingSets.AxeFamily(kit.Set)
                        ? config.TwoHandCarryPitchAxe
                        : config.TwoHandCarryPitch;
                    // Acos of the blade direction's Y gives the angle off vertical: 0 is straight
                    // up, pi/2 is level. The clamp keeps rounding just past 1 from producing NaN.
                    float elevation = MathF.Acos(Math.Clamp(along.Y, -1f, 1f));
                    steadiest = MathF.Max(steadiest, MathF.Abs(elevation - wanted));
                    // 0.06981317 rad is 4 degrees, the limit the failure message names; the carry
                    // must hold the dial's angle to within that.
                    if (MathF.Abs(elevation - wanted) > 0.06981317f)
                        return Fail($"{kit.Id}: the carried blade stands {elevation:0.000} rad off vertical, " +
                                    $"the dial says {wanted:0.000} (within 4 degrees)");
                }

                (float room, string part, float held) = BodyClearance(kit, m);
                if (room < 0f)
                    return Fail($"{kit.Id}, carried walking {walk}: the weapon runs {-room * 100f:0.0} cm " +
                                $"inside {part}");
                // Only the tightest clearance is kept, with where it happened, for the summary
                // line.
                if (room < nearest) { nearest = room; at = $"{kit.Id} carried walking {walk}, {part}"; }
                aHand = MathF.Max(aHand, held);
            }
        }

        // Every guard, walked and not.
        foreach (Kit kit in TwoHanders())
        {
            foreach (float guard in new[] { 1f, 0.5f, 0.1f })
            {
                foreach (float walk in new[] { 0f, 1f })
                {
                    CharacterState state = StateOf(kit, guard: guard, walk: walk);
                    CharacterRig.RigMatrices m = Draw(kit, state);

                    // The inverse of the body matrix takes world points into the body's frame,
                    // where the torso and head boxes are axis-aligned.
                    Matrix4x4.Invert(m.Body, out Matrix4x4 rot);
                    List<Vector3> blade = SpineSamples(kit, m, 48).ToList();
                    // Asin of Y gives the angle above the horizontal, so 90 is straight up; this
                    // is the reverse sense of the carry's elevation above.
                    float stands = MathF.Asin(Math.Clamp(Vector3.Normalize(blade[^1] - blade[0]).Y, -1f, 1f))
                                   * 180f / MathF.PI;

                    string context = $"{kit.Id} guard {guard}, walking {walk}";

                    // The spear's guard is across the body at 25 to 50, every other one is a
                    // high guard at 55 to 80.
                    bool spear = kit.Held == Archetype.Spear;
                    if (spear ? stands < 25f || stands > 50f : stands < 55f || stands > 80f)
                        return Fail($"{context}: the blade stands {stands:0.0} degrees up - the " +
                                    $"{(spear ? "spear's guard across the body is 25 to 50" : "high guard is 55 to 80")}");

                    // Inside the head is never a guard.
                    foreach (Vector3 p in blade)
                    {
                        // The position is taken off first, so only the body's rotation (and scale)
                        // is undone before the box test.
                        Vector3 local = Vector3.Transform(p - m.Position, rot);
                        if (Inside(local, headLow, headHigh, 0f))
                            return Fail($"{context}: the blade is inside the head");
                        if (Inside(local, torsoLow, torsoHigh, 0f))
                            return Fail($"{context}: the blade is inside the torso");
                    }

                    // The guard sets the other hand on the hilt, and its wrist is on it there.
                    CharacterRig.SupportHand? support = Rig.SupportHandOf(state, m.Pose, kit.Equipment, true,
                        inHand: kit.InHand);
                    // Only a full weight counts; a hand still blending onto the hilt, or no
                    // support hand at all, fails.
                    if (support is not { Weight: >= 0.999f })
                        return Fail($"{context}: the left hand is not on the hilt in the guard (weight " +
                                    $"{support?.Weight:0.00})");
                    // The wrist gap counts as on the hilt within 0.01 world units once halved; the
                    // halving matches the other places that turn rig lengths into world units.
                    if ((LeftHand(m) - SpineBelowFist(kit, m, Span(kit, 1f), 0f)).Length() / 2f > 0.01f)
                        return Fail($"{context}: the left wrist is off the hilt");
                }
            }
        }

        // The summary turns the largest carry error back into degrees and the clearance into
        // centimetres.
        Console.WriteLine($"    carry: the elevation is the dial's within {steadiest * 180f / MathF.PI:0.0} " +
                          $"degrees (limit 4), and the weapon is never nearer the left arm, the torso or the " +
                          $"head than {nearest * 100f:0.0} cm ({at}), and the holding arm hides at most " +
                          $"{aHand * 100f:0} cm of it (the fist and the forearm it rises out of)");
        return true;
    }

    private static float DistanceToBox(Vector3 p, Vector3 low, Vector3 high)
    {
        // Each axis contributes how far the point lies outside the slab, or zero inside it; for a
        // point inside the box all three are zero and the distance is 0.
        float dx = MathF.Max(MathF.Max(low.X - p.X, 0f), p.X - high.X);
        float dy = MathF.Max(MathF.Max(low.Y - p.Y, 0f), p.Y - high.Y);
        float dz = MathF.Max(MathF.Max(low.Z - p.Z, 0f), p.Z - high.Z);
        return MathF.Sqrt(dx * dx + dy * dy + dz * dz);
    }

    /// <summary>The blade's world-space points, from the fist to the model's own end.</summary>
    private static IEnumerable<Vector3> BladeSamples(Kit kit, CharacterRig.RigMatrices m, int n = 32)
    {
        float scale = kit.Frame.Scale * kit.Scale;
        // The spine starts at the fist, moved along the model's Y by Scoot divided by the combined
        // scale so that the offset is applied in world size, not model size.
        float fist = kit.Frame.LocalPivot.Y + Scoot(kit) / scale;
        for (int i = 0; i <= n; i++)
            yield return Vector3.Transform(
                new Vector3(kit.Frame.LocalPivot.X,
                    float.Lerp(fist, kit.Frame.FilledHigh.Y, (float)i / n),
                    kit.Frame.LocalPivot.Z),
                m.Weapon!.Value) + m.WeaponOrigin;
    }

    /// <summary>
    /// The frames a reach passes: how far the body has moved and how far the blade turns
    /// between samples.
    /// </summary>
    private static IEnumerable<ReachFrame> SheatheFrames(Kit kit, bool drawing, float walk, float phase,
        Func<int, SwingCue>? cue = null, int perFrame = 1)
    {
        CharacterState state = StateOf(kit, cue,
            drawing ? CharacterRig.DrawRaise : CharacterRig.SheatheRaise, walk: walk, phase: phase);
        List<(Vector3 pos, Matrix4x4 blade)> was = new();

        // Three steps per chain link times perFrame, plus 8 spare, is the most frames a reach may
        // take; the loop normally ends early on done.
        for (int i = 0; i <= SwingSets.ChainLength(kit.Set, CombatTuning.Current) * 3 * perFrame + 8; i++)
        {
            CharacterRig.RigMatrices m = Draw(kit, state);
            was.Add((m.Position, m.Blade ?? Matrix4x4.Identity));
            int over = i / perFrame;
            // A draw is done once three steps per engagement have passed; a put-away is done when
            // the engagement reaches T 1.
            bool done = drawing ? over / 3 >= state.Engagements : state.Engaged is { T: >= 1f };
            if (done) break;
            // float.Epsilon, not zero, stands in for no engagement so the next state sees a start
            // just above nothing.
            float previous = state.Engaged?.T ?? float.Epsilon;
            state = StateOf(kit, cue, state.Sheathe.T, drawing, over / (float)SwingSets.ChainLength(kit.Set, CombatTuning.Current),
                walk, phase, walk <= 0f && state.Engaged is { T: > 0f } ? previous * 0.99f : previous,
                wasEngaged: state.Engaged is { T: > 0f });
        }

        for (int i = 0; i < was.Count; i++)
        {
            // Positions are scaled by Rig.Scale and halved to give world units, the same
            // conversion used for the blade's clearance.
            float distance = (was[i].pos - was[0].pos).Length() * Rig.Scale / 2f;
            float angle = i == 0 ? 0f : TurnOf(was[i - 1].blade, was[i].blade);
            float prev = i == 0 ? 0f : (was[i].pos - was[i - 1].pos).Length() * Rig.Scale / 2f;
            float next = i + 1 < was.Count ? TurnOf(was[i].blade, was[i + 1].blade) : 0f;
            // t runs 0 to 1 over the recorded frames; Math.Max guards the division when only one
            // frame was recorded.
            yield return new ReachFrame(i / (float)Math.Max(1, was.Count - 1), distance, angle,
                prev, next);
        }
    }

    /// <summary>
    /// Every reach to check: the plain put-away and draw, and a put-away begun from each blow's
    /// lead-out.
    /// </summary>
    private static IEnumerable<(string what, IEnumerable<ReachFrame> frames)> Reaches(Kit kit, float walk, float phase)
    {
        yield return ("put away", SheatheFrames(kit, drawing: false, walk: walk, phase: phase, perFrame: 1));
        yield return ("drawn", SheatheFrames(kit, drawing: true, walk: walk, phase: phase, perFrame: 1));

        float lead = CombatTuning.Current.SwingLeadSecondsTwoHand;
        int length = SwingSets.ChainLength(kit.Set, CombatTuning.Current);
        for (int b = 0; b < length; b++)
        {
            int blow = SwingSets.BlowAt(kit.Set, b, length);

            // A put away begun at the start of the blow's lead-out and half way through it.
            float[] depths = { 0f, 0.5f };
            foreach (float pressedAt in depths)
            {
                yield return ($"put away from {Name(kit.Set, blow)}'s lead-out at {pressedAt:0.0} of it",
                    SheatheFrames(kit, drawing: false, walk: walk, phase: phase,
                        cue: i => LeadCue(kit.Set, blow, 1f, pressedAt * lead + i / 60f, lead)));
            }
        }
    }

    /// <summary>
    /// The whole reach, one pose every <paramref name="perFrame"/> frames.
    /// </summary>
    private static IEnumerable<(float t, Matrix4x4 blade, Vector3 position, bool engaged, float? nearest,
        CharacterRig.RigMatrices body)>
        WholeReach(Kit kit, bool drawing, float walk, float phase, int perFrame)
    {
        CharacterState state = StateOf(kit, i => LeadCue(kit.Set, 0,
            (i * perFrame + 1) / 60f),
            drawing ? CharacterRig.DrawRaise : CharacterRig.SheatheRaise, drawing, 0f, walk, phase, 1f);
        int ends = drawing ? SwingSets.ChainLength(kit.Set, CombatTuning.Current) * 3 : 0;
        // A put-away has no fixed length, so it runs up to 12 frames until the engagement reaches
        // T 1.
        for (int i = 0; i <= ends * perFrame + 12; i++)
        {
            CharacterRig.RigMatrices m = Draw(kit, state);
            int over = i / perFrame;
            bool done = drawing ? over >= ends : state.Engaged is { T: >= 1f };
            // An absent engagement reports T as 1.
            yield return (state.Engaged?.T ?? 1f, m.Blade ?? Matrix4x4.Identity, m.Position,
                state.Engaged is not null, state.Engaged?.Nearest, m);
            if (done) break;
            float previous = state.Engaged?.T ?? float.Epsilon;
            state = StateOf(kit, i => LeadCue(kit.Set, 0, (i * perFrame + 1) / 60f),
                state.Sheathe.T, drawing, over / (float)SwingSets.ChainLength(kit.Set, CombatTuning.Current),
                walk, phase, previous: previous, wasEngaged: state.Engaged is { T: > 0f });
        }
    }

    /// <summary>
    /// The angle between the rotations of two matrices, their scale left out.
    /// </summary>
    private static float TurnOf(Matrix4x4 a, Matrix4x4 b)
    {
        Matrix4x4 Unit(Matrix4x4 m)
        {
            // Normalising each basis row strips per-axis scale so that only the rotation is
            // compared.
            Vector3 x = Vector3.Normalize(new(m.M11, m.M12, m.M13));
            Vector3 y = Vector3.Normalize(new(m.M21, m.M22, m.M23));
            Vector3 z = Vector3.Normalize(new(m.M31, m.M32, m.M33));
            return new(x.X, x.Y, x.Z, 0, y.X, y.Y, y.Z, 0, z.X, z.Y, z.Z, 0, 0, 0, 0, 1);
        }
        a = Unit(a);
        b = Unit(b);
        // Summing the element-wise products of two rotation matrices gives the trace of their
        // relative rotation, which equals 1 + 2cos of the angle between them: identical rotations
        // give 3 and an angle of 0.
        float trace = a.M11 * b.M11 + a.M12 * b.M12 + a.M13 * b.M13
                    + a.M21 * b.M21 + a.M22 * b.M22 + a.M23 * b.M23
                    + a.M31 * b.M31 + a.M32 * b.M32 + a.M33 * b.M33;
        // The clamp keeps rounding outside [-1, 1] from producing NaN.
        return MathF.Acos(Math.Clamp((trace - 1f) * 0.5f, -1f, 1f));
    }

    /// <summary>
    /// The index of the first step that stands well above both its neighbours - the thing that
    /// reads as a pop - or -1.
    /// </summary>
    private static int PopIn(IReadOnlyList<float> steps, float slack)
    {
        for (int i = 0; i < steps.Count; i++)
        {
            // The ends compare against 0 on their missing side, so a single large first or last
            // step counts as a pop.
            float against = MathF.Max(i > 0 ? steps[i - 1] : 0f, i + 1 < steps.Count ? steps[i + 1] : 0f);
            // For example, with neighbours 0.02 and 0.03 and a slack of 0.01, a step above 0.055
            // is a pop.
            if (steps[i] > 1.5f * against + slack) return i;
        }
        return -1;
    }

    private static IEnumerable<Kit> SlungNearTheFloor()
    {
        foreach (Kit kit in TwoHanders())
        {
            // Weapons with nothing in the primary slot are yielded unchanged. The pose is set on
            // the kit's own equipment, so it holds for whatever uses the kit afterwards.
            if (kit.Equipment[Slots.Primary] is { } primary)
                primary.Pose = BodyPose.Sling;
            yield return kit;
        }
    }

    /// <summary>How deep a point is inside a box - its distance to the nearest face - or zero.</summary>
    private static float Depth(Vector3 p, Vector3 low, Vector3 high) =>
        Inside(p, low, high, 0f)
            ? MathF.Min(MathF.Min(MathF.Min(p.X - low.X, high.X - p.X), MathF.Min(p.Y - low.Y, high.Y - p.Y)),
                        MathF.Min(p.Z - low.Z, high.Z - p.Z))
            : 0f;

    /// <summary>
    /// How a drawn blade sits against the torso and the head for one pose: whether it is inside
    /// them, how near it comes and how deep it goes.
    /// </summary>
    private static ReachLook LookAt(Kit kit, CharacterRig.RigMatrices m, (Vector3 tLow, Vector3 tHigh, Vector3 hLow, Vector3 hHigh) boxes)
    {
        Matrix4x4.Invert(m.Body, out Matrix4x4 rot);
        bool inside = false;
        float nearest = float.MaxValue, truthPass = 0f;
        foreach (Vector3 p in SpineSamples(kit, m, 48))
        {
            Vector3 local = Vector3.Transform(p - m.Position, rot);
            if (Inside(local, boxes.tLow, boxes.tHigh, 0f) || Inside(local, boxes.hLow, boxes.hHigh, 0f))
                inside = true;
            // The deepest reach into either box, in world units; it stays zero while the blade is
            // outside both.
            truthPass = MathF.Max(truthPass, MathF.Max(Depth(local, boxes.tLow, boxes.tHigh),
                                                       Depth(local, boxes.hLow, boxes.hHigh)) * Rig.Scale / 2f);
            nearest = MathF.Min(nearest, MathF.Min(DistanceToBox(local, boxes.tLow, boxes.tHigh),
                                                   DistanceToBox(local, boxes.hLow, boxes.hHigh)) * Rig.Scale / 2f);
        }

        // With the hand at or above the shoulder, how near the blade comes to that shoulder.
        Vector3 shoulder = RightShoulder(m);
        // With the hand below the shoulder there is no shoulder clearance to report, so it is
        // null.
        float? upside = RightHand(m).Y < shoulder.Y
            ? null : BladeSamples(kit, m, 32).Min(s => (s - shoulder).Length()) / 2f;

        return new ReachLook(inside, nearest, LowestSolid(kit, m), upside, truthPass);
    }
}
