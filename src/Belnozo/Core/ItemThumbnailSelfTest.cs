namespace Belnozo.Core;

using Belnozo.Items;
using Belnozo.Rendering;

/// <summary>
/// Proves the 3D thumbnails of items. The fixture draws a fake picture of
/// whatever it is asked for, so what is proved is the mechanics: one picture
/// per design and surface, queued once and kept; a drawing or a finish that
/// fails falling back to the two-dimensional art with nothing else lost; the
/// size an icon takes for the pixels it covers; and that every place that
/// shows an item either shows the picture or shows nothing at all.
///
/// Also the finish applied to the picture after the draw: occlusion
/// darkening beside a crease, each piece fitted to its own square, the
/// colour of the clear pixels beside a piece bled out, a shadow under it and
/// shading top to bottom; and the game's plumbing, read from its source.
/// </summary>
public static class ItemThumbnailSelfTest
{
    /// <summary>
    /// Width and height of every raw draw the fixtures make; the finish shrinks it to each picture
    /// size.
    /// </summary>
    private const int N = 512;

    /// <summary>
    /// Returns the number of failed checks, zero when all pass.
    /// </summary>
    public static int Run()
    {
        var failures = 0;

        failures += Check("T1 THE SIGNATURE: a picture depends on the item's identity, kind, palette, forged shape and effect - and not on its count, name or rarity; a clone is the same picture", T1Signature);
        failures += Check("T2 THE SERVICE: asking queues an item once and returns nothing yet; a pump draws it, a worker finishes it, the next pump collects it; the same design is drawn once however many copies; a draw or a finish that fails falls back to the 2D art", T2Service);
        failures += Check("T3 THE SIZES: an icon takes the smallest picture at least a quarter bigger than the real pixels it covers (its square times the window's UI scale), 32 to 192", T3Sizes);
        failures += Check("T4 ITEMICON: a ready thumbnail is drawn as a picture in the icon's square and nothing else of that item; while it is made nothing is drawn; a failed one is the 2D art, drawn exactly as before - as is everything with no service at all", T4ItemIcon);
        failures += Check("T5 THE FINISH: occlusion darkens a crease and nothing away from it, the piece is fitted and centred with the clear round it, the colour of the clear pixels beside it is bled out, the head is brighter than the foot, the shadow falls below and to the right, and an empty draw is empty", T5Finish);
        failures += Check("T6 THE PLUMBING: Game builds the service on its scene renderer and pumps it once a frame after the interface, prefetches what the player carries as the bag changes, tells it the UI scale and when a bench rebuilds a machine; the renderer puts back every piece of GL state it changes however its draw ends, draws a furnishing as itself and a piece at rest", T6Plumbing);

        Console.WriteLine(failures == 0 ? "All 3D thumbnail checks passed." : $"{failures} 3D thumbnail check(s) FAILED.");
        return failures;
    }

    /// <summary>
    /// A check that throws counts as one failure, with its stack printed, so one broken check never
    /// stops the rest from running.
    /// </summary>
    private static int Check(string what, Func<bool> check)
    {
        bool passed;
        try { passed = check(); }
        catch (Exception exception)
        {
            Console.WriteLine($"  FAIL  {what} - threw {exception.GetType().Name}: {exception.Message}\n{exception.StackTrace}");
            return 1;
        }
        Console.WriteLine((passed ? "  pass  " : "  FAIL  ") + what);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Always returns false so a check can print its reason and fail in a single return.
    /// </summary>
    private static bool Say(string why) { Console.WriteLine("    " + why); return false; }

    // ------------------------------------------------------------------ fixtures

    private static string SourceRoot()
    {
        // Walks up from the binary folder to the solution file so the plumbing checks read the
        // real sources whatever the build output path is.
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) return Path.Combine(dir.FullName, "src", "Belnozo");
        // Without a solution file found, falls back to a path relative to the working directory.
        return Path.Combine(".", "src", "Belnozo");
    }

    private static ItemDefinition Weapon(string id, string primary = "#B9C2CE")
    {
        var item = ItemDefinition.NewWeapon(Archetype.Sword);
        item.Id = id;
        item.Name = id;
        item.Visual.Primary = primary;
        return item;
    }

    // ---------------------------------------------------------- T1 - signature

    private static bool T1Signature()
    {
        var item = Weapon("fixture_sword", "#B9C2CE");
        var signature = ItemThumbnails.SignatureOf(item);
        if (ItemThumbnails.SignatureOf(item) != signature) return Say("the signature of one item changes between two asks");

        // Count, name and rarity are not part of how the thing looks.
        var stacked = ItemDefinition.NewMaterial(ForgeMaterial.Iron);
        stacked.Count = 3;
        var pile = ItemThumbnails.SignatureOf(stacked);
        stacked.Count = 40;
        stacked.Name = "Renamed";
        stacked.Rarity = Rarity.Epic;
        if (ItemThumbnails.SignatureOf(stacked) != pile) return Say("a count, a name and a rarity changed the signature: a stack of ten and a stack of two would be two pictures");

        if (ItemThumbnails.SignatureOf(item.Clone()) != signature) return Say("a clone of an item is another picture");

        // Identity, palette and archetype are each part of it.
        var otherId = Weapon("fixture_sword_two", "#B9C2CE");
        var otherSurface = Weapon("fixture_sword", "#FF0000");
        var otherKind = Weapon("fixture_sword", "#B9C2CE");
        otherKind.Archetype = Archetype.Axe;
        foreach (var (what, other) in new[] { ("another id", otherId), ("another palette", otherSurface), ("another archetype", otherKind) })
            if (ItemThumbnails.SignatureOf(other) == signature) return Say($"{what} is the same picture");

        // A FORGED piece is its own thing: two forged alike are one picture,
        // a different mix is a different picture, and a clone of one is the
        // same picture - the shape is part of what the item is.
        var wooden = MicroBladeFixture.Sword(ForgeMaterial.Wood);
        var otherForge = MicroBladeFixture.Sword(ForgeMaterial.Wood);
        var ironForge = MicroBladeFixture.Sword(ForgeMaterial.Iron);
        wooden.Id = otherForge.Id = ironForge.Id = "fixture_forged";
        // If the two swords shared one forged shape, equal signatures would prove nothing about
        // comparing shapes cell by cell.
        if (ReferenceEquals(wooden.Forge, otherForge.Forge)) return Say("the fixture shares a forged shape between two swords, so this proves nothing");
        var wood = ItemThumbnails.SignatureOf(wooden);
        if (ItemThumbnails.SignatureOf(otherForge) != wood)
            return Say("two swords drawn cell for cell alike are two pictures: every copy would be drawn and kept again");
        if (ItemThumbnails.SignatureOf(ironForge) == wood) return Say("two swords with different forged shapes are the same picture");
        var cloned = wooden.Clone();
        if (ReferenceEquals(cloned.Forge, wooden.Forge)) return Say("a clone shares the forged shape of its original, so this proves nothing");
        if (ItemThumbnails.SignatureOf(cloned) != wood)
            return Say("a clone of a forged sword is another picture: every copy looted or bought would be drawn and kept again");
        var oneCellDifferent = wooden.Clone();
        // Flips the first cell to whichever of Iron and Wood it is not, so the clone differs from
        // the original by exactly one cell.
        oneCellDifferent.Forge.Cells[0].Material = oneCellDifferent.Forge.Cells[0].Material == ForgeMaterial.Iron ? ForgeMaterial.Wood : ForgeMaterial.Iron;
        if (ItemThumbnails.SignatureOf(oneCellDifferent) == wood) return Say("a sword with one cell of another material is the same picture");

        // AN ARMOUR SHAPE is part of the picture too, and carried inside the
        // item: a clone of a forged piece is the same picture as its
        // original, and a piece with one block dealt differently is another.
        var helmet = ItemDefinition.NewWeapon(Archetype.Sword);
        helmet.Id = "fixture_helm";
        helmet.Category = ItemCategory.Armour;
        helmet.Slot = EquipSlot.Head;
        helmet.ArmourForge = new ArmourBlueprint { Kind = ArmourPieceKind.Helmet, Cells = new List<ArmourCellData>
            { new() { X = 1, Y = 2, Z = 3, Material = ForgeMaterial.Iron }, new() { X = 2, Y = 2, Z = 3, Material = ForgeMaterial.Iron } } };
        var cloned2 = helmet.Clone();
        // The helm check only means something if the clone holds its own blueprint; otherwise
        // editing otherSide would also edit helmet.
        if (cloned2.ArmourForge == null || ReferenceEquals(cloned2.ArmourForge, helmet.ArmourForge)) return Say("a clone does not carry its own copy of an armour shape, so this proves nothing");
        if (ItemThumbnails.SignatureOf(cloned2) != ItemThumbnails.SignatureOf(helmet)) return Say("a clone of a forged helm is another picture");
        var otherSide = helmet.Clone();
        otherSide.ArmourForge.Cells[1].Side = ArmourSide.Left;
        if (ItemThumbnails.SignatureOf(otherSide) == ItemThumbnails.SignatureOf(helmet)) return Say("a helm with one block dealt to the other leg is the same picture");

        // Materials of the same kind are still different pictures.
        var ingot = ItemDefinition.NewMaterial(ForgeMaterial.Iron);
        var ingotCopper = ItemDefinition.NewMaterial(ForgeMaterial.Copper);
        return ItemThumbnails.SignatureOf(ingot) != ItemThumbnails.SignatureOf(ingotCopper)
            || Say("an iron ingot and a copper ingot are the same picture");
    }

    // ------------------------------------------------------------ T2 - service

    private static bool T2Service()
    {
        var painter = new FakePainter();
        var service = new ItemThumbnailService(painter);
        var item = Weapon("a_sword", "#B9C2CE");

        // Asking for an item nothing is known about answers at once, that it
        // is in hand but not ready, and queues it. Nothing has been drawn.
        if (!service.TryGet(item, 104f, out var nothingYet) || nothingYet != null)
            return Say("a first ask did not answer 'in hand, not ready'");
        if (service.Counts.Queued != 1) return Say($"a first ask queued {service.Counts.Queued} items, not one");

        // Asking again, and asking for an identical copy of it, queues
        // nothing more.
        service.TryGet(item, 104f, out _);
        service.TryGet(item.Clone(), 104f, out _);
        if (service.Counts.Queued != 1) return Say($"asking again, and for a clone, queued {service.Counts.Queued} items");

        // A forged sword and its copies asked at once are one drawing.
        var forged = MicroBladeFixture.Sword(ForgeMaterial.Iron);
        forged.Id = "forged_once";
        service.TryGet(forged, 104f, out _);
        for (var i = 0; i < 5; i++) service.TryGet(forged.Clone(), 104f, out _);
        // Queued is 2 because the plain sword from above is still waiting; the forged sword and
        // its five clones must add only one.
        if (service.Counts.Queued != 2) return Say($"a forged sword and five copies of it queued {service.Counts.Queued - 1} items, not one");

        // A pump draws it (and only it), a worker finishes it, the next pump
        // collects it.
        service.Settle();
        // Two draws for two designs, although each was asked for many times: a copy must never be
        // drawn again.
        if (painter.Draws != 2) return Say($"the model was drawn {painter.Draws} times for two designs, each asked for again and again");
        if (!service.TryGet(item, 104f, out var picture) || picture == null) return Say("a settled item has no picture");
        // An ask for 104 pixels snaps to the largest size, 192, at UI scale 1.
        if (picture.Width != 192 || picture.Height != 192 || !picture.Transparent)
            return Say($"the picture is {picture.Width}x{picture.Height}, transparent {picture.Transparent}");

        // THE SNAP: an icon asks for the smallest picture at least a quarter
        // bigger than the pixels it covers and never for a bigger one.
        service.TryGet(item, 60f, out var bigger);
        service.TryGet(item, 40f, out var smaller);
        // 60 * 1.25 = 75 snaps to 96 and 40 * 1.25 = 50 snaps to 64, both served from the one
        // drawing already made.
        if (bigger.Width != 96 || smaller.Width != 64) return Say($"a 60 square got {bigger.Width} and a 40 square {smaller.Width}");

        // The picture is not blank: its middle is opaque.
        const int middle = (96 * 192 + 96) * 4;
        if (picture.Rgba[middle + 3] < 250) return Say("the middle of the picture is not opaque");

        // A failed drawing and a failed finish each leave their item
        // unanswered for good - it falls back to the 2D art - and nothing
        // else (least of all the picture that was fine) is lost with it.
        var unmodelled = Weapon("broken_model");
        var unfinished = Weapon("unfinished");
        painter.FailDraw.Add(unmodelled.Id);
        painter.FailFinish.Add(unfinished.Id);
        service.TryGet(unmodelled, 104f, out _);
        service.TryGet(unfinished, 104f, out _);
        service.Settle();
        if (service.TryGet(unmodelled, 104f, out _)) return Say("an item whose model would not draw is still promised a thumbnail");
        if (service.TryGet(unfinished, 104f, out _)) return Say("an item whose finish failed is still promised a thumbnail");
        if (!service.TryGet(item, 104f, out picture) || picture == null) return Say("a failure elsewhere took a good picture away");

        // The pump draws AT MOST one per frame.
        foreach (var design in Enumerable.Range(0, 12).Select(i => Weapon($"many_{i}")).ToList()) service.TryGet(design, 104f, out _);
        var drawn = painter.Draws;
        var calls = 0;
        while (service.Counts.Queued > 0 && calls++ < 100) service.Pump(0);
        if (painter.Draws - drawn != 12) return Say($"12 new items were drawn {painter.Draws - drawn} times");
        // Pump(0) gives no budget; fewer than 12 calls for 12 items means some call drew two,
        // which breaks the one-per-frame rule.
        if (calls < 12) return Say($"a pump with no budget still drew more than one item a call ({calls} calls for 12)");
        service.Settle();
        // 14 is the two designs settled earlier plus these 12; the two failed items are not
        // counted as ready.
        if (service.Counts.Ready != 14) return Say($"{service.Counts.Ready} thumbnails are ready, not 14");

        // Clear drops everything, even with a finish still out.
        var late = Weapon("late");
        service.TryGet(late, 104f, out _);
        service.Pump(6);
        service.Clear();
        // WaitForFinishes is awaited before the counts are read, so a finish that lands after
        // Clear cannot refill Ready and make the check pass or fail by timing.
        if (!service.WaitForFinishes()) return Say("a finish never landed after a Clear");
        if (service.Counts.Ready != 0 || service.Counts.Queued != 0) return Say("a cleared service still holds pictures");
        if (!service.TryGet(item, 104f, out var afterBoot) || afterBoot != null) return Say("a cleared item is not asked afresh");

        // AN ITEM ASKED AGAIN AFTER THE CLEAR while its old finish is still
        // out: the stale finish is dropped when it lands, the item is drawn
        // once more and ends with a picture - it is never closed for good
        // and left to the 2D art.
        service.Settle();
        var drawsBefore = painter.Draws;
        var racing = Weapon("racing");
        service.TryGet(racing, 104f, out _);
        // Pump(6) gives the pump a budget so the racing item is drawn now and its finish is out on
        // a worker when Clear runs.
        service.Pump(6);                       // drawn ...
        service.Clear();                       // ... then the world is left
        service.TryGet(racing, 104f, out var notYet);
        if (notYet != null)
            return Say("an item asked again after a Clear was handed a picture at once");
        // The old finish must land before the next pump so the redraw below is a fresh draw and
        // not the stale one being collected.
        service.WaitForFinishes();             // the old finish lands ...
        service.Pump(6);                       // ... and the item is drawn again
        service.Settle();
        if (!service.TryGet(racing, 104f, out var starred) || starred == null)
            return Say("an item asked again after a Clear, with its old finish still out, did not end with a picture (failed to the 2D art, or never made)");
        if (service.Counts.Failed != 0) return Say($"{service.Counts.Failed} thumbnails failed in the Clear race");
        if (painter.Draws - drawsBefore != 2)
            return Say($"the Clear race drew {painter.Draws - drawsBefore} times (the racing item once before the Clear and once after, not more)");

        // Forgetting a machine drops its picture and nothing else's; it is
        // asked afresh and drawn once more.
        var car = ItemDefinition.NewWeapon(Archetype.Sword);
        car.Id = "machine_item";
        car.Category = ItemCategory.Vehicle;
        car.Vehicle = "bench_car";
        var untouched = Weapon("bystander");
        service.TryGet(car, 104f, out _);
        service.TryGet(untouched, 104f, out _);
        service.Settle();
        if (!service.TryGet(car, 104f, out var carPicture) || carPicture == null) return Say("a machine item has no picture to forget");

        var drawsBeforeCar = painter.Draws;
        // The vehicle name is given in upper case while the item holds it in lower case, so
        // forgetting must match it without regard to case.
        service.ForgetVehicle("BENCH_CAR");
        if (!service.TryGet(car, 104f, out var forgotten) || forgotten != null) return Say("a rebuilt machine kept its old picture");
        if (!service.TryGet(untouched, 104f, out var kept) || kept == null) return Say("forgetting a machine took another item's picture with it");

        service.Settle();
        // Only the car is drawn again; the bystander keeps its picture and adds no draw.
        if (painter.Draws - drawsBeforeCar != 1) return Say($"a rebuilt machine was drawn {painter.Draws - drawsBeforeCar} times, not once");
        return service.TryGet(car, 104f, out var afterRebuild) && afterRebuild != null || Say("a rebuilt machine was not drawn afresh");
    }

    // -------------------------------------------------------------- T3 - sizes

    private static bool T3Sizes()
    {
        // THE SNAP: the smallest picture at least a quarter bigger than the
        // pixels it covers, never bigger than needed - and never one smaller
        // than the first.
        foreach (var (square, expected) in new[]
        {
            (0f, 32), (16, 32), (25, 32),
            (26, 64), (51, 64),
            (52, 96), (76, 96),
            (77, 128), (102, 128),
            (103, 192), (154, 192), (200, 192), (900, 192),
        })
        {
            // Worked bounds: 25 * 1.25 = 31.25 stays at 32, while 26 * 1.25 = 32.5 needs 64; 0 and
            // 900 clamp to 32 and 192.
            var got = ItemThumbnailService.Sizes[ItemThumbnailService.SizeClassFor(square)];
            if (got != expected) return Say($"an icon covering {square} pixels takes the {got} picture, not the {expected}");
        }

        var service = new ItemThumbnailService(new FakePainter());
        var item = Weapon("scaled_sword");
        service.TryGet(item, 104f, out _);
        service.Settle();

        // AND THE WINDOW'S UI SCALE scales the snap too. An icon is
        // positioned in UI points and drawn at the window's real pixels per
        // point, so an icon of size s covers s times that many pixels on
        // screen. A UI scale below one never reaches for a picture smaller
        // than the first.
        var sameUiScale = ItemThumbnails.UiScale;
        // UiScale is static and shared, so it is put back in finally even when a case fails early.
        try
        {
            foreach (var (scale, square, expected) in new[]
            {
                (1f, 104f, 192), (0.5f, 104f, 96), (0.83f, 104f, 128), (2f, 104f, 192),
                (1f, 16f, 32), (0.5f, 16f, 32), (3f, 16f, 64),
            })
            {
                ItemThumbnails.UiScale = scale;
                service.TryGet(item, square, out var picture);
                if (picture == null || picture.Width != expected) return Say($"a {square} square at UI scale {scale} was drawn from the {picture?.Width} picture, not the {expected}");
            }
        }
        finally { ItemThumbnails.UiScale = sameUiScale; }
        return true;
    }

    // ----------------------------------------------------- T4 - ItemIcon

    private static bool T4ItemIcon()
    {
        // Each call draws on its own fresh renderer, so quads from an earlier draw are never
        // counted.
        List<UiRenderer.QueuedQuad> Quads(float size, ItemDefinition? item)
        {
            var ui = new UiRenderer();
            ui.Begin(400, 400);
            ItemIcon.Draw(ui, 30, 40, size, item, 1f);
            return ui.QueuedForChecks();
        }

        // Current is static and shared; the one found here is put back in finally so later checks
        // and the game are not left with this fixture's service.
        var before = ItemThumbnails.Current;
        try
        {
            var weapon = Weapon("icon_sword");
            var block = ItemDefinition.NewMaterial(ForgeMaterial.Stone);

            // No service: nothing is drawn to wait for, so every item is the
            // two-dimensional art exactly as it always is.
            ItemThumbnails.Current = null;
            if (Quads(104f, weapon).Count == 0) return Say("with no service nothing is drawn");

            // A service with nothing settled: the item is BEING MADE, so its
            // icon is nothing at all.
            var painter = new FakePainter();
            var service = new ItemThumbnailService(painter);
            ItemThumbnails.Current = service;
            var pending = new UiRenderer();
            pending.Begin(400, 400);
            ItemIcon.Draw(pending, 30, 40, 104f, weapon, 1f);
            if (pending.QueuedForChecks().Count != 0 || pending.PicturesForChecks.Count != 0) return Say("an item still being made draws something");

            // Ready: the thumbnail is the whole of the icon, snapped to the
            // screen's own pixels (a picture off those positions is
            // resampled smooth and the drawing loses its edges).
            service.Settle();
            var ready = new UiRenderer();
            ready.Begin(400, 400);
            // Fractional coordinates are passed in on purpose; the picture must be placed on whole
            // pixels, 30 and 40.
            ItemIcon.Draw(ready, 30.4f, 40.7f, 104f, weapon, 1f);
            if (ready.QueuedForChecks().Count != 0) return Say($"a ready thumbnail also drew {ready.QueuedForChecks().Count} quads of the 2D art");
            if (ready.PicturesForChecks.Count != 1) return Say($"a ready thumbnail drew {ready.PicturesForChecks.Count} pictures");
            var pic = ready.PicturesForChecks[0];
            if (pic.X != 30 || pic.Y != 40 || pic.W != 104 || pic.H != 104) return Say($"the picture stands at {pic.X},{pic.Y} {pic.W}x{pic.H}, not on the whole-pixel square it was asked for");
            if (pic.Picture.Width != 192) return Say($"a 104 square was drawn from the {pic.Picture.Width} picture");

            // A large icon takes the large picture and a small one the small.
            var small = new UiRenderer();
            small.Begin(400, 400);
            ItemIcon.Draw(small, 0, 0, 40f, weapon, 1f);
            var smallPic = small.PicturesForChecks[0];
            if (smallPic.Picture.Width != 64) return Say("a 40 square was not drawn from the 64 picture");

            // A RESOURCE MARKER is the same: a small picture of the material,
            // and nothing while it is still being made.
            var marker = new UiRenderer();
            marker.Begin(400, 400);
            ItemIcon.DrawMaterial(marker, 10, 10, 48f, ForgeMaterial.Iron);
            // DrawMaterial asks for the material's picture itself, so nothing is drawn until
            // Settle has made it.
            if (marker.QueuedForChecks().Count != 0 || marker.PicturesForChecks.Count != 0) return Say("a resource marker drew something before its thumbnail was made");

            // Settled, the marker is that material's picture.
            service.Settle();
            marker.Begin(400, 400);
            ItemIcon.DrawMaterial(marker, 10, 10, 48f, ForgeMaterial.Iron);
            if (marker.PicturesForChecks.Count != 1) return Say("a resource marker is not drawn from its thumbnail");

            // A null item is the old nothing.
            var empty = new UiRenderer();
            empty.Begin(400, 400);
            ItemIcon.Draw(empty, 0, 0, 104f, null, 1f);
            if (empty.PicturesForChecks.Count != 0) return Say("a null item drew a picture");

            // AN ITEM WHOSE PICTURE FAILED is the 2D art, exactly as it is
            // drawn with no service at all.
            painter.FailDraw.Add(block.Id);
            service.TryGet(block, 104f, out _);
            service.Settle();
            // The 2D art is captured with no service installed, then compared quad for quad with
            // the service's fallback.
            ItemThumbnails.Current = null;
            var legacyBad = Quads(104f, block);
            ItemThumbnails.Current = service;
            var bad = Quads(104f, block);
            // Requires a nonempty result as well, so two empty lists cannot match and pass.
            if (bad.Count == 0 || bad.Count != legacyBad.Count || bad.Where((q, i) => q != legacyBad[i]).Any())
                return Say("an item that cannot be drawn in 3D is not the 2D art as it always was");
        }
        finally { ItemThumbnails.Current = before; }
        return true;
    }

    // -------------------------------------------------------- T5 - the finish

    // A flat box of one colour at one depth, in a full-size frame.
    private static (byte[] Colour, float[] Depth) Box(int x0, int y0, int x1, int y1, byte r = 180, byte g = 120, byte b = 60, float z = 8)
    {
        var colour = new byte[N * N * 4];
        var depth = new float[N * N];
        for (var y = y0; y < y1; y++)
            for (var x = x0; x < x1; x++)
            {
                var i = (y * N + x) * 4;
                colour[i] = r; colour[i + 1] = g; colour[i + 2] = b; colour[i + 3] = 255;
                depth[y * N + x] = z;
            }
        return (colour, depth);
    }

    private static bool T5Finish()
    {
        const int Size = 128;

        // THE PIECE FILLS ITS PICTURE: every size gets the same piece fitted
        // to its own square edge to edge, inside the same margin.
        float Share(byte[] cw, int size)
        {
            var filled = 0;
            for (var i = 3; i < cw.Length; i += 4) if (cw[i] > 200) filled++;
            return (float)filled / (size * size);
        }

        const float Margin = 0.07f;
        var (colour, depth) = Box(40, 150, 440, 350);
        // All-zero settings turn off occlusion, shadow and shading, leaving only the fit, so the
        // bounds below measure the fit alone.
        var finished = ThumbnailFinish.Finish(colour, depth, Size, new FinishSettings(0, 0, 0), Margin);
        var minX = Size; var maxX = -1; var minY = Size; var maxY = -1; const int rowMid = Size / 2;
        for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
                if (finished[(y * Size + x) * 4 + 3] > 200)
                {
                    minX = Math.Min(minX, x); maxX = Math.Max(maxX, x);
                    minY = Math.Min(minY, y); maxY = Math.Max(maxY, y);
                }
        // At a 0.07 margin on 128 pixels, about 9 pixels are kept clear each side; a tolerance of
        // 2 pixels allows for rounding.
        var dealtOut = Margin * Size;
        if (minX < dealtOut - 2 || maxX > Size - 1 - dealtOut + 2)
            return Say($"the piece runs {minX}..{maxX} in a {Size} square with a {dealtOut:0} margin");
        // Vertical centring allows 4 pixels against 2 across, since the 400 by 200 box is fitted
        // by its width.
        if (Math.Abs((minX + maxX) / 2f - (Size - 1) / 2f) > 2 || Math.Abs((minY + maxY) / 2f - (Size - 1) / 2f) > 4)
            return Say("the piece is not centred in its square");
        if (maxX - minX < Size * 0.8f)
            return Say($"the piece is only {maxX - minX + 1} wide in a {Size} square: it is not fitted to it");

        // The corners are clear.
        if (finished[3] != 0 || finished[(Size - 1) * 4 + 3] != 0) return Say("the corner of the square is not clear");

        // THE TALL PIECE is fitted by the same rule: its height, not its
        // width, is what is dealt out to the margin.
        var (tall, tallDepth) = Box(230, 40, 282, 470);
        var fittedTall = ThumbnailFinish.Finish(tall, tallDepth, Size, new FinishSettings(0, 0, 0), Margin);
        var yMin = Size; var yMax = -1; var xMin = Size; var xMax = -1;
        for (var y = 0; y < Size; y++)
            for (var x = 0; x < Size; x++)
                if (fittedTall[(y * Size + x) * 4 + 3] > 200)
                {
                    yMin = Math.Min(yMin, y); yMax = Math.Max(yMax, y);
                    xMin = Math.Min(xMin, x); xMax = Math.Max(xMax, x);
                }
        if (yMax - yMin < Size * 0.8f || Math.Abs((xMin + xMax) / 2f - (Size - 1) / 2f) > 2)
            return Say($"a tall piece is {yMin}..{yMax} high and {xMin}..{xMax} across");

        // THE COLOUR BLEEDS OUT: the clear pixels beside the piece are
        // transparent but carry the colour, so a blurry downsample cannot
        // darken the silhouette edge.
        var midY = (minY + maxY) / 2;
        // Two pixels left of the piece on its middle row; minX - 2 < 0 is tested first so a piece
        // touching the edge fails rather than reading a wrong pixel.
        var beside = (midY * Size + (minX - 2)) * 4;
        if (minX - 2 < 0 || finished[beside + 3] != 0 || finished[beside] < 120)
            return Say($"the clear pixel beside the piece is ({finished[beside]},{finished[beside + 1]},{finished[beside + 2]}) alpha {finished[beside + 3]}: not bled");

        // The shadow falls BELOW the piece, and nothing is cast above it.
        var shaded = ThumbnailFinish.Finish(colour, depth, Size, new FinishSettings(0, 0.6f, 0), Margin);
        // Sampled a few pixels below the foot and in from the right end, where a shadow cast down
        // and right must land.
        var below = ((maxY + 3) * Size + (maxX - 6)) * 4;
        var above = ((minY - 6) * Size + (minX + 6)) * 4;
        if (maxY + 3 >= Size || shaded[below + 3] < 20) return Say("there is no shadow below the piece");
        if (shaded[above + 3] != 0) return Say("there is a shadow above the piece");
        if (shaded[below] > 20) return Say("the shadow is not dark");

        // THE PIECE IS SHADED top to bottom: brighter at its head than at
        // its foot.
        var graded = ThumbnailFinish.Finish(colour, depth, Size, new FinishSettings(0, 0, 0.3f), Margin);
        float Brightness(int y)
        {
            var sum = 0f; var count = 0;
            for (var x = minX + 10; x < maxX - 10; x++)
            {
                var i = (y * Size + x) * 4;
                sum += graded[i] + graded[i + 1] + graded[i + 2];
                count++;
            }
            return sum / count;
        }
        float Red(byte[] picture, int x) => picture[(rowMid * Size + x) * 4];
        // A 10% margin is required, so rounding noise cannot pass for shading.
        if (Brightness(minY + 8) <= Brightness(maxY - 8) * 1.1f) return Say("the head of the piece is not brighter than its foot");

        // OCCLUSION DARKENS A CREASE AND NOWHERE ELSE. A flat block of one
        // colour with a step in depth halfway across: the deeper half is
        // darkened beside the step and not well away from it, and the
        // nearer half is not darkened at all.
        var stepColour = new byte[N * N * 4];
        var stepDepth = new float[N * N];
        void BlockTo(int x0, int y0, int x1, int y1, float fy0, float fy1)
        {
            for (var y = y0; y < y1; y++)
                for (var x = x0; x < x1; x++)
                {
                    var i = (y * N + x) * 4;
                    stepColour[i] = 200; stepColour[i + 1] = 200; stepColour[i + 2] = 200; stepColour[i + 3] = 255;
                    // Depth is 12 on the left half and 6 on the right, a step at the block's
                    // middle that after the fit falls near stepAt.
                    stepDepth[y * N + x] = x < (x0 + x1) / 2 ? fy0 : fy1;
                }
        }
        BlockTo(100, 100, 400, 400, 12, 6);

        // Each tone below is measured against the flat finish.
        var unlit = ThumbnailFinish.Finish(stepColour, stepDepth, Size, new FinishSettings(0, 0, 0), Margin);

        var lit = ThumbnailFinish.Finish(stepColour, stepDepth, Size, new FinishSettings(0.8f, 0, 0), Margin);
        const int stepAt = Size / 2;
        // Each tone is a ratio of lit to unlit red at one column; Math.Max(1f, ...) keeps a clear
        // pixel from dividing by zero.
        var farTone = Red(lit, stepAt - 3) / Math.Max(1f, Red(unlit, stepAt - 3));
        var farLit = Red(lit, stepAt - 40) / Math.Max(1f, Red(unlit, stepAt - 40));
        var stepTone = Red(lit, stepAt + 20) / Math.Max(1f, Red(unlit, stepAt + 20));
        if (farTone > 0.85f) return Say($"the far side beside the step is at {farTone:P0} of its flat brightness: no occlusion");
        if (farLit < 0.97f) return Say($"the far side well away from the step is at {farLit:P0}: occlusion where there is no crease");
        if (stepTone < 0.97f) return Say($"the near side of the step is at {stepTone:P0}: the piece in front is shaded by the one behind it");

        // AN EMPTY DRAW IS EMPTY: a draw with nothing in it yields an empty
        // picture at every size asked for.
        var empty = ThumbnailFinish.FinishAll(new byte[N * N * 4], new float[N * N], new[] { 64, 128, 192 });
        // Each picture must be size * size * 4 bytes and every byte zero, including its colour, so
        // nothing is bled from an empty draw.
        for (var i = 0; i < 3; i++) if (empty[i].Length != new[] { 64, 128, 192 }[i] * new[] { 64, 128, 192 }[i] * 4 || empty[i].Any(v => v != 0)) return Say("an empty draw is not an empty picture");

        // No settings is the shipped finish, which is not the flat picture;
        // the Off setting is the flat picture; and the shipped finish has
        // the values the notes give.
        var tuned = ThumbnailFinish.Finish(stepColour, stepDepth, Size, default, Margin);
        var shipped = ThumbnailFinish.Finish(stepColour, stepDepth, Size, FinishSettings.Default, Margin);
        if (!tuned.AsSpan().SequenceEqual(shipped)) return Say("a finish asked for with no settings is not the shipped finish");
        if (tuned.AsSpan().SequenceEqual(unlit)) return Say("a finish asked for with no settings is the unfinished picture");
        if (!ThumbnailFinish.Finish(stepColour, stepDepth, Size, FinishSettings.Off, Margin).AsSpan().SequenceEqual(unlit))
            return Say("FinishSettings.Off is not the unfinished picture");
        if (new FinishSettings(0.70f, 0.42f, 0.14f) != FinishSettings.Default)
            return Say("the shipped finish is not the 0.70 / 0.42 / 0.14 the notes give");

        // ONE PIECE IS FINISHED INTO TWO PICTURES: the fit is per item, not
        // per size - the same piece at 64 and 192 is filled the same share.
        var forSmall = ThumbnailFinish.FinishAll(colour, depth, [64, 192], new FinishSettings(0, 0, 0), Margin);
        // The fit is decided once per item, so a 64 and a 192 picture of one piece fill within 2%
        // of the same share.
        return !(Math.Abs(Share(forSmall[0], 64) - Share(forSmall[1], 192)) > 0.02f) || Say($"the piece fills {Share(forSmall[0], 64):P0} of the 64 picture and {Share(forSmall[1], 192):P0} of the 192");
    }

    // ------------------------------------------------------------- T6 - plumbing

    /// <summary>
    /// The wiring is read from the source: Game builds, installs, pumps,
    /// prefetches and tells the service what it needs to know; the renderer
    /// puts back every piece of GL state it changes, in a finally after the
    /// draw, since it shares the context with the world and the interface;
    /// and it draws each kind of item through its own preview.
    /// </summary>
    private static bool T6Plumbing()
    {
        var source = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Game.cs")).Replace("\r\n", "\n");
        var renderer = File.ReadAllText(Path.Combine(SourceRoot(), "Rendering", "ItemThumbnailRenderer.cs")).Replace("\r\n", "\n");

        // These are literal text matches against Game's source, so renaming a field or
        // reformatting the line fails the check even when the behaviour is unchanged.
        if (!source.Contains("new Rendering.ItemThumbnailService(_thumbnailRenderer = new Rendering.ItemThumbnailRenderer(_gl, _shader, _scene) { Depth = _depthState })"))
            return Say("Game does not build the service on its scene renderer, with its depth state");
        if (!source.Contains("Rendering.ItemThumbnails.Current = _thumbnails;"))
            return Say("Game never hands the service to the interface");
        // Split on the pump call yields exactly two parts only when the call appears once in
        // Game's source; a second pump anywhere, or none, fails the check.
        if (source.Split("_thumbnails?.Pump();").Length != 2) return Say("Game does not pump the thumbnails exactly once a frame");
        // Matches the line ending _ui.End(), a blank line and the comment opening the pump block,
        // so the pump must follow the main interface pass directly.
        if (source.IndexOf("        _ui.End();\n\n        // THE THUMBNAILS the interface asked for", StringComparison.Ordinal) < 0)
            return Say("the pump is not right after the main interface pass");
        if (!source.Contains("_thumbnails.Prefetch(") || !source.Contains("_player.Inventory.Version != _thumbnailPrefetched"))
            return Say("Game does not prefetch what the player carries as the bag changes");
        if (!source.Contains("Rendering.ItemThumbnails.Current = null;")) return Say("Game leaves the service installed when it shuts down");
        if (!source.Contains("Rendering.ItemThumbnails.UiScale = uiScale;")) return Say("Game does not tell the thumbnails the UI scale as it begins the interface");
        if (!source.Contains("_thumbnails?.ForgetVehicle(design);")) return Say("a machine saved at the wright's bench is not forgotten by the thumbnails (it is edited in place; nothing else gives it away)");

        // THE RENDERER RESTORES EVERY SETTING IT CHANGES, and restores them
        // however its draw ends: after the draw, in a finally.
        foreach (var restore in new[]
        {
            "BindFramebuffer(FramebufferTarget.Framebuffer, (uint)previousFramebuffer)",
            "_gl.Viewport(viewport[0]",
            "_gl.ClearColor(clearColour[0]",
            "_gl.DepthFunc((DepthFunction)previousDepthFunc)",
            "_gl.DepthMask(previousDepthMask != 0)",
            "_gl.UseProgram((uint)previousProgram)",
            "_gl.BindVertexArray((uint)previousArray)",
            "Restore(EnableCap.Blend, wasBlend)",
            "Restore(EnableCap.DepthTest, wasDepth)",
            "Restore(EnableCap.CullFace, wasCull)",
            "Restore(EnableCap.ScissorTest, wasScissor)",
        })
            if (!renderer.Contains(restore)) return Say("the renderer does not put back: " + restore);
        // The draw's try is found by the indented block opening onto the depth reset, and the
        // first finally after it must precede the framebuffer restore; a restore written before
        // the try, or outside the finally, puts the index of that restore ahead of restoredIn and
        // fails.
        var drawnIn = renderer.IndexOf("        try\n        {\n            Depth?.Standard();", StringComparison.Ordinal);
        var restoredIn = renderer.IndexOf("        finally\n        {", StringComparison.Ordinal);
        if (drawnIn < 0 || restoredIn < drawnIn || renderer.IndexOf("BindFramebuffer(FramebufferTarget.Framebuffer, (uint)previousFramebuffer)", StringComparison.Ordinal) < restoredIn)
            return Say("the renderer's restores are not in a finally after the draw");

        // A PIECE IS DRAWN AT REST, so an effect is not caught mid-flight and
        // kept for the session.
        if (!renderer.Contains("using var still = WeaponRest.Wielded(0f);")) return Say("the renderer does not draw a piece at rest: an effect would be caught mid-flight and kept for the session");

        // A FURNISHING IS DRAWN AS ITSELF, from its own design in the asset
        // library, and a coin is not treated as a thing carrying its own
        // colours.
        var scene = File.ReadAllText(Path.Combine(SourceRoot(), "Rendering", "SceneRenderer.cs")).Replace("\r\n", "\n");
        if (!renderer.Contains("_scene.DrawPreviewFurnishing(")) return Say("the renderer never asks for a furnishing's own design: every piece of furniture would be a crate");
        var furnishingAt = scene.IndexOf("public bool DrawPreviewFurnishing(", StringComparison.Ordinal);
        // Looks only within 500 characters of the method's signature; code that moves the model
        // call further down fails the check.
        if (furnishingAt < 0 || !scene.Substring(furnishingAt, 500).Contains("FurnitureModel(item)"))
            return Say("DrawPreviewFurnishing does not draw the design from the asset library");
        if (!scene.Contains("Items.Farm.OfSeed(item) is null && !Items.Coins.Is(item.Id)"))
            return Say("a coin is treated as a thing that carries its own colours, so its palette is whatever the draw before it left");
        if (!renderer.Contains("Depth?.Standard();")) return Say("the renderer does not put the standard depth state in force before it draws");
        foreach (var draw in new[] { "DrawPreviewVehicle(", "DrawPreviewArmour(", "DrawPreviewItem(", "DrawPreviewFurnishing(" })
            if (!renderer.Contains(draw)) return Say("the renderer does not draw through " + draw);

        return true;
    }

    // ------------------------------------------------------- fixtures and doubles

    /// <summary>
    /// A painter that answers at once: a picture that is recognisably the
    /// item asked for (a block of a colour taken from its id, covering the
    /// middle half of the frame each way) with a solid depth. A name in
    /// <see cref="FailDraw"/> is one whose model cannot be drawn, and in
    /// <see cref="FailFinish"/> one whose picture cannot be finished.
    /// </summary>
    private sealed class FakePainter : IThumbnailPainter
    {
        /// <summary>How many times a draw was asked for.</summary>
        public int Draws;

        // Which item each colour a drawing was handed belongs to, so the
        // failure to finish is the named item's and not a coincidence of
        // whose picture got there first.
        private readonly System.Runtime.CompilerServices.ConditionalWeakTable<byte[], string> _owners = new();

        public (byte[] Colour, float[] Depth) Draw(ItemDefinition item)
        {
            // Interlocked, since finishes run on workers and the count must not lose an increment.
            Interlocked.Increment(ref Draws);
            if (FailDraw.Contains(item.Id)) throw new InvalidOperationException("no model");

            var size = N;
            var colour = new byte[size * size * 4];
            var depth = new float[size * size];
            // The tint is a sum of the id's characters mod 160, plus 60, so it lands in 60..219
            // and differs from id to id.
            var tint = (byte)(60 + item.Id.Sum(c => (int)c) % 160);
            for (var y = size / 4; y < size * 3 / 4; y++)
                for (var x = size / 4; x < size * 3 / 4; x++)
                {
                    var i = (y * size + x) * 4;
                    colour[i] = tint; colour[i + 1] = (byte)(tint / 2); colour[i + 2] = 200; colour[i + 3] = 255;
                    depth[y * size + x] = 8;
                }
            // Keyed weakly by the array itself, so FinishAll can tell whose drawing it was handed
            // however the finishes interleave, without keeping arrays alive.
            _owners.Add(colour, item.Id);

            return (colour, depth);
        }

        public byte[][] FinishAll(byte[] colour, float[] depth, int[] sizes, float margin = 0.07f)
        {
            if (_owners.TryGetValue(colour, out var id) && FailFinish.Contains(id))
                throw new InvalidOperationException("no finish");
            // The Off finish keeps the fake pictures flat, so checks on opacity are not moved by
            // shading.
            return ThumbnailFinish.FinishAll(colour, depth, sizes, FinishSettings.Off, margin);
        }

        /// <summary>Names whose model cannot be drawn.</summary>
        public HashSet<string> FailDraw = new();

        /// <summary>Names whose picture cannot be finished.</summary>
        public HashSet<string> FailFinish = new();
    }
}
