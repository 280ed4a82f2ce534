using System;
using System.Linq;
using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

public static partial class PoseSheetSelfTest
{
    // ----- a pair: two blades, one in each fist ----------------------------------

    /// <summary>
    /// A pair is drawn as the bag's COMBINE makes it: a row for every blow of its dual set,
    /// both blades in every frame - the left grip in the left fist, its tip and its lowest point
    /// measured - the left blade placed in every state, and anything but two blades of one
    /// family turned away in a sentence.
    /// </summary>
    private static bool PairsRender()
    {
        foreach (var (weapon, half, set) in new (string, Func<ItemDefinition>, SwingSet)[]
        {
            ("pair:micro-sword+micro-sword", () => MicroBladeFixture.Sword(ForgeMaterial.Iron), SwingSet.DualDaggers),
            ("pair:micro-axe+micro-axe", () => MicroBladeFixture.Axe(ForgeMaterial.Iron), SwingSet.DualAxes),
        })
        {
            // The chain is the one the combined pair swings, not either blade's alone.
            var chain = PoseSheet.ComboOf(DualPairs.Join(half(), half()));
            if (chain.Count == 0 || chain.Any(b => b.Set != set))
                return Fail($"{weapon}: the pair swings {string.Join(" > ", chain.Select(b => $"{b.Set}:{b.Name}"))}, not the {set} chain");

            var sheet = PoseSheet.Make(new SheetOptions { Weapon = weapon, Combo = true, Frames = 4, Views = ["side"], Px = 0.3f });
            if (sheet.Rows.Count != chain.Count)
                return Fail($"{weapon}: {sheet.Rows.Count} rows for a chain of {chain.Count}");
            for (int s = 0; s < chain.Count; s++)
                if (!sheet.Rows[s].Contains(chain[s].Name))
                    return Fail($"{weapon}: row {s + 1} is \"{sheet.Rows[s]}\" where the pair swings {chain[s].Name}");

            foreach (var f in sheet.Frames)
            {
                if (!f.HasWeapon || f.OffTipMetres is null)
                    return Fail($"{weapon}, {f.Row}, frame {f.Index}: a blade is missing");
                // The same six centimetres the right grip is held to.
                if (float.IsNaN(f.OffGripGapCentimetres) || f.OffGripGapCentimetres > 6f)
                    return Fail($"{weapon}, {f.Row}, frame {f.Index}: the left grip is {f.OffGripGapCentimetres:0.0} cm from the left hand");
                if (float.IsNaN(f.LowestSolidMetres) || float.IsNaN(f.OffLowestSolidMetres))
                    return Fail($"{weapon}, {f.Row}, frame {f.Index}: a blade has no lowest point");
            }
            // Two blades cover more of a cell than the thirty pixels one weapon is owed.
            if (sheet.Cells.Any(c => c.VisiblePixels[Array.IndexOf(PoseSheet.PartNames, "weapon")] < 30))
                return Fail($"{weapon}: a cell with the blades barely on the picture");

            foreach (var state in new[] { "idle", "walk", "guard", "sheathed", "lead", "smash" })
            {
                var drawn = PoseSheet.Make(new SheetOptions { Weapon = weapon, State = state, Frames = 3, Views = ["side"], Px = 0.3f });
                if (drawn.Frames.Count == 0 || drawn.Frames.Any(f => f.OffTipMetres is null))
                    return Fail($"{weapon}, --state {state}: the left blade is not placed");
            }
        }

        // What is not a pair of one family is turned away in a sentence.
        foreach (var (junk, words) in new[]
        {
            ("pair:micro-sword+micro-axe", "ONE family"),
            ("pair:micro-sword", "two blades"),
            ("pair:none+micro-sword", "each half of a pair"),
        })
        {
            try { PoseSheet.Make(new SheetOptions { Weapon = junk, Px = 0.3f }); return Fail($"--weapon {junk} was drawn"); }
            catch (ArgumentException e) when (e.Message.Contains(words)) { }
            catch (ArgumentException e) { return Fail($"--weapon {junk}: refused with \"{e.Message}\", expected it to say \"{words}\""); }
        }
        return true;
    }
}
