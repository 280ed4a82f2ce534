using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

public static partial class PhysicsSelfTest
{
    /// <summary>
    /// The goods a gatherable place lists are the ResourceKinds it holds, once each: a farm of flax and
    /// wood reads wood and flax, a ring-ore pit reads the ore its ring gives, and a place with no nodes
    /// reads nothing.
    /// </summary>
    private static bool TestMapGoods()
    {
        // The rings are reset first so OreAt reads the same layout here as inside ResourcesOf,
        // whatever an earlier test left behind.
        WorldRings.Reset();
        var farm = new PoiBlueprint { Resources = [
        new() { Kind = ResourceKind.Flax }, new() { Kind = ResourceKind.Wood },
        new() { Kind = ResourceKind.Flax, X = 3 }, new() { Kind = ResourceKind.Wood, Z = 2 }] };
        var farmGoods = MapSurvey.ResourcesOf(farm);
        // The order is asserted as well as the set: wood before flax even though flax is listed
        // first, and the repeated nodes at other offsets still count once.
        if (!farmGoods.SequenceEqual([ResourceKind.Wood, ResourceKind.Flax]))
            return Fail($"    a farm of wood and flax reads [{string.Join(", ", farmGoods)}]");

        var mine = new PoiBlueprint { Resources = [new() { Kind = ResourceKind.Copper, RingOre = true }] };
        // The three centres sit at different distances from the origin, so with the rings reset
        // each is meant to read its own ring's ore; the pit must follow the ring, not a fixed
        // kind.
        foreach (var (cx, cz) in ((int, int)[])[(0, 0), (40000, 0), (0, -90000)])
        {
            var pits = MapSurvey.ResourcesOf(mine, cx, cz);
            var ore = WorldRings.OreAt(cx, cz);
            if (pits.Count != 1 || pits[0] != ore)
                return Fail($"    a ring pit at ({cx},{cz}) reads [{string.Join(", ", pits)}], the ring says {ore}");
        }
        if (MapSurvey.ResourcesOf(new PoiBlueprint()).Count != 0)
            return Fail("    a place with no nodes claims a resource");
        return true;
    }

    /// <summary>
    /// The marks the map knows under each filter: a farm's goods and a found mine's sort every way they
    /// were asked for, and a RUMOURED farm shows only when nothing is filtered.
    /// </summary>
    private static bool TestMapFilters()
    {
        IReadOnlyList<MapGood> farmAndMine = [MapGood.Wood, MapGood.Flax];
        IReadOnlyList<MapGood> mineGoods = [MapGood.Stone, MapGood.Iron];
        IReadOnlyList<MapGood> nothing = [];
        HashSet<MapGood> all = [], flax = [MapGood.Flax], ore = [MapGood.Copper, MapGood.Iron];
        // Each row is a filter, whether the place was found, its goods, and whether it should
        // show. An empty filter shows everything, even a rumour with goods or a place with none.
        foreach (var (label, type, found, g, want) in new (string, HashSet<MapGood>, bool, IReadOnlyList<MapGood>, bool)[]
        {
            ("an unfiltered rumour", all, false, farmAndMine, true),
            ("an unfiltered place with nothing to gather", all, true, nothing, true),
            ("a found farm under FLAX", flax, true, farmAndMine, true),
            ("a found mine under FLAX", flax, true, mineGoods, false),
            ("a RUMOURED farm under FLAX", flax, false, farmAndMine, false),
            ("a found mine under COPPER or IRON", ore, true, mineGoods, true),
            ("a found farm under COPPER or IRON", ore, true, farmAndMine, false)
        })
        {
            if (MapScreen.PassesFilter(type, found, g) != want)
                return Fail($"    {label} {(want ? "is hidden" : "still shows")}");
        }
        return true;
    }

    /// <summary>
    /// The three POIs the library ships read back as promised, against the POI library on disk: the
    /// farm's two goods, the camp's wood, the mine's stone and ring-ore pits.
    /// </summary>
    private static bool TestShippedPois()
    {
        WorldRings.Reset();
        var db = new PoiDatabase(Paths.Pois);
        db.Load();
        foreach (var (id, wanted) in new (string, ResourceKind[])[]
        {
            ("poi_thornfield_farm", [ResourceKind.Wood, ResourceKind.Flax]),
            ("poi_ironbark_camp", [ResourceKind.Wood]),
            ("poi_hollowdeep_mine", [ResourceKind.Stone])
        })
        {
            var blueprint = db.Find(id);
            if (blueprint == null) return Fail($"    {id} is not in the POI library");
            var kinds = MapSurvey.ResourcesOf(blueprint);
            // Shipped data may list more than this; only the named goods are required.
            if (wanted.Any(k => !kinds.Contains(k)))
                return Fail($"    {id} reads [{string.Join(", ", kinds)}], wanted at least [{string.Join(", ", wanted)}]");
        }
        var mine = db.Find("poi_hollowdeep_mine")!;
        // Without a ring-ore pit the loop below would check nothing and pass.
        if (!mine.Resources.Any(r => r.RingOre)) return Fail("    the mine has no ring-ore pits to read");
        foreach (var (cx, cz) in ((int, int)[])[(0, 0), (40000, 0), (0, -90000)])
        {
            var kinds = MapSurvey.ResourcesOf(mine, cx, cz);
            foreach (var pit in mine.Resources.Where(r => r.RingOre))
            {
                // Each pit reads the ring at its own offset, so a pit near a ring edge can yield a
                // different ore than the place's origin; the place's list has to hold every one of
                // them.
                var pits = WorldRings.OreAt(cx + pit.X, cz + pit.Z);
                if (!kinds.Contains(pits))
                    return Fail($"    the mine at ({cx},{cz}) reads [{string.Join(", ", kinds)}] but a pit there yields {pits}");
            }
        }
        return true;
    }

    /// <summary>
    /// With no places to find, each biome reads only what grows there: the plains and the forest wood
    /// and flax, the mountains wood, the rest nothing, and no biome claims ore. The library is an empty
    /// THROWAWAY root, so the player's own one is never read.
    /// </summary>
    private static bool TestBiomeResources()
    {
        BiomeRules.Reset();
        WorldRings.Reset();
        // A fresh, never-created temp path gives the database an empty library, so every listed
        // resource must come from the biome rules alone.
        var root = Path.Combine(Path.GetTempPath(), "belnozo-biome-res-" + Guid.NewGuid().ToString("N"));
        try
        {
            var db = new PoiDatabase(root);
            db.Load();
            foreach (var (biome, kinds) in new (Biome, ResourceKind[])[]
            {
                (Biome.Plains, [ResourceKind.Wood, ResourceKind.Flax]),
                (Biome.Forest, [ResourceKind.Wood, ResourceKind.Flax]),
                (Biome.Mountains, [ResourceKind.Wood]),
                (Biome.Desert, []),
                (Biome.Beach, []),
                (Biome.Ocean, [])
            })
            {
                var read = MapSurvey.BiomeResources(biome, 0, 0, db);
                if (!read.SequenceEqual(kinds))
                    return Fail($"    {biome} with no places reads [{string.Join(", ", read)}], wanted [{string.Join(", ", kinds)}]");
            }
            foreach (var biome in Enum.GetValues<Biome>())
            {
                var claimed = MapSurvey.BiomeResources(biome, 0, 0, db);
                // No biome has a place here, so stone, copper or iron in any list would be ore
                // with nowhere to gather it.
                if (claimed.Any(k => k is ResourceKind.Stone or ResourceKind.Copper or ResourceKind.Iron))
                    return Fail($"    {biome} claims ore with no place to give it: [{string.Join(", ", claimed)}]");
            }
            return true;
        }
        finally
        {
            // The folder may never have been made when nothing was saved; an IOException on delete
            // is swallowed so cleanup cannot turn a pass into a crash.
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// A written POI is what the biome lists show: a mine's stone and ring ore and a farm's flax and
    /// wood show in the desert at every ring, and the mountains show the mine's goods but not the farm's.
    /// The POIs are written under a THROWAWAY root, so the player's own library is never touched, and
    /// the scan is over a fresh load, so it finds them the way a session's does.
    /// </summary>
    private static bool TestJobLists()
    {
        BiomeRules.Reset();
        WorldRings.Reset();
        var root = Path.Combine(Path.GetTempPath(), "belnozo-biome-res-" + Guid.NewGuid().ToString("N"));
        try
        {
            var db = new PoiDatabase(root);
            db.Save(new PoiBlueprint
            {
                Id = "probe_mine", Name = "Probe Mine", Chance = 50, Size = PoiSize.Micro,
                Purpose = PoiPurpose.Resources,
                Resources = [new() { Kind = ResourceKind.Stone }, new() { RingOre = true }]
            });
            db.Save(new PoiBlueprint
            {
                Id = "probe_farm", Name = "Probe Farm", Chance = 50, Purpose = PoiPurpose.Resources,
                Resources = [new() { Kind = ResourceKind.Flax }, new() { Kind = ResourceKind.Wood }]
            });
            // Loading again after the saves makes the scan find the POIs from disk the way a new
            // session would, not from what Save kept in memory.
            db.Load();

            foreach (var (cx, cz) in ((int, int)[])[(0, 0), (40000, 0), (0, -90000)])
            {
                var ore = WorldRings.OreAt(cx, cz);
                var lists = MapSurvey.BiomeResources(Biome.Desert, cx, cz, db);
                foreach (var want in (ResourceKind[])[ResourceKind.Stone, ore, ResourceKind.Flax, ResourceKind.Wood])
                {
                    if (!lists.Contains(want))
                        return Fail($"    the desert at ({cx},{cz}) reads [{string.Join(", ", lists)}] - no {want}");
                }

                var mountains = MapSurvey.BiomeResources(Biome.Mountains, cx, cz, db);
                // The mountains' own growth is wood only, so flax here could only come from the
                // farm; the check is that the farm's goods stay out of the mountains while the
                // mine's show.
                if (!mountains.Contains(ResourceKind.Stone) || !mountains.Contains(ore) || mountains.Contains(ResourceKind.Flax))
                    return Fail($"    the mountains at ({cx},{cz}) read [{string.Join(", ", mountains)}] - wanted the mine's and not the farm's");
            }
            return true;
        }
        finally
        {
            try { Directory.Delete(root, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Every forge material has a good, a gathered resource is the same good as the material it
    /// yields, and every good but meat is drawn in a material that is that good.
    /// </summary>
    private static bool TestGoodIcons()
    {
        // Of is only called for each material, with the result discarded; the check is that no
        // material makes it fail.
        foreach (var material in Enum.GetValues<ForgeMaterial>())
            _ = MapGoods.Of(material);

        foreach (var kind in Enum.GetValues<ResourceKind>())
        {
            // A gathered resource and the material it yields must be one map good, or a node and
            // its drop would show as two marks.
            if (MapGoods.Of(kind) != MapGoods.Of(ResourceSpots.Material(kind)))
                return Fail($"    {kind} gathered is {MapGoods.Of(kind)}, but its material is {MapGoods.Of(ResourceSpots.Material(kind))}");
        }

        foreach (var good in Enum.GetValues<MapGood>())
        {
            if (MapGoods.IconMaterial(good) is not { } icon)
            {
                // Meat alone is allowed to have no icon material; any other good without one
                // fails.
                if (good == MapGood.Meat) continue;
                return Fail($"    {good} has no icon");
            }
            if (MapGoods.Of(icon) != good)
                return Fail($"    {good} is drawn in {icon}, which is {MapGoods.Of(icon)}");
        }
        return true;
    }

    /// <summary>
    /// Every shipped mob's material loot shows as the map good it makes, in every biome at the first
    /// tier and at any tier: a drop whose good is missing is one the map shows nobody. Coin, rolled
    /// loot and a drop at no chance claim nothing. The plains' herds drop wool and meat, the forest's
    /// leather.
    /// </summary>
    private static bool TestMobsMapGoods()
    {
        BiomeRules.Reset();
        WorldRings.Reset();
        var items = new ItemDatabase(Paths.Items, true);
        items.Load();
        items.EnsureCoin();
        items.EnsureMaterialItems();
        var mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();

        // Coin, a rolled drop and a hide that never drops are no map good at all.
        var purse = new MobBlueprint { Id = "probe_purse", Name = "Probe Purse",
            Loot = [new() { ItemId = "coin", Chance = 100 }, new() { ItemId = "rolled", Chance = 100 },
                new() { ItemId = ItemDefinition.MaterialId(ForgeMaterial.Leather), Chance = 0 }] };
        // The highest tier keeps the tier rule from hiding anything, so an empty list comes down
        // to coin, rolled loot and zero chance alone.
        var purseGoods = MapGoods.Drops([MobKind.FromBlueprint(purse, null)], int.MaxValue, items);
        if (purseGoods is { Count: > 0 })
            return Fail($"    coin, gear and a no-chance hide read as [{string.Join(", ", purseGoods)}]");

        foreach (var biome in Enum.GetValues<Biome>())
        {
            // Tier 1 is the strictest gear gate and int.MaxValue the loosest, so both ends of the
            // tier rule are checked.
            foreach (var tier in (int[])[1, int.MaxValue])
            {
                var species = EntityManager.WildKinds(biome, mobs);
                var goods = MapGoods.Drops(species, tier, items);
                // Meat must show exactly when a skeleton-slice mob spawns in the biome, neither
                // claimed without one nor missing with one.
                if (species.Any(k => k.DesignId == SkeletonSlice.MobId) != goods.Contains(MapGood.Meat))
                    return Fail($"    {biome} at tier {tier}: meat {(goods.Contains(MapGood.Meat) ? "claimed" : "missing")}");
                foreach (var kind in species)
                foreach (var entry in kind.Loot)
                {
                    if (entry.Chance <= 0f) continue;
                    var item = items.Find(entry.ItemId);
                    // A drop only counts when it is a material item whose material parses and
                    // which the tier allows; any other drop is skipped, and a failure is only a
                    // drop that counts and still has no good.
                    if (item == null || item.Category != ItemCategory.Material ||
                        !Enum.TryParse<ForgeMaterial>(item.Material, out var made) ||
                        !RingGear.Allowed(item, tier) || goods.Contains(MapGoods.Of(made)))
                        continue;
                    return Fail($"    {biome} at tier {tier}: {(kind.DesignId.Length > 0 ? kind.DesignId : kind.Species.ToString())}'s {made} is missing");
                }
            }
        }

        var plains = MapGoods.Drops(EntityManager.WildKinds(Biome.Plains, mobs), int.MaxValue, items);
        if (!plains.Contains(MapGood.Wool) || !plains.Contains(MapGood.Meat))
            return Fail($"    the plains drop [{string.Join(", ", plains)}] - no wool or no meat");
        var forest = MapGoods.Drops(EntityManager.WildKinds(Biome.Forest, mobs), int.MaxValue, items);
        if (!forest.Contains(MapGood.Leather))
            return Fail($"    the forest drops [{string.Join(", ", forest)}] - no leather");
        return true;
    }

    /// <summary>
    /// A place's goods are its nodes' and its spawners' loot together: the shipped farms list their
    /// flax beside their herds' wool, and a camp of foes lists only the wood it stands on.
    /// </summary>
    private static bool TestPlaceGoods()
    {
        BiomeRules.Reset();
        WorldRings.Reset();
        var items = new ItemDatabase(Paths.Items, true);
        items.Load();
        items.EnsureCoin();
        items.EnsureMaterialItems();
        var mobs = new MobDatabase(Paths.Mobs);
        mobs.Load();
        var pois = new PoiDatabase(Paths.Pois);
        pois.Load();

        foreach (var id in (string[])["poi_thornfield_farm", "poi_ashgrove_farm"])
        {
            var farm = pois.Find(id);
            if (farm == null) return Fail($"    {id} is missing");
            // The farm's goods are its nodes and its spawners' mobs together, so wool can only
            // come from the herds and flax only from the nodes.
            var goods = MapGoods.Place(MapSurvey.ResourcesOf(farm), farm.Spawners.Select(s => s.Mob), int.MaxValue, mobs, items, null);
            if (!goods.Contains(MapGood.Wool))
                return Fail($"    {id} lists [{string.Join(", ", goods)}] - no wool");
            if (!goods.Contains(MapGood.Flax))
                return Fail($"    {id} lists [{string.Join(", ", goods)}] - its flax is gone");
        }

        // Skeleton and bandit loot must add nothing, so the camp reads wood alone and in that
        // order.
        var camp = MapGoods.Place(new[] { ResourceKind.Wood }, ["skeleton", "bandit"], int.MaxValue, mobs, items, null);
        if (!camp.SequenceEqual([MapGood.Wood]))
            return Fail($"    a camp of foes lists [{string.Join(", ", camp)}]");
        return true;
    }
}
