using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;
using Silk.NET.OpenGL;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    // Meat and cooking: raw meat is not food, a cooked meal goes down over
    // time, and the oven cooks one piece at a time on the wood it holds.
    [System.Serializable]
    private sealed class CookingChecks
    {
        // Animals in the creature library yield meat; slimes, skeletons and
        // people do not.
        internal bool CreatureLibraryDeclaresMeat()
        {
            MobDatabase mobs = new(Paths.Mobs);
            mobs.Load();
            // An empty library would let every check below pass with nothing in it, so it counts
            // as a failure.
            if (mobs.All.Count == 0) { Console.WriteLine($"    no creature designs found at {Paths.Mobs}"); return false; }

            List<string> food = mobs.All.Where(Meat.Yields).Select(p => p.Id).ToList();
            Console.WriteLine($"    {food.Count} of {mobs.All.Count} creature(s) yield meat");

            // None of these is made of anything edible.
            foreach (string slime in new[] { "slime", "sumpslime", "mire_ooze", "cap_ooze", "skeleton" })
            {
                MobBlueprint p = mobs.Find(slime);
                if (p != null && Meat.Yields(p))
                { Console.WriteLine($"    {slime} yields meat, and it is not made of anything you could eat"); return false; }
            }
            // And nothing that speaks can be butchered into food.
            foreach (MobBlueprint p in mobs.All)
                if (p.IsNpc && Meat.Yields(p))
                { Console.WriteLine($"    {p.Id} is a person and yields meat"); return false; }

            foreach (string animal in new[] { "wolf", "boar", "sheep", "stag", "yeti" })
            {
                MobBlueprint p = mobs.Find(animal);
                if (p != null && !Meat.Yields(p))
                { Console.WriteLine($"    {animal} is an animal and yields nothing"); return false; }
            }
            // A sanity floor, so a library that answers no to nearly
            // everything cannot pass.
            if (food.Count < 8)
            { Console.WriteLine($"    only {food.Count} creature(s) in the whole library are food - the rule is answering no to nearly everything"); return false; }
            return true;
        }

        // Killing a wolf leaves raw wolf meat on the ground, under a name that
        // says it is raw. Driven through EntityManager so the same drop table
        // a player meets in the world is the one that is checked.
        internal bool WolfDropsRawMeat()
        {
            // A fresh directory name for each run. The finally block removes it even when the
            // check fails or throws.
            string dir = "belnozo-meat-" + Guid.NewGuid().ToString("N");
            try
            {
                MobDatabase mobs = new(Path.Combine(Path.GetTempPath(), dir));
                mobs.Load();
                ItemDatabase pantry = PhysicsSelfTest.Pantry().Db;
                EntityManager entities = new(new VoxelWorld((GL)null, 11), pantry, 4, mobs) { SuppressWildSpawns = true };

                Player player = new() { Position = new Vector3(0, 64, 0) };
                Mob wolf = entities.SpawnAt(MobKind.Wolf, new Vector3(6, 64, 0), 1);

                // Pin the loot table to one item, so the meat is the only
                // thing on the ground that matters here.
                if (wolf.Kind.Meat is null) { Console.WriteLine("    the staged wolf is not food, so this proves nothing"); return false; }
                // The meat is checked through Kind before the loot table is replaced, so the meat
                // does not come from the loot table set here.
                wolf.LootTable = new List<LootEntry> { new() { ItemId = "coin", Chance = 100 } };

                wolf.ApplyDamage(9999, Vector3.Zero, player);
                // The dead wolf's drops are looked for only after one update has run past the
                // kill.
                entities.Update(1f / 60f, player);

                string wanted = Larder.RawIdFor(wolf.Kind.MeatSourceId);
                if (!entities.Drops.Any(d => string.Equals(d.Item.Id, wanted, StringComparison.OrdinalIgnoreCase)))
                { Console.WriteLine($"    a dead wolf left no {wanted}: " + string.Join(", ", entities.Drops.Select(d => d.Item.Id).DefaultIfEmpty("nothing"))); return false; }

                // And that thing is named for what it is. "Raw" on the name is
                // the first line of defence against eating it by accident.
                if (pantry.Find(wanted)?.Name == "Raw Wolf Meat") return true;
                Console.WriteLine($"    what fell off the wolf is called \"{pantry.Find(wanted)?.Name}\"");
                return false;
            }
            finally
            {
                string dir2 = Path.Combine(Path.GetTempPath(), dir);
                if (Directory.Exists(dir2)) Directory.Delete(dir2, true);
            }
        }

        // THE rule. A refused meal heals nothing, and the refusal says why:
        // raw meat is not food any more.
        internal bool RawMeatIsRefused()
        {
            ItemDatabase pantry = Pantry().Db;
            Player player = new() { Position = Vector3.Zero };
            // The damage leaves room for healing to show, so an unchanged Health really means
            // nothing was healed.
            player.ApplyDamage(40, Vector3.Zero, null);
            float hp = player.Health;

            ItemDefinition raw = pantry.Find(Larder.RawIdFor("stag"));
            if (raw == null) { Console.WriteLine("    there is no raw stag meat in the library"); return false; }

            Meal meal = player.Eat(raw, starving: false);
            if (meal != Meal.StillRaw) { Console.WriteLine($"    eating raw meat answered {meal}"); return false; }
            if (player.Health != hp) { Console.WriteLine("    a refused meal healed anyway"); return false; }

            string said = Meals.Says(meal);
            if (!said.Contains("COOK", StringComparison.OrdinalIgnoreCase))
            { Console.WriteLine($"    the refusal reads \"{said}\" and never mentions cooking"); return false; }

            // And the cooked one is still a meal - the rule restricts raw, it
            // does not end anything.
            ItemDefinition cooked = pantry.Find(Larder.CookedIdFor("stag"));
            if (cooked == null) { Console.WriteLine("    there is no cooked stag meat in the library"); return false; }
            if (player.Eat(cooked, starving: false) == Meal.Ate) return true;
            Console.WriteLine("    the cooked one was refused too - nothing here is edible");
            return false;
        }

        // A cooked meal is not a potion any more: it does not arrive when the
        // pack goes down, it goes down over the time it describes.
        internal bool CookedMealHealsOverTime()
        {
            ItemDefinition haunch = Pantry().Db.Find(Larder.CookedIdFor("yeti"));
            FoodBlueprint f; if (haunch is null || (f = haunch.Food) is null) { Console.WriteLine("    there is no cooked yeti meat in the library"); return false; }

            Player player = new() { Position = Vector3.Zero };
            // The 90 damage leaves room for the whole meal to heal, so no healing is lost against
            // full health.
            player.ApplyDamage(90, Vector3.Zero, null);
            float start = player.Health;

            if (player.Eat(haunch, starving: false) != Meal.Ate) { Console.WriteLine("    the haunch was refused"); return false; }
            // Health does not arrive - it arrives over the meal. No time has
            // passed, so none of it should be in yet.
            if (player.Health > start + 0.01f) { Console.WriteLine("    the health arrived the instant it was swallowed"); return false; }

            // Ticks at 60 a second for half the eating time. The 25% to 75% window leaves room for
            // the step size and the ticks at either end.
            for (float t = 0; t < f.EatSeconds * 0.5f; t += 1f / 60f) player.TickTimers(1f / 60f);
            float half = player.Health - start;
            if (half < f.Heals * 0.25f || half > f.Heals * 0.75f)
            { Console.WriteLine($"    halfway through the meal {half:0.#} of {f.Heals:0.#} had landed"); return false; }

            // A second meal is refused while the first is still going down.
            if (player.Eat(haunch, starving: false) != Meal.AlreadyEating)
            { Console.WriteLine("    a second meal was allowed while the first was still going down"); return false; }

            // And the whole meal lands once its time is up.
            for (float t = 0; t < f.EatSeconds; t += 1f / 60f) player.TickTimers(1f / 60f);
            float total = player.Health - start;
            // One point of slack allows for the last tick falling short of the eating time.
            if (total < f.Heals - 1f) { Console.WriteLine($"    the whole meal healed {total:0.#} of {f.Heals:0.#}"); return false; }
            if (player.IsDigesting) { Console.WriteLine("    the digestion never finished"); return false; }
            return true;
        }

        // Raw meat on the action bar can be held, and refusing it any number
        // of times costs nothing: it stays in the hand and in its bar cell.
        internal bool HeldRawMeatStaysPut()
        {
            ItemDefinition raw = Pantry().Db.Find(Larder.RawIdFor("wolf"));
            if (raw == null) { Console.WriteLine("    there is no raw wolf meat in the library"); return false; }

            Player player = new() { Position = Vector3.Zero };
            // The count of 3 is set on the clone from Clone, and the checks below watch that same
            // object.
            ItemDefinition stack = raw.Clone(); stack.Count = 3;
            if (!Fits(player, stack) || !player.Hotbar.TryStoreInFirstEmpty(stack))
            { Console.WriteLine("    could not put the meat on the action bar"); return false; }

            int cell = player.Hotbar.IndexOf(stack);
            if (cell < 0) { Console.WriteLine("    the meat is not on the bar at all"); return false; }
            player.UseHotbarSlot(cell);
            if (!ReferenceEquals(player.Equipment.MainHand, stack))
            { Console.WriteLine($"    scrolling onto the meat left {player.Equipment.MainHand?.Name ?? "nothing"} in hand"); return false; }
            if (!ReferenceEquals(player.Hotbar[cell], stack))
            { Console.WriteLine("    holding the meat emptied the bar cell it came from"); return false; }

            // Two hundred presses: each is refused and nothing is used up.
            for (int i = 0; i < 200; i++)
                if (player.Eat(stack, starving: false) != Meal.StillRaw)
                { Console.WriteLine($"    press {i + 1} did not refuse the raw meat"); return false; }
            // Refusing must use up nothing, so the count stays at 3 after two hundred presses.
            if (stack.Count != 3) { Console.WriteLine($"    two hundred refusals ate {3 - stack.Count} of it"); return false; }
            if (!ReferenceEquals(player.Equipment.MainHand, stack) || !ReferenceEquals(player.Hotbar[cell], stack))
            { Console.WriteLine("    the meat left the hand or the bar while being refused"); return false; }

            // The contrast: a helmet put on from the bar leaves its bar cell.
            ItemDefinition helm = ItemDefinition.NewArmour(EquipSlot.Head);
            helm.Id = "probe_helm"; helm.Name = "Probe Helm";
            if (!Fits(player, helm) || !player.Hotbar.TryStoreInFirstEmpty(helm))
            { Console.WriteLine("    could not put a helmet on the bar to prove the contrast"); return false; }
            int helmCell = player.Hotbar.IndexOf(helm);
            if (!player.EquipFromInventory(helm)) { Console.WriteLine("    the helmet refused to go on, so the contrast proves nothing"); return false; }
            // A worn helmet leaving its cell shows that the cell check above is about held items,
            // not about the bar in general.
            if (ReferenceEquals(player.Hotbar[helmCell], helm))
            { Console.WriteLine("    a worn helmet kept its bar cell too - the rule is not about hands"); return false; }
            return true;
        }

        // Right-pressing a cooked stack in the inventory asks to eat it; on a
        // sword it does nothing.
        internal bool RightPressEatsCookedFood()
        {
            ItemDefinition cooked = Pantry().Db.Find(Larder.CookedIdFor("wolf"));
            if (cooked == null) { Console.WriteLine("    there is no cooked wolf meat in the library"); return false; }

            ItemDefinition asked = null;
            Action press = InventoryScreen.GridSlotRightPress(cooked, null, item => asked = item);
            if (press is null) { Console.WriteLine("    a right press on a food square does nothing"); return false; }
            press();
            if (!ReferenceEquals(asked, cooked)) { Console.WriteLine("    the right press asked to eat something else"); return false; }

            // And a weapon still does nothing, so the button is not
            // "right-click eats anything".
            if (InventoryScreen.GridSlotRightPress(ItemDefinition.NewWeapon(Archetype.Sword), null, _ => { }) is not null)
            { Console.WriteLine("    a right press on a SWORD square does something again"); return false; }
            return true;
        }

        // The oven cooks one piece at a time, refuses cooked food, and hands
        // back what the raw piece becomes.
        internal bool OvenCooksOneAtATime()
        {
            ItemDatabase pantry = Pantry().Db;
            ItemDefinition raw = pantry.Find(Larder.RawIdFor("wolf"));
            FoodBlueprint f; if (raw is null || (f = raw.Food) is null) { Console.WriteLine("    there is no raw wolf meat in the library"); return false; }

            Oven oven = Stoked();
            for (int i = 0; i < 3; i++)
                if (!oven.Put(raw, 0)) { Console.WriteLine($"    the oven refused piece {i + 1}"); return false; }

            ItemDefinition cooked = pantry.Find(Larder.CookedIdFor("wolf"));
            // The oven must turn away food that is already cooked. If the library has no cooked
            // wolf meat, this check is skipped.
            if (cooked != null && oven.Put(cooked, 0))
            { Console.WriteLine("    the oven accepted something that was already cooked"); return false; }

            float elapsed = 0; bool lit = false;
            // The four-cook-time cap stops the loop if the oven never goes idle. Three pieces in a
            // row need about three.
            while (oven.Busy && elapsed < f.CookSeconds * 4f)
            {
                oven.Tick(1f / 30f); elapsed += 1f / 30f;
                lit |= oven.OnTheFire != null;
                // At most one piece more than whole cook times elapsed may be done. With 10s
                // pieces, 15s in allows 2 at most. More than that would mean pieces cooking side
                // by side.
                if (oven.Tray.Count > (int)(elapsed / f.CookSeconds) + 1)
                { Console.WriteLine($"    {oven.Tray.Count} pieces done after {elapsed:0.#}s of {f.CookSeconds:0.#}s each"); return false; }
            }
            if (oven.Tray.Count != 3)
            { Console.WriteLine($"    three went in and {oven.Tray.Count} came out after {elapsed:0.#}s - the next piece never lit itself"); return false; }
            if (!lit) { Console.WriteLine("    nothing was ever on the fire"); return false; }

            foreach (string piece in oven.Tray)
                if (!string.Equals(piece, f.Becomes, StringComparison.OrdinalIgnoreCase))
                { Console.WriteLine($"    the oven handed back {piece} rather than {f.Becomes}"); return false; }

            Console.WriteLine($"    three wolf scraps took {elapsed:0.#}s at {f.CookSeconds:0.#}s each");
            return true;
        }

        // A full tray takes nothing more: the finished piece waits on the
        // fire and lands as soon as room comes free.
        internal bool FullTrayHoldsThePiece()
        {
            ItemDefinition raw = Pantry().Db.Find(Larder.RawIdFor("wolf"));
            FoodBlueprint f; if (raw is null || (f = raw.Food) is null) { Console.WriteLine("    there is no raw wolf meat in the library"); return false; }

            Oven oven = Stoked();
            while (oven.Tray.Count < FlaxBlockSize)
            {
                if (!oven.Put(raw, 0)) break;
                // Each piece gets its cook time plus a second, in quarter-second steps, so it is
                // sure to land before the next one goes in.
                for (float t = 0; t < f.CookSeconds + 1f; t += 0.25f) oven.Tick(0.25f);
            }
            if (oven.Tray.Count != FlaxBlockSize)
            { Console.WriteLine($"    could not fill the tray: {oven.Tray.Count} of {FlaxBlockSize}"); return false; }

            // The return value is not checked. This piece is meant to cook and then wait on the
            // fire, because the tray is full.
            oven.Put(raw, 0);
            for (float t = 0; t < f.CookSeconds * 2f; t += 0.25f) oven.Tick(0.25f);
            if (oven.Tray.Count != FlaxBlockSize) { Console.WriteLine($"    the tray overflowed to {oven.Tray.Count}"); return false; }
            if (oven.OnTheFire == null) { Console.WriteLine("    the piece on the fire was thrown away when the tray filled"); return false; }

            // Taking one piece frees one place. A single tick must then move the waiting piece
            // onto the tray, bringing it back to FlaxBlockSize.
            oven.TakeCooked();
            oven.Tick(0.25f);
            if (oven.Tray.Count == FlaxBlockSize) return true;
            Console.WriteLine("    room came free and the finished piece stayed on the fire");
            return false;
        }

        // An oven restored from a save matches the one it was taken from:
        // fire, waiting pieces, tray, wood and doubled yields.
        internal bool SavedOvenCooksTheSame()
        {
            ItemDefinition raw = Pantry().Db.Find(Larder.RawIdFor("yeti"));
            if (raw == null) { Console.WriteLine("    there is no raw yeti meat in the library"); return false; }

            Oven oven = Stoked();
            // Cooking 99 is expected to double the yield. The checks below look for a yield of 2,
            // both on the fire and waiting.
            oven.Put(raw, 99);
            oven.Put(raw, 99);
            // 3s gets the fire partway through a piece, so Remaining and FuelSeconds are
            // part-spent values that a save has to carry exactly.
            oven.Tick(3f);
            float remaining = oven.Remaining;
            float fuel = oven.FuelSeconds;

            Oven restored = new();
            // The restored oven starts from a fresh Oven. Everything it compares must come through
            // Capture and Restore alone.
            restored.Restore(oven.Capture());
            if (restored.OnTheFire?.CookedId != oven.OnTheFire?.CookedId
                || MathF.Abs(restored.Remaining - remaining) > 0.001f
                || restored.Waiting.Count != oven.Waiting.Count
                || restored.Tray.Count != oven.Tray.Count)
            { Console.WriteLine("    the oven came back from a save different from how it went in"); return false; }
            if (MathF.Abs(restored.FuelSeconds - fuel) > 0.001f)
            { Console.WriteLine($"    {fuel:0.##}s of wood went into the save and {restored.FuelSeconds:0.##}s came out"); return false; }
            if (oven.OnTheFire?.Yield != 2 || restored.OnTheFire?.Yield != 2 || oven.Waiting[0].Yield != 2 || restored.Waiting[0].Yield != 2)
            { Console.WriteLine($"    a cook of 99 saved a double yield and got {restored.OnTheFire?.Yield} on the fire, {restored.Waiting[0].Yield} waiting"); return false; }

            // Finishing after Remaining plus a second shows the restored fire really goes on
            // cooking. Matching fields alone would not show that.
            for (float t = 0; t < remaining + 1f; t += 0.25f) restored.Tick(0.25f);
            if (restored.Tray.Count > 0) return true;
            Console.WriteLine("    a restored oven never finished what was on its fire");
            return false;
        }

        // One log is one log: a cold oven does nothing, and one log buys
        // thirty seconds of cooking whether the clock steps a quarter second
        // or seven seconds at a time.
        internal bool OneLogIsOneLog()
        {
            (ItemDefinition, int, float)? found = SlowestCut(Pantry().Db);
            if (found is null) { Console.WriteLine("    there is no raw meat in the library"); return false; }
            var (cut, cooking, seconds) = found.Value;

            // A cut that cooks in 30s or less would finish on one log, and then the log's limit
            // could not be seen.
            if (seconds <= 30f)
            { Console.WriteLine($"    the longest cook in the game is {seconds:0.#}s, inside one log's 30s - no piece can outlast a log, so this proves nothing"); return false; }

            Oven oven = new();
            if (!oven.Put(cut, cooking)) { Console.WriteLine("    the oven refused the slowest cut at the cooking it asks for"); return false; }
            // 90s with no wood at all: the piece has to stay waiting, not move onto the fire.
            for (float t = 0; t < 90f; t += 0.25f) oven.Tick(0.25f);
            if (oven.OnTheFire != null || oven.Tray.Count != 0 || oven.Waiting.Count != 1)
            { Console.WriteLine($"    a cold oven went to work: fire {(oven.OnTheFire == null ? "out" : "lit")}, {oven.Tray.Count} done, {oven.Waiting.Count} waiting"); return false; }

            if (oven.AddFuel(1) != 1 || oven.Fuel != 1)
            { Console.WriteLine($"    one log would not go in: {oven.Fuel} in the box"); return false; }
            for (float t = 0; t < 90f; t += 0.25f) oven.Tick(0.25f);

            OvenUnit piece = oven.OnTheFire;
            if (piece == null || oven.Tray.Count != 0)
            { Console.WriteLine($"    one log finished a piece that takes {seconds:0.#}s"); return false; }
            // Cooking done so far is the piece's full time minus what is left. With no cut slower
            // than 30s, one log must stop it at exactly 30s.
            float bought = piece.Seconds - oven.Remaining;
            if (MathF.Abs(bought - 30f) > 0.05f)
            { Console.WriteLine($"    one log bought {bought:0.##}s of cooking, not 30s"); return false; }
            // Once its 30s are spent the log is gone: no logs counted and nothing reads as
            // burning.
            if (oven.Fuel != 0 || oven.Burning)
            { Console.WriteLine($"    the log burnt out and the oven still reads {oven.Fuel} logs, burning {oven.Burning}"); return false; }

            Oven coarse = new();
            coarse.AddFuel(1);
            coarse.Put(cut, cooking);
            // Seven-second steps only show this if FlaxBlockSize steps pass 30s. For example,
            // steps end at 28s and then 35s, so the log runs out partway through a step. The oven
            // must cut that step at the log's end and not count the whole seven seconds.
            for (int i = 0; i < FlaxBlockSize; i++) coarse.Tick(7f);

            OvenUnit coarsePiece = coarse.OnTheFire;
            if (coarsePiece == null) { Console.WriteLine("    a seven-second clock finished a piece that one log cannot finish"); return false; }
            float coarseBought = coarsePiece.Seconds - coarse.Remaining;
            if (MathF.Abs(coarseBought - 30f) > 0.05f)
            { Console.WriteLine($"    stepped seven seconds at a time, one log bought {coarseBought:0.##}s of cooking rather than 30s"); return false; }

            Console.WriteLine($"    {cut.Name} cooks in {seconds:0.#}s at cooking {cooking}; one log took it {bought:0.#}s of the way at a quarter second a tick, {coarseBought:0.#}s at seven seconds a tick, and stopped");
            return true;
        }

        // A piece with no wood under it sits still, and finishes once wood
        // goes back in.
        internal bool NoWoodHoldsTheBar()
        {
            (ItemDefinition, int, float)? found = SlowestCut(Pantry().Db);
            if (found is null || found.Value.Item3 <= 30f)
            { Console.WriteLine("    no cut in the game outlasts one log, so nothing can be caught mid-cook"); return false; }
            var (cut, cooking, _) = found.Value;

            Oven oven = new();
            oven.AddFuel(1);
            oven.Put(cut, cooking);
            // One log gives 30s. The next 10s are spent with no wood, so the piece is caught
            // partway, with its bar strictly between 0 and 1.
            for (float t = 0; t < 40f; t += 0.25f) oven.Tick(0.25f);

            float held = oven.Progress;
            // The id is kept before the piece can leave the fire, so the piece that lands can be
            // matched to it afterwards.
            string cookedId = oven.OnTheFire?.CookedId ?? "";
            if (oven.Fuel != 0 || oven.OnTheFire == null || held <= 0.01f || held >= 0.99f)
            { Console.WriteLine($"    the fixture did not stop mid-cook: {oven.Fuel} logs left, the bar at {held:0.##}"); return false; }

            // Two more minutes with no wood must leave the bar where it is. Nothing lands, and
            // nothing reads as burning.
            for (float t = 0; t < 120f; t += 0.25f) oven.Tick(0.25f);
            if (MathF.Abs(oven.Progress - held) > 0.0001f || oven.Tray.Count != 0 || oven.Burning)
            { Console.WriteLine($"    with no wood the bar went {held:0.###} to {oven.Progress:0.###}, {oven.Tray.Count} landed on the tray, and burning reads {oven.Burning}"); return false; }

            // 99 logs and 61s is more than enough to finish the part of a cook that was left.
            oven.AddFuel(99);
            for (float t = 0; t < 61f; t += 0.25f) oven.Tick(0.25f);
            if (oven.Tray.Count == 0 || oven.Tray[0] != cookedId)
            { Console.WriteLine($"    wood went back in and {oven.Tray.Count} pieces came out"); return false; }

            Console.WriteLine($"    the bar held at {held:0.##} through two minutes with no wood, then finished");
            return true;
        }

        // Whole logs come back out one at a time or in a handful; the log
        // that is burning stays in.
        internal bool LogsComeBackOut()
        {
            ItemDatabase pantry = Pantry().Db;
            Oven box = new();
            box.AddFuel(10);
            // Each log is 30s, so nine logs left means 270s.
            if (box.TakeFuel(1) != 1 || box.Fuel != 9 || MathF.Abs(box.FuelSeconds - 270f) > 0.001f)
            { Console.WriteLine($"    one log out of ten left {box.Fuel} logs and {box.FuelSeconds:0.#}s of cooking"); return false; }
            // Asking for 99 hands back only the 9 there are, and leaves both the log count and the
            // seconds at zero.
            if (box.TakeFuel(99) != 9 || box.Fuel != 0 || box.FuelSeconds != 0f)
            { Console.WriteLine($"    taking all the wood left {box.Fuel} logs and {box.FuelSeconds:0.#}s of cooking"); return false; }
            if (box.TakeFuel(1) != 0) { Console.WriteLine("    an empty firebox handed out a log"); return false; }

            ItemDefinition raw = pantry.Find(Larder.RawIdFor("wolf"));
            if (raw == null) { Console.WriteLine("    there is no raw wolf meat in the library"); return false; }

            Oven burning = new();
            burning.AddFuel(3);
            burning.Put(raw, 0);
            for (float t = 0; t < 10f; t += 0.25f) burning.Tick(0.25f);
            // After 10s on three logs (90s in all), 80s are left: two whole logs plus 20s of the
            // one burning. Fuel still counts the burning log; FuelWhole does not.
            if (burning.Fuel != 3 || burning.FuelWhole != 2)
            { Console.WriteLine($"    the fixture is not mid-log: {burning.Fuel} logs, {burning.FuelWhole} of them whole, {burning.FuelSeconds:0.#}s left"); return false; }
            // Only the two whole logs may come back. The burning log's 20s must stay in the box.
            if (burning.TakeFuel(99) != 2) { Console.WriteLine("    the burning log was handed back with the whole ones"); return false; }
            if (MathF.Abs(burning.FuelSeconds - 20f) > 0.001f)
            { Console.WriteLine($"    twenty seconds of a burning log should have stayed; {burning.FuelSeconds:0.##}s did"); return false; }

            Console.WriteLine("    ten logs back one at a time and in a handful; a part-burnt log stays in");
            return true;
        }

        // No wood is burnt while the oven stands empty, nor while a finished
        // piece waits on a full tray.
        internal bool IdleOvenBurnsNothing()
        {
            ItemDefinition raw = Pantry().Db.Find(Larder.RawIdFor("wolf"));
            FoodBlueprint f; if (raw is null || (f = raw.Food) is null) { Console.WriteLine("    there is no raw wolf meat in the library"); return false; }

            Oven idle = new();
            idle.AddFuel(10);
            // Ten minutes with nothing to cook. The ten logs must still be 300s.
            for (float t = 0; t < 600f; t += 0.5f) idle.Tick(0.5f);
            if (idle.Fuel != 10 || MathF.Abs(idle.FuelSeconds - 300f) > 0.001f)
            { Console.WriteLine($"    ten minutes standing empty burnt an oven down to {idle.Fuel} logs"); return false; }

            Oven full = Stoked();
            while (full.Tray.Count < FlaxBlockSize)
            {
                if (!full.Put(raw, 0)) break;
                for (float t = 0; t < f.CookSeconds + 1f; t += 0.25f) full.Tick(0.25f);
            }
            if (full.Tray.Count != FlaxBlockSize)
            { Console.WriteLine($"    could not fill the tray: {full.Tray.Count} of {FlaxBlockSize}"); return false; }

            full.Put(raw, 0);
            for (float t = 0; t < f.CookSeconds + 1f; t += 0.25f) full.Tick(0.25f);
            // Remaining at zero with a piece still on the fire means the piece is done and is
            // being held. Only then does the wood check that follows mean anything.
            if (full.OnTheFire == null || full.Remaining > 0.001f)
            { Console.WriteLine("    nothing is being held over the full tray, so nothing here is tested"); return false; }

            float before = full.FuelSeconds;
            // Ten more minutes with a finished piece held: FuelSeconds must not move.
            for (float t = 0; t < 600f; t += 0.5f) full.Tick(0.5f);
            if (MathF.Abs(full.FuelSeconds - before) > 0.001f)
            { Console.WriteLine($"    a finished piece waiting on a full tray burnt {before - full.FuelSeconds:0.#}s of wood doing nothing"); return false; }

            Console.WriteLine($"    ten idle minutes and ten held minutes cost nothing; {idle.Fuel} logs and {full.Fuel} logs still in the two boxes");
            return true;
        }

        // A full box is ninety-nine logs, 49.5 minutes of cooking, and five
        // logs buy exactly their share of cooking.
        internal bool FullBoxIsNinetyNineLogs()
        {
            Oven oven = new();
            if (oven.AddFuel(99) != 99 || oven.Fuel != 99)
            { Console.WriteLine($"    ninety-nine logs would not go in: {oven.Fuel} in the box"); return false; }
            if (oven.AddFuel(1) != 0 || oven.HasFuelRoom)
            { Console.WriteLine($"    a hundredth log went in: the box reads {oven.Fuel}"); return false; }
            if (MathF.Abs(oven.FuelSeconds - 2970f) > 0.001f)
            { Console.WriteLine($"    a full box is {oven.FuelSeconds / 60f:0.###} minutes, not 49.5"); return false; }

            ItemDatabase pantry = Pantry().Db;
            ItemDefinition raw = pantry.Find(Larder.RawIdFor("wolf"));
            FoodBlueprint f; if (raw is null || (f = raw.Food) is null) { Console.WriteLine("    there is no raw wolf meat in the library"); return false; }
            // The cook time at cooking 0 is the time each finished piece is counted at below,
            // because every piece is put in at 0.
            float cookSeconds = Larder.CookSecondsFor(f.CookSeconds, 0);

            // Five logs in, and every cooked piece taken off the tray at once.
            Oven standing = new(); standing.AddFuel(5);
            int cooked = 0; float elapsed = 0;
            // The 270s cap only stops the loop if the wood never runs out. 150s of burning is well
            // inside it.
            while (standing.FuelSeconds > 0 && elapsed < 270f)
            {
                // Keeps the queue topped up every tick, so the fire never waits for meat and every
                // second of wood goes into cooking.
                while (standing.HasRoom && standing.Put(raw, 0)) { }
                standing.Tick(0.25f); elapsed += 0.25f;
                // Empties the tray every tick so it can never fill. A full tray would hold a
                // finished piece and stop the count.
                while (standing.Tray.Count > 0) { standing.TakeCooked(); cooked++; }
            }

            // Every piece cooked, plus what the piece on the fire got before
            // the wood ran out.
            float bought = cooked * cookSeconds
                         + (standing.OnTheFire is { } held ? held.Seconds - standing.Remaining : 0);
            // Five logs at thirty seconds each is 150s. Whole pieces times their cook time, plus
            // the part done on the fire, must add up to it within 0.05s.
            if (MathF.Abs(bought - 150f) > 0.05f)
            { Console.WriteLine($"    five logs bought {bought:0.##}s of cooking, not 150s"); return false; }

            Console.WriteLine($"    a full box is 49.5 minutes; five logs cooked {cooked} wolf scraps " +
                              $"and {bought:0.#}s of meat before going out");
            return true;
        }
    }
}
