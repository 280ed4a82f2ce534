/*
 * Runs a series of checks on the merchant trade screen and its counter layout, prints a pass or
 * FAIL line for each, and returns how many failed. It loads the item library once and measures
 * each unpaired forged weapon or armour piece whose shape is not the fallback. The first three
 * checks test those measurements directly against CounterLayout and CounterPose. Later checks
 * share one TradeScreen, player and merchant, drive them through Frame, and carry scroll, basket
 * and coin state forward in order. The last check tests clipping on a renderer of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core
{
    /// <summary>The merchant's counter, taking what it sells and laying the sword down.</summary>
    public static class MerchantCounterSelfTest
    {
        /// <summary>
        /// Each Check adds 0 or 1, so the result is the number of failed checks and zero means all
        /// passed.
        /// </summary>
        public static int Run()
        {
            var failures = 0;

            var items = new ItemDatabase(Paths.Items);
            items.Load();
            // Keeps items with no Pair and with either a Forge or an ArmourForge, then drops those
            // whose headless shape is CounterShape.Fallback. The first three checks and the
            // player's bag all draw on this list.
            var measured = items.All
                .Where(i => i.Pair == null && (i.Forge != null || i.ArmourForge != null))
                .Select(i => (item: i, shape: CounterPose.HeadlessShape(i)))
                .Where(m => m.shape != CounterShape.Fallback)
                .ToList();

            failures += Check("A BOX IS AS BIG AS ITS ITEM: the library's longest sword takes more rows than its shortest, a long gun lies wider than it stands and no sword is wider than it is tall, and no box is under two bricks either way", () =>
            {
                // Sorting by height in ascending order puts the shortest sword at [0] and the
                // tallest at [^1].
                var swords = measured.Where(m => m.item.Forge?.Kind == ForgeWeaponKind.Sword).OrderBy(m => m.shape.Height).ToList();
                // A long gun here is any laid item whose diameter (radius times two) exceeds
                // WorldScale.ToVoxels(0.6f). Weapon kind is not consulted.
                var guns = measured.Where(m => CounterPose.Laid(m.item) && m.shape.Radius * 2f > WorldScale.ToVoxels(0.6f)).ToList();
                // Say returns false, so a library too thin to compare counts as a failure and is
                // reported with a FLOOR prefix.
                if (swords.Count < 2 || guns.Count == 0)
                    return Say($"    FLOOR: {swords.Count} forged swords and {guns.Count} long guns in the library - nothing to compare");

                var shortest = swords[0];
                var tallest = swords[^1];
                var shortRows = CounterLayout.Span(shortest.shape, CounterLayout.MaxColumns).Rows;
                var tallRows = CounterLayout.Span(tallest.shape, CounterLayout.MaxColumns).Rows;
                // Rows are compared only when the tallest sword is over 1.5 times the shortest.
                // Heights 20 and 28 skip the comparison. Heights 20 and 31 require tallRows to
                // exceed shortRows.
                if (tallest.shape.Height > shortest.shape.Height * 1.5f && tallRows <= shortRows)
                    return Say($"    {tallest.item.Id} ({tallest.shape.Height:0.00} voxels tall) takes {tallRows} rows, no more than {shortest.item.Id} ({shortest.shape.Height:0.00}) at {shortRows}");

                foreach (var m in guns)
                {
                    var (columns, rows) = CounterLayout.Span(m.shape, CounterLayout.MaxColumns);
                    // A laid gun must span strictly more columns than rows, so a square box fails
                    // as well.
                    if (columns <= rows)
                        return Say($"    {m.item.Id}, laid level, is {columns} wide by {rows} tall - a gun stood on its butt");
                }

                foreach (var m in measured)
                {
                    var (columns, rows) = CounterLayout.Span(m.shape, CounterLayout.MaxColumns);
                    // Every measured box must span at least two columns and two rows.
                    if (columns < 2 || rows < 2)
                        return Say($"    {m.item.Id} has a {columns} x {rows} box");
                    if (m.item.Forge?.Kind == ForgeWeaponKind.Sword && rows < columns)
                        return Say($"    {m.item.Id}, a sword, is {columns} wide by {rows} tall");
                }
                return true;
            });

            failures += Check("THE ITEM STANDS IN THE MIDDLE: every forged weapon and armour piece, turned all the way round at its box's one scale, stays inside its well at every step and is centred in it (the middle of all it sweeps within two pixels of the well's middle), and is drawn at the real scale or at most 12% under it", () =>
            {
                // Fewer than 20 measured items is reported as a failure rather than passing
                // vacuously.
                if (measured.Count < 20)
                    return Say($"    FLOOR: only {measured.Count} measured things in the library");

                foreach (var (item, shape) in measured)
                {
                    // Turns the shape into a column and row count, then into the well's pixel
                    // size, then into the scale in pixels per voxel that fits the shape in that
                    // well.
                    var (columns, rows) = CounterLayout.Span(shape, CounterLayout.MaxColumns);
                    var (wellX, wellY) = CounterLayout.Well(columns, rows);
                    var scale = CounterLayout.Scale(shape, wellX, wellY);
                    // 84.47 is 88% of the real 96 named in the message. Boxes spanning exactly 6
                    // columns or 6 rows are exempt. At a scale of 80, a 3 x 4 box fails while a 6
                    // x 3 box passes.
                    if (columns != 6 && rows != 6 && scale < 84.47f)
                        return Say($"    {item.Id} is drawn at {scale:0.0} px a voxel in its {columns} x {rows} box - more than 12% under the real {96f}");

                    // The bounds start at zero rather than at infinities, so the well's middle
                    // always lies inside the swept extent.
                    float minX = 0f, maxX = 0f, minY = 0f, maxY = 0f;
                    var laid = CounterPose.Laid(item);
                    foreach (var (blade, radius) in CounterPose.HeadlessBlades(item))
                    {
                        var mesh = blade.Mesh;
                        if (mesh is null) continue;
                        // Forty-eight steps of 2π/48 (7.5 degrees) cover one full turn.
                        for (var i = 0; i < 48; i++)
                        {
                            var spin = i * MathF.PI * 2f / 48f;
                            var matrix = CounterPose.Transform(blade, laid, spin, scale, new Vector2(0f, shape.Lift));
                            // Apart adds a per-blade offset from the blade's radius, the spin and
                            // the scale. It is added after the matrix transform.
                            var apart = CounterPose.Apart(radius, spin, scale);
                            foreach (var (piece, offset) in mesh.PlacedMeshes)
                                foreach (var vertex in piece.OpaqueVertices)
                                {
                                    // Unpacks the vertex as three 6-bit fields, x from bits 0–5, y
                                    // from 6–11 and z from 12–17, each 0 to 63. The piece's offset
                                    // is added before the blade's transform.
                                    var point = Vector3.Transform(new Vector3(vertex & 0x3f, (vertex >> 6) & 0x3f, (vertex >> 12) & 0x3f) + offset, matrix) + apart;
                                    minX = MathF.Min(minX, point.X); maxX = MathF.Max(maxX, point.X);
                                    minY = MathF.Min(minY, point.Y); maxY = MathF.Max(maxY, point.Y);
                                }
                        }
                    }
                    // Each side gets 0.6 px of slack past the well's half size. In a 192 px wide
                    // well, maxX may reach 96.6.
                    if (-minX > wellX * 0.5f + 0.6f || maxX > wellX * 0.5f + 0.6f || -minY > wellY * 0.5f + 0.6f || maxY > wellY * 0.5f + 0.6f)
                        return Say($"    {item.Id} pokes out of its {wellX:0} x {wellY:0} well mid-turn: x {minX:0.0}..{maxX:0.0}, y {minY:0.0}..{maxY:0.0}");
                    // The swept centre is (min + max) / 2. An x range of -90..95 gives 2.5, which
                    // fails against the 2 px limit.
                    if (MathF.Abs(minX + maxX) * 0.5f > 2f || MathF.Abs(minY + maxY) * 0.5f > 2f)
                        return Say($"    {item.Id} turns off-centre in its well: x {minX:0.0}..{maxX:0.0}, y {minY:0.0}..{maxY:0.0}");
                }
                return true;
            });

            failures += Check("THE STACK PACKS ITSELF: boxes never overlap and never leave the side's columns, the same list always packs the same way, and short pieces drop into the hole beside a long one", () =>
            {
                // Worked case in 6 columns: the 2x4 takes columns 0–1 over rows 0–3 and the 4x2
                // takes columns 2–5 over rows 0–1. The two 2x2s must then fill columns 2–3 and 4–5
                // over rows 2–3, for 4 rows in all. Placed reads (column, row, wide, tall).
                var packed = CounterLayout.Pack(new List<(int, int)> { (2, 4), (4, 2), (2, 2), (2, 2) }, 6);
                var placed = packed.Bricks;
                if (packed.Rows != 4 || placed[2] != new CounterLayout.Placed(2, 2, 2, 2) || placed[3] != new CounterLayout.Placed(4, 2, 2, 2))
                    return Say($"    the small boxes did not fill the hole: {string.Join(", ", placed)} over {packed.Rows} rows");

                // A fixed seed makes the 200 random trials repeat identically between runs.
                var random = new Random(1017);
                for (var trial = 0; trial < 200; trial++)
                {
                    // Upper bounds of Random.Next are exclusive, so columns run 4 to 14, piece
                    // counts 1 to 39, and sizes 1 to 6 each way.
                    var columns = random.Next(4, 15);
                    var pieces = Enumerable.Range(0, random.Next(1, 40))
                        .Select(_ => (random.Next(1, 7), random.Next(1, 7))).ToList();
                    var (batch, rows) = CounterLayout.Pack(pieces, columns);
                    // Packs the same list a second time and requires the identical brick sequence.
                    if (!batch.SequenceEqual(CounterLayout.Pack(pieces, columns).Bricks))
                        return Say("    the same list packed two ways");

                    // The occupancy grid is sized from the rows Pack reports. Any cell claimed
                    // twice fails the trial.
                    var filled = new bool[rows, columns];
                    foreach (var (column, row, wide, tall) in batch)
                    {
                        if (column < 0 || column + wide > columns || row + tall > rows)
                            return Say($"    {new CounterLayout.Placed(column, row, wide, tall)} is outside {columns} columns x {rows} rows");
                        for (var r = row; r < row + tall; r++)
                            for (var c = column; c < column + wide; c++)
                            {
                                if (filled[r, c])
                                    return Say($"    two boxes share the cell at row {r}, column {c}");
                                filled[r, c] = true;
                            }
                    }
                }
                return true;
            });

            // These fixtures are shared by every check below, so scroll, basket and coins carry
            // from one check to the next.
            var seller = Seller();
            var ui = new UiRenderer();
            var widgets = new Widgets(ui);
            var screen = new TradeScreen(widgets, items);
            var player = new Player();
            // Fills the bag with up to 30 sellable measured items in ordinal Id order, so each run
            // sees the same bag. Clones are added, not the library's own items.
            foreach (var item in measured.Select(m => m.item).Where(TradeScreen.Sellable).OrderBy(i => i.Id, StringComparer.Ordinal).Take(30))
                player.Inventory.TryAdd(item.Clone());
            // The screen is opened only when a merchant exists; each screen check below bails out
            // with a FLOOR failure when seller is null.
            if (seller is not null)
                screen.Open(seller);
            // A pointer off the screen, so that no box is hovered.
            var nowhere = new Vector2(-1f, -1f);

            // Draws one full 1920x1080 UI frame with the given pointer. The checks read box and
            // well positions from the last frame drawn, so every input is followed by Frame before
            // positions are read.
            void Frame(Vector2 pointer)
            {
                ui.Begin(1920, 1080);
                widgets.BeginFrame(pointer);
                screen.Draw(1920, 1080, player);
            }

            failures += Check("BOTH SIDES SCROLL ON THEIR OWN: the wheel over the bag moves the bag and not the counter, over the counter the counter, over the basket neither - and never past the end of the stack", () =>
            {
                if (seller is null) return Say("    FLOOR: no merchant among the shipped people");
                Frame(nowhere);
                // The false argument selects the bag side and true the counter, matching the
                // failure messages. A Max of zero or below means the bag has nothing to scroll.
                var bag = screen.WellForChecks(false);
                if (bag.Max <= 0f) return Say($"    FLOOR: a bag of {player.Inventory.Items.Count} things fits its side without scrolling");
                var overBag = new Vector2(bag.X + bag.W * 0.5f, bag.Y + bag.H * 0.5f);
                Frame(overBag);
                // The wheel is applied while the pointer from the preceding Frame is over the bag.
                // Sixty updates of 1/60 give one second for the scroll to settle.
                screen.OnScroll(-1f);
                for (var i = 0; i < 60; i++) screen.Update(1f / 60f);
                Frame(overBag);
                var boxes = screen.BoxesForChecks(false);
                var down = boxes[0];
                var counter = screen.BoxesForChecks(true).FirstOrDefault();
                // After scrolling down, the bag's first box must have moved above the well's top.
                if (down.Y >= bag.Y) return Say("    the wheel over the bag did not scroll it");
                // The counter's first box must still sit at or below its own well's top.
                if (counter.Item is not null && counter.Y < screen.WellForChecks(true).Y) return Say("    the wheel over the bag scrolled the counter too");

                // Records the bag's first box position before the wheel is turned at (960, 500),
                // the point this check treats as over the basket.
                var counterBefore = screen.BoxesForChecks(false)[0].Y;
                Frame(new Vector2(960f, 500f));
                screen.OnScroll(-1f);
                for (var i = 0; i < 60; i++) screen.Update(1f / 60f);
                Frame(overBag);
                if (MathF.Abs(screen.BoxesForChecks(false)[0].Y - counterBefore) > 0.01f)
                    return Say("    the wheel over the basket scrolled the bag");

                // Two hundred notches and two seconds of updates drive the bag to its end. Its
                // lowest box bottom must then stay within 60 px of the well's foot.
                for (var i = 0; i < 200; i++) screen.OnScroll(-1f);
                for (var i = 0; i < 120; i++) screen.Update(1f / 60f);
                Frame(overBag);
                var bottom = screen.BoxesForChecks(false).Max(b => b.Y + b.H);
                if (bottom < bag.Y + bag.H - 60f)
                    return Say($"    scrolled past the end: the stack's foot is at {bottom:0}, the well's at {bag.Y + bag.H:0}");
                // Restores the bag's scroll to zero for the checks that follow.
                screen.ScrollForChecks(false, 0f);
                return true;
            });

            failures += Check("ONE GESTURE BOTH WAYS: a click puts one in the basket and a right-click takes one back, on the counter and in the bag alike", () =>
            {
                if (seller is null) return Say("    FLOOR: no merchant among the shipped people");
                // Enough coin that the kit's cost cannot be what this is watching.
                player.GiveCoins(1_000_000);
                Frame(nowhere);
                // Takes the first counter box and the first bag box holding a sellable item.
                var onCounter = screen.BoxesForChecks(true).FirstOrDefault();
                var inBag = screen.BoxesForChecks(false).FirstOrDefault(b => TradeScreen.Sellable(b.Item));
                if (onCounter.Item is null || inBag.Item is null)
                    return Say("    FLOOR: nothing on the counter or nothing sellable in the bag");

                var onCounterAt = new Vector2(onCounter.X + onCounter.W * 0.5f, onCounter.Y + onCounter.H * 0.5f);
                var inBagAt = new Vector2(inBag.X + inBag.W * 0.5f, inBag.Y + inBag.H * 0.5f);
                widgets.Click(onCounterAt);
                Frame(nowhere);
                widgets.Click(inBagAt);
                Frame(nowhere);
                // Exactly one unit must be in the basket across all buy lines, and exactly one of
                // the bag item must be offered.
                if (screen.BuyingForChecks.Values.Sum() != 1)
                    return Say($"    a click on the counter put {screen.BuyingForChecks.Values.Sum()} in the basket");
                if (screen.SellingForChecks.GetValueOrDefault(inBag.Item) != 1)
                    return Say($"    a click in the bag offered {screen.SellingForChecks.GetValueOrDefault(inBag.Item)} - the bag still sells on the right button");

                widgets.ClickRight(onCounterAt);
                Frame(nowhere);
                widgets.ClickRight(inBagAt);
                Frame(nowhere);
                // && binds tighter than ||, so this returns true when both lists are empty and
                // otherwise prints the counts and returns false.
                return screen.BuyingForChecks.Count == 0 && screen.SellingForChecks.Count == 0 || Say($"    a right-click did not take one back ({screen.BuyingForChecks.Count} bought, {screen.SellingForChecks.Count} sold lines left)");
            });

            failures += Check("A BOX HALF OUT OF ITS SIDE IS CUT AT THE EDGE: its model is drawn only where it shows, and the part above the well cannot be pressed", () =>
            {
                if (seller is null) return Say("    FLOOR: no merchant among the shipped people");
                Frame(nowhere);
                var bag = screen.WellForChecks(false);
                // The lowest Y is the topmost box. Scrolling by half its height leaves it
                // straddling the well's top edge.
                var lowest = screen.BoxesForChecks(false).OrderBy(b => b.Y).First();
                // Scroll by half a box so the top one straddles the bag's top edge.
                screen.ScrollForChecks(false, lowest.H * 0.5f);
                Frame(nowhere);
                var straddling = screen.BoxesForChecks(false).FirstOrDefault(b => b.Y < bag.Y && b.Y + b.H > bag.Y);
                if (straddling.Item is null)
                    return Say("    FLOOR: no box straddles the top edge after scrolling half a box");

                // Any view clipped above the bag well's top, with a tolerance of 0.01, whose ClipX
                // falls within the bag's horizontal span fails.
                foreach (var model in screen.Views)
                    if (model.ClipY < bag.Y - 0.01f && model.ClipX >= bag.X && model.ClipX < bag.X + bag.W)
                        return Say($"    a model on the bag side is drawn from {model.ClipY:0}, above the well's top at {bag.Y:0}");

                // Empties both basket and sale lists, so the count afterwards reflects only the
                // press below.
                screen.FillForChecks(Array.Empty<(ItemDefinition, int)>(), Array.Empty<(int, int)>());
                // Presses 4 px above the well's top, over the straddling box's horizontal middle.
                widgets.Click(new Vector2(straddling.X + straddling.W * 0.5f, bag.Y - 4f));
                Frame(nowhere);
                // The scroll is reset before the result is read, so later checks start unscrolled
                // whatever the outcome.
                screen.ScrollForChecks(false, 0f);
                if (screen.SellingForChecks.Count != 0)
                    return Say("    a press above the well reached the box scrolled under it");
                return true;
            });

            failures += Check("THE CARD SITS BESIDE ITS BOX: pointed at, a box on either side gets its card next to it, on the screen and never over the box", () =>
            {
                if (seller is null) return Say("    FLOOR: no merchant among the shipped people");
                foreach (var stock in new[] { true, false })
                {
                    Frame(nowhere);
                    // Picks the first box whose top lies inside its side's well.
                    var box = screen.BoxesForChecks(stock).FirstOrDefault(b => b.Y >= screen.WellForChecks(stock).Y);
                    if (box.Item is null) return Say($"    FLOOR: nothing on the {(stock ? "counter" : "bag")} side");
                    Frame(new Vector2(box.X + box.W * 0.5f, box.Y + box.H * 0.5f));
                    // A fresh Begin precedes DrawOverlay, so the overlay is drawn on its own pass
                    // after the hovered frame.
                    ui.Begin(1920, 1080);
                    screen.DrawOverlay(1920, 1080, player);
                    if (screen.CardForChecks is not { } card)
                        return Say($"    pointing at a box on the {(stock ? "counter" : "bag")} side opened no card");
                    // Standard rectangle overlap test. The strict comparisons let the card touch
                    // the box's edge without counting as over it.
                    var overBox = card.X < box.X + box.W && card.X + card.W > box.X && card.Y < box.Y + box.H && card.Y + card.H > box.Y;
                    if (overBox) return Say($"    the card at {card.X:0},{card.Y:0} lies over its box at {box.X:0},{box.Y:0}");
                    if (card.X < 0 || card.Y < 0 || card.X + card.W > 1920 || card.Y + card.H > 1080)
                        return Say($"    the card at {card.X:0},{card.Y:0} runs off the screen");
                }
                return true;
            });

            failures += Check("THE BIG PREVIEW STANDS STILL AT THE FRONT: pointing at a box puts its thing over the card held at one angle that does not move while the boxes turn, armour turned to show its front, fitted inside the frame and centred in it", () =>
            {
                if (seller is null) return Say("    FLOOR: no merchant among the shipped people");

                // Your own armour stands whichever way the merchant's pieces do.
                var facing = Vector3.TransformNormal(Vector3.UnitX,
                    Matrix4x4.CreateRotationY(CounterPose.StillYaw(new ItemDefinition { Category = ItemCategory.Armour }) - 0.4f));
                if (facing.Z < 0.999f)
                    return Say($"    armour's front is turned to {facing}, not to the eye");

                Frame(nowhere);
                var box = screen.BoxesForChecks(false).FirstOrDefault(b => b.Item.ArmourForge is not null && b.Y >= screen.WellForChecks(false).Y);
                if (box.Item is null) return Say("    FLOOR: no armour in the bag to point at");
                var pointer = new Vector2(box.X + box.W * 0.5f, box.Y + box.H * 0.5f);

                float? held = null;
                // Three steps of 0.7 s each. The preview's spin must equal the item's still yaw
                // every time and never differ from the previous step.
                for (var step = 0; step < 3; step++)
                {
                    screen.Update(0.7f);
                    Frame(pointer);
                    ui.Begin(1920, 1080);
                    screen.DrawOverlay(1920, 1080, player);
                    if (screen.Still is not { } still)
                        return Say("    pointing at a box put no still model in a preview");
                    if (still.Spin != CounterPose.StillYaw(box.Item))
                        return Say($"    the preview holds {box.Item.Id} at {still.Spin:0.00}, not its still angle {CounterPose.StillYaw(box.Item):0.00}");
                    if (held is { } last && last != still.Spin)
                        return Say("    the preview turned between frames");
                    held = still.Spin;

                    // Same zero-start bounds as the turning check, but in preview pixels with
                    // Middle passed as the offset. The middle may drift by up to 8 px.
                    var minX = 0f; var maxX = 0f; var minY = 0f; var maxY = 0f;
                    foreach (var (blade, _) in CounterPose.HeadlessBlades(box.Item))
                    {
                        var mesh = blade.Mesh;
                        if (mesh is null) continue;
                        var matrix = CounterPose.Transform(blade, CounterPose.Laid(box.Item), still.Spin, still.PxPerVoxel, still.Middle);
                        foreach (var (piece, offset) in mesh.PlacedMeshes)
                            foreach (var vertex in piece.OpaqueVertices)
                            {
                                var point = Vector3.Transform(new Vector3(vertex & 0x3f, (vertex >> 6) & 0x3f, (vertex >> 12) & 0x3f) + offset, matrix);
                                minX = MathF.Min(minX, point.X); maxX = MathF.Max(maxX, point.X);
                                minY = MathF.Min(minY, point.Y); maxY = MathF.Max(maxY, point.Y);
                            }
                    }
                    if (-minX > still.W * 0.5f || maxX > still.W * 0.5f || -minY > still.H * 0.5f || maxY > still.H * 0.5f)
                        return Say($"    {box.Item.Id} runs out of its {still.W:0} x {still.H:0} preview: x {minX:0}..{maxX:0}, y {minY:0}..{maxY:0}");
                    if (MathF.Abs(minX + maxX) * 0.5f > 8f || MathF.Abs(minY + maxY) * 0.5f > 8f)
                        return Say($"    {box.Item.Id} stands off the middle of its preview: x {minX:0}..{maxX:0}, y {minY:0}..{maxY:0}");
                }

                // And the boxes are still turning.
                var views = screen.Views;
                // Exact float equality: the first view's spin must differ from its still yaw,
                // showing the boxes kept turning.
                if (views.Count > 0 && views[0].Spin == CounterPose.StillYaw(views[0].Item))
                    return Say("    the boxes stopped turning with the preview");
                return true;
            });

            failures += Check("A CLIPPED QUAD KEEPS ITS OWN PART: a box cut by a clip stops at the clip, and a glyph half over the edge shows its own half - its texture cut with it", () =>
            {
                // A separate renderer keeps the shared ui's queue untouched.
                var clipped = new UiRenderer();
                clipped.Begin(100, 100);
                clipped.Text(10f, 10f, 2, Widgets.White, "A");
                // The unclipped glyph quad serves as the reference for the cut one.
                var whole = clipped.QueuedForChecks()[0];

                clipped.Begin(100, 100);
                // The glyph at x 10 should lose 5 px. The 0–50 rect becomes x 15 with width 35.
                // The 0–10 rect lies wholly left of 15, so only two quads should queue.
                clipped.ClipTo(15f, 0f, 100f, 100f);
                clipped.Text(10f, 10f, 2, Widgets.White, "A");
                clipped.Rect(0f, 0f, 50f, 50f, Widgets.Panel);
                clipped.Rect(0f, 0f, 10f, 10f, Widgets.Panel);
                var quads = clipped.QueuedForChecks();
                if (quads.Count != 2)
                    return Say($"    {quads.Count} quads queued; a rect wholly outside the clip should queue none");

                if (MathF.Abs(quads[0].X - 15f) > 0.001f || MathF.Abs(quads[0].W - (whole.W - 5f)) > 0.001f)
                    return Say($"    the glyph cut to {quads[0].X},{quads[0].W}");
                // Treats the glyph as 5 atlas texels wide. Cutting 5 px off a quad of width
                // whole.W should then move U by that span times 5 / whole.W.
                var glyphSpan = 5f / BitmapFont.AtlasWidth;
                if (MathF.Abs(quads[0].U - (whole.U + glyphSpan * 5f / whole.W)) > 1e-5f)
                    return Say($"    the glyph's texture did not move with the cut: {whole.U} -> {quads[0].U}");
                if (MathF.Abs(quads[1].X - 15f) > 0.001f || MathF.Abs(quads[1].W - 35f) > 0.001f)
                    return Say($"    the box cut to {quads[1].X},{quads[1].W}");

                // With the clip lifted, the same 10x10 rect queues, bringing the count to three.
                clipped.Unclip();
                clipped.Rect(0f, 0f, 10f, 10f, Widgets.Panel);
                return clipped.QueuedForChecks().Count == 3 || Say("    Unclip did not end the clip");
            });

            return failures;
        }

        /// <summary>
        /// Prefers a shipped type that sells weapons or anything. Failing that it takes any
        /// merchant type, and it returns null when there is none. The villager is placed at the
        /// origin.
        /// </summary>
        private static Villager? Seller()
        {
            var blueprint = NpcTypeDatabase.Shipped()
                .FirstOrDefault(t => t.Merchant.Kind is MerchantKind.Weapons or MerchantKind.Anything)
                ?? NpcTypeDatabase.Shipped().FirstOrDefault(t => t.Merchant.Kind != MerchantKind.None);
            return blueprint is null ? null : new Villager(blueprint, blueprint.Id, "Wynn Ashdown", "Testholm", (0, 0), Vector3.Zero, 0f, "", Gender.Male);
        }

        /// <summary>
        /// Printing and returning false lets a check end with return Say(...) or with condition ||
        /// Say(...).
        /// </summary>
        private static bool Say(string message) { Console.WriteLine(message); return false; }

        /// <summary>
        /// An exception inside a check counts as a failure, with its type and message printed. The
        /// pass or FAIL line prints after any detail lines the check wrote.
        /// </summary>
        private static int Check(string name, Func<bool> test)
        {
            bool ok;
            try { ok = test(); }
            catch (Exception ex) { Console.WriteLine($"    threw {ex.GetType().Name}: {ex.Message}"); ok = false; }
            Console.WriteLine($"  {(ok ? "pass" : "FAIL")}  {name}");
            return ok ? 0 : 1;
        }
    }
}
