/*
 * Moves materials between a player's bag and one of their furnaces, and returns an upper-case
 * message for the player, or null where a method allows it. Put queues smelt batches while skill,
 * queue room and bag stock allow. TakeBack, TakeWood and TakeBars move items back into the bag,
 * and AddWood moves logs into the firebox. Put, TakeBack, AddWood and TakeWood undo a partial
 * transfer by refunding spent inputs, re-spending offered items or re-adding fuel. The class keeps
 * no state of its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;

namespace Belnozo.Core;

public static class FurnaceRules
{
    /// <summary>
    /// Compares by reference, not equality, and returns the dictionary key of the matching furnace,
    /// or null when the player doesn't own it.
    /// </summary>
    public static string PlaceOf(Player player, Furnace furnace)
    {
        foreach (var pair in player.Furnaces)
        {
            if (ReferenceEquals(pair.Value, furnace)) return pair.Key;
        }
        return null;
    }

    public static string Name(ForgeMaterial material) => ForgeMaterials.BillName(material);

    public static string Cost(SmeltRecipe recipe)
        => string.Join(" AND ", recipe.Inputs.Select(input => ForgeMaterials.BillName(input.Material, input.Count)));

    public static int BatchesInBag(Player player, SmeltRecipe recipe)
    {
        // Guards the Min below, which throws on an empty sequence.
        if (recipe.Inputs.Count == 0) return 0;
        // Takes the smallest quotient over all inputs. For example, 7 ore needing 3 and 10 coal
        // needing 2 give min(2, 5) = 2. Math.Max(1, …) keeps a zero count from dividing by zero.
        return recipe.Inputs.Min(input => player.MaterialCount(input.Material) / Math.Max(1, input.Count));
    }

    public static string Put(Player player, Furnace furnace, SmeltRecipe recipe, int batches)
    {
        int skill = player.Attributes.Smithing;
        if (!SmithingSkill.CanSmelt(recipe, skill))
            return "THAT ASKS FOR SMITHING " + recipe.Level;

        int queue = SmithingSkill.QueueSize(skill);
        if (!furnace.HasRoom(queue)) return "THE FURNACE IS FULL";

        int put = 0;
        while (put < batches && furnace.HasRoom(queue))
        {
            // Checks every input before spending any, so a short bag stops the loop with nothing
            // taken for that batch.
            if (recipe.Inputs.Any(input => player.MaterialCount(input.Material) < input.Count))
                break;
            var spent = new List<SmeltInput>();
            bool ok = true;
            foreach (var input in recipe.Inputs)
            {
                if (!player.TrySpendMaterial(input.Material, input.Count)) { ok = false; break; }
                spent.Add(input);
            }
            if (ok && furnace.Put(recipe, skill)) { put++; continue; }
            // A failed spend or a rejected Put refunds only this batch's inputs. Batches queued
            // earlier stay in the furnace.
            foreach (var back in spent) player.GiveMaterial(back.Material, back.Count);
            break;
        }
        // No batch went in, so the whole cost of one batch is reported.
        if (put == 0) return "NEED " + Cost(recipe);
        return put == 1 ? "ONE BATCH OF " + recipe.Name + " IN" : $"{put} BATCHES OF {recipe.Name} IN";
    }

    public static string TakeBack(Player player, Furnace furnace)
    {
        if (furnace.Waiting.Count == 0) return null;
        // Takes back the newest queued unit only.
        var unit = furnace.Waiting[^1];
        var spent = new List<(ForgeMaterial Material, int Count)>();
        bool ok = true;
        foreach (var stake in unit.Inputs)
        {
            // Material names that don't parse are skipped and give nothing back.
            if (!Enum.TryParse(stake.Material, out ForgeMaterial material)) continue;
            int count = Math.Max(0, stake.Count);
            int given = KitchenRules.Offer(player, material, count);
            if (given > 0) spent.Add((material, given));
            if (given < count) { ok = false; break; }
        }
        if (!ok)
        {
            // Re-spends what was already offered, so the bag is as before and the unit stays
            // queued.
            foreach (var entry in spent) player.TrySpendMaterial(entry.Material, entry.Count);
            return "YOUR BAG IS FULL";
        }
        furnace.TakeBack();
        var recipe = SmithingSkill.Find(unit.RecipeId);
        return recipe != null ? "TOOK BACK " + recipe.Name : "TOOK BACK A BATCH";
    }

    public static string AddWood(Player player, Furnace furnace, int want)
    {
        int have = player.MaterialCount(ForgeMaterial.Wood);
        if (have <= 0) return "NO WOOD IN YOUR BAG";
        // Bounded by the request, the bag and the firebox room. For example, want 10, have 4 and
        // room 3 give 3.
        int take = Math.Min(Math.Min(want, have), furnace.FuelRoom);
        if (take <= 0) return "THE FIREBOX IS FULL";
        if (!player.TrySpendMaterial(ForgeMaterial.Wood, take)) return "NO WOOD IN YOUR BAG";
        int added = furnace.AddFuel(take);
        // Logs the furnace didn't accept go back to the bag.
        if (added < take) player.GiveMaterial(ForgeMaterial.Wood, take - added);
        return added == 1 ? "ONE LOG ON THE FIRE" : $"{added} LOGS ON THE FIRE";
    }

    public static string TakeWood(Player player, Furnace furnace, int want)
    {
        int take = Math.Min(want, furnace.FuelWhole);
        // Nothing whole to take. A positive Fuel means only a partly burnt log remains.
        if (take <= 0) return furnace.Fuel > 0 ? "ONLY THE BURNING LOG IS LEFT" : "THE FIREBOX IS EMPTY";
        int taken = furnace.TakeFuel(take);
        int given = KitchenRules.Offer(player, ForgeMaterial.Wood, taken);
        // Logs that didn't fit in the bag return to the firebox.
        if (given < taken) furnace.AddFuel(taken - given);
        if (given == 0) return "YOUR BAG IS FULL";
        return given == 1 ? "ONE LOG BACK IN YOUR BAG" : $"{given} LOGS BACK IN YOUR BAG";
    }

    public static string TakeBars(Player player, Furnace furnace, ForgeMaterial? metal,
        Action<ForgeMaterial, int> took = null)
    {
        int total = 0, stuck = 0;
        // Copies the tray order up front because the loop removes bars through furnace.TakeBars.
        foreach (var (material, offer) in furnace.TrayInOrder().ToList())
        {
            // A null metal takes every metal on the tray.
            if (metal != null && material != metal) continue;
            int given = KitchenRules.Offer(player, material, offer);
            furnace.TakeBars(material, given);
            if (given > 0)
            {
                took?.Invoke(material, given);
                player.GainSkillXp(Attribute.Smithing, LifeSkillXp.ForBars(material, given));
            }
            total += given;
            // Counts bars left on the tray because the bag had no room.
            stuck += offer - given;
        }
        if (total == 0 && stuck == 0) return "NOTHING TO TAKE";
        if (stuck > 0)
            return total > 0 ? $"TOOK {total} - YOUR BAG IS FULL, {stuck} LEFT ON THE TRAY" : "YOUR BAG IS FULL";
        if (metal != null) return "TOOK " + ForgeMaterials.BillName(metal.Value, total);
        return total == 1 ? "TOOK ONE INGOT" : $"TOOK {total} INGOTS";
    }
}
