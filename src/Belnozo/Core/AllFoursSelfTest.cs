/*
 * Runs four checks of the all-fours gait against one built creature and prints a pass or FAIL line
 * for each. Run hands each check to Check, which turns a throw into a failure so later checks
 * still run, and adds up the failures. Every check builds its creature afresh with LongArms and
 * asks MobKind, MobParts, AllFoursGait or CreatureHold about it. A check stops at its first
 * mismatch through Fail, which prints why, except the arm check, which gathers every mismatch
 * first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The all-fours walk: a design that asks for it (in any case) stands up as a kind that walks on
/// every limb, the gait tips the body about its hips by a lean the arms settle at, the share of
/// that tilt comes on with the walk and goes while the creature strikes or aims, and the arms are
/// carried toward the lean by that share.
/// </summary>
public static class AllFoursSelfTest
{
    /// <summary>
    /// Returns the number of checks that failed, 0 when all pass.
    /// </summary>
    public static int Run()
    {
        var failed = 0;
        failed += Check("W1 the design decides: Gait \"AllFours\" (or \"allfours\") makes a kind that walks on all fours, no gait a kind that walks upright", TheDesignDecides);
        failed += Check("W2 the gait of a long-armed creature: both arms found, the lean between MinLean and MaxLean, the gap never below the ground, the hip on the legs' joints; a creature with no legs has no gait", TheGait);
        failed += Check("W3 the tilt's share: nothing upright, striking or aiming, rising with the walk and taken back by a replaced part (CreatureHold.AllFoursShare); the gait's own share is nothing under ShortShare and whole from 0.5", TheShare);
        failed += Check("W4 the tilt and the arms: the body turns by the lean times the share, an arm at share 0 swings with the walk and at share 1 hangs at the lean (give or take its sway), and an attached arm settles no higher than the gap", TheTiltAndTheArms);
        Console.WriteLine(failed == 0 ? "All all-fours checks passed." : $"{failed} all-fours check(s) FAILED.");
        return failed;
    }

    private static int Check(string what, Func<bool> check)
    {
        bool passed;
        // A check that throws counts as one failure and the run goes on to the next.
        try { passed = check(); }
        catch (Exception exception)
        {
            Console.WriteLine($"  FAIL  {what} - threw {exception.GetType().Name}: {exception.Message}");
            return 1;
        }
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Always returns false, so a check can write return ok || Fail(why) and print the reason only
    /// when ok is false.
    /// </summary>
    private static bool Fail(string why)
    {
        Console.WriteLine($"    {why}");
        return false;
    }

    /// <summary>
    /// A creature of a torso on two legs with two long arms hanging from its shoulders nearly to the
    /// ground, as an ape is built; <paramref name="legs"/> false marks no leg joints.
    /// </summary>
    private static MobBlueprint LongArms(string? gait, bool legs = true)
    {
        // The torso is a 4 by 13 block, columns 30 to 33 and rows 8 to 20, all at the same third
        // coordinate, 16.
        var design = new MobDesign { Name = "Long Arms" };
        for (int y = 8; y <= 20; y++)
            for (int x = 30; x <= 33; x++)
                design.Paint(x, y, 16, MobMaterial.Bone);
        // Two legs, in columns 30 and 33, run from row 0 up to the torso.
        for (int y = 0; y < 8; y++)
        {
            design.Paint(30, y, 16, MobMaterial.Bone);
            design.Paint(33, y, 16, MobMaterial.Bone);
        }
        // A shoulder either side, and an arm hanging from each down to row 2.
        design.Paint(34, 18, 16, MobMaterial.Bone);
        design.Paint(29, 18, 16, MobMaterial.Bone);
        // The arms, in columns 35 and 28, hang from row 18 down to row 2, two rows short of the
        // feet at row 0.
        for (int y = 18; y >= 2; y--)
        {
            design.Paint(35, y, 16, MobMaterial.Bone);
            design.Paint(28, y, 16, MobMaterial.Bone);
        }
        design.MarkFoot(30, 0, 16);
        // A refused joint throws, which Check reports as a failure of the calling check rather
        // than as a wrong result.
        if (!design.MarkJoint(MobJointKind.Arm, 34, 18, 16) || !design.MarkJoint(MobJointKind.Arm, 29, 18, 16))
            throw new InvalidOperationException("the fixture's arm joints were refused");
        // The leg joints sit at row 8, where the legs meet the torso, and TheGait checks the hip
        // against that row.
        if (legs && (!design.MarkJoint(MobJointKind.Leg, 30, 8, 16) || !design.MarkJoint(MobJointKind.Leg, 33, 8, 16)))
            throw new InvalidOperationException("the fixture's leg joints were refused");
        var print = design.ToBlueprint("long_arms", new MobBlueprint
        {
            HeightMetres = 1.6f, HealthPoints = 40, DamagePoints = 4,
            WalkSpeedMetres = 1.5f, ChaseSpeedMetres = 3f, AttackRangeMetres = 1f,
            AttackInterval = 1f, RangedInterval = 1f,
            Aggressive = true, Temper = MobTemper.Aggressive
        });
        // A null gait is stored as it is, which is how the checks build a design with no gait.
        print.Gait = gait!;
        return print;
    }

    private static AllFoursGait? GaitOf(MobBlueprint print) => AllFoursGait.For(MobParts.Split(print));

    private static bool TheDesignDecides()
    {
        // The first two cases expect all fours, for the constant and for a lower-case spelling.
        // The last two expect upright, for no gait and for another name.
        if (!MobKind.FromBlueprint(LongArms(MobBlueprint.AllFoursGait)).AllFours) return Fail("a design whose gait is AllFours stood up walking upright");
        if (!MobKind.FromBlueprint(LongArms("allfours")).AllFours) return Fail("the gait \"allfours\" was not read as AllFours: the match should ignore case");
        if (MobKind.FromBlueprint(LongArms(null)).AllFours) return Fail("a design with no gait stood up on all fours");
        return !MobKind.FromBlueprint(LongArms("Upright")).AllFours || Fail("a design with another gait stood up on all fours");
    }

    private static bool TheGait()
    {
        var parts = MobParts.Split(LongArms(MobBlueprint.AllFoursGait));
        // The fixture's own split is checked first, so a gait failure below is not caused by a bad
        // fixture.
        if (parts.Count(p => p.Kind == MobPartKind.Leg) != 2 || parts.Count(p => p.Kind == MobPartKind.Arm) != 2)
            return Fail($"the fixture split into {parts.Count(p => p.Kind == MobPartKind.Leg)} legs and {parts.Count(p => p.Kind == MobPartKind.Arm)} arms, not 2 and 2");
        if (AllFoursGait.For(parts) is not { } gait) return Fail("a creature with legs and arms has no gait");
        if (gait.Arms.Count != 2 || gait.ArmOf(0) is null || gait.ArmOf(1) is null) return Fail($"the gait found {gait.Arms.Count} arms: {gait.Describe()}");
        if (gait.Lean < AllFoursGait.MinLean - 1e-5f || gait.Lean > AllFoursGait.MaxLean + 1e-5f) return Fail($"the lean {gait.Lean:0.000} is outside {AllFoursGait.MinLean}..{AllFoursGait.MaxLean}");
        if (gait.Gap < 0f) return Fail($"the arms settle {gait.Gap:0.00} under the ground");
        // The hip must sit at the centre of the leg joint's cell, row 8.
        var legRow = CreatureHold.CellCentre(30, 8, 16).Y;
        if (MathF.Abs(gait.Hip.Y - legRow) > 1e-4f) return Fail($"the hip is at height {gait.Hip.Y:0.00}, not on the legs' joints at {legRow:0.00}");
        if (gait.Arms.Any(a => a.Tip.Y >= a.Joint.Y)) return Fail("an arm's tip is not below its joint");
        // The same figure without leg joints must give no gait at all.
        return GaitOf(LongArms(MobBlueprint.AllFoursGait, legs: false)) is null || Fail("a creature with no legs has a gait");
    }

    private static bool TheShare()
    {
        // Going by the messages, the arguments are: whether it walks on all fours, the walk
        // amount, striking, aiming and the replaced share.
        if (CreatureHold.AllFoursShare(false, 1f, false, false, 0f) != 0f) return Fail("an upright creature takes a share of the tilt");
        if (CreatureHold.AllFoursShare(true, 1f, true, false, 0f) != 0f) return Fail("a creature striking a blow keeps its tilt");
        if (CreatureHold.AllFoursShare(true, 1f, false, true, 0f) != 0f) return Fail("a creature aiming keeps its tilt");
        float slow = CreatureHold.AllFoursShare(true, 0.3f, false, false, 0f), fast = CreatureHold.AllFoursShare(true, 1f, false, false, 0f);
        if (!(slow > 0f && slow < fast && fast <= 1f)) return Fail($"the share at a walk of 0.3 is {slow:0.00} and at 1 is {fast:0.00}: it should rise with the walk to at most 1");
        // A fully replaced part must cancel the tilt, and half a replacement must leave less than
        // the full share at the same walk.
        if (CreatureHold.AllFoursShare(true, 1f, false, false, 1f) != 0f || CreatureHold.AllFoursShare(true, 1f, false, false, 0.5f) >= fast)
            return Fail("a replaced part does not take the tilt back");

        // ShareOf is tested at half of ShortShare for off and at a walk of 0.5 for whole, within
        // 1e-5.
        if (AllFoursGait.ShareOf(true, AllFoursGait.ShortShare * 0.5f, false, false, 0f) != 0f) return Fail("the gait's share is on below ShortShare");
        if (MathF.Abs(AllFoursGait.ShareOf(true, 0.5f, false, false, 0f) - 1f) > 1e-5f) return Fail("the gait's share is not whole at a walk of 0.5");
        if (AllFoursGait.ShareOf(true, 1f, true, false, 0f) != 0f || AllFoursGait.ShareOf(false, 1f, false, false, 0f) != 0f)
            return Fail("the gait's share is on while swinging or for a creature that does not gait");
        return true;
    }

    private static bool TheTiltAndTheArms()
    {
        if (GaitOf(LongArms(MobBlueprint.AllFoursGait)) is not { } gait) return Fail("the fixture has no gait");
        // The pitch must be minus the lean times the share. For a lean of 0.4, that is -0.4 at
        // share 1, -0.2 at half and exactly 0 at none.
        if (MathF.Abs(gait.PitchAt(1f) + gait.Lean) > 1e-5f || MathF.Abs(gait.PitchAt(0.5f) + gait.Lean * 0.5f) > 1e-5f || gait.PitchAt(0f) != 0f)
            return Fail($"the body turns {gait.PitchAt(1f):0.000} at the whole share and {gait.PitchAt(0.5f):0.000} at half, for a lean of {gait.Lean:0.000}");
        var bad = new List<string>();
        foreach (var arm in gait.Arms)
        {
            // Four sample phases, all at a walk of 1.
            foreach (var phase in new[] { 0f, 1.3f, 2.6f, 4.4f })
            {
                var walk = CreatureHold.WalkSwing(MobPartKind.Arm, arm.Order, phase, 1f);
                if (MathF.Abs(gait.ArmSwingAt(arm, phase, 1f, 0f) - walk) > 1e-5f) bad.Add($"arm {arm.Order} at share 0 swings {gait.ArmSwingAt(arm, phase, 1f, 0f):0.000}, not the walk's {walk:0.000}");
                // At share 1, an arm may sit off the lean by up to IdleSway.
                if (MathF.Abs(gait.ArmSwingAt(arm, phase, 1f, 1f) - gait.Lean) > AllFoursGait.IdleSway + 1e-4f) bad.Add($"arm {arm.Order} at share 1 hangs at {gait.ArmSwingAt(arm, phase, 1f, 1f):0.000}, not the lean {gait.Lean:0.000}");
            }
            if (gait.DropOf(arm, 0f) != 0f) bad.Add($"arm {arm.Order} drops at share 0");
            // Floating arms are excused from the gap limit.
            if (!arm.Floats && gait.DropOf(arm, 1f) > gait.Gap + 1e-5f) bad.Add($"attached arm {arm.Order} settles {gait.DropOf(arm, 1f):0.00} off the ground, above the gap {gait.Gap:0.00}");
        }
        // Only the first 12 mismatches are printed, but any mismatch fails the check.
        foreach (var line in bad.Take(12)) Console.WriteLine("    " + line);
        return bad.Count == 0;
    }
}
