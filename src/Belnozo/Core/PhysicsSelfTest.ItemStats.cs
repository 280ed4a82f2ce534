using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.Rendering;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>Run every item-stat check. Returns the number of failures.</summary>
    public static int RunItemStatsChecks()
    {
        int cases = 0;
        cases += Check("every armour stat comes on with the piece and comes OFF with it, bars and all", () =>
        {
            var player = new Player();
            float bareStamina = player.MaxStamina;
            float bareHealth = player.MaxHealth;
            // The pace is sampled with false both worn and bare, so the two measurements always
            // compare the same mode.
            float bareSpeed = player.PaceNow(false);
            var plate = ItemDefinition.NewArmour(EquipSlot.Legs);
            plate.SetStat(StatKind.Armour, 20);
            plate.SetStat(StatKind.MaxStaminaBonus, 6);
            plate.SetStat(StatKind.MaxHealthBonus, 15);
            plate.SetStat(StatKind.MoveSpeedBonus, 0.2f);
            plate.SetStat(StatKind.Weight, 0.1f);

            player.Equipment.Equip(plate);
            // Stamina is filled and a large heal is applied so both bars sit at their worn
            // maximums before the check.
            player.SetStaminaForTest(player.MaxStamina);
            player.Heal(1000f);
            bool stats = player.MaxStamina == bareStamina + 6 && player.MaxHealth == bareHealth + 15
                && player.Equipment.Totals[StatKind.Armour] == 20 && player.PaceNow(false) > bareSpeed;
            if (!stats)
            {
                Console.WriteLine($"    worn: stamina {player.MaxStamina}, health {player.MaxHealth}, " +
                    $"armour {player.Equipment.Totals[StatKind.Armour]}, pace {player.PaceNow(false)} (bare {bareSpeed})");
                return false;
            }
            // The moment the armour goes, every pool is clamped back to what this body can carry.
            if (player.Stamina != bareStamina + 6 || player.Health != bareHealth + 15)
            {
                Console.WriteLine($"    the bars did not fill to the worn maximums: stamina {player.Stamina}, health {player.Health}");
                return false;
            }

            // Taking the legs off must return every maximum and the pace to the bare values, and
            // armour to 0. It must also bring the filled bars down to the new maximums.
            player.UnequipToInventory(EquipSlot.Legs);
            if (player.MaxStamina != bareStamina || player.MaxHealth != bareHealth
                || player.Equipment.Totals[StatKind.Armour] != 0 || player.PaceNow(false) != bareSpeed)
            {
                Console.WriteLine($"    taken off: stamina {player.MaxStamina}, health {player.MaxHealth}, " +
                    $"armour {player.Equipment.Totals[StatKind.Armour]}, pace {player.PaceNow(false)}");
                return false;
            }
            if (player.Stamina > player.MaxStamina || player.Health > player.MaxHealth)
            {
                Console.WriteLine($"    taken off, the bars stayed above their maximums: " +
                    $"stamina {player.Stamina} / {player.MaxStamina}, health {player.Health} / {player.MaxHealth}");
                return false;
            }
            return true;
        });

        cases += Check("a weapon's facts name its attack speed as a rate, in the units the catalogue keeps it in", () =>
        {
            // The speed reads as a rate per second, on a row labelled as a speed.
            var sword = ForgedSword("test_sword");
            float speed = sword.Stat(StatKind.AttackSpeed);
            // The expected text uses the same "0.##" format and "/s" suffix as ItemFacts, so a
            // sword at 1.5 reads "1.5/s".
            string expected = speed.ToString("0.##") + "/s";

            ItemFact? fact = ItemFacts.Speed(sword);
            if (fact is not ItemFact speedFact)
            {
                Console.WriteLine("    a forged sword reports no attack speed at all");
                return false;
            }
            if (speedFact.Value != expected)
            {
                Console.WriteLine($"    the sword swings at {expected} and its facts say \"{speedFact.Value}\"");
                return false;
            }
            if (!speedFact.Label.Contains("SPEED", StringComparison.Ordinal))
            {
                Console.WriteLine($"    the row is labelled \"{speedFact.Label}\", which does not say speed");
                return false;
            }
            // A piece of armour is not a weapon and has no attack speed.
            var helmet = Armour("test_helm", EquipSlot.Head);
            if (ItemFacts.Speed(helmet) != null)
            {
                Console.WriteLine("    a helmet was given an attack speed");
                return false;
            }
            return true;
        });

        cases += Check("an ability is described in that weapon's own numbers, not its handler's stock sentence", () =>
        {
            // "Sets the target alight" does not say whether the sword burns for 5 or 15, or
            // for how long.
            List<string> lines = ItemFacts.Abilities(BurningSword());
            if (lines.Count != 1)
            {
                Console.WriteLine($"    one burn effect produced {lines.Count} ability lines");
                return false;
            }
            string line = lines[0];
            if (!line.Contains("BURN", StringComparison.Ordinal))
            {
                Console.WriteLine($"    the line does not name the ability: \"{line}\"");
                return false;
            }
            // The burning sword is expected to carry 9 per second for 4 seconds, so the line must
            // contain both "9" and "4s".
            if (!line.Contains("9", StringComparison.Ordinal) || !line.Contains("4s", StringComparison.Ordinal))
            {
                Console.WriteLine($"    the line does not carry this weapon's 9/s for 4s: \"{line}\"");
                return false;
            }
            if (line.Contains("SETS THE TARGET ALIGHT", StringComparison.Ordinal))
            {
                Console.WriteLine($"    the line is the handler's generic blurb: \"{line}\"");
                return false;
            }
            // A weapon with nothing it does must not be credited with a fictional one.
            if (ItemFacts.Abilities(ForgedSword("test_sword")).Count != 0)
            {
                Console.WriteLine("    a plain sword was credited with an ability it does not carry");
                return false;
            }
            return true;
        });

        cases += Check("every surface that describes a weapon says how fast it swings", () =>
        {
            // Every surface has to say the same swing speed, so a player can tell which of two
            // swords is the faster one.
            ItemDefinition sword = ForgedSword("test_sword");
            string expected = sword.Stat(StatKind.AttackSpeed).ToString("0.##") + "/s";

            // Fewer than four registered surfaces would make the loop below prove little, so that
            // fails too.
            if (ItemSurfaces.All.Count < 4)
            {
                Console.WriteLine($"    only {ItemSurfaces.All.Count} surfaces are registered, so this proves almost nothing");
                return false;
            }
            foreach (ItemSurfaces.Surface surface in ItemSurfaces.All)
            {
                // A surface that stops appearing here is not pardoned - say so by name.
                var lines = surface.Describe(sword);
                // A surface may label the speed either "SPEED" or "FIRE RATE". Either way the row
                // must hold the exact formatted rate.
                bool says = lines.Any(line => (line.Contains("SPEED", StringComparison.Ordinal)
                    || line.Contains("FIRE RATE", StringComparison.Ordinal))
                    && line.Contains(expected, StringComparison.Ordinal));
                if (!says)
                {
                    Console.WriteLine($"    {surface.Where} never says {expected}");
                    Console.WriteLine($"      it says: {string.Join(" | ", lines)}");
                    return false;
                }
            }
            return true;
        });

        cases += Check("every surface that describes a weapon says what it does", () =>
        {
            // An ability is just another row for every surface - so all of them have to draw it.
            ItemDefinition sword = BurningSword();
            foreach (ItemSurfaces.Surface surface in ItemSurfaces.All)
            {
                var lines = surface.Describe(sword);
                bool says = lines.Any(line => line.Contains("BURN", StringComparison.Ordinal)
                    && line.Contains("9", StringComparison.Ordinal));
                if (!says)
                {
                    Console.WriteLine($"    {surface.Where} never mentions the weapon's burn");
                    Console.WriteLine($"      it says: {string.Join(" | ", lines)}");
                    return false;
                }
            }
            return true;
        });

        cases += Check("a weapon in the hand is out of the bag grid, wherever it was equipped from", () =>
        {
            // Equipping draws the weapon out of the grid: a bag square holding the thing you are
            // wearing would be two pieces at once.
            ItemDefinition sword = ForgedSword("test_sword");
            Player player = new Player();
            if (!Fits(player, sword) || !player.EquipFromInventory(sword))
            {
                Console.WriteLine("    could not stage a held weapon");
                return false;
            }
            if (!ReferenceEquals(player.Equipment.MainHand, sword))
            {
                Console.WriteLine("    the sword never reached the hand");
                return false;
            }
            // Only the 24 bag squares are searched. The bar cells that follow them are not part of
            // this check.
            for (int i = 0; i < 24; i++)
            {
                if (ReferenceEquals(player.Inventory.At(i), sword))
                {
                    Console.WriteLine($"    the held sword is still in bag square {i}");
                    return false;
                }
            }
            return true;
        });

        cases += Check("the bag shows a whole weapon at once, ability and all", () =>
        {
            // The stats and the abilities share one box. The stats alone fill it: a sword with
            // nothing below them is a sword chosen to hide what it carries.
            ItemDefinition sword = BurningSword();
            var stats = ItemFacts.Stats(sword);
            // The sword needs at least eight stats so that the stats alone fill the card. The
            // ability line then has to fit in alongside them.
            if (stats.Count < 8)
            {
                Console.WriteLine($"    the test weapon only carries {stats.Count} stats, so it cannot crowd the card");
                return false;
            }
            List<string> card = ItemCard.Lines(sword).Select(line => line.Text).ToList();
            foreach (ItemFact fact in stats)
            {
                if (!card.Any(line => line.Contains(fact.Value, StringComparison.Ordinal)))
                {
                    Console.WriteLine($"    the card drops {fact.Label} {fact.Value}: {string.Join(" | ", card)}");
                    return false;
                }
            }
            if (!card.Any(line => line.Contains("BURN", StringComparison.Ordinal)
                && line.Contains("9", StringComparison.Ordinal)))
            {
                Console.WriteLine($"    the card loses the ability behind its stats: {string.Join(" | ", card)}");
                return false;
            }
            // A fact that does not fit must still never be summarised away.
            if (card.Any(line => line.Contains("MORE", StringComparison.Ordinal)))
            {
                Console.WriteLine($"    the card still gives up and says MORE: {string.Join(" | ", card)}");
                return false;
            }
            return true;
        });

        cases += Check("the forge tells a smith the swing speed the design will actually have", () =>
        {
            // The swing speed the bench computes is the one the forged weapon comes out with.
            var design = new ForgeDesign(ForgeWeaponKind.Sword);
            Fill(design, ForgeMaterial.Iron, 20);
            var made = design.ToItemDefinition();
            // A difference of 0.005 allows for float rounding between the bench's computed speed
            // and the stored stat.
            if (MathF.Abs(design.ComputeAttackSpeed() - made.Stat(StatKind.AttackSpeed)) > 0.005f)
            {
                Console.WriteLine($"    the bench says {design.ComputeAttackSpeed():0.###} and the weapon comes out at " +
                    $"{made.Stat(StatKind.AttackSpeed):0.###}");
                return false;
            }
            // And it comes from the design, not from the bare archetype default.
            float archetype = ItemDefinition.NewWeapon(Archetype.Sword).Stat(StatKind.AttackSpeed);
            // If the design's speed sits within 0.005 of the archetype default, the speed was
            // probably not taken from the drawing.
            if (MathF.Abs(design.ComputeAttackSpeed() - archetype) < 0.005f)
            {
                Console.WriteLine("    the design's speed is the bare archetype default, so the drawing is not being read");
                return false;
            }
            return true;
        });

        cases += Check("a right press on a bag square puts nothing on the player", () =>
        {
            // An item can never be worn or held at the same time as being kept in the bag, so
            // a right press on a bag square must not equip it.
            Player player = new Player();
            ItemDefinition sword = ForgedSword("test_sword");
            if (!Fits(player, sword))
            {
                Console.WriteLine("    could not stage the bag");
                return false;
            }

            // GridSlotRightPress may return null. The ?. treats a null press as doing nothing,
            // which this check accepts.
            Action? press = InventoryScreen.GridSlotRightPress(sword, item => player.EquipFromInventory(item));
            press?.Invoke();

            if (player.Equipment.MainHand != null)
            {
                Console.WriteLine($"    right-clicking the bag put {player.Equipment.MainHand.Name} in the player's hand");
                return false;
            }
            if (!player.Inventory.Contains(sword))
            {
                Console.WriteLine("    right-clicking the bag took the sword out of the bag");
                return false;
            }
            return true;
        });

        cases += Check("a right press on a worn square still takes the piece off, into the bag", () =>
        {
            // The other half of the press: on a worn square the press is what empties the square.
            Player player = new Player();
            ItemDefinition helmet = Armour("test_helm", EquipSlot.Head);
            if (!Fits(player, helmet) || !player.EquipFromInventory(helmet))
            {
                Console.WriteLine("    could not stage a worn helmet");
                return false;
            }

            // Unlike the grid press, a worn square's press must exist. A null return fails the
            // check.
            Action? press = InventoryScreen.WornSlotRightPress(EquipSlot.Head,
                slot => player.UnequipToInventory(slot));
            if (press == null)
            {
                Console.WriteLine("    a worn square has no right press left on it");
                return false;
            }
            press();

            if (player.Equipment.Get(EquipSlot.Head) != null)
            {
                Console.WriteLine("    the helmet is still on the player's head");
                return false;
            }
            if (!player.Inventory.Contains(helmet))
            {
                Console.WriteLine("    the helmet came off and did not land in the bag");
                return false;
            }
            return true;
        });

        cases += Check("nothing but gear can ever be put on a body", () =>
        {
            // The body is the authority on what can be worn: anything else is refused, and the
            // piece stays where it was.
            Player player = new Player();
            ItemDefinition sword = ForgedSword("test_sword");
            ItemDefinition ore = ItemDefinition.NewMaterial(ForgeMaterial.Iron);
            if (!Fits(player, sword) || !player.EquipFromInventory(sword) || !Fits(player, ore))
            {
                Console.WriteLine("    could not stage an armed player holding ore");
                return false;
            }

            // The press the bag offers on the ore is refused, and the ore has to still be there -
            // never taken out of the bag and destroyed along the way.
            if (player.EquipFromInventory(ore))
            {
                Console.WriteLine("    a stack of iron ore reported that it had been equipped");
                return false;
            }
            if (!ReferenceEquals(player.Equipment.MainHand, sword))
            {
                Console.WriteLine($"    the hand now holds {player.Equipment.MainHand?.Name ?? "nothing"} instead of the sword");
                return false;
            }
            if (!player.Inventory.Contains(ore))
            {
                Console.WriteLine("    the ore left the bag anyway");
                return false;
            }

            // The EQUIP button takes its answer from the same place.
            if (Equipment.CanEquip(ore) || Equipment.CanEquip(ItemDefinition.NewAsset("chair", "Chair", 0)))
            {
                Console.WriteLine("    the EQUIP button would still offer to wear a lump of ore or a chair");
                return false;
            }

            // The settled matrix, checked directly: every category that is not gear is refused.
            foreach (ItemCategory category in Enum.GetValues<ItemCategory>())
            {
                // Every ItemCategory needs a sample. A new category with no sample fails here
                // instead of going untested.
                ItemDefinition? item = SampleOf(category);
                if (item == null)
                {
                    Console.WriteLine($"    there is no sample of {category} here, so nothing proves what a body does with one");
                    return false;
                }
                // This is the set of categories a body accepts: weapons, armour, vehicles, food
                // and tools. Every other category must be refused by CanEquip.
                bool wearable = category is ItemCategory.Weapon or ItemCategory.Armour
                    or ItemCategory.Vehicle or ItemCategory.Food or ItemCategory.Tool;
                if (Equipment.CanEquip(item) != wearable)
                {
                    Console.WriteLine(wearable
                        ? $"    a body refuses {category}, which it should take"
                        : $"    a body accepts {category}, which it should not");
                    return false;
                }
            }

            // And arrows as well.
            ItemDefinition arrows = ItemDefinition.NewAmmo(AmmoKind.Arrow);
            // The arrows are refused by EquipFromInventory, and the sword already in the main hand
            // must still be there.
            if (!Fits(player, arrows) || player.EquipFromInventory(arrows))
            {
                Console.WriteLine("    a quiver of arrows reported that it had been equipped");
                return false;
            }
            if (!ReferenceEquals(player.Equipment.MainHand, sword))
            {
                Console.WriteLine($"    the hand now holds {player.Equipment.MainHand?.Name ?? "nothing"} instead of the sword");
                return false;
            }
            return true;
        });

        cases += Check("swapping one piece for another leaves the old one in the square the new one left", () =>
        {
            // A forward search would file the displaced piece in the first free square; it has to
            // go to the square the piece being equipped just left.
            Player player = new Player();
            ItemDefinition older = Armour("worn_helm", EquipSlot.Head);
            ItemDefinition newer = Armour("better_helm", EquipSlot.Head);
            if (!Fits(player, older) || !player.EquipFromInventory(older))
            {
                Console.WriteLine("    could not stage a worn helmet");
                return false;
            }
            // Square 19 is used so that a forward search for a free square would land earlier. The
            // check below confirms an earlier square really is free.
            if (!player.Inventory.Place(19, newer))
            {
                Console.WriteLine("    could not put the second helmet in a deep square");
                return false;
            }
            if (player.Inventory.FreeBagSlot() >= 19)
            {
                Console.WriteLine("    the bag had no earlier free square, so this check proves nothing");
                return false;
            }

            if (!player.EquipFromInventory(newer))
            {
                Console.WriteLine("    the swap was refused");
                return false;
            }
            // The displaced helmet must land in 19, the square the new helmet came from, not the
            // first free square.
            int kept = player.Inventory.IndexOf(older);
            if (kept != 19)
            {
                Console.WriteLine($"    the displaced helmet went to square {kept}, not the 19 the new one left");
                return false;
            }
            if (!ReferenceEquals(player.Equipment.Get(EquipSlot.Head), newer))
            {
                Console.WriteLine("    the better helmet is not on the player's head");
                return false;
            }
            return true;
        });

        cases += Check("equipping a second weapon never leaves the first in two squares at once", () =>
        {
            // The displaced weapon must not be filed in a bag square while still recorded in the
            // bar cell it came from - that would be two copies of one item.
            ItemDefinition first = ForgedSword("bar_sword");
            ItemDefinition second = ForgedSword("grid_sword");
            Player player = HoldingFromTheBar(first);
            if (player == null)
            {
                Console.WriteLine("    could not stage a weapon held out of a bar cell");
                return false;
            }
            // The second sword is placed in square 19 and equipped from the grid. The first sword,
            // held out of a bar cell, is the one displaced.
            if (!player.Inventory.Place(19, second) || !player.EquipFromInventory(second))
            {
                Console.WriteLine("    could not equip a second weapon out of the grid");
                return false;
            }
            // Homes(player, item, n, context) is expected to print its own failure, so these call
            // sites only return.
            if (!Homes(player, first, 1, "after equipping a second weapon out of the grid"))
            {
                return false;
            }
            // And removing the displaced one must take it from every place a player is keeping it.
            if (!player.RelinquishItem(first))
            {
                Console.WriteLine("    the sword could not be thrown away at all");
                return false;
            }
            return Homes(player, first, 0, "after throwing the sword away");
        });

        cases += Check("taking a weapon off the body never puts a second copy of it in the bag", () =>
        {
            // Taking a held weapon off has to leave exactly one home for it, not the bar cell it
            // came from plus a fresh bag square.
            ItemDefinition sword = ForgedSword("bar_sword");
            Player player = HoldingFromTheBar(sword);
            if (player == null)
            {
                Console.WriteLine("    could not stage a weapon held out of a bar cell");
                return false;
            }
            if (!player.UnequipToInventory(EquipSlot.MainHand))
            {
                Console.WriteLine("    the weapon could not be taken off at all");
                return false;
            }
            if (!Homes(player, sword, 1, "after taking the sword off the body"))
            {
                return false;
            }
            if (player.Equipment.MainHand != null)
            {
                Console.WriteLine("    the hand is still holding it");
                return false;
            }
            return true;
        });

        cases += Check("the player can name every place one item is being kept, the body included", () =>
        {
            // One answer to "where is this one?", given once, the hand included.
            ItemDefinition sword = ForgedSword("named_sword");
            Player player = HoldingFromTheBar(sword);
            if (player == null)
            {
                Console.WriteLine("    could not stage a weapon held out of a bar cell");
                return false;
            }
            var homes = player.HomesOf(sword);
            if (!homes.Contains("bar cell 0"))
            {
                Console.WriteLine($"    the bar cell is not named: {string.Join(", ", homes)}");
                return false;
            }
            if (!homes.Contains($"body slot {EquipSlot.MainHand}"))
            {
                Console.WriteLine($"    the hand is not named: {string.Join(", ", homes)}");
                return false;
            }
            if (homes.Count != 2)
            {
                Console.WriteLine($"    a held weapon is in {homes.Count} places, not 2: {string.Join(", ", homes)}");
                return false;
            }

            // A piece left behind in a bag square has to show up too.
            ItemDefinition spare = ForgedSword("spare_sword");
            player.Inventory.Place(7, spare);
            return Homes(player, spare, 1, "put in a bag square and left there");
        });

        cases += Check("selling the weapon in your hand takes it out of your hand as well as off the bar", () =>
        {
            // A bar cell's item and the hand's item are the same reference, so a sale that only
            // searched the grid would leave the player holding wares they had been paid for.
            foreach (string where in EveryStateAWeaponCanBeIn)
            {
                ItemDefinition sword = ForgedSword("sold_sword");
                if (Keeping(where, sword) is not (Player player, int before))
                {
                    Console.WriteLine($"    could not stage a weapon {where}");
                    return false;
                }
                if (!Homes(player, sword, before, $"{where}, before the sale"))
                {
                    return false;
                }
                int coinsBefore = player.Coins;
                int sold = TradeScreen.Sell(player, sword, 1);
                if (sold != 1)
                {
                    Console.WriteLine($"    {where}, the merchant took {sold} of the 1 sword offered");
                    return false;
                }
                if (player.Coins <= coinsBefore)
                {
                    Console.WriteLine($"    {where}, the sale went through and paid nothing");
                    return false;
                }
                if (!Homes(player, sword, 0, $"{where}, after selling it for {player.Coins - coinsBefore} coin"))
                {
                    return false;
                }
            }

            // And a stack the player does not own is refused outright.
            Player broke = new Player();
            ItemDefinition ghost = ForgedSword("never_owned_sword");
            // A new Player is expected to start with 120 coins. A refused sale must return 0 and
            // leave that balance exactly as it was.
            if (TradeScreen.Sell(broke, ghost, 1) != 0 || broke.Coins != 120)
            {
                Console.WriteLine($"    a sword nobody owned paid {broke.Coins - 120} coin");
                return false;
            }

            // Selling part of a fungible stack takes off what was sold and no more.
            Player trader = new Player();
            ItemDefinition arrows = ItemDefinition.NewAmmo(AmmoKind.Arrow);
            // With a stack of 10, selling 4 must change the stack's own Count to 6. The same stack
            // object must keep exactly one home afterwards.
            arrows.Count = 10;
            if (!trader.Inventory.TryAdd(arrows))
            {
                return false;
            }
            if (TradeScreen.Sell(trader, arrows, 4) != 4 || arrows.Count != 6)
            {
                Console.WriteLine($"    selling 4 of a stack of 10 left {arrows.Count}, not 6");
                return false;
            }
            return Homes(trader, arrows, 1, "after selling part of the stack");
        });

        cases += Check("salvaging the weapon in your hand takes it out of its cell as well as off your body", () =>
        {
            // The bar cell must not keep an item the bench has already destroyed.
            ItemDefinition sword = ForgedSword("melted_sword");
            Player player = HoldingFromTheBar(sword);
            if (player == null)
            {
                Console.WriteLine("    could not stage a weapon held out of a bar cell");
                return false;
            }
            // Only the reclaimed amount from Break is read, and it must be positive. This shows
            // the bench actually handled the sword before the homes are counted.
            var broken = Salvage.Break(player, sword);
            int reclaimed = broken.kept + broken.dropped;
            if (reclaimed <= 0)
            {
                Console.WriteLine("    the bench handed back nothing, so nothing was paid for");
                return false;
            }
            return Homes(player, sword, 0, $"after salvaging it for {reclaimed} blocks");
        });

        cases += Check("throwing the weapon in your hand on the ground leaves you without it", () =>
        {
            // Dropping must clear the body slot and the bar cell that still point at the item.
            ItemDefinition sword = ForgedSword("dropped_sword");
            Player player = HoldingFromTheBar(sword);
            if (player == null)
            {
                Console.WriteLine("    could not stage a weapon held out of a bar cell");
                return false;
            }

            VoxelWorld world = new VoxelWorld(null, 4242);
            // Each catalogue gets a fresh temporary folder named with a Guid, so separate runs and
            // separate checks never share one on disk.
            ItemDatabase catalogue = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_owned_" + Guid.NewGuid()));
            EntityManager entities = new EntityManager(world, catalogue, seed: 7);
            entities.DropFromInventory(player, sword);

            if (entities.Drops.Count != 1)
            {
                Console.WriteLine($"    {entities.Drops.Count} things landed on the ground, not 1");
                return false;
            }
            return Homes(player, sword, 0, "after throwing it on the ground");
        });

        cases += Check("dropping a bag item onto the held weapon's cell never leaves the weapon in a square and in your hand at once", () =>
        {
            ItemDefinition sword = ForgedSword("pushed_sword");
            Player player = HoldingFromTheBar(sword);
            if (player == null)
            {
                Console.WriteLine("    could not stage a weapon held out of a bar cell");
                return false;
            }
            ItemDefinition ore = ItemDefinition.NewMaterial(ForgeMaterial.Iron);
            // From the hand's own cell, so the drag overwrites the very cell the weapon lives in.
            if (!player.Inventory.Place(5, ore) || !player.Hotbar.Store(0, ore))
            {
                Console.WriteLine("    could not drag the ore onto the sword's cell");
                return false;
            }
            // After the overwrite the sword must have exactly one home, and the reference test
            // below requires that home not to be the hand.
            if (!Homes(player, sword, 1, "after a bag item was dropped onto its cell"))
            {
                return false;
            }
            // And with only one home left the item is no longer the one the hand holds.
            if (ReferenceEquals(player.Equipment.MainHand, sword))
            {
                Console.WriteLine("    the sword is in an ordinary bag square and still in the hand");
                return false;
            }
            return true;
        });

        cases += Check("a full bag refuses a swap rather than destroying the piece that comes off", () =>
        {
            // Equipping a better piece while the bag has nothing free must leave the worn piece on
            // the body - for armour through the press and for a weapon through the bar.
            foreach (bool head in new[] { false, true })
            {
                Player player = new Player();
                ItemDefinition worn = head ? Armour("full_helm", EquipSlot.Head) : ForgedSword("full_sword");
                ItemDefinition better = head ? Armour("full_better_helm", EquipSlot.Head) : ForgedSword("full_second");
                if (!player.Inventory.Place(0, worn) || !player.EquipFromInventory(worn))
                {
                    Console.WriteLine("    could not arm the player out of the grid");
                    return false;
                }
                if (!Homes(player, worn, 1, "armed out of the grid"))
                {
                    return false;
                }
                // The better piece waits in bar cell 1. Taking it off the bar is what the weapon
                // case below does through UseHotbarSlot.
                if (!player.Inventory.Place(Inventory.ReserveIndex(1), better))
                {
                    Console.WriteLine("    could not put the second piece in a bar cell");
                    return false;
                }

                // Every square taken, so the full-bag guard is what is checked.
                for (int i = 0; i < 30; i++)
                {
                    if (player.Inventory.At(i) == null)
                    {
                        player.Inventory.Place(i, ForgedSword($"filler_{i}"));
                    }
                }
                if (!player.Inventory.IsFull)
                {
                    Console.WriteLine("    the bag is not full, so this check proves nothing");
                    return false;
                }

                // The swap result is not checked. Whichever route is taken, the piece already worn
                // must still have exactly one home afterwards.
                if (head)
                {
                    player.EquipFromInventory(better);
                }
                else
                {
                    // UseHotbarSlot arms the held cell too - the route the player takes from the
                    // bar - and it has to bounce off the same guard as the press.
                    player.UseHotbarSlot(1);
                }
                if (!Homes(player, worn, 1, "with a full bag, the piece the swap took off"))
                {
                    return false;
                }
            }
            return true;
        });

        cases += Check("a displaced piece of armour lands in the bag, never on the action bar", () =>
        {
            // The displaced piece goes into the bag, never into the bar cell the new one left.
            Player player = new Player();
            ItemDefinition worn = Armour("worn_helm", EquipSlot.Head);
            ItemDefinition better = Armour("better_helm", EquipSlot.Head);
            int cell = Inventory.ReserveIndex(2);
            if (!Fits(player, worn) || !player.EquipFromInventory(worn))
            {
                Console.WriteLine("    could not stage a worn helmet");
                return false;
            }
            // The better helmet out of a bar cell: that cell is free at the exact moment the
            // displaced piece needs a place.
            if (!player.Inventory.Place(cell, better) || !player.EquipFromInventory(better))
            {
                Console.WriteLine("    could not swap in a helmet out of a bar cell");
                return false;
            }
            int now = player.Inventory.IndexOf(worn);
            if (now < 0)
            {
                Console.WriteLine("    the displaced helmet is nowhere in the bag");
                return false;
            }
            // A reserve index is a bar cell. Subtracting 24 turns it back into the bar cell
            // number, because bar cells follow the 24 bag squares.
            if (Inventory.IsReserve(now))
            {
                Console.WriteLine($"    the displaced helmet went to bar cell {now - 24}, not into the bag");
                return false;
            }
            if (player.Inventory.At(cell) is ItemDefinition stillThere)
            {
                Console.WriteLine($"    the bar cell the helmet came out of still holds {stillThere.Name}");
                return false;
            }
            return true;
        });

        cases += Check("scrolling the bar onto a stack of blocks leaves the weapon in your hand", () =>
        {
            // Selecting a cell that holds something that cannot be worn must neither disarm the
            // player nor complain that it could not be worn.
            Player player = new Player();
            ItemDefinition sword = ForgedSword("test_sword");
            ItemDefinition ore = ItemDefinition.NewMaterial(ForgeMaterial.Iron);
            if (!player.Inventory.Place(Inventory.ReserveIndex(0), sword)
                || !player.Inventory.Place(Inventory.ReserveIndex(1), ore))
            {
                Console.WriteLine("    could not stage a bar with a sword and a stack of ore on it");
                return false;
            }

            player.UseHotbarSlot(0);
            if (!ReferenceEquals(player.Equipment.MainHand, sword))
            {
                Console.WriteLine("    selecting the sword's own cell did not arm the player");
                return false;
            }

            // Refused is subscribed only after the sword is armed, so only the scroll onto the ore
            // can trigger it.
            ItemDefinition? refused = null;
            player.Refused += item => refused = item;
            player.UseHotbarSlot(1);

            if (!ReferenceEquals(player.Equipment.MainHand, sword))
            {
                Console.WriteLine($"    scrolling onto the ore left the hand holding {player.Equipment.MainHand?.Name ?? "nothing"}");
                return false;
            }
            if (refused != null)
            {
                Console.WriteLine($"    scrolling onto the ore complained about {refused.Name}, which the player never tried to wear");
                return false;
            }
            return true;
        });

        cases += Check("a weapon on the body is named somewhere in the bag screen", () =>
        {
            // After equipping, the piece has left its bag square, so the bag screen has to name
            // it somewhere else.
            Player player = new Player();
            ItemDefinition sword = ForgedSword("test_sword");
            if (!Fits(player, sword) || !player.EquipFromInventory(sword))
            {
                Console.WriteLine("    could not stage an armed player");
                return false;
            }
            if (player.Inventory.Contains(sword))
            {
                Console.WriteLine("    equipping left the sword in the bag, so this check proves nothing");
                return false;
            }
            if (!InventoryScreen.NamesHeldWeapon(player))
            {
                Console.WriteLine("    the bag screen has no square, row or line naming the weapon in the player's hand");
                return false;
            }
            return true;
        });

        cases += Check("the bag can be pointed at the weapon in the player's hand, ability and all", () =>
        {
            // The MAIN HAND row has to be pointable, choose the held weapon itself, and open a
            // panel that shows what it does.
            Player player = new Player();
            ItemDefinition sword = BurningSword();
            if (!Fits(player, sword) || !player.EquipFromInventory(sword))
            {
                Console.WriteLine("    could not stage an armed player");
                return false;
            }
            if (player.Inventory.Contains(sword))
            {
                Console.WriteLine("    equipping left the sword in the bag, so its panel was reachable anyway");
                return false;
            }

            // If there is no main-hand row, FirstOrDefault returns the type's default value, and
            // WornSlotPress decides what a press on that does.
            InventoryScreen.WornRow mainHand = InventoryScreen.WornRows(player)
                .FirstOrDefault(row => row.Slot == EquipSlot.MainHand);
            ItemDefinition? chosen = null;
            bool fromBody = false;
            // The callback records the chosen item and whether it came from the body.
            // PanelSurvives is then asked about that exact pair.
            Action? point = InventoryScreen.WornSlotPress(mainHand,
                (item, worn) => { chosen = item; fromBody = worn; });
            if (point == null)
            {
                Console.WriteLine("    the MAIN HAND row cannot be pointed at, so its panel can never open");
                return false;
            }
            point();
            if (!ReferenceEquals(chosen, sword))
            {
                Console.WriteLine($"    pointing at the MAIN HAND row chose {chosen?.Name ?? "nothing"}");
                return false;
            }
            if (!InventoryScreen.PanelSurvives(player, chosen, fromBody))
            {
                Console.WriteLine("    the choice would blank the frame after it opened");
                return false;
            }

            // And the panel that opens is the forged one - its ability included.
            var card = ItemCard.Lines(chosen).Select(line => line.Text).ToList();
            if (!card.Any(line => line.Contains("BURN", StringComparison.Ordinal)
                && line.Contains("9", StringComparison.Ordinal)))
            {
                Console.WriteLine($"    the bag never says what the held weapon does: {string.Join(" | ", card)}");
                return false;
            }
            return true;
        });

        cases += Check("every surface that describes the weapon on a player's body says how fast it swings", () =>
        {
            // The body's rows have to carry the forged numbers, the same as the bag's.
            Player player = new Player();
            ItemDefinition sword = ForgedSword("test_sword");
            if (!Fits(player, sword) || !player.EquipFromInventory(sword))
            {
                Console.WriteLine("    could not stage an armed player");
                return false;
            }
            string expected = sword.Stat(StatKind.AttackSpeed).ToString("0.##") + "/s";

            // The body is carrying the sword's own speed, or nothing below can be about it.
            if (MathF.Abs(player.Equipment.Totals[StatKind.AttackSpeed] - sword.Stat(StatKind.AttackSpeed)) > 0.005f)
            {
                Console.WriteLine("    the body is not carrying the sword's own speed, so this check proves nothing");
                return false;
            }
            if (ItemSurfaces.OnTheBody.Count < 2)
            {
                Console.WriteLine($"    only {ItemSurfaces.OnTheBody.Count} body surfaces are registered, so this proves almost nothing");
                return false;
            }
            foreach (ItemSurfaces.BodySurface surface in ItemSurfaces.OnTheBody)
            {
                var lines = surface.Describe(player);
                bool says = lines.Any(line => line.Contains("SPEED", StringComparison.Ordinal)
                    && line.Contains(expected, StringComparison.Ordinal));
                if (!says)
                {
                    Console.WriteLine($"    {surface.Where} never says {expected}");
                    Console.WriteLine($"      it says: {string.Join(" | ", lines)}");
                    return false;
                }
            }
            return true;
        });

        cases += Check("the forge's own readout puts the swing speed in front of the smith", () =>
        {
            // The surface rule says nothing while ItemSurfaces.Benches is empty, so the bench
            // readout is checked on its own.
            if (ItemSurfaces.Benches.Count < 1)
            {
                Console.WriteLine("    no bench readout is registered at all");
                return false;
            }
            var melee = new ForgeDesign(ForgeWeaponKind.Sword);
            Fill(melee, ForgeMaterial.Iron, 20);
            var ranged = new ForgeDesign(ForgeWeaponKind.Bow);
            Fill(ranged, ForgeMaterial.Wood, 20);

            foreach (ForgeDesign design in new[] { melee, ranged })
            {
                // A ranged design is labelled "FIRE RATE" and a melee design "ATTACK SPEED". A
                // sword and a bow are both checked so each label is covered.
                bool isRanged = Archetypes.IsRanged(design.Archetype);
                string expected = design.ComputeAttackSpeed().ToString("0.##") + "/s";
                string label = isRanged ? "FIRE RATE" : "ATTACK SPEED";
                foreach (ItemSurfaces.DesignSurface surface in ItemSurfaces.Benches)
                {
                    var lines = surface.Describe(design);
                    bool says = lines.Any(line => line.Contains(label, StringComparison.Ordinal)
                        && line.Contains(expected, StringComparison.Ordinal));
                    if (!says)
                    {
                        Console.WriteLine($"    {surface.Where} never says {label} {expected} for a {design.Kind}");
                        Console.WriteLine($"      it says: {string.Join(" | ", lines)}");
                        return false;
                    }
                }
            }
            return true;
        });

        cases += Check("a count of uses is shown whole, and a rate is not rounded away", () =>
        {
            // A count is shown whole: a durability of 22.05 must not read "22.1".
            string uses = ItemFacts.Format(StatKind.Durability, 22.05f);
            if (uses != "22")
            {
                Console.WriteLine($"    a count of uses reads \"{uses}\" where it should read 22");
                return false;
            }

            // And a rate MUST keep its places: rounding it to one place erases the difference
            // between 2.4 and 2.49.
            string rate = ItemFacts.Format(StatKind.AttackSpeed, 2.4166f);
            if (rate != "2.42/s")
            {
                Console.WriteLine($"    a rate reads \"{rate}\", and rounding it hides the difference between two swords");
                return false;
            }

            // Damage, armour and stagger are points a strike removes, not measurements.
            if (ItemFacts.Format(StatKind.Damage, 3.14f) != "3"
                || ItemFacts.Format(StatKind.Armour, 12.6f) != "13"
                || ItemFacts.Format(StatKind.StaggerPower, 12.05f) != "12")
            {
                Console.WriteLine("    damage, armour or stagger is being shown with a fraction on it");
                return false;
            }
            // Reach and weight keep two places and carry their units, so 2.55 shows as "2.55m" and
            // 3.25 as "3.25kg".
            if (ItemFacts.Format(StatKind.Reach, 2.55f) != "2.55m"
                || ItemFacts.Format(StatKind.Weight, 3.25f) != "3.25kg")
            {
                Console.WriteLine("    a measured stat lost its places along with the counted ones");
                return false;
            }

            // Every other unit, through the one formatting path.
            foreach ((StatKind kind, float value, string expected) in new[]
                { (StatKind.CritMultiplier, 1.5f, "1.5x"), (StatKind.MaxHealthBonus, 12.5f, "13"),
                  (StatKind.MaxStaminaBonus, 12.5f, "13"), (StatKind.MoveSpeedBonus, 0.125f, "12.5%"),
                  (StatKind.CritChance, 0.075f, "7.5%"), (StatKind.Velocity, 40.4f, "40m/s") })
            {
                string shown = ItemFacts.Format(kind, value);
                if (shown != expected)
                {
                    Console.WriteLine($"    {kind} at {value} reads \"{shown}\" where it should read \"{expected}\"");
                    return false;
                }
            }
            return true;
        });

        cases += Check("every attribute on the Levels screen wears its own icon - COOKING its steaming pot, not HARVESTING's sprout (the Gamemaker: \"update the cooking symbol so its unique\")", () =>
        {
            // No two attributes may share an icon, and COOKING wears its own.
            var duplicated = Enum.GetValues<Attribute>()
                .GroupBy(attribute => LevelsScreen.Look(attribute).Icon)
                .Where(group => group.Count() > 1)
                .ToList();
            foreach (var shared in duplicated)
            {
                Console.WriteLine($"    {string.Join(" and ", shared)} share the {shared.Key} icon");
            }
            if (duplicated.Count > 0)
            {
                return false;
            }
            if (LevelsScreen.Look(Attribute.Cooking).Icon != Icon.Cooking)
            {
                Console.WriteLine($"    COOKING wears {LevelsScreen.Look(Attribute.Cooking).Icon}, not its pot");
                return false;
            }
            return true;
        });

        cases += Check("every row of the Levels screen's IN A FIGHT block carries its own icon and its own colour", () =>
        {
            // Every row has a label, a value and a colour that actually draws.
            List<LevelsScreen.FightRow> rows = LevelsScreen.FightRows(new Player());
            if (rows.Count == 0)
            {
                Console.WriteLine("    the block has no rows at all");
                return false;
            }
            foreach (LevelsScreen.FightRow row in rows)
            {
                if (string.IsNullOrWhiteSpace(row.Label) || string.IsNullOrWhiteSpace(row.Value))
                {
                    Console.WriteLine($"    a row says \"{row.Label}\" / \"{row.Value}\" - one half of it is blank");
                    return false;
                }
                // A tint whose alpha (W) is zero or below draws nothing. A row with such a tint
                // fails even when its label and value are filled in.
                if (row.Tint.W <= 0f)
                {
                    Console.WriteLine($"    the {row.Label} row is written in a colour with no alpha, so it draws as nothing");
                    return false;
                }
            }
            return true;
        });

        cases += Check("the salvage panel's blocks each clear the block below them", () =>
        {
            // Each block of the panel keeps a full padding from the next, bar the two closing
            // lines, which only have to not touch.
            var ladder = SalvageScreen.ReturnLadder;
            // Each entry is a description of the gap, the pixels actually between one block's
            // bottom and the next block's top, and the minimum allowed. Every gap needs 12 pixels
            // except the one between the two closing lines, which needs 1.
            var pairs = new (string above, float used, float allowed)[]
            {
                ("the chips and the line saying what the piece does",
                    ladder.AbilitiesTop - (ladder.ChipsTop + ladder.ChipHeight), 12f),
                ("the line saying what the piece does and the rule under it",
                    ladder.Divider - (ladder.AbilitiesTop + ladder.LineHeight), 12f),
                ("the rule under the chips and the first material row",
                    ladder.RowsTop - ladder.Divider, 12f),
                ("the last material row and the return-rate box",
                    ladder.RateTop - (ladder.RowsTop + ladder.Rows * ladder.RowHeight), 12f),
                ("the return-rate box and the destruction banner",
                    ladder.BannerTop - (ladder.RateTop + ladder.RateHeight), 12f),
                ("the destruction banner and the first closing line",
                    ladder.WhereTop - (ladder.BannerTop + ladder.BannerHeight), 12f),
                ("the first closing line and the second",
                    ladder.WhereSecondTop - (ladder.WhereTop + ladder.LineHeight), 1f),
                ("the second closing line and the foot of the panel",
                    ladder.PanelHeight - (ladder.WhereSecondTop + ladder.LineHeight), 12f),
            };
            foreach ((string above, float used, float allowed) in pairs)
            {
                if (used < allowed)
                {
                    Console.WriteLine($"    {used:0} pixels between {above}, which wanted {allowed:0}");
                    return false;
                }
            }
            return true;
        });

        cases += Check("the place card keeps the held weapon's name inside its edge, however long the name and wide the window", () =>
        {
            // Every quad the card queues is checked against the card's own rectangle, at several
            // window sizes, for a name that fits and one far too long to - without opening a window.
            var world = new VoxelWorld(null, 4242);
            var renderer = new UiRenderer();
            var hud = new Hud(renderer);
            // Three times over, so a single column has to give way.
            string huge = string.Join(" ", Enumerable.Repeat("Copper-Bladed Sword and Copper Targe", 3));

            // The window sizes include the talk window's own size, an odd width of 2053, and two
            // smaller screens. The narrower windows squeeze the card, so a long name has to be
            // cut.
            var windows = new[] { (TalkWidth, TalkHeight), (2053, TalkHeight), (1280, 720), (1024, 600) };
            foreach ((int ww, int wh) in windows)
            {
                foreach (string name in new[] { "Copper-Bladed Sword and Copper Targe", huge })
                {
                    // A fresh forged weapon every time, renamed before it is worn.
                    ItemDefinition sword = ForgedSword("test_sword");
                    sword.Name = name;

                    var player = new Player();
                    player.Equipment.Equip(sword);
                    // Begin presumably resets the renderer's queue for this window size.
                    // QueuedForChecks then returns only the quads from this one DrawWherePanel
                    // call.
                    renderer.Begin(ww, wh);
                    hud.DrawWherePanel(ww, wh, world, player, null);

                    (float px, float py, float pw, float ph) = Hud.WherePanelRect(ww, wh);
                    List<UiRenderer.QueuedQuad> quads = renderer.QueuedForChecks();
                    // A tolerance of 0.01 pixels on every edge lets float layout land on the
                    // card's border without counting as a leak.
                    int leak = quads.FindIndex(q =>
                        q.X < px - 0.01f || q.X + q.W > px + pw + 0.01f ||
                        q.Y < py - 0.01f || q.Y + q.H > py + ph + 0.01f);
                    if (leak >= 0)
                    {
                        UiRenderer.QueuedQuad bad = quads[leak];
                        Console.WriteLine($"    {ww}x{wh}, \"{name}\": a quad at x {bad.X:0.#} to {bad.X + bad.W:0.#}, y {bad.Y:0.#}, " +
                            $"outside the card's {px:0.#} to {px + pw:0.#}, y {py:0.#} to {py + ph:0.#}");
                        return false;
                    }

                    // And the card's own answer: a name that fits is written whole, and an
                    // overflowing one is cut with an ellipsis.
                    string shout = name.ToUpperInvariant();
                    // Only text runs starting with "COPPER-BLADED" are looked at, which are the
                    // runs carrying the name. The name is compared in upper case because the card
                    // writes it that way.
                    var drawn = ReadBack(renderer)
                        .Where(r => r.Text.StartsWith("COPPER-BLADED", StringComparison.Ordinal)).ToList();
                    // The short name must appear exactly. The long name must end in "..." and,
                    // with those three characters removed, be a prefix of the upper-cased name. At
                    // least one such run must exist in either case.
                    bool whole = name == "Copper-Bladed Sword and Copper Targe"
                        ? drawn.Count > 0 && drawn.All(r => r.Text == shout)
                        : drawn.Count > 0 && drawn.All(r =>
                            r.Text.EndsWith("...", StringComparison.Ordinal) &&
                            shout.StartsWith(r.Text[..^3], StringComparison.Ordinal));
                    if (!whole)
                    {
                        Console.WriteLine($"    {ww}x{wh}: the card wrote [{string.Join(" | ", drawn.Select(r => $"{r.Text} @{r.Scale}"))}] " +
                            $"for \"{shout}\" - wanted it {(name == "Copper-Bladed Sword and Copper Targe" ? "whole" : "cut with a stop")}");
                        return false;
                    }
                }
            }
            return true;
        });

        // This check reads the repository's own .cs files and fails on any line that calls
        // Inventory.Remove( or Equipment.Unequip( outside the four sanctioned Player methods. It
        // also fails when a sanctioned method makes more or fewer such calls than the count it is
        // listed with.
        cases += Check("no path in the tree clears one of a player's homes without going through the one door", () =>
        {
            // Every place that takes an item out of the bag or off the body has to be one of the
            // named doors. The repository's own files are read, rather than a hand-kept list that
            // goes stale every time a file is moved.
            const string removed = "Inventory.Remove(";
            const string unequipped = "Equipment.Unequip(";

            // The methods allowed to do the job, and how many times each does it.
            string player = Path.Combine("Core", "Player.cs");
            // Each entry is a file suffix, a method name and the exact number of matching lines
            // expected inside that method. The counts are compared after the scan, so adding or
            // removing a call inside a sanctioned method still fails the check until its number
            // here is changed too.
            var sanctioned = new (string file, string method, int count)[]
            {
                (player, "EquipDirect", 1),
                (player, "EquipFromInventory", 1),
                (player, "UnequipToInventory", 2),
                (player, "RelinquishItem", 2),
            };

            // SourceTree returns null when no source tree can be found from the running binary. In
            // that case the check fails rather than passing on an empty scan.
            string? root = SourceTree();
            if (root == null)
            {
                Console.WriteLine("    the source tree is not beside the executable, so this check read nothing");
                return false;
            }

            var stray = new List<string>();
            var seen = new Dictionary<(string, string), int>();
            int files = 0;
            // Every .cs file under the root is read, in every subdirectory. The obj and bin
            // directories are skipped by matching the path with separators on both sides, so a
            // folder whose name merely contains "obj" or "bin" is still read.
            foreach (string path in Directory.EnumerateFiles(root, "*.cs", SearchOption.AllDirectories))
            {
                // obj/bin are build output, not the source the proof is about.
                if (path.Contains($"{Path.DirectorySeparatorChar}obj{Path.DirectorySeparatorChar}")
                    || path.Contains($"{Path.DirectorySeparatorChar}bin{Path.DirectorySeparatorChar}"))
                {
                    continue;
                }
                files++;
                string[] lines = File.ReadAllLines(path);
                string file = Path.GetRelativePath(root, path);
                for (int i = 0; i < lines.Length; i++)
                {
                    if (!lines[i].Contains(removed, StringComparison.Ordinal)
                        && !lines[i].Contains(unequipped, StringComparison.Ordinal))
                    {
                        continue;
                    }
                    string trimmed = lines[i].Trim();
                    // Lines starting with // or * are skipped so that line comments and
                    // block-comment continuations may mention the two calls. Any other text on a
                    // line, a string literal included, is still matched.
                    if (trimmed.StartsWith("//", StringComparison.Ordinal)
                        || trimmed.StartsWith("*", StringComparison.Ordinal))
                    {
                        continue;
                    }
                    // The match is credited to whichever member MemberAround reports for line i. A
                    // call is sanctioned only when both the file suffix and that method name agree
                    // with an entry.
                    string method = MemberAround(lines, i);
                    // Array.Find returns a default tuple when nothing matches, and the default has
                    // a null file. That is what the null test below relies on.
                    var allowed = Array.Find(sanctioned, s =>
                        file.EndsWith(s.file, StringComparison.OrdinalIgnoreCase) && s.method == method);
                    if (allowed.file != null)
                    {
                        (string, string) key = (allowed.file, method);
                        seen[key] = seen.GetValueOrDefault(key) + 1;
                    }
                    else
                    {
                        // Each stray is recorded as its relative file, its 1-based line number,
                        // the enclosing member and the trimmed line.
                        stray.Add($"{file}:{i + 1}  {method}  {trimmed}");
                    }
                }
            }

            // Fewer than 50 files read means the scan almost certainly hit the wrong directory,
            // and a clean result from it would mean nothing.
            if (files < 50)
            {
                Console.WriteLine($"    only {files} source file(s) were read, so this check proves nothing");
                return false;
            }
            if (stray.Count > 0)
            {
                Console.WriteLine($"    {stray.Count} place(s) clear one of a player's homes without the door:");
                // Only the first six strays are printed, while the full count appears in the
                // heading above them.
                foreach (string name in stray.Take(6))
                {
                    Console.WriteLine($"      {name}");
                }
                return false;
            }

            // Each sanctioned method clears a home exactly as often as named, so a new bypass
            // inside one is caught by number as well.
            foreach ((string file, string method, int expected) in sanctioned)
            {
                int actual = seen.GetValueOrDefault((file, method));
                if (actual != expected)
                {
                    Console.WriteLine($"    {file} {method} clears a home {actual} time(s), not the {expected} named here");
                    return false;
                }
            }
            return true;
        });

        cases += Check("the forge consumes the piece it modified, wherever the player was keeping it", () =>
        {
            // Wherever the piece is kept - bag, bar cell or body - the bench has to find it and
            // consume it from every home.
            foreach (string where in EveryStateAWeaponCanBeIn)
            {
                ItemDefinition sword = ForgedSword("bench_sword");
                if (Keeping(where, sword) is not (Player player, int before))
                {
                    Console.WriteLine($"    could not stage a weapon {where}");
                    return false;
                }
                if (!Homes(player, sword, before, $"{where}, before the bench touched it"))
                {
                    return false;
                }

                BenchSession.Open(BenchKind.Weapon, player);
                bool consumed;
                // Close runs in finally, so an exception from ConsumeModified cannot leave the
                // session open for the next staging pass.
                try { consumed = BenchSession.ConsumeModified(sword); }
                finally { BenchSession.Close(); }

                if (!consumed)
                {
                    Console.WriteLine($"    {where}, the bench said the player never had it");
                    return false;
                }
                if (!Homes(player, sword, 0, $"{where}, after the bench consumed it"))
                {
                    return false;
                }
            }

            // And a bench that was never opened, or a player who no longer has the piece, refuses.
            ItemDefinition stranger = ForgedSword("bench_stranger");
            Player broke = new Player();
            BenchSession.Open(BenchKind.Weapon, broke);
            bool bogus;
            try { bogus = BenchSession.ConsumeModified(stranger); }
            finally { BenchSession.Close(); }
            if (bogus)
            {
                Console.WriteLine("    the bench consumed a weapon the player was not carrying");
                return false;
            }
            // Close has already been called when this runs, so this call is made with no session
            // open.
            if (BenchSession.ConsumeModified(stranger))
            {
                Console.WriteLine("    the bench with nobody at it consumed something anyway");
                return false;
            }
            return true;
        });

        cases += Check("a bench lists the weapon in your hand once, not once for its cell and once for your hand", () =>
        {
            // A weapon held out of the bar is one piece, so the bench lists it in one row.
            foreach (string where in EveryStateAWeaponCanBeIn)
            {
                ItemDefinition sword = ForgedSword("listed_sword");
                if (Keeping(where, sword) is not (Player player, _))
                {
                    Console.WriteLine($"    could not stage a weapon {where}");
                    return false;
                }
                // Only items with a Forge are listed, and this counts the rows that are the very
                // sword. A held weapon whose bar cell and hand point to the same reference must
                // still be listed once.
                int rows = player.CarriedAndWorn(i => i.Forge != null)
                    .Count(i => ReferenceEquals(i, sword));
                if (rows != 1)
                {
                    Console.WriteLine($"    {where}, the bench lists it in {rows} row(s), not 1");
                    return false;
                }
            }

            // And two pieces of the SAME design stay two rows.
            ItemDefinition first = ForgedSword("twin_sword");
            // Both swords are forged from the same name, yet they are separate objects. The
            // listing must keep them as two rows, one held and one in square 9.
            ItemDefinition second = ForgedSword("twin_sword");
            // The null! here is only a placeholder, because every path that reads twins assigns it
            // first.
            Player twins = null!;
            if (Keeping("held out of a bag square", first) is (Player held, _)
                && held.Inventory.Place(9, second))
            {
                twins = held;
            }
            else
            {
                Console.WriteLine("    could not stage a held sword and a spare of the same design");
                return false;
            }
            int twinRows = twins.CarriedAndWorn(i => i.Forge != null).Count;
            if (twinRows != 2)
            {
                Console.WriteLine($"    a held sword and its spare are listed as {twinRows} row(s), not 2");
                return false;
            }
            return true;
        });

        cases += Check("dragging the weapon out of your hand onto a bag square takes it out of your hand", () =>
        {
            // Stowing the held weapon from its bar cell onto a bag square has to take it out of
            // the hand.
            ItemDefinition sword = ForgedSword("stowed_sword");
            Player player = HoldingFromTheBar(sword);
            if (player == null)
            {
                Console.WriteLine("    could not stage a weapon held out of a bar cell");
                return false;
            }

            // What dragging the weapon off the bar onto a bag square does.
            if (!player.Hotbar.Stow(0, 5))
            {
                Console.WriteLine("    the weapon could not be dragged off the bar at all");
                return false;
            }
            if (!Homes(player, sword, 1, "after dragging the held weapon off the bar onto a bag square"))
            {
                return false;
            }
            if (ReferenceEquals(player.Equipment.MainHand, sword))
            {
                Console.WriteLine("    the sword is in a plain bag square and still in the hand");
                return false;
            }

            // Into a full grid the drag is refused, and the weapon stays in its cell and in the hand.
            ItemDefinition other = ForgedSword("stuck_sword");
            Player full = HoldingFromTheBar(other);
            if (full == null)
            {
                Console.WriteLine("    could not stage a second weapon held out of a bar cell");
                return false;
            }
            // Only bag squares 0 to 23 are filled, which leaves the bar alone. FreeBagSlot then
            // has to return a negative value.
            for (int i = 0; i < 24; i++)
            {
                full.Inventory.Place(i, ForgedSword($"grid_filler_{i}"));
            }
            if (full.Inventory.FreeBagSlot() >= 0)
            {
                Console.WriteLine("    the grid is not full, so a refused move cannot be staged");
                return false;
            }
            // A target of -1 stands for no free square, and Stow must refuse it.
            if (full.Hotbar.Stow(0, -1))
            {
                Console.WriteLine("    a full grid accepted the weapon anyway");
                return false;
            }
            // After the refusal the weapon keeps both its bar cell and its hand, which is 2 homes.
            if (!Homes(full, other, 2, "after a full grid refused the drag"))
            {
                return false;
            }
            if (!ReferenceEquals(full.Equipment.MainHand, other))
            {
                Console.WriteLine("    a refused drag took the weapon off the player");
                return false;
            }

            // Moving a weapon WITHIN the bar is the other thing the hand's cell has to follow.
            ItemDefinition slid = ForgedSword("slid_sword");
            Player sliding = HoldingFromTheBar(slid);
            if (sliding == null)
            {
                Console.WriteLine("    could not stage a third weapon held out of a bar cell");
                return false;
            }
            if (!sliding.Hotbar.Swap(0, 3))
            {
                Console.WriteLine("    the weapon could not be moved along the bar");
                return false;
            }
            // Sliding the weapon from bar cell 0 to bar cell 3 keeps it in a bar cell and in the
            // hand, which is still 2 homes. The return value below confirms it is in cell 3.
            if (!Homes(sliding, slid, 2, "after moving the held weapon to another bar cell"))
            {
                return false;
            }
            if (!ReferenceEquals(sliding.Equipment.MainHand, slid))
            {
                Console.WriteLine("    moving the weapon along the bar took it out of the hand");
                return false;
            }
            return ReferenceEquals(sliding.Inventory.At(Inventory.ReserveIndex(3)), slid);
        });

        cases += Check("the one door answers yes for a piece that is only on the body, so what pays out pays", () =>
        {
            // A piece that is only on the body, armed out of a grid square, can be salvaged and
            // dropped like any other, and each takes it off the body.
            ItemDefinition sword = ForgedSword("worn_only_sword");
            if (Keeping("held out of a bag square", sword) is not (Player player, _))
            {
                Console.WriteLine("    could not arm a player out of a grid square");
                return false;
            }
            if (!Homes(player, sword, 1, "armed out of a grid square"))
            {
                return false;
            }

            var broken = Salvage.Break(player, sword);
            int reclaimed = broken.kept + broken.dropped;
            if (reclaimed <= 0)
            {
                Console.WriteLine("    the bench melted a worn piece and handed back nothing");
                return false;
            }
            if (!Homes(player, sword, 0, $"after salvaging the worn piece for {reclaimed} blocks"))
            {
                return false;
            }

            // And the other door into it: losing the worn piece on the ground has to take it off
            // the body.
            ItemDefinition dropped = ForgedSword("worn_only_dropped");
            if (Keeping("held out of a bag square", dropped) is not (Player other, _))
            {
                Console.WriteLine("    could not arm a second player out of a grid square");
                return false;
            }
            VoxelWorld world = new VoxelWorld(null, 4242);
            ItemDatabase catalogue = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_worn_" + Guid.NewGuid()));
            EntityManager entities = new EntityManager(world, catalogue, seed: 7);
            entities.DropFromInventory(other, dropped);
            if (entities.Drops.Count != 1)
            {
                Console.WriteLine($"    {entities.Drops.Count} things landed on the ground, not 1");
                return false;
            }
            return Homes(other, dropped, 0, "after throwing the worn piece on the ground");
        });

        cases += Check("the free starter weapon is in one cell and one hand, even after the title screen handed over the same sword", () =>
        {
            // Handing over the same sword twice has to leave it in bar cell 0 and in the hand,
            // and nowhere else.
            ItemDefinition sword = ForgedSword("starter_sword");
            Player player = new Player();
            // TakeStarterWeapon is called twice with the same reference. It must keep exactly bar
            // cell 0 and the hand both times.
            player.TakeStarterWeapon(sword);
            if (!Homes(player, sword, 2, "after the title screen's world handed it over"))
            {
                return false;
            }

            player.TakeStarterWeapon(sword);
            if (!Homes(player, sword, 2, "after a new game handed over the same sword again"))
            {
                return false;
            }
            if (!ReferenceEquals(player.Equipment.MainHand, sword))
            {
                Console.WriteLine($"    the starter is not in the hand - the hand holds {player.Equipment.MainHand?.Name ?? "nothing"}, " +
                    $"and the sword is in {string.Join(", ", player.HomesOf(sword))}");
                return false;
            }
            if (!ReferenceEquals(player.Inventory.At(Inventory.ReserveIndex(0)), sword))
            {
                Console.WriteLine($"    the starter is not in bar cell 0 - that cell holds " +
                    $"{player.Inventory.At(Inventory.ReserveIndex(0))?.Name ?? "nothing"}, " +
                    $"and the sword is in {string.Join(", ", player.HomesOf(sword))}");
                return false;
            }
            return true;
        });

        cases += Check("what a player leaves on the ground is still there an hour later, and dying does not sweep it up", () =>
        {
            // Loose loot must not age away while the player is elsewhere, and clearing the
            // creatures on a respawn must leave the ground alone.
            VoxelWorld world = new VoxelWorld(null, 4242);
            string tempRoot = Path.GetTempPath();
            string folder = "belnozo_death_" + Guid.NewGuid().ToString();
            ItemDatabase catalogue = new ItemDatabase(Path.Combine(tempRoot, folder));
            EntityManager entities = new EntityManager(world, catalogue, seed: 7)
            {
                SuppressWildSpawns = true,
            };

            ItemDefinition sword = ForgedSword("floor_from_hand");
            ItemDefinition arrows = ItemDefinition.NewAmmo(AmmoKind.Arrow);
            arrows.Count = GroundY;
            ItemDefinition coins = Coins.Mint();
            coins.Count = 250;

            if (Keeping("left in a plain bag square", arrows) is not (Player near, _)
                || Keeping("held out of a bar cell", sword) is not (Player far, _))
            {
                Console.WriteLine("    could not stage the things to throw on the ground");
                return false;
            }
            entities.DropFromInventory(near, arrows);
            entities.DropFromInventory(far, sword);
            entities.DropLoose(far, coins);
            if (entities.Drops.Count != 3)
            {
                Console.WriteLine($"    {entities.Drops.Count} things lie on the ground, not 3");
                return false;
            }

            // An hour of frames, with the player far from the drops.
            var walker = new Player { Position = new Vector3(500f, 120f, 500f) };
            // The loop runs 60 × 60 × 60 = 216,000 updates of 1/60 s each, which is 3,600 s: one
            // hour of game time at 60 frames per second.
            for (int i = 0; i < 60 * 60 * 60; i++)
            {
                entities.Update(1f / 60f, walker);
            }
            if (entities.Drops.Count != 3)
            {
                Console.WriteLine($"    after an hour away, {entities.Drops.Count} of the 3 things are still lying there");
                return false;
            }

            // A respawn clears the creatures through ClearMobs(); a wolf is placed beside the
            // drops so there is something to clear, and the drops must still be there afterwards.
            entities.AddMobForChecks(new Mob(MobKind.Wolf, new Vector3(504f, 120f, 500f), 1, new Random(5)));
            entities.ClearMobs();
            if (entities.Mobs.Count != 0)
            {
                Console.WriteLine($"    {entities.Mobs.Count} creature(s) survived the respawn's sweep");
                return false;
            }
            if (entities.Drops.Count != 3)
            {
                Console.WriteLine($"    after dying and respawning, {entities.Drops.Count} of the 3 things are still lying there");
                return false;
            }
            // Reference equality is used so that each original ItemDefinition must still be lying
            // on the ground. A copy or replacement with the same name would not count.
            foreach (ItemDefinition left in new[] { sword, arrows, coins })
            {
                if (!entities.Drops.Any(d => ReferenceEquals(d.Item, left)))
                {
                    Console.WriteLine($"    {left.Name} is no longer lying on the ground");
                    return false;
                }
            }
            return true;
        });

        cases += Check("a thing lying on the ground goes on turning, an hour after it was dropped", () =>
        {
            // A drop keeps spinning and bobbing for as long as it lies there, at a real rate an
            // hour on as well as when it landed.
            VoxelWorld world = new VoxelWorld(null, 4242);
            ItemDatabase catalogue = new ItemDatabase(Path.Combine(Path.GetTempPath(), "belnozo_spin_" + Guid.NewGuid()));
            EntityManager entities = new EntityManager(world, catalogue, seed: 7) { SuppressWildSpawns = true };
            ItemDefinition sword = ForgedSword("floor_turning");

            if (Keeping("held out of a bar cell", sword) is not (Player thrower, _))
            {
                Console.WriteLine("    could not stage the sword to throw on the ground");
                return false;
            }
            entities.DropFromInventory(thrower, sword);
            if (entities.Drops.Count != 1)
            {
                Console.WriteLine($"    {entities.Drops.Count} things lie on the ground, not 1");
                return false;
            }
            DroppedItem drop = entities.Drops[0];
            var walker = new Player { Position = new Vector3(500f, 120f, 500f) };

            // The steps are 1/60 s each. MathF.Min shortens the final step to whatever is left, so
            // the total passed to Update never exceeds the requested seconds, even when float
            // subtraction leaves a small remainder.
            void Age(float seconds)
            {
                for (float left = seconds; left > 0f; left -= 1f / 60f)
                    entities.Update(MathF.Min(1f / 60f, left), walker);
            }

            // Straight after it lands it has to have turned.
            Age(10f);
            // The spin is read after 10 s of aging and must be positive.
            float fresh = SceneRenderer.GroundLootSpin(drop);
            if (fresh <= 0f)
            {
                Console.WriteLine($"    ten seconds after it landed the sword has turned {fresh:0.00} radians, " +
                    $"so it is standing still at an age of {drop.Age:0.00}");
                return false;
            }

            // And the hover: it rises and falls across a drawn second.
            float swing = 0f, low = float.MaxValue, high = float.MinValue;
            // Sixty updates of 1/60 s make one second. The rise and fall is measured as the gap
            // between the lowest and highest bob seen in that second, and it must reach at least
            // 0.01.
            for (int frame = 0; frame < 60; frame++)
            {
                entities.Update(1f / 60f, walker);
                float at = SceneRenderer.GroundLootBob(drop);
                low = MathF.Min(low, at);
                high = MathF.Max(high, at);
            }
            swing = high - low;
            if (swing < 0.01f)
            {
                Console.WriteLine($"    across a second the sword rises and falls by {swing:0.000} voxels, " +
                    $"so it is not bobbing at all");
                return false;
            }

            // An hour on, it still turns within ten seconds.
            Age(3600f);
            float aging = SceneRenderer.GroundLootSpin(drop);
            Age(10f);
            float old = SceneRenderer.GroundLootSpin(drop);
            if (old - aging < 1f)
            {
                Console.WriteLine($"    after an hour on the ground the sword turned {old - aging:0.00} radians " +
                    $"in ten seconds, and its age stopped at {drop.Age:0.00}");
                return false;
            }
            return true;
        });

        cases += Check("loot near enough to walk over is drawn, and loot half a kilometre away is not", () =>
        {
            // Drops are drawn only near the player, measured with the same radius a pickup uses.
            Vector3 at = new Vector3(100f, 64f, 100f);
            float range = EntityManager.PickupRange;
            // Each probe sits exactly at PickupRange along one axis, the negative z axis included,
            // so the draw test must include its boundary, not just the space inside it.
            foreach (Vector3 near in new[] { Vector3.Zero, new Vector3(range, 0f, 0f),
                new Vector3(0f, range, 0f), new Vector3(0f, 0f, -range) })
            {
                if (!SceneRenderer.DrawsGroundLoot(at + near, at))
                {
                    Console.WriteLine($"    a drop {near.Length():0.0} voxels away - inside the {range:0.0} " +
                        $"a player can pick one up from - is not drawn at all");
                    return false;
                }
            }
            // The offset (500, 0, 500) puts the drop √(500² + 500²) ≈ 707 voxels from the player,
            // well past any pickup range.
            if (SceneRenderer.DrawsGroundLoot(at + new Vector3(500f, 0f, 500f), at))
            {
                Console.WriteLine("    a drop 707 voxels away is still drawn every frame, so an afternoon's " +
                    "litter is paid for wherever the player walks");
                return false;
            }
            return true;
        });

        // The result is 0 when every case passes, and otherwise it is the number of failed cases.
        Console.WriteLine(cases == 0 ? "All item stats checks passed." : $"{cases} item stats check(s) FAILED.");
        return cases;
    }
}
