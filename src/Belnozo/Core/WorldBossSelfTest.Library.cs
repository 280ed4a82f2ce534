/*
 * Self-test checks for the world boss library and the mob forge canvas, each returning true on a
 * pass and otherwise Say's result after a message describing the failure. ixp checks the seeded
 * Hollow Tempest in a fresh mob database and how it converts to and from a canvas design. It also
 * checks how WorldBossSeeds prints, redraws and seeds it without overwriting saved cuts. ixa
 * drives a MobForgeScreen headlessly to count facet cache rebuilds, check the quad budget on very
 * large designs and time frames against budgets. ixb and ixo are small helpers: a cell-mismatch
 * predicate and a frame, click and id-match routine sharing a screen.
 */
using System.Numerics;
using Belnozo.Core.WorldBoss;
using Belnozo.Items;
using Belnozo.Rendering;

namespace Belnozo.Core;

public static partial class WorldBossSelfTest
{
#region worldboss
    private sealed partial class ixp
    {
        /// <summary>
        /// These fields are declared null! and must be assigned before any check runs; root anchors
        /// ciby, and scratch holds every database the checks create.
        /// </summary>
        public string root = null!;
        public MobDatabase mobs = null!;
        public string scratch = null!;
        public WorldBossArena arena = null!;
        public MobBlueprint boss = null!;
        public MobBlueprint wing = null!;
        /// <summary>
        /// Joins root with the given parts and turns CRLF into LF, so text read here compares the
        /// same whatever line endings the file was saved with.
        /// </summary>
        internal string ciby(params string[] parts)
        => File.ReadAllText(Path.Combine(new[] { root }.Concat(parts).ToArray())).Replace("\r\n", "\n");
        /// <summary>
        /// Inspects the factory boss, then saves an edited health and reloads a second database
        /// from scratch/mobs to prove that loading does not put the factory version back over a
        /// saved edit.
        /// </summary>
        internal bool cibz()
        {
            var boss = mobs.Find("hollow_tempest");
            if (boss == null || !boss.IsWorldBoss) return Say("    no world boss Hollow Tempest in a fresh library");
            if (boss.WeakPoints.Count != 4) return Say($"    it has {boss.WeakPoints.Count} weak points");
            if (!boss.Joints.Any(j => j.Kind == MobJointKind.Leg) || !boss.Joints.Any(j => j.Kind == MobJointKind.Arm))
                return Say("    its joints are " + string.Join(", ", boss.Joints.Select(j => j.Kind)));
            // Split's count includes the body, so at least four pieces means at least three limbs,
            // as the message reads.
            if (MobParts.Split(boss).Count < 4) return Say("    its joints cut away fewer than three limbs");
            if (!boss.Cells.Any(c => c.Material == MobMaterial.Bone) || !boss.Cells.Any(c => c.Material == MobMaterial.Crystal))
                return Say("    it has no lit bone or crystal");
            if (boss.CanvasVersion != 4) return Say("    it is not stamped with today's canvas");
            var wing = mobs.Find("shardwing");
            // The minion must be an ordinary mob that splits into at least three pieces: a body
            // and two wings.
            if (wing == null || wing.IsWorldBoss || MobParts.Split(wing).Count < 3) return Say("    no shardwing with two flapping wings");
            if (boss.WorldBoss!.MinionDesign != "shardwing") return Say("    the boss sends no shardwings");
            // 1234 is chosen only to differ from the seeded health, so finding it after the reload
            // shows the saved edit won.
            boss.WorldBoss.Health = 1234f;
            mobs.Save(boss);
            var reload = new MobDatabase(Path.Combine(scratch, "mobs")); reload.Load();
            // If the boss or its card is missing, the null-conditional chain yields null, the
            // comparison is false, and Say reports the failure.
            return reload.Find("hollow_tempest")?.WorldBoss?.Health == 1234f || Say("    a reload put the factory boss back over an edit");
        }
        internal bool cica()
        {
            var boss = mobs.Find("hollow_tempest")!;
            var design = MobDesign.FromBlueprint(boss);
            if (!design.Flies) return Say("    a world boss on the canvas does not fly");
            if (!design.Valid(out var why)) return Say("    the canvas will not save it: " + why);
            // The original blueprint is passed as a template. The copy must keep the card and weak
            // point count but hold its own card, or editing one would change the other.
            var copy = design.ToBlueprint(boss.Id, boss);
            if (copy.WorldBoss == null || copy.WeakPoints.Count != boss.WeakPoints.Count) return Say("    the card or the weak points were lost");
            if (ReferenceEquals(copy.WorldBoss, boss.WorldBoss)) return Say("    the card is shared, not copied");
            var frame = new WorldBossFrame(boss);
            var crown = frame.WeakPoints[frame.Crown];
            // Crown indexes the weak point the frame treats as highest; no weak point may have a
            // larger Y.
            if (frame.WeakPoints.Any(w => w.Y > crown.Y)) return Say("    the crown is not the highest weak point");
            if (frame.Faces.Count != 3) return Say($"    {frame.Faces.Count} faces throw beams, not three");
            // Two one-cell designs differ only in Flies, so the flyer passing and the walker
            // failing Valid isolates the foot rule.
            var flies = new MobDesign { Flies = true }; flies.Paint(10, 10, 10, MobMaterial.HairBlack);
            var walks = new MobDesign(); walks.Paint(10, 10, 10, MobMaterial.HairBlack);
            return (flies.Valid(out _) && !walks.Valid(out _)) || Say("    the foot rule is not waived for a flyer alone");
        }
        /// <summary>
        /// Checks the seed tag, that the drawing's print ignores card dials but changes with cells,
        /// and how Redraw and SeedInto treat older cuts.
        /// </summary>
        internal bool cicb()
        {
            var boss = mobs.Find("hollow_tempest")!;
            if (boss.Source != "WorldBoss/hollow_tempest/round")
                return Say("    a fresh library seeds it as '" + boss.Source + "'");
            // The card is cloned before Music changes, so the shallow copy does not alter the
            // boss's own card; the print must stay equal because only a dial moved.
            var dialed = boss.ShallowCopy(); dialed.WorldBoss = boss.WorldBoss!.Clone(); dialed.WorldBoss.Music = "story/somewhere.mp3";
            if (WorldBossSeeds.DrawingPrint(dialed) != WorldBossSeeds.DrawingPrint(boss)) return Say("    turning a dial changes the drawing's print");
            // Dropping just the first cell must change the print, so the print depends on cells.
            var drawn = boss.ShallowCopy(); drawn.Cells = boss.Cells.Skip(1).ToList();
            if (WorldBossSeeds.DrawingPrint(drawn) == WorldBossSeeds.DrawingPrint(boss)) return Say("    taking a cell away leaves the drawing's print as it was");
            // A saved boss tagged fine, with one cell and its own music and health, to be redrawn
            // or kept.
            var cut = new MobBlueprint
            {
                Id = "hollow_tempest", Name = "The Hollow Tempest", Source = "WorldBoss/hollow_tempest/fine", Detail = 2,
                Cells = [new MobCellData { X = 64, Y = 64, S = 32, Material = MobMaterial.HairBlack }],
                WorldBoss = new WorldBossCard { Music = "story/The Bullet Strikes.mp3", Health = 9000f },
            };
            // Redraw must take the cells, weak points and joints from boss but keep the card dials
            // from the cut. It must also stamp the round tag.
            var first = WorldBossSeeds.Redraw(cut.ShallowCopy(), boss);
            if (first.Cells.Count != boss.Cells.Count || first.WeakPoints.Count != 4 || first.Joints.Count != boss.Joints.Count)
                return Say("    the redrawing did not take the new drawing");
            if (first.Source != "WorldBoss/hollow_tempest/round") return Say("    the redrawing kept the old tag - it would be redrawn again at every load");
            if (first.WorldBoss?.Music != "story/The Bullet Strikes.mp3" || first.WorldBoss.Health != 9000f) return Say("    the redrawing lost the card's dials");
            // A database in its own scratch folder gets the fine cut saved before SeedInto runs.
            // The cut must come back still tagged fine with its single cell.
            var caught = new MobDatabase(Path.Combine(scratch, "finecut")); caught.Load(); caught.Save(cut); WorldBossSeeds.SeedInto(caught);
            var reload = caught.Find("hollow_tempest");
            if (reload == null || reload.Source != "WorldBoss/hollow_tempest/fine" || reload.Cells.Count != 1) return Say($"    a redrawn fine cut was replaced ({reload?.Source}, {reload?.Cells.Count} cells)");
            // The same must hold for a cut tagged snout.
            var snoutCut = cut.ShallowCopy(); snoutCut.Source = "WorldBoss/hollow_tempest/snout";
            var caughtSnout = new MobDatabase(Path.Combine(scratch, "snoutcut")); caughtSnout.Load(); caughtSnout.Save(snoutCut); WorldBossSeeds.SeedInto(caughtSnout);
            var snoutReload = caughtSnout.Find("hollow_tempest");
            return (snoutReload != null && snoutReload.Source == "WorldBoss/hollow_tempest/snout" && snoutReload.Cells.Count == 1) || Say($"    a redrawn snouted cut was replaced ({snoutReload?.Source}, {snoutReload?.Cells.Count} cells)");
        }
    }
#endregion

#region cutgear
    private sealed partial class ixa
    {
        /// <summary>
        /// Checks that the forge's facet cache rebuilds only when the view or design changes, then
        /// hit-tests the canvas against the design.
        /// </summary>
        internal bool cibg()
        {
            var ui = new UiRenderer(); var widgets = new Widgets(ui);
            string cache = Path.Combine(scratch, "forge-cache");
            var mobs = new MobDatabase(Path.Combine(cache, "mobs"));
            var items = new ItemDatabase(Path.Combine(cache, "items"), seedDerived: false); items.Load();
            var npcTypes = new NpcTypeDatabase(Path.Combine(cache, "npc-types")); npcTypes.Load();
            var screen = new MobForgeScreen(widgets, mobs, items, npcTypes);
            var boss = CanvasBossPrint(CanvasBoss(2, 7, 40, 8), "canvas_boss", 76f);
            screen.OpenForChecks(boss);
            screen.SliceForChecks = 32;
            // One headless frame at 1920 by 1080; with no mouse given the pointer sits at (-1,-1),
            // off the canvas.
            void Frame(Vector2? mouse = null)
            {
                GmTools.Layout(1920, 1080);
                ui.Begin(1920, 1080);
                widgets.BeginFrame(mouse ?? new Vector2(-1, -1));
                screen.Draw(1920, 1080);
            }
            // Two frames first, so the initial build is done before rebuilds are counted.
            Frame(); Frame();
            int rebuilt = screen.FacetRebuilds;
            // Five frames with the pointer at x 700 to 736, y 500; pointer motion alone must not
            // rebuild.
            for (int i = 0; i < 5; i++) Frame(new Vector2(700 + i * 9, 500));
            if (screen.FacetRebuilds != rebuilt)
                return Say($"    {screen.FacetRebuilds - rebuilt} rebuilds across five still frames with a moving pointer");
            screen.PickColourForChecks(MobMaterial.Iron);
            var design = screen.DesignForChecks; int revision = design.Revision;
            Vector2 cell = screen.CellScreenForChecks(55, 60);
            // Move, press and release on one spot make a single click, painting iron at block
            // (55,60) of the current slice.
            screen.OnPointerMove(cell); screen.OnPointerDown(cell); screen.OnPointerUp(cell);
            Frame();
            // Without a revision change, the rebuild counts below would not show whether the cache
            // notices edits.
            if (design.Revision == revision) return Say("    a press on a block changed nothing, so nothing says whether the cache saw it");
            rebuilt = screen.FacetRebuilds;
            // Slice 33 differs from the slice shown, so the next frame must rebuild exactly once.
            screen.SliceForChecks = 33;
            Frame();
            if (screen.FacetRebuilds != rebuilt + 1) return Say("    walking a slice did not rebuild the facets once");
            rebuilt = screen.FacetRebuilds;
            // A point 8 pixels inside the canvas's top-left corner, dragged by (40,10), orbits the
            // view; one frame afterwards must hold exactly one rebuild.
            Vector2 spin = new(Gm.CanvasX + 8, Gm.BodyY + 8);
            screen.OnPointerMove(spin); screen.OnPointerDown(spin);
            screen.OnPointerMove(spin + new Vector2(40, 10)); screen.OnPointerUp(spin + new Vector2(40, 10));
            Frame();
            if (screen.FacetRebuilds != rebuilt + 1) return Say($"    an orbit rebuilt the facets {screen.FacetRebuilds - rebuilt} times");

            // Back on slice 32, two frames let the cache settle before the sweep.
            screen.SliceForChecks = 32;
            Frame(); Frame();
            int filled = 0, hollow = 0;
            // Samples every 9 pixels inside a 6-pixel margin. Item3 marks a buildable square,
            // which must be empty on slice 32; any other hit must be a filled block. Both kinds
            // must turn up.
            for (float y = Gm.BodyY + 6; y < Gm.BodyY + Gm.BodyHeight - 6; y += 9)
                for (float x = Gm.CanvasX + 6; x < Gm.CanvasX + Gm.CanvasWidth(1920) - 6; x += 9)
                    if (screen.FacetAtForChecks(new Vector2(x, y)) is { } hit)
                    {
                        if (hit.Item3) { hollow++; if (design.Filled(hit.Item1, hit.Item2, 32)) return Say($"    a buildable square answers over a block ({hit.Item1},{hit.Item2})"); }
                        else { filled++; if (!design.Filled(hit.Item1, hit.Item2, 32)) return Say($"    a block answers where there is none on the slice ({hit.Item1},{hit.Item2})"); }
                    }
            if (filled == 0 || hollow == 0) return Say($"    the hole answers to {filled} blocks and {hollow} buildable squares");
            // The click earlier edited the design, so the screen must report unsaved changes.
            return screen.UnsavedForChecks || Say("    an edited boss reads as saved");
        }
        /// <summary>
        /// Builds a design of over 90,000 blocks and checks that every facet is painted within the
        /// quad buffer. It also checks that the form still draws with the DROPS bench open and that
        /// squeezing drops far faces but keeps the ground.
        /// </summary>
        internal bool cibi()
        {
            string buffer = Path.Combine(scratch, "forge-buffer");
            var items = new ItemDatabase(Path.Combine(buffer, "items"), false); items.Load();
            var npcTypes = new NpcTypeDatabase(Path.Combine(buffer, "npc-types")); npcTypes.Load();
            var ribbed = new MobDesign(2) { Name = "Big Ribbed Boss", Flies = true };
            // 23 filled layers at even z from 6 to 50, with 22 single blocks at the odd z between
            // them.
            for (int z = 6; z <= 50; z += 2)
            {
                ribbed.Fill(36, 12, 79, 101, z, MobMaterial.HairBlack);
                if (z < 50) ribbed.Paint(58, 50, z + 1, MobMaterial.HairBlack);
            }
            ribbed.MarkWeakPoint(40, 100, 50);
            if (ribbed.Cells.Count < 90000) return Say($"    the fixture has {ribbed.Cells.Count} blocks, not about ninety-one thousand");
            var ui = new UiRenderer(); var widgets = new Widgets(ui);
            var mobs = new MobDatabase(Path.Combine(buffer, "mobs")); mobs.Load();
            var screen = new MobForgeScreen(widgets, mobs, items, npcTypes);
            screen.OpenForChecks(CanvasBossPrint(ribbed, "big_ribbed", 76f));
            screen.SliceForChecks = 32;
            // Two frames with a last argument of 0 for the normal case; 40000 below produces the
            // squeezed case.
            FrameHeadless(ui, widgets, screen, 0); FrameHeadless(ui, widgets, screen, 0);
            var (facets, painted, onePlate, groundPainted) = screen.FacetsPaintedForChecks;
            // Quads queued after the facets must stay within the 8,000 kept for them, and the
            // total below 131,072.
            int after = ui.QuadsQueued - screen.QuadsAfterFacetsForChecks;
            Console.WriteLine($"    {ribbed.Cells.Count:N0} blocks: {facets:N0} facets, {painted:N0} painted, {ui.QuadsQueued:N0} of {131072:N0} quads; {after:N0} drawn after the canvas (room kept: {8000:N0})");
            if (facets < 90000) return Say($"    only {facets} facets - the fixture does not reach past the old cap of 90,000");
            if (!onePlate || !groundPainted) return Say("    the fine canvas's ground is not the one plate, or was not painted");
            if (painted != facets) return Say($"    {facets - painted:N0} facets were left out with {131072 - ui.QuadsQueued:N0} quads of the buffer unused");
            if (ui.QuadsQueued >= 131072) return Say("    the frame filled the buffer - something drawn after the canvas was dropped");
            if (after > 8000) return Say($"    {after:N0} quads are drawn after the canvas, more than the {8000:N0} kept for them");

            // 40 loot rows make the DROPS bench heavy enough to test the room kept after the
            // canvas.
            for (int i = 0; i < 40; i++) screen.StatsForChecks.Loot.Add(new LootEntry { ItemId = "rolled", Chance = 50f });
            screen.OpenLootForChecks();
            FrameHeadless(ui, widgets, screen, 0);
            int afterLoot = ui.QuadsQueued - screen.QuadsAfterFacetsForChecks;
            Console.WriteLine($"    with the DROPS bench open over it: {afterLoot:N0} drawn after the canvas, {ui.QuadsQueued:N0} in all");
            if (afterLoot > 8000) return Say($"    the DROPS bench draws {afterLoot:N0} quads after the canvas, more than the {8000:N0} kept for it");
            if (ui.QuadsQueued >= 131072) return Say("    with the DROPS bench open the frame filled the buffer");

            FrameHeadless(ui, widgets, screen, 40000);
            var squeezed = screen.FacetsPaintedForChecks;
            // Squeezed, fewer facets than exist must be painted, the ground must still be painted,
            // and the buffer must not fill.
            if (squeezed.Item2 >= squeezed.Item1) return Say("    squeezed, every facet was still painted - the squeeze proves nothing");
            if (!squeezed.Item4) return Say("    squeezed, the ground was the first thing dropped");
            if (ui.QuadsQueued >= 131072) return Say("    squeezed, the frame ran out of buffer - the form was dropped instead of the far faces");

            // The Tempest's first cut must use a squared ground, not the one plate, with every
            // facet painted.
            screen.OpenForChecks(WorldBossSeeds.FirstCut());
            FrameHeadless(ui, widgets, screen, 0); FrameHeadless(ui, widgets, screen, 0);
            var tempest = screen.FacetsPaintedForChecks;
            if (tempest.Item3 || tempest.Item2 != tempest.Item1)
                return Say($"    the Tempest's ground is {(tempest.Item3 ? "one plate" : "squares")}, {tempest.Item2} of {tempest.Item1} painted");
            return true;
        }
        /// <summary>
        /// Times two fixtures of 58,000 to 70,000 blocks for up to five passes, keeping the best
        /// value per measure. Still and orbit frames must take at most 40 ms; strokes and cuts, 80
        /// ms. BW_CANVAS_SHOTS is read and passed to OpenAndTime.
        /// </summary>
        internal bool cibj()
        {
            string dir = Path.Combine(scratch, "forge-perf");
            var items = new ItemDatabase(Path.Combine(dir, "items"), false); items.Load();
            var types = new NpcTypeDatabase(Path.Combine(dir, "npc-types")); types.Load();
            var ribbed = new MobDesign(2) { Name = "Ribbed Boss", Flies = true };
            // 15 layers at even z from 22 to 50, with 14 single blocks at the odd z between them.
            for (int z = 22; z <= 50; z += 2)
            {
                ribbed.Fill(36, 12, 79, 101, z, MobMaterial.HairBlack);
                if (z < 50) ribbed.Paint(58, 50, z + 1, MobMaterial.HairBlack);
            }
            ribbed.MarkWeakPoint(40, 100, 50);
            (string Name, MobBlueprint Print, int First, int Last)[] fixtures =
            [
                ("a solid trunk", CanvasBossPrint(CanvasBoss(2, 9, 42, 10), "canvas_boss", 76f), 46, 80),
                ("a ribbed trunk", CanvasBossPrint(ribbed, "canvas_boss", 76f), 36, 60),
            ];
            string? shots = Environment.GetEnvironmentVariable("BW_CANVAS_SHOTS");
            const int passes = 5;
            bool ok = true;
            foreach (var (name, print, first, last) in fixtures)
            {
                if (print.Cells.Count < 58000 || print.Cells.Count > 70000)
                    return Say($"    {name}: the fixture has {print.Cells.Count} blocks, not about sixty thousand");
                // Starting at MaxValue lets Math.Min take the first pass's values.
                double still = double.MaxValue, orbit = double.MaxValue, stroke = double.MaxValue, cut = double.MaxValue;
                for (int pass = 1; pass <= passes; pass++)
                {
                    var timed = OpenAndTime(name, print, first, last, pass, dir, (w, m) => new MobForgeScreen(w, m, items, types), shots);
                    still = Math.Min(still, timed.Item1);
                    orbit = Math.Min(orbit, timed.Item2);
                    stroke = Math.Min(stroke, timed.Item3);
                    cut = Math.Min(cut, timed.Item4);
                    // Retries stop early only once all four best values are within budget.
                    if (still <= 40 && orbit <= 40 && stroke <= 80 && cut <= 80) break;
                    if (pass < passes)
                        Console.WriteLine($"    {name}: pass {pass} had a median over its budget (a busy machine, or slow code) - timed again, {passes - pass} more allowed");
                }
                // Each failure sets ok to Say's result but the loop goes on, so every measure over
                // budget is reported for both fixtures.
                if (still > 40) ok = Say($"    {name}: a still frame takes {still:0.0} ms (median, the best of up to {passes} passes)");
                if (orbit > 40) ok = Say($"    {name}: an orbit frame takes {orbit:0.0} ms (median, the best of up to {passes} passes)");
                if (stroke > 80) ok = Say($"    {name}: a stroke and the frame after take {stroke:0.0} ms (median, the best of up to {passes} passes)");
                if (cut > 80) ok = Say($"    {name}: a cut and the frame after take {cut:0.0} ms (median, the best of up to {passes} passes)");
            }
            return ok;
        }
    }
#endregion

#region cutblanks
    /// <summary>
    /// opened must be set before use. cibk is true when the opened design lacks the entry's block
    /// or holds a different material there.
    /// </summary>
    private sealed class ixb { public MobDesign? opened;
        internal bool cibk(System.Collections.Generic.KeyValuePair<(int, int, int), MobMaterial> c) => !opened!.Cells.TryGetValue(c.Key, out var m) || m != c.Value;
    }
#endregion

#region cutwires
    /// <summary>
    /// Holds a screen for frame and click helpers. cibu repeats cibg's Frame steps, cibv clicks or
    /// drags to an optional release point, and cibw matches a blueprint by saved's Id.
    /// </summary>
    private sealed class ixo
    {
        public UiRenderer ui = null!;
        public Widgets widgets = null!;
        public MobForgeScreen screen = null!;
        public MobBlueprint saved = null!;
        internal void cibu(Vector2? mouse = null)
        {
            GmTools.Layout(1920, 1080);
            ui.Begin(1920, 1080);
            widgets.BeginFrame(mouse ?? new Vector2(-1, -1));
            screen.Draw(1920, 1080);
        }
        internal void cibv(Vector2 at, Vector2? release = null)
        { screen.OnPointerMove(at); screen.OnPointerDown(at); screen.OnPointerUp(release ?? at); }
        internal bool cibw(MobBlueprint m) => m.Id == saved.Id;
    }
#endregion
}
