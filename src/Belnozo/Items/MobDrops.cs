/*
 * Maps each mob species to a loot table of item ids, drop chances and count ranges, built on first
 * request and kept for later calls. For checks the shared cache and, on a miss, has Build assemble
 * the entries from the Material and Coin helpers. A species with no case gets an empty table,
 * which is cached like the rest.
 */
using Belnozo.Entities;

namespace Belnozo.Items;

/// <summary>What each species pays out when slain: hides off the wild things, wool off the flock, a little of everything off the warband's own.</summary>
public static class MobDrops
{
    // One table per species, built once. Chances are percentages.
    public static List<LootEntry> For(MobSpecies species)
    {
        // The lock on the dictionary keeps the lookup and the insert together, so concurrent
        // callers share one table per species and Build runs at most once for each.
        lock (Cached)
        {
            // Every call for a species returns the same list instance, so any change a caller
            // makes shows up for all later callers.
            if (Cached.TryGetValue(species, out List<LootEntry>? entries)) return entries;
            var built = Build(species);
            Cached[species] = built;
            return built;
        }
    }

    /// <summary>
    /// For example, a wolf's table holds one entry with FeltBlack's item id, chance 70, and a count
    /// of 1 to 2.
    /// </summary>
    private static LootEntry Material(ForgeMaterial material, float chance, int min, int max) => new()
    {
        ItemId = ItemDefinition.MaterialId(material), Chance = chance, CountMin = min, CountMax = max,
    };

    private static LootEntry Coin(float chance, int min, int max) => new()
    {
        ItemId = "coin", Chance = chance, CountMin = min, CountMax = max,
    };

    private static List<LootEntry> Build(MobSpecies species) => species switch
    {
        // The wild things.
        MobSpecies.Wolf => [Material(ForgeMaterial.FeltBlack, 70, 1, 2)],
        MobSpecies.Sheep =>
        [
            Material(ForgeMaterial.WoolBlue, 55, 1, 3),
            Material(ForgeMaterial.WoolRust, 25, 1, 2), Material(ForgeMaterial.WoolGreen, 25, 1, 2),
            Material(ForgeMaterial.LinenCream, 35, 1, 2),
        ],
        MobSpecies.Boar => [Material(ForgeMaterial.Leather, 75, 1, 2), Material(ForgeMaterial.LeatherTan, 30, 1, 2)],
        MobSpecies.Stag => [Material(ForgeMaterial.LeatherTan, 70, 1, 3), Material(ForgeMaterial.Leather, 40, 1, 2)],

        // The ground types.
        MobSpecies.Scorpion => [Material(ForgeMaterial.LeatherDark, 65, 1, 2), Material(ForgeMaterial.Leather, 25, 1, 1)],
        MobSpecies.Vulture => [Material(ForgeMaterial.LeatherDark, 45, 1, 2), Coin(35, 4, 20)],
        MobSpecies.Slime => [Material(ForgeMaterial.LinenCream, 20, 1, 1)],

        // The warband's own: metal and the bigger purses.
        MobSpecies.Skeleton => [Coin(60, 5, 30), Material(ForgeMaterial.FeltBlack, 25, 1, 1), Material(ForgeMaterial.Iron, 20, 1, 1)],
        MobSpecies.Brute => [Material(ForgeMaterial.Leather, 70, 2, 4), Material(ForgeMaterial.Iron, 45, 1, 3), Coin(50, 20, 80)],
        MobSpecies.Yeti => [Material(ForgeMaterial.Leather, 75, 2, 5), Material(ForgeMaterial.LeatherDark, 45, 1, 3), Material(ForgeMaterial.Steel, 30, 1, 2), Coin(55, 30, 110)],

        _ => [],
    };

    /// <summary>
    /// Filled only by For, under its lock.
    /// </summary>
    private static readonly Dictionary<MobSpecies, List<LootEntry>> Cached = [];
}
