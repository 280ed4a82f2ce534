/*
 * Checks how the body draws a pair of blades, through CharacterState for a held pair and through
 * SwingContact.Sample for the poses. The pose checks sample every blow of both pair sets at the
 * seven Progress points and compare the pose's fields, collecting faults for Report. Check turns a
 * pass, a failure or a throw into 0 or 1 for Run to sum. Holding builds the live player that the
 * state check needs, and the pose checks read the current tuning without changing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// <summary>
/// The body with a pair of blades: the body's state knows the hands share a pair (and a lone blade
/// does not), every sampled pose of a pair's blow draws the off blade in full while a lone blade's
/// draws none, the off blade is the weapon arm mirrored across the body's facing, and the pairs'
/// spinning finisher turns the whole body once round while their other blows end on their keys.
/// </summary>
public static class DualBodySelfTest
{
    public static int Run()
    {
        var failed = 0;
        failed += Check("Y1 the body's state knows a pair: a player with a pair of micro swords in hand has DualBlades, one with a lone micro sword has not", TheStateKnowsAPair);
        failed += Check("Y2 every pose of a pair's blow draws the off blade in full (Off 1), at every blow and progress of both pair sets, and a lone dagger's draws none; a pair keeps a free arm of its own where the spear takes both hands", TheOffBladeIsDrawn);
        failed += Check("Y3 the off blade is the weapon arm mirrored across the body's facing: the arm's direction reflected through the facing plane, the roll and the blade's own yaw turned over, the swing the same", TheOffBladeMirrors);
        failed += Check("Y4 the spinning finishers (Spinning Stab, Twin Split when it spins) turn the body once round between the wind and the follow-through; the blows that do not spin end on their own key", TheSpinTurnsOnce);
        Console.WriteLine(failed == 0 ? "All dual body checks passed." : $"{failed} dual body check(s) FAILED.");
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

    private static bool Report(List<string> bad)
    {
        foreach (var line in bad.Take(24)) Console.WriteLine("    " + line);
        if (bad.Count > 24) Console.WriteLine($"    ... and {bad.Count - 24} more");
        return bad.Count == 0;
    }

    /// <summary>
    /// Seven sample points with both ends included, so a blow's first and last poses are tested
    /// along with the span between them.
    /// </summary>
    private static readonly SwingSet[] Pairs = [SwingSet.DualDaggers, SwingSet.DualAxes];
    private static readonly float[] Progress = [0f, 0.15f, 0.3f, 0.45f, 0.6f, 0.8f, 1f];

    /// <summary>
    /// Places the weapon in reserve slot 0 and equips it from there; the caller still checks that
    /// it reached the main hand.
    /// </summary>
    private static Player Holding(ItemDefinition weapon)
    {
        var player = new Player { Position = new Vector3(0f, 101f, 0f) };
        player.Inventory.Place(Inventory.ReserveIndex(0), weapon);
        player.EquipFromInventory(weapon);
        return player;
    }

    private static bool TheStateKnowsAPair()
    {
        var bad = new List<string>();
        var pair = DualPairs.Make(MicroBladeFixture.Sword(ForgeMaterial.Iron), MicroBladeFixture.Sword(ForgeMaterial.Iron));
        var paired = Holding(pair);
        // The DualBlades check runs only when the pair is in hand, so a failed equip is reported
        // once rather than also as a wrong state.
        if (!ReferenceEquals(paired.Equipment.MainHand, pair)) bad.Add("the pair could not be taken in hand");
        else if (!CharacterState.Of(paired).DualBlades) bad.Add("a player holding a pair of blades is not DualBlades");
        var lone = Holding(MicroBladeFixture.Sword(ForgeMaterial.Iron));
        if (CharacterState.Of(lone).DualBlades) bad.Add("a player holding one micro sword is DualBlades");
        if (CharacterState.Of(new Player { Position = new Vector3(0f, 101f, 0f) }).DualBlades) bad.Add("the empty hand is DualBlades");
        return Report(bad);
    }

    private static bool TheOffBladeIsDrawn()
    {
        var bad = new List<string>();
        var tuning = CombatTuning.Current;
        foreach (var set in Pairs)
        for (var blow = 0; blow < SwingContact.BlowCount(set); blow++)
        foreach (var p in Progress)
        {
            var pose = SwingContact.Sample(set, blow, p, default, 0f, tuning);
            // The pose must draw the off blade at exactly 1, not merely near it, at every blow and
            // every sample point.
            if (pose.Off != 1f) bad.Add($"{set}.{blow + 1} at {p:0.00} draws the off blade at {pose.Off:0.00}");
        }
        for (var blow = 0; blow < SwingContact.BlowCount(SwingSet.Dagger); blow++)
            if (SwingContact.Sample(SwingSet.Dagger, blow, 0.5f, default, 0f, tuning).Off != 0f) bad.Add($"the lone dagger's blow {blow + 1} draws an off blade");
        var spear = SwingContact.Sample(SwingSet.Spear, 0, 0.5f, default, 0f, tuning);
        var daggers = SwingContact.Sample(SwingSet.DualDaggers, 0, 0.5f, default, 0f, tuning);
        // The spear is the contrast, with a full grip of 1 and no free arm; the pair must keep
        // some free arm or free yaw, or it reads as one weapon in both hands.
        if (spear.Grip != 1f || spear.FreeArm != 0f) bad.Add("the spear's blow leaves a hand free");
        if (daggers.FreeArm == 0f && daggers.FreeYaw == 0f) bad.Add("the pair's blow keeps no free arm of its own: it is held as one weapon in both hands");
        return Report(bad);
    }

    private static bool TheOffBladeMirrors()
    {
        var bad = new List<string>();
        var tuning = CombatTuning.Current;
        foreach (var set in Pairs)
        for (var blow = 0; blow < SwingContact.BlowCount(set); blow++)
        foreach (var p in Progress)
        {
            var pose = SwingContact.Sample(set, blow, p, default, 0f, tuning);
            // The mirror alone: the off amounts taken out, so what is left is the reflection.
            var bare = pose with { OffA = 0f, OffYw = 0f, OffPitch = 0f, OffRoll = 0f, OffWeaponYaw = 0f };
            var off = SwingContact.OffBlade(bare);
            // The facing is the waist twist plus the body turn, and plane is the unit vector (sin,
            // 0, cos) of that angle.
            var facing = pose.Twist + pose.Turn;
            var plane = new Vector3(MathF.Sin(facing), 0f, MathF.Cos(facing));
            var right = SwingContact.ArmDirection(pose.A, pose.Yw);
            // Subtracts twice the arm's component along plane, which reflects the arm through the
            // plane that has plane as its normal; at a facing of 0, plane is (0, 0, 1) and the
            // reflection just negates z.
            var reflected = right - 2f * Vector3.Dot(right, plane) * plane;
            var left = SwingContact.ArmDirection(off.A, off.Yw);
            // The arm directions may differ by up to 1e-3; the roll and the blade's yaw below must
            // cancel to within 1e-5, and the swing, pitch and body must match exactly.
            if (Vector3.Distance(left, reflected) > 1e-3f) bad.Add($"{set}.{blow + 1} at {p:0.00}: the off arm points {left}, not the weapon arm {right} mirrored ({reflected})");
            if (MathF.Abs(off.Roll + pose.Roll) > 1e-5f || MathF.Abs(off.WeaponYaw + pose.WeaponYaw) > 1e-5f) bad.Add($"{set}.{blow + 1} at {p:0.00}: the roll or the blade's yaw is not turned over");
            if (off.A != pose.A || off.Pitch != pose.Pitch || off.Twist != pose.Twist || off.Turn != pose.Turn) bad.Add($"{set}.{blow + 1} at {p:0.00}: the mirror moved the swing, the pitch or the body");
        }
        return Report(bad);
    }

    private static bool TheSpinTurnsOnce()
    {
        var bad = new List<string>();
        var tuning = CombatTuning.Current;
        var spun = 0;
        foreach (var set in Pairs)
        {
            var table = SwingContact.Table(set);
            for (var blow = 0; blow < table.Length; blow++)
            {
                var end = SwingContact.Sample(set, blow, 1f, default, 0f, tuning);
                // The turn is read against the final key F's yaw: a spinning blow must end a full
                // Tau radians past it, and any other blow must end on it.
                var turned = end.Yw - table[blow].F.Pose.Yw;
                var want = table[blow].Spins ? MathF.Tau : 0f;
                if (MathF.Abs(turned - want) > 1e-3f) bad.Add($"{set}.{blow + 1} {table[blow].Name} ends turned {turned:0.000} rad from its key, not {want:0.000}");
                if (table[blow].Spins)
                {
                    spun++;
                    var start = SwingContact.Sample(set, blow, 0f, default, 0f, tuning);
                    // A spinner must start on its printed start key PrintedS's yaw, so the whole
                    // turn falls between the wind and the follow-through.
                    if (MathF.Abs(start.Yw - table[blow].PrintedS.Pose.Yw) > 1e-3f) bad.Add($"{set}.{blow + 1} {table[blow].Name} has turned before its wind");
                }
            }
        }
        // Checks by pattern that the last DualDaggers blow is the Spinning Stab and that it spins.
        if (SwingContact.Table(SwingSet.DualDaggers)[^1] is not { Name: "Spinning Stab", Spins: true }) bad.Add("the Spinning Stab does not spin");
        // Guards the loop above, which would pass with no fault if no blow spun at all.
        if (spun == 0) bad.Add("no pair blow spins at all");
        return Report(bad);
    }
}
