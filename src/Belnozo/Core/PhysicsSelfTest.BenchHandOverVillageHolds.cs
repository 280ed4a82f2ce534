/*
 * Checks that a player's weapon and armour benches bill and hand over finished pieces correctly.
 * It also checks, by reading Game.cs as text, that a player's finished piece goes through one
 * hand-over call, and that press-and-hold buttons on the village bench act exactly once.
 * RunBenchHandOverChecks wraps each bench screen in a BenchProbe of delegates and runs the shared
 * BenchHandsOver scenario inside WithHandOverScratch, which supplies a temporary library and
 * player shelf and restores the shelf path afterwards. The village checks drive
 * SettlementForgeScreen with real pointer presses. They find buttons by reading back drawn widget
 * text with CentreOf and hold them for wall-clock time through HoldDown.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text.Json;
using System.Threading;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core
{
    public static partial class PhysicsSelfTest
    {
        private static int RunBenchHandOverChecks()
        {
            // Each Check result is added to a running total that starts at zero, so the method
            // returns the combined result of its three checks.
            return 0
                + Check("a player's weapon bench hands over what it charged for: a new sword, the same pattern made again, and a sword carried in, improved", () => WithHandOverScratch((library, widgets) =>
                {
                    // The screen is built over the scratch library and widgets that
                    // WithHandOverScratch passes in, and by then the player shelf path has already
                    // been redirected to the scratch folder.
                    var forge = new ForgeScreen(widgets, library);
                    // BenchProbe binds this screen's calls to named delegates so one scenario can
                    // drive either bench. Blocks counts an item's weapon forge cells and yields 0
                    // for an item with no weapon forge data.
                    return BenchHandsOver(new BenchProbe
                    {
                        Name = "weapon bench", Bench = BenchKind.Weapon, Training = Trainings.For(ForgeWeaponKind.Sword),
                        Drawn = item => item.Forge != null, Blocks = item => item.Forge?.Cells.Count ?? 0,
                        ReloadMine = () => forge.ReloadMine(),
                        StartNew = () => forge.StartDesignForChecks(ForgeWeaponKind.Sword), EditDesign = item => forge.EditDesign(item),
                        OnBench = () => forge.DesignForChecks?.FilledCells().Count() ?? 0,
                        Lay = n =>
                        {
                            // With no design on the bench, Lay reports 0 blocks laid, which the
                            // improve and revise steps treat as a failure.
                            if (forge.DesignForChecks is not { } design) return 0;
                            // Lay returns the number of cells that actually became filled, not the
                            // n asked for: if Fill could only add 4 of 6 cells, the result is 4,
                            // and the bill is compared against that.
                            int before = design.FilledCells().Count();
                            Fill(design, ForgeMaterial.Wood, n);
                            return design.FilledCells().Count() - before;
                        },
                        Recount = () => BenchSession.Tally(forge.DesignForChecks?.FilledCells().Select(c => c.Material) ?? []),
                        Pick = (carried, finds) => forge.PickForChecks(carried, finds),
                        Craft = () => forge.CraftForChecks(), SaveWork = () => forge.TrySaveWork(),
                        Finished = saved => forge.ForgeCompleted += saved,
                    }, library);
                }))
                + Check("a player's armour bench hands over what it charged for: a new helm, the same pattern made again, and a helm carried in, improved", () => WithHandOverScratch((library, widgets) =>
                {
                    // The armour screen gets the same probe. Its cells expose their material
                    // through a lowercase member, and blocks are counted with BlockCount instead
                    // of counting filled cells.
                    var forge = new ArmourForgeScreen(widgets, library);
                    return BenchHandsOver(new BenchProbe
                    {
                        Name = "armour bench", Bench = BenchKind.Armour, Training = Trainings.For(ArmourPieceKind.Helmet),
                        Drawn = item => item.ArmourForge != null, Blocks = item => item.ArmourForge?.Cells.Count ?? 0,
                        ReloadMine = () => forge.ReloadMine(),
                        StartNew = () => forge.StartDesignForChecks(ArmourPieceKind.Helmet), EditDesign = item => forge.EditDesign(item),
                        OnBench = () => forge.DesignForChecks?.BlockCount() ?? 0,
                        Lay = n => forge.DesignForChecks is { } design ? LayOnInnerShell(design, n) : 0,
                        Recount = () => BenchSession.Tally(forge.DesignForChecks?.FilledCells().Select(c => c.material) ?? []),
                        Pick = (carried, finds) => forge.PickForChecks(carried, finds),
                        Craft = () => forge.CraftForChecks(), SaveWork = () => forge.TrySaveWork(),
                        Finished = saved => forge.ForgeCompleted += saved,
                    }, library);
                }))
                + Check("Game hands a player's finished piece over through that one door, whatever the forge says it was", () =>
                {
                    // SourceTree yields null when the source folder is not found beside the
                    // executable. The check then fails rather than passing on nothing read.
                    string root = SourceTree();
                    if (root == null)
                    {
                        Console.WriteLine("    the source tree is not beside the executable, so this check read nothing");
                        return false;
                    }

                    // Game.cs is inspected as text, so this check tests how the hand-over is
                    // written, not how it behaves at run time.
                    string game = File.ReadAllText(Path.Combine(root, "Belnozo", "Core", "Game.cs"));

                    var source = new GameFileScope { game = game };
                    // Each region is the text between two marker strings, all read through the
                    // same GameFileScope. An empty region is taken to mean the method or handler
                    // is absent, and the check fails at the floor below.
                    string made = Between("private bool MadeAtBench(", "private void CloseScreen()", ref source);
                    string weapon = Between("_forge.ForgeCompleted +=", "_armourForge = new ArmourForgeScreen(", ref source);
                    string armour = Between("_armourForge.ForgeCompleted +=", "_assetDatabase = new AssetDatabase(", ref source);
                    if (made.Length == 0 || weapon.Length == 0 || armour.Length == 0)
                    {
                        Console.WriteLine("    FLOOR: Game.cs has no MadeAtBench, or no ForgeCompleted handler for one of the two forges, to read");
                        return false;
                    }

                    var problems = new List<string>();
                    // The match is ordinal and literal, so the call must appear with exactly this
                    // qualification and spacing. A reformatted but equivalent call is reported as
                    // a problem.
                    if (!made.Contains("Items.BenchSession.HandOver(_player, item)", StringComparison.Ordinal))
                        problems.Add("MadeAtBench does not hand the piece over through BenchSession.HandOver");
                    // A direct GiveToPlayer or RefreshIfEquipped call inside MadeAtBench counts as
                    // a second hand-over path beside BenchSession.HandOver.
                    if (made.Contains("GiveToPlayer(", StringComparison.Ordinal) || made.Contains("RefreshIfEquipped(", StringComparison.Ordinal))
                        problems.Add("MadeAtBench still hands over, or declines to, beside the door");
                    // Both ForgeCompleted handlers must contain this literal early return, so a
                    // player's piece is passed to MadeAtBench and the rest of the handler is
                    // skipped for it.
                    foreach (var handler in new[] { ("the weapon forge", weapon), ("the armour forge", armour) })
                        if (!handler.Item2.Contains("if (MadeAtBench(item)) return;", StringComparison.Ordinal))
                            problems.Add(handler.Item1 + "'s ForgeCompleted does not send a player's piece to MadeAtBench(item) alone");

                    // Every problem is printed before the verdict, so one run reports all the
                    // broken rules rather than only the first.
                    foreach (string problem in problems) Console.WriteLine("    " + problem);
                    return problems.Count == 0;
                });
        }

        /// <summary>
        /// Runs <paramref name="run"/> against a fresh library and a scratch shelf for
        /// the player's own pieces, closing any bench session and putting the shelf
        /// back afterwards.
        /// </summary>
        private static bool WithHandOverScratch(Func<ItemDatabase, Widgets, bool> run)
        {
            // The run refuses to start while some other session is open, because none of its steps
            // would then begin on a fresh bench.
            if (BenchSession.Active)
            {
                Console.WriteLine("    FLOOR: a bench session was already open, so nothing here would be a fresh bench");
                return false;
            }

            // A GUID in "N" form gives each run its own temporary folder, which holds both the
            // library and the shelf.
            string scratch = Path.Combine(Path.GetTempPath(), "belnozo_handover_" + Guid.NewGuid().ToString("N"));
            // The current override is kept, whatever it held, so the finally block can restore it
            // exactly.
            string shelfBefore = Paths.PlayerItemsOverride;
            try
            {
                Paths.PlayerItemsOverride = Path.Combine(scratch, "shelf");
                // The result of run becomes this method's result. run receives a new ItemDatabase
                // rooted at the scratch library folder and widgets over a fresh UiRenderer.
                return run(new ItemDatabase(Path.Combine(scratch, "library"), false), new Widgets(new UiRenderer()));
            }
            finally
            {
                // Cleanup runs even when run throws or returns early. The session is closed first,
                // so a step that fails mid-session cannot leave a bench open for the next check.
                BenchSession.Close();
                Paths.PlayerItemsOverride = shelfBefore;
                try
                {
                    // Deleting the scratch folder is best effort: any exception is swallowed so
                    // cleanup never replaces the run's own result or exception.
                    Directory.Delete(scratch, true);
                }
                catch
                {
                }
            }
        }

        /// <summary>
        /// The hand-over test, on a real bench, for <paramref name="bench"/>.
        /// A player who has learned its pattern and has the wood makes a new piece,
        /// makes the same pattern again off the shelf, improves the piece in use,
        /// improves a piece the shelf never held, and the Gamemaker revises a library
        /// entry in place. Each step is checked for what it billed, what it took and
        /// what it handed over.
        /// </summary>
        private static bool BenchHandsOver(BenchProbe bench, ItemDatabase library)
        {
            // The player learns the bench's pattern and gets 90 wood. That is well above what the
            // steps lay (6, the remade pattern, then 3 and 2), so no step should stop for want of
            // wood.
            var player = new Player();
            player.Learn(bench.Training);
            player.GiveMaterial(ForgeMaterial.Wood, 90);

            // Every ForgeCompleted report is collected here as the saved item plus whether it was
            // a revision. Settle and the library step read this list.
            var finished = new List<(ItemDefinition Saved, bool Revised)>();
            var grounded = new List<ItemDefinition>();
            bool settled = false;
            // Any piece the player drops to the ground is caught here. The final tally reports
            // each one as going to the floor from a bag with room.
            player.Ground = grounded.Add;
            // The handler is added to the screen's ForgeCompleted through the probe, so reports
            // from every later step land in finished.
            bench.Finished((saved, revised) => finished.Add((saved, revised)));

            // Clears the reports before each step, so a step only sees what it caused.
            void Fresh()
            {
                finished.Clear();
                settled = false;
            }

            // One craft, settled: the wood it took and the pieces it handed over.
            (int Felt, List<ItemDefinition> Handed)? Settle()
            {
                finished.Clear();
                int woodBefore = player.MaterialCount(ForgeMaterial.Wood);
                bench.Craft();
                // Craft runs first, then the session ledger is spent against the player. A false
                // from Spend makes Settle return null, which every caller treats as the step not
                // finishing. The pieces handed over are the items reported through ForgeCompleted
                // during this craft.
                bool arrived = BenchSession.Ledger.Spend(player);
                settled = arrived;
                // The wood that left the player's bag over the craft and its settling is the wood
                // the player felt taken; it is compared with the blocks laid before the craft, so a
                // new design of 6 blocks must show 6 here.
                return arrived ? (woodBefore - player.MaterialCount(ForgeMaterial.Wood), finished.Select(piece => piece.Saved).ToList()) : null;
            }
            var failures = new List<string>();

            // A new design is billed for the blocks on the bench, and exactly one
            // piece arrives for it.
            Fresh();
            bench.StartNew();
            // The count Lay returns is not kept here. onBench below reads the bench's own count,
            // so the bill and the wood are compared with what actually lies there.
            bench.Lay(6);
            bench.Recount();
            int onBench = bench.OnBench();
            // The bill is read from the ledger after Recount and before the craft. With 6 blocks
            // laid, the bill, the wood felt and the blocks on the bench must all be 6.
            int billed = BenchSession.Ledger.Cost(ForgeMaterial.Wood);
            var fresh = Settle();
            // Failures marked FLOOR return at once, because later steps build on the piece made
            // here. Softer mismatches go to failures and the run carries on.
            if (fresh == null || fresh.Value.Handed?.Count != 1 || fresh.Value.Felt != onBench || billed != onBench)
            {
                Console.WriteLine($"    FLOOR: a new design of {onBench} blocks at the {bench.Name} was billed {billed} wood, "
                                  + $"took {fresh?.Felt}, and handed over {fresh?.Handed.Count} piece(s)");
                return false;
            }
            ItemDefinition made = fresh.Value.Handed[0];
            // The shelf is read again from disk through a second ItemDatabase, so the check sees
            // what was written rather than what the screen holds in memory.
            var shelfNow = new ItemDatabase(Paths.PlayerItems, false);
            shelfNow.Load();
            ItemDefinition saved = shelfNow.Find(made.Id);
            if (saved == null || bench.Blocks(saved) != onBench)
            {
                Console.WriteLine($"    FLOOR: the new {made.Name} was not filed on the shelf as {made.Id} with its {onBench} blocks");
                return false;
            }

            // And made again off that pattern: LOAD DESIGNS offers it, a second
            // piece is made, and the first one stays where it was.
            Fresh();
            // Pick with false is the LOAD DESIGNS path over shelf patterns. The predicate selects
            // the pattern filed in the first step.
            ItemDefinition remade = bench.Pick(false, item => item.Id == made.Id);
            if (remade == null)
            {
                Console.WriteLine($"    FLOOR: LOAD DESIGNS at the {bench.Name} did not offer {made.Id}, the pattern its last craft filed");
                BenchSession.Close();
                return false;
            }
            // The remade pattern's size is read off the bench after loading, since it is whatever
            // the first step filed.
            int onBenchAgain = bench.OnBench();
            var again = Settle();
            if (again == null)
            {
                Console.WriteLine("    FLOOR: CRAFT on the pattern " + made.Id + " did not finish and settle at the " + bench.Name);
                return false;
            }
            // Only exactly one arrival counts. Zero or several are reported together with the wood
            // taken.
            ItemDefinition second = again.Value.Handed.Count == 1 ? again.Value.Handed[0] : null;
            if (second == null)
                failures.Add($"LOAD DESIGNS: making {made.Name} again took {again.Value.Felt} wood and "
                             + (again.Value.Handed.Count == 0 ? "nothing arrived" : $"{again.Value.Handed.Count} pieces arrived"));
            else
            {
                // Reference equality with the picked pattern would mean the shelf's entry itself
                // was handed over instead of a new piece made from it.
                if (ReferenceEquals(second, remade))
                    failures.Add($"LOAD DESIGNS: making {made.Name} again handed over the shelf's own pattern, not a piece made from it");
                else if (again.Value.Felt != onBenchAgain || bench.Blocks(second) != onBenchAgain)
                    failures.Add($"LOAD DESIGNS: a pattern of {onBenchAgain} blocks made again took {again.Value.Felt} wood for a piece of {bench.Blocks(second)}");
            }
            // HomesOf lists every place the player holds the item. The first piece must still be
            // in exactly one after the second was made.
            if (player.HomesOf(made).Count != 1)
                failures.Add($"LOAD DESIGNS: making the pattern again moved the first {made.Name} to {player.HomesOf(made).Count} place(s)");
            // The first piece is equipped so the next step improves a piece in use. At least one
            // of its homes must begin with "body".
            if (!player.EquipFromInventory(made) || !player.HomesOf(made).Any(home => home.StartsWith("body", StringComparison.Ordinal)))
            {
                Console.WriteLine($"    FLOOR: the first {made.Name} could not be put on the body");
                return false;
            }

            // Now the one in use: the same piece, carried back in, improved by what
            // the bench holds - so the bill is for the blocks laid on the piece - and
            // still in one place afterwards, with its blocks raised.
            Fresh();
            // Pick with true is the MODIFY WHAT YOU CARRY path. The equipped first piece is found
            // by its id.
            if (bench.Pick(true, item => item.Id == made.Id) == null)
            {
                Console.WriteLine($"    FLOOR: MODIFY WHAT YOU CARRY at the {bench.Name} did not offer the {made.Name} on the body");
                BenchSession.Close();
                return false;
            }
            // pickedUp is the piece's block count before improving. For example, 6 picked up plus
            // 3 laid must come back as 9 blocks for 3 wood.
            int pickedUp = bench.OnBench();
            int better = bench.Lay(3);
            bench.Recount();
            // Only the added blocks are billed: the ledger's wood cost must equal what Lay added,
            // not the size of the whole piece.
            if (better <= 0 || BenchSession.Ledger.Cost(ForgeMaterial.Wood) != better)
            {
                Console.WriteLine($"    FLOOR: {better} blocks laid on the carried {made.Name} were billed {BenchSession.Ledger.Cost(ForgeMaterial.Wood)} wood");
                BenchSession.Close();
                return false;
            }
            var improved = Settle();
            if (improved == null) { Console.WriteLine($"    FLOOR: CRAFT on the carried {made.Name} did not finish and settle at the {bench.Name}"); return false; }
            // Blocks is read from made itself, so the improvement has to land on the player's own
            // object and not on a copy.
            var back = player.HomesOf(made);
            if (back.Count != 1)
                failures.Add($"MODIFY WHAT YOU CARRY: the {made.Name} in use, improved for {improved.Value.Felt} wood, is in {back.Count} place(s) afterwards"
                             + (back.Count == 0 ? " - taken, and never given back" : ""));
            else if (bench.Blocks(made) != pickedUp + better || improved.Value.Felt != better)
                failures.Add($"MODIFY WHAT YOU CARRY: the {made.Name} came back with {bench.Blocks(made)} blocks for {improved.Value.Felt} wood, not {pickedUp + better} for {better}");
            // Improving a carried piece must hand over nothing new.
            if (improved.Value.Handed.Count > 0)
                failures.Add($"MODIFY WHAT YOU CARRY: {improved.Value.Handed.Count} other piece(s) arrived for the {made.Name} improved");
            // The second piece is checked only when the remake produced one. Improving the first
            // piece must leave the second in a single place.
            if (second != null && player.HomesOf(second).Count != 1)
                failures.Add($"MODIFY WHAT YOU CARRY: improving the first piece moved the second to {player.HomesOf(second).Count} place(s)");

            // And a piece the shelf never held. It comes back as itself, still Rare,
            // in the one place it was.
            ItemDefinition found = made.Clone();
            found.Id = "probe_heirloom_" + bench.Bench.ToString().ToLowerInvariant();
            found.Name = "Probe Heirloom";
            found.Rarity = Rarity.Rare;
            // The id must be new to the shelf, and Fits must succeed so the heirloom is in the bag
            // before the bench is asked for it.
            if (shelfNow.Find(found.Id) != null || !Fits(player, found))
            {
                Console.WriteLine("    FLOOR: the heirloom was already on the shelf, or the bag would not take it");
                return false;
            }
            Fresh();
            if (bench.Pick(true, item => item.Id == found.Id) == null)
            {
                Console.WriteLine("    FLOOR: MODIFY WHAT YOU CARRY at the " + bench.Name + " did not offer the heirloom in the bag");
                BenchSession.Close();
                return false;
            }
            int heirloomBlocks = bench.OnBench();
            int heirloomLaid = bench.Lay(2);
            bench.Recount();
            // Settle is skipped when nothing was laid, so a zero lay is reported as the step not
            // finishing rather than as a free craft.
            var heirloomed = heirloomLaid > 0 ? Settle() : null;
            if (heirloomed == null)
            {
                Console.WriteLine($"    FLOOR: {heirloomLaid} blocks laid on the heirloom did not finish and settle at the {bench.Name}");
                return false;
            }
            // Name, rarity and blocks are read from found itself, so the heirloom must come back
            // as the same object with heirloomBlocks plus heirloomLaid blocks.
            var heirloomHomes = player.HomesOf(found);
            if (heirloomHomes.Count != 1)
                failures.Add($"MODIFY WHAT YOU CARRY: the {found.Name}, never on the shelf, improved for {heirloomed.Value.Felt} wood, is in {heirloomHomes.Count} place(s) afterwards"
                             + (heirloomed.Value.Handed.Count > 0
                                 ? " and " + string.Join(", ", heirloomed.Value.Handed.Select(i => $"a {i.Rarity} {i.Name}")) + " arrived instead"
                                 : ""));
            else if (found.Name != "Probe Heirloom" || found.Rarity != Rarity.Rare || bench.Blocks(found) != heirloomBlocks + heirloomLaid)
                failures.Add($"MODIFY WHAT YOU CARRY: the heirloom came back a {found.Rarity} {found.Name} of {bench.Blocks(found)} blocks, not a Rare Probe Heirloom of {heirloomBlocks + heirloomLaid}");

            // And the Gamemaker's own library entry, revised in place and written
            // back to its file.
            ItemDefinition authored = made.Clone();
            authored.Id = "probe_authored";
            // The entry is saved and then loaded, so that Find returns the library's own loaded
            // object for the edit.
            library.Save(authored);
            library.Load();
            // An open session at this point counts as a floor failure, just like a missing entry.
            ItemDefinition entry = BenchSession.Active ? null : library.Find(authored.Id);
            if (entry == null)
            {
                Console.WriteLine("    FLOOR: a session was still open, or the library did not keep the authored piece");
                return false;
            }
            bench.EditDesign(entry);
            int entryBlocks = bench.OnBench();
            int entryLaid = bench.Lay(2);
            // finished is cleared by hand, and SaveWork rather than Settle ends this step, so no
            // ledger is spent here. Exactly one ForgeCompleted report must follow.
            finished.Clear();
            if (entryLaid <= 0 || !bench.SaveWork() || finished.Count != 1)
            {
                Console.WriteLine("    FLOOR: the Gamemaker's SAVE CHANGES at the " + bench.Name + " did not finish once");
                return false;
            }
            // A second database reads the library folder again to confirm the revision reached the
            // file and not just memory.
            var reread = new ItemDatabase(library.Directory, false);
            reread.Load();
            // The report must name the library's current entry by reference and flag it as a
            // revision. The message then tells which of the two went wrong.
            if (!ReferenceEquals(finished[0].Saved, library.Find(authored.Id)) || !finished[0].Revised)
                failures.Add("the Gamemaker's SAVE CHANGES reported " + (finished[0].Revised ? "an edit" : "a new piece") + " of "
                             + (ReferenceEquals(finished[0].Saved, entry) ? "the library's own entry" : "something other than the library's own entry"));
            else if (bench.Blocks(entry) != entryBlocks + entryLaid
                     || !(reread.Find(authored.Id) is ItemDefinition onFile && bench.Blocks(onFile) == entryBlocks + entryLaid))
                failures.Add($"the Gamemaker's SAVE CHANGES did not put {entryBlocks + entryLaid} blocks on the library's entry and its file");

            // Any ground drop over the whole scenario is a failure, whichever step caused it.
            if (grounded.Count > 0)
                failures.Add($"{grounded.Count} piece(s) went on the floor from a bag with room in it");

            foreach (string failure in failures) Console.WriteLine("    " + failure);
            // The summary line is printed only on a clean run, giving the wood and block counts
            // each step produced.
            if (failures.Count == 0)
                Console.WriteLine($"    new: {onBench} blocks for {onBench} wood; made again off the shelf: {onBenchAgain} wood and a second piece; "
                                  + $"in use, improved: {better} wood and the same piece back at {pickedUp + better} blocks; an heirloom: {heirloomLaid} wood and itself back, "
                                  + $"still Rare; the Gamemaker's entry revised in place to {entryBlocks + entryLaid}");
            return failures.Count == 0;
        }

        /// <summary>
        /// Presses at <paramref name="at"/>, draws frames for <paramref name="seconds"/>,
        /// then lets go at <paramref name="release"/> (or where it pressed).
        /// </summary>
        private static void HoldDown(Action<Vector2> down, Action<Vector2> up, Action frame, Vector2 at, float seconds, Vector2? release = null)
        {
            // The pointer goes down, then a frame is drawn every 20 ms until the Stopwatch passes
            // seconds, so hold length is wall-clock time. One more frame comes before the release
            // and two after it, so whatever the release triggers gets drawn.
            down(at);
            var held = Stopwatch.StartNew();
            while (held.Elapsed.TotalSeconds < seconds)
            {
                frame();
                Thread.Sleep(20);
            }
            frame();
            up(release ?? at);
            frame();
            frame();
        }

        private static Vector2? CentreOf(UiRenderer ui, string text)
        {
            // Gives the centre of the first read-back widget whose text matches exactly, or null
            // if there is none. For example, X 100, Right 140, Y 20 and Bottom 30 give (120, 25).
            return ReadBack(ui)
                .Where(w => w.Text == text)
                .Select(w => (Vector2?)new Vector2(w.X + (w.Right - w.X) * 0.5f, w.Y + (w.Bottom - w.Y) * 0.5f))
                .FirstOrDefault();
        }

        public static int RunSettlementHoldChecks()
        {
            // The two village checks' results are summed from zero, like the bench checks.
            return 0
                + Check("holding START OVER on a village goes back to the list without drawing the village that went", () =>
                {
                    string home = Path.GetTempPath();
                    // Each check gives its layout database its own GUID-named folder under the
                    // temp path.
                    string dir = Path.Combine(home, "belnozo_hold_village_" + Guid.NewGuid());
                    var ui = new UiRenderer();
                    var widgets = new Widgets(ui);
                    var forge = new SettlementForgeScreen(widgets, new SettlementLayoutDatabase(dir));
                    // One frame of the village bench at the talk size, with the pointer resting off screen.
                    void Redraw(UiRenderer on) => new SettlementForgeFrame { ui = on, widgets = widgets, forge = forge }.Draw();
                    // The layout has one road cell at X 4, Z 0 and is opened directly on the
                    // bench, with nothing saved.
                    var layout = new SettlementLayout { Id = "held_village", Name = "Held Village" };
                    layout.Roads.Add(new SettlementLayoutCell { X = 4, Z = 0 });
                    forge.EditForChecks(layout);
                    Redraw(ui);

                    // The button is located by its drawn text, so the press lands wherever the
                    // frame actually placed it.
                    Vector2? start = CentreOf(ui, "HOLD TO START OVER");
                    if (start == null)
                    {
                        Console.WriteLine("    FLOOR: the open village has no HOLD TO START OVER");
                        return false;
                    }
                    // The button is held for 0.95 seconds at its centre and released on the same
                    // spot.
                    HoldDown(forge.OnPointerDown, forge.OnPointerUp, () => Redraw(ui), (Vector2)start, 0.95f);

                    // A null LayoutForChecks means the bench has gone back to the list with no
                    // village open.
                    if (forge.LayoutForChecks != null)
                    {
                        Console.WriteLine("    the hold finished and the village is still open");
                        return false;
                    }
                    return true;
                })
                + Check("holding DELETE on a village deletes that one village: held on, it never runs on into the next, and letting go opens nothing", () =>
                {
                    string home = Path.GetTempPath();
                    string dir = Path.Combine(home, "belnozo_hold_delete_" + Guid.NewGuid());
                    var db = new SettlementLayoutDatabase(dir);
                    // Three villages are saved, each with one road, and their ids come from MakeId
                    // on their names.
                    foreach (string name in new[] { "Village One", "Village Two", "Village Three" })
                    {
                        var saved = new SettlementLayout { Id = db.MakeId(name), Name = name };
                        saved.Roads.Add(new SettlementLayoutCell { X = 4, Z = 0 });
                        db.Save(saved);
                    }
                    var ui = new UiRenderer();
                    var widgets = new Widgets(ui);
                    var forge = new SettlementForgeScreen(widgets, db);
                    // One frame of the village bench at the talk size, with the pointer resting off screen.
                    void Redraw(UiRenderer on) => new SettlementForgeFrame { ui = on, widgets = widgets, forge = forge }.Draw();
                    // The bench opens on its entry screen, whose edit button shows the saved
                    // count, here 3.
                    forge.OpenedFromPortal();
                    Redraw(ui);
                    Vector2? edit = CentreOf(ui, "EDIT LAYOUTS (3)");
                    if (edit == null)
                    {
                        Console.WriteLine("    FLOOR: the entry screen has no EDIT LAYOUTS (3)");
                        return false;
                    }
                    // A press and release with no frame between them is a plain click that opens
                    // the layout list.
                    forge.OnPointerDown((Vector2)edit);
                    forge.OnPointerUp((Vector2)edit);
                    Redraw(ui);
                    // Delete holds are sorted top to bottom, so the first is the topmost row. The
                    // list must show three of them and the upper-case name VILLAGE ONE.
                    var deletes = ReadBack(ui).Where(w => w.Text == "HOLD: DELETE").OrderBy(w => w.Y).ToList();
                    if (deletes.Count != 3 || CentreOf(ui, "VILLAGE ONE") == null)
                    {
                        Console.WriteLine($"    FLOOR: the list shows {deletes.Count} delete holds");
                        return false;
                    }

                    // One long hold on the first village leaves the other two standing.
                    Vector2 first = new Vector2(deletes[0].X + 8f, deletes[0].Y + 3f);
                    // At 1.9 seconds this hold is twice as long as the others, keeping the pointer
                    // down on one spot well past a single delete.
                    HoldDown(forge.OnPointerDown, forge.OnPointerUp, () => Redraw(ui), first, 1.9f);
                    // The database itself is read back, so the result reflects what was deleted on
                    // disk and not only the drawn list.
                    var left = db.All.Select(l => l.Name).OrderBy(n => n, StringComparer.Ordinal).ToList();
                    if (left.Count != 2 || left.Contains("Village One"))
                    {
                        Console.WriteLine("    one long hold on the first village left [" + string.Join(", ", left) + "]");
                        return false;
                    }
                    if (forge.LayoutForChecks != null)
                    {
                        Console.WriteLine("    the delete opened a village on the bench");
                        return false;
                    }

                    // A hold on a village's delete that is let go over that village's
                    // name deletes the village and opens nothing on the bench.
                    Redraw(ui);
                    deletes = ReadBack(ui).Where(w => w.Text == "HOLD: DELETE").OrderBy(w => w.Y).ToList();
                    // The test goes on only if exactly two delete holds now show and VILLAGE THREE
                    // can be found.
                    Vector2? three = deletes.Count == 2 ? CentreOf(ui, "VILLAGE THREE") : null;
                    if (three == null)
                    {
                        Console.WriteLine($"    FLOOR: the list now shows {deletes.Count} delete holds");
                        return false;
                    }
                    // The delete whose Y is nearest the VILLAGE THREE label is taken as that
                    // village's button, and the press goes 8 by 3 inside it.
                    Vector2 aim = new Vector2(deletes.OrderBy(w => Math.Abs(w.Y - three.Value.Y)).First().X + 8f,
                                              deletes.OrderBy(w => Math.Abs(w.Y - three.Value.Y)).First().Y + 3f);
                    // The hold is released over the village's name instead of over the button.
                    HoldDown(forge.OnPointerDown, forge.OnPointerUp, () => Redraw(ui), aim, 0.95f, release: (Vector2)three);
                    SettlementLayout opened = forge.LayoutForChecks;
                    if (opened != null)
                    {
                        Console.WriteLine("    letting go of a delete over a name opened " + opened.Name + " on the bench");
                        return false;
                    }
                    // A single remaining Village Two means the hold deleted Village Three and
                    // nothing else.
                    left = db.All.Select(l => l.Name).ToList();
                    return left.Count == 1 && left[0] == "Village Two";
                });
        }
    }
}
