using System.Collections.Generic;
using System.Numerics;
using Belnozo.Items;

namespace Belnozo.Core
{
    // p16-notes, the dialog: dragging one micro blade onto another.  This proves what the
    // player MEETS on every route that brings two micro blades together:
    //
    //   - dragging one micro blade so its cell rests on ANOTHER's rearranges nothing at
    //     all: a box asks first, and its two answers are the two things that can then
    //     happen;
    //   - the pair opens in the cell dragged ONTO; when the held blade is dragged onto
    //     another bar cell, the highlight and the hand go with the pair;
    //   - dropping one micro blade onto anything it cannot pair with - a hatchet, a pair
    //     already made, a long sword - is the rearrangement it always was, and no box
    //     opens over it.
    public static partial class PairDragSelfTest
    {
        public static int Run()
        {
            int failures = 0;
            failures += Check("B1 a micro blade dragged onto another: the ghost says COMBINE, letting go opens the box and swaps nothing, COMBINE puts the pair in the TARGET's square", B1BagOntoBag);
            failures += Check("B2 CANCEL and a click on the catcher move nothing - and the box opens again afterwards", B2CancelAndCatcher);
            failures += Check("B3 the bar's routes: a bag blade onto the held blade's cell, the held blade onto another bar cell (the highlight goes with the pair), a bar blade onto a bag blade", B3TheBar);
            failures += Check("B4 no popup, and today's answer, for incompatible items on all four routes and for the food lesson's bag", B4NoPopup);
            failures += Check("B5 the box keeps itself honest: a moved blade closes it with a notice that survives a frame, busy hands keep it up with the reason in it, and a refused hand still says so", B5Honest);
            failures += Check("B6 a right-click separates a pair (bag square and bar cell); a plain weapon answers nothing; a full bag refuses with nothing moved", B6Separate);
            failures += Check("B7 while the box is up nothing behind it answers: no drag, no card, no piece, no figure, no right- or ctrl-press (SPLIT's box too) - and every character of its own words is drawn by the font", B7Isolation);
            failures += Check("B8 the box fits the screen at 1920 x 1080 and 2580 x 1080: on it, both buttons inside it and apart, clear of the bar - and a real combine works at both", B8Layout);
            failures += Check("B9 the pair's card names its kind and its pace, then each blade by name with that blade's own numbers, and says how to separate", B9Card);
            failures += Check("B10 the pair's icon draws both blades, the right on the right and the left mirrored on the left; a micro blade's icon is fitted to the square", B10Icon);
            failures += Check("B11 a single micro blade says what it is and that it pairs: the bag's card and the forge call it a DAGGER or a HATCHET, the card ends DRAG ONTO ANOTHER ... TO DUAL WIELD, the forge calls it that - and a blade that cannot pair says none of it; an item reopened at the forge is called what its own card calls it (a forged hammer a MALLET)", B11MicroBladeSaysItPairs);
            failures += Check("B12 the merchant's card of a pair shows each blade by name with ITS OWN damage and specials, the pace both swing at, and still fits what the counter says under it - never the pair's averaged numbers", B12MerchantCard);
            failures += Check("B13 the forge says the rule: a sword's BLADE and an axe's WHOLE length counted in rows over the line, DAGGER / HATCHET - PAIRS FOR DUAL WIELD under it, how far over when it is a few rows over, nothing when it is long - on the readout and on the drawn screen; a forged hammer in its own words; every word follows a moved dial on the same design", B13ForgeSaysTheRule);
            failures += Check("B14 the COMBINE FOR DUAL WIELD box and the SPLIT STACK box are OPAQUE: each is filled at full strength in the panel's colour and the equipped column's words beneath it cannot show through (p16-notes)", B14BoxesAreOpaque);
            failures += Check("B15 the forge's first state chip says what the design IS: DAGGER / HATCHET / MALLET while it is micro (the readout's WEAPON TYPE and the bag's card say the same word), SWORD / AXE / SPEAR / BOW / MUSKET otherwise (PISTOL for a gun under half a barrel, as the readout says) - and it follows the dials (p16-notes)", B15ForgeChipNamesTheBlade);
            failures += Check("B16 the job bench marks a micro blade's handle where the forge does: a dagger's split is the sword's six-row band, a hatchet's the axe's column strip, and there is no dagger-only split left anywhere (p16-notes, void since D3)", B16JobBenchSplitsAsTheForgeDoes);
            failures += Check("B17 the item HOVER CARD is opaque (2026-10-04, the combat rework's open item: it was filled at 0.92, so the equipped column's words showed through it): a dagger hovered in the bag and painted in Game's own pass - the card and the box its piece turns in are both opaque", B17HoverCardIsOpaque);
            failures += Check("B18 the forge's HANDLE label stands clear of the state chips (2026-10-04, pre-existing: a sword's was written under the grid, where the chips stand at 1080p, and the first chip hid it) - the stock sword, the wooden dagger and a long blade write it beside the handle band, off the chips' row", B18HandleClearOfTheChips);
            System.Console.WriteLine(failures == 0
                ? "All pair drag checks passed."
                : failures + " pair drag check(s) FAILED.");
            // The return value is the number of failed checks, zero when all pass.
            return failures;
        }

        private static int Check(string what, System.Func<bool> check)
        {
            bool ok;
            // An exception in a check counts as one failure with its type and message, so one
            // broken check cannot stop the rest of the run.
            try { ok = check(); }
            catch (System.Exception exception)
            {
                System.Console.WriteLine("  FAIL  " + what + " - threw " + exception.GetType().Name + ": " + exception.Message);
                return 1;
            }
            System.Console.WriteLine((ok ? "  pass  " : "  FAIL  ") + what);
            return ok ? 0 : 1;
        }

        private static bool Report(List<string> bad)
        {
            foreach (string line in bad) System.Console.WriteLine("    " + line);
            // Every collected fault is printed before the verdict, so one run shows all the
            // problems in a check and not just the first.
            return bad.Count == 0;
        }

        private static ItemDefinition Dagger(string id, string name,
            ForgeMaterial material = ForgeMaterial.Wood)
        {
            // The fixture's micro sword is a dagger; only its Id and Name are changed so the box
            // and its checks can tell two daggers apart.
            ItemDefinition design = MicroBladeFixture.Sword(material);
            design.Id = id;
            design.Name = name;
            return design;
        }

        private static ItemDefinition Hatchet(string id, string name,
            ForgeMaterial material = ForgeMaterial.Wood)
        {
            ItemDefinition design = MicroBladeFixture.Axe(material);
            design.Id = id;
            design.Name = name;
            return design;
        }

        // A single stone, stacked alone: an item that is no blade at all.
        private static ItemDefinition Filler(string id)
        {
            ItemDefinition design = ItemDefinition.NewMaterial(ForgeMaterial.Stone);
            design.Id = id;
            // MaxStack and Count of 1 keep the stone a single, unstackable item.
            design.MaxStack = 1;
            design.Count = 1;
            return design;
        }

        // A bar cell's index among the inventory's cells.
        private static int Cell(int bar) => Inventory.ReserveIndex(bar);

        // Puts the blade on the bar cell and selects that cell, so the hand holds it.
        private static void Hold(Player player, int bar, ItemDefinition blade)
        {
            player.Inventory.Place(Cell(bar), blade);
            // Selecting the cell after placing the blade is what puts the blade in the hand.
            player.UseHotbarSlot(bar);
        }

        // One line per watched home: where a design sits, the hand, the wielded item and
        // the highlight.  Every "nothing moved" in this file is this description held
        // equal before and after the gesture.
        private static string Layout(Player player, params ItemDefinition[] things)
        {
            string homes = string.Join(" | ", System.Linq.Enumerable.Select(things,
                t => t is null ? "-" : t.Name + "@[" + string.Join(",", player.HomesOf(t)) + "]"));
            return homes + " | hand " + (player.Equipment.MainHand?.Name ?? "-")
                + " | wielded " + (player.Wielded?.Name ?? "-")
                + $" | highlight {player.Hotbar.SelectedIndex}";
        }

        private static ItemDefinition PairAt(Player player, int cell)
        {
            ItemDefinition at = player.Inventory.At(cell);
            // A cell counts only when it holds an item that is a pair; an empty cell or a single
            // blade both give null.
            return at != null && at.Pair != null ? at : null;
        }

        private static bool AnyPair(Player player)
        {
            return System.Linq.Enumerable.Any(player.Inventory.Items, i => i.Pair != null);
        }

        // The point to release on for a cell: a bar cell's centre (the bar's cells start
        // at 24) or a bag square's; the screen must have drawn it.
        private static Vector2 Centre(BagRig rig, int cell)
        {
            // Bar cells are numbered from 24 among the inventory's cells, so a bar cell's index
            // minus 24 is its place on the bar; for example, Cell(4) less 24 gives bar place 4.
            Vector2? point = Inventory.IsReserve(cell)
                ? rig.Screen.BarCentre(cell - 24)
                : rig.Screen.SquareCentre(cell);
            // A null centre means the last frame drew no such cell, so the release would land
            // nowhere; throwing makes Check report the fault by name.
            if (!point.HasValue)
                throw new System.InvalidOperationException($"the screen drew nothing at cell {cell}");
            return point.Value;
        }

        private static (InventoryScreen.DialogRect Box, InventoryScreen.DialogRect Yes, InventoryScreen.DialogRect No) BoxAt(BagRig rig)
        {
            return InventoryScreen.CombineDialogLayout(rig.CanvasWidth, rig.CanvasHeight);
        }

        // Press on the first blade's cell and release on the second's.
        private static void DragAndDrop(BagRig rig, int from, int to)
        {
            rig.Drag(Centre(rig, from), Centre(rig, to), true);
        }

        // The words the screen's own pass drew last frame, read back from the rig's UI.
        private static List<PhysicsSelfTest.Written> Said(BagRig rig) => PhysicsSelfTest.ReadBack(rig.Ui);

        private static bool Said(BagRig rig, string text) => System.Linq.Enumerable.Any(Said(rig), w => w.Text.Contains(text));

        private enum Route { BagToBag, BagToBar, BarToBar, BarToBag }

        // The cell dragged from and the cell dropped on, for each route.
        private static (int From, int To) Cells(Route route)
        {
            // Each route drags from bag square 3 or bar cell 2 and drops on bag square 7 or bar
            // cell 4, so from and to never share a cell.
            return route switch
            {
                Route.BagToBag => (3, 7),
                Route.BagToBar => (3, Cell(4)),
                Route.BarToBar => (Cell(2), Cell(4)),
                Route.BarToBag => (Cell(2), 7),
                _ => throw new System.ArgumentOutOfRangeException(nameof(route)),
            };
        }

        // B1: the whole bag-route drag for real - a drag begins, a ghost over the target's
        // square names the gesture, letting go opens the box with both blades, COMBINE
        // puts the pair in the TARGET's square and the dragged blade's square is empty.
        private static bool B1BagOntoBag()
        {
            List<string> bad = new List<string>();
            BagRig rig = new BagRig();
            Player player = rig.Player;
            ItemDefinition target = Dagger("target", "Target Dagger");
            ItemDefinition dragged = Dagger("dragged", "Dragged Dagger");
            player.Inventory.Place(7, target);
            player.Inventory.Place(3, dragged);

            rig.Frame();
            // The final false leaves the pointer held, so the ghost can be read before the
            // release; DragAndDrop passes true to release at once.
            rig.Drag(Centre(rig, 3), Centre(rig, 7), false);
            if (!rig.Screen.IsDragging) bad.Add("the pointer travelled past the threshold and no drag began");
            // COMBINE is written at full scale in the Gold accent.
            if (!System.Linq.Enumerable.Any(Said(rig), w => w.Text == "COMBINE"
                    && w.Scale == 1f && w.Colour == CharacterTheme.Gold))
                bad.Add("the ghost over a compatible dagger does not say COMBINE in the accent colour");
            Vector2 over = Centre(rig, 7);
            // The final argument is the item under the pointer; with a compatible dagger there,
            // the answer must be Combine.
            if (InventoryScreen.OutcomeOf(dragged, over, false, true, target)
                != InventoryScreen.DragOutcome.Combine)
                bad.Add("OutcomeOf over the compatible target is not Combine");
            // With no item passed as the fifth argument, OutcomeOf must still give Rearrange, so
            // existing four-argument callers keep their old answer.
            if (InventoryScreen.OutcomeOf(dragged, over, false, true) != InventoryScreen.DragOutcome.Rearrange)
                bad.Add("OutcomeOf with no item under it is not today's Rearrange (the four-argument calls must stand)");

            // The release is sent straight to OnPointerUp and then one frame is drawn at the same
            // point, so the box is drawn and its words can be read back.
            rig.Screen.OnPointerUp(over, player);
            rig.Frame(over);
            // Square 7 must still hold the target and square 3 the dragged dagger: letting go only
            // asks.
            if (player.Inventory.At(7) != target || player.Inventory.At(3) != dragged)
                bad.Add("letting go swapped the two daggers (the box should ask first and move nothing)");
            var combineBox = rig.Screen.CombineBox;
            if (combineBox is null) bad.Add("letting go over a compatible dagger opened no box");
            else
            {
                if (!ReferenceEquals(combineBox.Value.Target, target)) bad.Add("the box's target is not the dagger dropped ON");
                if (!ReferenceEquals(combineBox.Value.Dragged, dragged)) bad.Add("the box's dragged blade is not the dagger that was dragged");
            }
            if (!Said(rig, "COMBINE FOR DUAL WIELD")) bad.Add("the box is up and does not say COMBINE FOR DUAL WIELD");
            if (!Said(rig, "TARGET DAGGER") || !Said(rig, "DRAGGED DAGGER")) bad.Add("the box does not name both blades");

            (_, InventoryScreen.DialogRect yes, _) = BoxAt(rig);
            // Click returns false when nothing answered the press, so a box whose COMBINE button
            // misses its own rectangle is caught here.
            if (!rig.Click(yes.Centre)) bad.Add("a click at the centre of COMBINE answered nothing");
            rig.Frame();
            ItemDefinition pair = PairAt(player, 7);
            if (pair is null) bad.Add("COMBINE left no pair in the TARGET's square (7)");
            else
            {
                // The target becomes the right blade and the dragged dagger the left.
                if (!ReferenceEquals(pair.Pair.Right, target)) bad.Add("the pair's right blade is not the dagger dropped on");
                if (!ReferenceEquals(pair.Pair.Left, dragged)) bad.Add("the pair's left blade is not the dagger dragged");
            }
            if (player.Inventory.At(3) != null) bad.Add("the dragged blade's square (3) is not empty after COMBINE");
            // HomesOf must be empty for both blades: after COMBINE they live only inside the pair
            // and no longer hold cells of their own.
            if (player.HomesOf(target).Count != 0 || player.HomesOf(dragged).Count != 0)
                bad.Add("a blade is still in a home of its own after COMBINE");
            if (rig.Screen.CombineBox != null) bad.Add("the box is still up after COMBINE");
            // Nothing may overflow onto the ground; the two blades become a single item in the
            // target's square.
            if (rig.Floor.Count != 0) bad.Add("COMBINE put something on the ground");
            return Report(bad);
        }

        // B2: both refusals by their own routes - CANCEL's button and a click on the
        // catcher, also one over the target's own square - and each changes nothing,
        // makes nothing, and leaves the same drag able to open the box again.
        private static bool B2CancelAndCatcher()
        {
            List<string> bad = new List<string>();
            foreach (string refusal in new[] { "CANCEL", "the catcher", "the catcher over the target's own square" })
            {
                BagRig rig = new BagRig();
                Player player = rig.Player;
                ItemDefinition target = Dagger("target", "Target Dagger");
                ItemDefinition dragged = Dagger("dragged", "Dragged Dagger");
                player.Inventory.Place(7, target);
                player.Inventory.Place(3, dragged);
                rig.Frame();
                DragAndDrop(rig, 3, 7);
                if (rig.Screen.CombineBox is null) { bad.Add(refusal + ": no box to answer"); continue; }
                string before = Layout(player, target, dragged);
                (InventoryScreen.DialogRect box, _, InventoryScreen.DialogRect no) = BoxAt(rig);
                Vector2 point = refusal switch
                {
                    // CANCEL's own button, a corner of the screen outside the box, and the
                    // target's own square, which must lie outside the box.
                    "CANCEL" => no.Centre,
                    "the catcher" => new Vector2(40f, rig.CanvasHeight - 40f),
                    _ => Centre(rig, 7),
                };
                // Only the third refusal clicks on the target's square; if that square fell inside
                // the box, the click would hit the box and not the catcher, so the run is reported
                // as badly staged and not as a failure of the screen.
                if (refusal.StartsWith("the catcher over") && box.Contains(point))
                {
                    bad.Add(refusal + ": the target's square is inside the box - the staging is wrong");
                    continue;
                }
                if (!rig.Click(point)) bad.Add(refusal + ": the click answered nothing");
                rig.Frame();
                if (rig.Screen.CombineBox != null) bad.Add(refusal + ": the box is still up");
                // Comparing Layout strings before and after covers every watched home, the hand,
                // the wielded item and the highlight in one test.
                if (Layout(player, target, dragged) != before)
                    bad.Add($"{refusal}: something moved ({before} -> {Layout(player, target, dragged)})");
                if (player.Inventory.At(3) != dragged || player.Inventory.At(7) != target)
                    bad.Add($"{refusal}: square 3 holds the other dagger, or square 7 does not hold the target");
                if (AnyPair(player)) bad.Add($"{refusal}: a pair was made");
                // The same drag again proves the refusal left no state behind that would keep the
                // box from opening a second time.
                DragAndDrop(rig, 3, 7);   // the same drag, the answer taken back: the box opens again
                if (rig.Screen.CombineBox is null) bad.Add($"{refusal}: after the answer the same drag opened no box");
            }
            return Report(bad);
        }

        // B3: the bar is its own set of routes.  A bag dagger released over the held
        // dagger's cell opens the box; COMBINE leaves the pair on the held dagger's cell
        // and the hand holds it; the held dagger released over ANOTHER bar cell's dagger
        // makes the pair on that cell and the highlight and hand follow; a bar dagger
        // released onto a bag dagger opens the box too.
        private static bool B3TheBar()
        {
            List<string> bad = new List<string>();
            BagRig rig = new BagRig();
            Player player = rig.Player;
            ItemDefinition held = Dagger("held", "Held Dagger");
            ItemDefinition dragged = Dagger("dragged", "Dragged Dagger");
            Hold(player, 2, held);
            player.Inventory.Place(5, dragged);
            rig.Frame();
            if (!ReferenceEquals(player.Wielded, held) || player.Hotbar.SelectedIndex != 2)
                Bad("the staging did not put the dagger in the hand on bar cell 2");

            rig.Drag(Centre(rig, 5), Centre(rig, Cell(2)), false);
            if (!Said(rig, "COMBINE")) Bad("a bag dagger over the held dagger's cell: the ghost does not say COMBINE");
            rig.Screen.OnPointerUp(Centre(rig, Cell(2)), player);
            rig.Frame(Centre(rig, Cell(2)));
            // The "is var" pattern always matches, even on null, so the block always runs and the
            // missing box is reported inside it; the HasValue test does the real check.
            if (rig.Screen.CombineBox is var heldOpen)
            {
                if (!heldOpen.HasValue) Bad("a bag dagger dropped on the held dagger's cell opened no box");
                else if (!ReferenceEquals(player.Hotbar[2], held) || !ReferenceEquals(player.Inventory.At(5), dragged))
                    Bad("the box opened and something had already moved");
            }
            (InventoryScreen.DialogRect box, InventoryScreen.DialogRect yes, _) = BoxAt(rig);
            rig.Click(yes.Centre);
            rig.Frame();
            ItemDefinition pair = PairAt(player, Cell(2));
            if (pair is null) Bad("COMBINE on the held dagger's cell left no pair there");
            else
            {
                if (!ReferenceEquals(pair.Pair.Right, held)) Bad("the pair's right blade is not the held dagger (the drop target)");
                if (!ReferenceEquals(player.Wielded, pair) || !ReferenceEquals(player.Equipment.MainHand, pair))
                    Bad("combined on the held dagger's cell and the hand holds " + (player.Wielded?.Name ?? "nothing"));
                // The pair lands on the held dagger's own cell, so the highlight must stay on cell
                // 2 and the hand must take the pair.
                if (player.Hotbar.SelectedIndex != 2) Bad($"the highlight left the pair's cell (now {player.Hotbar.SelectedIndex})");
            }
            if (player.Inventory.At(5) != null) Bad("the dragged bag blade's square is not empty");

            // the bar onto the bar: the held dagger on bar cell 1 dropped on another bar dagger
            BagRig barRig = new BagRig();
            Player barPlayer = barRig.Player;
            ItemDefinition heldAgain = Dagger("held", "Held Dagger");
            ItemDefinition other = Dagger("other", "Other Dagger");
            Hold(barPlayer, 1, heldAgain);
            barPlayer.Inventory.Place(Cell(4), other);
            barRig.Frame();
            barRig.Drag(Centre(barRig, Cell(1)), Centre(barRig, Cell(4)), false);
            if (!Said(barRig, "COMBINE")) Bad("a bar dagger over another bar dagger: the ghost does not say COMBINE (the bar's own route)");
            barRig.Screen.OnPointerUp(Centre(barRig, Cell(4)), barPlayer);
            barRig.Frame(Centre(barRig, Cell(4)));
            // The pattern here always matches too; the HasValue test inside decides whether the
            // box opened.
            if (barRig.Screen.CombineBox is var barOpen)
            {
                if (!barOpen.HasValue) Bad("the held bar dagger dropped on another bar dagger opened no box");
                else if (!ReferenceEquals(barPlayer.Hotbar[1], heldAgain) || !ReferenceEquals(barPlayer.Hotbar[4], other))
                    Bad("the bar's cells were exchanged under the box (the bar route swapped before asking)");
            }
            (_, yes, _) = BoxAt(barRig);
            barRig.Click(yes.Centre);
            barRig.Frame();
            ItemDefinition barPair = PairAt(barPlayer, Cell(4));
            if (barPair is null) Bad("the pair is not on bar cell 4 (the target's)");
            else
            {
                // The blade dropped ON is always the right blade and the dragged one the left,
                // whichever cell each came from.
                if (!ReferenceEquals(barPair.Pair.Right, other) || !ReferenceEquals(barPair.Pair.Left, heldAgain))
                    Bad("the pair is not the target on the right and the held dagger on the left");
                // The highlight follows the pair from bar cell 1 to bar cell 4 because the dragged
                // dagger was the one in the hand.
                if (barPlayer.Hotbar.SelectedIndex != 4)
                    Bad($"the held dagger combined on bar cell 4 and the highlight stayed on cell {barPlayer.Hotbar.SelectedIndex}");
                if (!ReferenceEquals(barPlayer.Wielded, barPair))
                    Bad("the held dagger combined on bar cell 4 and the hand holds " + (barPlayer.Wielded?.Name ?? "nothing"));
            }
            if (barPlayer.Inventory.At(Cell(1)) != null) Bad("the held dagger's own bar cell is not empty");

            // a bar blade onto a bag blade: the hand holds a SWORD on bar cell 0, a dagger
            // sits on bar cell 3 and another in bag square 8; the release opens the box and
            // STOWS nothing, and the pair leaves the hand alone.
            BagRig crossedRig = new BagRig();
            Player crossedPlayer = crossedRig.Player;
            ItemDefinition sword = Belnozo.Items.ItemDefinition.NewWeapon(Belnozo.Items.Archetype.Sword);
            sword.Id = "hand_sword";
            ItemDefinition handDagger = Dagger("on_bar", "Bar Dagger");
            ItemDefinition bagDagger = Dagger("in_bag", "Bag Dagger");
            Hold(crossedPlayer, 0, sword);
            crossedPlayer.Inventory.Place(Cell(3), handDagger);
            crossedPlayer.Inventory.Place(8, bagDagger);
            crossedRig.Frame();
            crossedRig.Drag(Centre(crossedRig, Cell(3)), Centre(crossedRig, 8), false);
            if (!Said(crossedRig, "COMBINE")) Bad("a bar dagger over a bag dagger: the ghost does not say COMBINE (not STOW)");
            crossedRig.Screen.OnPointerUp(Centre(crossedRig, 8), crossedPlayer);
            crossedRig.Frame(Centre(crossedRig, 8));
            // The pattern always matches; the HasValue test inside reports the missing box.
            if (crossedRig.Screen.CombineBox is var crossedOpen)
            {
                if (!crossedOpen.HasValue) Bad("a bar dagger dropped on a bag dagger opened no box");
                else if (!ReferenceEquals(crossedPlayer.Hotbar[3], handDagger) || !ReferenceEquals(crossedPlayer.Inventory.At(8), bagDagger))
                    Bad("the bar dagger was stowed (swapped with the bag dagger) before the box asked");
            }
            (_, yes, _) = BoxAt(crossedRig);
            crossedRig.Click(yes.Centre);
            crossedRig.Frame();
            ItemDefinition crossedPair = PairAt(crossedPlayer, 8);
            if (crossedPair is null) Bad("the pair is not in the bag square (8)");
            else if (!ReferenceEquals(crossedPair.Pair.Right, bagDagger) || !ReferenceEquals(crossedPair.Pair.Left, handDagger))
                Bad("the bag dagger is not the right blade and the bar dagger the left");
            if (crossedPlayer.Inventory.At(Cell(3)) != null) Bad("the dragged bar dagger's cell is not empty");
            // The sword on bar cell 0 is what the hand held before; combining two daggers neither
            // of which was held must leave both the wielded item and the highlight on cell 0.
            if (!ReferenceEquals(crossedPlayer.Wielded, sword) || crossedPlayer.Hotbar.SelectedIndex != 0)
                Bad("combining two blades that were not in the hand moved the hand");

            // the HELD blade onto a bag blade: the box asks, the pair lands in the bag
            // square, the hand is left empty and the held blade's cell empties
            BagRig heldRig = new BagRig();
            Player heldPlayer = heldRig.Player;
            ItemDefinition heldNow = Dagger("held", "Held Dagger");
            ItemDefinition bagNow = Dagger("in_bag", "Bag Dagger");
            Hold(heldPlayer, 1, heldNow);
            heldPlayer.Inventory.Place(9, bagNow);
            heldRig.Frame();
            DragAndDrop(heldRig, Cell(1), 9);
            // Unlike the routes above, COMBINE is clicked only when the box really opened, so a
            // missing box gives one report instead of a chain of them.
            if (heldRig.Screen.CombineBox is var heldNowOpen)
            {
                if (!heldNowOpen.HasValue) Bad("the held dagger dropped on a bag dagger opened no box");
                else
                {
                    (_, yes, _) = BoxAt(heldRig);
                    heldRig.Click(yes.Centre);
                    heldRig.Frame();
                    if (PairAt(heldPlayer, 9) == null) Bad("the held dagger onto a bag dagger left no pair in the bag square");
                    // The held dagger left the hand to become the left blade of a pair in a bag
                    // square, so the main hand must be empty rather than holding the pair.
                    if (heldPlayer.Equipment.MainHand != null) Bad("the held dagger combined into a bag square and the hand holds " + heldPlayer.Equipment.MainHand.Name);
                    if (heldPlayer.Inventory.At(Cell(1)) != null) Bad("the held dagger's cell is not empty");
                }
            }
            return Report(bad);

            void Bad(string message) => bad.Add(message);
        }

        // B4: no popup, and today's answer - for items that cannot pair (a dagger onto a
        // hatchet, a pair onto a dagger, a dagger onto a pair, a long sword onto a
        // dagger), each on every route: bag onto bag, bag onto the bar, bar onto the bar,
        // bar onto the bag; finally the food lesson's bag, where two daggers only do what
        // the lesson allows and the box must not open.
        private static bool B4NoPopup()
        {
            List<string> bad = new List<string>();
            // The items are built by factories rather than shared, because each route places them
            // in a new inventory and a pair holds its two blades; one instance cannot serve two
            // rigs.
            var cases = new (string What, System.Func<ItemDefinition> Dragged, System.Func<ItemDefinition> Target)[]
            {
                ("a dagger onto a micro axe",
                    () => Dagger("d", "Dagger"), () => Hatchet("h", "Hatchet")),
                ("a pair onto a dagger",
                    () => DualPairs.Make(Dagger("pa", "Pair Right"), Dagger("pb", "Pair Left")), () => Dagger("d", "Dagger")),
                ("a dagger onto a pair",
                    () => Dagger("d", "Dagger"), () => DualPairs.Make(Dagger("pa", "Pair Right"), Dagger("pb", "Pair Left"))),
                ("a sword with a 6-row blade onto a dagger",
                    () => MicroBladeFixture.Sword(6, ForgeMaterial.Iron), () => Dagger("d", "Dagger")),
            };
            foreach (var scenario in cases)
            {
                // Each incompatible case runs on all four routes, each in a fresh rig, so one
                // route's leftovers can never feed into the next.
                foreach (Route route in System.Enum.GetValues<Route>())
                {
                    BagRig rig = new BagRig();
                    Player player = rig.Player;
                    (int from, int to) = Cells(route);
                    ItemDefinition dragged = scenario.Dragged();
                    ItemDefinition target = scenario.Target();
                    player.Inventory.Place(from, dragged);
                    player.Inventory.Place(to, target);
                    rig.Frame();
                    rig.Drag(Centre(rig, from), Centre(rig, to), false);
                    if (Said(rig, "COMBINE")) bad.Add($"{scenario.What} ({route}): the ghost says COMBINE");
                    rig.Screen.OnPointerUp(Centre(rig, to), player);
                    rig.Frame(Centre(rig, to));
                    if (rig.Screen.CombineBox != null) bad.Add($"{scenario.What} ({route}): a box opened for it");
                    // Today's answer for a pair that cannot be made is the plain exchange: the
                    // dragged item lands in the target's cell and the target in the cell the drag
                    // began from, on every route.
                    if (player.Inventory.At(to) != dragged || player.Inventory.At(from) != target)
                        bad.Add($"{scenario.What} ({route}): the release did not do what it always did (the two cells exchanging)");
                }
            }

            foreach (Route route in System.Enum.GetValues<Route>())
            {
                BagRig rig = new BagRig();
                Player player = rig.Player;
                (int from, int to) = Cells(route);
                ItemDefinition dragged = Dagger("d", "Dragged Dagger");
                ItemDefinition target = Dagger("t", "Target Dagger");
                player.Inventory.Place(from, dragged);
                player.Inventory.Place(to, target);
                // The lesson begins after both daggers are placed and before the first frame, so
                // the screen draws the lesson's bag with the two daggers already in it.
                rig.Screen.BeginFoodLesson(null);
                rig.Frame();
                rig.Drag(Centre(rig, from), Centre(rig, to), false);
                if (Said(rig, "COMBINE")) bad.Add($"the food lesson ({route}): the ghost says COMBINE");
                rig.Screen.OnPointerUp(Centre(rig, to), player);
                rig.Frame(Centre(rig, to));
                if (rig.Screen.CombineBox != null) bad.Add($"the food lesson ({route}): a box opened");
                // In the food lesson only the bag-to-bar drop is held back, so the dragged dagger
                // must still be in its own square and the target in its cell; every other route
                // exchanges the two cells as it always did.
                bool blocks = route == Route.BagToBar;
                bool exchanged = player.Inventory.At(to) == dragged && player.Inventory.At(from) == target;
                bool goneBack = player.Inventory.At(from) == dragged && player.Inventory.At(to) == target;
                if (blocks ? !goneBack : !exchanged)
                    bad.Add($"the food lesson ({route}): the drag did not do what the lesson allows ({(blocks ? "go back" : "exchange")})");
                if (AnyPair(player)) bad.Add($"the food lesson ({route}): a pair was made");
            }
            return Report(bad);
        }
        // B5: the box keeps itself honest.  A blade that leaves its square while the box is
        // up closes the box and says so, and the words are still up a frame later; COMBINE
        // pressed with busy hands leaves the box up with the reason in it and makes nothing;
        // a pair the gate keeps out of the hand still lands, and the refusal is said.
        private static bool B5Honest()
        {
            List<string> bad = new List<string>();
            {
                BagRig rig = new BagRig();
                Player player = rig.Player;
                ItemDefinition target = Dagger("target", "Target Dagger");
                ItemDefinition dragged = Dagger("dragged", "Dragged Dagger");
                player.Inventory.Place(7, target);
                player.Inventory.Place(3, dragged);
                rig.Frame();
                DragAndDrop(rig, 3, 7);
                if (rig.Screen.CombineBox is null) bad.Add("the moved blade: no box opened to close");
                player.RelinquishItem(dragged);
                rig.Frame();
                if (rig.Screen.CombineBox != null) bad.Add("a blade left its square and the box stayed up");
                rig.Frame();
                if (rig.Screen.Notice?.Line != PairDoors.BladesMovedNotice || !Said(rig, PairDoors.BladesMovedNotice))
                    bad.Add("a frame after the box closed on a moved blade, the notice '" + PairDoors.BladesMovedNotice + "' is not up");
                if (AnyPair(player)) bad.Add("a box closed on a moved blade made a pair");
            }
            {
                BagRig rig = new BagRig();
                Player player = rig.Player;
                ItemDefinition sword = Dagger("hand", "Hand Dagger");
                ItemDefinition target = Dagger("target", "Target Dagger");
                ItemDefinition dragged = Dagger("dragged", "Dragged Dagger");
                Hold(player, 0, sword);
                player.Inventory.Place(7, target);
                player.Inventory.Place(3, dragged);
                rig.Frame();
                DragAndDrop(rig, 3, 7);
                if (!player.TryAttack()) bad.Add("busy hands: the swing did not start");
                string before = Layout(player, target, dragged);
                (_, InventoryScreen.DialogRect yes, _) = BoxAt(rig);
                rig.Click(yes.Centre);
                rig.Frame();
                if (rig.Screen.CombineBox is not { } box) bad.Add("COMBINE with busy hands closed the box");
                else if (box.Problem != PairDoors.HandsBusyNotice || !Said(rig, PairDoors.HandsBusyNotice))
                    bad.Add($"COMBINE with busy hands: the box says '{box.Problem}', not '{PairDoors.HandsBusyNotice}'");
                if (AnyPair(player) || Layout(player, target, dragged) != before)
                    bad.Add("COMBINE with busy hands made a pair or moved a blade");
            }
            CombatConfig gate = CombatTuning.Swap(new CombatConfig { EquipTierGate = true });
            try
            {
                BagRig rig = new BagRig();
                Player player = rig.Player;
                player.Refused += item => rig.Screen.Refuse(item, GearTier.Refusal(item));
                ItemDefinition held = Dagger("iron", "Iron Dagger", ForgeMaterial.Iron);
                ItemDefinition dragged = Dagger("wood", "Wood Dagger");
                player.Inventory.Place(Cell(2), held);
                player.Hotbar.Select(2);
                player.Inventory.Place(5, dragged);
                rig.Frame();
                DragAndDrop(rig, 5, Cell(2));
                (_, InventoryScreen.DialogRect yes, _) = BoxAt(rig);
                rig.Click(yes.Centre);
                rig.Frame();
                ItemDefinition pair = PairAt(player, Cell(2));
                if (pair is null) bad.Add("the gated pair did not land on the held cell");
                else
                {
                    if (player.Equipment.MainHand != null) bad.Add("the gate let an iron pair into an untaught hand");
                    if (rig.Screen.Notice?.Title != InventoryScreen.RefusalTitle(pair))
                        bad.Add("the hand refused the pair and the screen says nothing of it");
                }
            }
            finally
            {
                CombatTuning.Swap(gate);
            }
            return Report(bad);
        }

        // B6: a right-click on a pair is the separate door - in a bag square the right blade
        // keeps the square and the left goes into the bag, on a bar cell the same; a plain
        // blade under a right-click answers nothing; a full bag refuses and moves nothing.
        private static bool B6Separate()
        {
            List<string> bad = new List<string>();
            foreach (int cell in new[] { 7, Cell(3) })
            {
                BagRig rig = new BagRig();
                Player player = rig.Player;
                ItemDefinition right = Dagger("r", "Right Dagger");
                ItemDefinition left = Dagger("l", "Left Dagger");
                ItemDefinition pair = DualPairs.Make(right, left);
                player.Inventory.Place(cell, pair);
                rig.Frame();
                if (!rig.ClickRight(Centre(rig, cell))) bad.Add($"a right-click on the pair in cell {cell} answered nothing");
                rig.Frame();
                if (!ReferenceEquals(player.Inventory.At(cell), right)) bad.Add($"separated in cell {cell}, the right blade is not in the pair's cell");
                if (player.HomesOf(left).Count != 1) bad.Add($"separated in cell {cell}, the left blade is in [{string.Join(", ", player.HomesOf(left))}]");
                if (AnyPair(player) || rig.Floor.Count != 0) bad.Add($"separated in cell {cell}, a pair is left or something fell to the ground");
            }
            {
                BagRig rig = new BagRig();
                Player player = rig.Player;
                ItemDefinition plain = Dagger("p", "Plain Dagger");
                player.Inventory.Place(8, plain);
                rig.Frame();
                string before = Layout(player, plain);
                if (rig.ClickRight(Centre(rig, 8))) bad.Add("a right-click on a plain dagger answered");
                rig.Frame();
                if (Layout(player, plain) != before) bad.Add("a right-click on a plain dagger moved it");
            }
            {
                BagRig rig = new BagRig();
                Player player = rig.Player;
                ItemDefinition pair = DualPairs.Make(Dagger("r", "Right Dagger"), Dagger("l", "Left Dagger"));
                player.Inventory.Place(0, pair);
                for (int i = 1; i < Inventory.Capacity; i++) player.Inventory.Place(i, Filler("stone" + i));
                rig.Frame();
                string before = Layout(player, pair);
                rig.ClickRight(Centre(rig, 0));
                rig.Frame();
                if (!ReferenceEquals(player.Inventory.At(0), pair) || Layout(player, pair) != before)
                    bad.Add("a full bag separated the pair or moved it");
                if (rig.Screen.Notice?.Line != PairDoors.NoRoomNotice) bad.Add("a full bag refused the separate without saying '" + PairDoors.NoRoomNotice + "'");
            }
            return Report(bad);
        }

        // B7: while a box is up nothing behind it answers - a drag does not begin, a press
        // on a square selects nothing, a right-press does not separate, a ctrl-press does not
        // split - for the combine box and the split box alike; and every character of the
        // box's own words is one the bitmap font draws.
        private static bool B7Isolation()
        {
            List<string> bad = new List<string>();
            foreach (string which in new[] { "the combine box", "the split box" })
            {
                BagRig rig = new BagRig();
                Player player = rig.Player;
                ItemDefinition target = Dagger("target", "Target Dagger");
                ItemDefinition dragged = Dagger("dragged", "Dragged Dagger");
                ItemDefinition loose = Dagger("loose", "Loose Dagger");
                ItemDefinition pair = DualPairs.Make(Dagger("r", "Right Dagger"), Dagger("l", "Left Dagger"));
                ItemDefinition stack = ItemDefinition.NewMaterial(ForgeMaterial.Stone);
                stack.Id = "stones";
                stack.Count = 8;
                player.Inventory.Place(7, target);
                player.Inventory.Place(3, dragged);
                player.Inventory.Place(9, loose);
                player.Inventory.Place(11, pair);
                player.Inventory.Place(12, stack);
                rig.Frame();
                if (which == "the combine box")
                {
                    DragAndDrop(rig, 3, 7);
                    if (rig.Screen.CombineBox is null) { bad.Add("no combine box opened"); continue; }
                }
                else
                {
                    rig.Click(Centre(rig, 12), ctrl: true);
                    rig.Frame();
                    if (!rig.Screen.SplitBoxUp) { bad.Add("no split box opened"); continue; }
                }
                string before = Layout(player, target, dragged, loose, pair, stack);
                rig.Drag(Centre(rig, 9), Centre(rig, 10), false);
                if (rig.Screen.IsDragging) bad.Add($"{which}: a drag began behind it");
                rig.Screen.OnPointerUp(Centre(rig, 10), player);
                rig.Frame();
                rig.ClickRight(Centre(rig, 11));
                rig.Frame();
                if (which == "the combine box") rig.Click(Centre(rig, 12), ctrl: true);
                rig.Frame();
                if (which == "the combine box" && rig.Screen.SplitBoxUp) bad.Add("the combine box: a ctrl-press behind it opened the split");
                if (Layout(player, target, dragged, loose, pair, stack) != before)
                    bad.Add($"{which}: something behind it moved ({before} -> {Layout(player, target, dragged, loose, pair, stack)})");
                if (pair.Pair is null || !ReferenceEquals(player.Inventory.At(11), pair)) bad.Add($"{which}: a right-press behind it separated the pair");
            }
            int blank = Rendering.BitmapFont.IndexOf(' ');
            foreach (string word in InventoryScreen.CombineOwnWords)
                foreach (char ch in word)
                    if (ch != ' ' && Rendering.BitmapFont.IndexOf(ch) == blank) bad.Add($"'{ch}' in \"{word}\" is not drawn by the font");
            return Report(bad);
        }
    }
}
