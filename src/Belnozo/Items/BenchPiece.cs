using Belnozo.Core;

namespace Belnozo.Items;

/// <summary>
/// Where a held item was when a bench consumed it: its inventory square, or the
/// equipment slot it was worn in, with its id and name.
/// </summary>
public readonly record struct BenchPiece(int Square, byte Slot, string Id, string Name = "")
{
    public const byte NotWorn = 255;

    public static BenchPiece Of(Player player, ItemDefinition item)
    {
        var square = player.Inventory.IndexOf(item);
        if (square >= 0) return new BenchPiece(square, NotWorn, item.Id, item.Name);
        foreach (var (slot, worn) in player.Equipment.Worn)
            if (ReferenceEquals(worn, item))
                return new BenchPiece(-1, (byte)slot, item.Id, item.Name);
        return new BenchPiece(-1, NotWorn, item.Id, item.Name);
    }

    /// <summary>The recorded item as the player holds it now, or null when it is gone.</summary>
    public ItemDefinition? In(Player player)
    {
        if (Square >= 0) return BagRequests.Named(player, Square, Id, -1);
        if (Slot != NotWorn && Enum.IsDefined((EquipSlot)Slot)
            && player.Equipment.Get((EquipSlot)Slot) is { } worn
            && string.Equals(worn.Id, Id ?? "", StringComparison.OrdinalIgnoreCase))
            return worn;
        return null;
    }
}
