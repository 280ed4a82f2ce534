/*
 * Runs a series of self-checks on the flax-to-linen chain: mill timing and capacity, the stretcher
 * benches, the flax plant art, the story farm's layout, the windmill designs and rotors, Wren's
 * lines and the linen jacket. Run adds up the results of Check, which runs each lambda, prints
 * pass or FAIL with the check's name and gives 1 for a failure, so the sum is the number of failed
 * checks. A failing lambda prints its reason through Say, which returns false, so `condition ||
 * Say(reason)` works as an assertion. Some checks build real mills, databases and world chunks.
 * Others read source files found through SourceRoot and use Pins to require exact lines of code in
 * them.
 */
namespace Belnozo.Core;

public static class FlaxMillSelfTest
{
    private const int PoiKeeperYield = 3;

    /// <summary>
    /// Every Check runs, even after an earlier one fails, because the whole sum is evaluated. The
    /// leading 0 lets each Check begin with a plus sign, and any result above zero means that many
    /// checks failed.
    /// </summary>
    public static int Run()
    {
        return 0
            + Check(
                "a mill works five flax at a time - 15 s a batch on the great windmill, 22.5 s on the small one - with ninety-nine waiting and the linen on its tray",
                () =>
                {
                    // Both paces are exact binary floats, so the exact comparison is reliable:
                    // five flax take 15 s on the great windmill and 22.5 s on the small one.
                    if (Items.Benches.MillSeconds(Items.BenchKind.Mill) != 15f
                        || Items.Benches.MillSeconds(Items.BenchKind.SmallMill) != 22.5f)
                        return Say("    the two paces are not 15 s and 22.5 s for five");
                    // Only the pace is set, so the mill starts empty. Put returns how many flax it
                    // accepted.
                    var mill = new Items.Mill { BatchSeconds = 15f };

                    // Put flax in: only what fits - ninety-nine, here - comes back out.
                    if (mill.Put(120) != 99) return Say("    the mill took more than ninety-nine");
                    // Of the 99 accepted, 5 go straight onto the stretcher and start the clock and
                    // 94 wait, so 5 + 94 = 99. Turning is true while a batch is on.
                    if (mill.Working != 5 || mill.Waiting != 94 || !mill.Turning)
                        return Say($"    after putting in: working {mill.Working}, waiting {mill.Waiting}");

                    // One step's worth of time is not the whole pace: linen is for after 15 s.
                    mill.Tick(14.9f);
                    // 14.9 s is short of the 15 s pace, so nothing has finished. Tick must carry
                    // its time over to the next call rather than judge each call alone.
                    if (mill.Tray != 0) return Say("    a batch came off early");
                    // 14.9 + 0.2 = 15.1 s crosses the pace, so five go to the tray, the next five
                    // come off the waiting pile, and 94 - 5 = 89 are left waiting.
                    mill.Tick(0.2f);
                    // Working stays at 5 because the next batch is drawn in the same tick that
                    // finishes the last one.
                    if (mill.Tray != 5 || mill.Working != 5 || mill.Waiting != 89)
                        return Say($"    after a batch: tray {mill.Tray}, working {mill.Working}, waiting {mill.Waiting}");

                    // A long tick finishes several batches, and never another off the bare stretcher.
                    mill.Tick(270f);
                    // A tray of 95 is nineteen batches of five. The remaining 4 of the 99 sit on
                    // the stretcher as a short batch, because there is no fifth flax to fill it.
                    if (mill.Tray != 95 || mill.Working != 4)
                        return Say($"    a long tick worked {mill.Tray} and left {mill.Working} on the stretcher");
                    // 100 s is far more than one pace, so the short batch of four finishes and the
                    // tray holds all 99. With nothing left to work, Turning must turn false.
                    mill.Tick(100f);
                    if (mill.Tray != 99 || mill.Working != 0 || mill.Waiting != 0 || mill.Turning)
                        return Say("    the last batch of four did not come off, or the sails still turn");

                    // The small mill is the same pit at its own, slower turn: 22.5 s per five.
                    var small = new Items.Mill { BatchSeconds = 22.5f };
                    // The small mill is loaded with exactly one batch, so nothing waits behind it.
                    small.Put(5);
                    // As with the great mill, the test times it 0.1 s either side of its pace:
                    // 22.4 s is too early.
                    small.Tick(22.4f);
                    if (small.Tray != 0) return Say("    the small mill finished before 22.5 s");
                    // 22.4 + 0.2 = 22.6 s passes 22.5, so the five come off.
                    small.Tick(0.2f);
                    // If the tray holds 5 the `||` stops there; otherwise Say prints the reason
                    // and the result is false.
                    return small.Tray == 5 || Say("    the small mill did not finish its five in 22.5 s");
                })
            + Check(
                "a mill hands waiting flax back but never the batch on the stretcher, holds a finished batch while its tray is full, and comes back from a save clamped",
                () =>
                {
                    // The pace is left at its default, which is enough for Put and TakeBack.
                    var mill = new Items.Mill();
                    // 12 flax: 5 go onto the stretcher and 7 wait.
                    mill.Put(12);

                    // Five are spoken for on the stretcher; only what had not gone on is refunded.
                    if (mill.TakeBack(99) != 7 || mill.Working != 5 || mill.Waiting != 0)
                        return Say("    taking back took the stretcher's batch, or not all that waited");

                    // A full tray holds the batch on: flax left, and nothing is lost.
                    var small = new Items.Mill();
                    // Load the maximum and run far longer than any pace, so all 99 end up on the
                    // tray and the tray is full.
                    small.Put(99);
                    small.Tick(10000f);
                    // These five go straight onto the empty stretcher, which shows that the tray's
                    // limit does not stop flax from going in.
                    small.Put(5);
                    // Sixty seconds is well past any pace, but the batch cannot come off onto a
                    // tray of 99. It stays on the stretcher, Working stays 5 and the sails stop.
                    small.Tick(60f);
                    // A tray still at 99 shows that the finished batch was neither added nor
                    // thrown away.
                    if (small.Tray != 99 || small.Working != 5 || small.Turning)
                        return Say($"    a full tray: tray {small.Tray}, working {small.Working}, turning {small.Turning}");

                    // Making room draws the batch that was held.
                    small.TakeLinen(10);
                    // After TakeLinen(10) the tray holds 89. A tiny tick is enough to release the
                    // held batch because its time was already spent, so 89 + 5 = 94 and the
                    // stretcher is empty.
                    small.Tick(0.01f);
                    if (small.Tray != 94 || small.Working != 0)
                        return Say("    the held batch did not come off once the tray had room");

                    // A save dragged about by hand comes back within what the mill holds.
                    var restored = new Items.Mill();
                    // Every field is out of range: Restore caps Waiting at 99 and Working at 5,
                    // raises a negative Tray to 0, and limits the time left to one pace, while
                    // keeping the saved pace of 22.5 s.
                    restored.Restore(new Items.Mill.Saved { Waiting = 500, Working = 9, Remaining = 999f, Tray = -3, BatchSeconds = 22.5f });
                    // Both conditions are joined by `&&`, so Say is reached if any one of them
                    // fails.
                    return restored.Waiting == 99 && restored.Working == 5 && restored.Tray == 0
                           && restored.Remaining <= 22.5f && restored.BatchSeconds == 22.5f
                           || Say($"    a hand-edited save came back as waiting {restored.Waiting}, working {restored.Working}, tray {restored.Tray}, {restored.Remaining} s left");
                })
            + Check(
                "the flax stretchers are the mills' benches - the great windmill's and the small one's - standing on the floor, no taller than 24 cells, opening the mill",
                () =>
                {
                    // Each bench kind is paired with its asset name so the mapping can be checked
                    // in both directions. After the loop, the small stretcher also gets a tighter
                    // height test: Max(Y) / 4 + 1 <= 5 holds only for a top Y of 19 or less, since
                    // 19 / 4 + 1 = 5 but 20 / 4 + 1 = 6.
                    var stretchers = new[]
                    {
                        (Items.BenchKind.Mill, "flax_stretcher"),
                        (Items.BenchKind.SmallMill, "flax_stretcher_small")
                    };
                    // Every check inside the loop returns on its first failure, so a broken
                    // great-windmill bench hides any faults in the small one.
                    foreach (var (kind, asset) in stretchers)
                    {
                        // The bench's own asset is the bench, and the asset names the bench back.
                        if (Items.Benches.AssetOf(kind) != asset || Items.Benches.KindOf(asset) != kind || !Items.Benches.IsMill(kind))
                            return Say($"    {asset} is not the {kind} bench");
                        // The prompt text must match exactly, in upper case.
                        if (Items.Benches.Verb(kind) != "MILL FLAX INTO LINEN")
                            return Say($"    the {kind} prompt says {Items.Benches.Verb(kind)}");
                        // A training gate on either mill would fail here, because the mill must
                        // open without any training.
                        if (Items.Trainings.Gated(kind)) return Say($"    the {kind} is gated behind training");
                        // The stretcher's cells are built from its kind and asset, as the game
                        // would draw it.
                        var blueprint = Items.Benches.Build(kind, asset);
                        int lowest = blueprint.Cells.Min(c => c.Y);
                        int highest = blueprint.Cells.Max(c => c.Y);
                        // A lowest Y of 0 means the bench stands on the floor, and a highest Y of
                        // 23 or less keeps it within 24 cells.
                        if (lowest != 0 || highest > 23)
                            return Say($"    {asset} stands {lowest}..{highest}");
                        // Flax lies on it and linen comes off it: both are drawn.
                        if (!blueprint.Cells.Any(c => c.Block == World.BlockType.Flax)
                            || !blueprint.Cells.Any(c => c.Block == World.BlockType.LinenCream))
                            return Say($"    " + asset + " does not show flax going in and linen coming out");
                        // One record a cell.
                        if (blueprint.Cells.GroupBy(c => (c.X, c.Y, c.Z)).Any(g => g.Count() > 1))
                            return Say($"    " + asset + " draws a cell twice");
                    }
                    // The small stretcher is the small bench, not the great one clipped short.
                    return Items.Benches.Build(Items.BenchKind.SmallMill, "flax_stretcher_small")
                               .Cells.Max(c => c.Y) / 4 + 1 <= 5
                           || Say("    the small stretcher is too tall for the small mill");
                })
            + Check(
                "flax is a crop, not an ore: pulled a stalk at a time, ten minutes to grow back, never in a mine - and its plant is slender stems under pale blue five-petalled flowers",
                () =>
                {
                    // Harvesting a flax node pays the flax forge material.
                    if (World.ResourceSpots.Material(World.ResourceKind.Flax) != Items.ForgeMaterial.Flax)
                        return Say("    flax does not pay flax");
                    // The second argument is the yield being asked for. A flax plant still pays 1
                    // when asked for 3, while copper pays the full 3, so the one-stalk rule
                    // applies to flax only.
                    if (World.ResourceSpots.Yield(World.ResourceKind.Flax, 3) != 1
                        || World.ResourceSpots.Yield(World.ResourceKind.Copper, 3) != 3)
                        return Say("    a plant does not pay one stalk, or a rock no longer pays its three");
                    // 600 s is ten minutes.
                    if (World.ResourceSpots.DefaultRespawnSeconds(World.ResourceKind.Flax) != 600f)
                        return Say("    flax does not take ten minutes to grow back");
                    // Flax is refused both by the rule and by the Minable list, so the two cannot
                    // disagree.
                    if (World.ResourceSpots.CanBeMined(World.ResourceKind.Flax)
                        || World.ResourceSpots.Minable.Contains(World.ResourceKind.Flax))
                        return Say("    a mine can hold flax");
                    // Iron and wood act as controls that the mining rule itself has not been
                    // inverted.
                    if (!World.ResourceSpots.CanBeMined(World.ResourceKind.Iron)
                        || World.ResourceSpots.CanBeMined(World.ResourceKind.Wood))
                        return Say("    the mines' own rule changed");

                    // The plant is slender stems under flower petals: ferns and reeds, and
                    // goldenrod round each flower's eye.
                    if (World.ResourceSpots.PitAsset(World.ResourceKind.Flax) != "flax_plant"
                        || World.ResourceSpots.KindOf("flax_plant_cluster") != World.ResourceKind.Flax)
                        return Say("    the flax plants are not the flax node's art");
                    // These ids tie the mill's materials to the inventory's material items.
                    if (Items.ItemDefinition.MaterialId(Items.ForgeMaterial.Flax) != "material_flax"
                        || Items.ItemDefinition.MaterialId(Items.ForgeMaterial.LinenCream) != "material_linencream")
                        return Say("    the mill's flax or linen is not the bag's");
                    // Every pit shape defined by the enum is built and checked, so adding a shape
                    // brings it under these rules automatically.
                    foreach (Items.PitShape shape in Enum.GetValues<Items.PitShape>())
                    {
                        // The asset comes from the flax pit art for that shape.
                        var plant = Items.OrePits.Build(World.ResourceKind.Flax, shape, World.ResourceSpots.PitAsset(World.ResourceKind.Flax, shape));
                        // FlaxBloom cells are the petals and FlowerGold cells are the flower eyes.
                        int petals = plant.Cells.Count(c => c.Block == World.BlockType.FlaxBloom);
                        // With 3 eyes the plant needs at least 12 petals, and a plant with no eyes
                        // fails outright.
                        int eyes = plant.Cells.Count(c => c.Block == World.BlockType.FlowerGold);
                        // Each eye has at least four petals round it, and ferns and reeds stand
                        // under the flowers.
                        if (eyes == 0 || petals < eyes * 4
                            || !plant.Cells.Any(c => c.Block == World.BlockType.Fern)
                            || !plant.Cells.Any(c => c.Block == World.BlockType.Reed))
                            return Say($"    the {shape} is not slender stems under pale blue flowers ({petals} petals, {eyes} eyes)");
                        // Neither violet flowers nor Flax blocks may appear in the plant's art.
                        if (plant.Cells.Any(c => c.Block is World.BlockType.FlowerViolet or World.BlockType.Flax))
                            return Say($"    the {shape} still wears the old violet-and-straw art");
                        // Height counts cells from Y 0, so a top Y of 6 gives a height of 7, the
                        // lowest allowed.
                        int height = plant.Cells.Max(c => c.Y) + 1;
                        // Heights from 7 to 14 inclusive pass.
                        if (height < 7 || height > 14) return Say($"    the {shape} stands {height} cells");
                        // Pulled, what stands is a stub over the bare floor.
                        if (plant.SpentCells is not { } spent || spent.Max(c => c.Y) > 1)
                            return Say($"    the pulled {shape} still stands");
                    }
                    // This is reached only if every shape passed.
                    return true;
                })
            + Check(
                "a worked node is drawn worked out, a flax plant standing in water is never planted, and a wet one never refuses a place its site",
                () =>
                {
                    // These checks read source text, so they fail if the tree cannot be found or a
                    // file is moved.
                    var root = SourceRoot();
                    var scene = File.ReadAllText(Path.Combine(root, "Rendering", "SceneRenderer.cs"));
                    var feature = File.ReadAllText(Path.Combine(root, "World", "Features", "PoiFeature.cs"));
                    var keeper = File.ReadAllText(Path.Combine(root, "Entities", "PoiKeeper.cs"));
                    // Each phrase must appear word for word. Reformatting a pinned line fails the
                    // check even if its behaviour does not change.
                    return Pins(
                        (scene, "placed = open && (print.OpenCells ?? print.SpentCells) is { } second ? second : print.Cells;",
                         "a worked node still draws whole"),
                        (feature, "if (spot.Kind != ResourceKind.Flax && Wet(terrain, x + spot.X, z + spot.Z, PieceClearance)) return true;",
                         "wet flax refuses a site"),
                        (feature, "if (!Grows(spot)) continue;",
                         "wet flax is stood"),
                        (keeper, "!feature.Grows(spot)) continue;",
                         "wet flax can be pulled"));
                })
            + Check(
                "the story farm grows at least thirty flax inside its cliffs and twenty more in the meadows round them - a front patch sown as its flax field, the rest scattered - inside the reach it always had, the woodpile still its first node",
                () =>
                {
                    // The database is loaded from the shipped points-of-interest data.
                    var poi = new Items.PoiDatabase(Paths.Pois);
                    poi.Load();
                    var farm = poi.Find("story_farmstead");
                    // Without the farm none of the later counts can run.
                    if (farm is null) return Say("    no story farm");

                    // The woodpile is the farm's first node.
                    var first = farm.Resources.FirstOrDefault();
                    // The property pattern needs both the Wood kind and the firewood_stack asset.
                    // FirstOrDefault returns null on an empty list, which also fails the pattern.
                    if (first is not { Kind: World.ResourceKind.Wood, Asset: "firewood_stack" })
                        return Say("    the woodpile is no longer the farm's first node");

                    // ToList fixes the flax set once, because it is counted several times below.
                    var flax = farm.Resources.Where(r => r.Kind == World.ResourceKind.Flax).ToList();
                    // Only the x and z of each cliff matter for the walled test, so the set holds
                    // those pairs.
                    var cliffs = farm.Cliffs.Select(c => (c.X, c.Z)).ToHashSet();
                    // A point is inside only if cliff cells lie on its own row on both sides in x
                    // and on its own column on both sides in z. For example, flax at (5, 5) needs
                    // cliffs at some (x > 5, 5), (x < 5, 5), (5, z > 5) and (5, z < 5).
                    bool Walled(int x, int z) =>
                        cliffs.Any(c => c.Z == z && c.X > x) && cliffs.Any(c => c.Z == z && c.X < x)
                        && cliffs.Any(c => c.X == x && c.Z > z) && cliffs.Any(c => c.X == x && c.Z < z);

                    int inside = flax.Count(r => Walled(r.X, r.Z));
                    // Every flax that fails the walled test counts as meadow flax.
                    int beyond = flax.Count - inside;
                    if (inside < 30 || beyond < 20) return Say($"    {inside} inside the cliffs and {beyond} outside");

                    // Twenty are sown into the flax field, clear of its edges.
                    var flaxField = farm.Buildings.FirstOrDefault(b => b.Structure == "farm_patch_flax");
                    // Both the building record and its structure definition must exist. The
                    // pattern binds fieldDef for the size lookups.
                    if (flaxField is null || World.Features.StructureLibrary.Find(flaxField.Structure) is not { } fieldDef)
                        return Say("    no flax field among the farm's patches");
                    // An odd rotation swaps width and depth. For example, SizeX 10 and SizeZ 6 at
                    // rotation 1 give pw 6 and pd 10.
                    int pw = flaxField.Rotation % 2 == 0 ? fieldDef.SizeX : fieldDef.SizeZ;
                    int pd = flaxField.Rotation % 2 == 0 ? fieldDef.SizeZ : fieldDef.SizeX;
                    // X and Z are treated as the field's centre. With X 50 and pw 10, the left
                    // edge px is 45.
                    int px = flaxField.X - pw / 2;
                    int pz = flaxField.Z - pd / 2;
                    // The strict bounds leave out both edge rows. With px 45 and pw 10, x must lie
                    // from 46 to 53.
                    int onField = flax.Count(r => r.X > px && r.X < px + pw - 1 && r.Z > pz && r.Z < pz + pd - 1);
                    // At least twenty flax must be planted strictly inside the field.
                    if (onField < 20) return Say($"    only {onField} flax sown in the flax field");

                    // Nothing need stand in a line marching off the meadow: the flax off the field
                    // is sown at random, a few to a spot at most.
                    var scattered = flax.Where(r => !(r.X > px && r.X < px + pw - 1 && r.Z > pz && r.Z < pz + pd - 1)).ToList();
                    // Max throws on an empty sequence, so having no scattered flax would end in an
                    // exception, which Check reports as a failure.
                    int sharedX = scattered.GroupBy(r => r.X).Max(g => g.Count());
                    int sharedZ = scattered.GroupBy(r => r.Z).Max(g => g.Count());
                    // More than four flax on one x, or on one z, counts as a line.
                    if (sharedX > 4 || sharedZ > 4)
                        return Say($"    the flax off the field stands in lines ({sharedX} on one x, {sharedZ} on one z)");

                    // The flax stands inside the reach the farm always had: its site search does not
                    // change.
                    int reach = farm.Reach();
                    // Reach is measured with and without the flax to compare them.
                    var grown = farm.Resources;
                    // The flax is removed for a moment only; the original list goes back next, so
                    // the loaded farm is left as it was.
                    farm.Resources = [.. grown.Where(r => r.Kind != World.ResourceKind.Flax)];
                    int without = farm.Reach();
                    farm.Resources = grown;
                    // If the reach is the same both ways, the flax lies within the ground the farm
                    // already covered.
                    return reach == without || Say($"    the flax pushes the farm's reach from {without} to {reach} - its site search would change");
                })
            + Check(
                "the game sows the wild flax round the player as they walk, draws it with the land's props, offers and pulls it on E after a place's pits - and a stalk pulled wild counts for Wren's forty",
                () =>
                {
                    // The wild flax is sown in the game, not in any village's data.
                    var game = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Game.cs"));
                    // Both files are read from the same source root as the other pinned checks.
                    var wild = File.ReadAllText(Path.Combine(SourceRoot(), "Entities", "WildFlax.cs"));
                    // Each pin ties one step of the wild flax to the line of code that performs
                    // it, from creating it with the shared resource ledger to counting its pulls
                    // through Harvested.
                    return Pins(
                        (game, "_wildFlax = new WildFlax(_world) { Resources = _resources };",
                         "the wild flax is not the game's, or works no ledger"),
                        (game, "if (_dungeons.Inside is null && !StoryHushesTheLand) _wildFlax.Update(_player.Position, dt);",
                         "the wild flax is not sown as the player walks"),
                        (game, "_visiblePropsBuffer.AddRange(_wildFlax.VisibleProps(_player.Position));",
                         "the wild flax is not drawn"),
                        (game, "?? _wildFlax?.Prompt(_player),",
                         "the wild flax offers no GATHER FLAX"),
                        (game, "else if (Online ? OnlineFlaxPress() : _wildFlax.Interact(_player)) { }",
                         "E does not pull wild flax (at home) or name it to the server (online)"),
                        (game, "_resources.Harvested += FlaxPulled;",
                         "a pull does not count for the errand"),
                        (wild, "Resources.WorkPit(player, ResourceKind.Flax, at, wait, PlantYield)",
                         "a wild pull is not the ledger's (so not Harvested)"));
                })
            + Check(
                "both windmills are buildings a town can place, each furnished with its own stretcher where it fits, by the design the world draws it from",
                () =>
                {
                    // The building designs are loaded from the shipped data folder.
                    var buildings = new Items.BuildingDatabase(Paths.Buildings);
                    buildings.Load();

                    // Each windmill structure is drawn from its own design, and that design is the
                    // first in the library to name it as its source.
                    var cases = new[] { ("farm_windmill_great", "mill-great", Items.BenchKind.Mill), ("farm_windmill", "mill-small", Items.BenchKind.SmallMill) };
                    // Each case pairs a structure, the design expected to furnish it, and the
                    // bench whose stretcher the design must hold.
                    foreach (var (structure, design, bench) in cases)
                    {
                        // The structure must be in the library that placement draws from.
                        if (World.Features.StructureLibrary.Find(structure) is null || structure == "well")
                            return Say("    " + structure + " is not in the library the settlement forge places from");
                        var blueprint = buildings.Find(design);
                        // The design must exist and name the structure as its Source, compared
                        // exactly.
                        if (blueprint is null || blueprint.Source != structure) return Say("    no design " + design + " for " + structure);
                        // The Find above proved an exact match exists, so this case-insensitive
                        // First always finds a design. It must be the expected one, or another
                        // design would be chosen first.
                        if (buildings.All.First(d => string.Equals(d.Source, structure, StringComparison.OrdinalIgnoreCase)).Id != design)
                            return Say("    " + structure + " is drawn from another design before " + design);
                        // SingleOrDefault throws if the design holds two stretchers of that asset,
                        // and Check reports the exception as a failure.
                        var stock = blueprint.Furniture.SingleOrDefault(f => f.AssetId == Items.Benches.AssetOf(bench));
                        // A design without the stretcher fails here, before any placement is
                        // tried.
                        if (stock is null) return Say("    " + design + " has no " + Items.Benches.AssetOf(bench));

                        // The stretcher fits where the design puts it, with the rest of the
                        // furniture cleared away.
                        var house = Items.FreeBuilding.Open(blueprint);
                        // ToList copies the furniture first, so removing pieces does not change
                        // the collection being looped over.
                        foreach (var kept in house.Furniture.ToList()) house.RemoveFurniture(kept);
                        // The stretcher is placed back exactly where the design has it; the reason
                        // text is passed into the failure message.
                        if (!house.CanPlaceFurniture(stock.AssetId, stock.X, stock.Z, stock.Rotation, stock.Upper, out var reason))
                            return Say("    " + design + "'s stretcher does not fit where it stands: " + reason);
                    }
                    // Reached only when both windmills passed every step.
                    return true;
                })
            + Check(
                "a small windmill stood in the world has its stretcher, though a bare older design of it is in the library too",
                () =>
                {
                    // A GUID-named temporary folder keeps separate runs from sharing files.
                    var folder = Path.Combine(Path.GetTempPath(), "belnozo_smallmill_" + Guid.NewGuid());
                    Directory.CreateDirectory(folder);
                    try
                    {
                        // The stock design is copied, and a bare design of the same structure is
                        // saved beside it.
                        File.Copy(Path.Combine(Paths.Buildings, "mill-small.json"), Path.Combine(folder, "mill-small.json"));
                        // The database reads only the temporary folder, so the shipped data is
                        // never changed.
                        var buildings = new Items.BuildingDatabase(folder);
                        buildings.Load();
                        // The copied design's Source gives the structure id to reuse, so the bare
                        // design names the same structure.
                        var source = buildings.Find("mill-small")!.Source;
                        // The bare design has no furniture and a different Id from the stock
                        // design.
                        buildings.Save(new Items.BuildingBlueprint { Id = "village-farm-windmill", Name = "Farm Windmill", Source = source });

                        // A fixed seed makes the world the same on every run; the first argument
                        // is passed as null.
                        var world = new World.VoxelWorld(null!, 20261002);
                        // The small windmill's structure is stamped at x 4000, z 4000 in the
                        // Plains style.
                        var stamp = new World.Features.StructureFeature(
                            new World.Features.AuthoredPrefab(World.Features.StructureLibrary.Find("farm_windmill")!, World.Features.BuildStyle.ForBiome(World.Biome.Plains)),
                            world.Generator, 4000, 4000, 80, 1, 1);
                        // Overlaying the stamp makes the building part of the world that furniture
                        // lookups search.
                        world.Generator.Features.Overlay([stamp]);

                        // Counts the furnishings found near the stamp whose asset is the small
                        // stretcher.
                        int seen = new Entities.BuildingFurniture(world, buildings)
                            .Near(new System.Numerics.Vector3(4000f, 0f, 4000f))
                            .Count(p => p.Item1 == Items.Benches.AssetOf(Items.BenchKind.SmallMill));
                        // Exactly one means the stock design furnished it, with no copy added or
                        // dropped because of the bare design.
                        return seen == 1 || Say($"    the small windmill stands {seen} stretcher(s), not 1");
                    }
                    finally
                    {
                        // A failure to delete is swallowed so it cannot hide the check's own
                        // result.
                        try { Directory.Delete(folder, recursive: true); } catch { }
                    }
                })
            + Check(
                "a windmill's sails turn:each names its rotor about its hub, and the world's stamp leaves the sails out for the renderer to turn",
                () =>
                {
                    // The flag tells whether the rotor turns about the X axis: the great
                    // windmill's does not and the small one's does.
                    var turning = new[] { ("farm_windmill_great", false), ("farm_windmill", true) };
                    foreach (var (structure, aboutX) in turning)
                    {
                        // A structure that is missing, or that has no rotor, fails with the same
                        // message.
                        var definition = World.Features.StructureLibrary.Find(structure);
                        if (definition?.Rotor is not { } rotor) return Say("    " + structure + " names no rotor");

                        // Its axis, and on its own vane: a rotor that leaves the vane drags cells of
                        // its own about with it, and one that misses it leaves the sails on the wall.
                        if (rotor.AboutX != aboutX) return Say("    " + structure + " turns about the wrong axis");
                        // X1, Y1 and Z1 are inclusive upper bounds, so each must be below the
                        // matching size. Of the lower bounds, only X0 is tested.
                        if (rotor.X0 < 0 || rotor.X1 >= definition.SizeX || rotor.Y1 >= definition.SizeY || rotor.Z1 >= definition.SizeZ)
                            return Say("    " + structure + "'s rotor runs outside it");
                        // The hub may sit one past each upper bound (X1 + 1), at the far face of
                        // the rotor's last cell.
                        if (rotor.HubX < rotor.X0 || rotor.HubX > rotor.X1 + 1 || rotor.HubY < rotor.Y0 || rotor.HubY > rotor.Y1 + 1
                            || rotor.HubZ < rotor.Z0 || rotor.HubZ > rotor.Z1 + 1) return Say("    " + structure + "'s hub is outside its rotor");
                        // Counts the structure's cells that fall inside the rotor box.
                        int sail = World.Features.StructureCells.Of(definition).Blocks.Keys.Count(c => rotor.Contains(c.Item1, c.Item2, c.Item3));
                        // Fewer than 40 cells in the box fails, because then the box is not
                        // holding the sails.
                        if (sail < 40) return Say($"    {structure}'s rotor holds only {sail} blocks - not its sails");
                    }

                    // The world is left with the rotor out of it, so one plain draw shows a still vane.
                    var definition2 = World.Features.StructureLibrary.Find("farm_windmill")!;
                    // The small windmill is built again in Plains style, this time straight into
                    // one chunk.
                    var prefab = new World.Features.AuthoredPrefab(definition2, World.Features.BuildStyle.ForBiome(World.Biome.Plains));
                    // The chunk at the origin receives the whole stamp.
                    var chunk = new World.Chunk(new World.ChunkPos(0, 0, 0));
                    // The 2 here matches the y + 2 used when reading the chunk back below, and the
                    // writer gets a fixed random seed.
                    prefab.Build(new World.Features.StructureWriter(chunk, prefab, 0, 2, 0, 0, new World.Features.StructureRandom(1)));
                    // Only rotor cells whose shifted y is still under 32 can be read from this
                    // chunk. A nonzero block byte there means a sail cell was written.
                    foreach (var ((x, y, z), _) in World.Features.StructureCells.Of(definition2).Blocks)
                        if (definition2.Rotor!.Contains(x, y, z) && y + 2 < 32 && (byte)chunk.Get(x, y + 2, z) != 0)
                            return Say($"    a sail cell was stamped at {x}, {y}, {z}");

                    // The sails stand on a shaft that does not turn: that part of the structure is
                    // still there.
                    return (byte)chunk.Get(3, 29, 9) != 0 || Say("    the windshaft behind the sails was left out too");
                })
            + Check(
                "Wren doubts the far lands first, then the captain will need a jacket - for forty flax and the windmill; the linen brings the town and the big bed; the jacket comes in the wagon",
                () =>
                {
                    // Her lines, each held against what it is meant to say.
                    string farLands = string.Join(" ", Intro.Journey.FarLandsLines.Select(l => l.Text));
                    // Each group's lines are joined with spaces, so a phrase may span more than
                    // one line.
                    string cosh = string.Join(" ", Intro.Journey.LinenLines.Select(l => l.Text));
                    string jacket = string.Join(" ", Intro.Journey.JacketLines.Select(l => l.Text));
                    // Indexing [0] and [1] also requires the opening to have at least two lines;
                    // with fewer, the exception counts as a failure.
                    if (!Intro.Journey.FarLandsLines[0].Text.Contains("NEVER MET ANYONE")
                        || !Intro.Journey.FarLandsLines[1].Text.Contains("NEED A JACKET"))
                        return Say("    her first line is not her doubt, or her second not the jacket");
                    if (!farLands.Contains("FLAX") || !farLands.Contains("FORTY") || !farLands.Contains("WINDMILL"))
                        return Say("    her opening does not ask forty flax for the windmill");
                    // The doubt must appear only in the opening, never again in the linen lines.
                    if (!cosh.Contains("TOWN TOMORROW") || !cosh.Contains("BIG BED") || cosh.Contains("NEVER MET ANYONE"))
                        return Say("    the linen does not bring the town and the big bed, or says her doubt twice");
                    // The jacket group needs at least two lines, one of which names the jacket.
                    if (!jacket.Contains("JACKET") || Intro.Journey.JacketLines.Length < 2)
                        return Say("    no jacket handed over in the wagon");

                    // Every word must be upper case, and every character one the font draws
                    // rather than its blank.
                    int blank = Rendering.BitmapFont.IndexOf(' ');
                    // A string passes only if it is already upper case and each of its non-space
                    // characters has a glyph index different from the space's. For example, "FLAX"
                    // needs F, L, A and X each drawn, while "flax" fails on upper case.
                    bool Drawable(string words) => words == words.ToUpperInvariant()
                        && words.All(c => c == ' ' || Rendering.BitmapFont.IndexOf(c) != blank);
                    // Both the Text and the Reply of every line in the four groups are checked.
                    foreach (var line in Intro.Journey.FarLandsLines.Concat(Intro.Journey.LinenLines).Concat(Intro.Journey.JacketLines).Concat(Intro.Journey.WrenCalls))
                        foreach (var words in new[] { line.Text, line.Reply })
                            if (!Drawable(words)) return Say("    the font cannot draw: " + words);

                    // The captain's two lines to her, and her lines on the errand.
                    if (!Drawable("I'M TRYING TO GET TO THE FAR LANDS, BUT MY BOAT WAS DESTROYED.")
                        || !Drawable("HERE'S YOUR LINEN - FORTY OF IT, AS YOU ASKED."))
                        return Say("    the captain's lines to her cannot be drawn");
                    // Every errand line must pass; All is true for an empty list.
                    return Intro.Journey.WrenOnTheErrand.All(Drawable) || Say("    her errand lines cannot be drawn");
                })
            + Check(
                "Wren's jacket is the quest item LINEN HAND-KNITTED JACKET: all linen, worn on the chest, (QUEST ITEM) in the forge, never deleted, sold or salvaged - and a new captain may wear it",
                () =>
                {
                    // The item library is loaded from the shipped items folder.
                    var items = new Items.ItemDatabase(Paths.Items, true);
                    items.Load();
                    var jacket = items.Find("linen_jacket");
                    if (jacket is null) return Say("    no linen jacket in the library");
                    // The pattern needs a forge cell list with more than 100 cells and binds it to
                    // cells for the material check.
                    if (jacket.Slot != Items.EquipSlot.Chest || jacket.ArmourForge?.Cells is not { Count: > 100 } cells)
                        return Say("    the jacket is not a chest piece");
                    // A single cell of any other material fails the check.
                    if (cells.Any(c => c.Material != Items.ForgeMaterial.LinenCream))
                        return Say("    the jacket is not all linen");
                    // A freshly built Player stands for a new captain.
                    if (!Items.GearTier.Allows(new Player(), jacket)) return Say("    a new captain may not wear the jacket");

                    // The quest flag, its name, and "(Quest Item)" in the forge.
                    if (!jacket.Quest || jacket.Name != "Linen Hand-Knitted Jacket")
                        return Say($"    the jacket is '{jacket.Name}', quest {jacket.Quest}");
                    // Only the forge name carries the "(Quest Item)" suffix; the item's own name
                    // does not.
                    if (jacket.ForgeName != "Linen Hand-Knitted Jacket (Quest Item)")
                        return Say("    the forge lists it as '" + jacket.ForgeName + "'");

                    // Nothing sells or salvages a quest item, and the library will not delete one.
                    if (TradeScreen.Sellable(jacket) || Items.Salvage.CanSalvage(jacket))
                        return Say("    a quest item can be sold or salvaged");
                    // The delete tests run in their own temporary folder, away from the shipped
                    // items.
                    var folder = Path.Combine(Path.GetTempPath(), "belnozo_quest_item_" + Guid.NewGuid());
                    try
                    {
                        // This library starts empty and is filled only by the saves below.
                        var library = new Items.ItemDatabase(folder, false);
                        // A clone is saved so the loaded jacket is not shared with this library.
                        library.Save(jacket.Clone());
                        // The refusal must be complete: Delete returns false, the item can still
                        // be found, and its JSON file stays on disk.
                        if (library.Delete(jacket) || library.Find("linen_jacket") is null
                            || !File.Exists(Path.Combine(folder, "linen_jacket.json")))
                            return Say("    the forge deleted a quest item");

                        // This control case changes only the Id and the quest flag.
                        var ordinary = jacket.Clone();
                        ordinary.Id = "plain_jacket";
                        ordinary.Quest = false;
                        library.Save(ordinary);
                        // Deleting the ordinary copy must succeed, which shows the refusal above
                        // came from the quest flag.
                        return library.Delete(ordinary) || Say("    an ordinary item could not be deleted either");
                    }
                    finally { if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true); }
                })
            + Check(
                "the game counts flax as it is pulled, milled linen in the bag, takes the linen from the captain for Wren, and hands the jacket over in the wagon and puts it on",
                () =>
                {
                    // Each source file is read once, and its text is pinned below.
                    var game = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Game.cs"));
                    var journey = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Intro", "GameJourney.cs"));
                    var words = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Intro", "Journey.cs"));
                    var library = File.ReadAllText(Path.Combine(SourceRoot(), "World", "Features", "StructureLibrary.cs"));
                    var prefab = File.ReadAllText(Path.Combine(SourceRoot(), "World", "Features", "Prefab.cs"));
                    var detail = File.ReadAllText(Path.Combine(SourceRoot(), "Entities", "BuildingDetail.cs"));
                    var save = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "SaveGame.cs"));
                    var keeper = File.ReadAllText(Path.Combine(SourceRoot(), "Entities", "ResourceKeeper.cs"));
                    // One jacket phrase includes "\n" and leading spaces, so it matches only
                    // because Pins normalises line endings, and it requires BeginJacket to be the
                    // last call before the closing brace.
                    return Pins(
                        (game, "_resources.Harvested += FlaxPulled;", "the flax pulled is not counted"),
                        (keeper, "Harvested?.Invoke(kind, paid.Kept + paid.Dropped);", "a harvest is not said"),
                        (game, "foreach (var mill in _player.Mills.Values) mill.Tick(dt);", "the mills do not run while nobody looks"),
                        (game, "if (WorldAnswers) MillsAtWork(dt);", "the sails are never turned"),
                        (game, "rotors: _dungeons.Inside is null ? _windmills.Drawn : null", "the sails are not drawn"),
                        (game, "_millScreen.Open(mill, bench == Items.BenchKind.Mill ? \"THE GREAT WINDMILL\" : \"THE SMALL WINDMILL\", where);", "a stretcher does not open the mill"),
                        (game, "JourneyChosen(person);", "her gold line does not take the linen"),
                        (journey, "if (!_player.TrySpendMaterial(ForgeMaterial.LinenCream, Quests.FlaxWanted)) return;", "the linen is not taken"),
                        (journey, "_quests.Advance(Quests.HarvestFlaxId);", "the flax is not counted"),
                        (journey, "_quests.Advance(Quests.MillTheFlaxId);", "the linen is not counted"),
                        (journey, "        BeginJacket(run);\n    }", "the jacket is not handed over in the wagon, every time"),
                        (journey, "Journey.HandTheJacket(_player, _items.Find(Journey.JacketId))", "the scene does not hand the jacket over by the shared rule (the server's character is given the same jacket by it)"),
                        (words, "player.EquipDirect(given);", "the jacket is not put on"),
                        (words, "player.EquipFromInventory(carried);", "a captain's own jacket is not put on - a second is made"),
                        (library, "if (definition.Rotor is { } rotor) w.Skip = rotor.Contains;", "the sails are stamped"),
                        (prefab, "if (Skip is not null && Skip(lx, ly, lz)) return;", "the writer stamps what it is told to skip"),
                        (detail, "if (definition.Rotor is { } rotor && rotor.ContainsQuarter(qx, qy, qz)) continue;", "the sails' detail stands still behind them"),
                        (save, "Mills = player.Mills.ToDictionary(m => m.Key, m => m.Value.Capture()),", "the mills are not saved"));
                })
            ;
    }

    /// <summary>
    /// Each pin is a file's full text, a phrase that must appear in it, and the message for a
    /// failure. CRLF is turned into LF on both sides, so a checkout with either line ending
    /// matches.
    /// </summary>
    private static bool Pins(params (string File, string Phrase, string Failure)[] pins)
    {
        // Stops at the first missing phrase and prints its failure message along with the phrase.
        foreach (var (file, phrase, failure) in pins)
            if (!file.Replace("\r\n", "\n").Contains(phrase.Replace("\r\n", "\n"))) return Say($"    {failure} ({phrase})");
        // Every phrase was found.
        return true;
    }

    /// <summary>
    /// Walks up from the running binary to the folder holding Belnozo.slnx. If none is found, it
    /// falls back to a path relative to the current directory, and the file reads then throw, which
    /// Check reports as a failure.
    /// </summary>
    private static string SourceRoot()
    {
        // The search starts from the folder holding the running binary.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        // If the solution file is found in folder R, the result is R/src/Belnozo; otherwise it is
        // ./src/Belnozo.
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Always returns false, so a failure can be written as `return Say(reason)` or `ok ||
    /// Say(reason)`.
    /// </summary>
    private static bool Say(string why)
    {
        // The indent is part of each message's own text, which sets it under the check's name.
        Console.WriteLine(why);
        return false;
    }

    private static int Check(string name, Func<bool> test)
    {
        // pass is set by both the try and the catch, so it always has a value for the line printed
        // below.
        bool pass;
        try
        {
            // A false result means the check already printed its reason through Say.
            pass = test();
        }
        catch (Exception ex)
        {
            // An exception counts as a failure, not a crash. Only the message and the first stack
            // frame from Belnozo code are printed.
            Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message);
            // The trace is split on the platform's newline, and the first frame that mentions
            // Belnozo is kept.
            var frame = (ex.StackTrace ?? "").Split(Environment.NewLine)
                .FirstOrDefault(f => f.Contains("Belnozo"))?.Trim();
            // Nothing is printed when no frame mentions Belnozo.
            if (frame is not null) Console.WriteLine("    " + frame);
            pass = false;
        }
        // Reasons are printed while the check runs, so they appear above its pass or FAIL line.
        Console.WriteLine("  " + (pass ? "pass" : "FAIL") + "  " + name);
        // The 0 or 1 feeds Run's sum.
        return pass ? 0 : 1;
    }
}
