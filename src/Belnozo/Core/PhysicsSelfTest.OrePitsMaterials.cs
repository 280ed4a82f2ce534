using System.Numerics;
using Belnozo.Entities;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Core;

/// <summary>
/// Headless self-tests: each check runs without a window and reports
/// whether the rule it covers still holds.
/// </summary>
public static partial class PhysicsSelfTest
{

    /// <summary>
    /// The resource roster's pits plus the per-material mine pits are
    /// seeded into the asset library, come back as pits rather than chests,
    /// and carry no separate worked-out half in the roster. And seeding is
    /// idempotent - a second
    /// run changes nothing.
    /// </summary>
    private static bool OrePits_AreSeededAsDiggedShapes()
    {
        // A unique temp folder keeps runs from sharing a library. The finally block removes it
        // whether the check passes, fails or throws.
        string dir = Path.Combine(Path.GetTempPath(), "belnozo_pits_" + Guid.NewGuid());
        try
        {
            var db = new AssetDatabase(dir);
            db.Load();

            // A fresh library holds no pits, so the first Ensure has to write exactly one per
            // roster pit plus one per material mine pit. Writing one more means a pit was counted
            // twice, and one fewer means a pit was skipped.
            int expected = ResourceSpots.AllPits().Count() + ResourceSpots.AllMinePits().Count();
            if (OrePits.Ensure(db) != expected)
            {
                return false;
            }
            // Ensured - nothing more is written.
            if (OrePits.Ensure(db) != 0)
            {
                return false;
            }

            // A second database is loaded from the same folder so the checks read what was
            // persisted, not what the first instance still holds in memory.
            var back = new AssetDatabase(dir);
            back.Load();
            foreach (string id in ResourceSpots.AllPits().Select(p => p.Item3)
                                               .Concat(ResourceSpots.AllMinePits().Select(m => m.Item2)))
            {
                var pit = back.Find(id);
                if (pit is not { IsOre: true })
                {
                    Console.WriteLine($"    {id} did not come back as a pit"); return false;
                }
                if (pit.IsChest)
                {
                    Console.WriteLine($"    {id} came back as a CHEST"); return false;
                }
                // The spent half of a pit is built from the pit's id. It has to be absent as a
                // stand-alone asset, or it would appear as a separate entry.
                if (back.Find(AssetBlueprint.SpentIdOf(id)) != null)
                {
                    Console.WriteLine($"    {id}'s worked-out half is loose in the roster"); return false;
                }
            }

            return true;
        }
        finally
        {
            if (Directory.Exists(dir))
            {
                Directory.Delete(dir, recursive: true);
            }
        }
    }

    /// <summary>
    /// Respawn times come from code, steel has no resource kind, and no two
    /// pits or resources share a look or a material. Every pit reports back
    /// the kind it was listed for, and a chest reports none.
    /// </summary>
    private static bool OrePits_AreDerivedNotStored()
    {
        if (ResourceSpots.DefaultRespawnSeconds(ResourceKind.Wood) != 60f)
        {
            return false;
        }
        if (ResourceSpots.DefaultRespawnSeconds(ResourceKind.Stone) != 60f)
        {
            return false;
        }
        // Deeper, better ore waits longer.
        if (ResourceSpots.DefaultRespawnSeconds(ResourceKind.Copper) != 120f)
        {
            return false;
        }
        if (ResourceSpots.DefaultRespawnSeconds(ResourceKind.Iron) != 180f)
        {
            return false;
        }

        // Steel cannot be won from the ground, so no resource kind yields it.
        if (Enum.GetValues<ResourceKind>().Any(k => ResourceSpots.Material(k) == ForgeMaterial.Steel))
        {
            return false;
        }

        // Every pit wears a DIFFERENT look, and every resource a different material.
        var ids = ResourceSpots.AllPits().Select(p => p.Item3).ToList();
        var materials = Enum.GetValues<ResourceKind>().Select(ResourceSpots.Material).ToList();
        // Duplicate pit ids or materials would make KindOf and the material mapping ambiguous,
        // because two entries would resolve to the same id or material.
        if (ids.Distinct().Count() != ids.Count || materials.Distinct().Count() != materials.Count)
        {
            return false;
        }

        // Each pit's dug id must report back the kind it was listed for.
        foreach (var (kind, _, dug) in ResourceSpots.AllPits())
        {
            // KindOf has to invert the roster, so each dug id maps back to exactly the kind it was
            // listed under.
            ResourceKind? back = ResourceSpots.KindOf(dug);
            if (back != kind)
            {
                return false;
            }
        }

        // A chest is lootable, never struck, so it has no rock-kind half.
        return ResourceSpots.KindOf("loot_chest_common") == null;
    }

    /// <summary>
    /// The ore rocks, the worked-out rock and the fallen logs are real block
    /// types: inside the block table, solid and opaque.
    /// </summary>
    private static bool WorkedOutOre_IsABlock()
    {
        BlockType[] types =
        {
            BlockType.OreCopper, BlockType.OreIron, BlockType.OreSpent,
            BlockType.LogFallen, BlockType.LogFallenMossy,
        };
        foreach (BlockType type in types)
        {
            // A block type whose byte value is at or past Blocks.Count has no row in the block
            // table, so checking its solidity would be meaningless.
            if ((byte)type >= Blocks.Count)
            {
                Console.WriteLine($"    {type} is past Blocks.Count ({Blocks.Count})");
                return false;
            }
            if (!Blocks.IsSolid(type) || !Blocks.IsOpaque(type))
            {
                Console.WriteLine($"    {type} is not solid and opaque");
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Materials given to the player stack in one slot per material, spending
    /// more than is held spends nothing, and a spent-out material frees its slot.
    /// </summary>
    private static bool Materials_StackInOneSlot()
    {
        var player = new Player { Position = new Vector3(0f, 64f, 0f) };
        if (player.GiveMaterial(ForgeMaterial.Wood, 7).Kept != 7)
        {
            return false;
        }
        if (player.GiveMaterial(ForgeMaterial.Wood, 3).Kept != 3)
        {
            return false;
        }
        player.GiveMaterial(ForgeMaterial.IronOre, 2);
        if (player.MaterialCount(ForgeMaterial.Wood) != 10)
        {
            return false;
        }

        string woodId = ItemDefinition.MaterialId(ForgeMaterial.Wood);
        int woodSlots = player.Inventory.Items.Count(i => i.Id == woodId);
        // Two materials were given, so exactly two slots are used, and all ten wood sits in a
        // single slot.
        if (woodSlots != 1 || player.Inventory.Count != 2)
        {
            Console.WriteLine($"    {woodSlots} wood slot(s), {player.Inventory.Count} used: "
                + string.Join(", ", player.Inventory.Items.Select(i => $"{i.Id} x{i.Count}")));
            return false;
        }

        // Asking for more than is held spends nothing.
        if (player.TrySpendMaterial(ForgeMaterial.IronOre, 5))
        {
            return false;
        }
        if (player.MaterialCount(ForgeMaterial.IronOre) != 2)
        {
            return false;
        }
        if (!player.TrySpendMaterial(ForgeMaterial.IronOre, 2))
        {
            return false;
        }
        if (player.MaterialCount(ForgeMaterial.IronOre) != 0)
        {
            return false;
        }
        // Once the iron ore reaches zero its slot has to be freed, leaving only the wood stack.
        if (player.Inventory.Count != 1)
        {
            return false;
        }

        ItemDefinition wood = player.Inventory.Items.Single();
        if (wood.Category != ItemCategory.Material || !wood.Stackable || wood.MaxStack != 99 || wood.Material != "Wood")
        {
            Console.WriteLine($"    {wood.Id}: {wood.Category}, max {wood.MaxStack}, material '{wood.Material}'");
            return false;
        }
        return true;
    }

    /// <summary>
    /// A full bag keeps none of a material it is given - all of it lands on
    /// the ground, none of it is destroyed.
    /// </summary>
    private static bool FullBag_DropsMaterialToTheGround()
    {
        var player = new Player { Position = new Vector3(0f, 64f, 0f) };
        var floor = new List<ItemDefinition>();
        // The Ground callback is captured so every spilled stack can be summed. Anything the
        // player neither kept nor handed here counts as destroyed.
        player.Ground = spilled => floor.Add(spilled);

        // Thirty unique-id weapons are added so that nothing can stack. The IsFull check below
        // confirms that thirty is really the bag's capacity before the spill is tested.
        for (int n = 0; n < 30; n++)
        {
            ItemDefinition filler = ItemDefinition.NewWeapon(Archetype.Sword);
            filler.Id = $"filler_{n}";
            player.Inventory.TryAdd(filler);
        }
        if (!player.Inventory.IsFull)
        {
            return false;
        }

        Player.Granted granted = player.GiveMaterial(ForgeMaterial.Wood, 5);
        if (granted.Kept != 0 || granted.Dropped != 5)
        {
            Console.WriteLine($"    a full bag kept {granted.Kept} and dropped {granted.Dropped} of five wood");
            return false;
        }
        if (player.MaterialCount(ForgeMaterial.Wood) != 0)
        {
            Console.WriteLine("    the full bag took wood it had no room for");
            return false;
        }

        // Drops may arrive as several stacks, so their counts are summed rather than one stack
        // being checked.
        int onGround = floor.Where(i => i.Material == "Wood").Sum(i => i.Count);
        if (onGround != 5)
        {
            Console.WriteLine($"    {onGround} wood reached the ground, not five - the rest was destroyed");
            return false;
        }
        return true;
    }

    /// <summary>
    /// A dungeon binds one resource per resource marker and one chest per
    /// chest marker. Binding again keeps the edited settings, and removing a
    /// marker drops its binding while the markers after it keep theirs.
    /// </summary>
    private static bool DungeonBindings_SurviveMarkerRemoval()
    {
        var room = new DungeonRoomBlueprint { Id = "cave", Name = "Cave" };
        room.Markers.Add(new RoomMarker { Kind = "resource", X = 1, Y = 0, Z = 1 });
        room.Markers.Add(new RoomMarker { Kind = "chest", X = 2, Y = 0, Z = 2 });
        room.Markers.Add(new RoomMarker { Kind = "resource", X = 3, Y = 0, Z = 3 });

        var dungeon = new DungeonBlueprint { Id = "mine", Name = "Mine" };
        dungeon.Rooms.Add(new DungeonRoomRef { Ref = "cave" });

        // Resource bindings are counted per "resource" marker and chest bindings per "chest"
        // marker, so three markers give two resources and one chest.
        DungeonBindings.Ensure(dungeon, 0, room);
        if (dungeon.Resources.Count != 2 || dungeon.Chests.Count != 1)
        {
            return false;
        }

        // Edits go onto the bound records themselves, so the second Ensure has to leave an
        // existing binding alone or these values would be lost.
        dungeon.Resources.Single(r => r.Marker == 0).RespawnSeconds = 30f;
        DungeonResource deep = dungeon.Resources.Single(r => r.Marker == 2);
        deep.RespawnSeconds = 3600f;
        deep.Kind = ResourceKind.Iron;

        // Binding again adds nothing.
        DungeonBindings.Ensure(dungeon, 0, room);
        if (dungeon.Resources.Count != 2)
        {
            return false;
        }

        // Removing the chest marker shifts the last resource down by one.
        DungeonBindings.RemoveMarker(room, 1, dungeon, 0);
        if (dungeon.Chests.Count != 0 || dungeon.Resources.Count != 2)
        {
            return false;
        }

        // Marker 1 was the chest, so the resource that was marker 2 must now answer to marker 1
        // and still carry the Iron kind and 3600-second respawn set before removal. If the edited
        // settings came back as defaults, binding after removal re-seeded it instead of shifting
        // it.
        DungeonResource moved = dungeon.Resources.SingleOrDefault(r => r.Marker == 1);
        if (moved == null || moved.Kind != ResourceKind.Iron || moved.RespawnSeconds != 3600f)
        {
            return false;
        }

        // The marker in front of the removed one keeps both its index and its edited 30-second
        // respawn.
        DungeonResource first = dungeon.Resources.SingleOrDefault(r => r.Marker == 0);
        return first != null && first.RespawnSeconds == 30f;
    }

    /// <summary>
    /// The shipped asset library becomes carryable items, and every merchant
    /// that sells furnishings has a counter of priced assets and nothing else -
    /// no other category, and no resource node.
    /// </summary>
    private static bool FurnishingMerchants_SellPricedAssets()
    {
        var assets = new AssetDatabase(Paths.AssetDesigns);
        assets.Load();
        if (assets.All.Count == 0)
        {
            Console.WriteLine("    no assets at all");
            return false;
        }

        var items = new ItemDatabase(Paths.Items, true);
        items.Load();
        // Assets only become shop goods after being converted into Asset-category items. Zero such
        // items means every furnishing counter would be empty.
        items.EnsureAssetItems(assets);
        if (items.All.Count(i => i.Category == ItemCategory.Asset) == 0)
        {
            Console.WriteLine($"    {assets.All.Count} assets in the library and NOT ONE became a "
                + "carryable item - every furnishing shop is empty");
            return false;
        }

        var npcTypes = new NpcTypeDatabase(Paths.NpcTypes);
        npcTypes.Load();
        List<NpcTypeBlueprint> sellers = npcTypes.All.Where(t => t.Merchant.Kind == MerchantKind.Assets).ToList();
        if (sellers.Count == 0)
        {
            Console.WriteLine("    no npc type sells furnishings at all");
            return false;
        }

        var counters = new MerchantCounters(items);
        foreach (NpcTypeBlueprint type in sellers)
        {
            var villager = new Villager(type, type.Id, "Test", "Testholm", (0, 0), Vector3.Zero, 0f, "", Gender.Male, null);
            IReadOnlyList<ItemDefinition> goods = counters.Goods(villager);
            if (goods.Count == 0)
            {
                Console.WriteLine($"    '{type.Id}' sells furnishings but its counter is empty");
                return false;
            }
            foreach (ItemDefinition item in goods)
            {
                if (item.Category != ItemCategory.Asset)
                {
                    Console.WriteLine($"    '{type.Id}' is selling a {item.Category}: {item.Id}");
                    return false;
                }
                // Asset merchants draw from the whole item list, so pits converted to asset items
                // have to be filtered out of the goods.
                if (ResourceSpots.KindOf(item.Asset) != null)
                {
                    Console.WriteLine($"    '{type.Id}' is selling a resource node: {item.Id}");
                    return false;
                }
                if (TradeScreen.PriceOf(item) <= 0)
                {
                    Console.WriteLine($"    {item.Id} is free");
                    return false;
                }
            }
        }
        return true;
    }

    /// <summary>
    /// A merchant buys back at half the asking price, rounded down, and even
    /// the cheapest item fetches something.
    /// </summary>
    private static bool Buyback_IsHalfThePrice()
    {
        ItemDefinition sword = ItemDefinition.NewWeapon(Archetype.Sword);
        int ask = TradeScreen.PriceOf(sword);
        int pay = TradeScreen.BuybackOf(sword);
        // The buyback must match integer half the asking price exactly. The pay-versus-ask check
        // below catches a price of zero or less, where half equals or exceeds it.
        if (pay != ask / 2)
        {
            Console.WriteLine($"    asks {ask}c, pays {pay}c");
            return false;
        }
        if (pay >= ask)
        {
            return false;
        }

        ItemDefinition chair = ItemDefinition.NewAsset("chair", "Chair", 35);
        if (TradeScreen.PriceOf(chair) != 35)
        {
            return false;
        }
        // The chair's price of 35 halves to 17.5, and integer division rounds that down to 17.
        if (TradeScreen.BuybackOf(chair) != 17)
        {
            return false;
        }

        // Plain halving would give 0 for a price of 1, so the cheapest item has to be lifted to at
        // least 1.
        return TradeScreen.BuybackOf(new ItemDefinition { Id = "scrap", Name = "Scrap", Price = 1 }) >= 1;
    }

    /// <summary>
    /// The boss bar shows only for a boss that has turned on the player and is
    /// within range, goes to the nearest such boss, and is big, centred and
    /// high on every screen width.
    /// </summary>
    private static bool BossBar_ShowsForTheNearestHuntingBoss()
    {
        var player = new Player { Position = new Vector3(100f, 64f, 100f) };
        ICombatTarget target = player;
        var launch = new BossLaunchCtx { player = player };

        // The hunter is chasing but is not a boss, and the idle boss is a boss but is not hunting.
        // The bar needs both conditions, so neither may show it.
        Mob hunter = StalkerAt(4f, false, MobState.Chase, ref launch);
        Mob idleBoss = StalkerAt(4f, true, MobState.Idle, ref launch);
        Mob shown = Hud.BossOnShow([hunter, idleBoss], target);
        if (shown != null)
        {
            Console.WriteLine("    the bar showed for a " + (shown.IsBoss ? "boss standing about" : "creature that is no boss"));
            return false;
        }

        Mob farBoss = StalkerAt(30f, true, MobState.Chase, ref launch);
        // Windup counts as hunting here, and the 9-voxel boss must win over the 30-voxel one
        // purely by distance.
        Mob nearBoss = StalkerAt(9f, true, MobState.Windup, ref launch);
        Mob picked = Hud.BossOnShow([hunter, idleBoss, farBoss, nearBoss], target);
        if (picked == null)
        {
            Console.WriteLine("    a boss hunting the player from nine voxels away showed no bar at all");
            return false;
        }
        if (!ReferenceEquals(picked, nearBoss))
        {
            Console.WriteLine("    two bosses in the fight and the bar went to the further one");
            return false;
        }

        // Four voxels beyond BossBarRange has to be out of range, even for a chasing boss.
        if (Hud.BossOnShow([StalkerAt(Hud.BossBarRange + 4f, true, MobState.Chase, ref launch)], target) != null)
        {
            Console.WriteLine($"    a boss {Hud.BossBarRange + 4f:0.#} voxels away took the top of the screen");
            return false;
        }

        foreach (int width in new[] { 1280, TalkWidth, 2560 })
        {
            var (x, y, w, h) = Hud.BossBarRect(width);
            // On each width the bar must be at least a third of the screen wide, centred within
            // half a pixel, a minimum of 16 high, and end no lower than 120 pixels from the top.
            if (w < width * 0.33f || MathF.Abs(x + w * 0.5f - width * 0.5f) > 0.5f || y + h > 120f || h < 16f)
            {
                Console.WriteLine($"    at {width} wide the bar is {w:0}x{h:0} at ({x:0},{y:0}) - not big, centred and high");
                return false;
            }
        }

        var (barX, barY, barW, barH) = Hud.BossBarRect(TalkWidth);
        Console.WriteLine($"    {barW:0}x{barH:0} at ({barX:0},{barY:0}) on a 1920 screen, and it goes to the nearest "
            + "boss that has turned on you");
        return true;
    }
}
