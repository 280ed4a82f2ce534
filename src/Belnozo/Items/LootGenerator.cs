using System;
using System.Collections.Generic;
using System.Linq;

namespace Belnozo.Items;

// A random magic item: roll a rarity for the tier, then pick a piece from
// the tier's pool.
public static class LootGenerator
{
    /// <summary>
    /// Returns null when the filtered pool is empty or no candidate fits; callers must handle null.
    /// </summary>
    public static ItemDefinition Roll(ItemDatabase database, int tier, Random random, string category = null, Rarity? rarity = null)
    {
        var pool = Pool(database, tier, category);
        if (pool.Count == 0)
        {
            return null;
        }
        List<ItemDefinition> candidates;
        if (rarity != null)
        {
            // A rarity demanded: a hard ceiling rather than a bias.
            candidates = AtOrBelow(pool, rarity.Value);
        }
        else
        {
            // The tier's rolled band, or the nearest band the pool does hold.
            candidates = NearestBand(pool, RollRarity(tier, random));
        }

        // Only the demanded-rarity path can get here empty, when the pool holds nothing at or
        // below it; NearestBand always returns something from a non-empty pool.
        if (candidates.Count == 0)
        {
            return null;
        }

        var piece = candidates[random.Next(candidates.Count)];
        // A copy, because the database is shared.
        var loot = piece.Clone();
        // Resolve runs on the clone, so the shared definition stays untouched.
        loot.Resolve();

        return loot;
    }

    /// <summary>
    /// A null tier skips the tier filter, which CanPay uses to ask across all tiers.
    /// </summary>
    private static List<ItemDefinition> Pool(ItemDatabase database, int? tier, string category) => database.All
        .Where(i => i.Category is ItemCategory.Weapon or ItemCategory.Armour)
        .Where(i => !i.Unique)
        .Where(i => tier is not { } t || RingGear.Allowed(i, t))
        .Where(i => category == null || LootCategories.Holds(category, i))
        .ToList();

    /// <summary>Whether a loot box can pay <paramref name="rarity"/> for <paramref name="category"/> at any tier.</summary>
    public static bool CanPay(ItemDatabase database, string category, Rarity rarity)
    {
        return AtOrBelow(Pool(database, null, category), rarity).Count > 0;
    }

    /// <summary>The pieces of the highest rarity at or below the held one.</summary>
    private static List<ItemDefinition> AtOrBelow(List<ItemDefinition> pool, Rarity held)
    {
        // Walks down from the held rarity only; higher rarities are never returned.
        for (var rarity = (int)held; rarity >= 0; rarity--)
        {
            var found = pool.Where(i => (int)i.Rarity == rarity).ToList();
            if (found.Count > 0)
                return found;
        }
    
        return [];
    }


    /// <summary>The rolled band or the nearest below it; else the nearest above it; else the pool as it is.</summary>
    private static List<ItemDefinition> NearestBand(List<ItemDefinition> pool, Rarity rolled)
    {
        // Prefers the rolled band, then lower ones, so a box falls back to cheaper loot before
        // richer.
        for (var rarity = (int)rolled; rarity >= 0; rarity--)
        {
            var found = pool.Where(i => (int)i.Rarity == rarity).ToList();
            if (found.Count > 0)
            {
                return found;
            }
        }

        // Only tried when nothing at or below the roll exists. This assumes Legendary is the
        // highest Rarity value.
        for (var rarity = (int)rolled + 1; rarity <= (int)Rarity.Legendary; rarity++)
        {
            var found = pool.Where(i => (int)i.Rarity == rarity).ToList();
            if (found.Count > 0)
            {
                return found;
            }
        }

        // Reached only if no item's rarity lies within 0..Legendary.
        return pool;
    }

    // Rarer the higher the tier. Tuned so a T1-2 box is mostly common, a T3-4
    // box reaches uncommon and rare occasionally, and legendary is a genuine
    // find at the far end of a deep arcade.
    internal static Rarity RollRarity(int tier, System.Random random)
    {
        // Each tier above 1 adds 0.12 to a uniform roll in [0, 1). At tier 5 the roll is at least
        // 0.48, so Common has 7% odds and Legendary 49%. At tier 1 Legendary has 1%. From tier 9
        // the shift reaches 0.96, so Common and Uncommon can no longer come up. A tier below 1
        // lowers the roll.
        var roll = random.NextDouble() + (tier - 1) * 0.12;
        return roll < 0.55 ? Rarity.Common
            : roll < 0.80 ? Rarity.Uncommon
            : roll < 0.93 ? Rarity.Rare
            : roll < 0.99 ? Rarity.Epic
            : Rarity.Legendary;
    }
}
