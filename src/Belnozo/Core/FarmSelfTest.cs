/*
 * Runs a console self-test of the farming feature against the real item library and game types,
 * with no window. Each call to Check runs one lambda. The lambda builds its own items, player or
 * field and returns true on success, or calls Say to print a reason and return false. Check turns
 * a thrown exception into a failure, prints a pass or FAIL line and returns 0 or 1, and Run adds
 * these up into the failure count it returns. Field supplies a fixture: a DirtFloor voxel source,
 * a FarmKeeper tending a four-by-four plot on it, and a player, and Looking aims an eye straight
 * down at one cell.
 */
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Belnozo.World.Features;

namespace Belnozo.Core;

/// <summary>The field crops, checked: the four seeds and their harvest, the clock each one grows on and when it is ripe, the plot's dirt and
/// the one block a plant takes up, planting with E and harvesting with E, the buff each crop gives and that only one runs at a time, the
/// buff being saved and coming back with its clock, and digging out the soil taking the plant out. Needs no window, just the Resources data
/// and the disc.</summary>
public static class FarmSelfTest
{
    /// <summary>The same library the game loads.</summary>
    internal static ItemDatabase Library()
    {
        // A new database object is made and loaded on every call, so a check that needs the same
        // items in several places keeps the returned instance.
        ItemDatabase items = new(Paths.Items);
        items.Load();
        return items;
    }

    /// <summary>A copy of an item from the library, as many as needed.</summary>
    internal static ItemDefinition Stack(ItemDatabase items, string id, int count)
    {
        // Find can return null, as the nullable result at the first check shows; calling Clone on
        // null throws, and Check records that as a failure rather than stopping the run.
        ItemDefinition definition = items.Find(id).Clone();
        definition.Count = count;
        return definition;
    }

    /// <summary>A four-by-four patch of dirt under a yard of air with a plot over it, the keeper tending it, and a player standing
    /// on the patch.</summary>
    internal static (FarmKeeper Keeper, DirtFloor Floor, Player Player, ItemDatabase Items) Field()
    {
        ItemDatabase items = Library();
        DirtFloor floor = new();
        FarmKeeper keeper = new(floor, null, items);
        // Cells (0..3, 0..3) make sixteen plot columns, all inside DirtFloor's ground, so planting
        // tests can contrast plot dirt with the dirt around it.
        List<(int, int)> cells = [];
        for (int x = 0; x < 4; x++)
            for (int z = 0; z < 4; z++) cells.Add((x, z));
        keeper.UsePlots([new FarmPlotFeature(cells)], Vector3.Zero);
        // The player stands at y 11, just above the dirt top of 10, over cell (1, 1); keeper
        // updates and prop queries are passed this position.
        return (keeper, floor, new Player { Position = new Vector3(1.5f, 11, 1.5f) }, items);
    }

    /// <summary>A player standing on the ground above cell (x, z), looking straight down at it.</summary>
    internal static (Vector3 Eye, Vector3 Direction) Looking(int x, int z) => (new Vector3(x + 0.5f, 13.5f, z + 0.5f), -Vector3.UnitY);

    /// <summary>Runs every check, returning the number of failures.</summary>
    public static int Run()
    {
        // Each Check adds 0 on pass or 1 on fail, so this ends as the number of failed checks.
        int failed = 0;

        // Crops whose CropId is empty skip the produce tests and are checked only for their seed.
        // Each real crop must be cooked food that heals 0, is held in the main hand, and whose
        // Food.Buff maps back through Farm.BuffOf to the crop's own kind.
        failed += Check("four seeds and three crops are in the library: seeds stack as resources, crops are food that heals nothing and gives one buff", () =>
        {
            ItemDatabase items = Library();
            foreach (CropSpec crop in Farm.All)
            {
                ItemDefinition? seed = items.Find(crop.SeedId);
                if (seed == null || seed.Category != ItemCategory.Material || seed.MaxStack != 99) return Say("    no stacking seed for " + crop.Name);
                if (crop.CropId.Length == 0) continue;
                ItemDefinition? produce = items.Find(crop.CropId);
                if (produce == null || produce.Category != ItemCategory.Food || produce.Food is not { Raw: false, Heals: 0 } blueprint || Farm.BuffOf(blueprint.Buff) != crop.Kind) return Say("    " + crop.Name + " is not a buff food");
                if (produce.Slot != EquipSlot.MainHand) return Say("    " + crop.Name + " is not held like food");
            }
            // The `condition || Say(...)` form used throughout prints only when the condition is
            // false, because || short-circuits.
            return Farm.All.Count == 4 || Say("    not four crops");
        });

        // && binds tighter than ||, so the whole grow-time and harvest chain must hold before Say
        // is skipped. The empty flax CropId is what makes the first check skip flax's produce.
        failed += Check("flax takes ten minutes to grow and spinach, corn and tomato thirty - and a ripe flax plant pays flax, the others a crop", () =>
            Farm.Spec(CropKind.Flax).GrowSeconds == 10 * 60f && Farm.Spec(CropKind.Spinach).GrowSeconds == 30 * 60f && Farm.Spec(CropKind.Corn).GrowSeconds == 30 * 60f && Farm.Spec(CropKind.Tomato).GrowSeconds == 30 * 60f
            && Farm.Spec(CropKind.Flax).CropId.Length == 0 && Farm.Spec(CropKind.Corn).CropId == "crop_corn"
            || Say("    a grow time or a harvest is off the table"));

        failed += Check("the cook's counter carries the four seed packets", () =>
        {
            ItemDatabase items = Library();
            List<ItemDefinition> stock = Farm.SeedStock(items);
            // Only the count and the presence of every crop's seed id are checked; the order of
            // the stock is not.
            return stock.Count == 4 && Farm.All.All(c => stock.Any(s => s.Id == c.SeedId)) || Say($"    {stock.Count} packets");
        });

        failed += Check("spinach gives +10% damage, tomato +50% jump height (a launch speed of its root), corn +5% of the health bar - for five minutes", () =>
        {
            ItemDatabase items = Library();
            Player player = new() { Position = Vector3.Zero };
            // The bar is read before any meal so corn's effect can be measured against it: a bar
            // of 100 must become 105.
            float bar = player.MaxHealth;
            // All three multipliers must start at exactly 1, or the later checks could pass on a
            // buff the player already had.
            if (player.FarmDamageMultiplier != 1 || player.FarmJumpSpeedMultiplier != 1 || player.FarmHealthMultiplier != 1) return Say("    a bare player is already buffed");

            ItemDefinition spinach = Stack(items, "crop_spinach", 1);
            if (player.Eat(spinach) != Meal.Eaten) return Say("    the spinach was refused");
            // 1.1 is not exact in a float, so the damage multiplier is compared within a small
            // tolerance.
            if (MathF.Abs(player.FarmDamageMultiplier - 1.1f) > 0.00001f) return Say($"    spinach damage x{player.FarmDamageMultiplier}");
            if (player.FarmBuffRemaining != 5 * 60f) return Say("    a buff is not five minutes");

            player.TickTimers(2);   // the eating animation, so the next food is not 'too full'
            ItemDefinition tomato = Stack(items, "crop_tomato", 1);
            if (player.Eat(tomato) != Meal.Eaten) return Say("    the tomato was refused");
            // Jump height grows with the square of launch speed, so a 1.5 times height needs a
            // speed multiplier near 1.2247; squaring it and comparing with 1.5 checks the height
            // rather than the speed.
            if (MathF.Abs(player.FarmJumpSpeedMultiplier * player.FarmJumpSpeedMultiplier - 1.5f) > 0.0001f) return Say($"    tomato jump speed x{player.FarmJumpSpeedMultiplier} does not give 1.5 times the height");

            player.TickTimers(2);
            ItemDefinition corn = Stack(items, "crop_corn", 1);
            if (player.Eat(corn) != Meal.Eaten) return Say("    the corn was refused");
            // Each multiplier is read right after its own meal, so the next crop replacing the
            // buff, which the following check covers, does not hide the one before.
            return MathF.Abs(player.MaxHealth - bar * 1.05f) < 0.001f || Say($"    corn bar {player.MaxHealth} of {bar}");
        });

        failed += Check("only one buff runs at a time: the last crop eaten is the buff, and it REPLACES the one before rather than adding to it", () =>
        {
            ItemDatabase items = Library();
            Player player = new() { Position = Vector3.Zero };
            player.Eat(Stack(items, "crop_spinach", 1));

            // After 60 seconds of the 300-second clock, 240 must remain.
            player.TickTimers(60);
            if (MathF.Abs(player.FarmBuffRemaining - 240) > 0.01f) return Say("    the clock did not run");

            // Like the two-second waits above, a little over a second passes before the next meal
            // is accepted.
            player.TickTimers(1.1f);
            if (player.Eat(Stack(items, "crop_tomato", 1)) != Meal.Eaten) return Say("    the second crop was refused");
            // The tomato must clear the spinach's damage bonus and restart the clock at a full 300
            // seconds, not at the roughly 239 left.
            return player.FarmBuff == CropKind.Tomato && player.FarmDamageMultiplier == 1 && player.FarmBuffRemaining == 5 * 60f
                || Say($"    {player.FarmBuff} with {player.FarmBuffRemaining} s and damage x{player.FarmDamageMultiplier}");
        });

        failed += Check("a crop is eaten at full health, and a buff ends on its clock - the corn's longer bar goes back and the health with it", () =>
        {
            ItemDatabase items = Library();
            Player player = new() { Position = Vector3.Zero };
            // This precondition matters because the next step expects health to rise with the bar
            // from a full 100.
            if (player.Health < player.MaxHealth - 0.01f) return Say("    a new player is not at full health");

            if (player.Eat(Stack(items, "crop_corn", 1)) != Meal.Eaten) return Say("    a crop was refused at full health");
            // 104.9 rather than 105 allows for float rounding when health is raised along with the
            // longer bar.
            if (player.Health < 104.9f) return Say($"    the longer bar came in empty: {player.Health}");

            // 31 chunks of 10 make 310 seconds, ten past the 300-second clock, so the buff has to
            // expire somewhere inside the loop.
            for (int i = 0; i < 31; i++) player.TickTimers(10);     // five minutes, in chunks a frame could take
            // Health only has to be at or below 100, since it must come down with the bar when the
            // corn buff ends.
            return (player.FarmBuff == null && player.MaxHealth == 100 && player.Health <= 100)
                || Say($"    after five minutes: {player.FarmBuff}, bar {player.MaxHealth}, health {player.Health}");
        });

        failed += Check("the buff saves and comes back with its clock; a hand-edited one is dropped", () =>
        {
            Player player = new() { Position = Vector3.Zero };
            // The saved name "Spinach" must come back as CropKind.Spinach with its 120 seconds
            // left.
            player.RestoreFarmBuff("Spinach", 120, 300);
            if (player.FarmBuff != CropKind.Spinach || player.FarmBuffRemaining != 120) return Say("    a saved buff did not come back");

            player.RestoreFarmBuff("Flax", 100, 300);       // flax is raw - it buffs nobody
            if (player.FarmBuff != null) return Say("    flax became a buff");

            // By now flax has already left no buff, so this checks that an unknown name does not
            // create one.
            player.RestoreFarmBuff("Nonsense", 100, 300);
            return player.FarmBuff == null || Say("    a made-up buff was kept");
        });

        failed += Check("the snack slot eats right before the buff expires and keeps it going - one bite a refresh, until the food is gone", () =>
        {
            ItemDatabase items = Library();
            Player player = new() { Position = Vector3.Zero };

            // A corn in the snack slot, its buff only nearly done: it is eaten just as the buff ends, and the buff it was keeping
            // goes again - five more minutes, then the next bite, and the last bite has nothing to keep going.
            ItemDefinition corn = Stack(items, "crop_corn", 2);
            // The same two-corn stack goes into the bag and then into the snack slot, so bites can
            // be counted on corn.Count.
            player.Inventory.TryAdd(corn);
            if (!player.SetSnack(corn)) return Say("    corn was refused as a snack");
            if (player.SnackCount != 2) return Say("    the slot does not count its food");

            player.TickTimers(5);           // the eating animation first, or the bite would be left for 'too full'
            // With no buff running there is nothing to keep going, so five seconds pass and both
            // corns remain.
            if (corn.Count != 2) return Say("    the snack was eaten with no buff to keep");

            // The spinach is eaten before the SnackEaten handler is added, so ate counts only
            // bites taken from the snack slot.
            player.Eat(Stack(items, "crop_spinach", 1));
            int ate = 0;
            player.SnackEaten += _ => ate++;
            // 290 of the spinach's 300 seconds leave 10, which is still too early for a bite.
            player.TickTimers(290);
            if (ate != 0) return Say("    eaten too early");

            player.TickTimers(8.5f);        // the corn is eaten just before the spinach's five minutes are up
            if (ate != 1 || corn.Count != 1) return Say($"    the snack was not eaten at the end: ate {ate}, {corn.Count} left");
            // The bite replaces the spinach with corn's buff at a full 300 seconds.
            if (player.FarmBuff != CropKind.Corn || player.FarmBuffRemaining != 5 * 60f) return Say($"    the buff after the snack is {player.FarmBuff} for {player.FarmBuffRemaining} s");

            // 80 chunks of 10 seconds cover the first corn buff, the second bite that renews it,
            // and the end of that last buff with no food left.
            for (int i = 0; i < 80; i++) player.TickTimers(10);
            return (ate == 2 && player.SnackCount == 0 && player.FarmBuff == null)
                || Say($"    ate {ate}, {player.SnackCount} left, buff {player.FarmBuff}");
        });

        failed += Check("only a crop that gives a buff can be a snack, and the slot clears", () =>
        {
            ItemDatabase items = Library();
            Player player = new() { Position = Vector3.Zero };
            // A seed is a Material item and a sword is a weapon, and neither gives a buff, so both
            // are refused.
            if (player.SetSnack(Stack(items, "seed_corn", 1))) return Say("    a seed packet became a snack");
            if (player.SetSnack(ItemDefinition.NewWeapon(Archetype.Sword))) return Say("    a sword became a snack");

            ItemDefinition tomato = Stack(items, "crop_tomato", 1);
            if (!player.SetSnack(tomato)) return Say("    tomato refused");
            if (player.SnackItemId != "crop_tomato") return Say("    the slot holds the wrong thing");

            // Passing null empties the slot, and SnackItemId then reads null.
            player.SetSnack(null);
            return player.SnackItemId == null || Say("    the slot would not clear");
        });

        failed += Check("a farm plot tills its cells to dirt and claims them, leaves every other column alone, and yields to ground another feature took or to water", () =>
        {
            FarmPlotFeature plot = new([(5, 5), (6, 5)]);
            ColumnShape shape = new() { Height = 12, Surface = BlockType.GrassPlains, Filler = BlockType.Stone };
            // ShapeColumn changes the shape passed by ref. On a plot cell the surface and filler
            // turn to dirt and the column is claimed, while the height stays at 12.
            plot.ShapeColumn(5, 5, ref shape);
            if (shape.Surface != BlockType.Dirt || shape.Filler != BlockType.Dirt || !shape.Claimed || shape.Height != 12)
                return Say("    a plot cell was not tilled where it stood");

            ColumnShape elsewhere = new() { Height = 12, Surface = BlockType.GrassPlains };
            // (7, 5) is not in the plot's two cells, so the shape must come back unchanged and
            // unclaimed.
            plot.ShapeColumn(7, 5, ref elsewhere);
            if (elsewhere.Surface != BlockType.GrassPlains || elsewhere.Claimed) return Say("    a cell off the plot was touched");

            // A column another feature already paved over - a street crossing the plot - is left paved.
            ColumnShape paved = new() { Height = 12, Surface = BlockType.Cobble, Claimed = true };
            plot.ShapeColumn(5, 5, ref paved);
            if (paved.Surface != BlockType.Cobble) return Say("    a plot paved over a street");

            // (6, 5) is a plot cell, but a river column keeps its sand.
            ColumnShape water = new() { Height = 8, Surface = BlockType.Sand, River = true };
            plot.ShapeColumn(6, 5, ref water);
            return water.Surface == BlockType.Sand || Say("    a plot tilled a river bed");
        });

        failed += Check("a settlement layout and a point of interest both carry their plots through a copy, and the village's footprint reaches them", () =>
        {
            SettlementLayout layout = new() { Id = "t" };
            layout.Plots.Add(new SettlementLayoutCell { X = 100, Z = -7 });
            // The copy's plot is changed after copying, so the original keeping X 100 shows the
            // two lists hold separate cells.
            SettlementLayout copy = layout.Copy();
            copy.Plots[0].X = 1;
            if (layout.Plots[0].X != 100 || copy.Plots.Count != 1) return Say("    a layout copy shares or loses its plots");

            PoiBlueprint poi = new() { Id = "t" };
            poi.Plots.Add(new PoiCell { X = 40, Z = 2 });
            if (poi.Reach() < 44) return Say($"    a POI's reach is {poi.Reach()} with a plot at 40");

            // A turned blueprint must keep its one plot cell but move it away from x 40.
            PoiBlueprint turned = poi.Turned(1);
            return turned.Plots.Count == 1 && turned.Plots[0].X != 40 || Say("    a turned POI left its plot where it was");
        });

        failed += Check("the Settlement Forge's box till adds only what is new, refuses a field over forty by forty, and a right click lifts the whole connected plot", () =>
        {
            SettlementLayout layout = new() { Id = "t" };
            int added = SettlementForgeScreen.AddPlotBox(layout, (0, 0), (3, 2));     // 4 x 3 = 12
            // The second box, (2,1) to (5,2), is 4 by 2 = 8 cells, and four of them, x 2..3 and z
            // 1..2, are already tilled, so only x 4..5 are new.
            int again = SettlementForgeScreen.AddPlotBox(layout, (2, 1), (5, 2));     // overlaps; only its 4 new cells count
            if (added != 12 || again != 4 || layout.Plots.Count != 16) return Say($"    {added} then {again}, {layout.Plots.Count} in all");

            // (20, 20) does not touch the sixteen-cell field, so it stays behind when the field is
            // lifted.
            layout.Plots.Add(new SettlementLayoutCell { X = 20, Z = 20 });
            // -60 to 60 spans 121 cells a side, over forty, so nothing is added. The count of one
            // left after lifting confirms this.
            if (SettlementForgeScreen.AddPlotBox(layout, (-60, -60), (60, 60)) != 0) return Say("    a field wider than forty by forty was allowed");

            // The lift removes every cell connected to (1, 1), which is all sixteen, and returns
            // how many it removed.
            int lifted = SettlementForgeScreen.LiftPlotAt(layout, (1, 1));
            return lifted == 16 && layout.Plots.Count == 1 && layout.Plots[0].X == 20 || Say($"    lifted {lifted}, {layout.Plots.Count} left");
        });

        failed += Check("the POI bench's box till and lift work the same way", () =>
        {
            PoiBlueprint poi = new() { Id = "t" };
            // The corners are given in reverse order and must still till the same 12 cells.
            int added = PoiForgeScreen.AddPlotBox(poi, (3, 2), (0, 0));
            int again = PoiForgeScreen.AddPlotBox(poi, (2, 1), (5, 2));
            if (added != 12 || again != 4) return Say($"    {added} then {again}");
            poi.Plots.Add(new PoiCell { X = 30, Z = 30 });
            int lifted = PoiForgeScreen.LiftPlotAt(poi, (0, 0));
            return lifted == 16 && poi.Plots.Count == 1 || Say($"    lifted {lifted}, {poi.Plots.Count} left");
        });

        failed += Check("a seed goes in a plot's dirt - one to a block - and the block is occupied while it grows; off the plot it is refused", () =>
        {
            (FarmKeeper keeper, _, Player player, ItemDatabase items) = Field();
            ItemDefinition seeds = Stack(items, "seed_spinach", 3);
            player.Inventory.TryAdd(seeds);

            // The y of 10 is DirtFloor's top dirt block, so the seed goes into the soil under the
            // player.
            if (!keeper.Plant(player, CropKind.Spinach, 1, 10, 1, seeds)) return Say("    a seed would not go in a plot");
            if (seeds.Count != 2) return Say("    planting did not spend the seed");

            if (keeper.Plant(player, CropKind.Spinach, 1, 10, 1, seeds) || seeds.Count != 2) return Say("    a second seed went in an occupied block");
            // (9, 10, 9) is dirt in DirtFloor but lies outside the 0..3 plot, so the plot and not
            // just the dirt decides whether a seed may go in.
            if (keeper.Plant(player, CropKind.Spinach, 9, 10, 9, seeds) || seeds.Count != 2) return Say("    a seed went in ground that is no plot");
            return keeper.Count == 1 || Say("    the keeper does not hold exactly the one crop");
        });

        failed += Check("a growing crop reads its dial; it is ripe exactly when its time is up, and only then does E harvest it", () =>
        {
            (FarmKeeper keeper, _, Player player, _) = Field();
            // A null seed item still plants; later checks rely on this to fill the field without
            // giving the player seeds.
            keeper.Plant(player, CropKind.Flax, 2, 10, 2, null);
            (Vector3 eye, Vector3 look) = Looking(2, 2);

            // A fresh flax plant must show a 600-second total with all 600 remaining.
            if (keeper.Hover(eye, look) is not { Ripe: false, Total: 600f, Remaining: 600f }) return Say("    the dial does not read a fresh flax plant");

            keeper.Update(599, player.Position);
            // After 599 seconds, one second is left, so at least 0.9 must still remain.
            if (keeper.Hover(eye, look) is not { Ripe: false } early || early.Remaining < 0.9f) return Say("    flax was ripe early");
            if (keeper.Interact(player, eye, look)) return Say("    E took an unripe plant");

            // 1.5 more seconds bring the clock to 600.5, past the ten minutes.
            keeper.Update(1.5f, player.Position);
            if (keeper.Hover(eye, look) is not { Ripe: true }) return Say("    flax was not ripe at ten minutes");
            if (keeper.Prompt(player, eye, look) != "E  HARVEST FLAX") return Say("    the prompt reads '" + keeper.Prompt(player, eye, look) + "'");

            return (keeper.Interact(player, eye, look) && keeper.Count == 0) || Say("    the ripe plant was not harvested");
        });

        failed += Check("harvest pays the crop and gives seed back - flax into the satchel, the others as food - and the block is free to plant again", () =>
        {
            (FarmKeeper keeper, _, Player player, _) = Field();
            keeper.Plant(player, CropKind.Corn, 0, 10, 3, null);
            keeper.Plant(player, CropKind.Flax, 3, 10, 0, null);
            // 1800 seconds ripen the corn at thirty minutes and the flax well before that.
            keeper.Update(30 * 60f, player.Position);

            // Flax is paid as a forge material and not as a bag item, so its count is read before
            // and after the harvest.
            int flaxBefore = player.MaterialCount(ForgeMaterial.Flax);
            (Vector3 corn, Vector3 cornLook) = Looking(0, 3);
            if (!keeper.Interact(player, corn, cornLook)) return Say("    the corn would not harvest");

            ItemDefinition? got = player.Inventory.BagItems.FirstOrDefault(i => i.Id == "crop_corn");
            ItemDefinition? keptSeed = player.Inventory.BagItems.FirstOrDefault(i => i.Id == "seed_corn");
            if (got == null || got.Count != Farm.Spec(CropKind.Corn).Yield) return Say("    no corn came of it");
            // The seed returned may be one or two, so either is accepted.
            if (keptSeed == null || keptSeed.Count is < 1 or > 2) return Say("    no seed came back");

            (Vector3 flax, Vector3 flaxLook) = Looking(3, 0);
            if (!keeper.Interact(player, flax, flaxLook)) return Say("    the flax would not harvest");
            if (player.MaterialCount(ForgeMaterial.Flax) - flaxBefore != Farm.Spec(CropKind.Flax).Yield) return Say("    the flax did not reach the satchel");

            // Sowing on the just-harvested flax block shows the harvest freed it.
            return keeper.Plant(player, CropKind.Spinach, 3, 10, 0, null) || Say("    the harvested block would not take another seed");
        });

        failed += Check("E on bare plot dirt sows the seed IN THE HAND (the selected hotbar square) and no other - a seed in the bag or on another square is not sown, and the prompt tells the player to hold it - and prompts for the one held", () =>
        {
            (FarmKeeper keeper, _, Player player, ItemDatabase items) = Field();
            (Vector3 eye, Vector3 look) = Looking(1, 2);

            // With no seed anywhere, there is neither a prompt nor a planting.
            if (keeper.Prompt(player, eye, look) != null) return Say("    a prompt with no seed anywhere");
            if (keeper.Interact(player, eye, look)) return Say("    E sowed with nothing to sow");

            ItemDefinition seeds = Stack(items, "seed_tomato", 2);
            player.Inventory.TryAdd(seeds);
            if (keeper.Prompt(player, eye, look) != "HOLD YOUR SEEDS TO PLANT") return Say("    with the seed only in the bag the prompt reads '" + keeper.Prompt(player, eye, look) + "'");
            // A seed only in the bag changes the prompt but sows nothing, so the stack and the
            // keeper's count are both unchanged.
            if (keeper.Interact(player, eye, look) || seeds.Count != 2 || keeper.Count != 0) return Say("    E sowed a seed that was only in the bag");

            if (!player.Hotbar.Store(1, seeds)) return Say("    the seed would not go on the bar");
            player.Hotbar.Select(0);                    // a seed on the bar, but not the square in the hand
            if (keeper.Interact(player, eye, look) || seeds.Count != 2 || keeper.Count != 0) return Say("    E sowed a seed on another square of the bar");

            player.Hotbar.Select(1);
            if (keeper.Prompt(player, eye, look) != "E  PLANT TOMATO SEEDS") return Say("    the prompt reads '" + keeper.Prompt(player, eye, look) + "'");

            // Once the seed square is selected, E sows and one seed of the two is spent.
            if (!keeper.Interact(player, eye, look) || seeds.Count != 1) return Say("    E did not sow");

            // The crosshair on the plant's side reads it too.
            (Vector3 onPlant, Vector3 lookOver) = (new Vector3(1.5f, 11.5f, -0.5f), Vector3.UnitZ);
            // The ray runs along z at y 11.5, one block above the dirt top. It crosses empty cells
            // (1, 0) and (1, 1) and then meets the tomato planted at (1, 2).
            return keeper.Hover(onPlant, lookOver) is { Kind: CropKind.Tomato } || Say("    the crosshair on the plant's side does not read it");
        });

        failed += Check("the growth stages show: a sprout, a growing plant, a ripe one - each its own drawing, none empty, none past three blocks tall", () =>
        {
            foreach (CropKind kind in Enum.GetValues<CropKind>())
            {
                HashSet<string> drawn = [];
                // Stages 0 to 2 are sprout, growing and ripe, the three values StageOf is checked
                // to return below.
                for (int stage = 0; stage <= 2; stage++)
                {
                    List<AssetCellData> cells = CropArt.Cells(kind, stage);
                    if (cells.Count == 0) return Say($"    {kind} stage {stage} is empty");
                    // The lowest cell must sit at Y 0, so the drawing rests on the ground block.
                    if (cells.Min(c => c.Y) != 0) return Say($"    {kind} stage {stage} floats");
                    if (CropArt.HeightVoxels(kind, stage) > 4) return Say($"    {kind} stage {stage} is {CropArt.HeightVoxels(kind, stage)} blocks tall");
                    // Each stage's cells are joined into one text key, so a stage drawn exactly
                    // like an earlier one fails to add to the set.
                    if (!drawn.Add(string.Join(";", cells.Select(c => $"{c.X},{c.Y},{c.Z},{c.Block}")))) return Say($"    {kind} stage {stage} repeats an earlier one");
                    // Every PropId must resolve back to cells through CellsFor, which is how a
                    // prop name finds its drawing.
                    if (CropArt.CellsFor(CropArt.PropId(kind, stage)) == null) return Say($"    {kind} {stage} does not resolve as a prop");
                }
            }
            // StageOf takes the time remaining and the total. Full time left gives 0, half gives 1
            // and none gives 2.
            return CropArt.StageOf(30 * 60f, 30 * 60f) == 0
                && CropArt.StageOf(15 * 60f, 30 * 60f) == 1
                && CropArt.StageOf(0, 30 * 60f) == 2
                && CropArt.CellsFor("flax_plant") == null
                || Say("    the stages do not follow the clock");
        });

        failed += Check("a planted crop is drawn as a prop at the stage it has reached, and a save brings every crop back with its clock", () =>
        {
            (FarmKeeper keeper, _, Player player, _) = Field();
            keeper.Plant(player, CropKind.Corn, 1, 10, 1, null);
            // 1000 of corn's 1800 seconds leave 800, drawn at stage 1, so the prop id carries the
            // kind name and that stage.
            keeper.Update(1000, player.Position);

            List<(string, Vector3, bool, int)> drawn = keeper.VisibleProps(player.Position).ToList();
            // Only the prop id is checked, not the position or the other fields of the tuple.
            if (drawn.Count != 1 || drawn[0].Item1 != "crop:Corn:1") return Say("    drawn as " + string.Join(",", drawn.Select(p => p.Item1)));

            List<SavedCrop> saved = [];
            keeper.CaptureTo(saved);
            // A second Field gives a new keeper over new ground with the same plot, so restored
            // crops have soil and plot cells to stand on.
            FarmKeeper back = Field().Keeper;
            back.RestoreFrom(saved);                // same plot, same ground, so every crop comes back where it was planted
            // The restored corn must keep 800 seconds remaining, within 0.01, out of its 1800
            // total.
            if (back.At(1, 10, 1) is not { Kind: CropKind.Corn } again || MathF.Abs(again.Remaining - 800f) >= 0.01f || again.Total != 30 * 60f) return Say("    the crop did not come back with its clock");
            return true;
        });

        failed += Check("digging out the soil takes its plant with it, and a block of grass or stone is never soil", () =>
        {
            (FarmKeeper keeper, DirtFloor floor, Player player, _) = Field();
            keeper.Plant(player, CropKind.Spinach, 2, 10, 1, null);
            // Setting an edit to air digs out the planted dirt block, and DirtFloor reads edits
            // before its default ground.
            floor.Edits[(2, 10, 1)] = BlockType.Air;
            keeper.Update(1, player.Position);
            keeper.Update(1, player.Position);
            // The plant only has to be gone once both updates have run.
            if (keeper.Count != 0) return Say("    the plant outlived its soil");

            // (0, 10, 0) is a plot cell, but once it is grass it is no longer soil and refuses the
            // seed.
            floor.Edits[(0, 10, 0)] = BlockType.GrassPlains;
            return !keeper.Plant(player, CropKind.Spinach, 0, 10, 0, null) || Say("    a seed went into grass");
        });

        return failed;
    }

    /// <summary>
    /// Always returns false, so a check can end with `return Say(...)` or `condition || Say(...)`.
    /// </summary>
    private static bool Say(string why) { Console.WriteLine(why); return false; }

    /// <summary>A floor of dirt over the patch and nothing else - air above the surface, and whatever was dug out kept out too.</summary>
    internal sealed class DirtFloor : IVoxelSource
    {
        /// <summary>
        /// Every block at or below y 10 is dirt unless an edit says otherwise.
        /// </summary>
        public const int Top = 10;
        public readonly Dictionary<(int, int, int), BlockType> Edits = [];
        /// <summary>
        /// Edits are looked up first, so a dug-out block stays air and a placed block overrides the
        /// default dirt or air.
        /// </summary>
        public BlockType GetBlock(int wx, int wy, int wz) => Edits.TryGetValue((wx, wy, wz), out BlockType block) ? block : wy <= Top ? BlockType.Dirt : BlockType.Air;
        /// <summary>
        /// Every position reports as loaded, so the keeper never waits for ground to stream in.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    private static int Check(string name, Func<bool> test)
    {
        bool ok;
        // A check that throws is treated as a failure, not as the end of the run.
        try { ok = test(); }
        catch (Exception ex)
        {
            Console.WriteLine("    threw " + ex.GetType().Name + ": " + ex.Message);
            // Only the first stack frame that mentions Belnozo is printed, so frames from the
            // runtime do not bury where the failure happened.
            string? where = (ex.StackTrace ?? "").Split(Environment.NewLine).FirstOrDefault(f => f.Contains("Belnozo"))?.Trim();
            if (where != null) Console.WriteLine("    " + where);
            ok = false;
        }
        // The result line is printed after any failure reason, so each reason appears above the
        // name of the check it belongs to.
        Console.WriteLine("  " + (ok ? "pass" : "FAIL") + "  " + name);
        return ok ? 0 : 1;
    }
}
