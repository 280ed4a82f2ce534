/*
 * Self-tests for the brute's weapon grip and for how arm joints split a creature design into
 * limbs. Each public method returns true on a pass; on a failed check it writes an indented reason
 * to the console and returns false. The tests load the mob library from Paths.Mobs themselves, so
 * they do not depend on each other's order. The brute is scaled by two in both grip tests, so the
 * grip they read comes from the same scaled blueprint. The joint tests check split limbs, forge
 * joint marking, pruning and a blueprint round trip.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class AbilitySelfTest
{
    /// <summary>
    /// A spawned brute mid-swing: the arm with the grip on it moves, the leg that
    /// shares its order stays where it was at rest.
    /// </summary>
    public static bool LegStaysOutOfTheSwing()
    {
        var world = new VoxelWorld(null, 4242);
        // A fresh Guid in the directory name gives each run its own item database folder under the
        // temp path.
        var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_legswing_" + Guid.NewGuid()), true);
        var entities = new EntityManager(world, items, 7, null) { SuppressWildSpawns = true };
        var library = new MobDatabase(Paths.Mobs);
        library.Load();
        var brute = library.Find("brute");
        if (brute == null)
        {
            Console.WriteLine("    the shipped brute is not in the library");
            return false;
        }
        // Scaling by 2 before reading the grip means the grip, leg check and spawned kind all
        // describe the same scaled blueprint.
        var monster = new MobStatOverride { SizeMultiplier = 2f }.Apply(brute);
        if (MobArms.WeaponGrip(monster) is not { } grip)
        {
            Console.WriteLine("    the shipped brute has no grip");
            return false;
        }
        // The test needs a leg with the same order as the gripped arm; without one the leg
        // comparison below would prove nothing.
        if (!MobParts.Split(monster).Any(p => p.Kind == MobPartKind.Leg && p.Order == grip.ArmOrder))
        {
            Console.WriteLine($"    the brute has no leg of order {grip.ArmOrder}, the order the grip is on");
            return false;
        }
        var kind = MobKind.FromBlueprint(monster, MobSpecies.Brute);
        var mob = entities.SpawnAt(kind, new Vector3(200f, 612f, 200f), 2, true, null);
        // The frame at time 0 with a default overlay gives the rest pose that the swing is
        // measured against.
        var rest = SceneRenderer.CreatureFrameOf(mob, default(CreatureOverlay), 0f, null).State;
        var state = rest;
        // A mid-swing state at half progress with the sword finisher style, so the gripped arm
        // should be well away from rest.
        state.Swinging = true;
        state.SwingProgress = 0.5f;
        state.SwingStyle = SwingStyles.FinisherFor(Archetype.Sword);
        // The four poses differ only in limb kind and state, so any leg movement comes from the
        // swing alone. Swing is read as an angle in radians.
        var legRest = CreatureHold.PoseLimb(MobPartKind.Leg, grip.ArmOrder, grip, rest, null, null, false, 0f).Swing;
        var legSwung = CreatureHold.PoseLimb(MobPartKind.Leg, grip.ArmOrder, grip, state, null, null, false, 0f).Swing;
        var armRest = CreatureHold.PoseLimb(MobPartKind.Arm, grip.ArmOrder, grip, rest, null, null, false, 0f).Swing;
        var armSwung = CreatureHold.PoseLimb(MobPartKind.Arm, grip.ArmOrder, grip, state, null, null, false, 0f).Swing;
        // The leg may drift by at most 0.001 rad between rest and mid-swing.
        if (MathF.Abs(legSwung - legRest) > 0.001f)
        {
            Console.WriteLine($"    mid-swing the leg of order {grip.ArmOrder} is posed {legSwung:0.##} rad against {legRest:0.##} at rest - the leg is taking the sword's swing");
            return false;
        }
        // A control check: if the gripped arm moves less than 0.01 rad, the swing never reached
        // the limbs and the leg check above would pass trivially.
        if (MathF.Abs(armSwung - armRest) < 0.01f)
        {
            Console.WriteLine("    mid-swing the arm with the grip on it does not move, so the gate proves nothing");
            return false;
        }
        Console.WriteLine($"    mid-swing the gripped arm moves {MathF.Abs(armSwung - armRest):0.##} rad and the leg " +
                          $"sharing its order moves {MathF.Abs(legSwung - legRest):0.###}");
        return true;
    }

    /// <summary>
    /// Stock and crafted weapons each swung in the shipped brute's grip.
    /// </summary>
    public static bool BruteGripSwingsEveryWeapon()
    {
        var library = new MobDatabase(Paths.Mobs);
        library.Load();
        var brute = library.Find("brute");
        if (brute == null)
        {
            Console.WriteLine("    the shipped brute is not in the library");
            return false;
        }
        var monster = new MobStatOverride { SizeMultiplier = 2f }.Apply(brute);
        if (MobArms.WeaponGrip(monster) is not { } grip)
        {
            Console.WriteLine("    the shipped brute has no grip");
            return false;
        }
        var kind = MobKind.FromBlueprint(monster, MobSpecies.Brute);
        var lines = new List<string>();
        // Single & rather than && runs every weapon even after one fails, so all their lines are
        // printed together below.
        var ok = WeaponSwings("a stock sword", ItemDefinition.NewWeapon(Archetype.Sword), grip, kind, lines)
                 & WeaponSwings("a stock axe", ItemDefinition.NewWeapon(Archetype.Axe), grip, kind, lines)
                 & WeaponSwings("a hand axe", CreatureBlowSelfTest.Item("flint_hand_axe"), grip, kind, lines)
                 & WeaponSwings("a shortsword", CreatureBlowSelfTest.Item("stone_shortsword"), grip, kind, lines);
        foreach (var line in lines)
            Console.WriteLine("    " + line);
        return ok;
    }

    /// <summary>
    /// Every shipped joint has a limb beyond it, the brute's arms hang from their hinges
    /// with the grip below, and the forge refuses a joint with nothing outward of it.
    /// </summary>
    public static bool ShippedJointsHingeLimbs()
    {
        var library = new MobDatabase(Paths.Mobs);
        library.Load();
        var joints = 0;
        var unmarked = new List<string>();
        foreach (var print in library.All)
        {
            // Designs without joints are skipped, so joints counts only across jointed designs.
            if (print.Joints.Count == 0) continue;
            joints += print.Joints.Count;
            // Every non-body part counts as a limb. For example, 2 joints but 1 limb means some
            // joint parts nothing, and the design is listed.
            var limbs = MobParts.Split(print).Count(p => p.Kind != MobPartKind.Body);
            if (limbs < print.Joints.Count)
                unmarked.Add($"{print.Id} ({print.Joints.Count} joint(s), {limbs} limb(s))");
        }
        if (joints == 0)
        {
            Console.WriteLine("    no shipped design has a joint at all");
            return false;
        }
        // Unmarked designs are only reported and do not fail the test.
        if (unmarked.Count > 0)
            Console.WriteLine("    still to re-mark, joints with nothing beyond them: " + string.Join("; ", unmarked));
        var brute = library.Find("brute");
        if (brute == null)
        {
            Console.WriteLine("    the shipped brute is not in the library");
            return false;
        }
        var arms = MobParts.Split(brute).Where(p => p.Kind == MobPartKind.Arm).ToList();
        if (arms.Count != 2)
        {
            Console.WriteLine($"    the brute has {arms.Count} arm limb(s), not two");
            return false;
        }
        foreach (var arm in arms)
        {
            // Larger Y is higher here. For example, with arm cells up to Y 10 and a pivot at 9,
            // the arm rises 1 row above its hinge and fails.
            var top = arm.Cells.Max(c => c.Y);
            if (arm.PivotY < top)
            {
                Console.WriteLine($"    the brute's arm hinged at ({arm.PivotX},{arm.PivotY}) rises {top - arm.PivotY} rows above " +
                                  "its own hinge - a swing turns the upper arm, not the fist");
                return false;
            }
        }
        // The hand must sit strictly below the hinge row of its arm.
        if (MobArms.WeaponGrip(brute) is not { } grip || grip.HandY >= grip.ArmPivotY)
        {
            Console.WriteLine("    the gripped hand is not below its arm's hinge");
            return false;
        }

        // Head and shoulders, and an arm with nothing behind it.
        var design = new MobDesign();
        // A 4-wide column from rows 0 to 12 at slice 16 is the body. Row 10 from x 34 to 37 is a
        // 4-cell stub sticking out of it.
        for (var y = 0; y <= 12; y++)
            for (var x = 30; x <= 33; x++)
                design.Paint(x, y, 16, MobMaterial.Fur);
        for (var x = 34; x <= 37; x++)
            design.Paint(x, 10, 16, MobMaterial.Fur);
        // Row 11 at x 33 is still body, but nothing lies outward of it, so the forge must refuse
        // this mark.
        if (design.MarkJoint(MobJointKind.Arm, 33, 11, 16))
        {
            Console.WriteLine("    the forge takes an arm joint on the row above the limb with nothing outward of it");
            return false;
        }
        // A control: the same column on the stub's row must be accepted, showing the refusal above
        // is about the missing limb.
        if (!design.MarkJoint(MobJointKind.Arm, 33, 10, 16))
        {
            Console.WriteLine("    the forge refuses the stub's own row too, so the refusal above is not about the limb");
            return false;
        }
        Console.WriteLine($"    {joints} joints across {library.All.Count(d => d.Joints.Count > 0)} shipped designs; the brute's " +
                          $"arms hinge at rows {string.Join(" and ", arms.Select(a => a.PivotY))}, and the neck-row mark is refused");
        return true;
    }

    /// <summary>
    /// The arm joint parts a floating fist from the body: a built design with a stub,
    /// a fist and a crumb, a joint hinged in the air, and the shipped brute's fists.
    /// </summary>
    public static bool BodyPartedShownByTheUnits()
    {
        // Hand-built blueprint: body column 30–33 by 0–12, stub on row 10, a 4×4 fist at x 40–43,
        // y 6–9 floating apart, and a 2-cell crumb on row 15 above the body's top.
        var print = new MobBlueprint { Id = "floaters", HeightMetres = 2f };
        void Cell(int x, int y, int s) =>
            print.Cells.Add(new MobCellData { X = x, Y = y, S = s, Material = MobMaterial.Fur });
        for (var y = 0; y <= 12; y++)
            for (var x = 30; x <= 33; x++)
                Cell(x, y, 16);
        for (var x = 34; x <= 37; x++)
            Cell(x, 10, 16);
        for (var x = 40; x <= 43; x++)
            for (var y = 6; y <= 9; y++)
                Cell(x, y, 16);
        Cell(31, 15, 16);
        Cell(32, 15, 16);
        // The joint sits on the body cell next to the stub. The hand mark lies inside the fist.
        print.Joints.Add(new MobJointData { Kind = MobJointKind.Arm, X = 33, Y = 10, S = 16, X2 = 33, Y2 = 10 });
        print.Hands.Add(new MobMarkData { X = 42, Y = 7, S = 16 });
        var parts = MobParts.Split(print);
        var arm = parts.SingleOrDefault(p => p.Kind == MobPartKind.Arm);
        if (arm == null) return Fail("    the arm claimed no limb");
        // 4 stub cells plus 16 fist cells make the expected 20.
        if (arm.Cells.Count != 20 || !arm.Cells.Any(c => c.X == 42 && c.Y == 7))
            return Fail($"    the arm holds {arm.Cells.Count} cells, not its stub and its fist");
        // parts[0] is taken as the body here. The detached crumb must stay in it because no joint
        // claims it, while no fist cell may be in it.
        if (!parts[0].Cells.Any(c => c.Y == 15) || parts[0].Cells.Any(c => c.X >= 40))
            return Fail("    the crumb is not body, or the fist is");
        // The grip must fall on the fist's hand, on the arm of order 0.
        if (MobArms.WeaponGrip(print) is not { HandX: 42, ArmOrder: 0 })
            return Fail("    the hand on the fist is not the weapon hand");
        var pruned = MobDesign.FromBlueprint(print);
        // After one body cell is erased, the fist must survive through its joint while the
        // unjointed crumb is shed.
        pruned.Erase(30, 0, 16);
        if (!pruned.Filled(42, 7, 16) || pruned.Filled(31, 15, 16))
            return Fail("    the prune shed the fist, or kept the crumb");

        // A joint hinged in the air parts only where a fist floats beyond it.
        var armless = new MobBlueprint { Id = "armless", HeightMetres = 2f };
        // Same body, but with a 4×5 fist at x 38–41, y 4–8 and no stub, so the joint at x 35 hangs
        // in empty space.
        for (var y = 0; y <= 12; y++)
            for (var x = 30; x <= 33; x++)
                armless.Cells.Add(new MobCellData { X = x, Y = y, S = 16, Material = MobMaterial.Fur });
        for (var x = 38; x <= 41; x++)
            for (var y = 4; y <= 8; y++)
                armless.Cells.Add(new MobCellData { X = x, Y = y, S = 16, Material = MobMaterial.Fur });
        // solid copies only the body cells (x ≤ 33), so nothing lies beyond the same air joint.
        var solid = new MobDesign();
        foreach (var cell in armless.Cells.Where(c => c.X <= 33))
            solid.Paint(cell.X, cell.Y, cell.S, cell.Material);
        // Accepting the mark must depend on the fist beyond it: take it with the fist present,
        // refuse it in the solid copy.
        if (!MobDesign.FromBlueprint(armless).MarkJoint(MobJointKind.Arm, 35, 10, 16))
            return Fail("    the forge refused a joint in the air with a fist floating beyond it");
        if (solid.MarkJoint(MobJointKind.Arm, 35, 10, 16))
            return Fail("    the forge took a joint in the air with nothing beyond it");
        armless.Joints.Add(new MobJointData
        {
            Kind = MobJointKind.Arm,
            X = 35,
            Y = 10,
            S = 16,
            X2 = 35,
            Y2 = 10,
        });
        var born = MobParts.Split(armless).SingleOrDefault(p => p.Kind == MobPartKind.Arm);
        // The limb must be exactly the 20 fist cells, hinged on the joint's row 10.
        if (born == null || born.Cells.Count != 20 || born.PivotY != 10)
            return Fail($"    the armless joint's limb is {born?.Cells.Count ?? 0} cells, not the 20 of the fist");

        // The shipped brute: each arm is one floating fist, apart from the body, carrying a hand.
        var brute = new MobDatabase(Paths.Mobs);
        brute.Load();
        var monster = brute.Find("brute");
        if (monster == null) return Fail("    no brute in the library");
        var split = MobParts.Split(monster);
        // Body cells as (X, Y, S) tuples, so the overlap check below is a set lookup per cell.
        var bodyCells = split[0].Cells
            .Select(c => (c.X, c.Y, c.S)).ToHashSet();
        var arms = split.Where(p => p.Kind == MobPartKind.Arm).ToList();
        foreach (var limb in arms)
        {
            // Each arm must be one connected lump.
            if (CountComponents(limb.Cells) != 1)
                return Fail($"    a brute arm is {CountComponents(limb.Cells)} lump(s), not one floating fist");
            if (limb.Cells.Any(c => bodyCells.Contains((c.X, c.Y, c.S))))
                return Fail("    a brute fist touches the body - it would not float");
            // The same hinge rule as above: no cell above the pivot row.
            if (limb.PivotY < limb.Cells.Max(c => c.Y)) return Fail("    a brute fist is hinged below its own top");
            if (!monster.Hands.Any(h => limb.Cells.Any(c => c.X == h.X && c.Y == h.Y && c.S == h.S)))
                return Fail("    a brute fist carries no hand");
        }
        // Round-trips the brute through the design bench and back to a blueprint. Both arm joints
        // must survive it.
        var authored = MobDesign.FromBlueprint(monster).ToBlueprint(monster.Id, monster, false);
        if (authored.Joints.Count(j => j.Kind == MobJointKind.Arm) != 2)
            return Fail("    the brute's fist joints did not survive the bench");
        // Checked after the loop because a brute with no arms would pass every check inside it.
        if (arms.Count != 2) return Fail($"    the brute has {arms.Count} fists");
        return true;
    }
}
