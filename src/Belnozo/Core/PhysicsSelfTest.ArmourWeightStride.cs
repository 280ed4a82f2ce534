using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.InteropServices;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Every cell a face hands back for layer L must report layer L itself, so FaceCell and LayerOf
    /// have to agree on all four layers and every face.
    /// </summary>
    private static bool CanvasWalkingRound()
    {
        var d = new ArmourForgeDesign(ArmourPieceKind.Helmet);
        for (int L = 0; L < 4; L++)
        {
            foreach (ArmourFace face in Enum.GetValues<ArmourFace>())
            {
                (int extent, int height) = d.FaceSize(face, L);
                for (int v = 0; v < height; v++)
                for (int i = 0; i < extent; i++)
                {
                    (int x, int y, int z) = d.FaceCell(face, L, i, v);
                    if (d.LayerOf(x, y, z) != L) return false;
                }
            }
        }
        return true;
    }

    private static bool TwoLayersWeighMore()
    {
        // Two cells of one metal weigh exactly twice one cell of it, and
        // leather is both weaker and lighter than steel.
        var d = new ArmourForgeDesign(ArmourPieceKind.Helmet);
        // LayerBox(0).Item4 is used as a row on layer 0, so both test cells sit on the outermost
        // layer at that height and differ only in X.
        int mid = d.LayerBox(0).Item4;
        d.TryPlace(0, mid, 0, ForgeMaterial.Steel);
        d.TryPlace(1, mid, 0, ForgeMaterial.Steel);
        var m1 = ForgeMaterials.Get(ForgeMaterial.Steel);
        float refCells = CombatTuning.Current.ReferenceCellsPerPiece;
        // Armour grows with the square root of cells times the reference count: two steel cells
        // give ArmourPerBlock * sqrt(ReferenceCellsPerPiece * 2), while weight stays linear at 2 *
        // WeightPerBlock.
        float scale = MathF.Sqrt(refCells * 2);
        float expect1 = m1.ArmourPerBlock * scale;
        if (!Near(d.ComputeArmour(), expect1, 0.0001f)) return false;
        if (!Near(d.ComputeWeight(), 2 * m1.WeightPerBlock, 0.0001f)) return false;

        var leather = new ArmourForgeDesign(ArmourPieceKind.Helmet);
        leather.TryPlace(0, mid, 0, ForgeMaterial.Leather);
        leather.TryPlace(1, mid, 0, ForgeMaterial.Leather);
        return leather.ComputeArmour() < d.ComputeArmour()
            && leather.ComputeWeight() < d.ComputeWeight();
    }

    private static bool ALumpOfOneMaterialRunsTheOldSum()
    {
        var d = new ArmourForgeDesign(ArmourPieceKind.Helmet);
        // The cast truncates, so a fractional ReferenceCellsPerPiece is rounded down; at exactly
        // the reference count the square-root curve meets the plain sum n * ArmourPerBlock.
        int n = (int)CombatTuning.Current.ReferenceCellsPerPiece;
        if (!FillDesign(d, ForgeMaterial.Steel, n)) return false;
        if (d.BlockCount() != n) return false;
        float expect = n * ForgeMaterials.Get(ForgeMaterial.Steel).ArmourPerBlock;
        return Near(d.ComputeArmour(), expect, 0.01f);
    }

    private static bool ABootGoneByTheHandleStillComesApart()
    {
        // An old boot with a toe and a heel cell has to come back on the
        // current canvas version, moved one voxel forward on Z.
        var old = new ArmourBlueprint { Kind = ArmourPieceKind.Boots };
        const int n = 2;
        old.Cells = new List<ArmourCellData>(n);
        CollectionsMarshal.SetCount(old.Cells, n);
        var oc = CollectionsMarshal.AsSpan(old.Cells);
        oc[0] = new ArmourCellData
        {
            X = 0, Y = 0, Z = 3, Material = ForgeMaterial.Iron,
        }; // the toe
        oc[1] = new ArmourCellData
        {
            X = 0, Y = 0, Z = -4, Material = ForgeMaterial.Leather,
        }; // the heel

        // The blueprint is read back after the design is built, because the design is expected to
        // write the new CanvasVersion into the same piece it was given.
        var piece = old;
        var d = new ArmourForgeDesign(piece);

        // A boot built without a CanvasVersion counts as old and has to come out at version 3 once
        // the design has opened it.
        if (piece.CanvasVersion != 3)
        {
            Console.WriteLine($"    the old piece came back at canvas version {piece.CanvasVersion}");
            return false;
        }
        if (d.BlockCount() != n) // nothing thrown away by the move
        {
            Console.WriteLine($"    {n - d.BlockCount()} of the old boot's blocks were thrown away on opening");
            return false;
        }
        // The toe goes from z 3 to 4 and the heel from -4 to -3, a shift of exactly one voxel
        // forward on Z.
        if (d.At(0, 0, 4) != ForgeMaterial.Iron
            || d.At(0, 0, -3) != ForgeMaterial.Leather)
        {
            Console.WriteLine("    the old boot's toe and heel did not land one voxel forward");
            return false;
        }

        // The same piece drawn today is left where it is.
        var keep = new ArmourBlueprint { Kind = ArmourPieceKind.Boots, CanvasVersion = 3 };
        const int nk = 1;
        keep.Cells = new List<ArmourCellData>(nk);
        CollectionsMarshal.SetCount(keep.Cells, nk);
        CollectionsMarshal.AsSpan(keep.Cells)[0] = new ArmourCellData
        {
            X = 0, Y = 0, Z = 4, Material = ForgeMaterial.Iron,
        };
        var keepPiece = keep;
        // A boot already at version 3 must keep its cells in place, otherwise each reopening
        // shifts it one more voxel.
        if (new ArmourForgeDesign(keepPiece).At(0, 0, 4) != ForgeMaterial.Iron)
        {
            Console.WriteLine("    a boot drawn today was moved as well, so opening one twice walks it off the foot");
            return false;
        }

        // An old helmet is not moved at all.
        var oldHelmet = new ArmourBlueprint { Kind = ArmourPieceKind.Helmet };
        const int nh = 1;
        oldHelmet.Cells = new List<ArmourCellData>(nh);
        CollectionsMarshal.SetCount(oldHelmet.Cells, nh);
        CollectionsMarshal.AsSpan(oldHelmet.Cells)[0] = new ArmourCellData
        {
            X = 0, Y = 22, Z = 0, Material = ForgeMaterial.Iron,
        };
        var oldHelmetPiece = oldHelmet;
        // The forward move applies only to boots, so a helmet at y 22 with no version stays where
        // it was.
        if (new ArmourForgeDesign(oldHelmetPiece).At(0, 22, 0) != ForgeMaterial.Iron)
        {
            Console.WriteLine("    an old helmet was moved as though it were a boot");
            return false;
        }
        Console.WriteLine("    an old boot's toe moves from z 3 to 4 and its heel from -4 to -3; a boot drawn today and a helmet of any age are left where they are");
        return true;
    }

    private static bool TheCanvasAndTheBodyTheyAreWornONTurnInTheSameDirection()
    {
        VillagerBodies.PlayerLook();
        // Item2 is read as a limb box laid out as (xmin, xmax, ymin, ymax, zmin, zmax), and index
        // 2 set to 0 picks the boxes that rest on the floor.
        var soles = VillagerBodies.LimbBoxesForChecks
            .Where(b => b.Item2[2] == 0).Select(b => b.Item2).ToList();
        if (soles.Count != 2) // the boots are on the floor, not floating
        {
            Console.WriteLine($"    the body has {soles.Count} boxes standing on the floor, not two feet");
            return false;
        }
        var foot = BoundsOf(soles);
        var bootSpan = ArmourForgeDesign.BodyBox(ArmourPieceKind.Boots);
        // The boot's Z range has to match the foot exactly; a reversed or offset range means the
        // canvas faces the opposite way from the body.
        if (bootSpan.Item5 != foot.Item5 || bootSpan.Item6 != foot.Item6)
        {
            Console.WriteLine($"    the boot is built around z {bootSpan.Item5}..{bootSpan.Item6} and the foot runs {foot.Item5}..{foot.Item6} - "
                + "the boot is facing the other way");
            return false;
        }
        if (bootSpan.Item1 > foot.Item1 || bootSpan.Item2 < foot.Item2
            || bootSpan.Item3 > foot.Item3 || bootSpan.Item4 < foot.Item4)
        {
            Console.WriteLine($"    the boot's box ({bootSpan.Item1}..{bootSpan.Item2}, {bootSpan.Item3}..{bootSpan.Item4}) does not cover the foot's "
                + $"({foot.Item1}..{foot.Item2}, {foot.Item3}..{foot.Item4})");
            return false;
        }

        // The row is the body height each piece is worn at; a row that no limb box crosses is
        // skipped and not treated as a failure.
        var limbline = new (ArmourPieceKind kind, int wornOnRow)[]
        {
            (ArmourPieceKind.Helmet, 13),
            (ArmourPieceKind.Chest, 6),
            (ArmourPieceKind.Legs, 2),
        };
        foreach (var (kind, row) in limbline)
        {
            var box = ArmourForgeDesign.BodyBox(kind);
            var worn = VillagerBodies.LimbBoxesForChecks
                .Where(b => b.Item2[2] <= row && b.Item2[3] >= row)
                .Select(b => b.Item2).ToList();
            if (worn.Count == 0) continue;
            var body = BoundsOf(worn);
            // The piece runs the whole length of whatever it is worn over.
            if (box.Item5 > body.Item5 || box.Item6 < body.Item6)
            {
                Console.WriteLine($"    the {kind} is built around z {box.Item5}..{box.Item6} and the body it wraps runs {body.Item5}..{body.Item6}");
                return false;
            }
        }
        Console.WriteLine($"    the foot runs z {foot.Item5}..{foot.Item6} and the boot is built around exactly that");
        return true;
    }

    private static bool MixingItsMetalsRunsTheSumForNothing()
    {
        // Half steel and half iron has to beat the two pure pieces averaged,
        // stay under the mix cap, and stay below what a weapon split the same
        // way would pay.
        var s = new ArmourForgeDesign(ArmourPieceKind.Helmet);
        var p = new ArmourForgeDesign(ArmourPieceKind.Helmet);
        var mix = new ArmourForgeDesign(ArmourPieceKind.Helmet);
        const int n = 200;
        if (!FillDesign(s, ForgeMaterial.Steel, n)) return false;
        if (!FillDesign(p, ForgeMaterial.Iron, n)) return false;
        if (!FillDesignAlternating(mix, ForgeMaterial.Steel, ForgeMaterial.Iron, n)) return false;

        if (s.BlockCount() != n || p.BlockCount() != n) return false;
        if (mix.BlockCount() != n) return false; // nothing vanished into the border

        // The baseline is the mean of the two pure pieces, each with the same 200 cells, so only
        // the mixing itself can push the mixed piece past it.
        float halves = (s.ComputeArmour() + p.ComputeArmour()) * 0.5f;
        float got = mix.ComputeArmour();
        if (got <= halves)
        {
            Console.WriteLine($"    half steel and half iron is {got:F1}, no better than the {halves:F1} of the two "
                + "pure pieces averaged - mixing still pays nothing");
            return false;
        }
        float want = halves * CombatTuning.Current.ArmourMixCap;
        if (got > want)
        {
            Console.WriteLine($"    half steel and half iron is {got:F1}, past the {want:F1} its blocks averaged allow");
            return false;
        }
        // A weapon split the same way pays sqrt 2; the mixed armour stays below it.
        float sameSplitCeiling = halves * MathF.Sqrt(2f);
        if (got >= sameSplitCeiling)
        {
            Console.WriteLine($"    half steel and half iron is {got / halves:0.##} times its blocks averaged, at or past the "
                + $"{MathF.Sqrt(2f):0.##} a weapon split the same way would pay");
            return false;
        }
        Console.WriteLine($"    half steel and half iron: {got:F1} against {halves:F1} averaged (+{(got / halves - 1f) * 100:0.#}%, where a weapon would pay +41%), ceiling {want:F1}");
        return true;
    }

    private static bool BigTestsDoNotRunAwayWithTheHelmet()
    {
        var test = new ArmourForgeDesign(ArmourPieceKind.Helmet);
        // Passing int.MaxValue relies on FillDesign stopping at the canvas size, which leaves more cells
        // than ReferenceCellsPerPiece.
        if (!FillDesign(test, ForgeMaterial.Steel, int.MaxValue)) return false; // the draw caps itself
        float refCells = CombatTuning.Current.ReferenceCellsPerPiece;
        var m = ForgeMaterials.Get(ForgeMaterial.Steel);
        if (test.BlockCount() <= refCells) return false; // more volume than one helmet
        // Beyond the reference volume armour levels off at DensityBonusCap * refCells *
        // ArmourPerBlock; extra cells past that add nothing.
        float ceilingPieces = CombatTuning.Current.DensityBonusCap * refCells * m.ArmourPerBlock;
        if (!Near(test.ComputeArmour(), ceilingPieces, 0.01f)) return false;

        float fourHelmets = 4f * ceilingPieces;
        float skysteel = 4f * refCells * ForgeMaterials.Get(ForgeMaterial.Skysteel).ArmourPerBlock;
        // Four capped steel helmets have to stay under four reference helmets of Skysteel, so
        // sheer volume never stands in for the better metal.
        return fourHelmets < skysteel;
    }

    private static bool LeatherReachesTheForgesLists()
    {
        var leather = ForgeMaterials.Get(ForgeMaterial.Leather);
        // Leather belongs only in the armour list; it must never show up among weapon materials.
        if (leather.ForWeapons || !leather.ForArmour) return false;
        if (ForgeMaterials.ForWeapons.Any(m => m.Material == ForgeMaterial.Leather)) return false;
        if (!ForgeMaterials.ForArmour.Any(m => m.Material == ForgeMaterial.Leather)) return false;

        // every weapon material outweighs leather, and all but wood
        // protect better per block
        ForgeMaterial[] weapons =
        {
            ForgeMaterial.Wood, ForgeMaterial.Brass, ForgeMaterial.Copper,
            ForgeMaterial.Iron, ForgeMaterial.Steel, ForgeMaterial.Skysteel,
        };
        foreach (var mat in weapons)
        {
            var m = ForgeMaterials.Get(mat);
            // Wood is allowed to protect no better than leather per block, but every weapon
            // material still has to weigh more.
            if (mat != ForgeMaterial.Wood && m.ArmourPerBlock <= leather.ArmourPerBlock) return false;
            if (m.WeightPerBlock <= leather.WeightPerBlock) return false;
        }
        // any other armour material neither protects more per block nor
        // more per unit of weight than leather
        foreach (var m in ForgeMaterials.ForArmour)
        {
            if (weapons.Contains(m.Material) || m.Material == ForgeMaterial.Leather) continue;
            if (m.ArmourPerBlock > leather.ArmourPerBlock) return false;
            // No other armour-only material may beat leather on protection per unit of weight.
            if (m.ArmourPerBlock / m.WeightPerBlock > leather.ArmourPerBlock / leather.WeightPerBlock)
                return false;
        }
        return true;
    }

    private static bool IdleRideAndSwimClipsKeepTheShipPose()
    {
        float refYaw = SpeedFraction(5.2f, 0f);
        float sink = SpeedFraction(9.5f, 1f);
        // At 9.5 speed against 5.2, a cadence tied to speed would step about 1.83 times faster;
        // the sprint blend of 1 must keep the measured ratio at least 0.2 below that, yet above
        // 1.05.
        float predicted = 9.5f / 5.2f;
        float measured = sink / refYaw;
        if (measured >= predicted - 0.2f)
        {
            Console.WriteLine($"    cadence x{measured:F2} vs speed x{predicted:F2} — barely slower");
            return false;
        }
        if (measured <= 1.05f) return false;

        var ground = CharacterRig.PoseFor(new CharacterState(
            default, 0, 0, MathF.PI / 2, 1f, false, 0, SwingStyle.Stab, 0f,
            false, null, 0, 0, 0, false, 0, 0,
            RidePose.None, 0, 0), false);
        var crossed = CharacterRig.PoseFor(new CharacterState(
            default, 0, 0, MathF.PI / 2, 1f, false, 0, SwingStyle.Stab, 1f,
            false, null, 0, 0, 0, false, 0, 0,
            RidePose.None, 0, 0), false);
        // The only difference between these two poses is the ninth argument, 0 against 1, and it
        // has to swing the left leg more than 15% wider.
        return Math.Abs(crossed.LegLeft) > Math.Abs(ground.LegLeft) * 1.15f;
    }

    private static bool TheStrideCountsOncePerStrideAndMovesLaughSames()
    {
        int bobs = 0;
        float prevBob = 0f, prevSlope = 0f;
        const int steps = 128;
        for (int s = 0; s <= steps; s++)
        {
            float phase = s / (float)steps * MathF.Tau;
            var p = CharacterRig.PoseFor(new CharacterState(
                default, 0, 0, phase, 1f, false, 0, SwingStyle.Stab, 0f,
                false, null, 0, 0, 0, false, 0, 0,
                RidePose.None, 0, 0), false);
            float slope = p.Bob - prevBob;
            // A bob minimum is a slope going from negative to positive; the first two samples are
            // skipped because prevSlope has not been set yet.
            if (s > 1 && prevSlope < 0 && slope > 0) bobs++;
            prevBob = p.Bob;
            prevSlope = slope;
        }
        // One stride holds two steps, so the bob has to bottom out exactly twice over one turn of
        // phase.
        if (bobs != 2)
        {
            Console.WriteLine($"    {bobs} bob minima per stride cycle, expected 2");
            return false;
        }

        // Never both feet off the ground at once, and each foot lifts at
        // some point of the stride.
        bool leftLifts = false, rightLifts = false;
        const int strideSteps = 64;
        for (int s = 0; s <= strideSteps; s++)
        {
            float phase = s / (float)strideSteps * MathF.Tau;
            var p = CharacterRig.PoseFor(new CharacterState(
                default, 0, 0, phase, 1f, false, 0, SwingStyle.Stab, 1f,
                false, null, 0, 0, 0, false, 0, 0,
                RidePose.None, 0, 0), false);
            if (p.LiftLeft > 0 && p.LiftRight > 0)
            {
                Console.WriteLine("    both feet lifted at once");
                return false;
            }
            if (p.LiftLeft > 0) leftLifts = true;
            if (p.LiftRight > 0) rightLifts = true;
        }
        if (!leftLifts || !rightLifts) return false;

        // and at rest nothing is stepping at all
        var at_rest = CharacterRig.PoseFor(new CharacterState(
            default, 0, 0, 0, 0f, false, 0, SwingStyle.Stab, 0f,
            false, null, 0, 0, 0, false, 0, 0,
            RidePose.None, 0, 0), false);
        return at_rest.Bob == 0f && at_rest.LiftLeft == 0f && at_rest.LiftRight == 0f;
    }

    private static bool TheWaistLeadsABladeThroughCentre()
    {
        // Sweep one pass of a swing: while the blade is well across, the
        // waist must not point the other way, it must turn somewhere, and it
        // must stay within the twist limit.
        bool waistBeforeCentre = false;
        for (int s = 1; s < 10; s++)
        {
            float phase = s / 10f;
            var p = CharacterRig.PoseFor(
                SwingingState(SwingStyle.SweepLeft, phase), true);
            float blade = FightingYawAt(SwingStyle.SweepLeft, phase);
            // Only once the blade is past 1.2 rad either way must the waist point the same way;
            // close to centre its sign is left free.
            if (MathF.Abs(blade) > 1.2f
                && MathF.Sign(p.WaistTwist) != MathF.Sign(blade))
            {
                Console.WriteLine($"    at {phase:F1} the waist turns {p.WaistTwist:F2} against a blade at {blade:F2}");
                return false;
            }
            if (blade != 0 && p.WaistTwist != 0) waistBeforeCentre = true;
            if (MathF.Abs(p.WaistTwist) > CombatTuning.Current.WaistTwistLimit + 1e-4f)
            {
                Console.WriteLine($"    waist twisted {p.WaistTwist:F2} rad - past the limit");
                return false;
            }
            if (p.TorsoYaw != 0f)
            {
                // the trunk (feet-pivoted) never turns in a blow; the
                // waist is the separate unit that does
                Console.WriteLine($"    the trunk (feet-pivoted) twisted {p.TorsoYaw:F2} in a blow");
                return false;
            }
        }
        if (!waistBeforeCentre) return false;

        // It leads: just before the blade crosses to the positive side, the
        // blade is still negative while the waist is already positive.
        float lead = 0f;
        // Find the first of 400 phase steps where the blade's turn becomes positive, which is
        // where it crosses centre.
        for (int s = 1; s <= 400 && lead == 0f; s++)
        {
            float phase = s / 400f;
            if (FightingYawAt(SwingStyle.SweepLeft, phase) > 0f) lead = phase;
        }
        // A point 0.03 phase before the crossing, at which the blade is still negative but the
        // waist already has to be positive.
        float through = lead - 0.03f;
        if (lead == 0f || FightingYawAt(SwingStyle.SweepLeft, through) >= 0f
            || WaistTwistAt(SwingStyle.SweepLeft, through) <= 0f)
        {
            Console.WriteLine($"    the waist ({WaistTwistAt(SwingStyle.SweepLeft, through):F2}) does not lead the blade "
                + $"({FightingYawAt(SwingStyle.SweepLeft, through):F2}) through centre at {lead:F2}");
            return false;
        }

        // and the two sides mirror it
        if (MathF.Sign(WaistTwistAt(SwingStyle.SweepLeft, 0.20f))
            == MathF.Sign(WaistTwistAt(SwingStyle.SweepRight, 0.20f)))
        {
            return false;
        }

        // a stab turns the waist too, and at rest there is no twist at all
        if (CharacterRig.PoseFor(SwingingState(SwingStyle.Stab, 0.3f)
            , true).WaistTwist == 0f) return false;

        var rest = CharacterRig.PoseFor(new CharacterState(
            default, 0, 0, 0, 0f, false, 0, SwingStyle.Stab, 0f,
            false, null, 0, 0, 0, false, 0, 0,
            RidePose.None, 0, 0), true);
        // With zero speed and no swing, every part of the torso and waist pose has to be exactly
        // zero, not merely small.
        return rest.TorsoYaw == 0f && rest.WaistTwist == 0f
            && rest.WaistBend == 0f && rest.Turn == 0f && rest.Shift == 0f;
    }
}
