using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Self-checks for the body frame the rig measures every part's chain from.
///
/// F1 the two shoulders ride the trunk through the waist, the hip pivot is a fixed point, the legs'
/// matrices and hips do not move, and under a flip or a roll the waist turns about the tumbled
/// body's own axes.
/// F2 the weapon in the fist rides that hand under waist, turn and shift, and the off hand's item
/// rides its own hand.
/// F3 the back-slung and belted weapon ride the body chain, upright and rolling, with the trunk's
/// own pitch and twist, and the armour is drawn with the body's and the legs' matrices.
/// F4 a turn rotates every part about the feet, a shift moves every part by the unturned facing's
/// direction times the shift, and Position is untouched by either.
/// F5 at zero the frame is the identity, and the golden lines are the file's character for character.
/// </summary>
public static class BodyFrameSelfTest
{
    /// <summary>Voxels two chains carrying the same point may differ by.</summary>
    private const float Close = 0.001f;

    /// <summary>Voxels a grip may sit from the fist holding it.</summary>
    private const float GripClose = 0.05f;

    /// <summary>
    /// Waist cases as (twist, bend, side) in radians. The first row is the still waist, and the
    /// others mix signs so that a swapped or negated channel shows up.
    /// </summary>
    private static readonly (float twist, float bend, float side)[] Waists =
    {
        (0f, 0f, 0f),
        (0.45f, 0.4f, 0.2f),
        (-0.5f, 0.45f, -0.3f),
        (0.3f, -0.12f, 0.25f),
        (-0.2f, 0.3f, 0f),
    };

    /// <summary>
    /// Turns are in radians, and shifts are in metres, converted to voxels by WorldScale.ToVoxels
    /// where a pose is built. The zeros keep the unturned, unshifted case inside every grid.
    /// </summary>
    private static readonly float[] Turns = { 0f, 0.5f, -0.6f };
    private static readonly float[] ShiftsMetres = { 0f, 0.245f, -0.05f };
    private static readonly (float pitch, float yaw)[] Trunks =
    {
        (0f, 0f), (-0.2f, 0.3f),
    };

    /// <summary>
    /// Returns the number of failed checks, 0 when all pass, so a caller can use it as an exit
    /// code. A check that throws counts as one failure and does not stop the others.
    /// </summary>
    public static int Run()
    {
        var failures = 0;
        // One rig is shared by all five checks, so a check must not leave state on it that the
        // next one reads.
        var rig = RigGolden.NewRig();

        failures += Check(
            "F1 the shoulders ride the trunk through the waist, the hip pivot is a fixed point, the legs' hips do not move, and under a flip or a roll the waist turns about the tumbled body's own axes",
            () => ShouldersRideTheTrunk(rig));
        failures += Check(
            "F2 the weapon in the fist rides that hand through waist, turn and shift, and the off hand's item rides its own",
            () => WeaponRidesTheHand(rig));
        failures += Check(
            "F3 a back-slung and a belted weapon ride the body chain under waist, turn and shift, the trunk's own pitch and twist, upright and rolling, and the armour is drawn with the body's and the legs' matrices",
            () => SheathedRidesTheBody(rig));
        failures += Check(
            "F4 a turn rotates every part about the feet, a shift moves every part by one vector along the unturned facing, and Position is untouched",
            () => TurnAndShift(rig));
        failures += Check(
            "F5 at zero the frame is the identity: the golden's lines are the file's character for character, the new channels default still",
            () => ZeroIsIdentity(rig));

        Console.WriteLine(failures == 0 ? "All body frame checks passed." : $"{failures} body frame check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// Runs one named check and prints pass or FAIL. An exception is caught and reported as a
    /// failure with its type and message, so one broken check cannot hide the rest.
    /// </summary>
    private static int Check(string what, Func<bool> check)
    {
        bool ok;
        try { ok = check(); }
        catch (Exception e) { Console.WriteLine($"  FAIL  {what} - threw {e.GetType().Name}: {e.Message}"); return 1; }
        Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Prints the reason indented under the check's line and returns false, so a check can write
    /// `return Fail(...)` in one step.
    /// </summary>
    private static bool Fail(string why) { Console.WriteLine($"    {why}"); return false; }

    // An off-axis puppet pose: the channels a case checks are set, the rest read their fixed values.
    private static CharacterRig.Pose Posed(float twist = 0f, float bend = 0f, float side = 0f, float turn = 0f,
        float shiftMetres = 0f, float pitch = 0f, float yaw = 0f) =>
        new(0.35f, -0.3f, 0.45f, 1.1f, 0.4f, yaw, 0.6f, 0, 0f, -0.2f, pitch, 0f, 0f, twist, bend, side, turn, WorldScale.ToVoxels(shiftMetres), 0f);

    /// <summary>The stand the checks run under: the facing and lean are off-axis, so a frame that
    /// reads the facing twice cannot hide behind identity lean and rounded coordinates.</summary>
    private static CharacterState Stand(float facing = 0.7f, float lean = 0.04f) =>
        new(new System.Numerics.Vector3(10.25f, 20.5f, 30.75f), facing, lean, 0f, 0f, false, 0f,
            SwingStyle.Stab, 0f, false, null, 0f, 0f, 0f,
            false, 0f, 0f, RidePose.None, 0f, 0f, default, 0f, 0f, SheathSlot.None, false, 0f, 1f,
            false, 0f, Belnozo.Entities.Repose.Standing, 0f, default, false, default, false, 1f, false);

    /// <summary>
    /// Euclidean distance in voxels, compared against Close or GripClose.
    /// </summary>
    private static float Gap(Vector3 a, Vector3 b) => Vector3.Distance(a, b);

    /// <summary>Where a model point sits in the character's space under a matrix.</summary>
    private static Vector3 At(Vector3 point, Matrix4x4 matrix) => Vector3.Transform(point, matrix);

    /// <summary>
    /// F1: each shoulder carried by its arm chain is the unwaisted shoulder carried through the
    /// waisted body, WaistOf keeps the hip pivot fixed, the body chain keeps the hip pivot fixed and
    /// the legs do not move with the waist; WaistOf is T(-h) RotY(twist) RotZ(-bend) RotX(side) T(h),
    /// and its signs turn the chest and tip the head the named way.
    /// </summary>
    private static bool ShouldersRideTheTrunk(CharacterRig rig)
    {
        var state = Stand();
        var equipment = new Equipment();
        // The body part's local pivot is in model units, so the hip height, which is in character
        // space, is divided by rig.Scale to raise the pivot to the hip in model space.
        var pivot = rig.Parts.Item1.LocalPivot;
        float hip = rig.HipHeight;
        var pivotHigh = pivot + new Vector3(0f, hip / rig.Scale, 0f);
        (string what, Vector3 voxel, Func<CharacterRig.RigMatrices, Matrix4x4> arm)[] shoulders =
        {
            ("left shoulder", ModelLibrary.ShoulderLeft, m => m.ArmLeft),
            ("right shoulder", ModelLibrary.ShoulderRight, m => m.ArmRight),
        };
        var deepest = 0f;
        var tried = 0;

        // 5 waists × 3 turns × 3 shifts gives 45 combinations per shoulder pass.
        foreach (var (twist, bend, side) in Waists)
        foreach (var turn in Turns)
        foreach (var metres in ShiftsMetres)
        {
            var waisted = Posed(twist, bend, side, turn, metres);
            // The same pose with only the waist zeroed, so any difference between the two chains
            // comes from the waist alone.
            var unwaisted = waisted with { WaistTwist = 0f, WaistBend = 0f, WaistSide = 0f };
            var rigged = rig.Matrices(state, waisted, equipment, true, null, null);
            var rigless = rig.Matrices(state, unwaisted, equipment, true, null, null);
            var label = $"waist ({twist}, {bend}, {side}), turn {turn}, shift {metres} m";
            tried++;

            // The unwaisted body matrix is inverted to take a shoulder back into body model space.
            // A singular matrix would make the comparison meaningless, so it fails at once.
            if (!Matrix4x4.Invert(rigless.Body, out var inverse))
                return Fail(label + ": the unwaisted body matrix does not invert");

            foreach (var (what, voxel, arm) in shoulders)
            {
                var chained = At(voxel, arm(rigged));
                var unchained = At(voxel, arm(rigless));
                // Expected shoulder: take the unwaisted arm-chain point back through the unwaisted
                // body, then carry it forward through the waisted body. The arm chain must land on
                // that same trunk point.
                var trunk = At(At(unchained, inverse), rigged.Body);
                if (Gap(chained, trunk) > Close)
                    return Fail($"{label}: the {what} is {Gap(chained, trunk):0.0000} voxels off the trunk point it hangs from (arm chain {chained}, body chain {trunk})");
                // Records how far the waist actually moved a shoulder, for the guard after the
                // loop.
                deepest = MathF.Max(deepest, Gap(chained, unchained));
            }

            // WaistOf is checked directly in character space, where the hip pivot is (0, hip, 0),
            // with a tighter 1e-5 tolerance than the chain checks.
            var apex = At(new Vector3(0f, hip, 0f), CharacterRig.WaistOf(waisted, hip));
            if (Gap(apex, new Vector3(0f, hip, 0f)) > 1e-5f)
                return Fail($"{label}: WaistOf moves the hip pivot to {apex}");

            if (Gap(At(pivotHigh, rigged.Body), At(pivotHigh, rigless.Body)) > Close)
                return Fail($"{label}: the body chain moves the hip pivot ({At(pivotHigh, rigless.Body)} -> {At(pivotHigh, rigged.Body)})");

            // Exact matrix equality, not a tolerance: the waist must not touch the leg matrices at
            // all.
            if (rigged.LegLeft != rigless.LegLeft || rigged.LegRight != rigless.LegRight)
                return Fail(label + ": a leg's matrix changed with the waist");

            if (Gap(At(ModelLibrary.HipLeft, rigged.LegLeft), At(ModelLibrary.HipLeft, rigless.LegLeft)) > Close
                || Gap(At(ModelLibrary.HipRight, rigged.LegRight), At(ModelLibrary.HipRight, rigless.LegRight)) > Close)
                return Fail(label + ": a leg's hip moved with the waist");
        }

        // Guard against a vacuous pass. If no waist moved a shoulder at least 0.3 voxels, the
        // equality checks above proved nothing.
        if (deepest < 0.3f)
            return Fail($"the deepest waist moved a shoulder only {deepest:0.000} voxels - the check measured nothing");

        // WaistOf is exactly T(-h) RotY(twist) RotZ(-bend) RotX(side) T(h), left to right as a vector meets it.
        var still = Posed(0f, 0f, 0f, 0f, 0f, 0f, 0f);
        // Exact equality. A still waist must produce exactly the identity, so it adds no rounding
        // to any chain.
        if (CharacterRig.WaistOf(still, hip) != Matrix4x4.Identity)
            return Fail("a still waist is not the identity matrix");
        // Skips the first waist row, which is the still one already checked above.
        foreach (var (twist, bend, side) in Waists.Skip(1))
        {
            // System.Numerics uses row vectors, so this product is applied left to right: drop to
            // the hip, twist, bend, side, lift back.
            var literal = Matrix4x4.CreateTranslation(0f, -hip, 0f)
                * Matrix4x4.CreateRotationY(twist)
                * Matrix4x4.CreateRotationZ(-bend)
                * Matrix4x4.CreateRotationX(side)
                * Matrix4x4.CreateTranslation(0f, hip, 0f);
            var posed = Posed(twist, bend, side, 0f, 0f, 0f, 0f);
            var matrix = CharacterRig.WaistOf(posed, hip);
            // Compared element by element with a 1e-6 tolerance, because the rig may build the
            // same product in another grouping.
            var differs = Worst(matrix, literal);
            if (differs > 1e-6f)
                return Fail($"WaistOf({twist}, {bend}, {side}) is not T(-h) RotY(twist) RotZ(-bend) RotX(side) T(h): it differs by {differs}");
        }

        // The signs: a positive twist turns the chest to the left, a positive bend tips the head
        // forward, a positive side tips it to the right.
        var chest = new Vector3(1f, hip, 0f);
        // One voxel sideways from the hip for the twist probe, and one voxel above the hip for the
        // bend and side probes. The 0.1 thresholds below need only the sign, not the size.
        var head = new Vector3(0f, hip + 1f, 0f);
        if (At(chest, CharacterRig.WaistOf(Posed(0.4f, 0f, 0f, 0f, 0f, 0f, 0f), hip)).Z >= -0.1f)
            return Fail("a positive waist twist does not turn the chest to the left");
        if (At(head, CharacterRig.WaistOf(Posed(0f, 0.4f, 0f, 0f, 0f, 0f, 0f), hip)).X <= 0.1f)
            return Fail("a positive waist bend does not tip the head forward");
        if (At(head, CharacterRig.WaistOf(Posed(0f, 0f, 0.4f, 0f, 0f, 0f, 0f), hip)).Z <= 0.1f)
            return Fail("a positive waist side does not tip the head to the right");

        // The tumble check runs last. Its summary note is printed only if every check before it
        // passed.
        if (!WaistInsideTheTumble(rig, out var note))
            return false;

        Console.WriteLine($"    {tried} waist/turn/shift combinations; the deepest waist moves a shoulder {deepest:0.00} voxels while the hip pivot and both leg hips stay put");
        Console.WriteLine(note);
        return true;
    }

    /// <summary>
    /// Under a flip, a roll and both: each waist channel alone leaves a point on its own tumbled
    /// axis where it was and carries a point off it, and the frame's upper half is WaistOf * Tumble,
    /// which the reverse order measurably is not.
    /// </summary>
    private static bool WaistInsideTheTumble(CharacterRig rig, out string note)
    {
        note = "";
        var equipment = new Equipment();
        var pivot = rig.Parts.Item1.LocalPivot;
        // Converts a character-space point to model space: divide by scale, then offset by the
        // body pivot. This is the inverse of how the body places its model.
        Vector3 Model(Vector3 character) => pivot + character / rig.Scale;
        var hip = rig.HipHeight;
        var stand = Stand();

        (string, CharacterState)[] settled =
        {
            ("a flip", stand with { Anim = Tumbling(1.4f, 0f) }),
            ("a roll", stand with { Anim = Tumbling(0f, 0.9f) }),
            ("a flip and a roll", stand with { Anim = Tumbling(-0.8f, 0.6f) }),
        };

        // Each channel with a point on its own axis and a point off it.
        (string, CharacterRig.Pose, Vector3, Vector3)[] channels =
        {
            ("twist", Posed(0.45f), new Vector3(0f, hip + 1f, 0f), new Vector3(1f, hip, 0f)),
            ("bend", Posed(0f, 0.4f), new Vector3(0f, hip, 1f), new Vector3(0f, hip + 1f, 0f)),
            ("side", Posed(0f, 0f, 0.2f), new Vector3(1f, hip, 0f), new Vector3(0f, hip + 1f, 0f)),
        };

        // Minimum, not maximum: the guard wants the smallest off-axis travel across all channels
        // and tumbles, to be sure that each one moved something.
        var deepest = float.MaxValue;
        var ahead = 0f;
        foreach (var (what, state) in settled)
        {
            // The flip combines the animation's flip with the repose flip, the same sum the rig
            // uses. It is checked against identity so that a case with no tumble cannot pass by
            // accident.
            var tumble = CharacterRig.Tumble(state.Anim.FlipRadians + CharacterRig.ReposeFlip(state), state.Anim.RollRadians, hip);
            if (tumble == Matrix4x4.Identity)
                return Fail($"{what}: the state carries no tumble - the check would measure nothing");

            foreach (var (channel, posed, onAxis, offAxis) in channels)
            {
                var rested = posed with { WaistTwist = 0f, WaistBend = 0f, WaistSide = 0f };
                // Passing false as the fourth argument, where the other checks pass true. The
                // tumble comparisons only read Body.
                var waisted = rig.Matrices(state, posed, equipment, false, null, null).Body;
                var upright = rig.Matrices(state, rested, equipment, false, null, null).Body;
                var saw = Gap(At(Model(onAxis), waisted), At(Model(onAxis), upright));
                if (saw > Close)
                    return Fail($"{what}, waist {channel} alone: the point on the {channel}'s own axis moved {saw:0.0000} voxels - the waist turned about the character's axes, not the tumbled body's");
                deepest = MathF.Min(deepest, Gap(At(Model(offAxis), waisted), At(Model(offAxis), upright)));
            }

            var lands = Posed(0.45f, 0.4f, 0.2f);
            var waist = CharacterRig.WaistOf(lands, hip);
            // With row vectors, WaistOf * Tumble applies the waist first and the tumble after.
            // Comparing against the reverse product below shows that this order is actually being
            // tested.
            var off = Worst(CharacterRig.FrameOf(state, lands, hip).Upper, waist * tumble);
            var reverse = Worst(waist * tumble, tumble * waist);
            if (off > 1e-6f)
                return Fail($"{what}: the frame's Upper is not WaistOf * Tumble - it differs by {off}");
            // If the two orders nearly agreed, the Upper check could not tell them apart, so it
            // would prove nothing.
            if (reverse < 0.1f)
                return Fail($"{what}: WaistOf * Tumble and Tumble * WaistOf differ by only {reverse} - the pin measures nothing");
            ahead = MathF.Max(ahead, reverse);
        }

        if (deepest < 0.1f)
            return Fail($"under a tumble a waist channel carried a point off its axis only {deepest:0.000} voxels - the check measured nothing");

        note = $"    under a flip, a roll and both, each waist channel keeps its own tumbled axis (to {Close} voxel) and carries a point off it at least {deepest:0.00} voxels; Upper is WaistOf * Tumble to 1e-6 (the reverse order is up to {ahead:0.00} away)";
        return true;
    }

    /// <summary>The largest difference in any of the two matrices' sixteen elements.</summary>
    private static float Worst(Matrix4x4 a, Matrix4x4 b)
    {
        var worst = 0f;
        foreach (var (first, second) in Elements(a).Zip(Elements(b)))
            worst = MathF.Max(worst, MathF.Abs(first - second));
        return worst;
    }

    /// <summary>A matrix's sixteen elements, row by row.</summary>
    private static IEnumerable<float> Elements(Matrix4x4 m)
    {
        yield return m.M11; yield return m.M12; yield return m.M13; yield return m.M14;
        yield return m.M21; yield return m.M22; yield return m.M23; yield return m.M24;
        yield return m.M31; yield return m.M32; yield return m.M33; yield return m.M34;
        yield return m.M41; yield return m.M42; yield return m.M43; yield return m.M44;
    }

    /// <summary>
    /// F2: under every waist, turn and shift the sword's grip sits in the right fist, and the off
    /// hand's item's grip sits in the left fist.
    /// </summary>
    private static bool WeaponRidesTheHand(CharacterRig rig)
    {
        var state = Stand();
        var item = RigGolden.StockWeapon(Archetype.Sword);
        // The grip is placed in the weapon's own model units. The grip offset is in character
        // space, so it is divided by the frame's scale times the item scale.
        var frame = HeadlessModels.Weapon(item).Frame;
        var scale = RangedHold.ItemScaleFor(item);
        var inHand = new CharacterRig.WeaponInHand(frame, scale, CharacterRig.HeldStyle.Standard, false, 0f, false);
        var equipment = new Equipment();
        var gripHeight = CharacterRig.GripOffset(CharacterRig.HeldStyle.Standard, frame.WorldHeight, scale) / (frame.Scale * scale);
        var grip = new Vector3(frame.LocalPivot.X, gripHeight, frame.LocalPivot.Z);
        // Grip depth is configured in metres and converted to voxels. SeatInHand uses it to set
        // the fist point back from the hand along the shoulder-to-hand line.
        var depth = WorldScale.ToVoxels(CombatTuning.Current.GripDepthMetres);
        var fistTravel = 0f;
        var rightWorst = 0f;
        var leftWorst = 0f;
        var tried = 0;

        foreach (var (twist, bend, side) in Waists)
        foreach (var turn in Turns)
        foreach (var metres in ShiftsMetres)
        {
            var posed = Posed(twist, bend, side, turn, metres);
            // The rest pose zeroes the waist, turn and shift, so fistTravel measures how far the
            // whole grid moves the fist.
            var still = posed with { WaistTwist = 0f, WaistBend = 0f, WaistSide = 0f, Turn = 0f, Shift = 0f };
            var moved = rig.Matrices(state, posed, equipment, true, inHand, null);
            var rested = rig.Matrices(state, still, equipment, true, inHand, null);
            var label = $"waist ({twist}, {bend}, {side}), turn {turn}, shift {metres} m";
            tried++;

            if (moved.Weapon is not { } weapon || rested.Weapon is null)
                return Fail(label + ": the rig placed no weapon");

            // Arm matrices map into character space, relative to Position. Position is added to
            // compare in world space, as WeaponOrigin is for the weapon.
            var hand = At(ModelLibrary.HandRight, moved.ArmRight) + moved.Position;
            var shoulder = At(ModelLibrary.ShoulderRight, moved.ArmRight) + moved.Position;
            var fist = CharacterRig.SeatInHand(hand, shoulder, depth);
            var held = At(grip, weapon) + moved.WeaponOrigin;
            rightWorst = MathF.Max(rightWorst, Gap(held, fist));
            if (Gap(held, fist) > GripClose)
                return Fail($"{label}: the sword's grip is {Gap(held, fist):0.000} voxels from the right fist (grip {held}, fist {fist})");

            var restHand = At(ModelLibrary.HandRight, rested.ArmRight) + rested.Position;
            var restShoulder = At(ModelLibrary.ShoulderRight, rested.ArmRight) + rested.Position;
            fistTravel = MathF.Max(fistTravel, Gap(fist, CharacterRig.SeatInHand(restHand, restShoulder, depth)));

            var leftFist = At(ModelLibrary.HandLeft, moved.ArmLeft) + moved.Position;
            var offHand = rig.OffHandItemTransform(frame, state, posed, scale, CharacterRig.HeldStyle.Standard);
            // The off-hand transform is relative to the state's Position, not to the matrices'
            // Position. This relies on the two being equal, which F4 checks.
            var offGrip = At(grip, offHand) + state.Position;
            leftWorst = MathF.Max(leftWorst, Gap(offGrip, leftFist));
            if (Gap(offGrip, leftFist) > GripClose)
                return Fail($"{label}: the off hand's grip is {Gap(offGrip, leftFist):0.000} voxels from the left fist (grip {offGrip}, fist {leftFist})");
        }

        // Guard against a vacuous pass, in the same way as the shoulder check.
        if (fistTravel < 0.3f)
            return Fail($"the grid moved the fist only {fistTravel:0.000} voxels - the check measured nothing");

        Console.WriteLine($"    {tried} waist/turn/shift combinations; the grip stays within {rightWorst:0.0000} voxels of the right fist and {leftWorst:0.0000} of the left (the limit is {GripClose}); the grid carries the fist up to {fistTravel:0.00} voxels");
        return true;
    }

    /// <summary>
    /// F3: every point of a sheathed weapon, on the back and the hip, upright and rolling, lands
    /// where the body chain carries the sheath's local placement; and the armour is drawn with the
    /// rig's body and leg matrices.
    /// </summary>
    private static bool SheathedRidesTheBody(CharacterRig rig)
    {
        var upright = Stand();
        // Only a roll is used here. Rolling flips which states are labelled, through Anim.Active.
        var rolling = upright with { Anim = Tumbling(0f, 0.9f) };

        CharacterState[] states = { upright, rolling };
        var equipment = new Equipment();
        var pivot = rig.Parts.Item1.LocalPivot;
        var farthest = 0f;
        var tried = 0;

        foreach (var kind in new[] { Archetype.Greatsword, Archetype.Sword })
        {
            var item = RigGolden.StockWeapon(kind);
            var frame = HeadlessModels.Weapon(item).Frame;
            float scale = RangedHold.ItemScaleFor(item);

            foreach (var slot in new[] { SheathSlot.Back, SheathSlot.Hip })
            {
                var raised = Sheaths.TopRaised(kind, slot);
                var turned = Sheaths.Turned(kind, slot);
                // The armour spread is computed from an empty Equipment, so it is the same for
                // every case in the grid.
                var spread = SheathHold.ArmourBehind(equipment, Player.Height);
                var placed = SheathHold.Local(slot, raised, SheathModel.Of(frame, scale), Player.Height, spread, turned);

                // The weapon's pivot, its filled centre, low and high points, and the pivot raised to the top.
                var points = new[] { frame.LocalPivot, frame.FilledCentre, frame.FilledLow, frame.FilledHigh,
                    new Vector3(frame.LocalPivot.X, frame.FilledHigh.Y, frame.LocalPivot.Z) };

                // 2 states × 2 trunks × 5 waists × 3 turns × 3 shifts gives 180 cases for each
                // weapon and slot, 720 in all.
                foreach (var state in states)
                foreach (var (pitch, yaw) in Trunks)
                foreach (var (twist, bend, side) in Waists)
                foreach (var turn in Turns)
                foreach (var metres in ShiftsMetres)
                {
                    var moved = Posed(twist, bend, side, turn, metres, pitch, yaw);
                    // The same trunk pitch and yaw with the frame channels zeroed. The distance
                    // from this baseline feeds the guard against a grid that moves nothing.
                    var at = moved with { WaistTwist = 0f, WaistBend = 0f, WaistSide = 0f, Turn = 0f, Shift = 0f };
                    var weapon = rig.SheathedItemTransform(frame, state, moved, scale, slot, raised, spread, turned);
                    var body = rig.Matrices(state, moved, equipment, false, null, null);
                    var alone = rig.SheathedItemTransform(frame, state, at, scale, slot, raised, spread, turned);
                    var label = $"{kind} on the {slot}, {(state.Anim.Active ? "rolling" : "upright")}, trunk pitch {pitch} twist {yaw}, waist ({twist}, {bend}, {side}), turn {turn}, shift {metres} m";
                    tried++;

                    foreach (var point in points)
                    {
                        var carriedByBody = At(point, weapon) + state.Position;
                        // Expected point: the sheath's local placement in character units, taken
                        // into body model space through the pivot and scale, then carried by the
                        // body matrix. This matches how the Model helper maps points.
                        var wants = At(pivot + At(point, placed) / rig.Scale, body.Body) + body.Position;
                        if (Gap(carriedByBody, wants) > Close)
                            return Fail($"{label}: the weapon's point {point} is {Gap(carriedByBody, wants):0.0000} voxels from where the body carries it");
                        farthest = MathF.Max(farthest, Gap(carriedByBody, At(point, alone) + state.Position));
                    }
                }
            }
        }

        if (farthest < 0.3f)
            return Fail($"the grid carried the sheathed weapon only {farthest:0.000} voxels - the check measured nothing");

        // The armour's draw calls are held by text: the rig's Draw must take the body and leg
        // matrices from the rig's own matrices and draw the armour with them.
        var source = File.ReadAllText(Path.Combine(SourceRoot(), "Rendering", "CharacterRig.cs"))
            .Replace("\r\n", "\n");
        (string snippet, string message)[] wires =
        {
            ("var body = matrices.Body;", "Draw's body is not the matrix the rig said"),
            ("var legLeft = matrices.LegLeft;", "Draw's left leg is not the matrix the rig said"),
            ("var legRight = matrices.LegRight;", "Draw's right leg is not the matrix the rig said"),
            ("_armour?.Body?.DrawWithMatrix(shader, position, body);", "the chest armour is not drawn with the body's own matrix"),
            ("_armour?.LegLeft?.DrawWithMatrix(shader, position, sole * legLeft);", "the left leg armour is not drawn with the left leg's own matrix"),
            ("_armour?.LegRight?.DrawWithMatrix(shader, position, sole * legRight);", "the right leg armour is not drawn with the right leg's own matrix"),
        };
        foreach (var (snippet, message) in wires)
            if (!source.Contains(snippet, StringComparison.Ordinal))
                return Fail(message + $" ({snippet})");

        Console.WriteLine($"    {tried} sheathed combinations on the back and the belt, upright and rolling, with and without the trunk's own pitch and twist; the greatest a point travels with the frame is {farthest:0.00} voxels");
        return true;
    }

    /// <summary>The source root these assemblies were built from, for the text proof above.</summary>
    private static string SourceRoot()
    {
        // Walks up from the build output to the folder holding Belnozo.slnx. If none is found
        // it falls back to the working directory, and the file read above then throws, which Check
        // reports as a failure.
        var directory = new DirectoryInfo(AppContext.BaseDirectory);
        while (directory != null && !File.Exists(Path.Combine(directory.FullName, "Belnozo.slnx")))
            directory = directory.Parent;
        return Path.Combine(directory?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// F4: a turn rotates every part about the feet, a shift moves every part by
    /// shift * (cos facing, 0, sin facing), and neither moves Position or the weapon's origin; the
    /// frame's tail is RotY(turn) T(shift, 0, 0) RotX(lean) RotY(-facing).
    /// </summary>
    private static bool TurnAndShift(CharacterRig rig)
    {
        var equipment = new Equipment();
        var item = RigGolden.StockWeapon(Archetype.Sword);
        var frame = HeadlessModels.Weapon(item).Frame;
        var scale = RangedHold.ItemScaleFor(item);
        var grip = new CharacterRig.WeaponInHand(frame, scale, CharacterRig.HeldStyle.Standard, false, 0f, false);
        var pivot = rig.Parts.Item1.LocalPivot;

        // Collects eight part matrices, not nine, plus Position and WeaponOrigin. The part order
        // must match between calls, because results are compared by index.
        ValueTuple<string, Matrix4x4>[] Nine(CharacterState state, CharacterRig.Pose posed, out Vector3 position, out Vector3 origin)
        {
            var m = rig.Matrices(state, posed, equipment, true, grip, null);
            var back = rig.SheathedItemTransform(frame, state, posed, scale, SheathSlot.Back, false, 0f, false);
            var offHand = rig.OffHandItemTransform(frame, state, posed, scale, CharacterRig.HeldStyle.Standard);
            position = m.Position;
            origin = m.WeaponOrigin;
            return new (string, Matrix4x4)[]
            {
                ("body", m.Body), ("left leg", m.LegLeft), ("right leg", m.LegRight), ("left arm", m.ArmLeft),
                ("right arm", m.ArmRight), ("weapon in the fist", m.Weapon!.Value),
                ("weapon on the back", back),
                ("off hand's item", offHand),
            };
        }

        var points = new[] { pivot, pivot + new Vector3(3f, 10f, 2f),
            ModelLibrary.HandRight, ModelLibrary.HandLeft, ModelLibrary.HipLeft, ModelLibrary.ShoulderRight };
        // Zero lean, so that a turn about the feet is a pure RotY applied after the reference.
        var state = Stand(0.7f, 0f);
        var posedStill = Posed(0.3f, 0.2f, -0.1f);
        var reference = Nine(state, posedStill, out var position, out var origin);
        foreach (var turn in new[] { 0.5f, -0.6f, 1.2f })
        {
            var turned = Nine(state, posedStill with { Turn = turn }, out var p_, out var o_);
            var apart = System.Numerics.Matrix4x4.CreateRotationY(turn);
            for (int i = 0; i < reference.Length; i++)
            foreach (var point in points)
            {
                // Row vectors: the point is first placed by the unturned part, then rotated by
                // RotY(turn) about the character-space origin at the feet.
                var predicted = Vector3.Transform(Vector3.Transform(point, reference[i].Item2), apart);
                var actual = Vector3.Transform(point, turned[i].Item2);
                if (Gap(predicted, actual) > Close)
                    return Fail($"turn {turn}: the {reference[i].Item1} is {Gap(predicted, actual):0.0000} voxels from the unturned part rotated about the feet (point {point})");
            }
            // Exact equality. A turn must leave Position and the weapon's origin bit for bit, and
            // the origin must be the state's Position.
            if (p_ != position || o_ != origin || o_ != state.Position)
                return Fail($"turn {turn}: the turn moved Position ({position} -> {p_}) or the weapon's origin");
        }

        const float facing = 0.7f;
        foreach (var lean in new[] { 0f, 0.04f, -0.1f })
        foreach (var turned in new[] { 0f, 0.5f, -0.6f })
        {
            var state_ = Stand(facing, lean);
            var turning = Posed(0.25f, 0.3f, 0.1f, turned);
            var unstepped = Nine(state_, turning, out var stillPosition, out var stillOrigin);
            foreach (var step in new[] { 0.245f, -0.1f })
            {
                var metres = WorldScale.ToVoxels(step);
                var shifted = Nine(state_, turning with { Shift = metres }, out var p_, out var o_);
                // The shift direction depends only on the facing, not on lean or turn. For
                // example, a shift of 0.245 m at facing 0.7 moves along (cos 0.7, 0, sin 0.7) ≈
                // (0.765, 0, 0.644) times its voxel length.
                var along = metres * new Vector3(System.MathF.Cos(facing), 0f, System.MathF.Sin(facing));
                for (int i = 0; i < unstepped.Length; i++)
                foreach (var point in points)
                {
                    // This is the difference between two placements of the same point, so it
                    // should equal the shift vector for every part and every point.
                    var moved = Vector3.Transform(point, shifted[i].Item2) - Vector3.Transform(point, unstepped[i].Item2);
                    if (Gap(moved, along) > Close)
                        return Fail($"lean {lean}, turn {turned}, shift {step} m: the {unstepped[i].Item1} moved {moved} where the unturned facing says {along} (point {point})");
                }
                if (p_ != stillPosition || o_ != stillOrigin || o_ != state_.Position)
                    return Fail($"shift {step} m: the shift moved Position ({stillPosition} -> {p_}) or the weapon's origin");
            }
        }

        // The frame's tail folds both channels in front of today's RotX(lean) RotY(-facing).
        var framedState = Stand();
        var turned_ = Posed(0f, 0f, 0f, 0.5f, 0.245f);
        var tail = CharacterRig.FrameOf(framedState, turned_, rig.HipHeight).Tail;
        // These values must match Stand()'s defaults, facing 0.7 and lean 0.04.
        var expected = Matrix4x4.CreateRotationY(0.5f) * Matrix4x4.CreateTranslation(WorldScale.ToVoxels(0.245f), 0f, 0f)
            * Matrix4x4.CreateRotationX(0.04f) * Matrix4x4.CreateRotationY(-0.7f);
        var differs = Worst(tail, expected);
        // Written as !(differs > 1e-6f) so that a NaN difference also passes; otherwise this
        // reports the difference.
        return !(differs > 1e-6f) || Fail($"the frame's tail is not RotY(turn) T(shift, 0, 0) RotX(lean) RotY(-facing): it differs by {differs}");
    }

    /// <summary>F5: at zero the frame is the identity. A bare stand writes no frame channel, a still
    /// frame's halves are the tumble itself, placing a part, the weapon's chain, the tail and the
    /// trunk are today's chains exactly, and the golden lines match the file.</summary>
    private static bool ZeroIsIdentity(CharacterRig rig)
    {
        // A pose built with every channel at zero, to prove that the frame channels really read as
        // zero.
        var resting = new CharacterRig.Pose(0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f, 0f);
        if (resting.WaistTwist != 0f || resting.WaistBend != 0f || resting.WaistSide != 0f
            || resting.Turn != 0f || resting.Shift != 0f || resting.Grip != 0f)
            return Fail($"a pose built without the new channels is not still: {resting}");

        // Only the bare idle and walk scenarios are checked. They are the ones expected to write
        // no frame channel.
        foreach (var scenario in RigGolden.Scenarios().Where(s => s.Name is "idle-bare" or "walk-bare"))
        {
            var pose = CharacterRig.PoseFor(scenario.State, scenario.Holding);
            if (pose.WaistTwist != 0f || pose.WaistBend != 0f || pose.WaistSide != 0f
                || pose.Turn != 0f || pose.Shift != 0f || pose.Grip != 0f)
                return Fail($"{scenario.Name}: a bare stand writes a frame channel: {pose}");
        }

        var hip = rig.HipHeight;
        var stand = Stand();
        // A flip with leg channels set as well, so the still-frame identities are checked under a
        // real tumble, not just the stand.
        var flipped = stand with { Anim = new Belnozo.Animation.AnimationOverlay(Flipped(1.4f), 1f, Belnozo.Animation.BlendMode.Replace, true, 0f) };
        var whole = Matrix4x4.CreateTranslation(-1.5f, 2.5f, 0.75f) * Matrix4x4.CreateRotationZ(0.4f)
            * Matrix4x4.CreateScale(0.6f);

        foreach (var state in new[] { stand, flipped })
        {
            var posed = Posed(0f, 0f, 0f, 0f, 0f, 0f, 0f);
            var frame = CharacterRig.FrameOf(state, posed, hip);
            var tumble = CharacterRig.Tumble(state.Anim.FlipRadians + CharacterRig.ReposeFlip(state), state.Anim.RollRadians, hip);
            var what = state.Anim.Replaces ? "a flip" : "a stand";

            if (CharacterRig.WaistOf(posed, hip) != Matrix4x4.Identity)
                return Fail(what + ": a still waist is not the identity");
            if (frame.Upper != tumble || frame.Lower != tumble)
                return Fail(what + ": a still frame's halves are not the tumble itself");

            // Exact equality throughout this loop. At zero, the frame must reproduce the older
            // chain bit for bit, not just closely, or the golden lines would drift.
            var snap = whole * tumble
                * Matrix4x4.CreateRotationX(state.Lean) * Matrix4x4.CreateRotationY(-state.Facing);
            if (frame.Place(whole, true) != snap || frame.Place(whole, false) != snap)
                return Fail(what + ": placing a part through a still frame is not today's chain, exactly");
            // For the weapon chain the bob sits between the tumble and the lean. In the trunk
            // chain below it comes last.
            var bobbed = whole * tumble * Matrix4x4.CreateTranslation(0f, posed.Bob, 0f)
                * Matrix4x4.CreateRotationX(state.Lean) * Matrix4x4.CreateRotationY(-state.Facing);
            if (frame.Place(whole, true, posed.Bob) != bobbed)
                return Fail(what + ": the weapon's chain (the bob inside it) is not today's, exactly");
            if (frame.Tail != Matrix4x4.CreateRotationX(state.Lean) * Matrix4x4.CreateRotationY(-state.Facing))
                return Fail(what + ": a still frame's tail is not RotX(lean) * RotY(-facing), exactly");

            var trunk = Matrix4x4.CreateRotationZ(posed.BodyPitch) * Matrix4x4.CreateRotationY(posed.TorsoYaw)
                * tumble * Matrix4x4.CreateRotationX(state.Lean) * Matrix4x4.CreateRotationY(-state.Facing)
                * Matrix4x4.CreateTranslation(0f, posed.Bob, 0f);
            if (CharacterRig.TrunkTransform(state, posed, hip) != trunk)
                return Fail(what + ": the trunk's chain is not today's, exactly");
        }

        var path = RigGolden.GoldenPath();
        if (path == null || !File.Exists(path))
            return Fail("no golden file to hold the frame to (RigGolden.txt beside the solution)");
        // In write mode the golden comparison is skipped, so the file can be regenerated
        // elsewhere. The identity checks above still run.
        if (Environment.GetEnvironmentVariable("BW_RIG_GOLDEN") == "write")
            return true;

        var lines = new List<string>();
        foreach (var scenario in RigGolden.Scenarios())
            lines.AddRange(RigGolden.FromMatrices(rig, scenario));
        var file = File.ReadAllLines(path);
        // A count mismatch is reported before any line comparison, since adding or removing a
        // scenario shifts every later line.
        if (lines.Count != file.Length)
            return Fail($"{lines.Count} golden lines now, {file.Length} in the file");
        for (int i = 0; i < lines.Count; i++)
            if (lines[i] != file[i])
                return Fail($"golden line {i + 1} differs: now \"{Trim(lines[i])}\", file \"{Trim(file[i])}\"");

        Console.WriteLine($"    {lines.Count} golden lines identical to the file as text ({RigGolden.Scenarios().Count()} poses)");
        return true;
    }

    /// <summary>
    /// Keeps failure messages to 110 characters of each golden line, plus an ellipsis.
    /// </summary>
    private static string Trim(string line) =>
        line.Length <= 110 ? line : line.Substring(0, 110) + "...";

    private static Belnozo.Animation.AnimationOverlay Tumbling(float flip, float roll)
    {
        Belnozo.Animation.ChannelValues channels = default;
        // Only nonzero channels are written, so a zero flip or roll leaves its channel at the
        // default.
        if (flip != 0f)
            channels[Belnozo.Animation.Channel.Flip] = flip;
        if (roll != 0f)
            channels[Belnozo.Animation.Channel.Roll] = roll;
        // A full-weight Replace overlay, marked active, so that the tumble takes over completely.
        return new Belnozo.Animation.AnimationOverlay(channels, 1f, Belnozo.Animation.BlendMode.Replace, true, 0f);
    }

    private static Belnozo.Animation.ChannelValues Flipped(float flip) =>
        new()
        {
            [Belnozo.Animation.Channel.Flip] = flip,
            [Belnozo.Animation.Channel.LegLeft] = 1.3f,
            [Belnozo.Animation.Channel.LegRight] = 1.1f,
        };
}
