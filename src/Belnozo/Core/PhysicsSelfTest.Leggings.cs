using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;

namespace Belnozo.Core
{
    public static partial class PhysicsSelfTest
    {
        // ===================================================================
        // THE LEGGINGS AND BOOTS
        //
        // Leggings and boots are built on one box per leg: the left leg and
        // the right leg each have their own box. The space between the legs
        // and the inside of each foot can be armoured too. A thick shell on
        // the inside of one leg may run through the other leg. Each leg holds
        // up only its own blocks.
        // ===================================================================

        static int RunLegArmourChecks()
        {
            int f = 0;
            // The sum counts failures across every check, since all of them run even after one
            // fails.
            f = Check("leggings and boots are built on a box per leg, and each box is the body's own leg or foot", TwoLegsAreTwoBoxesAndTheGapBetweenThemIsNeverArmour)
              + Check("the space between the legs and the inside of each foot can be armoured, by both legs at once", GapBetweenLegsHoldsWhileTheyWalk)
              + Check("a thick shell on the inside of one leg may run through the other leg - the overlap is allowed", RoomsTellEachOtherTheirPlacesWhileTheyMove)
              + Check("a leg holds up its own blocks and never the other leg's", ShellsComeOutFromTheInsideAndOnlyWhilePhysicsBackItUp)
              + Check("every pair of leggings and boots already made comes across with every block it had", OldLegPiecesMigrateOntoLegs)
              + Check("on the bench, the inside of each leg and each foot can be built on, layer by layer, by clicking the face that looks at the camera, and the block lands on that leg", InsideFacesClickableAtBenchTilt)
              + Check("the worn rig carries each block on the leg it was built on, and drops none", WornLegsDealtToBothLegs)
              + Check("where a shirt and trousers share a block, the shirt's is the one drawn - on the rig and in the painter's preview", ShirtWinsSharedBlock)
              + Check("a job copying leggings asks for both legs' blocks, and a plate on the wrong leg is a plate in the wrong place", LegJobKeepsPlatesOnTheirLegs);
            return f;
        }

        // every filled block of a design that is joined by faces to the
        // surface of the innermost layer's box, without leaving the width of
        // layer 3's box
        static HashSet<(int, int, int)> HeldInOneBox(ArmourForgeDesign design)
        {
            // The set is copied out once, so each neighbour test is a hash lookup rather than a
            // fresh pass over the design.
            var cells = design.FilledCells().Select(c => (c.Item1, c.Item2, c.Item3)).ToHashSet();
            var inner = design.LayerBox(0);
            var outer = design.LayerBox(3);
            // The seeds are filled blocks on the surface of the innermost box; a filled block deep
            // inside that box is reached only through its neighbours, never taken as a seed.
            var held = cells.Where(c =>
                c.Item1 >= inner.Item1 && c.Item1 <= inner.Item2 && c.Item2 >= inner.Item3 && c.Item2 <= inner.Item4
                && c.Item3 >= inner.Item5 && c.Item3 <= inner.Item6
                && (c.Item1 == inner.Item1 || c.Item1 == inner.Item2 || c.Item2 == inner.Item3 || c.Item2 == inner.Item4
                    || c.Item3 == inner.Item5 || c.Item3 == inner.Item6))
                .ToHashSet();
            var queue = new Queue<(int, int, int)>(held);
            while (queue.Count > 0)
            {
                var (cx, cy, cz) = queue.Dequeue();
                foreach (var (nx, ny, nz) in new[] {
                        (cx + 1, cy, cz), (cx - 1, cy, cz), (cx, cy + 1, cz),
                        (cx, cy - 1, cz), (cx, cy, cz + 1), (cx, cy, cz - 1) })
                {
                    // Only x is held to layer 3's box; y and z may run past it, so a block out of
                    // the box above or below still counts as held if it is joined by faces.
                    if (nx >= outer.Item1 && nx <= outer.Item2
                        && cells.Contains((nx, ny, nz)) && held.Add((nx, ny, nz)))
                    {
                        queue.Enqueue((nx, ny, nz));
                    }
                }
            }
            return held;
        }

        // whether a block on one side of a design is joined by faces, through
        // blocks of that same side only, to that side's innermost layer
        static bool HeldOnItsLeg(ArmourForgeDesign design, ArmourSide side,
            int x, int y, int z)
        {
            var onSide = design.SidedCells()
                .Where(c => c.Item1 == side)
                .Select(c => (c.Item2, c.Item3, c.Item4)).ToHashSet();
            // The start block need not be one of this side's blocks; it is walked from either way.
            var seen = new HashSet<(int, int, int)> { (x, y, z) };
            var queue = new Queue<(int, int, int)>(seen);
            while (queue.Count > 0)
            {
                var (cx, cy, cz) = queue.Dequeue();
                // The start block itself is tested first, so a block already on the innermost
                // layer is held without any neighbour.
                if (design.LayerOf(side, cx, cy, cz) == 0)
                {
                    return true;
                }
                foreach (var (nx, ny, nz) in new[] {
                        (cx + 1, cy, cz), (cx - 1, cy, cz), (cx, cy + 1, cz),
                        (cx, cy - 1, cz), (cx, cy, cz + 1), (cx, cy, cz - 1) })
                {
                    // Only blocks of this side are walked, so a path through the other leg's
                    // blocks never holds this block up, even where the two legs' shells overlap.
                    if (!onSide.Contains((nx, ny, nz)) || !seen.Add((nx, ny, nz)))
                    {
                        continue;
                    }
                    queue.Enqueue((nx, ny, nz));
                }
            }
            // An empty set of this side's blocks, or a block cut off from layer 0, ends here as
            // not held.
            return false;
        }

    }
}
