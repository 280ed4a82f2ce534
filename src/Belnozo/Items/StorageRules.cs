using Belnozo.Core;

namespace Belnozo.Items;

/// <summary>
/// What the banker says in a settlement, and what his buildings pour - a banker in a city,
/// a carpenter who sells chests.
/// </summary>
public static class StorageRules
{
    public const string TellerType = "banker";
    public const string BankStructure = "block_bank";
    public const float ChestReach = 8f;
    public const string ChestSellerType = "carpenter";

    /// <summary>The line he holds up, word for word.</summary>
    public const string OpenVaultLine = "OPEN MY VAULT";

    /// <summary>The vault's one purchase: another row of space.</summary>
    public const string BuyRowLine = "BUY STORAGE SPACE";

    /// <summary>The carpenter's option in a settlement - chests he sells where he meets you.</summary>
    public const string ChestLine = "PURCHASE STORAGE CHESTS";

    public const string BankGreeting = "THE BLOCK BANK KEEPS WHAT YOU CANNOT CARRY - IN ANY TOWN, THE SAME VAULT.";
    public const string NoHomeWords = "YOU WILL WANT SOMEWHERE TO PUT IT FIRST. GET A HOME OR STAKE A CLAIM, THEN COME BACK.";

    public static bool IsTeller(string? typeId) => string.Equals(typeId, TellerType, StringComparison.OrdinalIgnoreCase);

    public static bool SellsChests(string? typeId) => string.Equals(typeId, ChestSellerType, StringComparison.OrdinalIgnoreCase);

    public static string Says(RowSale sale, int price, int rows, int slots) => sale switch
    {
        RowSale.Bought => $"DONE. YOUR VAULT HOLDS {slots} NOW, {rows} ROWS. THAT WAS {price:N0}.",
        RowSale.TooPoor => $"THE NEXT ROW IS {price:N0}. COME BACK WHEN YOU HAVE IT.",
        RowSale.Fight => "NOT NOW - THE FIGHT IS ON",
        _ => "YOUR VAULT IS AS BIG AS WE BUILD THEM."
    };

    public static string Says(ChestSale sale, int price) => sale switch
    {
        ChestSale.Bought => $"A GOOD ONE. THAT IS {price:N0}. SET IT DOWN INSIDE YOUR HOME OR ON YOUR LAND.",
        ChestSale.TooPoor => $"A CHEST IS {price:N0}. I DO NOT WORK FOR LESS.",
        ChestSale.NoBag => "YOUR HANDS ARE FULL. MAKE ROOM AND ASK AGAIN.",
        ChestSale.NoHome => NoHomeWords,
        ChestSale.Fight => "NOT NOW - THE FIGHT IS ON",
        _ => "I DO NOT MAKE THAT ONE."
    };

    /// <summary>A chest is only useful to someone who owns a home or a homestead.</summary>
    public static bool MayBuyChest(int homesOwned, int homesteadsOwned) => homesOwned > 0 || homesteadsOwned > 0;

    /// <summary>
    /// Both purchases, over the same dials the lines read back, so the price said is the
    /// price charged.
    /// </summary>
    public static RowSale BuyRow(Vault vault, Player player, out int price)
    {
        // The price is read before any refusal, so every answer, including TooPoor, quotes the
        // price that would have been charged.
        price = vault.NextRowPrice;
        if (player.FightHolds) return RowSale.Fight;
        if (vault.AtMax) return RowSale.AtMax;
        return vault.TryBuyRow(player) ? RowSale.Bought : RowSale.TooPoor;
    }

    public static ChestSale BuyChest(Player player, string styleAssetId, string styleName,
        int homesOwned, int homesteadsOwned, out int price)
    {
        var dials = StorageDials.Current;
        price = dials.ChestPrice;
        if (player.FightHolds) return ChestSale.Fight;
        // Ownership is checked before style or coins, so a player without a home or homestead
        // hears the home line even if the style is unknown.
        if (!MayBuyChest(homesOwned, homesteadsOwned)) return ChestSale.NoHome;
        // A style outside the current dials' list is refused before coins are checked, so no chest
        // is made from an unknown asset id.
        if (!dials.ChestStyles.Contains(styleAssetId, StringComparer.OrdinalIgnoreCase)) return ChestSale.NoSuchStyle;
        if (player.Coins < price) return ChestSale.TooPoor;

        var chest = ItemDefinition.NewAsset(styleAssetId, styleName, price);
        // The bag is checked before spending, so a full bag never takes coins.
        if (player.Inventory.IsFull) return ChestSale.NoBag;
        if (!player.TrySpend(price)) return ChestSale.TooPoor;
        // If the add still fails after spending, the price is handed back, so the player ends with
        // the coins they started with.
        if (!player.Inventory.TryAdd(chest)) { player.GiveCoins(price); return ChestSale.NoBag; }
        return ChestSale.Bought;
    }

    /// <summary>Is this catalogue item one of the carpenter's storage chests at all.</summary>
    public static bool IsStorageChest(string? assetId) =>
        !string.IsNullOrEmpty(assetId) && StorageDials.Current.ChestStyles.Contains(assetId, StringComparer.OrdinalIgnoreCase);
}
