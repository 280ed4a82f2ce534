using System.Numerics;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// What lies on the ground: things put down, spilled, dropped by the dead and lifted off a
/// chest's lid, and the walk that picks them up again.
/// </summary>
public sealed partial class EntityManager
{
    /// <summary>An asset's cell is a quarter of a block on each side.</summary>
    private const float AssetCellBlocks = 0.25f;

    /// <summary>The chests' art, read once from disk the first time a chest is opened.</summary>
    private static AssetDatabase? _chestArt;

    /// <summary>How long the BAG FULL notice waits before it is said again.</summary>
    private const float BagFullNoticeSeconds = 2f;

    /// <summary>A thing thrown down out of the bag: it lies ahead of the feet and waits before it can be picked up.</summary>
    public void DropFromInventory(Player player, ItemDefinition item)
    {
        player.RelinquishItem(item);
        _drops.Add(new DroppedItem
        {
            Item = item,
            Position = GroundSpotFor(player, item),
            Age = -DiscardDelay,
            PutDownBy = player,
            // A server's ground is owned: the drop is the dropper's. Single-player's has no owners.
            Owner = AssignNetIds ? player : null,
        });
    }

    /// <summary>A thing that fit nowhere, set down at the feet for anyone to take.</summary>
    public void DropLoose(Player player, ItemDefinition item)
    {
        _drops.Add(new DroppedItem
        {
            Item = item,
            Position = GroundSpotFor(player, item),
            Age = -DiscardDelay,
            PutDownBy = player,   // (a full bag's spill, coin out of the purse)
        });
    }

    /// <summary>A loose thing lying at a spot, there to be picked up at once.</summary>
    public void DropAt(ItemDefinition item, Vector3 at)
    {
        _drops.Add(new DroppedItem { Item = item, Position = at });
    }

    /// <summary>A drop brought back from a save, where it lay.</summary>
    public void RestoreDrop(ItemDefinition item, Vector3 at)
    {
        _drops.Add(new DroppedItem { Item = item, Position = at });
    }

    /// <summary>A spear brought back from a save, stuck where it was, pointing as it was.</summary>
    public void RestoreSpear(ItemDefinition item, Vector3 at, Vector3 direction)
    {
        _spears.Add(new ThrownSpear { Item = item, Position = at, Direction = direction, Stuck = true });
    }

    /// <summary>
    /// An opened chest's things laid out on its lid. <paramref name="toHand"/> goes straight to
    /// the hand when picked up; <paramref name="firstUp"/> lifts clear ahead of the rest, so it
    /// is the first thing a hand reaches.
    /// </summary>
    public void DropFromChest(Vector3 at, string assetId, IReadOnlyList<ItemDefinition> things,
        ItemDefinition? toHand, ItemDefinition? firstUp)
    {
        if (_chestArt is null)
        {
            var art = new AssetDatabase(Paths.AssetDesigns);
            art.Load();
            _chestArt = art;
        }
        List<Vector3> spots = ChestSpread(at, _chestArt.Find(assetId), things.Count);
        // The first one up is laid down last, so the pickup - which walks the ground from its end - reaches it first.
        var order = things.Where(t => !ReferenceEquals(t, firstUp)).ToList();
        if (firstUp is not null && things.Contains(firstUp)) order.Add(firstUp);
        for (int i = 0; i < order.Count; i++)
        {
            ItemDefinition thing = order[i];
            bool first = ReferenceEquals(thing, firstUp);
            _drops.Add(new DroppedItem
            {
                Item = thing,
                Position = spots[i],
                Age = first ? FirstUpLead - ChestReveal : -ChestReveal,
                ToHand = ReferenceEquals(thing, toHand),
            });
        }
    }

    /// <summary>
    /// Where a chest's things rest: spread round the middle of its lid, never past its edge,
    /// a little over its top. One thing sits in the very middle.
    /// </summary>
    public static List<Vector3> ChestSpread(Vector3 pedestal, AssetBlueprint? art, int count)
    {
        float lid = 1f;
        float radius = 0.5f;
        if (art is { Cells.Count: > 0 } chest)
        {
            int minX = chest.Cells.Min(c => c.X), maxX = chest.Cells.Max(c => c.X);
            int minY = chest.Cells.Min(c => c.Y), maxY = chest.Cells.Max(c => c.Y);
            int minZ = chest.Cells.Min(c => c.Z), maxZ = chest.Cells.Max(c => c.Z);
            lid = (maxY - minY + 1) * AssetCellBlocks;
            // The narrower side bounds the lid, however the chest is turned.
            radius = Math.Min(maxX - minX + 1, maxZ - minZ + 1) * AssetCellBlocks * 0.5f;
        }
        float y = pedestal.Y + lid + ChestLift;
        var spots = new List<Vector3>(count);
        if (count == 1)
        {
            spots.Add(new Vector3(pedestal.X, y, pedestal.Z));
            return spots;
        }
        float ring = radius * 0.6f;
        for (int i = 0; i < count; i++)
        {
            float angle = i * MathF.Tau / count;
            spots.Add(new Vector3(pedestal.X + MathF.Cos(angle) * ring, y, pedestal.Z + MathF.Sin(angle) * ring));
        }
        return spots;
    }

    /// <summary>Whether <paramref name="item"/> is worth more in a fight than what the slot holds; an empty slot takes anything.</summary>
    public static bool IsUpgrade(ItemDefinition item, ItemDefinition? equipped)
        => equipped is null || !ReferenceEquals(item, equipped) && item.PowerScore() > equipped.PowerScore();

    /// <summary>The ground a step ahead of a captain, where a thing he sets down comes to rest.</summary>
    private Vector3 GroundSpotFor(Player owner, ItemDefinition item)
    {
        var ahead = new Vector3(MathF.Cos(owner.Facing), 0f, MathF.Sin(owner.Facing));
        Vector3 spot = owner.Position + ahead * WorldScale.ToVoxels(0.9f);
        int x = (int)MathF.Floor(spot.X), z = (int)MathF.Floor(spot.Z);
        // Onto the first floor under the spot; with none in reach it stays at the feet's height.
        if (SurfaceUnder(x, (int)MathF.Floor(owner.Position.Y + 1f), z, 6) is int top)
        {
            spot.Y = top + 1f;
        }
        return spot + new Vector3(0f, 0.4f, 0f);
    }

    /// <summary>
    /// One drop into a captain's keeping: coin into the purse, a thing meant for the hand (or a
    /// blade over an empty one) into the hand, the rest into the bag. A full bag leaves it
    /// lying and says so.
    /// </summary>
    private bool Collect(DroppedItem drop, Player collector)
    {
        ItemDefinition item = drop.Item;
        if (Coins.Is(item.Id))
        {
            collector.GiveCoins(item.Count);
            SoundFor(collector, "pickup", 0.5f);
            return true;
        }
        bool blade = item.Category == ItemCategory.Weapon && Inventory.SlotOf(item) == EquipSlot.MainHand
            && !Items.Shields.IsShield(item) && collector.Equipment.MainHand is null;
        if ((drop.ToHand || blade) && collector.TakeUpInHand(item))
        {
            SoundFor(collector, "pickup", 0.5f);
            return true;
        }
        if (collector.Inventory.IndexOf(item) >= 0 || collector.Inventory.TryAdd(item))
        {
            SoundFor(collector, "pickup", 0.5f);
            return true;
        }
        if (_bagFullNotice <= 0f)
        {
            _bagFullNotice = BagFullNoticeSeconds;
            Say(collector, collector.Position + new Vector3(0f, Player.Height, 0f), "BAG FULL", new Vector4(1f, 0.75f, 0.35f, 1f));
        }
        return false;
    }

    /// <summary>
    /// A kill is paid, once: the killer banks its experience and shares it, a rage that heals on
    /// a kill heals, and what the dead carried falls.
    /// </summary>
    private void OnKilled(Mob mob, Player earner)
    {
        if (mob.Reaped) return;
        mob.Reaped = true;
        // The kill is told at the blow that made it, while the weapon that struck is still known.
        MobKilled?.Invoke(mob);
        if (earner.HealsOnKill) earner.Heal(earner.MaxHealth * 0.1f);
        if (mob.Ally) return;
        int gained = earner.BankKill(mob.ExperienceReward, mob.Tier);
        if (gained > 0 || earner.KillXpLeft is not 0)
        {
            Say(earner, mob.Position + new Vector3(0f, mob.Height, 0f), $"+{gained} XP", new Vector4(0.55f, 0.85f, 1f, 1f));
        }
        ShareKill(mob, earner);
        PlayerChanged?.Invoke(earner);
        List<ItemDefinition> fallen = mob.LootTable is { Count: > 0 } table ? LootTable.Roll(table, _items, mob.Tier, _random) : [];
        // The meat is the mob's own, not a line of its loot: it falls whatever the table holds.
        if (mob.Kind.Meat is not null && _items.Find(Larder.RawIdFor(mob.Kind.MeatSourceId)) is { } meat) fallen.Add(meat.Clone());
        foreach (ItemDefinition item in fallen)
        {
            float angle = (float)(_random.NextDouble() * MathF.Tau);
            Vector3 at = mob.Position + new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * WorldScale.ToVoxels(0.4f);
            // In a party the loot is the killer's own; alone it lies for whoever walks over it.
            if (_party != null) DropForAt(earner, item, at);
            else _drops.Add(new DroppedItem { Item = item, Position = at + new Vector3(0f, 0.4f, 0f) });
        }
    }
}
