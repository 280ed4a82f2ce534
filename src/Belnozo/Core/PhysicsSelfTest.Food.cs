/*
 * Runs the food self-tests and returns how many failed, adding up what Check returns for each
 * named check. The first fourteen checks belong to a CookingChecks instance. The rest are private
 * static bool methods here. Each builds fresh players, ovens, an oven screen or a database, drives
 * them, prints a reason to the console and returns false at its first mismatch. Pantry() supplies
 * the item library through its first tuple item, Stoked() supplies ovens, and Drive runs an oven
 * until it is idle or blocked.
 */
using System.Text.Json;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;
using Belnozo.World.Features;
using LiteNetLib.Utils;
using Silk.NET.OpenGL;
using Silk.NET.Input;
using Silk.NET.Maths;
using Silk.NET.Windowing;

namespace Belnozo.Core;

#pragma warning disable CS8618
#pragma warning disable CS8632

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// Food checks: meats and their names, eating and digestion, the oven and
    /// its wood, the cooking skill, and where food is sold and cooked.
    /// </summary>
    public static int RunFoodChecks()
    {
        // Each Check adds its result to the running total, so every check runs even when an
        // earlier one fails.
        int failures = 0;
        var cooking = new CookingChecks();
        failures += Check("animals yield meat, and slimes, skeletons and people do not", cooking.CreatureLibraryDeclaresMeat);
        failures += Check("a killed wolf leaves raw wolf meat, named raw", cooking.WolfDropsRawMeat);
        failures += Check("raw food cannot be eaten, and says to cook it", cooking.RawMeatIsRefused);
        failures += Check("a meal lands over the digestion rather than at the bite", cooking.CookedMealHealsOverTime);
        failures += Check("raw food is CARRIED, and refusing it never takes it out of your hand", cooking.HeldRawMeatStaysPut);
        failures += Check("a right press eats a cooked stack, and does nothing on a sword", cooking.RightPressEatsCookedFood);
        failures += Check("the oven cooks one piece at a time and lights the next itself", cooking.OvenCooksOneAtATime);
        failures += Check("a full tray stops the fire rather than burning what is on it", cooking.FullTrayHoldsThePiece);
        failures += Check("an oven mid-cook survives a save", cooking.SavedOvenCooksTheSame);
        failures += Check("nothing cooks without wood, and one log buys thirty seconds of cooking", cooking.OneLogIsOneLog);
        failures += Check("when the wood runs out the bar stops where it is and the meat stays on the fire", cooking.NoWoodHoldsTheBar);
        failures += Check("wood comes back out a log at a time, and takes its thirty seconds with it", cooking.LogsComeBackOut);
        failures += Check("wood is spent only while something is cooking", cooking.IdleOvenBurnsNothing);
        failures += Check("the firebox holds ninety-nine logs, and they are forty-nine and a half minutes of cooking", cooking.FullBoxIsNinetyNineLogs);
        // From here the checks are static methods of this class rather than members of the
        // CookingChecks instance.
        failures += Check("a swallowed meal starts the hand's mouthful, and a refusal never does", MouthfulTakesASecond);
        failures += Check("a mouthful blocks a swing, and the empty hand swings again only after it", NoSwingWhileEating);
        failures += Check("a point of cooking takes a quarter second off every cook, down to the floor", CookingShortensCookTime);
        failures += Check("the meat ladder opens a rung every five levels, and wolf meat asks for none", MeatLadder);
        failures += Check("at cooking fifty a meal heals a quarter more, and at ninety-nine half more", HealingGrowsWithCooking);
        failures += Check("at cooking sixty one raw piece cooks into two, and the pair crosses the tray together", HighCookRoastsPairs);
        failures += Check("a food merchant sells the four humblest meats, cooked, and nothing above them", FoodMerchantStock);
        failures += Check("the oven is on the BENCHES shelf, and so is what it used to be", OvenBenchAssets);
        failures += Check("every range is its own oven, and an old save's oven goes to one range", OvensAreKeptPerRange);
        failures += Check("logs taken off the fire into a full bag go back on the fire, and none land on the floor as well", OvenWoodGoesToTheBag);
        return failures;
    }

    /// <summary>Runs an oven a second at a time until nothing is left to cook, or until the finished piece on the fire waits for room on the tray.</summary>
    private static void Drive(Items.Oven oven)
    {
        // A whole firebox of seconds is the most any oven can cook, so a cold oven with food
        // waiting cannot keep this turning for ever.
        for (float t = 0f; oven.Busy && t < Items.Oven.FuelSecondsCapacity; t += 1f)
        {
            // One-second steps keep the loop count equal to the seconds cooked.
            oven.Tick(1f);
            // A piece still on the fire with no time left is finished but has nowhere to go, so
            // ticking longer would change nothing.
            if (oven.OnTheFire != null && oven.Remaining <= 0f) return;
        }
    }

    /// <summary>A cooked food on a humbler rung than the top one the counter reaches.</summary>
    private static bool CounterRungCandidate(Items.ItemDefinition item, List<Items.ItemDefinition> stock, int top) =>
        item?.Food is { Raw: false } food && food.CookLevel < top;

    /// <summary>A humbler cooked food that the counter passed over for one on a higher rung.</summary>
    private static bool CounterRungMiss(Items.ItemDefinition item, List<Items.ItemDefinition> stock, int top) =>
        !stock.Any(sold => sold.Id == item.Id);

    private static bool MouthfulTakesASecond()
    {
        // Only the library is needed here, so the second item of the pair is discarded.
        var (wh, _) = Pantry();
        if (wh.Find(Items.Larder.CookedIdFor("yeti")) is not { } meat
            || wh.Find(Items.Larder.RawIdFor("yeti")) is not { } raw)
        { Console.WriteLine("    there is no yeti meat in the library"); return false; }
        var p = new Belnozo.Core.Player { Position = System.Numerics.Vector3.Zero };
        // A fresh player must start with an idle hand, or the later readings would mean nothing.
        if (p.EatProgress != 0f) { Console.WriteLine("    the hand was already on its way to the mouth"); return false; }
        if (p.Eat(raw) == Meal.Eaten)
        { Console.WriteLine("    a raw haunch was eaten"); return false; }
        // A refused bite is still noted as an attempt, and the mouthful must stay at zero after
        // it.
        p.NoteEatAttempt();
        if (p.EatProgress != 0f)
        { Console.WriteLine("    refusing a raw haunch sent the hand to the mouth"); return false; }
        // Advances the timers a little past a second before the real bite, so anything the refused
        // attempt set has run out.
        p.TickTimers(1.01f);
        // hurt, or it will not eat at all - being full says yes to anything, which
        // is not what this checks
        p.ApplyDamage(90f, System.Numerics.Vector3.Zero, null);
        if (p.Eat(meat) != Meal.Eaten)
        { Console.WriteLine("    the haunch was refused"); return false; }
        float slowStart = 0f;
        // Float steps of a sixtieth can give thirty or thirty-one ticks, which is why the next
        // line accepts anything from 0.4 to 0.6.
        for (float t = 0f; t < 0.5f; t += 1f / 60f) p.TickTimers(1f / 60f);
        slowStart = p.EatProgress;
        if (slowStart < 0.4f || slowStart > 0.6f)
        { Console.WriteLine($"    half a second in, the mouthful reads {slowStart:0.##}"); return false; }
        // Another full second of frames must bring progress back to exactly zero, so the mouthful
        // ends within about a second and a half of the bite.
        for (float t = 0f; t < 1f; t += 1f / 60f) p.TickTimers(1f / 60f);
        if (p.EatProgress != 0f)
        { Console.WriteLine($"    a second after the bite the hand is still out: {p.EatProgress:0.##}"); return false; }
        return true;
    }

    private static bool NoSwingWhileEating()
    {
        var (wh, _) = Pantry();
        if (wh.Find(Items.Larder.CookedIdFor("yeti")) is not { } meat) { Console.WriteLine("    there is no cooked yeti meat in the library"); return false; }
        var p = new Belnozo.Core.Player { Position = System.Numerics.Vector3.Zero };
        // Damage keeps the player from being full, so the later Eat is a real meal.
        p.ApplyDamage(90f, System.Numerics.Vector3.Zero, null);
        // The swing is tried before eating so that a later refusal can only come from the
        // mouthful.
        if (!p.TryAttack()) { Console.WriteLine("    an empty hand could not swing at all - the fixture is wrong, not the rule"); return false; }
        // Three seconds of frames let this first swing's timers run out.
        for (float t = 0f; t < 3f; t += 1f / 60f) p.TickTimers(1f / 60f);
        if (p.Eat(meat) != Meal.Eaten)
        { Console.WriteLine("    the haunch was refused"); return false; }
        // Tries to swing on each of thirty frames, half a second, and fails the check on the first
        // frame that succeeds.
        for (int n = 0; n < 30; n++)
            if (p.TryAttack()) { Console.WriteLine($"    the hand swung {n} frame(s) into the mouthful"); return false; }
            else p.TickTimers(1f / 60f);
        // A further second and a half must be enough for the hand to be free to swing again.
        for (float t = 0f; t < 1.5f; t += 1f / 60f) p.TickTimers(1f / 60f);
        if (!p.TryAttack()) { Console.WriteLine("    the hand never swung again after the mouthful"); return false; }
        return true;
    }

    private static bool CookingShortensCookTime()
    {
        var (wh, _) = Pantry();
        // The per-point reduction is read from the live tuning rather than fixed here, so the
        // check follows any retuning.
        var spp = Core.CombatTuning.Current.CookSecondsPerCookingPoint;
        if (spp <= 0f) { Console.WriteLine("    the quarter second is not set"); return false; }
        // Fifteen seconds must stay fifteen at cooking 0 and lose 4×spp at cooking 4. At cooking
        // 99 it must come out at exactly one second, the floor, however large 99×spp is.
        if (Items.Larder.CookSecondsFor(15f, 0) != 15f
            || MathF.Abs(Items.Larder.CookSecondsFor(15f, 4) - (15f - 4 * spp)) > 0.001f
            || Items.Larder.CookSecondsFor(15f, 99) != 1f)
        { Console.WriteLine($"    fifteen seconds at cooking 0 / 4 / {99}: {Items.Larder.CookSecondsFor(15f, 0)}, {Items.Larder.CookSecondsFor(15f, 4)}, {Items.Larder.CookSecondsFor(15f, 99)}"); return false; }
        if (wh.Find(Items.Larder.RawIdFor("wolf")) is not { Food: { } wv } wolf) { Console.WriteLine("    there is no raw wolf meat in the library"); return false; }
        // Two fresh ovens take the same wolf meat, one from a cook of 0 and one from a cook of 8.
        var novice = new Items.Oven();
        var arac = new Items.Oven();
        if (!novice.Put(wolf, 0)
            || !arac.Put(wolf, 8))
        { Console.WriteLine("    the wolf scrap was refused"); return false; }
        // A novice's time must equal the food's own CookSeconds, and the cook of eight must be
        // exactly 8×spp faster.
        float nWolf = novice.Waiting[0].Seconds, aWolf = arac.Waiting[0].Seconds;
        if (MathF.Abs(nWolf - wv.CookSeconds) > 0.001f
            || MathF.Abs(nWolf - aWolf - 8 * spp) > 0.001f)
        { Console.WriteLine($"    a novice's scrap takes {nWolf}s and a cook of eight's {aWolf}s, from {wv.CookSeconds}s"); return false; }
        return true;
    }

    private static bool MeatLadder()
    {
        var (wh, _) = Pantry();
        // the beasts' cookings on one ladder: its rungs all multiples of five,
        // and a food refused below the level it asks for
        var raws = wh.All.Where(i => i?.Food is { Raw: true }).ToList();
        if (raws.Count == 0) { Console.WriteLine("    there is no raw meat in the library"); return false; }
        if (wh.Find(Items.Larder.RawIdFor("wolf")) is not { Food: { CookLevel: 0 } } wolf)
        { Console.WriteLine("    wolf meat asks for cooking, or is missing"); return false; }
        // The distinct cook levels, sorted, are the rungs. They must all be multiples of five from
        // 0 to 50, and there must be at least four of them.
        var rungs = raws.Select(i => i.Food.CookLevel).Distinct().OrderBy(l => l).ToList();
        if (rungs.Any(l => l % 5 != 0 || l < 0 || l > 50) || rungs.Count < 4)
        { Console.WriteLine("    the ladder's rungs are at " + string.Join(", ", rungs)); return false; }
        // Takes the raw meat with the lowest level above zero as the gated example, since a
        // zero-level meat has no gate to test.
        var cooked = raws.Where(i => i.Food.CookLevel > 0).OrderBy(i => i.Food.CookLevel).First();
        int level = cooked.Food.CookLevel;
        var under = new Items.Oven();
        // The gate must refuse a cook one level short and accept one exactly at the level. For
        // example, a meat opening at 5 is refused at 4 and taken at 5, and wolf meat is taken at
        // 0.
        if (under.Put(cooked, level - 1) || !under.Put(cooked, level) || !new Items.Oven().Put(wolf, 0))
        { Console.WriteLine($"    the gate on {cooked.Name} (asks {level}) or on wolf meat did not hold"); return false; }
        // Larder.MeatsAt must list something at the level where that meat opens.
        if (Items.Larder.MeatsAt(level).Count == 0)
        { Console.WriteLine($"    the ladder has nothing to say at {level}, where {cooked.Name} opens"); return false; }
        Console.WriteLine($"    {raws.Count} meats on rungs at {string.Join(", ", rungs)}");
        return true;
    }

    private static bool HealingGrowsWithCooking()
    {
        var (wh, _) = Pantry();
        if (wh.Find(Items.Larder.CookedIdFor("wolf")) is not { Food: { } scrap })
            { Console.WriteLine("    there is no cooked wolf meat in the library"); return false; }
        // heals at every cook level: same scrap, same flame, different chef
        float h0 = Core.Player.HealFor(scrap, 0), h49 = Core.Player.HealFor(scrap, 49),
              h50 = Core.Player.HealFor(scrap, 50), h99 = Core.Player.HealFor(scrap, 99);
        // At 0 the heal must match Heals within a point, and 49 must add no more than half a
        // point. Fifty and ninety-nine must give about 1.25 and 1.5 times Heals; a 20 heal reads
        // 25 and 30.
        if (MathF.Abs(h0 - scrap.Heals) > 1f || MathF.Abs(h49 - h0) > 0.5f
            || MathF.Abs(h50 - scrap.Heals * 1.25f) > 1f
            || MathF.Abs(h99 - scrap.Heals * 1.5f) > 1f)
            { Console.WriteLine($"    a {scrap.Heals:0} scrap healed {h0:0.#} at 0, {h49:0.#} at {49}, {h50:0.#} at {50}, {h99:0.#} at {99}"); return false; }
        return true;
    }

    private static bool HighCookRoastsPairs()
    {
        var (wh, _) = Pantry();
        if (wh.Find(Items.Larder.RawIdFor("wolf")) is not { } scrap) { Console.WriteLine("    there is no raw wolf meat in the library"); return false; }
        var warm = Stoked();
        // what a cook of sixty and one of fifty-nine put on the tray from one scrap
        var arac = Stoked();
        // Sixty is the first level that roasts two pieces, so fifty-nine must still yield one.
        if (!warm.Put(scrap, 60) || !arac.Put(scrap, 59))
            { Console.WriteLine("    the wolf scrap was refused"); return false; }
        Drive(warm); Drive(arac);
        if (warm.Tray.Count != 2 || arac.Tray.Count != 1)
            { Console.WriteLine($"    a cook of sixty got {warm.Tray.Count} from one scrap, a cook of fifty-nine {arac.Tray.Count}"); return false; }
        // a pair does not split at the last space: fill the tray up to the edge
        // and leave one, then roast the pair - it waits whole, the scrap stays
        var one = Stoked();
        // Puts eleven pieces in one at a time, cooking out whatever is waiting whenever the oven
        // has no room for another.
        for (int n = 0; n < 11; n++) { if (!one.HasRoom) Drive(one); one.Put(scrap, 0); }
        Drive(one);
        if (one.Tray.Count != 11)
            { Console.WriteLine($"    the crowded tray holds {one.Tray.Count}, not {11}"); return false; }
        // A pair put on now would need two spaces, and the tray count must stay at eleven.
        one.Put(scrap, 60);
        Drive(one);
        // Nothing may cross to the tray, and the roasted pair must stay on the fire whole rather
        // than leaving one piece behind.
        if (one.Tray.Count != 11 || one.OnTheFire == null)
            { Console.WriteLine($"    the pair was split: {one.Tray.Count} on the tray, fire {(one.OnTheFire == null ? "out" : "lit")}"); return false; }
        // Once TakeCooked frees space, a tenth of a second of Tick must carry the waiting pair
        // across so the tray reads exactly TrayCapacity.
        one.TakeCooked();
        one.Tick(0.1f);
        if (one.Tray.Count != Items.Oven.TrayCapacity)
            { Console.WriteLine($"    with two spaces free the pair still did not cross: {one.Tray.Count}"); return false; }
        // a piece of kit an old save knows cooks one at a time
        if (new Items.OvenUnit().Yield != 1)
            { Console.WriteLine("    an old save's piece does not cook one"); return false; }
        return true;
    }

    private static bool FoodMerchantStock()
    {
        var (wh, _) = Pantry();
        // MerchantStock picks from the whole library what a food merchant offers.
        var stock = Items.Larder.MerchantStock(wh);
        if (stock.Count != 4) { Console.WriteLine($"    the larder offers {stock.Count} meats, not {4}"); return false; }
        if (stock.Any(i => i.Food is not { Raw: false })) { Console.WriteLine("    a food merchant would sell something raw, or not food"); return false; }
        // The highest cook level among the four is the top rung the counter reaches.
        int top = stock.Max(i => i.Food.CookLevel);
        var candidates = wh.All.Where(i => CounterRungCandidate(i, stock, top)).ToList();
        // The top rung must be 0. Any cooked food below that rung must also be in stock, so no
        // humbler meat is passed over.
        if (top != 0 || candidates.Any(i => CounterRungMiss(i, stock, top)))
            { Console.WriteLine($"    the counter reaches rung {top}: {string.Join(", ", stock.Select(i => i.Name))}"); return false; }
        // Cooked wolf and cooked sheep must be sold, and cooked yeti must not be.
        if (!stock.Any(i => i.Id == Items.Larder.CookedIdFor("wolf"))
            || !stock.Any(i => i.Id == Items.Larder.CookedIdFor("sheep"))
            || stock.Any(i => i.Id == Items.Larder.CookedIdFor("yeti")))
            { Console.WriteLine("    the four are " + string.Join(", ", stock.Select(i => i.Name))); return false; }
        // Loads the villager types from disk. At least one must have a merchant of the Food kind.
        var ntypes = new Items.NpcTypeDatabase(Paths.NpcTypes);
        ntypes.Load();
        if (ntypes.All.FirstOrDefault(t => t.Merchant.Kind == Items.MerchantKind.Food) is not { } who)
            { Console.WriteLine("    no villager type sells food"); return false; }
        Console.WriteLine($"    {who.Name} sells " + string.Join(", ", stock.Select(i => i.Name.ToUpperInvariant())));
        return true;
    }

    private static bool OvenBenchAssets()
    {
        var assets = new Items.AssetDatabase(Paths.AssetDesigns);
        assets.Load();
        // The oven's current asset id and "bench_food" must both pass the same three tests: in the
        // library, mapped back to the oven bench kind, and filed under BENCHES.
        foreach (var id in new[] { Items.Benches.AssetOf(Items.BenchKind.Oven), "bench_food" })
        {
            var a = assets.Find(id);
            if (a == null) { Console.WriteLine("    " + id + " is not in the asset library"); return false; }
            if (Items.Benches.KindOf(id).GetValueOrDefault() != Items.BenchKind.Oven) { Console.WriteLine("    " + id + " is not the oven"); return false; }
            if (AssetCatalogue.CategoryOf(a) != "BENCHES") { Console.WriteLine($"    {id} files under {AssetCatalogue.CategoryOf(a)}, not BENCHES"); return false; }
        }
        // The oven bench must also be marked ready.
        if (!Items.Benches.Ready(Items.BenchKind.Oven)) { Console.WriteLine("    the oven is still marked as not ready"); return false; }
        var ovenless = assets.Find("kitchen_counter");
        // A kitchen counter, when present, must file elsewhere, so passing above cannot come from
        // the catalogue putting every asset under BENCHES.
        if (ovenless != null && AssetCatalogue.CategoryOf(ovenless) == "BENCHES")
            { Console.WriteLine("    a kitchen counter files under BENCHES too - everything does"); return false; }
        return true;
    }

    private static bool OvensAreKeptPerRange()
    {
        var p = new Belnozo.Core.Player { Position = System.Numerics.Vector3.Zero };
        var village = new System.Numerics.Vector3(120.5f, 40, -40.5f);
        var village2 = new System.Numerics.Vector3(-900.5f, 38, 512.5f);
        // The third range is only six units from the first, so the keys must tell apart near
        // neighbours as well as far-off villages.
        var village3 = village + new System.Numerics.Vector3(6, 0, 0);
        string a = Game.OvenPlace(village), b = Game.OvenPlace(village2), c = Game.OvenPlace(village3);
        if (a == b || a == c || b == c)
            { Console.WriteLine($"    three ranges share keys: '{a}', '{b}', '{c}'"); return false; }
        // Asking twice for the same position must give the same key, or a saved oven could not be
        // found again.
        if (a != Game.OvenPlace(village))
            { Console.WriteLine("    the same range gives a different key each time it is asked"); return false; }
        var oven = p.OvenAt(a);
        // OvenAt must hand back the same object for the same key, not a new empty oven.
        if (!ReferenceEquals(oven, p.OvenAt(a)))
            { Console.WriteLine("    asking for one village's oven twice gave two ovens"); return false; }
        // Picks the first raw food that turns into something, and puts in a clone at exactly its
        // own cook level so the gate lets it through.
        var food = Pantry().Item1.All.FirstOrDefault(i => i.Food is { Raw: true } f && f.Becomes.Length > 0);
        if (food == null) { Console.WriteLine("    no raw food in the library to put in an oven"); return false; }
        if (!oven.Put(food.Clone(), food.Food!.CookLevel))
            { Console.WriteLine("    the oven would not take " + food.Id); return false; }
        if (!oven.Busy) { Console.WriteLine("    the oven took the food and is not busy"); return false; }
        // Only the oven the food went into may be busy.
        foreach (var other in new[] { b, c })
            if (p.OvenAt(other).Busy)
                { Console.WriteLine($"    putting food in '{a}' filled '{other}' as well"); return false; }
        // A capture and restore into a fresh player must bring back the food in the first oven
        // only.
        var save = Core.SaveSystem.Capture(p, 0, 0, 1, 1f, "ovens", System.Array.Empty<(Items.ItemDefinition, System.Numerics.Vector3)>());
        var restored = new Belnozo.Core.Player { Position = System.Numerics.Vector3.Zero };
        Core.SaveSystem.Restore(save, restored);
        if (!restored.OvenAt(a).Busy || restored.OvenAt(b).Busy || restored.OvenAt(c).Busy)
            { Console.WriteLine("    the ovens came back from the save with the food in the wrong places"); return false; }
        // an old save's single hearth comes back under the keyless place; and the
        // first village's range takes over a key made before a seed had one
        var old = Core.SaveSystem.Capture(restored, 0, 0, 1, 1f, "old", System.Array.Empty<(Items.ItemDefinition, System.Numerics.Vector3)>());
        // Fakes the older save layout: no keyed ovens, just one oven filled with the first range's
        // contents.
        old.Player.Ovens = null;
        old.Player.Oven = p.OvenAt(a).Capture();
        var fromOld = new Belnozo.Core.Player { Position = System.Numerics.Vector3.Zero };
        Core.SaveSystem.Restore(old, fromOld);
        // Restoring that layout must keep the single oven under the empty key.
        if (fromOld.OvenIfAny("") is not { Busy: true })
            { Console.WriteLine("    an old save's oven was lost rather than kept under the old wilderness key"); return false; }
        // The first range opened with the legacy key takes the old oven over: it is busy, and the
        // empty key no longer holds an oven.
        if (!fromOld.OpenOvenAt(b, Game.LegacyOvenPlace(null)).Busy || fromOld.OvenIfAny("") != null)
            { Console.WriteLine("    the first range opened did not take over the old shared oven"); return false; }
        // Once claimed, the old oven cannot also turn up in a second range.
        if (fromOld.OpenOvenAt(c, Game.LegacyOvenPlace(null)).Busy)
            { Console.WriteLine("    the old shared oven's food turned up in a second range as well"); return false; }
        // Passing a live range key as the legacy key must not let another range take that oven.
        // The new range stays empty and the first range keeps its food.
        if (restored.OpenOvenAt(Game.OvenPlace(village2 + new System.Numerics.Vector3(0, 9, 0)), a).Busy
            || !restored.OvenAt(a).Busy)
            { Console.WriteLine("    a range took another range's oven as if it were an old one"); return false; }
        // Mills follow the same rule as ovens: different places give different mills, and the same
        // place gives the same one each time.
        var mill = p.MillAt(Game.MillPlace(village), 15f);
        var mill2 = p.MillAt(Game.MillPlace(village2), 22.5f);
        if (ReferenceEquals(mill, mill2) || !ReferenceEquals(mill, p.MillAt(Game.MillPlace(village), 15f)))
            { Console.WriteLine("    two windmills' stretchers share one mill, or one stretcher gives two"); return false; }
        Console.WriteLine($"    '{a}', '{b}' and '{c}' are three ovens; {food.Id} put in one of them " +
                          $"stayed in one of them, through the save and back; an old shared oven went to one range only; two windmills are two mills");
        return true;
    }

    private static bool OvenWoodGoesToTheBag()
    {
        string root = Path.GetTempPath();
        // A unique folder under the temp path gives the item database its own directory, which the
        // finally block deletes, ignoring any error.
        string chest = Path.Combine(root, "belnozo_ovenwood_" + Guid.NewGuid().ToString("N"));
        try
        {
            // The oven screen is built over a real renderer and an item database kept in that
            // folder.
            var screen = new Core.OvenScreen(new Rendering.Widgets(new Rendering.UiRenderer()),
                                           new Items.ItemDatabase(chest, seedDerived: false));
            var oven = new Items.Oven();
            // the floor, first: a cold oven takes a stack as one act
            if (oven.AddFuel(5) != 5 || oven.FuelWhole != 5)
                { Console.WriteLine($"    FLOOR: five logs would not go on a cold fire ({oven.FuelWhole} whole)"); return false; }
            screen.Open(oven, "probe");
            var player = new Belnozo.Core.Player { Position = System.Numerics.Vector3.Zero };
            // anything dropped is kept, so a log landing on the floor is visible
            var landed = new List<Items.ItemDefinition>();
            // Anything dropped is collected here, so a log that lands on the floor shows up in the
            // count.
            player.Ground = landed.Add;
            // room for two logs: one stack with the rest of a stack in it
            var wood = Items.ItemDefinition.NewMaterial(Items.ForgeMaterial.Wood);
            // A wood stack two short of full leaves room for exactly two logs.
            wood.Count = wood.MaxStack - 2;
            if (!player.Inventory.TryAdd(wood))
                { Console.WriteLine("    FLOOR: an empty bag would not take the wood"); return false; }
            // ballast fills the bag, so five logs find room for two and no more
            int ballast = 0;
            while (player.Inventory.TryAdd(Items.ItemDefinition.NewWeapon(Items.Archetype.Dagger))) ballast++;
            int before = player.MaterialCount(Items.ForgeMaterial.Wood);
            // Asking for five logs must move two into the bag and leave three whole logs in the
            // firebox, with nothing dropped.
            string said = screen.TakeWoodForChecks(player, 5);
            // Problems are collected rather than returned at once, so every mismatch is printed.
            var bad = new List<string>();
            if (player.MaterialCount(Items.ForgeMaterial.Wood) != before + 2)
                bad.Add($"room for two logs took {player.MaterialCount(Items.ForgeMaterial.Wood) - before}");
            if (oven.FuelWhole != 3)
                bad.Add($"the firebox kept {oven.FuelWhole} whole logs of five, not the three the bag had no room for");
            if (landed.Count > 0)
                bad.Add($"{landed.Sum(i => i.Count)} log(s) landed at the player's feet as well as going back on the fire");
            // and once full: a full bag takes no more logs
            string again = screen.TakeWoodForChecks(player, 5);
            if (oven.FuelWhole != 3 || player.MaterialCount(Items.ForgeMaterial.Wood) != before + 2 || landed.Count > 0)
                bad.Add($"a bag with no room moved logs: {oven.FuelWhole} left on the fire, {landed.Count} drop(s) on the floor");
            if (again != "YOUR BAG IS FULL")
                bad.Add($"a bag with no room said \"{again}\"");
            foreach (var m in bad) Console.WriteLine("    " + m);
            // The summary line is printed only when every expectation held.
            if (bad.Count == 0)
                Console.WriteLine($"    {ballast} squares of ballast; two logs to the bag, three back on the fire (\"{said}\"), none on the floor");
            return bad.Count == 0;
        }
        finally { try { Directory.Delete(chest, recursive: true); } catch { } }
    }

}
