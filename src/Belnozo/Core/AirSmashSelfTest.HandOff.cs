using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core
{
    public static partial class AirSmashSelfTest
    {
        // One rendered frame: the same build the player samples, ground truths
        // and the airborne Recover's seek folded in. Stowed: the sword in the
        // scabbard the weapon-stowed contract may drop.
        private static DrawnFrame DrawnNow(Yard yard, Kit kit)
        {
            var p = yard.Player;
            var state = CharacterState.Of(p);
            state.Position = Vector3.Zero;
            state.Facing = RigFacing;
            var frame = Draw(kit, state);
            var what = $"{p.Smash}"
                + $"{(p.IsSwinging ? " + a blow" : "")}{(p.Blocking ? " + the guard" : "")}{(p.Sheathing ? " + the put-away" : "")}"
                + $"{(p.OnGround ? "" : " (in the air)")}";
            return new DrawnFrame(Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitY, frame.ArmRight)),
                frame.Weapon, p.WeaponStowed, what, frame.Pose.Grip);
        }

        // The same build with the state's swing cue cleared and its clip at
        // full weight (1). This is the dodge's (and run-on-clip's) own pose:
        // the target the hand-off eases the drawn pose toward from the
        // recovery's pose.
        private static DrawnFrame DrawnClipAlone(Yard yard, Kit kit)
        {
            var p = yard.Player;
            var state = CharacterState.Of(p);
            state.Position = Vector3.Zero;
            state.Facing = RigFacing;
            state.Cue = default;
            state.Anim = state.Anim with { Weight = 1f };
            var frame = Draw(kit, state);
            return new DrawnFrame(Vector3.Normalize(Vector3.TransformNormal(-Vector3.UnitY, frame.ArmRight)),
                frame.Weapon, p.WeaponStowed, "the clip alone", frame.Pose.Grip);
        }

        private static float TurnBetween(Matrix4x4 a, Matrix4x4 b)
        {
            Matrix4x4 Unit(Matrix4x4 m)
            {
                var x = Vector3.Normalize(new Vector3(m.M11, m.M12, m.M13));
                var y = Vector3.Normalize(new Vector3(m.M21, m.M22, m.M23));
                var z = Vector3.Normalize(new Vector3(m.M31, m.M32, m.M33));
                return new Matrix4x4(x.X, x.Y, x.Z, 0f, y.X, y.Y, y.Z, 0f, z.X, z.Y, z.Z, 0f, 0f, 0f, 0f, 1f);
            }
            a = Unit(a);
            b = Unit(b);
            var cos = (a.M11 * b.M11 + a.M12 * b.M12 + a.M13 * b.M13
                     + a.M21 * b.M21 + a.M22 * b.M22 + a.M23 * b.M23
                     + a.M31 * b.M31 + a.M32 * b.M32 + a.M33 * b.M33 - 1f) * 0.5f;
            // Normalising each axis first strips scale from both bases, so only rotation is
            // compared. The trace of the relative rotation gives cos θ = (trace − 1) / 2:
            // identical bases sum to 3, giving cos 1 and angle 0, and a half turn sums to −1,
            // giving cos −1 and π. The clamp keeps float drift past ±1 from turning Acos into NaN.
            return MathF.Acos(Math.Clamp(cos, -1f, 1f));
        }

        // A 60 fps pop in the drawn arm (or blade) across the frames listed: a
        // step well over the larger of the steps on either side of it.
        // Reports the step's frames counted from `zero`.
        private static string PopIn(IReadOnlyList<DrawnFrame> frames, int zero, int lastStep = int.MaxValue)
        {
            var arm = new List<float>();
            var blade = new List<float>();
            for (var i = 1; i < frames.Count; i++)
            {
                // The arm vectors are normalised when drawn, so the dot is the cosine of the
                // frame-to-frame turn. Clamping guards Acos against rounding just past 1.
                arm.Add(MathF.Acos(Math.Clamp(Vector3.Dot(frames[i - 1].Arm, frames[i].Arm), -1f, 1f)));
                // A blade step is NaN when either frame has no weapon matrix or shows the sword
                // stowed. The scabbard pose is not the held blade, so that step is neither judged
                // nor used as a neighbour.
                blade.Add(frames[i].Blade.HasValue && frames[i - 1].Blade.HasValue && !frames[i].Stowed && !frames[i - 1].Stowed
                    ? TurnBetween(frames[i - 1].Blade.Value, frames[i].Blade.Value) : float.NaN);
            }
            foreach (var (steps, name) in new[] { (arm, "arm"), (blade, "blade") })
            {
                // Steps are indexed from the first frame, so i − zero counts from the frame the
                // action lands. The scan stops lastStep frames past that point.
                for (var i = 0; i < steps.Count && i - zero <= lastStep; i++)
                {
                    if (float.IsNaN(steps[i])) continue;
                    // A missing or NaN neighbour counts as 0. A lone large step at either end of
                    // the run, or beside a stowed frame, is then measured against its one real
                    // neighbour.
                    var around = Math.Max(i > 0 && !float.IsNaN(steps[i - 1]) ? steps[i - 1] : 0f,
                                          i + 1 < steps.Count && !float.IsNaN(steps[i + 1]) ? steps[i + 1] : 0f);
                    // The 0.02 rad floor stops a tiny step beside two still frames from counting
                    // as a pop. With neighbours 0.10 and 0.04, a step must pass 1.5 × 0.10 + 0.02
                    // = 0.17 rad.
                    if (steps[i] > (1.5f * around + 0.02f))
                        return $"the drawn {name} steps {steps[i]:0.000} rad from frame {i - zero} to {i + 1 - zero}"
                             + $" (\"{frames[i].What}\" -> \"{frames[i + 1].What}\") against its neighbours' {around:0.000} - a pop";
                }
            }
            return null;
        }

        // P9b/P10R hand-offs, every seam: four standing looping swings (the
        // two-handed sword walking too - the smash hurries the recovery home
        // whether the body carries or holds the weapon, R8b) x a press held /
        // a tap / a guard / a sheathe / a jump / a dodge on the first frame
        // past the commit. Each one's first frame goes ahead without a pop of
        // the arm or the weapon, a guard goes up the frame it is pressed, the
        // refused guard resolves nothing, and the swing ends where the hurried
        // recovery ends (within the lead). A guard raised inside a
        // two-hander's recovery keeps the left hand on the haft (the guard
        // grip's seek) - R8b's seam.
        private static bool A5HandOff()
        {
            var config = CombatTuning.Current;
            var lead = config.SwingCutLeadSeconds;
            var dodgeFade = new List<string>();
            var cut = 0;
            var refusedGuards = 0;
            var gripStep = 0f;

            foreach (var (item, @set) in FourWeapons)
            {
                foreach (var walking in new[] { false, true })
                {
                    foreach (var action in (HandOffAction[])Enum.GetValues(typeof(HandOffAction)))
                    {
                        // the core matrix is the looping blow, standing (P10): a
                        // smash arms only a looping swing, so every seam below
                        // starts one. Walking runs for the two-handed sword
                        // alone - its legs-walking-upper-working carry (2b) is
                        // its own seam.
                        if (walking && @set != SwingSet.Sword2H) continue;
                        var weapon = Weapon(item);
                        var kit = KitOf(weapon);
                        using var yard = Landed(weapon);
                        Vector3? slow = walking ? new Vector3(1f, 0f, 0f) : null;
                        var what = $"{item}{(walking ? " walking" : "")}, {action} past the commit";
                        // run the recovery close to its commit so only a few
                        // frames remain when the action lands: the mid-swing
                        // frames, where the old pose sits far from the driven
                        // blade pose and a pop would show
                        while (yard.Player.Smash != SmashPhase.None && yard.Player.SmashSeconds < config.AirSmashRecoverCommitSeconds - 6.5f * Frame60)
                            yard.Frame(1f / 60f, false, false, slow, null, false, false);
                        var frames = new List<DrawnFrame> { DrawnNow(yard, kit) };
                        while (yard.Player.Smash != SmashPhase.None && yard.Player.SmashSeconds < config.AirSmashRecoverCommitSeconds)
                        {
                            yard.Frame(1f / 60f, false, false, slow, null, false, false);
                            frames.Add(DrawnNow(yard, kit));
                        }
                        var zero = frames.Count - 1;
                        // the recovery runs its own length, cut short only by
                        // the lead (a smash's swing absorbs a smaller frame's
                        // snap - the knockback gate's budget of a frame)
                        var recovery = config.AirSmashRecoverSeconds * (SwingSets.BothHands(set) ? config.AirSmashTwoHandScale : 1f);
                        var secondsLeft = recovery - yard.Player.SmashSeconds;
                        // Progress is remapped so 0.35 reads as 0 and 1 reads as 1, then eased.
                        // Progress 0.675 gives 0.5 before easing.
                        var slack = SwingContact.Ease(Math.Clamp((yard.Player.SmashProgress - 0.35f) / 0.65f, 0f, 1f));
                        // A hand-off only means something if the recovery still has more than the
                        // lead plus one frame to run. Otherwise there is nothing left to hurry,
                        // and the case is reported as a setup failure rather than passed.
                        if (yard.Player.Smash != SmashPhase.Recover || secondsLeft <= lead + Frame60)
                            return Say($"FLOOR: {what}: the recovery had {secondsLeft:0.000} s left at the commit - nothing to hurry");
                        // Past 0.7 of the way home the recovery pose already sits near the carry.
                        // A snap there would be too small for the pop check to catch, so the case
                        // is refused as a setup failure.
                        if (slack > 0.7f)
                            return Say($"FLOOR: {what}: the recovery's pose is {slack:0.00} of the way home at the commit - a pop would not show");
                        var id = yard.Player.SwingId;
                        const int maxFrames = 20;
                        var sawSwing = false;
                        switch (action)
                        {
                            case HandOffAction.Press:
                                yard.Press();
                                // Only the held press keeps the attack input down on the following
                                // frames. The tap releases after its one press.
                                sawSwing = true;
                                break;
                            case HandOffAction.Tap:
                                yard.Press();
                                break;
                            case HandOffAction.Guard:
                                yard.Player.HoldBlock(true);
                                break;
                            case HandOffAction.Sheathe:
                                yard.Player.TryToggleSheathe();
                                break;
                            case HandOffAction.Dodge:
                                yard.Player.TryDodge(Vector3.Zero, 0f, false);
                                break;
                        }
                        // a weapon that cannot guard goes nowhere - the refusal
                        // is checked on the press's own frame, like R6's
                        if (action == HandOffAction.Guard && !yard.Player.CanBlock)
                        {
                            // The refusal is checked before any frame runs. A weapon that cannot
                            // guard must not show Blocking even on the press's own frame.
                            if (yard.Player.Blocking)
                                return Say($"{what}: a weapon that cannot guard blocks at once");
                            for (var f = 0; f < maxFrames; f++)
                            {
                                yard.Frame(1f / 60f, false, false, slow, null, false, false);
                                if (yard.Player.Blocking)
                                    return Say($"{what}: a weapon that cannot guard raised the guard {f + 1} frames after the press");
                            }
                            // Refused guards are counted apart from the hand-offs and skip every
                            // pop and timing check below.
                            refusedGuards++;
                            continue;
                        }
                        if (action == HandOffAction.Guard && !yard.Player.Blocking)
                            return Say($"{what}: the guard did not go up on its own frame - it blocks at once");
                        // Zero means the action ended the smash on its own frame, before any Frame
                        // call. The dodge requires exactly this, and every other action fails on
                        // it.
                        int swingFrame = yard.Player.Smash == SmashPhase.None ? 0 : -1;
                        int swungFrame = yard.Player.SwingId != id ? 0 : -1;
                        int sheatheFrame = -1;
                        var airborneAtEnd = false;
                        DrawnFrame? dodgeClip = null;
                        for (var f = 1; f <= maxFrames; f++)
                        {
                            // The jump input is raised on the first frame only, so the body takes
                            // off once.
                            yard.Frame(1f / 60f, sawSwing, action == HandOffAction.Jump && f == 1, slow, null, false, false);
                            // the dodge commits on its own frame (Tick, like the
                            // app's update), so the clip - not the recovery's -
                            // owns the body throughout (R-d's owner overlay)
                            if (action == HandOffAction.Dodge) yard.Tick(1f / 60f);
                            frames.Add(DrawnNow(yard, kit));
                            // the first frame of the dodge's own clip (at full
                            // weight, like R7's clip owner) - its
                            // pose is the target the fade eases toward from the
                            // recovery's pose
                            if (action == HandOffAction.Dodge && f == 1) dodgeClip = DrawnClipAlone(yard, kit);
                            if (swingFrame < 0 && yard.Player.Smash == SmashPhase.None) { swingFrame = f; airborneAtEnd = !yard.Player.OnGround; }
                            if (swungFrame < 0 && yard.Player.SwingId != id) swungFrame = f;
                            if (sheatheFrame < 0 && yard.Player.Sheathing) sheatheFrame = f;
                        }
                        // Pop scanning stops three frames past the end of the swing, or past the
                        // whole window if the swing never ended. Later motion belongs to whatever
                        // followed and is not judged here.
                        var popNote = PopIn(frames, zero: zero, lastStep: (swingFrame < 0 ? maxFrames : swingFrame) + 3);
                        if (action == HandOffAction.Dodge)
                        {
                            // no mid-swing Gather step: the swing ended at once
                            // (the dodge cut the recovery)
                            if (swingFrame != 0)
                                return Say($"{what}: the dodge left the smash running - its clip owns the body, so it cuts the recovery");
                            // ... instead the fade (R-d's dodge seam = 2c's
                            // clip-resume model): on the dodge's frame the arm
                            // and the blade go toward the clip's own pose by at
                            // most 0.75 of the way (plus the clip's own speed),
                            // while the clip's pose really is far from the
                            // recovery's - the acceptance's two thresholds
                            if (dodgeClip is not { } cr)
                                return Say($"FLOOR: {what}: no clip-alone frame");
                            var a0 = frames[zero];
                            var a1 = frames[zero + 1];
                            // Two-handed sets get twice the allowance (0.5 against 0.25 rad) for
                            // the clip's own motion within a frame.
                            var speed = SwingSets.TwoHanded(set) ? 0.5f : 0.25f;
                            var armStep = MathF.Acos(Math.Clamp(Vector3.Dot(a0.Arm, a1.Arm), -1f, 1f));
                            var armClip = MathF.Acos(Math.Clamp(Vector3.Dot(a0.Arm, cr.Arm), -1f, 1f));
                            var bladeStep = TurnBetween(a0.Blade.Value, a1.Blade.Value);
                            var bladeClip = TurnBetween(a0.Blade.Value, cr.Blade.Value);
                            // With the clip's pose 1.0 rad from the recovery's, a one-handed arm
                            // may move at most 0.75 × 1.0 + 0.25 = 1.0 rad on the dodge's first
                            // frame.
                            if (armStep > 0.75f * armClip + speed)
                                return Say($"{what}: on the dodge's first frame the drawn arm has gone {armStep:0.000} rad from the recovery's pose, and the clip's own pose is {armClip:0.000} from it - over 0.75 of the way (plus {speed:0.00}): it snaps instead of fading from the recovery");
                            if (bladeStep > 0.75f * bladeClip + speed)
                                return Say($"{what}: on the dodge's first frame the drawn blade has gone {bladeStep:0.000} rad from the recovery's pose, and the clip's own pose is {bladeClip:0.000} from it - over 0.75 of the way (plus {speed:0.00}): it snaps instead of fading from the recovery");
                            // A fade share is logged only when the clip's arm is more than 0.5 rad
                            // away. Below that the ratio is noise. The blade ratio is written as 0
                            // when its clip distance falls under 0.05 rad.
                            if (armClip > 0.5f) dodgeFade.Add($"{item}{(walking ? " walking" : "")}: arm {armStep / armClip:0.00}, blade {(bladeClip > 0.05f ? bladeStep / bladeClip : 0f):0.00}");
                            cut++;
                            // A dodge skips the hurried-end timing checks, because it cuts the
                            // recovery instead of hurrying it.
                            continue;
                        }
                        if (popNote != null)
                            return Say($"{what} ({secondsLeft:0.000} s of the recovery left, its pose {slack:0.00} of the way home): {popNote}");
                        // the left hand does not pop off the haft when a guard
                        // is raised inside a two-hander's recovery (the guard
                        // grip's seek, R8b)
                        if (action == HandOffAction.Guard && SwingSets.BothHands(set))
                            for (var f = Math.Max(1, zero - 1); f < frames.Count; f++)
                            {
                                var gs = MathF.Abs(frames[f].Grip - frames[f - 1].Grip);
                                gripStep = MathF.Max(gripStep, gs);
                                if (gs > 0.2f)
                                    return Say($"{what}: the left hand's grip on the haft steps {gs:0.00} in one frame ({frames[f - 1].Grip:0.00} -> {frames[f].Grip:0.00}) as the guard goes up inside the recovery - it pops");
                            }
                        // The recovery must end within whichever is shorter, its remaining time or
                        // the lead, plus 1.5 frames of slack for step rounding.
                        var bound = MathF.Min(secondsLeft, lead) + 1.5f * Frame60;
                        if (swingFrame < 0 || swingFrame * Frame60 > bound)
                            return Say($"{what}: the smash ran on {(swingFrame < 0 ? "past 20 frames" : $"{swingFrame * Frame60:0.000} s")} after it - the recovery is hurried home within swingCutLeadSeconds ({lead:0.00} s) and a frame");
                        // Every action except the dodge must hurry the recovery, not end it on the
                        // same frame.
                        if (swingFrame == 0)
                            return Say($"{what}: the recovery was cut on the action's own frame - it is hurried home, not cut");
                        switch (action)
                        {
                            case HandOffAction.Press:
                            case HandOffAction.Tap:
                                // A press, held or tapped, must swing on exactly the frame the
                                // recovery reaches the carry, neither earlier nor later.
                                if (swungFrame != swingFrame)
                                    return Say($"{what}: the blow started {swungFrame} frames after the press and the recovery ended {swingFrame} frames after it - the {(action == HandOffAction.Tap ? "tapped (kept) " : "")}press swings on the frame the recovery reaches the carry");
                                break;
                            case HandOffAction.Sheathe:
                                if (sheatheFrame != swingFrame)
                                    return Say($"{what}: the put-away began {sheatheFrame} frames after H and the recovery ended {swingFrame} frames after it - it begins on the frame the recovery reaches the carry");
                                break;
                            case HandOffAction.Jump:
                                if (!airborneAtEnd)
                                    return Say($"{what}: the recovery ended on the ground, {swingFrame} frames after the take-off - a jump hurries it home in the air");
                                break;
                            case HandOffAction.Guard:
                                if (!yard.Player.Blocking)
                                    return Say($"{what}: the guard was not up {maxFrames} frames on");
                                break;
                        }
                        cut++;
                    }
                }
            }

            Console.WriteLine($"    {refusedGuards} guard presses past the commit on a weapon that cannot guard (the spear): refused, nothing hurried, nothing blocks");
            Console.WriteLine($"    {cut} hand-offs (four weapons standing, the two-handed sword walking too; a press held, a tap, a guard, a sheathe, a jump, a dodge) on the first frame past the commit: no pop of the arm or the blade, each goes ahead where the hurried recovery ends, within {lead:0.00} s");
            Console.WriteLine($"    the dodge (held, P10R R-d - its replace clip fades from the recovery's pose): its first frame goes this share of the way from the recovery's pose to the clip's - {string.Join("; ", dodgeFade)}");
            Console.WriteLine($"    the guard raised inside a two-hander's recovery (P10R R-b): the left hand's grip on the haft steps at most {gripStep:0.000} in a frame (the hand does not pop)");

            // P-26: the hurried recovery must not take the ground away from a
            // smash it just held for - neither when the press lands in the air
            // (inside a jump's hurry) nor when the body leaves the ground just
            // after it (the hurry the jump itself raised). Either way the body
            // is not grounded at the press, so the hold pays the whole flat 24.
            foreach (var airFirst in new[] { false, true })
            {
                // Each pass builds a fresh yard, so the two orders start from the same landed
                // smash and full stamina.
                using var yard = Landed(Weapon("stone_shortsword"));
                var what = airFirst ? "a press past the commit, a jump the next frame, held" : "a jump past the commit, a press in the air inside the hurried recovery, held";
                while (yard.Player.Smash != SmashPhase.None && yard.Player.SmashSeconds < config.AirSmashRecoverCommitSeconds)
                    yard.Frame(1f / 60f, false, false, null, null, false, false);
                if (yard.Player.Smash != SmashPhase.Recover) return Say($"FLOOR: {what}: the recovery was over at the commit");
                if (airFirst)
                {
                    yard.Press();
                    // This guard makes sure the press landed inside the recovery and hurried it,
                    // so the jump that follows happens during that hurry.
                    if (!yard.Player.RecoveryHurried) return Say($"FLOOR: {what}: the press did not hurry the recovery");
                    // The press and the jump share this frame. The attack stays held from here on.
                    yard.Frame(1f / 60f, true, true, null, null, false, false);
                }
                else
                {
                    yard.Frame(1f / 60f, false, true, null, null, false, false);
                    // A second frame lets the body leave the ground before the press is made.
                    yard.Frame(1f / 60f, false, false, null, null, false, false);
                    if (yard.Player.Smash != SmashPhase.Recover || yard.Player.OnGround)
                        return Say($"FLOOR: {what}: the recovery was not running in the air at the press ({yard.Player.Smash})");
                    yard.Press();
                }
                // Stamina is read at the press so the check below can tell a smash the bar could
                // not pay for apart from one that was never armed.
                var stamina = yard.Player.Stamina;
                var swingId = yard.Player.SwingId;
                var charged = false;
                var spent = 0f;
                for (var f = 0; f < 60 && !charged; f++)
                {
                    yard.Frame(1f / 60f, true, false, null, null, false, false);
                    if (yard.Player.Smash == SmashPhase.Gather) { charged = true; spent = yard.SmashSpend; }
                }
                if (!charged) return Say($"{what}: no smash - the hurried recovery took the press's smash away");
                // A swing id that changed before the Gather phase means the press swung instead of
                // holding toward a smash.
                if (yard.Player.SwingId != swingId) return Say($"{what}: the press swung before its smash ({yard.Player.SwingId - swingId}) - the hold is judged first");
                if (!Near(spent, 24f, SeekDigMetres)) return Say($"{what}: the smash took {Cost(spent)} - the press's swing never happened, so it is charged its whole 24");
                // This check follows the spend check, so a bar too low to pay 24 only reports a
                // setup failure.
                if (stamina < 24f) return Say($"FLOOR: {what}: the bar ({stamina:0.0}) could not pay");
            }
            Console.WriteLine("    out of a recovery past the commit: a press in the air inside a jump's hurry, and a press on the ground just before the jump, each arm the next smash (24, the swing absorbed)");
            return true;
        }

        // P9a: the hurried recovery runs out on the ground - a floor under
        // swingAirGraceSeconds, the gate's own rule for the air: a short step
        // down (under the grace) is no fall and the recovery runs its own
        // length, a real drop leaves the dig where the air leaves the smash. A
        // short ledge raises the roof the moment the air's grace runs out and
        // the recovery compresses into the lead. Neither landing pops the
        // held pose - the drawn frame is held across the land to the
        // recovery's end.
        private static bool A5GroundUnderTheRecovery()
        {
            var config = CombatTuning.Current;
            var grace = config.SwingAirGraceSeconds;
            var lead = config.SwingCutLeadSeconds;
            var lines = new List<string>();

            // The recovery is stretched to a full second so the body reaches the edge while the
            // recovery is still running.
            if (!Under(With(c => c.AirSmashRecoverSeconds = 1.0f), () =>
            {
                foreach (var item in new[] { "stone_shortsword", "iron_arming_sword" })
                    foreach (var (step, reopens) in new[] { (1, false), (8, true) })
                    {
                        var weapon = Weapon(item);
                        var kit = KitOf(weapon);
                        using var yard = new Yard(weapon, new DropWorld(201, step), 5f);
                        // The yard's start position is overwritten, placing the player just short
                        // of the edge and 5 m up in voxels.
                        yard.Player.TeleportTo(new Vector3(200.3f, 64f + WorldScale.ToVoxels(5f), 200.5f));
                        var recovery = CombatTuning.Current.AirSmashRecoverSeconds * (Belnozo.Entities.SwingSets.BothHands(Belnozo.Entities.SwingSets.Of(weapon)) ? CombatTuning.Current.AirSmashTwoHandScale : 1f);
                        var what = $"{item}, a {(reopens ? "ledge" : "step")} of {step} block{(step > 1 ? "s" : "")} in the recovery";

                        yard.Press();
                        // The edge walk starts only after the smash lands, so all the air time
                        // measured below falls inside the recovery.
                        for (var f = 0; f < 120 && yard.Impacts == 0; f++)
                            yard.Frame(1f / 60f, true, false, null, null, false, false);
                        if (yard.Impacts == 0) return Say($"FLOOR: {what}: the smash never landed");

                        // the recovery runs under a held direction, mid-swing
                        // frames then the home frames the land sits inside
                        var frames = new List<DrawnFrame> { DrawnNow(yard, kit) };
                        var offGround = 0f;
                        var longestOff = 0f;
                        var hurriedAfter = -1f;
                        var recoveryEnd = yard.Player.SmashSeconds;
                        var endedOff = -1f;
                        var ended = false;
                        for (var f = 0; f < 150 && !ended; f++)
                        {
                            yard.Frame(1f / 60f, false, false, new Vector3(1f, 0f, 0f), null, false, false);
                            // Air time resets on every grounded frame, so only the current
                            // unbroken airborne run is counted.
                            offGround = yard.Player.OnGround ? 0f : offGround + 1f / 60f;
                            longestOff = MathF.Max(longestOff, offGround);
                            // This records how long the body had been off the ground when the
                            // recovery first became hurried. A ledge expects about the grace
                            // period.
                            if (hurriedAfter < 0 && yard.Player.RecoveryHurried) hurriedAfter = offGround;
                            if (yard.Player.Smash == SmashPhase.None)
                            {
                                ended = true;
                                // Air time is recorded at the moment the recovery ends. Zero means
                                // it ended on the ground.
                                endedOff = offGround;
                                break;
                            }
                            // Updated only while the recovery runs, so this holds its last timer
                            // reading. A step must reach nearly the full length, within 1.5
                            // frames.
                            recoveryEnd = yard.Player.SmashSeconds;
                            frames.Add(DrawnNow(yard, kit));
                        }
                        if (!ended) return Say($"FLOOR: {what}: the recovery never ended");
                        if (longestOff <= 0f) return Say($"FLOOR: {what}: the body never left the ground - the edge was not reached inside the recovery");

                        // Counting from frame 0 covers the whole recovery, including both the land
                        // and the walk-off.
                        var pop = PopIn(frames, 0);
                        if (pop != null) return Say($"{what}: {pop}");

                        if (!reopens)
                        {
                            // a step under the grace closes no air: the recovery
                            // runs its own length
                            if (longestOff >= grace) return Say($"FLOOR: {what}: the step kept the body off the ground {longestOff:0.000} s - not shorter than the grace ({grace:0.000} s)");
                            if (hurriedAfter >= 0) return Say($"{what}: a step down ({longestOff:0.000} s off the ground) hurried the recovery - a fall shorter than swingAirGraceSeconds ({grace:0.00} s) is no fall");
                            if (recoveryEnd < recovery - 1.5f * Frame60) return Say($"{what}: the recovery ended {recoveryEnd:0.000} s after the landing, on a step down ({longestOff:0.000} s off the ground) - it runs its own {recovery:0.00} s");
                            lines.Add($"{item} step: off the ground {longestOff:0.000} s, the recovery ran its {recovery:0.00} s");
                        }
                        else
                        {
                            // a short ledge: the roof rises the instant the
                            // air's grace runs out and the recovery compresses
                            // to the lead there - about that long off the ground
                            if (hurriedAfter < 0) return Say($"{what}: the body was off the ground {longestOff:0.000} s and the recovery was never hurried - a real fall is the air's");
                            // Hurrying must start within about one frame of the grace running out,
                            // from one frame early to 1.5 frames late.
                            if (hurriedAfter < grace - Frame60 || hurriedAfter > grace + 1.5f * Frame60) return Say($"{what}: the recovery was hurried after {hurriedAfter:0.000} s off the ground - the grace is {grace:0.000} s");
                            if (endedOff <= 0f) return Say($"{what}: the hurried recovery ended on the ground - it ends in the air, within the lead");
                            if (endedOff - hurriedAfter > lead + 1.5f * Frame60) return Say($"{what}: the hurried recovery ran {endedOff - hurriedAfter:0.000} s - the lead is {lead:0.00} s");
                            lines.Add($"{item} ledge: hurried after {hurriedAfter:0.000} s off the ground, over {endedOff - hurriedAfter:0.000} s later");
                        }
                    }

                return true;
            })) return false;

            Console.WriteLine($"    {string.Join("; ", lines)} - no pop through any of them");
            return true;
        }

        // P10b: an edge swings through every strike the blade passes, nearest
        // to farthest along the blade (mob geometry with knockback disabled,
        // like the flanking fixture, so only the edge ordering is measured).

        private static Mob AddDummy(Yard yard, Vector3 feet)
        {
            // A fixed seed of 5 makes every dummy identical. The tuple argument sets the mob's own
            // parameters, which this code does not name.
            var mob = new Mob(MobKind.Skeleton, feet, 1, new Random(5), (400f, 1f, 1f));
            yard.Entities.AddMobForChecks(mob);
            return mob;
        }

        private static Mob AddAround(Yard yard, float gapMetres, float dx, float dz)
        {
            var along = MobKind.Skeleton.Width * 0.5f;
            // The gap is taken from the mob's centre, so half its width is added. The mob's near
            // side then stands gapMetres from the centre point.
            var gap = WorldScale.ToVoxels(gapMetres) + along;
            var stand = yard.Player.Position;
            return AddDummy(yard, new Vector3(stand.X + dx * gap, 64f, stand.Z + dz * gap));
        }

        private static Mob AddAround(Yard yard, float gapMetres, float dx, float dz, Vector3 centre)
        {
            var along = MobKind.Skeleton.Width * 0.5f;
            var gap = WorldScale.ToVoxels(gapMetres) + along;
            return AddDummy(yard, new Vector3(centre.X + dx * gap, 64f, centre.Z + dz * gap));
        }

        private static Vector3 StrikeOf(Yard yard, SwingSet set, ItemDefinition weapon)
        {
            var p = yard.Player;
            var feet = p.Position;
            // The smash is taken to land at the yard's floor height of 64, whatever the player's
            // current Y.
            feet.Y = 64f;
            return yard.Entities.SmashStrikePoint(new SmashImpact(feet, set, weapon, Ahead));
        }

        // Fires a smash and runs frames until it lands (or the frames run out).
        private static void SmashAndLand(Yard yard, int frames = 120)
        {
            yard.Press();
            for (var f = 0; f < frames && yard.Impacts == 0; f++)
                yard.Frame(1f / 60f, true, false, null, null, false, false);
        }

        private static ulong WorldHash(VoxelWorld world)
        {
            // This is FNV-1a 64-bit, the standard offset basis and prime. Each override is folded
            // in as one hashed word.
            ulong h = 14695981039346656037UL;
            // Sorting by key makes the hash independent of dictionary order, so equal worlds
            // always hash equal.
            foreach (var kv in world.Overrides.All.OrderBy(kv => kv.Key))
            {
                var (x, y, z) = kv.Key;
                // The three primes are the usual spatial-hash multipliers. Products are multiplied
                // in int and may wrap, which is allowed here.
                h = (h ^ unchecked((ulong)(x * 73856093 ^ y * 19349663 ^ z * 83492791 ^ (int)kv.Value))) * 1099511628211UL;
            }

            // The count is XORed in at the end. Two override sets that happen to collide on the
            // fold but differ in size still hash differently.
            return h ^ unchecked((ulong)world.Overrides.Count);
        }
    }
}
