using System;
using System.Collections.Generic;
using System.Linq;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// The category checks behind the kitchen's use-rings, each going through the same path as a right-click.
/// </summary>
public static class KitchenRules
{
    /// <summary>
    /// Returns the key under which the player holds this exact oven, compared by reference, or null
    /// when it is not one of theirs.
    /// </summary>
    public static string? PlaceOf(Player player, Oven oven)
    {
        foreach (var (place, held) in player.Ovens) if (ReferenceEquals(held, oven)) return place;
        return null;
    }

    /// <summary>
    /// Same lookup for mills: the first key whose value is this very instance, or null.
    /// </summary>
    public static string? PlaceOf(Player player, Mill mill)
    {
        foreach (var (place, held) in player.Mills) if (ReferenceEquals(held, mill)) return place;
        return null;
    }

    /// <summary>The food in a bag that is still raw, in alphabetical order so the walk is reproducible.</summary>
    public static List<ItemDefinition> RawFood(Player player) =>
        player.Inventory.Items
            .Where(i => i is { Food.Raw: true })
            .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();

    /// <summary>Takes one raw stack from the bag into the oven. Returns the message, or null on success.</summary>
    public static string? OvenPut(Player player, Oven oven, ItemDefinition stack)
    {
        int cooking = player.Attributes.Cooking;
        // The rank check comes before the room check, so a piece the player cannot cook reports
        // the level it asks for even when the oven is also full.
        if (!Oven.CanCook(stack, cooking)) return $"THAT ASKS FOR COOKING {stack.Food?.CookLevel ?? 0}";
        if (!oven.HasRoom) return "THE OVEN IS FULL";
        if (!oven.Put(stack, cooking)) return "THAT WILL NOT COOK";
        // The bag loses the piece only after the oven has taken it, so a refused put leaves the
        // bag as it was.
        player.ConsumeOne(stack);
        return null;
    }

    /// <summary>Puts every raw piece the rank allows into the oven until it is full.</summary>
    public static string OvenPutAll(Player player, Oven oven)
    {
        int put = 0;
        int cooking = player.Attributes.Cooking;
        foreach (var piece in RawFood(player))
        {
            if (!Oven.CanCook(piece, cooking)) continue;
            // Re-checks room and count on every piece, so one stack can fill the oven part way and
            // the walk stops cleanly once it is full.
            while (piece.Count > 0 && oven.HasRoom && oven.Put(piece, cooking))
            {
                player.ConsumeOne(piece);
                put++;
            }
        }
        return put == 0 ? "NOTHING WENT IN" : put == 1 ? "ONE PIECE IN" : $"{put} PIECES IN";
    }

    /// <summary>Pushes logs from the bag into the firebox until the pile or the bag runs out.</summary>
    public static string OvenAddWood(Player player, Oven oven, int want)
    {
        int have = player.MaterialCount(ForgeMaterial.Wood);
        if (have <= 0) return "NO WOOD IN YOUR BAG";
        // Capped three ways: 5 wanted, 3 held and 2 free slots gives 2.
        int take = Math.Min(Math.Min(want, have), oven.FuelRoom);
        if (take <= 0) return "THE FIREBOX IS FULL";
        // Wood is spent before the oven sees it, and anything the firebox refuses goes straight
        // back to the bag.
        if (!player.TrySpendMaterial(ForgeMaterial.Wood, take)) return "NO WOOD IN YOUR BAG";
        int accepted = oven.AddFuel(take);
        if (accepted < take) player.GiveMaterial(ForgeMaterial.Wood, take - accepted);
        return accepted == 1 ? "ONE LOG ON THE FIRE" : $"{accepted} LOGS ON THE FIRE";
    }

    /// <summary>
    /// Takes whole logs back out of the firebox. The log that is burning stays put.
    /// </summary>
    public static string OvenTakeWood(Player player, Oven oven, int want)
    {
        int take = Math.Min(want, oven.FuelWhole);
        if (take <= 0)
            return oven.Fuel <= 0 ? "THE FIREBOX IS EMPTY" : "ONLY THE BURNING LOG IS LEFT";
        // Only whole logs count as takeable, so the burning log never leaves the firebox.
        int got = oven.TakeFuel(take);
        var logs = ItemDefinition.NewMaterial(ForgeMaterial.Wood);
        logs.Count = got;
        // When TryAdd fails, the stack's remaining Count is what did not fit: 4 offered with 1
        // left means 3 went back.
        int back = player.Inventory.TryAdd(logs) ? got : got - logs.Count;
        // Logs the bag could not take are put back on the fire, so no wood is lost.
        if (back < got) oven.AddFuel(got - back); // no room for what would not fit
        if (back == 0) return "YOUR BAG IS FULL";
        return back == 1 ? "ONE LOG BACK IN YOUR BAG" : $"{back} LOGS BACK IN YOUR BAG";
    }

    /// <summary>Takes one piece off the tray into the bag. Returns the message.</summary>
    public static string OvenTakeOne(Player player, Oven oven, ItemDatabase items, string cookedId, out bool took)
    {
        took = false;
        var definition = items.Find(cookedId);
        if (definition == null) return "THAT IS NO LONGER IN THE LIBRARY";
        if (!oven.Tray.Contains(cookedId)) return "NOTHING TO TAKE";
        var copy = definition.Clone();
        copy.Count = 1;
        // The tray keeps the piece until the bag has accepted its copy, and experience is given
        // only after it is taken.
        if (!player.Inventory.TryAdd(copy)) return "YOUR BAG IS FULL";
        oven.TakeCooked(cookedId);
        took = true;
        player.GainSkillXp(Core.Attribute.Cooking, Core.LifeSkillXp.ForCooked(definition.Food?.CookLevel ?? 0));
        return "TOOK " + definition.Name.ToUpperInvariant();
    }

    /// <summary>Takes pieces until the bag is full or the tray is empty.</summary>
    public static string OvenTakeAll(Player player, Oven oven, ItemDatabase items, Action<string>? took = null)
    {
        int count = 0;
        int left = 0;
        while (oven.Tray.Count > 0)
        {
            var id = oven.Tray[0];
            var definition = items.Find(id);
            // A tray piece with no library entry is dropped without counting it, so the loop can
            // still reach the pieces behind it.
            if (definition == null) { oven.TakeCooked(); continue; } // a piece the library no longer names
            var copy = definition.Clone();
            copy.Count = 1;
            // Stops at the first piece that does not fit and reports how many are still on the
            // tray.
            if (!player.Inventory.TryAdd(copy)) { left = oven.Tray.Count; break; }
            oven.TakeCooked();
            count++;
            took?.Invoke(id);
            player.GainSkillXp(Core.Attribute.Cooking, Core.LifeSkillXp.ForCooked(definition.Food?.CookLevel ?? 0));
        }
        if (left > 0) return $"TOOK {count} - YOUR BAG IS FULL, {left} LEFT ON THE TRAY";
        return count == 0 ? "NOTHING TO TAKE" : $"TOOK {count}";
    }

    /// <summary>Takes the last raw piece back from the line into the bag.</summary>
    public static string? OvenTakeBack(Player player, Oven oven, ItemDatabase items)
    {
        if (oven.Waiting.Count == 0) return null;
        // Takes from the end of the waiting line, so the last piece put in comes back first.
        var unit = oven.Waiting[^1];
        var definition = items.Find(unit.RawId);
        if (definition == null)
        {
            // A waiting piece the library no longer names is removed anyway, so it cannot block
            // later take-backs.
            oven.TakeBack();
            return "THAT PIECE IS NO LONGER IN THE LIBRARY";
        }
        var copy = definition.Clone();
        copy.Count = 1;
        if (!player.Inventory.TryAdd(copy)) return "YOUR BAG IS FULL";
        oven.TakeBack();
        return "TOOK BACK " + definition.Name.ToUpperInvariant();
    }

    /// <summary>
    /// Puts flax into the mill from the bag. What does not go on the stretcher waits in line.
    /// </summary>
    public static string MillPut(Player player, Mill mill, int want)
    {
        int have = player.MaterialCount(ForgeMaterial.Flax);
        if (have <= 0) return "NO FLAX IN YOUR BAG";
        if (mill.Room <= 0) return "THE MILL IS FULL";
        int take = Math.Min(Math.Min(want, have), mill.Room);
        if (take <= 0) return "NOTHING WENT IN";
        if (!player.TrySpendMaterial(ForgeMaterial.Flax, take)) return "NO FLAX IN YOUR BAG";
        // Read before Put: if the mill was idle and nothing ends up waiting, all the flax went
        // straight onto the stretcher.
        bool taking = mill.Working == 0;
        int accepted = mill.Put(take);
        // Flax the mill did not accept goes back to the bag.
        if (accepted < take) player.GiveMaterial(ForgeMaterial.Flax, take - accepted);
        if (accepted <= 0) return "THE MILL IS FULL";
        if (taking && mill.Waiting == 0) return $"{accepted} FLAX ON THE STRETCHER";
        return $"{accepted} FLAX IN - {mill.Waiting} WAITING";
    }

    /// <summary>Takes finished stretchers off the tray into the bag as linen. Returns the message.</summary>
    public static string MillTakeLinen(Player player, Mill mill, int want, Action<int>? taken = null)
    {
        int take = Math.Min(want, mill.Tray);
        if (take <= 0) return "NOTHING TO TAKE";
        int got = Offer(player, ForgeMaterial.LinenCream, take);
        // The tray loses only what the bag took, so linen that did not fit stays on the tray.
        mill.TakeLinen(got); // only what the bag actually held
        if (got > 0) taken?.Invoke(got);
        if (got != take) return $"YOUR BAG IS FULL - {mill.Tray} LEFT ON THE TRAY";
        return $"TOOK {got} LINEN";
    }

    /// <summary>Takes unstarted flax back off the line. Only what never went on a stretcher.</summary>
    public static string MillTakeBack(Player player, Mill mill, int want)
    {
        int take = Math.Min(want, mill.Waiting);
        if (take <= 0) return "NOTHING TO TAKE";
        int got = Offer(player, ForgeMaterial.Flax, take);
        // Only flax that reached the bag comes off the line, so the rest keeps waiting.
        mill.TakeBack(got);
        if (got != take) return $"YOUR BAG IS FULL - {mill.Waiting} STILL WAITING";
        return $"{got} FLAX BACK IN YOUR BAG";
    }

    /// <summary>
    /// Returns how many of count fit in the bag; a partial TryAdd leaves what did not fit in
    /// stack.Count.
    /// </summary>
    internal static int Offer(Player player, ForgeMaterial material, int count)
    {
        var stack = ItemDefinition.NewMaterial(material);
        stack.Count = count;
        return player.Inventory.TryAdd(stack) ? count : count - stack.Count;
    }
}
