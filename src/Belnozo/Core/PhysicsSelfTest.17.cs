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
    /// Spawner checks: which mobs a spawner offers as creatures or as NPC
    /// foes, how the POI and dungeon benches place and cycle a foe pack, and
    /// what a foe placed from a spawner card carries.
    /// </summary>
    public static int RunFoeSpawnerChecks()
    {
        int failures = 0;
        failures += Check("a spawner stands up creatures or NPC foes, and a press walks only its own family", () =>
        {
            MobDatabase mobs = FoeLibrary(true);
            List<string> creatures = SpawnerFamilies.Creatures(mobs);
            List<string> foes = SpawnerFamilies.Foes(mobs);
            if (!creatures.Contains("wolf") || !creatures.Contains("wolfish") || creatures.Contains("zz_bandit") || creatures.Contains("aa_raider") || creatures.Contains("baker"))
            {
                Console.WriteLine("    creatures: [" + string.Join(", ", creatures) + "]");
                return false;
            }
            // The foe list keeps library order rather than sorting by id: "zz_bandit" comes before
            // "aa_raider" only because FoeLibrary lists it first.
            if (foes.Count != 2 || foes[0] != "zz_bandit" || foes[1] != "aa_raider") { Console.WriteLine("    foes: [" + string.Join(", ", foes) + "]"); return false; }
            if (!SpawnerFamilies.IsFoe(mobs, "aa_raider") || SpawnerFamilies.IsFoe(mobs, "baker") || SpawnerFamilies.IsFoe(mobs, "wolf")) { Console.WriteLine("    a foe, a peaceful person and a wolf were told apart wrongly"); return false; }
            // With two foes, stepping forward or back from either one lands on the other, so both
            // directions are checked against the same answer.
            if (SpawnerFamilies.Step(mobs, "zz_bandit", 1) != "aa_raider" || SpawnerFamilies.Step(mobs, "aa_raider", 1) != "zz_bandit" || SpawnerFamilies.Step(mobs, "zz_bandit", -1) != "aa_raider")
            {
                Console.WriteLine("    a press on a foe pack left the foes");
                return false;
            }
            string id = "wolf";
            // Twice round the creature list, so a step that wraps at the end of the creatures
            // would show if it ran on into the foes or the peaceful baker.
            for (int i = 0; i < creatures.Count * 2; i++)
            {
                id = SpawnerFamilies.Step(mobs, id, 1);
                if (id == "zz_bandit" || id == "aa_raider" || id == "baker")
                {
                    Console.WriteLine("    pressing through the creatures landed on " + id);
                    return false;
                }
            }
            // Switching family lands on the first mob of the other family, and with no foe in the
            // library the switch has nowhere to go and gives null.
            return SpawnerFamilies.Switch(mobs, "wolfish") == "zz_bandit" && SpawnerFamilies.Switch(mobs, "aa_raider") == "wolf" && SpawnerFamilies.Switch(FoeLibrary(false), "wolf") == null;
        });
        failures += Check("the POI bench places a pack of NPC foes: its own rack tool, a card that walks foes, and no SIZE for a person", () =>
        {
            string folder = Path.Combine(Path.GetTempPath(), "belnozo_foes_poi_" + Guid.NewGuid());
            UiRenderer ui = new UiRenderer();
            Widgets widgets = new Widgets(ui);
            PoiForgeScreen screen = ScreenWithAReadyPoi(FoeLibrary(true), ui, widgets, folder);
            screen.Draw(0, 0);
            Vector2? spawnerTool = CentreOf(ui, "FOE SPAWNER");
            if (spawnerTool is null)
            {
                Console.WriteLine("    the rack has no FOE SPAWNER");
                return false;
            }
            Shoot(screen, ui, widgets, () => screen.Draw(0, 0));

            PoiBlueprint placed = screen.OpenForChecks;
            if (placed.Spawners.Count != 1 || placed.Spawners[0].Mob != "zz_bandit")
            {
                Console.WriteLine("    a press with FOE SPAWNER placed [" + string.Join(", ", placed.Spawners.Select(s => s.Mob)) + "]");
                return false;
            }
            PoiSpawner pack = placed.Spawners[0];
            string words = string.Join(" | ", ReadBack(ui).Select(w => w.Text));
            if (!words.Contains("FOE SPAWNER 1") || !words.Contains("NPC FOES") || !words.Contains("PEOPLE: ONE SIZE")) { Console.WriteLine("    the foe pack's card reads: " + words); return false; }

            spawnerTool = CentreOf(ui, "BANDIT");
            if (spawnerTool is null) { Console.WriteLine("    the card does not name the bandit"); return false; }
            widgets.Click(spawnerTool.Value, false);
            screen.Draw(0, 0);
            if (pack.Mob != "aa_raider") { Console.WriteLine("    a press on the pack walked from the bandit to " + pack.Mob); return false; }
            // The health is set before the family is switched so the switch can be seen to keep
            // the pack's card numbers while it changes the mob.
            pack.Override.HealthPoints = 77f;
            spawnerTool = CentreOf(ui, "NPC FOES");
            if (spawnerTool is null) { Console.WriteLine("    the card has no SPAWNS row"); return false; }
            widgets.Click(spawnerTool.Value, false);
            screen.Draw(0, 0);
            words = string.Join(" | ", ReadBack(ui).Select(w => w.Text));
            // Back among creatures the card drops the FOE prefix, so "SPAWNER 1" must show while
            // "FOE SPAWNER 1" must not.
            if (pack.Mob != "wolf" || pack.Override.HealthPoints != 77f || !words.Contains("SPAWNER 1") || words.Contains("FOE SPAWNER 1") || !words.Contains("CREATURES")) { Console.WriteLine($"    turned back, the pack is {pack.Mob} with HP {pack.Override.HealthPoints}: {words}"); return false; }

            UiRenderer emptyUi = new UiRenderer();
            Widgets emptyWidgets = new Widgets(emptyUi);
            PoiForgeScreen emptyScreen = ScreenWithAReadyPoi(FoeLibrary(false), emptyUi, emptyWidgets, folder);
            // This press begins its own frame at the talk size, with the pointer at (-1, -1) so it
            // rests over no widget when the frame begins.
            Shoot(emptyScreen, emptyUi, emptyWidgets, () => { emptyUi.Begin(TalkWidth, TalkHeight); emptyWidgets.BeginFrame(new Vector2(-1f, -1f)); emptyScreen.Draw(TalkWidth, TalkHeight); });
            // A library with no foe must leave FOE SPAWNER placing nothing rather than an empty or
            // creature pack.
            if (emptyScreen.OpenForChecks.Spawners.Count != 0) { Console.WriteLine("    FOE SPAWNER placed a pack with no foe in the library"); return false; }
            return true;
        });
        failures += Check("a dungeon spawner card turns its pack into NPC foes and back, and its mob press walks foes only", () =>
        {
            UiRenderer ui = new UiRenderer();
            Widgets widgets = new Widgets(ui);
            string folder = Path.Combine(Path.GetTempPath(), "belnozo_foes_dungeon_" + Guid.NewGuid());
            MobDatabase mobs = FoeLibrary(true);
            DungeonForgeScreen forge = new DungeonForgeScreen(widgets, new DungeonDatabase(Path.Combine(folder, "dungeons")), new DungeonRoomDatabase(Path.Combine(folder, "rooms")), mobs, new ItemDatabase(Path.Combine(folder, "items"), true), new AssetDatabase(Path.Combine(folder, "assets")));
            DungeonBlueprint open = new DungeonBlueprint { Name = "Checked" };
            DungeonSpawner pack = new DungeonSpawner { Mob = "wolf" };
            open.Spawners.Add(pack);
            // The card cells are keyed by their name, so a name used twice in the layout would
            // throw here.
            Dictionary<string, (string, float, float, float, float)> cells = DungeonForgeScreen.SpawnerCardLayout(360f).ToDictionary(b => b.Item1);

            // The first "family" press turns the wolves into the first foe, and the last turns the
            // pack back to the first creature, "wolf".
            PressSpawnerCell(ui, widgets, forge, open, pack, cells, "family");
            if (pack.Mob != "zz_bandit") { Console.WriteLine("    CREATURES pressed turned the wolves into " + pack.Mob); return false; }
            PressSpawnerCell(ui, widgets, forge, open, pack, cells, "mob");
            if (pack.Mob != "aa_raider") { Console.WriteLine("    the mob press walked the bandit to " + pack.Mob); return false; }
            PressSpawnerCell(ui, widgets, forge, open, pack, cells, "mob");
            if (pack.Mob != "zz_bandit") { Console.WriteLine("    the mob press walked the raider to " + pack.Mob); return false; }
            PressSpawnerCell(ui, widgets, forge, open, pack, cells, "family");
            return pack.Mob == "wolf";
        });
        failures += Check("an NPC foe placed from a spawner card is a hostile, armed person carrying every number the card set", () =>
        {
            MobBlueprint bandit = new MobBlueprint { Id = "bandit", Name = "Bandit", IsNpc = true, Hostile = true, Aggressive = true, HealthPoints = 40f, DamagePoints = 5f, ChaseSpeedMetres = 3f, AttackInterval = 1.5f, RangedWeapon = "musket", ArmourItemIds = new List<string> { "leather_cap" }, WeaponItemId = "worn_shortsword" };
            MobStatOverride card = new MobStatOverride { HealthPoints = 77f, DamagePoints = 9f, ChaseSpeedMetres = 5.5f, AttackInterval = 0.9f, SizeMultiplier = 2f, WeaponItemId = "forged_sword_2", Name = "Road Captain" };
            MobKind placed = card.Place(bandit, null, out MobBlueprint held);

            List<string> failure = new List<string>();
            if (!placed.IsNpc || !placed.Hostile) { failure.Add($"placed as npc {placed.IsNpc}, hostile {placed.Hostile}"); }
            if (placed.BaseHealth != 77f) { failure.Add($"health {placed.BaseHealth}"); }
            if (placed.BaseDamage != 9f) { failure.Add($"damage {placed.BaseDamage}"); }
            if (MathF.Abs(placed.ChaseSpeedMetres - 5.5f) > 1e-3f) { failure.Add($"speed {placed.ChaseSpeedMetres}"); }
            if (MathF.Abs(placed.AttackInterval - 0.9f) > 1e-3f) { failure.Add($"swing {placed.AttackInterval}"); }
            // Whatever SIZE the card holds, a person is placed 1.8 m tall; the 2x multiplier on
            // the card must not reach an NPC.
            if (placed.HeightMetres != 1.8f) { failure.Add($"a person stood {placed.HeightMetres}m"); }
            if (placed.AggroRangeMetres <= 0f) { failure.Add("no notice at all"); }
            if (held.WeaponItemId != "forged_sword_2") { failure.Add($"holding {held.WeaponItemId}"); }
            // The card replaces the weapon and name but must keep what it does not set: hostility,
            // ranged weapon and armour come from the design.
            if (!held.Hostile || held.RangedWeapon != "musket" || !held.ArmourItemIds.Contains("leather_cap")) { failure.Add("the card dropped what the design is: hostile, its musket, its armour"); }
            if (held.Name != "Road Captain") { failure.Add($"named {held.Name}"); }
            if (failure.Count > 0) { Console.WriteLine("    " + string.Join("; ", failure)); return false; }
            return true;
        });
        return failures;
    }
    #region Pantry

    /// <summary>The whole item and mob library, loaded from the data folder, with food ensured for the mobs.</summary>
    private static (ItemDatabase Items, MobDatabase Mobs) Pantry()
    {
        MobDatabase mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        ItemDatabase items = new ItemDatabase(Paths.Items, true);
        items.Load();
        // Food is ensured after both libraries are loaded, because the meat for each mob can only
        // be made once the mobs are known.
        items.EnsureFood(mobs);
        return (items, mobs);
    }

    private static Oven Stoked()
    {
        Oven oven = new Oven();
        // Ninety-nine logs, the firebox limit the firebox check relies on, so a later AddMeat or
        // Place is never refused for want of wood.
        oven.AddFuel(99);
        return oven;
    }

    /// <summary>The raw food that takes longest to cook at its own cooking level, or null when there is none.</summary>
    private static (ItemDefinition Definition, int Level, float Seconds)? SlowestCut(ItemDatabase items)
    {
        (ItemDefinition Definition, int Level, float Seconds)? slowest = null;
        foreach (ItemDefinition candidate in items.All)
        {
            // Only raw food can go on the fire, so cooked meals and every item without food are
            // passed over; a null entry in the library is skipped the same way.
            if (candidate?.Food is not { Raw: true } food)
            {
                continue;
            }
            // Times are compared after the cooking-level cut, so the slowest piece is the one that
            // stays slowest at the level it asks for, not the one with the largest raw cook time.
            float seconds = Larder.CookSecondsFor(food.CookSeconds, food.CookLevel);
            // A tie keeps the earlier item, so of two raw foods with equal cook times the first
            // one in library order wins.
            if (slowest is not null && seconds <= slowest.Value.Seconds)
            {
                continue;
            }
            slowest = (candidate, food.CookLevel, seconds);
        }
        return slowest;
    }

    #endregion

    /// <summary>
    /// Food checks: meats and their names, eating and digestion, the oven and
    /// its wood, the cooking skill, and where food is sold and cooked.
    /// </summary>
    public static int RunFoodChecks()
    {
        int failures = 0;
        failures += Check("every animal's meat is named after the animal", () =>
        {
            (ItemDatabase items, MobDatabase _) = Pantry();
            // The meat name is the animal name from KillEffigy.Names with " Meat" after it, so a
            // kind whose meat is missing from the library fails here too.
            return KillEffigy.All.All(kind => items.Find(KillEffigy.MeatId(kind))?.Name == KillEffigy.Names[(int)kind] + " Meat");
        });
        failures += Check("a bigger animal heals more and takes longer to cook", () =>
        {
            (ItemDatabase items, MobDatabase _) = Pantry();
            bool healing = items.Find("bear_meat")!.Food!.Heals > items.Find("wolf_meat")!.Food!.Heals;
            bool cooking = items.Find("reindeer_meat")!.Food!.CookSeconds > items.Find("wolf_meat")!.Food!.CookSeconds;
            return healing && cooking;
        });
        failures += Check("animals yield meat, and slimes and skeletons do not", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            bool animal = mobs.Find("bear")?.LootItemId == "bear_meat";
            bool slime = mobs.Find("slime")?.LootItemId is not null;
            bool skeleton = mobs.Find("skeleton")?.LootItemId is not null;
            return animal && !slime && !skeleton;
        });
        failures += Check("a kill leaves that animal's own meat, whatever else it was carrying", () =>
        {
            (ItemDatabase items, MobDatabase _) = Pantry();
            int kill = (int)KillEffigy.Kind.Bear;
            string meat = "bear_meat";
            // The kill's own meat is picked out from anywhere in the pool, and an empty pool gives
            // null rather than some other item.
            return KillEffigy.PoolLootItemId(kill, new List<string> { meat }) == meat
                && KillEffigy.PoolLootItemId(kill, new List<string> { ItemDatabase.GoldenPopcornId, ItemDatabase.XPPopcornScriptId, meat }) == meat
                && KillEffigy.PoolLootItemId(kill, Array.Empty<string>()) is null;
        });
        failures += Check("raw food cannot be eaten, and says to cook it", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            MobBlueprint human = new MobBlueprint { Id = "villager", Name = "Villager", IsNpc = true };
            Player player = new Player();
            player.Stats(items, mobs);
            player.AddItem(10f);

            player.SlotByIndex(0).ItemId = "bear_meat";
            int rawAsked = player.EatAsked(0, new Oven(), mobs, human: human);
            // A refused bite must leave the stack whole: still the same item and still 10 pieces.
            bool rawSaved = rawAsked == Player.EatCookFirst && player.SlotByIndex(0).ItemId == "bear_meat" && player.SlotByIndex(0).Count == 10f;
            bool healthUntouched = player.Health == player.MaxHealth;

            // An animal carcass, not only its meat, is refused with the same cook-first answer.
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
            player.SlotByIndex(0).ItemId = items.All.First(d => d.Food is { Raw: false }).Id;
            bool bit = player.EatAsked(0, Stoked(), mobs, human: human) == Player.EatDigesting
                && player.SlotByIndex(0).Count == 9f
                && player.Health == player.MaxHealth
                && Math.Abs(player.Hunger - Player.MaxHunger / 4f) < 0.001f;
            // 120 ticks of half a second give 60 seconds, which the check takes as long enough for
            // the whole meal to digest.
            for (int i = 0; i < 120; i++)
            {
                player.Update(0.5f);
            }
            // Health is compared to the base maximum, not the current one, after the hunger has
            // been worked off.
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
            bool craftRefused = player.SacrificeHeartAt(0, items, mobs, human) == "Raw meat stays in the hand. Cook it first."
                && player.SlotByIndex(0).ItemId == "bear_meat" && player.SlotByIndex(0).Count == 1f;

            player.SlotByIndex(0).ItemId = "wolf";
            bool eatPickRefused = player.EatRefusal(0, Player.EatCookFirst) == "Cook that first — eat the meat, not the beast."
                && player.SlotByIndex(0).ItemId == "wolf" && player.SlotByIndex(0).Count == 1f;

            return craftRefused && eatPickRefused;
        });

        failures += Check("both ways of eating go through the same door", () =>
        {
            (ItemDatabase items, MobDatabase _) = Pantry();
            Func<string, bool> carries = id => items.Find(id)?.Food is not null;

            bool uncookedNamed = KillEffigy.All.All(kind => carries(KillEffigy.MeatId(kind)));
            bool chickenNamed = KillEffigy.Kind.Chicken is var chicken && carries(KillEffigy.MeatId(chicken));
            bool rawCarried = KillEffigy.All.All(kind => carries(KillEffigy.MeatId(kind)));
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

            // A tenth of the firebox, as logs, so one log can be seen to go over thirty seconds of
            // cooking.
            int fuel = (int)Oven.FuelCapacity / 10;
            Oven oven = new Oven();
            oven.AddFuel(fuel);

            oven.Place(player.Slot(0), player, items);
            bool lit = oven.Cooking;

            oven.Tick(30f);

            // One piece is ready after thirty seconds and the oven is still marked cooking, which
            // the check names lighting the next.
            bool done = oven.Tray.Count == 1 && oven.Cooking;
            // Fuel is stored in bar units; dividing by BarScale gives whole logs, so 30 seconds
            // must use exactly one log.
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

            player.AddItem((float)Oven.Capacity);
            for (int i = 0; i < Oven.Capacity; i++)
            {
                player.SlotByIndex(i).ItemId = "chicken_meat";
                // Filling every tray before any cooks lets the check see that a full oven burns
                // nothing while all are still raw.
                _ = oven.AddMeat(player.Slot(i), player);
            }
            bool burning = oven.Cooking && oven.Tray.Count == 0;

            player.SlotByIndex(0).ItemId = "chicken_meat";
            // With the trays full, AddMeat gives back 1 and the piece stays in the hand.
            bool broughtBack = oven.AddMeat(player.Slot(0), player) == 1 && player.SlotByIndex(0).ItemId == "chicken_meat";

            // Two full cook times pass, but with a full tray only one piece comes out ready, which
            // the check takes as the fire stopping rather than burning on.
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

            XmlSerializer saved = new XmlSerializer();
            oven.Save(saved, "kit/test");
            Oven restored = new Oven();
            // The oven is saved and read back under the same key; a different key would not find
            // the saved state.
            restored.Load(new XmlParser(saved.ToString()), "kit/test");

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
            bool noFuel = oven.AddMeat(cook.Slot(0), cook) == Oven.Refused;

            oven.AddFuel(1);
            // One log is FuelSecondsPerLog seconds, held as a whole multiple of BarScale with no
            // part-log left over.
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

            float seconds = 120f;
            oven.Tick(seconds);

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

            int returned = oven.Reclaim(player);
            // Reclaiming gives whole logs back and takes their seconds out; a second reclaim on an
            // empty firebox returns 0.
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
            oven.Tick(Larder.CookSecondsFor(15f, player.Attributes.Cooking) + 20f);

            // The extra 20 seconds after the piece is done must burn no wood, so the one log added
            // is still there.
            return oven.Tray.Count == 1 && oven.Fuel / Oven.BarScale == 1;
        });
        failures += Check("the firebox holds ninety-nine logs, and they are forty-nine and a half minutes of cooking", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            Player player = new Player();
            player.Stats(items, mobs);
            // Five logs over the firebox limit are offered; the oven takes the limit and the rest
            // stay with the player.
            player.AddWood(Oven.FuelCapacity / Oven.BarScale + 5);

            Oven oven = new Oven();
            oven.AddFuel(Oven.FuelCapacity / Oven.BarScale + 5);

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

            ItemDefinition cut = items.All.First(d => d.Food is { Raw: false });
            FoodBlueprint food = cut.Food!;

            player.SlotByIndex(0).ItemId = cut.Id;
            _ = player.EatAsked(0, Stoked(), mobs, human: human);
            // The mouthful lasts the cook time over EatSecondsDivisor, so a 20 s cook with a
            // divisor of 4 would give a 5 s mouthful.
            bool swallowed = player.EatMouthful == player.EatAnimationSeconds
                && player.EatAnimationSeconds == food.CookSeconds / Player.EatSecondsDivisor
                && player.EatMouthful <= player.EatAnimationSeconds;

            _ = player.EatAsked(0, Stoked(), mobs, human: human);
            // A second bite adds to the mouthful rather than starting it over, so it doubles.
            bool stacked = player.EatMouthful == player.EatAnimationSeconds * 2f;

            player.Update(player.EatMouthful + 1f);
            bool finished = player.EatMouthful == 0f;

            player.OpenInventory();
            player.SlotByIndex(0).ItemId = "bear_meat";
            _ = player.EatAsked(0, new Oven(), mobs, human: human);
            // A refused raw bite must leave the mouthful at zero.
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
            bool eating = player.IsEating;

            player.OpenInventory();
            player.Swing(Time.Tick, new List<MobKind> { MobsDatabaseChecks.Kind(mobs, "bear") });
            // A swing during a mouthful is dropped whole: no phase and no swing id are given out.
            bool blocked = player.EatMouthful > 0f && player.SwingPhase == 0f && player.SwingId == 0;

            player.Update(player.EatMouthful + 1f);
            player.Swing(Time.Tick, new List<MobKind> { MobsDatabaseChecks.Kind(mobs, "bear") });
            // Once the mouthful has run out the first swing allowed gets id 1, showing the blocked
            // one never counted.
            bool free = !player.IsEating && player.SwingId == 1;

            return eating && blocked && free;
        });

        failures += Check("a point of cooking takes a quarter second off every cook, down to the floor", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            Player cook = new Player();
            cook.Stats(items, mobs);
            cook.AddItem(2f);

            ItemDefinition cut = SlowestCut(items)!.Value.Definition;
            float base60 = Larder.CookSecondsFor(cut.Food!.CookSeconds, 60);
            float base80 = Larder.CookSecondsFor(cut.Food.CookSeconds, 80);
            // Each cooking point takes CookCutSeconds off; at level 80 the slowest piece should
            // cook in its base time less that cut.
            float eighty = cut.Food.CookSeconds - Player.CookCutSeconds(80);

            cook.SlotByIndex(0).ItemId = cut.Id;
            Oven oven = Stoked();
            _ = oven.Place(cook.Slot(0), cook, items);
            float at80 = oven.CookSecondsOf(0);

            // Xp for level 200 is given to show the level stops at 100 and there are no more
            // pieces to be gained.
            cook.GainSkillXp(Attribute.Cooking, LifeSkills.XpForLevel(200) - cook.Attributes.XpOf(Attribute.Cooking));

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

            Func<float> cut = () => cook.Attributes.Cooking - cook.CookLevelNeeded(cook.SlotByIndex(0).ItemId!, items);
            float asBorn = cut();

            // At level 3 the gap between level and need must not move, as no rung opens before the
            // fifth level.
            cook.GainSkillXp(Attribute.Cooking, LifeSkills.XpForLevel(3) - cook.Attributes.XpOf(Attribute.Cooking));
            float stilled = cut() - asBorn;
            cook.GainSkillXp(Attribute.Cooking, LifeSkills.XpForLevel(5) - cook.Attributes.XpOf(Attribute.Cooking));
            float toThe65 = cook.Attributes.Cooking - cook.CookLevelNeeded(ItemDatabase.XPPopcornScriptId, items);
            cook.GainSkillXp(Attribute.Cooking, LifeSkills.XpForLevel(30) - cook.Attributes.XpOf(Attribute.Cooking));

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
            int unlearnt = KillEffigy.FoodHealAmount(cut.Food!);

            Func<float> healTaken = () =>
            {
                eater.AddItem(1f);
                eater.SlotByIndex(0).ItemId = cut.Id;
                _ = eater.EatAsked(0, Stoked(), mobs, human: human);
                // 200 seconds of ticks are taken as long enough to digest a whole meal of the
                // slowest piece.
                for (int i = 0; i < 200; i++)
                {
                    eater.Update(1f);
                }
                // Health gained is measured above the base maximum, so each call must start from
                // full base health.
                return eater.Health - Player.BaseMaxHealth;
            };

            float atOne = healTaken();
            eater.GainSkillXp(Attribute.Cooking, LifeSkills.XpForLevel(50) - eater.Attributes.XpOf(Attribute.Cooking));
            float atFifty = healTaken();
            eater.GainSkillXp(Attribute.Cooking, LifeSkills.XpForLevel(99) - eater.Attributes.XpOf(Attribute.Cooking));
            float atNinetyNine = healTaken();

            // The heal at level 1 is the food's own heal amount, and the two bonuses scale that
            // number.
            return Math.Abs(atOne - unlearnt) < 0.01f && Math.Abs(atFifty - atOne * Player.CookingHealFiftyBonus) < 0.01f && Math.Abs(atNinetyNine - atOne * Player.CookingHealMasterBonus) < 0.01f;
        });
        failures += Check("at cooking sixty one raw piece cooks into two, and the pair crosses the tray together", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            Player cook = new Player();
            cook.Stats(items, mobs);
            cook.GainSkillXp(Attribute.Cooking, LifeSkills.XpForLevel(60) - cook.Attributes.XpOf(Attribute.Cooking));
            cook.AddItem(2f);

            Oven oven = Stoked();
            cook.SlotByIndex(0).ItemId = "chicken_meat";
            _ = oven.Place(cook.Slot(0), cook, items);
            // From cooking sixty a single raw piece is set to make two and takes two bars.
            bool doublesAt60 = oven.ProducesOf(0) == 2 && oven.CountBars() == 2;

            cook.SlotByIndex(1).ItemId = "chicken_meat";
            for (int i = 0; i < 40; i++)
            {
                _ = oven.AddMeat(cook.Slot(1), cook);
            }
            // Forty presses fill the trays; one pair is left half placed at bar 8, making 16 bars
            // in all.
            bool afterTheBurn = oven.PartialCount == 1 && oven.PartialBarsAt[0] == 8 && oven.CountBars() == 16;

            oven.Tick(Larder.CookSecondsFor(15f, cook.Attributes.Cooking));
            // Doubling must not halve the heal: each cooked piece heals what plain chicken does.
            bool outTogether = oven.Tray.Count == 2 && oven.PartialCount == 0 && items.Find(oven.ProducesOf(0))!.Food!.Heals == KillEffigy.FoodHealAmount(items.Find("chicken_meat")!.Food!);
            return doublesAt60 && afterTheBurn && outTogether;
        });

        failures += Check("a food merchant sells the four humblest meats, cooked, and nothing above them", () =>
        {
            (ItemDatabase items, MobDatabase mobs) = Pantry();
            List<ItemDefinition> sold = items.MerchantFood(mobs);

            // Merchant food is the four Wholesome kinds, one of each, all cooked, each sold from
            // depth 3 below a stronghold.
            return sold.Count == 4
                && sold.All(d => d.Food is { Raw: false } && FoodProfile.ProfileOf(d.Food.Kind) == CookingProfile.Wholesome)
                && sold.Select(d => d.Food!.Kind).Distinct().Count() == 4
                && sold.All(d => items.MerchantDepth(d.Id, DungeonDatabase.StrongholdDepth, mobs) == 3)
                && sold.Any(d => d.Id == "chicken") && sold.Any(d => d.Id == "pig")
                && sold.All(d => d.Id != "bear" && d.Id != "cow");
        });

        failures += Check("the oven is on the BENCHES shelf, and so is what it used to be", () =>
        {
            ItemDatabase items = new ItemDatabase(Paths.Items, true);
            items.Load();
            ItemDefinition? oven = items.Find("oven");
            ItemDefinition? table = items.Find("cooking_table");
            ItemDefinition? cook = items.Find("worthless_cook");
            ItemDefinition? baker = items.Find("baker");

            bool ovenDoes = oven?.Functional == FunctionalKind.Cooks;
            bool tableStill = table?.Functional == FunctionalKind.CraftingTable;
            bool cookStill = cook?.Functional == FunctionalKind.Cooks;

            bool cookStillRecommended = items.OvenFireMobs().Any(m => m.Id == "worthless_cook");

            bool onBenches = oven is { Segment: BuildSegment.Stations, StationId: "benches" }
                             && items.StationShelf("benches").Any(d => d.Id == "oven");

            bool bakerRecommended = baker?.StationId == null;
            // The baker's export is accepted when empty or when it starts with 'c' or "false".
            bool bakersSaved = items.ExportShelf("baker") is { } shelf && (shelf.Length == 0 || shelf.StartsWith('c') || shelf.StartsWith("false"));

            return ovenDoes && tableStill && cookStill && cookStillRecommended && onBenches && bakerRecommended && bakersSaved;
        });

        failures += Check("every range is its own oven - two farms, two ranges in one village - and an old save's oven goes to one range", () =>
        {
            (ItemDatabase items, MobDatabase _) = Pantry();
            string cookUid = items.All.First(d => d.Id == "worthless_cook").Uid!;
            ItemInstance range = items.RangeFromTemplate(cookUid);
            Poi poi = new Poi { Id = "test" };
            FarmPlot first = new FarmPlot(new BlockPosition(0, 5, 0));
            FarmPlot second = new FarmPlot(new BlockPosition(10, 5, 0));

            // A range counts by station id or by cook uid; "forge" and an unknown uid "2" must
            // not.
            bool naming = KillEffigy.RangeIsKilnOrOven("oven", null) && KillEffigy.RangeIsKilnOrOven("benches", null) && KillEffigy.RangeIsKilnOrOven("cooking_table", null) && KillEffigy.RangeIsKilnOrOven(null, cookUid) && !KillEffigy.RangeIsKilnOrOven("forge", null) && !KillEffigy.RangeIsKilnOrOven(null, "2");

            // The first farm's stove is built before the second is set, so a range shared between
            // them would show in the uids.
            FarmPlotBuilder.SetStove(poi, first, range);
            _ = FarmPlotBuilder.Build(poi, first, items, new List<ItemDefinition> { items.Find("chicken")! }, default, default);
            FarmPlotBuilder.SetStove(poi, second, items.RangeFromTemplate(cookUid));

            FarmPlot old = new FarmPlot(new BlockPosition(20, 5, 0));
            FarmPlot cookId = new FarmPlot(new BlockPosition(30, 5, 0));
            FarmPlotBuilder.SetStove(poi, old, items.RangeFromLegacyCookIndex("1"));
            FarmPlotBuilder.SetStove(poi, cookId, items.RangeFromLegacyCookIndex(cookUid));

            ItemInstance? fromFirst = FarmPlotBuilder.StoveOf(poi, first, items);
            ItemInstance? fromSecond = FarmPlotBuilder.StoveOf(poi, second, items);
            ItemInstance? fromOld = FarmPlotBuilder.StoveOf(poi, old, items);
            ItemInstance? fromId = FarmPlotBuilder.StoveOf(poi, cookId, items);

            // Each farm gets its own range uid, and both the old index "1" and a cook uid read
            // from an old save land on a range of their own.
            bool resolved = fromFirst?.Uid is "cbr-2" && fromSecond?.Uid is "v-2" && fromOld?.Uid is "cbr-3" && fromId?.Uid is "cbr-4";

            return naming && resolved;
        });
        failures += Check("logs taken off the fire into a full bag go back on the fire, and none land on the floor as well", LogsOffTheFireIntoAFullBagGoBackOnIt);
        return failures;
    }

    #region Forge names

    /// <summary>
    /// The rename flow on the weapon and armour benches, each run over its
    /// own scratch library.
    /// </summary>
    private static int RunForgeNameChecks()
    {
        int failures = 0;
        failures += Check("a name typed at a weapon bench stays with the design it was typed for: nothing put on the bench after it wears it, CLONE names only its copy, and a design left on the bench keeps its own", () =>
            WithNamingScratch((library, ui, widgets) =>
            {
                ForgeScreen forge = new ForgeScreen(widgets, library);
                return NamesStayWithTheirDesigns(new NamingBench
                {
                    Name = "weapon bench",
                    Bench = BenchKind.Weapon,
                    First = "SWORD",
                    Other = "AXE",
                    Taught = new[] { Trainings.For(ForgeWeaponKind.Sword), Trainings.For(ForgeWeaponKind.Axe) },
                    Drawing = (id, name) =>
                    {
                        ForgeDesign design = new ForgeDesign(ForgeWeaponKind.Sword);
                        Fill(design, ForgeMaterial.Wood, 6);
                        ItemDefinition made = design.ToItemDefinition();
                        made.Id = id;
                        made.Name = name;
                        return made;
                    },
                    Tab = forge,
                    ReloadMine = forge.ReloadMine,
                    Draw = (width, height) => forge.Draw(width, height),
                    StartFirst = () => forge.StartDesignForChecks(ForgeWeaponKind.Sword),
                    StartOther = () => forge.StartDesignForChecks(ForgeWeaponKind.Axe),
                    Lay = wanted =>
                    {
                        ForgeDesign? design = forge.DesignForChecks;
                        if (design == null)
                        {
                            return 0;
                        }
                        int before = design.FilledCells().Count();
                        // Only columns past the core that are handle cells at both top and bottom
                        // row are laid, so the handle is finished before the rest is filled.
                        for (int column = design.CoreColumn + 1; column < design.Width && design.IsHandleCell(column, 0) && design.IsHandleCell(column, design.Height - 1); column++)
                        {
                            _ = design.TryPlace(column, 0, ForgeLayer.Middle, ForgeMaterial.Wood);
                        }
                        Fill(design, ForgeMaterial.Wood, wanted);
                        // Returns what this call laid, counted against the cells already filled,
                        // so earlier parts do not count.
                        return design.FilledCells().Count() - before;
                    },
                    OwnName = () => forge.DesignForChecks?.ToItemDefinition().Name,
                    Pick = (here, wanted) => forge.PickForChecks(here, wanted),
                    Clone = wanted => forge.CloneForChecks(wanted),
                    EditDesign = item => forge.EditDesign(item),
                    Craft = () => forge.CraftForChecks(),
                    SaveDesign = () => forge.SaveDesignForChecks(),
                    Typing = () => forge.IsTyping,
                    Type = letter => forge.OnCharacter(letter),
                    Press = key => forge.OnKeyDown(key),
                    Finished = handler => forge.ForgeCompleted += handler
                }, library, ui, widgets);
            }));

        failures += Check("a name typed at an armour bench stays with the design it was typed for: nothing put on the bench after it wears it, CLONE names only its copy, and a design left on the bench keeps its own", () =>
            WithNamingScratch((library, ui, widgets) =>
            {
                ArmourForgeScreen forge = new ArmourForgeScreen(widgets, library);
                return NamesStayWithTheirDesigns(new NamingBench
                {
                    Name = "armour bench",
                    Bench = BenchKind.Armour,
                    First = "HELMET",
                    Other = "BOOTS",
                    Taught = new[] { Trainings.For(ArmourPieceKind.Helmet), Trainings.For(ArmourPieceKind.Boots) },
                    Drawing = (id, name) =>
                    {
                        ArmourForgeDesign design = new ArmourForgeDesign(ArmourPieceKind.Helmet);
                        LayOnInnerShell(design, 6);
                        ItemDefinition made = design.ToItemDefinition();
                        made.Id = id;
                        made.Name = name;
                        return made;
                    },
                    Tab = forge,
                    ReloadMine = forge.ReloadMine,
                    Draw = (width, height) => forge.Draw(width, height),
                    StartFirst = () => forge.StartDesignForChecks(ArmourPieceKind.Helmet),
                    StartOther = () => forge.StartDesignForChecks(ArmourPieceKind.Boots),
                    Lay = wanted => forge.DesignForChecks is { } design ? LayOnInnerShell(design, wanted) : 0,
                    OwnName = () => forge.DesignForChecks?.ToItemDefinition().Name,
                    Pick = (here, wanted) => forge.PickForChecks(here, wanted),
                    Clone = wanted => forge.CloneForChecks(wanted),
                    EditDesign = item => forge.EditDesign(item),
                    Craft = () => forge.CraftForChecks(),
                    SaveDesign = () => forge.SaveDesignForChecks(),
                    Typing = () => forge.IsTyping,
                    Type = letter => forge.OnCharacter(letter),
                    Press = key => forge.OnKeyDown(key),
                    Finished = handler => forge.ForgeCompleted += handler
                }, library, ui, widgets);
            }));
        return failures;
    }

    /// <summary>Lays wood on the front face of an armour design's innermost layer, row by row, until the given many parts are down or the face is full, and returns how many were placed.</summary>
    private static int LayOnInnerShell(ArmourForgeDesign design, int wanted)
    {
        (int X0, int X1, int Y0, int Y1, _, _) = design.LayerBox(0);
        int placed = 0;
        // Both loops stop as soon as the asked number is reached; TryPlace may refuse a cell, so
        // fewer may be placed.
        for (int y = 0; y <= Y1 - Y0 && placed < wanted; y++)
        {
            for (int x = 0; x <= X1 - X0 && placed < wanted; x++)
            {
                (int X, int Y, int Z) = design.FaceCell(ArmourFace.Front, 0, x, y);
                if (design.TryPlace(X, Y, Z, ForgeMaterial.Wood))
                {
                    placed++;
                }
            }
        }
        return placed;
    }

    /// <summary>
    /// Runs a naming check over an empty library in a scratch folder, then
    /// closes the bench session, puts back the player-items path, clears the
    /// bench line and deletes the folder.
    /// </summary>
    private static bool WithNamingScratch(Func<ItemDatabase, UiRenderer, Widgets, bool> run)
    {
        // An open session would leave the bench with someone else's state, so the check fails
        // rather than run on it.
        if (BenchSession.Active)
        {
            Console.WriteLine("    FLOOR: a bench session was already open, so nothing here would be a fresh bench");
            return false;
        }
        string folder = Path.Combine(Path.GetTempPath(), "belnozo_forgename_" + Guid.NewGuid().ToString("N"));
        string? restore = Paths.PlayerItemsOverride;
        try
        {
            // The player-items path points into the scratch folder so saving designs writes
            // nothing to the real shelf.
            Paths.PlayerItemsOverride = Path.Combine(folder, "shelf");
            UiRenderer ui = new UiRenderer();
            return run(new ItemDatabase(Path.Combine(folder, "library"), false), ui, new Widgets(ui));
        }
        finally
        {
            // The session, the path and the bench line are all put back even when run throws, so
            // later checks start clean.
            BenchSession.Close();
            Paths.PlayerItemsOverride = restore;
            ForgeChrome.BenchLine = null;
            ForgeChrome.BenchLineAction = null;
            // A failed delete is swallowed so clean-up can never turn a passed check into a thrown
            // error.
            try { Directory.Delete(folder, true); } catch { }
        }
    }

    #endregion
}
