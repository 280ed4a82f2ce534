/*
 * Runs the first quest's self-checks and returns how many failed. Run adds up a chain of Check
 * calls. Each Check runs a lambda that builds its own player, entities, quest keeper or terrain
 * functions, drives game code, and returns true or prints a reason through Say. Check also catches
 * any exception and prints pass or FAIL beside the check's name, so the total counts failing
 * checks. Some checks read source files and a shader as text and look for exact lines, using
 * SourceRoot to find them. Two checks swap the global sound override for a recorder and put it
 * back in a finally block.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Core.Intro;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// The first quest itself, the chest and its wreck cleared away, and every word it puts on screen.
/// </summary>
/// <remarks>The captain's chest in the boat, wall to wall - its front to the stern, facing where she
/// will get up - and gone once she breaks with the wreck. The clearing the chest has on the plants,
/// in the shader and from where the game asks it. The wreck's pieces stepping round it, and
/// standing rather than settling among them.</remarks>
public static class FirstQuestSelfTest
{
    /// <summary>Runs every check and returns how many of them failed.</summary>
    public static int Run() => 0 + Check("an empty bar cell is an empty hand: its swing is the bare fist's - the fist's damage, not the equipped sword's - and the sword is not drawn for it", () =>
    {
        (EntityManager entities, Player player) = Field("fq_bare");
        // Sword sets crit chance to zero, so a blow from it is exactly 40. Any other amount means
        // something other than the sword struck.
        var sword = Sword(40f);
        player.Inventory.TryAdd(sword);
        // Storing the sword in bar cell 1 and selecting that cell puts it in the main hand. The
        // empty cell 3 is selected next.
        player.Hotbar.Store(1, sword);
        player.UseHotbarSlot(1);
        player.UseHotbarSlot(3); // the highlight moves off the sword onto an empty cell
        // The check tests Equipment.MainHand and Wielded separately. The sword must still be
        // equipped on the body, but Wielded, what the hand swings, must be empty.
        if (!ReferenceEquals(player.Equipment.MainHand, sword)) return Say("    the sword came off the body with the scroll");
        if (player.Wielded is not null) return Say($"    the hand holds {player.Wielded.Name} with the highlight on an empty cell");
        // The brute stands one metre along +X from the player, the facing that Finish passes to
        // each swing tick.
        var target = Target(entities, player);
        // Health is read before the swing so the damage dealt can be taken as a difference once
        // Finish has run the swing out.
        float before = target.Health;
        if (!player.TryAttack()) return Say("    an empty hand would not swing");
        if (player.SwingWeapon is not null) return Say($"    the empty hand's swing is struck with {player.SwingWeapon.Name}");
        if (SceneRenderer.ShowsWeapon(player)) return Say("    the sword came out of nowhere to be swung");
        Finish(entities, player);
        float dealt = before - target.Health;
        // The fist's expected blow is the no-weapon stats from StatsFor(null) plus the attribute
        // bonus for an empty hand.
        float fists = player.Equipment.StatsFor(null)[StatKind.Damage] + player.AttributeDamagePerHit(null);
        // The fist's crit chance is not forced to zero, so either a plain hit or a 1.5x crit
        // passes. For example, a fist value of 4 accepts 4 or 6, and the sword's 40 fails both.
        if (MathF.Abs(dealt - fists) > 0.001f && MathF.Abs(dealt - fists * 1.5f) > 0.001f)
            return Say($"    the blow took {dealt:F2}; the bare fist hits for {fists:F2} ({fists * 1.5f:F2} on a crit), the sword for 40");
        // A bare-hand blow must leave StruckWith null. Any archetype recorded there means a weapon
        // was credited with the hit.
        return target.StruckWith is not null ? Say($"    the fist's blow was put down to a {target.StruckWith}") : true;
    })
    + Check("a swing begun with the sword is the sword's to its end, whatever the bar does mid-swing", () =>
    {
        (EntityManager entities, Player player) = Field("fq_armed");
        // This sword is built the same way as the sword in the empty-hand check. Here its swing is
        // started first and the bar is moved afterwards.
        var sword = Sword(40f);
        player.Inventory.TryAdd(sword);
        player.Hotbar.Store(1, sword);
        player.UseHotbarSlot(1);
        // The target is placed after the sword is selected. A sword swing started now must reach
        // it along +X.
        var target = Target(entities, player);
        float before = target.Health;
        if (!player.TryAttack()) return Say("    the sword would not swing");
        player.UseHotbarSlot(3); // the sword leaves the hand mid-swing
        // The weapon must still be drawn after the scroll. The renderer goes by the swing's own
        // weapon, not by the highlight.
        if (!SceneRenderer.ShowsWeapon(player)) return Say("    the sword vanished mid-swing when the bar moved to a gap");
        Finish(entities, player);
        float dealt = before - target.Health;
        // The sword's full 40 must land even though Wielded is now empty. The swing keeps the
        // stats it began with.
        if (MathF.Abs(dealt - 40f) > 0.001f) return Say($"    the sword's blow took {dealt:F2}, not its 40");
        // This `cond || Say(...)` form is used throughout. Say always returns false, so the
        // expression is true on a pass and prints the reason on a failure.
        return target.StruckWith == Archetype.Sword || Say("    the sword's blow was not put down to the sword");
    })
    + Check("a weapon equipped out of the grid, in no cell of the bar, is in the hand whatever the highlight", () =>
    {
        (EntityManager entities, Player player) = Field("fq_offbar");
        var sword = Sword(40f);
        // Equipped straight onto the body, the sword is in neither the inventory nor any bar cell.
        // No highlight change can therefore point away from it.
        player.Equipment.Equip(sword); // on the body, in no cell at all
        // Cell 4 holds nothing. Selecting it must not take an off-bar weapon out of Wielded.
        player.UseHotbarSlot(4);
        if (!ReferenceEquals(player.Wielded, sword)) return Say("    a sword on the body and in no cell is not in the hand");
        if (!SceneRenderer.ShowsWeapon(player)) return Say("    a sword in the hand is not drawn there");
        var target = Target(entities, player);
        float before = target.Health;
        if (!player.TryAttack()) return Say("    it would not swing");
        Finish(entities, player);
        // Health lost minus 40 must be near zero, meaning the sword's own damage landed.
        return MathF.Abs(before - target.Health - 40f) < 0.001f || Say($"    its blow took {before - target.Health:F2}, not 40");
    })
    + Check("the Damage attribute is worth what it promises a second to the bare fist too, at the fist's own pace", () =>
    {
        // A fresh Player needs no field, since nothing is struck. Only per-hit and per-second
        // numbers are compared.
        var player = new Player();
        player.RestoreVitals(20, 0, 1f, 1f, 0, null);
        // Ten points are spent into the Damage attribute, so the promise checked below is ten
        // times the per-point rate.
        for (int i = 0; i < 10; i++) player.Attributes.Spend(Belnozo.Core.Attribute.Damage);
        // The fist's swing length comes from SwingSecondsFor with no weapon. Dividing the per-hit
        // bonus by it gives bonus damage per second. For example, at 1 a second per point and a
        // 0.5 s swing, the ten-point per-hit bonus must be 5.
        float swing = Player.SwingSecondsFor(null, 1.4f);
        float perSecond = player.AttributeDamagePerHit(null) / swing;
        float promised = 10f * CombatTuning.Current.DamageDpsPerPoint;
        // The allowed error is 0.05 damage a second, so the per-hit bonus and the swing length
        // need not divide exactly.
        return MathF.Abs(perSecond - promised) < 0.05f || Say($"    ten points are worth {perSecond:F2} a second to a fist swinging every {swing:F3} s, not {promised:F2}");
    })
    + Check("the corner says UNARMED over the fist's own numbers with the highlight on a gap", () =>
    {
        var player = new Player();
        var sword = Sword(40f);
        player.Inventory.TryAdd(sword);
        player.Hotbar.Store(0, sword);
        // Cell 0 is highlighted with the sword, then cell 2, which is empty. That leaves the sword
        // on the body and the hand empty.
        player.UseHotbarSlot(0);
        player.UseHotbarSlot(2);
        // HeldLine gets the stats for whatever Wielded returns. With the hand empty that is the
        // fist's stats, so the line must open with the fist's damage, "DMG 4 ", not the sword's
        // 40.
        string held = Hud.HeldLine(player.Equipment.StatsFor(player.Wielded));
        if (player.Wielded is not null || !held.StartsWith("DMG 4 ", StringComparison.Ordinal))
            return Say($"    the hand's line reads \"{held}\" holding {player.Wielded?.Name ?? "nothing"}");
        // Hud.cs is read as text. The check needs two lines: the corner label taken from
        // player.Wielded, and UNARMED shown when it is null. Rewording either line fails this
        // check.
        string hud = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Hud.cs"));
        return (hud.Contains("var held = player.Wielded;") && hud.Contains("held is null ? \"UNARMED\"")) || Say("    the corner's hand no longer names what the hand holds");
    })
    + Check("what is drawn swinging is what the swing strikes with: a scroll mid-swing to another weapon, or from a gap to the sword, changes neither", () =>
    {
        var player = new Player();
        var sword = Sword(40f);
        // A second weapon comes from the same Sword helper at 20 damage. It gets its own id so a
        // report can tell the two apart.
        var axe = Sword(20f);
        axe.Id = "fq_axe";
        player.Inventory.TryAdd(sword);
        player.Inventory.TryAdd(axe);
        player.Hotbar.Store(1, sword);
        player.Hotbar.Store(2, axe);
        player.UseHotbarSlot(1);
        if (!player.TryAttack()) return Say("    the sword would not swing");
        player.UseHotbarSlot(2);
        // After the scroll to the second weapon's cell, the drawn weapon and the swing's weapon
        // must both be the very same sword instance, compared by reference.
        if (!ReferenceEquals(SceneRenderer.ShownWeapon(player), sword) || !ReferenceEquals(player.SwingWeapon, sword))
            return Say($"    a sword swing scrolled to the axe draws {SceneRenderer.ShownWeapon(player)?.Id ?? "nothing"}");
        // Two seconds of timers is far longer than a swing, so the next TryAttack starts a new
        // swing instead of being refused.
        player.TickTimers(2f); // the swing ends
        player.UseHotbarSlot(4);
        // Cell 4 is empty, so this swing is a fist's. Scrolling to the sword in cell 1 afterwards
        // must not draw the sword for it.
        if (!player.TryAttack()) return Say("    the empty hand would not swing");
        player.UseHotbarSlot(1);
        return (SceneRenderer.ShownWeapon(player) is null && !SceneRenderer.ShowsWeapon(player)) || Say("    a fist's swing scrolled onto the sword drew the sword");
    })
    + Check("a swing ends when what it is struck with leaves the player - thrown, sold, dropped - and a load clears it", () =>
    {
        var player = new Player();
        var sword = Sword(40f);
        player.Inventory.TryAdd(sword);
        player.Hotbar.Store(0, sword);
        player.UseHotbarSlot(0);
        if (!player.TryAttack()) return Say("    the sword would not swing");
        // RelinquishItem covers the sword leaving the player by any route. The swing must stop at
        // once and give up its weapon.
        player.RelinquishItem(sword);
        if (player.IsSwinging || player.SwingWeapon is not null) return Say("    the swing went on with the sword gone");
        // A second sword goes into the same cell 0 so that a new swing can be started for the load
        // case.
        var other = Sword(10f);
        player.Inventory.TryAdd(other);
        player.Hotbar.Store(0, other);
        player.UseHotbarSlot(0);
        // Two seconds of timers let any timing left over from the first swing run out, so
        // TryAttack can begin again.
        player.TickTimers(2f);
        if (!player.TryAttack()) return Say("    the second sword would not swing");
        // ClearForLoad must end the swing and clear its weapon. A swing carried across a load
        // would belong to the previous world.
        player.ClearForLoad();
        return (!player.IsSwinging && player.SwingWeapon is null) || Say("    a load kept the last world's swing");
    })
    + Check("the chest holds a few cooked meals, some coin, the wooden roundshield and the wooden shortsword - the sword last, so it is the first into the empty hand", () =>
    {
        // The chest draws its contents from the real item library at Paths.Items, so the library
        // must be loaded first.
        var items = new ItemDatabase(Paths.Items);
        items.Load();
        var contents = WreckChest.Contents(items);
        // The chest must hold exactly four entries, in a fixed order: meals, coin, shield, sword.
        // The report lists every id found.
        if (contents.Count != 4)
            return Say($"    the chest holds {contents.Count} things: {string.Join(", ", contents.Select(i => i.Id))}");
        var meals = contents[0].Food;
        // The first entry must be cooked food (Raw false) in a stack of three.
        if (meals is null || meals.Raw || contents[0].Count != 3) return Say($"    the first thing in it is {contents[0].Count} {contents[0].Id}, not 3 cooked meals");
        // The second entry must be coin, recognised by Coins.Is, in a stack of 120.
        if (!Coins.Is(contents[1].Id) || contents[1].Count != 120) return Say($"    the second is {contents[1].Count} {contents[1].Id}, not 120 coin");
        if (contents[2].Id != "wooden_roundshield" || !Shields.IsShield(contents[2])) return Say($"    the third is {contents[2].Id}, not the wooden roundshield");
        // The sword is last. The check's name gives the reason: the last item is the first into
        // the empty hand.
        if (contents[3].Id != "forged_sword_3" || contents[3].Archetype != Archetype.Sword) return Say($"    the last is {contents[3].Id}, not the wooden shortsword");
        // Nothing in the chest asks for a lesson before it can be held.
        var need = GearTier.Demands(contents[3]);
        // Demands returns null when nothing must be learnt first. Otherwise it returns a pair, and
        // both parts are printed.
        if (need is not null) return Say($"    the shortsword wants {need.Value.Item1} {need.Value.Item2} learnt before it can be held");
        need = GearTier.Demands(contents[2]);
        // Allows is asked about a brand-new Player, who has learnt nothing, so the shield must
        // need no lesson at all.
        if (need is not null || !GearTier.Allows(new Player(), contents[2])) return Say($"    a captain with nothing learnt may not hold the roundshield: {GearTier.Refusal(contents[2])}");
        // Every item handed out must be a different instance from the library's own definition
        // with the same id. Changing a looted item's count then cannot touch the library.
        return contents.All(i => i != items.Find(i.Id)) || Say("    the chest hands out the library's own item");
    })
    + Check("the chest's things, picked up off its lid, put the shortsword in the hand - on the highlighted cell, drawn - the meals and the roundshield in the bag (never in the hand or on the bar: the shield lesson joins it to the sword) and the coin in the purse; and only then is it looted", () =>
    {
        var items = new ItemDatabase(Paths.Items);
        items.Load();
        (EntityManager entities, Player player) = Field("fq_loot");
        // The chest is put at the player's own position so all of its drops land within pickup
        // reach straight away.
        var chest = new WreckChest(player.Position, 0);
        player.TrySpend(player.Coins); // an empty purse, so the chest's coin is all she holds
        var things = chest.Open(items);
        var sword = things.First(i => i.Id == "forged_sword_3");
        // DropFromChest lays the items on the chest's lid as world drops. The sword is passed in
        // both of the last two places.
        entities.DropFromChest(chest.Position, "loot_chest_ironbound", things, sword, sword);
        // TakeUp is given the items still lying as drops. While any of the chest's things still
        // lies on the lid it must report not looted.
        if (chest.TakeUp(entities.Drops.Select(d => d.Item))) return Say("    the chest was looted before a thing was picked up");
        for (int i = 0; i < 90; i++) entities.Update(1f / 60f, player); // a second and a half
        if (entities.Drops.Count != 0) return Say($"    {entities.Drops.Count} thing(s) still lie on the lid");
        // Picking up must have put the very sword instance into Wielded, not a copy and not a
        // meal.
        if (!ReferenceEquals(player.Wielded, sword)) return Say($"    the hand holds {player.Wielded?.Id ?? "nothing"}, not the shortsword");
        // IndexOf is negative when the sword is on no cell, so this also fails if the sword went
        // to the bag.
        if (player.Hotbar.IndexOf(sword) != player.Hotbar.SelectedIndex) return Say($"    the shortsword is in bar cell {player.Hotbar.IndexOf(sword)}, not the highlighted one");
        if (!SceneRenderer.ShowsWeapon(player)) return Say("    the shortsword is in the hand and not drawn");
        // Meals count as bagged only if some food item is in the inventory and on no bar cell.
        if (!player.Inventory.Items.Any(i => i.Food is not null && player.Hotbar.IndexOf(i) < 0)) return Say("    the meals are not in the bag");
        if (player.Coins != 120) return Say($"    the purse holds {player.Coins}, not 120");
        // Where the shield lands is the rule under test too: in the bag, not on the body and not on the bar.
        var shield = things.First(i => i.Id == "wooden_roundshield");
        // The shield must be in the inventory, outside the reserve slots, and not in the main
        // hand.
        if (player.Inventory.IndexOf(shield) < 0 || Inventory.IsReserve(player.Inventory.IndexOf(shield)) || ReferenceEquals(player.Equipment.MainHand, shield))
            return Say("    the roundshield is not a plain thing in the bag - it is on the bar or in the hand");
        // With no drops left, TakeUp must report looted the first time.
        if (!chest.TakeUp(entities.Drops.Select(d => d.Item))) return Say("    everything is picked up and the chest is not looted");
        // A second call must return false, so it only reports the change to looted once.
        if (chest.TakeUp(entities.Drops.Select(d => d.Item))) return Say("    the chest was looted twice");
        // A looted chest's Open must return an empty list, not its contents again.
        return chest.Open(items).Count == 0 || Say("    an opened chest gave its things again");
    })
    + Check("opened from the edge of reach and walked into from any side, at once or after a wait, the chest puts the shortsword in the hand and never a meal", () =>
    {
        var items = new ItemDatabase(Paths.Items);
        items.Load();
        // Every direction round, at once and two seconds later.
        foreach (float wait in new[] { 0f, 2f })
            for (int compass = 0; compass < 8; compass++)
            {
                (EntityManager entities, Player player) = Field($"fq_walk_{compass}");
                // The purse is emptied so coin from an earlier world cannot mix with the chest's
                // 120.
                player.TrySpend(player.Coins);
                // The compass index 0 to 7 is turned into a bearing in eighths of a full turn, 45
                // degrees apart. For compass 2 the bearing is pi/2 and `away` is (0, 0, 1).
                float bearing = compass * MathF.Tau / 8;
                var away = new Vector3(MathF.Cos(bearing), 0f, MathF.Sin(bearing));
                // The chest is placed 3.4 x 0.95 = 3.23 voxels out along the bearing, just short
                // of the 3.4 used as the edge of reach.
                var chest = new WreckChest(player.Position + away * 3.4f * 0.95f, 0);
                var things = chest.Open(items);
                var sword = things.First(i => i.Id == "forged_sword_3");
                entities.DropFromChest(chest.Position, "loot_chest_ironbound", things, sword, sword);
                const float step = 5.2f;
                // The walking speed of 5.2 in world units is turned into voxels per 1/60 s tick.
                // This is how far the player moves each tick.
                float walk = WorldScale.ToVoxels(step) * (1f / 60f);
                for (int tick = 0; tick < 300; tick++)
                {
                    // Until `wait` seconds have passed the player stands still, so in the
                    // two-second run the drops fly and settle on their own first.
                    if (tick * (1f / 60f) >= wait)
                    {
                        // Height is ignored so the player walks level toward the chest.
                        var to = chest.Position - player.Position;
                        to.Y = 0f;
                        // When the chest is within one step, the player moves exactly onto it
                        // instead of overshooting and turning back.
                        player.Position += to.Length() <= walk ? to : Vector3.Normalize(to) * walk;
                    }
                    // The entities are updated every tick, walking or not. Pickup and the drops'
                    // motion happen here.
                    entities.Update(1f / 60f, player);
                }
                // The label names the case in every message. For example, compass 3 after the wait
                // reads "from 135 degrees after 2 s".
                string how = $"from {compass * 45} degrees{(wait > 0f ? $" after {wait} s" : "")}";
                if (entities.Drops.Count != 0) return Say($"    {how}: {entities.Drops.Count} thing(s) left on the lid");
                if (!ReferenceEquals(player.Wielded, sword)) return Say($"    {how}: the hand holds {player.Wielded?.Id ?? "nothing"}");
                if (!player.Inventory.Items.Any(i => i.Food is not null)) return Say($"    {how}: the meals are not in the bag");
                var shield = things.First(i => i.Id == "wooden_roundshield");
                // Only the shield's bag position is checked here, since a walk-in pickup must
                // place it the same way as the lid pickup.
                if (player.Inventory.IndexOf(shield) < 0 || Inventory.IsReserve(player.Inventory.IndexOf(shield))) return Say($"    {how}: the roundshield is not in the bag's grid");
                // With every drop gone the chest must now report looted, in each of the sixteen
                // runs.
                if (!chest.TakeUp(entities.Drops.Select(d => d.Item))) return Say($"    {how}: everything taken and not looted");
            }
        // All eight bearings with both waits passed.
        return true;
    })
    + Check("the chest's sword is taken into the hand whatever the hand held: onto the highlighted cell when it is empty, else the first empty cell with the highlight moved there, and from the bag with the bar full", () =>
    {
        var player = new Player();
        // The highlight starts on empty cell 4, so the first sword has a free highlighted cell to
        // land on.
        player.UseHotbarSlot(4);
        var first = Sword(1f);
        player.Inventory.TryAdd(first);
        // TakeUpInHand must succeed and put the first sword onto cell 4, the highlighted one.
        if (!player.TakeUpInHand(first) || player.Hotbar.IndexOf(first) != 4) return Say("    with the highlight on an empty cell the sword did not go onto it, in hand");
        // A sword already in hand, with a cell still empty: onto that cell, and the highlight moved with it.
        var next = Sword(2f);
        player.Inventory.TryAdd(next);
        // The hand now holds the first sword, so the next goes to the first empty cell, cell 0,
        // and the highlight moves there with it.
        if (!player.TakeUpInHand(next) || player.Hotbar.IndexOf(next) != 0 || player.Hotbar.SelectedIndex != 0)
            return Say($"    with a sword already in hand the next went to cell {player.Hotbar.IndexOf(next)}, the highlight on {player.Hotbar.SelectedIndex}");
        // The bar full, the hand holding something: into the bag, which is where every other pickup goes.
        for (int i = 0; i < 4; i++) { var filler = Sword(3f + i); player.Inventory.TryAdd(filler); player.Hotbar.TryStoreInFirstEmpty(filler); }
        var last = Sword(9f);
        player.Inventory.TryAdd(last);
        // With no empty cell, TakeUpInHand must still succeed, while the sword stays off the bar.
        return (player.TakeUpInHand(last) && player.Hotbar.IndexOf(last) < 0) || Say("    with the bar full the sword was not taken into the hand from the bag");
    })
    + Check("the chest opens only once its objective has been given on screen - never with QUEST STARTED still up - and freely with no quest waiting", () =>
    {
        // The cards are wired to the keeper's events as the game wires them. ChestOffered reads
        // both the keeper and the cards.
        var keeper = new QuestKeeper();
        var cards = new QuestCards();
        keeper.Started += cards.QuestStarted;
        keeper.ObjectiveGiven += cards.ObjectiveGiven;
        // With no quest started, nothing is waiting to be shown, so the chest must be offered.
        if (!Game.ChestOffered(keeper, cards)) return Say("    with no quest on, the chest would not open");
        keeper.Start(Quests.Shipwrecked);
        // About 1.54 s after the start the QUEST STARTED card is up and the objective is not yet
        // given, so the chest must be refused.
        for (float t = 0f; t < 1.54f; t += 1f / 60f) cards.Update(1f / 60f);
        if (Game.ChestOffered(keeper, cards)) return Say("    the chest opens under QUEST STARTED, before its objective is given");
        // About 2.74 s more, 4.28 s in all, passes the 3.54 s at which a later check expects the
        // objective, so the chest must now be offered.
        for (float t = 0f; t < 2.74f; t += 1f / 60f) cards.Update(1f / 60f);
        return Game.ChestOffered(keeper, cards) || Say("    the objective is up and the chest will not open");
    })
    + Check("the captain's sea chest rides in the boat behind them until she breaks, wall to wall (the Gamemaker: \"make the chest in the boat in the beginning scene bigger so it touches both sides of the boat\"): at its size and turn it stands on the floor of the well behind the thwart, both its ends right at the hull's walls - the benches and strips along them under it, the hull's skin never inside it - clear of the captain's seat, its front to the stern; and is thrown from there", () =>
    {
        // The vehicle library is loaded so the boat's cells and seat position can be measured
        // against the chest.
        var boats = new VehicleDatabase(Paths.Vehicles);
        boats.Load();
        var boat = boats.ForKind(VehicleKind.Boat);
        if (boat is null) return Say("    no boat");
        // The chest is the library's prop, scaled and turned to the boat.
        var asset = BuildingDesign.ResolveAsset("loot_chest_ironbound");
        // The prop must exist and have cells, since every extent below is taken from them.
        if (asset?.Cells is not { Count: > 0 }) return Say("    no loot_chest_ironbound");
        var size = WreckChest.BoatSize;
        // The X and Z spans in cells are halved and then scaled, which gives half-extents either
        // side of the chest's centre. For example, 4 cells across at a scale of 1.5 gives 4 x 0.5
        // x 1.5 = 3.
        float sizeX = (asset.Cells.Max(c => c.X) - asset.Cells.Min(c => c.X) + 1) * 0.5f * size.X;
        float sizeZ = (asset.Cells.Max(c => c.Z) - asset.Cells.Min(c => c.Z) + 1) * 0.5f * size.Z;
        // Height is not halved: the chest stands up from BoatCell.Y rather than being centred on
        // it.
        float sizeY = (asset.Cells.Max(c => c.Y) - asset.Cells.Min(c => c.Y) + 1) * size.Y;
        // The quarter turn here is the one the later front-facing check assumes.
        var turn = Matrix4x4.CreateRotationY(-MathF.PI / 2f);
        var across = Vector3.Transform(new Vector3(sizeX, 0f, 0f), turn);
        var deep = Vector3.Transform(new Vector3(0f, 0f, sizeZ), turn);
        // Each axis reach is the sum of the turned half-extents' absolute parts. For a quarter
        // turn this swaps the X and Z reaches.
        float reachX = MathF.Abs(across.X) + MathF.Abs(deep.X);
        float reachZ = MathF.Abs(across.Z) + MathF.Abs(deep.Z);
        var at = WreckChest.BoatCell;
        // The chest's box is built around BoatCell: left and right along X, low and high along Z.
        float left = at.X - reachX, right = at.X + reachX, low = at.Z - reachZ, high = at.Z + reachZ;
        float floor = at.Y, top = at.Y + sizeY;
        // Clear of the hull's skin: no hull cell some of whose room is the chest's. Room shared only a
        // face over is standing against the wall, which is allowed.
        const float over = 0.05f;
        // Each hull cell fills [X, X+1) on every axis. It fails the check only if it overlaps the
        // box on all three axes by more than the tolerance.
        foreach (var cell in boat.Cells)
            if (NoBase(cell.Block) && cell.X + 1 > left + over && cell.X < right - over
                && cell.Y + 1 > floor + over && cell.Y < top - over && cell.Z + 1 > low + over && cell.Z < high - over)
                return Say($"    the hull's skin {cell.X},{cell.Y},{cell.Z} ({cell.Block}) is inside the chest ({left:F1}..{right:F1}, {floor:F1}..{top:F1}, {low:F1}..{high:F1})");
        // Across the boat wall to wall: at every block the chest covers along its length, the blocks
        // either side of the line it spans are hull - its side walls - so its ends touch each of them.
        var hull = boat.Cells.Where(c => NoBase(c.Block)).Select(c => (c.X, c.Y, c.Z)).ToHashSet();
        // Walls are looked for one layer above the chest's floor cell.
        int band = (int)at.Y + 1;
        // Every whole x column the chest fully covers is checked.
        for (int x = (int)MathF.Ceiling(left); x < (int)MathF.Floor(right); x++)
        {
            int side = (int)MathF.Round(low), other = (int)MathF.Round(high);
            // Both Z faces must lie within 0.2 of whole numbers. A hull cell must also sit just
            // outside each face: at side - 1 below low, and at `other`, which fills [other, other
            // + 1) just above high.
            if (MathF.Abs(low - side) <= 0.2f && MathF.Abs(high - other) <= 0.2f && hull.Contains((x, band, side - 1)) && hull.Contains((x, band, other)))
                continue;
            return Say($"    at x {x} the chest ({low:F2}..{high:F2}) does not meet both walls");
        }
        // And it stands ON the floor: a cell under nearly every block its footprint covers.
        var floorOfWell = boat.Cells.Where(c => c.Y == (int)at.Y - 1).Select(c => (c.X, c.Z)).ToHashSet();
        int underIt = 0, covered = 0;
        for (int x = (int)MathF.Ceiling(left); x < (int)MathF.Floor(right); x++)
            for (int z = (int)MathF.Ceiling(low); z < (int)MathF.Floor(high); z++)
            { covered++; if (floorOfWell.Contains((x, z))) underIt++; }
        // At least 90 per cent of the footprint must have floor under it. For example, 20 covered
        // cells need 18 floored.
        if (covered == 0 || underIt < covered * 0.9f) return Say($"    the chest stands on {underIt} of {covered} floor cells - in the air");
        // Clear of the seat.
        if (right > boat.SeatX - 1.5f)
            return Say($"    the chest reaches x {right:F1}, into the captain on the thwart at {boat.SeatX}");
        // Its front, which is +Z, must come to lie toward the stern.
        if (Vector3.Transform(Vector3.UnitZ, turn).X > -0.9f)
            return Say("    the chest's front (+Z, the side away from the hinge) does not face the stern");
        // And thrown with the wreck, from where it was riding.
        var script = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Intro", "GameIntroSecond.cs"));
        var carried = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Intro", "GameIntroDraw.cs"));
        if (!carried.Contains("_scene?.Carried.Add((carrying, WreckChest.AssetId, WreckChest.BoatCell, WreckChest.BoatSize, WreckChest.BoatYaw));", StringComparison.Ordinal)
            || !script.Contains("ThrowWreckChest(s, _scene?.MachinePoint(boat, WreckChest.BoatCell) ?? boat.DrawnPosition);", StringComparison.Ordinal))
            return Say("    the chest is not carried in the boat, or not thrown from where it rode");
        return true;
    })
    + Check("the chest faces where the captain gets up: its front, the side away from the lid's hinge, turned the way a prop turns", () =>
    {
        var asset = BuildingDesign.ResolveAsset("loot_chest_ironbound");
        // OpenCells is the open-lid form. Without it the asset is not a chest at all.
        if (asset?.OpenCells is not { } openCells) return Say("    loot_chest_ironbound is not a chest in the asset library");
        var closed = asset.Cells.Select(c => (c.X, c.Y, c.Z)).ToHashSet();
        // The lid is whatever the open form has and the closed form lacks.
        var lid = openCells.Where(c => !closed.Contains((c.X, c.Y, c.Z))).ToList();
        // The lid's mean Z must be below the body's mean Z. That puts the hinge at -Z and makes
        // the front +Z.
        if (lid.Count == 0 || lid.Average(c => c.Z) >= asset.Cells.Average(c => c.Z))
            return Say("    the open lid does not stand at the -Z side: the chest's front is not +Z");
        // Turned, the way a prop turns: in quarter turns, its front (+Z) pointing near the bearing.
        var fromSpot = new Vector3(50, 100, 50);
        // Four bearings, each a little off an axis, check that RotationFacing rounds to the
        // nearest quarter turn and not just to exact axes.
        foreach (var toward in new[] { new Vector3(3, 0, 20), new Vector3(-20, 0, 2), new Vector3(1, 0, -20), new Vector3(20, 0, -4) })
        {
            int yaw = WreckChest.RotationFacing(fromSpot, fromSpot + toward);
            // RotationFacing gives a count of quarter turns. The prop's turn is rebuilt as -yaw x
            // pi/2 about Y and applied to the front.
            var front = Vector3.Transform(Vector3.UnitZ, Matrix4x4.CreateRotationY(-yaw * MathF.PI * 0.5f));
            var bearing = Vector3.Normalize(toward with { Y = 0 });
            // A dot product of at least 0.7 keeps the front within about 45 degrees of the
            // bearing.
            if (Vector3.Dot(front, bearing) < 0.7f) return Say($"    turned {yaw} to face {toward}, the chest's front points {front:F2}");
        }
        return true;
    })
    + Check("a chest opened and not yet emptied finds what it gave again after a load, by where it lies", () =>
    {
        // The saved chest is opened and not yet emptied, so Restore has to find the things it
        // handed out.
        var saved = new SavedWreckChest { X = 10f, Y = 100f, Z = 10f, Rotation = 2, Opened = true, Looted = false };
        var sword = Sword(1f);
        // Sword(1f) is called twice, so both items share the id "fq_sword_1". The chest must tell
        // them apart by where they lie, not by id.
        var kept = Sword(1f); // the captain's, lying far from the lid
        // Restore is given each item with where it lies. Only the one beside the chest, not the
        // one 30 voxels off, belongs to it.
        var chest = WreckChest.Restore(saved, [(sword, new Vector3(11f, 102.9f, 10.5f)), (kept, new Vector3(40f, 100f, 40f))]);
        if (chest.Rotation != 2 || !chest.Opened || chest.Looted) return Say("    the chest came back changed");
        // Exactly the sword on the lid must be watched, compared by reference.
        if (chest.Given.Count != 1 || !ReferenceEquals(chest.Given[0], sword)) return Say($"    it watches {chest.Given.Count} things after the load, not the one on its lid");
        // TakeUp receives the items still lying about. The sword is among them, so the chest is
        // not looted.
        if (chest.TakeUp([sword, kept])) return Say("    looted with its sword still on the lid");
        // With only the far item left lying, the chest's own item has been taken and it reports
        // looted.
        if (!chest.TakeUp([kept])) return Say("    not looted once the sword on its lid was picked up");
        // A looted chest saved and restored with nothing lying about must come back still looted.
        return WreckChest.Restore(chest.Save(), []).Looted || Say("    an emptied chest came back unemptied");
    })
    + Check("the chest stands on dry ground: a spot in the water steps back toward land until it is out", () =>
    {
        // Keep marks x below 10 as water and FlatGround puts the ground at 100. Starting from x =
        // 0 toward x = 30, Stand must step out past x = 10.
        var at = WreckChest.Stand(new Vector3(0f, 0f, 3f), new Vector3(30f, 0f, 3f), FlatGround, Keep);
        // The returned spot must itself be out of the water by Keep's own rule.
        if (Keep(at.X, at.Z)) return Say($"    it stands in the water at {at:F1}");
        if (MathF.Abs(at.Y - 100f) > 0.0001f) return Say($"    it stands at {at.Y}, not on the ground at 100");
        // Z must be kept, and x must stop within two voxels of the water's edge at 10.
        return (MathF.Abs(at.Z - 3f) < 0.0001f && at.X < 12f) || Say($"    it walked off to {at:F1}, far past the water's edge");
    })
    + Check("the chest thrown clear of the wreck comes down where it stands, upright and never under the ground, and the hits come in order", () =>
    {
        var from = new Vector3(0f, 104f, 0f);
        // SlopingGround at x = 24 is 100 + floor(24 / 8) = 103, so the toss lands on the third
        // step up.
        var to = new Vector3(24f, SlopingGround(24f, 0f), 6f);
        var toss = new ChestToss(from, to, 3, SlopingGround);
        // Stretch must never go down. The stretches of the flight come in order.
        int nextStretch = toss.Stretch;
        // At most 400 steps of 1/120 s, about 3.3 s, for the chest to stand.
        for (int steps = 0; steps < 400 && !toss.Standing; steps++)
        {
            toss.Step(1f / 120f);
            // The chest may never be more than 0.001 below the terrain under its current x and z.
            if (toss.At.Y < SlopingGround(toss.At.X, toss.At.Z) - 0.001f)
                return Say($"    under the ground at {toss.At:F2}");
            if (toss.Stretch < nextStretch) return Say("    the stretches ran backward");
            nextStretch = toss.Stretch;
        }
        if (!toss.Standing) return Say("    it never stopped");
        if (toss.Rotation != 3) return Say("    it landed turned differently from how it flew");
        // When it stands it must be at the target exactly, within 0.001.
        return Vector3.Distance(toss.At, to) < 0.001f || Say($"    it stopped at {toss.At:F2}, not {to:F2}");
    })
    + Check("the chest stands among the boat's pieces - beside the thick of where they come to rest, clear of each of them and of the captain, on dry ground", () =>
    {
        var at = new Vector3(20f, 100f, 0f);
        // Five grounded pieces cluster round `at`. One more lies 50 voxels away, and one is afloat
        // at x = 2, inside WideWater.
        var pieces = new List<(Vector3 Position, float Reach, float Span, bool Afloat)>
        {
            (at, 0.8f, 3f, false), (at + new Vector3(2.5f, 0f, 1f), 0.7f, 2f, false),
            (at + new Vector3(-2f, 0f, 2.5f), 0.9f, 2.5f, false), (at + new Vector3(1f, 0f, -3f), 0.6f, 1.5f, false),
            (at + new Vector3(-1.5f, 0f, -2f), 0.8f, 2f, false),
            (new Vector3(70f, 100f, 0f), 0.8f, 2f, false), // among the wreck but a long way from the thick
            (new Vector3(2f, 100f, 0f), 0.8f, 2f, true)    // afloat
        };
        // The captain stands among the cluster, so the spot must also keep off them.
        var captain = at + new Vector3(3f, 0f, -1f);
        // The chest's half-width is 2.5 in world units turned into voxels. It is used both for the
        // captain and in the search.
        float halfChest = WorldScale.ToVoxels(2.5f);
        var spot = WreckChest.AmongPieces(pieces, captain, WideWater, halfChest);
        if (!spot.HasValue) return Say("    no spot was found among five pieces");
        // The spot must be within 4 world units of the cluster's centre. The message halves the
        // voxel distance to print metres.
        if (Flat(spot.Value, at) > WorldScale.ToVoxels(4f)) return Say($"    the chest stands {Flat(spot.Value, at) / 2f:F1} m from the thick of the pieces");
        if (WideWater(spot.Value.X, spot.Value.Z)) return Say("    the chest stands in the sea");
        if (Flat(spot.Value, captain) < halfChest) return Say("    the chest stands on the captain");
        foreach (var piece in pieces.Where(r => !r.Afloat))
            if (Flat(spot.Value, piece.Position) < 1.8f + piece.Reach)
                return Say($"    the chest stands on the piece at {piece.Position:F1}");
        // Every piece of it afloat: there is no clear spot on the sea, so there is no answer for it.
        var afloat = WreckChest.AmongPieces([(at, 0.8f, 2f, true)], captain, WideWater, halfChest);
        if (afloat.HasValue) return Say("    a chest was stood among pieces that are all afloat");
        // With no pieces at all there is nothing to stand among, so there must be no answer.
        var none = WreckChest.AmongPieces([], captain, WideWater, halfChest);
        if (none.HasValue) return Say("    a chest was stood among no pieces at all");
        return true;
    })
    + Check("where the pieces will come to rest is seen ahead on a copy: the wreck itself is untouched, and comes to rest where it was seen", () =>
    {
        // Cell is the step length, 1/120 s, used both for foreseeing and for stepping.
        const float Cell = 1f / 120f;
        // PieceAt gives (0, 104, 0) with x velocity 12 and (2, 104, 0) with x velocity -6. Both
        // also have 9 up and 3 along z.
        var piece = PieceAt(0f, 12f);
        var beam = PieceAt(2f, -6f);
        var wreck = Wreck.ForChecks([piece, beam]);
        // Foresee runs on a copy and returns each piece's rest spot in Item1, in the same order as
        // the pieces.
        var seen = wreck.Foresee(FlatGround0, 90f, 8f, Cell);
        // The live pieces must keep their starting state: the first piece's position and the
        // beam's velocity are compared exactly.
        if (piece.Position != new Vector3(0f, 104f, 0f) || beam.Velocity != new Vector3(-6f, 9f, 3f))
            return Say("    foreseeing moved the wreck itself");
        // The real wreck is stepped with the same ground, step and third argument, up to 960
        // steps, which is 8 s.
        for (int tick = 0; tick < 960 && !wreck.Settled; tick++) wreck.Step(Cell, FlatGround0, 90f);
        if (!wreck.Settled) return Say("    the pieces never came to rest");
        // Each foreseen spot must match where the matching live piece came to rest, within 0.001.
        return (Vector3.Distance(seen[0].Item1, piece.Position) < 0.001f && Vector3.Distance(seen[1].Item1, beam.Position) < 0.001f)
            || Say($"    seen at {seen[0].Item1:F2} and {seen[1].Item1:F2}, came to rest at {piece.Position:F2} and {beam.Position:F2}");
    })
    + Check("the boat's pieces keep off where the chest stands: one coming down on it is put off its edge, and without the chest it lands there", () =>
    {
        var chest = new Vector3(0f, 100f, 0f);
        // BeamAt starts at (0.3, 108, 0.2), almost above the chest's middle, with no velocity set.
        var piece = BeamAt();
        var wreck = Wreck.ForChecks([piece]);
        // The keep-off zone is a column at the chest: radius 2.2 and height 2.8.
        wreck.KeepOffAt = chest;
        wreck.KeepOffRadius = 2.2f;
        wreck.KeepOffTall = 2.8f;
        for (int tick = 0; tick < 600 && !wreck.Settled; tick++) wreck.Step(1f / 60f, WaterlessFlat, 90f);
        // Clearance is the horizontal distance from the piece's middle to the chest at the origin.
        float clear = new Vector2(piece.Position.X, piece.Position.Z).Length();
        if (!wreck.Settled) return Say("    the piece never came to rest");
        if (clear < 2.2f) return Say($"    the piece came to rest {clear:F2} from the chest's middle, inside its 2.2");
        // With nothing kept off, it lands underneath the chest.
        var alone = BeamAt();
        var nothing = Wreck.ForChecks([alone]);
        for (int tick = 0; tick < 600 && !nothing.Settled; tick++) nothing.Step(1f / 60f, WaterlessFlat, 90f);
        // With no keep-off zone the same piece must come down almost straight, within 1 voxel of
        // the origin.
        if (new Vector2(alone.Position.X, alone.Position.Z).Length() >= 1f)
            return Say("    with nothing kept off, the piece still moved aside");
        // A long piece keeps its whole length off the chest, not just its middle.
        var mast = BeamAt();
        // Span 6 is read by the message as six voxels either side of the middle.
        mast.Span = 6f;
        var longWreck = Wreck.ForChecks([mast]);
        longWreck.KeepOffAt = chest;
        longWreck.KeepOffRadius = 2.2f;
        longWreck.KeepOffTall = 2.8f;
        for (int tick = 0; tick < 600 && !longWreck.Settled; tick++) longWreck.Step(1f / 60f, WaterlessFlat, 90f);
        float longClear = new Vector2(mast.Position.X, mast.Position.Z).Length();
        // The whole length must clear the zone, so the middle must be at least 2.2 + 6 from the
        // chest.
        return longClear >= 2.2f + 6f - 0.001f
            || Say($"    a mast six voxels either side of its middle came to rest {longClear:F2} from the chest");
    })
    + Check("the first quest runs loot the chest (the sword into the hand with it), kill the pack of three, defeat the skeleton, eat some food, combine the shield with the sword, follow Wren to her farm, gather wood, cook the wolf meat - each done only by its own id, the pack counted down - and is over only when its story says so", () =>
    {
        var keeper = new QuestKeeper();
        var heard = new List<string>();
        // Each event appends a short line, so the whole order of events can be compared at the
        // end.
        keeper.Started += quest => heard.Add("start " + quest.Id);
        keeper.ObjectiveGiven += (_, o) => heard.Add("give " + o.Id);
        keeper.ObjectiveDone += (_, o) => heard.Add("done " + o.Id);

        if (!keeper.Start(Quests.Shipwrecked)) return Say("    the first quest would not begin");
        // Start must refuse a quest that is already running.
        if (keeper.Start(Quests.Shipwrecked)) return Say("    it began twice");
        // The chest is pointed at while it lies; looting it is what moves the hunt to the wolves.
        keeper.Target = new Vector3(1f, 2f, 3f);
        // Complete with an id that is not the current objective must return false and change
        // nothing.
        if (keeper.Complete("something_else")) return Say("    an objective the player is not on was done");
        // Advance for the pack before the pack is current must also be refused.
        if (keeper.Advance("kill_the_pack")) return Say("    a wolf counted before the pack was the objective");
        if (!keeper.Complete("loot_the_chest")) return Say("    looting the chest did not do the objective");
        // A second Complete for an objective already done returns false.
        if (keeper.Complete("loot_the_chest")) return Say("    the objective was done twice");
        if (keeper.Target is not null) return Say("    the chest is still pointed at");

        var pack = keeper.Objective;
        // After the chest, the current objective must be the pack with a count of three.
        if (pack?.Id != "kill_the_pack" || pack.Count != 3)
            return Say($"    after the chest the objective is {keeper.Objective?.Id ?? "nothing"}, not the pack of three");
        // One kill brings Progress to 1 out of the three.
        if (!keeper.Advance("kill_the_pack") || keeper.Progress != 1) return Say("    a wolf killed did not count");

        // The count survives a save.
        var captured = new List<SavedQuest>();
        // CaptureTo writes the quest into a list. RestoreFrom builds a fresh keeper from it.
        keeper.CaptureTo(captured);
        var restored = new QuestKeeper();
        restored.RestoreFrom(captured);
        // Step 1 is the second objective, counting from zero. The restored keeper must match step
        // and partial count.
        if (restored.Active != Quests.Shipwrecked || restored.Step != 1 || restored.Progress != 1)
            return Say("    the quest did not come back from the save as it was");

        keeper.Advance("kill_the_pack");
        // Two kills of three leave the pack as the objective.
        if (keeper.Objective?.Id != "kill_the_pack") return Say("    the pack was done with a wolf still standing");
        keeper.Advance("kill_the_pack");
        // The third kill finishes the pack and moves on to the skeleton.
        if (keeper.Objective?.Id != "defeat_the_skeleton") return Say("    the skeleton is not the objective after the pack");
        if (!keeper.Complete("defeat_the_skeleton")) return Say("    beating the skeleton did not do the objective");
        if (keeper.Objective?.Id != "eat_something") return Say("    eating is not the objective after the skeleton");
        if (!keeper.Complete("eat_something")) return Say("    eating did not do the objective");
        if (keeper.Objective?.Id != "pair_the_shield") return Say("    combining the shield with the sword is not the objective after the meal");
        if (!keeper.Complete("pair_the_shield")) return Say("    the shield joined to the sword did not do the objective");
        if (keeper.Objective?.Id != "follow_wren") return Say("    following Wren is not the objective after the shield");
        if (!keeper.Complete("follow_wren")) return Say("    reaching her door did not do the objective");
        if (keeper.Objective?.Id != "gather_wood") return Say("    gathering wood is not the objective after the door");
        if (!keeper.Complete("gather_wood")) return Say("    wood in the bag did not do the objective");
        if (keeper.Objective?.Id != "cook_the_meat") return Say("    cooking the meat is not the objective after the wood");
        if (!keeper.Complete("cook_the_meat")) return Say("    the cooked meat in the bag did not do the objective");

        string[] expected =
        [
            "start shipwrecked",
            "give loot_the_chest", "done loot_the_chest",
            "give kill_the_pack", "done kill_the_pack",
            "give defeat_the_skeleton", "done defeat_the_skeleton",
            "give eat_something", "done eat_something",
            "give pair_the_shield", "done pair_the_shield",
            "give follow_wren", "done follow_wren",
            "give gather_wood", "done gather_wood",
            "give cook_the_meat", "done cook_the_meat"
        ];
        // The event log must match exactly and in order: one start, then each objective given and
        // then done.
        if (!heard.SequenceEqual(expected)) return Say("    heard: " + string.Join(", ", heard));
        // With every objective done the quest stays active with no current objective until Finish
        // is called.
        if (keeper.Active != Quests.Shipwrecked || keeper.Objective is not null) return Say("    the quest did not wait on, every objective done");
        keeper.Finish();
        // After Finish the quest is not active, is remembered as finished, and Start must refuse
        // it.
        return keeper.Active is null && keeper.Finished("shipwrecked") && !keeper.Start(Quests.Shipwrecked)
            || Say("    finished, the quest was not over and remembered");
    })
    + Check("QUEST STARTED pops up after the lead-in with the quest sound; the objective arrives in the corner as the card goes, with its chime, and only then does the path reach out", () =>
    {
        // Heard records each sound with the time in its Now field. It replaces the global sound
        // sink for this check, and the previous sink is put back in finally.
        var heard = new Heard();
        var previous = Belnozo.Audio.Sfx.Override;
        Belnozo.Audio.Sfx.Override = heard;
        try
        {
            var keeper = new QuestKeeper();
            var cards = new QuestCards();
            keeper.Started += cards.QuestStarted;
            keeper.ObjectiveGiven += cards.ObjectiveGiven;
            keeper.ObjectiveDone += cards.ObjectiveDone;

            keeper.Start(Quests.Shipwrecked);
            const float delta = 1f / 60f;
            float heardAt = -1f, seenAt = -1f, whole = -1f;
            // 540 ticks of 1/60 s is 9 s. Now is advanced before each update so any sound played
            // is stamped with that tick's time.
            for (int tick = 1; tick <= 540; tick++)
            {
                heard.Now = tick * delta;
                cards.Update(delta);
                // Each time is taken at the first tick its condition holds, and only then.
                if (heardAt < 0 && cards.CardShowing) heardAt = heard.Now;
                if (seenAt < 0 && cards.Shown is not null) seenAt = heard.Now;
                if (whole < 0 && cards.PathReveal >= 1f) whole = heard.Now;
                // The path's reveal must stay at zero until the objective is shown.
                if (seenAt < 0 && cards.PathReveal > 0f) return Say("    the path drew before its objective arrived");
            }
            // The card comes up after the lead-in, and the objective arrives as it goes.
            const float leadIn = 0.8f, arrives = 3.54f;
            // The card must come up within two ticks of 0.8 s.
            if (MathF.Abs(heardAt - leadIn) > 2 * delta) return Say($"    the card came up at {heardAt:F2} s, not {leadIn:F2}");
            if (MathF.Abs(seenAt - arrives) > 2 * delta)
                return Say($"    the objective arrived at {seenAt:F2} s, not {arrives:F2}");
            const float slide = 0.24f, show = 2.7f;
            float descent = heardAt + slide + show;
            // The card comes up at 0.8 s, slides in for 0.24 s and shows for 2.7 s, so it starts
            // to go at 3.74 s. The objective at 3.54 s must land between 3.24 and 4.34.
            if (seenAt < descent - 0.5f || seenAt > descent + 0.6f)
                return Say($"    the objective arrived at {seenAt:F2} s; the card begins to go at {descent:F2} s");
            // The path must be whole 0.9 s after the objective arrives, about 4.44 s here.
            if (MathF.Abs(whole - (seenAt + 0.9f)) > 2 * delta) return Say($"    the path was whole at {whole:F2} s");
            if (cards.CardShowing || cards.Card is not null) return Say("    the card never went");
            // The first objective stays in the corner after the card has gone. Nothing clears it
            // on its own.
            if (cards.Shown != Quests.Shipwrecked.Objectives[0]) return Say("    the objective left the corner on its own");

            var playedStart = heard.Played;
            // Exactly two sounds: quest_accepted with the card and objective_new with the
            // objective.
            if (playedStart.Count != 2 || playedStart[0].Name != "quest_accepted" || playedStart[1].Name != "objective_new")
                return Say("    heard " + string.Join(", ", playedStart.Select(p => $"{p.Name} at {p.At:F2}")));
            // Each sound's stamp must match within 0.001 the tick its card appeared.
            if (MathF.Abs(playedStart[0].At - heardAt) > 0.001f || MathF.Abs(playedStart[1].At - seenAt) > 0.001f)
                return Say("    a sound did not play as its card arrived");

            // The objective done: the sound for it, then the next objective's sound as its card comes
            // up, with the path redrawing itself onto the new goal.
            heard.Played.Clear();
            // Complete fires ObjectiveDone into the cards. They must at once hold the ticked
            // objective, clear Shown, and reset the path to zero.
            keeper.Complete("loot_the_chest");
            if (cards.ShownDone is null || cards.Shown is not null || cards.PathReveal > 0f)
                return Say("    the done objective is not ticked, or the path is still drawn");

            var now = heard.Now;
            float nextAt = -1f;
            // Four more seconds of updates, recording the first tick at which the next objective
            // shows.
            for (int tick = 1; tick <= 240; tick++)
            {
                heard.Now = now + tick * delta;
                cards.Update(delta);
                if (nextAt < 0 && cards.Shown is not null) nextAt = heard.Now;
            }
            // By then the ticked objective must have left the corner.
            if (cards.ShownDone is not null) return Say("    the done objective never left the corner");
            if (cards.Shown?.Id != "kill_the_pack") return Say("    the next objective did not arrive");
            // The tick is held long enough to be seen before the next objective comes.
            if (nextAt - now < 2.3666668f)
                return Say($"    the next objective came {nextAt - now:F2} s after the tick, before it was seen");
            var playedNext = heard.Played.Select(p => p.Name).ToList();
            // Exactly objective_done and then objective_new, with nothing else between.
            return playedNext.SequenceEqual(["objective_done", "objective_new"])
                || Say("    heard " + string.Join(", ", playedNext) + " for the objective done and the next given");
        }
        finally { Belnozo.Audio.Sfx.Override = previous; }
    })
    + Check("a quest the player was already on comes back from a save silently: its objective in the corner at once and the path whole", () =>
    {
        var heard = new Heard();
        var previous = Belnozo.Audio.Sfx.Override;
        Belnozo.Audio.Sfx.Override = heard;
        try
        {
            var keeper = new QuestKeeper();
            // A saved Step 0 must bring back the first objective, the chest.
            keeper.RestoreFrom([new SavedQuest { Id = "shipwrecked", Step = 0 }]);
            if (keeper.Objective?.Id != "loot_the_chest") return Say("    the objective did not come back");
            var cards = new QuestCards();
            // Restore sets the cards straight from the keeper instead of through events, so no
            // card pops and no sound plays.
            cards.Restore(keeper.Active, keeper.Objective);
            // Five seconds of updates give the path time to show whole if it were growing.
            for (int i = 0; i < 300; i++) cards.Update(1f / 60f);
            if (cards.Shown?.Id != "loot_the_chest" || cards.PathReveal < 1f) return Say("    the corner or the path did not come back whole");
            // Nothing may have been played.
            return heard.Played.Count == 0 ? true : Say("    a load played " + string.Join(", ", heard.Played.Select(p => p.Name)));
        }
        finally { Belnozo.Audio.Sfx.Override = previous; }
    })
    + Check("the quest's sounds and the lesson's ship, and every word the quest and the lessons put on screen is one the font can draw", () =>
    {
        // A sound with no file plays as silence and says nothing to the console.
        string[] sounds = ["quest_accepted", "objective_new", "objective_done", "lesson_freeze", "quest_complete"];
        // Each named sound must exist as a .wav under Paths.Sfx.
        foreach (string name in sounds)
            if (!File.Exists(Path.Combine(Paths.Sfx, name + ".wav"))) return Say("    content/sfx has no " + name + ".wav");

        // The fixed HUD strings are joined by every quest title and objective text, and every
        // lesson's title, line and carry text.
        var words = new List<string> { "QUEST STARTED", "NEW OBJECTIVE", "OBJECTIVE COMPLETE", "OPEN CHEST  E", "YOUR THINGS - SAFE AND DRY", "12 M AWAY", "HERE", "0 OF 3 DOWN" };
        foreach (var quest in Quests.All)
        {
            words.Add(quest.Title);
            words.AddRange(quest.Objectives.Select(o => o.Text));
        }
        foreach (var lesson in Lessons.All)
            words.AddRange([lesson.Title, lesson.Line, lesson.Carry]);

        // The index of the space glyph is taken as the blank. Any other character mapping to it
        // has no glyph of its own.
        int blank = BitmapFont.IndexOf(' ');
        foreach (string word in words)
            foreach (char c in word)
                if (c != ' ' && BitmapFont.IndexOf(c) == blank)
                    return Say($"    '{c}' in \"{word}\" draws as a blank");
        return true;
    })
    + Check("the path lies on the ground under it, points at the goal, begins off the feet and stops short of the goal", () =>
    {
        var feet = new Vector3(0f, 101f, 0f);
        var goal = new Vector3(40f, 108f, 12f);
        var marks = new List<GuidePath.Mark>();
        // Marks fills the list with chevrons. The checks below vary the third argument as time and
        // the fourth as how far the path has grown: 1 whole, 0.5 half, 0 none.
        GuidePath.Marks(feet, goal, 3.7f, 1f, Terraced, marks);

        // At least 8 chevrons must cover this span. The message halves the voxel distance to print
        // metres.
        if (marks.Count < 8) return Say($"    only {marks.Count} chevrons over {Vector3.Distance(feet, goal) / 2f:F0} m");
        // The goal's direction is taken on the level, so it is compared with each chevron's
        // heading.
        var toward = Vector3.Normalize(new Vector3(goal.X - feet.X, 0f, goal.Z - feet.Z));
        float nearFeet = WorldScale.ToVoxels(1.4f);
        float nearGoal = WorldScale.ToVoxels(1.3f);
        foreach (var m in marks)
        {
            // Each tip must sit 0.07 above the Terraced ground under it, within 1e-4.
            float ground = Terraced(m.Tip.X, m.Tip.Z) + 0.07f;
            if (MathF.Abs(m.Tip.Y - ground) > 1e-4f) return Say($"    a chevron at {m.Tip:F2} is not on the ground ({ground:F2})");
            // A dot product of at least 0.999 means every chevron points almost exactly along the
            // level line to the goal.
            if (Vector3.Dot(m.Heading, toward) < 0.999f) return Say($"    a chevron points {m.Heading:F2}, not at the goal");
            // No tip may stand within 1.4 world units of the feet or within 1.3 of the goal.
            if (Flat(m.Tip, feet) < nearFeet - 1e-3f) return Say("    a chevron stands on the player's feet");
            if (Flat(m.Tip, goal) < nearGoal - 1e-3f) return Say("    a chevron stands inside the goal's ring");
            // Alpha must lie in (0, 1].
            if (m.Alpha <= 0f || m.Alpha > 1f) return Say($"    a chevron's alpha is {m.Alpha}");
            // Each arm trails back from the tip, away from the goal.
            var (off, towardTip) = GuidePath.Arms(m, 1f);
            if (Flat(off.Item2, goal) <= Flat(m.Tip, goal) || Flat(towardTip.Item2, goal) <= Flat(m.Tip, goal))
                return Say("    a chevron's arms reach toward the goal, not away from it");
        }
        return true;
    })
    + Check("the path stands still in the world as the player walks along it, and flows toward the goal with time", () =>
    {
        var goal = new Vector3(60f, 100f, 0f);
        var start = new Vector3(0f, 100f, 0f);
        var stood = new List<GuidePath.Mark>();
        // Two snapshots at the same time 2.2: one from x = 0 and one with the player 9 voxels on
        // toward the goal.
        GuidePath.Marks(start, goal, 2.2f, 1f, Terraced, stood);
        var walked = new List<GuidePath.Mark>();
        GuidePath.Marks(new Vector3(9f, 100f, 0f), goal, 2.2f, 1f, Terraced, walked);

        // A chevron is a distance from the goal, not from the player: those past the fade near the
        // player stay where they were.
        float fade = WorldScale.ToVoxels(3.6f);
        // Only chevrons past the fade near the new position are compared. Those closer may be
        // fading in.
        foreach (var m in walked.Where(m => m.Tip.X > 9f + fade))
            if (!stood.Any(n => Vector3.Distance(n.Tip, m.Tip) < 1e-3f))
                return Say($"    the chevron at {m.Tip:F2} moved when the player did");

        // A time later it has come a stride of the chevrons' spacing nearer the goal.
        const float step = 0.05f;
        // In 0.05 s a chevron should advance 0.05 times the spacing of 1.4 world units.
        float stride = WorldScale.ToVoxels(1.4f) * step;
        // The same lists are passed again for times 0 and 0.05 s from the same spot.
        GuidePath.Marks(new Vector3(0f, 100f, 0f), goal, 0f, 1f, Terraced, stood);
        GuidePath.Marks(new Vector3(0f, 100f, 0f), goal, step, 1f, Terraced, walked);
        float nearestStood = stood.Min(m => Flat(m.Tip, goal));
        float nearestWalked = walked.Min(m => Flat(m.Tip, goal));
        // The chevron nearest the goal must have come exactly one stride closer, within 1e-3.
        return MathF.Abs(nearestStood - nearestWalked - stride) < 1e-3f
            || Say($"    in {step} s the chevron nearest the goal came {nearestStood - nearestWalked:F3} closer, not {stride:F3}");
    })
    + Check("a far goal draws only the reach, still pointing the way; a growing path reaches only as far as it has grown", () =>
    {
        var feet = new Vector3(0f, 100f, 0f);
        var far = new Vector3(2000f, 100f, 500f);
        var marks = new List<GuidePath.Mark>();
        GuidePath.Marks(feet, far, 1f, 1f, Terraced, marks);
        // The reach is 64 world units in voxels. No chevron may lie farther than that from the
        // feet.
        float reach = WorldScale.ToVoxels(64f);
        if (marks.Count == 0) return Say("    a far goal drew nothing");
        if (marks.Any(m => Flat(m.Tip, feet) > reach + 1e-3f)) return Say("    the path ran past its reach");

        var ahead = new Vector3(80f, 100f, 0f);
        GuidePath.Marks(feet, ahead, 1f, 0.5f, Terraced, marks);
        float near = WorldScale.ToVoxels(1.4f);
        float toOfIt = Flat(ahead, feet) - WorldScale.ToVoxels(1.3f);
        // A growing path spans from the near gap at the feet to the goal's ring, scaled by how far
        // it has grown. For example, a near gap of 3 and a span to the ring of 77 at half growth
        // gives 3 + 74 x 0.5 = 40.
        float grown = near + (toOfIt - near) * 0.5f;
        if (marks.Any(m => Flat(m.Tip, feet) > grown + 1e-3f)) return Say("    a half-grown path drew past its half");

        GuidePath.Marks(feet, ahead, 1f, 0f, Terraced, marks);
        // With growth 0 no chevron may be drawn.
        return marks.Count == 0 || Say("    a path not yet grown drew");
    })
    + Check("the intro hands the captain no starter weapon, throws the chest with the wreck, begins the quest at the hand-over, and the game wires the chest, the quest and the path in", () =>
    {
        string root = SourceRoot();
        string game = File.ReadAllText(Path.Combine(root, "Core", "Game.cs"));
        string intro = File.ReadAllText(Path.Combine(root, "Core", "Intro", "GameIntro.cs"));
        string script = File.ReadAllText(Path.Combine(root, "Core", "Intro", "GameIntroSecond.cs"));

        // The world the title left is emptied before the intro's captain is given anything.
        int begin = intro.IndexOf("private void BeginIntro(", StringComparison.Ordinal);
        // The name of the method after BeginIntro marks where BeginIntro's text ends. The emptying
        // must fall between the two.
        int crew = intro.IndexOf("private void StandUpOcean(", StringComparison.Ordinal);
        int emptied = begin < 0 ? -1 : intro.IndexOf("_player.ClearForLoad();", begin, StringComparison.Ordinal);
        if (emptied < 0 || emptied > crew) return Say("    NEW GAME no longer empties the captain the title's world armed");
        // The purse empties where the hands do.
        int purse = intro.IndexOf("_player.TrySpend(_player.Coins);", begin, StringComparison.Ordinal);
        if (purse < 0 || purse > crew) return Say("    NEW GAME leaves the captain the purse the chest holds");

        // The intro's worlds hand out no starter weapon: the chest's sword is her first.
        if (intro.Split("starter: false", StringSplitOptions.None).Length - 1 != 2)
            return Say("    an intro world hands out the starter weapon");
        // FinishWorld must hand out the starter weapon only when told to and when one exists.
        if (!game.Contains("if (starter && starterWeapon is not null)"))
            return Say("    FinishWorld hands the starter out whatever it is told");

        // The hand-over must begin the first quest.
        if (!intro.Contains("BeginShoreQuest(s);")) return Say("    the hand-over does not begin the first quest");
        // The chest goes over with the wreck and comes down with it.
        if (!script.Contains("ThrowWreckChest(s, _scene?.MachinePoint(boat, WreckChest.BoatCell) ?? boat.DrawnPosition);", StringComparison.Ordinal)
            || !script.Contains("TickChestToss(dt);")) return Say("    the chest is not thrown with the wreck");

        // The wiring, all of it in Game.cs.
        string[] required =
        [
            "else if (OpenWreckChest()) { }",
            "?? WreckChestPrompt()",
            "TickQuests(dt);",
            "QueueGuidePath();",
            "CaptureQuests(data);",
            "RestoreQuests(save);",
            "ResetQuests();",
            "if (!WreckHidden && WreckChestProp() is { } chest) _visiblePropsBuffer.Add(chest);",
            "_questCards.Draw("
        ];
        // Every wiring line must appear verbatim in Game.cs. Renaming any of them fails this
        // check.
        foreach (string call in required)
            if (!game.Contains(call)) return Say("    Game.cs no longer says: " + call);
        return true;
    })
    + Check("the wreck sweeps the plants away round the chest among its pieces - bare within, back up across the edge - from the moment she breaks, and nowhere without a wreck", () =>
    {
        // No wreck, no clearing.
        if (Game.ScourOf(null) != Vector4.Zero) return Say("    a world with no wreck has a clearing");

        var at = new Vector3(120f, 94f, -40f);
        // ScourOf puts the centre's x and z in X and Y, the radius in Z and the edge width in W.
        var scour = Game.ScourOf(at);
        if (scour.X != at.X || scour.Y != at.Z) return Say("    the clearing is not round the chest");
        float edge = WorldScale.ToVoxels(24f);
        // The radius must be 24 world units in voxels. The edge width must be positive and smaller
        // than the radius.
        if (MathF.Abs(scour.Z - edge) > 1e-3f || scour.W <= 0f || scour.W >= scour.Z)
            return Say("    the clearing's radius or its edge is not the scour's");

        // flora.glsl takes the clearing and shrinks the plants inside it.
        string shader = File.ReadAllText(Path.Combine(SourceRoot(), "Assets", "Shaders", "flora.glsl"));
        // The three shader lines give the clearing's fade, the sampling at each plant's foot, and
        // the shrinking of the plant toward its foot.
        if (!shader.Contains("return smoothstep(-uFloraClearing.w, 0.0, length(foot - uFloraClearing.xy) - uFloraClearing.z);")
            || !shader.Contains("float kept = floraCleared(vec2(aInst.xz) + 0.5);")
            || !shader.Contains("world = foot + (world - foot) * kept;"))
            return Say("    flora.glsl no longer shrinks the plants away inside the clearing");

        // Bare inside, whole again past the edge.
        if (Arc(0f, scour) != 0f || Arc(17.5f, scour) != 0f)
            return Say("    plants stand inside the clearing");
        // Arc mirrors the shader's fade. At and beyond the radius, here 24 and 29 metres, plants
        // are whole.
        if (Arc(24f, scour) != 1f || Arc(29f, scour) != 1f)
            return Say("    plants are shrunk outside the clearing");

        // Set before the plants' shadows are drawn.
        string game = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Game.cs"));
        string flora = File.ReadAllText(Path.Combine(SourceRoot(), "Rendering", "FloraRenderer.cs"));
        // The clearing must be set in Game.cs's text before the shadow pass, or the plants'
        // shadows would be drawn unshrunk.
        int set = game.IndexOf("ScourAroundTheWreck();", StringComparison.Ordinal);
        int shadows = game.IndexOf("RenderShadowPass(graphics);", StringComparison.Ordinal);
        if (set < 0 || shadows < 0 || set > shadows) return Say("    the clearing is not set before the plants' shadows are drawn");

        string script = File.ReadAllText(Path.Combine(SourceRoot(), "Core", "Intro", "GameShore.cs"));
        // FloraRenderer must hand the clearing to the plants' shader. GameShore takes its centre
        // from the standing chest, or from the toss's target while it flies.
        return (flora.Contains("program.SetVector4(\"uFloraClearing\", Clearing);") && script.Contains("ScourOf(_wreckChest?.Position ?? _chestToss?.To)"))
            || Say("    the clearing is not handed to the plants, or not from the chest's place");
    })
    + Check("an intro skipped with Escape still leaves the boat's pieces on the beach and the chest among them: she is thrown on the landing's own line, broken, and flown to rest before the player is handed the beach", () =>
    {
        string root = SourceRoot();
        string script = File.ReadAllText(Path.Combine(root, "Core", "Intro", "GameIntro.cs"));
        string watched = File.ReadAllText(Path.Combine(root, "Core", "Intro", "GameIntroSecond.cs"));

        int skip = script.IndexOf("private void TickSkip(", StringComparison.Ordinal);
        // Both searches begin at TickSkip. The boat must be thrown before control is given.
        int thrown = skip < 0 ? -1 : script.IndexOf("ThrowSkippedBoat(s, site);", skip, StringComparison.Ordinal);
        int handedOver = skip < 0 ? -1 : script.IndexOf("GiveControl(s);", skip, StringComparison.Ordinal);
        if (thrown < 0 || handedOver < 0 || thrown > handedOver) return Say("    a skip hands the beach over without throwing the boat first");

        // The same flight the watched scene flies, on the same line through the boat.
        int flew = watched.IndexOf("private void ThrowBoat(", StringComparison.Ordinal);
        int threw = watched.IndexOf("private static (Vector3 From, Vector3 To, Vector3 Velocity) ThrowLine(", StringComparison.Ordinal);
        // ThrowBoat must call ThrowLine(site, length) before ThrowLine's own declaration in the
        // text, which places the call inside ThrowBoat.
        if (flew < 0 || threw < 0 || watched.IndexOf("ThrowLine(site, length)", flew, StringComparison.Ordinal) is var line && (line < 0 || line > threw))
            return Say("    the watched throw no longer flies on ThrowLine");

        int fromHere = watched.IndexOf("private void ThrowSkippedBoat(", StringComparison.Ordinal);
        if (fromHere < 0) return Say("    there is no throw for a skip");
        // The text from ThrowSkippedBoat's start to the end of the file is searched for the steps
        // of the skip.
        string throwing = watched[fromHere..];
        // It is thrown, it breaks up, the chest comes down, and it is flown to rest - in that order.
        string[] forced = ["ThrowLine(site, thrown)", "wreck.Break(to,", "ThrowWreckChest(s, to);", "wreck.Step(Step, GroundTopAt, IntroBrim);"];
        // Each step is searched for from where the last was found, so the four must appear in this
        // order.
        int at = 0;
        foreach (string step in forced)
        {
            int found = throwing.IndexOf(step, at, StringComparison.Ordinal);
            if (found < 0) return Say("    the skip's throw no longer does, in its order: " + step);
            at = found;
        }

        // The hand-over must keep a broken wreck, and the shore must set down a chest still in
        // flight.
        return (script.Contains("if (s.Wreck is { Broken: true } wreck) _wreckage = wreck;")
            && File.ReadAllText(Path.Combine(root, "Core", "Intro", "GameShore.cs")).Contains("if (_chestToss is not null) LandWreckChest();"))
            || Say("    the hand-over no longer keeps the broken boat, or sets the thrown chest down");
    });

    /// <summary>
    /// Builds a fresh field: a world with seed 4242, and an item database under a new temp path
    /// named from `named` and a Guid, so no two fields share one. The player stands at (200, 120,
    /// 200).
    /// </summary>
    private static (EntityManager Entities, Player Player) Field(string named)
    {
        var world = new VoxelWorld(null, 4242);
        var items = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_" + named + "_" + Guid.NewGuid()), true);
        // No wild wolves wandering in: what is under test is the fight in progress.
        var entities = new EntityManager(world, items, 7) { SuppressWildSpawns = true };
        // The player's position is the origin every target and chest in these checks is placed
        // from.
        var player = new Player { Position = new Vector3(200, 120, 200) };
        return (entities, player);
    }

    /// <summary>
    /// Builds a sword with the given damage and zero crit chance, so its blows are exact. Its id
    /// and name come from the damage, so Sword(40f) is "fq_sword_40" and equal damages give equal
    /// ids.
    /// </summary>
    private static ItemDefinition Sword(float damage)
    {
        var sword = ItemDefinition.NewWeapon(Archetype.Sword);
        sword.Id = $"fq_sword_{damage}";
        sword.Name = sword.Id;
        sword.SetStat(StatKind.Damage, damage);
        sword.SetStat(StatKind.CritChance, 0f);
        return sword;
    }

    /// <summary>
    /// Adds a brute one world unit along +X from the player with a fixed Random seed, so the same
    /// check always meets the same mob.
    /// </summary>
    private static Mob Target(EntityManager entities, Player player)
    {
        var mob = new Mob(MobKind.Brute, player.Position + new Vector3(WorldScale.ToVoxels(1f), 0f, 0f), 1, new Random(5), null);
        entities.AddMobForChecks(mob);
        return mob;
    }

    /// <summary>
    /// Runs the current swing to its end: up to 240 ticks, 4 s, each striking along +X and then
    /// advancing timers by 1/60 s. It stops as soon as the player is not swinging.
    /// </summary>
    private static void Finish(EntityManager entities, Player player)
    {
        for (int i = 0; i < 240 && player.IsSwinging; i++)
        {
            entities.TickPlayerSwing(player, Vector3.UnitX);
            player.TickTimers(1f / 60f);
        }
    }

    /// <summary>
    /// Walks up from the running binary's directory to the folder holding Belnozo.slnx. If none is
    /// found it falls back to "." and returns src/Belnozo under that root.
    /// </summary>
    private static string SourceRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "Belnozo.slnx"))) dir = dir.Parent;
        string root = dir?.FullName ?? ".";
        return Path.Combine(root, "src", "Belnozo");
    }

    /// <summary>
    /// Prints the reason and returns false, so a failing condition can be written as `cond ||
    /// Say(...)` or `return Say(...)`.
    /// </summary>
    private static bool Say(string why)
    {
        Console.WriteLine(why);
        return false;
    }

    /// <summary>
    /// Runs one check and returns 1 if it failed, 0 if it passed. An exception counts as a failure
    /// and prints its type, message, and the first stack frame that mentions Belnozo.
    /// </summary>
    private static int Check(string name, Func<bool> test)
    {
        bool passed;
        try
        {
            passed = test();
        }
        catch (Exception e)
        {
            Console.WriteLine("    threw " + e.GetType().Name + ": " + e.Message);
            // Only the first stack frame from Belnozo code is printed, to show where the throw
            // happened.
            string? where = (e.StackTrace ?? "").Split(Environment.NewLine, StringSplitOptions.None)
                .FirstOrDefault(f => f.Contains("Belnozo"))?.Trim();
            if (where is not null) Console.WriteLine("    " + where);
            passed = false;
        }
        // The result line is printed after any reason the check itself printed, so each failure's
        // details come just before its FAIL line.
        Console.WriteLine("  " + (passed ? "pass" : "FAIL") + "  " + name);
        return passed ? 0 : 1;
    }

    /// <summary>
    /// Blocks of these two types count as the hull's skin in the boat checks. Every other block is
    /// left out.
    /// </summary>
    private static bool NoBase(BlockType block) => block is BlockType.White or BlockType.AwningRed;

    /// <summary>
    /// Level ground at height 100 everywhere.
    /// </summary>
    private static float FlatGround(float x, float z) => 100f;

    /// <summary>
    /// Water wherever x is below 10, and dry land from 10 on.
    /// </summary>
    private static bool Keep(float x, float z) => x < 10f;

    /// <summary>
    /// Ground at 100 that rises by one every 8 along x. At x = 24 it is 103.
    /// </summary>
    private static float SlopingGround(float x, float z) => 100f + MathF.Floor(x / 8f);

    /// <summary>
    /// Sea wherever x is below 6.
    /// </summary>
    private static bool WideWater(float x, float z) => x < 6f;

    /// <summary>
    /// Distance on the level, ignoring height.
    /// </summary>
    private static float Flat(Vector3 a, Vector3 b) => new Vector2(a.X - b.X, a.Z - b.Z).Length();

    /// <summary>
    /// Level ground at height 100, used for the foreseeing check.
    /// </summary>
    private static float FlatGround0(float x, float z) => 100f;

    /// <summary>
    /// Records each sound's name with the time in Now, whether played in place or at a position.
    /// Volume, pitch and position are not kept.
    /// </summary>
    private sealed class Heard : Belnozo.Audio.ISoundSink
    {
        public readonly List<(string Name, float At)> Played = [];
        public float Now;
        public void Play(string name, float volume = 1f, float pitch = 1f) => Played.Add((name, Now));
        public void PlayAt(string name, Vector3 position, float volume = 1f, float pitch = 1f) => Played.Add((name, Now));
    }

    /// <summary>
    /// A wreck piece at height 104 on x, moving vx along x, 9 up and 3 along z, with reach 0.8 and
    /// no model.
    /// </summary>
    private static Wreck.Piece PieceAt(float x, float vx) => new()
    {
        Model = null, Reach = 0.8f, Scale = 1f,
        Position = new Vector3(x, 104f, 0f), Velocity = new Vector3(vx, 9f, 3f)
    };

    /// <summary>
    /// Level ground at 100 with no water, used for the keep-off checks.
    /// </summary>
    private static float WaterlessFlat(float x, float z) => 100f;

    /// <summary>
    /// A wreck piece falling from height 108 almost over the origin, with reach 0.8 and no velocity
    /// set.
    /// </summary>
    private static Wreck.Piece BeamAt() => new()
    {
        Model = null, Reach = 0.8f, Scale = 1f, Position = new Vector3(0.3f, 108f, 0.2f)
    };

    /// <summary>
    /// Ground at 100 that steps up one every 6 along x and one every 9 along z. For example, (13,
    /// 20) is 100 + 2 + 2 = 104.
    /// </summary>
    private static float Terraced(float x, float z) => 100f + MathF.Floor(x / 6f) + MathF.Floor(z / 9f);

    /// <summary>
    /// Mirrors the shader's smoothstep(-W, 0, d - Z) for a distance given in metres. It is 0 at or
    /// inside Z - W and 1 at or beyond Z.
    /// </summary>
    private static float Arc(float metres, Vector4 scour)
    {
        float t = Math.Clamp((WorldScale.ToVoxels(metres) - scour.Z + scour.W) / scour.W, 0f, 1f);
        // This is the smoothstep curve 3t^2 - 2t^3 on the clamped t. At t = 0.5 it gives 0.5.
        return t * t * (3f - 2f * t);
    }
}
