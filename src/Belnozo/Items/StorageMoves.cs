using Belnozo.Core;

namespace Belnozo.Items;

/// <summary>
/// Deposits and withdrawals - the walks every storage room needs, asked once.
/// The chest and the vault are the same code against two shapes.
/// </summary>
public static class StorageMoves
{
    /// <summary>The banker's lines, word for word - he says the name he is holding up.</summary>
    public const string VaultFull = "THE VAULT IS FULL";
    public const string ChestFull = "THE CHEST IS FULL";
    public const string BagFull = "YOUR BAG IS FULL";
    public const string NotThereWords = "THAT IS NOT THERE ANY MORE";

    /// <summary>
    /// The third case covers both NoRoom and Partial; whose line it reads depends on which side
    /// refused, the bag when withdrawing or collecting, the grid or vault when depositing.
    /// </summary>
    public static string Says(StorageMove move, bool intoBag, bool vault) => move switch
    {
        StorageMove.Done => "",
        StorageMove.Fight => "NOT NOW - THE FIGHT IS ON",
        StorageMove.NotThere => NotThereWords,
        _ => intoBag ? BagFull : vault ? VaultFull : ChestFull
    };

    /// <summary>
    /// A partial move still counts as moved, because some of the stack changed sides even though
    /// the rest stayed put.
    /// </summary>
    public static bool Moved(StorageMove move) => move is StorageMove.Done or StorageMove.Partial;

    /// <summary>Bag slot -> grid. Only what took leaves; a partial leaves the rest.</summary>
    public static StorageMove Deposit(Player player, StorageGrid grid, ItemDefinition? item)
    {
        if (player.FightHolds) return StorageMove.Fight;
        if (item == null || Coins.Is(item.Id)) return StorageMove.NotThere; // coins are not cargo

        int slot = player.Inventory.IndexOf(item);
        // Slots from 24 up are outside the bag, so an item held there is treated as not there
        // rather than deposited.
        if (slot < 0 || slot >= 24) return StorageMove.NotThere; // only the bag's slots

        int before = item.Count;
        // TryAdd may shrink item.Count before failing; a smaller count means part of the stack
        // went in, so the bag keeps only the remainder.
        if (!grid.TryAdd(item)) return item.Count < before ? StorageMove.Partial : StorageMove.NoRoom;

        player.RelinquishItem(item);
        return StorageMove.Done;
    }

    /// <summary>Grid -> first fitting bag slot. The line is the bag's, not the grid's.</summary>
    public static StorageMove Withdraw(Player player, StorageGrid grid, ItemDefinition? item)
    {
        if (player.FightHolds) return StorageMove.Fight;
        if (item == null || !grid.Contains(item)) return StorageMove.NotThere;

        int before = item.Count;
        // Same receipt as Deposit, read from the bag's side: a dropped count after a failed add
        // means part of the stack reached the bag and the rest stays in the grid.
        if (!player.Inventory.TryAdd(item)) return item.Count < before ? StorageMove.Partial : StorageMove.NoRoom;

        grid.Remove(item);
        return StorageMove.Done;
    }

    /// <summary>Shelf -> bag, the same receipt the chest hands back.</summary>
    public static StorageMove Collect(Player player, Vault vault, ItemDefinition? item)
    {
        if (player.FightHolds) return StorageMove.Fight;
        if (item == null || !vault.Waiting.Contains(item)) return StorageMove.NotThere;

        int before = item.Count;
        // Only a full collect reports Done; a failed collect that still lowered the count is
        // Partial.
        if (vault.Collect(player.Inventory, item)) return StorageMove.Done;
        return item.Count < before ? StorageMove.Partial : StorageMove.NoRoom;
    }

    // -- These revalidate what was named - a slot that no longer holds the same id and
    //    count is not the item the player asked for.

    public static ItemDefinition? Named(StorageGrid grid, int slot, string id, int count)
    {
        ItemDefinition? item = grid.At(slot);
        // A null id matches only an empty item id. A negative count skips the count check, and
        // unstackable items are never compared by count.
        return item == null || !string.Equals(item.Id, id ?? "", StringComparison.OrdinalIgnoreCase)
            || (count >= 0 && item.Stackable && item.Count != count) ? null : item;
    }

    public static ItemDefinition? NamedOnShelf(Vault vault, int index, string id, int count)
    {
        // The index is checked against the shelf first, so a stale index gives null instead of
        // throwing.
        if (index < 0 || index >= vault.Waiting.Count) return null;
        ItemDefinition item = vault.Waiting[index];
        return !string.Equals(item.Id, id ?? "", StringComparison.OrdinalIgnoreCase)
            || (count >= 0 && item.Stackable && item.Count != count) ? null : item;
    }
}
