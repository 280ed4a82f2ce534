using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

/// The v0.0.22-B8, -B9 and -B10 checks.
public static partial class PairDragSelfTest
{
    /// The COMBINE FOR DUAL WIELD dialog stays inside its screen at every resolution
    /// checked, the 1920-wide layout included.
    private static bool B8Layout()
    {
        var problems = new List<string>();
        // 2580 x 1080 is a wider-than-usual screen; the box must stay 480 x 210 and centred there
        // too, not stretch with the width.
        foreach (var (w, h) in new[] { (1920, 1080), (2580, 1080) })
        {
            string at = $"{w} x {h}";
            var (box, combine, cancel) = InventoryScreen.CombineDialogLayout(w, h);
            if (box.W != 480 || box.H != 210) problems.Add($"{at}: the box is {box.W} x {box.H}, not 480 x 210");
            if (box.X < 0 || box.Y < 0 || box.Right > w || box.Bottom > h) problems.Add($"{at}: the box is not on the screen");
            // Half a pixel of slack lets an odd width or height round the box's corner to a whole
            // pixel and still count as centred.
            if (MathF.Abs(box.Centre.X - w * 0.5f) > 0.5f || MathF.Abs(box.Centre.Y - h * 0.5f) > 0.5f)
                problems.Add($"{at}: the box is not centred");
            foreach (var (label, button) in new[] { ("COMBINE", combine), ("CANCEL", cancel) })
                if (button.X < box.X || button.Y < box.Y || button.Right > box.Right || button.Bottom > box.Bottom)
                    problems.Add($"{at}: {label} stands outside the box");
            // The COMBINE button must end at or before CANCEL begins, so COMBINE is the left
            // button of the two.
            if (combine.Right > cancel.X) problems.Add($"{at}: the two buttons overlap");
            // Each button is (480 - 60) / 2 = 210 wide, so two of them plus 60 of margin and gap
            // fill the 480-wide box exactly; the foot sits 14 above the box's bottom.
            if (MathF.Abs(combine.W - (480 - 60) * 0.5f) > 0.01f || MathF.Abs(combine.Bottom - (box.Bottom - 14)) > 0.01f)
                problems.Add($"{at}: the buttons are not (480 - 60) / 2 wide and 32 tall at the box's foot");
            // The dialog must leave the bar's reserved strip at the screen's foot free, not merely
            // stay on the screen.
            if (box.Bottom > h - InventoryScreen.HotbarReserve)
                problems.Add($"{at}: the box reaches into the bar's reserve");

            // A fresh rig per resolution, so a pair made at one size cannot leak into the next.
            var rig = new BagRig(null) { CanvasWidth = w, CanvasHeight = h };
            var player = rig.Player;
            var target = Dagger("target", "Target Dagger", ForgeMaterial.Wood);
            var dragged = Dagger("dragged", "Dragged Dagger", ForgeMaterial.Wood);
            player.Inventory.Place(7, target);
            player.Inventory.Place(3, dragged);
            // One frame first so the bag is laid out before the drag; the drag reads slot
            // positions from that frame.
            rig.Frame();
            // Dragging slot 3 onto slot 7 makes slot 7's dagger the target, which is why the pair
            // is looked for at slot 7.
            DragAndDrop(rig, 3, 7);
            // Without a box, the text and button checks below have nothing to read, so this size
            // is skipped after one problem.
            if (!rig.Screen.CombineBox.HasValue) { problems.Add($"{at}: the drag opened no box"); continue; }
            foreach (string word in new[] { "COMBINE FOR DUAL WIELD", "BOTH BLADES SWING TOGETHER - RIGHT-CLICK THE PAIR TO SEPARATE", "RIGHT HAND", "LEFT HAND", "TARGET DAGGER", "DRAGGED DAGGER" })
            {
                // Only text whose lines fall inside the box's height counts, so the same words
                // drawn elsewhere on the screen cannot pass the check.
                var w2 = Said(rig).FirstOrDefault(x => x.Text.Contains(word) && x.Y >= box.Y && x.Bottom <= box.Bottom);
                // FirstOrDefault on a struct yields a default with a null Text, which is how "not
                // drawn" is told apart.
                if (w2.Text == null) problems.Add($"{at}: '{word}' is not drawn in the box");
                else if (w2.X < box.X + 1 || w2.Right > box.Right - 1)
                    problems.Add($"{at}: '{word}' runs out of the box ({w2.X:0} to {w2.Right:0}, the box is {box.X:0} to {box.Right:0})");
            }
            foreach (var (label, button) in new[] { ("COMBINE", combine), ("CANCEL", cancel) })
            {
                // The label on its button -- inside it.
                var label_ = Said(rig).FirstOrDefault(x => x.Text == label && x.Y >= button.Y && x.Bottom <= button.Bottom);
                if (label_.Text == null) problems.Add($"{at}: the {label} button's label is not drawn on it");
                else if (label_.X < button.X || label_.Right > button.Right)
                    problems.Add($"{at}: the {label} label runs off its button");
            }
            // And it acts: COMBINE at the layout's centre makes the pair.
            rig.Click(combine.Centre);
            rig.Frame();
            // The click alone is not enough: the frame after it applies the combine before slot 7
            // is read.
            if (PairAt(player, 7) == null) problems.Add($"{at}: COMBINE at the layout's centre made no pair");
        }
        return Report(problems);
    }

    /// A pair card names both blades (rarity tint each), lists each blade's own
    /// stat block, and shows ONE combined swing-speed line.
    private static bool B9Card()
    {
        var problems = new List<string>();
        var right = Dagger("right", "Wooden Dagger", ForgeMaterial.Wood);
        var left = Dagger("left", "Iron Dagger", ForgeMaterial.Iron);
        // Giving the left blade a different rarity lets the tint check tell the two names apart.
        left.Rarity = Rarity.Rare;
        var pair = DualPairs.Make(right, left);
        var lines = ItemCard.Lines(pair);
        var texts = lines.Select(l => l.Text).ToList();
        if (texts.Count == 0 || texts[0] != "DUAL DAGGERS")
            problems.Add($"the card's kind is '{(texts.Count == 0 ? "" : texts[0])}', not DUAL DAGGERS");
        if (ItemCard.KindOf(pair) != "DUAL DAGGERS") problems.Add("KindOf(pair) is not DUAL DAGGERS");

        // ONE combined swing-speed line: the pair's harmonic mean, no block for it.
        string combined = ItemFacts.Format(StatKind.AttackSpeed, pair.Stat(StatKind.AttackSpeed));
        // The combined speed is formatted with the same formatter as any stat, so the line must
        // match it exactly, spacing included.
        if (!texts.Contains("BOTH SWING AT SPEED " + combined))
            problems.Add("no 'BOTH SWING AT SPEED " + combined + "' line (the pair's harmonic mean)");

        // Both blades' lines, right side before left side.
        int ri = texts.FindIndex(t => t == "RIGHT  WOODEN DAGGER");
        int li = texts.FindIndex(t => t == "LEFT  IRON DAGGER");
        if (ri < 0) problems.Add("the card does not name the RIGHT blade (RIGHT  WOODEN DAGGER)");
        if (li < 0) problems.Add("the card does not name the LEFT blade (LEFT  IRON DAGGER)");
        if (ri >= 0 && li > ri)
        {
            // The right block is every line strictly between the two names; this only holds if
            // RIGHT comes before LEFT.
            var rightBlock = texts.Skip(ri + 1).Take(li - ri - 1).ToList();
            // The left block runs until the separate hint, which ends the card.
            var leftBlock = texts.Skip(li + 1).TakeWhile(t => t != "RIGHT-CLICK TO SEPARATE").ToList();
            foreach (var f in ItemFacts.Stats(right))
                if (!rightBlock.Contains("  " + f.Label + " " + f.Value))
                    problems.Add($"the right blade's '{f.Label} {f.Value}' is not on its lines");
            foreach (var f in ItemFacts.Stats(left))
                if (!leftBlock.Contains("  " + f.Label + " " + f.Value))
                    problems.Add($"the left blade's '{f.Label} {f.Value}' is not on its lines");
            // And the two blocks are genuinely different stats -- proof the lines
            // are the blade's own and not one block drawn twice.
            string rd = "  DAMAGE " + ItemFacts.Format(StatKind.Damage, right.Stat(StatKind.Damage));
            string ld = "  DAMAGE " + ItemFacts.Format(StatKind.Damage, left.Stat(StatKind.Damage));
            // Wood and iron must differ in damage, or the own-block check below would pass even if
            // one block were drawn twice.
            if (rd == ld) problems.Add("the fixtures' damage is the same - the check cannot tell the blades apart");
            if (!rightBlock.Contains(rd) || rightBlock.Contains(ld))
                problems.Add("the right blade's block does not hold the RIGHT blade's damage alone");
            if (!leftBlock.Contains(ld) || leftBlock.Contains(rd))
                problems.Add("the left blade's block does not hold the LEFT blade's damage alone");
        }

        // The last line says how to separate the pair, in the dim colour.
        if (lines.Count == 0 || lines[lines.Count - 1].Text != "RIGHT-CLICK TO SEPARATE" || lines[lines.Count - 1].Colour != Widgets.Dim)
            problems.Add("the last line is not RIGHT-CLICK TO SEPARATE in the dim colour");

        // Each name in its OWN blade's rarity colour.
        if (ri >= 0 && lines[ri].Colour != ItemCard.Tint(right.Rarity)) problems.Add("the right blade's name is not in its rarity's colour");
        if (li >= 0 && lines[li].Colour != ItemCard.Tint(Rarity.Rare)) problems.Add("the left blade's name is not in ITS rarity's colour (Rare)");
        // If both rarities tinted alike the colour checks above would prove nothing, so that is
        // reported too.
        if (ItemCard.Tint(right.Rarity) == ItemCard.Tint(Rarity.Rare))
            problems.Add("the two rarities tint alike - the check cannot tell them apart");

        // The kind follows the pair's parts.
        if (ItemCard.KindOf(DualPairs.Make(Hatchet("a", "Axe", ForgeMaterial.Wood), Hatchet("b", "Axe Two", ForgeMaterial.Wood))) != "DUAL AXES")
            problems.Add("a pair of micro axes is not DUAL AXES");
        var mallet = Hatchet("m", "Mallet", ForgeMaterial.Wood);
        mallet.Archetype = Archetype.Hammer;
        // A hammer paired with an axe still counts as DUAL AXES, so the kind follows the axe
        // family, not the exact archetype.
        if (ItemCard.KindOf(DualPairs.Make(Hatchet("a", "Axe", ForgeMaterial.Wood), mallet)) != "DUAL AXES")
            problems.Add("a hammer with an axe is not DUAL AXES");

        // A plain item's card draws exactly as before -- its kind, then its lines;
        // the pair's lines did not seep in.
        var plain = ItemCard.Lines(right).Select(l => l.Text).ToList();
        // The pair's RIGHT, LEFT and BOTH prefixes must never show up on a plain item's card.
        if (plain.Any(t => t.StartsWith("RIGHT") || t.StartsWith("LEFT") || t.StartsWith("BOTH")))
            problems.Add("a plain dagger's card grew the pair's lines");
        if (plain.Count == 0 || plain[0] != ItemCard.KindOf(right))
            problems.Add("a plain dagger's card does not start with its kind");

        // And it draws: both names.
        var rig = new BagRig(null);
        rig.Ui.Begin(1920, 1080);
        ItemCard.Draw(rig.Ui, pair, 400, 100, 1920, 1080);
        var written = PhysicsSelfTest.ReadBack(rig.Ui);
        if (!written.Any(w => w.Text == pair.Name.ToUpperInvariant())) problems.Add("the card does not draw the pair's name");
        if (!written.Any(w => w.Text == "RIGHT  WOODEN DAGGER") || !written.Any(w => w.Text == "LEFT  IRON DAGGER"))
            problems.Add("the card does not draw both blades' names");

        // And the bag draws it: hover it in the open bag.
        rig.Player.Inventory.Place(9, pair);
        rig.Frame();
        // The second frame passes the slot's centre as the pointer, so the hover card is that of
        // the pair in slot 9.
        rig.Frame(Centre(rig, 9));
        rig.Screen.DrawHoverCard();
        if (!Said(rig, "RIGHT-CLICK TO SEPARATE")) problems.Add("the bag's hover card over a pair does not say how to separate it");

        return Report(problems);
    }

    /// A micro axe's icon is an axe: the pair's icon is one, DOUBLED and MIRRORED.
    /// Every draping is first measured on the fixture hatchet itself, so "the head
    /// is on the right" is a fact about hatchets, not about these constants.
    private static bool B10Icon()
    {
        // Every icon is drawn into its own 400 x 400 renderer, so quads from earlier draws never
        // mix into a count.
        UiRenderer Fresh() { var u = new UiRenderer(); u.Begin(400, 400); return u; }
        List<UiRenderer.QueuedQuad> Quads(UiRenderer ui) => ui.QueuedForChecks();
        // The mean x of the quads in one colour -- the metal's lean and mirror, in one number.
        float MeanX(IEnumerable<UiRenderer.QueuedQuad> quads, Vector4 colour)
        {
            var xs = quads.Where(q => q.Colour == colour).ToList();
            // NaN when no quad has the colour makes every comparison false; the checks are written
            // as !(a > b) so a missing colour fails.
            return xs.Count == 0 ? float.NaN : xs.Average(q => q.X + q.W * 0.5f);
        }
        var problems = new List<string>();
        var ironWarm = new Vector4(Belnozo.Rendering.SceneRenderer.ParseHex(Belnozo.Items.ForgeMaterials.Get(ForgeMaterial.Iron).SwatchHex), 1f);
        var wood = new Vector4(Belnozo.Rendering.SceneRenderer.ParseHex(Belnozo.Items.ForgeMaterials.Get(ForgeMaterial.Wood).SwatchHex), 1f);

        var right = Hatchet("hr", "Right Hatchet", ForgeMaterial.Iron);
        var left = Hatchet("hl", "Left Hatchet", ForgeMaterial.Iron);

        // The fixture itself is drawn with its head on the right of its haft -- the
        // check's whole reference point.
        var one = Fresh();
        ItemIcon.Draw(one, 100, 100, 60, right);
        var one_ = Quads(one);
        if (one_.Count == 0) { problems.Add("a micro hatchet draws no quads"); return Report(problems); }
        // Iron right of wood on one hatchet is the reference; if it is not, the mirror checks
        // below would read backwards.
        if (MeanX(one_, ironWarm) <= MeanX(one_, wood))
            problems.Add("the fixture hatchet's iron head is not to the right of its haft - the check's premise is wrong");

        // One hatchet fills its square.
        float oneHeight = one_.Max(q => q.Y + q.H) - one_.Min(q => q.Y);
        float oneWidth = one_.Max(q => q.X + q.W) - one_.Min(q => q.X);
        // At least 30 of the 60 px in either direction, so a shrunken icon fails.
        if (MathF.Max(oneHeight, oneWidth) < 30)
            problems.Add($"a micro hatchet's icon is {oneWidth:0} x {oneHeight:0} px in a 60 px square - a speck, not fitted");
        // The square is x and y from 100 to 160, given by the draw at (100, 100) with size 60.
        if (one_.Any(q => q.X < 100 || q.X + q.W > 160 || q.Y < 100 || q.Y + q.H > 160))
            problems.Add("a micro hatchet's icon draws outside its square");

        // The pair's icon is one axe DOUBLED (no per-item variation) and MIRRORED:
        // the left blade's head is on its haft's other side.
        var pair = DualPairs.Make(right, left);
        var both = Fresh();
        ItemIcon.Draw(both, 100, 100, 60, pair);
        var both_ = Quads(both);
        // Exactly twice one hatchet's quads: each blade is the stock hatchet shape, unchanged per
        // item.
        if (both_.Count != one_.Count * 2)
            problems.Add($"the pair's icon is {both_.Count} quads, not two hatchets' {one_.Count * 2} (a pair-unaware draw would paint the stock shape of one)");
        else
        {
            // The first half of the quads is the left blade, so the pair draws its left blade
            // first.
            var leftBlade = both_.Take(one_.Count).ToList();
            var rightBlade = both_.Skip(one_.Count).ToList();
            if (!(MeanX(rightBlade, ironWarm) > MeanX(rightBlade, wood)))
                problems.Add("the right blade's head is not to the right of its haft");
            if (!(MeanX(leftBlade, ironWarm) < MeanX(leftBlade, wood)))
                problems.Add("the left blade is not mirrored: its head is on the right of its haft, the same way as the right blade's");
            // And they are on opposite sides: left blade left of the pair's middle.
            float lm = leftBlade.Average(q => q.X + q.W * 0.5f);
            float rm = rightBlade.Average(q => q.X + q.W * 0.5f);
            // 130 is the middle of the 100 to 160 square.
            if (!(lm < 130 && rm > 130))
                problems.Add($"the left blade is not on the left and the right on the right (middles {lm:0} and {rm:0}, the square's middle is 130)");
            // Both fit the square.
            if (both_.Any(q => q.X < 100 || q.X + q.W > 160 || q.Y < 100 || q.Y + q.H > 160))
                problems.Add("the pair's icon draws outside its square");
        }

        // A pair BUILT from daggers keeps the daggers' blade.
        var wd = Dagger("wd", "Wooden Dagger", ForgeMaterial.Wood);
        var id = Dagger("id", "Iron Dagger", ForgeMaterial.Iron);
        var daggerPair = DualPairs.Make(wd, id);
        var daggerIcon = Fresh();
        // This icon is drawn at (0, 0), so the left half of the square is x up to 30.
        ItemIcon.Draw(daggerIcon, 0, 0, 60, daggerPair);
        // The left blade is the one with the iron; it is drawn on the left half
        // of the square.
        var ironQuads = Quads(daggerIcon).Where(q => q.Colour == ironWarm).ToList();
        if (ironQuads.Count == 0) problems.Add("the pair of a wooden and an iron dagger draws no iron");
        else if (ironQuads.Any(q => q.X + q.W * 0.5f > 30))
            problems.Add("the iron (left) dagger's blade is drawn on the right of the pair");

        return Report(problems);
    }

    /// The hint for dragging an item of this kind onto another to pair them.
    private static string PairHintFor(string kind) => "DRAG ONTO ANOTHER " + kind + " TO DUAL WIELD";
}
