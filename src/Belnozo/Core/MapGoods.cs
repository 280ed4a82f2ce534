using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Every list produced here is de-duplicated and sorted in MapGood enum order, so the same place
/// always prints the same goods in the same order.
/// </summary>
public static class MapGoods
{
    /// <summary>The map vocabulary for a world resource kind — a THIN translation, a switch over the kinds the TERRAIN gives up,
    /// rather than a parse.</summary>
    public static MapGood Of(ResourceKind kind) => kind switch
    {
        ResourceKind.Wood => MapGood.Wood,
        ResourceKind.Stone => MapGood.Stone,
        ResourceKind.Copper => MapGood.Copper,
        ResourceKind.Aluminum => MapGood.Aluminum,
        ResourceKind.Flax => MapGood.Flax,
        _ => MapGood.Iron,
    };

    /// <summary>…and the same good as a PERSON names it, for a settlement's crafts and a place's loot.</summary>
    public static MapGood Of(Items.ForgeMaterial material) => material switch
    {
        Items.ForgeMaterial.Wood => MapGood.Wood,
        Items.ForgeMaterial.Stone => MapGood.Stone,
        Items.ForgeMaterial.Copper or Items.ForgeMaterial.CopperOre => MapGood.Copper,
        Items.ForgeMaterial.Iron or Items.ForgeMaterial.IronOre => MapGood.Iron,
        Items.ForgeMaterial.Aluminum or Items.ForgeMaterial.AluminumOre => MapGood.Aluminum,
        Items.ForgeMaterial.Steel => MapGood.Steel,
        Items.ForgeMaterial.Skysteel => MapGood.Skysteel,
        Items.ForgeMaterial.Brass => MapGood.Brass,
        Items.ForgeMaterial.Soot => MapGood.Soot,
        Items.ForgeMaterial.Flax => MapGood.Flax,
        Items.ForgeMaterial.LinenCream => MapGood.Linen,
        Items.ForgeMaterial.WoolRust or Items.ForgeMaterial.WoolBlue or Items.ForgeMaterial.WoolGreen => MapGood.Wool,
        Items.ForgeMaterial.FeltBlack => MapGood.Felt,
        Items.ForgeMaterial.VelvetCrimson => MapGood.Velvet,
        _ => MapGood.Leather,
    };

    /// <summary>The MATERIAL a good's icon is drawn in. The raw ores stand in for the metals they are dug as; a good with no
    /// material of its own has none.</summary>
    public static ForgeMaterial? IconMaterial(MapGood good) => good switch
    {
        MapGood.Wood => ForgeMaterial.Wood,
        MapGood.Stone => ForgeMaterial.Stone,
        MapGood.Copper => ForgeMaterial.CopperOre,
        MapGood.Iron => ForgeMaterial.IronOre,
        MapGood.Aluminum => ForgeMaterial.AluminumOre,
        MapGood.Steel => ForgeMaterial.Steel,
        MapGood.Skysteel => ForgeMaterial.Skysteel,
        MapGood.Brass => ForgeMaterial.Brass,
        MapGood.Soot => ForgeMaterial.Soot,
        MapGood.Flax => ForgeMaterial.Flax,
        MapGood.Linen => ForgeMaterial.LinenCream,
        MapGood.Wool => ForgeMaterial.WoolRust,      // one knot stands for the family — the map names the CLASS, not the dye
        MapGood.Felt => ForgeMaterial.FeltBlack,
        MapGood.Velvet => ForgeMaterial.VelvetCrimson,
        MapGood.Leather => ForgeMaterial.Leather,
        _ => null,   // meat: something is KILLED, not dug
    };

    /// <summary>The tag the map prints, in the game's one shouted voice — identical everywhere a good is named, because two languages is the failure.</summary>
    public static string Display(MapGood good) => good.ToString().ToUpperInvariant();

    /// <summary>What a place tells you it holds: a good per KIND, <i>de-duplicated</i>, in a FIXED order (the enum order), so the map
    /// text doesn't reorder itself between two openings of the same page. A world with NO resource kind yields NOTHING.</summary>
    public static IReadOnlyList<MapGood> Of(IEnumerable<ResourceKind> kinds) =>
        [.. kinds.Select(Of).Distinct().Order()];   // the enum order — never construction order

    /// <summary>The goods the given creature kinds drop: meat when they carry any, plus every material item their loot can roll at this tier.</summary>
    public static IReadOnlyList<MapGood> Drops(IEnumerable<MobKind> kinds, int tier, ItemDatabase items)
    {
        // A SortedSet makes a good reported by several kinds or loot lines appear once, whatever
        // order the kinds arrive in.
        var goods = new SortedSet<MapGood>();   // de-duplicated and in the enum order

        foreach (MobKind kind in kinds)
        {
            // Meat comes from the kind's own Meat field rather than its loot lines, and it is
            // added even when the loot holds no material.
            if (kind.Meat is not null) { goods.Add(MapGood.Meat); }   // from the MOB's own roll, not from loot

            foreach (LootEntry line in kind.Loot)
            {
                // A loot line with a chance of zero or less is skipped, and so is a wildcard
                // entry, because neither names one item to look up.
                if (line.Chance <= 0f || LootTable.Wildcard(line.ItemId) is not null) { continue; }   // never dropped, or a wildcard rather than an item id
                ItemDefinition? def = items.Find(line.ItemId);
                // Only items in the Material category whose Material string parses, ignoring case,
                // into a ForgeMaterial count. Unknown ids and unparseable materials are skipped
                // without an error.
                if (def is null || def.Category != ItemCategory.Material || !Enum.TryParse(def.Material, true, out ForgeMaterial material)) { continue; }
                // The tier filter runs after the material check, so an item outside the place's
                // tier is left out even when it is a valid material.
                if (!RingGear.Allowed(def, tier)) { continue; }   // banded by the place's tier
                goods.Add(Of(material));
            }
        }

        // Copying the set keeps its sorted order in the returned list.
        return [.. goods];
    }

    /// <summary>The goods the wild creatures of a biome drop at this tier.</summary>
    public static IReadOnlyList<MapGood> BiomeDrops(Biome biome, int tier, MobDatabase mobs, ItemDatabase items) =>
        Drops(EntityManager.WildKinds(biome, mobs), tier, items);

    /// <summary>What a place yields: the goods gathered there, plus what its peaceful creatures drop.</summary>
    public static IReadOnlyList<MapGood> Place(
        IEnumerable<ResourceKind> gathered, IEnumerable<string> creatures,
        int tier, MobDatabase? mobs, ItemDatabase? items, Biome? biome = null)
    {
        // Gathered kinds are always shown, even when no item database is given. Only the creature
        // loot depends on items.
        var goods = new SortedSet<MapGood>(gathered.Select(Of));   // de-duplicated AND in the enum order — never in discovery order

        // Without an item database, creature drops cannot be resolved, so even meat from creatures
        // is left out and only gathered goods are returned.
        if (items is null) { return [.. goods]; }

        // AGGRESSIVE creatures are FILTERED OUT before the loot roll, and, when a biome is given, so is any kind that doesn't spawn in it.
        IEnumerable<MobKind> shown =
            from kind in creatures.Select(id => EntityManager.ResolveNamed(mobs, id)).OfType<MobKind>()
            where !kind.Aggressive && (biome is null || MobKind.SpawnsIn(kind.Species, biome.Value))
            select kind;

        // Drops returns its own sorted set. The union merges it here, so a good that is both
        // gathered and dropped appears once, still in enum order.
        goods.UnionWith(Drops(shown, tier, items));
        return [.. goods];
    }
}
