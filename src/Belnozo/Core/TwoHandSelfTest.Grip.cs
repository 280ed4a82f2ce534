using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class TwoHandSelfTest
{
    /// <summary>
    /// The off hand of a two-handed weapon takes the haft as a blow winds up or a guard is raised, keeps it
    /// through chains and cuts, and lets go on the way back to the carry or when the weapon is put away.
    /// Over every drawn sequence the left hand may not move further in a frame than the ceiling allows,
    /// neither against the right fist nor on its way to the haft.
    /// </summary>
    private static bool TheGripComesAndGoes()
    {
        var config = CombatTuning.Current;
        int tested = 0, frames = 0;
        float worstGap = 0f, worstGapBefore = 0f, worstMove = 0f, worstMoveRaise = 0f, worstSpan = 0f;
        string worstGapAt = "", worstGapBeforeAt = "", worstMoveAt = "", worstMoveRaiseAt = "", worstSpanAt = "";
        foreach (var kit in TwoHanders())
        {
            var chain = SwingSets.ChainLength(kit.Set, config);
            var id = kit.Id;
            // At rest: the carry has no grip, the off hand is solved onto nothing, and the left arm is
            // the plain walking arm, whatever the walking phase is.
            foreach (var walk in new[] { 0f, 0.7f })
            {
                var o = kit;
                var carried = StateOf(o, walk: walk);
                var a = Draw(o, carried, true);
                // This is the reference arm, drawn with nothing equipped. The carry's left arm
                // must equal it exactly.
                var r = Draw(kit, StateOf(kit, walk: walk, sheath: SheathSlot.None), true);
                if (a.Pose.Grip != 0f)
                    return Fail($"{id}: the carry has a grip of {a.Pose.Grip}");
                // In the carry no support-hand solve may come back, even when interacting is asked
                // for.
                if (Rig.SupportHandOf(carried, a.Pose, kit.Equipment, true, kit.InHand) is not null)
                    return Fail($"{id}: the off hand is solved onto a weapon in the carry");
                if (a.ArmLeft != r.ArmLeft)
                    return Fail($"{id}: the left arm in the carry is not the walking arm (walking {walk})");
            }

            // Over every blow: the grip follows the smooth ramp of the wind-up, never lets go on the
            // way, and is full at the end of it.
            for (int b = 0; b < SwingContact.BlowCount(kit.Set); b++)
            {
                var (attack, _, _) = SwingContact.KeyTimes(kit.Set, b, BlowGroup.Blade, config);
                // Starting at -1 lets the first sample pass the never-lets-go check whatever its
                // grip.
                float lastGrip = -1f;
                for (int i = 0; i <= 120; i++)
                {
                    var age = i / 120f;
                    var m = Draw(kit, StateOf(kit, cue: BlowCue(kit.Set, b, ChainLengths(kit.Set)[0], null), swinging: true, progress: age), true);
                    var grip = m.Pose.Grip;
                    // The expected grip is the smooth ramp over the wind-up time. For example, at
                    // age 0.2 with a wind-up of 0.4 it is Smooth(0.5).
                    var expect = Smooth(age / attack);
                    if (MathF.Abs(grip - expect) > 1e-4f)
                        return Fail($"{id} {Name(kit.Set, b)} from the carry at {age:0.000}: grip {grip:0.0000}, the ramp says {expect:0.0000}");
                    if (grip < lastGrip - 1e-6f)
                        return Fail($"{id} {Name(kit.Set, b)}: the grip lets go at {age:0.000} ({lastGrip:0.000} -> {grip:0.000})");
                    lastGrip = grip;
                }
                // This also guards the ramp itself. If Smooth(1) were not exactly 1, a full grip
                // at the end could not be expected.
                if (Smooth(1f) != 1f || lastGrip < 0.9999f)
                    return Fail($"{id} {Name(kit.Set, b)}: the grip is {lastGrip:0.000} at the end of the blow");
            }

            // A chain is one swing: the grip never lets go between the blows of it.
            for (int k = 1; k < chain; k++)
            {
                var c = SwingSets.BlowAt(kit.Set, k, chain);
                var prev = SwingSets.BlowAt(kit.Set, k - 1, chain);
                for (int i = 0; i <= 60; i++)
                {
                    var m = Draw(kit, StateOf(kit, cue: BlowCue(kit.Set, c, chain, prev), swinging: true, progress: i / 60f), true);
                    // Every sample of a chained blow must stay at a full grip, from age 0 on,
                    // because the hand never leaves between blows.
                    if (m.Pose.Grip < 0.9999f)
                        return Fail($"{id} {Name(kit.Set, c)} chained from {Name(kit.Set, prev)} at {i / 60f:0.000}: the grip is {m.Pose.Grip:0.000} - the hand left the haft between blows");
                }
            }

            // A guard raised part of the way grips as far as it is raised; fully up it grips fully.
            foreach (var fraction in new[] { 0.25f, 0.5f, 0.75f })
            {
                // A partly raised guard grips linearly by how far it is raised, not along the
                // smooth ramp.
                var g = Draw(kit, StateOf(kit, RaiseCue(kit.Set, fraction), 0f, false, 0f, 1f), true);
                if (MathF.Abs(g.Pose.Grip - fraction) > 1e-4f)
                    return Fail($"{id}: the guard raised {fraction:0.00} has a grip of {g.Pose.Grip:0.000}");
            }
            var up = Draw(kit, StateOf(kit, default, 0f, false, 0f, 1f), true);
            if (up.Pose.Grip != 1f)
                return Fail($"{id}: the guard up has no grip");

            // A guard held for a while grips along the smooth ramp of the guard's grip time.
            foreach (var held in new[] { 0.02f, 0.05f, 0.10f, RaisedShoulderClearMetres, HandCeilingMetres, ApproachTripwireMetres })
            {
                var expect = Smooth(held / config.TwoHandGuardGripSeconds);
                var at = Draw(kit, StateOf(kit, RaiseFrame(kit.Set, held), 0f, false, 0f, 1f), true);
                if (MathF.Abs(at.Pose.Grip - expect) > 1e-4f)
                    return Fail($"{id}: a guard held {held:0.00} s has a grip of {at.Pose.Grip:0.0000}, smoothstep of {held:0.00}/{config.TwoHandGuardGripSeconds:0.00} is {expect:0.0000}");

                // A chained blow cut from the guard keeps the full grip, and a guard raised after a
                // lead-out starts the ramp over.
                var aim = SwingSets.BlowAt(kit.Set, 0, chain);
                var next = SwingSets.BlowAt(kit.Set, 1, chain);
                var from = new BlowEntry(EntryKind.Blow, kit.Set, aim, 1f, SheathSlot.None, 0f, 0f);
                // The cut is built from a blow already in flight at a full grip, so the guard must
                // not restart the ramp.
                var cut = LeadCue(kit.Set, next, 0.5f, held, config.SwingCutLeadSeconds, 1f, from, 1f) with { GuardHeld = held };
                var mid = Draw(kit, StateOf(kit, cut, 0f, false, 0f, 1f), true);
                if (mid.Pose.Grip < 0.9999f)
                    return Fail($"{id}: a guard that cut a chained blow lets go of the haft {held:0.00} s into it (grip {mid.Pose.Grip:0.000})");
                var opened = LeadCue(kit.Set, next, 1f, 0.5f + held, config.SwingLeadSecondsTwoHand);
                opened = opened with { GuardHeld = held };
                var fromGuard = Draw(kit, StateOf(kit, opened, 0f, false, 0f, 1f), true);
                // After a completed lead-out the guard starts from nothing, so its grip must match
                // the plain held-guard ramp.
                if (MathF.Abs(fromGuard.Pose.Grip - expect) > 1e-4f)
                    return Fail($"{id}: a guard raised after the lead-out ({held:0.00} s held) has a grip of {fromGuard.Pose.Grip:0.0000}, the walk's start says {expect:0.0000}");
            }

            // A fresh blow cut by the guard blends from its own grip toward a full grip over the
            // guard's grip time.
            {
                var (attack, _, _) = SwingContact.KeyTimes(kit.Set, SwingSets.BlowAt(kit.Set, 0, chain), BlowGroup.Blade, config);
                // The blow is cut at 40% of its wind-up, where its own ramp gives Smooth(0.4).
                var age = 0.4f * attack;
                var expected = Smooth(age / attack);
                foreach (var held in new[] { 0f, 0.05f, RaisedShoulderClearMetres })
                {
                    var cut = LeadCue(kit.Set, SwingSets.BlowAt(kit.Set, 0, chain), age, held, config.SwingCutLeadSeconds) with { GuardHeld = held };
                    var m = Draw(kit, StateOf(kit, cut, 0f, false, 0f, 1f), true);
                    // From the blow's grip at the cut to a full grip over the ease.
                    var atCut = 1f;
                    // With held 0 the wanted grip is exactly the blow's grip at the cut, and at
                    // the guard's full grip time it is 1.
                    var want = float.Lerp(expected, atCut, Smooth(held / config.TwoHandGuardGripSeconds));
                    if (MathF.Abs(m.Pose.Grip - want) > 1e-4f)
                        return Fail($"{id}: a fresh blow cut at {age:0.000} of its wind, the guard held {held:0.00} s: the grip is {m.Pose.Grip:0.0000}, from {expected:0.000} to 1 over {config.TwoHandGuardGripSeconds:0.00} s it is {want:0.0000}");
                }
            }

            // Over a lead-out to the carry the grip only loosens and is gone at its end; a blow cut
            // by the guard keeps the full grip.
            for (int b = 0; b < SwingContact.BlowCount(kit.Set); b++)
            {
                var lead = config.SwingLeadSecondsTwoHand;
                // Starting above any grip makes the first sample always pass the only-loosens
                // check.
                float last = 2f;
                for (int i = 0; i <= 26; i++)
                {
                    var age = lead * i / 26f;
                    var m = Draw(kit, StateOf(kit, cue: LeadCue(kit.Set, b, 1f, age, lead)), true);
                    var grip = m.Pose.Grip;
                    if (grip > last + 1e-6f)
                        return Fail($"{id} {Name(kit.Set, b)}: the grip comes back during a lead-out to the carry (age {age:0.000})");
                    last = grip;
                }
                // Near zero is enough at the end, since the grip need not reach exactly 0.
                if (last > 1e-3f)
                    return Fail($"{id} {Name(kit.Set, b)}: the grip is still {last:0.000} when the lead-out ends on the carry");

                // The blow is cut halfway through the cut lead, at blow age 0.6.
                var cut = LeadCue(kit.Set, b, 0.6f, config.SwingCutLeadSeconds * 0.5f, config.SwingCutLeadSeconds);
                var mid = Draw(kit, StateOf(kit, cut, 0f, false, 0f, 1f), true);
                if (mid.Pose.Grip < 0.9999f)
                    return Fail($"{id} {Name(kit.Set, b)}: a blow cut by the guard lets go of the haft on its way into the guard ({mid.Pose.Grip:0.000})");
            }

            // A stowed weapon has no grip, and while the weapon is reached to its place the grip only
            // loosens and is gone at the top.
            {
                var away = Draw(kit, StateOf(kit, stowed: true), false);
                if (away.Pose.Grip != 0f)
                    return Fail($"{id}: a stowed weapon has a grip");
                // -1 marks "no previous sample", and the check below skips it.
                float last = -1f;
                for (int i = 0; i <= 10; i++)
                {
                    // The last argument steps the reach for the back from 0 to 1 in tenths.
                    var m = Draw(kit, StateOf(kit, RaiseCue(kit.Set, 1f), 0f, false, 0f, 1f, i / 10f), true);
                    var grip = m.Pose.Grip;
                    if (last >= 0f && grip > last + 1e-6f)
                        return Fail($"{id}: the grip comes back while the weapon is reached to its place (reach {i / 10f:0.0})");
                    last = grip;
                }
                if (last > 1e-3f)
                    return Fail($"{id}: the grip is {last:0.000} at the top of the reach for the back");
            }

            // Through every sequence and every frame of each: the left hand moves no further than the
            // ceiling against the right fist, its own step stays under the ceiling wherever the haft it
            // closes on does, it never pops against its neighbouring frames, and its way to the haft
            // changes gradually.
            foreach (var walk in new[] { 0f, 1f })
                foreach (var (name, sequence) in Frames(kit, walk))
                {
                    var left = new List<Vector3>();
                    var right = new List<Vector3>();
                    var span = new List<Vector3>();
                    var grip = new List<Vector3>();
                    foreach (var m in sequence)
                    {
                        var rig = Draw(kit, m, true);
                        left.Add(LeftHand(rig));
                        right.Add(RightHand(rig));
                        // Where the off hand is closing to on the haft, below the fist by the grip's span.
                        span.Add(SpineBelowFist(kit, rig, Span(kit, rig.Pose.Grip, SlideOf(m)), 0f));
                        // This is the offset from the left hand to that spot. The slide checks
                        // below use its frame-to-frame change.
                        grip.Add(LeftHand(rig) - SpineBelowFist(kit, rig, Span(kit, rig.Pose.Grip, SlideOf(m)), 0f));
                    }
                    frames += sequence.Count;
                    tested++;
                    for (int i = 1; i < left.Count; i++)
                    {
                        var at = $"{id} {name}, walking {walk}, frame {i}";

                        // Where the haft the hand closes on moves no more than the ceiling in a frame,
                        // neither may the wrist; where the haft moves further, the wrist rides it and
                        // its largest step is only recorded.
                        var gripStep = (left[i] - left[i - 1]).Length() / 2f;
                        // The pop test compares this step with the steps on either side of it,
                        // never with itself. At the first or last frame the missing neighbour
                        // counts as 0.
                        var handStep = MathF.Max(i >= 2 ? (left[i - 1] - left[i - 2]).Length() / 2f : 0f, i + 1 < left.Count ? (left[i + 1] - left[i]).Length() / 2f : 0f);
                        var restStep = (right[i] - right[i - 1]).Length() / 2f;
                        var spanStep = (span[i] - span[i - 1]).Length() / 2f;
                        // This is the change of the left hand's offset from the right fist, so
                        // moving both hands together costs nothing.
                        var pulledBy = (left[i] - right[i] - (left[i - 1] - right[i - 1])).Length() / 2f;
                        if (pulledBy > worstGap) { worstGap = pulledBy; worstGapAt = at; }
                        // Where the haft the hand closes on moves more than the ceiling in one
                        // frame, the wrist step is only recorded as the worst "riding" step. It
                        // never fails the test.
                        if (spanStep > HandCeilingMetres)
                        {
                            if (gripStep > worstSpan) { worstSpan = gripStep; worstSpanAt = $"{at}, the haft {spanStep * 100f:0.0} cm"; }
                        }
                        else if (gripStep > worstGapBefore) { worstGapBefore = gripStep; worstGapBeforeAt = at; }
                        if (pulledBy > HandCeilingMetres)
                            return Fail($"{at}: the left hand moves {pulledBy * 100f:0.0} cm against the right fist in one frame - over {HandCeilingMetres * 100f:0} cm");
                        // The wrist ceiling is enforced only on frames where the haft itself stays
                        // within the ceiling.
                        if (spanStep <= HandCeilingMetres && gripStep > HandCeilingMetres)
                            return Fail($"{at}: the left wrist travels {gripStep * 100f:0.0} cm in a frame (the haft it closes on {spanStep * 100f:0.0}) - over {HandCeilingMetres * 100f:0} cm");
                        // A step may be at most twice the larger neighbouring step plus 0.01. With
                        // neighbours of 0.02 the limit is 0.05 (5 cm), and a step of 0.06 fails.
                        // The 0.01 lets small steps beside still frames pass.
                        if (gripStep > 2f * handStep + 0.01f)
                            return Fail($"{at}: the left wrist travels {gripStep * 100f:0.0} cm in a frame, its neighbours' {handStep * 100f:0.0} cm - it pops");

                        // And the way from the off hand to the spot on the haft it closes on.
                        var slide = (grip[i] - grip[i - 1]).Length() / 2f;
                        var slideNeighbour = MathF.Max(i >= 2 ? (grip[i - 1] - grip[i - 2]).Length() / 2f : 0f, i + 1 < grip.Count ? (grip[i + 1] - grip[i]).Length() / 2f : 0f);
                        // Worst slides in the guard sequence are recorded apart from those in
                        // blows, chains and cuts. Both are still held to the same tripwire.
                        var held = name == RaiseLabel;
                        if (held && slide > worstMoveRaise) { worstMoveRaise = slide; worstMoveRaiseAt = at; }
                        if (!held && slide > worstMove) { worstMove = slide; worstMoveAt = at; }
                        if (slide > ApproachTripwireMetres)
                            return Fail($"{at}: the left hand's way to the haft changes by {slide * 100f:0.0} cm in one frame - over {ApproachTripwireMetres * 100f:0} cm");
                        // This is the same pop rule as for the wrist, here applied to the
                        // hand-to-haft offset.
                        if (slide > 2f * slideNeighbour + 0.01f)
                            return Fail($"{at}: the left hand's way to the haft changes by {slide * 100f:0.0} cm, its neighbours' {slideNeighbour * 100f:0.0} - it pops");
                    }
                }
        }
        Console.WriteLine($"    {tested} sequences, {frames} frames at 60 fps (ceiling {HandCeilingMetres * 100f:0} cm a frame): the left hand moves at most {worstGap * 100f:0.0} cm a frame against the right fist ({worstGapAt}); its own frame is at most {worstGapBefore * 100f:0.0} cm wherever the haft it closes on moves {HandCeilingMetres * 100f:0} or less ({worstGapBeforeAt}), and {worstSpan * 100f:0.0} cm riding the haft through a strike ({worstSpanAt}); its distance from the haft changes by at most {worstMove * 100f:0.0} cm in a blow, a chain or a cut ({worstMoveAt}) and {worstMoveRaise * 100f:0.0} cm in a guard raised from the carry ({worstMoveRaiseAt}) - the hand crossing to it");
        // The test passes only if at least 48 sequences were checked, so an empty or short weapon
        // list fails even with no error.
        return tested >= 48;
    }

    /// <summary>
    /// The boxes around the body mesh's voxels: the torso below the shoulder line and the head from the
    /// shoulder line up.
    /// </summary>
    internal static (Vector3 bodyLow, Vector3 bodyHigh, Vector3 headLow, Vector3 headHigh) BodyBoxes()
    {
        var body = Rig.Parts.Item1.Mesh ?? throw new InvalidOperationException("no body mesh");
        float shoulder = ModelLibrary.ShoulderRight.Y;
        // The boxes start inverted. If no voxel falls on one side of the shoulder line, that box
        // stays inverted, and Inside is false for every point.
        var bodyLow = new Vector3(float.MaxValue);
        var bodyHigh = new Vector3(float.MinValue);
        var headLow = new Vector3(float.MaxValue);
        var headHigh = new Vector3(float.MinValue);
        foreach (var (mesh, offset) in body.Parts)
        {
            foreach (uint packed in mesh.OpaqueVertices)
            {
                // Each vertex packs x, y and z as 6-bit fields, bits 0-5, 6-11 and 12-17, so each
                // is 0 to 63 before the part offset.
                var voxel = offset + new Vector3(packed & 63u, (packed >> 6) & 63u, (packed >> 12) & 63u);
                // Voxels exactly at the shoulder height count toward the head.
                if (voxel.Y < shoulder)
                {
                    bodyLow = Vector3.Min(bodyLow, voxel);
                    bodyHigh = Vector3.Max(bodyHigh, voxel);
                }
                else
                {
                    headLow = Vector3.Min(headLow, voxel);
                    headHigh = Vector3.Max(headHigh, voxel);
                }
            }
        }
        return (bodyLow, bodyHigh, headLow, headHigh);
    }

    /// <summary>
    /// The bounds are strict, so a point on a face is outside. A positive margin shrinks the box on
    /// every side.
    /// </summary>
    internal static bool Inside(Vector3 p, Vector3 low, Vector3 high, float margin = 0f) =>
        p.X > low.X + margin && p.X < high.X - margin &&
        p.Y > low.Y + margin && p.Y < high.Y - margin &&
        p.Z > low.Z + margin && p.Z < high.Z - margin;

    /// <summary>The box around the voxels of the right or the left arm mesh.</summary>
    private static (Vector3 low, Vector3 high) ArmBox(bool right)
    {
        // The right arm is Item6 and the left arm is Item5 of the rig parts.
        var arm = (right ? Rig.Parts.Item6 : Rig.Parts.Item5).Mesh ?? throw new InvalidOperationException("no arm mesh");
        var low = new Vector3(float.MaxValue);
        var high = new Vector3(float.MinValue);
        foreach (var (mesh, offset) in arm.Parts)
        {
            foreach (uint packed in mesh.OpaqueVertices)
            {
                var voxel = offset + new Vector3(packed & 63u, (packed >> 6) & 63u, (packed >> 12) & 63u);
                low = Vector3.Min(low, voxel);
                high = Vector3.Max(high, voxel);
            }
        }
        return (low, high);
    }

    /// <summary>
    /// How clear the weapon's spine is of the torso, the head and the left arm - the distance to the
    /// nearest box, negative by the depth where the spine sinks into one - which part that is, and how
    /// much of the spine's length lies inside the right arm.
    /// </summary>
    private static (float clearance, string part, float atSpine) BodyClearance(Kit kit, CharacterRig.RigMatrices m)
    {
        var (bodyLow, bodyHigh, headLow, headHigh) = BodyBoxes();
        var (rightLow, rightHigh) = ArmBox(true);
        var (leftLow, leftHigh) = ArmBox(false);
        // The spine points are moved into each part's local space so that they can be compared
        // with the boxes built from that part's mesh.
        Matrix4x4.Invert(m.Body, out var bodyInv);
        Matrix4x4.Invert(m.ArmRight, out var rightInv);
        Matrix4x4.Invert(m.ArmLeft, out var leftInv);

        float best = float.MaxValue;
        string part = "";
        void Consider(Vector3 local, Vector3 low, Vector3 high, string name)
        {
            // Inside a box the clearance is negative by the depth to the nearest face. Outside it
            // is the distance to the box.
            float d = Inside(local, low, high) ? -DepthInBox(local, low, high)
                : DistanceToBox(local, low, high);
            // This uses the same conversion from mesh units as the rig scale, halved.
            d *= Rig.Scale / 2f;
            if (d < best) { best = d; part = name; }
        }
        var spine = SpineSamples(kit, m, 96).ToList();
        // This is the mean spacing of neighbouring samples, so it assumes evenly spaced samples.
        // The count inside the right arm times this approximates the length inside it.
        float toCm = (spine[^1] - spine[0]).Length() / (spine.Count - 1) / 2f;
        int overRight = 0;
        foreach (var point in spine)
        {
            var p = point - m.Position;
            Consider(Vector3.Transform(p, bodyInv), bodyLow, bodyHigh, "the torso");
            // The head box is in body space like the torso, so both use the body inverse.
            Consider(Vector3.Transform(p, bodyInv), headLow, headHigh, "the head");
            Consider(Vector3.Transform(p, leftInv), leftLow, leftHigh, "the left arm");
            // The right arm only adds to the length inside it and never to the clearance.
            if (Inside(Vector3.Transform(p, rightInv), rightLow, rightHigh))
                overRight++;
        }
        return (best, part, overRight * toCm);
    }

    private static float DepthInBox(Vector3 p, Vector3 low, Vector3 high) =>
        MathF.Min(MathF.Min(MathF.Min(p.X - low.X, high.X - p.X), MathF.Min(p.Y - low.Y, high.Y - p.Y)),
                  MathF.Min(p.Z - low.Z, high.Z - p.Z));

    /// <summary>
    /// Every melee weapon in the library that takes both hands, in id order, then the stock sword, axe
    /// and spear.
    /// </summary>
    private static IEnumerable<Kit> EveryTwoHander()
    {
        // Ordinal ordering keeps the id order the same regardless of culture.
        foreach (var item in Library.Weapons.OrderBy(i => i.Id, StringComparer.Ordinal))
            if (!Archetypes.IsRanged(item.Archetype) && SwingSets.BothHands(SwingSets.Of(item)))
                yield return KitOf(item.Id, item);
        // The stock sword, axe and spear follow every library weapon, even if matching library
        // entries were already yielded.
        yield return Stock(Archetype.Sword);
        yield return Stock(Archetype.Axe);
        yield return Stock(Archetype.Spear);
    }
}
