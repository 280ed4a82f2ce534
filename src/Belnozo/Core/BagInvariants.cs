using Belnozo.Entities;
using Belnozo.Items;

namespace Belnozo.Core;

/// <summary>
/// What can be said of a player's bag: what it holds, what it is worth to a
/// buyer, and whether it is broken.
/// </summary>
public static class BagInvariants
{
    /// <summary>
    /// The units of each item the player holds: every bag square, everything
    /// worn, and every one of her own drops on the ground that is not a coin.
    /// A pair counts as its two halves, and each item is counted once.
    /// </summary>
    public static Dictionary<string, long> UnitsOf(Player p, EntityManager ground)
    {
        var units = new Dictionary<string, long>();
        // Items are told apart by reference, so one item reached from the bag, a body slot and the
        // ground is counted once, while two equal-looking stacks are both counted.
        var seen = new HashSet<ItemDefinition>(ReferenceEqualityComparer.Instance);
        void count(ItemDefinition? item)
        {
            if (item == null || !seen.Add(item)) return;
            // A pair counts only through its halves, so its own id never appears; a half already
            // seen is skipped.
            if (item.Pair is { } pair) { count(pair.Right); count(pair.Left); return; }
            // A count under 1 still counts as one unit, so a broken stack of 0 is not lost from
            // the total.
            units[item.Id] = units.GetValueOrDefault(item.Id) + Math.Max(1, item.Count);
        }
        for (int i = 0; i < 30; i++) count(p.Inventory.At(i));
        foreach (var (_, item) in p.Equipment.Worn) count(item);
        foreach (var d in ground.Drops)
            if (!Coins.Is(d.Item.Id) && (object)d.Owner == p) count(d.Item);
        return units;
    }

    /// <summary>
    /// The purse plus every coin drop she owns, summed as long so many drops cannot overflow an
    /// int.
    /// </summary>
    public static long CoinsOf(Player p, EntityManager ground)
        => p.Coins + ground.Drops.Where(d => Coins.Is(d.Item.Id) && (object)d.Owner == p)
                                 .Sum(d => (long)d.Item.Count);

    /// <summary>The ways the bag is broken, each put into words; "" if it is all right.</summary>
    public static string Broken(Player p)
    {
        var seen = new HashSet<ItemDefinition>(ReferenceEqualityComparer.Instance);
        void look(ItemDefinition? item)
        {
            if (item != null) seen.Add(item);
        }

        for (int i = 0; i < 30; i++) look(p.Inventory.At(i));
        foreach (var (_, item) in p.Equipment.Worn) look(item);

        foreach (var item in seen)
        {
            var homes = p.HomesOf(item);
            // Exactly two homes are allowed only as one bar cell plus the main hand.
            bool pairedBar = homes.Count == 2
                && homes.Any(h => h.StartsWith("bar cell", StringComparison.Ordinal))
                && homes.Any(h => h.StartsWith("body slot MainHand", StringComparison.Ordinal));
            // a bar rides in its pair, and that is one item
            if (homes.Count > 2 || (homes.Count == 2 && !pairedBar))
                return $"{item.Id} is in {homes.Count} homes: {string.Join(", ", homes)}";

            // The main hand counts as a home only when its name matches exactly; a bag square is
            // any home whose name starts with "bag square".
            if (homes.Contains("body slot MainHand")
                && homes.Any(h => h.StartsWith("bag square", StringComparison.Ordinal)))
                return item.Id + " is held and in a plain bag square";

            // Only the first fault found is reported, checked in this order.
            if (item.Stackable && (item.Count < 1 || item.Count > item.MaxStack))
                return $"{item.Id} is a stack of {item.Count} (limit {item.MaxStack})";
            if (!item.Stackable && item.Count != 1)
                return $"{item.Id} is not a stack and counts {item.Count}";
            if (Coins.Is(item.Id))
                return "a coin is in the bag";
        }

        // The purse is looked at only after every item has passed.
        if (p.Coins < 0) return $"the purse holds {p.Coins}";
        return "";
    }

    /// <summary>
    /// What the player owns, at what a buyer would pay for it: her coins, and
    /// every sellable item in her bag, worn, or dropped by her, each counted once
    /// at its buyback.
    /// </summary>
    public static long Wealth(Player p, EntityManager ground)
    {
        long worth = CoinsOf(p, ground);
        var seen = new HashSet<ItemDefinition>(ReferenceEqualityComparer.Instance);
        void count(ItemDefinition? item)
        {
            if (item == null || !seen.Add(item)) return;
            if (!TradeScreen.Sellable(item)) return;
            // Multiplied as long, and a count under 1 is valued as one unit, matching UnitsOf.
            worth += (long)TradeScreen.BuybackOf(item) * Math.Max(1, item.Count);
        }
        for (int i = 0; i < 30; i++) count(p.Inventory.At(i));
        foreach (var (_, item) in p.Equipment.Worn) count(item);
        foreach (var d in ground.Drops)
            if (!Coins.Is(d.Item.Id) && (object)d.Owner == p) count(d.Item);
        return worth;
    }
}
