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
    /// Every reach to check: the plain put-away and draw, and a put-away begun from each blow's
    /// lead-out.
    /// </summary>
    private static IEnumerable<(string what, IEnumerable<ReachFrame> frames)> Reaches(Kit kit, float walk, float phase)
    {
        yield return ("put away", Reaching(kit, drawing: false, walk: walk, phase: phase, cue: null, perFrame: 1));
        yield return ("drawn", Reaching(kit, drawing: true, walk: walk, phase: phase, cue: null, perFrame: 1));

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
                    Reaching(kit, drawing: false, walk: walk, phase: phase,
                        cue: i => LeadCue(kit.Set, blow, 1f, pressedAt * lead + i / 60f, lead), perFrame: 1));
            }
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
