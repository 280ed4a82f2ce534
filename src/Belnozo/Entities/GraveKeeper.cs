using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Text.Json.Serialization;
using Belnozo.Core;
using Belnozo.Items;
using Belnozo.World;

namespace Belnozo.Entities;

/// <summary>
/// Where a player died, with what was taken off them. Standing at it and
/// digging gives it back.
/// </summary>
public sealed class Grave
{
    /// <summary>Where he fell, foot-anchored like every entity.</summary>
    public float X { get; set; }
    public float Y { get; set; }
    public float Z { get; set; }

    /// <summary>Quarter-turns, 0-3.</summary>
    public int Turn { get; set; }

    /// <summary>What was taken off him.</summary>
    public List<GraveItem> Items { get; set; } = [];

    /// <summary>The coins he died with.</summary>
    public int Coins { get; set; }

    /// <summary>Played seconds when the grave was made.</summary>
    public double DugAt { get; set; }

    [JsonIgnore]
    public Vector3 Position => new(X, Y, Z);
    [JsonIgnore]
    public bool Empty => Items.Count == 0 && Coins <= 0;

    /// <summary>The turn as an angle, a quarter of a circle a turn.</summary>
    [JsonIgnore]
    public float Rot
    {
        get => Turn * MathF.Tau / GraveRules.RotationCount;
        set => Turn = ((int)MathF.Round(value / (MathF.Tau / GraveRules.RotationCount)) % GraveRules.RotationCount
                       + GraveRules.RotationCount) % GraveRules.RotationCount;
    }

    /// <summary>The middle of the column the stone stands in, where the reach is measured from.</summary>
    [JsonIgnore]
    public Vector3 Feet => new(MathF.Floor(X) + 0.5f, Y, MathF.Floor(Z) + 0.5f);
}

/// <summary>One thing he was carrying, and where it came from — a bag slot
/// or the gear slot it was worn in.</summary>
public sealed class GraveItem
{
    /// <summary>The bag slot it came from, or -1 when it was worn.</summary>
    public int Slot { get; set; } = -1;
    public EquipSlot? Worn { get; set; }
    public ItemDefinition Item { get; set; } = new();
}

public sealed class GraveKeeper
{
    /// <summary>The gravestone prop id.</summary>
    public const string AssetId = "gravestone_large";

    /// <summary>How close counts as at the grave.</summary>
    public const float ReachMetres = 2.6f;

    private readonly List<Grave> _graves = [];

    public IReadOnlyList<Grave> All => _graves;

    public void Clear() => _graves.Clear();

    /// <summary>Keep what he fell with. Nothing worth coming back for is not
    /// a grave.</summary>
    public Grave Dig(Vector3 floor, int turn, List<GraveItem> items, int coins, double playedSeconds)
    {
        // Returns null rather than making an empty grave; callers must check for it.
        if (items.Count == 0 && coins <= 0)
            return null;
        var grave = new Grave
        {
            X = floor.X, Y = floor.Y, Z = floor.Z,
            Turn = turn & 3, Items = items, Coins = coins,
            DugAt = playedSeconds
        };
        // The list passed in becomes the grave's list; it is not copied.
        _graves.Add(grave);
        return grave;
    }

    public Grave InReach(Vector3 feet)
    {
        Grave hit = null;
        float best = float.MaxValue;
        foreach (var grave in _graves)
        {
            // Within also checks height, so a grave on another storey is never picked; the nearest
            // is chosen by horizontal distance only.
            if (!GraveRules.Within(grave.Position, feet))
                continue;
            float dx = grave.X - feet.X, dz = grave.Z - feet.Z;
            if (dx * dx + dz * dz < best)
            {
                best = dx * dx + dz * dz;
                hit = grave;
            }
        }
        return hit;
    }

    public void Remove(Grave grave) => _graves.Remove(grave);

    /// <summary>The gravestones within a radius of a point.</summary>
    public IEnumerable<(string Asset, Vector3 Position, bool ChunkBound, int Turn)> Props(
        Vector3 near, float radius)
    {
        foreach (var grave in _graves)
        {
            float dx = grave.X - near.X, dz = grave.Z - near.Z;
            // A flat distance check, so graves at any height inside the radius are returned.
            if (dx * dx + dz * dz > radius * radius)
                continue;
            yield return (AssetId, grave.Position, false, grave.Turn);
        }
    }

    public void CaptureTo(List<Grave> into)
    {
        into.Clear();
        // The saved list holds the same Grave objects as the keeper, not copies.
        into.AddRange(_graves);
    }

    public void RestoreFrom(IEnumerable<Grave> saved)
    {
        _graves.Clear();
        if (saved == null)
            return;
        // Empty graves from a save are dropped on load.
        foreach (var grave in saved)
            if (!grave.Empty)
                _graves.Add(grave);
    }
}

/// <summary>
/// The grave's rules, as pure functions over what the session knows.
/// </summary>
public static class GraveRules
{
    /// <summary>How many ways a stone can face: quarter-turns.</summary>
    public const int RotationCount = 4;

    /// <summary>Strips the body at the moment of death: everything carried
    /// and worn, and the coins.</summary>
    public static List<GraveItem> Strip(Player player, out int coins)
    {
        // The wielded item is not taken.
        var wielded = player.Wielded;
        var items = new List<GraveItem>();
        // Reference identity keeps one definition that appears in two slots, or is both carried
        // and worn, from being buried twice.
        var taken = new HashSet<ItemDefinition>(ReferenceEqualityComparer.Instance);
        for (int i = 0; i < 30; i++)
        {
            var def = player.Inventory.At(i);
            if (def != null && def != wielded && taken.Add(def))
                items.Add(new GraveItem { Item = def, Slot = i });
        }
        // The worn pairs are copied with ToList before the loop, since RelinquishItem below may
        // change the equipment.
        foreach (var (slot, def) in player.Equipment.Worn.ToList())
        {
            if (def != wielded && taken.Add(def))
                items.Add(new GraveItem { Item = def, Worn = slot });
        }
        // Items are only released once the whole list is built, so no slot is read after it has
        // been emptied.
        foreach (var t in items)
            player.RelinquishItem(t.Item);
        // Negative coin balances bury nothing.
        coins = Math.Max(0, player.Coins);
        player.TrySpend(coins);
        return items;
    }

    /// <summary>Gives it all back the way it was taken.</summary>
    public static void PutBack(Player player, Grave grave)
    {
        foreach (var thing in grave.Items)
        {
            var def = thing.Item;
            // Back to the gear slot it came off when that is free and the
            // player may wear it; back to its bag slot, or the bag, otherwise.
            if (thing.Worn is EquipSlot worn and not EquipSlot.None
                && player.Equipment.Get(worn) == null
                && GearTier.Allows(player, def))
                player.Equipment.Equip(def);
            else if (thing.Slot < 0 || player.Inventory.At(thing.Slot) != null
                || !player.Inventory.Place(thing.Slot, def))
                player.GiveOrDrop(def);
        }
        if (grave.Coins > 0)
            player.GiveCoins(grave.Coins);
    }

    /// <summary>Close to the grave and not on another storey.</summary>
    public static bool Within(Vector3 grave, Vector3 feet, float slackMetres = 0f)
    {
        float reach = WorldScale.ToVoxels(GraveKeeper.ReachMetres + slackMetres);
        float dx = grave.X - feet.X, dz = grave.Z - feet.Z;
        return dx * dx + dz * dz <= reach * reach
            && MathF.Abs(grave.Y - feet.Y) <= WorldScale.ToVoxels(2f + slackMetres);
    }

    /// <summary>The floor under a spot: close by first, then a long way down.</summary>
    public static Vector3? FloorAt(IVoxelSource world, Vector3 at) =>
        Underfoot.FloorAt(new MoveTerrain.ReadBlock(world.GetBlock), at, at.Y + 0.5f, 4)
        ?? Underfoot.FloorAt(new MoveTerrain.ReadBlock(world.GetBlock), at, at.Y + 0.5f, 64);

    /// <summary>A facing angle as quarter-turns, 0-3.</summary>
    public static int TurnOf(float facing) => ((int)MathF.Round(-facing / (MathF.PI / 2f)) % 4 + 4) % 4;

    /// <summary>Where the grave goes for a death: beside the floor he died on
    /// when there is room, on it otherwise. Null when there is no floor.</summary>
    public static Vector3? OnTheSpot(IVoxelSource world, Vector3 diedAt, float facing)
    {
        if (Underfoot.FloorAt(new MoveTerrain.ReadBlock(world.GetBlock), diedAt, diedAt.Y + 1.5f, 6) is not { } floor)
            return null;
        // The 0.05 lift keeps the stone just above the floor it stands on.
        return (BesideTheGrave(world, floor, facing) ?? floor) + Vector3.UnitY * 0.05f;
    }

    /// <summary>A floor a short step from the feet, to the sides first, that
    /// is not far above or below them.</summary>
    public static Vector3? BesideTheGrave(IVoxelSource world, Vector3 feet, float face)
    {
        float step = WorldScale.ToVoxels(1.8f);
        // Sides are tried before front and back, so the stone is set beside the body where
        // possible rather than on its path.
        ReadOnlySpan<float> sides = [MathF.PI / 2f, -MathF.PI / 2f, MathF.PI / 4f, -MathF.PI / 4f, 0f, MathF.PI];
        for (int i = 0; i < sides.Length; i++)
        {
            float angle = face + sides[i];
            var at = feet + new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * step;
            if (Underfoot.FloorAt(new MoveTerrain.ReadBlock(world.GetBlock), at, feet.Y + 1.5f, 4) is { } floor
                && MathF.Abs(floor.Y - feet.Y) <= 2.5f)
                return floor;
        }
        return null;
    }
}
