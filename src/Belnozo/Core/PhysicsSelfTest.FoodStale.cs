/*
 * Runs the food self-checks one after another: each check is a description and a lambda handed to
 * Check, and whatever Check returns is added to a running total that the method returns. Most
 * lambdas take a fresh item and mob database pair from Pantry, build a Player with Stats, AddItem
 * and a slot ItemId, then drive eating, an Oven or the cooking skill. Each lambda then compares
 * the results with item data and Player, Oven and Larder constants. Skill levels are raised by
 * granting exactly the XP gap between XpForLevel(n) and the current XpOf. The last check is a
 * named method instead of a lambda.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Silk.NET.Input;

namespace Belnozo.Core;

/// <summary>
/// Self-checks that report how many of them failed.
/// </summary>
public static partial class PhysicsSelfTest
{

    /// <summary>
    /// Food checks: meats and their names, eating and digestion, the oven and
    /// its wood, the cooking skill, and where food is sold and cooked.
    /// </summary>
    public static int RunFoodChecks()
    {
        // Each Check result below is added in turn, so the value returned is the sum over every
        // check in this method.
        int failures = 0;
        failures += Check("every animal's meat is named after the animal", () =>
        {
            (ItemDatabase items, MobDatabase _) = Pantry();
            // For each kind in KillEffigy.All, the item found by MeatId must be named
            // Names[(int)kind] plus " Meat". A missing item yields null through ?. and so fails
            // the comparison.
            return KillEffigy.All.All(kind => items.Find(KillEffigy.MeatId(kind))?.Name == KillEffigy.Names[(int)kind] + " Meat");
        });
        failures += Check("a bigger animal heals more and takes longer to cook", () =>
        {
            (ItemDatabase items, MobDatabase _) = Pantry();
            // The null-forgiving operators do not guard anything: if an item or its Food is
            // missing, the member access throws inside the lambda rather than returning false.
            bool healing = items.Find("bear_meat")!.Food!.Heals > items.Find("wolf_meat")!.Food!.Heals;
            bool cooking = items.Find("reindeer_meat")!.Food!.CookSeconds > items.Find("wolf_meat")!.Food!.CookSeconds;
            return healing && cooking;
        });
        failures += Check("animals yield meat, and slimes and skeletons do not", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            // Only the bear is checked against a specific loot id. The slime and skeleton flags
            // are true when those mobs have any loot id, and a mob missing from the database also
            // reads as false.
            bool animal = mobs.Find("bear")?.LootItemId == "bear_meat";
            bool slime = mobs.Find("slime")?.LootItemId is not null;
            bool skeleton = mobs.Find("skeleton")?.LootItemId is not null;
            return animal && !slime && !skeleton;
        });
        failures += Check("a kill leaves that animal's own meat, whatever else it was carrying", () =>
        {
            (ItemDatabase items, MobDatabase _) = Pantry();
            // The kind is passed to PoolLootItemId as its int value.
            int kill = (int)KillEffigy.Kind.Bear;
            string meat = "bear_meat";
            // There are three pools: the meat alone, the meat listed after two popcorn ids, and an
            // empty pool. The animal's own meat must be picked even when it is the last entry, and
            // the empty pool must give null.
            return KillEffigy.PoolLootItemId(kill, new List<string> { meat }) == meat
                && KillEffigy.PoolLootItemId(kill, new List<string> { ItemDatabase.GoldenPopcornId, ItemDatabase.XPPopcornScriptId, meat }) == meat
                && KillEffigy.PoolLootItemId(kill, Array.Empty<string>()) is null;
        });
        failures += Check("raw food cannot be eaten, and says to cook it", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            // This NPC blueprint is passed as the human argument to every EatAsked call in this
            // check.
            MobBlueprint human = new MobBlueprint { Id = "villager", Name = "Villager", IsNpc = true };
            Player player = new Player();
            // Each Player in this method gets Stats with both databases before its slots or skills
            // are touched.
            player.Stats(items, mobs);
            // The count of 10 set up here is what the Count comparison after the refused bite
            // expects to be unchanged.
            player.AddItem(10f);

            player.SlotByIndex(0).ItemId = "bear_meat";
            // EatAsked returns a status code; EatCookFirst is the refusal expected for raw meat.
            int rawAsked = player.EatAsked(0, new Oven(), mobs, human: human);
            // A refusal must leave the item id, the count and the player's health exactly as they
            // were.
            bool rawSaved = rawAsked == Player.EatCookFirst && player.SlotByIndex(0).ItemId == "bear_meat" && player.SlotByIndex(0).Count == 10f;
            bool healthUntouched = player.Health == player.MaxHealth;

            // The slot now holds the mob id itself, which must get the same EatCookFirst code and
            // leave health untouched.
            player.SlotByIndex(0).ItemId = "wolf";
            int carcassAsked = player.EatAsked(0, new Oven(), mobs, human: human);
            bool carcassSaved = carcassAsked == Player.EatCookFirst && player.SlotByIndex(0).ItemId == "wolf" && player.Health == player.MaxHealth;

            return rawSaved && healthUntouched && carcassSaved;
        });
        failures += Check("a meal lands over the digestion rather than at the bite", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            MobBlueprint human = new MobBlueprint { Id = "villager", Name = "Villager", IsNpc = true };
            Player player = new Player();
            player.Stats(items, mobs);
            player.AddItem(10f);
            // Takes the first item whose Food is cooked (Raw false). The expectations below use
            // Player constants rather than that item's own numbers.
            player.SlotByIndex(0).ItemId = items.All.First(d => d.Food is { Raw: false }).Id;
            // The bite must report EatDigesting and take one piece (10 to 9). Health must not move
            // yet, and hunger must be set to a quarter of MaxHunger at once.
            bool bit = player.EatAsked(0, Stoked(), mobs, human: human) == Player.EatDigesting
                && player.SlotByIndex(0).Count == 9f
                && player.Health == player.MaxHealth
                && Math.Abs(player.Hunger - Player.MaxHunger / 4f) < 0.001f;
            // 120 updates of 0.5 seconds advance 60 seconds of digestion. After that, health must
            // reach BaseMaxHealth and hunger must be spent.
            for (int i = 0; i < 120; i++)
            {
                player.Update(0.5f);
            }
            return bit && Math.Abs(player.Health - Player.BaseMaxHealth) < 0.001f && player.Hunger <= 0f;
        });

        failures += Check("raw food is CARRIED, and refusing it never takes it out of your hand", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            MobBlueprint human = new MobBlueprint { Id = "villager", Name = "Villager", IsNpc = true };
            Player player = new Player();
            player.Stats(items, mobs);
            player.AddItem(1f);

            player.SlotByIndex(0).ItemId = "bear_meat";
            // SacrificeHeartAt returns a message string. Raw meat must get this exact text and
            // stay in slot 0 with its count of 1.
            bool craftRefused = player.SacrificeHeartAt(0, items, mobs, human) == "Raw meat stays in the hand. Cook it first."
                && player.SlotByIndex(0).ItemId == "bear_meat" && player.SlotByIndex(0).Count == 1f;

            player.SlotByIndex(0).ItemId = "wolf";
            // EatRefusal turns the EatCookFirst code into the text shown. The slot is read again
            // to confirm nothing was taken.
            bool eatPickRefused = player.EatRefusal(0, Player.EatCookFirst) == "Cook that first — eat the meat, not the beast."
                && player.SlotByIndex(0).ItemId == "wolf" && player.SlotByIndex(0).Count == 1f;

            return craftRefused && eatPickRefused;
        });

        failures += Check("both ways of eating go through the same door", () =>
        {
            (ItemDatabase items, MobDatabase _) = Pantry();
            // carries is true when an id resolves to an item with a Food blueprint; an unknown id
            // gives null and so false.
            Func<string, bool> carries = id => items.Find(id)?.Food is not null;

            bool uncookedNamed = KillEffigy.All.All(kind => carries(KillEffigy.MeatId(kind)));
            // The is var pattern always matches, so it only binds Chicken to a local for the
            // carries test.
            bool chickenNamed = KillEffigy.Kind.Chicken is var chicken && carries(KillEffigy.MeatId(chicken));
            bool rawCarried = KillEffigy.All.All(kind => carries(KillEffigy.MeatId(kind)));
            // The water and mushsweet ids from PoiQuotas must resolve to food items too.
            bool waterNamed = carries(PoiQuotas.WaterItemId);
            bool mushsweetNamed = carries(PoiQuotas.MushsweetItemId);

            return uncookedNamed && rawCarried && chickenNamed && waterNamed && mushsweetNamed;
        });
        failures += Check("the oven cooks one piece at a time and lights the next itself", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            Player player = new Player();
            player.Stats(items, mobs);
            player.AddItem(1f);
            player.SlotByIndex(0).ItemId = "chicken_meat";

            // The fuel amount is derived from FuelCapacity. Later reads divide Fuel by BarScale
            // and truncate to compare against this count.
            int fuel = (int)Oven.FuelCapacity / 10;
            Oven oven = new Oven();
            oven.AddFuel(fuel);

            // Place takes the piece from the player's slot onto the oven, and Cooking must be true
            // right after.
            oven.Place(player.Slot(0), player, items);
            bool lit = oven.Cooking;

            // After 30 seconds, one finished piece must be on the Tray and the oven must still
            // report Cooking. Fuel divided by BarScale must be one less than was added.
            oven.Tick(30f);

            bool done = oven.Tray.Count == 1 && oven.Cooking;
            bool fuelUsed = (int)(oven.Fuel / Oven.BarScale) == fuel - 1;

            return lit && done && fuelUsed;
        });
        failures += Check("a full tray stops the fire rather than burning what is on it", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            int fuel = (int)Oven.FuelCapacity / 10;
            Oven oven = new Oven();
            oven.AddFuel(fuel);
            Player player = new Player();
            player.Stats(items, mobs);

            // The player gets Capacity slots so each tray position can be fed from its own slot.
            player.AddItem((float)Oven.Capacity);
            // Each slot feeds one chicken to AddMeat; the return values are discarded in this
            // loop.
            for (int i = 0; i < Oven.Capacity; i++)
            {
                player.SlotByIndex(i).ItemId = "chicken_meat";
                _ = oven.AddMeat(player.Slot(i), player);
            }
            // Right after loading, the oven must be cooking with nothing finished yet.
            bool burning = oven.Cooking && oven.Tray.Count == 0;

            player.SlotByIndex(0).ItemId = "chicken_meat";
            // Once the oven is full, AddMeat must return 1 and leave the chicken in slot 0.
            bool broughtBack = oven.AddMeat(player.Slot(0), player) == 1 && player.SlotByIndex(0).ItemId == "chicken_meat";

            // Two full cook times for a 15-second base at the player's cooking level, from
            // Larder.CookSecondsFor. Afterwards exactly one piece may be on the Tray.
            oven.Tick(Larder.CookSecondsFor(15f, player.Attributes.Cooking));
            oven.Tick(Larder.CookSecondsFor(15f, player.Attributes.Cooking));

            return burning && broughtBack && oven.Tray.Count == 1;
        });
        failures += Check("an oven mid-cook survives a save", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            Player player = new Player();
            player.Stats(items, mobs);
            player.AddItem(1f);
            player.SlotByIndex(0).ItemId = "chicken_meat";

            int fuel = (int)Oven.FuelCapacity / 10;
            Oven oven = new Oven();
            oven.AddFuel(fuel);

            oven.Place(player.Slot(0), player, items);
            oven.Tick(30f);

            // Save writes the oven under the key path "kit/test", and Load reads it back with that
            // same path from an XmlParser over the saved text.
            XmlSerializer saved = new XmlSerializer();
            oven.Save(saved, "kit/test");
            Oven restored = new Oven();
            restored.Load(new XmlParser(saved.ToString()), "kit/test");

            // The fuel count, the completed count and the level stored for position 0 must all
            // survive the round trip. That level must match the player's Cooking.
            return (int)(restored.Fuel / Oven.BarScale) == fuel - 1
                && restored.Completed == 1
                && Math.Abs(restored.LevelOf(0) - player.Attributes.Cooking) < 0.001f;
        });
        failures += Check("nothing cooks without wood, and one log buys thirty seconds of cooking", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            Player cook = new Player();
            cook.Stats(items, mobs);
            cook.AddItem(1f);
            cook.SlotByIndex(0).ItemId = "chicken_meat";

            Oven oven = new Oven();
            // An oven with no fuel must refuse meat with the Refused value.
            bool noFuel = oven.AddMeat(cook.Slot(0), cook) == Oven.Refused;

            oven.AddFuel(1);
            // One log must give Fuel equal to SecondsPerLog times BarScale exactly: the quotient
            // matches and the remainder is zero.
            return noFuel && oven.Fuel / Oven.BarScale == Oven.SecondsPerLog && oven.Fuel % Oven.BarScale == 0f;
        });
        failures += Check("when the wood runs out the bar stops where it is and the meat stays on the fire", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            Player player = new Player();
            player.Stats(items, mobs);
            player.AddItem(1f);
            player.SlotByIndex(0).ItemId = "chicken_meat";

            Oven oven = new Oven();
            oven.AddFuel(1);
            oven.Place(player.Slot(0), player, items);

            // The tick runs past what a single log pays for.
            float seconds = 120f;
            oven.Tick(seconds);

            // Afterwards fuel must be empty while the oven still reports Cooking with one bar and
            // no finished piece. StartAt[0] plus the ticked seconds must equal the full cook time
            // within 0.01.
            return oven.Fuel == 0f
                && oven.Cooking
                && oven.CookingBars == 1
                && Math.Abs(oven.StartAt[0] + seconds - Larder.CookSecondsFor(15f, player.Attributes.Cooking)) < 0.01f
                && oven.Tray.Count == 0;
        });
        failures += Check("wood comes back out a log at a time, and takes its thirty seconds with it", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            Player player = new Player();
            player.Stats(items, mobs);
            player.AddWood(1f);

            Oven oven = new Oven();
            oven.AddFuel(1);

            // Reclaim returns how many logs it moved to the player. A second call on the emptied
            // firebox must return zero.
            int returned = oven.Reclaim(player);
            return returned == 1
                && oven.Fuel == 0f
                && (int)player.Wood() == 1
                && oven.Reclaim(player) == 0f;
        });
        failures += Check("wood is spent only while something is cooking", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            Player player = new Player();
            player.Stats(items, mobs);
            player.AddItem(1f);
            player.SlotByIndex(0).ItemId = "chicken_meat";

            Oven oven = new Oven();
            oven.AddFuel(1);
            oven.Place(player.Slot(0), player, items);
            // The tick runs 20 seconds past the cook time. The piece must finish, and the fuel
            // read as Fuel divided by BarScale must still be 1.
            oven.Tick(Larder.CookSecondsFor(15f, player.Attributes.Cooking) + 20f);

            return oven.Tray.Count == 1 && oven.Fuel / Oven.BarScale == 1;
        });
        failures += Check("the firebox holds ninety-nine logs, and they are forty-nine and a half minutes of cooking", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            Player player = new Player();
            player.Stats(items, mobs);
            // The player and the oven are offered five logs more than FuelCapacity divided by
            // BarScale.
            player.AddWood(Oven.FuelCapacity / Oven.BarScale + 5);

            Oven oven = new Oven();
            oven.AddFuel(Oven.FuelCapacity / Oven.BarScale + 5);

            // Fuel must stop at FuelCapacity, and Reclaim must hand back only the logs that fit.
            return oven.Fuel == Oven.FuelCapacity
                && oven.Reclaim(player) == Oven.FuelCapacity / Oven.BarScale
                && player.Wood() == 5 + 99 - Oven.FuelCapacity / Oven.BarScale;
        });
        failures += Check("a swallowed meal starts the hand's mouthful, and a refusal never does", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            MobBlueprint human = new MobBlueprint { Id = "villager", Name = "Villager", IsNpc = true };
            Player player = new Player();
            player.Stats(items, mobs);
            player.AddItem(3f);

            // The first cooked item is used, and its CookSeconds sets the length of the eating
            // animation.
            ItemDefinition cut = items.All.First(d => d.Food is { Raw: false });
            FoodBlueprint food = cut.Food!;

            player.SlotByIndex(0).ItemId = cut.Id;
            _ = player.EatAsked(0, Stoked(), mobs, human: human);
            // After one bite, EatMouthful must equal EatAnimationSeconds. That length must be the
            // food's CookSeconds divided by EatSecondsDivisor.
            bool swallowed = player.EatMouthful == player.EatAnimationSeconds
                && player.EatAnimationSeconds == food.CookSeconds / Player.EatSecondsDivisor
                && player.EatMouthful <= player.EatAnimationSeconds;

            // A second bite before the first ends adds another full animation length, so
            // EatMouthful doubles.
            _ = player.EatAsked(0, Stoked(), mobs, human: human);
            bool stacked = player.EatMouthful == player.EatAnimationSeconds * 2f;

            // Updating one second past the remaining mouthful must bring it to zero.
            player.Update(player.EatMouthful + 1f);
            bool finished = player.EatMouthful == 0f;

            // After OpenInventory, a refused raw bite must leave EatMouthful at zero.
            player.OpenInventory();
            player.SlotByIndex(0).ItemId = "bear_meat";
            _ = player.EatAsked(0, new Oven(), mobs, human: human);
            bool raw = player.EatMouthful == 0f;

            return swallowed && stacked && finished && raw;
        });
        failures += Check("a mouthful blocks a swing, and the empty hand swings again only after it", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            MobBlueprint human = new MobBlueprint { Id = "villager", Name = "Villager", IsNpc = true };
            Player player = new Player();
            player.Stats(items, mobs);
            player.AddItem(2f);

            ItemDefinition cut = items.All.First(d => d.Food is { Raw: false });
            player.SlotByIndex(0).ItemId = cut.Id;
            _ = player.EatAsked(0, Stoked(), mobs, human: human);
            // IsEating must be true once the cooked bite is taken.
            bool eating = player.IsEating;

            player.OpenInventory();
            // The swing is tried mid-mouthful. It must not start, so SwingPhase stays 0 and
            // SwingId stays 0.
            player.Swing(Time.Tick, new List<MobKind> { MobsDatabaseChecks.Kind(mobs, "bear") });
            bool blocked = player.EatMouthful > 0f && player.SwingPhase == 0f && player.SwingId == 0;

            // Once the mouthful has run out, the same swing must go through and raise SwingId to
            // 1.
            player.Update(player.EatMouthful + 1f);
            player.Swing(Time.Tick, new List<MobKind> { MobsDatabaseChecks.Kind(mobs, "bear") });
            bool free = !player.IsEating && player.SwingId == 1;

            return eating && blocked && free;
        });

        failures += Check("a point of cooking takes a quarter second off every cook, down to the floor", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            Player cook = new Player();
            cook.Stats(items, mobs);
            cook.AddItem(2f);

            // SlowestCut returns a nullable value, and .Value throws if it is empty. Its cut is
            // expected to cook in 20 seconds.
            ItemDefinition cut = SlowestCut(items)!.Value.Definition;
            // base60 minus base80 must equal CookCutSeconds(80). eighty is the base CookSeconds
            // less that same cut.
            float base60 = Larder.CookSecondsFor(cut.Food!.CookSeconds, 60);
            float base80 = Larder.CookSecondsFor(cut.Food.CookSeconds, 80);
            float eighty = cut.Food.CookSeconds - Player.CookCutSeconds(80);

            cook.SlotByIndex(0).ItemId = cut.Id;
            Oven oven = Stoked();
            _ = oven.Place(cook.Slot(0), cook, items);
            // CookSecondsOf(0) reads the cook time the oven gave the piece just placed, and it is
            // compared exactly with eighty.
            float at80 = oven.CookSecondsOf(0);

            // After the XP for level 200, Cooking must read 100 and NextCookCutPieces must be 0.
            cook.GainSkillXp(Attribute.Cooking, LifeSkills.XpForLevel(200) - cook.Attributes.XpOf(Attribute.Cooking));

            // FoodModifier for the oven-fire key at level 80 is truncated to int and compared with
            // 5.
            bool fromMasterwork = Math.Abs(base60 - base80 - Player.CookCutSeconds(80)) < 0.001f
                && cut.Food.CookSeconds == 20f
                && Math.Abs((int)items.FoodModifier(mobs, ItemDatabase.OvenFireKey, 80) - 5f) < 0.001f;
            return fromMasterwork && at80 == eighty && cook.NextCookCutPieces() == 0 && Math.Abs(cook.Attributes.Cooking - 100f) < 0.001f;
        });
        failures += Check("the meat ladder opens a rung every five levels, and wolf meat asks for none", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            Player cook = new Player();
            cook.Stats(items, mobs);
            cook.AddItem(1f);
            cook.SlotByIndex(0).ItemId = KillEffigy.MeatId(KillEffigy.Kind.Chicken);

            // cut is Cooking minus the level the slot's item needs, and it is recomputed on every
            // call.
            Func<float> cut = () => cook.Attributes.Cooking - cook.CookLevelNeeded(cook.SlotByIndex(0).ItemId!, items);
            float asBorn = cut();

            // The margin after reaching level 3 is compared with the starting margin asBorn.
            cook.GainSkillXp(Attribute.Cooking, LifeSkills.XpForLevel(3) - cook.Attributes.XpOf(Attribute.Cooking));
            float stilled = cut() - asBorn;
            cook.GainSkillXp(Attribute.Cooking, LifeSkills.XpForLevel(5) - cook.Attributes.XpOf(Attribute.Cooking));
            // toThe65 is taken at level 5 against the popcorn script id and is expected to be 2.
            float toThe65 = cook.Attributes.Cooking - cook.CookLevelNeeded(ItemDatabase.XPPopcornScriptId, items);
            cook.GainSkillXp(Attribute.Cooking, LifeSkills.XpForLevel(30) - cook.Attributes.XpOf(Attribute.Cooking));

            // After the XP for level 30, the margin must have grown by 6, FoodCookCut for the
            // popcorn script id must be 6, and Cooking must read 70.
            bool ladder = stilled == 0f
                && cut() - asBorn == 6
                && cook.FoodCookCut(ItemDatabase.XPPopcornScriptId, items) == 6
                && toThe65 == 2f;
            return ladder && Math.Abs(cook.Attributes.Cooking - 70f) < 0.001f;
        });
        failures += Check("at cooking fifty a meal heals a quarter more, and at ninety-nine half more", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            MobBlueprint human = new MobBlueprint { Id = "villager", Name = "Villager", IsNpc = true };
            Player eater = new Player();
            eater.Stats(items, mobs);
            ItemDefinition cut = SlowestCut(items)!.Value.Definition;
            // FoodHealAmount is the cut's heal with no skill bonus, which the first measurement
            // must match.
            int unlearnt = KillEffigy.FoodHealAmount(cut.Food!);

            // healTaken gives one piece, eats it and runs 200 one-second updates so digestion can
            // finish. It returns health above BaseMaxHealth on the same player each time.
            Func<float> healTaken = () =>
            {
                eater.AddItem(1f);
                eater.SlotByIndex(0).ItemId = cut.Id;
                _ = eater.EatAsked(0, Stoked(), mobs, human: human);
                for (int i = 0; i < 200; i++)
                {
                    eater.Update(1f);
                }
                return eater.Health - Player.BaseMaxHealth;
            };

            float atOne = healTaken();
            // Each raise grants only the XP missing to reach the named level.
            eater.GainSkillXp(Attribute.Cooking, LifeSkills.XpForLevel(50) - eater.Attributes.XpOf(Attribute.Cooking));
            float atFifty = healTaken();
            eater.GainSkillXp(Attribute.Cooking, LifeSkills.XpForLevel(99) - eater.Attributes.XpOf(Attribute.Cooking));
            float atNinetyNine = healTaken();

            // The heals at 50 and 99 must be the first heal times CookingHealFiftyBonus and
            // CookingHealMasterBonus, within 0.01.
            return Math.Abs(atOne - unlearnt) < 0.01f && Math.Abs(atFifty - atOne * Player.CookingHealFiftyBonus) < 0.01f && Math.Abs(atNinetyNine - atOne * Player.CookingHealMasterBonus) < 0.01f;
        });
        failures += Check("at cooking sixty one raw piece cooks into two, and the pair crosses the tray together", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            Player cook = new Player();
            cook.Stats(items, mobs);
            // The player reaches level 60 before placing, and the placed piece must produce 2 and
            // take two bars.
            cook.GainSkillXp(Attribute.Cooking, LifeSkills.XpForLevel(60) - cook.Attributes.XpOf(Attribute.Cooking));
            cook.AddItem(2f);

            Oven oven = Stoked();
            cook.SlotByIndex(0).ItemId = "chicken_meat";
            _ = oven.Place(cook.Slot(0), cook, items);
            bool doublesAt60 = oven.ProducesOf(0) == 2 && oven.CountBars() == 2;

            cook.SlotByIndex(1).ItemId = "chicken_meat";
            // AddMeat is called 40 times on one slot with results ignored. The state afterwards
            // must be one partial stack at 8 bars and 16 bars in all.
            for (int i = 0; i < 40; i++)
            {
                _ = oven.AddMeat(cook.Slot(1), cook);
            }
            bool afterTheBurn = oven.PartialCount == 1 && oven.PartialBarsAt[0] == 8 && oven.CountBars() == 16;

            // One cook time later, both pieces must be on the Tray and no partial stack left. The
            // produced item must heal what FoodHealAmount gives for chicken meat.
            oven.Tick(Larder.CookSecondsFor(15f, cook.Attributes.Cooking));
            bool outTogether = oven.Tray.Count == 2 && oven.PartialCount == 0 && items.Find(oven.ProducesOf(0))!.Food!.Heals == KillEffigy.FoodHealAmount(items.Find("chicken_meat")!.Food!);
            return doublesAt60 && afterTheBurn && outTogether;
        });

        failures += Check("a food merchant sells the four humblest meats, cooked, and nothing above them", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            // MerchantFood must give four cooked Wholesome items of four distinct kinds, each at
            // merchant depth 3 from StrongholdDepth. Chicken and pig must be among them, and bear
            // and cow must not.
            List<ItemDefinition> sold = items.MerchantFood(mobs);

            return sold.Count == 4
                && sold.All(d => d.Food is { Raw: false } && FoodProfile.ProfileOf(d.Food.Kind) == CookingProfile.Wholesome)
                && sold.Select(d => d.Food!.Kind).Distinct().Count() == 4
                && sold.All(d => items.MerchantDepth(d.Id, DungeonDatabase.StrongholdDepth, mobs) == 3)
                && sold.Any(d => d.Id == "chicken") && sold.Any(d => d.Id == "pig")
                && sold.All(d => d.Id != "bear" && d.Id != "cow");
        });

        failures += Check("the oven is on the BENCHES shelf, and so is what it used to be", () =>
        {
            // This check builds its own ItemDatabase from Paths.Items rather than using Pantry,
            // and it loads it before any Find.
            ItemDatabase items = new ItemDatabase(Paths.Items, true);
            items.Load();
            ItemDefinition? oven = items.Find("oven");
            ItemDefinition? table = items.Find("cooking_table");
            ItemDefinition? cook = items.Find("worthless_cook");
            ItemDefinition? baker = items.Find("baker");

            // A missing item compares its Functional as null, so that flag is false.
            bool ovenDoes = oven?.Functional == FunctionalKind.Cooks;
            bool tableStill = table?.Functional == FunctionalKind.CraftingTable;
            bool cookStill = cook?.Functional == FunctionalKind.Cooks;

            // OvenFireMobs must still list worthless_cook.
            bool cookStillRecommended = items.OvenFireMobs().Any(m => m.Id == "worthless_cook");

            // The property pattern checks Segment and StationId together and fails on a null oven.
            // StationShelf("benches") must also contain the oven.
            bool onBenches = oven is { Segment: BuildSegment.Stations, StationId: "benches" }
                             && items.StationShelf("benches").Any(d => d.Id == "oven");

            // Passes when baker has no StationId, and also when baker is missing.
            bool bakerRecommended = baker?.StationId == null;
            // ExportShelf must return non-null text that is empty, starts with 'c', or starts with
            // "false".
            bool bakersSaved = items.ExportShelf("baker") is { } shelf && (shelf.Length == 0 || shelf.StartsWith('c') || shelf.StartsWith("false"));

            return ovenDoes && tableStill && cookStill && cookStillRecommended && onBenches && bakerRecommended && bakersSaved;
        });

        failures += Check("every range is its own oven - two farms, two ranges in one village - and an old save's oven goes to one range", () =>
        {
            (ItemDatabase items, MobDatabase _) = Pantry();
            // First throws if worthless_cook is absent. Its Uid is the template both ranges are
            // built from.
            string cookUid = items.All.First(d => d.Id == "worthless_cook").Uid!;
            ItemInstance range = items.RangeFromTemplate(cookUid);
            Poi poi = new Poi { Id = "test" };
            FarmPlot first = new FarmPlot(new BlockPosition(0, 5, 0));
            FarmPlot second = new FarmPlot(new BlockPosition(10, 5, 0));

            // RangeIsKilnOrOven takes a name or a uid. Oven, benches and cooking_table by name,
            // and the cook's uid, must count. Forge and the uid "2" must not.
            bool naming = KillEffigy.RangeIsKilnOrOven("oven", null) && KillEffigy.RangeIsKilnOrOven("benches", null) && KillEffigy.RangeIsKilnOrOven("cooking_table", null) && KillEffigy.RangeIsKilnOrOven(null, cookUid) && !KillEffigy.RangeIsKilnOrOven("forge", null) && !KillEffigy.RangeIsKilnOrOven(null, "2");

            // SetStove stores a range for a plot in the poi. The two plots get separate instances
            // from RangeFromTemplate, with Build run on the first plot in between.
            FarmPlotBuilder.SetStove(poi, first, range);
            _ = FarmPlotBuilder.Build(poi, first, items, new List<ItemDefinition> { items.Find("chicken")! }, default, default);
            FarmPlotBuilder.SetStove(poi, second, items.RangeFromTemplate(cookUid));

            FarmPlot old = new FarmPlot(new BlockPosition(20, 5, 0));
            FarmPlot cookId = new FarmPlot(new BlockPosition(30, 5, 0));
            // Two more plots get ranges from RangeFromLegacyCookIndex, one with "1" and one with
            // the cook's uid.
            FarmPlotBuilder.SetStove(poi, old, items.RangeFromLegacyCookIndex("1"));
            FarmPlotBuilder.SetStove(poi, cookId, items.RangeFromLegacyCookIndex(cookUid));

            // StoveOf reads each plot's range back, and each must carry its own expected Uid
            // string.
            ItemInstance? fromFirst = FarmPlotBuilder.StoveOf(poi, first, items);
            ItemInstance? fromSecond = FarmPlotBuilder.StoveOf(poi, second, items);
            ItemInstance? fromOld = FarmPlotBuilder.StoveOf(poi, old, items);
            ItemInstance? fromId = FarmPlotBuilder.StoveOf(poi, cookId, items);

            bool resolved = fromFirst?.Uid is "cbr-2" && fromSecond?.Uid is "v-2" && fromOld?.Uid is "cbr-3" && fromId?.Uid is "cbr-4";

            return naming && resolved;
        });
        // The last check passes a named method as the delegate.
        failures += Check("logs taken off the fire into a full bag go back on the fire, and none land on the floor as well", LogsOffTheFireIntoAFullBagGoBackOnIt);
        // The sum of every Check result in this method.
        return failures;
    }
}
