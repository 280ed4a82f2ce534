/*
 * Runs the story-journey checks one after another and returns how many failed, so 0 means every
 * check passed. Each check is a lambda handed to Check, which prints pass or FAIL with the check's
 * description, turns a thrown exception into a failure, and adds 1 to the running count. Inside a
 * check, Say prints the reason and always returns false, so both `return Say(...)` and `condition
 * || Say(...)` end the check as failed. Some checks drive game types directly: quest keepers,
 * ovens, mobs, vehicles and the ambush timing. Others read the game's own source files, located by
 * SourceRoot, and require exact snippets to be present.
 */
using System.Numerics;
using Belnozo.Animation;
using Belnozo.Core;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Online;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Checks for the story's journey: the farm's quests and their saves, the farmhouse
/// furniture and the cooking range, the story's machines and road, the ambush on
/// the road, its clips, and the jacket Wren makes.
/// </summary>
public static class StoryJourneySelfTest
{
    /// <summary>One frame of the scene's sixty a second.</summary>
    private const float Tick = 1f / 60f;

    /// <summary>A length from the story targets: metres to blocks.</summary>
    private static float V(float metres) => Belnozo.World.WorldScale.ToVoxels(metres);

    /// <summary>Returns the process exit code (0 = pass).</summary>
    public static int Run()
    {
        // The running count of failed checks. Each Check call adds 0 or 1, and the total becomes
        // the exit code that Run returns.
        var fail = 0;

        // Pins the order of both story quests by objective id. gather_wood must come straight
        // after follow_wren and cook_the_meat must close SHIPWRECKED, while BACK ON YOUR FEET must
        // match its six ids exactly and in order. The keeper part then shows three things:
        // holdFirst: true leaves Objective null with the first objective waiting in Next, that
        // held state survives CaptureTo/RestoreFrom, and Give releases it.
        fail += Check("SHIPWRECKED goes on past the farm door - GATHER WOOD, then COOK THE WOLF MEAT - and BACK ON YOUR FEET follows it: HARVEST FLAX (40), STRETCH IT INTO LINEN (40), BRING WREN THE LINEN, SLEEP, GET IN THE WAGON, SURVIVE THE AMBUSH; its first objective held until the story gives it, across a save", () =>
        {
            var sw = Quests.Shipwrecked.Objectives.Select(o => o.Id).ToList();
            // If follow_wren were missing, IndexOf would give -1 and gather_wood would have to sit
            // at index 0 to pass. sw[^1] is the last id.
            if (sw.IndexOf("gather_wood") != sw.IndexOf("follow_wren") + 1 || sw[^1] != "cook_the_meat")
                return Say("    SHIPWRECKED runs " + string.Join(", ", sw));
            var back = Quests.BackOnYourFeet.Objectives.Select(o => o.Id).ToList();
            if (!back.SequenceEqual(new[] { "harvest_flax", "mill_the_flax", "bring_wren_the_linen", "sleep_in_the_big_bed",
                "board_the_wagon", "survive_the_ambush" }))
                return Say("    BACK ON YOUR FEET runs " + string.Join(", ", back));
            // Objectives[0] and [1] are harvest_flax and mill_the_flax, and each must need forty
            // advances.
            if (Quests.BackOnYourFeet.Objectives[0].Count != 40
                || Quests.BackOnYourFeet.Objectives[1].Count != 40)
                return Say("    the flax and the linen are not forty each");
            // Quests.Find by id is the lookup the check ties to bringing a quest back from a save,
            // so the second quest must be found there.
            if (Quests.Find("back_on_your_feet") is null)
                return Say("    BACK ON YOUR FEET is not among the quests a save can bring back");
            // Held until the story reaches it, and a save restores the quest held.
            var held = new QuestKeeper();
            // Start must report success, leave no current Objective, and put harvest_flax in Next.
            // This is the held state the story later releases with Give.
            if (!held.Start(Quests.BackOnYourFeet, holdFirst: true) || held.Objective is not null
                || held.Next?.Id != "harvest_flax")
                return Say("    the first objective was not held back");
            // The round trip goes into a fresh keeper, so only what CaptureTo wrote into the list
            // can carry the held state across.
            var heldSaved = new List<SavedQuest>();
            held.CaptureTo(heldSaved);
            var heldAgain = new QuestKeeper();
            heldAgain.RestoreFrom(heldSaved);
            if (heldAgain.Next?.Id != "harvest_flax")
                return Say("    the held first objective did not come back from the save held");
            // Give is called on the original keeper and must turn the held objective into the
            // current one.
            return held.Give() && held.Objective?.Id == "harvest_flax"
                || Say("    the held first objective was not given");
        });

        // Walks one keeper through the whole farm story. At each stop it asks Supper.Restored and
        // Journey.Restored which stage a scene rebuilt from that keeper would open at. Supper
        // covers SHIPWRECKED from the door to the end: Start, Wood, Cook, Done. Journey is null
        // until that quest is finished, then runs Start, Errand through the flax steps, Sleep,
        // Board, Fight and Done.
        fail += Check("a save brings the farm's steps back where they were: Wren's words at the door, the wood, the cooking, done - and her question mark, the bed, the wagon, the fight, done", () =>
        {
            // At each point of the farm's story, say where the quest stood, then
            // rebuild the scene from that.
            var keeper = new QuestKeeper();
            // holdFirst: false starts SHIPWRECKED with its first objective current rather than
            // held.
            keeper.Start(Quests.Shipwrecked, holdFirst: false);
            // The steps before the farm door are done first.
            foreach (var done in Quests.Shipwrecked.Objectives.TakeWhile(o => o.Id != "gather_wood"))
            {
                // Each objective before gather_wood is given and then advanced with the flag true
                // until it stops being current. The while covers objectives that need more than
                // one advance.
                keeper.Give();
                while (keeper.Objective?.Id == done.Id) keeper.Advance(done.Id, true);
            }
            // After the loop, gather_wood must be waiting in Next, not current. The step after the
            // door stays held until the story gives it out.
            if (keeper.Next?.Id != "gather_wood")
                return Say("    the door leaves " + (keeper.Next?.Id ?? keeper.Objective?.Id ?? "nothing") + " next");
            // With gather_wood held, the supper rebuilds at Start. Giving it moves the rebuild to
            // Wood, and completing it moves the rebuild to Cook.
            var saved = Supper.Restored(keeper);
            if (saved?.Stage != SupperStage.Start) return Say("    a save at the door does not bring her words back");
            keeper.Give();
            saved = Supper.Restored(keeper);
            if (saved?.Stage != SupperStage.Wood) return Say("    a save on the wood does not bring the wood back");
            keeper.Complete("gather_wood");
            saved = Supper.Restored(keeper);
            if (saved?.Stage != SupperStage.Cook) return Say("    a save on the cooking does not bring the cooking back");
            // ...and her word does not arrive until the first quest is over.
            if (Journey.Restored(keeper) is not null)
                return Say("    her question mark is up before the first quest is over");
            // The supper reaches Done only after both Complete and Finish. Only then does
            // Journey.Restored return a run at all, first at its Start stage.
            keeper.Complete("cook_the_meat");
            keeper.Finish();
            saved = Supper.Restored(keeper);
            if (saved?.Stage != SupperStage.Done) return Say("    the supper is not done with the quest");
            // ...but it is up once the first quest has been handed in.
            var ride = Journey.Restored(keeper);
            if (ride is null || ride.Stage != JourneyStage.Start) return Say("    her question mark is not up after the first quest");
            // Starting the second quest held puts the journey at Errand even before harvest_flax
            // is given. It stays Errand through pulling flax, milling and carrying the linen.
            keeper.Start(Quests.BackOnYourFeet, holdFirst: true);
            var run = Journey.Restored(keeper);
            if (run is null || run.Stage != JourneyStage.Errand) return Say("    a save in her jacket talk does not bring the errand back");
            keeper.Give();
            run = Journey.Restored(keeper);
            if (run is not { Stage: JourneyStage.Errand }) return Say("    a save while pulling flax does not bring the errand back");
            while (keeper.Objective?.Id == "harvest_flax") keeper.Advance("harvest_flax");
            // Advancing harvest_flax until it is no longer current must leave mill_the_flax
            // current. The loop stops as soon as the id changes, so it does not hard-code the
            // count of forty.
            if (keeper.Objective?.Id != "mill_the_flax"
                || Journey.Restored(keeper) is not { Stage: JourneyStage.Errand })
                return Say("    a save at the windmill does not bring the errand back");
            while (keeper.Objective?.Id == "mill_the_flax") keeper.Advance("mill_the_flax");
            if (keeper.Objective?.Id != "bring_wren_the_linen"
                || Journey.Restored(keeper) is not { Stage: JourneyStage.Errand })
                return Say("    a save carrying the linen does not bring the errand back");
            // Completing bring_wren_the_linen with the flag true leaves sleep_in_the_big_bed held.
            // The journey must rebuild at Sleep both before and after that step is given.
            keeper.Complete("bring_wren_the_linen", true);
            run = Journey.Restored(keeper);
            if (run is not { Stage: JourneyStage.Sleep }) return Say("    a save in her linen talk does not bring the bed back");
            keeper.Give();
            run = Journey.Restored(keeper);
            if (run is not { Stage: JourneyStage.Sleep }) return Say("    a save before sleeping does not bring the bed back");
            // Each later Complete moves the rebuilt stage on by one: sleeping gives Board,
            // boarding gives Fight, and completing and finishing after the ambush gives Done.
            keeper.Complete("sleep_in_the_big_bed");
            run = Journey.Restored(keeper);
            if (run is not { Stage: JourneyStage.Board }) return Say("    a save before the wagon does not bring the morning back");
            keeper.Complete("board_the_wagon");
            run = Journey.Restored(keeper);
            if (run is not { Stage: JourneyStage.Fight }) return Say("    a save in the fight does not bring the fight back");
            keeper.Complete("survive_the_ambush");
            keeper.Finish();
            run = Journey.Restored(keeper);
            return run is not null && run.Stage == JourneyStage.Done
                || Say("    the journey is not done with its quest");
        });

        // Loads the points of interest and checks the story farm's farmhouse. No ground-level
        // table or chair may stand within 8 on X and 6 on Z of the cooking range, and each hall
        // chair must not turn its back to its table. The farm's first resource must be a wood node
        // drawn as firewood_stack whose art has spent cells.
        fail += Check("the farmhouse kitchen has no table by the stove, the hall's two chairs face their table (a chair's turn points its back), and the story farm's woodpile by the mill is a wood node dressed as the firewood stack with its worked-out art", () =>
        {
            var pois = new PoiDatabase(Paths.Pois);
            pois.Load();
            var farm = pois.Find("story_farmstead");
            if (farm is null) return Say("    no story farm");
            var house = farm.Buildings.FirstOrDefault(b => b.Structure == "bramble_farmhouse");
            if (house is null) return Say("    no farmhouse");
            var range = house.Furniture.FirstOrDefault(f => f.AssetId == "cooking_range");
            if (range is null) return Say("    no range");
            // No ground furniture of the kitchen's within a step of the range.
            foreach (var f in house.Furniture.Where(f => !f.Upper && f.AssetId is "oak_table" or "oak_chair" or "table_square"))
                if (Math.Abs(f.X - range.X) <= 8 && Math.Abs(f.Z - range.Z) <= 6)
                    return Say($"    a {f.AssetId} at ({f.X},{f.Z}) crowds the range at ({range.X},{range.Z})");
            // A chair's turn sets where its back points; a chair has its back to
            // its table when the way from its seat to the table's middle runs
            // along its back.
            var chairArt = BuildingDesign.ResolveAsset("oak_chair");
            if (chairArt is null) return Say("    no oak chair drawing");
            // Takes the cells in the chair drawing's top three layers (Y within 2 of the maximum)
            // and requires the lowest Z among them to be 16 or less. That puts the back rest on
            // the low-Z side, which the turn-to-direction table below assumes.
            if (chairArt.Cells.Where(c => c.Y >= chairArt.Cells.Max(k => k.Y) - 2).Min(c => c.Z) > 16)
                return Say("    the chair's back is no longer its -Z side - the rule below is stale");
            // Pairs each ground table with chairs in its row, Z within 2. A chair qualifies if it
            // sits at X two less than the table, or within 1 of X four more: the chairs at its two
            // ends.
            foreach (var table in house.Furniture.Where(f => f.AssetId.Contains("table", StringComparison.Ordinal) && !f.Upper))
                foreach (var chair in house.Furniture.Where(f => f.AssetId == "oak_chair" && !f.Upper
                    && Math.Abs(f.Z - table.Z) <= 2 && (f.X == table.X - 2 || Math.Abs(f.X - (table.X + 4)) <= 1)))
                {
                    // Rotation & 3 keeps the turn in 0..3. Turn 0 points the back at -Z, 1 at +X,
                    // 2 at +Z and 3 at -X.
                    var back = (chair.Rotation & 3) switch { 1 => new Vector2(1f, 0f), 2 => new Vector2(0f, 1f), 3 => new Vector2(-1f, 0f), _ => new Vector2(0f, -1f) };
                    // Only X is used, toward the table's middle at X + 1.5, since the chairs flank
                    // along X. Example: a chair at table.X - 2 with turn 1 has back (1,0) and
                    // toTable (3.5,0); the dot is 3.5, so it fails. Turn 3 gives -3.5 and passes;
                    // turns 0 and 2 give 0 and also pass.
                    var toTable = new Vector2(table.X + 1.5f - chair.X, 0f);
                    if (Vector2.Dot(back, toTable) > 0f)
                        return Say($"    the chair at ({chair.X},{chair.Z}) turn {chair.Rotation} has its back to the table at ({table.X},{table.Z})");
                }
            // The woodpile is a wood node dressed as the firewood stack, with its
            // worked-out art.
            var stack = farm.Resources.FirstOrDefault();
            // FirstOrDefault makes the woodpile the first resource listed for the farm. A missing
            // resource, another kind or another asset all fail the property pattern.
            if (stack is not { Kind: ResourceKind.Wood, Asset: "firewood_stack" })
                return Say("    no woodpile by the mill");
            var art = BuildingDesign.ResolveAsset("firewood_stack");
            // SpentCells is the art for the node once it is worked out; an empty list fails.
            if (art is not { SpentCells.Count: > 0 }) return Say("    the woodpile has no worked-out art");
            return true;
        });

        // Reads the cooking_range drawing into a map keyed by cell position and checks its firebox
        // window cell by cell. It then checks the Game constants that place the flame, pane and
        // steam, and that Game.RangePoint turns a point along with the range.
        fail += Check("the cooking range's little window: an opening in the lower right of its face, an iron frame round it, a chamber of embers behind it - and the fire, the pane and the steam stand where the drawing puts them, turned with the range", () =>
        {
            var range = BuildingDesign.ResolveAsset("cooking_range");
            if (range is null) return Say("    no range");
            // ToDictionary throws if two cells share a position, which Check reports as a failure
            // with the thrown type.
            var cells = range.Cells.ToDictionary(c => (c.X, c.Y, c.Z), c => c.Block);
            // The opening itself is empty.
            for (var x = 17; x <= 21; x++)
                for (var y = 4; y <= 6; y++)
                    if (cells.ContainsKey((x, y, 18)))
                        return Say($"    the window is filled at ({x},{y},18)");
            // The iron frame round it.
            foreach (var (x, y) in new[] { (16, 3), (22, 3), (16, 7), (22, 7), (19, 3), (19, 7), (16, 5), (22, 5) })
                if (!cells.TryGetValue((x, y, 19), out var frame) || frame != BlockType.AnvilIron)
                    return Say($"    no iron frame at ({x},{y},19)");
            // The chamber behind it: embers in its bed, and room above them.
            if (!cells.TryGetValue((18, 3, 15), out var embers) || embers != BlockType.Lantern)
                return Say("    no embers in the chamber's bed");
            // The cell just above the embers must be empty, leaving room in the chamber for the
            // fire.
            if (cells.ContainsKey((18, 4, 16)))
                return Say("    the chamber is still filled with coal");
            // Either cell is accepted as the pot, so a one-cell shift along X still passes.
            if (!cells.ContainsKey((9, 12, 15)) && !cells.ContainsKey((8, 12, 15)))
                return Say("    the pot on the hob is gone");
            // The fire, the pane and the steam where the drawing puts them.
            var flameFrom = 0.25f;
            var flameTo = 1.5f;
            // The flame root must sit strictly between X 0.25 and 1.5 and stand at Y 1 within
            // 0.01. The pane's low corner must sit strictly between Z 0.5 and 1.
            if (Game.RangeFlameRoot.X <= flameFrom || Game.RangeFlameRoot.X >= flameTo)
                return Say("    the flame is not behind the window");
            if (MathF.Abs(Game.RangeFlameRoot.Y - 1f) > 0.01f)
                return Say("    the flame does not stand on the embers");
            if (Game.RangePaneLow.Z <= 0.5f || Game.RangePaneLow.Z >= 1f)
                return Say("    the pane is not in the window's opening");
            // ...turned with the range.
            var turned = Game.RangePoint(Vector3.Zero, 1, new Vector3(1f, 0f, 0f));
            // RangePoint with turn 1 must carry +X to +Z within 0.0001. The steam must then sit at
            // negative X and above Y 3.5.
            if (Vector3.Distance(turned, new Vector3(0f, 0f, 1f)) > 0.0001f)
                return Say($"    a quarter turn sends +X to {turned}");
            return Game.RangeSteamAt.X < 0f && Game.RangeSteamAt.Y > 3.5f
                || Say("    the steam is not over the pot on the left");
        });

        // Checks that rugs are flagged WalkedOver while the chair and the range are not. ClipFor
        // must write no collision for a placed rug but must write some for a chair in the same
        // spot, and FurnitureClip must still give the rug a footprint.
        fail += Check("a rug is walked over, not stepped up onto: a one-cell-thick piece writes no collision (the POI's own interior, a player's home), while its footprint still counts for what stands where", () =>
        {
            var rug = BuildingDesign.ResolveAsset("rug_woven");
            if (rug is null) return Say("    no woven rug");
            if (!BuildingDesign.WalkedOver(rug) || !BuildingDesign.WalkedOver("rug_small"))
                return Say("    a rug is not walked over");
            if (BuildingDesign.WalkedOver("oak_chair") || BuildingDesign.WalkedOver("cooking_range"))
                return Say("    a chair or the range is walked over");
            // A blueprint with only an id is the room ClipFor is asked about. Both the rug and the
            // chair stand at (4,4) in it.
            var room = new BuildingBlueprint { Id = "rug_room" };
            var placedRug = new BuildingFurnitureItem { AssetId = "rug_woven", X = 4, Z = 4 };
            if (BuildingFurniture.ClipFor(room, placedRug).Any())
                return Say("    the rug still writes collision");
            var placedChair = new BuildingFurnitureItem { AssetId = "oak_chair", X = 4, Z = 4 };
            // The chair case guards the rug case: if ClipFor returned nothing for every piece, the
            // rug check alone would pass.
            if (!BuildingFurniture.ClipFor(room, placedChair).Any())
                return Say("    a chair writes no collision either - the rule is too wide");
            // ...while its own drawing still owns the ground it lies on.
            var design = new BuildingDesign();
            // FurnitureClip is the footprint used for what stands where. It must stay non-empty
            // for the rug even though ClipFor gives it no collision.
            return design.FurnitureClip(placedRug).Any() || Say("    the rug's footprint went with its collision");
        });

        // Builds the item library with food derived from the mobs, then walks a fresh Oven through
        // the steps OvenScreen.StepOf reads off it. The steps are Wood while unlit, even with raw
        // meat in; Cooking once lit with meat in; Meat when lit but empty; and Take once the
        // cooked meat is on the tray.
        fail += Check("the oven lesson reads its step off the oven: wood first (even with the meat in), then the meat onto the fire, then the wait, then the cooked meat back into the bag", () =>
        {
            var mobs = new MobDatabase(Paths.Mobs);
            mobs.Load();
            var items = new ItemDatabase(Paths.Items);
            items.Load();
            // The raw and cooked meat ids are looked up only after EnsureFood has run against the
            // loaded mob list.
            items.EnsureFood(mobs);
            var meat = items.Find(Supper.RawId);
            // Both the raw meat and the cooked meat are in the library.
            if (meat is null || items.Find(Supper.CookedId) is null)
                return Say("    no wolf meat in the library");
            // A new Oven is cold and empty. The same instance then takes meat, then fuel, while
            // woodOnly below is a second oven that gets fuel only.
            var oven = new Oven();
            // Cold and empty: the wood first.
            if (OvenScreen.StepOf(oven, Supper.RawId, Supper.CookedId) != OvenScreen.LessonStep.Wood)
                return Say("    a cold empty oven does not start with the wood");
            // The meat in with no wood: still the wood.
            oven.Put(meat, 0);
            if (OvenScreen.StepOf(oven, Supper.RawId, Supper.CookedId) != OvenScreen.LessonStep.Wood)
                return Say("    the meat in with no wood does not ask for wood");
            // The wood lit with the meat in: cooking.
            oven.AddFuel(1);
            if (OvenScreen.StepOf(oven, Supper.RawId, Supper.CookedId) != OvenScreen.LessonStep.Cooking)
                return Say("    the meat on a lit fire is not cooking");
            // ...but wood with no meat still asks for the meat.
            var woodOnly = new Oven();
            woodOnly.AddFuel(1);
            if (OvenScreen.StepOf(woodOnly, Supper.RawId, Supper.CookedId) != OvenScreen.LessonStep.Meat)
                return Say("    wood in and no meat does not ask for the meat");
            // The cooking runs down; the cooked meat then waits to be taken.
            for (var i = 0; i < 120 && !oven.Tray.Contains(Supper.CookedId); i++) oven.Tick(0.25f);
            // The loop before this ticks the oven a quarter second at a time. It stops once the
            // tray holds the cooked meat, or after 120 ticks (30 s); if cooking takes longer, the
            // step is not Take and the check fails.
            return OvenScreen.StepOf(oven, Supper.RawId, Supper.CookedId) == OvenScreen.LessonStep.Take
                || Say("    the cooked meat on the tray does not ask to be taken");
        });

        // Loads the vehicles and checks the three story machines. story_wagon needs four wheels,
        // SeatX at most 10 and cells reaching X 34; story_car_wrecked needs three wheels and the
        // same cell count as car; story_loose_wheel needs one wheel. ForKind(Car) must still
        // return car rather than a story machine.
        fail += Check("the story's machines stand: the farm wagon (four wheels, its seat on the rear bench, its hitch at the front), the wrecked motorcar on three wheels, and the wheel that came off", () =>
        {
            var machines = new VehicleDatabase(Paths.Vehicles);
            machines.Load();
            var wagon = machines.Find("story_wagon");
            if (wagon is null) return Say("    no wagon");
            // The check reads a seat near the low-X end plus cells out to X 34 as a rear seat and
            // a front hitch.
            if (wagon.Wheels.Count != 4 || wagon.SeatX > 10 || wagon.Cells.Max(c => c.X) < 34)
                return Say("    the wagon is not four wheels, a rear seat and a front hitch");
            var wreck = machines.Find("story_car_wrecked");
            if (wreck is not { Wheels.Count: 3 }) return Say("    the wreck is not on three wheels");
            var car = machines.Find("car");
            // Equal cell counts are what ties the wreck to the motor car here. Any drawing with
            // the same count passes.
            if (car is null || wreck.Cells.Count != car.Cells.Count)
                return Say("    the wreck is not the Motor Car");
            var loose = machines.Find("story_loose_wheel");
            if (loose is not { Wheels.Count: 1 }) return Say("    no loose wheel");
            return machines.ForKind(VehicleKind.Car)?.Id == "car"
                || Say("    a story machine took the Motor Car's place");
        });

        // Smooths an L-shaped line over ground that rises one block every 8 along X. It then
        // places a StoryRide 20 along the line to check the car's facing and the wagon's gap, and
        // runs StoryRide.WayOn toward water beyond X 30.
        fail += Check("the road is laid smooth - its corners rounded, its heights eased - the car faces along it, the wagon runs its gap behind on the same road, and the way on past the lane stops short of water", () =>
        {
            // Smooth: elbows rounded and the ground under the road eased.
            var drawn = StoryRide.Smooth(
                [new Vector3(0f, 64f, 0f), new Vector3(40f, 64f, 0f), new Vector3(40f, 64f, 40f)],
                (x, z, y) => 64f + MathF.Floor(x / 8f), 1f, 5);
            // Neighbouring smoothed points may differ by at most 0.6 in height, although the raw
            // ground steps a whole block at every multiple of 8 in X.
            for (var i = 1; i < drawn.Count; i++)
                if (MathF.Abs(drawn[i].Y - drawn[i - 1].Y) > 0.6f)
                    return Say($"    the road jumps {drawn[i].Y - drawn[i - 1].Y:F2} voxels at {i}");
            // On the first straight the car faces along it, the wagon its gap behind.
            {
                // Along = 20 is the middle of the first straight, from (0,64,0) to (40,64,0), so
                // the car's Facing must be within 0.2 of 0.
                var ride = new StoryRide(drawn) { Along = 20f };
                if (MathF.Abs(ride.Car.Facing) > 0.2f)
                    return Say($"    on the first straight the car faces {ride.Car.Facing:F2}");
                // The flat distance between the car's and the wagon's feet must be 7.2 within 0.3,
                // with heights left out.
                if (MathF.Abs(Vector2.Distance(new Vector2(ride.Car.Feet.X, ride.Car.Feet.Z), new Vector2(ride.Wagon.Feet.X, ride.Wagon.Feet.Z)) - 7.2f) > 0.3f)
                    return Say("    the wagon is not its gap behind the car");
            }
            // The water test is true for x > 30. Every point of the 100-long way on, from the
            // origin along +X over flat ground at 64, must stop at or before X 30.
            var onward = StoryRide.WayOn(new Vector3(0f, 64f, 0f), Vector3.UnitX, 100f, (x, z, y) => 64f, (x, z) => x > 30f, 2f, 2.2f);
            return onward.All(p => p.X <= 30f) || Say("    the way on ran into the water");
        });

        // Samples Ambush.BeatAt just after each planned start second and requires the beats in
        // order. It checks the four road lines and their seconds. It then sums Ambush.SpeedAt
        // frame by frame up to 33.65 s and compares the total with Ambush.DistanceToShot.
        fail += Check("the ambush's beats come in the Gamemaker's order - the pull away, Wren's words, the boots in the grass, her words again, the rifle rising, the shot, the hit - and the car covers the road to the shot at its cruise", () =>
        {
            // Each beat sampled a hair past the second it begins at.
            var planned = new[]
            {
                DriveBeat.Pullout, DriveBeat.TalkA, DriveBeat.Feet, DriveBeat.TalkB,
                DriveBeat.Rise, DriveBeat.Shot, DriveBeat.Hit,
            };
            // These are the start seconds of Pullout through Hit. 0.01 is added to each so a
            // reading taken exactly on a boundary cannot land on the previous beat.
            var readings = new[] { 0f, 3.2f, 13.9f, 16.3f, 29.4f, 33.4f, 33.65f }
                .Select(t => Ambush.BeatAt(t + 0.01f)).ToList();
            if (!readings.SequenceEqual(planned))
                return Say("    the beats run " + string.Join(", ", readings));
            // Her lines: two before the boots, two after, the last before the
            // rifle rises.
            if (Ambush.WrenOnTheRoad.Length != 4 || Ambush.WrenLineAt.Length != 4)
                return Say("    her talk on the road is not four lines");
            if (Ambush.WrenLineAt[0] != 3.2f || Ambush.WrenLineAt[2] != 16.3f
                || Ambush.WrenLineAt[1] <= 3.2f || Ambush.WrenLineAt[1] >= 13.9f
                || Ambush.WrenLineAt[3] <= 16.3f || Ambush.WrenLineAt[3] >= 29.4f)
                return Say("    her lines are not two before the boots and two after");
            // ...which the file asks for at those instants.
            if (Ambush.WrenLineFor(3.3f) != 0 || Ambush.WrenLineFor(14f) != 1
                || Ambush.WrenLineFor(16.4f) != 2 || Ambush.WrenLineFor(29.3f) != 3)
                return Say("    her lines are not said at their seconds");
            // The planned drive a frame at a time, against the road it covers.
            var width = V(3.8f);
            var travelled = 0f;
            // Each frame adds speed divided by 60, the same as speed times Tick. The loop stops at
            // the Hit beat's 33.65 s.
            for (var t = 0f; t < 33.65f; t += Tick) travelled += Ambush.SpeedAt(t, width) / 60f;
            // The summed and planned distances must agree within V(0.6). Changing either the speed
            // profile or the planned distance without the other fails here.
            return MathF.Abs(travelled - Ambush.DistanceToShot(width)) < V(0.6f)
                || Say($"    the car covers {travelled:F1} voxels, the plan says {Ambush.DistanceToShot(width):F1}");
        });

        fail += Check("her lines on the road stay up long enough to read - 17 letters a second and a second to spare, the second under the boots in the grass, the last until the rifle rises - and her longer talk is driven over the road it always had", () =>
        {
            // Times and lines are paired by index, so the two arrays must be the same length.
            if (Ambush.WrenLineAt.Length != Ambush.WrenOnTheRoad.Length)
                return Say("    a line with no time, or a time with no line");
            // Each line is up until the next, the second until her quiet, the
            // last until the rifle rises.
            var upUntil = new[] { Ambush.WrenLineAt[1], 16.3f, Ambush.WrenLineAt[3], 29.4f };
            for (var i = 0; i < Ambush.WrenOnTheRoad.Length; i++)
            {
                var window = upUntil[i] - Ambush.WrenLineAt[i];
                var needed = Ambush.ReadingSeconds(Ambush.WrenOnTheRoad[i].Text);
                // A 0.01 s slack absorbs float rounding. Example: a line up at 3.2 whose next
                // starts at 5.0 has a window of 1.8 s; if reading it takes 2.5 s, the check fails.
                if (window < needed - 0.01f)
                    return Say($"    her line {i + 1} is up {window:F1} s - reading it takes {needed:F1} s");
            }
            if (13.9f <= Ambush.WrenLineAt[1])
                return Say("    the boots do not come under her second line");
            // The drive to the shot, in metres.
            var metres = Ambush.DistanceToShot(V(3.8f)) * 0.5f;
            // The voxel distance is halved to give metres; a drive outside 115–128 m fails.
            return metres > 115f && metres < 128f
                || Say($"    the drive to the shot is {metres:F0} m - it was 121 m, and the roads were found for that");
        });

        // Pins the rule that holds the field at six. A bandit is answered one for one, never
        // within a breath of the last arrival, and never past six. The check also pins the mix of
        // arrival designs and rifles over the first forty and the meter's reading.
        fail += Check("the fight's field is held at six - no waves: each one cut down is answered by one more out of the grass a breath apart, two cut down together by two more, none over six and none once the song is out; brutes and rifles among them - and the meter fills with the song and is full when it is won", () =>
        {
            // The calls read as ArrivalDue(standing, now, lastArrival). Five standing ten seconds
            // after the last arrival is due; six standing is not; four standing only 0.6 s after
            // the last arrival is not yet due.
            if (!Ambush.ArrivalDue(5, 20f, 10f))
                return Say("    a bandit cut down is not answered");
            if (Ambush.ArrivalDue(6, 20f, 10f))
                return Say("    a full field took another");
            if (Ambush.ArrivalDue(4, 10.6f, 10f))
                return Say("    two came out of the grass within a breath");
            // Two cut down at the same moment: the field of six is whole again
            // within a second and a quarter.
            var standing = 6;
            var arrived = 0;
            var last = 0f;
            float firstIn = -1f, sixRestored = -1f;
            // Simulates frame by frame from 30 s. Two fall on the first pass only, since t starts
            // at exactly 30f and moves off it after. Each due arrival raises standing, counts,
            // records its time and becomes the new last arrival.
            for (var t = 30f; t < 40f; t += Tick)
            {
                if (t == 30f) standing -= 2;   // both that second
                if (!Ambush.ArrivalDue(standing, t, last)) continue;
                standing++;
                arrived++;
                last = t;
                if (firstIn < 0f) firstIn = t;
                if (standing == 6) sixRestored = t;
            }
            // Exactly two must arrive in the ten seconds: one for each fallen bandit, and none
            // once the field is back at six.
            if (arrived != 2) return Say($"    two cut down brought {arrived} more");
            // The first arrival must come within three frames of 30 s, and the field must be back
            // at six by 31.25 s.
            if (firstIn > 30.05f || sixRestored > 31.25f)
                return Say($"    the first came at {firstIn:F2} s and the field was whole again at {sixRestored:F2} s");
            // Forty arrivals: grunts (settlers) and brutes (blacksmiths), rifles
            // among them, none in a brute's hands, the field filled out with
            // grunts first.
            var designs = Enumerable.Range(0, 40).Select(Ambush.ArrivalDesign).ToList();
            // ArrivalDesign and ArrivalRifle are indexed by arrival number. Over the first forty
            // there must be at least five blacksmith_2, at least twice as many settler, and at
            // least four rifles.
            var brutes = designs.Count(d => d == "blacksmith_2");
            var grunts = designs.Count(d => d == "settler");
            var rifles = Enumerable.Range(0, 40).Count(Ambush.ArrivalRifle);
            if (brutes < 5 || grunts < brutes * 2 || rifles < 4)
                return Say($"    forty out of the grass are {grunts} grunts, {brutes} brutes, {rifles} rifles");
            // No arrival may be both a rifle and a blacksmith_2, and arrivals 0 and 1 must both be
            // settler.
            if (Enumerable.Range(0, 40)
                .Any(n => Ambush.ArrivalRifle(n) && Ambush.ArrivalDesign(n) == "blacksmith_2"))
                return Say("    a brute carries the rifle");
            if (Ambush.ArrivalDesign(0) != "settler" || Ambush.ArrivalDesign(1) != "settler")
                return Say("    the field is filled out with brutes first");
            // The meter follows the song, and is full once won.
            var meter = Ambush.Meter(98.5f, 197f, false);
            // Meter(song, length, won): 98.5 of 197 seconds is half, so it must read between 0.49
            // and 0.51. Once won it must read exactly 1, even at 10 s.
            return meter is > 0.49f and < 0.51f && Ambush.Meter(10f, 197f, true) == 1f
                || Say("    the meter does not follow the song");
        });

        // Uses the real song's length to bound the latest time the father can still stand, then
        // pins Ambush.SquadDue, SquadBearing and WavePlaces. Finally it checks with FarthestStand
        // that a wave's row and a squad's row both stay inside the 26 m ring.
        fail += Check("Bram shoots until the bandits kill him: a squad breaks out of the grass behind him (away from the captain) a little past the song's middle while the field keeps the captain busy; a squad cut down first sends another; past his latest a rifle in the grass takes him - always well before the song's end; and every bandit stands inside the ring", () =>
        {
            // The song file is opened with NAudio only to read its length. A missing file throws,
            // and Check reports that as a failure.
            using var song = new NAudio.Wave.AudioFileReader(
                Path.Combine(Paths.Music, "story/The Bullet Strikes.mp3"));
            var length = (float)song.TotalTime.TotalSeconds;
            // His latest stand must leave the song's last fifteen seconds.
            var memberLongest = 0.7f * length + 1.8f;
            // 0.7 × length + 1.8 must be no later than length − 15. That holds for songs of 56 s
            // or more, since 0.3 × 56 = 16.8.
            if (memberLongest > length - 15f)
                return Say($"    he could still stand at {memberLongest:F0} s of a {length:F0} s song - into its last {15f:F0} s");
            // The SquadDue cases as the messages read them. The first squad is due at once. A
            // second waits while two men still stand. After the first is cut down, 5.5 s is too
            // soon and 6.5 s is enough. With three already sent, none is due even at 999 s.
            if (!Ambush.SquadDue(0, 0, 0f, float.NegativeInfinity))
                return Say("    the first squad never comes");
            if (Ambush.SquadDue(1, 2, 60f, 0f))
                return Say("    a second squad came while the first was still up");
            if (Ambush.SquadDue(1, 0, 5.5f, 0f))
                return Say("    a second squad came straight on the first's heels");
            if (!Ambush.SquadDue(1, 0, 6.5f, 0f))
                return Say("    a squad cut down is never followed");
            if (Ambush.SquadDue(3, 0, 999f, 0f))
                return Say("    the squads never stop coming");
            // The bearing: from the captain, away from him.
            var captain = new Vector3(V(10f), 0f, 0f);
            // With the captain along +X from the origin the bearing must be 0; along +Z it must be
            // π/2. Both must hold within 0.001.
            if (MathF.Abs(Ambush.SquadBearing(captain, Vector3.Zero)) > 0.001f)
                return Say("    the squad's bearing is not away from the captain");
            if (MathF.Abs(Ambush.SquadBearing(new Vector3(0f, 0f, V(10f)), Vector3.Zero) - MathF.PI / 2f) > 0.001f)
                return Say("    the squad's bearing is not away from the captain");
            // The men's stand: behind him, away from the captain's side, inside
            // the ring.
            var at = new Vector3(V(50f), 60f, V(50f));
            // WavePlaces is given bearing 0, three men, flat ground at 60, lambdas answering false
            // and true everywhere, a seeded Random(3) and a 13–17 band. It must return exactly
            // three places.
            var stand = Ambush.WavePlaces(at, 0f, 3, (_, _, _) => 60f, (_, _) => false, (_, _) => true,
                new Random(3), 13f, 17f);
            if (stand is null || stand.Count != 3) return Say("    no squad stood");
            foreach (var p in stand)
            {
                // Flat distance in voxels, halved to metres. The accepted 12.9–21 m band is wider
                // than 13–17 on both sides, and every place must also lie at greater X than the
                // anchor.
                var metres = Vector2.Distance(new Vector2(p.X, p.Z), new Vector2(at.X, at.Z)) * 0.5f;
                if (p.X <= at.X || metres < 12.9f || metres > 21f)
                    return Say($"    a squad man stood {metres:F1} m off, {(p.X <= at.X ? "on the captain's side" : "behind")}");
            }
            // The furthest a wave's man or a squad man may stand, against the ring.
            if (FarthestStand(23f, 4) >= 26f)
                return Say($"    a wave's man may stand {FarthestStand(23f, 4):F1} m out, past the ring");
            // FarthestStand(23, 4) is √(24.5² + 3.3²) ≈ 24.7 m, which must stay under 26. For the
            // squad, 1.8 + FarthestStand(17, 3) = 1.8 + √(18.5² + 2.2²) ≈ 20.4 m.
            return 1.8f + FarthestStand(17f, 3) < 26f
                || Say("    the squad may stand past the ring");
        });

        // Builds two wolves at the same spot with the same seed, one free and one marked Scripted.
        // It checks that BeginScriptedSwing starts a windup only on the scripted one. It then
        // steps SwingScripted until the hit lands once at the windup's end and the mob moves into
        // Recover.
        fail += Check("a story's blow is the creature's own swing: a held creature winds up its combo's next blow, drawn swinging, lands it once as the windup ends and recovers; one with a mind of its own cannot be made to", () =>
        {
            // A creature with a mind of its own cannot be made to swing by a
            // story's hand.
            var free = new Belnozo.Entities.Mob(Belnozo.Entities.MobKind.Wolf,
                new Vector3(0f, 120f, 0f), 1, new Random(5));
            free.BeginScriptedSwing();
            // A wolf not marked Scripted must ignore BeginScriptedSwing and stay out of Windup.
            if (free.State == MobState.Windup) return Say("    a creature with its own mind was made to swing");
            var held = new Belnozo.Entities.Mob(Belnozo.Entities.MobKind.Wolf,
                new Vector3(0f, 120f, 0f), 1, new Random(5)) { Scripted = true };
            held.BeginScriptedSwing();
            // The scripted wolf must be in Windup with SwingingScripted set before any frame is
            // stepped.
            if (held.State != MobState.Windup || !held.SwingingScripted) return Say("    the held creature did not wind up");
            var hits = 0;
            float hitAt = -1f;
            // Steps SwingScripted for twice the windup, counting the frames that report a hit.
            // Exactly one is allowed.
            for (var t = 0f; t < held.WindupDuration * 2f; t += Tick)
                if (held.SwingScripted(Tick)) { hits++; hitAt = t; }
            if (hits != 1) return Say($"    the blow landed {hits} times");
            // hitAt is the time before the hitting frame's step, so hitAt + Tick is when the blow
            // landed. It must be within two frames of WindupDuration.
            if (MathF.Abs(hitAt + Tick - held.WindupDuration) > Tick * 2f)
                return Say($"    it landed at {hitAt:F2} s of a {held.WindupDuration:F2} s windup");
            // After the loop the mob must be in Recover with SwingingScripted cleared, so the
            // second half of the run must bring no second hit.
            return held.State == MobState.Recover && !held.SwingingScripted
                || Say("    it did not recover after the blow");
        });

        // Loads the intro tuning and checks Ambush.Blackout and Ambush.RestartDue against its
        // death hold, fade and restart-fade seconds. It then reads Game.cs and GameAmbush.cs and
        // requires the snippets that tie the respawn, the music seek and the fades to the ambush.
        fail += Check("a death in the fight is the boat run's: held, faded out with the song, the fight put back to its start with the song where control came back, and faded up again - on the boat run's own dials; the game's own respawn waits for it", () =>
        {
            IntroTuning.Load(Paths.ContentRoot);
            var cfg = IntroTuning.Current;
            // The three durations come from the loaded tuning, so the expected readings below
            // follow whatever the content sets rather than fixed numbers.
            var hold = cfg.DeathHoldSeconds;
            var fade = cfg.DeathFadeSeconds;
            var backIn = cfg.RestartFadeSeconds;
            // The death is seen for a moment before the screen goes out.
            if (Ambush.Blackout(hold - 0.05f, -1f, cfg) != 0f)
                return Say("    the picture darkened while the death held");
            // ...then fades out over the boat run's seconds.
            if (MathF.Abs(Ambush.Blackout(hold + fade * 0.5f, -1f, cfg) - 0.5f) > 0.02f)
                return Say("    the fade out is not the boat run's");
            // Blackout(deathClock, restartClock, cfg), with −1 for a clock not running, reads 0
            // through the hold, 0.5 halfway through the fade and 1 at its end. On restart it reads
            // 1 at 0 and 0 once the restart fade has passed. With neither clock running it reads
            // 0.
            if (Ambush.Blackout(hold + fade, -1f, cfg) != 1f)
                return Say("    the picture is not black when the fight starts again");
            // The fight starts again once the fade is over.
            if (Ambush.RestartDue(hold + fade - 0.05f, cfg) || !Ambush.RestartDue(hold + fade, cfg))
                return Say("    the fight starts again at the wrong moment");
            // ...and the picture fades up while it restarts.
            if (Ambush.Blackout(-1f, 0f, cfg) != 1f || Ambush.Blackout(-1f, backIn, cfg) != 0f
                || Ambush.Blackout(-1f, -1f, cfg) != 0f)
                return Say("    the fade back up is not the boat run's");
            // The game's respawn waits for it; the song fades and is put back.
            var sources = SourceRoot();
            // Source checks read the game's files as text and look for exact strings with ordinal
            // comparison. Reformatting or renaming a matched line fails the check even if the
            // behaviour is unchanged.
            var game = File.ReadAllText(Path.Combine(sources, "Core", "Game.cs"));
            var death = File.ReadAllText(Path.Combine(sources, "Core", "Intro", "GameAmbush.cs"));
            // Each entry pairs a file's text with the snippet it must contain and the reason
            // printed when it does not. The first missing snippet ends the check.
            foreach (var (text, snippet, why) in new[]
            {
                (game, "if (_respawnTimer > 3f && !AmbushTakesTheDeath", "the game's respawn does not wait for the ambush"),
                (death, "if (a.Dying >= 0f || !_player.IsAlive)", "a death in the fight is not the ambush's"),
                // Where the song stood as control came back is kept, and the song
                // is put back to it.
                (death, "a.FightSongStart = a.Scored && _music.ScorePosition is { } playing", "where the song stood as control came back is not kept"),
                (death, "_music.SeekScore(TimeSpan.FromSeconds(a.FightSongStart));", "the song is not put back"),
                (death, "_music.FadeScore(0f, IntroTuning.Current.DeathFadeSeconds);", "the song does not fade with the death"),
                (death, "_music.FadeScore(1f, IntroTuning.Current.RestartFadeSeconds);", "the song does not fade back up"),
                (death, "a.FatherDown = false;", "Bram is not stood up again"),
            })
                if (!text.Contains(snippet, StringComparison.Ordinal)) return Say($"    {why}: '{snippet}' is gone");
            return true;
        });

        // Pins LandingSweeps with four mobs: a hunting wolf close by is swept, and that same wolf
        // is spared once it is in the cast. A sheep at the same distance is spared, and so is a
        // wolf far off. It then requires the source snippets that apply the sweep every frame to
        // every scene and wake a death at the farm at its anchor.
        fail += Check("every cutscene purges the land round the captain of what hunts the moment it begins, and keeps it clear until it is over (and the farm's lessons, the bed, the wagon and the fight the same) - never the story's own, nor what does not hunt; a death at the farm wakes before its door", () =>
        {
            var anchor = new Vector3(0f, 120f, 0f);
            // The hunting wolf and the sheep stand 20 m east of the anchor, the far wolf 160 m.
            // Each has its own seed.
            var hunter = new Belnozo.Entities.Mob(Belnozo.Entities.MobKind.Wolf, anchor + new Vector3(V(20f), 0f, 0f), 1, new Random(1));
            var calf = new Belnozo.Entities.Mob(Belnozo.Entities.MobKind.Sheep, anchor + new Vector3(V(20f), 0f, 0f), 1, new Random(2));
            var far = new Belnozo.Entities.Mob(Belnozo.Entities.MobKind.Wolf, anchor + new Vector3(V(160f), 0f, 0f), 1, new Random(3));
            // LandingSweeps(mob, cast, anchor) returns whether the mob is cleared away. Passing
            // the wolf inside the cast list is what spares it.
            if (!Game.LandingSweeps(hunter, [], anchor)) return Say("    a hunting wolf 20 m off is left");
            if (Game.LandingSweeps(hunter, [hunter], anchor)) return Say("    the story's own wolf is swept");
            if (Game.LandingSweeps(calf, [], anchor)) return Say("    a sheep is swept");
            if (Game.LandingSweeps(far, [], anchor)) return Say("    a wolf 160 m off is swept");
            // The rule is kept every frame, for every scene, sparing the story's
            // cast; a death at the farm wakes before its door.
            var sources = SourceRoot();
            // GameShore, GameStory and GameWolves are read once and checked below. Game.cs and
            // GameJourney.cs are read inline for their one snippet each.
            var shore = File.ReadAllText(Path.Combine(sources, "Core", "Intro", "GameShore.cs"));
            var story = File.ReadAllText(Path.Combine(sources, "Core", "Intro", "GameStory.cs"));
            var wolves = File.ReadAllText(Path.Combine(sources, "Core", "Intro", "GameWolves.cs"));
            foreach (var (text, snippet, why) in new[]
            {
                (shore, "KeepTheScenesClear(dt);", "the rule is not kept every frame"),
                (story, "&& (StoryScenePlaying || FarmStoryHolds || _journey is { Stage: JourneyStage.Fight } || AftermathHolds",
                    "not every scene is kept clear"),
                (story, "if (!fresh && _sceneClearIn > 0f) return;", "a scene is not purged the moment it begins"),
                (story, "if (!LandingSweeps(mob, cast, _player.Position)) continue;", "the sweep does not spare the story's cast"),
                (story, "|| LandingHushes || SceneHushesTheLand", "the camps near wake during a scene"),
                (File.ReadAllText(Path.Combine(sources, "Core", "Game.cs")),
                    "_achievements.Watch(_player, RideForTheJournal,", "the story's wagon earns the ride achievement"),
                (File.ReadAllText(Path.Combine(sources, "Core", "Intro", "GameJourney.cs")),
                    "!(_journey is { } run && (aboard == run.Car || aboard == run.Wagon)) ? aboard.Kind : null;",
                    "the story's wagon earns the ride achievement"),
                (wolves, "=> FarmRespawnAnchor()", "a death at the farm wakes on the beach"),
            })
                if (!text.Contains(snippet, StringComparison.Ordinal)) return Say($"    {why}: '{snippet}' is gone");
            return true;
        });

        // Loads the mobs and checks that settler, blacksmith_2 and bandit are hostile NPCs whose
        // names contain "bandit". ScalesFor must bring each one's health and damage to
        // Ambush.Measure, or keep them where already lower. The check then looks for the rifle
        // item and wren_father, and checks that the song file exists and is long enough.
        fail += Check("the bandits are the Gamemaker's from the NPC forge - the grunt, the brute and the boss, hostile people - brought to the story's weak measure whatever their designs say (grunt 12 and nothing - his blade only shoves - brute 18 and 1, boss 24 and 1: a blow each lighter by one twice over since 2026-09-30), never up; the rifle is there for the boss's hands; Bram's design is there to arm; and the song is in content/music, decodes, and runs past three minutes", () =>
        {
            var mobs = new MobDatabase(Paths.Mobs);
            mobs.Load();
            // Each is a hostile person named a bandit, brought down to the
            // story's measure of health and blow.
            foreach (var id in new[] { "settler", "blacksmith_2", "bandit" })
            {
                var born = mobs.Find(id);
                if (born is null) return Say("    no " + id);
                if (!born.IsNpc || !born.Hostile) return Say("    " + id + " is not a hostile person");
                if (!born.Name.Contains("bandit", StringComparison.OrdinalIgnoreCase))
                    return Say($"    {id} is '{born.Name}', not one of the Gamemaker's bandits");
                // born × scale must equal the smaller of the wanted value and born. Example: a
                // design with 30 health wanted at 24 needs a health scale of 0.8; one with 10
                // health wanted at 12 keeps a scale of 1 and stays at 10.
                var (healthScale, damageScale, _) = Ambush.ScalesFor(id, born.HealthPoints, born.DamagePoints);
                var (wanted, damage) = Ambush.Measure(id);
                if (MathF.Abs(born.HealthPoints * healthScale - MathF.Min(wanted, born.HealthPoints)) > 0.01f
                    || MathF.Abs(born.DamagePoints * damageScale - MathF.Min(damage, born.DamagePoints)) > 0.01f)
                    return Say($"    {id} comes out at {born.HealthPoints * healthScale:F1} health and {born.DamagePoints * damageScale:F1} a blow");
            }
            // Brought down only - a weaker design keeps what it has.
            var (kept, keptDamage, keptSpeed) = Ambush.ScalesFor("blacksmith_2", 6f, 1f);
            if (kept != 1f || keptDamage != 1f || keptSpeed != 1f) return Say("    a weaker design was scaled up");
            // Measure returns a (health, damage) tuple, compared by value against each design's
            // fixed pair.
            if (Ambush.Measure("settler") != (12f, 0f) || Ambush.Measure("blacksmith_2") != (18f, 1f)
                || Ambush.Measure("bandit") != (24f, 1f))
                return Say("    the bandits are not 12 and 0, 18 and 1, 24 and 1 - the Gamemaker's blows lighter by one twice over");
            var items = new ItemDatabase(Paths.Items);
            items.Load();
            if (items.Find("steel_jaeger_rifle") is null)
                return Say("    no steel_jaeger_rifle for the rifleman");
            if (mobs.Find("wren_father") is null) return Say("    no Bram");
            var music = Path.Combine(Paths.Music, "story/The Bullet Strikes.mp3");
            if (!File.Exists(music)) return Say("    no song at " + music);
            using var song = new NAudio.Wave.AudioFileReader(music);
            var length = (float)song.TotalTime.TotalSeconds;
            // Under 80 s fails outright. 0.52 × length > 32 needs more than about 61.5 s, and the
            // second condition needs 56 s, so any song that passes the 80 s test meets both.
            if (length < 80f) return Say($"    the song runs {length:F0} s");
            return length * 0.52f > 32f
                && length * 0.7f + 1.8f <= length - 15f
                || Say($"    a {length:F0} s song leaves no room for the squad, or for the captain alone after Bram's latest");
        });

        // Checks the bandit_helm item: head slot, an all-leather forge drawing of more than 100
        // cells, and allowed to drop from a ring-one body. It then requires the GameAmbush
        // snippets that empty each bandit's loot and drop the helm from the nearest fleeing
        // bandit, or by the captain when none are left to run.
        fail += Check("the ambush drops nothing but the bandit helm: every bandit's loot emptied as he is stood, the field held to the song's end and the helm falling - once - from the nearest of those who break and run, or lying by the captain with none left to run; the helm is headgear of soft leather a ring-one body may drop", () =>
        {
            var items = new ItemDatabase(Paths.Items);
            items.Load();
            var helm = items.Find("bandit_helm");
            if (helm is null) return Say("    no bandit_helm in the library");
            // The helm must sit in the Head slot and carry an armour-forge drawing of more than
            // 100 cells. The pattern binds that drawing as forgedHelm.
            if (helm.Slot != EquipSlot.Head || helm.ArmourForge is not { Cells.Count: > 100 } forgedHelm)
                return Say("    the bandit helm is not headgear with a drawing");
            // Any cell whose material is neither Leather nor LeatherDark fails the check.
            if (forgedHelm.Cells.Any(c => c.Material is not (ForgeMaterial.Leather or ForgeMaterial.LeatherDark)))
                return Say("    the bandit helm is not all leather");
            // A ring-one body may drop it.
            if (!RingGear.Allowed(helm, 1)) return Say("    a ring-one bandit may not drop the helm");
            var sources = SourceRoot();
            var death = File.ReadAllText(Path.Combine(sources, "Core", "Intro", "GameAmbush.cs"));
            // Every snippet here is looked up in GameAmbush.cs alone.
            foreach (var (snippet, why) in new[]
            {
                // No bandit carries his own loot on the road.
                ("bandit.LootTable = [];", "a bandit drops his own loot"),
                // The helm comes only off the nearest who runs, or lies by the
                // captain with none left to run.
                ("a.Fled.OrderBy(b => WolfPack.FlatMetres(b.Feet, _player.Position)).FirstOrDefault() is { } runner",
                    "the helm does not fall from the nearest of those who run"),
                ("DropTheHelm(a, runner.Feet);", "the helm is lost when the song runs out on the bandits"),
                ("_entities.DropLoose(_player, helm.Clone());", "the helm is lost when none are left standing to run with it"),
            })
                if (!death.Contains(snippet, StringComparison.Ordinal)) return Say($"    {why}: '{snippet}' is gone");
            return true;
        });

        // Stains the library's linen_jacket through JacketBlood.Stained and checks the result cell
        // by cell. The crimson velvet must cover between a twentieth and a third of the cells,
        // only cells exposed on +Z, in the same cells each run, with the shape and the clean
        // drawing unchanged. It must sit under its own id as a quest item, and the source must
        // stain the jacket at the shot and equip it.
        fail += Check("Wren's blood on the jacket she made: at the shot the captain's worn jacket is swapped for one with crimson velvet over part of its front - some of it, never most, only where it faces her, the same every time - under an id of its own, the library's clean jacket untouched, a quest item still", () =>
        {
            var lookup = new ItemDatabase(Paths.Items);
            lookup.Load();
            var clean = lookup.Find("linen_jacket");
            // The clean jacket's drawing is bound as drawing. If it already held crimson velvet,
            // the counts below could not tell the stain from the design.
            if (clean?.ArmourForge is not { } drawing) return Say("    no jacket drawing in the library");
            // The library's jacket has no velvet, or the check proves nothing.
            if (drawing.Cells.Any(c => c.Material == ForgeMaterial.VelvetCrimson))
                return Say("    the library's jacket already wears crimson velvet - the check proves nothing");
            // Stained works on the item; Stain, used further down on the drawing alone, must give
            // the same materials cell for cell.
            var bloodied = Intro.JacketBlood.Stained(clean);
            if (bloodied?.ArmourForge is not { } stained) return Say("    no stained jacket");
            // Part of it, not all: at least a twentieth, at most a third.
            var blood = stained.Cells.Count(c => c.Material == ForgeMaterial.VelvetCrimson);
            // Integer division sets the bounds: a 600-cell jacket needs between 30 and 200 crimson
            // cells.
            if (blood < stained.Cells.Count / 20 || blood > stained.Cells.Count / 3)
                return Say($"    {blood} of {stained.Cells.Count} blocks are blood - not some of it");
            // Only the faces her way get any: no blood cell has a block at its +Z.
            var filled = stained.Cells.Select(c => (c.X, c.Y, c.Z)).ToHashSet();
            // A crimson cell counts as facing her only when its Z is above 0 and no cell sits at Z
            // + 1, so its +Z face is open.
            if (stained.Cells.Any(c => c.Material == ForgeMaterial.VelvetCrimson
                && (c.Z <= 0 || filled.Contains((c.X, c.Y, c.Z + 1)))))
                return Say("    blood on a block that does not face her");
            // Same shape as the clean drawing, the drawing itself untouched.
            if (stained.Cells.Count != drawing.Cells.Count
                || drawing.Cells.Any(c => c.Material == ForgeMaterial.VelvetCrimson))
                return Say("    the clean drawing was changed, or blocks came or went");
            // The same way every time.
            if (!Intro.JacketBlood.Stain(drawing).Cells.Select(c => c.Material)
                .SequenceEqual(stained.Cells.Select(c => c.Material)))
                return Say("    her blood falls differently each time");
            // The stained item keeps the clean one's Name and Quest flag but must carry the id
            // linen_jacket_bloodied.
            if (bloodied.Id != "linen_jacket_bloodied" || bloodied.Id == clean.Id
                || bloodied.Name != clean.Name || !bloodied.Quest)
                return Say("    the stained jacket is not its own quest item of the same name");
            // The shot stains the jacket the captain wears.
            var death = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Intro", "GameAmbush.cs"));
            // StainTheJacket(); must appear after the start of StrikeWren and before the start of
            // WreckTheCar. If WreckTheCar is not found, gone is −1, any found call sits past it,
            // and the check fails.
            var from = death.IndexOf("private void StrikeWren(", StringComparison.Ordinal);
            var put = from < 0 ? -1 : death.IndexOf("StainTheJacket();", from, StringComparison.Ordinal);
            var gone = death.IndexOf("private void WreckTheCar(", StringComparison.Ordinal);
            if (from < 0 || put < 0 || put > gone)
                return Say("    the shot does not stain the jacket");
            var journey = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Intro", "Journey.cs"));
            // The game must call Journey.StainTheWornJacket, and Journey.cs must equip the
            // bloodied jacket, so the stained one replaces the one being worn.
            return death.Contains("Journey.StainTheWornJacket(_player)", StringComparison.Ordinal)
                && journey.Contains("player.Equipment.Equip(bloodied);", StringComparison.Ordinal)
                || Say("    the stained jacket is not the one worn");
        });

        // Shows that the stained jacket asks for no taught skill and can be worn, taken off into
        // the bag and worn again by a fresh Player.
        fail += Check("the stained jacket goes back on: linen and velvet are worn by anyone, so a captain who has learnt nothing takes it off and puts it on again", () =>
        {
            // GearTier.Of gives the tier a material needs; both linen and crimson velvet must need
            // 0.
            if (GearTier.Of(ForgeMaterial.LinenCream) != 0 || GearTier.Of(ForgeMaterial.VelvetCrimson) != 0)
                return Say("    linen or velvet still asks to be taught");
            // The real item: its own drawing, and not one thing in it asks.
            var items = new ItemDatabase(Paths.Items);
            items.Load();
            if (items.Find("linen_jacket") is not { } clean
                || Intro.JacketBlood.Stained(clean) is not { } stained)
                return Say("    no stained jacket");
            // Demands returns a (use, min) tuple when the item asks for something. The positional
            // pattern matches only then, so a null result passes.
            if (GearTier.Demands(stained) is (var use, var min))
                return Say("    the stained jacket asks to " + GearTier.Display(use, min));
            var captain = new Player();
            // A fresh Player must not already know GearUse.Wear at tier 1, or a passing result
            // below would not show that the jacket asks for nothing.
            if (GearTier.Knows(captain, GearUse.Wear, 1))
                return Say("    a new captain already wears leather and wool - the check proves nothing");
            // Worn, off, into the bag, and on again.
            if (!captain.Inventory.TryAdd(stained)) return Say("    the bag would not take it");
            // EquipFromInventory moves the jacket from the bag to the chest. On refusal,
            // GearTier.Refusal gives the reason printed.
            if (!captain.EquipFromInventory(stained)) return Say("    refused: " + GearTier.Refusal(stained));
            if (captain.Equipment.Get(Belnozo.Items.EquipSlot.Chest) != stained)
                return Say("    it is not on the captain's chest");
            // UnequipToInventory must put it back in the bag so that the second EquipFromInventory
            // has something to take.
            if (!captain.UnequipToInventory(EquipSlot.Chest) || !captain.EquipFromInventory(stained))
                return Say("    off and on again, it stayed off");
            return captain.Equipment.Get(Belnozo.Items.EquipSlot.Chest) == stained
                || Say("    off and on again, it is not on the captain's chest");
        });

        fail += Check("a bandit of the ambush hunts the captain wherever they stand in the ring: shouted at from 60 m, far past its sight, it keeps the chase and closes - where a creature that does not hunt gives the same chase up", () =>
        {
            // The wolf kind is copied with an 8 m aggro range, so 60 m is far outside what it
            // would notice on its own.
            var kind = MobKind.Wolf with { AggroRangeMetres = 8f };
            var ground = new FlatStone();
            var captain = new StandIn { Position = new Vector3(0.5f, 65.8f, 0.5f) };

            // Alerts a creature 60 m off and lets it run six seconds: how far it
            // closed, and whether it gave the chase up.
            (float closed, bool escapedHits) Shout(bool hunts)
            {
                // The creature starts 60 m east, on top of the floor, with seed 3 in both runs so
                // only Hunts differs.
                var home = new Vector3(V(60f) + 0.5f, 64f, 0.5f);
                var bandit = new Mob(kind, home, 1, new Random(3)) { Hunts = hunts };
                bandit.Alert();
                var start = WolfPack.FlatMetres(bandit.Feet, captain.Position);
                var escapedHits = false;
                for (var t = 0; t < 360; t++)
                {
                    bandit.Update(ground, Tick, captain, true);
                    // Any single frame spent in Backoff or Patrol marks the chase as given up,
                    // even if the creature resumes it later.
                    if (bandit.State is MobState.Backoff or MobState.Patrol) escapedHits = true;
                }
                // The distance closed is the starting flat metres minus the ending flat metres to
                // the captain.
                return (start - WolfPack.FlatMetres(bandit.Feet, captain.Position), escapedHits);
            }

            // The hunter fails if it ever gave up or closed less than 10 m.
            var (hunterGroundHp, hunterEscapedHits) = Shout(hunts: true);
            if (hunterEscapedHits || hunterGroundHp < 10f)
                return Say($"    a hunting bandit shouted at from 60 m closed {hunterGroundHp:F1} m in 6 s{(hunterEscapedHits ? " and gave the chase up" : "")}");
            // The non-hunter must give up; otherwise the hunter case would show nothing about what
            // Hunts changes.
            var (_, watcherEscapedHits) = Shout(hunts: false);
            if (!watcherEscapedHits) return Say("    a creature that does not hunt kept a chase from 60 m - the check proves nothing");
            return File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Intro", "GameAmbush.cs"))
                       .Contains("bandit.Hunts = true;", StringComparison.Ordinal)
                || Say("    the ambush's bandits do not hunt");
        });

        // Pins Ambush.Survived at the song's end, then requires the snippets that end the ambush
        // when the song is out. Those snippets also run the fleeing bandits off, keep them in the
        // scene's cast so the sweep does not remove them, and leave Flee out of the states counted
        // as a fight for the music.
        fail += Check("the song out - the meter full - is the ambush survived, whoever still stands: they break and run for the grass and are gone, no fight in them for the music, and the quest is done at once", () =>
        {
            // Survived(song, length) holds at 91 of 91 and at 90.9 of 91. It does not hold at 85
            // of 91, nor at 5 with a length of 0.
            if (!Ambush.Survived(91f, 91f) || !Ambush.Survived(90.9f, 91f))
                return Say("    the song's end is not the ambush survived");
            if (Ambush.Survived(85f, 91f) || Ambush.Survived(5f, 0f))
                return Say("    the ambush was survived before the song was out");
            var sources = SourceRoot();
            var death = File.ReadAllText(Path.Combine(sources, "Core", "Intro", "GameAmbush.cs"));
            var game = File.ReadAllText(Path.Combine(sources, "Core", "Intro", "GameStory.cs"));
            var mob = File.ReadAllText(Path.Combine(sources, "Entities", "Mob.cs"));
            var entities = File.ReadAllText(Path.Combine(sources, "Entities", "EntityManager.cs"));
            foreach (var (text, snippet, why) in new[]
            {
                (death, "if (Ambush.Survived(song, length)) SurviveTheAmbush(run, a);", "the full meter does not end the ambush - the bar stays at 100 percent"),
                (death, "RunThemOff(after, dt);", "those who ran are never run off"),
                // Those who ran stay in the scene's cast, out of its sweep.
                (game, "cast.AddRange(a.Fled);", "those who ran vanish on the spot to the scene's sweep"),
                // Running is no fight for the music.
                (mob, "State = MobState.Flee;", "a bandit breaking and running is still in the fight"),
                (entities, "&& m.State is MobState.Chase or MobState.Windup or MobState.Recover);",
                    "a running bandit counts as a fight for the music"),
            })
                if (!text.Contains(snippet, StringComparison.Ordinal)) return Say($"    {why}: '{snippet}' is gone");
            return true;
        });

        // Pins Ambush.Guarding: a blow on the squad counts at any distance, and standing close
        // counts only while the squad has men up. It bounds the shooter's latest ball by the
        // song's length, then requires the snippets that send, aim and fire the shooter and keep
        // him out of both sweeps.
        fail += Check("a captain guarding Bram - a blow on the squad, or stood by him while it is up - brings the shooter: a rifleman out of the grass inside the ring who aims long enough to be seen and whose ball kills him, well before the song's end even at his latest; stood by him with no squad out is no guard", () =>
        {
            // What counts: a blow, or standing by Bram while a squad is up -
            // never from across the ring.
            if (!Ambush.Guarding(struckTheSquad: true, captainToFatherMetres: 30f, squadStanding: 0))
                return Say("    a blow on the squad is not guarding him");
            // Guarding holds for a blow on the squad from 30 m, or for standing 4 m off with two
            // of the squad up. It does not hold at 4 m with none up, nor at 7.5 m with three up.
            if (!Ambush.Guarding(struckTheSquad: false, captainToFatherMetres: 4f, squadStanding: 2))
                return Say("    standing by him as the squad comes is not guarding him");
            if (Ambush.Guarding(struckTheSquad: false, captainToFatherMetres: 4f, squadStanding: 0))
                return Say("    standing by him with no squad out counted as guarding");
            if (Ambush.Guarding(struckTheSquad: false, captainToFatherMetres: 7.5f, squadStanding: 3))
                return Say("    guarding him from across the ring");
            // At his latest the shooter's ball still leaves the song's last
            // fifteen seconds.
            using var song = new NAudio.Wave.AudioFileReader(
                Path.Combine(Paths.Music, "story/The Bullet Strikes.mp3"));
            var length = (float)song.TotalTime.TotalSeconds;
            // The same bound as earlier on the real song: 0.7 × length + 1.8 must leave the last
            // fifteen seconds.
            if (length * 0.7f + 1.8f > length - 15f) return Say("    at his latest the shooter's ball comes in the song's last seconds");
            var sources = SourceRoot();
            var death = File.ReadAllText(Path.Combine(sources, "Core", "Intro", "GameAmbush.cs"));
            var game = File.ReadAllText(Path.Combine(sources, "Core", "Intro", "GameStory.cs"));
            foreach (var (text, snippet, why) in new[]
            {
                (death, "&& (Ambush.Guarding(a.SquadStruck, WolfPack.FlatMetres(_player.Position, bram.Feet), a.Squad.Count)",
                    "guarding him does not send the shooter"),
                (death, "if (a.Squad.Any(b => ReferenceEquals(b.LastAttacker, _player))) a.SquadStruck = true;", "a blow on the squad is not seen"),
                (death, "AimTheShooter(run, a, dt);", "the shooter never aims"),
                (death, "FatherFalls(run, a, cutDown: false, shotSeen: true);", "the shooter's ball does not kill him"),
                (death, "if (a.Shooter is { } shooter) keep.Add(shooter);", "the fight's own sweep sends the shooter away"),
                (game, "if (a.Shooter is { } shooter) cast.Add(shooter);", "the scene's sweep sends the shooter away"),
            })
                if (!text.Contains(snippet, StringComparison.Ordinal)) return Say($"    {why}: '{snippet}' is gone");
            return true;
        });

        // Loads the animation clips and samples their channels at the start (0) and the end (1).
        // It checks the lying clips end at the right Flip angle and hold it, and that the bed
        // clips lay the body face up and bring it back to 0. It also checks that rifle-rise and
        // the grass clips move Bob and Roll as the description sets out.
        fail += Check("the road's clips: Bram's collapse and Wren's from her bench end lying and stay lying; the rifleman rises out of the grass and cocks his head to the stock; the men in the grass crouch and rise; the captain lies down in the big bed and gets up out of it", () =>
        {
            AnimationLibrary.Load(Path.Combine(Paths.ContentRoot, "animations"));
            foreach (var (name, angle) in new[] { ("collapse", MathF.PI / 2f), ("collapse-seated", MathF.PI / 2f),
                ("bed-liedown", -MathF.PI / 2f) })
            {
                var clip = AnimationLibrary.TryGet(name);
                if (clip is null) return Say("    no " + name);
                if (!clip.Hold) return Say("    " + name + " does not hold its last pose");
                // Channel.Flip must be 0 at the start and π/2 at the end (−π/2 for bed-liedown),
                // within 0.05. Hold keeps the last pose once the clip ends.
                if (MathF.Abs(ClipSampler.Sample(clip, 1f)[Channel.Flip] - angle) > 0.05f) return Say("    " + name + " does not end lying");
                if (MathF.Abs(ClipSampler.Sample(clip, 0f)[Channel.Flip]) > 0.05f) return Say("    " + name + " does not start stood");
            }
            // In the big bed the captain lies on his back, his face up.
            var liedown = AnimationLibrary.TryGet("bed-liedown")!;
            // Turns +X through the tumble built from the final Flip angle. The result's Y must be
            // at least 0.9, meaning that axis points up.
            var faceDown = Vector3.TransformNormal(Vector3.UnitX,
                CharacterRig.Tumble(ClipSampler.Sample(liedown, 1f)[Channel.Flip], 0f, 0f));
            if (faceDown.Y < 0.9f) return Say($"    the captain lies in the big bed with the face to {faceDown} - not up");
            // ...and gets up out of it from lying on his back, with no dust.
            var getUp = AnimationLibrary.TryGet("bed-getup");
            // bed-getup must start at −π/2, the angle bed-liedown ends at, end at 0, and hold its
            // last pose.
            if (getUp is not { Hold: true }
                || MathF.Abs(ClipSampler.Sample(getUp, 0f)[Channel.Flip] + MathF.PI / 2f) > 0.05f
                || MathF.Abs(ClipSampler.Sample(getUp, 1f)[Channel.Flip]) > 0.05f)
                return Say("    the captain does not get up out of the bed from lying on the back");
            // No Puff event may be in the get-up clip.
            if (getUp.Events.Any(e => e.Kind == Belnozo.Animation.EventKind.Puff))
                return Say("    getting out of bed throws up dust");
            var rise = AnimationLibrary.TryGet("rifle-rise");
            // rifle-rise starts with Bob below −0.4 and ends within 0.01 of 0.
            if (rise is null || ClipSampler.Sample(rise, 0f)[Channel.Bob] >= -0.4f
                || MathF.Abs(ClipSampler.Sample(rise, 1f)[Channel.Bob]) > 0.01f)
                return Say("    the rifleman does not rise out of the grass");
            // Roll must be within 0.01 of 0 halfway through and at least 0.1 in size at the end.
            if (MathF.Abs(ClipSampler.Sample(rise, 1f)[Channel.Roll]) < 0.1f
                || MathF.Abs(ClipSampler.Sample(rise, 0.5f)[Channel.Roll]) > 0.01f)
                return Say("    the rifleman's head is not cocked to his aim - or is cocked before he has risen");
            // The men in the grass crouch down in it and rise out of it.
            var crouch = AnimationLibrary.TryGet("grass-crouch");
            var riseFromGrass = AnimationLibrary.TryGet("grass-rise");
            // grass-crouch must hold and end with Bob below −0.4. grass-rise must hold, start
            // below −0.4 and end within 0.01 of 0.
            if (crouch is not { Hold: true }
                || ClipSampler.Sample(crouch, 1f)[Channel.Bob] >= -0.4f
                || riseFromGrass is not { Hold: true }
                || ClipSampler.Sample(riseFromGrass, 0f)[Channel.Bob] >= -0.4f
                || MathF.Abs(ClipSampler.Sample(riseFromGrass, 1f)[Channel.Bob]) >= 0.01f)
                return Say("    the men in the grass do not crouch in it and rise out of it");
            return true;
        });

        // Checks StoryRide.NearestOn, LengthOf and RoadStretch on a road from (0,0) to (100,0) to
        // (100,100), with ground heights 60, 70 and 80 at its three points. Heights between points
        // are graded linearly, and stretches stand one block over the graded height.
        fail += Check("the road to a village: the point of a road's line nearest a place, and a stretch of it driven either way on the road's own surface - its graded height, feet on the block over it - from there for a length", () =>
        {
            var road = new[] { new Vector2(0f, 0f), new Vector2(100f, 0f), new Vector2(100f, 100f) };
            var ground = new[] { 60f, 70f, 80f };
            // (50,8) is nearest the first segment at 50 along and 8 off, where the height runs
            // halfway from 60 to 70, giving 65.
            var (along, off, height) = StoryRide.NearestOn(road, ground, new Vector2(50f, 8f));
            if (MathF.Abs(along - 50f) > 0.01f || MathF.Abs(off - 8f) > 0.01f || MathF.Abs(height - 65f) > 0.01f)
                return Say($"    nearest at {along:F1} along, {off:F1} off, {height:F1} high");
            // (110,150) lies past the end, so its nearest point is the end, at 200 along.
            var (past, _, _) = StoryRide.NearestOn(road, ground, new Vector2(110f, 150f));
            if (MathF.Abs(past - 200f) > 0.01f) return Say("    a place past the end is not at its end");
            if (MathF.Abs(StoryRide.LengthOf(road) - 200f) > 0.01f) return Say("    the road's length is wrong");
            // From 50 along, forward 100: the stretch starts at (50,66,0), which is 65 plus one;
            // it passes the corner at (100,71,0) and ends at (100,76,50), which is 75 plus one.
            var stretch = StoryRide.RoadStretch(road, ground, 50f, 1, 100f);
            if (stretch[0] != new Vector3(50f, 66f, 0f) || stretch[^1] != new Vector3(100f, 76f, 50f)
                || !stretch.Contains(new Vector3(100f, 71f, 0f)))
                return Say("    the stretch on runs " + string.Join(" ", stretch));
            // From 150 along, direction −1, for 100: the same stretch is run back, from
            // (100,76,50) to (50,66,0).
            var back = StoryRide.RoadStretch(road, ground, 150f, -1, 100f);
            if (back[0] != new Vector3(100f, 76f, 50f) || back[^1] != new Vector3(50f, 66f, 0f))
                return Say("    the stretch back runs " + string.Join(" ", back));
            // From 190 along, forward 100 would reach 290. The stretch must stop at the end
            // instead, at (100,81,100).
            var end = StoryRide.RoadStretch(road, ground, 190f, 1, 100f);
            return end[^1] == new Vector3(100f, 81f, 100f) || Say("    a stretch runs past the road's end");
        });

        // Reads the game's source files and requires one exact snippet each for every piece of
        // story wiring listed in the description. Each reason says what the snippet does, and is
        // printed with "no longer" when the snippet is gone.
        fail += Check("the game plays it all: the supper, the journey and the ambush ticked with the quests; the dialog box's story line; the story's own E before any other and its prompt first; the wagon and the ring kept after the step; the ambush's respawn first; the meter drawn; the oven carried and taught; the range's fire and steam", () =>
        {
            var root = SourceRoot();
            // Read joins the source root with the given folder and file names and returns the
            // file's text.
            string Read(params string[] parts) => File.ReadAllText(Path.Combine(new[] { root }.Concat(parts).ToArray()));
            var game = Read("Core", "Game.cs");
            var shore = Read("Core", "Intro", "GameShore.cs");
            var oven = Read("Core", "OvenScreen.cs");
            var ambush = Read("Core", "Intro", "GameAmbush.cs");
            var journey = Read("Core", "Intro", "GameJourney.cs");
            var entities = Read("Entities", "EntityManager.cs");
            // The first missing snippet ends the check, so later ones are not reported in the same
            // run.
            foreach (var (text, snippet, why) in new[]
            {
                (shore, "TickSupper(dt);", "the supper is ticked"),
                (shore, "TickJourney(dt);", "the journey is ticked"),
                (shore, "RestoreJourney(save);", "the journey comes back from a save"),
                (shore, "data.Ambush = _savedAmbush;", "the ambush's place goes into the save"),
                (game, "_dialogue.StoryOffer = person => StoryLineFor(person)?.Line;", "the dialog box asks the story for its line"),
                // E opens the story's own talks first.
                (game, "if (StoryUse() is { } storyUse)", "E asks the story first"),
                (game, "StoryUse()?.Prompt ?? _sightedVillager?.Prompt", "the HUD offers the story's E first"),
                (game, "KeepToTheWagon();", "the wagon keeps its rider after the step"),
                (game, "KeepToTheArena();", "the ring keeps the captain after the step"),
                // A death in the road ambush wakes in its ring.
                (game, "_player.Respawn(AmbushRespawnAnchor() ??", "a death in the ambush wakes in its ring"),
                (game, "DrawAmbushMeter(uiWidth, uiHeight);", "the meter is drawn"),
                (game, "UpdateGameplay(dt * StoryTimeScale);", "the world runs at the story's time"),
                // The oven lesson is given with the oven as it opens.
                (game, "OvenOpenedForTheStory(oven);", "the oven lesson is offered as an oven opens"),
                (game, "_ovenScreen.Took += OvenTookForTheStory;", "the cooked meat taken finishes the quest"),
                (game, "_ovenScreen.OnPointerDown(", "the oven takes a press"),
                (game, "_ovenScreen.OnPointerUp(", "the oven takes a let-go"),
                (game, "QueueRangeFires();", "the ranges' fires are queued"),
                (game, "TickRangeSteam(dt);", "the ranges' pots steam"),
                (oven, "if (_lesson is { } lesson) DrawLesson(lesson, player);", "the oven draws its lesson"),
                (ambush, "_music.Hushed = true;", "the road's cutscene is not silent before the song"),
                // The field is held at six until the song is out.
                (ambush, "if (!Ambush.Survived(song, length) && Ambush.ArrivalDue(OnTheField(a), a.FightClock, a.LastArrivalAt)) SendArrival(a);",
                    "the field is not held - a bandit cut down is not answered, or one comes after the song"),
                (ambush, "=> a.Bandits.Count + a.Squad.Count", "Bram's killers do not count among the six"),
                (ambush, "StandTheField(a, Ambush.OpeningSize);", "a fight begun again stands no opening"),
                (ambush, "_music.ForgetTheFight();", "a won fight lets the song go into a stab of the fight track"),
                (ambush, "a.AftermathQuiet = Ambush.AftermathQuietSeconds;", "the win does not start the aftermath's quiet"),
                (ambush, "if (songOver) after.SongPlaysOut = false;", "the aftermath's quiet never ends with the song"),
                // The bandits stepping out are filmed from where they can be seen.
                (ambush, "if (IsCameraBlocked(place) || machines.Any(m => NearMachine(m, place, V(0.8f)))) continue;",
                    "the bandits stepping out can be filmed from inside the car"),
                (ambush, "int sees = chests.Count(c => WolfPack.ClearLine(place, c, IsCameraBlocked, V(0.3f)) && !MachineInTheWay(place, c, machines));",
                    "the bandits stepping out are filmed from wherever, seen or not"),
                (ambush, "if (_storyFarm is { } farm && VillageRoad(farm) is { } road)", "the road is not a village's"),
                (ambush, "else if (a.Beat == DriveBeat.Emerge && t - a.BeatAt >= Ambush.EmergeSeconds) next = DriveBeat.Jump;",
                    "the bandits do not step out after BANDITS!"),
                (ambush, "DriveBeat.Emerge => EmergeShot(run, a, dt),", "the bandits stepping out are not filmed"),
                (entities, "if (mob.Scripted) return;", "a story-held rifleman's aim is lowered under him"),
                (ambush, "a.Kit = CaptainsKit.Take(_player);", "the ambush does not take the captain's kit as the fight begins"),
                (ambush, "a.Kit ??= CaptainsKit.Take(_player);", "an ambush fight from a save takes no kit"),
                (ambush, "StandTheKitBack(\"the road ambush\", a.Kit);", "a death in the ambush does not put the captain's kit back (the loot picked up in the fight is kept)"),
                // The big bed: lying down, the held steps given after a save,
                // the morning in bed and getting up.
                (journey, "LayInTheBed(run, lying: false);", "the captain does not lie down in the big bed"),
                (journey, "if (_cutscene is null && _quests.Next?.Id == Quests.SleepId) _quests.Give();",
                    "a save from her talk leaves SLEEP held back for good"),
                (journey, "if (!_layMorningPending && _cutscene is null && _quests.Next?.Id == Quests.BoardTheWagonId) _quests.Give();",
                    "a save from the morning leaves GET IN THE WAGON held back for good"),
                (journey, "LayInTheBed(run, lying: true);", "the morning does not find the captain in bed"),
                (journey, "_storyFacing = _player.Facing;", "the big bed does not hold the captain turned to its foot"),
                (game, "if (_storyFacing is { } storyFacing) _facingYaw = storyFacing;",
                    "the sleeper is turned to the story camera's look - and lies face down"),
                (journey, "if (AnimationLibrary.TryGet(Journey.GetUpClip) is { } getUp) _player.Animation.Start(getUp);",
                    "the captain does not get up out of the bed"),
            })
                if (!text.Contains(snippet, StringComparison.Ordinal)) return Say($"    {why} no longer: '{snippet}' is gone");
            return true;
        });

        // Runs Journey.HandTheJacket on four captains: one with no jacket, one carrying it, one in
        // other chest armour, and one already wearing it clean or stained. Each must end with
        // exactly one jacket on the chest. It also pins that StainTheWornJacket stains once and
        // leaves a merely carried jacket alone while HasTheJacket still counts it.
        fail += Check("WREN'S JACKET is handed over by ONE rule, on whichever copy of the captain the story plays on - the game's scene and (online) the server's character: a captain with none is GIVEN it, worn on the chest; one who carries it has THAT put on; one who wears it (clean or with her blood) is left as they are; another chest piece goes into the bag - and never a second jacket, however often the hand-over is played", () =>
        {
            var items = new ItemDatabase(Paths.Items);
            items.Load();
            var jacket = items.Find("linen_jacket");
            if (jacket is null) return Say("    no jacket in the library");
            // A captain with none is given it, and not again.
            var bare = new Player();
            // HandTheJacket returns a short text saying what it did, or null; null is printed as
            // none.
            var first = Journey.HandTheJacket(bare, jacket) ?? "none";
            var second = Journey.HandTheJacket(bare, jacket) ?? "none";
            // Wearing shows the chest id and a count of jackets in bag and equipment together, so
            // "linen_jacket x1" means worn on the chest with no second copy anywhere.
            if (first != "given" || second != "already worn" || Wearing(bare) != "linen_jacket x1")
                return Say($"    a captain with none: {first}, then {second}, {Wearing(bare)}");
            // One who carries it has that one put on.
            var carrying = new Player();
            carrying.Inventory.TryAdd(jacket.Clone());
            var put = Journey.HandTheJacket(carrying, jacket) ?? "none";
            if (put != "the captain's own put on" || Wearing(carrying) != "linen_jacket x1"
                || carrying.Inventory.Items.Any(Journey.IsTheJacket))
                return Say("    a captain carrying one: " + put + ", " + Wearing(carrying));
            // Another chest piece goes into the bag.
            var other = items.All
                .Where(i => i.Category == ItemCategory.Armour && i.Slot == EquipSlot.Chest
                    && !Journey.IsTheJacket(i) && GearTier.Allows(new Player(), i))
                .OrderBy(i => i.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            // other is the first chest armour, by ordinal id, that is not the jacket and that a
            // new Player may wear. Ordering keeps the choice the same from run to run.
            if (other is null) return Say("    no other chest piece a new captain may wear, to dress a captain in");
            var dressed = new Player();
            dressed.Equipment.Equip(other.Clone());
            Journey.HandTheJacket(dressed, jacket);
            // The jacket must be on the chest and the displaced piece in the bag, found by id.
            if (Wearing(dressed) != "linen_jacket x1" || !dressed.Inventory.Items.Any(i => i.Id == other.Id))
                return Say($"    a captain in another chest piece: {Wearing(dressed)}, the old piece in the bag {dressed.Inventory.Items.Any(i => i.Id == other.Id)}");
            // The worn jacket is stained once, and a stained one is left as it is.
            var stained = new Player();
            Journey.HandTheJacket(stained, jacket);
            // The first StainTheWornJacket must return something and the second null, so a stained
            // jacket is not stained again. The chest must then show linen_jacket_bloodied x1.
            if (Journey.StainTheWornJacket(stained) is null || Journey.StainTheWornJacket(stained) is not null
                || Wearing(stained) != "linen_jacket_bloodied x1")
                return Say("    the stain: " + Wearing(stained));
            if (Journey.HandTheJacket(stained, jacket) != "already worn" || Wearing(stained) != "linen_jacket_bloodied x1")
                return Say("    a bloodied jacket was handed a clean one besides: " + Wearing(stained));
            // One only carried is not stained, but is counted.
            var carried = new Player();
            carried.Inventory.TryAdd(jacket.Clone());
            // A carried jacket must not be stained, and HasTheJacket must still count it.
            return Journey.StainTheWornJacket(carried) is null && Journey.HasTheJacket(carried)
                || Say("    a jacket that is only carried was stained, or not counted");
        });

        // Reads GameJourney.cs and isolates the road-again branch of TickBoard. It must call
        // BoardTheWagon and must not call BeginDrive. StoryFacts must place Board on the farm
        // scene and Jacket and Drive on the road scene. A save already at survive_the_ambush must
        // refuse to complete board_the_wagon again and must rebuild on the road, in the fight.
        fail += Check("the ride BEGUN AGAIN - from a save taken on the road, or online after a leave in it - begins as the first did: the captain into the wagon, WREN'S JACKET handed over (the captain wears it already: the scene always plays, and makes no second), and only then the road - so the road scene is entered at the yard, as the first ride entered it, before the drive's cut-away (a ride that began the drive from the farm's scene put the captain 4 km off under the farm's scene and was refused PositionRefused, struck every four seconds, for the length of the ride)", () =>
        {
            // CRLF is replaced with LF so the closing-brace search below matches whichever line
            // endings the file was saved with.
            var journey = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Intro", "GameJourney.cs")).Replace("\r\n", "\n");
            var from = journey.IndexOf("if (_rideAgainPending && run.Wagon is not null && run.Car is not null && !_layMorningPending && FreeForTheStory())", StringComparison.Ordinal);
            if (from < 0) return Say("    the road-again branch of TickBoard is gone");
            // The branch runs from its opening condition to the first line holding only a closing
            // brace at four spaces' indent.
            var to = journey.IndexOf("\n    }\n", from, StringComparison.Ordinal);
            var branch = journey.Substring(from, to - from);
            if (!branch.Contains("BoardTheWagon(run);", StringComparison.Ordinal))
                return Say("    the ride begun again does not hand the jacket over first (BoardTheWagon)");
            if (branch.Contains("BeginDrive(run);", StringComparison.Ordinal))
                return Say("    the ride begun again begins the drive from the farm's scene, with no hand-over to enter the road scene at the yard");
            // The wagon's step is the farm's scene; the hand-over and the drive the road's.
            var board = new StoryFacts { Journey = JourneyStage.Board };
            var handOver = new StoryFacts { Journey = JourneyStage.Jacket };
            var drive = new StoryFacts { Journey = JourneyStage.Drive };
            // Scene() names the scene for a journey stage: Board must be "farm", and Jacket and
            // Drive must both be "road".
            if (board.Scene() != "farm" || handOver.Scene() != "road" || drive.Scene() != "road")
                return Say($"    the scenes of Board/Jacket/Drive are {board.Scene()}/{handOver.Scene()}/{drive.Scene()}");
            // A save past the wagon's step: the hand-over's end completes nothing
            // again, and the save comes back on the road, into the fight.
            var keeper = new QuestKeeper();
            // Step 5 of BACK ON YOUR FEET is survive_the_ambush, so board_the_wagon lies behind
            // it. Complete must return false and leave the Step and Next unchanged.
            keeper.RestoreFrom([
                new SavedQuest { Id = "shipwrecked", Step = -1, Paid = true },
                new SavedQuest { Id = "back_on_your_feet", Step = 5, Waiting = true },
            ]);
            if (keeper.Complete("board_the_wagon", true) || keeper.Step != 5 || keeper.Next?.Id != "survive_the_ambush")
                return Say("    the hand-over's end completed a step that was done already");
            // RestoredOnTheRoad must hold for this keeper, and Journey.Restored must open at
            // Fight.
            return Journey.RestoredOnTheRoad(keeper, false) && Journey.Restored(keeper) is { Stage: JourneyStage.Fight }
                || Say("    a save on the road does not come back as the road again from the yard");
        });

        // Drives StoryGoods directly. board_the_wagon must pay once and survive_the_ambush must
        // stain. Hand must give the jacket once and then stain it. CatchUp must give a jacket only
        // to characters at or past the step, mark the step paid only when something was given or
        // already carried, and pass a displaced chest piece to the callback when the bag is full.
        fail += Check("the step GET IN THE WAGON hands the jacket over on the server's character by the same rule, once - and the ambush's step stains it - and a character past the step without it is caught up, once: StoryGoods.Hand, PaysOnce, CatchUp (the server's own checks run it over the wire: selftest jacket)", () =>
        {
            var items = new ItemDatabase(Paths.Items);
            items.Load();
            if (items.Find("linen_jacket") is null) return Say("    no jacket in the library");
            // PaysOnce and Stains tie the jacket to exactly these steps: boarding pays and does
            // not stain, and the ambush's step stains.
            if (!StoryGoods.PaysOnce(StoryKind.Step, "board_the_wagon") || !StoryGoods.Stains(StoryKind.Step, "survive_the_ambush")
                || StoryGoods.Stains(StoryKind.Step, "board_the_wagon"))
                return Say("    the jacket's steps are not the ones that pay and stain");
            // The step hands it over once, and the ambush's step stains it.
            var captain = new Player();
            // Hand returns the lines it handed out. One line and the jacket on the chest are
            // expected the first time.
            var handed = StoryGoods.Hand(captain, StoryKind.Step, "board_the_wagon", items, null, true);
            if (handed.Count != 1 || captain.Equipment.Get(EquipSlot.Chest)?.Id != "linen_jacket")
                return Say($"    GET IN THE WAGON handed {handed.Count} lines, the chest wears {captain.Equipment.Get(EquipSlot.Chest)?.Id}");
            if (StoryGoods.Hand(captain, StoryKind.Step, "board_the_wagon", items, null, true).Count != 0)
                return Say("    a second hand-over handed a second jacket");
            // With the last argument false, Hand must give nothing even to a bare captain.
            if (StoryGoods.Hand(new Player(), StoryKind.Step, "board_the_wagon", items, null, false).Count != 0)
                return Say("    a step that paid before handed the jacket again");
            // The ambush's step must swap the worn jacket for the bloodied one and leave no clean
            // copy in the bag.
            var stainedLines = StoryGoods.Hand(captain, StoryKind.Step, "survive_the_ambush", items, null, true);
            if (stainedLines.Count != 1 || captain.Equipment.Get(EquipSlot.Chest)?.Id != "linen_jacket_bloodied"
                || captain.Inventory.Items.Any(i => i.Id == "linen_jacket"))
                return Say($"    the ambush's step: {stainedLines.Count} lines, the chest wears {captain.Equipment.Get(EquipSlot.Chest)?.Id}");

            // An empty source of nearby items, passed to every CatchUp here, so only the
            // character's own bag and chest count.
            Func<IEnumerable<ItemDefinition>> nothingAround = () => Array.Empty<ItemDefinition>();
            // A character whose first quest is paid, at the given step of the second.
            QuestKeeper Keeper(SavedQuest back)
            {
                var keeper = new QuestKeeper();
                // The first quest is saved as finished and paid (Step −1), and the second is
                // restored at the given step.
                keeper.RestoreFrom([new SavedQuest { Id = "shipwrecked", Step = -1, Paid = true }, back]);
                return keeper;
            }

            // Past the step with no jacket: caught up, once.
            var atTheAmbush = Keeper(new SavedQuest { Id = "back_on_your_feet", Step = 5, Waiting = true });
            var late = new Player();
            // Step 5, waiting, is the ambush's turn. CatchUp must hand one jacket onto the chest
            // and mark board_the_wagon paid; a second call must hand nothing.
            if (StoryGoods.CatchUp(late, atTheAmbush, nothingAround, items, null).Count != 1
                || late.Equipment.Get(EquipSlot.Chest)?.Id != "linen_jacket"
                || !atTheAmbush.StepPaid("back_on_your_feet", "board_the_wagon"))
                return Say("    a character past the step with no jacket was not caught up");
            if (StoryGoods.CatchUp(late, atTheAmbush, nothingAround, items, null).Count != 0)
                return Say("    the catch-up handed a second jacket");
            // One who carries a jacket is left as they are, and the step is paid.
            var carrier = new Player();
            carrier.Inventory.TryAdd(items.Find("linen_jacket")!.Clone());
            var carried = Keeper(new SavedQuest { Id = "back_on_your_feet", Step = 5, Waiting = true });
            // A captain who carries a jacket gets nothing new, keeps one jacket in the bag and an
            // empty chest, but the step must still be marked paid.
            if (StoryGoods.CatchUp(carrier, carried, nothingAround, items, null).Count != 0
                || carrier.Inventory.Items.Count(Journey.IsTheJacket) != 1
                || carrier.Equipment.Get(EquipSlot.Chest) != null)
                return Say("    a captain carrying a jacket was handed another, or had theirs put on");
            if (!carried.StepPaid("back_on_your_feet", "board_the_wagon"))
                return Say("    the step was not marked paid for a captain who carries a jacket already (it would be decided again at every sign-in)");
            // Not yet at the step: nothing.
            foreach (var step in new[] { 3, 4 })
            {
                // Steps 3 and 4 are before board_the_wagon. Nothing is handed, the chest stays
                // empty, and the step stays unpaid.
                var early = new Player();
                var before = Keeper(new SavedQuest { Id = "back_on_your_feet", Step = step });
                if (StoryGoods.CatchUp(early, before, nothingAround, items, null).Count != 0
                    || early.Equipment.Get(EquipSlot.Chest) != null
                    || before.StepPaid("back_on_your_feet", "board_the_wagon"))
                    return Say($"    a character on step {step} of BACK ON YOUR FEET, not yet past GET IN THE WAGON, was caught up to its jacket");
            }
            // The quest over: the stained jacket.
            var done = new Player();
            var over = Keeper(new SavedQuest { Id = "back_on_your_feet", Step = -1, Paid = true });
            // With the second quest over (Step −1), the catch-up gives the stained jacket, worn.
            if (StoryGoods.CatchUp(done, over, nothingAround, items, null).Count != 1
                || done.Equipment.Get(EquipSlot.Chest)?.Id != "linen_jacket_bloodied")
                return Say("    a character whose quest is over was not handed the stained jacket");
            // Captains in armour, with room in the bag and without.
            var armour = items.All
                .Where(i => i.Category == ItemCategory.Armour && i.Slot == EquipSlot.Chest
                    && !Journey.IsTheJacket(i) && GearTier.Allows(new Player(), i))
                .OrderBy(i => i.Id, StringComparer.Ordinal)
                .FirstOrDefault();
            // The filler is any item that is not stackable, not a material and not the chosen
            // armour, so each copy takes a bag slot of its own.
            var filler = items.All.FirstOrDefault(i => !i.Stackable && i.Category != ItemCategory.Material && i.Id != armour?.Id);
            if (armour is null || filler is null)
                return Say("    no chest piece and filler in the library for the armour cases");
            var armoured = new Player();
            armoured.Equipment.Equip(armour.Clone());
            var armouredOver = Keeper(new SavedQuest { Id = "back_on_your_feet", Step = -1, Paid = true });
            // Quest over and armour worn: the armour stays on, exactly one bloodied jacket goes
            // into the bag, and the step is paid.
            if (StoryGoods.CatchUp(armoured, armouredOver, nothingAround, items, null).Count != 1
                || armoured.Equipment.Get(EquipSlot.Chest)?.Id != armour.Id
                || armoured.Inventory.Items.Count(i => i.Id == "linen_jacket_bloodied") != 1
                || !armouredOver.StepPaid("back_on_your_feet", "board_the_wagon"))
                return Say("    a captain whose quest is over and who wears armour was stripped of it, or not handed the stained keepsake in the bag");
            var full = new Player();
            full.Equipment.Equip(armour.Clone());
            // TryAdd is repeated until the bag refuses, leaving it full.
            while (full.Inventory.TryAdd(filler.Clone())) { }
            var fullOver = Keeper(new SavedQuest { Id = "back_on_your_feet", Step = -1, Paid = true });
            // With a full bag and the quest over, nothing may be handed and the step stays unpaid.
            // The armour stays on, no jacket appears anywhere, and Stranded stays empty.
            if (StoryGoods.CatchUp(full, fullOver, nothingAround, items, null).Count != 0
                || full.Equipment.Get(EquipSlot.Chest)?.Id != armour.Id
                || Journey.HasTheJacket(full)
                || fullOver.StepPaid("back_on_your_feet", "board_the_wagon")
                || full.Stranded.Count != 0)
                return Say("    a captain with a full bag was handed a jacket, stripped, or had the step marked though nothing was given");
            // At the ambush's turn with a full bag: the jacket worn, the piece it
            // displaced handed on.
            var fullAtTheAmbush = new Player();
            fullAtTheAmbush.Equipment.Equip(armour.Clone());
            while (fullAtTheAmbush.Inventory.TryAdd(filler.Clone())) { }
            // displaced collects whatever CatchUp passes to the callback, here displaced.Add.
            var displaced = new List<ItemDefinition>();
            var turn = Keeper(new SavedQuest { Id = "back_on_your_feet", Step = 5, Waiting = true });
            // At the ambush's turn with a full bag, the jacket goes on the chest. The armour it
            // replaces must reach the callback, exactly once, with nothing stranded and nothing on
            // the ground.
            return StoryGoods.CatchUp(fullAtTheAmbush, turn, nothingAround, items, displaced.Add).Count == 1
                && fullAtTheAmbush.Equipment.Get(EquipSlot.Chest)?.Id == "linen_jacket"
                && displaced.Count == 1 && displaced[0].Id == armour.Id
                && fullAtTheAmbush.Stranded.Count == 0 && fullAtTheAmbush.Ground == null
                || Say("    a captain at the ambush's turn with a full bag was not handed the jacket worn, or the piece it displaced was lost");
        });

        return fail;
    }

    /// <summary>The story's source directory, found from the test build's output.</summary>
    private static string SourceRoot()
    {
        // Walks up from the build output until the folder holding Belnozo.slnx is found; if
        // none is, the path falls back to the working directory, and the source-reading checks
        // then fail on a missing file rather than here.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx")))
            dir = dir.Parent;
        // The source tree is taken as src/Belnozo under the folder found.
        return Path.Combine(dir?.FullName ?? ".", "src", "Belnozo");
    }

    /// <summary>
    /// Printing and then returning false lets a check end with `return Say(...)`, or with
    /// `condition || Say(...)`, which prints only when the condition is false.
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>Runs one check, reporting a throw as a failure; 1 if it failed.</summary>
    private static int Check(string name, Func<bool> test)
    {
        // Assigned on both paths: the test's own result, or false when it throws.
        bool passed;
        try
        {
            passed = test();
        }
        catch (Exception e)
        {
            Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message);
            // Only the first stack line naming Belnozo is printed, so the report points into
            // the game's code rather than into the runtime's frames.
            var at = (e.StackTrace ?? "").Split(Environment.NewLine)
                .FirstOrDefault(line => line.Contains("Belnozo"))?.Trim();
            if (at is not null) Console.WriteLine("    " + at);
            passed = false;
        }
        // Printed after any reasons from Say or the exception, so each check's detail lines come
        // before its pass or FAIL line.
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }

    /// <summary>How far out the last of a row of men may stand, its far edge and spread taken in.</summary>
    private static float FarthestStand(float far, int count)
        => MathF.Sqrt(MathF.Pow(far + 1.5f, 2f) + MathF.Pow((count - 1) * 0.5f * 2.2f, 2f));

    /// <summary>What the captain wears on the chest, and how many of Wren's jackets they have.</summary>
    private static string Wearing(Player p)
        => $"{p.Equipment.Get(EquipSlot.Chest)?.Id ?? "-"} x{p.Inventory.Items.Count(Journey.IsTheJacket) + p.Equipment.Worn.Count(w => Journey.IsTheJacket(w.Item2))}";

    /// <summary>A stone floor: stone below y 64, air from there up.</summary>
    private sealed class FlatStone : Belnozo.World.IVoxelSource
    {
        /// <summary>
        /// Air from Y 64 up and stone below, so a body's feet rest at 64 everywhere, at any X and
        /// Z.
        /// </summary>
        public Belnozo.World.BlockType GetBlock(int wx, int wy, int wz)
            => wy >= 64 ? Belnozo.World.BlockType.Air : Belnozo.World.BlockType.Stone;
        /// <summary>
        /// Every position reports loaded, so the ground never counts as unavailable to whatever
        /// queries it.
        /// </summary>
        public bool IsLoaded(int wx, int wy, int wz) => true;
    }

    /// <summary>A captain who stands still and takes what comes.</summary>
    private sealed class StandIn : Belnozo.Items.ICombatTarget
    {
        public Vector3 Position { get; set; }
        /// <summary>
        /// Health only goes down: ApplyDamage subtracts the amount, and Heal and AddStatus do
        /// nothing.
        /// </summary>
        public float Health { get; private set; } = 100f;
        public float MaxHealth => 100f;
        public bool IsAlive => Health > 0f;
        public void ApplyDamage(float amount, Vector3 knockback, Belnozo.Items.ICombatTarget? source) => Health -= amount;
        public void Heal(float amount) { }
        public void AddStatus(Items.StatusKind kind, float magnitude, float duration) { }
    }
}
