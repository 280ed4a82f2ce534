using Belnozo.Core;
using Belnozo.World.Homesteads;

namespace Belnozo.Items;

/// <summary>
/// The Land Deed: sold by the mayor and the mayor's assistant, priced and stacked
/// from the homestead book, and used in the wild to claim land.
/// </summary>
public static class LandDeeds
{
    /// <summary>The id of the deed item, and the id the shop sells.</summary>
    public const string Id = "land_deed";
    public const string MayorTypeId = "mayor";
    public const string AssistantTypeId = "mayor_assistant";

    public const string DisplayName = "Land Deed";
    public const int PortalPriceMax = 20000;
    public const int PortalPriceStep = 250;
    public const string HeldLine = "RIGHT CLICK TO CLAIM LAND";
    public const string CollectLine = "COLLECT WHAT YOU ARE OWED";
    public const string NotOpenOnline = "LAND CLAIMS ARE NOT OPEN ON THIS SERVER YET";
    /// <summary>
    /// The deed id must match exactly, case included, while merchant type ids in SoldBy ignore
    /// case.
    /// </summary>
    public static bool Is(ItemDefinition? item) => item != null && string.Equals(item.Id, Id, StringComparison.Ordinal);
    public static bool SoldBy(string typeId) => string.Equals(typeId, MayorTypeId, StringComparison.OrdinalIgnoreCase)
        || string.Equals(typeId, AssistantTypeId, StringComparison.OrdinalIgnoreCase);
    /// <summary>
    /// Any other item gets a range of 2000 with steps of 50.
    /// </summary>
    public static int PortalPriceRange(ItemDefinition? item) => Is(item) ? PortalPriceMax : 2000;
    public static int PortalPriceStepFor(ItemDefinition? item) => Is(item) ? PortalPriceStep : 50;

    /// <summary>A fresh deed, stacked and priced from the homestead book.</summary>
    public static ItemDefinition Mint()
    {
        var book = HomesteadBook.Current;
        var item = new ItemDefinition
        {
            Id = Id,
            Name = DisplayName,
            Category = ItemCategory.Tool,
            Slot = EquipSlot.MainHand,
            Rarity = Rarity.Rare,
            MaxStack = Math.Max(1, book.DeedStack),
            Price = Math.Max(1, book.DeedPriceDefault),
            Unique = true,
        };
        // The deed's colours replace the default visual before it is resolved.
        item.Visual = new ItemVisual { Primary = "#DCCB9A", Secondary = "#6B4A2B", Accent = "#B0382E" };
        item.Resolve();
        return item;
    }

    /// <summary>
    /// A missing standing deed, or one priced at zero or less, falls back to the book's default,
    /// never below 1.
    /// </summary>
    public static int PriceOf(ItemDefinition? standing)
        => standing?.Price > 0
            ? standing.Price
            : Math.Max(1, HomesteadBook.Current.DeedPriceDefault);

    /// <summary>Read from the book, so a changed number never leaves the card describing a grant that no longer exists.</summary>
    public static IReadOnlyList<string> CardLines(HomesteadRules rules)
    {
        // Equal margins collapse into one phrase, so the card does not repeat the same number.
        string exclusions = rules.VillageMargin == rules.PoiMargin
            ? $"{rules.VillageMargin} BLOCKS FROM TOWNS AND PLACES"
            : $"{rules.VillageMargin} BLOCKS FROM TOWNS, {rules.PoiMargin} FROM PLACES";
        // Roads, bridges and tunnels share one number only when all three margins are equal.
        string infrastructure = rules.RoadMargin == rules.BridgeMargin && rules.BridgeMargin == rules.TunnelMargin
            ? $"{rules.RoadMargin} FROM ROADS, BRIDGES AND TUNNELS"
            : $"{rules.RoadMargin} FROM ROADS, {rules.BridgeMargin} FROM BRIDGES, {rules.TunnelMargin} FROM TUNNELS";
        return new[]
        {
            $"RIGHT-CLICK IN THE WILD WITH IT IN HAND TO CLAIM {rules.SquareBlocks} x {rules.SquareBlocks} BLOCKS",
            exclusions + ", " + infrastructure,
        };
    }

    public static string BuyLine(bool sir) => sir ? "BUY A LAND DEED, SIR" : "BUY A LAND DEED";

    /// <summary>Room for one more: an empty slot, or a top-up of a stack already carried.</summary>
    public static bool Fits(Player player)
        => !player.Inventory.IsFull || player.Inventory.Items.Any(i => Is(i) && i.Stackable && i.Count < i.MaxStack);

    /// <summary>
    /// Buys a copy of the standing deed for its price. A fight holds the trade off, and the
    /// bag is checked before the coin is taken, so a paid-for deed never vanishes.
    /// </summary>
    public static DeedSale Buy(Player player, ItemDatabase items, out ItemDefinition? bought, out int price)
    {
        bought = null;
        var standing = items.Find(Id);
        price = PriceOf(standing);
        // The order matters: fight, then bag, then coin. Coin is taken only after every refusal is
        // ruled out, so a refused buyer is never charged.
        if (player.FightHolds) return DeedSale.FightIsOn;
        if (!Fits(player)) return DeedSale.BagFull;
        if (!player.TrySpend(price)) return DeedSale.CannotAfford;
        // A clone is handed over, so the shop's standing deed is never given away. Count is forced
        // to 1 whatever the standing stack holds.
        bought = (standing ?? Mint()).Clone();
        bought.Count = 1;
        player.GiveOrDrop(bought);
        return DeedSale.Bought;
    }

    public static string Says(DeedSale sale, int price, Player player) => sale switch
    {
        DeedSale.Bought => $"HERE IS YOUR DEED, {price:N0} COIN. HOLD IT IN OPEN COUNTRY AND RIGHT-CLICK TO CLAIM LAND.",
        DeedSale.CannotAfford => $"A DEED IS {price:N0} COIN, AND YOU ARE {Math.Max(0, price - player.Coins):N0} SHORT.",
        DeedSale.BagFull => "YOUR BAG IS FULL.",
        _ => "NOT NOW - THE FIGHT IS ON",
    };
}
